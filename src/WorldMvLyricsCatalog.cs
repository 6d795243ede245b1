using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>
/// The MV lyrics effects: their stored and shown names, category (family), energy, vertical use and
/// timing, the masks an item keeps of the effects it allows, and the seeded pick of an effect for a
/// line (<see cref="Explain"/>), which the preview and the offline composite share.
/// </summary>
internal static partial class WorldMvLyricsCatalog
{
    private sealed record Info(WorldMvLyricsEffect Effect, string StorageName, string DisplayName,
        WorldMvLyricsFamily Family, int Energy, bool Vertical, WorldMvLyricsTiming Timing);

    /// <summary>Energy 1 (quiet) .. 5 (loud): the mood band a song allows.</summary>
    private static Info E(WorldMvLyricsEffect effect, string display, WorldMvLyricsFamily family, int energy)
    {
        bool vertical = effect is WorldMvLyricsEffect.Vertical or WorldMvLyricsEffect.VerticalPair
            or WorldMvLyricsEffect.TateYoko or WorldMvLyricsEffect.Tanzaku or WorldMvLyricsEffect.Makimono
            or WorldMvLyricsEffect.TateFlow;
        // Character-by-character effects spend more per character; loud ones land faster.
        bool perChar = effect is WorldMvLyricsEffect.Typewriter or WorldMvLyricsEffect.KaraokeWipe
            or WorldMvLyricsEffect.OneByOne or WorldMvLyricsEffect.SnowType or WorldMvLyricsEffect.FlapBoard
            or WorldMvLyricsEffect.SlotReel or WorldMvLyricsEffect.Domino;
        var timing = new WorldMvLyricsTiming(
            PerCharacter: perChar ? 0.08f : 0.05f - 0.005f * energy,
            Span: 0.75f - 0.08f * energy,
            Lead: 0.05f,
            Tail: 0.2f,
            Minimum: 0.6f);
        return new Info(effect, SnakeCase(effect.ToString()), display, family, energy, vertical, timing);
    }

