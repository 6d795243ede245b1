/*
 * Turns a pasted YouTube URL, bare video ID, @handle or channel ID into a YouTubeSource that
 * records which of the three kinds it is and its bare value. TryParse tries the bare forms first
 * (video ID, then @handle, then channel ID). Only then does it read the text as an http or https
 * URL, where short links, the v query value, path prefixes and @ path segments each yield a kind.
 * YouTubeSource then derives a duplicate-check key, the channel and live page URLs and a display
 * label from the kind and value. The public Is* validators serve both the bare and the URL paths.
 */
using System;
using System.Globalization;

namespace PribeZa;

/// <summary>YouTube の動画／チャンネルの指しかた。</summary>
internal readonly record struct YouTubeSource(YouTubeSourceKind Kind, string Value)
{
    public bool IsValid => Kind != YouTubeSourceKind.None && !string.IsNullOrEmpty(Value);

    /// <summary>登録の重複判定に使う。種類付きで、ハンドルは大小文字を同一視する。</summary>
    public string Key => Kind switch
    {
        YouTubeSourceKind.Video => "v:" + Value,
        YouTubeSourceKind.Handle => "h:" + Value.ToLowerInvariant(),
        YouTubeSourceKind.Channel => "c:" + Value,
        _ => "",
    };

    /// <summary>ハンドルかチャンネルIDで指しているとき。</summary>
    public bool IsChannel => Kind is YouTubeSourceKind.Handle or YouTubeSourceKind.Channel;

    /// <summary>そのチャンネルのページ。</summary>
    public string ChannelPageUrl => Kind switch
    {
        YouTubeSourceKind.Handle => $"https://www.youtube.com/@{Uri.EscapeDataString(Value)}",
        YouTubeSourceKind.Channel => $"https://www.youtube.com/channel/{Value}",
        _ => "",
    };

    /// <summary>チャンネルの /live のURL。</summary>
    public string LivePageUrl => IsChannel ? ChannelPageUrl + "/live" : "";

    /// <summary>
    /// Display label: a handle gets its '@' back, and any other kind gives an empty string.
    /// </summary>
    public string Describe() => Kind switch
    {
        YouTubeSourceKind.Video => "動画 " + Value,
        YouTubeSourceKind.Handle => "@" + Value,
        YouTubeSourceKind.Channel => "チャンネル " + Value,
        _ => "",
    };
}

/// <summary>YouTube のURL／ID を動画かチャンネルかに読みわける。</summary>
internal static class YouTubeLiveUrl
{
    /// <summary>
    /// Checked by IsVideoId: exactly 11 characters from A–Z, a–z, 0–9, '-' and '_'.
    /// </summary>
    public const int VideoIdLength = 11;
    public const int MaxHandleLength = 30;   // YouTube の @ハンドルは最大30文字
    /// <summary>
    /// Applied after trimming, so surrounding whitespace does not count toward the limit.
    /// </summary>
    public const int MaxInputLength = 512;

