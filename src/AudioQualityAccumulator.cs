namespace PribeZa;

// One window's audio-quality summary; NaN marks an absent value.
readonly struct AudioQualitySummary
{
    public readonly double DurationSec;
    public readonly double Peers;
    public readonly double RxGapP10k;
    public readonly double RxGapWorstP10k;
    public readonly double RxLossP10k;
    public readonly double RxLossWorstP10k;
    public readonly double TxGapP10k;
    public readonly double TxLossP10k;
    public readonly double RttMs;
    public readonly double RttWorstMs;
    public readonly double Stall10;
    public readonly double DevMiss;
    public readonly double DevXrun;
    public readonly string? MonitorRoute;
    public readonly string? BroadcastRoute;
    public readonly string? FallbackReason;
    public readonly double HostMixFallbacks;
    public readonly double LightPct;

    public AudioQualitySummary(
        double durationSec, double peers,
        double rxGapP10k, double rxGapWorstP10k, double rxLossP10k, double rxLossWorstP10k, double txGapP10k, double txLossP10k,
        double rttMs, double rttWorstMs,
        double stall10, double devMiss, double devXrun,
        string? monitorRoute = null, string? broadcastRoute = null, string? fallbackReason = null,
        double hostMixFallbacks = double.NaN, double lightPct = double.NaN)
    {
        DurationSec = durationSec;
        Peers = peers;
        RxGapP10k = rxGapP10k;
        RxGapWorstP10k = rxGapWorstP10k;
        RxLossP10k = rxLossP10k;
        RxLossWorstP10k = rxLossWorstP10k;
        TxGapP10k = txGapP10k;
        TxLossP10k = txLossP10k;
        RttMs = rttMs;
        RttWorstMs = rttWorstMs;
        Stall10 = stall10;
        DevMiss = devMiss;
        DevXrun = devXrun;
        MonitorRoute = monitorRoute;
        BroadcastRoute = broadcastRoute;
        FallbackReason = fallbackReason;
        HostMixFallbacks = hostMixFallbacks;
        LightPct = lightPct;
    }
}

// Device-monitor counter baseline adopted at each window (Stall10, DevMiss, DevXrun).
readonly record struct AudioDeviceCounters(long Stall10, long DevMiss, long DevXrun, long HostMixFallbacks = -1)
{
    public static AudioDeviceCounters None => new(-1, -1, -1, -1);
}

static class AudioRouteRules
{
    // String ids reported for each route.
    public static string? Id(AudioRoute route) => route switch
    {
        AudioRoute.Native => "native",
        AudioRoute.Managed => "managed",
        AudioRoute.ManagedFallback => "managed_fallback",
        _ => null
    };

    // A managed route is a fallback unless the setting is off; its reason defaults to "other".
    public static AudioRoute Classify(bool running, bool native, string? managedReason, out string? reason)
    {
        reason = null;
        if (!running) return AudioRoute.None;
        if (native) return AudioRoute.Native;
        if (managedReason == "setting_off") return AudioRoute.Managed;
        reason = string.IsNullOrEmpty(managedReason) ? "other" : managedReason;
        return AudioRoute.ManagedFallback;
    }

    // Higher route wins; ties keep the first.
    public static AudioRoute Worse(AudioRoute a, string? aReason, AudioRoute b, string? bReason, out string? reason)
    {
        // Strictly greater, so on equal routes the first argument's reason wins.
        if (b > a) { reason = bReason; return b; }
        reason = aReason;
        return a;
    }
}

// A route value only becomes the window value after three consecutive ticks on the same value.
struct AudioRouteTracker
{
    public const int SettleTicks = 3;

    AudioRoute current;
    string? currentReason;
    int run;
    AudioRoute worst;
    string? worstReason;

    public readonly AudioRoute Worst => worst;
    public readonly string? WorstReason => worstReason;

    public void Observe(AudioRoute route, string? reason)
    {
        // Any change of route or reason restarts the run count; a route must hold for SettleTicks
        // in a row before it can count.
        if (route != current || reason != currentReason) { current = route; currentReason = reason; run = 0; }
        // run is capped at SettleTicks so it cannot overflow on long steady runs.
        if (run < SettleTicks) run++;
        // Only a settled route can raise the window's worst; a one- or two-tick blip never shows
        // up.
        if (run >= SettleTicks && current > worst) { worst = current; worstReason = currentReason; }
    }

    /// <summary>
    /// Only the window result resets; current and run carry over, so a route settled before the
    /// boundary still counts in the next window.
    /// </summary>
    public void ResetWindow() { worst = AudioRoute.None; worstReason = null; }
}

