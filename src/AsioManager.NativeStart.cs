/*
 * Starts the native audio core in one of four ways (the default ASIO open, WASAPI, a VST bridge,
 * or a clock-driven TestPump) and then feeds settings, stems, test signals and UDP sending state
 * to it. StartNativeVst, StartNativeClock and StartNativeWasapi each refuse while managed ASIO
 * output exists or the native library is unavailable. They then call StartNative, which opens a
 * NativeAudioCoreBridge, sizes buffers from its block length, publishes it as nativeCore, pushes
 * settings, primes the host-mix lane, starts it, waits for its callback and launches the pump
 * thread. Most other members copy nativeCore into a local and do nothing when it is null. DAW
 * attachment is serialized by nativeVstOwnerGate, which records the owning session so that only
 * that session can detach.
 */
using PribeZa.NativeBridge;
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Devices.Enumeration;

namespace PribeZa
{
    /// <summary>
    /// ASIOローカルモニタを管理するクラス
    /// </summary>
    public partial class AsioManager
    {
        /// <summary>
        /// ネイティブコアを VST ブリッジで開いて開始します。
        /// DAW がつながるまではアプリの時計で回ります。
        /// </summary>
        internal bool StartNativeVst(AudioBackendStartContext ctx)
        {
            // A non-null asioOut means managed ASIO output is open, and the native core is never
            // started alongside it. This check comes before the library availability check, so its
            // message wins when both apply.
            if (asioOut != null)
            {
                nativeVstStartFailure = "managed ASIO が動作中のため開けません";
                NativeTrace($"VST: {nativeVstStartFailure}");
                return false;
            }
            if (!PribeZa.NativeBridge.NativeAudioCoreBridge.IsAvailable)
            {
                nativeVstStartFailure = $"ネイティブコアが使えません: {PribeZa.NativeBridge.NativeAudioCoreBridge.UnavailableReason}";
                NativeTrace($"VST: {nativeVstStartFailure}");
                return false;
            }
            // Cleared first so that after StartNative the code can tell whether a VST-specific
            // message was written (open or Start failure) or whether to borrow the generic
            // nativeStartFailure, which is the only text set by the 2000 ms callback timeout.
            nativeVstStartFailure = "";
            if (!StartNative(ctx, wasapi: null, vst: true, clock: false))
            {
                if (nativeVstStartFailure.Length == 0)
                {
                    nativeVstStartFailure = nativeStartFailure.Length > 0
                        ? nativeStartFailure
                        : "ネイティブ VST を開始できませんでした";
                }
                // StartNative creates myWaveProvider before opening the core and never clears it
                // on failure, so every caller drops it here.
                myWaveProvider = null;
                return false;
            }
            // Bumped only after a successful start. AttachNativeVst and AttachNativeVstStem hand
            // this counter back through their generation out parameter.
            Interlocked.Increment(ref nativeVstGeneration);
            PribeZa.VstBridge.NativeVstStems.RequestReconcile("ネイティブ VST の開始");
            return true;
        }

        /// <summary>
        /// 起動中のネイティブ VST ブリッジへ DAW をつなぎ、そのセッションを所有者として記録します。
        /// </summary>
        internal bool AttachNativeVst(string sessionId, string vstToAppName, string appToVstName, string eventName,
                                      int dawSampleRate, int dawChannels, out int generation, out int rc, out string error)
        {
            // Runs before the lock is taken and whether or not the attach below succeeds.
            PribeZa.VstBridge.NativeVstStems.ReleaseSession(sessionId);
            // The same lock guards DetachNativeVst and the NativeVstOwnerSessionId getter, so the
            // owner id and the native attach state change together.
            lock (nativeVstOwnerGate)
            {
                var core = nativeCore;
                // Read inside the lock, so callers get a generation even on the failure path.
                generation = NativeVstGeneration;
                // rc -3 is this method's own code for "no running VST bridge". Otherwise rc is
                // whatever core.VstAttach reports. nativeStopping also blocks attaching while a
                // stop is underway.
                if (core == null || !core.IsVstBridge || nativeStopping)
                {
                    rc = -3;
                    error = "ネイティブ VST が動いていません";
                    return false;
                }
                // The return buffer is limited to 0..60 ms. A setting of 100 becomes 60, and -5
                // becomes 0. ApplyNativeVstReturnBuffer uses the same clamp.
                int returnMs = Math.Clamp(appSetting.sessionSetting.vstReturnBufferMs, 0, 60);
                if (core.VstAttach(vstToAppName, appToVstName, eventName, dawSampleRate, dawChannels, returnMs, out rc))
                {
                    // A successful attach overwrites any previous owner without checking it. That
                    // earlier session can no longer detach.
                    nativeVstOwnerSessionId = sessionId;
                    error = "";
                    // Logs at most the first 8 characters of the session id. Math.Min keeps
                    // Substring in range for shorter ids.
                    NativeTrace($"VST: DAW とつなぎました (session {sessionId.Substring(0, Math.Min(8, sessionId.Length))}、{dawSampleRate}Hz / {dawChannels}ch / 戻り {returnMs}ms)");
                    return true;
                }
                // On failure the owner is left unchanged and the caller gets the core's LastError
                // text.
                error = core.LastError;
                NativeTrace($"VST: DAW とつなげません: {error}");
                return false;
            }
        }

        /// <summary>所有者のセッションからの要求であれば、DAW を VST ブリッジから外します。</summary>
        internal void DetachNativeVst(string sessionId, string reason)
        {
            lock (nativeVstOwnerGate)
            {
                // An ordinal comparison, so a stale or different session id returns without
                // touching the bridge.
                if (!string.Equals(nativeVstOwnerSessionId, sessionId, StringComparison.Ordinal))
                    return;
                // Ownership is released before the core checks, so it is cleared even when the
                // core is already gone or is no longer a VST bridge.
                nativeVstOwnerSessionId = null;
                var core = nativeCore;
                if (core == null || !core.IsVstBridge)
                    return;
                // The trace is written only when the native detach reports success.
                if (core.VstDetach())
                    NativeTrace($"VST: DAW から外しました ({reason})");
            }
        }

