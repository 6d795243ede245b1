/*
 * Defines the MessagePack records that world sync sends (operation, snapshot, message) and static
 * helpers that write and read their optional fields. WorldSyncPlacement adapts coordinates for the
 * wire: ToWireInPlace squeezes X, Y and avatar size into older ranges and keeps the full values in
 * the nullable ExtendedX/Y and WideX/Y fields, and FromWire puts them back and clears those
 * fields. ForWire rewrites a serialize-deserialize copy, so the caller's message or snapshot keeps
 * its full-range values. The groove, canvas, view and orientation helpers each pair a writer that
 * fills nullable fields with a reader that falls back to a current value or a default when a field
 * is absent or fails validation.
 */
using MessagePack;

namespace PribeZa;

/// <summary>
/// One flat record serves every operation kind, and each kind uses only some fields. The Key
/// numbers fix each field's position in the MessagePack array, so renumbering or reusing a key
/// changes the wire format. Keys 51 onward are nullable so that readers can tell an absent value
/// from zero and keep their current setting.
/// </summary>
[MessagePackObject]
internal sealed class WorldSyncOperation
{
    [Key(0)] public WorldSyncOperationKind Kind { get; set; }
    [Key(1)] public string ObjectId { get; set; } = "";
    [Key(2)] public string TargetUserId { get; set; } = "";
    [Key(3)] public double X { get; set; }
    [Key(4)] public double Y { get; set; }
    [Key(5)] public double Width { get; set; }
    [Key(6)] public double Height { get; set; }
    [Key(7)] public byte ColorA { get; set; }
    [Key(8)] public byte ColorR { get; set; }
    [Key(9)] public byte ColorG { get; set; }
    [Key(10)] public byte ColorB { get; set; }
    [Key(11)] public string BackgroundId { get; set; } = "";
    [Key(12)] public string AssetId { get; set; } = "";
    [Key(13)] public string AssetSha256 { get; set; } = "";
    [Key(14)] public string AssetReference { get; set; } = "";
    [Key(15)] public string DisplayName { get; set; } = "";
    [Key(16)] public int SourceWidth { get; set; }
    [Key(17)] public int SourceHeight { get; set; }
    [Key(18)] public int ZIndex { get; set; }
    [Key(19)] public bool IsVisible { get; set; } = true;
    [Key(20)] public int OutputWidth { get; set; } = 1920;
    [Key(21)] public int OutputHeight { get; set; } = 1080;
    [Key(22)] public int SyncFps { get; set; }
    [Key(23)] public int AvatarInitialHeight { get; set; } = 256;
    [Key(24)] public bool OwnerCanMoveAllAvatars { get; set; } = true;
    [Key(25)] public bool MembersCanMoveAllAvatars { get; set; }
    [Key(26)] public string OriginalFileName { get; set; } = "";
    [Key(27)] public bool ShowMicLevelMeters { get; set; }
    [Key(28)] public WorldMicLevelMeterPosition MicLevelMeterPosition { get; set; }
    [Key(29)] public WorldItemKind ItemKind { get; set; }
    [Key(30)] public string ConfigurationJson { get; set; } = "";
    [Key(31)] public string RuntimeStateJson { get; set; } = "";
    [Key(32)] public bool ShowStatusOverlays { get; set; } = true;
    [Key(33)] public byte SongMood { get; set; }
    [Key(34)] public float SongBpm { get; set; }
    [Key(35)] public float SongBeatOffset { get; set; }
    [Key(36)] public double SongPlaybackSeconds { get; set; }
    [Key(37)] public bool SongPlaying { get; set; }
    [Key(38)] public byte[] SongBands { get; set; }
    [Key(39)] public double SongBandsStart { get; set; }
    [Key(40)] public bool IsLocked { get; set; }
    [Key(41)] public string OwnerItemId { get; set; } = "";
    [Key(42)] public bool IsBroadcastMode { get; set; }
    [Key(43)] public string AuthorUserId { get; set; } = "";
    [Key(44)] public string GroupId { get; set; } = "";
    [Key(45)] public int Hotkey { get; set; }
    [Key(46)] public int SortOrder { get; set; }
    [Key(47)] public WorldScenePostProcessSet PostProcessSet { get; set; }
    [Key(48)] public string[] PostProcessOrder { get; set; } = [];
    [Key(49)] public long ApplyAtUnixMilliseconds { get; set; }
    [Key(50)] public bool PostProcessBypass { get; set; }
    [Key(51)] public double? Rotation { get; set; }
    [Key(52)] public byte? Flip { get; set; }
    [Key(53)] public bool? AllowViewZoom { get; set; }
    [Key(54)] public byte? BackgroundViewMode { get; set; }
    [Key(55)] public double? BackgroundParallax { get; set; }
    [Key(56)] public double? BackgroundViewZoom { get; set; }
    /// <summary>
    /// ExtendedX/Y and WideX/Y are filled only by WorldSyncPlacement.ToWireInPlace. FromWire sets
    /// them back to null after reading them.
    /// </summary>
    [Key(57)] public double? ExtendedX { get; set; }
    [Key(58)] public double? ExtendedY { get; set; }
    [Key(59)] public double? WideX { get; set; }
    [Key(60)] public double? WideY { get; set; }
    [Key(61)] public string GrooveStyle { get; set; }
    [Key(62)] public string VoiceReaction { get; set; }
    [Key(63)] public int? GrooveAmount { get; set; }
    [Key(64)] public int? VoiceReactionAmount { get; set; }
    [Key(65)] public bool? BlockAvatarMotion { get; set; }
    [Key(66)] public int? CanvasWidth { get; set; }
    [Key(67)] public int? CanvasHeight { get; set; }
    [Key(68)] public int? OutputShortSide { get; set; }
    [Key(69)] public bool? KeyboardWalk { get; set; }
    [Key(70)] public string YouTubeSettingsJson { get; set; }
}

