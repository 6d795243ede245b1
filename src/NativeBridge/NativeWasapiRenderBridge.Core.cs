/*
 * Drives the native render sink through its handle. StartCore creates the handle on first use,
 * fills the config from its arguments, then prepares and starts the sink, recording the result
 * code, error text and elapsed time. The diagnostics and waveform reads take gate and stamp Size
 * and Version. WritePcm16 reads the handle once without the lock and hands frames to the core.
 */
using System.Diagnostics;

namespace PribeZa.NativeBridge;

// Opening, diagnostics, waveform reads and PCM writes of the native render sink.
internal sealed partial class NativeWasapiRenderBridge
{
    /// <summary>
    /// Creates the native sink once, prepares it with the given format and sink (0 WASAPI, 1 ASIO,
    /// 2 RTMP, 3 OBS) and starts it. On failure LastError and LastResultCode tell why.
    /// </summary>
    private unsafe bool StartCore(string? deviceId, int sampleRate, int channels, int latencyMs, int ringMs,
        int startThresholdMs, int sinkKind, string? asioDriverName, int asioOutputChannelOffset,
        RtmpStartOptions? rtmp, string? obsChannel)
    {
        // The whole start runs under gate, from creation through prepare and start.
        lock (gate)
        {
            // The stopwatch is read in the finally block, so StartElapsedMs is set for failures as
            // well as successes.
            var sw = Stopwatch.StartNew();
            LastError = "";
            LastResultCode = 0;
            // SinkKind is recorded before anything is tried, so it holds the requested kind even
            // when the start fails.
            SinkKind = sinkKind;
            try
            {
                // An existing handle is reused. Creation happens only while handle is zero.
                if (handle == IntPtr.Zero)
                {
                    int created = NativeAudioCoreInterop.ss_wasapi_render_create(out handle);
                    if (created != 0 || handle == IntPtr.Zero)
                    {
                        // A failed create leaves handle zero, so the next start tries to create it
                        // again.
                        handle = IntPtr.Zero;
                        LastResultCode = created;
                        LastError = $"native render を作れません ({created})";
                        return false;
                    }
                }
                var cfg = new NativeAudioCoreInterop.SsWasapiRenderConfig
                {
                    Size = (uint)sizeof(NativeAudioCoreInterop.SsWasapiRenderConfig),
                    Version = NativeAudioCoreInterop.AbiVersion,
                    SampleRate = sampleRate,
                    Channels = channels,
                    LatencyMs = latencyMs,
                    RingMs = ringMs,
                    StartThresholdMs = startThresholdMs,
                    SinkKind = sinkKind,
                    AsioOutputChannelOffset = asioOutputChannelOffset,
                    AsioAllowDeviceRateConversion = AllowAsioDeviceRateConversion ? 1 : 0,
                };
                // Each string is written into a fixed-size buffer of the config, and null is sent
                // as empty.
                NativeAudioCoreInterop.WriteUtf8(cfg.DeviceId, NativeAudioCoreInterop.DeviceIdLen, deviceId ?? "");
                NativeAudioCoreInterop.WriteUtf8(cfg.AsioDriverName, 512, asioDriverName ?? "");
                // Without RTMP options the URL, key, bitrate and video mode stay zero.
                if (rtmp != null)
                {
                    NativeAudioCoreInterop.WriteUtf8(cfg.RtmpUrl, 512, rtmp.Url ?? "");
                    NativeAudioCoreInterop.WriteUtf8(cfg.RtmpStreamKey, RtmpStreamKeyLen, System.Text.Encoding.UTF8.GetString(rtmp.StreamKey));
                    cfg.RtmpAacBitrate = rtmp.AacBitrate;
                    cfg.RtmpVideoMode = rtmp.BlackVideo ? 1 : 0;
                }
                NativeAudioCoreInterop.WriteUtf8(cfg.ObsChannel, NativeAudioCoreInterop.ObsChannelLen, obsChannel ?? "");
                int rc = NativeAudioCoreInterop.ss_wasapi_render_prepare(handle, &cfg);
                // The key copy on the stack is cleared as soon as the core has taken it.
                new Span<byte>(cfg.RtmpStreamKey, RtmpStreamKeyLen).Clear();
                // Start runs only when prepare returned 0, so rc holds the code of whichever step
                // failed first.
                if (rc == 0) rc = NativeAudioCoreInterop.ss_wasapi_render_start(handle);
                LastResultCode = rc;
                if (rc != 0)
                {
                    // The core's own error text is appended only when non-empty. With rc -5 and no
                    // text, LastError ends at "(-5)".
                    string native = ReadNativeLastErrorLocked();
                    LastError = $"native render を開始できません ({rc}){(native.Length > 0 ? ": " + native : "")}";
                    return false;
                }
                // AppliedStartThresholdMs changes only on a successful start.
                AppliedStartThresholdMs = startThresholdMs;
                return true;
            }
            finally
            {
                StartElapsedMs = sw.ElapsedMilliseconds;
            }
        }
    }

