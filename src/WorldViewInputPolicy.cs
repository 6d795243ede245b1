/*
 * Stateless routing decisions for wheel, middle-button and Ctrl-drag input: the host passes flags
 * and coordinates, and keeps the previous press time and position itself between calls to
 * IsDoubleMiddleClick.
 */
using System;

namespace PribeZa;

/// <summary>
/// ズーム系列のホスト側入力判定。
/// 要素候補・座標を分解して受け、ウィンドウ状態をここへ漏らさない。
/// </summary>
internal static class WorldViewInputPolicy
{
    public const double PanStartThreshold = 6;
    public const long DoubleClickMs = 400;
    public const double DoubleClickSlop = 6;

    /// <param name="zoomAllowed">工房に入っている間だけ true。</param>
    /// <param name="control">Ctrlが押されている。</param>
    /// <param name="itemConsumesWheel">下にある世界要素がホイールを消費する。</param>
    public static WorldWheelRoute RouteWheel(bool zoomAllowed, bool control, bool itemConsumesWheel)
    {
        if (!zoomAllowed)
        {
            // 工房へ入る前は要素側のホイールだけを通し、世界は変えない。
            return itemConsumesWheel ? WorldWheelRoute.Item : WorldWheelRoute.None;
        }

        // Ctrl takes precedence over an item under the pointer; without Ctrl the item keeps the
        // wheel, and the view zooms only when no item consumes it.
        if (control) return WorldWheelRoute.ViewZoom;
        return itemConsumesWheel ? WorldWheelRoute.Item : WorldWheelRoute.ViewZoom;
    }

    /// <param name="zoomAllowed">工房に入っている。</param>
    /// <param name="overMiddleDragItem">その位置にある最前面が中ボタンドラッグ可能な要素。</param>
    public static WorldMiddlePressRoute RouteMiddlePress(bool zoomAllowed, bool overMiddleDragItem)
    {
        if (!zoomAllowed) return WorldMiddlePressRoute.None;
        return overMiddleDragItem
            ? WorldMiddlePressRoute.Item
            : WorldMiddlePressRoute.ViewPan;
    }

    /// <summary>
    /// Ctrl押下中に閾値を超えて動いたらパンへ昇格させる。
    /// </summary>
    public static bool ShouldStartCtrlPan(
        bool zoomAllowed,
        bool controlStillDown,
        double startX,
        double startY,
        double currentX,
        double currentY)
    {
        if (!zoomAllowed || !controlStillDown) return false;
        var dx = currentX - startX;
        var dy = currentY - startY;
        // Squared distance compared strictly above 6 px: a move of (4,5) gives 41 > 36 and starts
        // a pan, while (3,5) gives 34 and does not.
        return dx * dx + dy * dy > PanStartThreshold * PanStartThreshold;
    }

    /// <summary>
    /// 中ボタンダブルクリック判定。既定400ms・6px。
    /// </summary>
    public static bool IsDoubleMiddleClick(
        long previousPressMs,
        double previousX,
        double previousY,
        long nowMs,
        double x,
        double y)
    {
        // A non-positive previous time means there was no earlier press; a clock running backwards
        // is rejected, and exactly 400 ms still counts.
        if (previousPressMs <= 0
            || nowMs < previousPressMs
            || nowMs - previousPressMs > DoubleClickMs)
            return false;

        // This is a per-axis box rather than a circle, so an offset of (6,6) still qualifies.
        return Math.Abs(x - previousX) <= DoubleClickSlop
            && Math.Abs(y - previousY) <= DoubleClickSlop;
    }
}
