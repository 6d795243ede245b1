/*
 * Loads the downloadable font catalog from the manifest under the configured API base URL and
 * keeps it in Current. LoadAsync fetches and parses the JSON. On success the raw text is written
 * to a local cache, and on any failure the cached copy is parsed instead. Parse drops unusable
 * entries, and ResolveUrl turns relative paths into absolute URLs against the manifest URL.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// ダウンロードできる書体の目次。中身は <c>AppSetting.cloudSetting.apiBaseUrl</c> 配下の
/// <c>fonts/manifest.json</c>（<see cref="ManifestPath"/>）。取れた目次は手元に保存し、
/// 取れないときや壊れているときは前回保存した目次を使う。
/// </summary>
sealed class FontCatalog
{
    public const string ManifestPath = "fonts/manifest.json";

    const string CacheFileName = "catalog.json";

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>最後に読み込めた目次。</summary>
    public static FontCatalog? Current { get; private set; }

    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("generated")] public string Generated { get; set; } = "";
    [JsonPropertyName("fonts")] public List<Entry> Fonts { get; set; } = new();

    /// <summary>目次を取得した URL。相対パスの基準になる。</summary>
    [JsonIgnore] public string ManifestUrl { get; private set; } = "";

    public static async Task<FontCatalog?> LoadAsync(CancellationToken ct = default)
    {
        string baseUrl = AppSetting.Instance.cloudSetting.apiBaseUrl;
        // Trailing slashes on the base are removed so exactly one slash separates it from
        // ManifestPath.
        string url = baseUrl.TrimEnd('/') + "/" + ManifestPath;
        try
        {
            using var http = FontDownloader.CreateHttpClient();
            string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
            var parsed = Parse(json, url);
            if (parsed is not null)
            {
                // Only JSON that parsed is cached, so a broken download never replaces a good
                // cache; the raw text is stored and filtered again on load.
                SaveCache(json);
                Current = parsed;
                return parsed;
            }
        }
        catch (Exception) { }
        // 取れないときや壊れているときは前回保存した目次
        var cached = LoadCache(url);
        // Current keeps the previous catalog when neither source yields one.
        if (cached is not null) Current = cached;
        return cached;
    }

    static FontCatalog? Parse(string json, string url)
    {
        // Property names match case-insensitively through JsonOptions; a JSON null document gives
        // null.
        var catalog = JsonSerializer.Deserialize<FontCatalog>(json, JsonOptions);
        if (catalog is null) return null;
        // An explicit "fonts": null would leave Fonts null, so it is reset before filtering.
        catalog.Fonts ??= new();
        // id が安全でない、family が無い、faces が 1 面も無い欄は入口で捨てる。
        catalog.Fonts.RemoveAll(f => f is null || !LibraryPathSafety.IsSafeName(f.Id)
            || string.IsNullOrWhiteSpace(f.Family) || f.Faces is null || f.Faces.Count == 0);
        catalog.ManifestUrl = url;
        return catalog;
    }

    static string CachePath => Path.Combine(FontLibrary.Root, CacheFileName);

    /// <summary>
    /// 取れた目次をそのまま保存しておく。取得できないときは最後に保存した目次で開けるように。
    /// </summary>
    static void SaveCache(string json)
    {
        try
        {
            Directory.CreateDirectory(FontLibrary.Root);
            File.WriteAllText(CachePath, json);
        }
        catch (Exception) { }
    }

    /// <summary>読み込んだ目次と保存した目次を消す。</summary>
    public static void ClearCache()
    {
        Current = null;
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch (Exception) { }
    }

    static FontCatalog? LoadCache(string url)
    {
        try { return File.Exists(CachePath) ? Parse(File.ReadAllText(CachePath), url) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// 絶対 URL はそのまま、相対パスは目次の URL（<see cref="ManifestUrl"/>）を基準に解決する。
    /// </summary>
    public string ResolveUrl(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return "";
        if (Uri.TryCreate(relativePath, UriKind.Absolute, out var abs)) return abs.ToString();
        // Uses standard relative URI resolution against the manifest: with ManifestUrl ending in
        // fonts/manifest.json, "a/Regular.ttf" becomes fonts/a/Regular.ttf under the same base. A
        // path that cannot be resolved gives "".
        return Uri.TryCreate(new Uri(ManifestUrl), relativePath, out var combined) ? combined.ToString() : "";
    }

    /// <summary>
    /// Matching is case-insensitive; with duplicate ids, the first entry in manifest order wins.
    /// </summary>
    public Entry? Find(string id) =>
        Fonts.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>族名から欄を引く。</summary>
    public Entry? FindByFamily(string family) =>
        Fonts.FirstOrDefault(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase));

    // ---- manifest のスキーマ ----

    /// <summary>目次の 1 書体。</summary>
    internal sealed class Entry
    {
        /// <summary>
        /// 入口の安全検査（<see cref="JsonSerializer.Deserialize"/> 直後に
        /// <c>RemoveAll(f =&gt; !LibraryPathSafety.IsSafeName(f.Id))</c>）を通った値だけが残る。
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("family")] public string Family { get; set; } = "";
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
        [JsonPropertyName("note")] public string Note { get; set; } = "";
        [JsonPropertyName("license")] public string License { get; set; } = "";
        [JsonPropertyName("copyright")] public string Copyright { get; set; } = "";
        [JsonPropertyName("licenseFile")] public string LicenseFile { get; set; } = "";
        [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
        [JsonPropertyName("totalBytes")] public long TotalBytes { get; set; }
        /// <summary>表示用のサイズ（1 MB 未満は KB、それ以上は MB）。</summary>
        [JsonIgnore]
        public string SizeText => TotalBytes < 1024L * 1024 ? $"{Math.Max(1, TotalBytes / 1024)} KB" : $"{TotalBytes / (1024.0 * 1024):F1} MB";
        [JsonPropertyName("faces")] public List<Face> Faces { get; set; } = new();
        /// <summary>
        /// Case-sensitive exact match; a null Tags list counts as not having the tag.
        /// </summary>
        public bool HasTag(string tag) => Tags?.Contains(tag) == true;
    }

    /// <summary>書体の 1 面（1 ファイル）。</summary>
    internal sealed class Face
    {
        [JsonPropertyName("face")] public string Name { get; set; } = "";
        [JsonPropertyName("weight")] public int Weight { get; set; } = 400;
        [JsonPropertyName("style")] public string Style { get; set; } = "normal";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        /// <summary><see cref="File"/> のファイル名部分。</summary>
        [JsonIgnore]
        public string FileName => Path.GetFileName(File.Replace('/', Path.DirectorySeparatorChar));
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("variable")] public bool Variable { get; set; }
    }
}
