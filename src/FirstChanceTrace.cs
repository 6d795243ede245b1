/*
 * Records every first-chance exception to a log file, but only when the process starts with
 * SYNCUESONG_FIRSTCHANCE set to 1. Start truncates the log and subscribes OnFirstChance once. Note
 * and the handler then append lines under one shared lock, and the handler stops writing after
 * MaxEntries records.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;

namespace PribeZa;

/// <summary>
/// Win32 原因コード調査用。<c>SYNCUESONG_FIRSTCHANCE=1</c> で起動したときだけ
/// <see cref="AppDomain.FirstChanceException"/> を全件 <c>firstchance.log</c> に記録する（既定 OFF・無効時はハンドラー非登録で
/// オーバーヘッドゼロ）。記録された例外型・<c>HResult</c>・スタックが「どの呼び出し由来か」の一次証拠になる。
/// </summary>
static class FirstChanceTrace
{
    /// <summary>大量発生で肥大しないよう、1 セッションで書く件数に上限を設ける。</summary>
    const int MaxEntries = 4000;
    static readonly object Gate = new();
    static int written;
    static bool active;
    static string path = "";
    /// <summary>
    /// This flag is per thread so that an exception raised while writing the log, which itself
    /// fires a first-chance event, does not re-enter the handler and loop.
    /// </summary>
    [ThreadStatic] static bool inHandler;

    public static bool TraceDraw;

    static string LogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyncueSong");

    public static void Start()
    {
        if (active) return;
        if (Environment.GetEnvironmentVariable("SYNCUESONG_FIRSTCHANCE") != "1") return;
        try
        {
            Directory.CreateDirectory(LogDir);
            path = Path.Combine(LogDir, "firstchance.log");
            // Overwrites any earlier log, so each session starts with a fresh header line.
            File.WriteAllText(path, $"=== FirstChance {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ==={Environment.NewLine}", System.Text.Encoding.UTF8);
            // active is set before subscribing so that the handler's own check passes from its
            // first call.
            active = true;
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        }
        catch (Exception ex)
        {
            active = false;
            AppLog.Warn("FirstChanceTrace", "firstchance.log を開けませんでした", ex);
        }
    }

    public static void Note(string message)
    {
        if (!active) return;
        try
        {
            using var stanza = UiNoPumpWait.EnterIfSta();   // 調査専用ログの書き込み中もメッセージを汲み上げない
            lock (Gate) File.AppendAllText(path,
                $"{DateTime.Now:HH:mm:ss.fff} [t{Environment.CurrentManagedThreadId}] . {message}{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch { }
    }

    static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        // This check runs without the lock; written is checked again inside the lock because
        // another thread may reach the limit in between.
        if (inHandler || !active || written >= MaxEntries) return;
        inHandler = true;
        try
        {
            var ex = e.Exception;
            var sb = new System.Text.StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
            sb.Append(" [t").Append(Environment.CurrentManagedThreadId).Append("] ");
            sb.Append(ex.GetType().FullName).Append(" (0x").Append(ex.HResult.ToString("X8", CultureInfo.InvariantCulture))
              .Append(") ").AppendLine(ex.Message);
            // Skips the first two frames, beginning with this handler, and includes file and line
            // info where it is available.
            sb.AppendLine(new System.Diagnostics.StackTrace(2, fNeedFileInfo: true).ToString().TrimEnd());
            using var stanza = UiNoPumpWait.EnterIfSta();   // ハンドラー内のファイル出力中もメッセージを汲み上げない
            lock (Gate)
            {
                if (written >= MaxEntries) return;
                written++;
                File.AppendAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch { }
        finally { inHandler = false; }
    }
}
