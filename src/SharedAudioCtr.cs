/*
 * XORs audio bytes with an AES counter-mode keystream at any byte position, so the same call
 * encrypts and decrypts. The keystream is made by ECB-encrypting big-endian block counters, 256
 * blocks at a time, into buffers the instance reuses. Because those buffers are shared, calls on
 * one instance must not overlap.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace PribeZa;

internal sealed class SharedAudioCtr : IDisposable
{
	const int BlockBytes = 16;
	const int ChunkBlocks = 256;
	const int ChunkBytes = ChunkBlocks * BlockBytes;

	readonly Aes aes;
	readonly ICryptoTransform ecb;
	/// <summary>
	/// Scratch buffers for one chunk of counter blocks and their encrypted keystream.
	/// </summary>
	readonly byte[] counters = new byte[ChunkBytes];
	readonly byte[] keyStream = new byte[ChunkBytes];
	bool disposed;

	public SharedAudioCtr(ReadOnlySpan<byte> songKey)
	{
		if (songKey.Length != SharedAudioKeys.SongKeyBytes)
			throw new ArgumentException("曲の鍵は 32 バイト", nameof(songKey));
		aes = Aes.Create();
		// Aes.Key takes an array, so a copy is made and zeroed once the key is set.
		var k = songKey.ToArray();
		try
		{
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = k;
			ecb = aes.CreateEncryptor();
		}
		finally
		{
			CryptographicOperations.ZeroMemory(k);
		}
	}

	/// <summary>
	/// Derives the song key from the device key and salt into a stack buffer and zeroes it after
	/// the constructor has copied it.
	/// </summary>
	public static SharedAudioCtr Create(ReadOnlySpan<byte> deviceKey, ReadOnlySpan<byte> salt)
	{
		Span<byte> k = stackalloc byte[SharedAudioKeys.SongKeyBytes];
		try
		{
			SharedAudioKeys.DeriveSongKey(deviceKey, salt, k);
			return new SharedAudioCtr(k);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(k);
		}
	}

	/// <summary>
	/// Each pass handles at most the rest of one 4096-byte chunk. Example: position 20 with 10
	/// bytes gives block 1, offset 4, n 10 and one counter block, and keystream bytes 4 to 13 are
	/// used.
	/// </summary>
	public void Xor(long position, Span<byte> data)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (position < 0) throw new ArgumentOutOfRangeException(nameof(position));
		while (!data.IsEmpty)
		{
			var block = position >> 4;
			var offset = (int)(position & (BlockBytes - 1));
			var n = Math.Min(data.Length, ChunkBytes - offset);
			var nBlocks = (offset + n + BlockBytes - 1) / BlockBytes;
			for (int i = 0; i < nBlocks; i++)
			{
				var c = counters.AsSpan(i * BlockBytes, BlockBytes);
				// The upper 8 bytes are zero and the lower 8 bytes hold the block index.
				BinaryPrimitives.WriteUInt64BigEndian(c, 0);
				BinaryPrimitives.WriteUInt64BigEndian(c[8..], (ulong)block + (ulong)i);
			}
			ecb.TransformBlock(counters, 0, nBlocks * BlockBytes, keyStream, 0);
			XorInPlace(data[..n], keyStream.AsSpan(offset, n));
			data = data[n..];
			position += n;
		}
	}

	/// <summary>
	/// Uses SIMD-width XOR while a full vector fits, then finishes byte by byte.
	/// </summary>
	static void XorInPlace(Span<byte> d, ReadOnlySpan<byte> k)
	{
		int i = 0;
		if (Vector.IsHardwareAccelerated)
		{
			int w = Vector<byte>.Count;
			for (; i + w <= d.Length; i += w)
			{
				var v = new Vector<byte>(d[i..]) ^ new Vector<byte>(k[i..]);
				v.CopyTo(d[i..]);
			}
		}
		for (; i < d.Length; i++) d[i] ^= k[i];
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		ecb.Dispose();
		aes.Dispose();
		// The last keystream chunk is zeroed so it does not stay in memory.
		CryptographicOperations.ZeroMemory(keyStream);
	}
}
