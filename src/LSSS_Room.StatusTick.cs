/*
 * Runs the room page's periodic status work. Each call to StatusTickAfterEcho can send probe and
 * status packets to peers, refresh meters, and update every member's badges. Heavier steps are
 * throttled by statusTickCount modulo 4, 20 and 40. Most per-feature steps have their own catch,
 * so one failure is logged and the rest still run. Probe packets carry a timestamp and receive
 * counters taken either from the managed playback stream or from the native backend, and fall back
 * to a status-only packet when no usable timestamp exists. A separate 3-second DispatcherTimer
 * refreshes the recording-storage warning and the voice-changer mono notice.
 */
using System;
using Microsoft.UI.Xaml;

namespace PribeZa
{
public sealed partial class LSSS_Room : Microsoft.UI.Xaml.Controls.Page, Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// echoTick gates only the network and notice block. The mic-latency, level, avatar, UI, member
    /// and sync-delay work below runs on every call. statusTickCount is read here but never
    /// advanced, so the cadence depends on the caller.
    /// </summary>
    private void StatusTickAfterEcho(bool echoTick)
    {
        if (echoTick)
        {
            // SendProbePackets and PeerBufferRequestTick have no local catch, so an exception from
            // either skips the rest of this tick and reaches the caller.
            SendProbePackets();    // タイムスタンプ付きパケット送信
            PeerBufferRequestTick();
            // Each step from here on has its own try/catch with a label. A throwing feature is
            // logged and the next step still runs.
            try { TelemetryRoomTick(); }
            catch (Exception telemetryError) { LogStatusTickError("telemetry", telemetryError); }
            try { ReceiveGapWarningTick(); }
            catch (Exception gapError) { LogStatusTickError("receive gap warning", gapError); }
            try { BroadcastSyncNoticeTick(); }
            catch (Exception syncNoticeError) { LogStatusTickError("broadcast sync notice", syncNoticeError); }
            try { BufferAutoTick(); }
            catch (Exception autoTuneError) { LogStatusTickError("buffer auto", autoTuneError); }
            try { AudioEngine.Instance.WatchMonitorCaptureShort(); }
            catch (Exception captureShortError) { LogStatusTickError("capture short watch", captureShortError); }
            try { UpdateCrashReportNotice(); }
            catch (Exception crashError) { LogStatusTickError("crash notice", crashError); }
            try { UpdateDiagReplyNotice(); }
            catch (Exception diagNoticeError) { LogStatusTickError("diag reply notice", diagNoticeError); }
            try { UpdateRtmpPublishUi(); }
            catch (Exception rtmpError) { LogStatusTickError("rtmp status", rtmpError); }
            try { UpdateSelfTraffic(); }
            catch (Exception trafficError) { LogStatusTickError("self traffic", trafficError); }
        }
        // Fires on counts 0, 40, 80 and so on, whether or not echoTick is set.
        if (statusTickCount % 40 == 0) // マイク詳細遅延パケットを定期送信
        {
            SendMicLatencyPackets();
        }
        // Failures sending the mic level are ignored without a log entry.
        try { SendMicLevelTick(); } catch (Exception) { }
        try { SendAvatarMotionTick(); }
        catch (Exception avatarError) { LogStatusTickError("vrm motion", avatarError); }

        // The thread's allocated-byte count is taken before the block and passed to Record in
        // finally. The sample is recorded even if a UI update throws; 27, 28 and 29 keep the three
        // sections apart.
        long uiAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
        try
        {
        UpdateMicMeter();
        UpdateOutputBarUi();
        UpdateAppAudioUi();
        UpdateSyncStateSummary();
        }
        finally { AllocationDiagnostics.Record(27, uiAllocStart); }

        long membersAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
        try
        {
        // A full member refresh happens every 4th tick; other ticks only move the level meters.
        // Because 20 is a multiple of 4, pingTextTick is true on counts 0, 20, 40 and so on.
        bool fullMemberRefreshTick = statusTickCount % 4 == 0;
        // LightChat 中は GetStream による per-member 転送ビュー解決を一時停止する。
        AudioMixer playbackMixer = (fullMemberRefreshTick && !ManagedPeerDemand.LightActive)
            ? session.PlaybackAudioMixer : null;
        bool pingTextTick = fullMemberRefreshTick && statusTickCount % 20 == 0; // 回線文言/荷重更新は間引く
        // On light ticks these stay null or 0. They are only read after the light-tick continue
        // below.
        ConnectionInfo myConn = fullMemberRefreshTick ? client.GetMyConnection() : null;
        long flowNow = fullMemberRefreshTick ? Environment.TickCount64 : 0;
        LinkOutageSnapshot outageSnapshot = fullMemberRefreshTick ? client.LinkOutage.Snapshot : null;
        if (outageSnapshot != null)
        {
            UpdateLinkOutageBanner(outageSnapshot, flowNow);
        }
        // The flow bars advance every tick, while NetFlowRoom.UpdateSecond further down runs only
        // on pingTextTick.
        NetFlowRoom.Tick();
        foreach (var member in Members)
        {
            // The level meter updates for every member, self included, before the light-tick skip.
            member.UpdateLevel(); // 聞こえるレベルメーター
            if (!fullMemberRefreshTick) continue; // 軽量パス: レベルメーターのみ
            // The self card is filled from local state: the network monitor, session mute, the
            // send-voice setting and the resolved monitor backend. The continue skips the
            // peer-connection logic.
            if (member.IsSelf)
            {
                member.SetLanConnection(LanConnectionState.None);
                member.IsBgmPlaying = LocalBgmPlaying;
                NetworkConnectionInfo network = NetworkConnectionMonitor.Current;
                member.SetNetwork(network.Kind, network.WifiSignalPercent, network.IsVirtual);
                member.SetMicState(session.MicMuted, !appSetting.sessionSetting.isSendVoice);
                member.SetInterfaceMode(PeerAudioStatus.EncodeMode(appSetting.ResolvedMonitorBackend));
                // badgeLayoutTest "all" forces the local BGM notice. Any value other than "off"
                // applies the layout test using the member's position in Members.
                member.SetLocalBgmNotice(badgeLayoutTest == "all");
                if (badgeLayoutTest != "off")
                {
                    ApplyBadgeLayoutTest(member, Members.IndexOf(member));
                }
                continue;
            }
            // Peers are matched to connections by member Name. When no connection is found,
            // latency and outage are left untouched and most flags below fall back to false, None
            // or Unknown.
            ConnectionInfo conn = client.GetConnectionByName(member.Name);
            if (conn != null)
            {
                UpdateMemberLatencyDisplay(member, conn, pingTextTick);
                UpdateMemberLinkOutage(member, outageSnapshot, flowNow);
            }
            // During LightChat playbackMixer is null, so stream is null and LpcBypassActive
            // becomes false.
            AudioStream stream = playbackMixer?.GetStream(member.Name);
            // True only when the stream exists and both its LPC pitch PLC and asymmetric-peer
            // flags are set.
            member.LpcBypassActive = stream is { UseLpcPitchPlc: true, IsAsymmetricPeer: true };
            member.Ipv6RouteActive = conn is { IsIPv6Route: true };
            bool peerRelayed = conn is { IsRelayed: true };
            member.SetRelay(peerRelayed,
                peerRelayed ? RelayPolicy.BadgeTooltip(conn.RelayReason) : "");
            // A relayed peer always shows no LAN state. Otherwise the connection computes the
            // state from both connections and the current tick, defaulting to None when conn is
            // null.
            member.SetLanConnection(peerRelayed
                ? LanConnectionState.None
                : conn?.GetLanConnectionState(myConn, flowNow) ?? LanConnectionState.None);
            member.IsBgmPlaying = conn != null && IsPeerBgmPlaying(conn);
            if (pingTextTick)
            {
                // The default view is still passed when conn is null, so the badge receives
                // hasTransfer false with a zeroed transfer.
                FollowTransferView transfer = default;
                bool hasTransfer = conn != null && BgmFollowService.TryGetReceiveView(conn, out transfer);
                member.SetTransferBadge(hasTransfer, in transfer);
            }
            bool isPlaying = conn != null && BgmFollowService.IsPlayingLocalCopy(conn);
            member.SetLocalBgmNotice(isPlaying || badgeLayoutTest == "all");
            member.SetBgmVolumeSection(conn, conn != null && conn.FollowBgmSectionShown, bgmVolumeLayoutTest);
            // マイク/インターフェースのバッジは、10秒以内に受信したステータスだけを反映する。
            PeerAudioStatus audioStatus = conn?.GetPeerAudioStatus();
            // The network badge uses the peer's last reported status whatever its age. The signal
            // shows -1 when unknown, and peers are never marked virtual.
            member.SetNetwork(audioStatus?.NetworkKindOf() ?? NetworkKind.Unknown, audioStatus?.WifiSignalOf() ?? -1, false);
            // Status counts as live only if received within 10000 ms. For example, received at
            // tick 50000 and now 61000 gives 11000, which is not live, so the mic badges clear and
            // the interface mode shows 0.
            bool peerLive = audioStatus != null
                            && Environment.TickCount64 - audioStatus.ReceivedTick < 10000;
            member.SetMicState(peerLive && audioStatus.MicMuted, peerLive && !audioStatus.MicSendEnabled);
            member.SetInterfaceMode(peerLive ? audioStatus.InputMode : (byte)0);
            if (badgeLayoutTest != "off")
            {
                ApplyBadgeLayoutTest(member, Members.IndexOf(member));
            }
            // A mismatch means the two sides share neither an IPv4 nor an IPv6 address. Me v4-only
            // and peer v6-only gives true; me dual-stack and peer v6-only gives false. Without
            // both connections it stays false.
            bool familyMismatch = false;
            if (conn != null && myConn != null)
            {
                bool hasMyV4 = myConn.Address.Length > 0;
                bool hasMyV6 = myConn.AddressV6.Length > 0;
                bool hasOtherV4 = conn.Address.Length > 0;
                bool hasOtherV6 = conn.AddressV6.Length > 0;
                familyMismatch = !(hasMyV4 && hasOtherV4) && !(hasMyV6 && hasOtherV6);
            }
            member.UpdateFamilyMismatch(familyMismatch, flowNow);

            // peerSampleRate stays 0 unless IsPeerSampleRateMismatch runs and sets it. The result
            // is shown against the local AudioPacket.SampleRate.
            int peerSampleRate = 0;
            bool sampleRateMismatch = conn != null
                && IsPeerSampleRateMismatch(conn, flowNow, out peerSampleRate);
            member.UpdateSampleRateMismatch(sampleRateMismatch, peerSampleRate, AudioPacket.SampleRate);

        }
        if (pingTextTick)
        {
            NetFlowRoom.UpdateSecond(); // 回線アラートの判定値だけ更新（表示バーは毎 Tick）
        }
        }
        finally { AllocationDiagnostics.Record(28, membersAllocStart); }

        // Sync delay uses the same every-4th-tick cadence as the full member refresh, with its own
        // allocation record.
        if (statusTickCount % 4 == 0) // SyncDelay (遅延時間) の更新は間引いて負荷を抑える
        {
            long syncAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
            try { UpdateSyncDelay(); } finally { AllocationDiagnostics.Record(29, syncAllocStart); }
        }
    }

