/*
 * Renders the metronome, effect pads, entry chimes and world game sounds once per audio block in
 * Tick and hands each result to an AuxSoundLane, which converts it to 16-bit PCM, keeps the PCM
 * and a delayed copy, and queues it to the managed mixers its route allows. The native lane
 * writers then pull that stored PCM through the PcmFor accessors, mix it and feed the native
 * monitor and send BGM lanes, adding silent catch-up blocks whenever a lane starts being fed
 * again. The accessors return data only when the last Feed produced exactly the expected sample
 * count, so the native writers depend on Tick having fed the lanes for the same block first.
 * Routes are packed into ints and accessed with Volatile so a reader gets all three flags from one
 * write. ApplySettings loads the setting values and pads, and Prepare sizes the buffers and
 * creates the mixer streams.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    /// <summary>
    /// メトロノーム / 効果音 / チャイムをマイク PCM と混ぜず独立ストリームに出す車線。
    ///
    /// 音源 → 出力路の振り分け
    ///   自分の鳴らす音 = メトロノーム / 効果音 → 自分のサウンドデバイス(スピーカー/ヘッドホン)
    ///                                          + その部屋の人に送る(ON / OFF は UI で切替)
    ///   チャイム       = 入退室の通知 → 自分のサウンドデバイスのみ
    ///
    /// 設定の真実は <see cref="AppSetting"/> 側。このクラスは
    /// <see cref="ApplySettings"/> で反映する。
    /// </summary>
    public static class AuxSoundEngine
    {
        /// <summary>
        /// The chime lane is monitorOnly, so it never opens streams on the send or broadcast
        /// mixers, and the world lane is nativeOnly, so it only keeps PCM for the native writers
        /// and never queues to managed streams.
        /// </summary>
        static readonly AuxSoundLane clickLane =
            new AuxSoundLane("click", monitorOnly: false, nativeOnly: false);
        static readonly AuxSoundLane sfxLane =
            new AuxSoundLane("sfx", monitorOnly: false, nativeOnly: false);
        static readonly AuxSoundLane chimeLane =
            new AuxSoundLane("chime", monitorOnly: true, nativeOnly: false);
        static readonly AuxSoundLane worldLane =
            new AuxSoundLane("world", monitorOnly: false, nativeOnly: true);

        /// <summary>メトロノーム音源。</summary>
        public static ClickTrack Metronome { get; } = new ClickTrack();
        /// <summary>効果音パッド発音器。</summary>
        public static SfxPlayer Sfx { get; } = new SfxPlayer();
        /// <summary>入退室チャイム。</summary>
        public static ChimeTrack Chime { get; } = new ChimeTrack();

        /// <summary>
        /// Render buffers only ever grow and are reused every block, sized samplesPerChannel ×
        /// channels floats.
        /// </summary>
        static float[] clickBuffer = Array.Empty<float>();
        static float[] sfxBuffer = Array.Empty<float>();
        static float[] chimeBuffer = Array.Empty<float>();
        static float[] worldBuffer = Array.Empty<float>();
        /// <summary>
        /// Snapshot of native ownership taken at the start of each Tick; the PcmFor accessors read
        /// it to decide which lane, if any, to hand out.
        /// </summary>
        static bool nativeOwnsMonitor;
        static bool nativeOwnsSend;

        /// <summary>音が途切れた直後も車線へ無音を流し続ける時間 (ms)。</summary>
        const long LingerMs = 200;
        /// <summary>
        /// Environment.TickCount64 of the last block with an active source. Tick keeps rendering
        /// for LingerMs afterwards so tails are not cut: if the last activity was at 1000 ms,
        /// blocks up to and including 1200 ms still render, and a block at 1201 ms marks every lane
        /// idle.
        /// </summary>
        static long lastActiveMs;

        /// <summary>効果音の出力路 (route bits)。</summary>
        static int sfxRouteBits = RouteBitsOf(AudioOutputRoute.All);
        /// <summary>メトロノームの出力路。</summary>
        static int metronomeRouteBits = RouteBitsOf(AudioOutputRoute.All);
        static readonly AudioOutputRoute ChimeRoute =
            new AudioOutputRoute(Monitor: true, Broadcast: false, Others: false);

        /// <summary>
        /// Packs a route into bits Monitor = 1, Broadcast = 2, Others = 4, so Monitor plus Others
        /// is 5; RouteOf reverses it. One int lets a single Volatile read or write carry all three
        /// flags together.
        /// </summary>
        static int RouteBitsOf(AudioOutputRoute r) =>
            (r.Monitor ? 1 : 0) | (r.Broadcast ? 2 : 0) | (r.Others ? 4 : 0);

        static AudioOutputRoute RouteOf(int bits) =>
            new AudioOutputRoute((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0);

        public static AudioOutputRoute SfxRoute
        {
            get => RouteOf(Volatile.Read(ref sfxRouteBits));
            set => Volatile.Write(ref sfxRouteBits, RouteBitsOf(value));
        }

        public static AudioOutputRoute MetronomeRoute
        {
            get => RouteOf(Volatile.Read(ref metronomeRouteBits));
            set => Volatile.Write(ref metronomeRouteBits, RouteBitsOf(value));
        }

        /// <summary>出力路が変わったときに発火する。</summary>
        public static event Action RoutesChanged;

        /// <summary>出力路を切り替え、設定にも書き戻す。</summary>
        public static void SetRoute(bool metronome, AudioOutputRoute route)
        {
            // Updates the live route and the matching AppSetting fields together, logs the change,
            // then raises RoutesChanged after both are written.
            var app = AppSetting.Instance;
            if (metronome)
            {
                MetronomeRoute = route;
                app.metronomeSetting.outputMonitor = route.Monitor;
                app.metronomeSetting.outputBroadcast = route.Broadcast;
                app.metronomeSetting.outputOthers = route.Others;
            }
            else
            {
                SfxRoute = route;
                app.sfxSetting.outputMonitor = route.Monitor;
                app.sfxSetting.outputBroadcast = route.Broadcast;
                app.sfxSetting.outputOthers = route.Others;
            }
            const string TAG = "AuxSound";
            AppLog.Info(TAG,
                $"{(metronome ? "metronome" : "sfx")} output route = {route}");
            RoutesChanged?.Invoke();
        }

        /// <summary>
        /// True only when the route's Others flag is set; the send-side accessors and
        /// SendLaneNeeded use these.
        /// </summary>
        public static bool MetronomeSendToOthers => MetronomeRoute.Others;
        public static bool SfxSendToOthers => SfxRoute.Others;

        /// <summary>効果音素材の読み込みが終わると発火する。</summary>
        public static event Action PadsLoaded;
        /// <summary>効果音素材の読み込み中か。</summary>
        public static bool IsLoadingPads => Volatile.Read(ref padsLoading) != 0;
        /// <summary>
        /// A counter rather than a flag, so overlapping ApplySettings loads keep IsLoadingPads true
        /// until every background load has finished.
        /// </summary>
        static int padsLoading;

        /// <summary>効果音パッドを押している間マイクをミュートに保つ入れ子カウンタ。</summary>
        static int micMuteHolds;
        /// <summary>
        /// Mute state captured on the first hold and restored when the last hold ends or when
        /// ReleaseAllHolds runs.
        /// </summary>
        static bool micMutedBeforeHold;
        static readonly object micMuteLock = new object();

        /// <summary>入退室チャイムの前に挟む無音 (ms)。</summary>
        const int ChimePreRollMs = 100;

        /// <summary>
        /// Short buffers hold total samples and byte buffers total × 2, because each 16-bit sample
        /// takes two bytes when copied out.
        /// </summary>
        static short[] laneMixBuffer = Array.Empty<short>();
        static byte[] laneByteBuffer = Array.Empty<byte>();
        static short[] laneBroadcastMixBuffer = Array.Empty<short>();
        static byte[] laneBroadcastByteBuffer = Array.Empty<byte>();
        static short[] sendMixBuffer = Array.Empty<short>();
        static byte[] sendByteBuffer = Array.Empty<byte>();
        static byte[] silenceBytes = Array.Empty<byte>();
        /// <summary>
        /// lane を鳴らし始めた直後に先に流す無音 block の残り数。
        /// </summary>
        static int monitorCatchupBlocks;
        static int sendCatchupBlocks;
        static bool monitorLaneFedLastBlock;
        static bool sendLaneFedLastBlock;

        /// <summary>送信車線の catch-up に入れる無音 block の数。</summary>
        const int SendCatchupBlockCount = 2;

        /// <summary>
        /// Runs once on first use of the class and hands the three sound sources to the native
        /// bridge before any other member can run.
        /// </summary>
        static AuxSoundEngine() =>
            NativeBridge.NativeAuxSound.Hook(
                Metronome, Sfx, Chime);

        /// <summary>マイクのミュート保持を 1 段積む。最初の段で元の状態を覚えてミュートする。</summary>
        public static void BeginMicMuteHold()
        {
            lock (micMuteLock)
            {
                // The post-increment means only the call that finds the count at 0 records the old
                // state and mutes; nested calls just add a level.
                if (micMuteHolds++ > 0)
                {
                    return;
                }

                micMutedBeforeHold = SessionManager.Instance.MicMuted;
                SessionManager.Instance.MicMuted = true;
            }
        }

        /// <summary>マイクのミュート保持を 1 段外す。最後の段で元の状態へ戻す。</summary>
        public static void EndMicMuteHold()
        {
            lock (micMuteLock)
            {
                // An End without a matching Begin is ignored, so the count never goes negative.
                if (micMuteHolds <= 0)
                {
                    return;
                }

                micMuteHolds--;
                if (micMuteHolds > 0)
                {
                    return;
                }

                // Restores the state captured by the first Begin, so a mic that was already muted
                // stays muted.
                SessionManager.Instance.MicMuted = micMutedBeforeHold;
            }
        }

        /// <summary>押下中のパッドをすべて離し、ミュート保持も解除する。</summary>
        public static void ReleaseAllHolds()
        {
            Sfx.ReleaseAll();
            lock (micMuteLock)
            {
                if (micMuteHolds == 0)
                {
                    return;
                }

                // Drops every level at once, whatever the depth, and restores the captured state.
                micMuteHolds = 0;
                SessionManager.Instance.MicMuted = micMutedBeforeHold;
            }
        }

        public static bool IsMicMuteHeld
        {
            get
            {
                lock (micMuteLock)
                {
                    return micMuteHolds > 0;
                }
            }
        }

        /// <summary>設定を反映し、効果音素材をバックグラウンドで読み込む。</summary>
        public static void ApplySettings()
        {
            var app = AppSetting.Instance;
            // Normalizes the settings before any values are read, so every later line sees the
            // normalized values.
            app.NormalizeAuxSoundSettings();
            Metronome.SetTempo(app.metronomeSetting.bpm, app.metronomeSetting.beatsPerBar);
            Metronome.Volume = app.metronomeSetting.volume;
            Sfx.MasterVolume = app.sfxSetting.masterVolume;
            MetronomeRoute = new AudioOutputRoute(
                app.metronomeSetting.outputMonitor,
                app.metronomeSetting.outputBroadcast,
                app.metronomeSetting.outputOthers);
            SfxRoute = new AudioOutputRoute(
                app.sfxSetting.outputMonitor,
                app.sfxSetting.outputBroadcast,
                app.sfxSetting.outputOthers);

            // The pad count is fixed at 11; this assumes pads holds at least that many entries.
            for (int i = 0; i < 11; i++)
            {
                Sfx.SetPadVolume(i, app.sfxSetting.pads[i].volume);
            }

            var paths = new string[11];
            for (int i = 0; i < 11; i++)
            {
                // A null path becomes an empty string, which the loader below skips.
                paths[i] = app.sfxSetting.pads[i].filePath ?? "";
            }

            // The sample rate is read on the calling thread and closed over, so every pad in this
            // load decodes at the same rate even if the setting changes while the task runs.
            int sampleRate = app.asioSetting.sampleRate;
            Interlocked.Increment(ref padsLoading);
            Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        // Missing or empty paths are skipped, so those pads are not reloaded in
                        // this pass.
                        if (!string.IsNullOrEmpty(paths[i]) && File.Exists(paths[i]))
                        {
                            LoadPadFromFile(i, paths[i], sampleRate);
                        }
                    }

                    // Prepare runs only after at least one pad holds sound, so buffers and streams
                    // are not created for an empty pad set.
                    if (Sfx.HasAnySound)
                    {
                        Prepare();
                    }
                }
                finally
                {
                    // Decremented in finally so IsLoadingPads clears even if a load throws.
                    // PadsLoaded is raised after the finally, so it fires only when the loop
                    // finishes without throwing, and handlers already see the counter lowered.
                    Interlocked.Decrement(ref padsLoading);
                }

                PadsLoaded?.Invoke();
            });
        }

        /// <summary>
        /// Decodes the file at the target rate and passes the samples, channel count and decoder
        /// flag to the pad; returns false without touching the pad when decoding fails.
        /// </summary>
        public static bool LoadPadFromFile(int index, string filePath, int targetSampleRate)
        {
            if (!SfxDecoder.TryDecode(
                    filePath, targetSampleRate,
                    out float[] samples, out int channelCount, out bool flag))
            {
                return false;
            }

            return Sfx.LoadPad(index, filePath, samples, channelCount, targetSampleRate, flag);
        }

        /// <summary>現在の監視バックエンドの block サイズで車線を準備する。</summary>
        public static void Prepare()
        {
            // WASAPI uses a 10 ms block, SampleRate / 100, so 48000 Hz gives 480 frames, with a
            // minimum of 1. ASIO uses the observed buffer size, falling back to 64 when none has
            // been seen yet.
            int samples = AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Wasapi
                ? Math.Max(1, AudioMixer.SampleRate / 100)
                : AsioManager.Instance.ObservedAsioBufferSamples;
            if (samples <= 0)
            {
                samples = 64;
            }

            Prepare(samples, AppSetting.Instance.asioSetting.playChannels);
        }

        /// <summary>
        /// The world lane is not prepared here because a nativeOnly lane opens no streams.
        /// </summary>
        public static void Prepare(int samplesPerChannel, int channels)
        {
            PrepareBuffers(samplesPerChannel, channels);
            clickLane.PrepareStreams();
            sfxLane.PrepareStreams();
            chimeLane.PrepareStreams();
        }

        /// <summary>
        /// Invalid sizes leave every buffer untouched, and valid sizes only grow buffers that are
        /// too small.
        /// </summary>
        public static void PrepareBuffers(int samplesPerChannel, int channels)
        {
            if (samplesPerChannel <= 0 || channels <= 0)
            {
                return;
            }

            int total = samplesPerChannel * channels;
            if (clickBuffer.Length < total) clickBuffer = new float[total];
            if (sfxBuffer.Length < total) sfxBuffer = new float[total];
            if (chimeBuffer.Length < total) chimeBuffer = new float[total];
            if (worldBuffer.Length < total) worldBuffer = new float[total];
            if (laneMixBuffer.Length < total) laneMixBuffer = new short[total];
            if (laneByteBuffer.Length < total * 2) laneByteBuffer = new byte[total * 2];
            if (laneBroadcastMixBuffer.Length < total) laneBroadcastMixBuffer = new short[total];
            if (laneBroadcastByteBuffer.Length < total * 2) laneBroadcastByteBuffer = new byte[total * 2];
            if (sendMixBuffer.Length < total) sendMixBuffer = new short[total];
            if (sendByteBuffer.Length < total * 2) sendByteBuffer = new byte[total * 2];
            if (silenceBytes.Length < total * 2) silenceBytes = new byte[total * 2];
        }

        /// <summary>1 block 分の各音源を描画し、車線へ流す。</summary>
        public static void Tick(int samplesPerChannel, int channels, long timestampUs)
        {
            if (samplesPerChannel <= 0 || channels <= 0)
            {
                return;
            }

            // Snapshot once per block so every accessor called for this block agrees on ownership.
            nativeOwnsMonitor = NativeBridge.NativeAuxSound.MonitorOwned;
            nativeOwnsSend = NativeBridge.NativeAuxSound.SendOwned;

            bool clickActive = Metronome.IsActive;
            // Enabled world game sounds keep the effect path active even when no pad is sounding.
            bool sfxActive = Sfx.HasAnySound || WorldGameSounds.IsEnabled;
            bool chimeActive = Chime.IsActive;
            long now = Environment.TickCount64;
            bool lingering;
            // While any source is active the timestamp is refreshed. Otherwise the lanes keep
            // receiving blocks until LingerMs has passed, and then all four are marked idle and
            // nothing is rendered.
            if (clickActive || sfxActive || chimeActive)
            {
                Volatile.Write(ref lastActiveMs, now);
                lingering = false;
            }
            else
            {
                if (now - Volatile.Read(ref lastActiveMs) > LingerMs)
                {
                    MarkLanesIdle();
                    return;
                }

                lingering = true;
            }

            int total = samplesPerChannel * channels;
            // Ensured here as well because WriteSilenceBlock writes nothing when this buffer is
            // smaller than one block.
            if (silenceBytes.Length < total * 2)
            {
                silenceBytes = new byte[total * 2];
            }

            // Native BGM lookahead in frames, 0 when there is no ASIO manager. Each lane delays
            // its second PCM copy by this many frames, and the send-side accessors read that copy.
            int delayFrames = AsioManager.InstanceOrNull?.NativeBgmLookaheadFrames ?? 0;

            if (clickActive || lingering)
            {
                // The sample rate is set before every render, so a changed mixer rate takes effect
                // on the next block.
                Metronome.Configure(AudioMixer.SampleRate);
                if (clickBuffer.Length < total)
                {
                    clickBuffer = new float[total];
                }

                Metronome.Render(clickBuffer, samplesPerChannel, channels);
                clickLane.Feed(clickBuffer, samplesPerChannel, channels,
                    Metronome.Volume, MetronomeRoute, timestampUs, delayFrames);
            }
            else
            {
                clickLane.MarkIdle();
            }

            if (sfxActive || lingering)
            {
                if (sfxBuffer.Length < total)
                {
                    sfxBuffer = new float[total];
                }

                Sfx.Render(sfxBuffer, samplesPerChannel, channels);
                // World sounds count as fully native when the native world engine is ready and
                // pitch is either owned natively or not in use.
                bool worldHandledNatively =
                    NativeBridge.NativeAuxSound.WorldNativeReady &&
                    (NativeBridge.NativeAuxSound.PitchNativeOwned || !WorldGameSounds.IsPitchActive);
                // A separate world lane is fed only when native code owns a monitor or send path
                // and world sounds still need managed rendering.
                bool feedWorldLane =
                    (nativeOwnsMonitor || nativeOwnsSend) &&
                    WorldGameSounds.IsEnabled && !worldHandledNatively;
                if (feedWorldLane)
                {
                    if (worldBuffer.Length < total)
                    {
                        worldBuffer = new float[total];
                    }

                    // Cleared because the world mixers write into this buffer, so leftovers from
                    // the previous block would otherwise remain.
                    Array.Clear(worldBuffer, 0, total);
                    if (NativeBridge.NativeAuxSound.WorldNativeReady)
                    {
                        // The split mix gets both buffers; the world buffer is then added into the
                        // effect buffer, so the effect lane also carries the world sound.
                        WorldGameSounds.MixSplitInto(sfxBuffer, worldBuffer, samplesPerChannel, channels);
                        for (int i = 0; i < total; i++)
                        {
                            sfxBuffer[i] += worldBuffer[i];
                        }
                    }
                    else if (WorldGameSounds.MixInto(worldBuffer, samplesPerChannel, channels))
                    {
                        for (int i = 0; i < total; i++)
                        {
                            sfxBuffer[i] += worldBuffer[i];
                        }
                    }

                    // The world lane uses the effect master volume and route.
                    worldLane.Feed(worldBuffer, samplesPerChannel, channels,
                        Sfx.MasterVolume, SfxRoute, timestampUs, delayFrames);
                }
                else
                {
                    // With no separate world lane, world sounds are mixed straight into the effect
                    // buffer.
                    WorldGameSounds.MixInto(sfxBuffer, samplesPerChannel, channels);
                    worldLane.MarkIdle();
                }

                sfxLane.Feed(sfxBuffer, samplesPerChannel, channels,
                    Sfx.MasterVolume, SfxRoute, timestampUs, delayFrames);
            }
            else
            {
                sfxLane.MarkIdle();
                worldLane.MarkIdle();
            }

            if (chimeActive || lingering)
            {
                Chime.Configure(AudioMixer.SampleRate);
                if (chimeBuffer.Length < total)
                {
                    chimeBuffer = new float[total];
                }

                Chime.Render(chimeBuffer, samplesPerChannel, channels);
                chimeLane.Feed(chimeBuffer, samplesPerChannel, channels,
                    Chime.Volume, ChimeRoute, timestampUs, delayFrames);
                // Returns here so the chime lane is not marked idle after being fed.
                return;
            }

            chimeLane.MarkIdle();
        }

        static void MarkLanesIdle()
        {
            clickLane.MarkIdle();
            sfxLane.MarkIdle();
            chimeLane.MarkIdle();
            worldLane.MarkIdle();
        }

        /// <summary>入退室チャイムを鳴らす。設定で無効なら鳴らさない。</summary>
        public static void PlayChime(ChimeKind kind, bool ignoreSetting = false)
        {
            // ChimeKind.None is ignored, even when ignoreSetting is true.
            if (kind == ChimeKind.None)
            {
                return;
            }

            var chimeSetting = AppSetting.Instance.chimeSetting;
            if (!ignoreSetting)
            {
                // Only MemberLeave uses leaveEnabled; every other kind uses joinEnabled.
                bool enabled = kind == ChimeKind.MemberLeave
                    ? chimeSetting.leaveEnabled
                    : chimeSetting.joinEnabled;
                if (!enabled)
                {
                    return;
                }
            }

            Chime.Volume = chimeSetting.volume;
            int sampleRate = AudioMixer.SampleRate;
            // Pre-roll is 100 ms of samples plus the native lookahead: at 48000 Hz with a
            // 256-frame lookahead that is 4800 + 256 = 5056. With no sample rate, only the
            // lookahead remains.
            int preRollSamples = sampleRate > 0 ? sampleRate * ChimePreRollMs / 1000 : 0;
            preRollSamples += AsioManager.InstanceOrNull?.NativeBgmLookaheadFrames ?? 0;
            // Prepare runs before Trigger so buffers and streams exist when the chime is rendered.
            Prepare();
            Chime.Trigger(kind, preRollSamples);
        }

        /// <summary>
        /// Returns nothing when native code owns the monitor path, the route is not local, or the
        /// lane's last block does not match the expected size, including a lane marked idle.
        /// </summary>
        internal static short[] ClickPcmFor(int expectedFloats) =>
            nativeOwnsMonitor ||
            !MetronomeRoute.Local ||
            clickLane.LastFloats != expectedFloats ||
            expectedFloats <= 0
                ? null
                : clickLane.LastPcm;

        internal static short[] SfxPcmFor(int expectedFloats)
        {
            if (!SfxRoute.Local) return null;
            // When native code owns the monitor path, the world lane is handed out instead of the
            // effect lane. Unlike click and chime, the effect data is not withheld in that case.
            var lane = nativeOwnsMonitor ? worldLane : sfxLane;
            return lane.LastFloats != expectedFloats ||
                expectedFloats <= 0
                    ? null
                    : lane.LastPcm;
        }

        internal static short[] ChimePcmFor(int expectedFloats) =>
            nativeOwnsMonitor ||
            chimeLane.LastFloats != expectedFloats ||
            expectedFloats <= 0
                ? null
                : chimeLane.LastPcm;

        internal static float ClickVolume => Metronome.Volume;
        internal static float SfxVolume => Sfx.MasterVolume;
        internal static float ChimeVolume => Chime.Volume;

        /// <summary>
        /// Number of silence blocks needed to cover the lookahead, at least 1 when the lookahead is
        /// positive: 512 frames of lookahead with 128-frame blocks gives 4, and 100 with 128 gives
        /// 1.
        /// </summary>
        static int CatchupBlocks(AsioManager asio, int frames)
        {
            int samples = asio.NativeBgmLookaheadFrames;
            if (samples <= 0 || frames <= 0)
            {
                return 0;
            }

            int blocks = samples / frames;
            return blocks < 1 ? 1 : blocks;
        }

        /// <summary>
        /// Returns false without writing when the silence buffer is smaller than one block, so the
        /// caller does not count that block. The monitor call passes the same silence for both the
        /// monitor and broadcast inputs.
        /// </summary>
        static bool WriteSilenceBlock(AsioManager asio, int frames, int channels, bool monitor)
        {
            int bytes = frames * channels * 2;
            if (silenceBytes.Length < bytes)
            {
                return false;
            }

            if (monitor)
            {
                asio.FeedNativeMonitorBgm(silenceBytes, 1f, silenceBytes, 1f, bytes, channels);
            }
            else
            {
                asio.FeedNativeSendBgm(silenceBytes, bytes, channels, 1f);
            }

            return true;
        }

        /// <summary>
        /// Send-side readers get the delayed copy; metronome data is withheld entirely when native
        /// code owns the send path.
        /// </summary>
        internal static short[] ClickPcmForSend(int expectedFloats)
        {
            if (!MetronomeSendToOthers || nativeOwnsSend)
            {
                return null;
            }

            return DelayedPcmFor(clickLane, expectedFloats);
        }

        internal static short[] SfxPcmForSend(int expectedFloats)
        {
            if (!SfxSendToOthers)
            {
                return null;
            }

            // When native code owns the send path, only the world lane is sent.
            return DelayedPcmFor(nativeOwnsSend ? worldLane : sfxLane, expectedFloats);
        }

        static short[] DelayedPcmFor(AuxSoundLane lane, int expectedFloats) =>
            lane.LastDelayedFloats != expectedFloats || expectedFloats <= 0
                ? null
                : lane.LastDelayedPcm;

        /// <summary>
        /// The chime is counted whenever active because its route is always the monitor.
        /// </summary>
        internal static bool MonitorLaneNeeded =>
            (Metronome.IsActive && MetronomeRoute.Local) ||
            ((Sfx.HasAnySound || WorldGameSounds.IsEnabled) && SfxRoute.Local) ||
            Chime.IsActive;

        internal static bool SendLaneNeeded =>
            (MetronomeSendToOthers && Metronome.IsActive) ||
            (SfxSendToOthers && (Sfx.HasAnySound || WorldGameSounds.IsEnabled));

        /// <summary>
        /// When native code owns the monitor path, only the managed world lane can still need it.
        /// </summary>
        internal static bool NativeMonitorLaneNeeded(bool nativeOwnsMonitorThisBlock)
        {
            if (!nativeOwnsMonitorThisBlock)
            {
                return MonitorLaneNeeded;
            }

            return WorldLaneNeeded && SfxRoute.Local;
        }

        internal static bool NativeSendLaneNeeded(bool nativeOwnsSendThisBlock)
        {
            if (!nativeOwnsSendThisBlock)
            {
                return SendLaneNeeded;
            }

            return SfxSendToOthers && WorldLaneNeeded;
        }

        /// <summary>
        /// True when world sounds are enabled and not fully handled natively, matching the negation
        /// of the check Tick uses for the world lane.
        /// </summary>
        static bool WorldLaneNeeded =>
            WorldGameSounds.IsEnabled &&
            (!NativeBridge.NativeAuxSound.WorldNativeReady ||
             (WorldGameSounds.IsPitchActive && !NativeBridge.NativeAuxSound.PitchNativeOwned));

        /// <summary>送信側 native lane へ、遅延をそろえた効果音とメトロノームを流す。</summary>
        internal static void WriteNativeSendLaneIfNeeded(
            AsioManager asio, int frames, int channels)
        {
            // A closed lane clears the fed flag, so the next time it opens and is fed the catch-up
            // silence is armed again.
            if (asio == null || frames <= 0 || channels <= 0) return;
            if (!asio.IsNativeSendBgmLaneOpen)
            {
                sendLaneFedLastBlock = false;
                return;
            }
            // When native code already handles or holds this block, it still counts as fed, so
            // catch-up is not re-armed on the next block.
            if (asio.SendLaneEchoOwnsBlock ||
                asio.SendLaneWaitingThisBlock ||
                asio.SendLaneTrimThisBlock)
            {
                sendLaneFedLastBlock = true;
                return;
            }
            if (asio.SendLaneWrittenThisBlock)
            {
                sendLaneFedLastBlock = true;
                return;
            }

            int total = frames * channels;
            var src = SfxPcmForSend(total);
            var ck = ClickPcmForSend(total);
            // No data means the lane counts as unfed, so catch-up is armed on the next block that
            // has data.
            if (src == null && ck == null)
            {
                sendLaneFedLastBlock = false;
                return;
            }

            // On a fresh start, 2 catch-up blocks are armed. Each call writes at most one silence
            // block before its mixed block, so the first two fed calls each add one extra silent
            // block.
            if (!sendLaneFedLastBlock) sendCatchupBlocks = SendCatchupBlockCount;
            sendLaneFedLastBlock = true;
            if (sendCatchupBlocks > 0 && WriteSilenceBlock(asio, frames, channels, monitor: false))
                sendCatchupBlocks--;

            if (sendMixBuffer.Length < total) sendMixBuffer = new short[total];

            // The first two inputs are unused, with null buffers and zero gains. The effects and
            // click are mixed at their own volumes, so the lane is then fed at gain 1.
            int len = NativeBridge.MonitorLaneMix.Mix(
                (short[])null, 0f,
                (short[])null, 0f,
                src, Sfx.MasterVolume,
                ck, Metronome.Volume,
                sendMixBuffer, total);
            // A non-positive length from the mix means nothing is fed for this block.
            if (len <= 0) return;

            int bytes = len * 2;
            if (sendByteBuffer.Length < bytes) sendByteBuffer = new byte[bytes];
            // Copies the 16-bit samples into bytes in platform byte order; len samples occupy len
            // × 2 bytes.
            Buffer.BlockCopy(sendMixBuffer, 0, sendByteBuffer, 0, bytes);
            asio.FeedNativeSendBgm(sendByteBuffer, bytes, channels, 1f);
        }

        /// <summary>監視側 native lane へ、効果音・メトロノーム・チャイムを流す。</summary>
        internal static void WriteNativeMonitorLaneIfNeeded(
            AsioManager asio, int frames, int channels)
        {
            // Same start, idle and catch-up handling as the send writer, except the catch-up count
            // comes from CatchupBlocks and tracks the lookahead.
            if (asio == null || frames <= 0 || channels <= 0) return;
            if (!asio.IsNativeMonitorBgmLaneOpen)
            {
                monitorLaneFedLastBlock = false;
                return;
            }
            if (asio.MonitorLaneWrittenThisBlock)
            {
                monitorLaneFedLastBlock = true;
                return;
            }

            int total = frames * channels;
            var sfx = SfxPcmFor(total);
            var ck = ClickPcmFor(total);
            var chime = ChimePcmFor(total);
            if (sfx == null && ck == null && chime == null)
            {
                monitorLaneFedLastBlock = false;
                return;
            }

            if (!monitorLaneFedLastBlock) monitorCatchupBlocks = CatchupBlocks(asio, frames);
            monitorLaneFedLastBlock = true;
            if (monitorCatchupBlocks > 0 && WriteSilenceBlock(asio, frames, channels, monitor: true))
                monitorCatchupBlocks--;

            if (laneMixBuffer.Length < total) laneMixBuffer = new short[total];
            if (laneBroadcastMixBuffer.Length < total)
                laneBroadcastMixBuffer = new short[total];

            // Produces separate monitor and broadcast mixes from one call, using each source's
            // route to decide where it goes; the chime has no route and goes only to the monitor
            // mix.
            int len = NativeBridge.MonitorLaneMix.MixMonitorAndBroadcast(
                (short[])null, 0f,
                0f, false, false,
                (short[])null, 0f,
                sfx, Sfx.MasterVolume, SfxRoute,
                ck, Metronome.Volume, MetronomeRoute,
                chime, Chime.Volume,
                laneMixBuffer, laneBroadcastMixBuffer, total);
            if (len <= 0) return;

            int bytes = len * 2;
            if (laneByteBuffer.Length < bytes) laneByteBuffer = new byte[bytes];
            if (laneBroadcastByteBuffer.Length < bytes)
                laneBroadcastByteBuffer = new byte[bytes];
            Buffer.BlockCopy(laneMixBuffer, 0, laneByteBuffer, 0, bytes);
            Buffer.BlockCopy(
                laneBroadcastMixBuffer, 0, laneBroadcastByteBuffer, 0, bytes);
            // Both mixes are fed at gain 1 because the volumes were already applied in the mix.
            asio.FeedNativeMonitorBgm(
                laneByteBuffer, 1f,
                laneBroadcastByteBuffer,
                1f, bytes, channels);
        }
    }
}
