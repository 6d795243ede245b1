/*
 * Moves audio between a native audio core and the managed side, and reports how well that pump
 * keeps time. StopNative tears the native path down in order and ends the background loop run by
 * NativePumpLoop. On each pass, EvaluatePumpMode asks a policy whether the pump must block. With
 * no reason to block, the loop sleeps 10 ms between PumpTick calls, which only read meters, feed
 * BGM and drain the capture tap. Otherwise it waits for each captured block and runs PumpOneBlock,
 * which converts input, renders the monitor mix, echoes and sends. The mode, switch count and
 * timing counters are written with Volatile/Interlocked so other threads can read them through the
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using PribeZa.NativeBridge;
using PribeZa.PluginHost;
using PribeZa.VstBridge;

namespace PribeZa
{
    public partial class AsioManager
    {
        /// <summary>コールバック間隔の比を積むヒストグラムの棚の境目。</summary>
        public static readonly double[] AsioIntervalRatioBounds =
        {
            0.125, 0.25, 0.5, 0.75, 0.9, 1.1, 1.25, 1.5, 2.0, 3.0, 5.0, 10.0, double.PositiveInfinity,
        };

        /// <summary>
        /// Same bounds for JSON output. JSON has no literal for infinity, so the last, open-ended
        /// bound becomes null and the other twelve pass through unchanged.
        /// </summary>
        public static readonly double?[] AsioIntervalRatioBoundsForJson =
            Array.ConvertAll(AsioIntervalRatioBounds, b => double.IsInfinity(b) ? (double?)null : b);

        public static int TestPumpTickMsOverride = 0;

        /// <summary>
        /// Anchored at the start of the text. It splits a message such as "Error code [X] while
        /// calling ASIO method &lt;Y&gt;" into the named groups code and method. A message that
        /// does not start this way does not match.
        /// </summary>
        private static readonly Regex AsioMessagePattern = new(
            @"^Error code \[(?<code>[^\]]+)\] while calling ASIO method <(?<method>[^>]+)>",
            RegexOptions.CultureInvariant);

        /// <summary>2 秒で終わらなかったポンプと、その core (破棄せずに隔離しておく)。</summary>
        private static readonly List<(Thread Thread, NativeAudioCoreBridge Core)> quarantinedPumps = new();

        /// <summary>
        /// Read once when the type is initialized. When the variable is exactly "1", every
        /// EvaluatePumpMode call passes Disabled = true to the policy, so changing the variable
        /// later has no effect.
        /// </summary>
        private static readonly bool pumpTickDisabled = Environment.GetEnvironmentVariable("CALLETRO_PUMP_BLOCK") == "1";

        /// <summary>
        /// Result of probing a device's rate. Both values are nullable, so "could not tell" stays
        /// separate from a real rate or a real false.
        /// </summary>
        public readonly record struct AsioRateProbe(double? CurrentSampleRate, bool? DesiredSupported);

        /// <summary>ネイティブ・コアのポンプのいまのモード (ブロック/刻み)。</summary>
        internal NativePumpMode PumpMode => (NativePumpMode)Volatile.Read(ref pumpMode);
        /// <summary>最後に決めたポンプのモードの理由。</summary>
        internal NativePumpBlockReason PumpBlockReason => (NativePumpBlockReason)Volatile.Read(ref pumpBlockReason);
        /// <summary>刻みの回数。</summary>
        internal long PumpTicks => Interlocked.Read(ref pumpTicks);
        /// <summary>10 ミリ秒の周期が 30 ミリ秒以上空いた回数。</summary>
        internal long PumpTickLate => Interlocked.Read(ref pumpTickLate);
        /// <summary>刻みの間隔の最大 (ミリ秒)。</summary>
        internal double PumpTickMaxGapMs => Interlocked.Read(ref pumpTickMaxGapUs) / 1000.0;
        /// <summary>ブロック/刻み の切り替えの回数。</summary>
        internal long PumpModeSwitches => Interlocked.Read(ref pumpModeSwitches);
        /// <summary>最後に切り替わった時の理由。</summary>
        internal NativePumpBlockReason PumpModeLastSwitchReason => (NativePumpBlockReason)Volatile.Read(ref pumpModeLastSwitchReason);

        /// <summary>
        /// Stops the native path so that nothing touches the core after it is released. Consumers
        /// are detached while nativeCore is still set, then the flags are cleared, which also ends
        /// the pump loop. Only after that is the core disposed or set aside.
        /// </summary>
        private void StopNative()
        {
            // Raised first, before any teardown step.
            nativeStopping = true;
            NativeAudioCoreBridge? core = nativeCore;
            if (core != null && core.IsVstBridge)
            {
                // The VST shutdown and the clearing of the owner session id happen together under
                // nativeVstOwnerGate. Another holder of the gate never sees a shut-down bridge
                // that still has an owner.
                lock (nativeVstOwnerGate)
                {
                    core.VstShutdown();
                    nativeVstOwnerSessionId = null;
                }
                NativeVstStems.OnNativeStopped();
                // Stem-tap writes were suppressed while the native VST path owned the stems, so
                // they are turned back on here.
                if (nativeVstStemSuppressed)
                {
                    nativeVstStemSuppressed = false;
                    VstStemTap.Instance.SetSuppressWrites(false);
                }
            }
            NativeAuxSound.Detach(core);
            NativeAppAudio.Detach(core);
            if (core != null)
            {
                PluginInsertService.Detach(core);
            }
            AudioEngine.Instance.DetachNativeBroadcastMixerBeforeMonitorStop();
            if (core != null)
            {
                SessionManager.Instance.Client?.StopNativeAudioTx(core);
            }
            nativeUdpSendActive = false;
            nativeSendActive = false;
            nativeMode = false;
            // Clearing this flag makes the pump's while condition false. The loop can only see it
            // after its current wait, sleep or block finishes.
            nativePumpRunning = false;
            ManagedPeerDemand.ForceFull("ネイティブのモニターを停止");
            Thread? thread = nativePumpThread;
            nativePumpThread = null;
            nativeCore = null;
            NativePeerIngress.SetAudioCore(null);
            // The thread gets up to 2000 ms to leave the loop. If it is still running, it may
            // still call the core, so the core is kept alive beside its thread instead of being
            // disposed. With no thread, or once it has joined, the core is disposed right away.
            if (thread != null && !thread.Join(2000) && core != null)
            {
                // The list itself is the lock, because quarantined entries are added here and are
                // also read when they are reaped.
                lock (quarantinedPumps)
                {
                    quarantinedPumps.Add((thread, core));
                }
                NativeTrace("ポンプが 2 秒で終わらないので core ごと隔離しました");
            }
            else
            {
                core?.Dispose();
            }
            ReapQuarantinedPumps();
            sendRuntimeInitialized = false;
            runtimeStateInitialized = false;
            bgmProgramRuntimeInitialized = false;
            bgmStampStateInitialized = false;
            myWaveProvider = null;
            NativeTrace("停止");
        }

        /// <summary>
        /// The body of the pump thread. It takes the core once at entry, so a later change of
        /// nativeCore does not affect a loop that is already running. It starts in Block mode with
        /// the capture tap assumed on, matching SwitchPumpMode's rule that Block always has the tap
        /// on.
        /// </summary>
        private void NativePumpLoop()
        {
            ProAudioThread.Enter("NativeMonitorPump");
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null)
            {
                return;
            }
            // Native capture samples arrive on the PCM16 scale. Multiplying by 1/32767 maps them
            // to -1..1, so 16383.5 becomes 0.5.
            const float fromPcm16 = 1f / 32767f;
            int frames = core.FramesPerBuffer;
            int playCh = appSetting.asioSetting.playChannels;
            NativePumpMode mode = NativePumpMode.Block;
            bool tapOn = true;
            pumpMode = (int)NativePumpMode.Block;
            while (nativePumpRunning)
            {
                // Re-evaluated on every pass. A change of recording, sending or monitoring state
                // switches the mode within one 10 ms sleep or one capture wait.
                NativePumpBlockReason reason = EvaluatePumpMode();
                Volatile.Write(ref pumpBlockReason, (int)reason);
                NativePumpMode want = reason == NativePumpBlockReason.None ? NativePumpMode.Tick : NativePumpMode.Block;
                if (want != mode)
                {
                    SwitchPumpMode(core, want, reason, ref tapOn);
                    mode = want;
                }
                if (mode == NativePumpMode.Tick)
                {
                    bool worldOn = WorldVoiceCapture.IsEnabled;
                    // In Tick mode, the native capture tap follows WorldVoiceCapture.IsEnabled. It
                    // is only called on a change, so an unchanged state costs no native call.
                    if (worldOn != tapOn)
                    {
                        core.SetCaptureTap(worldOn);
                        tapOn = worldOn;
                    }
                    // Exceptions are traced and swallowed, so one bad tick or block does not end
                    // the pump thread.
                    try
                    {
                        PumpTick(core, frames, fromPcm16, tapOn);
                    }
                    catch (Exception ex)
                    {
                        NativeTrace("ポンプ (刻み) で例外: " + ex.Message);
                    }
                    Thread.Sleep(10);
                }
                else if (core.WaitCapture(50))
                {
                    // Reads at most frames frames into the shared nativeCaptureBuf. If WaitCapture
                    // returns false, nothing is read and the loop checks the running flag and the
                    // mode again.
                    int got = core.ReadCapture(nativeCaptureBuf, frames);
                    if (got > 0)
                    {
                        try
                        {
                            PumpOneBlock(core, got, playCh, fromPcm16);
                        }
                        catch (Exception ex)
                        {
                            NativeTrace("ポンプで例外: " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ポンプのモード (ブロック/刻み) を決める。ブロックが要らなければ理由なしを返す。
        /// </summary>
        private NativePumpBlockReason EvaluatePumpMode()
        {
            BgmPlayer player = BgmPlayer.Instance;
            bool auxCanOwn = NativeAuxSound.CanOwn;
            bool monitoring = runtimeStateInitialized && nativeMonitorBgmActive;
            bool sending = nativeSendActive;
            var input = new NativePumpInputs(
                Disabled: pumpTickDisabled,
                NativeMonitorRoute: monitoring,
                LightActive: ManagedPeerDemand.LightActive,
                NativeSendActive: sending,
                NativeUdpSendActive: nativeUdpSendActive,
                CaptureConsumerMask: CaptureTapDemand.ActiveMask,
                MicLatencyDialog: MicLatencyMeasurement.SuppressSelfMonitor,
                EchoReturnActive: EchoReturn.IsActive,
                TestSignalInjectorActive: TestSignalInjector.IsActive,
                TestBgmInjectorActive: TestBgmInjector.IsActive,
                BgmPlaying: player.IsPlaying,
                BgmProgramPrepared: player.IsNativeProgramPrepared,
                AuxMonitorLaneNeeded: AuxSoundEngine.NativeMonitorLaneNeeded(auxCanOwn && monitoring),
                AuxSendLaneNeeded: sending && AuxSoundEngine.NativeSendLaneNeeded(auxCanOwn && sending),
                ManagedWaveformCapture: AudioStream.SyncMonitorWaveformCaptureEnabled);
            return NativePumpModePolicy.Decide(in input);
        }

        /// <summary>
        /// 切りかえ。ブロックに戻すときは取り込みタップを必ず戻す。
        /// </summary>
        private void SwitchPumpMode(NativeAudioCoreBridge core, NativePumpMode want,
            NativePumpBlockReason reason, ref bool tapOn)
        {
            // The switch number n is used both for the counter and to throttle the trace.
            long n = Interlocked.Increment(ref pumpModeSwitches);
            Volatile.Write(ref pumpModeLastSwitchReason, (int)reason);
            Volatile.Write(ref pumpMode, (int)want);
            if (want == NativePumpMode.Block)
            {
                // Block mode reads capture through ReadCapture every block, so a tap turned off
                // during Tick mode is turned back on. The caller's tapOn is updated through ref so
                // the loop stays in step.
                if (!tapOn)
                {
                    core.SetCaptureTap(true);
                    tapOn = true;
                }
                // Zeroing the last timestamp makes the next block skip the gap check. The time
                // spent in the other mode is not counted as a late block. The Tick branch resets
                // lastPumpTickUs for the same reason.
                Volatile.Write(ref lastAsioCallbackUs, 0);
            }
            else
            {
                Volatile.Write(ref lastPumpTickUs, 0);
            }
            // Traces the first 20 switches, then only every 100th (100, 200, …). Switch 21 through
            // 99 are silent, so rapid flapping does not flood the trace.
            if (n <= 20 || n % 100 == 0)
            {
                NativeTrace(want == NativePumpMode.Tick
                    ? $"ポンプを刻みモードへ ({10}ms ごと、切り替え {n} 回目)"
                    : $"ポンプをブロックモードへ (理由 {NativePumpModePolicy.Describe(reason)}、切り替え {n} 回目)");
            }
        }

        /// <summary>
        /// 刻みモード: 決められた周期で 1 回だけ呼ばれる。
        /// </summary>
        private void PumpTick(NativeAudioCoreBridge core, int frames, float fromPcm16, bool tapOn)
        {
            // The tick is meant to run every 10 ms. A gap over 30000 µs counts as late and may
            // raise the maximum gap. For example, a 45 ms gap is counted, but a 25 ms gap is not.
            // The first tick after a reset has no previous stamp and is skipped.
            long now = AudioPacket.NowUs;
            if (Volatile.Read(ref lastPumpTickUs) > 0)
            {
                long gap = now - Volatile.Read(ref lastPumpTickUs);
                if (gap > 30000)
                {
                    Interlocked.Increment(ref pumpTickLate);
                    InterlockedMaxLong(ref pumpTickMaxGapUs, gap);
                }
            }
            Volatile.Write(ref lastPumpTickUs, now);
            Interlocked.Increment(ref pumpTicks);
            RefreshNativeRuntimeState(core);
            NoteCaptureTapConsumers(core);
            SampleNativeDeadlineBucket(core);
            if (core.IsVstBridge)
            {
                NoteNativeVstClock(core);
            }

            // 入力のメーターだけは刻みで拾う。
            if (core.TryReadInputMeter(out float micMeterL, out float micMeterR, out long micMeterFrames) && micMeterFrames > 0)
            {
                ObservedAsioBufferSamples = frames;
                var asioSett = appSetting.asioSetting;
                // Stereo peaks are pushed only when the settings ask for two or more mic channels
                // and the capture really has two or more. Otherwise the louder side is sent as
                // both L and R.
                bool micStereo = asioSett.micChannels >= 2 && nativeCaptureChannels >= 2;
                float maxInt = Math.Max(micMeterL, micMeterR);
                if (micStereo)
                {
                    session.PushMicInputPeak(micMeterL, micMeterR, true, micMeterFrames);
                }
                else
                {
                    session.PushMicInputPeak(maxInt, maxInt, false, micMeterFrames);
                }
                // The peak is clamped to 1 and scaled to PCM16. For example, 0.5 gives 16383 and
                // 1.3 gives 32767. It is compared against the peak thresholds.
                int vol = (int)(Math.Min(maxInt, 1.0f) * 32767f);
                StatReadCount += (int)micMeterFrames;
                StatMaxVol = vol;
                // Each peak flag is set only while it is clear, so its time marks the first
                // crossing and not the latest.
                if (!StatIsPeak && StatMaxVol > StatPeakThreshold)
                {
                    StatIsPeak = true;
                    StatPeakTime = DateTime.Now;
                }
                if (appSetting.sessionSetting.isSendVoice && !session.SendPeakDetected && vol > session.SendPeakThreshold)
                {
                    session.SendPeakDetected = true;
                    session.RecvPeakDetected = false;
                    session.SendPeakTime = DateTime.Now;
                }
            }
            // BGM のプログラム供給。
            var playerT = BgmPlayer.Instance;
            if (playerT.IsPlaying || playerT.IsNativeProgramActive)
            {
                if (core.TryGetDiagnostics(out var diagT))
                {
                    // Passes the core's count of consumed BGM program frames and its generation,
                    // so the player can supply more of the program in step with the native side.
                    playerT.TickNativeProgram(frames, diagT.BgmProgramFramesConsumed, diagT.BgmProgramGeneration);
                }
            }
            if (tapOn && WorldVoiceCapture.IsEnabled)
            {
                int capCh = nativeCaptureChannels;
                int sampleRate = appSetting.asioSetting.sampleRate;
                // Drains queued capture for the world-voice feed, at most 64 reads per tick. A
                // short read (fewer than frames) means the queue is empty, so draining stops
                // early. Samples are scaled to -1..1 in place before each Feed.
                for (int drain = 0; drain < 64; drain++)
                {
                    int captured = core.ReadCapture(nativeCaptureBuf, frames);
                    if (captured <= 0)
                    {
                        break;
                    }
                    int count = captured * capCh;
                    for (int i = 0; i < count; i++)
                    {
                        nativeCaptureBuf[i] *= fromPcm16;
                    }
                    WorldVoiceCapture.Feed(nativeCaptureBuf, captured, capCh, sampleRate);
                    if (captured < frames)
                    {
                        break;
                    }
                }
            }
            session.PlaybackAudioMixer?.MarkReadAlive();
        }

        /// <summary>
        /// Handles one captured block in Block mode, where got frames are already in
        /// nativeCaptureBuf. It times the gap since the last block, feeds the input, drives dry
        /// capture and recording, processes the block, and renders the monitor mix into lane 1. It
        /// then runs echo return and native TX.
        /// </summary>
        private void PumpOneBlock(NativeAudioCoreBridge core, int got, int playCh, float fromPcm16)
        {
            long now = AudioPacket.NowUs;
            long blockStartTicks = Stopwatch.GetTimestamp();

            // 前回のブロックからの間隔を測る。デッドラインの 2 倍を超えたら遅れとして数える。
            if (Volatile.Read(ref lastAsioCallbackUs) > 0)
            {
                long gap = now - Volatile.Read(ref lastAsioCallbackUs);
                // A block counts as late when its gap is more than twice the deadline. With a 5333
                // µs deadline, a gap over 10666 µs counts. A new maximum also records the block
                // count at which it happened. pumpBlocks only advances once a previous stamp
                // exists.
                if (gap > pumpDeadlineUs * 2)
                {
                    Interlocked.Increment(ref pumpLateBlocks);
                    if (gap > Interlocked.Read(ref pumpMaxGapUs))
                    {
                        InterlockedMaxLong(ref pumpMaxGapUs, gap);
                        Interlocked.Exchange(ref pumpMaxGapAtBlock, Interlocked.Read(ref pumpBlocks));
                    }
                }
                Interlocked.Increment(ref pumpBlocks);
            }
            Volatile.Write(ref lastAsioCallbackUs, now);
            int capCh = nativeCaptureChannels;
            int count = got * capCh;
            EnsureInputBuffers(got, capCh);
            for (int i = 0; i < count; i++)
            {
                audioInputSamples[i] = nativeCaptureBuf[i] * fromPcm16;
            }
            bool autoMicSetup = MicAutoSetupCapture.IsActive;
            if (autoMicSetup)
            {
                MicAutoSetupCapture.FeedTap(nativeCaptureBuf, got, capCh);
            }
            var rec = MultiTrackRecorder.Instance;
            bool measuring = MicLatencyMeasurement.IsActive;
            bool want = rec.IsRecording || measuring || autoMicSetup;
            // Dry capture runs while recording, measuring mic latency or auto-setting up the mic.
            // The native call is made only when that need changes.
            if (want != nativeDryCaptureOn)
            {
                core.SetDryCapture(want);
                nativeDryCaptureOn = want;
            }
            if (want)
            {
                int dr = core.ReadDryCapture(nativeDryBuf, got);
                int drCount = dr * capCh;
                if (dr > 0 && autoMicSetup)
                {
                    MicAutoSetupCapture.FeedDry(nativeDryBuf, dr, capCh);
                }
                if (dr > 0 && rec.IsRecording)
                {
                    // Rounds each dry sample, clamps it to the 16-bit range and writes it as two
                    // little-endian bytes. For example, 40000.2 becomes 32767, which is written as
                    // 0xFF then 0x7F.
                    for (int j = 0; j < drCount; j++)
                    {
                        int v = (int)MathF.Round(nativeDryBuf[j]);
                        if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
                        nativeDryBytes[j * 2] = (byte)(v & 0xFF);
                        nativeDryBytes[j * 2 + 1] = (byte)((v >> 8) & 0xFF);
                    }
                    rec.StageDryMicPcm16(nativeDryBytes, drCount * 2, capCh);
                }
                // The substitution only happens when the dry read filled the whole block. A short
                // dry read would otherwise leave the input half dry and half processed.
                if (measuring && dr == got)
                {
                    // 遅延の測定中は、入力を乾いた入力へ取り替える。
                    for (int i = 0; i < drCount; i++)
                    {
                        audioInputSamples[i] = nativeDryBuf[i] * fromPcm16;
                    }
                }
            }

            RefreshNativeRuntimeState(core);
            NoteCaptureTapConsumers(core);
            SampleNativeDeadlineBucket(core);
            if (core.IsVstBridge)
            {
                NoteNativeVstClock(core);
            }
            long captureStartTicks = Stopwatch.GetTimestamp();
            ProcessCapturedBlock(capCh, got, now, -1, blockStartTicks);
            // Records how long ProcessCapturedBlock took, as the capture phase of the block's
            // timing breakdown.
            RecordPumpPhase(ref pumpCapturedMaxUs, ref pumpCapturedMaxAtBlock, captureStartTicks);

            var provider = myWaveProvider;
            if (provider == null)
            {
                return;
            }
            // When the BGM monitor is on and light peer demand is active, rendering is skipped.
            // The mixer is only marked alive and the light block is counted.
            if (nativeMonitorBgmActive && ManagedPeerDemand.LightActive)
            {
                session.PlaybackAudioMixer?.MarkReadAlive();
                Interlocked.Increment(ref pumpLightBlocks);
            }
            else
            {
                // The provider gives 4-byte floats, one per channel for each frame. For example,
                // 256 frames × 2 channels need 2048 bytes. If the monitor buffer is smaller, the
                // method returns before the echo and TX steps.
                int bytes = got * 4 * playCh;
                if (nativeMonitorBytes.Length < bytes)
                {
                    return;
                }

                long renderStartTicks = Stopwatch.GetTimestamp();
                int read = provider.Read(nativeMonitorBytes, 0, bytes);
                RecordPumpPhase(ref pumpRenderMaxUs, ref pumpRenderMaxAtBlock, renderStartTicks);
                if (read <= 0)
                {
                    return;
                }
                // The frame count comes from what the provider actually returned, not from got. A
                // short read writes fewer frames to the lane.
                int frames = read / (4 * playCh);
                // float を PCM16 のスケールへ。
                int totalSamples = frames * playCh;
                Buffer.BlockCopy(nativeMonitorBytes, 0, nativeHostMixBuf, 0, totalSamples * 4);
                for (int i = 0; i < totalSamples; i++) { nativeHostMixBuf[i] *= 32767f; }
                if (!nativeMonitorBgmActive)
                {
                    core.WriteLane(1, nativeHostMixBuf, frames);
                }
            }

            if (EchoReturn.IsActive)
            {
                EchoReturn.PumpNative(this, core, got, nativeMonitorTapChannels, core.TxChannels);
            }

            // Native TX is dispatched here only when the UDP path is not sending.
            if (nativeSendActive && !nativeUdpSendActive)
            {
                DispatchNativeTx(core);
            }
        }

        /// <summary>
        /// Adapter through which the native TX packetizer takes packets from the owner's
        /// preallocated pool and hands finished ones to the capture sink.
        /// </summary>
        private readonly struct NativeTxTarget : NativeTxBlockPackets.ITarget
        {
            private readonly AsioManager owner;
            private readonly ICaptureSink sink;

            public NativeTxTarget(AsioManager owner, ICaptureSink sink)
            {
                this.owner = owner;
                this.sink = sink;
            }

            public AudioPacket Rent(out byte[] bytes)
            {
                // Round-robin over the preallocated packets and byte arrays. With 8 slots, slot 7
                // is followed by slot 0. A packet is handed out again after every other slot has
                // been rented once.
                int slot = owner.nativeTxSlot;
                owner.nativeTxSlot = (slot + 1) % owner.nativeTxPackets.Length;
                bytes = owner.nativeTxPacketBytes[slot];
                return owner.nativeTxPackets[slot];
            }

            public void Reset(AudioPacket packet, byte[] bytes, int channels, long timestamp)
            {
                // Each reuse gets a fresh counter from the sink, so reused packet objects still
                // carry increasing capture numbers.
                ResetAudioPacket(packet, bytes, channels, sink.NextCaptureCounter(), timestamp);
            }

            public long NowTicks() => Stopwatch.GetTimestamp();
            public long NowUs() => AudioPacket.NowUs;

            public void Dispatch(AudioPacket packet) => sink.DispatchCaptured(packet);
        }

        internal sealed class NativeWasapiOpenRequest
        {
            public string? CaptureDeviceId;
            public string? RenderDeviceId;
            public int BufferMs;
            public bool Exclusive;
        }

        private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

        private struct MSG
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }
    }
}
