/*
 * Turns a setlist song's remembered pattern setting into a choice of pattern, then looks up the
 * lyrics staging with it. Choose yields the id and flags, and Resolve passes that id to
 * LyricsStaging.Resolve while returning the choice through its out parameter.
 */
namespace PribeZa;

// セットリストの曲が覚えている歌詞演出パターンを、パターンの選び方へ翻訳する。
//
//   · 覚え無し        → PatternId null、覚えからではない
//   · おまかせ (none) → PatternId ""、覚えから
//   · 名前            → 一覧にあればその id。無ければ Missing
internal static class LyricsStagingSetlist
{
    // 覚えの値としての「おまかせ」
    public const string Omakase = "none";

    // 覚えが空
    public static bool IsUnset(string? setlistPattern)
        => string.IsNullOrWhiteSpace(setlistPattern);

    // 覚えが「おまかせ」
    public static bool IsOmakase(string? setlistPattern)
        => string.Equals(setlistPattern?.Trim(), Omakase, StringComparison.OrdinalIgnoreCase);

    // 覚えられているパターン名から、当てるパターンを選ぶ。
    // 名前はあるのに一覧に無いときは Missing を立てる。
    public static LyricsStagingSetlistChoice Choose(LyricsStagingDocument doc, string? setlistPattern)
    {
        if (IsUnset(setlistPattern)) return new LyricsStagingSetlistChoice(null, false, false);
        if (IsOmakase(setlistPattern)) return new LyricsStagingSetlistChoice("", true, false);
        // The lookup uses the trimmed name. A null document gives no pattern, so the choice is
        // reported as Missing.
        var pattern = doc?.FindPattern(setlistPattern!.Trim());
        return pattern != null
            ? new LyricsStagingSetlistChoice(pattern.Id, true, false)
            : new LyricsStagingSetlistChoice(null, false, true);
    }

    // 選んだパターンで歌詞の演出を引く。選んだ結果も返す
    public static LyricsStagingMap Resolve(
        LyricsStagingDocument doc, string lyricsText, string? setlistPattern,
        Func<string, bool>? fontAllowed, out LyricsStagingSetlistChoice choice, long rev = 0)
    {
        // A missing name reaches LyricsStaging.Resolve as a null id, just like an empty setting,
        // so only choice.Missing tells the two apart.
        choice = Choose(doc, setlistPattern);
        return LyricsStaging.Resolve(doc, lyricsText, choice.PatternId, fontAllowed, rev);
    }
}

// セットリストの覚えから選んだパターン。
// 覚え無し・覚えから選べた・見失い を FromSetlist と Missing で分ける。
internal readonly record struct LyricsStagingSetlistChoice(
    string? PatternId, bool FromSetlist, bool Missing);
