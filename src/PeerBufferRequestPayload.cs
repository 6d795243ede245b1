/*
 * Encodes and decodes the fixed seven-byte peer buffer request: a version byte, a little-endian
 * request id, a flags byte for auto-tune and withdraw, the maximum buffer in tenths of a
 * millisecond, and the allowed underruns per second in tenths. Both directions clamp the numeric
 * fields, so decoded values stay within 0 to 85 ms and 0 to 10 per second.
 */
#nullable enable
using System;
using System.Buffers.Binary;

namespace PribeZa;

public readonly record struct PeerBufferRequestPayload(
    ushort RequestId,
    bool AutoTune,
    bool Withdraw,
    double MaxBufferMs,
    double AllowedUnderrunPerSec)
{
    public const byte Version = 1;
    public const int Size = 7;

    // 幅は16ビットの固定小数。最大85ms、0.1ms刻み
    public const double MaxBufferMsLimit = 85.0;
    public const double MaxAllowedUnderrunPerSec = 10.0;

    private const byte FlagAutoTune = 0x01;
    private const byte FlagWithdraw = 0x02;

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
        dest[3] = (byte)((AutoTune ? FlagAutoTune : 0) | (Withdraw ? FlagWithdraw : 0));
        // Clamping to 85 ms before scaling keeps the stored value at most 850, so 100 ms is sent
        // as 850 and 12.34 ms as 123.
        int bufferQ = (int)Math.Round(Math.Clamp(MaxBufferMs, 0, MaxBufferMsLimit) * 10.0);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..6], (ushort)Math.Clamp(bufferQ, 0, ushort.MaxValue));
        int underrunQ = (int)Math.Round(Math.Clamp(AllowedUnderrunPerSec, 0, MaxAllowedUnderrunPerSec) * 10.0);
        // Underruns are clamped to 0 to 10 first, so 10.0 becomes 100 and always fits in one byte.
        dest[6] = (byte)Math.Clamp(underrunQ, 0, 100);
    }

    public static bool TryDecode(ReadOnlySpan<byte> src, out PeerBufferRequestPayload payload)
    {
        payload = default;
        if (src.Length < Size || src[0] != Version) return false;

        ushort requestId = BinaryPrimitives.ReadUInt16LittleEndian(src[1..3]);
        if (requestId == 0) return false;

        byte flags = src[3];
        ushort bufferQ = BinaryPrimitives.ReadUInt16LittleEndian(src[4..6]);
        // A byte above 100 from the peer is capped at 100, which decodes as 10 per second.
        int underrunQ = Math.Min(src[6], (byte)100);

        payload = new PeerBufferRequestPayload(
            requestId,
            (flags & FlagAutoTune) != 0,
            (flags & FlagWithdraw) != 0,
            Math.Min(bufferQ / 10.0, MaxBufferMsLimit),
            underrunQ / 10.0);
        return true;
    }
}
