/*
 * Serves decoded audio as float samples from one of two sources: a WaveStream wrapped in a
 * SampleChannel, or an AudioFileReader over a temp file. The reader owns the streams and any temp
 * path it is given, and releases them in Dispose. The lock makes Dispose wait for a Read in
 * progress, and any Read after that throws ObjectDisposedException.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa;

/// <summary>読むのは 1 つのスレッドだけ。<see cref="Dispose"/> と <see cref="Read"/> は別のスレッドから来る。</summary>
internal sealed class SharedAudioReader : ISampleProvider, IDisposable
{
    private readonly ISampleProvider samples;
    private readonly WaveStream? readerStream;
    private readonly Stream plain;
    private readonly AudioFileReader? tempReader;
    private string? tempPath;
    private bool disposed;
    private readonly object sync = new();

    internal SharedAudioReader(WaveStream readerStream, Stream plain,
        SharedAudioReadMethod method, string? tempPath)
    {
        this.readerStream = readerStream;
        this.plain = plain;
        this.tempPath = tempPath;
        Method = method;
        // Length is rescaled from source bytes to float bytes. For 16-bit stereo, 400,000 source
        // bytes are 100,000 frames of 4 bytes, which gives 100,000 × 8 = 800,000 float bytes.
        int sourceBytesPerSample = readerStream.WaveFormat.BitsPerSample / 8 * readerStream.WaveFormat.Channels;
        var channel = new SampleChannel(readerStream, false);
        int decodedBytesPerSample = sizeof(float) * channel.WaveFormat.Channels;
        Length = readerStream.Length / sourceBytesPerSample * decodedBytesPerSample;
        WaveFormat = channel.WaveFormat;
        samples = channel;
    }

    internal SharedAudioReader(AudioFileReader tempReader, string tempPath)
    {
        this.tempReader = tempReader;
        this.tempPath = tempPath;
        Method = SharedAudioReadMethod.TempFile;
        // AudioFileReader already reports float output, so its Length is used as is.
        Length = tempReader.Length;
        WaveFormat = tempReader.WaveFormat;
        samples = tempReader;
    }

    public SharedAudioReadMethod Method { get; }
    public long Length { get; }
    public WaveFormat WaveFormat { get; }
    /// <summary>
    /// Both Length and AverageBytesPerSecond are in float-output bytes, so they divide into
    /// seconds.
    /// </summary>
    public TimeSpan TotalTime => TimeSpan.FromSeconds((double)Length / WaveFormat.AverageBytesPerSecond);
    internal string? TempPath => tempPath;

    public int Read(float[] buffer, int offset, int count)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return samples.Read(buffer, offset, count);
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            // Only the flag is set under the lock. A second Dispose returns here, so each resource
            // is released at most once.
            disposed = true;
        }
        // The nested finally blocks keep going when one Dispose throws, so the remaining streams
        // are still closed and the temp file is still removed.
        try { readerStream?.Dispose(); }
        finally
        {
            try { tempReader?.Dispose(); }
            finally
            {
                plain?.Dispose();
                if (tempPath is not null)
                {
                    // The temp file is deleted only after its readers are closed, because an open
                    // handle would block the delete.
                    TryDeleteTemp(tempPath);
                    tempPath = null;
                }
            }
        }
    }

    /// <summary>一時ファイルを消す。<see cref="Dispose"/> からも呼ばれる。消せなければ起動掃除に任せる。</summary>
    internal static void TryDeleteTemp(string path)
    {
        try
        {
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 理由を残して起動掃除に渡す。
            AppLog.Warn("SharedAudio", "一時ファイルを消せない (次の起動で消す)", e);
        }
    }
}
