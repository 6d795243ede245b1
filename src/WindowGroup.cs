using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// The program's windows as one group around the main window. With the "activation sync" setting
/// (uiSetting.groupWindowActivation) every registered window is owned by the main window, so
/// they come forward and minimize together; CloseAll closes them when the room or program ends.
/// </summary>
internal static class WindowGroup
{
    private const int GWLP_HWNDPARENT = -8;

    private static readonly object sync = new();
    private static readonly Dictionary<nint, Window> members = [];
    private static nint mainHwnd;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    public static void RegisterMain(Window main) => mainHwnd = WindowNative.GetWindowHandle(main);

    public static bool IsMain(nint hwnd) => hwnd != 0 && hwnd == mainHwnd;

    /// <summary>Adds a window to the group until it closes.</summary>
    public static void Register(Window w)
    {
        nint hwnd = WindowNative.GetWindowHandle(w);
        lock (sync) members[hwnd] = w;
        w.Closed += (_, _) => { lock (sync) members.Remove(hwnd); };
        RefreshOwner(hwnd);
    }

    /// <summary>Points the window's owner at the main window, or at none when the setting is off.</summary>
    public static void RefreshOwner(nint hwnd) => SetOwner(hwnd, AppSetting.Instance.uiSetting.groupWindowActivation);

    public static void ApplyToAll(bool enabled)
    {
        foreach (var hwnd in Snapshot().Keys) SetOwner(hwnd, enabled);
    }

    /// <summary>Closes every registered window (not the main one).</summary>
    public static void CloseAll()
    {
        foreach (var w in Snapshot().Values)
        {
            try { w.Close(); }
            catch (Exception ex) { AppLog.Warn("WindowGroup", "close failed", ex); }
        }
    }

    private static Dictionary<nint, Window> Snapshot()
    {
        lock (sync) return new Dictionary<nint, Window>(members);
    }

    private static void SetOwner(nint hwnd, bool grouped)
    {
        if (hwnd == 0 || IsMain(hwnd)) return;
        try { SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, grouped ? mainHwnd : 0); }
        catch (Exception ex) { AppLog.Warn("WindowGroup", "owner change failed", ex); }
    }
}
