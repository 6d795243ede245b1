using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// One running copy per settings folder: the first launch holds a named mutex for the life of the
/// process; a later launch is refused and brings the running copy's window to the front.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>What a refused launch did to the running copy.</summary>
    public enum Activation { None, Activated, WindowNotFound, Failed }

    private Mutex? mutex;

    private SingleInstanceGuard(Mutex mutex) => this.mutex = mutex;

    public static bool TryAcquireOrActivateExisting(out SingleInstanceGuard? guard, out Activation activation)
    {
        if (TryAcquire(AppSetting.CurrentSettingDir, out guard))
        {
            activation = Activation.None;
            return true;
        }
        activation = ActivateExisting();
        return false;
    }

    /// <summary>Takes the slot of the settings folder; false while another holder keeps it.</summary>
    internal static bool TryAcquire(string settingDir, out SingleInstanceGuard? guard)
    {
        var m = new Mutex(false, MutexName(settingDir));
        bool owned;
        try { owned = m.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; } // the previous holder ended without releasing
        if (!owned)
        {
            m.Dispose();
            guard = null;
            return false;
        }
        guard = new SingleInstanceGuard(m);
        return true;
    }

    /// <summary>Like the OAuth pipe name: derived from the lower-cased settings folder.</summary>
    internal static string MutexName(string settingDir)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(settingDir.ToLowerInvariant()));
        return "LansaNor.SingleInstance." + Convert.ToHexString(hash, 0, 8);
    }

    private static Activation ActivateExisting()
    {
        try
        {
            var self = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(self.ProcessName))
            {
                using (p)
                {
                    if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, SW_RESTORE);
                    return SetForegroundWindow(p.MainWindowHandle) ? Activation.Activated : Activation.Failed;
                }
            }
            return Activation.WindowNotFound;
        }
        catch (Exception ex)
        {
            AppLog.Warn("SingleInstance", "activating the running copy failed", ex);
            return Activation.Failed;
        }
    }

    public void Dispose()
    {
        var m = Interlocked.Exchange(ref mutex, null);
        if (m == null) return;
        try { m.ReleaseMutex(); }
        catch (ApplicationException) { } // released from another thread than the holder: closing still frees it
        m.Dispose();
    }

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
}
