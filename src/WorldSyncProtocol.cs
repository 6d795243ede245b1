/*
 * Converts world-sync messages and world snapshots to bytes and back, and decides whether received
 * ones are acceptable. A single message becomes a tag byte followed by MessagePack. Fragment
 * instead Brotli-compresses a message and splits it into Fragment messages that share an operation
 * id, a chunk count and the SHA-256 of the whole compressed body; TryDecodeFragmentedBody decodes
 * such a body. Snapshots are MessagePack compressed with Brotli, and the decoder caps both their
 * compressed and decompressed sizes. Every decode path deserializes with MessagePack's
 * untrusted-data options, runs WorldSyncPlacement.FromWire, passes the result through
 * ValidateEnvelope and ValidateOperation, and turns any exception into false. The remaining
 * helpers merge an adopted snapshot with the owner's own and drop or stand in for items above a
 * peer's kind level.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MessagePack;

namespace PribeZa;

internal static class WorldSyncProtocol
{
    /// <summary>
    /// First byte of every packet; TryDecode rejects a packet whose first byte differs.
    /// </summary>
    public const byte PacketTag = 0x77;
    public const byte CanvasLevel = 1;
    /// <summary>
    /// Encode and Fragment write this into every outgoing message, and ValidateEnvelope rejects any
    /// other value, so messages from another protocol version are dropped.
    /// </summary>
    public const byte Version = 8;
    /// <summary>
    /// Limit on a whole packet including the tag byte, so the MessagePack payload may be at most
    /// 1099 bytes.
    /// </summary>
    public const int MaxPacketBytes = 1100;
    public const int SnapshotChunkBytes = 760;
    /// <summary>
    /// Limit on the compressed snapshot. It is also the ceiling for TotalBytes in every envelope.
    /// </summary>
    public const int MaxSnapshotBytes = 256 * 1024;
    /// <summary>
    /// Limit on the decompressed snapshot, checked while it is being inflated.
    /// </summary>
    public const int MaxSnapshotRawBytes = 4 * 1024 * 1024;
    public const int MaxGroups = 20;
    public const int MaxObjects = 100;
    public const int MaxParticipants = 64;
    /// <summary>
    /// Each fragment carries at most this many compressed bytes. The remaining 400 bytes of a
    /// 1100-byte packet hold the tag and the envelope fields, including the 32-byte hash.
    /// </summary>
    public const int FragmentPayloadBytes = 700;
    /// <summary>
    /// Fragment applies this limit to the compressed message. TryDecodeFragmentedBody applies it to
    /// the decompressed bytes.
    /// </summary>
    public const int MaxFragmentedBytes = 64 * 1024;
    // The wire types are internal: MessagePack 2.x reaches them only through its AllowPrivate
    // resolver (the [MessagePackObject(AllowPrivate = true)] form belongs to 3.x).
    private static readonly MessagePackSerializerOptions WireOptions = MessagePack.Resolvers.StandardResolverAllowPrivate.Options;
    /// <summary>
    /// Adds MessagePack's untrusted-data protections, such as a bounded object graph depth, and is
    /// used for every deserialization of received bytes.
    /// </summary>
    private static readonly MessagePackSerializerOptions UntrustedOptions = WireOptions.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// Throws InvalidDataException instead of truncating when the result would exceed
    /// MaxPacketBytes. Serialization errors also propagate to the caller.
    /// </summary>
    public static byte[] Encode(WorldSyncMessage message)
    {
        // Sets the version on the caller's own object, so the message stays stamped after the
        // call.
        message.ProtocolVersion = Version;
        byte[] payload = MessagePackSerializer.Serialize(WorldSyncPlacement.ForWire(message), WireOptions);
        // Example: a 1100-byte payload gives 1101 bytes with the tag and throws, while a 1099-byte
        // payload fits exactly.
        if (payload.Length + 1 > MaxPacketBytes) throw new InvalidDataException($"world packet too large: {payload.Length + 1}");
        var packet = new byte[payload.Length + 1];
        packet[0] = PacketTag;
        payload.CopyTo(packet, 1);
        return packet;
    }

    /// <summary>
    /// Swallows every exception from Encode, including the size check, and reports failure with an
    /// empty array instead of null.
    /// </summary>
    public static bool TryEncode(WorldSyncMessage message, out byte[] packet)
    {
        try
        {
            packet = Encode(message);
            return true;
        }
        catch (Exception)
        {
            packet = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Each returned packet is a complete Encode packet of kind Fragment. Packets carry only the
    /// sender, the session fields and the chunk data, never an Operation, which matches the rule
    /// ValidateEnvelope applies to fragments.
    /// </summary>
    public static byte[][] Fragment(WorldSyncMessage message)
    {
        message.ProtocolVersion = Version;
        // The message is serialized before it is compressed. The hash below covers the compressed
        // bytes, so a receiver can check the joined chunks before decompressing them.
        byte[] raw = Compress(MessagePackSerializer.Serialize(WorldSyncPlacement.ForWire(message), WireOptions));
        if (raw.Length > MaxFragmentedBytes) throw new InvalidDataException($"world message too large to fragment: {raw.Length}");
        var hash = Hash(raw);
        // The "N" format gives 32 hex digits without dashes, which stays inside the 64-character
        // OperationId limit in ValidateEnvelope.
        var operationId = Guid.NewGuid().ToString("N");
        // This is a ceiling division. Example: 1500 compressed bytes gives (1500 + 699) / 700 = 3
        // chunks of 700, 700 and 100 bytes. Math.Max keeps the count at one or more even for an
        // empty result.
        var count = Math.Max(1, (raw.Length + FragmentPayloadBytes - 1) / FragmentPayloadBytes);
        var packets = new byte[count][];
        for (var index = 0; index < count; index++)
        {
            var offset = index * FragmentPayloadBytes;
            var length = Math.Min(FragmentPayloadBytes, raw.Length - offset);
            var chunk = new byte[length];
            Array.Copy(raw, offset, chunk, 0, length);
            // Each fragment is passed through Encode, so a fragment whose envelope pushes it past
            // MaxPacketBytes throws out of Fragment. No partial array is returned in that case.
            packets[index] = Encode(new WorldSyncMessage
            {
                MessageType = WorldSyncMessageType.Fragment,
                SenderId = message.SenderId,
                SessionId = message.SessionId,
                SessionEpoch = message.SessionEpoch,
                OperationId = operationId,
                ChunkIndex = index,
                ChunkCount = count,
                TotalBytes = raw.Length,
                Payload = chunk,
                Sha256 = hash
            });
        }
        return packets;
    }

    private static byte[] Compress(byte[] raw)
    {
        using var output = new MemoryStream();
        // The inner using disposes the BrotliStream, which writes its final block, before ToArray
        // reads the buffer. leaveOpen keeps the MemoryStream readable after that dispose.
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest, leaveOpen: true)) brotli.Write(raw);
        return output.ToArray();
    }

    /// <summary>
    /// Expects the Brotli body that Fragment produced. It returns a fully validated message, or
    /// false with message possibly left set to a partly decoded value.
    /// </summary>
    public static bool TryDecodeFragmentedBody(ReadOnlySpan<byte> body, out WorldSyncMessage message)
    {
        message = null;
        try
        {
            using var input = new MemoryStream(body.ToArray(), writable: false);
            using var brotli = new BrotliStream(input, CompressionMode.Decompress);
            using var raw = new MemoryStream();
            var pool = ArrayPool<byte>.Shared;
            // ArrayPool may hand back a larger array than 8192 bytes. The loop reads up to
            // read.Length, and the buffer is returned in finally even on early exit.
            var read = pool.Rent(8192);
            try
            {
                int read_;
                while ((read_ = brotli.Read(read, 0, read.Length)) > 0)
                {
                    raw.Write(read, 0, read_);
                    // The size is checked after each write, so at most one buffer beyond
                    // MaxFragmentedBytes is held before decoding stops.
                    if (raw.Length > MaxFragmentedBytes) return false;
                }
            }
            finally { pool.Return(read); }
            message = MessagePackSerializer.Deserialize<WorldSyncMessage>(raw.ToArray(), UntrustedOptions);
            WorldSyncPlacement.FromWire(message.Operation);
            // A body that decodes to another Fragment is refused, so fragments cannot nest.
            return message.MessageType != WorldSyncMessageType.Fragment && ValidateEnvelope(message);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles one unfragmented packet made by Encode: the tag byte, then MessagePack.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> packet, out WorldSyncMessage message)
    {
        message = null;
        // Two bytes is the minimum, so there is at least one payload byte after the tag. Oversized
        // packets are rejected before any deserialization work.
        if (packet.Length < 2 || packet.Length > MaxPacketBytes || packet[0] != PacketTag) return false;
        try
        {
            message = MessagePackSerializer.Deserialize<WorldSyncMessage>(packet[1..].ToArray(), UntrustedOptions);
            // Runs on the decoded operation before validation, mirroring ForWire on the encode
            // side.
            WorldSyncPlacement.FromWire(message.Operation);
            return ValidateEnvelope(message);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The checks run in order and stop at the first failure. A null string field makes the Length
    /// access throw; the decode paths catch that and return false.
    /// </summary>
    public static bool ValidateEnvelope(WorldSyncMessage message)
    {
        // This is the same version that Encode stamps.
        if (message == null || message.ProtocolVersion != Version) return false;
        // Rejects numeric message types that have no enum member.
        if (!Enum.IsDefined(message.MessageType)) return false;
        if (message.SenderId.Length is < 1 or > 180 ||
            message.SessionId.Length > 64 ||
            message.OperationId.Length > 64 ||
            message.WorldId.Length > 64 ||
            message.ActivationProof.Length > 512 ||
            message.ControllerUserId.Length > 180) return false;
        // An activation request needs a world and a proof. A commit also needs a controller, a
        // session and an epoch of 1 or more.
        if (message.MessageType == WorldSyncMessageType.WorldActivationRequest &&
            (string.IsNullOrWhiteSpace(message.WorldId) || string.IsNullOrWhiteSpace(message.ActivationProof))) return false;
        if (message.MessageType == WorldSyncMessageType.WorldActivationCommit &&
            (string.IsNullOrWhiteSpace(message.WorldId) || string.IsNullOrWhiteSpace(message.ControllerUserId) ||
             string.IsNullOrWhiteSpace(message.SessionId) || message.SessionEpoch <= 0)) return false;
        // Prepare and commit share one plan shape. A prepare must leave the start time at 0, while
        // a commit must set a positive start time and an activation proof.
        if (message.MessageType is WorldSyncMessageType.SceneSwitchPrepare or WorldSyncMessageType.SceneSwitchCommit)
        {
            if (message.SceneSwitch == null || !ValidateSceneSwitchPlan(message.SceneSwitch)) return false;
            if (message.MessageType == WorldSyncMessageType.SceneSwitchPrepare && message.SceneSwitch.StartUnixMilliseconds != 0) return false;
            if (message.MessageType == WorldSyncMessageType.SceneSwitchCommit &&
                (message.SceneSwitch.StartUnixMilliseconds <= 0 || string.IsNullOrWhiteSpace(message.SceneSwitch.ActivationProof))) return false;
        }
        if (message.MessageType == WorldSyncMessageType.SceneSwitchReady &&
            (string.IsNullOrWhiteSpace(message.OperationId) || message.OperationId.Length > 64)) return false;
        if (message.MessageType == WorldSyncMessageType.OpenWindowRequest && string.IsNullOrWhiteSpace(message.OperationId)) return false;
        // Replaces a null list with an empty one on the message itself, so code after validation
        // can read Participants without a null check.
        message.Participants ??= Array.Empty<string>();
        if (message.Participants.Length > MaxParticipants ||
            message.Participants.Any(x => x == null || x.Length is < 1 or > 180)) return false;
        if (message.MessageType == WorldSyncMessageType.ControllerHandoff &&
            (string.IsNullOrWhiteSpace(message.SessionId) || string.IsNullOrWhiteSpace(message.ControllerUserId) ||
             message.SessionEpoch <= 0 || message.SessionRevision < 0)) return false;
        // The && applies after the whole or-pattern, so each of the three kinds needs a SessionId.
        if (message.MessageType is WorldSyncMessageType.ControllerTakeoverRequest
            or WorldSyncMessageType.ControllerTakeoverVote
            or WorldSyncMessageType.ControllerReclaim && string.IsNullOrWhiteSpace(message.SessionId)) return false;
        // A fragment must have an index below its count, 1 to 700 payload bytes, a 32-byte SHA-256
        // digest and no Operation. TotalBytes must be between 1 and MaxFragmentedBytes.
        if (message.MessageType == WorldSyncMessageType.Fragment &&
            (string.IsNullOrWhiteSpace(message.OperationId) || message.ChunkCount <= 0 || message.ChunkIndex >= message.ChunkCount ||
             message.TotalBytes <= 0 || message.TotalBytes > MaxFragmentedBytes || message.Payload.Length == 0 ||
             message.Payload.Length > FragmentPayloadBytes || message.Sha256.Length != 32 || message.Operation != null)) return false;
        // These limits apply to every message type, fragment or not. The count may be 0 to 512,
        // and TotalBytes may not exceed MaxSnapshotBytes.
        if (message.ChunkCount is < 0 or > 512 || message.ChunkIndex is < 0 || message.ChunkIndex > message.ChunkCount ||
            message.TotalBytes is < 0 or > MaxSnapshotBytes) return false;
        // A message without an operation passes at this point. Otherwise the operation decides the
        // result.
        return message.Operation == null || ValidateOperation(message.Operation);
    }

    /// <summary>
    /// A transition other than None needs at least 100 ms, so None with 0 ms passes while any other
    /// transition with 50 ms fails. Every plan is capped at 5000 ms.
    /// </summary>
    public static bool ValidateSceneSwitchPlan(WorldSceneSwitchPlan plan) =>
        plan != null &&
        plan.RequestId.Length is > 0 and <= 64 &&
        plan.TargetWorldId.Length is > 0 and <= 64 &&
        plan.TargetRevision >= 0 &&
        WorldVisualTransitions.IsConcrete(plan.Transition) &&
        plan.DurationMilliseconds is >= 0 and <= 5000 &&
        (plan.Transition == WorldVisualTransition.None || plan.DurationMilliseconds >= 100) &&
        plan.StartUnixMilliseconds >= 0 &&
        plan.ActivationProof.Length <= 512;

    /// <summary>
    /// First checks the rules shared by all kinds: a defined kind, finite geometry and capped field
    /// lengths. Then it applies kind-specific rules. Some kinds build a probe item with
    /// WorldItemFactory and apply the received JSON to it.
    /// </summary>
    public static bool ValidateOperation(WorldSyncOperation operation)
    {
        if (operation == null || !Enum.IsDefined(operation.Kind)) return false;
        if (!Finite(operation.X) || !Finite(operation.Y) || !Finite(operation.Width) || !Finite(operation.Height)) return false;
        // The JSON limits count UTF-8 bytes rather than characters, 8 KiB for configuration and 1
        // KiB for runtime state, so non-ASCII text reaches the limit sooner.
        if (operation.ObjectId.Length > 64 ||
            operation.TargetUserId.Length > 180 ||
            operation.AuthorUserId.Length > 180 ||
            operation.GroupId.Length > 64 ||
            operation.BackgroundId.Length > 64 ||
            operation.AssetId.Length > 64 ||
            operation.AssetSha256.Length > 64 ||
            operation.AssetReference.Length > 300 ||
            operation.DisplayName.Length > 128 ||
            operation.OriginalFileName.Length > 260 ||
            System.Text.Encoding.UTF8.GetByteCount(operation.ConfigurationJson) > 8 * 1024 ||
            System.Text.Encoding.UTF8.GetByteCount(operation.RuntimeStateJson) > 1024) return false;
        // SortOrder must be a valid group slot from 0 to MaxGroups - 1, which is 19.
        if (operation.Hotkey is < 0 or > 9 || operation.SortOrder is < 0 or > MaxGroups - 1) return false;
        if (operation.Rotation is { } rotation && !WorldObjectTransform.IsValidRotation(rotation)) return false;
        if (operation.Flip is { } flip && !WorldObjectTransform.IsValidFlip(flip)) return false;
        if (operation.Kind == WorldSyncOperationKind.ScenePostProcessUpsert)
        {
            var set = operation.PostProcessSet;
            if (set == null || set.IsStandard || !WorldPostProcessRules.IsValidId(set.Id) || set.Name.Length is < 1 or > 32 || set.Revision < 0) return false;
            // Normalization is run on the Copy() result rather than on set. Any exception it
            // raises propagates to the caller, and the decode paths turn that into false.
            set.Copy().Settings.Normalize();
        }
        // The "fx_standard" id cannot be removed, in the same way that Upsert refuses a standard
        // set.
        if (operation.Kind == WorldSyncOperationKind.ScenePostProcessRemove &&
            (!WorldPostProcessRules.IsValidId(operation.ObjectId) || operation.ObjectId == "fx_standard")) return false;
        if (operation.Kind == WorldSyncOperationKind.ScenePostProcessReorder)
        {
            // A reorder lists 1 to 16 valid ids, and no id may appear twice under ordinal
            // comparison.
            if (operation.PostProcessOrder.Length is < 1 or > 16 ||
                operation.PostProcessOrder.Any(x => !WorldPostProcessRules.IsValidId(x)) ||
                operation.PostProcessOrder.Distinct(StringComparer.Ordinal).Count() != operation.PostProcessOrder.Length) return false;
        }
        if (operation.Kind == WorldSyncOperationKind.ScenePostProcessActivate &&
            (operation.PostProcessSet == null || !WorldPostProcessRules.IsValidId(operation.PostProcessSet.Id) || operation.ApplyAtUnixMilliseconds <= 0)) return false;
        if (operation.Kind == WorldSyncOperationKind.ObjectMove || operation.Kind == WorldSyncOperationKind.ObjectResize ||
            operation.Kind == WorldSyncOperationKind.AvatarTransform || operation.Kind == WorldSyncOperationKind.ItemMove ||
            operation.Kind == WorldSyncOperationKind.ItemResize)
        {
            var avatar = operation.Kind == WorldSyncOperationKind.AvatarTransform;
            // Avatars get a larger receive area and size limits than objects and items.
            var area = avatar ? WorldCanvasRules.ReceiveAvatarArea : WorldCanvasRules.ReceiveObjectArea;
            var maxWidth = avatar ? 25920d : 3840d;
            var maxHeight = avatar ? 6480d : 2160d;
            // A position may lie one full maximum size beyond the left or top edge. Example for an
            // object: X = area.Left - 3840 passes, while X = area.Left - 3841 fails whatever its
            // width.
            if (operation.Width < 16 || operation.Height < 16 ||
                operation.Width > maxWidth || operation.Height > maxHeight ||
                operation.X < area.Left - maxWidth || operation.Y < area.Top - maxHeight ||
                operation.X > area.Right || operation.Y > area.Bottom) return false;
        }
        // An added object needs ids, an asset path that passes IsSafeRelativeAssetReference, and
        // positive source dimensions.
        if (operation.Kind == WorldSyncOperationKind.ObjectAdd &&
            (string.IsNullOrWhiteSpace(operation.ObjectId) || string.IsNullOrWhiteSpace(operation.AssetId) ||
             !IsSafeRelativeAssetReference(operation.AssetReference) || operation.SourceWidth <= 0 || operation.SourceHeight <= 0)) return false;
        if (operation.Kind == WorldSyncOperationKind.ItemAdd)
        {
            if (string.IsNullOrWhiteSpace(operation.ObjectId) || !WorldItemRules.IsValidKind(operation.ItemKind)) return false;
            // Reject payloads a handler could not restore.
            var probe = WorldItemFactory.Create(operation.ItemKind, operation.ObjectId, new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
            if (!WorldItemSerializer.TryApplyConfiguration(probe, operation.ConfigurationJson) ||
                !WorldItemSerializer.TryApplyRuntime(probe, operation.RuntimeStateJson)) return false;
        }
        // Every item-targeted kind needs an ObjectId. Configure and Runtime also check that their
        // JSON applies to a fresh probe item of the claimed kind.
        if (operation.Kind == WorldSyncOperationKind.ItemConfigure || operation.Kind == WorldSyncOperationKind.ItemInput ||
            operation.Kind == WorldSyncOperationKind.ItemRuntime || operation.Kind == WorldSyncOperationKind.ItemDelete ||
            operation.Kind == WorldSyncOperationKind.ItemVisibility || operation.Kind == WorldSyncOperationKind.ItemGameInput ||
            operation.Kind == WorldSyncOperationKind.ItemButton)
        {
            if (string.IsNullOrWhiteSpace(operation.ObjectId)) return false;
            if (operation.Kind == WorldSyncOperationKind.ItemConfigure)
            {
                if (!WorldItemRules.IsValidKind(operation.ItemKind)) return false;
                var probe = WorldItemFactory.Create(operation.ItemKind, operation.ObjectId);
                if (!WorldItemSerializer.TryApplyConfiguration(probe, operation.ConfigurationJson)) return false;
            }
            if (operation.Kind == WorldSyncOperationKind.ItemRuntime)
            {
                if (!WorldItemRules.IsValidKind(operation.ItemKind)) return false;
                var probe = WorldItemFactory.Create(operation.ItemKind, operation.ObjectId);
                if (!WorldItemSerializer.TryApplyRuntime(probe, operation.RuntimeStateJson)) return false;
            }
            // Game input needs a target user, X and Y within [0, 1], and an action in DisplayName
            // that the item kind accepts. Setlist, MvLyrics and Browser delegate to their own
            // parsers, and any other kind is refused.
            if (operation.Kind == WorldSyncOperationKind.ItemGameInput &&
                (string.IsNullOrWhiteSpace(operation.TargetUserId) || operation.X is < 0 or > 1 || operation.Y is < 0 or > 1 ||
                 !(operation.ItemKind switch
                 {
                     WorldItemKind.Breakout => operation.DisplayName.Length == 0 || operation.DisplayName is "start" or "reset",
                     WorldItemKind.TicTacToe => operation.DisplayName is "start" or "place" or "reset",
                     WorldItemKind.Othello => operation.DisplayName is "start" or "place" or "reset" or "undo",
                     WorldItemKind.Pong => operation.DisplayName is "move" or "leave" or "start" or "reset",
                     WorldItemKind.Cheers => operation.DisplayName is "cheers" or "drink" or "pin" or "unpin" or "move" or "size" or "leave",
                     WorldItemKind.Counter => operation.DisplayName is "increment" or "reset",
                     WorldItemKind.Roulette => operation.DisplayName == "spin",
                     WorldItemKind.Buzzer => operation.DisplayName is "press" or "reset",
                     WorldItemKind.Setlist => WorldSetlistRequest.TryParse(operation, out _, out _),
                     WorldItemKind.MvLyrics => operation.DisplayName is "cue" && WorldMvLyricsCueRequest.TryParse(operation.RuntimeStateJson, out _) ||
                                              operation.DisplayName is "rec" && WorldMvLyricsRecordRequest.TryParse(operation.RuntimeStateJson, out _),
                     WorldItemKind.Browser => WorldBrowserInput.TryParse(operation, out _, out _, out _, out _),
                     _ => false
                 }))) return false;
        }
        if (operation.Kind == WorldSyncOperationKind.SongAnalysis)
        {
            // Playback position and band start are limited to 0 to 86400 seconds. The tempo is
            // limited to 0 to 200, and the beat offset to 0 to 10.
            if (!double.IsFinite(operation.SongPlaybackSeconds) || operation.SongPlaybackSeconds is < 0 or > 86400) return false;
            if (!float.IsFinite(operation.SongBpm) || operation.SongBpm is < 0 or > 200) return false;
            if (!float.IsFinite(operation.SongBeatOffset) || operation.SongBeatOffset is < 0 or > 10) return false;
            if (operation.SongMood > 5) return false;
            if (operation.DisplayName.Length > 64) return false;
            if (operation.SongBands is { } bands)
            {
                // Band data must come in whole groups of four, up to 328 values, which is 82
                // groups.
                if (bands.Length > 328) return false;
                if (bands.Length % 4 != 0) return false;
            }
            if (!double.IsFinite(operation.SongBandsStart) || operation.SongBandsStart is < 0 or > 86400) return false;
        }
        // An empty AssetReference is allowed here, unlike ObjectAdd; only a non-empty value must
        // pass the path check.
        if (operation.Kind == WorldSyncOperationKind.BackgroundSet &&
            !string.IsNullOrEmpty(operation.AssetReference) &&
            !IsSafeRelativeAssetReference(operation.AssetReference)) return false;
        if (operation.Kind == WorldSyncOperationKind.AvatarTransform && string.IsNullOrWhiteSpace(operation.TargetUserId)) return false;
        // A null GrooveStyle or VoiceReaction passes, because the lifted comparison null > 32 is
        // false.
        if (operation.Kind == WorldSyncOperationKind.AvatarGroove &&
            (string.IsNullOrWhiteSpace(operation.TargetUserId) ||
             !WorldAvatarGrooveRules.TryParse(operation.DisplayName, out _) ||
             operation.GrooveStyle?.Length > 32 ||
             operation.VoiceReaction?.Length > 32 ||
             !WorldAvatarGrooveWire.IsValidAmount(operation.GrooveAmount) ||
             !WorldAvatarGrooveWire.IsValidAmount(operation.VoiceReactionAmount))) return false;
        if (operation.Kind == WorldSyncOperationKind.AvatarVisibility && string.IsNullOrWhiteSpace(operation.TargetUserId)) return false;
        // Both cursor coordinates are bounded by 3840, and the button must be exactly "left" or
        // "right".
        if (operation.Kind == WorldSyncOperationKind.MouseCursor &&
            (string.IsNullOrWhiteSpace(operation.TargetUserId) || operation.X is < 0 or > 3840 || operation.Y is < 0 or > 3840 ||
             operation.DisplayName is not ("left" or "right"))) return false;
        if ((operation.Kind == WorldSyncOperationKind.ObjectVisibility || operation.Kind == WorldSyncOperationKind.ObjectZOrder ||
             operation.Kind == WorldSyncOperationKind.ObjectHotkey || operation.Kind == WorldSyncOperationKind.ObjectRename) &&
             string.IsNullOrWhiteSpace(operation.ObjectId)) return false;
        if ((operation.Kind == WorldSyncOperationKind.GroupConfigure || operation.Kind == WorldSyncOperationKind.GroupDelete ||
             operation.Kind == WorldSyncOperationKind.GroupVisibility))
        {
            if (string.IsNullOrWhiteSpace(operation.GroupId)) return false;
            // Only GroupConfigure needs a display name, from 1 to 64 characters. Delete and
            // visibility need only the group id.
            if (operation.Kind == WorldSyncOperationKind.GroupConfigure && (string.IsNullOrWhiteSpace(operation.DisplayName) || operation.DisplayName.Length > 64)) return false;
        }
        if ((operation.Kind == WorldSyncOperationKind.BackgroundMove || operation.Kind == WorldSyncOperationKind.BackgroundVisibility) &&
            string.IsNullOrWhiteSpace(operation.ObjectId)) return false;
        if (operation.Kind == WorldSyncOperationKind.SettingsSet)
        {
            // BackgroundParallax and BackgroundViewZoom may be null, but when present they must be
            // finite.
            if (!WorldSettingsRules.IsSupportedResolution(operation.OutputWidth, operation.OutputHeight) ||
                !WorldSettingsRules.IsSupportedSyncFps(operation.SyncFps) ||
                !WorldSettingsRules.IsValidAvatarInitialHeight(operation.AvatarInitialHeight) ||
                !WorldSettingsRules.IsValidMicLevelMeterPosition(operation.MicLevelMeterPosition) ||
                operation.BackgroundParallax is { } parallax && !double.IsFinite(parallax) ||
                operation.BackgroundViewZoom is { } zoom && !double.IsFinite(zoom) ||
                !WorldSyncCanvasSettings.IsValid(operation)) return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the counts before compressing and the size after, throwing InvalidDataException in
    /// either case. Nothing is truncated or dropped.
    /// </summary>
    public static byte[] SerializeSnapshot(WorldSyncSnapshot snapshot)
    {
        if (snapshot.Objects.Length > MaxObjects) throw new InvalidDataException("too many world objects");
        if (snapshot.Items.Length > MaxObjects) throw new InvalidDataException("too many world items");
        if (snapshot.Groups.Length > MaxGroups) throw new InvalidDataException("too many world groups");
        var compressed = CompressSnapshot(snapshot);
        if (compressed.Length > MaxSnapshotBytes)
        {
            // Integer division rounds down, so 300000 bytes reads as 292KB > 256KB.
            throw new InvalidDataException($"world snapshot too large ({compressed.Length / 1024}KB > {MaxSnapshotBytes / 1024}KB)");
        }
        return compressed;
    }

    /// <summary>
    /// Compresses the whole snapshot to measure it, applying neither count nor size limits, so a
    /// caller can compare the result with MaxSnapshotBytes before sending.
    /// </summary>
    public static int MeasureSnapshotBytes(WorldSyncSnapshot snapshot) => CompressSnapshot(snapshot).Length;

    private static byte[] CompressSnapshot(WorldSyncSnapshot snapshot)
    {
        byte[] raw = MessagePackSerializer.Serialize(WorldSyncPlacement.ForWire(snapshot), WireOptions);
        using var output = new MemoryStream();
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest, leaveOpen: true)) brotli.Write(raw);
        return output.ToArray();
    }

    /// <summary>
    /// Returns false on bad input rather than throwing. Unlike the encode side, it drops item
    /// additions of unknown kind and then validates every remaining entry.
    /// </summary>
    public static bool TryDeserializeSnapshot(ReadOnlySpan<byte> compressed, out WorldSyncSnapshot snapshot)
    {
        snapshot = null;
        // Empty input or input over the compressed limit is rejected before decompression starts.
        if (compressed.Length == 0 || compressed.Length > MaxSnapshotBytes) return false;
        try
        {
            using var input = new MemoryStream(compressed.ToArray(), writable: false);
            using var brotli = new BrotliStream(input, CompressionMode.Decompress);
            using var raw = new MemoryStream();
            var pool = ArrayPool<byte>.Shared;
            var read = pool.Rent(8192);
            try
            {
                int read_;
                while ((read_ = brotli.Read(read, 0, read.Length)) > 0)
                {
                    raw.Write(read, 0, read_);
                    // Stops inflating once 4 MiB is exceeded.
                    if (raw.Length > MaxSnapshotRawBytes) return false;
                }
            }
            finally { pool.Return(read); }
            snapshot = MessagePackSerializer.Deserialize<WorldSyncSnapshot>(raw.ToArray(), UntrustedOptions);
            if (snapshot.Objects.Length > MaxObjects) return false;
            if (snapshot.Items.Length > MaxObjects) return false;
            if (snapshot.Groups.Length > MaxGroups) return false;
            // Up to 192 avatar entries are allowed, each of which must be a transform, groove or
            // cursor operation.
            if (snapshot.Avatars.Length > 192) return false;
            foreach (var avatar in snapshot.Avatars)
            {
                if (avatar.Kind is not WorldSyncOperationKind.AvatarTransform
                    and not WorldSyncOperationKind.AvatarGroove
                    and not WorldSyncOperationKind.MouseCursor)
                    return false;
            }
            // ItemAdd entries with an unknown kind are filtered out rather than failing the
            // snapshot, so a snapshot from a client with newer item kinds still loads.
            if (snapshot.Items.Any(x => x.Kind == WorldSyncOperationKind.ItemAdd && !WorldItemRules.IsValidKind(x.ItemKind)))
            {
                snapshot.Items = snapshot.Items.Where(x => x.Kind != WorldSyncOperationKind.ItemAdd || WorldItemRules.IsValidKind(x.ItemKind)).ToArray();
            }
            // Placement conversion runs on objects, items and avatars before validation. Groups,
            // the background and the settings are validated as they arrive.
            foreach (var operation in snapshot.Objects) WorldSyncPlacement.FromWire(operation);
            foreach (var operation in snapshot.Items) WorldSyncPlacement.FromWire(operation);
            foreach (var operation in snapshot.Avatars) WorldSyncPlacement.FromWire(operation);
            foreach (var operation in snapshot.Objects) if (!ValidateOperation(operation)) return false;
            foreach (var operation in snapshot.Avatars) if (!ValidateOperation(operation)) return false;
            foreach (var operation in snapshot.Items) if (!ValidateOperation(operation)) return false;
            // Every group entry must be a valid GroupConfigure operation.
            foreach (var operation in snapshot.Groups) if (operation.Kind != WorldSyncOperationKind.GroupConfigure || !ValidateOperation(operation)) return false;
            // Both entries are required, because ValidateOperation returns false for null.
            return ValidateOperation(snapshot.Background) && ValidateOperation(snapshot.Settings);
        }
        catch { return false; }
    }

    /// <summary>
    /// Covers 12 kinds: renaming the world, settings, group changes, background move and
    /// visibility, and the post-process operations.
    /// </summary>
    public static bool IsOwnerOnlyKind(WorldSyncOperationKind kind) => kind
        is WorldSyncOperationKind.WorldRename
        or WorldSyncOperationKind.SettingsSet
        or WorldSyncOperationKind.GroupConfigure or WorldSyncOperationKind.GroupDelete or WorldSyncOperationKind.GroupVisibility
        or WorldSyncOperationKind.BackgroundMove or WorldSyncOperationKind.BackgroundVisibility
        or WorldSyncOperationKind.ScenePostProcessUpsert or WorldSyncOperationKind.ScenePostProcessRemove or WorldSyncOperationKind.ScenePostProcessReorder or WorldSyncOperationKind.ScenePostProcessBypass or WorldSyncOperationKind.ScenePostProcessActivate;

    /// Carries the owner-only parts of the own snapshot over into an adopted snapshot.
    internal static void KeepOwnerOnlyParts(WorldSyncSnapshot adopted, WorldSyncSnapshot own, byte adoptedKindLevel = byte.MaxValue)
    {
        // This runs first, while adopted still holds its own items, so owner items of higher kinds
        // are inserted before the group ids are reconciled below.
        KeepItemsUnknownToStandIn(adopted, own, adoptedKindLevel);
        adopted.WorldName = own.WorldName;
        adopted.Settings = own.Settings;
        adopted.Groups = own.Groups;
        adopted.PostProcess = own.PostProcess;
        adopted.PostProcessBypass = own.PostProcessBypass;
        // An adopted object's saved group may no longer exist in the owner's snapshot; re-home it rather
        // than leaving a reference to nothing.
        var groups = new System.Collections.Generic.HashSet<string>(own.Groups.Select(g => g.GroupId), StringComparer.Ordinal);
        var ownGroup = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first entry for a duplicated ObjectId, and a null GroupId is stored as
        // "".
        foreach (var object_ in own.Objects.Concat(own.Items)) ownGroup.TryAdd(object_.ObjectId, object_.GroupId ?? "");
        foreach (var object_ in adopted.Objects.Concat(adopted.Items))
            object_.GroupId = ownGroup.TryGetValue(object_.ObjectId, out var ownerGroup) ? ownerGroup
                : groups.Contains(object_.GroupId ?? "") ? object_.GroupId ?? "" : "";
    }

    /// <summary>
    /// Adds the owner's items whose kind byte exceeds adoptedKindLevel and that adopted lacks. Each
    /// one is placed right after the item that precedes it in the owner's order.
    /// </summary>
    internal static void KeepItemsUnknownToStandIn(WorldSyncSnapshot adopted, WorldSyncSnapshot own, byte adoptedKindLevel)
    {
        // With the default level 255 no kind byte can exceed it, so nothing changes.
        if (!own.Items.Any(x => (byte)x.ItemKind > adoptedKindLevel)) return;
        var known = new System.Collections.Generic.HashSet<string>(adopted.Items.Select(x => x.ObjectId), StringComparer.Ordinal);
        var items = adopted.Items.ToList();
        string previous = null;
        foreach (var item in own.Items)
        {
            if ((byte)item.ItemKind > adoptedKindLevel && known.Add(item.ObjectId))
            {
                // Example: own [a(1), b(9), c(1)], level 5, adopted [a, c]. Here b follows a, so
                // it goes in at a's index + 1, giving [a, b, c]. If previous is not in the list,
                // FindIndex returns -1 and insertion is 0.
                var insertion = previous == null ? 0 : items.FindIndex(x => x.ObjectId == previous) + 1;
                // Insertion stops once the list holds MaxObjects items. The remaining higher-kind
                // owner items are then left out.
                if (items.Count >= MaxObjects) break;
                items.Insert(Math.Clamp(insertion, 0, items.Count), item);
            }
            // previous advances only to ids that now exist in the adopted list, whether original
            // or inserted, so later insertions land after them.
            if (known.Contains(item.ObjectId)) previous = item.ObjectId;
        }
        adopted.Items = items.ToArray();
    }

    /// The peer kind level an operation needs; zero when it needs none.
    public static byte RequiredKindLevel(WorldSyncOperation operation) =>
        operation?.Kind is WorldSyncOperationKind.ItemAdd or WorldSyncOperationKind.ItemConfigure
            or WorldSyncOperationKind.ItemRuntime or WorldSyncOperationKind.ItemGameInput
            ? (byte)operation.ItemKind
            : (byte)0;

    /// Stands in for an item placement a peer's client cannot interpret: visible, no name or position.
    public static WorldSyncOperation LegacyPlaceholder(WorldSyncOperation operation) =>
        new()
        {
            Kind = WorldSyncOperationKind.ItemVisibility,
            ObjectId = operation.ObjectId,
            AuthorUserId = operation.AuthorUserId,
            IsVisible = true
        };

    /// Drops every item above the given kind level from the snapshot.
    public static WorldSyncSnapshot ForKindLevel(WorldSyncSnapshot snapshot, byte kindLevel)
    {
        // Returns the same instance either way, and when items are dropped it modifies the
        // caller's snapshot rather than a copy.
        if (!snapshot.Items.Any(x => (byte)x.ItemKind > kindLevel)) return snapshot;
        snapshot.Items = snapshot.Items.Where(x => (byte)x.ItemKind <= kindLevel).ToArray();
        return snapshot;
    }

    /// <summary>
    /// Produces the 32-byte SHA-256 digest that fragment envelopes must carry.
    /// </summary>
    public static byte[] Hash(ReadOnlySpan<byte> data) => System.Security.Cryptography.SHA256.HashData(data);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Requires a path that starts with exactly one "/" and contains no "..", no backslash and no
    /// "://". So "/assets/a.png" passes, while "assets/a.png" and "//host/a" fail.
    /// </summary>
    private static bool IsSafeRelativeAssetReference(string value) =>
        value.StartsWith("/", StringComparison.Ordinal) &&
        !value.StartsWith("//", StringComparison.Ordinal) &&
        !value.Contains("..", StringComparison.Ordinal) &&
        !value.Contains('\\') &&
        !value.Contains("://", StringComparison.OrdinalIgnoreCase);
}
