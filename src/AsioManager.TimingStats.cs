/*
 * Keeps ASIO timing diagnostics and runs two helper features on the same manager: a headless mix
 * pump and an ASIO driver control panel. Events are published into fixed rings of slots, numbered
 * from 1 by a running total, and copied out newest-first. Per-second statistics live in a bucket
 * array indexed by second modulo its length, and a bucket is claimed under a lock when a new
 * second reaches it. Window queries add up every bucket whose second lies in the requested range.
 * The control panel runs on its own STA thread, which keeps the driver handle until its windows
 * close or a release is requested through a shared event and thread field guarded by
 * controlPanelLock.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace PribeZa;

public partial class AsioManager
{
    // =====================================================================
    // ASIO deadline observation over a lock-free ring
    // =====================================================================
    // Readers (the stats path) trust a slot only when its sequence matches the
    // one they expect both before and after copying its fields.
    private static List<(long UnixMs, int Kind, long ProcessingUs, long DeadlineUs)> SnapshotAsioTimingEvents(
        AsioDeadlineMissSlot[] slots, int capacity, ref long totalCount, int maxCount)
    {
        // Sequences are 1-based and grow with the total, so the newest event is `total` and it
        // sits at index (total - 1) % capacity.
        var result = new List<(long UnixMs, int Kind, long ProcessingUs, long DeadlineUs)>();
        long total = Interlocked.Read(ref totalCount);
        // Only the last `capacity` sequences can still be in the ring, and `maxCount` narrows that
        // further. Example: capacity 64, total 100 gives first 37; maxCount 10 raises it to 91, so
        // ten events are read. With total 0 the loop never runs and the list comes back empty.
        long firstSequence = Math.Max(1, total - capacity + 1);
        if (maxCount > 0)
            firstSequence = Math.Max(firstSequence, total - maxCount + 1);

        // Walking down from the newest sequence makes the result newest-first.
        for (long seq = total; seq >= firstSequence; seq--)
        {
            // Example: capacity 64 and seq 100 give index 35; seq 36 mapped there too and has been
            // overwritten.
            AsioDeadlineMissSlot slot = slots[(int)((seq - 1) % capacity)];
            // A mismatch means the slot holds a newer event, was zeroed by a reset, or has not
            // been published yet, so it is skipped rather than returned as this sequence.
            if (Volatile.Read(ref slot.Sequence) != seq)
                continue;

            long unixMs = slot.UnixMs;
            long processingUs = slot.ProcessingUs;
            long deadlineUs = slot.DeadlineUs;
            int kind = slot.Kind;
            // Without this second check, a writer that reused the slot during the four plain reads
            // could produce a tuple mixing two events.
            if (Volatile.Read(ref slot.Sequence) != seq)
                continue;

            result.Add((unixMs, kind, processingUs, deadlineUs));
        }

        return result;
    }

    /// <summary>
    /// The totals are zeroed before the slot sequences. A slot that still held sequence 1 from
    /// before the reset would otherwise match the first new event's sequence and be reported with
    /// stale fields. Both rings, the deadline-miss one and the interval-over one, are cleared the
    /// same way.
    /// </summary>
    private void ResetAsioDeadlineMissEvents()
    {
        Interlocked.Exchange(ref asioDeadlineMissTotalCount, 0);
        foreach (AsioDeadlineMissSlot slot in asioDeadlineMissSlots)
            Volatile.Write(ref slot.Sequence, 0);

        Interlocked.Exchange(ref asioIntervalOverTotalCount, 0);
        foreach (AsioDeadlineMissSlot slot in asioIntervalOverSlots)
            Volatile.Write(ref slot.Sequence, 0);
    }

    /// <summary>
    /// The array starts with null references, so a slot object is created at every index the ring
    /// can map a sequence to.
    /// </summary>
    private static AsioDeadlineMissSlot[] CreateAsioEventSlots(int capacity)
    {
        var slots = new AsioDeadlineMissSlot[capacity];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = new AsioDeadlineMissSlot();
        return slots;
    }

    /// <summary>
    /// One bucket exists per second the ring can remember. GetAsioWindowStats clamps windows to
    /// this same count, so no window is longer than the buckets can cover.
    /// </summary>
    private static AsioCallbackStatsBucket[] CreateAsioCallbackStatsBuckets()
    {
        var buckets = new AsioCallbackStatsBucket[AsioCallbackStatsBucketCount];
        for (int i = 0; i < buckets.Length; i++)
            buckets[i] = new AsioCallbackStatsBucket(true);
        return buckets;
    }

    /// <summary>
    /// Reset(long.MinValue) labels each bucket with a second that no window range can contain, so
    /// aggregation skips it until GetAsioStatsBucket claims it again. The same lock serialises this
    /// with the claim path, so a reset cannot interleave with a bucket being relabelled.
    /// </summary>
    private static void ResetAsioStatsBuckets(AsioCallbackStatsBucket[] buckets,
        object resetLock)
    {
        lock (resetLock)
        {
            foreach (AsioCallbackStatsBucket bucket in buckets)
                bucket.Reset(long.MinValue);
        }
    }

    /// <summary>
    /// The nullable millisecond fields are plain assignments, while the 64-bit counters go through
    /// Interlocked so readers using Interlocked.Read never see a torn value. The per-second buckets
    /// are cleared last, under the meter's own reset lock.
    /// </summary>
    private static void ResetAsioPhaseStats(AsioProcessingPhaseMeter meter)
    {
        meter.CurrentMs = null;
        meter.MaxMs = null;
        Interlocked.Exchange(ref meter.CurrentAllocatedBytes, 0);
        Interlocked.Exchange(ref meter.MaxAllocatedBytes, 0);
        Interlocked.Exchange(ref meter.DeadlineMissCount, 0);
        Interlocked.Exchange(ref meter.GcGen0Count, 0);
        Interlocked.Exchange(ref meter.GcGen1Count, 0);
        Interlocked.Exchange(ref meter.GcGen2Count, 0);
        ResetAsioStatsBuckets(meter.Buckets, meter.ResetLock);
    }

    /// <summary>
    /// Returns the bucket for `second` and recycles it when it still holds an older second.
    /// Example: with 60 buckets, second 12345 maps to index 45, which previously held 12285.
    /// </summary>
    private static AsioCallbackStatsBucket GetAsioStatsBucket(AsioCallbackStatsBucket[] buckets,
        object resetLock, long second)
    {
            int index = (int)(Math.Abs(second) % buckets.Length);
        AsioCallbackStatsBucket bucket = buckets[index];
        // Fast path: once a bucket is labelled with this second, every later caller in the same
        // second returns without locking.
        if (Volatile.Read(ref bucket.Second) == second)
            return bucket;

            // Double-checked under the lock, so only the first thread that reaches a new second
            // resets the bucket. A second thread that waited on the lock sees the new label and
            // leaves the counts alone.
            lock (resetLock)
            {
                if (Volatile.Read(ref bucket.Second) != second)
                    bucket.Reset(second);
            }
        return bucket;
    }

    /// <summary>
    /// Lock-free maximum. It retries CompareExchange until `value` is stored or the location
    /// already holds something at least as large. Example: location 5, value 8; if another thread
    /// stores 9 first, CompareExchange returns 9, current becomes 9, and the loop ends without
    /// writing 8.
    /// </summary>
    private static void InterlockedMax(ref long location, long value)
    {
            long current = Volatile.Read(ref location);
            while (value > current)
            {
                long original = Interlocked.CompareExchange(ref location, value, current);
                if (original == current)
                    break;
                current = original;
            }
    }

    /// <summary>
    /// Callback-level window stats. The input and playback variants below read their own bucket
    /// arrays through the same aggregation.
    /// </summary>
    public AsioCallbackWindowStats GetAsioCallbackWindowStats(int windowSec)
    {
        return GetAsioWindowStats(asioCallbackStatsBuckets, windowSec);
    }

    public AsioCallbackWindowStats GetAsioInputProcessingWindowStats(int windowSec)
    {
        return GetAsioWindowStats(asioInputStatsBuckets, windowSec);
    }

    public AsioCallbackWindowStats GetAsioPlaybackProcessingWindowStats(int windowSec)
    {
        return GetAsioWindowStats(asioPlaybackStatsBuckets, windowSec);
    }

    /// <summary>
    /// Each phase meter is read on its own, so numbers from different phases can come from slightly
    /// different moments.
    /// </summary>
    public AsioCallbackPhaseBreakdown GetAsioCallbackPhaseBreakdown()
    {
        return new AsioCallbackPhaseBreakdown
        {
            MicPacket = BuildAsioPhaseStats(asioMicPacketStats),
            MicPacketCreate = BuildAsioPhaseStats(asioMicPacketCreateStats),
            MicSendEnqueue = BuildAsioPhaseStats(asioMicSendEnqueueStats),
            VoiceChanger = BuildAsioPhaseStats(asioVoiceChangerStats),
            BgmFeed = BuildAsioPhaseStats(asioBgmFeedStats),
            BgmReadLock = BuildAsioPhaseStats(asioBgmReadLockStats),
            BgmSilenceFill = BuildAsioPhaseStats(asioBgmSilenceFillStats),
            BgmVocalCancel = BuildAsioPhaseStats(asioBgmVocalCancelStats),
            BgmPeak = BuildAsioPhaseStats(asioBgmPeakStats),
            BgmFloatToPcm16 = BuildAsioPhaseStats(asioBgmFloatToPcm16Stats),
            BgmPacketCreate = BuildAsioPhaseStats(asioBgmPacketCreateStats),
            BgmPlaybackEnqueue = BuildAsioPhaseStats(asioBgmPlaybackEnqueueStats),
            BgmSendEnqueue = BuildAsioPhaseStats(asioBgmSendEnqueueStats),
            BgmWasapiEnqueue = BuildAsioPhaseStats(asioBgmWasapiEnqueueStats),
            PlaybackEnqueue = BuildAsioPhaseStats(asioPlaybackEnqueueStats),
            WasapiEnqueue = BuildAsioPhaseStats(asioWasapiEnqueueStats),
            SendMixerRead = BuildAsioPhaseStats(asioSendMixerReadStats),
            SendMixerMix = BuildAsioPhaseStats(asioSendMixerMixStats),
            SendMixerPacketCreate = BuildAsioPhaseStats(asioSendMixerPacketCreateStats),
            PlaybackBgmFeed = BuildAsioPhaseStats(asioPlaybackBgmFeedStats),
            PlaybackMixerRead = BuildAsioPhaseStats(asioPlaybackMixerReadStats),
            PlaybackMasterVolume = BuildAsioPhaseStats(asioPlaybackMasterVolumeStats),
            PlaybackConvert = BuildAsioPhaseStats(asioPlaybackConvertStats),
            PlaybackRecorderWrite = BuildAsioPhaseStats(asioPlaybackRecorderWriteStats),
            PlaybackSyncTest = BuildAsioPhaseStats(asioPlaybackSyncTestStats),
            PlaybackPeak = BuildAsioPhaseStats(asioPlaybackPeakStats),
            CaptureDispatch = BuildAsioPhaseStats(asioCaptureDispatchStats),
            CaptureSerialize = BuildAsioPhaseStats(asioCaptureSerializeStats),
            CaptureHeaderCopy = BuildAsioPhaseStats(asioCaptureHeaderCopyStats),
            CaptureEnqueueSend = BuildAsioPhaseStats(asioCaptureEnqueueSendStats),
            StatsUpdate = BuildAsioPhaseStats(asioStatsUpdateStats)
        };
    }

    /// <summary>
    /// The Record*Processing methods below each pass a start/end tick pair and the block length to
    /// RecordAsioPhaseProcessing, and they differ only in the meter they target.
    /// </summary>
    internal void RecordBgmReadLockProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmReadLockStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordBgmSilenceFillProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmSilenceFillStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordBgmVocalCancelProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmVocalCancelStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordBgmPeakProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmPeakStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordBgmFloatToPcm16Processing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmFloatToPcm16Stats, startTicks, endTicks, samplesPerChannel);
    }

    /// <summary>
    /// Overloads that take an AsioGcSnapshot also pass the allocation and GC starting point, which
    /// the caller captured with CaptureGcSnapshot before the phase began.
    /// </summary>
    internal void RecordBgmPacketCreateProcessing(long startTicks, long endTicks,
        int samplesPerChannel, AsioGcSnapshot gcStart)
    {
        RecordAsioPhaseProcessing(asioBgmPacketCreateStats, startTicks, endTicks,
            samplesPerChannel, gcStart);
    }

    internal void RecordBgmPlaybackEnqueueProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmPlaybackEnqueueStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordBgmSendEnqueueProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmSendEnqueueStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordBgmWasapiEnqueueProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioBgmWasapiEnqueueStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordPlaybackBgmFeedProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackBgmFeedStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordPlaybackMixerReadProcessing(long startTicks, long endTicks,
        int samplesPerChannel, AsioGcSnapshot gcStart)
    {
        RecordAsioPhaseProcessing(asioPlaybackMixerReadStats, startTicks, endTicks,
            samplesPerChannel, gcStart);
    }

    internal void RecordPlaybackMasterVolumeProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackMasterVolumeStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordPlaybackConvertProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackConvertStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordPlaybackRecorderWriteProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackRecorderWriteStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordPlaybackSyncTestProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackSyncTestStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordPlaybackPeakProcessing(long startTicks, long endTicks, int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioPlaybackPeakStats, startTicks, endTicks, samplesPerChannel);
    }

    internal void RecordCaptureSerializeProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioCaptureSerializeStats, startTicks, endTicks,
            samplesPerChannel);
    }

    /// <summary>
    /// Samples the current thread's allocated bytes and GC collection counts
    /// so a phase can later be diffed against this starting point.
    /// </summary>
    internal AsioGcSnapshot CaptureGcSnapshot()
    {
        // With allocation diagnostics off, no GC APIs are called and a default snapshot is
        // returned.
        if (!AllocationDiagnostics.IsEnabled)
            return default;

        return new AsioGcSnapshot(
            GC.GetAllocatedBytesForCurrentThread(),
            GC.CollectionCount(0),
            GC.CollectionCount(1),
            GC.CollectionCount(2));
    }

    /// <summary>
    /// The same meter as the shorter overload, with a GC starting point added, so a call site can
    /// time either way.
    /// </summary>
    internal void RecordCaptureSerializeProcessing(long startTicks, long endTicks,
        int samplesPerChannel, AsioGcSnapshot gcStart)
    {
        RecordAsioPhaseProcessing(asioCaptureSerializeStats, startTicks, endTicks,
            samplesPerChannel, gcStart);
    }

    internal void RecordCaptureHeaderCopyProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioCaptureHeaderCopyStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordCaptureHeaderCopyProcessing(long startTicks, long endTicks,
        int samplesPerChannel, AsioGcSnapshot gcStart)
    {
        RecordAsioPhaseProcessing(asioCaptureHeaderCopyStats, startTicks, endTicks,
            samplesPerChannel, gcStart);
    }

    internal void RecordCaptureEnqueueSendProcessing(long startTicks, long endTicks,
        int samplesPerChannel)
    {
        RecordAsioPhaseProcessing(asioCaptureEnqueueSendStats, startTicks, endTicks,
            samplesPerChannel);
    }

    internal void RecordCaptureEnqueueSendProcessing(long startTicks, long endTicks,
        int samplesPerChannel, AsioGcSnapshot gcStart)
    {
        RecordAsioPhaseProcessing(asioCaptureEnqueueSendStats, startTicks, endTicks,
            samplesPerChannel, gcStart);
    }

    /// <summary>
    /// CurrentMs and MaxMs are copied plainly, and the counters through Interlocked.Read. The 10-
    /// and 60-second windows are clamped to the bucket count by GetAsioWindowStats.
    /// </summary>
    private static AsioProcessingPhaseStats BuildAsioPhaseStats(AsioProcessingPhaseMeter meter)
    {
        return new AsioProcessingPhaseStats
        {
            CurrentMs = meter.CurrentMs,
            MaxMs = meter.MaxMs,
            CurrentAllocatedBytes = Interlocked.Read(ref meter.CurrentAllocatedBytes),
            MaxAllocatedBytes = Interlocked.Read(ref meter.MaxAllocatedBytes),
            DeadlineMissCount = Interlocked.Read(ref meter.DeadlineMissCount),
            GcGen0Count = Interlocked.Read(ref meter.GcGen0Count),
            GcGen1Count = Interlocked.Read(ref meter.GcGen1Count),
            GcGen2Count = Interlocked.Read(ref meter.GcGen2Count),
            Recent10Sec = GetAsioWindowStats(meter.Buckets, 10),
            Recent60Sec = GetAsioWindowStats(meter.Buckets, 60)
        };
    }

    /// <summary>
    /// Adds up all buckets labelled with a second inside the window. Buckets are read field by
    /// field while writers may still update them, so the totals are close but not one atomic
    /// snapshot.
    /// </summary>
    private static AsioCallbackWindowStats GetAsioWindowStats(AsioCallbackStatsBucket[] buckets, int windowSec)
    {
        // A window longer than the bucket count would reach seconds already recycled, so it is
        // clamped. A zero or negative request becomes 1.
        windowSec = Math.Clamp(windowSec, 1, AsioCallbackStatsBucketCount);
        // Whole seconds of the Stopwatch clock. Bucket seconds must be on this same scale for the
        // range test below to match.
        long currentSec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        // Inclusive range. Example: currentSec 1000 and window 10 give 991..1000, which is ten
        // buckets.
        long firstSec = currentSec - windowSec + 1;

        long count = 0, totalUs = 0, maxUs = 0;
        long missCount = 0, missMaxUs = 0;
        long over1Ms = 0, over2Ms = 0, over5Ms = 0;
        long allocatedBytes = 0, maxAllocatedBytes = 0, allocatingCallbacks = 0;
        long gcGen0 = 0, gcGen1 = 0, gcGen2 = 0;
        long intervalCount = 0, intervalTotalUs = 0, intervalMaxUs = 0;
        long intervalOverBufferPeriodCount = 0, intervalOverBufferPeriodMaxUs = 0;
        long intervalOver2xBufferPeriodCount = 0;
        long intervalOver1Ms = 0, intervalOver2Ms = 0, intervalOver5Ms = 0;
        long burstContinuationCount = 0;
        long[]? intervalRatioBins = null;

        foreach (AsioCallbackStatsBucket bucket in buckets)
        {
            long bucketSec = Volatile.Read(ref bucket.Second);
            // Skips buckets left from older seconds, reset buckets labelled long.MinValue, and any
            // bucket already labelled with a later second.
            if (bucketSec < firstSec || bucketSec > currentSec)
                continue;

            count += Volatile.Read(ref bucket.CallbackCount);
            burstContinuationCount += Volatile.Read(ref bucket.BurstContinuationCount);
            // The ratio bins are optional per bucket. The sum array is created from the first
            // bucket that has them and takes that bucket's length, so all buckets with bins are
            // expected to share one length.
            long[]? bucketRatioBins = bucket.IntervalRatioBins;
            if (bucketRatioBins != null)
            {
                intervalRatioBins ??= new long[bucketRatioBins.Length];
                for (int bin = 0; bin < bucketRatioBins.Length; bin++)
                    intervalRatioBins[bin] += Volatile.Read(ref bucketRatioBins[bin]);
            }
            totalUs += Volatile.Read(ref bucket.ProcessingTotalUs);
            maxUs = Math.Max(maxUs, Volatile.Read(ref bucket.ProcessingMaxUs));
            missCount += Volatile.Read(ref bucket.ProcessingDeadlineMissCount);
            missMaxUs = Math.Max(missMaxUs, Volatile.Read(ref bucket.ProcessingDeadlineMissMaxUs));
            over1Ms += Volatile.Read(ref bucket.ProcessingOver1MsCount);
            over2Ms += Volatile.Read(ref bucket.ProcessingOver2MsCount);
            over5Ms += Volatile.Read(ref bucket.ProcessingOver5MsCount);
            allocatedBytes += Volatile.Read(ref bucket.AllocationTotalBytes);
            maxAllocatedBytes = Math.Max(maxAllocatedBytes, Volatile.Read(ref bucket.AllocationMaxBytes));
            allocatingCallbacks += Volatile.Read(ref bucket.AllocatingCallbackCount);
            gcGen0 += Volatile.Read(ref bucket.GcGen0Count);
            gcGen1 += Volatile.Read(ref bucket.GcGen1Count);
            gcGen2 += Volatile.Read(ref bucket.GcGen2Count);
            intervalCount += Volatile.Read(ref bucket.IntervalCount);
            intervalTotalUs += Volatile.Read(ref bucket.IntervalTotalUs);
            intervalMaxUs = Math.Max(intervalMaxUs, Volatile.Read(ref bucket.IntervalMaxUs));
            intervalOverBufferPeriodCount += Volatile.Read(ref bucket.IntervalOverBufferPeriodCount);
            intervalOverBufferPeriodMaxUs = Math.Max(intervalOverBufferPeriodMaxUs,
                Volatile.Read(ref bucket.IntervalOverBufferPeriodMaxUs));
            intervalOver2xBufferPeriodCount += Volatile.Read(ref bucket.IntervalOver2xBufferPeriodCount);
            intervalOver1Ms += Volatile.Read(ref bucket.IntervalOver1MsCount);
            intervalOver2Ms += Volatile.Read(ref bucket.IntervalOver2MsCount);
            intervalOver5Ms += Volatile.Read(ref bucket.IntervalOver5MsCount);
        }

        // Bins without any interval behind them would only be zeros, so they are reported as
        // absent.
        if (intervalCount == 0)
            intervalRatioBins = null;

        // Averages are null when there are no samples, and maxima are null when no positive value
        // was seen. Example: totalUs 4500 over 3 callbacks gives ProcessingAvgMs 1.5.
        return new AsioCallbackWindowStats
        {
            WindowSec = windowSec,
            CallbackCount = count,
            ProcessingAvgMs = count <= 0 ? null : totalUs / 1000.0 / count,
            ProcessingMaxMs = ToMsOrNull(maxUs),
            ProcessingDeadlineMissCount = missCount,
            ProcessingDeadlineMissMaxMs = ToMsOrNull(missMaxUs),
            ProcessingOver1MsCount = over1Ms,
            ProcessingOver2MsCount = over2Ms,
            ProcessingOver5MsCount = over5Ms,
            BurstContinuationCount = burstContinuationCount,
            AllocationTotalBytes = allocatedBytes,
            AllocationAvgBytes = count <= 0 ? null : allocatedBytes / (double)count,
            AllocationMaxBytes = maxAllocatedBytes <= 0 ? null : maxAllocatedBytes,
            AllocatingCallbackCount = allocatingCallbacks,
            GcGen0Count = gcGen0,
            GcGen1Count = gcGen1,
            GcGen2Count = gcGen2,
            IntervalCount = intervalCount,
            IntervalAvgMs = intervalCount <= 0 ? null : intervalTotalUs / 1000.0 / intervalCount,
            IntervalMaxMs = ToMsOrNull(intervalMaxUs),
            IntervalOverBufferPeriodCount = intervalOverBufferPeriodCount,
            IntervalOverBufferPeriodMaxMs = ToMsOrNull(intervalOverBufferPeriodMaxUs),
            IntervalOver2xBufferPeriodCount = intervalOver2xBufferPeriodCount,
            IntervalOver1MsCount = intervalOver1Ms,
            IntervalOver2MsCount = intervalOver2Ms,
            IntervalOver5MsCount = intervalOver5Ms,
            IntervalRatioBins = intervalRatioBins
        };

        // Microseconds to milliseconds. Zero or negative becomes null, so an empty window reports
        // no maximum instead of 0 ms.
        static double? ToMsOrNull(long us) => us <= 0 ? null : us / 1000.0;
    }

    public void StartTestPump(AudioBackendStartContext ctx)
    {
        // Headless test: drive the pipeline at real time from a thread,
        // feeding frames into the mixers and running the ASIO output math
        // (mix -> volume -> sync-test/echo taps -> playback recorder)
        // when no ASIO output is open.
        if (testPumpRunning)
        {
            return;
        }

        // The sink is stored before the ASIO check, so even when a real output is open and no pump
        // starts, later mixing uses this context's sink.
        captureSink = ctx.CaptureSink;

        // A real ASIO output or the native core already drives the pipeline, so a second driver is
        // not started.
        if (asioOut != null || nativeCore != null)
        {
            return;
        }

        PrepareMixBlocks();

        // The flag is set before Start, so the loop's first check sees it true.
        testPumpRunning = true;
        testPumpThread = new Thread(TestPumpLoop)
        {
            IsBackground = true,
            Name = "AsioTestPumpThread",
            Priority = ThreadPriority.AboveNormal
        };
        testPumpThread.Start();
    }

    /// <summary>
    /// The WASAPI monitor's C# route starts: its captured blocks of blockFrames go through
    /// MixMicBlock as the TestPump's ticks do.
    /// </summary>
    internal void StartMixBlocks(AudioBackendStartContext ctx, int blockFrames)
    {
        captureSink = ctx.CaptureSink;
        PrepareMixBlocks();
        ConfigureVoiceChanger(blockFrames, appSetting.asioSetting.sampleRate);
    }

    // The mixers and local streams MixMicBlock feeds.
    private void PrepareMixBlocks()
    {
        AppSetting.AsioSetting asioSetting = appSetting.asioSetting;

        // Mixers are created only when one of them is missing, so existing mixers and their
        // streams are kept.
        if (session.SendAudioMixer == null || session.PlaybackAudioMixer == null)
        {
            session.InitAudioMixers(asioSetting.sendMixerChannels, asioSetting.playChannels);
        }

        PrecreateLocalStreams();
    }

    public void StopTestPump()
    {
        if (!testPumpRunning)
        {
            return;
        }

        // Clearing the flag lets the loop exit at its next check. Join waits at most 200 ms, and
        // the thread reference is dropped either way.
        testPumpRunning = false;
        testPumpThread?.Join(200);
        testPumpThread = null;
    }

    private void TestPumpLoop()
    {
        AppSetting.AsioSetting asioSetting = appSetting.asioSetting;
        int sampleRate = asioSetting.sampleRate;
        int micChannels = asioSetting.micChannels;
        int tickMs = TestPumpTickMsOverride > 0 ? TestPumpTickMsOverride : 10;
        // Example: 48000 Hz with 10 ms ticks gives 480 samples per channel per tick.
        int samplesPerTick = sampleRate * tickMs / 1000;
        // The mic's voice changer runs on this input as on the ASIO one, one tick a block.
        ConfigureVoiceChanger(samplesPerTick, sampleRate);

        // A zeroed PCM16 frame, so the pump feeds silence unless a test signal or the voice
        // changer changes it. Example: 480 samples × 2 channels × 2 bytes is 1920 bytes.
        byte[] frame = new byte[samplesPerTick * micChannels * sizeof(short)];

        Stopwatch clock = Stopwatch.StartNew();
        long producedSamples = 0;

        bool period = false;
        // timeBeginPeriod returns 0 on success. `period` records that, so timeEndPeriod is called
        // only for a raised resolution.
        try { period = timeBeginPeriod(1) == 0; } catch (Exception) { }   // winmm is Windows-only
        try
        {
            while (testPumpRunning)
            {
                try
                {
                    long now = clock.ElapsedMilliseconds;
                    // The number of samples that real time says should exist by now. Comparing it
                    // with producedSamples paces ticks to the clock rather than to sleep accuracy.
                    long targetSamples = now * sampleRate / 1000;
                    long shortfall = targetSamples - producedSamples;

                    // If the pump fell far behind, drop the backlog rather than
                    // burst hundreds of ms of audio (and work) at once.
                    long maxBehindMs = 200;
                    // Example: at 48000 Hz a shortfall of 12000 samples is 250 ms, which is over
                    // 200 ms, so the backlog is dropped and production restarts from now.
                    if (shortfall * 1000 / sampleRate > maxBehindMs)
                    {
                        producedSamples = targetSamples;
                        shortfall = 0;
                    }

                    // At most four ticks per pass, so a moderate backlog is worked off over
                    // several passes.
                    int ticksToRun = (int)Math.Min(shortfall / samplesPerTick, 4);
                    for (int i = 0; i < ticksToRun && testPumpRunning; i++)
                    {
                        // MixMicBlock changes its frame in place (clear, test signal, voice
                        // changer), so each tick gets a fresh copy of the silent frame. A null
                        // result means a mixer is missing; producedSamples is then not advanced
                        // and the block is tried again on the next pass.
                        if (MixMicBlock((byte[])frame.Clone(), samplesPerTick) == null)
                        {
                            break;
                        }

                        producedSamples += samplesPerTick;
                    }

                    // When nothing was due, wait briefly before the next tick.
                    long nextTickMs = (producedSamples + samplesPerTick) * 1000 / sampleRate;
                    long sleepMs = nextTickMs - clock.ElapsedMilliseconds;
                    // Sleeps only when no tick ran and the next one is still in the future, so
                    // catching up never waits.
                    if (ticksToRun == 0 && sleepMs > 0)
                    {
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                    // A failing tick is logged, and the 10 ms pause keeps a repeating error from
                    // spinning the thread.
                    AppLog.Warn("Audio", "TestPump error", ex);
                    Thread.Sleep(10);
                }
            }
        }
        finally
        {
            if (period) timeEndPeriod(1);
        }
    }

    /// <summary>
    /// One block of the mic and the mixes, as the TestPump ticks it and the WASAPI monitor's C# route
    /// captures it (PCM16 at the mic's channel count): returns the monitor mix it played out, or null
    /// when a mixer is missing.
    /// </summary>
    internal byte[]? MixMicBlock(byte[] micFrame, int samplesPerTick)
    {
        AppSetting.AsioSetting asioSetting = appSetting.asioSetting;
        int sampleRate = asioSetting.sampleRate;
        int micChannels = asioSetting.micChannels;
        // Taken once per block. Every peer chunk below is stamped relative to this moment.
        long sentTimestampUs = AudioPacket.NowUs;

        // Local sources are fed before the mixer check, so they advance even on a block that
        // returns null.
        LocalAudioSources.Feed(
            samplesPerTick, asioSetting.playChannels, sentTimestampUs, 0);

        AudioMixer? captureMixer = captureSink?.SendMixer;
        AudioMixer? monitorMixer = session.PlaybackAudioMixer;
        if (captureMixer == null || monitorMixer == null)
            return null;

        // Muted, the mic is silent on every path, as in the ASIO callback; the test signal still plays.
        if (session.MicMuted)
            Array.Clear(micFrame);
        if (TestSignalInjector.IsActive)
            TestSignalInjector.FillBuffer(micFrame, samplesPerTick, micChannels);
        if (MicVoiceChanger.IsEnabledInSettings)
            MicVoiceChanger.ProcessPcm16(micFrame, samplesPerTick, micChannels);
        // micPacket is built on micFrame itself, while the monitor and broadcast legs below each
        // get their own Clone of the frame.
        AudioPacket micPacket = new AudioPacket(micFrame, micChannels, 0);

        // The mic latency measurement, as the ASIO callback calls it (the pump has no peak meter).
        short[] micSamples = new short[samplesPerTick * micChannels];
        Buffer.BlockCopy(micFrame, 0, micSamples, 0, micFrame.Length);
        MicLatencyMeasurement.FeedScopeSamples(micSamples, samplesPerTick, micChannels, sampleRate);
        if (MicLatencyMeasurement.IsActive)
        {
            MicLatencyMeasurement.EmitPulseIfRequested(asioSetting.playChannels, sampleRate);
            MicLatencyMeasurement.InspectMic(0);
        }

        // The peer encode mixer only receives the mic when sending.
        bool shouldSendMic = appSetting.sessionSetting.isSendVoice;
        if (shouldSendMic)
            captureMixer.EnsureLocalStream("mic");
        if (shouldSendMic)
            captureMixer.EnqueuePacket("mic", micPacket);

        if (TestBgmInjector.IsActive)
        {
            TestBgmInjector.Tick(
                samplesPerTick, asioSetting.playChannels,
                monitorMixer, session.BroadcastMixer);
        }

        // The mic goes to the monitor and the broadcast unless the latency measurement holds it
        // back; the monitor hears it when the speaker playback is on, the test signal always.
        if (TestSignalInjector.IsActive || !MicLatencyMeasurement.SuppressSelfMonitor)
        {
            float selfMonitorVol = appSetting.sessionSetting.selfMonitorVolume;
            float micVol = session.MicVolume;

            // Local monitoring signal path.

            AudioMixer localMixer = monitorMixer;

            AudioPacket selfMicPacket = new AudioPacket(
                (byte[])micFrame.Clone(), micChannels, 0);
            // The volume is set on every block, so a changed setting takes effect on the next
            // block. When the gate is off and no test signal runs, the stream still receives
            // packets at gain 0.
            localMixer.EnsureLocalStream("local").Volume =
                TestSignalInjector.IsActive || SelfMonitorGate.IsOn(appSetting.sessionSetting)
                    ? micVol * selfMonitorVol : 0f;
            localMixer.EnqueuePacket("local", selfMicPacket);

            // Stream broadcast leg.
            if (session.BroadcastMixer != null)
            {
                AudioPacket broadcastMicPacket = new AudioPacket(
                    (byte[])micFrame.Clone(), micChannels, 0);
                session.BroadcastMixer.EnsureLocalStream("local").Volume =
                    SelfOutputRouting.BroadcastGain(
                        micVol,
                        appSetting.sessionSetting.selfBroadcastVolume,
                        appSetting.sessionSetting.selfMonitorMuted);
                session.BroadcastMixer.EnqueuePacket(
                    "local", broadcastMicPacket);
            }
        }

        // Master volume is applied before the latency pulse and the sync-test, echo and recorder
        // taps, so each of them sees the output after volume.
        byte[] playbackBuffer = monitorMixer.ReadSamplesAsByte(samplesPerTick);
        MyWaveProvider.ApplyMasterVolume(playbackBuffer,
            MyWaveProvider.GetMasterOutputVolume(AudioRoleId.Monitor));
        MicLatencyMeasurement.MixPulseInto(playbackBuffer, playbackBuffer.Length, asioSetting.playChannels);
        SyncTestController.Instance.OnAsioMixOutputSamples(playbackBuffer, asioSetting.playChannels);

        if (EchoReturn.IsActive)
        {
            EchoReturn.PumpManaged(playbackBuffer, playbackBuffer.Length,
                asioSetting.playChannels);
        }

        if (PlaybackRecorder.Instance.IsRecording &&
            SessionManager.IsActiveRecordingRole(AudioRoleId.Monitor))
        {
            PlaybackRecorder.Instance.WriteSamples(playbackBuffer, 0, playbackBuffer.Length);
        }

        // Peer sending can be needed even with the mic off, for example when other local sources
        // are sent, so the capture mixer is drained on that condition and not on shouldSendMic.
        bool needsPeerMixRead = LocalAudioSources.NeedsPeerSend(shouldSendMic);
        if (needsPeerMixRead)
        {
            // Drain the outbound mix in peer-sized chunks and
            // dispatch each one as a captured packet.
            int sendMixerChannels = asioSetting.sendMixerChannels;
            // Example: 480 samples per tick with a chunk of 240 gives two packets at offsets 0 and
            // 240. A chunk of 200 gives 200, 200 and 80; the last chunk is cut by the Math.Min
            // below.
            int chunkSamples = SendPacketSizing.GetChunkSamples(samplesPerTick,
                sendMixerChannels, appSetting.sessionSetting.fecEnabled);
            if (chunkSamples <= 0)
                chunkSamples = samplesPerTick;

            // Each chunk's timestamp moves forward by its duration. Example: 240 samples at 48000
            // Hz is 5000 µs, so the chunks are stamped t and t+5000.
            long sampleIntervalUs = asioSetting.sampleRate > 0
                ? chunkSamples * 1000000L / asioSetting.sampleRate
                : 0;
            int chunkIndex = 0;

            for (int peerOffset = 0; peerOffset < samplesPerTick;
                peerOffset += chunkSamples)
            {
                int samplesToSend =
                    Math.Min(chunkSamples, samplesPerTick - peerOffset);
                // captureMixer came from captureSink?.SendMixer and was checked for null above, so
                // captureSink cannot be null here. Each chunk takes the sink's next capture
                // counter in order.
                AudioPacket packet = new AudioPacket(
                    captureMixer.ReadSamplesAsByte(samplesToSend),
                    sendMixerChannels,
                    captureSink!.NextCaptureCounter(),
                    sentTimestampUs + chunkIndex * sampleIntervalUs)
                {
                    BlockSamples = (ushort)Math.Min(
                        samplesPerTick, ushort.MaxValue)
                };

                captureSink.DispatchCaptured(packet);

                chunkIndex++;
            }
        }

        // With no broadcast running, one block is read from the broadcast mixer and discarded, so
        // what was queued into it above is consumed at the same pace.
        if (!AudioEngine.Instance.IsBroadcastRunning)
        {
            session.BroadcastMixer?.ReadSamplesAsByte(samplesPerTick);
        }
        return playbackBuffer;
    }

    public bool IsControlPanelDriverHeld
    {
        get
        {
            // True while a control panel thread exists and is still running, which is the time it
            // may be holding the driver.
            lock (controlPanelLock)
                return controlPanelThread?.IsAlive == true;
        }
    }

    /// <summary>
    /// ControlPanel drives a complete Init .. control panel .. release cycle
    /// on a throwaway STA thread, so the calling thread is never blocked by
    /// the driver's panel.
    /// </summary>
    public void ShowControlPanel(string deviceName, IntPtr ownerHwnd = 0)
    {
        // Make room first: release any driver handle still held by a
        // previous control panel thread.
        ReleaseControlPanelDriver(ControlPanelWindowGraceMs);

        // Each panel run gets its own event. RunControlPanel compares it by reference to decide
        // whether the shared fields still belong to that run.
        var release = new ManualResetEventSlim(false);
        var thread = new Thread(() => RunControlPanel(deviceName, ownerHwnd, release));
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Name = "AsioControlPanel";
        // The thread and its event are published under the lock before Start, so a release request
        // made right away can find and signal them.
        lock (controlPanelLock)
        {
            controlPanelThread = thread;
            controlPanelReleaseRequest = release;
        }
        thread.Start();
    }

    /// <summary>
    /// Release our driver handle NOW so Settings (or the next ControlPanel)
    /// can open the device exclusively.
    /// </summary>
    public void ReleaseControlPanelDriver(int waitMs = 3000)
    {
        Thread? t;
        ManualResetEventSlim? release;
        // The fields are taken and cleared under the lock, so only one caller signals and waits
        // for a given panel thread.
        lock (controlPanelLock)
        {
            t = controlPanelThread;
            release = controlPanelReleaseRequest;
            controlPanelThread = null;
            controlPanelReleaseRequest = null;
        }
        // The panel thread itself cannot wait for itself, so a call from that thread only clears
        // the fields.
        if (t == null || ReferenceEquals(t, Thread.CurrentThread)) return;
        release?.Set();
        if (!t.IsAlive) return;
        var watch = Stopwatch.StartNew();
        // The thread is not forced to stop. A panel still open after waitMs is only logged, and
        // the driver may still be held.
        if (t.Join(waitMs))
        {
            AppLog.Info("Audio", $"ASIO control panel driver released before opening the device ({watch.ElapsedMilliseconds}ms)");
        }
        else
        {
            AppLog.Warn("Audio", $"ASIO control panel still holds the driver after {waitMs}ms (panel open inside the driver?)");
        }
    }

    private void RunControlPanel(string deviceName, IntPtr ownerHwnd, ManualResetEventSlim release)
    {
        NAudio.Wave.Asio.AsioDriver? driver = null;
        string outcome = "error";
        var watch = Stopwatch.StartNew();
        try
        {
            // Init is given the owner window handle. The visible windows are listed before the
            // panel opens, so any window that appears afterwards counts as the panel.
            driver = AsioDriver.GetAsioDriverByName(deviceName);
            driver.Init(ownerHwnd);
            var windowsBefore = VisibleProcessWindows();

            var panelWatch = Stopwatch.StartNew();
            driver.ControlPanel();
            // A ControlPanel call that took a second or more is treated as a panel that blocked
            // until it was closed, so there is nothing left to wait for.
            if (panelWatch.ElapsedMilliseconds >= 1000)
            {
                outcome = "closed (blocking panel)";
                return;
            }

            // Driver panels draw from our process. Hold the driver handle
            // until those windows are gone; with no window at all the handle
            // is released right away.
            var hasAppeared = false;
            // Starting at -250 makes the first window scan run right away at time 0.
            long lastScanMs = -250;
            var holdWatch = Stopwatch.StartNew();
            outcome = "max hold";
            // The hold is capped at 600000 ms, after which the outcome stays "max hold" and the
            // driver is released.
            while (holdWatch.ElapsedMilliseconds < 600000)
            {
                if (release.IsSet) { outcome = "release requested"; break; }
                // Drains this thread's message queue, with flag 1 removing each message, so
                // windows on this thread keep getting their messages while it waits.
                while (PeekMessage(out var msg, IntPtr.Zero, 0, 0, 1))
                {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
                long now = holdWatch.ElapsedMilliseconds;
                // Scans every 250 ms. A new window marks the panel as shown; its disappearance
                // afterwards ends the hold; if none appears within 3000 ms the hold ends too.
                if (now - lastScanMs >= 250)
                {
                    lastScanMs = now;
                    if (HasNewVisibleProcessWindow(windowsBefore))
                    {
                        hasAppeared = true;
                    }
                    else if (hasAppeared)
                    {
                        outcome = "closed"; break;
                    }
                    else if (now >= 3000)
                    {
                        outcome = "no window in this process"; break;
                    }
                }
                // Idle until input arrives or the timeout elapses.
                MsgWaitForMultipleObjectsEx(0, IntPtr.Zero, 50, QS_ALLINPUT, 0);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Audio", "ASIO ControlPanel error", ex);
        }
        finally
        {
            if (driver != null)
            {
                // The driver is always released here, whichever way the hold ended. Errors from
                // the release are swallowed so the cleanup and logging below still run.
                try { driver.ReleaseComAsioDriver(); } catch { }
            }
            lock (controlPanelLock)
            {
                // The fields are cleared only if they still belong to this run. A newer
                // ShowControlPanel may already have installed its own thread and event, which must
                // stay.
                if (ReferenceEquals(controlPanelReleaseRequest, release))
                {
                    controlPanelThread = null;
                    controlPanelReleaseRequest = null;
                }
            }
            AppLog.Info("Audio", $"ASIO control panel driver released: {outcome} (held {watch.ElapsedMilliseconds}ms, device={deviceName})");
        }
    }

    /// <summary>
    /// Visible top-level windows owned by this process. A fresh panel window
    /// shows up as a set diff.
    /// </summary>
    private static HashSet<IntPtr> VisibleProcessWindows()
    {
        var result = new HashSet<IntPtr>();
        // Windows are kept only when visible and owned by this process id.
        // GetWindowThreadProcessId returning 0 counts as no owner.
        uint pid = (uint)Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) &&
                GetWindowThreadProcessId(hwnd, out uint owner) != 0 &&
                owner == pid)
            {
                result.Add(hwnd);
            }
            // Returning true lets EnumWindows continue through all top-level windows.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private static bool HasNewVisibleProcessWindow(HashSet<IntPtr> before)
    {
        // Only windows that were not in `before` count. A window from the earlier list that closes
        // does not change the result.
        foreach (var hwnd in VisibleProcessWindows())
        {
            if (!before.Contains(hwnd))
            {
                return true;
            }
        }
        return false;
    }

    public void ResetPeak()
    {
        // The flag is cleared on the manager and, when a wave provider exists, on the provider
        // too.
        StatIsPeak = false;
        if (myWaveProvider != null)
        {
            myWaveProvider.StatIsPeak = false;
        }
    }
}
