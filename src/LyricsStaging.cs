/*
 * Parses, writes and edits staging documents, and turns one into the map the renderers draw from.
 * Parse checks size, JSON, version and pattern ids before a document is used. Clone copies a
 * document by a JSON round trip, so an edited copy shares no objects with the original. Edits find
 * a lyric line through the LyricsLineKey that LyricsLineMatcher gives it (body plus occurrence
 * count N), and Retarget moves those keys after the lyrics text changes. Resolve chooses a
 * pattern, filters its fonts and effects, and binds the result to the lyrics text.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// Reading, writing and editing of staging documents, and resolving one to the map the renderers use.
/// </summary>
internal static class LyricsStaging
{
    /// <summary>
    /// AddPattern returns null once a document holds this many patterns, and MergeInto reports the
    /// names it could not add.
    /// </summary>
    public const int MaxPatterns = 32;
    /// <summary>
    /// Parse rejects anything longer than this (1 MiB) before it tries to deserialize.
    /// </summary>
    public const int MaxFileBytes = 1024 * 1024;

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Parses a staging file. Returns null when it worked, else the reason (state says which kind).</summary>
    public static string? Parse(byte[] bytes, out LyricsStagingDocument doc, out LyricsStagingFileState state)
    {
        // Every failure path still leaves doc set to an empty document, so callers never get a
        // null out value.
        doc = LyricsStagingDocument.CreateEmpty("");
        if (bytes.Length > MaxFileBytes)
        {
            state = LyricsStagingFileState.TooLarge;
            // Sizes are whole KB by integer division: 2,000,000 bytes reads as 1953KB against a
            // limit of 1024KB.
            return $"{bytes.Length / 1024}KB あり、上限 {MaxFileBytes / 1024}KB を超えています";
        }
        LyricsStagingDocument? parsed;
        try { parsed = JsonSerializer.Deserialize<LyricsStagingDocument>(bytes, JsonOptions); }
        catch (JsonException e)
        {
            state = LyricsStagingFileState.Corrupt;
            return "演出パターンのファイルが壊れています (" + e.Message + ")";
        }
        // Deserialize returns null when the file holds the JSON literal null.
        if (parsed == null)
        {
            state = LyricsStagingFileState.Corrupt;
            return "演出パターンのファイルが空です";
        }
        // A newer version is refused rather than read in part; its state is not Loaded, so
        // LyricsStagingFile will not write over it.
        if (parsed.Version > LyricsStagingDocument.CurrentVersion)
        {
            state = LyricsStagingFileState.NewerVersion;
            return $"新しい版 ({parsed.Version}) の演出パターンです";
        }
        parsed.Patterns ??= new List<LyricsStagingPattern>();
        // Dropping entries without an id means that FindPattern, NewId and SetLine only ever see
        // patterns that have an id.
        parsed.Patterns.RemoveAll(p => p == null || string.IsNullOrEmpty(p.Id));
        doc = parsed;
        state = LyricsStagingFileState.Loaded;
        return null;
    }

    public static string Serialize(LyricsStagingDocument doc) => JsonSerializer.Serialize(doc, JsonOptions);

    /// <summary>
    /// Because the copy is rebuilt from JSON, its lists are new objects, and changes to it leave
    /// the source untouched.
    /// </summary>
    public static LyricsStagingDocument Clone(LyricsStagingDocument doc) =>
        JsonSerializer.Deserialize<LyricsStagingDocument>(Serialize(doc), JsonOptions)!;

    /// <summary>
    /// The result has seconds precision and the local offset in the form +09:00.
    /// </summary>
    public static string FormatTime(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>name made unique among the patterns other than exceptId (" (2)", " (3)" ...).</summary>
    public static string UniqueName(LyricsStagingDocument doc, string name, string? exceptId)
    {
        var stem = LyricsStagingNames.ClampPatternName(name);
        if (stem.Length == 0) stem = "パターン";
        // Names are compared trimmed and ignoring case, and the pattern being renamed (exceptId)
        // is skipped, so keeping its own name is not a clash.
        bool Taken(string n) => doc.Patterns?.Any(p => p != null && !string.Equals(p.Id, exceptId, StringComparison.Ordinal)
            && string.Equals(p.Name?.Trim(), n, StringComparison.OrdinalIgnoreCase)) == true;
        if (!Taken(stem)) return stem;
        for (int i = 2; ; i++)
        {
            var suffix = $" ({i})";
            // The stem is cut so that stem plus suffix still fits MaxPatternName. For example, "
            // (2)" takes 4 characters, so at most MaxPatternName - 4 characters of the stem are
            // kept.
            var candidate = LyricsStagingNames.ClampPatternName(stem[..Math.Min(stem.Length, LyricsStagingNames.MaxPatternName - suffix.Length)]) + suffix;
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>Adds a pattern named name (made unique), copied from source when given. Null past 32 patterns.</summary>
    public static LyricsStagingPattern? AddPattern(LyricsStagingDocument doc, string name, LyricsStagingPattern? source, DateTimeOffset at)
    {
        doc.Patterns ??= new List<LyricsStagingPattern>();
        if (doc.Patterns.Count >= MaxPatterns) return null;
        // Base, Pool and Lines are copied into new objects, so the new pattern shares no list with
        // source.
        var pattern = new LyricsStagingPattern
        {
            Id = NewId(doc),
            Name = UniqueName(doc, name, null),
            Updated = FormatTime(at),
            Base = source?.Base == null ? null : new LyricsStagingBase { Font = source.Base.Font, Pool = source.Base.Pool?.ToList() },
            Lines = source?.Lines?.Where(l => l != null).Select(l => new LyricsStagingLine { Text = l.Text, N = l.N, Fx = l.Fx, Font = l.Font }).ToList()
                    ?? new List<LyricsStagingLine>(),
        };
        doc.Patterns.Add(pattern);
        return pattern;
    }

    private static string NewId(LyricsStagingDocument doc)
    {
        while (true)
        {
            // The id is "p" plus the first 8 hex digits of a new GUID, and a new one is drawn if
            // that id is already used.
            var id = "p" + Guid.NewGuid().ToString("N")[..8];
            if (doc.Patterns?.Any(p => p?.Id == id) != true) return id;
        }
    }

    /// <summary>Moves child's patterns into document (names made unique). Returns the names left out at the limit.</summary>
    public static List<string> MergeInto(LyricsStagingDocument document, LyricsStagingDocument child)
    {
        var skipped = new List<string>();
        foreach (var p in child.Patterns ?? new List<LyricsStagingPattern>())
        {
            if (p == null) continue;
            // Each child pattern goes through AddPattern, so it gets a new id, a unique name and
            // the current time as Updated.
            if (AddPattern(document, p.Name ?? "", p, DateTimeOffset.Now) == null) skipped.Add(p.Name ?? "");
        }
        // The child's base is used only when the document has none, and it is assigned by
        // reference, not copied.
        if (document.Base == null && child.Base is { IsEmpty: false }) document.Base = child.Base;
        return skipped;
    }

    /// <summary>The key of lyric line lineIndex of text (null when out of range or blank).</summary>
    private static LyricsLineKey? KeyAt(string? text, int lineIndex)
    {
        var keys = LyricsLineMatcher.Keys(text);
        return lineIndex >= 0 && lineIndex < keys.Length ? keys[lineIndex] : null;
    }

    /// <summary>pattern's entry for lyric line lineIndex of text, or null.</summary>
    public static LyricsStagingLine? FindLine(LyricsStagingPattern pattern, string? text, int lineIndex)
    {
        if (pattern?.Lines == null || KeyAt(text, lineIndex) is not { } key) return null;
        // Both the body and N must match, so the second of two identical lines does not pick up
        // the first one's entry.
        return pattern.Lines.FirstOrDefault(l => l != null && l.N == key.N && l.Text == key.Text);
    }

    /// <summary>
    /// Sets the effect (when setFx) and / or the font (when setFont) of lyric line lineIndex; null
    /// clears it, and an entry left with neither is removed. True when something changed.
    /// </summary>
    public static bool SetLine(LyricsStagingPattern pattern, string? text, int lineIndex, bool setFx, string? fx, bool setFont, string? font)
    {
        if (KeyAt(text, lineIndex) is not { } key) return false;
        pattern.Lines ??= new List<LyricsStagingLine>();
        var line = FindLine(pattern, text, lineIndex);
        // A field that is not being set keeps its current value.
        var newFx = setFx ? fx : line?.Fx;
        var newFont = setFont ? font : line?.Font;
        // Returning false here when nothing differs lets TryUpdate skip the write.
        if (line != null && line.Fx == newFx && line.Font == newFont) return false;
        if (line == null)
        {
            if (newFx == null && newFont == null) return false;
            pattern.Lines.Add(new LyricsStagingLine { Text = key.Text, N = key.N, Fx = newFx, Font = newFont });
            return true;
        }
        if (newFx == null && newFont == null)
        {
            pattern.Lines.Remove(line);
            return true;
        }
        line.Fx = newFx;
        line.Font = newFont;
        return true;
    }

    /// <summary>The pattern's entries that match no line of text.</summary>
    public static List<LyricsStagingOrphan> Orphans(LyricsStagingPattern? pattern, string? text)
    {
        var result = new List<LyricsStagingOrphan>();
        if (pattern?.Lines == null) return result;
        // The index is built once and reused for every entry's lookup.
        var index = LyricsLineMatcher.Index(text);
        for (int i = 0; i < pattern.Lines.Count; i++)
        {
            var l = pattern.Lines[i];
            if (l != null && LyricsLineMatcher.Find(index, l.Text, l.N) < 0)
                result.Add(new LyricsStagingOrphan(i, l.Text, l.N, l.Fx, l.Font));
        }
        return result;
    }

    /// <summary>After the lyrics changed from oldText to newText, moves every entry to its line in newText. True when one moved.</summary>
    public static bool Retarget(LyricsStagingDocument doc, string? oldText, string? newText)
    {
        var oldIndex = LyricsLineMatcher.Index(oldText);
        // map takes an old line index to its new index, and a negative value means the line has no
        // counterpart. An entry whose line vanished stays in place and shows up in Orphans.
        var map = LyricsLineMatcher.Remap(oldText, newText);
        var newKeys = LyricsLineMatcher.Keys(newText);
        bool changed = false;
        foreach (var pattern in doc.Patterns ?? new List<LyricsStagingPattern>())
        foreach (var l in pattern?.Lines ?? new List<LyricsStagingLine>())
        {
            if (l == null) continue;
            int oldLine = LyricsLineMatcher.Find(oldIndex, l.Text, l.N);
            if (oldLine < 0 || oldLine >= map.Length || map[oldLine] < 0) continue;
            // An entry is left alone when its target line has no key or the key is already the
            // same.
            if (newKeys[map[oldLine]] is not { } key || (key.Text == l.Text && key.N == l.N)) continue;
            l.Text = key.Text;
            l.N = key.N;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The staging map for lyricsText: patternId null uses the active pattern, "" none (おまかせ).
    /// Fonts that fontAllowed refuses are left out; the reset value "auto" is kept.
    /// </summary>
    public static LyricsStagingMap Resolve(LyricsStagingDocument doc, string? lyricsText, string? patternId,
        Func<string, bool>? fontAllowed, long rev)
    {
        // FindPattern returns null for "", so an empty id gives no pattern at all. A null id uses
        // Active instead.
        var pattern = patternId == null ? doc?.ActivePattern : doc?.FindPattern(patternId);
        // The shape test runs first, and then fontAllowed, when given, judges the trimmed name.
        bool FontOk(string? f) => LyricsStagingNames.IsFontNameShape(f!) && (fontAllowed == null || fontAllowed(f!.Trim()));
        string? font = null;
        bool fromPattern = false;
        // The pattern's base font wins over the song-wide base, and fromPattern records which one
        // supplied it.
        if (FontOk(pattern?.Base?.Font)) { font = pattern!.Base!.Font!.Trim(); fromPattern = true; }
        else if (FontOk(doc?.Base?.Font)) font = doc!.Base!.Font!.Trim();
        var fx = new List<(int, string)>();
        var fonts = new List<(int, string)>();
        if (pattern?.Lines != null)
        {
            var index = LyricsLineMatcher.Index(lyricsText);
            foreach (var l in pattern.Lines)
            {
                if (l == null) continue;
                int line = LyricsLineMatcher.Find(index, l.Text, l.N);
                if (line < 0) continue;
                // Effects are checked only for shape; fontAllowed applies to fonts alone.
                if (LyricsStagingNames.IsEffectNameShape(l.Fx!)) fx.Add((line, l.Fx!));
                var f = l.Font?.Trim();
                // The reset value is kept without asking fontAllowed, so a line can go back to the
                // default font.
                if (f != null && (LyricsStagingNames.IsReset(f) || FontOk(f))) fonts.Add((line, f));
            }
        }
        // The pool keeps effect names of valid shape, drops exact duplicates and is capped at
        // MaxPool entries.
        var pool = pattern?.Base?.Pool?.Where(p => LyricsStagingNames.IsEffectNameShape(p)).Distinct().Take(LyricsStagingNames.MaxPool).ToList()
                   ?? new List<string>();
        return LyricsStagingMap.Create(rev, pattern?.Name ?? "", pattern?.Id!, font!, fromPattern, pool, fx, fonts).Bind(lyricsText ?? "");
    }
}
