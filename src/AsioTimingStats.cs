/*
 * Data types for ASIO callback timing diagnostics. AsioDeadlineMissSlot keeps one deadline miss in
 * integer microseconds and Unix milliseconds. The public event and window classes report the same
 * kinds of figures as millisecond doubles for display or serialization. AsioProcessingPhaseStats
 * pairs a phase's current and maximum figures with 10-second and 60-second windows, and
 * AsioCallbackPhaseBreakdown holds one of these per named phase. AsioGcSnapshot and
 * AsioProcessingPhaseMeter are the internal pieces a phase is measured with.
 */
namespace PribeZa;

/// <summary>
/// Mutable holder for one deadline miss. Times are whole microseconds and Kind is an integer, while
/// the public event class reports milliseconds and a string kind.
/// </summary>
internal sealed class AsioDeadlineMissSlot
{
    public long Sequence;
    public long UnixMs;
    public long ProcessingUs;
    public long DeadlineUs;
    public int Kind;
}

/// <summary>
/// Public report of one deadline miss in milliseconds. Kind defaults to an empty string, not null.
/// </summary>
public sealed class AsioDeadlineMissEventDiagnostics
{
    public long UnixMs { get; set; }
    public double ProcessingMs { get; set; }
    public double DeadlineMs { get; set; }
    public double OverrunMs { get; set; }
    public string Kind { get; set; } = "";
}
/// <summary>
/// Report of one callback interval measured against the deadline, with the same millisecond fields
/// as the deadline-miss event.
/// </summary>
public sealed class AsioCallbackIntervalEventDiagnostics
{
    public long UnixMs { get; set; }
    public double IntervalMs { get; set; }
    public double DeadlineMs { get; set; }
    public double OverrunMs { get; set; }
    public string Kind { get; set; } = "";
}

/// <summary>
/// Totals for one recent time window. Averages and maxima are nullable so they can stay unset,
/// while counts start at 0.
/// </summary>
public sealed class AsioCallbackWindowStats
{
    public int WindowSec { get; set; }
    public long CallbackCount { get; set; }
    public long BurstContinuationCount { get; set; }
    public long[] IntervalRatioBins { get; set; }
    public double? ProcessingAvgMs { get; set; }
    public double? ProcessingMaxMs { get; set; }
    public long ProcessingDeadlineMissCount { get; set; }
    public double? ProcessingDeadlineMissMaxMs { get; set; }
    public long ProcessingOver1MsCount { get; set; }
    public long ProcessingOver2MsCount { get; set; }
    public long ProcessingOver5MsCount { get; set; }
    public long AllocationTotalBytes { get; set; }
    public double? AllocationAvgBytes { get; set; }
    public long? AllocationMaxBytes { get; set; }
    public long AllocatingCallbackCount { get; set; }
    public long GcGen0Count { get; set; }
    public long GcGen1Count { get; set; }
    public long GcGen2Count { get; set; }
    public long IntervalCount { get; set; }
    public double? IntervalAvgMs { get; set; }
    public double? IntervalMaxMs { get; set; }
    public long IntervalOverBufferPeriodCount { get; set; }
    public double? IntervalOverBufferPeriodMaxMs { get; set; }
    public long IntervalOver2xBufferPeriodCount { get; set; }
    public long IntervalOver1MsCount { get; set; }
    public long IntervalOver2MsCount { get; set; }
    public long IntervalOver5MsCount { get; set; }
}

