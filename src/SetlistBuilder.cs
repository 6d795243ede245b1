/*
 * Turns setlist entries into text for copying and pulls a display title out of fetched page HTML.
 * BuildText numbers the entries from 1, one per line with CRLF endings, and puts each non-empty
 * URL on its own following line. ExtractPageTitle tries the og:title meta tag in either attribute
 * order first, then falls back to the title element. Both results pass through CleanTitle, which
 * decodes HTML entities, collapses whitespace and strips one known site suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>
/// セットリストの1項目。
/// Name は UI に表示したユーザー設定名（表示名に使う設定キー名）、
/// Url は1曲目を再生したときの動画URL（YouTube/ニコニコのみ）。
/// </summary>
public readonly struct SetlistEntry
{
    public readonly string Name;
    public readonly string Url;

    public SetlistEntry(string name, string url)
    {
        // Null name or url become empty strings, so BuildText never appends null and its URL check
        // treats null and empty alike.
        Name = name ?? "";
        Url = url ?? "";
    }
}

/// <summary>
/// セットリスト項目からコピー時のテキストを組み立てる。
/// 「番号. 表示名」に続いて、URL管理されている項目では動画URLを次の行へ出力する。
/// </summary>
public static class SetlistBuilder
{
    public static string BuildText(IReadOnlyList<SetlistEntry> entries)
    {
        var sb = new StringBuilder();
        // A null list gives empty text instead of throwing.
        if (entries == null) return "";
        for (int i = 0; i < entries.Count; i++)
        {
            // Example: ("Song A", "") and ("Song B", "u") give "1. Song A\r\n2. Song B\r\nu\r\n".
            sb.Append(i + 1).Append(". ").Append(entries[i].Name).Append("\r\n");
            if (!string.IsNullOrEmpty(entries[i].Url))
                sb.Append(entries[i].Url).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// ページHTMLから表示名を抜き出す。og:title を最優先し、無ければ &lt;title&gt;。
    /// ニコニコ・YouTubeは共に og:title にタイトルを入れているが、renderer 等で属性順が
    /// 変わる可能性があるので、タイトル本体はフォールバックにも残す。
    /// </summary>
    public static string ExtractPageTitle(string html)
    {
        if (string.IsNullOrEmpty(html)) return null;
        string og = MatchOgTitle(html);
        // A found og:title is returned cleaned even if cleaning leaves it empty; only the
        // title-element path turns an empty result into null.
        if (!string.IsNullOrEmpty(og))
            return CleanTitle(og);
        var mTitle = Regex.Match(html, "<title[^>]*>(.*?)</title>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!mTitle.Success) return null;
        string clean = CleanTitle(mTitle.Groups[1].Value);
        return string.IsNullOrEmpty(clean) ? null : clean;
    }

    private static string MatchOgTitle(string html)
    {
        var opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        // The first pattern covers property or name before content; the second, further down,
        // covers content written first.
        var m = Regex.Match(html,
            "<meta[^>]+?(?:property|name)\\s*=\\s*[\"']og:title[\"'][^>]*?content\\s*=\\s*[\"'](.*?)[\"']", opts);
        if (m.Success) return m.Groups[1].Value;
        m = Regex.Match(html,
            "<meta[^>]+?content\\s*=\\s*[\"'](.*?)[\"'][^>]*?(?:property|name)\\s*=\\s*[\"']og:title[\"']", opts);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static readonly string[] SiteSuffixes = { " - YouTube", " - ニコニコ動画" };

    public static string CleanTitle(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string t = WebUtility.HtmlDecode(raw);
        t = Regex.Replace(t, "\\s+", " ").Trim();
        // "曲名 - YouTube" の " - YouTube" は余分なので削る
        foreach (var s in SiteSuffixes)
        {
            // The length check keeps a title that is nothing but the suffix, and the break removes
            // at most one suffix; whitespace is already collapsed, so "Song   -  YouTube" becomes
            // "Song".
            if (t.Length > s.Length && t.EndsWith(s, StringComparison.OrdinalIgnoreCase))
            {
                t = t.Substring(0, t.Length - s.Length).TrimEnd();
                break;
            }
        }
        return t;
    }
}
