/*
 * Turns mouse drags into twist, bend and swing angles for a wrist. Drag keeps a target orientation
 * in the state: the starting hand orientation combined with the rotation from the accumulated
 * screen offset. Each call steps the angles toward that target through StepToward, limited to
 * MaxStep degrees. When the remainder it reports in rest exceeds Slack, Drag moves the base so the
 * target stays close to where the hand actually got. Quaternion/rotation-vector conversions
 * connect these steps.
 */
namespace PribeZa;

using System;
using System.Numerics;

// 手首の三軸(ひねり・曲げ・振り)と、現在の手の向き・各軸の角度(度)。
internal readonly record struct WorldVrmWristFrame(
    Vector3 TwistAxis,
    Vector3 BendAxis,
    Vector3 SwingAxis,
    Quaternion Hand,
    float Twist,
    float Bend,
    float Swing);

// 手首をマウスで掴んでひねる操作。
internal static partial class WorldVrmWristDrag
{
    /// <summary>
    /// One screen unit turns by 0.5°, so a delta of (10, 0) gives a yaw of 5°, about 0.0873 rad.
    /// </summary>
    public const float DegreesPerUnit = 0.5f;
    public const float TwistMax = 240f;
    public const float BendMax = 180f;
    public const float SwingMax = 30f;
    public const float Damping = 0.1f;
    public const float MinAlign = 0.7f;
    public const float FullAlign = 0.9f;
    public const float Slack = 2f;
    public const float MaxStep = 20f;
    public const float MaxGain = 2f;
    public const float CatchUp = 1f;

    /// <summary>
    /// Test hooks that override the alignment, slack and gain limits used by StepToward and Drag.
    /// </summary>
    internal static bool NoGainLimitForTest { get; set; }
    internal static (float, float)? AlignForTest { get; set; }
    internal static float? SlackForTest { get; set; }
    internal static bool NoAlignGateForTest { get; set; }

    // 画面上の移動量を回転ベクトル(ラジアン)にする。横移動はヨー、縦移動はピッチ。
    public static Vector3 ScreenRotation(Vector2 delta)
        => new Vector3(delta.Y, delta.X, 0f) * (DegreesPerUnit * MathF.PI / 180f);

    public static Quaternion Target(in WorldVrmWristDragState state)
        => FromRotationVector(ScreenRotation(state.Offset)) * state.Base;

    public static void Drag(in WorldVrmWristFrame frame, Vector2 delta, ref WorldVrmWristDragState state,
        ref float twist, ref float bend, ref float swing)
    {
        // On the first call the base is the current hand and the offset is zero, so the target
        // begins at the hand and moves only by the accumulated drag.
        if (!state.Started)
        {
            state.Started = true;
            state.Offset = Vector2.Zero;
            state.Base = Quaternion.Normalize(frame.Hand);
        }
        state.Offset += delta;

        var target = Target(in state);
        // The rotation still needed from the hand to the target is clamped to 20° (0.349 rad). For
        // example, a 30° error is scaled down to 20° along the same axis.
        var error = RotationVector(target * Quaternion.Inverse(frame.Hand));
        const float maxStep = MaxStep * MathF.PI / 180f;
        float size = error.Length();
        var want = size > maxStep ? error * (maxStep / size) : error;

        float t = frame.Twist, b = frame.Bend, s = frame.Swing;
        // The gain scales with how far this delta turns and never drops below 2. For example, a
        // delta of 10 units (5°) gives a gain of 10.
        float gain = MaxGain * MathF.Max(ScreenRotation(delta).Length() * 180f / MathF.PI, 1f);
        StepToward(frame.TwistAxis, frame.BendAxis, frame.SwingAxis, want, ref t, ref b, ref s, gain, out var rest);
        twist = t;
        bend = b;
        swing = s;

        // 届かなかった分が遊びを超えたら、目標の基準を手の側へ引き戻す。
        if (size > maxStep) rest *= size / maxStep;
        float slack = (SlackForTest ?? Slack) * MathF.PI / 180f;
        float restSize = rest.Length();
        // With a 2° slack and a 7.5° remainder, the target is turned back 5.5° toward the hand.
        // The base is then recomputed without the offset rotation, so Target(state) equals that
        // reached orientation on the next call.
        if (restSize > slack)
        {
            var reached = FromRotationVector(-rest * (1f - slack / restSize)) * target;
            state.Base = Quaternion.Normalize(
                Quaternion.Inverse(FromRotationVector(ScreenRotation(state.Offset))) * reached);
        }
    }

    /// <summary>
    /// The stateless variant: no target, no 20° clamp, and a gain without the floor of 1.
    /// </summary>
    internal static void Step(Vector3 twistAxis, Vector3 bendAxis, Vector3 swingAxis, Vector2 delta,
        ref float twist, ref float bend, ref float swing)
    {
        StepToward(twistAxis, bendAxis, swingAxis, ScreenRotation(delta), ref twist, ref bend, ref swing,
            MaxGain * ScreenRotation(delta).Length() * 180f / MathF.PI, out _);
    }

    public static Quaternion FromRotationVector(Vector3 v)
    {
        float angle = v.Length();
        // A near-zero vector has no usable axis, so it returns identity instead of dividing by
        // zero.
        if (angle < 1e-9f) return Quaternion.Identity;
        return Quaternion.CreateFromAxisAngle(v / angle, angle);
    }

    public static Vector3 RotationVector(Quaternion q)
    {
        // Flipping to W ≥ 0 picks the shorter way round, so the returned angle never exceeds π.
        if (q.W < 0f) q = Quaternion.Negate(q);
        var axis = new Vector3(q.X, q.Y, q.Z);
        float sin = axis.Length();
        // For tiny rotations the angle is about twice sin(half-angle), so twice the vector part is
        // used directly.
        if (sin < 1e-9f) return axis * 2f;
        // The angle is 2·atan2(sin, cos) of the half-angle, and the axis is the normalized vector
        // part.
        return axis / sin * (2f * MathF.Atan2(sin, q.W));
    }

    /// <summary>
    /// Adds the per-axis angle changes, given in degrees, into one rotation vector in radians.
    /// </summary>
    internal static Vector3 RotationOf(Vector3 twistAxis, Vector3 bendAxis, Vector3 swingAxis,
        float dTwist, float dBend, float dSwing)
        => (twistAxis * dTwist + bendAxis * dBend + swingAxis * dSwing) * (MathF.PI / 180f);
}
