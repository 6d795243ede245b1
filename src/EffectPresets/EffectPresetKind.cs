/*
 * Preset kinds and the results of checking a preset name; Ok is 0, the default.
 */
namespace PribeZa.EffectPresets;

public enum EffectPresetKind
{
	Eq = 0,
	Comp = 1,
	Enhancer = 2,
	Delay = 3,
	Reverb = 4,
	VoiceChanger = 5,
}

public enum EffectPresetNameStatus
{
	Ok = 0,
	DuplicateUser = 1,
	Empty = 2,
	TooLong = 3,
	InvalidChars = 4,
	BuiltIn = 5,
}
