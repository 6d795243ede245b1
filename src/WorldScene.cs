/*
 * Enumerations for scene editing: shape kinds and their gradient, line, edge, slant and triangle
 * options, plus nudge, object kind, resize corner, rotate, size and wheel-routing choices. Most
 * members have explicit values, so reordering members leaves each stored value unchanged.
 */
namespace PribeZa;

using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

internal enum WorldShapeGradientKind : byte
{
	None = 0,
	Linear = 1,
	Radial = 2,
}

internal enum WorldShapeKind : byte
{
	Rectangle = 0,
	Ellipse = 1,
	Trapezoid = 2,
	Parallelogram = 3,
	Triangle = 4,
	Line = 5,
	RoundedRectangle = 6,
}

internal enum WorldShapeLinePattern : byte
{
	Top = 0,
	Bottom = 1,
	Right = 2,
	Left = 3,
	TopLeftToBottomRight = 4,
	BottomLeftToTopRight = 5,
}

internal enum WorldShapeParallelEdges : byte
{
	TopBottom = 0,
	LeftRight = 1,
}

internal enum WorldShapeSlantDirection : byte
{
	Positive = 0,
	Negative = 1,
}

internal enum WorldShapeTriangleDirection : byte
{
	Up = 0,
	Down = 1,
	Left = 2,
	Right = 3,
}

internal enum WorldNudgeDirection
{
	Left = 0,
	Right = 1,
	Up = 2,
	Down = 3,
}

/// <summary>
/// An unassigned field holds None, which is 0.
/// </summary>
internal enum WorldObjectKind
{
	None = 0,
	Avatar = 1,
	Image = 2,
	Item = 3,
	// Kinds the world page checks for; nothing in the scene model is of them yet.
	Marker = 4,
	Text = 5,
	Stroke = 6,
}

internal enum WorldResizeCorner
{
	None = 0,
	TopLeft = 1,
	TopRight = 2,
	BottomLeft = 3,
	BottomRight = 4,
}

internal enum WorldRotateCommand
{
	Right90 = 0,
	Left90 = 1,
	Reset = 2,
	/// <summary>
	/// Clockwise is another name for Right90 (0). The two compare equal, and a switch cannot list
	/// both as case labels.
	/// </summary>
	Clockwise = Right90,
}

internal enum WorldSizeCommand
{
	FitToScene = 0,
	ResetSize = 1,
}

internal enum WorldWheelRoute : byte
{
	None = 0,
	Item = 1,
	ViewZoom = 2,
}
