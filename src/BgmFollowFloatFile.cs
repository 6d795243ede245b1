/*
 * Streams interleaved 32-bit float frames from a file into caller buffers, undoing the optional
 * temp cipher as the bytes arrive, and exposes the stream's byte position in frames of 4 ×
 * channels bytes.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// One reader of a follower's decoded temp file (interleaved 32-bit float, decrypted through the
/// temp cipher when there is one). Each reader has its own file handle and position.
/// </summary>
internal sealed class BgmFollowFloatFile : IBgmFollowFloatSource
{
    private readonly FileStream stream;
    private readonly IPcmTempXor? xor;
    private readonly int channels;

    public BgmFollowFloatFile(string path, int sampleRate, int channels, long frames, IPcmTempCipher? cipher)
    {
        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        xor = cipher?.Open();
        this.channels = Math.Max(1, channels);
        LengthFrames = frames;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, this.channels);
    }

    public WaveFormat WaveFormat { get; }
    public long LengthFrames { get; }

    public long PositionFrames
    {
        get => stream.Position / (4L * channels);
        // Out-of-range frames clamp: with 2 channels, frame 10 seeks to byte 80, and a value past
        // LengthFrames seeks to the end.
        set => stream.Position = Math.Clamp(value, 0, LengthFrames) * 4L * channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        long position = stream.Position;
        long left = LengthFrames * channels * 4L - position;
        int wanted = (int)Math.Min(count, left / 4);
        if (wanted <= 0) return 0;
        var bytes = MemoryMarshal.AsBytes(buffer.AsSpan(offset, wanted));
        // Reads straight into the float buffer's own bytes, and a short read ends early instead of
        // throwing.
        int read = stream.ReadAtLeast(bytes, bytes.Length, false);
        read -= read % 4;
        xor?.Xor(position, bytes[..read]);
        // The trailing partial float is dropped and the position reset, so those bytes are read
        // again next call; the cipher is keyed by each byte's file offset.
        stream.Position = position + read;
        return read / 4;
    }

    public void Dispose()
    {
        stream.Dispose();
        xor?.Dispose();
    }
}
