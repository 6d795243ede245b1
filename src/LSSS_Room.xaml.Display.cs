/*
 * Works out which SYNC reference is active and shows it in the room page, on the member cards and
 * in the broadcast mixer delays. ResolveSyncReference turns the session settings and a connection
 * snapshot into a SyncReference. In auto mode, ApplyAutoBgmReference passes peer BGM flags and
 * recording state to autoSyncLatch, writes its pick back into the settings, and saves and logs
 * only when something changed. UpdateSyncStateSummary builds the summary text and SyncMon tooltip
 * from the resolved fields, and UpdateMemberSyncButtons lights the member cards and blinks one
 * through a shared DispatcherTimer. The menu handlers write settings, save, then call
 * RefreshSyncFeatureUi and RefreshSyncDelayNow in that order.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    /// <summary>
    /// Rebuilds the summary label and the SyncMon tooltip from the resolved reference, the effect
    /// measurement flags, the latch status and the lane settings.
    /// </summary>
    private void UpdateSyncStateSummary()
    {
        // Returns before anything else when the label has not been created yet.
        if (SyncStateSummaryText == null) return;

        // This runs on every call, even when the cache check below returns early.
        UpdateMonitorLeadDisplay();

        var s = appSetting.sessionSetting;
        SyncReferenceKind kind = resolvedSyncKind;
        // Effect measurement can be waiting for a reference while no kind is resolved. In that
        // case the peer name is still carried so it can be shown.
        bool effectWaiting = kind == SyncReferenceKind.None && syncEffectReferenceWaiting;
        string peer = kind == SyncReferenceKind.Peer || effectWaiting
            ? (resolvedSyncPeerName ?? string.Empty)
            : string.Empty;
        var (heldMode, heldPeer) = autoSyncLatch.HeldCandidate;
        // Cache check: every input is compared with the value from the last build, and the method
        // returns only when all of them match. The first call always rebuilds because
        // syncSummaryInitialized starts false. Any new input to the text must be added both here
        // and to the cache assignments below, or changes to it will not show.
        if (syncSummaryInitialized
            && autoSyncLatch.Status == lastAutoSyncStatus
            && string.Equals(heldMode, lastAutoHeldMode, StringComparison.Ordinal)
            && string.Equals(heldPeer, lastAutoHeldPeer, StringComparison.Ordinal)
            && kind == lastSyncSummaryKind && string.Equals(peer, lastSyncSummaryPeer, StringComparison.Ordinal)
            && s.asioSyncDelay == lastSyncSummaryMonitor && s.wasapiSyncDelay == lastSyncSummaryBroadcast
            && (s.syncFeatureEnabled && s.syncAutoBgmReference) == lastSyncSummaryAuto
            && syncEffectState == lastSyncEffectState && syncEffectTooFar == lastSyncEffectTooFar
            && syncEffectRateMismatch == lastSyncEffectRateMismatch
            && syncEffectUnmeasured == lastSyncEffectUnmeasured
            && effectWaiting == lastSyncEffectReferenceWaiting)
        {
            return;
        }
        // The cache is refreshed before the text is built, so the next call with the same inputs
        // skips the build.
        lastAutoSyncStatus = autoSyncLatch.Status;
        lastAutoHeldMode = heldMode;
        lastAutoHeldPeer = heldPeer;
        lastSyncSummaryKind = kind;
        lastSyncSummaryPeer = peer;
        lastSyncSummaryMonitor = s.asioSyncDelay;
        lastSyncSummaryBroadcast = s.wasapiSyncDelay;
        lastSyncSummaryAuto = s.syncFeatureEnabled && s.syncAutoBgmReference;
        lastSyncEffectState = syncEffectState;
        lastSyncEffectTooFar = syncEffectTooFar;
        lastSyncEffectRateMismatch = syncEffectRateMismatch;
        lastSyncEffectUnmeasured = syncEffectUnmeasured;
        lastSyncEffectReferenceWaiting = effectWaiting;
        syncSummaryInitialized = true;

        // A null summary means no reference to show. A Peer kind with a blank name counts as null,
        // and a waiting effect shows the peer name only when it is not blank.
        string? summary = kind switch
        {
            SyncReferenceKind.SelfMic => "自分のマイク",
            SyncReferenceKind.SelfBgm => "自分のBGM",
            SyncReferenceKind.Peer => string.IsNullOrWhiteSpace(peer) ? null : peer,
            _ when effectWaiting && !string.IsNullOrWhiteSpace(peer) => peer,
            _ => null
        };

        // 適用音の実測状態を基準表示に付ける。理由: SyncEffectivenessPolicy
        bool effectDescribed = SyncEffectivenessPolicy.TryDescribe(
            effectWaiting, syncEffectState, syncEffectTooFar,
            syncEffectRateMismatch, syncEffectUnmeasured, 1500, out string effectSuffix, out string effectNote);
        // The effect suffix is added only to an existing summary. effectNote is used later in the
        // tooltip, which is reached only when the summary is not null.
        if (summary != null && effectDescribed)
        {
            summary += effectSuffix;
        }
        // 配信へのブロック通知の痕跡も状態へ。理由: BroadcastSyncNoticePolicy.SummarySuffix
        if (summary != null)
        {
            // The block-notice suffix comes from the feature flag and the broadcast lane. A null
            // result adds nothing.
            string? blockSuffix = BroadcastSyncNoticePolicy.SummarySuffix(
                s.syncFeatureEnabled, s.wasapiSyncDelay);
            if (blockSuffix != null) summary += blockSuffix;
        }

        // The held candidate is shown only in auto mode while the latch is Recording. Held mode
        // SelfBgm gives the self label, and otherwise a non-empty held peer name is used. For
        // example, Recording with heldMode "Peer" and heldPeer "A" gives "A". An empty name gives
        // null, and the plain auto branch is used instead.
        string? autoHolding = s.syncFeatureEnabled && s.syncAutoBgmReference
            && autoSyncLatch.Status == AutoSyncStatus.Recording
            ? (heldMode == "SelfBgm" ? "自分" : heldPeer.Length > 0 ? heldPeer : null)
            : null;
        if (autoHolding != null)
        {
            // The hold message replaces or wraps the summary, and the status reason branch below
            // is skipped.
            summary = summary == null
                ? $"自動 ({autoHolding}が再生中・録音中なので保留)"
                : $"自動: {summary}・録音中なので保留（{autoHolding}が再生中）";
        }
        else if (s.syncFeatureEnabled && s.syncAutoBgmReference)
        {
            // In auto mode with nothing held, the summary gets an auto prefix, or the waiting text
            // when no reference was resolved. The latch status reason is then appended. Recording
            // with no held candidate gets the recording reason here.
            summary = summary == null ? "自動 (再生・計測待ち)" : $"自動: {summary}";
            // 非再生の理由を一言添える（待機・録音中・退出）。
            string why = autoSyncLatch.Status switch
            {
                AutoSyncStatus.Holding => "・次の曲を待機（最大5秒）",
                AutoSyncStatus.Recording => "・録音中は自動変更を保留",
                AutoSyncStatus.Departed => "・基準が退出（戻るか次の曲で選び直します）",
                _ => "",
            };
            summary += why;
        }

        // With nothing to show, the label is collapsed and the tooltip goes back to the generic
        // text.
        if (summary == null)
        {
            SyncStateSummaryText.Visibility = Visibility.Collapsed;
            ToolTipService.SetToolTip(SyncMonButton, "SyncMon を開く (同期のズレを見る・SYNC基準を選ぶ・タイミングを微調整する)");
            return;
        }

        SyncStateSummaryText.Text = "基準: " + summary;
        SyncStateSummaryText.Visibility = Visibility.Visible;
        // The tooltip adds the effect warning, the hold instructions when a candidate is held, and
        // the ON/OFF state of both lanes.
        ToolTipService.SetToolTip(SyncMonButton,
            "SYNC 基準: " + summary
            + "\n" + (effectDescribed ? "⚠ " + effectNote + "\n\n" : "")
            + (autoHolding != null ? $"{autoHolding}が再生中ですが、"
                + "録音中なので自動では基準を変えていません。"
                + "\n今すぐ合わせるには「やりたいことから探す」"
                + "→「自動SYNCの基準を選び直す」(または録音を止める)。\n\n" : "")
            + "自分が聴く音にも適用: " + (s.asioSyncDelay ? "ON" : "OFF")
            + "\n配信・録音にも適用: " + (s.wasapiSyncDelay ? "ON" : "OFF")
            + "\n\nクリックで SyncMon を開く (ズレを見る・基準を選ぶ・微調整する)"
            + "\n自動基準の選び直し: "
            + "「やりたいことから探す」→「自動SYNCの基準を選び直す」");
    }

    /// <summary>
    /// Checks run in a fixed order: feature off, exact "SelfMic", exact "SelfBgm", then the peer
    /// path. Any other mode string, including a different case, takes the peer path.
    /// </summary>
    private SyncReference ResolveSyncReference(IReadOnlyList<ConnectionInfo> peers, AppSetting.SessionSetting s)
    {
        // Feature off always gives None with no name, even when a reference mode is stored.
        if (!s.syncFeatureEnabled) return new SyncReference(SyncReferenceKind.None, null, null, false);
        if (string.Equals(s.syncReferenceMode, "SelfMic", StringComparison.Ordinal))
            return new SyncReference(SyncReferenceKind.SelfMic, null, null, false);
        if (string.Equals(s.syncReferenceMode, "SelfBgm", StringComparison.Ordinal))
            return new SyncReference(SyncReferenceKind.SelfBgm, null, null, false);

        // 設定の相手名が無ければセッションの同期対象を使う
        string? name = !string.IsNullOrWhiteSpace(s.syncReferencePeerName)
            ? s.syncReferencePeerName
            : session.SyncTargetName;
        // No name in the settings and no session target means None, with no name.
        if (string.IsNullOrWhiteSpace(name)) return new SyncReference(SyncReferenceKind.None, null, null, false);

        // The local connection is excluded, so a name equal to one's own user name never matches.
        ConnectionInfo? peer = peers.FirstOrDefault(
            c => !c.IsMe && string.Equals(c.UserName, name, StringComparison.Ordinal));
        // The named peer is not connected. The result is None, but the name is kept so callers can
        // still show it.
        if (peer == null) return new SyncReference(SyncReferenceKind.None, name, null, false);
        // The peer is found but its probe RTT is not usable at the current tick. The result is
        // None with the name kept, and this is the only case where the last argument is true.
        if (!IsProbeRttUsable(peer, Environment.TickCount64))
            return new SyncReference(SyncReferenceKind.None, name, null, true);
        return new SyncReference(SyncReferenceKind.Peer, name, peer, false);
    }

    /// <summary>
    /// Returns a one-way time in ms between peerName and referenceName from the mesh store, or -1
    /// with basis None when nothing is known. Measured link values are preferred over estimates.
    /// </summary>
    private double LookupMeshOneWay(string referenceName, string peerName, out MeshOneWayBasis basis)
    {
        PeerMeshStore mesh = session.PeerMeshStore;
        // Measured values return with basis Split. Every other path sets basis explicitly.
        basis = MeshOneWayBasis.Split;

        // A negative BackwardMs or ForwardMs counts as not measured, and the lookup moves on to
        // the next source.
        if (mesh.TryGetLink(peerName, referenceName, out PeerMeshStore.MeshLink direct) && direct.BackwardMs >= 0)
        {
            return direct.BackwardMs;
        }
        if (mesh.TryGetLink(referenceName, peerName, out PeerMeshStore.MeshLink reverse) && reverse.ForwardMs >= 0)
        {
            return reverse.ForwardMs;
        }

        // 直接の片道値が無いときは推定値を使う
        double best = -1;
        MeshOneWayBasis bestBasis = MeshOneWayBasis.None;
        // The same links are looked up again for estimates. A non-rough estimate from either
        // direction returns at once, and the direct link is tried first.
        if (mesh.TryGetLink(peerName, referenceName, out direct))
        {
            double est = mesh.EstimateOneWayMs(peerName, direct, out MeshOneWayBasis estBasis);
            if (est >= 0 && !estBasis.IsRough())
            {
                basis = estBasis;
                return est;
            }
            // A rough direct estimate is kept only as a fallback.
            if (est >= 0) { best = est; bestBasis = estBasis; }
        }
        if (mesh.TryGetLink(referenceName, peerName, out reverse))
        {
            double est = mesh.EstimateOneWayMs(referenceName, reverse, out MeshOneWayBasis estBasis);
            if (est >= 0 && !estBasis.IsRough())
            {
                basis = estBasis;
                return est;
            }
            // どちらも粗い推定なら PingPlusPipeline を PingHalf より優先する
            if (est >= 0 && (best < 0 || (estBasis == MeshOneWayBasis.PingPlusPipeline
                && bestBasis == MeshOneWayBasis.PingHalf)))
            {
                best = est;
                bestBasis = estBasis;
            }
        }
        // If neither link exists, or both estimates are negative, this returns -1 with basis None.
        basis = bestBasis;
        return best;
    }

    /// <summary>
    /// Converts ms to samples at the mixer rate with midpoint rounding away from zero, so a product
    /// of 2.5 samples becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static int MsToSamples(double ms)
    {
        return (int)Math.Round(ms * AudioMixer.SampleRate / 1000.0, MidpointRounding.AwayFromZero);
    }

    private static double SamplesToMs(int samples)
    {
        // A non-positive rate gives 0 ms instead of dividing by zero.
        if (AudioMixer.SampleRate <= 0) return 0;
        return samples * 1000.0 / AudioMixer.SampleRate;
    }

    /// <summary>受信ミキサーと同じ実効ジッタを、モニター出力リング側で top-up する。</summary>
    private static int MonitorFollowRingRoom(AudioMixer mixer, string userName)
    {
        // The native core's rate is used when it is positive, and the mixer rate otherwise. With
        // no core, the hardware buffer counts as 0 frames.
        NativeBridge.NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        int fs = core is { SampleRate: > 0 } ? core.SampleRate : AudioMixer.SampleRate;
        int hardware = core?.FramesPerBuffer ?? 0;
        // A null mixer counts as 0 configured jitter samples.
        int configured = mixer?.GetConfiguredJitterBufferSamples(userName) ?? 0;
        return SyncFollowLag.MonitorRingRoomFrames(fs, configured, hardware);
    }

    /// <summary>
    /// ミキサー側の同期ディレイを正規化して適用する。
    /// 全ストリームの最小ディレイを各ストリームから差し引く。
    /// </summary>
    private static int ApplyMixerDelays(
        AudioMixer mixer,
        int syncDelay,
        int micOffset,
        int vcLatency,
        IReadOnlyDictionary<string, int> peerExtraDelays,
        IReadOnlyDictionary<string, int> followLags,
        IReadOnlyDictionary<string, int> ringRooms,
        List<KeyValuePair<string, AudioStream>> streamsScratch,
        bool forceApply = false)
    {
        // With a null mixer, no streams are touched and the result is 0.
        if (mixer == null) return 0;

        // Fills the caller-owned scratch list, which is reused between calls.
        mixer.CopyAllStreamsWithName(streamsScratch);

        // An int.MaxValue result is treated as "no minimum" and becomes 0 below.
        int minDelay = SyncFollowLag.MinStreamDelay(streamsScratch, syncDelay, micOffset, vcLatency, peerExtraDelays);
        // The delay of the local timeline is computed from its first stream name so that it can be
        // set on the mixer relative to the same minimum.
        int localTimelineDelay = SyncAlignment.ComputeStreamDelay(
            SyncAlignment.LocalTimelineStreamNames[0],
            syncDelay,
            micOffset,
            vcLatency,
            peerExtraDelays);
        // Math.Min keeps this at zero or above. For example, a local delay of 1200 with a minimum
        // of 800 gives 400. This runs before the int.MaxValue reset, so with no minimum it gives
        // 0.
        mixer.LocalTimelineDelaySamples = localTimelineDelay - Math.Min(minDelay, localTimelineDelay);
        mixer.LocalTimelineMicOffsetSamples = micOffset;
        if (minDelay == int.MaxValue) minDelay = 0;

        // Every stream gets its delay minus minDelay, and the follow lags and ring rooms are
        // passed through. forceApply is passed on as given.
        SyncFollowLag.ApplyNormalized<AudioStream, AudioStreamDelayAccess>(
            streamsScratch, syncDelay, micOffset, vcLatency, peerExtraDelays, minDelay, followLags,
            ringRooms, forceApply,
            default(AudioStreamDelayAccess)
        );
        // Returns the amount subtracted so the caller knows the shift that was applied.
        return minDelay;
    }

    /// <summary>いずれかのローカル再生（BGM押下演奏 or テストBGM）が動いているか</summary>
    internal static bool LocalBgmPlaying => BgmPlayer.IsAnyPlaying || TestBgmInjector.IsActive;

    /// <summary>相手が BGM 再生中か（RemoteMicLevelFlags の bit1）</summary>
    internal static bool IsPeerBgmPlaying(ConnectionInfo conn) =>
        (conn.RemoteMicLevelFlags & 2) != 0;

    /// <summary>
    /// Runs the one-time lane repair, then, in auto mode only, lets the latch choose the reference
    /// from who is playing BGM.
    /// </summary>
    private void ApplyAutoBgmReference(IReadOnlyList<ConnectionInfo> peers, AppSetting.SessionSetting s)
    {
        RepairAutoSyncWithoutLaneOnce();

        // Manual or off: the diagnostics are cleared and the stored reference is left to manual
        // choices.
        if (!s.syncFeatureEnabled || !s.syncAutoBgmReference)
        {
            CurrentAutoSyncStatus = null; // 診断表示を片付ける
            CurrentAutoHeldLabel = null;
            return; // 手動モード: 何もしない（IsSynced は手動クリックが持つ）
        }

        // The scratch sets are reused and cleared on every call. The local connection and blank
        // user names are skipped.
        autoBgmPlayingScratch.Clear();
        autoBgmConnectedScratch.Clear();
        foreach (var conn in peers)
        {
            if (conn.IsMe || string.IsNullOrWhiteSpace(conn.UserName)) continue;
            autoBgmConnectedScratch.Add(conn.UserName);
            if (IsPeerBgmPlaying(conn)) autoBgmPlayingScratch.Add(conn.UserName);
        }

        // Either recorder running counts as recording. The latch uses this to hold changes.
        bool recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
        var (mode, peer) = autoSyncLatch.Update(
            LocalBgmPlaying, autoBgmConnectedScratch, autoBgmPlayingScratch, recording, Environment.TickCount64);
        // The diagnostic status name is looked up by the enum's integer value, so
        // AutoSyncStatusNames must follow the enum order.
        CurrentAutoSyncStatus = AutoSyncStatusNames[(int)autoSyncLatch.Status];
        var (heldMode, heldPeer) = autoSyncLatch.HeldCandidate;
        // Uses the same held-label rule as the summary: the self label for SelfBgm, otherwise a
        // non-empty peer name, otherwise null.
        string? heldLabel = heldMode == "SelfBgm" ? "自分" : heldPeer.Length > 0 ? heldPeer : null;
        CurrentAutoHeldLabel = heldLabel; // 診断: 保留中の候補も出す

        // Each setting is written only when it differs. When neither differs, nothing is saved or
        // logged.
        bool changed = false;
        if (!string.Equals(s.syncReferenceMode, mode, StringComparison.Ordinal))
        {
            s.syncReferenceMode = mode;
            changed = true;
        }
        if (!string.Equals(s.syncReferencePeerName, peer, StringComparison.Ordinal))
        {
            s.syncReferencePeerName = peer;
            changed = true;
        }
        if (!changed) return;

        // 診断: 次の RefreshSyncDelayNow が「切替起因の補正リセット」と説明できるように
        autoReferenceSwitchPending = true;

        // 自動切替は session.SyncTargetName を UI 無しで書き換えるので、ここで保存する
        session.SyncTargetName = mode == "Peer" && peer.Length > 0 ? peer : null;
        // A failed save is swallowed. The in-memory settings keep the new values.
        try { appSetting.Save(); } catch { /* 保存失敗はベストエフォート */ }

        var logBuffer = PribeZa.Mcp.LogRingBuffer.Instance;
        logBuffer.Append(
            $"[AutoSync] 基準を {(mode == "SelfBgm" ? "自分のBGM" : (peer.Length > 0 ? peer : "なし"))} に" +
            $" (自分={LocalBgmPlaying} 再生中の相手={string.Join(",", autoBgmPlayingScratch)} 録音中={recording})");
    }

    /// <summary>
    /// 自動SYNCなのに適用先（モニター・配信）がどちらも無い設定を、一度だけ修復して配信を ON にする。
    /// </summary>
    private void RepairAutoSyncWithoutLaneOnce()
    {
        // The flag is set before the checks, so this runs at most once per page instance, even
        // when there was nothing to repair.
        if (autoSyncLaneRepairChecked) return;
        autoSyncLaneRepairChecked = true;
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        // Repairs only auto mode with both lanes off. Any lane already on leaves the settings
        // alone.
        if (!s.syncFeatureEnabled || !s.syncAutoBgmReference || s.asioSyncDelay || s.wasapiSyncDelay) return;
        s.wasapiSyncDelay = true;
        try { appSetting.Save(); } catch { /* 保存失敗はベストエフォート */ }
        PribeZa.Mcp.LogRingBuffer.Instance.Append(
            "[AutoSync] 自動なのに適用先が無かったので配信を ON (入室時)");
    }

    private void ResetAutoSyncReference_Click(object sender, RoutedEventArgs e)
    {
        // Recording state is read before the reset so the status text matches the moment of the
        // click.
        bool recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
        autoSyncLatch.Reset(immediate: true);
        // This may return early when the mode is already AutoBgm, which is why the delay refresh
        // below is called explicitly.
        SetSyncFeatureMode(SyncFeatureMode.AutoBgm);
        RefreshSyncDelayNow();
        // 録音中は自動更新を保留することを、押した瞬間に明示する。
        SyncGuideStatus.Text = recording
            ? "いまの再生状況で基準を選び直しました。録音中なので、この後は録音を止めるまで自動では変えません。"
            : "BGMを再生している人を自動で選びます。適用先はSYNC設定で確認してください。";
    }

    /// <summary>
    /// Makes two passes over Members. The first sets IsSynced and picks the blink candidate, and
    /// the second applies button state using the final candidate.
    /// </summary>
    private void UpdateMemberSyncButtons(SyncReference reference, AppSetting.SessionSetting s)
    {
        SyncReferenceKind syncKind = reference.Kind;
        CurrentEffectiveSyncKind = syncKind.ToString();
        CurrentEffectiveSyncPeer = syncKind == SyncReferenceKind.Peer ? reference.PeerName : null;
        bool effectEnabled = s.wasapiSyncDelay; // 配信・録音への適用
        bool autoMode = s.syncFeatureEnabled && s.syncAutoBgmReference;

        RoomMemberViewModel? blinkCandidate = null;
        int litCount = 0;
        bool stateChanged = false;
        for (int i = 0; i < Members.Count; i++)
        {
            var member = Members[i];
            // The self card matches either self kind. A peer card matches only a Peer reference
            // with the same ordinal name.
            bool matchesReference = member.IsSelf
                ? (syncKind == SyncReferenceKind.SelfMic || syncKind == SyncReferenceKind.SelfBgm)
                : syncKind == SyncReferenceKind.Peer
                    && string.Equals(reference.PeerName, member.Name, StringComparison.Ordinal);
            bool lit = SyncCardClickPolicy.IsLit(effectEnabled, autoMode, matchesReference);
            if (member.IsSynced != lit)
            {
                member.IsSynced = lit;
                stateChanged = true;
            }
            if (lit) litCount++;
            // When several members qualify, the last one in Members order becomes the blink
            // candidate.
            if (SyncCardClickPolicy.Blinks(effectEnabled, autoMode, matchesReference)) blinkCandidate = member;
        }
        SetSyncBlinkTarget(blinkCandidate);
        bool selfReference = syncKind == SyncReferenceKind.SelfMic;
        string? blinkPeerNotice = blinkCandidate is { IsSelf: false } ? blinkCandidate.Name : null;
        bool blinkSelfNotice = blinkCandidate != null && blinkCandidate.IsSelf;
        for (int i = 0; i < Members.Count; i++)
        {
            var member = Members[i];
            member.SetSyncButtonState(member.IsSynced, autoMode, selfReference,
                member == blinkCandidate, blinkPeerNotice, blinkSelfNotice);
            // The blinking card's opacity is left to the timer, so resting opacity is set only on
            // the other cards.
            if (member != blinkCandidate)
            {
                member.SetSyncButtonRestingOpacity(SyncCardClickPolicy.RestingOpacity(member.IsSynced, autoMode));
            }
        }
        // The lit-name array is rebuilt only when a flag changed or the count differs. For
        // example, going from one lit member to two gives a new two-name array in Members order.
        if (stateChanged || litCount != CurrentSyncLitMembers.Length)
        {
            // 点灯中のメンバー名を診断用に出す
            string[] litNames = litCount == 0 ? Array.Empty<string>() : new string[litCount];
            // Stops once litCount names are collected.
            for (int i = 0, j = 0; i < Members.Count && j < litCount; i++)
                if (Members[i].IsSynced) litNames[j++] = Members[i].Name;
            CurrentSyncLitMembers = litNames;
        }
    }

    /// <summary>
    /// 基準候補カードの SYNC ボタンを明滅させる。前の候補を必ず消灯に戻してから
    /// 新しい候補の明滅を始める。候補が無ければタイマーを止める。
    /// </summary>
    private void SetSyncBlinkTarget(RoomMemberViewModel target)
    {
        // Setting the same target again returns at once, so the current blink is not restarted.
        if (ReferenceEquals(target, syncBlinkTarget)) return;
        // 旧候補は必ず消灯に戻す
        syncBlinkTarget?.SetSyncButtonDim(false);
        syncBlinkTarget = target;
        CurrentSyncBlinkMember = target?.Name;
        if (target == null)
        {
            syncBlinkTimer?.Stop();
            return;
        }
        // A new target starts dimmed. The timer is created once, then reused and restarted.
        syncBlinkDim = true;
        target.SetSyncButtonDim(true);
        if (syncBlinkTimer == null)
        {
            syncBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SyncBlinkHalfPeriodMs) };
            syncBlinkTimer.Tick += SyncBlinkTimer_Tick;
        }
        syncBlinkTimer.Start();
    }

    /// <summary>
    /// Flips the dim state of the current target on each tick, and stops the timer if the target
    /// was cleared.
    /// </summary>
    private void SyncBlinkTimer_Tick(object? sender, object e)
    {
        RoomMemberViewModel? target = syncBlinkTarget;
        if (target == null)
        {
            syncBlinkTimer?.Stop();
            return;
        }
        syncBlinkDim = !syncBlinkDim;
        target.SetSyncButtonDim(syncBlinkDim);
    }

    /// <summary>
    /// Clears the target, which undims it and stops the timer, then unhooks and drops the timer so
    /// the next blink creates a fresh one.
    /// </summary>
    private void StopSyncBlink()
    {
        SetSyncBlinkTarget(null);
        if (syncBlinkTimer != null)
        {
            syncBlinkTimer.Tick -= SyncBlinkTimer_Tick;
            syncBlinkTimer = null;
        }
    }

    /// <summary>
    /// 自分カードからの即時切替（メニュー）。SYNC 機能と配信・録音への適用を ON にし、
    /// 自動またはマイク・BGM を基準にする。
    /// </summary>
    internal void ApplySyncSelfChoice(SyncSelfChoice choice, string source)
    {
        // Always turns on the feature and the broadcast lane, whichever choice is made.
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        s.syncFeatureEnabled = true;
        s.wasapiSyncDelay = true; // 配信・録音への適用
        // AutoBgm leaves the stored reference mode and peer for the latch to replace, and resets
        // the latch immediately.
        if (choice == SyncSelfChoice.AutoBgm)
        {
            s.syncAutoBgmReference = true;
            autoSyncLatch.Reset(immediate: true);
        }
        else
        {
            // A self choice is manual, so the stored peer name and the session target are cleared.
            s.syncAutoBgmReference = false;
            s.syncReferenceMode = choice == SyncSelfChoice.SelfMic ? "SelfMic" : "SelfBgm";
            s.syncReferencePeerName = "";
            session.SyncTargetName = null;
        }
        try { appSetting.Save(); } catch { /* 保存失敗はベストエフォート */ }
        PribeZa.Mcp.LogRingBuffer.Instance.Append(
            $"[AutoSync] {source}: {SyncMenuText.SelfChoice(choice)} (配信・録音への適用を ON)");
        // The UI refresh runs before the delay refresh, the same order as SetSyncFeatureMode.
        RefreshSyncFeatureUi();
        RefreshSyncDelayNow();
    }

    /// <summary>
    /// 相手の SYNC（メニュー「この人に合わせる」）。手動・配信適用を ON。
    /// </summary>
    internal void SelectSyncPeerReference(string peerName, string source)
    {
        // An empty name is ignored with no changes. The latch is not reset here, because auto mode
        // is turned off.
        if (string.IsNullOrEmpty(peerName)) return;
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        s.syncFeatureEnabled = true;
        s.syncAutoBgmReference = false;
        s.syncReferenceMode = "Peer";
        s.syncReferencePeerName = peerName;
        session.SyncTargetName = peerName;
        s.wasapiSyncDelay = true;
        try { appSetting.Save(); } catch { /* ベストエフォート */ }
        PribeZa.Mcp.LogRingBuffer.Instance.Append(
            $"[AutoSync] {source}: 相手を基準に (配信・録音への適用を ON)");
        RefreshSyncFeatureUi();
        RefreshSyncDelayNow();
    }

    private void UpdateMemberSyncCorrections(AppSetting.SessionSetting s)
    {
        // Corrections are shown only with the feature on and a technical detail level. The mixer
        // is used only when the broadcast lane is also on, and otherwise every member gets -1 and
        // a default breakdown.
        bool visible = s.syncFeatureEnabled
            && UiExperiencePolicy.ShowTechnical(appSetting.uiSetting.interfaceDetailLevel);
        AudioMixer? mixer = visible && s.wasapiSyncDelay ? session.BroadcastMixer : null;
        BroadcastCorrectionInputs input = broadcastCorrectionInputs;
        for (int i = 0; i < Members.Count; i++)
        {
            RoomMemberViewModel member = Members[i];
            int currentDelay = -1;
            SyncCorrectionBreakdown breakdown = default;
            if (mixer != null && !member.IsDummy)
            {
                // The self card reads the stream named "local", and peers read their user name.
                // Dummy members are skipped.
                AudioStream? stream = mixer.GetStream(member.IsSelf ? "local" : member.Name);
                if (stream != null)
                {
                    currentDelay = stream.DelaySamples;
                    // Peers use their entries in the extra and manual delay dictionaries, and a
                    // missing entry counts as 0.
                    breakdown = member.IsSelf
                        ? SyncCorrectionBreakdown.ForSelf(
                            input.SyncDelaySamples, input.MicOffsetSamples, input.CommonSamples)
                        : SyncCorrectionBreakdown.ForPeer(
                            input.MicOffsetSamples,
                            input.VoiceChangerSamples,
                            syncWasapiPeerExtraDelays.TryGetValue(member.Name, out int extra) ? extra : 0,
                            syncWasapiPeerManualDelays.TryGetValue(member.Name, out int manual) ? manual : 0,
                            input.CommonSamples);
                    // Marks the reference member only for a peer whose name equals the resolved
                    // Peer reference.
                    breakdown = breakdown with
                    {
                        ReferenceKind = resolvedSyncKind,
                        ReferenceName = resolvedSyncPeerName,
                        ReferenceWaiting = syncEffectReferenceWaiting,
                        IsReferenceMember = !member.IsSelf
                            && resolvedSyncKind == SyncReferenceKind.Peer
                            && string.Equals(resolvedSyncPeerName, member.Name, StringComparison.Ordinal)
                    };
                    int peerArrivalMic = 0;
                    // Short-circuit: for the self card the dictionary is not consulted, and
                    // peerArrivalMic stays 0 but is not used. A peer with no arrival entry gets no
                    // basis.
                    if (input.HasBasis && (member.IsSelf
                        || syncWasapiPeerArrivalMics.TryGetValue(member.Name, out peerArrivalMic)))
                    {
                        breakdown = breakdown.WithBasis(
                            input.AlignToSamples,
                            member.IsSelf ? input.SelfArrivalMicSamples : peerArrivalMic,
                            input.SlowestName,
                            input.SlowestMicSamples,
                            member.Name,
                            input.OriginShiftSamples);
                    }
                }
            }
            // Called for every member, so hidden or mixer-less cards are also reset.
            member.SetSyncCorrection(visible, currentDelay, breakdown);
        }
    }
}
