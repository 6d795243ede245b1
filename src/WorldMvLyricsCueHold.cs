namespace PribeZa;

/// <summary>
/// What one item's cue axes hold right now: the effect and the font, each with its name
/// and its ordinal.
/// </summary>
internal sealed record WorldMvLyricsCueHold(
    WorldMvLyricsEffect? Effect,
    string EffectName,
    int EffectOrdinal,
    string FontFamily,
    int FontOrdinal
);
