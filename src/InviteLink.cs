/*
 * Holds the rules and state for invite links and startup. The policy class picks which window to
 * bring forward, masks codes for display, classifies incoming URLs for diagnostics, chooses the
 * validity wording and compares executable paths taken from a scheme command. The service class is
 * the single entry for protocol URLs: a join URL is parsed into a normalized code and stored as
 * pending under a lock, and any other URL goes to the OAuth broker. A consumer takes the pending
 * code once with TakePending. A code stored again through SetPendingConfirmed can be matched once
 * by ConsumeConfirmed, and any new join URL clears that mark.
 */
using System;
using System.Linq;

namespace PribeZa;

/// <summary>
/// 招待リンクと起動まわりの判定。名前と規則は一箇所で決める。
/// </summary>
public static class InviteLinkPolicy
{
    /// <summary>前面化の対象にする本体ウィンドウの印</summary>
    public const string MainWindowPropName = "SyncueSong.MainWindow";

    /// <summary>招待コードを人目に出すときに見せる前方の文字数。残りは隠す</summary>
    public const int CodeVisibleChars = 4;

    /// <summary>
    /// 前面化の対象がどこから選ばれたか。
    /// 本体ウィンドウの印が付いて見えているものを最優先し、無ければプロセスのメインウィンドウ、
    /// それも無ければ最初に見えているウィンドウに戻す。
    /// </summary>
    public enum ActivationSource { None, MarkedMain, ProcessMainWindow, FirstVisible }

    /// <summary>
    /// One window seen by the caller; a zero Handle is never chosen in either pass over the list.
    /// </summary>
    public readonly record struct WindowCandidate(nint Handle, bool Visible, bool MarkedMain);

    /// <summary>
    /// Returns the first match in priority order, so the order of the list decides ties within a
    /// pass; an empty list with a zero process main window yields (0, None).
    /// </summary>
    public static (nint Handle, ActivationSource Source) ChooseActivationTarget(
        System.Collections.Generic.IReadOnlyList<WindowCandidate> windows,
        nint processMainWindow)
    {
        // A marked window counts only if it is also visible and has a handle; a hidden marked
        // window falls through to the next rule.
        foreach (var w in windows)
            if (w.MarkedMain && w.Visible && w.Handle != 0)
                return (w.Handle, ActivationSource.MarkedMain);

        // The process main window is taken without a visibility check, so it wins over any
        // unmarked visible window in the list.
        if (processMainWindow != 0)
            return (processMainWindow, ActivationSource.ProcessMainWindow);

        foreach (var w in windows)
            if (w.Visible && w.Handle != 0)
                return (w.Handle, ActivationSource.FirstVisible);

        return (0, ActivationSource.None);
    }

    /// <summary>
    /// 招待コードを表示用に隠す。前方の文字だけ残し、残りは * にする。
    /// </summary>
    public static string MaskCode(string? code)
    {
        // Null and empty both give a fixed placeholder, so the result is never empty.
        if (string.IsNullOrEmpty(code)) return "(なし)";
        // 見せる文字数以下の短さなら全部隠す
        if (code.Length <= CodeVisibleChars) return new string('*', code.Length);
        // Example: a 10-character code "ABCDEFGHJK" becomes "ABCD" followed by six asterisks,
        // keeping the original length.
        return code[..CodeVisibleChars] + new string('*', code.Length - CodeVisibleChars);
    }

    /// <summary>
    /// 診断メモ用に「使われた呼び出しがどの種類だったか」だけを返す（値は入れない）。
    /// </summary>
    public static string DescribeUrlKind(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "empty";
        // The specific join and callback prefixes are tested before the generic scheme prefix,
        // otherwise every scheme URL would be reported as "other".
        if (url.StartsWith("syncuesong://join", StringComparison.OrdinalIgnoreCase)) return "join";
        if (url.StartsWith("syncuesong://auth/callback", StringComparison.OrdinalIgnoreCase)) return "oauth-callback";
        if (url.StartsWith("syncuesong://", StringComparison.OrdinalIgnoreCase)) return "other";
        return "not-syncuesong";
    }

