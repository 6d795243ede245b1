/*
 * Defines the asset ids the app asks the catalog for and maps item kinds and item states to the
 * image and sound ids they need. ImagesFor and SoundsFor feed RequiredFor, and the state overload
 * lets dice choose images by side count through DiceImages. IsValidId is the shape rule Parse
 * applies to every manifest entry. The static arrays gather ids for bulk use. DiceFaces is built
 * from Dice and AllDiceImages spreads DiceFaces, and static fields initialize in declaration
 * order, so DiceFaces must stay above AllDiceImages.
 */
using System.Linq;

namespace PribeZa;

// BACKGROUND: ワールドのアセットの論理ID
//
// WHY: 配布元のファイル名はマニフェスト側で変わりうるので、IDからマニフェストのエントリを引く。
internal static class WorldAssetIds
{
    /// <summary>
    /// Every id string here has to pass IsValidId, or Parse drops the matching manifest entry.
    /// </summary>
    public const string VoiceNote = "world.voice.note";
    public const string VoiceSpeech = "world.voice.speech";

    // 6面ダイスの各面
    public static readonly string[] DiceFaces =
        Enumerable.Range(1, 6).Select(Dice).ToArray();

    public const string CheersMugs = "item.cheers.mugs";
    public const string JukeboxBody = "item.jukebox.body";

    public const string BuzzerUp = "item.buzzer.up";
    public const string BuzzerDown = "item.buzzer.down";

    // 効果音
    public const string SoundStart = "sound.start";                    // ゲーム開始
    public const string SoundBlockBroken = "sound.block_broken";        // ブロックが割れたとき
    public const string SoundPaddleReflected = "sound.paddle_reflected"; // パドルに跳ねたとき
    public const string SoundPongHit = "sound.pong_hit";                // ポン: 打ったとき
    public const string SoundPongGoal = "sound.pong_goal";              // ポン: 得点
    public const string SoundBoardMove = "sound.board_move";
    public const string SoundCheers = "sound.cheers";                   // 乾杯
    public const string SoundGulp = "sound.gulp";
    public const string SoundPour = "sound.pour";
    public const string SoundFanfare = "sound.fanfare";
    public const string SoundGameOver = "sound.game_over";              // ゲームオーバー
    public const string SoundDiceRoll = "sound.dice_roll";              // ダイスをふる
    public const string SoundWhistle = "sound.whistle";
    public const string SoundClick = "sound.click";
    public const string SoundFanfareAlt = "sound.fanfare_alt";
    public const string SoundKnock1 = "sound.knock_1";
    public const string SoundKnock2 = "sound.knock_2";
    public const string SoundKnock3 = "sound.knock_3";
    public const string SoundKnock4 = "sound.knock_4";
    public const string SoundAlarm1 = "sound.alarm_1";
    public const string SoundAlarm2 = "sound.alarm_2";
    public const string SoundAlarm3 = "sound.alarm_3";
    public const string SoundExplosion = "sound.explosion";

    // 6面は各面の画像、本体画像がある面数はその1枚、ほかは無し
    public static System.Collections.Generic.IReadOnlyList<string> DiceImages(int sides) => sides switch
    {
        6 => DiceFaces,
        _ when HasDiceBody(sides) => [DiceBody(sides)],
        _ => System.Array.Empty<string>(),
    };

    /// <summary>
    /// These side counts each have one body image, while 6 uses the face images instead. Example:
    /// DiceImages(20) gives ["item.dice.d20"], and DiceImages(7) gives an empty list.
    /// </summary>
    private static bool HasDiceBody(int sides) => sides is 4 or 8 or 10 or 12 or 20;

    /// <summary>
    /// Clamps out-of-range faces, so Dice(0) is "item.dice.1" and Dice(9) is "item.dice.6".
    /// </summary>
    public static string Dice(int face) => $"item.dice.{System.Math.Clamp(face, 1, 6)}";