    private static readonly Info[] Table =
    {
        E(WorldMvLyricsEffect.Fade, "フェード", WorldMvLyricsFamily.Lyrical, 1),
        E(WorldMvLyricsEffect.KaraokeWipe, "カラオケワイプ", WorldMvLyricsFamily.Sync, 2),
        E(WorldMvLyricsEffect.CharPop, "文字ポップ", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.Typewriter, "タイプライター", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.SlideUp, "スライドアップ", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.SlideSide, "横スライド", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.ZoomIn, "ズームイン", WorldMvLyricsFamily.Dynamic, 3),
        E(WorldMvLyricsEffect.ZoomOut, "ズームアウト", WorldMvLyricsFamily.Dynamic, 3),
        E(WorldMvLyricsEffect.SpinIn, "回転イン", WorldMvLyricsFamily.Dynamic, 4),
        E(WorldMvLyricsEffect.Wave, "ウェーブ", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.Bounce, "バウンド", WorldMvLyricsFamily.Pop, 4),
        E(WorldMvLyricsEffect.Glitch, "グリッチ", WorldMvLyricsFamily.Digital, 5),
        E(WorldMvLyricsEffect.Neon, "ネオン", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.OutlineDraw, "輪郭描き", WorldMvLyricsFamily.Handmade, 2),
        E(WorldMvLyricsEffect.BlurIn, "ぼかしイン", WorldMvLyricsFamily.Lyrical, 1),
        E(WorldMvLyricsEffect.LongShadow, "ロングシャドウ", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.Vertical, "縦書き", WorldMvLyricsFamily.Japanese, 1),
        E(WorldMvLyricsEffect.Mirror, "ミラー", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.BandCut, "帯カット", WorldMvLyricsFamily.BigType, 4),
        E(WorldMvLyricsEffect.Spotlight, "スポットライト", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.Underline, "下線", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.DropIn, "落下", WorldMvLyricsFamily.Pop, 4),
        E(WorldMvLyricsEffect.BeatPulse, "ビート脈動", WorldMvLyricsFamily.Sync, 4),
        E(WorldMvLyricsEffect.TrackingIn, "字間寄せ", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.GradientSweep, "グラデ走査", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.EchoTrail, "残響", WorldMvLyricsFamily.Emotional, 2),
        E(WorldMvLyricsEffect.Shutter, "シャッター", WorldMvLyricsFamily.Cinema, 4),
        E(WorldMvLyricsEffect.Scatter, "散らし", WorldMvLyricsFamily.Dynamic, 4),
        E(WorldMvLyricsEffect.Flash, "フラッシュ", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.Marquee, "流れ文字", WorldMvLyricsFamily.Editorial, 3),
        E(WorldMvLyricsEffect.Invert, "反転", WorldMvLyricsFamily.BigType, 4),
        E(WorldMvLyricsEffect.Extrude, "立体", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.SizeMix, "大小ミックス", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.VerticalPair, "縦二列", WorldMvLyricsFamily.Japanese, 2),
        E(WorldMvLyricsEffect.ArcPath, "弧", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.WaveRide, "波乗り", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.FrameDraw, "枠描き", WorldMvLyricsFamily.Handmade, 2),
        E(WorldMvLyricsEffect.ShockRing, "衝撃の輪", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.SpeedLines, "集中線", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.Shatter, "砕け", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.ParticleGather, "粒子集め", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.LineMorph, "線の変形", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.FlapBoard, "パタパタ", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.NeonIgnite, "ネオン点灯", WorldMvLyricsFamily.Digital, 4),
        E(WorldMvLyricsEffect.GlitchImpact, "グリッチ衝撃", WorldMvLyricsFamily.Digital, 5),
        E(WorldMvLyricsEffect.SpeechBubble, "吹き出し", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.Marker, "マーカー", WorldMvLyricsFamily.Handmade, 2),
        E(WorldMvLyricsEffect.ScribbleCircle, "落書きの丸", WorldMvLyricsFamily.Handmade, 3),
        E(WorldMvLyricsEffect.LowerThird, "テロップ帯", WorldMvLyricsFamily.Editorial, 1),
        E(WorldMvLyricsEffect.FocusBrackets, "フォーカス枠", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.Constellation, "星座", WorldMvLyricsFamily.Emotional, 2),
        E(WorldMvLyricsEffect.HeartbeatLine, "心電図", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.LightPillar, "光の柱", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.Hanging, "吊り下げ", WorldMvLyricsFamily.Pop, 2),
        E(WorldMvLyricsEffect.WindFlutter, "風になびく", WorldMvLyricsFamily.Lyrical, 2),
        E(WorldMvLyricsEffect.Jelly, "ぷるぷる", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.Domino, "ドミノ", WorldMvLyricsFamily.Pop, 3),
        E(WorldMvLyricsEffect.SlotReel, "スロット", WorldMvLyricsFamily.Digital, 4),
        E(WorldMvLyricsEffect.Confetti, "紙吹雪", WorldMvLyricsFamily.Pop, 4),
        E(WorldMvLyricsEffect.Sparkle, "きらめき", WorldMvLyricsFamily.Emotional, 2),
        E(WorldMvLyricsEffect.OutlineEcho, "輪郭のこだま", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.Ransom, "切り抜き文字", WorldMvLyricsFamily.Handmade, 4),
        E(WorldMvLyricsEffect.BeatChop, "ビート刻み", WorldMvLyricsFamily.Sync, 5),
        E(WorldMvLyricsEffect.PageTurn, "ページめくり", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.MaskRise, "せり上がり", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.StackRows, "積み上げ", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.SplitRule, "分割線", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.TateYoko, "縦中横", WorldMvLyricsFamily.Japanese, 2),
        E(WorldMvLyricsEffect.Tanzaku, "短冊", WorldMvLyricsFamily.Japanese, 1),
        E(WorldMvLyricsEffect.Hanko, "はんこ", WorldMvLyricsFamily.Japanese, 4),
        E(WorldMvLyricsEffect.Makimono, "巻物", WorldMvLyricsFamily.Japanese, 2),
        E(WorldMvLyricsEffect.BigCrop, "大写し", WorldMvLyricsFamily.BigType, 4),
        E(WorldMvLyricsEffect.RepeatRows, "繰り返し行", WorldMvLyricsFamily.BigType, 4),
        E(WorldMvLyricsEffect.TallStretch, "縦伸ばし", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.Sticker, "ステッカー", WorldMvLyricsFamily.Handmade, 3),
        E(WorldMvLyricsEffect.Misprint, "ずれ刷り", WorldMvLyricsFamily.Handmade, 3),
        E(WorldMvLyricsEffect.Boil, "手描きの揺れ", WorldMvLyricsFamily.Handmade, 2),
        E(WorldMvLyricsEffect.ScanReveal, "スキャン", WorldMvLyricsFamily.Digital, 3),
        E(WorldMvLyricsEffect.Breath, "呼吸", WorldMvLyricsFamily.Lyrical, 1),
        E(WorldMvLyricsEffect.CinemaCaption, "映画字幕", WorldMvLyricsFamily.Cinema, 1),
        E(WorldMvLyricsEffect.SingPop, "歌ポップ", WorldMvLyricsFamily.Sync, 3),
        E(WorldMvLyricsEffect.BandWipe, "帯ワイプ", WorldMvLyricsFamily.Sync, 3),
        E(WorldMvLyricsEffect.BounceBall, "弾むボール", WorldMvLyricsFamily.Sync, 3),
        E(WorldMvLyricsEffect.FollowCam, "追いカメラ", WorldMvLyricsFamily.Cinema, 3),
        E(WorldMvLyricsEffect.WordSlam, "叩きつけ", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.BlockReveal, "ブロック出現", WorldMvLyricsFamily.BigType, 3),
        E(WorldMvLyricsEffect.Stairs, "階段", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.Rotor, "回転盤", WorldMvLyricsFamily.Dynamic, 4),
        E(WorldMvLyricsEffect.ZoomThrough, "突き抜け", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.SplitPanels, "分割パネル", WorldMvLyricsFamily.Cinema, 3),
        E(WorldMvLyricsEffect.LineRoute, "線たどり", WorldMvLyricsFamily.Editorial, 2),
        E(WorldMvLyricsEffect.OneByOne, "一文字ずつ", WorldMvLyricsFamily.Sync, 2),
        E(WorldMvLyricsEffect.Crumble, "崩れ", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.Scream, "叫び", WorldMvLyricsFamily.Dynamic, 5),
        E(WorldMvLyricsEffect.StrikeOut, "打ち消し", WorldMvLyricsFamily.Handmade, 3),
        E(WorldMvLyricsEffect.Afterimage, "残像", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.Teardrop, "涙", WorldMvLyricsFamily.Emotional, 1),
        E(WorldMvLyricsEffect.PulseStop, "脈止め", WorldMvLyricsFamily.Sync, 4),
        E(WorldMvLyricsEffect.Swell, "盛り上がり", WorldMvLyricsFamily.Emotional, 3),
        E(WorldMvLyricsEffect.TateFlow, "縦流れ", WorldMvLyricsFamily.Japanese, 1),
        E(WorldMvLyricsEffect.LightBand, "光の帯", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.Parallax, "視差", WorldMvLyricsFamily.Cinema, 2),
        E(WorldMvLyricsEffect.MarginSet, "余白組み", WorldMvLyricsFamily.Editorial, 1),
        E(WorldMvLyricsEffect.Petals, "花びら", WorldMvLyricsFamily.Lyrical, 2),
        E(WorldMvLyricsEffect.InkBloom, "墨のにじみ", WorldMvLyricsFamily.Japanese, 2),
        E(WorldMvLyricsEffect.LetterPaper, "便箋", WorldMvLyricsFamily.Lyrical, 1),
        E(WorldMvLyricsEffect.SnowType, "雪文字", WorldMvLyricsFamily.Lyrical, 1),    };

