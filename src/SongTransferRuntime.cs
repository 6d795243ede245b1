namespace PribeZa;

/// <summary>
/// The threads that run a song transfer endpoint: the control worker (requests, replies, offers,
/// timeouts: <see cref="SongTransferEndpoint.Tick"/>), the pacer (acks and paced pieces), and the
/// writer (received pieces to disk, acks, verification). Each sleeps until its signal or its next
/// due time; the endpoint's log is flushed every logFlushMs.
/// </summary>
public sealed class SongTransferRuntime : IDisposable
{
    private const int TickMs = 20;
    private const int PacerBusyMs = 1;

    private readonly SongTransferEndpoint endpoint;
    private readonly Func<long> nowUs;
    private readonly int logFlushMs;
    private readonly int idleMs;
    private readonly AutoResetEvent pacer = new(false), writer = new(false), prefetch = new(false), control = new(false);
    private readonly List<Thread> threads = new();
    private volatile bool stopping;

    public SongTransferRuntime(SongTransferEndpoint endpoint, Func<long> nowUs, int logFlushMs, int idleMs)
    {
        this.endpoint = endpoint;
        this.nowUs = nowUs;
        this.logFlushMs = Math.Max(1, logFlushMs);
        this.idleMs = Math.Max(1, idleMs);
    }

    public void Start()
    {
        endpoint.AttachSignals(pacer, writer, prefetch, control);
        Run("SongTransfer.Control", ControlLoop);
        Run("SongTransfer.Pacer", PacerLoop);
        Run("SongTransfer.Writer", WriterLoop);
    }

    private void Run(string name, Action loop)
    {
        var t = new Thread(() =>
        {
            while (!stopping)
            {
                try { loop(); }
                catch (Exception e) when (!stopping) { AppLog.Warn("SongTransfer", name + " で例外 (続ける)", e); }
            }
        }) { IsBackground = true, Name = name };
        threads.Add(t);
        t.Start();
    }

    private void ControlLoop()
    {
        long lastFlush = Environment.TickCount64;
        while (!stopping)
        {
            endpoint.Tick(nowUs());
            if (Environment.TickCount64 - lastFlush >= logFlushMs)
            {
                endpoint.FlushLog();
                lastFlush = Environment.TickCount64;
            }
            control.WaitOne(TickMs);
        }
        endpoint.FlushLog();
    }

    private void PacerLoop()
    {
        while (!stopping)
        {
            int sent = endpoint.PumpPacer(nowUs());
            endpoint.ServicePrefetch();
            // While pieces go out the pacer comes back at once to keep the rate; otherwise it waits
            // for an ack or a new transfer.
            pacer.WaitOne(sent > 0 || endpoint.HasPendingAcks ? PacerBusyMs : Math.Min(idleMs, TickMs));
        }
    }

    private void WriterLoop()
    {
        while (!stopping)
        {
            int sleep = endpoint.ServiceWriter(nowUs());
            if (sleep > 0) writer.WaitOne(Math.Min(sleep, idleMs));
        }
    }

    public void Dispose()
    {
        if (stopping) return;
        stopping = true;
        pacer.Set(); writer.Set(); prefetch.Set(); control.Set();
        foreach (var t in threads) t.Join(2000);
        endpoint.Receiver.ReleaseRetired();
    }
}
