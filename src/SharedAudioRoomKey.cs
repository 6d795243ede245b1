/*
 * Builds the string key that identifies a room. Cloud rooms use their RoomId unchanged and must
 * not be blank. Legacy rooms use "legacy:" followed by 16 lowercase hex digits, taken from the
 * first 8 bytes of the SHA-256 of the UTF-8 room name.
 */
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// 部屋の鍵。常設の部屋は RoomId をそのまま鍵にし、旧形式の部屋は部屋名のハッシュを鍵にする。
/// </summary>
internal static class SharedAudioRoomKey
{
    public const string LegacyPrefix = "legacy:";

    /// <summary>常設の部屋入場。RoomId をそのまま鍵にする。</summary>
    public static string ForCloudRoom(string roomId)
    {
        if (string.IsNullOrWhiteSpace(roomId))
            throw new ArgumentException("RoomId が空", nameof(roomId));
        return roomId;
    }

    /// <summary>
    /// 旧形式の部屋入場。部屋名の SHA-256 の先頭 8 バイトを鍵にする。
    /// </summary>
    public static string ForLegacyRoom(string roomName)
    {
        ArgumentNullException.ThrowIfNull(roomName);
        Span<byte> dest = stackalloc byte[SHA256.HashSizeInBytes];
        // An empty room name is allowed and still hashes to a fixed key; only null throws.
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(roomName), dest);
        return LegacyPrefix + Convert.ToHexStringLower(dest[..8]);
    }
}
