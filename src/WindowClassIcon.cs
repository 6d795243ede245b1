using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace PribeZa;

// Sets the main window's class icon from the .ico files in the
// Resource folder, and can show the sub icon for a short hold before
// the main icon is restored.
internal static class WindowClassIcon
{
    private const int GCLP_HICON = -14;
    // How long the sub icon stays before the main icon returns.
    private static readonly TimeSpan SubHold = TimeSpan.FromSeconds(4);
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x0010;
    private const int IconSize = 64;

    private static nint mainHwnd;
    private static nint mainIcon;
    private static nint subIcon;
    private static DispatcherQueueTimer? restoreTimer;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern nint SetClassLongPtrW(nint hwnd, int index, nint value);

    internal static void InitMain(nint hwnd)
    {
        mainHwnd = hwnd;
        // A missing or unloadable file leaves that icon zero.
        mainIcon = Load("SyncueSongIcon.ico");
        subIcon = Load("SyncueSongIconSub.ico");
        Set(hwnd, mainIcon);
    }

    internal static void HoldSubFor(nint hwnd)
    {
        // Both icons are needed, because the hold only ends by going back to the main one.
        if (subIcon == IntPtr.Zero || mainIcon == IntPtr.Zero) return;
        Set(hwnd, subIcon);
        try
        {
            if (restoreTimer is null)
            {
                // The timer lives on the first caller's dispatcher thread and its Tick always
                // restores mainHwnd, not the hwnd passed in.
                restoreTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
                restoreTimer.IsRepeating = false;
                restoreTimer.Interval = SubHold;
                restoreTimer.Tick += (_, _) => Set(mainHwnd, mainIcon);
            }
            // A new hold restarts the countdown.
            restoreTimer.Stop();
            restoreTimer.Start();
        }
        catch (Exception)
        {
            // No timer on this thread: go straight back to the main icon.
            Set(hwnd, mainIcon);
        }
    }

    private static nint Load(string file)
    {
        try
        {
            // Files are looked up under Resource next to the app's base directory.
            var path = Path.Combine(AppContext.BaseDirectory, "Resource", file);
            return File.Exists(path)
                ? LoadImageW(IntPtr.Zero, path, IMAGE_ICON, IconSize, IconSize, LR_LOADFROMFILE)
                : IntPtr.Zero;
        }
        catch (Exception) { return IntPtr.Zero; }
    }

    private static void Set(nint hwnd, nint icon)
    {
        // A zero handle or icon means nothing is set, so a failed load changes nothing.
        if (hwnd == IntPtr.Zero || icon == IntPtr.Zero) return;
        try
        {
            SetClassLongPtrW(hwnd, GCLP_HICON, icon);
        }
        catch (Exception) { }
    }
}
