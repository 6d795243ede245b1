/*
 * Clamps a saved window rectangle into a work area, and checks whether saved coordinates and a
 * saved size can be used for restoring a window.
 */
namespace PribeZa;

internal static class WindowPlacementBounds
{
    internal const int MinRestorableWidthDip = 120;
    internal const int MinRestorableHeightDip = 100;

    internal static (int X, int Y, int Width, int Height) Clamp(
        int x,
        int y,
        int width,
        int height,
        int areaX,
        int areaY,
        int areaWidth,
        int areaHeight)
    {
        if (areaWidth <= 0 || areaHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(areaWidth));

        int clampedWidth = Math.Clamp(width, 1, areaWidth);
        int clampedHeight = Math.Clamp(height, 1, areaHeight);
        // The width is clamped first, so the upper bound never drops below areaX, and long math
        // avoids overflow. Example: x=900, width 300, area 0..1000 gives X=700.
        int clampedX = (int)Math.Clamp((long)x,
            areaX, (long)areaX + areaWidth - clampedWidth);
        int clampedY = (int)Math.Clamp((long)y,
            areaY, (long)areaY + areaHeight - clampedHeight);
        return (clampedX, clampedY, clampedWidth, clampedHeight);
    }

    /// <summary>
    /// Only the pair (-1, -1) counts as no saved position.
    /// </summary>
    internal static bool HasPosition(int x, int y) => x != -1 || y != -1;

    internal static bool IsRestorableSize(int width, int height, int savedDpi)
    {
        if (width <= 0 || height <= 0) return false;
        // Converts saved pixels to DIPs, treating a DPI below 48 as 96. Example: 240x200 at 192
        // DPI gives 120x100 DIPs, which is just restorable.
        double scale = 96.0 / (savedDpi >= 48 ? savedDpi : 96);
        return width * scale >= MinRestorableWidthDip &&
            height * scale >= MinRestorableHeightDip;
    }
}
