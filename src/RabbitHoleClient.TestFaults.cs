namespace PribeZa;

/// <summary>
/// Faults put in on purpose by the diagnostics tools (test instances only): a blackhole that
/// drops everything to and/or from one member (or all) for a while, and a seeded packet loss
/// on received audio and/or transfer datagrams.
/// </summary>
public sealed partial class RabbitHoleClient
{
    private readonly object faultGate = new();

    private long blackholeUntil;
    private string blackholePeer;
    private bool blackholeTx, blackholeRecv, blackholeDirectOnly;

    private long lossUntil;
    private ConnectionInfo lossOnly;
    private bool lossTransfer, lossAudio, inLossBurst;
    private double lossRate, lossBurst;
    private ulong lossSeed;
    private Random lossRandom;
    private long transferSeen, transferDropped, audioSeen, audioDropped, lossEvents;

    /// <summary>Drops datagrams to and/or from <paramref name="peer"/> (blank: everyone) for ms milliseconds; 0 ends it. directOnly spares the relay.</summary>
    public void SetTestBlackhole(int ms, string peer, bool dropTx, bool dropRecv, bool directOnly)
    {
        lock (faultGate)
        {
            blackholeUntil = ms > 0 ? Environment.TickCount64 + ms : 0;
            blackholePeer = string.IsNullOrWhiteSpace(peer) ? null : peer;
            blackholeTx = dropTx;
            blackholeRecv = dropRecv;
            blackholeDirectOnly = directOnly;
        }
        AppLog.Info("RabbitHole", ms > 0
            ? $"[検証] 遮断 {ms} ms ({blackholePeer ?? "全員"}, 送信 {dropTx}, 受信 {dropRecv}, 直接のみ {directOnly})"
            : "[検証] 遮断を解除しました");
    }

    public (bool active, long remainingMs, string peer, bool dropTx, bool dropRecv, bool directOnly) TestBlackholeStatus(long now)
    {
        lock (faultGate)
        {
            long remaining = Math.Max(0, blackholeUntil - now);
            return (remaining > 0, remaining, blackholePeer, blackholeTx, blackholeRecv, blackholeDirectOnly);
        }
    }

    /// <summary>
    /// Drops received 'f' and/or 'a' datagrams (from one member or all) at the given rate, in
    /// bursts of the given mean length, for ms milliseconds (0 ends it), repeatable by seed.
    /// Returns the direction it acts on, and how many members and addresses it covers.
    /// </summary>
    public (string direction, int peers, int links) SetPacketLossTest(ConnectionInfo only, bool transfer, bool audio,
        double loss, double burst, int ms, ulong seed)
    {
        int peers = 0, links = 0;
        Span<PacketSource> sources = stackalloc PacketSource[5];
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe || (only != null && !ReferenceEquals(only, c))) continue;
            peers++;
            links += c.CollectSources(sources);
        }
        lock (faultGate)
        {
            lossUntil = ms > 0 ? Environment.TickCount64 + ms : 0;
            lossOnly = only;
            lossTransfer = transfer;
            lossAudio = audio;
            lossRate = Math.Clamp(loss, 0, 1);
            lossBurst = Math.Max(1, burst);
            lossSeed = seed;
            lossRandom = new Random(unchecked((int)seed ^ (int)(seed >> 32)));
            inLossBurst = false;
            transferSeen = transferDropped = audioSeen = audioDropped = lossEvents = 0;
        }
        return ("rx", peers, links);
    }

    public (bool, long, string, bool, bool, bool, double, double, ulong, long, long, long, long, long, long, int) PacketLossTestStatus()
    {
        lock (faultGate)
        {
            long remaining = Math.Max(0, lossUntil - Environment.TickCount64);
            string kind = lossTransfer && lossAudio ? "both" : lossTransfer ? "f" : lossAudio ? "a" : "";
            int addresses = 0;
            if (lossOnly != null)
            {
                Span<PacketSource> sources = stackalloc PacketSource[5];
                addresses = lossOnly.CollectSources(sources);
            }
            return (remaining > 0, remaining, kind, lossTransfer, lossAudio, lossOnly != null, lossRate, lossBurst, lossSeed,
                transferSeen, transferDropped, audioSeen, audioDropped, audioDropped, lossEvents, addresses);
        }
    }

    partial void FilterSend(ConnectionInfo conn, bool relay, byte kind, ref bool drop)
        => drop = Blackholed(conn, relay, tx: true);

    partial void FilterReceive(ConnectionInfo conn, bool relay, byte kind, ref bool drop)
        => drop = Blackholed(conn, relay, tx: false) || LossDrops(conn, kind);

    private bool Blackholed(ConnectionInfo conn, bool relay, bool tx)
    {
        if (Volatile.Read(ref blackholeUntil) == 0) return false;
        lock (faultGate)
        {
            if (Environment.TickCount64 >= blackholeUntil) return false;
            if (tx ? !blackholeTx : !blackholeRecv) return false;
            if (blackholeDirectOnly && relay) return false;
            return blackholePeer == null || string.Equals(conn.UserName, blackholePeer, StringComparison.Ordinal);
        }
    }

    /// <summary>Two-state loss: a burst starts with probability rate / burst and goes on with probability 1 - 1 / burst.</summary>
    private bool LossDrops(ConnectionInfo conn, byte kind)
    {
        if (Volatile.Read(ref lossUntil) == 0 || (kind != (byte)'f' && kind != (byte)'a')) return false;
        lock (faultGate)
        {
            if (Environment.TickCount64 >= lossUntil || lossRandom == null) return false;
            if (lossOnly != null && !ReferenceEquals(lossOnly, conn)) return false;
            bool transfer = kind == (byte)'f';
            if (transfer ? !lossTransfer : !lossAudio) return false;
            if (transfer) transferSeen++; else audioSeen++;
            if (inLossBurst) inLossBurst = lossRandom.NextDouble() < 1 - 1 / lossBurst;
            else if (lossRandom.NextDouble() < lossRate / lossBurst)
            {
                inLossBurst = true;
                lossEvents++;
            }
            if (!inLossBurst) return false;
            if (transfer) transferDropped++; else audioDropped++;
            return true;
        }
    }
}
