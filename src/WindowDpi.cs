using System;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace PribeZa;

// DPI scaling and on-screen placement for app windows.
internal static class WindowDpi
{
    private static string ReadProcessAwareness()
    {
        try
        {
            // A nonzero HRESULT or a missing export gives the empty string.
            if (GetProcessDpiAwareness(IntPtr.Zero, out var awareness) != 0) return "";
            return awareness switch
            {
                0 => "unaware",
                1 => "system",
                2 => "perMonitor",
                _ => awareness.ToString()
            };
        }
        catch (Exception) { return ""; }
    }

    [System.Runtime.InteropServices.DllImport("shcore.dll")]
    private static extern int GetProcessDpiAwareness(nint hProcess, out int awareness);

    internal static void EnsureVisible(AppWindow window)
    {
        // On a Maximized window WorkArea is the work area minus the
        // resize borders, so clamping reports a false out-of-bounds
        // against the real edge; a maximized window is left alone.
        if (window.Presenter is OverlappedPresenter
            { State: OverlappedPresenterState.Maximized })
            return;
        var pos = window.Position;
        var size = window.Size;
        var display = DisplayArea.GetFromRect(
            new RectInt32(pos.X, pos.Y, size.Width, size.Height),
            DisplayAreaFallback.Nearest)
            ?? throw new InvalidOperationException("No display work area is available.");
        var work = display.WorkArea;
        var target = WindowPlacementBounds.Clamp(
            pos.X, pos.Y, size.Width, size.Height, work.X, work.Y, work.Width, work.Height);
        // Logged every time, even when nothing moves.
        SettingsWindowDiagnostics.Record("placement",
            $"window=" + $"{pos.X},{pos.Y},{size.Width},{size.Height}; " +
            $"work=" + $"{work.X},{work.Y},{work.Width},{work.Height}; target={target}");
        // Moved only when the clamp changed something, which avoids a needless move and resize.
        if (target != (pos.X, pos.Y, size.Width, size.Height))
            window.MoveAndResize(new RectInt32(target.X, target.Y, target.Width, target.Height));
    }

    internal static double ScaleFor(nint hwnd)
    {
        try
        {
            var dpi = NativeMethods.GetDpiForWindow(hwnd);
            // A lower reading is treated as unreadable and falls back to 1.
            if (dpi >= 48) return dpi / 96d;
        }
        catch (Exception) { }
        return 1d;
    }

    internal static double ScaleFor(AppWindow appWindow) =>
        ScaleFor(Microsoft.UI.Win32Interop.GetWindowFromWindowId(appWindow.Id));

    /// <summary>
    /// Example: 100 DIPs at 1.5 scale becomes 150 physical pixels.
    /// </summary>
    internal static int ToPhysical(nint hwnd, double dip) =>
        (int)Math.Round(dip * ScaleFor(hwnd));

    // AppWindow.Resize takes PHYSICAL pixels, so a size given in DIPs
    // is scaled by the DPI of the window's monitor first.
    internal static void ResizeDips(this AppWindow appWindow, int dipWidth, int dipHeight)
    {
        var scale = ScaleFor(appWindow);
        var w = (int)Math.Round(dipWidth * scale);
        var h = (int)Math.Round(dipHeight * scale);
        // Clamping the request to the work area before Resize keeps a
        // remembered size from overflowing a smaller monitor.
        ClampToWorkArea(appWindow.Id, ref w, ref h);
        appWindow.Resize(new SizeInt32(w, h));
    }

    internal static void ClampToWorkArea(Microsoft.UI.WindowId windowId, ref int w, ref int h)
    {
        try
        {
            var display = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            if (display is null) return;
            // Only when the work area plausibly exceeds the floor: a
            // dead or unreadable handle reports a tiny area, and
            // clamping to that would collapse a window that was fine.
            var maxW = display.WorkArea.Width - 16;
            var maxH = display.WorkArea.Height - 16;
            // A 16 px margin is kept. Example: a 1920 px work area caps width at 1904.
            if (maxW > 320 && w > maxW) w = maxW;
            if (maxH > 320 && h > maxH) h = maxH;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Read once, at the class's first use.
    /// </summary>
    internal static string ProcessAwareness { get; } = ReadProcessAwareness();
}
