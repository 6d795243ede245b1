namespace PribeZa;

// Immutable gizmo-side view of the player state.  This object projects the
// lyrics into visual blocks without touching playback or LyricsManager
// retained state.
internal readonly partial record struct WorldDynamicItemContext(
    string BgmTitle,
    string SongTitle,
    string CurrentLyrics,
    string NextLyrics,
    string NextCountdown,
    bool PlaybackActive,
    int CurrentLineOrdinal,
    double CurrentLineStart,
    double CurrentLineEnd,
    double PlaybackSeconds,
    long CapturedUnixMs,
    int UpcomingLineOrdinal = -1,
    string UpcomingLyrics = "",
    double UpcomingLineStart = double.NaN,
    double UpcomingLineEnd = double.NaN)
{
    /// <summary>
    /// The index equals the number of dots. Entry 0 is never chosen by the clamp below.
    /// </summary>
    private static readonly string[] CountdownDots =
        ["", "●", "● ●", "● ● ●", "● ● ● ●", "● ● ● ● ●"];
    private static readonly string[] LineSeparators =
        ["\r\n", "\n", "\r", "\u2028", "\u0085"];

    public KaraokeSection? CurrentKaraoke { get; init; }

    public KaraokeSection? UpcomingKaraoke { get; init; }

    // Extracts the current/next contiguous blocks and a countdown to the next
    // block.  Within five seconds of the next block '●' dots count down one
    // per second; before the first timed row or across long gaps a seconds
    // countdown is shown instead.  Without a reached timed row the fallback
    // row is used as the current one.
    internal static void ParseLyrics(
        string source, double seconds, int fallbackRow,
        out string current, out string next, out string countdown)
    {
        ParseLyrics(source, seconds, fallbackRow, out current, out next,
            out countdown, out _, out _, out _);
    }

    internal static void ParseLyrics(
        string source, double seconds, int fallbackRow,
        out string current, out string next, out string countdown,
        out int currentLineOrdinal, out double currentLineStart,
        out double currentLineEnd)
    {
        ParseLyrics(source, seconds, fallbackRow, out current, out next,
            out countdown, out currentLineOrdinal, out currentLineStart,
            out currentLineEnd, out _, out _, out _, out _);
    }

    internal static void ParseLyrics(
        string source, double seconds, int fallbackRow,
        out string current, out string next, out string countdown,
        out int currentLineOrdinal, out double currentLineStart,
        out double currentLineEnd, out int upcomingOrdinal,
        out string upcoming, out double upcomingStart, out double upcomingEnd)
    {
        var lines = GetLines(source);

        int activeRow = -1, nextRow = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Start is not { } time) continue;
            // This assumes timed rows are in ascending order. Untimed rows are skipped, and the
            // scan stops at the first row that has not started yet, so nextRow is always a timed
            // row.
            if (time <= seconds) activeRow = i; else { nextRow = i; break; }
        }
        // The fallback applies only when no timed row has been reached yet, and only if it indexes
        // a real line.
        if (activeRow < 0 && fallbackRow >= 0 && fallbackRow < lines.Length)
            activeRow = fallbackRow;
        current = JoinSection(lines, activeRow);
        next = JoinSection(lines, nextRow);
        currentLineOrdinal = activeRow;
        currentLineStart = activeRow >= 0 && activeRow < lines.Length
            ? lines[activeRow].Start ?? double.NaN
            : double.NaN;
        // The current line ends where the next timed row starts. It is NaN after the last timed
        // row.
        currentLineEnd = nextRow >= 0 && nextRow < lines.Length
            ? lines[nextRow].Start ?? double.NaN
            : double.NaN;
        upcomingOrdinal = -1;
        upcoming = "";
        upcomingStart = upcomingEnd = double.NaN;
        if (nextRow >= 0)
        {
            // The upcoming block skips timed rows that are blank, so its ordinal can lie beyond
            // nextRow while next itself stays empty.
            for (int i = nextRow; i < lines.Length; i++)
            {
                if (lines[i].Start is null) continue;
                if (string.IsNullOrWhiteSpace(lines[i].Text)) continue;
                upcomingOrdinal = i; break;
            }
            if (upcomingOrdinal >= 0)
            {
                upcoming = upcomingOrdinal == nextRow
                    ? next
                    : JoinSection(lines, upcomingOrdinal);
                // Only rows with a start time are picked above, so Value is present.
                upcomingStart = lines[upcomingOrdinal].Start!.Value;
                for (int i = upcomingOrdinal + 1; i < lines.Length; i++)
                {
                    if (lines[i].Start is not { } time) continue;
                    upcomingEnd = time; break;
                }
            }
        }

        countdown = "";
        if (nextRow < 0 || lines[nextRow].Start is not { } nextStart) return;
        var remaining = nextStart - seconds;
        // No countdown once the next block has been reached.
        if (remaining <= 0) return;
        // Dots are used only while at most five seconds remain. For example, 2.3 s left rounds up
        // to 3 and shows "● ● ●". Because remaining is above zero here, the ceiling is at least 1,
        // and the clamp keeps the index within 1..5.
        if (remaining <= CountdownDots.Length - 1)
        {
            int dots = Math.Clamp((int)Math.Ceiling(remaining), 1,
                CountdownDots.Length - 1);
            countdown = CountdownDots[dots];
            return;
        }
        // The seconds countdown is shown only before the first reached row or
        // across gaps of twelve seconds or more.
        var previousStart = activeRow >= 0
            ? lines[activeRow].Start.GetValueOrDefault()
            : 0;
        // With the current row at 10 s, the next at 25 s and playback at 18 s, 7 s remain. That is
        // past the dot range and the gap is 15 s, so "あと 7 秒" is shown. With a gap under 12 s
        // nothing is shown.
        if (activeRow < 0 || nextStart - previousStart >= 12)
            countdown = $"♪ あと {(int)Math.Ceiling(remaining)} 秒";
    }

    // A block runs from its first row until the next timed row or a blank row.
    private static string JoinSection(
        (double? Start, string Text)[] lines, int start)
    {
        if (start < 0 || start >= lines.Length) return "";
        var section = new List<string>();
        for (int i = start; i < lines.Length; i++)
        {
            // && binds tighter than ||, so a blank row ends the block anywhere, even at its first
            // row (giving ""), while a timed row ends it only after the first row.
            bool meaningfulBlank = i > start && lines[i].Start is not null
                || string.IsNullOrWhiteSpace(lines[i].Text);
            if (meaningfulBlank) break;
            section.Add(lines[i].Text.Trim());
        }
        return string.Join("\n", section);
    }

    private static (double? Start, string Text) ParseLine(string line) =>
        LyricsTimestamp.Split(line);

    // The parsed lines are cached by their exact source text, so an unchanged
    // string is split and parsed only once.
    private static (double? Start, string Text)[] GetLines(string source)
    {
        var text = source ?? "";
        // The field is read once so that the source and lines checked here come from one record,
        // even if another call replaces the cache meanwhile. Only one entry is kept, so any
        // different text replaces it. The returned array is shared across calls and must not be
        // modified.
        var cached = lyricsCache;
        if (cached is not null
            && (ReferenceEquals(cached.Source, text)
             || string.Equals(cached.Source, text, StringComparison.Ordinal)))
            return cached.Lines;
        // "\r\n" comes before "\r" and "\n" so it counts as one break. Empty rows are kept because
        // blank rows end blocks.
        var raw = text.Split(LineSeparators, StringSplitOptions.None);
        var parsed = new (double? Start, string Text)[raw.Length];
        for (int i = 0; i < raw.Length; i++) parsed[i] = ParseLine(raw[i]);
        lyricsCache = new LyricsLines(text, parsed);
        return parsed;
    }

    // Pairs the exact source text with its parse result.
    private sealed record LyricsLines(
        string Source, (double? Start, string Text)[] Lines);
    private static LyricsLines? lyricsCache;
}
