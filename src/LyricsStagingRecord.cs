/*
 * Records line staging into a pattern in two steps. Begin settles which pattern to write and
 * returns its id, either the one in use or a new copy of it that becomes active. Apply then writes
 * each recorded line's effect and font into that pattern, which must still exist.
 */
using System.Globalization;

namespace PribeZa;

// 開いている曲の歌詞と、歌いながら行に振り当てた演出・フォントを、パターンに記録する。
// ここは文書を書き換えるだけで、ファイルは触らない。
internal static class LyricsStagingRecord
{
    // パターンの名前。記録した日時を入れて、同じ曲で記録しても見分けられるようにする。
    public static string DefaultPatternName(DateTimeOffset at)
        => "ライブ記録 " + at.ToString("M/d HH:mm", CultureInfo.InvariantCulture);

    // 記録の初手。書く先を決める。
    //   新しいパターン: 今のを元に複製し、それを使うパターンにする。
    //   上書き: いま使っているのを書き換える。
    public static (bool Ok, string? Error, string? PatternId, string? Name) Begin(
        LyricsStagingDocument doc, bool newPattern, DateTimeOffset at)
        => Begin(doc, newPattern, at, doc.Active);

    // 上書き先・複製元を {inUsePatternId} で指定する版
    public static (bool Ok, string? Error, string? PatternId, string? Name) Begin(
        LyricsStagingDocument doc, bool newPattern, DateTimeOffset at, string? inUsePatternId)
    {
        // If no pattern matches, source is null: overwriting is then refused, and in new-pattern
        // mode null is passed on to AddPattern as the copy source.
        var source = doc.FindPattern(inUsePatternId);
        if (!newPattern)
        {
            if (source?.Id == null)
                return (false,
                    "パターンを使っていない (おまかせの) ので上書きできません。新しいパターンに記録してください",
                    null, null);
            return (true, null, source.Id, source.Name ?? "");
        }

        // A null pattern list counts as zero. With 32 or more patterns nothing is copied, and the
        // message points to overwriting or deleting instead.
        if ((doc.Patterns?.Count ?? 0) >= 32)
            return (false,
                "パターンは 32 個までです。使っているパターンへの上書きを選ぶか、パターンを消してください",
                null, null);

        var added = LyricsStaging.AddPattern(doc, DefaultPatternName(at), source, at);
        if (added?.Id == null)
            // 複製できなかった (上限に当たった)
            return (false, "パターンは 32 個までです", null, null);

        // Active changes only after AddPattern returned an id, so a failed copy leaves the active
        // pattern as it was.
        doc.Active = added.Id;
        return (true, null, added.Id, added.Name ?? "");
    }

    // 記録した行を、パターンに当てる。
    // 録ったときの歌詞がいまの歌詞とちがえば、行番号をいまの歌詞の行へ組み替えてから当てる。
    // 演出は決まり手の名前の形をしているもの (random は除く)。
    // 字体はリセットの値なら "auto"、フォント名の形で {fontAllowed} が通すならその名前、それ以外は当てない。
    public static (bool Ok, string? Error, int Applied) Apply(
        LyricsStagingDocument doc, string patternId, string? currentText,
        IReadOnlyList<LyricsStagingRecordEntry> entries, DateTimeOffset at,
        Func<string, bool>? fontAllowed = null)
    {
        var pattern = doc.FindPattern(patternId);
        if (pattern == null)
            return (false, "記録先のパターンが見つかりません (消されたのかもしれません)", 0);

        Dictionary<string, int[]>? rebind = null;     // 録った歌詞ごとの行の組み替え表。要るときだけ作る
        int applied = 0;
        foreach (var entry in entries)
        {
            var entryText = entry.LyricsText ?? "";
            var ord = entry.Ordinal;
            // 録った版と読んでいる版がちがう時だけ組み替える。
            if (currentText != null && !string.Equals(entryText, currentText, StringComparison.Ordinal))
            {
                rebind ??= new Dictionary<string, int[]>(StringComparer.Ordinal);
                if (!rebind.TryGetValue(entryText, out var map))
                {
                    map = LyricsLineMatcher.Remap(entryText, currentText);
                    rebind[entryText] = map;
                }
                ord = (ord >= 0 && ord < map.Length) ? map[ord] : -1;
                entryText = currentText;
            }
            if (ord < 0) continue;

            // The compare with random is case-sensitive.
            string? fx = LyricsStagingNames.IsEffectNameShape(entry.Fx) && entry.Fx != "random" ? entry.Fx : null;
            string? font;
            // The reset check uses the trimmed font. A font that fails the shape or fontAllowed
            // check becomes null, and a line with neither value is skipped.
            if (LyricsStagingNames.IsReset(entry.Font?.Trim()))
            {
                font = "auto";
            }
            else if (LyricsStagingNames.IsFontNameShape(entry.Font)
                && (fontAllowed == null || fontAllowed(entry.Font!.Trim())))
            {
                font = entry.Font!.Trim();
            }
            else
            {
                font = null;
            }
            if (fx == null && font == null) continue;

            if (LyricsStaging.SetLine(pattern, entryText, ord, fx != null, fx, font != null, font))
                applied++;
        }

        // If nothing was applied, Ok is false with no error message, and Updated keeps its old
        // value.
        if (applied == 0) return (false, null, 0);
        pattern.Updated = LyricsStaging.FormatTime(at);
        return (true, null, applied);
    }
}