// One window's audio-quality accumulator. It ingests per-peer counters per tick and produces one
// AudioQualitySummary per window.
sealed class AudioQualityWindow
{
    public double ElapsedSec { get; private set; }
    public double DurationSec { get; private set; }

    // Peers below these sample counts are left out of the worst-peer values.
    public const long MinWorstPeerPackets = 200;
    public const int MinWorstPeerRttSamples = 5;
    public const double MinReportSeconds = 30;

    sealed class Peer
    {
        public bool SeenThisTick;
        public bool LocalInit; public int LocalSource; public long LRx, LUnder, LSkip;   // room→peer (Rx)
        public bool RemoteInit; public long RRx, RUnder, RSkip;                          // peer→room (Tx sent-side)
        public long WRx, WUnder, WSkip;     // window Rx deltas
        public long WRRx, WRUnder, WRSkip;  // window Tx deltas
        public double RttSum; public int RttCount;

        public void ResetWindow()
        {
            WRx = WUnder = WSkip = WRRx = WRUnder = WRSkip = 0;
            RttSum = 0;
            RttCount = 0;
        }
    }

    readonly Dictionary<object, Peer> peers = [];
    readonly List<object> staleScratch = [];
    AudioDeviceCounters deviceBase = AudioDeviceCounters.None;
    int peersThisTick;
    AudioRouteTracker monitorRoute, broadcastRoute;
    bool lightThisTick;
    double lightSec;

    // ended/aborted reset the whole window (counters, deltas, route roles, peer lifetimes)
    public void Restart(AudioDeviceCounters device)
    {
        peers.Clear();
        // Unlike ResetWindow, this also drops the tracker's current route and run, so routes must
        // settle afresh.
        monitorRoute = default; broadcastRoute = default;
        ResetWindow(device);
    }

    // Before ingesting a tick's peers.
    public void BeginTick()
    {
        peersThisTick = 0;
        lightThisTick = false;
        foreach (var p in peers.Values) p.SeenThisTick = false;
    }

    // Routes for the monitor and broadcast roles observed this tick.
    public void ObserveRoutes(AudioRoute monitor, string? monitorReason, AudioRoute broadcast, string? broadcastReason, bool light)
    {
        monitorRoute.Observe(monitor, monitorReason);
        broadcastRoute.Observe(broadcast, broadcastReason);
        lightThisTick = light;
    }

    // hasLocal: peer has an instance here (room→peer leg); hasRemote: peer's datagrams carried
    // our mix (peer→room leg). Both can be true.
    public void ObservePeer(object key, bool hasLocal, int localSource, long lRx, long lUnder, long lSkip,
        bool hasRemote, long rRx, long rUnder, long rSkip, double rttMs)
    {
        if (!peers.TryGetValue(key, out var p)) peers[key] = p = new Peer();
        // A peer reported more than once in a tick is counted once toward the peer total.
        if (!p.SeenThisTick) { p.SeenThisTick = true; peersThisTick++; }

        if (hasLocal)
        {
            // A delta is only taken when the baseline came from the same source and no counter
            // went backward; a source change or counter reset just re-bases. Example: LRx going
            // 1000→1200 adds 200, while 1200→50 adds nothing and re-bases at 50.
            if (p.LocalInit && p.LocalSource == localSource && lRx >= p.LRx && lUnder >= p.LUnder && lSkip >= p.LSkip)
            { p.WRx += lRx - p.LRx; p.WUnder += lUnder - p.LUnder; p.WSkip += lSkip - p.LSkip; }
            p.LocalInit = true; p.LocalSource = localSource; p.LRx = lRx; p.LUnder = lUnder; p.LSkip = lSkip;
        }
        if (hasRemote)
        {
            if (p.RemoteInit && rRx >= p.RRx && rUnder >= p.RUnder && rSkip >= p.RSkip)
            { p.WRRx += rRx - p.RRx; p.WRUnder += rUnder - p.RUnder; p.WRSkip += rSkip - p.RSkip; }
            p.RemoteInit = true; p.RRx = rRx; p.RUnder = rUnder; p.RSkip = rSkip;
        }
        // Zero, negative or non-finite RTT readings are ignored rather than averaged in.
        if (rttMs > 0 && double.IsFinite(rttMs)) { p.RttSum += rttMs; p.RttCount++; }
    }