    /// <summary>
    /// ピア単位の遅延表示。バッジは経路 RTT、送信行/受信行は片道遅延に滞留を足した値。
    /// </summary>
    private void UpdateMemberLatencyDisplay(RoomMemberViewModel member, ConnectionInfo conn, bool updateErrorBars)
    {
        // One-way delay is half the RTT, and only when the connection has split latency and a
        // non-negative RTT; otherwise -1 marks it unmeasured. Example: RTT 40, peer dwell 15, self
        // dwell -3 gives one-way 20, tx 35 and rx 20, because a negative dwell is clamped to 0.
        double rttMs = conn.NetRttMs;
        double oneWay = conn.HasSplitLatency && rttMs >= 0 ? rttMs / 2.0 : -1.0;
        double txMs = oneWay >= 0 ? oneWay + Math.Max(0, conn.PeerDwellMs) : -1.0;
        double rxMs = oneWay >= 0 ? oneWay + Math.Max(0, conn.RawSelfDwellMs) : -1.0;
        UpdatePeerBufferCardState(member, txMs, rxMs);
        // The network text fields are cleared on every call.
        member.TxNetworkMsText = "";
        member.RxNetworkMsText = "";
        member.SetMicOffsetMs(Math.Max(0, conn.MicOffsetMs));
        double probeMs = conn.ProbeRttMs > 0 ? conn.ProbeRttMs : -1.0;              // 経路(診断)
        // Prefers NetRttMs. If it is not positive, PingTime is scaled by 1000 (0.035 becomes 35);
        // otherwise -1.
        double rttText = rttMs > 0 ? rttMs : (conn.PingTime > 0 ? conn.PingTime * 1000.0 : -1.0); // 音声RTT(表示)
        // The badge shows the probe RTT, not rttMs or rttText.
        member.SetRttAudio(RoundMsOrMinus(probeMs));
        // The caller passes pingTextTick here, so the quality block below runs only every 20th
        // tick.
        if (updateErrorBars)
        {
            // Quality windows are keyed by wall-clock Unix milliseconds, while signal loss below
            // uses the monotonic TickCount64.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long lastRecvAny = conn.LastRecvAnyTick;
            // Lost means something arrived at least once and nothing has arrived for 1500 ms. A
            // LastRecvAnyTick of 0 (never received) is not treated as lost.
            bool signalLost = lastRecvAny > 0 && Environment.TickCount64 - lastRecvAny >= 1500L;
            // One-second windows feed the flow graph; the three-second windows below feed the
            // status evaluation.
            NetFlowPipe.Second rxFast = ToFlowSecond(conn.GetRemoteQuality(now, 1000L));
            NetFlowPipe.Second txFast = ToFlowSecond(conn.GetLocalQuality(now, 1000L));
            member.PushFlow(in rxFast, in txFast, signalLost);
            MemberNetQualityPolicy.Split rx = conn.GetRemoteQuality(now, 3000);
            MemberNetQualityPolicy.Split tx = conn.GetLocalQuality(now, 3000);
            AppSetting.SessionSetting sessionSetting = appSetting.sessionSetting;
            // Both tolerances are built from the same settings and differ only in the first
            // argument: false for receive, true for send.
            MemberNetQualityPolicy.Tolerance rxTolerance = MemberNetQualityPolicy.ToleranceFor(
                false,
                sessionSetting.warnLossPerSec, sessionSetting.warnLossPercent,
                sessionSetting.warnLatePerSec, sessionSetting.warnLatePercent,
                sessionSetting.autoTuneJitter, sessionSetting.autoTuneTargetUnderrunRate);
            MemberNetQualityPolicy.Tolerance txTolerance = MemberNetQualityPolicy.ToleranceFor(
                true,
                sessionSetting.warnLossPerSec, sessionSetting.warnLossPercent,
                sessionSetting.warnLatePerSec, sessionSetting.warnLatePercent,
                sessionSetting.autoTuneJitter, sessionSetting.autoTuneTargetUnderrunRate);
            {
                // Combines both quality splits and tolerances with the tx and rx latency, where -1
                // means unmeasured.
                MemberNetStatusPolicy.Status linkStatus = MemberNetStatusPolicy.Evaluate(
                    in rx, in rxTolerance, in tx, in txTolerance, txMs, rxMs);
                member.SetNetStatus(in linkStatus);
                member.SetNetTipLatency(RoundMsOrMinus(txMs), RoundMsOrMinus(rxMs), RoundMsOrMinus(probeMs), RoundMsOrMinus(rttText));
            }
        }
    }

