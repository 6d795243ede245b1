/*
 * Drives one native render instance through a handle. Start (with its sinkKind argument),
 * StartRtmp (kind 2) and StartObs (kind 3) all funnel into StartCore. The Stage methods push
 * per-stream and master mix settings as versioned structs, while the setters and diagnostics tune
 * or read the running instance. A bound audio core supplies the mixer and the recording peer
 * names. Methods here that read the handle or the bound core do so under the gate lock, and most
 * return false or an empty value once the handle is zero.
 */
namespace PribeZa.NativeBridge;

internal sealed partial class NativeWasapiRenderBridge : IDisposable
{
    /// <summary>
    /// Serialises every locked native call with Dispose, so stopping and destroying the handle
    /// waits for an in-flight locked call to finish.
    /// </summary>
    private readonly object gate = new();
    private const int RtmpStreamKeyLen = 256;
    private const int RtmpUnusedLatencyMs = 10; // RTMP 経路では参照しない占位値
    /// <summary>
    /// Zero before start and after Dispose; the methods here check it before calling native code.
    /// </summary>
    nint handle;
    /// <summary>
    /// Set only after a successful bind. The unbind paths pass its handle back to native code, and
    /// StartRecording takes its peer names from it.
    /// </summary>
    NativeAudioCoreBridge boundAudioCore;

    internal NativeRecordingCapture StartRecording(int sampleRate, int channels, bool multi)
    {
        // The capture gets the current handle and the bound core's peer names, or null names when
        // no core is bound.
        lock (gate)
            return new NativeRecordingCapture(handle, true, sampleRate, channels, multi,
                boundAudioCore?.BroadcastRecordingPeerNames);
    }

    /// <summary>
    /// Starts empty; here, BindNativeMixer writes it when the native bind returns non-zero.
    /// </summary>
    public string LastError { get; private set; } = "";
    public bool IsRunning
    {
        get
        {
            // Each read calls TryGetDiagnostics again; it is false when that fails, otherwise it
            // compares State with 2.
            var diagnostics = default(NativeAudioCoreInterop.SsWasapiRenderDiagnostics);
            return TryGetDiagnostics(out diagnostics) && diagnostics.State == 2;
        }
    }
    public bool NativeMixActive
    {
        get
        {
            var diagnostics = default(NativeAudioCoreInterop.SsWasapiRenderDiagnostics);
            return TryGetDiagnostics(out diagnostics) && diagnostics.NativeMixActive != 0;
        }
    }

    /// ASIO デバイスでのサンプルレート変換を許可するか。
    public bool AllowAsioDeviceRateConversion { get; set; } = true;

    /// 直近に適用に成功した受信バッファ（ms）。-1 は未適用。
    public int AppliedReceiveBufferMs { get; private set; } = -1;

    /// <summary>
    /// Stays -1 until SetStartThresholdMs succeeds; a failed call keeps the previous value.
    /// </summary>
    public int AppliedStartThresholdMs { get; private set; } = -1;
    /// <summary>
    /// Compared with 2 by SetRtmpPublish and TryGetRtmpDiagnostics, and with 3 by
    /// TryGetObsDiagnostics.
    /// </summary>
    public int SinkKind { get; private set; }
    public long StartElapsedMs { get; private set; }
    public int LastResultCode { get; private set; }

    /// <summary>
    /// Passes neither RTMP options nor an OBS channel; the caller's sinkKind goes to StartCore as
    /// given.
    /// </summary>
    public bool Start(
        string? deviceId,
        int sampleRate,
        int channels,
        int latencyMs,
        int ringMs,
        int startThresholdMs,
        int sinkKind = 0,
        string? asioDriverName = null,
        int asioOutputChannelOffset = 0
    ) =>
        StartCore(deviceId, sampleRate, channels, latencyMs, ringMs, startThresholdMs, sinkKind, asioDriverName, asioOutputChannelOffset, null, null);

    internal sealed class RtmpStartOptions
    {
        public string Url = "";
        /// <summary>
        /// StartRtmp zeroes these bytes after the start attempt, so the same options object needs a
        /// fresh key before reuse.
        /// </summary>
        public byte[] StreamKey = Array.Empty<byte>();
        public int AacBitrate;
        public bool BlackVideo;
    }

