namespace PribeZa;

/// <summary>
/// The automatic receive buffer over one telemetry window: samples each native peer's state every
/// <see cref="SampleIntervalSec"/> and sums, from its running totals, how much of the played time was
/// concealed (PLC), held or left unrepaired, and the waits it chose. Gives a
/// <see cref="BufferAutoSummary"/> per window.
/// </summary>
internal sealed class BufferAutoWindow
{
    public const double SampleIntervalSec = 10;

    private sealed class Peer
    {
        public BufferAutoPeerState First, Last;
        public long Played, Plc, Hold, Unrepaired, Underruns;
        public bool AtCeiling;

        /// <summary>Adds the totals run up since First; called when the totals start again and at the end.</summary>
        public void Fold()
        {
            Played += Last.TotalPlayedFrames - First.TotalPlayedFrames;
            Plc += Last.TotalPlcFrames - First.TotalPlcFrames;
            Hold += Last.TotalHoldFrames - First.TotalHoldFrames;
            Unrepaired += Last.TotalUnrepairedFrames - First.TotalUnrepairedFrames;
            Underruns += Last.TotalUnderrunEvents - First.TotalUnderrunEvents;
            First = Last;
        }
    }

    private readonly Dictionary<int, Peer> peers = new();
    private readonly List<double> waitsMs = new();
    private double sinceSample;
    private double elapsed;
    private double packetMs;

    public void Restart()
    {
        peers.Clear();
        waitsMs.Clear();
        sinceSample = 0;
        elapsed = 0;
        packetMs = 0;
    }

    /// <summary>Moves time on; true when a sample is due.</summary>
    public bool Advance(double dtSec)
    {
        if (!(dtSec > 0) || dtSec > 10)
            dtSec = Math.Clamp(double.IsFinite(dtSec) ? dtSec : 0, 0, 10);
        elapsed += dtSec;
        sinceSample += dtSec;
        if (sinceSample < SampleIntervalSec) return false;
        sinceSample -= SampleIntervalSec;
        return true;
    }

    public void BeginSample() { }

    public void Add(int slot, in BufferAutoPeerState s)
    {
        if (!peers.TryGetValue(slot, out var p))
        {
            peers[slot] = new Peer { First = s, Last = s };
        }
        else
        {
            // Totals going down mean the slot's ring started again (or another peer took the slot).
            if (s.TotalPlayedFrames < p.Last.TotalPlayedFrames) { p.Fold(); p.First = s; }
            p.Last = s;
        }
        waitsMs.Add(s.FramesToMs(s.EffectiveTargetFrames));
        packetMs = Math.Max(packetMs, s.FramesToMs(s.PacketFrames));
        if (s.CeilingFrames > 0 && s.EffectiveTargetFrames >= s.CeilingFrames) peers[slot].AtCeiling = true;
    }

    public void EndSample() { }

    /// <summary>The window's summary; false when nothing was played. Always starts a new window.</summary>
    public bool TryTake(out BufferAutoSummary summary)
    {
        summary = default;
        double playedSec = 0, plc = 0, hold = 0, played = 0, unrepairedMs = 0;
        double plcWorst = 0, holdWorst = 0, underrunWorst = 0;
        int unrepairedPeers = 0, ceilingPeers = 0;
        foreach (var p in peers.Values)
        {
            p.Fold();
            if (p.AtCeiling) ceilingPeers++;
            if (p.Played <= 0) continue;
            double sec = p.Last.FramesToMs(p.Played) / 1000.0;
            playedSec += sec;
            played += p.Played;
            plc += p.Plc;
            hold += p.Hold;
            plcWorst = Math.Max(plcWorst, (double)p.Plc / p.Played);
            holdWorst = Math.Max(holdWorst, (double)p.Hold / p.Played);
            if (p.Unrepaired > 0)
            {
                unrepairedPeers++;
                unrepairedMs += p.Last.FramesToMs(p.Unrepaired);
            }
            if (sec > 0) underrunWorst = Math.Max(underrunWorst, p.Underruns / sec);
        }
        bool any = played > 0;
        if (any)
        {
            waitsMs.Sort();
            int n = waitsMs.Count;
            summary = new BufferAutoSummary
            {
                DurationSec = elapsed,
                Peers = peers.Count,
                PlayedSec = playedSec,
                PlcShare = plc / played,
                PlcShareWorst = plcWorst,
                HoldShare = hold / played,
                HoldShareWorst = holdWorst,
                UnrepairedMs = unrepairedMs,
                UnrepairedPeers = unrepairedPeers,
                UnderrunPerSecWorst = underrunWorst,
                WaitMinMs = waitsMs[0],
                WaitMedianMs = (n & 1) == 1 ? waitsMs[n / 2] : (waitsMs[n / 2 - 1] + waitsMs[n / 2]) / 2,
                WaitMaxMs = waitsMs[n - 1],
                PacketMs = packetMs,
                CeilingPeers = ceilingPeers,
            };
        }
        Restart();
        return any;
    }
}
