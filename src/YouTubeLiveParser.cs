namespace PribeZa;

/// <summary>Checks on values read from YouTube live chat data.</summary>
internal static class YouTubeLiveParser
{
    /// <summary>True for an https address on one of YouTube's avatar image hosts.</summary>
    public static bool IsIconUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host is "yt3.ggpht.com" or "yt4.ggpht.com" or "yt3.googleusercontent.com" or "lh3.googleusercontent.com";
}
