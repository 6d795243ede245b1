/*
 * Formats log lines as "[category] LEVEL message" and writes them with Trace.WriteLine, appending
 * exception details for warnings and errors. Each write runs inside the scope returned by
 * UiNoPumpWait.EnterIfSta, which is disposed right after the write.
 */
using System.Diagnostics;

namespace PribeZa;

/// <summary>
/// 軽量ログの薄い窓。<c>Trace.WriteLine</c> に <c>[カテゴリ]</c> の接頭辞と重大度を足すだけの、
/// 出力と書式を一元化した記録点。
/// </summary>
static class AppLog
{
    /// <summary>
    /// Info lines carry no level tag, e.g. Info("net", "up") writes "[net] up".
    /// </summary>
    public static void Info(string category, string message) => Write($"[{category}] {message}");

    public static void Warn(string category, string message) => Write($"[{category}] WARN {message}");

    /// <summary>失敗を握りつぶさずに残すための入口。例外の型とメッセージを添える。</summary>
    public static void Warn(string category, string message, Exception ex) =>
        Write($"[{category}] WARN {message}: {Describe(ex)}");

    public static void Warn(string category, Exception ex) => Write($"[{category}] WARN {Describe(ex)}");

    /// <summary>
    /// Uses ex.ToString(), so the stack trace and inner exceptions are included, where Warn uses
    /// the shorter Describe.
    /// </summary>
    public static void Error(string category, string message, Exception ex) =>
        Write($"[{category}] ERROR {message}: {ex}");

    private static void Write(string line)
    {
        using var _ = UiNoPumpWait.EnterIfSta();
        Trace.WriteLine(line);
    }

    /// <summary>外側から内側へ、内側の例外を最大 3 段まで <c> &lt;- </c> で連結する。</summary>
    private static string Describe(Exception ex)
    {
        // E.g. an IOException "a" wrapping X "b" wrapping Y "c" gives "IOException: a <- X: b <-
        // Y: c"; any inner exceptions past three levels are dropped.
        var s = ex.GetType().Name + ": " + ex.Message;
        var i = ex.InnerException;
        for (var depth = 0; i is not null && depth < 3; i = i.InnerException, depth++)
            s += " <- " + i.GetType().Name + ": " + i.Message;
        return s;
    }
}
