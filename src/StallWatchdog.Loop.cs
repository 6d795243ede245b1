using System;
using System.Diagnostics;
using System.Threading;

#nullable enable

namespace PribeZa
{
    // The watchdog's polling loop: sleeps one timer period (1 ms with timeBeginPeriod) per pass,
    // records every excess over that period beyond the threshold (attributed to a GC when a
    // collection ran during it), and once a second samples the last GC pause, the allocation rate
    // and, after a gen2 collection, the heap growth.
    public sealed partial class StallWatchdog
    {
        private const int PollSampleMs = 1000;
        private const int PollPeriodMs = 1;

        private void LoopBody()
        {
            bool period = false;
            try { period = timeBeginPeriod(1) == 0; } catch (Exception) { }
            try
            {
                long last = Stopwatch.GetTimestamp();
                long lastSample = last;
                long lastAlloc = GC.GetTotalAllocatedBytes(precise: false);
                int lastGen0 = GC.CollectionCount(0), lastGen1 = GC.CollectionCount(1), lastGen2 = GC.CollectionCount(2);
                while (running)
                {
                    Thread.Sleep(PollPeriodMs);
                    long now = Stopwatch.GetTimestamp();
                    // The excess over the asked sleep is the time the thread was held off.
                    double gapMs = (now - last) * 1000.0 / Stopwatch.Frequency - PollPeriodMs;
                    last = now;

                    int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
                    // The highest generation collected since the last pass, -1 when none ran.
                    int gen = gen2 != lastGen2 ? 2 : gen1 != lastGen1 ? 1 : gen0 != lastGen0 ? 0 : -1;
                    lastGen0 = gen0; lastGen1 = gen1; lastGen2 = gen2;
                    if (gapMs > StallThresholdMs)
                        RecordStall(gapMs, gen >= 0, gen);

                    double sinceSampleMs = (now - lastSample) * 1000.0 / Stopwatch.Frequency;
                    if (sinceSampleMs >= PollSampleMs)
                    {
                        long alloc = GC.GetTotalAllocatedBytes(precise: false);
                        double rate = (alloc - lastAlloc) * 1000.0 / sinceSampleMs;
                        lastAlloc = alloc;
                        lastSample = now;
                        lock (sync)
                        {
                            allocBytesPerSec = rate;
                            if (rate > peakAllocBytesPerSec) peakAllocBytesPerSec = rate;
                        }
                        SampleGcPause();
                        // The sampling itself is not a stall of the watched threads.
                        last = Stopwatch.GetTimestamp();
                    }
                }
            }
            finally
            {
                if (period)
                {
                    try { timeEndPeriod(1); } catch (Exception) { }
                }
            }
        }

        /// <summary>Records the most recent GC once, by its index, with its pause and heap sizes.</summary>
        private void SampleGcPause()
        {
            var info = GC.GetGCMemoryInfo(GCKind.Any);
            if (info.Index <= 0 || IsGcPauseRecorded(info.Index)) return;
            double pauseMs = 0;
            foreach (var p in info.PauseDurations) pauseMs += p.TotalMilliseconds;
            var gens = info.GenerationInfo;
            var ev = new GcPauseEvent
            {
                UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PauseMs = pauseMs,
                Index = info.Index,
                Generation = info.Generation,
                Concurrent = info.Concurrent,
                Gen0SizeBytes = gens.Length > 0 ? gens[0].SizeAfterBytes : 0,
                Gen1SizeBytes = gens.Length > 1 ? gens[1].SizeAfterBytes : 0,
                Gen2SizeBytes = gens.Length > 2 ? gens[2].SizeAfterBytes : 0,
                LohSizeBytes = gens.Length > 3 ? gens[3].SizeAfterBytes : 0,
                PohSizeBytes = gens.Length > 4 ? gens[4].SizeAfterBytes : 0,
                PromotedBytes = info.PromotedBytes,
                HeapSizeBytes = info.HeapSizeBytes,
                FragmentedBytes = info.FragmentedBytes,
            };
            lock (sync)
            {
                gcPauseRing[gcPauseRingHead] = ev;
                gcPauseRingHead = (gcPauseRingHead + 1) % gcPauseRing.Length;
                if (gcPauseRingCount < gcPauseRing.Length) gcPauseRingCount++;
                totalGcCount++;
                totalGcPauseMs += pauseMs;
                if (pauseMs > maxGcPauseMs) maxGcPauseMs = pauseMs;
                int bucket = 0;
                while (bucket < GcPauseBucketBounds.Length && pauseMs >= GcPauseBucketBounds[bucket]) bucket++;
                gcPauseBuckets[bucket]++;
                if (info.Generation == 2)
                    heapGrowth.Add(ev.UnixMs, ev.Gen2SizeBytes, pauseMs);
            }
        }
    }
}
