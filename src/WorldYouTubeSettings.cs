using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// The world's YouTube source (a live URL, @handle or channel) and whether the owner's sign-in is
/// used to read it. Items with no source of their own read the world's.
/// </summary>
internal sealed record WorldYouTubeSettings(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("use_login")] bool UseLogin)
{
    public static readonly WorldYouTubeSettings None = new("", false);

    /// <summary>Trims the typed text and caps it at the longest input the URL parser takes.</summary>
    public static string CleanSource(string? text)
    {
        var value = (text ?? "").Trim();
        return value.Length > YouTubeLiveUrl.MaxInputLength ? value[..YouTubeLiveUrl.MaxInputLength] : value;
    }

    /// <summary>An item's own source wins; an empty one falls back to the world's.</summary>
    public string SourceFor(string? itemSource)
    {
        var own = CleanSource(itemSource);
        return own.Length > 0 ? own : CleanSource(Source);
    }

    /// <summary>The same settings with the source cleaned as the settings window cleans it.</summary>
    public WorldYouTubeSettings Normalize() => this with { Source = CleanSource(Source) };

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Missing or broken JSON reads as None.</summary>
    public static WorldYouTubeSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return None;
        try
        {
            var value = JsonSerializer.Deserialize<WorldYouTubeSettings>(json);
            return value == null ? None : value with { Source = CleanSource(value.Source) };
        }
        catch (JsonException)
        {
            return None;
        }
    }
}
