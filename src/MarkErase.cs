/*
 * Builds and checks the two-element erase message, a tag followed by a mark id, which is accepted
 * only when the id is an int of at least one.
 */
namespace TrailMarks;

internal static class MarkErase
{
    private const string Tag = "quadero.trailmarks/erase/1";

    internal static object[] Encode(int id)
    {
        return new object[] { Tag, id };
    }

    internal static bool TryDecode(object data, out int id)
    {
        id = 0;
        if (data is not object[] a || a.Length != 2 || a[0] as string != Tag || a[1] is not int value || value < 1)
            return false;
        id = value;
        return true;
    }
}