        /// <summary>
        /// Read under the owner lock so it never observes a half-finished attach or detach.
        /// </summary>
        internal string NativeVstOwnerSessionId
        {
            get { lock (nativeVstOwnerGate) return nativeVstOwnerSessionId; }
        }

        /// <summary>
        /// Re-applies the return buffer to a running VST bridge after a settings change, with the
        /// same 0..60 ms clamp that AttachNativeVst uses. It is a no-op in the other modes.
        /// </summary>
        internal void ApplyNativeVstReturnBuffer()
        {
            var core = nativeCore;
            if (core == null || !core.IsVstBridge)
                return;
            core.VstSetReturnBufferMs(Math.Clamp(appSetting.sessionSetting.vstReturnBufferMs, 0, 60));
        }

        /// <summary>
        /// Unlike AttachNativeVst, this takes no lock, records no owner and discards the native
        /// return code. Only the boolean result and LastError reach the caller.
        /// </summary>
        internal bool AttachNativeVstStem(int lane, int source, int peerIndex, string appToVstName,
                                          int dawSampleRate, int dawChannels, out int generation, out string error)
        {
            var core = nativeCore;
            generation = NativeVstGeneration;
            if (core == null || !core.IsVstBridge || nativeStopping)
            {
                error = "ネイティブ VST が動いていません";
                return false;
            }
            if (core.VstStemAttach(lane, source, peerIndex, appToVstName, dawSampleRate, dawChannels, out _))
            {
                error = "";
                return true;
            }
            error = core.LastError;
            return false;
        }

        /// <summary>
        /// Short-circuits to false when there is no core or the core is not a VST bridge, so
        /// VstStemDetach is called only on a VST bridge.
        /// </summary>
        internal bool DetachNativeVstStem(int lane)
        {
            var core = nativeCore;
            return core != null && core.IsVstBridge && core.VstStemDetach(lane);
        }

        internal bool SetNativeVstStemPeer(int lane, int peerIndex)
        {
            var core = nativeCore;
            return core != null && core.IsVstBridge && core.VstStemSetPeer(lane, peerIndex);
        }

        /// <summary>
        /// Does nothing unless a VST bridge is running. The reverb values are forwarded without
        /// clamping.
        /// </summary>
        internal void SetNativeVstMicStemReverb(bool enabled, float send, float decaySec, float damping,
                                                float bandwidth, float preDelayMs)
        {
            var core = nativeCore;
            if (core == null || !core.IsVstBridge)
                return;
            core.SetVstMicStemReverb(enabled, send, decaySec, damping, bandwidth, preDelayMs);
        }

        /// <summary>
        /// diag is default when there is no VST bridge, so callers must check the return value
        /// before reading it.
        /// </summary>
        internal bool TryGetNativeVstStemDiagnostics(int lane, out NativeAudioCoreInterop.SsVstStemDiagnostics diag)
        {
            var core = nativeCore;
            if (core == null || !core.IsVstBridge)
            {
                diag = default;
                return false;
            }
            return core.TryGetVstStemDiagnostics(lane, out diag);
        }

        internal string NativeClockStartFailure => nativeClockStartFailure;

        /// <summary>時計で回るデバイスのブロック長（既定 10ms 相当、テスト時は指定の周期）。</summary>
        internal int NativeClockFramesPerBlock
        {
            get
            {
                // Block length is rate × tick / 1000 in integer math, then held between
                // NativeTxCanonicalFrames and 4096. At 48000 Hz with the 10 ms default, this gives
                // 480 frames. A 100 ms test override would give 4800, which is capped to 4096.
                int tickMs = TestPumpTickMsOverride > 0 ? TestPumpTickMsOverride : 10;
                return Math.Clamp(appSetting.asioSetting.sampleRate * tickMs / 1000, NativeTxCanonicalFrames, 4096);
            }
        }

        /// <summary>
        /// 音声機器を使わず、時計で回るネイティブコア（TestPump）を開始します。
        /// managed ASIO や C# の TestPump が動作中のときは開きません。
        /// </summary>
        internal bool StartNativeClock(AudioBackendStartContext ctx)
        {
            // The clock mode also refuses while the C# TestPump runs. The message names whichever
            // blocker is present, preferring managed ASIO when both are.
            if (asioOut != null || testPumpRunning)
            {
                nativeClockStartFailure =
                    asioOut != null
                        ? "managed ASIO が動作中のため開けません"
                        : "C# の TestPump が動作中のため開けません";
                NativeTrace($"Clock: {nativeClockStartFailure}");
                return false;
            }
            if (!PribeZa.NativeBridge.NativeAudioCoreBridge.IsAvailable)
            {
                nativeClockStartFailure = $"ネイティブコアが使えません: {PribeZa.NativeBridge.NativeAudioCoreBridge.UnavailableReason}";
                NativeTrace($"Clock: {nativeClockStartFailure}");
                return false;
            }
            // Cleared so that after StartNative it shows whether a clock-specific message was set
            // or the generic text has to be used.
            nativeClockStartFailure = "";

            bool ok = StartNative(ctx, wasapi: null, vst: false, clock: true);
            if (!ok)
            {
                if (nativeClockStartFailure.Length == 0)
                {
                    nativeClockStartFailure = nativeStartFailure.Length > 0
                        ? nativeStartFailure
                        : "ネイティブの TestPump を開始できませんでした";
                }
                // Clears the provider that StartNative created before it failed.
                myWaveProvider = null;
            }
            return ok;
        }

