namespace PribeZa;

using System;
using System.Buffers.Binary;
using MessagePack;

/// <summary>
/// A rider's request to the sender to follow their BGM.
/// </summary>
[MessagePackObject]
public sealed class BgmFollowRequestMessage
{
    public const byte CurrentVersion = 1;

    [Key(0)] public byte Version { get; set; } = CurrentVersion;
    [Key(1)] public uint RequestId { get; set; }
    /// <summary><see cref="BgmFollowRequestKind"/> as a byte; raw values come from strangers.</summary>
    [Key(2)] public byte Kind { get; set; }
    [Key(3)] public byte[]? SoundId { get; set; }
    [Key(4)] public uint Rev { get; set; }
    [Key(5)] public byte Reason { get; set; }

    /// <summary>
    /// Start/Continue only: the rider's ready-builds list (10-byte entries). Null = ungated.
    /// </summary>
    [Key(6)] public byte[]? ReadyBuilds { get; set; }

    /// <summary>
    /// True when the received ready-builds list was malformed; never serialized.
    /// </summary>
    [IgnoreMember]
    public bool ReadyBuildsMalformed { get; set; }
}

/// <summary>
/// One ready-builds entry: seg_start:u32 | base_frame:u32 | rev:u8 | flags:u8, little endian.
/// </summary>
internal readonly record struct BgmFollowReadyBuild(uint SegStart, uint BaseFrame, byte Rev, byte Flags)
{
    /// <summary>
    /// Flag bit 0x01 makes the entry match any seg_start of the same rev.
    /// </summary>
    public bool AnyStart => (Flags & BgmFollowReadyBuilds.FlagAnyStart) != 0;
}

internal static class BgmFollowReadyBuilds
{
    public const int EntryBytes = 10;
    public const int MaxEntries = 6;
    /// <summary>
    /// 10 x 6 = 60 bytes is the largest list Sanitize accepts.
    /// </summary>
    public const int MaxBytes = EntryBytes * MaxEntries;
    public const byte FlagAnyStart = 0x01;
    /// <summary>Entries with bits outside this mask are dropped.</summary>
    public const byte KnownFlags = FlagAnyStart;

    /// <summary>
    /// A trailing partial entry is ignored.
    /// </summary>
    public static int Count(ReadOnlySpan<byte> builds) => builds.Length / EntryBytes;

    public static BgmFollowReadyBuild Get(ReadOnlySpan<byte> builds, int index)
    {
        var b = builds.Slice(index * EntryBytes, EntryBytes);
        return new BgmFollowReadyBuild(
            BinaryPrimitives.ReadUInt32LittleEndian(b),
            BinaryPrimitives.ReadUInt32LittleEndian(b[4..]),
            b[8],
            b[9]);
    }

