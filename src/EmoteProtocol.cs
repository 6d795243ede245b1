/*
 * Serializes emote actions into a compact binary packet and validates incoming packets back into
 * EmoteMessage values. Layout: tag, version, action, kind, count, little-endian 32-bit event id in
 * bytes 5-8, target byte length in byte 9, then the UTF-8 target key. Encoders and decoder share
 * HeaderBytes and MaxTargetBytes, so packet sizes agree on both sides.
 */
using System.Buffers.Binary;
using System.Text;

namespace PribeZa;

public static class EmoteProtocol
{
    public const byte PacketTag = 0x76;
    public const byte Version = 1;
    public const byte MessageEmote = 1;
    public const byte MessagePinEmote = 2;
    public const byte MessageClearPinnedEmote = 3;
    public const int HeaderBytes = 10;
    /// <summary>
    /// Has to stay at most 255, because the length is stored in a single byte.
    /// </summary>
    public const int MaxTargetBytes = 180;
    public const byte MaxCount = 16;

    public static byte[] Encode(EmoteKind kind, int count, uint eventId, string targetKey)
    {
        if (!IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // Out-of-range counts are clamped rather than rejected: 0 becomes 1 and 40 becomes 16.
        count = Math.Clamp(count, 1, MaxCount);
        return EncodeCore(EmoteAction.Burst, kind, count, eventId, targetKey);
    }

    public static byte[] EncodePinned(EmoteKind kind, uint eventId, string targetKey)
    {
        if (!IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        return EncodeCore(EmoteAction.Pin, kind, 1, eventId, targetKey);
    }

    /// <summary>
    /// Kind is written as 0 and count as 1, the only values the decoder accepts for ClearPin.
    /// </summary>
    public static byte[] EncodeClearPinned(uint eventId, string targetKey)
        => EncodeCore(EmoteAction.ClearPin, 0, 1, eventId, targetKey);

    private static byte[] EncodeCore(
        EmoteAction action, EmoteKind kind, int count, uint eventId, string? targetKey)
    {
        targetKey ??= "";
        int targetBytes = Encoding.UTF8.GetByteCount(targetKey);
        // Null or empty keys and keys over 180 UTF-8 bytes throw; the limit counts bytes, not
        // characters, so multibyte text allows fewer characters.
        if (targetBytes is <= 0 or > MaxTargetBytes) throw new ArgumentException("invalid emote target", nameof(targetKey));
        var output = new byte[HeaderBytes + targetBytes];
        output[0] = PacketTag;
        output[1] = Version;
        output[2] = (byte)action;
        output[3] = (byte)kind;
        output[4] = (byte)count;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(5, 4), eventId);
        output[9] = (byte)targetBytes;
        Encoding.UTF8.GetBytes(targetKey.AsSpan(), output.AsSpan(HeaderBytes));
        return output;
    }

    public static bool TryDecode(ReadOnlySpan<byte> packet, out EmoteMessage message)
    {
        message = default;
        // Each failed check returns false with message left at default, so callers should ignore
        // message on failure.
        if (packet.Length < HeaderBytes || packet[0] != PacketTag || packet[1] != Version) return false;
        var action = (EmoteAction)packet[2];
        if (action is not (EmoteAction.Burst or EmoteAction.Pin or EmoteAction.ClearPin)) return false;
        var kind = (EmoteKind)packet[3];
        byte count = packet[4];
        if (action == EmoteAction.ClearPin)
        {
            if (packet[3] != 0 || count != 1) return false;
        }
        else
        {
            if (!IsDefined(kind)) return false;
            if (count == 0 || count > MaxCount) return false;
            if (action == EmoteAction.Pin && count != 1) return false;
        }
        int targetBytes = packet[9];
        // Total length has to match exactly, which rejects both truncated packets and trailing
        // bytes.
        if (targetBytes <= 0 || targetBytes > MaxTargetBytes || packet.Length != HeaderBytes + targetBytes)
            return false;
        string target;
        try { target = Encoding.UTF8.GetString(packet.Slice(HeaderBytes, targetBytes)); }
        catch { return false; }
        // Targets that decode to only whitespace are rejected.
        if (string.IsNullOrWhiteSpace(target)) return false;
        uint eventId = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(5, 4));
        message = new EmoteMessage(action, kind, count, eventId, target);
        return true;
    }

    public static bool IsDefined(EmoteKind kind) => kind >= EmoteKind.Ok && kind <= EmoteKind.CyalumePink;
}
