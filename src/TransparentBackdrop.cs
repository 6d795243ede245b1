/*
 * Connecting applies three steps in order: a transparent brush as the system backdrop, blur-behind
 * and the erase hook; disconnecting clears the backdrop and reverses the blur and the hook. One
 * Compositor, and the dispatcher queue controller it may need, are shared by all instances through
 * static fields, while each instance owns its brush, window handle and subclass state. Failures on
 * either path are logged rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Composition;

namespace PribeZa;

/// <summary>
/// Renders a window with no backdrop at all: a transparent composition brush,
/// DWM blur-behind limited to an off-screen region, and a WM_ERASEBKGND hook
/// that paints the client area black.
/// </summary>
internal sealed class TransparentBackdrop : SystemBackdrop
{
    private static readonly nuint SubclassId = unchecked((nuint)0x544B); // "TK"

    private static Compositor? compositor;
    private static nint dispatcherQueueController;
    private CompositionColorBrush? brush;
    private readonly nint hwnd;

    private const uint WM_ERASEBKGND = 0x0014;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the subclass is
    /// installed.
    /// </summary>
    private NativeMethods.SubclassProc? eraseCallback;
    /// <summary>
    /// True while the subclass is installed; a failed removal leaves it true.
    /// </summary>
    private bool eraseHooked;
    private const int BLACK_BRUSH = 4;
    private const uint RDW_INVALIDATE = 0x0001;
    private const uint RDW_ERASE = 0x0004;
    private const uint RDW_FRAME = 0x0400;
    private const uint DWM_BB_ENABLE = 0x0001;
    private const uint DWM_BB_BLURREGION = 0x0002;

    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out NativeMethods.NativeRect rect);
    [DllImport("user32.dll")] private static extern int FillRect(nint hdc, ref NativeMethods.NativeRect rect, nint brush);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
    [DllImport("user32.dll")] private static extern bool RedrawWindow(nint hwnd, nint update, nint region, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(nint hwnd, ref DwmBlurBehind blurBehind);
    [DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);

    private struct DispatcherQueueOptions
    {
        public int dwSize;
        public int threadType;
        public int apartmentType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DwmBlurBehind
    {
        public uint dwFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fEnable;
        public nint hRgnBlur;
        [MarshalAs(UnmanagedType.Bool)] public bool fTransitionOnMaximized;
    }

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint dispatcherQueueController);

    public TransparentBackdrop(nint hwnd)
    {
        // With a zero handle, blur-behind and the erase hook do nothing and only the brush is
        // applied.
        this.hwnd = hwnd;
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot)
    {
        // Intentionally empty.
    }

    protected override void OnTargetConnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget, XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        try
        {
            // The brush is created once per instance and reused when the target reconnects.
            brush ??= EnsureCompositor().CreateColorBrush(Colors.Transparent);
            connectedTarget.SystemBackdrop = brush;
            EnableBlurBehind(true);
            HookErase(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Lyrics", "背景を透かせませんでした", ex);
        }
    }

    protected override void OnTargetDisconnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);

        // The backdrop is cleared before the try, so it is released even if the native undo steps
        // fail.
        disconnectedTarget.SystemBackdrop = null;
        try { EnableBlurBehind(false); HookErase(false); }
        catch (Exception ex) { AppLog.Warn("Lyrics", "窓の地を元に戻せませんでした", ex); }
    }

    private void HookErase(bool on)
    {
        // A call asking for the current state returns early, so the subclass is installed and
        // removed once per connect and disconnect.
        if (hwnd == IntPtr.Zero || on == eraseHooked) return;
        eraseCallback ??= OnMessage;
        eraseHooked = on
            ? NativeMethods.SetWindowSubclass(hwnd, eraseCallback, SubclassId, UIntPtr.Zero)
            : !NativeMethods.RemoveWindowSubclass(hwnd, eraseCallback, SubclassId);
        // Repaint once so the change shows now.
        RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_FRAME);
    }

    /// <summary>
    /// For WM_ERASEBKGND the wParam is the device context; filling the whole client rectangle and
    /// returning 1 tells Windows the background is erased. Other messages, or an erase with no
    /// device context or client rectangle, go to DefSubclassProc.
    /// </summary>
    private static nint OnMessage(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint referenceData)
    {
        if (message == WM_ERASEBKGND && wParam != UIntPtr.Zero
            && GetClientRect(hwnd, out var rect))
        {
            FillRect((nint)wParam.ToUInt64(), ref rect, GetStockObject(BLACK_BRUSH));
            return 1;
        }
        return NativeMethods.DefSubclassProc(hwnd, message, wParam, lParam);
    }

    private void EnableBlurBehind(bool on)
    {
        if (hwnd == IntPtr.Zero) return;
        // The one-pixel region from (-2,-2) to (-1,-1) lies outside the client area, so
        // blur-behind is enabled while blurring nothing visible; disabling passes only
        // DWM_BB_ENABLE with fEnable false.
        IntPtr region = on ? CreateRectRgn(-2, -2, -1, -1) : IntPtr.Zero;
        try
        {
            var value = new DwmBlurBehind { dwFlags = on ? DWM_BB_ENABLE | DWM_BB_BLURREGION : DWM_BB_ENABLE, fEnable = on, hRgnBlur = region };
            var result = DwmEnableBlurBehindWindow(hwnd, ref value);
            // A failing HRESULT becomes an exception that the connect or disconnect handler logs.
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }
        finally { if (region != IntPtr.Zero) DeleteObject(region); }
    }

    /// <summary>
    /// A Windows.UI.Composition Compositor needs a DispatcherQueue on the creating thread; one is
    /// created for the current thread as STA only when the thread has none and no controller was
    /// created before. The Compositor is then cached for every later instance.
    /// </summary>
    private static Compositor EnsureCompositor()
    {
        if (compositor is not null) return compositor;

        if (Windows.System.DispatcherQueue.GetForCurrentThread() is null && dispatcherQueueController == IntPtr.Zero)
        {
            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                threadType = 2, // DQTYPE_THREAD_CURRENT
                apartmentType = 2 // DQTAT_COM_STA
            };
            var result = CreateDispatcherQueueController(options, out dispatcherQueueController);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }
        compositor = new Compositor();
        return compositor;
    }
}
