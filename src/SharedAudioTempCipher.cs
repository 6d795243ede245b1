using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// Keeps the decoded temp PCM of a store song encrypted on disk: a random key for this temp file
/// only, and <see cref="SharedAudioCtr"/> keyed by byte offset, so any range reads back alone.
/// </summary>
internal sealed class SharedAudioTempCipher : IPcmTempCipher
{
    private readonly byte[] key = RandomNumberGenerator.GetBytes(SharedAudioKeys.SongKeyBytes);
    private bool disposed;

    public IPcmTempXor Open()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return new Xor(new SharedAudioCtr(key));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        CryptographicOperations.ZeroMemory(key);
    }

    private sealed class Xor(SharedAudioCtr ctr) : IPcmTempXor
    {
        void IPcmTempXor.Xor(long pos, Span<byte> data) => ctr.Xor(pos, data);
        public void Dispose() => ctr.Dispose();
    }
}
