/*
 * Keeps the stream key on disk, encrypted with DPAPI for the current Windows user. Save puts an
 * 8-byte header (four magic bytes, a version byte and three zero bytes) before the UTF-8 key,
 * encrypts the result through an IRtmpKeyProtector and writes the file. Load decrypts the file,
 * checks the header and length, and returns only the key bytes. The Default wrappers fix the path
 * and protector and turn results into log entries, a bool, or a RtmpKeyState of Missing,
 * Unreadable or Loaded. Working byte buffers are zeroed in finally blocks, and a LoadDefault
 * caller must zero the array it receives.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeZa;

/// <summary>ストリームキーの暗号化と復号。</summary>
internal interface IRtmpKeyProtector
{
    /// <summary>
    /// Unprotect must accept what Protect of the same implementation produced; Load treats a
    /// CryptographicException from it as an unreadable file.
    /// </summary>
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] protectedBytes);
}

/// <summary>Windows の DPAPI。キーを平文で置かず、他ユーザーに読ませない。</summary>
internal sealed class DpapiRtmpKeyProtector : IRtmpKeyProtector
{
    public static readonly DpapiRtmpKeyProtector Instance = new();

    // エントロピの文字列はファイルの形式の一部で、変えると控えた鍵を一つも戻せなくなる。
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SyncueSong/Rtmp/StreamKey");

    public byte[] Protect(byte[] plain)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        // CurrentUser scope ties the file to this Windows account, so Unprotect under another
        // user, or with different entropy, fails.
        return ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
    }
}

/// <summary>
/// RTMP のストリームキーをファイルへ控える部品。
/// </summary>
internal static class RtmpKeyFile
{
    public const string FileName = "rtmp-key.dat";
    private static readonly byte[] Magic = "SSRK"u8.ToArray();
    private const int HeaderBytes = 8; // 魔字 4 + 形式番号 + 予備 3
    /// <summary>
    /// Stored at byte 4; Load rejects any other value.
    /// </summary>
    private const byte Version = 1;

    /// <summary>実運用の場所。本体の設定と同じ場所に置く。</summary>
    public static string DefaultPath => Path.Combine(AppSetting.CurrentSettingDir, FileName);

    /// <summary>
    /// 控えた鍵を返す。無い時は (null, Missing)。読めない時は (null, Unreadable)。
    /// 使い終えた配列は呼び出し側がゼロにする。
    /// </summary>
    public static byte[]? LoadDefault(out RtmpKeyState state)
    {
        try
        {
            // Load reports missing, malformed and undecryptable files through state; only
            // file-system exceptions reach the catch below.
            var key = Load(DefaultPath, DpapiRtmpKeyProtector.Instance, out state, out var detail);
            // 詳細はログの側にだけ出す。
            if (state == RtmpKeyState.Unreadable) AppLog.Warn("Audio", $"[RTMP] ストリームキーを読めません ({detail})。入れ直してもらいます");
            return key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system errors are reported as Unreadable as well, so callers handle them like a
            // damaged file.
            AppLog.Warn("Audio", "[RTMP] rtmp-key.dat を読めません (一時的な失敗)", ex);
            state = RtmpKeyState.Unreadable;
            return null;
        }
    }

    /// <summary>鍵を保存する。空なら消す。書けなければ false。</summary>
    public static bool SaveDefault(string key)
    {
        // A null key becomes empty, and Save deletes the file for an empty key.
        var utf8 = System.Text.Encoding.UTF8.GetBytes(key ?? "");
        try
        {
            Save(DefaultPath, utf8, DpapiRtmpKeyProtector.Instance);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, whether an over-long key, a file error or a DPAPI failure, is logged
            // and returned as false.
            AppLog.Warn("Audio", "[RTMP] ストリームキーを保存できません", ex);
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>端末に控えた鍵の伏せた表示。中身は返さない。</summary>
    public static string DefaultKeyHint(out RtmpKeyState state)
    {
        var key = LoadDefault(out state);
        if (key == null) return state == RtmpKeyState.Unreadable ? "読めません。入れ直してください" : "未設定";
        try { return RtmpDestinationPolicy.KeyHint(Encoding.UTF8.GetString(key)); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>控えた鍵を文字列で返す。無い・読めない時は null。</summary>
    public static string? LoadDefaultString()
    {
        var key = LoadDefault(out _);
        if (key == null) return null;
        try { return Encoding.UTF8.GetString(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>ファイルから鍵を戻す。経路と保護の部品は引数で渡す。</summary>
    public static byte[]? Load(string path, IRtmpKeyProtector protector, out RtmpKeyState state, out string? detail)
    {
        detail = null;
        if (!File.Exists(path)) { state = RtmpKeyState.Missing; return null; }
        var file = File.ReadAllBytes(path);
        byte[]? plain = null;
        try
        {
            // plain is assigned before the header checks, so the finally block zeros it on every
            // path after decryption.
            plain = protector.Unprotect(file);
            // 魔字・形式番号・予備領域・長さの上限が外れたら「ファイルがない」と区別して読めないと出す。
            if (plain.Length <= HeaderBytes || !plain.AsSpan(0, Magic.Length).SequenceEqual(Magic)
                || plain[4] != Version || plain[5] != 0 || plain[6] != 0 || plain[7] != 0
                || plain.Length - HeaderBytes > RtmpDestinationPolicy.MaxStreamKeyBytes)
            {
                state = RtmpKeyState.Unreadable;
                detail = "rtmp-key.dat の中身の形が違う";
                return null;
            }
            state = RtmpKeyState.Loaded;
            // Returns a fresh copy of the bytes after the header; plain itself is zeroed in
            // finally, so only the copy survives.
            return plain.AsSpan(HeaderBytes).ToArray();
        }
        catch (CryptographicException ex)
        {
            state = RtmpKeyState.Unreadable;
            detail = "rtmp-key.dat を戻せない: " + ex.GetType().Name;
            return null;
        }
        finally
        {
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>ファイルへ保存する。空なら消す。
    /// サイズ超過はファイル I/O の失敗 (IOException) とは別の型で投げ、呼び出し側が区別できるようにする。</summary>
    public static void Save(string path, ReadOnlySpan<byte> key, IRtmpKeyProtector protector)
    {
        if (key.IsEmpty) { Delete(path); return; }
        if (key.Length > RtmpDestinationPolicy.MaxStreamKeyBytes)
            throw new ArgumentException("ストリームキーが長すぎます", nameof(key));
        // Bytes 5 to 7 stay zero from allocation, which Load requires; the size is the header plus
        // the key, at most 263 bytes.
        var plain = new byte[HeaderBytes + key.Length];
        try
        {
            Magic.CopyTo(plain.AsSpan());
            plain[4] = Version;
            key.CopyTo(plain.AsSpan(HeaderBytes));
            var protectedBytes = protector.Protect(plain);
            AtomicFile.WriteAllBytes(path, protectedBytes, keepBackup: false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>ファイルを消す。無ければ何もしない。</summary>
    public static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
