/*
 * Erases the local player's own mark nearest the aimed point, within one metre, then sends that
 * mark's id to ready players so they drop it too.
 */
namespace TrailMarks;

internal static class Eraser
{
    private const float Reach = 1f;

    internal static void EraseAimed()
    {
        if (!Spray.TryAim("erased", out var hit, out _)) return;
        if (!MarkStore.RemoveLocalNear(hit.point, Reach, out var id))
        {
            Plugin.Log.LogInfo("TrailMarks: no mark erased (none of your marks within 1 m of the aimed point).");
            return;
        }
        MarkNet.SendEraseToReady(id);
        Plugin.Log.LogInfo("TrailMarks: erased one of your marks.");
    }
}
