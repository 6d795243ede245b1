/*
 * Pure geometry for placing cards: grid snapping, grid-size normalisation, validation of numeric
 * input, alignment, even spacing, and overlay regions for a vertical stream. Snapping and numeric
 * creation hand their result to WorldObjectGeometry.ClampToScene with a WorldPlacementArea. Align
 * and Distribute copy the input into a new array and return that copy untouched when any rectangle
 * is non-finite or has a width or height of zero or less. No method keeps state between calls.
 */
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>カード配置の純粋な計算。UI と保存に依存しない。</summary>
internal static class WorldLayoutRules
{
    /// <summary>
    /// Fallback both for a zero or negative size in DisplayGridStep and for any size outside the
    /// allowed set in NormalizeGridSize.
    /// </summary>
    public const int DefaultGridSize = 40;

    /// <summary>数値配置の主点を格子へロックする。</summary>
    public static WorldPoint SnapPoint(
        WorldPoint point,
        double gridSize)
    {
        // A NaN, infinite, zero or negative grid size returns the point as given, so SnapValue
        // never divides by zero.
        if (!point.IsFinite || !IsUsableGridSize(gridSize))
        {
            return point;
        }
        return new WorldPoint(
            SnapValue(point.X, gridSize),
            SnapValue(point.Y, gridSize));
    }

    /// <summary>数値配置欄の矩形を格子へロックしてから画面内へ収める</summary>
    [Obsolete("横固定。範囲 (キャンバスを持つ) を渡す")]
    public static WorldRect SnapPosition(WorldRect rect, double gridSize)
        => SnapPosition(rect, gridSize, default);

    /// <summary>
    /// Only X and Y are snapped; width and height are kept, and the snap happens before the clamp.
    /// </summary>
    public static WorldRect SnapPosition(WorldRect rect, double gridSize, WorldPlacementArea area)
    {
        if (!rect.IsFinite || !IsUsableGridSize(gridSize))
        {
            return rect;
        }
        WorldRect snapped = rect with
        {
            X = SnapValue(rect.X, gridSize),
            Y = SnapValue(rect.Y, gridSize)
        };
        return WorldObjectGeometry.ClampToScene(snapped, area);
    }

    /// <summary>表示中の拡大率で潰れないだけの間引き間隔を返す</summary>
    public static int DisplayGridStep(int gridSize, double viewportScale, double minPixels = 8d)
    {
        if (gridSize <= 0)
        {
            gridSize = DefaultGridSize;
        }
        if (!double.IsFinite(viewportScale) || viewportScale <= 0d)
        {
            return gridSize;
        }
        int step = gridSize;
        // Example: grid 10 at scale 0.3 draws 3 px, so the step doubles to 20 (6 px) and then to
        // 40 (12 px) and stops. The 1920 limit is checked before doubling, so grid 10 at a tiny
        // scale can still reach 2560. A minPixels of zero or less never doubles.
        while (step * viewportScale < minPixels && step < 1920d)
        {
            step *= 2;
        }
        return step;
    }

    /// <summary>候補にない値は既定値へ戻す</summary>
    public static int NormalizeGridSize(int gridSize) =>
        gridSize is 10 or 20 or DefaultGridSize or 80 or 160
            ? gridSize
            : DefaultGridSize;

    /// <summary>数値配置欄の値を <paramref name="area"/> の範囲へ収めて新しい矩形にする。
    /// 値が有限でないか、幅・高さが 16 未満なら失敗する。</summary>
    public static bool TryCreateNumericRect(
        double x,
        double y,
        double width,
        double height,
        out WorldRect rect,
        WorldPlacementArea area = default)
    {
        WorldRect candidate = new(x, y, width, height);
        // The 16 minimum is checked on the raw values before clamping; for example, a width of
        // 15.9 returns false with a default rect.
        if (!candidate.IsFinite ||
            width < 16d ||
            height < 16d)
        {
            rect = default;
            return false;
        }
        rect = WorldObjectGeometry.ClampToScene(candidate, area);
        return true;
    }

