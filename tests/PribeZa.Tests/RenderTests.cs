using System.Numerics;
using Microsoft.Graphics.Canvas;
using PribeZa;
using Windows.Foundation;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The world renderers: the world-rectangle clip and the effect pause timing.</summary>
public class RenderTests
{
    // A rotated view always clips with a layer; an unrotated one tries Direct2D first and, when
    // the native context can't be had, gives it up for the device until the device is reset.
    [Fact]
    public void RectClipperFallsBackToLayersUntilTheDeviceIsReset()
    {
        var clipper = new WorldRectClipper("test_clip", "テストの切り抜き");
        var drawing = new CanvasDrawingSession(new CanvasDevice())
        {
            Transform = Matrix3x2.CreateRotation(0.3f),
        };
        using (clipper.Begin(drawing, new Rect(0, 0, 10, 10))) { }
        Assert.Equal(1, clipper.LayerCount);

        drawing.Transform = Matrix3x2.CreateScale(2f) * Matrix3x2.CreateTranslation(5, 5);
        using (clipper.Begin(drawing, new Rect(0, 0, 10, 10))) { }
        using (clipper.Begin(drawing, new Rect(0, 0, 10, 10))) { }
        Assert.Equal(0, clipper.DirectCount);
        Assert.Equal(3, clipper.LayerCount);
        Assert.Equal(IntPtr.Zero, clipper.ContextOf(drawing));

        clipper.ResetForNewDevice();
        clipper.WithLayer = true;
        using (clipper.Begin(drawing, new Rect(0, 0, 10, 10))) { }
        Assert.Equal(4, clipper.LayerCount);
    }

    // A paused effect holds full for its linger, then fades out over 1.2 s; on resume it climbs
    // from where the pause had got to back to full over 0.5 s.
    [Fact]
    public void PausedEffectLingersFadesAndRampsBackOnResume()
    {
        var item = new WorldEffectItemState { ItemId = "effect-1" };
        Assert.Equal(1f, WorldEffectRenderer.PauseGain(item, 1f, 5_000));

        item.Pause(10_000);
        Assert.Equal(1f, WorldEffectRenderer.PauseGain(item, 1f, 10_900));
        Assert.Equal(0.5f, WorldEffectRenderer.PauseGain(item, 1f, 11_600), 3);
        Assert.Equal(0f, WorldEffectRenderer.PauseGain(item, 1f, 14_000));

        item.Resume(11_600);
        Assert.Equal(0.5f, WorldEffectRenderer.PauseGain(item, 1f, 11_600), 3);
        Assert.Equal(0.75f, WorldEffectRenderer.PauseGain(item, 1f, 11_850), 3);
        Assert.Equal(1f, WorldEffectRenderer.PauseGain(item, 1f, 12_100), 3);
    }
}

/// <summary>The lyrics blocks the MV lyrics renderer is handed: the current and next blocks and the countdown.</summary>
public class RenderLyricsContextTests
{
    private const string Lyrics = "[00:10.00]一行目\n続き\n[00:25.00]二行目\n[00:27.00]三行目";

    // Before the first row and across a long gap the seconds are counted; within five seconds
    // of the next block dots count down instead; after the last row there is nothing to count.
    [Theory]
    [InlineData(3.0, "", "一行目\n続き", "♪ あと 7 秒")]
    [InlineData(18.0, "一行目\n続き", "二行目", "♪ あと 7 秒")]
    [InlineData(22.3, "一行目\n続き", "二行目", "● ● ●")]
    [InlineData(25.5, "二行目", "三行目", "● ●")]
    [InlineData(30.0, "三行目", "", "")]
    public void CurrentAndNextBlocksWithTheCountdown(double seconds, string current, string next, string countdown)
    {
        WorldDynamicItemContext.ParseLyrics(Lyrics, seconds, -1, out var c, out var n, out var cd);
        Assert.Equal(current, c);
        Assert.Equal(next, n);
        Assert.Equal(countdown, cd);
    }
}
