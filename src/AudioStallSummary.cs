namespace PribeZa;

/// <summary>
/// Audio stalls over one telemetry window (AudioStallWindow): all stalls, those caused by a peer's
/// packets, and those of the local device, as total, longest, count and the stall still running at
/// the end of the window. Times are in seconds.
/// </summary>
internal readonly struct AudioStallSummary
{
    public double DurationSec { get; init; }
    public int Peers { get; init; }
    public double AllSec { get; init; }
    public double AllMaxSec { get; init; }
    public int AllCount { get; init; }
    public double AllEndSec { get; init; }
    public double PeerSec { get; init; }
    public double PeerMaxSec { get; init; }
    public int PeerCount { get; init; }
    public double DevSec { get; init; }
    public double DevMaxSec { get; init; }
    public int DevCount { get; init; }
    public double DevEndSec { get; init; }

    /// <summary>秒をミリ秒の整数に丸める。有限でなければ欠測</summary>
    public static double Ms(double sec) => double.IsFinite(sec) ? Math.Round(sec * 1000) : double.NaN;
}

/// <summary>
/// Automatic buffer correction over one telemetry window (BufferAutoWindow): how much of the
/// played time was concealed (PLC) or held, what stayed unrepaired, and the waits it chose.
/// Shares are fractions of the played time, times in milliseconds unless named Sec.
/// </summary>
internal readonly struct BufferAutoSummary
{
    public double DurationSec { get; init; }
    public int Peers { get; init; }
    public double PlayedSec { get; init; }
    public double PlcShare { get; init; }
    public double PlcShareWorst { get; init; }
    public double HoldShare { get; init; }
    public double HoldShareWorst { get; init; }
    public double UnrepairedMs { get; init; }
    public int UnrepairedPeers { get; init; }
    public double UnderrunPerSecWorst { get; init; }
    public double WaitMinMs { get; init; }
    public double WaitMedianMs { get; init; }
    public double WaitMaxMs { get; init; }
    public double PacketMs { get; init; }
    public int CeilingPeers { get; init; }

    /// <summary>割合を百万分率の整数に丸める。有限でなければ欠測</summary>
    public static double Ppm(double share) => double.IsFinite(share) ? Math.Round(share * 1_000_000) : double.NaN;

    /// <summary>ミリ秒をマイクロ秒の整数に丸める。有限でなければ欠測</summary>
    public static double Us(double ms) => double.IsFinite(ms) ? Math.Round(ms * 1000) : double.NaN;
}