    private static readonly WorldMvLyricsEffect[] EffectList = Table.Select(i => i.Effect).ToArray();

    private static readonly Dictionary<string, WorldMvLyricsEffect> ByStorageName =
        Table.ToDictionary(i => i.StorageName, i => i.Effect, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every selectable effect, in catalog order (Random is not one).</summary>
    public static IReadOnlyList<WorldMvLyricsEffect> Effects => EffectList;

    /// <summary>The categories, in order (None is not one).</summary>
    public static IReadOnlyList<WorldMvLyricsFamily> Families { get; } =
        Enum.GetValues<WorldMvLyricsFamily>().Where(f => f != WorldMvLyricsFamily.None).ToArray();

    /// <summary>A bit per catalog effect: the mask of an item that allows them all.</summary>
    public static UInt128 AllEffectsMask { get; } = (UInt128.One << Table.Length) - 1;

    private static Info? InfoOf(WorldMvLyricsEffect effect)
    {
        int i = IndexOf(effect);
        return i < 0 ? null : Table[i];
    }

    /// <summary>Position in <see cref="Effects"/>, -1 for Random or an unknown value.</summary>
    public static int IndexOf(WorldMvLyricsEffect effect)
    {
        int i = (int)effect - 1;
        return i >= 0 && i < Table.Length && Table[i].Effect == effect ? i : -1;
    }

    public static bool Contains(UInt128 mask, WorldMvLyricsEffect effect)
    {
        int i = IndexOf(effect);
        return i >= 0 && ((mask >> i) & UInt128.One) != UInt128.Zero;
    }

    /// <summary>How many catalog effects the mask holds.</summary>
    public static int CountOf(UInt128 mask) => (int)UInt128.PopCount(mask & AllEffectsMask);

    /// <summary>The mask of the named effects (unknown names are skipped); null means every effect.</summary>
    public static UInt128 EffectMask(IEnumerable<string>? storageNames)
    {
        if (storageNames == null) return AllEffectsMask;
        UInt128 mask = 0;
        foreach (var name in storageNames)
        {
            int i = IndexOf(Parse(name, WorldMvLyricsEffect.Random));
            if (i >= 0) mask |= UInt128.One << i;
        }
        return mask;
    }

    /// <summary>The stored name ("karaoke_wipe"); "random" for Random.</summary>
    public static string StorageName(WorldMvLyricsEffect effect) => InfoOf(effect)?.StorageName ?? "random";

    /// <summary>The effect a stored name stands for; fallback when the name is unknown or empty.</summary>
    public static WorldMvLyricsEffect Parse(string? name, WorldMvLyricsEffect fallback = WorldMvLyricsEffect.Random)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        var trimmed = name.Trim();
        if (string.Equals(trimmed, "random", StringComparison.OrdinalIgnoreCase)) return WorldMvLyricsEffect.Random;
        return ByStorageName.TryGetValue(trimmed, out var effect) ? effect : fallback;
    }