/// <summary>
/// One stats object per named phase of the callback. Every property is created with the object, so
/// none starts as null.
/// </summary>
public sealed class AsioCallbackPhaseBreakdown
{
    public AsioProcessingPhaseStats MicPacket { get; set; } = new();
    public AsioProcessingPhaseStats MicPacketCreate { get; set; } = new();
    public AsioProcessingPhaseStats MicSendEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats VoiceChanger { get; set; } = new();
    public AsioProcessingPhaseStats BgmFeed { get; set; } = new();
    public AsioProcessingPhaseStats BgmReadLock { get; set; } = new();
    public AsioProcessingPhaseStats BgmSilenceFill { get; set; } = new();
    public AsioProcessingPhaseStats BgmVocalCancel { get; set; } = new();
    public AsioProcessingPhaseStats BgmPeak { get; set; } = new();
    public AsioProcessingPhaseStats BgmFloatToPcm16 { get; set; } = new();
    public AsioProcessingPhaseStats BgmPacketCreate { get; set; } = new();
    public AsioProcessingPhaseStats BgmPlaybackEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats BgmSendEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats BgmWasapiEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats WasapiEnqueue { get; set; } = new();
    public AsioProcessingPhaseStats SendMixerRead { get; set; } = new();
    public AsioProcessingPhaseStats SendMixerMix { get; set; } = new();
    public AsioProcessingPhaseStats SendMixerPacketCreate { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackBgmFeed { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackMixerRead { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackMasterVolume { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackConvert { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackRecorderWrite { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackSyncTest { get; set; } = new();
    public AsioProcessingPhaseStats PlaybackPeak { get; set; } = new();
    public AsioProcessingPhaseStats CaptureDispatch { get; set; } = new();
    public AsioProcessingPhaseStats CaptureSerialize { get; set; } = new();
    public AsioProcessingPhaseStats CaptureHeaderCopy { get; set; } = new();
    public AsioProcessingPhaseStats CaptureEnqueueSend { get; set; } = new();
    public AsioProcessingPhaseStats StatsUpdate { get; set; } = new();
}

/// <summary>
/// Running figures for a single phase, plus separate summaries for the last 10 and 60 seconds.
/// </summary>
public sealed class AsioProcessingPhaseStats
{
    public double? CurrentMs { get; set; }
    public double? MaxMs { get; set; }
    public long CurrentAllocatedBytes { get; set; }
    public long MaxAllocatedBytes { get; set; }
    public long DeadlineMissCount { get; set; }
    public long GcGen0Count { get; set; }
    public long GcGen1Count { get; set; }
    public long GcGen2Count { get; set; }
    public AsioCallbackWindowStats Recent10Sec { get; set; } = new();
    public AsioCallbackWindowStats Recent60Sec { get; set; } = new();
}
/// <summary>
/// Immutable pair of allocated bytes and per-generation collection counts. The counts are int, the
/// type GC.CollectionCount returns, so two snapshots can be compared field by field.
/// </summary>
internal readonly struct AsioGcSnapshot
{
    public AsioGcSnapshot(long allocatedBytes, int gen0Count, int gen1Count, int gen2Count)
    {
        AllocatedBytes = allocatedBytes;
        Gen0Count = gen0Count;
        Gen1Count = gen1Count;
        Gen2Count = gen2Count;
    }

    public long AllocatedBytes { get; }
    public int Gen0Count { get; }
    public int Gen1Count { get; }
    public int Gen2Count { get; }
}

/// <summary>
/// Mutable, live state behind one phase's stats. ResetLock is a public object, so callers can hold
/// it while they clear or read these fields together.
/// </summary>
internal sealed class AsioProcessingPhaseMeter
{
    public readonly object ResetLock = new();
    public readonly AsioCallbackStatsBucket[] Buckets = CreateBuckets();
    public double? CurrentMs;
    public double? MaxMs;
    public long CurrentAllocatedBytes;
    public long MaxAllocatedBytes;
    public long DeadlineMissCount;
    public long GcGen0Count;
    public long GcGen1Count;
    public long GcGen2Count;

    /// <summary>
    /// Builds 120 buckets up front, each constructed with false, so the meter does no bucket
    /// allocation while it is measuring.
    /// </summary>
    private static AsioCallbackStatsBucket[] CreateBuckets()
    {
        var buckets = new AsioCallbackStatsBucket[120];
        for (int i = 0; i < buckets.Length; i++)
        {
            buckets[i] = new AsioCallbackStatsBucket(false);
        }
        return buckets;
    }
}
