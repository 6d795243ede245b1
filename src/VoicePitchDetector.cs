/*
 * Estimates the pitch of one mono window by a cumulative-mean-normalized difference search over
 * lags: TryDetect fills per-lag difference sums, normalizes them, picks the first dip under a
 * threshold (or the deepest dip as a fallback), and Interpolate refines that lag to a fraction
 * before converting it to Hz.
 */
namespace PribeZa;

/// <summary>
/// Small time-domain pitch detector for calibration. It runs off the realtime audio
/// thread, on a short window of Mic-input-rate mono audio.
/// </summary>
internal sealed class VoicePitchDetector
{
    public const int SampleRate = 16000;
    public const int WindowSamples = 1024;
    public const float MinHz = 65f;
    public const float MaxHz = 1000f;

    /// <summary>
    /// With the constants above, MinLag is floor(16000 / 1000) = 16 and MaxLag is min(ceil(16000 /
    /// 65) = 247, 511) = 247.
    /// </summary>
    private static readonly int MinLag = (int)Math.Floor(SampleRate / MaxHz);
    private static readonly int MaxLag = Math.Min(
        (int)Math.Ceiling(SampleRate / MinHz),
        (WindowSamples / 2) - 1);
    private const float Threshold = 0.20f;

    /// <summary>
    /// Both buffers are reused on every call, so calls on one instance must not overlap.
    /// </summary>
    private readonly float[] difference = new float[MaxLag + 2];
    private readonly float[] normalized = new float[MaxLag + 2];

    /// <summary>
    /// Analyzes one centered mono window. It performs no allocation and mutates no
    /// caller-owned state, making it deterministic for a given window.
    /// </summary>
    public bool TryDetect(ReadOnlySpan<float> window, out float hz, out float clarity)
    {
        hz = 0f;
        clarity = 0f;

        int usableMaxLag = Math.Min(MaxLag, (window.Length / 2) - 1);
        if (usableMaxLag <= MinLag + 2)
            return false;

        // Every lag sums over the same number of samples, which keeps the sums comparable; a
        // 1024-sample window gives 247 lags over 777 samples.
        int overlap = window.Length - usableMaxLag;
        if (overlap < usableMaxLag)
            return false;

        float energy = 0f;
        for (int i = 0; i < window.Length; i++)
            energy += window[i] * window[i];
        if (energy <= 0.0000001f)
            return false;

        for (int lag = 1; lag <= usableMaxLag; lag++)
        {
            float sum = 0f;
            for (int i = 0; i < overlap; i++)
            {
                float delta = window[i] - window[i + lag];
                sum += delta * delta;
            }
            difference[lag] = sum;
        }

        normalized[0] = 1f;
        float cumulative = 0f;
        for (int lag = 1; lag <= usableMaxLag; lag++)
        {
            cumulative += difference[lag];
            // Divides each difference by the running mean of the differences up to its lag, so a
            // value near 0 marks a strong period and 1 means no dip.
            normalized[lag] = cumulative > 0.000000000001f
                ? difference[lag] * lag / cumulative
                : 1f;
        }

        int selected = -1;
        for (int lag = MinLag; lag < usableMaxLag; lag++)
        {
            if (normalized[lag] >= Threshold)
                continue;

            // Walks down to the bottom of the dip rather than stopping at the first lag under the
            // threshold.
            while (lag + 1 < usableMaxLag && normalized[lag + 1] < normalized[lag])
                lag++;

            selected = lag;
            break;
        }

        if (selected < 0)
        {
            float best = float.MaxValue;
            for (int lag = MinLag; lag <= usableMaxLag; lag++)
            {
                if (normalized[lag] < best)
                {
                    best = normalized[lag];
                    selected = lag;
                }
            }

            // Without a threshold crossing, the deepest dip is accepted only if it is at most
            // 0.45.
            if (selected < 0 || best > 0.45f)
                return false;
        }

        float interpolatedLag = Interpolate(selected, usableMaxLag);
        if (interpolatedLag <= 0f)
            return false;

        // For example, a lag of 100.0 gives 16000 / 100 = 160 Hz.
        float pitch = SampleRate / interpolatedLag;
        if (!float.IsFinite(pitch) || pitch is < MinHz or > MaxHz)
            return false;

        hz = pitch;
        clarity = Math.Clamp(1f - normalized[selected], 0f, 1f);
        return true;
    }

    private float Interpolate(int lag, int maxLag)
    {
        // A parabola needs a neighbor on each side, so edge lags stay whole.
        if (lag <= 1 || lag >= maxLag)
            return lag;

        float a = normalized[lag - 1];
        float b = normalized[lag];
        float c = normalized[lag + 1];
        float denominator = a + c - (2f * b);
        if (Math.Abs(denominator) < 0.000000001f)
            return lag;

        // This is the vertex of the parabola through the three points; a shift beyond one lag is
        // rejected.
        float offset = 0.5f * (a - c) / denominator;
        if (!float.IsFinite(offset) || Math.Abs(offset) > 1f)
            return lag;

        return lag + offset;
    }
}
