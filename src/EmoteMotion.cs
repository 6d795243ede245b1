/*
 * Computes position, opacity, scale and rotation of an animated emote at a progress between 0 and
 * 1. Sample either floats a self-sent emote upward from its source, or flies it along a curve to a
 * target and fades it there. Per-emote offsets come from a variation in [-1, 1] that Variation
 * derives from a seed and index, scaled by SpreadScale to the element sizes.
 */
namespace PribeZa;

public readonly record struct EmotePoint(float X, float Y);
public readonly record struct EmoteMotionSample(
    float X,
    float Y,
    float Opacity,
    float Scale,
    float RotationDegrees);

public static class EmoteMotion
{
    public const float ReferenceSize = 96;

    /// <summary>
    /// Ratio to the 96-unit reference, clamped to 0.45..2.6; a size of 48 gives 0.5, and zero,
    /// negative, NaN or infinite sizes give 1.
    /// </summary>
    public static float SpreadScale(float size)
        => float.IsFinite(size) && size > 0
            ? Math.Clamp(size / ReferenceSize, 0.45f, 2.6f)
            : 1f;

    private static float Wobble(float variation)
        => Math.Clamp(MathF.Sin(variation * 8.7f), -1, 1);

    public static EmoteMotionSample Sample(
        EmotePoint source,
        EmotePoint target,
        float progress,
        bool self,
        float variation,
        bool rotate = false,
        float sourceSize = ReferenceSize,
        float targetSize = ReferenceSize)
    {
        float t = Math.Clamp(progress, 0, 1);
        variation = Math.Clamp(variation, -1, 1);
        float sourceScale = SpreadScale(sourceSize);
        float targetScale = SpreadScale(targetSize);
        float drift = Wobble(variation);
        // Jitters both endpoints by the variation, spreading repeated emotes apart; the offsets
        // grow with element size.
        source = new(
            source.X + variation * 22 * sourceScale,
            source.Y + drift * 10 * sourceScale);
        target = new(
            target.X + drift * 26 * targetScale,
            target.Y + variation * 12 * targetScale);
        // Self path rises 125 units over the whole animation with a small sideways sway, stays
        // opaque until t = 0.72 and then fades linearly to 0 at t = 1, while scale grows from 0.78
        // to 1.06 over the first 18%.
        if (self)
        {
            float x = source.X + variation * 34 * sourceScale * t
                + MathF.Sin(t * MathF.PI * 2) * 8;
            float y = source.Y - 125 * t - MathF.Sin(t * MathF.PI) * 18;
            float opacity = t < 0.72f ? 1 : 1 - (t - 0.72f) / 0.28f;
            float scale = 0.78f + 0.28f * MathF.Min(1, t / 0.18f);
            float rotation = rotate
                ? MathF.Sin(t * MathF.PI * 7 + variation * MathF.PI) * MathF.Sin(t * MathF.PI) * 28
                : 0;
            return new(x, y, Math.Clamp(opacity, 0, 1), scale, rotation);
        }

        // Travel phase maps the first 72% of progress onto a quadratic Bezier whose control point
        // sits above the higher endpoint by 68 plus a fifth of the distance, capped at 180; a
        // 300-unit gap gives an arc of 128.
        if (t <= 0.72f)
        {
            float travelProgress = t / 0.72f;
            float distance = MathF.Sqrt(
                (target.X - source.X) * (target.X - source.X)
                + (target.Y - source.Y) * (target.Y - source.Y));
            float arc = Math.Clamp(68 + distance * 0.2f, 68, 180);
            var control = new EmotePoint(
                (source.X + target.X) * 0.5f + variation * 24 * (sourceScale + targetScale) * 0.5f,
                MathF.Min(source.Y, target.Y) - arc);
            float inverse = 1 - travelProgress;
            float x = inverse * inverse * source.X
                + 2 * inverse * travelProgress * control.X
                + travelProgress * travelProgress * target.X;
            float y = inverse * inverse * source.Y
                + 2 * inverse * travelProgress * control.Y
                + travelProgress * travelProgress * target.Y;
            float scale = 0.75f + 0.35f * MathF.Min(1, travelProgress / 0.22f);
            float rotation = rotate
                ? MathF.Sin(travelProgress * MathF.PI * 7 + variation * MathF.PI)
                    * MathF.Sin(travelProgress * MathF.PI) * 28
                : 0;
            return new(x, y, 1, scale, rotation);
        }

        // Arrival phase rises 34 units and fades to transparent; the bounce peaks at
        // arrivalProgress 0.275 with a scale near 1.43, and after 0.55 only the small shrink
        // remains.
        float arrivalProgress = (t - 0.72f) / 0.28f;
        float finalX = target.X + variation * 10 * targetScale * arrivalProgress;
        float finalY = target.Y - 34 * arrivalProgress;
        float bounce = MathF.Sin(MathF.Min(1, arrivalProgress / 0.55f) * MathF.PI);
        float finalScale = 1.08f + 0.38f * bounce - 0.1f * arrivalProgress;
        return new(finalX, finalY, 1 - arrivalProgress, finalScale, 0);
    }

    /// <summary>
    /// Hashes seed and index into [-1, 1]: the low 16 bits (0..65535) divided by 32767.5 span 0..2
    /// before the shift by 1. The same inputs always give the same value.
    /// </summary>
    public static float Variation(uint seed, int index)
    {
        unchecked
        {
            uint value = seed + (uint)(index + 1) * 0x9E3779B9u;
            value = (value ^ (value >> 16)) * 0x7FEB352Du;
            value = (value ^ (value >> 15)) * 0x846CA68Bu;
            value ^= value >> 16;
            return ((value & 0xFFFF) / 32767.5f) - 1;
        }
    }
}
