namespace PribeZa;

/// <summary>
/// A live cue as the style rules take it: the effect and font someone chose for this line (either
/// may be missing), who chose it, and whether the effect axis was reset ("from here, automatic").
/// The font axis is reset when its name is the reset name.
/// </summary>
internal sealed record WorldMvLyricsLiveCue(WorldMvLyricsEffect? Effect, string? Font, string? ByName, bool EffectReset)
{
    public bool FontReset => Font != null && LyricsStagingNames.IsReset(Font.Trim());
}
