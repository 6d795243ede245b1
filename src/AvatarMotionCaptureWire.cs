using System.Numerics;
using MessagePack;

namespace PribeZa;

/// <summary>
/// One unreliable motion-capture message: a complete body snapshot - every segment's rotation
/// as one quaternion plus the rendered fingers - the whole state that recreates the pose.
/// A newer snapshot simply replaces; nothing waits and nothing retries. Locomotion is
/// in a separate AvatarMotionMoveWire message on the same transport.
/// SenderMs is the capturing client's clock. BoneMask says which rotations this message carried:
/// 14 bits, Unity's HumanBodyBones order. ExpressionMask is the same, in AvatarExpressionNames
/// order. HasEyes false omits the eye gaze. Keyed MessagePack wire.
/// </summary>
[MessagePackObject]
public sealed class AvatarMotionCaptureWire
{
    // The humanoid bone set - Unity's HumanBodyBones order.
    public const int BoneCount = 14;

    // The expression set - AvatarExpressionNames order.
    public const int ExpressionCount = 13;

    /// <summary>
    /// Milliseconds on the capturing client's clock, not comparable with the receiver's clock.
    /// </summary>
    [Key(0)]
    public uint SenderMs;

    // bit i: Rotations[i] is valid this message
    [Key(1)]
    public uint BoneMask;
    /// <summary>
    /// Readonly and sized once to BoneCount, so a deserializer or CopyTo has to fill these arrays
    /// rather than swap them.
    /// </summary>
    [Key(2)]
    public readonly Quaternion[] Rotations = new Quaternion[BoneCount];
    /// <summary>
    /// Ten finger curl bytes, copied whole and not gated by BoneMask.
    /// </summary>
    [Key(3)]
    public readonly byte[] FingerCurl = new byte[10];

    // bit i: Expressions[i] is valid this message
    [Key(4)]
    public ushort ExpressionMask;
    [Key(5)]
    public readonly byte[] Expressions = new byte[ExpressionCount];

    /// <summary>
    /// When false, EyeYaw and EyePitch carry no gaze.
    /// </summary>
    [Key(6)]
    public bool HasEyes;
    // eye gaze within the head, signed
    [Key(7)]
    public sbyte EyeYaw;
    [Key(8)]
    public sbyte EyePitch;

    /// <summary>
    /// Overwrites every field of other in place and keeps its arrays; other's arrays must be at
    /// least as long as these, or the span copies throw.
    /// </summary>
    public void CopyTo(AvatarMotionCaptureWire other)
    {
        other.SenderMs = SenderMs;
        other.BoneMask = BoneMask;
        Rotations.AsSpan().CopyTo(other.Rotations);
        FingerCurl.AsSpan().CopyTo(other.FingerCurl);
        other.ExpressionMask = ExpressionMask;
        Expressions.AsSpan().CopyTo(other.Expressions);
        other.HasEyes = HasEyes;
        other.EyeYaw = EyeYaw;
        other.EyePitch = EyePitch;
    }
}
