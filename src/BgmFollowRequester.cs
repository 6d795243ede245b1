namespace PribeZa;

using System;

/// <summary>
/// Rider-side state of the follow request. Pure state: the caller supplies time, ids and
/// replies, and sends whatever <see cref="TryNext"/> hands out.
/// </summary>
internal sealed class BgmFollowRequester
{
    private const byte ResultAccept = 1;
    private const byte ResultDecline = 2;
    private const byte KindStart = 1;
    private const byte KindContinue = 2;

    /// <summary>
    /// Supplies ids for new sends; the ordering checks assume each id is newer than the last under
    /// IsNewer.
    /// </summary>
    private readonly Func<uint> nextRequestId;
    private long phaseStartedAt;
    private uint phaseRequestId;
    private bool phaseHasFirstId;
    private uint phaseFirstId;
    private bool phaseSentOnce;
    private long nextDueAt;
    private bool continuePending;
    private bool unablePending;
    private byte unableReason;
    private bool hasRefresh;
    private long lastRefreshSentAt;
    private bool hasSent;
    private uint lastRequestId;
    private byte lastKind;
    private long lastSentAt;
    private BgmFollowReplyMessage? lastReply;
    private long lastReplyAt;
    private bool hasFrame;
    private bool lastFrameVoiceOnly;
    private long lastFrameAt;
    private byte[]? readyBuilds;
    private byte[]? readySent;
    private bool readySentAny;
    private long readySentAt;
    /// <summary>
    /// Ring of recent distinct ready lists; head is the oldest entry and count is at most 8.
    /// </summary>
    private readonly ReadySend[] readyLog = new ReadySend[ReadyLogCapacity];
    private const int ReadyLogCapacity = 8;
    private int readyLogHead;
    private int readyLogCount;
    /// <summary>
    /// Set once a list falls out of the full ring; after that it only expires by time, never
    /// clears.
    /// </summary>
    private bool readyLogLost;
    private long readyLogLostAt;
    private bool readyAcked;
    private uint readyAckedId;
    private byte[]? readyAckedList;
    private long readyAckedAt;
    public string Outcome { get; private set; } = "";

    public BgmFollowRequester(Func<uint> nextRequestId)
    {
        this.nextRequestId = nextRequestId;
    }

    public BgmFollowRequesterPhase Phase { get; private set; }
    public bool AutoContinue { get; set; }
    public byte[]? SoundId { get; private set; }
    public uint Rev { get; private set; }

    public void Start(long now, byte[]? soundId, uint rev)
    {
        SoundId = soundId;
        Rev = rev;
        EnterPhase(BgmFollowRequesterPhase.Starting, now);
        // Due now, so the next TryNext sends the first Start at once.
        nextDueAt = now;
        Outcome = "starting";
    }

    public void Continue(long now, byte[]? soundId, uint rev)
    {
        SoundId = soundId;
        Rev = rev;
        // A repeated Continue keeps the phase clock and first id, so replies to earlier Continues
        // still match.
        if (Phase != BgmFollowRequesterPhase.Continuing)
            EnterPhase(BgmFollowRequesterPhase.Continuing, now);
        continuePending = true;
        Outcome = "continuing";
    }

    public void Stop(long now)
    {
        EnterPhase(BgmFollowRequesterPhase.Stopping, now);
        nextDueAt = now;
        Outcome = "stopping";
    }

    public void Unable(long now, byte reason, byte[]? soundId, uint rev)
    {
        SoundId = soundId;
        Rev = rev;
        // Entering Idle resets phase state, then the pending flag makes the next TryNext send
        // Unable.
        EnterPhase(BgmFollowRequesterPhase.Idle, now);
        unablePending = true;
        unableReason = reason;
        Outcome = "unable: " + BgmFollowRequestProtocol.ReasonName(reason);
    }

    public void Cancel(long now)
    {
        EnterPhase(BgmFollowRequesterPhase.Idle, now);
        // Drops an Unable not yet sent, so Cancel sends nothing.
        unablePending = false;
        Outcome = "cancelled";
    }

