/*
 * Maps a 0–1000 slider position to buffer milliseconds piecewise: the first half spans 0.5–20 ms
 * and the second half 20–100 ms, which gives finer steps at small values. PositionFromMilliseconds
 * inverts this.
 */
using System;

namespace PribeZa;

internal static class BufferLayoutPolicy
{
    internal const double SettingsNormalMinMs = 1;
    internal const double SettingsNormalMaxMs = 100;

    internal static double MillisecondsFromPosition(double position)
    {
        double p = Math.Clamp(position, 0, 1000);
        // Position 250 gives 0.5 + 250 × 19.5 / 500 = 10.25 ms.
        return p <= 500
            ? 0.5 + p * (20 - 0.5) / 500
            : 20 + (p - 500) * (SettingsNormalMaxMs - 20) / 500;
    }

    internal static double PositionFromMilliseconds(double ms)
    {
        ms = Math.Clamp(ms, 0.5, SettingsNormalMaxMs);
        return ms <= 20
            ? (ms - 0.5) * 500 / (20 - 0.5)
            : 500 + (ms - 20) * 500 / (SettingsNormalMaxMs - 20);
    }

    /// <summary>
    /// When enabled, the target is raised to peerFrames but never lowered.
    /// </summary>
    internal static int TargetWithPeerMinimum(int target, int peerFrames, bool enabled)
    {
        if (!enabled) return target;
        return Math.Max(target, peerFrames);
    }
}
