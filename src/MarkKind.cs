/*
 * Numbers the mark kinds and maps each number to its localisation key, its display names and its
 * log name. Numbers 0 to 7 are arrows turned in 45-degree steps clockwise from up. Numbers 8 to 10
 * are the other placeable marks, and 11 is the erase action, which has names and an icon but is
 * never a placeable kind.
 */
namespace TrailMarks;

internal static class MarkKind
{
    /// <summary>
    /// Count covers the placeable kinds only, while EntryCount adds the erase entry, matching the
    /// twelve items in each array below.
    /// </summary>
    internal const int Count = 11;
    internal const int EntryCount = Count + 1;
    internal const int ArrowCount = 8;
    internal const int Luggage = 8;
    internal const int Danger = 9;
    internal const int Cross = 10;
    internal const int Erase = 11;

    private static readonly string[] Keys =
    {
        "UP", "UP_RIGHT", "RIGHT", "DOWN_RIGHT", "DOWN", "DOWN_LEFT", "LEFT", "UP_LEFT",
        "LUGGAGE", "DANGER", "CROSS", "ERASE"
    };

    private static readonly string[] Names =
    {
        "up", "up-right", "right", "down-right", "down", "down-left", "left", "up-left",
        "luggage", "danger", "cross", "erase"
    };

    private static readonly string[] EnglishNames =
    {
        "Mark: up", "Mark: up-right", "Mark: right", "Mark: down-right",
        "Mark: down", "Mark: down-left", "Mark: left", "Mark: up-left",
        "Mark: luggage", "Mark: danger", "Mark: X", "Erase my mark"
    };

    private static readonly string[] Translations =
    {
        "印：上", "印：右上", "印：右", "印：右下", "印：下", "印：左下", "印：左", "印：左上",
        "印：スーツケース", "印：危険", "印：×", "自分の印を消す"
    };

    private const float ArrowAngle = 45f;

    internal static bool IsArrow(int kind) => kind >= 0 && kind < ArrowCount;

    internal static string Key(int kind) => "TRAILMARKS_" + Keys[kind];

    internal static string English(int kind) => EnglishNames[kind];

    internal static string Japanese(int kind) => Translations[kind];

    internal static string LogName(int kind) => Names[kind];

    internal static float AngleDegrees(int kind)
    {
        // For example, kind 3 gives 135 degrees, and non-arrows are drawn unrotated.
        return IsArrow(kind) ? kind * ArrowAngle : 0f;
    }
}
