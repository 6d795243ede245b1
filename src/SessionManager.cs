using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace PribeZa;

/// <summary>
/// 1 人のクライアントが握る音声パイプラインの単位 (クライアント全体の持ち物)。
/// MonoState portal 上では per-context が社会的な単位だが、native クライアントは
/// 「1 クライアント = 1 session」としてこの形を実体にする。
///
/// 持ち物: v6 transport インスタンス (Client)、3 mixer、送信 tap、upstream meter。
/// シングルトン性は client の形から導出するもの。本文解析・wire 契約の依拠先ではない。
/// 状態遷移の単一路: 切断情報は <see cref="Client"/> の Disconnect()/Connected の Volatile.Write に
/// 委ねる（旧 SessionHost.PublishDisconnectInfo の AppSetting ミラー写像は撤去済み。ADR 0029）。
/// </summary>
public class SessionManager
{
    private static SessionManager instance;
    public static SessionManager Instance
    {
        get
        {
            // Lazily created on first access with no lock, so two threads racing the first read
            // could each construct an instance; InstanceOrNull lets callers probe without creating
            // one.
            instance ??= new SessionManager();
            return instance;
        }
    }

    internal static SessionManager InstanceOrNull => instance;

    public Action<AudioPacket> OnAudioCaptured;

    public RabbitHoleClient Client { get; private set; }

    /// <summary>
    /// v6 session: login + Github 認証 + 認可 session の auth store / REST client。
    /// 進行中 session の token を鮮度監視付きで頒布し、UI は <see cref="CloudRoom"/> の
    /// 状態を描く board。1 party の認可 state machine は SyncueSong 本文の文脈の単位で作る。
    /// </summary>
    public CloudAuthStore AuthStore { get; }

    public CloudApiClient CloudApi { get; }

    /// <summary>
    /// v6 cloud branch の room session 1 セット。入室した部屋が決める transport
    /// context のハーネス (lifecycle / 容量) と、認可済み party の再結線を所有する。v6G
    /// 経由の context に残る唯一の board（Iris へ差し替わるまで State Board 通信協議 ADR を参照）。
    /// </summary>
    public CloudRoomSession CloudRoom { get; }

    public AudioMixer SendAudioMixer { get; set; }
    public AudioMixer PlaybackAudioMixer { get; set; }
    public AudioMixer BroadcastMixer { get; set; }

    /// <summary>Native 収録の素材タップ（排他・clear/write で atomic 1 回の参照置換）。
    /// タップが知っている role の値を原理で書く（ADR 0032）。
    /// 録音していない場合は常に Unset へ戻し、旧 session の掛け残しを持ち越さない。</summary>
    public static void SetActiveRecordingRole(AudioRoleId? role)
        => System.Threading.Volatile.Write(ref activeRecordingRoleRaw, role is AudioRoleId r ? (int)r : -1);

    /// <summary>オーディオスレッドから呼ばれる判定（分配・メータ・名前付けの共通入口）。</summary>
    public static bool IsActiveRecordingRole(AudioRoleId role)
        => System.Threading.Volatile.Read(ref activeRecordingRoleRaw) == (byte)role;

    /// <summary>lifetime 別 role（ADR 0016）：プロパティはこの値の射影（ADR 0032）。
    ///
    /// 旧設計は Monitor tap を「BG 系」と束ねていたが、Broadcast tap が一度も BG を載せず、
    /// BG は常に Monitor tap 側へ来ていた。束ねる道具がタップの知っている原子を失っていた
    /// ことが「チャンネルごとの独立した録音」が動かなかった原因だった。</summary>
    public static AudioRoleId? ActiveRecordingRole
    {
        get
        {
            int r = System.Threading.Volatile.Read(ref activeRecordingRoleRaw);
            // Any negative raw value maps to null; otherwise the low byte is cast back to
            // AudioRoleId, matching the (int) cast used when writing.
            return r < 0 ? null : (AudioRoleId)(byte)r;
        }
    }

    /// <summary>
    /// Holds an AudioRoleId as int, with -1 meaning no active recording role; a single int is
    /// written and read with Volatile so the audio thread never sees a torn value.
    /// </summary>
    private static int activeRecordingRoleRaw = -1;

