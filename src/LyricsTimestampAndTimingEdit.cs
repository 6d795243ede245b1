/*
 * Reads and writes the time tag at the start of a lyric line in two notations, braces
 * "{hh:mm:ss.fff}" and LRC "[mm:ss.xx]", keeping the notation each line already uses. Every edit
 * goes through MapTags, which splits the text into lines, parses each tag with TryParse, passes
 * its seconds and style to a callback, and writes back only the tag through Format, copying the
 * body and line breaks unchanged. Shift first calls TargetFor to widen the selection to whole
 * lines and count tagged lines, then maps that span. All members are static and hold no shared
 * state.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>
/// 行頭の時刻表記 "{hh:mm:ss.fff}" / "[mm:ss.xx]" / "[mm:ss.xxx]" のスタイル。
/// 読み込んだ歌詞の表記を、そのまま (記号・桁数を変えずに) 保つために使う。
/// </summary>
internal readonly record struct LyricsTimestampStyle(
    LyricsTimestampKind Kind,
    int FractionDigits)
{
    /// <summary>
    /// Presets for newly written tags; Format consults FractionDigits only for LRC, since brace
    /// tags are always written with three fraction digits.
    /// </summary>
    public static readonly LyricsTimestampStyle Braces = new(LyricsTimestampKind.Braces, 3);
    public static readonly LyricsTimestampStyle Lrc = new(LyricsTimestampKind.Lrc, 2);
}

/// <summary>
/// 行頭の時刻表記 ("{hh:mm:ss.fff}" と '[mm:ss.xx]') の文字列⇔秒数変換。
/// </summary>
internal static class LyricsTimestamp
{
    /// <summary>
    /// Anchored at the line start. Brace tags need hours, minutes and seconds, while LRC tags have
    /// minutes and at most two-digit seconds; both allow an optional fraction of one to three
    /// digits. Trailing whitespace is part of the match, and the fields are not range-checked, so
    /// "{00:90:00}" reads as 5400 seconds.
    /// </summary>
    private static readonly Regex Pattern = new Regex(
        @"^(?:\{(?<h>[0-9]{1,4}):(?<m>[0-9]{1,4}):(?<s>[0-9]{1,4})(?:\.(?<f>[0-9]{1,3}))?\}|\[(?<m>[0-9]{1,4}):(?<s>[0-9]{1,2})(?:\.(?<f>[0-9]{1,3}))?\])\s*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The same breaks that IsLineBreak recognises; "\r\n" comes first so a CRLF splits once rather
    /// than leaving an empty piece.
    /// </summary>
    private static readonly string[] LineSeparators = { "\r\n", "\n", "\r", "\u2028", "\u0085" };

    /// <summary>
    /// Example: "[01:23.45] hi" gives 0*3600 + 1*60 + 23 + 45/100 = 83.45 seconds, tagLength 11
    /// (ten tag characters plus the space), and an LRC style with 2 digits. On failure, the outputs
    /// keep their reset values.
    /// </summary>
    public static bool TryParse(string line, out double seconds, out int tagLength, out LyricsTimestampStyle style)
    {
        seconds = 0;
        tagLength = 0;
        style = LyricsTimestampStyle.Braces;
        if (string.IsNullOrEmpty(line))
            return false;
        var m = Pattern.Match(line);
        if (!m.Success)
            return false;
        var hourGroup = m.Groups["h"];
        // Only the brace form has an h group, so its success also decides the Kind below.
        var h = hourGroup.Success ? int.Parse(hourGroup.Value, CultureInfo.InvariantCulture) : 0;
        var mi = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
        var s = int.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture);
        var fGroup = m.Groups["f"];
        // 小数部: ".1" は 0.1 秒。桁数に応じた 10 の累乗で割る
        var f = fGroup.Success
            ? int.Parse(fGroup.Value, CultureInfo.InvariantCulture) / Math.Pow(10, fGroup.Value.Length)
            : 0.0;
        seconds = h * 3600 + mi * 60 + s + f;
        tagLength = m.Length; // マッチ部の文字数 (直後の空白を含む)
        style = new LyricsTimestampStyle(
            hourGroup.Success ? LyricsTimestampKind.Braces : LyricsTimestampKind.Lrc,
            fGroup.Success ? fGroup.Value.Length : 0);
        return true;
    }

    /// <summary>行を (時刻, 文) に分解する。時刻が無い行は時刻 null・文は行全体。</summary>
    public static (double? Seconds, string Text) Split(string line)
    {
        // Because tagLength includes the trailing whitespace, the returned text starts at the
        // first non-blank character after the tag.
        if (!TryParse(line, out var seconds, out var tagLength, out _))
            return (null, line);
        return (seconds, line[tagLength..]);
    }

    /// <summary>
    /// NaN, infinities and negatives are written as zero. The result ends with a space that MapTags
    /// trims off.
    /// </summary>
    public static string Format(double seconds, LyricsTimestampStyle style)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            seconds = 0;
        if (style.Kind == LyricsTimestampKind.Lrc)
        {
            // 小数部の桁はタグの書き方に従う
            var fractionDigits = style.FractionDigits >= 3 ? 3 : 2;
            var fractionScale = fractionDigits == 3 ? 1000 : 100;
            // Rounding the whole value at once lets the fraction carry into the seconds: 59.996
            // with two digits gives total 6000, which prints as "[01:00.00] ". Minutes are not
            // wrapped into hours.
            var total = (long)Math.Round(seconds * fractionScale, MidpointRounding.AwayFromZero);
            var secs = total / fractionScale;
            var frac = total % fractionScale;
            var fracText = frac.ToString(fractionDigits == 3 ? "D3" : "D2", CultureInfo.InvariantCulture);
            return $"[{secs / 60:D2}:{secs % 60:D2}.{fracText}] ";
        }
        // Example: 3725.5 gives ms 3725500, whole 3725, printed "{01:02:05.500} ".
        var ms = (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
        var whole = ms / 1000;
        return $"{{{whole / 3600:D2}:{whole / 60 % 60:D2}:{whole % 60:D2}.{ms % 1000:D3}}} ";
    }

    /// <summary>
    /// 歌詞本文に時刻表記を新たに付けるときに使う表記を推定する。
    /// ブレース表記の行が LRC 表記の行より多ければ '{hh:mm:ss.fff}'、
    /// LRC 表記の行の過半数が小数部 3 桁なら '[mm:ss.xxx]'、
    /// それ以外 (既存行が無いときも) は '[mm:ss.xx]'。
    /// </summary>
    public static LyricsTimestampStyle PreferredStyle(string text)
    {
        // Empty text gets two-digit LRC.
        if (string.IsNullOrEmpty(text))
            return LyricsTimestampStyle.Lrc;
        var braces = 0;
        var lrc = 0;
        var lrcPrecise = 0;
        var lines = text.Split(LineSeparators, StringSplitOptions.None);
        foreach (var line in lines)
        {
            if (TryParse(line, out _, out _, out var lineStyle))
            {
                if (lineStyle.Kind == LyricsTimestampKind.Lrc)
                {
                    lrc++;
                    if (lineStyle.FractionDigits == 3) lrcPrecise++;
                }
                else braces++;
            }
        }
        // A tie goes to LRC; braces win only with strictly more lines.
        if (braces > lrc)
            return LyricsTimestampStyle.Braces;
        // LRC lines without a fraction count toward lrc but never toward lrcPrecise. With 2 of 4
        // lines at three digits, 4 > 4 fails, so the result is two digits.
        return lrcPrecise * 2 > lrc
            ? LyricsTimestampStyle.Lrc with { FractionDigits = 3 }
            : LyricsTimestampStyle.Lrc;
    }
}

/// <summary>時刻を一括でずらした結果 (選択部分にだけ適用する差し替え)。</summary>
internal readonly record struct LyricsShiftResult(
    int Start,
    int Length,
    string Replacement,
    int TagCount,
    int ClampedCount,
    int FirstLine,
    int LastLine,
    bool WholeText);

/// <summary>
/// The whole-line span a shift would rewrite, as Start and Length in the text, with 1-based first
/// and last line numbers.
/// </summary>
internal readonly record struct LyricsShiftTarget(
    int Start,
    int Length,
    int TagCount,
    int FirstLine,
    int LastLine,
    bool WholeText);

/// <summary>歌詞エディタの行・時刻編集 (時刻のずらし / 表記変換の純粋関数)。</summary>
internal static class LyricsTimingEdit
{
    /// <summary>
    /// The limit TryParseShiftSeconds enforces; 3600 itself is allowed.
    /// </summary>
    public const double MaxShiftSeconds = 3600;

    public static LyricsShiftTarget TargetFor(string text, int selectionStart, int selectionLength)
    {
        text ??= "";
        var start = Math.Clamp(selectionStart, 0, text.Length);
        var length = Math.Clamp(selectionLength, 0, text.Length - start);
        // An empty selection, including one clamped to empty, targets the entire text.
        var wholeText = length == 0;
        int rangeStart;
        int rangeEnd;
        if (wholeText)
        {
            rangeStart = 0;
            rangeEnd = text.Length;
        }
        else
        {
            rangeStart = LineStart(text, start);
            var lastIndex = start + length - 1;
            if (IsLineBreak(text[lastIndex]) && lastIndex > start)
            {
                if (text[lastIndex] == '\n' && lastIndex - 1 >= start && text[lastIndex - 1] == '\r')
                    lastIndex--;
                lastIndex--;
            }
            // If the selection began on the CR of a CRLF, two steps back can land before the line
            // start, and Max prevents that.
            rangeEnd = LineEnd(text, Math.Max(lastIndex, rangeStart));
        }

        var tags = 0;
        ForEachLine(text, rangeStart, rangeEnd, (lineStart, lineEnd) =>
        {
            if (LyricsTimestamp.TryParse(text[lineStart..lineEnd], out _, out _, out _))
                tags++;
        });
        // The last line number is taken at rangeEnd-1, the last character before the break, or at
        // rangeStart when the range is an empty line.
        return new LyricsShiftTarget(
            rangeStart,
            rangeEnd - rangeStart,
            tags,
            LineNumberAt(text, rangeStart),
            LineNumberAt(text, Math.Max(rangeStart, rangeEnd - (rangeEnd > rangeStart ? 1 : 0))),
            wholeText);
    }

    /// <summary>
    /// 対象範囲の時刻を delta 秒ずらした結果を返す。0 秒を下回る時刻は 0 秒で打ち止めにし、
    /// 表記・書式・対象外の行 (タグの無い行) はそのまま残す。
    /// </summary>
    public static LyricsShiftResult Shift(string text, int selectionStart, int selectionLength, double deltaSeconds)
    {
        text ??= "";
        var target = TargetFor(text, selectionStart, selectionLength);
        var original = text.Substring(target.Start, target.Length);
        var clamped = 0;
        var count = 0;
        var replacement = original;
        // With a zero or non-finite delta, nothing is mapped, so TagCount stays 0 and
        // DescribeResult reports no tags.
        if (double.IsFinite(deltaSeconds) && deltaSeconds != 0)
        {
            // Styles pass through unchanged, but Format still normalises digits, so "[00:01.5]"
            // comes back as "[00:01.50]". Example of clamping: a 1.20 s tag shifted by -2 becomes
            // 0 and adds one to clamped.
            replacement = MapTags(original, (seconds, style) =>
            {
                count++;
                var shifted = seconds + deltaSeconds;
                if (shifted < 0)
                {
                    clamped++;
                    shifted = 0;
                }
                return (shifted, style);
            });
        }
        // Start and Length refer to the input text; the caller replaces that span with
        // Replacement.
        return new LyricsShiftResult(target.Start, target.Length, replacement, count, clamped, target.FirstLine, target.LastLine, target.WholeText);
    }

    /// <summary>'{hh:mm:ss.fff}' の行を '[mm:ss.xx]' (小数 2 桁に丸める) に変換する。</summary>
    public static (string Text, int Converted) ConvertBracesToLrc(string text)
    {
        // Hours fold into minutes, so "{01:00:00.000}" becomes "[60:00.00]", and "{00:01:02.346}"
        // rounds to "[01:02.35]".
        var converted = 0;
        var result = MapTags(text ?? "", (seconds, style) =>
        {
            if (style.Kind != LyricsTimestampKind.Braces)
                return (seconds, style);
            converted++;
            return (seconds, LyricsTimestampStyle.Lrc);
        });
        return (result, converted);
    }

    public static bool HasBracesTags(string text)
    {
        var found = false;
        MapTags(text ?? "", (seconds, style) =>
        {
            if (style.Kind == LyricsTimestampKind.Braces)
                found = true;
            return (seconds, style);
        });
        return found;
    }

    /// <summary>送信・転送用の表記: '[mm:ss.xx]' の行は '{hh:mm:ss.fff}' に変換する。変換する行が無ければ元の文字列を返す。</summary>
    public static string ToWireText(string text)
    {
        // Null becomes "", while empty text is returned as is.
        if (string.IsNullOrEmpty(text))
            return text ?? "";
        var any = false;
        var result = MapTags(text, (seconds, style) =>
        {
            if (style.Kind != LyricsTimestampKind.Lrc)
                return (seconds, style);
            any = true;
            return (seconds, LyricsTimestampStyle.Braces);
        });
        // When there are no LRC tags, the original string is returned, because MapTags would still
        // rewrite brace tags; for example, "{00:00:01}" would gain ".000".
        return any ? result : text;
    }

    /// <summary>
    /// 編集ボックスに入力されたずらし幅を秒数にする。
    /// 全角数字 (０-９)・全角の符号と小数点 (．/。) は半角として読み、空白と "s"/"S"/"秒" は読み飛ばす。
    /// 0 と絶対値が 3600 秒を超える値は拒否する。
    /// </summary>
    public static bool TryParseShiftSeconds(string input, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var normalized = new System.Text.StringBuilder(input.Length);
        // Full-width digits are mapped by their offset from '０', and several dash characters
        // become '-'.
        foreach (var raw in input.Trim())
        {
            var c = raw switch
            {
                >= '０' and <= '９' => (char)('0' + (raw - '０')),
                '．' or '。' => '.',
                '－' or '−' or 'ー' or '–' or '‐' => '-',
                '＋' => '+',
                _ => raw,
            };
            // Blanks and unit marks are dropped anywhere in the input, so "＋１．５ 秒" becomes "+1.5".
            if (char.IsWhiteSpace(c) || c is '秒' or 's' or 'S')
                continue;
            normalized.Append(c);
        }
        // Only a leading sign and a decimal point are allowed; exponents, thousands separators and
        // inner signs fail.
        if (!double.TryParse(normalized.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            return false;
        if (!double.IsFinite(value))
            return false;
        // Rounding happens before the zero check, so "0.0004" rounds to 0 and is rejected.
        value = Math.Round(value, 3, MidpointRounding.AwayFromZero);
        if (value == 0 || Math.Abs(value) > MaxShiftSeconds)
            return false;
        seconds = value;
        return true;
    }

    /// <summary>'+0.50' / '-1.25' の形。0.01 秒刻みは '+0.50'、それ以外は '+0.255'。</summary>
    public static string FormatSeconds(double seconds)
    {
        // hasThousandths is true when a nonzero third decimal remains: 0.5 gives 50.0, printed
        // "+0.50", while 0.255 gives 25.5, printed "+0.255". A value that rounds to zero prints
        // with "+".
        var rounded = Math.Round(seconds, 3, MidpointRounding.AwayFromZero);
        var hasThousandths = Math.Abs(Math.Round(rounded * 100) - rounded * 100) > 1e-6;
        var magnitude = Math.Abs(rounded).ToString(hasThousandths ? "0.000" : "0.00", CultureInfo.InvariantCulture);
        return (rounded < 0 ? "-" : "+") + magnitude;
    }

    public static string DescribeTarget(LyricsShiftTarget target)
        => target.WholeText
            ? $"対象: 全体 (タグのある行 {target.TagCount})"
            : target.FirstLine == target.LastLine
                ? $"対象: 選んでいる {target.FirstLine} 行目 (タグのある行 {target.TagCount})"
                : $"対象: 選んでいる {target.FirstLine}〜{target.LastLine} 行目 (タグのある行 {target.TagCount})";

    public static string DescribeResult(LyricsShiftResult result, double deltaSeconds)
    {
        if (result.TagCount == 0)
            return "対象の行に時刻のタグがありません";
        var message = $"{FormatSeconds(deltaSeconds)} 秒ずらしました ({result.TagCount} 行)";
        if (result.ClampedCount > 0)
            message += $"。0 秒で止めた行: {result.ClampedCount}";
        return message;
    }

    // ---------- 内部 ----------

    /// <summary>全文を行ごとに走査し、時刻のある行の時刻部分だけを書き換える (本文・行の区切り・書式は保つ)。</summary>
    private static string MapTags(string text, Func<double, LyricsTimestampStyle, (double Seconds, LyricsTimestampStyle Style)> map)
    {
        // Each matched tag is always rewritten through Format, even when the callback returns its
        // input unchanged.
        if (text.Length == 0)
            return text;
        var output = new System.Text.StringBuilder(text.Length + 16);
        var pos = 0;
        while (pos < text.Length)
        {
            // 1 行ぶんを切り出す
            var eol = pos;
            while (eol < text.Length && !IsLineBreak(text[eol]))
                eol++;
            var line = text.Substring(pos, eol - pos);
            if (LyricsTimestamp.TryParse(line, out var seconds, out var tagLength, out var style))
            {
                // タグ直後の空白は元のまま残し、書き直した時刻 (末尾の空白を除く) を前置する
                var bodyStart = tagLength;
                // Back up over the whitespace the regex consumed, so the original spacing after
                // the tag survives. "[00:01.00]   x" has tagLength 13 and bodyStart 10, which
                // gives the new tag followed by "   x".
                while (bodyStart > 0 && char.IsWhiteSpace(line[bodyStart - 1]))
                    bodyStart--;
                var (newSeconds, newStyle) = map(seconds, style);
                // Max guards against callbacks returning negative seconds.
                output.Append(LyricsTimestamp.Format(Math.Max(0, newSeconds), newStyle).TrimEnd());
                output.Append(line, bodyStart, line.Length - bodyStart);
            }
            else
            {
                output.Append(line);
            }
            // A final line without a break ends the loop. Text ending in a break leaves pos equal
            // to its length, so no empty line is added.
            if (eol >= text.Length)
                break;
            // 改行 (CRLF / CR / LF / U+2028 / U+0085) を改行コードを保ったまま写して次の行へ
            if (text[eol] == '\r' && eol + 1 < text.Length && text[eol + 1] == '\n')
            {
                output.Append("\r\n");
                pos = eol + 2;
            }
            else
            {
                output.Append(text[eol]);
                pos = eol + 1;
            }
        }
        return output.ToString();
    }

    /// <summary>[start, end) の各行について (行頭索引, 行末索引 [改行の直前]) を渡す。</summary>
    private static void ForEachLine(string text, int start, int end, Action<int, int> visit)
    {
        // Using <= ensures an empty range, or an empty last line, is still visited once with
        // lineStart equal to lineEnd.
        var cursor = start;
        while (cursor <= end)
        {
            var eol = cursor;
            while (eol < end && !IsLineBreak(text[eol]))
                eol++;
            visit(cursor, eol);
            if (eol >= end)
                break;
            // The CRLF check looks past end to the full text, so a range ending on '\r' still
            // steps over the following '\n'.
            cursor = eol + (text[eol] == '\r' && eol + 1 < text.Length && text[eol + 1] == '\n' ? 2 : 1);
        }
    }

    private static int LineStart(string text, int index)
    {
        var i = Math.Clamp(index, 0, text.Length);
        while (i > 0 && !IsLineBreak(text[i - 1]))
            i--;
        return i;
    }

    private static int LineEnd(string text, int index)
    {
        var i = Math.Clamp(index, 0, text.Length);
        while (i < text.Length && !IsLineBreak(text[i]))
            i++;
        return i;
    }

    /// <summary>1 始まりの行番号 (index の手前にある改行の数 + 1)。</summary>
    private static int LineNumberAt(string text, int index)
    {
        var line = 1;
        var end = Math.Clamp(index, 0, text.Length);
        for (var i = 0; i < end; i++)
        {
            var c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                continue; // CRLF は後続の '\n' で 1 行と数えられる
            if (IsLineBreak(c))
                line++;
        }
        return line;
    }

    /// <summary>
    /// These four characters are the only line breaks used throughout, matching LineSeparators.
    /// </summary>
    private static bool IsLineBreak(char c) => c is '\r' or '\n' or '\u2028' or '\u0085';
}
