/*
 * Plain mutable holders for a paddle's active flag, update time and position, and a ball's
 * position and velocity, each starting from fixed defaults.
 */
namespace PribeZa;

internal sealed class WorldBreakoutPaddleState
{
    public bool IsActive { get; set; }
    public long UpdatedAtUnixMs { get; set; }
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.86;
}

internal sealed class WorldBreakoutBallState
{
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.72;
    public double VelocityX { get; set; } = 0.28;
    public double VelocityY { get; set; } = -0.46;
}
