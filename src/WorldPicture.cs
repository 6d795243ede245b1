/*
 * Byte-backed picture fit and shape options; Inside and Rectangle are the defaults.
 */
namespace PribeZa;


internal enum WorldPictureFit : byte
{
	Inside = 0,
	Outside = 1,
}

internal enum WorldPictureShape : byte
{
	Rectangle = 0,
	Circle = 1,
	Diamond = 2,
	Heart = 3,
	Arch = 4,
}
