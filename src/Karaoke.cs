/*
 * Holds immutable data for karaoke timing: a parsed document of lines with text units, offsets and
 * notes, and a binding that matches those lines to lyric lines through two index arrays and
 * per-lyric-line sections. Each type only stores what its constructor receives, apart from the
 * section, which precomputes folded units, and the binding, which counts matched lines on demand.
 * A suggestion reports how far an estimated tag second lies from the current one.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 歌割の音符 1 つ（対象の文字単位・開始秒・長さ・音高）。
/// </summary>
internal readonly record struct KaraokeNote(int Unit, double Start, double Duration, int Pitch);

/// <summary>
/// One line of the timing document; every property is set once in the constructor and stays fixed.
/// </summary>
internal sealed class KaraokeLine
{
    internal KaraokeLine(int index, string text, double? tag, double start,
                         string chars, string[] units, double[] offsets,
                         KaraokeNote[] notes)
    {
        Index = index;
        Text = text;
        Tag = tag;
        Start = start;
        Chars = chars;
        Units = units;
        Offsets = offsets;
        Notes = notes;
    }

    /// <summary>行番号（0 始まり）。</summary>
    public int Index { get; }

    /// <summary>
    /// The line's text as stored, kept beside Chars and Units.
    /// </summary>
    public string Text { get; }

    /// <summary>行のタグの秒。無ければ null。</summary>
    public double? Tag { get; }

    /// <summary>行の開始秒。</summary>
    public double Start { get; }

    /// <summary>
    /// Declared nullable although the constructor takes a non-null array.
    /// </summary>
    public KaraokeNote[]? Notes { get; }

    /// <summary>本文の文字。</summary>
    public string Chars { get; }

    /// <summary>文字単位。</summary>
    public string[] Units { get; }

    /// <summary>各文字の位置。</summary>
    public double[] Offsets { get; }
}

/// <summary>
/// A whole parsed timing document, holding its lines and the JSON it came from.
/// </summary>
internal sealed class KaraokeDocument
{
    internal KaraokeDocument(int version, string song, string audioFile, long? audioDurationMs,
                             string keyRoot, string keyMode,
                             IReadOnlyList<KaraokeLine> lines, string json)
    {
        Version = version;
        Song = song;
        AudioFile = audioFile;
        AudioDurationMs = audioDurationMs;
        KeyRoot = keyRoot;
        KeyMode = keyMode;
        Lines = lines;
        Json = json;
    }

    public int Version { get; }

    public string Song { get; }

    public string AudioFile { get; }

    /// <summary>音源の長さ（ミリ秒）。</summary>
    public long? AudioDurationMs { get; }

    /// <summary>曲の調の主音。</summary>
    public string KeyRoot { get; }

    /// <summary>曲の調の種類。</summary>
    public string KeyMode { get; }

    /// <summary>歌割行。</summary>
    public IReadOnlyList<KaraokeLine> Lines { get; }

    /// <summary>
    /// The JSON text the document was built from.
    /// </summary>
    public string Json { get; }
}

/// <summary>
/// 歌詞行に対応する歌割 1 つ。文字単位ごとの開始秒と音符を持つ。
/// </summary>
internal sealed class KaraokeSection
{
    internal KaraokeSection(int lineIndex, int rowCount, string[] units, double[] times, KaraokeNote[] notes)
    {
        LineIndex = lineIndex;
        RowCount = rowCount;
        Units = units;
        Times = times;
        Notes = notes;
        // Folded forms are computed once here, one per unit, so lookups can reuse them without
        // folding again.
        FoldedUnits = new string[units.Length];
        for (var i = 0; i < units.Length; i++) FoldedUnits[i] = KaraokeData.Fold(units[i]);
    }

    /// <summary>対応する歌割行の index。</summary>
    public int LineIndex { get; }

    /// <summary>行の数。</summary>
    public int RowCount { get; }

    /// <summary>文字単位。</summary>
    public string[] Units { get; }

    /// <summary>文字ごとの開始秒。</summary>
    public double[] Times { get; }

    public KaraokeNote[]? Notes { get; }

    /// <summary>
    /// Same length and order as Units, each entry being KaraokeData.Fold of the unit at that index.
    /// </summary>
    internal string[] FoldedUnits { get; }
}

/// <summary>
/// 歌割 JSON と歌詞行の突き合わせ。
/// </summary>
internal sealed class KaraokeBinding
{
    /// <summary>
    /// The arrays are stored as given, not copied.
    /// </summary>
    internal KaraokeBinding(KaraokeDocument document, string text,
                            int[] lineToJson, int[] jsonToLine,
                            KaraokeSection?[] sections, int sectionCount, int timedSectionCount)
    {
        Document = document;
        Text = text;
        LineToJson = lineToJson;
        JsonToLine = jsonToLine;
        this.sections = sections;
        SectionCount = sectionCount;
        TimedSectionCount = timedSectionCount;
    }

    public KaraokeDocument Document { get; }

    /// <summary>突き合わせの元にした歌詞テキスト。</summary>
    public string Text { get; }

    /// <summary>歌詞行（行番号）→ 歌割行 index（無ければ -1）。</summary>
    public int[] LineToJson { get; }

    /// <summary>歌割行 index → 歌詞行（行番号）。</summary>
    public int[] JsonToLine { get; }

    /// <summary>歌割の数。</summary>
    public int SectionCount { get; }

    /// <summary>時刻が付いている歌割の数。</summary>
    public int TimedSectionCount { get; }

    /// <summary>
    /// Indexed by lyric line; a null entry means that line has no section.
    /// </summary>
    private readonly KaraokeSection?[] sections;

    /// <summary>歌詞行に対応が付いた歌割行の数。</summary>
    public int MatchedJsonCount
    {
        // Counts entries that are zero or more, walking the whole array on each read.
        get
        {
            int n = 0;
            foreach (var j in JsonToLine) if (j >= 0) n++;
            return n;
        }
    }

    /// <summary>
    /// The reference check is a fast path; a null argument is compared as the empty string.
    /// </summary>
    public bool IsFor(string text) => ReferenceEquals(Text, text) || string.Equals(Text, text ?? "", StringComparison.Ordinal);

    /// <summary>歌詞行 index に対応する歌割（無ければ null）。</summary>
    public KaraokeSection? SectionAt(int lineIndex)
    {
        // An index out of range gives null instead of throwing, the same as a line without a
        // section.
        if (lineIndex < 0 || lineIndex >= sections.Length) return null;
        return sections[lineIndex];
    }
}

/// <summary>タグの秒の提案。現在の秒との差を持つ。</summary>
internal sealed record KaraokeSuggestion(int LineIndex, int JsonIndex, double? CurrentTag, double Estimated, string Body)
{
    /// <summary>
    /// Example: CurrentTag 12.5 with Estimated 13.0 gives 0.5; a positive value means the estimate
    /// is later, and no current tag gives null.
    /// </summary>
    public double? Difference => CurrentTag is { } tag ? Estimated - tag : null;
}

/// <summary>
/// One edit to a line: Start, Length and Replacement, plus Seconds; as a record struct, two edits
/// with equal fields compare equal.
/// </summary>
internal readonly record struct KaraokeTagEdit(int LineIndex, int Start, int Length, string Replacement, double Seconds);
