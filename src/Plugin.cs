using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrailMarks;

/// <summary>
/// Guid is also the Harmony id that owns every patch made here.
/// </summary>
[BepInPlugin(Guid, "TrailMarks", "1.1.0")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "quadero.peak.trailmarks";
    internal static ManualLogSource Log;

    void Awake()
    {
        Log = Logger;

        bool on = Config.Bind("General", "Enabled", true,
            "Add the marks pages to the emote wheel and share marks with other players who have this plugin. " +
            "Read once at start; restart the game after changing it.").Value;
        if (!on)
        {
            Logger.LogInfo($"TrailMarks {Info.Metadata.Version} loaded. Enabled = false; nothing is patched.");
            return;
        }

        Harmony harmony = new(Guid);
        List<string> failed = new();

        //The emote wheel pages are ours in every sense: the slices, the names and the press.
        if (!Apply(harmony, typeof(WheelPage.ChoosePatch), "wheel choose", failed))
        {
            failed.Add("wheel page");
            //Adding entries without their finish would leave a slice that selects nothing.
            Logger.LogWarning("TrailMarks: wheel page was not applied because wheel choose was not applied.");
        }
        else if (Apply(harmony, typeof(WheelPage.PagePatch), "wheel page", failed))
            Apply(harmony, typeof(WheelPage.GamepadPatch), "wheel gamepad", failed);

        GameObject owner = gameObject;
        // Services go on a new persistent object when the plugin's own object carries
        // HideAndDontSave; otherwise they go on the plugin's object.
        if ((owner.hideFlags & HideFlags.HideAndDontSave) == HideFlags.HideAndDontSave)
        {
            owner = new("TrailMarks services");
            DontDestroyOnLoad(owner);
            Logger.LogInfo("TrailMarks: services use a persistent GameObject.");
        }
        else
            Logger.LogInfo("TrailMarks: services use the plugin GameObject.");
        owner.AddComponent<MarkStore>();
        owner.AddComponent<MarkNet>();

        Logger.LogInfo($"TrailMarks {Info.Metadata.Version} loaded. Parts off: {(failed.Count == 0 ? "none" : string.Join(", ", failed))}");
    }

    /// <summary>
    /// A patch class that throws is logged and listed as off without stopping the rest. The return
    /// value tells whether it was applied.
    /// </summary>
    bool Apply(Harmony harmony, Type patch, string name, List<string> failed)
    {
        try
        {
            harmony.CreateClassProcessor(patch).Patch();
            Logger.LogInfo($"TrailMarks: patched {name}.");
            return true;
        }
        catch (Exception e)
        {
            failed.Add(name);
            Logger.LogError($"TrailMarks: {name} was not applied. {e.Message}");
            return false;
        }
    }
}

//Spraying. All of it runs on the holding player's own PC.
internal static partial class Spray
{
    const float MaximumDistance = 10f;

    //The camera's right vector and the normal must not lie in nearly the same line, and a heading
    //straight up or down along a wall has no sideways part to give it.
    const float MinimumProjection = 0.01f;

    internal static void Place(int kind)
    {
        if (!TryAim("placed", out RaycastHit hit, out Camera camera))
            return;

        Vector3 normal = hit.normal.normalized;
        // On a level floor seen by a level camera, right × up gives forward, so the top of the
        // icon points away from the viewer.
        Vector3 sideways = Vector3.Cross(camera.transform.right, normal);
        if (sideways.magnitude < MinimumProjection)
        {
            // When the camera's right vector is parallel to the normal, the camera's up projected
            // onto the surface is used instead, and then its forward.
            sideways = Vector3.ProjectOnPlane(camera.transform.up, normal);
            if (sideways.magnitude < MinimumProjection)
                sideways = Vector3.ProjectOnPlane(camera.transform.forward, normal);
        }
        else
        {
            // Flips sideways so that it leans with the camera's up. On a floor, sideways is
            // horizontal and its dot with up is about 0, so forward decides instead.
            float lean = Vector3.Dot(sideways, camera.transform.up);
            if (Mathf.Abs(lean) < MinimumProjection)
                lean = Vector3.Dot(sideways, camera.transform.forward);
            if (lean < 0)
                sideways = -sideways;
        }

        // The mark is sent and logged only when the store accepts it.
        if (MarkStore.AddLocal(kind, hit.point, normal, sideways.normalized, hit.collider, out MarkPacket packet))
        {
            MarkNet.SendToReady(packet);
            Plugin.Log.LogInfo($"TrailMarks: placed a mark ({MarkKind.LogName(kind)}).");
        }
    }
}

