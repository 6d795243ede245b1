/*
 * Paces song transfers per lane so they stay alongside live voice audio on the same uplink. OnAck
 * feeds each lane's RTT, sequence and loss counters, and at most every 100 ms per lane Decide
 * turns queue delay (windowed minimum RTT minus a per-second base minimum) and windowed loss into
 * cuts, eases or growth. GetRateBps then passes the lane rate through Allocate, which splits one
 * wire budget across active lanes by slot order under a per-peer cap. Sample, called periodically,
 * reads the audio source's counters to estimate audio, transfer and uplink wire rates. It runs TX,
 * peer-voice and reception guards that halve or pause lanes, and keeps a capacity estimate as the
 * median uplink usage seen at bottleneck evidence. All mutable state except receiverTrouble is
 * read and written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PribeZa;

public sealed class SongTransferRateController : ISongTransferRateControl
{
    /// <summary>
    /// Queue-delay target in microseconds; the TargetQdUs setter keeps it between 1 ms
    /// (HoldGrowthUs) and 50 ms, and Decide compares queue delay against this value, half of it and
    /// three times it.
    /// </summary>
    public const long DefaultTargetQdUs = 5_000;
    /// <summary>
    /// Lane rates start here at OnStart, and Resume and every cut keep them at or above FloorBps;
    /// both are payload bits per second, while the *CapWire* limits below are wire bits per second.
    /// </summary>
    public const long StartBps = 512_000;
    public const long FloorBps = 128_000;
    public const long AddBps = 200_000;
    public const double AddFraction = 0.05;
    public const long AddMinBps = 25_000;
    /// <summary>
    /// Plateau tuning read by Lane.AddStepNear: full steps below 85% of a remembered plateau, and
    /// the plateau is dropped once it is more than 10 s old.
    /// </summary>
    public const double PlateauShare = 0.85;
    public const long PlateauForgetUs = 10_000_000;
    public const long HoldGrowthUs = 1_000;
    public const double HoldEaseFactor = 0.95;
    public const double PlateauProbeFraction = 0.01;
    public const long PlateauProbeMinBps = 10_000;
    public const long PlateauProbeUs = 1_000_000;
    /// <summary>
    /// Default wire-rate budgets; Allocate gives a lane's peer no more than the per-peer cap and
    /// all lanes together no more than the total, or less when a capacity estimate exists.
    /// </summary>
    public const long DefaultPerPeerCapWireBps = 3_000_000;
    public const long DefaultTotalCapWireBps = 6_000_000;
    public const double CapacityShare = 0.85;
    /// <summary>
    /// Decide runs at most once per lane per this interval; the same value is the shortest hold
    /// after a cut, the spacing of send-failure guards and the window in which lanes count as
    /// queued together.
    /// </summary>
    public const long DecideIntervalUs = 100_000;
    /// <summary>
    /// Queue-delay sampling windows for Lane.Qd: calm paths look back about 20 ms, noisy paths need
    /// 16 samples and may look back up to 600 ms.
    /// </summary>
    public const long QdWindowUs = 100_000;
    public const int QdMinSamples = 16;
    public const long QdWindowMaxUs = 600_000;
    public const long QdCalmWindowUs = 20_000;
    /// <summary>
    /// Hold lengths in microseconds: growth is blocked 500 ms after a queue or loss cut, 1 s after
    /// a TX guard and 2 s after a peer-voice guard, and a send-queue verdict stops all lanes for
    /// 200 ms.
    /// </summary>
    public const long CutHoldUs = 500_000;
    public const long TxGuardHoldUs = 1_000_000;
    public const long PeerGuardHoldUs = 2_000_000;
    public const long QueueHoldUs = 200_000;
    /// <summary>
    /// A lane already at the floor is paused rather than halved; the pause doubles from 2 s up to
    /// 30 s and the pause level drops back to zero after 10 s without a guard.
    /// </summary>
    public const long PauseFirstUs = 2_000_000;
    public const long PauseMaxUs = 30_000_000;
    public const long PauseResetUs = 10_000_000;
    /// <summary>
    /// Loss is judged over 500 ms of ACKs and needs at least 4 lost pieces and a ratio of at least
    /// max(2%, 3 × learned baseline) to count as high.
    /// </summary>
    public const long LossWindowUs = 500_000;
    public const double LossFloorRate = 0.02;
    public const double LossBaselineFactor = 3.0;
    public const long LossMinPieces = 4;
    public const double LossProbeShare = 0.6;
    public const int LossProbeEntries = 30;
    /// <summary>
    /// A probe round closes at 300 pieces; the baseline needs at least 100 pieces, prefers rounds
    /// from the last 3 s and never uses rounds older than 15 s.
    /// </summary>
    public const long LossBaselinePieces = 300;
    public const long LossBaselineMinPieces = 100;
    public const long LossBaselineRecentUs = 3_000_000;
    public const long LossBaselineLifetimeUs = 15_000_000;
    public const long LossProbeHoldUs = 1_000_000;
    public const long LossProbeHoldMaxUs = 3_000_000;
    /// <summary>
    /// Backward ACKs in a row after which the remote sequence space is treated as new.
    /// </summary>
    public const int StaleAckRecount = 8;
    /// <summary>
    /// Capacity events and base-RTT minima older than 60 s are ignored.
    /// </summary>
    public const long CapacityWindowUs = 60_000_000;
    public const long CapacityEvidenceUs = 1_000_000;
    /// <summary>
    /// Windows for the rate estimates in NoteRates; audio uses a shorter native window than
    /// managed, and the uplink estimate sums all three counters over 200 ms.
    /// </summary>
    public const long AudioRateWindowUs = 150_000;
    public const long NativeAudioRateWindowUs = 90_000;
    public const long UplinkRateWindowUs = 200_000;
    public const int MaxVoicePeers = 32;
    /// <summary>
    /// Ring sizes: 64 RTT samples, 60 one-second base minima, 128 ACK counter pairs, 32 rate
    /// samples and 64 capacity events.
    /// </summary>
    private const int RttRing = 64;
    private const int BaseSeconds = 60;
    private const int AckRing = 128;
    private const int RateRing = 32;
    private const int CapRing = 64;

    private readonly ISongTransferAudioSource? source;
    private readonly object gate = new();
    /// <summary>
    /// One live Lane per index; finished holds the same index's state as it was at OnStop, for
    /// status after the lane ends.
    /// </summary>
    private readonly Lane[] lanes;
    private readonly Lane[] finished;
    /// <summary>
    /// Scratch for Allocate: order receives the active lane indices sorted by Precedes, and
    /// allocScratch the wire rate given to each sorted position, so calls must hold gate.
    /// </summary>
    private readonly int[] order;
    private readonly double[] allocScratch;
    private SongTransferRateMode mode;
    private long fixedBps;
    private long targetQdUs = DefaultTargetQdUs;
    private long perPeerCapWire = DefaultPerPeerCapWireBps;
    private long totalCapWire = DefaultTotalCapWireBps;
    private bool adaptiveAllowed = true;

    /// <summary>
    /// Timestamped cumulative byte counters from the audio source; the managed and transfer series
    /// share rateT in microseconds, and the native series is timed in Stopwatch ticks.
    /// </summary>
    private readonly long[] rateT = new long[RateRing];
    private readonly long[] rateManaged = new long[RateRing];
    private readonly long[] rateXfer = new long[RateRing];
    private readonly long[] nativeQpc = new long[RateRing];
    private readonly long[] nativeWire = new long[RateRing];
    private int rateHead, rateCount;
    private int nativeHead, nativeCount;
    private long audioWireBps, transferWireBps, uplinkWireBps;
    /// <summary>
    /// Capacity evidence ring: capT holds event times and capV the uplink usage then;
    /// capacityWireBps is their median within 60 s, or 0 when none remains.
    /// </summary>
    private readonly long[] capT = new long[CapRing];
    private readonly long[] capV = new long[CapRing];
    private readonly long[] capScratch = new long[CapRing];
    private int capHead, capCount;
    private long lastCapRecordUs, capacityWireBps;
    private string? capacityReason;
    /// <summary>
    /// While now is before this time GetRateBps returns 0 for every lane; set by the send-queue
    /// verdict.
    /// </summary>
    private long holdUntilUs;
    private long lastTxGuardUs, lastPeerVoiceUs;
    private SongTransferPeer? lastPeerVoicePeer;
    /// <summary>
    /// Growth is blocked for all lanes until this time; GlobalGuard only moves it later.
    /// </summary>
    private long globalNoIncreaseUntilUs;
    /// <summary>
    /// Active state at the previous Sample, so EvaluateVoice can detect the start of a transfer
    /// session.
    /// </summary>
    private bool wasActive;

    private readonly SongTransferTxGuard txGuard = new();
    /// <summary>
    /// Controller-wide guard totals indexed by SongTransferGuard; each Lane keeps its own seven
    /// counters in Guards.
    /// </summary>
    private readonly long[] guardCounts = new long[7];
    /// <summary>
    /// Peer-voice table: the arrays are parallel and indexed by the slot VoiceSlot returns, with
    /// the peer, its loss trend, its pre-transfer baseline, the last sample evaluated, when it last
    /// fired (controller ms and sample ms) and when it was last seen.
    /// </summary>
    private readonly SongTransferPeerVoice[] voiceScratch = new SongTransferPeerVoice[MaxVoicePeers];
    private readonly SongTransferPeer?[] voicePeers = new SongTransferPeer?[MaxVoicePeers];
    private readonly SongTransferLossTrend[] voiceTrends = new SongTransferLossTrend[MaxVoicePeers];
    private readonly double[] voiceBaseline = new double[MaxVoicePeers];
    private readonly long[] voiceEvalMs = new long[MaxVoicePeers];
    private readonly long[] voiceFireMs = new long[MaxVoicePeers];
    private readonly long[] voiceFireSampleMs = new long[MaxVoicePeers];
    private readonly long[] voiceSeenMs = new long[MaxVoicePeers];
    private readonly SongTransferLossTrend recvTrend = new();
    /// <summary>
    /// NaN means no reception baseline has been taken yet.
    /// </summary>
    private double recvBaseline = double.NaN;
    private bool wasReceiving;
    /// <summary>
    /// Written under gate in Sample but read without the lock by ReceiverAudioTrouble, hence
    /// volatile.
    /// </summary>
    private volatile bool receiverTrouble;
    private long samples;

    /// <summary>
    /// A lanes value below 1 still creates one lane, and a negative fixed rate becomes 0; every
    /// lane gets both a live and a finished Lane so neither is ever null.
    /// </summary>
    public SongTransferRateController(ISongTransferAudioSource? source = null, int lanes = 2, long fixedBps = 1_000_000)
    {
        this.source = source;
        var count = Math.Max(1, lanes);
        this.lanes = new Lane[count];
        this.finished = new Lane[count];
        for (int i = 0; i < count; i++)
        {
            this.lanes[i] = new Lane(i);
            this.finished[i] = new Lane(i);
        }
        order = new int[count];
        allocScratch = new double[count];
        this.fixedBps = Math.Max(0, fixedBps);
        for (int i = 0; i < MaxVoicePeers; i++)
        {
            voiceTrends[i] = new SongTransferLossTrend();
            voiceBaseline[i] = double.NaN;
        }
    }

    public SongTransferRateMode Mode
    {
        get
        {
            lock (gate)
                return mode;
        }
        set
        {
            lock (gate)
                mode = value;
        }
    }

    public long FixedBps
    {
        get
        {
            lock (gate)
                return fixedBps;
        }
        set
        {
            lock (gate)
                fixedBps = Math.Max(0, value);
        }
    }

    public long TargetQdUs
    {
        get
        {
            lock (gate)
                return targetQdUs;
        }
        // Values outside 1 ms to 50 ms are clamped, so 0 becomes 1,000 µs and 80,000 becomes
        // 50,000 µs.
        set
        {
            lock (gate)
                targetQdUs = Math.Clamp(value, HoldGrowthUs, 50_000);
        }
    }

    public long PerPeerCapWireBps
    {
        get
        {
            lock (gate)
                return perPeerCapWire;
        }
        set
        {
            // Neither budget can be set below the floor rate, so Allocate can always give at least
            // one lane its floor.
            lock (gate)
                perPeerCapWire = Math.Max(FloorBps, value);
        }
    }

    public long TotalCapWireBps
    {
        get
        {
            lock (gate)
                return totalCapWire;
        }
        set
        {
            lock (gate)
                totalCapWire = Math.Max(FloorBps, value);
        }
    }

    public bool AdaptiveActive
    {
        get
        {
            lock (gate)
                return AdaptiveActiveLocked;
        }
    }

    /// <summary>
    /// Callers must hold gate. Auto mode is adaptive only while adaptiveAllowed holds, which Sample
    /// takes from the source's ReceiveTimeAtSocket, or true when there is no source.
    /// </summary>
    private bool AdaptiveActiveLocked => mode == SongTransferRateMode.Adaptive ||
        mode == SongTransferRateMode.Auto && adaptiveAllowed;

    // Latest receiving-side audio health.
    public bool ReceiverAudioTrouble => receiverTrouble;

    /// <summary>
    /// Starts a lane from a full Reset, in slow start at 512 kb/s; an out-of-range lane is ignored.
    /// The peer's TargetSerial is captured so OnAck can notice a later route change.
    /// </summary>
    public void OnStart(int lane, SongTransferPeer peer, SongTransferSlot slot, long nowUs)
    {
        lock (gate)
        {
            if ((uint)lane >= (uint)lanes.Length)
                return;
            Lane l = lanes[lane];
            l.Reset();
            l.Active = true;
            l.Peer = peer;
            l.Slot = slot;
            l.TargetSerial = peer?.TargetSerial ?? 0;
            l.RateBps = StartBps;
            l.SlowStart = true;
            l.StartUs = nowUs;
            l.LastDecideUs = nowUs;
            l.NoIncreaseUntilUs = nowUs;
        }
    }

    /// <summary>
    /// Returns the default summary for an unknown or inactive lane; otherwise totals the lane's
    /// guard counters and reports the 95th-percentile queue delay, or -1 when no sample exists.
    /// </summary>
    public void Summarize(int lane, out SongTransferRateSummary summary)
    {
        lock (gate)
        {
            summary = default;
            if ((uint)lane >= (uint)lanes.Length)
                return;
            Lane l = lanes[lane];
            if (!l.Active)
                return;
            var g = l.Guards;
            long nearCapacity = g[0] + g[1] + g[2]; // TX gap, TX stale, send stall
            long receiverAudio = g[4] + g[5]; // peer voice, receiver voice report
            long total = 0;
            for (int i = 0; i < g.Length; i++)
                total += g[i];
            summary = new SongTransferRateSummary(true,
                l.QdSamples > 0 ? l.QdPercentileUs(0.95) : -1,
                l.QdSamples, total, nearCapacity, receiverAudio, l.Pauses,
                l.LossCuts, AdaptiveActiveLocked);
        }
    }

    /// <summary>
    /// EndUs is the last ACK time rather than the stop call's time, and the recorded applied rate
    /// is what the mode would have used at stop: the lane rate when adaptive, fixedBps otherwise.
    /// </summary>
    public void OnStop(int lane)
    {
        lock (gate)
        {
            if ((uint)lane >= (uint)lanes.Length)
                return;
            Lane l = lanes[lane];
            if (!l.Active)
                return;
            l.Active = false;
            l.EndUs = l.LastSeenUs;
            l.AppliedAtEndBps = AdaptiveActiveLocked ? (long)l.RateBps : fixedBps;
            l.FixedAtEnd = !AdaptiveActiveLocked;
            finished[lane].CopyFrom(l);
        }
    }

    /// <summary>
    /// Every ACK updates RTT, base RTT and loss state, but the rate itself only changes in Decide,
    /// so a lane that gets no ACKs never adjusts.
    /// </summary>
    public void OnAck(int lane, in SongTransferAckSample s)
    {
        lock (gate)
        {
            if ((uint)lane >= (uint)lanes.Length)
                return;
            Lane l = lanes[lane];
            if (!l.Active)
                return;
            long now = s.NowUs;
            l.LastSeenUs = now;
            int targetSerial = l.Peer?.TargetSerial ?? 0;
            // The peer's route changed: the base-RTT minima and RTT ring belong to the old path,
            // and keeping them would turn the new path's RTT difference into a false queue delay.
            if (targetSerial != l.TargetSerial)
            {
                l.TargetSerial = targetSerial;
                l.ClearBase();
                l.RttCount = 0;
                l.BaseResets++;
            }
            // A non-positive smoothed RTT leaves the previous value; a negative RttUs means no RTT
            // sample came with this ACK.
            if (s.SrttUs > 0)
                l.SrttUs = s.SrttUs;
            if (s.RttUs >= 0)
            {
                // A late sample sent before a route change must not rebuild
                // either the base RTT minimum or the queueing-delay ring.
                if (s.SentTargetSerial != int.MinValue && s.SentTargetSerial != l.TargetSerial)
                {
                    l.StaleRouteRtts++;
                }
                else
                {
                    l.PushRtt(now, s.RttUs);
                    l.NoteBase(now, s.RttUs);
                }
            }
            // The sent-piece total becomes the sequence boundary for the next loss probe when
            // Decide cuts on loss.
            l.LastSentTotal = s.SentTotal;
            l.NoteLoss(now, s.AckSeq, s.LossSeq);
            const long audioGuardHoldUs = 2_000_000;
            // Bit 0 of XFlags carries the receiver's audio-trouble report; it guards this lane at
            // most once per 2 s however often it arrives.
            if ((s.XFlags & 1) != 0 &&
                now - l.LastRxAudioGuardUs >= audioGuardHoldUs)
            {
                l.LastRxAudioGuardUs = now;
                guardCounts[(int)SongTransferGuard.ReceiverAudio]++;
                ApplyGuard(l, SongTransferGuard.ReceiverAudio, audioGuardHoldUs, now);
            }
            if (now - l.LastDecideUs >= DecideIntervalUs)
                Decide(l, now);
        }
    }

    public void OnSendResult(int lane, SongTransferSendResult result, long nowUs)
    {
        // Only failures matter; successful and other results return before the lock is taken.
        if (result != SongTransferSendResult.Failed)
            return;
        lock (gate)
        {
            if ((uint)lane >= (uint)lanes.Length)
                return;
            Lane l = lanes[lane];
            // The 100 ms spacing is kept per reporting lane, yet the guard it fires halves or
            // pauses every active lane through GlobalGuard.
            if (!l.Active || nowUs - l.LastFailureGuardUs < DecideIntervalUs)
                return;
            l.LastFailureGuardUs = nowUs;
            guardCounts[(int)SongTransferGuard.SendFailure]++;
            GlobalGuard(SongTransferGuard.SendFailure, TxGuardHoldUs, nowUs);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: fixed or non-adaptive mode returns fixedBps for any lane
    /// index, an unknown or inactive lane gets the floor, a send-queue hold or an unexpired pause
    /// gives 0, and an expired pause is resumed here at the floor.
    /// </summary>
    public long GetRateBps(int lane, long nowUs)
    {
        lock (gate)
        {
            if (!AdaptiveActiveLocked)
                return fixedBps;
            if ((uint)lane >= (uint)lanes.Length)
                return FloorBps;
            Lane l = lanes[lane];
            if (!l.Active)
                return FloorBps;
            if (nowUs < holdUntilUs)
                return 0;
            if (l.PausedUntilUs != 0)
            {
                if (nowUs < l.PausedUntilUs)
                    return 0;
                Resume(l, nowUs);
            }
            // Allocate returns at least FloorBps, so an active unpaused lane is never given less
            // than 128 kb/s even when the budget is used up.
            return (long)Allocate(l, false);
        }
    }

    /// <summary>
    /// Runs under gate from OnAck. The branches are ranked: runaway queue, then high loss, then
    /// over target, then near target, and growth only when none applies; afterwards the rate is
    /// capped to the lane's budget share and the floor.
    /// </summary>
    private void Decide(Lane l, long now)
    {
        l.LastDecideUs = now;
        if (l.PausedUntilUs != 0)
        {
            if (now < l.PausedUntilUs)
                return;
            Resume(l, now);
        }
        long target = targetQdUs;
        // Returns -1 when no base RTT or no recent sample exists; then no queue branch or growth
        // applies this round.
        long qd = l.Qd(now, target); // floor over the per-ACK ring since the last decision
        if (qd >= 0)
        {
            l.LastQdUs = qd;
            l.AddQdSample(qd);
            // QdHigh ends a running loss probe on its next counted ACK, and reaching half the
            // target restarts the above-plateau step schedule.
            l.QdHigh = qd >= target / 2;
            if (qd >= target / 2)
                l.AboveSinceUs = 0;
            if (qd > target)
            {
                // The over-target time and the uplink usage at that moment are kept for
                // CheckCapacityEvidence, which may run up to 1 s later.
                l.QdOverTUs = now;
                l.UplinkAtQdOverT = uplinkWireBps;
            }
        }
        bool growthSuppressed = false;
        if (l.SlowStart && qd >= 0)
        {
            // Slow start ends when the decision's queue delay passes target/2, or, with calm ACKs,
            // when only the newest single ACK does.
            if (qd > target / 2 || (!l.NoisyAcks(target) && l.LatestQd(now) > target / 2))
            {
                growthSuppressed = true;
                l.SlowStart = false;
                // A queue right after a slow-start step falls back to the rate
                // before that step.
                if (l.LastSlowStepUs != 0 && now - l.LastSlowStepUs <= UplinkRateWindowUs && l.SlowStartPrevBps > 0)
                {
                    if (l.JitterKnown && !l.NoisyAcks(target))
                        l.NotePlateauAt(Math.Sqrt(l.SlowStartPrevBps * l.RateBps), now);
                    l.RateBps = Math.Max(FloorBps, Math.Min(l.RateBps, l.SlowStartPrevBps));
                }
                else if (l.JitterKnown && !l.NoisyAcks(target))
                {
                    l.NotePlateau(now);
                }
                l.SlowStartExits++;
            }
        }
        l.UpdateLoss(now);
        // With a learned baseline of 1% the threshold is 3%; with 0.5% it stays at the 2% floor.
        // At least 4 lost pieces are also needed, so a 1-in-10 loss over 10 pieces does not count.
        bool lossHigh = l.LostWindow >= LossMinPieces &&
            l.LossWindow >= Math.Max(LossFloorRate, LossBaselineFactor * l.LossThresholdBaseline);
        // Cuts of one kind are spaced by at least the smoothed RTT, and never less than 100 ms.
        long holdUs = Math.Max(l.SrttUs, DecideIntervalUs);
        // With a 5 ms target this branch needs more than 15 ms of queue delay.
        if (qd > 3 * target) // clear runaway queue: halve at most once per RTT
        {
            if (now - l.LastHalveUs >= holdUs)
            {
                if (l.PrevOverT)
                    l.NotePlateau(now);
                Halve(l, now, CutHoldUs);
                l.QdCuts++;
            }
        }
        else if (lossHigh && now - l.LastLossCutUs >= holdUs)
        {
            // The plateau is placed below the loss onset: min(current, rate two decisions ago)
            // times (1 − loss), e.g. 2,000,000 at 5% loss gives 1,900,000. It is skipped when no
            // fresh baseline exists.
            if (l.LossBaselineValid && !l.LossBaselineStale)
                l.NotePlateauAt(Math.Min(l.RateBps, l.RatePrev2 > 0 ? l.RatePrev2 : l.RateBps) * (1 - l.LossWindow), now);
            double preCut = l.RateBps;
            Halve(l, now, CutHoldUs);
            l.LastLossCutUs = now;
            l.LossCuts++;
            // The probe starts past the pieces already sent, capped below the
            // pre-cut rate.
            l.StartLossProbe(unchecked((uint)Math.Min(l.LastSentTotal, uint.MaxValue)), LossProbeShare * preCut, now);
        }
        else if (qd > target)
        {
            if (l.PrevOverT)
                l.NotePlateau(now);
            // Over target but not runaway: a gentler 20% cut with no hold, applied again at each
            // decision while the queue stays over target.
            l.RateBps *= 0.8;
            l.SlowStart = false;
            l.Shrinks++;
        }
        else if (qd >= target / 2)
        {
            l.SlowStart = false;
            // With calm ACKs, a queue delay still growing eases the rate.
            if (!l.NoisyAcks(target) && l.PrevQdUs >= 0 && qd - l.PrevQdUs >= HoldGrowthUs)
            {
                l.RateBps *= HoldEaseFactor;
                l.Eases++;
            }
        }
        else if (qd >= 0 && !lossHigh && !growthSuppressed && now >= l.NoIncreaseUntilUs && now >= globalNoIncreaseUntilUs)
        {
            if (l.SlowStart)
            {
                l.SlowStartPrevBps = l.RateBps;
                l.LastSlowStepUs = now;
                // Slow start multiplies by 1.5 each decision: 512,000 becomes 768,000, then
                // 1,152,000.
                l.RateBps *= 1.5;
            }
            else
            {
                double step = l.AddStepNear(now);
                // While the loss probe holds, the step is cut to the room left below the probe
                // ceiling and may be zero.
                if (l.ProbeHolding(now))
                    step = Math.Max(0, Math.Min(step, l.ProbeCeilingBps - l.RateBps));
                l.RateBps += step;
            }
        }
        {
            // With unboundedSelf this lane asks for everything, so the result is the budget left
            // after lanes that precede it; the rate is capped there so it cannot climb past what
            // it could be given.
            double epi = Allocate(l, true);
            if (l.RateBps > epi)
                l.RateBps = epi;
        }
        if (l.RateBps < FloorBps)
            l.RateBps = FloorBps;
        // RatePrev2 ends up as the rate two decisions back, which NotePlateau uses to back off
        // past the latest growth step.
        l.RatePrev2 = l.RatePrev1;
        l.RatePrev1 = l.RateBps;
        l.PrevOverT = qd > target;
        l.PrevQdUs = qd;
        if (qd > target)
            CheckCapacityEvidence(l, now);
    }

    /// <summary>
    /// Additive step: 5% of the rate, limited to 25,000 to 200,000, e.g. 1,000,000 gives 50,000,
    /// 300,000 gives 25,000 and 6,000,000 gives 200,000.
    /// </summary>
    public static double AddStep(double rateBps) =>
        Math.Clamp(rateBps * AddFraction, AddMinBps, AddBps);

    /// <summary>
    /// Halves without going under the floor, leaves slow start and extends the lane's no-increase
    /// hold; a shorter hold never shortens an existing one.
    /// </summary>
    private void Halve(Lane l, long now, long holdUs)
    {
        l.RateBps = Math.Max(FloorBps, l.RateBps * 0.5);
        l.SlowStart = false;
        l.LastHalveUs = now;
        if (l.NoIncreaseUntilUs < now + holdUs)
            l.NoIncreaseUntilUs = now + holdUs;
    }

    /// <summary>
    /// Every call counts the guard. The pause level is forgotten after 10 s without a guard, and a
    /// lane still paused only counts. A lane at the floor, within a small tolerance for
    /// floating-point rates, is paused instead of halved; any other lane records a plateau and
    /// halves.
    /// </summary>
    private void ApplyGuard(Lane l, SongTransferGuard kind, long holdUs, long now)
    {
        l.Guards[(int)kind]++;
        if (l.PauseLevel > 0 && now - l.LastGuardUs >= PauseResetUs)
            l.PauseLevel = 0;
        l.LastGuardUs = now;
        if (l.PausedUntilUs != 0 && now < l.PausedUntilUs)
            return;
        if (l.RateBps <= FloorBps * 1.0001)
        {
            // Pauses run 2, 4, 8, 16, then 30 s; the level stops rising once 2 s shifted by it
            // reaches the 30 s cap, so it settles at 4.
            long pause = Math.Min(PauseFirstUs << Math.Min(l.PauseLevel, 8), PauseMaxUs);
            l.PausedUntilUs = now + pause;
            if (PauseFirstUs << l.PauseLevel < PauseMaxUs)
                l.PauseLevel++;
            l.Pauses++;
            l.RateBps = FloorBps;
            l.SlowStart = false;
            return;
        }
        l.NotePlateau(now);
        Halve(l, now, holdUs);
    }

    /// <summary>
    /// Applies the guard to each active lane, then blocks growth on all lanes for holdUs, which
    /// also covers lanes started during the hold.
    /// </summary>
    private void GlobalGuard(SongTransferGuard kind, long holdUs, long now)
    {
        foreach (Lane l in lanes)
        {
            if (l.Active)
                ApplyGuard(l, kind, holdUs, now);
        }
        if (globalNoIncreaseUntilUs < now + holdUs)
            globalNoIncreaseUntilUs = now + holdUs;
    }

    /// <summary>
    /// A resumed lane restarts at the floor in congestion avoidance rather than slow start, with
    /// its own growth hold cleared; the global hold still applies.
    /// </summary>
    private static void Resume(Lane l, long now)
    {
        l.PausedUntilUs = 0;
        l.RateBps = FloorBps;
        l.SlowStart = false;
        l.NoIncreaseUntilUs = now;
        l.LastGuardUs = now;
    }

    /// <summary>
    /// Callers hold gate, since order and allocScratch are shared. The budget is totalCapWire,
    /// lowered to 85% of the capacity estimate minus audio when an estimate exists, e.g. capacity
    /// 4,000,000 with 400,000 of audio gives 3,000,000. Active unpaused lanes claim wire rate in
    /// Precedes order, and self's grant is converted back to payload.
    /// </summary>
    private double Allocate(Lane self, bool unboundedSelf)
    {
        double platform = totalCapWire;
        if (capacityWireBps > 0)
            platform = Math.Min(platform, CapacityShare * capacityWireBps - audioWireBps);
        if (platform < 0) platform = 0;
        int n = 0;
        for (int i = 0; i < lanes.Length; i++)
        {
            Lane l = lanes[i];
            if (!l.Active || l.PausedUntilUs != 0)
                continue;
            int j = n++;
            // Insertion sort: earlier lanes claim first, so the per-peer cap
            // binds on them and later lanes absorb the slack.
            while (j > 0 && Precedes(l, lanes[order[j - 1]]))
            {
                order[j] = order[j - 1];
                j--;
            }
            order[j] = i;
        }
        double remaining = platform;
        // If self is not among the sorted lanes, because it is paused or inactive, the result
        // stays 128,000, the floor.
        double selfPayload = 128_000;
        for (int r = 0; r < n; r++)
        {
            Lane l = lanes[order[r]];
            double want = ReferenceEquals(l, self) && unboundedSelf
                ? double.MaxValue
                : SongTransferWireRate.WireFromPayload(l.RateBps);
            // Wire already given to earlier lanes of the same peer counts against this lane's
            // per-peer cap, e.g. a 3,000,000 cap with 2,000,000 given earlier leaves 1,000,000.
            double sharedPriorWire = 0;
            for (int k = 0; k < r; k++)
            {
                if (ReferenceEquals(lanes[order[k]].Peer, l.Peer))
                    sharedPriorWire += allocScratch[k];
            }
            double give = Math.Max(0, Math.Min(want, Math.Min(perPeerCapWire - sharedPriorWire, remaining)));
            allocScratch[r] = give;
            remaining -= give;
            if (ReferenceEquals(l, self))
                selfPayload = Math.Max(FloorBps, SongTransferWireRate.PayloadFromWire(give));
        }
        return selfPayload;
    }

    /// <summary>
    /// Lower slot first, then lower lane index, which keeps the order stable between calls.
    /// </summary>
    private static bool Precedes(Lane a, Lane b)
    {
        if (a.Slot != b.Slot)
            return a.Slot < b.Slot;
        return a.Index < b.Index;
    }

    // Queue fires (qd > target): evidence of the bottleneck only when all
    // active lanes are queued together, or a TX guard or another peer's voice
    // guard landed within 1 s of this lane's own qd > target.
    private void CheckCapacityEvidence(Lane l, long now)
    {
        // Counts active unpaused lanes and those whose queue delay went over target within the
        // last 100 ms; lone ends as the last such lane, which is the only one when active is 1.
        int active = 0, queued = 0;
        Lane? lone = null;
        foreach (var other in lanes)
        {
            if (!other.Active || other.PausedUntilUs != 0)
                continue;
            active++;
            lone = other;
            if (other.QdOverTUs != 0 && now - other.QdOverTUs <= DecideIntervalUs)
                queued++;
        }
        if (active >= 2)
        {
            // Several lanes queued together points at a shared bottleneck, so the uplink rate now
            // is recorded; with several lanes not all queued, nothing is recorded.
            if (queued == active)
                RecordCapacity(now, "all-lanes-qd", uplinkWireBps);
            return;
        }
        if (active != 1 || lone == null || lone.QdOverTUs == 0 ||
            now - lone.QdOverTUs > CapacityEvidenceUs)
        {
            return;
        }
        // A single lane needs corroboration within 1 s of its over-target moment, and the usage
        // recorded is the uplink rate from that moment rather than now.
        if (lastTxGuardUs != 0 && Math.Abs(lastTxGuardUs - lone.QdOverTUs) <= CapacityEvidenceUs)
        {
            RecordCapacity(now, "qd+tx-guard", lone.UplinkAtQdOverT);
            return;
        }
        // A voice guard counts only when fired for a different peer or for several peers (stored
        // as null), since this lane's own peer complaining may reflect this transfer alone.
        if (lastPeerVoiceUs != 0 && Math.Abs(lastPeerVoiceUs - lone.QdOverTUs) <= CapacityEvidenceUs &&
            !ReferenceEquals(lastPeerVoicePeer, lone.Peer))
        {
            RecordCapacity(now, "qd+other-peer-voice", lone.UplinkAtQdOverT);
        }
    }

    private void RecordCapacity(long now, string reason, long usage)
    {
        // Events less than 250 ms apart are recorded as one.
        if (lastCapRecordUs != 0 && now - lastCapRecordUs < 250_000)
            return; // dedupe co-firing sources from a single event
        // lastCapRecordUs is set only after this check, so an event dropped for no usage does not
        // start the 250 ms merge window.
        if (usage <= 0)
            return; // no usage confirmation: not budget evidence
        // The ring overwrites its oldest event once 64 are held; the reason is kept for status.
        capT[capHead] = now;
        capV[capHead] = usage;
        capHead = (capHead + 1) % CapRing;
        if (capCount < CapRing)
            capCount++;
        lastCapRecordUs = now;
        capacityReason = reason;
        UpdateCapacity(now);
    }

    /// <summary>
    /// Recomputes the estimate as the median usage of events at most 60 s old, e.g. 3,000,000,
    /// 3,400,000 and 5,000,000 give 3,400,000, and an even count averages the middle two.
    /// </summary>
    private void UpdateCapacity(long now)
    {
        int n = 0;
        for (int k = 0; k < capCount; k++)
        {
            // The double modulo keeps the index non-negative while walking from the oldest held
            // event to the newest.
            int idx = ((capHead - capCount + k) % CapRing + CapRing) % CapRing;
            if (now - capT[idx] <= CapacityWindowUs)
                capScratch[n++] = capV[idx];
        }
        if (n == 0)
        {
            capCount = 0;
            capacityWireBps = 0; // every event aged out: next evidence may restart descent
            return;
        }
        var sorted = capScratch.AsSpan(0, n);
        sorted.Sort();
        capacityWireBps = (n & 1) == 1
            ? sorted[n / 2]
            : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
    }

    // Samples the audio source (send counters, peer voice reports and local
    // reception) and re-evaluates all lanes.
    public void Sample(long nowUs, bool receiving)
    {
        // The source is read before the lock is taken; only applying the readings to controller
        // state happens under gate.
        ISongTransferAudioSource? src = source;
        SongTransferTxSample tx = default;
        SongTransferPeerVoice[] pv = voiceScratch;
        int pvCount = 0;
        long voiceNowMs = 0;
        bool hasRx = false;
        SongTransferReception rx = default;
        // Without a source there are no readings and Auto mode stays adaptive.
        bool observedAdaptiveEvidence = true;
        if (src != null)
        {
            observedAdaptiveEvidence = src.ReceiveTimeAtSocket;
            src.ReadTx(out tx);
            pvCount = src.ReadPeerVoice(pv, out voiceNowMs);
            hasRx = src.ReadLocalReception(out rx);
        }
        lock (gate)
        {
            samples++;
            // Auto mode needs receive times taken at the socket.
            adaptiveAllowed = observedAdaptiveEvidence;
            bool active = false;
            foreach (Lane l in lanes)
                active |= l.Active;
            if (src != null)
            {
                // Rates are refreshed first because the TX, voice and capacity steps below read
                // audioWireBps and uplinkWireBps.
                NoteRates(nowUs, in tx);
                EvaluateTx(nowUs, in tx, active);
                EvaluateVoice(nowUs, voiceNowMs, pvCount, active);
                EvaluateReception(voiceNowMs, hasRx, in rx, receiving);
            }
            // wasActive is updated after EvaluateVoice, which compares against it to snapshot
            // voice baselines at session start.
            wasActive = active;
            // Re-evaluating here lets capacity events age out even when no new evidence arrives.
            if (capCount > 0)
                UpdateCapacity(nowUs);
            // Re-check capacity evidence for the first lane with a recent
            // over-target queue delay.
            foreach (var l in lanes)
            {
                if (!l.Active || l.PausedUntilUs != 0 || l.QdOverTUs == 0 ||
                    nowUs - l.QdOverTUs > CapacityEvidenceUs)
                {
                    continue;
                }
                CheckCapacityEvidence(l, nowUs);
                break;
            }
        }
    }

    private void NoteRates(long now, in SongTransferTxSample tx)
    {
        // The managed and transfer counters are cumulative wire bytes; rates are taken from the
        // span between ring samples, not from single deltas.
        NoteNativeRate(tx);
        long m = tx.ManagedWireBytes;
        long x = tx.TransferWireBytes;
        bool append = true;
        if (rateCount > 0)
        {
            int last = (rateHead - 1 + RateRing) % RateRing;
            if (now <= rateT[last])
            {
                // Samples sharing one instant add nothing; a counter regression
                // there is call order, not a new packet.
                append = false;
            }
            else if (m < rateManaged[last] || x < rateXfer[last])
            {
                // The ring restarts and this sample becomes its first entry, so no rate spans the
                // regression.
                rateCount = 0; // engine restart: discontinuity, not a rate
            }
        }
        if (append)
        {
            rateT[rateHead] = now;
            rateManaged[rateHead] = m;
            rateXfer[rateHead] = x;
            rateHead = (rateHead + 1) % RateRing;
            if (rateCount < RateRing)
                rateCount++;
        }
        // Each rate is 0 until its ring holds two samples, so the estimates read low right after a
        // restart.
        audioWireBps = NativeRateOver(NativeAudioRateWindowUs) + RateOver(rateManaged, AudioRateWindowUs);
        transferWireBps = RateOver(rateXfer, AudioRateWindowUs);
        uplinkWireBps = NativeRateOver(UplinkRateWindowUs) +
            RateOver(rateManaged, UplinkRateWindowUs) + RateOver(rateXfer, UplinkRateWindowUs);
    }

    // One sample per native mirror heartbeat.
    private void NoteNativeRate(in SongTransferTxSample tx)
    {
        if (tx.MirrorQpc <= 0)
            return;
        if (!tx.NativeRunning)
        {
            nativeCount = 0;
            return;
        }
        long q = tx.MirrorQpc;
        long wire = tx.NativeWireBytes;
        if (nativeCount > 0)
        {
            int last = (nativeHead - 1 + RateRing) % RateRing;
            // A repeated heartbeat adds nothing; a backward time or byte count restarts the ring
            // with this sample.
            if (q == nativeQpc[last])
                return;
            if (q < nativeQpc[last] || wire < nativeWire[last])
                nativeCount = 0;
        }
        nativeQpc[nativeHead] = q;
        nativeWire[nativeHead] = wire;
        nativeHead = (nativeHead + 1) % RateRing;
        if (nativeCount < RateRing)
            nativeCount++;
    }

    // Cumulative-counter span rate in bits per second: bytes between the newest
    // sample and the latest sample at least windowUs older.
    private long NativeRateOver(long windowUs)
    {
        // Walks back from the second-newest sample; start ends as the newest sample at least one
        // window older than the newest, or the oldest held sample. The window is converted to
        // Stopwatch ticks, e.g. 90,000 µs at 10,000,000 ticks per second is 900,000 ticks.
        if (nativeCount < 2)
            return 0;
        long freq = Stopwatch.Frequency;
        long span = windowUs * freq / 1_000_000;
        int last = (nativeHead - 1 + RateRing) % RateRing;
        int start = -1;
        for (int k = nativeCount - 2; k >= 0; k--)
        {
            int idx = (nativeHead - nativeCount + k + RateRing) % RateRing;
            start = idx;
            if (nativeQpc[last] - nativeQpc[idx] >= span)
                break;
        }
        if (start < 0)
            return 0;
        long dq = nativeQpc[last] - nativeQpc[start];
        if (dq <= 0)
            return 0;
        // Bits per second from tick spans, e.g. 11,250 bytes over 900,000 ticks at 10 MHz gives
        // 1,000,000.
        return (long)((nativeWire[last] - nativeWire[start]) * 8.0 * freq / dq);
    }

    // Cumulative-counter span rate in bits per second over the latest sample
    // at least windowUs older than the newest.
    private long RateOver(long[] cum, long windowUs)
    {
        // Same walk as NativeRateOver but over microsecond timestamps, shared by the managed and
        // transfer counters.
        if (rateCount < 2)
            return 0;
        int last = (rateHead - 1 + RateRing) % RateRing;
        int start = -1;
        for (int k = rateCount - 2; k >= 0; k--)
        {
            int idx = (rateHead - rateCount + k + RateRing) % RateRing;
            start = idx;
            if (rateT[last] - rateT[idx] >= windowUs)
                break;
        }
        if (start < 0)
            return 0;
        long dt = rateT[last] - rateT[start];
        if (dt <= 0)
            return 0;
        // e.g. 3,750 bytes over 150,000 µs gives 3,750 × 8 × 1,000,000 / 150,000 = 200,000 bits
        // per second.
        return (cum[last] - cum[start]) * 8 * 1_000_000 / dt;
    }

    private void EvaluateTx(long now, in SongTransferTxSample tx, bool active)
    {
        // The TX guard is evaluated on every sample, but its verdict only acts while a lane is
        // active.
        SongTransferTxVerdict v = txGuard.Evaluate(tx, active);
        if (!active)
            return;
        bool halved = false;
        // Only the first verdict bit set in one sample halves or pauses lanes; later bits in the
        // same sample only add to the counters.
        if ((v & SongTransferTxVerdict.Gap) != 0)
            halved |= TxGuardHit(SongTransferGuard.TxGap, now, halved);
        if ((v & SongTransferTxVerdict.Stale) != 0)
            halved |= TxGuardHit(SongTransferGuard.TxStale, now, halved);
        if ((v & SongTransferTxVerdict.SendStall) != 0)
            halved |= TxGuardHit(SongTransferGuard.SendStall, now, halved);
        if ((v & SongTransferTxVerdict.Failure) != 0)
            halved |= TxGuardHit(SongTransferGuard.SendFailure, now, halved);
        if ((v & SongTransferTxVerdict.Queue) != 0)
        {
            // The send-queue verdict is counted once per hold, yet each repeat extends the hold,
            // so a standing queue keeps every lane at 0.
            if (now >= holdUntilUs)
            {
                guardCounts[(int)SongTransferGuard.SendQueue]++;
                foreach (Lane l in lanes)
                {
                    if (l.Active)
                        l.Guards[(int)SongTransferGuard.SendQueue]++;
                }
            }
            holdUntilUs = now + QueueHoldUs; // held rate, not halving
        }
    }

    /// <summary>
    /// Counts the guard and, unless a lane was already halved this sample, applies it to all lanes
    /// with a 1 s hold; it always returns true, marking that a halving was done.
    /// </summary>
    private bool TxGuardHit(SongTransferGuard kind, long now, bool alreadyHalved)
    {
        guardCounts[(int)kind]++;
        if (alreadyHalved)
        {
            foreach (Lane l in lanes)
            {
                if (l.Active)
                    l.Guards[(int)kind]++;
            }
        }
        else
        {
            GlobalGuard(kind, TxGuardHoldUs, now);
        }
        // Send failures are not bottleneck evidence, so they do not stamp the TX guard time that
        // CheckCapacityEvidence reads.
        if (kind != SongTransferGuard.SendFailure)
            lastTxGuardUs = now;
        return true;
    }

    private void EvaluateVoice(long now, long nowMs, int nv, bool active)
    {
        // First folds each peer's reading into its trend slot; a reading is dropped when the table
        // has no slot for its peer.
        for (int i = 0; i < nv; i++)
        {
            ref SongTransferPeerVoice vp = ref voiceScratch[i];
            if (vp.Peer == null)
                continue;
            int slot = VoiceSlot(vp.Peer, nowMs);
            if (slot >= 0)
            {
                voiceSeenMs[slot] = nowMs;
                voiceTrends[slot].Add(vp.SampleMs, vp.RxPackets, vp.Underrun + vp.SeqSkip);
                vp.Peer = null; // consumed; a repeat read right after adds no samples
            }
        }
        // Compares against the previous Sample's active state, so the snapshot is taken once per
        // session, over the 10 s before it and with at least 100 pieces.
        if (active && !wasActive)
        {
            // Session start: snapshot each peer's pre-transfer loss rate so a
            // loss ratio that is already in effect at transfer start is part of
            // the baseline rather than evidence of transfer-induced degradation.
            for (int i = 0; i < MaxVoicePeers; i++)
                voiceBaseline[i] = voicePeers[i] != null
                    ? voiceTrends[i].RateBetween(nowMs - 10_000, nowMs, LossBaselineMinPieces)
                    : double.NaN;
        }
        if (!active)
            return;
        bool multi = false;
        // Each peer is judged once per new trend sample and then rests 2 s of its own sample time
        // after firing; the loop stops once a multi-peer guard has fired.
        for (int i = 0; i < MaxVoicePeers && !multi; i++)
        {
            SongTransferPeer? p = voicePeers[i];
            if (p == null)
                continue;
            long last = voiceTrends[i].NewestMs;
            if (last <= voiceEvalMs[i])
                continue;
            voiceEvalMs[i] = last;
            if (voiceFireSampleMs[i] != 0 && last - voiceFireSampleMs[i] < 2000)
                continue;
            // Loss over the last 2 s of samples is compared with the peer's pre-transfer baseline.
            double recent = voiceTrends[i].RecentRate(2000, LossBaselineMinPieces);
            if (!SongTransferAudioGuard.PeerVoiceWorse(voiceBaseline[i], recent))
                continue;
            // Confirmed peer-side loss deterioration.
            voiceFireMs[i] = nowMs;
            voiceFireSampleMs[i] = last;
            guardCounts[(int)SongTransferGuard.PeerVoice]++;
            // A fresh peer-induced loss epoch invalidates every active lane's
            // learned loss ceiling.
            foreach (Lane l in lanes)
            {
                if (l.Active) l.MarkLossBaselineStale();
            }
            // Two or more peers worsening within 2 s points at this uplink, so all lanes are
            // guarded; a single peer only guards lanes sending to it.
            int fired = 0;
            for (int j = 0; j < MaxVoicePeers; j++)
            {
                if (voicePeers[j] != null && voiceFireMs[j] != 0 && nowMs - voiceFireMs[j] <= 2000)
                    fired++;
            }
            if (fired >= 2)
            {
                GlobalGuard(SongTransferGuard.PeerVoice, 2000000, now);
                lastPeerVoiceUs = now;
                lastPeerVoicePeer = null; // any peer qualifies
                multi = true;
            }
            else
            {
                foreach (Lane l in lanes)
                {
                    if (l.Active && ReferenceEquals(l.Peer, p))
                        ApplyGuard(l, SongTransferGuard.PeerVoice, 2000000, now);
                }
                lastPeerVoiceUs = now;
                lastPeerVoicePeer = p;
            }
        }
    }

    // Slot for the peer, claiming or recycling as needed. -1: table full of
    // live peers; the packet is ignored (safe direction for a congestion signal).
    private int VoiceSlot(SongTransferPeer peer, long nowMs)
    {
        int free = -1;
        for (int i = 0; i < MaxVoicePeers; i++)
        {
            if (ReferenceEquals(voicePeers[i], peer))
                return i;
            if (free < 0 && (voicePeers[i] == null || nowMs - voiceSeenMs[i] > 60_000))
                free = i;
        }
        if (free < 0)
            return -1;
        voicePeers[free] = peer;
        voiceTrends[free].Clear();
        voiceBaseline[free] = double.NaN;
        voiceEvalMs[free] = 0;
        voiceFireMs[free] = 0;
        voiceFireSampleMs[free] = 0;
        return free;
    }

    /// <summary>
    /// The baseline is taken as reception starts, over the previous 10 s, and trouble is reported
    /// only while receiving.
    /// </summary>
    private void EvaluateReception(long nowMs, bool hasRx, in SongTransferReception rx, bool receiving)
    {
        if (hasRx)
            recvTrend.Add(rx.SampleMs, rx.RxPackets, rx.Lost);
        if (receiving && !wasReceiving)
            recvBaseline = recvTrend.RateBetween(nowMs - 10_000, nowMs, LossBaselineMinPieces);
        wasReceiving = receiving;
        receiverTrouble = receiving && SongTransferAudioGuard.PeerVoiceWorse(
            recvBaseline, recvTrend.RecentRate(2000, LossBaselineMinPieces));
    }

    /// <summary>
    /// Appends to the caller's list without clearing it: a row for each active lane, or its
    /// finished snapshot once the lane has ever stopped.
    /// </summary>
    public SongTransferRateStatus GetStatus(List<SongTransferRateLaneStatus> laneRows, long nowUs)
    {
        lock (gate)
        {
            for (int i = 0; i < lanes.Length; i++)
            {
                Lane l = lanes[i];
                if (l.Active)
                    laneRows.Add(Row(l, nowUs, false));
                else if (finished[i].StartUs != 0)
                    laneRows.Add(Row(finished[i], nowUs, true));
            }
            // Same budget formula as Allocate, reported clamped at zero.
            double effective = totalCapWire;
            if (capacityWireBps > 0)
                effective = Math.Min(effective, CapacityShare * capacityWireBps - audioWireBps);
            // Milliseconds since the last capacity event, or -1 when none is recorded or the
            // estimate has aged out.
            long sinceCap = lastCapRecordUs == 0 || capacityWireBps <= 0 ? -1 : (nowUs - lastCapRecordUs) / 1_000;
            return new SongTransferRateStatus(mode, adaptiveAllowed, AdaptiveActiveLocked, fixedBps,
                targetQdUs, perPeerCapWire, totalCapWire, audioWireBps, transferWireBps, uplinkWireBps,
                capacityWireBps, capCount, capacityReason, sinceCap, Math.Max(0, (long)effective),
                (long[])guardCounts.Clone(), Math.Max(0, (holdUntilUs - nowUs) / 1_000),
                receiverTrouble, txGuard.LastWindowMaxGapUs, txGuard.LastWindowMaxSendUs,
                txGuard.LastWindowGaps, txGuard.LastWindowSerial,
                txGuard.LastNormalGapUs, txGuard.LastNormalFromWindows,
                txGuard.Baseline.Count, txGuard.Baseline.NominalUs, txGuard.MissedWindows,
                samples, CountVoicePeers(), TxGuardRow());
        }
    }

    public SongTransferTxGuardStatus TxGuardStatus
    {
        get
        {
            lock (gate)
                return TxGuardRow();
        }
    }

    /// <summary>
    /// Reads txGuard fields, so callers must hold gate.
    /// </summary>
    private SongTransferTxGuardStatus TxGuardRow() => new(
        txGuard.LastGapThresholdUs, txGuard.LastSendThresholdUs,
        txGuard.Baseline.HighGapUs, txGuard.Baseline.HighSendUs,
        txGuard.IdleWindows, txGuard.IdleOverWindows,
        txGuard.ActiveWindows, txGuard.ActiveOverWindows, txGuard.RecentOverWindows,
        txGuard.SevereFires, txGuard.BurstFires, txGuard.SpreadFires, txGuard.RepeatFires,
        txGuard.RearmRemaining, txGuard.Baseline.ProvisionalCount, txGuard.LastNormalProvisional);

    public long GuardCount(SongTransferGuard kind)
    {
        lock (gate)
            return guardCounts[(int)kind];
    }

    public long CapacityWireBps
    {
        get
        {
            lock (gate)
                return capacityWireBps;
        }
    }

    public long AudioWireBps
    {
        get
        {
            lock (gate)
                return audioWireBps;
        }
    }

    /// <summary>
    /// The lane's own rate before allocation, holds and pauses; 0 for an unknown or inactive lane.
    /// </summary>
    public long LaneRateBps(int lane)
    {
        lock (gate)
            return (uint)lane < (uint)lanes.Length && lanes[lane].Active ? (long)lanes[lane].RateBps : 0;
    }

    /// <summary>
    /// Still answers for an inactive lane with its last value; -1 only for an unknown index.
    /// </summary>
    public long LaneQdUs(int lane)
    {
        lock (gate)
            return (uint)lane < (uint)lanes.Length ? lanes[lane].LastQdUs : -1;
    }

    public (long Pauses, long LossCuts, long QdCuts, long Safety) LaneCounts(int lane)
    {
        lock (gate)
        {
            if ((uint)lane >= (uint)lanes.Length)
                return default;
            // An inactive lane that has a finished snapshot reports the snapshot's counters.
            Lane l = lanes[lane].Active || finished[lane].StartUs == 0 ? lanes[lane] : finished[lane];
            long safety = 0;
            foreach (long g in l.Guards)
                safety += g;
            return (l.Pauses, l.LossCuts, l.QdCuts, safety);
        }
    }

    public bool LanePaused(int lane, long nowUs)
    {
        lock (gate)
            return (uint)lane < (uint)lanes.Length && lanes[lane].Active &&
                lanes[lane].PausedUntilUs != 0 && nowUs < lanes[lane].PausedUntilUs;
    }

    private int CountVoicePeers()
    {
        int n = 0;
        foreach (SongTransferPeer? p in voicePeers)
        {
            if (p != null)
                n++;
        }
        return n;
    }

    /// <summary>
    /// applied is what GetRateBps would return now, without resuming an expired pause, and is 0 for
    /// finished rows; appliedRow is the lane or fixed rate, or for finished rows the value recorded
    /// at stop.
    /// </summary>
    private SongTransferRateLaneStatus Row(Lane l, long nowUs, bool finishedRow)
    {
        long applied = 0;
        if (!finishedRow)
        {
            if (!AdaptiveActiveLocked)
                applied = fixedBps;
            else if (nowUs >= holdUntilUs && (l.PausedUntilUs == 0 || nowUs >= l.PausedUntilUs))
                applied = (long)Allocate(l, false);
        }
        bool fixedRow = finishedRow ? l.FixedAtEnd : !AdaptiveActiveLocked;
        long appliedRow = finishedRow ? l.AppliedAtEndBps : fixedRow ? fixedBps : (long)l.RateBps;
        return new SongTransferRateLaneStatus(l.Index, l.Active, finishedRow, l.Peer?.Key ?? "",
            l.Slot, appliedRow, (long)l.RateBps, fixedRow, applied, l.SlowStart, l.SrttUs,
            l.BaseRtt(nowUs), l.LastQdUs, l.QdPercentileUs(0.95), l.QdSamples, l.LossWindow,
            l.LossBaseline, l.LostWindow, l.LossBaselinePiecesUsed, l.LossProbes, l.Probing,
            l.LossBaselineValid ? ((finishedRow ? l.EndUs : nowUs) - l.LossBaselineUs) / 1000 : -1,
            l.LossBaselineStale, l.LossBaselineExpiries, l.StaleAcks,
            l.QdCuts, l.LossCuts, l.Shrinks, l.Pauses,
            !finishedRow && l.PausedUntilUs != 0 ? Math.Max(0, (l.PausedUntilUs - nowUs) / 1_000) : 0,
            l.PauseLevel, (long[])l.Guards.Clone(), l.BaseResets, l.StaleRouteRtts,
            ((finishedRow ? l.EndUs : nowUs) - l.StartUs) / 1_000, !finishedRow && l.ProbeHolding(nowUs));
    }

    /// <summary>
    /// Explicit interface member that forwards to the public OnAck.
    /// </summary>
    void ISongTransferRateControl.OnAck(int lane, in SongTransferAckSample sample) => OnAck(lane, in sample);

    /// <summary>
    /// Per-lane controller state; reached only through the controller under its gate, and Decide
    /// reads it and changes it in place.
    /// </summary>
    private sealed class Lane
    {
        public readonly int Index;
        public bool Active;
        public SongTransferPeer? Peer;
        public SongTransferSlot Slot;
        public int TargetSerial;
        public double RateBps;
        public bool SlowStart;
        /// <summary>
        /// Times in microseconds; 0 means not yet set.
        /// </summary>
        public long StartUs, EndUs, LastSeenUs, LastDecideUs, NoIncreaseUntilUs, LastHalveUs, LastLossCutUs;
        public long QdOverTUs, UplinkAtQdOverT;
        /// <summary>
        /// Rate before the last slow-start step and when that step happened, so a queue just after
        /// it can undo it.
        /// </summary>
        public double SlowStartPrevBps;
        public long LastSlowStepUs;
        /// <summary>
        /// Rate at which queueing or loss last set in, and when; 0 means none is remembered.
        /// </summary>
        public double PlateauBps;
        public long PlateauUs;
        /// <summary>
        /// When the rate first reached the plateau; 0 restarts the plateau step schedule at 1%.
        /// </summary>
        public long AboveSinceUs;
        public double RatePrev1, RatePrev2;
        public bool QdHigh;
        public long AppliedAtEndBps;
        public bool FixedAtEnd;
        public long LastSentTotal;
        public bool PrevOverT;
        public long Eases;
        public bool LossBaselineValid;

        public long PausedUntilUs;
        public long LastGuardUs, LastRxAudioGuardUs, LastFailureGuardUs;
        public int PauseLevel;
        public long SrttUs;
        public long QdCuts, LossCuts, Shrinks, Pauses;
        public long BaseResets, SlowStartExits;
        public long StaleRouteRtts;

        // RTT ring: one push per ACK; window stats are computed over its
        // newest entries on demand.
        private readonly long[] rttT = new long[RttRing];
        private readonly long[] rttV = new long[RttRing];
        private int rttHead;
        public int RttCount;
        // Ring of per-second minima.
        private readonly long[] secT = new long[BaseSeconds];
        private readonly long[] secMin = new long[BaseSeconds];
        private int secHead, secCount;
        private long curSecStart = 0;
        private long curSecMin = long.MaxValue;

        // Cumulative ACK sequence and loss counters for the 500 ms loss window.
        private readonly long[] ackT = new long[AckRing];
        private readonly uint[] ackSeq = new uint[AckRing];
        private readonly uint[] ackLoss = new uint[AckRing];
        private int ackHead, ackCount;
        // Loss probe after a loss cut: measures this transfer's own loss
        // floor below a ceiling rate.
        public bool Probing;
        public uint LossCutSeq;
        public double ProbeCeilingBps;
        // Most recent probe rounds, feeding the loss baseline.
        private readonly uint[] probeSentRing = new uint[LossProbeEntries];
        private readonly uint[] probeLostRing = new uint[LossProbeEntries];
        private readonly long[] probeEndRing = new long[LossProbeEntries];
        private int probeHead, probeCount;
        private uint probeSent, probeLost;
        private long probeLastUs;

        public double LossWindow;
        public double LossBaseline;
        public long LostWindow;
        public long LossBaselinePiecesUsed;
        public long LossProbes;
        public long LossBaselineUs;
        public long LossBaselineExpiries;
        public long StaleAcks;
        public bool LossBaselineStale;
        private bool reprobing;
        private int staleAckRun;
        private bool probeMeasuring;
        private long probeStartUs;
        private long probePieces;

        // Queue-delay distribution accumulated over every decision window, for
        // the summary line and GetStatus.
        private readonly int[] qdHist = new int[521];
        public int QdSamples;

        // RTT jitter estimate: smoothed absolute second difference between
        // consecutive ACK RTT samples.
        public long AckJitterUs;
        private int jitterSamples;
        private long lastDiff;

        /// <summary>
        /// -1 means no queue delay measured yet.
        /// </summary>
        public long PrevQdUs = -1, LastQdUs = -1;

        public readonly long[] Guards = new long[7];

        public Lane(int index)
        {
            Index = index;
        }

        // Remembers the rate at which queueing or loss set in.
        public void NotePlateau(long now) => NotePlateauAt(Math.Min(RateBps, RatePrev2 > 0 ? RatePrev2 : RateBps), now);

        public void NotePlateauAt(double bps, long now)
        {
            PlateauBps = bps;
            PlateauUs = now;
            AboveSinceUs = 0;
        }

        // Below 85% of a remembered plateau, step 200 kb/s; just under it, the
        // proportional step; at or above it, a step doubling each second from
        // 1% up to 5%. A plateau older than 10 s is forgotten.
        public double AddStepNear(long now)
        {
            if (PlateauBps > 0 && now - PlateauUs > PlateauForgetUs)
                PlateauBps = 0;
            if (PlateauBps <= 0 || RateBps < PlateauShare * PlateauBps)
                return AddBps;
            if (RateBps < PlateauBps)
                return SongTransferRateController.AddStep(RateBps);
            if (AboveSinceUs == 0)
                AboveSinceUs = now;
            long k = (now - AboveSinceUs) / PlateauProbeUs;
            double frac = Math.Min(AddFraction, PlateauProbeFraction * (1L << (int)Math.Min(k, 8)));
            return Math.Max((double)PlateauProbeMinBps, RateBps * frac);
        }

        /// <summary>
        /// Returns the lane to its fresh state, clearing rings, counters, loss baseline and
        /// histogram; the Slot default is Current.
        /// </summary>
        public void Reset()
        {
            Active = false;
            Peer = null;
            Slot = SongTransferSlot.Current;
            TargetSerial = 0;
            RateBps = 0;
            SlowStart = false;
            StartUs = EndUs = LastSeenUs = LastDecideUs = NoIncreaseUntilUs = LastHalveUs = LastLossCutUs = 0;
            QdOverTUs = 0;
            UplinkAtQdOverT = 0;
            SlowStartPrevBps = 0;
            LastSlowStepUs = 0;
            PlateauBps = 0;
            PlateauUs = 0;
            AboveSinceUs = 0;
            RatePrev1 = RatePrev2 = 0;
            QdHigh = false;
            LastSentTotal = 0;
            AppliedAtEndBps = 0;
            FixedAtEnd = false;
            PrevOverT = false;
            PrevQdUs = -1;
            Eases = 0;
            PausedUntilUs = LastGuardUs = LastRxAudioGuardUs = LastFailureGuardUs = 0;
            PauseLevel = 0;
            SrttUs = 0;
            LastQdUs = -1;
            QdCuts = LossCuts = Shrinks = Pauses = BaseResets = SlowStartExits = StaleRouteRtts = 0;
            Array.Clear(Guards);
            RttCount = 0;
            rttHead = 0;
            AckJitterUs = 0;
            jitterSamples = 0;
            lastDiff = 0;
            ClearBase();
            ClearLoss();
            Array.Clear(qdHist);
            QdSamples = 0;
        }

        /// <summary>
        /// Snapshot for a stopped lane: copies the fields status rows and LaneCounts read,
        /// including base-RTT minima, loss baseline and the queue-delay histogram, not the RTT, ACK
        /// or probe rings; the snapshot is never paused.
        /// </summary>
        public void CopyFrom(Lane o)
        {
            Active = false;
            Peer = o.Peer;
            Slot = o.Slot;
            TargetSerial = o.TargetSerial;
            RateBps = o.RateBps;
            AppliedAtEndBps = o.AppliedAtEndBps;
            FixedAtEnd = o.FixedAtEnd;
            Probing = o.Probing;
            SlowStart = o.SlowStart;
            StartUs = o.StartUs;
            EndUs = o.EndUs;
            LastSeenUs = o.LastSeenUs;
            PauseLevel = o.PauseLevel;
            PausedUntilUs = 0;
            SrttUs = o.SrttUs;
            LastQdUs = o.LastQdUs;
            QdCuts = o.QdCuts;
            LossCuts = o.LossCuts;
            Shrinks = o.Shrinks;
            Pauses = o.Pauses;
            BaseResets = o.BaseResets;
            SlowStartExits = o.SlowStartExits;
            StaleRouteRtts = o.StaleRouteRtts;
            Array.Copy(o.Guards, Guards, Guards.Length);
            Array.Copy(o.secT, secT, secT.Length);
            Array.Copy(o.secMin, secMin, secMin.Length);
            secHead = o.secHead;
            secCount = o.secCount;
            curSecStart = o.curSecStart;
            curSecMin = o.curSecMin;
            LossWindow = o.LossWindow;
            LossBaseline = o.LossBaseline;
            LossBaselineValid = o.LossBaselineValid;
            LossBaselinePiecesUsed = o.LossBaselinePiecesUsed;
            LossBaselineUs = o.LossBaselineUs;
            LossBaselineExpiries = o.LossBaselineExpiries;
            LossBaselineStale = o.LossBaselineStale;
            StaleAcks = o.StaleAcks;
            LossProbes = o.LossProbes;
            LostWindow = o.LostWindow;
            Array.Copy(o.qdHist, qdHist, qdHist.Length);
            QdSamples = o.QdSamples;
        }

        /// <summary>
        /// Jitter is a 1/8 moving average of the absolute second difference, e.g. RTTs 40,000,
        /// 42,000 and 41,000 µs give differences +2,000 and −1,000, so the first jitter sample is
        /// 3,000 µs.
        /// </summary>
        public void PushRtt(long now, long rtt)
        {
            if (RttCount > 0)
            {
                long prev = rttV[(rttHead - 1 + RttRing) % RttRing];
                long diff = rtt - prev;
                if (jitterSamples > 0)
                {
                    long d = Math.Abs(diff - lastDiff);
                    AckJitterUs = jitterSamples == 1 ? d : AckJitterUs + (d - AckJitterUs) / 8;
                }
                lastDiff = diff;
                if (jitterSamples < int.MaxValue)
                    jitterSamples++;
            }
            rttT[rttHead] = now;
            rttV[rttHead] = rtt;
            rttHead = (rttHead + 1) % RttRing;
            if (RttCount < RttRing)
                RttCount++;
        }

        /// <summary>
        /// With the 5 ms target, ACKs are noisy once 3 jitter samples exist and jitter exceeds
        /// 2,500 µs; plateaus from slow-start exits need 8 samples.
        /// </summary>
        public bool NoisyAcks(long targetUs) => jitterSamples >= 3 && AckJitterUs > targetUs / 2;
        public bool JitterKnown => jitterSamples >= 8;

        /// <summary>
        /// Drops all per-second minima and the open second, so BaseRtt returns -1 until the next
        /// RTT.
        /// </summary>
        public void ClearBase()
        {
            secHead = 0;
            secCount = 0;
            curSecStart = 0;
            curSecMin = long.MaxValue;
        }

        public void NoteBase(long now, long rtt)
        {
            // A second begins at the first RTT after the previous one closes, so an ACK gap makes
            // no empty bucket; the closed minimum is pushed into the 60-entry ring.
            if (curSecStart == 0 || now - curSecStart >= 1_000_000)
            {
                if (curSecMin != long.MaxValue)
                {
                    secT[secHead] = curSecStart;
                    secMin[secHead] = curSecMin;
                    secHead = (secHead + 1) % BaseSeconds;
                    if (secCount < BaseSeconds)
                        secCount++;
                }
                curSecStart = now;
                curSecMin = rtt;
            }
            else if (rtt < curSecMin)
            {
                curSecMin = rtt;
            }
        }

        /// <summary>
        /// Lowest of the open second and closed seconds at most 60 s old, or -1 when none exists.
        /// </summary>
        public long BaseRtt(long now)
        {
            long b = curSecMin;
            for (int k = 0; k < secCount; k++)
            {
                int idx = ((secHead - secCount + k) % BaseSeconds + BaseSeconds) % BaseSeconds;
                if (now - secT[idx] <= SongTransferRateController.CapacityWindowUs && secMin[idx] < b)
                    b = secMin[idx];
            }
            return b == long.MaxValue ? -1 : b;
        }

        // Newest single-ACK queue delay, independent of the raw-qd ring window.
        public long LatestQd(long now)
        {
            long b = BaseRtt(now);
            // The newest RTT minus base, clamped at zero; -1 when no base or no sample exists.
            return b < 0 || RttCount == 0 ? -1 : Math.Max(0, rttV[(rttHead - 1 + RttRing) % RttRing] - b);
        }

        // Minimum RTT over the adaptive raw-sample hold, minus base. Calm
        // paths use the latest samples quickly; measured jitter widens the
        // hold, so a one-burst ACK tail is not itself promoted to queue evidence.
        public long Qd(long now, long targetUs)
        {
            // Walks from the newest RTT back. Calm: takes samples up to 20 ms old, at least one,
            // never older than 100 ms. Noisy: takes at least 16 samples up to 600 ms old and every
            // sample within 100 ms. The ring holds 64 samples at most.
            long b = BaseRtt(now);
            if (b < 0)
                return -1;
            bool noisy = NoisyAcks(targetUs);
            int minSamples = noisy ? QdMinSamples : 1;
            long fresh = noisy ? QdWindowUs : QdCalmWindowUs;
            long maxAge = noisy ? QdWindowMaxUs : QdWindowUs;
            long min = long.MaxValue;
            int n = 0;
            for (int k = RttCount - 1; k >= 0; k--)
            {
                int idx = (rttHead - RttCount + k + RttRing) % RttRing;
                long age = now - rttT[idx];
                if (age > maxAge || (age > fresh && n >= minSamples))
                    break;
                if (rttV[idx] < min)
                    min = rttV[idx];
                n++;
            }
            return min == long.MaxValue ? -1 : Math.Max(0, min - b);
        }

        private void ClearLoss()
        {
            ResetAcks();
            probeHead = 0;
            probeCount = 0;
            probeSent = probeLost = 0;
            probeLastUs = 0;
            Probing = false;
            LossCutSeq = 0;
            ProbeCeilingBps = 0;
            LossBaseline = 0;
            LossBaselineValid = false;
            LossBaselinePiecesUsed = 0;
            LossBaselineUs = 0;
            LossBaselineExpiries = 0;
            LossBaselineStale = false;
            reprobing = false;
            LossProbes = 0;
            StaleAcks = 0;
            probeMeasuring = false;
            probeStartUs = probePieces = 0;
        }

        // Growth stays under the probe ceiling for 1 s when no fresh loss
        // baseline exists, and while re-measuring a stale baseline until
        // enough pieces are counted, never beyond 3 s.
        public bool ProbeHolding(long now)
        {
            if (!Probing)
                return false;
            long elapsed = now - probeStartUs;
            if (!LossBaselineFresh && elapsed < LossProbeHoldUs)
                return true;
            return probeMeasuring && probePieces < LossBaselinePieces &&
                elapsed < LossProbeHoldMaxUs;
        }

        public bool LossBaselineFresh => LossBaselineValid && !LossBaselineStale;

        /// <summary>
        /// Marks the baseline stale once per valid baseline and counts the expiry; an ongoing
        /// reprobe stops keeping the old value for the threshold.
        /// </summary>
        public void MarkLossBaselineStale()
        {
            if (!LossBaselineValid || LossBaselineStale)
                return;
            LossBaselineStale = true;
            reprobing = false;
            LossBaselineExpiries++;
        }

        /// <summary>
        /// A stale baseline drops the loss threshold to the 2% floor unless a reprobe is running,
        /// during which the old value still applies.
        /// </summary>
        public double LossThresholdBaseline =>
            LossBaselineValid && (!LossBaselineStale || reprobing) ? LossBaseline : 0;

        private void ResetAcks()
        {
            ackHead = 0;
            ackCount = 0;
            staleAckRun = 0;
            LossWindow = 0;
            LostWindow = 0;
        }

        /// <summary>
        /// Handles ACK counters: a backward sequence with no extra loss is a reorder and is skipped
        /// until 8 come in a row; any other regression restarts the ring with this ACK; an exact
        /// repeat is not stored.
        /// </summary>
        public void NoteLoss(long now, uint seq, uint loss)
        {
            if (ackCount > 0)
            {
                int last = (ackHead - 1 + AckRing) % AckRing;
                uint prevSeq = ackSeq[last];
                uint prevLoss = ackLoss[last];
                if (seq < prevSeq && loss <= prevLoss)
                {
                    // A backward datagram is an ordinary reorder and is
                    // ignored; after StaleAckRecount in a row, the remote
                    // sequence space is treated as new and recounted from here.
                    StaleAcks++;
                    if (++staleAckRun < StaleAckRecount)
                        return;
                    ResetAcks();
                }
                else if (seq < prevSeq || loss < prevLoss)
                {
                    ResetAcks();
                }
                else
                {
                    if (seq == prevSeq && loss == prevLoss)
                    {
                        staleAckRun = 0;
                        return;
                    }
                    staleAckRun = 0;
                    if (Probing)
                        NoteProbe(now, prevSeq, seq - prevSeq, loss - prevLoss);
                }
            }
            ackT[ackHead] = now;
            ackSeq[ackHead] = seq;
            ackLoss[ackHead] = loss;
            ackHead = (ackHead + 1) % AckRing;
            if (ackCount < AckRing)
                ackCount++;
        }

        /// <summary>
        /// Ends any running probe first, keeping its partial round. Reprobing keeps a stale
        /// baseline in force, and measuring against the 300-piece mark only applies when a stale
        /// valid baseline exists.
        /// </summary>
        public void StartLossProbe(uint cutSeq, double ceilingBps, long now)
        {
            EndLossProbe();
            Probing = true;
            LossCutSeq = cutSeq;
            ProbeCeilingBps = ceilingBps;
            probeLastUs = now;
            reprobing = LossBaselineStale;
            probeMeasuring = LossBaselineValid && LossBaselineStale;
            probeStartUs = now;
            probePieces = 0;
        }

        // Only ACK progress past the cut boundary, sent under the ceiling rate,
        // feeds the round. Exceeding the ceiling, or the queue rising to
        // target/2, ends the probe at once.
        private void NoteProbe(long now, uint fromSeq, uint dSeq, uint dLoss)
        {
            // Progress that starts before the cut boundary belongs to pre-cut sending and is
            // skipped.
            if (fromSeq + 1 < LossCutSeq)
                return;
            if (RateBps > ProbeCeilingBps || QdHigh)
            {
                EndLossProbe();
                return;
            }
            probeSent += dSeq;
            // Losses are capped at the sequence progress, so one delta cannot report more lost
            // pieces than sent; the baseline is recomputed on every counted ACK.
            probeLost += Math.Min(dSeq, dLoss);
            probePieces += dSeq;
            probeLastUs = now;
            if (probeSent >= SongTransferRateController.LossBaselinePieces)
                PushProbeRound();
            UpdateBaseline(now);
        }

        // Ends the probe; a partial round is still kept.
        private void EndLossProbe()
        {
            if (!Probing)
                return;
            Probing = false;
            reprobing = false;
            PushProbeRound();
        }

        /// <summary>
        /// An empty round is not stored; a stored round goes into the 30-entry ring and the running
        /// counts restart.
        /// </summary>
        private void PushProbeRound()
        {
            if (probeSent == 0)
                return;
            probeSentRing[probeHead] = probeSent;
            probeLostRing[probeHead] = probeLost;
            probeEndRing[probeHead] = probeLastUs;
            probeHead = (probeHead + 1) % LossProbeEntries;
            if (probeCount < LossProbeEntries)
                probeCount++;
            probeSent = probeLost = 0;
            LossProbes++;
        }

        /// <summary>
        /// Combines the open round with closed rounds, newest first, until 300 pieces; rounds older
        /// than 15 s, or older than 3 s once 100 pieces are held, are skipped. E.g. open 50 sent
        /// with 1 lost plus a 1 s old round of 300 sent with 3 lost gives 4/350, about 1.14%.
        /// </summary>
        private void UpdateBaseline(long now)
        {
            long sent = probeSent;
            long lost = probeLost;
            for (int k = 0; k < probeCount && sent < SongTransferRateController.LossBaselinePieces; k++)
            {
                int idx = (probeHead - 1 - k + SongTransferRateController.LossProbeEntries) % SongTransferRateController.LossProbeEntries;
                long age = now - probeEndRing[idx];
                if (age > SongTransferRateController.LossBaselineLifetimeUs ||
                    (sent >= SongTransferRateController.LossBaselineMinPieces && age > SongTransferRateController.LossBaselineRecentUs))
                {
                    break;
                }
                sent += probeSentRing[idx];
                lost += probeLostRing[idx];
            }
            if (sent < SongTransferRateController.LossBaselineMinPieces)
                return;
            LossBaseline = (double)lost / sent;
            LossBaselineValid = true;
            LossBaselineStale = false;
            reprobing = false;
            LossBaselinePiecesUsed = sent;
            LossBaselineUs = now;
        }

        // Loss rate over the last 500 ms of ACKs past the last cut: lost
        // pieces per source sequence progress, not per wall time.
        public void UpdateLoss(long now)
        {
            // A baseline set more than 15 s ago goes stale here, before the window is measured.
            if (LossBaselineValid && now - LossBaselineUs > LossBaselineLifetimeUs)
                MarkLossBaselineStale();
            LossWindow = 0;
            LostWindow = 0;
            if (ackCount >= 2)
            {
                int last = (ackHead - 1 + AckRing) % AckRing;
                int start = -1;
                // Walks back until an ACK before the cut boundary or one at least 500 ms older
                // than the newest; start is the oldest ACK kept.
                for (int k = ackCount - 2; k >= 0; k--)
                {
                    int idx = (ackHead - ackCount + k + AckRing) % AckRing;
                    if (ackSeq[idx] + 1 < LossCutSeq)
                        break;
                    start = idx;
                    if (ackT[last] - ackT[idx] >= LossWindowUs)
                        break;
                }
                if (start >= 0)
                {
                    uint dSeq = ackSeq[last] - ackSeq[start];
                    uint dLoss = ackLoss[last] - ackLoss[start];
                    // Needs at least 8 pieces of progress, e.g. 200 pieces with 6 lost gives 3%
                    // and LostWindow 6; less progress leaves both at zero.
                    if (dSeq >= 8)
                    {
                        LossWindow = (double)dLoss / dSeq;
                        LostWindow = dLoss;
                    }
                }
            }
        }

        /// <summary>
        /// The histogram is cumulative over the lane's life; samples are only added, never removed.
        /// </summary>
        public void AddQdSample(long qdUs)
        {
            qdHist[SongTransferQdHistogram.Bin(qdUs)]++;
            QdSamples++;
        }

        public long QdPercentileUs(double p) => SongTransferQdHistogram.Percentile(qdHist, QdSamples, p);
    }
}
