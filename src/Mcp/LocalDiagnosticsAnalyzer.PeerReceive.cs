/*
 * Turns one peer's receive counters into local diagnosis findings (auto buffer state, burst hold,
 * late audio, lost audio, and a buffer smaller than the sender's packet) and appends them to the
 * result's Findings; every warning also appends a ReceiveWarnObservation. Counters are read
 * through Since with per-peer string keys, and some keys are shared. The loss, skip and late keys
 * here also name the loss finding and its quiet time, and the broadcast late key is read by both
 * broadcast impact helpers. MonitorReceiveRates builds the PeerReceiveRates that
 * AddPeerLossFinding needs and that AddPeerUnderrunFinding may take for its cumulative sentence.
 * Thresholds come from ToleranceOf, built from the configured buffer settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PribeZa.Mcp;

public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// Info finding for a peer whose receive buffer is auto-tuned. It reports the current target
    /// against the floor and ceiling, the last 3 seconds against their grow thresholds, and totals
    /// since joining.
    /// </summary>
    private static void AddPeerBufferAutoFinding(
        LocalDiagnosisResult result,
        NativePeerDiagnostics pd,
        NativePeerAutoDiagnostics a,
        string who)
    {
        // ms is frames per millisecond, so dividing a frame count by it gives milliseconds. A zero
        // or negative rate falls back to 48000, which is 48 frames/ms, so 480 frames read as 10
        // ms.
        var ms = (a.SampleRate > 0 ? a.SampleRate : 48000) / 1000.0; // frames → ms
        // The shown target never drops below the floor, even if the effective target is smaller.
        var targetMs = Math.Max(a.EffectiveTargetFrames, a.FloorFrames) / ms;
        var floorMs = a.FloorFrames / ms;
        var ceilMs = a.CeilingFrames / ms;
        // At ceiling only when the range is open (ceiling above floor) and the effective target
        // has reached the ceiling; floor equal to ceiling never counts as at ceiling.
        var atCeiling = a.CeilingFrames > a.FloorFrames && a.EffectiveTargetFrames >= a.CeilingFrames;
        // The totals sentence is built only when frames have been played, so none of its divisions
        // is by zero.
        var total = a.TotalPlayedFrames;
        // total / (ms * 1000) is played seconds: 480000 frames at 48 kHz is 10 s, so 5 underrun
        // events give 0.50 per second.
        var totals = total > 0
            ? $" 入室からの合計: 補った時間 {(double)a.TotalPlcFrames * 100 / total:F2}%、" +
              $"遅れて届いた音を持っていた時間 {(double)a.TotalHoldFrames * 100 / total:F1}%、" +
              $"補えなかった欠け {(double)a.TotalUnrepairedFrames / ms:F0}ms、" +
              $"足りなくなった回数 {a.TotalUnderrunEvents / (total / (ms * 1000.0)):F2} 回/秒。"
            : "";
        // The ceiling label wins, then a target at or under the floor reads as shortest, else the
        // margin: target 15 ms over floor 10 ms shows "最短 + 5.0ms".
        var heading = atCeiling ? "上限" : a.EffectiveTargetFrames <= a.FloorFrames ? "最短" : $"最短 + {targetMs - floorMs:F1}ms";
        // The id carries the peer index so each peer keeps its own entry, and the advice text
        // switches to a line-jitter explanation when at the ceiling.
        result.Findings.Add(Finding(
            InfoSeverity,
            $"local-native-peer-buffer-auto-{pd.Index}",
            $"メンバー「{who}」の受信バッファ (オート): {targetMs:F1}ms ({heading})",
            $"相手ごとの最短 {floorMs:F1}ms (＋{a.ExtraMs}ms を含む)、" +
            $"上限 {ceilMs:F0}ms。直近 3 秒: " +
            $"補った時間 {a.PeriodPlcShare * 100:F2}% (しきい値 {a.PlcShareGrow * 100:F1}%)、" +
            $"遅れて届いた音を持っていた時間 {a.PeriodHoldShare * 100:F1}% (しきい値 {a.HoldShareGrow * 100:F0}%)、" +
            $"補えなかった欠け {a.PeriodUnrepairedFrames / ms:F1}ms、" +
            $"足りなくなった回数 {a.PeriodUnderrunPerSec:F1} 回/秒 (許す回数 {a.AllowedUnderrunPerSec:F0} 回/秒)。" +
            $"判断: {BufferAutoPolicy.ReasonText(a.Reason)}" +
            (a.HoldShrink ? " (BGM が鳴っている間は減らしません)" : "") + "。" + totals,
            atCeiling
                ? "届き方の揺れが大きく、上限まで待っても補いきれていない相手です。受け手の設定ではなく、相手の回線 (Wi-Fi・回線の混雑) の側の揺れです。"
                : "オートは相手ごとに、音声修復 (PLC) で補える範囲まで受信バッファを詰め、足りない相手にだけ増やします。" +
                  $" プチプチが気になるときは、設定の「＋ 1 ms」で少しずつ戻せます。"));
    }

    /// <summary>
    /// Info finding on burst hold, where this peer's audio was held back after a stall; it gives
    /// the entry count, time held, held amounts and cap drops.
    /// </summary>
    private static void AddPeerBurstHoldFinding(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        NativePeerDiagnostics pd,
        string who)
    {
        // The rate falls back to 48000 when not positive, as elsewhere in this file.
        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        var ms = sampleRate / 1000.0; // frames → ms
        var heldSec = (double)pd.BurstHoldFrames / sampleRate;
        // Played output counts both consumed and PLC frames, so the percent is a share of
        // everything played; nothing played gives 0%.
        var playedTotal = pd.FramesConsumed + pd.PlcFrames;
        var heldPercent = playedTotal > 0 ? (double)pd.BurstHoldFrames * 100 / playedTotal : 0;
        // Mean held amount per held frame, in ms: a sum of 48,000,000 over 48,000 held frames is
        // 1000 frames, about 20.8 ms at 48 kHz.
        var avgHeldMs = pd.BurstHoldFrames > 0 ? (double)pd.BurstHoldHeldFrameSum / pd.BurstHoldFrames / ms : 0;
        var maxHeldMs = pd.BurstHoldMaxHeldFrames / ms;
        var releasedMs = pd.BurstHoldReleasedFrames / ms;
        result.Findings.Add(Finding(
            InfoSeverity,
            $"local-native-peer-burst-hold-{pd.Index}",
            $"メンバー「{who}」の音を、止まりの後に少し遅らせて持ちました",
            $"届かない時間が続いた後に遅れを持った回数 {pd.BurstHoldEnters:N0} 回、" +
            $"持っていた時間 {heldSec:F1} 秒 ({heldPercent:F1}%)。" +
            $" 持った量 平均 {avgHeldMs:F1}ms / 最大 {maxHeldMs:F1}ms、" +
            $"返した量 {releasedMs:F0}ms、" +
            $"上限で削った回数 {pd.BurstHoldCapDrops:N0} 回{(pd.BurstHoldActive ? " (今も持っています)" : "")}。",
            $"音の途切れ補完 (PLC) が ON のとき、相手の音が止まりがちな場面で途切れを減らすために、" +
            $"持っている間だけ相手の声が平均の分だけ遅れて聞こえます。 止まりが収まると返します。"));
    }

    /// <summary>
    /// Warning for audio that arrived too late to play, gated on the 10-second quality window and
    /// the late tolerance. It lists likely causes, and each emitted warning is also recorded as a
    /// "late" observation.
    /// </summary>
    private static void AddPeerUnderrunFinding(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        NativePeerDiagnostics pd,
        string who,
        bool plcFlagged,
        PeerReceiveRates? rates)
    {
        if (plcFlagged)
        {
            // PLC が音を継ぎ続けている相手は「音が止まる」より「修復が効いて聞こえが荒い」状態。後者で指摘する。
            return;
        }

        // The member is matched by exact ordinal name, excluding self; with duplicate names the
        // first match is used.
        var member = snapshot.Members.FirstOrDefault(m => !m.IsMe && string.Equals(m.Name, pd.Name, StringComparison.Ordinal));
        var q = member?.LocalQuality10s;
        // Needs a valid window, a non-null underrun rate and a positive packet rate, bound as
        // qpps; otherwise no finding.
        if (q is not { Valid: true, UnderrunRate: not null, PacketsPerSec: > 0 and var qpps })
        {
            return;
        }

        // UnderrunRate is per packet, so multiplying by packets per second gives events per
        // second: 0.02 × 100 = 2 per second.
        var perSec = q.UnderrunRate!.Value * qpps;
        var fraction = UnderrunFraction(snapshot, pd, q.UnderrunRate.Value);
        var tol = ToleranceOf(snapshot);
        // Under the late tolerance, on both the per-second and the fraction test, nothing is
        // reported.
        if (!tol.LateExceeded(perSec, fraction))
        {
            return;
        }

        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        // Local helper converting a frame count at a sample rate to milliseconds.
        static double Ms(int frames, int sr) => frames * 1000.0 / sr;
        var blockSamples = member?.AudioStatus?.CaptureBlockSamples ?? 0;
        var causes = new List<string>();
        // Flags the sender's capture block when two blocks reach the target queue. A block of 256
        // against a target of 480 gives 512 ≥ 480, so the advice asks for at least 2 blocks, about
        // 11 ms at 48 kHz.
        if (blockSamples > 0 && pd.TargetQueueFrames > 0 && blockSamples * 2 >= pd.TargetQueueFrames)
        {
            causes.Add(
                $"相手は {Ms(blockSamples, sampleRate):F1}ms ごとに音をまとめて送っています (録音ブロック {blockSamples})。" +
                $" 受信バッファ {Ms(pd.TargetQueueFrames, sampleRate):F0}ms に対して大きいので、届く直前に足りなくなりがちです。" +
                $" 「設定」→「通信バッファ・音質」で受信バッファを {Ms(blockSamples * 2, sampleRate):F0}ms 以上にするか、相手に ASIO など小さいブロックで送ってもらってください。");
        }

        // Auto-tuning has hit its ceiling and the effective target has reached the configured
        // value, so more waiting will not come from auto.
        if (pd.AutoAtCeilingBlocks > 0 && pd.TargetQueueFrames > 0 && pd.EffectiveTargetFrames >= pd.TargetQueueFrames)
        {
            causes.Add(
                $"自動最適化はすでに上限 (受信バッファの設定値 {Ms(pd.TargetQueueFrames, sampleRate):F0}ms) まで戻していて、それ以上は増やしません。" +
                ReceiveLossAdvice.MonitorLateAdvice(pd.TargetQueueFrames * 1000.0 / sampleRate));
        }

        // The generic jitter cause makes sure the cause text is never empty.
        if (causes.Count == 0)
        {
            causes.Add("回線の揺れが受信バッファより大きい可能性があります。" +
                       ReceiveLossAdvice.MonitorLateAdvice(pd.TargetQueueFrames * 1000.0 / sampleRate));
        }

        // A missing or non-positive skip rate counts as zero.
        var skipPerSec = q.SeqSkipRate is > 0 and var skipRate ? skipRate : 0;
        var consequences = new StringBuilder();
        // The first amount is not-arrived (skips per second and per packet), the second is late.
        consequences.Append(ReceiveLossAdvice.Rates(
            new ReceiveLossAdvice.Amount(skipPerSec * qpps, skipPerSec),
            new ReceiveLossAdvice.Amount(perSec, fraction)));
        // The window length defaults to 10 seconds when not reported.
        consequences.Append($" (直近 {q.WindowSec ?? 10:F0} 秒)\n");
        consequences.Append(tol.Describe()).Append('\n');

        var broadcastImpact = BroadcastImpactForLate(snapshot, pd.Index);
        if (broadcastImpact != null) consequences.Append(broadcastImpact).Append('\n');

        consequences.Append($"1 秒に {perSec:F1} 回途切れています")
            .Append($" (受信バッファ {Ms(pd.TargetQueueFrames, sampleRate):F0}ms / 実効 {Ms(pd.EffectiveTargetFrames, sampleRate):F0}ms / 残量 {pd.RingFillFrames})。")
            .Append(" 間に合わなかった音は、届いたが鳴らす時刻に間に合わなかった音です (受信バッファで待つ量が回線の揺れより小さい)。");

        // The cumulative sentence is added only when rates exist with positive expected packets
        // and seconds; its label depends on whether a reset baseline exists.
        if (rates is { Expected: > 0, Seconds: > 0 } totalRates)
        {
            consequences.Append($" {(DiagnosticsResetBaseline.HasBaseline ? "リセット後" : "この接続")}の約 {FormatDuration(totalRates.Seconds)}では")
                .Append($" {ReceiveLossAdvice.Rates(totalRates.NotArrived, totalRates.Late)}。");
        }

        result.Findings.Add(Finding(
            WarningSeverity,
            $"local-native-peer-underrun-{pd.Index}",
            $"メンバー「{who}」の声が間に合わずに途切れています" +
                ReceiveLossAdvice.TitleSuffix(new ReceiveLossAdvice.Amount(perSec, fraction)),
            consequences.ToString(),
            string.Join(" ", causes)));
        // Records what was warned, keyed by kind and member name.
        result.ReceiveWarnObservations.Add(new ReceiveWarnObservation
        {
            Kind = "late",
            Member = pd.Name,
            PerSec = perSec,
            Fraction = fraction,
        });
    }

    /// <summary>
    /// Converts underruns per packet into a fraction of audio by scaling with the observed ASIO
    /// block over the packet size. 0.01 per packet with block 128 and packet 256 gives 0.005.
    /// Without an observed block the ratio is 1, and a non-positive packet size returns the
    /// per-packet rate as is.
    /// </summary>
    private static double UnderrunFraction(DiagnosticsSnapshot snapshot, NativePeerDiagnostics pd, double underrunsPerPacket)
    {
        var observedBlock = snapshot.Audio.ObservedAsioBufferSamples > 0
            ? snapshot.Audio.ObservedAsioBufferSamples
            : pd.PacketFrames;
        return pd.PacketFrames <= 0 || observedBlock <= 0
            ? underrunsPerPacket
            : underrunsPerPacket * observedBlock / pd.PacketFrames;
    }

    /// <summary>
    /// The late per-second threshold passes through EffectiveLatePerSec with the auto-tune
    /// settings, and the raw configured value is also passed as the last argument.
    /// </summary>
    private static ReceiveTolerance ToleranceOf(DiagnosticsSnapshot snapshot)
    {
        var cs = snapshot.Audio.ConfiguredBufferSettings;
        return new ReceiveTolerance(
            cs.WarnLossPerSec, cs.WarnLossPercent,
            ReceiveWarnThresholds.EffectiveLatePerSec(cs.WarnLatePerSec, cs.AutoTuneJitter, cs.AutoTuneTargetUnderrunRate),
            cs.WarnLatePercent, cs.WarnLatePerSec);
    }

    /// <summary>欠けた音を修復するかどうかを正直に分けて言う (誤った安心感を与える表現をしない)。</summary>
    private static string BroadcastPlcDescription(DiagnosticsSnapshot snapshot)
    {
        // The wording depends only on whether underrun repair is configured on.
        return snapshot.Audio.ConfiguredBufferSettings.UnderrunRepair
            ? "現在はPLCで欠けた音を予測して補いますが、補いきれない場合は音切れや無音が残ります"
            : "現在はPLCが無効のため、欠けた所は無音になります";
    }

    /// <summary>
    /// Broadcast/recording impact line for lost audio; null when the broadcast role is off, so the
    /// caller adds nothing.
    /// </summary>
    private static string? BroadcastImpactForLoss(DiagnosticsSnapshot snapshot, int index)
    {
        if (!snapshot.Audio.BroadcastRoleEnabled)
        {
            return null;
        }

        var peer = snapshot.NativeAudioCore.BroadcastPeers.FirstOrDefault(p => p.Index == index);
        // Without an active native mixer or a matching broadcast peer, loss is assumed to reach
        // the broadcast as well.
        if (!snapshot.Audio.NativeBroadcastMixerActive || peer == null)
        {
            return "配信・録音: 影響あり (届いていない音は配信・録音でも欠けます)";
        }

        // The late counter shares its key with BroadcastImpactForLate.
        var missing = Since($"broadcast-receive-missing-{index}", peer.MissingFrames);
        var missingAfterFill = Since($"broadcast-receive-late-{index}", peer.LateFrames);
        // Missing frames beyond the late count are reported as a gap: missing 1000 and late 600
        // leave 400, so a gap is detected.
        var filled = Math.Min(missing, missingAfterFill);
        return missing - filled > 0
            ? "配信・録音: 欠けを検出 (" + BroadcastPlcDescription(snapshot) + ")"
            : "配信・録音: 影響なし (配信・録音では欠けていません)";
    }

    /// <summary>
    /// Broadcast/recording impact line for late audio; null when the broadcast role is off.
    /// </summary>
    private static string? BroadcastImpactForLate(DiagnosticsSnapshot snapshot, int index)
    {
        if (!snapshot.Audio.BroadcastRoleEnabled)
        {
            return null;
        }

        var peer = snapshot.NativeAudioCore.BroadcastPeers.FirstOrDefault(p => p.Index == index);
        if (!snapshot.Audio.NativeBroadcastMixerActive || peer == null)
        {
            // Without mixer data, the broadcast path is described as probably unaffected, since it
            // waits in its own buffer.
            return "配信・録音: おそらく影響なし (配信・録音は別に厚いバッファで待っています)";
        }

        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        // The broadcast peer's own target queue, converted to ms.
        var broadcastMs = peer.TargetQueueFrames * 1000.0 / sampleRate;
        var late = Since($"broadcast-receive-late-{index}", peer.LateFrames);
        if (late <= 0)
        {
            return $"配信・録音: 影響なし (配信・録音は配信受信バッファ {broadcastMs:F0}ms で待つので間に合っています)";
        }

        // Late frames over the sample rate give seconds: 24000 late frames at 48 kHz is 0.5 s.
        return $"配信・録音: 影響あり (配信受信バッファ {broadcastMs:F0}ms で待っても間に合わなかった音が約 {(double)late / sampleRate:F1} 秒分あります)";
    }

    /// <summary>
    /// Builds cumulative and recent-window loss and late amounts for one peer, and whether loss
    /// exceeds tolerance; null when no packets were expected.
    /// </summary>
    private static PeerReceiveRates? MonitorReceiveRates(
        DiagnosticsSnapshot snapshot, NativePeerDiagnostics pd, ReceiveTolerance tol)
    {
        var received = Since($"local-native-peer-loss-rx-{pd.Index}", pd.PacketsReceived);
        var skipped = Since($"local-native-peer-loss-{pd.Index}", pd.SeqSkip);
        var reordered = Since($"local-native-peer-loss-reorder-{pd.Index}", pd.SeqReorder);
        var underrun = Since($"local-native-peer-loss-underrun-{pd.Index}", pd.UnderrunEvents);
        var underrunBlocks = Since($"local-native-peer-loss-underrun-blocks-{pd.Index}", pd.UnderrunBlocks);
        // Expected packets are the ones received plus the sequence numbers skipped.
        var expected = received + skipped;
        if (expected <= 0)
        {
            return null;
        }

        // Reorders count as late, up to the number skipped; the remaining skips never arrived.
        // Skipped 10 with reordered 3 gives 3 late and 7 not arrived.
        var lateByReorder = Math.Min(reordered, skipped);
        var notArrived = skipped - lateByReorder;
        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        var packetSamples = pd.PacketFrames;
        // 10000 packets of 480 samples at 48 kHz is 100 s; an unknown packet size gives 0 seconds
        // and null per-second values.
        var seconds = packetSamples > 0 ? expected * (double)packetSamples / sampleRate : 0;
        var observedBlock = snapshot.Audio.ObservedAsioBufferSamples > 0 ? snapshot.Audio.ObservedAsioBufferSamples : packetSamples;
        var notArrived10 = new ReceiveLossAdvice.Amount(seconds > 0 ? notArrived / seconds : null, notArrived / (double)expected);
        // The late fraction weighs reordered packets by packet size and underrun blocks by the
        // observed block, over all expected samples.
        var late10 = new ReceiveLossAdvice.Amount(
            seconds > 0 ? (lateByReorder + underrun) / seconds : null,
            packetSamples > 0
                ? (lateByReorder * (double)packetSamples + underrunBlocks * (double)observedBlock) / ((double)expected * packetSamples)
                : (double)(lateByReorder + underrun) / expected);

        var member = snapshot.Members.FirstOrDefault(m => !m.IsMe && string.Equals(m.Name, pd.Name, StringComparison.Ordinal));
        var q = member?.LocalQuality10s;
        ReceiveLossAdvice.Amount? recentNotArrived = null;
        ReceiveLossAdvice.Amount? recentLate = null;
        // The recent window is used only when valid and fresh enough; otherwise both recent
        // amounts stay null.
        if (q is { Valid: true } && IsRecent(q.LatestSampleAgeMs, FreshQualitySampleAgeMs))
        {
            var windowPps = q.PacketsPerSec is > 0 and var p ? p : 0;
            var windowSkipRate = q.SeqSkipRate is > 0 and var sr ? sr : 0;
            var windowUnderrunRate = q.UnderrunRate is > 0 and var ur ? ur : 0;
            recentNotArrived = new ReceiveLossAdvice.Amount(windowPps > 0 ? windowSkipRate * windowPps : null, windowSkipRate);
            recentLate = new ReceiveLossAdvice.Amount(
                windowPps > 0 ? windowUnderrunRate * windowPps : null,
                UnderrunFraction(snapshot, pd, windowUnderrunRate));
        }

        // Exceeded when the cumulative figures, with at least ReceiveRatesMinPackets expected, or
        // the recent window, with at least 500 expected, pass the loss tolerance.
        var exceeded = (expected >= ReceiveRatesMinPackets
                        && tol.LossExceeded(notArrived10.PerSec ?? 0, notArrived10.Fraction))
                       || (recentNotArrived is { } ra && expected >= 500
                                                       && tol.LossExceeded(ra.PerSec ?? 0, ra.Fraction));
        return new PeerReceiveRates(expected, received, notArrived, lateByReorder, seconds, notArrived10, late10,
            recentNotArrived, recentLate, exceeded);
    }

    /// <summary>
    /// Cumulative warning for audio lost on the way, built from the rates MonitorReceiveRates
    /// returned; it also records a "loss" observation.
    /// </summary>
    private static void AddPeerLossFinding(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        NativePeerDiagnostics pd,
        string who,
        PeerReceiveRates r,
        int allLossyPeers)
    {
        var consequences = new StringBuilder();
        var baselineLabel = DiagnosticsResetBaseline.HasBaseline ? "リセット後" : "この接続";
        consequences.Append(ReceiveLossAdvice.Rates(r.NotArrived, r.Late))
            .Append(r.Seconds > 0 ? $" ({baselineLabel}の約 {FormatDuration(r.Seconds)})\n" : $" ({baselineLabel})\n");
        // The recent line appears only when a recent not-arrived amount exists; a missing late
        // amount is shown as zero with no per-second value.
        if (r.RecentNotArrived is { } rna)
        {
            consequences.Append("直近 10 秒: ")
                .Append(ReceiveLossAdvice.Rates(rna, r.RecentLate ?? new ReceiveLossAdvice.Amount(null, 0)))
                .Append('\n');
        }
        consequences.Append(ToleranceOf(snapshot).Describe()).Append('\n');
        var broadcastImpact = BroadcastImpactForLoss(snapshot, pd.Index);
        if (broadcastImpact != null) consequences.Append(broadcastImpact).Append('\n');
        consequences.Append($"届いていない音声は、{who}さんが送ったのに、この PC まで届かなかった音です (途中の回線で失われています)。")
            .Append($" 受け取った {r.Received:N0} 個・届かなかった {r.NotArrivedPackets:N0} 個・遅れて届いた {r.LatePackets:N0} 個")
            .Append(pd.PacketFrames > 0 ? $" (1 個 {pd.PacketFrames} サンプル)。" : "。");

        // Two or more lossy peers point to the shared network, using connection kind and Wi-Fi
        // signal (-1 when unknown); otherwise the advice targets this sender.
        var advice = allLossyPeers >= 2
            ? ReceiveLossAdvice.AllPeersNotArrivedAdvice(
                allLossyPeers,
                snapshot.Network?.ConnectionKind ?? "",
                snapshot.Network?.WifiSignalPercent ?? -1)
            : ReceiveLossAdvice.NotArrivedAdvice(MemberSender(snapshot, pd.Name));

        var recentRead = r.RecentNotArrived;
        // The title uses whichever of recent and cumulative has the larger loss fraction.
        var headline = recentRead is { } rr && rr.Fraction > r.NotArrived.Fraction ? rr : r.NotArrived;
        // The quiet time is looked up under the same key as the finding id.
        result.Findings.Add(CumulativeWarning(
            DiagnosticsResetBaseline.QuietForMs($"local-native-peer-loss-{pd.Index}"),
            $"local-native-peer-loss-{pd.Index}",
            PeerLossTitle(who, pd.Index) + ReceiveLossAdvice.TitleSuffix(headline),
            consequences.ToString(),
            $"{advice} こちらの受信バッファを増やしても、届いていない音は戻りません。"));
        // The observation keeps the larger of the cumulative and recent values.
        result.ReceiveWarnObservations.Add(new ReceiveWarnObservation
        {
            Kind = "loss",
            Member = pd.Name,
            PerSec = Math.Max(r.NotArrived.PerSec ?? 0, r.RecentNotArrived?.PerSec ?? 0),
            Fraction = Math.Max(r.NotArrived.Fraction, r.RecentNotArrived is { } rr2 ? rr2.Fraction : 0),
        });
    }

    /// <summary>
    /// Warning for a receive buffer smaller than the sender's packet, so part of each packet is
    /// dropped and refilled by interpolation.
    /// </summary>
    private static void AddBufferSmallerThanPacketFinding(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        NativePeerDiagnostics pd,
        string who)
    {
        var drained = Since($"local-native-peer-jb-drained-{pd.Index}", pd.DrainedFrames);
        var pushed = Since($"local-native-peer-jb-pushed-{pd.Index}", pd.FramesPushed);
        // Both the drained and the pushed deltas must be positive.
        if (drained <= 0 || pushed <= 0)
        {
            return;
        }

        var sampleRate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        var seconds = (double)pushed / sampleRate;
        var packetsPerSec = (double)pushed / pd.PacketFrames / seconds;
        // Discards per second divide drained frames by the per-packet overflow, at least 1, capped
        // at the packet rate. With packet 480 and target 240 the overflow is 240; 24000 drained
        // over 10 s gives 10 per second.
        var discardedPerSec = Math.Min(packetsPerSec, (double)drained / Math.Max(1, pd.PacketFrames - pd.TargetQueueFrames) / seconds);
        var amounts = new ReceiveLossAdvice.Amount(discardedPerSec, (double)drained / pushed);
        var tol = ToleranceOf(snapshot);
        if (!tol.LossExceeded(amounts.PerSec ?? 0, amounts.Fraction))
        {
            return;
        }

        var member = snapshot.Members.Find(m => !m.IsMe && string.Equals(m.Name, pd.Name, StringComparison.Ordinal));
        var inputMode = member?.AudioStatus?.InputMode;
        // Input mode 2 and 3 pick their own wording; any other mode is named as ASIO buffer size.
        var sourceLabel = inputMode == 2 ? "1 回に送る量" : inputMode == 3 ? "DAW のバッファサイズ" : "ASIO バッファサイズ";
        static double Ms(int frames, int sr) => frames * 1000.0 / sr;
        var causes = new List<string>();
        var senderDelayMs = "";
        var peerRequest = member?.AcceptedBufferRequest;
        // A buffer size accepted at another member's request adds a note with the applied ms and a
        // way to revert.
        if (peerRequest != null)
        {
            senderDelayMs = $" この相手の通信バッファサイズは {peerRequest.Requester} さんの希望で {peerRequest.AppliedMs:F1}ms になっています。";
            causes.Add($"{who}さんの ⋯ メニューの「{peerRequest.Requester} の希望を元に戻す」で自分の設定に戻せます。");
        }

        // With per-peer minimum buffering off, enabling it is suggested first; both branches ask
        // for a buffer of at least one packet in ms.
        if (!snapshot.Audio.ConfiguredBufferSettings.MinimumPeerAsioBuffer)
        {
            causes.Add(
                $"「設定」→「通信バッファ・音質」→「詳細設定 (上級者向け)」(「カスタム」で出ます) の「最低バッファサイズを相手ごとのASIOバッファサイズにする」を ON にしてください (この相手の分だけ自動で足ります)。 " +
                $"または、バッファサイズを {Ms(pd.PacketFrames, sampleRate):F0}ms 以上にしてください。");
        }
        else
        {
            causes.Add($"「設定」→「通信バッファ・音質」でバッファサイズを {Ms(pd.PacketFrames, sampleRate):F0}ms 以上にしてください。");
        }

        causes.Add($"{who}さんの ⋯ →「遅延・音質の調整...」で、この相手だけ通信バッファを増やすこともできます。");
        result.Findings.Add(Finding(
            WarningSeverity,
            $"local-native-peer-jb-too-small-{pd.Index}",
            $"通信バッファサイズがメンバー「{who}」の {sourceLabel}より小さいので毎回一部捨てられています" +
                ReceiveLossAdvice.TitleSuffix(amounts),
            $"通信バッファサイズ {Ms(pd.TargetQueueFrames, sampleRate):F0}ms ({pd.TargetQueueFrames} サンプル) に対して、{who}さんは 1 回に" +
                $" {pd.PacketFrames} サンプル ({Ms(pd.PacketFrames, sampleRate):F0}ms) ずつ送ってきます。入りきらない分を毎回捨てて、補間で埋め直しています。" +
                $"\n捨てた音: {ReceiveLossAdvice.Describe(amounts)} (約 {FormatDuration(seconds)}で {drained:N0} フレーム)。{senderDelayMs}",
            string.Join(" ", causes)));
        result.ReceiveWarnObservations.Add(new ReceiveWarnObservation
        {
            Kind = "loss",
            Member = pd.Name,
            PerSec = amounts.PerSec ?? 0,
            Fraction = amounts.Fraction,
        });
    }

    /// <summary>
    /// A blank name falls back to "#" plus the peer index.
    /// </summary>
    private static string PeerLossTitle(string name, int index)
    {
        var label = string.IsNullOrWhiteSpace(name) ? $"#{index}" : name;
        return $"メンバー「{label}」の声の一部が届いていません";
    }

    /// <summary>
    /// Pointer text naming the loss finding by its title, for findings that refer to it.
    /// </summary>
    private static string SeeLossFinding(string lossTitle)
    {
        return $"届いていない分の対処は「{lossTitle}」の項目を見てください (送る側の設定か回線で直します)。";
    }
}
