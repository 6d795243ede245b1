/*
 * Defines the MessagePack layout of a peer mesh report, which is a versioned list of per-peer
 * timing entries, plus helpers that classify and name how a one-way delay estimate was obtained.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace PribeZa;

[MessagePackObject]
public sealed class PeerMeshEntry
{
    [Key(0)] public string UserName { get; set; } = "";
    [Key(1)] public string UserId { get; set; } = "";
    /// <summary>
    /// Each timing field defaults to -1, so an entry built without a measurement carries -1 rather
    /// than 0.
    /// </summary>
    [Key(2)] public int PingMs { get; set; } = -1;
    [Key(3)] public int ProbeRttMs { get; set; } = -1;
    [Key(4)] public int NetRttMs { get; set; } = -1;
    [Key(5)] public int ForwardMs { get; set; } = -1;
    [Key(6)] public int BackwardMs { get; set; } = -1;
    [Key(7)] public int AgeMs { get; set; } = -1;
    [Key(8)] public int SilentMs { get; set; } = -1;
}

[MessagePackObject]
public sealed class PeerMeshReport
{
    /// <summary>
    /// Entries has no initializer and stays null until assigned; on the wire it uses key 1, after
    /// Version's key 0, whatever the declaration order.
    /// </summary>
    [Key(1)] public List<PeerMeshEntry> Entries { get; set; }
    [Key(0)] public byte Version { get; set; } = CurrentVersion;
    public const byte CurrentVersion = 1;
    public const int MaxEntries = 16;
}

// MeshOneWayBasis is built from Enums.cs (same values).

public static class MeshOneWayBasisExtensions
{
    /// <summary>
    /// Only the two ping-based estimates count as rough; Split and ProbeRttHalf do not.
    /// </summary>
    public static bool IsRough(this MeshOneWayBasis basis)
        => basis is MeshOneWayBasis.PingPlusPipeline or MeshOneWayBasis.PingHalf;

    /// <summary>
    /// Any value not listed, including an enum value outside these four, is written as "none".
    /// </summary>
    public static string ToWire(this MeshOneWayBasis basis) => basis switch
    {
        MeshOneWayBasis.Split => "split",
        MeshOneWayBasis.ProbeRttHalf => "probeRtt/2",
        MeshOneWayBasis.PingPlusPipeline => "ping/2+pipeline",
        MeshOneWayBasis.PingHalf => "ping/2",
        _ => "none"
    };
}
