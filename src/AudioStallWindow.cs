namespace PribeZa;

/// <summary>
/// Audio stalls over one telemetry window, tick by tick: a peer stalls when its received-packet
/// count stops while its voice is not switched off on purpose, the device stalls when its callback
/// count stops. Gives an <see cref="AudioStallSummary"/> per window.
/// </summary>
internal sealed class AudioStallWindow
{
    /// <summary>One kind of stall: total, longest, count and the run still going.</summary>
    private struct Runs
    {
        public double Total, Max, Current;
        public int Count;

        public void Step(bool stalled, double dt)
        {
            if (!stalled) { Current = 0; return; }
            if (Current == 0) Count++;
            Current += dt;
            Total += dt;
            if (Current > Max) Max = Current;
        }
    }

    private sealed class PeerCounter
    {
        public int Id;
        public long RxPackets;
        public bool Seen;
    }

    private readonly Dictionary<object, PeerCounter> peers = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> peersInWindow = new(ReferenceEqualityComparer.Instance);
    private Runs all, peer, dev;
    private double elapsed;
    private bool peerStalled;
    private bool deviceSampled;
    private long deviceCallbacks;
    private bool deviceStalled;

    public void Restart()
    {
        peers.Clear();
        peersInWindow.Clear();
        all = default;
        peer = default;
        dev = default;
        elapsed = 0;
        deviceSampled = false;
    }

    public void BeginTick()
    {
        peerStalled = false;
        foreach (var p in peers.Values) p.Seen = false;
    }

    /// <summary>
    /// One remote peer this tick. Without a stat (have false) the peer only counts as present; a new
    /// id (another stream) starts its count again.
    /// </summary>
    public void ObservePeer(object conn, bool have, int id, long rxPackets, bool voiceOff)
    {
        peersInWindow.Add(conn);
        if (!have)
        {
            // Present without a stat: kept, but nothing to judge this tick.
            if (peers.TryGetValue(conn, out var kept)) kept.Seen = true;
            return;
        }
        if (peers.TryGetValue(conn, out var last) && last.Id == id)
        {
            if (rxPackets == last.RxPackets && !voiceOff) peerStalled = true;
        }
        else
        {
            last = new PeerCounter { Id = id };
            peers[conn] = last;
        }
        last.RxPackets = rxPackets;
        last.Seen = true;
    }

    /// <summary>The device callback count this tick; sampled false when it could not be read.</summary>
    public void ObserveDevice(bool sampled, long callbacks)
    {
        deviceStalled = sampled && deviceSampled && callbacks == deviceCallbacks;
        deviceSampled = sampled;
        deviceCallbacks = callbacks;
    }

    public void EndTick(double dt)
    {
        if (!(dt > 0) || !double.IsFinite(dt)) return;
        var gone = new List<object>();
        foreach (var (key, p) in peers) if (!p.Seen) gone.Add(key);
        foreach (var key in gone) peers.Remove(key);
        elapsed += dt;
        peer.Step(peerStalled, dt);
        dev.Step(deviceStalled, dt);
        all.Step(peerStalled || deviceStalled, dt);
    }

    /// <summary>The window's summary; false when no time passed. Always starts a new window.</summary>
    public bool TryTake(out AudioStallSummary summary)
    {
        summary = new AudioStallSummary
        {
            DurationSec = elapsed,
            Peers = peersInWindow.Count,
            AllSec = all.Total, AllMaxSec = all.Max, AllCount = all.Count, AllEndSec = all.Current,
            PeerSec = peer.Total, PeerMaxSec = peer.Max, PeerCount = peer.Count,
            DevSec = dev.Total, DevMaxSec = dev.Max, DevCount = dev.Count, DevEndSec = dev.Current,
        };
        bool any = elapsed > 0;
        Restart();
        return any;
    }
}
