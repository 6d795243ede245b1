using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// A borderless, always-on-top window owned by the world window (so it moves, hides and closes
/// with it), used for the in-place editors and sliders. A pass-through popup never takes the
/// focus (WS_EX_NOACTIVATE), so the owner keeps the keyboard.
/// </summary>
internal sealed class WorldOwnedPopup : Window
{
    private const int GwlExStyle = -20;
    private const int GwlpHwndParent = -8;
    private const long WsExNoActivate = 0x08000000L;
    private const long WsExToolWindow = 0x00000080L;
    private const int SwShowNoActivate = 4;

    private readonly nint hwnd;
    private readonly AppWindow appWindow;

    public WorldOwnedPopup(nint ownerHwnd, UIElement content, bool passThroughInput)
    {
        Content = content;
        hwnd = WindowNative.GetWindowHandle(this);
        appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
        appWindow.IsShownInSwitchers = false;
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMinimizable = false;
        presenter.IsMaximizable = false;
        presenter.IsAlwaysOnTop = true;
        presenter.SetBorderAndTitleBar(false, false);
        appWindow.SetPresenter(presenter);
        SetWindowLongPtr(hwnd, GwlpHwndParent, ownerHwnd);
        long style = GetWindowLongPtr(hwnd, GwlExStyle) | WsExToolWindow;
        if (passThroughInput) style |= WsExNoActivate;
        SetWindowLongPtr(hwnd, GwlExStyle, (nint)style);
        AppTheme.Attach(this);
    }

    /// <summary>Places the popup in physical screen pixels.</summary>
    public void MoveAndResize(RectInt32 rect) => appWindow.MoveAndResize(rect);

    public void ShowWithoutActivation() => ShowWindow(hwnd, SwShowNoActivate);

    /// <summary>Gives the focus back to the owner window.</summary>
    public static void Activate(nint ownerHwnd) => SetForegroundWindow(ownerHwnd);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern long GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
}
