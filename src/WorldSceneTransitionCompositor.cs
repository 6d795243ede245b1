/*
 * Blends a snapshot of the last frame before a world switch into the following frames on the GPU.
 * Begin copies the current frame into a private outgoing target at output size. While the
 * transition is active, each Compose call draws the outgoing and incoming images through
 * WorldTransitionCompositor into a reused program target, and SetProgress drives the eased blend.
 * End, which Begin and Dispose also call, frees both targets and updates the counters that
 * DiagnosticSummary reports.
 */
using System;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// ワールド切替専用のGPU合成。通常描画と切替描画のバッファを分け、全体の黒画面化を避ける。
/// </summary>
internal sealed class WorldSceneTransitionCompositor : IDisposable
{
    private CanvasRenderTarget? outgoing;
    private CanvasRenderTarget? program;
    private WorldVisualTransition transition;
    /// <summary>
    /// Reaching 1 makes IsActive false even while the outgoing snapshot still exists; the targets
    /// are freed only by End.
    /// </summary>
    private float progress = 1;
    /// <summary>
    /// These totals only grow and are read by DiagnosticSummary to compare target allocations with
    /// releases.
    /// </summary>
    private long targetCreateCount, targetDisposeCount;

    public bool IsActive => outgoing != null
        && transition != WorldVisualTransition.Cut
        && progress < 1;

    public void Begin(CanvasDevice device, CanvasRenderTarget source, int outputWidth, int outputHeight,
        WorldVisualTransition selected)
    {
        // Any earlier transition is freed first, so a Cut or a rejected source leaves the
        // compositor inactive.
        End();
        if (selected == WorldVisualTransition.Cut) return;
        var sourceWidth = (double)source.SizeInPixels.Width;
        var sourceHeight = (double)source.SizeInPixels.Height;
        // The source must match the output aspect ratio within 1%. For 1920 × 1080 into 1280 × 720
        // the cross products are equal (1382400 each); a mismatched ratio returns here without
        // starting a transition.
        if (Math.Abs(sourceWidth * outputHeight - (double)outputWidth * sourceHeight)
            > 0.01 * outputWidth * sourceHeight) return;
        transition = selected;
        progress = 0;
        outgoing = CreateTarget(device, outputWidth, outputHeight);
        targetCreateCount++;
        using var d = outgoing.CreateDrawingSession();
        d.Clear(Color.FromArgb(0, 0, 0, 0));
        // The whole source is scaled into the output-sized snapshot.
        d.DrawImage(source,
            new Rect(0, 0, outputWidth, outputHeight),
            new Rect(0, 0, source.SizeInPixels.Width, source.SizeInPixels.Height));
    }

    public void SetProgress(double value)
    {
        progress = (float)Math.Clamp(value, 0, 1);
    }

    public CanvasRenderTarget Compose(CanvasDevice device, CanvasRenderTarget incoming)
    {
        if (!IsActive || outgoing == null) return incoming;
        // A snapshot made on another device cannot be drawn here, so the transition is dropped and
        // the frame passes through unchanged.
        if (outgoing.Device != device)
        {
            End();
            return incoming;
        }
        // The program target follows the incoming frame size and is rebuilt whenever that size or
        // the device changes.
        EnsureProgram(device, (int)incoming.SizeInPixels.Width, (int)incoming.SizeInPixels.Height);
        using var d = program!.CreateDrawingSession();
        d.Clear(Color.FromArgb(0, 0, 0, 0));
        var bounds = new Rect(0, 0, incoming.SizeInPixels.Width, incoming.SizeInPixels.Height);
        WorldTransitionCompositor.Draw(d, transition, bounds, (float)WorldVisualTransitions.Ease(progress),
            dd => dd.DrawImage(outgoing, bounds,
                new Rect(0, 0, outgoing.SizeInPixels.Width, outgoing.SizeInPixels.Height)),
            dd => dd.DrawImage(incoming, bounds,
                new Rect(0, 0, incoming.SizeInPixels.Width, incoming.SizeInPixels.Height)));
        // The returned target belongs to this object and is disposed by End or by a later resize
        // in EnsureProgram, so callers must not keep or dispose it.
        return program;
    }

    public void End()
    {
        progress = 1;
        transition = WorldVisualTransition.Cut;
        // Each released target adds to the disposal count, matching the creation count incremented
        // in Begin and EnsureProgram.
        outgoing?.Dispose();
        if (outgoing != null) targetDisposeCount++;
        outgoing = null;
        program?.Dispose();
        if (program != null) targetDisposeCount++;
        program = null;
    }

    public void Dispose()
    {
        End();
    }

    private void EnsureProgram(CanvasDevice device, int width, int height)
    {
        if (program != null
            && program.Device == device
            && (int)program.SizeInPixels.Width == width
            && (int)program.SizeInPixels.Height == height)
        {
            return;
        }
        program?.Dispose();
        if (program != null) targetDisposeCount++;
        program = CreateTarget(device, width, height);
        targetCreateCount++;
    }

    internal string DiagnosticSummary()
    {
        return $"transitionActive={IsActive} "
            + $"transitionOutgoing={(outgoing != null ? 1 : 0)} "
            + $"transitionProgram={(program != null ? 1 : 0)} "
            + $"transitionCreate={targetCreateCount} "
            + $"transitionDispose={targetDisposeCount}";
    }

    /// <summary>
    /// At 96 DPI, Win2D device-independent units equal pixels, so the sizes passed here are pixel
    /// sizes. The format is BGRA with premultiplied alpha.
    /// </summary>
    private static CanvasRenderTarget CreateTarget(CanvasDevice device, int width, int height)
        => new(device, width, height, 96,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, Microsoft.Graphics.Canvas.CanvasAlphaMode.Premultiplied);
}
