/*
 * Holds one pong paddle's side, vertical position, activity and update time. It also holds filters
 * that keep a captured point only when both coordinates are finite and lie within the unit square
 * widened by 0.35 on every side; pong additionally requires the point to be on the half that
 * matches the paddle's side.
 */
namespace PribeZa;

internal sealed class WorldPongPaddleState
{
    public int Side { get; set; }
    public double Y { get; set; } = 0.5;
    public bool IsActive { get; set; }
    public long UpdatedAtUnixMs { get; set; }
}

internal static class WorldPaddleCaptureRules
{
    /// <summary>
    /// Points may fall up to this far outside the 0..1 range on any axis, e.g. x from -0.35 to
    /// 1.35.
    /// </summary>
    public const double OuterMargin = 0.35;

    public static bool KeepBreakout(double x, double y)
    {
        return double.IsFinite(x)
            && double.IsFinite(y)
            && x >= -OuterMargin
            && x <= 1 + OuterMargin
            && y >= -OuterMargin
            && y <= 1 + OuterMargin;
    }

    public static bool KeepPong(int side, double x, double y)
    {
        if (side != -1 && side != 1
            || !double.IsFinite(x)
            || !double.IsFinite(y)
            || x < -OuterMargin
            || x > 1 + OuterMargin
            || y < -OuterMargin
            || y > 1 + OuterMargin)
        {
            return false;
        }
        // Side -1 keeps only x < 0.5 and side 1 only x > 0.5; x exactly 0.5 belongs to neither.
        return side < 0 ? x < 0.5 : x > 0.5;
    }
}
