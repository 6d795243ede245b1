/*
 * Builds the JSON-serializable results for a set of diagnostic tools over the live audio session:
 * per-stream buffer statistics, network queue counters, peer latency mesh, PLC waveform snapshots,
 * a PLC event log, metric history and a counter reset. Each handler reads its arguments from a
 * JsonElement through TryGetString, RequireString or TryGetInt, picks mixers, streams or
 * connections from SessionManager.Instance, and returns anonymous objects or lists of them. Where
 * a "source" argument is accepted, "auto" lets native data be used and "managed" renews the
 * managed-demand lease instead. Native cumulative counters in stream stats are read through
 * NativePeerStats.Baseline, which ResetStreamStats re-captures, so those two handlers share that
 * state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    // ---------- diag_get_stream_stats ----------
    private static object GetStreamStats(JsonElement args)
    {
        // A missing "source" means "auto". Any other value besides "auto" or "managed" is rejected
        // here, before the lease is touched or anything waits.
        var sourceMode = TryGetString(args, "source") ?? "auto";
        if (sourceMode is not ("auto" or "managed"))
            throw new ArgumentException($"Invalid source: {sourceMode} (expected 'auto'|'managed')");
        // 소유권(renew)은 명시 managed 로만 얻는다.
        var renewed = sourceMode == "managed" && ManagedPeerDemand.RenewLease(60000);
        // An unrecognized mixer name is rejected only by the switch further down, after the
        // freshness wait and the stale checks have already run with it.
        var mixerName = RequireString(args, "mixer");          // "send" | "playback" | "wasapi"
        // When streamName is absent every stream of the mixer gets a row; otherwise only the
        // stream whose name is exactly equal is kept.
        var onlyStream = TryGetString(args, "streamName");     // null 이면 전체
        // renewed is true only for source "managed" with a successful RenewLease. The freshness
        // helper turns that flag and the mixer into milliseconds to wait, and a positive value
        // blocks the calling thread before any counter is read.
        var promoteWait = ManagedStatsFreshness.WaitBeforeReadMs(renewed, mixerName);
        if (promoteWait > 0) System.Threading.Thread.Sleep(promoteWait);

        // One tick sample feeds both IsStale and StaleReason, so the flag and its reason are
        // judged against the same instant.
        var staleTick = Environment.TickCount64;
        var stale = ManagedStatsFreshness.IsStale(mixerName, ManagedPeerDemand.LightActive, staleTick, ManagedPeerDemand.LastFullResumeTick);
        var staleReason = ManagedStatsFreshness.StaleReason(mixerName, ManagedPeerDemand.LightActive, staleTick, ManagedPeerDemand.LastFullResumeTick);
        // "wasapi" maps to BroadcastMixer. The selected mixer may be null when it is not running.
        AudioMixer? mix = mixerName switch
        {
            "send" => SessionManager.Instance.SendAudioMixer,
            "playback" => SessionManager.Instance.PlaybackAudioMixer,
            "wasapi" => SessionManager.Instance.BroadcastMixer,
            _ => throw new ArgumentException($"Invalid mixer: {mixerName}"),
        };
        // An inactive mixer yields an empty array here, whereas ResetStreamStats throws for the
        // same case.
        if (mix is null) return Array.Empty<object>();

        // now (wall clock) is compared with AudioStream.LastUpdateTime in managed rows, while
        // nowTick (monotonic) is what the native baseline uses for its age.
        var now = DateTime.Now;
        var nowTick = Environment.TickCount64;
        // The sample rate is passed to every row builder to convert frame counts to milliseconds;
        // a non-positive rate makes every ms field null.
        var sr = AudioMixer.SampleRate;
        var rows = new List<object>();
        foreach (var (name, s) in mix.GetAllStreamsWithName())
        {
            if (onlyStream != null && name != onlyStream) continue;
            // In auto mode on the playback mixer, a stream whose native EAR diagnostics can be
            // read becomes a native row. Its managed row is embedded only when the stats are not
            // stale and the stream is not marked managed-frozen; otherwise the managed field is
            // null.
            if (sourceMode == "auto" && mixerName == "playback"
                && NativePeerStats.TryReadEar(name, out var nEarSlot, out var nEar))
            {
                // 스테일이면 managed 행을 함께 싣지 않는다.
                var nPair = !stale && !NativePeerStats.IsManagedFrozen(name)
                    ? ManagedStreamRow(name, s, stale, staleReason, now, sr) : null;
                // The continue keeps the same stream from also being added as a separate managed
                // row.
                rows.Add(NativeStreamRow(name, s, nEarSlot, in nEar, sr, nowTick, nPair));
                continue;
            }
            // A native broadcast row needs all of these: the BroadcastNative flag, a client that
            // maps the name to a native peer index (a null client counts as failure), a live
            // AsioManager, and a successful diagnostics read. Any failure falls through to the
            // managed row.
            if (sourceMode == "auto" && mixerName == "wasapi"
                && NativeWaveformSource.BroadcastNative
                && (SessionManager.Instance.Client?.TryGetNativePeerIndex(name, out var nBcSlot) ?? false)
                && AsioManager.InstanceOrNull is { } nBcMgr
                && nBcMgr.TryGetNativeBroadcastPeerDiagnostics(nBcSlot, out var nBc))
            {
                rows.Add(NativeBroadcastStreamRow(name, s, nBcSlot, in nBc, sr));
                continue;
            }
            // Reached for source "managed", for the send mixer, and whenever the native read above
            // fails.
            rows.Add(ManagedStreamRow(name, s, stale, staleReason, now, sr));
        }
        // Rows in the list differ in shape, so a consumer tells them apart by the "source" field
        // and, for broadcast, native.kind.
        return rows;
    }

    /// <summary>managed(C# 스트림 카운터) 행.</summary>
    private static object ManagedStreamRow(string name, AudioStream s, bool stale, string staleReason, DateTime now, int sr)
    {
        // Converts frames to milliseconds, e.g. 480 frames at 48000 Hz gives 480 * 1000 / 48000 =
        // 10.0 ms; null when sr is zero or negative.
        double? Ms(long frames) => sr > 0 ? (double?)(frames * 1000.0 / sr) : null;
        // DateTime.MinValue means no packet has arrived yet and is reported as -1. Otherwise it is
        // the wall-clock difference truncated to whole milliseconds, so a system clock change can
        // skew it.
        var lastPacketAgeMs = s.LastUpdateTime == DateTime.MinValue ? (long)-1 : (long)(now - s.LastUpdateTime).TotalMilliseconds;
        // The sample count is read once and reused for bufferSamples and bufferMs so the two
        // fields agree even while audio keeps flowing.
        var bufferSamples = s.GetAllSampleCount();
        var jitterBufferSamples = s.JitterBufferSamples;
        // Flat managed row; stale and staleReason are the caller's mixer-wide values, not per
        // stream. LowWaterDeferMinQueue holding int.MaxValue, meaning no defer recorded, is
        // reported as -1. Rate and drift fields are queried over 10 and 60 second windows.
        return new
        {
            name,
            source = "managed",
            stale,
            staleReason,
            channels = s.Channels,
            bufferSamples,
            bufferMs = Ms(bufferSamples),
            underrunCount = s.UnderrunCount,
            overrunCount = s.OverrunCount,
            isBuffering = s.IsBuffering,
            jitterMs = s.SmoothedJitterMs,
            maxBufferJitterMs = s.MaxJitterMs,
            jitterBufferSamples,
            jitterBufferMs = Ms(jitterBufferSamples),
            delaySamples = s.DelaySamples,
            delayMs = Ms(s.DelaySamples),
            followLagSamples = s.FollowLagSamples,
            followLagMs = Ms(s.FollowLagSamples),
            adaptiveJitter = s.AdaptiveJitter,
            adaptiveMinSamples = s.AdaptiveMinSamples,
            adaptiveMultiplier = s.AdaptiveMultiplier,
            adaptiveTargetSamples = s.AdaptiveTargetSamples,
            maxJitterHalfLifeSec = s.MaxJitterHalfLifeSec,
            maxJitterWeight = s.MaxJitterWeight,
            autoTuneEnabled = s.AutoTuneEnabled,
            autoTuneTargetUnderrunRate = s.AutoTuneTargetUnderrunRate,
            autoTuneExtraSamples = s.AutoTuneExtraSamples,
            useLpcPitchPlc = s.UseLpcPitchPlc,
            plcEnabled = s.PlcEnabled,
            aggressiveDrain = s.AggressiveDrain,
            lastPacketAgeMs,
            totalBytesEnqueued = s.TotalBytesEnqueued,
            packetsReceived = s.PacketsReceived,
            isMuted = s.IsMuted,
            volume = s.Volume,
            lastSeqCounter = s.LastSeqCounter,
            seqSkipCount = s.SeqSkipCount,
            seqReorderCount = s.SeqReorderCount,
            fecRecoveredCount = s.FecRecoveredCount,
            streamPopCount = s.StreamPopCount,
            lastPopEvent = s.LastPopEvent,
            repairCount = s.RepairCount,
            lateDropCount = s.LateDropCount,
            skipSamplesDebt = s.SkipSamplesDebt,
            isPlcAutoSuspended = s.IsPlcAutoSuspended,
            plcAutoSuspendCount = s.PlcAutoSuspendCount,
            phaseAlignCount = s.PhaseAlignCount,
            lastPhaseAlignOffset = s.LastPhaseAlignOffset,
            enqueueDrainCount = s.EnqueueDrainCount,
            enqueueDrainSamples = s.EnqueueDrainSamples,
            hardQueueDropCount = s.HardQueueDropCount,
            hardQueueDropSamples = s.HardQueueDropSamples,
            softDrainCount = s.SoftDrainCount,
            softDrainSamples = s.SoftDrainSamples,
            lowWaterTripCount = s.LowWaterTripCount,
            lowWaterGuardReadCount = s.LowWaterGuardReadCount,
            lastLowWaterTripAgeMs = s.LastLowWaterTripAgeMs,
            lastPopAgeMs = s.LastPopAgeMs,
            lastTripRequestSamples = s.LastTripRequestSamples,
            lastTripQueueSamples = s.LastTripQueueSamples,
            lastTripLowWaterSamples = s.LastTripLowWaterSamples,
            lastTripEnqueueGapMs = s.LastTripEnqueueGapMs,
            maxEnqueueGapMs = s.MaxEnqueueGapMs,
            totalEnqueuedSamples = s.TotalEnqueuedSamples,
            totalReadRequestedSamples = s.TotalReadRequestedSamples,
            enqueueRateSamplesPerSec10s = s.GetEnqueueRate(10),
            enqueueRateSamplesPerSec60s = s.GetEnqueueRate(60),
            readRequestRateSamplesPerSec10s = s.GetReadRequestRate(10),
            readRequestRateSamplesPerSec60s = s.GetReadRequestRate(60),
            driftPpm10s = s.GetDriftPpm(10),
            driftPpm60s = s.GetDriftPpm(60),
            softFillCount = s.SoftFillCount,
            softFillSamples = s.SoftFillSamples,
            lowWaterDeferCount = s.LowWaterDeferCount,
            lowWaterDeferMinQueue = s.LowWaterDeferMinQueue == int.MaxValue ? -1 : s.LowWaterDeferMinQueue,
            debtCancelCount = s.DebtCancelCount,
            lastRequestSamples = s.LastRequestSamples,
            lastPacketSamples = s.LastPacketSamples,
            peerBlockSamples = s.PeerBlockSamples,
            limitRebufferToAdaptive = s.LimitRebufferToAdaptive,
        };
    }

    /// <summary>
    /// native 피어 진단 기반 행. 누적 카운터는 베이스라인 보정 값이고, 스테일이 아니면 managed 행을 함께 싣는다.
    /// </summary>
    private static object NativeStreamRow(string name, AudioStream s, int peerIndex, in PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioPeerDiagnostics d,
        int sr, long nowTick, object? managedRow)
    {
        // Same frame-to-millisecond conversion as in the managed row; null when sr is not
        // positive.
        double? Ms(long frames) => sr > 0 ? (double?)(frames * 1000.0 / sr) : null;
        // Per the summary, cumulative native counters are shown corrected by the per-stream
        // baseline. Apply takes the raw counters from the diagnostics struct and also reports,
        // through baselineAgeMs, how old that stream's baseline is as of nowTick.
        var baseline = NativePeerStats.Baseline;
        var rawCounters = NativePeerStats.Counters(in d);
        var v = baseline.Apply(name, in rawCounters, nowTick, out var baselineAgeMs);
        // Arrival jitter is rounded to two decimals and is null when no AsioManager exists or the
        // query for this peer index fails.
        double? arrivalJitterMs = AsioManager.InstanceOrNull is { } asio && asio.TryGetNativePeerArrivalJitterMs(peerIndex, out var jitter)
            ? Math.Round(jitter, 2)
            : null;
        // Native rows are never stale. Event counters come from the baseline-corrected v,
        // instantaneous gauges straight from d, and delay, follow lag, mute and volume still come
        // from the managed AudioStream. isBuffering is true while Primed is 0. The last-push age
        // goes from microseconds to ms by integer division (2500 µs gives 2) with negative meaning
        // -1. avgHeldFrames divides HeldFrameSum by Frames, e.g. 960 / 4 = 240.0, and is 0.0 when
        // no frames were held.
        return new
        {
            name,
            source = "native",
            stale = false,
            peerIndex,
            channels = d.Channels,
            bufferSamples = d.RingFillFrames,
            bufferMs = Ms(d.RingFillFrames),
            underrunCount = v.UnderrunEvents,
            isBuffering = d.Primed == 0,
            jitterBufferSamples = d.EffectiveTargetFrames,
            jitterBufferMs = Ms(d.EffectiveTargetFrames),
            delaySamples = s.DelaySamples,
            delayMs = Ms(s.DelaySamples),
            followLagSamples = s.FollowLagSamples,
            followLagMs = Ms(s.FollowLagSamples),
            lastPacketAgeMs = d.LastPushRecvAgeUs >= 0 ? d.LastPushRecvAgeUs / 1000L : -1L,
            packetsReceived = v.PacketsReceived,
            isMuted = s.IsMuted,
            volume = s.Volume,
            seqSkipCount = v.SeqSkip,
            seqReorderCount = v.SeqReorder,
            fecRecoveredCount = v.FecRecovered,
            baselineAgeMs,
            native = new
            {
                ringCapacityFrames = d.RingCapacityFrames,
                maxFillFrames = d.MaxFillFrames,
                targetQueueFrames = d.TargetQueueFrames,
                keepFrames = d.KeepFrames,
                alignDelayFrames = d.AlignDelayFrames,
                alignDelayConfiguredFrames = d.AlignDelayConfiguredFrames,
                packetFrames = d.PacketFrames,
                underrunBlocks = v.UnderrunBlocks,
                underrunFrames = v.UnderrunFrames,
                maxStarveFrames = d.MaxStarveFrames,
                plcFrames = v.PlcFrames,
                plcGaps = v.PlcGaps,
                plcDeferred = v.PlcDeferred,
                plcAnalyzeMaxUs = d.PlcAnalyzeMaxUs,
                drainedFrames = v.DrainedFrames,
                pushDroppedFrames = v.PushDroppedFrames,
                rebuffers = v.Rebuffers,
                driftSlipsDrop = v.DriftSlipsDrop,
                driftSlipsInsert = v.DriftSlipsInsert,
                fillErrAvg = Math.Round(d.FillErrAvg, 2),
                autoGrowCount = v.AutoGrowCount,
                autoShrinkCount = v.AutoShrinkCount,
                autoAtCeilingBlocks = v.AutoAtCeilingBlocks,
                autoHeadroomFrames = d.AutoHeadroomFrames,
                autoUnderrunPerSec = Math.Round(d.AutoUnderrunPerSec, 3),
                autoGuardFrames = d.AutoGuardFrames,
                routeChanges = v.RouteChanges,
                aheadHeld = d.AheadHeld,
                aheadReplayed = d.AheadReplayed,
                burstHold = new
                {
                    enters = d.BurstHoldEnters,
                    frames = d.BurstHoldFrames,
                    heldFrameSum = d.BurstHoldHeldFrameSum,
                    avgHeldFrames = d.BurstHoldFrames > 0 ? Math.Round((double)d.BurstHoldHeldFrameSum / d.BurstHoldFrames, 1) : 0.0,
                    maxHeldFrames = d.BurstHoldMaxHeldFrames,
                    releasedFrames = d.BurstHoldReleasedFrames,
                    capDrops = d.BurstHoldCapDrops,
                    active = d.BurstHoldActive != 0,
                },
                arrivalJitterMs,
                peak = Math.Round(d.Peak, 4),
                meterRawL = Math.Round(d.MeterRawL, 4),
                meterRawR = Math.Round(d.MeterRawR, 4),
            },
            managed = managedRow,
        };
    }

    /// <summary>
    /// native 송출(broadcast) 피어 진단 기반 행.
    /// </summary>
    private static object NativeBroadcastStreamRow(string name, AudioStream s, int peerIndex, in PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioPeerDiagnostics d, int sr)
    {
        // Same frame-to-millisecond conversion, null when sr is not positive.
        double? Ms(long frames) => sr > 0 ? (double?)(frames * 1000.0 / sr) : null;
        // Broadcast rows take every counter straight from d with no baseline, so ResetStreamStats
        // does not rebase them. jitterBufferSamples uses TargetQueueFrames here rather than the
        // EffectiveTargetFrames used by playback rows, and there are no channel or packet fields.
        return new
        {
            name,
            source = "native",
            stale = false,
            peerIndex,
            bufferSamples = d.RingFillFrames,
            bufferMs = Ms(d.RingFillFrames),
            isBuffering = d.Primed == 0,
            jitterBufferSamples = d.TargetQueueFrames,
            jitterBufferMs = Ms(d.TargetQueueFrames),
            delaySamples = s.DelaySamples,
            delayMs = Ms(s.DelaySamples),
            isMuted = s.IsMuted,
            volume = s.Volume,
            native = new
            {
                kind = "broadcast",
                underrunBlocks = d.UnderrunBlocks,
                underrunFrames = d.UnderrunFrames,
                drainedFrames = d.DrainedFrames,
                pushDroppedFrames = d.PushDroppedFrames,
                rebuffers = d.Rebuffers,
                driftRatePpm = d.BroadcastDriftRatePpm,
                driftSlipsDrop = d.DriftSlipsDrop,
                driftSlipsInsert = d.DriftSlipsInsert,
                autoShrinkCount = d.AutoShrinkCount,
            },
        };
    }

    // ---------- diag_get_network_stats ----------
    private static object GetNetworkStats()
    {
        // Capture-side counters come from the session manager and send and receive queue counters
        // from the client connection.
        var sm = SessionManager.Instance;
        var client = sm.Client;
        // The frame-boundary pop count is 0 when the playback mixer is not running.
        var frameBoundaryPops = sm.PlaybackAudioMixer?.FrameBoundaryPopCount ?? 0;
        return new
        {
            captureSendDropCount = sm.CaptureSendDropCount,
            lastCaptureSendDropAgeMs = sm.LastCaptureSendDropAgeMs,
            captureSendQueueDepth = sm.CaptureSendQueueDepth,
            sendQueueDepth = client.SendQueueDepth,
            sendDropCount = client.SendDropCount,
            lastSendDropAgeMs = client.LastSendDropAgeMs,
            recvQueueDepth = client.RecvQueueDepth,
            recvDropCount = client.RecvDropCount,
            lastRecvDropAgeMs = client.LastRecvDropAgeMs,
            recvUnknownPeerDropCount = client.RecvUnknownPeerDropCount,
            lastRecvUnknownPeerDropAgeMs = client.LastRecvUnknownPeerDropAgeMs,
            recvServerBinaryDropCount = client.RecvServerBinaryDropCount,
            lastRecvServerBinaryDropAgeMs = client.LastRecvServerBinaryDropAgeMs,
            allSendPacingUs = client.AllSendPacingUsValue,
            lastAllSendTargetCount = client.LastAllSendTargetCount,
            lastAllSendElapsedUs = client.LastAllSendElapsedUs,
            peakRoundTripMs = sm.PeakRoundTripMs,
            playbackFrameBoundaryPopCount = frameBoundaryPops,
        };
    }

    // ---------- diag_get_peer_mesh ----------
    private static object GetPeerMesh()
    {
        // One nowTick serves every probe age in this call so ages across peers are comparable.
        var sm = SessionManager.Instance;
        var client = sm.Client;
        var me = client.GetMyConnection();
        var streams = client.GetConnections();
        var nowTick = Environment.TickCount64;
        var peers = new List<object>();
        foreach (var c in streams)
        {
            // Own connection and connections without a user name are skipped.
            if (c.IsMe || string.IsNullOrWhiteSpace(c.UserName))
                continue;   // 익명 연결은 진짜 피어가 아님
            // pingMs appears only when the ping was updated at least once and is positive;
            // PingTime is multiplied by 1000, e.g. 0.0234 becomes 23.4. Split forward and backward
            // latency is null unless HasSplitLatency, and probeAgeMs is null until a probe was
            // timestamped.
            peers.Add(new
            {
                peer = c.UserName,
                pingMs = c.PingUpdatedAtTick > 0 && c.PingTime > 0 ? Math.Round(c.PingTime * 1000.0, 1) : (double?)null,
                probeRttMs = c.ProbeRttMs > 0 ? Math.Round(c.ProbeRttMs, 1) : (double?)null,
                netRttMs = c.HasSplitLatency ? Math.Round(c.NetRttMs, 1) : (double?)null,
                forwardMs = c.HasSplitLatency ? Math.Round(c.ForwardLatencyMs, 1) : (double?)null,
                backwardMs = c.HasSplitLatency ? Math.Round(c.BackwardLatencyMs, 1) : (double?)null,
                micOffsetMs = c.MicOffsetMs,
                probeAgeMs = c.ProbeRttUpdatedAtTick > 0 ? nowTick - c.ProbeRttUpdatedAtTick : (long?)null,
            });
        }

        // FillSnapshot copies the store's links into this list, each keyed by its (From, To) pair,
        // so the loop below works on that copy.
        var meshJust = new List<KeyValuePair<(string From, string To), PeerMeshStore.MeshLink>>();
        sm.PeerMeshStore.FillSnapshot(meshJust);
        var meshPeers = new List<object>();
        foreach (var kv in meshJust)
        {
            var ln = kv.Value;
            // The one-way estimate is derived from the From peer and the link, and basis reports
            // how it was derived; a negative estimate becomes null.
            var oneWay = sm.PeerMeshStore.EstimateOneWayMs(kv.Key.From, in ln, out var basis);
            // The store marks unknown measurements with negative values, which are turned into
            // nulls; basis is serialized with ToWire and rough comes from the same basis.
            meshPeers.Add(new
            {
                from = kv.Key.From,
                to = kv.Key.To,
                pingMs = ln.PingMs < 0 ? (int?)null : ln.PingMs,
                probeRttMs = ln.ProbeRttMs < 0 ? (int?)null : ln.ProbeRttMs,
                netRttMs = ln.NetRttMs < 0 ? (int?)null : ln.NetRttMs,
                forwardMs = ln.ForwardMs < 0 ? (int?)null : ln.ForwardMs,
                backwardMs = ln.BackwardMs < 0 ? (int?)null : ln.BackwardMs,
                ageMs = ln.MeasurementAgeMs(nowTick),
                silentMs = ln.SilentMs < 0 ? (int?)null : ln.SilentMs,
                oneWayMs = oneWay >= 0 ? Math.Round(oneWay, 1) : (double?)null,
                basis = basis.ToWire(),
                rough = basis.IsRough(),
            });
        }

        // selfUserName is an empty string when there is no own connection. The top-level
        // micOffsetMs is the local session setting, whereas each stream entry carries the
        // connection's own value.
        return new
        {
            selfUserName = me?.UserName ?? "",
            micOffsetMs = AppSetting.Instance.sessionSetting.micOffsetMs,
            streams = peers,
            meshPeers,
            syncArrivalSummary = BuildSyncArrivalSummary(sm),
        };
    }

    /// <summary>
    /// 싱크 도착시간 요약(diag_get_peer_mesh 하위 필드) — 피어별 <c>CurrentSyncPeerDelayInfo</c> 값.
    /// </summary>
    private static List<object> BuildSyncArrivalSummary(SessionManager session)
    {
        // One node per entry of CurrentSyncPeerDelayInfo, keyed by peer name.
        var nodes = new List<object>();
        foreach (var kv in session.CurrentSyncPeerDelayInfo)
        {
            var info = kv.Value;
            // rough is true only when the arrival time came from the MeshRough source.
            var rough = info.ArrivalSource == SyncArrivalSource.MeshRough;
            object? followSeparate = null;
            // The followSeparate block is built only when separation is active or intended;
            // otherwise the node carries null.
            if (info.FollowSeparate || info.FollowIntent)
            {
                // Negative voice lag and negative lag-taken values mean not available and become
                // null; the other follow values are rounded, voice lag to two decimals and the
                // rest to one.
                followSeparate = new
                {
                    separate = info.FollowSeparate,
                    intent = info.FollowIntent,
                    voiceLagPair = new
                    {
                        pending = info.VoiceLagPairPending,
                        heldTicks = info.VoiceLagPairHeldTicks,
                        expired = info.VoiceLagPairExpired,
                    },
                    voiceLagMs = info.VoiceLagMs >= 0 ? Math.Round(info.VoiceLagMs, 2) : (double?)null,
                    voiceLagSource = BgmFollowSeparatePolicy.LagSourceName(info.VoiceLagSource),
                    followArrivalMs = Math.Round(info.FollowArrivalMs, 1),
                    nativeFollowLagMs = Math.Round(info.MonitorFollowLagMs, 1),
                    appliedNativeFollowLagMs = Math.Round(info.AppliedMonitorFollowLagMs, 1),
                    nativeFollowShortfallMs = Math.Round(info.MonitorFollowShortfallMs, 1),
                    nativeFollowResidualMs = Math.Round(info.MonitorFollowResidualMs, 1),
                    broadcastFollowLagMs = Math.Round(info.BroadcastFollowLagMs, 1),
                    appliedBroadcastFollowLagMs = Math.Round(info.AppliedBroadcastFollowLagMs, 1),
                    nativeMonitorLagTakenMs = info.NativeMonitorLagTakenMs >= 0 ? Math.Round(info.NativeMonitorLagTakenMs, 1) : (double?)null,
                    broadcastSeparateSupported = info.BroadcastSeparateSupported,
                    nativeBroadcastLagTakenMs = info.NativeBroadcastLagTakenMs >= 0 ? Math.Round(info.NativeBroadcastLagTakenMs, 1) : (double?)null,
                };
            }
            // arrivalSource is the enum name as text, and a negative reference-to-peer one-way
            // time becomes null.
            nodes.Add(new
            {
                peer = kv.Key,
                arrivalMs = Math.Round(info.ArrivalMs, 1),
                arrivalSource = info.ArrivalSource.ToString(),
                rough,
                refToPeerOneWayMs = info.RefToPeerOneWayMs >= 0 ? Math.Round(info.RefToPeerOneWayMs, 1) : (double?)null,
                followSeparate,
            });
        }
        return nodes;
    }

    // ---------- diag_get_plc_snapshot ----------
    private static object GetPlcSnapshot(JsonElement args)
    {
        // Same source validation as stream stats: default "auto", anything besides "auto" or
        // "managed" throws.
        var sourceMode = TryGetString(args, "source") ?? "auto";
        if (sourceMode is not ("auto" or "managed"))
            throw new ArgumentException($"Invalid source: {sourceMode} (expected 'auto'|'managed')");
        // streamName is required; a missing type means "all".
        var name = RequireString(args, "streamName");
        var type = TryGetString(args, "type") ?? "all";
        // The native path is tried only in auto mode and only for a stream NativePlcSource reports
        // as native.
        var nativeOwn = sourceMode == "auto" && NativePlcSource.IsNative(name);
        if (nativeOwn)
        {
            // CaptureWanted is read before the lease is renewed, so cap tells whether capture was
            // already wanted before this call; it picks the error text when nothing is captured
            // yet.
            var cap = NativePlcSource.CaptureWanted;
            NativePlcSource.RenewCaptureLease();
            // A negative kind means the requested type only exists for C# streams and has no
            // native slot.
            var kind = NativePlcSource.SnapshotKindOf(type);
            var ok = NativePlcSource.TryReadSnapshot(name, kind, out var nv);
            // When the native read fails, the stream is treated as unknown natively and control
            // falls through to the managed path below.
            if (ok)
            {
                // C# stream 전용 kind 는 native 슬롯이 없어 빈 성공으로 숨기지 않는다.
                if (kind < 0) return new { available = false, source = "native", captureEnabled = true, error = $"type '{type}' is a C# stream kind; native snapshots are all / native-underrun / native-gap / native-recovery (use source=managed for the C# stream)" };
                // A successful read with no value means no native PLC event was captured yet; if
                // capture had been off, the message says it is now on for two minutes.
                if (nv is null) return new { available = false, source = "native", captureEnabled = true, error = cap ? "no native PLC event captured yet" : "capture was off; enabled now for 2 minutes — data will appear after the next PLC event" };
                var v = nv.Value.Vis;
                // Null Before or After arrays become empty. ageMs is the microsecond difference to
                // QpcNowUs divided by 1000 and clamped at 0, e.g. 1,500,000 µs gives 1500 ms.
                return new
                {
                    available = true,
                    source = "native",
                    type = v.Type,
                    junctionIndex = v.JunctionIndex,
                    junctionIndex2 = v.JunctionIndex2,
                    before = v.Before ?? Array.Empty<short>(),
                    after = v.After ?? Array.Empty<short>(),
                    missing = nv.Value.Missing,
                    seq = nv.Value.Seq,
                    ageMs = Math.Max(0L, (NativePlcSource.QpcNowUs() - nv.Value.TimeUs) / 1000),
                    sampleRate = AudioMixer.SampleRate,
                };
            }
            // stream unknown at the native read → managed fallback
        }
        // The managed lease is renewed on every managed read, including an auto-mode fallback from
        // the native path.
        ManagedPeerDemand.RenewLease(60000);
        // An inactive playback mixer and an unknown stream both end in the same "Stream not found"
        // error.
        var stream = SessionManager.Instance.PlaybackAudioMixer?.GetStream(name)
            ?? throw new ArgumentException($"Stream not found: {name}");
        // The global capture flag is switched on and left on; wasOff only chooses which message is
        // returned when no snapshot exists yet.
        var wasOff = !AudioStream.PlcVisCaptureEnabled;
        if (wasOff) AudioStream.PlcVisCaptureEnabled = true;
        var vis = stream.GetPlcVis(type);
        if (vis is null)
            return new
            {
                available = false,
                captureEnabled = true,
                error = wasOff
                    ? "capture was off; enabled now — data will appear after the next PLC event"
                    : "no PLC event captured yet",
            };
        // Managed snapshots carry no missing, seq or ageMs fields, unlike native ones.
        return new
        {
            available = true,
            source = "managed",
            type = vis.Type,
            junctionIndex = vis.JunctionIndex,
            junctionIndex2 = vis.JunctionIndex2,
            before = vis.Before ?? Array.Empty<short>(),
            after = vis.After ?? Array.Empty<short>(),
            sampleRate = AudioMixer.SampleRate,
        };
    }

    // ---------- diag_get_plc_event_log ----------
    // 전역 시간순 PLC 이벤트 로그 — managed + native 소스.
    private static object GetPlcEventLog(JsonElement args)
    {
        // Same source validation as the other handlers.
        var sourceMode = TryGetString(args, "source") ?? "auto";
        if (sourceMode is not ("auto" or "managed"))
            throw new ArgumentException($"Invalid source: {sourceMode} (expected 'auto'|'managed')");
        // Managed mode renews the managed lease; auto mode instead calls
        // NativePlcSource.PollEvents before the snapshot is taken.
        if (sourceMode == "managed")
            ManagedPeerDemand.RenewLease(60000);
        else // auto: native 이벤트 폴링
            NativePlcSource.PollEvents();
        // limit is clamped to 1..1024 with default 100, e.g. 5000 becomes 1024 and 0 becomes 1.
        var limit = Math.Min(1024, Math.Max(1, TryGetInt(args, "limit") ?? 100));
        var sinceMsArg = TryGetInt(args, "sinceMs");
        // sinceMs is a look-back window turned into an absolute Unix-millisecond cutoff: with
        // sinceMs 5000 at time T the cutoff is T - 5000.
        var sinceMs = sinceMsArg.HasValue
            ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sinceMsArg.Value
            : (long?)null;
        var streamName = TryGetString(args, "streamName");
        var type = TryGetString(args, "type");
        // Only managed mode filters by source; auto passes null so entries from every source are
        // returned.
        var entries = PlcEventBuffer.Instance.Snapshot(limit, sinceMs, streamName, type,
            sourceMode == "managed" ? "managed" : null);

        var list = new List<object>(entries.Count);
        foreach (var e in entries)
        {
            // A negative frame count means no frame figure and is emitted as null.
            list.Add(new
            {
                tMs = e.TMs,
                streamName = e.StreamName,
                type = e.Type,
                junctionIndex = e.JunctionIndex,
                source = e.Source,
                frames = e.Frames >= 0 ? (int?)e.Frames : null,
            });
        }
        return list;
    }

    // ---------- diag_get_metrics_history ----------
    // 지표 시계열 조회 — windowSec 는 1~300초로 제한.
    private static object GetMetricsHistory(JsonElement args)
    {
        // Both metric and streamName are required for the query.
        var metric = RequireString(args, "metric");
        var streamName = RequireString(args, "streamName");
        // windowSec is clamped to 1..300 with default 60, e.g. 900 becomes 300.
        var windowSec = Math.Min(300, Math.Max(1, TryGetInt(args, "windowSec") ?? 60));
        var samples = MetricsHistory.Instance.Query(metric, streamName, windowSec);
        var list = new List<object>(samples.Count);
        foreach (var s in samples)
            list.Add(new { tMs = s.TMs, value = s.Value });
        return list;
    }

    // ---------- diag_reset_stream_stats ----------
    // 부수효과 있음: 지정 스트림의 누적 카운터/플래그 초기화. mixer는 "send"|"playback"|"wasapi".
    // 리턴은 처리된 스트림명 목록. '*' = 그 믹서의 전체 스트림.
    // playback 믹서에서 native EAR 피어가 있으면 native 카운터 베이스라인도 다시 잡는다.
    private static object ResetStreamStats(JsonElement args)
    {
        // Same mixer names as stream stats, but an inactive mixer throws here instead of returning
        // empty.
        var mixerName = RequireString(args, "mixer");   // "send" | "playback" | "wasapi"
        var streamName = RequireString(args, "streamName");
        var sessionManager = SessionManager.Instance;
        AudioMixer? mix = mixerName switch
        {
            "send" => sessionManager.SendAudioMixer,
            "playback" => sessionManager.PlaybackAudioMixer,
            "wasapi" => sessionManager.BroadcastMixer,
            _ => throw new ArgumentException($"Invalid mixer: {mixerName}"),
        };
        if (mix is null) throw new InvalidOperationException($"Mixer '{mixerName}' is not active.");

        var reset = new List<string>();
        var nativeBaseline = new List<string>();
        // One tick is taken for all baselines set during this call, so every rebased stream shares
        // the same baseline time.
        var nowTick = Environment.TickCount64;
        // Resets the managed counters of one stream and records its name. On the playback mixer,
        // if native EAR diagnostics can be read, the stream's baseline is set to the current raw
        // native counters, so later native rows count from this moment.
        void resetOne(string name, AudioStream s)
        {
            s.ResetStats();
            reset.Add(name);
            if (mixerName == "playback"
                && NativePeerStats.TryReadEar(name, out var nSlot, out var nEar))
            {
                NativePeerStats.Baseline.Set(name, NativePeerStats.Counters(in nEar), nowTick);
                nativeBaseline.Add(name);
            }
        }
        // Only the exact string "*" selects every stream of the mixer; any other name must match
        // one stream or an ArgumentException is thrown.
        if (streamName == "*")
        {
            foreach (var kv in mix.GetAllStreamsWithName()) resetOne(kv.Key, kv.Value);
        }
        else
        {
            var s = mix.GetStream(streamName) ?? throw new ArgumentException($"Stream not found: {streamName}");
            resetOne(streamName, s);
        }
        // Returns the mixer name, every stream whose managed stats were reset, and the subset
        // whose native baseline was also re-captured.
        return new { mixer = mixerName, reset = reset.ToArray(), nativeBaselineStreams = nativeBaseline.ToArray() };
    }
}
