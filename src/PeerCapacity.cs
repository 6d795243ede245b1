namespace PribeZa;

/// <summary>
/// How many members a room can carry with audio: every member sends its own stream to every
/// other member, so the upstream grows with the peer count.
/// </summary>
public static class PeerCapacity
{
    /// <summary>Members whose audio still connects in one room (the lead text says 16).</summary>
    public const int MaxAudioMembers = 16;

    /// <summary>IPv4 + UDP headers and the audio packet header, bytes per datagram.</summary>
    private const int PacketOverheadBytes = 28 + 40;

    public enum UpstreamLevel { Ok, Warn, OverCapacity }

    public static int EffectiveMaxMembers(int planMax)
        => planMax <= 0 ? planMax : Math.Min(planMax, MaxAudioMembers);

    /// <summary>
    /// Upstream estimate in kbps for PCM16 blocks of <paramref name="frames"/> samples sent to every
    /// peer; FEC carries the previous block again in each datagram.
    /// </summary>
    public static double EstimateUpstreamKbps(int remotePeers, int sampleRate, int channels, int frames, bool fec)
    {
        if (remotePeers <= 0 || sampleRate <= 0 || frames <= 0) return 0;
        double payload = (double)frames * Math.Max(1, channels) * 2 * (fec ? 2 : 1);
        double packetsPerSec = (double)sampleRate / frames;
        return remotePeers * packetsPerSec * (payload + PacketOverheadBytes) * 8 / 1000;
    }

    public static UpstreamLevel Classify(double kbps, int remotePeers)
    {
        if (remotePeers + 1 > MaxAudioMembers) return UpstreamLevel.OverCapacity;
        return remotePeers > 0 && kbps > UpstreamWarningPolicy.ShowKbps ? UpstreamLevel.Warn : UpstreamLevel.Ok;
    }
}