    /// <summary>
    /// Returns false and leaves source at default for anything it cannot classify.
    /// </summary>
    public static bool TryParse(string input, out YouTubeSource source)
    {
        source = default;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        if (text.Length > MaxInputLength) return false;

        // A bare ID such as abcdefghijk is taken before anything else is tried.
        if (IsVideoId(text))
        {
            source = new YouTubeSource(YouTubeSourceKind.Video, text);
            return true;
        }
        // A leading '@' commits to the handle path: if the rest fails IsHandle, the input is
        // rejected rather than retried as a URL.
        if (text[0] == '@')
        {
            var handle = text[1..];
            if (!IsHandle(handle)) return false;
            source = new YouTubeSource(YouTubeSourceKind.Handle, handle);
            return true;
        }
        if (IsChannelId(text))
        {
            source = new YouTubeSource(YouTubeSourceKind.Channel, text);
            return true;
        }

        // scheme なしの貼り付けは HTTPS として扱う。
        if (!Uri.TryCreate(text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;

        // IdnHost gives the ASCII host name, and lowercasing makes the exact comparisons below
        // case-insensitive.
        var host = uri.IdnHost.ToLowerInvariant();
        // Empty segments are dropped, so "//watch/" and "/watch" give the same parts.
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Short links carry the ID in the first segment, so youtu.be/abcdefghijk?t=5 gives video
        // abcdefghijk; any other path under this host fails, and the query is ignored.
        if (host == "youtu.be")
        {
            if (parts.Length >= 1 && IsVideoId(parts[0]))
            {
                source = new YouTubeSource(YouTubeSourceKind.Video, parts[0]);
                return true;
            }
            return false;
        }
        if (!IsYouTubeHost(host)) return false;

        // ?v= は、パスがないか watch／live_chat／live_chat_replay／embed／live のときだけ使う。
        var watchId = QueryValue(uri.Query, "v");
        // Example: /watch?v=abcdefghijk and /?v=abcdefghijk give a video, but /@name?v=abcdefghijk
        // falls through to the handle rule below.
        if (watchId is not null && IsVideoId(watchId) &&
            (parts.Length == 0 || parts[0] is "watch" or "live_chat" or "live_chat_replay" or "embed" or "live"))
        {
            source = new YouTubeSource(YouTubeSourceKind.Video, watchId);
            return true;
        }

        if (parts.Length == 0) return false;
        // Only the first segment is unescaped, so "%40name" is read as "@name"; later segments are
        // checked raw.
        var first = Uri.UnescapeDataString(parts[0]);
        switch (first)
        {
            // Covers /live/ID, /shorts/ID, /embed/ID and /v/ID; a bad second segment falls out of
            // the switch, and the final false is then returned.
            case "live" or "shorts" or "embed" or "v":
                if (parts.Length >= 2 && IsVideoId(parts[1]))
                {
                    source = new YouTubeSource(YouTubeSourceKind.Video, parts[1]);
                    return true;
                }
                break;
            case "channel":
                if (parts.Length >= 2 && IsChannelId(parts[1]))
                {
                    source = new YouTubeSource(YouTubeSourceKind.Channel, parts[1]);
                    return true;
                }
                break;
        }
        // Requiring a length over 1 skips a lone "@" segment; a handle that fails IsHandle rejects
        // the whole URL.
        if (first.Length > 1 && first[0] == '@')
        {
            var handle = first[1..];
            if (!IsHandle(handle)) return false;
            source = new YouTubeSource(YouTubeSourceKind.Handle, handle);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only these exact hosts match; other subdomains of youtube.com are refused.
    /// </summary>
    private static bool IsYouTubeHost(string host) => host is"youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com" or "gaming.youtube.com";

    public static bool IsVideoId(string value)
    {
        if (value is null || value.Length != VideoIdLength) return false;
        foreach (var c in value)
        {
            var ok = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>24文字・UC始まりのチャンネルID（チャンネル画面のURLに出てくる）。</summary>
    public static bool IsChannelId(string value)
    {
        // Example: "UC" followed by 22 characters from the video-ID alphabet passes; "uc…" fails
        // because the prefix check is ordinal.
        if (value is null || value.Length != 24 || !value.StartsWith("UC", StringComparison.Ordinal)) return false;
        for (var i = 2; i < value.Length; i++)
        {
            var c = value[i];
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        }
        return true;
    }

    /// <summary>@ハンドル。3〜30文字で、文字・数字・記号（. _ -）・結合文字。</summary>
    public static bool IsHandle(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        // Length counts UTF-16 units, so combining marks count toward the limit of 30.
        if (value.Length is < 3 or > MaxHandleLength) return false;
        foreach (var c in value)
        {
            if (c is '-' or '.' or '_') continue;
            // Any Unicode letter or digit is accepted, not only ASCII.
            if (char.IsLetterOrDigit(c)) continue;
            // 結合文字は通す。区切り・空白・制御文字を通すと、生成したURLの解釈が変わる。
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the unescaped value of the first parameter whose name matches exactly, "" for a name
    /// with no '=', or null when the name is absent; e.g. "?a=1&amp;v=abc%2D" with name v gives
    /// "abc-".
    /// </summary>
    private static string? QueryValue(string query, string name)
    {
        if (string.IsNullOrEmpty(query)) return null;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            // Keys are not unescaped, so a name written as "%76" does not match "v".
            var key = idx < 0 ? pair : pair[..idx];
            if (!string.Equals(key, name, StringComparison.Ordinal)) continue;
            return idx < 0 ? "" : Uri.UnescapeDataString(pair[(idx + 1)..]);
        }
        return null;
    }
}