// WorldMvLyricsCueWire is in WorldMvLyricsCueWire.cs (it needs the MV lyrics item).

internal static class WorldAvatarGrooveWire
{
    public const int MaxStyleLength = 32;

    /// <summary>
    /// Builds an AvatarGroove operation. DisplayName always holds the legacy name, and GrooveStyle
    /// is set only when the storage name differs from it, so a reader that parses only DisplayName
    /// still gets a groove. Both amounts are passed through WorldAvatarMotionAmount.Clamp before
    /// sending.
    /// </summary>
    public static WorldSyncOperation Operation(string targetUserId, WorldAvatarMotionStyle style)
    {
        string legacy = WorldAvatarGrooveRules.LegacyName(style.Groove);
        string storage = WorldAvatarGrooveRules.StorageName(style.Groove);
        return new()
        {
            Kind = WorldSyncOperationKind.AvatarGroove,
            TargetUserId = targetUserId,
            DisplayName = legacy,
            GrooveStyle = storage == legacy ? null : storage,
            VoiceReaction = WorldAvatarVoiceReactionRules.StorageName(style.VoiceReaction),
            GrooveAmount = WorldAvatarMotionAmount.Clamp(style.GrooveAmount),
            VoiceReactionAmount = WorldAvatarMotionAmount.Clamp(style.VoiceReactionAmount),
        };
    }

    public static bool TryReadGrooveAmount(WorldSyncOperation operation, out int percent)
        => TryReadAmount(operation.GrooveAmount, out percent);

    public static bool TryReadVoiceReactionAmount(WorldSyncOperation operation, out int percent)
        => TryReadAmount(operation.VoiceReactionAmount, out percent);

    /// <summary>
    /// A null amount counts as valid. Otherwise the value must lie between 0 and 1000 inclusive, so
    /// 1000 passes while 1001 and -1 fail.
    /// </summary>
    public static bool IsValidAmount(int? percent)
        => percent is not { } value || value is >= 0 and <= 1000;