//Two more pages on the emote wheel, full of marks, and a function that turns the chosen
//emote back into the mark it stands for. A slice that is a mark and a slice that is an emote are
//told apart by which EmoteWheelData object the wheel chose.
internal static class WheelPage
{
    //The wheel has eight slices; each slice's direction is counted in 45 degree steps from
    //straight up. The second page fills four of those directions with symbols.
    const int SliceCount = 8;
    /// <summary>
    /// Direction 0 points straight up and the count runs clockwise, so 2 is right, 4 is down and 6
    /// is left.
    /// </summary>
    const int DangerDirection = 0;
    const int CrossDirection = 2;
    const int LuggageDirection = 4;
    const int EraseDirection = 6;

    /// <summary>
    /// Kinds 0 to 11. Kinds 0 to 7 fill the first marks page by direction; kinds 8 to 11 are the
    /// symbols, and kind 11 is the eraser.
    /// </summary>
    static readonly EmoteWheelData[] Marks = new EmoteWheelData[MarkKind.EntryCount];

    //Warn once per wheel rather than every time it opens.
    static readonly HashSet<int> Warned = new();

    static readonly AccessTools.FieldRef<EmoteWheel, EmoteWheelData> Chosen = AccessTools.FieldRefAccess<EmoteWheel, EmoteWheelData>("chosenEmoteData");

    internal static bool IsMarkData(EmoteWheelData data, out int kind)
    {
        // The null check matters because entries not yet created are null, and a null choice would
        // otherwise match them.
        for (int i = 0; i < Marks.Length; i++)
            if (data != null && data == Marks[i])
            {
                kind = i;
                return true;
            }
        kind = -1;
        return false;
    }

    static EmoteWheelData Data(int kind)
    {
        if (Marks[kind] == null)
        {
            EmoteWheelData data = ScriptableObject.CreateInstance<EmoteWheelData>();

            // The name is a localization key; EnsureNames puts its text into the table.
            data.emoteName = MarkKind.Key(kind);
            data.emoteSprite = MarkIcons.Get(kind);
            data.anim = "";
            data.requireGrounded = false;
            data.hideFlags = HideFlags.HideAndDontSave;
            Marks[kind] = data;
        }
        return Marks[kind];
    }

    static EmoteWheelData Symbol(int direction)
    {
        if (direction == DangerDirection) return Data(MarkKind.Danger);
        if (direction == LuggageDirection) return Data(MarkKind.Luggage);
        if (direction == CrossDirection) return Data(MarkKind.Cross);
        if (direction == EraseDirection) return Data(MarkKind.Erase);
        return null;
    }

    static void EnsureNames()
    {
        // Each row holds one string per language. A key that already exists is left as it is, so
        // calling this again adds nothing.
        Dictionary<string, List<string>> text = LocalizedText.mainTable;
        int total = Enum.GetValues(typeof(LocalizedText.Language)).Length;

        for (int i = 0; i < Marks.Length; i++)
        {
            string key = MarkKind.Key(i);
            if (!text.ContainsKey(key))
            {
                List<string> row = new(total);
                for (int l = 0; l < total; l++)
                    row.Add(MarkKind.English(i));
                row[(int)LocalizedText.Language.Japanese] = MarkKind.Japanese(i);
                text.Add(key, row);
            }
        }
    }

