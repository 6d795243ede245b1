using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace PribeZa;

/// <summary>
/// What a song file holds: its length, the bytes that carry the sound, and the kind of file.
/// </summary>
public readonly record struct SongSoundLayout(long FileLength, long SoundBytes, SongSoundKind Kind);

/// <summary>The outcome of <see cref="SongIdentity.Compute"/>.</summary>
public sealed class SongIdentityResult
{
    public SongIdentityStatus Status { get; init; }
    public string? Error { get; init; }
    public byte[] AudioId { get; init; } = [];
    public byte[] SoundId { get; init; } = [];
    public SongSoundLayout Layout { get; init; }
    public bool Ok => Status == SongIdentityStatus.Ok;
}

/// <summary>
/// A song's identity: AudioId is the SHA-256 of the whole file, SoundId the SHA-256 of the sound
/// bytes only (the file less a leading ID3v2 tag or, for WAV, the data chunk), so the same
/// recording with other tags is known again by its SoundId.
/// </summary>
public static class SongIdentity
{
    public static SongIdentityResult Compute(string path, CancellationToken ct = default)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            return Compute(fs, NormalizeExtension(path), ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new SongIdentityResult { Status = SongIdentityStatus.Unreadable, Error = e.GetType().Name };
        }
    }

    /// <summary>The identity of the song bytes a seekable stream holds (ext as ".mp3").</summary>
    public static SongIdentityResult Compute(Stream fs, string ext, CancellationToken ct = default)
    {
        try
        {
            long length = fs.Length;
            if (length <= 0) return new SongIdentityResult { Status = SongIdentityStatus.Malformed, Error = "空のファイル" };
            fs.Position = 0;
            var (offset, soundBytes, kind) = SoundRange(fs, ext);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var sound = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            fs.Position = 0;
            byte[] buf = new byte[1 << 16];
            long pos = 0;
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                if (ct.IsCancellationRequested) return new SongIdentityResult { Status = SongIdentityStatus.Cancelled };
                whole.AppendData(buf, 0, n);
                long from = Math.Max(pos, offset), to = Math.Min(pos + n, offset + soundBytes);
                if (to > from) sound.AppendData(buf, (int)(from - pos), (int)(to - from));
                pos += n;
            }
            if (pos != length) return new SongIdentityResult { Status = SongIdentityStatus.Changed, Error = "読む間に長さが変わった" };
            return new SongIdentityResult
            {
                AudioId = whole.GetHashAndReset(),
                SoundId = sound.GetHashAndReset(),
                Layout = new SongSoundLayout(length, soundBytes, kind),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new SongIdentityResult { Status = SongIdentityStatus.Unreadable, Error = e.GetType().Name };
        }
    }

    // Where the sound bytes lie: after an ID3v2 tag for MP3, the data chunk for WAV, else all.
    static (long Offset, long Bytes, SongSoundKind Kind) SoundRange(Stream fs, string ext)
    {
        long length = fs.Length;
        Span<byte> head = stackalloc byte[12];
        int got = fs.ReadAtLeast(head, head.Length, false);
        if (ext == ".mp3" && got >= 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
        {
            long tag = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));
            if (tag < length) return (tag, length - tag, SongSoundKind.Mp3);
        }
        if (ext == ".wav" && got == 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WAVE"u8))
        {
            Span<byte> chunk = stackalloc byte[8];
            long at = 12;
            while (at + 8 <= length)
            {
                fs.Position = at;
                if (fs.ReadAtLeast(chunk, 8, false) < 8) break;
                long size = BitConverter.ToUInt32(chunk[4..]);
                if (chunk[..4].SequenceEqual("data"u8))
                    return (at + 8, Math.Min(size, length - at - 8), SongSoundKind.Wav);
                at += 8 + size + (size & 1);
            }
        }
        return (0, length, SongSoundKind.WholeFile);
    }

    public static string ToHex(byte[]? id) => id is null ? "" : Convert.ToHexStringLower(id);

    public static bool TryParseHex(string? hex, out byte[] id)
    {
        id = [];
        if (string.IsNullOrEmpty(hex) || hex.Length != 64) return false;
        try { id = Convert.FromHexString(hex); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>Two ids are equal when both are present and hold the same bytes.</summary>
    public static bool IdEquals(byte[]? a, byte[]? b) =>
        a is { Length: > 0 } && b is not null && a.AsSpan().SequenceEqual(b);

    public static string ShortHex(byte[]? id, int chars = 8)
    {
        string hex = ToHex(id);
        return hex.Length <= chars ? hex : hex[..chars];
    }

    public static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path ?? "";
        try { return Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null
        && string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The path's extension in lower case with its dot (".mp3"), or "".</summary>
    public static string NormalizeExtension(string? path) =>
        string.IsNullOrEmpty(path) ? "" : Path.GetExtension(path).ToLowerInvariant();
}

/// <summary>A song file known by its identity, as the identity cache hands it out.</summary>
public sealed class SongIdentityRecord
{
    public SongIdentityRecord(string path, long fileLength, long lastWriteTicks, byte[] audioId, byte[] soundId,
        long soundBytes, SongSoundKind kind)
    {
        Path = path;
        FileLength = fileLength;
        LastWriteTicks = lastWriteTicks;
        AudioId = audioId;
        SoundId = soundId;
        SoundBytes = soundBytes;
        Kind = kind;
    }

    public string Path { get; }
    public long FileLength { get; }
    public long LastWriteTicks { get; }
    public byte[] AudioId { get; }
    public byte[] SoundId { get; }
    public long SoundBytes { get; }
    public SongSoundKind Kind { get; }
    public string Ext => SongIdentity.NormalizeExtension(Path);
}

/// <summary>One row of the identity cache file (XML).</summary>
public sealed class SongIdentityEntry
{
    public string path;
    public long fileLength;
    public long lastWriteTicks;
    public string audioId;
    public string soundId;
    public long soundBytes;
    public byte kind;
    public long lastUsedTicks;
}

/// <summary>The identity cache file (XML).</summary>
public sealed class SongIdentityCacheFile
{
    public List<SongIdentityEntry> entries = new();
}
