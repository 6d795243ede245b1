using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace PribeZa;



/// <summary>
/// Per-window "pin to topmost" plus the persisted setting.
/// Every attached window gets:
///   - an item on its system menu, answered through a window subclass,
///   - IsAlwaysOnTop on its presenter, reapplied on toggle.
/// The native calls use raw P/Invoke.
/// </summary>
internal static class WindowPin
{
    private const uint SC_PIN = 0x1F10;
    private const uint WM_SYSCOMMAND = 0x0112;
    private const uint MF_STRING = 0x00000000;
    private const uint MF_SEPARATOR = 0x00000800;
    private const uint MF_BYCOMMAND = 0x00000000;
    private const uint MF_UNCHECKED = 0x00000000;
    private const uint MF_CHECKED = 0x00000008;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNA = 8;

    private static readonly nuint SubclassId = unchecked((nuint)0x50494E);

    [DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint hwnd, bool revert);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern uint CheckMenuItem(nint menu, uint id, uint check);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    private static NativeMethods.SubclassProc? callback;
    private static readonly Dictionary<nint, Window> windows = [];
    private static readonly HashSet<nint> pinned = []; // for WM_SYSCOMMAND handler lookups

    /// <summary>The class name, the key for the persisted list. Two windows
    /// of one type share the entry; a window that implements IPerWindowPin
    /// is not persisted.</summary>
    internal static string KeyOf(Window w) => w.GetType().Name;

    internal static bool IsPinned(nint hwnd) => pinned.Contains(hwnd);

    internal static bool IsPinned(Window w)
    {
        // Any failure to get the handle reads as not pinned.
        try { return pinned.Contains(WindowNative.GetWindowHandle(w)); }
        catch { return false; }
    }

    /// <summary>(window, value) whenever a window's pin state flips, after every
    /// side effect is applied.</summary>
    internal static event Action<Window, bool>? Changed;

    private static bool IsExcluded(Window w) =>
        w is LSSS_Ruler || w is ITitleBarPinProvider;

    /// <summary>The attached windows.</summary>
    internal static IReadOnlyDictionary<nint, Window> Windows => windows;

    internal static void Attach(Window w)
    {
        if (IsExcluded(w)) return;
        IntPtr hwnd;
        try { hwnd = WindowNative.GetWindowHandle(w); }
        catch (Exception) { return; }
        // One attach per handle; a second call would add another menu item and subclass.
        if (hwnd == IntPtr.Zero || windows.ContainsKey(hwnd)) return;

        windows[hwnd] = w;
        // Clears every per-handle entry on close, so a later window reusing the handle value
        // starts clean.
        WindowEventHooks.AddClosed(w, () => Detach(hwnd));
        AddSystemMenuItem(hwnd);
        // No entry means never set; a set one carries whatever was last left.
        if (w is not IPerWindowPin &&
            AppSetting.Instance.uiSetting.pinnedWindows.Contains(KeyOf(w)))
            Apply(w, hwnd, true, save: false);
    }

    private static void Detach(nint hwnd)
    {
        windows.Remove(hwnd);
        pinned.Remove(hwnd);
        switchersBeforePin.Remove(hwnd);
        if (callback is not null)
            try { NativeMethods.RemoveWindowSubclass(hwnd, callback, SubclassId); }
            catch { } // runs during teardown; nothing to recover
    }

    /// <summary>Set an attached window's pin. Applies at once and saves it.
    /// refresh nudges the window to take the new topmost state:
    /// Switchers toggles switcher visibility off and on again;
    /// Reshow hides and reshows a visible window.</summary>
    internal static void SetPinned(Window w, bool value,
        Refresh? refresh = null)
    {
        nint hwnd = WindowNative.GetWindowHandle(w);
        if (!windows.ContainsKey(hwnd)) return;
        Apply(w, hwnd, value, save: true,
            refresh ?? DefaultRefresh);
    }

    internal static Refresh DefaultRefresh = Refresh.Switchers;

    internal enum Refresh { None, Switchers, Reshow }

    // taskbar/alt-tab visibility before a non-main window was pinned
    private static readonly Dictionary<nint, bool> switchersBeforePin = [];

