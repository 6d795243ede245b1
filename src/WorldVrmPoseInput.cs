using System.Numerics;
using PribeZa;

namespace PribeZa;

/// The pose arguments for a single render, bundled so the
/// renderer carries ONE value rather than many positional parameters. Every
/// field is init and has a default, so a caller states only the non-default
/// arguments.
internal readonly record struct WorldVrmPoseInput(
    double TimeSeconds, float MicLevel, bool Grooving, int Seed,
    Vector2 RootOffset = default, bool ForceOutline = false, bool Springs = true,
    bool HasLookTarget = false, Vector2 LookTarget = default,
    WorldVrmFraming Framing = WorldVrmFraming.FullBody, bool Reach = false,
    float LookYawScale = 1f, float LookPitchScale = 1f,
    AvatarBodyFollow BodyFollow = default, bool Busy = false,
    float Amount = 1f,
    WorldVrmMotionOverlay Motion = null,
    WorldVrmIdlePose IdlePose = WorldVrmIdlePose.Classic, uint IdleSet = 0,
    WorldVrmIdleFollow? IdleFollow = null,
    WorldVrmLivelyFollow? LivelyFollow = null,
    WorldVrmMotionStyle Style = WorldVrmMotionStyle.Neutral,
    float BarPhase = float.NaN,
    bool TalkSelf = false, WorldVrmTalkFollow? TalkFollow = null,
    bool SingMic = false, bool TalkGesture = true,
    WorldVrmLocomotionInput Locomotion = default);