    private static NetFlowPipe.Second ToFlowSecond(in MemberNetQualityPolicy.Split s)
    {
        // An invalid split, or one whose latest sample is older than SelfTailBgmHoldMs, yields
        // zero late and missing rates so the graph does not repeat stale values. The first
        // argument is true in both branches.
        if (!s.Valid || s.LatestSampleAgeMs > SelfTailBgmHoldMs)
        {
            return new NetFlowPipe.Second(true, 0.0, 0.0);
        }
        return new NetFlowPipe.Second(true, s.LateRate, s.NotArrivedRate);
    }

    // 負値（未測定）や非有限値は -1、それ以外は四捨五入
    private static int RoundMsOrMinus(double ms)
    {
        // Examples: NaN or -1 gives -1; 12.6 gives 13; 12.5 gives 12 because Math.Round defaults
        // to round-half-to-even; 250000 is capped to 100000.
        if (!double.IsFinite(ms) || ms < 0) return -1;
        return (int)Math.Round(Math.Min(ms, 100000.0));
    }

    private static void UpdateMemberLinkOutage(RoomMemberViewModel member, LinkOutageSnapshot snapshot, long now)
    {
        // The card text is re-evaluated at most once per second per snapshot version. For example,
        // now 12345 gives second 12, and a new snapshot version forces an update within the same
        // second.
        long sec = now / 1000L;
        if (member.LinkEvalVersion == snapshot.Version && member.LinkEvalSecond == sec) return;
        member.LinkEvalVersion = snapshot.Version;
        member.LinkEvalSecond = sec;
        member.SetLinkState(LinkOutageText.DescribeCard(member.Name, snapshot, now));
    }

