// Stand-in for the Unity engine, which can't be had here. It holds only the members that TrailMarks
// and its host call, doing the plain work they rely on: objects that compare equal to null once
// destroyed, components whose messages are found by name, a frame step, ray casts against boxes and
// scene loads. It renders nothing: meshes, textures and materials only hold what is read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction takes effect at once here, where Unity defers Destroy to the end of the
        /// current frame. A destroyed component also stays in its object's list, so GetComponent
        /// can still return it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        //Only a root object can be kept, so the object's root is.
        public static void DontDestroyOnLoad(Object target)
        {
            Transform transform = (target as GameObject)?.transform ?? (target as Component)?.transform;
            while (transform.parent != null) transform = transform.parent;
            transform.gameObject.kept = true;
        }

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool before = activeInHierarchy;
            activeSelf = value;
            if (before != activeInHierarchy) Broadcast(value ? "OnEnable" : "OnDisable");
        }

        //Sent down to the children that are active themselves, as their state changes with this one.
        void Broadcast(string message)
        {
            foreach (Component component in components.ToArray()) component.Send(message);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Broadcast(message);
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even when the object is inactive, unlike Unity, which waits until the
            // object first becomes active. Start is never sent in this stub.
            component.Send("Awake");
            if (activeInHierarchy) component.Send("OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => Live.FirstOrDefault(o => o.activeInHierarchy && o.name == name);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            if (activeInHierarchy) Broadcast("OnDisable");
            foreach (Component component in components.ToArray())
            {
                component.Send("OnDestroy");
                Destroy(component);
            }
            transform.SetParent(null, false);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        //The engine finds a message by name on the component's own class or a base class, whatever
        //its access.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    //Positions are world positions; a parent only decides what is shown and destroyed with it. The
    //only rotation there is is the identity, and the host turns a transform by its forward.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Vector3 look = Vector3.forward, top = Vector3.up;

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 up => top;
        public Vector3 right => Vector3.Cross(top, look);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        //Keeps up as near the world's up as it can, as a camera turned to look somewhere does.
        public Vector3 forward
        {
            get => look;
            set
            {
                look = value.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, look).normalized;
                if (side == Vector3.zero) side = Vector3.right;
                top = Vector3.Cross(look, side);
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// The rotation argument is ignored.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            look = Vector3.forward;
            top = Vector3.up;
        }
    }

    public sealed class Camera : Component
    {
        /// <summary>
        /// The first active object that has a camera is taken, whereas Unity takes an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.Live.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    //Stand-in only: the engine's frame, a tenth of a second long.
    public static class EngineLoop
    {
        public const float FrameSeconds = 0.1f;

        public static void Step()
        {
            Run("Update");
            Run("LateUpdate");
            Time.unscaledTime += FrameSeconds;
        }

        static void Run(string message)
        {
            foreach (GameObject owner in GameObject.Live.ToArray())
                foreach (Component component in owner.components.ToArray())
                    if (component is MonoBehaviour && component && owner.activeInHierarchy) component.Send(message);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float square = Dot(planeNormal, planeNormal);
            return square < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / square);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => new();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator +(Color p, Color q) => new(p.r + q.r, p.g + q.g, p.b + q.b, p.a + q.a);
        public static Color operator *(Color p, float d) => new(p.r * d, p.g * d, p.b * d, p.a * d);
        public static Color operator /(Color p, float d) => new(p.r / d, p.g / d, p.b / d, p.a / d);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Repeat(float t, float length) => Math.Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Object
    {
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => pixels = new Color[width * height];

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Does nothing, where Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot and pixelsPerUnit are ignored, unlike Unity, where
        /// they shape the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public sealed class Material : Object
    {
        internal Material() { }
        public Material(Material source) => mainTexture = source.mainTexture;
        public Texture2D mainTexture { get; set; }
    }

    public sealed class Mesh : Object
    {
        readonly List<int> indices = new();

        public int[] triangles => indices.ToArray();
        /// <summary>
        /// Vertices, UVs and colours are dropped and bounds are never computed; only the triangle
        /// indices are kept and read back, where Unity keeps them all.
        /// </summary>
        public void SetVertices(List<Vector3> inVertices) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(List<Color32> inColors) { }
        public void SetTriangles(List<int> triangles, int submesh) { indices.Clear(); indices.AddRange(triangles); }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        static readonly Material Default = new();
        public SpriteRenderer() => sharedMaterial = Default;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Component
    {
        //The distance along the ray to where it enters, and the normal of the face it enters by.
        internal abstract bool Enter(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    //Axis-aligned at its transform's position, the only kind the host's ground needs.
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Enter(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 low = transform.position - size / 2f, high = transform.position + size / 2f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis];
                if (MathF.Abs(d) < 1e-9f)
                {
                    if (o >= low[axis] && o <= high[axis]) continue;
                    distance = 0f;
                    return false;
                }
                float t1 = (low[axis] - o) / d, t2 = (high[axis] - o) / d;
                if (MathF.Min(t1, t2) > near)
                {
                    near = MathF.Min(t1, t2);
                    normal = new Vector3(axis == 0 ? 1f : 0f, axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f) * (t1 < t2 ? -1f : 1f);
                }
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            distance = near;
            // A ray that starts inside the box does not hit it, as in the engine.
            return normal != Vector3.zero && near >= 0f && near <= far;
        }
    }

    public static class Physics
    {
        //The nearest hit on a collider of an active object on one of the mask's layers.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            direction = direction.normalized;
            foreach (GameObject owner in GameObject.Live)
                if (owner.activeInHierarchy && (layerMask & (1 << owner.layer)) != 0)
                    foreach (Collider collider in owner.components.OfType<Collider>())
                        if (collider.Enter(origin, direction, out float distance, out Vector3 normal) && distance <= maxDistance && (!found || distance < hitInfo.distance))
                        {
                            hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, collider = collider, distance = distance };
                            found = true;
                        }
            return found;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        //Every root object not kept by DontDestroyOnLoad goes, with its children, before the new
        //scene is announced.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject owner in GameObject.Live.ToArray())
                if (owner.transform.parent == null && !owner.kept) Object.Destroy(owner);
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => current = this;
    }
}

namespace UnityEngine.UI
{
    public sealed class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }
}
