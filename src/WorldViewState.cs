/*
 * Holds the zoom and the world-pixel point at the center of the view. The identity view for a
 * canvas is zoom 1 centered on that canvas, and IsIdentityFor compares with small tolerances so
 * values that come back through floating-point math still count as identity.
 */
namespace PribeZa;

/// <summary>
/// 操作者がいま見ている〈窓〉。ズームと、その中心を置く場所 (ワールド px)。
/// 寸法そのものは<see cref="WorldCanvasSize"/> (キャンバスを作る側) と
/// <see cref="WorldViewBounds"/> (見える範囲を決める側) が持つので、ここに置くのは窓の位置と倍率だけ。
/// </summary>
internal readonly record struct WorldViewState(double Zoom, double CenterX, double CenterY)
{
    [System.Obsolete("横固定。WorldViewState.IdentityFor(キャンバス) を使う (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static readonly WorldViewState Identity = IdentityFor(WorldCanvasSize.Landscape);

    /// <summary>そのキャンバスの全景。等倍で、中心はキャンバスの中央。</summary>
    public static WorldViewState IdentityFor(WorldCanvasSize canvas) =>
        new(Zoom: 1, CenterX: canvas.CenterX, CenterY: canvas.CenterY);

    [System.Obsolete("横固定。IsIdentityFor(キャンバス) を使う")]
    public bool IsIdentity => IsIdentityFor(WorldCanvasSize.Landscape);

    /// <summary>
    /// Zoom is compared with a tighter tolerance than the center coordinates.
    /// </summary>
    public bool IsIdentityFor(WorldCanvasSize canvas) =>
        Math.Abs(Zoom - 1d) <= 0.000000001d
        && Math.Abs(CenterX - canvas.CenterX) <= 0.000001d
        && Math.Abs(CenterY - canvas.CenterY) <= 0.000001d;
}
