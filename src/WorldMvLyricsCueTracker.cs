namespace PribeZa;

/// <summary>
/// The per-client feedback state for cues: every sender keeps one of these to learn whether
/// its latest cue showed, was replaced by someone else's, came too late or was lost.
/// </summary>
internal sealed class WorldMvLyricsCueTracker
{
    private WorldMvLyricsCueRequest pending;
    private bool hasPending;
    private bool resent;
    private long sentAtMs;
    private WorldMvLyricsCue? before;
    private string myUserId = "";

    /// <summary>The verdict of the most recent sent cue, <see cref="WorldMvLyricsCueFeedback.Waiting"/> while it is pending.</summary>
    public WorldMvLyricsCueFeedback LastFeedback { get; private set; }

    /// <summary>When <see cref="LastFeedback"/> was set, for showing it for a while.</summary>
    public long LastFeedbackAtMs { get; private set; }

    /// <summary>The unconfirmed cue, if any. Null while idle and after a resting verdict.</summary>
    public WorldMvLyricsCueRequest? Pending => hasPending ? pending : null;

    /// <summary>
    /// Begins waiting for a confirmation of <paramref name="request"/>. A new send
    /// supersedes whatever was pending before it.
    /// </summary>
    public void Sent(in WorldMvLyricsCueRequest request, string userId, WorldMvLyricsCue current, long nowMs)
    {
        // A new send simply overwrites the earlier pending cue, so no verdict is ever given for
        // the superseded one.
        pending = request;
        hasPending = true;
        resent = false;
        sentAtMs = nowMs;
        myUserId = userId ?? "";
        // The cue seen at send time is kept so that an unchanged cue from someone else is not
        // mistaken for an override.
        before = current;
        LastFeedback = WorldMvLyricsCueFeedback.Waiting;
        LastFeedbackAtMs = nowMs;
    }

    /// <summary>
    /// The request to send again, if one is owed: a pending cue is re-sent once after
    /// <see cref="WorldMvLyricsCueRules.ResendAfterMs"/>. Null otherwise. Each send is taken
    /// at most once.
    /// </summary>
    public WorldMvLyricsCueRequest? TakeResend(long nowMs)
    {
        // The resent flag limits each send to a single resend; only a new Sent clears it.
        if (!hasPending || resent || nowMs - sentAtMs < WorldMvLyricsCueRules.ResendAfterMs)
        {
            return null;
        }
        resent = true;
        return pending;
    }

    /// <summary>
    /// Feed the latest observation of the lyrics item's cue (null when it cannot be read) and
    /// the current line's ordinal. A pending cue resolves to a resting verdict when it shows
    /// (reflected), when someone else's cue replaces it (overridden), when the current line
    /// has moved past it (late), or on the timeout (not reflected); otherwise it keeps
    /// waiting. While nothing is pending, the last resting verdict is returned, or
    /// <see cref="WorldMvLyricsCueFeedback.None"/>.
    /// </summary>
    public WorldMvLyricsCueFeedback Observe(WorldMvLyricsCue? cue, int currentOrdinal, long nowMs)
    {
        if (!hasPending)
        {
            // Waiting is only a pending state; once nothing is pending it is reported as None.
            return LastFeedback != WorldMvLyricsCueFeedback.Waiting
                ? LastFeedback
                : WorldMvLyricsCueFeedback.None;
        }
        var verdict = Judge(cue, currentOrdinal, nowMs);
        if (verdict != WorldMvLyricsCueFeedback.Waiting)
        {
            // Any resting verdict ends the wait, so later observations return that verdict without
            // judging again.
            hasPending = false;
            before = null;
            LastFeedback = verdict;
            LastFeedbackAtMs = nowMs;
        }
        return verdict;
    }

    private WorldMvLyricsCueFeedback Judge(WorldMvLyricsCue? cue, int currentOrdinal, long nowMs)
    {
        var line = pending.LineOrdinal;
        var onLine = cue is not null && cue.LineOrdinal == line;
        // A cancel is never reflected by matching names; it waits for the line to lose its cue,
        // and can still end as overridden, late or not reflected.
        if (pending.IsCancel)
        {
            // A cancel is reflected once the line no longer holds a cue.
            if (!onLine)
            {
                return WorldMvLyricsCueFeedback.Reflected;
            }
        }
        else if (
            onLine
            && string.Equals(cue!.UserId, myUserId, StringComparison.Ordinal)
            && string.Equals(cue.EffectName, pending.EffectName, StringComparison.Ordinal)
            && WorldMvLyricsCueRules.SameFont(cue.FontFamily, pending.FontFamily)
        )
        {
            return WorldMvLyricsCueFeedback.Reflected;
        }
        // A cue from someone else counts as an override only if it differs from the one seen at
        // send time; the same object still present is not treated as a replacement.
        if (onLine && !ReferenceEquals(cue, before) && !string.Equals(cue!.UserId, myUserId, StringComparison.Ordinal))
        {
            return WorldMvLyricsCueFeedback.Overridden;
        }
        // The current line has moved past the chosen one.
        if (currentOrdinal > line)
        {
            return WorldMvLyricsCueFeedback.Late;
        }
        // The timeout is 1,000 ms from the latest send; the single resend at 400 ms does not
        // restart it.
        if (nowMs - sentAtMs >= WorldMvLyricsCueRules.ReflectTimeoutMs)
        {
            return WorldMvLyricsCueFeedback.NotReflected;
        }
        return WorldMvLyricsCueFeedback.Waiting;
    }
}
