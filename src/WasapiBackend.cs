/*
 * Routes the broadcast mix to one output, chosen by the sink kind fixed at construction: a Windows
 * render endpoint, or a native bridge that feeds an ASIO driver, an RTMP destination or the OBS
 * sink. For the plain endpoint, Start tries a native render bridge first, then NAudio WasapiOut
 * with event sync, then WasapiOut with polling. The sink kinds are prepared by the static
 * Prepare*SinkBridge methods and then handed to AdoptNativeSink. Once a bridge is attached, audio
 * comes either from the native mixer bound to the monitor's native core, configured by
 * PushNativeBroadcastSettings, or from a managed feeder thread that copies MyWaveProvider output
 * into the bridge ring. The backend switches between those two sources as the monitor core stops
 * and starts. Static fields keep the last staged delays and follow lags so that other code can
 * compare them with the mixer's current values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PribeZa.NativeBridge;
using NAudio.CoreAudioApi;
namespace PribeZa
{
    // ════════════════════════════════════════════════════════
    // 出力バックエンド (ネイティブ WASAPI / ASIO・RTMP・OBS 出口)
    // ════════════════════════════════════════════════════════

    public sealed class WasapiBackend : IAudioBackend
    {
        // NAudio の WasapiOut: 出口は常に共有モード（排他は取らない）。
        private NAudio.Wave.WasapiOut? wasapiOut;
        /// <summary>
        /// The single native bridge for every sink kind. It is set only in AttachNativeRender and
        /// cleared only in StopNativeRender. While it is non-null, Start and AdoptNativeSink treat
        /// the backend as already started.
        /// </summary>
        private NativeWasapiRenderBridge? nativeRender;
        /// <summary>
        /// The managed feeder thread. StartManagedFeeder returns early while this thread is alive,
        /// so at most one feeder started here writes into the bridge at a time.
        /// </summary>
        private System.Threading.Thread? nativeFeederThread;
        /// <summary>
        /// Stop flag polled by NativeFeederLoop on every pass. NotifyNativeFault also checks it, so
        /// a fault raised while a stop is in progress is not reported.
        /// </summary>
        private volatile bool nativeFeederStop;
        /// <summary>
        /// A 0/1 latch flipped with Interlocked.Exchange, so each attached bridge reports at most
        /// one native fault. AttachNativeRender resets it to 0.
        /// </summary>
        private int nativeFaultNotified;
        /// <summary>
        /// Pulls the broadcast mix from the render source as 16-bit PCM. WasapiOut.Init reads from
        /// it, and so does the managed feeder; the native mixer path keeps it so that a later
        /// switch to the feeder has something to read.
        /// </summary>
        private MyWaveProvider? waveProvider;
        /// <summary>
        /// Counts WasapiOut stop events and native feeder faults. Status reports it as Xruns only
        /// when no native diagnostics are available. Both writers run off the caller's thread,
        /// which is why it is changed with Interlocked.
        /// </summary>
        private long playbackFaults;

        // 開いた出力先の表示名と、どの段で解決したか（Status 用）。
        private string? openedDeviceName;

        /// <summary>
        /// Holds "id", "name" or "default" for the plain endpoint, and "rtmp", "obs" or "name" for
        /// the sink kinds. Start and Stop reset it to null so that Status does not show a previous
        /// session.
        /// </summary>
        private string? openedDeviceHow;

        /// <summary>出口の種類。通常の WASAPI のほかに ASIO / RTMP / OBS の配信先がある。</summary>
        private readonly int sinkKind; // 0=WASAPI, 1=ASIO, 2=RTMP, 3=OBS

        /// <summary>ネイティブ合成面への接続状態。使えないときはマネージド feeder へ下がり、
        /// 復帰したらまた上げる。</summary>
        private volatile bool usingNativeMixer;

        /// <summary>
        /// While set, TryEnableNativeBroadcastMixer and TrySwitchManagedMixerToNative both refuse
        /// the native mixer, so the managed feeder stays in charge until
        /// ResumeNativeMixerAfterSyncTest clears it.
        /// </summary>
        private volatile bool forceManagedMixerForSyncTest;

        // ネイティブレンダーリング構成。
        private const int ManagedFeederRenderThresholdMs = 100;

        /// <summary>
        /// The ring capacity passed to every bridge start. At 300 ms it holds three times the 100
        /// ms managed start threshold, which leaves headroom above the fill level the feeder aims
        /// for.
        /// </summary>
        private const int RenderRingMs = 300;

        // 試験用の失敗注入。値が "1" の間は配信用 ASIO 出口の準備をすべて失敗させる。
        internal const string ForceFailAsioEnv = "CALLETRO_NATIVE_ASIO_BROADCAST_FORCE_FAIL";

        // 配信用 ASIO の callback ブロック数がこの時間進まなければ停止と見なす。
        internal const int AsioSinkStallMs = 2000;

        // 配信用 ASIO 出力の停止に気づくための観測値
        private long asioStallLastBlocks = -1;

        /// <summary>
        /// Environment.TickCount64 at the moment the ASIO block count was last seen to change. The
        /// stall window in TryGetAsioSinkResetRequest is measured from this value.
        /// </summary>
        private long asioStallSinceTick;

        /// <summary>
        /// These three flags are derived from the fixed sinkKind. Kind 0 has no flag of its own and
        /// means the plain WASAPI endpoint.
        /// </summary>
        private bool asioSink => sinkKind == 1;

        private bool rtmpSink => sinkKind == 2;

        private bool obsSink => sinkKind == 3;

        /// <summary>通常の WASAPI 出口、または配信用 ASIO 出口として使うバックエンド。</summary>
        public WasapiBackend(bool asioSink) : this(asioSink ? 1 : 0) { }

        /// <summary>
        /// One status object is reused. The Status getter overwrites its fields and returns the
        /// same instance on every call, so a caller holding an earlier reference sees later values.
        /// </summary>
        private readonly BackendStatus status = new();
        /// <summary>
        /// The parameterless constructor gives kind 0, the plain endpoint.
        /// </summary>
        public WasapiBackend() : this(0) { }

        /// <summary>
        /// The sink kind is readonly, so one instance never changes its output type. A different
        /// kind needs a new WasapiBackend.
        /// </summary>
        private WasapiBackend(int sinkKind) => this.sinkKind = sinkKind;

        /// <summary>配信用の RTMP 出力として使うバックエンド。</summary>
        public static WasapiBackend ForRtmp() => new(2);

        /// <summary>OBS への直接出口として使うバックエンド。</summary>
        public static WasapiBackend ForObs() => new(3);


        // バックエンドの種類。
        public AudioBackendKind Kind =>
            sinkKind switch
            {
                1 => AudioBackendKind.Asio,
                2 => AudioBackendKind.Rtmp,
                3 => AudioBackendKind.Obs,
                _ => AudioBackendKind.Wasapi
            };

        // 配信用 ASIO 出口として使っているか
        public bool IsAsioSink => asioSink;

        // 配信用 RTMP 出口として使っているか。
        public bool IsRtmpSink => rtmpSink;

        /// <summary>
        /// True only for instances built by ForObs.
        /// </summary>
        public bool IsObsSink => obsSink;

        // バックエンドが動作中か。実体（WASAPI 出力 or ネイティブ出力）の有無を見る。
        public bool IsRunning => wasapiOut != null || nativeRender?.IsRunning == true;

        /// <summary>
        /// True as soon as a bridge is attached, even if it is not running. UsingNativeRender also
        /// requires the bridge to report IsRunning.
        /// </summary>
        internal bool HasNativeRender => nativeRender != null;

        // 実際に開けた側のイベント駆動状態
        public bool UsingEventSync { get; private set; }

        /// <summary>
        /// False when no bridge exists, because the null-conditional comparison with true fails.
        /// </summary>
        public bool UsingNativeRender => nativeRender?.IsRunning == true;

        /// <summary>
        /// Reads the volatile flag that AttachNativeRender and the switch methods set.
        /// </summary>
        public bool UsingNativeMixer => usingNativeMixer;

        /// <summary>
        /// Sets the force flag before switching, so that a resume triggered elsewhere in the
        /// meantime cannot rebind the native mixer. The switch does nothing if the native mixer is
        /// already off.
        /// </summary>
        internal void SuspendNativeMixerForSyncTest()
        {
            forceManagedMixerForSyncTest = true;
            SwitchNativeMixerToManaged("SYNC test injection");
        }

        /// <summary>
        /// Clears the flag first; otherwise TrySwitchManagedMixerToNative would return at once. A
        /// stopped backend stays on the managed path until its next start.
        /// </summary>
        internal void ResumeNativeMixerAfterSyncTest()
        {
            forceManagedMixerForSyncTest = false;
            if (IsRunning)
                TrySwitchManagedMixerToNative("SYNC test ended");
        }

        /// <summary>
        /// Null before Start and after Stop, and also after a failed plain start.
        /// </summary>
        public MyWaveProvider? WaveProvider => waveProvider;

        // 録音共有経路の供給側。マネージド合成中または非動作中は null。
        internal object? NativeMixerRender => usingNativeMixer ? nativeRender : null;

        // Broadcast 出力のメータ波形。ネイティブ合成中でなければ false を返す。
        internal bool SetWaveformCapture(bool enabled)
        {
            // The field is copied to a local so that the null check and the call see the same
            // bridge, even if Stop clears the field at the same moment. The method returns false
            // unless the native mixer is active.
            var bridge = nativeRender;
            return usingNativeMixer && bridge != null && bridge.SetWaveformCapture(enabled);
        }

        /// <summary>
        /// info is set to default first so that the out parameter is assigned when a guard fails
        /// before the bridge is reached. Reading goes through only while the native mixer is in
        /// use.
        /// </summary>
        internal bool TryReadWaveform(int track, int windowFrames, long endFrame, bool resetLevel,
            short[] dest, int destCapacity,
            NativeAudioCoreInterop.SsAudioWaveformEvent[] events,
            out NativeAudioCoreInterop.SsAudioWaveformInfo info)
        {
            info = default;
            var bridge = nativeRender;
            return usingNativeMixer && bridge != null &&
                   bridge.TryReadWaveform(track, windowFrames, endFrame, resetLevel, dest, destCapacity, events, out info);
        }

        /// <summary>
        /// The three sink branches are idempotent while a bridge exists. When preparation fails
        /// they throw InvalidOperationException carrying its reason, and when adoption fails they
        /// dispose the prepared bridge and rethrow. The plain path returns quietly if it is
        /// disabled, has no render source, or is already running. Exceptions raised inside its try,
        /// including the required-native NativeAudioStartException, are caught and stored in
        /// LastStartFailure instead of propagating.
        /// </summary>
        public void Start(AudioBackendStartContext ctx)
        {
            // ASIO 出口
            if (asioSink)
            {
                // A second Start on a running ASIO sink is a no-op and does not prepare another
                // driver instance.
                if (nativeRender != null) return;
                var native = PrepareAsioSinkBridge(out var failure)
                             ?? throw new InvalidOperationException(failure);
                // The bridge has already been started by PrepareAsioSinkBridge and nothing else
                // owns it yet, so it is disposed here if AdoptNativeSink throws.
                try { AdoptNativeSink(ctx, native); }
                catch
                {
                    try { native.Dispose(); } catch (Exception ex) { AppLog.Warn("Audio", "[Broadcast] ASIO bridge dispose failed", ex); }
                    throw;
                }
                return;
            }
            // 配信用の RTMP 出口も同じ扱い
            if (rtmpSink)
            {
                // Same idempotent guard as the ASIO branch.
                if (nativeRender != null) return;
                var native = PrepareRtmpSinkBridge(out var failure)
                             ?? throw new InvalidOperationException(failure);
                // The prepared RTMP bridge is already connected, so it is disposed if adoption
                // fails.
                try { AdoptNativeSink(ctx, native); }
                catch
                {
                    try { native.Dispose(); } catch (Exception ex) { AppLog.Warn("Audio", "[Broadcast] RTMP bridge dispose failed", ex); }
                    throw;
                }
                return;
            }
            // 配信用の OBS 出口も同じ扱い
            if (obsSink)
            {
                // Same idempotent guard for the OBS sink.
                if (nativeRender != null) return;
                var native = PrepareObsSinkBridge(out var failure)
                             ?? throw new InvalidOperationException(failure);
                // The prepared OBS bridge is disposed if adoption fails, and the error is rethrown
                // to the caller.
                try { AdoptNativeSink(ctx, native); }
                catch
                {
                    try { native.Dispose(); } catch (Exception ex) { AppLog.Warn("Audio", "[Broadcast] OBS bridge dispose failed", ex); }
                    throw;
                }
                return;
            }
            var settings = AppSetting.Instance;
            var wasapiSettings = settings.wasapiSetting;
            // A disabled plain endpoint leaves every field untouched and does not clear
            // LastStartFailure.
            if (!wasapiSettings.enabled) return;

            // 引数で受け取った再生合成面を読む
            var renderSource = ctx.RenderSource;
            if (renderSource == null) return;

            // The running guard comes after the enabled and render-source checks, so a repeated
            // Start on a running endpoint returns here with no side effects.
            if (wasapiOut != null || nativeRender != null) return;
            // LastStartFailure is cleared only when a real attempt begins, so the reason for the
            // previous failure survives early returns.
            LastStartFailure = null;
            try
            {
                var asioSettings = settings.asioSetting;
                // The output format follows the ASIO settings even on this WASAPI path: 16-bit PCM
                // at the configured rate and channel count. For example, 48000 Hz with 2 channels
                // gives 192000 bytes per second.
                var waveFormat = new NAudio.Wave.WaveFormat(asioSettings.sampleRate, 16, asioSettings.playChannels);
                waveProvider = new MyWaveProvider(renderSource, waveFormat)
                {
                    Role = AudioRoleId.Broadcast,
                    BackendKind = AudioBackendKind.Wasapi,
                    DrivesBgmClock = false,
                };

                // The buffer length is clamped to 10–1000 ms; a setting of 5 becomes 10 and a
                // setting of 2000 becomes 1000.
                int latencyMs = Math.Clamp(wasapiSettings.bufferMs, 10, 1000);
                var role = settings.broadcastAudioSetting.wasapi;

                // 出力デバイスを id → name の順で解決する。見つからなければ OS の既定デバイスを開く
                var (device, how) = ResolveRenderDevice(role.renderDeviceId, wasapiSettings.deviceName);
                // The resolution step is recorded even when it is "default" and device is null.
                openedDeviceHow = how;
                var openDevice = device;
                if (openDevice == null)
                {
                    try
                    {
                        // Falls back to the Console-role default render endpoint. If that throws,
                        // openDevice stays null; native render then gets a null id and WasapiOut
                        // uses its default-device constructor.
                        openDevice = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Console);
                    }
                    catch (Exception defaultEx)
                    {
                        System.Diagnostics.Trace.WriteLine($"[Broadcast] default render endpoint failed: {defaultEx.Message}");
                    }
                }
                // Stays null when no device object could be obtained at all.
                openedDeviceName = openDevice?.FriendlyName;
                bool nativeStarted = false;
                string nativeFailure = "";
                // Native render is attempted only when the setting is on and the core has loaded.
                // The force-fail hook produces a failure detail without calling the bridge.
                if (asioSettings.useNativeAudioCore && NativeAudioCoreBridge.IsAvailable)
                {
                    if (NativeAudioStartException.ForceFail("broadcast_wasapi"))
                        nativeFailure = NativeAudioStartException.ForcedDetail("broadcast_wasapi");
                    else
                        nativeStarted = TryStartNativeRender(openDevice?.ID, latencyMs, asioSettings.sampleRate, asioSettings.playChannels, out nativeFailure);
                }
                // When native is required and fallback is disallowed, this throw is caught by the
                // catch below. The code records "start_failed" if the core loaded and
                // "core_load_failed" if it did not. When useNativeAudioCore is off, the managed
                // path is used directly.
                if (!nativeStarted && asioSettings.useNativeAudioCore && !NativeAudioStartException.AllowFallback)
                    throw NativeAudioCoreBridge.IsAvailable
                        ? new NativeAudioStartException(AudioRoleId.Broadcast, AudioBackendKind.Wasapi, "start_failed", nativeFailure)
                        : new NativeAudioStartException(AudioRoleId.Broadcast, AudioBackendKind.Wasapi, "core_load_failed",
                            NativeAudioCoreBridge.UnavailableReason ?? "");
                // Managed fallback order: an event-synced WasapiOut first, then a polling one with
                // throwOnFail. If the second one fails too, its exception goes to the catch and
                // becomes LastStartFailure.
                if (!nativeStarted && !TryStartWasapiOut(openDevice, latencyMs, true))
                    TryStartWasapiOut(openDevice, latencyMs, false, true);

                // Warns only when the system default was used although an id or a name was
                // configured. An empty configuration that lands on the default is treated as
                // intended.
                if (how == "default" && (!string.IsNullOrEmpty(role.renderDeviceId) || !string.IsNullOrEmpty(wasapiSettings.deviceName)))
                {
                    // system default render flow resolved (configured name not found). Don't fail silently — tell the operator
                    var wanted = !string.IsNullOrEmpty(wasapiSettings.deviceName) ? wasapiSettings.deviceName : role.renderDeviceName;
                    string warn = $"設定された配信・録音の出力デバイス「{wanted}」が見つからないため、" +
                                  $"OS 既定のデバイス「{openedDeviceName ?? "(不明)"}」で起動しました。" +
                                  $"配信ソフトや録音にはこのデバイスの音が流れます。設定画面の「配信・録音出力」で確認してください。";
                    // The notification is queued to the thread pool so that AudioEngine handlers
                    // do not run on the thread that is starting the device.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => AudioEngine.Instance.NotifyBroadcastWarning(warn));
                }
                System.Diagnostics.Trace.WriteLine(
                    $"[Broadcast] started: wanted='{wasapiSettings.deviceName}' " +
                    $"opened='{openedDeviceName ?? "(default/unknown)"}' sel={how} " +
                    $"latency={latencyMs}ms path={(UsingNativeRender ? "native" : "managed")} " +
                    $"eventSync={UsingEventSync} fmt={waveProvider?.WaveFormat}");
            }
            catch (Exception ex)
            {
                // Every partial result is rolled back, so after a failed start IsRunning is false
                // and Status shows no device.
                System.Diagnostics.Trace.WriteLine($"[Broadcast] start failed: {ex.Message}");
                // 失敗理由を状態 API から読めるように残す
                LastStartFailure = ex;
                // StopNativeRender tolerates a null bridge. It also stops any feeder and clears
                // the managed mixer queues.
                StopNativeRender();
                wasapiOut?.Dispose();
                wasapiOut = null;
                waveProvider = null;
                openedDeviceName = null; // Status for a never-started backend must report null, not last session's name
                openedDeviceHow = null;
            }
        }

        // 開始がなぜ失敗したかを残す
        internal Exception? LastStartFailure { get; private set; }

        // ネイティブレンダーの開始閾値と ring 容量
        private static (int thresholdMs, int ringMs) RenderRingSizes() => (ManagedFeederRenderThresholdMs, RenderRingMs);

        // ネイティブ合成で書き込むときの開始閾値。設定値を 20〜100 ms に収める
        internal static int NativeMixerRenderThresholdMs() =>
            Math.Clamp(AppSetting.Instance.wasapiSetting.appBufferMs, 20, ManagedFeederRenderThresholdMs);

        /// <summary>
        /// The native mixer writer gets NativeMixerRenderThresholdMs, which is appBufferMs clamped
        /// to 20–100: 10 becomes 20 and 250 becomes 100. The managed feeder uses a fixed 100 ms. If
        /// the bridge rejects the change, it is only traced and the bridge keeps its previous
        /// threshold.
        /// </summary>
        private static void ApplyRenderThreshold(NativeWasapiRenderBridge bridge, bool nativeWriter)
        {
            var b = nativeWriter ? NativeMixerRenderThresholdMs() : ManagedFeederRenderThresholdMs;
            if (!bridge.SetStartThresholdMs(b))
                System.Diagnostics.Trace.WriteLine($"[Broadcast] render threshold change to {b}ms failed (older DLL?)");
            else
                System.Diagnostics.Trace.WriteLine($"[Broadcast] render threshold {b}ms ({(nativeWriter ? "native mixer" : "managed feeder")})");
        }

        /// <summary>
        /// Starts a bridge as sink kind 0 with no driver name and a channel offset of 0. On failure
        /// it returns the bridge's LastError through failure and disposes the bridge. On success
        /// the bridge is attached and the mixer source is chosen.
        /// </summary>
        private bool TryStartNativeRender(string? deviceId, int latencyMs, int sampleRate, int channels, out string failure)
        {
            var nativeRen = new NativeWasapiRenderBridge();
            var (thresholdMs, ringMs) = RenderRingSizes();
            if (!nativeRen.Start(deviceId, sampleRate, channels, latencyMs, ringMs, thresholdMs, 0, null, 0))
            {
                failure = nativeRen.LastError ?? "";
                System.Diagnostics.Trace.WriteLine($"[Broadcast] native render unavailable; managed fallback: {nativeRen.LastError}");
                nativeRen.Dispose();
                return false;
            }

            // Attaching decides between the native mixer and the managed feeder, so the bridge is
            // only published after it has started successfully.
            AttachNativeRender(nativeRen, sampleRate, channels);
            failure = "";
            return true;
        }

        /// <summary>
        /// Shared by the native WASAPI path and AdoptNativeSink. It publishes the bridge, re-arms
        /// the stop flag and the fault latch, and then picks the audio source. UsingEventSync is
        /// set to true on both branches because the bridge, not WasapiOut, drives the timing.
        /// </summary>
        private void AttachNativeRender(NativeWasapiRenderBridge candidate, int sampleRate, int channels)
        {
            nativeRender = candidate;
            nativeFeederStop = false;
            nativeFaultNotified = 0;
            // When binding succeeds, the bridge switches to the lower native-mixer threshold, and
            // audio queued earlier in the managed mixer is dropped rather than played late.
            if (TryEnableNativeBroadcastMixer(candidate, sampleRate, channels))
            {
                usingNativeMixer = true;
                ApplyRenderThreshold(candidate, nativeWriter: true);
                // 先に溜まっていたマネージド合成面の内容は持ち込まない
                ClearManagedMixerQueues("native mixer start");
                UsingEventSync = true;
                return;
            }
            // When the native mixer is unavailable, the managed feeder thread fills the same ring.
            usingNativeMixer = false;
            StartManagedFeeder();
            UsingEventSync = true;
        }

        // ASIO 配信シンクの出口を準備する。起動はしない。
        // 失敗は null と理由の両方で返す
        internal static NativeWasapiRenderBridge? PrepareAsioSinkBridge(out string error) =>
            PrepareAsioSinkBridge(out error, out _);

        // driverBusy — ドライバが占有中で開けなかったとき true
        internal static NativeWasapiRenderBridge? PrepareAsioSinkBridge(out string error, out bool driverBusy)
        {
            // driverBusy starts false, so every early return other than a busy start reports it as
            // false.
            driverBusy = false;
            // The test hook is checked before any settings are read, so it fails even when no ASIO
            // device is configured.
            if (Environment.GetEnvironmentVariable(ForceFailAsioEnv) == "1")
            {
                error = "試験用に失敗させました (CALLETRO_NATIVE_ASIO_BROADCAST_FORCE_FAIL=1)";
                return null;
            }

            var settings = AppSetting.Instance;
            var broadcastAsio = settings.broadcastAudioSetting.asio;

            // 配信用に開くのは配信用に設定した ASIO デバイス
            if (string.IsNullOrEmpty(broadcastAsio.deviceName))
            {
                error = "配信用の ASIO デバイスが未設定です";
                return null;
            }
            if (!NativeAudioCoreBridge.IsAvailable)
            {
                error = $"ネイティブコアが使えません: {NativeAudioCoreBridge.UnavailableReason}";
                return null;
            }
            // The rate-conversion permission, the sample rate and the channel count come from the
            // main ASIO settings. Only the driver name and the channel offset come from the
            // broadcast ASIO settings.
            var readbackAsio = settings.asioSetting;
            var (thresholdMs, ringMs) = RenderRingSizes();
            // Uses the same 10–1000 ms clamp as the plain endpoint.
            var latencyMs = Math.Clamp(settings.wasapiSetting.bufferMs, 10, 1000);
            var bridge = new NativeWasapiRenderBridge
            {
                AllowAsioDeviceRateConversion = readbackAsio.allowDeviceRateConversion,
            };

            // Calls Start on the bridge with sink kind 1, a null endpoint id, the broadcast driver
            // name and the channel offset. On success the caller owns the returned bridge and must
            // either adopt it or dispose it.
            if (!bridge.Start(null, settings.asioSetting.sampleRate, settings.asioSetting.playChannels,
                    latencyMs, ringMs, thresholdMs, 1, broadcastAsio.deviceName, broadcastAsio.outputChannelOffset))
            {
                // 占有中かどうかは結果コードで決める
                error = bridge.LastError!;
                driverBusy = bridge.LastResultCode == -4; // SS_ERR_BUSY
                // A failed bridge is disposed here, so the caller only ever receives the error
                // text and the busy flag.
                bridge.Dispose();
                return null;
            }
            System.Diagnostics.Trace.WriteLine(
                $"[Broadcast] native ASIO sink prepared: driver='{broadcastAsio.deviceName}' " +
                $"offset={broadcastAsio.outputChannelOffset} {bridge.StartElapsedMs}ms ring={ringMs}ms threshold={thresholdMs}ms " +
                $"thread='{System.Threading.Thread.CurrentThread.Name ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()}'");
            error = "";
            return bridge;
        }

        // 準備済みの出口ブリッジを受け取って起動する
        internal void AdoptNativeSink(AudioBackendStartContext ctx, NativeWasapiRenderBridge bridge)
        {
            // Only sink-kind instances may adopt a bridge, and the bridge's own SinkKind must
            // match. Each guard throws without touching the bridge; Start's catch then disposes
            // it.
            if (!asioSink && !rtmpSink && !obsSink)
                throw new InvalidOperationException("ASIO / RTMP / OBS 出口モードではありません");
            if (bridge.SinkKind != sinkKind)
                throw new InvalidOperationException("出口の種類が違うブリッジです");
            // Refuses a second adoption while any output is present, so an earlier bridge is never
            // overwritten and leaked.
            if (wasapiOut != null || nativeRender != null) // 二重開始しない
                throw new InvalidOperationException(rtmpSink ? "RTMP 出口は既に起動中です" : obsSink ? "OBS への出口は既に起動中です" : "配信用 ASIO 出力は既に起動中です");

            // Throws before any field changes, so a missing broadcast mixer leaves the backend
            // unstarted.
            var renderSource = ctx.RenderSource ?? throw new InvalidOperationException("配信ミキサーがありません");
            var settings = AppSetting.Instance;
            int sampleRate = settings.asioSetting.sampleRate;
            int channels = settings.asioSetting.playChannels;
            // The provider is built even when the native mixer will be used, because a later
            // switch to the managed feeder reads from it.
            waveProvider = new MyWaveProvider(renderSource, new NAudio.Wave.WaveFormat(sampleRate, 16, channels))
            {
                Role = AudioRoleId.Broadcast,
                BackendKind = AudioBackendKind.Wasapi,
                DrivesBgmClock = false,
            };
            // Resetting the last block count to -1 makes the first stall poll always see a change
            // and start a fresh window.
            asioStallLastBlocks = -1;
            asioStallSinceTick = Environment.TickCount64;
            // AttachNativeRender runs for every sink kind; the branches below only set Status
            // fields and the trace text.
            AttachNativeRender(bridge, sampleRate, channels);
            if (rtmpSink)
            {
                var rtmp = settings.broadcastAudioSetting.Rtmp;
                // The Status name comes from the policy's description of the service and URL, so
                // the stored stream key is not part of it.
                openedDeviceName = RtmpDestinationPolicy.Describe(rtmp.service, rtmp.url);
                openedDeviceHow = "rtmp";
                System.Diagnostics.Trace.WriteLine(
                    $"[Broadcast] started: path=native-rtmp dest='{openedDeviceName}' " +
                    $"mixer={(UsingNativeMixer ? "native" : "managed feeder")} fmt={waveProvider.WaveFormat}");
                return;
            }
            if (obsSink)
            {
                // The Status name is the policy's description of the configured channel.
                openedDeviceName = ObsDirectPolicy.Describe(settings.broadcastAudioSetting.Obs.channel);
                openedDeviceHow = "obs";
                System.Diagnostics.Trace.WriteLine(
                    $"[Broadcast] started: path=native-obs channel='{ObsDirectPolicy.NormalizeChannel(settings.broadcastAudioSetting.Obs.channel)}' " +
                    $"mixer={(UsingNativeMixer ? "native" : "managed feeder")} fmt={waveProvider.WaveFormat}");
                return;
            }
            // ASIO sinks report the driver name with "name" as the resolution step.
            openedDeviceName = settings.broadcastAudioSetting.asio.deviceName;
            openedDeviceHow = "name";
            System.Diagnostics.Trace.WriteLine(
                $"[Broadcast] started: path=native-asio driver='{openedDeviceName}' " +
                $"mixer={(UsingNativeMixer ? "native" : "managed feeder")} fmt={waveProvider.WaveFormat}");
        }

        // RTMP 配信先の出口を準備する。起動はしない。
        // 接続はここで行い、失敗は理由付きで返す
        internal static NativeWasapiRenderBridge? PrepareRtmpSinkBridge(out string error)
        {
            // Checks run in this order: sample rate, URL, native core, then stream key. The first
            // one that fails supplies the returned message, and the key file is read only after
            // the cheaper checks pass.
            var settings = AppSetting.Instance;
            var rtmp = settings.broadcastAudioSetting.Rtmp;
            int rate = settings.asioSetting.sampleRate;
            if (!RtmpDestinationPolicy.IsSupportedSampleRate(rate))
            {
                error = RtmpDestinationPolicy.UnsupportedSampleRateMessage(rate);
                return null;
            }
            if (!RtmpDestinationPolicy.TryParseUrl(rtmp.url, out _, out var urlError))
            {
                error = urlError;
                return null;
            }
            if (!NativeAudioCoreBridge.IsAvailable)
            {
                error = $"ネイティブコアが使えません: {NativeAudioCoreBridge.UnavailableReason}";
                return null;
            }
            // A missing key and an unreadable key give different messages; only
            // RtmpKeyState.Unreadable gets the one about re-entering it.
            var key = RtmpKeyFile.LoadDefault(out var keyState);
            if (key == null)
            {
                error = keyState == RtmpKeyState.Unreadable
                    ? "保存したストリームキーを読めません (別の PC・別の Windows ユーザーから設定を移したときなど)。設定画面で入れ直してください"
                    : "ストリームキーが未設定です。設定画面の「配信・録音出力」で入れてください";
                return null;
            }
            var (thresholdMs, ringMs) = RenderRingSizes();
            var bridge = new NativeWasapiRenderBridge();
            // The URL is trimmed, the bitrate is normalized by the policy, and black video depends
            // on the service together with the user's flag.
            var rtmpOptions = new NativeWasapiRenderBridge.RtmpStartOptions
            {
                Url = rtmp.url.Trim(),
                StreamKey = key,
                AacBitrate = RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate),
                BlackVideo = RtmpDestinationPolicy.ResolveBlackVideo(rtmp.service, rtmp.blackVideo),
            };
            // [sample_rate, channels, ring_ms, start_ms, options]
            if (!bridge.StartRtmp(rate, settings.asioSetting.playChannels, ringMs, thresholdMs, rtmpOptions))
            {
                // The bridge's LastError is passed on as-is, and the bridge is disposed before
                // returning null.
                error = bridge.LastError!;
                bridge.Dispose();
                return null;
            }
            // The trace is built from the service, the URL, the bitrate and the timings. The
            // stream key is not passed into it.
            System.Diagnostics.Trace.WriteLine(
                $"[Broadcast] native RTMP sink prepared: dest='{RtmpDestinationPolicy.Describe(rtmp.service, rtmp.url)}' " +
                $"aac={rtmpOptions.AacBitrate / 1000}kbps video={(rtmpOptions.BlackVideo ? "black" : "none")} {bridge.StartElapsedMs}ms " +
                $"ring={ringMs}ms threshold={thresholdMs}ms");
            error = "";
            return bridge;
        }

        // OBS への直接出口を準備する。起動はしない。
        internal static NativeWasapiRenderBridge? PrepareObsSinkBridge(out string error)
        {
            // The channel is normalized once, so StartObs, the busy message and the trace all use
            // the same string.
            var settings = AppSetting.Instance;
            var channel = ObsDirectPolicy.NormalizeChannel(settings.broadcastAudioSetting.Obs.channel);
            if (!NativeAudioCoreBridge.IsAvailable)
            {
                error = $"ネイティブコアが使えません: {NativeAudioCoreBridge.UnavailableReason}";
                return null;
            }
            var (thresholdMs, ringMs) = RenderRingSizes();
            var bridge = new NativeWasapiRenderBridge();
            // [sample_rate, channels, ring_ms, start_ms, channel]
            if (!bridge.StartObs(settings.asioSetting.sampleRate, settings.asioSetting.playChannels,
                    ringMs, thresholdMs, channel))
            {
                // -13 = SS_ERR_OBS_BUSY。文言ではなく結果コードで決める
                error = bridge.LastResultCode == -13
                    ? ObsDirectPolicy.BusyMessage(channel)
                    : bridge.LastError!;
                // A failed bridge is disposed before null is returned, in both the busy case and
                // the other failure cases.
                bridge.Dispose();
                return null;
            }
            System.Diagnostics.Trace.WriteLine(
                $"[Broadcast] native OBS sink prepared: channel='{channel}' {bridge.StartElapsedMs}ms " +
                $"ring={ringMs}ms threshold={thresholdMs}ms");
            error = "";
            return bridge;
        }

        // OBS 出口の診断値。OBS 出口が動いていなければ false
        internal bool TryGetObsDiagnostics(out NativeAudioCoreInterop.SsObsSinkDiagnostics diagnostics)
        {
            // Returns false for every non-OBS instance and when no bridge is attached; diagnostics
            // is then set to default.
            var bridge = nativeRender;
            if (obsSink && bridge != null)
                return bridge.TryGetObsDiagnostics(out diagnostics);
            diagnostics = default;
            return false;
        }

        // 送出の開始/停止。ネイティブ RTMP 出口以外では効かない
        internal bool SetRtmpPublish(bool enabled)
        {
            // Returns false for every non-RTMP instance, so callers can call it without checking
            // the kind first.
            var bridge = nativeRender;
            return rtmpSink && bridge != null && bridge.SetRtmpPublish(enabled);
        }

        // RTMP 出口の診断値。RTMP 出口が動いていなければ false
        internal bool TryGetRtmpDiagnostics(out NativeAudioCoreInterop.SsRtmpSinkDiagnostics diagnostics)
        {
            var bridge = nativeRender;
            if (rtmpSink && bridge != null)
                return bridge.TryGetRtmpDiagnostics(out diagnostics);
            diagnostics = default;
            return false;
        }

        // RTMP 出口が停止状態になっていれば理由を返す
        internal bool TryGetRtmpSinkResetRequest(out string reason)
        {
            // reason stays empty whenever the method returns false.
            reason = "";
            var bridge = nativeRender;
            if (!rtmpSink || bridge == null || !bridge.TryGetDiagnostics(out var d))
                return false;
            // Only the faulted state counts as a reset request. Any other state, or a failure to
            // read diagnostics, returns false.
            if (d.State != 3) // faulted
                return false;
            // The native error detail is appended in parentheses only when it is not empty.
            var detail = bridge.ReadNativeLastError();
            reason = "RTMP の出口が停止しました" + (detail.Length > 0 ? $" ({detail})" : "");
            return true;
        }

        // 配信用 ASIO 出力の停止・リセット要求・callback 停止を検出する
        internal bool TryGetAsioSinkResetRequest(out string reason)
        {
            // Polled. It checks, in order, for a faulted bridge, a driver reset request, and a
            // stalled callback. Each poll that sees a new block count restarts the stall window.
            // Example: if blocks read 5000 at t=1000 ms and still 5000 at t=3100 ms, then 2100 ≥
            // 2000 and a stall is reported.
            reason = "";
            var bridge = nativeRender;
            if (!asioSink || bridge == null || !bridge.TryGetDiagnostics(out var d))
                return false;
            if (d.State == 3) // faulted
            {
                var detail = bridge.ReadNativeLastError();
                reason = "配信用 ASIO 出力が停止しました" + (detail.Length > 0 ? $" ({detail})" : "");
                return true;
            }
            if (d.ResetRequested != 0)
            {
                // The selector number is turned into a readable name; unknown values appear as
                // "selector=N".
                reason = "配信用 ASIO ドライバがリセットを要求しました (" + DescribeAsioResetSelector(d.AsioLastResetSelector) + ")";
                return true;
            }
            var now = Environment.TickCount64;
            // Any change in the count, up or down, counts as progress; the new count and the
            // current time are stored.
            if (d.AsioBlocks != asioStallLastBlocks)
            {
                asioStallLastBlocks = d.AsioBlocks;
                asioStallSinceTick = now;
                return false;
            }

            // The elapsed time is measured from the last observed change, or from adoption if no
            // poll has happened since then.
            if (now - asioStallSinceTick >= AsioSinkStallMs)
            {
                reason = $"配信用 ASIO の callback が {now - asioStallSinceTick}ms 止まっています (blocks={d.AsioBlocks})";
                return true;
            }

            return false;
        }

        // ドライバが送ったリセット要求の selector 番号を名前にする
        internal static string DescribeAsioResetSelector(int selector) => selector switch
        {
            3 => "kAsioResetRequest",
            4 => "kAsioBufferSizeChange: バッファ長の変更",
            5 => "kAsioResyncRequest",
            1000 => "sampleRateDidChange: サンプルレートの変更",
            _ => $"selector={selector}",
        };

        // ネイティブ合成を使えていない理由を 1 語で返す。使えているときは null
        internal string? ManagedMixerReasonCode()
        {
            // Conditions are tested in order and the first match wins. "other" means that every
            // setting and monitor condition looked fine but a bridge step, such as the receive
            // buffer, the settings push or the bind, failed.
            if (usingNativeMixer) return null;
            var asio = AppSetting.Instance.asioSetting;
            if (!asio.useNativeMonitorPath || !asio.useNativePeerMix || !asio.useNativePeerPath)
                return "setting_off";
            if (forceManagedMixerForSyncTest)
                return "sync_test";
            var asioMgr = AsioManager.InstanceOrNull;
            if (asioMgr?.NativeCore == null || !asioMgr.IsNativeMonitorActive)
                return "monitor_managed";
            if (!NativePeerIngress.IsBound)
                return "bind_failed";
            return "other";
        }

        /// <summary>
        /// It returns false early if the sync test is forcing the managed path, if there are fewer
        /// than 1 or more than 8 channels, if the monitor's native core is missing or inactive, if
        /// a native setting is off, or if peer ingress is unbound. It then applies the receive
        /// buffer, pushes settings and binds, returning false at the first failing step. Nothing
        /// done before the failure is undone here.
        /// </summary>
        private bool TryEnableNativeBroadcastMixer(NativeWasapiRenderBridge candidate, int sampleRate, int channels)
        {
            AppSetting settings = AppSetting.Instance;
            var asioSettings = settings.asioSetting;
            var sessionSettings = settings.sessionSetting;
            var mgr = AsioManager.InstanceOrNull;
            var nativeCore = mgr?.NativeCore;
            if (forceManagedMixerForSyncTest)
                return false;
            // The null-forgiving operator on mgr holds because nativeCore was read through mgr?,
            // so a non-null nativeCore implies a non-null mgr.
            if (channels < 1 || channels > 8 || nativeCore == null || !mgr!.IsNativeMonitorActive)
                return false;
            if (!asioSettings.useNativeMonitorPath || !asioSettings.useNativePeerMix || !NativePeerIngress.IsBound)
                return false;

            // 独立受信バッファを適用してからバインドする
            if (!candidate.SetReceiveBuffer(Math.Clamp(sessionSettings.broadcastReceiveBufferMs, 10, 500)))
            {
                // The receive buffer is applied before the settings push and the bind, so that the
                // bound mixer starts with the broadcast buffer length.
                System.Diagnostics.Trace.WriteLine("[Broadcast] native mixer fallback: independent receive buffer unavailable");
                return false;
            }
            if (!PushNativeBroadcastSettings(candidate))
            {
                System.Diagnostics.Trace.WriteLine("[Broadcast] native mixer settings failed; managed fallback");
                return false;
            }
            if (!candidate.BindNativeMixer(nativeCore))
            {
                // A failed bind leaves the staged settings in the bridge; the caller then starts
                // the managed feeder.
                System.Diagnostics.Trace.WriteLine($"[Broadcast] native mixer bind failed: {candidate.LastError}");
                return false;
            }
            System.Diagnostics.Trace.WriteLine($"[Broadcast] native mixer active: {sampleRate}Hz/{channels}ch");
            return true;
        }

        /// <summary>
        /// Re-stages everything for live setting changes, but only while the native mixer is
        /// active. A failure is only traced and leaves the previous values in place.
        /// </summary>
        internal void RefreshNativeBroadcastSettings()
        {
            var bridge = nativeRender;
            if (!UsingNativeMixer || bridge == null) return;
            if (!PushNativeBroadcastSettings(bridge))
                System.Diagnostics.Trace.WriteLine("[Broadcast] native mixer settings refresh failed");
        }

        // 自分・相手・マスターの設定をネイティブ合成面へ送る
        private static bool PushNativeBroadcastSettings(NativeWasapiRenderBridge bridge)
        {
            // It stages the self channel, disables unused peer slots, stages each native peer,
            // stages the master and then the follow ratio. ok is combined with &= so that every
            // stage is still attempted after one fails, and the result is false if any counted
            // stage failed. Only a failed receive-buffer call returns early.
            var settings = AppSetting.Instance;
            var sessionSettings = settings.sessionSetting;
            var sessionManager = SessionManager.Instance;
            // The receive buffer in ms is converted to samples at the mixer rate. Example: 80 ms
            // at 48000 Hz gives 80 * 48000 / 1000 = 3840.
            int selfDelay = Math.Clamp(sessionSettings.broadcastReceiveBufferMs, 10, 500)
                            * AudioMixer.SampleRate / 1000;

            // Applied again here, so that a refresh picks up a changed broadcast receive buffer.
            if (!bridge.SetReceiveBuffer(Math.Clamp(sessionSettings.broadcastReceiveBufferMs, 10, 500)))
                return false;

            var mixer = sessionManager.BroadcastMixer;
            var client = sessionManager.Client;
            // Only names that resolve to a native index are counted, the same test the candidate
            // loop uses.
            int peerCount = CountNativePeers(client);
            // Self and BGM delays share the same base receive delay and peer count. Each adds its
            // own stream delay: the "local" stream for self, and the first local timeline stream
            // for BGM.
            int selfTotal = SyncAlignment.BroadcastLocalDelay(
                selfDelay, mixer?.GetStream("local")?.DelaySamples ?? 0, peerCount);
            int bgmDelay = FindLocalTimelineDelay(mixer);
            int bgmTotal = SyncAlignment.BroadcastLocalDelay(selfDelay, bgmDelay, peerCount);
            // The self timeline offset aligns app audio from the local stream delay, the BGM delay
            // and the mixer's mic offset, and is passed to StageMaster.
            int selfTimeline = SyncAlignment.BroadcastLocalDelay(
                selfDelay,
                SyncAlignment.AppAudioBroadcastAlignment(
                    mixer?.GetStream("local")?.DelaySamples ?? 0,
                    bgmDelay,
                    mixer?.LocalTimelineMicOffsetSamples ?? 0),
                peerCount);
            // Recorded for StagedLocalDelay; a log line is written only when a value changed.
            RecordStagedLocalDelay(selfTotal, bgmTotal, peerCount);

            // The broadcast-specific self volume is used only when monitor and broadcast member
            // volumes are kept separate.
            float selfEff = sessionSettings.separateMonitorBroadcastMemberVolume
                ? sessionSettings.selfBroadcastVolume
                : sessionSettings.selfMonitorVolume;
            // The self channel is muted if the monitor is muted, the mic is muted, or latency
            // measurement suppresses self monitoring.
            float selfGain = SelfOutputRouting.BroadcastGain(
                sessionManager.MicVolume,
                selfEff,
                sessionSettings.selfMonitorMuted || sessionManager.MicMuted || MicLatencyMeasurement.SuppressSelfMonitor);
            float selfSend = sessionSettings.micChannelStrip.reverbEnabled
                ? Math.Clamp(sessionSettings.micReverbSendToMonitor, 0f, 1f)
                : 0f;
            float selfEntrySend = sessionSettings.selfMonitorChannelStrip.reverbEnabled
                ? Math.Clamp(sessionSettings.selfMonitorChannelStrip.reverbSend, 0f, 1f)
                : 0f;
            // The two sends add and are clamped to 1. For example, 0.7 plus 0.6 gives 1.3, which
            // becomes 1.0.
            float selfReverbSend = Math.Clamp(selfSend + selfEntrySend, 0f, 1f);
            var monRev = sessionSettings.monitorReverb;

            var selfReverb = ChannelStripSettings.ResolveStreamReverb(settings, "local", monRev);
            // Self reverb is enabled only when monitor reverb is on and the combined send is above
            // 0. Wet gain, decay, damping, bandwidth and pre-delay are clamped to fixed ranges
            // before they are staged.
            bool ok = bridge.StageSelf(
                true,
                selfGain,
                selfTotal,
                ChannelStripSettings.BuildParams(sessionSettings.micChannelStrip, true),
                ChannelStripSettings.BuildParams(sessionSettings.selfMonitorChannelStrip, true),
                monRev.enabled && selfReverbSend > 0f,
                selfReverbSend,
                Math.Clamp(monRev.wetGain, 0f, 2f),
                Math.Clamp(selfReverb.DecaySec, 0.2f, 12f),
                Math.Clamp(selfReverb.Damping, 0f, 0.95f),
                Math.Clamp(selfReverb.Bandwidth, 0.05f, 1f),
                Math.Clamp(selfReverb.PreDelayMs, 0f, 190f));

            // 相手。使われていないスロットは無効にして送る
            var candidates = new List<(string name, int slot)>();
            // The native mixer has 16 peer slots. A peer whose index falls outside 0–15 is still
            // staged, but it does not mark any slot as used.
            var slotUsed = new bool[16];
            if (client != null)
            {
                foreach (var name in client.GetNativePeerKeys())
                {
                    if (!client.TryGetNativePeerIndex(name, out var idx)) continue;
                    candidates.Add((name, idx));
                    if (idx >= 0 && idx < slotUsed.Length)
                        slotUsed[idx] = true;
                }
            }
            // Every slot not claimed by a current peer is staged as disabled, with zero gain and a
            // neutral strip, so that a peer who has left stops being mixed.
            for (int slot = 0; slot < 16; slot++)
                if (!slotUsed[slot])
                    ok &= bridge.StagePeer(slot, false, 0f, 0, ChannelStripParams.Neutral, false, 0f,
                        0f, 1.8f, 0.5f, 0.9f, 20f, null);

            // The dictionary collects the follow lag of each peer that staged successfully; it is
            // published once the loop ends.
            var dict = new Dictionary<string, int>(candidates.Count, StringComparer.Ordinal);
            if (client != null)
            {
                foreach (var (name, slot) in candidates)
                {
                    var strip = sessionSettings.GetPeerChannelStrip(name);
                    // Without a channel strip, a peer gets unity fader gain and is treated as
                    // unmuted.
                    float faderGain = strip != null ? Math.Clamp(strip.volume, 0f, (float)MeterMath.MaxFaderLinear) : 1f;
                    // The broadcast volume replaces the monitor fader only when a strip exists and
                    // member volumes are kept separate.
                    float broadcastFaderGain = strip != null && sessionSettings.separateMonitorBroadcastMemberVolume
                        ? Math.Clamp(strip.broadcastVolume, 0f, (float)MeterMath.MaxFaderLinear)
                        : faderGain;
                    bool muted = strip != null && strip.muted;
                    var peerBgm = ChannelStripSettings.ResolvePeerBgmVolume(strip, sessionSettings.separateMonitorBroadcastMemberVolume);
                    // Null when the policy gives no separate broadcast BGM gain for this peer; the
                    // bridge then receives null for that slot.
                    float? peerBgmBroadcast = BgmFollowSeparatePolicy.TryBroadcastBgmGain(
                        peerBgm.link, muted, peerBgm.broadcastLinear, out var peerBgmGain) ? peerBgmGain : null;
                    float peerSend = strip != null && strip.reverbEnabled
                        ? Math.Clamp(strip.reverbSend, 0f, 1f)
                        : 0f;
                    var peerRev = ChannelStripSettings.ResolveStreamReverb(settings, name, monRev);
                    // Peer latency comes from the connection's positive SelfDwellMs when
                    // available, otherwise from the configured jitter buffer. Example: 35.4 ms at
                    // 48000 Hz gives 1699.2, which rounds to 1699 frames.
                    int peerLatencyFrames = client.GetConnectionByName(name) is { SelfDwellMs: > 0 } peerConn
                        ? (int)Math.Round(peerConn.SelfDwellMs * AudioMixer.SampleRate / 1000.0)
                        : (sessionManager.PlaybackAudioMixer?.GetConfiguredJitterBufferSamples(name) ?? 0);
                    var peerStream = mixer?.GetStream(name);
                    int peerFollow = peerStream?.FollowLagSamples ?? 0;
                    // A peer with no broadcast mixer stream gets zero lag and zero follow.
                    int peerLag = peerStream == null ? 0 : SyncFollowLag.NativeAlignFrames(peerStream.DelaySamples, peerFollow);
                    // The last argument is true only when sync delay is enabled, an alignment
                    // reference exists, and the peer has a positive probe RTT.
                    int peerTimeline = SyncAlignment.BroadcastIngressDelay(
                        peerLag,
                        peerLatencyFrames,
                        sessionSettings.wasapiSyncDelay &&
                        sessionManager.BroadcastAlignmentHasReference &&
                        client.GetConnectionByName(name) is { ProbeRttMs: > 0 });
                    // A muted peer stays enabled in its slot, but with zero gain.
                    bool peerOk = bridge.StagePeer(slot, true, muted ? 0f : broadcastFaderGain, peerTimeline,
                        ChannelStripSettings.BuildParams(strip, true),
                        monRev.enabled && peerSend > 0f, peerSend,
                        Math.Clamp(monRev.wetGain, 0f, 2f),
                        Math.Clamp(peerRev.DecaySec, 0.2f, 12f),
                        Math.Clamp(peerRev.Damping, 0f, 0.95f),
                        Math.Clamp(peerRev.Bandwidth, 0.05f, 1f),
                        Math.Clamp(peerRev.PreDelayMs, 0f, 190f),
                        peerBgmBroadcast);
                    // Only successfully staged peers are recorded, with negative follow lags
                    // stored as 0, so a failed peer reads as unpushed.
                    if (peerOk)
                        dict[name] = Math.Max(0, peerFollow);
                    ok &= peerOk;
                }
            }
            // A whole new dictionary is published, so readers of the previous one never see it
            // half-filled.
            Volatile.Write(ref pushedBroadcastFollowLags, dict);

            ok &= bridge.StageMaster(
                ChannelStripSettings.BuildParams(ChannelStripSettings.MasterStripSourceFor(
                    sessionSettings, ChannelStripSettings.StripRole.Broadcast), true),
                bgmTotal,
                settings.outputSetting.wasapiMasterVolume, settings.outputSetting.wasapiMasterMuted,
                selfTimeline);
            // The follow ratio is staged last, and its result does not affect ok.
            StageNativeBroadcastFollow(bridge);
            return ok;
        }

        // BGM 追従の比率をネイティブ合成面へ送る。ネイティブ側が分離を告げていなければ何もしない
        private static void StageNativeBroadcastFollow(NativeWasapiRenderBridge bridge)
        {
            // Both follow lines get the same clamped ratio, but only when the native core
            // announces separate broadcast follow.
            if (!BgmFollowService.NativeAnnouncesBroadcastSeparate(AsioManager.InstanceOrNull?.NativeCore))
                return;
            float ratio = BgmFollowSeparatePolicy.ClampRatio(AppSetting.Instance.bgmFollowSetting.bgmRatio);
            for (int line = 0; line < 2; ++line)
                bridge.StageFollow(line, true, ratio);
        }

        // 相手ごとに最後に送った追従遅れ。無ければ 0
        internal static int PushedBroadcastFollowLag(string name)
        {
            // Reads the latest published snapshot; a peer that was not pushed reads as 0.
            var pushed = Volatile.Read(ref pushedBroadcastFollowLags);
            return pushed.TryGetValue(name, out var v) ? v : 0;
        }

        // 送った追従遅れがミキサーの現在値と違う相手がいるか
        internal static bool HasUnpushedBroadcastFollowLag(AudioMixer? broadcastMixer)
        {
            // A null mixer means nothing is unpushed. Only peers in the last push are compared,
            // and a peer with no stream now is compared as 0.
            if (broadcastMixer == null)
                return false;
            var pushed = Volatile.Read(ref pushedBroadcastFollowLags);
            foreach (var kv in pushed)
            {
                int desired = broadcastMixer.GetStream(kv.Key)?.FollowLagSamples ?? 0;
                if (Math.Max(0, desired) != kv.Value)
                    return true;
            }
            return false;
        }

        // ネイティブ合成面へ最後に送ったローカル遅延
        internal static (int selfFrames, int bgmFrames, int peers) StagedLocalDelay =>
            (Volatile.Read(ref stagedSelfDelayFrames), Volatile.Read(ref stagedBgmDelayFrames), Volatile.Read(ref stagedPeerCount));

        private static void RecordStagedLocalDelay(int selfFrames, int bgmFrames, int peers)
        {
            // Each Exchange returns the previous value for the change check. The fields start at
            // -1, so the first call logs unless all three new values are -1.
            int prevSelf = Interlocked.Exchange(ref stagedSelfDelayFrames, selfFrames);
            int prevBgm = Interlocked.Exchange(ref stagedBgmDelayFrames, bgmFrames);
            int prevPeers = Interlocked.Exchange(ref stagedPeerCount, peers);
            if (prevSelf != selfFrames || prevBgm != bgmFrames || prevPeers != peers)
                System.Diagnostics.Trace.WriteLine($"[Broadcast] local delay self={selfFrames} bgm={bgmFrames} frames (peers={peers})");
        }

        /// <summary>
        /// Counts the same peers that PushNativeBroadcastSettings stages; a null client counts as
        /// 0.
        /// </summary>
        private static int CountNativePeers(RabbitHoleClient? client)
        {
            if (client == null) return 0;
            int n = 0;
            foreach (var name in client.GetNativePeerKeys())
            {
                if (client.TryGetNativePeerIndex(name, out var _)) n++;
            }
            return n;
        }

        /// <summary>
        /// Returns the delay of the first stream found in LocalTimelineStreamNames order, with
        /// negative values as 0; with no match or no mixer it returns 0.
        /// </summary>
        private static int FindLocalTimelineDelay(AudioMixer? mixer)
        {
            if (mixer == null) return 0;
            var names = SyncAlignment.LocalTimelineStreamNames;
            foreach (var name in names)
            {
                var s = mixer.GetStream(name);
                if (s != null) return Math.Max(0, s.DelaySamples);
            }
            return 0;
        }

        /// <summary>
        /// Does nothing without a bridge or while a feeder is alive. The thread is a background
        /// thread, so it does not keep the process alive, and it runs at the highest priority to
        /// keep the ring filled.
        /// </summary>
        private void StartManagedFeeder()
        {
            if (nativeRender == null || nativeFeederThread?.IsAlive == true) return;
            nativeFeederStop = false;
            nativeFeederThread = new System.Threading.Thread(NativeFeederLoop)
            {
                IsBackground = true,
                Name = "LansaNor Native WASAPI Feeder",
                Priority = System.Threading.ThreadPriority.Highest,
            };
            nativeFeederThread.Start();
        }

        /// <summary>
        /// Sets the flag, then waits up to AsioSinkStallMs for the loop to exit. The join is
        /// skipped when called from the feeder thread itself, because a thread cannot wait for its
        /// own exit.
        /// </summary>
        private void StopManagedFeeder()
        {
            nativeFeederStop = true;
            var thread = nativeFeederThread;
            if (thread != null && thread != System.Threading.Thread.CurrentThread)
            {
                try { thread.Join(AsioSinkStallMs); } catch { }
            }
            nativeFeederThread = null;
        }

        // ネイティブ合成中だけ録音を始められる
        internal NativeRecordingCapture? StartNativeRecording(int sampleRate, int channels, bool multi)
        {
            // Recording is available only while the native mixer is active; otherwise the method
            // returns null.
            if (!UsingNativeMixer) return null;
            return nativeRender!.StartRecording(sampleRate, channels, multi);
        }

        // モニターのネイティブコアが止まる前に、マネージド feeder へ切り替える
        internal void DetachNativeMixerBeforeMonitorStop()
        {
            // Called before the monitor core goes away, so the bridge is never left bound to a
            // stopped core.
            SwitchNativeMixerToManaged("Monitor native core stopping");
        }

        // モニターのネイティブコアが動き出したら、ネイティブ合成へ戻す
        internal void TryAttachNativeMixerToCurrentMonitor()
        {
            // Does nothing while the sync test forces the managed path or while a broadcast
            // recording is running.
            TrySwitchManagedMixerToNative("Monitor native core started");
        }

        /// <summary>
        /// The order matters. A native recording from this output is stopped first. The queues are
        /// cleared before the flag flips so that the feeder starts from fresh audio. The mixer is
        /// then unbound, the threshold returns to 100 ms, and only after that does the feeder
        /// start.
        /// </summary>
        private void SwitchNativeMixerToManaged(string reason)
        {
            var bridge = nativeRender;
            if (!UsingNativeMixer || bridge == null) return;
            if (PlaybackRecorder.Instance.IsNativeRecording)
                RecordingController.StopIfRecordingFrom(AudioRoleId.Broadcast);
            ClearManagedMixerQueues("before managed fallback: " + reason);
            usingNativeMixer = false;
            bridge.UnbindNativeMixer();
            ApplyRenderThreshold(bridge, nativeWriter: false);
            StartManagedFeeder();
            System.Diagnostics.Trace.WriteLine($"[Broadcast] native mixer suspended ({reason}); managed feeder active");
        }

        /// <summary>
        /// Refuses while a broadcast recording is active. The feeder is stopped before binding so
        /// that two writers never fill the ring at once; if binding fails, the feeder is restarted.
        /// </summary>
        private void TrySwitchManagedMixerToNative(string reason)
        {
            var bridge = nativeRender;
            if (bridge == null || UsingNativeMixer || forceManagedMixerForSyncTest) return;
            if (PlaybackRecorder.Instance.IsRecording
                && SessionManager.ActiveRecordingRole == AudioRoleId.Broadcast)
                return;
            // マネージド feeder は切替の直前に止める
            StopManagedFeeder();
            int sampleRate = AppSetting.Instance.asioSetting.sampleRate;
            int channels = AppSetting.Instance.asioSetting.playChannels;
            if (TryEnableNativeBroadcastMixer(bridge, sampleRate, channels))
            {
                usingNativeMixer = true;
                ApplyRenderThreshold(bridge, nativeWriter: true);
                // Clearing after the resume drops audio the managed mixer queued while the feeder
                // was being stopped.
                ClearManagedMixerQueues("after native resume: " + reason);
                System.Diagnostics.Trace.WriteLine($"[Broadcast] native mixer resumed ({reason})");
            }
            else
            {
                usingNativeMixer = false;
                StartManagedFeeder();
            }
        }

        /// <summary>
        /// Returns without work when no broadcast mixer exists, and logs only when at least one
        /// frame was dropped.
        /// </summary>
        private static void ClearManagedMixerQueues(string reason)
        {
            var mixer = SessionManager.Instance.BroadcastMixer;
            if (mixer == null) return;
            long cleared = mixer.ClearAllQueuedAudio();
            if (cleared > 0)
                System.Diagnostics.Trace.WriteLine($"[Broadcast] cleared managed mixer queue: {cleared:N0} frames ({reason})");
        }

        /// <summary>
        /// Captures the provider and the bridge once; if either is null the thread exits at once.
        /// Each pass checks the ring through diagnostics and writes one slice whenever the fill is
        /// below the target.
        /// </summary>
        private void NativeFeederLoop()
        {
            using var proAudio = ProAudioThread.Enter("NativeWasapiFeed");
            var wave = waveProvider;
            var render = nativeRender;
            if (wave == null || render == null) return;

            int channels = Math.Max(1, wave.WaveFormat.Channels);
            int sampleRate = Math.Max(8000, wave.WaveFormat.SampleRate);
            // One slice is 10 ms, with at least 32 frames. At 48000 Hz with 2 channels that is 480
            // frames, or 1920 bytes. The rate floor of 8000 gives at least 80 frames.
            int sliceFrames = Math.Max(32, sampleRate / 100);
            byte[] bytes = new byte[sliceFrames * channels * sizeof(short)];
            try
            {
                while (!nativeFeederStop)
                {
                    // When diagnostics cannot be read, the loop waits 2 ms and retries instead of
                    // writing blindly.
                    if (!render.TryGetDiagnostics(out var d))
                    {
                        System.Threading.Thread.Sleep(2);
                        continue;
                    }
                    if (d.State == 3) // faulted
                    {
                        // 配信出口の停止は別経路で検出するため、ここでは通知しない
                        if (sinkKind != 0) break;
                        // Only the plain endpoint reports here. For every kind, a faulted bridge
                        // ends the loop.
                        NotifyNativeFault(d.LastHresult);
                        break;
                    }
                    // The target fill stays one slice above the start threshold, capped at ring
                    // capacity. Example: threshold 4800, slice 480, capacity 14400 gives a target
                    // of 5280, so latency stays close to the threshold.
                    int maxFill = Math.Min(d.RingCapacityFrames, Math.Max(sliceFrames, d.StartThresholdFrames + sliceFrames));
                    if (d.RingFillFrames >= maxFill)
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }
                    // Reads a full slice; the frame count is derived from the bytes actually
                    // returned.
                    int got = wave.Read(bytes, 0, bytes.Length);
                    int frames = Math.Min(sliceFrames, got / (channels * sizeof(short)));
                    // If the bridge accepted fewer frames than offered, the loop backs off 1 ms
                    // before trying again.
                    if (render.WritePcm16(bytes, frames) < frames)
                        System.Threading.Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Broadcast] native feeder fault: {ex.Message}");
                // Any exception in the loop is reported as one generic fault and ends the thread.
                NotifyNativeFault(unchecked((int)0x80004005)); // E_FAIL
            }
        }

        private void NotifyNativeFault(int hresult)
        {
            // Reports at most once per attached bridge, and never while a stop has been requested.
            if (Interlocked.Exchange(ref nativeFaultNotified, 1) != 0 || nativeFeederStop) return;
            Interlocked.Increment(ref playbackFaults);
            // The message names the sink kind and shows the HRESULT as eight hex digits.
            var reason = sinkKind switch
            {
                1 => $"ネイティブ ASIO 配信出力への供給が停止しました (HRESULT 0x{hresult:X8})",
                2 => $"RTMP の出口への供給が停止しました (HRESULT 0x{hresult:X8})",
                3 => $"OBS への出口への供給が停止しました (HRESULT 0x{hresult:X8})",
                _ => $"ネイティブ WASAPI 出力が停止しました (HRESULT 0x{hresult:X8})",
            };
            // Queued to the thread pool so that fault handling does not run on the feeder thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => AudioEngine.Instance.NotifyBroadcastFault(reason));
        }

        // deferDispose が渡されたら、ブリッジの破棄をそちらに任せる
        private void StopNativeRender(System.Action<NativeWasapiRenderBridge>? deferDispose = null)
        {
            // The feeder is stopped first so that nothing writes while the bridge is unbound and
            // disposed. An unbind failure is logged and does not stop the teardown. The field is
            // cleared before disposal, and the queues are cleared last.
            StopManagedFeeder();
            try { nativeRender?.UnbindNativeMixer(); }
            catch (Exception ex) { AppLog.Warn("Audio", "[Broadcast] native mixer unbind failed", ex); }
            usingNativeMixer = false;
            var render = nativeRender;
            nativeRender = null;
            if (render != null)
            {
                if (deferDispose != null)
                    deferDispose(render);
                else
                    try { render.Dispose(); } catch (Exception ex) { AppLog.Warn("Audio", "[Broadcast] native render dispose failed", ex); }
            }
            ClearManagedMixerQueues("native render stop");
        }

        // 配信出力デバイスを解決する。MMDevice と「どの段で解決したか」を返す。
        // id → name の順で探し、見つからなければ null と "default" を返す
        private static (MMDevice? device, string how) ResolveRenderDevice(string? id, string? name)
        {
            // The lookup by id wins over the lookup by name; if neither matches, the result is
            // null with "default", which Start uses for its warning.
            var byId = AudioDeviceEnumerator.FindWasapiDeviceById(id, DataFlow.Render);
            if (byId != null) return (byId, "id");
            var byName = AudioDeviceEnumerator.FindWasapiDeviceByName(name, DataFlow.Render);
            if (byName != null) return (byName, "name");
            return (null, "default");
        }

        // device=null なら NAudio の既定デバイスで開く
        private bool TryStartWasapiOut(MMDevice? device, int latencyMs, bool useEventSync, bool throwOnFail = false)
        {
            // Both constructors use shared mode. The handler is attached after Play, and wasapiOut
            // is set only on success. On failure the candidate is disposed, and the exception is
            // either rethrown or turned into false.
            NAudio.Wave.WasapiOut? candidate = null;
            try
            {
                candidate = device != null
                    ? new NAudio.Wave.WasapiOut(device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync, latencyMs)
                    : new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync, latencyMs);
                candidate.Init(waveProvider);
                candidate.Play();
                // 出力が予期せず止まったら通知する
                candidate.PlaybackStopped += OnWasapiPlaybackStopped;
                // UsingEventSync records the mode that actually opened, so Status shows whether
                // the polling fallback was used.
                wasapiOut = candidate;
                UsingEventSync = useEventSync;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Audio", $"WASAPI init failed (eventSync={useEventSync})", ex);
                try { candidate?.Dispose(); } catch { }
                if (throwOnFail) throw;
                return false;
            }
        }

        /// <summary>
        /// The public Stop disposes the native bridge immediately.
        /// </summary>
        public void Stop() => Stop(null);

        // deferNativeDispose が渡されたら、ネイティブブリッジの破棄をそちらに任せる
        internal void Stop(Action<NativeWasapiRenderBridge>? deferNativeDispose)
        {
            // A recording from the broadcast role is stopped before the output goes away. A
            // failure there is logged and the stop continues.
            if (wasapiOut != null || nativeRender != null)
            {
                // この出力から録音中なら先に録音を止める
                if (PlaybackRecorder.Instance.IsRecording
                    && SessionManager.ActiveRecordingRole == AudioRoleId.Broadcast)
                {
                    try { RecordingController.Stop(); }
                    catch (Exception ex) { AppLog.Warn("Audio", "WasapiBackend.Stop: recording stop failed", ex); }
                }
            }
            // Native teardown, or handing the bridge off to the deferral callback, happens before
            // any WasapiOut handling.
            if (nativeRender != null)
            {
                StopNativeRender(deferNativeDispose);
                string host = sinkKind switch
                {
                    1 => "[Broadcast] native ASIO 出力停止",
                    2 => "[Broadcast] RTMP 出口停止",
                    3 => "[Broadcast] OBS 出口停止",
                    _ => "[Broadcast] native WASAPI 出力停止",
                };
                System.Diagnostics.Trace.WriteLine(host);
            }
            if (wasapiOut != null)
            {
                try
                {
                    // The handler is removed before Stop, because WasapiOut raises PlaybackStopped
                    // on a deliberate stop too, and that would otherwise count as a fault.
                    wasapiOut.PlaybackStopped -= OnWasapiPlaybackStopped;
                    wasapiOut.Stop();
                    wasapiOut.Dispose();
                }
                catch (Exception ex) { AppLog.Warn("Audio", "WASAPI Stop error", ex); }
                wasapiOut = null;
                waveProvider = null;
                openedDeviceName = null;
                openedDeviceHow = null;
                // Both paths clear the provider and the device fields, so Status after Stop shows
                // no device.
                return;
            }
            waveProvider = null;
            openedDeviceName = null;
            openedDeviceHow = null;
        }

        /// <summary>
        /// Every invocation counts a fault, because the handler is detached before any deliberate
        /// stop. The notification is queued off NAudio's thread.
        /// </summary>
        private void OnWasapiPlaybackStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
        {
            Interlocked.Increment(ref playbackFaults);
            var reason = e.Exception != null
                ? $"WASAPI 出力がエラーで停止しました: {e.Exception.Message}"
                : "WASAPI 出力が予期せず停止しました (デバイス切断の可能性)";
            System.Threading.ThreadPool.QueueUserWorkItem(_ => AudioEngine.Instance.NotifyBroadcastFault(reason));
        }

        // バックエンドの状態。ネイティブ出力があればその診断値で上書きする
        public BackendStatus Status
        {
            get
            {
                var settings = AppSetting.Instance;
                var wasapiSettings = settings.wasapiSetting;
                var sessionSettings = settings.sessionSetting;
                int sampleRate = settings.asioSetting.sampleRate;
                // Reads -1 unless the native mixer is active and the bridge reports a value.
                status.AppliedReceiveBufferMs = !UsingNativeMixer ? -1 : (nativeRender?.AppliedReceiveBufferMs ?? -1);
                status.CaptureQuantumFrames = 0;
                status.EstimatedCaptureLatencyFrames = 0;
                // Defaults: a 10 ms quantum, and a latency of bufferMs converted to frames. At
                // 48000 Hz that is 480 frames per quantum; a 50 ms buffer gives 2400 frames.
                status.RenderQuantumFrames = sampleRate / 100;
                status.EstimatedRenderLatencyFrames = sampleRate > 0 ? (wasapiSettings.bufferMs * sampleRate / 1000) : 0;
                NativeAudioCoreInterop.SsWasapiRenderDiagnostics d = default;
                if (asioSink)
                {
                    // ASIO 出口は ASIO バッファ長と出力遅延から出す。レート変換中はアプリ側のレートへ換算する
                    var bridge = nativeRender;
                    // ASIO figures use the driver's buffer plus its output latency. With rate
                    // conversion they are rescaled to the app rate: 256 frames at 44100 Hz become
                    // 256 * 48000 / 44100 = 278.6, rounded to 279, and the converter latency is
                    // added.
                    var ok = bridge?.TryGetDiagnostics(out d) == true;
                    status.RenderQuantumFrames = ok ? d.AsioBufferFrames : 0;
                    status.EstimatedRenderLatencyFrames = ok ? d.AsioBufferFrames + Math.Max(0, d.AsioOutputLatencyFrames) : 0;
                    if (ok && d.AsioRateConvert != 0 && d.AsioDeviceSampleRate > 0 && sampleRate > 0)
                    {
                        status.RenderQuantumFrames = (int)Math.Round((double)d.AsioBufferFrames * (double)sampleRate / d.AsioDeviceSampleRate);
                        status.EstimatedRenderLatencyFrames = (int)Math.Round((double)(d.AsioBufferFrames + Math.Max(0, d.AsioOutputLatencyFrames)) * (double)sampleRate / d.AsioDeviceSampleRate + d.AsioRateLatencyFrames);
                    }
                }
                else if (rtmpSink || obsSink)
                {
                    // RTMP / OBS 出口はエンドポイントのバッファ長を使う
                    var bridge = nativeRender;
                    var ok = bridge?.TryGetDiagnostics(out d) == true;
                    // RTMP and OBS use the endpoint buffer length for both the quantum and the
                    // latency, or 10 ms when diagnostics are unavailable.
                    status.RenderQuantumFrames = ok ? d.EndpointBufferFrames : (sampleRate / 100);
                    status.EstimatedRenderLatencyFrames = status.RenderQuantumFrames;
                }
                // Diagnostics are read again for the queue fields, so the ASIO and RTMP/OBS
                // branches above only affect the quantum and latency fields.
                if (nativeRender?.TryGetDiagnostics(out d) == true)
                {
                    status.QueueCurrentFrames = d.RingFillFrames;
                    status.AllocatedRenderBufferMs = sampleRate > 0 ? d.EndpointBufferFrames * 1000.0 / sampleRate : -1;
                    status.QueueTargetFrames = d.StartThresholdFrames;
                    status.Xruns = d.UnderrunEvents;
                    status.Native = true;
                }
                else
                {
                    status.QueueCurrentFrames = -1;
                    status.AllocatedRenderBufferMs = -1;
                    // Without native diagnostics, the target is the broadcast receive buffer in
                    // frames; for example 80 ms at 48000 Hz gives 3840.
                    status.QueueTargetFrames = sampleRate > 0
                        ? Math.Clamp(sessionSettings.broadcastReceiveBufferMs, 10, 500) * sampleRate / 1000 : 0;
                    status.Xruns = Interlocked.Read(ref playbackFaults);
                    status.Native = false;
                }
                status.EffectiveSampleRate = sampleRate;
                status.EventDriven = UsingEventSync;
                status.OpenedDeviceName = openedDeviceName;
                status.OpenedDeviceHow = openedDeviceHow;
                return status;
            }
        }

        // ネイティブ出力の診断値。ネイティブ出力が無ければ false
        internal bool TryGetNativeDiagnostics(out NativeAudioCoreInterop.SsWasapiRenderDiagnostics diagnostics)
        {
            // Unlike the sink-specific getters, this works for every kind while a bridge is
            // attached.
            if (nativeRender != null) return nativeRender.TryGetDiagnostics(out diagnostics);
            diagnostics = default;
            return false;
        }

        /// <summary>
        /// Static, so it is shared by every instance; it is replaced as a whole on each push.
        /// </summary>
        private static Dictionary<string, int> pushedBroadcastFollowLags = new(StringComparer.Ordinal);
        /// <summary>
        /// This and the next two fields stay at -1 until the first settings push records real
        /// values.
        /// </summary>
        private static int stagedSelfDelayFrames = -1;
        private static int stagedBgmDelayFrames = -1;
        private static int stagedPeerCount = -1;
    }
}
