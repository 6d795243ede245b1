/*
 * Declares two plain value structs for an avatar's motion state: one per hand, and an outer state
 * that holds both hands plus clip, look, idle, talk, turn and blink fields. Next to the fields sit
 * constants giving mode codes, upper limits, step sizes and sentinels. Most of these constants
 * share the type of the field named like them, such as byte MaxQuirk for byte Quirk and sbyte
 * MaxWeightTarget for sbyte WeightTarget.
 */
#nullable enable

namespace PribeZa;

public struct AvatarMotionHandWire
{
    public const byte ModeNone = 0;
    public const byte ModeActive = 1;
    public const byte ModeHeld = 2;

    public byte Mode;
    public System.Numerics.Vector3 Target;
    public byte Shape;
    public bool PalmToCamera;
    public bool PalmAuto;
    public bool PalmFlipped;
    public sbyte WristTwist;
    public sbyte WristBend;
    public sbyte WristSwing;
}

public struct AvatarMotionStateWire
{
    public const byte ClipNone = 0;
    public const byte ClipBuiltIn = 1;
    public const byte CaptureNone = 0;
    public const byte CaptureVmc = 1;

    public byte ClipSource;
    public ushort ClipNumber;
    public byte ClipSequence;
    public int ElapsedMs;
    public bool Stopping;
    public int StoppedForMs;
    public AvatarMotionHandWire Left;
    public AvatarMotionHandWire Right;
    public byte CaptureSource;
    public byte LookYawDegrees;
    public byte LookPitchDegrees;
    public AvatarBodyFollow BodyFollow;
    public byte Face;
    public bool NoGrab;
    public byte IdlePose;
    public ushort IdleSet;
    public byte IdleNowPose;
    public byte IdleNowFidget;
    public ushort IdleNowPoseMs;
    public ushort IdleNowFidgetMs;
    public bool LivelyKnown;
    public byte Quirk;
    public bool GlanceLeft;
    public ushort QuirkMs;
    public sbyte WeightTarget;
    public ushort BlinkMs;
    public byte Style;
    public ushort IdleSetMore;
    public bool TalkKnown;
    public bool TalkPosture;
    public bool TalkLeft;
    public bool TalkMic;
    public ushort TalkBeatMs;
    /// <summary>
    /// NoBeat equals ushort.MaxValue, the highest value TalkBeatMs can hold, so it stays apart from
    /// every smaller count stored there.
    /// </summary>
    public const ushort NoBeat = 65535;
    public bool TurnKnown;
    public bool TurnSlow;
    public short TurnTenths;
    /// <summary>
    /// 1800 sits well inside TurnTenths' short range, which tops out at 32767.
    /// </summary>
    public const short MaxTurnTenths = 1800;
    public const byte MaxQuirk = 4;
    public const sbyte MaxWeightTarget = 100;
    public const int QuirkStepMs = 20;
    public const int BlinkStepMs = 10;
    /// <summary>
    /// Same 65535 sentinel as NoBeat, here paired with BlinkMs.
    /// </summary>
    public const ushort NoBlink = 65535;
    public const byte MaxIdleNowPose = 13;
    public const byte MaxIdleNowFidget = 10;
    public const byte MaxStyle = 3;
    public const byte MaxFace = 8;
    public const byte MaxIdlePose = 13;
    /// <summary>
    /// The defaults 35 and 18 lie inside the limits 70 and 40 declared below them.
    /// </summary>
    public const byte DefaultLookYawDegrees = 35;
    public const byte DefaultLookPitchDegrees = 18;
    public const byte MaxLookYawDegrees = 70;
    public const byte MaxLookPitchDegrees = 40;
}
