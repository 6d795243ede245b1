namespace PribeZa;

// Name handling for staged FX/font words: the reset sentinel, the accepted shapes of effect
// and font names, and the clamp applied to pattern names (control chars dropped, ≤40).
internal static class LyricsStagingNames
{
    public const int MaxPatternName = 40;
    public const int MaxPool = 64;
    public const int MaxFontName = 64;
    // Reset sentinel per effect/font axis (fx.md §2.1).
    public const string Reset = "auto";

    public static bool IsReset(string value) => string.Equals(value, Reset, StringComparison.Ordinal);

    // Effect name (docs/fx.md §1.1): 1-32 chars, lowercase ASCII letters, digits and '_'.
    public static bool IsEffectNameShape(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
        // Only ASCII is accepted, so uppercase letters, '-' and any non-ASCII letter fail.
        foreach (char ch in value) if (!(ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')) return false;
        return true;
    }

    // Font family: non-empty after trim, ≤64 chars, no control characters and none of # * / : ? \.
    public static bool IsFontNameShape(string family)
    {
        if (string.IsNullOrWhiteSpace(family)) return false;
        string value = family.Trim();
        if (value.Length > MaxFontName) return false;
        // These characters are all rejected: # * / : ? \ and any control character.
        foreach (char ch in value) if (char.IsControl(ch) || ch is '#' or '*' or '/' or ':' or '?' or '\\') return false;
        return true;
    }

    // Pattern name: trimmed, control characters dropped, cut to 40 chars without splitting a
    // surrogate pair.
    public static string ClampPatternName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // The capacity is only a starting size. The builder can grow past 40 before the cut below.
        var sb = new System.Text.StringBuilder(Math.Min(name.Length, MaxPatternName));
        string source = name.Trim();
        for (int i = 0; i < source.Length; i++)
        {
            char ch = source[i];
            if (!char.IsControl(ch)) sb.Append(ch);
        }
        // Trimming again clears whitespace that was only inside once the control characters were
        // dropped.
        string clean = sb.ToString().Trim();
        if (clean.Length <= MaxPatternName) return clean;
        int n = MaxPatternName;
        // Cutting at 39 when the 40th char is a high surrogate keeps the pair together. For
        // example, an emoji at positions 39 and 40 gives a 39-char result.
        if (char.IsHighSurrogate(clean[n - 1])) n--;
        return clean[..n];
    }
}
