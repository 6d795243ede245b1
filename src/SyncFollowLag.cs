namespace PribeZa;

/// <summary>Voice-lag follow of the BGM (only the part the session state holds so far).</summary>
public static partial class SyncFollowLag
{
    /// <summary>
    /// Pairing of a peer's voice lag with its BGM follow: valid once paired; PendingSinceMs is
    /// when a new pairing began to wait (-1 none), HeldTicks how many ticks it held, Expired how
    /// many pairings ran out.
    /// </summary>
    internal struct VoiceLagPairing
    {
        public bool Valid;
        public double LagMs;
        public long PendingSinceMs;
        public long HeldTicks;
        public long Expired;
    }
}
