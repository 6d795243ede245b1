namespace PribeZa;

/// <summary>
/// Character tempo from a collection's own word times. A component can
/// supply one start per character, measured offline, and then a word
/// drags and snaps the way the person singing it did rather than at one
/// speed everywhere. Everything that follows keeps its proportions.
///
/// The schedule is pure: every question about where a line is now - which
/// characters have appeared, which are being written, when the ink dries -
/// has exactly one answer and the caller asks it.
///
/// Without a guide nothing here is called and the line keeps the formula.
/// </summary>
internal static class WorldMvLyricsCharTiming
{
    /// <summary>The whole line being written, inside this share of it, so
    /// the closing pause falls on the line rather than after it.</summary>
    public const float LatestShare = 0.9f;

    /// <summary>What is left as pause at the end of the line after the
    /// last character lands.</summary>
    public const float FinishMargin = 0.15f;

    /// <summary>The hand's own range for a final character that has no
    /// pause after it: long enough to read as a letter that moves rather
    /// than a cursor parked on the line.</summary>
    public const float LastFillMin = 0.15f;

    public const float LastFillMax = 0.5f;

    /// <summary>With no spacing to copy, a third of a second.</summary>
    public const float LastFillSingle = 0.3f;

    /// <summary>How long a scribble takes to draw in, for a line that still
    /// has to be written somewhere inside the line's own schedule.</summary>
    private const float ScribbleDrawSeconds = 0.68f;

    /// <summary>
    /// A start for every character, from which the line is rebuilt on the
    /// scene's own clock. Null when there is nothing usable, which sends
    /// the line down the formula.
    ///
    /// The starts are clamped into the line's latest share and made to
    /// count up: a character never starts before the one before it.
    /// </summary>
    public static float[] Sanitize(ReadOnlySpan<float> seconds, float lineSeconds)
    {
        if (seconds.IsEmpty) return null;

        // Negative line lengths give a cap of zero, so every start clamps to zero rather than
        // inverting the clamp range.
        float cap = Math.Max(0f, lineSeconds * LatestShare);
        float[] result = new float[seconds.Length];
        float floor = 0f;
        for (int index = 0; index < seconds.Length; index++)
        {
            float value = seconds[index];
            // One NaN or infinity throws the whole guide out rather than guessing that character.
            if (!float.IsFinite(value)) return null;
            value = Math.Clamp(value, 0f, cap);
            // Making starts count up keeps every gap non-negative, which the fill and head
            // divisions rely on. For example 0.2, 0.1, 0.4 becomes 0.2, 0.2, 0.4.
            if (value < floor) value = floor;
            result[index] = value;
            floor = value;
        }
        return result;
    }

    /// <summary>When the character landed, floored at its own rise. Shared
    /// because the colour fill and the line-draw reveal both ask it, and a
    /// character is drawn exactly once: the line climbs into it up to this
    /// moment and the ink carries it from here on.</summary>
    public static float StartOf(
        ReadOnlySpan<float> starts,
        int index,
        in WorldMvLyricsTiming timing,
        float lineSeconds)
    {
        // Latest landing leaves room for the span, tail and finish margin; if the line is too
        // short for that, Lead wins and every character lands at Lead.
        float latest = Math.Max(timing.Lead, lineSeconds - FinishMargin - timing.Span - timing.Tail);
        // Out-of-range indices clamp to the ends, so LinkOf can ask for index - 1 at index 0 and
        // get the first start. The span must not be empty.
        float landed = Math.Max(starts[Math.Clamp(index, 0, starts.Length - 1)], timing.Lead);
        return Math.Min(landed, latest);
    }

    /// <summary>The character whose window is open at that moment, in
    /// write-on term, which is the same as spoken order. Before any starts
    /// -1.</summary>
    public static int LastStartedOf(
        ReadOnlySpan<float> starts,
        float elapsed,
        in WorldMvLyricsTiming timing,
        float lineSeconds)
    {
        int last = -1;
        for (int index = 0; index < starts.Length; index++)
        {
            // Landings never decrease, so the first one past elapsed ends the search.
            if (StartOf(starts, index, in timing, lineSeconds) > elapsed) break;
            last = index;
        }
        return last;
    }

