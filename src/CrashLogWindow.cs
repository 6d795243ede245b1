/*
 * Splits a crash log into blocks that each begin at a header line "=== CRASH <timestamp> ===" and
 * keeps, in log order, only blocks whose header time lies between now minus maxAge and now. Lines
 * before the first header belong to no block and are dropped.
 */
using System;
using System.Globalization;
using System.Text;

namespace PribeZa;

/// <summary>
/// ログ内の値が自称する時刻をファイルの変更時刻より優先する。コピー・改ざん・
/// 解像度差で Modified が既定範囲外へずれても、自称区間内のクラッシュ再現材料を
/// 取り出す。
/// </summary>
internal static class CrashLogWindow
{
    private const string HeaderPrefix = "=== CRASH ";
    private const string HeaderSuffix = " ===";
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// ログ末尾から、先頭の時刻印が <paramref name="now"/> から <paramref name="maxAge"/>
    /// より古くないクラッシュ記録だけを先頭から順に返す。未来ちょうどのスキューを許し、
    /// それ以降の値・日時文字列ではないヘッダー・境界外の値はすべて排除する。
    /// </summary>
    public static string ExtractRecent(string log, DateTime now, TimeSpan maxAge)
    {
        // An empty log or a non-positive maxAge yields an empty string.
        if (string.IsNullOrEmpty(log) || maxAge <= TimeSpan.Zero) return string.Empty;
        DateTime cutoff = now - maxAge;
        var result = new StringBuilder();
        StringBuilder? current = null;
        DateTime currentTimestamp = default;

        void FlushCurrent()
        {
            // Both bounds are inclusive: with now at 12:00 and maxAge of 10 minutes, headers at
            // 11:50 and 12:00 pass, while 11:49 and 12:01 do not.
            if (current == null || currentTimestamp < cutoff || currentTimestamp > now) return;
            if (result.Length > 0) result.AppendLine();
            // Trailing blank lines are trimmed, so kept blocks are separated by a single line
            // break.
            result.Append(current.ToString().TrimEnd());
        }

        // Line endings are normalized first so header matching sees no stray carriage return.
        foreach (var line in log.ReplaceLineEndings("\n").Split('\n'))
        {
            if (TryReadTimestamp(line, out var timestamp))
            {
                FlushCurrent();
                current = new StringBuilder();
                currentTimestamp = timestamp;
            }
            current?.AppendLine(line);
        }
        FlushCurrent();
        return result.ToString();
    }

    private static bool TryReadTimestamp(string line, out DateTime timestamp)
    {
        timestamp = default;
        if (!line.StartsWith(HeaderPrefix, StringComparison.Ordinal) ||
            !line.EndsWith(HeaderSuffix, StringComparison.Ordinal))
        {
            return false;
        }
        var raw = line[HeaderPrefix.Length..^HeaderSuffix.Length];
        // Only the exact invariant format parses; the result has unspecified kind and is compared
        // with now as given.
        return DateTime.TryParseExact(raw, TimestampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out timestamp);
    }
}
