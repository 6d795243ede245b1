using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>
/// Which addresses a room browser may open, and how an entered address is cleaned
/// before it is shared.
/// </summary>
internal static partial class WorldBrowserUrlPolicy
{
    /// <summary>
    /// Limit in UTF-8 bytes on the final stripped URL, checked only after tracking keys have been
    /// removed.
    /// </summary>
    public const int MaxUrlBytes = 640;
    /// <summary>
    /// Limit in chars that Clean keeps from raw input, counted after control characters are
    /// dropped.
    /// </summary>
    public const int MaxRawLength = 2048;

    /// <summary>
    /// A host equal to one of these, or ending in "." plus one of them, is rejected as local; for
    /// example "printer.lan" is rejected, while "lan.example.com" passes.
    /// </summary>
    private static readonly string[] LocalSuffixes =
    {
        "localhost", "local", "internal", "home.arpa", "lan", "intranet", "corp", "localdomain", "home"
    };

    /// <summary>
    /// Query or fragment keys dropped by StripTracking, matched case-insensitively after
    /// percent-decoding.
    /// </summary>
    private static readonly HashSet<string> TrackingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid", "gclid", "dclid", "gbraid", "wbraid", "msclkid", "yclid", "twclid", "igshid",
        "mc_eid", "mc_cid", "_hsenc", "_hsmi", "mkt_tok", "si"
    };

    private static readonly HashSet<string> AuthKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "access_token", "id_token", "refresh_token", "token", "auth", "auth_token", "authtoken",
        "session", "sessionid", "session_id", "session_token", "sid", "ticket", "otp", "password",
        "passwd", "pwd", "oauth_token", "oauth_verifier", "nonce", "jwt", "samlresponse", "samlrequest",
        "relaystate", "login_token", "magic_token", "api_key", "apikey", "signature", "sig",
        "x-amz-signature", "x-amz-credential", "x-amz-security-token", "x-goog-signature", "x-goog-credential"
    };

    /// <summary>
    /// Exact hosts only, so subdomains of these do not count as sign-in pages.
    /// </summary>
    private static readonly HashSet<string> SignInHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "accounts.google.com", "accounts.youtube.com", "login.microsoftonline.com", "login.live.com",
        "account.live.com", "login.microsoft.com", "appleid.apple.com", "idmsa.apple.com"
    };

    /// <summary>
    /// A key is dropped when it has the "utm_" prefix in any case or appears in either set.
    /// </summary>
    private static bool IsStrippedKey(string key) =>
        key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || TrackingKeys.Contains(key) || AuthKeys.Contains(key);

    /// <summary>
    /// Drops control characters, stops once 2048 chars are kept, then trims, so the result is at
    /// most 2048 chars and null gives "".
    /// </summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var builder = new StringBuilder(Math.Min(value.Length, MaxRawLength));
        foreach (var ch in value)
        {
            if (char.IsControl(ch)) continue;
            if (builder.Length >= MaxRawLength) break;
            builder.Append(ch);
        }
        return builder.ToString().Trim();
    }

    public static bool TryNormalize(string? input, IReadOnlyList<string> allowedDomains, out string url, out string reason)
    {
        url = "";
        var text = Clean(input);
        if (text.Length == 0)
        {
            reason = "URL が空です";
            return false;
        }
        if (!text.Contains("://", StringComparison.Ordinal) && !ExplicitScheme().IsMatch(text))
        {
            text = "https://" + text;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            reason = "URL として読めません";
            return false;
        }
        // Policy is checked before stripping, so a rejected address is never rewritten.
        if (!Check(uri, allowedDomains, out reason)) return false;
        var stripped = StripTracking(uri);
        if (Encoding.UTF8.GetByteCount(stripped) > MaxUrlBytes)
        {
            reason = "URL が長すぎます";
            return false;
        }
        url = stripped;
        reason = "";
        return true;
    }

    public static bool SameTarget(string? a, string? b)
    {
        var left = Clean(a);
        var right = Clean(b);
        if (string.Equals(left, right, StringComparison.Ordinal)) return true;
        if (left.Length == 0 || right.Length == 0) return false;
        var leftTarget = Canonical(left);
        if (leftTarget is null) return false;
        var rightTarget = Canonical(right);
        return rightTarget is not null && string.Equals(leftTarget, rightTarget, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike TryNormalize, the target is neither cleaned nor given a scheme, so it must already be
    /// an absolute URL.
    /// </summary>
    public static bool IsAllowedNavigation(string? target, IReadOnlyList<string> allowedDomains, out string reason)
    {
        if (string.Equals(target, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            reason = "";
            return true;
        }
        if (string.IsNullOrEmpty(target) || !Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            reason = "URL として読めません";
            return false;
        }
        return Check(uri, allowedDomains, out reason);
    }

    /// <summary>
    /// Frames get the scheme, port, user-info and public-host rules but no domain list, so an
    /// allowed page may embed any public https origin.
    /// </summary>
    public static bool IsAllowedFrame(string? target)
    {
        if (string.Equals(target, "about:blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(target, "about:srcdoc", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return !string.IsNullOrEmpty(target)
            && Uri.TryCreate(target, UriKind.Absolute, out var uri)
            && Check(uri, Array.Empty<string>(), out _);
    }

    /// <summary>
    /// True for http, https, ws or wss addresses whose host fails IsPublicHost; any other scheme or
    /// unparsable text gives false.
    /// </summary>
    public static bool IsLocalResource(string? target)
    {
        if (string.IsNullOrEmpty(target) || !Uri.TryCreate(target, UriKind.Absolute, out var uri)) return false;
        var scheme = uri.Scheme;
        if (scheme is not ("http" or "https" or "ws" or "wss")) return false;
        return !IsPublicHost(uri, out _);
    }

    public static bool IsSignInPage(string? url) =>
        !string.IsNullOrEmpty(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && SignInHosts.Contains(uri.IdnHost);

    private static bool Check(Uri uri, IReadOnlyList<string> allowedDomains, out string reason)
    {
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            reason = uri.Scheme == Uri.UriSchemeHttp
                ? "http (暗号化なし) のページは開けません"
                : "「" + uri.Scheme + ":」の URL は開けません";
            return false;
        }
        if (uri.UserInfo.Length > 0)
        {
            reason = "ユーザー名付きの URL は開けません";
            return false;
        }
        if (!uri.IsDefaultPort)
        {
            reason = "ポート番号付きの URL は開けません";
            return false;
        }
        if (!IsPublicHost(uri, out reason)) return false;
        if (allowedDomains.Count > 0 && !IsInAllowedDomains(HostOf(uri), allowedDomains))
        {
            reason = "許可したドメインの外のページは開けません";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Literal IPs are judged only by IsBlockedAddress. Names must contain a dot, avoid the local
    /// suffixes and end in a label that is not all digits or "0x" hex; for example "example.123" is
    /// rejected.
    /// </summary>
    private static bool IsPublicHost(Uri uri, out string reason)
    {
        var host = HostOf(uri);
        if (host.Length == 0)
        {
            reason = "相手の名前がありません";
            return false;
        }
        // IPv6 hosts may carry brackets, which IPAddress.TryParse does not accept.
        var bare = host.Trim('[', ']');
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6 || IPAddress.TryParse(bare, out _))
        {
            if (IPAddress.TryParse(bare, out var address) && IsBlockedAddress(address))
            {
                reason = "宅内・この PC の IP アドレスは開けません";
                return false;
            }
            reason = "";
            return true;
        }
        if (!host.Contains('.'))
        {
            reason = "宅内の機器の名前は開けません";
            return false;
        }
        foreach (var suffix in LocalSuffixes)
        {
            if (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal))
            {
                reason = "宅内・この PC を指す名前は開けません";
                return false;
            }
        }
        // HostOf has already trimmed trailing dots, so the last label is normally non-empty.
        var lastLabel = host[(host.LastIndexOf('.') + 1)..];
        if (lastLabel.Length == 0 || NumericLabel().IsMatch(lastLabel))
        {
            reason = "数字だけの名前は開けません";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Uses the punycode form for DNS names, trims any trailing root dot and lowercases, so
    /// "Example.COM." becomes "example.com".
    /// </summary>
    private static string HostOf(Uri uri) =>
        (uri.HostNameType == UriHostNameType.Dns ? uri.IdnHost : uri.Host).TrimEnd('.').ToLowerInvariant();

    private static bool IsInAllowedDomains(string host, IReadOnlyList<string> allowedDomains)
    {
        foreach (var domain in allowedDomains)
        {
            if (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true for addresses that must not be opened. An IPv4-mapped IPv6 address is judged as
    /// its IPv4 form.
    /// </summary>
    public static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0 || b[0] == 10 || b[0] == 127
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19))
                || b[0] >= 224;
        }
        // Any address family other than IPv4 or IPv6 is treated as blocked.
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return true;
        if (IPAddress.IPv6Loopback.Equals(address) || IPAddress.IPv6Any.Equals(address)) return true;
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast) return true;
        var bytes = address.GetAddressBytes();
        // Masking with 0xFE catches a first byte of either 0xFC or 0xFD.
        if ((bytes[0] & 0xFE) == 0xFC) return true;
        var compatible = true;
        for (var i = 0; i < 12; i++)
        {
            compatible &= bytes[i] == 0;
        }
        // When the first 12 bytes are zero, the last four are checked as IPv4. The recursive call
        // gets an IPv4 address, so it ends after one level.
        return compatible && IsBlockedAddress(new IPAddress(bytes[12..16]));
    }

    public static string StripTracking(Uri uri)
    {
        // Splits on "&", skips empty pairs and decodes each key before matching; if decoding
        // throws, the raw text is used. When nothing is removed, the original string comes back
        // untouched, so its encoding and any empty pairs are kept.
        string KeepPairs(string pairs)
        {
            if (pairs.Length == 0) return pairs;
            var kept = new List<string>();
            var removed = false;
            foreach (var pair in pairs.Split('&'))
            {
                if (pair.Length == 0) continue;
                var eq = pair.IndexOf('=');
                string key;
                try
                {
                    key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                }
                catch (UriFormatException)
                {
                    key = pair;
                }
                if (IsStrippedKey(key)) removed = true;
                else kept.Add(pair);
            }
            return removed ? string.Join("&", kept) : pairs;
        }

        var query = uri.Query.Length <= 1 ? "" : uri.Query[1..];
        var fragment = uri.Fragment.Length <= 1 ? "" : uri.Fragment[1..];
        var keptQuery = KeepPairs(query);
        // A fragment without "=" is left as it is.
        var keptFragment = fragment.Contains('=') ? KeepPairs(fragment) : fragment;
        // When nothing was removed, the parsed URL is returned as-is, which avoids a rebuild
        // through UriBuilder.
        if (keptQuery == query && keptFragment == fragment) return uri.AbsoluteUri;
        var builder = new UriBuilder(uri) { Query = keptQuery, Fragment = keptFragment };
        // Port -1 keeps the rebuilt URL from showing the default port.
        if (uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri.AbsoluteUri;
    }

    public static List<string> NormalizeDomains(IEnumerable<string>? values, int max)
    {
        var domains = new List<string>();
        if (values is null) return domains;
        var idn = new IdnMapping();
        foreach (var value in values)
        {
            if (domains.Count >= max) break;
            var text = Clean(value).ToLowerInvariant();
            var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0) text = text[(schemeEnd + 3)..];
            var cut = text.IndexOfAny(new[] { '/', '?', '#', ':' });
            if (cut >= 0) text = text[..cut];
            text = text.TrimStart('*').Trim('.');
            if (text.Length == 0) continue;
            try
            {
                // GetAscii throws ArgumentException for text that is not a valid name; such
                // entries are skipped.
                text = idn.GetAscii(text);
            }
            catch (ArgumentException)
            {
                continue;
            }
            if (text.Contains('.') && DomainText().IsMatch(text) && !domains.Contains(text)) domains.Add(text);
        }
        return domains;
    }

    /// <summary>
    /// Expects text already cleaned by the caller. It applies no policy check and returns null only
    /// when parsing fails.
    /// </summary>
    internal static string? Canonical(string text)
    {
        if (!text.Contains("://", StringComparison.Ordinal) && !ExplicitScheme().IsMatch(text))
        {
            text = "https://" + text;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? StripTracking(uri) : null;
    }

    /// <summary>
    /// Matches a leading scheme and colon unless the colon is followed by digits and then "/" or
    /// the end, so a host with a port is not mistaken for a scheme.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9+.\\-]*:(?!\\d+(/|$))", RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitScheme();

    /// <summary>
    /// A label made only of digits, or "0x" followed by hex digits.
    /// </summary>
    [GeneratedRegex("^(\\d+|0x[0-9a-f]*)$", RegexOptions.IgnoreCase)]
    private static partial Regex NumericLabel();

    /// <summary>
    /// Lowercase ASCII labels of letters, digits and hyphens, at least two of them joined by dots.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex DomainText();
}
