/*
 * Keeps the 32-byte store key in key.dat as a blob wrapped by the given protector. LoadOrCreate
 * tries TryLoad when the file exists. If the file is missing or unusable, it makes a fresh random
 * key, writes it with Save, and reports Loaded, Created or Recreated through state. Every plain
 * buffer that holds the key is zeroed on the way out.
 */
using System.IO;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// <c>key.dat</c> の読み書きと保護。
/// </summary>
internal static class SharedAudioKeyFile
{
    public const string FileName = "key.dat";

    // DPAPI で包んだ中身: "SSAK", 版(=1), 予約(0 3つ), 鍵 32 バイト。
    const int PlainBytes = 4 + 1 + 3 + 32;
    const byte Version = 1;
    static ReadOnlySpan<byte> Magic => "SSAK"u8;

    public static byte[] LoadOrCreate(
        string path, ISharedAudioKeyProtector protector, out SharedAudioKeyState state, out string? detail)
    {
        detail = null;
        if (File.Exists(path))
        {
            byte[]? key = TryLoad(path, protector, out detail);
            if (key is not null)
            {
                state = SharedAudioKeyState.Loaded;
                return key;
            }
            // An unusable file is overwritten by the new key, so anything protected under the old
            // key no longer matches. detail keeps only the kind of failure.
            state = SharedAudioKeyState.Recreated;
        }
        else state = SharedAudioKeyState.Created;

        byte[] fresh = RandomNumberGenerator.GetBytes(32);
        Save(path, fresh, protector);
        return fresh;
    }

    /// <summary>使えなければ <c>null</c>。<paramref name="detail"/> に理由の種類だけ残す。理由の本文は持たない。</summary>
    static byte[]? TryLoad(string path, ISharedAudioKeyProtector protector, out string? detail)
    {
        // This read sits outside the try, so I/O errors reach the caller of LoadOrCreate instead
        // of becoming Recreated.
        byte[] protectedBytes = File.ReadAllBytes(path);
        byte[]? plain = null;
        try
        {
            plain = protector.Unprotect(protectedBytes);
            // The length, magic, version and all three reserved bytes must match exactly, or the
            // file counts as unusable.
            if (plain.Length != PlainBytes
                || !plain.AsSpan(0, 4).SequenceEqual(Magic)
                || plain[4] != Version
                || plain[5] != 0 || plain[6] != 0 || plain[7] != 0)
            {
                detail = "key.dat の中身の形が違う";
                return null;
            }
            detail = null;
            // The key is copied out before the finally block zeroes plain. That block runs on
            // success, on a shape mismatch and on a CryptographicException.
            return plain.AsSpan(8, 32).ToArray();
        }
        catch (CryptographicException e)
        {
            // 別の PC / ユーザーでは読めない (DPAPI CurrentUser)。止めずに作り直す。
            detail = "key.dat を戻せない: " + e.GetType().Name;
            return null;
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    static void Save(string path, byte[] key, ISharedAudioKeyProtector protector)
    {
        byte[] plain = new byte[PlainBytes];
        try
        {
            Magic.CopyTo(plain);
            plain[4] = Version;
            // Bytes 5..7 stay zero from the new array, which is what TryLoad requires.
            key.CopyTo(plain, 8);
            byte[] protectedBytes = protector.Protect(plain);
            AtomicFile.WriteAllBytes(path, protectedBytes, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
