/*
 * Turns arrow-key nudges into displacements. Delta maps a direction and the large flag to a 1 or
 * 10 unit step. ClampGroupDelta then limits one shared displacement for a whole group so that each
 * finite rectangle keeps at least 32 units overlapping the placement area.
 */
namespace PribeZa;

/// <summary>
/// スタック選択に対する矢印キー 1 回移動の変位規則。画面上の移動は
/// 下・右が正、上・左が負。群では各矩形が配置範囲に見えたまま残るよう、全体の変位を
/// 一度だけクランプし、個別に clamp して群の形を乱さない。
/// </summary>
internal static class WorldNudgeRules
{
    public const double Step = 1;
    public const double LargeStep = 10;

    public static (double DeltaX, double DeltaY) Delta(WorldNudgeDirection direction, bool large)
    {
        double value = large ? LargeStep : Step;
        return direction switch
        {
            WorldNudgeDirection.Left => (-value, 0),
            WorldNudgeDirection.Right => (value, 0),
            WorldNudgeDirection.Up => (0, -value),
            WorldNudgeDirection.Down => (0, value),
            _ => (0, 0)
        };
    }

    /// <summary>群の変位。各矩形が配置範囲の内側に 32 以上重なったまま残る範囲へ変位を制限する。
    /// すでにその範囲の外にある矩形は、外へ向かう移動だけを止める。
    /// 制限が両立しない軸は動かさない。非有限の変位は 0 として扱う。</summary>
    public static (double Dx, double Dy) ClampGroupDelta(
        IReadOnlyList<WorldRect> rects, double dx, double dy, WorldPlacementArea area = default)
    {
        // Non-finite input becomes 0, so the clamp below works only with finite numbers.
        if (!double.IsFinite(dx))
        {
            dx = 0;
        }
        if (!double.IsFinite(dy))
        {
            dy = 0;
        }
        // The limits start unbounded, so with no finite rects the input passes through unchanged.
        double minDx = double.NegativeInfinity, maxDx = double.PositiveInfinity;
        double minDy = double.NegativeInfinity, maxDy = double.PositiveInfinity;
        for (int i = 0; i < rects.Count; i++)
        {
            var rect = rects[i];
            if (!rect.IsFinite)
            {
                continue;
            }
            // visibleLeft is the smallest X that still leaves 32 units of the rect inside the left
            // edge; visibleRight is the largest X that still leaves 32 inside the right edge.
            double visibleLeft = area.Left + 32 - rect.Width;
            double visibleRight = area.Right - 32;
            double visibleTop = area.Top + 32 - rect.Height;
            double visibleBottom = area.Bottom - 32;
            // Taking Min or Max with 0 means a rect already past a limit never blocks zero or
            // inward movement; e.g. with the right edge at 1600, X 1500 gives maxDx 68, so dx 100
            // becomes 68, and X 1580 gives maxDx 0.
            minDx = Math.Max(minDx, Math.Min(0, visibleLeft - rect.X));
            maxDx = Math.Min(maxDx, Math.Max(0, visibleRight - rect.X));
            minDy = Math.Max(minDy, Math.Min(0, visibleTop - rect.Y));
            maxDy = Math.Min(maxDy, Math.Max(0, visibleBottom - rect.Y));
        }
        // Math.Clamp throws when min exceeds max, which happens when rects on opposite sides rule
        // out every shared move; that axis is then held at 0.
        if (minDx > maxDx)
        {
            minDx = maxDx = 0;
        }
        if (minDy > maxDy)
        {
            minDy = maxDy = 0;
        }
        return (Math.Clamp(dx, minDx, maxDx), Math.Clamp(dy, minDy, maxDy));
    }
}
