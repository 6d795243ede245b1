namespace PribeZa;

/// <summary>
/// State-surface hysteresis: keep the "following" cue for a short hold after the engine
/// stops folding the relayed stream, so a one-poll dip never flashes the state.
/// A genuine "stopped following" stays on screen, then clears on its own.
/// </summary>
internal struct BgmFollowCardNotice
{
    /// <summary>How long the cue outlives the first poll the engine stops folding the stream.</summary>
    public const int HideHoldMs = 1500;

    /// <summary>No cue: the state a new row starts in.</summary>
    public static BgmFollowCardNotice None => default;

    private long falseSince;

    /// <summary>Diagnostics: whether the state cue is on screen at all.</summary>
    public bool Shown { get; private set; }

    /// <summary>
    /// The "following" state: the stage is following, add-back is configured, the monitor
    /// state is in the playing range, the monitor is voice-only, and the local path is none
    /// or a managed broadcast.
    /// </summary>
    public static bool IsPlayingLocal(BgmFollowStage stage, in BgmFollowObservation o)
    {
        // `AddBackConfigured` is required: with the setting off the observation gives no verdict.
        bool ready = stage is BgmFollowStage.Following
            && o.AddBackConfigured
            && o.MonitorState is >= 1 and <= 2;
        // `is A or B` binds only to LocalPath, so this reads as ready && voice-only && (path is
        // None or ManagedBroadcast).
        return ready && o.MonitorVoiceOnly && o.LocalPath is BgmFollowLocalPath.Native
            or BgmFollowLocalPath.ManagedBroadcast;
    }

    /// <summary>Returns whether the cue should be drawn this poll.</summary>
    public bool Update(bool playing, long now)
    {
        if (playing)
        {
            Shown = true;
            falseSince = 0;
            return true;
        }

        if (!Shown) return false;
        // now may legitimately be 0, so it is bumped to 1. This keeps the "not yet started"
        // sentinel distinguishable from a real start time.
        if (falseSince == 0) falseSince = now == 0 ? 1 : now; // 0 is the "unset" sentinel
        // For example, with a start at t=10000 the cue still shows at 11499 and clears at 11500.
        // Another false poll after that returns false straight from the !Shown check.
        if (now - falseSince >= HideHoldMs)
        {
            Shown = false;
            falseSince = 0;
        }
        return Shown;
    }

    public readonly long FalseForMs(long now)
    {
        // Reports 0 while the cue is hidden or when no false poll has been seen since the last
        // true.
        if (!Shown || falseSince == 0) return 0;
        return now - falseSince;
    }
}
