namespace PribeZa;

/// <summary>
/// The explainable outcome of one pass through the decision tree: the chosen effect and
/// font family, each with the reason it was chosen.
/// </summary>
internal readonly record struct WorldMvLyricsPlan(
    WorldMvLyricsEffect Effect,
    string EffectReason,
    string FontFamily,
    string FontReason
);
