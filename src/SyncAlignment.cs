/*
 * Computes per-frame delays that line up peer audio with a chosen reference for two outputs, a
 * broadcast mix and a local monitor. The caller calls BeginFrame, then AddPeer for each peer,
 * filling that peer's input fields, then Compute with an Options value, and finally reads the
 * class properties and each slot's output fields. Compute resolves every peer's arrival time
 * through ResolveArrival and OneWay, counts the peers it cannot align, and sets the broadcast
 * target to the latest alignable arrival. It then hands the monitor side to ComputeMonitor. With
 * the clock model off, ComputeLegacy uses round-trip plus mic offset instead. Slots are pooled and
 * reused, so count, not the list size, marks the live peers.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 동기 지연 정렬 로직.
/// </summary>
public sealed class SyncAlignment
{
    /// <summary>
    /// Default cap used by IsAlignable: a peer whose resolved arrival is above this many ms is left
    /// unaligned and counted in TooFarCount.
    /// </summary>
    public const double DefaultMaxAlignmentMs = 1500.0;

    /// <summary>
    /// Number of live slots this frame; slots past it stay in the list for reuse by AddPeer.
    /// </summary>
    private int count;

    /// <summary>
    /// Clamps each input at zero, and the dwell term only counts when sync is enabled. Example:
    /// alignment 3, dwell 2, enabled gives 5; disabled gives 3; an alignment of -4 counts as 0.
    /// </summary>
    public static int BroadcastIngressDelay(
        int alignmentFrames, int monitorDwellFrames, bool syncEnabled)
    {
        return Math.Max(0, alignmentFrames)
            + (syncEnabled ? Math.Max(0, monitorDwellFrames) : 0);
    }

    /// <summary>
    /// Receive frames are added only when at least one peer exists. Example: receive 4, alignment 2
    /// gives 2 with peerCount 0 and 6 with peerCount 1.
    /// </summary>
    public static int BroadcastLocalDelay(
        int receiveFrames, int alignmentFrames, int peerCount)
    {
        return (peerCount > 0 ? Math.Max(0, receiveFrames) : 0)
            + Math.Max(0, alignmentFrames);
    }

    /// <summary>
    /// Takes the larger of the clamped self alignment and the local timeline alignment reduced by
    /// the clamped mic offset. Example: self 2, local 10, mic 3 gives max(2, 7) = 7; with mic 12 it
    /// gives max(2, -2) = 2, so the result is never below zero.
    /// </summary>
    public static int AppAudioBroadcastAlignment(
        int selfAlignment, int localTimelineAlignment, int micOffset)
    {
        return Math.Max(
            Math.Max(0, selfAlignment),
            localTimelineAlignment - Math.Max(0, micOffset));
    }

    public int PeerCount => count;
    /// <summary>
    /// Reads the pooled list directly, so only indices 0 to PeerCount - 1 refer to this frame's
    /// peers.
    /// </summary>
    public PeerSlot GetPeer(int index) => slots[index];
    public double BroadcastSyncDelayMs { get; private set; }
    public double BroadcastMicOffsetMs { get; private set; }
    public double MonitorSyncDelayMs { get; private set; }
    public double MonitorMicOffsetMs { get; private set; }
    /// <summary>
    /// Latest monitor arrival found before any latched override; MonitorTargetAppliedMs holds the
    /// value actually used.
    /// </summary>
    public double MonitorTargetRawMs { get; private set; }
    public double SelfOffsetMs { get; private set; }
    public double MonitorTargetAppliedMs { get; private set; }
    /// <summary>
    /// Set true only by the clock-model path when broadcast is enabled and the kind is not None.
    /// </summary>
    public bool BroadcastBasisValid { get; private set; }
    public double BroadcastTargetMs { get; private set; }
    /// <summary>
    /// The alignable peer whose arrival set the broadcast target; null when the own timeline was
    /// already the latest.
    /// </summary>
    public PeerSlot? BroadcastSlowestPeer { get; private set; }
    /// <summary>
    /// In peer mode this is the reference's one-way arrival; otherwise it is 0.
    /// </summary>
    public double SelfArrivalNetMs { get; private set; }

    public SyncAlignmentState State { get; private set; }
    /// <summary>
    /// These three counters are reset on every Compute, cover only non-reference peers and stay
    /// zero for kind None.
    /// </summary>
    public int TooFarCount { get; private set; }
    public int RateMismatchCount { get; private set; }
    public int UnmeasuredCount { get; private set; }

    /// <summary>
    /// Per-peer record whose caller-filled inputs are cleared by ResetInputs and whose Compute
    /// results are cleared by ResetOutputs; all times are in ms.
    /// </summary>
    public sealed class PeerSlot
    {
        /// <summary>
        /// Round-trip time; zero or less means not measured. OneWay halves it when no direct
        /// one-way exists, while the direct, legacy and ComputeLegacy paths use it whole plus the
        /// remote mic offset.
        /// </summary>
        public double ProbeRttMs;
        /// <summary>
        /// 상대 송신 마이크 지연.
        /// </summary>
        public double PeerMicOffsetMs;
        /// <summary>
        /// 직접 단방향 지연. 0 이하면 핑의 절반을 쓴다.
        /// </summary>
        public double ArrivalOneWayMs;
        /// <summary>
        /// 기준에서 이 상대까지의 단방향 추정치, 음수면 그런 게 없다는 뜻.
        /// </summary>
        public double RefToPeerOneWayMs = -1d;
        /// <summary>
        /// When set, a mesh-based arrival gets the MeshRough source instead of Mesh.
        /// </summary>
        public bool RefToPeerIsRough;
        /// <summary>
        /// A negative value means no report. With ReportedRefMatches it selects the Reported
        /// source; when it is set but does not match, the mesh path marks the peer Mismatch.
        /// </summary>
        public double ReportedOffsetMs = -1d;
        public bool ReportedRefMatches;
        public string UserName = "";

        /// <summary>
        /// 수동 보정값.
        /// </summary>
        public double ManualCorrectionMs;
        /// <summary>
        /// FindReference returns the first live slot with this flag, so any later flagged slot is
        /// not treated as the reference there.
        /// </summary>
        public bool IsReference;
        public bool RateMismatch;
        public bool FollowSeparate;
        public bool FollowIntent;
        /// <summary>
        /// A negative value means no voice lag; it is used only when it is finite and zero or more.
        /// </summary>
        public double VoiceLagMs = -1d;
        /// <summary>
        /// Resolved arrival on the shared timeline. It is compared against MaxAlignmentMs and
        /// drives both target searches.
        /// </summary>
        public double ArrivalMs;
        public SyncArrivalSource Source;
        public double ArrivalMicMs;
        /// <summary>
        /// 송출 동기화가 이 상대를 정렬 대상으로 삼았는지.
        /// </summary>
        public bool BroadcastAligned;
        /// <summary>
        /// Broadcast result: the gap to the target minus own mic offset plus manual correction, or
        /// only the correction when the peer is not aligned; it can be negative.
        /// </summary>
        public double BroadcastExtraMs;
        public double MonitorExtraMs;
        public double MonitorResidualMs;
        /// <summary>
        /// Arrival of the follow part, which is ArrivalMs minus VoiceLagMs when the follow lag is
        /// used, and ArrivalMs otherwise.
        /// </summary>
        public double FollowArrivalMs;
        public double BroadcastFollowLagMs;
        public double MonitorFollowLagMs;
        public double MonitorFollowResidualMs;

        /// <summary>
        /// Source goes back to Unmeasured, so a slot that no path resolves reads as unmeasured.
        /// </summary>
        internal void ResetOutputs()
        {
            ArrivalMs = 0;
            ArrivalMicMs = 0;
            BroadcastAligned = false;
            Source = SyncArrivalSource.Unmeasured;
            BroadcastExtraMs = 0;
            MonitorExtraMs = 0;
            MonitorResidualMs = 0;
            FollowArrivalMs = 0;
            BroadcastFollowLagMs = 0;
            MonitorFollowLagMs = 0;
            MonitorFollowResidualMs = 0;
        }

        /// <summary>
        /// Restores the -1 sentinels so a reused slot does not carry the previous peer's estimates
        /// or reports.
        /// </summary>
        internal void ResetInputs()
        {
            ProbeRttMs = 0;
            PeerMicOffsetMs = 0;
            ArrivalOneWayMs = 0;
            RefToPeerOneWayMs = -1;
            RefToPeerIsRough = false;
            ReportedOffsetMs = -1;
            ReportedRefMatches = false;
            ManualCorrectionMs = 0;
            IsReference = false;
            RateMismatch = false;
            FollowSeparate = false;
            FollowIntent = false;
            VoiceLagMs = -1;
        }

        /// <summary>
        /// 별도 지연이 켜져 있고 0 이상의 유한한 보컬 지연이 있을 때만 지연 반영.
        /// </summary>
        internal bool UsesFollowLag =>
            FollowSeparate && VoiceLagMs >= 0.0 && !double.IsPositiveInfinity(VoiceLagMs);

        /// <summary>
        /// Same test as UsesFollowLag except that FollowIntent alone also qualifies;
        /// IntendedReference relies on the difference between the two.
        /// </summary>
        internal bool IntendsFollowLag =>
            (FollowSeparate || FollowIntent) && VoiceLagMs >= 0.0 && !double.IsPositiveInfinity(VoiceLagMs);
    }

    /// <summary>
    /// Grows in AddPeer and never shrinks; entries past count keep old data until reused.
    /// </summary>
    private readonly List<PeerSlot> slots = new();

    /// <summary>
    /// Settings for one Compute call. A negative LatchedMonitorTargetMs means no latch, and
    /// ReferencePeerSelfOffsetMs is added to the reference peer's one-way arrival.
    /// </summary>
    public readonly struct Options
    {
        public Options(SyncReferenceKind kind, double ownMicOffsetMs,
            bool broadcastEnabled, bool monitorEnabled,
            MonitorSyncMode monitorMode, bool useClockModel,
            double latchedMonitorTargetMs = -1,
            double referencePeerSelfOffsetMs = 0,
            double maxAlignmentMs = DefaultMaxAlignmentMs)
        {
            Kind = kind;
            OwnMicOffsetMs = ownMicOffsetMs;
            BroadcastEnabled = broadcastEnabled;
            MonitorEnabled = monitorEnabled;
            MonitorMode = monitorMode;
            UseClockModel = useClockModel;
            LatchedMonitorTargetMs = latchedMonitorTargetMs;
            ReferencePeerSelfOffsetMs = referencePeerSelfOffsetMs;
            MaxAlignmentMs = maxAlignmentMs;
        }

        public SyncReferenceKind Kind { get; }
        public double OwnMicOffsetMs { get; }
        public bool BroadcastEnabled { get; }
        public bool MonitorEnabled { get; }
        public MonitorSyncMode MonitorMode { get; }
        public bool UseClockModel { get; }
        public double LatchedMonitorTargetMs { get; }
        public double ReferencePeerSelfOffsetMs { get; }
        public double MaxAlignmentMs { get; }
    }

    /// <summary>
    /// Resets only the count. Call it before each frame's AddPeer calls, or the new peers are
    /// appended after the old ones.
    /// </summary>
    public void BeginFrame() => count = 0;

    /// <summary>
    /// Reuses the next pooled slot or appends a new one, then resets both inputs and outputs; the
    /// caller fills the inputs afterwards. The returned object is reused in later frames.
    /// </summary>
    public PeerSlot AddPeer(string userName)
    {
        PeerSlot slot;
        if (count < slots.Count)
        {
            slot = slots[count];
        }
        else
        {
            slot = new PeerSlot();
            slots.Add(slot);
        }

        count++;
        slot.UserName = userName;
        slot.ResetInputs();
        slot.ResetOutputs();
        return slot;
    }

    /// <summary>
    /// Runs the whole alignment for the current peers. It resets the state and counters, takes the
    /// legacy path or resolves arrivals, counts exclusions, sets the broadcast outputs and finishes
    /// in ComputeMonitor.
    /// </summary>
    public void Compute(in Options opt)
    {
        // Under SelfMic, own mic is the reference itself and contributes 0; negative offsets clamp
        // to 0.
        double micOwn = opt.Kind == SyncReferenceKind.SelfMic
            ? 0.0
            : Math.Max(0.0, opt.OwnMicOffsetMs);
        // Starts as Aligned for every kind except None; a reference failure below replaces it.
        State = opt.Kind == SyncReferenceKind.None ? SyncAlignmentState.Inactive : SyncAlignmentState.Aligned;
        TooFarCount = 0;
        RateMismatchCount = 0;
        UnmeasuredCount = 0;
        BroadcastBasisValid = false;
        BroadcastTargetMs = 0;
        BroadcastSlowestPeer = null;
        SelfArrivalNetMs = 0;

        if (!opt.UseClockModel)
        {
            ComputeLegacy(in opt, micOwn);
            return;
        }

        double referenceArrival = 0;
        // Peer mode needs a reference that is present, rate-matched and has a one-way time;
        // otherwise only manual corrections survive through ClearAll.
        if (opt.Kind == SyncReferenceKind.Peer)
        {
            PeerSlot? reference = FindReference();
            if (reference != null && reference.RateMismatch)
            {
                State = SyncAlignmentState.ReferenceExcluded;
                ClearAll(micOwn);
                return;
            }

            // A missing reference gets the same -1 sentinel as an unmeasured one, so both give
            // ReferenceUnmeasured.
            referenceArrival = reference is null ? -1.0 : OneWay(reference);
            if (referenceArrival < 0.0)
            {
                State = SyncAlignmentState.ReferenceUnmeasured;
                ClearAll(micOwn);
                return;
            }
        }

        // Own position on the timeline. Example: reference one-way 40 and mic 15 give 55 in Peer
        // mode; SelfBgm with mic 15 gives 15; SelfMic and None give 0.
        double selfOffset = opt.Kind switch
        {
            SyncReferenceKind.SelfBgm => micOwn,
            SyncReferenceKind.Peer => referenceArrival + micOwn,
            _ => 0.0,
        };
        SelfOffsetMs = selfOffset;
        double localTarget = selfOffset;
        double broadcastOwnMic = selfOffset - micOwn;
        // All arrivals are resolved before any target search, because the searches compare peers
        // against each other.
        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            peer.ResetOutputs();
            ResolveArrival(in opt, peer, referenceArrival);
        }

        // Runs after resolution because it reads each peer's Source and ArrivalMs.
        CountExclusions(in opt);
        // With kind None nothing is aligned: broadcast carries only own mic offset and manual
        // corrections, and only when it is enabled.
        if (opt.Kind == SyncReferenceKind.None)
        {
            BroadcastSyncDelayMs = 0;
            BroadcastMicOffsetMs = opt.BroadcastEnabled ? micOwn : 0;
            for (int index = 0; index < count; index++)
            {
                PeerSlot peer = slots[index];
                peer.BroadcastExtraMs = opt.BroadcastEnabled
                    ? peer.ManualCorrectionMs : 0;
            }

            ComputeMonitor(in opt, micOwn, localTarget, broadcastOwnMic);
            return;
        }

        if (opt.BroadcastEnabled)
        {
            // The target starts at the own timeline and rises to the latest alignable arrival.
            // Example: localTarget 55 with peer arrivals 80 and 120 gives 120, the second peer as
            // limiting peer and BroadcastSyncDelayMs 65.
            double monitorRef = Math.Max(localTarget, broadcastOwnMic);
            PeerSlot? limitingPeer = null;
            for (int index = 0; index < count; index++)
            {
                PeerSlot peer = slots[index];
                if (IsAlignable(peer, in opt)
                    && peer.ArrivalMs > monitorRef)
                {
                    monitorRef = peer.ArrivalMs;
                    limitingPeer = peer;
                }
            }

            BroadcastSyncDelayMs = monitorRef - localTarget;
            BroadcastMicOffsetMs = micOwn;
            BroadcastBasisValid = true;
            BroadcastTargetMs = monitorRef;
            BroadcastSlowestPeer = limitingPeer;
            SelfArrivalNetMs = opt.Kind == SyncReferenceKind.Peer ? referenceArrival : 0.0;
            for (int index = 0; index < count; index++)
            {
                PeerSlot peer = slots[index];
                peer.BroadcastAligned = IsAlignable(peer, in opt);
                // Example: target 120, arrival 80, mic 15, correction 5 gives 30; the limiting
                // peer with no correction gets -15.
                peer.BroadcastExtraMs = IsAlignable(peer, in opt)
                    ? monitorRef - peer.ArrivalMs - micOwn + peer.ManualCorrectionMs
                    : peer.ManualCorrectionMs;
                if (peer.UsesFollowLag && IsAlignable(peer, in opt))
                {
                    // Reduces to ArrivalMs - FollowArrivalMs, which for non-reference followers
                    // equals VoiceLagMs.
                    peer.BroadcastFollowLagMs = monitorRef - peer.FollowArrivalMs
                        - (monitorRef - peer.ArrivalMs);
                }
            }
        }
        else
        {
            // With broadcast disabled, even manual corrections are zeroed on the broadcast side.
            BroadcastSyncDelayMs = 0;
            BroadcastMicOffsetMs = 0;
            for (int index = 0; index < count; index++)
            {
                slots[index].BroadcastExtraMs = 0;
            }
        }

        ComputeMonitor(in opt, micOwn, localTarget, broadcastOwnMic);
    }

    /// <summary>
    /// Resets the monitor outputs, then either applies manual corrections only (monitor disabled,
    /// Off mode or kind None) or builds a target from the latest monitor arrival. That target can
    /// be latched, and it sets each peer's extra delay and residuals.
    /// </summary>
    private void ComputeMonitor(in Options opt, double micOwn, double localTarget,
        double broadcastOwnMic)
    {
        // Own mic offset is reported whenever monitoring is enabled, including on the early exits.
        MonitorMicOffsetMs = opt.MonitorEnabled ? micOwn : 0;
        MonitorSyncDelayMs = 0;
        MonitorTargetRawMs = 0;
        MonitorTargetAppliedMs = 0;
        for (int index = 0; index < count; index++)
        {
            slots[index].MonitorExtraMs = 0;
        }

        bool selfAnchored = opt.Kind == SyncReferenceKind.SelfMic ||
            opt.Kind == SyncReferenceKind.SelfBgm;
        bool peerAnchored = opt.Kind == SyncReferenceKind.Peer;
        if (!opt.MonitorEnabled || opt.MonitorMode == MonitorSyncMode.Off ||
            (!selfAnchored && !peerAnchored))
        {
            for (int index = 0; index < count; index++)
            {
                PeerSlot peer = slots[index];
                peer.MonitorExtraMs = opt.MonitorEnabled ? peer.ManualCorrectionMs : 0;
                peer.MonitorResidualMs = 0;
            }
            if (opt.MonitorEnabled)
            {
                ReportFollowerResiduals(in opt, peerAnchored);
            }
            return;
        }

        // Full mode anchors the target at the own timeline; other modes start at negative infinity
        // so that only peers can set it.
        bool anchorSelf = opt.MonitorMode == MonitorSyncMode.Full;
        // 전체 모드가 아니면 기준 상대 자신은 목표에서 뺀다.
        bool monitorExcludeReferenceSelf = peerAnchored &&
            opt.MonitorMode != MonitorSyncMode.Full;
        double target = double.NegativeInfinity;
        if (anchorSelf)
        {
            target = Math.Max(localTarget, broadcastOwnMic);
        }

        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            if (!IsAlignable(peer, in opt))
            {
                continue;
            }
            if (monitorExcludeReferenceSelf && peer.IsReference)
            {
                continue;
            }

            // A reference that intends, but does not use, a follow lag contributes its arrival
            // plus voice lag.
            double voiceArrival = MonitorVoiceArrival(in opt, peer);
            if (voiceArrival > target)
            {
                target = voiceArrival;
            }
        }

        if (double.IsNegativeInfinity(target))
        {
            // 정렬할 대상이 없으면 수동 보정만 적용한다.
            for (int index = 0; index < count; index++)
            {
                slots[index].MonitorExtraMs = slots[index].ManualCorrectionMs;
            }
            ReportFollowerResiduals(in opt, peerAnchored);
            return;
        }

        // The raw target is kept even when a latched value overrides it.
        MonitorTargetRawMs = target;
        // Any non-negative latch replaces the computed target, so peers that arrive later than the
        // latch get a residual instead of compensation.
        if (opt.LatchedMonitorTargetMs >= 0)
        {
            target = opt.LatchedMonitorTargetMs;
        }

        MonitorTargetAppliedMs = target;
        // Local delay applies only in Full mode and is never negative. Example: target 120 and
        // localTarget 55 give 65.
        MonitorSyncDelayMs = anchorSelf ? Math.Max(0, target - localTarget) : 0;

        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            // In non-Full peer mode the reference is left unaligned: only own mic is removed and
            // its correction added.
            if (monitorExcludeReferenceSelf && peer.IsReference)
            {
                // 기준 상대는 마이크 오프셋만 빼고 수동 보정을 더한다.
                peer.MonitorExtraMs = -micOwn + peer.ManualCorrectionMs;
                peer.MonitorResidualMs = 0;
                continue;
            }

            if (!IsAlignable(peer, in opt))
            {
                peer.MonitorExtraMs = peer.ManualCorrectionMs;
                peer.MonitorResidualMs = 0;
                continue;
            }

            // A positive residual becomes compensation, while a negative one means the peer is
            // late. Example: target 100 and arrival 130 give a reported residual of 30,
            // compensation 0 and an extra of -mic plus correction.
            double residual = target - MonitorVoiceArrival(in opt, peer);
            peer.MonitorResidualMs = Math.Max(0, -residual);
            double compensation = Math.Max(0, residual);
            peer.MonitorExtraMs = compensation - micOwn + peer.ManualCorrectionMs;
            // The follow part is delayed up to the target beyond the compensation already applied.
            // Example: target 120, voice arrival 90 and follow arrival 60 give compensation 30 and
            // follow lag 60 - 30 = 30.
            if (peer.UsesFollowLag || IntendedReference(in opt, peer))
            {
                double followResidual = target - peer.FollowArrivalMs;
                peer.MonitorFollowResidualMs = Math.Max(0, -followResidual);
                peer.MonitorFollowLagMs = Math.Max(0, followResidual) - compensation;
            }
        }
    }

    /// <summary>
    /// True only for the reference in peer mode when it wants a follow lag through FollowIntent but
    /// does not use one because FollowSeparate is off.
    /// </summary>
    private static bool IntendedReference(in Options opt, PeerSlot peer) =>
        opt.Kind == SyncReferenceKind.Peer && peer.IsReference
        && !peer.UsesFollowLag && peer.IntendsFollowLag;

    private static double MonitorVoiceArrival(in Options opt, PeerSlot peer) =>
        IntendedReference(in opt, peer)
            ? peer.ArrivalMs + peer.VoiceLagMs
            : peer.ArrivalMs;

    /// <summary>
    /// Used when the monitor does no alignment. In peer mode it reports how far each alignable
    /// non-reference peer arrives after a measured reference, clamped at 0.
    /// </summary>
    private void ReportFollowerResiduals(in Options opt, bool isFollower)
    {
        if (!isFollower)
        {
            return;
        }

        PeerSlot? reference = FindReference();
        if (reference is null || reference.Source == SyncArrivalSource.Unmeasured)
        {
            return;
        }

        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            if (peer.IsReference || !IsAlignable(peer, in opt))
            {
                continue;
            }
            peer.MonitorResidualMs = Math.Max(0, peer.ArrivalMs - reference.ArrivalMs);
        }
    }

    /// <summary>
    /// Resolves voice arrival first, then splits out the follow part. For the peer-mode reference,
    /// ArrivalMs is rebuilt as one-way plus voice lag, replacing the self-offset value. Example:
    /// one-way 40 and lag 25 give follow 40, arrival 65 and arrival mic 25.
    /// </summary>
    private void ResolveArrival(in Options opt, PeerSlot peer, double referenceArrival)
    {
        ResolveVoiceArrival(in opt, peer, referenceArrival);
        peer.FollowArrivalMs = peer.ArrivalMs;
        if (!peer.UsesFollowLag || peer.Source == SyncArrivalSource.Unmeasured)
        {
            return;
        }

        if (opt.Kind == SyncReferenceKind.Peer && peer.IsReference)
        {
            peer.FollowArrivalMs = OneWay(peer);
            peer.ArrivalMs = peer.FollowArrivalMs + peer.VoiceLagMs;
            peer.ArrivalMicMs = peer.VoiceLagMs;
            return;
        }

        peer.FollowArrivalMs = peer.ArrivalMs - peer.VoiceLagMs;
    }

    /// <summary>
    /// Tries sources in order and the first match wins: reference direct, reported offset, full
    /// round-trip when not in peer mode, mesh estimate, legacy round-trip, then unmeasured.
    /// </summary>
    private void ResolveVoiceArrival(in Options opt, PeerSlot peer, double referenceArrival)
    {
        double oneWay = OneWay(peer);
        double remoteMic = Math.Max(0.0, peer.PeerMicOffsetMs);
        if (opt.Kind == SyncReferenceKind.Peer && peer.IsReference)
        {
            if (oneWay < 0.0)
            {
                peer.Source = SyncArrivalSource.Unmeasured;
                return;
            }

            double referenceSelf = Math.Max(0.0, opt.ReferencePeerSelfOffsetMs);
            peer.ArrivalMs = referenceSelf + oneWay;
            peer.ArrivalMicMs = referenceSelf;
            peer.Source = SyncArrivalSource.Direct;
            return;
        }

        // Example: reported offset 30 and one-way 20 give arrival 50, with the mic part capped at
        // 30.
        if (peer.ReportedOffsetMs >= 0.0 && peer.ReportedRefMatches
            && oneWay >= 0.0)
        {
            peer.ArrivalMs = peer.ReportedOffsetMs + oneWay;
            peer.ArrivalMicMs = Math.Min(remoteMic, peer.ReportedOffsetMs);
            peer.Source = SyncArrivalSource.Reported;
            return;
        }

        // Outside peer mode the whole round-trip is used. Example: RTT 60 and remote mic 10 give
        // 70.
        if (opt.Kind != SyncReferenceKind.Peer)
        {
            if (peer.ProbeRttMs <= 0.0)
            {
                peer.Source = SyncArrivalSource.Unmeasured;
                return;
            }

            peer.ArrivalMs = peer.ProbeRttMs + remoteMic;
            peer.ArrivalMicMs = remoteMic;
            peer.Source = SyncArrivalSource.Direct;
            return;
        }

        // Reference-to-peer plus remote mic plus peer-to-us. Example: 25 + 10 + 20 = 55. A report
        // that names another reference marks the source Mismatch.
        if (peer.RefToPeerOneWayMs >= 0.0 && oneWay >= 0.0)
        {
            peer.ArrivalMs = peer.RefToPeerOneWayMs + remoteMic + oneWay;
            peer.ArrivalMicMs = remoteMic;
            peer.Source = peer.ReportedOffsetMs >= 0.0 && !peer.ReportedRefMatches
                ? SyncArrivalSource.Mismatch
                : peer.RefToPeerIsRough
                    ? SyncArrivalSource.MeshRough
                    : SyncArrivalSource.Mesh;
            return;
        }

        if (peer.ProbeRttMs > 0.0)
        {
            peer.ArrivalMs = peer.ProbeRttMs + remoteMic;
            peer.ArrivalMicMs = remoteMic;
            peer.Source = SyncArrivalSource.Legacy;
            return;
        }

        peer.Source = SyncArrivalSource.Unmeasured;
    }

    /// <summary>
    /// The bound is inclusive, so an arrival exactly equal to MaxAlignmentMs is still aligned.
    /// </summary>
    private bool IsAlignable(PeerSlot peer, in Options opt) =>
        !peer.RateMismatch && peer.Source != SyncArrivalSource.Unmeasured
            && peer.ArrivalMs <= opt.MaxAlignmentMs;

    /// <summary>
    /// Counts each non-reference peer at most once, in the priority rate mismatch, then unmeasured,
    /// then too far, which mirrors IsAlignable's conditions.
    /// </summary>
    private void CountExclusions(in Options opt)
    {
        if (opt.Kind == SyncReferenceKind.None)
        {
            return;
        }

        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            if (peer.IsReference)
            {
                continue;
            }
            if (peer.RateMismatch)
            {
                RateMismatchCount++;
            }
            else if (peer.Source == SyncArrivalSource.Unmeasured)
            {
                UnmeasuredCount++;
            }
            else if (peer.ArrivalMs > opt.MaxAlignmentMs)
            {
                TooFarCount++;
            }
        }
    }

    /// <summary>
    /// Uses the direct one-way time when it is positive, else half the round-trip, else -1.
    /// Example: RTT 80 with no direct value gives 40.
    /// </summary>
    private static double OneWay(PeerSlot peer)
    {
        if (peer.ArrivalOneWayMs > 0.0)
        {
            return peer.ArrivalOneWayMs;
        }
        return peer.ProbeRttMs > 0.0 ? peer.ProbeRttMs * 0.5 : -1.0;
    }

    private PeerSlot? FindReference()
    {
        for (int index = 0; index < count; index++)
        {
            if (slots[index].IsReference)
            {
                return slots[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Failure path: zeros the global delays and keeps each manual correction on both outputs,
    /// whatever the enabled flags are.
    /// </summary>
    private void ClearAll(double micOwn)
    {
        SelfOffsetMs = 0;
        BroadcastSyncDelayMs = 0;
        BroadcastMicOffsetMs = 0;
        MonitorSyncDelayMs = 0;
        MonitorMicOffsetMs = 0;
        MonitorTargetRawMs = 0;
        MonitorTargetAppliedMs = 0;
        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            peer.ResetOutputs();
            peer.BroadcastExtraMs = peer.ManualCorrectionMs;
            peer.MonitorExtraMs = peer.ManualCorrectionMs;
        }
    }

    /// <summary>
    /// 예전 계산. 시계 모델을 쓰지 않을 때 사용한다.
    /// </summary>
    private void ComputeLegacy(in Options opt, double micOwn)
    {
        // The legacy arrival is PeerTotal, meaning round-trip plus remote mic, with no one-way
        // split.
        double referenceTotal = 0;
        PeerSlot? reference = opt.Kind == SyncReferenceKind.Peer ? FindReference() : null;
        // A rate mismatch gives ReferenceExcluded and anything else ReferenceUnmeasured.
        // LegacyApplyGate with zeros still sets own mic offsets for the enabled outputs.
        if (opt.Kind == SyncReferenceKind.Peer && (reference == null || reference.ProbeRttMs <= 0.0 || reference.RateMismatch))
        {
            // 상대 기준인데 기준 상대의 핑을 모르거나 샘플레이트가 다르면 만들지 않음.
            State = reference != null && reference.RateMismatch
                ? SyncAlignmentState.ReferenceExcluded
                : SyncAlignmentState.ReferenceUnmeasured;
            ClearAll(micOwn);
            LegacyApplyGate(in opt, 0, 0);
            return;
        }
        if (reference != null)
        {
            referenceTotal = PeerTotal(reference);
        }

        SelfOffsetMs = opt.Kind == SyncReferenceKind.SelfBgm ? micOwn : 0;
        for (int index = 0; index < count; index++)
        {
            PeerSlot peer = slots[index];
            peer.ResetOutputs();
            double peerTotal = PeerTotal(peer);
            peer.ArrivalMs = peerTotal;
            peer.FollowArrivalMs = peerTotal;
            peer.Source = peer.ProbeRttMs > 0.0
                ? SyncArrivalSource.Legacy
                : SyncArrivalSource.Unmeasured;
            if (peer.RateMismatch)
            {
                if (opt.Kind != SyncReferenceKind.None && !peer.IsReference)
                {
                    RateMismatchCount++;
                }

                // 수동 보정값은 기준과 무관하게 적용한다.
                peer.BroadcastExtraMs = opt.BroadcastEnabled
                    ? peer.ManualCorrectionMs : 0;
                peer.MonitorExtraMs = opt.MonitorEnabled
                    ? peer.ManualCorrectionMs : 0;
                peer.MonitorResidualMs = 0;
                continue;
            }

            if (opt.Kind != SyncReferenceKind.None && !peer.IsReference
                && peer.ProbeRttMs <= 0.0)
            {
                UnmeasuredCount++;
            }

            // Peer mode raises earlier peers up to the reference total, never below zero, while
            // self modes subtract the peer total. Example: reference 90 and peer 60 give 30; peer
            // 120 gives 0.
            double broadcastExtra = opt.Kind == SyncReferenceKind.Peer
                ? Math.Max(0, referenceTotal - peerTotal)
                : opt.Kind == SyncReferenceKind.SelfMic
                    ? -peerTotal
                    : opt.Kind == SyncReferenceKind.SelfBgm
                        ? -peerTotal
                        : 0;
            // Under SelfBgm, example: mic 15 and total 10 give -10.
            double monitorExtra = opt.Kind == SyncReferenceKind.Peer
                ? Math.Max(0, referenceTotal - peerTotal)
                : opt.Kind == SyncReferenceKind.SelfMic
                    ? 0
                    : opt.Kind == SyncReferenceKind.SelfBgm
                        ? -Math.Min(micOwn, peerTotal)
                        : 0;
            double localTimeline = opt.Kind == SyncReferenceKind.SelfBgm
                ? micOwn
                : 0;
            // Lateness relative to the local timeline. Example: SelfBgm with mic 15 and total 70
            // gives 55.
            peer.MonitorResidualMs = opt.Kind == SyncReferenceKind.SelfMic
                || opt.Kind == SyncReferenceKind.SelfBgm
                    ? Math.Max(0, peerTotal - localTimeline)
                : 0;

            peer.BroadcastExtraMs = opt.BroadcastEnabled
                ? broadcastExtra + peer.ManualCorrectionMs
                : 0;
            peer.MonitorExtraMs = opt.MonitorEnabled
                ? monitorExtra + peer.ManualCorrectionMs
                : 0;
            if (!opt.MonitorEnabled)
            {
                peer.MonitorResidualMs = 0;
            }
        }

        double monitorReference = opt.Kind == SyncReferenceKind.SelfMic
            || opt.Kind == SyncReferenceKind.SelfBgm
            ? 0
            : referenceTotal;
        LegacyApplyGate(in opt, referenceTotal, monitorReference);
        MonitorTargetRawMs = monitorReference;
        MonitorTargetAppliedMs = monitorReference;
    }

    /// <summary>
    /// Writes the four global delays, each gated by its output's enabled flag; the mic offset is
    /// derived as in Compute.
    /// </summary>
    private void LegacyApplyGate(in Options opt, double broadcastReference,
        double monitorReference)
    {
        double micOffset = opt.Kind == SyncReferenceKind.SelfMic
            ? 0
            : Math.Max(0, opt.OwnMicOffsetMs);

        BroadcastSyncDelayMs = opt.BroadcastEnabled ? broadcastReference : 0;
        BroadcastMicOffsetMs = opt.BroadcastEnabled ? micOffset : 0;
        MonitorSyncDelayMs = opt.MonitorEnabled ? monitorReference : 0;
        MonitorMicOffsetMs = opt.MonitorEnabled ? micOffset : 0;
    }

    /// <summary>
    /// Example: RTT -5 and mic 12 give 12.
    /// </summary>
    private static double PeerTotal(PeerSlot peer) =>
        Math.Max(0.0, peer.ProbeRttMs) + Math.Max(0.0, peer.PeerMicOffsetMs);

    /// <summary>
    /// Stream names that IsLocalTimelineStream treats as local timeline streams.
    /// </summary>
    private static readonly string[] localTimelineStreamNames =
        { "bgm", "bgm_guide", "bgm_test", "sfx", "click", "chime" };

    public static IReadOnlyList<string> LocalTimelineStreamNames => localTimelineStreamNames;

    /// <summary>
    /// 스트림별 송출 지연 계산.
    /// </summary>
    public static int ComputeStreamDelay(
        string name,
        int syncDelay,
        int micOffset,
        int vcLatency,
        System.Collections.Generic.IReadOnlyDictionary<string, int> peerExtraDelays)
    {
        // "local" gets only the sync delay, timeline streams add mic and vcLatency, and other
        // streams add mic, vcLatency and their extra or 0. Example: sync 6, mic 2, vc 3, extra 4
        // give 6, 11 and 9.
        if (name == "local")
        {
            return syncDelay;
        }

        if (IsLocalTimelineStream(name))
        {
            return syncDelay + micOffset + vcLatency;
        }

        return micOffset + vcLatency
            + (peerExtraDelays.TryGetValue(name, out int exDelay) ? exDelay : 0);
    }

    /// <summary>
    /// Linear scan with string equality, so matching is exact and case-sensitive.
    /// </summary>
    public static bool IsLocalTimelineStream(string name)
    {
        for (var index = 0; index < localTimelineStreamNames.Length; index++)
        {
            if (localTimelineStreamNames[index] == name)
            {
                return true;
            }
        }
        return false;
    }
}
