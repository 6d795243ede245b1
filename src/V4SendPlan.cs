namespace PribeZa;

/// <summary>
/// Where IPv4 audio goes for one peer: the primary target, and an optional secondary that gets
/// a copy (every packet while the primary is unproven, else an occasional keep-alive).
/// </summary>
public readonly record struct V4SendPlan(V4Target Primary, V4Target Secondary, bool SecondaryEveryPacket);

/// <summary>Chooses the IPv4 target among the LAN, public and observed (NAT-learned) addresses.</summary>
public static class V4TargetPolicy
{
    /// <summary>
    /// A target is alive when something arrived from it within the alive window. LAN wins when it
    /// is alive; until then LAN (when allowed) is tried with a copy to the public or observed
    /// address on every packet. Observed beats public only when it is alive and public is not.
    /// </summary>
    public static V4SendPlan Decide(bool lanAllowed, bool lanTrusted, bool hasPublic, bool hasObserved,
        long now, long lastLocalTick, long lastPublicTick, long lastObservedTick, int aliveWindowMs)
    {
        bool Alive(long tick) => tick != 0 && now - tick <= aliveWindowMs;
        var wan = V4Target.None;
        if (hasObserved && Alive(lastObservedTick) && !(hasPublic && Alive(lastPublicTick) && lastPublicTick >= lastObservedTick))
            wan = V4Target.Observed;
        else if (hasPublic)
            wan = V4Target.Public;
        else if (hasObserved)
            wan = V4Target.Observed;

        if (lanAllowed && lanTrusted)
        {
            if (Alive(lastLocalTick)) return new V4SendPlan(V4Target.Local, wan, false);
            return wan == V4Target.None
                ? new V4SendPlan(V4Target.Local, V4Target.None, false)
                : new V4SendPlan(V4Target.Local, wan, true);
        }
        return new V4SendPlan(wan, V4Target.None, false);
    }

    /// <summary>
    /// The engine takes one v4 address: while the plan still doubles every packet, the proven WAN
    /// secondary carries the audio.
    /// </summary>
    public static V4Target ForNative(in V4SendPlan plan, long now)
        => plan.SecondaryEveryPacket && plan.Secondary != V4Target.None ? plan.Secondary : plan.Primary;
}
