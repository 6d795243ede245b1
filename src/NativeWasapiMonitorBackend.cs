/*
 * Opens the monitor role on WASAPI through the native audio core. Start checks two test failure
 * switches, resolves the configured capture and render devices, builds an open request and asks
 * the AsioManager singleton to start. After that it records how each side was chosen and whether
 * it fell back to the OS default, and warns when a configured device was not found. Stop clears
 * that per-start state. Status and the diagnostic helpers read live values from the manager's
 * native core only while it is in WASAPI mode.
 */
using System;
using PribeZa.NativeBridge;
using NAudio.CoreAudioApi;

namespace PribeZa;

/// <summary>
/// モニター役の WASAPI backend (ネイティブ音声コアの WASAPI ドライバ)。
/// 設定のデバイスを解決してネイティブコアで開き、状態はネイティブコアの診断値から読む。
/// 設定のデバイスが見つからず OS 既定で開いたときは警告を出す。
/// </summary>
public sealed class NativeWasapiMonitorBackend : IAudioBackend
{
    public AudioBackendKind Kind => AudioBackendKind.Wasapi;
    public bool IsRunning => AsioManager.InstanceOrNull?.IsNativeWasapiActive ?? false;

    // 試験用の失敗注入 (受入テスト用)
    internal const string ForceFailEnv = "CALLETRO_NATIVE_WASAPI_FORCE_FAIL";
    /// <summary>
    /// Start fails whenever this variable names a file that currently exists.
    /// </summary>
    internal const string ForceFailFileEnv = "CALLETRO_NATIVE_WASAPI_FORCE_FAIL_FILE";

    /// <summary>
    /// Selection summary from the last successful Start, reported as OpenedDeviceHow; null after
    /// Stop or before any start.
    /// </summary>
    private string? openedDeviceHow;

    public void Start(AudioBackendStartContext ctx)
    {
        if (System.Environment.GetEnvironmentVariable(ForceFailEnv) == "1")
        {
            throw new InvalidOperationException($"試験用に失敗させました ({ForceFailEnv}=1)");
        }
        var test = System.Environment.GetEnvironmentVariable(ForceFailFileEnv);
        if (!string.IsNullOrEmpty(test) && System.IO.File.Exists(test))
        {
            throw new InvalidOperationException($"試験用に失敗させました ({ForceFailFileEnv})");
        }
        var wasapi = AppSetting.Instance.monitorAudioSetting.wasapi;
        // ResolveDevice yields a device (null for the OS default path) and a selection tag; the
        // tag "default" later marks a configured device as lost.
        var (capture, captureSel) = WasapiMonitorBackend.ResolveDevice(
            wasapi.captureDeviceId, wasapi.captureDeviceName, DataFlow.Capture);
        var (render, renderSel) = WasapiMonitorBackend.ResolveDevice(
            wasapi.renderDeviceId, wasapi.renderDeviceName, DataFlow.Render);
        var request = new AsioManager.NativeWasapiOpenRequest
        {
            CaptureDeviceId = capture?.ID, // null = OS 既定の経路
            RenderDeviceId = render?.ID,
            BufferMs = Math.Clamp(wasapi.bufferMs, 10, 1000),
            Exclusive = wasapi.exclusiveMode,
        };
        var manager = AsioManager.Instance;
        if (!manager.StartNativeWasapi(ctx, request))
        {
            throw new InvalidOperationException(manager.NativeWasapiStartFailure);
        }
        openedDeviceHow = $"render={renderSel}/capture={captureSel}";
        UsesDefaultRender = render == null;
        UsesDefaultCapture = capture == null;
        // A side counts as lost only when it resolved to "default" while an id or name was
        // configured; an empty configuration opening the default raises no warning.
        var renderLost = renderSel == "default" && (!string.IsNullOrEmpty(wasapi.renderDeviceId) || !string.IsNullOrEmpty(wasapi.renderDeviceName));
        var captureLost = captureSel == "default" && (!string.IsNullOrEmpty(wasapi.captureDeviceId) || !string.IsNullOrEmpty(wasapi.captureDeviceName));
        if (renderLost || captureLost)
        {
            // When both sides are lost, the message names the capture device.
            var name = captureLost ? wasapi.captureDeviceName : wasapi.renderDeviceName;
            var part = renderLost && captureLost ? "入出力" : (captureLost ? "マイク入力" : "モニター出力");
            var warn = $"設定された{part}デバイス「{name}」が見つからないため、" +
                "OS 既定のデバイスで起動しました。設定画面のモニター音声で確認してください。";
            // The warning is raised on a thread-pool thread, so Start returns without waiting on
            // the notification.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => AudioEngine.Instance.NotifyMonitorWarning(warn));
        }
        AsioManager.NativeTrace($"WASAPI モニター (ネイティブ) 開始: sel({openedDeviceHow}) "
            + $"capture='{capture?.FriendlyName ?? "(既定)"}' render='{render?.FriendlyName ?? "(既定)"}'");
    }

