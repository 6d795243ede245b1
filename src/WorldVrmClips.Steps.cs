using System.Numerics;

namespace PribeZa;

/// <summary>
/// Keyframe tracks for the avatar's loops, on a half-second beat.
/// </summary>
internal static partial class WorldVrmClips
{
    /// <summary>The given depth on each beat, released a quarter second later.</summary>
    internal static (float Time, float Amount)[] BlinkSteps(int beats, float depth)
    {
        // Two keys per beat, so the array holds beats * 2 entries; zero beats gives an empty
        // track. With 4 beats and depth 0.8: (0, 0.8), (0.25, 0), (0.5, 0.8), (0.75, 0) … (1.75,
        // 0).
        var keys = new (float, float)[beats * 2];
        for (int b = 0; b < beats; b++) { keys[b * 2] = (b * 0.5f, depth); keys[b * 2 + 1] = (b * 0.5f + 0.25f, 0f); }
        return keys;
    }

    /// <summary>A point on the circle the prop is held along, at the given angle.</summary>
    internal static Vector3 PropHoldPoint(float angle) =>
        V(0.07f, -0.30f + 0.08f * MathF.Sin(angle), 0.42f + 0.08f * MathF.Cos(angle));

    /// <summary>
    /// The phase shifts where on the circle the track starts, so two props can run the same loop
    /// out of step.
    /// </summary>
    internal static (float Time, Vector3 Local)[] PropHoldTrack(float phase)
    {
        const float half = MathF.PI / 2f;
        var keys = new (float, Vector3)[8];
        // Eight keys a quarter turn apart, 0.125 s apart, so the prop goes round the circle twice
        // in one second. Key 4 lands back on the angle of key 0.
        for (var k = 0; k < 8; k++) keys[k] = (k * 0.5f / 4f, PropHoldPoint(phase + k * half));
        return keys;
    }

    /// <summary>Levels alternating between the base and a small lift, one step per 0.2 s interval.</summary>
    internal static IEnumerable<(float Time, float Amount)> RibbonChaseSteps(float from, float to, float level)
    {
        bool up = false;
        // The 0.001 slack keeps the last step when float sums drift just past the end. The level
        // flips after every step, starting at the base.
        for (float t = from; t <= to + 0.001f; t += 0.2f, up = !up)
            yield return (t, up ? level + 0.025f : level);
    }

    /// <summary>One hand's track along the swing, offset to its side, starting and ending at rest.</summary>
    private static (float Time, Vector3 Local)[] BellyTrackOf(bool right, ref Csr m)
    {
        var keys = new List<(float, Vector3)> { (0f, m.RestCenter) };
        foreach (var (t, right2, left) in m.Swing)
        {
            const float gap = 0.15f;
            // Each hand sits half the gap, 0.075, to its own side of the swing centre along the
            // normalized side axis. A zero side vector would normalize to NaN.
            var coordinate = right2 + Vector3.Normalize(left) * ((right ? 0.5f : -0.5f) * gap);
            // The left hand mirrors the right-side point across X, so both hands stay symmetric
            // about the body centre.
            keys.Add((t, right ? coordinate : new(-coordinate.X, coordinate.Y, coordinate.Z)));
        }
        // The track always closes at rest at 4 s, so swing times must lie between 0 and 4 for the
        // keys to stay in order.
        keys.Add((4.00f, m.RestCenter));
        return [.. keys];
    }

    private static WorldVrmArmTrack BellyArmOf(bool right, ref Csr m) => new()
    {
        Keys = BellyTrackOf(right, ref m), FromBodyCenter = true, GripsProp = true, Contact = WorldVrmHandTouch.Grip,
        Shapes = [(0, WorldVrmHandShape.Open), (0.25f, WorldVrmHandShape.Thumb), (3.30f, WorldVrmHandShape.Open)],
        AimKeys = [(0, 0), (0.40f, 1), (3.20f, 1), (3.50f, 0)],
    };

    /// <summary>The contact depth on each beat, released a quarter second later.</summary>
    internal static (float Time, float Amount)[] PropHoldSteps(int beats, float depth)
    {
        var keys = new (float, float)[beats * 2];
        for (int b = 0; b < beats; b++) { keys[b * 2] = (b * 0.5f, depth); keys[b * 2 + 1] = (b * 0.5f + 0.25f, 0f); }
        return keys;
    }

    /// <summary>Released on each beat, at the given depth a quarter second later.</summary>
    internal static (float Time, float Amount)[] PropHitSteps(int beats, float depth)
    {
        var keys = new (float, float)[beats * 2];
        // This is the inverse of the hold steps: zero on the beat, depth a quarter second later.
        for (int b = 0; b < beats; b++) { keys[b * 2] = (b * 0.5f, 0f); keys[b * 2 + 1] = (b * 0.5f + 0.25f, depth); }
        return keys;
    }

    /// <summary>A rest point and the swing keys a belly track follows.</summary>
    private struct Csr
    {
        public Vector3 RestCenter;
        public (float Time, Vector3 Center, Vector3 Side)[] Swing;
    }
}
