using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO.Compression;

namespace PribeZa;

// state.json -> staging map (docs/lyrics.md §2.1). Unknown top-level keys ignored (forward
// compat); a wrong-shaped layer or too many names/lines rejects the candidate wholesale.
// Rejection is not followed by a reread: the producer's atomic rename makes the next change
// event the heal. Limits: effect names ≤32 chars of [a-z0-9_], font names ≤64 chars,
// pool ≤64 entries, 512 names, 8000 lines, lines 0..100000.
internal static class LyricsStagingWire
{
    public const byte FormatDeflateJson = 1;
    /// <summary>
    /// 256 KiB cap on the inflated JSON. It bounds how much a small compressed body can grow into.
    /// </summary>
    public const int MaxJsonBytes = 1 << 18;
    public const int MaxNames = 512;
    public const int MaxLines = 8000;
    // Lyric line 0 is the file's non-counted preface (lyrics.md §1.0); it may legitimately
    // carry an FX assignment, and decoding it is tolerance, not a writer field we keep or render.
    public const int MaxLineNumber = 100_000;

    // `Encoder = Unsafe` keeps non-ASCII pattern names literal.
    private static readonly JsonWriterOptions WriterOptions =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // Envelope: format byte 1, then Deflate(JSON).
    public static byte[] Encode(LyricsStagingMap map)
    {
        byte[] json = EncodeJson(map);
        using var dst = new MemoryStream();
        dst.WriteByte(FormatDeflateJson);
        // The Deflate stream must be disposed before ToArray, so that its final block is flushed
        // into dst. leaveOpen keeps dst usable after that.
        using (var d = new DeflateStream(dst, CompressionLevel.Optimal, leaveOpen: true))
            d.Write(json, 0, json.Length);
        return dst.ToArray();
    }

