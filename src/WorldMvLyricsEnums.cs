/*
 * Enumerations for the music-video lyrics feature: where a font came from, selection filters and
 * kinds, palette layout, recording verdicts, thumbnail parts and reasons a delete is blocked. Two
 * of them are flag types, so several choices or notes can combine in one value.
 */
namespace PribeZa;

using System.Text.Json;
using System.Text.Json.Nodes;

internal enum WorldMvLyricsFontSource : byte
{
	Item = 0,
	ItemAuto = 1,
	WorldSongFont = 2,
	SongFile = 3,
	PatternBase = 4,
	PatternLine = 5,
	Pushed = 6,
	Live = 7,
	PatternHeld = 8,
	LiveHeld = 9,
}

internal enum WorldMvLyricsSelectionFilter
{
	All = 0,
	On = 1,
	Off = 2,
	Added = 3,
}

internal enum WorldMvLyricsSelectionKind
{
	Effects = 0,
	Fonts = 1,
}

/// <summary>
/// Flags combine: Emoji | Brackets is 3, and None (0) omits nothing.
/// </summary>
[Flags]
internal enum WorldMvLyricsOmit : byte
{
	None = 0,
	Emoji = 1,
	Brackets = 2,
	Arrows = 4,
}

internal enum WorldMvLyricsPaletteLayout : byte
{
	Stacked = 0,
	Side = 1,
}

internal enum WorldMvLyricsRecordVerdict : byte
{
	Started = 0,
	Stopped = 1,
	Unchanged = 2,
	Malformed = 3,
	NotOwner = 4,
	Busy = 5,
}

/// <summary>
/// Each note is one of the low 12 bits of a ushort, so several notes combine in one value. 0 means
/// no notes, and four bits remain free.
/// </summary>
[Flags]
internal enum WorldMvLyricsStyleNotes : ushort
{
	None = 0,
	LiveEffectVertical = 1 << 0,
	PatternEffectUnknown = 1 << 1,
	PatternEffectVertical = 1 << 2,
	EffectTooShort = 1 << 3,
	LiveFontRejected = 1 << 4,
	PatternFontRejected = 1 << 5,
	BaseFontRejected = 1 << 6,
	SongIgnored = 1 << 7,
	PushedEffectUnknown = 1 << 8,
	HeldEffectVertical = 1 << 9,
	HeldEffectUnknown = 1 << 10,
	HeldFontRejected = 1 << 11,
}

internal enum WorldMvLyricsThumbnailPart : byte
{
	None = 0,
	Thumb = 1,
	Pin = 2,
	Trash = 3,
}

internal enum WorldMvLyricsTrashBlock : byte
{
	None = 0,
	BroadcastMode = 1,
	Locked = 2,
	LastOne = 3,
}
