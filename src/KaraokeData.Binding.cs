using System.Text;

namespace PribeZa;

internal static partial class KaraokeData
{
    /// <summary>Karaoke data and audio lengths further apart than this are reported as a mismatch.</summary>
    public const double AudioDurationToleranceSeconds = 2.0;

    /// <summary>
    /// Pairs the karaoke rows with the lyric sections, in order, by their normalized text. A paired
    /// section gets its characters' start times: the lyric line's tag (when it has one, else the
    /// row's start) plus each unit's offset.
    /// </summary>
    public static KaraokeBinding Bind(KaraokeDocument doc, string text)
    {
        text ??= "";
        var lines = LyricsLineMatcher.SplitLines(text);
        var starts = LyricsLineMatcher.SectionStarts(lines);
        var lineToJson = Filled(lines.Length);
        var jsonToLine = Filled(doc.Lines.Count);
        var sections = new KaraokeSection?[lines.Length];
        int next = 0, timed = 0;
        foreach (var start in starts)
        {
            var sectionText = LyricsLineMatcher.SectionText(lines, start);
            var key = Key(sectionText);
            int found = -1;
            for (int j = next; j < doc.Lines.Count && found < 0; j++)
                if (Key(doc.Lines[j].Text) == key) found = j;
            if (found < 0) continue;
            next = found + 1;
            lineToJson[start] = found;
            jsonToLine[found] = start;
            var row = doc.Lines[found];
            if (row.Units.Length == 0) continue;
            var lyricTag = LyricsTimestamp.Split(lines[start]).Seconds;
            // The row's units keep their place relative to its tag when the lyric line's tag moved.
            double anchor = lyricTag.HasValue ? lyricTag.Value + row.Start - (row.Tag ?? row.Start) : row.Start;
            var times = row.Offsets.Select(o => anchor + o).ToArray();
            var notes = (row.Notes ?? Array.Empty<KaraokeNote>())
                .Select(n => n with { Start = anchor + n.Start }).ToArray();
            sections[start] = new KaraokeSection(found, sectionText.Split('\n').Length, row.Units, times, notes);
            timed++;
        }
        return new KaraokeBinding(doc, text, lineToJson, jsonToLine, sections, starts.Length, timed);
    }

    /// <summary>Lyric lines whose tag differs from when the karaoke data says the row starts.</summary>
    public static List<KaraokeSuggestion> Suggest(KaraokeDocument doc, string text)
    {
        var binding = Bind(doc, text);
        var lines = LyricsLineMatcher.SplitLines(text);
        var result = new List<KaraokeSuggestion>();
        for (int line = 0; line < binding.LineToJson.Length; line++)
        {
            int j = binding.LineToJson[line];
            if (j < 0) continue;
            var (tag, body) = LyricsTimestamp.Split(lines[line]);
            double estimated = Math.Round(doc.Lines[j].Start, 3, MidpointRounding.AwayFromZero);
            if (tag.HasValue && Math.Abs(tag.Value - estimated) < 0.0005) continue;
            result.Add(new KaraokeSuggestion(line, j, tag, estimated, body.Trim()));
        }
        return result;
    }

    /// <summary>
    /// The applied tags (karaoke row, seconds) that the saved text still carries on the row's line:
    /// those are written into the karaoke data so lyrics and data agree again. Last one wins per row.
    /// </summary>
    public static List<(int Index, double Value)> TagsToCommit(KaraokeDocument doc, string? text,
        IReadOnlyList<(int JsonIndex, double Tag)> applied)
    {
        var binding = Bind(doc, text ?? "");
        var lines = LyricsLineMatcher.SplitLines(text);
        var result = new Dictionary<int, double>();
        foreach (var (jsonIndex, tag) in applied)
        {
            if (jsonIndex < 0 || jsonIndex >= binding.JsonToLine.Length || binding.JsonToLine[jsonIndex] < 0) continue;
            var current = LyricsTimestamp.Split(lines[binding.JsonToLine[jsonIndex]]).Seconds;
            if (current.HasValue && Math.Abs(current.Value - tag) < 0.0005) result[jsonIndex] = tag;
            else result.Remove(jsonIndex);
        }
        return result.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>The text edit that sets line lineIndex's tag to seconds (keeping its style), or null.</summary>
    public static KaraokeTagEdit? BuildTagEdit(string text, int lineIndex, double seconds)
    {
        if (string.IsNullOrEmpty(text) || lineIndex < 0) return null;
        int start = 0;
        for (int line = 0; line < lineIndex; line++)
        {
            int i = start;
            while (i < text.Length && text[i] is not ('\r' or '\n' or '\u2028' or '\u0085')) i++;
            if (i >= text.Length) return null;
            start = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? i + 2 : i + 1;
        }
        int end = start;
        while (end < text.Length && text[end] is not ('\r' or '\n' or '\u2028' or '\u0085')) end++;
        var lineText = text[start..end];
        if (LyricsTimestamp.TryParse(lineText, out _, out var tagLength, out var style))
        {
            // The spacing after the old tag stays as it was.
            while (tagLength > 0 && char.IsWhiteSpace(lineText[tagLength - 1])) tagLength--;
            return new KaraokeTagEdit(lineIndex, start, tagLength, LyricsTimestamp.Format(seconds, style).TrimEnd(' '), seconds);
        }
        return new KaraokeTagEdit(lineIndex, start, 0, LyricsTimestamp.Format(seconds, LyricsTimestamp.PreferredStyle(text)), seconds);
    }

    /// <summary>True when both lengths are known and differ by more than the tolerance.</summary>
    public static bool IsAudioDurationMismatch(long? audioDurationMs, double totalSeconds) =>
        audioDurationMs is > 0 && totalSeconds > 0
        && Math.Abs(audioDurationMs.Value / 1000.0 - totalSeconds) > AudioDurationToleranceSeconds;

    private static string Key(string text) => LyricsLineMatcher.Normalize((text ?? "").Replace('\n', ' '));

    private static int[] Filled(int length)
    {
        var a = new int[length];
        Array.Fill(a, -1);
        return a;
    }
}

internal static partial class KaraokeData
{
    /// <summary>
    /// Each drawn element's start, in seconds from lineStartSeconds, taken from the karaoke unit that
    /// holds it (matched in order on folded text). An element no unit holds keeps the previous start.
    /// Null when no element matched.
    /// </summary>
    public static float[]? ElementOffsets(KaraokeSection section, double lineStartSeconds, IReadOnlyList<string> elements)
    {
        var joined = new StringBuilder();
        var unitAt = new List<int>();
        for (int u = 0; u < section.FoldedUnits.Length; u++)
        {
            joined.Append(section.FoldedUnits[u]);
            for (int c = 0; c < section.FoldedUnits[u].Length; c++) unitAt.Add(u);
        }
        var text = joined.ToString();
        var offsets = new float[elements.Count];
        int cursor = 0, matched = 0;
        float last = 0f;
        for (int i = 0; i < elements.Count; i++)
        {
            var folded = Fold(elements[i]);
            int at = folded.Length == 0 ? -1 : text.IndexOf(folded, cursor, StringComparison.Ordinal);
            if (at >= 0)
            {
                last = (float)(section.Times[unitAt[at]] - lineStartSeconds);
                cursor = at + folded.Length;
                matched++;
            }
            offsets[i] = last;
        }
        return matched == 0 ? null : offsets;
    }
}
