/*
 * Runs the monitor role through the native audio core's VST bridge mode via the AsioManager
 * singleton. Start can be forced to fail by an environment variable; otherwise it asks the manager
 * to start and raises the manager's failure text as an exception. Stop stops the manager only
 * while this mode is active. Status reads bridge diagnostics from the manager's native core into
 * one reused BackendStatus and zeroes it when diagnostics cannot be read.
 */
using System;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// モニター役のネイティブ VST / DAW Bridge backend (ネイティブ音声コア)。
/// DAW がつながるまではアプリの時計で回り、DAW がつながれば DAW の時計で回る。
/// </summary>
public sealed class NativeVstMonitorBackend : IAudioBackend
{
    public AudioBackendKind Kind => AudioBackendKind.VstBridge;
    public bool IsRunning => AsioManager.InstanceOrNull?.IsNativeVstActive ?? false;

    // 試験用の失敗注入 (受入テスト用)
    internal const string ForceFailEnv = "CALLETRO_NATIVE_VST_FORCE_FAIL";

    public void Start(AudioBackendStartContext ctx)
    {
        // Only the exact value "1" fails; any other value, or no variable, lets the start proceed.
        if (System.Environment.GetEnvironmentVariable(ForceFailEnv) == "1")
        {
            throw new InvalidOperationException($"試験用に失敗させました ({ForceFailEnv}=1)");
        }
        var manager = AsioManager.Instance;
        if (!manager.StartNativeVst(ctx))
        {
            throw new InvalidOperationException(manager.NativeVstStartFailure);
        }
        AsioManager.NativeTrace("VST モニター (ネイティブ) 開始: DAW がつながるまでアプリの時計で回ります");
    }

    public void Stop()
    {
        var manager = AsioManager.InstanceOrNull;
        // Checking IsNativeVstActive keeps this backend from stopping a manager that is running
        // another mode.
        if (manager != null && manager.IsNativeVstActive)
        {
            manager.Stop();
        }
    }

    internal bool TryGetDiagnostics(out NativeAudioCoreInterop.SsVstBridgeDiagnostics d)
    {
        var core = AsioManager.InstanceOrNull?.NativeCore;
        // Diagnostics are read only when the core exists and is in VST bridge mode; otherwise d is
        // reset to default.
        if (core != null && core.IsVstBridge && core.TryGetVstBridgeDiagnostics(out d))
        {
            return true;
        }
        d = default;
        return false;
    }

    // NativeWasapiMonitorBackend.Status と同じく、診断値を読めないときは前の値を残さない
    private readonly BackendStatus status = new();
    public BackendStatus Status
    {
        get
        {
            var sampleRate = AppSetting.Instance.asioSetting.sampleRate;
            status.EffectiveSampleRate = sampleRate;
            status.EventDriven = true;
            status.Native = true; // ネイティブコアの値を読む
            if (TryGetDiagnostics(out var d))
            {
                status.CaptureQuantumFrames = d.FramesPerBlock;
                status.RenderQuantumFrames = d.FramesPerBlock;
                status.EstimatedCaptureLatencyFrames = d.FramesPerBlock;
                // Render latency is the return queue target rather than one block.
                status.EstimatedRenderLatencyFrames = d.ReturnTargetFrames;
                // DAW が未接続のときは受け取り側の数が意味を持たないので -1 (見積りなし)
                status.QueueCurrentFrames = d.Attached != 0 ? d.ReturnFillFrames : -1;
                status.QueueTargetFrames = d.ReturnTargetFrames;
                status.AllocatedRenderBufferMs = -1;
                status.AllocatedCaptureBufferMs = -1;
                status.Xruns = d.ReturnUnderruns;
                status.OpenedDeviceName = d.Attached == 0
                    ? "DAW 未接続 (アプリの時計)"
                    : $"DAW {d.DawSampleRate}Hz/{d.DawChannels}ch";
                // Mode 1 is reported as the DAW clock; any other value shows as free-run.
                status.OpenedDeviceHow = d.Mode == 1 ? "daw-clock" : "free-run";
            }
            else
            {
                status.CaptureQuantumFrames = 0;
                status.RenderQuantumFrames = 0;
                status.EstimatedCaptureLatencyFrames = 0;
                status.EstimatedRenderLatencyFrames = 0;
                status.QueueCurrentFrames = -1;
                status.QueueTargetFrames = 0;
                status.AllocatedRenderBufferMs = -1;
                status.AllocatedCaptureBufferMs = -1;
                status.Xruns = 0;
                status.OpenedDeviceName = null;
                status.OpenedDeviceHow = null;
            }
            return status;
        }
    }
}
