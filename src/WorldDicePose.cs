using System.Numerics;

namespace PribeZa;

/// <summary>Where one die stands in a frame: its centre, turn and size in world units, and its
/// height above the table as 0 (resting) to 1 (top of the throw), which softens its shadow.</summary>
internal readonly record struct WorldDicePose(Vector3 Position, Quaternion Orientation, float Scale, float Height);

/// <summary>The direction the dice camera looks from (a unit vector from the scene toward the eye).</summary>
internal readonly record struct WorldDiceCamera(Vector3 ToCamera)
{
    /// <summary>From above and in front, as the stage looks at the table.</summary>
    public static readonly WorldDiceCamera Default = new(Vector3.Normalize(new Vector3(0, 1f, 0.7f)));
}

/// <summary>The part of the table a dice frame shows: the point at its centre and its width in world units.</summary>
internal readonly record struct WorldDiceView(Vector3 Center, float Width);
