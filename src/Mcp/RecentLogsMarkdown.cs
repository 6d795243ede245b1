/*
 * Writes the current run's app log as a Markdown section for diagnostics. It walks the entries
 * from newest to oldest until a line or character cap is hit, then writes the kept lines oldest
 * first inside a text code block under a base-date line. Each entry becomes one line of local time
 * and message, with line breaks flattened and long messages cut. Entries must be sorted ascending
 * by TimestampMs for the newest-first walk and the base date to hold.
 */
using System.Text;

namespace PribeZa.Mcp;

/// <summary>
/// 診断用に、直近のアプリログを Markdown の節として書き出す。
/// </summary>
public static class RecentLogsMarkdown
{
    public const int DefaultMaxLines = 300;
    public const int DefaultMaxChars = 48000;
    public const int DefaultMaxEntryChars = 500;

    /// <summary>ログを新しいものから上限まで選び、古い順に書く。</summary>
    /// <param name="entries">ログ (TimestampMs 昇順)。</param>
    /// <param name="maxLines">書く最大行数。</param>
    /// <param name="maxChars">書く最大文字数。</param>
    /// <param name="maxEntryChars">1 行の本文の最大文字数。超えた分は省略する。</param>
    public static void Append(StringBuilder sb, IReadOnlyList<LogEntry> entries,
        int maxLines = DefaultMaxLines, int maxChars = DefaultMaxChars, int maxEntryChars = DefaultMaxEntryChars)
    {
        sb.AppendLine($"## 直近のアプリログ（今回の起動分・新しいものから最大 {maxLines} 行・古い順）");
        sb.AppendLine();
        // 新しい行から入れ、上限を超えたらそこで止める
        var lines = new List<string>();
        int charTotal = 0;
        // Each line counts its length plus one for the newline. The walk stops at the first line
        // that would exceed maxChars instead of skipping it, so the kept lines always form the
        // newest unbroken run.
        for (int i = entries.Count - 1; i >= 0 && lines.Count < maxLines; i--)
        {
            string line = FormatLine(entries[i], maxEntryChars);
            if (charTotal + line.Length + 1 > maxChars)
                break;
            lines.Add(line);
            charTotal += line.Length + 1;
        }

        if (lines.Count == 0)
        {
            sb.AppendLine("- 記録なし");
            sb.AppendLine();
            return;
        }

        // 書く中で最も古い行の日付を基準日にする
        int older = entries.Count - lines.Count;
        // The kept lines are the newest N entries, so index Count − N is the oldest one written.
        // For example, with 1000 entries and 300 kept, the date comes from entries[700] and 700
        // lines are reported as omitted.
        var baseDate = ToLocal(entries[entries.Count - lines.Count].TimestampMs);
        sb.AppendLine($"基準日: {baseDate:yyyy-MM-dd} (時刻はこの PC の現地時刻)" +
                      (older > 0 ? $"。これより古い {older} 行は上限のため省略" : ""));
        sb.AppendLine();
        sb.AppendLine("```text");
        // Lines were collected newest first, so they are written in reverse to come out in time
        // order.
        for (int i = lines.Count - 1; i >= 0; i--)
            sb.AppendLine(lines[i]);
        sb.AppendLine("```");
        sb.AppendLine();
    }

    /// <summary>
    /// 1 件を「時刻 本文」の 1 行にする。改行は ⏎ に置き換える。
    /// </summary>
    private static string FormatLine(LogEntry entry, int maxEntryChars)
    {
        // Line endings are normalised and trailing ones dropped, then the rest are shown as ⏎, so
        // every entry stays on one line. Triple backticks are replaced so a message cannot end the
        // surrounding code fence.
        string message = (entry.Message ?? "")
            .ReplaceLineEndings("\n")
            .TrimEnd('\n')
            .Replace("\n", " ⏎ ")
            .Replace("```", "'''"); // コードブロックを閉じてしまわないように
        if (message.Length > maxEntryChars)
        {
            int cut = maxEntryChars;
            // If the cut would split a surrogate pair, one character is dropped. The suffix counts
            // the removed UTF-16 characters: 520 characters with a limit of 500 keeps 500 and
            // appends "…(+20 文字)". maxEntryChars must be at least 1 here, since message[cut - 1]
            // is read.
            if (char.IsHighSurrogate(message[cut - 1])) cut--; // サロゲートペアを途中で切らない
            message = message[..cut] + $"…(+{message.Length - cut} 文字)";
        }

        // Only the time of day is written. The date appears once, in the base-date line.
        return $"{ToLocal(entry.TimestampMs):HH:mm:ss.fff} {message}";
    }

    private static DateTimeOffset ToLocal(long unixMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
}
