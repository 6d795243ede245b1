using System.Globalization;

namespace PribeZa;

/// <summary>
/// The rate of one byte counter of the room's own traffic (sent or received): each Add takes the
/// running total and its timestamp and gives the rate since the previous Add in kbps.
/// </summary>
public sealed class NetTrafficRate
{
    private long lastBytes = -1;
    private long lastTimestamp;

    /// <summary>Forgets the last sample, so the next Add starts again without a rate.</summary>
    public void Reset() => lastBytes = -1;

    /// <summary>
    /// The rate in kbps since the last sample, or null for the first sample, when no time has
    /// passed, or when the total went down (the counters started again).
    /// </summary>
    public double? Add(long totalBytes, long timestamp, long frequency)
    {
        long prevBytes = lastBytes;
        long prevTimestamp = lastTimestamp;
        lastBytes = totalBytes;
        lastTimestamp = timestamp;
        if (prevBytes < 0 || totalBytes < prevBytes || timestamp <= prevTimestamp || frequency <= 0) return null;
        double seconds = (timestamp - prevTimestamp) / (double)frequency;
        return (totalBytes - prevBytes) * 8 / 1000.0 / seconds;
    }

    /// <summary>The rate as shown on the send card; "--" while not measured.</summary>
    public static string Format(double? kbps) =>
        kbps is { } k ? UpstreamWarningPolicy.FormatRate(k) : "--";

    /// <summary>The send rate; while the own voice is not sent, that is said instead.</summary>
    public static string SendText(double? kbps, bool sendingVoice) =>
        sendingVoice ? Format(kbps) : "送信オフ";
}
