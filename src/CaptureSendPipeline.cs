/*
 * Hands leases from a capture thread to a dedicated worker thread. Callers TryRent a pooled lease,
 * fill it and Submit it to the current generation's queue, and that generation's worker runs
 * process on it and puts it back in the pool. Each Start ends the previous generation and starts a
 * new thread that does not process anything until the previous worker thread has exited, unless
 * the test switch skips that wait. Stop, and a Submit that arrives during a stop, drain queued
 * leases back to the pool. Leases are created only inside Start, so TryRent fails before the first
 * Start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace PribeZa;

/// <summary>
/// キャプチャ側から渡されたリースを専用の担当スレッドで順に処理する送信パイプライン。
///
/// ・リースは固定数を作ってプールで使い回す。
/// ・Start のたびに新しい世代の担当スレッドを起動し、前の世代のスレッドの終了を待ってから処理を始める。
/// </summary>
internal sealed class CaptureSendPipeline<TLease> where TLease : class
{
    private readonly int capacity;
    private readonly ConcurrentQueue<TLease> leasePool = new();
    private readonly Func<TLease> leaseFactory;
    private readonly Action<TLease> process;
    private readonly string threadName;

    private readonly object lifecycleLock = new();
    private Generation? current;
    private Thread? lastWorker;
    private int nextGenerationId;

    // 前の担当スレッドの終了待ちで警告を出す間隔(ms)。テストで変える。
    internal int PredecessorWarnIntervalMs = 1000;

    // テスト用: 前の担当スレッドの終了を待たない。
    internal bool TestSkipPredecessorWait { get; set; }
    private int leasesCreated;
    private int errorCount;

    public CaptureSendPipeline(
        int capacity,
        Func<TLease> leaseFactory,
        Action<TLease> process,
        string threadName)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        this.leaseFactory = leaseFactory ?? throw new ArgumentNullException(nameof(leaseFactory));
        this.process = process ?? throw new ArgumentNullException(nameof(process));
        this.threadName = threadName;
    }

    /// <summary>
    /// The pipeline counts as running while a generation is published, and StopCore clears it.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref current) is not null;

    /// <summary>処理待ちのリース数。停止中は 0。</summary>
    public int QueueDepth
        => Volatile.Read(ref current) is { } g ? Math.Max(0, Volatile.Read(ref g.Depth)) : 0;

    /// <summary>処理中に捕捉した例外の累計（ログ用）。</summary>
    internal int ErrorCount => Volatile.Read(ref errorCount);

    /// <summary>作成済みのリース数（テスト用）。</summary>
    internal int LeasesCreated => Volatile.Read(ref leasesCreated);

    /// <summary>プールにあるリース数（テスト用）。</summary>
    internal int PooledLeaseCount => leasePool.Count;

    /// <summary>プールから未使用のリースを 1 つ借りる。</summary>
    public bool TryRent(out TLease lease)
    {
        if (leasePool.TryDequeue(out var l))
        {
            lease = l;
            return true;
        }

        // When every lease is out, or before the first Start, false is returned and lease is null.
        lease = default!;
        return false;
    }

    /// <summary>
    /// リースを処理待ちに積む。停止中はリースをプールへ戻す。
    /// 受け付けたときだけ true を返す。
    /// </summary>
    public bool Submit(TLease lease)
    {
        // With no running generation the lease goes straight back to the pool and false is
        // returned.
        if (Volatile.Read(ref current) is not { } g)
        {
            leasePool.Enqueue(lease);
            return false;
        }

        // Depth is raised before the enqueue so that a worker's decrement for this lease cannot
        // come first.
        Interlocked.Increment(ref g.Depth);
        g.Queue.Enqueue(lease);
        // StopCore may drain this generation between the read of current and the enqueue. Draining
        // here returns a lease that would otherwise stay in a dead queue.
        if (g.Stopped)
        {
            Drain(g);
            return false;
        }

        // There is one Release per accepted lease, and the worker dequeues once per wake.
        g.Signal.Release();
        return true;
    }

    /// <summary>前の世代を止めて、新しい担当スレッドを起動する。</summary>
    public void Start()
    {
        Generation g;
        lock (lifecycleLock)
        {
            // The old generation is stopped under the same lock, so Start and Stop never
            // interleave.
            StopCore();

            // 不足分のリースを作成してプールへ入れる。
            while (Volatile.Read(ref leasesCreated) < capacity)
            {
                leasePool.Enqueue(leaseFactory());
                Interlocked.Increment(ref leasesCreated);
            }

            // The new generation records the previous worker thread so its own worker can wait for
            // it.
            g = new Generation(++nextGenerationId, lastWorker);
            var t = new Thread(() => WorkerLoop(g))
            {
                IsBackground = true,
                Name = threadName,
                Priority = ThreadPriority.AboveNormal,
            };
            lastWorker = t;
            // current is published before the thread starts, so Submits made now are queued and
            // processed after the predecessor wait.
            Volatile.Write(ref current, g);
            t.Start();
        }
    }

    /// <summary>担当スレッドを止める。</summary>
    public void Stop()
    {
        // Stop does not wait for the thread. A lease that is being processed returns to the pool
        // when process finishes.
        lock (lifecycleLock)
            StopCore();
    }

    /// <summary>最後の担当スレッドの終了を待つ(テスト用)。起動していなければ即座に true。</summary>
    internal bool WaitForWorkersToExit(int timeoutMs)
    {
        Thread? t;
        lock (lifecycleLock) t = lastWorker;
        return t == null || t.Join(timeoutMs);
    }

    private void StopCore()
    {
        // The exchange lets exactly one caller take the generation, so a second stop does nothing.
        var g = Interlocked.Exchange(ref current, null);
        if (g == null) return;

        g.Stopped = true;
        g.Signal.Release();   // 待機中の担当スレッドを起こす
        Drain(g);             // 処理待ちのリースをプールへ戻す
    }

    /// <summary>処理待ちに残ったリースをプールへ戻す。</summary>
    private void Drain(Generation g)
    {
        // Each dequeued lease lowers Depth, which keeps QueueDepth in step.
        while (g.Queue.TryDequeue(out var l))
        {
            Interlocked.Decrement(ref g.Depth);
            leasePool.Enqueue(l);
        }
    }

    private void WorkerLoop(Generation g)
    {
        try
        {
            // Blocks until the previous generation's thread has ended, before any lease is
            // processed.
            WaitForPredecessor(g);

            using var pro = ProAudioThread.Enter(threadName);
            while (!g.Stopped)
            {
                if (!g.Signal.Wait(200)) continue;   // タイムアウト時は停止フラグを見直す
                // StopCore's Release also wakes the worker here, and re-checking Stopped keeps
                // that wake from processing a lease.
                if (g.Stopped) break;

                // The queue can be empty after a wake when Drain took the lease first.
                if (!g.Queue.TryDequeue(out var l)) continue;
                Interlocked.Decrement(ref g.Depth);

                try
                {
                    process(l);
                }
                catch (Exception ex)
                {
                    // 例外でもリースは必ずプールへ戻す。原因はログに残す。
                    ReportError(ex);
                }
                finally
                {
                    leasePool.Enqueue(l);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("CaptureSend", $"worker gen {g.Id} ended by exception", ex);
        }
        finally
        {
            // Returns whatever is still queued when the worker leaves, whether it stopped or ended
            // by an exception.
            Drain(g);
        }
    }

    /// <summary>
    /// 前の世代の担当スレッドの終了を待つ。終わるまで一定間隔で警告を出し続ける。
    /// </summary>
    private void WaitForPredecessor(Generation g)
    {
        var predecessor = g.Predecessor;
        // Clears the reference so this generation does not keep the old Thread object alive.
        g.Predecessor = null;

        if (predecessor == null || TestSkipPredecessorWait) return;

        var sw = Stopwatch.GetTimestamp();
        // Joins in slices of PredecessorWarnIntervalMs with no overall timeout, and logs a warning
        // after each slice.
        while (!predecessor.Join(PredecessorWarnIntervalMs))
        {
            // Elapsed milliseconds from raw timestamps: for example, 25,000,000 ticks at 10 MHz
            // give 2500 ms.
            var waited = (Stopwatch.GetTimestamp() - sw) * 1000 / Stopwatch.Frequency;
            AppLog.Warn("CaptureSend",
                $"worker gen {g.Id} still waiting for the previous worker to exit ({waited} ms)");
        }
    }

    private void ReportError(Exception ex)
    {
        var n = Interlocked.Increment(ref errorCount);
        // Logs errors 1 to 3, then only multiples of 64 (64, 128, ...), since n & 0x3F is zero
        // only on those.
        if (n <= 3 || (n & 0x3F) == 0)   // 連発時はログを間引く
            AppLog.Warn("CaptureSend", $"worker failed (total={n})", ex);
    }

    /// <summary>
    /// State for one Start, with its own queue, semaphore and stop flag, so an older worker cannot
    /// take leases submitted to a newer generation.
    /// </summary>
    private sealed class Generation
    {
        public readonly int Id;

        // 前の世代の担当スレッド（終了待ち用）
        public Thread? Predecessor;
        public ConcurrentQueue<TLease> Queue { get; } = new();
        public SemaphoreSlim Signal { get; } = new(0);
        public volatile bool Stopped;
        /// <summary>
        /// Changed only through Interlocked and read through QueueDepth, which clamps it at 0.
        /// </summary>
        public int Depth;

        public Generation(int id, Thread? predecessor)
        {
            Id = id;
            Predecessor = predecessor;
        }
    }
}
