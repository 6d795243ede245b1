using System;
using System.Numerics;

namespace PribeZa;

internal static partial class WorldVrmWristDrag
{
    /// <summary>
    /// Moves the three wrist angles (degrees) toward the wanted rotation vector (radians). An axis
    /// moves only as far as the wanted turn lines up with it (none below MinAlign, all from
    /// FullAlign), each step at most `gain` degrees, inside the joint limits. `rest` is the part of
    /// the wanted turn the angles did not take.
    /// </summary>
    private static void StepToward(Vector3 twistAxis, Vector3 bendAxis, Vector3 swingAxis, Vector3 want,
        ref float twist, ref float bend, ref float swing, float gain, out Vector3 rest)
    {
        float size = want.Length();
        if (size < 1e-9f)
        {
            rest = Vector3.Zero;
            return;
        }
        var direction = want / size;
        var (minAlign, fullAlign) = AlignForTest ?? (MinAlign, FullAlign);
        float Move(Vector3 axis, float angle, float max)
        {
            float along = Vector3.Dot(want, axis) * 180f / MathF.PI;
            float align = MathF.Abs(Vector3.Dot(direction, axis));
            float weight = NoAlignGateForTest ? 1f : Math.Clamp((align - minAlign) / (fullAlign - minAlign), 0f, 1f);
            float step = along * weight;
            if (!NoGainLimitForTest) step = Math.Clamp(step, -gain, gain);
            return Math.Clamp(angle + step, -max, max) - angle;
        }
        float dTwist = Move(twistAxis, twist, TwistMax);
        float dBend = Move(bendAxis, bend, BendMax);
        float dSwing = Move(swingAxis, swing, SwingMax);
        twist += dTwist;
        bend += dBend;
        swing += dSwing;
        rest = want - RotationOf(twistAxis, bendAxis, swingAxis, dTwist, dBend, dSwing);
    }
}
