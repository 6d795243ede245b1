/*
 * Fits the managed VST/DAW bridge into the monitor backend slot. Start only ensures that the
 * session mixers exist, and Stop does nothing, because the bridge service runs its own stream.
 * Status estimates the queue from settings.
 */
namespace PribeZa;

/// <summary>
/// VST / DAW Bridge の受け口 backend (マネージド)。モニター出力の backend 枠として配線できる。
/// 音声はブリッジが取り出し用キューにためて渡す = キューの数 (EstimatedRenderLatencyFrames) は設定の vstReturnBufferMs から見積もる。
/// </summary>
public sealed class VstBridgeBackend : IAudioBackend
{
    public AudioBackendKind Kind => AudioBackendKind.VstBridge;
    // 動いているかはブリッジの音声の流れで決まる
    public bool IsRunning => PribeZa.VstBridge.VstBridgeService.Instance.IsPrimaryAudioStreaming;
    public void Start(AudioBackendStartContext ctx)
    {
        // ミキサーを用意するだけ (起動・停止はブリッジ自身の流れ)
        SessionManager.Instance.EnsureAudioMixersInitialized();
    }
    public void Stop() { }
    private readonly BackendStatus status = new();
    public BackendStatus Status
    {
        get
        {
            var s = AppSetting.Instance;
            var sampleRate = s.asioSetting.sampleRate;
            status.CaptureQuantumFrames = 0;
            status.RenderQuantumFrames = 0;
            // 取り出しの余分はキューの設定分 (実測値ではない)
            status.EstimatedRenderLatencyFrames = sampleRate > 0
                ? s.sessionSetting.vstReturnBufferMs * sampleRate / 1000
                : 0;
            status.QueueTargetFrames = status.EstimatedRenderLatencyFrames;
            status.EffectiveSampleRate = sampleRate;
            // ブリッジの Push で回る
            status.EventDriven = true;
            return status;
        }
    }
}
