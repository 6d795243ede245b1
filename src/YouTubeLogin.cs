/*
 * Keeps the YouTube sign-in cookies in memory and in a DPAPI-protected JSON file, and adds them to
 * outgoing requests. The file is loaded lazily the first time a member calls EnsureLoaded. After
 * that, SetCookies replaces the state, SignOut clears it, Absorb merges cookies from responses and
 * Persist writes it back, either at once or at most once a minute. Apply builds the Cookie header
 * and the SAPISID-hash Authorization header from one snapshot taken under the lock. Generation
 * counts sign-ins and sign-outs, and Changed is raised after SetCookies, SignOut or a real
 * SetAccountName change, but not after Absorb.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PribeZa;

/// <summary>
/// YouTube へログインした状態（Cookie）を、
/// ローカルのユーザー専用の場所に DPAPI で包んで置く。
/// </summary>
internal sealed class YouTubeLogin
{
    public const string FileName = "youtube-login.dat";

    /// <summary>WebView2 のユーザーデータフォルダ。</summary>
    public const string WebViewFolderName = "youtube-login-webview";

    public const string Origin = "https://www.youtube.com";
    public const string StudioOrigin = "https://studio.youtube.com";

    private const int FormatVersion = 1;
    /// <summary>
    /// Caps the names kept by SetCookies, by loading and by growth through Absorb; names already
    /// held can still be updated.
    /// </summary>
    private const int MaxCookies = 80;
    private const int MaxCookieValueLength = 4096;
    /// <summary>
    /// Minimum gap between non-forced writes. Absorb uses that path, so a change made within the
    /// gap stays dirty until a later write.
    /// </summary>
    private const long PersistIntervalMs = 60000L;

    public static string DefaultPath => Path.Combine(AppSetting.CurrentSettingDir, FileName);

    public static string WebViewFolder => Path.Combine(AppSetting.CurrentSettingDir, WebViewFolderName);

    /// <summary>
    /// The shared instance stores its file at DefaultPath, which is re-read on each path() call,
    /// and wraps it with the current user's DPAPI key; the constructor's delegates let another
    /// location or wrapping be supplied.
    /// </summary>
    public static YouTubeLogin Instance { get; } = new(
        () => DefaultPath,
        DpapiProtect,
        DpapiUnprotect);

    // DPAPI の追加エントロピー。変えると今ある保存分は読めなくなる。
    private static readonly byte[] Entropy = "SyncueSong/YouTube/Login"u8.ToArray();

    public event Action? Changed;

    /// <summary>
    /// Guards the cookies, the account name and the loaded, dirty and lastPersistMs flags;
    /// generation is also read outside it with Volatile.Read.
    /// </summary>
    private readonly object gate = new();
    private readonly Func<string> path;
    private readonly Func<byte[], byte[]> protect;
    private readonly Func<byte[], byte[]> unprotect;

    /// <summary>
    /// SetCookies replaces this dictionary as a whole, so read it only while holding gate.
    /// </summary>
    private Dictionary<string, string> cookies = new(StringComparer.Ordinal);
    private string accountName = "";
    private bool loaded;
    private bool dirty;
    private long lastPersistMs;
    /// <summary>
    /// Starts at 0 and goes up by 1 for each sign-in, each sign-out and a load that finds a
    /// signed-in file.
    /// </summary>
    private int generation;

    internal YouTubeLogin(Func<string> path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        this.path = path;
        this.protect = protect;
        this.unprotect = unprotect;
    }

    public bool IsSignedIn
    {
        get
        {
            EnsureLoaded();
            lock (gate) return HasAuthCookie(cookies);
        }
    }

    public string AccountName
    {
        get
        {
            EnsureLoaded();
            lock (gate) return accountName;
        }
    }

    /// <summary>ログインし直すたびに変わる。</summary>
    public int Generation
    {
        get
        {
            EnsureLoaded();
            return Volatile.Read(ref generation);
        }
    }

    public int CookieCount
    {
        get
        {
            EnsureLoaded();
            lock (gate) return cookies.Count;
        }
    }

    /// <summary>
    /// These are the two cookies AuthorizationHeader can build the main SAPISIDHASH from, so any
    /// set that passes this check yields a non-empty Authorization header.
    /// </summary>
    public static bool HasAuthCookie(IReadOnlyDictionary<string, string> c)
        => c.ContainsKey("SAPISID") || c.ContainsKey("__Secure-3PAPISID");

    /// <summary>
    /// 欲しい Cookie を1つの集合にまとめて上書きする。
    /// 認証に要る Cookie がなければ置かない（ログインしていない状態を誤って作らない）。
    /// </summary>
    public bool SetCookies(IEnumerable<KeyValuePair<string, string>> list, string? account = null)
    {
        // Unsafe pairs are skipped; below 80 names a repeated name overwrites the earlier value,
        // and once 80 are held, every later pair is skipped.
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in list)
        {
            if (IsSafeCookie(name, value) && next.Count < MaxCookies) next[name] = value;
        }
        // Rejected before loading or locking, so a list without an auth cookie leaves the current
        // login, the file and the generation untouched.
        if (!HasAuthCookie(next)) return false;

        EnsureLoaded();
        lock (gate)
        {
            cookies = next;
            // A null account keeps the previous name, even one left over from an earlier login.
            if (account != null) accountName = CleanAccountName(account);
            dirty = true;
            Interlocked.Increment(ref generation);
        }
        // Forced, so the file is written now; Changed is raised after the lock is released,
        // whether or not the write succeeded.
        Persist(force: true);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Forgets the sign-in: the cookies, the account name and the saved file.</summary>
    public void SignOut()
    {
        EnsureLoaded();
        lock (gate)
        {
            cookies.Clear();
            accountName = "";
            // Clearing dirty stops a later Persist from writing the emptied state back to disk.
            dirty = false;
            Interlocked.Increment(ref generation);
        }
        // A failed delete is only logged, and the in-memory sign-out still stands.
        try { File.Delete(path()); }
        catch (Exception e) { AppLog.Warn("World", $"[YouTube] ログインのファイルを消せません ({e.GetType().Name})"); }
        Changed?.Invoke();
    }

    public void SetAccountName(string account)
    {
        var name = CleanAccountName(account);
        EnsureLoaded();
        lock (gate)
        {
            // Does nothing when the cleaned name is unchanged or no one is signed in, so a name is
            // never stored without cookies; the generation stays the same.
            if (string.Equals(accountName, name, StringComparison.Ordinal) || !HasAuthCookie(cookies)) return;
            accountName = name;
            dirty = true;
        }
        Persist(force: true);
        Changed?.Invoke();
    }

    /// <summary>送る要求に、認証用のヘッダーと Cookie を付ける。未ログインなら何もしない。</summary>
    internal bool Apply(HttpRequestMessage request, string origin)
    {
        EnsureLoaded();
        string header;
        string authorization;
        lock (gate)
        {
            if (!HasAuthCookie(cookies)) return false;
            header = CookieHeader(cookies);
            // The origin is part of the hash, so the header matches only the origin passed in,
            // such as Origin or StudioOrigin.
            authorization = AuthorizationHeader(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), origin, cookies);
        }
        // The headers are added outside the lock from strings built inside it.
        request.Headers.TryAddWithoutValidation("Cookie", header);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Headers.TryAddWithoutValidation("X-Origin", origin);
        request.Headers.TryAddWithoutValidation("Origin", origin);
        request.Headers.TryAddWithoutValidation("Referer", origin + "/");
        // 最初のアカウントを使う。
        request.Headers.TryAddWithoutValidation("X-Goog-AuthUser", "0");
        return true;
    }

    /// <summary>返ってきた Set-Cookie を取り込む。今の内容と同じなら書かない。</summary>
    internal void Absorb(HttpResponseMessage response)
    {
        // A response without Set-Cookie changes nothing.
        if (!response.Headers.TryGetValues("Set-Cookie", out var lines)) return;
        var changed = false;
        EnsureLoaded();
        lock (gate)
        {
            // 未ログインのときに取り込んでいると、何も登録していないのにログイン状態になる。
            if (!HasAuthCookie(cookies)) return;
            foreach (var line in lines)
            {
                // Lines that cannot be parsed, and cookies for other domains, are skipped.
                if (!TryParseSetCookie(line, out var name, out var value, out var delete)) continue;
                if (delete)
                {
                    // ログインに要る Cookie を取り消した応答で消さない。
                    if (!IsLoginMarker(name)) changed |= cookies.Remove(name);
                    continue;
                }
                if (!IsSafeCookie(name, value)) continue;
                // An unchanged value is not counted as a change, so it causes no write.
                if (cookies.TryGetValue(name, out var before) && string.Equals(before, value, StringComparison.Ordinal)) continue;
                // New names beyond 80 are dropped; names already held can still be updated.
                if (!cookies.ContainsKey(name) && cookies.Count >= MaxCookies) continue;
                cookies[name] = value;
                changed = true;
            }
            if (changed) dirty = true;
        }
        // Not forced, so writes caused by Absorb are limited to one per PersistIntervalMs.
        if (changed) Persist(force: false);
    }

    /// <summary>ログインにかかわる Cookie。取り消しの応答で消さない。</summary>
    private static bool IsLoginMarker(string name) => name is "SAPISID" or "__Secure-1PAPISID" or "__Secure-3PAPISID"
        or "SID" or "__Secure-1PSID" or "__Secure-3PSID" or "HSID" or "SSID" or "APISID" or "LOGIN_INFO";

    /// <summary>Set-Cookie の1本を読む。delete は消してよいとき。</summary>
    internal static bool TryParseSetCookie(string line, out string name, out string value, out bool delete)
    {
        value = name = "";
        delete = false;
        // Only the first segment holds name=value. For example, "PREF=f6=8; Domain=.youtube.com;
        // Max-Age=0" gives name PREF, value "f6=8" and delete true.
        var parts = line.Split(';');
        var kv = parts[0];
        var eq = kv.IndexOf('=');
        // An index of 0 or below rejects both a missing '=' and an empty name.
        if (eq <= 0) return false;
        name = kv[..eq].Trim();
        value = kv[(eq + 1)..].Trim();
        for (var i = 1; i < parts.Length; i++)
        {
            var attr = parts[i].Trim();
            var sep = attr.IndexOf('=');
            var key = (sep < 0 ? attr : attr[..sep]).Trim();
            var attrValue = sep < 0 ? "" : attr[(sep + 1)..].Trim();
            // ドメインは YouTube に限る。他のドメインの Cookie は取り込まない。
            if (key.Equals("Domain", StringComparison.OrdinalIgnoreCase))
            {
                // Leading dots are stripped, so ".youtube.com" and "youtube.com" both pass; a line
                // with no Domain attribute is accepted.
                var d = attrValue.TrimStart('.');
                if (!d.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) &&
                    !d.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            else if (key.Equals("Max-Age", StringComparison.OrdinalIgnoreCase) &&
                     long.TryParse(attrValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var age) &&
                     age <= 0) delete = true;
            else if (key.Equals("Expires", StringComparison.OrdinalIgnoreCase) &&
                     DateTimeOffset.TryParse(attrValue, CultureInfo.InvariantCulture,
                         DateTimeStyles.AssumeUniversal, out var when) &&
                     when < DateTimeOffset.UtcNow) delete = true;
        }
        // 値が EXPIRED / DELETED なら削除。
        if (value is "EXPIRED" or "DELETED") delete = true;
        // A name made only of spaces trims to empty and fails.
        return name.Length > 0;
    }

    /// <summary>
    /// Names exclude spaces, control and non-ASCII characters, ',', ';' and '='. Values may contain
    /// space and '=' but not control or non-ASCII characters, ',' or ';'. This keeps the "; "
    /// joining in CookieHeader unambiguous.
    /// </summary>
    internal static bool IsSafeCookie(string name, string value)
    {
        if (string.IsNullOrEmpty(name) || value is null || name.Length > 128 || value.Length > MaxCookieValueLength)
            return false;
        foreach (var c in name)
            if (c <= ' ' || c >= 127 || c is ',' or ';' or '=') return false;
        foreach (var c in value)
            if (c < ' ' || c >= 127 || c is ',' or ';') return false;
        return true;
    }

    /// <summary>
    /// For example, {SID=a, HSID=b} gives "SID=a; HSID=b", in the dictionary's enumeration order.
    /// </summary>
    internal static string CookieHeader(IReadOnlyDictionary<string, string> c)
        => string.Join("; ", c.Select(x => x.Key + "=" + x.Value));

    internal static string AuthorizationHeader(long unixSeconds, string origin, IReadOnlyDictionary<string, string> c)
    {
        var time = unixSeconds.ToString(CultureInfo.InvariantCulture);
        var parts = new List<string>(3);
        // SAPISID がなければ __Secure-3PAPISID を使う。
        string? main;
        if (c.TryGetValue("SAPISID", out var s)) main = s;
        else if (c.TryGetValue("__Secure-3PAPISID", out var t)) main = t;
        else main = null;
        if (main is not null) parts.Add("SAPISIDHASH " + time + "_" + Sha1Hex(time + " " + main + " " + origin));
        if (c.TryGetValue("__Secure-1PAPISID", out var s1)) parts.Add("SAPISID1PHASH " + time + "_" + Sha1Hex(time + " " + s1 + " " + origin));
        // When SAPISID is missing, __Secure-3PAPISID feeds both the main hash and this one.
        if (c.TryGetValue("__Secure-3PAPISID", out var s3)) parts.Add("SAPISID3PHASH " + time + "_" + Sha1Hex(time + " " + s3 + " " + origin));
        return string.Join(" ", parts);
    }

    private static string Sha1Hex(string text)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Trims the text, drops control characters and keeps at most 64 UTF-16 units; null gives "".
    /// </summary>
    private static string CleanAccountName(string? name)
    {
        var text = (name ?? "").Trim();
        var builder = new StringBuilder(Math.Min(text.Length, 64));
        foreach (var c in text)
        {
            if (char.IsControl(c)) continue;
            if (builder.Length >= 64) break;
            builder.Append(c);
        }
        return builder.ToString();
    }

    private void EnsureLoaded()
    {
        // Once loaded, this returns without taking the lock.
        if (Volatile.Read(ref loaded)) return;
        lock (gate)
        {
            if (loaded) return;
            // Set before reading, so a failed load is not retried, and the instance stays signed
            // out until SetCookies is called.
            loaded = true;
            byte[]? plain = null;
            try
            {
                var p = path();
                if (!File.Exists(p)) return;
                // A file that cannot be unwrapped for this user throws here, and the catch handles
                // it.
                plain = unprotect(File.ReadAllBytes(p));
                var data = JsonSerializer.Deserialize<Stored>(plain);
                // A version other than 1, or a missing cookies map, leaves the instance empty.
                if (data?.v != 1 || data.cookies is null) return;
                foreach (var (name, value) in data.cookies)
                {
                    if (!IsSafeCookie(name, value) || cookies.Count >= MaxCookies) continue;
                    cookies[name] = value;
                }
                accountName = CleanAccountName(data.account);
                // 読んだ段階でログイン済みなら、世代を1つ進めておく。
                if (HasAuthCookie(cookies)) generation++;
            }
            catch (Exception e)
            {
                // Drops any partly copied cookies, so a read error cannot leave half a login.
                cookies.Clear();
                AppLog.Warn("World", $"[YouTube] ログインのファイルを読めません ({e.GetType().Name})。ログインし直してください");
            }
            finally
            {
                // Wipes the decrypted JSON buffer whether the load succeeded or not.
                if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    private void Persist(bool force)
    {
        byte[]? plain = null;
        try
        {
            lock (gate)
            {
                if (!dirty) return;
                var now = Environment.TickCount64;
                // For example, a non-forced call 30000 ms after the last write returns here and
                // leaves dirty set.
                if (!force && now - lastPersistMs < PersistIntervalMs) return;
                lastPersistMs = now;
                dirty = false;
                // The snapshot is copied under the lock, and the slow protect and file write
                // happen outside it.
                plain = JsonSerializer.SerializeToUtf8Bytes(new Stored { v = 1, account = accountName, cookies = new Dictionary<string, string>(cookies, StringComparer.Ordinal) });
            }
            var p = path();
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            AtomicFile.WriteAllBytes(p, protect(plain));
        }
        catch (Exception e)
        {
            // dirty was already cleared, so after a failed write the state is saved only when a
            // later change marks it dirty again.
            AppLog.Warn("World", $"[YouTube] ログインを保存できません ({e.GetType().Name})");
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] DpapiProtect(byte[] plain)
    {
        // On other platforms this throws; EnsureLoaded and Persist catch the exception and log it.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        return ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    }

    private static byte[] DpapiUnprotect(byte[] stored)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        return ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// The JSON shape on disk uses the property names v, account and cookies exactly as declared.
    /// </summary>
    private sealed class Stored
    {
        public int v { get; set; }
        public string? account { get; set; }
        public Dictionary<string, string>? cookies { get; set; }
    }
}
