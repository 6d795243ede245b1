/*
 * Finds lyrics that are duplicates and picks which entry to keep. Normalize reduces a lyrics body
 * to a comparison form, and FindGroups uses that form as a dictionary key to collect keys whose
 * bodies match. Strip cleans a key name by removing trailing bracketed tags and karaoke or
 * instrumental marker words, and it reports whether a marker was found; BaseName,
 * LooksInstrumental and IsSimilarName are all built on it. OrderForParent uses that marker flag as
 * one of its sort criteria, and ChooseParent takes the first entry of that order.
 */
using System.Text;

namespace PribeZa;

/// <summary>
/// 歌詞の重複判定ロジック。
/// </summary>
internal static class LyricsDuplicates
{
    // 末尾から取り除く区切り記号。
    private const string TrailingSeparators = " _-.・~〜:/";

    /// <summary>
    /// Removes a leading BOM, trims trailing whitespace from each line and joins the lines with
    /// '\n'. Example: "a \r\nb\n\n" becomes "a\nb". The CRLF pair counts as one break, and the
    /// blank lines at the end are dropped after the loop. Leading blank lines are kept.
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var builder = new StringBuilder(text.Length);
        var i = 0;
        if (text[0] == '\uFEFF')
        {
            i = 1;
        }

        while (true)
        {
            var lineEnd = i;
            while (lineEnd < text.Length && !IsLineBreak(text[lineEnd]))
            {
                lineEnd++;
            }
            var wordEnd = lineEnd;
            while (wordEnd > i && char.IsWhiteSpace(text[wordEnd - 1]))
            {
                wordEnd--;
            }

            builder.Append(text, i, wordEnd - i);
            if (lineEnd >= text.Length)
            {
                break;
            }

            builder.Append('\n');
            // Skips two characters for a CRLF pair so that it does not produce an extra empty
            // line.
            i = lineEnd + (text[lineEnd] == '\r' && lineEnd + 1 < text.Length && text[lineEnd + 1] == '\n'
                ? 2 : 1);
        }

