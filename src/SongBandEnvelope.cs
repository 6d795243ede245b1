namespace PribeZa;

/// <summary>
/// A song's four band levels over its whole length, <see cref="SongBandWindow.FramesPerSecond"/>
/// frames a second (bands split at 200, 900 and 3500 Hz as in <see cref="SongMoodAnalyzer"/>), each
/// band scaled to 0..255 over the 48 dB below its own loudest frame. The world sends a short
/// stretch of it from the playing position (<see cref="Slice"/>).
/// </summary>
internal sealed class SongBandEnvelope
{
    /// <summary>The stretch a slice covers: past the next republish of the song analysis.</summary>
    public const double WindowSeconds = 6;

    private readonly byte[] levels;

    public SongBandEnvelope(byte[] levels)
    {
        this.levels = levels;
    }

    public int Frames => levels.Length / SongBandWindow.BandCount;

    /// <summary>The levels from the frame holding the playback second, or an empty window past the end.</summary>
    public SongBandWindow Slice(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        int start = (int)Math.Floor(seconds * SongBandWindow.FramesPerSecond);
        int count = Math.Min((int)(WindowSeconds * SongBandWindow.FramesPerSecond), Frames - start);
        if (count <= 0) return default;
        return new SongBandWindow(
            levels.AsSpan(start * SongBandWindow.BandCount, count * SongBandWindow.BandCount).ToArray(),
            start / (double)SongBandWindow.FramesPerSecond);
    }
}

/// <summary>Builds a <see cref="SongBandEnvelope"/> from mono samples fed in order.</summary>
internal sealed class SongBandEnvelopeBuilder
{
    /// <summary>Songs are measured up to this long.</summary>
    public const double MaxSeconds = 20 * 60;
    private const double RangeDb = 48;

    private readonly BiquadCoeffs low1, high1, low2, high2, low3, high3;
    private BiquadState lowBass, highBass, lowMid, highMid, lowTop, highTop;
    private readonly int frameSamples;
    private readonly List<float>[] bands = [new(), new(), new(), new()];
    private readonly double[] sums = new double[SongBandWindow.BandCount];
    private int inFrame;

    public SongBandEnvelopeBuilder(int sampleRate)
    {
        frameSamples = Math.Max(1, sampleRate / SongBandWindow.FramesPerSecond);
        low1 = BiquadCoeffs.LowPass(200, 0.707, sampleRate);
        high1 = BiquadCoeffs.HighPass(200, 0.707, sampleRate);
        low2 = BiquadCoeffs.LowPass(900, 0.707, sampleRate);
        high2 = BiquadCoeffs.HighPass(900, 0.707, sampleRate);
        low3 = BiquadCoeffs.LowPass(3500, 0.707, sampleRate);
        high3 = BiquadCoeffs.HighPass(3500, 0.707, sampleRate);
    }

    public bool IsFull => bands[0].Count >= MaxSeconds * SongBandWindow.FramesPerSecond;

    public void Append(ReadOnlySpan<float> mono)
    {
        foreach (float value in mono)
        {
            if (IsFull) return;
            float v1 = lowBass.Process(value, low1);
            float v2 = lowMid.Process(highBass.Process(value, high1), low2);
            float v3 = lowTop.Process(highMid.Process(value, high2), low3);
            float v4 = highTop.Process(value, high3);
            sums[0] += v1 * v1;
            sums[1] += v2 * v2;
            sums[2] += v3 * v3;
            sums[3] += v4 * v4;
            if (++inFrame < frameSamples) continue;
            for (int b = 0; b < sums.Length; b++)
            {
                bands[b].Add((float)Math.Sqrt(sums[b] / frameSamples));
                sums[b] = 0;
            }
            inFrame = 0;
        }
    }

    /// <summary>The envelope, or null when not one whole frame came in.</summary>
    public SongBandEnvelope? Build()
    {
        int frames = bands[0].Count;
        if (frames == 0) return null;
        var levels = new byte[frames * SongBandWindow.BandCount];
        for (int b = 0; b < bands.Length; b++)
        {
            float peak = bands[b].Max();
            for (int f = 0; f < frames; f++)
            {
                double db = peak > 0 && bands[b][f] > 0 ? 20 * Math.Log10(bands[b][f] / peak) : -RangeDb;
                levels[f * SongBandWindow.BandCount + b] = (byte)Math.Round(Math.Clamp((db + RangeDb) / RangeDb, 0, 1) * 255);
            }
        }
        return new SongBandEnvelope(levels);
    }
}
