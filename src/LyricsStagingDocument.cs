using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// A lyrics set's staging file (.staging.json): the patterns that say which effect and font each
/// lyric line gets, the pattern in use, and the song-wide base (default font).
/// </summary>
internal sealed class LyricsStagingDocument
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    /// <summary>The lyrics key the file was made for.</summary>
    public string? Song { get; set; }

    /// <summary>Id of the pattern in use; null or unknown means none (おまかせ).</summary>
    public string? Active { get; set; }

    public LyricsStagingBase? Base { get; set; }

    public List<LyricsStagingPattern>? Patterns { get; set; }

    [JsonIgnore]
    public LyricsStagingPattern? ActivePattern => FindPattern(Active);

    /// <summary>The pattern with this id, else the first with this name (trimmed, ignoring case).</summary>
    public LyricsStagingPattern? FindPattern(string? idOrName)
    {
        if (string.IsNullOrWhiteSpace(idOrName) || Patterns == null) return null;
        return Patterns.FirstOrDefault(p => p != null && string.Equals(p.Id, idOrName, StringComparison.Ordinal))
            ?? Patterns.FirstOrDefault(p => p != null && string.Equals(p.Name?.Trim(), idOrName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static LyricsStagingDocument CreateEmpty(string lyricsKey) =>
        new() { Song = lyricsKey, Patterns = new List<LyricsStagingPattern>() };
}

/// <summary>One named staging pattern.</summary>
internal sealed class LyricsStagingPattern
{
    public string? Id { get; set; }
    public string? Name { get; set; }

    /// <summary>When it was last changed (LyricsStaging.FormatTime).</summary>
    public string? Updated { get; set; }

    public LyricsStagingBase? Base { get; set; }

    public List<LyricsStagingLine>? Lines { get; set; }
}

/// <summary>Default font and effect pool of a pattern or of the whole song.</summary>
internal sealed class LyricsStagingBase
{
    public string? Font { get; set; }
    public List<string>? Pool { get; set; }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Font) && (Pool == null || Pool.Count == 0);
}

/// <summary>
/// The effect / font of one lyric line. The line is found by its normalized body and how many
/// lines with the same body come before it (LyricsLineKey), so it survives edits elsewhere.
/// </summary>
internal sealed class LyricsStagingLine
{
    public string Text { get; set; } = "";
    public int N { get; set; }
    public string? Fx { get; set; }
    public string? Font { get; set; }
}

/// <summary>A pattern line that matches no line of the lyrics (Index is its place in Lines).</summary>
internal sealed record LyricsStagingOrphan(int Index, string Text, int N, string? Fx, string? Font);
