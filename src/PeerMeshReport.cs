using MessagePack;

namespace PribeZa;

/// <summary>
/// One member's view of its links, sent to the others so each can see the whole mesh: one row
/// per peer it measures. Positions as MessagePack/Duetto.cs writes them.
/// </summary>
[MessagePackObject]
public sealed class PeerMeshReport
{
    public const byte CurrentVersion = 1;

    [Key(0)] public byte Version = CurrentVersion;
    [Key(1)] public List<PeerMeshEntry>? Entries;
}

/// <summary>One measured link; -1 in a millisecond field means not measured.</summary>
[MessagePackObject]
public sealed class PeerMeshEntry
{
    [Key(0)] public string? UserName;
    [Key(1)] public string? UserId;
    [Key(2)] public int PingMs = -1;
    [Key(3)] public int ProbeRttMs = -1;
    [Key(4)] public int NetRttMs = -1;
    [Key(5)] public int ForwardMs = -1;
    [Key(6)] public int BackwardMs = -1;
    [Key(7)] public int AgeMs = -1;
    [Key(8)] public int SilentMs = -1;
}
