/*
 * Holds frequency samples at a fixed, clamped interval; for example, 200 samples at 10 ms span 2
 * seconds.
 */
using System;

namespace PribeZa;

internal sealed class WorldPitchTrack(float[] frequencies, int intervalMs, float amplitude)
{
    public float[] Frequencies { get; } = frequencies;
    public int IntervalMs { get; } = Math.Clamp(intervalMs, 5, 2000);
    public float Amplitude { get; } = Math.Clamp(amplitude, 0.01f, 0.5f);
    public double TotalSeconds => Frequencies.Length * IntervalMs / 1000.0;
}