    /// <summary>
    /// 招待の有効期間の表記を決める。期限があれば 24 時間、持ち主付きならずっと、
    /// 続くルームならルームがある間、それ以外は 24 時間。
    /// </summary>
    public static string ValidityText(string? expiresAt, bool ownerScoped, bool persistentRoom)
    {
        // A non-empty expiry wins over both flags, so an owner-scoped link with an expiry still
        // reads as 24 hours.
        if (!string.IsNullOrEmpty(expiresAt)) return "24 時間有効";
        if (ownerScoped) return "このリンクはずっと使えます";
        if (persistentRoom) return "ルームがある間ずっと使えます";
        return "24 時間有効";
    }

    /// <summary>
    /// テスト用の実体は URL スキームを登録しない。
    /// </summary>
    public static bool ShouldRegisterUrlScheme(bool isTestInstance) => !isTestInstance;

    /// <summary>
    /// shell へ渡した呼び出し文字列から exe のパスだけを取り出す（所有権比較用）。
    /// 引用符付きの先頭トークンか、拡張子 .exe までを取り、どちらも無ければ先頭トークンを使う。
    /// </summary>
    public static string? ParseSchemeCommandExe(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var s = command.Trim();
        // Quoted form: the text between the first two quotes is the path, e.g. "\"C:\\App\\a.exe\"
        // \"%1\"" gives C:\App\a.exe; an empty quoted path gives null.
        if (s.StartsWith('"'))
        {
            var q = s.IndexOf('"', 1);
            return q > 1 ? s[1..q] : null;
        }
        // Unquoted form: everything through ".exe" is kept, so a path with spaces survives when it
        // ends in .exe; an index of 0 skips to the space rule.
        var i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (i > 0) return s[..(i + 4)];
        var sp = s.IndexOf(' ');
        return sp > 0 ? s[..sp] : s; // 空白のないパスはそのまま全体
    }

