using System.Collections.Concurrent;

namespace PribeZa;

/// <summary>
/// The local disk cache of world assets downloaded from the cloud: item images, sounds,
/// backgrounds and world thumbnails under the settings folder. Files in use by the open world are
/// pinned so pruning leaves them alone. (The downloads themselves are in the cloud half of this
/// class.)
/// </summary>
internal static partial class WorldCloudAssetStore
{
    private static readonly ConcurrentDictionary<string, byte> pinned = new(StringComparer.OrdinalIgnoreCase);
    private static int openWorldLeases;

    public static string RootDirectory => Path.Combine(AppSetting.CurrentSettingDir, "WorldCache");
    public static string ItemDirectory => Path.Combine(RootDirectory, "Items");
    public static string SoundDirectory => Path.Combine(RootDirectory, "Sounds");
    public static string BackgroundDirectory => Path.Combine(RootDirectory, "Backgrounds");
    public static string ThumbnailDirectory => Path.Combine(RootDirectory, "Thumbnails");

    /// <summary>Creates the folders.</summary>
    public static void InitializeAtStartup()
    {
        foreach (var directory in new[] { RootDirectory, ItemDirectory, SoundDirectory, BackgroundDirectory, ThumbnailDirectory })
        {
            try { Directory.CreateDirectory(directory); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void PinForOpenWorld(string path)
    {
        if (!string.IsNullOrEmpty(path)) pinned[Path.GetFullPath(path)] = 0;
    }

    public static bool IsPinnedForOpenWorld(string path) =>
        !string.IsNullOrEmpty(path) && pinned.ContainsKey(Path.GetFullPath(path));

    /// <summary>Held while a world is open; the pins are dropped when the last lease ends.</summary>
    public static IDisposable BeginOpenWorldCacheLease()
    {
        Interlocked.Increment(ref openWorldLeases);
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0 && Interlocked.Decrement(ref openWorldLeases) == 0)
                pinned.Clear();
        }
    }

    private static string ThumbnailPath(string worldId) =>
        Path.Combine(ThumbnailDirectory, string.Concat(worldId.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) + ".png");

    public static string? ExistingWorldThumbnailPath(string worldId)
    {
        var path = ThumbnailPath(worldId);
        return File.Exists(path) ? path : null;
    }

    public static void DeleteWorldThumbnail(string worldId)
    {
        try { File.Delete(ThumbnailPath(worldId)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static async Task<string> SaveWorldThumbnailFileAsync(string worldId, byte[] png, string sha256, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ThumbnailDirectory);
        var path = ThumbnailPath(worldId);
        await File.WriteAllBytesAsync(path, png, cancellationToken);
        return path;
    }

    /// <summary>Keeps the newest files of the pattern within the count and size limits (pinned files stay).</summary>
    public static void TrimDirectory(string directory, string pattern, int maxFiles, long maxBytes)
    {
        if (!Directory.Exists(directory)) return;
        var files = new DirectoryInfo(directory).EnumerateFiles(pattern)
            .OrderByDescending(x => x.LastWriteTimeUtc).ToList();
        long total = 0;
        for (int i = 0; i < files.Count; i++)
        {
            total += files[i].Length;
            if ((i < maxFiles && total <= maxBytes) || IsPinnedForOpenWorld(files[i].FullName)) continue;
            try { files[i].Delete(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static (int Count, long Bytes) MeasureDownloaded()
    {
        if (!Directory.Exists(RootDirectory)) return (0, 0);
        var files = new DirectoryInfo(RootDirectory).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        return (files.Count, files.Sum(x => x.Length));
    }

    /// <summary>Deletes the downloaded files not in use; returns what was removed.</summary>
    public static (int Files, long Bytes) ClearDownloaded()
    {
        int count = 0;
        long bytes = 0;
        if (!Directory.Exists(RootDirectory)) return (0, 0);
        foreach (var file in new DirectoryInfo(RootDirectory).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            if (IsPinnedForOpenWorld(file.FullName)) continue;
            try
            {
                long length = file.Length;
                file.Delete();
                count++;
                bytes += length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (count, bytes);
    }
}
