/*
 * Wraps a native audio core behind one managed object. A static, cached probe decides whether the
 * DLL can be used at all; an Open variant then creates a native handle, fills a versioned prepare
 * config and passes it to PrepareAndQuery, which copies the device's actual buffer size, rate,
 * channel counts and latencies into properties. After open, Start and Stop run the device, while
 * thin methods stage settings, move interleaved float buffers and read diagnostics, most returning
 * false, 0 or a negative code when no handle is open. recordingGate serializes Close against
 * recording, follow-PCM, PLC waveform and VST bridge calls.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using PribeZa.NativeBridge;
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

/// <summary>
/// C++ ネイティブ オーディオコア (SyncueAudioCore.dll) への薄いマネージ ラッパー。
/// C# 側の担当は制御のみ (デバイス open、Ch 別ストリップ等の設定反映、レイテンシ取得、終了) で、
/// 音声バッファの処理はネイティブ側が受け持つ。
/// ネイティブ DLL が見つからない / ABI 不一致なら IsAvailable が false になる。
/// </summary>
internal sealed partial class NativeAudioCoreBridge : IDisposable
{
    /// <summary>
    /// Set by failing open, start and VST attach calls, combining the native return code with the
    /// native last-error text when one is available. Nothing in this class clears it on a later
    /// success, so it is only meaningful right after a call has returned false.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>実デバイスの製品名 (native がデバイスから解決する)。open 後に入る。</summary>
    public string DeviceName { get; private set; } = "";

    // native 録音のピア名表。名前はコールバックの外で引けるようにここに持つ。
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<(int slot, ulong generation), string> RecordingPeerNames = new();

    /// <summary>
    /// A second table keyed the same way as RecordingPeerNames, by slot and generation, kept apart
    /// from the first.
    /// </summary>
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<(int slot, ulong generation), string> BroadcastRecordingPeerNames = new();

    /// <summary>
    /// The generation arrives as long and is cast to ulong for the key, so -1 becomes
    /// ulong.MaxValue. TryAdd keeps the first name stored for a key and silently ignores any later
    /// name for the same slot and generation.
    /// </summary>
    internal void RegisterRecordingPeerName(int slot, long generation, string name)
    {
        RecordingPeerNames.TryAdd((slot, (ulong)generation), name);
    }

    // native 録音の開始。
    internal NativeRecordingCapture StartRecording(int sampleRate, int channels, bool multi)
    {
        // Taking recordingGate keeps Close from destroying the native instance while the capture
        // object is being built around the current handle value. If the bridge is not open, the
        // capture receives IntPtr.Zero.
        lock (recordingGate)
        {
            return new NativeRecordingCapture(handle, false, sampleRate, channels, multi, RecordingPeerNames);
        }
    }

    /// <summary>
    /// Pointer to the native instance. IntPtr.Zero means closed, and almost every method returns
    /// early on it. It is written by ss_audio_create and cleared only by CloseCore or by a failed
    /// create.
    /// </summary>
    private IntPtr handle;
    /// <summary>
    /// True only after ss_audio_start succeeded and until Stop; it lets Stop skip the native stop
    /// when the device never started, and CloseCore relies on that when it calls Stop.
    /// </summary>
    private bool started;
    /// <summary>
    /// Lock that orders the handle's lifetime against recording, follow-PCM, PLC waveform capture
    /// and VST bridge calls; Close takes it too, so none of those calls runs while the instance is
    /// being destroyed.
    /// </summary>
    private readonly object recordingGate = new();

    /// <summary>
    /// Exposed read-only through PlcRepairDetailsUnsupported.
    /// </summary>
    private bool plcRepairDetailsUnavailable;

    private bool burstHoldTotalsUnavailable;

    private bool plcRepairCountsUnavailable;

    /// <summary>
    /// Latched true the first time ss_audio_set_plc_waveform_capture turns out to be missing from
    /// the DLL, so later calls return false without calling into the DLL again.
    /// </summary>
    private bool plcWaveformUnavailable;

    /// <summary>
    /// Raw native pointer for other bridge classes. A copy taken before Close keeps its old nonzero
    /// value after the native instance has been destroyed, so holders must not use it past Close.
    /// </summary>
    internal IntPtr Handle => handle;

    /// <summary>
    /// Filled only when the availability probe fails: a readable reason here, a short code below,
    /// and the DLL's reported version only on an ABI mismatch.
    /// </summary>
    public static string? UnavailableReason { get; private set; }
    public static string? UnavailableCode { get; private set; }
    public static uint? UnavailableAbi { get; private set; }
    /// <summary>
    /// Tri-state cache for IsAvailable: null until the first read, then fixed for the rest of the
    /// process. The probe is not locked, so two first readers may both call into the DLL.
    /// </summary>
    private static bool? available;

    /// <summary>
    /// native DSP (BGM の速度・ピッチ処理 / ボーカルキャンセル) を差す。
    /// 環境変数で無効化されているか、コアが使えないか、プローブに失敗したら managed のまま。
    /// 戻り値はどちらの経路になったかの文言。
    /// </summary>
    public static string InstallBgmDsp()
    {
        // The environment override is checked first, so it wins even when the native core is
        // usable; only the exact value "1" counts, any other value falls through.
        if (Environment.GetEnvironmentVariable("SYNCUE_BGM_DSP_MANAGED") == "1")
            return "managed (SYNCUE_BGM_DSP_MANAGED=1)";
        // Reading IsAvailable runs the one-time DLL probe if it has not run yet; the cached reason
        // is embedded in the returned text.
        if (!IsAvailable)
            return $"managed (native core unavailable: {UnavailableReason})";
        // The probe reports its failure reason through why, which ends up in the returned text
        // instead of an exception.
        if (NativeBgmDsp.TryProbe(out var why))
        {
            // The two factory delegates are assigned only after a successful probe; every managed
            // return path above leaves them exactly as they were.
            BgmSpeedPitchProcessor.NativeFactory = NativeBgmDsp.CreateSpeedPitch;
            VocalCancelFilter.NativeFactory = NativeBgmDsp.CreateVocalCancel;
            return "native";
        }
        return $"managed ({why})";
    }

    /// <summary>ネイティブ DLL が存在し ABI が一致しているか。初回参照時に判定して覚える。</summary>
    public static bool IsAvailable
    {
        get
        {
            // Once set, the cached result is returned without touching the DLL again, including a
            // cached false.
            if (available.HasValue)
                return available.Value;
            try
            {
                // This is the first call into the DLL, so a missing DLL surfaces right here as
                // DllNotFoundException and is caught below.
                uint v = ss_audio_abi_version();
                // Exact equality is required: a DLL reporting any other version, older or newer,
                // is treated as unusable and its version is kept in UnavailableAbi.
                if (v != AbiVersion)
                {
                    UnavailableReason = $"ABI 版が違う (DLL {v} / アプリ 115)";
                    UnavailableCode = "abi_mismatch";
                    UnavailableAbi = v;
                    available = false;
                }
                else
                {
                    available = true;
                }
            }
            catch (DllNotFoundException)
            {
                // Reached when the DLL cannot be located or loaded by name; the code "dll_missing"
                // distinguishes this from an ABI mismatch for callers that branch on
                // UnavailableCode.
                UnavailableReason = "SyncueAudioCore.dll が見つかりません";
                UnavailableCode = "dll_missing";
                available = false;
            }
            catch (Exception ex)
            {
                // Any other load failure, for example a DLL built for another processor
                // architecture, is recorded with the exception message and the code "load_failed".
                UnavailableReason = ex.Message;
                UnavailableCode = "load_failed";
                available = false;
            }
            return available.Value;
        }
    }

    /// <summary>
    /// Derived from handle alone; a failed prepare calls Close, so a failed Open leaves this false.
    /// </summary>
    public bool IsOpen => handle != IntPtr.Zero;
    public bool IsStarted => started;

    public int FramesPerBuffer { get; private set; }
    public int SampleRate { get; private set; }
    public int OutputChannels { get; private set; }
    public int CaptureChannels { get; private set; }
    /// <summary>open したデバイスの種類 (0 = ASIO, 1 = WASAPI, 2 = VST ブリッジ, 3 = クロック)。</summary>
    public int DeviceKind { get; private set; }
    /// <summary>
    /// DeviceKind values: 0 ASIO, 1 WASAPI, 2 VST bridge, 3 clock, as set by PrepareAndQuery from
    /// the Open variant used.
    /// </summary>
    public bool IsWasapi => DeviceKind == 1;
    public bool IsVstBridge => DeviceKind == 2;

    public bool IsClock => DeviceKind == 3;

    /// <summary>
    /// Because CloseCore resets DeviceKind to 0, this also reads true while nothing is open; check
    /// IsOpen alongside it.
    /// </summary>
    public bool IsAsio => DeviceKind == 0;

    /// <summary>
    /// Captured once at open from ss_audio_tx_channels, with non-positive results stored as 0.
    /// ReadTxBlocks uses it to bound frames to the destination array; TxChannels below queries the
    /// DLL live instead.
    /// </summary>
    public int OpenedTxChannels { get; private set; }

    /// <summary>
    /// These come from the device capability query. Every Open closes first and CloseCore zeroes
    /// them, so they stay 0 when ss_audio_query_caps fails.
    /// </summary>
    public int DeviceInputLatencyFrames { get; private set; }
    public int DeviceOutputLatencyFrames { get; private set; }
    public int DeviceMinBufferFrames { get; private set; }
    public int DeviceMaxBufferFrames { get; private set; }
    public int DevicePreferredBufferFrames { get; private set; }

    /// <summary>
    /// AudioSetting から native デバイス (ASIO) を open する。チャンネルオフセットは設定値をそのまま流す。
    /// </summary>
    public unsafe bool Open(AppSetting.AsioSetting asio, int bgmRingMs = 0)
    {
        // The static probe's reason is reused as the error text, with a generic message only if no
        // reason was recorded.
        if (!IsAvailable)
        {
            LastError = UnavailableReason ?? "ネイティブコアが使えません";
            return false;
        }
        // Closing first releases any previous native instance and zeroes the derived properties,
        // so a re-open never mixes old and new device facts.
        Close();
        // The native create writes the new instance pointer straight into the handle field.
        int rc = ss_audio_create(out handle);
        if (rc != 0)
        {
            LastError = $"ss_audio_create 失敗 ({rc})";
            // Forcing the handle back to zero keeps the bridge closed even if the failed create
            // wrote something into it.
            handle = IntPtr.Zero;
            return false;
        }
        // Size and Version let the native side check that it is reading the struct layout it
        // expects. Channel offsets are forwarded from the setting unchanged, unlike the other Open
        // variants which force them to 0.
        var cfg = new SsAudioPrepareConfig
        {
            Size = (uint)sizeof(SsAudioPrepareConfig),
            Version = AbiVersion,
            SampleRate = asio.sampleRate,
            RequestedBufferSize = 0,
            MonitorInputChannel = 0,
            OutputChannels = asio.playChannels,
            SupportsTimeInfo = 0,
            MainWindowHandle = 0,
            InputChannelOffset = asio.inputChannelOffset,
            OutputChannelOffset = asio.outputChannelOffset,
            BgmRingMs = bgmRingMs,
            SendChannels = asio.sendMixerChannels,
            TxRingMs = 0,
        };
        // The ASIO driver name is written as UTF-8 into the 64-byte DriverName field of the
        // config.
        WriteUtf8(cfg.DriverName, 64, asio.asioDeviceName);
        cfg.InputChannels = asio.micChannels;
        cfg.AllowDeviceRateConversion = asio.allowDeviceRateConversion ? 1 : 0;
        // A preferred device rate is sent only when rate conversion is allowed; a negative setting
        // is clamped, so -1 gives 0 and 48000 stays 48000, and with conversion disallowed the
        // field is always 0.
        cfg.PreferredDeviceSampleRate = asio.allowDeviceRateConversion ? Math.Max(0, asio.deviceSampleRate) : 0;
        // cfg lives on this method's stack, so its address stays valid for the synchronous prepare
        // call. Device kind 0 marks ASIO.
        return PrepareAndQuery(&cfg, asio.playChannels, 0);
    }

    /// <summary>WASAPI デュプレックスで open。</summary>
    public unsafe bool OpenWasapi(AppSetting.AsioSetting asio, string captureDeviceId, string renderDeviceId, int bufferMs, int bgmRingMs = 0, bool exclusive = false)
    {
        // Same availability, close and create sequence as Open; only the config contents differ.
        if (!IsAvailable)
        {
            LastError = UnavailableReason ?? "ネイティブコアが使えません";
            return false;
        }
        Close();
        int rc = ss_audio_create(out handle);
        if (rc != 0)
        {
            LastError = $"ss_audio_create 失敗 ({rc})";
            handle = IntPtr.Zero;
            return false;
        }
        var cfg = new SsAudioPrepareConfig
        {
            Size = (uint)sizeof(SsAudioPrepareConfig),
            Version = AbiVersion,
            SampleRate = asio.sampleRate,
            RequestedBufferSize = 0,                 // WASAPI は WasapiBufferMs を使う
            MonitorInputChannel = 0,
            OutputChannels = asio.playChannels,
            SupportsTimeInfo = 0,
            MainWindowHandle = 0,
            InputChannelOffset = 0,
            OutputChannelOffset = 0,
            BgmRingMs = bgmRingMs,
            SendChannels = asio.sendMixerChannels,
            TxRingMs = 0,
            InputChannels = asio.micChannels,
            DeviceKind = 1,
            WasapiExclusive = exclusive ? 1 : 0,
            WasapiBufferMs = bufferMs > 0 ? bufferMs : 0,
        };
        // Null device ids become empty strings before being written into the fixed
        // WasapiDuplexIdLen-byte fields.
        WriteUtf8(cfg.CaptureDeviceId, WasapiDuplexIdLen, captureDeviceId ?? "");
        WriteUtf8(cfg.RenderDeviceId, WasapiDuplexIdLen, renderDeviceId ?? "");
        // Device kind 1 marks WASAPI for IsWasapi and TryGetWasapiDuplexDiagnostics.
        return PrepareAndQuery(&cfg, asio.playChannels, 1);
    }

    /// <summary>VST 中継ブリッジで open。</summary>
    public bool OpenVstBridge(AppSetting.AsioSetting asio, int framesPerBlock, int bgmRingMs = 0) => OpenBridgeDevice(asio, framesPerBlock, bgmRingMs,
        2);

    /// <summary>
    /// Same path as OpenVstBridge with device kind 3. Clock devices pass the check in
    /// TryGetVstBridgeDiagnostics but are rejected by every VST attach, detach and stem method,
    /// which require IsVstBridge.
    /// </summary>
    public bool OpenClock(AppSetting.AsioSetting asio, int framesPerBlock, int bgmRingMs = 0)
        => OpenBridgeDevice(asio, framesPerBlock, bgmRingMs,
            3);

    // OpenVstBridge / OpenClock の共通本体。
    private unsafe bool OpenBridgeDevice(AppSetting.AsioSetting asio, int framesPerBlock, int bgmRingMs, int deviceKind)
    {
        // Shared body for the bridge and clock kinds; it repeats the availability, close and
        // create steps of the other Open variants.
        if (!IsAvailable)
        {
            LastError = UnavailableReason ?? "ネイティブコアが使えません";
            return false;
        }
        Close();
        int rc = ss_audio_create(out handle);
        if (rc != 0)
        {
            LastError = $"ss_audio_create 失敗 ({rc})";
            handle = IntPtr.Zero;
            return false;
        }
        var cfg = new SsAudioPrepareConfig
        {
            Size = (uint)sizeof(SsAudioPrepareConfig),
            Version = AbiVersion,
            SampleRate = asio.sampleRate,
            RequestedBufferSize = framesPerBlock > 0 ? framesPerBlock : 0,  // 要求周期 = DAW のブロック長
            MonitorInputChannel = 0,
            OutputChannels = asio.playChannels,
            SupportsTimeInfo = 0,
            MainWindowHandle = 0,
            InputChannelOffset = 0,
            OutputChannelOffset = 0,
            BgmRingMs = bgmRingMs,
            SendChannels = asio.sendMixerChannels,
            TxRingMs = 0,
            InputChannels = asio.micChannels,
            DeviceKind = deviceKind,
        };
        // deviceKind is forwarded so PrepareAndQuery records 2 or 3 as given by the caller.
        return PrepareAndQuery(&cfg, asio.playChannels, deviceKind);
    }

    /// <summary>
    /// Prepares the freshly created instance and then copies what the device actually granted into
    /// this object's properties. It assumes handle has just been created by an Open variant.
    /// </summary>
    private unsafe bool PrepareAndQuery(SsAudioPrepareConfig* cfg, int playChannels, int deviceKind)
    {
        int rc = ss_audio_prepare(handle, cfg);
        if (rc != 0)
        {
            // The native error text is read before Close, because Close zeroes the handle and
            // ReadLastError returns an empty string once the handle is zero.
            LastError = $"ss_audio_prepare 失敗 ({rc}): {ReadLastError()}";
            // Closing destroys the half-prepared instance, so a failed prepare leaves nothing
            // open.
            Close();
            return false;
        }
        // DeviceKind is recorded only after a successful prepare, so kind-gated methods keep
        // rejecting calls until the device is really prepared.
        DeviceKind = deviceKind;

        var caps = new SsAsioDeviceCaps { Size = (uint)sizeof(SsAsioDeviceCaps), Version = AbiVersion };
        // A failed capability query is not fatal: open still succeeds, and the buffer size, name
        // and latency properties keep the values Close just gave them.
        if (ss_audio_query_caps(handle, &caps) == 0)
        {
            FramesPerBuffer = caps.ActualBufferSize;
            SampleRate = (int)caps.ActualSampleRate;
            // When native reports no resolved output count, the requested channel count is used,
            // so a reported 0 with 8 requested channels gives OutputChannels 8.
            OutputChannels = caps.ResolvedOutputCount > 0 ? caps.ResolvedOutputCount : playChannels;
            // The driver name comes back as UTF-8 bytes of NameLen and is decoded into DeviceName.
            DeviceName = ReadUtf8(caps.DriverName, NameLen);
            DeviceInputLatencyFrames = caps.InputLatency;
            DeviceOutputLatencyFrames = caps.OutputLatency;
            DeviceMinBufferFrames = caps.MinBufferSize;
            DeviceMaxBufferFrames = caps.MaxBufferSize;
            DevicePreferredBufferFrames = caps.PreferredBufferSize;
        }
        // native が採用した捕獲チャンネル数。取れなければ 1。
        int capCh = ss_audio_capture_channels(handle);
        // A non-positive report is stored as 1, so -1 or 0 from native both give one capture
        // channel.
        CaptureChannels = capCh > 0 ? capCh : 1;
        int txCh = ss_audio_tx_channels(handle);
        // Non-positive transmit channel counts are stored as 0.
        OpenedTxChannels = txCh > 0 ? txCh : 0;
        return true;
    }

    /// <summary>
    /// Returns false without calling native when not open. started is not checked first, so a
    /// second Start calls ss_audio_start again.
    /// </summary>
    public bool Start()
    {
        if (handle == IntPtr.Zero) return false;
        int rc = ss_audio_start(handle);
        if (rc != 0)
        {
            LastError = $"ss_audio_start 失敗 ({rc}): {ReadLastError()}";
            return false;
        }
        // started is set only on success, which is what Stop relies on to decide whether to call
        // the native stop.
        started = true;
        return true;
    }

    public void Stop()
    {
        // A no-op unless the bridge is open and a Start succeeded; started is cleared whatever
        // ss_audio_stop does.
        if (handle == IntPtr.Zero || !started) return;
        ss_audio_stop(handle);
        started = false;
    }

    public void Close()
    {
        // Taking recordingGate makes Close wait for any recording, follow-PCM or VST call holding
        // the lock before the instance is destroyed.
        lock (recordingGate)
        {
            CloseCore();
        }
    }

    private void CloseCore()
    {
        // Calling Close more than once is harmless because the second call finds the handle
        // already zero.
        if (handle == IntPtr.Zero) return;
        // Stopping before destroying means ss_audio_stop always runs on a live instance.
        Stop();
        ss_audio_destroy(handle);
        // Zeroing the handle right after destroy makes every later call short-circuit instead of
        // passing a dangling pointer.
        handle = IntPtr.Zero;
        FramesPerBuffer = 0;
        CaptureChannels = 0;
        OpenedTxChannels = 0;
        DeviceInputLatencyFrames = DeviceOutputLatencyFrames = 0;
        DeviceMinBufferFrames = DeviceMaxBufferFrames = DevicePreferredBufferFrames = 0;
        // Resetting DeviceKind to 0 drops any VST or WASAPI gating until the next open.
        DeviceKind = 0;
        DeviceName = "";
    }

    /// <summary>
    /// Dispose only closes; the bridge can be opened again afterwards.
    /// </summary>
    public void Dispose() => Close();

    // ------------------------------------------------------------------
    // ランタイム設定
    // ------------------------------------------------------------------

    /// <summary>出力ゲイン/ミュートを設定。</summary>
    public void SetOutputGain(float gain, bool muted)
    {
        if (handle == IntPtr.Zero) return;
        // Mute is passed as a separate 1/0 flag next to the gain rather than folded into the gain
        // value.
        ss_audio_set_output_gain(handle, gain, muted ? 1 : 0);
    }

    /// <summary>モニターゲインを Stage。</summary>
    public unsafe void SetMonitorGain(float gain, bool muted)
    {
        if (handle == IntPtr.Zero) return;
        // The monitor gain travels in a runtime config that is staged, with the monitor input
        // channel fixed at 0.
        var cfg = new SsAudioRuntimeConfig
        {
            Size = (uint)sizeof(SsAudioRuntimeConfig),
            Version = AbiVersion,
            Gain = gain,
            Muted = muted ? 1 : 0,
            MonitorInputChannel = 0,
        };
        ss_audio_stage_runtime_config(handle, &cfg);
    }

    /// <summary>mic / local ストリップを Stage。</summary>
    public unsafe bool SetStrip(int target, ChannelStripParams p)
    {
        if (handle == IntPtr.Zero) return false;
        // The managed strip parameters are converted into the native layout by
        // SsAudioStripParams.From before staging.
        var sp = SsAudioStripParams.From(p);
        return ss_audio_stage_strip_params(handle, target, &sp) == 0;
    }

    /// <summary>プレイヤースロットのストリップを Stage。</summary>
    public unsafe bool ConfigurePeer(int peerIndex, bool enabled, int channels, float gain,
        int targetQueueFrames, bool plcEnabled, int alignDelayFrames = 0,
        bool autoTune = false, float allowedUnderrunPerSec = 0f, bool autoUseGuard = true, int drainMode = 0,
        bool autoRescue = false, int autoExtraMs = 0, bool autoHoldShrink = false)
    {
        // Returns false without touching native when not open; the follow-up settings below run
        // only when the main configure succeeds.
        if (handle == IntPtr.Zero) return false;
        // Out-of-range values are clamped before crossing: a negative align delay becomes 0, a
        // negative underrun allowance becomes 0, and drainMode is forced into 0..2, so 5 becomes 2
        // and -1 becomes 0. The other fields are passed as given.
        var cfg = new SsAudioPeerConfig
        {
            Size = (uint)sizeof(SsAudioPeerConfig),
            Version = AbiVersion,
            Enabled = enabled ? 1 : 0,
            Channels = channels,
            Gain = gain,
            TargetQueueFrames = targetQueueFrames,
            AlignDelayFrames = alignDelayFrames < 0 ? 0 : alignDelayFrames,
            AutoTune = autoTune ? 1 : 0,
            AllowedUnderrunPerSec = allowedUnderrunPerSec < 0f ? 0f : allowedUnderrunPerSec,
            AutoUseGuard = autoUseGuard ? 1 : 0,
            DrainMode = drainMode < 0 ? 0 : (drainMode > 2 ? 2 : drainMode),
            PlcEnabled = plcEnabled ? 1 : 0,
        };
        var ok = ss_audio_peer_configure(handle, peerIndex, &cfg) == 0;
        if (ok)
        {
            // Both follow-up settings are read from the global AppSetting at call time, so a
            // changed setting only reaches native on the next ConfigurePeer. The predictive mode
            // on the next line is clamped to 0..2 before sending.
            ss_audio_peer_capture_minimum(handle, peerIndex, AppSetting.Instance.sessionSetting.minimumPeerAsioBuffer ? 1 : 0);
            // 旧 DLL で API が無ければ native 既定のまま。
            try { ss_audio_peer_adaptive_mode(handle, peerIndex, Math.Clamp(AppSetting.Instance.sessionSetting.predictiveBufferMode, 0, 2)); }
            catch (EntryPointNotFoundException) { }
            // The auto-mode result is ignored; the method's return value reflects only the main
            // configure call.
            SetPeerAutoMode(peerIndex, autoRescue, autoExtraMs, autoHoldShrink);
        }
        return ok;
    }

    /// <summary>
    /// Returns false both when not open and when the DLL lacks the entry point, so callers cannot
    /// tell the two apart.
    /// </summary>
    public bool SetPeerAutoMode(int peerIndex, bool autoRescue, int extraMs, bool holdShrink)
    {
        if (handle == IntPtr.Zero) return false;
        try { return ss_audio_peer_auto_mode(handle, peerIndex, autoRescue ? 1 : 0, extraMs, holdShrink ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool ReadPeerAuto(int peerIndex, double[] values)
    {
        // The array must hold at least 26 values, and success means native reported exactly 26. A
        // 30-element array passes 30 as capacity and still succeeds only on 26.
        if (handle == IntPtr.Zero || values.Length < 26) return false;
        try
        {
            // Pinning keeps the managed array from moving while native writes into it.
            fixed (double* v = values)
            {
                return ss_audio_peer_auto_read(handle, peerIndex, v, values.Length) == 26;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool ReadAdaptiveBuffer(int peerIndex, double[] values)
    {
        // Same contract as ReadPeerAuto with 10 values: the array must hold at least 10 and native
        // must report exactly 10.
        if (handle == IntPtr.Zero || values.Length < 10) return false;
        try
        {
            fixed (double* v = values)
            {
                return ss_audio_peer_adaptive_read(handle, peerIndex, v, values.Length) == 10;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool ReadBufferEstimate(int peerIndex, double[] values)
    {
        // Same contract with 8 values: the array must hold at least 8 and native must report
        // exactly 8.
        if (handle == IntPtr.Zero || values.Length < 8) return false;
        try
        {
            fixed (double* v = values)
            {
                return ss_audio_peer_buffer_estimate(handle, peerIndex, v, values.Length) == 8;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public void StageMonitorRoute(bool native)
    {
        if (handle == IntPtr.Zero) return;
        // The route choice is passed as a 1/0 flag and staged on the native side.
        ss_audio_stage_monitor_route(handle, native ? 1 : 0);
    }

    public void SetLocalAlignDelay(int frames)
    {
        if (handle == IntPtr.Zero) return;
        // Negative delays are sent as 0 frames.
        ss_audio_set_local_align_delay(handle, frames < 0 ? 0 : frames);
    }

    public void SetBgmAlignDelay(int frames)
    {
        if (handle == IntPtr.Zero) return;
        // Negative delays are sent as 0 frames, as for the local align delay.
        ss_audio_set_bgm_align_delay(handle, frames < 0 ? 0 : frames);
    }

    public void ResetPeer(int peerIndex)
    {
        if (handle == IntPtr.Zero) return;
        // Only the one peer slot is reset; other peers are untouched.
        ss_audio_peer_reset(handle, peerIndex);
    }

    /// <summary>
    /// Read-only view of plcRepairDetailsUnavailable for other bridge code.
    /// </summary>
    internal bool PlcRepairDetailsUnsupported => plcRepairDetailsUnavailable;

    public unsafe int ReadPeerDiagnostics(SsAudioPeerDiagnostics[] dest)
    {
        // A closed bridge, a null array or an empty array returns 0 without calling native.
        if (handle == IntPtr.Zero || dest == null || dest.Length == 0) return 0;
        // Every element is stamped with Size and Version, not only the first, before the whole
        // array is handed over.
        for (int i = 0; i < dest.Length; i++)
        {
            dest[i].Size = (uint)sizeof(SsAudioPeerDiagnostics);
            dest[i].Version = AbiVersion;
        }
        fixed (SsAudioPeerDiagnostics* d = dest)
        {
            // The native count comes back unsigned and is cast to int as the number of filled
            // entries.
            return (int)ss_audio_get_peer_diagnostics(handle, d, (uint)dest.Length);
        }
    }

    public unsafe bool TryReadPeerStripMeters(int peerIndex, out SsAudioPeerStripMeters meters)
    {
        meters = default;
        // A negative peer index is rejected here, before native sees it; meters stays default on
        // every false return.
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        meters.Size = (uint)sizeof(SsAudioPeerStripMeters);
        meters.Version = AbiVersion;
        fixed (SsAudioPeerStripMeters* m = &meters)
        {
            try { return ss_audio_get_peer_strip_meters(handle, peerIndex, m) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public bool SetRecordingSelfPreFader(bool preFader)
    {
        if (handle == IntPtr.Zero) return false;
        // Passes 1 for pre-fader and 0 otherwise; false also when the DLL lacks the entry point.
        try { return ss_audio_set_recording_self_source(handle, preFader ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryReadPeerArrivals(int peerIndex, SsAudioPeerArrival[] dest, out SsAudioPeerArrivalInfo info)
    {
        info = default;
        // info is stamped with Size and Version only after the checks pass, so on early failure it
        // stays entirely default.
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        info.Size = (uint)sizeof(SsAudioPeerArrivalInfo);
        info.Version = AbiVersion;
        fixed (SsAudioPeerArrival* d = dest)
        fixed (SsAudioPeerArrivalInfo* i = &info)
        {
            // dest.Length is passed as the capacity, so native writes at most that many arrival
            // records.
            try { return ss_audio_read_peer_arrivals(handle, peerIndex, d, dest.Length, i) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public bool ResetPeerArrivalAnchor(int peerIndex)
    {
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        // Negative peer indexes are rejected before native sees them.
        try { return ss_audio_reset_peer_arrival_anchor(handle, peerIndex) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Returns -1 when closed or when the DLL lacks the entry point; otherwise the native count of
    /// events after afterSeq is returned, with the newest sequence reported through latestSeq.
    /// </summary>
    public unsafe int ReadPlcEvents(ulong afterSeq, SsAudioPlcEvent[] dest, out ulong latestSeq)
    {
        latestSeq = 0;
        if (handle == IntPtr.Zero) return -1;
        // A local receives the sequence so its address can be taken directly; an out parameter
        // would need pinning.
        ulong latest = 0;
        try
        {
            fixed (SsAudioPlcEvent* d = dest)
            {
                int n = ss_audio_read_plc_events(handle, afterSeq, d, dest.Length, &latest);
                latestSeq = latest;
                return n;
            }
        }
        catch (EntryPointNotFoundException) { return -1; }
    }

    public bool SetPlcCapture(bool enabled)
    {
        if (handle == IntPtr.Zero) return false;
        // Passes the flag as 1/0; false also when the entry point is missing.
        try { return ss_audio_set_plc_capture(handle, enabled ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public bool SetPlcWaveformCapture(bool enabled)
    {
        // Runs under recordingGate, and a missing entry point latches plcWaveformUnavailable so
        // the DLL is not asked again.
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero || plcWaveformUnavailable) return false;
            try { return ss_audio_set_plc_waveform_capture(handle, enabled ? 1 : 0) == 0; }
            catch (EntryPointNotFoundException)
            {
                plcWaveformUnavailable = true;
                return false;
            }
        }
    }

    public bool SetWaveformCapture(bool enabled)
    {
        if (handle == IntPtr.Zero) return false;
        // Passes the flag as 1/0; false also when the entry point is missing.
        try { return ss_audio_set_waveform_capture(handle, enabled ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryReadWaveform(int track, int windowFrames, long endFrame, bool resetLevel, short[] dest, int destCapacity,
        SsAudioWaveformEvent[] events, out SsAudioWaveformInfo info)
    {
        info = default;
        if (handle == IntPtr.Zero) return false;
        info.Size = (uint)sizeof(SsAudioWaveformInfo);
        info.Version = AbiVersion;
        // The capacity handed to native is clamped to 0..dest.Length, so 5000 requested with a
        // 4096-element array sends 4096, and -1 sends 0.
        int capacity = Math.Clamp(destCapacity, 0, dest.Length);
        fixed (short* d = dest)
        fixed (SsAudioWaveformEvent* e = events)
        fixed (SsAudioWaveformInfo* i = &info)
        {
            // events.Length is passed as the event capacity, and resetLevel travels as 1/0.
            try { return ss_audio_read_waveform(handle, track, windowFrames, endFrame, resetLevel ? 1 : 0, d, capacity, e, events.Length, i) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadPlcSnapshot(int peerIndex, int type, float[] dest, out SsAudioPlcSnapshotInfo info)
    {
        info = default;
        // Negative peer indexes are rejected before native sees them; dest.Length is the capacity.
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        info.Size = (uint)sizeof(SsAudioPlcSnapshotInfo);
        info.Version = AbiVersion;
        fixed (float* d = dest)
        fixed (SsAudioPlcSnapshotInfo* i = &info)
        {
            try { return ss_audio_read_plc_snapshot(handle, peerIndex, type, d, dest.Length, i) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe int ReadBroadcastPeerDiagnostics(SsAudioPeerDiagnostics[] dest)
    {
        // Returns 0 when closed, for an empty array, and when the DLL lacks the entry point.
        if (handle == IntPtr.Zero || dest.Length == 0) return 0;
        // As in ReadPeerDiagnostics, every element is stamped before the call.
        for (int i = 0; i < dest.Length; i++)
        {
            dest[i].Size = (uint)sizeof(SsAudioPeerDiagnostics);
            dest[i].Version = AbiVersion;
        }
        try
        {
            fixed (SsAudioPeerDiagnostics* d = dest)
            {
                return (int)ss_audio_get_broadcast_peer_diagnostics(handle, d, (uint)dest.Length);
            }
        }
        catch (EntryPointNotFoundException) { return 0; }
    }

    /// <summary>
    /// プレイヤー音声の per-peer リバーブ設定。
    /// </summary>
    public unsafe bool SetPeerReverb(int peerIndex, bool enabled, float send, float returnGain,
        float decaySeconds, float damping, float bandwidth, float preDelayMs)
    {
        if (handle == IntPtr.Zero) return false;
        // All reverb fields are passed through unchanged; only the enabled flag is converted to
        // 1/0.
        var cfg = new SsAudioPeerReverb
        {
            Size = (uint)sizeof(SsAudioPeerReverb),
            Version = AbiVersion,
            Enabled = enabled ? 1 : 0,
            Send = send,
            ReturnGain = returnGain,
            DecaySeconds = decaySeconds,
            Damping = damping,
            Bandwidth = bandwidth,
            PreDelayMs = preDelayMs,
        };
        return ss_audio_stage_peer_reverb(handle, peerIndex, &cfg) == 0;
    }

    /// <summary>プレイヤー音声の per-peer ストリップを Stage。</summary>
    public unsafe bool SetPeerStrip(int peerIndex, ChannelStripParams p)
    {
        if (handle == IntPtr.Zero) return false;
        // Uses the same SsAudioStripParams conversion as SetStrip, addressed by peer index instead
        // of a strip target.
        var sp = SsAudioStripParams.From(p);
        return ss_audio_stage_peer_strip(handle, peerIndex, &sp) == 0;
    }

    // ------------------------------------------------------------------
    // レーン mix バス
    // ------------------------------------------------------------------

    public unsafe void SetLane(int lane, float volume, bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // SsAudioLaneConfig.Make builds the native config from the volume and enabled flag.
        var cfg = SsAudioLaneConfig.Make(volume, enabled);
        ss_audio_stage_lane_config(handle, lane, &cfg);
    }

    /// <summary>レーンへ書く。戻り値は受理フレーム数。</summary>
    public unsafe int WriteLane(int lane, float[] interleaved, int frames)
    {
        // frames counts frames of interleaved samples, not floats. The return value is the frame
        // count native accepted, which can be fewer than frames.
        if (handle == IntPtr.Zero || interleaved == null || frames <= 0) return 0;
        fixed (float* p = interleaved)
        {
            return ss_audio_lane_write(handle, lane, p, frames);
        }
    }

    public unsafe int WriteMonitorTone(float[] interleaved, int frames)
    {
        // Same pattern as WriteLane: 0 when closed, null or non-positive frames, otherwise the
        // native frame count.
        if (handle == IntPtr.Zero || interleaved == null || frames <= 0) return 0;
        fixed (float* p = interleaved)
        {
            return ss_audio_monitor_tone_write(handle, p, frames);
        }
    }

    public unsafe int ReadCapture(float[] dest, int frames)
    {
        // Returns the native frame count read into dest, or 0 when closed, given null, or asked
        // for no frames.
        if (handle == IntPtr.Zero || dest == null || frames <= 0) return 0;
        fixed (float* d = dest)
        {
            return ss_audio_capture_read(handle, d, frames);
        }
    }

    /// <summary>
    /// Both public reverb setters share StageReverb; only the forSend flag differs.
    /// </summary>
    public void SetReverbBus(bool enabled, float send, float returnGain, float decaySec, float damping,
        float bandwidth, float preDelayMs)
        => StageReverb(false, enabled, send, returnGain, decaySec, damping, bandwidth, preDelayMs);

    /// <summary>
    /// Routes the same parameters to the send-side reverb bus through StageReverb with forSend
    /// true.
    /// </summary>
    public void SetSendReverbBus(bool enabled, float send, float returnGain, float decaySec, float damping,
        float bandwidth, float preDelayMs)
        => StageReverb(true, enabled, send, returnGain, decaySec, damping, bandwidth, preDelayMs);

    private unsafe void StageReverb(bool forSend, bool enabled, float send, float returnGain, float decaySec,
        float damping, float bandwidth, float preDelayMs)
    {
        if (handle == IntPtr.Zero) return;
        var bus = new SsAudioReverbBus
        {
            Size = (uint)sizeof(SsAudioReverbBus), Version = AbiVersion,
            Enabled = enabled ? 1 : 0, Send = send, ReturnGain = returnGain,
            DecaySeconds = decaySec, Damping = damping, Bandwidth = bandwidth, PreDelayMs = preDelayMs,
        };
        // Chooses which native bus receives the same struct; returning here keeps the main bus
        // untouched when the send bus is targeted.
        if (forSend)
        {
            ss_audio_stage_send_reverb_bus(handle, &bus);
            return;
        }
        ss_audio_stage_reverb_bus(handle, &bus);
    }

    /// <summary>無音でレーンを埋める。</summary>
    public unsafe int PrimeLane(int lane, int frames, int channels)
    {
        // Non-positive frame counts write nothing and return 0.
        if (handle == IntPtr.Zero || frames <= 0) return 0;
        // A new zero-filled array of frames times channels floats is allocated per call, so 480
        // stereo frames writes 960 silent samples; the return is the accepted frame count.
        fixed (float* p = new float[frames * channels])
        {
            return ss_audio_lane_write(handle, lane, p, frames);
        }
    }

    public void SetSend(float gain, bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // Gain and enabled flag go to native in one call.
        ss_audio_set_send(handle, gain, enabled ? 1 : 0);
    }

    public unsafe int ReadTx(float[] dest, int frames, out SsAudioTxBlockInfo info)
    {
        info = default;
        // info stays default when the call is skipped.
        if (handle == IntPtr.Zero || dest == null || frames <= 0) return 0;
        // The block info is written into a local and copied to info after the pinned region, since
        // an out parameter would otherwise need pinning.
        SsAudioTxBlockInfo block;
        int n;
        fixed (float* d = dest)
        {
            n = ss_audio_tx_read(handle, d, frames, &block);
        }
        info = block;
        return n;
    }

    public unsafe int ReadTxBlocks(float[] dest, int frames, SsAudioTxBlockInfo2[] infos, out int count)
    {
        count = 0;
        if (handle == IntPtr.Zero || dest == null || frames <= 0 || infos == null || infos.Length == 0) return 0;
        // Frames are cut to what dest can hold at OpenedTxChannels channels, counting at least one
        // channel: 1024 frames at 2 channels into a 1920-float array become 960.
        if ((long)frames * Math.Max(1, OpenedTxChannels) > dest.Length)
            frames = dest.Length / Math.Max(1, OpenedTxChannels);
        if (frames <= 0) return 0;
        // Only the first info entry is stamped with Size and Version before the call.
        infos[0].Size = (uint)sizeof(SsAudioTxBlockInfo2);
        infos[0].Version = AbiVersion;
        int n;
        int blocks = 0;
        fixed (float* d = dest)
        fixed (SsAudioTxBlockInfo2* i = infos)
        {
            n = ss_audio_tx_read_blocks(handle, d, frames, i, infos.Length, &blocks);
        }
        // The block count is reported only when native returned a positive result; otherwise count
        // stays 0.
        count = n > 0 ? blocks : 0;
        return n;
    }

    public unsafe bool TryReadPeerBgmStamp(int peerIndex, out SsAudioPeerBgmStamp stamp)
    {
        stamp = default;
        // Negative peer indexes are rejected; stamp stays default on every false return.
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        stamp.Size = (uint)sizeof(SsAudioPeerBgmStamp);
        stamp.Version = AbiVersion;
        fixed (SsAudioPeerBgmStamp* s = &stamp)
        {
            try { return ss_audio_get_peer_bgm_stamp(handle, peerIndex, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public void SetTxMaxAgeMs(int ms)
    {
        if (handle == IntPtr.Zero) return;
        // The value is forwarded unchanged; no clamping is done here.
        ss_audio_tx_set_max_age_ms(handle, ms);
    }

    public unsafe int StartTestSignal(int mode, int periodFrames, int totalPulses, float amplitude, bool armed, float armThreshold)
    {
        // Returns 0 both when closed and when the DLL lacks the entry point; otherwise the native
        // return code is passed through.
        if (handle == IntPtr.Zero) return 0;
        var cfg = new SsAudioTestSignalConfig
        {
            Size = (uint)sizeof(SsAudioTestSignalConfig),
            Version = AbiVersion,
            Mode = mode,
            PeriodFrames = periodFrames,
            TotalPulses = totalPulses,
            Amplitude = amplitude,
            Armed = armed ? 1 : 0,
            ArmThreshold = armThreshold,
        };
        try { return ss_audio_test_signal_start(handle, &cfg); }
        catch (EntryPointNotFoundException) { return 0; }
    }

    public void StopTestSignal()
    {
        if (handle == IntPtr.Zero) return;
        // Silently does nothing when closed or when the entry point is missing.
        try { ss_audio_test_signal_stop(handle); }
        catch (EntryPointNotFoundException) { }
    }

    public unsafe bool TryGetTestSignalStatus(out SsAudioTestSignalStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        // status is stamped only after the handle check, so on false it stays default.
        status.Size = (uint)sizeof(SsAudioTestSignalStatus);
        status.Version = AbiVersion;
        fixed (SsAudioTestSignalStatus* s = &status)
        {
            try { return ss_audio_test_signal_status(handle, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool UploadAuxClip(int slot, float[] interleaved, int frames, int channels, int sampleRate)
    {
        // The size check multiplies in long so large counts cannot wrap: 100000 frames of 2
        // channels need at least 200000 floats, otherwise nothing is sent.
        if (handle == IntPtr.Zero || interleaved == null || frames <= 0 || channels <= 0
            || (long)frames * channels > interleaved.Length)
            return false;
        try
        {
            fixed (float* p = interleaved)
            {
                return ss_audio_aux_clip_upload(handle, slot, p, frames, channels, sampleRate) == 0;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public bool ClearAuxClip(int slot)
    {
        if (handle == IntPtr.Zero) return false;
        // False also when the DLL lacks the entry point.
        try { return ss_audio_aux_clip_clear(handle, slot) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe int AuxCommand(int type, int index, int flags, int bpm, int beatsPerBar, float gain, long submitQpc)
    {
        // Returns -1 when closed or when the entry point is missing; otherwise the native return
        // code.
        if (handle == IntPtr.Zero) return -1;
        var cmd = new SsAudioAuxCommand
        {
            Size = (uint)sizeof(SsAudioAuxCommand),
            Version = AbiVersion,
            Type = type,
            Index = index,
            Flags = flags,
            Bpm = bpm,
            BeatsPerBar = beatsPerBar,
            Gain = gain,
            SubmitQpc = submitQpc,
        };
        try { return ss_audio_aux_command(handle, &cmd); }
        catch (EntryPointNotFoundException) { return -1; }
    }

    public unsafe bool StageAux(bool monitorOn, bool sendOn, bool sfxSend, bool clickSend, bool sendKeepAlive, bool muted,
        float sfxMaster, float clickVolume, float chimeVolume, AudioOutputRoute sfxRoute, AudioOutputRoute clickRoute)
    {
        if (handle == IntPtr.Zero) return false;
        // Each route is split into separate monitor and broadcast 1/0 fields; every boolean
        // crosses as 1/0.
        var cfg = new SsAudioAuxConfig
        {
            Size = (uint)sizeof(SsAudioAuxConfig),
            Version = AbiVersion,
            MonitorOn = monitorOn ? 1 : 0,
            SendOn = sendOn ? 1 : 0,
            SfxSend = sfxSend ? 1 : 0,
            ClickSend = clickSend ? 1 : 0,
            SendKeepAlive = sendKeepAlive ? 1 : 0,
            Muted = muted ? 1 : 0,
            SfxMaster = sfxMaster,
            ClickVolume = clickVolume,
            ChimeVolume = chimeVolume,
            SfxMonitor = sfxRoute.Monitor ? 1 : 0,
            SfxBroadcast = sfxRoute.Broadcast ? 1 : 0,
            ClickMonitor = clickRoute.Monitor ? 1 : 0,
            ClickBroadcast = clickRoute.Broadcast ? 1 : 0,
        };
        try { return ss_audio_aux_stage(handle, &cfg) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool StageBgmClick(in BgmClickStage s)
    {
        if (handle == IntPtr.Zero) return false;
        // ToClickConfig converts the managed stage; StageFollowClick uses the same conversion, so
        // both paths send identical fields.
        var cfg = ToClickConfig(in s);
        try { return ss_audio_bgm_click_stage(handle, &cfg) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool StageFollowClick(int peerIndex, in BgmClickStage s)
    {
        if (handle == IntPtr.Zero) return false;
        var cfg = ToClickConfig(in s);
        // The follow click is staged per peer index; false also when the entry point is missing.
        try { return ss_audio_follow_click_stage(handle, peerIndex, &cfg) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryGetFollowClickStatus(int peerIndex, out SsAudioFollowClickStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioFollowClickStatus);
        // Stamped after the handle check; status stays default when closed.
        status.Version = AbiVersion;
        fixed (SsAudioFollowClickStatus* s = &status)
        {
            try { return ss_audio_follow_click_status(handle, peerIndex, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryGetBgmClickStatus(out SsAudioBgmClickStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        // Stamped after the handle check; status stays default when closed.
        status.Size = (uint)sizeof(SsAudioBgmClickStatus);
        status.Version = AbiVersion;
        fixed (SsAudioBgmClickStatus* s = &status)
        {
            try { return ss_audio_bgm_click_status(handle, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryGetAuxStatus(out SsAudioAuxStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        // Stamped after the handle check; status stays default when closed.
        status.Size = (uint)sizeof(SsAudioAuxStatus);
        status.Version = AbiVersion;
        fixed (SsAudioAuxStatus* s = &status)
        {
            try { return ss_audio_aux_status(handle, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe int PlayAuxPitch(float[] frequencies, int intervalMs, float amplitude, long startFrame, long submitQpc)
    {
        if (handle == IntPtr.Zero) return -1;
        // A null or empty frequency list returns -7, distinct from the -1 used when closed or when
        // the entry point is missing.
        if (frequencies == null || frequencies.Length == 0) return -7;
        try
        {
            fixed (float* f = frequencies)
            {
                // The number of frequencies sent is the full array length.
                return ss_audio_aux_pitch_play(handle, f, frequencies.Length, intervalMs, amplitude, startFrame, submitQpc);
            }
        }
        catch (EntryPointNotFoundException) { return -1; }
    }

    public unsafe bool TryGetVoiceChangerDiagnostics(out SsAudioVoiceChangerDiagnostics d)
    {
        d = default;
        if (handle == IntPtr.Zero) return false;
        // Stamped after the handle check; d stays default when closed.
        d.Size = (uint)sizeof(SsAudioVoiceChangerDiagnostics);
        d.Version = AbiVersion;
        fixed (SsAudioVoiceChangerDiagnostics* p = &d)
        {
            try { return ss_audio_get_voice_changer_diagnostics(handle, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public void ResetVoiceChangerDiagnostics()
    {
        if (handle == IntPtr.Zero) return;
        // Silently does nothing when closed or when the entry point is missing.
        try { ss_audio_reset_voice_changer_diagnostics(handle); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Computed by attempting a full status read on every access, so it is false when closed, when
    /// the entry point is missing, or when native reports failure.
    /// </summary>
    public bool NoiseSuppressorAvailable => TryGetNoiseSuppressorStatus(out _);

    public void SetNoiseSuppressor(bool enabled, float reductionDb)
    {
        if (handle == IntPtr.Zero) return;
        // The reduction amount is forwarded unchanged with the 1/0 enabled flag.
        try { ss_audio_set_noise_suppressor(handle, enabled ? 1 : 0, reductionDb); }
        catch (EntryPointNotFoundException) { }
    }

    public void RelearnNoiseSuppressor()
    {
        if (handle == IntPtr.Zero) return;
        // Silently does nothing when closed or when the entry point is missing.
        try { ss_audio_relearn_noise_suppressor(handle); }
        catch (EntryPointNotFoundException) { }
    }

    internal unsafe bool TryReadVoiceChangerPitchTrack(VoiceChangerPitchSlot[] dest, out VoiceChangerPitchTrackInfo info)
    {
        info = default;
        if (handle == IntPtr.Zero) return false;
        var track = default(SsAudioVoiceChangerPitchTrack);
        track.Size = (uint)sizeof(SsAudioVoiceChangerPitchTrack);
        track.Version = AbiVersion;
        try
        {
            // The whole track arrives in one fixed-size struct; any failure leaves info default.
            if (ss_audio_read_voice_changer_pitch_track(handle, &track) != 0) return false;
        }
        catch (EntryPointNotFoundException) { return false; }
        // The reported slot count is clamped to 0..VoiceChangerTrackSlots before indexing.
        int slots = Math.Clamp(track.Slots, 0, VoiceChangerTrackSlots);
        int count = Math.Min(slots, dest.Length);
        // When dest is shorter, the first slots are skipped and the last ones kept: 512 slots into
        // a 100-element array skip 412 and copy slots 412 to 511.
        int skip = slots - count;
        // The raw slot bytes span 8192 bytes, read as 16-byte records, which is room for 512
        // records.
        var bytes = new ReadOnlySpan<byte>(track.SlotBytes, 8192);
        for (int i = 0; i < count; i++)
            dest[i] = VoiceChangerPitchSlot.Read(bytes.Slice((skip + i) * 16, 16));
        // The reported count is the number of slots copied, not the number native held.
        info = new VoiceChangerPitchTrackInfo(count, track.SlotFrames, track.SampleRate, track.StateAvailable != 0, track.EndFrame, track.Epoch);
        return true;
    }

    internal unsafe bool TryReadVoiceChangerClip(float[] pre, float[] post, out VoiceChangerClipInfo info)
    {
        info = default;
        if (handle == IntPtr.Zero) return false;
        var clip = default(SsAudioVoiceChangerClip);
        clip.Size = (uint)sizeof(SsAudioVoiceChangerClip);
        clip.Version = AbiVersion;
        // Both buffers get the same capacity, the smaller length, so pre 4800 and post 4096 lets
        // native write 4096 frames into each.
        int capacity = Math.Min(pre.Length, post.Length);
        try
        {
            fixed (float* a = pre)
            fixed (float* b = post)
            {
                if (ss_audio_read_voice_changer_clip(handle, &clip, a, b, capacity) != 0) return false;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
        // Clip details are returned only after a successful read.
        info = new VoiceChangerClipInfo(clip.Frames, clip.SampleRate, clip.LatencyFrames, clip.Epoch, clip.EndFrame);
        return true;
    }

    public unsafe bool TryGetNoiseSuppressorStatus(out SsAudioNoiseSuppressorStatus s)
    {
        s = default;
        // Stamped after the handle check; s stays default when closed.
        if (handle == IntPtr.Zero) return false;
        s.Size = (uint)sizeof(SsAudioNoiseSuppressorStatus);
        s.Version = AbiVersion;
        fixed (SsAudioNoiseSuppressorStatus* p = &s)
        {
            try { return ss_audio_get_noise_suppressor_status(handle, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public bool SetTxCanonicalFrames(int frames)
    {
        if (handle == IntPtr.Zero) return false;
        // Forwarded unchanged; true only on a native return of 0.
        return ss_audio_tx_set_canonical_frames(handle, frames) == 0;
    }

    /// <summary>
    /// Queried live from native on every access, unlike OpenedTxChannels, which was captured and
    /// clamped at open.
    /// </summary>
    public int TxChannels => handle != IntPtr.Zero ? ss_audio_tx_channels(handle) : 0;

    public unsafe bool StartTxUdp(IntPtr socketHandle, bool socketIsIpv6, ushort initialCounter, long qpcAnchor,
        long unixUsAnchor, int lateThresholdUs, out int error)
    {
        // error starts at -3 so a closed bridge or a zero socket reports -3 without calling
        // native.
        error = -3;
        if (handle == IntPtr.Zero || socketHandle == IntPtr.Zero) return false;
        // The Stopwatch frequency is sent with the QPC anchor so native can relate tick counts to
        // the paired Unix-microsecond anchor.
        var cfg = new SsAudioTxUdpConfig
        {
            Size = (uint)sizeof(SsAudioTxUdpConfig),
            Version = AbiVersion,
            SocketHandle = (ulong)socketHandle.ToInt64(),
            SocketIsIpv6 = socketIsIpv6 ? 1 : 0,
            LateThresholdUs = lateThresholdUs,
            QpcAnchor = qpcAnchor,
            UnixUsAnchor = unixUsAnchor,
            QpcFrequency = System.Diagnostics.Stopwatch.Frequency,
            InitialCounter = initialCounter,
        };
        error = ss_audio_tx_udp_start(handle, &cfg);
        return error == 0;
    }

    public unsafe bool StageBgmProgram(float monitorGain, float sendGain, bool playing, bool monitorEnabled, bool sendEnabled,
        int generation, BgmProgramMix mix, bool broadcastEnabled)
    {
        if (handle == IntPtr.Zero) return false;
        // Mix values are copied field by field; VcFlags sets bit 0 only when the mix has a
        // revision value.
        var cfg = new SsAudioBgmProgramConfig
        {
            Size = (uint)sizeof(SsAudioBgmProgramConfig),
            Version = AbiVersion,
            MonitorGain = monitorGain,
            SendGain = sendGain,
            Playing = playing ? 1 : 0,
            MonitorEnabled = monitorEnabled ? 1 : 0,
            SendEnabled = sendEnabled ? 1 : 0,
            Generation = generation,
            GuideGain = mix.GuideGain,
            VcAmount = mix.VcAmount,
            VcFundamental = mix.VcFundamental,
            VcCore = mix.VcCore,
            VcPresence = mix.VcPresence,
            VcSide = mix.VcSide,
            VcRev = mix.VcRev,
            VcFlags = (uint)(mix.HasVcRev ? 1 : 0),
            BroadcastEnabled = broadcastEnabled ? 1 : 0,
        };
        return ss_audio_bgm_program_stage(handle, &cfg) == 0;
    }

    public unsafe int WriteBgmProgram(float[] interleaved, int frames, int generation)
    {
        if (handle == IntPtr.Zero || interleaved == null || frames <= 0) return 0;
        // The array must hold frames × OutputChannels × 6 floats, computed in long; 480 frames at
        // 2 channels need 5760, and a shorter array returns 0 without calling native.
        if ((long)frames * OutputChannels * 6L > interleaved.Length) return 0;
        fixed (float* p = interleaved)
        {
            return ss_audio_bgm_program_write(handle, p, frames, generation);
        }
    }

    public unsafe int WriteBgmProgram(float[] interleaved, int frames, int generation, ReadOnlySpan<BgmProgramMarkPlan> marks)
    {
        // With no marks, the plain write is used so native receives no mark buffer at all.
        if (marks.IsEmpty)
            return WriteBgmProgram(interleaved, frames, generation);
        if (handle == IntPtr.Zero || interleaved == null || frames <= 0) return 0;
        if ((long)frames * OutputChannels * 6L > interleaved.Length) return 0;
        // At most 8 marks are sent per write; any beyond the eighth are dropped.
        int count = Math.Min(marks.Length, 8);
        // The fixed-size stack buffer holds 8 marks; only the first count entries are filled and
        // passed.
        SsAudioBgmProgramMark* buf = stackalloc SsAudioBgmProgramMark[8];
        for (int i = 0; i < count; i++)
        {
            // Every mark is stamped individually and carries Flags 1.
            buf[i] = new SsAudioBgmProgramMark
            {
                Size = (uint)sizeof(SsAudioBgmProgramMark),
                Version = AbiVersion,
                FrameInWrite = marks[i].FrameInWrite,
                Kind = marks[i].Kind,
                Flags = 1u,
                SegStart = marks[i].SegStart,
                Offset = marks[i].Offset,
                Rev = marks[i].Rev,
            };
        }
        fixed (float* p = interleaved)
        {
            return ss_audio_bgm_program_write_marked(handle, p, frames, generation, buf, count);
        }
    }

    public unsafe bool SetBgmStampState(uint flags, uint rev, uint songTag)
    {
        if (handle == IntPtr.Zero) return false;
        // The three stamp values are forwarded unchanged.
        var state = new SsAudioBgmStampState
        {
            Size = (uint)sizeof(SsAudioBgmStampState),
            Version = AbiVersion,
            Flags = flags,
            Rev = rev,
            SongTag = songTag,
        };
        try { return ss_audio_bgm_program_set_stamp_state(handle, &state) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryReadBgmStampStatus(out SsAudioBgmStampStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        // Stamped after the handle check; status stays default when closed.
        status.Size = (uint)sizeof(SsAudioBgmStampStatus);
        status.Version = AbiVersion;
        fixed (SsAudioBgmStampStatus* s = &status)
        {
            try { return ss_audio_bgm_stamp_status(handle, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public bool ResetBgmProgram(int generation)
    {
        if (handle == IntPtr.Zero) return false;
        // The generation is forwarded unchanged; true only on a native return of 0.
        return ss_audio_bgm_program_reset(handle, generation) == 0;
    }

    public unsafe ushort StopTxUdp()
    {
        if (handle == IntPtr.Zero) return 0;
        // Returns 0 when closed. The native counter is cut to 16 bits, the same width StartTxUdp
        // accepts as initialCounter.
        var info = new SsAudioTxUdpStopInfo { Size = (uint)sizeof(SsAudioTxUdpStopInfo), Version = AbiVersion };
        ss_audio_tx_udp_stop(handle, &info);
        return (ushort)info.Counter;
    }

    /// <summary>
    /// Only a native return of exactly 1 counts as running.
    /// </summary>
    public bool IsTxUdpRunning => handle != IntPtr.Zero && ss_audio_tx_udp_running(handle) == 1;

    public unsafe bool SetTxUdpOptions(bool fecEnabled, int allSendPacingUs)
    {
        if (handle == IntPtr.Zero) return false;
        var opt = new SsAudioTxUdpOptions
        {
            Size = (uint)sizeof(SsAudioTxUdpOptions),
            Version = AbiVersion,
            FecEnabled = fecEnabled ? 1 : 0,
            AllSendPacingUs = Math.Max(0, allSendPacingUs),
        };
        return ss_audio_tx_udp_set_options(handle, &opt) == 0;
    }

    public unsafe bool SetTxUdpRoutes(SsAudioTxRoute[] routes, int count, ulong generation)
    {
        // count must lie within 0..routes.Length; otherwise false is returned without calling
        // native.
        if (handle == IntPtr.Zero || routes == null || count < 0 || count > routes.Length) return false;
        fixed (SsAudioTxRoute* r = routes)
        {
            // A count of 0 sends a null pointer instead of the array.
            return ss_audio_tx_udp_set_routes(handle, count == 0 ? null : r, count, generation) == 0;
        }
    }

    public unsafe bool TryGetTxUdpStats(out SsAudioTxUdpStats stats)
    {
        // stats is stamped before the handle check, so even on a false return it carries Size and
        // Version.
        stats = new SsAudioTxUdpStats { Size = (uint)sizeof(SsAudioTxUdpStats), Version = AbiVersion };
        if (handle == IntPtr.Zero) return false;
        fixed (SsAudioTxUdpStats* s = &stats)
        {
            return ss_audio_tx_udp_get_stats(handle, s) == 0;
        }
    }

    public bool SetTxVoiceOnly(bool enabled)
    {
        if (handle == IntPtr.Zero) return false;
        // False also when the DLL lacks the entry point.
        try { return ss_audio_tx_set_voice_only(handle, enabled ? 1 : 0) == 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryReadTxVoiceOnlyStatus(out SsAudioTxVoiceOnlyStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        // Stamped after the handle check; status stays default when closed.
        status.Size = (uint)sizeof(SsAudioTxVoiceOnlyStatus);
        status.Version = AbiVersion;
        fixed (SsAudioTxVoiceOnlyStatus* s = &status)
        {
            try { return ss_audio_tx_voice_only_status(handle, s) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    // ------------------------------------------------------------------
    // ネイティブ音声追跡
    // ------------------------------------------------------------------

    public unsafe int FollowPcmCreate(int channels, int sampleRate, long capacityFrames, out uint id)
    {
        id = 0;
        // All follow-PCM calls run under recordingGate, and return -3 when closed or when the DLL
        // lacks the entry point.
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            // The id is written into a local first so its address can be taken without pinning the
            // out parameter; id is set from it whatever the result.
            uint value = 0;
            try
            {
                var result = ss_audio_follow_pcm_create(handle, channels, sampleRate, capacityFrames, &value);
                id = value;
                return result;
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public int FollowPcmCommit(uint id, long totalFrames)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            try
            {
                // Forwarded with the same -3 handling as create.
                return ss_audio_follow_pcm_commit(handle, id, totalFrames);
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public int FollowPcmRelease(uint id)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            try
            {
                // Forwarded with the same -3 handling as create.
                return ss_audio_follow_pcm_release(handle, id);
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public int FollowPcmCollect()
    {
        lock (recordingGate)
        {
            // Returns 0, not -3, when closed or when the entry point is missing.
            if (handle == IntPtr.Zero)
                return 0;
            try
            {
                return ss_audio_follow_pcm_collect(handle);
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
        }
    }

    public unsafe int FollowPcmCreateStreaming(int channels, int sampleRate, long capacityFrames, out uint id)
    {
        id = 0;
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            // Same local-id pattern and -3 handling as FollowPcmCreate, using the streaming create
            // entry point.
            uint value = 0;
            try
            {
                var result = ss_audio_follow_pcm_create_streaming(handle, channels, sampleRate, capacityFrames, &value);
                id = value;
                return result;
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public int FollowPcmPublish(uint id, long frames)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            try
            {
                // Forwarded under recordingGate with the same -3 handling.
                return ss_audio_follow_pcm_publish(handle, id, frames);
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public int FollowTapSelect(int peerIndex)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            try
            {
                // Forwarded under recordingGate with the same -3 handling.
                return ss_audio_follow_tap_select(handle, peerIndex);
            }
            catch (EntryPointNotFoundException)
            {
                return -3;
            }
        }
    }

    public void SetPeerMix(bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // The flag crosses as 1/0.
        ss_audio_set_peer_mix(handle, enabled ? 1 : 0);
    }

    public bool WaitRunning(int timeoutMs)
    {
        if (handle == IntPtr.Zero) return false;
        // Only a native return of exactly 1 counts as success; the timeout is handled on the
        // native side.
        return ss_audio_wait_running(handle, timeoutMs) == 1;
    }

    public void SetDryCapture(bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // The flag crosses as 1/0.
        ss_audio_set_dry_capture(handle, enabled ? 1 : 0);
    }

    public unsafe int ReadDryCapture(float[] dest, int frames)
    {
        // Returns the native frame count read, or 0 when closed, given null, or asked for no
        // frames.
        if (handle == IntPtr.Zero || dest == null || frames <= 0) return 0;
        fixed (float* d = dest)
        {
            return ss_audio_dry_capture_read(handle, d, frames);
        }
    }

    public void SetMonitorTap(bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // The flag crosses as 1/0.
        ss_audio_set_monitor_tap(handle, enabled ? 1 : 0);
    }

    public unsafe int ReadMonitorTap(float[] dest, int frames)
    {
        // Returns the native frame count read, or 0 when closed, given null, or asked for no
        // frames.
        if (handle == IntPtr.Zero || dest == null || frames <= 0) return 0;
        fixed (float* d = dest)
        {
            return ss_audio_monitor_tap_read(handle, d, frames);
        }
    }

    /// <summary>監視タップの channel 数。未 open は 0。</summary>
    public int MonitorTapChannels => handle != IntPtr.Zero ? ss_audio_monitor_tap_channels(handle) : 0;

    /// <summary>捕獲の到着を待つ。</summary>
    public bool WaitCapture(int timeoutMs)
    {
        if (handle == IntPtr.Zero) return false;
        // Only a native return of exactly 1 counts as arrival.
        return ss_audio_capture_wait(handle, timeoutMs) == 1;
    }

    public void SetCaptureTap(bool enabled)
    {
        if (handle == IntPtr.Zero) return;
        // The flag crosses as 1/0.
        ss_audio_set_capture_tap(handle, enabled ? 1 : 0);
    }

    /// <summary>入力の L/R ピークと処理ブロック数。</summary>
    public unsafe bool TryReadInputMeter(out float peakL, out float peakR, out long blocks)
    {
        // All outputs are zeroed before any check, so every false return leaves peaks and block
        // count at 0.
        var m = new SsAudioInputMeter { Size = (uint)sizeof(SsAudioInputMeter), Version = AbiVersion };
        peakL = peakR = 0;
        blocks = 0;
        if (handle == IntPtr.Zero)
            return false;
        if (ss_audio_read_input_meter(handle, &m) != 0)
            return false;
        peakL = m.PeakL;
        peakR = m.PeakR;
        blocks = m.Blocks;
        return true;
    }

    public void ResetLane(int lane)
    {
        if (handle == IntPtr.Zero) return;
        // Only the given lane is reset.
        ss_audio_lane_reset(handle, lane);
    }

    /// <summary>
    /// ボイスチェンジャーのパラメータを Stage する。
    /// </summary>
    public unsafe void SetVoiceChanger(PribeZa.VoiceChanger.VoiceChangerParams p)
    {
        if (handle == IntPtr.Zero) return;
        // AnalysisBlockSize is clamped to 64..2048, so 4096 becomes 2048 and 32 becomes 64;
        // EpochVeto is clamped to 0..1; DrySuppression is 1 unless the parameters report no
        // conversion.
        var cfg = new SsAudioVcParams
        {
            Size = (uint)sizeof(SsAudioVcParams),
            Version = AbiVersion,
            Enabled = p.Enabled ? 1 : 0,
            PitchSemitones = p.PitchSemitones,
            FormantSemitones = p.FormantSemitones,
            PitchSmoothing = p.PitchSmoothing,
            VoiceSensitivity = p.VoiceSensitivity,
            ResponseMode = p.ResponseMode,
            VoiceRange = p.VoiceRange,
            AnalysisBlockSize = Math.Clamp(p.AnalysisBlockSize, 64, 2048),
            AperiodicGate = p.AperiodicGate ? 1 : 0,
            DrySuppression = p.HasNoConversion ? 0 : 1,
            EpochVeto = Math.Clamp(p.EpochVeto, 0f, 1f),
        };
        ss_audio_stage_vc_params(handle, &cfg);
    }

    // ------------------------------------------------------------------
    // 状態フラグ
    // ------------------------------------------------------------------

    public bool ResetRequested => handle != IntPtr.Zero && ss_audio_reset_requested(handle) != 0;

    /// <summary>コールバックの限界時間 (ms)。診断が取れなければ 0。</summary>
    public double CallbackDeadlineMs
    {
        get
        {
            // Each read performs a full diagnostics call; 0 is returned when that call fails or
            // nothing is open.
            if (!TryGetDiagnostics(out var d)) return 0;
            return d.DeadlineMs;
        }
    }

    // ------------------------------------------------------------------
    // 間隔プローブ
    // ------------------------------------------------------------------

    private bool intervalProbeUnavailable;

    /// <summary>記録枠の要素数 (DLL に問う)。未対応 DLL なら 0。</summary>
    public int IntervalProbeCapacity
    {
        get
        {
            // Once any probe call found the DLL lacking the feature, every probe member returns a
            // neutral value without calling native.
            if (intervalProbeUnavailable)
                return 0;
            try
            {
                // This query takes no handle, so it works before open; a missing DLL latches
                // unavailability just like a missing entry point.
                return ss_audio_interval_probe_capacity();
            }
            catch (EntryPointNotFoundException)
            {
                intervalProbeUnavailable = true;
                return 0;
            }
            catch (DllNotFoundException)
            {
                intervalProbeUnavailable = true;
                return 0;
            }
        }
    }

    public bool IntervalProbeStart()
    {
        // False when closed or after unavailability was latched; true only on a native return of
        // 0.
        if (handle == IntPtr.Zero || intervalProbeUnavailable)
            return false;
        try
        {
            return ss_audio_interval_probe_start(handle) == 0;
        }
        catch (EntryPointNotFoundException)
        {
            intervalProbeUnavailable = true;
            return false;
        }
    }

    public void IntervalProbeStop()
    {
        // Silently skipped when closed or when unavailability was latched.
        if (handle == IntPtr.Zero || intervalProbeUnavailable)
            return;
        try
        {
            ss_audio_interval_probe_stop(handle);
        }
        catch (EntryPointNotFoundException)
        {
            intervalProbeUnavailable = true;
        }
    }

    /// <summary>記録した本数。</summary>
    public int IntervalProbeCount
    {
        get
        {
            if (handle == IntPtr.Zero || intervalProbeUnavailable)
                return 0;
            try
            {
                int n = ss_audio_interval_probe_count(handle);
                // Negative native counts are reported as 0.
                return n > 0 ? n : 0;
            }
            catch (EntryPointNotFoundException)
            {
                intervalProbeUnavailable = true;
                return 0;
            }
        }
    }

    public unsafe int IntervalProbeRead(int[] dest)
    {
        if (handle == IntPtr.Zero || intervalProbeUnavailable || dest == null || dest.Length == 0)
            return 0;
        try
        {
            fixed (int* d = dest)
            {
                // Native gets dest.Length as the capacity; negative results are reported as 0.
                int n = ss_audio_interval_probe_read(handle, d, dest.Length);
                return n > 0 ? n : 0;
            }
        }
        catch (EntryPointNotFoundException)
        {
            intervalProbeUnavailable = true;
            return 0;
        }
    }

    /// <summary>native と managed の構造体サイズを突き合わせる。一致なら空文字。</summary>
    public static string CheckAbiLayout()
    {
        unsafe
        {
            // Static and handle-free: it compares struct sizes reported by the DLL with managed
            // sizeof values and returns every mismatch joined into one string.
            SsAbiSizes s;
            try
            {
                // A nonzero return from the size query is reported as a single failure without
                // checking any struct.
                if (ss_audio_abi_sizes(&s) != 0)
                    return "ss_audio_abi_sizes 失敗";
            }
            catch (DllNotFoundException)
            {
                return ""; // DLL なしは別途判定される
            }
            catch (EntryPointNotFoundException)
            {
                // A DLL without the size query cannot be checked, so this case is reported as a
                // mismatch.
                return "ss_audio_abi_sizes が無い (DLL が古い)";
            }
            var bad = new List<string>();
            // Collects one line per struct whose native and managed sizes differ, for example
            // "SsAudioPeerConfig: native=64 managed=60".
            void Check(string name, uint native, int managed)
            {
                if ((int)native != managed) bad.Add($"{name}: native={native} managed={managed}");
            }
            // These sizes are checked only against fixed values on the managed side, without a
            // native report.
            if (sizeof(SsAudioPlcRepairRouteDetails) != 296 || sizeof(SsAudioPlcRepairDetails) != 624)
                bad.Add("SsAudioPlcRepairDetails: managed layout mismatch");
            if (sizeof(SsAudioBurstHoldTotals) != 80)
                bad.Add("SsAudioBurstHoldTotals: expected=80 managed=" + sizeof(SsAudioBurstHoldTotals));
            if (sizeof(SsAudioPlcRepairCounts) != 56)
                bad.Add("SsAudioPlcRepairCounts: expected=56 managed=" + sizeof(SsAudioPlcRepairCounts));
            // From here on, each size reported by the DLL is compared with the managed layout.
            Check("SsAudioDiagnostics", s.Diagnostics, sizeof(SsAudioDiagnostics));
            Check("SsAudioPeerDiagnostics", s.PeerDiagnostics, sizeof(SsAudioPeerDiagnostics));
            Check("SsAudioStripParams", s.StripParams, sizeof(SsAudioStripParams));
            Check("SsAudioPeerConfig", s.PeerConfig, sizeof(SsAudioPeerConfig));
            Check("SsAudioPeerReverb", s.PeerReverb, sizeof(SsAudioPeerReverb));
            Check("SsAudioRuntimeConfig", s.RuntimeConfig, sizeof(SsAudioRuntimeConfig));
            Check("SsAudioLaneConfig", s.LaneConfig, sizeof(SsAudioLaneConfig));
            Check("SsNetStats", s.NetStats, sizeof(NativeRecvHost.SsNetStats));
            Check("SsNetPacketSource", s.NetPacketSource, sizeof(NativeRecvHost.SsNetPacketSource));
            Check("SsNetPeerRoute", s.NetPeerRoute, sizeof(NativeRecvHost.SsNetPeerRoute));
            Check("SsAudioTxUdpConfig", s.TxUdpConfig, sizeof(SsAudioTxUdpConfig));
            Check("SsAudioTxUdpOptions", s.TxUdpOptions, sizeof(SsAudioTxUdpOptions));
            Check("SsAudioTxRoute", s.TxRoute, sizeof(SsAudioTxRoute));
            Check("SsAudioTxUdpStopInfo", s.TxUdpStopInfo, sizeof(SsAudioTxUdpStopInfo));
            Check("SsAudioTxUdpStats", s.TxUdpStats, sizeof(SsAudioTxUdpStats));
            Check("SsWasapiRenderConfig", s.WasapiRenderConfig, sizeof(SsWasapiRenderConfig));
            Check("SsWasapiRenderDiagnostics", s.WasapiRenderDiagnostics, sizeof(SsWasapiRenderDiagnostics));
            Check("SsAudioBgmProgramConfig", s.BgmProgramConfig, sizeof(SsAudioBgmProgramConfig));
            Check("SsWasapiBroadcastStreamConfig", s.WasapiBroadcastStreamConfig, sizeof(SsWasapiBroadcastStreamConfig));
            Check("SsWasapiBroadcastMasterConfig", s.WasapiBroadcastMasterConfig, sizeof(SsWasapiBroadcastMasterConfig));
            Check("SsAudioPrepareConfig", s.PrepareConfig, sizeof(SsAudioPrepareConfig));
            Check("SsWasapiDuplexDiagnostics", s.WasapiDuplexDiagnostics, sizeof(SsWasapiDuplexDiagnostics));
            // 以下は native 側の報告が無いので固定値と比べる。
            Check("SsAudioVoiceChangerDiagnostics", 128, sizeof(SsAudioVoiceChangerDiagnostics));
            Check("SsAudioAuxStatus", 176, sizeof(SsAudioAuxStatus));
            Check("SsAudioBgmClickConfig", 112, sizeof(SsAudioBgmClickConfig));
            Check("SsAudioBgmClickStatus", 104, sizeof(SsAudioBgmClickStatus));
            Check("SsAudioFollowClickStatus", 40, sizeof(SsAudioFollowClickStatus));
            Check("SsAudioPeerStripMeters", 48, sizeof(SsAudioPeerStripMeters));
            Check("SsAudioPeerArrival", 16, sizeof(SsAudioPeerArrival));
            Check("SsAudioPeerArrivalInfo", 64, sizeof(SsAudioPeerArrivalInfo));
            Check("SsAudioPlcEvent", 32, sizeof(SsAudioPlcEvent));
            Check("SsAudioPlcSnapshotInfo", 48, sizeof(SsAudioPlcSnapshotInfo));
            Check("SsAudioWaveformInfo", 72, sizeof(SsAudioWaveformInfo));
            Check("SsAudioWaveformEvent", 16, sizeof(SsAudioWaveformEvent));
            Check("SsVstBridgeAttach", 408, sizeof(SsVstBridgeAttach));
            Check("SsVstBridgeDiagnostics", 208, sizeof(SsVstBridgeDiagnostics));
            Check("SsVstStemAttach", 160, sizeof(SsVstStemAttach));
            Check("SsVstStemDiagnostics", 104, sizeof(SsVstStemDiagnostics));
            Check("SsAudioBgmProgramMark", 40, sizeof(SsAudioBgmProgramMark));
            Check("SsAudioBgmStampState", 24, sizeof(SsAudioBgmStampState));
            Check("SsAudioBgmStampStatus", 88, sizeof(SsAudioBgmStampStatus));
            Check("SsAudioTxBlockInfo2", 88, sizeof(SsAudioTxBlockInfo2));
            Check("SsAudioPeerBgmStamp", 160, sizeof(SsAudioPeerBgmStamp));
            Check("SsAudioTxReadyBuild", 12, sizeof(SsAudioTxReadyBuild));
            Check("SsAudioTxVoiceOnlyStatus", 56, sizeof(SsAudioTxVoiceOnlyStatus));
            Check("SsAudioFollowConfig", 64, sizeof(SsAudioFollowConfig));
            Check("SsAudioFollowPcmStatus", 112, sizeof(SsAudioFollowPcmStatus));
            Check("SsAudioFollowReaderStatus", 200, sizeof(SsAudioFollowReaderStatus));
            Check("SsAudioFollowStatus", 528, sizeof(SsAudioFollowStatus));
            Check("SsAudioFollowSegment", 24, sizeof(SsAudioFollowSegment));
            Check("SsAudioFollowSegmentSlotStatus", 48, sizeof(SsAudioFollowSegmentSlotStatus));
            Check("SsAudioFollowSegmentStatus", 480, sizeof(SsAudioFollowSegmentStatus));
            Check("SsNetTestDrop", 168, sizeof(NativeRecvHost.SsNetTestDrop));
            Check("SsAudioFollowOutputReaderStatus", 120, sizeof(SsAudioFollowOutputReaderStatus));
            Check("SsAudioFollowOutputStatus", 264, sizeof(SsAudioFollowOutputStatus));
            Check("SsAudioTestSignalConfig", 36, sizeof(SsAudioTestSignalConfig));
            Check("SsRecordingBlock", 200, sizeof(NativeRecordingCapture.Block));
            Check("SsUdpTraffic", 56, sizeof(NativeRecvHost.SsUdpTraffic));
            // An empty string means every compared size matched; otherwise mismatches are joined
            // with " / ".
            return bad.Count == 0 ? "" : string.Join(" / ", bad);
        }
    }

    /// <summary>
    /// VST ブリッジを終了状態にする。以後の新規接続・レーン接続を閉じる。
    /// </summary>
    private bool vstShutdown;

    public void VstShutdown()
    {
        // Runs under recordingGate. The flag is set even when closed or not a bridge, and nothing
        // in this class clears it, so new attaches stay refused across later opens.
        lock (recordingGate)
        {
            vstShutdown = true;
            if (handle != IntPtr.Zero && IsVstBridge)
            {
                // The main bridge is detached before all stem lanes are removed.
                ss_audio_vst_detach(handle);
                ss_audio_vst_stem_detach(handle, -1); // 全レーン除去
            }
        }
    }

    public unsafe bool VstStemAttach(int lane, int source, int peerIndex, string appToVstName, int dawSampleRate, int dawChannels, out int rc)
    {
        lock (recordingGate)
        {
            // Refused when closed, not a bridge, or after VstShutdown; rc is -3 and LastError says
            // which of the two reasons applied.
            if (handle == IntPtr.Zero || !IsVstBridge || vstShutdown)
            {
                rc = -3; LastError = vstShutdown ? "VST ブリッジを止めています" : "VST ブリッジで開いていません";
                return false;
            }
            var cfg = new SsVstStemAttach
            {
                Size = (uint)sizeof(SsVstStemAttach),
                Version = AbiVersion,
                Lane = lane,
                Source = source,
                PeerIndex = peerIndex,
                DawSampleRate = dawSampleRate,
                DawChannels = dawChannels,
            };
            // The name is written as UTF-8 into the 128-byte AppToVstName field.
            WriteUtf8(cfg.AppToVstName, 128, appToVstName);
            rc = ss_audio_vst_stem_attach(handle, &cfg);
            if (rc == 0)
                return true;
            // On failure the native code and native error text are kept in LastError; rc keeps the
            // raw code.
            LastError = $"ss_audio_vst_stem_attach 失敗 ({rc}): {ReadLastError()}";
            return false;
        }
    }

    public bool VstStemDetach(int lane)
    {
        lock (recordingGate)
        {
            // Unlike attach, detach does not check vstShutdown, so lanes can still be removed
            // after shutdown.
            if (handle == IntPtr.Zero || !IsVstBridge)
                return false;
            return ss_audio_vst_stem_detach(handle, lane) == 0;
        }
    }

    // レーンのピアを差し替える。
    public bool VstStemSetPeer(int lane, int peerIndex)
    {
        lock (recordingGate)
        {
            // Refused after VstShutdown, like attach.
            if (handle == IntPtr.Zero || !IsVstBridge || vstShutdown)
                return false;
            return ss_audio_vst_stem_set_peer(handle, lane, peerIndex) == 0;
        }
    }

    public void SetVstMicStemGain(float gain)
    {
        // Runs without recordingGate and only on a VST bridge device.
        if (handle == IntPtr.Zero || !IsVstBridge)
            return;
        ss_audio_vst_stem_set_mic_gain(handle, gain);
    }

    /// <summary>
    /// VST マイクレーンのリバーブを設定する。ブリッジ外なら何もしない。
    /// </summary>
    public unsafe void SetVstMicStemReverb(bool enabled, float send, float decaySec, float damping,
        float bandwidth, float preDelayMs)
    {
        if (handle == IntPtr.Zero || !IsVstBridge)
            return;
        // The return gain is fixed at 1 for this reverb; the other fields are forwarded.
        var bus = new SsAudioReverbBus
        {
            Size = (uint)sizeof(SsAudioReverbBus), Version = AbiVersion,
            Enabled = enabled ? 1 : 0, Send = send, ReturnGain = 1f,
            DecaySeconds = decaySec, Damping = damping, Bandwidth = bandwidth, PreDelayMs = preDelayMs,
        };
        ss_audio_vst_stem_set_mic_reverb(handle, &bus);
    }

    public unsafe bool TryGetVstStemDiagnostics(int lane, out SsVstStemDiagnostics diag)
    {
        // diag is stamped before the checks, so it carries Size and Version even on a false
        // return.
        diag = new SsVstStemDiagnostics { Size = (uint)sizeof(SsVstStemDiagnostics), Version = AbiVersion };
        if (handle == IntPtr.Zero || !IsVstBridge)
            return false;
        fixed (SsVstStemDiagnostics* d = &diag)
        {
            return ss_audio_get_vst_stem_diagnostics(handle, lane, d) == 0;
        }
    }

    public unsafe bool VstAttach(string vstToAppName, string appToVstName, string eventName,
        int dawSampleRate, int dawChannels, int returnBufferMs, out int rc)
    {
        lock (recordingGate)
        {
            // Same refusal rules and messages as VstStemAttach.
            if (handle == IntPtr.Zero || !IsVstBridge || vstShutdown)
            {
                rc = -3; LastError = vstShutdown ? "VST ブリッジを止めています" : "VST ブリッジで開いていません";
                return false;
            }
            var cfg = new SsVstBridgeAttach
            {
                Size = (uint)sizeof(SsVstBridgeAttach),
                Version = AbiVersion,
                DawSampleRate = dawSampleRate,
                DawChannels = dawChannels,
                ReturnBufferMs = returnBufferMs,
            };
            // Each of the three names is written as UTF-8 into its own 128-byte field.
            WriteUtf8(cfg.VstToAppName, 128, vstToAppName);
            WriteUtf8(cfg.AppToVstName, 128, appToVstName);
            WriteUtf8(cfg.EventName, 128, eventName);
            rc = ss_audio_vst_attach(handle, &cfg);
            if (rc == 0)
                return true;
            // On failure the native code and error text are kept in LastError; rc keeps the raw
            // code.
            LastError = $"ss_audio_vst_attach 失敗 ({rc}): {ReadLastError()}";
            return false;
        }
    }

    public bool VstDetach()
    {
        lock (recordingGate)
        {
            // Like stem detach, this does not check vstShutdown.
            if (handle == IntPtr.Zero || !IsVstBridge)
                return false;
            return ss_audio_vst_detach(handle) == 0;
        }
    }

    /// <summary>
    /// VST 返却バッファの目標 ms を設定する。
    /// </summary>
    public bool VstSetReturnBufferMs(int milliseconds)
    {
        lock (recordingGate)
        {
            // The value is forwarded unchanged under recordingGate, on a VST bridge only.
            if (handle == IntPtr.Zero || !IsVstBridge)
                return false;
            return ss_audio_vst_set_return_buffer_ms(handle, milliseconds) == 0;
        }
    }

    public unsafe bool TryGetVstBridgeDiagnostics(out SsVstBridgeDiagnostics diag)
    {
        diag = new SsVstBridgeDiagnostics { Size = (uint)sizeof(SsVstBridgeDiagnostics), Version = AbiVersion };
        // Accepted for both bridge and clock devices.
        if (handle == IntPtr.Zero || (!IsVstBridge && !IsClock))
            return false;
        fixed (SsVstBridgeDiagnostics* d = &diag)
        {
            return ss_audio_get_vst_bridge_diagnostics(handle, d) == 0;
        }
    }

    public unsafe bool TryGetWasapiDuplexDiagnostics(out SsWasapiDuplexDiagnostics diag)
    {
        diag = new SsWasapiDuplexDiagnostics { Size = (uint)sizeof(SsWasapiDuplexDiagnostics), Version = AbiVersion };
        // Accepted only for a device opened as WASAPI, kind 1.
        if (handle == IntPtr.Zero || DeviceKind != 1)
            return false;
        fixed (SsWasapiDuplexDiagnostics* d = &diag)
        {
            return ss_audio_get_wasapi_duplex_diagnostics(handle, d) == 0;
        }
    }

    /// <summary>デバイスのレート情報。旧 DLL なら false。</summary>
    public unsafe bool TryGetDeviceRate(out SsAudioDeviceRateInfo info)
    {
        // Stamped before the handle check; false also when the DLL lacks the entry point.
        info = new SsAudioDeviceRateInfo { Size = (uint)sizeof(SsAudioDeviceRateInfo), Version = AbiVersion };
        if (handle == IntPtr.Zero)
            return false;
        try
        {
            fixed (SsAudioDeviceRateInfo* i = &info)
            {
                return ss_audio_get_device_rate(handle, i) == 0;
            }
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public unsafe bool TryGetDiagnostics(out SsAudioDiagnostics diag)
    {
        // Stamped before the handle check; used by CallbackDeadlineMs.
        diag = new SsAudioDiagnostics { Size = (uint)sizeof(SsAudioDiagnostics), Version = AbiVersion };
        if (handle == IntPtr.Zero)
            return false;
        fixed (SsAudioDiagnostics* d = &diag)
        {
            return ss_audio_get_diagnostics(handle, d) == 0;
        }
    }

    /// <summary>ドライバのコントロールパネルを開く。</summary>
    public bool OpenControlPanel()
    {
        if (handle == IntPtr.Zero)
            return false;
        // True only on a native return of 0; false when closed.
        return ss_audio_open_control_panel(handle) == 0;
    }

    private unsafe string ReadLastError()
    {
        // Empty when closed, which is why PrepareAndQuery reads it before Close.
        if (handle == IntPtr.Zero)
            return "";
        var e = new SsAudioErrorInfo { Size = (uint)sizeof(SsAudioErrorInfo), Version = AbiVersion };
        // An empty string is also returned when native cannot report an error.
        if (ss_audio_get_last_error(handle, &e) != 0)
            return "";
        // The message field is decoded from UTF-8 across MsgLen bytes.
        return ReadUtf8(e.Message, MsgLen);
    }

    // ------------------------------------------------------------------
    // プラグイン・インサート
    // ------------------------------------------------------------------

    private static byte[] Utf8Z(string s)
    {
        // Appends one terminating zero byte: "ab" becomes 3 bytes, and null becomes a single zero
        // byte.
        var b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        Array.Resize(ref b, b.Length + 1);
        return b;
    }

    /// <summary>
    /// Describes one plugin slot: module path, class id, bypass flag and saved state bytes.
    /// </summary>
    public sealed record PluginSlotRequest(string ModulePath, string ClassId, bool Bypass, byte[] State);

    public void PluginSetEnabled(int point, bool enabled, int failPolicy)
    {
        if (handle == IntPtr.Zero) return;
        // Silently does nothing when closed or when the entry point is missing.
        try { ss_audio_plugin_set_enabled(handle, point, enabled ? 1 : 0, failPolicy); }
        catch (EntryPointNotFoundException) { }
    }

    public int PluginSetBypass(int point, int slot, bool bypass)
    {
        // Returns -1 when closed or when the entry point is missing; otherwise the native code.
        if (handle == IntPtr.Zero) return -1;
        try { return ss_audio_plugin_set_bypass(handle, point, slot, bypass ? 1 : 0); }
        catch (EntryPointNotFoundException) { return -1; }
    }

    /// <summary>先に大きさを聞いてから状態を取る。</summary>
    public unsafe byte[]? PluginGetState(int point, int slot)
    {
        if (handle == IntPtr.Zero) return null;
        try
        {
            // First call passes no buffer and capacity 0 to learn the state size through need.
            int need = 0;
            int rc2 = ss_audio_plugin_get_state(handle, point, slot, null, 0, &need);
            // Besides 0, -10 is accepted from the size query; any other code gives null.
            if (rc2 != 0 && rc2 != -10) return null;
            // A reported size of 0 or less returns an empty array rather than null.
            if (need <= 0) return [];
            var buf = new byte[need];
            int got = 0;
            // The second call fills the buffer and reports the bytes actually written through got.
            fixed (byte* p = buf) { rc2 = ss_audio_plugin_get_state(handle, point, slot, p, buf.Length, &got); }
            // Fewer bytes than expected are trimmed into a new array: need 1024 with got 1000
            // returns 1000 bytes; a failure returns null.
            return rc2 != 0 ? null : got == buf.Length ? buf : buf.AsSpan(0, got).ToArray();
        }
        catch (EntryPointNotFoundException) { return null; }
    }

    public int PluginShowEditor(int point, int slot, IntPtr ownerHwnd, bool show)
    {
        if (handle == IntPtr.Zero) return -1;
        // The owner window handle crosses as an unsigned 64-bit value; returns -1 when closed or
        // when the entry point is missing.
        try { return ss_audio_plugin_show_editor(handle, point, slot, (ulong)ownerHwnd.ToInt64(), show ? 1 : 0); }
        catch (EntryPointNotFoundException) { return -1; }
    }

    /// <summary>
    /// Managed copy of the native insert status, with integer flags turned into bools and the error
    /// text decoded.
    /// </summary>
    public sealed record PluginInsertStatus(bool Enabled, int FailPolicy, bool HostRunning, bool ChainReady,
        bool GaveUp, int SlotCount, int LatencySamples, uint Restarts, uint LastExitCode, uint EditorOpenMask,
        uint StateDirty, uint MxcsrRestored, uint FailedBlocks, bool Stalled,
        long ProcessedBlocks, long Timeouts, long Stalls, long NotReadyBlocks,
        long MaxWaitNs, long LastWaitNs, long HostLastProcessNs, long HostMaxProcessNs, string LastError);

    public unsafe bool TryGetPluginStatus(int point, out PluginInsertStatus? status)
    {
        status = null;
        if (handle == IntPtr.Zero) return false;
        var s = new SsPluginInsertStatus { Size = (uint)sizeof(SsPluginInsertStatus), Version = AbiVersion };
        // Returns false, with status null, when closed, when the entry point is missing, or on any
        // nonzero native result.
        try { if (ss_audio_plugin_get_status(handle, point, &s) != 0) return false; }
        catch (EntryPointNotFoundException) { return false; }
        // The interop Utf8Z is named in full because this class's own Utf8Z(string) would
        // otherwise hide the statically imported decoder.
        status = new PluginInsertStatus(s.Enabled != 0, s.FailPolicy, s.HostRunning != 0, s.ChainReady != 0,
            s.GaveUp != 0, s.SlotCount, s.LatencySamples, s.Restarts, s.LastExitCode, s.EditorOpenMask,
            s.StateDirty, s.MxcsrRestored, s.FailedBlocks, s.Stalled != 0,
            s.ProcessedBlocks, s.Timeouts, s.Stalls, s.NotReadyBlocks,
            s.MaxWaitNs, s.LastWaitNs, s.HostLastProcessNs, s.HostMaxProcessNs, NativeAudioCoreInterop.Utf8Z(s.LastError, NativeAudioCoreInterop.PluginText));
        return true;
    }

    /// <summary>
    /// Managed copy of one slot's native state, with name and error text decoded.
    /// </summary>
    public sealed record PluginSlotInfo(bool Loaded, bool Bypass, int LatencySamples, bool HasEditor,
        bool EditorOpen, string Name, string Error);

    public unsafe bool TryGetPluginSlot(int point, int slot, out PluginSlotInfo? info)
    {
        info = null;
        if (handle == IntPtr.Zero) return false;
        var s = new SsPluginSlotInfo { Size = (uint)sizeof(SsPluginSlotInfo), Version = AbiVersion };
        // Returns false, with info null, when closed, when the entry point is missing, or on any
        // nonzero native result.
        try { if (ss_audio_plugin_get_slot(handle, point, slot, &s) != 0) return false; }
        catch (EntryPointNotFoundException) { return false; }
        // Name and error are decoded with the same PluginText length as the status error text.
        info = new PluginSlotInfo(s.Loaded != 0, s.Bypass != 0, s.LatencySamples,
            s.HasEditor != 0, s.EditorOpen != 0, NativeAudioCoreInterop.Utf8Z(s.Name, NativeAudioCoreInterop.PluginText), NativeAudioCoreInterop.Utf8Z(s.Error, NativeAudioCoreInterop.PluginText));
        return true;
    }
}
