using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal static class WorldMovingLightRenderer
{
    private const float MaxAimAngle = 0.35f;      // ~20°, keeps every cone on the pivot's own side
    private const float MaxBeamAngle = 1.31f;     // ~75°
    private const float MaxSwingAngle = 1.3962635f; // 80°

    private static int SliceCount(float spreadDegrees) => Math.Clamp((int)(spreadDegrees * 2.4f), 26, 52);

    public static void Draw(CanvasDrawingSession drawing, WorldMovingLightItemState light, long unixNowMs)
    {
        if (!WorldBeatClock.IsPlaying) return;
        var rect = new Rect(light.X, light.Y, light.Width, light.Height);
        if (rect.Width < 8 || rect.Height < 8) return;

        var count = Math.Clamp(light.LightCount, 1, 8);
        var swing = MathF.PI / 180f * Math.Clamp(light.SwingAngle, 5, 80);
        var spread = MathF.PI / 180f * Math.Clamp(light.BeamAngle, 2, 30);
        // Without a phase from the beat clock, the cycle free-runs at 500 ms per beat.
        var phase = WorldBeatClock.TryCyclePhase(unixNowMs, light.BeatsPerSwing, out var clockPhase)
            ? clockPhase
            : (float)(unixNowMs % Math.Max(1L, (long)(light.BeatsPerSwing * 500f)) / (light.BeatsPerSwing * 500d));
        var intensity = Math.Clamp(
            light.Brightness * Level(light, unixNowMs) + (light.BeatStrobe ? WorldBeatClock.Pulse(unixNowMs, 6, 2) * 0.45f : 0),
            0,
            1.35f);

        var fixtureDepth = (float)Math.Min(26, rect.Height * 0.06);
        var reach = (float)rect.Height - fixtureDepth;
        // Front mount draws discs, not cones, so it needs no reach.
        if (light.Mount != WorldMovingLightMount.Front && reach <= 2) return;

        var transform = drawing.Transform;
        var savedBlend = drawing.Blend;
        // The layer clips all drawing to the item rectangle, so beams and pools never spill
        // outside it.
        using var _ = drawing.CreateLayer(1, rect);
        try
        {
            // Additive blending lets overlapping beams brighten each other; the previous blend and
            // transform are restored in finally, also on the early front-mount return.
            drawing.Blend = CanvasBlend.Add;

            if (light.Mount == WorldMovingLightMount.Front)
            {
                DrawFrontRow(drawing, rect, light, count, phase, swing, spread, intensity);
                return;
            }

            if (light.Mount is WorldMovingLightMount.Top or WorldMovingLightMount.Both)
                DrawRow(drawing, transform, rect, light, count, (float)rect.Y + fixtureDepth, reach,
                    upward: false, phase, swing, spread, intensity, direction: 1);
            if (light.Mount is WorldMovingLightMount.Bottom or WorldMovingLightMount.Both)
                DrawRow(drawing, transform, rect, light, count, (float)rect.Bottom - fixtureDepth, reach,
                    upward: true, phase, swing, spread, intensity, direction: light.Mount == WorldMovingLightMount.Both ? -1 : 1);
        }
        finally
        {
            drawing.Transform = transform;
            drawing.Blend = savedBlend;
        }
    }

    private static void DrawRow(
        CanvasDrawingSession drawing,
        Matrix3x2 baseTransform,
        Rect rect,
        WorldMovingLightItemState light,
        int count,
        float pivotY,
        float reach,
        bool upward,
        float phase,
        float swing,
        float spread,
        float intensity,
        float direction)
    {
        // An upward beam is drawn in a frame mirrored around its own pivot: every downward cone
        // routine then serves the underside unchanged instead of duplicating a second geometry.
        var frame = upward
            ? Matrix3x2.CreateScale(1, -1, new Vector2(0, pivotY)) * baseTransform
            : baseTransform;

        for (var index = 0; index < count; index++)
        {
            var anchor = rect.X + rect.Width * (index + 0.5) / count;
            // Outer lights lean toward their own side, capped so no cone crosses the centre.
            var aim = Math.Clamp(
                MathF.Atan2((float)(anchor - (rect.X + rect.Width / 2.0)), reach),
                -MaxAimAngle,
                MaxAimAngle);
            var mirrorDirection = (light.Mirror && index % 2 == 1 ? -1 : 1) * direction;
            // Mirror alternates swing direction by light, so neighbours move against each other.
            var angle = Math.Clamp(aim + swing * MathF.Sin(phase * (2 * MathF.PI)) * mirrorDirection, -MaxBeamAngle, MaxBeamAngle);

            var color = BeamColor(light, index, count);

            DrawBeam(drawing, frame, new Vector2((float)anchor, pivotY), reach, angle, spread, color, intensity, light.ShowPool);
        }
    }

    /// <summary>Front mount: no beams, just a row of discs whose radius pulses with the swing phase.</summary>
    private static void DrawFrontRow(
        CanvasDrawingSession drawing,
        Rect rect,
        WorldMovingLightItemState light,
        int count,
        float phase,
        float swing,
        float spread,
        float intensity)
    {
        var radius = Math.Clamp(
            (float)rect.Height * 0.5f * MathF.Tan(spread / 2) * 2.2f,
            Math.Min((float)rect.Height * 0.04f, (float)rect.Width / (count * 2.4f)),
            Math.Min((float)rect.Height * 0.38f, (float)rect.Width / (count * 2.4f)));
        // 80° swing shrinks a disc to zero at its cycle's low point; smaller swings shrink it
        // proportionally less.
        var breadth = Math.Clamp(swing / MaxSwingAngle, 0f, 1f);
        var usable = Math.Max(0, (float)rect.Width - radius * 2);
        var y = (float)(rect.Y + rect.Height / 2.0);
        for (var index = 0; index < count; index++)
        {
            var x = (float)rect.X + radius + usable * (index + 0.5f) / count;
            var offset = light.Mirror && index % 2 == 1 ? 0.5f : 0f;
            // The swing angle sets how far each disc shrinks over the cycle.
            var hum = 0.5f + 0.5f * MathF.Cos((phase + offset) * (2 * MathF.PI));
            DrawDisc(
                drawing,
                new Vector2(x, y),
                radius * (1f - breadth + breadth * hum),
                BeamColor(light, index, count),
                intensity);
        }
    }

    private static void DrawDisc(
        CanvasDrawingSession drawing,
        Vector2 center,
        float radius,
        Color color,
        float intensity)
    {
        const int Steps = 16;
        // Rings are drawn largest first, with smaller, stronger ones stacked on top to build a
        // soft radial glow.
        for (var step = Steps; step >= 1; step--)
        {
            var t = step / (float)Steps;
            var weight = (1 - t) * (1 - t);
            var alpha = Alpha(intensity * (0.012f + weight * 0.1f), color.A);
            if (alpha == 0) continue;
            drawing.FillEllipse(center.X, center.Y, radius * t, radius * t, Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        var coreAlpha = Alpha(intensity * 0.55f, color.A);
        if (coreAlpha == 0) return;
        drawing.FillEllipse(center.X, center.Y, radius * 0.22f, radius * 0.22f, Color.FromArgb(coreAlpha,
            (byte)(color.R + (255 - color.R) * 0.65f),
            (byte)(color.G + (255 - color.G) * 0.65f),
            (byte)(color.B + (255 - color.B) * 0.65f)));
    }

    private static void DrawBeam(
        CanvasDrawingSession drawing,
        Matrix3x2 baseTransform,
        Vector2 pivot,
        float reach,
        float angle,
        float spread,
        Color color,
        float intensity,
        bool showPool)
    {
        var steps = SliceCount(spread * 180 / MathF.PI);
        // The floor at 0.25 limits slant to four times reach at steep angles.
        var cosine = MathF.Max(0.25f, MathF.Cos(angle));
        var slant = reach / cosine; // distance of a point on the hit line from the pivot
        drawing.Transform = Matrix3x2.CreateRotation(angle, pivot) * baseTransform;

        // Widening slices that fade with their distance from the pivot.
        var topHalf = MathF.Tan(spread / 2);
        var coreTop = Math.Max(1.5f, reach * topHalf * 0.1f);
        // Bottom width is kept at least a pixel wider than the top and at most 2.2 times the
        // unrotated spread.
        var coreBottom = Math.Clamp(slant * topHalf, coreTop + 1, Math.Max(coreTop + 1, reach * topHalf * 2.2f));
        var sliceHeight = slant / steps;
        for (var index = 0; index < steps; index++)
        {
            var start = (float)index / steps;
            var end = (float)(index + 1) / steps;
            var halfWidth = coreTop + (coreBottom - coreTop) * (start + end) / 2;
            var falloff = 1f - start * 0.72f;
            var alpha = Alpha(intensity * falloff * 0.26f, color.A);
            if (alpha == 0) continue;
            drawing.FillRectangle(
                (float)pivot.X - halfWidth,
                (float)pivot.Y + slant * start,
                halfWidth * 2,
                sliceHeight, // every slice meets its neighbours
                Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        // A narrower, brighter inner core that keeps its brightness a span further out: the path
        // reads as long as the pool, not as a torch that fans out and dies.
        for (var index = 0; index < steps; index++)
        {
            var start = (float)index / steps;
            var halfWidth = coreTop + (coreBottom - coreTop) * start;
            var falloff = 1f - start * 0.85f;
            var alpha = Alpha(intensity * falloff * 0.38f, color.A);
            if (alpha == 0) continue;
            drawing.FillRectangle(
                (float)pivot.X - halfWidth * 0.32f,
                (float)pivot.Y + slant * start,
                halfWidth * 0.32f * 2,
                sliceHeight,
                Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        // A bright dot marks the source.
        var sourceRadius = Math.Max(3f, coreTop * 2.2f);
        drawing.FillEllipse(pivot.X, pivot.Y, sourceRadius, sourceRadius,
            Color.FromArgb(Alpha(intensity * 0.95f, color.A), color.R, color.G, color.B));

        // The pool is drawn unrotated, as a flat ellipse on the floor line.
        drawing.Transform = baseTransform;
        if (!showPool) return;
        var poolAlpha = Alpha(intensity * 0.3f, color.A);
        if (poolAlpha == 0) return;
        // The pool lands a full reach below the pivot, shifted along the beam's angle.
        var centerX = pivot.X - reach * MathF.Tan(angle);
        var poolWidth = Math.Min(coreBottom / cosine, coreBottom * 2.2f);
        drawing.FillEllipse(centerX, pivot.Y + reach, poolWidth, coreBottom * 0.38f,
            Color.FromArgb(poolAlpha, color.R, color.G, color.B));
    }

    private static byte Alpha(float value, byte colorAlpha)
    {
        var alpha = value * (colorAlpha / 255f);
        // NaN, infinity and non-positive values give fully transparent, and callers skip those
        // draws.
        if (!float.IsFinite(alpha) || alpha <= 0) return 0;
        return (byte)Math.Clamp((int)MathF.Round(alpha * 255), 0, 255);
    }

    private static float Level(WorldMovingLightItemState light, long unixNowMs)
    {
        if (!light.VolumeReact || light.ReactDepth <= 0) return 1;

        float band;
        if (light.ReactBand == WorldMovingLightBand.Full)
        {
            // "Full" is the whole song: the average of all four bands.
            var sum = 0f;
            var count = 0;
            for (var b = 0; b < 4; b++)
            {
                if (WorldBeatClock.TryBandLevel(unixNowMs, b, out var l)) { sum += l; count++; }
            }
            // No band available means full brightness rather than a dark stage.
            if (count == 0) return 1;
            band = sum / count;
        }
        else if (!WorldBeatClock.TryBandLevel(unixNowMs, (byte)light.ReactBand, out band))
        {
            return 1;
        }

        var amount = Math.Clamp(light.ReactDepth, 0, 1);
        // Depth 0.7 with band 0.2 gives 0.3 + 0.14 = 0.44.
        return Math.Clamp(1 - amount + amount * band, 0, 1);
    }

    /// <summary>
    /// One look across the bank. Its own color with variation keeps a moving light reading as a
    /// lamp in that color, and mood color turns it into the lighting scene rather than a lamp.
    /// Hue offsets go through HSV, never color addition: adding a hue to an already coloured lamp
    /// whites it out.
    /// </summary>
    private static Color BeamColor(WorldMovingLightItemState light, int index, int count)
    {
        var custom = light.LightColor;
        var useMood = light.MoodColor && WorldBeatClock.Mood != WorldSongMood.Unknown;
        var (hue, saturation) = useMood
            ? MoodHue(WorldBeatClock.Mood)
            : HueOf(Color.FromArgb(custom.A, custom.R, custom.G, custom.B));
        // With variation on, a grey lamp gets saturation so the hue spread is visible.
        if (light.VaryHue && !useMood && saturation < 0.25f)
            saturation = 0.7f;
        // Hues spread over 18% of the wheel across the bank; four lights step 0.045 apart.
        if (light.VaryHue && count > 1) hue = (hue + index / (float)count * 0.18f) % 1f;
        return Hsv(hue, saturation, 1f, custom.A);
    }

    /// <summary>
    /// Each mood maps to its own hue and saturation; an unlisted mood falls back to cyan.
    /// </summary>
    private static (float Hue, float Saturation) MoodHue(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => (0.70f, 0.62f),  // 切ない: blue
        WorldSongMood.Mellow => (0.47f, 0.60f),  // 落ち着く: teal
        WorldSongMood.Pop => (0.86f, 0.72f),     // キラキラ: pink
        WorldSongMood.Drive => (0.09f, 0.85f),   // アガる: red-orange
        WorldSongMood.Intense => (0.99f, 0.90f), // 激しい: deep red
        _ => (0.55f, 0.70f),
    };

    private static (float Hue, float Saturation) HueOf(Color color)
    {
        var r = color.R / 255f;
        var g = color.G / 255f;
        var b = color.B / 255f;
        var max = MathF.Max(r, MathF.Max(g, b));
        var min = MathF.Min(r, MathF.Min(g, b));
        var range = max - min;
        if (range <= 1e-5f || max <= 1e-5f) return (0, 0); // greyscale: no hue to preserve

        // Standard RGB-to-hue formula, divided by 6 to give a 0..1 hue.
        var hue = max == r ? (g - b) / range / 6f : max == g ? (2f + (b - r) / range) / 6f : (4f + (r - g) / range) / 6f;
        return ((hue % 1f + 1f) % 1f, range / max);
    }

    private static Color Hsv(float hue, float saturation, float value, byte alpha)
    {
        // Wrapping twice maps negative hues into 0..1 before picking a sector.
        var sector = (hue % 1f + 1f) % 1f * 6f;
        var index = (int)sector;
        var fraction = sector - index;
        var p = value * (1 - saturation);
        var q = value * (1 - saturation * fraction);
        var t = value * (1 - saturation * (1 - fraction));
        var (r, g, b) = index switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q),
        };
        return Color.FromArgb(alpha, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }
}
