namespace PribeZa;

/// <summary>
/// Peak limiter for interleaved float blocks at 16-bit scale (±32768). The gain follows the block
/// peak with the attack and release times, holding the output under the ceiling; the final
/// conversion to PCM clamps what remains. While disabled, Process only tracks the input peak.
/// </summary>
public sealed class MasterLimiter
{
    private int sampleRate;
    private volatile bool enabled;
    private float ceilingLin = 32767f;
    private float attackMs = 1f, releaseMs = 80f;
    private float attackCoeff, releaseCoeff;
    private float gain = 1f;

    /// <summary>Gain reduction (dB, >= 0) at the end of the last block.</summary>
    public float LastReductionDb { get; private set; }

    /// <summary>Input peak (dBFS) of the last block, −120 for silence.</summary>
    public float LastInputPeakDb { get; private set; } = -120f;

    public MasterLimiter() : this(48000) { }

    public MasterLimiter(int sampleRate)
    {
        this.sampleRate = sampleRate > 0 ? sampleRate : 48000;
        UpdateCoeffs();
    }

    public void SetSampleRate(int rate)
    {
        if (rate <= 0 || rate == sampleRate) return;
        sampleRate = rate;
        UpdateCoeffs();
    }

    public void Configure(bool enabled, float ceilingDb, float attackMs, float releaseMs)
    {
        ceilingLin = MathF.Pow(10f, Math.Min(ceilingDb, 0f) / 20f) * 32767f;
        this.attackMs = Math.Max(0.01f, attackMs);
        this.releaseMs = Math.Max(1f, releaseMs);
        UpdateCoeffs();
        if (!enabled && this.enabled) Reset();
        this.enabled = enabled;
    }

    public void Reset()
    {
        gain = 1f;
        LastReductionDb = 0f;
        LastInputPeakDb = -120f;
    }

    private void UpdateCoeffs()
    {
        attackCoeff = MathF.Exp(-1f / (attackMs * 0.001f * sampleRate));
        releaseCoeff = MathF.Exp(-1f / (releaseMs * 0.001f * sampleRate));
    }

    /// <summary>Limits <paramref name="frames"/> interleaved frames in place.</summary>
    public void Process(float[] buffer, int frames, int channels)
    {
        if (buffer == null || channels <= 0) return;
        int count = Math.Min(frames * channels, buffer.Length);
        float peak = 0f;
        bool on = enabled;
        for (int i = 0; i < count; i += channels)
        {
            float framePeak = 0f;
            for (int c = 0; c < channels && i + c < count; c++)
            {
                float a = MathF.Abs(buffer[i + c]);
                if (a > framePeak) framePeak = a;
            }
            if (framePeak > peak) peak = framePeak;
            if (!on) continue;

            float target = framePeak > ceilingLin ? ceilingLin / framePeak : 1f;
            gain = target < gain
                ? target + (gain - target) * attackCoeff
                : target + (gain - target) * releaseCoeff;
            // The smoothed gain may still let a fast peak through; the frame is held at the ceiling.
            float g = framePeak * gain > ceilingLin ? ceilingLin / framePeak : gain;
            for (int c = 0; c < channels && i + c < count; c++)
                buffer[i + c] *= g;
        }
        LastInputPeakDb = peak > 0f ? 20f * MathF.Log10(peak / 32767f) : -120f;
        LastReductionDb = on ? -20f * MathF.Log10(Math.Max(gain, 1e-6f)) : 0f;
    }

    /// <summary>Rounds and clamps <paramref name="count"/> samples into 16-bit PCM.</summary>
    public void ConvertToPcm16(float[] source, short[] dest, int count)
    {
        count = Math.Min(count, Math.Min(source.Length, dest.Length));
        for (int i = 0; i < count; i++)
        {
            float v = MathF.Round(source[i]);
            dest[i] = v >= 32767f ? short.MaxValue : v <= -32768f ? short.MinValue : (short)v;
        }
    }
}