    public bool StartRtmp(int sampleRate, int channels, int ringMs, int startThresholdMs, RtmpStartOptions options)
    {
        try
        {
            // The finally wipes options.StreamKey whether StartCore succeeds, fails or throws.
            return StartCore(null, sampleRate, channels, RtmpUnusedLatencyMs,
                ringMs, startThresholdMs, 2, null, 0, options, null);
        }
        finally
        {
            // 管理配列側のストリームキーをゼロ化して残存を避ける
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(options.StreamKey);
        }
    }

    /// OBS 向け sink で開始する。channel は送出先チャンネル名。
    public bool StartObs(int sampleRate, int channels, int ringMs, int startThresholdMs, string channel) =>
        StartCore(null, sampleRate, channels, RtmpUnusedLatencyMs, ringMs,
            startThresholdMs, 3, null, 0, null, channel);

    /// <summary>
    /// The caller must already hold gate, and ReadNativeLastError is the locking wrapper. The
    /// method returns an empty string when there is no handle, when the native call returns
    /// non-zero or when the export is missing. Otherwise it decodes up to MsgLen bytes of UTF-8.
    /// </summary>
    private unsafe string ReadNativeLastErrorLocked()
    {
        if (handle == IntPtr.Zero) return "";
        try
        {
            var err = new NativeAudioCoreInterop.SsAudioErrorInfo
            {
                Size = (uint)sizeof(NativeAudioCoreInterop.SsAudioErrorInfo),
                Version = NativeAudioCoreInterop.AbiVersion,
            };
            if (NativeAudioCoreInterop.ss_wasapi_render_get_last_error(handle, &err) != 0)
                return "";
            return NativeAudioCoreInterop.ReadUtf8(err.Message, NativeAudioCoreInterop.MsgLen);
        }
        catch (EntryPointNotFoundException) { return ""; }  // 旧ネイティブ DLL では空文字を返す
    }

    public string ReadNativeLastError()
    {
        lock (gate)
            return ReadNativeLastErrorLocked();
    }

