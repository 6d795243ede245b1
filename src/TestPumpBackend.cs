/*
 * Drives audio from a clock with no sound device. It prefers the native audio core's clock and
 * falls back to the managed TestPump on the AsioManager singleton. ShouldTryNative checks settings
 * and core availability. Start tries the native clock when allowed; when it is not allowed or
 * fails, Start records a reason and code and starts the managed pump. Stop ends whichever path is
 * running.
 */
using System;

namespace PribeZa;

/// <summary>
/// 時計で回る TestPump backend (音声機器を使わない)。ネイティブ音声コアの時計を使えて開けたときはそれを使い、
/// 使えない・開けなかったときは C# の TestPump へ落とす (落ちた理由は ManagedReason / ManagedCode に残す)
/// </summary>
public sealed class TestPumpBackend : IAudioBackend
{
    public AudioBackendKind Kind => AudioBackendKind.TestPump;
    /// <summary>
    /// Running covers both paths, so Start returns early instead of opening a second pump.
    /// </summary>
    public bool IsRunning => AsioManager.Instance.IsTestPumpRunning || IsNative;
    public bool IsNative => AsioManager.InstanceOrNull?.IsNativeClockActive ?? false;

    // C# の TestPump へ落ちた理由 (ネイティブで動いているときは null)
    public string? ManagedReason { get; private set; }
    public string? ManagedCode { get; private set; }

    // 試験用の失敗注入
    internal const string ForceFailEnv = "CALLETRO_NATIVE_TESTPUMP_FORCE_FAIL";

    internal static bool ShouldTryNative(out string reason, out string code)
    {
        var s = AppSetting.Instance;
        // code is set before each group of checks, so a false return carries "setting_off" for
        // either setting and "core_load_failed" when the bridge is unavailable.
        code = "setting_off";
        if (!s.asioSetting.useNativeAudioCore)
        {
            reason = "ネイティブ音声コアが OFF (useNativeAudioCore=false)";
            return false;
        }
        if (!s.asioSetting.useNativeTestPump)
        {
            reason = "ネイティブの TestPump が OFF (useNativeTestPump=false)";
            return false;
        }
        code = "core_load_failed";
        if (!NativeBridge.NativeAudioCoreBridge.IsAvailable)
        {
            reason = $"ネイティブコアが使えません: {NativeBridge.NativeAudioCoreBridge.UnavailableReason}";
            return false;
        }
        reason = "";
        code = "";
        return true;
    }

    public void Start(AudioBackendStartContext ctx)
    {
        if (IsRunning)
        {
            return;
        }
        var manager = AsioManager.Instance;
        // ネイティブの時計を試す = 使えて開けたときはそれを正とする。
        // 使えない・開けなかったときは C# の TestPump へ落とす
        if (ShouldTryNative(out var reason, out var code))
        {
            var forceFail = System.Environment.GetEnvironmentVariable(ForceFailEnv) == "1";
            if (forceFail)
            {
                reason = $"試験用に失敗させました ({ForceFailEnv}=1)";
                code = "start_failed";
            }
            else if (manager.StartNativeClock(ctx))
            {
                ManagedReason = null;
                ManagedCode = null;
                AsioManager.NativeTrace("TestPump (ネイティブ) 開始: 時計で回るデバイス、音声機器は使わない");
                return;
            }
            else
            {
                reason = manager.NativeClockStartFailure;
                code = "start_failed";
            }
            // Reached only when a native attempt was allowed but failed; a settings or
            // availability refusal falls back without this warning, keeping its reason.
            AppLog.Warn("Audio", $"AudioEngine: ネイティブの TestPump を開始できないので C# の TestPump へ落とします: {reason}");
        }
        ManagedReason = reason;
        ManagedCode = code;
        manager.StartTestPump(ctx);
    }

    public void Stop()
    {
        var manager = AsioManager.InstanceOrNull;
        if (manager == null) return;
        // The native clock is stopped only if active, and StopTestPump is called either way.
        if (manager.IsNativeClockActive) manager.Stop();
        manager.StopTestPump();
    }

    private readonly BackendStatus status = new();
    public BackendStatus Status
    {
        get
        {
            // 時計の枠 (ネイティブの 1 ブロック、無ければ 10ms)
            var sampleRate = AppSetting.Instance.asioSetting.sampleRate;
            // Without a manager the block is sampleRate / 100 frames, e.g. 480 at 48000 Hz.
            var frames = AsioManager.InstanceOrNull?.NativeClockFramesPerBlock ?? sampleRate / 100;
            status.CaptureQuantumFrames = frames;
            status.RenderQuantumFrames = frames;
            // Capture latency, current queue and Xruns are never written here, so they stay at
            // their initial values.
            status.EstimatedRenderLatencyFrames = 0;
            status.QueueTargetFrames = 0;
            status.EffectiveSampleRate = sampleRate;
            status.EventDriven = false;
            return status;
        }
    }
}
