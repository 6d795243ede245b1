namespace PribeZa;

// Platform-neutral cores of the live item kinds, shared by both apps.

/// <summary>Pure layout math of the commenters world item.</summary>
internal static class WorldYouTubeCommentersLayout
{
    /// <summary>
    /// Index points back into the caller's widths list. X and Y are in reference units, so the
    /// renderer multiplies them by the scale that Fit returns.
    /// </summary>
    public readonly record struct Placement(int Index, double X, double Y);

    /// <summary>Reference font size of an unscaled commenter label, in DIPs.</summary>
    public const float ReferenceSize = 48;
    /// <summary>Minimum row pitch relative to the font size.</summary>
    public const double LineFactor = 1.3;
    /// <summary>Minimum gap between same-row names relative to the font size.</summary>
    public const double GapFactor = 0.7;
    /// <summary>Smallest font size the auto fit may shrink to, in DIPs.</summary>
    public const float MinFitFontSize = 8;
    /// <summary>Largest font size the auto fit may grow to, in DIPs.</summary>
    public const float MaxFitFontSize = 160;

    /// <summary>
    /// Finds the largest font scale at which every width still fits the box, and places the
    /// names at that scale. <paramref name="widths"/> are the reference-size names in reading
    /// order; a soft wrap never splits a name. Returns the scale.
    /// </summary>
    public static double Fit(IReadOnlyList<double> widths, double boxWidth, double boxHeight, List<Placement> placements)
    {
        placements.Clear();
        // With no names or a degenerate box there is nothing to place, so the unit scale is
        // returned and placements stay empty.
        if (widths.Count == 0 || boxWidth <= 0 || boxHeight <= 0) return 1;

        // Scales are font sizes relative to ReferenceSize. For example, 8/48 ≈ 0.167 and 160/48 ≈
        // 3.33.
        double minScale = MinFitFontSize / ReferenceSize;
        double maxScale = MaxFitFontSize / ReferenceSize;
        double scale;
        // If even the smallest font does not fit, the minimum scale is still used, and the names
        // overflow the box rather than shrinking further.
        if (!Fits(widths, boxWidth, boxHeight, minScale))
            scale = maxScale = minScale;
        else if (Fits(widths, boxWidth, boxHeight, maxScale))
            scale = minScale = maxScale;
        else
        {
            // The search interval starts about 3.17 wide, so 24 halvings narrow it to roughly
            // 2e-7. The loop keeps minScale feasible and maxScale infeasible.
            for (int step = 0; step < 24; step++)
            {
                double mid = (minScale + maxScale) / 2;
                if (Fits(widths, boxWidth, boxHeight, mid)) minScale = mid;
                else maxScale = mid;
            }
            // This takes the feasible bound, so the chosen scale always passed Fits.
            scale = minScale;
        }

        // The box is divided by the scale so that wrapping runs on unscaled reference widths,
        // which is the same space Fits measured.
        Place(widths, boxWidth / scale, boxHeight / scale, placements);
        return scale;
    }

    public static bool Fits(IReadOnlyList<double> widths, double boxWidth, double boxHeight, double scale)
    {
        // The check runs in reference units, meaning the box is shrunk by the scale instead of
        // every width being grown.
        double width = boxWidth / scale;
        double pitch = ReferenceSize * LineFactor;
        double gap = ReferenceSize * GapFactor;
        int rows = 1;
        double rowWidth = 0;
        foreach (double w in widths)
        {
            // A single name wider than a row can never fit, because a wrap never splits a name.
            if (w > width) return false;
            if (rowWidth > 0 && rowWidth + gap + w > width) { rows++; rowWidth = w; }
            else rowWidth = rowWidth > 0 ? rowWidth + gap + w : w;
        }
        // The small tolerance lets an exact fit survive floating-point rounding from the
        // bisection.
        return rows * pitch <= boxHeight / scale + 1e-6;
    }

