namespace PribeZa;

/// <summary>
/// Chooses the family audio goes on when a peer has both: a family is alive when the peer's
/// datagrams came on it within the alive window. A suspect family (sent on without the peer
/// confirming) is avoided until its mark expires.
/// </summary>
public static class PeerRoutePolicy
{
    // Route codes as ConnectionInfo names them (RouteNone / RouteV4 / RouteV6).
    private const int RouteNone = 0, RouteV4 = 4, RouteV6 = 6;

    public static int Decide(int current, long now, long firstCandidateSendTick, long lastRecvV4Tick,
        long lastRecvV6Tick, int aliveWindowMs, int holdMs, int suspectRoute, long suspectUntilTick,
        long v6TrialUntilTick)
    {
        // The v6 return trial holds v6 whatever the arrivals say.
        if (current == RouteV6 && now < v6TrialUntilTick) return RouteV6;
        bool suspectLive = now < suspectUntilTick;
        bool Usable(int route, long lastRecv) => lastRecv != 0 && now - lastRecv <= aliveWindowMs
            && !(suspectLive && suspectRoute == route);
        bool v4 = Usable(RouteV4, lastRecvV4Tick);
        bool v6 = Usable(RouteV6, lastRecvV6Tick);
        // Stay on the current route while it is usable, so a route never flaps between two live ones.
        if (current == RouteV4 && v4) return current;
        if (current == RouteV6 && v6) return current;
        if (v6) return RouteV6;
        if (v4) return RouteV4;
        // Nothing proven: keep the current route for the hold time after sending began, then send to all candidates.
        if (current != RouteNone && !(suspectLive && suspectRoute == current)
            && now - firstCandidateSendTick < holdMs)
            return current;
        return RouteNone;
    }
}
