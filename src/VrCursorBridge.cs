using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>
/// VR (XSOverlay) cursor re-injection: XSOverlay's laser moves the system cursor, and this
/// program's windows see the pointer move (PointerJumpProbe forwards it). While the bridge is on
/// (settings, UI tab) and XSOverlay runs, a pointer position over this program's own foreground
/// window is set back as the system cursor, so the window keeps its hover and clicks land where
/// the laser points. Each decision is counted for the MCP diagnostics.
/// </summary>
internal static class VrCursorBridge
{
    private const long JustInjectedMs = 30;
    private const long GraceMs = 200;
    private const int RecentMax = 32;

    private static readonly object gate = new();
    private static readonly Dictionary<string, long> counts = new(StringComparer.Ordinal);
    private static readonly Queue<object> recent = new();
    private static readonly Dictionary<nint, (double MinX, double MaxX, double MinY, double MaxY)> reach = new();
    private static long lastInjectMs = long.MinValue / 2;
    private static long xsCheckedMs = long.MinValue / 2;
    private static bool xsRunning;

    public static bool IsActive => AppSetting.Instance.uiSetting.vrCursorBridge && XsOverlayRunning();

    private static bool XsOverlayRunning()
    {
        long now = Environment.TickCount64;
        if (now - Volatile.Read(ref xsCheckedMs) > 5000)
        {
            var found = Process.GetProcessesByName("XSOverlay");
            xsRunning = found.Length > 0;
            foreach (var p in found) p.Dispose();
            Volatile.Write(ref xsCheckedMs, now);
        }
        return xsRunning;
    }

    /// <summary>A pointer move seen by one of this program's windows, in physical screen pixels.</summary>
    public static void OnPointerSeen(double x, double y)
    {
        long now = Environment.TickCount64;
        var point = new NativeMethods.NativePoint { X = (int)Math.Round(x), Y = (int)Math.Round(y) };
        nint under = GetAncestor(WindowFromPoint(point), 2 /* GA_ROOT */);
        nint foreground = GetForegroundWindow();
        string decision;
        lock (gate)
        {
            Count("Seen");
            if (now - lastInjectMs < JustInjectedMs) decision = "JustInjected";
            else if (under == 0 || !IsOwn(under)) decision = "NotOwnWindow";
            else if (foreground != under) decision = "NotForeground";
            else if (now - lastInjectMs < GraceMs) decision = "Grace";
            else decision = "Injected";
            Count(decision);
            if (under != 0 && GetWindowRect(under, out var r) && r.Right > r.Left && r.Bottom > r.Top)
            {
                double fx = (x - r.Left) / (r.Right - r.Left), fy = (y - r.Top) / (r.Bottom - r.Top);
                var had = reach.TryGetValue(under, out var m) ? m : (MinX: fx, MaxX: fx, MinY: fy, MaxY: fy);
                reach[under] = (Math.Min(had.MinX, fx), Math.Max(had.MaxX, fx), Math.Min(had.MinY, fy), Math.Max(had.MaxY, fy));
            }
            recent.Enqueue(new { atMs = now, x, y, decision, under = (long)under, foreground = (long)foreground });
            while (recent.Count > RecentMax) recent.Dequeue();
            if (decision == "Injected") lastInjectMs = now;
        }
        if (decision == "Injected") SetCursorPos(point.X, point.Y);
    }

    /// <summary>The diagnostics for the MCP tool; reset clears them after reading.</summary>
    public static object Snapshot(bool reset)
    {
        lock (gate)
        {
            var result = new
            {
                active = IsActive,
                enabled = AppSetting.Instance.uiSetting.vrCursorBridge,
                xsOverlayRunning = XsOverlayRunning(),
                counts = new Dictionary<string, long>(counts),
                recent = recent.ToArray(),
                windows = reach.Select(kv => new { hwnd = (long)kv.Key, reachX = kv.Value.MaxX - kv.Value.MinX, reachY = kv.Value.MaxY - kv.Value.MinY }).ToArray(),
            };
            if (reset) { counts.Clear(); recent.Clear(); reach.Clear(); }
            return result;
        }
    }

    private static void Count(string name) => counts[name] = counts.GetValueOrDefault(name) + 1;

    private static bool IsOwn(nint hwnd) =>
        GetWindowThreadProcessId(hwnd, out uint pid) != 0 && pid == (uint)Environment.ProcessId;

    [DllImport("user32.dll")] private static extern nint WindowFromPoint(NativeMethods.NativePoint point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeMethods.NativeRect rect);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
}
