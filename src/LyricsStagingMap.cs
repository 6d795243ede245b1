namespace PribeZa;

// The resolved viewer-side FX brief (docs/edit-sync.md §2, docs/fx.md §1): which effect and
// glyph font should render which lyric line right now, taken directly from the laid
// state.json (docs/lyrics.md §1) when one exists, otherwise from the .syncue text's open/close
// FX (docs/fx.md §1.1–1.2). Immutable: the UI swaps whole versions, never mutates one, and
// every render for a map captures that map first (frozen-map rule, docs/edit-sync.md §2).
internal sealed class LyricsStagingMap
{
    /// <summary>
    /// Null until Bind runs. PreviousLineOf returns -1 while it is null.
    /// </summary>
    private int[] sectionStarts;

    // chart.svc.syncue rev that resolved this map (docs/lyrics.md §2.3); -1 on the fx-view
    // staging pair, which is not an eq rev.
    public long Rev { get; private init; }
    public string PatternName { get; private init; } = "";
    // Pattern identity ("as:/ps:/chart/" relative), the artifact writer's dedup + churn anchor
    // (fx_patterns.md §3.4, §9, §11.2). NOT a sync-state key — the map stays anchor-free
    // (edit-sync.md §4 "anchor-free maps").
    public string PatternId { get; private init; }
    // Scene default font, resolved per docs/fx.md §2.10 (custom reset is absent). FontFromPattern
    // records who decided it for the log — pattern wins; laid state.json extras carry no font block
    // (§2.10 satellite note).
    public string Font { get; private init; }
    public bool FontFromPattern { get; private init; }
    // Laid pattern's FX pool. Empty for .syncue-predictive maps (no state.json).
    public IReadOnlyList<string> Pool { get; private init; } = Array.Empty<string>();
    /// <summary>
    /// This is the only settable member, so it is not part of the immutable content. ContentEquals
    /// and CloneWith leave it out, and a clone starts with it empty.
    /// </summary>
    internal object RulesCache { get; set; }

    // Parallel arrays, sorted by line: binary search by lyric line number. Names may be reset
    // sentinels ("auto" — lyrics.md §2.2) or unknown to the catalog; consumers resolve.
    private string[] fxNames = Array.Empty<string>();
    /// <summary>
    /// fxLines is sorted ascending, and fxIndex[i] is the slot in fxNames for line fxLines[i].
    /// BinarySearch relies on that order.
    /// </summary>
    private int[] fxLines = Array.Empty<int>();
    private int[] fxIndex = Array.Empty<int>();
    private string[] fontNames = Array.Empty<string>();
    private int[] fontLines = Array.Empty<int>();
    private int[] fontIndex = Array.Empty<int>();

    public IReadOnlyList<string> FxNames => fxNames;
    public IReadOnlyList<string> FontNames => fontNames;
    public int LineCount
    {
        // This counts distinct lines that carry either an fx or a font. For example, fx on lines 1
        // and 3 plus fonts on lines 3 and 5 gives 3.
        get { int n = fxLines.Length; foreach (int l in fontLines) if (Array.BinarySearch(fxLines, l) < 0) n++; return n; }
    }
    /// <summary>
    /// Empty also means no default font and no pool, not only no line entries.
    /// </summary>
    public bool IsEmpty => fxLines.Length == 0 && fontLines.Length == 0 && Font == null && Pool.Count == 0;

    public string FxAt(int line)
    {
        int i = Array.BinarySearch(fxLines, line);
        // A negative BinarySearch result means the line has no entry of its own. The method
        // returns null and does not fall back to an earlier line.
        return i < 0 ? null : fxNames[fxIndex[i]];
    }
    public string FontAt(int line)
    {
        int i = Array.BinarySearch(fontLines, line);
        return i < 0 ? null : fontNames[fontIndex[i]];
    }
    public int FxIndexAt(int line)
    {
        int i = Array.BinarySearch(fxLines, line);
        return i < 0 ? -1 : fxIndex[i];
    }
    public int FontIndexAt(int line)
    {
        int i = Array.BinarySearch(fontLines, line);
        return i < 0 ? -1 : fontIndex[i];
    }
    // Running FX before `line`: the nearest entry strictly before the line and its line
    // (docs/fx.md §1.2). index -1 = nothing before it.
    public (int index, int line) FxBefore(int line) => Before(fxLines, fxIndex, line);
    public (int index, int line) FontBefore(int line) => Before(fontLines, fontIndex, line);

    private static (int index, int line) Before(int[] lines, int[] index, int line)
    {
        int k = Array.BinarySearch(lines, line);
        // An exact hit steps back one entry, so the line itself is excluded. A miss gives ~k, the
        // insertion point, minus one. For example, with lines {2,5,9} and line 6, ~k=2 and n=1,
        // which is line 5. With line 5 itself, k=1 and n=0, which is line 2.
        int n = k >= 0 ? k - 1 : ~k - 1;
        return n < 0 ? (-1, -1) : (index[n], lines[n]);
    }

    // The section start-line before `line`; -1 when none was bound (docs/fx.md §1.3).
    public int PreviousLineOf(int line)
    {
        int[] s = sectionStarts;
        if (s == null || s.Length == 0) return -1;
        int k = Array.BinarySearch(s, line);
        int n = k >= 0 ? k - 1 : ~k - 1;
        return n < 0 ? -1 : s[n];
    }

