/*
 * Turns a header text into one trimmed line of at most 40 characters.
 */
namespace PribeZa;

/// <summary>見出しの文字を整える。</summary>
internal static class YouTubeHeaderLabel
{
    public const int MaxLength = 40;

    /// <summary>改行は空白に置き換え、前後の空白を落として40文字に収める。空は空のまま。</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // "\r\n" is replaced first so that it becomes one space rather than two.
        var collapsed = text.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ').Replace('\n', ' ').Trim();
        return collapsed.Length <= MaxLength ? collapsed : collapsed[..MaxLength];
    }
}
