/*
 * Turns a song's karaoke JSON, as bytes or text, into a KaraokeDocument, or into a reason it
 * cannot be read plus a KaraokeFileState naming the kind of failure. Parse(bytes) only decodes and
 * then hands the text to Parse(string), which walks the rows. WithTags edits the raw JSON text
 * instead, so it can be fed the json the document keeps. Fold gives the comparable form of a unit
 * that ElementOffsets matches on.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>
/// Reading and editing of a song's karaoke data (.karaoke.json): per lyric row its text, its line
/// tag, its start, the character units with their offsets from the start, and the notes.
/// <code>
/// { "version": 1, "song": "", "audio_file": "", "audio_duration_ms": 0, "key_root": "C", "key_mode": "major",
///   "lines": [ { "text": "", "tag": 12.3, "start": 12.3, "units": ["あ"], "offsets": [0.0],
///                "notes": [[unit, start, duration, pitch]] } ] }
/// </code>
/// </summary>
internal static partial class KaraokeData
{
    public const int CurrentVersion = 1;

    /// <summary>The comparable form of a character unit (width, case and compatibility forms folded).</summary>
    public static string Fold(string unit) =>
        string.IsNullOrEmpty(unit) ? "" : unit.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    public static string? Parse(byte[] bytes, out KaraokeDocument? doc, out KaraokeFileState state)
    {
        string json;
        // The strict decoder throws on invalid bytes instead of substituting replacement
        // characters, and a leading BOM character is trimmed before parsing.
        try { json = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            doc = null;
            state = KaraokeFileState.Corrupt;
            return "UTF-8 として読めません";
        }
        return Parse(json, out doc, out state);
    }

    /// <summary>Null when it reads, else the reason; state says which kind of failure.</summary>
    public static string? Parse(string json, out KaraokeDocument? doc, out KaraokeFileState state)
    {
        doc = null;
        // Every failure except the version check leaves state at Corrupt and doc at null.
        state = KaraokeFileState.Corrupt;
        try
        {
            using var parsed = JsonDocument.Parse(json);
            var root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "JSON のオブジェクトではありません";
            // A missing or non-integer version reads as 0, so it never counts as newer; only a
            // value above CurrentVersion, e.g. 2, gives NewerVersion.
            int version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
            if (version > CurrentVersion)
            {
                state = KaraokeFileState.NewerVersion;
                return $"新しい版 ({version}) のデータです";
            }
            if (!root.TryGetProperty("lines", out var linesEl) || linesEl.ValueKind != JsonValueKind.Array)
                return "lines がありません";
            var lines = new List<KaraokeLine>();
            foreach (var el in linesEl.EnumerateArray())
            {
                var index = lines.Count;
                string text = Str(el, "text");
                double? tag = el.TryGetProperty("tag", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : null;
                // Start falls back to the tag, then to 0: a row with tag 12.3 and no start starts
                // at 12.3.
                double start = el.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : tag ?? 0;
                var units = el.TryGetProperty("units", out var u) && u.ValueKind == JsonValueKind.Array
                    ? u.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>();
                var offsets = el.TryGetProperty("offsets", out var o) && o.ValueKind == JsonValueKind.Array
                    ? o.EnumerateArray().Select(x => x.GetDouble()).ToArray() : Array.Empty<double>();
                // Units and offsets pair one to one; 3 units with 2 offsets fails, naming the row
                // from 1.
                if (offsets.Length != units.Length) return $"{index + 1} 行目の units と offsets の数が合いません";
                var notes = new List<KaraokeNote>();
                if (el.TryGetProperty("notes", out var ns) && ns.ValueKind == JsonValueKind.Array)
                    foreach (var note in ns.EnumerateArray())
                    {
                        // A note is an array of at least four values (unit index, start, duration,
                        // pitch); any extra elements are ignored.
                        if (note.ValueKind != JsonValueKind.Array || note.GetArrayLength() < 4) return $"{index + 1} 行目の音符の形が違います";
                        var unit = note[0].GetInt32();
                        // A row with no units can therefore hold no notes.
                        if (unit < 0 || unit >= units.Length) return $"{index + 1} 行目の音符が文字の外を指しています";
                        notes.Add(new KaraokeNote(unit, note[1].GetDouble(), note[2].GetDouble(), note[3].GetInt32()));
                    }
                // Index is the row's position in the lines array, the same index WithTags takes.
                lines.Add(new KaraokeLine(index, text, tag, start, string.Concat(units), units, offsets, notes.ToArray()));
            }
            // Duration stays null when the field is missing or not a 64-bit integer.
            long? duration = root.TryGetProperty("audio_duration_ms", out var d) && d.TryGetInt64(out var ms) ? ms : null;
            doc = new KaraokeDocument(version, Str(root, "song"), Str(root, "audio_file"), duration,
                Str(root, "key_root"), Str(root, "key_mode"), lines, json);
            state = KaraokeFileState.Loaded;
            return null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Values of the wrong kind, e.g. a string inside offsets, throw from GetDouble or
            // GetInt32 and end here.
            return "JSON として読めません (" + e.Message + ")";
        }
    }

    /// <summary>json with the tag of each listed line (index into lines) set to its value, other fields kept.</summary>
    public static string WithTags(string json, IReadOnlyList<(int Index, double Value)> updates)
    {
        // Parsing as JsonNode keeps fields this class never reads, so they survive the rewrite.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("JSON のオブジェクトではありません");
        var lines = root["lines"] as JsonArray ?? throw new FormatException("lines がありません");
        foreach (var (index, value) in updates)
        {
            // One bad index throws before any output is produced, so no update is applied.
            if (index < 0 || index >= lines.Count || lines[index] is not JsonObject line)
                throw new ArgumentException($"歌割行 {index} がありません");
            // Rounding to 3 decimals, e.g. 12.3456 to 12.346, matches Suggest's rounding and its
            // 0.0005 comparison.
            line["tag"] = Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }
        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }

    /// <summary>
    /// A missing, null or non-string property reads as an empty string.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
}
