/*
 * Keeps process-wide counters of thread stalls and GC pauses for diagnostics. Start launches a
 * background thread that runs LoopBody. Measured gaps enter through RecordStall, which bumps the
 * threshold counters and writes into two fixed-size ring buffers; GC pauses have their own ring
 * and histogram. RecordStall, Reset and the readers GetReport, GetCounters, GetRecentGcPauses and
 * GetHeapGrowth all take the sync lock. The readers hand out copies, never live ring entries.
 * Reset zeroes counters and rings without stopping the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

#nullable enable

namespace PribeZa
{
    /// <summary>
    /// 高優先スレッド上で連続ポーリングし、前回 loop から
    /// <see cref="StallThresholdMs"/>(既定0.5ms) を超えた空隙=
    /// 「スレッドが止められていた時間」を記録するグローバル監視。
    /// GC pause・alloc 率・heap 拡大の観測もあわせて保持する。
    /// </summary>
    public sealed partial class StallWatchdog
    {
        /// <summary>
        /// The shared process-wide instance. It is created when the type is first used and does
        /// nothing until Start is called.
        /// </summary>
        public static StallWatchdog Instance { get; } = new();

        /// <summary>
        /// Here this value is only copied into reports as ThresholdMs. RecordStall's counters use
        /// their own fixed limits.
        /// </summary>
        public double StallThresholdMs { get; set; } = 0.5;

        private readonly object sync = new();
        private Thread? thread;
        /// <summary>
        /// Volatile because Start and Stop set it from the caller's thread, while Loop clears it on
        /// the watchdog thread.
        /// </summary>
        private volatile bool running;
        private double maxGapMs;                 // 取得期間(リセットまで)の最大空隙
        /// <summary>
        /// Cumulative counters: a 3 ms gap increments stallOver05, stallOver1 and stallOver2, so
        /// each count includes every larger bucket.
        /// </summary>
        private long stallOver05, stallOver1, stallOver2, stallOver5, stallOver10;
        private long gcStallCount;               // GC 帰属
        private long nonGcStallCount;            // 非 GC 帰属
        // 最近イベントのリングバッファ
        private readonly StallEvent[] ring = new StallEvent[64];
        /// <summary>
        /// ringHead is the next slot to overwrite. ringCount rises to 64 and stays there, after
        /// which each new event replaces the oldest.
        /// </summary>
        private int ringHead, ringCount;
        // 2ms 以上のイベントのみ。
        private const double MajorStallThresholdMs = 2.0;
        private readonly StallEvent[] majorRing = new StallEvent[256];
        /// <summary>
        /// Uses the same head/count scheme with 256 slots, so large stalls are kept long after the
        /// 64-entry ring has cycled past them.
        /// </summary>
        private int majorRingHead, majorRingCount;
        // GC pause リングバッファ
        private readonly GcPauseEvent[] gcPauseRing = new GcPauseEvent[256];
        /// <summary>
        /// Uses the same head/count scheme for GC pause events.
        /// </summary>
        private int gcPauseRingHead, gcPauseRingCount;
        // GC pause ヒストグラムバケット (境界ms)
        // 0.2, 0.5, 0.667, 1, 2, 5, 10, +∞
        private static readonly double[] GcPauseBucketBounds = { 0.2, 0.5, 0.667, 1.0, 2.0, 5.0, 10.0 };
        /// <summary>
        /// Eight buckets for seven bounds: the first holds pauses under 0.2 ms and the last holds
        /// 10 ms and above.
        /// </summary>
        private readonly long[] gcPauseBuckets = new long[8]; // 0:<0.2, 1:0.2-0.5, 2:0.5-0.667, 3:0.667-1, 4:1-2, 5:2-5, 6:5-10, 7:≥10

        private readonly HeapGrowthPolicy.Tracker heapGrowth = new();
        /// <summary>
        /// Captured once at construction and passed to every heap-growth assessment.
        /// </summary>
        private readonly long processStartUnixMs = GetProcessStartUnixMs();
        private long totalGcCount;
        private double totalGcPauseMs;
        private double maxGcPauseMs;
        // alloc 率
        private double allocBytesPerSec, peakAllocBytesPerSec;

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uMilliseconds);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint uMilliseconds);

        public bool IsRunning => running;
        /// <summary>
        /// Local time. Reset also sets it, so reported uptime counts from the latest Start or
        /// Reset.
        /// </summary>
        public DateTime StartedAt { get; private set; }

        /// <summary>
        /// If the process start time cannot be read, a warning is logged and the current time is
        /// used instead.
        /// </summary>
        private static long GetProcessStartUnixMs()
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                return new DateTimeOffset(process.StartTime).ToUnixTimeMilliseconds();
            }
            catch (Exception ex)
            {
                AppLog.Warn("StallWatchdog", "プロセスの起動時刻を取れないので今を起動時刻とみなす", ex);
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Returns at once when already running, so a repeated call creates no second thread. As a
        /// background thread, it does not keep the process alive at exit.
        /// </summary>
        public void Start()
        {
            if (running) return;
            running = true;
            StartedAt = DateTime.Now;
            thread = new Thread(Loop)
            {
                IsBackground = true,
                Name = "StallWatchdog",
                // 音声処理スレッド等が stall していないかを正確に検出するため高優先で回す
                Priority = ThreadPriority.AboveNormal,
            };
            thread.Start();
        }

        /// <summary>
        /// Only clears the flag; it neither waits for the thread nor joins it.
        /// </summary>
        public void Stop() => running = false;

        /// <summary>
        /// StartedAt is set before the lock is taken. Ring heads and counts go to zero, but the
        /// slot objects stay and are reused later. heapGrowth is not reset.
        /// </summary>
        public void Reset()
        {
            StartedAt = DateTime.Now;
            lock (sync)
            {
                maxGapMs = 0;
                stallOver05 = stallOver1 = stallOver2 = stallOver5 = stallOver10 = 0;
                gcStallCount = nonGcStallCount = 0;
                ringHead = ringCount = 0;
                majorRingHead = majorRingCount = 0;
                gcPauseRingHead = gcPauseRingCount = 0;
                totalGcCount = 0;
                totalGcPauseMs = 0;
                maxGcPauseMs = 0;
                Array.Clear(gcPauseBuckets, 0, gcPauseBuckets.Length);
                allocBytesPerSec = 0;
                peakAllocBytesPerSec = 0;
            }
        }

        /// <summary>
        /// Any exception from LoopBody clears running and is written to the startup trace. Without
        /// this catch, an unhandled exception on this thread would end the process.
        /// </summary>
        private void Loop()
        {
            try { LoopBody(); }
            catch (Exception ex)
            {
                running = false; // 落ちてもアプリは落とさない
                StartupTrace.Write("StallWatchdog crashed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Scans the GC pause ring from newest to oldest for an event with the given Index.
        /// </summary>
        private bool IsGcPauseRecorded(long index)
        {
            lock (sync)
            {
                for (int i = 0; i < gcPauseRingCount; i++)
                {
                    // Steps back from the head with wrap-around: head 0 and i 0 give (0 - 1 + 256)
                    // % 256 = 255, the last slot.
                    int idx = (gcPauseRingHead - 1 - i + gcPauseRing.Length) % gcPauseRing.Length;
                    var ev = gcPauseRing[idx];
                    if (ev is not null && ev.Index == index) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Assesses heap growth against the current Unix time, the same way GetReport does.
        /// </summary>
        public HeapGrowthReport GetHeapGrowth()
        {
            lock (sync)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return heapGrowth.Assess(now, processStartUnixMs, null);
            }
        }

        /// <summary>
        /// Returns clones, newest first, at most maxCount of them. A zero or negative maxCount
        /// gives an empty list.
        /// </summary>
        public List<GcPauseEvent> GetRecentGcPauses(int maxCount)
        {
            var result = new List<GcPauseEvent>();
            lock (sync)
            {
                var count = Math.Min(maxCount, gcPauseRingCount);
                // start is the oldest live slot. Head 10 with 256 entries gives start 10; head 10
                // with 4 entries gives 6.
                var start = (gcPauseRingHead - gcPauseRingCount + gcPauseRing.Length) % gcPauseRing.Length;
                // Counting i down from the newest index yields events newest first.
                for (int i = gcPauseRingCount - 1; i >= gcPauseRingCount - count; i--)
                {
                    var ev = gcPauseRing[(start + i) % gcPauseRing.Length];
                    if (ev is not null) result.Add(ev.Clone());
                }
            }
            return result;
        }

        /// <summary>
        /// gc marks whether the gap is attributed to a GC, and gen is its generation. Both are
        /// stored unchanged in each event.
        /// </summary>
        private void RecordStall(double gapMs, bool gc, int gen)
        {
            lock (sync)
            {
                if (gapMs > maxGapMs) maxGapMs = gapMs;
                if (gapMs >= 0.5) stallOver05++;
                if (gapMs >= 1.0) stallOver1++;
                if (gapMs >= 2.0) stallOver2++;
                if (gapMs >= 5.0) stallOver5++;
                if (gapMs >= 10.0) stallOver10++;
                if (gc) gcStallCount++;
                else nonGcStallCount++;

                // 直近リングバッファ
                var ev = ring[ringHead] ??= new StallEvent();
                // Slot objects are created once by ??= and reused after that, so recording into a
                // full ring allocates nothing.
                ev.UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ev.GapMs = gapMs;
                ev.AttributedToGc = gc;
                ev.GcGen = gen;
                ringHead = (ringHead + 1) % ring.Length;
                if (ringCount < ring.Length) ringCount++;

                // 2ms 以上のイベントのみ major ring に記録
                if (gapMs >= MajorStallThresholdMs)
                {
                    // Copies ev's timestamp, so the same stall carries the same UnixMs in both
                    // rings.
                    var m = majorRing[majorRingHead] ??= new StallEvent();
                    m.UnixMs = ev.UnixMs;
                    m.GapMs = gapMs;
                    m.AttributedToGc = gc;
                    m.GcGen = gen;
                    majorRingHead = (majorRingHead + 1) % majorRing.Length;
                    if (majorRingCount < majorRing.Length) majorRingCount++;
                }
            }
        }
        /// <summary>
        /// Reads everything under one lock, so the counters and event lists in a report agree with
        /// each other. Uptime is 0 while not running.
        /// </summary>
        public StallWatchdogReport GetReport(bool includeEvents = true)
        {
            lock (sync)
            {
                var uptime = running ? (long)(DateTime.Now - StartedAt).TotalSeconds : 0;
                // precise: false makes the call cheaper but gives an approximate value.
                var totalAlloc = GC.GetTotalAllocatedBytes(precise: false);
                var r = new StallWatchdogReport
                {
                    Running = running,
                    DetailedAllocationDiagnosticsEnabled = AllocationDiagnostics.IsEnabled,
                    UptimeSec = uptime,
                    ThresholdMs = StallThresholdMs,
                    MaxExcessStallMs = maxGapMs,
                    StallCountOver05ms = stallOver05,
                    StallCountOver1ms = stallOver1,
                    StallCountOver2ms = stallOver2,
                    StallCountOver5ms = stallOver5,
                    StallCountOver10ms = stallOver10,
                    GcStallCount = gcStallCount,
                    NonGcStallCount = nonGcStallCount,
                    TotalGcCount = totalGcCount,
                    TotalGcPauseMs = totalGcPauseMs,
                    MaxGcPauseMs = maxGcPauseMs,
                    AllocBytesPerSec = allocBytesPerSec,
                    PeakAllocBytesPerSec = peakAllocBytesPerSec,
                    TotalAllocatedMB = totalAlloc / (1024.0 * 1024.0),
                    HeapGrowth = heapGrowth.Assess(
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        processStartUnixMs,
                        null),
                };
                // GC pause histogram
                for (int i = 0; i < gcPauseBuckets.Length; i++)
                {
                    string label;
                    // Labels are built from the bounds: index 0 is "<0.2ms", index 3 is
                    // "0.667-1ms" and index 7 is ">=10ms".
                    if (i == 0) label = $"<{GcPauseBucketBounds[0]:0.###}ms";
                    else if (i == gcPauseBuckets.Length - 1) label = $">={GcPauseBucketBounds[^1]:0.###}ms";
                    else label = $"{GcPauseBucketBounds[i - 1]:0.###}-{GcPauseBucketBounds[i]:0.###}ms";
                    r.GcPauseHistogram.Add(new StallBucket { Label = label, Count = gcPauseBuckets[i] });
                }
                if (includeEvents)
                {
                    // Events are copied into new objects and GC pauses are cloned, newest first,
                    // because later recordings reuse the ring slots.
                    CopyStallEvents(ring, ringHead, ringCount, r.RecentStalls);
                    CopyStallEvents(majorRing, majorRingHead, majorRingCount, r.MajorStalls);
                    var start = (gcPauseRingHead - gcPauseRingCount + gcPauseRing.Length) % gcPauseRing.Length;
                    for (int i = gcPauseRingCount - 1; i >= 0; i--)
                    {
                        var ev = gcPauseRing[(start + i) % gcPauseRing.Length];
                        if (ev is not null) r.RecentGcPauses.Add(ev.Clone());
                    }
                }
                return r;
            }
        }
        /// <summary>
        /// Returns the same numbers as GetReport without the histogram, event lists or heap
        /// assessment.
        /// </summary>
        public StallWatchdogCounters GetCounters()
        {
            lock (sync)
            {
                var uptime = running ? (long)(DateTime.Now - StartedAt).TotalSeconds : 0;
                var totalAlloc = GC.GetTotalAllocatedBytes(precise: false);
                return new StallWatchdogCounters
                {
                    Running = running,
                    DetailedAllocationDiagnosticsEnabled = AllocationDiagnostics.IsEnabled,
                    UptimeSec = uptime,
                    ThresholdMs = StallThresholdMs,
                    MaxExcessStallMs = maxGapMs,
                    StallCountOver05ms = stallOver05,
                    StallCountOver1ms = stallOver1,
                    StallCountOver2ms = stallOver2,
                    StallCountOver5ms = stallOver5,
                    StallCountOver10ms = stallOver10,
                    GcStallCount = gcStallCount,
                    NonGcStallCount = nonGcStallCount,
                    TotalGcCount = totalGcCount,
                    TotalGcPauseMs = totalGcPauseMs,
                    MaxGcPauseMs = maxGcPauseMs,
                    AllocBytesPerSec = allocBytesPerSec,
                    PeakAllocBytesPerSec = peakAllocBytesPerSec,
                    TotalAllocatedMB = totalAlloc / (1024.0 * 1024.0),
                };
            }
        }

        /// <summary>
        /// start is the oldest live slot and i counts down, so dest receives the newest event
        /// first. Empty slots are skipped.
        /// </summary>
        private static void CopyStallEvents(StallEvent[] source, int head, int count, List<StallEvent> dest)
        {
            var start = (head - count + source.Length) % source.Length;
            for (int i = count - 1; i >= 0; i--)
            {
                var ev = source[(start + i) % source.Length];
                if (ev is not null)
                    dest.Add(new StallEvent
                    {
                        UnixMs = ev.UnixMs,
                        GapMs = ev.GapMs,
                        AttributedToGc = ev.AttributedToGc,
                        GcGen = ev.GcGen,
                    });
            }
        }

        public sealed class StallEvent
        {
            public long UnixMs { get; set; }
            public double GapMs { get; set; }
            public bool AttributedToGc { get; set; }
            public int GcGen { get; set; }
        }

        public sealed class GcPauseEvent
        {
            public long UnixMs { get; set; }
            public double PauseMs { get; set; }
            public long Index { get; set; }
            /// <summary>
            /// Stays -1 unless a generation is set.
            /// </summary>
            public int Generation { get; set; } = -1;
            public bool Concurrent { get; set; }
            public long Gen0SizeBytes { get; set; }
            public long Gen1SizeBytes { get; set; }
            public long Gen2SizeBytes { get; set; }
            public long LohSizeBytes { get; set; }
            public long PohSizeBytes { get; set; }
            public long PromotedBytes { get; set; }
            public long HeapSizeBytes { get; set; }
            public long FragmentedBytes { get; set; }

            /// <summary>
            /// A shallow copy is complete here because every property is a value type.
            /// </summary>
            public GcPauseEvent Clone() => (GcPauseEvent)MemberwiseClone();
        }
    }

    /// <summary>
    /// The snapshot GetReport returns. Its lists are new for each report and share no objects with
    /// the watchdog's rings.
    /// </summary>
    public sealed class StallWatchdogReport
    {
        public bool Running { get; set; }
        public bool DetailedAllocationDiagnosticsEnabled { get; set; }
        public long UptimeSec { get; set; }
        public double ThresholdMs { get; set; }
        public double MaxExcessStallMs { get; set; }          // 取得期間(リセットまで)の最大空隙
        public long StallCountOver05ms { get; set; }
        public long StallCountOver1ms { get; set; }
        public long StallCountOver2ms { get; set; }
        public long StallCountOver5ms { get; set; }
        public long StallCountOver10ms { get; set; }
        public long GcStallCount { get; set; }
        public long NonGcStallCount { get; set; }
        public long TotalGcCount { get; set; }
        public double TotalGcPauseMs { get; set; }
        public double MaxGcPauseMs { get; set; }
        public double AllocBytesPerSec { get; set; }           // 直近推定 alloc 率
        public double PeakAllocBytesPerSec { get; set; }
        // .NET 累計 allocation (MB、GC.GetTotalAllocatedBytes) — 呼び出し間の差分は取得間の alloc 量
        public double TotalAllocatedMB { get; set; }
        // GC pause ヒストグラム (境界: 0.2, 0.5, 0.667, 1, 2, 5, 10)
        public List<StallBucket> GcPauseHistogram { get; set; } = new();
        public List<StallWatchdog.StallEvent> RecentStalls { get; set; } = new();
        public List<StallWatchdog.StallEvent> MajorStalls { get; set; } = new(); // 2ms以上を最大256件（空隙<2ms は除外）
        public List<StallWatchdog.GcPauseEvent> RecentGcPauses { get; set; } = new();
        public HeapGrowthReport? HeapGrowth { get; set; }
    }

    /// <summary>
    /// One histogram bar, whose Label GetReport builds from the bucket bounds.
    /// </summary>
    public sealed class StallBucket
    {
        public string Label { get; set; } = "";
        public long Count { get; set; }
    }
}
