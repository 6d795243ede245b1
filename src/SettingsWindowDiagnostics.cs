/*
 * Appends sanitized, timestamped stage records for the settings window to a log file in the
 * current setting directory, and reads them back as one text. Writes and reads share one lock, so
 * within this process a roll-over never interleaves with an append. Once the log reaches 256 KiB
 * it is renamed to a ".previous" copy, replacing the older one, so at most two files hold history.
 * Any failure is swallowed or turned into a short message.
 */
using System;
using System.IO;
using System.Text;

namespace PribeZa;

/// <summary>Remainder recovery path for settings opens that happen before the
/// page can attach its own last-error pane.</summary>
internal static class SettingsWindowDiagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// The size is checked before each append, so the file can pass this limit by one record before
    /// it rolls over.
    /// </summary>
    private const int MaxBytes = 256 * 1024;
    private static string LogPath => Path.Combine(AppSetting.CurrentSettingDir, "settings-window.log");

    internal static void Record(string stage, string detail = "", Exception? error = null)
    {
        try
        {
            string body = DiagnosticsPrivacy.Sanitize(stage + ": " + detail + "\n" + error);
            // This caps one record at 16000 characters after sanitizing, which bounds how much a
            // single large exception can add.
            if (body.Length > 16000) body = body[..16000];
            using (UiNoPumpWait.EnterIfSta())
            lock (Gate)
            {
                Directory.CreateDirectory(AppSetting.CurrentSettingDir);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length >= MaxBytes)
                    File.Move(LogPath, LogPath + ".previous", overwrite: true);
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {body}\n", new UTF8Encoding(false));
            }
        }
        catch { /* diagnostics must not create a second failure */ }
    }

    internal static string ReadRecent()
    {
        try
        {
            using (UiNoPumpWait.EnterIfSta())
            lock (Gate)
            {
                string text = "";
                // The older file is read first, so the text stays in time order across a
                // roll-over.
                foreach (string path in new[] { LogPath + ".previous", LogPath })
                    if (File.Exists(path)) text += File.ReadAllText(path);
                text = DiagnosticsPrivacy.Sanitize(text);
                // Keeping the tail of the text keeps the newest entries.
                return text.Length <= 24000 ? text : text[^24000..];
            }
        }
        catch (Exception exception) { return "設定ウィンドウのログを読み取れません: " + exception.GetType().Name; }
    }
}
