namespace PribeZa;

// ある歌詞から選べるパターンの一覧と、いま使っているパターン。
internal sealed record LyricsStagingPatternList(
    string LyricsKey,
    bool Linked,
    IReadOnlyList<(string, string)> Patterns,
    string? ActiveId,
    string? ActiveName,
    string? Problem)
{
    // 何も無い一覧
    public static LyricsStagingPatternList None { get; } =
        new LyricsStagingPatternList("", false, Array.Empty<(string, string)>(), null, null, null);

    // セットリストが覚えている名前が、この一覧に無いか (空・おまかせは無いとしない)
    public bool IsMissing(string? setlistPattern)
    {
        // Empty and omakase settings never count as missing, which matches
        // LyricsStagingSetlist.Choose.
        if (LyricsStagingSetlist.IsUnset(setlistPattern) || LyricsStagingSetlist.IsOmakase(setlistPattern))
            return false;
        // Names are compared by trimmed text, ignoring case, against the first item of each pair.
        var name = setlistPattern!.Trim();
        foreach (var pattern in Patterns)
            if (string.Equals(pattern.Item1, name, StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }
}