    public static bool IsSameExe(string? a, string? b)
    {
        // A blank side never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            // GetFullPath resolves relative parts against the current directory, so differently
            // written paths to one file compare equal, ignoring case.
            return string.Equals(System.IO.Path.GetFullPath(a.Trim()),
                                 System.IO.Path.GetFullPath(b.Trim()),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // When either path cannot be resolved, the trimmed strings are compared directly
            // instead.
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// 招待リンク（syncuesong://join?code=...）の受け渡しを一手に担う。
/// 起動時に届いたリンクも起動中に届いたリンクも、受け取る入口は一つにする。
/// </summary>
public static class InviteLinkService
{
    public const string JoinUrlPrefix = "syncuesong://join";

    /// <summary>
    /// Guards pendingCode and confirmedCode together so each pair of writes is seen as one step.
    /// </summary>
    private static readonly object sync = new();
    /// <summary>
    /// Latest unconsumed invite code; a newer join URL overwrites it rather than queueing.
    /// </summary>
    private static string? pendingCode;
    // 確認済みとして入れ直されたコード。ConsumeConfirmed で一度だけ照合できる。
    private static string? confirmedCode;

    /// <summary>ペンディングが入った（または中身が替わった）ことを購読者へ伝える</summary>
    public static event System.Action? PendingInviteChanged;

    /// <summary>
    /// 届いた呼び出しを振り分ける。招待リンクならコードをペンディングへ入れ、
    /// それ以外は OAuth の返しとして渡す。
    /// </summary>
    public static void HandleProtocolUrl(string url)
    {
        if (url.StartsWith(JoinUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Parsing normalizes the code, so a code in lowercase is stored in upper case.
            var code = ParseCode(url);
            if (code == null)
            {
                InviteLinkDiagnostics.Record("dropped", "join URL にコードが無い・形式が違う");
                return;
            }
            string? replaced;
            lock (sync)
            {
                replaced = pendingCode;
                pendingCode = code;
                // A newly arrived code drops any earlier confirmation, so ConsumeConfirmed cannot
                // succeed for a code confirmed before this link.
                confirmedCode = null;
            }
            // The subscriber count is logged so a diagnostic shows whether anyone was listening
            // when the code arrived.
            var listeners = PendingInviteChanged?.GetInvocationList().Length ?? 0;
            InviteLinkDiagnostics.Record("pending", "code=" + InviteLinkDiagnostics.Code(code)
                + (replaced != null ? " (未処理だった " + InviteLinkDiagnostics.Code(replaced) + " を置き換え)" : "")
                + $" listeners={listeners}");
            // The event is raised after the lock is released, so handlers may call TakePending
            // without blocking on the lock.
            PendingInviteChanged?.Invoke();
            return;
        }

        // それ以外（OAuth の返し）へ回す
        CloudOAuthBroker.Instance.HandleCallbackUrl(url);
    }

    /// <summary>
    /// 未処理の招待を引き渡す（受け取ったら手放す＝二重処理しない）。
    /// </summary>
    public static string? TakePending()
    {
        // Read and clear happen under one lock, so two callers cannot both receive the same code;
        // the confirmed mark is left as is.
        lock (sync)
        {
            var code = pendingCode;
            pendingCode = null;
            return code;
        }
    }

    /// <summary>
    /// 確認済みのコードをペンディングへ入れ直す。
    /// </summary>
    public static void SetPendingConfirmed(string code)
    {
        lock (sync)
        {
            pendingCode = code;
            confirmedCode = code;
        }
        // Raised outside the lock, as in HandleProtocolUrl.
        PendingInviteChanged?.Invoke();
    }

    /// <summary>
    /// 確認済みのコードと一致するかを照合し、確認済みの印を消す。
    /// </summary>
    public static bool ConsumeConfirmed(string code)
    {
        lock (sync)
        {
            // Comparison is ordinal and case-sensitive against the stored normalized code.
            var ok = confirmedCode != null && string.Equals(confirmedCode, code, StringComparison.Ordinal);
            // The mark is cleared even on a mismatch, so each confirmation allows exactly one
            // attempt.
            confirmedCode = null;
            return ok;
        }
    }

    public static bool HasPending { get { lock (sync) return pendingCode != null; } }

    /// <summary>
    /// 招待 URL からコードを取り出す（クエリ優先、無ければ最後のパス要素）。
    /// </summary>
    internal static string? ParseCode(string url) => ExtractCodeFromToken(url);

    /// <summary>
    /// 文字列からコードを探す。全体がコードならそれを、無ければ区切った各トークンから探す。
    /// </summary>
    public static string? ExtractCode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // 文字列の全体がコードそのもの
        var whole = NormalizeCode(t);
        // A bare code typed alone is accepted before any splitting.
        if (whole != null) return whole;
        // URL・bare コードが他の文字に混ざって並ぶ形
        foreach (var token in t.Split(new[] { ' ', '\t', '\r', '\n', '"', '\'', '<', '>', '(', ')', '[', ']', '、', '。' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // The first token that yields a code wins; later tokens are ignored.
            var code = ExtractCodeFromToken(token);
            if (code != null) return code;
        }
        return null;
    }

    private static string? ExtractCodeFromToken(string token)
    {
        token = token.Trim();
        if (token.Length == 0) return null;
        // bare コード
        var bare = NormalizeCode(token);
        if (bare != null) return bare;
        // A token that is neither a bare code nor contains "://" is rejected without trying to
        // build a Uri.
        if (!token.Contains("://", StringComparison.Ordinal)) return null;
        try
        {
            // A string the Uri constructor rejects throws and lands in the catch below, giving
            // null.
            var uri = new System.Uri(token);
            // クエリ優先（?code=／&code=）
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // The key must be exactly "code" in lower case; other parameters and keys with an
                // empty name are skipped.
                if (eq <= 0 || pair[..eq] != "code") continue;
                var v = NormalizeCode(System.Uri.UnescapeDataString(pair[(eq + 1)..]));
                if (v != null) return v;
            }
            // 無ければ最後のパス要素
            var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Example: for "…://join/ABCDEFGHJK" the last segment ABCDEFGHJK is used; with no
            // segments the method returns null.
            if (segs.Length > 0) return NormalizeCode(System.Uri.UnescapeDataString(segs[^1]));
        }
        catch (System.Exception) { return null; }
        return null;
    }

    /// <summary>コードとして受理できるかを判定し、大文字にそろえた値を返す。受理できなければ null。</summary>
    public static string? NormalizeCode(string? raw)
    {
        if (raw == null) return null;
        // Input is trimmed and upper-cased first, so the length and alphabet checks apply to the
        // folded form.
        var s = raw.Trim().ToUpperInvariant();
        if (s.Length != CodeLength) return null;
        foreach (var ch in s)
            if (CodeAlphabet.IndexOf(ch) < 0) return null;
        return s;
    }

    /// <summary>コードに使える文字と長さ。</summary>
    private const string CodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// A normalized code has exactly this many characters, each taken from CodeAlphabet.
    /// </summary>
    public const int CodeLength = 10;
}
