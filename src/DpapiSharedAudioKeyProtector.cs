/*
 * Wraps key bytes with Windows DPAPI in the current-user scope, adding a fixed entropy value, so a
 * blob only unwraps for the same user account with the same entropy. Instance is the single shared
 * object, and it holds no state.
 */
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>鍵を DPAPI (CurrentUser) で保護する。</summary>
internal sealed class DpapiSharedAudioKeyProtector : ISharedAudioKeyProtector
{
    // 他のアプリと鍵を共有しない。
    static readonly byte[] Entropy = "SyncueSong/SharedAudio/key"u8.ToArray();
    public static readonly DpapiSharedAudioKeyProtector Instance = new();

    public byte[] Protect(byte[] plain)
    {
        // Both methods check the platform first and throw PlatformNotSupportedException off
        // Windows before ProtectedData is reached.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        return ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI は Windows だけ");
        return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
    }
}