    /// <summary>Probe パケットを全ピアへ送る。</summary>
    private void SendProbePackets()
    {
        // The status, send time and mesh report are built once and shared by every peer in the
        // loop.
        AudioMixer asio = session.PlaybackAudioMixer;
        PeerAudioStatus status = PeerAudioStatusCapture.Capture();
        long now = AudioPacket.NowUs; // 送信時刻
        ConnectionInfo[] connections = client.GetConnections();
        // P2P経路合意: 接続中全員の観測値をパケットに同梱
        byte[] meshBytes = PeerMeshStore.BuildReportBytes(connections);
        foreach (ConnectionInfo conn in connections)
        {
            if (conn.IsMe) continue;
            AudioStream stream = asio?.GetStream(conn.UserName);
            // native ピアは probe の値も native 側から取る
            bool useNativeProbe = false;
            long ts = 0, delayUs = 0;
            // The native source is tried when the setting asks to skip the managed duplicate or
            // when no managed stream exists. The native peer index is looked up by user name.
            bool duplicateProbe = appSetting.asioSetting.skipManagedPeerDuplicate || stream == null;
            int nativePeerIdx = -1;
            if (duplicateProbe && client.TryGetNativePeerIndex(conn.UserName, out nativePeerIdx))
            {
                if (AsioManager.InstanceOrNull is { } ap
                    && ap.TryGetNativeProbeSource(nativePeerIdx, out long nativeLastTs, out long nativeDelayUs, out bool nativeActive))
                {
                    if (!nativeActive)
                    {
                        // backend 非配信中の古い timestamp を probe へ載せない
                        SendAudioStatusOnly(conn, status, meshBytes);
                        continue;
                    }
                    useNativeProbe = true;
                    ts = nativeLastTs;
                    delayUs = nativeDelayUs;
                }
            }
            // With no native source and no managed stream there is nothing to time, so only the
            // status goes out.
            if (!useNativeProbe && stream == null) { SendAudioStatusOnly(conn, status, meshBytes); continue; }
            if (!useNativeProbe)
            {
                ts = stream.LastConsumedTimestamp;
            }
            if (ts <= 0) { SendAudioStatusOnly(conn, status, meshBytes); continue; } // 音声未確定の間は0を載せない
            if (!useNativeProbe)
            {
                // Managed path: dwell is the time since the last consumed packet was received, or
                // 0 when that timestamp is unknown or not behind now. For example, now 1000000 µs
                // and receive 990000 µs gives 10000 µs. ComputeReply then overwrites ts and sets
                // delayUs.
                long alignedDelayUs = ProbeReplyMath.AlignDelayUs(stream.DelaySamples, AudioMixer.SampleRate);
                long lastReceiveTs = stream.LastConsumedReceiveTimestamp;
                long dwellUs = lastReceiveTs > 0 && now > lastReceiveTs ? now - lastReceiveTs : 0;
                ProbeReplyMath.ComputeReply(ts, dwellUs, alignedDelayUs, out ts, out delayUs);
            }
            // 自rx の統計（重複破棄と修復要求回数も同じパケットへ相乗りする）
            long packetsReceived, underruns, seqSkips;
            // -1 marks a counter as unavailable. The managed branch fills dupDrops from
            // SeqReorderCount but leaves repairRequests at -1.
            long dupDrops = -1L;
            long repairRequests = -1L;
            int statSource;
            // If the native counters cannot be read, the managed stream is used; with no stream
            // either, zeros are sent and no sample is stored.
            if (useNativeProbe && AsioManager.InstanceOrNull is { } nativeAsio
                && nativeAsio.TryGetNativePeerCounters(nativePeerIdx,
                    out long nPk, out long nUnd, out long nSkip, out long nDup, out long nRsp))
            {
                packetsReceived = nPk;
                underruns = nUnd;
                seqSkips = nSkip;
                dupDrops = nDup;
                repairRequests = nRsp;
                // statSource records where the counters came from: 1000 plus the native index, 0
                // for the managed stream, and -1 for none, which skips the local sample.
                statSource = 1000 + nativePeerIdx;
            }
            else if (stream != null)
            {
                packetsReceived = stream.PacketsReceived;
                underruns = stream.UnderrunCount;
                seqSkips = stream.SeqSkipCount;
                dupDrops = stream.SeqReorderCount;
                statSource = 0;
            }
            else
            {
                packetsReceived = 0L;
                underruns = 0L;
                seqSkips = 0L;
                statSource = -1;
            }
            // The local sample is stored before the reliability check, so it is kept even when the
            // probe itself is replaced by a status-only packet.
            long statsWhen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (statSource >= 0)
            {
                conn.AddLocalStatSample(statsWhen, packetsReceived, underruns, seqSkips, statSource,
                    dupDrops, repairRequests);
            }
            // Dwell reliability is checked only on the managed path; native probes go out without
            // this check.
            if (!useNativeProbe && !stream.IsDwellMeasurementReliable)
            {
                // 汚れ測定を送らない。
                SendAudioStatusOnly(conn, status, meshBytes);
                continue;
            }
            AudioPacket pkt = new AudioPacket(
                type: (byte)AudioPacketType.Probe,
                data: Array.Empty<byte>(),
                channels: 0,
                counter: 0,
                timestamp: ts,
                delayUs,
                packetsReceived,
                underruns,
                seqSkips
            );
            pkt.MeshData = meshBytes;
            pkt.AudioStatus = status;
            if (dupDrops >= 0)
            {
                // Attached only when dupDrops is known. repairRequests is clamped at 0, so the
                // managed path sends its reorder count and 0.
                pkt.QualityTotals = new[] { dupDrops, Math.Max(0L, repairRequests) };
            }
            pkt.Capabilities = ProbeCapabilitiesNow;
            // The probe clock takes a fresh NowUs rather than the now captured before the loop.
            pkt.ProbeClock = conn.BuildProbeClock(AudioPacket.NowUs);
            // The MessagePack bytes are copied behind a single 0x61 prefix byte. Every sender in
            // this file uses the same framing.
            var msgBytes = MessagePack.MessagePackSerializer.Serialize(pkt);
            var sendBytes = new byte[msgBytes.Length + 1];
            sendBytes[0] = 0x61;
            Array.Copy(msgBytes, 0, sendBytes, 1, msgBytes.Length);
            client.EnqueueSendBinary(conn, sendBytes);
        }
    }

