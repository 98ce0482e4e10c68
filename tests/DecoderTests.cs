/*
 * xUnit theories feed hand-built event contents to MarkPacket.TryDecode and MarkErase.TryDecode
 * and check which ones each accepts. Accepted marks are further checked for a unit normal and an
 * up at right angles to it. A refused erase must leave its id at 0.
 */
using UnityEngine;
using Xunit;

namespace TrailMarks.Tests;

//What arrives from another player is refused unless it is exactly a mark or an erase of this
//plug-in's own format, with usable numbers.
public class DecoderTests
{
    const string Tag = "quadero.trailmarks/1";

    /// <summary>
    /// A whole mark by default: the tag, id 1, kind 0 and nine floats; each case below changes one
    /// part of it.
    /// </summary>
    static object[] Mark(int id = 1, int kind = 0, params float[] numbers) =>
        new object[] { Tag, id, kind, numbers.Length == 0 ? new[] { 1f, 0f, 2f, 0f, 1f, 0f, 0f, 0f, 1f } : numbers };

    /// <summary>
    /// Refused cases include the erase tag, a missing float array, id 0, kind -1 or the erase kind,
    /// a NaN or infinite number, only eight floats, and an encoded erase.
    /// </summary>
    public static TheoryData<object, bool> Marks => new()
    {
        { Mark(), true },
        { Mark(kind: 10, numbers: new[] { 1f, 0f, 2f, 0f, 1.4f, 0f, 0f, 0.3f, 0.6f }), true },
        { new object[] { "quadero.trailmarks/erase/1", 1, 0, new float[9] }, false },
        { new object[] { Tag, 1, 0 }, false },
        { Mark(id: 0), false },
        { Mark(kind: -1), false },
        { Mark(kind: MarkKind.Erase), false },
        { Mark(numbers: new[] { float.NaN, 0f, 2f, 0f, 1f, 0f, 0f, 0f, 1f }), false },
        { Mark(numbers: new[] { 1f, 0f, float.PositiveInfinity, 0f, 1f, 0f, 0f, 0f, 1f }), false },
        { Mark(numbers: new[] { 1f, 0f, 2f, 0f, 0.4f, 0f, 0f, 0f, 1f }), false },
        { Mark(numbers: new[] { 1f, 0f, 2f, 0f, 1f, 0f, 0f, 0f, 1.6f }), false },
        { Mark(numbers: new[] { 1f, 0f, 2f, 0f, 1f, 0f, 0f, 1f, 0.005f }), false },
        { Mark(numbers: new[] { 1f, 0f, 2f, 0f, 1f, 0f, 0f, 0f }), false },
        { MarkErase.Encode(1), false },
    };

    [Theory]
    [MemberData(nameof(Marks))]
    public void AMarkIsReadOnlyWhenWhole(object data, bool read)
    {
        Assert.Equal(read, MarkPacket.TryDecode(data, out MarkPacket packet));
        // What is read comes out with a unit normal and an up that lies in the surface.
        if (!read) return;
        Assert.Equal(1.0, packet.Normal.magnitude, 4);
        Assert.Equal(1.0, packet.Up.magnitude, 4);
        Assert.Equal(0.0, Vector3.Dot(packet.Normal, packet.Up), 4);
    }

    /// <summary>
    /// Refused cases are the mark tag, an extra element, id 0, the id as a long rather than an int,
    /// a whole mark, and null.
    /// </summary>
    public static TheoryData<object, bool> Erases => new()
    {
        { MarkErase.Encode(7), true },
        { new object[] { Tag, 7 }, false },
        { new object[] { "quadero.trailmarks/erase/1", 7, 0 }, false },
        { new object[] { "quadero.trailmarks/erase/1", 0 }, false },
        { new object[] { "quadero.trailmarks/erase/1", 7L }, false },
        { Mark(), false },
        { null, false },
    };

    [Theory]
    [MemberData(nameof(Erases))]
    public void AnEraseIsReadOnlyWhenWhole(object data, bool read)
    {
        Assert.Equal(read, MarkErase.TryDecode(data, out int id));
        // A refused input must leave id at 0 rather than a partly read value.
        Assert.Equal(read ? 7 : 0, id);
    }
}
