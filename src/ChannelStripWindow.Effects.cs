/*
 * Builds the microphone auto-setup page of the channel strip window and keeps it in step with the
 * status published by MicAutoSetupController. BuildAutoSetupPage subscribes to the controller's
 * Changed event, and DetachAutoSetup unsubscribes. Each change queues RefreshAutoSetupPage onto
 * the window's dispatcher. That method rebuilds the page's children only when a key made from the
 * status changes, picking a builder by phase. Progress text and bar are updated on every call. The
 * chosen style and the mute flag live in fields, so they survive rebuilds and are handed to the
 * controller's Start call.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI;
using PribeZa.EffectPresets;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    /// <summary>
    /// Container every builder writes into. It stays null until BuildAutoSetupPage runs, and
    /// RefreshAutoSetupPage and ShowAutoSetupError do nothing while it is null.
    /// </summary>
    private StackPanel autoSetupBody;
    /// <summary>
    /// Set only by BuildMeasuring and nulled on every rebuild, so the per-call progress update
    /// touches only controls that are currently on the page.
    /// </summary>
    private ProgressBar autoSetupProgress;
    private TextBlock autoSetupProgressText;
    /// <summary>
    /// Status key of the last rebuild. Setting it to a value no real key can equal forces the next
    /// refresh to rebuild.
    /// </summary>
    private string autoSetupRenderedKey;
    /// <summary>
    /// Style chosen on the idle page. It is held here because the idle page is recreated on each
    /// rebuild.
    /// </summary>
    private MicAutoSetupStyle autoSetupStyle;
    private bool autoSetupMuteSend;
    /// <summary>
    /// The same delegate instance must be kept so that DetachAutoSetup can remove it from the
    /// controller's Changed event.
    /// </summary>
    private System.Action autoSetupChangedHandler;

    private const double CurveMinHz = 20d;
    private const double CurveMaxHz = 20000d;
    private const double CurveMaxDb = 15d;
    private const int CurvePointCount = 140;
    private const double SliderUnits = 1000d;
    private readonly string peerName;
    private readonly StripTarget target;
    private readonly ToggleSwitch enableSwitch;
    private readonly ComboBox presetBox;
    private readonly EffectPresetPicker eqPresetPicker;
    private EffectPresetPicker vcPresetPicker;
    private readonly CheckBox hpfCheck;
    private readonly ToggleSwitch gateSwitch;
    private readonly ToggleSwitch reverbSwitch;
    private readonly GateBar gateBar;
    private readonly ToggleSwitch deEssSwitch;
    private readonly TextBlock deEssGrText;
    private readonly CheckBox deEssListenCheck;
    private readonly ToggleSwitch enhancerSwitch;
    private readonly CheckBox enhancerListenCheck;
    private readonly ToggleSwitch delaySwitch;
    private readonly CheckBox delayPingPongCheck;
    private readonly NumberBox delayBpmBox;
    private readonly CheckBox useRoomReverbCheck;
    private readonly Expander roomExpanderRef;
    private readonly ComboBox reverbPresetBox;
    private readonly System.Collections.Generic.List<Control> reverbQualitySliders;
    private readonly StackPanel followNote;
    private readonly Button resetButton;
    private readonly TextBlock eqCurveNote;
    private readonly TextBlock compCurveNote;
    private readonly TextBlock limCurveNote;
    private readonly CheckBox followMonitorCheck;
    private readonly StackPanel followNoteMaster;
    private Grid pageHost;
    private readonly System.Collections.Generic.Dictionary<string, FrameworkElement> pages;
    private readonly System.Collections.Generic.Dictionary<string, TextBlock> navValueTexts;
    private readonly System.Collections.Generic.List<(NavigationViewItem, TextBlock, string, string, string)> navLabels;
    private readonly System.Collections.Generic.Dictionary<string, MiniSwitch> navSwitches;
    private const double NavSwitchSlotWidth = 29.5;
    private const double NarrowWindowWidth = 560d;
    private const double MinimumWindowHeight = 560d;
    private const double RailItemHeight = 34d;
    private const double RailWidth = 176d;
    private const double NarrowRailWidth = 164d;
    private const double PageSidePadding = 28d;
    private const double GraphBesideKnobsWidth = 470d;
    private const double EqBandsOneRowWidth = 400d;
    private const double SideGraphSize = 170d;
    private bool? railIsShort;
    private bool? graphsBesideKnobs;
    private bool? bandsInOneRow;
    private readonly System.Collections.Generic.List<(Grid, FrameworkElement, FrameworkElement)> graphSplits;
    private Grid eqBandsGrid;
    private readonly System.Collections.Generic.List<FrameworkElement> eqBandCells;
    private TextBlock routeLabel;
    private const double GrBarFullScaleDb = 12.5;
    private NavigationView navView;
    private NavigationViewItem voiceChangerNavItem;
    private bool voiceChangerRevealed;
    private TextBlock pageTitle;
    private ScrollViewer pageScroll;
    private readonly ScaleTransform compGrScale;
    private readonly ScaleTransform limiterGrScale;
    private readonly ToggleSwitch compSwitch;
    private readonly TextBlock grText;
    private readonly ToggleSwitch limiterSwitch;
    private readonly TextBlock limiterGrText;
    private readonly TextBlock clampWarnText;
    private const double LimGraphMinDb = -36d;
    private const double LimGraphMaxDb = 12d;
    private const int LimCurvePointCount = 80;
    private readonly Border limHost;
    private readonly Canvas limGridCanvas;
    private readonly Canvas limCurveCanvas;
    private readonly Polyline limCurveLine;
    private readonly Ellipse limLiveDot;
    private DispatcherTimer grTimer;
    private bool reportedMeterUpdateFailure;
    private const double CompGraphMinDb = -60d;
    private const double CompGraphMaxDb = 6d;
    private const int CompCurvePointCount = 100;
    private readonly Border compHost;
    private readonly Canvas compGridCanvas;
    private readonly Canvas compCurveCanvas;
    private readonly Polyline compCurveLine;
    private readonly Line compThresholdLine;
    private readonly TextBlock compThresholdLabel;
    private readonly Ellipse compLiveDot;
    private readonly PanBar panBar;
    private readonly Canvas gridCanvas;
    private readonly Canvas curveCanvas;
    private readonly Polyline curveLine;
    private readonly Border curveHost;
    private readonly BiquadCoeffs[] curveBands;
    private readonly Ellipse[] curveHandles;
    private readonly EqSpectrumOverlay eqSpectrum;
    private int dragBand;
    private readonly RotaryKnob hpfSlider;
    private readonly System.Collections.Generic.List<System.Action> controlRefreshers;
    private bool isApplying;
    private bool committing;
    private bool probingDefaults;
    private const double KnobCellWidth = 72d;
    private const double BandKnobSize = 56d;
    private const double SubKnobSize = 52d;
    internal const string KnobHelp = "上か右へドラッグで回します (Shift で細かく)。ダブルクリックで初期値、右クリックで数値を入力します。";
    private ToggleSwitch nsSwitch;
    private ToggleButton[] nsStrengthButtons;
    private Button nsRelearnButton;
    private TextBlock nsStatusText;
    private NoiseSpectrumView nsSpectrumView;
    private readonly TextBlock latencyFooterText;
    private ToggleSwitch vcSwitch;
    private ComboBox vcPresetBox;
    private ToggleButton[] vcBankButtons;
    private TextBox vcBankNameBox;
    private ComboBox vcRangeBox;
    private ComboBox vcResponseBox;
    private ComboBox vcDetectBox;
    private ComboBox vcModeBox;
    private TextBlock vcLatencyText;
    private TextBlock vcWarningText;
    private TextBlock vcDiagnosticsText;
    private VoiceChangerScopeView vcScopeView;
    private ToggleSwitch pluginSwitch;
    private ComboBox pluginFailCombo;
    private StackPanel pluginSlotList;
    private TextBlock pluginStatusText;
    private TextBlock pluginLatencyText;
    private StackPanel pluginAddPanel;
    private TextBox pluginFilterBox;
    private ListView pluginCandidateList;
    private TextBlock pluginScanText;
    private Button pluginRescanButton;
    private System.Threading.CancellationTokenSource pluginScanCts;
    private System.Action pluginChangedHandler;
    private string pluginRenderedKey;

    private StackPanel BuildAutoSetupPage()
    {
        autoSetupBody = new StackPanel { Spacing = 10 };
        // Changed is not handled inline: the refresh is queued on this window's dispatcher queue,
        // and the null-conditional skips it when the window has no queue.
        autoSetupChangedHandler = () => DispatcherQueue?.TryEnqueue(RefreshAutoSetupPage);
        MicAutoSetupController.Instance.Changed += autoSetupChangedHandler;
        // Renders the current status right away instead of waiting for the first Changed event.
        RefreshAutoSetupPage();
        return CreatePage(autoSetupBody);
    }

    private void DetachAutoSetup()
    {
        // Clearing the field afterwards makes a second call a no-op rather than a second removal.
        if (autoSetupChangedHandler is not null)
            MicAutoSetupController.Instance.Changed -= autoSetupChangedHandler;
        autoSetupChangedHandler = null;
    }

    private void RefreshAutoSetupPage()
    {
        // Changed can fire before the page exists; without this guard the builders would write
        // into a null panel.
        if (autoSetupBody is null) return;
        MicAutoSetupStatus s = MicAutoSetupController.Instance.Status;
        // The key leaves out StepElapsed and StepSeconds, so timer ticks alone never rebuild the
        // page. Adopted is sorted so the same set in a different order does not cause a rebuild.
        // appliedAt is included so applying or reverting refreshes the idle page's previous-run
        // section.
        string key = $"{s.Phase}|{s.Step}|{s.Attempt}|{s.Issue}|{s.Error}|{s.PreviewAfter}|"
                     + string.Join(",", s.Adopted.OrderBy(x => x))
                     + "|" + AppSetting.Instance.sessionSetting.micAutoSetup?.appliedAt;
        if (key != autoSetupRenderedKey)
        {
            autoSetupRenderedKey = key;
            autoSetupBody.Children.Clear();
            // Dropped before building so a phase without a progress bar leaves both null and the
            // update below is skipped.
            autoSetupProgress = null;
            autoSetupProgressText = null;
            switch (s.Phase)
            {
                // Preparing reuses the measuring view; BuildMeasuring shows its bar as
                // indeterminate in that phase.
                case MicAutoSetupPhase.Preparing:
                case MicAutoSetupPhase.Measuring: BuildMeasuring(s); break;
                case MicAutoSetupPhase.Analyzing: BuildAnalyzing(); break;
                case MicAutoSetupPhase.Ready: BuildReady(s); break;
                case MicAutoSetupPhase.Failed: BuildFailed(s); break;
                default: BuildIdle(); break;
            }
        }
        // Runs on every refresh, rebuilt or not. The StepSeconds check avoids dividing by zero.
        // Example: StepSeconds 10 and StepElapsed 3.2 give 32 percent and "あと 7 秒" (ceiling of
        // 6.8). An overrun to 12 clamps to 100 and shows 0 seconds.
        if (autoSetupProgress is not null && s.StepSeconds > 0)
        {
            autoSetupProgress.Value = Math.Clamp(s.StepElapsed / s.StepSeconds * 100, 0, 100);
            if (autoSetupProgressText is not null)
                autoSetupProgressText.Text =
                    $"あと {Math.Max(0, Math.Ceiling(s.StepSeconds - s.StepElapsed)):0} 秒";
        }
    }

    private void BuildIdle()
    {
        StackPanel p = autoSetupBody;
        p.Children.Add(UiStyles.WithRole(new TextBlock { Text = "マイクのおまかせ調整", TextWrapping = TextWrapping.Wrap }, TextRole.SectionHeader));
        p.Children.Add(Caption("黙る・話す・歌うを合わせて 30 秒ほど測ると、"
            + "ノイズ除去・EQ・ゲート・ディエッサー・コンプ・リミッター・マイク音量を決めます。"
            + "決めた値は聞き比べてから、段ごとに選んで適用できます。"
            + "ボイスチェンジャー・リバーブ・ディレイ・パンは変えません。"));

        // 仕上がりの好み (3 択)
        p.Children.Add(UiStyles.WithRole(new TextBlock { Text = "仕上がり", TextWrapping = TextWrapping.Wrap }, TextRole.Body));
        // styles and styleLines are parallel arrays and must stay the same length and order,
        // because index i pairs a style with its description.
        MicAutoSetupStyle[] styles = { MicAutoSetupStyle.Natural, MicAutoSetupStyle.Clear, MicAutoSetupStyle.Broadcast };
        string[] styleLines =
        {
            "マイクのくせだけを直し、声の感じは変えません",
            "こもりを少し引き、抜けを少し足します",
            "くっきり + 音圧を高めにします (配信で埋もれにくい)",
        };
        Grid pick = new() { ColumnSpacing = 6 };
        ToggleButton[] buttons = new ToggleButton[styles.Length];
        // Each style gets a star-sized column, so the buttons share the width equally.
        for (int i = 0; i < styles.Length; i++)
        {
            pick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The loop variable is copied so each Click handler captures its own style; capturing
            // i would leave every handler with the final loop value.
            MicAutoSetupStyle value = styles[i];
            TextBlock t = UiStyles.Text(MicAutoSetupValues.StyleLabel(value), TextRole.SectionHeader);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            TextBlock d = new()
            {
                Text = styleLines[i], FontSize = 12,
                FontFamily = Application.Current.Resources["AppFontFamily"] as FontFamily,
                Opacity = 0.85, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            };
            // IsChecked comes from the stored field, so the selection survives the page being
            // rebuilt.
            ToggleButton b = new()
            {
                Content = new StackPanel { Spacing = 4, Children = { t, d } },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                MinHeight = 88,
                Padding = new Thickness(8, 12, 8, 12),
                CornerRadius = UiStyles.OverlayCorner,
                IsChecked = value == autoSetupStyle,
            };
            ToolTipService.SetToolTip(b, styleLines[i]);
            // ToggleButtons act here as a single-choice group. A click toggles the clicked button
            // itself, so clicking the already checked one would uncheck it; the loop re-checks it
            // and clears all the others.
            b.Click += (_, _) =>
            {
                autoSetupStyle = value;
                // The lambda runs only after the loop has finished, so every element of buttons
                // has been filled by then.
                foreach (ToggleButton x in buttons) x.IsChecked = x == b;
            };
            Grid.SetColumn(b, i);
            pick.Children.Add(b);
            buttons[i] = b;
        }
        p.Children.Add(pick);

        // Initialised from the field and written back on every change, so the choice persists
        // across rebuilds until Start reads it.
        CheckBox mute = new() { Content = "測る間は相手に声を送らない", IsChecked = autoSetupMuteSend };
        mute.Checked += (_, _) => autoSetupMuteSend = true;
        mute.Unchecked += (_, _) => autoSetupMuteSend = false;
        ToolTipService.SetToolTip(mute, "部屋の相手に「いちばん大きく歌う」が届かないようにします。終わったら元に戻ります (設定は変えません)");
        p.Children.Add(mute);

        // Availability is read once per build. The button's enabled state and the reason caption
        // stay fixed until the status key changes and the page is rebuilt.
        bool available = MicAutoSetupController.IsAvailable(out string notAvailable);
        Button start = new()
        {
            Content = UiStyles.Text("測り始める (約 35 秒)", TextRole.SectionHeader),
            IsEnabled = available,
            Style = Application.Current.Resources["AccentButtonStyle"] as Style,
            HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 260, MinHeight = 52,
            Padding = new Thickness(24, 12, 24, 12), CornerRadius = UiStyles.OverlayCorner,
            Margin = new Thickness(0, 24, 0, 8),
        };
        start.Click += (_, _) =>
        {
            // When Start refuses, its reason is appended as a caption. It stays until the next
            // rebuild clears the panel, and repeated refusals add repeated captions.
            if (!MicAutoSetupController.Instance.Start(autoSetupStyle, autoSetupMuteSend, out string reason))
                ShowAutoSetupError(reason);
        };
        p.Children.Add(start);
        if (!available) p.Children.Add(Caption(notAvailable));
        p.Children.Add(Caption("ヘッドホンで聞きながら測ってください。BGM が鳴っていたら止めます。"));

        MicAutoSetupRecord previous = AppSetting.Instance.sessionSetting.micAutoSetup;
        // Revert is offered only when the previous record holds the values from before it was
        // applied.
        if (previous?.before is not null)
        {
            // The stored style is cast back to the enum for its label.
            p.Children.Add(Caption($"前回のおまかせ: {previous.appliedAt} ({MicAutoSetupValues.StyleLabel((MicAutoSetupStyle)previous.style)})"));
            Button revert = new() { Content = "おまかせの前へ戻す" };
            ToolTipService.SetToolTip(revert, "前回のおまかせ調整を適用する前の値へ戻します (1 回だけ)");
            // Clearing the rendered key forces a rebuild even if Revert leaves every status field
            // and appliedAt unchanged.
            revert.Click += (_, _) => { MicAutoSetupController.Revert(); autoSetupRenderedKey = ""; RefreshAutoSetupPage(); };
            p.Children.Add(revert);
        }
    }

    /// <summary>
    /// The null-conditional makes this a no-op before the page has been built.
    /// </summary>
    private void ShowAutoSetupError(string message) =>
        autoSetupBody?.Children.Add(Caption(message));

    private void BuildMeasuring(MicAutoSetupStatus s)
    {
        StackPanel p = autoSetupBody;
        // Maps the step to a 1-of-3 counter. Silence and Settle both count as step 1, and any
        // other step shows an empty counter.
        int number = s.Step switch
        {
            MicAutoSetupStep.Silence or MicAutoSetupStep.Settle => 1,
            MicAutoSetupStep.Speech => 2,
            MicAutoSetupStep.Sing => 3,
            _ => 0,
        };
        p.Children.Add(UiStyles.WithRole(new TextBlock
        {
            Text = number > 0 ? $"{number} / 3" : "", TextWrapping = TextWrapping.Wrap,
        }, TextRole.Caption));
        p.Children.Add(UiStyles.WithRole(new TextBlock { Text = s.Prompt, TextWrapping = TextWrapping.Wrap }, TextRole.PageTitle));
        // The reading passage is shown only during the speech step; the other steps show just the
        // controller's prompt.
        if (s.Step == MicAutoSetupStep.Speech)
        {
            // 読む長文: 平仮名がよく混ざり、濁音半濁音も入る (ふりがなを振りません)
            p.Children.Add(new Border
            {
                Padding = new Thickness(12), CornerRadius = UiStyles.OverlayCorner,
                Background = ThemeBrushes.Follow("CardBackgroundFillColorDefaultBrush"),
                Child = UiStyles.WithRole(new TextBlock
                {
                    Text = "さくらの咲く坂道を、ささやくように歩いていく。\n"
                           + "ぱたぱたと走る足音と、とおくで鳴る鐘の音。\n"
                           + "きょうも元気に、あたらしい歌をうたおう。",
                    TextWrapping = TextWrapping.Wrap,
                }, TextRole.SectionHeader),
            });
        }
        // The controller's current issue appears as a non-closable warning. Because Issue is part
        // of the render key, a change in it rebuilds the page.
        if (!string.IsNullOrEmpty(s.Issue))
            p.Children.Add(new InfoBar
            {
                IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Warning, Message = s.Issue,
            });
        // Stored in the field so that RefreshAutoSetupPage can update its Value on later ticks
        // without rebuilding. During Preparing it is indeterminate, so any Value set then is not
        // shown.
        autoSetupProgress = new ProgressBar
        {
            Minimum = 0, Maximum = 100, IsIndeterminate = s.Phase == MicAutoSetupPhase.Preparing,
        };
        autoSetupProgressText = UiStyles.WithRole(new TextBlock(), TextRole.Caption);
        p.Children.Add(autoSetupProgress);
        p.Children.Add(autoSetupProgressText);
        Button stop = new() { Content = "やめる" };
        // Cancel only asks the controller to stop; the page changes when the resulting status
        // arrives through Changed.
        stop.Click += (_, _) => MicAutoSetupController.Instance.Cancel();
        p.Children.Add(stop);
    }

    /// <summary>
    /// Sets no progress fields, so RefreshAutoSetupPage skips the timed update in this phase and
    /// the bar here stays indeterminate.
    /// </summary>
    private void BuildAnalyzing()
    {
        StackPanel p = autoSetupBody;
        p.Children.Add(UiStyles.WithRole(new TextBlock { Text = "決めています…", TextWrapping = TextWrapping.Wrap }, TextRole.PageTitle));
        p.Children.Add(new ProgressBar { IsIndeterminate = true });
        p.Children.Add(Caption("録った声に本物のエフェクトを掛けて確かめています (数秒)。"));
    }
}
