using System.Runtime.InteropServices;

namespace PribeZa.Mcp;

// The one Win32 call McpTools.World.cs makes.
internal static class PInvoke
{
    internal const uint WM_CLOSE = 0x0010;

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostMessage(HWND hWnd, uint msg, nint wParam, nint lParam);
}

/// <summary>A window handle, as CsWin32 wraps it.</summary>
internal readonly record struct HWND(nint Value);

/// <summary>The native handle of a WinUI window (zero when it has none yet).</summary>
internal static class WindowFocusGuard
{
    public static HWND HwndFromWindow(Microsoft.UI.Xaml.Window window) => new(WinRT.Interop.WindowNative.GetWindowHandle(window));
}
