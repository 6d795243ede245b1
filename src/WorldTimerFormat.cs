/*
 * Byte-backed clock display formats; MinuteSecond (0) is the default.
 */
namespace PribeZa;

internal enum WorldTimerFormat : byte
{
	MinuteSecond = 0,
	HourMinuteSecond = 1,
	Second = 2,
}
