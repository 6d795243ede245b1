namespace PribeZa;


/// <summary>
/// Decides how the wait for the follow tail's release after a stop ends: it is released once
/// the output is seen mixed again, and gives up after 3 s.
/// </summary>
internal static class BgmFollowRelease
{
    /// <param name="rendering">Whether the tail is really being cut for a sender's stream.
    /// While false the wait ends at once.</param>
    public static BgmFollowReleaseOutcome Decide(long nowMs,
        long sinceMs,
        bool requested,
        bool rendering,
        bool monitorVoiceOnly,
        bool broadcastVoiceOnly)
    {
        if (!requested)
            return BgmFollowReleaseOutcome.NotRequested;
        if (!rendering)
            return BgmFollowReleaseOutcome.NotRendering;
        // Either voice-only flag means the tail is still cut somewhere; only both clear counts as
        // mixed.
        if (!monitorVoiceOnly && !broadcastVoiceOnly)
            return BgmFollowReleaseOutcome.Mixed;
        // The timeout is checked after the mixed test, so a mix seen at or past 3 s still reports
        // Mixed rather than Timeout.
        if (nowMs - sinceMs >= 3000)
            return BgmFollowReleaseOutcome.Timeout;
        return BgmFollowReleaseOutcome.Waiting;
    }

    /// <summary>
    /// Unnamed enum values fall back to their ToString text.
    /// </summary>
    public static string Name(BgmFollowReleaseOutcome outcome) => outcome switch
    {
        BgmFollowReleaseOutcome.Waiting => "waiting",
        BgmFollowReleaseOutcome.Mixed => "mixed",
        BgmFollowReleaseOutcome.Timeout => "timeout",
        BgmFollowReleaseOutcome.NotRendering => "not-rendering",
        BgmFollowReleaseOutcome.NotRequested => "not-requested",
        _ => outcome.ToString(),
    };
}
