/*
 * Handles two things for the lyrics window: the right-click menu that seeks the player to a lyric
 * line, and painting the window's background transparency, text color and text outline. A context
 * request finds the clicked line with LineItemFromSource and builds a menu whose entries call
 * PlayFromLine. PlayFromLine re-checks CanPlayFromLine and takes its time from LineTagSeconds
 * before seeking bgmPlayer. ApplyLyricsAppearance reads appSetting.uiSetting and subscribes to
 * AppTheme.Changed at most once, with OnAppearanceThemeChanged repainting on the UI thread.
 * DetachAppearance removes that subscription.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>歌詞の窓。右クリックで時刻の付いた行から再生 ("ここから再生") できる。</summary>
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
public sealed partial class LSSS_Lyrics : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    // その場から再生するときの戻り幅。
    private const double ContextPreRollShortSeconds = 5;
    /// <summary>
    /// Seconds subtracted before the seek for the third menu entry; the label formats it with "0",
    /// so 10 shows as "10".
    /// </summary>
    private const double ContextPreRollLongSeconds = 10;

    // 背景透明度 (バックドロップに重ねる薄膜)。
    private global::Microsoft.UI.Xaml.Media.SolidColorBrush? appearanceBackground;
    /// <summary>
    /// Created lazily from the window handle the first time transparency is above 0%, then reused
    /// so the SystemBackdrop reference check can skip reassignment.
    /// </summary>
    private PribeZa.TransparentBackdrop? transparentBackdrop;
    /// <summary>
    /// Guards the AppTheme.Changed subscription so repeated ApplyLyricsAppearance calls add the
    /// handler only once; DetachAppearance clears it.
    /// </summary>
    private bool appearanceThemeHooked;

    // 文字の縁取りの太さ。
    private const double OutlineMinThickness = 0.5;
    /// <summary>
    /// Upper bound of the thickness clamp: a stored 6 is drawn as 4 and a stored 0.2 as 0.5.
    /// </summary>
    private const double OutlineMaxThickness = 4;
    private const double ColorPickerWidth = 260;
    private bool _displayDelayPanelOpen;
    private bool _closeConfirmed;
    private bool _confirmingDiscard;
    private bool _karaokeSuggestOpen;
    private bool _karaokeWasEditing;
    private DispatcherQueueTimer? karaokeRecountTimer;
    private string? karaokeNote;
    private bool _offsetPanelOpen;
    private bool _linkActionRunning;
    private double _statusSuffixOffset;
    internal const string StagingEffectTip = "この行の演出 (サムネイルの窓から選ぶ。複数の行を選んでから押すとまとめて)";
    internal const string StagingFontTip = "この行の書体 (サムネイルの窓から選ぶ。複数の行を選んでから押すとまとめて)";
    private const double StagingHeldOpacity = 0.5;
    private bool _stagingOpen;
    private const int MaxStagingUndo = 50;
    private bool _stagingUiBuilt;
    private bool _stagingSuppress;
    private global::Microsoft.UI.Xaml.Controls.ComboBox? stagingPatternCombo;
    private global::Microsoft.UI.Xaml.Controls.Button? stagingDuplicateButton;
    private global::Microsoft.UI.Xaml.Controls.Button? stagingRenameButton;
    private global::Microsoft.UI.Xaml.Controls.Button? stagingDeleteButton;
    private global::Microsoft.UI.Xaml.Controls.ComboBox? stagingSongFontCombo;
    private global::Microsoft.UI.Xaml.Controls.ComboBox? stagingPatternFontCombo;
    private global::Microsoft.UI.Xaml.Controls.DropDownButton? stagingPoolButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock? stagingNoteText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock? stagingErrorText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel? stagingOrphanPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock? stagingOrphanText;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? stagingRecordButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock? stagingRecordText;
    private const int StagingWideDips = 900;
    private global::Windows.Graphics.SizeInt32? stagingNarrowSize;
    private int stagingWidenedWidth;
    private global::Microsoft.UI.Windowing.AppWindow? stagingAppWindow;
    private global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Windowing.AppWindow, global::Microsoft.UI.Windowing.AppWindowClosingEventArgs>? stagingClosingHandler;
    private global::Microsoft.UI.Xaml.FrameworkElement? stagingPoolContent;
    private global::PribeZa.WorldMvLyricsThumbnailGrid? stagingPoolGrid;
    private global::PribeZa.LyricsStagingPickerWindow? stagingEffectPicker;
    private global::PribeZa.LyricsStagingPickerWindow? stagingFontPicker;
    private LyricsStagingPickerHost stagingPickerHost;
    private bool stagingPickerRefreshQueued;
    private global::Microsoft.UI.Xaml.Media.FontFamily? stagingDefaultLineFont;
    private global::PribeZa.WorldMvLyricsThumbnailSheet? stagingRowSheet;
    private global::Microsoft.Graphics.Canvas.CanvasDevice? stagingRowDevice;
    private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl? stagingRowDriver;
    private int stagingRowDrawFailures;
    internal const string StagingResetLabel = "ここからおまかせ";
    private bool _timingShiftOpen;
    private DispatcherTimer? bgmTimer;
    private bool _editing;
    private bool _closed;
    private const double CountdownDotsWindowSec = 5;
    private const double CountdownNumericGapSec = 12;
    private const double EndHoldWindowSec = 3;
    private bool _lastPlayingNearEnd;
    private double _endHoldStoppedAt;
    private int fontSizeWheelPending;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? fontSizeHintTimer;
    private bool _timingRibbonOpen;
    /// <summary>5 秒送る/戻る量。</summary>
    private const double SeekStepSeconds = 5;
    private const double SeekPreRollSeconds = 2;

    /// <summary>右クリックされた要素から、その行を探す (見つからなければ DataContext から)。</summary>
    private LineItem? LineItemFromSource(object source)
    {
        // Walks up the visual tree until it meets a ListViewItem or LyricsView itself, so the walk
        // never climbs above the list.
        var node = source as DependencyObject;
        while (node != null && node is not ListViewItem && !ReferenceEquals(node, LyricsView))
        {
            node = VisualTreeHelper.GetParent(node);
        }
        if (node is ListViewItem container)
        {
            return LyricsView.ItemFromContainer(container) as LineItem;
        }
        // Used when no container was found, for example when the source is the list itself rather
        // than a row.
        return (source as FrameworkElement)?.DataContext as LineItem;
    }

    /// <summary>その行か、それより前で最も近い時刻付きの行の時刻。</summary>
    private double? LineTagSeconds(LineItem item)
    {
        for (int i = Math.Min(item.Index, Lines.Count - 1); i >= 0; i--)
        {
            if (Lines[i].TimestampSeconds is double seconds)
            {
                return seconds;
            }
        }
        return null;
    }

    private bool CanPlayFromLine(LineItem item)
    {
        // Playback from a line needs all three: not editing, not a receiver, and this song loaded
        // on the player; only then does the line's time decide.
        if (!_editing && !lyrics.IsReceiver && IsCurrentSongOnPlayer())
        {
            return LineTagSeconds(item).HasValue;
        }
        return false;
    }

    private void PlayFromLine(LineItem item, double preRollSec, bool play)
    {
        if (!CanPlayFromLine(item))
        {
            return;
        }
        // The ! holds because CanPlayFromLine returned true just above only when a time was found.
        double seconds = LineTagSeconds(item)!.Value;
        // Only the "move and pause" entry pauses, and only if something is playing; lyrics is told
        // so its playback state matches the player.
        if (!play && bgmPlayer.IsPlaying)
        {
            bgmPlayer.Pause();
            lyrics.NotifyPlaybackChanged(false);
        }
        // The lyric time is converted to player time, then the pre-roll is taken off and the
        // result is floored at zero: if conversion gives 3 and pre-roll is 5, the seek goes to 0,
        // not -2.
        bgmPlayer.SeekSeconds(Math.Max(0, lyrics.ToPlaybackSeconds(seconds) - preRollSec));
        if (play && !bgmPlayer.IsPlaying)
        {
            bgmPlayer.Play();
        }
    }

    private void LyricsView_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        // Returning without setting Handled leaves the request to default handling in edit and
        // receiver modes.
        if (_editing || lyrics.IsReceiver)
        {
            return;
        }
        // Falls back to the selected row, for example when the request comes from the keyboard on
        // the list rather than on a row.
        var item = LineItemFromSource(args.OriginalSource) ?? LyricsView.SelectedItem as LineItem;
        if (item == null)
        {
            return;
        }
        args.Handled = true;
        // Computed once when the menu opens and shared by every entry; a later click still goes
        // through CanPlayFromLine inside PlayFromLine.
        bool enabled = CanPlayFromLine(item);
        var flyout = new MenuFlyout();

        void AddPlayItem(string text, double preRollSec, bool play)
        {
            var menuItem = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
            menuItem.Click += (_, _) => PlayFromLine(item, preRollSec, play);
            flyout.Items.Add(menuItem);
        }

        AddPlayItem("ここから再生", 0, true);
        AddPlayItem($"ここの {ContextPreRollShortSeconds:0} 秒前から再生", ContextPreRollShortSeconds, true);
        AddPlayItem($"ここの {ContextPreRollLongSeconds:0} 秒前から再生", ContextPreRollLongSeconds, true);
        flyout.Items.Add(new MenuFlyoutSeparator());
        AddPlayItem("ここに移動して一時停止", 0, false);
        // When the entries are disabled, a grey entry explains why: a missing song on the player
        // is reported before a missing timed line.
        if (!enabled)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(new MenuFlyoutItem
            {
                Text = !IsCurrentSongOnPlayer() ? "この歌詞の曲が再生機に載っていません"
                     : "時刻の付いた行がありません",
                IsEnabled = false
            });
        }
        // Brings the window to the front before showing the menu; any failure is ignored so the
        // menu still opens.
        try { Activate(); } catch { }
        // キーボードの Context キー (Shift+F10 も含む) は Position を持たないため、TryGetPosition の結果で分岐する。
        if (args.TryGetPosition(LyricsView, out var p))
        {
            flyout.ShowAt(LyricsView, new FlyoutShowOptions { Position = p });
        }
        else if (LyricsView.ContainerFromItem(item) is FrameworkElement el)
        {
            // With no pointer position, the menu anchors to the row's container if one exists,
            // otherwise to the whole list.
            flyout.ShowAt(el);
        }
        else
        {
            flyout.ShowAt(LyricsView);
        }
    }

    /// <summary>外観を <see cref="AppSetting.UiSetting"/> に合わせて塗る。</summary>
    private void ApplyLyricsAppearance()
    {
        // After close the window is not repainted, which also stops theme callbacks from touching
        // it.
        if (_closed)
        {
            return;
        }
        var ui = appSetting.uiSetting;
        // Out-of-range stored values are pinned, so 150 acts as 100 and -5 acts as 0.
        int transparency = Math.Clamp(ui.lyricsBackgroundTransparency, 0, 100);
        if (transparency <= 0)
        {
            // 透明度 0% は元の見た目に戻す。
            if (SystemBackdrop != null)
            {
                // Cleared only when a backdrop is set; AppTheme.Reapply then repaints the default
                // look.
                SystemBackdrop = null;
                AppTheme.Reapply(this);
            }
        }
        else
        {
            transparentBackdrop ??= new(WinRT.Interop.WindowNative.GetWindowHandle(this));
            if (!ReferenceEquals(SystemBackdrop, transparentBackdrop))
            {
                SystemBackdrop = transparentBackdrop;
            }
            appearanceBackground ??= new();
            // The color is reassigned on every call, so a theme change refreshes it through
            // OnAppearanceThemeChanged.
            appearanceBackground.Color = AppTheme.WindowBackgroundColor;
            // The brush opacity is the complement of transparency: 30% gives 0.7 and 100% gives 0.
            appearanceBackground.Opacity = 1.0 - transparency / 100.0;
            // Content が LyricsRoot 以外の Panel ならそちらに塗り、LyricsRoot の背景は消す。
            if (Content is Panel contentPanel && !ReferenceEquals(contentPanel, LyricsRoot))
            {
                contentPanel.Background = appearanceBackground;
                LyricsRoot.Background = null;
            }
            else
            {
                LyricsRoot.Background = appearanceBackground;
            }
        }
        // The subscription is made whichever transparency branch ran, so theme changes repaint in
        // both modes.
        if (!appearanceThemeHooked)
        {
            appearanceThemeHooked = true;
            AppTheme.Changed += OnAppearanceThemeChanged;
        }
        var look = LyricsLook.Shared;
        // An unreadable stored color passes null to SetTextColor.
        look.SetTextColor(TryParseColor(ui.lyricsTextColor, out var text) ? text : null);
        // The outline is turned off in high-contrast mode by passing null, while the thickness is
        // still clamped to 0.5–4.
        look.SetOutline(ui.lyricsTextOutline && !AppTheme.IsHighContrast ? OutlineColor(ui) : null,
            Math.Clamp(ui.lyricsTextOutlineThickness, OutlineMinThickness, OutlineMaxThickness));
    }

    /// <summary>縁取りの色。保存値が読めないときは窓の背景色。</summary>
    private static global::Windows.UI.Color OutlineColor(AppSetting.UiSetting ui)
        => TryParseColor(ui.lyricsTextOutlineColor, out var outline) ? outline : AppTheme.WindowBackgroundColor;

    private void OnAppearanceThemeChanged()
    {
        // Theme changes may be raised off the UI thread, so the handler re-queues itself onto the
        // window's dispatcher and returns.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(OnAppearanceThemeChanged);
            return;
        }
        ApplyLyricsAppearance();
    }

    private void DetachAppearance()
    {
        if (appearanceThemeHooked)
        {
            AppTheme.Changed -= OnAppearanceThemeChanged;
        }
        // The flag is cleared in every case so a later ApplyLyricsAppearance subscribes again.
        appearanceThemeHooked = false;
    }

    /// <summary>右クリックに出す、背景透明度・文字色の項目。</summary>
    private void AddAppearanceMenuItems(MenuFlyout flyout)
    {
        // A separator is added only when the menu already has items, so the appearance entries
        // never start with a divider.
        if (flyout.Items.Count > 0)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
        }
        var background = new MenuFlyoutItem { Text = "背景透明度…" };
        background.Click += (_, _) => ShowTransparencyFlyout();
        flyout.Items.Add(background);
        var text = new MenuFlyoutItem { Text = "文字色…" };
        text.Click += (_, _) => ShowTextColorFlyout();
        flyout.Items.Add(text);
    }
}
