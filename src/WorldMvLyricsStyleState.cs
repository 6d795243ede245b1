/*
 * Immutable value records that carry lyric-line style data: an effect and font pair, per-line
 * timing and layout input, and the chosen style with where each part came from.
 */
namespace PribeZa;

readonly record struct WorldMvLyricsPushedStyle(string Effect, string Font);

readonly record struct WorldMvLyricsLineInput(int Ordinal, double AvailableSeconds, int CharacterCount, bool VerticalFriendly, WorldSongMood Mood);

/// <summary>
/// Unless a caller passes them, SkippedEffect and both reset sources are null and EffectFrom and
/// FontFrom are -1.
/// </summary>
readonly record struct WorldMvLyricsLineStyle(WorldMvLyricsEffect Effect, WorldMvLyricsEffectSource EffectSource, string Font, WorldMvLyricsFontSource FontSource, WorldMvLyricsPick Pick, string PatternName, string LiveBy, WorldMvLyricsStyleNotes Notes, string SkippedEffect = null, int EffectFrom = -1, WorldMvLyricsEffectSource? EffectResetBy = null, int FontFrom = -1, WorldMvLyricsFontSource? FontResetBy = null)
{
   /// <summary>
   /// True when any bit of note is set in Notes, so a combined mask matches on partial overlap.
   /// </summary>
   public bool Has(WorldMvLyricsStyleNotes note) => (Notes & note) != 0;
}
