/*
 * Builds the channel strip editor for one target. The constructor sets the title, the window size
 * and the registration, then builds one page per effect section. In each section, user changes
 * write the strip settings and call Commit, and most handlers drop changes while isApplying is
 * set. isSelf, isMaster and HasPluginInsert decide which optional pages exist and which rail items
 * appear; every page goes into pageHost, and the rail picks one by its tag. The body stacks a
 * header with route names and a reset flyout, a follow band for output targets, the scrolling page
 * area and a latency footer. A 50 ms timer reads the meters until the window closes, and the
 * constructor ends by filling every control from the settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PribeZa.EffectPresets;
using Windows.Graphics;

namespace PribeZa;

// The window's constructor in its plainest working form: every control the other files read is
// built here, each effect section gets a page (switch, preset, graph, knobs) through the helpers
// of those files, the pages hang under a NavigationView rail, and a 50 ms timer drives the meters.
public sealed partial class ChannelStripWindow
{
    /// <param name="target">何のストリップを開くか (既定はメンバーごとの <see cref="StripTarget.Peer"/>)。</param>
    public ChannelStripWindow(string peerName, PointInt32? initialPosition = null, StripTarget target = StripTarget.Peer)
    {
        autoSetupRenderedKey = "";
        autoSetupMuteSend = true;
        pluginRenderedKey = "";
        reverbQualitySliders = new List<Control>();
        navValueTexts = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        navLabels = new List<(NavigationViewItem, TextBlock, string, string, string)>();
        navSwitches = new Dictionary<string, MiniSwitch>(StringComparer.Ordinal);
        graphSplits = new List<(Grid, FrameworkElement, FrameworkElement)>();
        eqBandCells = new List<FrameworkElement>();
        controlRefreshers = new List<Action>();
        // Both reduction bars start at zero width, and UpdateMeters rescales them on every tick
        // through SetGrBar.
        compGrScale = new ScaleTransform { ScaleX = 0 };
        limiterGrScale = new ScaleTransform { ScaleX = 0 };
        // The curve holds one coefficient slot and one handle per strip band, both sized by
        // ChannelStrip.Bands.
        curveBands = new BiquadCoeffs[ChannelStrip.Bands];
        curveHandles = new Ellipse[ChannelStrip.Bands];
        dragBand = -1;
        // The footer stays on one line and is trimmed with an ellipsis; it sits in the last row of
        // the body grid.
        latencyFooterText = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrushes.TextSecondary,
            FontSize = 12,
            Margin = new Thickness(14, 6, 14, 6),
        };

        this.peerName = peerName;
        this.target = target;
        // Each StripTarget gets its own title. Peer, and any value not listed, falls back to the
        // member title with peerName.
        Title = target switch
        {
            StripTarget.Self => "マイクFx — 相手に届くマイク音",
            StripTarget.SelfMonitor => "メンバーFx — 自分のモニターと配信・録音に足す分",
            StripTarget.MonitorMaster => "出力Fx — モニター",
            StripTarget.BroadcastMaster => "出力Fx — 配信・録音",
            StripTarget.SendMaster => "出力Fx — 送信 (相手に届く音)",
            _ => $"メンバーFx — {peerName}",
        };
        // The width 700 matches the ApplyWindowWidth(700) call further down, so the layout starts
        // in the width mode of the window it opens.
        ResizeAndMoveWindow(700, 640, initialPosition);
        ApplyMinimumWindowSize();
        WindowGroup.Register(this);
        // This entry is removed again in the Closed handler.
        openWindows.Add(this);

        // --- EQ ---
        enableSwitch = SectionSwitch("有効", "バイパス", () => Strip().eqEnabled, v => Strip().eqEnabled = v);
        presetBox = new ComboBox { PlaceholderText = "プリセット", MinWidth = 150 };
        // Built-in EQ presets are applied by index from ChannelStripSettings.Presets. Own presets
        // are captured with EqParams and reapplied through EffectPresetBindings. Both paths go
        // through ApplyBuiltIn, so the controls refresh and the change is committed.
        eqPresetPicker = new EffectPresetPicker(presetBox, EffectPresetKind.Eq, this,
            onApply: i => ApplyBuiltIn(() => ChannelStripSettings.Presets[i].Apply(Strip())),
            snapshotOwn: () => Strip().EqParams(),
            applySnapshot: a => ApplyBuiltIn(() => EffectPresetBindings.ApplyStrip(EffectPresetKind.Eq, Strip(), a)));
        curveLine = new Polyline { Stroke = CurveLineBrush, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
        curveCanvas = new Canvas();
        curveCanvas.Children.Add(curveLine);
        // The handles are not hit-testable, so presses fall through to the pointer handlers on
        // curveHost, which own the drag.
        for (int i = 0; i < curveHandles.Length; i++)
        {
            curveHandles[i] = new Ellipse
            {
                Width = 14, Height = 14, Fill = BandHandleBrush(i), Stroke = CurveSurfaceBrush,
                StrokeThickness = 2, IsHitTestVisible = false,
            };
            curveCanvas.Children.Add(curveHandles[i]);
        }
        gridCanvas = new Canvas();
        // The spectrum overlay exists only on the self strip, and the later calls skip it with ?.
        // when it is null.
        if (isSelf)
            eqSpectrum = new EqSpectrumOverlay(CurveMinHz, CurveMaxHz);
        // Child order sets the drawing order: the spectrum image at the bottom, then the grid,
        // then the curve and handles on top.
        var plot = new Grid();
        if (eqSpectrum is not null) plot.Children.Add(eqSpectrum.Image);
        plot.Children.Add(gridCanvas);
        plot.Children.Add(curveCanvas);
        curveHost = new Border { Background = CurveSurfaceBrush, Height = SideGraphSize, Child = plot };
        // On each resize, the spectrum is resized with the rasterization scale (1.0 before a
        // XamlRoot exists), the grid is rebuilt and the curve is redrawn for the new pixel size.
        curveHost.SizeChanged += (_, _) =>
        {
            eqSpectrum?.Resize(curveHost.ActualWidth, curveHost.ActualHeight, curveHost.XamlRoot?.RasterizationScale ?? 1.0);
            RebuildCurveGrid();
            RedrawCurve();
        };
        curveHost.PointerPressed += OnCurvePointerPressed;
        curveHost.PointerMoved += OnCurvePointerMoved;
        curveHost.PointerReleased += OnCurvePointerReleased;
        // Losing capture and a cancel both end the drag just as a release does, so a drag is never
        // left running.
        curveHost.PointerCaptureLost += (_, _) => EndCurveDrag();
        curveHost.PointerCanceled += (_, _) => EndCurveDrag();
        curveHost.PointerWheelChanged += OnCurveWheelChanged;
        eqCurveNote = CreateNote("丸をドラッグすると周波数とゲインを動かせます。中域の丸の上でホイールを回すと Q (幅) が変わります。");
        eqBandsGrid = new Grid { RowSpacing = 12 };
        var hpfStack = AddEqBandStack();
        // The low cut counts as in use when hpfHz is above 0; both check states go through
        // OnHpfCheckChanged.
        hpfCheck = new CheckBox { Content = "使う", IsChecked = Strip().hpfHz > 0, MinWidth = 0 };
        hpfCheck.Checked += (_, _) => OnHpfCheckChanged();
        hpfCheck.Unchecked += (_, _) => OnHpfCheckChanged();
        // While the low cut is off, the slider shows 80 Hz instead of the stored value. The range
        // runs from CurveMinHz to 400 Hz on a log scale.
        hpfSlider = AddLogRow(hpfStack, "ローカット", CurveMinHz, 400d,
            () => Strip().hpfHz > 0 ? Strip().hpfHz : 80, v => Strip().hpfHz = (float)v, hz => $"{hz:0} Hz");
        StyleBandKnob(hpfSlider, 0, true, "ローカット (ここより下を削る)");
        hpfStack.Children.Add(hpfCheck);
        // Row visibility is set once here, after the check box exists, and afterwards by
        // OnHpfCheckChanged.
        UpdateHpfRowVisibility();
        // One column is built for each of the four EQ bands, 0 to 3.
        for (int band = 0; band < 4; band++)
            AddEqBandColumn(band);
        var eqPage = CreatePage(CreateHeaderRow(enableSwitch, presetBox), CreateGraphSplit(curveHost, eqBandsGrid), eqCurveNote);

        // --- Gate ---
        gateSwitch = SectionSwitch("有効", "オフ", () => Strip().gateEnabled, v => Strip().gateEnabled = v);
        // The threshold is clamped to the bar's −60 to 0 dB range for display only; the stored
        // value is not changed here.
        gateBar = new GateBar { ThresholdDb = Math.Clamp(Strip().gateThresholdDb, -60f, 0f) };
        // A drag on the bar writes the threshold and commits, except while isApplying is set.
        gateBar.ThresholdChangedByUser += (_, db) =>
        {
            if (isApplying) return;
            Strip().gateThresholdDb = (float)db;
            Commit();
        };
        var gateKnobs = CreateKnobRow();
        AddRow(gateKnobs, "レンジ", 0, 80, 1, () => Strip().gateRangeDb, v => Strip().gateRangeDb = (float)v, v => $"{v:0} dB", false);
        AddRow(gateKnobs, "アタック", 0.1, 50, 0.1, () => Strip().gateAttackMs, v => Strip().gateAttackMs = (float)v, v => $"{v:0.0} ms", false);
        AddRow(gateKnobs, "ホールド", 0, 500, 1, () => Strip().gateHoldMs, v => Strip().gateHoldMs = (float)v, v => $"{v:0} ms", false);
        AddRow(gateKnobs, "リリース", 5, 1000, 1, () => Strip().gateReleaseMs, v => Strip().gateReleaseMs = (float)v, v => $"{v:0} ms", false);
        var gatePage = CreatePage(CreateHeaderRow(gateSwitch), gateBar, CreateGroup(gateKnobs),
            CreateNote("しきい値より小さい音を下げ、声の無い間の雑音を消します。バーをドラッグしてしきい値を決めます。"));

        // --- Enhancer ---
        enhancerSwitch = SectionSwitch("有効", "オフ", () => Strip().enhancerEnabled, v => Strip().enhancerEnabled = v);
        // The enhancer, compressor and delay preset boxes use SectionPresetBox, which turns a
        // built-in index into a call to the given ChannelStripSettings apply method.
        var enhancerPresetBox = SectionPresetBox(EffectPresetKind.Enhancer,
            i => ChannelStripSettings.ApplyEnhancerPreset(Strip(), ChannelStripSettings.EnhancerPresets[i]));
        // Both check states of the listen box go through the same handler.
        enhancerListenCheck = new CheckBox { Content = "倍音だけを聴く" };
        enhancerListenCheck.Checked += (_, _) => OnEnhancerListenChanged();
        enhancerListenCheck.Unchecked += (_, _) => OnEnhancerListenChanged();
        var enhancerKnobs = CreateKnobRow();
        AddLogRow(enhancerKnobs, "周波数", 1000, 12000, () => Strip().enhancerFreqHz, v => Strip().enhancerFreqHz = (float)v, v => $"{v:0} Hz");
        AddRow(enhancerKnobs, "量", 0, 1, 0.01, () => Strip().enhancerAmount, v => Strip().enhancerAmount = (float)v, v => $"{v * 100:0} %", false);
        AddRow(enhancerKnobs, "倍音の種類", 0, 1, 0.01, () => Strip().enhancerCharacter, v => Strip().enhancerCharacter = (float)v, FormatEnhancerCharacter, false);
        var enhancerPage = CreatePage(CreateHeaderRow(enhancerSwitch, enhancerPresetBox, enhancerListenCheck), CreateGroup(enhancerKnobs),
            CreateNote("指定した周波数より上の音から倍音を作って足し、声の明るさや抜けを出します。"));

        // --- De-esser ---
        deEssSwitch = SectionSwitch("有効", "オフ", () => Strip().deEsserEnabled, v => Strip().deEsserEnabled = v);
        deEssGrText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        deEssListenCheck = new CheckBox { Content = "検出音を聴く" };
        deEssListenCheck.Checked += (_, _) => OnDeEssListenChanged();
        deEssListenCheck.Unchecked += (_, _) => OnDeEssListenChanged();
        var deEssKnobs = CreateKnobRow();
        AddLogRow(deEssKnobs, "周波数", 2000, 12000, () => Strip().deEsserFreqHz, v => Strip().deEsserFreqHz = (float)v, v => $"{v:0} Hz");
        AddRow(deEssKnobs, "しきい値", -60, 0, 0.5, () => Strip().deEsserThresholdDb, v => Strip().deEsserThresholdDb = (float)v, v => $"{v:0.0} dB", false);
        AddRow(deEssKnobs, "レシオ", 1, 20, 0.1, () => Strip().deEsserRatio, v => Strip().deEsserRatio = (float)v, v => $"{v:0.0} :1", false);
        AddRow(deEssKnobs, "レンジ", 0, 30, 0.5, () => Strip().deEsserRangeDb, v => Strip().deEsserRangeDb = (float)v, v => $"{v:0.0} dB", false);
        var deesserPage = CreatePage(CreateHeaderRow(deEssSwitch, deEssListenCheck, deEssGrText), CreateGroup(deEssKnobs),
            CreateNote("サ行の刺さる高い音だけを抑えます。"));

        // --- Compressor ---
        compSwitch = SectionSwitch("有効", "オフ", () => Strip().compEnabled, v => Strip().compEnabled = v);
        var compPresetBox = SectionPresetBox(EffectPresetKind.Comp,
            i => ChannelStripSettings.ApplyCompPreset(Strip(), ChannelStripSettings.CompPresets[i]));
        compGridCanvas = new Canvas();
        compCurveLine = new Polyline { Stroke = CurveLineBrush, StrokeThickness = 2 };
        compThresholdLine = new Line { Stroke = CurveZeroBrush, StrokeThickness = 1 };
        compThresholdLabel = UiStyles.Text("しきい値", TextRole.Micro);
        compLiveDot = new Ellipse { Width = 8, Height = 8, Fill = CurveLineBrush, Visibility = Visibility.Collapsed };
        // The compressor canvas holds the curve, the threshold line, its label and the live dot;
        // the dot starts collapsed.
        compCurveCanvas = new Canvas { Children = { compCurveLine, compThresholdLine, compThresholdLabel, compLiveDot } };
        compHost = new Border { Background = CurveSurfaceBrush, Height = SideGraphSize, Child = new Grid { Children = { compGridCanvas, compCurveCanvas } } };
        compHost.SizeChanged += (_, _) => { RebuildCompGrid(); RedrawCompCurve(); };
        grText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var compKnobs = CreateKnobRow();
        AddRow(compKnobs, "しきい値", -60, 0, 0.5, () => Strip().compThresholdDb, v => Strip().compThresholdDb = (float)v, v => $"{v:0.0} dB", false);
        AddRow(compKnobs, "レシオ", 1, 20, 0.1, () => Strip().compRatio, v => Strip().compRatio = (float)v, v => $"{v:0.0} :1", false);
        AddRow(compKnobs, "アタック", 0.1, 100, 0.1, () => Strip().compAttackMs, v => Strip().compAttackMs = (float)v, v => $"{v:0.0} ms", false);
        AddRow(compKnobs, "リリース", 10, 1000, 1, () => Strip().compReleaseMs, v => Strip().compReleaseMs = (float)v, v => $"{v:0} ms", false);
        AddRow(compKnobs, "ニー", 0, 24, 0.5, () => Strip().compKneeDb, v => Strip().compKneeDb = (float)v, v => $"{v:0.0} dB", false);
        AddRow(compKnobs, "メイクアップ", -12, 24, 0.5, () => Strip().compMakeupDb, v => Strip().compMakeupDb = (float)v, v => $"{v:0.0} dB", false);
        compCurveNote = CreateNote("大きい音を抑えて音量を揃えます。点は今の入力です。");
        // The reduction bar and its text sit below the graph and are filled by UpdateMeters.
        var compPage = CreatePage(CreateHeaderRow(compSwitch, compPresetBox), CreateGraphSplit(compHost, compKnobs),
            CreateHeaderRow(CreateGrBar(compGrScale), grText), compCurveNote);

        // --- Delay ---
        delaySwitch = SectionSwitch("有効", "オフ", () => Strip().delayEnabled, v => Strip().delayEnabled = v);
        var delayPresetBox = SectionPresetBox(EffectPresetKind.Delay,
            i => ChannelStripSettings.ApplyDelayPreset(Strip(), ChannelStripSettings.DelayPresets[i]));
        delayPingPongCheck = new CheckBox { Content = "ピンポン (返りを左右交互に)" };
        delayPingPongCheck.Checked += (_, _) => OnDelayPingPongChanged();
        delayPingPongCheck.Unchecked += (_, _) => OnDelayPingPongChanged();
        // A NaN value leaves the box empty until a tempo from 30 to 300 is entered.
        delayBpmBox = new NumberBox { Header = "曲のテンポ (BPM) から 1 拍", Minimum = 30, Maximum = 300, Value = double.NaN, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        delayBpmBox.ValueChanged += (_, e) =>
        {
            // A cleared box (NaN) and changes made while isApplying is set are ignored. A tempo
            // sets delayTimeMs to one beat, which the 1.0 argument selects.
            if (isApplying || double.IsNaN(e.NewValue)) return;
            Strip().delayTimeMs = ChannelStripSettings.DelayMsForTempo(e.NewValue, 1.0);
            // Controls are refreshed before the commit, so the time knob shows the computed value.
            RefreshControlsFromSettings();
            Commit();
        };
        var delayKnobs = CreateKnobRow();
        AddRow(delayKnobs, "時間", 20, 2000, 1, () => Strip().delayTimeMs, v => Strip().delayTimeMs = (float)v, v => $"{v:0} ms", false);
        AddRow(delayKnobs, "繰り返し", 0, 0.95, 0.01, () => Strip().delayFeedback, v => Strip().delayFeedback = (float)v, v => $"{v * 100:0} %", false);
        AddRow(delayKnobs, "量", 0, 1, 0.01, () => Strip().delayMix, v => Strip().delayMix = (float)v, v => $"{v * 100:0} %", false);
        AddLogRow(delayKnobs, "ローカット", 20, 2000, () => Strip().delayLowCutHz, v => Strip().delayLowCutHz = (float)v, v => $"{v:0} Hz");
        AddLogRow(delayKnobs, "ハイカット", 1000, 20000, () => Strip().delayHighCutHz, v => Strip().delayHighCutHz = (float)v, v => $"{v:0} Hz");
        var delayPage = CreatePage(CreateHeaderRow(delaySwitch, delayPresetBox), CreateGroup(delayKnobs), delayPingPongCheck, delayBpmBox,
            CreateNote("遅れた返り (やまびこ) を原音に足します。原音そのものは遅れません。"));

        // --- Limiter ---
        limiterSwitch = SectionSwitch("有効", "オフ", () => Strip().limiterEnabled, v => Strip().limiterEnabled = v);
        limGridCanvas = new Canvas();
        limCurveLine = new Polyline { Stroke = CurveLineBrush, StrokeThickness = 2 };
        limLiveDot = new Ellipse { Width = 8, Height = 8, Fill = CurveLineBrush, Visibility = Visibility.Collapsed };
        limCurveCanvas = new Canvas { Children = { limCurveLine, limLiveDot } };
        limHost = new Border { Background = CurveSurfaceBrush, Height = SideGraphSize, Child = new Grid { Children = { limGridCanvas, limCurveCanvas } } };
        limHost.SizeChanged += (_, _) => { RebuildLimiterGrid(); RedrawLimiterCurve(); };
        limiterGrText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The clamp warning starts collapsed.
        clampWarnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Danger, Visibility = Visibility.Collapsed };
        var limKnobs = CreateKnobRow();
        AddRow(limKnobs, "上限", -12, 0, 0.1, () => Strip().limiterCeilingDb, v => Strip().limiterCeilingDb = (float)v, v => $"{v:0.0} dB", false);
        AddRow(limKnobs, "リリース", 5, 500, 1, () => Strip().limiterReleaseMs, v => Strip().limiterReleaseMs = (float)v, v => $"{v:0} ms", false);
        limCurveNote = CreateNote("上限を超える音だけを抑え、音割れを防ぎます。");
        var limiterTabPage = CreatePage(CreateHeaderRow(limiterSwitch), CreateGraphSplit(limHost, limKnobs),
            CreateHeaderRow(CreateGrBar(limiterGrScale), limiterGrText), clampWarnText, limCurveNote);

        // --- Reverb ---
        reverbSwitch = SectionSwitch("有効", "オフ", () => Strip().reverbEnabled, v => Strip().reverbEnabled = v);
        var reverbRows = new StackPanel { Spacing = 4 };
        // The send row reads and writes through GetReverbSend and SetReverbSend, not directly
        // through Strip().
        AddSliderRow(reverbRows, "送り", 0, 1, 0.01, GetReverbSend, SetReverbSend, v => $"{v * 100:0} %", false);
        // The room-follow box is hidden on every self target.
        useRoomReverbCheck = new CheckBox { Content = "部屋の設定に追従する", Visibility = isAnySelf ? Visibility.Collapsed : Visibility.Visible };
        useRoomReverbCheck.Checked += (_, _) => OnUseRoomReverbChanged();
        useRoomReverbCheck.Unchecked += (_, _) => OnUseRoomReverbChanged();
        reverbPresetBox = new ComboBox { PlaceholderText = "響きのプリセット", MinWidth = 150 };
        // Names are listed in array order, so SelectedIndex indexes ReverbPresets directly.
        foreach (var p in ChannelStripSettings.ReverbPresets) reverbPresetBox.Items.Add(p.Name);
        reverbPresetBox.SelectionChanged += (_, _) =>
        {
            int i = reverbPresetBox.SelectedIndex;
            // A cleared selection (−1) and changes made while isApplying is set are ignored.
            if (isApplying || i < 0) return;
            ChannelStripSettings.ApplyReverbPresetToStrip(Strip(), ChannelStripSettings.ReverbPresets[i]);
            RefreshControlsFromSettings();
            Commit();
        };
        var quality = new StackPanel { Spacing = 4 };
        // Each quality slider is kept in reverbQualitySliders and gets ReverbQualityChanged.
        // GetQuality and SetQuality each take one lambda for each of the two value holders.
        reverbQualitySliders.Add(AddSliderRow(quality, "残響時間", 0.2, 8, 0.1,
            () => GetQuality(r => r.decaySec, s => s.reverbDecaySec), v => SetQuality(r => r.decaySec = (float)v, s => s.reverbDecaySec = (float)v), v => $"{v:0.0} 秒", false, ReverbQualityChanged));
        reverbQualitySliders.Add(AddSliderRow(quality, "高域の減衰", 0, 1, 0.01,
            () => GetQuality(r => r.damping, s => s.reverbDamping), v => SetQuality(r => r.damping = (float)v, s => s.reverbDamping = (float)v), v => $"{v * 100:0} %", false, ReverbQualityChanged));
        reverbQualitySliders.Add(AddSliderRow(quality, "帯域", 0, 1, 0.01,
            () => GetQuality(r => r.bandwidth, s => s.reverbBandwidth), v => SetQuality(r => r.bandwidth = (float)v, s => s.reverbBandwidth = (float)v), v => $"{v * 100:0} %", false, ReverbQualityChanged));
        reverbQualitySliders.Add(AddSliderRow(quality, "プリディレイ", 0, 200, 1,
            () => GetQuality(r => r.preDelayMs, s => s.reverbPreDelayMs), v => SetQuality(r => r.preDelayMs = (float)v, s => s.reverbPreDelayMs = (float)v), v => $"{v:0} ms", false, ReverbQualityChanged));
        // The follow note starts collapsed.
        followNote = new StackPanel { Visibility = Visibility.Collapsed, Children = { CreateNote("全員共通の部屋の響きに従っています。変えると全員の響きが変わります。") } };
        // The push-to-all button is shown only for a Peer target.
        var toAll = new Button { Content = "この響きを全員へ", Visibility = target == StripTarget.Peer ? Visibility.Visible : Visibility.Collapsed };
        toAll.Click += (_, _) => ApplyReverbQualityToAll();
        roomExpanderRef = new Expander
        {
            Header = "響きの設定",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Spacing = 6, Children = { useRoomReverbCheck, reverbPresetBox, quality, followNote, toAll } },
        };
        var reverbPage = CreatePage(CreateHeaderRow(reverbSwitch), CreateGroup(reverbRows), roomExpanderRef);

        // --- Pan ---
        panBar = new PanBar { Pan = Math.Clamp(Strip().pan, -1f, 1f) };
        panBar.PanChangedByUser += (_, pan) =>
        {
            if (isApplying) return;
            Strip().pan = (float)pan;
            Commit();
        };
        var panPage = CreatePage(panBar, CreateNote(isMaster ? "出力全体の左右バランスを補正します。" : "左右の定位を決めます。"));

        // The voice changer, noise suppressor and auto setup pages are built only for self, and
        // the plugin page only when HasPluginInsert is true. Null pages are skipped below.
        var voiceChangerPage = isSelf ? BuildVoiceChangerPage() : null;
        var noiseSuppressorPage = isSelf ? BuildNoiseSuppressorPage() : null;
        var pluginInsertPage = HasPluginInsert ? BuildPluginInsertPage() : null;
        var autoSetupPage = isSelf ? BuildAutoSetupPage() : null;

        // The keys double as rail item tags, and the ordinal comparer makes them match exactly.
        pages = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal)
        {
            ["EQ"] = eqPage, ["Gate"] = gatePage, ["Enhancer"] = enhancerPage, ["DeEss"] = deesserPage,
            ["Comp"] = compPage, ["Delay"] = delayPage, ["Limiter"] = limiterTabPage, ["Reverb"] = reverbPage, ["Pan"] = panPage,
        };
        if (voiceChangerPage != null) pages["VoiceChanger"] = voiceChangerPage;
        if (noiseSuppressorPage != null) pages["NoiseSuppressor"] = noiseSuppressorPage;
        if (pluginInsertPage != null) pages["PluginInsert"] = pluginInsertPage;
        if (autoSetupPage != null) pages["AutoSetup"] = autoSetupPage;
        pageHost = new Grid();
        // Every page is a child of pageHost at once; ShowPage is called with the tag of the chosen
        // one.
        foreach (var page in pages.Values) pageHost.Children.Add(page);

        // The left pane is fixed, with no settings, back or pane toggle buttons, and it opens to
        // RailWidth.
        var nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = RailWidth,
        };
        // Self-only items come first. VST comes before EQ on self and after Pan on masters. With
        // HasPluginInsert on any other target, the page exists but has no rail item.
        if (autoSetupPage != null) nav.MenuItems.Add(CreateNavItem("おまかせ調整", "AutoSetup", "おまかせ"));
        if (noiseSuppressorPage != null) nav.MenuItems.Add(CreateNavItem("ノイズ除去", "NoiseSuppressor"));
        if (voiceChangerPage != null)
        {
            voiceChangerNavItem = CreateNavItem("ボイスチェンジャー", "VoiceChanger", "ボイチェン");
            nav.MenuItems.Add(voiceChangerNavItem);
        }
        if (pluginInsertPage != null && isSelf) nav.MenuItems.Add(CreateNavItem("VST", "PluginInsert"));
        nav.MenuItems.Add(CreateNavItem("EQ", "EQ"));
        nav.MenuItems.Add(CreateNavItem("ノイズゲート", "Gate", "ゲート"));
        nav.MenuItems.Add(CreateNavItem("エンハンサー", "Enhancer"));
        nav.MenuItems.Add(CreateNavItem("ディエッサー", "DeEss"));
        nav.MenuItems.Add(CreateNavItem("コンプレッサー", "Comp", "コンプ"));
        nav.MenuItems.Add(CreateNavItem("ディレイ", "Delay"));
        nav.MenuItems.Add(CreateNavItem("リミッター", "Limiter"));
        // On masters the Reverb page is still built and stored in pages, but no rail item leads to
        // it.
        if (!isMaster) nav.MenuItems.Add(CreateNavItem("リバーブ", "Reverb"));
        nav.MenuItems.Add(CreateNavItem(isMaster ? "バランス" : "パン", "Pan"));
        if (pluginInsertPage != null && isMaster) nav.MenuItems.Add(CreateNavItem("VST", "PluginInsert"));
        // Items without a string tag, or with a tag that is not in pages, are ignored.
        nav.SelectionChanged += (_, e) =>
        {
            if (e.SelectedItem is NavigationViewItem { Tag: string tag } && pages.ContainsKey(tag))
                ShowPage(tag);
        };

        // Header band: where the effects apply, and the reset.
        routeLabel = UiStyles.WithRole(new TextBlock { Text = "掛かる音", VerticalAlignment = VerticalAlignment.Center }, TextRole.Caption);
        var routes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { routeLabel } };
        foreach (var name in RouteNames())
            routes.Children.Add(UiStyles.WithRole(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center }, TextRole.Caption));
        // Reset takes two steps: the button opens a flyout, and only its inner button resets.
        var resetNow = new Button { Content = "すべて初期値に戻す" };
        resetButton = new Button
        {
            Content = "リセット…",
            HorizontalAlignment = HorizontalAlignment.Right,
            Flyout = new Flyout
            {
                Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
                Content = new StackPanel
                {
                    Spacing = 8, MaxWidth = 320,
                    Children = { CreateNote("この画面の段がすべて戻ります。音量とミュートは変わりません。"), resetNow },
                },
            },
        };
        resetNow.Click += (_, _) =>
        {
            // Resetting happens first, then the flyout is hidden.
            ResetEffectsToDefaults();
            (resetButton.Flyout as Flyout)?.Hide();
        };
        // The routes take the remaining width, and the reset button sits in an auto-width column
        // on the right.
        var header = new Grid { Padding = new Thickness(14, 6, 14, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(resetButton, 1);
        header.Children.Add(routes);
        header.Children.Add(resetButton);

        // Follow band of the output targets.
        var followPanel = new StackPanel { Spacing = 6, Padding = new Thickness(14, 0, 14, 6), Visibility = isMaster ? Visibility.Visible : Visibility.Collapsed };
        // Masters other than MonitorMaster get the follow-monitor box, initially checked from
        // UsesMonitorMaster.
        if (isMaster && target != StripTarget.MonitorMaster)
        {
            followMonitorCheck = new CheckBox { Content = "モニターの設定に追従する", IsChecked = UsesMonitorMaster() };
            followMonitorCheck.Checked += (_, _) => OnFollowMonitorChanged();
            followMonitorCheck.Unchecked += (_, _) => OnFollowMonitorChanged();
            followPanel.Children.Add(followMonitorCheck);
        }
        else if (target == StripTarget.MonitorMaster)
        {
            // MonitorMaster gets a button that pushes its settings to the other outputs instead of
            // a follow box.
            var toTargets = new Button { Content = "この設定を配信・録音と送信にも使う" };
            toTargets.Click += (_, _) => PushMonitorMasterToAll();
            followPanel.Children.Add(toTargets);
        }
        // The master follow note starts collapsed.
        followNoteMaster = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Children = { CreateNote("モニターの設定に追従中です。この出力だけ変えたいときは上のチェックを外してください。") },
        };
        followPanel.Children.Add(followNoteMaster);

        pageTitle = UiStyles.WithRole(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.SectionHeader);
        pageScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(14, 8, 14, 10),
            Content = new StackPanel { Spacing = 8, Children = { pageTitle, pageHost } },
        };
        var body = new Grid();
        // The rows are: header, follow band, page scroll (which takes the rest of the height), and
        // footer.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            body.RowDefinitions.Add(new RowDefinition { Height = height });
        FrameworkElement[] rows = { header, followPanel, pageScroll, latencyFooterText };
        for (int r = 0; r < rows.Length; r++)
        {
            Grid.SetRow(rows[r], r);
            body.Children.Add(rows[r]);
        }
        nav.Content = body;
        Content = nav;
        navView = nav;
        // Later width changes are forwarded. The explicit 700 call lays out the width mode before
        // the first size event.
        nav.SizeChanged += (_, e) => ApplyWindowWidth(e.NewSize.Width);
        ApplyWindowWidth(700);

        // The voice changer item is revealed only on self, and only when its setting is enabled.
        voiceChangerRevealed = isSelf && AppSetting.Instance.sessionSetting.micVoiceChanger.enabled;
        ApplyVoiceChangerVisibility();
        // handledEventsToo is true, so key presses already handled by child controls still reach
        // OnRootKeyDown.
        nav.AddHandler(UIElement.KeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(OnRootKeyDown), true);
        // EQ is the page shown first.
        SelectNavItem("EQ");

        grTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        grTimer.Tick += (_, _) => UpdateMeters();
        grTimer.Start();
        // On close the timer stops, the window leaves openWindows and auto setup is detached.
        WindowEventHooks.AddClosed(this, (_, _) =>
        {
            grTimer.Stop();
            openWindows.Remove(this);
            DetachAutoSetup();
        });

        // The final refresh fills every control, and RedrawCurve draws the EQ curve before any
        // resize has happened.
        RefreshControlsFromSettings();
        RedrawCurve();
    }

    /// <summary>A section's on/off switch; its refresher follows the setting.</summary>
    private ToggleSwitch SectionSwitch(string on, string off, Func<bool> get, Action<bool> set)
    {
        // The switch starts from get(), and the OnContent and OffContent labels come from the
        // caller.
        var sw = new ToggleSwitch { OnContent = on, OffContent = off, IsOn = get(), MinWidth = 108 };
        sw.Toggled += (_, _) =>
        {
            // Toggles that arrive while isApplying is set are dropped, so nothing is written or
            // committed then.
            if (isApplying) return;
            set(sw.IsOn);
            Commit();
        };
        return sw;
    }

    /// <summary>A section's preset box: built-in presets by index, own presets by their values.</summary>
    private ComboBox SectionPresetBox(EffectPresetKind kind, Action<int> applyBuiltIn)
    {
        var box = new ComboBox { PlaceholderText = "プリセット", MinWidth = 150 };
        // The picker is not stored. Built-in indexes reach applyBuiltIn inside ApplyBuiltIn, and
        // own presets are captured and reapplied by kind through EffectPresetBindings.
        _ = new EffectPresetPicker(box, kind, this,
            onApply: i => ApplyBuiltIn(() => applyBuiltIn(i)),
            snapshotOwn: () => EffectPresetBindings.CaptureStrip(kind, Strip()),
            applySnapshot: a => ApplyBuiltIn(() => EffectPresetBindings.ApplyStrip(kind, Strip(), a)));
        return box;
    }

    private void ApplyBuiltIn(Action apply)
    {
        // Does nothing while isApplying is set. Otherwise it applies the change, refreshes the
        // controls and then commits, in that order.
        if (isApplying) return;
        apply();
        RefreshControlsFromSettings();
        Commit();
    }

    private void ReverbQualityChanged()
    {
        // Room values go to every strip that follows the room.
        if (UsesRoomReverb)
        {
            ChannelStripSettings.ApplySelf(AppSetting.Instance);
            ChannelStripSettings.ApplyAllPeers(AppSetting.Instance);
        }
        Commit();
    }

    /// <summary>Every effect field of the strip back to its default; volumes, mute and name stay.</summary>
    private void ResetEffectsToDefaults()
    {
        var strip = Strip();
        // A new default instance supplies the reset values.
        var fresh = new AppSetting.SessionSetting.PeerChannelStrip();
        // Only public instance fields are copied; properties are not.
        foreach (FieldInfo f in typeof(AppSetting.SessionSetting.PeerChannelStrip).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // The skipped names keep user name, volumes, mute, the bgm settings and the
            // broadcast-volume init flag.
            if (f.Name is "userName" or "volume" or "broadcastVolume" or "muted" or "bgmVolume" or "bgmBroadcastVolume"
                or "bgmVolumeLinked" or "broadcastVolumeInitialized")
                continue;
            f.SetValue(strip, f.GetValue(fresh));
        }
        // reverbUseRoom is then set apart from the defaults: true only for a Peer target.
        strip.reverbUseRoom = target == StripTarget.Peer;
        RefreshControlsFromSettings();
        Commit();
    }

    /// <summary>The 50 ms meter pass: reduction bars, gate level, live dots, spectrum and status lines.</summary>
    private void UpdateMeters()
    {
        try
        {
            // The meters are read from TargetStrip, not from Strip().
            var m = ReadMeters(TargetStrip());
            SetGrBar(compGrScale, m.CompGrDb);
            grText.Text = $"-{m.CompGrDb:0.0} dB";
            SetGrBar(limiterGrScale, m.LimiterGrDb);
            limiterGrText.Text = $"-{m.LimiterGrDb:0.0} dB";
            deEssGrText.Text = $"-{m.DeEsserGrDb:0.0} dB";
            gateBar.LevelDb = m.GateLevelDb;
            gateBar.IsOpen = m.GateOpen;
            UpdateCompLiveDot(m.CompDetectorDb);
            UpdateLimiterLiveDot(m.LimiterInputDb);
            // The spectrum gets the native core, which may be null when there is no AsioManager
            // instance.
            eqSpectrum?.Tick(AsioManager.InstanceOrNull?.NativeCore);
            // The noise suppressor, voice changer and scope status exist only on self.
            if (isSelf)
            {
                RefreshNoiseSuppressorStatus();
                RefreshVoiceChangerStatusTexts();
                vcScopeView?.Tick(AsioManager.InstanceOrNull?.NativeCore, Vc().enabled, Vc().pitchSemitones);
            }
            RefreshLatencyFooter();
        }
        catch (Exception ex)
        {
            // Only the first failure is logged. Later failures are swallowed silently, and the
            // timer keeps ticking.
            if (reportedMeterUpdateFailure) return;
            reportedMeterUpdateFailure = true;
            AppLog.Warn("ChannelStrip", "meter update failed", ex);
        }
    }
}
