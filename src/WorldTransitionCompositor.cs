/*
 * Blends an outgoing and an incoming scene on a Win2D drawing session for a visual transition.
 * Callers pass delegates that draw each scene, and Draw clamps progress to 0..1 and dispatches on
 * the transition kind. Most effects draw the outgoing scene first and then paint the incoming one
 * over it, limited by an opacity layer, a clip rectangle or geometry, or a temporary transform.
 * Every layer is disposed by a using declaration, and every transform change is restored in a
 * finally block.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal static class WorldTransitionCompositor
{
    public static void Draw(
        CanvasDrawingSession drawing,
        WorldVisualTransition transition,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawOutgoing,
        Action<CanvasDrawingSession> drawIncoming)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(drawOutgoing);
        ArgumentNullException.ThrowIfNull(drawIncoming);

        // Clamping keeps every formula below in range; progress 1.3 would otherwise give wipe
        // rectangles wider than bounds and a negative cross-fade opacity.
        progress = Math.Clamp(progress, 0f, 1f);
        switch (transition)
        {
            // Both scenes go through opacity layers; at progress 0.25 the outgoing scene draws at
            // 0.75 and the incoming scene at 0.25.
            case WorldVisualTransition.CrossFade:
                DrawOpacity(drawing, 1f - progress, drawOutgoing);
                DrawOpacity(drawing, progress, drawIncoming);
                break;
            case WorldVisualTransition.WipeFromLeft:
            case WorldVisualTransition.WipeFromRight:
            case WorldVisualTransition.WipeFromTop:
            case WorldVisualTransition.WipeFromBottom:
                // The outgoing scene is drawn unclipped first, so the incoming scene covers it
                // only inside the growing wipe rectangle.
                drawOutgoing(drawing);
                DrawClipped(drawing, WipeRect(transition, bounds, progress), drawIncoming);
                break;
            case WorldVisualTransition.SlideFromLeft:
            case WorldVisualTransition.SlideFromRight:
            case WorldVisualTransition.SlideFromTop:
            case WorldVisualTransition.SlideFromBottom:
                drawOutgoing(drawing);
                // The offset starts one full bounds size away and reaches zero at progress 1;
                // SlideFromLeft with width 800 at progress 0.25 gives dx = -600. The discard arm
                // is SlideFromBottom, starting below the bounds.
                var offset = transition switch
                {
                    WorldVisualTransition.SlideFromLeft => ((float)(-bounds.Width * (1f - progress)), 0f),
                    WorldVisualTransition.SlideFromRight => ((float)(bounds.Width * (1f - progress)), 0f),
                    WorldVisualTransition.SlideFromTop => (0f, (float)(-bounds.Height * (1f - progress))),
                    _ => (0f, (float)(bounds.Height * (1f - progress))),
                };
                // Scale 1, rotation 0 and opacity 1 leave only the translation, while the outgoing
                // scene stays still underneath.
                DrawTransformed(drawing, bounds, offset.Item1, offset.Item2, 1f, 0f, 1f, drawIncoming);
                break;
            case WorldVisualTransition.PushLeft:
            case WorldVisualTransition.PushRight:
            case WorldVisualTransition.PushUp:
            case WorldVisualTransition.PushDown:
                DrawPush(drawing, transition, bounds, progress, drawOutgoing, drawIncoming);
                break;
            case WorldVisualTransition.ZoomIn:
                // The outgoing scene fades only to 0.2 opacity at progress 1. The incoming scene
                // grows from 0.72 to 1 about the centre while its opacity follows progress, so at
                // 0.5 its scale is 0.86.
                DrawOpacity(drawing, 1f - progress * 0.8f, drawOutgoing);
                DrawTransformed(drawing, bounds, 0f, 0f, 0.72f + progress * 0.28f, 0f, progress, drawIncoming);
                break;
            case WorldVisualTransition.ZoomOut:
                DrawOpacity(drawing, 1f - progress * 0.8f, drawOutgoing);
                // The incoming scene starts enlarged at 1.32 and shrinks to 1; at progress 0.5 its
                // scale is 1.16.
                DrawTransformed(drawing, bounds, 0f, 0f, 1.32f - progress * 0.32f, 0f, progress, drawIncoming);
                break;
            case WorldVisualTransition.RotateClockwise:
            case WorldVisualTransition.RotateCounterClockwise:
            {
                DrawOpacity(drawing, 1f - progress * 0.8f, drawOutgoing);
                // The sign only mirrors the rotation between the two kinds.
                var direction = transition == WorldVisualTransition.RotateClockwise ? 1f : -1f;
                // The angle starts at 14 degrees, converted to radians, and unwinds to 0 while the
                // scale rises from 0.78 to 1. At progress 0.5 that gives 7 degrees (about 0.122
                // rad) and a scale of 0.89.
                DrawTransformed(drawing, bounds, 0f, 0f, 0.78f + progress * 0.22f,
                    direction * (1f - progress) * 14f * MathF.PI / 180f, progress, drawIncoming);
                break;
            }
            case WorldVisualTransition.Iris:
                drawOutgoing(drawing);
                DrawIris(drawing, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.Dissolve:
                drawOutgoing(drawing);
                DrawDissolve(drawing, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.FadeThroughBlack:
                // The solid colour is filled first; the outgoing scene fades out over it in the
                // first half, and the incoming scene fades in over it in the second half.
                DrawFadeThroughColor(drawing, bounds, progress, Color.FromArgb(255, 0, 0, 0), drawOutgoing, drawIncoming);
                break;
            case WorldVisualTransition.FadeThroughWhite:
                DrawFadeThroughColor(drawing, bounds, progress, Color.FromArgb(255, 255, 255, 255), drawOutgoing, drawIncoming);
                break;
            case WorldVisualTransition.DiagonalWipeFromTopLeft:
            case WorldVisualTransition.DiagonalWipeFromTopRight:
                drawOutgoing(drawing);
                DrawDiagonalWipe(drawing, transition, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.SplitHorizontal:
            case WorldVisualTransition.SplitVertical:
                drawOutgoing(drawing);
                DrawSplit(drawing, transition, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.BlindsHorizontal:
            case WorldVisualTransition.BlindsVertical:
                drawOutgoing(drawing);
                DrawBlinds(drawing, transition, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.Checkerboard:
                drawOutgoing(drawing);
                DrawCheckerboard(drawing, bounds, progress, drawIncoming);
                break;
            case WorldVisualTransition.FlipHorizontal:
                DrawFlipHorizontal(drawing, bounds, progress, drawOutgoing, drawIncoming);
                break;
            // Any value not listed above shows the incoming scene alone, with no effect.
            default:
                drawIncoming(drawing);
                break;
        }
    }

    private static void DrawOpacity(
        CanvasDrawingSession drawing,
        float opacity,
        Action<CanvasDrawingSession> draw)
    {
        // At zero or negative opacity no layer is created and the delegate is not called at all.
        if (opacity <= 0f)
        {
            return;
        }

        // Disposing the layer when the method ends pops it after the draw; values above 1 are
        // clamped.
        using var layer = drawing.CreateLayer(Math.Clamp(opacity, 0f, 1f));
        draw(drawing);
    }

    private static void DrawClipped(
        CanvasDrawingSession drawing,
        Rect clip,
        Action<CanvasDrawingSession> draw)
    {
        // An empty clip, as wipes and splits produce at progress 0, draws nothing instead of
        // creating a layer.
        if (clip.Width <= 0 || clip.Height <= 0)
        {
            return;
        }

        using var layer = drawing.CreateLayer(1f, clip);
        draw(drawing);
    }

    /// <summary>
    /// The rectangle is anchored to the starting edge. With bounds (0,0,800,600), WipeFromRight at
    /// progress 0.25 gives x = 600 and width 200. The discard arm is WipeFromBottom.
    /// </summary>
    private static Rect WipeRect(WorldVisualTransition transition, Rect bounds, float progress) => transition switch
    {
        WorldVisualTransition.WipeFromLeft => new Rect(bounds.X, bounds.Y, bounds.Width * progress, bounds.Height),
        WorldVisualTransition.WipeFromRight => new Rect(
            bounds.Right - bounds.Width * progress, bounds.Y, bounds.Width * progress, bounds.Height),
        WorldVisualTransition.WipeFromTop => new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height * progress),
        _ => new Rect(bounds.X, bounds.Bottom - bounds.Height * progress, bounds.Width, bounds.Height * progress),
    };

    private static void DrawPush(
        CanvasDrawingSession drawing,
        WorldVisualTransition transition,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawOutgoing,
        Action<CanvasDrawingSession> drawIncoming)
    {
        // Both scenes move the same way: the outgoing one leaves by progress times the size, and
        // the incoming one trails one full size behind it so their edges touch. PushLeft with
        // width 800 at 0.25 gives dx -200 and 600.
        float outgoingX = 0, outgoingY = 0, incomingX = 0, incomingY = 0;
        switch (transition)
        {
            case WorldVisualTransition.PushLeft:
                outgoingX = (float)(-bounds.Width * progress);
                incomingX = (float)(bounds.Width * (1f - progress));
                break;
            case WorldVisualTransition.PushRight:
                outgoingX = (float)(bounds.Width * progress);
                incomingX = (float)(-bounds.Width * (1f - progress));
                break;
            case WorldVisualTransition.PushUp:
                outgoingY = (float)(-bounds.Height * progress);
                incomingY = (float)(bounds.Height * (1f - progress));
                break;
            // The discard arm is PushDown.
            default:
                outgoingY = (float)(bounds.Height * progress);
                incomingY = (float)(-bounds.Height * (1f - progress));
                break;
        }

        DrawTransformed(drawing, bounds, outgoingX, outgoingY, 1f, 0f, 1f, drawOutgoing);
        DrawTransformed(drawing, bounds, incomingX, incomingY, 1f, 0f, 1f, drawIncoming);
    }

    private static void DrawTransformed(
        CanvasDrawingSession drawing,
        Rect bounds,
        float dx,
        float dy,
        float scale,
        float rotation,
        float opacity,
        Action<CanvasDrawingSession> draw)
    {
        // The caller's transform is saved so it can be composed in and restored afterwards.
        var original = drawing.Transform;
        var center = new Vector2((float)(bounds.X + bounds.Width / 2), (float)(bounds.Y + bounds.Height / 2));
        // System.Numerics matrices apply left to right: move the centre to the origin, scale,
        // rotate, move back plus the offset, then apply the caller's transform. Scaling and
        // rotation therefore pivot on the centre of the bounds.
        drawing.Transform = Matrix3x2.CreateTranslation(-center) *
                            Matrix3x2.CreateScale(scale) *
                            Matrix3x2.CreateRotation(rotation) *
                            Matrix3x2.CreateTranslation(center + new Vector2(dx, dy)) *
                            original;
        // The finally block restores the transform even if the delegate throws, and also when
        // DrawOpacity skips the draw at zero opacity.
        try
        {
            DrawOpacity(drawing, opacity, draw);
        }
        finally
        {
            drawing.Transform = original;
        }
    }

    private static void DrawIris(
        CanvasDrawingSession drawing,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        if (progress <= 0f)
        {
            return;
        }

        // The radius is half the diagonal times progress, so the circle reaches the corners at 1;
        // for 800x600 the diagonal is 1000, giving radius 250 at progress 0.5.
        var radius = (float)(Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height) / 2 * progress);
        using var geometry = CanvasGeometry.CreateEllipse(
            drawing,
            (float)(bounds.X + bounds.Width / 2),
            (float)(bounds.Y + bounds.Height / 2),
            radius,
            radius);
        // The ellipse geometry is the layer's clip, so the incoming scene shows only inside the
        // circle.
        using var layer = drawing.CreateLayer(1f, geometry);
        drawIncoming(drawing);
    }

    private static void DrawDissolve(
        CanvasDrawingSession drawing,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        const int columns = 8;
        const int rows = 6;
        // Ceiling means any positive progress reveals at least one of the 48 cells; progress 0.25
        // reveals 12.
        var revealedCells = Math.Clamp((int)Math.Ceiling(progress * columns * rows), 0, columns * rows);
        var squareWidth = bounds.Width / columns;
        var squareHeight = bounds.Height / rows;
        var stride = 17;
        for (var index = 0; index < columns * rows; index++)
        {
            // Because 17 and 48 share no factor, index*17+11 mod 48 gives each cell a distinct
            // rank, so cells appear in a fixed scattered order, exactly revealedCells at a time.
            // Cell 0 has rank 11 and is shown at 12 revealed; cell 3 has rank 14 and is not.
            if ((index * stride + 11) % (columns * rows) >= revealedCells)
            {
                continue;
            }

            // The cells are row-major: index 13 gives column 5, row 1.
            var column = index % columns;
            var row = index / columns;
            DrawClipped(
                drawing,
                new Rect(bounds.X + column * squareWidth, bounds.Y + row * squareHeight, squareWidth + 0.5, squareHeight + 0.5),
                drawIncoming);
        }
    }

    private static void DrawFadeThroughColor(
        CanvasDrawingSession drawing,
        Rect bounds,
        float progress,
        Color color,
        Action<CanvasDrawingSession> drawOutgoing,
        Action<CanvasDrawingSession> drawIncoming)
    {
        drawing.FillRectangle(bounds, color);
        // At progress 0.25 the outgoing scene draws at 0.5 opacity. At exactly 0.5 the incoming
        // opacity is 0, so only the colour shows. At 0.75 the incoming scene draws at 0.5.
        if (progress < 0.5f)
        {
            DrawOpacity(drawing, 1f - progress * 2f, drawOutgoing);
        }
        else
        {
            DrawOpacity(drawing, (progress - 0.5f) * 2f, drawIncoming);
        }
    }

    private static void DrawDiagonalWipe(
        CanvasDrawingSession drawing,
        WorldVisualTransition transition,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        if (progress <= 0f)
        {
            return;
        }

        // At the end, the incoming scene is drawn whole without building a path.
        if (progress >= 1f)
        {
            drawIncoming(drawing);
            return;
        }

        // In unit coordinates the wipe front is the line u+v = diagonal from the top-left, or
        // (1-u)+v = diagonal from the top-right, and diagonal runs from 0 to 2. Up to 1 the
        // revealed region is a corner triangle; beyond 1 it is a pentagon missing only the
        // opposite corner. Progress 0.25 gives a triangle with legs of half the width and height.
        var diagonal = progress * 2f;
        var originX = (float)bounds.X;
        var originY = (float)bounds.Y;
        var width = (float)bounds.Width;
        var height = (float)bounds.Height;

        // This maps unit coordinates onto the bounds.
        Vector2 Point(float u, float v) => new(originX + u * width, originY + v * height);

        using var builder = new CanvasPathBuilder(drawing);
        var fromTopLeft = transition == WorldVisualTransition.DiagonalWipeFromTopLeft;
        if (fromTopLeft && diagonal <= 1f)
        {
            builder.BeginFigure(Point(0, 0));
            builder.AddLine(Point(diagonal, 0));
            builder.AddLine(Point(0, diagonal));
        }
        else if (fromTopLeft)
        {
            builder.BeginFigure(Point(0, 0));
            builder.AddLine(Point(1, 0));
            builder.AddLine(Point(1, diagonal - 1));
            builder.AddLine(Point(diagonal - 1, 1));
            builder.AddLine(Point(0, 1));
        }
        else if (diagonal <= 1f)
        {
            builder.BeginFigure(Point(1, 0));
            builder.AddLine(Point(1, diagonal));
            builder.AddLine(Point(1 - diagonal, 0));
        }
        else
        {
            builder.BeginFigure(Point(0, 0));
            builder.AddLine(Point(1, 0));
            builder.AddLine(Point(1, 1));
            builder.AddLine(Point(2 - diagonal, 1));
            builder.AddLine(Point(0, diagonal - 1));
        }

        builder.EndFigure(CanvasFigureLoop.Closed);
        using var geometry = CanvasGeometry.CreatePath(builder);
        using var layer = drawing.CreateLayer(1f, geometry);
        drawIncoming(drawing);
    }

    private static void DrawSplit(
        CanvasDrawingSession drawing,
        WorldVisualTransition transition,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        Rect clip;
        if (transition == WorldVisualTransition.SplitHorizontal)
        {
            var width = bounds.Width * progress;
            // The strip grows outward from the middle; with width 800 at progress 0.5 the clip is
            // x = 200, width 400.
            clip = new Rect(bounds.X + (bounds.Width - width) / 2, bounds.Y, width, bounds.Height);
        }
        else
        {
            var height = bounds.Height * progress;
            clip = new Rect(bounds.X, bounds.Y + (bounds.Height - height) / 2, bounds.Width, height);
        }

        DrawClipped(drawing, clip, drawIncoming);
    }

    private static void DrawBlinds(
        CanvasDrawingSession drawing,
        WorldVisualTransition transition,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        var horizontal = transition == WorldVisualTransition.BlindsHorizontal;
        // Horizontal blinds split the height into 8 bands, and vertical blinds split the width
        // into 10.
        var count = horizontal ? 8 : 10;
        for (var index = 0; index < count; index++)
        {
            Rect clip;
            if (horizontal)
            {
                var band = bounds.Height / count;
                var strip = band * progress;
                // Each band reveals a centred strip of band times progress. With height 600 the
                // band is 75, and at progress 0.4 the strip is 30 high, starting 22.5 into its
                // band.
                clip = new Rect(bounds.X, bounds.Y + index * band + (band - strip) / 2, bounds.Width, strip + 0.5);
            }
            else
            {
                var band = bounds.Width / count;
                var strip = band * progress;
                clip = new Rect(bounds.X + index * band + (band - strip) / 2, bounds.Y, strip + 0.5, bounds.Height);
            }

            DrawClipped(drawing, clip, drawIncoming);
        }
    }

    private static void DrawCheckerboard(
        CanvasDrawingSession drawing,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawIncoming)
    {
        const int columns = 8;
        const int rows = 6;
        var squareWidth = bounds.Width / columns;
        var squareHeight = bounds.Height / rows;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Cells with an even row+column open over progress 0 to 0.5, and odd cells over
                // 0.5 to 1. At progress 0.3, even cells are at local 0.6 and odd cells are
                // skipped.
                var offset = (row + column) % 2 == 0 ? 0f : 0.5f;
                var localProgress = Math.Clamp((progress - offset) * 2f, 0f, 1f);
                if (localProgress <= 0f)
                {
                    continue;
                }

                // Each cell grows from its own centre, padded by 0.5 like the dissolve cells.
                var width = squareWidth * localProgress;
                var height = squareHeight * localProgress;
                DrawClipped(
                    drawing,
                    new Rect(
                        bounds.X + column * squareWidth + (squareWidth - width) / 2,
                        bounds.Y + row * squareHeight + (squareHeight - height) / 2,
                        width + 0.5,
                        height + 0.5),
                    drawIncoming);
            }
        }
    }

    private static void DrawFlipHorizontal(
        CanvasDrawingSession drawing,
        Rect bounds,
        float progress,
        Action<CanvasDrawingSession> drawOutgoing,
        Action<CanvasDrawingSession> drawIncoming)
    {
        // The width factor follows |cos(progress·π)|, going 1 → 0 at progress 0.5 → 1, so the
        // scene squeezes to a line and reopens.
        var scaleX = MathF.Abs(MathF.Cos(progress * MathF.PI));
        // Near progress 0.5 the scene would be almost zero wide, so nothing is drawn.
        if (scaleX < 0.01f)
        {
            return;
        }

        // Only one scene draws at a time, with nothing behind it, so whatever is already on the
        // session shows at the sides.
        var draw = progress < 0.5f ? drawOutgoing : drawIncoming;
        var original = drawing.Transform;
        var center = new Vector2((float)(bounds.X + bounds.Width / 2), (float)(bounds.Y + bounds.Height / 2));
        drawing.Transform = Matrix3x2.CreateTranslation(-center) *
                            Matrix3x2.CreateScale(scaleX, 1f) *
                            Matrix3x2.CreateTranslation(center) *
                            original;
        try
        {
            draw(drawing);
        }
        finally
        {
            drawing.Transform = original;
        }
    }
}