    /// <summary>
    /// Combines the song-transfer capability bits with a constant by bitwise OR, and is recomputed
    /// on each read.
    /// </summary>
    private static byte ProbeCapabilitiesNow =>
        (byte)(SongTransferService.ProbeCapabilities | 50);

    // 音声ストリーム未確立でも、音声ステータスだけの軽量パケットを送る（音声用 0x61 プレフィックス付き）
    private void SendAudioStatusOnly(ConnectionInfo conn, PeerAudioStatus status, byte[] meshBytes)
    {
        // 旧クライアント互換: 未対応ピアへは送らない
        if (!conn.SupportsAudioStatus) return;
        // A status-only probe carries timestamp 0, no delay or receive counters, and no quality
        // totals.
        var pkt = new AudioPacket(
            type: (byte)AudioPacketType.Probe,
            data: Array.Empty<byte>(),
            channels: 0,
            counter: 0,
            timestamp: 0L
        );
        pkt.AudioStatus = status;
        pkt.Capabilities = ProbeCapabilitiesNow;
        pkt.MeshData = meshBytes;
        pkt.ProbeClock = conn.BuildProbeClock(AudioPacket.NowUs);
        var msgBytes = MessagePack.MessagePackSerializer.Serialize(pkt);
        var sendBytes = new byte[msgBytes.Length + 1];
        sendBytes[0] = 0x61;
        Array.Copy(msgBytes, 0, sendBytes, 1, msgBytes.Length);
        client.EnqueueSendBinary(conn, sendBytes);
    }

