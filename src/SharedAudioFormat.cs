/*
 * Defines the 32-byte header of a shared audio file and the HMAC-SHA256 derivation of its keys.
 * The header holds a magic value, a version byte, a method byte, two zero bytes, a 16-byte salt at
 * offset 8 and an 8-byte check at offset 24. The song key and the check are each derived from the
 * device key and salt under a different label. This lets a reader compare a stored check with its
 * own derivation without decrypting anything.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PribeZa;

internal static class SharedAudioHeader
{
	public const int Size = 32;
	public const int SaltBytes = 16;
	public const int CheckBytes = 8;
	public const byte Version = 1;
	public const byte MethodAesCtr = 1;

	const int SaltOffset = 8;
	const int CheckOffset = 24;

	public static ReadOnlySpan<byte> Magic => "SSAE"u8;

	public static void Write(Span<byte> dest, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> check)
	{
		if (dest.Length < Size)
			throw new ArgumentException("頭の大きさが足りない", nameof(dest));
		if (salt.Length != SaltBytes)
			throw new ArgumentException("塩は 16 バイト", nameof(salt));
		if (check.Length != CheckBytes)
			throw new ArgumentException("鍵の確かめは 8 バイト", nameof(check));
		// Clearing first makes the two reserved bytes at 6 and 7 zero, which TryRead requires.
		dest[..Size].Clear();
		Magic.CopyTo(dest);
		dest[4] = Version;
		dest[5] = MethodAesCtr;
		salt.CopyTo(dest[SaltOffset..]);
		check.CopyTo(dest[CheckOffset..]);
	}

	/// <summary>
	/// Checks in order: length, magic, version and method, then the reserved bytes; salt and check
	/// are copied only when all of them pass.
	/// </summary>
	public static SharedAudioOpenError TryRead(ReadOnlySpan<byte> src, Span<byte> salt, Span<byte> check)
	{
		if (src.Length < Size) return SharedAudioOpenError.Truncated;
		if (!src[..4].SequenceEqual(Magic)) return SharedAudioOpenError.Malformed;
		if (src[4] != Version || src[5] != MethodAesCtr)
			return SharedAudioOpenError.Unsupported;
		if (src[6] != 0 || src[7] != 0) return SharedAudioOpenError.Malformed;
		src.Slice(SaltOffset, SaltBytes).CopyTo(salt);
		src.Slice(CheckOffset, CheckBytes).CopyTo(check);
		return SharedAudioOpenError.None;
	}
}

internal static class SharedAudioKeys
{
	public const int DeviceKeyBytes = 32;
	public const int SongKeyBytes = 32;

	static ReadOnlySpan<byte> SongKeyLabel => "SyncueSong/SharedAudio/v1"u8;
	static ReadOnlySpan<byte> CheckLabel => "SyncueSong/SharedAudio/check/v1"u8;

	public static void DeriveSongKey(ReadOnlySpan<byte> deviceKey, ReadOnlySpan<byte> salt,
		Span<byte> songKey)
		=> Derive(deviceKey, SongKeyLabel, salt, songKey[..SongKeyBytes]);

	public static void DeriveCheck(ReadOnlySpan<byte> deviceKey, ReadOnlySpan<byte> salt,
		Span<byte> check)
	{
		// Derives a full 32-byte value under the check label and keeps only its first 8 bytes.
		Span<byte> d = stackalloc byte[SongKeyBytes];
		Derive(deviceKey, CheckLabel, salt, d);
		d[..SharedAudioHeader.CheckBytes].CopyTo(check);
		CryptographicOperations.ZeroMemory(d);
	}

	static void Derive(ReadOnlySpan<byte> deviceKey, ReadOnlySpan<byte> label,
		ReadOnlySpan<byte> salt, Span<byte> dest)
	{
		if (deviceKey.Length != DeviceKeyBytes)
			throw new ArgumentException("端末の鍵は 32 バイト", nameof(deviceKey));
		if (salt.Length != SharedAudioHeader.SaltBytes)
			throw new ArgumentException("塩は 16 バイト", nameof(salt));
		// The message is the label followed by the salt, with the device key as the HMAC key; both
		// labels plus 16 salt bytes fit in 64.
		Span<byte> msg = stackalloc byte[64];
		label.CopyTo(msg);
		salt.CopyTo(msg[label.Length..]);
		HMACSHA256.HashData(deviceKey, msg[..(label.Length + salt.Length)], dest);
	}
}
