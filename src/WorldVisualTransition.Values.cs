/*
 * Thirty-one transition styles stored as bytes 0 to 30, with Cut (0) as the default.
 */
namespace PribeZa;

internal enum WorldVisualTransition : byte
{
	Cut = 0,
	CrossFade = 1,
	WipeFromLeft = 2,
	WipeFromRight = 3,
	WipeFromTop = 4,
	WipeFromBottom = 5,
	SlideFromLeft = 6,
	SlideFromRight = 7,
	SlideFromTop = 8,
	SlideFromBottom = 9,
	PushLeft = 10,
	PushRight = 11,
	PushUp = 12,
	PushDown = 13,
	ZoomIn = 14,
	ZoomOut = 15,
	RotateClockwise = 16,
	RotateCounterClockwise = 17,
	Iris = 18,
	Dissolve = 19,
	FadeThroughBlack = 20,
	FadeThroughWhite = 21,
	DiagonalWipeFromTopLeft = 22,
	DiagonalWipeFromTopRight = 23,
	SplitHorizontal = 24,
	SplitVertical = 25,
	BlindsHorizontal = 26,
	BlindsVertical = 27,
	Checkerboard = 28,
	FlipHorizontal = 29,
	/// <summary>
	/// Random holds the highest value, 30, so any style added after it takes 31 or more.
	/// </summary>
	Random = 30,
}
