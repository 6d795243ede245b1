/*
 * Holds the size limits for canvases and output images, and derives output resolutions from them.
 * A canvas passes IsAcceptableCanvas, and an output quality is a short-side pixel count checked by
 * IsAcceptableShortSide. OutputSize scales the canvas scene size by that short side and rounds
 * each side to an even count. LegacyResolutionFor and Label map values onto the
 * supported-resolution table and the preset names.
 */
namespace PribeZa;

/// <summary>出力解像度（幅 × 高さ）。</summary>
internal readonly record struct WorldOutputResolution(int Width, int Height)
{
    public override string ToString() => $"{Width} × {Height}";
}

/// <summary>キャンバスサイズと出力解像度の契約。</summary>
internal static class WorldCanvasRules
{
    public const int MinSide = 360;
    public const int MaxSide = 3840;
    /// <summary>キャンバスの長辺は短辺のこの倍数まで。</summary>
    public const int MaxAspect = 4;
    /// <summary>出力画質として選べる短辺の範囲。</summary>
    public const int MinShortSide = 360;
    public const int MaxShortSide = 2160;
    /// <summary>出力解像度の各辺の上限。</summary>
    public const int MaxOutputSide = 4096;

    public const double ReceiveLimit = 38400;

    public static readonly WorldViewBounds ReceiveAvatarArea =
        new(0, 0, 3840, 3840);

    public static readonly WorldViewBounds ReceiveObjectArea =
        new(-38400, -38400, 38400, 38400);

    /// <summary>キャンバスサイズのプリセットと表示名。</summary>
    public static readonly (WorldCanvasSize Canvas, string Label)[] Presets =
    {
        (WorldCanvasSize.Landscape, "横 16:9 (1920 × 1080)"),
        (WorldCanvasSize.Portrait, "縦 9:16 (1080 × 1920)"),
        (WorldCanvasSize.Square, "正方形 1:1 (1080 × 1080)")
    };

    // 出力画質（短辺）の選択肢。2160 は横長キャンバスだけが選べる。
    public static int[] QualityChoices(WorldCanvasSize canvas)
        => canvas.IsLandscape
            ? new[] { 720, 1080, 1440, MaxShortSide }
            : new[] { 720, 1080, 1440 };

    /// <summary>受け入れられるキャンバスサイズなら真。</summary>
    public static bool IsAcceptableCanvas(int width, int height)
    {
        if (width is < MinSide or > MaxSide || height is < MinSide or > MaxSide) return false;
        var longer = Math.Max(width, height);
        var shorter = Math.Min(width, height);
        // The long side may be at most four times the short side: 1440 × 360 passes, while 3840 ×
        // 360 fails because 3840 > 1440.
        return longer <= (long)shorter * MaxAspect;
    }

    /// <summary>偶数で範囲内の短辺で、出力解像度が上限に収まるなら真。</summary>
    public static bool IsAcceptableShortSide(WorldCanvasSize canvas, int shortSide)
    {
        if (shortSide is < MinShortSide or > MaxShortSide || shortSide % 2 != 0) return false;
        // The short side is already known to be even and within range here, so only the 4096
        // per-side cap remains to check.
        var output = OutputSize(canvas, shortSide);
        // A landscape 1920 × 1080 canvas at 2160 gives 3840 × 2160, which fits within 4096 on both
        // sides.
        return output.Width <= MaxOutputSide && output.Height <= MaxOutputSide;
    }

    /// <summary>キャンバスの長辺（UI幅・画面縦横比の由来）は変えず、出力解像度は短辺基準で求めてある。</summary>
    public static WorldOutputResolution OutputSize(WorldCanvasSize canvas, int shortSide)
    {
        // Both scene sides are multiplied by the ratio of the requested short side to the canvas
        // short side. For a 1920 × 1080 canvas at 2160 the ratio is 2, giving 3840 × 2160.
        var scale = shortSide / canvas.ShortSide;
        return new WorldOutputResolution(EvenRound(canvas.SceneWidth * scale),
            EvenRound(canvas.SceneHeight * scale));
    }

    /// <summary>短辺に最も近い高さを持つ対応解像度。</summary>
    public static WorldOutputResolution LegacyResolutionFor(int shortSide)
    {
        // The search starts from the second table entry, and only a strictly smaller height
        // difference replaces it, so that entry wins ties. The table needs at least two entries.
        var best = WorldSettingsRules.SupportedResolutions[1];
        foreach (var candidate in WorldSettingsRules.SupportedResolutions)
        {
            if (Math.Abs(candidate.Height - shortSide) < Math.Abs(best.Height - shortSide))
            {
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>キャンバスの表示名。プリセットにないサイズは寸法で表す。</summary>
    public static string Label(WorldCanvasSize canvas)
    {
        foreach (var (preset, label) in Presets)
        {
            if (preset == canvas) return label;
        }
        // Sizes that match no preset are printed without decimals, for example 1280 × 720.
        return $"{canvas.SceneWidth:0} × {canvas.SceneHeight:0}";
    }

    /// <summary>
    /// Halves the value, rounds to the nearest integer (midpoints go to even, the Math.Round
    /// default) and doubles it. So 1081 becomes 1080 and 1083 becomes 1084, and the result is never
    /// below 2.
    /// </summary>
    private static int EvenRound(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
}
