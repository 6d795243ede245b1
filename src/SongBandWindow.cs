namespace PribeZa;

/// <summary>
/// A short stretch of the playing song's band levels sent with the song analysis: from
/// StartSeconds, <see cref="FramesPerSecond"/> frames a second, <see cref="BandCount"/> bytes a frame
/// (low, mid-low, mid-high, high; 0..255). The default window is empty.
/// </summary>
internal readonly record struct SongBandWindow(byte[]? Levels, double StartSeconds)
{
    public const int BandCount = 4;
    public const int FramesPerSecond = 10;

    public bool IsEmpty => Levels == null || Levels.Length < BandCount;

    /// <summary>The band's level (0..1) at the playback second, false outside the window.</summary>
    public bool TryLevel(double seconds, int band, out float level)
    {
        level = 0;
        if (IsEmpty || (uint)band >= BandCount || !double.IsFinite(seconds)) return false;
        var frame = (int)Math.Floor((seconds - StartSeconds) * FramesPerSecond);
        if (frame < 0 || frame >= Levels!.Length / BandCount) return false;
        level = Levels[frame * BandCount + band] / 255f;
        return true;
    }
}
