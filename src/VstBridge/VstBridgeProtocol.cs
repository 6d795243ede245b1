using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers.Binary;

namespace PribeZa.VstBridge;

public static class VstBridgeProtocol
{
    public const string ControlPipeName = "SyncueSongVst.Control";
    public const uint Magic = 0x56535453; // "STSV" little-endian on the wire
    public const ushort Version = 1;
    // Bridge-level compat version carried in Payload of Hello/Welcome (NOT the
    // frame header Version). The Hello sender (sys-helper, source of truth) is the
    // side that advertises/validates this — exact-equal match, else the receiving
    // helper returns a structured Error{Kind=Mismatch} in Welcome.Message and
    // disconnects instead of silently serving on a severed link (which manifests
    // downstream as garbled vocal data after a layout/slot change). BUMP THIS
    // TOGETHER with the native hosts' SSVD_BRIDGE_PROTOCOL when the pipe layout /
    // slot indexing changes (v1 was the original contract; v2 = single helper
    // serving both Track Head "1"/hosted and VST Hosting "2"/dryTap topology
    // slots, no max-tracks knob, registry status with full vstSlots topology).
    public const ushort BridgeProtocolVersion = 2;
    /// <summary>
    /// Header layout, all little-endian: magic (4 bytes), frame Version (2), MessageType (2),
    /// payload length (4), e.g. 4+2+2+4 = 12.
    /// </summary>
    public const int HeaderSize = 12;

    public enum MessageType : ushort
    {
        Hello = 1,
        Welcome = 2,
        Ping = 3,
        Pong = 4,
        Disconnect = 5,
        Error = 6,
        TrackSelect = 7,
        // Helper → host. Sent at connect (right after Welcome) and re-sent whenever a
        // slot's downstream packet changes, so the control pipe carries the assignment
        // explicitly instead of echoing the host's claimed slot. Fixes the "both
        // tracks point at 1" catch-up hole.
        TrackStatus = 8,
        // Both directions, helper is authoritative. Carries the persisted pass-through
        // switches (Send to App / Return from App / Dry through). The engine owns the
        // state (survives restart, shared across plugin instances); loading a plugin
        // pushes it down. The plugin reports initial state + changes.
        PluginSwitches = 9,
    }

    public sealed record Message(MessageType Type, byte[] Payload)
    {
        /// <summary>
        /// Decodes the payload as UTF-8; an empty payload gives an empty string without decoding.
        /// </summary>
        public string PayloadText => Payload.Length == 0 ? "" : Encoding.UTF8.GetString(Payload);
    }

    public sealed record HelloPayload(
        string PluginName,
        string PluginVersion,
        int ProcessId,
        uint SampleRate = 48000,
        uint Channels = 2,
        int ProtocolVersion = Version,
        int Track = 0);

    public sealed record WelcomePayload(string SessionId, ushort ProtocolVersion);
    public sealed record ErrorPayload(string Message);
    public sealed record TrackSelectPayload(int Track);
    // Pass-through switches persisted in the Rust state (survives app restart).
    // Wire sends only the bool flags so both ends share the same shape. See also
    // PribeZaConfig.TrackInpassthru AND TrackOutpassthru (kept as historical encoding).
    public sealed record PluginSwitchesPayload(bool SendToApp, bool ReturnFromApp, bool DryThrough);
    public sealed record MemberSlotInfo(int Slot, string Name, bool Joined);
    // IsPrimary: THIS assigned track is the authoritative one (member-0 set it) vs a
    // follower. The plugin mirrors AppState.claim exactly (first assigned-track TrackStatus
    // wins; returning host reclaims; a later concurrent host is not primary). It drives
    // which set of color controls is shown. VstMode: the assigned track's per-track VST
    // Hosting flag — when on, the plugin renders the pass-through topology view instead of
    // ordinary Track-Head color controls and stops pushing color values for that track.
    public sealed record TrackStatusPayload(int AssignedTrack, bool Active, bool MixPresent, MemberSlotInfo[] MemberSlots, bool IsPrimary = false, bool VstMode = false);

    public static byte[] ToJsonPayload<T>(T payload) => JsonSerializer.SerializeToUtf8Bytes(payload);

    public static T? FromJsonPayload<T>(byte[] payload)
    {
        // An empty payload yields default (null for the record types) rather than a JSON parse
        // error, so callers must null-check.
        if (payload.Length == 0) return default;
        return JsonSerializer.Deserialize<T>(payload);
    }

    public static async Task WriteMessageAsync(Stream stream, MessageType type, byte[] payload, CancellationToken ct)
    {
        // A null payload is sent as an empty frame, so the header length is 0 and no payload write
        // follows.
        payload ??= [];
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6, 2), (ushort)type);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8, 4), (uint)payload.Length);

        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        if (payload.Length > 0)
            await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        // Flushing after every frame pushes each small control message to the peer at once instead
        // of leaving it buffered.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one framed message. Returns null only when the stream ends cleanly before a header; a
    /// bad magic, version or size, or a truncated frame, throws.
    /// </summary>
    public static async Task<Message?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        if (!await ReadExactOrEndAsync(stream, header, ct).ConfigureAwait(false)) return null;

        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        if (magic != Magic)
            throw new InvalidDataException($"Invalid VST bridge magic: 0x{magic:X8}");

        var version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4, 2));
        // Frame versions must match exactly; this is separate from BridgeProtocolVersion carried
        // inside Hello/Welcome.
        if (version != Version)
            throw new InvalidDataException($"Unsupported VST bridge protocol version: {version}");

        // The type is cast without checking it is defined, so unknown values pass through and
        // callers must handle them.
        var type = (MessageType)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6, 2));
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8, 4));
        // The 1 MiB cap bounds the allocation a peer can force with the length field, since the
        // buffer is sized from it before any payload byte arrives.
        if (length > 1024 * 1024)
            throw new InvalidDataException($"VST bridge payload is too large: {length}");

        // Zero length reuses an empty array; otherwise the cast to int is always in range because
        // the 1 MiB cap was checked first.
        var payload = length == 0 ? [] : new byte[(int)length];
        if (payload.Length > 0)
            await ReadExactOrEndAsync(stream, payload, ct, throwOnEnd: true).ConfigureAwait(false);

        return new Message(type, payload);
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than requested.
    /// </summary>
    private static async Task<bool> ReadExactOrEndAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken ct,
        bool throwOnEnd = false)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // A clean close before any byte of a header ends the stream normally (null to the
                // caller); a close mid-header or mid-payload is a truncated frame and throws.
                if (offset == 0 && !throwOnEnd) return false;
                throw new EndOfStreamException("VST bridge pipe closed while reading a message.");
            }
            offset += n;
        }
        return true;
    }
}
