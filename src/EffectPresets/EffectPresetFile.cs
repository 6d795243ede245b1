/*
 * Builds and parses the JSON that carries effect presets between installs. Export turns named
 * value maps into an object tagged with the format string, the version and the kind's Id. Import
 * checks the format tag and the kind before passing each preset's numbers through
 * EffectPresetStore.Normalize. A parse error comes back as a failed ImportResult rather than an
 * exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa.EffectPresets
{
    /// <summary>
    /// Writes and reads the preset export file: a JSON object naming the kind by its Id and
    /// holding the presets, each a name and its keyed values.
    /// </summary>
    public static class EffectPresetFile
    {
        public const string Format = "pribeza-effect-presets";
        public const int Version = 1;

        public sealed record Entry(string Name, IReadOnlyDictionary<string, float> Values);

        public sealed record ImportResult(bool Ok, string Error, IReadOnlyList<Entry> Entries, IReadOnlyList<string> Skipped)
        {
            public static ImportResult Fail(string error) => new(false, error, Array.Empty<Entry>(), Array.Empty<string>());
        }

        /// <summary>
        /// Gives the string only when the node is a JSON string; numbers, objects, arrays and
        /// missing nodes give null.
        /// </summary>
        private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        /// <summary>One preset is named after itself, several after the kind.</summary>
        public static string SuggestedFileName(EffectPresetKind kind, IReadOnlyList<string> names)
        {
            var id = EffectPresetKinds.Get(kind).Id;
            // With names ["Warm"] the stem is "<Id>_Warm"; with two or more names, or with none,
            // it is "<Id>_presets".
            var stem = names.Count == 1 ? $"{id}_{names[0]}" : $"{id}_presets";
            var invalid = Path.GetInvalidFileNameChars();
            // ':' and '\\' are replaced even where the platform's list lacks them, so "a:b"
            // becomes "a_b.json".
            return new string(stem.Select(c => invalid.Contains(c) || c == ':' || c == '\\' ? '_' : c).ToArray()) + ".json";
        }

        /// <summary>Presets with no values (not found) are left out.</summary>
        public static string Export(EffectPresetKind kind, IEnumerable<(string Name, IReadOnlyDictionary<string, float>? Values)> presets)
        {
            var list = new JsonArray();
            foreach (var (name, values) in presets)
            {
                // A null entry is dropped silently, so the file can hold fewer presets than were
                // passed in.
                if (values is null) continue;
                var v = new JsonObject();
                foreach (var (key, value) in values) v[key] = value;
                list.Add(new JsonObject { ["name"] = name, ["values"] = v });
            }
            var root = new JsonObject
            {
                ["format"] = Format,
                ["version"] = Version,
                ["kind"] = EffectPresetKinds.Get(kind).Id,
                ["presets"] = list,
            };
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        /// <summary>
        /// Reads a file written by <see cref="Export"/>. Values are kept to the kind's keys and
        /// clamped; a preset with no usable value is skipped and named in Skipped.
        /// </summary>
        public static ImportResult Import(EffectPresetKind kind, string json)
        {
            var info = EffectPresetKinds.Get(kind);
            JsonObject? root;
            // Valid JSON that is not an object, such as an array, also ends up null here.
            try { root = JsonNode.Parse(json) as JsonObject; }
            catch (JsonException) { root = null; }
            if (root is null || Text(root["format"]) != Format || root["presets"] is not JsonArray presets)
                return ImportResult.Fail("プリセットのファイルではありません。");
            var fileKind = Text(root["kind"]);
            // A file naming another known kind gets a message naming both kinds; a missing or
            // unknown kind gets the generic one.
            if (fileKind != info.Id)
            {
                var other = fileKind is null ? null : EffectPresetKinds.FindById(fileKind);
                return ImportResult.Fail(other is null
                    ? "このファイルの種類は読めません。"
                    : $"これは{other.DisplayName}のプリセットです。{info.DisplayName}には読み込めません。");
            }

            var entries = new List<Entry>();
            var skipped = new List<string>();
            for (var i = 0; i < presets.Count; i++)
            {
                var p = presets[i] as JsonObject;
                var name = Text(p?["name"]) ?? "";
                var raw = new Dictionary<string, float>(StringComparer.Ordinal);
                if (p?["values"] is JsonObject values)
                {
                    foreach (var (key, node) in values)
                    {
                        // Only numeric values are taken; strings and booleans are ignored, and
                        // doubles are narrowed to float.
                        if (node is JsonValue jv && jv.TryGetValue<double>(out var d)) raw[key] = (float)d;
                    }
                }
                // requireAll: false lets a preset with only some of the kind's keys through; a
                // null or empty result marks it as skipped.
                var normalized = EffectPresetStore.Normalize(kind, raw, requireAll: false);
                if (normalized is null || normalized.Count == 0)
                {
                    // An unnamed preset is reported by its 1-based position, so the third entry
                    // shows as "#3".
                    skipped.Add(name.Length > 0 ? name : $"#{i + 1}");
                    continue;
                }
                entries.Add(new Entry(name, normalized));
            }
            // Ok is true even when every preset was skipped, so callers must also look at Entries.
            return new ImportResult(true, "", entries, skipped);
        }
    }
}