    private static void Apply(Window w, nint hwnd, bool value, bool save,
        Refresh refresh = Refresh.None)
    {
        var mainWin = WindowGroup.IsMain(hwnd);
        // Updated before the side effects, so IsPinned already reports the new state while they
        // run.
        if (value) pinned.Add(hwnd); else pinned.Remove(hwnd);
        try
        {
            if (w.AppWindow.Presenter is OverlappedPresenter p)
                p.IsAlwaysOnTop = value;
        }
        catch (Exception) { }
        if (!mainWin)
        {
            // the group ownership must point at the main window
            WindowGroup.RefreshOwner(hwnd);
            try
            {
                var aw = w.AppWindow;
                if (value)
                {
                    // Remember the original switcher visibility; it goes
                    // back on unpin.
                    if (!switchersBeforePin.ContainsKey(hwnd))
                        switchersBeforePin[hwnd] = aw.IsShownInSwitchers;
                    aw.IsShownInSwitchers = true;
                }
                else if (switchersBeforePin.Remove(hwnd, out var before))
                    aw.IsShownInSwitchers = before;
                // Skipped when the window is hidden from switchers, since the off/on toggle would
                // leave it shown.
                if (refresh == Refresh.Switchers && aw.IsShownInSwitchers)
                {
                    aw.IsShownInSwitchers = false;
                    aw.IsShownInSwitchers = true;
                }
                else if (refresh == Refresh.Reshow && IsWindowVisible(hwnd))
                {
                    ShowWindow(hwnd, SW_HIDE);
                    // SW_SHOWNA reshows without activating, so the refresh does not steal focus.
                    ShowWindow(hwnd, SW_SHOWNA);
                }
            }
            catch (Exception) { }
        }
        try { CheckMenuItem(GetSystemMenu(hwnd, false), SC_PIN,
                  MF_BYCOMMAND | (value ? MF_CHECKED : MF_UNCHECKED)); }
        catch (Exception) { }
        try { Changed?.Invoke(w, value); }
        catch (Exception) { }

        // Attach restores with save false, so reapplying a stored pin never rewrites settings.
        if (save && w is not IPerWindowPin)
        {
            try
            {
                var list = AppSetting.Instance.uiSetting.pinnedWindows;
                string key = KeyOf(w);
                // Remove then add keeps at most one entry per key. Windows of one type share it,
                // so unpinning one drops it for all.
                list.Remove(key);
                if (value) list.Add(key);
                AppSetting.Instance.Save();
            }
            catch (Exception) { }
        }
    }

    private static void AddSystemMenuItem(nint hwnd)
    {
        try
        {
            var menu = GetSystemMenu(hwnd, false);
            if (menu == IntPtr.Zero) return;
            // Separator first, then the item, each appended at most once per handle because Attach
            // skips known handles.
            AppendMenuW(menu, MF_SEPARATOR, UIntPtr.Zero, null);
            AppendMenuW(menu, MF_STRING, unchecked((nuint)SC_PIN), "最前面に固定 (ピン留め)");
            // Held in a static field so the delegate stays alive while native code keeps its
            // pointer, and so Detach can remove the subclass with the same procedure it was set
            // with.
            if (callback is null) callback = OnMessage;
            NativeMethods.SetWindowSubclass(hwnd, callback, SubclassId, UIntPtr.Zero);
        }
        catch (Exception) { }
    }

    // Chains; the pin command is answered here, everything else goes
    // to the default subclass procedure.
    private static IntPtr OnMessage(nint hwnd, uint message, nuint wParam,
                                    nint lParam, nuint id, nuint referenceData)
    {
        // The system uses the low four bits of wParam, so they are masked off before comparing;
        // SC_PIN keeps those bits zero so it still matches. Returning zero marks the command
        // handled, so the default procedure never sees it.
        if (message == WM_SYSCOMMAND && ((uint)wParam & 0xFFF0) == SC_PIN)
        {
            if (windows.TryGetValue(hwnd, out var w))
                try { SetPinned(w, !IsPinned(hwnd)); }
                catch (Exception) { }
            return IntPtr.Zero;
        }
        return NativeMethods.DefSubclassProc(hwnd, message, wParam, lParam);
    }
}
