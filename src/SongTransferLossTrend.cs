namespace PribeZa;

/// <summary>
/// A short history of one stream's cumulative packet and loss counters, sampled now and then, from
/// which the loss rate over a span of time is read.
/// </summary>
public sealed class SongTransferLossTrend
{
    private const int Capacity = 64;
    private readonly long[] ms = new long[Capacity];
    private readonly long[] rx = new long[Capacity];
    private readonly long[] lost = new long[Capacity];
    private int head, count;

    /// <summary>Time of the newest sample, or 0 when there is none.</summary>
    public long NewestMs => count == 0 ? 0 : ms[(head - 1 + Capacity) % Capacity];

    public void Clear() { head = 0; count = 0; }

    /// <summary>Adds a sample of cumulative counters; a sample not newer than the last, or with
    /// counters going back (the stream restarted), starts the history over.</summary>
    public void Add(long sampleMs, long rxPackets, long lostPackets)
    {
        if (count > 0)
        {
            int last = (head - 1 + Capacity) % Capacity;
            if (sampleMs <= ms[last]) return;
            if (rxPackets < rx[last] || lostPackets < lost[last]) Clear();
        }
        ms[head] = sampleMs; rx[head] = rxPackets; lost[head] = lostPackets;
        head = (head + 1) % Capacity;
        if (count < Capacity) count++;
    }

    /// <summary>
    /// Lost / (received + lost) between the oldest sample at or after fromMs and the newest at or
    /// before toMs; NaN when fewer than minPackets were counted in between.
    /// </summary>
    public double RateBetween(long fromMs, long toMs, long minPackets)
    {
        int first = -1, last = -1;
        for (int k = 0; k < count; k++)
        {
            int i = (head - count + k + Capacity) % Capacity;
            if (ms[i] < fromMs || ms[i] > toMs) continue;
            if (first < 0) first = i;
            last = i;
        }
        if (first < 0 || first == last) return double.NaN;
        long dLost = lost[last] - lost[first];
        long total = rx[last] - rx[first] + dLost;
        if (total < Math.Max(1, minPackets)) return double.NaN;
        return (double)dLost / total;
    }

    /// <summary>The loss rate over the last windowMs before the newest sample.</summary>
    public double RecentRate(long windowMs, long minPackets) =>
        count == 0 ? double.NaN : RateBetween(NewestMs - windowMs, NewestMs, minPackets);
}

/// <summary>Whether a stream's loss got worse than it was before the transfer began.</summary>
public static class SongTransferAudioGuard
{
    /// <summary>The rise in loss rate that counts as worse (two points), and the factor over the
    /// baseline it must also pass.</summary>
    public const double MinRise = 0.02;
    public const double MinFactor = 2.0;

    /// <summary>
    /// True when the recent rate is known and both two points above and twice the baseline; an
    /// unknown baseline counts as no loss.
    /// </summary>
    public static bool PeerVoiceWorse(double baseline, double recent)
    {
        if (double.IsNaN(recent)) return false;
        double b = double.IsNaN(baseline) ? 0 : baseline;
        return recent - b >= MinRise && recent >= b * MinFactor;
    }

    /// <summary>A guard's name for the diagnostics ("txGap", "peerVoice", ...).</summary>
    public static string Name(SongTransferGuard guard)
        => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(guard.ToString());
}
