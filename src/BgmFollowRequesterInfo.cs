/*
 * A plain snapshot filled by BgmFollowRequester.Describe; each field is copied or computed once
 * and does not track later changes.
 */
namespace PribeZa;

/// <summary>Snapshot of a <see cref="BgmFollowRequester"/> for diagnostics.</summary>
internal sealed class BgmFollowRequesterInfo
{
    public BgmFollowRequesterPhase Phase;
    public bool AutoContinue;
    public byte[]? SoundId;
    public uint Rev;
    public bool HasSent;
    public uint LastRequestId;
    public byte LastKind;
    public long PhaseAgeMs;
    public long Sent;
    public long Resends;
    public long RepliesMatched;
    public long RepliesIgnored;
    public long GaveUp;
    public BgmFollowReplyMessage? LastReply;
    public bool HasFrame;
    public bool LastFrameVoiceOnly;
    public byte[]? ReadyBuilds;
    public byte[]? ReadySent;
    /// <summary>
    /// Set only in the Continuing phase, when the current ready list differs from the last one
    /// sent.
    /// </summary>
    public bool ReadyPending;
    public long ReadyChanges;
    public long ImmediateSends;
    public byte[]? ReadyAcked;
    public bool HasReadyAck;
    /// <summary>
    /// Logged lists sent within the last 3 s and not older than an acknowledged request.
    /// </summary>
    public int ReadyHeldCandidates;
    /// <summary>
    /// True only while a list dropped from the full ring log was sent under 4.5 s ago.
    /// </summary>
    public bool ReadyLogLost;
    public long ReadyAcks;
    public string Outcome = "";
    /// <summary>
    /// For this and the other AgoMs fields, -1 means the event has not happened yet.
    /// </summary>
    public long LastSentAgoMs = -1;
    public long LastReplyAgoMs = -1;
    public long LastFrameAgoMs = -1;
    public long ReadySentAgoMs = -1;
    public long ReadyAckedAgoMs = -1;
}
