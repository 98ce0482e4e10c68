/*
 * Holds one mark as it is sent between players: id, kind, surface point, surface normal and the
 * mark's up direction, encoded as a tag, two ints and nine floats. Decoding rejects malformed data
 * and returns a unit normal, plus a unit up direction made perpendicular to that normal.
 */
using UnityEngine;

namespace TrailMarks;

internal readonly struct MarkPacket
{
    private const string Tag = "quadero.trailmarks/1";
    private const float MinimumLength = 0.5f;
    private const float MaximumLength = 1.5f;
    private const float MinimumProjection = 0.01f;

    internal readonly int Id;
    internal readonly int Kind;
    internal readonly Vector3 Point;
    internal readonly Vector3 Normal;
    internal readonly Vector3 Up;

    internal MarkPacket(int id, int kind, Vector3 point, Vector3 normal, Vector3 up)
    {
        Id = id;
        Kind = kind;
        Point = point;
        Normal = normal;
        Up = up;
    }

    internal object[] Encode()
    {
        return new object[]
        {
            Tag, Id, Kind,
            new[] { Point.x, Point.y, Point.z, Normal.x, Normal.y, Normal.z, Up.x, Up.y, Up.z }
        };
    }

    internal static bool TryDecode(object data, out MarkPacket packet)
    {
        packet = default;
        // The kind must be below MarkKind.Count, so the erase entry can never arrive as a mark.
        if (data is not object[] a || a.Length != 4 || a[0] as string != Tag || a[1] is not int id || id < 1 ||
            a[2] is not int kind || kind < 0 || kind >= MarkKind.Count || a[3] is not float[] v || v.Length != 9)
            return false;
        foreach (var number in v)
            if (float.IsNaN(number) || float.IsInfinity(number)) return false;
        var point = new Vector3(v[0], v[1], v[2]);
        var normal = new Vector3(v[3], v[4], v[5]);
        var up = new Vector3(v[6], v[7], v[8]);
        // Both vectors must have a length from 0.5 to 1.5 before they are normalised.
        if (normal.magnitude < MinimumLength || normal.magnitude > MaximumLength ||
            up.magnitude < MinimumLength || up.magnitude > MaximumLength)
            return false;
        normal.Normalize();
        up = Vector3.ProjectOnPlane(up, normal);
        // An up direction almost parallel to the normal leaves no direction on the surface. For
        // example, normal (0,1,0) with up (0,1,0.005) projects to a length of 0.005 and is
        // rejected.
        if (up.magnitude < MinimumProjection) return false;
        packet = new MarkPacket(id, kind, point, normal, up.normalized);
        return true;
    }
}
