/*
 * Decides when to show a notice that the voice changer makes multi-channel mic input mono.
 */
namespace PribeZa;

/// <summary>
/// ボイスチェンジャーFxをONにしたときの入力がモノラルになることの説明。
/// </summary>
public static class VoiceChangerInputPolicy
{
    /// <summary>
    /// Shown only when ShouldShowMonoNotice returns true.
    /// </summary>
    public const string MonoNoticeText =
        "ボイスチェンジャーFxをONにしているため、マイク入力はモノラルになります";

    /// <summary>ボイスチェンジャーがONで、入力が2チャンネル以上ならモノラルの説明を見せる。</summary>
    public static bool ShouldShowMonoNotice(bool voiceChangerEnabled, int inputChannels) =>
        voiceChangerEnabled && inputChannels >= 2;
}
