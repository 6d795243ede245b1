/*
 * Encodes and decodes the fixed seven-byte reply to a peer buffer request: a version byte, a
 * little-endian request id, a status byte, the applied milliseconds in tenths as a ushort, and an
 * info byte. TryDecode rejects input that is too short, carries another version, has a zero
 * request id, or has a status outside 1 to 6.
 */
#nullable enable
using System;
using System.Buffers.Binary;

namespace PribeZa;

public readonly record struct PeerBufferReplyPayload(
    ushort RequestId,
    PeerBufferReplyStatus Status,
    double AppliedMs,
    PeerBufferReplyInfo Info)
{
    public const byte Version = 1;
    public const int Size = 7;

    public byte[] Encode()
    {
        var dest = new byte[Size];
        Encode(dest);
        return dest;
    }

    public void Encode(Span<byte> dest)
    {
        if (dest.Length < Size)
            throw new ArgumentException("dest is too small", nameof(dest));

        dest[0] = Version;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[1..3], RequestId);
        dest[3] = (byte)Status;
        // Negative values become 0 and tenths are rounded, so 12.34 ms is stored as 123; anything
        // above 6553.5 ms is capped at 65535.
        int applied = (int)Math.Round(Math.Max(0, AppliedMs) * 10.0);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..6], (ushort)Math.Clamp(applied, 0, ushort.MaxValue));
        dest[6] = (byte)Info;
    }

    public static bool TryDecode(ReadOnlySpan<byte> src, out PeerBufferReplyPayload payload)
    {
        payload = default;
        if (src.Length < Size || src[0] != Version) return false;

        ushort requestId = BinaryPrimitives.ReadUInt16LittleEndian(src[1..3]);
        if (requestId == 0) return false;

        byte status = src[3];
        if (status < 1 || status > 6)
            return false;

        ushort applied = BinaryPrimitives.ReadUInt16LittleEndian(src[4..6]);
        // 知らない値は読み捨てて known ビットだけ取る
        var info = (PeerBufferReplyInfo)(byte)(src[6] & 0x07);

        payload = new PeerBufferReplyPayload(
            requestId,
            (PeerBufferReplyStatus)status,
            applied / 10.0,
            info);
        return true;
    }
}
