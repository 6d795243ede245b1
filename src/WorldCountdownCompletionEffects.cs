/*
 * Converts countdown-completion sounds between the enum, stored name strings and Japanese display
 * labels, and checks stored emote identifiers against a fixed set. Enum values without a listed
 * case store as "none" and show as 無音, while unknown strings parse to whatever fallback the caller
 * passes.
 */
namespace PribeZa;

/// <summary>カウントダウンが終わったときの効果音と絵文字。保存できるよう、それぞれ名前で表す。</summary>
internal static class WorldCountdownCompletionEffects
{
    /// <summary>
    /// Lists the five sound values in a fixed order; each one round-trips through SoundStorage and
    /// ParseSound.
    /// </summary>
    public static readonly WorldCountdownCompletionSound[] Sounds =
    [
        WorldCountdownCompletionSound.None,
        WorldCountdownCompletionSound.Alarm1,
        WorldCountdownCompletionSound.Alarm2,
        WorldCountdownCompletionSound.Alarm3,
        WorldCountdownCompletionSound.Explosion
    ];

    /// <summary>このアプリで受け取れる絵文字の識別子。</summary>
    private static readonly HashSet<string> EmoteIds = new(StringComparer.Ordinal)
    {
        "none", "ok", "ng", "heart", "laugh", "cry", "applause", "raise_hand", "surprise", "question",
        "fanfare", "sparkle", "money", "mute_mask", "bomb",
        "cyalume_red", "cyalume_orange", "cyalume_yellow", "cyalume_green", "cyalume_blue", "cyalume_purple", "cyalume_pink"
    };

    /// <summary>
    /// None and any unlisted enum value fall into the default arm and store as "none".
    /// </summary>
    public static string SoundStorage(WorldCountdownCompletionSound sound) => sound switch
    {
        WorldCountdownCompletionSound.Alarm1 => "alarm_1",
        WorldCountdownCompletionSound.Alarm2 => "alarm_2",
        WorldCountdownCompletionSound.Alarm3 => "alarm_3",
        WorldCountdownCompletionSound.Explosion => "explosion",
        _ => "none"
    };

    public static string SoundLabel(WorldCountdownCompletionSound sound) => sound switch
    {
        WorldCountdownCompletionSound.Alarm1 => "アラーム1",
        WorldCountdownCompletionSound.Alarm2 => "アラーム2",
        WorldCountdownCompletionSound.Alarm3 => "アラーム3",
        WorldCountdownCompletionSound.Explosion => "爆発音",
        _ => "無音"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, unlike ParseEmote; for example "Alarm_1" or " alarm_1"
    /// returns the fallback.
    /// </summary>
    public static WorldCountdownCompletionSound ParseSound(string value, WorldCountdownCompletionSound fallback) => value switch
    {
        "none" => WorldCountdownCompletionSound.None,
        "alarm_1" => WorldCountdownCompletionSound.Alarm1,
        "alarm_2" => WorldCountdownCompletionSound.Alarm2,
        "alarm_3" => WorldCountdownCompletionSound.Alarm3,
        "explosion" => WorldCountdownCompletionSound.Explosion,
        _ => fallback
    };

    /// <summary>絵文字の識別子。今のアプリにないものなら<paramref name="fallback"/>を返す。</summary>
    public static string ParseEmote(string value, string fallback)
    {
        // Null becomes empty, and input is trimmed and lower-cased, so " Heart " is accepted as
        // "heart"; empty input is not in the set, so it yields the fallback.
        var v = (value ?? "").Trim().ToLowerInvariant();
        return EmoteIds.Contains(v) ? v : fallback;
    }
}
