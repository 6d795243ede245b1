/*
 * Works out sync delays for the room's audio on each cycle and pushes them to the mixers.
 * UpdateSyncDelay takes one connection snapshot and resolves the reference, running the auto-BGM
 * step first. It fills one syncAlignment slot per remote peer, calls Compute, re-latches the
 * monitor target and calls Compute again if the latch moved. It then converts the results to
 * samples and applies them to the broadcast and playback mixers. Settings signatures decide
 * whether a change is stepped or followed. The monitor-lead display reads the session fields
 * written here and redraws only when a shown value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PribeZa.Mcp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    public sealed partial class LSSS_Room
    {
        /// <summary>
        /// Current latched monitor target. UpdateSyncDelay reads it before and after
        /// UpdateMonitorAlignLatch, and a difference means the latch was re-taken.
        /// </summary>
        private double monitorAlignLatchMs => monitorAlignLatch.LatchMs;

        /// <summary>
        /// Packs the settings into the options for one Compute call. A negative micOffsetMs is
        /// clamped to 0, and the clock model is used only when syncClockModel is a non-empty
        /// string. When the latch moves, this is built twice in one frame: first with the old latch
        /// value, then with the new one.
        /// </summary>
        private static SyncAlignment.Options BuildSyncOptions(
            AppSetting.SessionSetting s, SyncReferenceKind kind, MonitorSyncMode monitorMode, double latchMs)
        {
            return new SyncAlignment.Options(
                kind: kind,
                ownMicOffsetMs: Math.Max(0, s.micOffsetMs),
                broadcastEnabled: s.wasapiSyncDelay,
                monitorEnabled: s.asioSyncDelay,
                monitorMode: monitorMode,
                useClockModel: !string.IsNullOrEmpty(s.syncClockModel),
                latchedMonitorTargetMs: latchMs);
        }

        /// <summary>共有点入力（BGM/再生録音中は待たない・ピア BGM/低量測定完了は待つ）でラッチを掴み直す。</summary>
        private void UpdateMonitorAlignLatch(SyncReference reference, bool measurementsSettled)
        {
            // The kind decides the master flag below and the peer-BGM part of the shared-point
            // test.
            SyncReferenceKind kind = reference.Kind;
            // The shared point counts as active when local BGM plays, the test injector is active,
            // or either recorder is recording. For a Peer reference with a known connection, it
            // also counts when that peer reports BGM playing. The result goes to the latch as
            // takeActive.
            bool sharedPointActive =
                BgmPlayer.Instance.IsPlaying
                || TestBgmInjector.IsActive
                || PlaybackRecorder.Instance.IsRecording
                || MultiTrackRecorder.Instance.IsRecording
                || (kind == SyncReferenceKind.Peer
                    && reference.PeerConnection != null
                    && IsPeerBgmPlaying(reference.PeerConnection));
            // This raw target comes from the Compute call that ran just before, so this method
            // must run after Compute in each frame.
            double rawTargetMs = syncAlignment.MonitorTargetRawMs;

            // The quiet-probe delegate is created once and kept in a field, so each frame reuses
            // it instead of allocating a new one.
            monitorQuietProbe ??= IsMonitorQuiet;
            // TickCount64 gives a monotonic millisecond count that does not wrap, so the latch can
            // compare times across long sessions.
            monitorAlignLatch.Update(
                kind: kind,
                peer: reference.PeerName,
                peerCount: syncAlignment.PeerCount,
                takeActive: sharedPointActive,
                measurementsSettled: measurementsSettled,
                liveMs: rawTargetMs,
                nowMs: Environment.TickCount64,
                isQuiet: monitorQuietProbe);

            // (2026-07-14) SyncEffect はラッチ適用後のバーを表示する。KPI は raw を保持する。
            session.MonitorAlignTargetMs = monitorAlignLatch.Applied(rawTargetMs);
            // The raw value is stored next to the applied one so the lead display can show both
            // and tell when they differ.
            session.MonitorAlignTargetRawMs = rawTargetMs;
            // True for SelfMic, SelfBgm and Peer, false for None. The lead display uses this flag
            // to choose between the latched target and this client's own monitor delay.
            session.MonitorAlignIsMaster = kind is SyncReferenceKind.SelfMic or SyncReferenceKind.SelfBgm || kind == SyncReferenceKind.Peer;
            // This is the value the non-master lead display shows.
            session.MonitorSelfDelayMs = syncAlignment.MonitorSyncDelayMs;
        }

        /// <summary>
        /// For the monitor mixer, a missing mixer or one with no streams counts as not quiet,
        /// because allowEmpty is false.
        /// </summary>
        private bool IsMonitorQuiet()
        {
            return IsMixerQuiet(session.PlaybackAudioMixer, allowEmpty: false);
        }

        /// <summary>
        /// Returns allowEmpty when the mixer is null or has no named streams. Otherwise every
        /// stream must stay at or below MonitorLatchQuietLevel. The scratch list is a shared field,
        /// so the monitor check and the broadcast check refill it one after the other.
        /// </summary>
        private bool IsMixerQuiet(AudioMixer mixer, bool allowEmpty)
        {
            if (mixer == null) return allowEmpty;
            mixer.CopyAllStreamsWithName(syncQuietStreamsScratch);
            if (syncQuietStreamsScratch.Count == 0) return allowEmpty;

            // Native meters and the managed BGM fallback apply only to the playback mixer. The
            // broadcast mixer always uses each stream's own Level.
            bool isMonitor = ReferenceEquals(mixer, session.PlaybackAudioMixer);
            bool managed = isMonitor && ManagedPeerDemand.LightActive;
            AsioManager asio = isMonitor ? AsioManager.InstanceOrNull : null;

            foreach (var kvp in syncQuietStreamsScratch)
            {
                float level;
                // A native peer meter is preferred when one exists: the louder channel times the
                // stream volume. For example, left 0.2, right 0.5 and volume 0.5 give a level of
                // 0.25.
                if (asio != null && client.TryGetNativePeerIndex(kvp.Key, out int nativeIndex)
                    && asio.TryGetNativePeerMeter(nativeIndex, out float left, out float right, out _))
                {
                    level = Math.Max(left, right) * kvp.Value.Volume;
                }
                else if (managed)
                {
                    // Under light managed demand, only the bgm and bgm_guide streams take levels
                    // from the BGM player. Every other stream counts as silent here.
                    level = kvp.Key == "bgm"
                        ? BgmPlayer.Instance.Level
                        : kvp.Key == "bgm_guide"
                            ? BgmPlayer.Instance.GuideLevel
                            : 0f;
                }
                else
                {
                    level = kvp.Value.Level;
                }
                // The first loud stream ends the scan with false.
                if (level > MonitorLatchQuietLevel) return false;

                // (2026-07-15) 受け手の追従板経由の出力も静音に数える。受け手ミュートや
                // 可聴クリアー時は絶対ゼロになるので、「聞かせている音」のゼロだけを判定する。
                ConnectionInfo conn = client.GetConnectionByName(kvp.Key);
                // Streams that match a connection are also checked on that connection's follow
                // output level, scaled by the stream volume. Streams without a connection, such as
                // bgm, skip this check.
                if (conn != null
                    && !SyncFollowLag.IsPeerQuiet(
                        level, conn.FollowOutputLevel * kvp.Value.Volume, MonitorLatchQuietLevel))
                    return false;
            }
            return true;
        }

        /// <summary>SyncMon・メンバー行の「更新」が呼ぶ。段差を作らずラッチを掴み直して即座に再配送する（2026-07-21）。</summary>
        public void RefreshMonitorAlignTarget()
        {
            // Re-latches, then clears the correction signature. An empty signature forces the next
            // UpdateSyncDelay to rebuild and compare both signatures. Recomputation runs at once,
            // and only then is the follow service asked to apply.
            monitorAlignLatch.RelatchNow();
            lastPeerDelayCorrectionSignature = "";
            UpdateSyncDelay();
            BgmFollowService.RequestSeparateApplyNow();
        }

        /// <summary>
        /// Refreshes first, so the display redraw reads the session values the recomputation has
        /// just written.
        /// </summary>
        private void MonitorLeadRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshMonitorAlignTarget();
            UpdateMonitorLeadDisplay();
        }

        /// <summary>遅らせた基準音が作用しているときだけ、モニター毎秒の「先読み」を出す。</summary>
        private void UpdateMonitorLeadDisplay()
        {
            // The panel can be null before the XAML parts exist; in that case nothing is done.
            if (MonitorLeadPanel == null) return;
            AppSetting.SessionSetting s = appSetting.sessionSetting;
            MonitorSyncMode monitorMode = s.ResolvedMonitorSyncMode();
            // The master flag chooses which session values are shown and which text is used.
            bool master = session.MonitorAlignIsMaster;
            // 基準が外れた・聴かない瞬間に UpdateSyncDelay が 0 を入れて戻る。
            bool visible = s.asioSyncDelay && monitorMode == MonitorSyncMode.Full
                && resolvedSyncKind != SyncReferenceKind.None
                && session.MonitorAlignTargetMs > 0.5;

            // The master shows the latched target, with the raw measurement beside it. A
            // non-master shows its own monitor delay in both places, so the two values match.
            // Negative values show as 0, and values are rounded to whole ms.
            int leadMs = (int)Math.Round(Math.Max(0.0, master ? session.MonitorAlignTargetMs : session.MonitorSelfDelayMs));
            int rawMs = (int)Math.Round(Math.Max(0.0, master ? session.MonitorAlignTargetRawMs : session.MonitorSelfDelayMs));
            // Gaps under 5 ms are folded away, so small jitter in raw neither adds the measured
            // suffix nor forces a redraw. For example, lead 120 with raw 124 shows 120, while raw
            // 125 is kept.
            if (Math.Abs(rawMs - leadMs) < 5) rawMs = leadMs;
            // Skips all UI work when visibility, both numbers and the master flag match what was
            // last drawn.
            if (visible == lastMonitorLeadVisible && leadMs == lastMonitorLeadShownMs && rawMs == lastMonitorLeadRawShownMs && master == lastMonitorLeadIsMaster)
                return;
            // The cache is updated even when the panel is about to be hidden, so the next visible
            // frame is compared against the hidden state.
            lastMonitorLeadVisible = visible;
            lastMonitorLeadShownMs = leadMs;
            lastMonitorLeadRawShownMs = rawMs;
            lastMonitorLeadIsMaster = master;

            // When hidden, the text and tooltip are left as they were and are rewritten on the
            // next visible draw.
            if (!visible)
            {
                MonitorLeadPanel.Visibility = Visibility.Collapsed;
                return;
            }
            MonitorLeadPanel.Visibility = Visibility.Visible;
            string prefix = master ? "先読み" : "モニター整列";
            // The measured value appears in parentheses only when it still differs after the 5 ms
            // folding.
            MonitorLeadText.Text = rawMs != leadMs ? $"{prefix} {leadMs} ms (実測 {rawMs})" : $"{prefix} {leadMs} ms";
            // The tooltip text follows the same master or non-master split as the label.
            ToolTipService.SetToolTip(
                MonitorLeadPanel,
                master
                    ? $"あなたが基準 (クロック) です。自分の声は {leadMs} ms 遅れて聴こえます。\n" +
                      "ピアノの打鍵と同じで、BGM より早めに歌い出すと全員とそろいます。\n\n" +
                      (rawMs != leadMs ? $"※ いまの実測は {rawMs} ms です。「更新」で取り直せます (歌うタイミングが変わります)" : "曲の再生開始でこの値が確定します。「更新」でいつでも取り直せます")
                    : $"全員の声を揃えるため、自分の声が {leadMs} ms 遅れて聴こえます。\n" +
                      "基準の音も同じだけ遅らせているので、聴こえたとおりに歌えば揃います\n" +
                      "(遅れて聴こえるのが気になるときは SyncMon で「ピアだけ揃える」へ)。");
        }

        /// <summary>基準音の補正上乗せが変わったかを見るシグネチャ（TX）。ラグを含めない。</summary>
        private static string BuildPeerDelayCorrectionSignature(AppSetting.SessionSetting s)
        {
            // (2026-07-22 — CI32-5) 送出補正表がここから漏れていて、プリセット切替・JSON 適用・
            //   SyncMon の手入力で同一エンジンに居座る値は、以降の更新周期が飛ぶまで配送へ
            //   届かなかった。id（現在のプロセスで不変）ではなく名前で引く。
            return string.Join("|", s.peerDelayCorrections.OrderBy(x => x.userName).Select(x => $"{x.userName}:{x.delayCorrectionMs}")) +
                   "|buf:" + string.Join("|", s.peerBufferOverrides.OrderBy(x => x.userName).Select(x => $"{x.userName}:{x.jitterBufferSize}")) +
                   $"|asio:{s.asioSyncDelay}|wasapi:{s.wasapiSyncDelay}|mic:{s.micOffsetMs}" +
                   $"|clock:{s.syncClockModel}|mon:{s.ResolvedMonitorSyncMode()}" +
                   // (2026-07-21) ボイスチェンジャ入替器（送出オフセットへ常時加算）— 変更を押し出す引き金。
                   $"|vc:{MicVoiceChanger.LatencySamples}";
        }

        /// <summary>基準指定が変わったかを見るシグネチャ（TX）。</summary>
        private static string BuildSyncReferenceSignature(AppSetting.SessionSetting s)
        {
            // Joins the mode and the peer name. A change to either makes referenceChanged true in
            // UpdateSyncDelay.
            return "mode:" + s.syncReferenceMode + "|peer:" + s.syncReferencePeerName;
        }

        /// <summary>送出側の同期補正が再生中に音を切る・飛ばさないための静音判定。メインとバックをまとめて見る。</summary>
        private bool IsSyncOutputQuiet()
        {
            // Both mixers must be quiet. An empty or missing broadcast mixer counts as quiet, but
            // the monitor mixer does not. The broadcast mixer is not checked once the monitor is
            // loud.
            return IsMonitorQuiet() && IsMixerQuiet(session.BroadcastMixer, allowEmpty: true);
        }

        /// <summary>
        /// Writes only values into fields and session properties; the UI tick shows them later.
        /// RefreshMonitorAlignTarget calls this directly.
        /// </summary>
        private void UpdateSyncDelay()
        {
            AudioMixer playbackMixer = session.PlaybackAudioMixer;
            AudioMixer broadcastMixer = session.BroadcastMixer;
            AppSetting.SessionSetting sessionSetting = appSetting.sessionSetting;

            // One snapshot is used for the slot loop and for the commit loop at the end, so both
            // see the same set of connections.
            ConnectionInfo[] connSnapshot = client.GetConnectionSnapshot();
            // 自動（BGM 追従）の状態機械を先に回す（ここで PendingPeerName が更新されてから基準を解決する）。
            ApplyAutoBgmReference(connSnapshot, sessionSetting);
            SyncReference referenceDecision = ResolveSyncReference(connSnapshot, sessionSetting);
            SyncReferenceKind referenceKind = referenceDecision.Kind;
            string referencePeerName = referenceDecision.PeerName;
            // 聞いておらず BGM が止まっているなどでピアを参照にしていないときは false → 早期に広域モード。
            session.BroadcastAlignmentHasReference = referenceKind != SyncReferenceKind.None;
            // UI が基準の種類と、Twin の左右指示棒の表記に使う参照反対側を示せるよう記録（2026-07-17）
            resolvedSyncKind = referenceKind;
            resolvedSyncPeerName = referencePeerName;
            UpdateMemberSyncButtons(referenceDecision, sessionSetting);
            // A target name is set only for a Peer reference. Self and None references clear it to
            // null.
            session.SyncTargetName = referenceKind == SyncReferenceKind.Peer ? referencePeerName : null;

            // (2026-07-20) C# の ch.Delay への押し込み（SetStreamDelay）は全廃した。
            //   左指示棒 = 送出補正 — MixerStream.ExtraDelaySamples に積み、送出ミキシングのフォールスルー後で足す。
            //     サンプル単位・割り算ゼロ・即時・作話ジッターバッファの前（＝ピアの backlog トリムに積まれない）。
            //   右指示棒 = モニター補正 — Native の mon_delay_samples（送出の fall_samples に加算される性質は不変）。
            // フレームごとに当該ミキサーの残留値を新しい作用先へ積み替える（切り替え直後の水準跳びを防ぐ）。
            int streamDelaySamples = MicVoiceChanger.LatencySamples; // (2026-07-21) ボイスチェンジャ入替器は両指示棒へ常時加算
            // Must run before any AddPeer call of this frame.
            syncAlignment.BeginFrame();

            // 1) ピア RTT と自分のマイクオフセットから必要なディレイを計算します。
            int peerCount = 0;
            // One tick is taken for the whole frame, so every freshness and rate check agrees on
            // the time.
            long nowTickMs = Environment.TickCount64;
            // (2026-07-23) 全員オフ（peerCount == 0）は、メンバー無しで歌う通常利用の全フレーム状態。
            //   これを「計測完了待ちの基準候補」へ送っていたため、基準が自動のままだと UI は恒常的に
            //   Waiting と表記して配線全体を危険に見せていた（観測者クラッシュ調査で露見）。
            //   ここはアルゴリズムの分岐ではなく表示モデルの誤りなので watchdog は触れない（CI32）。
            bool peerMeasurementsSettled = true;
            // Each connection that is not IsMe gets a slot. peerCount is compared later with the
            // snapshot count to force a refresh when peers join or leave.
            foreach (var kvp in connSnapshot)
            {
                if (!kvp.IsMe)
                {
                    peerCount++;
                    var slot = syncAlignment.AddPeer(kvp.UserName);

                    // RTT が自発線路で決まるとき: セッション join 直後の短時間、または送受どちらかが
                    // （自己録音の監視中も含めて）この端末のミュートで計測できていない間は、ピアから届いた
                    // 値を使わない（0 = 未計測扱い）。古い、値が大きすぎる、または検知値が妥当な RTT の
                    // レンジから外れているものも、同じ理由で使わない。
                    // 値のないピアの品質表示（秒数・星）は常に「計れていません」を使う — 0 は計測済みの値なので、
                    // プレースホルダの 0 と区別できず完璧な結果に見えていた（2026-07-24 VPS 計測で露見）
                    bool rttMeasuredThisSession = IsProbeRttUsable(kvp, nowTickMs);
                    // A usable RTT is clamped to 0 or more; an unusable one is stored as 0.
                    slot.ProbeRttMs = rttMeasuredThisSession ? Math.Max(0, kvp.ProbeRttMs) : 0;
                    // (2026-07-23) ReliableSamples が Half に届くまでは「まだ測れていない ≠ RTT ゼロ」。
                    if (rttMeasuredThisSession && !ProbeRttFreshness.IsSettled(kvp.ProbeRttReliableSamples))
                        peerMeasurementsSettled = false;
                    // A negative reported mic offset is clamped to 0.
                    slot.PeerMicOffsetMs = Math.Max(0, kvp.MicOffsetMs);
                    // A one-way arrival time is set only when the RTT is usable and the peer
                    // reports split latency; otherwise it is 0.
                    slot.ArrivalOneWayMs = rttMeasuredThisSession && kvp.HasSplitLatency ? Math.Max(0.0, kvp.BackwardLatencyMs) : 0.0;
                    slot.ManualCorrectionMs = sessionSetting.GetPeerDelayCorrectionMs(kvp.UserName);
                    // Matching the reference uses an ordinal, case-sensitive name comparison.
                    slot.IsReference = referenceKind == SyncReferenceKind.Peer
                        && string.Equals(kvp.UserName, referencePeerName, StringComparison.Ordinal);
                    slot.RateMismatch = IsPeerSampleRateMismatch(kvp, nowTickMs, out int peerSampleRate);

                    MeshOneWayBasis refToPeerBasis = MeshOneWayBasis.None;
                    // The mesh one-way time is looked up only for non-reference peers under a Peer
                    // reference; otherwise it is -1. In that case the basis stays None, and that
                    // drives IsRough.
                    slot.RefToPeerOneWayMs = referenceKind == SyncReferenceKind.Peer && !slot.IsReference
                        ? LookupMeshOneWay(referencePeerName, kvp.UserName, out refToPeerBasis)
                        : -1.0;
                    slot.RefToPeerIsRough = refToPeerBasis.IsRough();

                    // The reported offset is reset on every frame to -1 and no match.
                    slot.ReportedOffsetMs = -1.0;
                    slot.ReportedRefMatches = false;

                    BgmFollowSeparateDecision followPolicy = BgmFollowSeparatePolicy.Unpack(kvp.FollowSyncPacked);
                    slot.FollowSeparate = followPolicy.Requested;
                    slot.FollowIntent = followPolicy.Intended;
                    slot.VoiceLagMs = followPolicy.VoiceLagMs;
                    // A negative voice lag means none was reported, and the pairing state kept on
                    // the connection is reset.
                    if (followPolicy.VoiceLagMs >= 0.0)
                    {
                        // The pairing state lives on the connection and is updated by ref. The
                        // paired values replace the slot values only when separate follow is
                        // requested; otherwise the slot keeps the values as reported.
                        SyncFollowLag.PairVoiceLag(
                            ref kvp.FollowVoiceLagPairing, slot.PeerMicOffsetMs, followPolicy.VoiceLagMs,
                            nowTickMs,
                            out double pairedPeerMicOffset, out double pairedVoiceLag);
                        if (followPolicy.Requested)
                        {
                            slot.PeerMicOffsetMs = pairedPeerMicOffset;
                            slot.VoiceLagMs = pairedVoiceLag;
                        }
                    }
                    else
                    {
                        SyncFollowLag.ResetVoiceLagPairing(ref kvp.FollowVoiceLagPairing);
                    }
                    // Marks the read as true when separate follow is requested and the pairing is
                    // invalid or not pending. CommitFollowSyncRead near the end completes it after
                    // the delays are applied.
                    kvp.NoteFollowSyncRead(followPolicy.Requested
                        && (!kvp.FollowVoiceLagPairing.Valid || kvp.FollowVoiceLagPairing.PendingSinceMs < 0));
                }
            }

            // The first Compute uses the latch as it was; the latch then updates from that result.
            MonitorSyncMode monitorMode = sessionSetting.ResolvedMonitorSyncMode();
            double latchMs = monitorAlignLatchMs;
            syncAlignment.Compute(BuildSyncOptions(sessionSetting, referenceKind, monitorMode, latchMs));
            UpdateMonitorAlignLatch(referenceDecision, peerMeasurementsSettled);
            // ラッチを掴み直したら即座に掛け直す。掴み直しは稀（起動/基準変更/再開始時）。
            if (monitorAlignLatchMs != latchMs)
                syncAlignment.Compute(BuildSyncOptions(sessionSetting, referenceKind, monitorMode, monitorAlignLatchMs));

            // (2026-07-10) KPI を Sync Effect ハブへ中継（取得は本メソッド 1 周期ごとのまま・UI ティックが時刻合わせで表示するだけ）。
            //   ここ（受信ループ経由の本メソッド）から UI を触らない。値だけ置く。
            syncEffectState = syncAlignment.State;
            // These KPI fields hold the counts Compute reported for this frame.
            syncEffectTooFar = syncAlignment.TooFarCount;
            syncEffectRateMismatch = syncAlignment.RateMismatchCount;
            syncEffectUnmeasured = syncAlignment.UnmeasuredCount;
            syncEffectReferenceWaiting = referenceDecision.AwaitingMeasurement;

            // 2) 計算済みの整列値を native 送出/録音保存へ入力します。
            int broadcastDelaySamples = MsToSamples(syncAlignment.BroadcastSyncDelayMs);
            int broadcastMicOffsetSamples = MsToSamples(syncAlignment.BroadcastMicOffsetMs);
            int asioDelaySamples = MsToSamples(syncAlignment.MonitorSyncDelayMs);
            int asioMicOffsetSamples = MsToSamples(syncAlignment.MonitorMicOffsetMs);

            // (2026-07-15) 自己ゼロのラグ（セルフ追従）も共有前提の適用必要量に従う権限へ渡す。
            BgmFollowService.PublishVoiceLag(
                SyncPremisePolicy.VoiceLagMs(asioMicOffsetSamples, streamDelaySamples, AudioMixer.SampleRate),
                SyncPremisePolicy.Evaluate(
                    sessionSetting.selfMonitorMuted, sessionSetting.selfMonitorVolume, sessionSetting.speakerListening));

            // 2.2) 左右それぞれの per-peer 作用量（指示棒）を native へ渡し、追加分が上限やデバイス支配量を食ったとき
            //      セッションウィンドウへ警告を積むための「実作用ミックス」をミキサーごとに分けて埋める。
            syncWasapiPeerExtraDelays.Clear();
            // The per-peer dictionaries are cleared every frame and refilled from the slots, so a
            // peer that has left drops out.
            syncWasapiPeerManualDelays.Clear();
            syncWasapiPeerArrivalMics.Clear();
            syncAsioPeerExtraDelays.Clear();
            syncWasapiFollowLags.Clear();
            syncAsioFollowLags.Clear();
            syncAsioFollowRingRooms.Clear();
            // (2026-07-21) SyncMon の時刻合わせ材料（SyncPeerDelayInfo）は永続プロパティへ直接書かず、
            //   スクラッチに組んでから 1 回だけ差し替える。
            bool refreshSyncPeerDelaysSnapshot = statusTickCount % 20 == 0
                || session.CurrentSyncPeerDelayInfo.Count != peerCount;
            // The delay-info snapshot is rebuilt every 20th status tick, or at once when the peer
            // count no longer matches it.
            if (refreshSyncPeerDelaysSnapshot)
                syncPeerDelayInfoScratch.Clear();
            for (int i = 0; i < syncAlignment.PeerCount; i++)
            {
                SyncAlignment.PeerSlot pk = syncAlignment.GetPeer(i);
                // When a side's sync setting is off, its dictionaries stay empty. The empty shared
                // dictionaries are passed to the mixers instead.
                if (sessionSetting.wasapiSyncDelay)
                {
                    syncWasapiPeerExtraDelays[pk.UserName] = MsToSamples(pk.BroadcastExtraMs);
                    syncWasapiPeerManualDelays[pk.UserName] = MsToSamples(pk.ManualCorrectionMs);
                    // An arrival mic value is kept only for peers the broadcast side aligned.
                    if (pk.BroadcastAligned)
                        syncWasapiPeerArrivalMics[pk.UserName] = MsToSamples(pk.ArrivalMicMs);
                    int peerFollowLagSamples = MsToSamples(pk.BroadcastFollowLagMs);
                    // A zero lag is left out, so a missing key means no follow lag.
                    if (peerFollowLagSamples > 0)
                        syncWasapiFollowLags[pk.UserName] = peerFollowLagSamples;
                }
                if (sessionSetting.asioSyncDelay)
                {
                    syncAsioPeerExtraDelays[pk.UserName] = MsToSamples(pk.MonitorExtraMs);
                    int peerFollowLagSamples = MsToSamples(pk.MonitorFollowLagMs);
                    if (peerFollowLagSamples > 0)
                    {
                        syncAsioFollowLags[pk.UserName] = peerFollowLagSamples;
                        // The ring room is recorded only for peers with a monitor lag. The
                        // shortfall calculation later needs both keys.
                        syncAsioFollowRingRooms[pk.UserName] = MonitorFollowRingRoom(playbackMixer, pk.UserName);
                    }
                }
            }

            // Signatures are compared only on refresh frames, or when the correction signature is
            // empty: on the first run or after RefreshMonitorAlignTarget. On every other frame,
            // stepOnChange stays false.
            bool stepOnChange = false;
            if (refreshSyncPeerDelaysSnapshot || string.IsNullOrEmpty(lastPeerDelayCorrectionSignature))
            {
                string correctionSignature = BuildPeerDelayCorrectionSignature(sessionSetting);
                string referenceSignature = BuildSyncReferenceSignature(sessionSetting);
                bool correctionChanged = correctionSignature != lastPeerDelayCorrectionSignature;
                bool referenceChanged = referenceSignature != lastSyncReferenceSignature;
                // An automatic switch counts only while it is pending and both the sync feature
                // and auto-BGM reference are enabled.
                bool autoSwitch = autoReferenceSwitchPending
                    && sessionSetting.syncFeatureEnabled
                    && sessionSetting.syncAutoBgmReference;
                // The last argument is true only for a pure reference change from an auto switch
                // while both mixers are quiet. ShouldStepOnCorrectionChange makes the step or
                // follow decision.
                stepOnChange = SyncReferencePolicy.ShouldStepOnCorrectionChange(
                    correctionChanged, referenceChanged, autoSwitch,
                    referenceChanged && autoSwitch && !correctionChanged && IsSyncOutputQuiet());
                if (referenceChanged && autoSwitch && !stepOnChange)
                    LogRingBuffer.Instance.Append("[AutoSync] 自動の基準切替は鳴っている最中なので段差にせず追従させます");
                lastPeerDelayCorrectionSignature = correctionSignature;
                lastSyncReferenceSignature = referenceSignature;
                // The pending flag is used up on each comparison, whether or not a step was taken.
                autoReferenceSwitchPending = false;
            }

            // The broadcast mixer gets no ring rooms. Its return value feeds the correction inputs
            // below.
            int broadcastAppliedSamples = ApplyMixerDelays(
                broadcastMixer, broadcastDelaySamples, broadcastMicOffsetSamples, streamDelaySamples,
                sessionSetting.wasapiSyncDelay ? syncWasapiPeerExtraDelays : EmptyPeerExtraDelays,
                sessionSetting.wasapiSyncDelay ? syncWasapiFollowLags : EmptyPeerExtraDelays,
                null, syncWasapiDelayStreamsScratch, stepOnChange);
            SyncAlignment.PeerSlot slowestPeer = syncAlignment.BroadcastSlowestPeer;
            // Self arrival mic is max(0, SelfOffsetMs − SelfArrivalNetMs). For example, 30 and 12
            // give 18 ms, while 30 and 40 give 0.
            int selfArrivalMicSamples = MsToSamples(Math.Max(0.0, syncAlignment.SelfOffsetMs - syncAlignment.SelfArrivalNetMs));
            // The basis counts as valid only when broadcast sync delay is enabled. With no slowest
            // peer, the name is null and the slowest mic value falls back to this client's own
            // arrival mic.
            broadcastCorrectionInputs = new BroadcastCorrectionInputs(
                broadcastDelaySamples, broadcastMicOffsetSamples, streamDelaySamples, broadcastAppliedSamples)
            {
                HasBasis = sessionSetting.wasapiSyncDelay && syncAlignment.BroadcastBasisValid,
                AlignToSamples = MsToSamples(syncAlignment.BroadcastTargetMs),
                SelfArrivalMicSamples = selfArrivalMicSamples,
                OriginShiftSamples = MsToSamples(syncAlignment.SelfArrivalNetMs),
                SlowestName = slowestPeer?.UserName,
                SlowestMicSamples = slowestPeer != null ? MsToSamples(slowestPeer.ArrivalMicMs) : selfArrivalMicSamples
            };
            // Unlike the broadcast call, the playback mixer gets the ring rooms, so the monitor
            // follow lag can be limited by them.
            ApplyMixerDelays(
                playbackMixer, asioDelaySamples, asioMicOffsetSamples, streamDelaySamples,
                sessionSetting.asioSyncDelay ? syncAsioPeerExtraDelays : EmptyPeerExtraDelays,
                sessionSetting.asioSyncDelay ? syncAsioFollowLags : EmptyPeerExtraDelays,
                syncAsioFollowRingRooms, syncAsioDelayStreamsScratch, stepOnChange);

            // Built after both mixers have been applied, so the applied lag values read what the
            // streams hold now.
            if (refreshSyncPeerDelaysSnapshot)
            {
                for (int i = 0; i < syncAlignment.PeerCount; i++)
                {
                    SyncAlignment.PeerSlot pk = syncAlignment.GetPeer(i);
                    AudioStream asioPeerStream = playbackMixer?.GetStream(pk.UserName);
                    int appliedAsioFollowLag = asioPeerStream?.FollowLagSamples ?? 0;
                    int appliedBroadcastFollowLag = broadcastMixer?.GetStream(pk.UserName)?.FollowLagSamples ?? 0;
                    int monitorLagShortfall = 0;
                    // The shortfall is the commanded lag minus what CapToRing allows. For example,
                    // a commanded lag of 960 capped to 700 gives a shortfall of 260 samples.
                    if (syncAsioFollowLags.TryGetValue(pk.UserName, out int commandedMonitorLag)
                        && syncAsioFollowRingRooms.TryGetValue(pk.UserName, out int monitorRingRoom))
                    {
                        monitorLagShortfall = commandedMonitorLag
                            - SyncFollowLag.CapToRing(
                                commandedMonitorLag, monitorRingRoom,
                                asioPeerStream?.DelaySamples ?? 0);
                    }

                    // Both peer totals use RTT plus peer mic offset. The auto extras take the
                    // manual correction away from each side's total extra.
                    syncPeerDelayInfoScratch[pk.UserName] = new SessionManager.SyncPeerDelayInfo
                    {
                        UserName = pk.UserName,
                        PeerTotalMs = pk.ProbeRttMs + pk.PeerMicOffsetMs,
                        AsioPeerTotalMs = pk.ProbeRttMs + pk.PeerMicOffsetMs,
                        WasapiAutoExtraMs = pk.BroadcastExtraMs - pk.ManualCorrectionMs,
                        AsioAutoExtraMs = pk.MonitorExtraMs - pk.ManualCorrectionMs,
                        ManualCorrectionMs = pk.ManualCorrectionMs,
                        AsioResidualMs = pk.MonitorResidualMs,
                        ArrivalMs = pk.ArrivalMs,
                        ArrivalSource = pk.Source,
                        // (2026-07-15) 参照→相手の一方向時間（網目観測）。
                        RefToPeerOneWayMs = pk.RefToPeerOneWayMs,
                        // (2026-07-16) 相手→自分の一方向時間。未計測は -1。
                        PeerToSelfOneWayMs = pk.ArrivalOneWayMs > 0.0 ? pk.ArrivalOneWayMs : -1.0,
                        // (2026-07-17) 相手の聴き方の要求（SyncMon の判定根拠欄）
                        FollowSeparate = pk.FollowSeparate,
                        FollowIntent = pk.FollowIntent,
                        VoiceLagMs = pk.IntendsFollowLag ? pk.VoiceLagMs : -1.0,
                        VoiceLagSource = pk.FollowSeparate || pk.FollowIntent
                            ? BgmFollowSeparatePolicy.Unpack(client.GetConnectionByName(pk.UserName)?.FollowSyncPacked ?? 0).LagSource
                            : BgmFollowVoiceLagSource.None,
                        VoiceLagPairPending = client.GetConnectionByName(pk.UserName) is ConnectionInfo pkPairingConn
                            && pkPairingConn.FollowVoiceLagPairing.Valid
                            && pkPairingConn.FollowVoiceLagPairing.PendingSinceMs >= 0,
                        VoiceLagPairHeldTicks = client.GetConnectionByName(pk.UserName)?.FollowVoiceLagPairing.HeldTicks ?? 0,
                        VoiceLagPairExpired = client.GetConnectionByName(pk.UserName)?.FollowVoiceLagPairing.Expired ?? 0,
                        FollowArrivalMs = pk.FollowArrivalMs,
                        MonitorFollowLagMs = pk.MonitorFollowLagMs,
                        BroadcastFollowLagMs = pk.BroadcastFollowLagMs,
                        MonitorFollowResidualMs = pk.MonitorFollowResidualMs,
                        AppliedMonitorFollowLagMs = SamplesToMs(appliedAsioFollowLag),
                        AppliedBroadcastFollowLagMs = SamplesToMs(appliedBroadcastFollowLag),
                        MonitorFollowShortfallMs = SamplesToMs(monitorLagShortfall),
                        // -1 = まだ加算していない（申告しない側）／取得失敗時も -1。
                        NativeMonitorLagTakenMs = !pk.FollowSeparate
                            ? -1.0f
                            : client.GetConnectionByName(pk.UserName) is ConnectionInfo nativeBgmPeerConn
                                ? nativeBgmPeerConn.FollowLagTakenMs : -1.0f,
                        BroadcastSeparateSupported = pk.FollowSeparate
                            && BgmFollowService.NativeAnnouncesBroadcastSeparate(AsioManager.InstanceOrNull?.NativeCore),
                        NativeBroadcastLagTakenMs = !pk.FollowSeparate
                            ? -1.0f
                            : client.GetConnectionByName(pk.UserName) is ConnectionInfo nativeBroadcastBgmPeerConn
                                ? nativeBroadcastBgmPeerConn.FollowBroadcastLagTakenMs : -1.0f
                    };
                }
            }
            // Pushes the per-peer align delays every frame. The native broadcast mixer settings
            // refresh only on a step, on every 5th tick, or when follow lag has not yet been
            // pushed.
            ChannelStripSettings.PushNativePeerAlignDelays();
            if (AudioEngine.Instance.UsingNativeBroadcastMixer &&
                (stepOnChange || statusTickCount % 5 == 0 || WasapiBackend.HasUnpushedBroadcastFollowLag(broadcastMixer)))
            {
                AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
            }
            // Commits each remote peer's follow-sync read after all delays are applied, completing
            // the NoteFollowSyncRead call from the slot loop.
            foreach (var kvp in connSnapshot)
            {
                if (!kvp.IsMe)
                    kvp.CommitFollowSyncRead();
            }

            // Updates the member sync corrections from the current session settings.
            UpdateMemberSyncCorrections(sessionSetting);
            // The session keeps the delays in samples after all mixer delays have been applied.
            session.CurrentSyncDelaySamples = broadcastDelaySamples;
            session.CurrentAsioDelaySamples = asioDelaySamples;
            // (2026-07-21) 新しい Dictionary へ差し替える（内容が更新されたときだけ代入する）。
            if (refreshSyncPeerDelaysSnapshot)
                session.CurrentSyncPeerDelayInfo = new Dictionary<string, SessionManager.SyncPeerDelayInfo>(syncPeerDelayInfoScratch, StringComparer.Ordinal);
        }

        /// <summary>
        /// Voice counts as off when the client exists and is not sending audio, or when the peer
        /// has turned its voice off on purpose. A null client does not count as off.
        /// </summary>
        private bool IsProbeRttUsable(ConnectionInfo conn, long nowTick)
        {
            RabbitHoleClient rabbitClient = client;
            bool voiceOff = (rabbitClient != null && !rabbitClient.IsAudioTxActive)
                || conn.PeerVoiceIntentionallyOff(nowTick);
            return ProbeRttFreshness.IsUsable(conn.ProbeRttMs, conn.ProbeRttReliableAtTick, nowTick, voiceOff);
        }

        /// <summary>
        /// Without a peer status, this returns false with rate 0. The age is -1 when ReceivedTick
        /// is not positive.
        /// </summary>
        private static bool IsPeerSampleRateMismatch(ConnectionInfo conn, long nowTick, out int peerRate)
        {
            peerRate = 0;
            PeerAudioStatus status = conn.GetPeerAudioStatus();
            if (status == null) return false;
            peerRate = status.SampleRate;
            long ageMs = status.ReceivedTick > 0 ? nowTick - status.ReceivedTick : -1;
            return SampleRatePolicy.IsMismatch(AudioPacket.SampleRate, status.SampleRate, ageMs);
        }
    }
}