    /// <summary>
    /// Does no clamping or check; DiceImages and AllDiceImages only pass counts that HasDiceBody
    /// accepts.
    /// </summary>
    public static string DiceBody(int sides) => $"item.dice.d{sides}";

    // 表示に使う画像
    public static System.Collections.Generic.IReadOnlyList<string> ImagesFor(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Dice => DiceFaces,
        WorldItemKind.Cheers => [CheersMugs],
        WorldItemKind.Jukebox => [JukeboxBody, VoiceNote],
        WorldItemKind.Buzzer => [BuzzerUp, BuzzerDown],
        _ => System.Array.Empty<string>(),
    };

    // ダイスは面数で画像が変わるので state から決める
    public static System.Collections.Generic.IReadOnlyList<string> ImagesFor(WorldItemState item)
    {
        // Dice use the state's side count, and other states fall back to their kind.
        if (item is WorldDiceItemState dice)
            return DiceImages(dice.Sides);
        return ImagesFor(item.Kind);
    }

    // 鳴らす音
    public static System.Collections.Generic.IReadOnlyList<string> SoundsFor(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Breakout => [SoundWhistle, SoundKnock2, SoundKnock3, SoundFanfareAlt, SoundGameOver],
        WorldItemKind.Pong => [SoundWhistle, SoundKnock4, SoundPongGoal],
        WorldItemKind.TicTacToe or WorldItemKind.Othello => [SoundClick, SoundStart, SoundFanfareAlt],
        WorldItemKind.Dice => [SoundDiceRoll],
        WorldItemKind.Roulette => [SoundStart, SoundFanfare],
        WorldItemKind.Buzzer => [SoundClick],
        WorldItemKind.Counter => [SoundClick],
        WorldItemKind.VoiceGraph => [SoundClick, SoundWhistle, SoundKnock1],
        WorldItemKind.CountdownTimer => [SoundAlarm1, SoundAlarm2, SoundAlarm3, SoundExplosion],
        WorldItemKind.CurrentTopic => [SoundFanfare],
        WorldItemKind.Cheers => [SoundCheers, SoundGulp, SoundPour],
        _ => [],
    };

    // ID の形の検査（英数字と - . _ だけ、64文字以内、.. を含まない）
    public static bool IsValidId(string? id) => !string.IsNullOrEmpty(id) && id.Length <= 64
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
        && !id.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// Lists images first, then sounds, without removing duplicates.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> RequiredFor(WorldItemKind kind) =>
        ImagesFor(kind).Concat(SoundsFor(kind));

    /// <summary>
    /// For dice this uses the side-based images, unlike the kind overload, which always gives the
    /// six faces.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> RequiredFor(WorldItemState item) =>
        ImagesFor(item).Concat(SoundsFor(item.Kind));

    // 演出アイテムに使う任意の画像
    public static System.Collections.Generic.IReadOnlyList<string> OptionalImagesFor(WorldItemState item) =>
        item is WorldEffectItemState effect ? WorldEffectSpriteIds.For(effect.Effect) : [];

    // すべてのダイス画像（6面の各面と、本体画像がある面数の本体）
    public static readonly string[] AllDiceImages =
        [.. DiceFaces, .. WorldDiceItemState.SidesChoices.Where(HasDiceBody).Select(DiceBody)];
    /// <summary>
    /// Holds ids not tied to one item kind.
    /// </summary>
    public static readonly string[] Common = [VoiceNote, VoiceSpeech];
    /// <summary>
    /// Lists each of the 23 sound constants above exactly once.
    /// </summary>
    public static readonly string[] AllSounds =
    [
        SoundStart,
        SoundBlockBroken, SoundPaddleReflected, SoundPongHit, SoundPongGoal, SoundBoardMove,
        SoundCheers, SoundGulp, SoundPour, SoundFanfare, SoundGameOver, SoundDiceRoll, SoundWhistle, SoundClick, SoundFanfareAlt,
        SoundKnock1, SoundKnock2, SoundKnock3, SoundKnock4, SoundAlarm1, SoundAlarm2, SoundAlarm3, SoundExplosion,
    ];
}
