/*
 * Matches lines between an old and a new version of a lyrics text by comparing line bodies that
 * have their timestamps removed and their whitespace normalized. Keys gives each non-empty line a
 * key made of its body and the number of identical bodies before it, and Index and Find turn those
 * keys into a lookup of line positions. Remap aligns two whole texts instead: it matches the
 * common head and tail, runs a longest-common-subsequence pass over the middle and pairs up gaps
 * of equal size. SectionStarts and SectionText find and read blocks of lines that start at timed
 * lines, or at non-blank lines when the text has no timestamps.
 */
using System.Text;

namespace PribeZa;

/// <summary>歌詞の行の対応の印 (本文・同じ行が前に並んだ数)。</summary>
internal readonly record struct LyricsLineKey(string Text, int N);

/// <summary>
/// 歌詞の行の対応を作る部品。
/// 行の本文を正規化し、「本文と同じ本文が前に並んだ数」を行の印にして、古い文章と新しい文章の行を対応させる。
/// </summary>
internal static class LyricsLineMatcher
{
    /// <summary>
    /// "\r\n" is listed before "\n" and "\r", so a CRLF pair splits once and does not add an empty
    /// line.
    /// </summary>
    private static readonly string[] Separators = ["\r\n", "\n", "\r", "\u2028", "\u0085"];

    /// <summary>最長共通部分列の表を作る大きさの上限 (セル数)。これを超える区間は表を作らない。</summary>
    private const long MaxLcsCells = 4_000_000;

    /// <summary>改行 (CRLF・LF・CR・LS・NEL) で行に分ける。</summary>
    public static string[] SplitLines(string? text) => (text ?? "").Split(Separators, StringSplitOptions.None);

    /// <summary>行の本文 (目盛りを除いて前後の空白を落とす)。</summary>
    public static string BodyOf(string? rawLine) =>
        string.IsNullOrEmpty(rawLine)
            ? ""
            : LyricsTimestamp.Split(rawLine).Text.Trim();

    /// <summary>本文の正規化 (前後の空白を落とし、続く空白を 1 つの半角空白にまとめる)。</summary>
    /// <remarks>すでにその形の本文はそのまま返す。</remarks>
    public static string Normalize(string? body)
    {
        if (string.IsNullOrEmpty(body)) return "";
        // The flag is true when the body is already normalized: no whitespace at either end, and
        // every inner whitespace is a single ' ' that does not follow other whitespace. Such a
        // body, like "a b", is returned unchanged, while "a  b" or "a\tb" is rebuilt.
        var needsCollapse = !char.IsWhiteSpace(body[0]) && !char.IsWhiteSpace(body[^1]);
        if (needsCollapse)
        {
            for (var i = 1; i < body.Length; i++)
            {
                if (char.IsWhiteSpace(body[i]) && (body[i] != ' ' || char.IsWhiteSpace(body[i - 1])))
                {
                    needsCollapse = false;
                    break;
                }
            }
        }

        if (needsCollapse) return body;

        var builder = new StringBuilder(body.Length);
        var pending = false;
        foreach (var ch in body)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Whitespace only sets a pending gap, and only after some text, so leading and
                // trailing whitespace disappears and any run becomes one space. For example, " a
                // \t b " becomes "a b".
                pending = builder.Length > 0;
                continue;
            }

            if (pending) builder.Append(' ');
            pending = false;
            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>各行の対応の印 (本文が空の行は null)。</summary>
    public static LyricsLineKey?[] Keys(string? text) => Keys(SplitLines(text));

    /// <summary>行の並びでの版。</summary>
    public static LyricsLineKey?[] Keys(IReadOnlyList<string> lines)
    {
        var keys = new LyricsLineKey?[lines.Count];
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            // The count n is how many earlier lines had the same normalized body. For example,
            // lines la, la, x, la get (la,0), (la,1), (x,0), (la,2), so every key in one text is
            // unique.
            var norm = Normalize(BodyOf(lines[i]));
            // Blank lines stay null and add to no count.
            if (norm.Length == 0) continue;
            seen.TryGetValue(norm, out var n);
            seen[norm] = n + 1;
            keys[i] = new LyricsLineKey(norm, n);
        }