    public static void Write(Span<byte> dest, int index, in BgmFollowReadyBuild build)
    {
        var b = dest.Slice(index * EntryBytes, EntryBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(b, build.SegStart);
        BinaryPrimitives.WriteUInt32LittleEndian(b[4..], build.BaseFrame);
        b[8] = build.Rev;
        b[9] = build.Flags;
    }

    /// <summary>Writes the builds (at most six, as many as fit) and returns the bytes written.</summary>
    public static int Encode(ReadOnlySpan<BgmFollowReadyBuild> builds, Span<byte> dest)
    {
        var n = Math.Min(Math.Min(builds.Length, MaxEntries), dest.Length / EntryBytes);
        for (int i = 0; i < n; i++) Write(dest, i, builds[i]);
        return n * EntryBytes;
    }

    /// <summary>
    /// Whether one entry names a frame as ready: same rev, the frame belongs to the entry's cut
    /// (seg_start or any_start), and segment_start + frame_offset >= base_frame.
    /// </summary>
    public static bool Matches(in BgmFollowReadyBuild build, uint segStart, byte rev, uint offset)
        => build.Rev == rev
            && (build.AnyStart || build.SegStart == segStart)
            && (ulong)segStart + offset >= build.BaseFrame;

    /// <summary>Any of the first six entries names the frame.</summary>
    public static bool Covers(ReadOnlySpan<byte> builds, uint segStart, byte rev, uint offset)
    {
        // Entries past six are never consulted even if a longer list was stored.
        var n = Math.Min(Count(builds), MaxEntries);
        for (int i = 0; i < n; i++)
        {
            if (Matches(Get(builds, i), segStart, rev, offset))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The gate itself: null is ungated; otherwise the frame must be named.
    /// </summary>
    public static bool GateAllows(byte[]? builds, uint segStart, byte rev, uint offset)
        => builds == null || Covers(builds, segStart, rev, offset);

    /// <summary>
    /// Drops entries with unknown flags; zero length means closed, never ungated; more than 6
    /// entries or a length that is not a multiple of 10 makes the whole list malformed.
    /// </summary>
    public static byte[]? Sanitize(byte[]? raw, out bool malformed)
    {
        malformed = false;
        if (raw == null)
            return null;
        // Example: 25 bytes or 70 bytes both come back as Closed and malformed, so a bad list
        // blocks instead of ungating.
        if (raw.Length % EntryBytes != 0 || raw.Length > MaxBytes)
        {
            malformed = true;
            return Closed;
        }
        // Empty input is Closed but not malformed.
        if (raw.Length == 0)
            return Closed;
        var known = 0;
        for (int i = 0, n = raw.Length / EntryBytes; i < n; i++)
        {
            if ((raw[i * EntryBytes + 9] & ~KnownFlags) == 0)
                known++;
        }
        // When every flag is known the same array is returned, not a copy.
        if (known == raw.Length / EntryBytes)
            return raw;
        // Dropping any entry marks the list malformed even though the survivors still gate.
        malformed = true;
        // All entries unknown yields Closed, never null, so the frame stays blocked.
        if (known == 0)
            return Closed;
        var kept = new byte[known * EntryBytes];
        var at = 0;
        for (int i = 0, n = raw.Length / EntryBytes; i < n; i++)
        {
            var off = i * EntryBytes;
            if ((raw[off + 9] & ~KnownFlags) != 0)
                continue;
            Buffer.BlockCopy(raw, off, kept, at, EntryBytes);
            at += EntryBytes;
        }
        return kept;
    }

    /// <summary>Null is ungated, anything else is exact content.</summary>
    public static bool SameContent(byte[]? a, byte[]? b)
        => a == null || b == null ? a == null && b == null : a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Compares a stored list with a gate flag and its builds: without a gate the list must be
    /// null, with one it must hold exactly the builds.
    /// </summary>
    public static bool SameContent(byte[]? a, bool gate, ReadOnlySpan<byte> b)
        => gate ? a != null && a.AsSpan().SequenceEqual(b) : a == null;

    /// <summary>Insertion sort by <see cref="Compare"/>.</summary>
    public static void Sort(Span<BgmFollowReadyBuild> builds)
    {
        for (int i = 1; i < builds.Length; i++)
        {
            var key = builds[i];
            var j = i - 1;
            // Stable: equal entries keep their order.
            for (; j >= 0 && Compare(builds[j], key) > 0; j--)
                builds[j + 1] = builds[j];
            builds[j + 1] = key;
        }
    }

    /// <summary>any_start entries sort before named anchors; within each class by seg_start, then rev, then base.</summary>
    private static int Compare(in BgmFollowReadyBuild a, in BgmFollowReadyBuild b)
    {
        // Example: an any_start entry with seg_start 900 sorts before a named entry with seg_start
        // 10.
        if (a.AnyStart != b.AnyStart)
            return a.AnyStart ? -1 : 1;
        var cmp = a.SegStart.CompareTo(b.SegStart);
        if (cmp != 0)
            return cmp;
        cmp = a.Rev.CompareTo(b.Rev);
        return cmp != 0 ? cmp : a.BaseFrame.CompareTo(b.BaseFrame);
    }

    /// <summary>
    /// One shared empty instance; compare by content, as the code never mutates it.
    /// </summary>
    public static readonly byte[] Closed = Array.Empty<byte>();
}
