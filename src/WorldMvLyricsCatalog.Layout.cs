namespace PribeZa;

/// <summary>
/// The catalog's answers for drawing: what kind each character is and how it stands in vertical
/// text, where lines break into phrases, columns and strips, the camera and the hand-over between
/// lines per family, and the short texts of the settings pages.
/// </summary>
internal static partial class WorldMvLyricsCatalog
{
    internal enum CharClass : byte { Other = 0, Hiragana = 1, Katakana = 2, Kanji = 3, Latin = 4, Digit = 5, Punctuation = 6 }

    /// <summary>How a character stands in vertical text.</summary>
    internal enum VerticalRole : byte { Upright = 0, Rotate = 1, Corner = 2, Small = 3 }

    private const string SmallKana = "ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ";

    public static CharClass ClassOf(string element)
    {
        if (string.IsNullOrEmpty(element)) return CharClass.Other;
        char c = element[0];
        if (c is >= '\u3041' and <= '\u309F') return CharClass.Hiragana;
        if (c is >= '\u30A0' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF' or >= '\uFF66' and <= '\uFF9F') return CharClass.Katakana;
        if (c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or '々' or '〆' || char.IsSurrogate(c)) return CharClass.Kanji;
        if (char.IsDigit(c)) return CharClass.Digit;
        if (char.IsLetter(c)) return CharClass.Latin;
        if (char.IsPunctuation(c) || char.IsSymbol(c)) return CharClass.Punctuation;
        return CharClass.Other;
    }

    public static VerticalRole VerticalRoleOf(string element)
    {
        if (string.IsNullOrEmpty(element)) return VerticalRole.Upright;
        char c = element[0];
        if (c is '、' or '。' or '，' or '．') return VerticalRole.Corner;
        if (SmallKana.Contains(c)) return VerticalRole.Small;
        if (c is 'ー' or '～' or '〜' or '…' or '‥' or '—' or '―' or '-' or '－'
            or '(' or ')' or '（' or '）' or '「' or '」' or '『' or '』' or '【' or '】' or '[' or ']'
            || ClassOf(element) is CharClass.Latin or CharClass.Digit) return VerticalRole.Rotate;
        return VerticalRole.Upright;
    }

    /// <summary>Element index of each phrase start: after a space, or after punctuation.</summary>
    private static List<int> Breaks(string? text)
    {
        var starts = new List<int>();
        if (string.IsNullOrEmpty(text)) return starts;
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        int index = 0;
        bool breakNext = true;
        while (e.MoveNext())
        {
            var element = e.GetTextElement();
            if (string.IsNullOrWhiteSpace(element)) { breakNext = true; continue; }
            if (breakNext) starts.Add(index);
            breakNext = ClassOf(element) == CharClass.Punctuation && VerticalRoleOf(element) == VerticalRole.Corner;
            index++;
        }
        return starts;
    }

    /// <summary>Phrase starts (element indices), the shortest neighbours joined until at most maxPhrases remain.</summary>
    public static int[] PhraseStarts(string? text, int maxPhrases)
    {
        var starts = Breaks(text);
        int count = CountCharacters(text);
        while (starts.Count > Math.Max(1, maxPhrases))
        {
            // Join the shortest phrase into the one before it.
            int shortest = 1, best = int.MaxValue;
            for (int i = 1; i < starts.Count; i++)
            {
                int length = (i + 1 < starts.Count ? starts[i + 1] : count) - starts[i];
                if (length < best) { best = length; shortest = i; }
            }
            starts.RemoveAt(shortest);
        }
        return starts.ToArray();
    }

    /// <summary>Column starts for vertical text: a column per phrase, long phrases cut every perColumn characters.</summary>
    public static int[] VerticalColumnStarts(string? text, int perColumn)
    {
        var phrases = Breaks(text);
        int count = CountCharacters(text);
        var starts = new List<int>();
        for (int i = 0; i < phrases.Count; i++)
        {
            int end = i + 1 < phrases.Count ? phrases[i + 1] : count;
            for (int at = phrases[i]; at < end; at += Math.Max(1, perColumn)) starts.Add(at);
        }
        return starts.ToArray();
    }

    /// <summary>Starts of the strips a line is cut into (one per space-separated run).</summary>
    public static int[] StripStarts(string? text)
    {
        var starts = new List<int>();
        if (string.IsNullOrEmpty(text)) return starts.ToArray();
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        int index = 0;
        bool breakNext = true;
        while (e.MoveNext())
        {
            if (string.IsNullOrWhiteSpace(e.GetTextElement())) { breakNext = true; continue; }
            if (breakNext) starts.Add(index);
            breakNext = false;
            index++;
        }
        return starts.ToArray();
    }

    /// <summary>For each character of current, the index of the same character in previous (each used once), else -1.</summary>
    public static int[] CommonCharacters(string? current, string? previous)
        => CommonCharacters(StaggerElements(current), StaggerElements(previous));

    /// <summary>The same match over elements already split (one per glyph).</summary>
    public static int[] CommonCharacters(string[] cur, string[] prev)
    {
        var used = new bool[prev.Length];
        var result = new int[cur.Length];
        for (int i = 0; i < cur.Length; i++)
        {
            result[i] = -1;
            for (int j = 0; j < prev.Length; j++)
                if (!used[j] && prev[j] == cur[i]) { used[j] = true; result[i] = j; break; }
        }
        return result;
    }

    /// <summary>How many phrases a beat-chopped line is cut into.</summary>
    public static int BeatChopPhraseLimit(int characterCount) => Math.Clamp((characterCount + 3) / 4, 1, 4);

    /// <summary>Step between characters and how long each takes, for effects that stagger characters.</summary>
    public static (float Step, float Duration) StaggerTiming(WorldMvLyricsEffect effect)
    {
        var t = Timing(effect);
        return (Math.Max(0.01f, t.PerCharacter), Math.Max(0.05f, t.Span));
    }

    /// <summary>Seconds into the effect a still preview is taken: once the line is fully shown.</summary>
    public static float PreviewSeconds(WorldMvLyricsEffect effect, int characterCount)
    {
        var t = Timing(effect);
        return t.Lead + t.PerCharacter * Math.Max(0, characterCount - 1) + t.Span;
    }

    /// <summary>Effects that move the view themselves get no family camera.</summary>
    public static bool HasOwnCamera(WorldMvLyricsEffect effect) => effect is WorldMvLyricsEffect.FollowCam
        or WorldMvLyricsEffect.ZoomThrough or WorldMvLyricsEffect.Parallax or WorldMvLyricsEffect.Rotor;

    public static WorldMvLyricsCamera CameraOf(WorldMvLyricsFamily family) => family switch
    {
        WorldMvLyricsFamily.Dynamic => new(WorldMvLyricsCameraEnter.Crash, WorldMvLyricsCameraHold.Beat, true),
        WorldMvLyricsFamily.BigType => new(WorldMvLyricsCameraEnter.Jolt, WorldMvLyricsCameraHold.Push, true),
        WorldMvLyricsFamily.Pop => new(WorldMvLyricsCameraEnter.Pop, WorldMvLyricsCameraHold.Beat),
        WorldMvLyricsFamily.Sync => new(WorldMvLyricsCameraEnter.Step, WorldMvLyricsCameraHold.Tick),
        WorldMvLyricsFamily.Cinema => new(WorldMvLyricsCameraEnter.Side, WorldMvLyricsCameraHold.Pan),
        WorldMvLyricsFamily.Handmade => new(WorldMvLyricsCameraEnter.Down, WorldMvLyricsCameraHold.Hand),
        WorldMvLyricsFamily.Digital => new(WorldMvLyricsCameraEnter.Jolt, WorldMvLyricsCameraHold.Tick),
        WorldMvLyricsFamily.Lyrical or WorldMvLyricsFamily.Emotional => new(WorldMvLyricsCameraEnter.None, WorldMvLyricsCameraHold.Float),
        WorldMvLyricsFamily.Japanese or WorldMvLyricsFamily.Editorial => new(WorldMvLyricsCameraEnter.None, WorldMvLyricsCameraHold.Breathe),
        _ => new(WorldMvLyricsCameraEnter.None, WorldMvLyricsCameraHold.Push),
    };

    /// <summary>How strongly the camera moves for a mood (quiet songs barely move).</summary>
    public static float CameraPower(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => 0.4f,
        WorldSongMood.Mellow => 0.6f,
        WorldSongMood.Drive => 1.2f,
        WorldSongMood.Intense => 1.4f,
        _ => 1f,
    };

    /// <summary>Effects that leave the previous line standing while they come in.</summary>
    public static bool KeepsPreviousLine(WorldMvLyricsEffect effect) => effect is WorldMvLyricsEffect.StackRows
        or WorldMvLyricsEffect.RepeatRows or WorldMvLyricsEffect.VerticalPair or WorldMvLyricsEffect.Stairs
        or WorldMvLyricsEffect.SplitPanels or WorldMvLyricsEffect.LineMorph;

    /// <summary>Whether the previous line is carried out by this line's entrance (same family hands over).</summary>
    public static bool CarriesPreviousLine(WorldMvLyricsEffect effect, WorldMvLyricsEffect previous) =>
        KeepsPreviousLine(effect) || (FamilyOf(effect) != WorldMvLyricsFamily.None && FamilyOf(effect) == FamilyOf(previous) && HasCarriedExit(previous));

    /// <summary>Effects with an exit of their own that plays when the next line takes over.</summary>
    public static bool HasCarriedExit(WorldMvLyricsEffect effect) => effect is WorldMvLyricsEffect.Shatter
        or WorldMvLyricsEffect.Crumble or WorldMvLyricsEffect.PageTurn or WorldMvLyricsEffect.Shutter
        or WorldMvLyricsEffect.BandWipe or WorldMvLyricsEffect.Makimono;

    public static string OmitDisplayName(WorldMvLyricsOmit omit)
    {
        var parts = new List<string>();
        if ((omit & WorldMvLyricsOmit.Emoji) != 0) parts.Add("絵文字");
        if ((omit & WorldMvLyricsOmit.Brackets) != 0) parts.Add("かっこ");
        if ((omit & WorldMvLyricsOmit.Arrows) != 0) parts.Add("矢印");
        return parts.Count == 0 ? "なし" : string.Join("・", parts);
    }

    public static string FamilyDescription(WorldMvLyricsFamily family) => family switch
    {
        WorldMvLyricsFamily.Editorial => "雑誌のように整えて組む",
        WorldMvLyricsFamily.Japanese => "縦書きや和の道具で見せる",
        WorldMvLyricsFamily.BigType => "大きな文字で画面を埋める",
        WorldMvLyricsFamily.Pop => "跳ねる・弾む明るい動き",
        WorldMvLyricsFamily.Handmade => "手書きや切り貼りの味",
        WorldMvLyricsFamily.Digital => "光や乱れの電子的な動き",
        WorldMvLyricsFamily.Cinema => "映画の字幕やカメラワーク",
        WorldMvLyricsFamily.Sync => "歌う文字に合わせて動く",
        WorldMvLyricsFamily.Dynamic => "勢いよく叩きつける",
        WorldMvLyricsFamily.Emotional => "余韻を残して感情を乗せる",
        WorldMvLyricsFamily.Lyrical => "静かにやわらかく出す",
        _ => "曲に合わせて選ぶ",
    };

    /// <summary>Every family's recommended fonts, once each, in family order.</summary>
    public static IReadOnlyList<string> AllRecommendedFonts() =>
        Families.SelectMany(RecommendedFonts).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
