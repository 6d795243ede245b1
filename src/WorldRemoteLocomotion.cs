/*
 * Immutable snapshot of a remote avatar's movement, jump and lift state.
 */
namespace PribeZa;

internal readonly record struct WorldRemoteLocomotion(bool Active, double FootX, double FootY, double VelocityX, double VelocityY, double JumpElapsed, double GroundLift, bool Fast);
