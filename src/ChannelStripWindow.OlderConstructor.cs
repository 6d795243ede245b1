/*
 * Builds the whole effect-strip window in one constructor. It first creates the collection and
 * transform fields, then titles and sizes the window. Next it builds the controls for every effect
 * section: EQ curve and bands, gate, de-esser, compressor, limiter, enhancer, delay, reverb and
 * pan. These become pages keyed by string tags and hosted under a NavigationView, whose selection
 * picks the section to show. Slider rows come from AddRow/AddLogRow, whose getter/setter lambdas
 * read and write the settings object returned by Strip(). The bar controls wrap their writes in
 * BeginBatch/EndBatch and push the changed section to the connected audio. The constructor ends by
 * selecting the EQ page, starting a 50 ms readout timer, hooking window close and syncing every
 * control to the current settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using static PribeZa.MainPage;
using static PribeZa.LSSS_Client;

namespace PribeZa
{
    public sealed partial class ChannelStripWindow : Window
    {
        /// <param name="target">何のストリップを開くか。<br/>
        /// メンバー専用なら <see cref="StripTarget.Peer"/> (既定)、<br/>
        /// 出力側のフェーダー面を開くなら <see cref="StripTarget.MonitorMaster"/> か <see cref="StripTarget.SendMaster"/>。</param>
        public ChannelStripWindow(string peerName, PointInt32? initialPosition = null,
            StripTarget target = StripTarget.Peer)
        {
            // Fields are set up before any control is built, because code further down appends
            // into these collections (for example the reverbQualitySliders.Add calls) and hands
            // these transforms and arrays to helpers.
            autoSetupRenderedKey = "";
            autoSetupMuteSend = true;
            reverbQualitySliders = new List<Control>();
            // Ordinal comparison matches keys by exact character codes with no culture rules, so a
            // lookup must use the same spelling and case as the key that was stored.
            navValueTexts = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
            navLabels = new List<(NavigationViewItem, TextBlock, string, string, string)>();
            navSwitches = new Dictionary<string, MiniSwitch>(StringComparer.Ordinal);
            graphSplits = new List<(Grid, FrameworkElement, FrameworkElement)>();
            eqBandCells = new List<FrameworkElement>();
            // Both gain-reduction transforms start at ScaleX 0, so the bars built from them by
            // CreateGrBar start at zero width until a value is written.
            compGrScale = new ScaleTransform { ScaleX = 0 };
            limiterGrScale = new ScaleTransform { ScaleX = 0 };
            // Both arrays hold ChannelStrip.Bands entries, one per EQ band; the handle loop below
            // fills curveHandles slot by slot, and the band indexes passed to StyleBandKnob and
            // AddBandRow (0 to 4) address these same slots.
            curveBands = new BiquadCoeffs[ChannelStrip.Bands];
            curveHandles = new Ellipse[ChannelStrip.Bands];
            // -1 lies outside the band indexes that start at 0, so it cannot be mistaken for a
            // real band before any drag begins.
            dragBand = -1;
            controlRefreshers = new List<Action>();
            // The latency footer keeps to a single line and trims with an ellipsis when the window
            // is narrow, so long text never pushes the footer band taller.
            latencyFooterText = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = ThemeBrushes.TextSecondary,
                FontSize = 12d,
                Margin = new Thickness(14, 6, 14, 6)
            };
            pluginRenderedKey = "";

            // Both values are kept in fields because the event handlers created below, and the
            // pages built from them, are set up around these fields after the constructor returns.
            this.peerName = peerName;
            this.target = target;

            // Each named target gets its own title; the discard arm covers StripTarget.Peer and
            // any other value, and it is the only title that includes peerName.
            Title = target switch
            {
                StripTarget.Self          => "マイクFx — 相手に届くマイク音",
                StripTarget.SelfMonitor   => "メンバーFx — 自分のモニターと配信・録音に足す分",
                StripTarget.MonitorMaster => "出力Fx — モニター",
                StripTarget.BroadcastMaster => "出力Fx — 配信・録音",
                StripTarget.SendMaster    => "出力Fx — 送信 (相手に届く音)",
                _ => $"メンバーFx — {peerName}",
            };

            // The window opens at 700 by 640 at initialPosition when one is given; the width is
            // set again by ApplyWindowWidth(700) after the navigation layout is in place.
            ResizeAndMoveWindow(700, 640, initialPosition);
            ApplyMinimumWindowSize();
            // The window joins WindowGroup and the shared openWindows list right away, before any
            // control exists, so it is tracked even while it is still being built.
            WindowGroup.Register(this);
            openWindows.Add(this);

            // s is fetched once. The band-row lambdas further down close over this exact instance,
            // while most other rows and handlers call Strip() again on every read and write.
            var s = Strip();

            // The switch starts from eqEnabled as stored now; later changes go through
            // OnEnableToggled.
            enableSwitch = new ToggleSwitch
            {
                IsOn = s.eqEnabled,
                OnContent = "有効",
                OffContent = "バイパス",
                MinWidth = 108
            };
            enableSwitch.Toggled += OnEnableToggled;
            ToolTipService.SetToolTip(enableSwitch,
                "バイパスに切り替えると EQ を掛ける前の音と聴き比べられます。リバーブとパンは掛かったままです。");

            // This EQ picker is the only preset picker kept in a field. snapshotOwn captures the
            // current EQ parameters, and applySnapshot applies a Clone of a chosen snapshot
            // through ApplyFxSection, so the picker never edits the stored preset object itself.
            presetBox = new ComboBox { PlaceholderText = "プリセット", MinWidth = 150 };
            eqPresetPicker = new EffectPresets.EffectPresetPicker(
                presetBox, EffectPresets.EffectPresetKind.Eq, this,
                onApply: OnEqPresetChosen,
                snapshotOwn:     () => Strip().EqParams(),
                applySnapshot:   a => ApplyFxSection(AppSetting.FxSettingsHolder.Clone(EffectPresets.EffectPresetKind.Eq, a)));

            // The reset button itself changes nothing; it only opens resetFlyout, and the reset
            // runs from the Click of the confirm button inside that flyout.
            resetButton = new Button
            {
                Content = "リセット…",
                HorizontalAlignment = HorizontalAlignment.Right
            };
            ToolTipService.SetToolTip(resetButton,
                "この画面のエフェクトをすべて初期値に戻します。音量とミュートはこの画面の管轄外なので変わりません。響きの質は「部屋の設定を使う」に戻ります (部屋の設定そのものは変わりません)。");

            // The confirm button takes AccentButtonStyle from the application resources so it
            // stands out inside the flyout.
            var resetNow = new Button
            {
                Content = "すべて初期値に戻す",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var resetText = UiStyles.Text(
                "この画面の段がすべて戻ります。音量とミュートは変わりません。響きの質は「部屋の設定を使う」に戻ります。",
                TextRole.Caption);
            resetText.TextWrapping = TextWrapping.Wrap;
            var resetTitle = UiStyles.Text("すべて初期値に戻しますか?", TextRole.SectionHeader);
            resetTitle.TextWrapping = TextWrapping.Wrap;
            // The flyout opens below the button with its right edges aligned, matching the
            // button's right alignment in the header; MaxWidth 320 with wrapped text keeps the
            // message from growing wide.
            resetFlyout = new Flyout
            {
                Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
                Content = new StackPanel
                {
                    Spacing = 8,
                    MaxWidth = 320,
                    Children = { resetTitle, resetText, resetNow }
                }
            };
            resetButton.Flyout = resetFlyout;
            // OnResetClick is wired only to the confirm button, so dismissing the flyout leaves
            // every setting unchanged.
            resetNow.Click += OnResetClick;

            // The response curve is a Polyline in curveCanvas; the handles are added after it, and
            // since later Canvas children draw above earlier ones, the handles sit on top of the
            // line.
            curveLine = new Polyline
            {
                Stroke = CurveLineBrush,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };
            curveCanvas = new Canvas();
            curveCanvas.Children.Add(curveLine);
            for (var i = 0; i < curveHandles.Length; i++)
            {
                // Handles are not hit-testable. Pointer presses, moves and wheel turns all arrive
                // at curveHost instead, so drag code has to work out the band from the pointer
                // position rather than from the ellipse that was hit.
                var handle = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Fill = BandHandleBrush(i),
                    Stroke = CurveSurfaceBrush,
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                };
                curveHandles[i] = handle;
                curveCanvas.Children.Add(handle);
            }

            // gridCanvas holds the plot's grid layer, kept separate from curveCanvas so each layer
            // can be drawn on its own.
            gridCanvas = new Canvas();
            // The spectrum overlay exists only when isSelf is true, and it spans the same
            // CurveMinHz..CurveMaxHz range as the curve, so its image lines up with the EQ plot.
            if (isSelf)
                eqSpectrum = new EqSpectrumOverlay(CurveMinHz, CurveMaxHz);
            // Children of one Grid cell stack in the order added: spectrum image at the bottom,
            // then grid lines, then the curve and handles on top.
            var plotContent = new Grid();
            if (eqSpectrum is not null)
                plotContent.Children.Add(eqSpectrum.Image);
            plotContent.Children.Add(gridCanvas);
            plotContent.Children.Add(curveCanvas);
            // curveHost gets the fixed height SideGraphSize; its width follows the layout, and
            // OnCurveHostSizeChanged handles changes in size.
            curveHost = new Border
            {
                Style = (Style)Application.Current.Resources["FxGraphBezelBorderStyle"],
                Background = CurveSurfaceBrush,
                CornerRadius = UiStyles.OverlayCorner,
                Height = SideGraphSize,
                Child = plotContent
            };
            // Capture-lost and cancel are hooked as well as release, so a drag can end however the
            // pointer goes away and not only on a normal button release.
            curveHost.SizeChanged += OnCurveHostSizeChanged;
            curveHost.PointerPressed  += OnCurvePointerPressed;
            curveHost.PointerMoved    += OnCurvePointerMoved;
            curveHost.PointerReleased += OnCurvePointerReleased;
            curveHost.PointerCaptureLost += OnCurvePointerCaptureLost;
            curveHost.PointerCanceled    += OnCurvePointerCanceled;
            curveHost.PointerWheelChanged += OnCurveWheelChanged;

            eqCurveNote = CreateNote(
                "丸をドラッグすると周波数とゲインを動かせます。"
                + "中域の丸の上でホイールを回すと Q (幅) が変わります。");

            // eqBandsGrid holds the knob columns for the HPF and the four bands, 12 px apart
            // vertically.
            eqBandsGrid = new Grid { RowSpacing = 12d };
            // The checkbox state comes from the stored value: hpfHz above 0 means the low cut is
            // on, and 0 or below means off.
            var hpfColumn = CreateEqBandsColumn();
            hpfCheck = new CheckBox { Content = "使う", IsChecked = s.hpfHz > 0, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Left };
            hpfCheck.Checked += OnHpfCheckedChanged;
            hpfCheck.Unchecked += OnHpfCheckedChanged;
            // The low-cut slider is logarithmic from CurveMinHz to 400 Hz and calls Strip() on
            // every access; the display rounds to whole hertz, so 82.4 reads "82 Hz".
            hpfSlider = AddLogRow(
                hpfColumn, "ローカット",
                CurveMinHz, 400d,
                () => Strip().hpfHz,
                v => Strip().hpfHz = (float)v,
                hz => $"{hz:0} Hz");
            // Band index 0 is the low cut and gets a handle-shaped knob; AddBandRow below uses 1
            // to 4, matching the curveHandles slots.
            StyleBandKnob(hpfSlider, 0, handleShape: true, toolTip: "ローカット (ここより下を削る)");
            hpfColumn.Children.Add(hpfCheck);
            // Called only after the checkbox is in the column, so the row's visibility reflects
            // the hpfHz value read when the checkbox was created.
            UpdateHpfRowVisibility();
            // Arguments are band index, short label, long label, gain getter and setter, frequency
            // range, then frequency getter and setter. The two shelves pass no Q pair, while the
            // two mid bands add one, which lines up with the note that the wheel changes Q only on
            // mid-band handles.
            AddBandRow(1, "低域", "低域 (ローシェルフ)",
                () => s.lowGain, v => s.lowGain = (float)v, 40, 600,
                () => s.lowFreq, v => s.lowFreq = (float)v);
            AddBandRow(2, "中域 1", "中域 1 (こもり)",
                () => s.mid1Gain, v => s.mid1Gain = (float)v, 100, 4000,
                () => s.mid1Freq, v => s.mid1Freq = (float)v,
                () => s.mid1Q, v => s.mid1Q = (float)v);
            AddBandRow(3, "中域 2", "中域 2 (抜け)",
                () => s.mid2Gain, v => s.mid2Gain = (float)v, 500, 12000,
                () => s.mid2Freq, v => s.mid2Freq = (float)v,
                () => s.mid2Q, v => s.mid2Q = (float)v);
            AddBandRow(4, "高域", "高域 (ハイシェルフ)",
                () => s.highGain, v => s.highGain = (float)v, 1500, 16000,
                () => s.highFreq, v => s.highFreq = (float)v);

            // ── ノイズゲート ──────────────────────────────
            gateSwitch = new ToggleSwitch
            {
                IsOn = s.gateEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            gateSwitch.Toggled += OnGateEnableChanged;
            ToolTipService.SetToolTip(gateSwitch,
                "しきい値より小さい音を絞ります。先読みをしないので追加の遅延はありません。");

            // The bar shows the stored threshold clamped into -60..0 dB, so a stored -75 appears
            // at -60; the clamp affects only the bar, and nothing is written back unless the user
            // drags.
            gateBar = new GateBar
            {
                ThresholdDb = Math.Clamp(s.gateThresholdDb, -60f, 0f)
            };
            // The early return on suppressUpdates keeps writes made while controls are being
            // synced from stopping here. Undo is recorded before the value changes, so the undo
            // snapshot holds the old threshold.
            gateBar.ThresholdChangedByUser += (_, db) =>
            {
                if (suppressUpdates) return;
                RecordEffectChangeForUndo();
                var st = Strip();
                // The write and the push to audio share one batch, and EndBatch sits in finally so
                // the batch still closes if the apply throws.
                ChannelStripSettings.BeginBatch();
                try
                {
                    st.gateThresholdDb = (float)db;
                    // Master targets push the Gate section through ApplyConnectedMaster, and all
                    // others push it for this peer by name.
                    if (isMaster) ApplyConnectedMaster(FxSection.Gate);
                    else ApplyConnectedStrip(peerName, FxSection.Gate);
                }
                finally { ChannelStripSettings.EndBatch(suppress: suppressUpdates); }
                // Controls are refreshed only after EndBatch, so they read the finished state
                // rather than a half-applied batch.
                RefreshControlsFromSettings();
            };

            // AddRow is linear with a step size, while AddLogRow is logarithmic. Time values whose
            // ranges span orders of magnitude, such as attack from 0.1 to 50 ms, use the log rows
            // so short settings still get usable travel.
            var gateColumn = CreateKnobRow();
            AddRow(gateColumn, "減衰量", 0, 80, 1,
                () => Strip().gateRangeDb, v => Strip().gateRangeDb = (float)v, db => $"{db:0} dB");
            AddLogRow(gateColumn, "アタック", 0.1, 50,
                () => Strip().gateAttackMs, v => Strip().gateAttackMs = (float)v, ms => $"{ms:0.0} ms");
            AddRow(gateColumn, "ホールド", 0, 500, 5,
                () => Strip().gateHoldMs, v => Strip().gateHoldMs = (float)v, ms => $"{ms:0} ms");
            AddLogRow(gateColumn, "リリース", 5, 1000d,
                () => Strip().gateReleaseMs, v => Strip().gateReleaseMs = (float)v, ms => $"{ms:0} ms");
            // The gate details start expanded and stretch horizontally so the knob row fills the
            // page width.
            var gateDetailsMenu = new Expander { Header = "ゲートの詳細", IsExpanded = true };
            gateDetailsMenu.HorizontalAlignment = HorizontalAlignment.Stretch;
            gateDetailsMenu.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            gateDetailsMenu.Content = gateColumn;

            // ── ディエッサー ──────────────────────────────
            deEssSwitch = new ToggleSwitch
            {
                IsOn = s.deEsserEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            deEssSwitch.Toggled += OnDeEsserEnableChanged;
            ToolTipService.SetToolTip(deEssSwitch,
                "サ行のキツさだけを抑えます。歯擦音の帯域だけに効くので、他の音域は変わりません。");

            // The de-esser reduction text starts empty and is filled in later.
            deEssGrText = new TextBlock
            {
                FontSize = 12d,
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Both Checked and Unchecked go to the same handler, which reads the checkbox state
            // itself.
            deEssListenCheck = new CheckBox { Content = "検出音を聴く" };
            deEssListenCheck.Checked += OnDeEsserListenChanged;
            deEssListenCheck.Unchecked += OnDeEsserListenChanged;
            ToolTipService.SetToolTip(deEssListenCheck,
                "抑制している帯域だけを出力します。サ行だけが目立って聞こえる状態にしてからしきい値を決めると合わせやすくなります。確認が済んだら必ず戻してください。");

            var deEssColumn = CreateKnobRow();
            AddLogRow(deEssColumn, "帯域", 2000, 12000,
                () => Strip().deEsserFreqHz, v => Strip().deEsserFreqHz = (float)v,
                hz => $"{hz:0} Hz 以上");
            // The de-esser threshold shares its lower bound CompGraphMinDb with the compressor
            // threshold, and both step by 0.5 dB.
            AddRow(deEssColumn, "しきい値", CompGraphMinDb, 0, 0.5,
                () => Strip().deEsserThresholdDb, v => Strip().deEsserThresholdDb = (float)v,
                db => $"{db:0.0} dB");
            AddLogRow(deEssColumn, "レシオ", 1, 20d,
                () => Strip().deEsserRatio, v => Strip().deEsserRatio = (float)v,
                r => $"{r:0.0}:1");
            AddRow(deEssColumn, "抑制の上限", 0, 30, 0.5,
                () => Strip().deEsserRangeDb, v => Strip().deEsserRangeDb = (float)v,
                db => $"{db:0.0} dB");
            AddLogRow(deEssColumn, "アタック", 0.1, 50,
                () => Strip().deEsserAttackMs, v => Strip().deEsserAttackMs = (float)v,
                ms => $"{ms:0.0} ms");
            AddLogRow(deEssColumn, "リリース", 5, 500,
                () => Strip().deEsserReleaseMs, v => Strip().deEsserReleaseMs = (float)v,
                ms => $"{ms:0} ms");

            // ── コンプレッサー ──────────────────────────────
            compSwitch = new ToggleSwitch
            {
                IsOn = s.compEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            compSwitch.Toggled += OnCompEnableChanged;
            ToolTipService.SetToolTip(compSwitch,
                "音量の大小を揃えます。先読みをしないので追加の遅延はありません。");

            // Each section's preset box is SideGraphSize wide at minimum, the same as the graph
            // height.
            var compPresetBox = new ComboBox
            {
                PlaceholderText = "コンプのプリセット",
                MinWidth = SideGraphSize
            };
            // Unlike the EQ picker, this one is not kept in a field; the box, the section kind and
            // the snapshot and apply lambdas are all passed in.
            new EffectPresets.EffectPresetPicker(
                compPresetBox, EffectPresets.EffectPresetKind.Comp, this,
                onApply: OnCompPresetChosen,
                snapshotOwn:     () => Strip().CompParams(),
                applySnapshot:   a => ApplyFxSection(AppSetting.FxSettingsHolder.Clone(EffectPresets.EffectPresetKind.Comp, a)));

            // The compressor reduction readout starts at "GR 0.0 dB".
            grText = new TextBlock
            {
                Text = "GR 0.0 dB",
                FontSize = 12d,
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(grText, "ゲインリダクション: 今どれだけ音量が抑えられているか");

            // compCurveLine is the static transfer curve. compLiveDot starts collapsed and ignores
            // hits, so it never blocks the graph and appears only once there is a live level to
            // show.
            compCurveLine = new Polyline
            {
                Stroke = CompCurveBrush,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };
            compLiveDot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = CompDotBrush,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            // A 2-on, 2-off dash marks the threshold line, and it ignores hits like the other
            // overlays.
            compThresholdLine = new Line
            {
                Stroke = CurveLabelBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                IsHitTestVisible = false
            };
            compThresholdLabel = UiStyles.Text("しきい値", TextRole.Micro);
            compThresholdLabel.Foreground = CurveLabelBrush;
            compThresholdLabel.IsHitTestVisible = false;
            // Drawing order is threshold line, its label, the curve, then the live dot, so the dot
            // always sits on top.
            compCurveCanvas = new Canvas();
            compCurveCanvas.Children.Add(compThresholdLine);
            compCurveCanvas.Children.Add(compThresholdLabel);
            compCurveCanvas.Children.Add(compCurveLine);
            compCurveCanvas.Children.Add(compLiveDot);

            // ── コンプの目盛り + カーブ + 今の丸 ─────────────
            compGridCanvas = new Canvas();
            // The compressor graph uses the same bezel style, surface and height as the EQ plot,
            // with the grid canvas under the curve canvas in one Grid cell.
            compHost = new Border
            {
                Style = (Style)Application.Current.Resources["FxGraphBezelBorderStyle"],
                Background = CurveSurfaceBrush,
                CornerRadius = UiStyles.OverlayCorner,
                Height = SideGraphSize,
                Child = new Grid { Children = { compGridCanvas, compCurveCanvas } }
            };
            compHost.SizeChanged += OnCompCurveSizeChanged;
            compCurveNote = CreateNote(
                "入力レベル (横) に対する出力レベル (縦)。"
                + "点線が無圧縮の基準、白い丸が今の入力位置です。");

            // Compressor knobs: threshold and knee are linear in 0.5 dB steps, and ratio, attack
            // and release are logarithmic.
            var compColumn = CreateKnobRow();
            AddRow(compColumn, "しきい値", CompGraphMinDb, 0, 0.5,
                () => Strip().compThresholdDb, v => Strip().compThresholdDb = (float)v,
                db => $"{db:0.0} dB");
            AddLogRow(compColumn, "レシオ", 1, 20d,
                () => Strip().compRatio, v => Strip().compRatio = (float)v,
                r => $"{r:0.0}:1");
            AddLogRow(compColumn, "アタック", 0.1, 200,
                () => Strip().compAttackMs, v => Strip().compAttackMs = (float)v,
                ms => $"{ms:0.0} ms");
            AddLogRow(compColumn, "リリース", 5, 2000,
                () => Strip().compReleaseMs, v => Strip().compReleaseMs = (float)v,
                ms => $"{ms:0} ms");
            AddRow(compColumn, "ニー", 0, 24, 0.5,
                () => Strip().compKneeDb, v => Strip().compKneeDb = (float)v,
                db => $"{db:0.0} dB");
            // The three-part format gives positives an explicit sign: 3 shows "+3.0 dB", -2.5
            // shows "-2.5 dB" and 0 shows "0.0 dB".
            AddRow(compColumn, "メイクアップ", -12, 24, 0.5,
                () => Strip().compMakeupDb, v => Strip().compMakeupDb = (float)v,
                db => $"{db:+0.0;-0.0;0.0} dB");

            // ── リミッター ──────────────────────────────
            limiterSwitch = new ToggleSwitch
            {
                IsOn = s.limiterEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            limiterSwitch.Toggled += OnLimiterEnableChanged;
            ToolTipService.SetToolTip(limiterSwitch,
                "このストリップの最終段で頭を丸めます。1 人の突発的な大音量で全体がダッキングされるのを防げます。");

            limiterGrText = new TextBlock
            {
                FontSize = 12d,
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The clamp warning uses the danger brush, wraps, and stays collapsed until shown
            // elsewhere.
            clampWarnText = new TextBlock
            {
                FontSize = 12d,
                Foreground = ThemeBrushes.Danger,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            // The limiter graph reuses the compressor's curve and dot brushes.
            limCurveLine = new Polyline
            {
                Stroke = CompCurveBrush,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };
            limLiveDot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = CompDotBrush,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            limCurveCanvas = new Canvas();
            limCurveCanvas.Children.Add(limCurveLine);
            limCurveCanvas.Children.Add(limLiveDot);

            // ── リミッターの目盛り + カーブ + 今の丸 ─────────
            limGridCanvas = new Canvas();
            limHost = new Border
            {
                Style = (Style)Application.Current.Resources["FxGraphBezelBorderStyle"],
                Background = CurveSurfaceBrush,
                CornerRadius = UiStyles.OverlayCorner,
                Height = SideGraphSize,
                Child = new Grid { Children = { limGridCanvas, limCurveCanvas } }
            };
            limHost.SizeChanged += OnLimiterCurveSizeChanged;
            limCurveNote = CreateNote(
                "入力レベル (横) に対する出力レベル (縦)。"
                + "点線が無処理の基準、黄色の線が天井、白い丸が今の入力位置です。");
            var limColumn = CreateKnobRow();
            // The ceiling moves from -12 to 0 dBFS in 0.1 steps, while attack can go down to 0.05
            // ms and shows two decimals.
            AddRow(limColumn, "天井", -12, 0, 0.1,
                () => Strip().limitCeilingDb, v => Strip().limitCeilingDb = (float)v,
                db => $"{db:0.0} dBFS");
            AddLogRow(limColumn, "アタック", 0.05, 20d,
                () => Strip().limitAttackMs, v => Strip().limitAttackMs = (float)v,
                ms => $"{ms:0.00} ms");
            AddLogRow(limColumn, "リリース", 5, 1000d,
                () => Strip().limitReleaseMs, v => Strip().limitReleaseMs = (float)v,
                ms => $"{ms:0} ms");
            // The limiter page is assembled in its own StackPanel and wrapped by CreatePage later,
            // unlike the other pages, which go straight into CreatePage.
            var limiterPage = new StackPanel { Spacing = 6 };
            limiterPage.Children.Add(CreateHeaderRow(limiterSwitch, CreateGrBar(limiterGrScale), limiterGrText));
            limiterPage.Children.Add(CreateGraphSplit(limHost, CreateGroup(limColumn)));
            limiterPage.Children.Add(limCurveNote);
            // isMaster picks the explanation: master outputs describe the final-stage limiter, and
            // other strips describe its place after compressor and pan.
            limiterPage.Children.Add(new TextBlock
            {
                Text = isMaster
                    ? "この出力の最終段です。0dBFS を超えそうな音の頭を丸めて歪みを防ぎます。既定で有効。"
                        + "切ると超過分はそのまま切り落とされます。"
                    : "コンプの後、パンの後に効きます。ピークだけを頭打ちにする安全装置で、"
                        + "音量を揃えたい場合はコンプを使ってください。",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72,
                FontSize = 12d,
            });
            limiterPage.Children.Add(clampWarnText);

            // ── エンハンサー ──────────────────────────────
            enhancerSwitch = new ToggleSwitch
            {
                IsOn = s.enhancerEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            enhancerSwitch.Toggled += OnEnhancerToggled;
            ToolTipService.SetToolTip(enhancerSwitch,
                "指定した周波数より上の音から倍音を作って足し、声の明るさ・抜けを出します。先読みをしないので追加の遅延はありません。");

            var enhancerPresetBox = new ComboBox
            {
                PlaceholderText = "エンハンサーのプリセット",
                MinWidth = SideGraphSize
            };
            new EffectPresets.EffectPresetPicker(
                enhancerPresetBox, EffectPresets.EffectPresetKind.Enhancer, this,
                onApply: OnEnhancerPresetChosen,
                snapshotOwn:     () => Strip().EnhancerParams(),
                applySnapshot:   a => ApplyFxSection(AppSetting.FxSettingsHolder.Clone(EffectPresets.EffectPresetKind.Enhancer, a)));

            enhancerListenCheck = new CheckBox { Content = "倍音だけを聴く" };
            enhancerListenCheck.Checked += OnEnhancerListenChanged;
            enhancerListenCheck.Unchecked += OnEnhancerListenChanged;
            ToolTipService.SetToolTip(enhancerListenCheck,
                "足している倍音だけを出力します。どの帯域からどんな倍音を作っているかを耳で確かめるためのものです。確認が済んだら必ず戻してください。");

            // Enhancer knobs: band from 1 to 8 kHz is logarithmic, and amount and character run
            // linearly from 0 to 1 in 0.01 steps.
            var enhancerColumn = CreateKnobRow();
            AddLogRow(enhancerColumn, "帯域", 1000d, 8000,
                () => Strip().enhancerFreqHz, v => Strip().enhancerFreqHz = (float)v,
                hz => $"{hz:0} Hz 以上");
            // Amount is stored from 0 to 1 and shown as a percentage, so 0.35 reads "35%".
            AddRow(enhancerColumn, "量", 0, 1, 0.01,
                () => Strip().enhancerAmount, f => Strip().enhancerAmount = (float)f,
                v => $"{v * 100:0}%");
            // The readout gives the even:odd split. For v = 0.3 it shows "70:30" under the label
            // "偶:奇", while FormatEnhancerCharacter supplies the main text, and the info button is
            // hidden for this row.
            AddRow(enhancerColumn, "倍音の種類", 0, 1, 0.01,
                () => Strip().enhancerCharacter, f => Strip().enhancerCharacter = (float)f,
                FormatEnhancerCharacter,
                showInfoButton: false,
                readoutOverride: v => ($"{(1 - v) * 100:0}:{v * 100:0}", "偶:奇"));

            // ── ディレイ ──────────────────────────────
            delaySwitch = new ToggleSwitch
            {
                IsOn = s.delayEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            delaySwitch.Toggled += OnDelayToggled;
            ToolTipService.SetToolTip(delaySwitch,
                "遅れた返り (やまびこ) を足します。原音は遅らせないので追加の遅延はありません。切っても、今鳴っているやまびこは自然に消えるまで鳴ります。");

            var delayPresetBox = new ComboBox
            {
                PlaceholderText = "ディレイのプリセット",
                MinWidth = SideGraphSize
            };
            new EffectPresets.EffectPresetPicker(
                delayPresetBox, EffectPresets.EffectPresetKind.Delay, this,
                onApply: OnDelayPresetChosen,
                snapshotOwn:     () => Strip().DelayParams(),
                applySnapshot:   a => ApplyFxSection(AppSetting.FxSettingsHolder.Clone(EffectPresets.EffectPresetKind.Delay, a)));

            var delayColumn = CreateKnobRow();
            AddLogRow(delayColumn, "時間", 20d, 2000,
                () => Strip().delayTimeMs, v => Strip().delayTimeMs = (float)v,
                ms => $"{ms:0} ms");
            // Feedback stops at 0.9, shown as 90%.
            AddRow(delayColumn, "繰り返し", 0, 0.9f, 0.01,
                () => Strip().delayFeedback, v => Strip().delayFeedback = (float)v,
                f => $"{f * 100:0}%");
            AddRow(delayColumn, "返りの量", 0, 1, 0.01,
                () => Strip().delayMix, v => Strip().delayMix = (float)v,
                v => $"{v * 100:0}%");
            AddLogRow(delayColumn, "ローカット", CurveMinHz, 1000d,
                () => Strip().delayHpfHz, v => Strip().delayHpfHz = (float)v,
                hz => $"{hz:0} Hz");
            // Values of 1000 Hz and up are shown in kilohertz, so 2500 reads "2.5 kHz" and 16000
            // reads "16.0 kHz".
            AddLogRow(delayColumn, "ハイカット", 1000d, CurveMaxHz,
                () => Strip().delayLpfHz, v => Strip().delayLpfHz = (float)v,
                hz => hz >= 1000d ? $"{hz / 1000d:0.0} kHz" : $"{hz:0} Hz");

            // Ping-pong is a separate checkbox handled by OnDelayPingPongChanged for both states.
            delayPingPongCheck = new CheckBox
            {
                Content = "ピンポン (返りを左右交互に)"
            };
            delayPingPongCheck.Checked += OnDelayPingPongChanged;
            delayPingPongCheck.Unchecked += OnDelayPingPongChanged;
            ToolTipService.SetToolTip(delayPingPongCheck,
                "1 回目の返りを左、2 回目を右…と交互に振ります。ステレオのときだけ効きます(モノラル送信では相手には普通のディレイとして届きます)。");

            // The BPM box opens at the current tempo rounded to a whole number when WorldBeatClock
            // has one, and at 120 otherwise; input is limited to 30..300.
            delayBpmBox = new NumberBox
            {
                Value = WorldBeatClock.HasTempo ? Math.Round((double)WorldBeatClock.Bpm) : 120,
                Minimum = 30, Maximum = 300, SmallChange = 1, LargeChange = 10,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                MinWidth = 96,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(delayBpmBox,
                "テンポ (BPM)。曲が鳴っていてテンポが取れていれば、開いたときにその値が入っています。");

            // The tempo row wraps its children through FlowRowPanel, so the buttons can break onto
            // a new line in narrow windows.
            var delayBpmRow = new FlowRowPanel
            {
                ColumnSpacing = 6,
                Margin = new Thickness(0, 4, 0, 0),
            };
            delayBpmRow.Children.Add(UiStyles.WithRole(new TextBlock
            {
                Text = "テンポから",
                VerticalAlignment = VerticalAlignment.Center,
                Width = 80
            }, TextRole.Caption));
            delayBpmRow.Children.Add(delayBpmBox);
            // The factors are relative to the quarter-note button: a dotted eighth is 0.75 of a
            // quarter and an eighth is 0.5.
            delayBpmRow.Children.Add(CreateDelayBpmButton("4分", 1.0));
            delayBpmRow.Children.Add(CreateDelayBpmButton("付点8分", 0.75));
            delayBpmRow.Children.Add(CreateDelayBpmButton("8分", 0.5));

            var delayTempoButton = new Button
            {
                Content = "曲のテンポ",
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(delayTempoButton, "いま鳴っている曲のテンポを読み直します。");
            // The tempo button reads the transport again, for when the tempo changes after the
            // window opened.
            delayTempoButton.Click += (_, _) => RefreshDelayBpmFromTransport();
            delayBpmRow.Children.Add(delayTempoButton);

            // ── リバーブ ──────────────────────────────
            var reverbGroup = new StackPanel { Spacing = 2 };
            reverbSwitch = new ToggleSwitch
            {
                IsOn = s.reverbEnabled,
                OnContent = "有効",
                OffContent = "オフ",
                MinWidth = 100
            };
            reverbSwitch.Toggled += OnReverbToggled;
            reverbGroup.Children.Add(reverbSwitch);
            // The reverb amount uses the GetReverbSend/SetReverbSend methods instead of inline
            // lambdas.
            AddSliderRow(reverbGroup, "響きの量", 0, 1, 0.01, GetReverbSend, SetReverbSend,
                v => $"{v * 100:0}%");
            useRoomReverbCheck = new CheckBox { Content = "部屋の設定に追従する" };
            // The follow-room checkbox starts from reverbUseRoom, and its checked and unchecked
            // states go to separate handlers.
            useRoomReverbCheck.IsChecked = s.reverbUseRoom;
            useRoomReverbCheck.Checked += OnReverbUseRoomChecked;
            useRoomReverbCheck.Unchecked += OnReverbUseRoomUnchecked;
            ToolTipService.SetToolTip(useRoomReverbCheck,
                "オンのあいだ、響きの質は「部屋の響き」で全員まとめて決めるので、ここでは編集できません。" +
                "「全員の響きの量」でこの人の量も一括で変わります。" +
                "オフにすると今の値を引き継いで、質も量もこの人だけの設定になります(部屋の一括操作の対象外)。" +
                "オンに戻すと響きの量も部屋の値へ揃えます。" +
                "響きの量 (上のつまみ) はどちらの状態でも個別に調整できます。");
            // The follow-room checkbox is created and wired in every case, but it goes into the
            // layout only when isAnySelf is false.
            if (!isAnySelf) reverbGroup.Children.Add(useRoomReverbCheck);

            reverbPresetBox = new ComboBox { PlaceholderText = "響きのプリセット", MinWidth = SideGraphSize };
            new EffectPresets.EffectPresetPicker(
                reverbPresetBox, EffectPresets.EffectPresetKind.Reverb, this,
                onApply: OnReverbPresetChosen,
                snapshotOwn:     () => Strip().ReverbParams(),
                applySnapshot:   a => ApplyFxSection(AppSetting.FxSettingsHolder.Clone(EffectPresets.EffectPresetKind.Reverb, a)));
            reverbGroup.Children.Add(reverbPresetBox);

            var reverbQualityRows = new StackPanel { Spacing = 2 };
            var reverbQualityColumn = CreateKnobRow();
            reverbQualityRows.Children.Add(reverbQualityColumn);
            // The four reverb-quality sliders are gathered in reverbQualitySliders so they can be
            // handled as one group. Each also receives the matching DefaultStrip value.
            reverbQualitySliders.Add(AddLogRow(reverbQualityColumn, "残響時間", 0.3, 8,
                () => Strip().reverbDecaySec, v => Strip().reverbDecaySec = (float)v, sec => $"{sec:0.0} 秒",
                DefaultStrip.reverbDecaySec));
            // The positional false and null fill the same two optional parameters that the
            // enhancer character row passes by name (showInfoButton and readoutOverride), ahead of
            // the default value.
            reverbQualitySliders.Add(AddRow(reverbQualityColumn, "プリディレイ", 0, 150, 1,
                () => Strip().reverbPreDelayMs, v => Strip().reverbPreDelayMs = (float)v, ms => $"{ms:0} ms",
                false, null, DefaultStrip.reverbPreDelayMs));
            reverbQualitySliders.Add(AddRow(reverbQualityColumn, "ダンピング", 0, 0.95, 0.01,
                () => Strip().reverbDamping, v => Strip().reverbDamping = (float)v, v => $"{v * 100:0}%",
                false, null, DefaultStrip.reverbDamping));
            reverbQualitySliders.Add(AddRow(reverbQualityColumn, "明るさ", 0.05, 1, 0.01,
                () => Strip().reverbBandwidth, v => Strip().reverbBandwidth = (float)v, v => $"{v * 100:0}%",
                false, null, DefaultStrip.reverbBandwidth));

            var reverbRoomLinkButton = new Button { Content = "部屋の響きを開く" };
            reverbRoomLinkButton.Click += (_, _) =>
            {
                // The room reverb window opens only if the main window's current page is an
                // LSSS_Room; otherwise the click does nothing.
                if (App.MainWindow?.CurrentPage is LSSS_Room page) page.OpenRoomReverbWindow();
            };
            var followNoteStack = new StackPanel { Spacing = 6 };
            followNoteStack.Children.Add(new TextBlock
            {
                Text = "部屋の設定に追従中です。響きの質は「部屋の響き」で全員まとめて設定します。この人だけ変えたいときは上のチェックを外してください。",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72,
                FontSize = 12d
            });
            followNoteStack.Children.Add(reverbRoomLinkButton);
            // The follow note goes in at index 0, above the quality knobs, so it shows first when
            // the expander opens.
            followNote = followNoteStack;
            reverbQualityRows.Children.Insert(0, followNote);

            // The apply-to-all button sits at the end of the quality rows, after the knobs.
            var reverbApplyAllButton = new Button
            {
                Content = "この響きを全員へ",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 0, 0)
            };
            ToolTipService.SetToolTip(reverbApplyAllButton,
                "今表示している響きを部屋の設定にして、全員をそれに追従させます。個別に設定していた人の響きは失われます。");
            reverbApplyAllButton.Click += OnReverbApplyAllToRoom;
            reverbQualityRows.Children.Add(reverbApplyAllButton);

            // The reverb settings start collapsed, so the page opens showing only the switch,
            // amount, follow checkbox and preset box.
            roomExpanderRef = new Expander
            {
                Header = "響きの設定",
                IsExpanded = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = reverbQualityRows,
            };
            reverbGroup.Children.Add(roomExpanderRef);

            // The pan bar shows the stored pan clamped to -1..1.
            panBar = new PanBar { Pan = Math.Clamp(s.pan, -1f, 1f) };
            // Same guard, undo, batch and refresh order as the gate handler, applying the Pan
            // section instead.
            panBar.PanChangedByUser += (_, value) =>
            {
                if (suppressUpdates) return;
                RecordEffectChangeForUndo();
                var st = Strip();
                ChannelStripSettings.BeginBatch();
                try
                {
                    st.pan = (float)value;
                    if (isMaster)
                        ApplyConnectedMaster(FxSection.Pan);
                    else
                        ApplyConnectedStrip(peerName, FxSection.Pan);
                }
                finally { ChannelStripSettings.EndBatch(suppress: suppressUpdates); }
                RefreshControlsFromSettings();
            };

            // The spectrum legend is added between the plot and the note only when the spectrum
            // overlay was created, that is, when isSelf is true.
            var eqPage = eqSpectrum is null
                ? CreatePage(
                    CreateHeaderRow(enableSwitch, presetBox),
                    curveHost,
                    eqCurveNote,
                    CreateGroup(eqBandsGrid))
                : CreatePage(
                    CreateHeaderRow(enableSwitch, presetBox),
                    curveHost,
                    eqSpectrum.Legend,
                    eqCurveNote,
                    CreateGroup(eqBandsGrid));

            var gatePage = CreatePage(
                gateSwitch,
                gateBar,
                CreateNote("バーをドラッグしてしきい値を決めます。緑 = 音が通っている / 黄 = ゲートが働いている。"
                    + "検出は EQ の後なので、ローカットで低域のゴロつきを削るとゲートが安定します。"),
                gateDetailsMenu);

            var deesserPage = CreatePage(
                CreateHeaderRow(deEssSwitch, deEssGrText, deEssListenCheck),
                CreateGroup(deEssColumn),
                CreateNote(
                    "サ行のキツさだけを抑えます。指定した帯域だけを取り出して圧縮するので、他の音域は変わりません。"
                    + "まず「検出音を聴く」でサ行だけが聞こえる状態にし、抑制量が振れるまでしきい値を下げると合わせやすくなります。"));

            // The compressor note checks isMaster first, then isSelf, then SelfMonitor, and falls
            // back to the per-peer wording.
            var compPage = CreatePage(
                CreateHeaderRow(compSwitch, compPresetBox, CreateGrBar(compGrScale), grText),
                CreateGraphSplit(compHost, CreateGroup(compColumn)),
                compCurveNote,
                CreateNote(isMaster
                    ? "ミックス全体をまとめます。配信では音量感を揃えるのに有効です。"
                    : isSelf
                        ? "大きい音を抑えて音量を揃えます。この処理は相手に届く音に掛かります。"
                        : target == StripTarget.SelfMonitor
                            ? "大きい音を抑えて音量を揃えます。自分に聞こえる音と配信・録音だけに掛かります。"
                            : "大きい音を抑えて音量を揃えます。自分が聞く音だけに掛かります。"));

            var limiterTabPage = CreatePage(limiterPage);

            var enhancerPage = CreatePage(
                CreateHeaderRow(enhancerSwitch, enhancerPresetBox, enhancerListenCheck),
                CreateGroup(enhancerColumn),
                CreateNote(
                    "指定した周波数より上の音から倍音を作って足し、声の明るさや抜けを出します。"
                    + "それより下の音域は変わりません。"
                    + "「倍音の種類」は左ほど柔らかく (偶数次)、右ほど明るく硬く (奇数次) なります。"
                    + "入力の大小に関係なく同じ割合で足します。"),
                CreateNote("ゲートの後・ディエッサーの前に効きます。足した倍音でサ行が強くなったらディエッサーで抑えてください。" + ApplyTargetListing.Suffix));

            var delayPage = CreatePage(
                CreateHeaderRow(delaySwitch, delayPresetBox),
                CreateGroup(delayColumn),
                delayPingPongCheck,
                delayBpmRow,
                CreateNote("遅れた返り (やまびこ) を原音に足します。原音そのものは遅れないので、歌いにくくなることはありません。「繰り返し」を上げると返りが何度も続きます。返りのローカット・ハイカットは繰り返すたびに効くので、返りはだんだん細く暗くなります。"),
                CreateNote("コンプの後・パンの前に効きます (返りも原音と同じ位置に定位します)。切っても、今鳴っているやまびこは自然に消えるまで鳴ります。" + ApplyTargetListing.Suffix + (isSelf ? "相手側ではこのやまびこを外せません。" : string.Empty)));

            // Voice changer, noise suppressor and auto setup pages exist only when isSelf is true,
            // and the plugin page only when HasPluginInsert is true; otherwise these stay null and
            // are left out below.
            var voiceChangerPage = isSelf ? BuildVoiceChangerPage() : null;
            var noiseSuppressorPage = isSelf ? BuildNoiseSuppressorPage() : null;
            var pluginInsertPage = HasPluginInsert ? BuildPluginInsertPage() : null;
            var autoSetupPage = isSelf ? BuildAutoSetupPage() : null;

            // The reverb note picks its wording from isSelf first, then SelfMonitor, with the
            // per-peer wording as the fallback.
            var reverbPage = CreatePage(
                reverbGroup,
                CreateNote(isSelf
                    ? "この響きは相手にも届きます (相手側では外せません)。0 にするとリバーブは動作ごと止まります。"
                    : target == StripTarget.SelfMonitor
                        ? "自分に聞こえる音と配信・録音に掛かる響きです。相手に届く音には影響しません。"
                        : "自分が聞く「部屋の響き」の量です。相手には影響しません。"
                            + "相手が自分の声に響きを掛けて送っている場合は二重になります。"));

            // For self strips the pan note depends on IsSendStereo at build time, and the closing
            // sentence about the member card is joined only to the mono wording.
            var panPage = CreatePage(
                panBar,
                CreateNote(isMaster
                    ? "出力全体の左右バランスを補正します。中央のままで問題なければ触る必要はありません。"
                    : isSelf
                        ? (ChannelStripSettings.IsSendStereo()
                            ? "ステレオ送信中なので、このパンは相手に届く音の定位です。"
                            : "モノラル送信中なので、このパンは相手には届きません。ステレオ送信にすると届きます。"
                        + "自分に聞こえる定位はメンバー一覧の自分のカードで調整します。")
                        : target == StripTarget.SelfMonitor
                            ? "自分に聞こえる音と配信・録音での定位です。相手に届く音には影響しません。"
                            : "パンは自分が聞く音だけに掛かります。相手には影響しません。"));

            // Keys here must match the Tag given to each nav item, because the selection handler
            // finds pages by that tag.
            pages = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal)
            {
                ["EQ"] = eqPage,
                ["Gate"] = gatePage,
                ["Enhancer"] = enhancerPage,
                ["DeEss"] = deesserPage,
                ["Comp"] = compPage,
                ["Delay"] = delayPage,
                ["Limiter"] = limiterTabPage,
                ["Reverb"] = reverbPage,
                ["Pan"] = panPage,
            };
            if (voiceChangerPage != null) pages["VoiceChanger"] = voiceChangerPage;
            if (noiseSuppressorPage != null) pages["NoiseSuppressor"] = noiseSuppressorPage;
            if (pluginInsertPage != null) pages["PluginInsert"] = pluginInsertPage;
            if (autoSetupPage != null) pages["AutoSetup"] = autoSetupPage;

            pageHost = new Grid();
            // Every page shares the single cell of pageHost, so they all overlap there;
            // SwitchSection is what changes which one shows.
            foreach (var p in pages.Values) pageHost.Children.Add(p);

            var nav = new NavigationView
            {
                PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
                IsSettingsVisible = false,
                IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
                IsPaneToggleButtonVisible = false,
                OpenPaneLength = RailWidth,
            };

            // The FX window styles are merged into the NavigationView's own resources, so they
            // apply inside this view.
            nav.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new System.Uri("ms-appx:///Styles/FxWindowResources.xaml") });

            // Self-only items come first, then the shared sections in a fixed order. The VST item
            // goes near the top for self strips and last for master strips.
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
            // Master strips get no Reverb item even though the reverb page is built, and their Pan
            // item is labelled as balance.
            if (!isMaster) nav.MenuItems.Add(CreateNavItem("リバーブ", "Reverb"));
            nav.MenuItems.Add(CreateNavItem(isMaster ? "バランス" : "パン", "Pan"));
            if (pluginInsertPage != null && isMaster) nav.MenuItems.Add(CreateNavItem("VST", "PluginInsert"));
            // MonitorMaster and SendMaster take their section navigation mode from
            // OutputStripDialects; every other target, BroadcastMaster included, uses Individual.
            // Items with no string tag or no matching page are ignored.
            nav.SelectionChanged += (_, e) =>
            {
                if (e.SelectedItem is NavigationViewItem { Tag: string tag } && pages.TryGetValue(tag, out var page))
                {
                    var mode = target is StripTarget.MonitorMaster or StripTarget.SendMaster
                        ? OutputStripDialects.ForMasterTarget(target).SectionNav
                        : FxSectionNavMode.Individual;
                    SwitchSection(tag, page, mode);
                }
            };

            var followPanel = new StackPanel { Spacing = 6 };
            routeLabel = UiStyles.WithRole(
                new TextBlock { Text = "掛かる音", VerticalAlignment = VerticalAlignment.Center }, TextRole.Caption);
            var routinePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { routeLabel } };
            // One chip per entry in RouteNames, each placed after the "掛かる音" label in the
            // horizontal panel.
            foreach (var fx in RouteNames())
            {
                routinePanel.Children.Add(new Border
                {
                    Style = (Style)Application.Current.Resources["FxRouteChipBorderStyle"],
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = fx,
                        Style = (Style)Application.Current.Resources["MemberBadgeSubtleTextStyle"]
                    }
                });
            }

            ToolTipService.SetToolTip(routinePanel, "この画面のエフェクトが掛かる音です。");
            // The header has two columns: a star column for the route chips and an auto column,
            // filled later by the reset button.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(routinePanel);

            // Non-monitor master outputs get a follow-monitor checkbox whose state comes from
            // UsesMonitorMaster(). The monitor output gets a button that makes the other outputs
            // follow it instead.
            if (isMaster && target != StripTarget.MonitorMaster)
            {
                followMonitorCheck = new CheckBox
                {
                    Content = "モニターの設定に追従する",
                    IsChecked = UsesMonitorMaster(),
                    VerticalAlignment = VerticalAlignment.Center
                };
                followMonitorCheck.Checked += OnFollowMonitorMasterCheckedChanged;
                followMonitorCheck.Unchecked += OnFollowMonitorMasterUncheckedChanged;
                ToolTipService.SetToolTip(followMonitorCheck,
                    target == StripTarget.SendMaster
                        ? "オンにすると、モニターと同じエフェクトが相手に届く音にも掛かります。相手側では外せないので、モニター用に入れた処理がそのまま相手の耳にも届く点に注意してください。"
                        : "オンにすると、モニターと同じエフェクトが配信・録音にも掛かります。");
                followPanel.Children.Add(followMonitorCheck);
            }
            else if (target == StripTarget.MonitorMaster)
            {
                var toTargetsButton = new Button
                {
                    Content = "この設定を配信・録音と送信にも使う",
                };
                ToolTipService.SetToolTip(toTargetsButton,
                    "配信・録音と送信を、この画面の設定に追従させます。それぞれに個別で設定していた内容は使われなくなります (消えはしません)。");
                toTargetsButton.Click += OnCloneMonitorToTargetsClicked;
                followPanel.Children.Add(toTargetsButton);
            }
            // The follow note starts collapsed; only non-monitor master outputs get the button
            // that opens the monitor strip inside it.
            followNoteMaster = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
            followNoteMaster.Children.Add(new TextBlock
            {
                Text = "モニターの設定に追従中です。エフェクトは「モニターのエフェクト」で設定します。この出力だけ変えたいときは上のチェックを外してください。",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72,
                FontSize = 12d
            });
            if (isMaster && target != StripTarget.MonitorMaster)
            {
                var openMirrorButton = new Button
                {
                    Content = "モニターのエフェクトを開く"
                };
                openMirrorButton.Click += (_, _) =>
                {
                    if (App.MainWindow?.CurrentPage is LSSS_Room page) page.OpenMonitorMasterStrip();
                };
                followNoteMaster.Children.Add(openMirrorButton);
            }
            var routineBorder = new Border
            {
                Style = (Style)Application.Current.Resources["FxHeaderBandBorderStyle"],
                Child = headerGrid
            };
            followPanel.Children.Add(followNoteMaster);
            // The follow band is visible only for master strips; for others it stays in the layout
            // but collapsed.
            var followBorder = new Border
            {
                Style = (Style)Application.Current.Resources["FxFollowBandBorderStyle"],
                Visibility = isMaster ? Visibility.Visible : Visibility.Collapsed,
                Child = followPanel
            };
            pageTitle = UiStyles.WithRole(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.SectionHeader);
            pageScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(14, 8, 14, 10),
                Content = new StackPanel { Spacing = 8, Children = { pageTitle, pageHost } }
            };
            // The four rows are header, follow band, the scrolling page area (which takes the
            // remaining height) and the latency footer.
            nav.Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                },
                Children =
                {
                    routineBorder,
                    followBorder,
                    pageScroll,
                    new Border
                    {
                        Style = (Style)Application.Current.Resources["FxFooterBandBorderStyle"],
                        Child = latencyFooterText,
                    },
                }
            };

            // Row indexes are assigned from child order, so the Children list order decides the
            // layout. A new child needs its own RowDefinition, or it will land past the last row.
            for (var ci = 0; ci < ((Grid)nav.Content).Children.Count; ci++)
                Grid.SetRow((FrameworkElement)((Grid)nav.Content).Children[ci], ci);

            // The reset button joins the header's second column only here, after headerGrid
            // exists, and loses its margin so it sits flush with the chips.
            resetButton.Margin = new Thickness(0);
            headerGrid.Children.Add(resetButton);
            Grid.SetColumn(routinePanel, 0);
            Grid.SetColumn(resetButton, 1);
            Content = nav;
            navView = nav;

            // Each resize of the nav view calls DockChips so the header chips follow the new
            // width.
            nav.SizeChanged += (_, _) => DockChips();
            ApplyWindowWidth(700);

            // The voice changer starts revealed only for self strips whose session setting has the
            // mic voice changer enabled.
            voiceChangerRevealed = isSelf && AppSetting.Instance.sessionSetting.micVoiceChanger.enabled;
            ApplyVoiceChangerVisibility();

            // Registering with handledEventsToo = true lets OnRootKeyDown see key presses even
            // after a child control has marked them handled.
            nav.AddHandler(UIElement.KeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(OnRootKeyDown), true);

            // EQ is selected after SelectionChanged is hooked, so that handler runs and
            // SwitchSection shows the EQ page at startup.
            SelectNavItem("EQ");

            // A 50 ms interval means the timer ticks about 20 times a second to update the live
            // readouts; it runs on the UI thread through DispatcherTimer.
            grTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(50) };
            grTimer.Tick += OnGrTimerTick;
            grTimer.Start();
            // The close hook is added only after the timer has started, so OnWindowClosed is
            // registered for a window whose timer is already running.
            WindowEventHooks.AddClosed(this, OnWindowClosed);

            // Controls are synced from the settings first, then the EQ curve is redrawn, so the
            // first picture matches the stored values.
            RefreshControlsFromSettings();
            RedrawCurve();
        }
    }
}
