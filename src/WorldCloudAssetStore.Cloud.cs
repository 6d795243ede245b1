using System.Security.Cryptography;

namespace PribeZa;

// The cloud half of the world asset cache: a file already cached is used as it is; otherwise it is
// downloaded, checked against its SHA-256 when one is known, and written to the cache. A failed
// download gives null (the caller reports and retries); cancellation passes through.
internal static partial class WorldCloudAssetStore
{
    public static Task<string?> GetAssetFileAsync(CloudApiClient api, string assetId, string? sha256, CancellationToken cancellationToken) =>
        GetFileAsync(ItemDirectory, string.IsNullOrEmpty(sha256) ? assetId : sha256, sha256,
            () => api.DownloadWorldAssetAsync(assetId, cancellationToken), cancellationToken);

    public static Task<string?> GetBackgroundFileAsync(CloudApiClient api, string backgroundId, string? backgroundPath, CancellationToken cancellationToken) =>
        GetFileAsync(BackgroundDirectory, backgroundId, null,
            () => api.DownloadWorldBackgroundAsync(backgroundId, cancellationToken), cancellationToken);

    /// <summary>The world's thumbnail; a cached one is kept until the world's thumbnail hash changes.</summary>
    public static async Task<string?> GetWorldThumbnailFileAsync(CloudApiClient api, string worldId, string? sha256, CancellationToken cancellationToken)
    {
        var existing = ExistingWorldThumbnailPath(worldId);
        if (existing != null && (string.IsNullOrEmpty(sha256) || Sha256Of(await File.ReadAllBytesAsync(existing, cancellationToken)) == sha256.ToLowerInvariant()))
            return existing;
        try
        {
            var png = await api.DownloadWorldThumbnailAsync(worldId, cancellationToken);
            return await SaveWorldThumbnailFileAsync(worldId, png, sha256 ?? "", cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Warn("World", $"thumbnail download failed: world={worldId} {e.Message}");
            return null;
        }
    }

    private static async Task<string?> GetFileAsync(string directory, string key, string? sha256,
        Func<Task<byte[]>> download, CancellationToken cancellationToken)
    {
        var name = string.Concat(key.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        if (name.Length == 0) return null;
        var path = Path.Combine(directory, name);
        if (File.Exists(path)) return path;
        try
        {
            var bytes = await download();
            if (!string.IsNullOrEmpty(sha256) && Sha256Of(bytes) != sha256.ToLowerInvariant())
            {
                AppLog.Warn("World", $"asset hash mismatch: {key}");
                return null;
            }
            Directory.CreateDirectory(directory);
            var partial = path + ".part";
            await File.WriteAllBytesAsync(partial, bytes, cancellationToken);
            File.Move(partial, path, true);
            return path;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Warn("World", $"asset download failed: {key} {e.Message}");
            return null;
        }
    }

    private static string Sha256Of(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
