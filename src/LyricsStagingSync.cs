namespace PribeZa;

/// <summary>Whether a received staging map is applied: the rule beside LyricsKaraokeSync, for the staging stream.</summary>
internal static class LyricsStagingSync
{
    public static bool ShouldAccept(bool isReceiver, Guid? activeSessionId, ulong activeLyricsRevision,
        Guid packetSessionId, ulong packetLyricsRevision, long appliedStagingRev, long packetStagingRev)
    {
        // Same session and lyrics revision as the adopted lyrics, and newer than the map applied last.
        return isReceiver
            && activeSessionId.HasValue && activeSessionId.Value == packetSessionId
            && activeLyricsRevision == packetLyricsRevision
            && packetStagingRev > appliedStagingRev;
    }
}
