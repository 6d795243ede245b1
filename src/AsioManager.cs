/*
 * Starts, stops and measures the monitor audio path on an ASIO device. Start either hands the work
 * to the native core or opens a managed AsioOut, and records in AsioMonitorManagedCode why the
 * managed path was taken. Before callbacks begin, it pre-sizes ring buffers of packets so the
 * real-time callback can reuse slots instead of allocating. The Record* methods turn per-callback
 * tick counts into per-second bucket statistics, deadline-miss counts and fixed-size rings of
 * timing events, all skipped during a warmup window. Stop and Start both reset that shared state
 * through ResetAsioObservationStats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using PribeZa.NativeBridge;
using NAudio.Wave;

namespace PribeZa
{
    /// <summary>
    /// ASIO オーディオI/Fを使った経路。AsioOut で入出力する。
    /// </summary>
    public partial class AsioManager
    {
        public void Start(AudioBackendStartContext ctx)
        {
            // This runs first, before either the native or the managed path opens the driver.
            ReleaseControlPanelDriver(ControlPanelWindowGraceMs);

            // Native 経路が許可されていて実際に使えるなら、そちらへ渡し managed の AsioOut
            // は作らない(同じドライバを二重に開かない)。使えない・起動に失敗した場合は
            // フォールバックが許されていれば下の managed 経路がそのまま走る。
            if (appSetting.asioSetting.useNativeAudioCore)
            {
                // When the native core cannot load, the reason code is kept and the method either
                // throws or, if fallback is allowed, continues into the managed path below.
                if (!NativeAudioCoreBridge.IsAvailable)
                {
                    AsioMonitorManagedCode = "core_load_failed";
                    if (!NativeAudioStartException.AllowFallback)
                        throw new NativeAudioStartException(
                            AudioRoleId.Monitor, AudioBackendKind.Asio, "core_load_failed",
                            NativeAudioCoreBridge.UnavailableReason ?? "");
                    NativeTrace("使えないので managed 経路で起動します: " + NativeAudioCoreBridge.UnavailableReason);
                }
                else if (NativeAudioStartException.ForceFail("monitor_asio"))
                {
                    // When ForceFail reports true for "monitor_asio", the native start is not
                    // tried at all. The case is handled exactly like a real start failure, using
                    // the ForcedDetail text.
                    AsioMonitorManagedCode = "start_failed";
                    string forcedDetail = NativeAudioStartException.ForcedDetail("monitor_asio");
                    if (!NativeAudioStartException.AllowFallback)
                        throw new NativeAudioStartException(AudioRoleId.Monitor, AudioBackendKind.Asio,
                            "start_failed", forcedDetail);
                    NativeTrace(forcedDetail + " — managed 経路へ落とします");
                }
                else
                {
                    // On native success the code is cleared to null and the method returns, so no
                    // AsioOut is created and the rest of this method never runs.
                    if (StartNative(ctx))
                    {
                        AsioMonitorManagedCode = null;
                        return;
                    }
                    // A failed native start keeps "start_failed". It throws with
                    // NativeStartFailure unless fallback is allowed.
                    AsioMonitorManagedCode = "start_failed";
                    if (!NativeAudioStartException.AllowFallback)
                        throw new NativeAudioStartException(
                            AudioRoleId.Monitor, AudioBackendKind.Asio, "start_failed", NativeStartFailure);
                    NativeTrace("起動に失敗したので managed 経路へ落とします");
                }
            }
            else AsioMonitorManagedCode = "setting_off";

            // ここにいるのは managed 経路が選ばれた時だけ。
            NativeTrace(appSetting.asioSetting.useNativeAudioCore ? "managed 経路で起動 (native は使えなかった)" : "managed 経路で起動 (設定が managed)");

            var asioSetting = appSetting.asioSetting;
            var sessionSetting = appSetting.sessionSetting;
            // From here only the managed path runs. Statistics and packet rings are reset before
            // the new AsioOut exists, and the reset also empties the rings that are rebuilt below.
            captureSink = ctx.CaptureSink;
            ResetAsioObservationStats();
            // The playback format is 32-bit IEEE float with the configured sample rate and play
            // channel count.
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(asioSetting.sampleRate, asioSetting.playChannels);

            // 各ミキサーにローカルストリームを先に登録しておく。
            PrecreateLocalStreams();

            // The render source is the context's own source when one is given, and otherwise the
            // session's playback mixer.
            myWaveProvider = new MyWaveProvider(ctx.RenderSource ?? session.PlaybackAudioMixer, waveFormat);
            myWaveProvider.Role = AudioRoleId.Monitor;
            myWaveProvider.BackendKind = AudioBackendKind.Asio;

            // The device is opened by its configured name. The input and output channel offsets
            // are applied before initialisation.
            asioOut = new AsioOut(asioSetting.asioDeviceName);
            asioOut.InputChannelOffset = asioSetting.inputChannelOffset;
            asioOut.ChannelOffset = asioSetting.outputChannelOffset;

            myWaveProvider.DrivesBgmClock = true;

            // FramesPerBuffer is only known once AsioOut has been initialised. That is why the
            // buffer preallocation and the voice changer setup come after this call and not before
            // it.
            asioOut.InitRecordAndPlayback(myWaveProvider, asioSetting.playChannels, asioSetting.sampleRate);
            // Real-time callback buffers must exist before the first callback arrives.
            PreallocateAsioMicPacketBuffers(asioOut.FramesPerBuffer, asioSetting.micChannels);
            // The send-mix ring is sized with the same frame count as the mic ring, but uses
            // sendMixerChannels instead of micChannels.
            PreallocateAsioSendMixedPacketBuffers(asioOut.FramesPerBuffer, asioSetting.sendMixerChannels);
            // ゲイン等は OnAudioAvailable が来る前にセットしておく。
            ConfigureVoiceChanger(asioOut.FramesPerBuffer, asioSetting.sampleRate);
            // The handler is attached only after the buffers and DSP are ready. Play then starts
            // the driver callbacks that reach OnAudioAvailable.
            asioOut.AudioAvailable += OnAudioAvailable;
            asioOut.Play();

            // The read counters on this object and on the provider are zeroed after playback has
            // started.
            StatReadCount = 0;
            StatReadBytes = 0;
            StatBufferedBytes = 0;
            StatIsPeak = false;
            myWaveProvider.StatIsPeak = false;
        }

        /// <summary>
        /// 送信マイクへの DSP を <see cref="SessionSetting.micVoiceChanger"/> の設定で組み直す。
        /// </summary>
        public void ConfigureVoiceChanger(int framesPerBuffer, int sampleRate)
        {
            // ブロック長は最低 64 フレームを確保する。
            int blockFrames = Math.Max(64, framesPerBuffer);
            // The block length is the driver buffer size, raised to at least 64 frames. For
            // example, a 32-frame buffer gives 64 and a 256-frame buffer gives 256.
            MicVoiceChanger.Configure(appSetting.sessionSetting.micVoiceChanger.ToRuntimeParams(),
                                      sampleRate, blockFrames);
        }

        /// <summary>
        /// 送信マイクに掛ける設定を入れ直す。
        /// </summary>
        public void RefreshVoiceChangerSettings()
        {
            // In native mode the settings go to the native core instead. Otherwise the current
            // AsioOut buffer size is needed.
            if (nativeCore != null) { ApplyNativeSettings(); return; }
            // Before Start, or after Stop, asioOut is null, so blockFrames is 0 and nothing is
            // applied. The next Start configures the voice changer itself.
            int blockFrames = asioOut?.FramesPerBuffer ?? 0;
            if (blockFrames <= 0) return;
            ConfigureVoiceChanger(blockFrames, appSetting.asioSetting.sampleRate);
        }

        public void Stop()
        {
            // Only one path is active at a time. A native run is stopped natively and the managed
            // AsioOut is not touched.
            if (nativeCore != null) { StopNative(); return; }
            asioOut?.Stop();
            asioOut?.Dispose();
            asioOut = null;
            // Resetting after dispose also drops the mic and send-mix packet rings. The next Start
            // therefore rebuilds them for the new buffer size.
            ResetAsioObservationStats();

        }

        /// <summary>
        /// コールバック内での初回登録を避けるため、使うローカルストリームを先に作る。
        /// </summary>
        void PrecreateLocalStreams()
        {
            // Each mixer is optional: a null mixer is skipped through the null-conditional call.
            session.SendAudioMixer?.EnsureLocalStream("mic");
            session.PlaybackAudioMixer?.EnsureLocalStream("local");
            session.BroadcastMixer?.EnsureLocalStream("local");
        }

        void ResetAsioObservationStats()
        {
            // A null observation means no sample has been taken yet, which is different from a
            // measured value of zero.
            ObservedAsioBufferSamples = 0;
            ObservedAsioCallbackIntervalMs = null;
            ObservedAsioCallbackMaxIntervalMs = null;
            ObservedAsioCallbackProcessingMs = null;
            ObservedAsioCallbackProcessingMaxMs = null;
            ObservedAsioInputProcessingMs = null;
            ObservedAsioInputProcessingMaxMs = null;
            ObservedAsioPlaybackProcessingMs = null;
            ObservedAsioPlaybackProcessingMaxMs = null;
            // A zero timestamp marks the next playback read as having no previous read, so no
            // interval is computed for it.
            lastAsioCallbackUs = 0;
            lastAsioPlaybackReadUs = 0;
            // Clearing the warmup end makes the next IsAsioWarmingUp call open a fresh warmup
            // window, counted from that call.
            Interlocked.Exchange(ref asioWarmupEndTicks, 0);
            Interlocked.Exchange(ref asioWarmupSkippedCallbacks, 0);
            Interlocked.Exchange(ref asioCallbackTotalForService, 0);
            // The service-period trackers forget their burst grouping, so the first callback after
            // a restart begins a new period.
            asioCallbackServicePeriod.Reset();
            asioPlaybackServicePeriod.Reset();
            Interlocked.Exchange(ref asioCallbackDeadlineMissCount, 0);
            Interlocked.Exchange(ref asioInputDeadlineMissCount, 0);
            Interlocked.Exchange(ref asioPlaybackDeadlineMissCount, 0);
            ResetAsioDeadlineMissEvents();
            ResetAsioStatsBuckets(asioCallbackStatsBuckets, asioCallbackStatsResetLock);
            ResetAsioStatsBuckets(asioInputStatsBuckets, asioInputStatsResetLock);
            ResetAsioStatsBuckets(asioPlaybackStatsBuckets, asioPlaybackStatsResetLock);
            ResetAsioPhaseStats(asioMicPacketStats);
            ResetAsioPhaseStats(asioBgmFeedStats);
            ResetAsioPhaseStats(asioBgmReadLockStats);
            ResetAsioPhaseStats(asioBgmSilenceFillStats);
            ResetAsioPhaseStats(asioBgmVocalCancelStats);
            ResetAsioPhaseStats(asioBgmPeakStats);
            ResetAsioPhaseStats(asioBgmFloatToPcm16Stats);
            ResetAsioPhaseStats(asioBgmPacketCreateStats);
            ResetAsioPhaseStats(asioBgmPlaybackEnqueueStats);
            ResetAsioPhaseStats(asioBgmSendEnqueueStats);
            ResetAsioPhaseStats(asioBgmWasapiEnqueueStats);
            ResetAsioPhaseStats(asioPlaybackEnqueueStats);
            ResetAsioPhaseStats(asioWasapiEnqueueStats);
            ResetAsioPhaseStats(asioSendMixerReadStats);
            ResetAsioPhaseStats(asioCaptureDispatchStats);
            ResetAsioPhaseStats(asioCaptureSerializeStats);
            ResetAsioPhaseStats(asioCaptureHeaderCopyStats);
            ResetAsioPhaseStats(asioCaptureEnqueueSendStats);
            ResetAsioPhaseStats(asioStatsUpdateStats);
            ResetAsioPhaseStats(asioMicPacketCreateStats);
            ResetAsioPhaseStats(asioMicSendEnqueueStats);
            ResetAsioPhaseStats(asioSendMixerMixStats);
            ResetAsioPhaseStats(asioSendMixerPacketCreateStats);
            ResetAsioPhaseStats(asioPlaybackBgmFeedStats);
            ResetAsioPhaseStats(asioPlaybackMixerReadStats);
            ResetAsioPhaseStats(asioPlaybackMasterVolumeStats);
            ResetAsioPhaseStats(asioPlaybackConvertStats);
            ResetAsioPhaseStats(asioPlaybackRecorderWriteStats);
            ResetAsioPhaseStats(asioPlaybackSyncTestStats);
            ResetAsioPhaseStats(asioPlaybackPeakStats);
            // The packet rings are emptied last. Their sizes depend on the next buffer size, which
            // is not known yet.
            ResetAsioMicPacketBuffers();
        }

        void ResetAsioMicPacketBuffers()
        {
            // Empty arrays are used instead of null so Length checks stay valid. The zero sizes
            // and counts force the next Ensure call to reallocate.
            asioLingerCaptureBuffers = Array.Empty<byte[]>();
            asioLingerCapturePackets = Array.Empty<AudioPacket>();
            asioLingerCaptureBufferIndex = 0;
            asioLastCaptureBufferIndex = -1;
            asioLingerCaptureBufferBytes = 0;
            asioLingerCaptureBufferCount = 0;
            sendMicGainBuffer = Array.Empty<byte>();
            sendMicGainPacket = null;
            asioImmediateMicPacket = null;
            asioLingerSendMixedBuffers = Array.Empty<byte[]>();
            asioLingerSendMixedPackets = Array.Empty<AudioPacket>();
            asioLingerSendMixedBufferIndex = 0;
            asioLingerSendMixedBufferBytes = 0;
            asioLingerSendMixedBufferCount = 0;
        }

        void PreallocateAsioMicPacketBuffers(int samplesPerChannel, int micChannels)
        {
            // The size is PCM16 bytes: for example 256 frames × 2 channels × 2 bytes = 1024. A
            // zero result means the inputs were invalid or too large, and nothing is allocated.
            var captureByteCount = GetPcm16ByteCount(samplesPerChannel, micChannels);
            if (captureByteCount <= 0)
                return;

            EnsureAsioLingerCaptureBuffers(captureByteCount, samplesPerChannel);
            EnsureSendMicGainBuffer(captureByteCount);
        }

        void PreallocateAsioSendMixedPacketBuffers(int samplesPerChannel, int sendChannels)
        {
            var byteCount = GetPcm16ByteCount(samplesPerChannel, sendChannels);
            if (byteCount <= 0)
                return;

            EnsureAsioSendMixedBuffers(byteCount, sendChannels, samplesPerChannel);
        }

        /// <summary>
        /// Returns the bytes the mic packet will point at. A packet that is sent and dropped at
        /// once can share byteBuffer, which is overwritten on every callback. A lingering packet
        /// gets its own copy in the next ring slot, and the slot index is left in
        /// asioLastCaptureBufferIndex for GetMicPacketForCaptureData.
        /// </summary>
        byte[] GetMicCaptureDataForPacket(bool packetWillLinger, int samplesPerChannel)
        {
            if (!packetWillLinger || byteBuffer.Length == 0)
            {
                asioLastCaptureBufferIndex = -1;
                return byteBuffer;
            }

            // If byteBuffer changed size, the ring is rebuilt here and the write index restarts at
            // 0.
            EnsureAsioLingerCaptureBuffers(byteBuffer.Length, samplesPerChannel);
            var buffers = asioLingerCaptureBuffers;
            if (buffers.Length == 0)
            {
                asioLastCaptureBufferIndex = -1;
                return byteBuffer;
            }

            // Slots rotate round-robin. With N slots, a snapshot is overwritten after N lingering
            // callbacks, so N must cover the hold time.
            var index = asioLingerCaptureBufferIndex;
            var snapshot = buffers[index];
            Buffer.BlockCopy(byteBuffer, 0, snapshot, 0, byteBuffer.Length);
            asioLastCaptureBufferIndex = index;
            asioLingerCaptureBufferIndex = (index + 1) % buffers.Length;
            return snapshot;
        }

        void EnsureAsioLingerCaptureBuffers(int byteCount, int samplesPerChannel)
        {
            if (byteCount <= 0)
                return;

            var bufferCount = GetAsioLingerCaptureBufferCount(samplesPerChannel);
            // The ring is kept when its byte size and slot count still match. Rebuilding replaces
            // every slot and packet.
            if (asioLingerCaptureBufferBytes == byteCount
                && asioLingerCaptureBufferCount == bufferCount
                && asioLingerCaptureBuffers.Length == bufferCount
                && asioLingerCapturePackets.Length == bufferCount)
            {
                return;
            }

            var buffers = new byte[bufferCount][];
            var packets = new AudioPacket[bufferCount];
            for (var i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new byte[byteCount];
                // Each pre-made packet wraps its own slot buffer with micChannels.
                // GetMicPacketForCaptureData later only resets its fields.
                packets[i] = new AudioPacket(buffers[i], appSetting.asioSetting.micChannels);
            }

            asioLingerCaptureBuffers = buffers;
            asioLingerCapturePackets = packets;
            asioLingerCaptureBufferIndex = 0;
            asioLastCaptureBufferIndex = -1;
            asioLingerCaptureBufferBytes = byteCount;
            asioLingerCaptureBufferCount = bufferCount;
        }

        /// <summary>
        /// Slot count is the number of callbacks that fit in the broadcast hold time, plus 4,
        /// clamped to 256–4096. For example, 48000 Hz, 256 frames and a 500 ms hold give 24000
        /// frames and (24000+255)/256 = 94 callbacks. That makes 98, which is raised to 256.
        /// </summary>
        int GetAsioLingerCaptureBufferCount(int samplesPerChannel)
        {
            var sampleRate = appSetting.asioSetting.sampleRate;
            // An unknown buffer size or sample rate gives a fixed 1024 slots.
            if (samplesPerChannel <= 0 || sampleRate <= 0)
                return 1024;

            var holdMs = appSetting.BroadcastPacketHoldMs();
            var holdSampleFrames = Math.Max(samplesPerChannel, sampleRate * holdMs / 1000);
            var callbacksForHold = (holdSampleFrames + samplesPerChannel - 1) / samplesPerChannel;
            return Math.Clamp(callbacksForHold + 4, 256, 4096);
        }

        static int GetPcm16ByteCount(int samplesPerChannel, int channels)
        {
            if (samplesPerChannel <= 0 || channels <= 0)
                return 0;

            // The product is computed in long so large inputs cannot wrap. Anything above
            // int.MaxValue becomes 0, which callers treat as "do not allocate".
            var byteCount = (long)samplesPerChannel * channels * sizeof(Int16);
            return byteCount <= int.MaxValue ? (int)byteCount : 0;
        }

        void EnsureSendMicGainBuffer(int byteCount)
        {
            if (byteCount <= 0)
                return;

            // The buffer is reallocated only when the size changes. An existing buffer keeps its
            // old contents.
            if (sendMicGainBuffer.Length != byteCount)
                sendMicGainBuffer = new byte[byteCount];
        }

        /// <summary>
        /// Must be called after GetMicCaptureDataForPacket in the same callback, because it reads
        /// the slot index that call left behind. A lingering packet is the pre-made packet of that
        /// same slot.
        /// </summary>
        AudioPacket GetMicPacketForCaptureData(byte[] data, int channels, bool packetWillLinger)
        {
            AudioPacket packet;
            var captureIndex = asioLastCaptureBufferIndex;
            if (packetWillLinger
                && captureIndex >= 0
                && captureIndex < asioLingerCapturePackets.Length
                && asioLingerCapturePackets.Length == asioLingerCaptureBuffers.Length)
            {
                packet = asioLingerCapturePackets[captureIndex];
            }
            else
            {
                // The non-lingering case reuses one packet object, created on first use. Its
                // fields are overwritten for every callback.
                packet = asioImmediateMicPacket ??= new AudioPacket(data, channels);
            }

            // Counter 0 and the current time are written over whatever the reused packet held
            // before.
            ResetAudioPacket(packet, data, channels, counter: 0, timestamp: AudioPacket.NowUs);
            return packet;
        }

        /// <summary>
        /// Returns the next slot index into asioLingerSendMixedBuffers and
        /// asioLingerSendMixedPackets, or -1 when no ring could be built, for example when the byte
        /// count is 0.
        /// </summary>
        int RentAsioSendMixedSlot(int byteCount, int channels, int samplesPerChannel)
        {
            // A change in size or channels rebuilds the ring and resets the index to 0 before a
            // slot is handed out.
            EnsureAsioSendMixedBuffers(byteCount, channels, samplesPerChannel);
            var buffers = asioLingerSendMixedBuffers;
            if (buffers.Length == 0)
                return -1;

            var index = asioLingerSendMixedBufferIndex;
            asioLingerSendMixedBufferIndex = (index + 1) % buffers.Length;
            return index;
        }

        void EnsureAsioSendMixedBuffers(int byteCount, int channels, int samplesPerChannel)
        {
            if (byteCount <= 0 || channels <= 0 || samplesPerChannel <= 0)
                return;

            // The send-mix ring uses the same hold-based slot count as the mic ring. Its packets
            // carry the send channel count.
            var bufferCount = GetAsioLingerCaptureBufferCount(samplesPerChannel);
            if (asioLingerSendMixedBufferBytes == byteCount
                && asioLingerSendMixedBufferCount == bufferCount
                && asioLingerSendMixedBuffers.Length == bufferCount
                && asioLingerSendMixedPackets.Length == bufferCount)
            {
                return;
            }

            var buffers = new byte[bufferCount][];
            var packets = new AudioPacket[bufferCount];
            for (var i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new byte[byteCount];
                packets[i] = new AudioPacket(buffers[i], channels);
            }

            asioLingerSendMixedBuffers = buffers;
            asioLingerSendMixedPackets = packets;
            asioLingerSendMixedBufferIndex = 0;
            asioLingerSendMixedBufferBytes = byteCount;
            asioLingerSendMixedBufferCount = bufferCount;
        }

        /// <summary>
        /// Every field is set so a recycled packet carries nothing from its previous use.
        /// DataLength is the full array length, or 0 for null data.
        /// </summary>
        static void ResetAudioPacket(AudioPacket packet, byte[] data, int channels, ushort counter, long timestamp)
        {
            packet.Type = (byte)AudioPacketType.Audio;
            packet.Data = data;
            packet.DataLength = data?.Length ?? 0;
            // The channel count is stored as a byte.
            packet.Channels = (byte)channels;
            packet.Counter = counter;
            packet.Timestamp = timestamp;
            packet.DwellUs = 0;
            packet.RxPacketsTotal = 0;
            packet.UnderrunTotal = 0;
            packet.SeqSkipTotal = 0;
            packet.ReceiveTimestamp = 0;
        }

        /// <summary>
        /// The warmup window starts at the first measurement after a reset, not at Play. The end
        /// tick is published with CompareExchange, so if two threads race, both use whichever value
        /// was stored first.
        /// </summary>
        bool IsAsioWarmingUp()
        {
            var now = Stopwatch.GetTimestamp();
            var warmupEndTicks = Volatile.Read(ref asioWarmupEndTicks);
            if (warmupEndTicks == 0)
            {
                // For example, at a Stopwatch frequency of 10,000,000 Hz, 1000 ms adds 10,000,000
                // ticks.
                var newWarmupEndTicks = now + (long)(AsioWarmupMs * Stopwatch.Frequency / 1000.0);
                var resolvedWarmupEndTicks = Interlocked.CompareExchange(ref asioWarmupEndTicks, newWarmupEndTicks, 0);
                warmupEndTicks = resolvedWarmupEndTicks == 0 ? newWarmupEndTicks : resolvedWarmupEndTicks;
            }
            return now < warmupEndTicks;
        }

        // AsioOut は Play() 直後〜定常運転に入るまでの間、コールバック間隔が乱れることがある。
        // これをそのまま計測すると指標として機能しないため、起動直後は計測から除外する。
        internal const int AsioWarmupMs = 1000;

        /// <summary>サービス周期比を <see cref="AsioIntervalRatioBounds"/> の階級インデックスへ写す。</summary>
        internal static int AsioIntervalRatioBinOf(double ratio)
        {
            // The bin is the first one whose upper bound is strictly greater than the ratio. A
            // ratio at or beyond the last bound falls into the last bin.
            for (var i = 0; i < AsioIntervalRatioBounds.Length; i++)
                if (ratio < AsioIntervalRatioBounds[i])
                    return i;
            return AsioIntervalRatioBounds.Length - 1;
        }

        /// <summary>
        /// バケット表示名。範囲外の階級番号は「?」を返す。
        /// </summary>
        public static string AsioIntervalRatioBinLabel(int index)
        {
            var bounds = AsioIntervalRatioBounds;
            if (index < 0 || index >= bounds.Length) return "?";
            // A bin covers the range from the previous bound (0 for the first bin) up to its own
            // bound. An infinite upper bound is shown as ">=lo x".
            double hi = bounds[index];
            double lo = index == 0 ? 0 : bounds[index - 1];
            return double.IsPositiveInfinity(hi) ? $">={lo:0.###}x" : $"{lo:0.###}-{hi:0.###}x";
        }

        void RecordAsioCallbackProcessing(long startTicks, int samplesPerChannel, long callbackIntervalUs)
        {
            // Callbacks inside the warmup window are only counted as skipped, and none of their
            // timing is kept.
            if (IsAsioWarmingUp())
            {
                Interlocked.Increment(ref asioWarmupSkippedCallbacks);
                return;
            }

            // Ticks are converted to milliseconds: for example, 20,000 ticks at 10,000,000 Hz is 2
            // ms.
            var processingMs = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
            ObservedAsioCallbackProcessingMs = processingMs;
            if (!ObservedAsioCallbackProcessingMaxMs.HasValue || processingMs > ObservedAsioCallbackProcessingMaxMs.Value)
                ObservedAsioCallbackProcessingMaxMs = processingMs;

            // Whole callbacks use the service-period tracker, so callbacks that arrive close
            // together are judged as one unit. Kind 0 is labelled "callback" in events.
            RecordAsioProcessingStats(
                asioCallbackStatsBuckets,
                asioCallbackStatsResetLock,
                processingMs,
                samplesPerChannel,
                callbackIntervalUs,
                ref asioCallbackDeadlineMissCount,
                missEventKind: 0,
                tracker: asioCallbackServicePeriod);
        }

        void RecordAsioInputProcessing(long startTicks, long endTicks, int samplesPerChannel)
        {
            // A reversed pair of timestamps is ignored. During warmup nothing is recorded, and
            // unlike whole callbacks no skip is counted.
            if (endTicks < startTicks)
                return;
            if (IsAsioWarmingUp())
                return;

            var processingMs = (endTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
            ObservedAsioInputProcessingMs = processingMs;
            if (!ObservedAsioInputProcessingMaxMs.HasValue || processingMs > ObservedAsioInputProcessingMaxMs.Value)
                ObservedAsioInputProcessingMaxMs = processingMs;

            // The input phase has no interval and no tracker, so each one is judged alone against
            // a single buffer period. Kind 1 is "input".
            RecordAsioProcessingStats(
                asioInputStatsBuckets,
                asioInputStatsResetLock,
                processingMs,
                samplesPerChannel,
                -1,
                ref asioInputDeadlineMissCount,
                missEventKind: 1);
        }

        internal void RecordAsioPlaybackProcessing(long startTicks, int samplesPerChannel)
        {
            if (IsAsioWarmingUp())
            {
                // The read time is still updated during warmup, so the first interval after warmup
                // is measured from the last warmup read.
                lastAsioPlaybackReadUs = AudioPacket.NowUs;
                return;
            }
            var processingMs = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
            ObservedAsioPlaybackProcessingMs = processingMs;
            if (!ObservedAsioPlaybackProcessingMaxMs.HasValue || processingMs > ObservedAsioPlaybackProcessingMaxMs.Value)
                ObservedAsioPlaybackProcessingMaxMs = processingMs;

            var nowUs = AudioPacket.NowUs;
            var callbackIntervalUs = -1L;
            // The first read after a reset has no previous time, so -1 is passed and no interval
            // statistics are taken.
            if (lastAsioPlaybackReadUs > 0)
                callbackIntervalUs = nowUs - lastAsioPlaybackReadUs;
            lastAsioPlaybackReadUs = nowUs;

            RecordAsioProcessingStats(
                asioPlaybackStatsBuckets,
                asioPlaybackStatsResetLock,
                processingMs,
                samplesPerChannel,
                callbackIntervalUs,
                ref asioPlaybackDeadlineMissCount,
                missEventKind: 2,
                tracker: asioPlaybackServicePeriod);
        }

        /// <summary>
        /// All phase overloads do nothing unless AllocationDiagnostics is enabled. This overload
        /// uses the current time as the end.
        /// </summary>
        void RecordAsioPhaseProcessing(
            AsioProcessingPhaseMeter meter,
            long startTicks,
            int samplesPerChannel)
        {
            if (!AllocationDiagnostics.IsEnabled)
                return;
            RecordAsioPhaseProcessing(meter, startTicks, Stopwatch.GetTimestamp(), samplesPerChannel);
        }

        void RecordAsioPhaseProcessing(
            AsioProcessingPhaseMeter meter,
            long startTicks,
            long endTicks,
            int samplesPerChannel)
        {
            if (!AllocationDiagnostics.IsEnabled)
                return;
            // Without a GC snapshot, the phase is recorded with zero allocation and no
            // collections.
            RecordAsioPhaseProcessing(meter, startTicks, endTicks, samplesPerChannel, 0, 0, 0, 0);
        }

        void RecordAsioPhaseProcessing(
            AsioProcessingPhaseMeter meter,
            long startTicks,
            long endTicks,
            int samplesPerChannel,
            AsioGcSnapshot gcStart)
        {
            if (!AllocationDiagnostics.IsEnabled)
                return;
            // The differences are clamped at 0. The per-thread allocation counter means the
            // snapshot must be taken on the same thread that calls this.
            var allocatedBytes = Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - gcStart.AllocatedBytes);
            var gen0 = Math.Max(0, GC.CollectionCount(0) - gcStart.Gen0Count);
            var gen1 = Math.Max(0, GC.CollectionCount(1) - gcStart.Gen1Count);
            var gen2 = Math.Max(0, GC.CollectionCount(2) - gcStart.Gen2Count);
            RecordAsioPhaseProcessing(
                meter,
                startTicks,
                endTicks,
                samplesPerChannel,
                allocatedBytes,
                gen0,
                gen1,
                gen2);
        }

        void RecordAsioPhaseProcessing(
            AsioProcessingPhaseMeter meter,
            long startTicks,
            long endTicks,
            int samplesPerChannel,
            long allocatedBytes,
            int gcGen0,
            int gcGen1,
            int gcGen2)
        {
            if (!AllocationDiagnostics.IsEnabled)
                return;
            if (endTicks < startTicks)
                return;
            if (IsAsioWarmingUp())
                return;

            // The meter keeps its own current and maximum time, alongside the shared bucket
            // statistics.
            var processingMs = (endTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
            meter.CurrentMs = processingMs;
            if (!meter.MaxMs.HasValue || processingMs > meter.MaxMs.Value)
                meter.MaxMs = processingMs;

            Interlocked.Exchange(ref meter.CurrentAllocatedBytes, allocatedBytes);
            // InterlockedMax keeps the largest allocation seen in any single phase.
            InterlockedMax(ref meter.MaxAllocatedBytes, allocatedBytes);
            if (gcGen0 > 0) Interlocked.Add(ref meter.GcGen0Count, gcGen0);
            if (gcGen1 > 0) Interlocked.Add(ref meter.GcGen1Count, gcGen1);
            if (gcGen2 > 0) Interlocked.Add(ref meter.GcGen2Count, gcGen2);

            // Phases pass no interval, no event kind and no tracker. Their misses are counted only
            // in the meter's own count, against one buffer period.
            RecordAsioProcessingStats(
                meter.Buckets,
                meter.ResetLock,
                processingMs,
                samplesPerChannel,
                -1L,
                ref meter.DeadlineMissCount,
                allocatedBytes,
                gcGen0,
                gcGen1,
                gcGen2);
        }

        void RecordAsioProcessingStats(
            AsioCallbackStatsBucket[] buckets,
            object resetLock,
            double processingMs,
            int samplesPerChannel,
            long callbackIntervalUs,
            ref long deadlineMissCount,
            long allocatedBytes = 0L,
            int gcGen0 = 0,
            int gcGen1 = 0,
            int gcGen2 = 0,
            int missEventKind = -1,
            AsioServicePeriodTracker? tracker = null)
        {
            // Without a valid buffer size and sample rate there is no buffer period, so nothing is
            // recorded.
            var sampleRate = appSetting.asioSetting.sampleRate;
            if (samplesPerChannel <= 0 || sampleRate <= 0)
                return;
            // native 経路では間隔と予算超過は数えない。
            bool countMisses = true;
            // In native mode, processing totals are still kept, but interval statistics, miss
            // counts and events are turned off.
            if (nativeMode)
            {
                callbackIntervalUs = -1;
                missEventKind = -1;
                countMisses = false;
            }

            // Integer division gives whole seconds, and that value selects the statistics bucket.
            var nowSeconds = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            var bucket = GetAsioStatsBucket(buckets, resetLock, nowSeconds);
            var processingUs = Math.Max(0, (long)Math.Round(processingMs * 1000.0));
            // The buffer period is the callback budget: for example, 256 frames at 48000 Hz gives
            // 5333 µs. The minimum of 1 keeps the later ratio division valid.
            var bufferPeriodUs = Math.Max(
                1,
                (long)Math.Round(samplesPerChannel * 1_000_000.0 / sampleRate));

            bool isBurstContinuation = false;
            bool startsServicePeriod = true;
            // With a tracker and a known interval, callbacks are grouped into service periods. A
            // new period starts when the tracker is empty, when it already holds 8 callbacks, or
            // when the interval is at least a quarter of the buffer period. At 5333 µs, an
            // interval of 1000 µs continues the burst, while 1400 µs starts a new period.
            if (tracker is not null && callbackIntervalUs >= 0)
            {
                isBurstContinuation = true;
                startsServicePeriod = tracker.CallbackCount <= 0
                    || tracker.CallbackCount >= 8
                    || callbackIntervalUs * 4 >= bufferPeriodUs;
                if (startsServicePeriod)
                {
                    // The size of the finished period is kept, so the deadline can be scaled if
                    // the new period turns out shorter.
                    tracker.PreviousCallbackCount = tracker.CallbackCount;
                    ++tracker.ServiceCount;
                    tracker.CallbackCount = 0;
                    tracker.ProcessingUs = 0;
                    tracker.MissRecorded = false;
                }

                ++tracker.CallbackCount;
                tracker.ProcessingUs += processingUs;
                // Every callback after the first in a service period is counted as a burst
                // continuation.
                if (tracker.CallbackCount > 1)
                    Interlocked.Increment(ref bucket.BurstContinuationCount);
                // Only whole-callback records (kind 0) add to the total used for service-period
                // figures.
                if (missEventKind == 0)
                    Interlocked.Increment(ref asioCallbackTotalForService);
            }

            Interlocked.Increment(ref bucket.CallbackCount);
            Interlocked.Add(ref bucket.ProcessingTotalUs, processingUs);
            InterlockedMax(ref bucket.ProcessingMaxUs, processingUs);
            if (allocatedBytes > 0)
            {
                Interlocked.Add(ref bucket.AllocationTotalBytes, allocatedBytes);
                InterlockedMax(ref bucket.AllocationMaxBytes, allocatedBytes);
                Interlocked.Increment(ref bucket.AllocatingCallbackCount);
            }
            if (gcGen0 > 0) Interlocked.Add(ref bucket.GcGen0Count, gcGen0);
            if (gcGen1 > 0) Interlocked.Add(ref bucket.GcGen1Count, gcGen1);
            if (gcGen2 > 0) Interlocked.Add(ref bucket.GcGen2Count, gcGen2);

            // Under a tracker, the summed processing of the whole service period is checked. Its
            // deadline is the tracker's ready period if positive, and otherwise the buffer period
            // times the larger of the current and previous callback counts. For example, 3
            // callbacks at 5333 µs give 15999 µs, so a sum of 16000 µs is a miss.
            var missProcessingUs = isBurstContinuation ? tracker!.ProcessingUs : processingUs;
            var missDeadlineUs = bufferPeriodUs;
            if (isBurstContinuation)
            {
                var adaptivePeriodUs = tracker!.ReadyServicePeriodUs;
                missDeadlineUs = adaptivePeriodUs > 0
                    ? adaptivePeriodUs
                    : bufferPeriodUs * Math.Max(tracker.CallbackCount, tracker.PreviousCallbackCount);
            }
            // MissRecorded limits a service period to one miss, even as its sum keeps growing over
            // later callbacks.
            var missAlreadyRecorded = isBurstContinuation && tracker!.MissRecorded;
            if (countMisses && !missAlreadyRecorded && missProcessingUs > missDeadlineUs)
            {
                if (isBurstContinuation)
                    tracker!.MissRecorded = true;
                Interlocked.Increment(ref deadlineMissCount);
                Interlocked.Increment(ref bucket.ProcessingDeadlineMissCount);
                InterlockedMax(ref bucket.ProcessingDeadlineMissMaxUs, missProcessingUs);
                if (missEventKind >= 0)
                    RecordAsioDeadlineMissEvent(missEventKind, missProcessingUs, missDeadlineUs);
            }
            // These thresholds are fixed times and do not depend on the buffer size.
            if (processingUs > 1000)
                Interlocked.Increment(ref bucket.ProcessingOver1MsCount);
            if (processingUs > 2000)
                Interlocked.Increment(ref bucket.ProcessingOver2MsCount);
            if (processingUs > 5000)
                Interlocked.Increment(ref bucket.ProcessingOver5MsCount);

            if (callbackIntervalUs >= 0)
            {
                Interlocked.Increment(ref bucket.IntervalCount);
                Interlocked.Add(ref bucket.IntervalTotalUs, callbackIntervalUs);
                InterlockedMax(ref bucket.IntervalMaxUs, callbackIntervalUs);
                // The ratio bin is the interval divided by the buffer period: for example, 10666
                // µs over 5333 µs is 2.0.
                var ratioBins = bucket.IntervalRatioBins;
                if (ratioBins is not null)
                    Interlocked.Increment(ref ratioBins[AsioIntervalRatioBinOf((double)callbackIntervalUs / bufferPeriodUs)]);

                // Without a tracker, every interval is compared with the buffer period. With a
                // tracker, only the interval that opens a service period is compared, against the
                // period from UpdateServicePeriod. When that period is not positive, the
                // comparison is skipped.
                var comparisonPeriodUs = bufferPeriodUs;
                var comparePeriod = true;
                if (isBurstContinuation)
                {
                    comparePeriod = startsServicePeriod;
                    if (comparePeriod)
                    {
                        var adaptivePeriodUs = tracker!.UpdateServicePeriod(callbackIntervalUs, bufferPeriodUs);
                        if (adaptivePeriodUs > 0)
                            comparisonPeriodUs = adaptivePeriodUs;
                        else
                            comparePeriod = false;
                    }
                }

                if (comparePeriod && callbackIntervalUs > comparisonPeriodUs)
                {
                    Interlocked.Increment(ref bucket.IntervalOverBufferPeriodCount);
                    InterlockedMax(ref bucket.IntervalOverBufferPeriodMaxUs, callbackIntervalUs);
                }
                // Intervals above twice the comparison period also go into the 256-slot event
                // ring, but only for records that carry an event kind.
                if (comparePeriod && callbackIntervalUs > comparisonPeriodUs * 2)
                {
                    Interlocked.Increment(ref bucket.IntervalOver2xBufferPeriodCount);
                    if (missEventKind >= 0)
                        RecordAsioTimingEvent(
                            asioIntervalOverSlots, 256, ref asioIntervalOverTotalCount,
                            missEventKind, callbackIntervalUs, comparisonPeriodUs);
                }
                if (callbackIntervalUs > 1000)
                    Interlocked.Increment(ref bucket.IntervalOver1MsCount);
                if (callbackIntervalUs > 2000)
                    Interlocked.Increment(ref bucket.IntervalOver2MsCount);
                if (callbackIntervalUs > 5000)
                    Interlocked.Increment(ref bucket.IntervalOver5MsCount);
            }
        }

        /// <summary>
        /// Deadline misses use a separate ring of 1000 slots.
        /// </summary>
        void RecordAsioDeadlineMissEvent(int kind, long processingUs, long deadlineUs)
        {
            RecordAsioTimingEvent(
                asioDeadlineMissSlots, 1000, ref asioDeadlineMissTotalCount,
                kind, processingUs, deadlineUs);
        }

        /// <summary>
        /// The event number picks the slot: with capacity 1000, event 1001 overwrites slot 0.
        /// Sequence is 0 while the fields are written and is then set to the event number, so a
        /// reader can tell a finished slot from one being written.
        /// </summary>
        static void RecordAsioTimingEvent(
            AsioDeadlineMissSlot[] slots, int capacity, ref long totalCount,
            int kind, long valueUs, long deadlineUs)
        {
            var total = Interlocked.Increment(ref totalCount);
            var slot = slots[(int)((total - 1) % capacity)];
            Volatile.Write(ref slot.Sequence, 0L);
            slot.UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            slot.ProcessingUs = valueUs;
            slot.DeadlineUs = deadlineUs;
            slot.Kind = kind;
            Volatile.Write(ref slot.Sequence, total);
        }

        public List<AsioDeadlineMissEventDiagnostics> GetAsioDeadlineMissEvents(int maxCount = 0)
        {
            var result = new List<AsioDeadlineMissEventDiagnostics>();
            // Times are stored in µs and reported in ms. The overrun is processing time minus
            // deadline, so it is positive for every recorded miss.
            foreach (var (unixMs, kind, processingUs, deadlineUs) in SnapshotAsioTimingEvents(
                asioDeadlineMissSlots, 1000, ref asioDeadlineMissTotalCount, maxCount))
            {
                result.Add(new AsioDeadlineMissEventDiagnostics
                {
                    UnixMs = unixMs,
                    Kind = AsioTimingEventKindName(kind),
                    ProcessingMs = processingUs / 1000.0,
                    DeadlineMs = deadlineUs / 1000.0,
                    OverrunMs = (processingUs - deadlineUs) / 1000.0,
                });
            }
            return result;
        }

        /// <summary>周期超えコールバックの採取済み明細を返す。</summary>
        public List<AsioCallbackIntervalEventDiagnostics> GetAsioIntervalOverEvents(int maxCount = 0)
        {
            var result = new List<AsioCallbackIntervalEventDiagnostics>();
            // Here the deadline is the period the interval was compared with, and the overrun is
            // how far the interval went past it.
            foreach (var (unixMs, kind, intervalUs, deadlineUs) in SnapshotAsioTimingEvents(
                asioIntervalOverSlots, 256, ref asioIntervalOverTotalCount, maxCount))
            {
                result.Add(new AsioCallbackIntervalEventDiagnostics
                {
                    UnixMs = unixMs,
                    Kind = AsioTimingEventKindName(kind),
                    IntervalMs = intervalUs / 1000.0,
                    DeadlineMs = deadlineUs / 1000.0,
                    OverrunMs = (intervalUs - deadlineUs) / 1000.0,
                });
            }
            return result;
        }

        /// <summary>
        /// Kinds 1 and 2 have their own names. Kind 0, and any other value, is reported as
        /// "callback".
        /// </summary>
        static string AsioTimingEventKindName(int kind) => kind switch
        {
            1 => "input",
            2 => "playback",
            _ => "callback",
        };
    }
}