    /// <summary>UI 表示用の「今鳴らしている門」の role。録音中はセッション開始時に凍結した束が正。</summary>
    public static AudioRoleId ResolveRecordingRoleForDisplay()
    {
        bool broadcastRunning = AudioEngine.Instance.IsBroadcastRunning;
        return RecordingSourcePolicy.UsesBroadcast(AppSetting.Instance.recordingSetting.source ?? "Auto", broadcastRunning)
            ? AudioRoleId.Broadcast
            : AudioRoleId.Monitor;
    }

    /// <summary>
    /// 録音開始・NG マーカー名。凍結済みの active role を読む（WASAPI / Broadcast タップ側の値）。
    /// LEGACY-BG-RESP script / B-on 経路の束ねは MultiTrackRecorder.BgBundledExport が担う（ADR 0032 §5）。
    /// </summary>
    public static string GetRecordingSourceSuffix()
    {
        // 録りの門 = lifetime（旧「録りの門 = BG」を解体。ADR 0032 の束）
        var role = ActiveRecordingRole ?? ResolveRecordingRoleForDisplay();
        // Falls back to the display role only when no recording role is frozen, so the suffix is
        // always either "_Broadcast" or "_Monitor".
        return role == AudioRoleId.Broadcast ? "_Broadcast" : "_Monitor";
    }

    /// <summary>
    /// エンジン / receiver が読みに来る現在の同期補正遅延 (sample)。
    /// NINJAM モード時は NINJAM 専用の計測値、Duetto モード時は P2P 値を返す。
    /// 結果キーは ApplySyncAdjustment ハブを最後に通って、UserSetting の両タブへ
    /// 書き戻される (どちらのモードで測っても両タブに反映される)。
    /// </summary>
    public int CurrentSyncDelaySamples { get; set; }

    /// <summary>
    /// M+on で測った Broadcast 相対の共有時計 base 値が Iris へ届いたか（native send 本体の持ち物。ADR 0032）。
    /// receiver の ApplyNativeMonitorTimingFrame（共有時計経路）が set、Broadcast.Enabled 戻りが clear。
    /// </summary>
    internal bool BroadcastAlignmentHasReference { get; set; }

    /// <summary>現在の ASIO 補正遅延 (sample)。UI Tick が native mixer から読む。</summary>
    public int CurrentAsioDelaySamples { get; set; }

    /// <summary>Monitor 補正 probe にぶら下がった相手ごとの共有時計ベース（ms・補正自動加算抜き。
    /// ADR 0040 押したときだけ触る（RecommendRemote* ＝ 5x-2 の Monitor 系読み筋）。</summary>
    public IReadOnlyDictionary<string, SyncPeerDelayInfo> CurrentSyncPeerDelayInfo { get; set; }
        = new Dictionary<string, SyncPeerDelayInfo>(System.StringComparer.Ordinal);

    /// <summary>相手ごとの ASIO ターゲット補正値（別レーン・UI が native mixer から読む）。</summary>
    public double MonitorAlignTargetMs { get; set; } = -1;

    /// <summary>測定オフセットを適用する前の値 (測定時の生値サンプリング)。</summary>
    public double MonitorAlignTargetRawMs { get; set; } = -1;

    /// <summary>遅延測定に使った相手が Master か (Settings 表示用トグル)。</summary>
    public bool MonitorAlignIsMaster { get; set; } = false;

    /// <summary>自分の今の到達が安定した音へ変わるまでの待ち時間 (ms。二重経路ブートストラップの窓
    /// = このブラウザの号砲記録窓)。入力が読めないときは -1。OnMonitorAudioArrived の供給源
    /// (Session 窓の値維持 = probe 押下で測る。AudioTimingSnapshot 単板廃止前)。</summary>
    public double MonitorSelfDelayMs { get; set; }

    /// <summary>送信 mixer 上で相対送出(byteOff)が発生したか (遅延測定用)。</summary>
    public bool SendPeakDetected { get; set; }

    public DateTime SendPeakTime { get; set; }

    /// <summary>受信 mixer 上で相対到達(packetOff)が発生したか。</summary>
    public bool RecvPeakDetected { get; set; }

    public DateTime RecvPeakTime { get; set; }

    /// <summary>Send + Recv 双方の verified send-byteOff から導出した RTT (ms)。</summary>
    public double PeakRoundTripMs { get; set; }

    /// <summary>受信パケットのピークがこの値を超えたら到達とみなす閾値。</summary>
    public int SendPeakThreshold { get; set; } = 1000;

