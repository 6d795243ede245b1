/*
 * Byte enums for a Spout video input: alpha handling, fit mode and input state. An unset state
 * reads as Unknown (0).
 */
namespace PribeZa;

internal enum WorldSpoutAlphaMode : byte
{
	Straight = 0,
	Premultiplied = 1,
	Opaque = 2,
}

internal enum WorldSpoutFit : byte
{
	Inside = 0,
	Outside = 1,
	Stretch = 2,
}

internal enum WorldSpoutInputState : byte
{
	Unknown = 0,
	Receiving = 1,
	NoSenders = 2,
	SenderNotFound = 3,
	SelfOutput = 4,
	OtherAdapter = 5,
	UnsupportedFormat = 6,
	Unavailable = 7,
}