    /// <param name="gate">Whether there is a tail to build.</param>
    /// <param name="builds">The cut's action builds, in action-file order.</param>
    public bool SetReadyBuilds(bool gate, ReadOnlySpan<byte> builds, long now)
    {
        // An unchanged list leaves the ready state as is, so ReadyChanges counts only real
        // changes.
        if (BgmFollowReadyBuilds.SameContent(readyBuilds, gate, builds))
            return false;
        // Three cases: no gate is null (ungated), a gate with no builds is the shared empty Closed
        // list (everything blocked), otherwise a copy of the builds.
        readyBuilds = !gate ? null
            : builds.Length == 0 ? BgmFollowReadyBuilds.Closed
            : builds.ToArray();
        ReadyChanges++;
        return true;
    }

    /// <summary>
    /// Whether any ready-list sent within the last 3 s could still be gating a frame of
    /// (segStart, rev). Lists older than an acknowledged request do not count.
    /// </summary>
    public bool MayBeGateMix(uint segStart, byte rev, uint offset, long now)
        => AnyHeldListBlocks(segStart, rev, offset, now, 3000);

    /// <summary>
    /// Same question over a 4.5 s window, without regard to acknowledgements.
    /// </summary>
    public bool MayHaveBeenGateMix(uint segStart, byte rev, uint offset, long now)
        => AnyHeldListBlocks(segStart, rev, offset, now, 4500, useAck: false);

