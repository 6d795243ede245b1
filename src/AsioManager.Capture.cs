/*
 * Handles each ASIO input callback and the native-core diagnostics readers of the partial
 * AsioManager. Each callback converts the device's interleaved float input into 16-bit PCM for the
 * configured mic channel count, reports peaks, and applies mute and test-signal overrides. It then
 * builds a mic packet and routes it to the send, local-monitor and broadcast mixers, and reads the
 * send mix back in chunks for dispatch through captureSink. Every phase is timed into its own
 * stats object. BeginNativeLaneBlock resets per-block lane flags that gate FeedNativeSendBgm, and
 * the peer readers share a 100 ms cached diagnostics snapshot guarded by dwellLock.
 */
using System;
using System.Threading;
using System.Diagnostics;
using NAudio.Wave;
using PribeZa.NativeBridge;

namespace PribeZa
{
    /// <summary>
    /// ASIO デバイスの管理とオーディオ I/O を担当するクラス
    /// </summary>
    public partial class AsioManager
    {
        /// <summary>
        /// Entry point for each ASIO buffer. It measures the gap since the previous callback, sizes
        /// the reusable buffers, pulls the interleaved samples, and hands the block to
        /// ProcessCapturedBlock. Thread allocation is recorded in the finally block, so it is
        /// counted even if processing throws.
        /// </summary>
        private void OnAudioAvailable(
            object? sender,
            AsioAudioAvailableEventArgs e)
        {
            // ASIO コールバックは低遅延スレッドなので Pro Audio 登録を試みる。
            if (!asioCallbackMmcssAttempted)
            {
                // The flag is set before Enter is called, so registration is tried at most once
                // per manager, even if Enter throws.
                asioCallbackMmcssAttempted = true;
                ProAudioThread.Enter("AsioCallback");
            }
            long allocationStart = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                long callbackStartTicks = Stopwatch.GetTimestamp();
                long captureUs = AudioPacket.NowUs;
                long callbackIntervalUs = -1L;
                // On the first callback lastAsioCallbackUs is still 0, so the interval stays -1.
                // Example: callbacks at 10,000 us and 15,333 us give an interval of 5,333 us,
                // which is 5.333 ms.
                if (lastAsioCallbackUs > 0)
                {
                    callbackIntervalUs = captureUs - lastAsioCallbackUs;
                    double gapMs = callbackIntervalUs / 1000.0;
                    // Negative gaps and gaps seen during warm-up are not stored as observed
                    // intervals, but lastAsioCallbackUs below is still updated, so the next gap is
                    // measured from this callback.
                    if (gapMs >= 0 && !IsAsioWarmingUp())
                    {
                        ObservedAsioCallbackIntervalMs = gapMs;
                        if (!ObservedAsioCallbackMaxIntervalMs.HasValue ||
                            gapMs > ObservedAsioCallbackMaxIntervalMs.Value)
                        {
                            ObservedAsioCallbackMaxIntervalMs = gapMs;
                        }
                        AsioCallbackIntervalProbe.Record(callbackIntervalUs);
                    }
                }

                lastAsioCallbackUs = captureUs;

                // The device's input channel count is the stride of the interleaved array. It can
                // differ from the configured micChannels used for the PCM buffers.
                int inputChannels = e.InputBuffers.Length;
                int samplesPerChannel = e.SamplesPerBuffer;

                // This must run before GetAsInterleavedSamples, which fills audioInputSamples and
                // needs it to hold exactly samplesPerChannel × inputChannels floats.
                EnsureInputBuffers(
                    samplesPerChannel,
                    inputChannels);

                // NAudio 2.3 のインターリーブ入力バッファを
                // 毎コールバックのアロケートなしで受け取る。
                e.GetAsInterleavedSamples(audioInputSamples!);

                ProcessCapturedBlock(
                    inputChannels,
                    samplesPerChannel,
                    captureUs,
                    callbackIntervalUs,
                    callbackStartTicks);
            }
            finally
            {
                AllocationDiagnostics.Record(
                    AllocationDiagnostics.AsioCallbackTotal,
                    allocationStart);
            }
        }

        /// <summary>
        /// Keeps three reusable buffers sized to the current block. The float buffer follows the
        /// device channel count. The short and byte buffers follow the configured mic channel
        /// count. All are reallocated only when a length changes. Example: 256 samples, 2 device
        /// channels and micChannels 1 give 512 floats, 256 shorts and 512 bytes. Both shortBuffer
        /// and audioInputSamples must already be non-null on entry.
        /// </summary>
        private void EnsureInputBuffers(
            int samplesPerChannel,
            int inputChannels)
        {
            int micSampleCount =
                appSetting.asioSetting.micChannels;

            int inputSampleCount =
                samplesPerChannel * inputChannels;

            int shortSampleCount =
                samplesPerChannel * micSampleCount;

            if (audioInputSamples!.Length != inputSampleCount)
            {
                audioInputSamples =
                    new float[inputSampleCount];
            }

            if (shortBuffer!.Length != shortSampleCount)
            {
                shortBuffer =
                    new short[shortSampleCount];

                // byteBuffer is reallocated only together with shortBuffer and is always twice its
                // length, two bytes per 16-bit sample.
                byteBuffer =
                    new byte[shortSampleCount * 2];
            }
        }