        /// <summary>
        /// ネイティブコアを WASAPI で開いて開始します。
        /// </summary>
        internal bool StartNativeWasapi(AudioBackendStartContext ctx, NativeWasapiOpenRequest request)
        {
            // The same exclusion as the other starters: no native WASAPI while managed ASIO is
            // open.
            if (asioOut != null)
            {
                nativeWasapiStartFailure = "managed ASIO が動作中のため開けません";
                NativeTrace($"WASAPI: {nativeWasapiStartFailure}");
                return false;
            }
            if (!PribeZa.NativeBridge.NativeAudioCoreBridge.IsAvailable)
            {
                nativeWasapiStartFailure = $"ネイティブコアが使えません: {PribeZa.NativeBridge.NativeAudioCoreBridge.UnavailableReason}";
                NativeTrace($"WASAPI: {nativeWasapiStartFailure}");
                return false;
            }
            // Cleared so that a WASAPI-specific message from StartNative can be told apart from
            // the generic fallback.
            nativeWasapiStartFailure = "";
            bool ok = StartNative(ctx, request);
            if (!ok)
            {
                if (nativeWasapiStartFailure.Length == 0)
                {
                    nativeWasapiStartFailure = nativeStartFailure.Length > 0
                        ? nativeStartFailure
                        : "ネイティブ WASAPI を開始できませんでした";
                }
                // Clears the provider that StartNative created before it failed.
                myWaveProvider = null;
            }
            return ok;
        }

