/*
 * Builds local self-diagnosis findings for app audio capture and for ASIO callback timing, turning
 * snapshot counters and event lists into severity-tagged entries added to result.Findings. The
 * ASIO path keeps only events after the diagnostics reset and inside the last five minutes. It
 * merges them into one newest-first timeline, tags each entry with the nearest GC pause or major
 * stall from the watchdog report, and grades the finding by comparing the largest overrun with the
 * jitter buffer. It also reports burst delivery and proposes larger buffer sizes that fit the
 * driver's service period. The formatting helpers build the timestamped lines and summaries these
 * findings share, plus a one-line interval distribution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PribeZa.Mcp;

public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// Relative deviation from a whole multiple that a candidate buffer may have in
    /// SuggestBufferForServicePeriod, so 0.09 allows a ratio within 9% of the nearest integer.
    /// </summary>
    private const double BufferMultipleTolerance = 0.09;
    private const long RecentNetworkDropAgeMs = 30_000;
    private const double HighLossRate = 0.01;
    private const long FreshQualitySampleAgeMs = 5_000;
    /// <summary>
    /// Largest gap in ms, either side, between an ASIO event and a GC pause or stall for the two to
    /// be reported as correlated.
    /// </summary>
    private const long WatchdogCorrelationToleranceMs = 20;
    private const double WasapiDeviceDriftWarnPpm = 2000;
    private const double PeerArrivalDriftWarnPpm = 10_000;
    private const int LowWaterIdleEnqueueSamples = 24_000;
    private const double VoiceChangerGateWarnRatio = 0.01;
    private const double VoiceChangerGateMinSeconds = 5;
    private const double VoiceChangerOverBudgetWarnRatio = 0.001;
    private const double NativeOverDeadlineWarnRatio = 0.0001;
    private const int NativeOverDeadlineWindowSec = 60;
    private const long CaptureOverrunIdleInfoMin = 10;
    private const int StartupGraceSec = 30;
    public const long QuietDowngradeAfterMs = 600_000;
    private const string InfoSeverity = "info";
    private const string WarningSeverity = "warning";
    private const double PumpLateMinBlockSpanSec = 10;
    private const long RouteJudgeAfterMs = 15_000;
    private const long RouteAliveMs = 3_000;
    private const long UnroutedWarnPackets = 100;
    private const long ReceiveRatesMinPackets = 2_000;

    internal const string VcUnavailableText = "取得できません (ネイティブ経路では計測していません)";


        /// <summary>
        /// Adds up to five app-audio findings, or a single one when Unavailable is set. Nothing is
        /// added when AppAudio is null or the native side is not ready.
        /// </summary>
        private static void AddAppAudioFindings(LocalDiagnosisResult result, AudioDiagnostics audio)
        {
            AppAudioDiagnostics s = audio.AppAudio;
            if (s == null)
            {
                return;
            }
            // A non-empty Unavailable message is reported on its own and ends the method, so none
            // of the later app-audio checks run in that state.
            if (s.Unavailable.Length > 0)
            {
                result.Findings.Add(Finding(
                    WarningSeverity, "local-app-audio-unavailable",
                    "他のアプリの音を取り込めていません",
                    s.Unavailable,
                    "アプリを再起動するか、設定のモニター音声で機器を開き直してください。直らないときは障害レポートで知らせてください。"));
                return;
            }
            // Without a ready native path the loop, source and underrun counters are not evaluated
            // at all.
            if (!s.NativeReady)
            {
                return;
            }
            if (s.LoopStopped)
            {
                result.Findings.Add(Finding(
                    WarningSeverity, "local-app-audio-loop",
                    "相手の声が取り込みに戻っていたので、アプリの音を相手へ送るのを止めました",
                    $"取り込んだ音が、自分が鳴らした相手の声を {s.LoopLagMs}ms 遅れてなぞっていました (相関 {s.LoopCorrelation:0.00})",
                    "OBS のモニタリングや Voicemeeter など、SyncueSong の音を鳴らし直しているアプリを取り込みから外し、ルームの「アプリの音」を入れ直してください。"));
            }
            // The Sources > 0 guard stops 0 failed of 0 opened from counting as total failure.
            // Because of the else, the no-app notice only appears when at least one source opened.
            if (s.Sources > 0 && s.SourcesFailed == s.Sources)
            {
                result.Findings.Add(Finding(
                    WarningSeverity, "local-app-audio-open-failed",
                    "他のアプリの音の取り込みを開けません",
                    $"開けなかった元 {s.SourcesFailed} 本 (結果 {s.FirstFailureHr})",
                    "Windows 10 2004 以降か Windows 11 が要ります。それでも開けないときは、障害レポートで知らせてください。"));
            }
            else if (s.Mode == "apps" && s.SelectedApps > 0 && s.SourcesRunning == 0)
            {
                result.Findings.Add(Finding(
                    InfoSeverity, "local-app-audio-no-app",
                    "選んだアプリが動いていないので、何も取り込んでいません",
                    $"選んだアプリ {s.SelectedApps} 個 / 開いた元 {s.Sources} 本 (動いているもの 0)",
                    "アプリを起動すれば自動で取り込みます (1〜2 秒)。"));
            }
            if (s.PeersSuppressedForAll)
            {
                result.Findings.Add(Finding(
                    InfoSeverity, "local-app-audio-all-unconfirmed",
                    "「SyncueSong 以外のすべての音」は相手へまだ送っていません",
                    "相手へ送る設定ですが、すべての音が相手へ届くことを確かめる印が入っていません",
                    "設定のモニター音声の「他のアプリの音」で「確かめました」を入れると相手へ送ります。"));
            }
            // Only underruns counted since the diagnostics reset are judged, as the detail text
            // states. Ten or more produce an info finding.
            long under = Since("local-app-audio-underruns", s.FifoUnderruns);
            if (under >= 10)
            {
                result.Findings.Add(Finding(
                    InfoSeverity, "local-app-audio-underruns",
                    "他のアプリの音が途切れています",
                    $"取り込みが止まり、時計合わせが枯れた回数 {under:N0} 回 (診断のリセットから)",
                    "PC が重いか、取り込んでいるアプリが音を止めたり出したりしています。続くなら取り込むアプリを減らしてください。"));
            }
        }
    /// <summary>
    /// Runs up to four independent ASIO checks: buffer not observed, deadline/interval overruns
    /// (recent or only older history), burst delivery, and a very small buffer. Every check is
    /// skipped when the input is a VST or ASIO is not running.
    /// </summary>
    private static void AddAsioCallbackFindings(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        AudioDiagnostics audio,
        StallWatchdogReport watchdog,
        bool inputIsVst)
    {
        // ASIO バッファサイズを観測できていない状態は、比率判定の前提が崩れているので先に知らせる。
        if (!inputIsVst && audio.AsioRunning && audio.ObservedAsioBufferSamples <= 0)
        {
            result.Findings.Add(Finding(
                severity: WarningSeverity,
                code: "local-asio-buffer-not-observed",
                title: "ASIO バッファサイズをまだ観測できていません",
                detail: "ASIO は起動中ですが、ObservedAsioBufferSamples=0 です。",
                suggestion: "ASIO callback が届いているか、デバイス開始直後でないか確認してください。"));
        }

        // Statistics for the callback's own recent window, used only for the evidence text (miss
        // count, max processing time, interval distribution).
        AsioCallbackWindowStats callback = audio.ObservedAsioCallbackRecent60Sec;
        // reset より前に書かれた締切超過は「直近」判定に混ぜない (別物)。
        var missEvents = AfterReset(audio.ObservedAsioDeadlineMissEvents, e => e.UnixMs);
        var intervalEvents = AfterReset(audio.ObservedAsioIntervalOverEvents, e => e.UnixMs);
        // The window starts at the later of five minutes before capture and the reset time. For
        // example, a reset two minutes ago narrows the window to those two minutes.
        long missWindowStartMs = Math.Max(
            snapshot.CapturedAtUnixMs - 5 * 60 * 1000,
            DiagnosticsResetBaseline.ResetAtUnixMs);
        var recentMisses = missEvents.Where(e => e.UnixMs >= missWindowStartMs).ToList();
        var recentIntervals = intervalEvents.Where(e => e.UnixMs >= missWindowStartMs).ToList();

        // 処理超過と間隔超過は別イベントバッファですが、時間順に 1 本のタイムラインへ混ぜます (原因診断)。
        if (!inputIsVst && audio.AsioRunning && (recentMisses.Count > 0 || recentIntervals.Count > 0))
        {
            // Both event kinds go into one list keyed by timestamp so they can be sorted together.
            var lines = new List<(long UnixMs, string Text)>();
            foreach (AsioDeadlineMissEventDiagnostics e in recentMisses)
            {
                lines.Add((e.UnixMs, FormatDeadlineMissEvent(e) + FormatWatchdogCorrelation(watchdog, e.UnixMs)));
            }

            foreach (AsioCallbackIntervalEventDiagnostics e in recentIntervals)
            {
                lines.Add((e.UnixMs, FormatIntervalOverEvent(e) + FormatWatchdogCorrelation(watchdog, e.UnixMs)));
            }

            // Sorts descending by time, so the newest event comes first and survives the 60-line
            // cap.
            lines.Sort((a, b) => b.UnixMs.CompareTo(a.UnixMs));
            // Only GC pauses count here, not major stalls. This flag selects the GC-specific
            // suggestion when the finding is a warning.
            bool gcCorrelated = recentMisses.Any(e => HasGcCorrelation(watchdog, e.UnixMs)) ||
                                recentIntervals.Any(e => HasGcCorrelation(watchdog, e.UnixMs));

            // 最大の飛びが受信バッファ長以上か、同じ期間に音切れがあるときだけ警告にする。
            // それ以外は「バッファ内で吸収」の記録として info に留める。
            double jitterMs = audio.ConfiguredBufferSettings?.JitterBufferMs ?? 0;
            // With no configured jitter buffer, or a value of zero or below, 10 is used
            // as the threshold in ms, so maxObservedMs is compared against 10.
            if (jitterMs <= 0)
            {
                jitterMs = 10;
            }

            double maxObservedMs = 0;
            foreach (AsioDeadlineMissEventDiagnostics e in recentMisses)
            {
                maxObservedMs = Math.Max(maxObservedMs, e.ProcessingMs);
            }

            foreach (AsioCallbackIntervalEventDiagnostics e in recentIntervals)
            {
                maxObservedMs = Math.Max(maxObservedMs, e.IntervalMs);
            }

            bool wasapiLowWaterTripPresent = audio.WasapiLowWaterEvents.Any(
                e => e.Kind == "trip" && e.UnixMs >= missWindowStartMs);
            // Example: jitter buffer 20ms, largest overrun 12.5ms and no low-water trip gives
            // info. A 25ms overrun, or any trip in the window, gives a warning.
            bool reportable = maxObservedMs >= jitterMs || wasapiLowWaterTripPresent;
            var evidence = new StringBuilder();
            // When a service period has been observed it is printed next to the buffer period and
            // named as the reference the overruns are judged against.
            string periodText = audio.ObservedAsioServicePeriodMs.HasValue
                ? $"period={FormatMs(audio.ObservedAsioBufferMs)} (実効 {FormatMs(audio.ObservedAsioServicePeriodMs)} = 判定基準)"
                : "period=" + FormatMs(audio.ObservedAsioBufferMs);
            evidence.Append($"直近5分: 処理超過 {recentMisses.Count}件 / 間隔超過 {recentIntervals.Count}件。" +
                $"直近{callback.WindowSec}秒 miss={callback.ProcessingDeadlineMissCount}, process max={FormatMs(callback.ProcessingMaxMs)}, " +
                $"{periodText}, 起動後累積 miss={audio.ObservedAsioCallbackDeadlineMissCount}。");
            evidence.Append($"\ncallback 間隔の分布 (周期比, 直近{callback.WindowSec}秒): {FormatAsioIntervalDistribution(callback)}");
            evidence.Append($"\nGC・ストール監視: {FormatWatchdogSummary(watchdog, snapshot.CapturedAtUnixMs)}");
            evidence.Append("\n超過一覧 (新しい順, 処理時間/周期(+超過分)。「間隔」は callback 到着間隔の超過 = 処理は軽いのに callback が呼ばれなかったストール):");
            // At most 60 lines are written. The rest are only
            // counted on the line that follows.
            foreach ((long _, string line) in lines.Take(60))
            {
                evidence.Append('\n').Append(line);
            }

            if (lines.Count > 60)
            {
                evidence.Append($"\n… 他 {lines.Count - 60}件 (詳細レポートに全件含まれます)");
            }
            evidence.Append(reportable
                ? (wasapiLowWaterTripPresent
                    ? $"\n判定: 最大 {maxObservedMs:F2}ms。同じ期間に{BroadcastRole(audio)}の音切れがあるため、音に出ている可能性が高い状態です。"
                    : $"\n判定: 最大 {maxObservedMs:F2}ms で、受信バッファ {jitterMs:F2}ms を超えています。音に出うる規模です。")
                : $"\n判定: 最大 {maxObservedMs:F2}ms。受信バッファ {jitterMs:F2}ms の範囲内で、{BroadcastRole(audio)}の音切れも出ていません。記録として残しています。");
            // Severity, title and judgement follow reportable. For warnings, the suggestion also
            // depends on whether any listed event is GC-correlated.
            result.Findings.Add(Finding(
                reportable ? WarningSeverity : InfoSeverity,
                "local-asio-callback-deadline-miss",
                reportable ? "ASIO コールバック処理が周期を超えた記録があります" : "ASIO コールバックの飛びを記録しています (バッファ内で吸収)",
                evidence.ToString(),
                !reportable
                    ? "現時点で音には出ていません。頻度や規模が上がるようなら、GC 相関の有無を見て対処してください。"
                    : gcCorrelated
                        ? "一覧にGC相関があるイベントがあります。割り当て量の多い機能を止めて再測定し、必要なら詳細allocation診断を有効にしてください。"
                        : "ASIO バッファサイズを上げる、ローカル録音/波形取得/同期テストを止める、USB 接続やDPC遅延を確認してください。「間隔」超過が主体でGC相関なしなら、DPC/ドライバ/スケジューリング要因です。"));
        }
        else if (!inputIsVst && audio.AsioRunning &&
                 (missEvents.Count > 0 || intervalEvents.Count > 0))
        {
            // 直近 5 分に超過はないが、リセット後の履歴には残っている場合はその旨を知らせる。
            long latest = missEvents.Count > 0 ? missEvents[0].UnixMs : long.MinValue;
            // The code takes element 0 of each list as its newest entry. An empty list falls back
            // to long.MinValue so that it loses every comparison below.
            long latestInterval = intervalEvents.Count > 0 ? intervalEvents[0].UnixMs : long.MinValue;
            // The branch condition guarantees at least one list is non-empty. A tie in time picks
            // the deadline-miss event.
            string latestText = latest >= latestInterval
                ? FormatDeadlineMissEvent(missEvents[0]) + FormatWatchdogCorrelation(watchdog, missEvents[0].UnixMs)
                : FormatIntervalOverEvent(intervalEvents[0]) + FormatWatchdogCorrelation(watchdog, intervalEvents[0].UnixMs);
            // Age is measured from the newer of the two latest events and clamped at zero in case
            // an event is stamped after the capture time.
            long latestAgeSec = Math.Max(0, (snapshot.CapturedAtUnixMs - Math.Max(latest, latestInterval)) / 1000);
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-asio-callback-deadline-miss-old",
                "直近5分に ASIO 締切超過はありません (過去の超過履歴あり)",
                $"直近の超過: {latestText} ({latestAgeSec}秒前)。履歴 (処理超過 {missEvents.Count}件 / 間隔超過 {intervalEvents.Count}件) は自己診断結果コピー (Markdown) に全件含まれます。",
                "超過発生から5分以内に自己診断を実行すると、期間内の一覧が表示されます。"));
        }

        // 実効周期 (callback 到着間隔) がバッファ周期より長い = ドライバが複数ブロックをまとめて配っている。
        double? bufferMs = audio.ObservedAsioBufferMs;
        int bufferSamples = audio.ObservedAsioBufferSamples;
        double? servicePeriodMs = audio.ObservedAsioServicePeriodMs;
        double? blocksPerService = audio.ObservedAsioBlocksPerService;
        // Example: 32 samples at 48 kHz is about 0.67ms. A 1.0ms service period with 1.5 blocks
        // per service passes both 1.2 thresholds and is reported as burst delivery.
        if (!inputIsVst && audio.AsioRunning && servicePeriodMs.HasValue &&
            bufferMs.HasValue && blocksPerService.HasValue &&
            blocksPerService.Value >= 1.2 && servicePeriodMs.Value > bufferMs.Value * 1.2)
        {
            var burst = new StringBuilder();
            burst.Append($"バッファは {bufferSamples} samples ({FormatMs(bufferMs)}) ですが、ドライバは平均 {blocksPerService.Value:F2} ブロックをまとめて配っており、");
            burst.Append($"実際に音が届く周期は {FormatMs(servicePeriodMs)} ({servicePeriodMs.Value / bufferMs.Value:F1} 倍) です。");
            burst.Append("\n指定したバッファ長どおりの低遅延にはなっていません。間隔超過の判定はこの実効周期を基準にしています。");
            double serviceNear1 = servicePeriodMs.Value;
            // Example: a 2.06ms service period is 0.06 away from 2, within 0.15, so the USB
            // polling note is added with the multiple 2.
            if (Math.Abs(serviceNear1 - Math.Round(serviceNear1)) < 0.15 && Math.Round(serviceNear1) >= 1.0)
            {
                burst.Append($" 実効周期が 1ms の約 {Math.Round(serviceNear1):F0} 倍なので、USB のポーリング間隔で駆動されている典型です。");
            }

            string fix = SuggestBufferForServicePeriod(servicePeriodMs.Value, bufferSamples, audio.SampleRate);
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-asio-burst-delivery",
                "ドライバがブロックをまとめて配っています (実効周期が設定より長い)",
                burst.ToString(),
                fix));
        }

        // The threshold is under 1.5ms, for example 32 or 64 samples at 48 kHz.
        if (!inputIsVst && audio.AsioRunning && bufferMs.HasValue && bufferMs.Value < 1.5)
        {
            // 直近に超過が観測されているときだけ出す。
            if (recentMisses.Count > 0 || recentIntervals.Count > 0)
            {
                // The suggested size doubles the current buffer, so the added latency roughly
                // equals the current buffer time printed in the suggestion. With no observed
                // sample count, 64 is proposed.
                int raise = bufferSamples > 0 ? bufferSamples * 2 : 64;
                result.Findings.Add(Finding(
                    InfoSeverity,
                    "local-asio-buffer-very-small",
                    "ASIO バッファが極小です (超過が続く場合はバッファ引き上げを推奨)",
                    $"現在 {bufferSamples} samples ({FormatMs(bufferMs)}) で動作中です。この周期では GC や DPC による一瞬の停止がそのまま音切れになります。上の超過一覧で「間隔」超過が主体なら、アプリ処理ではなく環境要因 (GC/DPC/スケジューリング) です。",
                    $"プチノイズ/ピー音が続く場合は ASIO ドライバ設定でバッファを {raise} samples (またはその倍) へ上げてください。遅延増は {raise} samples で約 {bufferMs.Value:F1}ms です。"));
            }
        }
    }

    /// <summary>
    /// Produces one timeline line: local clock time to the millisecond, the kind label, and
    /// processing time / deadline with the overrun.
    /// </summary>
    internal static string FormatDeadlineMissEvent(AsioDeadlineMissEventDiagnostics e)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(e.UnixMs).ToLocalTime();
        return
            $"{local:HH:mm:ss.fff} {DeadlineMissKindLabel(e.Kind)} {e.ProcessingMs:F2}ms/{e.DeadlineMs:F2}ms(+{e.OverrunMs:F2}ms)";
    }

    /// <summary>
    /// Any value other than input or playback, including null, is labelled as the whole callback.
    /// </summary>
    internal static string DeadlineMissKindLabel(string kind)
    {
        return kind switch
        {
            "input" => "入力",
            "playback" => "再生",
            _ => "全体"
        };
    }

    /// <summary>
    /// Same layout as a deadline-miss line, but it prints the callback arrival interval instead of
    /// processing time, prefixed with the interval label.
    /// </summary>
    internal static string FormatIntervalOverEvent(AsioCallbackIntervalEventDiagnostics e)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(e.UnixMs).ToLocalTime();
        return
            $"{local:HH:mm:ss.fff} 間隔({DeadlineMissKindLabel(e.Kind)}) {e.IntervalMs:F2}ms/{e.DeadlineMs:F2}ms(+{e.OverrunMs:F2}ms)";
    }

    /// <summary>
    /// Builds the one-line watchdog summary for the evidence text.
    /// </summary>
    internal static string FormatWatchdogSummary(StallWatchdogReport watchdog, long capturedAtUnixMs)
    {
        if (!watchdog.Running)
        {
            return "停止中 (GC・ストール情報は未計測)";
        }

        // This five-minute window is counted back from capture time only and is not clipped at the
        // reset time, unlike the ASIO event window.
        long windowStartMs = capturedAtUnixMs - 5 * 60 * 1000;
        int recentGcCount = watchdog.RecentGcPauses.Count(e => e.UnixMs >= windowStartMs);
        int recentStallCount = watchdog.MajorStalls.Count(e => e.UnixMs >= windowStartMs);
        string detailedMode = watchdog.DetailedAllocationDiagnosticsEnabled ? "ON" : "OFF";
        return
            $"稼働 {watchdog.UptimeSec}s, 直近5分 GC={recentGcCount}件 / 重大ストール={recentStallCount}件, " +
            $"累積GC={watchdog.TotalGcCount}件 (合計 {watchdog.TotalGcPauseMs:F2}ms / 最大 {watchdog.MaxGcPauseMs:F2}ms), " +
            $"最大余分停止={watchdog.MaxExcessStallMs:F2}ms, 詳細allocation={detailedMode}";
    }

    /// <summary>
    /// Returns the suffix appended to each timeline line. A GC pause within tolerance is preferred
    /// over a major stall, and a stall is labelled with its GC generation or as non-GC.
    /// </summary>
    internal static string FormatWatchdogCorrelation(StallWatchdogReport watchdog, long eventUnixMs)
    {
        if (!watchdog.Running)
        {
            return " [GC/ストール未計測]";
        }

        StallWatchdog.GcPauseEvent? gc = FindNearestGcPause(watchdog, eventUnixMs, out long gcDeltaMs);
        if (gc != null && Math.Abs(gcDeltaMs) <= WatchdogCorrelationToleranceMs)
        {
            return $" [GC相関 {FormatSignedDelta(gcDeltaMs)}, pause={gc.PauseMs:F2}ms]";
        }

        StallWatchdog.StallEvent? stall = FindNearestMajorStall(watchdog, eventUnixMs, out long stallDeltaMs);
        if (stall != null && Math.Abs(stallDeltaMs) <= WatchdogCorrelationToleranceMs)
        {
            string source = stall.AttributedToGc ? $"GC Gen{stall.GcGen}" : "非GC";
            return $" [{source}ストール相関 {FormatSignedDelta(stallDeltaMs)}, gap={stall.GapMs:F2}ms]";
        }

        return " [GC/重大ストール相関なし]";
    }

    /// <summary>
    /// A narrower check than FormatWatchdogCorrelation: only a GC pause within tolerance counts,
    /// and a stopped watchdog never correlates.
    /// </summary>
    private static bool HasGcCorrelation(StallWatchdogReport watchdog, long eventUnixMs)
    {
        if (!watchdog.Running)
        {
            return false;
        }

        StallWatchdog.GcPauseEvent? gc = FindNearestGcPause(watchdog, eventUnixMs, out long gcDeltaMs);
        return gc != null && Math.Abs(gcDeltaMs) <= WatchdogCorrelationToleranceMs;
    }

    /// <summary>
    /// Linear search for the GC pause closest in time to the event. deltaMs is pause time minus
    /// event time, so a positive value means the pause came after the event.
    /// </summary>
    private static StallWatchdog.GcPauseEvent? FindNearestGcPause(
        StallWatchdogReport watchdog, long eventUnixMs, out long deltaMs)
    {
        StallWatchdog.GcPauseEvent? nearest = null;
        // With no pauses, the method returns null and deltaMs stays at long.MaxValue, which fails
        // every tolerance check.
        deltaMs = long.MaxValue;
        foreach (StallWatchdog.GcPauseEvent gc in watchdog.RecentGcPauses)
        {
            long delta = gc.UnixMs - eventUnixMs;
            // The strict comparison keeps the first of two equally close pauses in enumeration
            // order.
            if (Math.Abs(delta) < Math.Abs(deltaMs))
            {
                nearest = gc;
                deltaMs = delta;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Same nearest-in-time search as FindNearestGcPause, over major stalls, with the same sign
    /// convention and empty-list result.
    /// </summary>
    private static StallWatchdog.StallEvent? FindNearestMajorStall(
        StallWatchdogReport watchdog, long eventUnixMs, out long deltaMs)
    {
        StallWatchdog.StallEvent? nearest = null;
        deltaMs = long.MaxValue;
        foreach (StallWatchdog.StallEvent stall in watchdog.MajorStalls)
        {
            long delta = stall.UnixMs - eventUnixMs;
            if (Math.Abs(delta) < Math.Abs(deltaMs))
            {
                nearest = stall;
                deltaMs = delta;
            }
        }

        return nearest;
    }

    private static string FormatSignedDelta(long deltaMs)
    {
        // The custom format writes an explicit sign, for example +5ms or -3ms. Zero is shown as
        // simultaneous.
        return deltaMs == 0 ? "同時刻" : $"{deltaMs:+0;-0}ms";
    }

    private static string FormatMs(double? value)
    {
        return value.HasValue ? $"{value.Value:F2}ms" : "-";
    }

    // 配信の実効周期 (ドライバが配る刻み) に噛み合うバッファ長を、現在より大きい候補から提案する。
    private static string SuggestBufferForServicePeriod(double servicePeriodMs, int currentSamples, int sampleRate)
    {
        // A non-positive period or sample rate would make the ms conversion or ratio meaningless,
        // so a generic hint is returned instead.
        if (servicePeriodMs <= 0 || sampleRate <= 0)
        {
            return "バッファを実効周期の整数倍にあたるサイズへ上げると、配信の刻みと噛み合います。";
        }

        var options = new List<string>(2);
        // 実効周期以上で、その整数倍に近い候補を 2 件まで挙げる。
        foreach (int samples in CandidateBufferSamples)
        {
            if (samples <= currentSamples)
            {
                continue;
            }

            // Example at 48 kHz: 96 samples is 2.00ms and 128 samples is 2.67ms.
            double candidateMs = samples * 1000.0 / sampleRate;
            // The 0.98 factor still admits a candidate slightly shorter than the period. Since the
            // ratio is then at least 0.98, nearestInteger is at least 1 and the division below
            // cannot be by zero.
            if (candidateMs < servicePeriodMs * 0.98)
            {
                continue;
            }

            double ratio = candidateMs / servicePeriodMs;
            double nearestInteger = Math.Round(ratio);
            // Example with a 2.0ms period: 128 samples gives a ratio of 1.333, 0.333 off 1, and is
            // skipped, while 96 samples gives exactly 1.0 and is kept.
            if (Math.Abs(ratio - nearestInteger) / nearestInteger > BufferMultipleTolerance)
            {
                continue;
            }

            options.Add($"{samples} samples ({candidateMs:F2}ms)");
            if (options.Count >= 2)
            {
                break;
            }
        }

        if (options.Count <= 0)
        {
            return "バッファを実効周期の整数倍にあたるサイズへ上げると、配信の刻みと噛み合います。";
        }

        return $"ASIO ドライバ設定でバッファを {string.Join(" か ", options)} にすると配信の刻みと噛み合い、無駄な待ちと取りこぼしが減ります。";
    }

    // UI カードへ出す 1 行 (callback 間隔の周期比ビンごとの割合)。
    public static string FormatAsioIntervalDistribution(AsioCallbackWindowStats? stats)
    {
        // A missing window, missing bins or zero intervals all produce a dash rather than
        // percentages.
        long[]? bins = stats?.IntervalRatioBins;
        if (stats == null || bins == null || stats.IntervalCount <= 0)
        {
            return "-";
        }

        var sb = new StringBuilder();
        for (int i = 0; i < bins.Length; i++)
        {
            if (bins[i] <= 0)
            {
                continue;
            }

            // Each non-empty bin is shown as its share of all intervals. For example, 950 of 1000
            // is shown as 95.0%.
            double pct = bins[i] * 100.0 / stats.IntervalCount;
            if (sb.Length > 0)
            {
                sb.Append(" | ");
            }

            sb.Append(AsioManager.AsioIntervalRatioBinLabel(i)).Append(' ').Append($"{pct:F1}%");
        }

        // If every bin is zero even though IntervalCount is positive, the result is still a dash.
        if (sb.Length == 0)
        {
            return "-";
        }

        // まとめ配信の割合と、1 回あたりの平均ブロック数を付記する。
        long drivenCallbacks = stats.CallbackCount - stats.BurstContinuationCount;
        if (stats.BurstContinuationCount > 0 && drivenCallbacks > 0)
        {
            // Example: 300 callbacks with 100 continuations gives 200 driven callbacks, 1.50
            // blocks per service, and a 33% burst share of all callbacks.
            double blocksPerService = (double)stats.CallbackCount / drivenCallbacks;
            double budgetUseOfDriven = stats.BurstContinuationCount * 100.0 / stats.CallbackCount;
            sb.Append(
                $" — まとめ配信 {budgetUseOfDriven:F0}% (平均 {blocksPerService:F2} ブロック/回、" +
                "締切はこれを 1 回分として判定)");
        }

        return sb.ToString();
    }
}