    public void Stop()
    {
        var manager = AsioManager.InstanceOrNull;
        if (manager != null && manager.IsNativeWasapiActive)
        {
            manager.Stop();
        }
        openedDeviceHow = null;
        UsesDefaultRender = false;
        UsesDefaultCapture = false;
    }

    // 既定デバイスで開いている側
    internal bool UsesDefaultRender { get; private set; }
    internal bool UsesDefaultCapture { get; private set; }

    // ネイティブコアが取り直しを求めている (端点が使えなくなった) ときに理由を返す
    internal bool TryGetResetRequest(out string reason)
    {
        var core = AsioManager.InstanceOrNull?.NativeCore;
        // Returns false with an empty reason unless the core is in WASAPI mode and has flagged a
        // reset.
        if (core == null || !core.IsWasapi || !core.ResetRequested)
        {
            reason = "";
            return false;
        }
        // For example, LastHresult 0x88890004 gives the hex code followed by its audioclient.h
        // name; an unknown code gets only the hex.
        reason = core.TryGetWasapiDuplexDiagnostics(out var d)
            ? $"端点が使えなくなりました (hr=0x{d.LastHresult:X8}{DescribeHresult(d.LastHresult)})"
            : "端点が使えなくなりました";
        return true;
    }

    // HRESULT に読み方を添える (audioclient.h のコード)
    internal static string DescribeHresult(int hr) => (uint)hr switch
    {
        0x88890004 => " AUDCLNT_E_DEVICE_INVALIDATED: 抜去・無効化・既定の変更",
        0x8889000A => " AUDCLNT_E_DEVICE_IN_USE: 他のアプリが排他で使用中",
        0x88890026 => " AUDCLNT_E_RESOURCES_INVALIDATED",
        0x88890010 => " AUDCLNT_E_SERVICE_NOT_RUNNING",
        _ => "",
    };

    // 状態の値
    internal bool TryGetDuplexDiagnostics(out NativeAudioCoreInterop.SsWasapiDuplexDiagnostics d)
    {
        var core = AsioManager.InstanceOrNull?.NativeCore;
        if (core != null && core.IsWasapi && core.TryGetWasapiDuplexDiagnostics(out d))
        {
            return true;
        }
        d = default;
        return false;
    }

    private readonly BackendStatus status = new();
    public unsafe BackendStatus Status
    {
        get
        {
            var sampleRate = AppSetting.Instance.asioSetting.sampleRate;
            status.EffectiveSampleRate = sampleRate;
            status.EventDriven = true;
            status.Native = true; // ネイティブコアの値を読む
            status.QueueCurrentFrames = -1;
            status.QueueTargetFrames = 0;
            if (TryGetDuplexDiagnostics(out var d))
            {
                status.CaptureQuantumFrames = d.CapturePeriodFrames;
                status.RenderQuantumFrames = d.FramesPerBlock;
                status.EstimatedCaptureLatencyFrames = d.FifoTargetFrames;
                // In render polling mode, latency is the low-water mark plus one block; otherwise
                // it is the whole render buffer.
                status.EstimatedRenderLatencyFrames = d.RenderPolling != 0
                    ? d.RenderLowWaterFrames + d.FramesPerBlock
                    : d.RenderBufferFrames;
                // Frames are converted to milliseconds, e.g. 480 frames at 48000 Hz is 10 ms; a
                // non-positive sample rate gives -1.
                status.AllocatedRenderBufferMs = sampleRate > 0 ? d.RenderBufferFrames * 1000.0 / sampleRate : -1;
                status.AllocatedCaptureBufferMs = sampleRate > 0 ? d.CaptureBufferFrames * 1000.0 / sampleRate : -1;
                status.Xruns = d.RenderDryEvents + d.CaptureUnderruns;
                // Each name is read with a 64-byte limit, and an empty name is shown as "-".
                var renderName = NativeAudioCoreInterop.ReadUtf8(d.RenderName, 64);
                var captureName = NativeAudioCoreInterop.ReadUtf8(d.CaptureName, 64);
                status.OpenedDeviceName = $"{(renderName.Length > 0 ? renderName : "-")} / {(captureName.Length > 0 ? captureName : "-")}";
                status.OpenedDeviceHow = openedDeviceHow;
            }
            else
            {
                // 診断値を読めないときは前の値を残さない
                status.CaptureQuantumFrames = 0;
                status.RenderQuantumFrames = 0;
                status.EstimatedCaptureLatencyFrames = 0;
                status.EstimatedRenderLatencyFrames = 0;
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
