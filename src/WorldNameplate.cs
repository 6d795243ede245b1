/*
 * Byte-backed nameplate anchor and mode; Feet and Plate are the zero defaults.
 */
namespace PribeZa;

using System.Text.Json.Nodes;

internal enum WorldNameplateAnchor : byte
{
	Feet = 0,
	AboveHead = 1,
}

internal enum WorldNameplateMode : byte
{
	Plate = 0,
	Plain = 1,
	None = 2,
}
