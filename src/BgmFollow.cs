namespace PribeZa;

/// <summary>Which BGM outputs a mixed frame needs, resolved from the output route and the available mixers.</summary>
internal readonly struct BgmDestinations
{
    public BgmDestinations(bool playback, bool send, bool wasapi, bool guide, bool nativeSend)
        : this(playback, send, wasapi, guide, nativeSend, playback, playback, playback) { }

    public BgmDestinations(bool playback, bool send, bool wasapi, bool guide,
        bool nativeSend, bool nativeLane, bool monitorLane, bool broadcastLane)
    {
        Playback = playback;
        Send = send;
        Wasapi = wasapi;
        Guide = guide;
        NativeSend = nativeSend;
        NativeLane = nativeLane;
        MonitorLane = monitorLane;
        BroadcastLane = broadcastLane;
    }

    /// <summary>Monitor playback output. The lane flags keep the local monitor/broadcast membership.</summary>
    public bool Playback { get; }

    public bool Send { get; }

    public bool Wasapi { get; }

    /// <summary>Internal guide consumer for the monitor route. It never gates Playback/Send.</summary>
    public bool Guide { get; }

    /// <summary>Native send lane. When false the legacy send mixer owns the send to others.</summary>
    public bool NativeSend { get; }

    public bool NativeLane { get; }

    public bool MonitorLane { get; }

    public bool BroadcastLane { get; }

    /// <summary>
    /// Native send and the lanes are not counted here; they need main PCM but no pooled packet.
    /// </summary>
    public int FanoutCount => (Playback ? 1 : 0) + (Send ? 1 : 0) + (Wasapi ? 1 : 0);

    public bool NeedsPooledPacket => FanoutCount > 0;

    public bool NeedsMainPcm => NeedsPooledPacket || NativeSend || NativeLane;

    /// <summary>
    /// True only when no consumer at all needs this frame, including the guide.
    /// </summary>
    public bool None => !NeedsMainPcm && !Guide;

    /// <param name="nativeSendActive">Native owns the send lane, so legacy send does not use the send mixer.</param>
    /// <param name="guideActive">The internal guide is an independent consumer.</param>
    public static BgmDestinations Resolve(bool localPlayback, bool sendToOthers, bool nativeSendActive,
        bool hasPlaybackMixer, bool hasSendMixer, bool hasWasapiMixer, bool broadcastRunning, bool guideActive,
        bool echoReturnActive = false)
        => Resolve(
            AudioOutputRoute.FromLegacy(localPlayback, sendToOthers),
            nativeSendActive,
            hasPlaybackMixer,
            hasSendMixer,
            hasWasapiMixer,
            broadcastRunning,
            guideActive,
            echoReturnActive);

    public static BgmDestinations Resolve(AudioOutputRoute route, bool nativeSendActive,
        bool hasPlaybackMixer, bool hasSendMixer, bool hasWasapiMixer,
        bool broadcastRunning, bool guideActive, bool echoReturnActive = false)
    {
        bool monitorLane;
        bool broadcastLane;
        bool playback = route.Monitor && hasPlaybackMixer;
        // An active echo return suppresses the send to others.
        bool otherSource = route.Others && !echoReturnActive;
        // Legacy and native send exclude each other: nativeSendActive picks exactly one of them
        // when the route sends to others.
        bool legacySend = otherSource && hasSendMixer && !nativeSendActive;
        bool nativeSend = otherSource && nativeSendActive;
        bool wasapi = route.Broadcast && hasWasapiMixer && broadcastRunning;
        bool guide = guideActive && route.Monitor && hasPlaybackMixer;
        // Lane flags need only the local route and a playback mixer; they are independent of
        // whether Playback itself is set.
        bool local = route.Local && hasPlaybackMixer;
        monitorLane = local && route.Monitor;
        broadcastLane = local && route.Broadcast;
        return new BgmDestinations(playback, legacySend, wasapi, guide, nativeSend,
            local, monitorLane, broadcastLane);
    }
}

/// <summary>Decides when a BGM follow is applied automatically: once following and tracking a segment,
/// it waits for fresh sync reads, stays settled for <see cref="SettleMs"/>, then fires once per segment.
/// Pure, wall-clock only, no allocation.</summary>
internal struct BgmFollowAutoApplyNow
{
    /// <summary>How long the lag estimates must stay unchanged before firing.</summary>
    public const int SettleMs = 1000;

    public struct Input
    {
        public bool Following;

        public bool Requested;

        public bool HasOutputSlot;

        public bool AddBackConfigured;

        public bool OutputValid;

        public bool SeparateConfigured;

        public bool MonitorSeparate;

        public bool TakePending;

        /// <summary>Exact-tag, non-fallback, not-stale current inference.</summary>
        public bool Tracking;

        /// <summary>Signed resampler/chunk lag estimates.</summary>
        public int LagMonitorFrames;

        public int LagBroadcastFrames;

        /// <summary>Running count of synchronization reads.</summary>
        public long SyncReads;

        public long Segment;

        public bool HasSegment;
    }

    public const int MinSyncReads = 2;

    private long episodeSince;
    private long episodeSyncReads;

    private int lagMonitor;
    private int lagBroadcast;
    private long lagSince;

    private long firedSegment;
    private bool firedValid;
    private bool initialized;

