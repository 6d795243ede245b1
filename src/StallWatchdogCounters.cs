namespace PribeZa;

/// <summary>
/// Snapshot of the UI-stall watchdog counters.
/// This type is the surface the diagnostics / debug UI reads without coupling to the watchdog internals.
/// AllocBytesPerSec is a symptomatic pointer, not attribution.
/// </summary>
public sealed class StallWatchdogCounters
{
    public bool Running { get; set; }
    public bool DetailedAllocationDiagnosticsEnabled { get; set; }
    public long UptimeSec { get; set; }
    public double ThresholdMs { get; set; }

    /// <summary>
    /// Largest stall length beyond ThresholdMs seen so far, in milliseconds.
    /// </summary>
    public double MaxExcessStallMs { get; set; }
    /// <summary>
    /// Bucketed stall counts; a 3 ms stall counts in Over05ms, Over1ms and Over2ms alike, so
    /// buckets overlap and are not summed.
    /// </summary>
    public long StallCountOver05ms { get; set; }
    public long StallCountOver1ms { get; set; }
    public long StallCountOver2ms { get; set; }
    public long StallCountOver5ms { get; set; }
    public long StallCountOver10ms { get; set; }

    /// <summary>
    /// GcStallCount and NonGcStallCount split stalls by whether a GC coincided.
    /// </summary>
    public long GcStallCount { get; set; }
    public long NonGcStallCount { get; set; }

    public long TotalGcCount { get; set; }
    public double TotalGcPauseMs { get; set; }
    public double MaxGcPauseMs { get; set; }

    public double AllocBytesPerSec { get; set; }
    public double PeakAllocBytesPerSec { get; set; }
    public double TotalAllocatedMB { get; set; }

    public StallWatchdogCounters()
    {
    }
}
