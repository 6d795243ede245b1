namespace PribeZa;

/// <summary>
/// A peer's IPv4 NAT mapping as the lobby reports it (nat_v4, nat_v4_stride, nat_v4_block):
/// the kind ("eim" endpoint-independent, "edm" endpoint-dependent, "mape" MAP-E port set, or
/// "" when unknown), the port stride seen between probes, and the first port of a MAP-E block.
/// </summary>
public readonly record struct PeerNatMapping(string Kind, int Stride, int BlockStart)
{
    public static readonly PeerNatMapping Unknown = new("", 0, 0);

    public static PeerNatMapping From(string kind, int stride, int block)
        => new((kind ?? "").Trim().ToLowerInvariant(), stride, block);

    public bool IsKnown => Kind.Length > 0;

    public bool IsMapE => Kind == "mape";

    /// <summary>Label for logs and diagnostics, e.g. "edm", "mape@4096" or "unknown".</summary>
    public string Label => !IsKnown ? "unknown"
        : IsMapE && BlockStart > 0 ? $"{Kind}@{BlockStart}"
        : Stride != 0 ? $"{Kind}/{Stride}"
        : Kind;
}