    // Capture the lyrics' section start lines for PreviousLineOf, keeping the same Rev.
    public LyricsStagingMap Bind(string lyricsText)
    {
        // The clone shares the packed arrays by reference. That is only sound because no member
        // ever writes to them after Create.
        var bound = CloneWith(Rev);
        bound.sectionStarts = LyricsLineMatcher.SectionStarts(lyricsText);
        return bound;
    }

    // The same content under another rev.
    public LyricsStagingMap WithRev(long rev) => CloneWith(rev);
    /// <summary>
    /// RulesCache is left out on purpose here, so a clone never carries a cache built for other
    /// content.
    /// </summary>
    private LyricsStagingMap CloneWith(long rev) => new()
    {
        Rev = rev, PatternName = PatternName, PatternId = PatternId, Font = Font, FontFromPattern = FontFromPattern,
        Pool = Pool,
        fxNames = fxNames, fxLines = fxLines, fxIndex = fxIndex,
        fontNames = fontNames, fontLines = fontLines, fontIndex = fontIndex,
        sectionStarts = sectionStarts
    };

    // Render equality ignores Rev, PatternId and the bound section starts, but includes Pool
    // (docs/edit-sync.md §11.3).
    public bool ContentEquals(LyricsStagingMap other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Pool and the name lists compare by order with Ordinal, so the same names in another
        // order count as different content.
        return PatternName == other.PatternName && Font == other.Font
            && FontFromPattern == other.FontFromPattern
            && SequenceEqual(Pool, other.Pool)
            && SequenceEqual(fxNames, other.fxNames)
            && fxLines.AsSpan().SequenceEqual(other.fxLines)
            && fxIndex.AsSpan().SequenceEqual(other.fxIndex)
            && SequenceEqual(fontNames, other.fontNames)
            && fontLines.AsSpan().SequenceEqual(other.fontLines)
            && fontIndex.AsSpan().SequenceEqual(other.fontIndex);
    }
    private static bool SequenceEqual(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
        return true;
    }

    // Fonts the scene should have installed to render with this map: scene default first, then
    // the per-line fonts, skipping custom reset and duplicates.
    public List<string> FontsInUse()
    {
        var list = new List<string>();
        // The scene default goes first, so it leads both the ask order and the pattern key's
        // input.
        if (Font is not null) list.Add(Font);
        foreach (string name in fontNames)
        {
            // The reset sentinel only matches the exact lowercase "auto", because the check is
            // Ordinal.
            if (LyricsStagingNames.IsReset(name)) continue;
            if (!list.Exists(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) list.Add(name);
        }
        return list;
    }

    // Builds a map from (line, name) pairs: interns names into the packed-array shape, deduping
    // by line (first wins — lyrics.md §2.3) and dropping lines with no effect. The single place
    // both wire (state.json) and text (.syncue, used by the fx view) construct from.
    public static LyricsStagingMap Create(long rev, string patternName, string patternId,
        string font, bool fontFromPattern, IReadOnlyList<string> pool,
        IEnumerable<(int Line, string Name)> fx, IEnumerable<(int Line, string Name)> fonts)
    {
        var (fxN, fxL, fxI) = Pack(fx);
        var (ftN, ftL, ftI) = Pack(fonts);
        return new LyricsStagingMap
        {
            Rev = rev,
            PatternName = patternName ?? "",
            PatternId = string.IsNullOrEmpty(patternId) ? null : patternId,
            Font = string.IsNullOrWhiteSpace(font) ? null : font,
            FontFromPattern = fontFromPattern && !string.IsNullOrWhiteSpace(font),
            Pool = pool is { Count: > 0 } ? new List<string>(pool) : Array.Empty<string>(),
            fxNames = fxN, fxLines = fxL, fxIndex = fxI,
            fontNames = ftN, fontLines = ftL, fontIndex = ftI
        };
    }

    // First name wins per line (lyrics.md §2.3; TryAdd keeps the existing entry); lines with a
    // negative number or an empty name are dropped. Names file in first-used order (Ordinal),
    // lines sorted.
    private static (string[] names, int[] lines, int[] index) Pack(IEnumerable<(int Line, string Name)> entries)
    {
        var byLine = new SortedDictionary<int, string>();
        foreach (var (line, name) in entries)
            if (line >= 0 && !string.IsNullOrEmpty(name)) byLine.TryAdd(line, name);
        var names = new List<string>();
        var lines = new int[byLine.Count];
        var index = new int[byLine.Count];
        int i = 0;
        foreach (var (line, name) in byLine)
        {
            // A linear search per line: with k distinct names and n lines this costs O(n·k). The
            // wire limits of 512 names and 8000 lines keep it bounded.
            int n = names.FindIndex(x => string.Equals(x, name, StringComparison.Ordinal));
            if (n < 0) { n = names.Count; names.Add(name); }
            lines[i] = line; index[i] = n; i++;
        }
        return (names.ToArray(), lines, index);
    }

    /// <summary>
    /// A shared instance with no rev (0), no pattern and empty arrays. Decoders hand it out when
    /// they fail.
    /// </summary>
    public static LyricsStagingMap Empty { get; } = new LyricsStagingMap();

    // (line, name) pairs, for the .syncue writer (lyrics.md §2.1.1 fx-view staging). Pool is not
    // carried by text — laid state.json is the pool carrier (fonts.md §2.2.2-bis).
    public IEnumerable<(int Line, string Name)> FxEntries()
    {
        for (int i = 0; i < fxLines.Length; i++) yield return (fxLines[i], fxNames[fxIndex[i]]);
    }
    public IEnumerable<(int Line, string Name)> FontEntries()
    {
        for (int i = 0; i < fontLines.Length; i++) yield return (fontLines[i], fontNames[fontIndex[i]]);
    }
}
