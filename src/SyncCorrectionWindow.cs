/*
 * Builds a window for one named peer that shows where the round trip of that peer's voice is spent
 * and adjusts three things: a request asking the peer to change its receive buffer (①), this
 * side's receive buffer, set globally or for this peer only (②), and a SYNC timing correction (③).
 * The constructor builds every control, seeds it from the session settings and from any request
 * already held by the room page, then starts a 500 ms timer whose ticks call RefreshDynamic to
 * redraw the loop bar, status lines and button states from the live connection. Slider and preset
 * handlers write settings and then call ApplyRuntimeSettings. The shared isApplying flag stops
 * programmatic slider moves from being written back as user edits.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// 相手 1 人ごとの音を合わせる窓。
/// 声が返ってくるまでの内訳を見ながら、相手側の受信バッファの変更依頼、
/// 自分側の受信バッファ、タイミング (SYNC 補正) を調整する。
/// 音切れは直近 10 秒で見る。
/// </summary>
public sealed class SyncCorrectionWindow : Window
{
    /// <summary>
    /// Range of the per-peer SYNC correction in milliseconds. The constructor clamps the stored
    /// value to this range and saves it back, and the slider handler clamps again before writing.
    /// </summary>
    private const int MinSyncCorrectionMs = -1000;
    private const int MaxSyncCorrectionMs = 1000;
    /// <summary>
    /// Period of the refresh timer, which re-reads the connection and settings and redraws the
    /// dynamic parts of the window.
    /// </summary>
    private const int RefreshIntervalMs = 500;

    /// <summary>
    /// Name used as the key for every per-peer setting, connection lookup, room request and member
    /// lookup. It is fixed for the life of the window.
    /// </summary>
    private readonly string peerName;

    /// <summary>
    /// The bar grid and the label grid each get five star columns, and RefreshDynamic gives both
    /// the same weights so that each label stays under its segment.
    /// </summary>
    private readonly Grid loopBarGrid = new() { Height = 26 };
    private readonly Grid loopLabelGrid = new();
    private readonly Border[] loopSegments = new Border[5];
    private readonly TextBlock[] loopValueTexts = new TextBlock[5];
    private readonly TextBlock loopTotalText;
    private readonly TextBlock peerStatusText;
    private readonly Slider requestMaxSlider;
    private readonly TextBlock requestMaxValueText;
    private readonly CheckBox requestAutoCheck;
    private readonly StackPanel requestQualityPanel;
    private readonly Slider requestQualitySlider;
    private readonly TextBlock requestQualityValueText;
    private readonly Button requestButton;
    private readonly Button withdrawButton;
    private readonly TextBlock requestStateText;
    /// <summary>
    /// Storyboard that blinks the request state text, created on first use.
    /// requestPendingBlinkActive records whether it is running, so UpdateRequestPendingBlink only
    /// acts when the wanted state changes.
    /// </summary>
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? requestPendingBlink;
    private bool requestPendingBlinkActive;
    /// <summary>
    /// Set once the request slider has been seeded from an existing request, from the first
    /// measured peer buffer, or by opening the editor. After that RefreshDynamic no longer moves
    /// the slider, so a value chosen by the user is not overwritten.
    /// </summary>
    private bool requestSliderInitialized;
    private readonly StackPanel requestEditor;
    private readonly StackPanel ownEditor;
    private readonly Button requestEditButton;
    private readonly ToggleButton[] requestPresetButtons = new ToggleButton[4];
    private readonly ToggleButton[] ownPresetButtons = new ToggleButton[4];
    /// <summary>
    /// Request values captured when the editor opens. The Cancel button writes them back.
    /// </summary>
    private (double Maximum, bool Auto, double Quality) requestDraftBackup;
    private readonly TextBlock ownStatusText;
    private readonly Border remoteNoticeBorder;
    private readonly TextBlock remoteNoticeText;
    private readonly CheckBox bufferOverrideCheck;
    private readonly Slider bufferSlider;
    private readonly TextBlock bufferValueText;
    private readonly Button resetBufferButton;
    private readonly Border ownCard;
    private readonly ToggleButton commonTabButton = new();
    private readonly ToggleButton peerTabButton = new();
    private readonly Grid ownTabs;
    /// <summary>
    /// True when the ② section shows the per-peer tab. It starts true when a per-peer override
    /// already exists, and only the tab buttons change it.
    /// </summary>
    private bool peerTabSelected;
    private readonly Border peerOverrideNotice;
    private readonly TextBlock peerOverrideNoticeText = new()
    {
        FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly StackPanel commonPanel;
    private readonly StackPanel peerPanel;
    private readonly Slider globalSlider;
    private readonly TextBlock globalValueText;
    private readonly ToggleButton[] globalPresetButtons = new ToggleButton[4];
    /// <summary>
    /// Last global buffer size and preset drawn by SyncGlobalBufferControls. A non-forced call
    /// compares the current settings with these values and skips the redraw when both match.
    /// </summary>
    private int shownGlobalSamples = -1;
    private string? shownGlobalPresetSetting;
    /// <summary>
    /// Room member matched by name once in the constructor. It is null when the room page is not
    /// open or no member matches, and in that case the flow section shows only a notice and the
    /// flow texts are never updated.
    /// </summary>
    private readonly RoomMemberViewModel? flowMember;
    private readonly TextBlock flowStatusText = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock flowRttText = new()
    {
        FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock flowTxText = new() { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock flowRxText = new() { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Slider syncSlider;
    private readonly TextBlock syncValueText;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer refreshTimer;
    /// <summary>
    /// Guard against re-entry. Setting a slider's Value from code raises ValueChanged, so every
    /// handler returns at once while this is set. A programmatic move therefore never writes an
    /// override, a global size or a correction.
    /// </summary>
    private bool isApplying;
    /// <summary>
    /// Preset button frames collected by CreatePresetButtons, so that ApplyThemeBrushes can repaint
    /// their background when the theme changes.
    /// </summary>
    private readonly List<Border> presetBorders = new();

    /// <summary>ループバー各区間の表示色。テーマ連動 (AppTheme)。</summary>
    private static SolidColorBrush LoopGray => ThemeBrushes.Follow("LoopBarNetworkBrush");
    private static SolidColorBrush LoopAmber => ThemeBrushes.Follow("LoopBarPeerBrush");
    private static SolidColorBrush LoopMicOrange => ThemeBrushes.Follow("LoopBarPeerMicBrush");
    private static SolidColorBrush LoopBlue => ThemeBrushes.Follow("LoopBarSelfBrush");
    private static SolidColorBrush LoopUnknown => ThemeBrushes.Follow("LoopBarUnknownBrush");

    /// <summary>バー上の数字色（青区間だけ反転色）。</summary>
    private static SolidColorBrush TextDark => ThemeBrushes.Follow("LoopBarForegroundBrush");
    private static SolidColorBrush TextWhite => ThemeBrushes.Follow("LoopBarSelfForegroundBrush");

    /// <summary>
    /// Same order as segmentValues in RefreshDynamic: index 1 is the peer buffer, 2 the peer
    /// microphone, 4 this side's buffer, and 0 and 3 are the network legs.
    /// </summary>
    private static readonly string[] LoopLabels = ["自分→相手 回線", "相手の受信バッファ", "相手のマイク", "相手→自分 回線", "自分の受信バッファ"];
    /// <summary>
    /// Milliseconds for presets A to D (index 0 to 3). The request presets, the own presets and the
    /// button captions all use this table. The global presets go through
    /// AppSetting.ApplyAudioPreset instead.
    /// </summary>
    private static readonly double[] PresetMilliseconds = [50d, 20d, 10d, 3d];
    /// <summary>
    /// Converts the request slider position to milliseconds and rounds to 0.1 ms by scaling by 10,
    /// rounding and dividing. For example, 20.04 ms becomes 200.4, then 200, then 20.0 ms.
    /// </summary>
    private double RequestMilliseconds
        => Math.Round(BufferLayoutPolicy.MillisecondsFromPosition(requestMaxSlider.Value) * 10d) / 10d;

    /// <summary>
    /// Falls back to 48000 when the mixer reports zero or a negative rate, so sample and
    /// millisecond conversions never divide by zero.
    /// </summary>
    private static int BufferSampleRate
        => AudioMixer.SampleRate <= 0 ? 48000 : AudioMixer.SampleRate;

    /// <summary>
    /// Turns a sample count into a slider position through milliseconds. For example, 960 samples
    /// at 48000 Hz is 20 ms, which is passed to PositionFromMilliseconds.
    /// </summary>
    private static double BufferPosition(int samples)
        => BufferLayoutPolicy.PositionFromMilliseconds(samples * 1000d / BufferSampleRate);

    /// <summary>
    /// The main window's current page when it is the room page, otherwise null. Every use in this
    /// class goes through a null check or a null-conditional call.
    /// </summary>
    private static LSSS_Room? Room => App.MainWindow?.CurrentPage as LSSS_Room;

    public SyncCorrectionWindow(string peerName, PointInt32? initialPosition = null)
    {
        this.peerName = peerName;
        Title = $"バッファサイズ、タイミングの調整（遅延・音質を調整） — {peerName}";
        // Size is given in device-independent pixels. The position is applied only when the caller
        // passes one.
        ResizeAndMoveWindow(480, 860, initialPosition);
        WindowGroup.Register(this);

        var session = AppSetting.Instance.sessionSetting;
        bool syncClamped = false;
        // A null override means this peer uses the global jitterBufferSize. Whether it has a value
        // sets the check box, whether the slider is enabled, whether the editor is visible, the
        // initial tab and the override notice.
        int? peerBufferOverride = session.GetPeerBufferOverrideSamples(peerName);

        // ===== 上段: ループバー =====
        loopTotalText = new TextBlock
        {
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Creates five segments with equal weights and "?" text. RefreshDynamic replaces the
        // weights, numbers and colours on every tick.
        for (int i = 0; i < 5; i++)
        {
            loopBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            loopLabelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var valueText = new TextBlock
            {
                Text = "?", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Foreground = TextDark,
            };
            // Only the first segment gets a left border, so neighbouring segments share one
            // separator line instead of drawing two.
            var segment = new Border
            {
                Background = LoopUnknown,
                BorderBrush = ThemeBrushes.Follow("LoopBarSeparatorBrush"),
                BorderThickness = new Thickness(i == 0 ? 1 : 0, 1, 1, 1),
                Child = valueText,
            };
            Grid.SetColumn(segment, i);
            loopBarGrid.Children.Add(segment);
            loopSegments[i] = segment;
            loopValueTexts[i] = valueText;

            var label = new TextBlock
            {
                Text = LoopLabels[i], FontSize = 11, Foreground = ThemeBrushes.TextSecondary,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(label, i);
            loopLabelGrid.Children.Add(label);
        }

        var totalHeader = new Grid();
        totalHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totalHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var peerLoopTitle = CreateSectionHeader($"{peerName} の声が返ってくるまで");
        peerLoopTitle.Margin = new Thickness(0);
        Grid.SetColumn(loopTotalText, 1);
        totalHeader.Children.Add(peerLoopTitle);
        totalHeader.Children.Add(loopTotalText);

        var legendPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        legendPanel.Children.Add(CreateLegend(LoopBlue, "自分で変えられる (②)"));
        legendPanel.Children.Add(CreateLegend(LoopAmber, "相手側 (バッファは①で依頼)"));
        legendPanel.Children.Add(CreateLegend(LoopGray, "回線"));

        // ===== ① 相手側の設定を変えるお願い =====
        peerStatusText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // The request range stops at the position for 85 ms, while the own and global sliders use
        // the full 0 to 1000 position range. The slider starts at 20 ms until an existing request
        // or the first measurement seeds it.
        requestMaxSlider = new Slider
        {
            Minimum = 0.0, Maximum = BufferLayoutPolicy.PositionFromMilliseconds(85.0),
            StepFrequency = 1.0, SmallChange = 5, LargeChange = 50,
            ThumbToolTipValueConverter = new BufferSizeToolTipConverter { RequestPrecision = true },
            Value = BufferLayoutPolicy.PositionFromMilliseconds(20.0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Any change to the request draft recomputes the value texts and which request preset is
        // lit. A request is sent only by the send button.
        requestMaxSlider.ValueChanged += (_, _) => UpdateRequestValueTexts();
        ToolTipService.SetToolTip(requestMaxSlider,
            "相手が自分の声をどれだけ貯めてから聴くかの上限。「この設定で変更依頼」を押したときだけ送ります。");
        requestMaxValueText = new TextBlock { FontSize = 12, Opacity = 0.78 };
        requestAutoCheck = new CheckBox
        {
            Content = "余裕があれば自動で削る (相手側の自動調整に任せる)",
            IsChecked = true,
        };
        requestAutoCheck.Checked += (_, _) => UpdateRequestValueTexts();
        requestAutoCheck.Unchecked += (_, _) => UpdateRequestValueTexts();
        // Allowed-underrun target for the peer's auto tuning, 0 to 10 in steps of 0.1. It starts
        // from this side's own autoTuneTargetUnderrunRate, clamped into that range.
        requestQualitySlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 10.0,
            StepFrequency = 0.1,
            SmallChange = 0.1,
            LargeChange = 1.0,
            TickFrequency = 1.0,
            TickPlacement = TickPlacement.Outside,
            Value = Math.Clamp(session.autoTuneTargetUnderrunRate, 0.0, 10.0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        requestQualitySlider.ValueChanged += (_, _) => UpdateRequestValueTexts();
        requestQualityValueText = new TextBlock { FontSize = 11, Opacity = 0.62 };
        var requestQualityGrid = new Grid { ColumnSpacing = 8 };
        requestQualityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        requestQualityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        requestQualityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var qualityLabel = new TextBlock { Text = "目標音質", VerticalAlignment = VerticalAlignment.Center };
        var qualityRange = new TextBlock
        {
            Text = "高音質 ←→ 低遅延", FontSize = 11, Opacity = 0.62,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(requestQualitySlider, 1);
        Grid.SetColumn(qualityRange, 2);
        requestQualityGrid.Children.Add(qualityLabel);
        requestQualityGrid.Children.Add(requestQualitySlider);
        requestQualityGrid.Children.Add(qualityRange);
        requestQualityPanel = new StackPanel
        {
            Spacing = 0,
            Children = { requestQualityGrid, requestQualityValueText },
        };
        requestButton = new Button { Content = "この設定で変更依頼", MinWidth = 96 };
        requestEditButton = new Button
        {
            Content = "相手側のバッファサイズ変更を依頼する",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        requestEditButton.Click += (_, _) => OpenRequestEditor();
        var cancel = new Button { Content = "キャンセル" };
        // Restores the three values saved by OpenRequestEditor and closes the editor. Each
        // assignment raises its own change event, and CloseRequestEditor recomputes the texts once
        // more.
        cancel.Click += (_, _) =>
        {
            requestMaxSlider.Value = requestDraftBackup.Maximum;
            requestAutoCheck.IsChecked = requestDraftBackup.Auto;
            requestQualitySlider.Value = requestDraftBackup.Quality;
            CloseRequestEditor();
        };
        // The accent style is used only when the resource exists and really is a Style. Otherwise
        // the button keeps the default look.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out object accentValue)
            && accentValue is Style accentStyle)
        {
            requestButton.Style = accentStyle;
        }

        requestButton.Click += (_, _) => SendRequest();
        // Starts disabled. RefreshDynamic enables it only while the room reports a live request
        // for this peer.
        withdrawButton = new Button
        {
            Content = "取り消す", MinWidth = 96, IsEnabled = false,
        };
        withdrawButton.Click += (_, _) => Withdraw();
        var requestButtonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { requestButton, cancel },
        };
        requestStateText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };

        // 既に依頼が進行中 (保留中・適用済み) なら窓を開いたときに入力欄へ反映する。
        var existingRequest = Room?.GetPeerBufferSenderState(peerName);
        // A request that is pending or applied seeds all three draft controls from its payload.
        // The maximum is capped at 85 ms to fit the slider range. Marking the slider as
        // initialized stops the first measured peer buffer from replacing these values.
        if (existingRequest is { Status: not LSSS_Room.PeerBufferSenderStatus.None })
        {
            requestMaxSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(Math.Min(existingRequest.Payload.MaxBufferMs, 85));
            requestAutoCheck.IsChecked = existingRequest.Payload.AutoTune;
            requestQualitySlider.Value = Math.Clamp(existingRequest.Payload.AllowedUnderrunPerSec, 0.0, 10.0);
            requestSliderInitialized = true;
        }

        // ===== ② 自分側の受信バッファ =====
        ownStatusText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Notice shown while a request received from this peer is applied on this side. It is
        // collapsed at first, and RefreshDynamic shows it and fills its text.
        remoteNoticeText = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var revertButton = new Button
        {
            Content = "元に戻す", MinWidth = 88,
        };
        // Asks the room to undo the accepted request from this peer, then refreshes at once
        // instead of waiting for the next tick. The refresh re-enables the ② controls once nothing
        // is accepted.
        revertButton.Click += (_, _) =>
        {
            Room?.RevertAcceptedPeerBufferRequest(peerName);
            RefreshDynamic();
        };
        var remoteNoticeGrid = new Grid { ColumnSpacing = 8 };
        remoteNoticeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        remoteNoticeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(revertButton, 1);
        remoteNoticeGrid.Children.Add(remoteNoticeText);
        remoteNoticeGrid.Children.Add(revertButton);
        remoteNoticeBorder = new Border
        {
            BorderBrush = ThemeBrushes.Follow("WarningPanelBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = UiStyles.OverlayCorner,
            Padding = new Thickness(10, 6, 10, 6),
            Child = remoteNoticeGrid,
            Visibility = Visibility.Collapsed,
        };

        // Uses the override when one exists, otherwise the global size, to place the per-peer
        // slider where it starts.
        int currentSamples = GetEffectiveBufferSamples();
        bufferValueText = new TextBlock { Opacity = 0.78, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        bufferOverrideCheck = new CheckBox
        {
            Content = "この相手だけ個別の設定にする",
            IsChecked = peerBufferOverride.HasValue,
        };
        // Both events go to one handler that reads IsChecked, so turning the box on stores an
        // override and turning it off clears it.
        bufferOverrideCheck.Checked += (_, _) => ApplyBufferOverrideCheckChanged();
        bufferOverrideCheck.Unchecked += (_, _) => ApplyBufferOverrideCheckChanged();
        ToolTipService.SetToolTip(bufferOverrideCheck,
            "ON のときだけ、このメンバーの声の受信バッファを全体の既定値ではなく個別の値にします。");
        // Enabled only while an override exists. RefreshDynamic also keeps it disabled while an
        // accepted peer request is applied.
        bufferSlider = new Slider
        {
            Minimum = 0.0, Maximum = 1000.0,
            Value = BufferPosition(currentSamples),
            StepFrequency = 1.0,
            SmallChange = 5, LargeChange = 50,
            ThumbToolTipValueConverter = new BufferSizeToolTipConverter(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = peerBufferOverride.HasValue,
        };
        bufferSlider.ValueChanged += (_, _) => ApplyBufferOverrideFromSlider();
        ToolTipService.SetToolTip(bufferSlider, "このメンバーから受信する ASIO 再生ストリームだけに適用します。");
        resetBufferButton = new Button
        {
            Content = "既定値に戻す", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 120,
        };
        resetBufferButton.Click += (_, _) => ResetBufferToDefault();

        // ===== ③ タイミング (SYNC 補正) =====
        int storedSyncCorrection = session.GetPeerDelayCorrectionMs(peerName);
        // Clamps the stored correction. For example, a stored 1500 becomes 1000, is saved back at
        // once, and syncClamped makes the constructor push it to the mixer after the window is
        // built.
        int syncCorrection = Math.Clamp(storedSyncCorrection, MinSyncCorrectionMs, MaxSyncCorrectionMs);
        if (syncCorrection != storedSyncCorrection)
        {
            session.SetPeerDelayCorrectionMs(peerName, syncCorrection);
            syncClamped = true;
        }
        syncValueText = new TextBlock { Opacity = 0.78, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Range matches the two constants. Ticks every 250 ms mark -1000, -500, 0, +500 and +1000.
        syncSlider = new Slider
        {
            Minimum = -1000, Maximum = 1000,
            Value = syncCorrection,
            StepFrequency = 1, SmallChange = 1, LargeChange = 10,
            TickFrequency = 250, TickPlacement = TickPlacement.Outside,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        syncSlider.ValueChanged += (_, _) => ApplySyncCorrectionFromSlider();
        ToolTipService.SetToolTip(syncSlider,
            "中央が 0 ms です。プラス値で遅らせ、マイナス値で早めます。");

        // The hint is hidden when asioSyncDelay is on in the session settings.
        var syncMonHint = new TextBlock
        {
            Text = "※ モニター出力に SYNC を適用していない設定では、③ の補正は録音・配信にだけ効きます (SyncMon で切り替え)。",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.72, FontSize = 12,
            // ASIO SYNC遅延モードの時は表示しない。
            Visibility = session.asioSyncDelay ? Visibility.Collapsed : Visibility.Visible,
        };

        requestEditor = new StackPanel
        {
            Spacing = 8, Visibility = Visibility.Collapsed,
            Children =
            {
                CreatePresetButtons(requestPresetButtons, index =>
                {
                    // Request presets: A and B turn auto tuning off with quality 0.1, C turns it
                    // on with 1.0, and D turns it on with 10.0. The explicit
                    // UpdateRequestValueTexts call is needed because clicking a ToggleButton flips
                    // its own state, and when no value changed no change event would reset the lit
                    // buttons.
                    requestMaxSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(PresetMilliseconds[index]);
                    requestAutoCheck.IsChecked = index >= 2;
                    requestQualitySlider.Value = index == 3 ? 10.0 : index == 2 ? 1.0 : 0.1;
                    UpdateRequestValueTexts();
                }, request: true),
                CreateLabeledSlider("バッファサイズ", requestMaxSlider, requestMaxValueText),
                CreateRangeLabels("0.5 ms", "20 ms", "85 ms"),
                new TextBlock
                {
                    Text = "C・Dは自動最適化ONで依頼します。余白や破棄方法は相手の設定を使用します。",
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                },
                requestButtonsPanel,
            },
        };
        // The per-peer editor is visible only while the override check box is on. RefreshDynamic
        // and the check handler keep this true later.
        ownEditor = new StackPanel
        {
            Spacing = 8, Visibility = peerBufferOverride.HasValue ? Visibility.Visible : Visibility.Collapsed,
            Children =
            {
                CreatePresetButtons(ownPresetButtons, index =>
                {
                    // Calls the slider handler directly because setting an unchanged value raises
                    // no event. This way the override is still written and the lit preset is
                    // recomputed. When the override is off, the handler only refreshes the text.
                    bufferSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(PresetMilliseconds[index]);
                    ApplyBufferOverrideFromSlider();
                }, request: false),
                bufferValueText,
                bufferSlider,
                CreateRangeLabels("0.5 ms", "20 ms", "100 ms"),
                new TextBlock
                {
                    Text = "この相手のバッファサイズだけを変更します。自動最適化などは自分の通信バッファ設定を使用します。",
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        globalValueText = new TextBlock { Opacity = 0.78, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Edits the global session.jitterBufferSize. ApplyGlobalBufferFromSlider writes it and
        // SyncGlobalBufferControls moves it back when the setting changes elsewhere.
        globalSlider = new Slider
        {
            Minimum = 0.0, Maximum = 1000.0,
            Value = BufferPosition(session.jitterBufferSize),
            StepFrequency = 1.0,
            SmallChange = 5, LargeChange = 50,
            ThumbToolTipValueConverter = new BufferSizeToolTipConverter(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        globalSlider.ValueChanged += (_, _) => ApplyGlobalBufferFromSlider();
        ToolTipService.SetToolTip(globalSlider, "全員の声の受信バッファ (設定画面の「通信バッファ」と同じ値)。動かすとカスタムになります。");
        var openBufferSettingButton = new Button { Content = "詳細設定" };
        openBufferSettingButton.Click += (_, _) => Room?.OpenSettingWindow(SettingTab.Buffer);
        // Global presets pass request: true, so C and D show the "以下" suffix here as well.
        // Selecting one calls ApplyGlobalPreset with the button index.
        commonPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreatePresetButtons(globalPresetButtons, ApplyGlobalPreset, request: true),
                globalValueText, globalSlider,
                CreateRangeLabels("0.5 ms", "20 ms", "100 ms"),
                new TextBlock
                {
                    Text = "全員の声の受信バッファです。「この相手だけのバッファ設定」を ON にしていない相手には、この値が使われます。",
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                },
                openBufferSettingButton,
            },
        };
        // The per-peer tab holds only the check box and the editor. The editor appears when the
        // check box is on.
        peerPanel = new StackPanel { Spacing = 8, Children = { bufferOverrideCheck, ownEditor } };
        ownTabs = new Grid { ColumnSpacing = 4 };
        ownTabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ownTabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 0 is the common tab and column 1 the per-peer tab. Each click sets
        // peerTabSelected to that tab's flag.
        SetupTabButton(commonTabButton, "\uE716", "共通の通信バッファ設定", 0, peer: false);
        SetupTabButton(peerTabButton, "\uE77B", "この相手だけのバッファ設定", 1, peer: true);
        peerTabSelected = peerBufferOverride.HasValue;
        // Needs commonPanel and peerPanel, which are built above. Calling it earlier would
        // dereference unassigned fields.
        UpdateOwnTabs();
        // The symbol font is applied only when the resource resolves to a FontFamily. Otherwise
        // the icon keeps its default font.
        var noticeSymbols = Application.Current.Resources["SymbolThemeFontFamily"] as Microsoft.UI.Xaml.Media.FontFamily;
        var noticeIcon = new FontIcon { Glyph = "\uE7BA", FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        if (noticeSymbols is not null)
        {
            noticeIcon.FontFamily = noticeSymbols;
        }
        var peerOverrideGrid = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { noticeIcon, peerOverrideNoticeText },
        };
        // Framed notice that RefreshDynamic shows and labels while this peer has an override. Its
        // colours come from ApplyThemeBrushes.
        peerOverrideNotice = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = UiStyles.OverlayCorner,
            Padding = new Thickness(10, 6, 10, 6),
            Child = peerOverrideGrid,
            Visibility = peerBufferOverride.HasValue ? Visibility.Visible : Visibility.Collapsed,
        };
        var members = Room?.Members;
        // Looked up once. CreateFlowSection, called inside the panel initializer below, depends on
        // this field already being set.
        flowMember = members is null ? null : FindMember(members, peerName);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Fixed content width inside a vertical ScrollViewer. Sections appear in this order: flow,
        // loop bar with labels and legend, then cards ①, ② and ③.
        var panel = new StackPanel
        {
            Padding = new Thickness(14),
            Spacing = 8,
            Width = 432,
            Children =
            {
                CreateFlowSection(),
                totalHeader,
                loopBarGrid,
                loopLabelGrid,
                legendPanel,
                new TextBlock
                {
                    Text = "相手側の下限は自分の ASIO バッファ (自分の送信パケット 1 個ぶん)。それより短くしたいときは自分の ASIO バッファを下げます。",
                    TextWrapping = TextWrapping.Wrap, Opacity = 0.62, FontSize = 11,
                },
                CreateCard(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateGroupHeader("① 自分の声 → 相手", "相手側の受信バッファ"),
                        peerStatusText, requestStateText,
                        requestEditButton, requestEditor, withdrawButton,
                    },
                }),
                (ownCard = CreateCard(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateGroupHeader("② 相手の声 → 自分", "自分側の受信バッファ (自分で変えられる)"),
                        ownStatusText,
                        remoteNoticeBorder,
                        peerOverrideNotice,
                        ownTabs,
                        commonPanel,
                        peerPanel,
                    },
                })),
                CreateCard(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateGroupHeader("③ タイミング (SYNC 補正)", "中央が 0 ms。＋で遅らせ、−で早める"),
                        syncValueText, syncSlider,
                        CreateRangeLabels("-1000 ms", "0", "+1000 ms"),
                        new TextBlock
                        {
                            Text = "プラス値は遅らせ、マイナス値は早めます。バッファ以上には早くなりません。",
                            TextWrapping = TextWrapping.Wrap, Opacity = 0.72, FontSize = 12,
                        },
                        syncMonHint,
                    },
                }),
            },
        };
        scroll.Content = panel;
        Content = scroll;

        // Fills the value texts from the stored settings. The forced global sync draws the global
        // preset states and text whatever the cache holds.
        UpdateBufferValueText();
        UpdateSyncValueText();
        UpdateRequestValueTexts();
        SyncGlobalBufferControls(force: true);

        // 補正値が範囲外で保存値を直したときだけ反映する。
        if (syncClamped)
        {
            // Runs only when the constructor clamped and saved an out-of-range correction, so
            // simply opening the window does not re-apply or re-save settings.
            ApplyRuntimeSettings();
        }

        // The timer is created on this window's DispatcherQueue, so its ticks run on the UI thread
        // that owns the controls RefreshDynamic touches.
        refreshTimer = DispatcherQueue.CreateTimer();
        refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs);
        refreshTimer.IsRepeating = true;
        refreshTimer.Tick += (_, _) => RefreshDynamic();
        refreshTimer.Start();
        ApplyThemeBrushes();
        // AppTheme.Changed is static, so the handler is removed when the window closes. Closing
        // also stops the timer and the blink, so nothing keeps updating a closed window.
        AppTheme.Changed += ApplyThemeBrushes;
        WindowEventHooks.AddClosed(this, (_, _) =>
        {
            AppTheme.Changed -= ApplyThemeBrushes;
            refreshTimer.Stop();
            UpdateRequestPendingBlink(false);
        });
        // First refresh right away, so the loop bar and status lines do not wait 500 ms after the
        // window opens.
        RefreshDynamic();
    }

    /// <summary>プリセット欄・通知欄・② のカードの色をテーマに合わせて塗り直す。</summary>
    private void ApplyThemeBrushes()
    {
        // Runs at startup and on every theme change. Any failure looking up a brush is logged as a
        // warning instead of being thrown into the theme event.
        try
        {
            var presetBrush = AppTheme.Brush("CardBackgroundFillColorSecondaryBrush");
            foreach (var border in presetBorders)
            {
                border.Background = presetBrush;
            }

            remoteNoticeBorder.Background = AppTheme.Brush("SystemFillColorCautionBackgroundBrush");
            ownCard.BorderBrush = AppTheme.Brush("AccentFillColorDefaultBrush");
            // A thicker accent border sets the ② card apart from the other cards.
            ownCard.BorderThickness = new Thickness(2);
            peerOverrideNotice.BorderBrush = ThemeBrushes.Follow("WarningPanelBorderBrush");
            peerOverrideNotice.Background = AppTheme.Brush("SystemFillColorCautionBackgroundBrush");
        }
        catch (Exception ex)
        {
            AppLog.Warn("SyncCorrection", "theme brush apply failed", ex);
        }
    }

    /// <summary>
    /// A null position leaves the window where it is.
    /// </summary>
    public void MoveTo(PointInt32? position)
    {
        if (position is not null)
        {
            MoveWindow(position.Value);
        }
    }

    // ===== 動的表示の更新 =====
    private void RefreshDynamic()
    {
        // Redraws every live part of the window. Values that cannot be measured are -1, which the
        // loop bar, the total and the status line all treat as unknown.
        try
        {
            var manager = SessionManager.Instance;
            var session = AppSetting.Instance.sessionSetting;
            // The connection may be null when there is no client or no connection for this name.
            // The checks below then mark the segments and rates as unknown or waiting.
            var connection = manager.Client?.GetConnectionByName(peerName);
            // Raw mixer rate with no fallback. FramesToMs below receives it as is.
            int sampleRate = AudioMixer.SampleRate;
            // Wall-clock milliseconds used as the end of the 10-second window in the rate queries.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // 5 区間: 自分→相手 回線 / 相手の受信バッファ / 相手のマイク / 相手→自分 回線 / 自分の受信バッファ。
            // 回線は片道とも実 RTT/2。回線なし相手は不明。
            double netOwnToPeer = connection is { HasSplitLatency: true } ? Math.Max(0.0, connection.NetRttMs / 2.0) : -1.0;
            // Peer buffer and this side's raw buffer need split latency to be reported, just like
            // the network legs. The peer microphone needs only a connection.
            double peerReceiverBuffer = connection is { HasSplitLatency: true } ? Math.Max(0.0, connection.PeerDwellMs) : -1.0;
            double peerMic = connection is null ? -1.0 : Math.Max(0, connection.MicOffsetMs);
            double selfReceiverBuffer = connection is { HasSplitLatency: true } ? Math.Max(0.0, connection.RawSelfDwellMs) : -1.0;

            // The same one-way network figure fills both network segments, 0 and 3.
            double[] segmentValues = [netOwnToPeer, peerReceiverBuffer, peerMic, netOwnToPeer, selfReceiverBuffer];
            bool allKnown = true;
            double total = 0.0;
            // The total adds only the known values, but it is shown only when all five are known.
            // For example, 5, 10, 3, 5 and 8 give "合計 31 ms", while any -1 gives "合計 -".
            foreach (double value in segmentValues)
            {
                if (value < 0.0) { allKnown = false; continue; }
                total += value;
            }
            for (int i = 0; i < segmentValues.Length; i++)
            {
                double value = segmentValues[i];
                var column = loopBarGrid.ColumnDefinitions[i];
                // Each column is weighted by its milliseconds, so segments are sized in proportion
                // to their delay. Zero and unknown values get weight 1, so the segment stays
                // visible and keeps room for its text.
                column.Width = new GridLength(value > 0.0 ? value : 1.0, GridUnitType.Star);
                var labelColumn = loopLabelGrid.ColumnDefinitions[i];
                labelColumn.Width = new GridLength(value > 0.0 ? value : 1.0, GridUnitType.Star);
                // Known values are shown without decimals. Unknown values show "?".
                loopValueTexts[i].Text = value >= 0.0 ? $"{value:F0}" : "?";
                bool known = value >= 0.0;
                var segment = loopSegments[i];
                // Colour by position: 2 mic, 4 this side's buffer, 1 peer buffer, 0 and 3 network,
                // and the unknown brush whenever the value is negative.
                segment.Background = known
                    ? i == 2 ? LoopMicOrange : i == 4 ? LoopBlue : i == 1 ? LoopAmber : LoopGray
                    : LoopUnknown;
                // Only the blue own-buffer segment uses the contrasting text colour, and only when
                // its value is known.
                loopValueTexts[i].Foreground = known && i == 4 ? TextWhite : TextDark;
            }
            loopTotalText.Text = allKnown ? $"合計 {total:F0} ms" : "合計 -";

            // ① 相手側の状態行 (直近 10 秒)
            string peerBad = "計測待ち";
            if (connection is not null)
            {
                // Underrun rate over the last 10 000 ms. An invalid result keeps the "計測待ち"
                // placeholder.
                var remoteRate = connection.GetRemoteRate(now, 10000L);
                if (remoteRate.Valid)
                {
                    // The rate is scaled by 100 and shown with one decimal, with negatives shown
                    // as 0. For example, 0.023 becomes "2.3 %".
                    peerBad = $"{Math.Max(0.0, remoteRate.UnderrunRate) * 100.0:F1} %";
                }
            }
            peerStatusText.Text = $"相手の設定 {(peerReceiverBuffer >= 0.0 ? $"{peerReceiverBuffer:F1} ms" : "-")} ・ 相手側の音切れ {peerBad} (直近 10 秒)";
            // Seeds the request slider once from the measured peer buffer, clamped to 0.5 to 85 ms
            // to fit the slider. This happens only if nothing has seeded it yet.
            if (!requestSliderInitialized && peerReceiverBuffer >= 0.0)
            {
                // 情報取得前に手動で操作した値は上書きしない。
                requestMaxSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(Math.Clamp(peerReceiverBuffer, 0.5, 85.0));
                requestSliderInitialized = true;
            }
            var requestState = Room?.GetPeerBufferSenderState(peerName);
            // The room's own wording for the current request state. The fallback below is used
            // only when it is empty.
            string requestMessage = LSSS_Room.DescribePeerBufferSenderState(requestState);
            bool peerSupportsRequests = connection?.SupportsPeerBufferRequest == true;
            // When the peer lacks request support and no state is described, the message says
            // whether the peer's version was found too old or its capabilities are still being
            // checked.
            if (!peerSupportsRequests && string.IsNullOrEmpty(requestMessage))
            {
                requestMessage = connection?.PeerCapabilitiesKnown == true
                    ? "✕ 相手のバージョンが古く、頼めません (相手の更新が必要)"
                    : "相手の対応を確認しています…";
            }
            // Assigns the text only when it differs, so an unchanged message is not set again on
            // every tick.
            if (requestStateText.Text != requestMessage)
            {
                requestStateText.Text = requestMessage;
            }
            // The text blinks only while the request is awaiting consent or being sent. Any other state stops
            // the blink and restores the normal opacity.
            UpdateRequestPendingBlink(requestState?.Status is LSSS_Room.PeerBufferSenderStatus.AwaitingConsent
                or LSSS_Room.PeerBufferSenderStatus.Sending);
            // Sending and opening the editor both need peer support. Withdrawing needs a live
            // request.
            requestButton.IsEnabled = peerSupportsRequests;
            withdrawButton.IsEnabled = requestState?.IsLive == true;
            requestEditButton.IsEnabled = peerSupportsRequests;
            // The withdraw button is shown only while a request is live and the editor is closed.
            // OpenRequestEditor also hides it directly.
            withdrawButton.Visibility = requestState?.IsLive == true && requestEditor.Visibility == Visibility.Collapsed
                ? Visibility.Visible : Visibility.Collapsed;

            // この相手の通信状態 (ロースターの「通信」カラムと同じ指標と文言)
            if (flowMember is not null)
            {
                // Copies the member's communication texts and colour on each tick, so this section
                // follows the member's current figures.
                flowStatusText.Text = flowMember.CommsStateText;
                flowStatusText.Foreground = flowMember.CommsStateForeground;
                flowRttText.Text = flowMember.RttBottomText;
                flowTxText.Text = flowMember.TxBufferMsText;
                flowRxText.Text = flowMember.RxBufferMsText;
            }

            // Non-forced, so the global controls are redrawn only when the stored size or preset
            // changed, for example from the settings window.
            SyncGlobalBufferControls(force: false);

            // ② 自分側の状態行 (直近 10 秒)
            int? owned = session.GetPeerBufferOverrideSamples(peerName);
            // Effective size is the per-peer override when present, otherwise the global
            // jitterBufferSize.
            int effective = owned ?? session.jitterBufferSize;
            string ownedBad = "計測待ち";
            if (connection is not null)
            {
                var localRate = connection.GetLocalRate(now, 10000L);
                if (localRate.Valid)
                {
                    ownedBad = $"{Math.Max(0.0, localRate.UnderrunRate) * 100.0:F1} %";
                }
            }
            // The notice follows the stored override on each tick, whatever tab is showing.
            peerOverrideNotice.Visibility = owned.HasValue ? Visibility.Visible : Visibility.Collapsed;
            if (owned.HasValue)
            {
                // Converts frames to milliseconds with up to one decimal. For example, 480 frames
                // at 48000 Hz is 10 ms.
                peerOverrideNoticeText.Text = $"この相手だけ個別に設定されています ({PeerBufferRequestPolicy.FramesToMs(owned.Value, sampleRate):0.#} ms)";
            }
            ownStatusText.Text = $"自分の設定 {PeerBufferRequestPolicy.FramesToMs(effective, sampleRate):F1} ms {(owned.HasValue ? "(この相手だけの値)" : "(全体の既定値)")} ・ 自分側の音切れ {ownedBad} (直近 10 秒)";

            // An accepted request means this peer asked for a buffer size that is now applied
            // here. The notice shows its applied milliseconds and whether it auto-tunes.
            bool accepted = manager.AcceptedPeerBufferRequests.TryGet(peerName, out var acceptedRequest);
            remoteNoticeBorder.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
            if (accepted)
            {
                remoteNoticeText.Text = $"✉ {peerName} の希望で {acceptedRequest!.AppliedMs(sampleRate):F1} ms になっています" +
                    (acceptedRequest.AutoTune ? " (余裕があれば自動で削る)" : "");
            }

            // 相手の希望を適用中は受信バッファ欄を操作できない (タイミング補正は常時活性)
            bufferOverrideCheck.IsEnabled = !accepted;
            // The slider needs both: no accepted request and the override check box on. The SYNC
            // slider is never disabled here.
            bufferSlider.IsEnabled = !accepted && bufferOverrideCheck.IsChecked == true;
            resetBufferButton.IsEnabled = !accepted;
            foreach (var button in ownPresetButtons)
            {
                button.IsEnabled = !accepted;
            }
            // Keeps the editor's visibility matched to the check box on every tick.
            ownEditor.Visibility = bufferOverrideCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // 個別設定でなければ全体の値への追従だけ反映する
            if (!isApplying && bufferOverrideCheck.IsChecked != true)
            {
                // Without an override, the slider mirrors the global size. The guard makes the
                // resulting ValueChanged return without writing an override. The whole block is
                // skipped if another handler is already applying.
                isApplying = true;
                try
                {
                    bufferSlider.Value = BufferPosition(session.jitterBufferSize);
                }
                finally
                {
                    isApplying = false;
                }
                UpdateBufferValueText();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Turns the blink on or off. Only transitions act, so the storyboard is not restarted on every
    /// tick.
    /// </summary>
    private void UpdateRequestPendingBlink(bool pending)
    {
        // Windows の「アニメーション効果」が無効なら点滅させない。
        pending &= new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        // The animation setting is read on every call. If animations are turned off during a
        // blink, the next call sees false and stops it.
        if (pending == requestPendingBlinkActive)
        {
            return;
        }

        requestPendingBlinkActive = pending;
        if (!pending)
        {
            requestPendingBlink?.Stop();
            // Restores the base opacity, which is also the animation's starting value, so the text
            // does not stay dimmed mid-cycle.
            requestStateText.Opacity = 0.85;
            return;
        }

        // The storyboard and its single animation are built once and reused on later Begin calls.
        requestPendingBlink ??= new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        if (requestPendingBlink.Children.Count == 0)
        {
            // Fades from 0.85 to 0.25 over 0.7 s and back, forever, so one full cycle is 1.4 s.
            var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 0.85,
                To = 0.25,
                Duration = new Duration(TimeSpan.FromSeconds(0.7)),
                AutoReverse = true,
                RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, requestStateText);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");
            requestPendingBlink.Children.Add(animation);
        }
        requestPendingBlink.Begin();
    }

    private void UpdateRequestValueTexts()
    {
        // The draft is shown rounded to 0.1 ms and printed with up to two decimals.
        requestMaxValueText.Text = $"設定 {RequestMilliseconds:0.##} ms";
        bool automatic = requestAutoCheck.IsChecked == true;
        // The quality setting is shown only while auto tuning is on, since the note calls it the
        // value the peer's auto tuning keeps.
        requestQualityPanel.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
        requestQualityValueText.Text =
            $"許容する音切れ: {requestQualitySlider.Value:F1} events/sec (相手側の自動調整が守る値)";
        // The null check is needed because the slider change handlers can run during the
        // constructor, before the request preset buttons exist.
        for (int i = 0; i < requestPresetButtons.Length; i++)
        {
            if (requestPresetButtons[i] is not null)
            {
                // A preset is lit only when all three values match it. For example, 10 ms with
                // auto on and quality 1.0 lights C, while the same values with auto off light
                // none.
                requestPresetButtons[i].IsChecked =
                    Math.Abs(RequestMilliseconds - PresetMilliseconds[i]) < 0.01 && automatic == (i >= 2) &&
                    Math.Abs(requestQualitySlider.Value - (i == 3 ? 10.0 : i == 2 ? 1.0 : 0.1)) < 0.01;
            }
        }
    }

    private void SendRequest()
    {
        // Without the room page nothing can be sent, and the state text says the room screen is
        // not open.
        var room = Room;
        if (room is null)
        {
            requestStateText.Text = "ルーム画面が開いていません";
            return;
        }
        // True closes the editor. False writes a "peer not found" message. The refresh that
        // follows then updates the state line and buttons from the room's request state.
        if (room.SendPeerBufferRequest(
            peerName, RequestMilliseconds, requestAutoCheck.IsChecked == true, requestQualitySlider.Value))
        {
            CloseRequestEditor();
        }
        else
        {
            requestStateText.Text = "相手が見つかりません (退室した可能性)";
        }
        RefreshDynamic();
    }

    /// <summary>
    /// Asks the room to withdraw the request for this peer, then refreshes the buttons and state
    /// text at once.
    /// </summary>
    private void Withdraw()
    {
        Room?.WithdrawPeerBufferRequest(peerName);
        RefreshDynamic();
    }

    private void OpenRequestEditor()
    {
        // Snapshot used by Cancel. It also marks the slider as initialized, so a measurement
        // arriving while the user edits cannot move it.
        requestDraftBackup = (
            requestMaxSlider.Value, requestAutoCheck.IsChecked == true, requestQualitySlider.Value);
        // Seeding by measurement is turned off for good from this point, even if the editor is
        // cancelled.
        requestSliderInitialized = true;
        requestEditor.Visibility = Visibility.Visible;
        requestEditButton.Visibility = Visibility.Collapsed;
        withdrawButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides the editor and shows the edit button again. The withdraw button comes back on the next
    /// refresh if a request is still live.
    /// </summary>
    private void CloseRequestEditor()
    {
        requestEditor.Visibility = Visibility.Collapsed;
        requestEditButton.Visibility = Visibility.Visible;
        UpdateRequestValueTexts();
    }
    // ===== 操作部品 =====
    private Border CreateCard(UIElement content)
    {
        // Each card uses the app's SettingsCardStyle resource, with fixed padding and a top gap
        // between cards.
        return new Border
        {
            Style = (Style)Application.Current.Resources["SettingsCardStyle"],
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 0),
            Child = content,
        };
    }

    /// <summary>
    /// Builds one row of four equal toggle buttons labelled A to D, with a name and milliseconds
    /// from PresetMilliseconds. With request true, C and D add "以下" to the millisecond text.
    /// </summary>
    private Border CreatePresetButtons(
        ToggleButton[] buttons, Action<int> select, bool request)
    {
        var panel = new Grid { ColumnSpacing = 4 };
        // Must have as many entries as the buttons array and PresetMilliseconds. All three hold
        // four here.
        string[] names = ["高音質トーク", "低遅延で合奏", "もっと低遅延", "極限低遅延"];
        for (int i = 0; i < buttons.Length; i++)
        {
            // Copied per iteration, so each click closure captures its own index rather than the
            // shared loop variable.
            int index = i;
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stack = new StackPanel { Spacing = 3 };
            stack.Children.Add(new TextBlock
            {
                Text = ((char)('A' + i)).ToString(), FontSize = 18,
                TextAlignment = TextAlignment.Left,
            });
            stack.Children.Add(new TextBlock
            {
                Text = names[i], FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"{PresetMilliseconds[i]}ms{(request && i >= 2 ? "以下" : "")}",
                FontSize = 12, TextAlignment = TextAlignment.Left,
            });
            var button = new ToggleButton
            {
                Content = stack,
                MinHeight = 104,
                Padding = new Thickness(3, 6, 3, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // A click passes the index to the caller's action. The toggle state the click sets is
            // later overwritten by the method that recomputes which preset is lit.
            button.Click += (_, _) => select(index);
            buttons[i] = button;
            Grid.SetColumn(button, i);
            panel.Children.Add(button);
        }
        var border = new Border
        {
            Padding = new Thickness(6),
            CornerRadius = UiStyles.OverlayCorner,
            Child = panel,
        };
        // Stored so ApplyThemeBrushes can paint this frame now and after theme changes.
        presetBorders.Add(border);
        return border;
    }

    /// <summary>
    /// Returns the first member that is neither this side nor a dummy and whose name matches
    /// exactly with ordinal comparison, or null when none matches.
    /// </summary>
    private static RoomMemberViewModel? FindMember(IEnumerable<RoomMemberViewModel> members, string name)
    {
        foreach (var member in members)
        {
            if (!member.IsSelf && !member.IsDummy && string.Equals(member.Name, name, StringComparison.Ordinal))
            {
                return member;
            }
        }
        return null;
    }

    // 通信セクション (ロースターの通信カラムと同じ指標の読み出し)
    private UIElement CreateFlowSection()
    {
        // Without a member, returns just the header and a notice, not wrapped in a card. Otherwise
        // the figures below are refreshed by RefreshDynamic.
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(CreateSectionHeader("通信状態"));
        if (flowMember is null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "この相手はルームに居ません",
                FontSize = 12,
                Opacity = 0.72,
            });
            return stack;
        }

        // Header row: the member's state text on the left and the round-trip text on the right.
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(flowRttText, 1);
        ToolTipService.SetToolTip(flowRttText, "往復 (実際の音声、ミリ秒)");
        header.Children.Add(flowStatusText);
        header.Children.Add(flowRttText);
        stack.Children.Add(header);

        // Three columns: a 16-pixel icon column, the animated flow filling the middle, and a
        // 56-pixel column for the buffer texts. Two rows hold sending (up) and receiving (down).
        var body = new Grid { ColumnSpacing = 6 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        var symbols = Application.Current.Resources["SymbolThemeFontFamily"] as Microsoft.UI.Xaml.Media.FontFamily;
        var up = new FontIcon { Glyph = "\uE724", FontSize = 12, Foreground = ThemeBrushes.Follow("NetSendBrush"), VerticalAlignment = VerticalAlignment.Top };
        var down = new FontIcon { Glyph = "\uE7F6", FontSize = 12, Foreground = ThemeBrushes.Follow("NetReceiveBrush"), VerticalAlignment = VerticalAlignment.Top };
        if (symbols is not null)
        {
            up.FontFamily = symbols;
            down.FontFamily = symbols;
        }
        AutomationProperties.SetName(up, "送信 (自分 → 相手)");
        AutomationProperties.SetName(down, "受信 (相手 → 自分)");
        Grid.SetRow(down, 1);
        // Flow view bound to the same member. It spans both rows, between the direction icons and
        // the buffer figures.
        var bead = new NetFlowHost
        {
            Member = flowMember,
            Compact = false,
            Height = 36,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(bead, 1);
        Grid.SetRowSpan(bead, 2);
        Grid.SetColumn(flowTxText, 2);
        Grid.SetColumn(flowRxText, 2);
        Grid.SetRow(flowRxText, 1);
        flowTxText.VerticalAlignment = VerticalAlignment.Top;
        flowRxText.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(up);
        body.Children.Add(down);
        body.Children.Add(bead);
        body.Children.Add(flowTxText);
        body.Children.Add(flowRxText);
        stack.Children.Add(body);

        // Explains the flow view; it is followed by the card wrapping.
        stack.Children.Add(new TextBlock
        {
            Text = "粒は左が自分で右が相手側としてお互いの音声の流れを表しています。途中で消える粒と × は届かず、橙の粒は間に合わず。管の下の帯は直近 20 秒 (右が新しい)",
            FontSize = 11, Opacity = 0.62, TextWrapping = TextWrapping.Wrap,
        });
        return CreateCard(stack);
    }
    // タブ ②: 共通 / この相手だけ (Segoe アイコン＋文言)
    private void SetupTabButton(ToggleButton button, string glyph, string text, int column, bool peer)
    {
        // The tab icon uses the symbol font when that resource resolves. Otherwise it keeps the
        // default font.
        var icon = new FontIcon { Glyph = glyph, FontSize = 14 };
        var symbols = Application.Current.Resources["SymbolThemeFontFamily"] as Microsoft.UI.Xaml.Media.FontFamily;
        if (symbols is not null)
        {
            icon.FontFamily = symbols;
        }
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { icon, new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } },
        };
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.MinHeight = 36;
        button.Padding = new Thickness(6, 4, 6, 4);
        AutomationProperties.SetName(button, text);
        // Clicking either tab sets the selection and redraws both toggles, so they act as a pair.
        // Clicking the tab that is already selected leaves it checked.
        button.Click += (_, _) =>
        {
            peerTabSelected = peer;
            UpdateOwnTabs();
        };
        Grid.SetColumn(button, column);
        ownTabs.Children.Add(button);
    }

    /// <summary>
    /// Exactly one tab is checked and exactly one of the two panels is visible, both following
    /// peerTabSelected.
    /// </summary>
    private void UpdateOwnTabs()
    {
        commonTabButton.IsChecked = !peerTabSelected;
        peerTabButton.IsChecked = peerTabSelected;
        commonPanel.Visibility = peerTabSelected ? Visibility.Collapsed : Visibility.Visible;
        peerPanel.Visibility = peerTabSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    // A 高音質トーク / B 低遅延で合奏 / C もっと低遅延 / D 極限低遅延
    private void ApplyGlobalPreset(int index)
    {
        // The button index 0 to 3 is cast straight to AppSetting.AudioPreset, so the enum's order
        // decides which preset each button applies. Any failure is logged as a warning and not
        // thrown.
        try
        {
            var settings = AppSetting.Instance;
            // The preset is applied for the ASIO sample rate in the settings. Afterwards the mixer
            // is updated, the settings are saved, and the settings window reloads its buffer
            // controls.
            AppSetting.ApplyAudioPreset(settings.sessionSetting, (AppSetting.AudioPreset)index,
                settings.asioSetting.sampleRate);
            ApplyRuntimeSettings();
            ReloadSettingWindowBufferControls();
            AppLog.Info("SyncCorrection", $"buffer preset {(AppSetting.AudioPreset)index} from the adjust window");
        }
        catch (Exception ex)
        {
            AppLog.Warn("SyncCorrection", "applying buffer preset failed", ex);
        }

        // Forced even after a failure, so the lit preset, slider and text show what is actually
        // stored.
        SyncGlobalBufferControls(force: true);
    }

    // 共通タブのスライダー = 設定画面の通信バッファと同じ値を編集する
    private void ApplyGlobalBufferFromSlider()
    {
        // Returns when the slider was moved by code, for example by SyncGlobalBufferControls or a
        // preset, so that move is not saved as a custom size.
        if (isApplying)
        {
            return;
        }
        isApplying = true;
        try
        {
            var settings = AppSetting.Instance.sessionSetting;
            // Position to samples. For example, the position for 10 ms at 48000 Hz gives 480
            // samples.
            int samples = RoundBufferSamples(globalSlider.Value);
            // An unchanged size returns early. The finally block still clears the guard, but the
            // forced redraw at the end is skipped.
            if (samples == settings.jitterBufferSize)
            {
                return;
            }
            settings.jitterBufferSize = samples;
            // The adaptive minimum follows the new size, and the preset becomes "Custom", so a
            // hand-set size no longer counts as a named preset.
            settings.adaptiveMinSamples = samples;
            settings.bufferPreset = "Custom";
            ApplyRuntimeSettings();
            ReloadSettingWindowBufferControls();
        }
        finally
        {
            isApplying = false;
        }
        // Runs after the guard is cleared, so the redraw may move the slider to the stored size
        // under its own guard.
        SyncGlobalBufferControls(force: true);
    }

    // 全体バッファ欄の表示を設定値へ追従させる
    private void SyncGlobalBufferControls(bool force)
    {
        // Redraws the global preset toggles, slider and text from the stored settings. With force
        // false it returns early when neither size nor preset changed since the last draw.
        var stored = AppSetting.Instance;
        var session = stored.sessionSetting;
        if (!force && session.jitterBufferSize == shownGlobalSamples
            && string.Equals(session.bufferPreset, shownGlobalPresetSetting, StringComparison.Ordinal))
        {
            return;
        }
        shownGlobalSamples = session.jitterBufferSize;
        shownGlobalPresetSetting = session.bufferPreset;

        // The name is resolved for the ASIO sample rate in the settings. The code below compares
        // it with "A" to "D", "Custom" and "Auto".
        string resolvedPreset = AppSetting.ResolveBufferPresetName(session, stored.asioSetting.sampleRate);
        for (int i = 0; i < globalPresetButtons.Length; i++)
        {
            if (globalPresetButtons[i] is not null)
            {
                // Lights the button whose letter equals the resolved name. "Custom" and "Auto"
                // light none.
                globalPresetButtons[i].IsChecked = resolvedPreset == ((char)('A' + i)).ToString();
            }
        }
        // The slider is moved only when no other handler is applying. Setting the guard here makes
        // ApplyGlobalBufferFromSlider return on the resulting event.
        if (!isApplying)
        {
            isApplying = true;
            try
            {
                globalSlider.Value = BufferPosition(session.jitterBufferSize);
            }
            finally
            {
                isApplying = false;
            }
        }
        // Uses the fallback rate, so the text never divides by zero. For example, 480 samples at
        // 48000 Hz shows "10 ms（480 サンプル）".
        double ms = session.jitterBufferSize * 1000.0 / BufferSampleRate;
        globalValueText.Text = $"共通の値: {ms:0.##} ms（{session.jitterBufferSize} サンプル）・{(resolvedPreset == "Custom" ? "カスタム" : resolvedPreset == "Auto" ? "オート（上限）" : "プリセット " + resolvedPreset)}";
    }

    /// <summary>
    /// Tells an open settings window to reload its buffer controls. Nothing happens when that
    /// window is not open.
    /// </summary>
    private static void ReloadSettingWindowBufferControls()
    {
        var setting = LSSS_Setting.Instance;
        if (setting is null)
        {
            return;
        }
        // Calls directly when already on the settings window's thread. Otherwise it queues the
        // reload on that window's dispatcher.
        if (setting.DispatcherQueue.HasThreadAccess)
        {
            setting.ReloadBufferControlsFromSettings();
        }
        else
        {
            setting.DispatcherQueue.TryEnqueue(setting.ReloadBufferControlsFromSettings);
        }
    }

    /// <summary>
    /// Bold section title with a small top margin. Callers that place it in a row reset the margin.
    /// </summary>
    private static TextBlock CreateSectionHeader(string text)
    {
        var header = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
        };
        return header;
    }

    /// <summary>区切りの見出し (太字) と、その欄に何が出るかの説明 (見出しと同じ行) を 1 つにする。</summary>
    private static StackPanel CreateGroupHeader(string title, string caption)
    {
        // Clears the section header's top margin, because the row carries its own 10-pixel top
        // margin.
        var header = CreateSectionHeader(title);
        header.Margin = new Thickness(0);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                header,
                new TextBlock
                {
                    Text = caption, FontSize = 11, Opacity = 0.62,
                    VerticalAlignment = VerticalAlignment.Bottom,
                },
            },
        };
    }

    /// <summary>
    /// Three-column row: label, slider stretched in the middle, and the value text on the right. It
    /// sets the value text's vertical alignment and adds all three children.
    /// </summary>
    private static Grid CreateLabeledSlider(string label, Slider slider, TextBlock valueText)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        valueText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(text);
        grid.Children.Add(slider);
        grid.Children.Add(valueText);
        return grid;
    }

    /// <summary>
    /// One legend entry: a 10-pixel colour square beside a short caption.
    /// </summary>
    private static StackPanel CreateLegend(Microsoft.UI.Xaml.Media.Brush brush, string text)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new Border { Width = 10, Height = 10, Background = brush, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, FontSize = 11, Foreground = ThemeBrushes.TextSecondary, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    /// <summary>
    /// Three equal columns for the left, centre and right captions under a slider.
    /// </summary>
    private static Grid CreateRangeLabels(string left, string center, string right)
    {
        // The negative top margin pulls the captions up under the slider above.
        var grid = new Grid { Margin = new Thickness(0, -8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(CreateRangeLabel(left, 0, HorizontalAlignment.Left));
        grid.Children.Add(CreateRangeLabel(center, 1, HorizontalAlignment.Center));
        grid.Children.Add(CreateRangeLabel(right, 2, HorizontalAlignment.Right));
        return grid;
    }

    private static TextBlock CreateRangeLabel(string text, int column, HorizontalAlignment alignment)
    {
        var label = new TextBlock { Text = text, FontSize = 11, Opacity = 0.62, HorizontalAlignment = alignment };
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// Any failure getting or sizing the AppWindow is ignored, so the window keeps the system's
    /// default size and place.
    /// </summary>
    private void ResizeAndMoveWindow(int width, int height, PointInt32? position)
    {
        try
        {
            var appWindow = GetAppWindow();
            // Resizes in device-independent pixels via WindowDpi, then moves the window only when
            // a position was given.
            WindowDpi.ResizeDips(appWindow, width, height);
            if (position is not null) { appWindow.Move(position.Value); }
        }
        catch { }
    }

    private void MoveWindow(PointInt32 position)
    {
        try { GetAppWindow().Move(position); }
        catch { }
    }

    /// <summary>
    /// Goes from the window's HWND to its WindowId and then to the AppWindow used for sizing and
    /// moving.
    /// </summary>
    private AppWindow GetAppWindow()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        return AppWindow.GetFromWindowId(windowId);
    }

    /// <summary>
    /// Per-peer override when stored, otherwise the global jitterBufferSize. The same rule is used
    /// in RefreshDynamic and UpdateBufferValueText.
    /// </summary>
    private int GetEffectiveBufferSamples()
    {
        return AppSetting.Instance.sessionSetting.GetPeerBufferOverrideSamples(peerName)
            ?? AppSetting.Instance.sessionSetting.jitterBufferSize;
    }

    /// <summary>
    /// Slider position to milliseconds to samples, rounded. For example, 20 ms at 48000 Hz gives
    /// 960 samples.
    /// </summary>
    private static int RoundBufferSamples(double position)
    {
        return (int)Math.Round(BufferLayoutPolicy.MillisecondsFromPosition(position) * BufferSampleRate / 1000.0);
    }

    /// <summary>
    /// Returns under the guard, so ResetBufferToDefault can clear the check box itself without this
    /// handler running.
    /// </summary>
    private void ApplyBufferOverrideCheckChanged()
    {
        if (isApplying)
        {
            return;
        }
        isApplying = true;
        try
        {
            bool enabled = bufferOverrideCheck.IsChecked == true;
            bufferSlider.IsEnabled = enabled;
            ownEditor.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // Turning the override on stores the slider's current position, which is the global
            // size it was mirroring, as this peer's value.
            if (enabled)
            {
                int samples = RoundBufferSamples(bufferSlider.Value);
                AppSetting.Instance.sessionSetting.SetPeerBufferOverrideSamples(peerName, samples);
            }
            else
            {
                // Clearing the override then moves the slider back to the global size. The guard
                // makes the slider's handler return on that move.
                AppSetting.Instance.sessionSetting.SetPeerBufferOverrideSamples(peerName, null);
                bufferSlider.Value = BufferPosition(AppSetting.Instance.sessionSetting.jitterBufferSize);
            }

            // Both branches push the change to the mixer, save the settings, and refresh the text.
            ApplyRuntimeSettings();
            UpdateBufferValueText();
        }
        finally
        {
            isApplying = false;
        }
    }

    private void ApplyBufferOverrideFromSlider()
    {
        if (isApplying)
        {
            return;
        }
        isApplying = true;
        try
        {
            // Without an override the slider only mirrors the global size, so a move just
            // refreshes the text and stores nothing.
            if (bufferOverrideCheck.IsChecked != true)
            {
                UpdateBufferValueText();
                return;
            }

            int samples = RoundBufferSamples(bufferSlider.Value);
            AppSetting.Instance.sessionSetting.SetPeerBufferOverrideSamples(peerName, samples);
            ApplyRuntimeSettings();
            UpdateBufferValueText();
        }
        finally
        {
            isApplying = false;
        }
    }

    private void ResetBufferToDefault()
    {
        if (isApplying)
        {
            return;
        }
        isApplying = true;
        try
        {
            // Clears the override before unchecking, and the check handler returns under the
            // guard. The editor's visibility is then fixed by the next RefreshDynamic.
            AppSetting.Instance.sessionSetting.SetPeerBufferOverrideSamples(peerName, null);
            bufferOverrideCheck.IsChecked = false;
            bufferSlider.IsEnabled = false;
            int defaultSamples = AppSetting.Instance.sessionSetting.jitterBufferSize;
            bufferSlider.Value = BufferPosition(defaultSamples);
            ApplyRuntimeSettings();
            UpdateBufferValueText();
        }
        finally
        {
            isApplying = false;
        }
    }

    /// <summary>
    /// Rounds the slider to whole milliseconds and clamps it, then stores, applies and shows it.
    /// </summary>
    private void ApplySyncCorrectionFromSlider()
    {
        if (isApplying)
        {
            return;
        }
        isApplying = true;
        try
        {
            int correction = Math.Clamp((int)Math.Round(syncSlider.Value), MinSyncCorrectionMs, MaxSyncCorrectionMs);
            // Snaps a fractional slider value to the stored integer, for example 12.6 to 13. The
            // guard makes the resulting event return.
            if (Math.Abs(syncSlider.Value - correction) > 0.01)
            {
                syncSlider.Value = correction;
            }
            AppSetting.Instance.sessionSetting.SetPeerDelayCorrectionMs(peerName, correction);
            ApplyRuntimeSettings();
            UpdateSyncValueText();
        }
        finally
        {
            isApplying = false;
        }
    }

    /// <summary>
    /// Pushes all settings to the mixer, saves them, and asks the room page to recompute its sync
    /// delay now. Every setting change in this window ends here.
    /// </summary>
    private void ApplyRuntimeSettings()
    {
        SessionManager.Instance.ApplyAudioMixerSettings(AppSetting.Instance);
        AppSetting.Instance.Save();
        Room?.RefreshSyncDelayNow();
    }

    private void UpdateBufferValueText()
    {
        int? owned = AppSetting.Instance.sessionSetting.GetPeerBufferOverrideSamples(peerName);
        int effective = owned ?? AppSetting.Instance.sessionSetting.jitterBufferSize;
        // Uses the mixer's raw rate and shows 0 ms when it is unknown. The preset match below uses
        // the fallback rate instead.
        double ms = AudioMixer.SampleRate > 0 ? effective * 1000.0 / AudioMixer.SampleRate : 0.0;
        string label = owned.HasValue ? "この相手だけの値" : "既定値";
        bufferValueText.Text = $"{label}: {ms:0.##} ms（{effective} サンプル）";
        for (int i = 0; i < ownPresetButtons.Length; i++)
        {
            if (ownPresetButtons[i] is not null)
            {
                // A preset is lit only for an override that exactly equals the preset in samples.
                // For example, C at 48000 Hz is 480 samples.
                ownPresetButtons[i].IsChecked = owned.HasValue
                    && effective == (int)Math.Round(PresetMilliseconds[i] * BufferSampleRate / 1000.0);
            }
        }
    }

    private void UpdateSyncValueText()
    {
        int correction = AppSetting.Instance.sessionSetting.GetPeerDelayCorrectionMs(peerName);
        // Zero gets its own text because with the "+#;-#" format zero would print as just "+".
        // Other values get an explicit sign, for example +25 or -40.
        syncValueText.Text = correction == 0
            ? "SYNC 補正: 0 ms"
            : $"SYNC 補正: {correction:+#;-#} ms";
    }
}
