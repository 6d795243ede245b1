/*
 * Downloads the sound-effect preset manifest from an API base address, deserialises it and drops
 * unusable entries. It stores the manifest's own address so that ResolveUrl can turn relative
 * entry URLs into absolute download addresses.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    /// <summary>効果音プリセットの配布元にある manifest を読む。</summary>
    internal sealed class SfxPresetCatalog
    {
        public const string ManifestPath = "presets/sfxpad/manifest.json";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        public static async Task<SfxPresetCatalog?> FetchAsync(string apiBaseUrl, CancellationToken ct = default)
        {
            string url = CombineUrl(apiBaseUrl, ManifestPath);
            // Any failure, including network errors, cancellation and malformed JSON, yields null
            // instead of an exception.
            try
            {
                using HttpClient http = SfxPresetDownloader.CreateHttpClient();
                string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
                var catalog = JsonSerializer.Deserialize<SfxPresetCatalog>(json, JsonOptions);
                if (catalog == null) return null;
                catalog.Presets ??= new List<Entry>();
                // Entries that are null or have a blank Url are removed, because they give nothing
                // to download.
                catalog.Presets.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Url));
                // ManifestUrl is the base that ResolveUrl uses for relative entry URLs.
                catalog.ManifestUrl = url;
                return catalog;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>正本ファイルの絶対 URL を得る。エントリ単体の url が相対でも manifest 位置を基点に解く。</summary>
        public string ResolveUrl(Entry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Url)) return "";
            // Absolute URLs are returned as given. A relative URL such as "packs/a.zip" is
            // resolved against the manifest address and replaces its last segment,
            // "manifest.json".
            if (Uri.TryCreate(entry.Url, UriKind.Absolute, out Uri? abs)) return abs.ToString();
            if (Uri.TryCreate(new Uri(ManifestUrl), entry.Url, out Uri? rel)) return rel.ToString();
            return "";
        }

        /// <summary>
        /// Defaults to 1 when the manifest omits it.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("presets")]
        public List<Entry> Presets { get; set; } = new List<Entry>();

        [JsonIgnore]
        public string ManifestUrl { get; private set; } = "";

        private static string CombineUrl(string baseUrl, string path)
        {
            // Joins with exactly one slash, so a base of "api/" or "api" both give
            // "api/presets/sfxpad/manifest.json".
            return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        internal sealed class Entry
        {
            [JsonPropertyName("id")]
            public string Id { get; set; } = "";

            [JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [JsonPropertyName("description")]
            public string Description { get; set; } = "";

            [JsonPropertyName("revision")]
            public int Revision { get; set; } = 1;

            [JsonPropertyName("url")]
            public string Url { get; set; } = "";

            [JsonPropertyName("sha256")]
            public string Sha256 { get; set; } = "";

            [JsonPropertyName("sizeBytes")]
            public long SizeBytes { get; set; }

            /// <summary>配置先フォルダ名。省略時は Id を使う。</summary>
            [JsonPropertyName("folderName")]
            public string FolderName { get; set; } = "";

            [JsonPropertyName("license")]
            public string License { get; set; } = "";

            /// <summary>
            /// Falls back to Id when FolderName is blank. DownloadAsync checks this name before
            /// using it as a folder.
            /// </summary>
            public string EffectiveFolderName =>
                !string.IsNullOrWhiteSpace(FolderName) ? FolderName : Id;
        }
    }
}
