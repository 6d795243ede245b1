/*
 * Turns one diagnostics snapshot into findings about the broadcast and recording output, and each
 * method appends to the same result's Findings list. The output check first sorts the backend into
 * native ASIO, RTMP or WASAPI. It then reports whether rendering is native or managed and checks
 * counter deltas. These deltas come from Since under fixed keys, and the same keys are later
 * handed to DiagnosticsResetBaseline.QuietForMs. The low-water and delay-step check keeps only
 * events after the reset baseline and inside a five-minute window, then sorts trips into startup,
 * idle and steady groups. The drift check compares each stream's 60-second drift with a local
 * reference stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using PribeZa.Mcp;

namespace PribeZa.Mcp
{
    public static partial class LocalDiagnosticsAnalyzer
    {
        #region non-Public members

        private static void AddBroadcastOutputFindings(
            LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, AudioDiagnostics audio)
        {
            // The ASIO flag needs both backend "Asio" and route "Native". An ASIO backend on the
            // "ManagedFallback" or "Managed" route leaves it false, so outputName falls through to
            // "WASAPI" for that case.
            bool asioBroadcast = string.Equals(audio.BroadcastBackendKind, "Asio", StringComparison.OrdinalIgnoreCase)
                && string.Equals(audio.BroadcastAsioRoute, "Native", StringComparison.OrdinalIgnoreCase);
            bool rtmpBroadcast = string.Equals(audio.BroadcastBackendKind, "Rtmp", StringComparison.OrdinalIgnoreCase);
            // This is only a display label for the messages below. RTMP wins over WASAPI, and any
            // other backend string is also labelled WASAPI.
            string outputName = asioBroadcast ? "ASIO" : rtmpBroadcast ? "RTMP" : "WASAPI";
            // RTMP findings are added before any gate, so they appear even when the broadcast role
            // is off or WASAPI is not running.
            AddRtmpFindings(result, audio);
            // Render findings need the broadcast role on and WasapiRunning true, even for ASIO and
            // RTMP. A backend kind outside the three names skips this whole block.
            if (audio.BroadcastRoleEnabled && audio.WasapiRunning &&
                (asioBroadcast || rtmpBroadcast
                    || string.Equals(audio.BroadcastBackendKind, "Wasapi", StringComparison.OrdinalIgnoreCase)))
            {
                // On the native render path, the ring, underrun and mixer counters are reported.
                // The else branch only states the managed fallback.
                if (audio.BroadcastNativeRender)
                {
                    // The segment on waiting with the remaining ring and the endpoint floor is
                    // left out for native ASIO broadcasts. The detail text then depends on whether
                    // the native mixer or the managed feeder supplies the audio.
                    result.Findings.Add(Finding(InfoSeverity, "local-broadcast-render-native",
                        $"配信・録音の {outputName} 出力はネイティブです",
                        $"render thread=native / ring {audio.NativeWasapiRingFillFrames:N0}/{audio.NativeWasapiRingCapacityFrames:N0} frames " +
                        $"(開始目標 {audio.NativeWasapiStartThresholdFrames:N0}) / 書込 {audio.NativeWasapiFramesWritten:N0} / " +
                        $"render {audio.NativeWasapiFramesRendered:N0} / underrun {audio.NativeWasapiUnderrunEvents:N0}回 " +
                        $"{audio.NativeWasapiUnderrunFrames:N0} frames / " + (asioBroadcast ? "" :
                        $"残りで待った {audio.NativeWasapiAbsorbedEvents:N0}回 {audio.NativeWasapiAbsorbedFrames:N0} frames" +
                        $" (残す量 {audio.NativeWasapiEndpointFloorFrames:N0}) / ") +
                        $"mixer={(audio.NativeBroadcastMixerActive ? "native" : "managed feeder")}。",
                        audio.NativeBroadcastMixerActive
                            ? $"配信ミキサーへ届く音 (自分のマイク・BGM・メンバー {audio.NativeBroadcastEnabledPeers:N0} 人の声) の溜まり {audio.NativeBroadcastSourceFillFrames:N0}/{audio.NativeBroadcastSourceCapacityFrames:N0} frames、" +
                              $"合成 {audio.NativeBroadcastMixedFrames:N0} frames。CLR 停止は配信音声 hot path に入りません。"
                            : "render は native ですが、完成音の合成と供給は C# です。"));
                    // The backlog check only matters when the native mixer is active, because
                    // queued audio in the managed mixer then has no reader.
                    if (audio.NativeBroadcastMixerActive)
                    {
                        // The managed mixer is found by name "wasapi" and must exist. If it is
                        // missing, leftoverQueues stays null and no backlog finding is made.
                        MixerDiagnostics nativeMixer = snapshot.Mixers.FirstOrDefault(m =>
                            m.Exists && string.Equals(m.Name, "wasapi", StringComparison.OrdinalIgnoreCase));
                        // A stream counts as leftover when its queue exceeds the larger of 4800
                        // samples and SampleRate/10, or when it has any hard drop. At 48000 Hz the
                        // limit is 4800 samples (100 ms), and at 96000 Hz it is 9600. The list is
                        // sorted by queue size, largest first.
                        List<StreamDiagnostics> leftoverQueues = nativeMixer != null
                            ? nativeMixer.Streams
                                .Where(s => s.ObservedQueueSamples > Math.Max(4800, audio.SampleRate / 10) ||
                                            s.HardQueueDropCount > 0)
                                .OrderByDescending(s => s.ObservedQueueSamples)
                                .ToList()
                            : null;
                        if (leftoverQueues != null && leftoverQueues.Count > 0)
                        {
                            // Only the five largest queues go into the message. Streams with no
                            // measured queue time show 0ms.
                            string queues = string.Join(", ", leftoverQueues
                                .Take(5)
                                .Select(s => $"{s.Name}={s.ObservedQueueMs ?? 0:F0}ms" +
                                             (s.HardQueueDropCount > 0
                                                 ? $" (hard drop {s.HardQueueDropCount:N0}回/{s.HardQueueDropSamples:N0} frames)"
                                                 : "")));
                            result.Findings.Add(Finding(
                                WarningSeverity,
                                "local-native-broadcast-managed-backlog",
                                "使われていない managed 配信キューへ音声が流れています",
                                $"native mixer active ですが managed BroadcastMixer に {queues} 残っています。 " +
                                $"mixer ReadCalls={nativeMixer.ReadCalls:N0}。",
                                "producer の経路判定漏れ、または native/managed 切替失敗です。 startup.log の [Broadcast] queue clear と該当ストリームを確認してください。"));
                        }
                    }
                    // Each cumulative counter is passed through Since under its own key. The
                    // underrun and overrun keys are reused below for QuietForMs, so a rename must
                    // change both places together.
                    long nativeSourceUnderruns = Since(
                        "local-native-broadcast-source-underrun", audio.NativeBroadcastSourceUnderrunEvents);
                    long nativeSourceOverrunFrames = Since(
                        "local-native-broadcast-source-overrun", audio.NativeBroadcastSourceOverrunFrames);
                    long nativeSourceTapFrames = Since(
                        "local-native-broadcast-source-tap", audio.NativeBroadcastSourceTapFrames);
                    long nativeUnderrunEvents = Since(
                        "local-native-wasapi-underrun-events", audio.NativeWasapiUnderrunEvents);
                    long nativeUnderrunFrames = Since(
                        "local-native-wasapi-underrun-frames", audio.NativeWasapiUnderrunFrames);
                    long nativeOverrunFrames = Since(
                        "local-native-wasapi-overrun-frames", audio.NativeWasapiRingOverrunFrames);

                    // The source finding needs the native mixer active and a positive source
                    // underrun or overrun delta. Tap frames alone never trigger it; they are only
                    // passed along for the text.
                    if (audio.NativeBroadcastMixerActive && (nativeSourceUnderruns > 0 || nativeSourceOverrunFrames > 0))
                    {
                        result.Findings.Add(BroadcastSourceFinding(audio, snapshot.NativeAudioCore,
                            nativeSourceUnderruns, nativeSourceOverrunFrames, nativeSourceTapFrames,
                            DiagnosticsResetBaseline.QuietForMs(
                                "local-native-broadcast-source-underrun",
                                "local-native-broadcast-source-overrun")));
                    }
                    // Only underrun events trigger this warning. A frame or ring-overrun delta
                    // with no new events is not reported here.
                    if (nativeUnderrunEvents > 0)
                    {
                        // The quiet time is asked for over both underrun keys and passed to
                        // CumulativeWarning together with the deltas.
                        long? sinceReset = DiagnosticsResetBaseline.QuietForMs(
                            "local-native-wasapi-underrun-events", "local-native-wasapi-underrun-frames");
                        result.Findings.Add(CumulativeWarning(
                            sinceReset,
                            "local-native-wasapi-underrun",
                            $"ネイティブ {outputName} 出力リングが枯れた記録があります",
                            $"underrun {nativeUnderrunEvents:N0}回 / {nativeUnderrunFrames:N0} frames、" +
                            $"ring overrun {nativeOverrunFrames:N0} frames、最大 wake gap（配信開始直後 10 秒を除く・リセット対象外） {audio.NativeWasapiMaxWakeGapUs / 1000.0:F2}ms。",
                            audio.NativeBroadcastMixerActive
                                ? "native mixer/render thread の遅刻と、配信ミキサーへ届く音 (マイク・BGM・メンバーの声) の途切れを確認してください。CLR の GC は原因ではありません。"
                                : "WASAPI 送出プリバッファを増やすか、同時に発生した GC・managed feeder 停止を確認してください。"));
                    }
                }
                else
                {
                    // This branch is reached when the gate passes but BroadcastNativeRender is
                    // false.
                    result.Findings.Add(Finding(InfoSeverity, "local-broadcast-render-managed",
                        "配信・録音の WASAPI 出力は managed fallback です",
                        "WASAPI の render callback は C# で動いています。ネイティブ初期化に失敗したか、ネイティブ音声コアが無効/利用不能です。",
                        "設定画面の「配信・録音出力」でデバイスを選び直すか、配信を開き直すとネイティブで開けることがあります。何度やっても C# のままなら、アプリを入れ直してください。"));
                }
            }
            // This second gate runs on its own, apart from the block above. For an ASIO backend
            // whose route is "Native" neither branch matches, so nothing is added here.
            if (audio.BroadcastRoleEnabled && audio.WasapiRunning &&
                string.Equals(audio.BroadcastBackendKind, "Asio", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(audio.BroadcastAsioRoute, "ManagedFallback", StringComparison.OrdinalIgnoreCase))
                {
                    // The dropout count is appended only when BroadcastDropouts is present with
                    // Path "managed". The ASIO hint is appended only when AsioHint returns a
                    // non-null string for the reason.
                    result.Findings.Add(Finding(WarningSeverity,
                        "local-native-asio-broadcast-fallback",
                        "配信 (ASIO) がネイティブで開始できず、C# 経路で動いています",
                        $"理由: {audio.BroadcastAsioManagedReason ?? "不明"}。 音は C# 経路で普通に出ますが、GC の停止で配信の音が途切れやすくなります。" +
                        (audio.BroadcastDropouts is { Path: "managed" } d
                            ? $" 途切れの計数 {d.DropoutEvents:N0} 回 (callback の間隔の最大 {d.MaxGapMs:F1}ms)。"
                            : ""),
                        "他のアプリ (DAW など) がこの ASIO 機器を使っていないか、サンプルレートを確かめてから、配信を開き直してください。配信用の ASIO デバイスを選び直しても、ネイティブで開けることがあります。" +
                            (NativeAudioFailureAdvice.AsioHint(audio.BroadcastAsioManagedReason) is { } hint
                                ? " " + hint : "")));
                }
                else if (string.Equals(audio.BroadcastAsioRoute, "Managed", StringComparison.OrdinalIgnoreCase))
                {
                    result.Findings.Add(Finding(InfoSeverity,
                        "local-native-asio-broadcast-not-applicable", "配信 (ASIO) は C# 経路で動いています",
                        $"この構成ではネイティブ ASIO 配信を使いません: {audio.BroadcastAsioManagedReason ?? "不明"}。",
                        "useNativeAsioBroadcast / useNativeAudioCore を有効にするとネイティブで動きます。"));
                }
            }
            // The same-hardware check always runs last and applies its own gates.
            AddBroadcastSameHardwareFinding(result, audio);
        }
        /// <summary>
        /// Warns when the monitor uses ASIO and the broadcast output uses WASAPI on a device whose
        /// name suggests the same hardware. The text adds the measurable output delay when native
        /// render data exists, and notes when the broadcast is muted.
        /// </summary>
        private static void AddBroadcastSameHardwareFinding(LocalDiagnosisResult result, AudioDiagnostics audio)
        {
            // この警告が意味を持つのは、モニター (耳に戻す経路) が ASIO を使っているときだけ。
            // 機器の「モニター 1-2」のような既定の受け皿は ASIO と関係ないので対象外。
            if (!string.Equals(audio.MonitorBackendKind, "Asio", StringComparison.OrdinalIgnoreCase)) return;
            // The broadcast output must also be active. Otherwise there is no second playback to
            // hear twice.
            if (!audio.BroadcastRoleEnabled || !audio.WasapiRunning) return;
            // 配信の出口が ASIO のときは、出口も同じ機器の 2 つめの経路になる (この警告の対象外)。
            if (!string.Equals(audio.BroadcastBackendKind, "Wasapi", StringComparison.OrdinalIgnoreCase)) return;

            // 実際に開けた機器で比べる。名前の語の重なりは「本当にあり得るか」の裏取り。
            string monitorName = !string.IsNullOrWhiteSpace(audio.MonitorOpenedDevice)
                ? audio.MonitorOpenedDevice : audio.AsioDevice;
            // The device actually opened is preferred; the configured WASAPI device is used only
            // when the opened name is blank.
            string broadcastName = !string.IsNullOrWhiteSpace(audio.BroadcastOpenedDevice)
                ? audio.BroadcastOpenedDevice : audio.ConfiguredWasapiSettings.Device;
            // Name matching decides everything here: if LikelySameHardware says no, no finding is
            // added.
            if (!BroadcastSameHardwareGuide.LikelySameHardware(monitorName, broadcastName)) return;

            // A zero or negative sample rate falls back to 48000, which also keeps the millisecond
            // divisions below away from division by zero.
            int rate = audio.SampleRate > 0 ? audio.SampleRate : 48000;
            var message = new StringBuilder();
            message.Append($"モニター (耳) は ASIO「{monitorName}」、配信・録音の出口は WASAPI「{broadcastName}」で、名前から同じ機器のようです")
                .Append($" (共通の語「{BroadcastSameHardwareGuide.SharedModelWord(monitorName, broadcastName)}」)。")
                .Append("機器の中で ASIO と WASAPI の再生が足される機器 (RME の TotalMix など) では、")
                .Append("自分の声と BGM がヘッドホンへ 2 回届きます。");
            // The delay sentence is added only on native render with a known endpoint buffer size,
            // since both figures come from the native counters.
            if (audio.BroadcastNativeRender && audio.NativeWasapiEndpointBufferFrames > 0)
            {
                // このアプリが直接測れる遅れ (水位 + 機器のバッファ) だけ書く。機器内ミキサーの遅延は測れない。
                double waterMs = audio.NativeWasapiRingFillFrames * 1000.0 / rate;
                // For example, at 48000 Hz, a ring fill of 960 frames gives 20 ms and an endpoint
                // buffer of 480 frames gives 10 ms, so the text states about 30 ms.
                double bufferMs = audio.NativeWasapiEndpointBufferFrames * 1000.0 / rate;
                message.Append($"配信の出口の遅れは約 {waterMs + bufferMs:F0}ms (出力リング {waterMs:F0}ms + 機器のバッファ {bufferMs:F0}ms) で、")
                    .Append("2 回目はこの分だけ遅れて聞こえます。");
            }
            // Muting does not suppress the warning. It only adds a note that the second copy is
            // silent for now.
            if (audio.BroadcastMuted)
            {
                message.Append("今は配信をミュートしているので、2 回目は鳴っていません。");
            }
            result.Findings.Add(Finding(WarningSeverity, "local-broadcast-same-hardware",
                "配信の出口がモニターと同じ機器のようです (自分の声が遅れて 2 回聞こえることがあります)",
                message.ToString(),
                "OBS などへ送るなら、配信・録音の出力に VB-CABLE などの仮想ケーブルを選んでください。機器の設定 (TotalMix のループバックなど) でヘッドホンと別の出力へ回しているなら、このままで構いません。"));
        }
        /// <summary>
        /// Reports low-water rebuffer trips and SYNC delay-step events. Both share one time window,
        /// and each part adds at most one finding chosen by priority.
        /// </summary>
        private static void AddLowWaterAndDelayStepFindings(
            LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, AudioDiagnostics audio)
        {
            // Later code reads element 0 as the latest event and labels the lists newest first, so
            // it relies on the events arriving newest first.
            List<WasapiLowWaterEventDiagnostics> allLowWater = AfterReset(
                audio.WasapiLowWaterEvents, e => e.UnixMs);
            // The window starts at the later of capture time minus 300000 ms and the reset time.
            // For example, with a capture at 1,000,000 ms and a reset at 800,000 ms, it starts at
            // 800,000; with a reset at 600,000, it starts at 700,000.
            long lowWaterWindowStartMs = Math.Max(
                snapshot.CapturedAtUnixMs - 300_000, DiagnosticsResetBaseline.ResetAtUnixMs);
            List<WasapiLowWaterEventDiagnostics> lowWaterRecent = allLowWater
                .Where(e => e.UnixMs >= lowWaterWindowStartMs)
                .ToList();
            // When no grace end is known, no trip is treated as a startup trip.
            long? graceUntilMs = StartupGraceUntilUnixMs(snapshot);
            // Only events of kind "trip" are counted. Other kinds still show up in the event lists
            // printed below.
            List<WasapiLowWaterEventDiagnostics> allTrips = lowWaterRecent.Where(e => e.Kind == "trip").ToList();
            List<WasapiLowWaterEventDiagnostics> startupTrips = graceUntilMs.HasValue
                ? allTrips.Where(e => e.UnixMs < graceUntilMs.Value).ToList()
                : new List<WasapiLowWaterEventDiagnostics>();
            // 供給を止めているローカル音源の trip は、起動直後を除いたうえで別扱いにする。
            List<WasapiLowWaterEventDiagnostics> idleLocalTrips = allTrips
                .Where(e => !graceUntilMs.HasValue || e.UnixMs >= graceUntilMs.Value)
                .Where(IsIdleLocalStreamTrip)
                .ToList();
            // The startup trips (before the grace end) and the idle trips (at or after it) do not
            // overlap, so the subtraction leaves the steady trips. For example, 7 trips with 2 at
            // startup and 3 idle leave 2 steady.
            int steadyTripCount = allTrips.Count - startupTrips.Count - idleLocalTrips.Count;
            // Priority is steady warning, then startup info, then idle info, then older history.
            // Only the first case that applies is reported.
            if (steadyTripCount > 0)
            {
                var message = new StringBuilder();
                message.Append($"直近5分に{BroadcastRole(audio)}の音切れ (low-water リバッファ) が {steadyTripCount}件あります。");
                if (startupTrips.Count > 0)
                {
                    message.Append($" (ほかに起動直後 {StartupGraceSec} 秒以内の立ち上がり {startupTrips.Count}件は除外)");
                }
                if (idleLocalTrips.Count > 0)
                {
                    message.Append($" (ほかに供給を止めているローカル音源 {idleLocalTrips.Count}件は除外)");
                }
                message.Append("\nイベント一覧 (新しい順):");
                // The list prints every recent low-water event of any kind, not just the trips
                // that were counted.
                foreach (WasapiLowWaterEventDiagnostics e in lowWaterRecent)
                {
                    message.Append('\n').Append(FormatLowWaterEvent(e));
                }
                result.Findings.Add(Finding(WarningSeverity, "local-wasapi-low-water-trip",
                    $"{BroadcastRole(audio)}に音切れ (low-water リバッファ) の記録があります",
                    message.ToString(),
                    (audio.AsioStatsFromNativePump
                        ? "音切れの enqueue 停止時間が大きい場合は、出力へ音を渡す C# 側が止まっています。ネイティブ経路では ASIO 締切超過を判定していない (超過履歴は常に空) ため、突き合わせるのは「GC・ストール監視」のイベント時刻と、「C# 側の供給が遅れることがあります」(または「ASIO ドライバがまとめて配信しています」) の遅刻件数・最大 gap です。GC の時刻と合わないなら GC 以外の停止 (他アプリ・ドライバ・ディスク) を疑ってください。"
                        : "音切れの enqueue 停止時間が大きい場合は ASIO→WASAPI feed の停止が原因です。ASIO 締切超過履歴と時刻を突き合わせて GC/CPU 負荷を確認してください。")
                    + $"恒常的に発生する場合は、設定画面「配信・録音出力」の配信受信バッファ (broadcastReceiveBufferMs) を増やしてください。"));
            }
            else if (startupTrips.Count > 0)
            {
                var message = new StringBuilder();
                message.Append($"{BroadcastRole(audio)}の音切れ (low-water リバッファ) が {startupTrips.Count}件ありますが、")
                    .Append($"いずれも起動から {StartupGraceSec} 秒以内の立ち上がりです。警告にはしません。");
                message.Append("\nイベント一覧 (新しい順):");
                foreach (WasapiLowWaterEventDiagnostics e in lowWaterRecent)
                {
                    message.Append('\n').Append(FormatLowWaterEvent(e));
                }
                result.Findings.Add(Finding(InfoSeverity, "local-wasapi-low-water-startup",
                    $"起動直後に{BroadcastRole(audio)}の音切れがありました (立ち上がりの過渡)",
                    message.ToString(),
                    "出力デバイスを開いてから ASIO の供給が追いつくまでの一度きりの音切れです。落ち着いてからも繰り返すようなら、そのときに自己診断を実行すると警告として出ます。"));
            }
            else if (idleLocalTrips.Count > 0)
            {
                // 流れている音が無かったのに low-water trip が出た: 原因は「音切れ」ではなく「音を止めたこと」。
                var message = new StringBuilder();
                message.Append($"直近5分の音切れ {idleLocalTrips.Count}件は、いずれも供給を止めているローカル音源")
                    .Append(" (BGM・メトロノーム・効果音など) のものです。止めれば出力側のプリバッファは必ず枯れます")
                    .Append("が、流れているのは無音なので聞こえる実害はありません。");
                message.Append("\nイベント一覧 (新しい順):");
                foreach (WasapiLowWaterEventDiagnostics e in lowWaterRecent)
                {
                    message.Append('\n').Append(FormatLowWaterEvent(e));
                }
                result.Findings.Add(Finding(InfoSeverity,
                    "local-wasapi-low-water-idle-local",
                    $"{BroadcastRole(audio)}の音切れは「音を止めたこと」によるものだけです",
                    message.ToString(),
                    $"trip 時点の直近5秒に {LowWaterIdleEnqueueSamples:N0} サンプル未満しか供給が無かったものを、この分類に入れています。鳴らしている最中の音切れは警告として出ます。"));
            }
            else if (allLowWater.Count > 0)
            {
                // The age is clamped to zero when the newest event carries a later timestamp than
                // the capture.
                long ageSec = Math.Max(0, (snapshot.CapturedAtUnixMs - allLowWater[0].UnixMs) / 1000);
                result.Findings.Add(Finding(InfoSeverity, "local-wasapi-low-water-old",
                    $"直近5分に{BroadcastRole(audio)}の音切れはありません (過去の履歴あり)",
                    $"直近のイベント: {FormatLowWaterEvent(allLowWater[0])} ({ageSec}秒前)。履歴 {allLowWater.Count}件は自己診断結果コピー (Markdown) に全件含まれます。",
                    "音切れ発生の直後に自己診断を実行すると、過去5分間の全件が一覧表示されます。"));
            }
            // Delay-step events use the same reset filter and five-minute window start as the
            // low-water events.
            List<DelayStepEventDiagnostics> allDelaySteps = AfterReset(
                audio.DelayStepEvents, e => e.UnixMs);
            List<DelayStepEventDiagnostics> delayRecent = allDelaySteps
                .Where(e => e.UnixMs >= lowWaterWindowStartMs)
                .ToList();
            // Every kind except "recover" counts as a step. Drops and rebuffers are counted apart,
            // so their sum can be lower if other kinds appear.
            int stepEvents = delayRecent.Count(e => e.Kind != "recover");
            if (stepEvents > 0)
            {
                int drops = delayRecent.Count(e => e.Kind == "drop");
                int rebuffers = delayRecent.Count(e => e.Kind == "rebuffer");
                var message = new StringBuilder();
                message.Append($"直近5分に SYNC 大変更の即時適用が {stepEvents}件あります ")
                    .Append($"(減少=即時drop {drops}件 / 増加=貯め直し {rebuffers}件)。");
                message.Append("\nイベント一覧 (新しい順):");
                foreach (DelayStepEventDiagnostics e in delayRecent)
                {
                    message.Append('\n').Append(FormatDelayStepEvent(e));
                }
                // Six or more steps in the window raise the severity to warning and switch the
                // finding id.
                bool frequent = stepEvents >= 6;
                result.Findings.Add(Finding(
                    frequent ? WarningSeverity : InfoSeverity,
                    frequent ? "local-sync-delay-step-frequent" : "local-sync-delay-step",
                    frequent
                        ? "SYNC 大変更の即時適用が頻発しています (操作していない場合は要調査)"
                        : "SYNC 大変更の即時適用 (delay-step) の記録があります",
                    message.ToString(),
                    "SYNC 切替・基準変更・手動補正の直後の記録であれば正常な動作ログです。操作していないのに発生する場合は ProbeRtt (SYNC 遅延の元) が 10ms 超動いています。メンバーの RTT 表示が安定しているか、相手側の負荷 (GC/CPU) や回線変動を確認してください。恒常的に頻発する場合は DelayStepEscalationSamples (480) の引き上げを検討します (Doc/sync_precision_improvement_2026-07.md P6)。"));
            }
            else if (allDelaySteps.Count > 0)
            {
                // As with low-water history, element 0 is taken as the latest event and its age is
                // clamped at zero.
                long ageSec = Math.Max(0, (snapshot.CapturedAtUnixMs - allDelaySteps[0].UnixMs) / 1000);
                result.Findings.Add(Finding(InfoSeverity, "local-sync-delay-step-old",
                    "直近5分に SYNC 大変更の即時適用はありません (過去の履歴あり)",
                    $"直近のイベント: {FormatDelayStepEvent(allDelaySteps[0])} ({ageSec}秒前)。履歴 {allDelaySteps.Count}件は自己診断結果コピー (Markdown) に全件含まれます。",
                    "SYNC 切替の反映を確認する場合は、操作直後に自己診断を実行すると対象ストリームと適用量が一覧表示されます。"));
            }
        }
        /// <summary>
        /// Checks whether the WASAPI output clock drifts from real time, and whether peer streams
        /// arrive at a rate different from a local reference stream. It uses the 60-second drift of
        /// the streams in the managed "wasapi" mixer.
        /// </summary>
        private static void AddWasapiDriftFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
        {
            AudioDiagnostics audio = snapshot.Audio;
            MixerDiagnostics wasapi = snapshot.Mixers.FirstOrDefault(m =>
                string.Equals(m.Name, "wasapi", StringComparison.OrdinalIgnoreCase) && m.Exists);
            // Without an existing "wasapi" mixer there are no streams to measure, so no drift
            // finding is possible.
            if (wasapi is null)
            {
                return;
            }

            // 参照ストリームは、測定済みのローカル参照候補のうち ppm の絶対値が一番小さいものを使う。
            StreamDiagnostics reference = wasapi.Streams
                .Where(s => DeviceDriftReferenceStreams.Contains(s.Name) && DriftMeasured(s))
                .OrderBy(s => Math.Abs(s.DriftPpm60s))
                .FirstOrDefault();

            // 相手の到着 drift は参照ストリームとの差で見る。ローカルで供給するストリームは除く。
            if (reference is not null)
            {
                // Peer drift is each non-local stream's drift minus the reference drift, so a
                // shared device offset cancels out. For example, a reference at +20 ppm and a peer
                // at +350 ppm give a delta of 330 ppm. The list is sorted by size, largest first.
                List<(StreamDiagnostics Stream, double DeltaPpm)> arrival = wasapi.Streams
                    .Where(s => !LocallyFedStreams.Contains(s.Name) && DriftMeasured(s))
                    .Select(s => (Stream: s, DeltaPpm: s.DriftPpm60s - reference.DriftPpm60s))
                    .Where(x => Math.Abs(x.DeltaPpm) >= PeerArrivalDriftWarnPpm)
                    .OrderByDescending(x => Math.Abs(x.DeltaPpm))
                    .ToList();
                if (arrival.Count > 0)
                {
                    result.Findings.Add(PeerArrivalFinding(snapshot, arrival, reference));
                }
            }
            // 参照ストリームがあればその生値で、無ければ絶対値最大のストリームでデバイスのずれを判定する。
            StreamDiagnostics abnormal = reference is not null
                ? (Math.Abs(reference.DriftPpm60s) > WasapiDeviceDriftWarnPpm ? reference : null)
                : wasapi.Streams
                    .Where(s => Math.Abs(s.DriftPpm60s) > WasapiDeviceDriftWarnPpm)
                    .OrderByDescending(s => Math.Abs(s.DriftPpm60s))
                    .FirstOrDefault();
            // If no reference exceeds the device limit, or, without a reference, no stream does,
            // the check ends after any peer finding.
            if (abnormal is null)
            {
                return;
            }

            // The ratio divides by the peer-arrival threshold, not by WasapiDeviceDriftWarnPpm.
            // The sign decides the wording: positive drift is described as slower consumption with
            // a growing queue.
            double ppm = abnormal.DriftPpm60s;
            double ratio = Math.Abs(ppm) / PeerArrivalDriftWarnPpm;
            string direction = ppm > 0 ? "遅く" : "速く";
            // The overrun count in the message adds up every stream in the mixer, not only the
            // abnormal one.
            long overruns = wasapi.Streams.Sum(s => s.Overruns);

            // 参照ストリームで測った場合はその旨を、相手の列だけで測った場合は回線欠番の可能性を補足する。
            // ローカル音源は自機の耳へだけ届くので相手の欠番は原理的に起きない = 補足を付けない。
            string contextNote = reference is not null
                ? $"{StreamLabel(reference.Name)} の列で測った値です。"
                : LocallyFedStreams.Contains(abnormal.Name)
                    ? ""
                : $"ただしこの値は相手「{abnormal.Name}」の列だけで測っています。" +
                  $"相手から届く音が回線で欠けても同じ形になるため、" +
                  $"デバイスのずれとは断定できません (受信の欠番 累積 {abnormal.SeqSkipCount:N0} パケット)。";
            // The context note is empty when the abnormal stream is locally fed and no reference
            // exists.
            result.Findings.Add(Finding(WarningSeverity, "local-wasapi-device-drift",
                $"{BroadcastRole(audio)}のデバイスが実時間からずれています (音の破棄/無音の原因)",
                $"{BroadcastRole(audio)}の消費レートが実時間より {ratio:F1}% {direction} (drift {ppm:+0;-0}ppm、正常は ±200ppm 程度)。" +
                (ppm > 0
                    ? $"キューが膨張し続け、上限で数百 ms 単位の一括破棄 (overrun 累計 {overruns} 回) が周期的に発生します。"
                    : $"キューが枯渇方向に流れ、無音やリバッファが発生しやすくなります。") +
                "underrun や音切れカウンタには乗らないタイプの劣化です。" + contextNote,
                "仮想ドライバ (SYNCROOM 等) を出力先にしている場合は、受け側アプリの起動状態を確認するか、配信の出力先を物理デバイスへ変更してください。デバイス側を直さない限り、アプリは音声を間引いて追従するため音質は劣化したままです。"));
        }
        /// <summary>
        /// A stream whose 60-second value is not flagged valid still counts as measured if its
        /// value is non-zero. A stream with an exact zero and no valid flag is skipped.
        /// </summary>
        private static bool DriftMeasured(StreamDiagnostics s)
        {
            // 60 秒 drift が有効か、値が 0 でなければ測定済みとみなす。
            return s.DriftValid60s || s.DriftPpm60s != 0.0;
        }
        /// <summary>
        /// The match ignores case, and names outside the list come back unchanged.
        /// </summary>
        private static string StreamLabel(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "local": return "自分のマイク (local)";
                case "sfx": return "効果音 (sfx)";
                case "click": return "メトロノーム (click)";
                case "chime": return "入退室音 (chime)";
                case "bgm": return "BGM (bgm)";
                case "bgm_guide": return "ガイド (bgm_guide)";
                default: return name;
            }
        }
        #endregion
    }
}