    /// <summary>Whether a string has the shape of a stored effect name (known or not).</summary>
    public static bool IsStorageNameShape(string? value) => LyricsStagingNames.IsEffectNameShape(value!);

    public static string DisplayName(WorldMvLyricsEffect effect) => InfoOf(effect)?.DisplayName ?? "おまかせ";

    public static WorldMvLyricsFamily FamilyOf(WorldMvLyricsEffect effect) => InfoOf(effect)?.Family ?? WorldMvLyricsFamily.None;

    public static bool IsVerticalEffect(WorldMvLyricsEffect effect) => InfoOf(effect)?.Vertical == true;

    /// <summary>How the effect is scheduled (Random is scheduled like Fade).</summary>
    public static WorldMvLyricsTiming Timing(WorldMvLyricsEffect effect) =>
        (InfoOf(effect) ?? Table[0]).Timing;

    /// <summary>Seconds the effect needs to show a line of this many characters in full.</summary>
    public static float RequiredSeconds(WorldMvLyricsEffect effect, int characterCount)
    {
        var t = Timing(effect);
        float needed = t.Lead + t.PerCharacter * Math.Max(0, characterCount - 1) + t.Span + t.Tail;
        return Math.Max(needed, t.Minimum);
    }

    /// <summary>Seconds a line has on screen: up to the next line's start; unlimited when either is unknown.</summary>
    public static double AvailableSeconds(double start, double next) =>
        double.IsFinite(start) && double.IsFinite(next) && next > start ? next - start : double.PositiveInfinity;

    /// <summary>Characters drawn (text elements that are not white space).</summary>
    public static int CountCharacters(string? text) => StaggerElements(text).Length;