    /// <summary>自分のマイク詳細遅延をピアへ送信</summary>
    private void SendMicLatencyPackets()
    {
        // The payload is the 4-byte int from BitConverter in machine byte order: mic offset plus
        // voice-changer latency rounded away from zero. For example, offset 10 and latency 2.5
        // give 13. It is built once and shared by every peer.
        byte[] data = BitConverter.GetBytes(appSetting.sessionSetting.micOffsetMs
            + (int)Math.Round(MicVoiceChanger.LatencyMs, MidpointRounding.AwayFromZero));
        // Each peer gets its own packet stamped with NowUs at the moment it is built.
        foreach (ConnectionInfo conn in client.GetConnections())
        {
            if (conn.IsMe) continue;
            AudioPacket pkt = new AudioPacket(
                type: (byte)AudioPacketType.MicLatency,
                data: data,
                channels: 0,
                counter: 0,
                timestamp: AudioPacket.NowUs
            );
            var msgBytes = MessagePack.MessagePackSerializer.Serialize(pkt);
            var sendBytes = new byte[msgBytes.Length + 1];
            sendBytes[0] = 0x61;
            Array.Copy(msgBytes, 0, sendBytes, 1, msgBytes.Length);
            client.EnqueueSendBinary(conn, sendBytes);
        }
    }

