/*
 * Lists the effects used when the displayed world picture switches. It maps each effect to a fixed
 * storage name and a Japanese display label. Concrete holds the 30 real effects in UI order. All
 * puts Random in front of them for selection lists. Random itself is resolved by ChooseRandom,
 * which picks from Concrete without Cut. StorageName and Parse convert to and from persisted text,
 * while Progress and Ease turn timestamps into an eased animation position.
 */
namespace PribeZa;

/// <summary>
/// ワールドピクチャーの表示を切り替えるときの演出。
/// </summary>
internal enum WorldVisualTransition : byte
{
    Cut,
    CrossFade,
    WipeFromLeft,
    WipeFromRight,
    WipeFromTop,
    WipeFromBottom,
    SlideFromLeft,
    SlideFromRight,
    SlideFromTop,
    SlideFromBottom,
    PushLeft,
    PushRight,
    PushUp,
    PushDown,
    ZoomIn,
    ZoomOut,
    RotateClockwise,
    RotateCounterClockwise,
    Iris,
    Dissolve,
    FadeThroughBlack,
    FadeThroughWhite,
    DiagonalWipeFromTopLeft,
    DiagonalWipeFromTopRight,
    SplitHorizontal,
    SplitVertical,
    BlindsHorizontal,
    BlindsVertical,
    Checkerboard,
    FlipHorizontal,
    Random,
    /// <summary>
    /// None shares Cut's value, so lookups and comparisons treat the two identically, and
    /// StorageName(None) returns "cut".
    /// </summary>
    None = Cut,
}

/// <summary>
/// The default value of this struct has null names. StorageName and DisplayName rely on that for
/// values with no entry.
/// </summary>
internal readonly record struct WorldVisualTransitionChoice(
    WorldVisualTransition Value,
    string StorageName,
    string DisplayName);

/// <summary>演出の指定値と、保存用の名前・表示名の対応。保存名は英数字に固定する。</summary>
internal static class WorldVisualTransitions
{
    /// <summary>具体的な30種類。この順をUIとランダム候補の原本にする。</summary>
    public static readonly IReadOnlyList<WorldVisualTransitionChoice> Concrete =
    [
        new(WorldVisualTransition.Cut, "cut", "カット（演出なし）"),
        new(WorldVisualTransition.CrossFade, "crossfade", "クロスフェード"),
        new(WorldVisualTransition.WipeFromLeft, "wipe_left", "ワイプ（左から）"),
        new(WorldVisualTransition.WipeFromRight, "wipe_right", "ワイプ（右から）"),
        new(WorldVisualTransition.WipeFromTop, "wipe_top", "ワイプ（上から）"),
        new(WorldVisualTransition.WipeFromBottom, "wipe_bottom", "ワイプ（下から）"),
        new(WorldVisualTransition.SlideFromLeft, "slide_left", "スライドイン（左から）"),
        new(WorldVisualTransition.SlideFromRight, "slide_right", "スライドイン（右から）"),
        new(WorldVisualTransition.SlideFromTop, "slide_top", "スライドイン（上から）"),
        new(WorldVisualTransition.SlideFromBottom, "slide_bottom", "スライドイン（下から）"),
        new(WorldVisualTransition.PushLeft, "push_left", "プッシュ（左へ）"),
        new(WorldVisualTransition.PushRight, "push_right", "プッシュ（右へ）"),
        new(WorldVisualTransition.PushUp, "push_up", "プッシュ（上へ）"),
        new(WorldVisualTransition.PushDown, "push_down", "プッシュ（下へ）"),
        new(WorldVisualTransition.ZoomIn, "zoom_in", "ズームイン"),
        new(WorldVisualTransition.ZoomOut, "zoom_out", "ズームアウト"),
        new(WorldVisualTransition.RotateClockwise, "rotate_cw", "回転イン（時計回り）"),
        new(WorldVisualTransition.RotateCounterClockwise, "rotate_ccw", "回転イン（反時計回り）"),
        new(WorldVisualTransition.Iris, "iris", "アイリス（円形に開く）"),
        new(WorldVisualTransition.Dissolve, "dissolve", "ディゾルブ（格子）"),
        new(WorldVisualTransition.FadeThroughBlack, "fade_black", "暗転して切り替え"),
        new(WorldVisualTransition.FadeThroughWhite, "fade_white", "白転して切り替え"),
        new(WorldVisualTransition.DiagonalWipeFromTopLeft, "diagonal_tl", "斜めワイプ（左上から）"),
        new(WorldVisualTransition.DiagonalWipeFromTopRight, "diagonal_tr", "斜めワイプ（右上から）"),
        new(WorldVisualTransition.SplitHorizontal, "split_horizontal", "中央から左右へ開く"),
        new(WorldVisualTransition.SplitVertical, "split_vertical", "中央から上下へ開く"),
        new(WorldVisualTransition.BlindsHorizontal, "blinds_horizontal", "横ブラインド"),
        new(WorldVisualTransition.BlindsVertical, "blinds_vertical", "縦ブラインド"),
        new(WorldVisualTransition.Checkerboard, "checkerboard", "チェッカーボード"),
        new(WorldVisualTransition.FlipHorizontal, "flip_horizontal", "横フリップ")
    ];