    public BgmFollowAutoApplyNowState State { get; private set; }

    /// <summary>Why the current state holds (or the reason a blocker held) — one of the small vocabulary:
    /// not-following | not-requested | no-output-slot | not-adding-back | output-unknown | separate
    /// | separate-not-configured | not-tracking | no-segment | fired-this-segment | take-pending
    /// | waiting-sync | settling | fired.</summary>
    public readonly string Reason => reason ?? "not-following";

    private string? reason;

    public long FiredAt { readonly get; private set; }

    public long Fires { readonly get; private set; }

    /// <summary>Packs a song tag and a segment start into one key.</summary>
    public static long SegmentKey(uint songTag, uint segStart)
        => ((long)songTag << 32) | segStart;

    public bool Update(in Input i, long now)
    {
        if (!initialized)
        {
            initialized = true;
            firedValid = false;
            reason = "not-following";
        }

        // Zero marks "no episode", so a timestamp of 0 is nudged to 1 to keep a real episode from
        // looking unstarted.
        if (now == 0)
            now = 1;

        // A new segment clears the fired latch.
        if (i.HasSegment && firedValid && i.Segment != firedSegment)
            firedValid = false;

        string? blocker = !i.Following ? "not-following"
            : !i.Requested ? "not-requested"
            : !i.HasOutputSlot ? "no-output-slot"
            : !i.AddBackConfigured ? "not-adding-back"
            : !i.OutputValid ? "output-unknown"
            : null;

        // Monitor separate takes precedence over the later blockers but only once the first five
        // pass.
        if (blocker == null && i.MonitorSeparate)
        {
            ResetEpisode();
            State = BgmFollowAutoApplyNowState.Separate;
            reason = "separate";
            return false;
        }

        blocker ??= !i.SeparateConfigured ? "separate-not-configured"
            : !i.Tracking ? "not-tracking"
            : !i.HasSegment ? "no-segment"
            : null;

        if (blocker != null)
        {
            ResetEpisode();
            State = BgmFollowAutoApplyNowState.Idle;
            reason = blocker;
            return false;
        }

        // Fires at most once per segment key until the segment changes or Reset is called.
        if (firedValid && firedSegment == i.Segment)
        {
            ResetEpisode();
            State = BgmFollowAutoApplyNowState.Fired;
            reason = "fired-this-segment";
            return false;
        }

        if (i.TakePending)
        {
            // A pending manual Take is the user already driving the exact output; never displace it.
            ResetEpisode();
            State = BgmFollowAutoApplyNowState.Idle;
            reason = "take-pending";
            return false;
        }

        // An episode starts from its own baseline of sync reads and lag estimates.
        if (episodeSince == 0)
        {
            episodeSince = now;
            episodeSyncReads = i.SyncReads;
            lagSince = now;
            lagMonitor = i.LagMonitorFrames;
            lagBroadcast = i.LagBroadcastFrames;
        }
        else if (i.LagMonitorFrames != lagMonitor || i.LagBroadcastFrames != lagBroadcast)
        {
            lagSince = now;
            lagMonitor = i.LagMonitorFrames;
            lagBroadcast = i.LagBroadcastFrames;
        }

        State = BgmFollowAutoApplyNowState.Settling;

        // Needs at least MinSyncReads new reads since the episode began, e.g. baseline 10 needs 12
        // or more.
        if (i.SyncReads - episodeSyncReads < MinSyncReads)
        {
            reason = "waiting-sync";
            return false;
        }

        // Lags must stay unchanged for SettleMs, e.g. last changed at 5000 fires no earlier than
        // 6000.
        if (now - lagSince < SettleMs)
        {
            reason = "settling";
            return false;
        }

        // Latches the segment and clears the episode so the next update reports
        // fired-this-segment.
        firedSegment = i.Segment;
        firedValid = true;
        FiredAt = now;
        Fires++;
        ResetEpisode();
        State = BgmFollowAutoApplyNowState.Fired;
        reason = "fired";
        return true;
    }

    /// <summary>Wall-clock progress of the current settling episode. Zero outside a settling episode.</summary>
    public readonly long SettledForMs(long now)
    {
        if (State != BgmFollowAutoApplyNowState.Settling || lagSince == 0)
            return 0;
        return now - lagSince;
    }

    /// <summary>Sync reads seen since the current settling episode began. Zero outside a settling episode.</summary>
    public readonly long SyncReadsSince(long syncReads)
    {
        if (State != BgmFollowAutoApplyNowState.Settling)
            return 0;
        return syncReads - episodeSyncReads;
    }

    public void Reset()
    {
        ResetEpisode();
        firedValid = false;
        // Marks as initialized so the next Update does not overwrite this state with its own
        // first-call defaults.
        initialized = true;
        State = BgmFollowAutoApplyNowState.Idle;
        reason = "not-following";
    }

    private void ResetEpisode()
    {
        episodeSince = 0;
        episodeSyncReads = 0;
        lagSince = 0;
    }

    public static string StateName(BgmFollowAutoApplyNowState s)
    {
        return s switch
        {
            BgmFollowAutoApplyNowState.Settling => "settling",
            BgmFollowAutoApplyNowState.Fired => "fired",
            BgmFollowAutoApplyNowState.Separate => "separate",
            _ => "idle",
        };
    }
}
