/*
 * Shows small always-on-top notification windows stacked at the bottom-right of an owner window,
 * or of a monitor's work area when no owner rectangle is usable. Create builds a toast, adds it to
 * the static Open list, closes surplus older timed toasts, positions it with ShowNear and
 * optionally starts an auto-close timer. Closing goes through CloseToast, and the closed hook
 * OnClosed takes the toast out of Open and calls Reflow. Reflow restacks every live toast upward
 * from the newest one's bottom line. Open is the only state the toasts share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// Each instance is one borderless, non-activating toast; isProgress and isPersistent exempt it
/// from the four-toast limit applied in Create.
/// </summary>
internal sealed class ToastWindow : Window
{
    /// <summary>
    /// These sizes are in device-independent units; ShowNear and Reflow multiply them by dpi/96, so
    /// 380 becomes 570 pixels at 144 dpi.
    /// </summary>
    private const int LogicalWidth = 380;
    private const int LogicalMargin = 16;
    private const int LogicalGap = 8;
    private const double LogicalFontSize = 14;
    private const int ActionButtonMinHeight = 32;
    private const int GwlExStyle = -20;
    private const uint WsExNoActivate = 0x08000000;
    private const uint WsExToolWindow = 0x00000080;
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Ordered oldest to newest: Create appends and OnClosed removes, and Reflow treats the last
    /// entry as the newest toast.
    /// </summary>
    private static readonly List<ToastWindow> Open = new();

    private readonly nint hwnd;
    private readonly AppWindow appWindow;
    private readonly int logicalHeight;
    private readonly TextBlock label;
    internal readonly bool isProgress;
    internal bool isPersistent;
    private DispatcherQueueTimer? timer;
    private bool closing;
    /// <summary>
    /// Bottom edge in physical pixels, set by ShowNear; Reflow uses only the newest live toast's
    /// value as the bottom line of the whole stack.
    /// </summary>
    private int baseBottom;

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeMethods.NativeRect rect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLongW(nint hwnd, int index);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLongW(nint hwnd, int index, int value);

    public static ToastWindow? Create(string message, ToastLevel level, Window? owner, int durationMs,
        bool progress = false, string? actionLabel = null, Action? action = null, bool persistent = false)
    {
        try
        {
            var window = new ToastWindow(message, level, progress, actionLabel, action) { isPersistent = persistent };
            Open.Add(window);
            // Allows at most four toasts that are neither progress nor persistent, closing the
            // oldest such toast on each pass; progress and persistent toasts are never closed
            // here.
            while (Open.Count(x => !x.isProgress && !x.isPersistent) > 4)
                Open.First(x => !x.isProgress && !x.isPersistent).CloseToast();
            window.ShowNear(owner);
            // A zero or negative duration starts no timer, so the toast stays until it is clicked,
            // its action runs or CloseToast is called; otherwise 500 ms becomes 1200 and 60000
            // becomes 20000.
            if (durationMs > 0)
                window.StartTimer(Math.Clamp(durationMs, 1200, 20000));
            return window;
        }
        catch (Exception)
        {
            // Any failure while building or showing returns null, so callers must handle a missing
            // toast.
            return null;
        }
    }

    private ToastWindow(string message, ToastLevel level, bool progress, string? actionLabel = null, Action? action = null)
    {
        Title = "SyncueSong";
        isProgress = progress;

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = LogicalFontSize,
            Foreground = ThemeBrushes.Follow("ToastForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Progress toasts show an indeterminate ring instead of the level glyph; either mark goes
        // in column 0 and the message in column 1.
        FrameworkElement mark;
        if (!progress)
        {
            mark = new TextBlock
            {
                Text = Glyph(level),
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = AccentBrush(level)
            };
        }
        else
        {
            mark = new ProgressRing
            {
                Width = 18,
                Height = 18,
                IsActive = true,
                IsIndeterminate = true
            };
        }

        grid.Children.Add(mark);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        label = text;

        // The button appears only with both a non-empty label and an action; it adds a third
        // auto-width column and gets the label as its accessible name.
        if (!string.IsNullOrEmpty(actionLabel) && action is not null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var button = new Button
            {
                Content = actionLabel,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = ActionButtonMinHeight,
                UseSystemFocusVisuals = true
            };
            AutomationProperties.SetName(button, actionLabel);
            // The toast closes after the action even when the action throws; the exception is only
            // logged.
            button.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception ex) { AppLog.Warn("Toast", "action failed", ex); }
                CloseToast();
            };
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
        }

        var border = new Border
        {
            Child = grid,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = AccentBrush(level),
            Background = ThemeBrushes.Follow("ToastBackgroundBrush"),
            RequestedTheme = AppTheme.ElementTheme
        };
        // A press anywhere on the toast dismisses it.
        border.PointerPressed += (_, _) => CloseToast();
        Content = border;
        // Measured in logical units before sizing the window; with an action button the floor of
        // 58 covers the 32-unit minimum button height plus 24 units of vertical padding and 2 of
        // border.
        logicalHeight = MeasureLogicalHeight(border, message);
        if (grid.ColumnDefinitions.Count > 2) logicalHeight = Math.Max(logicalHeight, 58);

        hwnd = WindowNative.GetWindowHandle(this);
        appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
        appWindow.IsShownInSwitchers = false;
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMinimizable = false;
        presenter.IsMaximizable = false;
        // Fixed size, no title bar or border, and kept above other windows.
        presenter.IsAlwaysOnTop = true;
        presenter.SetBorderAndTitleBar(false, false);
        appWindow.SetPresenter(presenter);

        // WS_EX_NOACTIVATE keeps the toast from taking focus when clicked and WS_EX_TOOLWINDOW
        // keeps it off the taskbar; OR-ing preserves the existing extended styles.
        var currentStyle = GetWindowLongW(hwnd, GwlExStyle);
        SetWindowLongW(hwnd, GwlExStyle, currentStyle | unchecked((int)(WsExNoActivate | WsExToolWindow)));

        AppTheme.Attach(this);
        WindowEventHooks.AddClosed(this, OnClosed);
    }

    private static int MeasureLogicalHeight(FrameworkElement root, string message)
    {
        // The toast text can become two lines, especially with an action button.
        // A fixed guess for a single line leaves the second line outside the
        // native toast surface. Ask WinUI for its actual desired size; keep a
        // conservative local estimate only if measurement is unavailable.
        var measured = 0.0;
        try
        {
            // Measured at the fixed toast width with unbounded height, so wrapped lines add to the
            // desired height.
            root.Measure(new Windows.Foundation.Size(LogicalWidth, double.PositiveInfinity));
            measured = root.DesiredSize.Height;
        }
        catch (Exception)
        {
        }
        // Zero, NaN or infinite measurements fall through to the estimate below.
        if (measured > 0 && double.IsFinite(measured)) return (int)Math.Ceiling(measured);

        // ASCII characters count 7.7 units wide and others 14; a line breaks at a newline or when
        // the running width passes 320, and the height is 24 plus 21 per line. Example: 50 ASCII
        // characters wrap after the 42nd (323.4 > 320), giving 2 lines and 66.
        var line = 0.0;
        var lines = 1;
        foreach (var ch in message)
        {
            if (ch == '\n') { lines++; line = 0; continue; }
            line += ch < 128 ? LogicalFontSize * 0.55 : LogicalFontSize;
            if (line > LogicalWidth - 60) { lines++; line = 0; }
        }
        return (int)Math.Ceiling(24 + lines * 21.0);
    }

    private static string Glyph(ToastLevel level) => level switch
    {
        ToastLevel.Error => "✕",
        ToastLevel.Warning => "！",
        ToastLevel.Success => "✓",
        _ => "ⓘ"
    };

    private static SolidColorBrush AccentBrush(ToastLevel level) => level switch
    {
        ToastLevel.Error => ThemeBrushes.Follow("ToastErrorBrush"),
        ToastLevel.Warning => ThemeBrushes.Follow("ToastWarningBrush"),
        ToastLevel.Success => ThemeBrushes.Follow("ToastSuccessBrush"),
        _ => ThemeBrushes.Follow("ToastInfoBrush")
    };

    private void ShowNear(Window? owner)
    {
        var anchor = AnchorRect(owner);
        var dpi = NativeMethods.GetDpiForWindow(hwnd);
        // A dpi of 0 is treated as 96, giving a scale of 1.
        if (dpi == 0) dpi = 96;
        var scale = dpi / 96.0;
        var width = (int)Math.Ceiling(LogicalWidth * scale);
        var height = (int)Math.Ceiling(logicalHeight * scale);
        appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        // The toast sits 16 logical units in from the anchor's right and bottom. Example at scale
        // 1.5 with anchor bottom 1040: baseBottom is 1016, and a 58-unit toast is 87 pixels high,
        // so its top is 929.
        baseBottom = anchor.Bottom - (int)(LogicalMargin * scale);
        appWindow.Move(new Windows.Graphics.PointInt32(
            anchor.Right - width - (int)(LogicalMargin * scale),
            baseBottom - height));
        // Show(false) displays the window without activating it; Reflow then moves it and older
        // toasts into the stack.
        appWindow.Show(false);
        Reflow();
    }

    /// <summary>
    /// Anchor order: the given owner, then App.MainWindow, then the work area of the monitor
    /// nearest the owner handle, then a fixed 1920 by 1080 rectangle at the origin; a window
    /// rectangle with no width or height is skipped.
    /// </summary>
    private static NativeMethods.NativeRect AnchorRect(Window? owner)
    {
        var ownerHwnd = IntPtr.Zero;
        try
        {
            var target = owner ?? App.MainWindow;
            if (target is not null) ownerHwnd = WindowNative.GetWindowHandle(target);
        }
        catch (Exception) { }

        if (ownerHwnd != IntPtr.Zero && GetWindowRect(ownerHwnd, out var rect)
            && rect.Right > rect.Left && rect.Bottom > rect.Top)
        {
            return rect;
        }

        var monitor = NativeMethods.MonitorFromWindow(ownerHwnd, MonitorDefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfoW(monitor, ref info))
            return info.Work;
        return new NativeMethods.NativeRect { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };
    }

    private static void Reflow()
    {
        var next = 0;
        int? bottom = null;
        // Walk from newest to oldest. The newest sits on its bottom line, and each older toast sits
        // above it by the total height plus gaps of the toasts after it. The position is measured
        // from the newest toast's bottom line, not from the toast's current position.
        for (var i = Open.Count - 1; i >= 0; i--)
        {
            var window = Open[i];
            if (window.closing) continue;
            try
            {
                var pos = window.appWindow.Position;
                var size = window.appWindow.Size;
                var dpi = NativeMethods.GetDpiForWindow(window.hwnd);
                if (dpi == 0) dpi = 96;
                // Set from the first live toast reached, the newest, so older toasts ignore their
                // own baseBottom.
                bottom ??= window.baseBottom;
                // X is kept and only Y changes. Example at 144 dpi with two 87-pixel toasts and a
                // gap of 12: the newest top is bottom-87 and the older top is bottom-186.
                window.appWindow.Move(new Windows.Graphics.PointInt32(pos.X, bottom.Value - next - size.Height));
                next += size.Height + (int)Math.Ceiling(LogicalGap * (dpi / 96.0));
            }
            catch (Exception)
            {
            }
        }
    }

    private void StartTimer(int durationMs)
    {
        // One-shot timer on this window's dispatcher queue; its tick closes the toast.
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(durationMs);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => CloseToast();
        timer.Start();
    }

    internal void SetMessage(string message)
    {
        // Text changes are ignored once closing has begun.
        if (closing) return;
        try { label.Text = message; }
        catch (Exception) { }
    }

    internal void CloseToast()
    {
        // The closing flag makes repeat calls from the timer, a click, the action or trimming in
        // Create do nothing; the timer is stopped and dropped before the window closes.
        if (closing) return;
        closing = true;
        timer?.Stop();
        timer = null;
        try { Close(); }
        catch (Exception) { }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set here as well so closes that bypassed CloseToast also make later CloseToast and
        // SetMessage calls no-ops; Reflow then closes the gap this toast leaves.
        closing = true;
        Open.Remove(this);
        Reflow();
    }
}