    /// <summary>
    /// When the amount is absent or out of range, percent stays at 100 and the result is false.
    /// Otherwise the value is clamped with WorldAvatarMotionAmount.Clamp and the result is true.
    /// </summary>
    private static bool TryReadAmount(int? value, out int percent)
    {
        percent = 100;
        if (value is not { } clamped || !IsValidAmount(clamped))
        {
            return false;
        }
        percent = WorldAvatarMotionAmount.Clamp(clamped);
        return true;
    }

    /// <summary>
    /// GrooveStyle takes precedence when it is non-empty and parses. If it is empty or fails to
    /// parse, the method falls back to parsing the legacy DisplayName.
    /// </summary>
    public static bool TryRead(WorldSyncOperation operation, out WorldAvatarGroove groove)
    {
        string storage = operation.GrooveStyle;
        if (storage is { Length: > 0 } && WorldAvatarGrooveRules.TryParse(storage, out groove))
        {
            return true;
        }
        return WorldAvatarGrooveRules.TryParse(operation.DisplayName, out groove);
    }

    public static bool TryReadVoiceReaction(
        WorldSyncOperation operation,
        out WorldAvatarVoiceReaction reaction)
    {
        // reaction starts as Level, so a null or empty VoiceReaction returns false with Level in
        // the out value.
        reaction = WorldAvatarVoiceReaction.Level;
        return operation.VoiceReaction is { Length: > 0 }
            && WorldAvatarVoiceReactionRules.TryParse(operation.VoiceReaction, out reaction);
    }
}

/// <summary>
/// Three coordinate boxes are in use. Legacy is X −3840..1920 and Y −2160..1080. Previous is X
/// −5760..3840 and Y −3240..2160. Avatars get their own bounds: X from −12960, height up to 3240
/// and width up to 12960.
/// </summary>
internal static class WorldSyncPlacement
{
    public const double LegacyMinX = -3840;
    public const double LegacyMaxX = 1920;
    public const double LegacyMinY = -2160;
    public const double LegacyMaxY = 1080;
    public const double PreviousMinX = -5760;
    public const double PreviousMaxX = 3840;
    public const double PreviousMinY = -3240;
    public const double PreviousMaxY = 2160;
    private const double LegacyAvatarMaxHeight = 3240;
    private const double LegacyAvatarMaxWidth = 12960;
    /// <summary>
    /// Used only for the serialize-deserialize round trip that gives ForWire an independent deep
    /// copy to mutate. StandardResolverAllowPrivate also carries private members through the round
    /// trip.
    /// </summary>
    private static readonly MessagePackSerializerOptions CopyOptions = MessagePack.Resolvers.StandardResolverAllowPrivate.Options;

    /// <summary>
    /// Object and item operations whose X/Y is a plain position. A null operation returns false
    /// here and in IsAvatarPositional.
    /// </summary>
    public static bool IsPositional(WorldSyncOperation operation)
        => operation is not null && operation.Kind is
            WorldSyncOperationKind.ObjectTransform or
            WorldSyncOperationKind.ObjectResize or
            WorldSyncOperationKind.ItemAdd or
            WorldSyncOperationKind.ItemTransform;

    public static bool IsAvatarPositional(WorldSyncOperation operation)
        => operation is not null && operation.Kind is WorldSyncOperationKind.AvatarTransform;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each kind has its own test. An object or item needs
    /// rewriting when X or Y leaves the legacy box. An avatar needs rewriting for X &gt; 1920, Y
    /// &gt; 1080, X &lt; −12960, Y &lt; −3240, height &gt; 3240 or width &gt; 12960. For example,
    /// ObjectTransform X=2500 is true, while AvatarTransform X=−5000, Y=0 with a small size is
    /// false.
    /// </summary>
    public static bool NeedsWire(WorldSyncOperation operation)
        => IsPositional(operation)
            && (operation.X < LegacyMinX || operation.X > LegacyMaxX
                || operation.Y < LegacyMinY || operation.Y > LegacyMaxY)
            || IsAvatarPositional(operation)
            && (operation.X > LegacyMaxX || operation.Y > LegacyMaxY
                || operation.Height > LegacyAvatarMaxHeight
                || operation.Width > LegacyAvatarMaxWidth
                || operation.X < -12960 || operation.Y < PreviousMinY);