        /// <summary>
        /// Works on the buffers filled by OnAudioAvailable. It runs in a fixed order: convert to
        /// PCM16 and take peaks, then feed the measurement and capture hooks, mute, test tone,
        /// native VST tap, voice changer, and packet creation. After that it enqueues into the
        /// send, monitor and broadcast mixers, mixes and dispatches the send chunks, and updates
        /// stats. Early returns still record callback timing.
        /// </summary>
        internal void ProcessCapturedBlock(
            int inputChannels,
            int samplesPerChannel,
            long captureUs,
            long callbackIntervalUs,
            long callbackStartTicks)
        {
            long conversionStart = Stopwatch.GetTimestamp();
            // maxAbs holds the channel 0 peak. maxAbsCh1 holds the largest peak of all other mic
            // channels together.
            int maxAbs = 0;
            int maxAbsCh1 = 0;

            ObservedAsioBufferSamples = samplesPerChannel;

            int micSampleCount =
                appSetting.asioSetting.micChannels;

            for (
                int sample = 0;
                sample < samplesPerChannel;
                sample++)
            {
                for (
                    int channel = 0;
                    channel < micSampleCount;
                    channel++)
                {
                    // A configured mic channel beyond what the device delivers reads device
                    // channel 0. For example, micChannels 2 on a mono device duplicates channel 0
                    // into both PCM channels.
                    int inputChannel =
                        channel < inputChannels
                            ? channel
                            : 0;

                    float value =
                        audioInputSamples![
                            sample * inputChannels + inputChannel];

                    // Clamping to ±1.0 keeps value × 32767 within short range. The most negative
                    // result is -32767, so Math.Abs below cannot overflow.
                    if (value > 1.0f)
                    {
                        value = 1.0f;
                    }
                    else if (value < -1.0f)
                    {
                        value = -1.0f;
                    }

                    short pcm =
                        (short)(value * 32767.0f);

                    // The output is interleaved with a stride of micSampleCount, not the device
                    // channel count.
                    shortBuffer![
                        sample * micSampleCount + channel] = pcm;

                    int abs = Math.Abs(pcm);

                    if (channel == 0)
                    {
                        if (abs > maxAbs)
                            maxAbs = abs;
                    }
                    else if (abs > maxAbsCh1)
                    {
                        maxAbsCh1 = abs;
                    }
                }
            }

            // This reinterprets the whole short buffer as raw bytes in the platform's native byte
            // order. It has the same length, because byteBuffer is twice shortBuffer.
            Buffer.BlockCopy(
                shortBuffer!,
                0,
                byteBuffer!,
                0,
                byteBuffer!.Length);

            // ピークメーター向けの正規化値（0.0〜1.0）。
            int reportedMaxAbs = Math.Max(maxAbs, maxAbsCh1);
            // With two or more mic and device channels, the channel 0 and other-channel peaks go
            // out separately. Otherwise the larger of the two is sent as one value. Dividing by
            // 32768 maps the largest possible value, 32767, to just under 1.0.
            if (micSampleCount >= 2 && inputChannels >= 2)
            {
                // ch0/ch1 ごとの絶対値を別々に流して UI 側で
                // L/R ペアとして描画する。
                session.PushMicInputPeak(
                    maxAbs / 32768.0f,
                    maxAbsCh1 / 32768.0f,
                    true);
            }
            else
            {
                session.PushMicInputPeak(reportedMaxAbs / 32768.0f);
            }

            // 片側レイテンシ計測のスコープ信号（計測中だけ有効）。
            MicLatencyMeasurement.FeedScopeSamples(
                shortBuffer,
                samplesPerChannel,
                micSampleCount,
                appSetting.asioSetting.sampleRate);
            // These hooks read shortBuffer, which the mute below does not clear, so they receive
            // unmuted samples.
            WorldVoiceCapture.Feed(
                shortBuffer,
                samplesPerChannel,
                micSampleCount,
                appSetting.asioSetting.sampleRate);

            // ミュート中は送信・録音・モニタの全経路でマイクを無音にする。
            if (session.MicMuted)
            {
                // Only byteBuffer is cleared. shortBuffer and audioInputSamples keep the real
                // input, so the native VST tap below gets the MicMuted flag instead of silenced
                // samples.
                Array.Clear(byteBuffer!, 0, byteBuffer!.Length);
            }

            // 検証用テスト信号の注入（既定 OFF・UI からのみ起動）。
            // マイク入力の代わりにテストトーンを流し、取得→送信→
            // 受信→再生の経路確認と受信レベル計測に使う。
            if (TestSignalInjector.IsActive)
            {
                // This runs after the mute, so the test tone overwrites byteBuffer and is heard
                // even while the mic is muted.
                TestSignalInjector.FillBuffer(
                    byteBuffer!,
                    samplesPerChannel,
                    micSampleCount);
            }
            long conversionEnd = Stopwatch.GetTimestamp();
            RecordAsioInputProcessing(
                    conversionStart,
                    conversionEnd,
                    samplesPerChannel);

            AudioMixer? mixer = captureSink?.SendMixer;
            AudioMixer? audioMixer = session.PlaybackAudioMixer;

            // Without both the send mixer and the playback mixer nothing can be routed, so the
            // block ends after conversion. Peaks and the measurement hooks have already been fed.
            if (mixer == null || audioMixer == null)
            {
                RecordAsioCallbackProcessing(
                    callbackStartTicks,
                    samplesPerChannel,
                    callbackIntervalUs);
                return;
            }
            // During latency measurement the block returns here, so no send, monitor or broadcast
            // enqueue happens. StatMaxVol is set here because the normal stats update at the end
            // is skipped.
            if (MicLatencyMeasurement.IsActive)
            {
                MicLatencyMeasurement.EmitPulseIfRequested(
                    appSetting.asioSetting.playChannels,
                    appSetting.asioSetting.sampleRate);
                // 自分モニタと送信の両方を止めて、片側レイテンシ計測を
                // 他声の混入なしで行う。
                MicLatencyMeasurement.InspectMic(reportedMaxAbs);
                StatMaxVol = reportedMaxAbs;
                RecordAsioCallbackProcessing(
                    callbackStartTicks,
                    samplesPerChannel,
                    callbackIntervalUs);
                return;
            }

            // The native VST stem tap takes the original float input with the device channel
            // stride, not the converted PCM16.
            if (nativeMode && IsNativeVstActive)
            {
                PribeZa.VstBridge.VstStemTap.Instance.WriteMicInput(
                    audioInputSamples!,
                    samplesPerChannel,
                    inputChannels,
                    appSetting.asioSetting.sampleRate,
                    session.MicMuted,
                    session.MicVolume);
            }

            // The voice changer runs only in managed mode. When multitrack recording is active,
            // the dry PCM is staged before ProcessPcm16 is given the same buffer.
            if (MicVoiceChanger.IsEnabledInSettings && !nativeMode)
            {
                MultiTrackRecorder mtMic = MultiTrackRecorder.Instance;
                if (mtMic.IsRecording)
                {
                    mtMic.StageDryMicPcm16(byteBuffer!, samplesPerChannel * micSampleCount * 2, micSampleCount);
                }
                long s1 = Stopwatch.GetTimestamp();
                AsioGcSnapshot miniStart = CaptureGcSnapshot();
                MicVoiceChanger.ProcessPcm16(
                    byteBuffer!,
                    samplesPerChannel,
                    micSampleCount);
                long miniEnd = Stopwatch.GetTimestamp();
                RecordAsioPhaseProcessing(
                    asioVoiceChangerStats,
                    s1,
                    miniEnd,
                    samplesPerChannel,
                    miniStart);
            }

            long conversionStop = Stopwatch.GetTimestamp();
            bool needsLocalPlayback =
                appSetting.sessionSetting.isLocalPlayback;
            bool needsBroadcastFrame =
                session.BroadcastMixer != null
                && AudioEngine.Instance.ShouldFeedManagedBroadcastMixer;
            // A frame for BGM or test use is requested when there is local playback, managed
            // broadcast feeding, or an active test signal. The flag chooses how the mic capture
            // data and packet are prepared.
            bool needsBgmFrame =
                needsLocalPlayback
                || needsBroadcastFrame
                || TestSignalInjector.IsActive;
            long packetStart = Stopwatch.GetTimestamp();
            AsioGcSnapshot packetStartGc = CaptureGcSnapshot();
            byte[] pcmForPacket =
                GetMicCaptureDataForPacket(
                    needsBgmFrame,
                    samplesPerChannel);
            AudioPacket pcm16 =
                GetMicPacketForCaptureData(
                    pcmForPacket,
                    appSetting.asioSetting.micChannels,
                    needsBgmFrame);
            RecordAsioPhaseProcessing(
                asioMicPacketCreateStats,
                packetStart,
                Stopwatch.GetTimestamp(),
                samplesPerChannel,
                packetStartGc);

            // マイク自動設定中は送信を抑止する。
            bool canSendMic =
                appSetting.sessionSetting.isSendVoice &&
                !MicAutoSetupController.SuppressSend;
            // The managed mic stream is fed only when sending is allowed and the native send path
            // has not taken over. The stream volume is pinned to 1.0 because mic gain is applied
            // to the packet by CreateSendMicPacket.
            if (canSendMic && !nativeSendActive)
            {
                long enqueueStart = Stopwatch.GetTimestamp();
                AsioGcSnapshot enqueueGc = CaptureGcSnapshot();

                var sendBuffer =
                    mixer.EnsureLocalStream(
                        "mic");
                sendBuffer.Volume = 1.0f;

                AudioPacket sendMicPacket =
                    CreateSendMicPacket(
                        pcm16,
                        session.MicVolume);
                mixer.EnqueuePacket(
                        "mic",
                        sendMicPacket);
                RecordAsioPhaseProcessing(
                    asioMicSendEnqueueStats,
                    enqueueStart,
                    Stopwatch.GetTimestamp(),
                    samplesPerChannel,
                    enqueueGc);
            }

            RecordAsioPhaseProcessing(
                asioMicPacketStats,
                conversionStop,
                samplesPerChannel);

            // --- 付帯音 ---
            float selfGain = appSetting.sessionSetting.selfMonitorVolume;
            float micBaseline = session.MicVolume;
            long bgmGateStart = Stopwatch.GetTimestamp();
            // The BGM feed frame is published in CurrentFeedFrame before the lane feeds below run.
            long feedFrame =
                BgmPlayer.NextFeedFrame();
            CurrentFeedFrame = feedFrame;
            // Per-block native lane flags are reset before LocalAudioSources and AuxSoundEngine
            // write lanes, so the previous block's flags do not gate this block's writes.
            BeginNativeLaneBlock();
            LocalAudioSources.Feed(
                pcm16.GetSampleCount(),
                appSetting.asioSetting.playChannels,
                captureUs,
                feedFrame);
            AuxSoundEngine.WriteNativeMonitorLaneIfNeeded(
                this,
                pcm16.GetSampleCount(),
                appSetting.asioSetting.playChannels);
            AuxSoundEngine.WriteNativeSendLaneIfNeeded(
                this,
                pcm16.GetSampleCount(),
                appSetting.asioSetting.playChannels);
            if (TestBgmInjector.IsActive)
            {
                // The test BGM gets a null playback mixer while ManagedPeerDemand.LightActive is
                // set. It gets a null broadcast mixer unless the managed broadcast mixer is being
                // fed.
                TestBgmInjector.Tick(
                    pcm16.GetSampleCount(),
                    appSetting.asioSetting.playChannels,
                    ManagedPeerDemand.LightActive ? null : audioMixer,
                    !AudioEngine.Instance.ShouldFeedManagedBroadcastMixer ? null : session.BroadcastMixer);
            }
            RecordAsioPhaseProcessing(
                asioBgmFeedStats,
                bgmGateStart,
                samplesPerChannel);

            bool shouldHearTestSignal = TestSignalInjector.IsActive;
            bool shouldHearVoiceMonitor = needsLocalPlayback;
            bool monitorForControlledKaraoke =
                nativeMode && AudioStream.SyncMonitorWaveformCaptureEnabled;
            // In native mode a monitor packet is still needed when the sync waveform capture, an
            // active multitrack tap or an active VST stem tap reads the playback mixer.
            bool createsNativeMonitor = monitorForControlledKaraoke ||
                (nativeMode &&
                (audioMixer.MultiTrackTap && MultiTrackRecorder.Instance.IsRecording ||
                 audioMixer.VstStemTapEnabled &&
                    PribeZa.VstBridge.VstStemTap.Instance.IsActive));
            bool createsManagedMonitor =
                !nativeMode &&
                ((shouldHearVoiceMonitor && !MicLatencyMeasurement.SuppressSelfMonitor)
                    || shouldHearTestSignal);
            bool createsMonitorPacket =
                createsManagedMonitor || createsNativeMonitor;
            if (createsMonitorPacket)
            {
                long enqueueStart = Stopwatch.GetTimestamp();
                var monitorBuffer =
                    audioMixer.EnsureLocalStream(
                        "local");
                // A native-only monitor packet is enqueued at zero volume, so taps see it but it
                // is not heard. Managed monitoring uses mic volume × self-monitor volume, for
                // example 0.8 × 0.5 = 0.4. The unscaled pcm16 packet is enqueued and gain comes
                // only from the stream volume.
                monitorBuffer.Volume =
                    createsManagedMonitor
                        ? micBaseline * selfGain
                        : 0.0f;
                audioMixer.EnqueuePacket(
                    "local",
                    pcm16);
                RecordAsioPhaseProcessing(
                    asioPlaybackEnqueueStats,
                    enqueueStart,
                    samplesPerChannel);
            }

            AudioMixer? broadcastMixer = session.BroadcastMixer;
            bool createsWasapiBroadcast =
                needsBroadcastFrame &&
                broadcastMixer != null;
            // Self audio goes to the broadcast mixer unless latency measurement is suppressing
            // self monitoring. Its volume is resolved from mic volume, broadcast volume and the
            // self-monitor mute setting.
            if (createsWasapiBroadcast &&
                !MicLatencyMeasurement.SuppressSelfMonitor)
            {
                long enqueueStart = Stopwatch.GetTimestamp();
                broadcastMixer!.EnsureLocalStream(
                    "local").Volume =
                        SelfOutputRouting.BroadcastGain(
                            micBaseline,
                            appSetting.sessionSetting.selfBroadcastVolume,
                            appSetting.sessionSetting.selfMonitorMuted);
                broadcastMixer!.EnqueuePacket(
                    "local",
                    pcm16);
                RecordAsioPhaseProcessing(
                    asioWasapiEnqueueStats,
                    enqueueStart,
                    samplesPerChannel);
            }

            // The send mixer's output is read back in chunks sized by SendPacketSizing, with the
            // whole block used when the sizing returns zero or less. Example: 256 samples at
            // 48,000 Hz with 128-sample chunks gives two chunks, each 128 × 1,000,000 / 48,000 =
            // 2,666 us long after integer division.
            if (LocalAudioSources.NeedsPeerSend(canSendMic))
            {
                int totalSamples =
                    pcm16.GetSampleCount();

                int channels =
                    mixer.Channels;

                int chunkSamples =
                    SendPacketSizing.GetChunkSamples(
                        totalSamples,
                        channels,
                        appSetting.sessionSetting.fecEnabled);
                if (chunkSamples <= 0)
                {
                    chunkSamples = totalSamples;
                }

                int chunkByteCount =
                    GetPcm16ByteCount(
                        chunkSamples,
                        channels);

                int sampleRate =
                    appSetting.asioSetting.sampleRate;

                long sendChunkDurationUs =
                    sampleRate > 0
                        ? (long)chunkSamples * 1_000_000L / sampleRate
                        : 0;

                long sendReadStart =
                    Stopwatch.GetTimestamp();
                int sentChunks = 0;
                // ネイティブへ切り替え済みなら、ここではミックスを投入しない。
                for (int offset = 0;
                     !nativeSendActive && offset < totalSamples;
                     offset += chunkSamples)
                {
                    int chunkSampleCount =
                        Math.Min(
                            chunkSamples,
                            totalSamples - offset);

                    int chunkBytes =
                        chunkSampleCount == chunkSamples
                            ? chunkByteCount
                            : GetPcm16ByteCount(
                                chunkSampleCount,
                                channels);

                    // Full-size chunks reuse a rented buffer and packet pair. A short trailing
                    // chunk, or a negative slot from RentAsioSendMixedSlot, gets a freshly
                    // allocated buffer and packet.
                    int mixedSlot =
                        chunkSampleCount == chunkSamples
                            ? RentAsioSendMixedSlot(
                                chunkByteCount,
                                channels,
                                chunkSamples)
                            : -1;
                    byte[] mixedBuffer =
                        mixedSlot >= 0
                            ? asioLingerSendMixedBuffers[mixedSlot]
                            : new byte[chunkBytes];

                    long mixRead =
                        Stopwatch.GetTimestamp();
                    AsioGcSnapshot mixToken =
                        CaptureGcSnapshot();
                    mixer.ReadSamplesAsByteInto(
                        chunkSampleCount,
                        mixedBuffer);
                    RecordAsioPhaseProcessing(
                        asioSendMixerMixStats,
                        mixRead,
                        Stopwatch.GetTimestamp(),
                        samplesPerChannel,
                        mixToken);

                    long packetCreate =
                        Stopwatch.GetTimestamp();
                    AsioGcSnapshot packetToken =
                        CaptureGcSnapshot();
                    // Each chunk's timestamp is offset from the block's capture time by whole
                    // chunk durations. With 2,666 us chunks, the second chunk is stamped captureUs
                    // + 2,666.
                    long sendCaptureUs =
                        captureUs +
                        sentChunks * sendChunkDurationUs;

                    AudioPacket packet =
                        mixedSlot >= 0
                            ? asioLingerSendMixedPackets[mixedSlot]
                            : new AudioPacket(
                                mixedBuffer,
                                channels,
                                captureSink!.NextCaptureCounter(),
                                sendCaptureUs);

                    if (mixedSlot >= 0)
                    {
                        // A reused slot packet is re-stamped with a new capture counter and
                        // timestamp. New packets get theirs from the constructor. Either way every
                        // chunk consumes one NextCaptureCounter value.
                        ResetAudioPacket(
                            packet,
                            mixedBuffer,
                            channels,
                            captureSink!.NextCaptureCounter(),
                            sendCaptureUs);
                    }

                    // BlockSamples carries the size of the whole callback block, not the chunk,
                    // capped at 65,535 so it fits a ushort.
                    packet.BlockSamples =
                        (ushort)Math.Min(
                            totalSamples,
                            ushort.MaxValue);
                    RecordAsioPhaseProcessing(
                        asioSendMixerPacketCreateStats,
                        packetCreate,
                        Stopwatch.GetTimestamp(),
                        samplesPerChannel,
                        packetToken);

                    long captureDispatch =
                        Stopwatch.GetTimestamp();
                    AsioGcSnapshot dispatchToken =
                        CaptureGcSnapshot();
                    // 送信ミックス結果を captureSink 経由で送信系へ渡す。
                    captureSink?.DispatchCaptured(packet);
                    RecordAsioPhaseProcessing(
                        asioCaptureDispatchStats,
                        captureDispatch,
                        Stopwatch.GetTimestamp(),
                        samplesPerChannel,
                        dispatchToken);
                    sentChunks++;
                }

                // The send peak is latched once it crosses the threshold: its time is noted and
                // the receive flag is cleared. It is not set again until SendPeakDetected is
                // cleared elsewhere. This runs only when the peer-send mix is read.
                if (canSendMic &&
                    !session.SendPeakDetected &&
                    reportedMaxAbs >
                    session.SendPeakThreshold)
                {
                    session.SendPeakDetected = true;
                    session.RecvPeakDetected = false;
                    session.SendPeakTime =
                        DateTime.Now;
                }

                RecordAsioPhaseProcessing(
                    asioSendMixerReadStats,
                    sendReadStart,
                    samplesPerChannel);
            }

            long statsStart = Stopwatch.GetTimestamp();

            StatReadCount++;
            // Byte counts come from byteBuffer's length, so they reflect the configured mic
            // channel count, not the device channel count.
            StatReadBytes +=
                byteBuffer!.Length;

            StatBufferedBytes =
                byteBuffer!.Length;

            StatMaxVol =
                Math.Max(
                    maxAbs,
                    maxAbsCh1);

            // StatIsPeak latches like the send peak, and StatPeakTime marks only the first
            // crossing.
            if (!StatIsPeak &&
                StatMaxVol >
                StatPeakThreshold)
            {
                StatIsPeak = true;

                StatPeakTime =
                    DateTime.Now;
            }
            RecordAsioPhaseProcessing(
                    asioStatsUpdateStats,
                    statsStart,
                    samplesPerChannel);

            RecordAsioCallbackProcessing(
                callbackStartTicks,
                samplesPerChannel,
                callbackIntervalUs);

        }