    /// <summary>自分のマイクメーターを現在のマイク出力レベルで更新する。</summary>
    private void UpdateMicMeter()
    {
        bool stereo = session.MicInputIsStereo;
        MicFaderMeter.IsStereo = stereo;
        // Mono input sets only Level; LevelR keeps whatever value it last had.
        if (stereo)
        {
            MicFaderMeter.Level = session.MicOutputLevelL;
            MicFaderMeter.LevelR = session.MicOutputLevelR;
        }
        else
        {
            MicFaderMeter.Level = session.MicOutputLevel;
        }
    }

    private void StartStorageWarningTimer()
    {
        storageWarningTimer = new Microsoft.UI.Xaml.DispatcherTimer();
        storageWarningTimer.Interval = TimeSpan.FromMilliseconds(3000);
        storageWarningTimer.Tick += StorageWarningTimer_Tick;
        storageWarningTimer.Start();
        // Both checks run once right away, so the notices do not wait for the first 3-second tick.
        UpdateVoiceChangerMonoNotice();
        RefreshStorageWarningNow();
    }

    private void StopStorageWarningTimer()
    {
        // Safe to call repeatedly. Nulling the field also tells a pending storage refresh to drop
        // its result.
        if (storageWarningTimer == null) return;
        storageWarningTimer.Stop();
        storageWarningTimer.Tick -= StorageWarningTimer_Tick;
        storageWarningTimer = null;
    }