        var end = builder.Length;
        while (end > 0 && builder[end - 1] == '\n')
        {
            end--;
        }
        builder.Length = end;
        return builder.ToString();
    }

    private static bool IsLineBreak(char c) => c is '\r' or '\n' or (char)0x2028 or (char)0x85;

    /// <summary>
    /// 歌詞本文が同じキーを1つにまとめて返す (ソートしない)。異なる歌詞は返さない。
    /// </summary>
    public static List<List<string>> FindGroups(IEnumerable<KeyValuePair<string, string>> keyTexts)
    {
        // Uses ordinal comparison so that the groups match the normalized text exactly. firstSeen
        // keeps the groups in the order their text first appeared.
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var firstSeen = new List<string>();
        foreach (var (key, text) in keyTexts)
        {
            var normalized = Normalize(text);
            // Empty or whitespace-only lyrics are never grouped.
            if (normalized.Length == 0)
            {
                continue;
            }
            if (!groups.TryGetValue(normalized, out var keys))
            {
                keys = [];
                groups[normalized] = keys;
                firstSeen.Add(normalized);
            }
            // A key that LyricsKeys.Same matches against a key already in the group is not added
            // again, so repeats do not inflate the count.
            if (!keys.Any(k => LyricsKeys.Same(k, key)))
            {
                keys.Add(key);
            }
        }
        // Only texts shared by at least two distinct keys form a group.
        return firstSeen.Select(n => groups[n]).Where(g => g.Count >= 2).ToList();
    }

    /// <summary>
    /// The order of this list matters: "karaoke" and "instrumental" come before their shorter tails
    /// "oke" and "inst", so the longer word is matched first.
    /// </summary>
    private static readonly string[] InstrumentalWords =
        ["off vocal", "off-vocal", "offvocal", "instrumental", "karaoke", "inst", "oke",
         "オフボーカル", "カラオケ", "インスト", "オケ"];

    private static readonly (char Open, char Close)[] Brackets =
        [('(', ')'), ('[', ']'), ('【', '】'), ('『', '』'), ('「', '」'), ('〔', '〕')];

    /// <summary>
    /// 比較用に正規化し、末尾の囲みとカラオケ指標語を落としたキー。
    /// </summary>
    public static string BaseName(string key)
    {
        return Strip(key, out _);
    }

    /// <summary>
    /// キーの末尾にカラオケ / インスト指標が付いているか。
    /// </summary>
    public static bool LooksInstrumental(string key)
    {
        Strip(key, out var instrumental);
        return instrumental;
    }

    /// <summary>
    /// 末尾の囲みと指標語を落とした名前が一致するキー同士を同じ曲として扱う。
    /// </summary>
    public static bool IsSimilarName(string a, string b)
    {
        var ba = BaseName(a);
        var bb = BaseName(b);
        return ba.Length > 0 && ba == bb;
    }

    /// <summary>
    /// Applies NFKC, lowercases and trims, then repeats bracket and word stripping until a pass
    /// changes nothing, with at most 16 passes. Example: "Song (Off Vocal)" matches the final ')',
    /// the text inside contains "off vocal", so the flag is set and the result is "song".
    /// </summary>
    private static string Strip(string key, out bool instrumental)
    {
        instrumental = false;
        if (string.IsNullOrWhiteSpace(key))
        {
            return "";
        }
        var s = key.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Trim();
        for (var pass = 0; pass < 16; pass++)
        {
            var before = s;
            s = s.TrimEnd(TrailingSeparators.ToCharArray());
            foreach (var (open, close) in Brackets)
            {
                if (s.Length == 0 || s[^1] != close)
                {
                    continue;
                }
                var open2 = s.LastIndexOf(open);
                // A bracket that opens at index 0 covers the whole name, so it is kept.
                if (open2 <= 0)
                {
                    continue;
                }
                if (ContainsInstrumentalWord(s[(open2 + 1)..^1]))
                {
                    instrumental = true;
                }
                s = s[..open2];
                break;
            }
            s = s.TrimEnd(TrailingSeparators.ToCharArray());
            foreach (var word in InstrumentalWords)
            {
                // A key that is exactly the marker word is not stripped to an empty string.
                if (s.Length <= word.Length || !s.EndsWith(word, StringComparison.Ordinal))
                {
                    continue;
                }
                var boundary = s[^(word.Length + 1)];
                // An ASCII word directly after a letter is part of a longer word, such as "inst"
                // at the end of "songinst", so it is skipped.
                if (IsAsciiWord(word) && IsAsciiLetter(boundary))
                {
                    continue;
                }
                instrumental = true;
                s = s[..^word.Length];
                break;
            }
            if (s == before)
            {
                break;
            }
        }
        return s.TrimEnd(TrailingSeparators.ToCharArray());
    }

    private static bool ContainsInstrumentalWord(string text)
    {
        foreach (var word in InstrumentalWords)
        {
            var index = text.IndexOf(word, StringComparison.Ordinal);
            while (index >= 0)
            {
                // ASCII words need a non-letter on both sides, so "inst" inside "pinstripe" does
                // not count. Japanese words match anywhere in the text.
                var wordBoundary =
                    !IsAsciiWord(word) || index == 0 || !IsAsciiLetter(text[index - 1]);
                var end = index + word.Length;
                var afterBoundary =
                    !IsAsciiWord(word) || end >= text.Length || !IsAsciiLetter(text[end]);
                if (wordBoundary && afterBoundary)
                {
                    return true;
                }
                index = text.IndexOf(word, index + 1, StringComparison.Ordinal);
            }
        }
        return false;
    }

    private static bool IsAsciiWord(string word) => word.All(c => c < 128);

    private static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// 親として残す集のキーを選ぶ。
    /// </summary>
    public static string ChooseParent(IReadOnlyList<LyricsSetInfo> candidates)
    {
        if (candidates.Count == 0)
        {
            return "";
        }
        // Returns "" when there are no candidates. Otherwise it returns the key ranked first by
        // OrderForParent.
        return OrderForParent(candidates)[0].Key;
    }

    /// <summary>
    /// 親キーの候補順に並べる。カラオケ / 演出データ付きを先に、インスト指標付きを後に、
    /// 続いて更新日時の新しい順、キーの短い順、キーの序数順。
    /// </summary>
    public static List<LyricsSetInfo> OrderForParent(IEnumerable<LyricsSetInfo> candidates) =>
        candidates
            .OrderByDescending(c => c.HasKaraoke || c.HasStaging)
            .ThenBy(c => LooksInstrumental(c.Key))
            .ThenByDescending(c => c.LastWriteUtc)
            .ThenBy(c => c.Key.Length)
            .ThenBy(c => c.Key, StringComparer.Ordinal)
            .ToList();
}
