namespace PribeZa;

/// <summary>
/// An animated figure decoded to BGRA frames, with each frame's end time in milliseconds from the
/// start of the loop. The frame shown follows the wall clock, so every viewer shows the same one.
/// </summary>
public sealed class FigureAnimation(FigureBitmap[] frames, int[] frameEndMilliseconds)
{
    public FigureBitmap FrameAt(long unixNowMs, out int index)
    {
        index = frames.Length <= 1 ? 0 : WorldAnimatedImageTiming.FrameIndex(frameEndMilliseconds, unixNowMs);
        return frames[index];
    }
}
