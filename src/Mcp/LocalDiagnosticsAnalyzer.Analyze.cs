/*
 * Turns a diagnostics snapshot into a list of findings, each with a severity, code, title, detail
 * and suggestion, and an overall status. Analyze creates the result, runs a fixed sequence of rule
 * groups that each append findings, adds an info entry when nothing was found, then lets Finish
 * derive Status and Summary from the most severe finding. Shared helpers build findings, downgrade
 * cumulative-counter warnings after a quiet period, look up mixer streams by name, and keep only
 * events after the reset baseline. Other helpers format delay-step, low-water and render-burst
 * events as single log lines. Several finders explain a symptom by comparing two measured values,
 * such as missing peer audio against packet skips, or broadcast gaps against ASIO callback
 * intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PribeZa.Mcp
{
    /// <summary>
    /// 自己診断。ローカルで取れる情報から「何が起きているか・対処法」を判定する。
    ///
    /// 指摘はすべて snapshot の計測値に根拠を持たせ、計測できない項目は「未計測」と明示するだけにしている。
    /// </summary>
    public static partial class LocalDiagnosticsAnalyzer
    {
        /// <summary>
        /// arrivals must be non-empty. Its first entry is taken as the worst, and that entry alone
        /// decides the title, the missing/surplus wording and the suggestion. A negative Ppm means
        /// less audio arrived than the broadcast side read.
        /// </summary>
        private static LinkDiagnosisFinding PeerArrivalFinding(
            DiagnosticsSnapshot snapshot,
            List<(StreamDiagnostics Stream, double Ppm)> arrivals,
            StreamDiagnostics reference)
        {
            var worst = arrivals[0];
            bool missing = worst.Ppm < 0;
            // 1% equals 10,000 ppm, so -25,000 ppm gives 2.5%.
            double worstPercent = Math.Abs(worst.Ppm) / 10_000.0;
            // With three arrivals, the title names the first peer and appends a count of 2.
            string others = arrivals.Count > 1 ? $" ほか {arrivals.Count - 1} 人" : "";
            string title = missing
                ? $"相手「{worst.Stream.Name}」{others}から届く音声が欠けています (直近 60 秒で約 {worstPercent:F1}%)"
                : $"相手「{worst.Stream.Name}」{others}から届く音声が多すぎます (直近 60 秒で約 {worstPercent:F1}%)";
            // Falls back to 48 kHz when the rate is not positive, so the skip-time division below
            // never divides by zero.
            int sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48_000;
            var detail = new StringBuilder();
            // Set only inside the loop, only for the worst stream and only when it is missing
            // audio. It selects between the last two suggestions.
            bool worstExplainedBySkips = false;

            foreach (var (stream, ppm) in arrivals)
            {
                double percent = Math.Abs(ppm) / 10_000.0;
                // ppm is measured over a 60 s window: 25,000 ppm is 0.025 × 60 = 1.5 s of audio.
                double seconds = Math.Abs(ppm) / 1_000_000.0 * 60;
                if (detail.Length > 0) detail.Append('\n');
                // The +#,0;-#,0 format always shows the sign, so missing and surplus read as
                // -25,000 and +25,000.
                detail.Append($"「{stream.Name}」: 直近 60 秒の平均で、届く音声が配信の読み出しより {percent:F1}% {(ppm < 0 ? "少ない" : "多い")} ({ppm:+#,0;-#,0}ppm、約 {seconds:F1} 秒分)。");
                if (ppm < 0)
                {
                    // Skip count × average samples per packet ÷ sample rate. For example, 100
                    // skips with 48,000,000 samples over 100,000 packets is 480 samples each,
                    // giving 48,000 / 48,000 = 1.0 s. The result stays 0 when there are no packets
                    // or no skips.
                    double skippedSeconds = stream.ObservedPacketsReceived > 0 && stream.SeqSkipCount > 0
                        ? stream.SeqSkipCount * ((double)stream.TotalEnqueuedSamples / stream.ObservedPacketsReceived) / sampleRate
                        : 0;
                    // Skips explain the loss when they cover at least 80% of it. In the example,
                    // 1.0 s against 1.5 s missing needs 1.2 s, so it is not explained.
                    bool explained = skippedSeconds >= seconds * 0.8;
                    // ReferenceEquals matches the exact object, so another stream with equal
                    // values cannot set the worst-stream flag.
                    if (ReferenceEquals(stream, worst.Stream)) worstExplainedBySkips = explained;
                    detail.Append(stream.SeqSkipCount > 0
                        ? $"受信の欠番は累積 {stream.SeqSkipCount:N0} パケット (約 {skippedSeconds:F1} 秒分) で、" + (explained ? "欠けた量を説明できます。" : "欠けた量の一部しか説明できません。")
                        : "受信の欠番はありません (パケットは落ちていません)。");
                }
                // Looks up the same peer in the "playback" mixer and adds its drift only when that
                // drift was measured.
                var monitorStream = FindStream(snapshot, "playback", stream.Name);
                if (monitorStream != null && DriftMeasured(monitorStream))
                {
                    detail.Append($"モニター側の同じ相手の列は {monitorStream.DriftPpm60s:+#,0;-#,0}ppm です。");
                }
            }

            // The reference stream's drift picks the wording: above WasapiDeviceDriftWarnPpm, part
            // of the drift is attributed to the broadcast device; otherwise the device is cleared.
            double referencePpm = reference.DriftPpm60s;
            detail.Append(Math.Abs(referencePpm) > WasapiDeviceDriftWarnPpm
                ? $"\n配信デバイス自体も {StreamLabel(reference.Name)} の列で {referencePpm:+#,0;-#,0}ppm ずれています。" + "その分は差し引いた値で、デバイスのずれは別の項目に出します。"
                : $"\n同じ配信ミキサーの{StreamLabel(reference.Name)} は {referencePpm:+#,0;-#,0}ppm で、" + "配信デバイスは実時間どおりに読んでいます (デバイスのずれではありません)。");

            string suggestion;
            // Three outcomes: surplus audio, missing audio covered by skips (a network loss), and
            // missing audio that skips cannot cover (the sender stopped).
            if (!missing)
            {
                suggestion = "相手の機器 (特に仮想ドライバ) が実時間より速く音を出している可能性があります。溜まりすぎたぶんは捨てるので音が欠けます。相手に自己診断を取ってもらい、出力デバイスとサンプルレートを確認してください。";
            }
            else if (worstExplainedBySkips)
            {
                suggestion = "回線の途中で相手の音声が落ちています (相手の上り・自分の下り・Wi-Fi など)。欠けたぶんは配信・録音では音切れ、モニターでは補間の雑音になります。配信デバイスの変更やアプリバッファの増量では直りません。相手にも同じ時間帯の自己診断を取ってもらい、相手の送信失敗が 0 なら回線 (アプリの外) の問題です。有線か Wi-Fi か、同じ回線で大きな通信をしていないかを確認してください。";
            }
            else
            {
                suggestion = "パケットの欠番だけでは欠けた量を説明できません。相手の送出が止まっていた (相手の PC の停止・デバイスの切り替え・入り直し) 可能性があります。相手にも同じ時間帯の自己診断を取ってもらい、送信側の記録を確認してください。配信デバイスの変更では直りません。";
            }

            // This finding is always a warning, whichever of the three cases applies.
            return Finding(WarningSeverity, "local-peer-arrival-drift", title, detail.ToString(), suggestion);
        }

        /// <summary>
        /// Uses AudioMixer.SampleRate, not the snapshot's rate, with the same 48 kHz fallback.
        /// "recover" events show queue/target and a duration only when DurationMs is non-negative;
        /// every other kind shows the size of the step.
        /// </summary>
        internal static string FormatDelayStepEvent(DelayStepEventDiagnostics e)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(e.UnixMs).ToLocalTime();
            double sampleRate = AudioMixer.SampleRate <= 0 ? 48_000 : AudioMixer.SampleRate;
            if (e.Kind == "recover")
            {
                string duration = e.DurationMs >= 0 ? $" (所要 {e.DurationMs:F0}ms)" : "";
                return $"{at:HH:mm:ss.fff} {e.Stream} 貯め直し完了 queue={e.QueueSamples}/T={e.TargetSamples}spl{duration}";
            }
            // 480 samples at 48,000 Hz gives 480 × 1000 / 48,000 = 10.0 ms.
            double deltaMs = e.DeltaSamples * 1000.0 / sampleRate;
            // Any kind other than "drop" is labelled as the start of re-buffering.
            string kind = e.Kind == "drop" ? "即時drop(遅延減)" : "貯め直し開始(遅延増)";
            return $"{at:HH:mm:ss.fff} {e.Stream} {kind} Δ{e.DeltaSamples}spl({deltaMs:F1}ms) queue={e.QueueSamples}/T={e.TargetSamples}spl";
        }

        // ローカルで供給する列が、読み出しは続いているのに enqueue が少ないときのトリップ (停止明けの再開)。
        private static bool IsIdleLocalStreamTrip(WasapiLowWaterEventDiagnostics e)
        {
            // A null stream name is looked up as "". The trip counts as idle only when the stream
            // is locally fed, reads happened in the last 5 s, and enqueued samples stayed below
            // LowWaterIdleEnqueueSamples.
            if (!LocallyFedStreams.Contains(e.Stream ?? "")) return false;
            if (e.ReadLast5SecSamples <= 0) return false;
            return e.EnqLast5SecSamples < LowWaterIdleEnqueueSamples;
        }

        /// <summary>
        /// Three shapes: "recover" (with the gap when known), "clear" (the queue was emptied on
        /// purpose), and any other kind, which is treated as an underrun and carries cause, rates
        /// and trace.
        /// </summary>
        internal static string FormatLowWaterEvent(WasapiLowWaterEventDiagnostics e)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(e.UnixMs).ToLocalTime();
            if (e.Kind == "recover")
            {
                string gap = e.GapMs >= 0 ? $" (音切れ {e.GapMs:F0}ms)" : "";
                return $"{at:HH:mm:ss.fff} {e.Stream} 回復 queue={e.QueueSamples}/{e.ThresholdSamples}spl{gap}";
            }
            if (e.Kind == "clear")
            {
                return $"{at:HH:mm:ss.fff} {e.Stream} クリア queue={e.QueueSamples}spl 消去 (ミュート/停止操作)";
            }
            // An idle local trip takes precedence, so a restart after a stop is not reported as an
            // enqueue stall even when GapMs is set.
            string cause = IsIdleLocalStreamTrip(e)
                ? " (停止明けの再開 / feed 停止ではない)"
                : e.GapMs >= 0 ? $" (enqueue 停止 {e.GapMs:F0}ms)" : "";
            // The 5-second read/enqueue counts are printed only when reads occurred.
            string rates = e.ReadLast5SecSamples > 0 ? $" read5s={e.ReadLast5SecSamples} enq5s={e.EnqLast5SecSamples}" : "";
            string trace = "";
            // The trace is exactly 10 values, read as 5 min/max pairs. Any other length is left
            // out rather than guessed.
            if (e.QueueTraceMinMax != null && e.QueueTraceMinMax.Length == 10)
            {
                var pairs = new string[5];
                for (int i = 0; i < 5; i++)
                {
                    // Values 3 and 9 at positions 0 and 1 print as "3-9".
                    pairs[i] = $"{e.QueueTraceMinMax[i * 2]}-{e.QueueTraceMinMax[i * 2 + 1]}";
                }
                trace = " qtrace=" + string.Join(",", pairs);
            }
            return $"{at:HH:mm:ss.fff} {e.Stream} 音切れ queue={e.QueueSamples}/{e.ThresholdSamples}spl req={e.RequestSamples}{cause}{rates}{trace}";
        }

        /// <summary>
        /// One line with the peak samples consumed per 100 ms, the largest request, and the burst
        /// duration.
        /// </summary>
        internal static string FormatRenderBurstEvent(WasapiRenderBurstEventDiagnostics e)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(e.UnixMs).ToLocalTime();
            return $"{at:HH:mm:ss.fff} 消費バースト peak={e.PeakConsumed100msSamples}spl/100ms req最大={e.PeakRequestSamples} 継続={e.DurationMs:F0}ms";
        }

        /// <summary>
        /// Explains broadcast mixer input gaps by checking whether the longest gap matches the
        /// longest ASIO callback interval. underruns, overruns and delivered arrive already
        /// computed; quietMs drives the downgrade in CumulativeWarning.
        /// </summary>
        private static LinkDiagnosisFinding BroadcastSourceFinding(
            AudioDiagnostics audio,
            NativeAudioCoreDiagnostics nac,
            long underruns,
            long overruns,
            long delivered,
            long? quietMs)
        {
            // The native gap is stored in microseconds: 40,000 µs is 40 ms.
            double maxGapMs = audio.NativeBroadcastMaxMixerGapUs / 1000.0;
            // 256 samples at 48,000 Hz is about 5.33 ms. It stays 0 when either value is unknown.
            double bufferMs = audio.SampleRate > 0 && audio.ObservedAsioBufferSamples > 0
                ? audio.ObservedAsioBufferSamples * 1000.0 / audio.SampleRate
                : 0;
            // A 256-sample buffer gives a tolerance of 10.67 ms; a 64-sample buffer (2.67 ms,
            // doubled to 5.33 ms) also stays above the 5 ms floor.
            double tolerance = Math.Max(5.0, 2.0 * bufferMs);
            // Both flags need underruns. With a 40 ms gap, a 35 ms interval and a 10.67 ms
            // tolerance, the gap matches the ASIO stall. A 60 ms gap exceeds 35 + 10.67 instead,
            // so the stall happened outside ASIO.
            bool matchesAsioGap = underruns > 0 && maxGapMs > 0 && nac.IntervalMaxMs > 0 && Math.Abs(maxGapMs - nac.IntervalMaxMs) <= tolerance;
            bool longerThanAsioGap = underruns > 0 && nac.IntervalMaxMs > 0 && maxGapMs > nac.IntervalMaxMs + tolerance;
            string driver = string.IsNullOrWhiteSpace(audio.MonitorOpenedDevice)
                ? "ASIO ドライバ"
                : "ASIO ドライバ (" + audio.MonitorOpenedDevice + ") ";

            var detail = new StringBuilder();
            if (underruns > 0)
            {
                // The start threshold is converted to ms only when both the frames and the rate
                // are positive; otherwise it is omitted.
                string threshold = audio.NativeWasapiStartThresholdFrames > 0 && audio.SampleRate > 0
                    ? $" (約 {audio.NativeWasapiStartThresholdFrames * 1000.0 / audio.SampleRate:F0}ms) "
                    : "";
                detail.Append($"配信ミキサーへ届く音 (自分のマイク・BGM と効果音・メンバーの声) の途切れ {underruns:N0}回")
                    .Append($" (配信の出力が空になりうる長さ{threshold}を超えて届かなかった)。")
                    .Append("この 3 つは ASIO の処理が 1 本にまとめて渡すので、止まるときはいっしょに止まります")
                    .Append(" (どれか 1 つだけの不足ではありません)。");
            }
            if (overruns > 0)
            {
                detail.Append($"配信ミキサーが受け取りきれずに捨てた音 {overruns:N0} frames。");
            }
            // The longest gap is always printed. Each branch below finishes the sentence, so
            // exactly one of the four endings is appended.
            detail.Append($" 最長の停止（配信開始直後 10 秒を除く・リセット対象外） {maxGapMs:F2}ms");
            if (matchesAsioGap)
            {
                detail.Append($" は ASIO の呼び出し間隔の最大 {nac.IntervalMaxMs:F2}ms と一致し、{driver}が音を渡さなかった間です。")
                    .Append("このとき自分のモニターとメンバーへの送信も同じ長さ止まっています。");
            }
            else if (longerThanAsioGap)
            {
                detail.Append($"。ASIO の呼び出し間隔の最大は {nac.IntervalMaxMs:F2}ms で、そこまでは止まっていません")
                    .Append(" (配信ミキサーのスレッドの停止か、ASIO を開き直す前の停止)。");
            }
            else if (nac.IntervalMaxMs > 0)
            {
                detail.Append($" (ASIO の呼び出し間隔の最大 {nac.IntervalMaxMs:F2}ms)。");
            }
            else
            {
                detail.Append("。");
            }
            detail.Append($" 届いた音 {delivered:N0} frames。");

            // A match blames the driver. Underruns without a match blame the driver or the mixer
            // thread. Overruns alone point to the mixer thread.
            string suggestion = matchesAsioGap
                ? "ドライバ側の一時停止です。1 回だけで続いていなければ対処は要りません。繰り返すときは USB の接続・省電力の設定・同じ機器を使うほかのアプリを確認してください。ASIO のバッファを大きく (例: 256) すると落ち着くことがあります。"
                : underruns > 0
                    ? "ASIO ドライバの停止か、配信ミキサーのスレッドの停止 (CPU の取り合いなど) です。1 回だけで続いていなければ対処は要りません。"
                    : "配信ミキサーのスレッドが止まっていた可能性があります。CPU 負荷の高いほかのアプリを確認してください。";

            // The title depends on whether underruns occurred. Every suggestion gets the same
            // closing pointer to the output-ring record.
            return CumulativeWarning(quietMs, "local-native-broadcast-source",
                underruns > 0
                    ? "配信へ流す音 (マイク・BGM・メンバーの声) が途切れたことがあります"
                    : "配信ミキサーが音 (マイク・BGM・メンバーの声) を受け取りきれなかったことがあります",
                detail.ToString(),
                suggestion + " 配信・録音の音が実際に欠けたかは「出力リングが枯れた記録」の項目で分かります。");
        }

        /// <summary>
        /// Rule groups run in a fixed order, and findings keep that order. This matters for
        /// Summary, because ties in severity go to the earliest finding.
        /// </summary>
        public static LocalDiagnosisResult Analyze(
            DiagnosticsSnapshot snapshot,
            DiagnosticsHistoryResult history,
            VstDiagnosticsTestResult vstTest = null)
        {
            // CapturedAt is local time, while CapturedAtUnixMs comes from UTC.
            var result = new LocalDiagnosisResult
            {
                CapturedAt = DateTime.Now,
                CapturedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Snapshot = snapshot,
                History = history,
                VstTest = vstTest
            };

            AddRuntimeFindings(result, snapshot);
            AddUrlSchemeFindings(result, snapshot.Runtime);
            // The null-conditional passes null heap growth when the watchdog report is absent.
            AddHeapGrowthFindings(result, snapshot.StallWatchdog?.HeapGrowth);
            AddMonitorRecoveryFindings(result, snapshot.Audio);
            AddAudioFindings(result, snapshot);
            AddVoiceChangerFindings(result, snapshot);
            AddVstBridgeFindings(result, snapshot);
            AddVstTestFindings(result, snapshot, vstTest);
            AddNetworkCounterFindings(result, snapshot.Network);
            LanConnectionDiagnostics.AddFindings(result, snapshot);
            // Connection rules get the "local" scope and a label for this PC, and each result is
            // converted into a regular finding.
            foreach (var cg in ConnectionFindingRules.For(snapshot.Network, "local", "この PC"))
            {
                result.Findings.Add(Finding(cg.Severity, cg.Code, cg.Title, cg.Detail, cg.Suggestion));
            }
            AddUpstreamFindings(result, snapshot.Room);
            AddSampleRateMismatchFindings(result, snapshot);
            AddRecordingStorageFindings(result, snapshot.Recording);

            // The "no fault" entry is added only when every rule above found nothing. It uses
            // InfoSeverity, so the status stays "ok".
            if (result.Findings.Count == 0)
            {
                result.Findings.Add(Finding(InfoSeverity, "no-obvious-local-fault", "明確なローカル異常は見つかりません",
                    "ローカル snapshot で ASIO/VST、送信状態、主要カウンタに大きな異常は見つかりませんでした。",
                    "一瞬だけの途切れを追う場合は直近の変化を確認してください。"));
            }

            // Status and Summary are set only here, after every finding has been added.
            return Finish(result);
        }

        /// <summary>
        /// Runs the audio rule groups in order. It first derives the input mode and the monitor
        /// backend that several groups share.
        /// </summary>
        private static void AddAudioFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
        {
            var audio = snapshot.Audio;
            var stall = snapshot.StallWatchdog;
            bool inputIsVst = string.Equals(audio.InputMode, "VST", StringComparison.OrdinalIgnoreCase);
            // When MonitorBackendKind is empty, ASIO is inferred from UseAsio, unless the input is
            // VST. Otherwise the kind is compared with "Asio", ignoring case.
            bool monitorIsAsio = string.IsNullOrEmpty(audio.MonitorBackendKind)
                ? (audio.UseAsio && !inputIsVst)
                : string.Equals(audio.MonitorBackendKind, "Asio", StringComparison.OrdinalIgnoreCase);

            AddDeviceStateFindings(result, audio, stall, monitorIsAsio);
            AddBroadcastOutputFindings(result, snapshot, audio);
            var nac = snapshot.NativeAudioCore;
            AddNativeCoreStateFindings(result, audio, nac, inputIsVst, monitorIsAsio);
            AddNativeCoreActiveFindings(result, snapshot, audio, nac);
            AddNativeStartFailureFindings(result, snapshot, nac);
            AddNativeRecvFindings(result, nac);
            AddPeerFindings(result, snapshot, audio, nac);
            AddRouteFindings(result, snapshot);
            AddSendFindings(result, snapshot, audio, nac, inputIsVst);
            AddAsioCallbackFindings(result, snapshot, audio, stall, inputIsVst);
            AddLowWaterAndDelayStepFindings(result, snapshot, audio);
            AddWasapiDriftFindings(result, snapshot);
            AddAppAudioFindings(result, audio);
        }

        /// <summary>
        /// A missing age is never recent, and an age equal to the threshold counts as recent.
        /// </summary>
        private static bool IsRecent(long? ageMs, long thresholdMs)
        {
            return ageMs.HasValue && ageMs.Value <= thresholdMs;
        }

        /// <summary>
        /// Returns 0 when either value is missing or the counter went down. For example, before 10
        /// and after 4 gives 0, not a wrapped ulong.
        /// </summary>
        private static ulong Delta(ulong? before, ulong? after)
        {
            if (before == null || after == null || after < before) return 0;
            return after.Value - before.Value;
        }

        /// <summary>
        /// Any "error" makes the status error, any warning makes it warning, and info findings
        /// alone leave it "ok".
        /// </summary>
        private static LocalDiagnosisResult Finish(LocalDiagnosisResult result)
        {
            if (result.Findings.Any(f => f.Severity == "error")) result.Status = "error";
            else if (result.Findings.Any(f => f.Severity == WarningSeverity)) result.Status = WarningSeverity;
            else result.Status = "ok";
            // OrderByDescending is stable, so among equal severities the first-added finding
            // supplies the title. An empty list gives "".
            result.Summary = result.Findings.OrderByDescending(f => SeverityRank(f.Severity)).FirstOrDefault()?.Title
                             ?? "";
            return result;
        }

        // プロセスの起動時刻から StartupGraceSec 秒後の unix msec を返す。起動時刻が無ければ null。
        private static long? StartupGraceUntilUnixMs(DiagnosticsSnapshot snapshot)
        {
            var started = snapshot.Runtime.ProcessStartedAt;
            if (!started.HasValue) return null;
            // This adds StartupGraceSec (in ms) to the process start time. For example, a start at
            // 1,000,000 ms with a 30,000 ms window gives 1,030,000.
            return new DateTimeOffset(started.Value).ToUnixTimeMilliseconds() + StartupGraceSec * 1000L;
        }

        /// <summary>
        /// Unknown severity strings rank 0, below info.
        /// </summary>
        private static int SeverityRank(string severity)
        {
            switch (severity)
            {
                case "error": return 3;
                case WarningSeverity: return 2;
                case InfoSeverity: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Both names are compared ignoring case, and the first match wins. Returns null when
        /// either the mixer or the stream is absent.
        /// </summary>
        private static StreamDiagnostics FindStream(DiagnosticsSnapshot snapshot, string mixerName, string streamName)
        {
            var mixer = snapshot.Mixers.FirstOrDefault(m => string.Equals(m.Name, mixerName, StringComparison.OrdinalIgnoreCase));
            if (mixer == null) return null;
            return mixer.Streams.FirstOrDefault(s => string.Equals(s.Name, streamName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counters are reported relative to DiagnosticsResetBaseline for the given code.
        /// </summary>
        private static long Since(string code, long value) => DiagnosticsResetBaseline.Delta(code, value);
        /// <summary>
        /// Clamps to long.MaxValue before the cast, so a very large ulong cannot turn negative.
        /// </summary>
        private static long Since(string code, ulong value) => Since(code, (long)Math.Min(value, (ulong)long.MaxValue));

        // 累積カウンタの警告。最後の増加から QuietDowngradeAfterMs 以上経っていれば情報に降格する。
        private static LinkDiagnosisFinding CumulativeWarning(long? quietMs, string code, string title, string detail, string suggestion)
        {
            // An unknown quiet time keeps the warning. Minutes are integer-divided: 900,000 ms
            // shows as 15.
            if (!quietMs.HasValue || quietMs.Value < QuietDowngradeAfterMs)
            {
                return Finding(WarningSeverity, code, title, detail, suggestion);
            }
            return Finding(InfoSeverity, code,
                $"{title} (最後は {quietMs.Value / 60_000:N0} 分前。直近は落ち着いています)", detail,
                $"{QuietDowngradeAfterMs / 60_000} 分以上増えていないため警告から外しています (また増えると警告に戻ります)。 " + suggestion);
        }

        private static string MonitorRole(AudioDiagnostics a)
        {
            return string.IsNullOrWhiteSpace(a.MonitorRoleBackend) ? "モニター" : "モニター (" + a.MonitorRoleBackend + ")";
        }

        private static string BroadcastRole(AudioDiagnostics a)
        {
            return string.IsNullOrWhiteSpace(a.BroadcastRoleBackend) ? "配信・録音" : "配信・録音 (" + a.BroadcastRoleBackend + ")";
        }

        // 1 分未満は秒、それ以上は分・秒で出す。
        private static string FormatDuration(double seconds)
        {
            // Below 60 s only seconds are shown. 125 s gives "2 分 5 秒", and 120 s gives "2 分" with
            // no seconds part.
            if (seconds < 60) return $"{seconds:F0} 秒";
            var total = (long)Math.Round(seconds);
            return total % 60 == 0 ? $"{total / 60} 分" : $"{total / 60} 分 {total % 60} 秒";
        }

        // リセット以降のイベントだけを返す。基準点が無いときはすべて返す。
        private static List<T> AfterReset<T>(IEnumerable<T> events, Func<T, long> unixMs)
        {
            // A baseline of zero or less means no reset. Otherwise events stamped at or after the
            // reset are kept.
            var from = DiagnosticsResetBaseline.ResetAtUnixMs;
            return from <= 0 ? events.ToList() : events.Where(e => unixMs(e) >= from).ToList();
        }

        private static LinkDiagnosisFinding Finding(string severity, string code, string title, string detail, string suggestion)
        {
            return new LinkDiagnosisFinding
            {
                Severity = severity,
                Code = code,
                Title = title,
                Detail = detail,
                SuggestedAction = suggestion
            };
        }

        /// <summary>
        /// Five independent checks, any number of which can fire together. A stopped ASIO while the
        /// monitor is ASIO is the only error here.
        /// </summary>
        private static void AddDeviceStateFindings(LocalDiagnosisResult result, AudioDiagnostics audio, StallWatchdogReport watchdog, bool monitorIsAsio)
        {
            if (!watchdog.Running)
            {
                result.Findings.Add(Finding(WarningSeverity, "local-stall-watchdog-stopped", "GC・ストール監視が停止しています",
                    "ASIO の処理超過・到着間隔超過は確認できますが、GC停止やプロセス全体ストールとの時刻相関は未計測です。ゼロ表示は『発生なし』を意味しません。",
                    "アプリを再起動して監視を復旧し、音切れを感じた直後にもう一度自己診断を実行してください。"));
            }
            if (monitorIsAsio && !audio.AsioRunning)
            {
                result.Findings.Add(Finding("error", "local-asio-stopped", "ASIO が止まっているようです",
                    "モニターが ASIO ですが、AsioRunning=false です。",
                    "ASIO デバイス選択と開始状態を確認してください。"));
            }
            if (!string.IsNullOrEmpty(audio.BroadcastLastWarning))
            {
                result.Findings.Add(Finding(WarningSeverity, "local-broadcast-device-fallback", "配信・録音が意図しないデバイスで動いています",
                    audio.BroadcastLastWarning + " (実際に開いたデバイス: " + (audio.BroadcastOpenedDevice ?? "不明") + ")",
                    "設定画面の「配信・録音出力」でデバイスを選び直してください。仮想オーディオデバイスの場合は、その製品のアプリを起動してからデバイスを選び直すと復帰することがあります。"));
            }
            // Recovery notices and the message about stopping recording to switch to the C# path
            // are not reported as a device fallback.
            if (!string.IsNullOrEmpty(audio.MonitorLastWarning)
                && !MonitorRecoveryPolicy.IsRecoveryNotice(audio.MonitorLastWarning)
                && audio.MonitorLastWarning != "互換経路 (C#) へ切り替えるために録音を止めました。")
            {
                result.Findings.Add(Finding(WarningSeverity, "local-monitor-device-fallback", "モニター音声が意図しないデバイスで動いています",
                    audio.MonitorLastWarning + " (実際に開いたデバイス 出力/入力: " + (audio.MonitorOpenedDevice ?? "不明") + ")",
                    "設定画面のモニター音声でデバイスを選び直してください。"));
            }
            // Muting is reported only as info, because the output keeps running with silence.
            if (audio.BroadcastRoleEnabled && audio.BroadcastMuted)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-broadcast-muted", "配信はミュート中です (OBS などへは無音が流れています)",
                    "ルーム画面の配信・録音カードのボタンでミュートしています。配信出力は動いたまま無音を渡しています。配信・録音から録る録音には音が入ります。",
                    "ルーム画面の配信・録音カードのボタン (O キー) を押すとミュートを解除できます。"));
            }
        }

        /// <summary>
        /// An active retry returns early, so "reopening" and "reopened" never both appear.
        /// </summary>
        private static void AddMonitorRecoveryFindings(LocalDiagnosisResult result, AudioDiagnostics audio)
        {
            if (audio == null) return;
            if (audio.MonitorRecoveryRetrying)
            {
                result.Findings.Add(Finding(WarningSeverity, "monitor-device-reopening", "モニター機器を開き直しています",
                    MonitorRecoveryPolicy.RetryingDetail(audio.MonitorRecoveryReason, audio.MonitorRecoveryRetries, audio.MonitorRecoveryNextRetryInMs, audio.MonitorRecoveryLastError),
                    "音声デバイスの抜けやケーブル、他のアプリがデバイスを排他で使っていないかを確認してください。戻れば自動で鳴り始めます。設定画面でモニターを開き直すこともできます。"));
                return;
            }
            if (audio.MonitorRecoveryCount > 0)
            {
                result.Findings.Add(Finding(InfoSeverity, "monitor-device-reopened", MonitorRecoveryPolicy.RecoveredTitle(audio.MonitorRecoveryCount),
                    "モニターの音声デバイスが使えなくなり、自動で開き直しました (直近: " + (audio.NativeWasapiLastRecovery ?? "-") + ")。",
                    "続けて起きる場合は、デバイスの接続 (USB ハブ・スリープ設定) や既定デバイスの切り替えを確認してください。"));
            }
        }

        /// <summary>
        /// Skips this PC and members with no status. A missing status age is passed as -1, and
        /// SampleRatePolicy alone decides what counts as a mismatch.
        /// </summary>
        private static void AddSampleRateMismatchFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
        {
            int localRate = snapshot.Audio.SampleRate;
            foreach (var member in snapshot.Members)
            {
                if (member.IsMe || member.AudioStatus == null) continue;
                int peerRate = member.AudioStatus.SampleRate;
                long ageMs = member.AudioStatusAgeMs ?? -1;
                if (!SampleRatePolicy.IsMismatch(localRate, peerRate, ageMs)) continue;
                result.Findings.Add(Finding(WarningSeverity, "local-sample-rate-mismatch",
                    member.Name + ": " + SampleRatePolicy.Warning(peerRate, localRate),
                    $"相手のサンプルレート={peerRate}Hz、自分={localRate}Hz です (相手の状態通知 {ageMs / 1000.0:F1} 秒前)。"
                        + "音声は受け手のサンプルレートで鳴らすため、相手の声が違う速さ・音程で聞こえ、受信バッファも溢れ続けます。この相手は SYNC で揃える対象から外しています。",
                    "どちらかが設定のサンプルレートを変えて、同じ値 (ふつうは 48000Hz) にそろえてください。"));
            }
        }

        /// <summary>
        /// Cases are checked in order, and each adds one finding then returns (the last case ends
        /// the method), so at most one finding is added.
        /// </summary>
        private static void AddNativeCoreStateFindings(LocalDiagnosisResult result, AudioDiagnostics audio, NativeAudioCoreDiagnostics nac, bool inputIsVst, bool monitorIsAsio)
        {
            bool monitorIsWasapi = string.Equals(audio.MonitorBackendKind, "Wasapi", StringComparison.OrdinalIgnoreCase);
            bool managedFallback = monitorIsWasapi && string.Equals(audio.MonitorWasapiRoute, "ManagedFallback", StringComparison.OrdinalIgnoreCase);
            bool managed = monitorIsWasapi && string.Equals(audio.MonitorWasapiRoute, "Managed", StringComparison.OrdinalIgnoreCase);

            // This is checked before the fallback case, so a fallback caused by missing capture
            // audio is reported as info rather than a warning.
            if ((managedFallback || managed)
                && audio.MonitorWasapiManagedReason?.Contains("入力デバイスの音が欠け", StringComparison.Ordinal) == true)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-wasapi-capture-short-fallback", "マイクの音がネイティブ経路で欠けていたため、互換経路 (C#) で動いています",
                    "理由: " + audio.MonitorWasapiManagedReason + "。 音は C# 経路で普通に出ますが、GC の停止で途切れやすく、遅延も大きくなります。",
                    "設定のモニター音声の「ネイティブに戻す」で戻せます。入力デバイスを変えるか、アプリを起動し直しても、ネイティブをもう一度試します。"));
                return;
            }
            if (managedFallback)
            {
                result.Findings.Add(Finding(WarningSeverity, "local-native-wasapi-fallback", "モニター (WASAPI) がネイティブで開始できず、C# 経路で動いています",
                    "理由: " + (audio.MonitorWasapiManagedReason ?? "不明") + "。 音は C# 経路で普通に出ますが、GC の停止で途切れやすく、遅延も大きくなります。",
                    "他のアプリ (特に排他モードで音を出すもの) を閉じてから、設定画面でモニターのデバイスを選び直すか開き直してください。ネイティブで開けることがあります。"));
                return;
            }
            if (managed && nac.Available)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-wasapi-not-applicable", "モニター (WASAPI) は C# 経路で動いています",
                    "この構成ではネイティブ WASAPI を使いません: " + (audio.MonitorWasapiManagedReason ?? "不明") + "。",
                    "ネイティブのほうが途切れにくく、遅延も小さくなります。排他モードを切るか、useNativeWasapiMonitor / useNativeAudioCore を有効に戻すとネイティブで動きます (以前の問題の多くは直っています)。"));
                return;
            }

            // The native core is enabled but idle because the monitor is neither ASIO nor WASAPI,
            // and the DLL loaded. This is reported as info, since the core runs only under ASIO.
            if (nac.Enabled && !nac.Active && !monitorIsAsio && nac.Available && !monitorIsWasapi)
            {
                // Label precedence: VST input, then the role backend, then the backend kind, then
                // a generic "not ASIO".
                string monitorLabel = inputIsVst
                    ? "DAW 連携 (VST)"
                    : !string.IsNullOrWhiteSpace(audio.MonitorRoleBackend)
                        ? audio.MonitorRoleBackend
                        : !string.IsNullOrWhiteSpace(audio.MonitorBackendKind) ? audio.MonitorBackendKind : "ASIO 以外";
                result.Findings.Add(Finding(InfoSeverity, "local-native-core-not-applicable", "ネイティブ音声コアはこの構成では使いません",
                    "設定は有効ですが、モニターが " + monitorLabel + " なので音声コアは起動しません。 ネイティブ音声コアは ASIO ドライバを自分で開く作りで、モニターが ASIO のときだけ動きます (設計どおりの状態です)。 音声は C# 経路で処理されます (低遅延化・ネイティブ送信・SYNC のエコー返しのタップは無効)。",
                    "ネイティブ音声コアを使いたい場合は、モニターを ASIO にしてください。" + (nac.Recv.Active ? " 受信の取り込み (GC 停止に強い UDP 受信) はこの構成でもネイティブのままです。" : "")));
                return;
            }

            // Remaining inactive cases: the monitor is not WASAPI, or the DLL is unavailable. An
            // unavailable DLL is an error; a load that succeeded but did not start is a warning.
            if (nac.Enabled && !nac.Active && (!monitorIsWasapi || !nac.Available))
            {
                bool dllUnavailable = !nac.Available;
                string detail = dllUnavailable
                    ? "DLL が使えません: " + nac.UnavailableReason
                    : "DLL は読めています。ASIO の起動に失敗して従来の C# 経路へ落ちた可能性があります。";
                if (!string.IsNullOrEmpty(nac.StartFailure))
                {
                    detail += " 起動失敗の記録: " + nac.StartFailure;
                }
                detail += " この状態でも音は C# 経路で普通に出るため、耳では気づけません (低遅延化・ネイティブ送信・SYNC のエコー返しのタップが無効になります)。";

                string suggestion;
                if (dllUnavailable)
                {
                    suggestion = "アプリを入れ直してください。exe だけを差し替えると、音声エンジン (SyncueAudioCore.dll) と版が食い違って読み込めません。セキュリティソフトが DLL を隔離していないかも確かめてください。";
                }
                else
                {
                    // The ASIO hint is appended only when AsioHint returns one for the recorded
                    // start failure.
                    string hint = NativeAudioFailureAdvice.AsioHint(nac.StartFailure);
                    suggestion = "他のアプリ (DAW など) がこの ASIO 機器を使っていないか、サンプルレートの設定を確かめてから、設定画面で機器を選び直すか、アプリを再起動してください。設定を切り替えた直後なら再起動が要ります。"
                                 + (hint != null ? " " + hint : "");
                }
                result.Findings.Add(Finding(dllUnavailable ? "error" : WarningSeverity, "local-native-core-inactive", "ネイティブ音声コアが有効ですが動いていません", detail, suggestion));
            }
        }
    }
}
