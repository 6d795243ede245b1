using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Watches the receive gaps (underruns) of every remote peer over the last
/// <see cref="ReceiveGapWarningPolicy.WindowSeconds"/> seconds and judges, with the lines of
/// <see cref="ReceiveGapWarningPolicy"/>, whether the receive-gap bar shows. The counters given are
/// running totals of one peer's stream; a new source or a total going down starts that peer again.
/// </summary>
public sealed class ReceiveGapWatch
{
    private sealed class PeerCounters
    {
        public int Source;
        public long RxPackets;
        public long Underrun;
        public bool Seen;
    }

    private readonly record struct Delta(long TimeMs, object Peer, string Name, long Packets, long Gaps);

    private readonly Func<long> nowMs;
    private readonly Dictionary<object, PeerCounters> peers = new(ReferenceEqualityComparer.Instance);
    private readonly Queue<Delta> window = new();
    private bool showing;
    private long tickMs;

    public ReceiveGapWatch() : this(() => Environment.TickCount64) { }

    internal ReceiveGapWatch(Func<long> nowMs) => this.nowMs = nowMs;

    public void Reset()
    {
        peers.Clear();
        window.Clear();
        showing = false;
    }

    public void BeginTick()
    {
        tickMs = nowMs();
        foreach (var p in peers.Values) p.Seen = false;
    }

    /// <summary>One peer's running totals of received packets and gaps, keyed by its connection.</summary>
    public void ObservePeer(object peer, string name, int source, long rxPackets, long underrun)
    {
        if (!peers.TryGetValue(peer, out var last))
        {
            peers[peer] = new PeerCounters { Source = source, RxPackets = rxPackets, Underrun = underrun, Seen = true };
            return;
        }
        last.Seen = true;
        if (last.Source == source && rxPackets >= last.RxPackets && underrun >= last.Underrun)
        {
            long packets = rxPackets - last.RxPackets;
            long gaps = underrun - last.Underrun;
            if (packets > 0 || gaps > 0) window.Enqueue(new Delta(tickMs, peer, name, packets + gaps, gaps));
        }
        last.Source = source;
        last.RxPackets = rxPackets;
        last.Underrun = underrun;
    }

    /// <summary>Ends the tick: forgets peers not seen and gaps older than the window, and judges.</summary>
    public ReceiveGapVerdict EndTick()
    {
        var gone = new List<object>();
        foreach (var (key, p) in peers) if (!p.Seen) gone.Add(key);
        foreach (var key in gone) peers.Remove(key);
        long cutoff = tickMs - ReceiveGapWarningPolicy.WindowSeconds * 1000L;
        while (window.Count > 0 && window.Peek().TimeMs <= cutoff) window.Dequeue();

        long packets = 0, gaps = 0;
        var perPeer = new Dictionary<object, (string Name, long Packets, long Gaps)>(ReferenceEqualityComparer.Instance);
        foreach (var d in window)
        {
            packets += d.Packets;
            gaps += d.Gaps;
            perPeer.TryGetValue(d.Peer, out var sum);
            perPeer[d.Peer] = (d.Name, sum.Packets + d.Packets, sum.Gaps + d.Gaps);
        }
        double rate = packets > 0 ? (double)gaps / packets : 0;

        // The worst peer is chosen among those with enough packets to judge.
        string worstName = "";
        double worstRate = 0;
        foreach (var (_, p) in perPeer)
        {
            if (p.Packets < ReceiveGapWarningPolicy.MinWorstPeerPackets) continue;
            double r = (double)p.Gaps / p.Packets;
            if (r > worstRate) { worstRate = r; worstName = p.Name; }
        }

        bool overall, byPeer;
        if (showing)
        {
            // Once shown, the bar stays until both rates fall below their lower lines.
            overall = rate >= ReceiveGapWarningPolicy.HideRate;
            byPeer = worstRate >= ReceiveGapWarningPolicy.HideWorstPeerRate;
        }
        else
        {
            overall = packets >= ReceiveGapWarningPolicy.MinWindowPackets && rate >= ReceiveGapWarningPolicy.ShowRate;
            byPeer = worstRate >= ReceiveGapWarningPolicy.ShowWorstPeerRate;
        }
        showing = overall || byPeer;
        return new ReceiveGapVerdict(showing, rate, worstName, worstRate, showing && !overall);
    }
}