    public bool SetReceiveBuffer(int milliseconds)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero) return false;
            try
            {
                // AppliedReceiveBufferMs changes only after native code returns 0. A missing
                // export returns false, like a failure, and leaves it unchanged.
                if (NativeAudioCoreInterop.ss_wasapi_render_receive_buffer(handle, milliseconds) != 0) return false;
                AppliedReceiveBufferMs = milliseconds;
                return true;
            }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public bool SetStartThresholdMs(int milliseconds)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero) return false;
            try
            {
                // Same rule as the receive buffer: only a native 0 updates
                // AppliedStartThresholdMs.
                if (NativeAudioCoreInterop.ss_wasapi_render_set_start_threshold_ms(handle, milliseconds) != 0) return false;
                AppliedStartThresholdMs = milliseconds;
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public bool SetWaveformCapture(bool enabled)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return false;
            try
            {
                // Nothing is recorded on this side; the result is only whether native code
                // returned 0.
                return NativeAudioCoreInterop.ss_wasapi_render_set_waveform_capture(
                    handle,
                    enabled ? 1 : 0) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    /// ネイティブ Broadcast mixer を bind する。
    public bool BindNativeMixer(NativeAudioCoreBridge core)
    {
        lock (gate)
        {
            // A null core or a core with a zero handle is rejected before the native call. Passing
            // 1 binds, while the unbind paths pass 0.
            if (handle == IntPtr.Zero || core is null || core.Handle == IntPtr.Zero)
                return false;
            int rc = NativeAudioCoreInterop.ss_wasapi_render_bind_audio(handle, core.Handle, 1);
            if (rc != 0)
            {
                LastError = $"native Broadcast mixer bind 失敗 ({rc})";
                return false;
            }
            // On failure, any previous binding stays recorded, so a later unbind still targets it.
            boundAudioCore = core;
            return true;
        }
    }

    public void UnbindNativeMixer()
    {
        lock (gate)
        {
            // With no native instance, only the recorded core is forgotten.
            if (handle == IntPtr.Zero)
            {
                boundAudioCore = null;
                return;
            }

            try
            {
                // Passes the recorded core's handle, or zero when none is bound. Exceptions are
                // swallowed, and the binding is cleared regardless of the outcome.
                NativeAudioCoreInterop.ss_wasapi_render_bind_audio(
                    handle,
                    boundAudioCore?.Handle ?? IntPtr.Zero,
                    0);
            }
            catch
            {
                // Best-effort unbind.
            }
            boundAudioCore = null;
        }
    }

    public unsafe bool StageSelf(
        bool enabled,
        float gain,
        int delayFrames,
        ChannelStripParams preStrip,
        ChannelStripParams strip,
        bool reverbEnabled,
        float reverbSend,
        float reverbReturnGain,
        float decaySeconds,
        float damping,
        float bandwidth,
        float preDelayMs)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return false;
            // The only stream here that sends a pre-strip; hasPreStrip is true.
            var config = MakeStream(
                enabled, gain, delayFrames, preStrip, true, strip, reverbEnabled,
                reverbSend, reverbReturnGain, decaySeconds, damping, bandwidth, preDelayMs);
            return NativeAudioCoreInterop.ss_wasapi_render_stage_broadcast_self(handle, &config) == 0;
        }
    }

    // followGain を指定したときだけ追従ゲイン（0〜8 に制限、非有限値は 0）を送る。
    public unsafe bool StagePeer(
        int peerIndex,
        bool enabled,
        float gain,
        int delayFrames,
        ChannelStripParams strip,
        bool reverbEnabled,
        float reverbSend,
        float reverbReturnGain,
        float decaySeconds,
        float damping,
        float bandwidth,
        float preDelayMs,
        float? followGain = null)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return false;
            // Peers get a neutral pre-strip flagged as absent. A followGain of 12 is sent as 8 and
            // NaN as 0, while null keeps MakeStream's HasFollowGain 0 and FollowGain 1.
            var config = MakeStream(
                enabled, gain, delayFrames, ChannelStripParams.Neutral, false, strip,
                reverbEnabled, reverbSend, reverbReturnGain, decaySeconds, damping,
                bandwidth, preDelayMs);
            if (followGain is { } followGainValue)
            {
                config.HasFollowGain = 1;
                config.FollowGain = float.IsFinite(followGainValue) ? Math.Clamp(followGainValue, 0f, 8f) : 0f;
            }
            return NativeAudioCoreInterop.ss_wasapi_render_stage_broadcast_peer(
                handle, peerIndex, &config) == 0;
        }
    }

    public unsafe bool StageFollow(int slot, bool enabled, float ratio)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return false;
            // ratio becomes the gain, with no delay, neutral strips and reverb disabled. The
            // decay, damping, bandwidth and pre-delay arguments only complete the struct.
            var config = MakeStream(
                enabled, ratio, 0, ChannelStripParams.Neutral, false,
                ChannelStripParams.Neutral, false, 0f, 0f, 1.8f,
                0.5f,
                0.9f,
                20f);
            return NativeAudioCoreInterop.ss_wasapi_render_stage_broadcast_follow(handle, slot, &config) == 0;
        }
    }

    public unsafe bool StageMaster(
        ChannelStripParams strip,
        int bgmDelayFrames,
        float outputGain,
        bool outputMuted,
        int appDelayFrames)
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return false;
            // The strip is always flagged present, and negative delays are raised to 0, so a
            // bgmDelayFrames of -5 is sent as 0.
            var config = new NativeAudioCoreInterop.SsWasapiBroadcastMasterConfig
            {
                Size = (uint)sizeof(NativeAudioCoreInterop.SsWasapiBroadcastMasterConfig),
                Version = NativeAudioCoreInterop.AbiVersion,
                HasStrip = 1,
                Strip = NativeAudioCoreInterop.SsAudioStripParams.From(strip),
                BgmDelayFrames = Math.Max(0, bgmDelayFrames),
                OutputGain = outputGain,
                OutputMuted = outputMuted ? 1 : 0,
                AppDelayFrames = Math.Max(0, appDelayFrames),
            };
            return NativeAudioCoreInterop.ss_wasapi_render_stage_broadcast_master(handle, &config) == 0;
        }
    }

    private static unsafe NativeAudioCoreInterop.SsWasapiBroadcastStreamConfig MakeStream(
        bool enabled,
        float gain,
        int delayFrames,
        ChannelStripParams preStrip,
        bool hasPreStrip,
        ChannelStripParams strip,
        bool reverbEnabled,
        float reverbSend,
        float reverbReturnGain,
        float decaySeconds,
        float damping,
        float bandwidth,
        float preDelayMs)
    {
        // Negative delayFrames becomes 0, and the strip is always flagged present. The pre-strip
        // is copied either way, but it counts only when hasPreStrip is set. Follow gain is off at
        // 1 unless StagePeer overrides it.
        return new NativeAudioCoreInterop.SsWasapiBroadcastStreamConfig
        {
            Size = (uint)sizeof(NativeAudioCoreInterop.SsWasapiBroadcastStreamConfig),
            Version = NativeAudioCoreInterop.AbiVersion,
            Enabled = enabled ? 1 : 0,
            Gain = gain,
            DelayFrames = Math.Max(0, delayFrames),
            HasPreStrip = hasPreStrip ? 1 : 0,
            HasStrip = 1,
            PreStrip = NativeAudioCoreInterop.SsAudioStripParams.From(preStrip),
            Strip = NativeAudioCoreInterop.SsAudioStripParams.From(strip),
            ReverbEnabled = reverbEnabled ? 1 : 0,
            ReverbSend = reverbSend,
            ReverbReturnGain = reverbReturnGain,
            ReverbDecaySeconds = decaySeconds,
            ReverbDamping = damping,
            ReverbBandwidth = bandwidth,
            ReverbPreDelayMs = preDelayMs,
            HasFollowGain = 0,
            FollowGain = 1f,
        };
    }

    public bool SetRtmpPublish(bool enabled)
    {
        lock (gate)
        {
            // Native code is called only for SinkKind 2, the kind StartRtmp requests; otherwise
            // the method returns false straight away.
            if (handle == IntPtr.Zero || SinkKind != 2)
                return false;
            try
            {
                return NativeAudioCoreInterop.ss_wasapi_render_rtmp_set_publish(
                    handle, enabled ? 1 : 0) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public unsafe bool TryGetRtmpDiagnostics(
        out NativeAudioCoreInterop.SsRtmpSinkDiagnostics diagnostics)
    {
        lock (gate)
        {
            // The header is filled before any check, so the out value carries Size and Version
            // even when the method returns false.
            diagnostics = new NativeAudioCoreInterop.SsRtmpSinkDiagnostics
            {
                Size = (uint)sizeof(NativeAudioCoreInterop.SsRtmpSinkDiagnostics),
                Version = NativeAudioCoreInterop.AbiVersion,
            };
            if (handle == IntPtr.Zero || SinkKind != 2)
                return false;
            try
            {
                fixed (NativeAudioCoreInterop.SsRtmpSinkDiagnostics* data = &diagnostics)
                    return NativeAudioCoreInterop.ss_wasapi_render_get_rtmp_diagnostics(handle, data) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public unsafe bool TryGetObsDiagnostics(
        out NativeAudioCoreInterop.SsObsSinkDiagnostics diagnostics)
    {
        lock (gate)
        {
            diagnostics = new NativeAudioCoreInterop.SsObsSinkDiagnostics
            {
                Size = (uint)sizeof(NativeAudioCoreInterop.SsObsSinkDiagnostics),
                Version = NativeAudioCoreInterop.AbiVersion,
            };
            // OBS diagnostics require SinkKind 3, the kind StartObs requests; the header is
            // already set as in the RTMP variant.
            if (handle == IntPtr.Zero || SinkKind != 3)
                return false;
            try
            {
                fixed (NativeAudioCoreInterop.SsObsSinkDiagnostics* data = &diagnostics)
                    return NativeAudioCoreInterop.ss_wasapi_render_get_obs_diagnostics(handle, data) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero)
                return;
            // Teardown runs in order: unbind, stop, destroy. Each step has its own catch, so a
            // throw in one step does not skip the rest. Clearing the handle at the end makes a
            // repeated Dispose return early.
            if (boundAudioCore is not null)
            {
                try
                {
                    NativeAudioCoreInterop.ss_wasapi_render_bind_audio(
                        handle,
                        boundAudioCore.Handle,
                        0);
                }
                catch
                {
                    // Best-effort shutdown: native stop/destroy below is authoritative.
                }
                boundAudioCore = null;
            }
            try
            {
                NativeAudioCoreInterop.ss_wasapi_render_stop(handle);
            }
            catch
            {
                // Best-effort cleanup during disposal.
            }
            try
            {
                NativeAudioCoreInterop.ss_wasapi_render_destroy(handle);
            }
            catch
            {
                // Best-effort cleanup during disposal.
            }
            handle = IntPtr.Zero;
        }
    }
}