    /// <summary>
    /// When NeedsWire is false the operation is left untouched, including any Extended or Wide
    /// values it already carries.
    /// </summary>
    public static void ToWireInPlace(WorldSyncOperation operation)
    {
        if (!NeedsWire(operation))
        {
            return;
        }
        if (IsAvatarPositional(operation))
        {
            double left = operation.X;
            double top = operation.Y;
            double width = operation.Width;
            double height = operation.Height;
            // For avatars, ExtendedX/Y keep the original unclamped top-left before any scaling,
            // and FromWire restores X/Y from them.
            operation.ExtendedX = left;
            operation.ExtendedY = top;
            // scale is the largest factor, capped at 1, that fits the avatar within 3240 high and
            // 12960 wide. Math.Max(…, 1e-9) avoids dividing by zero when the size is zero or
            // negative. For width 1000 and height 6480, the inner terms are 0.5 and 12.96, so
            // scale is 0.5.
            double scale = Math.Min(
                1,
                Math.Min(
                    LegacyAvatarMaxHeight / Math.Max(height, 1e-9),
                    LegacyAvatarMaxWidth / Math.Max(width, 1e-9)));
            if (scale < 1)
            {
                // For avatars, WideX/Y carry the original width and height rather than a position.
                operation.WideX = width;
                operation.WideY = height;
                // Shrinks the avatar around its bottom centre. Continuing the example with left 0
                // and top 0: centerX 500 and bottom 6480 give width 500 and height 3240, so left
                // becomes 250 and top 3240. The clamps below then give X=250 and Y=1080.
                double centerX = left + width / 2;
                double bottom = top + height;
                width *= scale;
                height *= scale;
                left = centerX - width / 2;
                top = bottom - height;
                operation.Width = width;
                operation.Height = height;
            }
            operation.X = Math.Clamp(left, -12960, LegacyMaxX);
            operation.Y = Math.Clamp(top, PreviousMinY, LegacyMaxY);
            return;
        }
        // For objects and items, ExtendedX/Y hold the position clamped into the previous box.
        // WideX/Y hold the exact position only when it lies outside that box. X/Y are clamped into
        // the legacy box. For x=5000, y=0: ExtendedX=3840, WideX=5000 and X=1920. FromWire prefers
        // Wide, so it gets 5000 back.
        double x = operation.X;
        double y = operation.Y;
        bool outside = x is < PreviousMinX or > PreviousMaxX || y is < PreviousMinY or > PreviousMaxY;
        operation.ExtendedX = Math.Clamp(x, PreviousMinX, PreviousMaxX);
        operation.ExtendedY = Math.Clamp(y, PreviousMinY, PreviousMaxY);
        if (outside)
        {
            operation.WideX = x;
            operation.WideY = y;
        }
        operation.X = Math.Clamp(x, LegacyMinX, LegacyMaxX);
        operation.Y = Math.Clamp(y, LegacyMinY, LegacyMaxY);
    }

