
namespace PribeZa;
sealed class BgmFollowTapClaim
{
    public long Attempt;
    public long Since;
    public BgmFollowMatchStats LastMatch;
    /// <summary>
    /// Attempt number the stored match came from, so a result from an older attempt can be told
    /// apart from the current one.
    /// </summary>
    public long LastMatchAttempt;
    public long UsedFrames;
    public long DiscardedFrames;

    /// The tap arm remembers the analysed pair.
    public int PeerIndex = -1;
}

/// Complete tap claim handed to the worker -- the arm reference and the
/// pair index adopted together.
sealed class BgmFollowTapRequest<TCore> where TCore : class
{
    /// <summary>
    /// Generic over the core type so the worker receives the arm reference without this record
    /// depending on the arm's concrete class.
    /// </summary>
    public readonly TCore Core;
    public readonly int PeerIndex;
    public readonly int SampleRate;
    public readonly long Attempt;

    /// <summary>
    /// Pair index, sample rate and attempt number are fixed at construction, so the worker reads
    /// one consistent claim even if the arm moves on meanwhile.
    /// </summary>
    public BgmFollowTapRequest(TCore core, int peerIndex, int sampleRate, long attempt)
    {
        Core = core;
        PeerIndex = peerIndex;
        SampleRate = sampleRate;
        Attempt = attempt;
    }
}

/// One tap attempt's result, tagged with its attempt number so the profile
/// UI binds it to the attempt's captured peer.
sealed class BgmFollowTapResult
{
    /// <summary>
    /// Compared against the claim's attempt so a late result from an earlier attempt is not bound
    /// to the current peer.
    /// </summary>
    public readonly long Attempt;
    public readonly BgmFollowMatchStats Stats;
    public readonly long UsedFrames;
    public readonly long DiscardedFrames;

    public BgmFollowTapResult(long attempt, in BgmFollowMatchStats stats, long usedFrames,
        long discardedFrames)
    {
        Attempt = attempt;
        Stats = stats;
        UsedFrames = usedFrames;
        DiscardedFrames = discardedFrames;
    }
}

/// Fixed BGM output with strict remote follow control.
internal sealed partial class BgmFollowService
{
    internal enum DebugFollowAction
    {
        Start,
        Continue,
        Stop,
        Unable,
        Cancel,
        SetAutoContinue
    }

    internal enum DebugRenderAction
    {
        Enable,
        Arm,
        Disable
    }

    internal readonly record struct VoiceLagStatus(
        bool Published,
        int LagMs,
        byte Basis,
        SyncPremisePolicy.Reason Premise,
        int Changes);

    internal readonly record struct OutputSlotInfo(
        int Slot,
        string Owner,
        int RetiringIndex,
        long RetiringAgeMs);

    internal readonly partial record struct SeparateInfo;

    internal readonly record struct AutoApplyNowInfo(
        string State,
        string Reason,
        long FiredAgoMs,
        long Fires,
        long SettledForMs,
        long SyncReadsSince,
        long SyncReads,
        long? Segment);
}
