namespace PribeZa;

/// <summary>The broadcast output's per-peer clock drift tracker (one for the program).</summary>
internal static class BroadcastPeerDrift
{
    public static BroadcastPeerDriftPolicy Policy { get; } = new(16);

    public static void Reset() => Policy.Reset();
}
