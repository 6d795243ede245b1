/*
 * Keeps the newest 500 decoded pitch slots, with a confidence for each, and paints them into a
 * BGRA byte buffer. Update must run before Paint, because Paint reads only the slots and
 * confidences that Update stored. The static YOfHz and ColorOf map pitch to height and confidence
 * to colour. Paint clears the buffer, draws octave and time grid lines and a bottom strip coloured
 * by each slot's correction path, then draws a pitch line clipped to the area above that strip.
 */
using System;

namespace PribeZa;

readonly record struct VoiceChangerPitchColors(
    NoiseSpectrumColor Grid,
    NoiseSpectrumColor Good,
    NoiseSpectrumColor Warn,
    NoiseSpectrumColor Bad,
    NoiseSpectrumColor Unknown,
    NoiseSpectrumColor Psola,
    NoiseSpectrumColor Consonant);

// Turns decoded slots into pixels: integer source-slot to destination-column mapping,
// columns without slots stay transparent, and the pitch trace is drawn as a connected
// line whose colour comes from the slot's confidence.
sealed class VoiceChangerPitchPainter
{
    public const int VisibleSlots = 500;

    public const float MinHz = 55f;
    public const float MaxHz = 880f;

    public const float StripHeight = 5f;

    /// <summary>
    /// These are fixed-capacity buffers and only the first count entries are valid; Clear just
    /// resets count without wiping them.
    /// </summary>
    readonly VoiceChangerPitchSlot[] slots = new VoiceChangerPitchSlot[VisibleSlots];
    readonly float[] confidence = new float[VisibleSlots];
    int count;

    public int Count => count;

    public float ConfidenceAt(int i) => confidence[i];

    public void Clear() => count = 0;

    /// <summary>Takes the newest <see cref="VisibleSlots"/> slots of the track and rates each one against the pitch before it.</summary>
    public void Update(ReadOnlySpan<VoiceChangerPitchSlot> track)
    {
        // Example: a 520-slot track gives skip 20 and count 500. The seed pitch comes from
        // track[19], so the first visible slot is rated against its real predecessor; 0 is used
        // when there is none or it is unvoiced.
        var skip = Math.Max(0, track.Length - VisibleSlots);
        count = track.Length - skip;
        float prevHz = skip > 0 && track[skip - 1].HasPitch ? track[skip - 1].PitchHz : 0f;
        for (var i = 0; i < count; i++)
        {
            slots[i] = track[skip + i];
            confidence[i] = VoiceChangerPitchConfidence.Evaluate(slots[i], prevHz);
            prevHz = slots[i].HasPitch ? slots[i].PitchHz : 0f;
        }
    }

    public static double YOfHz(double hz)
    {
        var lo = Math.Log2(MinHz);
        var hi = Math.Log2(MaxHz);
        // The result is 0 at MaxHz (top) and 1 at MinHz on a log scale, so each octave gets equal
        // height: 220 Hz gives (log2 880 - log2 220) / (log2 880 - log2 55) = 2/4 = 0.5. Pitches
        // outside the range fall beyond 0..1 and are cut off later by pixel bounds, and the 0.001
        // floor keeps Log2 away from zero and negatives.
        return (hi - Math.Log2(Math.Max(0.001, hz))) / (hi - lo);
    }

    public static ReadOnlySpan<double> GridHz => [65.406, 130.813, 261.626, 523.251];
    public static ReadOnlySpan<string> GridNames => new string[] { "C2", "C3", "C4", "C5" };

    // Confidence → colour over the whole 0..1 range so every measured value is distinguishable.
    public static NoiseSpectrumColor ColorOf(float c, in VoiceChangerPitchColors colors)
    {
        if (c < 0) return colors.Unknown; // not measured
        // Example: 0.75 gives t = 0.5, halfway between Warn and Good, while 0.25 lands halfway
        // between Bad and Warn.
        if (c >= 0.5f) return Mix(colors.Warn, colors.Good, (c - 0.5f) / 0.5f); // warn → good
        return Mix(colors.Bad, colors.Warn, c / 0.5f);                         // bad → warn
    }