        /// <summary>
        /// ネイティブ音声コア（C++）で動かす開始。
        ///
        /// ネイティブコアが audio 機器 stream を開き、ポンプスレッドがモニタ出力を流し込む。
        /// managed AsioOut は開かない。
        /// </summary>
        private bool StartNative(AudioBackendStartContext ctx, NativeWasapiOpenRequest wasapi = null, bool vst = false, bool clock = false)
        {
            // Starting again while a core exists tears the old one down through StopNative before
            // anything is allocated.
            if (nativeCore != null)
            {
                NativeTrace("既に起動しているので開き直します");
                StopNative();
            }

            var s = appSetting.asioSetting;
            // Stored before opening. TryAttachNativeUdpSender later needs this sink to move
            // sending to the native worker.
            captureSink = ctx.CaptureSink;
            ResetAsioObservationStats();
            // The managed side is described as IEEE float at the configured rate and playback
            // channel count.
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(s.sampleRate, s.playChannels);

            // 先にローカルストリームの生成とウォームアップを済ませる。
            PrecreateLocalStreams();

            // Uses the context's render source when given, otherwise the session's playback mixer.
            // Created before the core opens, so callers clear it on any failure.
            myWaveProvider = new MyWaveProvider(ctx.RenderSource ?? session.PlaybackAudioMixer, waveFormat)
            {
                Role = AudioRoleId.Monitor,
                BackendKind = AudioBackendKind.Asio,
                DrivesBgmClock = true
            };
            // All native flags start false, so a failed open leaves native mode off. The
            // *Initialized flags being false also makes the pump resend its control state on its
            // next pass, as the send branch of ApplyNativeSettings notes.
            nativeMode = false;
            nativeSendActive = false;
            nativeUdpSendActive = false;
            sendRuntimeInitialized = false;
            runtimeStateInitialized = false;
            bgmProgramRuntimeInitialized = false;
            bgmStampStateInitialized = false;

            var core = new NativeAudioCoreBridge();
            // Priority order: clock, then VST bridge, then the default ASIO Open when no WASAPI
            // request is given, and otherwise WASAPI with the request's devices, buffer and
            // exclusivity.
            bool opened = clock
                ? core.OpenClock(s, NativeClockFramesPerBlock, 0)
                : vst
                    ? core.OpenVstBridge(s, NativeVstFramesPerBlock, 0)
                    : wasapi == null
                        ? core.Open(s, 0)
                        : core.OpenWasapi(s, wasapi.CaptureDeviceId, wasapi.RenderDeviceId, wasapi.BufferMs, 0, wasapi.Exclusive);
            if (!opened)
            {
                NativeTrace(clock
                                ? $"時計のデバイス Open 失敗: {core.LastError}"
                                : vst
                                    ? $"VST ブリッジ Open 失敗: {core.LastError}"
                                    : wasapi == null
                                        ? $"Open 失敗: {core.LastError}"
                                        : $"WASAPI Open 失敗: {core.LastError}");
                // Each starter reads its own mode field. nativeStartFailure gets the generic text,
                // labelled for example "ASIO " on the default path.
                if (wasapi != null)
                    nativeWasapiStartFailure = $"WASAPI を開けませんでした: {core.LastError}";
                if (vst)
                    nativeVstStartFailure = $"VST ブリッジを開けませんでした: {core.LastError}";
                if (clock)
                    nativeClockStartFailure = $"時計のデバイスを開けませんでした: {core.LastError}";
                nativeStartFailure = $"{(clock ? "時計のデバイス" : vst ? "VST ブリッジ" : wasapi == null ? "ASIO " : "WASAPI ")}を開けませんでした: {core.LastError}";
                // nativeCore has not been assigned yet, so disposing the local core is the only
                // cleanup needed.
                core.Dispose();
                return false;
            }
            if (wasapi != null)
                NativeTrace($"WASAPI で開きました: {core.DeviceName}");
            if (vst)
                NativeTrace($"VST ブリッジで開きました (ブロック {core.FramesPerBuffer}、DAW がつながるまでアプリの時計で回る)");
            if (clock)
                NativeTrace($"時計で回るデバイスで開きました (TestPump、ブロック {core.FramesPerBuffer}、音声機器は使わない)");

            // Every buffer below is sized from this block length, so a core that reports no length
            // is discarded before any allocation.
            int n = core.FramesPerBuffer;
            if (n <= 0)
            {
                NativeTrace("バッファ長が取れませんでした");
                core.Dispose();
                return false;
            }

            // マイクと送信ミックスのパケットバッファは、決まったバッファ長で先に確保しておく。
            PreallocateAsioMicPacketBuffers(n, s.micChannels);
            PreallocateAsioSendMixedPacketBuffers(n, s.sendMixerChannels);

            // Falls back to one channel when the core reports none. At 256 frames and 2 channels,
            // the capture buffer holds 512 floats.
            nativeCaptureChannels = core.CaptureChannels > 0 ? core.CaptureChannels : 1;
            nativeCaptureBuf = new float[n * nativeCaptureChannels];
            if (nativeCaptureChannels != s.micChannels)
                NativeTrace($"マイク入力は {nativeCaptureChannels}ch で開きました (設定 {s.micChannels}ch)");

            // The native send path is used only when the setting asks for it. The TX buffers below
            // are allocated only in that case.
            nativeSendActive = s.useNativeSendPath;
            // force makes a rejected value fall back to NativeTxCanonicalFrames rather than keep a
            // stale one. It runs before the send block so the trace there shows the chosen size.
            ApplyNativeTxCanonical(core, n, force: true);
            if (nativeSendActive)
            {
                int txChannels = core.TxChannels > 0 ? core.TxChannels : s.sendMixerChannels;
                // The TX buffer holds 16384 frames per channel, with 512 block infos and 96 packet
                // slots. Each slot holds 256 frames of 16-bit samples, so 2 channels give 1024
                // bytes per slot. Each AudioPacket wraps its own byte array.
                nativeTxBuf = new float[16384 * txChannels];
                nativeTxInfos = new NativeAudioCoreInterop.SsAudioTxBlockInfo2[512];
                nativeTxPacketBytes = new byte[96][];
                nativeTxPackets = new AudioPacket[96];
                int txPacketBytes = 256 * txChannels * sizeof(short);
                for (int i = 0; i < 96; i++)
                {
                    nativeTxPacketBytes[i] = new byte[txPacketBytes];
                    nativeTxPackets[i] = new AudioPacket(nativeTxPacketBytes[i], txChannels, 0, (long?)0L);
                }
                // Slot and read counters restart for the new core.
                nativeTxSlot = 0;
                nativeTxFramesRead = 0;
                NativeTrace($"ネイティブ送信を使います ({txChannels}ch / canonical {nativeTxCanonical} frames, buffer {n})");
            }

            // Dry capture is kept as floats and as 2-byte samples. At 256 frames and 1 channel,
            // that is 256 floats and 512 bytes.
            nativeDryBuf = new float[n * nativeCaptureChannels];
            nativeDryBytes = new byte[n * nativeCaptureChannels * 2];
            nativeDryCaptureOn = false;

            // Monitor bytes hold 4-byte float samples: 256 frames × 2 channels × 4 bytes is 2048
            // bytes.
            nativeMonitorBytes = new byte[n * sizeof(float) * s.playChannels];
            nativeHostMixBuf = new float[n * s.playChannels];
            // 可聴同期テストのパルスは、最悪長ぶんのインターリーブ配列をあらかじめ確保する。
            nativeToneBuf = new float[MicLatencyPolicy.MaxPulseFrameCount(s.sampleRate) * s.playChannels];
            // The pump deadline is one block's duration in microseconds. 256 frames at 48000 Hz
            // gives 5333 µs. If the sample rate is unknown, 1000 µs is used.
            pumpDeadlineUs = core.SampleRate > 0 ? n * 1000000L / core.SampleRate : 1000;
            pumpBlocks = 0;
            pumpLateBlocks = 0;

            // Cleared here because AttachNativeVst and AttachNativeVstStem refuse while it is set.
            nativeStopping = false;
            monitorPathSwitches = 0;
            hostMixFallbacks = 0;
            hostMixBlocks = 0;
            monitorPathLastSwitchBlock = -1;
            pumpMaxGapUs = 0;
            pumpMaxGapAtBlock = -1;
            pumpCapturedMaxUs = 0;
            pumpCapturedMaxAtBlock = -1;
            pumpRenderMaxUs = 0;
            pumpRenderMaxAtBlock = -1;

            // A layout mismatch is only traced. Starting continues, and the trace notes that
            // diagnostics will be unavailable.
            string abiMismatch = NativeAudioCoreBridge.CheckAbiLayout();
            if (abiMismatch.Length > 0)
                NativeTrace($"!! ABI レイアウト不一致: {abiMismatch} — 診断が取れません");

            // Published before ApplyNativeSettings, which reads nativeCore and returns early if it
            // is null. Peer ingress receives the same core.
            nativeCore = core;
            nativeMode = true;
            NativePeerIngress.SetAudioCore(core);
            ApplyNativeSettings(); // モニタ音量・その他をキャッシュへ

            // The cushion is rounded up to whole blocks and preloaded into lane 1. With 256-frame
            // blocks, 48000 Hz and 10 ms: 480 frames become 2 blocks, which is 512 frames, about
            // 10.67 ms.
            int cushion = HostMixCushionFrames(n, core.SampleRate, s.nativeHostMixCushionMs);
            if (cushion > 0)
                core.PrimeLane(1, cushion, s.playChannels);
            NativeTrace(
                $"HostMix 先出し {cushion} frames " +
                $"({(core.SampleRate > 0 ? cushion * 1000.0 / core.SampleRate : 0.0):F2}ms)");

            // If Start fails, everything published above is undone: ingress is detached,
            // nativeCore is cleared and the flags are reset before disposing. Stop is not called
            // because the core never started.
            if (!core.Start())
            {
                NativeTrace($"Start 失敗: {core.LastError}");
                if (wasapi != null)
                    nativeWasapiStartFailure = $"WASAPI を開始できませんでした: {core.LastError}";
                if (vst)
                    nativeVstStartFailure = $"VST ブリッジを開始できませんでした: {core.LastError}";
                if (clock)
                    nativeClockStartFailure = $"時計のデバイスを開始できませんでした: {core.LastError}";
                nativeStartFailure = $"{(clock ? "時計のデバイス" : vst ? "VST ブリッジ" : wasapi == null ? "ASIO " : "WASAPI ")}を開始できませんでした: {core.LastError}";
                NativePeerIngress.SetAudioCore(null);
                nativeCore = null;
                nativeMode = false;
                nativeSendActive = false;
                core.Dispose();
                return false;
            }

            // The core started but its callback has not run within 2000 ms, so it is stopped and
            // then disposed. Only the generic failure text is set here, so the starters copy it
            // into their own fields.
            if (!core.WaitRunning(2000))
            {
                NativeTrace("!! 2000ms 待っても callback が回らない — managed へ落とす");
                NativePeerIngress.SetAudioCore(null);
                nativeCore = null;
                nativeMode = false;
                nativeSendActive = false;
                core.Stop();
                core.Dispose();
                nativeStartFailure = "ネイティブ callback が 2000ms 以内に回り始めませんでした";
                return false;
            }
            // Cleared only once the callback is confirmed running.
            nativeStartFailure = "";

            // Auxiliary and app audio attach only after the callback is running.
            NativeAuxSound.Attach(core);
            NativeAppAudio.Attach(core);

            // This happens after Start, because TryAttachNativeUdpSender requires core.IsStarted.
            TryAttachNativeUdpSender(SessionManager.Instance.Client);

            // Deadline and overrun accounting are reset just before the pump starts, so startup
            // time is not counted against it.
            ResetNativeDeadlineWindow();
            ResetCaptureOverrunAccounting();
            // Set before the thread starts so the loop sees it running from its first check. As a
            // background thread it does not keep the process alive.
            nativePumpRunning = true;
            nativePumpThread = new Thread(NativePumpLoop)
            {
                IsBackground = true,
                Name = "NativeMonitorPump",
                Priority = ThreadPriority.AboveNormal
            };
            nativePumpThread.Start();

            ManagedPeerDemand.EnsureStarted();

            AudioEngine.Instance.TryAttachNativeBroadcastMixerToCurrentMonitor();

            NativeTrace($"開始 (buffer {n} / {core.SampleRate}Hz / in {nativeCaptureChannels}ch / out {core.OutputChannels}ch)");

            // 機器の遅れのテレメトリを、ネイティブのコアが開いた stream の実測から送る。
            TrackNativeDeviceTelemetry(core);
            // Telemetry runs last and catches its own exceptions, so it cannot turn a successful
            // start into a failure.
            return true;
        }

