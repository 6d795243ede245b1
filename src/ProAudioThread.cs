using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>
/// Registers the calling thread with MMCSS as a "Pro Audio" task (avrt.dll) so audio threads keep
/// their timing under load. Off Windows, or when the service refuses, the thread runs as it is.
/// Dispose reverts the registration; callers that keep the thread for its life may drop it.
/// </summary>
internal static class ProAudioThread
{
    public readonly struct Registration : IDisposable
    {
        private readonly nint handle;
        public Registration(nint handle) => this.handle = handle;
        public bool Active => handle != 0;

        public void Dispose()
        {
            if (handle == 0) return;
            try { AvRevertMmThreadCharacteristics(handle); } catch { }
        }
    }

    public static Registration Enter(string threadName)
    {
        if (!OperatingSystem.IsWindows()) return default;
        try
        {
            uint taskIndex = 0;
            nint h = AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
            if (h == 0)
            {
                AppLog.Warn("Audio", $"{threadName}: Pro Audio (MMCSS) に登録できませんでした ({Marshal.GetLastWin32Error()})");
                return default;
            }
            return new Registration(h);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return default;
        }
    }

    [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(nint avrtHandle);
}
