using System.Diagnostics;

namespace PribeZa;

/// <summary>
/// The avatar clock: Environment.TickCount64 moves in steps of about 16 ms, so the motion takes its
/// time from the fine Stopwatch, kept on the tick count's time base and never running backwards.
/// </summary>
internal static class WorldVrmClock
{
    private static readonly object gate = new();
    private static double offsetMs = double.NaN;
    private static double lastMs;

    /// <summary>Milliseconds on the tick count's base; re-anchored when the two drift over 32 ms apart.</summary>
    public static double NowMs(long tickMs)
    {
        double fine = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        lock (gate)
        {
            if (double.IsNaN(offsetMs) || Math.Abs(fine + offsetMs - tickMs) > 32) offsetMs = tickMs - fine;
            lastMs = Math.Max(lastMs, fine + offsetMs);
            return lastMs;
        }
    }
}
