/*
 * Reads a WAV file's RIFF header and walks its chunks to the first fmt chunk of at least 16 bytes,
 * returning its format tag, channels, sample rate and bits per sample; a bad header, a truncated
 * chunk, no fmt chunk or one of the caught I/O errors gives Failed, and ReadAsync runs the same
 * read on the thread pool.
 */
using System.Buffers.Binary;
using System.IO;

namespace PribeZa;

/// <summary>The format fields of a WAV file's fmt chunk.</summary>
internal readonly record struct BgmFollowWavFormat(ushort FormatTag, int Channels, int SampleRate, int BitsPerSample);

/// <summary>
/// What reading the local WAV file's header gave: its state and, once read, its format.
/// </summary>
internal readonly record struct BgmFollowLocalWav(BgmFollowLocalWavState State, BgmFollowWavFormat Format)
{
    public static BgmFollowLocalWav Pending => new(BgmFollowLocalWavState.Pending, default);

    public static Task<BgmFollowLocalWav> ReadAsync(string path) => Task.Run(() => Read(path));

    /// <summary>Reads the RIFF/WAVE header up to the fmt chunk.</summary>
    public static BgmFollowLocalWav Read(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[12];
            // Bytes 4 to 7, the RIFF size, are not checked.
            if (fs.ReadAtLeast(head, 12, false) < 12 || !head[..4].SequenceEqual("RIFF"u8) || !head[8..].SequenceEqual("WAVE"u8))
                return new(BgmFollowLocalWavState.Failed, default);
            Span<byte> chunk = stackalloc byte[24];
            while (fs.ReadAtLeast(chunk[..8], 8, false) == 8)
            {
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                if (chunk[..4].SequenceEqual("fmt "u8) && size >= 16)
                {
                    // A fmt chunk cut short ends the walk as Failed.
                    if (fs.ReadAtLeast(chunk[8..], 16, false) < 16) break;
                    var f = chunk[8..];
                    // Offsets 8 and 12 hold byte rate and block align, which are skipped.
                    return new(BgmFollowLocalWavState.Read, new BgmFollowWavFormat(
                        BinaryPrimitives.ReadUInt16LittleEndian(f),
                        BinaryPrimitives.ReadUInt16LittleEndian(f[2..]),
                        (int)BinaryPrimitives.ReadUInt32LittleEndian(f[4..]),
                        BinaryPrimitives.ReadUInt16LittleEndian(f[14..])));
                }
                // Chunks are padded to even length, so a 17-byte chunk skips 18 bytes; a fmt chunk
                // under 16 bytes is skipped like any other.
                fs.Seek(size + (size & 1), SeekOrigin.Current);
            }
            return new(BgmFollowLocalWavState.Failed, default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new(BgmFollowLocalWavState.Failed, default);
        }
    }
}
