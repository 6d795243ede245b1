namespace PribeZa;

/// <summary>
/// The follow lag of a peer stream: extra delay put on a peer's voice so it lines up with the
/// BGM that we follow for that peer, on top of the stream's sync delay. Both share the
/// stream's ring, so the lag is capped to the room the ring has beside the delay.
/// </summary>
public static partial class SyncFollowLag
{
    /// <summary>A changed voice lag waits this long for the mic offset to move with it before it is taken alone.</summary>
    public const long PairWaitMs = 2000;

    /// <summary>Voice lag changes below this (ms) are noise and keep the current pair.</summary>
    public const double PairToleranceMs = 2.0;

    /// <summary>
    /// Pairing of a peer's voice lag with its mic offset: both come from the same path, so a new
    /// voice lag is taken together with the mic offset it goes with. PendingSinceMs is when a
    /// new lag began to wait (-1 none), HeldTicks how many reads held the old pair, Expired how
    /// many waits ran out.
    /// </summary>
    internal struct VoiceLagPairing
    {
        public bool Valid;
        public double LagMs;
        public double MicOffsetMs;
        public long PendingSinceMs;
        public long HeldTicks;
        public long Expired;
    }

    internal static void ResetVoiceLagPairing(ref VoiceLagPairing pairing)
    {
        long expired = pairing.Expired;
        pairing = default;
        pairing.PendingSinceMs = -1;
        pairing.Expired = expired;
    }

    /// <summary>
    /// Gives the pair to use now. The first report is taken as it is; a later change of voice lag
    /// is held until the mic offset has moved by about the same amount (the pair changed
    /// together) or until <see cref="PairWaitMs"/> passes.
    /// </summary>
    internal static void PairVoiceLag(ref VoiceLagPairing pairing, double peerMicOffsetMs, double voiceLagMs,
        long nowMs, out double pairedPeerMicOffsetMs, out double pairedVoiceLagMs)
    {
        if (!pairing.Valid)
        {
            pairing = new VoiceLagPairing
            {
                Valid = true, LagMs = voiceLagMs, MicOffsetMs = peerMicOffsetMs, PendingSinceMs = -1,
                Expired = pairing.Expired,
            };
        }
        else if (Math.Abs(voiceLagMs - pairing.LagMs) <= PairToleranceMs)
        {
            // Same lag: the offset follows freely.
            pairing.MicOffsetMs = peerMicOffsetMs;
            pairing.PendingSinceMs = -1;
        }
        else
        {
            if (pairing.PendingSinceMs < 0) pairing.PendingSinceMs = nowMs;
            double lagStep = voiceLagMs - pairing.LagMs;
            double offsetStep = peerMicOffsetMs - pairing.MicOffsetMs;
            bool movedTogether = Math.Abs(offsetStep - lagStep) <= PairToleranceMs * 2;
            bool timedOut = nowMs - pairing.PendingSinceMs >= PairWaitMs;
            if (movedTogether || timedOut)
            {
                if (!movedTogether) pairing.Expired++;
                pairing.LagMs = voiceLagMs;
                pairing.MicOffsetMs = peerMicOffsetMs;
                pairing.PendingSinceMs = -1;
            }
            else
            {
                pairing.HeldTicks++;
            }
        }
        pairedPeerMicOffsetMs = pairing.MicOffsetMs;
        pairedVoiceLagMs = pairing.LagMs;
    }

    /// <summary>A peer is quiet when neither its direct level nor its follow output (NaN: not yet published) is above the threshold.</summary>
    public static bool IsPeerQuiet(float level, float followLevel, float threshold)
        => !(level > threshold) && !(followLevel > threshold);

    /// <summary>What the native engine delays a peer by: its sync delay plus its follow lag.</summary>
    public static int NativeAlignFrames(int delaySamples, int followLagSamples)
        => Math.Max(0, delaySamples) + Math.Max(0, followLagSamples);

    /// <summary>The part of a commanded lag that fits in the ring beside the current delay (never negative).</summary>
    public static int CapToRing(int commandedLag, int ringRoom, int currentDelay)
        => Math.Clamp(commandedLag, 0, Math.Max(0, ringRoom - Math.Max(0, currentDelay)));

    /// <summary>
    /// Room of the monitor output ring for one peer: the same effective jitter as the receive mixer,
    /// in whole device buffers, at most one second.
    /// </summary>
    public static int MonitorRingRoomFrames(int sampleRate, int configuredJitter, int hardwareFrames)
    {
        if (sampleRate <= 0 || configuredJitter <= 0) return 0;
        int room = hardwareFrames > 0
            ? (configuredJitter + hardwareFrames - 1) / hardwareFrames * hardwareFrames
            : configuredJitter;
        return Math.Min(room, sampleRate);
    }

    /// <summary>Reads and writes the delay and follow lag of one kind of stream.</summary>
    public interface IStreamAccess<TStream>
    {
        int GetDelay(TStream stream);
        void SetDelay(TStream stream, int delaySamples, bool allowImmediateStep);
        int GetFollowLag(TStream stream);
        void SetFollowLag(TStream stream, int lagSamples);
    }
}
