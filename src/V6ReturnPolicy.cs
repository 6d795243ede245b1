namespace PribeZa;

/// <summary>
/// One return to IPv6 per connection: after a while on IPv4, while the peer's IPv6 datagrams
/// still arrive, try sending on IPv6 again.
/// </summary>
public static class V6ReturnPolicy
{
    // Route codes as ConnectionInfo names them (RouteNone / RouteV4 / RouteV6).
    private const int RouteNone = 0, RouteV4 = 4, RouteV6 = 6;

    /// <summary>Time on IPv4 before the trial.</summary>
    public const long MinV4Ms = 30000;

    /// <summary>The peer's IPv6 must have arrived this recently.</summary>
    public const long V6FreshMs = 3000;

    public static bool ShouldTry(int route, bool alreadyTried, long now, long routeSinceTick,
        long lastRecvV6Tick, long audioTxSinceTick, bool peerReportsRx, bool v6Suspect)
        => route == RouteV4
           && !alreadyTried
           && routeSinceTick != 0 && now - routeSinceTick >= MinV4Ms
           && lastRecvV6Tick != 0 && now - lastRecvV6Tick <= V6FreshMs
           && audioTxSinceTick != 0
           && peerReportsRx
           && !v6Suspect;
}