        /// <summary>
        /// Applies mic volume to a send packet. Within 0.0001 of unity the source packet itself is
        /// returned unchanged. Otherwise the PCM is copied into a reusable gain buffer and scaled.
        /// The result is one cached packet carrying the source's counter, timestamp and receive
        /// diagnostics. That packet is overwritten on the next call, so it is only valid until
        /// then.
        /// </summary>
        private AudioPacket CreateSendMicPacket(
            AudioPacket source,
            float micVolume)
        {
            if (Math.Abs(micVolume - 1.0f) < 0.0001f)
            {
                return source;
            }

            int byteCount =
                source.DataByteLength;

            EnsureSendMicGainBuffer(byteCount);

            Buffer.BlockCopy(
                source.Data,
                0,
                sendMicGainBuffer!,
                0,
                byteCount);

            Pcm16Audio.ApplyGain(
                sendMicGainBuffer!,
                micVolume);

            AudioPacket? packet =
                sendMicGainPacket;

            if (packet is null)
            {
                packet = sendMicGainPacket =
                    new AudioPacket(
                        sendMicGainBuffer!,
                        (int)source.Channels,
                        0,
                        null);
            }

            ResetAudioPacket(
                packet,
                sendMicGainBuffer!,
                source.Channels,
                source.Counter,
                source.Timestamp);

            // Copying these fields keeps the gained packet indistinguishable from the source for
            // downstream timing and loss statistics.
            packet.DwellUs = source.DwellUs;
            packet.RxPacketsTotal = source.RxPacketsTotal;
            packet.UnderrunTotal = source.UnderrunTotal;
            packet.SeqSkipTotal = source.SeqSkipTotal;
            packet.ReceiveTimestamp = source.ReceiveTimestamp;

            return packet;
        }
        /// <summary>直近の内部ポンプ状態（診断 UI 用・読み取り専用）。</summary>
        internal long PumpMaxGapAtBlock => Interlocked.Read(ref pumpMaxGapAtBlock);
        /// <summary>
        /// The counters are kept in microseconds and shown in milliseconds. Interlocked.Read gives
        /// an atomic 64-bit read while the pump thread updates them.
        /// </summary>
        internal double PumpCapturedMaxMs => Interlocked.Read(ref pumpCapturedMaxUs) / 1000.0;
        internal long PumpCapturedMaxAtBlock => Interlocked.Read(ref pumpCapturedMaxAtBlock);
        internal double PumpRenderMaxMs => Interlocked.Read(ref pumpRenderMaxUs) / 1000.0;
        internal long PumpRenderMaxAtBlock => Interlocked.Read(ref pumpRenderMaxAtBlock);
        internal long PumpBlocks => Interlocked.Read(ref pumpBlocks);
        internal long PumpLightBlocks => Interlocked.Read(ref pumpLightBlocks);
        internal long PumpLateBlocks => Interlocked.Read(ref pumpLateBlocks);
        internal double PumpMaxGapMs => Interlocked.Read(ref pumpMaxGapUs) / 1000.0;