    /// <summary>
    /// Reverses ToWireInPlace on a received operation. A null operation is ignored.
    /// </summary>
    public static void FromWire(WorldSyncOperation operation)
    {
        if (operation is null)
        {
            return;
        }
        if (IsPositional(operation))
        {
            // Each axis is restored from Wide first and Extended second. A non-finite value is
            // skipped, leaving X or Y as received.
            if (operation.WideX is { } x && double.IsFinite(x))
            {
                operation.X = x;
            }
            else if (operation.ExtendedX is { } extendedX && double.IsFinite(extendedX))
            {
                operation.X = extendedX;
            }
            if (operation.WideY is { } y && double.IsFinite(y))
            {
                operation.Y = y;
            }
            else if (operation.ExtendedY is { } extendedY && double.IsFinite(extendedY))
            {
                operation.Y = extendedY;
            }
        }
        else if (IsAvatarPositional(operation))
        {
            if (operation.ExtendedX is { } x && double.IsFinite(x))
            {
                operation.X = x;
            }
            if (operation.ExtendedY is { } y && double.IsFinite(y))
            {
                operation.Y = y;
            }
            // The avatar size is restored only when both WideX and WideY are finite and positive,
            // so width and height are never set from one axis alone.
            if (operation.WideX is { } width && double.IsFinite(width) && width > 0
                && operation.WideY is { } height && double.IsFinite(height) && height > 0)
            {
                operation.Width = width;
                operation.Height = height;
            }
        }
        // Cleared for every non-null operation, whatever its kind, so code after FromWire sees
        // only X, Y, Width and Height.
        operation.ExtendedX = null;
        operation.ExtendedY = null;
        operation.WideX = null;
        operation.WideY = null;
    }

    /// <summary>
    /// Returns the same instance when no rewrite is needed, and that includes a null Operation.
    /// Otherwise it rewrites a deep copy, so the caller's message keeps its full-range coordinates.
    /// </summary>
    public static WorldSyncMessage ForWire(WorldSyncMessage message)
    {
        if (!NeedsWire(message.Operation))
        {
            return message;
        }
        byte[] encoded = MessagePackSerializer.Serialize(message, CopyOptions);
        WorldSyncMessage copy = MessagePackSerializer.Deserialize<WorldSyncMessage>(encoded, CopyOptions);
        ToWireInPlace(copy.Operation);
        return copy;
    }

    /// <summary>
    /// Only Objects, Items and Avatars are scanned and rewritten. Background, Settings, Groups and
    /// SongAnalysis are copied unchanged. When nothing needs rewriting, the original snapshot is
    /// returned without copying.
    /// </summary>
    public static WorldSyncSnapshot ForWire(WorldSyncSnapshot snapshot)
    {
        bool needed = false;
        foreach (WorldSyncOperation item in snapshot.Objects)
        {
            needed |= NeedsWire(item);
        }
        foreach (WorldSyncOperation item in snapshot.Items)
        {
            needed |= NeedsWire(item);
        }
        foreach (WorldSyncOperation item in snapshot.Avatars)
        {
            needed |= NeedsWire(item);
        }
        if (!needed)
        {
            return snapshot;
        }
        byte[] encoded = MessagePackSerializer.Serialize(snapshot, CopyOptions);
        WorldSyncSnapshot copy = MessagePackSerializer
            .Deserialize<WorldSyncSnapshot>(encoded, CopyOptions);
        foreach (WorldSyncOperation item in copy.Objects)
        {
            ToWireInPlace(item);
        }
        foreach (WorldSyncOperation item in copy.Items)
        {
            ToWireInPlace(item);
        }
        foreach (WorldSyncOperation item in copy.Avatars)
        {
            ToWireInPlace(item);
        }
        return copy;
    }
}

internal static class WorldSyncCanvasSettings
{
    public static bool IsValid(WorldSyncOperation operation)
    {
        // CanvasWidth and CanvasHeight must be both set or both null. A single one is invalid.
        if (operation.CanvasWidth is null != operation.CanvasHeight is null)
        {
            return false;
        }
        // With no canvas in the operation, OutputShortSide is checked against the landscape
        // canvas.
        WorldCanvasSize canvas = WorldCanvasSize.Landscape;
        if (operation.CanvasWidth is int width && operation.CanvasHeight is int height)
        {
            if (!WorldCanvasRules.IsAcceptableCanvas(width, height))
            {
                return false;
            }
            canvas = new WorldCanvasSize(width, height);
        }
        // An absent OutputShortSide is valid.
        return operation.OutputShortSide is not int shortSide
            || WorldCanvasRules.IsAcceptableShortSide(canvas, shortSide);
    }

