using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>Reads the &lt;title&gt; of a web page, for setlist rows that name only their source URL.</summary>
internal static class PageTitleFetcher
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly Regex TitleTag = new(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The page's title, or null when the URL is not http(s), the page fails to load or has none.</summary>
    public static async Task<string?> FetchTitleAsync(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        try
        {
            var html = await http.GetStringAsync(uri).ConfigureAwait(false);
            var m = TitleTag.Match(html);
            if (!m.Success) return null;
            var title = WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, @"\s+", " ")).Trim();
            return title.Length == 0 ? null : title;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
    }
}
