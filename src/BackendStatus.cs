/*
 * Mutable status record; each backend shown keeps one instance and rewrites it on every Status
 * read, so a held reference is overwritten by later reads.
 */
namespace PribeZa;

/// <summary>
/// backend の状態の値 (量子・遅延の見積り・キュー・Xrun・開いたデバイス)。各 backend は同じインスタンスを書き換えて返す
/// </summary>
public sealed class BackendStatus
{
    public int CaptureQuantumFrames;
    public int RenderQuantumFrames;
    public int EstimatedCaptureLatencyFrames;
    public int EstimatedRenderLatencyFrames;
    public int QueueCurrentFrames;
    public int QueueTargetFrames;
    public int EffectiveSampleRate;
    public bool EventDriven;
    public bool Native;
    public long Xruns;
    public string? OpenedDeviceName;
    public string? OpenedDeviceHow;
    // -1 = 見積りなし
    public double AllocatedRenderBufferMs = -1;
    public double AllocatedCaptureBufferMs = -1;
    public int AppliedReceiveBufferMs = -1;
}
