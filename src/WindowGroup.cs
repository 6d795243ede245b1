using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// The program's windows as one group: the main window and every window registered here. With
/// "group window activation" on, each registered window is owned by the main window, so they come
/// to the front, minimize and hide together; off, each stands alone. CloseAll closes them on exit.
/// </summary>
internal static class WindowGroup
{
    private const int GwlpHwndParent = -8;
    private static readonly List<(Window Window, nint Hwnd)> windows = [];
    private static nint mainHwnd;

    public static void RegisterMain(Window main) => mainHwnd = WindowNative.GetWindowHandle(main);

    public static bool IsMain(nint hwnd) => hwnd != 0 && hwnd == mainHwnd;

    /// <summary>Adds a window to the group until it closes.</summary>
    public static void Register(Window window)
    {
        nint hwnd = WindowNative.GetWindowHandle(window);
        windows.Add((window, hwnd));
        WindowEventHooks.AddClosed(window, () => windows.RemoveAll(x => x.Hwnd == hwnd));
        RefreshOwner(hwnd);
    }

    /// <summary>Sets the window's owner to the main window when grouping is on, else clears it.</summary>
    public static void RefreshOwner(nint hwnd)
    {
        if (hwnd == 0 || IsMain(hwnd)) return;
        SetWindowLongPtr(hwnd, GwlpHwndParent, Grouped ? mainHwnd : 0);
    }

    public static void ApplyToAll(bool enabled)
    {
        foreach (var (_, hwnd) in windows.ToArray())
            if (!IsMain(hwnd)) SetWindowLongPtr(hwnd, GwlpHwndParent, enabled ? mainHwnd : 0);
    }

    public static void CloseAll()
    {
        foreach (var (window, _) in windows.ToArray())
        {
            try { window.Close(); }
            catch (Exception) { }
        }
        windows.Clear();
    }

    private static bool Grouped => AppSetting.Instance.uiSetting.groupWindowActivation && mainHwnd != 0;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
}
