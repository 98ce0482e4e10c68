using UnityEngine;

namespace TrailMarks;

//Aiming, shared by placing and erasing: both act on the ground straight ahead of the camera.
internal static partial class Spray
{
    internal static bool TryAim(string verb, out RaycastHit hit, out Camera camera)
    {
        hit = default;
        camera = Camera.main;
        if (camera == null)
        {
            Plugin.Log.LogInfo($"TrailMarks: no mark {verb} (no camera).");
            return false;
        }

        // Only the layers that MarkSurface presses a mark onto count, so an aimed point always has
        // ground for the mark; triggers are never ground.
        if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, MaximumDistance,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
        {
            Plugin.Log.LogInfo($"TrailMarks: no mark {verb} (nothing to mark within 10 m where you aim).");
            return false;
        }
        return true;
    }
}
