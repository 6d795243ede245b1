/*
 * Measures how regularly the audio driver's callbacks fire while monitoring keeps playing. On
 * open, the window shows the device and buffer details, and it disables the controls if
 * DescribeBlockedReason finds a reason not to measure. A click picks either the native core's
 * interval probe or the managed AsioCallbackIntervalProbe, and a 250 ms DispatcherTimer then
 * updates only the progress until the chosen duration passes or the probe is full. FinishMeasuring
 * stops both probes, copies the recorded intervals into a reused buffer, passes them to
 * AsioCallbackIntervalAnalysis.Analyze, and renders the statistics, badge and histogram. The
 * analysis stays in result, so resizing can redraw the histogram and the copy button can export
 * it.
 */
using System;
using System.Diagnostics;
using PribeZa.NativeBridge;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PribeZa;

/// <summary>
/// ASIO の通信間隔を計測するウィンドウ。
///
/// ASIO ドライバが動かしているオーディオコールバックの発火間隔を記録し、
/// 設定したバッファサイズどおりの間隔でコールバックが来ているかを判定する。
/// 計測中もモニター音は止まらない。
/// </summary>
public sealed partial class LSSS_AsioIntervalWindow : Window
{
    // 既定のウィンドウサイズ (論理pt幅/高さ)。
    private const int DefaultWidth = 900;
    private const int DefaultHeight = 820;

    // 判定バッジとヒストグラムの配色。テーマに追従する。
    private static SolidColorBrush BarBrush => ChartPalette.InstrumentBrush(ChartRole.Series1);
    /// <summary>
    /// Like BarBrush, these are properties rather than cached fields, so every read calls
    /// ChartPalette or ThemeBrushes again; BurstBarBrush fills histogram bars flagged as a burst
    /// region, and MarkerBrush draws the nominal-period dashed line.
    /// </summary>
    private static SolidColorBrush BurstBarBrush => ChartPalette.InstrumentBrush(ChartRole.Series3);
    private static SolidColorBrush MarkerBrush => ChartPalette.InstrumentBrush(ChartRole.Bad);
    private static SolidColorBrush BadgeIdleBrush => ThemeBrushes.Follow("BadgeNeutralBackgroundBrush");
    private static SolidColorBrush BadgeOkBrush => ThemeBrushes.Follow("BadgeSuccessBackgroundBrush");
    private static SolidColorBrush BadgeBurstBrush => ThemeBrushes.Follow("BadgeWarningBackgroundBrush");

    /// <summary>
    /// Created fresh for each measurement and set back to null by StopMeasuring, so it is non-null
    /// only while a run is in progress.
    /// </summary>
    private DispatcherTimer? timer;
    /// <summary>
    /// Makes OnMeasureClick ignore clicks while a run is active.
    /// </summary>
    private bool measuring;
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Reset to 10 on every click before the combo's Tag is parsed, so an item without a numeric
    /// Tag measures for 10 seconds.
    /// </summary>
    private int durationSec = 10;

    /// <summary>
    /// Fixed when a run starts; null means the managed probe is in use. ProbeCount, ProbeFull and
    /// the read in FinishMeasuring all branch on it, so it must not change mid-run.
    /// </summary>
    private NativeAudioCoreBridge? nativeProbe;
    /// <summary>
    /// Reused read buffer; FinishMeasuring only ever replaces it with a larger one.
    /// </summary>
    private int[]? work;
    /// <summary>
    /// Cleared when a run starts and set when it finishes, so DrawHistogram and OnCopyClick do
    /// nothing while measuring.
    /// </summary>
    private AsioCallbackIntervalAnalysis? result;
    /// <summary>
    /// Rectangles kept between redraws and rebuilt only when the histogram's bin count changes.
    /// </summary>
    private Rectangle[]? bars;
    private Line? periodMarker;

    private const string IdleSummary =
        "オーディオインターフェースが、指定したバッファサイズどおりの間隔で音を届けているかを調べます。音声はそのまま流れたままで構いません。";

    public LSSS_AsioIntervalWindow()
    {
        InitializeComponent();
        ApplyWindowSize();

        WindowGroup.Register(this);

        // 閉じたら計測を止める。
        WindowEventHooks.AddClosed(this, (_, _) => StopMeasuring());

        // Runs after InitializeComponent because it writes to the named XAML elements.
        InitializeDeviceInfo();
    }

