/*
 * Shows a borderless, always-on-top, fixed-size window holding a vertical list of menu buttons,
 * headers and separators built from MenuAction items. Choosing a submenu item replaces the list in
 * place and adds a back button. Each rebuild also recomputes an estimated height in logical units,
 * which ResizeAndMove scales by the window DPI and fits inside the monitor work area. Clicking a
 * leaf item closes the window first and then runs the action, queued on the dispatcher when
 * possible, with any exception caught and reported. The window closes itself when it loses focus,
 * but only after it has been activated once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// 3D 空間右クリックの独立コンテキストメニュー。アプリウィンドウの範囲を超えて表示できる。
/// </summary>
internal sealed class WorldContextMenuWindow : Window
{
    /// <summary>
    /// Passed to MonitorFromPoint so that a point lying outside every monitor still resolves to the
    /// nearest one.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;
    /// <summary>
    /// These sizes are in device-independent units, which ResizeAndMove multiplies by DPI/96. The
    /// button and header heights are also set as the controls' Height, so the height estimate
    /// matches the real layout.
    /// </summary>
    private const int LogicalWidth = 310;
    private const int LogicalButtonHeight = 34;
    private const int LogicalHeaderHeight = 28;

    private readonly AppWindow appWindow;
    private readonly IntPtr hwnd;
    private readonly StackPanel panel;
    private readonly IReadOnlyList<MenuAction> rootActions;
    /// <summary>
    /// Rebuilt from 10 by RenderActions: each button adds 36, each header 30 and each separator 11.
    /// For example, two buttons with a separator between them give 10+36+11+36 = 93, which becomes
    /// ceil(93*1.5) = 140 px at 144 DPI.
    /// </summary>
    private int logicalHeight;
    /// <summary>
    /// The position from the last ShowAt call, reused when a submenu swap changes the height. (0,0)
    /// means the menu has not been shown yet.
    /// </summary>
    private int lastScreenX;
    private int lastScreenY;
    /// <summary>
    /// Deactivation before the first activation is ignored, so the menu is not closed while it is
    /// still appearing.
    /// </summary>
    private bool activatedOnce;
    /// <summary>
    /// Makes CloseMenu act only once, even when both a click and the focus-loss handler call it.
    /// </summary>
    private bool closing;
    /// <summary>
    /// The action that was last sent HoverChanged(true) and has not yet been sent false.
    /// </summary>
    private MenuAction? hoveredAction;

    public WorldContextMenuWindow(IReadOnlyList<MenuAction> actions)
    {
        panel = new StackPanel { Spacing = 2 };
        rootActions = actions;
        // Rendering before ShowAt means logicalHeight is already filled in when the first size is
        // computed.
        RenderActions(actions, showBack: false);

        var border = new Border
        {
            Padding = new Thickness(4),
            CornerRadius = UiStyles.OverlayCorner,
            Style = ThemeBrushes.Style("PopupSurfaceBorderStyle")
        };
        border.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel
        };
        Content = border;

        // The AppWindow taken from the native handle is used to hide the menu from window
        // switchers. It also gets a presenter with no border, no title bar and no resize, and the
        // presenter keeps the menu above other windows.
        hwnd = WindowNative.GetWindowHandle(this);
        appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
        appWindow.IsShownInSwitchers = false;
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMinimizable = false;
        presenter.IsMaximizable = false;
        presenter.IsAlwaysOnTop = true;
        presenter.SetBorderAndTitleBar(false, false);
        appWindow.SetPresenter(presenter);
        AppTheme.Attach(this);
        WindowEventHooks.AddActivated(this, OnActivated);
    }

    private void RenderActions(IReadOnlyList<MenuAction> actions, bool showBack)
    {
        // Clearing the hover first makes sure an action from the list being replaced still
        // receives its HoverChanged(false).
        ClearHoveredAction();
        panel.Children.Clear();
        logicalHeight = 10;
        if (showBack)
        {
            // Back always returns to rootActions, not to the parent list, so from deeper nesting
            // it jumps straight to the top.
            var back = CreateButton("‹  戻る");
            back.Click += (_, _) =>
            {
                RenderActions(rootActions, showBack: false);
                ResizeAtLastPosition();
            };
            panel.Children.Add(back);
            logicalHeight += LogicalButtonHeight + 2;
            AddSeparator();
        }

        foreach (var action in actions)
        {
            // A separator can also come before a header, which then gets a second separator after
            // it.
            if (action.IsSeparatorBefore) AddSeparator();
            if (action.IsHeader)
            {
                panel.Children.Add(CreateHeader(action));
                logicalHeight += LogicalHeaderHeight + 2;
                AddSeparator();
                continue;
            }
            // A Children list that is null or empty makes the item a plain leaf.
            var submenu = action.Children is { Count: > 0 };
            var button = CreateButton(action.CheckMark + (submenu ? action.Text + "　›" : action.Text),
                action.IsEnabled, action.ThumbnailPath, action.Glyph);
            // Pointer handlers are attached only for actions that want hover callbacks.
            if (action.HoverChanged is not null)
            {
                button.PointerEntered += (_, _) => SetHoveredAction(action);
                button.PointerExited += (_, _) => ClearHoveredAction(action);
            }
            button.Click += (_, _) =>
            {
                // A submenu swaps the list in place and resizes at the stored position, keeping
                // the window open.
                if (submenu)
                {
                    RenderActions(action.Children!, showBack: true);
                    ResizeAtLastPosition();
                    return;
                }
                // Invoke and DispatcherQueue are read before CloseMenu so they are taken while the
                // window is still open. The action then runs after the menu is gone.
                var invoke = action.Invoke;
                var queue = DispatcherQueue;
                CloseMenu();
                if (invoke is null) return;
                FirstChanceTrace.Note($"menu: queue 「{action.Text}」");
                // Enqueuing delays the action until this click handler returns. If there is no
                // queue or TryEnqueue fails, the action runs synchronously.
                if (queue is null || !queue.TryEnqueue(() => RunMenuAction(action.Text, invoke)))
                    RunMenuAction(action.Text, invoke);
            };
            panel.Children.Add(button);
            logicalHeight += LogicalButtonHeight + 2;
        }
    }

    private void AddSeparator()
    {
        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(4, 4, 4, 4),
            Style = ThemeBrushes.Style("PopupSeparatorBorderStyle")
        });
        // 11 = 1 px line + 4 + 4 vertical margin + 2 panel spacing.
        logicalHeight += 11;
    }

    /// <summary>
    /// Lays out a 26-wide glyph column (◇ by default) and a semibold title that is trimmed with an
    /// ellipsis. It is not clickable.
    /// </summary>
    private static FrameworkElement CreateHeader(MenuAction action)
    {
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(12, 0, 12, 0),
            Height = LogicalHeaderHeight,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(26) },
                new ColumnDefinition()
            },
            Children =
            {
                new TextBlock
                {
                    Text = action.Glyph ?? "◇", FontSize = 16, IsTextScaleFactorEnabled = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        var title = new TextBlock
        {
            Text = action.Text,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        return grid;
    }

    /// <summary>
    /// A tab with no icon gives a label column and a right-hand caption column, so "Copy\tCtrl+C"
    /// shows "Copy" on the left and "Ctrl+C" on the right. With an icon there is no shortcut
    /// column, so the tab becomes a space.
    /// </summary>
    private static Button CreateButton(string text, bool enabled = true, string? thumbnailPath = null, string? glyph = null)
    {
        var tab = text.IndexOf('\t');
        if (tab >= 0 && string.IsNullOrWhiteSpace(thumbnailPath) && string.IsNullOrWhiteSpace(glyph))
        {
            // ラベル列 + ショートカット列。
            var grid = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            var label = new TextBlock
            {
                Text = text[..tab], TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                IsTextScaleFactorEnabled = false
            };
            var shortcut = UiStyles.WithRole(new TextBlock
            {
                Text = text[(tab + 1)..],
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                IsTextScaleFactorEnabled = false
            }, TextRole.Caption);
            Grid.SetColumn(shortcut, 1);
            grid.Children.Add(label);
            grid.Children.Add(shortcut);
            return new Button
            {
                Content = grid,
                IsEnabled = enabled,
                Height = LogicalButtonHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = UiStyles.ControlCorner,
                IsTextScaleFactorEnabled = false
            };
        }
        if (tab >= 0)
            text = text.Replace('\t', ' ');
        object content = text;
        if (!string.IsNullOrWhiteSpace(thumbnailPath) || !string.IsNullOrWhiteSpace(glyph))
        {
            // An image is used only when the thumbnail file exists on disk; otherwise the glyph is
            // shown. The path must be absolute, since new Uri(string) rejects relative paths.
            FrameworkElement icon = !string.IsNullOrWhiteSpace(thumbnailPath) && System.IO.File.Exists(thumbnailPath)
                ? new Image { Width = 24, Height = 24, Stretch = Stretch.Uniform, Source = new BitmapImage(new Uri(thumbnailPath)) }
                : new TextBlock
                {
                    Text = glyph ?? "◇", FontSize = 16, IsTextScaleFactorEnabled = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            var label = new TextBlock
            {
                Text = text, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                IsTextScaleFactorEnabled = false
            };
            Grid.SetColumn(label, 1);
            content = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(26) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                Children = { icon, label }
            };
        }
        return new Button
        {
            Content = content,
            IsEnabled = enabled,
            Height = LogicalButtonHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = UiStyles.ControlCorner,
            IsTextScaleFactorEnabled = false
        };
    }

    /// <summary>
    /// The previous action gets false before the new one gets true, so at most one action is marked
    /// hovered.
    /// </summary>
    private void SetHoveredAction(MenuAction action)
    {
        ClearHoveredAction();
        hoveredAction = action;
        action.HoverChanged?.Invoke(true);
    }

    /// <summary>
    /// Clears only if the action whose pointer left is still the current one. A late PointerExited
    /// from the old button therefore cannot cancel the hover of the newly entered one.
    /// </summary>
    private void ClearHoveredAction(MenuAction action)
    {
        if (hoveredAction is { } current && current.Equals(action))
            ClearHoveredAction();
    }

    private void ClearHoveredAction()
    {
        if (hoveredAction is not { } current)
            return;
        hoveredAction = null;
        current.HoverChanged?.Invoke(false);
    }

    private void ResizeAtLastPosition()
    {
        // Before the first ShowAt there is no position yet, so only the layout changes.
        if (lastScreenX == 0 && lastScreenY == 0) return;
        ResizeAndMove(lastScreenX, lastScreenY);
    }

    private void ResizeAndMove(int screenX, int screenY)
    {
        // A DPI of 0 is treated as 96, which gives a scale of 1.
        var alignedDpi = NativeMethods.GetDpiForWindow(hwnd);
        if (alignedDpi == 0) alignedDpi = 96;
        var scale = alignedDpi / 96.0f;
        var work = GetWorkArea(screenX, screenY);
        var width = (int)Math.Ceiling(LogicalWidth * scale);
        // The height is capped at the work-area height minus 12, but never below 100. The
        // ScrollViewer scrolls whatever does not fit.
        var height = Math.Min((int)Math.Ceiling(logicalHeight * scale), Math.Max(100, work.Bottom - work.Top - 12));
        // Clamping keeps the window inside the work area. Math.Max keeps the range valid when the
        // window is larger than the area. At 150% the width is 465, so with a work area from 0 to
        // 1920 a click at x=1800 gives clamp(1800, 0, 1455) = 1455.
        var x = Math.Clamp(screenX, work.Left, Math.Max(work.Left, work.Right - width));
        var y = Math.Clamp(screenY, work.Top, Math.Max(work.Top, work.Bottom - height));
        appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        appWindow.Move(new Windows.Graphics.PointInt32(x, y));
    }

    /// <summary>
    /// Size and position are set before Activate. Activation then raises OnActivated, which arms
    /// the close-on-deactivate behaviour.
    /// </summary>
    public void ShowAt(int screenX, int screenY)
    {
        lastScreenX = screenX;
        lastScreenY = screenY;
        ResizeAndMove(screenX, screenY);
        Activate();
    }

    /// <summary>
    /// Logs, records telemetry and runs the action. An exception is written to a crash report
    /// instead of going on to the dispatcher or the click handler.
    /// </summary>
    private static void RunMenuAction(string text, Action invoke)
    {
        FirstChanceTrace.Note($"menu: invoke 「{text}」");
        Telemetry.MenuInvoked("world_ctx", text, false);
        try { invoke(); }
        catch (Exception ex) { CrashReport.Write("WorldContextMenuWindow.RunMenuAction", ex, text); }
        FirstChanceTrace.Note($"menu: invoked");
    }

    public void CloseMenu()
    {
        if (closing)
            return;
        closing = true;
        ClearHoveredAction();
        Close();
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Losing focus closes the menu, so clicking anywhere else dismisses it.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            if (activatedOnce)
                CloseMenu();
            return;
        }
        activatedOnce = true;
    }

    /// <summary>
    /// Returns the work area of the monitor nearest the point, which on Windows leaves out areas
    /// such as the taskbar. Size must be filled in for GetMonitorInfoW, and a 1920x1080 rectangle
    /// at the origin is used if the lookup fails.
    /// </summary>
    private static NativeMethods.NativeRect GetWorkArea(int x, int y)
    {
        var monitor = NativeMethods.MonitorFromPoint(new NativeMethods.NativePoint { X = x, Y = y }, MonitorDefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfoW(monitor, ref info))
            return info.Work;
        return new NativeMethods.NativeRect { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };
    }
}