    /// <summary>
    /// Falls back to current when either dimension is absent or the pair is not acceptable. Unlike
    /// IsValid, it does not reject a half-set pair; it just ignores it.
    /// </summary>
    public static WorldCanvasSize ReadCanvas(
        WorldSyncOperation operation,
        WorldCanvasSize current)
    {
        return operation.CanvasWidth is int width
            && operation.CanvasHeight is int height
            && WorldCanvasRules.IsAcceptableCanvas(width, height)
            ? new WorldCanvasSize(width, height)
            : current;
    }

    /// <summary>
    /// Falls back to OutputHeight, which defaults to 1080, when the short side is absent or not
    /// acceptable for the given canvas.
    /// </summary>
    public static int ReadShortSide(WorldSyncOperation operation, WorldCanvasSize canvas)
    {
        return operation.OutputShortSide is int short_
            && WorldCanvasRules.IsAcceptableShortSide(canvas, short_)
            ? short_
            : operation.OutputHeight;
    }

    /// <summary>
    /// Always fills all three canvas fields from the resolved canvas and settings, so readers never
    /// see a half-set pair from this writer.
    /// </summary>
    public static WorldSyncOperation Write(
        WorldSyncOperation operation,
        WorldSettingsState settings)
    {
        WorldCanvasSize canvas = settings.Canvas.Resolved;
        operation.CanvasWidth = canvas.Width;
        operation.CanvasHeight = canvas.Height;
        operation.OutputShortSide = settings.OutputShortSide;
        return operation;
    }
}

internal static class WorldSyncViewSettings
{
    /// <summary>
    /// Merges field by field: each null field keeps the matching value from current. The raw byte
    /// is cast to the enum without a range check, and Normalize is applied to the merged result.
    /// </summary>
    public static WorldViewSettings Read(
        WorldSyncOperation operation,
        WorldViewSettings current)
    {
        bool allowZoom = operation.AllowViewZoom ?? current.AllowZoom;
        WorldBackgroundViewMode mode = operation.BackgroundViewMode is { } raw
            ? (WorldBackgroundViewMode)raw
            : current.BackgroundMode;
        double parallax = operation.BackgroundParallax ?? current.BackgroundParallax;
        double backgroundZoom = operation.BackgroundViewZoom ?? current.BackgroundZoom;
        return new WorldViewSettings(
            allowZoom,
            mode,
            parallax,
            backgroundZoom).Normalize();
    }

    public static WorldSyncOperation Write(
        WorldSyncOperation operation,
        WorldViewSettings value)
    {
        // Normalizes before writing, so all four nullable fields are set to normalized values.
        value = value.Normalize();
        operation.AllowViewZoom = value.AllowZoom;
        operation.BackgroundViewMode = (byte)value.BackgroundMode;
        operation.BackgroundParallax = value.BackgroundParallax;
        operation.BackgroundViewZoom = value.BackgroundZoom;
        return operation;
    }
}

internal static class WorldSyncOrientation
{
    public static WorldSyncOperation Write(WorldSyncOperation operation, IWorldStackedObject value)
    {
        operation.Rotation = WorldObjectTransform.Normalize(value.Rotation);
        operation.Flip = (byte)value.Flip;
        return operation;
    }

    /// <summary>
    /// When a field is present, it is applied only if the object supports rotating or flipping;
    /// otherwise it is reset to 0 or None. When a field is absent, an add resets it, while an
    /// update keeps the object's existing value.
    /// </summary>
    public static void Apply(WorldSyncOperation operation, IWorldStackedObject value, bool isAdd)
    {
        if (operation.Rotation is { } rotation)
        {
            value.Rotation = WorldEditCommands.CanRotate(value)
                ? WorldObjectTransform.Normalize(rotation)
                : 0;
        }
        else if (isAdd)
        {
            value.Rotation = 0;
        }
        if (operation.Flip is { } rawFlip)
        {
            // Only the low two bits of the flip byte are kept, so a raw value of 7 becomes 3.
            value.Flip = WorldEditCommands.CanFlip(value)
                ? (WorldFlip)(byte)(rawFlip & 3)
                : WorldFlip.None;
        }
        else if (isAdd)
        {
            value.Flip = WorldFlip.None;
        }
    }

