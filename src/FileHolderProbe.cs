/*
 * Finds the processes that currently hold given files open, through the Windows Restart Manager.
 * FindHolders opens a session, registers the existing paths, reads the affected processes with
 * RmGetList and always ends the session in finally; a failure at any step yields an empty list.
 * DisplayNames then turns the holders into one deduplicated string for a message.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>
/// Windows の Restart Manager を使い、指定ファイルを開いている別プロセスを
/// 「名前でなく現在開いているもの」で特定する。Restart Manager は登録したファイルを
/// 実際に保持しているセッションを返すので、名前の一覧に頼らず、名前マッチの取りこぼし・誤検出が無い。
/// 取得できない端末では空を返して何もしない。
/// </summary>
static class FileHolderProbe
{
    /// <summary>ファイルを保持している 1 プロセス。<paramref name="AppName"/> はアプリケーション一覧に
    /// 登録されているときだけ入り、登録が無いアプリでは空（呼び側は exe 名にフォールバック）。</summary>
    public readonly record struct Holder(int ProcessId, string? AppName, string ProcessName);

    /// <summary>指定パスの集合を保持しているプロセスを集める。<paramref name="excludeProcessId"/> はこのアプリ
    /// 自身のプロセスで、常に除外する。</summary>
    public static IReadOnlyList<Holder> FindHolders(IEnumerable<string> paths, int excludeProcessId)
    {
        // Empty and nonexistent paths are dropped and paths that differ only in case are merged;
        // with none left, or off Windows, no session is opened.
        var files = paths.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0 || !OperatingSystem.IsWindows()) return Array.Empty<Holder>();
        // Capacity is the session key length plus one for the terminating null that RmStartSession
        // writes.
        var session = new System.Text.StringBuilder(CchRmSessionKey + 1);
        if (RmStartSession(out uint handle, 0, session) != ErrorSuccess) return Array.Empty<Holder>();
        try
        {
            // Registers files only, with no applications or services, so the results cover holders
            // of any of the files.
            if (RmRegisterResources(handle, (uint)files.Length, files, 0, null, 0, null) != ErrorSuccess)
                return Array.Empty<Holder>();
            uint needed = 0, count = 0, reasons = 0;
            RM_PROCESS_INFO[]? buffer = null;
            // Asking with no buffer returns the required count in needed; if nothing holds the
            // files this call succeeds, buffer stays null, and the empty result below follows.
            int rc = RmGetList(handle, out needed, ref count, null, ref reasons);   // 必要数を問い合わせる
            // The required count can grow between calls, so the buffer is resized and the call
            // retried up to three times; if it is still too small, rc is not success and nothing
            // is returned.
            for (int tries = 0; rc == ErrorMoreData && tries < 3; tries++)
            {
                count = needed; buffer = new RM_PROCESS_INFO[count];
                rc = RmGetList(handle, out needed, ref count, buffer, ref reasons);
            }
            if (rc != ErrorSuccess || buffer is null || count == 0) return Array.Empty<Holder>();
            var result = new List<Holder>((int)count);
            for (int i = 0; i < count; i++)
            {
                int pid = buffer[i].Process.dwProcessId;
                if (pid == excludeProcessId) continue;
                // A process that exits before the name lookup still appears, with an empty
                // ProcessName.
                result.Add(new Holder(pid, buffer[i].strAppName ?? "", ProcessNameOf(pid)));
            }
            return result;
        }
        catch (Exception) { return Array.Empty<Holder>(); }
        finally { RmEndSession(handle); }
    }

    /// <summary>案内文用に表示名へ整えた文字列（重複除去して「、」で結ぶ）。</summary>
    public static string DisplayNames(IReadOnlyList<Holder> holders)
    {
        // Per holder: trimmed AppName, else ProcessName, else "PID" and the id; e.g. two holders
        // with empty AppName and ProcessName "excel" and "EXCEL" yield just "excel".
        var names = holders.Select(h => string.IsNullOrWhiteSpace(h.AppName) ? (string.IsNullOrEmpty(h.ProcessName) ? "PID " + h.ProcessId : h.ProcessName) : h.AppName!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join("、", names);
    }

    private static string ProcessNameOf(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch { return ""; }
    }

    // ---- Restart Manager の P/Invoke ----

    const int ErrorSuccess = 0;
    const int ErrorMoreData = 234;
    const int CchRmSessionKey = 32;
    const int CchRmMaxAppName = 255;
    const int CchRmMaxSvcName = 63;

    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// Fixed-size inline Unicode strings match the native record's layout, so RmGetList can fill
    /// the array in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, System.Text.StringBuilder strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles,
        string[]? rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications,
        uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps,
        ref uint lpdwRebootReasons);
}
