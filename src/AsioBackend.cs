/*
 * Adapts the shared AsioManager singleton to IAudioBackend for the ASIO driver. Start and Stop
 * forward directly to the manager. Status refills one reused BackendStatus on every read from the
 * manager's observed buffer size and deadline-miss count, plus the saved ASIO settings.
 */
namespace PribeZa;

/// <summary>
/// 入出力設定 (モニター出力役) で ASIO ドライバを起動する IAudioBackend 実装。
/// 生成・起動・停止・状態取得は AsioManager.Instance の既存契約をそのまま包むだけ — 追加の状態を持たない (キャッシュなしの計算)。
/// </summary>
public sealed class AsioBackend : IAudioBackend
{
    public AudioBackendKind Kind => AudioBackendKind.Asio;
    /// <summary>
    /// The manager also hosts the native WASAPI, VST and clock paths, so ASIO counts as running
    /// only when none of those native modes is active.
    /// </summary>
    public bool IsRunning => AsioManager.Instance.IsRunning && !AsioManager.Instance.IsNativeWasapiActive
        && !AsioManager.Instance.IsNativeVstActive && !AsioManager.Instance.IsNativeClockActive;
    public void Start(AudioBackendStartContext ctx) => AsioManager.Instance.Start(ctx);
    public void Stop() => AsioManager.Instance.Stop();
    private readonly BackendStatus status = new();
    public BackendStatus Status
    {
        get
        {
            var manager = AsioManager.Instance;
            var quantum = manager.ObservedAsioBufferSamples;
            status.CaptureQuantumFrames = quantum;
            status.RenderQuantumFrames = quantum;
            status.EstimatedCaptureLatencyFrames = quantum;
            status.EstimatedRenderLatencyFrames = quantum;
            // -1 marks that no current queue fill is reported for ASIO.
            status.QueueCurrentFrames = -1;
            status.QueueTargetFrames = 0;
            status.EffectiveSampleRate = AppSetting.Instance.asioSetting.sampleRate;
            status.EventDriven = true;
            status.Xruns = manager.ObservedAsioCallbackDeadlineMissCount;
            status.OpenedDeviceName = manager.IsRunning ? AppSetting.Instance.asioSetting.asioDeviceName : null;
            status.OpenedDeviceHow = manager.IsRunning ? "name" : null;
            return status;
        }
    }
}
