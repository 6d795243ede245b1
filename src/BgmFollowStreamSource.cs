using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// A decoded song read as a forward stream of interleaved floats, for the segment builds of the
/// broadcast input (input 2). Seeking forward skips samples; seeking back is not possible on a
/// decoder and throws.
/// </summary>
internal sealed class BgmFollowStreamSource : IBgmFollowFloatSource
{
    private readonly BgmFollowDecoder decoder;
    private readonly int channels;
    private long positionFrames;
    private float[]? skipBuffer;

    public BgmFollowStreamSource(BgmFollowDecoder decoder)
    {
        this.decoder = decoder;
        channels = System.Math.Max(1, decoder.Provider.WaveFormat.Channels);
        LengthFrames = (long)(decoder.TotalSeconds * decoder.Provider.WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat => decoder.Provider.WaveFormat;
    public long LengthFrames { get; }

    public long PositionFrames
    {
        get => positionFrames;
        set
        {
            if (value < positionFrames) throw new System.NotSupportedException("the stream cannot seek back");
            skipBuffer ??= new float[4096 * channels];
            while (positionFrames < value)
            {
                int want = (int)System.Math.Min(value - positionFrames, 4096) * channels;
                if (Read(skipBuffer, 0, want) <= 0) break;
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = decoder.Provider.Read(buffer, offset, count);
        if (read > 0) positionFrames += read / channels;
        return read;
    }

    public void Dispose() => decoder.Dispose();
}
