/*
 * Draws each mark kind once, on first request, as a chalk-style sprite and caches it. Every pixel
 * of a 128 by 128 texture is turned by the kind's angle, jittered with value noise, and measured
 * against the kind's shape as a signed distance that is negative inside the strokes. That distance
 * sets a soft chalk coverage, which is roughened by edge noise, per-pixel grain and coarse dust.
 * The chalk sits over a dark shadow that fades out a short way outside the shape. Every symbol is
 * built from segment, circle and rounded-box distances, combined by taking their minimum.
 */
using UnityEngine;

namespace TrailMarks;

internal static class MarkIcons
{
    private const int Size = 128;
    private const float WorldSize = 0.75f;
    private const float Stroke = 0.034f;
    private const float FineStroke = 0.02f;
    private const float SoftPixels = 1.2f;
    private const float EdgeScale = 4f;
    private const float EdgeRoughness = 0.012f;
    private const float WobbleScale = 24f;
    private const float Wobble = 0.006f;
    private const float GrainMinimum = 0.45f;
    private const float DustScale = 6f;
    private const float DustMinimum = 0.55f;
    private const float ShadowWidth = 0.045f;
    private const float ShadowAlpha = 0.45f;

    private static readonly Color Chalk = new(0.9607843f, 0.9490196f, 0.9098039f, 1f);
    private static readonly Color Shadow = new(0.09411765f, 0.08627451f, 0.07843138f, 1f);
    /// <summary>
    /// Holds one slot per entry kind, including the erase icon, so a kind outside 0 to 11 throws on
    /// the first lookup in Get.
    /// </summary>
    private static readonly Sprite[] Sprites = new Sprite[MarkKind.EntryCount];

    internal static Sprite Get(int kind)
    {
        if (Sprites[kind] != null) return Sprites[kind];

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        // The seed depends only on the kind, so the noise, and with it the sprite, comes out the
        // same every time it is drawn.
        var seed = kind + 1;
        var radians = MarkKind.AngleDegrees(kind) * Mathf.Deg2Rad;
        var cos = Mathf.Cos(radians);
        var sin = Mathf.Sin(radians);
        // This is the half-width of the soft edge in texture units. Since 1.2 / 128 is about
        // 0.0094, coverage ramps from 1 to 0 as the distance goes from -0.0094 to +0.0094.
        var aa = SoftPixels / Size;
        var colors = new Color[Size * Size];
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                // Pixel centres are mapped to -0.5..0.5 around the sprite centre. Texture rows
                // count upward, so positive y is the top of the sprite.
                var px = (x + 0.5f) / Size - 0.5f;
                var py = (y + 0.5f) / Size - 0.5f;
                // Turning the sample point anticlockwise turns the drawn shape clockwise. For kind
                // 2 at 90 degrees, the pixel at (0.37, 0) samples (0, 0.37), which is the arrow
                // tip, so the arrow points right.
                var point = new Vector2(
                    cos * px - sin * py + (Noise(x, y, WobbleScale, seed + 101) - 0.5f) * 2f * Wobble,
                    sin * px + cos * py + (Noise(x, y, WobbleScale, seed + 202) - 0.5f) * 2f * Wobble);
                var distance = Distance(kind, point);
                var body = Chalk;
                // The shadow uses the distance before edge roughening, so its outline stays
                // smooth: alpha is a full 0.45 inside the shape and fades to 0 at 0.045 outside
                // it.
                var shadowAlpha = ShadowAlpha * (1f - Smooth(distance / ShadowWidth));
                distance += (Noise(x, y, EdgeScale, seed) - 0.5f) * 2f * EdgeRoughness;
                var coverage = (1f - Smooth((distance + aa) / (2f * aa)))
                    * Mathf.Lerp(GrainMinimum, 1f, Hash(x, y, seed + 7))
                    * Mathf.Lerp(DustMinimum, 1f, Noise(x, y, DustScale, seed + 13));
                // The chalk is layered over the shadow, and dividing the weighted colour sum by
                // alpha gives a straight, non-premultiplied colour. Where alpha is 0 the plain
                // chalk colour is used, which avoids dividing by zero.
                var alpha = coverage + shadowAlpha * (1f - coverage);
                var color = alpha > 0f ? (body * coverage + Shadow * (shadowAlpha * (1f - coverage))) / alpha : body;
                color.a = alpha;
                colors[y * Size + x] = color;
            }

