/*
 * Connects this manager to the native audio core held in nativeCore. It reads per-peer
 * diagnostics, jitter, buffer estimates and meters through cached snapshots or locked scratch
 * arrays. It drives reset-and-prime handshakes for lane 0 (monitor BGM) and lane 2 (send), feeds
 * converted PCM into lane 0, drains transmit blocks into packets, and pushes session, BGM and
 * output settings to the core. Each reset handshake reads the lane's processed-discard count,
 * requests a reset and stores that count plus one as a target, then waits until the core reaches
 * the target before priming silence. RefreshNativeRuntimeState keeps "last" copies of what it
 * staged, so its first call pushes everything and later calls push only differences.
 */
using System.Diagnostics;
using PribeZa.NativeBridge;

namespace PribeZa;

public partial class AsioManager
{
    /// <summary>
    /// Finds the broadcast-side diagnostics entry whose Index field equals peerIndex. The core is
    /// read at most once per 100 ms and the snapshot is shared by all callers, so a peer that just
    /// appeared or left is judged from the older snapshot until the window passes.
    /// </summary>
    internal bool TryGetNativeBroadcastPeerDiagnostics(
        int peerIndex,
        out NativeAudioCoreInterop.SsAudioPeerDiagnostics diag)
    {
        diag = default;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || peerIndex < 0) return false;
        lock (broadcastPeerDiagLock)
        {
            long tick = Environment.TickCount64;
            // A null array always forces a read. Example: after a read at tick 1000, a call at
            // 1080 reuses the snapshot and a call at 1101 reads again.
            if (broadcastPeerDiag is null || tick - broadcastPeerDiagAtMs > 100)
            {
                // Allocated once with 16 slots and reused afterwards. Only the first
                // broadcastPeerDiagCount entries, as returned by the core, are treated as valid.
                broadcastPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                broadcastPeerDiagCount = c.ReadBroadcastPeerDiagnostics(broadcastPeerDiag);
                broadcastPeerDiagAtMs = tick;
            }

            // Matching is done on the Index field, not on array position. TryGetNativePeerMeter
            // instead uses the peer index directly as the position.
            for (int i = 0; i < broadcastPeerDiagCount; i++)
            {
                if (broadcastPeerDiag[i].Index != peerIndex) continue;
                diag = broadcastPeerDiag[i];
                return true;
            }

            return false;
        }
    }

    /// <summary>Native 混合受信 peer の到着 jitter（ms）。</summary>
    internal bool TryGetNativePeerArrivalJitterMs(int peerIndex, out double jitterMs)
    {
        jitterMs = 0;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || peerIndex < 0) return false;
        // The scratch array also serves as the lock, so two callers cannot interleave their reads
        // of the shared slots.
        lock (adaptiveReadScratch)
        {
            if (!c.ReadAdaptiveBuffer(peerIndex, adaptiveReadScratch)) return false;
            // Slot 6 is the validity flag and slot 5 holds the jitter in ms. A non-finite value is
            // still written to jitterMs, but the method then returns false.
            if (adaptiveReadScratch[6] == 0) return false; // Valid = 0
            jitterMs = adaptiveReadScratch[5];
            return double.IsFinite(jitterMs);
        }
    }

    /// <summary>Native 受信 peer の貯まり（サンプル・packetMs・需要4値）。</summary>
    internal bool TryGetNativePeerBufferEstimate(int peerIndex, Span<double> needMs, out double packetMs, out double samples)
    {
        packetMs = 0;
        samples = 0;
        NativeAudioCoreBridge? c = nativeCore;
        // needMs must hold at least four entries, and exactly four are written.
        if (c is null || peerIndex < 0 || needMs.Length < 4) return false;
        lock (bufferEstimateScratch)
        {
            if (!c.ReadBufferEstimate(peerIndex, bufferEstimateScratch)) return false;
            // Slot 0 is the valid flag and slot 3 is the enabled flag. Slot 1 holds samples, slot
            // 2 holds packetMs, and slots 4 to 7 hold the four demand values. When samples is zero
            // or negative the result is false, even though all outputs have already been filled.
            if (bufferEstimateScratch[0] == 0 || bufferEstimateScratch[3] == 0) return false; // Valid / Enabled
            samples = bufferEstimateScratch[1];
            packetMs = bufferEstimateScratch[2];
            for (int t = 0; t < 4; t++)
                needMs[t] = bufferEstimateScratch[4 + t];
            return samples > 0;
        }
    }

    /// <summary>Native 受信 peer の再生制御状態。false=native 不可。</summary>
    internal bool TryGetNativePeerAuto(int peerIndex, out BufferAutoPeerState state)
    {
        state = default;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || peerIndex < 0) return false;
        lock (peerAutoScratch)
        {
            if (!c.ReadPeerAuto(peerIndex, peerAutoScratch)) return false;
            // The scratch array is guarded by the lock until TryFromNative has finished converting
            // it. The conversion's success is the method's result.
            return BufferAutoPeerState.TryFromNative(peerAutoScratch, out state);
        }
    }

    /// <summary>Native 受信 peer の生メーター値（L/R）と元チャネル数。false=native 不可。</summary>
    internal bool TryGetNativePeerMeter(int peerIndex, out float rawL, out float rawR, out int sourceChannels)
    {
        rawL = 0;
        rawR = 0;
        sourceChannels = 0;
        // Meters need the native monitor BGM route to be bound, not just a core. The other peer
        // readers in this file only need a core.
        if (!nativeMonitorBgmActive) return false;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || peerIndex < 0) return false;
        lock (meterLock)
        {
            long tick = Environment.TickCount64;
            // This uses its own cache and lock, separate from the broadcast snapshot, and
            // refreshes on a shorter 20 ms window.
            if (meterPeerDiag is null || tick - meterPeerDiagAtMs > 20)
            {
                meterPeerDiag ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
                meterPeerDiagCount = c.ReadPeerDiagnostics(meterPeerDiag);
                meterPeerDiagAtMs = tick;
            }

            // Here the peer index is the array position, so any index at or beyond the count the
            // core returned reports false.
            if (peerIndex >= meterPeerDiagCount) return false;
            NativeAudioCoreInterop.SsAudioPeerDiagnostics d = meterPeerDiag[peerIndex];
            if (d.Enabled == 0) return false;
            rawL = d.MeterRawL;
            rawR = d.MeterRawR;
            sourceChannels = d.Channels;
            return true;
        }
    }

    /// <summary>受信 peer のパケット長（frames）。Native diag の実測値を渡す。</summary>
    internal bool TryGetNativePeerPacketFrames(int peerIndex, out int packetFrames)
    {
        packetFrames = 0;
        // Proceeds only when the playout query succeeds. The frame count then comes from the
        // dwellPeerDiag snapshot at position peerIndex under dwellLock, and a count of zero or
        // less reports false.
        if (!TryGetNativePeerPlayout(peerIndex, out _, out _)) return false;
        lock (dwellLock)
        {
            if (dwellPeerDiag is null || peerIndex >= dwellPeerDiagCount) return false;
            packetFrames = dwellPeerDiag[peerIndex].PacketFrames;
            return packetFrames > 0;
        }
    }

    internal bool IsNativeMonitorBgmActive => nativeMonitorBgmActive;

    /// <summary>telemetry rawFacts.mixRoute（報告語彙）。</summary>
    internal bool TryGetTelemetryPeerMixRoute(out AudioRoute route, out string? reason)
    {
        reason = null;
        route = AudioRoute.None;
        if (!IsNativeMonitorActive) return false;
        AppSetting.AsioSetting native = appSetting.asioSetting;
        // All three native settings must be on for the third argument to be "bind_failed";
        // otherwise it is "setting_off". The method returns true whenever the native monitor is
        // active, whatever route is classified.
        bool requested = native.useNativeMonitorPath && native.useNativePeerMix && native.useNativePeerPath;
        route = AudioRouteRules.Classify(
            true,
            nativeMonitorBgmActive,
            requested ? "bind_failed" : "setting_off",
            out reason);
        return true;
    }

    // ---- Native pump 観測 ----
    /// <summary>経路再設定の回数（実遷移時のみ増加）。Interlocked.Read（pump スレッドとの torn read 防止）。</summary>
    internal long MonitorPathSwitches => Interlocked.Read(ref monitorPathSwitches);
    /// <summary>HostMix へ切り戻した回数（発火条件は切替増加と共通）。</summary>
    internal long HostMixFallbacks => Interlocked.Read(ref hostMixFallbacks);
    /// <summary>Native バインドが成立しなかった更新回数。</summary>
    internal long HostMixBlocks => Interlocked.Read(ref hostMixBlocks);
    /// <summary>最後の経路切替観測時の pump ブロック番号。</summary>
    internal long MonitorPathLastSwitchBlock => Interlocked.Read(ref monitorPathLastSwitchBlock);

    /// <summary>Native レーン用 look-ahead の現値（frames）。算式は
    /// HostMixCushionFrames と同一。
    /// </summary>
    internal int NativeBgmLookaheadFrames
    {
        get
        {
            if (!nativeMonitorBgmActive) return 0;
            NativeAudioCoreBridge? c = nativeCore;
            if (c is null) return 0;
            return HostMixCushionFrames(
                c.FramesPerBuffer, c.SampleRate,
                appSetting.asioSetting.nativeBgmLookaheadMs);
        }
    }

    internal bool SendLaneWaitingThisBlock => sendLaneWaitingThisBlock;
    /// <summary>送信レーン reset の発行回数。</summary>
    internal long SendLaneResetCount => Interlocked.Read(ref sendLaneResetCount);
    /// <summary>送信レーン: ack 待ちだったブロック数。</summary>
    internal long SendLaneAckWaitBlocks => Interlocked.Read(ref sendLaneAckWaitBlocks);
    /// <summary>送信レーン: 現在のプライム量（frames）。</summary>
    internal int SendLanePrimedFrames => sendLanePrimedFrames;
    internal bool SendLaneEchoOwnsBlock => sendLaneEchoOwnsBlock;
    internal long SendLaneEchoSuppressedBlocks => Interlocked.Read(ref sendLaneEchoSuppressedBlocks);

    /// <summary>
    /// Only raises the sendLaneResetRequest flag atomically; no reset is issued from this call.
    /// </summary>
    internal void RequestNativeSendLaneReset() =>
        Interlocked.Exchange(ref sendLaneResetRequest, 1);

    /// <summary>送信レーンのクッション量（frames・10ms と 2 バッファ分の大きい方）。
    /// </summary>
    private int SendLaneCushionFrames
    {
        get
        {
            NativeAudioCoreBridge? c = nativeCore;
            if (c is null) return 0;
            // Integer math truncates: 48000 Hz gives 480 and 44100 Hz gives 441. With 256-frame
            // buffers, twoHoles is 512 and wins; with 128-frame buffers, 256 loses to 480.
            int min10ms = c.SampleRate * 10 / 1000; // 10ms の最小クッション
            int twoHoles = c.FramesPerBuffer * 2; // 2 バッファ分
            return Math.Max(min10ms, twoHoles);
        }
    }

    /// <summary>送信レーン trim が発動した pump 周期か。</summary>
    internal bool SendLaneTrimThisBlock => sendLaneTrimThisBlock;

    /// <summary>送信レーン trim で捨てた frames 累計。</summary>
    internal long SendLaneTrimmedFrames => Interlocked.Read(ref sendLaneTrimmedFrames);

    /// <summary>Native 本線 BGM レーン（0=monitor）のレーン再起動要求。送信レーンの reset も発行する。
    /// 以降は TryPrimeNativeBgmLane がプライムを補充する。
    /// </summary>
    internal void RequestNativeBgmLaneReset()
    {
        // The counter rises on every request, even when lane 0 cannot be reset. The send-lane
        // reset is issued first in every case.
        Interlocked.Increment(ref BgmLaneResets);
        NativeAudioCoreBridge? c = nativeCore;
        BeginSendLaneReset();
        if (c is null || !nativeMonitorBgmActive)
        {
            // A target of -1 means no reset is pending, so TryPrimeNativeBgmLane then just returns
            // the primed amount, which is 0 here.
            bgmLaneDiscardTarget = -1;
            bgmLanePrimedFrames = 0;
            return;
        }

        // The count is read before ResetLane, so the target is one past what the core had already
        // processed. Example: 7 processed gives a target of 8, and priming waits until the core
        // reports 8.
        long discards = ReadLaneDiscardsProcessed(c, 0);
        c.ResetLane(0);
        bgmLaneDiscardTarget = discards + 1;
        bgmLanePrimedFrames = 0;
    }

    /// <summary>レーン再起動後、Core が reset を処理したら look-ahead 分のプライムを載せる。
    /// -1 = Core が未応答、または native monitor 経路が無効。</summary>
    internal int TryPrimeNativeBgmLane()
    {
        // With no reset pending, the last primed amount is returned rather than -1.
        if (bgmLaneDiscardTarget < 0) return bgmLanePrimedFrames;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || !nativeMonitorBgmActive) return -1;
        // Until the core's processed count reaches the target, every call returns -1 and leaves
        // the target set, so the caller can retry on a later block.
        if (ReadLaneDiscardsProcessed(c, 0) < bgmLaneDiscardTarget)
            return -1;

        int target = NativeBgmLookaheadFrames;

        // look-ahead プライム: ring に target frames の無音を先置き
        bgmLanePrimedFrames = target > 0
            ? c.PrimeLane(0, target, appSetting.asioSetting.playChannels * 2)
            : 0;

        // Clearing the target ends the handshake, so later calls return this primed amount without
        // touching the core.
        bgmLaneDiscardTarget = -1;
        return bgmLanePrimedFrames;
    }

    /// <summary>送信レーン reset 要求を発行する。</summary>
    private void BeginSendLaneReset()
    {
        NativeAudioCoreBridge? c = nativeCore;
        // This is a no-op while the send path is inactive, so sendLaneResetCount counts only
        // resets that were actually issued.
        if (c is null || !nativeSendActive) return;
        // Lane 2 follows the same pattern as lane 0: the count is read before the reset and the
        // target is that count plus one.
        long discards = ReadLaneDiscardsProcessed(c, 2);
        c.ResetLane(2);
        // 次窓へ送った無音を確認（discards_processed）してから再注入する
        sendLaneDiscardTarget = discards + 1;
        sendLanePrimedFrames = 0;
        Interlocked.Increment(ref sendLaneResetCount);
    }

    /// <summary>ack 待ち中は true。</summary>
    private bool UpdateNativeSendLaneReadiness()
    {
        // Returns false when no reset is pending. It returns true only while waiting for the core
        // to acknowledge, and each such call adds one to sendLaneAckWaitBlocks.
        if (sendLaneDiscardTarget < 0) return false;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || !nativeSendActive)
        {
            // If the core or the send path has gone, the pending reset is dropped instead of being
            // kept for later.
            sendLaneDiscardTarget = -1;
            return false;
        }
        // While the BGM send lane is closed, the reset stays pending but is neither counted nor
        // primed.
        if (!IsNativeSendBgmLaneOpen)
            return false;
        if (ReadLaneDiscardsProcessed(c, 2) < sendLaneDiscardTarget)
        {
            Interlocked.Increment(ref sendLaneAckWaitBlocks);
            return true;
        }
        // Primes the cushion amount of silence at the core's Tx channel count. It primes nothing
        // if either value is zero, and sendLaneTrimFrames is set back to 0 for the fresh lane.
        int need = SendLaneCushionFrames;
        int ch = c.TxChannels;
        sendLanePrimedFrames = need > 0 && ch > 0 ? c.PrimeLane(2, need, ch) : 0;
        sendLaneDiscardTarget = -1;
        sendLaneTrimFrames = 0;
        return false;
    }

    /// <summary>Native 本線 BGM レーン（0=monitor）へ今窓を書いたら true。</summary>
    internal bool MonitorLaneWrittenThisBlock => monitorLaneWrittenThisBlock;

    /// <summary>再生キャプチャから届いた窓（monitor / broadcast）を変換して本線 BGM レーンへ置く。</summary>
    internal void FeedNativeMonitorBgm(byte[] monitorPcm, float monitorVolume, byte[] broadcastPcm, float broadcastVolume,
        int byteCount, int channels)
    {
        // Both windows are 16-bit interleaved PCM with the same channel count. Example: 3840 bytes
        // of stereo gives 960 frames; with playChannels 2 each converted buffer needs 1920 floats
        // and the wide buffer needs 3840.
        if (!nativeMonitorBgmActive) return;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || monitorPcm is null || broadcastPcm is null || channels <= 0) return;
        int playCh = appSetting.asioSetting.playChannels;
        if (playCh <= 0) return;
        // monitor / broadcast は同じ窓長で渡す。足りない入力は短いブロックとして扱う。
        int available = Math.Min(byteCount, Math.Min(monitorPcm.Length, broadcastPcm.Length));
        int frames = available / (sizeof(short) * channels);
        if (frames <= 0) return;
        int needFrames = frames * playCh;
        // The buffers only grow and are reused across calls, so a later smaller window leaves
        // unused capacity at the end.
        if (nativeMonitorBgmBuf.Length < needFrames) nativeMonitorBgmBuf = new float[needFrames];
        if (nativeBroadcastBgmBuf.Length < needFrames) nativeBroadcastBgmBuf = new float[needFrames];
        if (nativeBgmLaneWideBuf.Length < needFrames * 2) nativeBgmLaneWideBuf = new float[needFrames * 2];
        int w1 = NativeSendBgmConvert.Convert(
            monitorPcm, available, channels, playCh, monitorVolume, nativeMonitorBgmBuf);
        int w2 = NativeSendBgmConvert.Convert(
            broadcastPcm, available, channels, playCh, broadcastVolume, nativeBroadcastBgmBuf);
        // The two conversions must produce the same positive count. Otherwise the window is
        // dropped and monitorLaneWrittenThisBlock is not set.
        if (w1 <= 0 || w2 != w1) return;
        int needLaneChannels = NativeBgmLaneLayout.Interleave(
            nativeMonitorBgmBuf, nativeBroadcastBgmBuf, w1, playCh, nativeBgmLaneWideBuf);
        if (needLaneChannels <= 0) return;
        // The channel count passed is the one Interleave returned, not the playChannels value.
        c.WriteLane(0, nativeBgmLaneWideBuf, needLaneChannels);
        monitorLaneWrittenThisBlock = true;
    }

    /// <summary>Native Tx ring を drain して packet を送る（最大 4 回）。</summary>
    private void DispatchNativeTx(NativeAudioCoreBridge core)
    {
        // Takes the channel count from the first packet descriptor, and framesPerCall is how many
        // frames nativeTxBuf holds at that width. Example: 4096 floats at 2 channels gives 2048
        // frames per read, so at most 8192 frames are read per call across the four rounds.
        ICaptureSink? sink = captureSink;
        if (sink is null || nativeTxPackets.Length == 0) return;
        int ch = nativeTxPackets[0].Channels;
        if (ch <= 0) return;
        int framesPerCall = nativeTxBuf.Length / ch;
        int sampleRate = appSetting.asioSetting.sampleRate;
        if (sampleRate <= 0) return;
        NativeAudioCoreInterop.SsAudioTxBlockInfo2[] blockInfos = nativeTxInfos;
        if (blockInfos.Length == 0) return;
        var target = new NativeTxTarget(this, sink);
        for (int round = 0; round < 4; round++)
        {
            int read, readInfos;
            read = core.ReadTxBlocks(nativeTxBuf, framesPerCall, blockInfos, out readInfos);
            if (read <= 0) break;
            int packets;
            NativeTxBlockPackets.Dispatch(nativeTxBuf, read, ch, blockInfos, readInfos,
                NativeTxCanonicalFrames, ref target, out packets);
            nativeTxStampedPackets += packets;
            nativeTxFramesRead += read;
            // A short read means the ring ran dry. A full read may leave more data, so another
            // round follows, up to the limit of four.
            if (read < framesPerCall) break; // Ring 空
        }
    }

    /// <summary>pump の区間所要時間（µs）の最大値と、そのときの pump ブロック番号を記録する。</summary>
    private void RecordPumpPhase(ref long maxUs, ref long atBlock, long startTicks)
    {
        // Ticks are multiplied by a million before dividing by the frequency, which keeps sub-tick
        // precision. Comparing against the current maximum first skips the compare-exchange on
        // most calls.
        long elapsedUs = (Stopwatch.GetTimestamp() - startTicks) * 1_000_000L / Stopwatch.Frequency;
        if (elapsedUs > Interlocked.Read(ref maxUs))
        {
            InterlockedMaxLong(ref maxUs, elapsedUs);
            Interlocked.Exchange(ref atBlock, Interlocked.Read(ref pumpBlocks));
        }
    }

    private static void InterlockedMaxLong(ref long target, long value)
    {
        // Retries until the value is stored or a value at least as large is seen. Example: target
        // 50 and value 80, but another thread stores 90; the exchange returns 90, and the loop
        // ends because 80 is not greater.
        long current = Interlocked.Read(ref target);
        while (value > current)
        {
            long observed = Interlocked.CompareExchange(ref target, value, current);
            if (observed == current) break;
            current = observed;
        }
    }

    internal int NativeTxCanonical => nativeTxCanonical;

    /// <summary>
    /// Returns true when disabling, or when enabling produced tap channels and native send is
    /// active. With no core it records 0 channels and returns false even for a disable request.
    /// </summary>
    public bool SetNativeMonitorTap(bool enabled)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null)
        {
            nativeMonitorTapChannels = 0;
            return false;
        }
        c.SetMonitorTap(enabled);
        nativeMonitorTapChannels = enabled ? c.MonitorTapChannels : 0;
        return !enabled || nativeMonitorTapChannels > 0 && nativeSendActive;
    }

    /// <summary>
    /// Native mode alone is not enough; a core object must also be present.
    /// </summary>
    internal bool IsNativeMonitorActive => nativeMode && nativeCore != null;

    internal bool IsNativePumpMode => nativeMode;

    internal string? NativeStartFailure => nativeStartFailure;

    internal bool IsNativeSendActive => nativeSendActive;

    internal bool IsNativeUdpSendActive => nativeUdpSendActive;

    internal long NativeTxStampedPackets => Interlocked.Read(ref nativeTxStampedPackets);

    internal BgmFollowReason BgmVoiceOnlyBlocker => (BgmFollowReason)bgmVoiceOnlyBlocker;

    /// <summary>送信 BGM レーンが開いているか（送信有効・送信状態反映済み・BGM 送信 ON）。</summary>
    internal bool IsNativeSendBgmLaneOpen => nativeSendActive && sendRuntimeInitialized && lastBgmSendOn;

    /// <summary>セッション・BGM・出力設定の現状を Native Core へ反映する（変化があったものだけ）。</summary>
    private void RefreshNativeRuntimeState(NativeAudioCoreBridge core)
    {
        AppSetting.SessionSetting sessionSetting = appSetting.sessionSetting;
        BgmPlayer bgm = BgmPlayer.Instance;

        // The VST mic gain is also sent when NativeVstGeneration changes, so a new generation
        // receives the gain even when the value itself is unchanged. Muted means a gain of 0.
        if (core.IsVstBridge)
        {
            float micStemGain = session.MicMuted ? 0f : session.MicVolume;
            int vstGeneration = NativeVstGeneration;
            if (micStemGain != lastMicStemGain || vstGeneration != lastMicStemGainGeneration)
            {
                core.SetVstMicStemGain(micStemGain);
                lastMicStemGain = micStemGain;
                lastMicStemGainGeneration = vstGeneration;
            }
        }

        bool auxCanOwn = NativeAuxSound.CanOwn;
        bool auxSendOwned = auxCanOwn && nativeSendActive;
        if (nativeSendActive)
        {
            bool sendVoice = sessionSetting.isSendVoice && !session.MicMuted && !MicAutoSetupController.SuppressSend;
            float sendGain = session.MicMuted ? 0f : session.MicVolume;
            // && binds tighter than ||, so echo return or a need from the aux engine opens the
            // send lane even without playing BGM. Playing BGM counts only when the native program
            // is not prepared.
            bool bgmSendOn = bgm.IsPlaying && bgm.SendToOthers && !bgm.IsNativeProgramPrepared
                || EchoReturn.IsActive
                || AuxSoundEngine.NativeSendLaneNeeded(auxSendOwned);
            if (!sendRuntimeInitialized || sendVoice != lastSendVoice || sendGain != lastSendGain)
            {
                core.SetSend(sendGain, sendVoice);
                lastSendVoice = sendVoice;
                lastSendGain = sendGain;
            }
            if (!sendRuntimeInitialized || bgmSendOn != lastBgmSendOn)
            {
                core.SetLane(2, 1f, bgmSendOn);
                // Turning lane 2 off also resets it. Turning it on only enables it.
                if (!bgmSendOn) core.ResetLane(2);
                lastBgmSendOn = bgmSendOn;
            }
            lastBgmVolume = bgm.Volume;
            sendRuntimeInitialized = true;
        }

        bool monitorRequested = appSetting.asioSetting.useNativeMonitorPath && appSetting.asioSetting.useNativePeerMix;
        bool monitorBound = monitorRequested && NativePeerIngress.TryBind();
        // Counts every refresh without a native bind, including those where the setting simply
        // does not request it.
        if (!monitorBound) Interlocked.Increment(ref hostMixBlocks);
        bool routeChanged = monitorBound != nativeMonitorBgmActive;
        if (!runtimeStateInitialized || routeChanged)
        {
            // The first refresh and switches during shutdown are not counted as path switches. A
            // fallback is counted only when the switch leads away from the native route.
            if (runtimeStateInitialized && routeChanged && !nativeStopping)
            {
                Interlocked.Increment(ref monitorPathSwitches);
                if (!monitorBound) Interlocked.Increment(ref hostMixFallbacks);
                Interlocked.Exchange(ref monitorPathLastSwitchBlock, Interlocked.Read(ref pumpBlocks));
            }
            nativeMonitorBgmActive = monitorBound;
            // The route is staged and traced on the first refresh and on each change, but the BGM
            // delay reset happens only on a real change.
            core.StageMonitorRoute(monitorBound);
            if (routeChanged) BgmPlayer.Instance.ResetNativeBgmDelay(BgmPlayer.ResetSource.Route);
            NativeTrace(monitorBound
                ? "BGM をネイティブレーンへ / HostMix を停止"
                : nativeStopping
                    ? "停止処理中のため HostMix へ戻します (後始末)"
                    : monitorRequested
                        ? "HostMix を維持 (ネイティブ経路に切り替えられない: " + NativePeerIngress.LastError + ")"
                        : "HostMix を維持");
        }

        bool auxMonitorOwned = auxCanOwn && monitorBound;
        // monitorBound gates both alternatives. The local-output BGM path applies only while the
        // native program is not prepared.
        bool bgmLaneOn = monitorBound
            && (bgm.IsPlaying && !bgm.IsNativeProgramPrepared && bgm.OutputRoute.Local
                || AuxSoundEngine.NativeMonitorLaneNeeded(auxMonitorOwned));
        NativeAuxSound.Stage(core, auxMonitorOwned, auxSendOwned);
        AppAudioCapture.NoteEchoOrMeasuring(EchoReturn.IsActive || MicLatencyMeasurement.IsActive);
        BgmMetronome.StageNative(core);
        if (!runtimeStateInitialized || bgmLaneOn != lastBgmLaneOn)
        {
            core.SetLane(0, 1f, bgmLaneOn);
            // On the first refresh the lane state is set but the lane is not reset.
            if (!bgmLaneOn && runtimeStateInitialized) core.ResetLane(0);
            lastBgmLaneOn = bgmLaneOn;
        }

        bool programPrepared = bgm.IsNativeProgramPrepared;
        bool programPlaying = programPrepared && bgm.IsNativeProgramActive && bgm.IsPlaying;
        // Every program output needs a prepared, active and playing program. Monitor and broadcast
        // also need the bound route; send needs the send path, SendToOthers, and no echo return.
        bool programMonitorOn = programPlaying && monitorBound && bgm.MonitorOutput;
        bool programBroadcastOn = programPlaying && monitorBound && bgm.BroadcastOutput;
        bool programSendOn = programPlaying && nativeSendActive && bgm.SendToOthers && !EchoReturn.IsActive;
        // Example: volume 0.8 with the guide active and MonitorMainVolume 0.5 gives a monitor gain
        // of 0.4, while the send gain stays 0.8.
        float programMonitorGain = bgm.GuideActive ? bgm.Volume * bgm.MonitorMainVolume : bgm.Volume;
        float programSendGain = bgm.Volume;
        int programGeneration = bgm.NativeProgramGeneration;
        BgmProgramMix programMix = bgm.NativeProgramMix;
        // A change in any one of the eight values restages all of them in one call.
        if (!bgmProgramRuntimeInitialized
            || programPlaying != lastBgmProgramPlaying
            || programMonitorOn != lastBgmProgramMonitorOn
            || programSendOn != lastBgmProgramSendOn
            || programBroadcastOn != lastBgmProgramBroadcastOn
            || programMonitorGain != lastBgmProgramMonitorGain
            || programSendGain != lastBgmProgramSendGain
            || programGeneration != lastBgmProgramGeneration
            || programMix != lastBgmProgramMix)
        {
            core.StageBgmProgram(programMonitorGain, programSendGain, programPlaying, programMonitorOn,
                programSendOn, programGeneration, programMix, programBroadcastOn);
            lastBgmProgramPlaying = programPlaying;
            lastBgmProgramMonitorOn = programMonitorOn;
            lastBgmProgramSendOn = programSendOn;
            lastBgmProgramBroadcastOn = programBroadcastOn;
            lastBgmProgramMonitorGain = programMonitorGain;
            lastBgmProgramSendGain = programSendGain;
            lastBgmProgramGeneration = programGeneration;
            lastBgmProgramMix = programMix;
            bgmProgramRuntimeInitialized = true;
        }

        // Bit 8 is set on every refresh. Bit 1 is added when sending with a BGM source, and bit 4
        // is added when a blocker was found.
        uint stampFlags = 8u;
        BgmFollowReason blocker = BgmFollowReason.None;
        if (nativeSendActive && bgm.HasSource)
        {
            stampFlags |= 1u;
            // Echo return takes precedence over the legacy-lane blocker. The chosen reason is
            // stored as a byte for BgmVoiceOnlyBlocker.
            if (EchoReturn.IsActive)
                blocker = BgmFollowReason.EchoReturn;
            else if (bgm.IsPlaying && !programPrepared)
                blocker = BgmFollowReason.LegacyLane;
            if (blocker != BgmFollowReason.None) stampFlags |= 4u;
        }
        bgmVoiceOnlyBlocker = (byte)blocker;
        uint stampRev = bgm.StampRev;
        uint stampSongTag = bgm.StampSongTag;
        if (!bgmStampStateInitialized || stampFlags != lastBgmStampFlags || stampRev != lastBgmStampRev
            || stampSongTag != lastBgmStampSongTag)
        {
            core.SetBgmStampState(stampFlags, stampRev, stampSongTag);
            lastBgmStampFlags = stampFlags;
            lastBgmStampRev = stampRev;
            lastBgmStampSongTag = stampSongTag;
            bgmStampStateInitialized = true;
        }

        // The gain is mic volume times self-monitor volume while the gate is on, and 0 otherwise.
        // Mute is passed separately, so the gain is kept even while muted.
        float monitorGain = SelfMonitorGate.IsOn(sessionSetting) ? session.MicVolume * sessionSetting.selfMonitorVolume : 0f;
        bool monitorMuted = session.MicMuted;
        if (!runtimeStateInitialized || monitorGain != lastMonitorGain || monitorMuted != lastMonitorMuted)
        {
            core.SetMonitorGain(monitorGain, monitorMuted);
            lastMonitorGain = monitorGain;
            lastMonitorMuted = monitorMuted;
        }

        AppSetting.OutputSetting output = appSetting.outputSetting;
        float outputGain = output.asioMasterVolume;
        bool outputMuted = output.asioMasterMuted;
        if (!runtimeStateInitialized || outputGain != lastOutputGain || outputMuted != lastOutputMuted)
        {
            core.SetOutputGain(outputGain, outputMuted);
            lastOutputGain = outputGain;
            lastOutputMuted = outputMuted;
        }

        // Set last so that every section above still sees the first-refresh state during this
        // call.
        runtimeStateInitialized = true;
    }

    internal int NativeEffectiveVoiceRange => nativeEffectiveVoiceRange;

    internal static void NativeTrace(string message) =>
        StartupTrace.Write("[NativeAudioCore] " + message);

    internal bool IsNativeCoreActive => nativeCore != null;

    internal NativeAudioCoreBridge? NativeCore => nativeCore;

    /// <summary>
    /// Needs native mode, a core, and at least one of the monitor or send paths.
    /// </summary>
    internal bool CanUseNativeBgmProgram =>
        nativeMode && nativeCore != null && (nativeMonitorBgmActive || nativeSendActive);

    internal int NativeBgmProgramOutputChannels => nativeCore?.OutputChannels ?? 0;

    /// <summary>
    /// Reads the processed-discard count first, treating it as 0 when diagnostics are unavailable.
    /// It then stages a stopped, silent program, resets the ring for the generation, and returns
    /// count plus one as the target. Clearing the initialized flag makes the next refresh restage
    /// the program, and any exception is traced and reported as false.
    /// </summary>
    internal bool BeginNativeBgmProgram(int generation, out long discardTarget)
    {
        discardTarget = 0;
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || !CanUseNativeBgmProgram) return false;
        try
        {
            long discards = 0;
            if (c.TryGetDiagnostics(out NativeAudioCoreInterop.SsAudioDiagnostics diag))
                discards = diag.BgmProgramDiscardsProcessed;
            c.StageBgmProgram(0f, 0f, false, false, false, generation, BgmPlayer.Instance.NativeProgramMix, false);
            if (!c.ResetBgmProgram(generation)) return false;
            discardTarget = discards + 1;
            bgmProgramRuntimeInitialized = false;
            return true;
        }
        catch (Exception ex)
        {
            NativeTrace("BGM Program Ring 初期化失敗: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Complete only when the core reports the same generation and a processed count at or above
    /// the target. Example: a target of 4 passes once the core reports 4 for that generation.
    /// </summary>
    internal bool IsNativeBgmProgramResetComplete(int generation, long discardTarget)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || !c.TryGetDiagnostics(out NativeAudioCoreInterop.SsAudioDiagnostics diag)) return false;
        return diag.BgmProgramGeneration == generation && diag.BgmProgramDiscardsProcessed >= discardTarget;
    }

    /// <summary>
    /// Same as the marked overload, with an empty mark list.
    /// </summary>
    internal int WriteNativeBgmProgram(float[] samples, int frames, int generation) =>
        WriteNativeBgmProgram(samples, frames, generation, ReadOnlySpan<BgmProgramMarkPlan>.Empty);

    /// <summary>
    /// Returns the core's written count. It returns 0 when there is no core, when frames is 0 or
    /// less, or when the write throws.
    /// </summary>
    internal int WriteNativeBgmProgram(float[] samples, int frames, int generation, ReadOnlySpan<BgmProgramMarkPlan> marks)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null || frames <= 0) return 0;
        try
        {
            return c.WriteBgmProgram(samples, frames, generation, marks);
        }
        catch (Exception ex)
        {
            NativeTrace("BGM Program Ring 書き込み失敗: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// On failure the status is reset to default, so callers never see partial data.
    /// </summary>
    internal bool TryGetNativeBgmStampStatus(out NativeAudioCoreInterop.SsAudioBgmStampStatus status)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c != null && c.TryReadBgmStampStatus(out status)) return true;
        status = default;
        return false;
    }

    internal bool TryGetNativeTxVoiceOnlyStatus(out NativeAudioCoreInterop.SsAudioTxVoiceOnlyStatus status)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c != null && c.TryReadTxVoiceOnlyStatus(out status)) return true;
        status = default;
        return false;
    }

    /// <summary>
    /// Negative peer indices are rejected before the core is queried.
    /// </summary>
    internal bool TryGetNativePeerBgmStamp(int peerIndex, out NativeAudioCoreInterop.SsAudioPeerBgmStamp stamp)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c != null && peerIndex >= 0 && c.TryReadPeerBgmStamp(peerIndex, out stamp)) return true;
        stamp = default;
        return false;
    }

    /// <summary>
    /// Computes the flags the same way as the refresh, but takes the output route from the
    /// argument. The "last" copies are updated only when staging succeeds, so the next refresh does
    /// not restage the same values.
    /// </summary>
    internal bool SetNativeBgmProgramPlaying(int generation, bool playing, float monitorGain, float sendGain, AudioOutputRoute route)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null) return false;
        bool monitorOn = playing && nativeMonitorBgmActive && route.Monitor;
        bool broadcastOn = playing && nativeMonitorBgmActive && route.Broadcast;
        bool toOthers = route.Others;
        bool sendOn = playing && nativeSendActive && toOthers && !EchoReturn.IsActive;
        try
        {
            BgmProgramMix mix = BgmPlayer.Instance.NativeProgramMix;
            bool staged = c.StageBgmProgram(monitorGain, sendGain, playing, monitorOn, sendOn, generation, mix, broadcastOn);
            if (staged)
            {
                lastBgmProgramPlaying = playing;
                lastBgmProgramMonitorOn = monitorOn;
                lastBgmProgramSendOn = sendOn;
                lastBgmProgramBroadcastOn = broadcastOn;
                lastBgmProgramMonitorGain = monitorGain;
                lastBgmProgramSendGain = sendGain;
                lastBgmProgramGeneration = generation;
                lastBgmProgramMix = mix;
                bgmProgramRuntimeInitialized = true;
            }
            return staged;
        }
        catch (Exception ex)
        {
            NativeTrace("BGM Program Ring 状態反映失敗: " + ex.Message);
            return false;
        }
    }

    internal bool TryGetNativeBgmProgramDiagnostics(out NativeAudioCoreInterop.SsAudioDiagnostics diagnostics)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c != null && c.TryGetDiagnostics(out diagnostics)) return true;
        diagnostics = default;
        return false;
    }

    /// <summary>
    /// Stages a stopped, silent program and then resets the ring. The reset result is ignored, and
    /// the flag is cleared so the next refresh restages the program.
    /// </summary>
    internal void StopNativeBgmProgram(int generation)
    {
        NativeAudioCoreBridge? c = nativeCore;
        if (c is null) return;
        try
        {
            c.StageBgmProgram(0f, 0f, false, false, false, generation, BgmPlayer.Instance.NativeProgramMix, false);
            c.ResetBgmProgram(generation);
            bgmProgramRuntimeInitialized = false;
        }
        catch (Exception ex)
        {
            NativeTrace("BGM Program Ring 停止失敗: " + ex.Message);
        }
    }

    internal bool IsNativeWasapiActive => nativeCore?.IsWasapi ?? false;

    internal bool IsNativeAsioActive => nativeCore?.IsAsio ?? false;

    internal bool IsNativeVstActive => nativeCore?.IsVstBridge ?? false;

    internal bool IsNativeClockActive => nativeCore?.IsClock ?? false;

    internal string? NativeWasapiStartFailure => nativeWasapiStartFailure;

    internal string? NativeVstStartFailure => nativeVstStartFailure;

    /// <summary>
    /// Volatile.Read makes each call read the field's current value rather than a cached one.
    /// </summary>
    internal int NativeVstGeneration => Volatile.Read(ref nativeVstGeneration);
}
