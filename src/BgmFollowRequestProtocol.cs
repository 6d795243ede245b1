using MessagePack;

namespace PribeZa;

/// <summary>
/// The wire of the follow request (a rider asks the BGM sender to follow it) and its reply: like the
/// BGM state (<see cref="BgmStateProtocol"/>), a UDP datagram of route byte + AudioPacket whose
/// Type is <see cref="RequestType"/> or <see cref="ReplyType"/> and whose payload is the message's
/// MessagePack array. Request ids are compared in serial-number order (they wrap).
/// </summary>
internal static class BgmFollowRequestProtocol
{
    public const byte RequestType = 132;
    public const byte ReplyType = 133;
    /// <summary>Payloads over this are not read.</summary>
    public const int MaxPayloadBytes = 512;

    private static readonly MessagePackSerializerOptions UntrustedOptions = MessagePackSerializerOptions.Standard
        .WithSecurity(MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(4));

    /// <summary>Whether id a comes after id b, allowing for wrap (half the id space ahead).</summary>
    public static bool IsNewer(uint a, uint b) => (int)(a - b) > 0;

    public static byte[] BuildRequestDatagram(BgmFollowRequestMessage m) => Datagram(RequestType, MessagePackSerializer.Serialize(m));

    public static byte[] BuildReplyDatagram(BgmFollowReplyMessage m) => Datagram(ReplyType, MessagePackSerializer.Serialize(m));

    private static byte[] Datagram(byte type, byte[] payload)
    {
        var packet = MessagePackSerializer.Serialize(new AudioPacket(type, payload, 0, 0, AudioPacket.NowUs));
        var datagram = new byte[packet.Length + 1];
        datagram[0] = 97;
        Buffer.BlockCopy(packet, 0, datagram, 1, packet.Length);
        return datagram;
    }

    /// <summary>Reads a request payload; the ready-builds list is sanitised (malformed is flagged).</summary>
    public static bool TryDecodeRequest(ReadOnlyMemory<byte> payload, out BgmFollowRequestMessage? m)
    {
        m = Decode<BgmFollowRequestMessage>(payload);
        if (m is null || m.Version < 1 || m.Kind is < (byte)BgmFollowRequestKind.Start or > (byte)BgmFollowRequestKind.Unable
            || m.SoundId is { Length: not (0 or 32) })
        {
            m = null;
            return false;
        }
        if (m.SoundId is { Length: 0 }) m.SoundId = null;
        m.ReadyBuilds = BgmFollowReadyBuilds.Sanitize(m.ReadyBuilds, out bool malformed);
        m.ReadyBuildsMalformed = malformed;
        return true;
    }

    public static bool TryDecodeReply(ReadOnlyMemory<byte> payload, out BgmFollowReplyMessage? m)
    {
        m = Decode<BgmFollowReplyMessage>(payload);
        if (m is null || m.Version < 1
            || m.Result is not ((byte)BgmFollowReplyResult.Accepted or (byte)BgmFollowReplyResult.Declined))
        {
            m = null;
            return false;
        }
        return true;
    }

    private static T? Decode<T>(ReadOnlyMemory<byte> payload) where T : class
    {
        if (payload.Length < 2 || payload.Length > MaxPayloadBytes) return null;
        byte lead = payload.Span[0];
        if (!((lead >= 0x90 && lead <= 0x9f) || lead == 0xdc)) return null;
        try
        {
            var value = MessagePackSerializer.Deserialize<T>(payload, UntrustedOptions, out int consumed);
            return consumed == payload.Length ? value : null;
        }
        catch (MessagePackSerializationException)
        {
            return null;
        }
    }

    /// <summary>The reason's name in log form ("song-changed"), or "unknown(n)".</summary>
    public static string ReasonName(byte reason) =>
        Enum.IsDefined(typeof(BgmFollowReason), reason) ? Kebab(((BgmFollowReason)reason).ToString()) : $"unknown({reason})";

    public static bool TryParseReason(string text, out byte reason)
    {
        foreach (BgmFollowReason r in Enum.GetValues<BgmFollowReason>())
            if (string.Equals(Kebab(r.ToString()), text?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.ToString(), text?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                reason = (byte)r;
                return true;
            }
        reason = 0;
        return false;
    }

    public static string KindName(byte kind) =>
        Enum.IsDefined(typeof(BgmFollowRequestKind), kind) ? Kebab(((BgmFollowRequestKind)kind).ToString()) : $"unknown({kind})";

    public static string ResultName(byte result) =>
        Enum.IsDefined(typeof(BgmFollowReplyResult), result) ? Kebab(((BgmFollowReplyResult)result).ToString()) : $"unknown({result})";

    private static string Kebab(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }
}