    public static byte[] EncodeJson(LyricsStagingMap map)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("rev", map.Rev);
            w.WriteString("pattern", map.PatternName);
            if (map.Font is not null)
            {
                w.WriteString("font", map.Font);
                w.WriteString("font_from", map.FontFromPattern ? "pattern" : "song");
            }
            if (map.Pool.Count > 0)
            {
                w.WriteStartArray("pool");
                foreach (string name in map.Pool) w.WriteStringValue(name);
                w.WriteEndArray();
            }
            WriteLines(w, "fx", map.FxNames, map.FxEntries());
            WriteLines(w, "fonts", map.FontNames, map.FontEntries());
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    private static void WriteLines(Utf8JsonWriter writer, string key, IReadOnlyList<string> names,
        IEnumerable<(int Line, string Name)> entries)
    {
        // A layer whose names list is empty writes no key, and a decoder reads an absent layer as
        // empty.
        if (names.Count == 0) return; // empty maps carry no layer key (docs/lyrics.md §2.1)
        writer.WriteStartObject(key);
        writer.WriteStartArray("names");
        foreach (string n in names) writer.WriteStringValue(n);
        writer.WriteEndArray();
        writer.WriteStartArray("lines");
        foreach (var (line, name) in entries)
        {
            // Every entry's name came from this same names list, so the search always finds it in
            // practice.
            int index = -1;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], name, StringComparison.Ordinal)) { index = i; break; }
            writer.WriteStartArray();
            writer.WriteNumberValue(line);
            writer.WriteNumberValue(index);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out LyricsStagingMap map)
    {
        map = LyricsStagingMap.Empty;
        // A zero-length body or an unknown format byte is rejected before anything is inflated.
        if (body.Length < 1 || body[0] != FormatDeflateJson) return false;
        byte[] json;
        try
        {
            using var src = new MemoryStream(body[1..].ToArray());
            using var d = new DeflateStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = d.Read(buf, 0, buf.Length)) > 0)
            {
                // The size is checked before each write, so the cap is enforced while inflating
                // and not after the whole stream is in memory.
                if (dst.Length + n > MaxJsonBytes) return false;
                dst.Write(buf, 0, n);
            }
            json = dst.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException
            or NotSupportedException)
        {
            // Malformed deflate stream / unexpected transport failure: the wire knows its
            // own death and says "no map" rather than carrying the exception outward
            // (docs/edit-sync.md §7 footnote on silent death at the wire).
            return false;
        }
        return TryDecodeJson(json, out map);
    }

    public static bool TryDecodeJson(ReadOnlySpan<byte> json, out LyricsStagingMap map)
    {
        map = LyricsStagingMap.Empty;
        try
        {
            using var doc = JsonDocument.Parse(json.ToArray(),
                new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // rev is required, must fit in a long and must not be negative. The fx-view rev of -1
            // can therefore never arrive through the wire.
            if (!root.TryGetProperty("rev", out var revEl) || !revEl.TryGetInt64(out long rev) || rev < 0) return false;
            string pattern = root.TryGetProperty("pattern", out var patEl)
                && patEl.ValueKind == JsonValueKind.String ? LyricsStagingNames.ClampPatternName(patEl.GetString()) : "";
            string font = root.TryGetProperty("font", out var fontEl) && fontEl.ValueKind == JsonValueKind.String
                && LyricsStagingNames.IsFontNameShape(fontEl.GetString())
                ? fontEl.GetString().Trim() : null;
            bool fontFromPattern = root.TryGetProperty("font_from", out var fontFromEl) && fontFromEl.ValueKind == JsonValueKind.String
                && fontFromEl.GetString() == "pattern";
            var pool = new List<string>();
            if (root.TryGetProperty("pool", out var poolEl) && poolEl.ValueKind == JsonValueKind.Array)
                foreach (var el in poolEl.EnumerateArray())
                {
                    // Entries beyond 64 are silently cut off rather than rejecting the whole map,
                    // unlike the names and lines limits below.
                    if (pool.Count >= 64) break;
                    if (el.ValueKind == JsonValueKind.String && LyricsStagingNames.IsEffectNameShape(el.GetString()) && !pool.Contains(el.GetString())) pool.Add(el.GetString());
                }
            var fx = ReadLines(root, "fx", LyricsStagingNames.IsEffectNameShape);
            var fonts = ReadLines(root, "fonts", LyricsStagingNames.IsFontNameShape);
            // Either layer failing rejects the whole map, and the caller is left holding Empty.
            if (fx is null || fonts is null) return false;
            // The id is always null here, because the wire never carries PatternId.
            map = LyricsStagingMap.Create(rev, pattern, null, font, fontFromPattern, pool, fx, fonts);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Structurally wrong-shaped element reads and invalid UTF-8 name bytes are the
            // decoder's own declared death; an unexpected throw type stays visible.
            return false;
        }
    }

    // Each layer's pairs. Absent layer → empty (docs/lyrics.md §2.1); a layer that is not an
    // object, or too many names or lines → whole-map rejection (null). Names outside the catalog
    // shape become null, and lines pointing at them are dropped; malformed line entries are skipped.
    private static List<(int Line, string Name)> ReadLines(JsonElement root, string key, Func<string, bool> nameShape)
    {
        var result = new List<(int, string)>();
        if (!root.TryGetProperty(key, out var layer)) return result;
        if (layer.ValueKind != JsonValueKind.Object) return null;
        var names = new List<string>();
        if (layer.TryGetProperty("names", out var namesEl) && namesEl.ValueKind == JsonValueKind.Array)
            foreach (var el in namesEl.EnumerateArray())
            {
                // Hitting the limit rejects the whole map, so a list of 512 or more fails even
                // though the first 512 were accepted.
                if (names.Count >= MaxNames) return null;
                string s = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
                // Bad names keep their slot as null, so the later index values still point at the
                // right entries.
                names.Add(nameShape(s) ? s.Trim() : null);
            }
        if (!layer.TryGetProperty("lines", out var linesEl) || linesEl.ValueKind != JsonValueKind.Array) return result;
        foreach (var el in linesEl.EnumerateArray())
        {
            // Every line entry counts against the limit, including skipped ones, so 8000 entries
            // of any kind reject the map.
            if (result.Count >= MaxLines) return null;
            if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() < 2) continue;
            if (!el[0].TryGetInt32(out int line) || !el[1].TryGetInt32(out int index)) continue;
            if (line < 0 || line > MaxLineNumber || index < 0 || index >= names.Count) continue;
            string name = names[index];
            if (name is not null) result.Add((line, name));
        }
        return result;
    }
}