        return keys;
    }

    /// <summary>文章の対応の印 → 行の位置の目次。</summary>
    public static Dictionary<LyricsLineKey, int> Index(string? text)
    {
        var keys = Keys(text);
        var index = new Dictionary<LyricsLineKey, int>(keys.Length);
        for (var i = 0; i < keys.Length; i++)
        {
            // Keys are unique within a text, so each entry maps to exactly one line and nothing is
            // overwritten.
            if (keys[i] is { } key) index[key] = i;
        }

        return index;
    }

    /// <summary>目次から本文 text・前に並んだ数 n の行の位置を引く。無ければ -1。</summary>
    public static int Find(IReadOnlyDictionary<LyricsLineKey, int> index, string? text, int n)
    {
        var norm = Normalize(text);
        // Blank text or a negative n returns -1 without a lookup.
        if (norm.Length == 0 || n < 0) return -1;
        return index.TryGetValue(new LyricsLineKey(norm, n), out var idx) ? idx : -1;
    }

    /// <summary>
    /// 区切りの始まりの行番号。目盛りのある文章では目盛りがあり本文が空でない行、目盛りのない文章では空でない行。
    /// </summary>
    public static int[] SectionStarts(string? text) => SectionStarts(SplitLines(text));

    public static int[] SectionStarts(IReadOnlyList<string> lines)
    {
        var timed = false;
        // The whole text counts as timed as soon as any single line parses as a timestamp.
        for (var i = 0; i < lines.Count && !timed; i++)
            timed = LyricsTimestamp.TryParse(lines[i], out _, out _, out _);

        var sections = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (timed)
            {
                var (start, body) = LyricsTimestamp.Split(line);
                // In timed text, untimed lines and timed lines with a blank body don't start a
                // section.
                if (!start.HasValue || string.IsNullOrWhiteSpace(body)) continue;
            }
            else if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            sections.Add(i);
        }

        return sections.ToArray();
    }

    /// <summary>行 (start) から次の目盛りのある行か空の行までの本文を改行でつないで返す。</summary>
    public static string SectionText(IReadOnlyList<string> lines, int start)
    {
        // An out-of-range start gives "".
        if (start < 0 || start >= lines.Count) return "";
        var builder = new StringBuilder();
        for (var i = start; i < lines.Count; i++)
        {
            var (startTime, body) = LyricsTimestamp.Split(lines[i]);
            // The loop stops at a later timed line or at any blank body; the start line itself may
            // be timed. A blank start line gives "".
            if (i > start && startTime.HasValue || string.IsNullOrWhiteSpace(body)) break;
            if (builder.Length > 0) builder.Append('\n');
            builder.Append(body.Trim());
        }

        return builder.ToString();
    }

    /// <summary>
    /// 古い文章の各行が新しい文章の何行目になったか (対応しない行は -1)。
    /// 先頭・末尾の一致を先に取り、残りの区間は最長共通部分列で対応させ、
    /// 対応した行のあいだで古い行と新しい行の数が等しい隙間は順に対応させる。
    /// </summary>
    public static int[] Remap(string? oldText, string? newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        var oldKeys = new string[oldLines.Length];
        var newKeys = new string[newLines.Length];
        for (var i = 0; i < oldKeys.Length; i++) oldKeys[i] = Normalize(BodyOf(oldLines[i]));
        for (var j = 0; j < newKeys.Length; j++) newKeys[j] = Normalize(BodyOf(newLines[j]));

        var newIndex = new int[oldKeys.Length];
        // Entries stay -1 until a match is found for them.
        Array.Fill(newIndex, -1);
        var head = 0;
        // Blank lines normalize to "" and match each other here, unlike in Keys.
        while (head < oldKeys.Length && head < newKeys.Length && oldKeys[head] == newKeys[head])
        {
            newIndex[head] = head;
            head++;
        }

        var tail = 0;
        // The tail is bounded by what the head left over, so no line is matched twice.
        while (tail < oldKeys.Length - head && tail < newKeys.Length - head &&
               oldKeys[^(1 + tail)] == newKeys[^(1 + tail)])
        {
            newIndex[^(1 + tail)] = newKeys.Length - 1 - tail;
            tail++;
        }

        var rangeOldStart = head;
        var rangeOldEnd = oldKeys.Length - tail;
        var rangeNewStart = head;
        var rangeNewEnd = newKeys.Length - tail;
        var rangeOldLen = rangeOldEnd - rangeOldStart;
        var rangeNewLen = rangeNewEnd - rangeNewStart;
        // If either middle range is empty, the remaining old lines stay -1.
        if (rangeOldLen == 0 || rangeNewLen == 0) return newIndex;

        var pairs = new List<(int oldIndex, int newIndex)>();
        // The table is built only when the cells fit MaxLcsCells. Otherwise pairs stays empty, and
        // only the gap rule below can map the middle.
        if ((long)rangeOldLen * rangeNewLen <= MaxLcsCells)
        {
            var lcs = new int[rangeOldLen + 1, rangeNewLen + 1];
            // lcs[i, j] is the length of the longest common subsequence of the middle ranges from
            // old line i and new line j onward, filled from the end backward.
            for (var i = rangeOldLen - 1; i >= 0; i--)
            for (var j = rangeNewLen - 1; j >= 0; j--)
            {
                lcs[i, j] = oldKeys[rangeOldStart + i] == newKeys[rangeNewStart + j]
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }

            var i2 = 0;
            var j2 = 0;
            while (i2 < rangeOldLen && j2 < rangeNewLen)
            {
                if (oldKeys[rangeOldStart + i2] == newKeys[rangeNewStart + j2])
                {
                    pairs.Add((rangeOldStart + i2, rangeNewStart + j2));
                    i2++;
                    j2++;
                }
                else if (lcs[i2 + 1, j2] >= lcs[i2, j2 + 1])
                {
                    i2++;
                }
                else
                {
                    j2++;
                }
            }
        }

        foreach (var (oldIndex, newIndexValue) in pairs) newIndex[oldIndex] = newIndexValue;

        // 対応した行のあいだの隙間で、古い行と新しい行の数が等しければ順につなげる
        var gapOld = rangeOldStart - 1;
        var gapNew = rangeNewStart - 1;
        for (var i = 0; i <= pairs.Count; i++)
        {
            var anchorOld = i < pairs.Count ? pairs[i].oldIndex : rangeOldEnd;
            var anchorNew = i < pairs.Count ? pairs[i].newIndex : rangeNewEnd;
            var gapOldLen = anchorOld - gapOld - 1;
            var gapNewLen = anchorNew - gapNew - 1;
            if (gapOldLen > 0 && gapOldLen == gapNewLen)
            {
                for (var j = 0; j < gapOldLen; j++)
                    newIndex[gapOld + 1 + j] = gapNew + 1 + j;
            }

            if (i < pairs.Count)
            {
                gapOld = anchorOld;
                gapNew = anchorNew;
            }
        }

        return newIndex;
    }
}
