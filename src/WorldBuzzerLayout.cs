/*
 * Fits a square buzzer image into a tile, centered horizontally and resting on the bottom edge,
 * and derives the plate rectangle and the dome center from that square.
 */
using System;

namespace PribeZa;

/// <summary>
/// A buzzer's shape inside its tile: a dome set on a plate.
/// </summary>
internal readonly record struct WorldBuzzerLayout(
    WorldRect Image,
    WorldRect Plate,
    double DomeCenterX,
    double DomeCenterY)
{
    public const double DomeTopRatio = 0.19;
    public const double DomeCenterRatioY = 0.45;
    public const double PlateHeightRatio = 0.24;
    public const double CrossRatio = 0.46;

    public static WorldBuzzerLayout Of(WorldRect frame)
    {
        var size = Math.Max(1, Math.Min(frame.Width, frame.Height / 1.1));
        var x = frame.X + (frame.Width - size) / 2;
        var y = frame.Y + frame.Height - size;
        var image = new WorldRect(x, y, size, size);
        // The plate is kept inside the frame.
        var plateTop = y + size * 0.17;
        // For a 100×110 frame at the origin, size is 100, y is 10, plateTop is 27 and the plate
        // height is min(27, 24) = 24, so the plate starts at y = 3.
        var plateHeight = Math.Min(plateTop - frame.Y, size * PlateHeightRatio);
        var plateWidth = size * 0.94;
        var plate = new WorldRect(frame.X + (frame.Width - plateWidth) / 2, plateTop - plateHeight, plateWidth, Math.Max(1, plateHeight));
        return new WorldBuzzerLayout(image, plate, x + size * 0.5, y + size * DomeCenterRatioY);
    }
}