    /// <summary>
    /// Applies stored values. A value that fails IsValidRotation or IsValidFlip, or an object that
    /// cannot rotate or flip, gives 0 or None.
    /// </summary>
    public static void ApplyStored(IWorldStackedObject value, double rotation, int flip)
    {
        value.Rotation = WorldEditCommands.CanRotate(value) && WorldObjectTransform.IsValidRotation(rotation)
            ? WorldObjectTransform.Normalize(rotation)
            : 0;
        value.Flip = WorldEditCommands.CanFlip(value) && WorldObjectTransform.IsValidFlip(flip)
            ? (WorldFlip)(byte)flip
            : WorldFlip.None;
    }
}

/// <summary>
/// Full world state. Background and Settings default to operations of their own kind, while
/// SongAnalysis defaults to null. Objects, Items and Avatars are the lists that ForWire adapts for
/// the wire.
/// </summary>
[MessagePackObject]
internal sealed class WorldSyncSnapshot
{
    [Key(0)] public string WorldId { get; set; } = "";
    [Key(1)] public string WorldName { get; set; } = "新しいワールド";
    [Key(2)] public long Revision { get; set; }
    [Key(3)] public WorldSyncOperation Background { get; set; } = new() { Kind = WorldSyncOperationKind.BackgroundSet };
    [Key(4)] public WorldSyncOperation[] Objects { get; set; } = Array.Empty<WorldSyncOperation>();
    [Key(5)] public WorldSyncOperation[] Avatars { get; set; } = Array.Empty<WorldSyncOperation>();
    [Key(6)] public WorldSyncOperation Settings { get; set; } = new() { Kind = WorldSyncOperationKind.SettingsSet };
    [Key(7)] public WorldSyncOperation[] Items { get; set; } = Array.Empty<WorldSyncOperation>();
    [Key(8)] public WorldSyncOperation SongAnalysis { get; set; }
    [Key(9)] public WorldSyncOperation[] Groups { get; set; } = Array.Empty<WorldSyncOperation>();
    [Key(10)] public WorldScenePostProcessLibrary PostProcess { get; set; } = WorldScenePostProcessLibrary.CreateDefault();
    [Key(11)] public bool PostProcessBypass { get; set; }
}

/// <summary>
/// Envelope for every sync message. ProtocolVersion defaults to 8 unless the sender sets it.
/// Operation defaults to null, which ForWire passes through unchanged.
/// </summary>
[MessagePackObject]
internal sealed class WorldSyncMessage
{
    [Key(0)] public byte ProtocolVersion { get; set; } = 8;
    [Key(1)] public WorldSyncMessageType MessageType { get; set; }
    [Key(2)] public string SessionId { get; set; } = "";
    [Key(3)] public long SessionEpoch { get; set; }
    [Key(4)] public string SenderId { get; set; } = "";
    [Key(5)] public uint Sequence { get; set; }
    [Key(6)] public long SessionRevision { get; set; }
    [Key(7)] public string OperationId { get; set; } = "";
    [Key(8)] public WorldSyncOperation Operation { get; set; }
    [Key(9)] public int ChunkIndex { get; set; }
    [Key(10)] public int ChunkCount { get; set; }
    [Key(11)] public int TotalBytes { get; set; }
    [Key(12)] public byte[] Payload { get; set; } = Array.Empty<byte>();
    [Key(13)] public byte[] Sha256 { get; set; } = Array.Empty<byte>();
    [Key(14)] public string WorldId { get; set; } = "";
    [Key(15)] public string ActivationProof { get; set; } = "";
    [Key(16)] public string ControllerUserId { get; set; } = "";
    [Key(17)] public WorldSceneSwitchPlan SceneSwitch { get; set; }
    [Key(18)] public string[] Participants { get; set; } = Array.Empty<string>();
    [Key(19)] public byte ItemKindLevel { get; set; }
    [Key(20)] public byte CanvasLevel { get; set; }
}
