/*
 * Keeps the marks on this PC grouped by owner, with the local player under LocalOwner and other
 * players under their actor numbers. Each owner's list is in arrival order and capped at the ten
 * newest. A mark from another player is placed only if a raycast finds terrain or props at its
 * point; otherwise it waits, and LateUpdate retries it once a second until the scene changes.
 * LateUpdate also drops marks whose object or anchor collider is gone, and shows or hides each
 * mark along with its anchor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrailMarks;

internal sealed class MarkStore : MonoBehaviour
{
    /// <summary>
    /// A waiting entry has no Object or Anchor yet; a placed entry has both.
    /// </summary>
    private sealed class Entry
    {
        internal MarkPacket Packet;
        internal GameObject Object;
        internal Collider Anchor;
        internal bool Waiting;
    }

    internal const int LocalOwner = -1;
    private const int LimitPerOwner = 10;
    private const float SupportStart = 0.25f;
    private const float SupportDistance = 0.5f;
    private const float RetrySeconds = 1f;
    private static GameObject root;
    private static readonly Dictionary<int, List<Entry>> Owners = new();
    /// <summary>
    /// Local ids start at 1, the smallest id MarkPacket.TryDecode accepts, and rise by one for each
    /// new mark.
    /// </summary>
    private static int nextId;
    private static readonly HashSet<string> ReportedErrors = new();
    private float nextRetry;

    internal static int Count(int owner)
    {
        return Owners.TryGetValue(owner, out var marks) ? marks.Count : 0;
    }

    internal static bool AddLocal(int kind, Vector3 point, Vector3 normal, Vector3 up, Collider anchor, out MarkPacket packet)
    {
        // This always succeeds, and the packet is returned so the caller can send it.
        packet = new MarkPacket(++nextId, kind, point, normal, up);
        Append(LocalOwner, new Entry { Packet = packet, Object = CreateObject(packet), Anchor = anchor });
        return true;
    }

    internal static bool AddRemote(int owner, MarkPacket packet)
    {
        // A repeated id from the same owner is ignored; a repeat happens when that owner's marks
        // are resent after another ready announcement.
        if (Owners.TryGetValue(owner, out var marks) && marks.Exists(entry => entry.Packet.Id == packet.Id))
            return false;
        if (!TryFindSupport(packet, out var anchor))
        {
            // A waiting mark still counts toward the owner's cap of ten, so it can push out an
            // older placed mark.
            Append(owner, new Entry { Packet = packet, Waiting = true });
            Plugin.Log.LogInfo("TrailMarks: a mark from another player waits for its ground on this PC.");
            return false;
        }
        Append(owner, new Entry { Packet = packet, Object = CreateObject(packet), Anchor = anchor });
        return true;
    }

    private static bool TryFindSupport(MarkPacket packet, out Collider anchor)
    {
        anchor = null;
        // The mark point lies on the surface it was aimed at, so that face is a short
        // distance back along the mark normal.
        var start = packet.Point + packet.Normal * SupportStart;
        // The ray runs 0.5 from 0.25 out along the normal, so it finds a surface lying within 0.25
        // on either side of the point; triggers are ignored.
        if (!Physics.Raycast(
                start, -packet.Normal, out var hit, SupportDistance,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainProp),
                QueryTriggerInteraction.Ignore))
            return false;
        anchor = hit.collider;
        return true;
    }

    private static GameObject CreateObject(MarkPacket packet)
    {
        // A destroyed root compares equal to null in Unity, so it is recreated here.
        if (root == null) root = new GameObject("TrailMarks");
        return MarkSurface.Create(packet, root.transform);
    }

    private static void Append(int owner, Entry entry)
    {
        if (!Owners.TryGetValue(owner, out var marks)) Owners.Add(owner, marks = new List<Entry>());
        marks.Add(entry);
        // Keeping only the newest marks is deterministic for every PC independently: it uses
        // nothing but the owner and arrival order, never random deletion or a shared list order.
        if (marks.Count > LimitPerOwner)
        {
            // When an eleventh mark is added, the oldest at index 0 is destroyed and removed,
            // which leaves ten.
            if (marks[0].Object != null) Destroy(marks[0].Object);
            marks.RemoveAt(0);
        }
    }

    /// <summary>Removes the closest of this PC's own marks near a point, if it is close enough.</summary>
    internal static bool RemoveLocalNear(Vector3 point, float distance, out int id)
    {
        id = 0;
        if (!Owners.TryGetValue(LocalOwner, out var marks)) return false;
        var best = -1;
        // Starting at the reach and comparing with <= lets a mark exactly at the reach qualify,
        // and among equally close marks the later one wins. With marks at 0.4 and 0.9 and a reach
        // of 1, the mark at 0.4 is removed.
        var bestDistance = distance;
        for (var i = 0; i < marks.Count; i++)
        {
            var entry = marks[i];
            if (entry.Waiting || entry.Object == null) continue;
            var d = Vector3.Distance(entry.Packet.Point, point);
            if (d <= bestDistance) { bestDistance = d; best = i; }
        }
        if (best < 0) return false;
        id = marks[best].Packet.Id;
        Destroy(marks[best].Object);
        marks.RemoveAt(best);
        return true;
    }

    internal static bool RemoveRemote(int owner, int id)
    {
        if (!Owners.TryGetValue(owner, out var marks)) return false;
        var index = marks.FindIndex(entry => entry.Packet.Id == id);
        if (index < 0) return false;
        if (marks[index].Object != null) Destroy(marks[index].Object);
        marks.RemoveAt(index);
        return true;
    }

    internal static void RemoveOwner(int owner)
    {
        if (!Owners.TryGetValue(owner, out var marks)) return;
        foreach (var entry in marks)
            if (entry.Object != null) Destroy(entry.Object);
        Owners.Remove(owner);
    }

    internal static IReadOnlyList<MarkPacket> LocalMarksOldestFirst()
    {
        var packets = new List<MarkPacket>();
        if (Owners.TryGetValue(LocalOwner, out var marks))
            foreach (var entry in marks)
                if (entry.Object != null && entry.Anchor != null) packets.Add(entry.Packet);
        return packets;
    }

    private void OnEnable() { UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded; }
    private void OnDisable() { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded; }

    private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // A waiting mark refers to ground in the scene it arrived in, so it is never carried
        // across scenes.
        foreach (var marks in Owners.Values) marks.RemoveAll(entry => entry.Waiting);
    }

    private void LateUpdate()
    {
        try
        {
            // Unscaled time keeps the retry interval at one second whatever the time scale is.
            var retryDue = Time.unscaledTime >= nextRetry;
            if (retryDue) nextRetry = Time.unscaledTime + RetrySeconds;
            foreach (var marks in Owners.Values)
            {
                // Walking backwards lets RemoveAt drop the current entry without skipping the next
                // one.
                for (var i = marks.Count - 1; i >= 0; i--)
                {
                    var entry = marks[i];
                    if (entry.Waiting)
                    {
                        if (retryDue && TryFindSupport(entry.Packet, out var anchor))
                        {
                            entry.Object = CreateObject(entry.Packet);
                            entry.Anchor = anchor;
                            entry.Waiting = false;
                            Plugin.Log.LogInfo("TrailMarks: a mark from another player was placed after its ground appeared.");
                        }
                        continue;
                    }
                    // Unity reports destroyed objects as null, so this removes marks whose ground
                    // or own object has gone, for example after a scene change.
                    if (entry.Object == null || entry.Anchor == null)
                    {
                        if (entry.Object != null) Destroy(entry.Object);
                        marks.RemoveAt(i);
                        continue;
                    }
                    // The mark is shown or hidden along with its anchor, and only written when the
                    // state differs.
                    var active = entry.Anchor.gameObject.activeInHierarchy;
                    if (entry.Object.activeSelf != active) entry.Object.SetActive(active);
                }
            }
        }
        catch (System.Exception e)
        {
            // Each distinct exception text is logged once, so a failure that repeats every frame
            // does not flood the log.
            if (ReportedErrors.Add(e.ToString()))
                Plugin.Log.LogError("TrailMarks: could not update marks. " + e.Message);
        }
    }
}
