/*
 * Fetches the asset manifest from the configured API base, filters its entries and keeps the
 * result in the static Current, falling back to a copy on disk when the network fails. EnsureAsync
 * returns Current while it is under six hours old; otherwise it goes through LoadAsync, which
 * shares one running LoadCoreAsync among concurrent callers. Each successful fetch writes the raw
 * JSON to the cache file before publishing it, so LoadCachedOnly and later offline starts read the
 * same text through the same Parse filter. An instance then resolves asset files relative to the
 * manifest's own URL and looks entries up by id or sound name.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

// BACKGROUND: ワールドアイテム用の画像・音の配布マニフェスト
//
// WHY: サーバーの manifest.json に「どこに何があるか」と「本物か」の記録を置き、
//      アプリはそれを見て個々のファイルを取りに行く。
//
// CALLS: EnsureAsync / LoadAsync（取得してメモリに保持）/ LoadCachedOnly（キャッシュだけ読む）
// FORMAT: {version, generated, assets:[{id,kind,file,revision,sha256,sizeBytes,sound,license,credit,note}]}
internal sealed class WorldAssetCatalog
{
    public const string ManifestPath = "world/assets/manifest.json";

    // 起動中も一定時間ごとに取り直す
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Set only after a successful network fetch; a cache fallback leaves it alone, so the next
    /// EnsureAsync goes to the network again.
    /// </summary>
    private static DateTime lastFetchedUtc = DateTime.MinValue;

    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("generated")] public string Generated { get; set; } = "";
    [JsonPropertyName("assets")] public List<Entry> Assets { get; set; } = new();

    // 個々のファイルの URL はこの場所から相対で組み立てる
    [JsonIgnore]
    public string ManifestUrl { get; private set; } = "";

    private const string CacheFileName = "catalog.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly object Sync = new();
    /// <summary>
    /// Holds the last started load. A completed task is replaced on the next call, and a running
    /// one is handed to every caller.
    /// </summary>
    private static Task<WorldAssetCatalog?>? inFlight;

    public static WorldAssetCatalog? Current { get; private set; }

    // 手元に新しい一覧があるときはネットワークへ行かずに返す。
    public static Task<WorldAssetCatalog?> EnsureAsync(CancellationToken ct = default)
    {
        if (Current != null && DateTime.UtcNow - lastFetchedUtc < RefreshInterval)
            return Task.FromResult<WorldAssetCatalog?>(Current);
        return LoadAsync(ct);
    }

    public static Task<WorldAssetCatalog?> LoadAsync(CancellationToken ct = default)
    {
        Task<WorldAssetCatalog?> task;
        lock (Sync)
        {
            task = inFlight;
            // A new load starts when none exists or the previous one has finished, whether it
            // succeeded or not. A caller that joins a running load shares the first caller's
            // token, so its own ct does not cancel the shared task.
            if (task is not { IsCompleted: false })
                task = inFlight = LoadCoreAsync(ct);
        }
        return task;
    }

    private static async Task<WorldAssetCatalog?> LoadCoreAsync(CancellationToken ct)
    {
        // The URL is rebuilt from settings on every load; TrimEnd stops a base that ends in '/'
        // from producing a double slash.
        string baseUrl = AppSetting.Instance.cloudSetting.apiBaseUrl;
        string url = baseUrl.TrimEnd('/') + "/" + ManifestPath;

        try
        {
            string json = await WorldAssetDownloader.Shared.GetStringAsync(url, ct).ConfigureAwait(false);
            // Parse returns null only when the JSON deserializes to null; malformed JSON throws
            // and lands in the catch below.
            var parsed = Parse(json, url);
            if (parsed != null)
            {
                // The cache is written before Current is published, so disk and memory hold the
                // same text.
                SaveCache(json);
                Current = parsed;
                lastFetchedUtc = DateTime.UtcNow;
                return parsed;
            }
        }
        catch (Exception ex) // オフライン / 404 など（上げずにキャッシュへ戻る）
        {
            AppLog.Warn("world-asset", $"一覧を取得できません: {url}", ex);
        }

        // Reached after any exception, cancellation included, or after a null parse. A catalog
        // already in memory wins over the disk copy, because the cache only fills an empty
        // Current. The result is null when neither exists.
        var cached = LoadCache(url);
        if (cached != null && Current == null)
            Current = cached;
        return Current;
    }

    // ネットワークへ行かず、手元の一覧かキャッシュだけを読む。
    public static WorldAssetCatalog? LoadCachedOnly()
    {
        if (Current != null) return Current;
        // Built the same way as in LoadCoreAsync, so a catalog read from the cache can still
        // resolve file URLs.
        string url = AppSetting.Instance.cloudSetting.apiBaseUrl.TrimEnd('/') + "/" + ManifestPath;
        Current = LoadCache(url);
        return Current;
    }

    // 読めないときはnullを返す（呼び出し側で前回の内容を残す判断に使う）
    // DEFENSE: manifest はサーバーからの値なので、形の正しいID・安全な相対パス・
    //          妥当な容量とハッシュを持つエントリだけを残す。
    private static WorldAssetCatalog? Parse(string json, string url)
    {
        var catalog = JsonSerializer.Deserialize<WorldAssetCatalog>(json, JsonOptions);
        if (catalog == null) return null;

        catalog.Assets ??= new();
        // Bad entries are dropped one by one instead of rejecting the whole manifest. Kind is
        // checked before MaxBytes, so MaxBytes only ever sees images and sounds. Example: a sound
        // with sizeBytes 3,000,000 exceeds 2,097,152 and is removed, while an image of the same
        // size stays.
        catalog.Assets.RemoveAll(asset =>
            asset == null
            || !WorldAssetIds.IsValidId(asset.Id)
            || (!asset.IsImage && !asset.IsSound)
            || !IsSafeRelativePath(asset.File)
            || !IsSha256(asset.Sha256)
            || asset.SizeBytes <= 0
            || asset.SizeBytes > MaxBytes(asset));
        // Set after filtering; ResolveUrl returns empty until this is non-empty.
        catalog.ManifestUrl = url;
        return catalog;
    }

    /// <summary>
    /// 8 MiB is 8,388,608 bytes for images, and 2 MiB is 2,097,152 bytes for sounds.
    /// </summary>
    private static long MaxBytes(Entry entry)
    {
        // 画像は 8MB、音は 2MB まで
        return entry.IsImage ? 8 * 1024 * 1024 : 2 * 1024 * 1024;
    }

    /// <summary>
    /// Rejects empty values, any "..", including a name like "a..b", backslashes, rooted paths,
    /// absolute URLs and anything over 200 characters. "img/a.png" passes.
    /// </summary>
    private static bool IsSafeRelativePath(string? file)
    {
        if (string.IsNullOrEmpty(file)) return false;
        if (file.Contains("..", StringComparison.Ordinal)) return false;
        if (file.Contains('\\')) return false;
        if (file.StartsWith('/')) return false;
        if (file.Contains("://", StringComparison.Ordinal)) return false; // 絶対URL不可
        if (file.Length > 200) return false;
        return true;
    }

    /// <summary>
    /// Needs exactly 64 hex characters in either case; the downloader compares the digest ignoring
    /// case.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    private static string CachePath => Path.Combine(WorldCloudAssetStore.RootDirectory, CacheFileName);

    private static void SaveCache(string json)
    {
        try
        {
            Directory.CreateDirectory(WorldCloudAssetStore.RootDirectory);
            File.WriteAllText(CachePath, json);
        }
        catch (Exception) // キャッシュの保存失敗でロード自体は失敗扱いにしない
        {
        }
    }

    private static WorldAssetCatalog? LoadCache(string url)
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            // The cached text goes through the same filter as a fresh download, and any read or
            // parse error yields null.
            return Parse(File.ReadAllText(CachePath), url);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // 配布URLは“いま読んでいる一覧”の場所から逆算する。一覧を読んでいない間は組み立てない。
    public string ResolveUrl(string relativePath)
    {
        if (!IsSafeRelativePath(relativePath) || ManifestUrl.Length == 0) return "";
        // Relative resolution replaces the manifest's last path segment, so "img/a.png" lands in
        // the same directory as manifest.json.
        if (!Uri.TryCreate(new Uri(ManifestUrl), relativePath, out var uri)) return "";
        return uri.ToString();
    }

    public Entry? Find(string id)
    {
        // Uses an ordinal, case-sensitive match; when ids repeat, the first entry in the list
        // wins.
        return Assets.FirstOrDefault(asset => string.Equals(asset.Id, id, StringComparison.Ordinal));
    }

    // 音の名前から逆引きする。manifestの並び順に依存しない
    public Entry? FindSoundByName(string soundName) =>
        Assets.FirstOrDefault(asset => asset.IsSound && string.Equals(asset.Sound, soundName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Holds one manifest record. JSON names map through JsonPropertyName, and Parse decides
    /// whether the entry stays.
    /// </summary>
    internal sealed class Entry
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";

        // 無いマニフェストでは1のまま
        [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }

        // 音の名前（FindSoundByName で引く）
        [JsonPropertyName("sound")] public string Sound { get; set; } = "";
        [JsonPropertyName("license")] public string License { get; set; } = "";
        [JsonPropertyName("credit")] public string Credit { get; set; } = "";
        [JsonPropertyName("note")] public string Note { get; set; } = "";

        /// <summary>
        /// Kind compares ignoring case, so "Image" counts too; Parse drops entries of any other
        /// kind.
        /// </summary>
        [JsonIgnore] public bool IsImage => string.Equals(Kind, "image", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool IsSound => string.Equals(Kind, "sound", StringComparison.OrdinalIgnoreCase);

        // ファイル名にハッシュを入れておくと、別の中身に置き換わったときに別の名前として保存される。
        [JsonIgnore] public string CacheFileName => $"{Id}_{Sha256}{Path.GetExtension(File)}";
    }
}