        /// <summary>
        /// 機器の遅れのテレメトリ値を、ネイティブのコアが実際に開いた stream から作って送る。
        /// </summary>
        private void TrackNativeDeviceTelemetry(NativeAudioCoreBridge core)
        {
            // Any exception is caught and only its type name is traced, so a telemetry failure
            // never propagates to StartNative.
            try
            {
                // ドライバのバッファ情報は ASIO のときだけ送り、それ以外は 0 のまま送る。
                string backend = core.IsAsio ? "ASIO" : core.IsWasapi ? "WASAPI" : "";
                // デバイスのレート情報が取れたら、そちらの値で上書きする。
                int deviceBuf = core.FramesPerBuffer;
                // Starts from the core's own rate and block length. Each device-rate field
                // replaces these only when it is positive. convert is true when Convert is
                // nonzero.
                int deviceRate = core.SampleRate;
                int coreBlock = core.FramesPerBuffer;
                bool convert = false;
                if (core.TryGetDeviceRate(out var rate))
                {
                    if (rate.DeviceBufferFrames > 0) deviceBuf = rate.DeviceBufferFrames;
                    if (rate.DeviceSampleRate > 0) deviceRate = rate.DeviceSampleRate;
                    if (rate.CoreBlockFrames > 0) coreBlock = rate.CoreBlockFrames;
                    convert = rate.Convert != 0;
                }

                // Driver preferred, min and max buffer sizes are reported only for ASIO and are 0
                // otherwise. backend is empty when the core reports neither ASIO nor WASAPI.
                var telemetry = new AudioDeviceTelemetry(
                    backend,
                    deviceBuf,
                    deviceRate,
                    core.DeviceInputLatencyFrames,
                    core.DeviceOutputLatencyFrames,
                    core.IsAsio ? core.DevicePreferredBufferFrames : 0,
                    core.IsAsio ? core.DeviceMinBufferFrames : 0,
                    core.IsAsio ? core.DeviceMaxBufferFrames : 0,
                    coreBlock,
                    convert);
                // ShouldSend controls only the trace. TrackAudioDevice is called either way.
                if (telemetry.ShouldSend)
                {
                    NativeTrace(
                        $"機器の遅れ: {backend} block {deviceBuf} @ {deviceRate}Hz / in {telemetry.InLat} out {telemetry.OutLat} frames" +
                        (core.IsAsio ? $" (driver pref {telemetry.PrefBuf} min {telemetry.MinBuf} max {telemetry.MaxBuf})" : "") +
                        (convert ? $" / core block {coreBlock}" : ""));
                }
                Telemetry.TrackAudioDevice(in telemetry);
            }
            catch (Exception ex)
            {
                NativeTrace($"機器の遅れのテレメトリに失敗: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// ネイティブ VST ブリッジの接続状態を読んで、stem tap の書き込み抑止を切り替える。
        /// DAW がつながっているときだけ書き込みを許す。
        /// </summary>
        private void NoteNativeVstClock(NativeAudioCoreBridge core)
        {
            // Writes are suppressed unless the diagnostic read succeeds, Attached is nonzero and
            // Mode equals 1. A failed read also suppresses writes.
            bool suppress = !(core.TryGetVstBridgeDiagnostics(out var diag)
                              && diag.Attached != 0 && diag.Mode == 1);
            // The tap is touched only when the decision changes, so repeated calls with the same
            // state cost just the diagnostic read.
            if (suppress == nativeVstStemSuppressed) return;
            nativeVstStemSuppressed = suppress;
            PribeZa.VstBridge.VstStemTap.Instance.SetSuppressWrites(suppress);
        }

        internal int StartNativeTestSignal(int mode, int periodFrames, int totalPulses, float amplitude,
                                           bool armed, float armThreshold)
        {
            // Returns 0 when no core is running in native mode. Otherwise it returns the core's
            // own code unchanged.
            var core = nativeCore;
            if (core == null || !nativeMode)
                return 0;
            int rc = core.StartTestSignal(mode, periodFrames, totalPulses, amplitude, armed, armThreshold);
            NativeTrace($"同期テストの注入をネイティブで開始 (mode {mode}, period {periodFrames}, " +
                        $"pulses {totalPulses}, amp {amplitude:F2}, armed {armed}, threshold {armThreshold:F0}) rc={rc}");
            return rc;
        }

        internal void StopNativeTestSignal()
        {
            // A no-op when no core exists.
            nativeCore?.StopTestSignal();
        }

        internal bool TryGetNativeTestSignalStatus(out NativeAudioCoreInterop.SsAudioTestSignalStatus status)
        {
            var core = nativeCore;
            if (core == null)
            {
                status = default;
                return false;
            }
            return core.TryGetTestSignalStatus(out status);
        }

        /// <summary>起動済みの core へ現在の設定を push する。</summary>
        internal static void TryPushNativeSettings()
        {
            // This static entry point is a no-op before an instance and a core both exist.
            var self = InstanceOrNull;
            var core = self?.nativeCore;
            if (self == null || core == null)
                return;
            self.ApplyNativeSettings();
        }

        /// <summary>
        /// 起動済みの core で送信の粒度を選び直す。変わったときだけ trace に残す。
        /// </summary>
        internal static void TryReselectNativeTxCanonical(string reason)
        {
            var self = InstanceOrNull;
            var core = self?.nativeCore;
            if (self == null || core == null)
                return;
            try
            {
                // A core without a block length is left on its current TX packet size.
                int frames = core.FramesPerBuffer;
                if (frames <= 0)
                    return;
                // The old value is captured so the trace can show the change. force is false, so
                // the trace is written only when the value changed and the core accepted it.
                var old = self.nativeTxCanonical;
                if (self.ApplyNativeTxCanonical(core, frames, force: false))
                    NativeTrace($"送信の粒度を選び直しました ({reason}): {old} → {self.nativeTxCanonical} frames");
            }
            catch (Exception ex)
            {
                // Errors are logged as a warning, and nativeTxCanonical keeps whatever value it
                // had.
                AppLog.Warn("AsioNative", $"送信の粒度の選び直しに失敗しました ({reason})", ex);
            }
        }

        private bool ApplyNativeTxCanonical(NativeAudioCoreBridge core, int frames, bool force)
        {
            // Uses the core's TX channel count, or the send mixer channel count when the core
            // reports none. FEC settings also affect the size that SendPacketSizing picks.
            int channels = core.TxChannels > 0 ? core.TxChannels : appSetting.asioSetting.sendMixerChannels;
            int canonical = SendPacketSizing.NativeTxCanonicalFrames(frames, channels, appSetting.sessionSetting.fecEnabled);
            // Without force, an unchanged size skips the native call entirely and reports no
            // change.
            if (!force && canonical == nativeTxCanonical)
                return false;
            if (core.SetTxCanonicalFrames(canonical))
            {
                nativeTxCanonical = canonical;
                return true;
            }
            // On rejection, a forced call resets to NativeTxCanonicalFrames, while an unforced
            // call keeps the previous accepted value.
            if (force)
                nativeTxCanonical = NativeTxCanonicalFrames;
            NativeTrace($"!! 送信の粒度 {canonical} をネイティブが受け付けませんでした — {nativeTxCanonical} のまま");
            return false;
        }

        /// <summary>
        /// TX コアと送信先が揃い、ネイティブ送信を使う設定で core が起動済みなら、
        /// 送信 UDP data plane をネイティブ worker へ切り替える。
        /// </summary>
        internal void TryAttachNativeUdpSender(RabbitHoleClient client)
        {
            // The native UDP sender needs a core, a capture sink, the native send path and a
            // started core. Missing any of these marks the switch as inactive.
            var core = nativeCore;
            var sink = captureSink;
            if (core == null || sink == null || !nativeSendActive || !core.IsStarted)
            {
                nativeUdpSendActive = false;
                return;
            }
            // Already switched and the native UDP worker is still running, so the client is not
            // asked again.
            if (nativeUdpSendActive && core.IsTxUdpRunning)
                return;
            bool attached = client.TryStartNativeAudioTx(core, sink);
            nativeUdpSendActive = attached;
            if (attached)
                NativeTrace("送信UDP data plane をネイティブへ切り替えました");
        }

        /// <summary>client 側で UDP が止まったことを、切り替え状態へ反映する。</summary>
        internal void NotifyNativeUdpSenderStopped(NativeAudioCoreBridge core)
        {
            // The reference check keeps a stop notice from an older core from clearing the state
            // of a newer one.
            if (ReferenceEquals(nativeCore, core))
                nativeUdpSendActive = false;
        }

        /// <summary>ネイティブ TX の UDP 統計。取れない場合は null。</summary>
        internal NativeAudioCoreInterop.SsAudioTxUdpStats? GetNativeUdpSendStats()
        {
            // Null when there is no core or the core cannot provide stats.
            var core = nativeCore;
            return core != null && core.TryGetTxUdpStats(out var stats) ? stats : null;
        }

        /// <summary>
        /// 測定用のパルス音をネイティブのモニタ出力へ積む。
        /// </summary>
        internal static bool TryPushNativeMeasurementTone(in MicLatencyPolicy.Stage stage, int sampleRate)
        {
            var self = InstanceOrNull;
            var core = self?.nativeCore;
            return self != null && core != null && self.PushNativeMeasurementTone(core, stage, sampleRate);
        }

        private bool PushNativeMeasurementTone(
            NativeAudioCoreBridge core, in MicLatencyPolicy.Stage stage, int sampleRate)
        {
            // Without playback channels or a sample rate there is nothing to write, so this
            // returns false.
            int playChannels = appSetting.asioSetting.playChannels;
            if (playChannels <= 0 || sampleRate <= 0)
                return false;
            // nativeToneBuf is preallocated for the longest pulse, and it grows here only if a
            // stage needs more.
            int frames = MicLatencyPolicy.PulseFrameCount(in stage, sampleRate);
            int floats = frames * playChannels;
            if (nativeToneBuf.Length < floats)
                nativeToneBuf = new float[floats];
            // One mono sample per frame is copied into every channel, interleaved. With 2
            // channels, frame 3 fills indices 6 and 7.
            for (int i = 0; i < frames; i++)
            {
                float v = MicLatencyPolicy.PulseSampleAt(in stage, i, sampleRate);
                int o = i * playChannels;
                for (int c = 0; c < playChannels; c++)
                    nativeToneBuf[o + c] = v;
            }
            // Reports success only when the core accepted a positive amount from the write.
            return core.WriteMonitorTone(nativeToneBuf, frames) > 0;
        }

        /// <summary>
        /// セルフモニタの音量・ミュートを core へ push する。
        /// </summary>
        internal static void TryPushNativeMonitorGain()
        {
            var self = InstanceOrNull;
            var core = self?.nativeCore;
            if (self == null || core == null)
                return;
            // When self-monitoring is on, the gain is mic volume × self-monitor volume, for
            // example 0.8 × 0.5 = 0.4. When it is off, the gain is 0. Mute is passed separately.
            var s = self.appSetting.sessionSetting;
            bool monitorOn = SelfMonitorGate.IsOn(s);
            core.SetMonitorGain(
                monitorOn ? self.session.MicVolume * s.selfMonitorVolume : 0f,
                self.session.MicMuted);
        }

        /// <summary>
        /// peer ごとの音量・ミュートを core へ push する。
        /// </summary>
        internal static void TryPushNativePeerLevel(string userName, float volume, bool muted)
        {
            // Empty names are ignored. Everything else goes to ChannelStripSettings.
            if (string.IsNullOrEmpty(userName)) return;
            ChannelStripSettings.ApplyNativePeerLevel(userName, volume, muted);
        }

        /// <summary>
        /// 現在の設定を core へ押し直す。
        /// </summary>
        internal void ApplyNativeSettings()
        {
            var core = nativeCore;
            // Does nothing before a core is published. StartNative assigns nativeCore before
            // calling this.
            if (core == null) return;
            var s = appSetting.sessionSetting;

            bool monitorOn = SelfMonitorGate.IsOn(s);
            core.SetMonitorGain(
                monitorOn ? session.MicVolume * s.selfMonitorVolume : 0f,
                session.MicMuted);
            // Strip slot 2 gets the mic strip and slot 0 the self-monitor strip, both built with
            // the stereo flag set to true.
            core.SetStrip(2, ChannelStripSettings.BuildParams(s.micChannelStrip, true));
            core.SetStrip(0, ChannelStripSettings.BuildParams(s.selfMonitorChannelStrip, true));
            // Each send is 0 when its strip's reverb is off. The two sends are summed and capped
            // at 1, so 0.6 + 0.7 gives 1.0. The bus is enabled only when monitor reverb is on and
            // the sum is above 0.
            float micSend = s.micChannelStrip.reverbEnabled
                ? Math.Clamp(s.micReverbSendToMonitor, 0f, 1f) : 0f;
            float selfMonSend = s.selfMonitorChannelStrip.reverbEnabled
                ? Math.Clamp(s.selfMonitorChannelStrip.reverbSend, 0f, 1f) : 0f;
            float busSend = Math.Clamp(micSend + selfMonSend, 0f, 1f);
            // リバーブバスのチューニングはセルフモニタのストリップの値を使う。
            var selfMonStrip = s.selfMonitorChannelStrip;
            core.SetReverbBus(
                s.monitorReverb.enabled && busSend > 0f, busSend,
                Math.Clamp(s.monitorReverb.wetGain, 0f, 2f),
                Math.Clamp(selfMonStrip.reverbDecaySec, 0.2f, 12f),
                Math.Clamp(selfMonStrip.reverbDamping, 0f, 0.95f),
                Math.Clamp(selfMonStrip.reverbBandwidth, 0.05f, 1f),
                Math.Clamp(selfMonStrip.reverbPreDelayMs, 0f, 190f));

            // マスター終段はネイティブのモニタ経路を使うときだけ載せ、それ以外は中立にする。
            bool useMaster = appSetting.asioSetting.useNativeMonitorPath;
            // Slot 1 carries the master strip only when the native monitor path is enabled, and is
            // neutral otherwise.
            core.SetStrip(1, useMaster
                ? ChannelStripSettings.BuildParams(s.monitorMasterStrip, true)
                : ChannelStripParams.Neutral);

            var vp = s.micVoiceChanger.ToRuntimeParams();

            // 声の高さ範囲がこのブロック長で使えなければ high へ落とす。
            int framesForVoice = Math.Max(64, core.FramesPerBuffer);
            if (core.FramesPerBuffer > 0 && !MicVoiceChanger.IsVoiceRangeAllowed(vp.VoiceRange, framesForVoice))
            {
                NativeTrace($"声の高さ範囲 {vp.VoiceRange} はブロック {framesForVoice} では" +
                            " 使えないので high へ落とします");
                vp.VoiceRange = 2;
            }
            // Records the range after any fallback, so it reflects what the core actually
            // received.
            nativeEffectiveVoiceRange = vp.VoiceRange;
            core.SetVoiceChanger(vp);

            var ns = s.micNoiseSuppressor;
            // An override from auto-setup takes precedence over the stored noise suppressor
            // setting.
            if (MicAutoSetupController.TryGetNoiseSuppressorOverride(out bool nsOverride, out float nsDb))
                core.SetNoiseSuppressor(nsOverride, nsDb);
            else
                core.SetNoiseSuppressor(ns.enabled, ns.ReductionDb);
            PribeZa.PluginHost.PluginInsertService.Apply(core, s);

            // Lane 1, which StartNative primes with the host-mix cushion, is set to gain 1 and
            // enabled.
            core.SetLane(1, 1f, true);
            core.SetPeerMix(appSetting.asioSetting.useNativePeerMix);
            if (appSetting.asioSetting.useNativePeerMix)
                NativeTrace("ネイティブ peer ミックスを有効化");
            // Cleared so the runtime and BGM state are resent after a settings push.
            runtimeStateInitialized = false;
            bgmProgramRuntimeInitialized = false;
            bgmStampStateInitialized = false;

            // Slot 4 is always set, from the master strip source for the Send role.
            core.SetStrip(4, ChannelStripSettings.BuildParams(
                ChannelStripSettings.MasterStripSourceFor(s, ChannelStripSettings.StripRole.Send), true));
            // Send-side settings go out only when the native send path is active.
            if (nativeSendActive)
            {
                // Slot 3 reuses the mic strip, with the stereo flag taken from IsSendStereo rather
                // than always true.
                core.SetStrip(3, ChannelStripSettings.BuildParams(s.micChannelStrip, ChannelStripSettings.IsSendStereo()));
                var micStrip = s.micChannelStrip;
                // The send reverb uses only the mic send and mic strip tuning. Unlike the monitor
                // bus, the self-monitor send plays no part here.
                float micSendToReverb = micStrip.reverbEnabled
                    ? Math.Clamp(s.micReverbSendToMonitor, 0f, 1f) : 0f;
                core.SetSendReverbBus(
                    s.sendReverb.enabled && micSendToReverb > 0f, micSendToReverb,
                    Math.Clamp(s.sendReverb.wetGain, 0f, 2f),
                    Math.Clamp(micStrip.reverbDecaySec, 0.2f, 12f),
                    Math.Clamp(micStrip.reverbDamping, 0f, 0.95f),
                    Math.Clamp(micStrip.reverbBandwidth, 0.05f, 1f),
                    Math.Clamp(micStrip.reverbPreDelayMs, 0f, 190f));
                sendRuntimeInitialized = false; // control を次パスで再送する
                runtimeStateInitialized = false;
                bgmProgramRuntimeInitialized = false;
                bgmStampStateInitialized = false;
            }
        }

        /// <summary>
        /// HostMix の先出し（ms）を、ブロック長の倍数のフレーム数へ切り上げる（最低 1 ブロック）。
        /// </summary>
        internal static int HostMixCushionFrames(int framesPerBlock, int sampleRate, double cushionMs)
        {
            // Any non-positive input means no cushion at all.
            if (framesPerBlock <= 0 || sampleRate <= 0 || cushionMs <= 0) return 0;
            // The cushion is rounded up to whole frames and then up to whole blocks. 1 ms at 48000
            // Hz is 48 frames, which becomes one 256-frame block. 10 ms is 480 frames, which
            // becomes 512.
            int frames = (int)Math.Ceiling(cushionMs * sampleRate / 1000.0);
            return Math.Max(1, (frames + framesPerBlock - 1) / framesPerBlock) * framesPerBlock;
        }

        /// <summary>
        /// 隔離しておいたポンプのうち、スレッドが終了したものの core を破棄してリストから外す。
        /// </summary>
        private static void ReapQuarantinedPumps()
        {
            // The list itself is the lock object, shared with QuarantinedPumpCount.
            lock (quarantinedPumps)
            {
                // Walks backwards so RemoveAt does not shift entries that have not been checked
                // yet.
                for (int i = quarantinedPumps.Count - 1; i >= 0; i--)
                {
                    var (th, core) = quarantinedPumps[i];
                    if (th.IsAlive) continue; // まだポンプが使っている（core dispose は UAF）
                    core.Dispose();
                    quarantinedPumps.RemoveAt(i);
                    NativeTrace("隔離していたポンプが終了したので破棄しました");
                }
            }
        }

        /// <summary>
        /// Counted under the same lock that ReapQuarantinedPumps holds while removing entries.
        /// </summary>
        internal static int QuarantinedPumpCount
        {
            get { lock (quarantinedPumps) return quarantinedPumps.Count; }
        }
    }
}
