/*
 * Refreshes the channel strip dialog's widgets from stored settings and redraws its EQ and
 * compressor graphs, including the voice changer section. Each Refresh method reads the current
 * settings through Strip() or Vc(), and the control refreshes raise the shared isApplying flag
 * while they write widget values. Voice changer latency, warnings and diagnostics use figures from
 * the native audio core when NativeVc succeeds, and fall back to the MicVoiceChanger counters
 * otherwise. Both graphs skip drawing until their host has a measurable size, and grid and curve
 * are rebuilt by separate methods.
 */
using PribeZa.NativeBridge;
using PribeZa.PluginHost;
using PribeZa.VoiceChanger;

using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;

using WinRT.Interop;

// 相手チャンネルストリップ ダイアログ。
// EQ / コンプ / ゲート / リバーブ / リミッター などのエフェクトを 1 か所で編集できる。
namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    // --- 声を変える (ボイスチェンジャー) ---

    /// <summary>ラベルと操作部品を横に並べた 1 行を作る (ラベル列の幅 86)。</summary>
    private static Grid LabeledRow(string label, FrameworkElement control)
    {
        // Column 0 is fixed at 86 pixels so labels in stacked rows line up; column 1 sizes to the
        // control.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Margin = new Thickness(0, 2, 0, 2);

        var text = new TextBlock
        {
            Text = label,
            FontSize = 12d,
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 0);
        // The control is forced into column 1 whatever Grid.Column it had, so callers need not set
        // it.
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>声を変える設定の変更を保存し、処理中のボイスチェンジャーへ反映する。</summary>
    private void CommitVoiceChanger()
    {
        // Saving comes first, then the running engine receives parameters built from the same
        // settings, so stored and running values match.
        AppSetting.RequestSave();
        MicVoiceChanger.ReapplySettings(Vc().ToRuntimeParams());
        // 設定を変えた時点から計測をやり直す。
        MicVoiceChanger.ResetPeakStats();
        // The native core's counters are reset only when a manager and core exist; otherwise the
        // null-conditional chain skips the call.
        AsioManager.InstanceOrNull?.NativeCore?.ResetVoiceChangerDiagnostics();
        // Status texts and badges are refreshed after the counter resets, so they show figures for
        // the new settings.
        RefreshVoiceChangerStatusTexts();
        RefreshNavBadges();
        // ルーム画面の自分のストリップ表示と同期遅延を、新しい遅延量で描き直す。
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
        {
            room.RefreshSelfStripUi();
            room.RefreshSyncDelayNow();
        }
    }

    /// <summary>保存してある値をボイスチェンジャー行のウィジェットへ写す。</summary>
    private void RefreshVoiceChangerControls()
    {
        if (vcSwitch == null) { return; }
        // The previous flag value is restored in finally rather than cleared, so a call made while
        // isApplying is already true leaves it true.
        bool previous = isApplying;
        isApplying = true;
        try
        {
            var vc = Vc();
            vcSwitch.IsOn = vc.enabled;
            RefreshVoiceChangerBankButtons();
            if (vcBankNameBox != null) { vcBankNameBox.Text = vc.SelectedBank().name; }

            if (vcPresetPicker != null)
            {
                // -1 means no built-in preset matches; the loop does not break, so if several
                // presets share the same pitch and formant the last one wins.
                int preset = -1;
                for (int p = 0; p < VoiceChangerPresets.All.Length; p++)
                {
                    if (VoiceChangerPresets.All[p].PitchSemitones == vc.pitchSemitones
                        && VoiceChangerPresets.All[p].FormantSemitones == vc.formantSemitones)
                    {
                        preset = p;
                    }
                }
                // Both the matched index and a snapshot of the current voice changer settings are
                // handed to the picker.
                vcPresetPicker.SelectMatching(preset,
                    EffectPresets.EffectPresetBindings.CaptureVoiceChanger(vc));
            }

            if (vcRangeBox != null)
            {
                // If the stored voiceRange matches none of VoiceRangeChoices, the second choice
                // (index 1) is selected.
                int index = 1;
                for (int i = 0; i < VoiceRangeChoices.Length; i++)
                {
                    if (VoiceRangeChoices[i].Value == vc.voiceRange) { index = i; }
                }
                vcRangeBox.SelectedIndex = index;
            }
            // responseMode is clamped to 0..2, so a stored value of 5 selects index 2 and -1
            // selects index 0.
            if (vcResponseBox != null) { vcResponseBox.SelectedIndex = Math.Clamp(vc.responseMode, 0, 2); }
            if (vcDetectBox != null)
            {
                // Same fallback as the range box: an unmatched analysisBlockSize selects index 1.
                int index = 1;
                for (int i = 0; i < PitchDetectChoices.Length; i++)
                {
                    if (PitchDetectChoices[i].Value == vc.analysisBlockSize) { index = i; }
                }
                vcDetectBox.SelectedIndex = index;
            }
            if (vcModeBox != null) { vcModeBox.SelectedIndex = vc.aperiodicGate ? 1 : 0; }

            // Extra per-control refreshers run while the flag is still raised.
            foreach (Action refresh in controlRefreshers) { refresh(); }
        }
        finally { isApplying = previous; }
        // Status texts are refreshed after the flag is restored; they only write text blocks.
        RefreshVoiceChangerStatusTexts();
    }

    /// <summary>声色ボタン列を、保存してある声色の表の内容に合わせる。</summary>
    private void RefreshVoiceChangerBankButtons()
    {
        if (vcBankButtons == null) { return; }
        var vc = Vc();
        // Banks are ensured before indexing vc.banks and vc.selectedBank.
        vc.EnsureBanks();
        // Only the shorter of the button array and the bank list is walked, so surplus buttons or
        // banks are left as they are.
        for (int i = 0; i < vcBankButtons.Length && i < vc.banks.Count; i++)
        {
            var bank = vc.banks[i];
            if (vcBankButtons[i].Content is TextBlock content) { content.Text = bank.name; }
            vcBankButtons[i].IsChecked = (i == vc.selectedBank);
            // The format +0.0;-0.0;0.0 always shows a sign on nonzero values: pitch 3 prints +3.0,
            // -2.5 prints -2.5; a bank with both shifts at zero gets the no-conversion text.
            ToolTipService.SetToolTip(vcBankButtons[i],
                bank.pitchSemitones == 0 && bank.formantSemitones == 0
                    ? $"{bank.name}: 無変換"
                    : $"{bank.name}: 音程 {bank.pitchSemitones:+0.0;-0.0;0.0} 半音 / " +
                      $"声質 {bank.formantSemitones:+0.0;-0.0;0.0}");
        }
    }

    /// <summary>今のエンジンで実際に採用されている声の高さ範囲。ネイティブ処理中なら
    /// ネイティブ側が決めた値、そうでなければ C# 側の値を使う。</summary>
    private static int EffectiveVoiceRange()
    {
        AsioManager? manager = AsioManager.InstanceOrNull;
        // The property pattern needs the native core active and a nonnegative native value; a
        // negative native value falls back to the C# engine's range.
        return manager is { IsNativeCoreActive: true, NativeEffectiveVoiceRange: >= 0 }
            ? manager.NativeEffectiveVoiceRange
            : MicVoiceChanger.EffectiveVoiceRange;
    }

    /// <summary>今のエンジンがネイティブ AudioCore なら、ネイティブが書いた計測値を
    /// 取得して true を返す。</summary>
    private static bool NativeVc(out NativeAudioCoreInterop.SsAudioDiagnostics diagnostics)
    {
        // The out value is set to default first so it is assigned even when there is no bridge.
        diagnostics = default;
        var bridge = AsioManager.InstanceOrNull?.NativeCore;
        return bridge != null && bridge.TryGetDiagnostics(out diagnostics);
    }

    private void RefreshVoiceChangerStatusTexts()
    {
        var vc = Vc();
        if (vcLatencyText != null)
        {
            // C# engine figures are the default; native figures replace them below when available.
            double ms = MicVoiceChanger.LatencyMs;
            int samples = MicVoiceChanger.LatencySamples;
            if (NativeVc(out var nativeDiagnostics))
            {
                samples = nativeDiagnostics.VcLatencySamples;
                int sampleRate = AppSetting.Instance.asioSetting.sampleRate;
                // Native latency comes only in samples, so milliseconds are recomputed from the
                // configured rate: 480 samples at 48000 Hz gives 10.0 ms; a zero count or rate
                // gives 0.
                ms = samples > 0 && sampleRate > 0 ? samples * 1000.0 / sampleRate : 0;
            }
            // Off shows no delay; on with a known sample count shows the measured value; on with
            // zero samples says the value is fixed once the audio device starts.
            string text = !vc.enabled
                ? "遅延: なし (オフ)"
                : samples > 0
                    ? $"遅延: {samples} サンプル / {ms:0.0} ms (実測値)"
                    : "遅延: 音声デバイスの開始後に確定します";
            // 無変換のときはその旨を添える。
            if (vc.enabled && vc.HasNoConversion())
            {
                text += "  /  無変換のため、音はそのまま通ります";
            }
            vcLatencyText.Text = text;
        }
        if (vcWarningText != null)
        {
            // Warnings are checked in priority order, unloadable voice changer, then reduced voice
            // range, then the managed core's reason text, and only the first match is shown.
            string? message = null;
            if (vc.enabled && !MicVoiceChanger.NativeUsable)
            {
                message = "ボイスチェンジャーを読み込めません (" + MicVoiceChanger.NativeFailureReason
                    + ")。有効のままだとマイクが無音になります。";
            }
            else if (vc.enabled && EffectiveVoiceRange() != vc.voiceRange)
            {
                // EffectiveVoiceRange is clamped to 0..2 before indexing VoiceRangeChoices, so an
                // unexpected value still picks an entry.
                message = "オーディオのバッファが小さいため、声の高さ範囲を "
                    + VoiceRangeChoices[Math.Clamp(EffectiveVoiceRange(), 0, 2)].Item1
                    + " に下げて動作しています。バッファを大きくすると設定どおりになります。";
            }
            else if (vc.enabled && VoiceChangerCore.UsesManagedCore && !NativeVc(out _))
            {
                // The managed stand-in runs the mic (no native audio core): it says what it cannot do.
                message = MicVoiceChanger.NativeFailureReason + "。";
            }
            vcWarningText.Text = message ?? "";
            // The warning line collapses entirely when there is no message.
            vcWarningText.Visibility = message == null
                ? Visibility.Collapsed : Visibility.Visible;
        }
        // The footer repeats the same latency sources, so it is refreshed together with the status
        // texts.
        RefreshLatencyFooter();
    }

    /// <summary>動作確認用の内部統計 (処理時間の予算に対する使用率・途切れの割合など) を表示する。</summary>
    private void RefreshVoiceChangerDiagnostics()
    {
        if (vcDiagnosticsText == null) { return; }
        if (NativeVc(out var nativeDiagnostics))
        {
            // The activity label is used only in the fallback text below, when detailed voice
            // changer diagnostics cannot be read.
            string activity = nativeDiagnostics.VcLastActivity switch
            {
                0 => "無音",
                1 => "無声",
                2 => "有声",
                _ => "不明",
            };
            // ネイティブが計測した処理時間の最大値と予算超過の回数を見せる。
            var native = AsioManager.InstanceOrNull?.NativeCore;
            if (native != null && native.TryGetVoiceChangerDiagnostics(out var vcDiag))
            {
                // Native timings arrive in nanoseconds; dividing by 1,000,000 gives milliseconds.
                double budgetMs = vcDiag.LastBudgetNs / 1_000_000.0;
                double maxMs = vcDiag.MaxProcessNs / 1_000_000.0;
                // Load is worst block time over budget, e.g. max 2.50 ms against 5.00 ms shows
                // 50%; with no budget or no processed blocks a dash is shown instead of dividing
                // by zero.
                string load = budgetMs <= 0 || vcDiag.ProcessedBlocks <= 0
                    ? "処理 —"
                    : $"処理 最大 {maxMs:0.00}ms / 予算 {budgetMs:0.00}ms ({100.0 * maxMs / budgetMs:0}%)" +
                      $"   予算超過 {vcDiag.OverBudgetBlocks:N0} 回 ({100.0 * vcDiag.OverBudgetBlocks / Math.Max(vcDiag.ProcessedBlocks, 1L):0.00}%)";
                // 発声が 1 秒に満たないうちは途切れの割合を出さない。
                double voiceSeconds = vcDiag.SampleRate > 0
                    ? (double)vcDiag.GateVoiceSamples / vcDiag.SampleRate
                    : 0.0;
                // Dropout percentage is silenced samples over voiced samples; Math.Max keeps the
                // divisor at least 1.
                string nativeGate = voiceSeconds >= 1.0
                    ? $"   途切れ {100.0 * vcDiag.GateSilencedSamples / Math.Max(vcDiag.GateVoiceSamples, 1L):0.00}% " +
                      $"({vcDiag.GateSilencedEvents:N0} 回 / 発声 {voiceSeconds:0} 秒)"
                    : "";
                vcDiagnosticsText.Text =
                    $"ネイティブ   処理 {vcDiag.ProcessedBlocks:N0} / 無音化 {vcDiag.SilencedBlocks:N0} / 失敗 {nativeDiagnostics.VcFailures:N0}   {load}{nativeGate}";
            }
            else
            {
                vcDiagnosticsText.Text =
                    $"ネイティブ処理中   失敗 {nativeDiagnostics.VcFailures:N0} / 直近の入力 {activity}" +
                    $"   (処理数・予算はネイティブでは未計測)";
            }
            // Returning here keeps the C# counters below from overwriting the native figures.
            return;
        }
        // From here on the C# engine's counters are shown.
        long silenced = MicVoiceChanger.SilencedBlocks;
        long failed = MicVoiceChanger.FailedBlocks;
        long processed = MicVoiceChanger.ProcessedBlocks;
        double budget = MicVoiceChanger.LastBudgetMs;
        double max = MicVoiceChanger.MaxProcessMs;
        long worst = MicVoiceChanger.OverBudgetBlocks;
        string timing;
        if (budget <= 0 || processed <= 0)
        {
            timing = "処理 —";
        }
        else
        {
            // Misses are over-budget blocks as a percentage of processed blocks, e.g. 12 of 4000
            // gives 0.30%.
            double misses = 100.0 * worst / Math.Max(processed, 1L);
            timing = $"処理 最大 {max:0.00}ms / 予算 {budget:0.00}ms ({100.0 * max / budget:0}%)" +
                     $"   予算超過 {worst:N0} 回 ({misses:0.00}%)";
        }
        // As in the native branch, the dropout part appears only after at least one second of
        // voice.
        string gate = MicVoiceChanger.GateVoiceSeconds >= 1.0
            ? $"   途切れ {MicVoiceChanger.GateSilencedRatio * 100.0:0.00}% " +
              $"({MicVoiceChanger.GateSilencedEvents:N0} 回 / 発声 {MicVoiceChanger.GateVoiceSeconds:0} 秒)"
            : "";
        vcDiagnosticsText.Text = $"処理 {processed:N0} / 無音化 {silenced:N0} / 失敗 {failed:N0}   {timing}{gate}";
    }

    /// <summary>画面下端の追加遅延の表示を更新する。</summary>
    private void RefreshLatencyFooter()
    {
        // Voice changer latency counts only on the user's own strip; for every other channel
        // voiceSamples stays 0.
        bool voiceGate = isSelf && Vc().enabled;
        int voiceSamples = voiceGate ? MicVoiceChanger.LatencySamples : 0;
        if (voiceGate && NativeVc(out var nativeDiagnostics))
        {
            voiceSamples = nativeDiagnostics.VcLatencySamples;
        }
        int sampleRate = AppSetting.Instance.asioSetting.sampleRate;
        // voiceMs is derived from samples when both counts are known, otherwise it takes the
        // engine's own millisecond figure.
        double voiceMs = voiceSamples > 0 && sampleRate > 0
            ? voiceSamples * 1000.0 / sampleRate
            : MicVoiceChanger.LatencyMs;
        bool noiseGate = isSelf && Ns().enabled;
        // Plugin status is queried only on the own strip; a failed TryGetStatus leaves insert null
        // and pluginSamples 0.
        var insert = isSelf
            ? PluginInsertService.For(PluginPoint).TryGetStatus(out var status, out _) ? status : null
            : null;
        int pluginSamples = insert?.LatencySamples ?? 0;

        if (pluginSamples > 0)
        {
            // VST を差したときは、ボイスチェンジャーの遅延と VST の遅延を足した合計を 1 行にまとめる。
            int totalSamples = voiceSamples + pluginSamples;
            // The total is converted by PluginInsertPolicy.SamplesToMs rather than the configured
            // rate used above, e.g. 480 + 256 = 736 samples in one figure.
            double totalMs = PluginInsertPolicy.SamplesToMs(totalSamples);
            string detail = voiceSamples > 0
                ? "ボイスチェンジャーと VST のぶん"
                : "VST のぶん";
            latencyFooterText.Text = $"追加遅延: {totalSamples} サンプル / {totalMs:0.0} ms ({detail})";
            ToolTipService.SetToolTip(latencyFooterText,
                "相手に届く声と自分に聞こえる声がこの分遅れます。EQ・コンプ側は 0 サンプルのままです");
            return;
        }

        // Without plugin latency the line shows either the voice changer delay or zero.
        latencyFooterText.Text = voiceSamples > 0
            ? $"追加遅延: {voiceSamples} サンプル / {voiceMs:0.0} ms (ボイスチェンジャーぶん)"
            : "追加遅延: 0 サンプル (先読みなし)";
        // The tooltip mentions noise removal only when it is enabled on the own strip.
        ToolTipService.SetToolTip(latencyFooterText,
            voiceSamples > 0
                ? "ボイスチェンジャーぶんの遅れです。" + (noiseGate ? "ノイズ除去・" : "") + "EQ・コンプ側は 0 サンプルのままです"
                : noiseGate
                    ? "ノイズ除去は FIR を通すだけで先読みをせず、ほかは IIR フィルタとゲインのみです。ディレイも原音は遅らせません"
                    : "IIR フィルタとゲインのみで、先読みをしていません。ディレイも原音は遅らせません");
    }

    /// <summary>全ノブを現在の相手・現在の値に合わせて読み直す。</summary>
    private void RefreshControlsFromSettings()
    {
        // Unlike RefreshVoiceChangerControls, the flag is forced to false afterwards rather than
        // restored to its earlier value.
        isApplying = true;
        try
        {
            var strip = Strip();
            enableSwitch.IsOn = strip.eqEnabled;
            // The HPF checkbox has no stored flag of its own; it is checked whenever hpfHz is
            // above 0.
            hpfCheck.IsChecked = strip.hpfHz > 0;
            compSwitch.IsOn = strip.compEnabled;
            gateSwitch.IsOn = strip.gateEnabled;
            reverbSwitch.IsOn = strip.reverbEnabled;
            limiterSwitch.IsOn = strip.limiterEnabled;

            deEssSwitch.IsOn = strip.deEsserEnabled;
            deEssListenCheck.IsChecked = strip.deEsserListen;
            enhancerSwitch.IsOn = strip.enhancerEnabled;
            enhancerListenCheck.IsChecked = strip.enhancerListen;
            delaySwitch.IsOn = strip.delayEnabled;
            delayPingPongCheck.IsChecked = strip.delayPingPong;

            useRoomReverbCheck.IsChecked = strip.reverbUseRoom;
            // Header text: own strip gets the plain title; otherwise it states whether reverb is
            // shared by everyone or belongs to this output or peer.
            roomExpanderRef.Header = isSelf ? "響きの設定" : UsesRoomReverb ? "響きの設定 (全員共通)"
                : "響きの設定 (" + (isMaster ? "この出力" : peerName) + "だけ)";
            // Local reverb controls are editable only while the strip does not follow the shared
            // room reverb.
            bool local = !strip.reverbUseRoom;
            reverbPresetBox.IsEnabled = local;
            foreach (Control control in reverbQualitySliders) { control.IsEnabled = local; }
            // 全員共通の響きに従っている間だけ、その旨の注記を出す。
            followNote.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
            RefreshNavBadges();

            if (followMonitorCheck != null)
            {
                // While following the monitor master, the page is dimmed to 0.4, ignores input,
                // and reset is disabled.
                bool via = UsesMonitorMaster();
                followMonitorCheck.IsChecked = via;
                followNoteMaster.Visibility = via ? Visibility.Visible : Visibility.Collapsed;
                // モニター出力に合わせている間はページを操作できないようにする。
                if (pageHost != null)
                {
                    pageHost.IsHitTestVisible = !via;
                    pageHost.Opacity = via ? 0.4 : 1.0;
                }
                // モニター出力に合わせている間は既定に戻せない。
                resetButton.IsEnabled = !via;
            }

            // Stored values are clamped to the bars' ranges: gate threshold -60..0 dB, pan -1..1.
            gateBar.ThresholdDb = Math.Clamp(strip.gateThresholdDb, -60f, 0f);
            UpdateHpfRowVisibility();
            panBar.Pan = Math.Clamp(strip.pan, -1f, 1f);
            foreach (Action refresh in controlRefreshers) { refresh(); }
        }
        finally { isApplying = false; }
    }

    /// <summary>周波数を対数スライダー値 (0..1000) へ写す。</summary>
    private static double LogToSlider(double value, double min, double max)
    {
        // Nonpositive values or an inverted range return 0 instead of taking a log of a
        // nonpositive number; with min 20 and max 20000, 200 Hz maps to one third of SliderUnits.
        if (value <= 0 || min <= 0 || max <= min) { return 0; }
        double clamped = Math.Clamp(value, min, max);
        return SliderUnits * Math.Log(clamped / min) / Math.Log(max / min);
    }

    /// <summary>対数スライダー値を周波数へ戻す。</summary>
    private static double SliderToLog(double slider, double min, double max)
    {
        if (min <= 0 || max <= min) { return min; }
        // The slider fraction is clamped to 0..1, so out-of-range input pins to min or max; one
        // third of SliderUnits with 20..20000 returns 200 Hz.
        double unit = Math.Clamp(slider / SliderUnits, 0.0, 1.0);
        return min * Math.Pow(max / min, unit);
    }

    // --- グラフ (EQ 曲線) ---

    /// <summary>グリッド線と周波数目盛りを置き直す。</summary>
    private void RebuildCurveGrid()
    {
        // Children are cleared before the size check, so a collapsed host shows no stale grid.
        gridCanvas.Children.Clear();
        double width = curveHost.ActualWidth;
        double height = curveHost.ActualHeight;
        if (width <= 1 || height <= 1) { return; }
        // Five horizontal dB lines are drawn, with 0 dB in its own brush; only +12, 0 and -12 get
        // labels.
        foreach (double db in new[] { -12.0, -6.0, 0.0, 6.0, 12d })
        {
            double y = DbToY(db, height);
            var line = new Line { X1 = 0, X2 = width, Y1 = y, Y2 = y };
            line.Stroke = db == 0 ? CurveZeroBrush : CurveGridBrush;
            line.StrokeThickness = 1;
            gridCanvas.Children.Add(line);
            if (db == 12d || db == 0 || db == -12.0)
            {
                // Only ±12 and 0 reach this point, so the sign alone chooses the label text.
                var label = UiStyles.Text(db > 0 ? "+12 dB" : db < 0 ? "−12" : "0", TextRole.Micro);
                label.Foreground = CurveLabelBrush;
                Canvas.SetLeft(label, 4);
                Canvas.SetTop(label, y - 15d);
                gridCanvas.Children.Add(label);
            }
        }
        // Vertical lines mark 100 Hz, 1 kHz and 10 kHz; values of 1000 and above print in k, e.g.
        // 10000 prints 10k.
        foreach (double hz in new[] { 100.0, 1000.0, 10000.0 })
        {
            double x = HzToX(hz, width);
            var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = height };
            line.Stroke = CurveGridBrush;
            line.StrokeThickness = 1;
            gridCanvas.Children.Add(line);
            var label = new TextBlock
            {
                Text = hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}",
                FontSize = 11,
                Foreground = CurveLabelBrush,
            };
            Canvas.SetLeft(label, x + 3);
            Canvas.SetTop(label, height - 18);
            gridCanvas.Children.Add(label);
        }
    }

    /// <summary>曲線と点を現在のストアから描き直す。</summary>
    private void RedrawCurve()
    {
        double width = curveHost.ActualWidth;
        double height = curveHost.ActualHeight;
        if (width <= 1 || height <= 1) { return; }
        // 48000 is used when the mixer reports no sample rate, so the curve can still be drawn
        // before audio starts.
        double sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        var strip = Strip();
        ChannelStripParams bands = ChannelStripSettings.BuildParams(strip, true);
        // Coefficients are written into the curveBands field and then sampled point by point
        // below.
        ChannelStrip.BuildCoeffs(bands, sampleRate, curveBands);

        var points = new PointCollection();
        for (int index = 0; index < CurvePointCount; index++)
        {
            double t = index / 139.0;
            double hz = CurveMinHz * Math.Pow(SliderUnits, t); // 20 Hz .. 20 kHz (対数)
            double db = ChannelStrip.MagnitudeDbAt(curveBands, hz, sampleRate);
            points.Add(new Point(t * width, DbToY(db, height)));
        }
        curveLine.Points = points;
        curveLine.Opacity = bands.IsNeutral ? 0.35 : 1.0; // 全帯域で変化なしなら淡く

        // Handles are placed after the curve so they use the same width and height.
        UpdateHandlePositions(width, height);
    }

    // --- グラフ (コンプ入出力特性) ---

    /// <summary>正方形のプロット領域を余白の中央へ置く。</summary>
    private bool GetCompPlot(out double x0, out double y0, out double size)
    {
        double width = compHost.ActualWidth;
        double height = compHost.ActualHeight;
        // The square side is the smaller host dimension minus PageSidePadding, centred both ways;
        // false is returned when 1 pixel or less remains, and callers then skip drawing.
        size = Math.Min(width, height) - PageSidePadding;
        x0 = (width - size) * 0.5;
        y0 = (height - size) * 0.5;
        return size > 1;
    }

    /// <summary>
    /// Input dB is clamped to CompGraphMinDb..6 and scaled across the plot width.
    /// </summary>
    private static double CompDbToX(double db, double x0, double size) =>
        x0 + (Math.Clamp(db, CompGraphMinDb, 6.0) - CompGraphMinDb) / 66.0 * size;

    /// <summary>
    /// Y is inverted so higher output dB sits higher on screen.
    /// </summary>
    private static double CompDbToY(double db, double y0, double size) =>
        y0 + (1.0 - (Math.Clamp(db, CompGraphMinDb, 6.0) - CompGraphMinDb) / 66.0) * size;

    /// <summary>入力 <paramref name="inDb"/> に対するコンプ後の出力
    /// (膝込みのゲイン差 + メイクアップ)。</summary>
    private double CompOutputDb(double inDb)
    {
        var strip = Strip();
        // A disabled compressor returns the input unchanged, so its curve lies on the dashed
        // identity line.
        if (!strip.compEnabled) { return inDb; }
        // Ratio is clamped to 1..20; slope is 0 at ratio 1 (no reduction) and 0.75 at ratio 4.
        float ratio = Math.Clamp(strip.compRatio, 1f, 20f);
        float slope = 1f - 1f / ratio;
        float kneeWidth = Math.Clamp(strip.compKneeDb, 0f, 24f);
        // Reduction is computed from the overshoot above the clamped threshold, e.g. input -10
        // with threshold -20 passes 10 dB, with the knee width clamped to 0..24.
        float reduction = ChannelStrip.StaticReductionDb(
            (float)inDb - Math.Clamp(strip.compThresholdDb, -60f, 0f), slope, kneeWidth);
        // Makeup gain, clamped to -12..24 dB, is added after the reduction is subtracted.
        return inDb - reduction + Math.Clamp(strip.compMakeupDb, -12f, 24f);
    }

    /// <summary>コンプ入出力グラフの目盛りを置き直す。</summary>
    private void RebuildCompGrid()
    {
        compGridCanvas.Children.Clear();
        if (!GetCompPlot(out double x0, out double y0, out double size)) { return; }
        // 正方形のプロット枠
        compGridCanvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = size, Height = size,
            Stroke = CurveGridBrush, StrokeThickness = 1,
            Margin = new Thickness(x0, y0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        });
        // Grid lines cross at -40, -20 and 0 dB on both axes; labels sit just below the plot
        // frame.
        foreach (double db in new[] { -40.0, -20.0, 0.0 })
        {
            double x = CompDbToX(db, x0, size);
            double y = CompDbToY(db, y0, size);
            compGridCanvas.Children.Add(new Line
            {
                X1 = x, X2 = x, Y1 = y0, Y2 = y0 + size,
                Stroke = CurveGridBrush, StrokeThickness = 1,
            });
            compGridCanvas.Children.Add(new Line
            {
                X1 = x0, X2 = x0 + size, Y1 = y, Y2 = y,
                Stroke = CurveGridBrush, StrokeThickness = 1,
            });
            var label = new TextBlock
            {
                Text = $"{db:0}", FontSize = 11, Foreground = CurveLabelBrush,
            };
            Canvas.SetLeft(label, x + 2);
            Canvas.SetTop(label, y0 + size + 1);
            compGridCanvas.Children.Add(label);
        }
        // 恒等線 (入力 = 出力。圧縮量が 0 でコンプを通しても音量が変わらない線)
        var identity = new Line
        {
            X1 = x0, Y1 = y0 + size, X2 = x0 + size, Y2 = y0,
            Stroke = CurveZeroBrush, StrokeThickness = 1,
        };
        identity.StrokeDashArray = [3, 3];
        compGridCanvas.Children.Add(identity);
    }

    /// <summary>コンプ入出力曲線・しきい値線を描き直す。</summary>
    private void RedrawCompCurve()
    {
        if (!GetCompPlot(out double x0, out double y0, out double size)) { return; }
        var points = new PointCollection();
        for (int index = 0; index < CompCurvePointCount; index++)
        {
            // Input levels step evenly upward from CompGraphMinDb, each one passed through
            // CompOutputDb.
            double inDb = CompGraphMinDb + 66.0 * (index / 99.0);
            double outDb = CompOutputDb(inDb);
            points.Add(new Point(CompDbToX(inDb, x0, size), CompDbToY(outDb, y0, size)));
        }
        compCurveLine.Points = points;
        compCurveLine.Opacity = Strip().compEnabled ? 1.0 : 0.35;

        // The threshold line and label are shown only while the compressor is enabled.
        bool enabled = Strip().compEnabled;
        var visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        compThresholdLine.Visibility = visibility;
        compThresholdLabel.Visibility = visibility;
        // The threshold is clamped to -60..0 dB, the same range CompOutputDb uses.
        double thresholdX = CompDbToX(Math.Clamp(Strip().compThresholdDb, -60f, 0f), x0, size);
        compThresholdLine.X1 = compThresholdLine.X2 = thresholdX;
        compThresholdLine.Y1 = y0;
        compThresholdLine.Y2 = y0 + size;
        // ラベルは右側に収まるときは線の右へ、収まらないときは左へ置く。
        compThresholdLabel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        double labelWidth = compThresholdLabel.DesiredSize.Width;
        Canvas.SetLeft(compThresholdLabel, thresholdX + 3 + labelWidth <= x0 + size
            ? thresholdX + 3
            : thresholdX - 3 - labelWidth);
        Canvas.SetTop(compThresholdLabel, y0 + 2);
    }
}