    /// <summary>
    /// Walks from the window handle to the WindowId and then to the AppWindow, and resizes in
    /// device-independent pixels; any exception is swallowed, so the window keeps whatever size it
    /// already had.
    /// </summary>
    private void ApplyWindowSize() { try { WindowDpi.ResizeDips(
            Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
                    WinRT.Interop.WindowNative.GetWindowHandle(this))),
            DefaultWidth, DefaultHeight);
    } catch { } }

    /// <summary>
    /// 現在の ASIO 経路がネイティブの間隔計測に対応していれば、その bridge を返す。
    /// ネイティブコアが動いていないか、計測用の記録領域を持たない DLL では null になる。
    /// </summary>
    private static NativeAudioCoreBridge? NativeProbeOrNull()
    {
        AsioManager? asio = AsioManager.InstanceOrNull;
        if (asio == null || !asio.IsNativeCoreActive) return null;

        NativeAudioCoreBridge? core = asio.NativeCore;
        if (core == null || core.IntervalProbeCapacity <= 0) return null;
        return core;
    }

    /// <summary>
    /// いま計測できない理由。計測できるときは null を返す。
    /// </summary>
    private static string? DescribeBlockedReason()
    {
        AudioEngine engine = AudioEngine.Instance;
        if (engine.MonitorBackendKind == AudioBackendKind.Wasapi &&
            !engine.IsMonitorNativeWasapi)
            return "モニター音声が C# の WASAPI 経路で動いています (ネイティブ WASAPI のときだけ計測できます)。";
        // Native WASAPI passes the first check and is accepted here, so it still has to pass the
        // AsioManager checks below.
        if (engine.MonitorBackendKind != AudioBackendKind.Asio &&
            engine.MonitorBackendKind != AudioBackendKind.Wasapi)
            return "モニター音声が ASIO ではありません。設定でモニターを ASIO にしてから計測してください。";

        AsioManager? asio = AsioManager.InstanceOrNull;
        if (asio == null || !asio.IsRunning)
            return "ASIO が動いていません。オーディオを開始してから計測してください。";

        // ネイティブ経路で動いているのに、記録できる場所がない。
        if (asio.IsNativeCoreActive && NativeProbeOrNull() == null)
            return "ネイティブオーディオコアの DLL がこの計測に対応していません (CalletroAudioCore.dll を再ビルドしてください)。";

        // Returning null also allows the managed probe, which is chosen whenever the native core
        // is inactive.
        return null;
    }

    /// <summary>
    /// バッファサイズ (1ブロックのサンプル数) を求める。
    ///
    /// ネイティブコアが動いていれば、その callback の締切 [ms] からサンプル数を求める。
    /// それ以外は ASIO が報告した実際のブロックサンプル数を使う。
    /// </summary>
    private static int ResolveBufferSamples(int sampleRate)
    {
        AsioManager? asio = AsioManager.InstanceOrNull;
        if (asio == null) return 0;

        if (asio.IsNativeCoreActive)
        {
            NativeAudioCoreBridge? core = asio.NativeCore;
            if (core != null && sampleRate > 0)
            {
                double ms = core.CallbackDeadlineMs;
                // The range check rejects nonsensical deadlines. Example: 2.6667 ms at 48000 Hz
                // gives 2.6667 × 48000 / 1000 ≈ 128 samples.
                if (ms > 0 && ms < 1000)
                    return (int)Math.Round(ms * sampleRate / 1000.0);
            }
        }

        // Used when the native core is inactive or its deadline is unusable; a result of 0 or less
        // is treated by callers as an unknown buffer size.
        return asio.ObservedAsioBufferSamples;
    }

    private void InitializeDeviceInfo()
    {
        AppSetting s = AppSetting.Instance;
        int sampleRate = s.asioSetting.sampleRate;
        int bufferSamples = ResolveBufferSamples(sampleRate);

        // ネイティブコアが WASAPI で動いているときは、そちらのデバイス名を出す。
        NativeAudioCoreBridge? nativeForInfo = AsioManager.InstanceOrNull?.NativeCore;
        // A native core running on WASAPI reports its own device name, which takes precedence over
        // the saved ASIO device name.
        if (nativeForInfo != null && nativeForInfo.IsWasapi)
            DeviceText.Text = nativeForInfo.DeviceName;
        else
            DeviceText.Text = string.IsNullOrWhiteSpace(s.asioSetting.asioDeviceName)
                ? "(デバイス未選択)"
                : s.asioSetting.asioDeviceName;

        string nativeNote = NativeProbeOrNull() != null ? " / ネイティブコアの callback を計測" : "";
        if (bufferSamples > 0 && sampleRate > 0)
        {
            // Example: 256 samples at 48000 Hz gives 256 × 1000 / 48000 ≈ 5.33 ms per callback.
            double periodMs = bufferSamples * 1000.0 / sampleRate;
            DeviceDetailText.Text =
                $"バッファ {bufferSamples} サンプル / {sampleRate} Hz → 設定どおりなら {periodMs:0.00} ms ごとに 1 回{nativeNote}";
        }
        else
        {
            DeviceDetailText.Text = $"{sampleRate} Hz (バッファサイズ未確定){nativeNote}";
        }

        SetBadge(BadgeIdleBrush, "未計測", IdleSummary, null);

        string? blocked = DescribeBlockedReason();
        if (blocked != null)
        {
            // Only FinishMeasuring re-enables these, and it runs only after a measurement has
            // started, so a blocked state found at open remains until the window is reopened.
            MeasureButton.IsEnabled = false;
            DurationCombo.IsEnabled = false;
            ProgressText.Text = blocked;
            DiagnosisText.Text = blocked;
            SetBadge(BadgeIdleBrush, "計測不可", blocked, null);
        }
    }

    /// <summary>
    /// A null or empty detail hides the detail line entirely instead of showing a blank row.
    /// </summary>
    private void SetBadge(SolidColorBrush background, string badge, string summary, string? detail)
    {
        BurstBadgeBorder.Background = background;
        BurstBadgeText.Text = badge;
        BurstSummaryText.Text = summary;
        BurstText.Text = detail ?? "";
        BurstText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnMeasureClick(object sender, RoutedEventArgs e)
    {
        if (measuring) return;

        // Checked again because the audio state can change after the window has opened.
        string? blocked = DescribeBlockedReason();
        if (blocked != null)
        {
            ProgressText.Text = blocked;
            return;
        }

        durationSec = 10;
        if (DurationCombo.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag && int.TryParse(tag, out int sec))
            durationSec = sec;

        measuring = true;
        result = null;
        MeasureButton.IsEnabled = false;
        DurationCombo.IsEnabled = false;
        // Copying is disabled because result is cleared just below, and stays disabled until
        // FinishMeasuring finds at least one sample.
        CopyButton.IsEnabled = false;
        MeasureProgress.Value = 0;
        DiagnosisText.Text = "計測中は表示を更新しません (更新そのものが計測結果を揺らすため)。";
        SetBadge(BadgeIdleBrush, "計測中", $"{durationSec} 秒ぶんのコールバック間隔を記録しています。", null);

        // The probe is chosen once per run; if the native core is unavailable now, the managed
        // probe records the run instead.
        nativeProbe = NativeProbeOrNull();
        if (nativeProbe != null)
            nativeProbe.IntervalProbeStart();
        else
            AsioCallbackIntervalProbe.Start();

        // The clock starts right after the probe, so elapsed time covers the whole recording.
        clock.Restart();
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += OnTick;
        timer.Start();
    }

    private int ProbeCount() => nativeProbe != null
        ? nativeProbe.IntervalProbeCount
        : AsioCallbackIntervalProbe.SampleCount;

    /// <summary>
    /// The native probe counts as full once its count reaches capacity; the managed probe is
    /// treated as finished once it is no longer active.
    /// </summary>
    private bool ProbeFull() => nativeProbe != null
        ? ProbeCount() >= nativeProbe.IntervalProbeCapacity
        : !AsioCallbackIntervalProbe.IsActive;

    private void OnTick(object? sender, object e)
    {
        double elapsedMs = clock.Elapsed.TotalMilliseconds;
        int count = ProbeCount();

        double durationMs = durationSec * 1000.0;
        // Example: 2500 ms into a 10 s run gives 2500 / 10000 × 100 = 25%.
        MeasureProgress.Value = Math.Clamp(elapsedMs / durationMs * 100.0, 0, 100);
        ProgressText.Text = $"計測中… {elapsedMs / 1000.0:0.0} / {durationSec} 秒 ({count:N0} 回)";

        // 計測中は進捗だけを更新し、結果は計測が終わったあとに一度だけ描く。
        // 記録が満杯になったら計測時間前でも止める。
        if (elapsedMs >= durationMs || ProbeFull())
            FinishMeasuring();
    }

    /// <summary>
    /// Also called from the Closed hook, possibly while idle; the null-conditional calls make that
    /// harmless. Both probes are stopped whichever was started, and the nativeProbe field is left
    /// as it is.
    /// </summary>
    private void StopMeasuring()
    {
        timer?.Stop();
        timer = null;
        measuring = false;
        clock.Stop();
        nativeProbe?.IntervalProbeStop();
        AsioCallbackIntervalProbe.Stop();
    }

    private void FinishMeasuring()
    {
        // Elapsed time is read before StopMeasuring halts the clock; the local copy of the probe
        // shadows the field for the rest of the method.
        double elapsedMs = clock.Elapsed.TotalMilliseconds;
        NativeAudioCoreBridge? nativeProbe = this.nativeProbe;
        StopMeasuring();

        // 読み出し先は managed 側の上限とネイティブ側の容量の大きいほうに合わせる。
        int cap = Math.Max(120000, nativeProbe?.IntervalProbeCapacity ?? 0);
        if (work == null || work.Length < cap)
            work = new int[cap];

        // count is the number of intervals written into work; entries past it are left over from
        // earlier runs and are ignored by Analyze.
        int count = nativeProbe != null
            ? nativeProbe.IntervalProbeRead(work)
            : AsioCallbackIntervalProbe.Copy(work);

        int sampleRate = AppSetting.Instance.asioSetting.sampleRate;

        // The buffer size is resolved again here, so the analysis uses the current audio state,
        // which can differ from the one shown when the window opened.
        result = AsioCallbackIntervalAnalysis.Analyze(
            work,
            count,
            ResolveBufferSamples(sampleRate),
            sampleRate,
            elapsedMs);

        MeasureButton.IsEnabled = true;
        MeasureButton.Content = "再計測";
        DurationCombo.IsEnabled = true;
        MeasureProgress.Value = 100;

        ProgressText.Text = $"計測完了: {elapsedMs / 1000.0:0.0} 秒 / {count:N0} 回";
        CopyButton.IsEnabled = count > 0;

        RenderResult(result);
    }

    private void RenderResult(AsioCallbackIntervalAnalysis r)
    {
        MinText.Text = FormatMs(r.MinMs);
        MaxText.Text = FormatMs(r.MaxMs);
        AvgText.Text = FormatMs(r.AvgMs);
        MedianText.Text = FormatMs(r.MedianMs);
        // The mode and its share are shown only if at least one interval was recorded.
        ModeText.Text = r.SampleCount > 0 ? $"{FormatMs(r.ModeMs)} ({r.ModeSharePercent:0}%)" : "—";
        ServicePeriodText.Text = FormatMs(r.ServicePeriodMs);
        JitterText.Text = r.ServiceCount > 0 ? $"±{r.ServiceStdDevMs:0.000} ms ({r.ServiceCv * 100.0:0.0}%)" : "—";
        BlocksText.Text = r.ServiceCount > 0 ? $"{r.AvgBlocksPerService:0.00}" : "—";

        // With fewer than 8 service periods, only the label is shown, without the numeric score.
        StabilityScoreText.Text = r.ServiceCount >= 8 ? $"{r.StabilityScore} / 100 ({r.StabilityLabel})" : r.StabilityLabel;
        StabilityBar.Value = r.StabilityScore;
        StabilityBar.Foreground = ChartPalette.Brush(ScoreColor(r.StabilityScore));

        DiagnosisText.Text = r.Diagnosis;

        // The badge colour follows the verdict; Undecided leaves out the detail line, and any
        // other verdict shows a fixed "nothing observed" message.
        switch (r.Verdict)
        {
            case AsioIntervalVerdict.AsSpecified:
                SetBadge(BadgeOkBrush, r.BurstBadge, r.BurstSummary, r.BurstVerdict);
                break;
            case AsioIntervalVerdict.Batched:
                SetBadge(BadgeBurstBrush, r.BurstBadge, r.BurstSummary, r.BurstVerdict);
                break;
            case AsioIntervalVerdict.Undecided:
                SetBadge(BadgeIdleBrush, r.BurstBadge, r.BurstSummary, null);
                break;
            default:
                SetBadge(BadgeIdleBrush, "計測なし", "コールバックが 1 回も観測できませんでした。", null);
                break;
        }

        DrawHistogram();
    }

    /// <summary>
    /// Zero and negative values display as a dash, so a genuine 0 ms minimum also appears as a
    /// dash.
    /// </summary>
    private static string FormatMs(double ms) => ms > 0 ? $"{ms:0.000} ms" : "—";

    // ----- ヒストグラム -----

    private static ChartRole ScoreColor(int score)
    {
        // Example: a score of 80 fails the 90 threshold and meets 75, so it maps to Series2.
        if (score >= 90) return ChartRole.Good;
        if (score >= 75) return ChartRole.Series2;
        if (score >= 55) return ChartRole.Series3;
        if (score >= 30) return ChartRole.Warn;
        return ChartRole.Bad;
    }

    private void HistCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawHistogram();

    private void DrawHistogram()
    {
        // Returns early before the first result exists or before the canvas has a laid-out size;
        // the SizeChanged handler calls it again later.
        AsioCallbackIntervalAnalysis? r = result;
        double w = HistCanvas.ActualWidth;
        double h = HistCanvas.ActualHeight;
        if (r == null || r.Histogram.Length == 0 || w <= 0 || h <= 0)
            return;

        AsioIntervalHistogramBar[] bars = r.Histogram;
        int n = bars.Length;

        // Clear also removes the old marker line, so the marker is recreated together with the
        // bars and added last so it draws on top of them.
        if (this.bars == null || this.bars.Length != n)
        {
            HistCanvas.Children.Clear();
            this.bars = new Rectangle[n];
            for (int i = 0; i < n; i++)
            {
                var rect = new Rectangle();
                this.bars[i] = rect;
                HistCanvas.Children.Add(rect);
            }

            periodMarker = new Line
            {
                Stroke = MarkerBrush,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Visibility = Visibility.Collapsed,
            };
            HistCanvas.Children.Add(periodMarker);
        }

        // 棒は線形。件数が 1 以上の棒は最低 1 px の高さを残す。
        long maxCount = 0;
        for (int i = 0; i < n; i++)
            if (bars[i].Count > maxCount) maxCount = bars[i].Count;

        // Prevents division by zero when every bin is empty, in which case all bars get zero
        // height.
        if (maxCount <= 0) maxCount = 1;

        double barW = w / n;
        // One pixel is kept at the bottom, and bars scale to fullH − 2. Example: with h = 201,
        // fullH is 200 and the tallest bar is 198 px with its top at y = 2.
        double fullH = h - 1;

        for (int i = 0; i < n; i++)
        {
            Rectangle rect = this.bars[i];
            // Example: a count of 50 against a maximum of 100 with fullH = 200 gives 50 × 198 /
            // 100 = 99 px.
            double barH = bars[i].Count * (fullH - 2.0) / maxCount;
            if (bars[i].Count > 0 && barH < 1) barH = 1;

            // One pixel is taken off each bar to leave a gap, with a minimum width of 1.
            rect.Width = Math.Max(1, barW - 1);
            rect.Height = barH;
            rect.Fill = bars[i].IsBurstRegion ? BurstBarBrush : BarBrush;
            Canvas.SetLeft(rect, i * barW);
            Canvas.SetTop(rect, fullH - barH);
        }

        // The x axis runs linearly from 0 ms to the last bin's upper edge, matching the axis
        // labels set below.
        double upperMs = bars[n - 1].HiMs;

        // 公称周期が表示範囲に収まるときだけ破線を出す。
        if (periodMarker != null && r.NominalPeriodMs > 0 && upperMs > 0 && r.NominalPeriodMs < upperMs)
        {
            // Example: a nominal period of 5.33 ms with upper = 16 ms and w = 800 places the line
            // at x ≈ 266.7.
            double x = r.NominalPeriodMs / upperMs * w;
            periodMarker.X1 = x;
            periodMarker.X2 = x;
            periodMarker.Y1 = 0;
            periodMarker.Y2 = h;
            periodMarker.Visibility = Visibility.Visible;
        }
        else if (periodMarker != null)
        {
            periodMarker.Visibility = Visibility.Collapsed;
        }

        AxisLeftText.Text = "0 ms";
        AxisRightText.Text = $"{upperMs:0.00} ms";
        // The orange note is added only when the analysis reports burst delivery, and the legend
        // is empty when no nominal period is known.
        AxisLegendText.Text = r.NominalPeriodMs > 0
            ? r.IsBurstDelivery
                ? $"赤破線 = 公称周期 {r.NominalPeriodMs:0.00} ms / 橙 = まとめて届いたぶん"
                : $"赤破線 = 公称周期 {r.NominalPeriodMs:0.00} ms"
            : "";
    }

    // ----- 操作 -----

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The device name and the record-source line come from the saved settings, not from the probe
    /// actually used in the run.
    /// </summary>
    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        AsioCallbackIntervalAnalysis? r = result;
        if (r == null) return;

        AppSetting s = AppSetting.Instance;
        var txt = new System.Text.StringBuilder();
        txt.AppendLine("== ASIO通信間隔計測 ==");
        txt.AppendLine($"【判定】{(string.IsNullOrEmpty(r.BurstBadge) ? "計測なし" : r.BurstBadge)}");
        if (!string.IsNullOrEmpty(r.BurstSummary)) txt.AppendLine(r.BurstSummary);
        if (!string.IsNullOrEmpty(r.BurstVerdict)) txt.AppendLine(r.BurstVerdict);
        txt.AppendLine();
        txt.AppendLine($"デバイス: {s.asioSetting.asioDeviceName}");
        txt.AppendLine($"バッファ: {r.NominalBufferSamples} サンプル / {r.SampleRate} Hz (公称周期 {r.NominalPeriodMs:0.000} ms)");
        txt.AppendLine($"記録元: {(s.asioSetting.useNativeAudioCore ? "ネイティブコア" : "managed")}");
        txt.AppendLine($"計測: {r.SpanSec:0.0} 秒 / {r.SampleCount:N0} 回");
        txt.AppendLine($"最小 {r.MinMs:0.000} ms / 最大 {r.MaxMs:0.000} ms / 平均 {r.AvgMs:0.000} ms / 中央値 {r.MedianMs:0.000} ms");
        txt.AppendLine($"最頻値 {r.ModeMs:0.000} ms ({r.ModeSharePercent:0.0}%) / p99 {r.P99Ms:0.000} ms");
        txt.AppendLine($"実効周期 {r.ServicePeriodMs:0.000} ms ±{r.ServiceStdDevMs:0.000} ms (CV {r.ServiceCv * 100.0:0.0}%) / {r.AvgBlocksPerService:0.00} ブロック/回");
        txt.AppendLine($"ストール (実効周期の2倍超): {r.StallCount} 回 / 最大 {r.StallMaxMs:0.0} ms");
        txt.AppendLine($"安定度: {r.StabilityScore} / 100 ({r.StabilityLabel})");
        txt.AppendLine($"分布: ほぼ0 {r.NearZeroSharePercent:0.0}% / 中間 {r.MidSharePercent:0.0}%");
        txt.AppendLine();
        txt.AppendLine(r.Diagnosis);
        txt.AppendLine();
        txt.AppendLine("[間隔ヒストグラム]");
        foreach (var b in r.Histogram)
        {
            // Empty bins are left out, so the text lists only the intervals that occurred.
            if (b.Count == 0) continue;
            txt.AppendLine($"{b.LoMs,7:0.000}-{b.HiMs,7:0.000} ms : {b.Count,8:N0} ({b.SharePercent,5:0.0}%)");
        }

        // If the clipboard call throws, nothing is reported, and ProgressText keeps its earlier
        // message.
        try
        {
            Windows.ApplicationModel.DataTransfer.DataPackage dp = new();
            dp.SetText(txt.ToString());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            ProgressText.Text = "結果をクリップボードにコピーしました。";
        }
        catch { /* クリップボード操作は失敗しても致命的ではない */ }
    }
}
