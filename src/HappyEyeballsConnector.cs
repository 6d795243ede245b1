/*
 * Opens a TCP connection by racing attempts to every resolved address and keeping the first one
 * that connects. ConnectAsync resolves the host, or uses an IP literal as is, and passes the
 * addresses to ConnectCoreAsync. ConnectCoreAsync orders them with InterleaveByFamily and starts
 * one AttemptConnectAsync per address, each delayed by its index times StaggerMs. All attempts
 * share one linked token, which is cancelled once a winner is found. The winning socket is
 * returned inside a NetworkStream that owns it, and sockets that connect later are disposed by
 * continuations. If every attempt fails, the first recorded error is rethrown after a trace line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace PribeZa;

/// <summary>
/// SocketsHttpHandler.ConnectCallback あて。解決した全宛先へ順に、
/// 250ms おきのずれで接続を始め、
/// 最初に通った接続を渡す (遅れて通った接続は閉じる)。
///
/// IPv6 が黙って失敗する経路では、IPv6 の失敗を待ってから IPv4 に落ちる直列フォールバックだと
/// その待ちがそのまま出る。今は IPv6 の 250ms 後に IPv4 が走るので、IPv6 が詰まっても遅れは小さい。
/// </summary>
internal static class HappyEyeballsConnector
{
    /// <summary>
    /// Start offsets grow with position: four addresses start at 0, 250, 500 and 750 ms, and an
    /// earlier attempt keeps running while later ones start.
    /// </summary>
    private const int StaggerMs = 250;

    /// <summary>SocketsHttpHandler.ConnectCallback あて。</summary>
    public static async ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        string host = context.DnsEndPoint.Host;
        var dnsSw = Stopwatch.StartNew();
        // The DNS time only feeds the log lines; it is near zero for an IP literal.
        IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        return await ConnectCoreAsync(
            host, context.DnsEndPoint.Port, addresses, dnsSw.ElapsedMilliseconds, ct)
            .ConfigureAwait(false);
    }

    /// <summary>テスト継ぎ目: アドレスの配置を直接食わせて connect タスク群を組む (DNS は通さない)。</summary>
    internal static ValueTask<Stream> ConnectAsync(
        string host, int port, IPAddress[] addresses, CancellationToken ct)
        => ConnectCoreAsync(host, port, addresses, dnsMs: 0, ct);

    private static async ValueTask<Stream> ConnectCoreAsync(
        string host, int port, IPAddress[] addresses, long dnsMs, CancellationToken ct)
    {
        // Stops before any attempt or Task.WhenAny is set up, since there is nothing to race.
        if (addresses.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound); // 11001

        var sw = Stopwatch.StartNew();
        var ordered = InterleaveByFamily(addresses);

        // 勝者決定後 (または外側の ct) で残りを落とす。
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = new List<Task<Socket>>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
            tasks.Add(AttemptConnectAsync(ordered[i], port, i * StaggerMs, cts.Token));

        Exception? first = null;
        var failures = new List<string>();
        while (tasks.Count > 0)
        {
            Task<Socket> done = await Task.WhenAny(tasks).ConfigureAwait(false);
            // The finished task is removed so WhenAny never returns it again; the loop ends once
            // every attempt has finished.
            tasks.Remove(done);

            if (done.IsCompletedSuccessfully)
            {
                Socket winner = done.Result;
                // Cancelling first stops attempts still in their start delay before they open a
                // socket, and aborts connects in flight.
                cts.Cancel();
                // 遅れて通った人たちは呑んで閉じる (ロストする接続を作らない)。
                foreach (Task<Socket> loser in tasks)
                    _ = loser.ContinueWith(
                        t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); },
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                LogResult(host, winner.RemoteEndPoint, dnsMs, sw.ElapsedMilliseconds, failures);
                return new NetworkStream(winner, ownsSocket: true);
            }

            // 外側からの cancel は OCE にして素直に伝える (打ち切りは再試行しない)。
            ct.ThrowIfCancellationRequested();

            // A task cancelled through the shared token has no Exception and is skipped here, like
            // an OperationCanceledException.
            Exception? ex = done.Exception?.GetBaseException();
            if (ex is not null and not OperationCanceledException)
            {
                // Kept in completion order, so the rethrown error is from the earliest failure,
                // not from the first address tried.
                first ??= ex;
                failures.Add(ex is SocketException se
                    ? se.SocketErrorCode.ToString()
                    : ex.GetType().Name);
            }
        }

        ct.ThrowIfCancellationRequested();
        Trace.WriteLine(
            $"[CloudApi] connect {host}:{port} all failed " +
            $"(dns={dnsMs}ms total={sw.ElapsedMilliseconds}ms tried={ordered.Count} " +
            $"[{string.Join(", ", failures)}])");
        // Also reached when no address was IPv4 or IPv6: InterleaveByFamily drops the others, no
        // attempt runs, and first stays null.
        throw first ?? new SocketException((int)SocketError.HostUnreachable);
    }

    /// <summary>
    /// Owns the socket until it connects; on any failure or cancellation the socket is disposed
    /// before the exception moves on, so only a winner hands a socket to the caller.
    /// </summary>
    private static async Task<Socket> AttemptConnectAsync(
        IPAddress address, int port, int delayMs, CancellationToken ct)
    {
        if (delayMs > 0)
            await Task.Delay(delayMs, ct).ConfigureAwait(false);

        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };
        try
        {
            await socket.ConnectAsync(address, port, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// IPv6,IPv4,IPv6,IPv4…。片方のファミリが先頭に固まっていても
    /// もう片方を早めに試す。
    /// </summary>
    internal static List<IPAddress> InterleaveByFamily(IPAddress[] addresses)
    {
        // Order within each family is kept; addresses of any other family are left out. Example:
        // [v4a, v4b, v6a] becomes [v6a, v4a, v4b].
        var v6 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
        var v4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        var result = new List<IPAddress>(addresses.Length);
        int n = Math.Max(v6.Count, v4.Count);
        for (var i = 0; i < n; i++)
        {
            if (i < v6.Count) result.Add(v6[i]);
            if (i < v4.Count) result.Add(v4[i]);
        }
        return result;
    }

    /// <summary>
    /// Example: dns=300 and connect=800 add up to 1100 ms, which is over 1000, so the line is
    /// written even with no failures.
    /// </summary>
    private static void LogResult(string host, EndPoint remote, long dnsMs, long connectMs,
        List<string> failures)
    {
        // 速い成功 (1 秒以内で失敗なし) は記録しない。
        if (dnsMs + connectMs <= 1000 && failures.Count == 0)
            return;

        string line = $"[CloudApi] connect {host} -> {remote} " +
            $"(dns={dnsMs}ms connect={connectMs}ms" +
            (failures.Count > 0 ? " failed=[" + string.Join(", ", failures) + "]" : "") + ")";
        Trace.WriteLine(line);
    }
}
