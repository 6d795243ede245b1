namespace PribeZa;

/// <summary>
/// One displayed cue: the lyric line it is on, the effect and font chosen for it, and who
/// chose it.
/// </summary>
/// <remarks>
/// Each axis counts as reset when its name is a reset name
/// (<see cref="LyricsStagingNames.IsReset"/>).
/// </remarks>
/// <param name="LineOrdinal">The line the cue is on.</param>
/// <param name="Effect">The chosen effect, if known.</param>
/// <param name="EffectName">The effect's name as carried on the wire.</param>
/// <param name="FontFamily">The chosen font's name.</param>
internal sealed record WorldMvLyricsCue(
    int LineOrdinal,
    WorldMvLyricsEffect? Effect,
    string EffectName,
    string FontFamily,
    string UserId,
    string UserName
)
{
    /// <summary>Whether the cue's effect axis is reset, i.e. the viewer picks the effect.</summary>
    public bool EffectReset => LyricsStagingNames.IsReset(EffectName);

    /// <summary>Whether the cue's font axis is reset, i.e. the lyric line's own font applies.</summary>
    public bool FontReset => LyricsStagingNames.IsReset(FontFamily);
}
