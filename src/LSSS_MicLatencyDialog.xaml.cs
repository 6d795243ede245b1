/*
 * A dialog that measures microphone latency and lets the user accept the result, measure again or
 * cancel. When it opens, it turns on the input scope and starts a timer. Each tick of that timer
 * redraws the waveform and polls MicLatencyMeasurement. When a run finishes, the tick writes
 * MeasuredMs, the texts, the button states and the telemetry. The fields measuring,
 * anyMeasurementFinished and MeasuredMs are shared by the click handlers and the tick. Closing the
 * dialog by any path stops the timer and the measurement.
 */
using System;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    public sealed partial class LSSS_MicLatencyDialog : ContentDialog
    {
        /// <summary>
        /// Created in OnOpened and stopped and cleared in OnClosing, so each time the dialog opens
        /// it gets a new timer.
        /// </summary>
        Microsoft.UI.Xaml.DispatcherTimer? scopeTimer;
        /// <summary>
        /// True from a start until the tick that sees the run finished or aborted; OnTick reads the
        /// measurement state only while this is set.
        /// </summary>
        bool measuring;
        /// <summary>
        /// Set after the first run that completes; OnCancelClick uses it to decide whether a cancel
        /// goes to telemetry.
        /// </summary>
        bool anyMeasurementFinished;
        // 遅延の大きいブルートゥースのヘッドセットを使うときの機器名（計測結果の注釈に使う）
        readonly string? headsetStreamingDevice;

        /// <summary>計測結果 (ms)。キャンセル時は -1</summary>
        public int MeasuredMs { get; private set; } = -1;

        public LSSS_MicLatencyDialog()
        {
            InitializeComponent();
            // Closing fires for every button that closes the dialog, so the timer and measurement
            // are always torn down whichever way the user leaves.
            Closing += OnClosing;
            headsetStreamingDevice = ResolveHeadsetStreamingDevice();
            if (headsetStreamingDevice != null)
                StatusText.Text = MicLatencyPolicy.HeadsetStreamingNotice(headsetStreamingDevice);
        }

        /// <summary>
        /// 現在のオーディオ設定の機器が遅延の大きいブルートゥースのヘッドセットなら
        /// 機器名、そうでなければ null（WASAPI はモニター用の入出力デバイス、
        /// それ以外は ASIO デバイスを見る）。
        /// </summary>
        static string? ResolveHeadsetStreamingDevice()
        {
            try
            {
                var setting = AppSetting.Instance;
                // Ordinal comparison means only the exact string "WASAPI" selects the monitor
                // capture and render devices; any other backend value falls through to the ASIO
                // device name.
                if (string.Equals(setting.ResolvedMonitorBackend, "WASAPI", StringComparison.Ordinal))
                {
                    var w = setting.monitorAudioSetting.wasapi;
                    return MicLatencyPolicy.HeadsetStreamingDeviceName(w.captureDeviceName, w.renderDeviceName);
                }
                return MicLatencyPolicy.HeadsetStreamingDeviceName(setting.asioSetting.asioDeviceName, null);
            }
            catch (Exception ex)
            {
                // On any exception the check yields null, so the dialog goes on as if no headset
                // was in use.
                AppLog.Warn("MicLatency", "headset streaming device check failed", ex);
                return null;
            }
        }

        void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            MicLatencyMeasurement.EnableScope();
            // スコープ（マイク入力波形）の描画ループ
            scopeTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            scopeTimer.Tick += OnTick;
            scopeTimer.Start();
        }

        void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            scopeTimer?.Stop();
            scopeTimer = null;
            MicLatencyMeasurement.Stop();
            MicLatencyMeasurement.DisableScope();
        }

        void OnMeasureClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // All buttons stay disabled until OnTick sees the run end and turns them back on, so
            // accept or retry cannot be pressed mid-run.
            MeasureButton.IsEnabled = false;
            IsPrimaryButtonEnabled = false;
            IsSecondaryButtonEnabled = false;
            ResultText.Text = "計測中…";
            StatusText.Text = headsetStreamingDevice != null
                ? MicLatencyPolicy.HeadsetStreamingNotice(headsetStreamingDevice)
                : "";
            DetailText.Text = "";
            PulseMarker.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DetectMarker.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            measuring = true;
            // Cleared so a result from an earlier run cannot be accepted while this run is in
            // progress.
            MeasuredMs = -1;
            MicLatencyMeasurement.Start();
        }

        void OnTick(object sender, object e)
        {
            DrawScope();
            // The scope keeps drawing after a run ends; only the polling of the result is gated by
            // the flag.
            if (!measuring) return;
            if (MicLatencyMeasurement.IsFinished)
            {
                measuring = false;
                DetailText.Text = MicLatencyMeasurement.DescribeResult();
                if (MicLatencyMeasurement.Detected)
                {
                    // A detected measurement can still map to a negative value here, and that case
                    // is reported below as a failure.
                    MeasuredMs = MicLatencyPolicy.MeasurementResult(MicLatencyMeasurement.MeasuredMs);
                    if (MeasuredMs >= 0)
                    {
                        ResultText.Text = $"{MeasuredMs} ms";
                        StatusText.Text = MicLatencyPolicy.NeedsWarning(MeasuredMs)
                            ? "100ms以上です。ボイスチェンジャーなど遅延の大きい機材を使っていなければ、計測ミスの可能性があります。"
                            : "";
                    }
                    else
                    {
                        ResultText.Text = "計測失敗";
                        StatusText.Text = "500ms以下のマイク遅延を計測できませんでした。音量やマイクの位置、オーディオ設定を見直して再計測してください。";
                    }
                }
                else
                {
                    MeasuredMs = -1;
                    ResultText.Text = "計測失敗";
                    StatusText.Text = headsetStreamingDevice == null
                        ? (MicLatencyMeasurement.LastSummary.Detected == 0
                            ? "マイクがパルスを検出できませんでした。スピーカー/ヘッドホン本体やオーディオI/Fの音量、マイクの位置を見直して再計測してください。"
                            : "計測値が揃いませんでした。周囲の音を減らし、マイクとスピーカーの位置を固定して再計測してください。")
                        : MicLatencyPolicy.HeadsetStreamingFailureAdvice(headsetStreamingDevice);
                }
                MeasureButton.IsEnabled = true;
                // Accept is enabled only for a non-negative result.
                IsPrimaryButtonEnabled = MeasuredMs >= 0;
                // 完了後は再計測（SecondaryButton）を押せるようにする
                IsSecondaryButtonEnabled = true;
                // Stopped only after the result, summary and failure reason have been read for
                // display; TrackFinished reads them afterwards.
                MicLatencyMeasurement.Stop();
                anyMeasurementFinished = true;
                TrackFinished(MeasuredMs);
            }
            else if (MicLatencyMeasurement.IsActive)
            {
                int pulses = MicLatencyMeasurement.StagePulsesAttempted;
                int stage = MicLatencyMeasurement.StageIndex;
                // Before the first pulse, the text shows the ambient check. In stage 0 it shows
                // the pulse count out of 5. Later stages show a 1-based stage number and keep the
                // count at least 1; for example, stage index 2 with 0 pulses reads "段階 3/N (1/5
                // 回目)".
                if (MicLatencyMeasurement.PulsesAttempted <= 0)
                    // パルスの発射前は周囲の音を確認している
                    ResultText.Text = "計測中… (周囲の音を確認しています)";
                else if (stage <= 0)
                    ResultText.Text = $"計測中… ({pulses}/5 回目)";
                else
                {
                    ResultText.Text = $"計測中… 段階 {stage + 1}/{MicLatencyPolicy.Stages.Length} ({Math.Max(pulses, 1)}/5 回目)";
                    StatusText.Text = "マイクが音を拾えなかったため、聞き取りやすい音「" + MicLatencyPolicy.Stages[stage].Name + "」に切り替えて測っています。音は少しずつ大きくなります。ヘッドホンを耳に付けている場合は外すか、キャンセルしてください。";
                }
            }
            else
            {
                // 計測スレッドの起動失敗などで計測が始まらなかった場合。放置するとボタンが
                // 押せないまま固まる
                measuring = false;
                ResultText.Text = "計測失敗";
                StatusText.Text = "計測が中断されました。もう一度計測してください。";
                MeasureButton.IsEnabled = true;
                // 結果がないため採用は不可。再計測（SecondaryButton）のみ許す
                IsPrimaryButtonEnabled = false;
                IsSecondaryButtonEnabled = true;
            }
        }

        void ScopeCanvas_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => DrawScope();

        void DrawScope()
        {
            double w = ScopeCanvas.ActualWidth, h = ScopeCanvas.ActualHeight;
            // Skips drawing until the canvas has a real layout size.
            if (w <= 0 || h <= 0) return;
            var (wave, pulseIdx, detectIdx) = MicLatencyMeasurement.GetScopeSnapshot();
            int n = wave.Length;
            // Fewer than two samples would make the divisor n - 1 zero.
            if (n < 2) return;
            ScopeMidLine.X1 = 0; ScopeMidLine.X2 = w; ScopeMidLine.Y1 = h / 2; ScopeMidLine.Y2 = h / 2;
            // Traces the top edge from left to right and then the mirrored bottom edge from right
            // to left, so the polygon is a closed envelope symmetric about the mid line.
            var pts = new Microsoft.UI.Xaml.Media.PointCollection();
            for (int i = 0; i < n; i++)
            {
                // Spreads the samples over the full width; with n = 3 and w = 100, x is 0, 50 and
                // 100.
                double x = (double)i / (n - 1) * w;
                // Scales to full scale and caps at 1, so a sample of 32767 or more reaches the top
                // edge at y = 0, or the bottom edge at y = h.
                double v = Math.Min(1.0, wave[i] / 32767.0);
                double y = h / 2 - v * (h / 2);
                pts.Add(new Windows.Foundation.Point(x, y));
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double x = (double)i / (n - 1) * w;
                double v = Math.Min(1.0, wave[i] / 32767.0);
                double y = h / 2 + v * (h / 2);
                pts.Add(new Windows.Foundation.Point(x, y));
            }
            ScopePolygon.Points = pts;
            UpdateMarker(PulseMarker, pulseIdx, n, w, h);
            UpdateMarker(DetectMarker, detectIdx, n, w, h);
        }

        static void UpdateMarker(Microsoft.UI.Xaml.Shapes.Line line, int displayIdx, int n, double w, double h)
        {
            // A negative index means there is no position to show, so the marker is hidden.
            if (displayIdx < 0) { line.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; return; }
            // Uses the same index-to-x mapping as the waveform, so a marker lines up with its
            // sample.
            double x = (double)displayIdx / (n - 1) * w;
            line.X1 = x; line.X2 = x; line.Y1 = 0; line.Y2 = h;
            line.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        // 「採用」はそのまま閉じる（結果は MeasuredMs で呼び出し元へ渡す）
        void OnOkClick(ContentDialog sender, ContentDialogButtonClickEventArgs args) { }

        // 「再計測」はダイアログを閉じず、そのまま計測を開始する
        void OnRetryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling the button click keeps the dialog open so the new run can be shown in
            // place.
            args.Cancel = true;
            OnMeasureClick(sender, new Microsoft.UI.Xaml.RoutedEventArgs());
        }

        void OnCancelClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // A cancel goes to telemetry only while a run is active or when no run has completed
            // yet; leaving after a finished run is not recorded as a cancel.
            if (measuring || !anyMeasurementFinished)
            {
                // パルス発射後の計測中にキャンセルされた場合は段階・試行回数を添える
                bool detail = measuring && MicLatencyMeasurement.PulsesAttempted > 0;
                Telemetry.TrackMicLatency("cancel", null, null,
                    detail ? MicLatencyMeasurement.StageIndex + 1 : double.NaN,
                    detail ? MicLatencyMeasurement.PulsesAttempted : double.NaN,
                    double.NaN, double.NaN,
                    double.NaN, double.NaN,
                    double.NaN, double.NaN);
            }
            // Set to -1 so the caller sees a cancel even if an earlier run produced a result.
            MeasuredMs = -1;
        }

        /// <summary>計測完了をテレメトリへ記録する。結果・方式・失敗理由・段階・試行回数・ばらつき・検出数・ノイズ床を添える</summary>
        static void TrackFinished(int measuredMs)
        {
            var s = MicLatencyMeasurement.LastSummary;
            bool ok = measuredMs >= 0;
            int noise = MicLatencyMeasurement.NoiseLevel;
            int bandNoise = MicLatencyMeasurement.BandNoiseLevel;
            // Unavailable values are sent as NaN. The spread is converted from ms to rounded µs,
            // for example 1.2345 ms becomes 1235. When the run failed and there is no failure
            // reason, "over_max" is sent.
            Telemetry.TrackMicLatency(
                ok ? "ok" : "fail",
                // 検出があれば結果の方式を添える
                s.Detected > 0 ? MicLatencyPolicy.MethodId(MicLatencyMeasurement.ResultMethod) : null,
                // 失敗理由（不明なら over_max）
                ok ? null : MicLatencyMeasurement.FailReason ?? "over_max",
                MicLatencyMeasurement.StageIndex + 1,
                MicLatencyMeasurement.PulsesAttempted,
                ok ? measuredMs : double.NaN,
                // 片道値のばらつき（マイクロ秒・整数化）
                s.Accepted > 0 && double.IsFinite(s.SpreadMs)
                    ? Math.Round(s.SpreadMs * 1000.0) : double.NaN,
                s.Detected,
                s.Accepted,
                // ノイズ床（負の値は未計測のため NaN）
                noise >= 0 ? noise : double.NaN,
                bandNoise >= 0 ? bandNoise : double.NaN);
        }
    }
}
