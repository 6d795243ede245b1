/*
 * Treats the flat stage as a locomotion environment with no ground height. ForHeight sets the
 * canvas and the minimum foot depth and must run before Sweep or ClampAvatar. Sweep clamps a move
 * into the scene and reports which axes were stopped.
 */
using System;
using System.Numerics;
using Windows.Foundation;

namespace PribeZa;

/// <summary>
/// The flat stage as a locomotion environment: no ground lift, and moves are kept inside the scene.
/// </summary>
internal sealed class WorldStageGround : IWorldLocomotionEnvironment
{
    public double MinFootZ { get; private set; }

    public WorldCanvasSize Canvas { get; private set; }

    public WorldStageGround ForHeight(double height, WorldCanvasSize canvas = default)
    {
        Canvas = canvas;
        // A height of 150 gives a minimum of 30, capped at SceneHeight.
        MinFootZ = Math.Clamp(height * 0.2, 0, canvas.SceneHeight);
        return this;
    }

    public WorldRect ClampAvatar(WorldRect rect) =>
        WorldObjectGeometry.ClampAvatarToScene(rect, Canvas);

    public double GroundLift(double x, double z) => 0;

    public WorldLocomotionSweep Sweep(WorldPoint from, WorldPoint to, double radius, double stepUp)
    {
        // The bounds widen to include the start, so a start already outside is not pulled back. A
        // move from 90 to 110 in a 100-wide scene stops at 100 and sets HitX.
        var x = Math.Clamp(to.X, Math.Min(0, from.X), Math.Max(Canvas.SceneWidth, from.X));
        var z = Math.Clamp(to.Y, Math.Min(MinFootZ, from.Y), Math.Max(Canvas.SceneHeight, from.Y));

        return new WorldLocomotionSweep(
            new WorldPoint(x, z),
            x != to.X && Math.Sign(to.X - from.X) == Math.Sign(to.X - x),
            z != to.Y && Math.Sign(to.Y - from.Y) == Math.Sign(to.Y - z));
    }
}