    private void StorageWarningTimer_Tick(object sender, object e)
    {
        UpdateVoiceChangerMonoNotice();
        RefreshStorageWarningNow();
    }

    private async void RefreshStorageWarningNow()
    {
        // storageCheckRunning prevents overlapping estimates: ticks that arrive while one is
        // awaited return at once. finally clears the flag even after a failure.
        if (storageCheckRunning) return;
        storageCheckRunning = true;
        try
        {
            RecordingStorageMonitor.Inputs inputs = RecordingStorageMonitor.CaptureInputs(Members.Count + 2);
            RecordingStorageEstimate estimate = await RecordingStorageMonitor.Instance.RefreshAsync(inputs);
            // The timer may have been stopped during the await; if so, the result is discarded.
            if (storageWarningTimer == null) return;
            // If the recording state changed during the estimate, the result is dropped and the
            // next tick estimates again.
            if (estimate != null && estimate.Recording != PlaybackRecorder.Instance.IsRecording) return;
            ApplyStorageWarning(estimate?.RemainingSeconds);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "録音の保存先の見積りに失敗", ex);
        }
        finally
        {
            storageCheckRunning = false;
        }
    }

    private void ApplyStorageWarning(double? remainingSeconds)
    {
        // The warning is re-rendered only when the minute key changes. A null warning hides the
        // text and clears its tooltip and automation name.
        int key = RecordingStoragePolicy.WarningMinuteKey(remainingSeconds);
        if (key == lastStorageWarningKey) return;
        lastStorageWarningKey = key;
        string warning = RecordingStoragePolicy.FormatWarning(remainingSeconds);
        RecordStorageWarningText.Text = warning ?? "";
        RecordStorageWarningText.Visibility = warning != null ? Visibility.Visible : Visibility.Collapsed;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(RecordStorageWarningText, warning);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(RecordStorageWarningText, warning ?? "");
    }

    private void UpdateVoiceChangerMonoNotice()
    {
        if (MicVoiceChangerMonoNoticeText == null) return;

        bool voiceChangerEnabled = appSetting.sessionSetting.micVoiceChanger.enabled;
        int configuredCaptureChannels = appSetting.asioSetting.micChannels;
        try
        {
            // A positive native capture channel count overrides the configured one. On failure the
            // configured value is kept and a warning is logged.
            int nativeCaptureChannels = AsioManager.Instance.NativeCore?.CaptureChannels ?? 0;
            if (nativeCaptureChannels > 0) configuredCaptureChannels = nativeCaptureChannels;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "マイク入力の本数を取得できません", ex);
        }
        bool show = VoiceChangerInputPolicy.ShouldShowMonoNotice(voiceChangerEnabled, configuredCaptureChannels);
        // Visibility is touched only when the decision flips.
        if (lastVoiceChangerMonoNotice == show) return;

        lastVoiceChangerMonoNotice = show;
        MicVoiceChangerMonoNoticeText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>同期遅延の表示とモニター同期の注意表示をすぐに更新する。</summary>
    public void RefreshSyncDelayNow()
    {
        // Bypasses the every-4th-tick throttle on sync delay and also refreshes the monitor sync
        // warning.
        UpdateSyncDelay();
        UpdateMonitorSyncWarning();
    }

    /// <summary>
    /// マイク詳細遅延の入力ボックスを設定値に合わせて更新する。
    /// </summary>
    public void SyncMicOffsetUiFromSetting()
    {
        // The flag is raised only around the assignment and cleared in finally even if it throws.
        // The display refresh runs after it is cleared.
        isInitializingUi = true;
        try
        {
            MicOffsetMsBoxMain.Value = appSetting.sessionSetting.micOffsetMs;
        }
        finally
        {
            isInitializingUi = false;
        }
        UpdateMicOffsetDisplay();
    }
}
}