    /// <summary>
    /// True if any recent list, or a recently lost one, would refuse the frame; null lists never
    /// block.
    /// </summary>
    private bool AnyHeldListBlocks(uint segStart, byte rev, uint offset, long now, int windowMs, bool useAck = true)
    {
        // Lists dropped from the full log may still be gating while they are recent.
        if (readyLogLost && now - readyLogLostAt < windowMs)
            return true;
        for (int i = 0; i < readyLogCount; i++)
        {
            // Walks oldest to newest through the ring.
            ref var send = ref readyLog[(readyLogHead + i) % ReadyLogCapacity];
            if (now - send.LastSentAt >= windowMs)
                continue;
            // A list older than an acknowledged request no longer gates.
            if (useAck && readyAcked && BgmFollowRequestProtocol.IsNewer(readyAckedId, send.LastId))
                continue;
            if (!BgmFollowReadyBuilds.GateAllows(send.List, segStart, rev, offset))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Logged lists sent within the last 3 s that are not older than an acknowledged request.
    /// </summary>
    private int HeldCandidates(long now)
    {
        var count = 0;
        for (int i = 0; i < readyLogCount; i++)
        {
            ref var send = ref readyLog[(readyLogHead + i) % ReadyLogCapacity];
            if (now - send.LastSentAt >= 3000)
                continue;
            if (readyAcked && BgmFollowRequestProtocol.IsNewer(readyAckedId, send.LastId))
                continue;
            count++;
        }
        return count;
    }

    /// <summary>Whether the current ready list differs from what the sender was last told.</summary>
    private bool ReadyDirty => !readySentAny || !BgmFollowReadyBuilds.SameContent(readyBuilds, readySent);

    private void EnterPhase(BgmFollowRequesterPhase phase, long now)
    {
        Phase = phase;
        phaseStartedAt = now;
        phaseHasFirstId = false;
        phaseSentOnce = false;
        // Clearing continuePending here means an entered Continuing phase needs Continue to set it
        // again.
        continuePending = false;
    }

    /// <param name="notGated">Whether the output carries no transmitted state. While false a
    /// mixed frame does not end the Stopping phase.</param>
    public void ObserveFrame(bool voiceOnly, long now, bool notGated = true)
    {
        hasFrame = true;
        lastFrameVoiceOnly = voiceOnly;
        lastFrameAt = now;
        // Waiting for phaseSentOnce keeps frames observed before the request went out from
        // counting as its effect.
        if (Phase == BgmFollowRequesterPhase.Starting && voiceOnly && phaseSentOnce)
        {
            Phase = BgmFollowRequesterPhase.Continuing;
            Outcome = "voice-only";
        }
        else if (Phase == BgmFollowRequesterPhase.Stopping && !voiceOnly && notGated && phaseSentOnce)
        {
            Phase = BgmFollowRequesterPhase.Idle;
            Outcome = "mixed";
        }
    }

    /// <summary>
    /// Whether a reply was taken for this rider. The ids owed a reply are the inclusive range
    /// [first, last] of the current phase.
    /// </summary>
    public bool OnReply(BgmFollowReplyMessage reply, long now)
    {
        // An accept for one of our Start/Continue ids acknowledges the ready list it carried.
        if (hasSent && reply.Result == ResultAccept
            && reply.RequestKind is KindStart or KindContinue)
        {
            // The ack is noted before the range check, so an accept for an id from an earlier
            // phase still acknowledges its list.
            NoteReadyAck(reply.RequestId, now);
        }
        // A reply outside the current phase's id range belongs to nothing owed.
        if (!hasSent || !phaseHasFirstId || BgmFollowRequestProtocol.IsNewer(phaseFirstId, reply.RequestId)
            || BgmFollowRequestProtocol.IsNewer(reply.RequestId, lastRequestId))
        {
            RepliesIgnored++;
            return false;
        }
        RepliesMatched++;
        lastReply = reply;
        lastReplyAt = now;
        var decline = reply.Result == ResultDecline;
        switch (Phase)
        {
            case BgmFollowRequesterPhase.Starting:
                if (decline)
                {
                    Phase = BgmFollowRequesterPhase.Idle;
                    Outcome = "declined: " + BgmFollowRequestProtocol.ReasonName(reply.Reason);
                }
                else
                {
                    Phase = BgmFollowRequesterPhase.Continuing;
                    Outcome = "accepted";
                }
                break;
            case BgmFollowRequesterPhase.Continuing:
                if (decline)
                {
                    Phase = BgmFollowRequesterPhase.Idle;
                    Outcome = "declined: " + BgmFollowRequestProtocol.ReasonName(reply.Reason);
                }
                break;
            case BgmFollowRequesterPhase.Stopping:
                // A decline to Stop leaves Stopping, so resends go on until mixed, accept or
                // timeout.
                if (!decline)
                {
                    Phase = BgmFollowRequesterPhase.Idle;
                    Outcome = "stopped";
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Next message, or false when nothing is due. Starting and Stopping send once immediately
    /// and every 300 ms afterwards. Starting gives up 2 s after the phase began; Stopping times
    /// out 3 s after the last refresh before it, or after the phase began.
    /// </summary>
    public bool TryNext(long now, out BgmFollowRequestMessage message)
    {
        message = null!;
        // A pending Unable goes out ahead of any phase message.
        if (unablePending)
        {
            unablePending = false;
            message = Emit(now, nextRequestId(), BgmFollowRequestKind.Unable, unableReason);
            // Unable is sent from Idle and owes a verdict like any phase-opening send.
            if (Phase == BgmFollowRequesterPhase.Idle)
            {
                phaseFirstId = message.RequestId;
                phaseHasFirstId = true;
            }
            return true;
        }
        switch (Phase)
        {
            case BgmFollowRequesterPhase.Starting:
                // Give-up is tested before the due check, so no Start is sent at or after 2 s once
                // one went out.
                if (phaseSentOnce && now - phaseStartedAt >= 2000)
                {
                    Phase = BgmFollowRequesterPhase.Idle;
                    GaveUp++;
                    Outcome = "gave-up";
                    return false;
                }
                // Subtraction rather than comparison stays correct if the clock value wraps.
                if (now - nextDueAt < 0)
                    return false;
                message = EmitPhaseRequest(now, BgmFollowRequestKind.Start, 300);
                hasRefresh = true;
                lastRefreshSentAt = now;
                return true;
            case BgmFollowRequesterPhase.Continuing:
                // A changed ready list goes out within 20 ms; otherwise the refresh repeats every 500 ms.
                var periodic = AutoContinue && (!hasRefresh || now - lastRefreshSentAt >= 500);
                // A dirty list waits at least 20 ms after the last refresh, which limits bursts of
                // changes.
                var stateDriven = AutoContinue && ReadyDirty
                    && (!hasRefresh || now - lastRefreshSentAt >= 20);
                if (!continuePending && !periodic && !stateDriven)
                    return false;
                // Counts sends caused only by a changed list.
                if (stateDriven && !continuePending && !periodic)
                    ImmediateSends++;
                continuePending = false;
                // Each Continue takes a fresh id, widening the id range replies may match.
                message = Emit(now, nextRequestId(), BgmFollowRequestKind.Continue);
                NoteReadySent(message, now);
                if (!phaseHasFirstId)
                {
                    phaseFirstId = message.RequestId;
                    phaseHasFirstId = true;
                }
                hasRefresh = true;
                lastRefreshSentAt = now;
                return true;
            case BgmFollowRequesterPhase.Stopping:
                // Starting also sets hasRefresh, so a stop right after a start times out 3 s after
                // the last Start rather than after the stop began.
                var lastSendAt = hasRefresh ? lastRefreshSentAt : phaseStartedAt;
                if (phaseSentOnce && now - lastSendAt >= 3000)
                {
                    Phase = BgmFollowRequesterPhase.Idle;
                    Outcome = "stop-timeout";
                    return false;
                }
                if (now - nextDueAt < 0)
                    return false;
                // Stop never touches the refresh time, so its timeout runs from the last
                // Start/Continue.
                message = EmitPhaseRequest(now, BgmFollowRequestKind.Stop, 300);
                return true;
            default:
                return false;
        }
    }

    private BgmFollowRequestMessage EmitPhaseRequest(long now, BgmFollowRequestKind kind, int resendMs)
    {
        var wasFirst = !phaseSentOnce;
        if (phaseSentOnce)
        {
            Resends++;
        }
        else
        {
            // Resends reuse the phase's first id; only Continue takes a new id per send.
            phaseRequestId = nextRequestId();
        }
        var message = Emit(now, phaseRequestId, kind);
        // The first Start remembers its list as sent; resends only refresh the log.
        if (kind == BgmFollowRequestKind.Start)
        {
            if (wasFirst)
            {
                NoteReadySent(message, now);
            }
            else
            {
                // A resend renews the log entry's send time without changing what counts as sent.
                LogReadySend(message.RequestId, message.ReadyBuilds!, now);
            }
        }
        // Keeps the first id of a phase opened by Unable or Continue earlier.
        if (!phaseHasFirstId)
        {
            phaseFirstId = phaseRequestId;
            phaseHasFirstId = true;
        }
        phaseSentOnce = true;
        nextDueAt = now + resendMs;
        return message;
    }

    private void NoteReadySent(BgmFollowRequestMessage m, long now)
    {
        readySent = m.ReadyBuilds;
        readySentAny = true;
        readySentAt = now;
        LogReadySend(m.RequestId, m.ReadyBuilds!, now);
    }

    private BgmFollowRequestMessage Emit(long now, uint id, BgmFollowRequestKind kind, byte reason = 0)
    {
        hasSent = true;
        lastRequestId = id;
        lastKind = (byte)kind;
        lastSentAt = now;
        Sent++;
        // Only Start and Continue carry the ready list.
        var ready = kind is BgmFollowRequestKind.Start or BgmFollowRequestKind.Continue;
        return new BgmFollowRequestMessage
        {
            RequestId = id,
            Kind = (byte)kind,
            SoundId = SoundId,
            Rev = Rev,
            Reason = reason,
            ReadyBuilds = ready ? readyBuilds : null,
        };
    }

    public BgmFollowRequesterInfo Describe(long now)
    {
        var readyPending = Phase == BgmFollowRequesterPhase.Continuing && ReadyDirty;
        return new BgmFollowRequesterInfo
        {
            Phase = Phase,
            AutoContinue = AutoContinue,
            Outcome = Outcome,
            SoundId = SoundId,
            Rev = Rev,
            HasSent = hasSent,
            LastRequestId = lastRequestId,
            LastKind = lastKind,
            LastSentAgoMs = hasSent ? now - lastSentAt : -1,
            PhaseAgeMs = now - phaseStartedAt,
            Sent = Sent,
            Resends = Resends,
            RepliesMatched = RepliesMatched,
            RepliesIgnored = RepliesIgnored,
            GaveUp = GaveUp,
            LastReply = lastReply,
            LastReplyAgoMs = lastReply != null ? now - lastReplyAt : -1,
            HasFrame = hasFrame,
            LastFrameVoiceOnly = lastFrameVoiceOnly,
            LastFrameAgoMs = hasFrame ? now - lastFrameAt : -1,
            ReadyBuilds = readyBuilds,
            ReadySent = readySent,
            ReadyPending = readyPending,
            ReadySentAgoMs = readySentAny ? now - readySentAt : -1,
            ReadyChanges = ReadyChanges,
            ImmediateSends = ImmediateSends,
            ReadyAcked = readyAckedList,
            HasReadyAck = readyAcked,
            ReadyAckedAgoMs = readyAcked ? now - readyAckedAt : -1,
            ReadyHeldCandidates = HeldCandidates(now),
            ReadyLogLost = readyLogLost && now - readyLogLostAt < 4500,
            ReadyAcks = ReadyAcks,
        };
    }

    public long Sent { get; private set; }
    public long Resends { get; private set; }
    public long RepliesMatched { get; private set; }
    public long RepliesIgnored { get; private set; }
    public long GaveUp { get; private set; }
    public long ReadyAcks { get; private set; }
    public long ReadyChanges { get; private set; }
    public long ImmediateSends { get; private set; }

    /// <summary>What the sender could be gating us with; kept across coalesced sends, null when
    /// none was built yet.</summary>
    public byte[]? ReadyBuilds => readyBuilds;
    /// <summary>What the sender was actually told, Start/Continue sends only.</summary>
    public byte[]? SentReadyBuilds => readySent;
    /// <summary>The ready list of the newest acknowledged request.</summary>
    public byte[]? AckedReadyBuilds => readyAckedList;
    public bool HasReadyAck => readyAcked;
    public bool SentReadyGate => readySent != null;
    public uint LastRequestId => lastRequestId;
    public BgmFollowReplyMessage? LastReply => lastReply;

    /// <summary>
    /// Records a sent ready list in the ring log; a repeat of the newest list only extends its
    /// id range and send time. When the ring is full the oldest entry is dropped and remembered
    /// as lost.
    /// </summary>
    private void LogReadySend(uint id, byte[] list, long now)
    {
        if (readyLogCount > 0)
        {
            // Newest entry; a repeated list only extends its id range instead of taking a slot.
            ref var tail = ref readyLog[(readyLogHead + readyLogCount - 1) % ReadyLogCapacity];
            if (BgmFollowReadyBuilds.SameContent(tail.List, list))
            {
                if (BgmFollowRequestProtocol.IsNewer(id, tail.LastId))
                    tail.LastId = id;
                tail.LastSentAt = now;
                return;
            }
        }
        if (readyLogCount == ReadyLogCapacity)
        {
            ref var oldest = ref readyLog[readyLogHead];
            // Keep the newest send time among the dropped entries.
            if (!readyLogLost || oldest.LastSentAt > readyLogLostAt)
                readyLogLostAt = oldest.LastSentAt;
            readyLogLost = true;
            // Clears the slot so its array is no longer held.
            oldest = default;
            readyLogHead = (readyLogHead + 1) % ReadyLogCapacity;
            readyLogCount--;
        }
        readyLog[(readyLogHead + readyLogCount) % ReadyLogCapacity] = new ReadySend
        {
            List = list,
            FirstId = id,
            LastId = id,
            LastSentAt = now,
        };
        readyLogCount++;
    }

    /// <summary>
    /// An accepting reply acknowledges the logged list whose id range holds its request id.
    /// The newest acknowledgement wins.
    /// </summary>
    private void NoteReadyAck(uint id, long now)
    {
        // Older or equal acks are ignored, so the acknowledged id only moves forward.
        if (readyAcked && !BgmFollowRequestProtocol.IsNewer(id, readyAckedId))
            return;
        // Searches newest first; an id outside every logged range records no ack.
        for (int i = readyLogCount - 1; i >= 0; i--)
        {
            ref var send = ref readyLog[(readyLogHead + i) % ReadyLogCapacity];
            if (BgmFollowRequestProtocol.IsNewer(send.FirstId, id) || BgmFollowRequestProtocol.IsNewer(id, send.LastId))
                continue;
            readyAcked = true;
            readyAckedId = id;
            readyAckedList = send.List;
            // Example: entry ids 5..9, accept for id 7 acks that list; an accept for id 12 finds
            // no entry and leaves the ack as is.
            readyAckedAt = now;
            ReadyAcks++;
            return;
        }
    }

    private struct ReadySend
    {
        public byte[]? List;
        public uint FirstId;
        public uint LastId;
        public long LastSentAt;
    }
}
