namespace PribeZa;

// Decides which scene fonts to ask the user to install. Each exact pattern is considered once
// per session; a font that is already available, was declined this session, or is refused by
// policy is never asked. Deliberately pure: no WinRT, no telemetry. The consent question and
// the dialog wait stay on the caller's existing Ask path; this class only tells that path WHAT
// to ask, exactly once per pattern.
internal sealed class LyricsStagingFontAsker
{
    // Exact patterns already asked this session (content key, not a sticky flag — a new chart
    // by either player brings a new pattern, which earns its own ask; docs/edit-sync.md §11.5).
    private readonly HashSet<string> askedPatterns = new(StringComparer.Ordinal);

    // The fonts to ask now, in scene order, each at most once per session per exact pattern.
    // An empty result is also remembered (the pattern was considered) so a later ask does not
    // re-fire for the same pattern. Missing() returns scene order.
    public List<string> Take(LyricsStagingMap map,
        Func<string, bool> allowed, Func<string, bool> available, ICollection<string> declined)
    {
        // A null map returns an empty list without recording anything, so a later real map is
        // still considered.
        if (map is null) return new List<string>();                          // nothing opened: not a pattern
        // HashSet.Add returns false for a key already present, so the check and the marking are
        // one step. The key is recorded before Missing runs, which means a pattern with nothing
        // missing is still spent.
        if (!askedPatterns.Add(PatternKey(map))) return new List<string>();  // considered once
        return Missing(map, allowed, available, declined);
    }
    // Was this pattern already considered this session? Lets a caller skip UI work without
    // consuming the decision.
    public bool HasSeen(LyricsStagingMap map) => askedPatterns.Contains(PatternKey(map));

    // Fonts the map wants, skipping duplicates and everything that is not allowed, already
    // available on the OS, or declined (lyrics.md §2.2). Take above and the caller's own ask
    // path both go through here, so the rule stays in one place and is unit-testable without a viewer.
    public static List<string> Missing(LyricsStagingMap map,
        Func<string, bool> allowed, Func<string, bool> available, ICollection<string> declined)
    {
        var missing = new List<string>();
        foreach (string f in map.FontsInUse())
        {
            // Blank entries are skipped before trimming, so whitespace never becomes a family
            // name.
            if (string.IsNullOrWhiteSpace(f)) continue;
            string family = f.Trim();
            // The duplicate check ignores case and keeps the first spelling seen. The allowed,
            // available and declined callbacks run only for names not yet taken, and each gets the
            // trimmed family.
            if (!missing.Exists(x => string.Equals(x, family, StringComparison.OrdinalIgnoreCase))
                && allowed(family) && !available(family) && !declined.Contains(family))
                missing.Add(family);
        }
        return missing;
    }

    // Content key of one considered pattern: pattern name + sorted unique scene fonts, so the
    // same named pattern with a different font is a fresh decision while the same pattern
    // re-laid during navigation is not asked again (docs/edit-sync.md §11.5).
    public static string PatternKey(LyricsStagingMap map)
    {
        var fonts = map.FontsInUse();
        var unique = new List<string>(fonts.Count);
        foreach (string f in fonts)
        {
            if (string.IsNullOrWhiteSpace(f)) continue;
            // Lower-casing folds "Arial" and "arial" into one key entry, the same way Missing
            // folds case.
            string family = f.Trim().ToLowerInvariant();
            if (!unique.Contains(family)) unique.Add(family);
        }
        // Set semantics: "A,B" and "B,A" laid the same scene under one displayed pattern and must
        // fold to one ask. FontsInUse keeps first-occurrence order for Missing (which asks scene
        // order), so the key alone sorts — order never changes which fonts are missing.
        unique.Sort(StringComparer.Ordinal);
        // PatternName is never null after Create, because a null name becomes "".
        var key = new System.Text.StringBuilder(map.PatternName);
        // U+001F is a control character, and ClampPatternName drops control characters from
        // pattern names, so the separator cannot come from the pattern name. For example, pattern
        // "duo" with fonts B and A gives "duo␟a␟b".
        foreach (string f in unique) key.Append('\u001F').Append(f);
        return key.ToString();
    }
}