    /// <summary>The drawn elements of a line, one per character (text element), white space left out.</summary>
    public static string[] StaggerElements(string? text)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(text)) return list.ToArray();
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext())
        {
            var element = e.GetTextElement();
            if (!string.IsNullOrWhiteSpace(element)) list.Add(element);
        }
        return list.ToArray();
    }

    /// <summary>Whether a line reads well set vertically: no Latin letters or digits, and not too long.</summary>
    public static bool IsVerticalFriendly(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var ch in text)
            if (ch < 128 && char.IsLetterOrDigit(ch)) return false;
        return CountCharacters(text) <= 24;
    }

    private static readonly Regex Arrows = new(@"[\u2190-\u21FF\u27F0-\u27FF\u2900-\u297F\u2B00-\u2B0F]", RegexOptions.Compiled);
    private static readonly Regex Brackets = new(@"[()（）\[\]［］{}｛｝「」『』【】〔〕〈〉《》<>＜＞]", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"[ \t\u3000]{2,}", RegexOptions.Compiled);

    /// <summary>text with the omitted kinds of characters taken out (runs of spaces they leave collapse to one).</summary>
    public static string OmitText(string? text, WorldMvLyricsOmit omit)
    {
        if (string.IsNullOrEmpty(text) || omit == WorldMvLyricsOmit.None) return text ?? "";
        var result = text;
        if ((omit & WorldMvLyricsOmit.Emoji) != 0) result = RemoveEmoji(result);
        if ((omit & WorldMvLyricsOmit.Brackets) != 0) result = Brackets.Replace(result, "");
        if ((omit & WorldMvLyricsOmit.Arrows) != 0) result = Arrows.Replace(result, "");
        return Spaces.Replace(result, " ");
    }

    private static string RemoveEmoji(string text)
    {
        var sb = new StringBuilder(text.Length);
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext())
        {
            var element = e.GetTextElement();
            int cp = char.ConvertToUtf32(element, 0);
            bool emoji = cp is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF
                         || element.Contains('\uFE0F') || element.Contains('\u200D');
            if (!emoji) sb.Append(element);
        }
        return sb.ToString();
    }

    /// <summary>The text a line draws: its body without the tag, omitted parts out, trimmed.</summary>
    public static string DrawnText(string? line, WorldMvLyricsOmit omit) =>
        OmitText(LyricsTimestamp.Split(line ?? "").Text, omit).Trim();

    /// <summary>Earliest second scribbles (circles, strokes) start, later for longer lines.</summary>
    public static float ScribbleStart(int count) => Math.Min(1.5f, 0.3f + 0.05f * Math.Max(0, count));

    /// <summary>A well-mixed 32-bit hash of a seed and a salt: the same inputs always give the same pick.</summary>
    public static uint Hash(int seed, int salt)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)salt * 0x85EBCA77u;
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }
    }

    /// <summary>The energy band a mood allows (Unknown allows all).</summary>
    private static (int Low, int High) MoodBand(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => (1, 2),
        WorldSongMood.Mellow => (1, 3),
        WorldSongMood.Pop => (2, 4),
        WorldSongMood.Drive => (3, 5),
        WorldSongMood.Intense => (4, 5),
        _ => (1, 5),
    };

    /// <summary>A family needs this many candidates left to narrow the draw.</summary>
    private const int MinFamilyCandidates = 3;

    /// <summary>
    /// Picks the effect for a line and says why: the enabled effects (all when none), vertical ones
    /// out when the line can't be set vertically, then those that fit the time (all when none fit),
    /// the pattern's pool, the mood band and the family (each dropped when it would leave nothing or
    /// too few), then the previous line's effect avoided, and a seeded draw from what is left.
    /// </summary>
    public static WorldMvLyricsPick Explain(int seed, int ordinal, double availableSeconds, int characterCount,
        WorldSongMood mood, bool verticalFriendly, UInt128 enabledMask, UInt128 poolMask,
        WorldMvLyricsEffect previous, WorldMvLyricsFamily family)
    {
        var enabled = EffectList.Where(e => Contains(enabledMask, e)).ToList();
        if (enabled.Count == 0) enabled = EffectList.ToList();
        int enabledCount = enabled.Count;

        bool verticalKept = false;
        if (!verticalFriendly)
        {
            verticalKept = enabled.Any(IsVerticalEffect);
            var flat = enabled.Where(e => !IsVerticalEffect(e)).ToList();
            if (flat.Count > 0) enabled = flat;
        }

        var current = enabled.Where(e => RequiredSeconds(e, characterCount) <= availableSeconds).ToList();
        int fittingCount = current.Count;
        bool fittingFallback = current.Count == 0;
        if (fittingFallback) current = enabled;

        int poolCount = CountOf(poolMask);
        bool poolApplied = false, poolDropped = false;
        if (poolCount > 0)
        {
            var pooled = current.Where(e => Contains(poolMask, e)).ToList();
            if (pooled.Count > 0) { current = pooled; poolApplied = true; }
            else poolDropped = true;
        }

        bool moodApplied = false;
        int moodCount = current.Count;
        if (mood != WorldSongMood.Unknown)
        {
            var (low, high) = MoodBand(mood);
            var banded = current.Where(e => InfoOf(e)!.Energy >= low && InfoOf(e)!.Energy <= high).ToList();
            moodCount = banded.Count;
            if (banded.Count > 0) { current = banded; moodApplied = true; }
        }

        int familyCount = 0;
        bool familyApplied = false;
        if (family != WorldMvLyricsFamily.None)
        {
            var inFamily = current.Where(e => FamilyOf(e) == family).ToList();
            familyCount = inFamily.Count;
            if (inFamily.Count >= MinFamilyCandidates) { current = inFamily; familyApplied = true; }
        }

        bool avoided = false;
        if (previous != WorldMvLyricsEffect.Random && current.Count > 1 && current.Remove(previous)) avoided = true;

        var effect = current[(int)(Hash(seed, ordinal) % (uint)current.Count)];
        return new WorldMvLyricsPick(effect, EffectList.Length, enabledCount, fittingCount, moodCount, moodApplied,
            current.Count, fittingFallback, !verticalFriendly, verticalKept, poolApplied, poolCount, poolDropped,
            avoided, family, familyCount, familyApplied);
    }

    /// <summary>The family a song's lines draw from: seeded among those with enough enabled effects in the mood band.</summary>
    public static WorldMvLyricsFamily FamilyFor(int seed, WorldSongMood mood, UInt128 enabledMask)
    {
        var (low, high) = MoodBand(mood);
        var usable = Families.Where(f => Table.Count(i => i.Family == f && Contains(enabledMask, i.Effect)
                                                           && i.Energy >= low && i.Energy <= high) >= MinFamilyCandidates).ToList();
        return usable.Count == 0 ? WorldMvLyricsFamily.None : usable[(int)(Hash(seed, 9173) % (uint)usable.Count)];
    }

    public static string FamilyDisplayName(WorldMvLyricsFamily family) => family switch
    {
        WorldMvLyricsFamily.Editorial => "誌面",
        WorldMvLyricsFamily.Japanese => "和",
        WorldMvLyricsFamily.BigType => "大きな文字",
        WorldMvLyricsFamily.Pop => "ポップ",
        WorldMvLyricsFamily.Handmade => "手作り",
        WorldMvLyricsFamily.Digital => "デジタル",
        WorldMvLyricsFamily.Cinema => "映画",
        WorldMvLyricsFamily.Sync => "歌に合わせる",
        WorldMvLyricsFamily.Dynamic => "勢い",
        WorldMvLyricsFamily.Emotional => "エモーショナル",
        WorldMvLyricsFamily.Lyrical => "叙情",
        _ => "おまかせ",
    };

    /// <summary>The stored family name ("big_type"); "auto" for None.</summary>
    public static string FamilyStorageName(WorldMvLyricsFamily family) =>
        family == WorldMvLyricsFamily.None ? "auto" : SnakeCase(family.ToString());

    /// <summary>The family a stored name stands for; None for "auto", "mixed" or an unknown name.</summary>
    public static WorldMvLyricsFamily ParseFamily(string? name) =>
        Families.FirstOrDefault(f => string.Equals(FamilyStorageName(f), name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Fonts that suit a family, in order of preference (only usable ones are ever drawn).</summary>
    public static IReadOnlyList<string> RecommendedFonts(WorldMvLyricsFamily family) => family switch
    {
        WorldMvLyricsFamily.Japanese => new[] { "Shippori Mincho", "Zen Old Mincho", "Noto Serif JP" },
        WorldMvLyricsFamily.Handmade => new[] { "Klee One", "Yomogi", "Zen Kurenaido" },
        WorldMvLyricsFamily.Pop => new[] { "Zen Maru Gothic", "M PLUS Rounded 1c", "Kosugi Maru" },
        WorldMvLyricsFamily.BigType or WorldMvLyricsFamily.Dynamic => new[] { "Dela Gothic One", "Reggae One", "RocknRoll One" },
        WorldMvLyricsFamily.Digital => new[] { "DotGothic16" },
        WorldMvLyricsFamily.Lyrical or WorldMvLyricsFamily.Emotional => new[] { "Zen Maru Gothic", "Shippori Mincho" },
        _ => Array.Empty<string>(),
    };

    /// <summary>Font categories (as the font catalog names them) a mood prefers, best first.</summary>
    public static IReadOnlyList<string> PreferredFontCategories(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => new[] { "mincho", "rounded" },
        WorldSongMood.Mellow => new[] { "rounded", "mincho", "gothic" },
        WorldSongMood.Pop => new[] { "rounded", "display", "gothic" },
        WorldSongMood.Drive => new[] { "gothic", "display" },
        WorldSongMood.Intense => new[] { "display", "gothic" },
        _ => new[] { "gothic" },
    };

    private static string SnakeCase(string name) =>
        Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