    /// <summary>The write-on head in character-index terms: the whole part
    /// that has already landed, and the share of the next character that
    /// has arrived. The scribble's spring is still the formula's - only
    /// the schedule behind it has changed.</summary>
    public static float HeadOf(
        ReadOnlySpan<float> starts,
        float elapsed,
        in WorldMvLyricsTiming timing,
        float lineSeconds)
    {
        float step = Math.Max(0.001f, timing.PerCharacter);
        float at = StartOf(starts, 0, in timing, lineSeconds);
        // Before the first landing the head is negative, counted in PerCharacter steps, so the
        // spring sees how far ahead it is.
        if (elapsed < at) return (elapsed - at) / step;
        for (int index = 0; index + 1 < starts.Length; index++)
        {
            float next = StartOf(starts, index + 1, in timing, lineSeconds);
            if (elapsed < next)
            {
                // Between two landings the share is linear. Landings of 1.0 and 1.5 at elapsed 1.2
                // give index + 0.4.
                return index + (elapsed - at) / (next - at);
            }
            at = next;
        }
        // Past the last landing the head keeps rising at PerCharacter so the spring settles rather
        // than stopping dead.
        return starts.Length - 1 + (elapsed - at) / step;
    }

    /// <summary>How close character <paramref name="index"/> is to being
    /// landed: nothing until index-1 lands, all of it by index.</summary>
    public static float LinkOf(
        ReadOnlySpan<float> starts,
        int index,
        float elapsed,
        in WorldMvLyricsTiming timing,
        float lineSeconds)
    {
        float from = StartOf(starts, index - 1, in timing, lineSeconds);
        if (elapsed <= from) return 0f;

        float to = StartOf(starts, index, in timing, lineSeconds);
        // Two characters landing together leave no window, so the later one is fully linked at
        // once.
        if (to <= from) return 1f;
        return Math.Clamp((elapsed - from) / (to - from), 0f, 1f);
    }

    /// <summary>How far character <paramref name="index"/> has filled with
    /// colour, from its own start to <see cref="FillEndOf"/>.</summary>
    public static float FillOf(
        ReadOnlySpan<float> starts,
        int index,
        float elapsed,
        float lineSeconds)
    {
        // Fill runs on the raw starts, not StartOf, so it ignores Lead and the latest cap.
        float at = starts[index];
        if (elapsed <= at) return 0f;
        float to = FillEndOf(starts, index, lineSeconds);
        if (to <= at) return 1f;
        return Math.Clamp((elapsed - at) / (to - at), 0f, 1f);
    }

    /// <summary>When a character stops being written on and is filled
    /// with colour - the start of the next character.
    ///
    /// The last character has nothing after it to take as its end, so it
    /// takes the gap the previous pair had, kept inside the hand's range
    /// and capped where the line rests.</summary>
    public static float FillEndOf(
        ReadOnlySpan<float> starts,
        int index,
        float lineSeconds)
    {
        float at = starts[index];
        if (index + 1 < starts.Length) return starts[index + 1];

        // Last gap copies the previous pair within the hand's range. Starts 1.0 and 1.1 give 0.1,
        // raised to 0.15, so fill ends at 1.25 unless the line rests sooner.
        float gap = starts.Length > 1
            ? Math.Clamp(at - starts[index - 1], LastFillMin, LastFillMax)
            : LastFillSingle;
        // Max keeps the end from falling before the start when the finish margin is already past
        // it.
        return Math.Max(at, Math.Min(at + gap, lineSeconds - FinishMargin));
    }

    /// <summary>When the scribbles begin: after the last character has
    /// landed and run its span, never before the catalog's own start, and
    /// early enough to finish drawing before the line rests.</summary>
    public static float ScribbleStartOf(
        ReadOnlySpan<float> starts,
        in WorldMvLyricsTiming timing,
        float lineSeconds)
    {
        float floor = WorldMvLyricsCatalog.ScribbleStart(starts.Length);
        float landed = StartOf(
            starts,
            starts.Length - 1,
            in timing,
            lineSeconds) + timing.Span;
        // The scribble must finish drawing before the final margin; latest can fall below floor,
        // in which case floor wins.
        float latest = lineSeconds - FinishMargin - ScribbleDrawSeconds;
        return Math.Max(floor, Math.Min(landed, latest));
    }
}
