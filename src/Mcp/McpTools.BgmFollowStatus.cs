/*
 * Builds read-only diagnostic snapshots of the background-music follow feature as anonymous
 * objects for the MCP tools. Each Describe method reads state from BgmFollowService, the app
 * settings, the connection and, when FollowCore yields a live native core, that core's status
 * structs. It then flattens the state into named fields, rounds the numbers and turns negative or
 * zero sentinels into null. Frame counts are turned into milliseconds by FramesToMs at the
 * dialogue sample rate taken from the live core, so with no core those fields are null. Native
 * sections are filled only after a native peer index lookup and a Try-read both succeed.
 */
using System;
using System.Collections.Generic;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Returns null when the separate-stream decision for this connection is not known. Otherwise
    /// it combines the policy decision, the service's configured slot info, the auto-apply reaction
    /// state and, when readable, the live native follow-output status into one object.
    /// </summary>
    static object? DescribeFollowSeparate(BgmFollowService service, RabbitHoleClient client, ConnectionInfo conn)
    {
        // Returns before any service or native read, so an unknown decision costs nothing further.
        var decision = BgmFollowService.ReadFollowSeparate(conn);
        if (!decision.Known) return null;

        var core = AsioManager.InstanceOrNull;
        var nativeLive = FollowCore(core);
        // The rate is 0 when no native core is live; FramesToMs returns null for a rate of 0 or
        // less, so every lag in ms below becomes null instead of dividing by zero.
        int dialogueRate = nativeLive?.SampleRate ?? 0;

        var info = service.GetSeparateInfo(conn);
        object? configured = null;
        // The configured block exists only when GetSeparateInfo returns a value. Its
        // configured-only fields are null while Configured is false. fixedAudio needs both
        // Configured and the 8u bit of ConfiguredFlags, the same bit test applied to the native
        // Flags further down.
        if (info is { } s)
        {
            configured = new
            {
                outputSlot = s.OutputSlot,
                separateIndex = s.SeparateIndex,
                applyNowPending = s.ApplyNowPending,
                configured = s.Configured,
                fixedAudio = s.Configured && (s.ConfiguredFlags & 8u) != 0,
                configuredSlot = s.Configured ? s.ConfiguredSlot : (int?)null,
                configuredLagMonitorMs = s.Configured ? FramesToMs(s.ConfiguredLagMonitorFrames, dialogueRate) : (double?)null,
                configuredLagBroadcastMs = s.Configured ? FramesToMs(s.ConfiguredLagBroadcastFrames, dialogueRate) : (double?)null,
                configuredGain = s.Configured ? Math.Round(s.ConfiguredGain, 4) : (double?)null,
                readyHoldMs = new
                {
                    delayedSince = s.ReadyHoldMs,
                    held = s.ReadyHeld,
                    heldTicks = s.ReadyHeldTicks,
                },
            };
        }

        // When info is null, react is only a default value, but autoApply is also null then, so
        // that default is never reported.
        var react = info is { } s2 ? s2.AutoApplyNow : default;
        // firedAgoMs is null when the reaction reports a negative value. The segment id prints its
        // high 32 bits as eight hex digits, then a colon and the low 32 bits as an unsigned
        // number: a value of (2 << 32) + 5 gives "00000002:5". holdWindowMs and minSyncReads are
        // fixed literals reported beside the live counters.
        object? autoApply = info is { } _s3 ? new
        {
            state = react.State,
            reason = react.Reason,
            firedAgoMs = react.FiredAgoMs >= 0 ? (long?)react.FiredAgoMs : null,
            fires = react.Fires,
            settledForMs = react.SettledForMs,
            syncReadsSince = react.SyncReadsSince,
            syncReads = react.SyncReads,
            segment = react.Segment is { } q
                ? $"{(uint)(q >> 32):x8}:{(uint)q}" : null,
            holdWindowMs = 1000,
            minSyncReads = 2,
        } : null;

        object? nativeStatus = null;
        // nativeStatus is filled only when a live core exists, the user name maps to a native peer
        // index, and that core's follow-output status read for the index succeeds; a failure in
        // any of these leaves it null.
        if (nativeLive != null && client.TryGetNativePeerIndex(conn.UserName, out int peerIdx)
            && nativeLive.TryReadFollowOutputStatus(peerIdx,
                   out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowOutputStatus st))
        {
            // When the native broadcast reader is not supported, only supported=false and its next
            // lag in ms are reported in place of the full reader description.
            nativeStatus = new
            {
                peerIndex = peerIdx,
                fixedAudio = (st.Flags & 8u) != 0,
                configuredSlot = st.ConfiguredSlot,
                monitor = DescribeFollowOutputReader(st.Monitor, dialogueRate),
                broadcast = st.Broadcast.Supported != 0
                    ? DescribeFollowOutputReader(st.Broadcast, dialogueRate)
                    : (object)new { supported = false, lagNextMs = FramesToMs(st.Broadcast.LagNextFrames, dialogueRate) },
            };
        }

        bool requested = decision.Requested;
        bool intended = decision.Intended;
        string blocker = BgmFollowSeparatePolicy.BlockerName(decision.Blocker);
        bool nativeSupports = BgmFollowService.NativeAnnouncesSeparateStream(core?.NativeCore);
        bool nativeSeparate = BgmFollowService.NativeAnnouncesBroadcastSeparate(core?.NativeCore);
        // A negative VoiceLagMs from the decision becomes null; otherwise it is rounded to three
        // decimals.
        double? voiceLagMs = decision.VoiceLagMs >= 0 ? Math.Round(decision.VoiceLagMs, 3) : null;
        string lagSource = BgmFollowSeparatePolicy.LagSourceName(decision.LagSource);
        string? declaredBasis = SyncPremisePolicy.BasisName(decision.DeclaredBasis);

        return new
        {
            requested,
            intended,
            blocker,
            nativeSupports,
            nativeSeparate,
            voiceLagMs,
            lagSource,
            declaredBasis,
            configured,
            autoApply,
            nativeStatus,
        };
    }

    /// <summary>
    /// Compares the stored per-peer fader settings with the gains the native core has applied and
    /// the meters on the connection, so a mismatch between intended and audible BGM volume can be
    /// seen.
    /// </summary>
    static object? DescribeBgmVolume(BgmFollowService service, RabbitHoleClient client, ConnectionInfo conn)
    {
        var settings = AppSetting.Instance.sessionSetting;
        // When this setting is off, the broadcast raw volume mirrors the monitor volume instead of
        // reading the strip's broadcastVolume.
        bool split = settings.separateMonitorBroadcastMemberVolume;

        var strip = settings.GetPeerChannelStrip(conn.UserName);
        var (volumesEqual, memberMon, memberBro) = ChannelStripSettings.ResolvePeerBgmVolume(strip, split);
        // Raw volumes are clamped to the range 0 to MaxFaderLinear. With no strip the monitor
        // value defaults to 1 and the broadcast value follows it.
        float rawMon = strip != null ? Math.Clamp(strip.volume, 0f, (float)MeterMath.MaxFaderLinear) : 1f;
        float rawBro = strip != null && split
            ? Math.Clamp(strip.broadcastVolume, 0f, (float)MeterMath.MaxFaderLinear) : rawMon;

        var info = service.GetSeparateInfo(conn);
        double? appliedMon = null, appliedBro = null;
        var core = AsioManager.InstanceOrNull;
        var nativeLive = FollowCore(core);
        if (nativeLive != null && client.TryGetNativePeerIndex(conn.UserName, out int peerIdx)
            && nativeLive.TryReadFollowOutputStatus(peerIdx,
                   out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowOutputStatus st))
        {
            // A negative slot means no output is applied, so the gain stays null. The broadcast
            // gain also needs the reader to report support.
            if (st.Monitor.Slot >= 0) appliedMon = Math.Round(st.Monitor.Gain, 4);
            if (st.Broadcast.Supported != 0 && st.Broadcast.Slot >= 0) appliedBro = Math.Round(st.Broadcast.Gain, 4);
        }

        bool broadcastSplit = conn.FollowBgmBroadcastSplit;
        // The layout test counts only while the BGM section is not shown for this connection; with
        // either split or the test, effectiveBroadcast is true.
        bool layoutTest = LSSS_Room.BgmVolumeLayoutTestActive && !conn.FollowBgmSectionShown;
        bool effectiveBroadcast = broadcastSplit || layoutTest;
        // The volume-section block is null whenever GetSeparateInfo returned nothing.
        var sect = info is { } s2 ? new
        {
            sectionPlaying = s2.VolumeSectionPlaying,
            sectionFalseForMs = s2.VolumeSectionFalseForMs,
            broadcastSplitNow = s2.BroadcastSplitNow,
        } : null;
        // NaN or infinite meter samples become null so the result holds only finite numbers.
        double? Meter(float s) => float.IsFinite(s) ? Math.Round(s, 4) : null;

        // memberEffectiveMonitor uses the raw fader when volumes are equal and the resolved member
        // value otherwise. memberEffectiveBroadcast uses the raw broadcast value when volumes are
        // equal or broadcast is not effective: with volumesEqual false and effectiveBroadcast
        // false it reports rawBro. memberEffectiveBgm always reports the resolved broadcast value,
        // whatever those flags are.
        return new
        {
            shown = conn.FollowBgmSectionShown,
            layoutTest,
            broadcastSplit,
            volumeSection = sect,
            effectiveBroadcast,
            volumesEqual,
            memberEffectiveMonitor = Math.Round(volumesEqual ? rawMon : memberMon, 4),
            memberEffectiveBroadcast = Math.Round((volumesEqual || !effectiveBroadcast) ? rawBro : memberBro, 4),
            memberEffectiveBgm = Math.Round(memberBro, 4),
            rawMonitor = Math.Round(rawMon, 4),
            rawBroadcast = Math.Round(rawBro, 4),
            muted = strip?.muted ?? false,
            bgmRatio = BgmFollowSeparatePolicy.ClampRatio(AppSetting.Instance.bgmFollowSetting.bgmRatio),
            configuredGain = info is { Configured: true } s1 ? Math.Round(s1.ConfiguredGain, 4) : (double?)null,
            appliedGain = appliedMon,
            appliedBroadcastGain = appliedBro,
            meter = new
            {
                monitorL = Meter(conn.FollowBgmMeterL),
                monitorR = Meter(conn.FollowBgmMeterR),
                broadcastL = Meter(conn.FollowBgmBroadcastMeterL),
                broadcastR = Meter(conn.FollowBgmBroadcastMeterR),
            },
        };
    }

    /// <summary>
    /// Rounds to two decimals: 480 frames at 48000 Hz gives 10.0 ms. A zero or negative rate gives
    /// null.
    /// </summary>
    static double? FramesToMs(long frames, int rate) => rate > 0 ? Math.Round(frames * 1000.0 / rate, 2) : null;

    /// <summary>
    /// Lists every output slot with its owner. The retiring index and age are null when the service
    /// reports a negative value, meaning the slot is not retiring.
    /// </summary>
    static object DescribeOutputSlots(BgmFollowService service)
    {
        var (slots, counters, acquires, releases, denied) = service.GetOutputSlotsInfo();
        var slotList = new List<object>(slots.Length);
        foreach (var si in slots)
            slotList.Add(new
            {
                slot = si.Slot,
                owner = si.Owner,
                retiringIndex = si.RetiringIndex >= 0 ? (int?)si.RetiringIndex : null,
                retiringAgeMs = si.RetiringAgeMs >= 0 ? (long?)si.RetiringAgeMs : null,
            });
        // totals are the service's lifetime counters, while controlMessages and deniedTransitions
        // come as separate values from the same GetOutputSlotsInfo call.
        return new
        {
            slots = slotList,
            totals = new
            {
                acquires = counters.Acquires,
                releases = counters.Releases,
                retiredByNative = counters.RetiredByNative,
                retiredByTimeout = counters.RetiredByTimeout,
                denied = counters.Denied,
            },
            controlMessages = new { acquire = acquires, release = releases },
            deniedTransitions = denied,
        };
    }

    /// <summary>
    /// Returns null when the receiver has no transfer, no ask blocker, no next phase and no wait,
    /// so idle receivers add nothing. slot maps Next and Current to fixed words and lowercases any
    /// other enum name. want is reported only while Receiving, queuePos is null at 0, and retryInMs
    /// is reported only in RetryWait. clearsOn lists each wait-clearing condition that is set, with
    /// both names when both are set and an empty array when none is.
    /// </summary>
    static object? DescribeFollowTransfer(BgmFollowService.ReceiverInfo r) =>
        r.Transfer is null && r.AskBlocker is null && r.NextPhase is null && !r.HasWait ? null : new
        {
            transfer = r.Transfer is { } t0 ? new
            {
                state = FollowTransferView.StateName(t0.State),
                slot = t0.Slot == SongTransferSlot.Next ? "next" : t0.Slot == SongTransferSlot.Current ? "current" : t0.Slot.ToString().ToLowerInvariant(),
                want = t0.State == FollowTransferState.Receiving ? t0.WantState.ToString().ToLowerInvariant() : null,
                pieces = t0.Pieces,
                pieceCount = t0.PieceCount,
                percent = t0.Percent,
                queuePos = t0.QueuePos != 0 ? (uint?)t0.QueuePos : null,
                resumed = t0.Resumed,
                error = t0.Error,
                retries = t0.Retries,
                retryInMs = t0.State == FollowTransferState.RetryWait ? (long?)t0.RetryInMs : null,
            } : null,
            askBlocker = r.AskBlocker,
            nextPhase = r.NextPhase is null ? null : new
            {
                latest = r.NextPhase,
                audio8 = r.NextAudio8,
                restarts = r.NextRestarts,
                lookups = r.NextLookups,
            },
            wait = r.HasWait ? new
            {
                reason = r.WaitReason,
                remainingMs = r.WaitRemainingMs,
                blocker = r.WaitAskBlocker,
                error = r.WaitError,
                clearsOn = (r.WaitClearsOnOfferRise && r.WaitClearsOnReceiveOn
                    ? new[] { "offer-transfer-on", "receive-setting-on" }
                    : r.WaitClearsOnOfferRise ? new[] { "offer-transfer-on" }
                    : r.WaitClearsOnReceiveOn ? new[] { "receive-setting-on" }
                    : Array.Empty<string>()),
            } : null,
        };

    /// <summary>
    /// Reports whether a segment is among the ready builds. A null array gives false, and at most
    /// the first six entries are checked. An entry must match the segment's Rev, and its AnyStart
    /// must equal the segment's Plain. A plain segment matches on that alone; otherwise SegStart
    /// must match and BaseFrame must equal SegStart plus Skip. For example, SegStart 1000 with Skip
    /// 200 needs BaseFrame 1200.
    /// </summary>
    static bool InReadyBuilds(byte[]? builds, BgmFollowSegmentInfo s)
    {
        if (builds == null) return false;
        int count = Math.Min(BgmFollowReadyBuilds.Count(builds), 6);
        for (int i = 0; i < count; i++)
        {
            var b = BgmFollowReadyBuilds.Get(builds, i);
            if (b.Rev != s.Rev || b.AnyStart != s.Plain) continue;
            if (s.Plain || (b.SegStart == s.SegStart && (long)b.BaseFrame == s.SegStart + s.Skip))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null unless the receiver is in build mode. It then lists the managed segment rows,
    /// followed by the native per-slot segment view when the native core can be read for this peer.
    /// </summary>
    static object? DescribeFollowSegments(BgmFollowService.ReceiverInfo r)
    {
        if (!r.BuildMode) return null;
        var segList = new List<object>();
        // seg is null for plain segments, and any state outside the four named ones is reported as
        // "plain". pcm, failures and buildMs are null at zero so unused fields stay empty. ready
        // cross-checks the row against the receiver's ready-build table.
        if (r.Segments is { } segs)
            foreach (var s in segs)
                segList.Add(new
                {
                    seg = s.Plain ? (uint?)null : s.SegStart,
                    rev = s.Rev,
                    build = s.Build,
                    state = s.State switch
                    {
                        BgmFollowSegmentState.Waiting => "waiting-source",
                        BgmFollowSegmentState.Building => "building",
                        BgmFollowSegmentState.Ready => "ready",
                        BgmFollowSegmentState.Failed => "failed",
                        _ => "plain",
                    },
                    pcm = s.PcmId != 0 ? s.PcmId : (uint?)null,
                    skip = s.Skip,
                    published = s.Published,
                    frames = s.Frames,
                    error = s.Error,
                    failures = s.Failures > 0 ? s.Failures : (int?)null,
                    buildMs = s.BuildMs > 0 ? Math.Round(s.BuildMs, 1) : (double?)null,
                    wantedAgoMs = (long)s.WantedAgoMs,
                    ready = InReadyBuilds(r.ReadyBuilds, s),
                });
        object? native = null;
        var nCore = FollowCore(AsioManager.InstanceOrNull);
        // A negative PeerIndex skips the native read entirely, so native stays null.
        if (nCore != null && r.PeerIndex >= 0
            && nCore.TryReadFollowSegmentStatus(r.PeerIndex, out var nst))
        {
            var nrows = new List<object>();
            // Scans eight native slots and skips those whose PcmId is 0. Flag bit 1u makes seg
            // null, matching how plain rows are shown above. Bits 0x100u, 0x200u and 0x400u set
            // the three pending and schedule booleans. uses is null at 0; otherwise its bits are
            // joined with "|", so a value of 5 gives "monitor|broadcast".
            for (int i = 0; i < 8; i++)
            {
                var sl = nst.GetSlot(i);
                if (sl.PcmId == 0) continue;
                nrows.Add(new
                {
                    slot = i,
                    pcm = sl.PcmId,
                    seg = (sl.Flags & 1u) != 0
                        ? (uint?)null : sl.SegStart,
                    rev = sl.Rev,
                    cancelPending = (sl.Flags & 0x100u) != 0,
                    applyPending = (sl.Flags & 0x200u) != 0,
                    diskSchedule = (sl.Flags & 0x400u) != 0,
                    baseFrame = sl.BaseFrame,
                    readyFrames = sl.ReadyFrames,
                    frames = sl.Frames,
                    uses = sl.Uses == 0 ? null : String.Join("|", UsesNames(sl.Uses)),
                });
            }
            native = new
            {
                buildMode = nst.BuildMode != 0,
                configuredCount = nst.ConfiguredCount,
                monitorSlot = nst.MonitorSlot >= 0 ? (int?)nst.MonitorSlot : null,
                broadcastSlot = nst.BroadcastSlot >= 0 ? (int?)nst.BroadcastSlot : null,
                monitorNotReadyFrames = nst.MonitorNotReadyFrames,
                monitorUnknownBuildFrames = nst.MonitorUnknownBuildFrames,
                monitorVoiceNotReadyFrames = nst.MonitorVoiceNotReadyFrames,
                monitorBuildSwitches = nst.MonitorBuildSwitches,
                broadcastNotReadyFrames = nst.BroadcastNotReadyFrames,
                broadcastUnknownBuildFrames = nst.BroadcastUnknownBuildFrames,
                broadcastVoiceNotReadyFrames = nst.BroadcastVoiceNotReadyFrames,
                broadcastBuildSwitches = nst.BroadcastBuildSwitches,
                slots = nrows,
            };
        }
        return new
        {
            build = r.Build,
            buildReason = r.BuildReason,
            segmentSource = r.SegmentSource,
            segmentLastUnknown = r.SegmentLastUnknown,
            segmentFailure = r.SegmentFailure,
            segmentTableCount = r.SegmentTableCount,
            counters = r.SegmentCounters is { } c ? new
            {
                started = c.Started,
                succeeded = c.Succeeded,
                failed = c.Failed,
                cancelled = c.Cancelled,
                evictions = c.Evictions,
                continued = c.Continued,
                continuations = c.Continuations,
                retries = c.Retries,
                pooledProcessors = c.PooledProcessors,
            } : null,
            slots = segList,
            native,
        };
    }

    /// <summary>
    /// Names the four low bits in a fixed order; any higher bits are ignored and give no name.
    /// </summary>
    static IEnumerable<string> UsesNames(uint uses)
    {
        if ((uses & 1u) != 0) yield return "monitor";
        if ((uses & 2u) != 0) yield return "monitor-tail";
        if ((uses & 4u) != 0) yield return "broadcast";
        if ((uses & 8u) != 0) yield return "broadcast-tail";
    }

    /// <summary>
    /// Describes this side's offer of the current and next song for transfer: the gate and blocker
    /// names, the rights confirmation, the current and next audio ids, and call counters.
    /// currentRights is a fixed 1 reported beside the stored rightsVersion. current is null when
    /// nothing is offered, and currentPrep is null until preparation is done. lastStateOffer is
    /// null when no state message is given. senderEnabled is null when no SongTransferService is
    /// running.
    /// </summary>
    static object DescribeLocalOffer(BgmFollowService service, BgmStateMessage? sent)
    {
        var offer = service.GetOfferStatus();
        var room = AppSetting.Instance.bgmFollowSetting;
        var (verOn, verOff) = SongTransferSettingOverride.Current;
        var sender = SongTransferService.Running;
        return new
        {
            gateOpen = offer.GateOpen,
            gate = FollowTransferPolicy.OfferBlockerName(offer.Gate),
            blocker = FollowTransferPolicy.OfferBlockerName(offer.Blocker),
            cloudActive = offer.CloudActive,
            roomVisibility = offer.Visibility,
            roomOverride = FollowTransferPolicy.RoomOverrideName(offer.RoomOverride),
            settingOn = offer.SettingOn,
            rightsConfirmed = offer.RightsConfirmed,
            rightsVersion = room.offerRightsVersion,
            currentRights = 1,
            productionEnabled = FollowTransferPolicy.OfferOpenInProduction,
            offerOpen = offer.OfferOpen,
            verifyOverride = verOn,
            holds = offer.DebugHolds ? "debug" : "auto",
            current = offer.Current is { } cl
                ? (object)new { audioId = cl.AudioId.ShortHex(8), cl.Entry.Ext, cl.Entry.ByteSize } : null,
            currentPrep = offer.CurrentPrepDone ? FollowOfferDriver.PrepResultName(offer.CurrentPrep) : null,
            next = new
            {
                state = BgmFollowService.NextOfferStateName(offer.NextState),
                audioId = offer.Next is { } nx ? nx.AudioId.ShortHex(8) : null,
                error = offer.NextError,
            },
            recipients = offer.Recipients,
            advertised = offer.Advertised,
            lastStateOffer = sent?.OfferTransfer,
            calls = new { enabled = offer.EnabledCalls, offer = offer.OfferCalls, recipient = offer.RecipientCalls },
            senderEnabled = sender?.Endpoint.Sender.Enabled,
        };
    }

    static object DescribeTransferSummary(BgmFollowService service)
    {
        // Unpacks the service's tuple and reports it, renaming advertised to advertisedSlots.
        var (rosterRecipients, rosterOffers, advertised, validities, serves, servedBytes, lastRejected) =
            service.GetTransferSummary();
        return new
        {
            rosterRecipients,
            rosterOffers,
            advertisedSlots = advertised,
            validities,
            serves,
            servedBytes,
            lastRejected,
        };
    }

    /// <summary>
    /// Summarises all follow receivers, the transfer totals, the tap listener and the output slots.
    /// The tap peer index is null when negative and the attempt is null at 0. matchConfirm reports
    /// the default match options, not any per-receiver overrides. offerResets is null when no
    /// client is given.
    /// </summary>
    static object DescribeFollowReceiverSummary(BgmFollowService service, RabbitHoleClient client)
    {
        var receivers = service.GetReceiverSummary();
        var matchDefaults = BgmFollowMatchOptions.Default;
        string localPath = BgmFollowService.LocalPathName(receivers.LocalPath);
        return new
        {
            localPath,
            receivers = receivers.Rows,
            receiversActive = receivers.ActiveRows,
            maxReceivers = receivers.MaxActive,
            transfer = DescribeTransferSummary(service),
            tapListener = new
            {
                peer = receivers.TapPeer,
                peerIndex = receivers.TapPeerIndex >= 0 ? (int?)receivers.TapPeerIndex : null,
                attempt = receivers.TapAttempt != 0 ? (long?)receivers.TapAttempt : null,
                threadStarted = receivers.TapThreadStarted,
                selects = receivers.TapSelects,
                usedFrames = receivers.TapUsedFrames,
                discardedFrames = receivers.TapDiscardedFrames,
            },
            matchConfirm = new
            {
                windowMs = matchDefaults.WindowMs,
                maxLagMs = matchDefaults.MaxLagMs,
                maxLagFrames = matchDefaults.MaxLagFrames,
                minCorrelation = matchDefaults.MinCorrelation,
                passMs = matchDefaults.PassMs,
                passHistoryMs = matchDefaults.PassHistoryMs,
                failMs = matchDefaults.FailMs,
                giveUpMs = matchDefaults.GiveUpMs,
                giveUpMinGoodMs = matchDefaults.GiveUpMinGoodMs,
                minValidFraction = matchDefaults.MinValidFraction,
                minRms = matchDefaults.MinRms,
                minBgmRatio = matchDefaults.MinBgmRatio,
            },
            offerResets = client?.FollowLeaveFadesStarted,
            outputSlots = DescribeOutputSlots(service),
        };
    }

    /// <summary>
    /// Summarises render and PCM loading on the managed side, with each PCM entry described against
    /// the current core. A native pool snapshot is added when a live core answers the status read
    /// made with argument 0.
    /// </summary>
    static object DescribeFollowPcmSummary(BgmFollowService service)
    {
        var core = AsioManager.InstanceOrNull;
        var summary = service.GetRenderSummary();
        var entries = new List<object>(summary.PcmEntries.Count);
        foreach (var pcm in summary.PcmEntries)
            entries.Add(DescribeFollowPcm(pcm, core));
        object? nativePart = null;
        var nativeLive = FollowCore(core);
        if (nativeLive != null && nativeLive.TryReadFollowPcmStatus(0,
                out var nativeP))
        {
            // totalMiB divides bytes by 1024 times 1024 and rounds to one decimal: 3,145,728 bytes
            // gives 3.0.
            nativePart = new
            {
                slotsWriting = nativeP.SlotsWriting,
                slotsCommitted = nativeP.SlotsCommitted,
                slotsRetiredPending = nativeP.SlotsRetiredPending,
                slotsStreaming = nativeP.SlotsStreaming,
                totalPins = nativeP.TotalPins,
                totalMiB = Math.Round(nativeP.TotalBytes / (1024.0 * 1024.0), 1),
                created = nativeP.Created,
                released = nativeP.Released,
                freed = nativeP.Freed,
            };
        }
        // releases.last stays null until at least one of the four release counters is nonzero, so
        // a never-set Last value is not named.
        return new
        {
            renders = summary.Renders,
            configuredSlots = summary.ConfiguredSlots,
            coreBound = summary.CoreBound,
            coreChanges = summary.CoreChanges,
            configureCalls = summary.ConfigureCalls,
            configureFailures = summary.ConfigureFailures,
            unconfigureCalls = summary.UnconfigureCalls,
            releases = new
            {
                mixed = summary.Releases.Mixed,
                timeout = summary.Releases.Timeout,
                notRendering = summary.Releases.NotRendering,
                notRequested = summary.Releases.NotRequested,
                last = summary.Releases.Mixed + summary.Releases.Timeout + summary.Releases.NotRendering + summary.Releases.NotRequested == 0 ? null : BgmFollowRelease.Name(summary.Releases.Last),
            },
            pcm = new
            {
                loadsStarted = summary.Pcm.LoadsStarted,
                loadsSucceeded = summary.Pcm.LoadsSucceeded,
                loadsFailed = summary.Pcm.LoadsFailed,
                loadsCancelled = summary.Pcm.LoadsCancelled,
                runningWorkers = summary.Pcm.RunningWorkers,
                sharedAcquires = summary.Pcm.SharedAcquires,
                nativeReleases = summary.Pcm.NativeReleases,
                orphanReleases = summary.Pcm.OrphanReleases,
                bindChanges = summary.Pcm.BindChanges,
            },
            entries,
            native = nativePart,
        };
    }

    /// <summary>
    /// Turns one native output reader status (monitor or broadcast) into named fields. mode is
    /// "separate" when the Separate flag is set and "add-back" otherwise. Every frame-based lag
    /// goes through FramesToMs, so all of them are null when the rate is 0. songMs is null unless
    /// ExitValid is nonzero and the rate is positive; it is computed from ExitSongFrame divided by
    /// the rate and rounded to three decimals.
    /// </summary>
    static object DescribeFollowOutputReader(
        in PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowOutputReaderStatus r,
        int dialogueRate)
    {
        bool supported = r.Supported != 0;
        string mode = r.Separate != 0 ? "separate" : "add-back";
        int slot = r.Slot;
        double? taken = FramesToMs(r.LagTakenFrames, dialogueRate);
        double? next = FramesToMs(r.LagNextFrames, dialogueRate);
        double? line = FramesToMs(r.LagLineFrames, dialogueRate);
        double? pending = FramesToMs(r.ShiftPendingFrames, dialogueRate);
        double? shortfall = FramesToMs(r.ShortfallFrames, dialogueRate);
        double? align = FramesToMs(r.AlignFrames, dialogueRate);
        double? ringAlign = FramesToMs(r.RingAlignFrames, dialogueRate);
        bool take = r.TakePending != 0;
        // The gate buffer level is rounded to three decimals, while closedFrames is passed through
        // as a raw frame count, not converted to ms.
        var ready = new { gate = r.GateOpen != 0, buffer = Math.Round(r.Gate, 3), closedFrames = r.GateClosedFrames };
        double envelope = Math.Round(r.Envelope, 3);
        double gain = Math.Round(r.Gain, 4);
        var meter = new { l = Math.Round(r.MeterL, 4), r = Math.Round(r.MeterR, 4) };
        double? songMs = r.ExitValid != 0 && dialogueRate > 0 ? Math.Round(r.ExitSongFrame / dialogueRate, 3) : null;
        return new
        {
            supported,
            mode,
            slot,
            lagTakenMs = taken,
            lagNextMs = next,
            lagLineMs = line,
            lagShiftPendingMs = pending,
            lagShortfallMs = shortfall,
            lagAlignMs = align,
            lagRingAlignMs = ringAlign,
            takePending = take,
            ready,
            envelope,
            gain,
            meter,
            songMs,
            takes = r.Takes,
            separateBlocks = r.SeparateBlocks,
            voiceDroppedFrames = r.VoiceDroppedFrames,
            voiceMutedFrames = r.VoiceMutedFrames,
        };
    }
}
