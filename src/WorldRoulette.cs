/*
 * Cue flags and label modes for the roulette feature, each with explicit values.
 */
namespace PribeZa;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.UI;

/// <summary>
/// Cues combine bitwise: Start | Tick is 3, and None (0) means no cue.
/// </summary>
[Flags]
internal enum WorldRouletteCue
{
	None = 0,
	Start = 1 << 0,
	Tick = 1 << 1,
	Fanfare = 1 << 2,
}

internal enum WorldRouletteLabelMode : byte
{
	Number = 0,
	Alphabet = 1,
	Custom = 2,
	Prefecture = 3,
	BloodType = 4,
	Animal = 5,
	Members = 6,
	Listed = 7,
	Viewers = 8,
	Zodiac = 9,
	Eto = 10,
}
