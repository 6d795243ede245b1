namespace PribeZa;

/// <summary>
/// マネージドミキサーをアクティブなコンシューマとして登録してよいかの判定。
/// コンシューマによって駆動されるドレインを持つ <see cref="OutputDeviceQueue"/> だけが登録できる
/// （ミキサーはキューの容量で反圧する — 上限を持たないキューでは反圧が効かず上に貯まり続ける）。
/// Native と WASAPI はミキサー自身のワーカーが満たすため、bm_audio_mix をアクティブなコンシューマとして
/// 登録するのはマネージド WASAPI の時だけでよい。
/// </summary>
internal static class BroadcastMixerRouting
{
    /// <param name="broadcastRunning">BroadcastPipeline が再生中（= マネージド WASAPI がドレインする）</param>
    /// <param name="nativeMixerActive">ネイティブミキサーが稼働中（= ミキサーが自分のワーカーで NativeQueue に書く）</param>
    internal static bool HasManagedConsumer(bool broadcastRunning, bool nativeMixerActive)
        => broadcastRunning && !nativeMixerActive;

    /// <summary>
    /// HardLimitDropPolicy：<paramref name="queuedSamples"/> が <paramref name="hardLimitSamples"/> を
    /// 超えた分だけを捨てる（超えていなければ 0 で、呼び出し側はマネージド側の
    /// <see cref="OutputDeviceQueue"/> で反圧する）。上限が 0 以下なら捨てない。
    /// </summary>
    internal static int GetHardQueueDropSamples(int queuedSamples, int hardLimitSamples)
        => hardLimitSamples > 0 && queuedSamples > hardLimitSamples
            ? queuedSamples - hardLimitSamples
            : 0;
}
