/*
 * Decodes an audio source once into a temporary file of 32-bit float samples, then plays it back
 * from that file through both the WaveStream byte interface and the ISampleProvider float
 * interface. TryLoad opens a decoder and rejects lengths outside (0, MaxSeconds]. It then
 * resamples to the target rate, writes blocks to the file (transformed by an IPcmTempXor when a
 * cipher is given), trims to whole frames, and hands the open FileStream to a new instance. Both
 * Read overloads share that stream's position and undo the same transform, keyed by byte offset.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa;

/// <summary>
/// デコード済み PCM の一時ファイルを
/// NAudio のプレイヤに渡すラッパ。
///
/// 再生時にディスクから読むため、再生中のLOH常駐は出ません。
/// 一時ファイルは DeleteOnClose で開き、閉じるとOSが消す。
/// </summary>
internal sealed class PcmFileSource : WaveStream, ISampleProvider
{
    /// <summary>
    /// Limit on the decoder's reported length in seconds; longer sources are skipped before any
    /// file is created.
    /// </summary>
    public const double MaxSeconds = 900; // 過大デコード防止（15分）
    const int DecodeBufferBytes = 64 * 1024;

    /// <summary>
    /// Set to null by Dispose; GetStream turns that into ObjectDisposedException.
    /// </summary>
    FileStream? stream;
    readonly string tempFilePath;
    readonly long pcmLength;
    readonly WaveFormat format;
    // 一時ファイルの中身を暗号化する鍵（任意）
    IPcmTempCipher? cipher;
    /// <summary>
    /// The transform is applied with the absolute byte offset in the file, so writing and reading
    /// must pass the same offsets.
    /// </summary>
    IPcmTempXor? xor;

    PcmFileSource(FileStream stream, string tempFilePath, long pcmLength,
        int sampleRate, int channels, IPcmTempCipher? cipher, IPcmTempXor? xor)
    {
        this.stream = stream;
        this.tempFilePath = tempFilePath;
        this.pcmLength = pcmLength;
        this.cipher = cipher;
        this.xor = xor;
        format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }

    public override WaveFormat WaveFormat => format;
    public override long Length => pcmLength;

    public override long Position
    {
        get => GetStream().Position;
        set
        {
            // Seeks are clamped to [0, pcmLength] and rounded down to a whole frame: for stereo
            // float BlockAlign is 8, so 1003 becomes 1000.
            long clamped = Math.Clamp(value, 0, pcmLength);
            clamped = (clamped / format.BlockAlign) * format.BlockAlign;
            GetStream().Position = clamped;
        }
    }

    /// <summary>一時ファイルのパス。</summary>
    internal string TempFilePath => tempFilePath;
    /// <summary>一時ファイルの暗号鍵。</summary>
    internal IPcmTempCipher? TempCipher => cipher;

    internal static ISampleProvider Resample(ISampleProvider reader, int targetSampleRate)
    {
        if (reader.WaveFormat.SampleRate == targetSampleRate)
            return reader;
        ISampleProvider resampled = new WdlResamplingSampleProvider(reader, targetSampleRate);
        return resampled;
    }

    public static PcmFileSource? TryLoad(string path, int targetSampleRate)
        => TryLoad(path, targetSampleRate, CancellationToken.None);

    public static PcmFileSource? TryLoad(string path, int targetSampleRate, CancellationToken ct)
    {
        return TryLoad(() =>
        {
            AudioFileReader reader = new(path);
            return (reader, reader.TotalTime.TotalSeconds, reader);
        }, Path.GetFileName(path), targetSampleRate, ct);
    }

    /// <summary>
    /// 任意のデコーダから PCM 一時ファイルを作る（OGG など独自デコーダの経路）。
    /// open は (サンプル供給側, 総再生秒, 破棄対象) を返す。
    /// </summary>
    internal static PcmFileSource? TryLoad(Func<(ISampleProvider, double, IDisposable?)> open,
        string name, int targetSampleRate, CancellationToken ct,
        IPcmTempCipher? cipher = null)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Kept outside the inner try so the outer finally disposes the decoder on every path,
        // since the samples have been copied into the file by then.
        IDisposable? followDecoder = null;
        try
        {
            (ISampleProvider decoded, double totalSec, IDisposable? decoder) = open();
            followDecoder = decoder;
            if (totalSec <= 0 || totalSec > MaxSeconds)
            {
                Trace.WriteLine($"[Pcm] skip (length {totalSec:F1}s): {name}");
                return null;
            }
            ISampleProvider reader = Resample(decoded, targetSampleRate);

            // Forced to at least one channel so the block sizing and frame trimming below never
            // divide by zero.
            int channels = Math.Max(1, reader.WaveFormat.Channels);

            string root = Path.Combine(Path.GetTempPath(), "LansaNor", "Pcm");
            Directory.CreateDirectory(root);
            // The process id plus a GUID make each name unique, and CreateNew fails rather than
            // reusing an existing file.
            string tempPath = Path.Combine(root, $"pcm_{Environment.ProcessId}_{Guid.NewGuid():N}.f32.tmp");
            FileStreamOptions options = new()
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.Read | FileShare.Delete,
                BufferSize = DecodeBufferBytes,
                Options = FileOptions.DeleteOnClose | FileOptions.SequentialScan
            };
            FileStream? fs = null;
            IPcmTempXor? xor = null;
            try
            {
                fs = new FileStream(tempPath, options);
                xor = cipher?.Open();

                // The block holds a whole number of frames near 16384 samples: 16384 for stereo,
                // 16383 for three channels, and never less than one frame.
                float[] block = new float[Math.Max(channels, 16384 / channels * channels)];
                long written = 0;
                while (true)
                {
                    // Checked once per block; returning here lets the finally dispose fs, which
                    // deletes the file through DeleteOnClose.
                    if (ct.IsCancellationRequested)
                    {
                        Trace.WriteLine("[Pcm] load cancelled: " + name);
                        return null;
                    }
                    int count = reader.Read(block, 0, block.Length);
                    if (count <= 0) break;

                    // 書き出す直前に暗号化する
                    Span<byte> bytes = MemoryMarshal.AsBytes(block.AsSpan(0, count));
                    // written counts samples, so written * 4 is this block's byte offset, the same
                    // offset Read later passes as position.
                    xor?.Xor(written * 4, bytes);
                    fs.Write(bytes);                    written += count;
                }

                // Drops a trailing partial frame: 10001 stereo samples give 5000 frames and 40000
                // bytes, and SetLength cuts the file to match.
                long usableFrames = written / channels;
                long pcmLength = usableFrames * channels * 4;
                fs.SetLength(pcmLength);
                fs.Flush();
                fs.Position = 0;

                var source = new PcmFileSource(
                    fs, tempPath,
                    pcmLength,
                    targetSampleRate, channels, cipher, xor);
                // Clearing the locals hands ownership to the new source, so neither finally
                // disposes the stream, the transform or the cipher.
                fs = null;
                xor = null;
                cipher = null;

                Trace.WriteLine($"[Pcm] {name}: {totalSec:F1}s → {(double)usableFrames / targetSampleRate:F1}s / {pcmLength / 1024 / 1024}MB file / {sw.ElapsedMilliseconds}ms");
                return source;
            }
            finally { fs?.Dispose(); xor?.Dispose(); }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Pcm] load failed: " + name + ": " + ex.Message);
            return null;
        }
        finally
        {
            try { followDecoder?.Dispose(); } catch (Exception) { }
            // cipher is still set here only when no source took ownership of it.
            cipher?.Dispose();
        }
    }

    public int Read(float[] buffer, int offset, int sampleCount)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(sampleCount);
        if (offset > buffer.Length - sampleCount)
            throw new ArgumentException("Buffer range is invalid.");
        FileStream fileStream = GetStream();
        long position = fileStream.Position;
        // Whole samples left from the current byte position; 10 bytes left yields 2.
        long remainingSamples = (pcmLength - position) / sizeof(float);
        int wanted = (int)Math.Min((long)sampleCount, remainingSamples);
        if (wanted <= 0)
            return 0;

        Span<byte> destination = MemoryMarshal.AsBytes(buffer.AsSpan(offset, wanted));
        int read = ReadFully(fileStream, destination);
        // Undoes the write-time transform using the byte offset where this read began.
        xor?.Xor(position, destination[..read]);
        return read / sizeof(float);
    }

    public override int Read(byte[] buffer, int offset, int byteCount)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(byteCount);
        if (offset > buffer.Length - byteCount)
            throw new ArgumentException("Buffer range is invalid.");
        FileStream fileStream = GetStream();
        long position = fileStream.Position;
        int wanted = (int)Math.Min(byteCount, pcmLength - position);
        // Rounds down to whole samples, so a 10-byte request reads 8 and the position stays on a
        // 4-byte boundary.
        wanted -= wanted % 4;
        if (wanted <= 0)
            return 0;

        int read = ReadFully(fileStream, buffer.AsSpan(offset, wanted));
        xor?.Xor(position, buffer.AsSpan(offset, read));
        return read;
    }

    /// <summary>
    /// Loops because FileStream.Read may return fewer bytes than asked; it stops early only at end
    /// of file.
    /// </summary>
    static int ReadFully(FileStream source, Span<byte> destination)
    {
        int total = 0;
        while (total < destination.Length)
        {
            int read = source.Read(destination[total..]);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    FileStream GetStream() => stream
        ?? throw new ObjectDisposedException(nameof(PcmFileSource));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Exchange makes a repeated Dispose a no-op for each field; closing the stream also
            // deletes the file.
            Interlocked.Exchange(ref stream, null)?.Dispose();
            Interlocked.Exchange(ref xor, null)?.Dispose();
            Interlocked.Exchange(ref cipher, null)?.Dispose();
        }
        base.Dispose(disposing);
    }
}
