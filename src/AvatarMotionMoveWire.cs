using MessagePack;

namespace PribeZa;

/// <summary>
/// The locomotion stream: world translation (XZ feet plane, meters, relative to the motion's
/// own start) plus clock and velocity. JumpMs is the time since the jump, or 65535 when not
/// jumping, and GroundLift the height above standing, in meters. Keyed MessagePack wire.
/// </summary>
[MessagePackObject]
public struct AvatarMotionMoveWire
{
    // animator bits: walking
    public const byte FlagMoving = 0x01;
    /// <summary>
    /// Animator bit: in the air.
    /// </summary>
    public const byte FlagAirborne = 0x02;
    /// <summary>
    /// Animator bit: fast movement.
    /// </summary>
    public const byte FlagFast = 0x04;

    // animator bits: stopped
    public const byte FlagStopped = 0x08;

    [Key(0)]
    public byte Flags;

    // capturing client's clock
    [Key(1)]
    public uint SenderMs;

    // translation, meters, XZ feet plane
    [Key(2)]
    public double FootX;
    /// <summary>
    /// Second axis of the XZ feet plane, so this holds Z despite the name.
    /// </summary>
    [Key(3)]
    public double FootY;

    // ground velocity, meters per second - the extrapolation estimate
    [Key(4)]
    public double VelocityX;
    [Key(5)]
    public double VelocityY;

    // ms since the jump - 65535 when not jumping
    [Key(6)]
    public ushort JumpMs;

    // height above standing, meters
    [Key(7)]
    public double GroundLift;

    /// <summary>
    /// Each flag is tested on its own bit, so Moving and Stopped can both be set.
    /// </summary>
    public readonly bool Moving => (Flags & FlagMoving) != 0;
    public readonly bool Stopped => (Flags & FlagStopped) != 0;
    public readonly bool Fast => (Flags & FlagFast) != 0;
    /// <summary>
    /// 65535 is the not-jumping sentinel, so a real jump never reports that many milliseconds.
    /// </summary>
    public readonly bool Jumping => JumpMs != 65535;
}