    public unsafe bool TryGetDiagnostics(out NativeAudioCoreInterop.SsWasapiRenderDiagnostics diagnostics)
    {
        diagnostics = default;
        lock (gate)
        {
            // Without a handle this returns false with diagnostics still zeroed.
            if (handle == IntPtr.Zero) return false;
            diagnostics.Size = (uint)sizeof(NativeAudioCoreInterop.SsWasapiRenderDiagnostics);
            diagnostics.Version = NativeAudioCoreInterop.AbiVersion;
            fixed (NativeAudioCoreInterop.SsWasapiRenderDiagnostics* d = &diagnostics)
                return NativeAudioCoreInterop.ss_wasapi_render_get_diagnostics(handle, d) == 0;
        }
    }

    public unsafe bool TryReadWaveform(int track, int windowFrames, long endFrame, bool resetLevel, short[] dest,
        int destCapacity, NativeAudioCoreInterop.SsAudioWaveformEvent[] events, out NativeAudioCoreInterop.SsAudioWaveformInfo info)
    {
        info = default;
        lock (gate)
        {
            if (handle == IntPtr.Zero) return false;
            info.Size = (uint)sizeof(NativeAudioCoreInterop.SsAudioWaveformInfo);
            info.Version = NativeAudioCoreInterop.AbiVersion;
            // capacity is clamped to 0 through dest.Length: 5000 against a 4096-element array
            // becomes 4096, and -1 becomes 0.
            int capacity = Math.Clamp(destCapacity, 0, dest.Length);
            fixed (short* d = dest)
            fixed (NativeAudioCoreInterop.SsAudioWaveformEvent* e = events)
            fixed (NativeAudioCoreInterop.SsAudioWaveformInfo* i = &info)
            {
                // events.Length is sent as the event capacity, and resetLevel goes as 1 or 0.
                try { return NativeAudioCoreInterop.ss_wasapi_render_read_waveform(handle, track, windowFrames, endFrame, resetLevel ? 1 : 0, d, capacity, e, events.Length, i) == 0; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }
    }

    /// <summary>Queues interleaved 16-bit frames; returns the frames taken (fewer when the ring is full).</summary>
    public unsafe int WritePcm16(byte[] interleaved, int frames)
    {
        // A non-positive frame count returns 0 without touching the core.
        if (frames <= 0) return 0;
        // The handle is copied once, so the zero check and the native call use the same value.
        nint h = handle;
        if (h == IntPtr.Zero) return 0;
        fixed (byte* p = interleaved)
        {
            int n = NativeAudioCoreInterop.ss_wasapi_render_write_pcm16(h, (short*)p, frames);
            // A negative result from the core is reported as 0 frames taken.
            return Math.Max(0, n);
        }
    }
}
