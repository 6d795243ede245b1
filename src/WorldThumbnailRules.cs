/*
 * Scales image dimensions so the longer side becomes 512 px while keeping the aspect ratio, for
 * both larger and smaller sources.
 */
using System;

namespace PribeZa;

/// <summary>画像サムネイルの大きさを長辺に合わせて求める。</summary>
internal static class WorldThumbnailRules
{
    public const int LongSide = 512;

    public static (uint Width, uint Height) Size(uint sourceWidth, uint sourceHeight)
    {
        if (sourceWidth == 0 || sourceHeight == 0) { return (0, 0); }
        // Example: 2000×1000 gives a scale of 0.256 and a size of 512×256. For 1×10000 the width
        // rounds to 0 and is raised to 1.
        double scale = (double)LongSide / Math.Max(sourceWidth, sourceHeight);
        return (Math.Max(1u, (uint)Math.Round(sourceWidth * scale)), Math.Max(1u, (uint)Math.Round(sourceHeight * scale)));
    }
}
