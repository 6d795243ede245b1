/*
 * Replaces a window's content with a two-row grid whose top row is a custom title strip (icon,
 * window title and pin button) and whose lower row holds the original content. Attach defers this
 * to the first activation, and Install builds the strip, hands its title area to the system as the
 * drag region and subclasses the native window. Two static maps, one keyed by window handle and
 * one by window, keep the pre-strip content and title element for InnerOf and the WM_SETTEXT
 * handler until Detach clears them on close.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// <para>ウィンドウの内容をタイトルバー帯の下へ移し、[ロゴ] [タイトル] [ピン] の自前描画帯を載せる。</para>
/// <para>ピンボタンはウィンドウ単位のプロバイダ (<see cref="ITitleBarPinProvider"/>) があればそれが作り、
/// なければ既定のピン (<see cref="CreatePinButton"/>) を差す。
/// タイトルテキストは SubClass が WM_SETTEXT を捉えて追随させる。</para>
/// </summary>
internal static class WindowTitleBar
{
    private const double BarHeight = 32;

    private sealed class Bar
    {
        public required Window Window;
        public required UIElement Inner;        // 帯化前のウィンドウ内容
        public required Grid Row;               // [ロゴ1] [タイトル] [ピン]
        public required TextBlock Title;        // Row のタイトル文字列
    }

    private static readonly nuint SubclassId = 0x5442;

    /// <summary>Win32 ハンドル → 帯の情報 (WM_SETTEXT 追随用)。</summary>
    private static readonly Dictionary<nint, Bar> bars = new();

    /// <summary>ウィンドウ → 帯化前の内容ルート。切り離しは <c>Closed</c> で行う。</summary>
    private static readonly Dictionary<Window, UIElement> inners = new();

    private static bool IsExcluded(Window w) => w is LSSS_World or LSSS_Ruler;

    /// <summary>
    /// Callers get the original content whether or not the strip is installed, since after Install
    /// w.Content is the wrapper grid.
    /// </summary>
    internal static UIElement InnerOf(Window w) => inners.TryGetValue(w, out var v) ? v : w.Content;

    /// <summary>最初の <c>Activated</c> の時点で一度だけ帯化する。</summary>
    internal static void Attach(Window w)
    {
        if (w == null || IsExcluded(w)) return;
        TypedEventHandler<object, WindowActivatedEventArgs>? handler = null;
        handler = (_, _) =>
        {
            // The handler removes itself before installing, so later activations do nothing; an
            // exception from Install is swallowed and the window keeps its plain layout.
            WindowEventHooks.RemoveActivated(w, handler!);
            try { Install(w); } catch (Exception) { }
        };
        WindowEventHooks.AddActivated(w, handler);
    }

    private static void Install(Window w)
    {
        if (w.Content is not { } inner) return;
        // Windows whose overlapped presenter has no title bar are left alone, and the handle check
        // stops a second install on the same window.
        if (w.AppWindow.Presenter is OverlappedPresenter { HasTitleBar: false }) return;
        nint hwnd = WindowNative.GetWindowHandle(w);
        if (bars.ContainsKey(hwnd)) return;

        var row = new Grid { Height = BarHeight };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });              // [ロゴ1]
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // タイトル
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });              // ピンボタン

        // [ロゴ1] アプリのタイトルアイコン
        var app = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Resource/images/SyncueSongTitleIconSub.png")),
            Width = 16, Height = 16, Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(app);

        // [タイトル] WM_SETTEXT のたび SubClass が更新する
        var title = new TextBlock
        {
            Text = w.Title ?? "", FontSize = 12, Opacity = 0.85, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The transparent background makes the border hit-testable, and since only this border is
        // passed to SetTitleBar, the title column drags the window while the icon and pin stay
        // outside the drag region.
        var clip = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Child = title,
        };
        Grid.SetColumn(clip, 1);
        row.Children.Add(clip);

        // [ピンボタン] ウィンドウ単位のプロバイダがあればそれを、なければ <see cref="CreatePinButton"/> を使う。
        var pin = (w as ITitleBarPinProvider)?.CreateTitleBarPin(BarHeight) ?? CreatePinButton(w);
        Grid.SetColumn(pin, 2);
        row.Children.Add(pin);

        // 内容は Row の下の行へ移して帯化する (w.Content は新ルートへ差し替え)。
        w.Content = null;
        // Content was cleared just above because an element can have only one parent, so the
        // original content can join this root only after the window releases it.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(row);
        if (inner is Microsoft.UI.Xaml.FrameworkElement innerFe) Grid.SetRow(innerFe, 1);
        root.Children.Add(inner);
        w.Content = root;

        w.ExtendsContentIntoTitleBar = true;
        w.SetTitleBar(clip);
        var win = w.AppWindow.TitleBar;
        win.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        win.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;

        void ApplyInset()
        {
            try
            {
                // RightInset is in physical pixels while Padding is in view units, so it is
                // divided by the scale: an inset of 138 pixels at scale 1.5 becomes 92 units of
                // right padding, keeping the pin clear of the caption buttons.
                double s = row.XamlRoot?.RasterizationScale ?? 1;
                if (s <= 0) s = 1;
                row.Padding = new Thickness(0, 0, w.AppWindow.TitleBar.RightInset / s, 0);
            }
            catch (Exception) { }
        }
        // Rerunning on load and on every size change picks up new scale or inset values; failures
        // are ignored, so layout never throws from here.
        row.Loaded += (_, _) => ApplyInset();
        row.SizeChanged += (_, _) => ApplyInset();

        bars[hwnd] = new Bar { Window = w, Inner = inner, Row = row, Title = title };
        inners[w] = inner;
        WindowEventHooks.AddClosed(w, () => Detach(w, hwnd));

        // The delegate is held in a static field so the garbage collector cannot reclaim it while
        // native code still calls it; one delegate and one id serve every window.
        callback ??= OnMessage;
        NativeMethods.SetWindowSubclass(hwnd, callback, SubclassId, UIntPtr.Zero);
        AppTheme.Reapply(w); // 帯とピンへアプリテーマを適用
    }

    private static void Detach(Window w, nint hwnd)
    {
        // Removing both map entries and the subclass on close stops title tracking and drops the
        // static references to the window.
        bars.Remove(hwnd);
        inners.Remove(w);
        if (callback != null)
        {
            try { NativeMethods.RemoveWindowSubclass(hwnd, callback, SubclassId); } catch { }
        }
    }

    // ------------------------- WndProc サブクラス (タイトル追随) -------------------------

    private static NativeMethods.SubclassProc? callback;

    private static nint OnMessage(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint referenceData)
    {
        const uint WM_SETTEXT = 0x000C;
        // Default processing runs first so the window's own text is set before the strip copies
        // it, and its result is returned unchanged.
        nint rc = NativeMethods.DefSubclassProc(hwnd, message, wParam, lParam);
        if (message == WM_SETTEXT && bars.TryGetValue(hwnd, out var bar))
        {
            // The string behind lParam is valid only during this message, so it is copied now, and
            // only the assignment is queued to the window's UI thread.
            var text = lParam != 0 ? Marshal.PtrToStringUni(lParam) ?? "" : "";
            bar.Window.DispatcherQueue.TryEnqueue(() => bar.Title.Text = text);
        }
        return rc;
    }

    // ------------------------- 固定ボタンの作成 -------------------------

    private const string PinGlyph = "\uE718";    // Pin 未固定 (アウトライン)
    private const string PinnedGlyph = "\uE841";  // Pinned 固定中 (塗りつぶし)

    /// <summary>共通の最前面固定状態 (<see cref="WindowPin"/>) を切り替えるタイトルバーボタンを作る。
    /// グリフは <see cref="WindowPin.Changed"/> に、配色は <see cref="AppTheme.Changed"/> に追随する。</summary>
    internal static Button CreatePinButton(Window w)
    {
        var glyph = new FontIcon { FontFamily = IconGlyphs.FontFamily, FontSize = 14 };
        var button = new Button
        {
            Content = glyph,
            Width = 40, Height = BarHeight, // タイトルバー操作領域の高さいっぱい
            Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Top,
        };
        void SetState(bool pinned)
        {
            glyph.Glyph = pinned ? PinnedGlyph : PinGlyph;
            // When pinned, the icon takes the accent brush if the theme provides one; otherwise
            // the local foreground is cleared so the icon falls back to the inherited theme
            // colour.
            if (pinned && AppTheme.Brush("AccentTextFillColorPrimaryBrush") is Microsoft.UI.Xaml.Media.Brush accent) glyph.Foreground = accent;
            else glyph.ClearValue(IconElement.ForegroundProperty);
            // A window implementing IPerWindowPin can supply its own tooltip, and the same text
            // becomes the accessible name.
            var tip = (w as IPerWindowPin)?.PinToolTip(pinned) ?? (pinned ? "固定を解除" : "最前面に固定 (ピン留め)");
            ToolTipService.SetToolTip(button, tip); AutomationProperties.SetName(button, tip);
        }
        // WindowPin.Changed is raised for all windows, so only events for this window update this
        // button.
        void OnPinChanged(Window changed, bool pinned) { if (ReferenceEquals(changed, w)) SetState(pinned); }
        void OnThemeChanged() => SetState(WindowPin.IsPinned(w));
        button.Click += (_, _) => WindowPin.SetPinned(w, !WindowPin.IsPinned(w));
        WindowPin.Changed += OnPinChanged;
        AppTheme.Changed += OnThemeChanged;
        // Unsubscribing on close stops the static events from holding this button and window alive
        // after the window is gone.
        WindowEventHooks.AddClosed(w, () => { WindowPin.Changed -= OnPinChanged; AppTheme.Changed -= OnThemeChanged; });
        SetState(WindowPin.IsPinned(w));
        return button;
    }
}
