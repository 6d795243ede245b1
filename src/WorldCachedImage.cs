/*
 * Holds one or more decoded GPU bitmaps of an image along with cumulative frame end times, so an
 * animated image plays by picking a bitmap for each paint from the current Unix time. Static wraps
 * one bitmap with no timings, Animated takes frames that are already prepared, and Dispose
 * releases every bitmap.
 */
using Microsoft.Graphics.Canvas;

namespace PribeZa;

// Immutable bitmap frame(s). Playing an animated image means indexing GPU bitmaps by their frame end
// times at paint time, not decoding or resampling an image.
internal sealed class WorldCachedImage : IDisposable
{
    private readonly CanvasBitmap[] frames;
    private readonly int[] frameEndMilliseconds;
    private readonly int durationMilliseconds;

    private WorldCachedImage(CanvasBitmap[] frames, int[] frameEndMilliseconds, uint originalWidth, uint originalHeight)
    {
        this.frames = frames;
        this.frameEndMilliseconds = frameEndMilliseconds;
        // The duration is the last end time, because the end times are cumulative; with no timings
        // it is 0, so FrameAt returns the first frame.
        durationMilliseconds = frameEndMilliseconds.Length == 0 ? 0 : frameEndMilliseconds[^1];
        foreach (var frame in frames)
        {
            // Estimated at 4 bytes per pixel, so a 100x50 frame adds 20,000; the long cast keeps
            // large frames from overflowing int.
            DecodedBytes += (long)frame.SizeInPixels.Width * frame.SizeInPixels.Height * 4;
        }

        // Clamped to at least 1, so a zero size is never reported.
        OriginalWidth = Math.Max(1, originalWidth);
        OriginalHeight = Math.Max(1, originalHeight);
    }

    public CanvasBitmap FirstFrame => frames[0];
    internal int FrameCount => frames.Length;
    internal long DecodedBytes { get; }
    internal uint OriginalWidth { get; }
    internal uint OriginalHeight { get; }
    internal uint HeldLongSide => Math.Max(frames[0].SizeInPixels.Width, frames[0].SizeInPixels.Height);

    public static WorldCachedImage Static(CanvasBitmap bitmap, uint originalWidth, uint originalHeight) =>
        new([bitmap], [], originalWidth, originalHeight);

    public static WorldCachedImage Animated(
        CanvasBitmap[] frames,
        int[] frameEndMilliseconds,
        uint originalWidth,
        uint originalHeight) =>
        new(frames, frameEndMilliseconds, originalWidth, originalHeight);

    public CanvasBitmap FrameAt(long unixNowMs)
    {
        if (frames.Length == 1 || durationMilliseconds <= 0)
        {
            return frames[0];
        }

        return frames[WorldAnimatedImageTiming.FrameIndex(frameEndMilliseconds, unixNowMs)];
    }

    internal CanvasBitmap FrameAtIndex(int index) => frames[index];
    internal int[] CopyFrameEndMilliseconds() => [.. frameEndMilliseconds];

    public void Dispose()
    {
        foreach (var frame in frames)
        {
            frame.Dispose();
        }
    }
}
