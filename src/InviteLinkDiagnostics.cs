/*
 * Writes invite link diagnostic lines to a log file capped by size, keeps one older generation,
 * and reads both back for display. Record sanitizes a line and sends it to the main log. It then
 * appends the line with a timestamp and the process id while holding a lock. The file is rotated
 * to .previous at 64 KB, and short IO failures are retried. ReadRecent joins both generations
 * under the same lock and returns the tail. The describe helpers turn URLs, codes and dialog
 * outcomes into single log lines, with codes masked.
 */
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// 招待リンクが動かないときの診断記録。
///
/// 書込み先は設定フォルダの invite-link.log。
/// 記録は DiagnosticsPrivacy を通してから書く。
/// </summary>
internal static class InviteLinkDiagnostics
{
    /// <summary>
    /// Keeps rotation, appending and reading within this process from overlapping.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>リンクは短い。64KB で 1 世代。</summary>
    private const int MaxBytes = 65536;

    /// <summary>
    /// A property, so it follows CurrentSettingDir each time it is read.
    /// </summary>
    private static string LogPath =>
        Path.Combine(AppSetting.CurrentSettingDir, "invite-link.log");

    /// <summary>
    /// 1 行書く。書込みに失敗しても呼び出し側を止めない。
    /// </summary>
    internal static void Record(string stage, string detail = "")
    {
        string line = string.IsNullOrEmpty(detail) ? stage : stage + ": " + detail;
        // The main log and the per-feature file both receive the filtered line.
        line = DiagnosticsPrivacy.Sanitize(line);
        AppLog.Info("Invite", line);   // 本体の記録にも残す
        try
        {
            // Truncation comes after AppLog.Info, so only this file gets the shortened line.
            if (line.Length > 2000) line = line[..2000];
            string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {line}\n";
            using var _nopump = UiNoPumpWait.EnterIfSta();
            lock (Gate)
            {
                Directory.CreateDirectory(AppSetting.CurrentSettingDir);
                // Attempts 0 to 2 retry after an IOException with a 15 ms wait; a fourth failure
                // goes to the outer catch, so at most four tries are made.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // Size is checked before appending, so the file can exceed MaxBytes by one
                        // line before it is rotated.
                        if (File.Exists(LogPath) && new FileInfo(LogPath).Length >= MaxBytes)
                            File.Move(LogPath, LogPath + ".previous", overwrite: true);
                        File.AppendAllText(LogPath, text, new System.Text.UTF8Encoding(false));
                        return;
                    }
                    catch (IOException) when (attempt < 3) { Thread.Sleep(15); }  // 他が掴んでいる間は少し待って再試行
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 直近を読む (前の世代と合わせて、末尾 maxChars 文字)。
    /// </summary>
    internal static string ReadRecent(int maxChars = 12000)
    {
        try
        {
            using var _nopump = UiNoPumpWait.EnterIfSta();
            lock (Gate)
            {
                string all = "";
                // The previous generation comes first, so the text reads oldest to newest.
                foreach (var path in new[] { LogPath + ".previous", LogPath })
                    if (File.Exists(path)) all += File.ReadAllText(path);
                all = DiagnosticsPrivacy.Sanitize(all);
                // The tail is cut by characters and can start in the middle of a line.
                return all.Length <= maxChars ? all : all[^maxChars..];
            }
        }
        catch (Exception ex) { return "招待リンクの記録を読み取れません: " + ex.GetType().Name; }
    }

    /// <summary>受け取ったリンクを 1 行の記録用に書く (コードはマスクする)。</summary>
    internal static string DescribeUrl(string url)
    {
        switch (InviteLinkPolicy.DescribeUrlKind(url))
        {
            case "join":
                // Only join links are parsed for a code; other kinds are logged by their kind name
                // alone.
                string? code = InviteLinkService.ParseCode(url);
                return code != null ? "join code=" + InviteLinkPolicy.MaskCode(code) : "join (コードを読み取れない)";
            default:
                return InviteLinkPolicy.DescribeUrlKind(url);
        }
    }

    /// <summary>記録に残すコード (マスクする)。</summary>
    internal static string Code(string code) => InviteLinkPolicy.MaskCode(code);

    /// <summary>
    /// ダイアログの表示結果を 1 行に書く。
    /// </summary>
    internal static string DescribeDialog(DialogHost.PendingDialog pending,
        ContentDialogResult result)
        => pending.Outcome switch
        {
            DialogHost.ShowOutcome.Shown => $"shown {pending.ShownFor.TotalSeconds:F1}s result={result}",
            DialogHost.ShowOutcome.SkippedNoRoot => "出なかった (表示先の画面が無い)",
            DialogHost.ShowOutcome.CancelledBeforeShow => "出なかった (出る前に取り消された)",
            DialogHost.ShowOutcome.Failed => "出なかった (表示に失敗 " + pending.Failure + ")",
            _ => $"outcome={pending.Outcome} result={result}",
        };
}
