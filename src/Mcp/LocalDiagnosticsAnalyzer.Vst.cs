/*
 * Turns voice-changer and VST bridge diagnostics into short Japanese status strings and into
 * findings added to a LocalDiagnosisResult. Negative numbers in the voice-changer counters mean
 * "not measured", so the formatters print a dash or list the value as unavailable. For the VST
 * bridge, the code checks the live snapshot for DAW-link state, sessions and ring buffers. A
 * 10-second test compares a before and an after snapshot, and BuildVstTestResult produces the
 * deltas that AddVstTestFindings then judges. Per-member receive quality from that test is checked
 * against the tolerance from the snapshot, and each warning raised is also recorded as a
 * ReceiveWarnObservation.
 */
using PribeZa.VstBridge;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa.Mcp;

public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// A negative ratio is the not-measured marker and prints as a dash. Otherwise the ratio is
    /// scaled to percent, so 0.1234 with the default F2 gives "12.34%".
    /// </summary>
    internal static string VcPercent(double ratio, string format = "F2")
    => ratio < 0 ? "—" : (ratio * 100.0).ToString(format) + "%";

    /// <summary>
    /// A negative EffectiveVoiceRange means no effective range was reported, so the configured
    /// VoiceRange is used instead.
    /// </summary>
    private static int EffectiveRange(VoiceChangerDiagnostics vc)
    {
        return vc.EffectiveVoiceRange >= 0 ? vc.EffectiveVoiceRange : vc.VoiceRange;
    }

    internal static string FormatVoiceChangerConfig(VoiceChangerDiagnostics vc)
    {
        // When the effective range differs from the configured one, the label shows both with an
        // arrow, so the reader can see that the range was lowered because the buffer was small.
        var eff = EffectiveRange(vc);

        var rangeLabel = eff == vc.VoiceRange
            ? VoiceRangeLabel(vc.VoiceRange)
            : $"{VoiceRangeLabel(vc.VoiceRange)} → 実効 {VoiceRangeLabel(eff)} (バッファが小さく落とされた)";

        // The "+0.0;-0.0;0.0" format forces a sign and one decimal: 3 prints as "+3.0", -2.5 as
        // "-2.5" and 0 as "0.0". Sensitivity is a 0–1 fraction, so 0.75 prints as 75%.
        return $"音程 {vc.PitchSemitones:+0.0;-0.0;0.0} / 声質 {vc.FormantSemitones:+0.0;-0.0;0.0} 半音, " +
            $"声の高さ範囲={rangeLabel}, 検出感度={vc.VoiceSensitivity * 100f:F0}%, 検出の細かさ={vc.AnalysisBlockSize}, " +
            $"応答={ResponseModeLabel(vc.ResponseMode)}, 生声抑止={(vc.DrySuppression ? "ON" : "OFF (無変換のため)")}, " +
            $"処理モード={(vc.AperiodicGate ? "息・子音を補う" : "従来")}, " +
            $"Voice Range 下限割れ={VcPercent(vc.PitchBelowRangeRatio, "F1")}, " +
            $"追加遅延={vc.LatencySamples} samples ({vc.LatencyMs:F1} ms), 稼働={(vc.IsActive ? "ON" : "OFF")}";
    }

    internal static string FormatVoiceChangerCounters(VoiceChangerDiagnostics vc)
    {
        // parts collects the measured values and missing collects the names of values that were
        // not measured. All missing names are joined into one closing part, so the text says once
        // that they are unavailable.
        var parts = new List<string>();
        var missing = new List<string>();

        // The processed and silenced counts print together only when both are measured. If either
        // is negative, the failed count can still appear on its own.
        if (vc.ProcessedBlocks >= 0 && vc.SilencedBlocks >= 0)
            parts.Add($"処理 {vc.ProcessedBlocks:N0} / 無音化 {vc.SilencedBlocks:N0} / 失敗 {VcCount(vc.FailedBlocks)}");
        else
        {
            missing.Add("処理・無音化のブロック数");
            if (vc.FailedBlocks >= 0)
                parts.Add($"失敗 {vc.FailedBlocks:N0}");
        }

        if (vc.MaxProcessMs >= 0 && vc.LastBudgetMs >= 0)
            parts.Add($"処理 最大 {vc.MaxProcessMs:F2}ms / 予算 {vc.LastBudgetMs:F2}ms");
        else
            missing.Add("処理時間と予算");

        // ProcessedBlocks must be positive here so the percentage never divides by zero; 5
        // over-budget blocks out of 1000 gives "0.50%". With zero processed blocks and a measured
        // over-budget count, a dash is shown instead of being listed as missing.
        if (vc.ProcessedBlocks > 0 && vc.OverBudgetBlocks >= 0)
            parts.Add($"予算超過 {vc.OverBudgetBlocks:N0} 回 ({100.0 * vc.OverBudgetBlocks / vc.ProcessedBlocks:F2}%)");
        else if (vc.ProcessedBlocks < 0 || vc.OverBudgetBlocks < 0)
            missing.Add("予算超過");
        else
            parts.Add("予算超過 —");

        // All three gate values must be measured (non-negative), otherwise the whole gate part is
        // reported as missing.
        if (vc.GateSilencedRatio >= 0 && vc.GateSilencedEvents >= 0 && vc.GateVoiceSeconds >= 0)
            parts.Add($"無声ゲートで無音 {vc.GateSilencedRatio * 100.0:F2}% (途切れ {vc.GateSilencedEvents} 回 / 発声 {vc.GateVoiceSeconds:F0} 秒)");
        else
            missing.Add("無声ゲートの途切れ");

        if (missing.Count > 0)
            parts.Add($"{string.Join("・", missing)}は取得できません (ネイティブ経路では計測していません)");

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Compact one-line summary that tolerates a null diagnostics object, which reads as OFF just
    /// like a disabled setting.
    /// </summary>
    internal static string FormatVoiceChangerShort(VoiceChangerDiagnostics vc)
    {
        if (vc == null || !vc.EnabledInSettings)
            return "OFF";
        // Enabled but not loadable is reported with its failure reason and the note that the mic
        // goes silent.
        if (!vc.NativeUsable)
            return $"ON だが読み込み失敗 ({vc.NativeFailureReason}) → マイク無音";

        // Either gate value being negative turns the whole silenced part into a dash.
        var silenced = vc.GateSilencedRatio >= 0 && vc.GateSilencedEvents >= 0
            ? $"{vc.GateSilencedRatio * 100.0:F2}%({vc.GateSilencedEvents}回)"
            : "—";

        return $"ON 音程{vc.PitchSemitones:+0.0;-0.0;0.0}/声質{vc.FormantSemitones:+0.0;-0.0;0.0}, {VoiceRangeLabel(EffectiveRange(vc))}, 感度{vc.VoiceSensitivity * 100f:F0}%, 細かさ{vc.AnalysisBlockSize}, " +
            $"遅延{vc.LatencyMs:F1}ms, 途切れ{silenced}";
    }

    /// <summary>
    /// Only 0 and 2 have their own labels; 1 and any unexpected value fall back to the Mid label.
    /// </summary>
    internal static string VoiceRangeLabel(int voiceRange) => voiceRange switch
    {
        0 => "Low 70Hz〜",
        2 => "High 160Hz〜",
        _ => "Mid 100Hz〜",
    };

    /// <summary>
    /// As with the voice range, only 0 and 2 are named, and every other value reads as standard.
    /// </summary>
    internal static string ResponseModeLabel(int responseMode) => responseMode switch
    {
        0 => "速い",
        2 => "ゆっくり",
        _ => "標準",
    };

    /// <summary>
    /// VST counts as active if the input mode is "VST" (any letter case) or if either the session
    /// count or the session list shows a session. The count and the list are checked separately, so
    /// either one alone is enough.
    /// </summary>
    public static bool IsVstActive(DiagnosticsSnapshot snapshot)
    {
        return string.Equals(snapshot.Audio.InputMode, "VST", StringComparison.OrdinalIgnoreCase) ||
            snapshot.VstBridge.SessionCount > 0 ||
            snapshot.VstBridge.Sessions.Count > 0;
    }

    /// <summary>
    /// Network drop counters are differenced between the two snapshots and clamped at zero. For
    /// example, before 10 and after 3, as after a counter reset, gives 0 rather than -7.
    /// </summary>
    public static VstDiagnosticsTestResult BuildVstTestResult(DiagnosticsSnapshot before, DiagnosticsSnapshot after, double elapsedSec)
    {
        var result = new VstDiagnosticsTestResult
        {
            DurationSec = elapsedSec,
            SendDropDelta = Math.Max(0, after.Network.SendDropCount - before.Network.SendDropCount),
            RecvDropDelta = Math.Max(0, after.Network.RecvDropCount - before.Network.RecvDropCount),
            RecvUnknownPeerDropDelta = Math.Max(0, after.Network.RecvUnknownPeerDropCount - before.Network.RecvUnknownPeerDropCount),
            RecvServerBinaryDropDelta = Math.Max(0, after.Network.RecvServerBinaryDropCount - before.Network.RecvServerBinaryDropCount),
        };

        // Sessions are matched by exact SessionId. A session new in the after snapshot gets a null
        // before value, and sessions present only in the before snapshot are not reported.
        foreach (var afterSession in after.VstBridge.Sessions)
        {
            var beforeSession = before.VstBridge.Sessions.FirstOrDefault(s =>
                string.Equals(s.SessionId, afterSession.SessionId, StringComparison.Ordinal));
            result.Sessions.Add(BuildVstSessionTest(beforeSession, afterSession));
        }

        // Your own member entry is skipped. Tx takes the remote side's 10-second quality (what
        // others measured of your audio) and Rx takes the locally measured one.
        foreach (var member in after.Members.Where(m => !m.IsMe))
        {
            result.MemberQualities.Add(new VstDiagnosticsMemberQuality
            {
                Name = member.Name,
                Tx = member.RemoteQuality10s,
                Rx = member.LocalQuality10s,
            });
        }

        return result;
    }

    /// <summary>
    /// Identity, connection and input level come from the after snapshot alone; only the cumulative
    /// counters below are differenced.
    /// </summary>
    private static VstDiagnosticsSessionTest BuildVstSessionTest(VstBridgeSessionDiagnostics? before, VstBridgeSessionDiagnostics after)
    {
        var vst = new VstDiagnosticsSessionTest
        {
            SessionId = after.SessionId,
            IsConnected = after.IsConnected,
            TrackName = after.TrackName,
            IsMixTrack = after.IsMixTrack,
            IsPrimaryAudioSession = after.IsPrimaryAudioSession,
            InputPeak = after.InputPeak,
            LastReadFrames = after.LastReadFrames,
        };
        // The before values pass through null-conditional access, so a session or ring missing
        // from either snapshot reaches Delta as null instead of throwing.
        vst.TotalReadFramesDelta = Delta(before?.TotalReadFrames, after.TotalReadFrames);
        vst.TotalSentFramesDelta = Delta(before?.TotalSentFrames, after.TotalSentFrames);
        vst.TotalSentPacketsDelta = Delta(before?.TotalSentPackets, after.TotalSentPackets);
        vst.TotalReturnFramesDelta = Delta(before?.TotalReturnFrames, after.TotalReturnFrames);
        vst.VstToAppWriteFrameDelta = Delta(before?.VstToAppRing?.WriteFrame, after.VstToAppRing?.WriteFrame);
        vst.VstToAppReadFrameDelta = Delta(before?.VstToAppRing?.ReadFrame, after.VstToAppRing?.ReadFrame);
        vst.VstToAppXrunDelta = Delta(before?.VstToAppRing?.Xruns, after.VstToAppRing?.Xruns);
        vst.AppToVstWriteFrameDelta = Delta(before?.AppToVstRing?.WriteFrame, after.AppToVstRing?.WriteFrame);
        vst.AppToVstReadFrameDelta = Delta(before?.AppToVstRing?.ReadFrame, after.AppToVstRing?.ReadFrame);
        vst.AppToVstXrunDelta = Delta(before?.AppToVstRing?.Xruns, after.AppToVstRing?.Xruns);
        return vst;
    }

    /// <summary>
    /// Reports live VST problems from one snapshot. The per-session ring and connection checks also
    /// run outside VST input mode whenever sessions exist.
    /// </summary>
    private static void AddVstBridgeFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
    {
        var vstMode = string.Equals(snapshot.Audio.InputMode, "VST", StringComparison.OrdinalIgnoreCase);
        var hasVstSession = snapshot.VstBridge.SessionCount > 0 || snapshot.VstBridge.Sessions.Count > 0;
        // With no VST mode and no session there is nothing to check, so no finding is added.
        if (!vstMode && !hasVstSession)
            return;

        if (vstMode)
            AddVstDawLinkFindings(result, snapshot.VstBridge);

        if (vstMode && !snapshot.VstBridge.IsRunning)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-vst-bridge-not-running",
                "VST Bridge が起動していないようです",
                "InputMode=VST ですが VstBridge.IsRunning=false です。",
                "VST入力を使う場合は、アプリ側の VST Bridge と DAW 側プラグインの接続状態を確認してください。"));
        }

        // This return ends the checks when the session count is zero, even if the session list is
        // not empty, so per-session findings are skipped in that case.
        if (vstMode && snapshot.VstBridge.SessionCount == 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-vst-session-missing",
                "VST セッションが見つかりません",
                "InputMode=VST ですが、アプリが接続中の VST/DAW セッションを検出していません。",
                "DAW側のプラグインが読み込まれているか、プラグイン側の接続状態を確認してください。"));
            return;
        }

        if (vstMode && snapshot.VstBridge.Sessions.Count > 0)
        {
            // The MIX session is recognised by IsPrimaryAudioSession. When none of the sessions is
            // primary, this is reported as an error listing every track name.
            var hasMixSession = snapshot.VstBridge.Sessions.Any(s => s.IsPrimaryAudioSession);
            if (!hasMixSession)
            {
                var trackNames = string.Join(", ", snapshot.VstBridge.Sessions.Select(s => s.TrackName));
                result.Findings.Add(Finding(
                    "error",
                    "local-vst-mix-session-missing",
                    "MIX トラックの VST プラグインが見つかりません",
                    $"接続中のセッションは stem トラックのみです (トラック: {trackNames})。",
                    "DAW のマイクトラックに Track=MIX のプラグインを挿してください。stem トラックだけでは入力も戻りも動きません。"));
            }
        }

        foreach (var session in snapshot.VstBridge.Sessions)
        {
            var label = SessionLabel(session);
            if (!session.IsConnected)
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-vst-session-stale",
                    "VST セッションが切断されている可能性があります",
                    $"{label}, IsConnected={session.IsConnected}, LastSeenAgeMs={session.LastSeenAgeMs} です。",
                    "DAWの再生/録音エンジン、プラグインの有効状態、アプリとの接続を確認してください。"));
            }

            // Both ring directions are checked for every session, and each may add missing, closed
            // or overfilled findings.
            AddVstRingFinding(result, "vst-to-app", "VST→アプリ", session.VstToAppRing);
            AddVstRingFinding(result, "app-to-vst", "アプリ→VST", session.AppToVstRing);

            if (vstMode && session.IsMixTrack && session.IsConnected)
            {
                // inputQuiet is true only if the VST-to-app ring is open, no frames were read and
                // the peak is at or below 0.0001. Because the condition below tests inputQuiet
                // first, the null-forgiven ring is only dereferenced once it is known to be
                // non-null.
                var ringConnected = session.VstToAppRing?.IsOpen == true;
                var inputQuiet = ringConnected && session.LastReadFrames <= 0 && session.InputPeak <= 0.0001f;
                var ring = session.VstToAppRing!;
                if (inputQuiet && (ring.IsOpen) && ring.FillFrames == 0)
                {
                    result.Findings.Add(Finding(
                        InfoSeverity,
                        "local-vst-input-quiet",
                        "VST 入力がまだ更新されていないようです",
                        $"{label}, LastReadFrames={session.LastReadFrames}, InputPeak={session.InputPeak:F4}, {FormatVstRing(ring)}",
                        "無音中なら問題ありません。声を出しても変わらない場合は、DAW側の入力ルーティングとプラグインの挿入位置を確認してください。"));
                }
            }
        }
    }

    private static void AddVstDawLinkFindings(LocalDiagnosisResult result, VstBridgeDiagnostics vst)
    {
        // Null prints as "-". Under a minute shows whole seconds and longer shows whole minutes:
        // 45_500 ms gives "45 秒前" and 125_000 ms gives "2 分前". Math.Max keeps a negative age from
        // printing a negative value.
        static string Age(long? ms)
        {
            if (ms is not { } v) return "-";
            return v < 60_000 ? $"{Math.Max(0, v / 1_000)} 秒前" : $"{v / 60_000} 分前";
        }

        // A reason name that parses as a DawLinkLossReason is shown with its display text; any
        // other string is shown as it is.
        static string Reason(string name)
            => Enum.TryParse<VstBridge.DawLinkLossReason>(name, out var r) ? VstBridge.DawLinkText.ReasonName(r) : name;

        // The three branches are exclusive. A current loss wins, then a DAW that stopped calling
        // the plugin, and only when the link is fine now is a loss history reported as
        // information.
        if (vst.DawLinkState == "Lost")
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-vst-daw-link-lost",
                "DAW との接続が切れています",
                $"DAW から音声が届いていません (理由: {Reason(vst.DawLinkReason)}、切れたのは {Age(vst.LastDawLinkLostAgeMs)}、" +
                $"この起動中 {vst.DawLinkLostCount} 回目)。この間、マイクの声は相手に届かず、相手の声や BGM も DAW に返りません。",
                DawLinkCause(vst.DawLinkReason)));
        }
        else if (vst.DawLinkState == "Waiting" && vst.DawLinkReason == "DawStopped")
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-vst-daw-stopped",
                "DAW から音声処理が届いていません",
                $"MIX トラックの SyncueSong VST はつながっていますが、{vst.DawLinkStalledMs / 1000} 秒のあいだ DAW がプラグインの処理を呼んでいません。",
                VstBridge.DawLinkText.Cause(VstBridge.DawLinkLossReason.DawStopped)));
        }
        else if (vst.DawLinkLostCount > 0)
        {
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-vst-daw-link-lost-history",
                $"この起動中に DAW との接続が {vst.DawLinkLostCount} 回切れました",
                $"いまはつながっています。最後に切れたのは {Age(vst.LastDawLinkLostAgeMs)} (理由: {Reason(vst.LastDawLinkLostReason)})、" +
                $"戻ったのは {Age(vst.LastDawLinkRecoveredAgeMs)} です。",
                "切れている間は声が相手に届かず、DAW にも何も返りません。繰り返すときは DAW のオーディオデバイスの設定や、プラグインを外していないかを確認してください。"));
        }
    }

    /// <summary>
    /// Judges the deltas from BuildVstTestResult. A null test (no 10-second test run) adds nothing.
    /// </summary>
    private static void AddVstTestFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, VstDiagnosticsTestResult? test)
    {
        if (test == null)
            return;

        foreach (var session in test.Sessions)
        {
            var label = SessionLabel(session);
            if (session.IsMixTrack)
            {
                // Input movement is checked only for the MIX track. Any one of the three deltas
                // being exactly zero is enough to warn.
                var newFramesMissing = session.TotalReadFramesDelta == 0 ||
                    session.VstToAppWriteFrameDelta == 0 ||
                    session.VstToAppReadFrameDelta == 0;
                if (newFramesMissing)
                {
                    result.Findings.Add(Finding(
                        WarningSeverity,
                        "local-vst-test-input-not-moving",
                        "10 秒テスト中に VST→アプリ入力の更新が確認できません",
                        $"{label}, TotalReadFramesΔ={session.TotalReadFramesDelta}, VST→App writeΔ={session.VstToAppWriteFrameDelta}, readΔ={session.VstToAppReadFrameDelta} です。",
                        "DAW の再生/録音エンジン、プラグイン挿入位置、VST 入力 ring を確認してください。"));
                }
            }

            // Unlike the input check, the return-path check applies to every session, MIX or stem.
            if (session.AppToVstWriteFrameDelta == 0 ||
                session.AppToVstReadFrameDelta == 0 ||
                session.TotalReturnFramesDelta == 0)
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-vst-test-output-not-moving",
                    "10 秒テスト中に アプリ→VST 戻り出力の更新が確認できません",
                    $"{label}, TotalReturnFramesΔ={session.TotalReturnFramesDelta}, App→VST writeΔ={session.AppToVstWriteFrameDelta}, readΔ={session.AppToVstReadFrameDelta} です。",
                    "DAW 側が App→VST ring を読んでいるか、戻り音声のルーティングを確認してください。"));
            }

            if (session.VstToAppXrunDelta > 0 || session.AppToVstXrunDelta > 0)
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-vst-test-xrun-increased",
                    "10 秒テスト中に VST ring の xrun が増えました",
                    $"{label}, VST→App xrunΔ={session.VstToAppXrunDelta}, App→VST xrunΔ={session.AppToVstXrunDelta} です。",
                    "DAW/VST 側またはアプリ側の処理負荷、shared-memory ring の読み書き詰まりを確認してください。"));
            }
        }

        // Any one of the four clamped drop deltas being positive raises a single network finding
        // that shows all four.
        if (test.SendDropDelta > 0 ||
            test.RecvDropDelta > 0 ||
            test.RecvUnknownPeerDropDelta > 0 ||
            test.RecvServerBinaryDropDelta > 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-vst-test-network-drop-increased",
                "10 秒テスト中に network drop が増えました",
                $"sendDropΔ={test.SendDropDelta}, recvDropΔ={test.RecvDropDelta}, unknownPeerDropΔ={test.RecvUnknownPeerDropDelta}, serverBinaryDropΔ={test.RecvServerBinaryDropDelta} です。",
                "送受信キュー、endpoint、CPU負荷を確認してください。"));
        }

        // Each remote member is checked in both directions, with codes that tell sending and
        // receiving apart.
        foreach (var quality in test.MemberQualities)
        {
            AddQualityFinding(result, snapshot, quality.Name, "local-to-remote", true, quality.Tx);
            AddQualityFinding(result, snapshot, quality.Name, "remote-to-local", false, quality.Rx);
        }
    }

    private static void AddQualityFinding(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        string memberName,
        string code,
        bool isTx,
        QualityDiagnostics quality)
    {
        // Quality that is null, not valid, or whose latest sample is not recent enough is ignored,
        // so old data raises no warning.
        if (quality?.Valid != true || !IsRecent(quality.LatestSampleAgeMs, FreshQualitySampleAgeMs))
            return;

        var label = isTx ? $"こちら→メンバー「{memberName}」" : $"メンバー「{memberName}」→こちら";

        // Null or negative rates and packet rates are treated as zero.
        var lossRate = quality.SeqSkipRate is { } skip && skip > 0 ? skip : 0;
        var lateRate = quality.UnderrunRate is { } underrun && underrun > 0 ? underrun : 0;
        var packetsPerSec = quality.PacketsPerSec is { } packets && packets > 0 ? packets : 0;

        var peer = snapshot.NativeAudioCore.Peers.FirstOrDefault(x => string.Equals(x.Name, memberName, StringComparison.Ordinal));

        // A per-second amount needs a packet rate: 2% loss at 50 packets/s gives 1.0 lost per
        // second. With no packet rate, PerSec stays null and only the fraction is judged.
        var loss = new ReceiveLossAdvice.Amount(packetsPerSec > 0 ? lossRate * packetsPerSec : null, lossRate);
        // For the receiving side, the late fraction is recalculated by UnderrunFraction when a
        // native peer with the same exact name exists. The sending side and unmatched members use
        // the raw underrun rate.
        var late = new ReceiveLossAdvice.Amount(packetsPerSec > 0 ? lateRate * packetsPerSec : null, isTx ? lateRate : (peer != null ? UnderrunFraction(snapshot, peer, lateRate) : lateRate));

        var tolerance = ToleranceOf(snapshot);
        var message = $"{ReceiveLossAdvice.Rates(loss, late)} (10 秒テスト: {quality.WindowSec:F1} 秒)\n{tolerance.Describe()}\n" +
            (isTx
                ? $"{memberName}さんの PC で数えた値です。"
                : "届いていない音声は途中の回線で失われた音、間に合わなかった音声は届いたが鳴らす時刻に間に合わなかった音です。");

        if (tolerance.LossExceeded(loss.PerSec ?? 0.0, loss.Fraction))
        {
            result.ReceiveWarnObservations.Add(new ReceiveWarnObservation { Kind = "loss", Member = memberName, PerSec = loss.PerSec ?? 0.0, Fraction = loss.Fraction });

            // For received audio, an existing native peer-loss finding for the same member is
            // looked up by code prefix and title prefix. If found, the advice points to it instead
            // of repeating the guidance. This only works when those findings were added to result
            // before this call.
            var finding = !isTx
                ? result.Findings.FirstOrDefault(f => f.Code.StartsWith("local-native-peer-loss-", StringComparison.Ordinal) && f.Title.StartsWith(PeerLossTitle(memberName, -1), StringComparison.Ordinal))
                : null;
            var advice = isTx
                ? ReceiveLossAdvice.NotArrivedAdvice(SelfSender(snapshot))
                : (finding != null
                    ? SeeLossFinding(PeerLossTitle(memberName, -1))
                    : ReceiveLossAdvice.NotArrivedAdvice(MemberSender(snapshot, memberName)) + " こちらの受信バッファを増やしても、届いていない音は戻りません。");

            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-vst-test-quality-loss-{code}",
                $"10 秒テスト: {label}の声の一部が届いていません{ReceiveLossAdvice.TitleSuffix(loss)}",
                message,
                advice));
        }

        // Received audio is judged with LateExceeded and sent audio with LateExceededConfigured.
        // Loss and late warnings are independent, so one member can get both.
        if (!isTx ? tolerance.LateExceeded(late.PerSec ?? 0.0, late.Fraction) : tolerance.LateExceededConfigured(late.PerSec ?? 0.0, late.Fraction))
        {
            result.ReceiveWarnObservations.Add(new ReceiveWarnObservation { Kind = "late", Member = memberName, PerSec = late.PerSec ?? 0.0, Fraction = late.Fraction });
            // The jitter buffer size in ms is taken as configured, or else converted from samples.
            // 480 samples at 48 kHz gives 10 ms, and 48 kHz is assumed when the sample rate is not
            // positive.
            var sr = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48_000;
            var jbMs = snapshot.Audio.ConfiguredBufferSettings.JitterBufferMs ?? (snapshot.Audio.ConfiguredBufferSettings.JitterBufferSamples * 1000.0 / sr);
            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-vst-test-quality-underrun-{code}",
                $"10 秒テスト: {label}の声が間に合わずに途切れています{ReceiveLossAdvice.TitleSuffix(late)}",
                message,
                isTx ? ReceiveLossAdvice.RemoteLateAdvice(memberName) : ReceiveLossAdvice.MonitorLateAdvice(jbMs)));
        }
    }

    private static string SessionLabel(VstDiagnosticsSessionTest session)
        => FormatSessionLabel(session.SessionId, session.TrackName, session.IsPrimaryAudioSession);

    private static string SessionLabel(VstBridgeSessionDiagnostics session)
        => FormatSessionLabel(session.SessionId, session.TrackName, session.IsPrimaryAudioSession);

    private static string FormatSessionLabel(string sessionId, string trackName, bool isPrimary)
    {
        // Long session IDs are cut to their first 8 characters and an empty track name shows "?".
        // For example, a primary MIX session prints as "トラック=MIX (primary), SessionId=" followed
        // by 8 characters.
        var id = sessionId.Length > 8 ? sessionId[..8] : sessionId;
        var track = string.IsNullOrEmpty(trackName) ? "?" : trackName;
        return $"トラック={track}{(isPrimary ? " (primary)" : "")}, SessionId={id}";
    }

    private static void AddVstRingFinding(
        LocalDiagnosisResult result,
        string directionCode,
        string directionLabel,
        VstBridgeRingDiagnostics? ring)
    {
        // A null ring means its state could not be read. This return skips the closed and
        // overfilled checks, which need a ring object.
        if (ring == null)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-{directionCode}-ring-missing",
                $"{directionLabel} バッファが開けていません",
                "VST Bridge セッションはありますが、共有メモリ ring の状態が取得できません。",
                "DAW側プラグインとの接続をいったん切り直して再確認してください。"));
            return;
        }

        if (!ring.IsOpen)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-{directionCode}-ring-closed",
                $"{directionLabel} バッファが閉じています",
                FormatVstRing(ring),
                "DAW側プラグインとの接続をいったん切り直して再確認してください。"));
        }

        // Closed and overfilled are checked separately, so one ring can produce both findings.
        if (ring.IsOverfilled)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-{directionCode}-ring-overfilled",
                $"{directionLabel} バッファが大きく溜まっています",
                FormatVstRing(ring),
                "DAW/VST側またはアプリ側のどちらかが読み出せていない可能性があります。再生状態、プラグイン有効状態、CPU負荷を確認してください。"));
        }
    }

    private static string FormatVstRing(VstBridgeRingDiagnostics ring)
    {
        // Optional fill values print as "-" when absent. A full line looks like "fill=480/4800
        // frames (10.00 ms, 10.0%), xruns=0".
        var fillMs = ring.FillMs is { } ms ? $"{ms:F2} ms" : "-";
        var fillPercent = ring.FillPercent is { } percent ? $"{percent:F1}%" : "-";
        return $"fill={ring.FillFrames}/{ring.CapacityFrames} frames ({fillMs}, {fillPercent}), xruns={ring.Xruns}";
    }

    /// <summary>
    /// Candidate buffer sizes in samples, in ascending order from 32 to 1024.
    /// </summary>
    private static readonly int[] CandidateBufferSamples = [32, 48, 64, 96, 128, 160, 192, 224, 256, 384, 448, 512, 768, 1024];

    /// <summary>
    /// Stream names are compared without regard to letter case in both sets.
    /// </summary>
    private static readonly HashSet<string> DeviceDriftReferenceStreams = new(StringComparer.OrdinalIgnoreCase) { "local", "sfx", "click", "chime", "bgm", "bgm_guide" };

    private static readonly HashSet<string> LocallyFedStreams = new(StringComparer.OrdinalIgnoreCase) { "local", "mic", "bgm", "bgm_guide", "bgm_test", "click", "sfx", "chime", "reverb" };

    /// <summary>
    /// Returns the cause text for a reason name that parses as a DawLinkLossReason, and an empty
    /// string for any other name, so callers can pass the raw state string.
    /// </summary>
    internal static string DawLinkCause(string name)
        => Enum.TryParse<VstBridge.DawLinkLossReason>(name, out var reason) ? VstBridge.DawLinkText.Cause(reason) : "";

    internal readonly partial record struct ReceiveTolerance(double LossPerSec, double LossPercent, double LatePerSec, double LatePercent, double LatePerSecConfigured);
}