        texture.SetPixels(colors);
        texture.Apply(true, false);
        // The pivot is the centre, and 128 pixels over 0.75 world units gives about 170.7 pixels
        // per unit, so the sprite spans 0.75 units.
        Sprites[kind] = Sprite.Create(
            texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), Size / WorldSize);
        Sprites[kind].hideFlags = HideFlags.HideAndDontSave;
        return Sprites[kind];
    }

    /// <summary>
    /// Kinds 0 to 7, and any value not matched below, share the arrow shape; only the rotation in
    /// Get tells the arrows apart.
    /// </summary>
    private static float Distance(int kind, Vector2 point)
    {
        if (kind == MarkKind.Luggage) return Luggage(point);
        if (kind == MarkKind.Danger) return Danger(point);
        if (kind == MarkKind.Cross) return Cross(point);
        if (kind == MarkKind.Erase) return Erase(point);
        return Arrow(point);
    }

    private static float Arrow(Vector2 point)
    {
        var shaft = Segment(point, new Vector2(0f, -0.36f), new Vector2(0f, 0.36f));
        var leftWing = Segment(point, new Vector2(0f, 0.37f), new Vector2(-0.19f, 0.17f));
        var rightWing = Segment(point, new Vector2(0f, 0.37f), new Vector2(0.19f, 0.17f));
        // Subtracting Stroke widens the zero-width lines into strokes 2 * Stroke wide.
        return Mathf.Min(shaft, Mathf.Min(leftWing, rightWing)) - Stroke;
    }

    private static float Luggage(Vector2 point)
    {
        // Taking the absolute box distance and subtracting Stroke keeps only a band along the box
        // outline, so the inside stays empty.
        var body = Mathf.Abs(RoundedBox(point - new Vector2(0f, -0.07f), new Vector2(0.36f, 0.25f), 0.07f)) - Stroke;
        var handle = Mathf.Min(Segment(point, new Vector2(-0.11f, 0.18f), new Vector2(-0.11f, 0.30f)),
            Mathf.Min(Segment(point, new Vector2(-0.11f, 0.30f), new Vector2(0.11f, 0.30f)),
                Segment(point, new Vector2(0.11f, 0.30f), new Vector2(0.11f, 0.18f)))) - Stroke;
        var wheels = Mathf.Min(Segment(point, new Vector2(-0.17f, -0.32f), new Vector2(-0.17f, 0.18f)),
            Segment(point, new Vector2(0.17f, -0.32f), new Vector2(0.17f, 0.18f))) - Stroke;
        return Mathf.Min(body, Mathf.Min(handle, wheels));
    }

    private static float Danger(Vector2 point)
    {
        var triangle = Mathf.Abs(Mathf.Min(
            Circle(point, new Vector2(0f, 0.08f), 0.31f),
            RoundedBox(point - new Vector2(0f, -0.22f), new Vector2(0.17f, 0.13f), 0.05f))) - Stroke;
        // The eyes are solid discs: no stroke is subtracted, and their distance is already
        // negative inside.
        var eyes = Mathf.Min(Circle(point, new Vector2(-0.12f, 0.03f), 0.07f),
            Circle(point, new Vector2(0.12f, 0.03f), 0.07f));
        var mouth = Mathf.Min(Segment(point, new Vector2(0f, -0.06f), new Vector2(-0.045f, -0.13f)),
            Segment(point, new Vector2(0f, -0.06f), new Vector2(0.045f, -0.13f))) - FineStroke;
        var shock = Mathf.Min(Segment(point, new Vector2(-0.12f, -0.24f), new Vector2(0.12f, -0.24f)),
            Mathf.Min(Segment(point, new Vector2(-0.06f, -0.24f), new Vector2(-0.06f, -0.33f)),
                Segment(point, new Vector2(0.06f, -0.24f), new Vector2(0.06f, -0.33f)))) - FineStroke;
        return Mathf.Min(Mathf.Min(triangle, eyes), Mathf.Min(mouth, shock));
    }

    private static float Cross(Vector2 point)
    {
        return Mathf.Min(
            Segment(point, new Vector2(-0.30f, -0.30f), new Vector2(0.30f, 0.30f)),
            Segment(point, new Vector2(-0.30f, 0.30f), new Vector2(0.30f, -0.30f))) - Stroke;
    }

    private static float Erase(Vector2 point)
    {
        var ring = Mathf.Abs(Circle(point, Vector2.zero, 0.30f)) - Stroke;
        var slash = Segment(point, new Vector2(-0.21f, 0.21f), new Vector2(0.21f, -0.21f)) - Stroke;
        return Mathf.Min(ring, slash);
    }

    private static float Segment(Vector2 point, Vector2 start, Vector2 end)
    {
        var delta = end - start;
        // Clamping the projection to 0..1 makes points beyond either end measure to the nearer
        // endpoint.
        var p = Mathf.Clamp01(Vector2.Dot(point - start, delta) / Vector2.Dot(delta, delta));
        return (point - start - delta * p).magnitude;
    }

    private static float Circle(Vector2 point, Vector2 centre, float radius)
    {
        return (point - centre).magnitude - radius;
    }

    private static float RoundedBox(Vector2 point, Vector2 halfSize, float radius)
    {
        // halfSize includes the corner radius, so halfSize (0.36, 0.25) with radius 0.07 still
        // reaches x = ±0.36 on its flat sides. Points inside get a negative distance from the
        // Min(Max) term.
        var q = new Vector2(Mathf.Abs(point.x), Mathf.Abs(point.y)) - halfSize + Vector2.one * radius;
        return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
            + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - radius;
    }

    private static float Smooth(float value)
    {
        var v = Mathf.Clamp01(value);
        return v * v * (3f - 2f * v);
    }

    /// <summary>
    /// Value noise: hashes at lattice corners spaced scale pixels apart are blended with smoothstep
    /// weights, giving values in 0..1 that drift slowly across neighbouring pixels.
    /// </summary>
    private static float Noise(int x, int y, float scale, int seed)
    {
        var sx = x / scale;
        var sy = y / scale;
        var x0 = Mathf.FloorToInt(sx);
        var y0 = Mathf.FloorToInt(sy);
        var tx = sx - x0;
        var ty = sy - y0;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        var a = Mathf.Lerp(Hash(x0, y0, seed), Hash(x0 + 1, y0, seed), tx);
        var b = Mathf.Lerp(Hash(x0, y0 + 1, seed), Hash(x0 + 1, y0 + 1, seed), tx);
        return Mathf.Lerp(a, b, ty);
    }

    private static float Hash(int x, int y, int seed)
    {
        var value = unchecked(x * 374761393 + y * 668265263 + seed * unchecked((int)0x85EBCA77));
        value = unchecked((value ^ (int)((uint)value >> 13)) * 1274126177);
        // The low 24 bits are divided by 16777215, their largest value, to give 0..1.
        return (uint)((value ^ (int)((uint)value >> 16)) & 0x00FFFFFF) / 16777215f;
    }
}
