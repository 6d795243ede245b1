/*
 * Byte-backed enums for an avatar's jump phase, the held movement keys as combinable bit flags,
 * and where a mic level meter sits.
 */
namespace PribeZa;

internal enum WorldJumpPhase : byte
{
    None = 0,
    Crouch = 1,
    Air = 2,
    Land = 3,
}

[Flags]
internal enum WorldLocomotionKeys : byte
{
    None = 0,
    Up = 1 << 0,
    Down = 1 << 1,
    Left = 1 << 2,
    Right = 1 << 3,
    Fast = 1 << 4,
}

internal enum WorldMicLevelMeterPosition : byte
{
    None = 0,
    AboveHead = 1,
    BelowNameplate = 2,
}
