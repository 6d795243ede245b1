using Microsoft.Graphics.Canvas;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>Renders a single avatar figure to a PNG image.</summary>
internal static class WorldVrmFigure
{
    private const int Width = 682, Height = 1024;

    /// <summary>
    /// Renders a model standing at rest into a PNG. Frames advance at 60 per second for up to
    /// two seconds; after the first second rendering stops as soon as the blink has decayed.
    /// </summary>
    public static async Task<byte[]> RenderPngAsync(CanvasDevice device, WorldVrmAsset asset, WorldVrmFraming framing, bool trial)
    {
        using var gpu = new WorldVrmGpu(device);
        using var instance = new WorldVrmInstance(gpu, asset);
        using (var session = device.Lock())
        {
            // There are 121 frames at most, times 0 to 2 s, so motion and blink can settle before
            // the capture.
            for (int i = 0; i <= 120; i++)
            {
                var time = i / 60.0;
                var input = new WorldVrmPoseInput(time, 0f, false, 1, default, trial, true, false, default, framing,
                    false, 1f, 1f, default, false, 1f, null, WorldVrmIdlePose.Classic, 0u, null, null, default, float.NaN,
                    false, null, false, true, default);
                // The surface holds the last rendered frame; it is saved once the loop ends.
                instance.Render(Width, Height, in input, 2048);
                // Frames keep running through at least the first second, so an early zero blink
                // cannot end the loop before the pose settles.
                if (i >= 60 && instance.Motion is { } settle && settle.Frame.Blink <= 0)
                    break;
            }
        }
        using var stream = new InMemoryRandomAccessStream();
        await instance.Surface.SaveAsync(stream, CanvasBitmapFileFormat.Png);
        // The byte count is read before rewinding, and the reader loads exactly that many bytes
        // from the start of the stream.
        var bytes = new byte[stream.Size];
        stream.Seek(0);
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
