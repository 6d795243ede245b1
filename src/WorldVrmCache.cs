/*
 * Stores VRM bytes encrypted with AES-GCM under a per-user key, one file per SHA-256 of the plain
 * bytes. Key loads or creates the 32-byte key, wrapped with DPAPI for the current user. Write and
 * Read encrypt and decrypt; Read also checks the hash and touches the file's time. Sweep deletes
 * files by that time and by total size.
 */
using System.IO;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// 暗号化した VRM の中身のキャッシュ（設定フォルダの <c>VrmCache</c>）。
/// 鍵は一つを DPAPI で包んで保存する。
/// </summary>
internal static class WorldVrmCache
{
    /// <summary>
    /// Each file holds Magic, a 12-byte nonce and a 16-byte tag, then ciphertext the same length as
    /// the plain bytes.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16;
    /// <summary>キャッシュ全体の上限。</summary>
    private const long MaxTotalBytes = 1L << 30;
    private static readonly byte[] Magic = "SSVRM1"u8.ToArray();
    private static byte[]? key;
    private static readonly object gate = new();
    private static readonly TimeSpan MaxIdle = TimeSpan.FromDays(30);

    public static string Dir => Path.Combine(AppSetting.CurrentSettingDir, "VrmCache");
    private static string PathOf(string sha256) => Path.Combine(Dir, sha256.ToLowerInvariant() + ".enc");

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; PathOf lowercases them, so both cases name the
    /// same file.
    /// </summary>
    private static bool IsHash(string sha256)
        => sha256.Length == 64 && sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    private static byte[] Key()
    {
        lock (gate)
        {
            // The key is loaded once and then reused; gate keeps two threads from creating two
            // different keys.
            if (key != null) return key;
            Directory.CreateDirectory(Dir);
            string keyFile = Path.Combine(Dir, "VrmCache.key");
            if (File.Exists(keyFile))
            {
                try { key = ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser); }
                catch (CryptographicException) { }
                // When the stored key can't be unwrapped or isn't 32 bytes, the existing .enc
                // files can't be decrypted with a new key, so they are deleted before one is made.
                if (key is { Length: 32 }) return key;
                foreach (string f in Directory.EnumerateFiles(Dir, "*.enc")) TryDelete(f);
            }
            key = RandomNumberGenerator.GetBytes(32);
            AtomicFile.WriteAllBytes(keyFile, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser), true);
            return key;
        }
    }

    public static bool Contains(string sha256) => IsHash(sha256) && File.Exists(PathOf(sha256));

    /// <summary>平文を暗号化して保存する。</summary>
    public static void Write(string sha256, byte[] bytes)
    {
        if (!IsHash(sha256)) throw new ArgumentException("not a SHA-256", nameof(sha256));
        int header = Magic.Length + NonceSize + TagSize;
        var output = new byte[header + bytes.Length];
        Magic.CopyTo(output, 0);
        var nonce = output.AsSpan(Magic.Length, NonceSize);
        // A fresh random nonce is drawn for each write.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        // Magic is passed as associated data, so a changed header fails the tag check on decrypt.
        aes.Encrypt(nonce, bytes, output.AsSpan(header),
            output.AsSpan(Magic.Length + NonceSize, TagSize), Magic);
        Directory.CreateDirectory(Dir);
        AtomicFile.WriteAllBytes(PathOf(sha256), output, true);
    }

    /// <summary>復号する。無い、壊れている、別の中身だった場合は null。</summary>
    public static byte[]? Read(string sha256)
    {
        if (!IsHash(sha256)) return null;
        string path = PathOf(sha256);
        if (!File.Exists(path)) return null;
        try
        {
            var data = File.ReadAllBytes(path);
            int header = Magic.Length + NonceSize + TagSize;
            if (data.Length < header || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                throw new CryptographicException("bad header");
            var plain = new byte[data.Length - header];
            using (var aes = new AesGcm(Key(), TagSize))
                aes.Decrypt(data.AsSpan(Magic.Length, NonceSize), data.AsSpan(header),
                    data.AsSpan(Magic.Length + NonceSize, TagSize), plain, Magic);
            // 中身がファイル名のハッシュと一致するか確かめる。
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(plain)), sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("hash mismatch");
            // Touching the write time marks the entry as recently used, which Sweep reads as its
            // age.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return plain;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // The log shows only the first 8 hex digits; the unreadable file is then deleted, so a
            // later Write can replace it.
            AppLog.Info("VRM", $"cache entry dropped ({sha256[..8]}): {ex.Message}");
            TryDelete(path);
            return null;
        }
    }

    /// <summary>30日参照のないものと、全体が上限を超えた分（古い順）を消す。</summary>
    public static void Sweep()
    {
        if (!Directory.Exists(Dir)) return;
        // Newest first, so the running total keeps the most recently used files.
        var files = new DirectoryInfo(Dir).GetFiles("*.enc").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        long total = 0;
        foreach (var f in files)
        {
            total += f.Length;
            // A file is deleted when idle for over 30 days, or when the running total including
            // its own size passes 1 GiB; newest files of 600 MiB and 500 MiB reach 1100 MiB at the
            // second, which is deleted.
            if (DateTime.UtcNow - f.LastWriteTimeUtc > MaxIdle || total > MaxTotalBytes) TryDelete(f.FullName);
        }
    }

    private static void TryDelete(string path)
    {
        // Delete failures from IO or access errors are ignored.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