    static NoiseSpectrumColor Mix(in NoiseSpectrumColor a, in NoiseSpectrumColor b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new NoiseSpectrumColor(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    public void Paint(byte[] pixels, int width, int height, in VoiceChangerPitchColors colors, float scale)
    {
        // The buffer needs at least width*height*4 bytes, and every pixel starts fully
        // transparent.
        Array.Clear(pixels, 0, width * height * 4);
        if (width < 2 || height < 8)
        {
            return;
        }

        // Strip along the bottom showing the correction path of the slots that are being corrected.
        var strip = Math.Max(3, (int)Math.Round(StripHeight * scale));
        // With scale 1 the strip is round(5) = 5 rows, and never fewer than 3. bottom leaves one
        // spare row above the strip and is the height the pitch scale spans.
        var bottom = height - strip - 1;

        // Faint octave lines.
        foreach (var hz in GridHz)
        {
            var y = (int)(YOfHz(hz) * bottom);
            for (var x = 0; x < width; x++)
            {
                Blend(pixels, width, height, x, y, colors.Grid, 90);
            }
        }

        for (var g = 1; g < 5; g++)
        {
            // Dashed vertical lines sit every 100 slots back from the right edge; at width 500
            // they fall at x = 399, 299, 199 and 99.
            var x = (int)Math.Round(width - 1 - g * 100.0 * width / VisibleSlots);
            for (var y = 0; y < bottom; y += 2)
            {
                Blend(pixels, width, height, x, y, colors.Grid, 60);
            }
        }

        var thickness = Math.Max(2, 2.2f * scale);
        var colPerSlot = width / (double)VisibleSlots;
        var first = VisibleSlots - count; // columns from `first` to the right edge
        float prevPixel = float.NaN;
        float prevHz = 0;
        for (var i = 0; i < count; i++)
        {
            var slot = slots[i];
            var x0 = (int)Math.Floor((first + i) * colPerSlot);
            // x1 is at least x0+1, so every slot gets a column even when width is under 500. At
            // width 250, slot column 10 gives x0 = 5 and x1 = max(6, 5) = 6.
            var x1 = Math.Max(
                x0 + 1,
                (int)Math.Floor((first + i + 1) * colPerSlot));

            switch (slot.Path)
            {
                case VoiceChangerPath.Off:
                    break;
                case VoiceChangerPath.Consonant:
                case VoiceChangerPath.Psola:
                    {
                        var path = slot.Path == VoiceChangerPath.Psola
                            ? colors.Psola
                            : colors.Consonant;
                        for (var x = x0; x < x1; x++)
                        {
                            for (var y = height - strip; y < height; y++)
                            {
                                Blend(pixels, width, height, x, y, path, 230);
                            }
                        }
                        break;
                    }
            }

            // An unvoiced slot breaks the line, so the next voiced slot starts fresh instead of
            // joining across the gap.
            if (!slot.HasPitch)
            {
                prevPixel = float.NaN;
                prevHz = 0;
                continue;
            }

            var pixel = (float)(YOfHz(slot.PitchHz) * bottom);
            var ribbonColor = ColorOf(confidence[i], in colors);
            // The line joins the previous point only if the jump is at most 6 semitones. For
            // example, 200 to 300 Hz is about 7.0 semitones, so the line starts at the new height
            // with no connecting segment.
            var start = !float.IsNaN(prevPixel) &&
                prevHz > 0 &&
                MathF.Abs(12f * MathF.Log2(slot.PitchHz / prevHz)) <= 6f
                ? prevPixel
                : pixel;
            for (var x = x0; x < x1; x++)
            {
                // Each column draws from where the previous column ended to its own fraction of
                // the way to the new point. With two columns, the first draws start to midpoint
                // and the second draws midpoint to pixel.
                var progress = x1 - x0 > 1
                    ? (x - x0 + 1f) / (x1 - x0)
                    : 1f;
                var end = start + (pixel - start) * progress;
                var previousProgress = x == x0 ? 0 : (x - x0) / (float)(x1 - x0);
                var previous = x == x0
                    ? start
                    : start + (pixel - start) * previousProgress;
                // Passing bottom as the height clips the line to the rows above the strip.
                DrawLineColumn(
                    pixels,
                    width,
                    bottom,
                    x,
                    previous,
                    end,
                    thickness,
                    ribbonColor,
                    255);
            }

            prevPixel = pixel;
            prevHz = slot.PitchHz;
        }
    }

    static void DrawLineColumn(
        byte[] px,
        int w,
        int h,
        int x,
        float y0,
        float y1,
        float thickness,
        in NoiseSpectrumColor c,
        int alpha)
    {
        var half = thickness / 2f;
        // from and to cover the span plus half the thickness on each side. Partial rows at either
        // end get alpha scaled by coverage; for example, from = 10.4 gives row 10 coverage 0.6 and
        // alpha 153 at full strength.
        var from = Math.Max(0f, Math.Min(y0, y1) - half);
        var to = Math.Min(h, Math.Max(y0, y1) + half);

        for (var y = (int)from; y < to; y++)
        {
            var coverage = Math.Min(to, y + 1) - Math.Max(from, y);
            if (coverage > 0) Blend(px, w, h, x, y, c, (int)(alpha * coverage));
        }
    }

    static void Blend(byte[] px, int w, int h, int x, int y, in NoiseSpectrumColor c, int alpha)
    {
        // Out-of-bounds or zero-alpha writes are dropped, and this is what clips the grid lines,
        // trace and strip.
        if (x < 0 || x >= w || y < 0 || y >= h || alpha <= 0)
        {
            return;
        }

        if (alpha > 255) alpha = 255;
        var o = (y * w + x) * 4;
        var inv = 255 - alpha;
        // Pixels are stored as B, G, R, A. Colour mixes by alpha with what is already there, and
        // the stored alpha grows toward 255 as layers stack.
        px[o] = (byte)((c.B * alpha + px[o] * inv) / 255);
        px[o + 1] = (byte)((c.G * alpha + px[o + 1] * inv) / 255);
        px[o + 2] = (byte)((c.R * alpha + px[o + 2] * inv) / 255);
        px[o + 3] = (byte)(alpha + px[o + 3] * inv / 255);
    }
}