    /// <summary>
    /// 測定対象の表示名。WorldUnsynced 共有時計 probe では参加者 peer いずれかの
    /// userName（相手が常駐して誰の遅延かを言えない場合のフォールバック経路）。
    /// Monitor 予算導出の供給源は相手ごと辞書 <see cref="CurrentSyncPeerDelayInfo"/>。
    /// </summary>
    public string SyncTargetName { get; set; }

    /// <summary>mute 状態。UI の表示＝送信の門（ADR 0012: 続行は接続の役ではない）。</summary>
    public bool MicMuted { get; set; } = false;

    /// <summary>
    /// Mic composition gain for the RecordedMic leaf (MicMuted is independent — ADR 0032).
    /// 0.0–<see cref="MeterMath.NominalGainLinear12dB"/>; stored as float bits（物理 f32: per-packet）。
    /// name label is track-num-mic（§13）。
    /// </summary>
    public float MicVolume
    {
        // The float is stored as its int bit pattern so it can be read and written atomically
        // through Volatile, since Volatile has no float overload used here.
        get => BitConverter.Int32BitsToSingle(Volatile.Read(ref micVolumeBits));
        set
        {
            // NaN or infinity resets to unity gain rather than propagating into every packet.
            if (float.IsNaN(value) || float.IsInfinity(value))
                value = 1.0f;
            // Upper bound is +12 dB, about 3.98 linear; for example a value of 5.0 is stored as
            // about 3.98 and -1 is stored as 0.
            value = Math.Clamp(value, 0f, (float)MeterMath.DbToLinear(12));
            Volatile.Write(ref micVolumeBits,
                BitConverter.SingleToInt32Bits(value));
        }
    }

    public float MicInputLevel => micInputLevel;

    /// <summary>Mic 送出メータ（入力レベルに gain を掛けた値。ミュート中は 0）。</summary>
    public float MicOutputLevel
        => MicMuted ? 0f : Math.Clamp(MicInputLevel * MicVolume, 0, 1);

    public float MicInputLevelL => micInputLevelL;
    public float MicInputLevelR => micInputLevelR;

    /// <summary>マイク入力が 2ch として解釈されたか（素材メータの L/R 併置門。ADR 0034）。</summary>
    public bool MicInputIsStereo => micInputIsStereo;

    public float MicOutputLevelL => MicMuted ? 0f : Math.Clamp(micInputLevelL * MicVolume, 0, 1);
    public float MicOutputLevelR => MicMuted ? 0f : Math.Clamp(micInputLevelR * MicVolume, 0, 1);

    public void PushMicInputPeak(float peak01) => PushMicInputPeak(peak01, peak01, stereo: false);

    public void PushMicInputPeak(float peakL, float peakR, bool stereo)
    {
        // The mono level tracks the louder channel, so a right-only signal still lights the
        // combined meter.
        micInputLevel = DecayPeak(micInputLevel, Math.Max(peakL, peakR));
        micInputLevelL = DecayPeak(micInputLevelL, peakL);
        micInputLevelR = DecayPeak(micInputLevelR, peakR);
        micInputIsStereo = stereo;
    }

    // Lifetime 責務の域（ADR 0016。WASAPI の Monitor / Broadcast・ASIO 送信で別スレッドから書かれうる。Volatile.Write で publish）
    private volatile float micInputLevel;
    private volatile float micInputLevelL;
    private volatile float micInputLevelR;
    private volatile bool micInputIsStereo;

    /// <summary>
    /// マイク入力認識メータ。native intent 境界（ADR 0024 / 0025）の値を直接受ける（写像 = 根絶）。
    /// decay（上がりは瞬時・下がりは約 0.85）は native 窓の周期で sim-time 根拠（ADR 0031）に自走。
    /// </summary>
    public void PushMicInputPeak(float peakL, float peakR, bool stereo, double blocks)
    {
        // Each value is clamped to 0..1 before decay, and the block count lets
        // NativePumpModePolicy scale the falloff to how many native blocks passed since the last
        // push.
        micInputLevel = NativePumpModePolicy.DecayLevel(micInputLevel, Clamp01(Math.Max(peakL, peakR)), blocks);
        micInputLevelL = NativePumpModePolicy.DecayLevel(micInputLevelL, Clamp01(peakL), blocks);
        micInputLevelR = NativePumpModePolicy.DecayLevel(micInputLevelR, Clamp01(peakR), blocks);
        micInputIsStereo = stereo;
    }

    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    // マイク素材メータの減衰: 上がりは瞬時、下がりは前値 0.85 + 新値 0.15 の混合。
    private static float DecayPeak(float prev, float peak01)
    {
        if (peak01 < 0) peak01 = 0;
        else if (peak01 > 1) peak01 = 1;
        // Attack is instant and release blends in the new value, e.g. prev 1.0 and new 0 gives
        // 0.85, then about 0.72 on the next push.
        return peak01 >= prev ? peak01 : prev * 0.85f + peak01 * 0.15f;
    }