    /// <summary>複数のカードを指定した辺または中心線に揃える。</summary>
    public static WorldRect[] Align(
        IReadOnlyList<WorldRect> rects,
        WorldLayoutAlignment alignment)
    {
        // ToArray copies the input, so the caller's list is never modified, and the copy is
        // returned as is on failure.
        WorldRect[] result = rects.ToArray();
        if (!TryGetBounds(result, out WorldRect bounds))
        {
            return result;
        }
        for (int i = 0; i < result.Length; i++)
        {
            WorldRect rect = result[i];
            // Horizontal modes change only X and vertical modes only Y. Example: bounds X 0, width
            // 100 and a card 40 wide centres at x 30.
            double x = alignment switch
            {
                WorldLayoutAlignment.Left => bounds.X,
                WorldLayoutAlignment.HorizontalCenter =>
                    bounds.X + (bounds.Width - rect.Width) / 2d,
                WorldLayoutAlignment.Right => bounds.Right - rect.Width,
                _ => rect.X
            };
            double y = alignment switch
            {
                WorldLayoutAlignment.Top => bounds.Y,
                WorldLayoutAlignment.VerticalCenter =>
                    bounds.Y + (bounds.Height - rect.Height) / 2d,
                WorldLayoutAlignment.Bottom => bounds.Bottom - rect.Height,
                _ => rect.Y
            };
            result[i] = rect with { X = x, Y = y };
        }
        return result;
    }

    /// <summary>端 2 つを維持して、中間のカードの間隔を揃える。</summary>
    public static WorldRect[] Distribute(
        IReadOnlyList<WorldRect> rects,
        WorldLayoutDistribution distribution)
    {
        WorldRect[] result = rects.ToArray();
        // With fewer than three cards there is no middle card to move.
        if (result.Length < 3 || result.Any(rect => !IsUsable(rect)))
        {
            return result;
        }
        // Sorting by leading edge, with the original index breaking ties, gives a deterministic
        // order even when cards share a position.
        int[] order = Enumerable
            .Range(0, result.Length)
            .OrderBy(index => distribution == WorldLayoutDistribution.HorizontalSpacing
                ? result[index].X
                : result[index].Y)
            .ThenBy(index => index)
            .ToArray();
        if (distribution == WorldLayoutDistribution.HorizontalSpacing)
        {
            double left = result[order[0]].X;
            double right = result[order[^1]].Right;
            double width = result.Sum(rect => rect.Width);
            // Example: X 0/W 10, X 50/W 20, X 100/W 10 gives span 110, total width 40, gap 35, so
            // the cards land at 0, 45 and 100. Overlapping cards give a negative gap.
            double gap = (right - left - width) / (result.Length - 1);
            double x = left;
            foreach (int index in order)
            {
                WorldRect rect = result[index];
                result[index] = rect with { X = x };
                x += rect.Width + gap;
            }
        }
        else
        {
            double top = result[order[0]].Y;
            double bottom = result[order[^1]].Bottom;
            double height = result.Sum(rect => rect.Height);
            double gap = (bottom - top - height) / (result.Length - 1);
            double y = top;
            foreach (int index in order)
            {
                WorldRect rect = result[index];
                result[index] = rect with { Y = y };
                y += rect.Height + gap;
            }
        }
        return result;
    }

    private static bool TryGetBounds(
        IReadOnlyList<WorldRect> rects,
        out WorldRect bounds)
    {
        if (rects.Count == 0 || rects.Any(rect => !IsUsable(rect)))
        {
            bounds = default;
            return false;
        }
        double left = rects.Min(rect => rect.X);
        double top = rects.Min(rect => rect.Y);
        double right = rects.Max(rect => rect.Right);
        double bottom = rects.Max(rect => rect.Bottom);
        // The union of all the cards is the reference for every alignment mode.
        bounds = new WorldRect(left, top, right - left, bottom - top);
        return true;
    }

    private static bool IsUsable(WorldRect rect) =>
        rect.IsFinite && rect.Width > 0d && rect.Height > 0d;

    private static bool IsUsableGridSize(double gridSize)
        => double.IsFinite(gridSize) && gridSize > 0d;

    /// <summary>
    /// AwayFromZero sends exact halves outward: with grid 40, 20 snaps to 40 and -20 snaps to -40.
    /// </summary>
    private static double SnapValue(double value, double gridSize)
        => Math.Round(
            value / gridSize,
            MidpointRounding.AwayFromZero) * gridSize;

    /// <summary>縦長配信向けの重ね領域。1 つ目はシーン下端 2 割の帯、
    /// 2 つ目はその上に残る部分の右端 1 割の列。</summary>
    public static (WorldRect Top, WorldRect Right) VerticalStreamOverlay(WorldCanvasSize canvas)
    {
        // Example: a 1080×1920 scene gives a band at y 1536 with height 384, and a column at x 972
        // with width 108 and height 1536.
        double topH = canvas.SceneHeight * 0.8;
        double rightW = canvas.SceneWidth * 0.9;
        return (
            new WorldRect(0d, topH, canvas.SceneWidth, canvas.SceneHeight - topH),
            new WorldRect(rightW, 0d, canvas.SceneWidth - rightW, topH));
    }
}
