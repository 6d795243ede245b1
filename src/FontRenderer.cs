namespace PribeZa;

/// <summary>
/// The face the lyrics renderer is drawing with: the MV lyrics renderer records the family of
/// the line it lays out, and the item settings pin that face to a song.
/// </summary>
internal sealed class FontRenderer
{
    public static FontRenderer Instance { get; } = new();

    /// <summary>The family of the last lyric line laid out; null before any was drawn.</summary>
    public string? ActiveFamily { get; set; }
}