    private int captureSendDropCount;
    private long lastCaptureSendDropUnixMs;
    private int micVolumeBits = BitConverter.SingleToInt32Bits(1.0f);

    public int CaptureSendDropCount => Volatile.Read(ref captureSendDropCount);

    public long? LastCaptureSendDropAgeMs
    {
        get
        {
            long dropAt = Volatile.Read(ref lastCaptureSendDropUnixMs);
            // Zero means no drop has been recorded yet, so null is returned; the age is clamped at
            // 0 in case the clock moved backwards.
            return dropAt <= 0 ? null : Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - dropAt);
        }
    }

    /// <summary>キャプチャスレッドが読むノンブロッキングキューの深さ。native queue owner が publish する（ADR 0032: マネージド mixer は捨て＝クジ棒 0・負けた Burst TX が消したとき）。</summary>
    public Func<int> CaptureSendQueueDepthProvider { get; set; }

    /// <summary>
    /// Reports 0 when no native queue owner has published a provider.
    /// </summary>
    public int CaptureSendQueueDepth => CaptureSendQueueDepthProvider?.Invoke() ?? 0;

    public void RecordCaptureSendDrop()
    {
        // Count and timestamp are updated separately, so a reader may briefly see the new count
        // with the previous timestamp.
        Interlocked.Increment(ref captureSendDropCount);
        Volatile.Write(ref lastCaptureSendDropUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    // 採択済みの他 peer 要求（アプリ生存期間・切断でも消えない derived view = ADR 0027）。
    public PeerBufferRequestStore AcceptedPeerBufferRequests { get; } = new();

    public PeerMeshStore PeerMeshStore { get; } = new();

    private SessionManager()
    {
        Client = CreateClient();
        // The peer mesh store and song transfer endpoint must be wired onto every Client,
        // including ones rebuilt in EnsureClientMode.
        Client.LinkWitnesses = PeerMeshStore;
        Client.SongTransfer = SongTransferService.RunningEndpoint;
        AuthStore = new CloudAuthStore();
        CloudApi = new CloudApiClient(AppSetting.Instance.cloudSetting.apiBaseUrl, AuthStore);
        Telemetry.AttachApi(CloudApi);
        // CloudRoom gets a getter instead of the instance so it follows Client after
        // EnsureClientMode replaces it.
        CloudRoom = new CloudRoomSession(CloudApi, () => Client);
        // 状態遷移の単一路: 切断情報は Client の Disconnect()/Connected の Volatile.Write に
        // 委ねる（旧 PublishDisconnectInfo の AppSetting ミラー写像は撤去済み・ADR 0029）。
    }

    private static RabbitHoleClient CreateClient()
    {
        AppSetting.NetworkSetting net = AppSetting.Instance.networkSettingSetting;
        return new RabbitHoleClient(net.lobbyAddress, net.port, 0, net.lobbyAddressV6, net.forceIPv4);
    }

    /// <summary>
    /// ClientMode の成功内側状態を受けて Client を作り直す。戻り: 作り直したか。
    /// </summary>
    public bool EnsureClientMode()
    {
        bool want = AppSetting.Instance.networkSettingSetting.forceIPv4;
        // Only a change in the forceIPv4 setting triggers a rebuild; other network settings are
        // read only when a client is created.
        if (Client.ForceIPv4Setting == want)
            return false;            // sticky: 変更なし
        RabbitHoleClient old = Client;
        Client = CreateClient();
        Client.LinkWitnesses = PeerMeshStore;
        Client.SongTransfer = SongTransferService.RunningEndpoint;
        // The new client is installed before the old one is shut down, so Client never refers to a
        // client that is stopping.
        old.Shutdown();              // 前世代は stop 発行のみ (GetStatus で exit を確認できる)
        return true;
    }

    /// <summary>
    /// AudioMixer.SampleRate(既定 44100) は UI 設定 SampleRate を反映した値である必要がある。
    /// マイク→ネットワーク送信(AudioTimingController の frameLength 計算)が常に 44100 基準で
    /// 積算してしまうと、48kHz 運用時に受信側でピッチが約 8% ズレた
    /// (長時間で Peer delay が 535ms まで積み上がるノイズフロアを生んでいた問題)。
    /// 全 mixer (AsioMixer/AudioMixer/Network) は SampleRate 取得プロパティで毎回最新値を読む。
    /// </summary>
    public static void ApplySampleRate()
    {
        int sr = AppSetting.Instance.asioSetting.sampleRate;     // UI:48000
        // A zero or negative setting leaves the three static rates at whatever they already hold.
        if (sr <= 0) return;                                 // 未設定なら 44100 のまま
        AudioMixer.SampleRate     = sr;
        AudioPacket.SampleRate    = sr;
        AudioStream.SampleRate    = sr;
    }

    public void InitAudioMixers(int sendChannels, int playChannels)
    {
        ApplySampleRate();   // mixer 生成より前に確定 (mixer は SampleRate 取得プロパティ経由で最新値を読む)

        // The hard queue limit is five seconds of audio with a floor of 48000 samples, e.g. 240000
        // at 48 kHz.
        int overflowHigh = Math.Max(48000, AudioMixer.SampleRate * 5);
        SendAudioMixer     = new AudioMixer(sendChannels)     { BufferLogMixerId = "send",     HardQueueLimitSamples = overflowHigh };
        PlaybackAudioMixer = new AudioMixer(playChannels)     { BufferLogMixerId = "playback", VstStemTapEnabled = true, HardQueueLimitSamples = overflowHigh };
        BroadcastMixer     = new AudioMixer(playChannels)     { BufferLogMixerId = "wasapi",   HardQueueLimitSamples = overflowHigh };
        ApplyAudioMixerSettings(AppSetting.Instance);

        // When mixers are rebuilt mid-recording, the tap is re-armed on the new mixers for the
        // frozen role; with no frozen role nothing is tapped.
        if (MultiTrackRecorder.Instance.IsRecording)
        {
            if (ActiveRecordingRole is AudioRoleId role)
                ConfigureMultiTrackTapForRecording(true, role);
        }

        // Rebinds Broadcast render onto the newly created BroadcastMixer instance.
        AudioEngine.Instance.RebindBroadcastRenderSource();
    }

    /// <summary>RECORD を押した時だけ録りの道具を締める（押していないセッションで素材タップの臨時経路を読まない＝ADR 0032）。</summary>
    public void ConfigureMultiTrackTapForRecording(bool enabled, AudioRoleId role = AudioRoleId.Monitor)
    {
        // role は lifetime の束（ADR 0032）。BG は landmark でも独立タップ値でもない。
        if (PlaybackAudioMixer != null)
            PlaybackAudioMixer.MultiTrackTap = enabled && role == AudioRoleId.Monitor;
        // At most one mixer carries the tap: Playback for Monitor and Broadcast for Broadcast,
        // never both.
        if (BroadcastMixer != null)
            BroadcastMixer.MultiTrackTap = enabled && role == AudioRoleId.Broadcast;
    }

    /// <summary>Ayame等の接続設定変更後に呼び出し、現在の送受信mixerインスタンスへ反映させる</summary>
    public void ApplyAudioMixerSettings(AppSetting setting)
    {
        AppSetting.SessionSetting s = setting.sessionSetting;
        int sr = AudioMixer.SampleRate;
        // The receive buffer in ms is clamped to 10..500 and converted to samples, e.g. 100 ms at
        // 48 kHz gives 4800.
        int receiveBufferSamples = sr > 0 ? Math.Clamp(s.broadcastReceiveBufferMs, 10, 500) * sr / 1000 : 0;
        bool minAsio = s.minimumPeerAsioBuffer;
        var peerBufferMs = s.GetPeerBufferOverrideMap();
        AcceptedPeerBufferRequests.OverlayAppliedFrames(peerBufferMs);
        var acceptedNames = new List<string>();
        foreach (var r in AcceptedPeerBufferRequests.Snapshot())
            acceptedNames.Add(r.RequesterName);
        AppSetting.RoleWasapiParams monitorWasapi = setting.monitorAudioSetting.wasapi;
        // Only exclusive-mode WASAPI monitoring gets a local stream jitter buffer, sized as two
        // device buffers, e.g. 2 × 10 ms at 48 kHz gives 960 samples.
        int monitorLocalStreamJitter = string.Equals(setting.monitorAudioSetting.backend, "WASAPI", StringComparison.OrdinalIgnoreCase)
            && monitorWasapi.exclusiveMode
            && sr > 0
            ? 2 * monitorWasapi.bufferMs * sr / 1000
            : 0;
        foreach (AudioMixer m in new[] { SendAudioMixer, PlaybackAudioMixer, BroadcastMixer })
        {
            if (m != null)
            {
                bool isBroadcast = m == BroadcastMixer;
                bool isPlayback = m == PlaybackAudioMixer;
                // In auto mode the configured jitter size is capped at the preset C buffer length
                // for the current rate.
                int jitterBase = s.IsBufferAuto
                    ? Math.Min(s.jitterBufferSize, AppSetting.AudioPresetBufferSamples(AppSetting.AudioPreset.C, sr))
                    : s.jitterBufferSize;
                // Broadcast never buffers less than the receive buffer, for both the fixed jitter
                // and the adaptive minimum.
                int jitter = isBroadcast ? Math.Max(jitterBase, receiveBufferSamples) : jitterBase;
                int adaptiveMin = isBroadcast ? Math.Max(s.adaptiveMinSamples, receiveBufferSamples) : s.adaptiveMinSamples;
                int localStreamJitter = isBroadcast ? jitter : (isPlayback ? monitorLocalStreamJitter : 0);
                m.MaxBufferSamples          = s.maxBufferSize;
                m.JitterBufferSamples       = jitter;
                m.LocalStreamJitterBufferSamples = localStreamJitter;
                m.AdaptiveJitter            = s.adaptiveJitter;
                m.AdaptiveMinSamples        = adaptiveMin;
                m.AdaptiveMultiplier        = (float)s.adaptiveMultiplier;
                m.MaxJitterWeight           = s.maxJitterWeight;
                m.AutoTuneEnabled           = s.autoTuneJitter;
                m.AutoTuneTargetUnderrunRate = s.autoTuneTargetUnderrunRate;
                m.UseLpcPitchPlc            = s.underrunRepair;
                m.AggressiveDrain           = !isBroadcast && s.aggressiveDrain;
                m.LimitRebufferToAdaptive   = isPlayback;
                m.AddPeerPacketFloor        = minAsio;
                m.LowWaterBufferGuard       = isBroadcast;
                m.LocalStreamQueueServo     = isBroadcast || (isPlayback && monitorLocalStreamJitter > 0);
                m.QueueServoMaxPpm          = isBroadcast ? 3000 : 1000;
                // Network strip streams (and Playback local sidechain) obey the same servo law as Broadcast,
                // below Broadcast's ceiling — Broadcast remains the kp=50 reference; these converge lazily.
                m.QueueServoForNetworkStreams = isBroadcast || isPlayback;
                m.PeerJitterBufferChanged   = isPlayback
                    ? (name, _) => ChannelStripSettings.PushNativePeerJitterBuffer(name)
                    : null;
                // Per-peer targets and overrides apply only to Playback; the other mixers get null
                // to clear any earlier values.
                m.SetPeerTotalTargetStreams(isPlayback ? acceptedNames : null);
                m.SetPeerJitterBufferOverrides(isPlayback ? peerBufferMs : null);
                m.ConfigureLimiter(false, -0.3f, 1.0f, 80f);
            }
        }

        // Channel strips are applied after the mixer loop, so they act on the mixers configured
        // just above.
        ChannelStripSettings.ApplyMasterStrips(setting);
        ChannelStripSettings.ApplyAllPeers(setting);
        ChannelStripSettings.ApplySelf(setting);
        ChannelStripSettings.ApplyReverbBuses(setting);
    }

    /// <summary>監視モードへ切り替わるときの不足 mixer 生成。旧 ApplyAudioSettings の門から移した（ADR 0025: this==instance の同経路を削除済み）。
    /// SendAudioMixer は共通（既存の明示行の挙動をそのまま写した・補完を足さない）。</summary>
    public void EnsureAudioMixersInitialized()
    {
        // 三つそろっていれば充足。
        if (SendAudioMixer != null && PlaybackAudioMixer != null && BroadcastMixer != null)
            return;
        AppSetting.AsioSetting a = AppSetting.Instance.asioSetting;
        // Any missing mixer causes all three to be recreated, which replaces the ones that already
        // exist as well.
        InitAudioMixers(a.sendMixerChannels, a.playChannels);
    }

    /// <summary>相手のストリームを Playback mixer 上で生かしておく（パケットがあれば到達ピークも観測する）。</summary>
    public void KeepPeerStreamAlive(string playerName, AudioPacket packet = null)
    {
        if (packet != null)
            ObserveRecvPeak(packet);
        PlaybackAudioMixer?.KeepStreamAlive(playerName, packet?.Channels ?? 0);
        ManagedPeerDemand.NoteKeepAlive();
    }

    public void AudioReceive(string playerName, AudioPacket packet)
    {
        ObserveRecvPeak(packet);
        AudioReceiveCore(playerName, packet);
    }

    /// <summary>送信ピーク検出後、最初に閾値を超えた受信パケットで RTT を確定する。</summary>
    private void ObserveRecvPeak(AudioPacket packet)
    {
        // Only the first packet over the threshold after a send peak is counted; later packets are
        // ignored until RecvPeakDetected is reset.
        if (SendPeakDetected && !RecvPeakDetected && packet.GetPeakVolume() > SendPeakThreshold)
        {
            RecvPeakDetected = true;
            RecvPeakTime = DateTime.Now;
            double rttMs = (RecvPeakTime - SendPeakTime).TotalMilliseconds;
            // RTTs that are not positive or that reach 60 s are dropped, leaving the previous
            // PeakRoundTripMs unchanged.
            if (rttMs > 0 && rttMs < 60000)
                PeakRoundTripMs = rttMs;
        }
    }

    private void AudioReceiveCore(string playerName, AudioPacket packet)
    {
        long allocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
        bool toPlayback = PlaybackAudioMixer != null;
        bool toBroadcast = AudioEngine.Instance.ShouldFeedManagedBroadcastMixer && BroadcastMixer != null;
        // 両 mixer へ渡すときは参照を 1 つ足す
        if (toPlayback && toBroadcast)
            packet.Retain();
        bool enqueued = false;
        if (toPlayback)
        {
            PlaybackAudioMixer.EnqueuePacket(playerName, packet);
            enqueued = true;
        }
        if (toBroadcast)
        {
            BroadcastMixer.EnqueuePacket(playerName, packet);
            enqueued = true;
        }
        // With no mixer to take it, the packet is released here so its reference is not leaked.
        if (!enqueued)
            packet.Release();
        AllocationDiagnostics.Record(8, allocStart);
    }

    /// <summary>相手ごとの同期遅延の内訳（Settings / timing report 表示用）。</summary>
    public sealed class SyncPeerDelayInfo
    {
        public required string UserName { get; init; }
        public double PeerTotalMs { get; init; }
        public double AsioPeerTotalMs { get; init; }
        public double WasapiAutoExtraMs { get; init; }
        public double AsioAutoExtraMs { get; init; }
        public double ManualCorrectionMs { get; init; }
        public double AsioResidualMs { get; init; }
        public double ArrivalMs { get; init; }
        public SyncArrivalSource ArrivalSource { get; init; }
        public double RefToPeerOneWayMs { get; init; }
        public double PeerToSelfOneWayMs { get; init; }
        public bool FollowSeparate { get; init; }
        public bool FollowIntent { get; init; }
        public bool VoiceLagPairPending { get; init; }
        public long VoiceLagPairHeldTicks { get; init; }
        public long VoiceLagPairExpired { get; init; }
        public BgmFollowVoiceLagSource VoiceLagSource { get; init; }
        public double FollowArrivalMs { get; init; }
        public double MonitorFollowLagMs { get; init; }
        public double BroadcastFollowLagMs { get; init; }
        public double MonitorFollowResidualMs { get; init; }
        public double AppliedMonitorFollowLagMs { get; init; }
        public double AppliedBroadcastFollowLagMs { get; init; }
        public double MonitorFollowShortfallMs { get; init; }
        public bool BroadcastSeparateSupported { get; init; }
        public double VoiceLagMs { get; init; } = -1;
        public double NativeMonitorLagTakenMs { get; init; } = -1;
        public double NativeBroadcastLagTakenMs { get; init; } = -1;
    }
}
