/*
 * Holds an animation clip as immutable data: identity and timing fields plus keyframe tracks, each
 * entry a (T, value) pair, for body bones, two arm slots, expressions, feet, hips, kneel, turn and
 * a prop. AimWeight is the only logic here; it samples arm aim keys through
 * WorldVrmClipSampler.Sample at a given time, loop flag and duration.
 */
using System.Numerics;

namespace PribeZa;

internal sealed class WorldVrmClip
{
    public required string Id { get; init; }
    public required ushort Number { get; init; }
    public required string Label { get; init; }
    public required float Duration { get; init; }
    public bool Loop { get; init; }
    public float BeatsPerCycle { get; init; }
    public byte FallbackEmote { get; init; }
    public string? RandomGroup { get; init; }
    public WorldVrmProp? Prop { get; init; }
    public WorldVrmBodyTrack[] Body { get; init; } = [];
    /// <summary>
    /// Two arm slots, both null until a clip sets them.
    /// </summary>
    public WorldVrmArmTrack[] Arms { get; init; } = new WorldVrmArmTrack[2];
    public WorldVrmExpressionTrack[] Expressions { get; init; } = [];
    public (float T, float Height)[] FreeHeel { get; init; } = [];
    public (float T, Vector3 Value)[] FootLeft { get; init; } = [];
    public (float T, Vector3 Value)[] FootRight { get; init; } = [];
    public (float T, float Value)[] Bounce { get; init; } = [];
    public (float T, Vector3 Value)[] HipShift { get; init; } = [];
    public (float T, float Value)[] Kneel { get; init; } = [];
    public (float T, float Value)[] Turn { get; init; } = [];
    public (float T, Vector3 Value)[] PropAxis { get; init; } = [];
    public (float T, float Value)[] PropScale { get; init; } = [];
}

internal sealed class WorldVrmBodyTrack
{
    public required WorldVrmBone Bone { get; init; }
    /// <summary>
    /// Keys pair a time with a rotation vector for Bone.
    /// </summary>
    public required (float T, Vector3 Rotation)[] Keys { get; init; }
}

internal sealed class WorldVrmArmTrack
{
    public required (float T, Vector3 Value)[] Keys { get; init; }
    public bool PalmToCamera { get; init; }
    public bool AimAtCamera { get; init; }
    public bool PalmToBody { get; init; }
    public bool GripsProp { get; init; }
    public bool ClearsLowerFront { get; init; }
    public bool FromBodyCenter { get; init; }
    public float Stack { get; init; }
    public WorldVrmHandAnchor Anchor { get; init; }
    public Vector3 AnchorOffset { get; init; }
    public Vector3 AnchorBase { get; init; }
    public WorldVrmHandTouch AnchorTouch { get; init; }

    public Vector3 FingerAim { get; init; }
    public Vector3 PalmAim { get; init; }
    public WorldVrmHandTouch Contact { get; init; }

    /// <summary>
    /// Aim needs both vectors longer than about 0.001, since the test compares squared length
    /// against 1e-6.
    /// </summary>
    public bool HasAim => FingerAim.LengthSquared() > 1e-6f && PalmAim.LengthSquared() > 1e-6f;

    public (float T, float Value)[] AnchorKeys { get; init; } = [];
    public (float T, float Value)[] AimKeys { get; init; } = [];
    public (float T, float Value)[] FloorKeys { get; init; } = [];
    /// <summary>
    /// Returns 0 without aim, and full weight when both key lists are empty. It samples AimKeys
    /// when present and AnchorKeys otherwise, clamping the sampled value to 0..1.
    /// </summary>
    public float AimWeight(float time, bool loop, float duration)
    {
        if (!HasAim) return 0;
        var keys = AimKeys.Length != 0 ? AimKeys : AnchorKeys;
        return keys.Length == 0 ? 1 : Math.Clamp(WorldVrmClipSampler.Sample(keys, time, loop, duration), 0f, 1f);
    }

    /// <summary>
    /// The default is one key at time 0 holding the relaxed shape.
    /// </summary>
    public (float T, WorldVrmHandShape Shape)[] Shapes { get; init; } = [(0, WorldVrmHandShape.Relaxed)];
}

internal sealed class WorldVrmExpressionTrack
{
    public required WorldVrmExpression Expression { get; init; }
    public required (float T, float Amount)[] Keys { get; init; }
}
