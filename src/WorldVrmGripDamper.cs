using System.Numerics;

namespace PribeZa;

/// <summary>
/// Eases the shown grip offset of a VRM hand toward the measured one, so the hand does not jump when
/// the grip point moves. The faster the pointer moves, the quicker it follows; at rest it settles
/// over about a quarter second.
/// </summary>
internal static class WorldVrmGripDamper
{
    private const float RestSeconds = 0.25f;
    private const float FastSeconds = 0.06f;
    private const float FastPixelsPerSecond = 2000f;

    /// <param name="shown">The offset shown so far.</param>
    /// <param name="target">The offset measured now.</param>
    /// <param name="pointerMoved">How far the pointer moved since the last step, in pixels.</param>
    /// <param name="runSeconds">How long this smoothing run has lasted.</param>
    /// <param name="stepSeconds">Time since the last step.</param>
    public static Vector2 Step(Vector2 shown, Vector2 target, float pointerMoved, float runSeconds, float stepSeconds)
    {
        if (!(stepSeconds > 0) || !float.IsFinite(target.X) || !float.IsFinite(target.Y)) return shown;
        float speed = pointerMoved / stepSeconds;
        float seconds = Math.Clamp(RestSeconds - (RestSeconds - FastSeconds) * speed / FastPixelsPerSecond, FastSeconds, RestSeconds);
        return Vector2.Lerp(shown, target, 1 - MathF.Exp(-stepSeconds / seconds));
    }
}
