/*
 * Voice effect kind and graph range settings; Note and Auto are the zero defaults.
 */
namespace PribeZa;

internal enum WorldVoiceEffectKind
{
	Note = 0,
	Speech = 1,
}

internal enum WorldVoiceGraphRange : byte
{
	Auto = 0,
	Low = 1,
	Mid = 2,
	High = 3,
	Wide = 4,
}
