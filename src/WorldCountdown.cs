/*
 * Sounds a countdown can play when it ends, and severity levels for reported errors.
 */
namespace PribeZa;

internal enum WorldCountdownCompletionSound : byte
{
    None = 0,
    Alarm1 = 1,
    Alarm2 = 2,
    Alarm3 = 3,
    Explosion = 4,
}

internal enum WorldErrorSeverity
{
    Warning = 0,
    Error = 1,
}