    // After ingesting a tick's peers; duration counts only ticks with at least one peer.
    public void EndTick(double dtSec)
    {
        // Non-positive, NaN or infinite steps are ignored entirely, including for the peak peer
        // count.
        if (!(dtSec > 0) || !double.IsFinite(dtSec)) return;
        ElapsedSec += dtSec;
        if (peersThisTick > 0)
        {
            DurationSec += dtSec;
            if (lightThisTick) lightSec += dtSec;
        }
        if (peersThisTick > maxPeers) maxPeers = peersThisTick;
    }

    // Returns true when the window passed its gate. Peer deltas are roster-current-only: peers
    // that left are dropped (a rejoin restarts from a fresh baseline).
    public bool TryTakeWindow(AudioDeviceCounters device, out AudioQualitySummary summary)
    {
        // Windows with under 30 seconds of peer-present time are discarded, but state is still
        // reset.
        bool report = DurationSec >= MinReportSeconds;
        summary = report ? Summarize(device) : default;

        staleScratch.Clear();
        // Stale peers are removed after summarizing, so a peer that left mid-window still counts
        // in this window's totals.
        foreach (var kv in peers) if (!kv.Value.SeenThisTick) staleScratch.Add(kv.Key);
        foreach (var k in staleScratch) peers.Remove(k);
        staleScratch.Clear();
        ResetWindow(device);
        return report;
    }

    AudioQualitySummary Summarize(AudioDeviceCounters device)
    {
        long rx = 0, under = 0, skip = 0, rrx = 0, runder = 0, rskip = 0;
        double worstGap = double.NaN, worstLoss = double.NaN;
        double rttSum = 0; int rttN = 0; double worstPeerRtt = double.NaN;

        foreach (var p in peers.Values)
        {
            rx += p.WRx; under += p.WUnder; skip += p.WSkip;
            rrx += p.WRRx; runder += p.WRUnder; rskip += p.WRSkip;
            if (p.WRx >= MinWorstPeerPackets)
            {
                // Gap is underruns per received packets; loss counts skips against received plus
                // skipped. Example: 9,900 received and 100 skipped gives 100 per 10k.
                double gap = Per10k(p.WUnder, p.WRx), loss = Per10k(p.WSkip, p.WRx + p.WSkip);
                if (double.IsNaN(worstGap) || gap > worstGap) worstGap = gap;
                if (double.IsNaN(worstLoss) || loss > worstLoss) worstLoss = loss;
            }
            rttSum += p.RttSum; rttN += p.RttCount;
            if (p.RttCount >= MinWorstPeerRttSamples)
            {
                double avg = p.RttSum / p.RttCount;
                if (double.IsNaN(worstPeerRtt) || avg > worstPeerRtt) worstPeerRtt = avg;
            }
        }

        // Monitor's fallback reason takes precedence over broadcast's when both fell back.
        string? fallback = monitorRoute.Worst == AudioRoute.ManagedFallback ? monitorRoute.WorstReason
            : broadcastRoute.Worst == AudioRoute.ManagedFallback ? broadcastRoute.WorstReason : null;
        return new AudioQualitySummary(
            Math.Round(DurationSec), maxPeers,
            Math.Round(Per10k(under, rx)), Math.Round(worstGap),
            Math.Round(Per10k(skip, rx + skip)), Math.Round(worstLoss),
            Math.Round(Per10k(runder, rrx)), Math.Round(Per10k(rskip, rrx + rskip)),
            rttN > 0 ? Math.Round(rttSum / rttN) : double.NaN, Math.Round(worstPeerRtt),
            CounterDelta(deviceBase.Stall10, device.Stall10),
            CounterDelta(deviceBase.DevMiss, device.DevMiss),
            CounterDelta(deviceBase.DevXrun, device.DevXrun),
            AudioRouteRules.Id(monitorRoute.Worst), AudioRouteRules.Id(broadcastRoute.Worst), fallback,
            CounterDelta(deviceBase.HostMixFallbacks, device.HostMixFallbacks),
            DurationSec > 0 ? Math.Round(100.0 * lightSec / DurationSec) : double.NaN);
    }

    void ResetWindow(AudioDeviceCounters device)
    {
        foreach (var p in peers.Values) p.ResetWindow();
        DurationSec = 0; ElapsedSec = 0; maxPeers = 0;
        lightSec = 0;
        monitorRoute.ResetWindow(); broadcastRoute.ResetWindow();
        deviceBase = device;
    }

    int maxPeers;

    // NaN when the leg carried no packets.
    static double Per10k(long part, long whole) => whole > 0 ? 10000.0 * part / whole : double.NaN;
    // NaN when the counter is unavailable; a missing or reset base counts from zero.
    static double CounterDelta(long baseValue, long now) =>
        now < 0 ? double.NaN : baseValue < 0 || now < baseValue ? now : now - baseValue;
}