    //Appends two pages of slices and leaves the array as it found it on any refusal. On the
    //success path the original pages are copied into the new array unchanged.
    internal static void AddPages(EmoteWheel wheel)
    {
        if (wheel.slices == null || wheel.slices.Length != SliceCount || wheel.data == null)
        {
            if (Warned.Add(wheel.GetInstanceID()))
                Plugin.Log.LogWarning($"TrailMarks: the emote wheel has {(wheel.slices == null ? 0 : wheel.slices.Length)} slices, not {SliceCount}; the marks pages were not added.");
            return;
        }

        //Our own pages are already there; only the names are checked again.
        foreach (EmoteWheelData data in wheel.data)
            if (IsMarkData(data, out _))
            {
                EnsureNames();
                return;
            }

        //Which direction each visible slice stands in, so the symbols follow the wheel's own
        //layout rather than assuming the vanilla one.
        int[] directions = new int[SliceCount];
        bool[] taken = new bool[SliceCount];
        for (int s = 0; s < SliceCount; s++)
        {
            Vector3 up = wheel.slices[s].GetUpVector();
            // An up of (1,0) gives 90°, so direction 2; (-1,0) gives -90°, wrapped to 270°, so
            // direction 6; 350° rounds to 8 and wraps to 0.
            int direction = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(up.x, up.y) * Mathf.Rad2Deg, 360f) / 45f) % SliceCount;
            // Eight slices with no shared direction cover all eight directions exactly once.
            if (taken[direction])
            {
                if (Warned.Add(wheel.GetInstanceID()))
                    Plugin.Log.LogWarning("TrailMarks: the emote wheel slices do not cover eight directions; the marks pages were not added.");
                return;
            }
            directions[s] = direction;
            taken[direction] = true;
        }

        int pages = wheel.pages;
        // With 2 pages the array grows to 32 entries: the first marks page is 16 to 23 and the
        // symbols page is 24 to 31.
        EmoteWheelData[] grown = new EmoteWheelData[(pages + 2) * SliceCount];

        //A mod that ran first may already have listed more than the pages it covers; what fits goes back unchanged and the rest is dropped.
        Array.Copy(wheel.data, grown, Math.Min(wheel.data.Length, pages * SliceCount));
        for (int s = 0; s < SliceCount; s++)
        {
            grown[pages * SliceCount + s] = Data(directions[s]);
            // Symbol gives null for odd directions, so those slices stay empty on the symbols
            // page.
            grown[(pages + 1) * SliceCount + s] = Symbol(directions[s]);
        }
        EnsureNames();

        // Nothing is written to the wheel until the whole new array is built.
        wheel.data = grown;
        wheel.pages = pages + 2;
        Plugin.Log.LogInfo($"TrailMarks: added the marks pages to the emote wheel (pages {pages + 1} and {pages + 2} of {pages + 2}).");
    }

    [HarmonyPatch(typeof(EmoteWheel), "OnEnable")]
    internal static class PagePatch
    {
        static void Prefix(EmoteWheel __instance)
        {
            // Saved first, so a throw inside AddPages can put both values back.
            EmoteWheelData[] data = __instance.data;
            int pages = __instance.pages;
            try { AddPages(__instance); }
            catch (Exception e)
            {
                //All-or-nothing: a half-appended array would leave a slice selecting nothing.
                __instance.data = data;
                __instance.pages = pages;
                Plugin.Log.LogError($"TrailMarks: could not add the marks pages. {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), "Choose")]
    internal static class ChoosePatch
    {
        //Taking the action away is what makes a release on a mark page spray and not play an emote.
        //When the mark's data is not the one chosen, the original runs untouched.
        static bool Prefix(EmoteWheel __instance)
        {
            // ours stays false until the chosen data is known to be a mark, so an earlier throw
            // lets the original Choose run.
            bool ours = false;
            try
            {
                ours = IsMarkData(Chosen(__instance), out int kind);
                if (!ours)
                    return true;

                // A mark was chosen but there is no local character: the emote is still
                // suppressed, and nothing is placed.
                if (Character.localCharacter == null)
                    return false;

                if (kind == MarkKind.Erase)
                    Eraser.EraseAimed();
                else
                    Spray.Place(kind);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"TrailMarks: could not choose an emote or mark. {e.Message}");
            }
            // A throw after a mark was recognised still suppresses the original, so a failed spray
            // never plays an emote.
            return !ours;
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), "TestSelectSliceGamepad")]
    internal static class GamepadPatch
    {
        /// <summary>
        /// Logs only the first failure, since this runs on every gamepad selection test.
        /// </summary>
        static bool reported;

        //The selection can pass from a mark slice to an empty one on the gamepad, and the mark
        //would stay chosen, so the release after it would still spray. Dehover clears it.
        static void Postfix(EmoteWheel __instance)
        {
            try
            {
                EmoteWheelData data = Chosen(__instance);
                if (!IsMarkData(data, out _) || EventSystem.current == null)
                    return;

                GameObject selected = EventSystem.current.currentSelectedGameObject;
                if (selected == null)
                    return;

                EmoteWheelSlice[] slices = __instance.slices;
                for (int s = 0; s < slices.Length; s++)
                {
                    EmoteWheelSlice slice = slices[s];
                    if (slice == null || slice.button == null || slice.button.gameObject != selected)
                        continue;

                    // The mark is cleared only when the selected slice's button is not
                    // interactable; the loop stops at the first slice that matches.
                    if (!slice.button.interactable)
                        __instance.Dehover(data);
                    return;
                }
            }
            catch (Exception e)
            {
                if (reported) return;
                reported = true;
                Plugin.Log.LogError($"TrailMarks: could not clear a mark when the gamepad moved to an empty slice. {e.Message}");
            }
        }
    }
}
