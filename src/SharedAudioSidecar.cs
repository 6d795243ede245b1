/*
 * Describes the JSON record kept beside a shared song file and checks it on read. TryRead refuses
 * files over 64 KiB and reads the bytes, TryParse deserializes them, and Validate accepts the
 * record only when every string field holds a known constant and every id and size is in range.
 * The first problem found comes back as text. SharedAudioIds defines song ids as 64 lowercase hex
 * digits, and SharedAudioLimits holds default limits.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// 曲ファイルに添える記録 (JSON)。
/// </summary>
internal sealed class SharedAudioSidecar
{
    public const int CurrentVersion = 1;
    public const string RetentionSession = "session";
    public const string RetentionKeep = "keep";
    public const string OriginFollowOffer = "follow-offer";
    public const string OriginSharedPlaylist = "shared-playlist";
    public const string StatePart = "part";
    public const string StateComplete = "complete";

    /// <summary>
    /// Deserialization starts from these initializers, so a missing field keeps its default. A
    /// record without "retention", for example, reads as session and then needs a roomKey.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = CurrentVersion;
    [JsonPropertyName("audioId")] public string AudioId { get; set; } = "";
    [JsonPropertyName("soundId")] public string SoundId { get; set; } = "";
    [JsonPropertyName("ext")] public string Ext { get; set; } = "";
    [JsonPropertyName("byteSize")] public long ByteSize { get; set; }
    [JsonPropertyName("soundBytes")] public long SoundBytes { get; set; }
    [JsonPropertyName("retention")] public string Retention { get; set; } = RetentionSession;
    [JsonPropertyName("origin")] public string Origin { get; set; } = OriginFollowOffer;
    /// <summary>
    /// Properties marked WhenWritingNull are left out of the written JSON when they are null.
    /// RoomKey and LeftRoomAt are written even when null.
    /// </summary>
    [JsonPropertyName("setId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SetId { get; set; }
    [JsonPropertyName("entryId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? EntryId { get; set; }
    [JsonPropertyName("state")] public string State { get; set; } = StatePart;
    [JsonPropertyName("roomKey")] public string? RoomKey { get; set; }
    [JsonPropertyName("pieceSize")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? PieceSize { get; set; }
    [JsonPropertyName("pieceCount")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? PieceCount { get; set; }
    [JsonPropertyName("have")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long[][]? Have { get; set; }
    [JsonPropertyName("receivedAt")] public DateTime ReceivedAt { get; set; }
    [JsonPropertyName("lastUsedAt")] public DateTime LastUsedAt { get; set; }
    [JsonPropertyName("leftRoomAt")] public DateTime? LeftRoomAt { get; set; }

    /// <summary>
    /// Any value other than the keep or complete constant maps to Session or Part. Only Validate
    /// rejects unknown strings.
    /// </summary>
    [JsonIgnore] public SharedAudioRetention RetentionKind =>
        Retention == RetentionKeep ? SharedAudioRetention.Keep : SharedAudioRetention.Session;
    [JsonIgnore] public SharedAudioState StateKind =>
        State == StateComplete ? SharedAudioState.Complete : SharedAudioState.Part;

    public static string RetentionName(SharedAudioRetention r) =>
        r == SharedAudioRetention.Keep ? RetentionKeep : RetentionSession;
    public static string OriginName(SharedAudioOrigin o) =>
        o == SharedAudioOrigin.SharedPlaylist ? OriginSharedPlaylist : OriginFollowOffer;

    /// <summary>
    /// MemberwiseClone is a shallow copy, so the Have arrays are shared between the clone and the
    /// original.
    /// </summary>
    public SharedAudioSidecar Clone() => (SharedAudioSidecar)MemberwiseClone();

    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, WriteOptions);

    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>読めないか形が違うなら <c>null</c> を返し、理由を返す。</summary>
    public static SharedAudioSidecar? TryParse(ReadOnlySpan<byte> utf8, string expectedAudioIdHex, long songLimitBytes, out string error)
    {
        SharedAudioSidecar? s;
        // The default options match property names case-sensitively, so the JSON names must match
        // the JsonPropertyName values exactly.
        try { s = JsonSerializer.Deserialize<SharedAudioSidecar>(utf8); }
        catch (JsonException) { error = "JSON として読めない"; return null; }
        // A JSON literal null deserializes to null and is reported as empty.
        if (s is null) { error = "空"; return null; }
        error = Validate(s, expectedAudioIdHex, songLimitBytes);
        return error is null ? s : null;
    }

    /// <summary>読めないものは <c>null</c>。</summary>
    public static SharedAudioSidecar? TryRead(string path, string expectedAudioIdHex, long songLimitBytes, out string error)
    {
        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so oversized files are never loaded. A missing
            // file throws FileNotFoundException here, which the IOException filter catches.
            if (info.Length > 64 * 1024) { error = "大きすぎる"; return null; }
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = "読めない: " + e.GetType().Name; return null;
        }
        return TryParse(bytes, expectedAudioIdHex, songLimitBytes, out error);
    }

    static string? Validate(SharedAudioSidecar s, string expectedAudioIdHex, long songLimitBytes)
    {
        if (s.Version != CurrentVersion) return "版が違う";
        // The id must be 64 lowercase hex digits and must equal the expected value exactly, so an
        // upper-case expected id never matches.
        if (!SharedAudioIds.IsHex(s.AudioId) || s.AudioId != expectedAudioIdHex) return "audioId が違う";
        if (!SharedAudioIds.IsHex(s.SoundId)) return "soundId が違う";
        if (!SharedAudioDecoding.IsSupportedExtension(s.Ext)) return "拡張子が違う";
        // Valid ranges are 1..songLimitBytes for ByteSize and 1..ByteSize for SoundBytes.
        if (s.ByteSize <= 0 || s.ByteSize > songLimitBytes) return "大きさが違う";
        if (s.SoundBytes <= 0 || s.SoundBytes > s.ByteSize) return "soundBytes が違う";
        if (s.Retention is not (RetentionSession or RetentionKeep)) return "retention が違う";
        if (s.Origin is not (OriginFollowOffer or OriginSharedPlaylist)) return "origin が違う";
        if (s.State is not (StatePart or StateComplete)) return "state が違う";
        // Session records must name a room; keep records may have none.
        if (s.RetentionKind == SharedAudioRetention.Session && string.IsNullOrEmpty(s.RoomKey))
            return "その場だけの曲に部屋が無い";
        return null;
    }
}

/// <summary>曲を識別する語と、その文字の長さ。</summary>
internal static class SharedAudioIds
{
    public const int HexLength = 64;

    public static string ToHex(ReadOnlySpan<byte> id)
    {
        if (id.Length != 32) throw new ArgumentException("ID は 32 バイト", nameof(id));
        return Convert.ToHexStringLower(id);
    }

    public static bool IsHex(string? s)
    {
        // A null s gives a null length, which is not 64, so null returns false.
        if (s?.Length != HexLength) return false;
        foreach (char c in s)
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// Cuts the id to its first 12 characters; shorter strings are returned as they are.
    /// </summary>
    public static string Short(string hex) => hex.Length <= 12 ? hex : hex[..12];
}

/// <summary>既定の上限と猶予。</summary>
internal static class SharedAudioLimits
{
    /// <summary>
    /// Defaults: 2 GiB for all session songs together, 1 GiB per song, 2 GiB of free space kept in
    /// reserve, 10 minutes of grace after leaving a room, and a sweep every minute.
    /// </summary>
    public const long SessionTotalBytes = 2L * 1024 * 1024 * 1024;
    public const long SongBytes = 1024L * 1024 * 1024;
    public const long FreeSpaceReserveBytes = 2L * 1024 * 1024 * 1024;
    public static readonly TimeSpan LeaveGrace = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(1);
}
