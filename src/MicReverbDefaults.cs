/*
 * Holds the default reverb send. A saved send of 0 with reverb off is replaced by that default,
 * and any other saved value is kept.
 */
namespace PribeZa
{
    static class MicReverbDefaults
    {
        // リバーブのセンド量の既定値。
        public const float Send = 0.5f;

        // savedSend は以前の保存値。リバーブがオフかつ0の場合だけ Send へ移行する。
        public static float MigrateSavedSend(bool reverbEnabled, float savedSend)
            => !reverbEnabled && savedSend == 0f ? Send : savedSend;
    }
}