    /// <summary>
    /// All has 31 entries with Random first. Storage names are all distinct, so Parse has exactly
    /// one match per name.
    /// </summary>
    public static readonly IReadOnlyList<WorldVisualTransitionChoice> All = [
        new(WorldVisualTransition.Random, "random", "（ランダム）"),
        .. Concrete
    ];

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below Concrete. It holds 29
    /// values: Random is not in Concrete and Cut is excluded.
    /// </summary>
    private static readonly WorldVisualTransition[] randomCandidates = Concrete
        .Where(choice => choice.Value != WorldVisualTransition.Cut)
        .Select(choice => choice.Value)
        .ToArray();

    /// <summary>
    /// FirstOrDefault returns the default struct when nothing matches, so an undefined value such
    /// as (WorldVisualTransition)200 gets a null name and falls back to "crossfade".
    /// </summary>
    public static string StorageName(WorldVisualTransition transition) =>
        All.FirstOrDefault(choice => choice.Value == transition).StorageName ?? "crossfade";

    /// <summary>
    /// Same lookup as StorageName. Undefined values fall back to the crossfade label.
    /// </summary>
    public static string DisplayName(WorldVisualTransition transition) =>
        All.FirstOrDefault(choice => choice.Value == transition).DisplayName ?? "クロスフェード";

    public static WorldVisualTransition Parse(string? value, WorldVisualTransition fallback)
    {
        // Matching is ordinal and case-sensitive with no trimming, so "Cut" or " cut" returns
        // fallback.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        foreach (var choice in All)
        {
            if (string.Equals(choice.StorageName, value, StringComparison.Ordinal))
            {
                return choice.Value;
            }
        }
        return fallback;
    }

    /// <summary>カット以外の具体的な演出から1つ選ぶ。</summary>
    public static WorldVisualTransition ChooseRandom(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Next(n) returns an index from 0 to n-1, so each of the 29 candidates is equally likely.
        return randomCandidates[random.Next(randomCandidates.Length)];
    }

    /// <summary>
    /// False for Random and for any undefined value.
    /// </summary>
    public static bool IsConcrete(WorldVisualTransition transition) =>
        Concrete.Any(choice => choice.Value == transition);

    /// <summary>開始時刻と長さから進行度を0.0〜1.0で決める。</summary>
    public static double Progress(long startedUnixMs, int durationMilliseconds, long unixNowMs)
    {
        // A missing start time or a non-positive duration counts as already finished, so the new
        // picture appears at once.
        if (startedUnixMs <= 0 || durationMilliseconds <= 0)
        {
            return 1.0;
        }
        // Example: start 1000, duration 400, now 1200 gives 200/400 = 0.5. A now before the start
        // gives a negative value, clamped to 0, and anything past the end is clamped to 1.
        return Math.Clamp((unixNowMs - startedUnixMs) / (double)durationMilliseconds, 0.0, 1.0);
    }

    /// <summary>始点と終点の速度を落とす滑らか補間。</summary>
    public static double Ease(double progress)
    {
        progress = Math.Clamp(progress, 0.0, 1.0);
        // This is smoothstep, 3p² − 2p³, with zero slope at both ends. For example, 0.25 maps to
        // 0.0625 × 2.5 = 0.15625, and 0.5 maps to 0.5.
        return progress * progress * (3.0 - 2.0 * progress);
    }
}
