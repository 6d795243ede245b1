/*
 * Masks personal and secret data in diagnostic text. Sanitize first replaces the profile path,
 * user name and machine name taken from the environment. It then runs static regexes over invite
 * links, bearer tokens, three-part eyJ tokens, secret JSON fields, key=value secrets and e-mail
 * addresses. Last, it passes the result to a separate masking step for URLs that carry
 * credentials.
 */
using System.Text.RegularExpressions;

namespace PribeZa;

// 送信前の機微語マスク。
// このクラスはマスクだけを持ち、どこで使うかは呼び出す側が決める。
public static class DiagnosticsPrivacy {
    // 正規表現は RegexOptions.Compiled で静的フィールドに持ち、呼び出しごとの再構築を避ける。

    /// <summary>
    /// text の機微語をマスクして返す。<br/>
    /// 最後にクレデンシャル付き URL を <c>RtmpDestinationPolicy.MaskSecrets</c> で伏せる。
    /// </summary>
    public static string Sanitize(string text) {
        // Null becomes an empty string, and an empty string is returned as it is.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = text;

        // ユーザープロファイルのパス・ユーザー名・PC 名を伏せる。
        var profile = SafeGet(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var userName = SafeGet(() => Environment.UserName);
        var machine = SafeGet(() => Environment.MachineName);
        if (profile.Length > 0) {
            // Only the last path segment is replaced, so a profile under C:\Users becomes
            // C:\Users\<user>. If the path has no parent, that default parent is used.
            var eraserProfile = Path.Combine(Path.GetDirectoryName(profile) ?? @"C:\Users", "<user>");
            result = result.Replace(profile, eraserProfile, StringComparison.OrdinalIgnoreCase);
        }
        // 短すぎる値を潰すと関係ない文字列を巻き込むので長さで絞る。
        // プロファイルパスの一部として現れた分は↑で潰し終わっている。
        if (userName.Length >= 3)
            result = result.Replace(userName, "<user>", StringComparison.OrdinalIgnoreCase);
        if (machine.Length >= 3)
            result = result.Replace(machine, "<machine>", StringComparison.OrdinalIgnoreCase);

        result = InviteUrlRegex.Replace(result, "<invite-url>");
        // Runs before the JWT pattern, so a token after Bearer is replaced here with the prefix
        // kept through group 1, and the JWT pattern no longer sees it.
        result = BearerRegex.Replace(result, "$1<token>");
        result = JwtRegex.Replace(result, "<token>");
        // Keeps the key and colon and replaces the whole quoted value, escaped quotes included,
        // with a quoted <secret>. For example, "password": "a\"b" becomes "password": "<secret>".
        result = SecretJsonRegex.Replace(result, "$1\"<secret>\"");
        // The unquoted form, where the value stops at whitespace, a comma or a semicolon, so
        // password=abc;x=1 becomes password=<secret>;x=1.
        result = SecretAssignmentRegex.Replace(result, "$1<secret>");
        result = EmailRegex.Replace(result, "<email>");
        // クレデンシャル付き外部 URL は一律で伏せる。
        result = RtmpDestinationPolicy.MaskSecrets(result);

        return result;
    }

    static string SafeGet(Func<string> get) {
        try { return get() ?? ""; } catch { return ""; }
    }

    // invite / join を含む URL
    static readonly Regex InviteUrlRegex = new(
        @"https?://[^\s\]\)>""']*(?:invite|join)[^\s\]\)>""']*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 認証まわり
    static readonly Regex BearerRegex = new(
        @"(\bBearer\s+)[A-Za-z0-9._~+/-]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Three dot-separated runs of at least 8 letters, digits, _ or -, the first run starting with
    /// eyJ.
    /// </summary>
    static readonly Regex JwtRegex = new(
        @"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
        RegexOptions.Compiled);

    static readonly Regex SecretJsonRegex = new(
        "(\"(?:password|passphrase|access[_-]?token|refresh[_-]?token|room[_-]?token|jwt|secret)\"\\s*:\\s*)\"(?:\\\\.|[^\"])*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex SecretAssignmentRegex = new(
        @"(\b(?:password|passphrase|access[_-]?token|refresh[_-]?token|room[_-]?token|jwt|secret)\s*[=:]\s*)[^\s,;]+",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive, so the uppercase classes also match lowercase addresses.
    /// </summary>
    static readonly Regex EmailRegex = new(
        @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);


}
