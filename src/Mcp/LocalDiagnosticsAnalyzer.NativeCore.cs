/*
 * Turns the native audio core's counters into user-facing findings (Japanese title, detail text
 * and advice) that are appended to the local diagnosis result. AddNativeCoreActiveFindings checks,
 * in a fixed order, the pump, the HostMix lane, send path, BGM lanes, capture overruns, callback
 * deadlines, PLC, allocations and torn reads; send-path checks run only while the send path is
 * active. AddNativeStartFailureFindings reports a failed start and hands a running WASAPI duplex
 * to AddWasapiCaptureShortFinding. Most counters are read through Since with a key equal to, or
 * derived from, the finding id. PumpPeriodMs and PumpMaxGapAtStartup are shared by the pump check
 * and DriverBurstFinding so both judge the startup gap the same way.
 */
using System.Linq;
using System.Text;

namespace PribeZa.Mcp;

public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// Every check here appends independently, so one snapshot can yield many findings; the order
    /// of the Add calls is the order they appear in the result.
    /// </summary>
    private static void AddNativeCoreActiveFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, AudioDiagnostics audio, NativeAudioCoreDiagnostics nac)
    {
        // When the native core is not running, none of its counters are reported here, not even
        // cumulative ones.
        if (!nac.Active) return;

        // Requires at least one callback, so a core that has not yet run an audio block is not
        // reported as missing its strip parameters.
        if (nac.StripParamsApplied == 0 && nac.CallbackCount > 0)
        {
            result.Findings.Add(Finding("error", "local-native-strip-not-applied", "ネイティブ側にストリップ設定が渡っていません",
                $"callback は {nac.CallbackCount:N0} 回回っていますが、stripParamsApplied=0 です。" + " EQ・コンプ・ゲートが素通しになっています。",
                "設定画面で値を動かしても変わらないなら不具合です。開発者へ startup.log と併せて連絡してください。"));
        }

        // 起動直後の 1 回はポンプの遅刻に数えない
        var startupGap = PumpMaxGapAtStartup(audio, nac);
        // Subtracts the one late block that PumpMaxGapAtStartup attributes to startup. Example:
        // PumpLateBlocks 3 with a startup gap gives 2. With 0 late blocks and a startup gap the
        // result is -1, which the > 0 test below rejects.
        var lateBlocks = nac.PumpLateBlocks - (startupGap ? 1 : 0);
        if (nac.PumpBlocks > 0 && lateBlocks > 0)
        {
            // Late blocks as a percentage of all pump blocks; PumpBlocks > 0 is already checked,
            // so the division is defined.
            var latePct = lateBlocks * 100d / nac.PumpBlocks;
            var periodMs = PumpPeriodMs(audio);
            // Seconds of audio the pump has covered in block mode. Example: 1,000 blocks at 5.33
            // ms is about 5.3 s.
            var blockSpanSec = nac.PumpBlocks * periodMs / 1000d;
            // A zero period (unknown rate or buffer) never counts as a short span, so the rate is
            // then trusted as it stands.
            var shortSpan = periodMs > 0d && blockSpanSec < PumpLateMinBlockSpanSec;
            var bgmProgramActive = nac.BgmProgramState == "active";
            // Converts the program ring fill into milliseconds of lookahead for the impact text.
            // Example: 9,600 frames at 48 kHz is 200 ms; it falls back to 0 when the sample rate
            // is unknown.
            var lookaheadMs = audio.SampleRate > 0 ? nac.BgmProgramRingFillFrames * 1000d / audio.SampleRate : 0d;

            string impact;
            // The impact sentence depends on which paths are native: with the monitor path native,
            // the peer voice and own monitor are unaffected; native Tx UDP also spares sending,
            // and an active BGM program ring adds the lookahead figure.
            if (nac.MonitorPathActive)
            {
                if (nac.NativeTxUdpActive)
                    impact = bgmProgramActive
                        ? $"自分の声のモニター・相手の声・送信UDPはネイティブ側なので切れません。BGM も Program Ring の約 {lookaheadMs:F0}ms 先読みで保護されています。影響するのは録音・波形取得です。"
                        : "自分の声のモニター・相手の声・送信UDPはネイティブ側なので切れません。影響するのは BGM・録音です。";
                else
                    impact = bgmProgramActive
                        ? $"自分の声のモニター・相手の声と BGM はネイティブ側です。BGM は Program Ring の約 {lookaheadMs:F0}ms 先読みで保護されていますが、managed送信・録音は遅刻の影響を受けます。"
                        : "自分の声のモニターと相手の声はネイティブ側なので切れません。影響するのは BGM・managed送信・録音です。";
            }
            else
            {
                // With the monitor path on the C# HostMix route, peer voice is at risk; only the
                // sending half varies with native Tx UDP.
                impact = nac.NativeTxUdpActive
                    ? "送信UDPはネイティブ側なので影響しませんが、相手の声は C# 経路 (HostMix) のため遅刻が続くと途切れます。"
                    : "相手の声と managed送信が C# 経路を通るため、遅刻が続くと途切れます。";
            }

            // 遅刻のほとんどがドライバ側の callback 間隔超過で説明できるなら、ドライバのまとめ配信として扱う
            if (nac.Xruns > 0 && nac.CallbackCount > 0 && nac.Xruns >= lateBlocks * 0.8)
            {
                // Xruns cover at least 80% of the late blocks, so the lateness is reported as
                // driver burst delivery instead. Example: 100 late blocks and 85 xruns meet the 80
                // threshold.
                result.Findings.Add(DriverBurstFinding(audio, nac, lateBlocks, latePct));
            }
            else
            {
                // Warns only at 1% or more late blocks over a span long enough to trust; otherwise
                // the finding stays informational.
                var warn = latePct >= 1d && !shortSpan;
                // Advice precedence: a short span comes first, then an active BGM program ring,
                // then the rate, with low-rate advice pointing at HostMix underruns.
                var advice = shortSpan
                    ? $"ポンプがブロックモードで回ったのは {nac.PumpBlocks:N0} ブロック (約 {blockSpanSec:F1} 秒) だけで、率は当てになりません。" + "HostMix / BGM の underrun が 0 なら対処は不要です。"
                    : bgmProgramActive
                        ? "BGM Program Ring の残量と underrun 件数を確認してください。underrun=0 なら BGM は先読みに吸収されています。録音・波形取得は別途影響を確認してください。"
                        : latePct >= 1d
                            ? "録音・波形取得・同期テストや他アプリの負荷を止めて改善するか確認してください。"
                            : "頻度は低めですが、HostMix への先出しは既定 0ms なので遅刻はそのまま途切れになりえます。HostMix の underrun 件数と併せて見てください。";
                // The detail text states whether the startup gap was excluded and, when xruns
                // exist, how many late blocks the driver alone can explain.
                result.Findings.Add(Finding(warn ? WarningSeverity : InfoSeverity, "local-native-pump-late", "C# 側の供給が遅れることがあります",
                    $"ポンプの遅刻 {lateBlocks:N0}/{nac.PumpBlocks:N0} ({latePct:F3}%) / "
                    + (startupGap ? $"起動直後の 1 回 (最大 {nac.PumpMaxGapMs:F2}ms) は立ち上がりの跡として数えていません" : $"最大 {nac.PumpMaxGapMs:F2}ms")
                    + (nac.Xruns > 0 ? $" (うちドライバ側の callback 間隔超過で説明できるのは {nac.Xruns:N0} 回まで。残りは C# 側の遅れです)" : "")
                    + "。" + impact,
                    advice));
            }
        }

        // Writes into a disabled HostMix lane are reported as an error whenever Since returns a
        // positive count.
        var hostMixDisabledWrites = Since("local-native-hostmix-disabled", nac.HostMixWritesWhileDisabled);
        if (hostMixDisabledWrites > 0)
        {
            result.Findings.Add(Finding("error", "local-native-hostmix-disabled", "相手の声と BGM がネイティブへ渡っていません",
                $"HostMix レーンが無効なのに {hostMixDisabledWrites:N0} 回書き込まれています。" + " 相手の声も自分の BGM も聞こえない状態です (送信とレベルメーターは正常に見えます)。",
                "アプリの不具合です。開発者へ startup.log と併せて連絡してください。"));
        }

        var hostMixUnderruns = Since("local-native-hostmix-underrun", nac.HostMixUnderruns);
        // HostMixBlocks > 0 keeps the underrun finding to sessions where HostMix actually played
        // blocks.
        if (hostMixUnderruns > 0 && nac.HostMixBlocks > 0)
        {
            result.Findings.Add(Finding(InfoSeverity, "local-native-hostmix-underrun", MonitorRole(audio) + ": 相手の声の供給が枯れています",
                $"HostMix レーンの underrun が {hostMixUnderruns:N0} 回" + $" (HostMix で鳴らしたブロック {nac.HostMixBlocks:N0})。" + " C# 側の供給が間に合っていません。",
                "他アプリの負荷、録音・波形取得・同期テストを止めて改善するか確認してください。"));
        }

        // Detail lists why binding the native peer sink failed, and the current error only while
        // the sink is unbound.
        var hostMixFallbacks = Since("local-native-monitor-path-fallback", nac.HostMixFallbacks);
        if (hostMixFallbacks > 0)
        {
            result.Findings.Add(Finding(WarningSeverity, "local-native-monitor-path-fallback", "相手の声のミックスが C# 経路へ戻ったことがあります",
                $"ネイティブ経路から HostMix へ {hostMixFallbacks:N0} 回戻りました"
                + $" (音声コアの開始以降。最後はブロック {nac.MonitorPathLastSwitchBlock:N0} / 現在は {(nac.MonitorPathActive ? "ネイティブ" : "C# (HostMix)")})。"
                + $" 結べなかった内訳: 受信ホスト停止 {nac.BindNgNotRunning:N0} 回 /"
                + $" 未起動 {nac.BindNgNoObject:N0} 回 / bind 失敗 {nac.BindNgFailed:N0} 回。"
                + (nac.PeerSinkBound ? "" : " 今結べていない理由: " + nac.PeerSinkError),
                "設定「IPv4 専用」の切り替えでネットワークを作り直した直後であれば正常です。 心当たりがないのに戻る場合は開発者へ startup.log と併せて連絡してください。"));
        }

        // Everything inside this block, including the BGM program and send-lane checks, is skipped
        // when the native send path is off.
        if (nac.SendPathActive)
        {
            var txDropped = Since("local-native-tx-stale-drop", nac.TxDroppedFrames);
            if (txDropped > 0)
            {
                result.Findings.Add(Finding(WarningSeverity, "local-native-tx-stale-drop", "古くなった送信音を捨てています",
                    $"{txDropped:N0} frames 破棄 " + $"(リング残 {nac.TxOldestAgeMs}ms / 粒度 {nac.TxCanonicalFrames})。"
                    + (nac.NativeTxUdpActive ? " ネイティブ送信スレッドの取り出しが間に合わず、40ms より古い音を捨てました。" : " C# 側の取り出しが間に合わず、40ms より古い音を捨てました。"),
                    nac.NativeTxUdpActive
                        ? "相手に一瞬の途切れとして届きます。native Tx の threadLate・sendto失敗・リング深度を確認してください。"
                        : "相手に一瞬の途切れとして届きます。他アプリの負荷や録音・波形取得を止めて改善するか確認してください。"));
            }

            // Overruns mean writes did not fit in the send ring; the fill and capacity are shown
            // so the state at snapshot time can be compared.
            var txOverruns = Since("local-native-tx-overrun", nac.TxOverruns);
            if (txOverruns > 0)
            {
                result.Findings.Add(Finding(WarningSeverity, "local-native-tx-overrun", "送信リングが溢れています",
                    $"{txOverruns:N0} 回。書き込めなかったぶんは失われます " + $"(残 {nac.TxRingFillFrames:N0}/{nac.TxRingCapacityFrames:N0} frames)。",
                    "送信の取り出しが長時間止まっています。開発者へ連絡してください。"));
            }

            // Fires from 30 ms of queued audio, below the 40 ms the message names as the drop
            // threshold, so a growing backlog shows before the stale-drop finding.
            if (nac.TxOldestAgeMs >= 30)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-tx-backlog", "送信の取り出しが遅れ気味です",
                    $"リングに {nac.TxOldestAgeMs}ms 分溜まっています " + "(捨てる閾値は 40ms)。",
                    "この値が下がらない場合、送信が実時間に追いついていません。"));
            }

            // Native UDP send counters matter only when the native thread owns UDP transmission.
            if (nac.NativeTxUdpActive)
            {
                var routeFailures = Since("local-native-tx-route-delivery-failure", nac.NativeTxRouteDeliveryFailures);
                var primaryFailures = Since("local-native-tx-primary-send-failure", nac.NativeTxPrimarySendFailures);
                var candidateFailures = Since("local-native-tx-candidate-send-failure", nac.NativeTxCandidateSendFailures);
                // Only undelivered route packets trigger the finding; primary and candidate sendto
                // failures are summed purely for the detail text.
                if (routeFailures > 0)
                {
                    var sendFailures = primaryFailures + candidateFailures;
                    result.Findings.Add(Finding(WarningSeverity, "local-native-tx-send-failure", "ネイティブ音声UDP送信に失敗しています",
                        $"主経路で未配達 {routeFailures:N0} route-packets / "
                        + $"主送信候補 sendto 失敗 {sendFailures:N0} 回 "
                        + $"(active {primaryFailures:N0} / 未確定候補 {candidateFailures:N0}) / "
                        + $"最終 WSA {nac.NativeTxLastWsaError}。"
                        + $" 送信済み {nac.NativeTxDatagramsSent:N0} datagrams。",
                        "ソケットの再作成、ネットワーク切断、宛先アドレスを確認してください。"));
                }

                var noDestination = Since("local-native-tx-no-destination", nac.NativeTxNoDestinationPackets);
                // Peers are members other than the local one; with no peers, packets without a
                // destination are expected and not reported.
                var hasPeers = snapshot.Members.Any(m => !m.IsMe);
                if (noDestination > 0 && hasPeers && nac.NativeTxRouteCount == 0)
                {
                    result.Findings.Add(Finding(WarningSeverity, "local-native-tx-no-destination", "送信音声の有効な宛先がありません",
                        $"宛先なし {noDestination:N0} packets / route {nac.NativeTxRouteCount} /" + $" endpoint {nac.NativeTxEndpointCount}。",
                        "メンバーの LAN/公開IPv4/IPv6 情報と経路スナップショットを確認してください。"));
                }
            }

            var bgmProgramUnderruns = Since("local-native-bgm-program-underrun", nac.BgmProgramUnderruns);
            // Program ring underruns count only while the program state is "active"; the send-lane
            // underrun check below requires the opposite state, so at most one of the two appears.
            if (bgmProgramUnderruns > 0 && nac.BgmProgramState == "active")
            {
                result.Findings.Add(Finding(WarningSeverity, "local-native-bgm-program-underrun", "ネイティブBGM先読みを使い切っています",
                    $"underrun {bgmProgramUnderruns:N0} 回 / 残 {nac.BgmProgramRingFillFrames:N0}/{nac.BgmProgramRingCapacityFrames:N0} frames。" + " モニターと相手送信のBGMが一瞬途切れます。",
                    "約1秒を超えてBGM workerが停止しています。GC停止、ディスク、速度・キー処理の負荷を確認してください。"));
            }

            var bgmProgramFallbacks = Since("local-native-bgm-program-fallback", nac.BgmProgramFallbacks);
            if (bgmProgramFallbacks > 0)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-bgm-program-fallback", "BGMを従来のC#供給経路へ戻しました",
                    $"fallback {bgmProgramFallbacks:N0} 回 / 現在 {nac.BgmProgramState}。",
                    "ネイティブリングの初期化・リセット・書き込み診断を確認してください。"));
            }

            var bgmSendUnderruns = Since("local-native-bgmsend-underrun", nac.BgmSendUnderruns);
            if (bgmSendUnderruns > 0 && nac.BgmProgramState != "active")
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-bgmsend-underrun", "送信音声レーンのバッファ不足の記録があります",
                    $"不足した処理ブロックの累積 {bgmSendUnderruns:N0} 回。" + " このレーンは伴奏・効果音などで共有し、無音を供給している間も数えます。発生時の発音状態を記録していないため、聞こえる音切れの回数は判定できません。",
                    "相手に届く伴奏・効果音が途切れた場合は、その時刻と供給処理の遅刻を照合してください。現在の音量が0でも、過去の不足が無音中だったとは限りません。"));
            }

            var bgmSendDoubleWrites = Since("local-native-bgmsend-double-write", nac.BgmSendDoubleWriteBlocks);
            if (bgmSendDoubleWrites > 0)
            {
                result.Findings.Add(Finding(WarningSeverity, "local-native-bgmsend-double-write", "送信レーンへ 1 ブロックに 2 回書いています",
                    $"{bgmSendDoubleWrites:N0} ブロック。1 消費に 2 供給になるため送信レーンが" + "膨らみ、相手のところで伴奏だけが遅れます (不変条件違反)。",
                    "開発者へ連絡してください。エコー返しと BGM・効果音の排他が効いていない可能性があります。"));
            }

            var echoSuppressed = Since("local-native-bgmsend-echo-exclusive", nac.BgmSendEchoSuppressedBlocks);
            if (echoSuppressed > 0)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-bgmsend-echo-exclusive", "エコー返し中は BGM・効果音を相手へ送っていません",
                    $"{echoSuppressed:N0} ブロック見送りました。" + " 送信レーンはエコー返しが占有しています (1 ブロック 1 ライターの不変条件)。 自分の耳と録音・配信には入るので、鳴らしている側からは気づけません。",
                    "SYNC 検証のための仕様です。検証が終わったら Sync Monitor の「エコー返し」を外してください。"));
            }

            var bgmSendTrimmed = Since("local-native-bgmsend-trim", nac.BgmSendTrimmedFrames);
            // Needs a known sample rate to turn trimmed frames into milliseconds; with rate 0 the
            // finding is not produced at all.
            if (bgmSendTrimmed > 0 && audio.SampleRate > 0)
            {
                result.Findings.Add(Finding(InfoSeverity, "local-native-bgmsend-trim", "送信音声レーンの滞留を調整した記録があります",
                    $"{bgmSendTrimmed:N0} frames " + $"({bgmSendTrimmed * 1000d / audio.SampleRate:F0}ms) 破棄。" + " 上限を超えた滞留を減らすため、供給を見送った量です。無音も含むため、この時間分の伴奏が欠けたことを意味しません。",
                    "伴奏・効果音への影響はこの累積値だけでは判定できません。音切れや遅れがある場合は、発生時刻とレーン残量・供給処理の遅刻を照合してください。"));
            }

            var bgmSendDisabledWrites = Since("local-native-bgmsend-disabled", nac.BgmSendWritesWhileDisabled);
            if (bgmSendDisabledWrites > 0)
            {
                result.Findings.Add(Finding("error", "local-native-bgmsend-disabled", "送信用 BGM レーンが閉じたまま書き込まれています",
                    $"送信用 BGM レーンが無効なのに {bgmSendDisabledWrites:N0} 回書き込まれています。" + " 書いたぶんは相手へ届かず、リングに残り続けます。",
                    "アプリの不具合です。開発者へ startup.log と併せて連絡してください。"));
            }

            // Backlog is judged only for an open send lane holding frames, at a known rate.
            if (audio.SampleRate > 0 && nac.BgmSendLaneOpen && nac.BgmSendRingFillFrames > 0)
            {
                var backlogMs = nac.BgmSendRingFillFrames * 1000d / audio.SampleRate;
                // One ASIO block in milliseconds, 0 when the observed buffer size is unknown.
                var blockMs = audio.ObservedAsioBufferSamples > 0 ? audio.ObservedAsioBufferSamples * 1000d / audio.SampleRate : 0d;
                // The limit is four blocks but never below 30 ms. Example at 48 kHz: 256-sample
                // blocks give 21.3 ms, so the limit is 30 ms; 512-sample blocks give 42.7 ms. A
                // 2,400-frame fill is 50 ms and exceeds both.
                var limitMs = Math.Max(30d, blockMs * 4d);
                if (backlogMs > limitMs)
                {
                    result.Findings.Add(Finding(WarningSeverity, "local-native-bgmsend-backlog", "相手に届く伴奏が遅れています",
                        $"送信用 BGM レーンに {nac.BgmSendRingFillFrames:N0} frames " + $"({backlogMs:F0}ms) 溜まっています (想定は {limitMs:F0}ms 未満)。"
                        + " このぶんだけ相手のところで伴奏だけが遅れるので、相手には声が伴奏より先行して聞こえます。 自分のモニターは別レーンなので正常に聞こえます。",
                        "通常は毎秒の間引きで下がります。下がらない場合は曲を再生し直す (レーンを積み直す) か、SyncueSong を再起動してください。"));
                }
            }
        }

        // 録音や計測が取り出し口を読んでいる間の溢れだけを警告にする
        var consumingOverruns = Since("local-native-capture-overrun", nac.CaptureOverrunsWhileConsuming);
        // Total and while-consuming overruns are read under separate keys.
        var totalOverruns = Since("local-native-capture-overrun-total", nac.CaptureOverruns);
        // Clamped at zero so that mismatched totals never give a negative idle count.
        var idleOverruns = Math.Max(0L, totalOverruns - consumingOverruns);
        // The pump's longest gap is appended to the advice only when one was measured.
        var pumpGapText = nac.PumpMaxGapMs > 0d ? $" (C# 側の最大停止 {nac.PumpMaxGapMs:F0}ms)" : "";
        // Overruns during consumption take priority; the idle info finding is produced only when
        // there were none.
        if (consumingOverruns > 0)
        {
            // Falls back to generic wording when the core did not name the consumers or the
            // impact.
            var consumers = string.IsNullOrEmpty(nac.CaptureOverrunConsumers) ? "録音や計測" : nac.CaptureOverrunConsumers;
            var overrunImpact = string.IsNullOrEmpty(nac.CaptureOverrunImpact) ? "録音や計測に使うマイクの音が欠けている可能性があります" : nac.CaptureOverrunImpact;
            result.Findings.Add(Finding(WarningSeverity, "local-native-capture-overrun", consumers + "中にマイクの取り出しが溢れました",
                $"{consumers}中にマイクの取り出しが溢れました ({consumingOverruns:N0} 回)。{overrunImpact}。" + " ネイティブ経路の送信・モニター・配信はこの取り出し口を通らないので影響しません。",
                "C# 側の処理が GC や他のアプリの負荷で止まると溢れます" + pumpGapText + "。録音や計測をやり直す前に、重いアプリを閉じてください。"
                + (nac.SendPathActive && nac.NativeTxUdpActive ? " 相手への送信障害は native Tx stale / primary failure で判断します。" : "")));
        }
        else if (idleOverruns >= CaptureOverrunIdleInfoMin)
        {
            result.Findings.Add(Finding(InfoSeverity, "local-native-capture-overrun-idle", "C# 側のマイクの取り出しが溢れました (影響なし)",
                $"C# 側のマイクの取り出しが {idleOverruns:N0} 回溢れました" + " (録音や計測はしていなかったので影響はありません)。 ネイティブ経路の送信・モニター・配信はこの取り出し口を通りません。",
                "C# 側の処理が GC などで止まった跡です" + pumpGapText + "。録音・マイク遅延の計測・同期テストの最中に溢れたときだけ警告します。"));
        }

        var overDeadline = Since("local-native-over-deadline", nac.ProcessingOverDeadline);
        if (overDeadline > 0)
        {
            // The recent ratio needs both a window span and callbacks in it; without them the
            // finding can only be informational.
            var hasWindow = nac.DeadlineWindowSpanSec > 0 && nac.CallbacksRecent60Sec > 0;
            // Example: 30 over-deadline blocks out of 11,250 callbacks is 0.27%, compared with
            // NativeOverDeadlineWarnRatio.
            var recentRatio = hasWindow ? (double)nac.OverDeadlineRecent60Sec / nac.CallbacksRecent60Sec : 0d;
            var recentWarn = hasWindow && recentRatio >= NativeOverDeadlineWarnRatio;
            var windowText = hasWindow
                ? $"直近{nac.DeadlineWindowSpanSec}秒: 超過 {nac.OverDeadlineRecent60Sec:N0}/{nac.CallbacksRecent60Sec:N0} ブロック ({recentRatio * 100d:F4}%)"
                : "直近の窓はまだ取れていません";
            // Severity, title and advice all follow recentWarn; the cumulative count alone never
            // raises a warning.
            result.Findings.Add(Finding(recentWarn ? WarningSeverity : InfoSeverity, "local-native-over-deadline",
                recentWarn ? "ネイティブ callback が今も締切を超えています" : "ネイティブ callback が締切を超えた記録があります (直近は落ち着いています)",
                $"{windowText}。累積 {overDeadline:N0} ブロック / 最大 {nac.ProcessingMaxMs:F3}ms。",
                recentWarn
                    ? "ASIO バッファサイズを上げるか、ボイスチェンジャーの Voice Range を狭めてください。"
                    : $"判定は直近{NativeOverDeadlineWindowSec}秒で {NativeOverDeadlineWarnRatio * 100d:F2}% 以上のときだけ警告します" + " (入室直後の立ち上がり 10 秒は窓に入れません)。 累積は起動から時間が経つほど増えるため、それだけでは異常を意味しません。"));
        }

        var bgmUnderruns = Since("local-native-bgm-underrun", nac.BgmUnderruns);
        // Only the C# BGM feed path is judged here; an active program ring is covered by its own
        // underrun check above.
        if (bgmUnderruns > 0 && nac.BgmProgramState != "active")
        {
            // Warmup and lane-wait skips are summed only for the detail text.
            var warmupSkips = nac.BgmFeedWarmupSkips + nac.BgmFeedLaneWaitSkips;
            var hasWindow = nac.BgmUnderrunWindowSpanSec > 0;
            // Any underrun in the recent window switches the title to the current-state wording;
            // the severity stays informational in both cases.
            var recent = nac.BgmUnderrunsRecent60Sec > 0;
            var windowText = hasWindow ? $"直近{nac.BgmUnderrunWindowSpanSec}秒: {nac.BgmUnderrunsRecent60Sec:N0} 回" : "直近の窓はまだ取れていません";
            result.Findings.Add(Finding(InfoSeverity, "local-native-bgm-underrun",
                recent ? MonitorRole(audio) + ": 伴奏の供給が枯れています" : MonitorRole(audio) + ": 伴奏の供給が枯れた記録があります (直近は落ち着いています)",
                $"{windowText}。累積 {bgmUnderruns:N0} 回。" + " 先読みで積んだぶんを使い切っています。"
                + $" (供給側: 素材切れ {nac.BgmFeedZeroFills:N0} 回 / " + $"最大 {nac.BgmMaxFeedMs:F2}ms / 立ち上がり待ち {warmupSkips:N0} ブロックは枯れに数えていません)",
                recent
                    ? "設定の nativeBgmLookaheadMs を増やすか、録音・波形取得・他アプリの負荷を止めて改善するか確認してください。"
                    : $"判定は直近{NativeOverDeadlineWindowSec}秒に発生したときだけ警告します" + " (入室直後の立ち上がり 10 秒は窓に入れません)。 曲の再生開始やシークの周りでは数回出ることがあり、それだけでは異常を意味しません。"));
        }

        // Any block above the PLC analysis budget is reported as an error.
        var plcOverBudget = Since("local-native-plc-over-budget", nac.PlcAnalyzeOverBudgetBlocks);
        if (plcOverBudget > 0)
        {
            result.Findings.Add(Finding("error", "local-native-plc-over-budget", "PLC の解析が処理時間に応じた回数上限を超えています",
                $"最大 {nac.PlcAnalyzeMaxPerBlock} 回 / 超過 {plcOverBudget:N0} ブロック。" + " 複数人が同時に欠落したとき締切を超えて全員の音が飛びます。",
                "アプリの不具合です。開発者へ startup.log と併せて連絡してください。"));
        }

        var callbackAllocations = Since("local-native-callback-alloc", nac.CallbackAllocations);
        if (callbackAllocations > 0)
        {
            result.Findings.Add(Finding(WarningSeverity, "local-native-callback-alloc", "ネイティブ callback の中で確保が起きています",
                $"{callbackAllocations:N0} 回。native の確保は GC を起こしませんが、" + " allocator の lock や page fault で読めない遅延になります。",
                "アプリの不具合です。開発者へ連絡してください。"));
        }

        // Torn reads are informational; the backoff count is shown alongside.
        var tornReads = Since("local-native-torn-reads", nac.StripTornReads);
        if (tornReads > 0)
        {
            result.Findings.Add(Finding(InfoSeverity, "local-native-torn-reads", "ネイティブ側で設定の読み直しが起きています",
                $"stripTornReads={tornReads:N0} / backoffs={nac.StripSlotBackoffs:N0}。" + " 設定は次のブロックで取り直されるため、音は前の設定のまま続きます。",
                "連続して増えていなければ問題ありません。"));
        }
    }

    /// <summary>
    /// Independent of nac.Active: a start failure is reported from its text, and the WASAPI duplex
    /// check runs only when it is running with a positive block size.
    /// </summary>
    private static void AddNativeStartFailureFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, NativeAudioCoreDiagnostics nac)
    {
        if (!string.IsNullOrEmpty(nac.StartFailure))
        {
            result.Findings.Add(Finding(WarningSeverity, "local-native-start-failed", "ネイティブ音声コアの開始に失敗して従来経路で動いています",
                nac.StartFailure,
                "startup.log の [NativeAudioCore] 行を確認してください。 ASIO デバイスを他のアプリが掴んでいないかも確認します。"));
        }

        var duplex = nac.WasapiDuplex;
        // FramesPerBlock > 0 keeps the consumed-frame product in AddWasapiCaptureShortFinding
        // meaningful.
        if (duplex != null && duplex.Running && duplex.FramesPerBlock > 0)
            AddWasapiCaptureShortFinding(result, snapshot, duplex);
    }

    /// <summary>
    /// Callers reach this only with CallbackCount &gt; 0, which keeps xrunPct defined. The text
    /// states the xrun rate next to the pump lateness, then adds optional interval-distribution,
    /// delivery-count and gap-comparison sentences.
    /// </summary>
    private static LinkDiagnosisFinding DriverBurstFinding(AudioDiagnostics audio, NativeAudioCoreDiagnostics nac, long lateBlocks, double latePct)
    {
        var xrunPct = nac.Xruns * 100d / nac.CallbackCount;
        var sb = new StringBuilder();
        sb.Append($"ASIO callback の間隔が 1 ブロックの 2 倍を超えた回数 {nac.Xruns:N0}/{nac.CallbackCount:N0} ({xrunPct:F1}%)。")
          .Append($"ネイティブ側で測った値で、C# ポンプの遅刻 {lateBlocks:N0}/{nac.PumpBlocks:N0} ({latePct:F1}%) とほぼ同じです。")
          .Append("ポンプはドライバの配信に合わせて回っているだけで、C# 側が止まっているわけではありません。");

        var periodMs = PumpPeriodMs(audio);
        // A missing bin array counts as zero, which skips the distribution sentence.
        var binTotal = nac.IntervalBins?.Sum() ?? 0L;
        if (binTotal > 0 && periodMs >= 0.5)
        {
            // Bin 0 is reported as the back-to-back share (under 0.25 ms per the text). Example:
            // 600 of 12,000 intervals is 5.0%.
            var burstPct = nac.IntervalBins![0] * 100d / binTotal;
            sb.Append($" 間隔の分布: 続けざま (0.25ms 未満) {burstPct:F1}% / 最大 {nac.IntervalMaxMs:F2}ms (1 ブロック {periodMs:F2}ms)。");
        }

        // 直近の窓で callback が欠けずに届いていれば、まとめ配信とみなす
        var expectedCallbacks = periodMs > 0d && nac.DeadlineWindowSpanSec > 0 ? nac.DeadlineWindowSpanSec * 1000d / periodMs : 0d;
        // Delivery counts as complete at 98% of the expected callbacks; with no expectation it is
        // assumed complete. Example: a 60 s window at 5.33 ms expects 11,250, so 11,025 or more
        // passes.
        var delivered = expectedCallbacks <= 0d || nac.CallbacksRecent60Sec >= expectedCallbacks * 0.98;
        if (expectedCallbacks > 0d)
        {
            sb.Append(delivered
                ? $" 直近 {nac.DeadlineWindowSpanSec} 秒の callback は {nac.CallbacksRecent60Sec:N0} 回 (期待 {expectedCallbacks:N0} 回) で、ブロックは欠けずに届いています。"
                : $" 直近 {nac.DeadlineWindowSpanSec} 秒の callback が {nac.CallbacksRecent60Sec:N0} 回しかありません (期待 {expectedCallbacks:N0} 回)。ドライバの配信自体が遅れています。");
        }

        // A pump gap more than 5 ms above the driver's largest interval cannot come from the
        // driver, so it is blamed on startup or a C# stall.
        if (nac.IntervalMaxMs > 0d && nac.PumpMaxGapMs > nac.IntervalMaxMs + 5d)
        {
            var atStartup = PumpMaxGapAtStartup(audio, nac);
            sb.Append($" ただしポンプの最大 gap {nac.PumpMaxGapMs:F2}ms はドライバ側の最大間隔 {nac.IntervalMaxMs:F2}ms を上回っています。")
              .Append(atStartup ? "起動直後 (最初の 2 秒以内) の 1 回で、立ち上がりの跡です。" : $"この 1 回 (ブロック {nac.PumpMaxGapAtBlock:N0}) は C# 側の停止 (GC など) です。");
        }

        sb.Append($" 供給レーンの枯れ: HostMix {nac.HostMixUnderruns:N0} 回 / BGM {nac.BgmUnderruns:N0} 回。");

        // Delivery decides both severity and title: complete delivery is informational, missing
        // blocks warn.
        var advice = delivered
            ? "音切れが無ければ対処は不要です。Voicemeeter などの仮想 ASIO は元のミキサーの処理周期でまとめて配るため、ASIO バッファを小さくするほどこの形になります。数字を落ち着かせたい場合はバッファを大きく (例: 256) してください。仮想 ASIO では遅延はミキサー側のバッファで決まるので、小さくしても遅延はほとんど縮みません。上の HostMix / BGM の枯れが 0 なら、まとめ配信は吸収できています。"
            : "ドライバ側でブロックが欠けています。ドライバのバッファ・サンプルレート設定と、同じドライバを使う他アプリの負荷を確認してください。";
        return Finding(delivered ? InfoSeverity : WarningSeverity, "local-native-driver-burst",
            delivered ? "ASIO ドライバがまとめて配信しています" : "ASIO ドライバの配信が遅れています",
            sb.ToString(), advice);
    }

    /// <summary>
    /// Returns 0 when the rate or buffer size is unknown, and callers treat 0 as unknown. Example:
    /// 256 samples at 48,000 Hz gives 5.33 ms.
    /// </summary>
    private static double PumpPeriodMs(AudioDiagnostics audio)
    {
        if (audio.SampleRate <= 0 || audio.ObservedAsioBufferSamples <= 0)
            return 0d;
        return audio.ObservedAsioBufferSamples * 1000d / audio.SampleRate;
    }

    // 最大 gap が起動直後 (最初の 2 秒以内) のものか
    private static bool PumpMaxGapAtStartup(AudioDiagnostics audio, NativeAudioCoreDiagnostics nac)
    {
        // A negative block index means no gap position was recorded.
        if (nac.PumpMaxGapAtBlock < 0)
            return false;
        // A gap at block 0 always counts as startup, even without a known period.
        if (nac.PumpMaxGapAtBlock == 0)
            return true;
        var periodMs = PumpPeriodMs(audio);
        // Later gaps count as startup only if the pump never switched mode and the block falls
        // inside 2 s. Example at 5.33 ms: block 300 is 1,600 ms (startup), block 400 is 2,133 ms
        // (not).
        return nac.PumpModeSwitches == 0 && periodMs > 0d && nac.PumpMaxGapAtBlock * periodMs < 2000d;
    }

    private static void AddWasapiCaptureShortFinding(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, NativeWasapiDuplexDiagnostics wd)
    {
        var captured = Since("local-wasapi-capture-frames", wd.CaptureFrames);
        // Consumed frames are blocks times block size, read through their own key.
        var consumed = Since("local-wasapi-capture-consumed", wd.Blocks * wd.FramesPerBlock);
        var underruns = Since("local-wasapi-capture-underruns", wd.CaptureUnderruns);
        var discontinuities = Since("local-wasapi-capture-discontinuities", wd.CaptureDiscontinuities);
        var skippedFrames = Since("local-wasapi-capture-position-skipped", wd.CapturePositionSkippedFrames);
        var verdict = WasapiCaptureShortPolicy.Evaluate(captured, consumed, underruns, snapshot.Audio.SampleRate);
        // The policy decides; nothing is reported unless the verdict marks capture as short.
        if (!verdict.Short)
            return;

        // 48 kHz is used only for text and millisecond math; the policy above receives the raw
        // sample rate.
        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        var deviceLabel = string.IsNullOrWhiteSpace(wd.CaptureName) ? "入力デバイス" : "入力デバイス「" + wd.CaptureName + "」";
        // No conversion sentence when the mix rate is unknown or equals the app rate; otherwise it
        // says whether the app or Windows converts.
        var conversion = wd.CaptureMixSampleRate <= 0 || wd.CaptureMixSampleRate == sampleRate
            ? ""
            : wd.CaptureConvert == "native"
                ? $"この端点は {wd.CaptureMixSampleRate:N0}Hz で、そのまま開いてアプリの中で {sampleRate:N0}Hz へ変換しています。"
                : $"この端点は {wd.CaptureMixSampleRate:N0}Hz で、アプリの {sampleRate:N0}Hz へ Windows に変換させて開いています。";
        var mixRate = wd.CaptureMixSampleRate > 0 ? wd.CaptureMixSampleRate : sampleRate;
        // Missing audio uses the app rate, skipped frames the endpoint mix rate. Example: 9,600
        // missing frames at 48 kHz is 200 ms; 4,410 skipped at 44.1 kHz is 100 ms.
        var missingMs = Math.Max(0L, consumed - captured) * 1000d / sampleRate;
        var skippedMs = skippedFrames * 1000d / mixRate;
        // When at least half of the missing time is skipped frames, the loss is attributed to the
        // overflowing Windows input buffer; otherwise to the endpoint itself. In the example, 100
        // ms is exactly half, so it counts as overflow.
        var overflow = missingMs <= 0d
            ? ""
            : skippedMs >= missingMs * 0.5
                ? $" 欠けた約 {missingMs:N0}ms のうち約 {skippedMs:N0}ms は、Windows の入力の器から溢れて捨てられた分です (端点が一度にまとめて渡した量が器に入りきらなかった)。"
                : $" Windows の入力の器からの溢れはほとんど無く (約 {skippedMs:N0}ms)、端点そのものが音を出していません。";
        // The quiet time is taken from the underrun and discontinuity keys together and passed to
        // CumulativeWarning with the finding.
        long? quietForMs = DiagnosticsResetBaseline.QuietForMs("local-wasapi-capture-underruns", "local-wasapi-capture-discontinuities");
        result.Findings.Add(CumulativeWarning(quietForMs, "local-native-wasapi-capture-short", "マイクの音が取り込みの段階で欠けています",
            $"{deviceLabel}から届いた音は、{verdict.Seconds:N0} 秒で必要な量の {verdict.DeliveredRatio * 100d:F1}% でした"
            + $" (Windows が知らせた途切れ {discontinuities:N0} 回)。入力の溜めが尽きて無音を挟んだのは {underruns:N0} 回"
            + $" (毎秒 {verdict.UnderrunsPerSec:F1} 回、目標 {wd.FifoTargetFrames:N0} フレーム)。{conversion}{overflow}"
            + " 自分のモニターにも相手にも、声が細かく途切れて (ロボットのように) 聞こえます。",
            "欠けが続くと、互換経路 (C#) へ切り替えるかを確認します (確認なしでは切り替えません)。入力デバイスを変えると直ることがあります。C# 経路は GC の停止で途切れやすくなります。"));
    }
}
