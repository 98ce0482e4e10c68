using System.Collections.Generic;
using UnityEngine;

namespace TrailMarks;

//One mark as a ready-made mesh: a square of triangles pressed onto whatever surface lies under
//the mark, so it follows the terrain under it.
internal static class MarkSurface
{
    //Marks of one kind share one material and one icon.
    static readonly Material[] Materials = new Material[MarkKind.Count];

    //The grid spans the square tile the icon is uploaded in, so the icon fills it exactly; the
    //resolution only decides how smoothly it follows relief smaller than the mark's own size.
    const int Cells = 24;
    /// <summary>
    /// Corners per side are one more than cells: 24 cells give 25 corners, so col 0 maps to u = 0
    /// and col 24 to u = 1, the two edges of the tile.
    /// </summary>
    const int Corners = Cells + 1;

    //Side of the square tile, in metres; the icon fills it edge to edge.
    const float Width = 0.75f;
    //Every corner is raised by this much to win the depth fight against the surface itself.
    const float Offset = 0.02f;
    //Between neighbours further apart than this, no triangle is built: the ray between them
    //crossed an edge or a cliff, and a surface with a hole beats one with a false face.
    const float MaxHeightDifference = 0.12f;
    //The rays start a little way above the placed point, so a surface tipped toward it is still
    //found by every ray.
    const float RayStart = 0.25f;
    const float RayDistance = 0.5f;

    static Material spriteMaterial;
    static bool materialChecked;

    internal static GameObject Create(MarkPacket packet, Transform parent)
    {
        GameObject mark = new("TrailMark");
        mark.transform.SetParent(parent, false);
        mark.transform.SetPositionAndRotation(packet.Point, Quaternion.identity);

        //The sprite material is taken once from a throwaway SpriteRenderer.
        if (!materialChecked)
        {
            // Set before the lookup, so a missing material is logged once and never looked up
            // again; every later mark is then an empty object.
            materialChecked = true;
            GameObject source = new("TrailMarkMaterial");
            spriteMaterial = source.AddComponent<SpriteRenderer>().sharedMaterial;
            Object.Destroy(source);
            if (spriteMaterial == null)
                Plugin.Log.LogError("TrailMarks: no sprite material was found; marks cannot be drawn.");
        }
        if (spriteMaterial == null)
            return mark;

        // packet.Kind must lie in 0 to 10, the length of Materials.
        if (Materials[packet.Kind] == null)
        {
            Materials[packet.Kind] = new Material(spriteMaterial) { hideFlags = HideFlags.HideAndDontSave };
            Materials[packet.Kind].mainTexture = MarkIcons.Get(packet.Kind).texture;
        }

        List<Vector3> vertices = new();
        List<Vector2> uvs = new();
        List<Color32> colours = new();
        List<int> triangles = new();

        // Per corner: the vertex index, or -1 where the ray missed; the hit's height along the
        // normal; and the collider it hit.
        int[] grid = new int[Corners * Corners];
        float[] along = new float[Corners * Corners];
        Collider[] owner = new Collider[Corners * Corners];
        // Up is expected to lie in the surface plane; if it were parallel to Normal, across would
        // be zero and every ray in a row would start from the same spot.
        Vector3 across = Vector3.Cross(packet.Normal, packet.Up).normalized;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        for (int row = 0; row < Corners; row++)
        {
            for (int col = 0; col < Corners; col++)
            {
                int index = row * Corners + col;
                grid[index] = -1;

                float u = col / (float)Cells;
                float v = row / (float)Cells;

                // Corner offsets run from -0.375 to +0.375 m along across and Up. Each ray starts
                // 0.25 m above the plane and runs 0.5 m, so only surface within 0.25 m either side
                // of the placed point is found.
                if (!Physics.Raycast(packet.Point + across * ((u - 0.5f) * Width) + packet.Up * ((v - 0.5f) * Width) + packet.Normal * RayStart, -packet.Normal, out RaycastHit hit, RayDistance, mask, QueryTriggerInteraction.Ignore))
                    continue;

                // Taken before Add, so it is the index of the vertex about to be added.
                grid[index] = vertices.Count;

                //Back into the mark's own space.
                vertices.Add(hit.point + packet.Normal * Offset - packet.Point);
                uvs.Add(new Vector2(u, v));
                colours.Add(new Color32(255, 255, 255, 255));
                along[index] = Vector3.Dot(hit.point - packet.Point, packet.Normal);
                owner[index] = hit.collider;
            }
        }

        for (int row = 0; row < Cells; row++)
            for (int col = 0; col < Cells; col++)
            {
                // i is a cell's top-left corner; at row 1, col 2 the corners are 27, 28, 52 and
                // 53.
                int i = row * Corners + col;
                int right = i + 1;
                int down = i + Corners;
                int corner = down + 1;

                //Two corners missing, or a terrain seam between the casts, would otherwise drag a square
                //corner out of the ground.
                AddTriangle(i, down, corner, grid, along, owner, triangles);
                AddTriangle(i, corner, right, grid, along, owner, triangles);
            }

        Mesh mesh = new();
        // The owner is attached as soon as the mesh exists, so destroying the mark also frees its
        // mesh.
        mark.AddComponent<MeshOwner>().Mesh = mesh;
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colours);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();

        mark.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = mark.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Materials[packet.Kind];

        //A mark neither casts nor receives shadows.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        if (triangles.Count == 0)
            Plugin.Log.LogInfo("TrailMarks: a mark has no surface under it on this PC; nothing is drawn.");

        return mark;
    }

    //A triangle is kept only when all three corners were hit, on the same collider, and lie
    //within MaxHeightDifference of each other.
    static void AddTriangle(int first, int second, int third, int[] indices, float[] heights, Collider[] colliders, List<int> triangles)
    {
        if (indices[first] < 0 || indices[second] < 0 || indices[third] < 0)
            return;

        if ((object)colliders[first] != colliders[second] || (object)colliders[first] != colliders[third])
            return;

        float lowest = Mathf.Min(heights[first], Mathf.Min(heights[second], heights[third]));
        // Heights 0.00, 0.05 and 0.15 spread by 0.15, more than 0.12, so that triangle is dropped.
        if (Mathf.Max(heights[first], Mathf.Max(heights[second], heights[third])) - lowest > MaxHeightDifference)
            return;

        triangles.Add(indices[first]);
        triangles.Add(indices[second]);
        triangles.Add(indices[third]);
    }

    //Destroys the mark's own mesh together with the mark.
    sealed class MeshOwner : MonoBehaviour
    {
        internal Mesh Mesh;

        void OnDestroy()
        {
            if (Mesh != null)
                Destroy(Mesh);
        }
    }
}