        /// <summary>BGM を送信 lane（lane 2）へ書く。<c>volume</c> は解決済み倍率で、
        /// <c>pcm</c> を送信先チャンネル数へ変換して書く。</summary>
        internal void FeedNativeSendBgm(byte[] pcm, int byteCount, int channels, float volume)
        {
            // Each early return drops the BGM for this block. That happens when native send is
            // inactive, the BGM lane is closed, echo return owns the block, the lane is still
            // waiting for readiness, or the block is being trimmed. These per-block flags come
            // from BeginNativeLaneBlock.
            if (!nativeSendActive) return;
            if (!IsNativeSendBgmLaneOpen)
            {
                return;
            }
            if (sendLaneEchoOwnsBlock)
            {
                return;
            }
            if (sendLaneWaitingThisBlock)
            {
                return;
            }
            if (sendLaneTrimThisBlock)
            {
                return;
            }
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || pcm == null || channels <= 0) return;
            int txChannels = core.TxChannels;
            if (txChannels <= 0) return;
            // Frames are counted from the smaller of byteCount and the array length, at 2 bytes
            // per sample per channel. Example: 1,024 bytes of stereo gives 256 frames, and with
            // one TX channel 256 floats are produced.
            int frames = Math.Min(byteCount, pcm.Length) / (2 * channels);
            if (frames <= 0) return;
            int outFloatCount = frames * txChannels;
            // The float buffer only grows, so after the largest block it is not reallocated.
            if (nativeSendBgmBuf.Length < outFloatCount)
                nativeSendBgmBuf = new float[outFloatCount];
            int produced = NativeSendBgmConvert.Convert(pcm, byteCount, channels, txChannels, volume, nativeSendBgmBuf);
            if (produced <= 0) return;
            core.WriteLane(2, nativeSendBgmBuf, produced);
            // The flag tells the rest of the block that lane 2 already has data.
            // MarkSendLaneWritten sets the same flag for writers outside this method.
            sendLaneWrittenThisBlock = true;
        }

        internal bool SendLaneWrittenThisBlock => sendLaneWrittenThisBlock;

        internal void MarkSendLaneWritten()
        {
            sendLaneWrittenThisBlock = true;
        }

        /// <summary>
        /// Must be called once at the start of each block, before any lane writers. It clears the
        /// written flags and decides whether echo return owns the send lane. It counts blocks where
        /// BGM or aux sound were suppressed by echo, applies a pending reset request once via
        /// Interlocked.Exchange, refreshes readiness, and consumes any remaining trim.
        /// </summary>
        internal void BeginNativeLaneBlock()
        {
            monitorLaneWrittenThisBlock = false;
            sendLaneWrittenThisBlock = false;
            sendLaneEchoOwnsBlock = EchoReturn.IsActive;
            if (sendLaneEchoOwnsBlock && nativeSendActive)
            {
                if (BgmPlayer.Instance.IsPlaying || AuxSoundEngine.SendLaneNeeded)
                {
                    Interlocked.Increment(ref sendLaneEchoSuppressedBlocks);
                }
            }
            if (Interlocked.Exchange(ref sendLaneResetRequest, 0) != 0)
            {
                BeginSendLaneReset();
            }
            sendLaneWaitingThisBlock = UpdateNativeSendLaneReadiness();
            sendLaneTrimThisBlock = false;
            // Trim runs in whole blocks. With 300 frames pending and 128-frame blocks, three
            // blocks are trimmed (300 → 172 → 44 → 0). Without a native core or block size, no
            // trimming progress is made.
            if (sendLaneTrimFrames > 0)
            {
                int blockFrames =
                    nativeCore?.FramesPerBuffer ?? 0;
                if (blockFrames > 0)
                {
                    sendLaneTrimThisBlock = true;
                    sendLaneTrimFrames = Math.Max(
                        0,
                        sendLaneTrimFrames - blockFrames);
                    Interlocked.Add(
                        ref sendLaneTrimmedFrames,
                        blockFrames);
                }
            }
        }

        internal bool IsNativeMonitorBgmLaneOpen => runtimeStateInitialized && lastBgmLaneOn;

        /// <summary>
        /// Clears all per-second deadline buckets and the peer drift state. It allocates the
        /// 16-peer scratch array once, and sets a ready time 10 seconds from now in whole Stopwatch
        /// seconds.
        /// </summary>
        private void ResetNativeDeadlineWindow()
        {
            BroadcastPeerDrift.Reset();
            Array.Clear(nativeDeadlineSec);
            Array.Clear(nativeDeadlineMisses);
            Array.Clear(nativeDeadlineCallbacks);
            Array.Clear(nativeDeadlineBgmUnderruns);
            Array.Clear(nativeDeadlinePeerPlc);
            Array.Clear(nativeDeadlinePeerConsumed);
            nativeDeadlinePeerScratch ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
            nativeDeadlineLastSec = -1;
            // 再始動直後の遅発コールバックによる計上を避ける warm-up（10 秒）。
            nativeDeadlineReadySec = Stopwatch.GetTimestamp() / Stopwatch.Frequency + 10;
        }

        /// <summary>直近 <paramref name="windowSec"/> 秒のピアごとの PLC 復元フレーム数（診断 UI 用）。</summary>
        internal (long plc, long consumed, int seconds) GetNativePeerPlcWindow(int peerIndex, int windowSec)
        {
            // The peer buckets are laid out as bucket × 16 + peer, so only indexes 0–15 are valid.
            if (peerIndex < 0 || peerIndex >= 16)
            {
                return (0, 0, 0);
            }
            long sec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            long cutoff = sec - windowSec;
            long maxSec = long.MinValue;
            long minSec = long.MaxValue;
            long plcNew = 0;
            long consNew = 0;
            long plcOld = 0;
            long consOld = 0;

            // Finds the newest and oldest buckets whose second falls within [now − windowSec, now]
            // and treats their values as running totals. Example: buckets at seconds 100 and 105
            // with PLC totals 40 and 52 give (12, …, 5).
            for (int i = 0; i < NativeDeadlineBuckets; i++)
            {
                long t = Volatile.Read(ref nativeDeadlineSec[i]);
                if (t > 0 && t >= cutoff && t <= sec)
                {
                    int idx = i * 16 + peerIndex;
                    if (t > maxSec)
                    {
                        maxSec = t;
                        plcNew = Volatile.Read(ref nativeDeadlinePeerPlc[idx]);
                        consNew = Volatile.Read(ref nativeDeadlinePeerConsumed[idx]);
                    }
                    if (t < minSec)
                    {
                        minSec = t;
                        plcOld = Volatile.Read(ref nativeDeadlinePeerPlc[idx]);
                        consOld = Volatile.Read(ref nativeDeadlinePeerConsumed[idx]);
                    }
                }
            }
            // Fewer than two distinct seconds in the window gives zeros, because no difference can
            // be formed.
            if (maxSec == long.MinValue || minSec >= maxSec)
            {
                return (0, 0, 0);
            }
            // Differences are clamped at zero here, so a total that went down reads as 0.
            long dPlc = Math.Max(0, plcNew - plcOld);
            long dCons = Math.Max(0, consNew - consOld);
            return (dPlc, dCons, (int)(maxSec - minSec));
        }

        /// <summary>
        /// 直近窓のデッドライン miss・コールバック数・BGM アンダーランの差分。
        /// </summary>
        internal (long miss, long callbacks, long bgmUnderrun, int seconds) GetNativeDeadlineWindow(int windowSec)
        {
            long sec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            long cutoff = sec - windowSec;
            long maxSec = long.MinValue;
            long minSec = long.MaxValue;
            long mNew = 0, cNew = 0;
            long mOld = 0, cOld = 0;
            long bNew = 0, bOld = 0;

            for (int i = 0; i < NativeDeadlineBuckets; i++)
            {
                long t = Volatile.Read(ref nativeDeadlineSec[i]);
                // Same newest-versus-oldest bucket scan as the PLC window, but across all peers
                // and without clamping the differences.
                if (t <= 0 || t < cutoff || t > sec) continue;
                if (t > maxSec)
                {
                    maxSec = t;
                    mNew = Volatile.Read(ref nativeDeadlineMisses[i]);
                    cNew = Volatile.Read(ref nativeDeadlineCallbacks[i]);
                    bNew = Volatile.Read(ref nativeDeadlineBgmUnderruns[i]);
                }
                if (t < minSec)
                {
                    minSec = t;
                    mOld = Volatile.Read(ref nativeDeadlineMisses[i]);
                    cOld = Volatile.Read(ref nativeDeadlineCallbacks[i]);
                    bOld = Volatile.Read(ref nativeDeadlineBgmUnderruns[i]);
                }
            }
            if (maxSec == long.MinValue || minSec >= maxSec)
            {
                return (0, 0, 0, 0);
            }
            return (mNew - mOld, cNew - cOld, bNew - bOld, (int)(maxSec - minSec));
        }

        /// <summary>ピアの再生元フレームの録音時刻 (us) と滞留時間。</summary>
        internal bool TryGetNativeProbeSource(int peerIndex, out long timestampUs, out long dwellUs, out bool reliable)
        {
            timestampUs = 0;
            dwellUs = 0;
            reliable = false;
            // Reports a source only when the native monitor path is active, the core exists, the
            // read succeeds and the probe says a source was found. reliable reflects the probe's
            // Primed flag.
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            if (!core.TryReadPeerProbeSource(peerIndex,
                    out NativeAudioCoreInterop.SsAudioPeerProbeSource probe) || probe.Found == 0)
            {
                return false;
            }
            timestampUs = probe.TimestampUs;
            dwellUs = probe.DwellUs;
            reliable = probe.Primed != 0;
            return true;
        }

        internal bool TryGetNativePeerDelay(int peerIndex, out long dwellUs, out bool reliable, out double plcHoldMs)
        {
            // The & combines the call's result with found, so this overload returns true only when
            // a source was actually found.
            return TryGetNativePeerDelay(peerIndex, out bool found, out dwellUs, out reliable, out plcHoldMs, out _) & found;
        }

        internal bool TryGetNativePeerDelay(
            int peerIndex, out bool found, out long dwellUs, out bool reliable,
            out double plcHoldMs, out int unrepairedFrames)
        {
            found = false;
            dwellUs = 0;
            reliable = false;
            plcHoldMs = 0;
            unrepairedFrames = 0;
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            if (!core.TryReadPeerProbeSource(peerIndex,
                    out NativeAudioCoreInterop.SsAudioPeerProbeSource probe))
            {
                return false;
            }
            unrepairedFrames = probe.UnrepairedFrames;
            // A successful read with no source still returns true with found false, so callers can
            // tell "no source yet" from a failed read and still get unrepairedFrames.
            if (probe.Found == 0)
            {
                return true;
            }
            found = true;
            dwellUs = probe.DwellUs;
            reliable = probe.Primed != 0;
            int sr = core.SampleRate;
            if (sr > 0 && probe.PlcHoldFrames > 0)
            {
                // PLC hold is converted from frames to milliseconds. For example, 480 frames at
                // 48,000 Hz is 10 ms.
                plcHoldMs = probe.PlcHoldFrames * 1000.0 / sr;
            }
            return true;
        }

        internal bool TryGetNativePeerPlayout(int peerIndex, out int fillFrames, out float peak)
        {
            fillFrames = 0;
            peak = 0;
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            // dwellLock guards the shared peer snapshot, which is re-read from the core only when
            // it is missing or older than 100 ms. Several readers share this snapshot, so one
            // refresh serves all peers' queries.
            lock (dwellLock)
            {
                long now = Environment.TickCount64;
                if (dwellPeerDiag == null || now - dwellPeerDiagAtMs > 100)
                {
                    dwellPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                    dwellPeerDiagCount = core.ReadPeerDiagnostics(dwellPeerDiag);
                    dwellPeerDiagAtMs = now;
                }
                if (peerIndex >= dwellPeerDiagCount) return false;
                NativeAudioCoreInterop.SsAudioPeerDiagnostics d = dwellPeerDiag[peerIndex];
                if (d.Enabled == 0) return false;
                // A negative ring fill is reported as 0.
                fillFrames = d.RingFillFrames > 0 ? d.RingFillFrames : 0;
                peak = d.Peak;
                return true;
            }
        }

        /// <summary>
        /// These count how often TryGetNativePeerDwell took its value from the probe source versus
        /// the cached ring fill.
        /// </summary>
        internal long SelfDwellFromProbeSourceCount => Interlocked.Read(ref selfDwellFromProbeSource);
        internal long SelfDwellFromCachedFillCount => Interlocked.Read(ref selfDwellFromCachedFill);

        /// <summary>
        /// 滞留時間 (us) を四捨五入でフレーム数へ変換する。
        /// 式: <c>(dwell_us * fs + 500000) / 1000000</c>。負数・0 は 0。
        /// </summary>
        internal static int SelfDwellFromProbeSource(long dwellUs, int sampleRate)
        {
            if (dwellUs <= 0 || sampleRate <= 0)
            {
                return 0;
            }

            // Example: 10,000 us at 48,000 Hz gives (480,000,000 + 500,000) / 1,000,000 = 480
            // frames. 10,011 us gives 481 frames.
            long frames = (dwellUs * sampleRate + 500000L) / 1000000L;
            return frames > int.MaxValue ? int.MaxValue : (int)frames;
        }

        internal bool TryGetNativePeerDwell(int peerIndex, out int dwellSamples, out bool reliable)
        {
            dwellSamples = 0;
            reliable = false;
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            int sampleRate = core.SampleRate;
            // The probe source is preferred when the sample rate is known and a source is found.
            // Its dwell is converted to frames by rounding.
            if (sampleRate > 0 && core.TryReadPeerProbeSource(
                    peerIndex, out NativeAudioCoreInterop.SsAudioPeerProbeSource probe) &&
                probe.Found != 0)
            {
                dwellSamples = SelfDwellFromProbeSource(probe.DwellUs, sampleRate);
                reliable = probe.Primed != 0;
                Interlocked.Increment(ref selfDwellFromProbeSource);
                return true;
            }
            // The fallback counter is incremented before the lock, so it counts fallback attempts
            // even when they return false.
            Interlocked.Increment(ref selfDwellFromCachedFill);
            lock (dwellLock)
            {
                long now = Environment.TickCount64;
                if (dwellPeerDiag == null || now - dwellPeerDiagAtMs > 100)
                {
                    dwellPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                    dwellPeerDiagCount = core.ReadPeerDiagnostics(dwellPeerDiag);
                    dwellPeerDiagAtMs = now;
                }
                if (peerIndex >= dwellPeerDiagCount) return false;
                NativeAudioCoreInterop.SsAudioPeerDiagnostics d = dwellPeerDiag[peerIndex];
                if (d.Enabled == 0) return false;
                // The fallback dwell is ring fill minus alignment delay, floored at zero. For
                // example, 600 fill with 120 align gives 480.
                int aged = d.RingFillFrames - d.AlignDelayFrames;
                dwellSamples = aged > 0 ? aged : 0;
                reliable = d.Primed != 0;
                return true;
            }
        }

        internal bool TryGetNativePeerCounters(int peerIndex, out long packetsReceived, out long underrunEvents, out long seqSkip)
        {
            // Convenience overload that discards the reorder and rebuffer counts.
            return TryGetNativePeerCounters(
                peerIndex,
                out packetsReceived,
                out underrunEvents,
                out seqSkip,
                out _,
                out _);
        }

        internal bool TryGetNativePeerCounters(
            int peerIndex,
            out long packetsReceived,
            out long underrunEvents,
            out long seqSkip,
            out long seqReorder,
            out long rebuffers)
        {
            packetsReceived = 0;
            underrunEvents = 0;
            seqSkip = 0;
            seqReorder = 0;
            rebuffers = 0;
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            lock (dwellLock)
            {
                long now = Environment.TickCount64;
                if (dwellPeerDiag == null || now - dwellPeerDiagAtMs > 100)
                {
                    dwellPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                    dwellPeerDiagCount = core.ReadPeerDiagnostics(dwellPeerDiag);
                    dwellPeerDiagAtMs = now;
                }
                if (peerIndex >= dwellPeerDiagCount) return false;
                NativeAudioCoreInterop.SsAudioPeerDiagnostics d = dwellPeerDiag[peerIndex];
                if (d.Enabled == 0) return false;
                packetsReceived = d.PacketsReceived;
                underrunEvents = d.UnderrunEvents;
                seqSkip = d.SeqSkip;
                seqReorder = d.SeqReorder;
                rebuffers = d.Rebuffers;
                return true;
            }
        }

        internal bool TryGetNativePeerDiagnostics(int peerIndex, out NativeAudioCoreInterop.SsAudioPeerDiagnostics diag)
        {
            diag = default;
            if (!nativeMonitorBgmActive) return false;
            NativeAudioCoreBridge? core = nativeCore;
            if (core == null || peerIndex < 0) return false;
            lock (dwellLock)
            {
                long now = Environment.TickCount64;
                if (dwellPeerDiag == null || now - dwellPeerDiagAtMs > 100)
                {
                    dwellPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                    dwellPeerDiagCount = core.ReadPeerDiagnostics(dwellPeerDiag);
                    dwellPeerDiagAtMs = now;
                }
                if (peerIndex >= dwellPeerDiagCount) return false;
                // The entry is copied out even for a disabled peer, but the result is true only
                // when the peer is enabled.
                diag = dwellPeerDiag[peerIndex];
                return diag.Enabled != 0;
            }
        }
    }
}