    // One wrap + centering routine shared by the fit above and the renderer.
    // Already-fitting rows only tighten their gaps, so Fit's feasibility stands.
    private static void Place(IReadOnlyList<double> widths, double width, double height, List<Placement> placements)
    {
        double pitch = ReferenceSize * LineFactor;
        double gap = ReferenceSize * GapFactor;
        var rowStarts = new List<int> { 0 };
        var rowWidths = new List<double>();
        double rowWidth = 0;
        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i];
            if (rowWidth > 0 && rowWidth + gap + w > width)
            {
                rowWidths.Add(rowWidth);
                rowStarts.Add(i);
                rowWidth = w;
            }
            else rowWidth = rowWidth > 0 ? rowWidth + gap + w : w;
        }
        rowWidths.Add(rowWidth);

        // When the rows overflow the height, top is clamped to 0, so the block hangs from the top
        // edge instead of going negative.
        double top = Math.Max(0, (height - rowWidths.Count * pitch) / 2);
        for (int row = 0; row < rowWidths.Count; row++)
        {
            int start = rowStarts[row];
            int end = row + 1 < rowStarts.Count ? rowStarts[row + 1] : widths.Count;
            // Each row is centered on its own. A row wider than the box starts at 0.
            double x = Math.Max(0, (width - rowWidths[row]) / 2);
            double y = top + row * pitch;
            for (int i = start; i < end; i++)
            {
                placements.Add(new Placement(i, x, y));
                x += widths[i] + gap;
            }
        }
    }

    /// <summary>
    /// 0→1→0 pulse for one name. Each name keeps a fixed period and phase, so new joiners never
    /// shift the others; a name blinks off when the hash says so, otherwise it pulses through a
    /// 900ms half-sine.
    /// </summary>
    public static double Twinkle(int index, long unixMs)
    {
        // Hashing the index makes each name's timing depend only on its position, not on how many
        // names exist.
        uint h = Hash((uint)(index * -1640531535 + -1640531527));
        // The period falls between 2600 and 4999 ms, so names drift apart instead of pulsing
        // together.
        long period = 2600 + h % 2400;
        // The per-name time offset of up to 99999 ms decorrelates the starting phases.
        long t = unixMs + (h >> 8) % 100000;
        // One hash bit per whole period decides whether that cycle is skipped, so about half the
        // cycles stay dark.
        if ((Hash((uint)(t / period) ^ h) & 1) != 0) return 0;
        long phase = t % period;
        // Only the first 900 ms of each period is lit. The rest of the period reads 0.
        return phase < 900 ? Math.Sin(Math.PI * phase / 900.0) : 0;
    }

    private static uint Hash(uint x)
    {
        x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
        return x;
    }

    /// <summary>The scroll offset of the endless loop, in pixels, at the given playback time.</summary>
    public static double CreditsOffset(long elapsedMs, int speedPxPerSecond, double contentHeight, double boxHeight)
    {
        // One loop lasts the content height plus the box height, so the last row scrolls fully out
        // before the first returns. Max(1) avoids a modulo by zero.
        double period = Math.Max(1, contentHeight + boxHeight);
        double speed = Math.Clamp(speedPxPerSecond, 5, 400);
        // Negative elapsed time is treated as 0. For example, 10000 ms at 60 px/s gives 600 px,
        // taken modulo the period.
        return Math.Max(0L, elapsedMs) * speed / 1000.0 % period;
    }

    /// <summary>One credits row: the font line height scaled by the percent setting.</summary>
    public static double CreditsRowHeight(float fontSize, int lineSpacingPercent) =>
        Math.Ceiling(fontSize * Math.Clamp(lineSpacingPercent, 100, 500) / 100.0);

    /// <summary>Clamps a scroll amount to the rows content minus a full page.</summary>
    public static double ClampScroll(double rows, int count, int visibleRows) =>
        Math.Clamp(double.IsFinite(rows) ? rows : 0, 0, Math.Max(0, count - Math.Max(1, visibleRows)));

    /// <summary>
    /// The roulette cut. Returns the names of <paramref name="commenters"/>: every usable
    /// commenter in arrival order when it fits the cap, otherwise a uniform sample kept in
    /// arrival order. Nameless entries never take a slot.
    /// </summary>
    public static List<string> RouletteNames(IReadOnlyList<YouTubeCommenter> commenters, int max, Random random)
    {
        // This holds indices rather than names, so sorting can restore arrival order after
        // sampling.
        var source = new List<int>(commenters.Count);
        for (int i = 0; i < commenters.Count; i++)
            if (!string.IsNullOrWhiteSpace(commenters[i].Name)) source.Add(i);

        // max is expected to be non-negative. When the usable count is at or below max, every
        // usable name is kept without calling random.
        if (source.Count > max)
        {
            // A Fisher–Yates shuffle gives every subset of size max the same chance before
            // truncation.
            for (int i = source.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (source[i], source[j]) = (source[j], source[i]);
            }
            source.RemoveRange(max, source.Count - max);
            // Sorting the surviving indices puts the sample back in arrival order.
            source.Sort();
        }

        var names = new List<string>(source.Count);
        foreach (int i in source) names.Add(commenters[i].Name);
        return names;
    }
}
