namespace PribeZa;

/// <summary>
/// Packet loss concealment for a peer stream: keeps the last ~60 ms that played, and fills a gap by
/// repeating the last pitch period (found by normalised autocorrelation) with a slowly falling
/// gain; unvoiced history repeats its last 10 ms. After a gap the synthesis runs on for the
/// crossfade into the real audio.
/// </summary>
internal sealed class AudioRepair
{
    private const float FullGainMs = 20f;   // synthesis keeps full level this long
    private const float FadeMs = 120f;      // then fades to silence over this

    private readonly int channels;
    private readonly float[][] history;
    private readonly int capacity;
    private int writePos, filled;

    private bool synthesizing;
    private int period;          // frames per repeated cycle
    private int cycleStart;      // ring index where the repeated cycle starts
    private int phase;           // frame within the cycle
    private long synthFrames;    // frames synthesized since the gap began

    public int SampleRate { get; }

    public AudioRepair(int channels, int sampleRate)
    {
        this.channels = Math.Max(1, channels);
        SampleRate = sampleRate > 0 ? sampleRate : 48000;
        capacity = Math.Max(256, SampleRate * 60 / 1000);
        history = new float[this.channels][];
        for (int c = 0; c < this.channels; c++) history[c] = new float[capacity];
    }

    public void Reset()
    {
        foreach (var h in history) Array.Clear(h);
        writePos = filled = 0;
        synthesizing = false;
        synthFrames = 0;
        phase = 0;
    }

    /// <summary>Adds interleaved real output to the history.</summary>
    public void FeedHistory(ReadOnlySpan<short> interleaved)
    {
        int frames = interleaved.Length / channels;
        for (int i = 0; i < frames; i++)
        {
            for (int c = 0; c < channels; c++)
                history[c][writePos] = interleaved[i * channels + c];
            if (++writePos == capacity) writePos = 0;
        }
        filled = Math.Min(capacity, filled + frames);
    }

    /// <summary>Fills <paramref name="frames"/> interleaved frames of the gap.</summary>
    public void Synthesize(Span<short> dest, int frames)
    {
        if (!synthesizing) StartCycle();
        Generate(dest, frames);
    }

    /// <summary>The crossfade into real audio begins: synthesis goes on from where it stopped.</summary>
    public void BeginCrossfade()
    {
        if (!synthesizing) StartCycle();
    }

    /// <summary>Synthesis for the crossfade; returns the frames produced (0 without history).</summary>
    public int SynthesizeForCrossfade(Span<short> dest, int frames)
    {
        if (filled == 0) return 0;
        if (!synthesizing) StartCycle();
        frames = Math.Min(frames, dest.Length / channels);
        Generate(dest, frames);
        return frames;
    }

    public void EndCrossfade()
    {
        synthesizing = false;
        synthFrames = 0;
    }

    private void StartCycle()
    {
        synthesizing = true;
        synthFrames = 0;
        phase = 0;
        period = FindPeriod();
        cycleStart = ((writePos - period) % capacity + capacity) % capacity;
    }

    /// <summary>Best pitch period (60..500 Hz) of the recent history, or 10 ms if none is clear.</summary>
    private int FindPeriod()
    {
        int minLag = SampleRate / 500, maxLag = SampleRate / 60;
        int fallback = Math.Max(1, Math.Min(filled, SampleRate / 100));
        int window = Math.Min(filled - maxLag, SampleRate / 50);
        if (window < minLag) return fallback;
        double bestScore = 0.5;
        int best = fallback;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            double xy = 0, xx = 0, yy = 0;
            for (int n = 1; n <= window; n++)
            {
                double x = Mono(writePos - n), y = Mono(writePos - n - lag);
                xy += x * y; xx += x * x; yy += y * y;
            }
            if (xx <= 0 || yy <= 0) continue;
            double score = xy / Math.Sqrt(xx * yy);
            if (score > bestScore) { bestScore = score; best = lag; }
        }
        return best;
    }

    private double Mono(int index)
    {
        index = ((index % capacity) + capacity) % capacity;
        double s = 0;
        for (int c = 0; c < channels; c++) s += history[c][index];
        return s / channels;
    }

    private void Generate(Span<short> dest, int frames)
    {
        frames = Math.Min(frames, dest.Length / channels);
        float full = FullGainMs * 0.001f * SampleRate, fade = FadeMs * 0.001f * SampleRate;
        for (int i = 0; i < frames; i++)
        {
            float gain = synthFrames < full ? 1f : Math.Max(0f, 1f - (synthFrames - full) / fade);
            int idx = (cycleStart + phase) % capacity;
            for (int c = 0; c < channels; c++)
            {
                float v = filled == 0 ? 0f : history[c][idx] * gain;
                dest[i * channels + c] = (short)Math.Clamp(MathF.Round(v), short.MinValue, short.MaxValue);
            }
            if (++phase >= period) phase = 0;
            synthFrames++;
        }
    }
}
