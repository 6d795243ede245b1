/*
 * Holds a snapshot of audio engine state as plain settable properties for diagnostics.
 * AudioDiagnostics is the aggregate: flags, counters, error strings and route names for the
 * monitor and broadcast roles, plus nested objects for settings, dropouts, ASIO callback windows
 * and event lists. The other classes each describe one area, such as recording storage, a plugin
 * insert chain, noise suppression, mic auto setup, voice changing, and a mixer with its streams.
 * The only logic is in two From factories, which copy AudioEngine dropout records and return null
 * when the record's Path is "none".
 */
using System.Collections.Generic;

namespace PribeZa.Mcp;

/// <summary>
/// 発振・音飛びの診断用: AudioEngine の挙動を機械可読なカウンタ・状態で返す。
/// </summary>
public sealed class AudioDiagnostics
{
    /// <summary>モニターロールの状態。</summary>
    public string MonitorRoleState { get; set; } = "";

    /// <summary>放送ロールの状態 (<see cref="MonitorRoleState"/> と対)。</summary>
    public string BroadcastRoleState { get; set; } = "";

    public bool AsioRunning { get; set; }
    public bool WasapiRunning { get; set; }     // モニター WASAPI
    public bool TestPumpRunning { get; set; }   // Monitor テスト音の接続状態
        /// <summary>
        /// Nullable and stays null unless a producer assigns a snapshot, so readers must treat null
        /// as not reported.
        /// </summary>
        public ManagedPeerDemand.Snapshot? ManagedPeerProcessing { get; set; }
    public string MonitorBackendKind { get; set; } = "";
    public string MonitorBackendDisplay { get; set; } = ""; // 人間向けの短い表示名
    public string MonitorWasapiRoute { get; set; } = "";
    public string MonitorVstRoute { get; set; } = "";
    public string? MonitorWasapiManagedReason { get; set; }  // WASAPI を managed 側で取る理由
    public string? MonitorCaptureShortPending { get; set; }
    public string? MonitorVstManagedReason { get; set; }    // VST を managed 側で取る理由 (null は native 採用)
        /// <summary>
        /// When this is filled through MonitorWasapiDropoutDiagnostics.From, a source whose Path is
        /// "none" leaves it null rather than holding an empty object.
        /// </summary>
        public MonitorWasapiDropoutDiagnostics? MonitorWasapiDropouts { get; set; }

    /// <summary>native WASAPI を再オープンした回数。</summary>
    public int NativeWasapiReopenCount { get; set; }

    /// <summary>
    /// The fallback and failure counts are kept apart from the plain reopen count. The
    /// last-recovery text is nullable, so it stays null until a recovery has been recorded.
    /// </summary>
    public int NativeWasapiReopenFallbackCount { get; set; }
    public int NativeWasapiReopenFailureCount { get; set; }
    public string? NativeWasapiLastRecovery { get; set; }
    public bool MonitorRecoveryRetrying { get; set; }
    public int MonitorRecoveryRetries { get; set; }
    public long MonitorRecoveryNextRetryInMs { get; set; }
    public string? MonitorRecoveryReason { get; set; }
    public string? MonitorRecoveryLastError { get; set; }
    /// <summary>モニターを回復させた回数。</summary>
    public int MonitorRecoveryCount { get; set; }

    /// <summary>native モニターへの復帰待ち中か。</summary>
    public bool MonitorNativeReturnWaiting { get; set; }

    public int MonitorNativeReturnAttempts { get; set; }
    public int MonitorNativeReturnCount { get; set; }
    public long MonitorNativeReturnNextInMs { get; set; }
    public string? MonitorNativeReturnLastError { get; set; }
        public string? BroadcastLastError { get; set; }

        public bool BroadcastEventSync { get; set; }
        public long BroadcastXruns { get; set; }
            public string BroadcastRoleBackend { get; set; } = "";
    public bool BroadcastNativeRender { get; set; }
    /// <summary>
    /// This is stored as a signed int, so a failure HRESULT, which has the high bit set, shows up
    /// here as a negative number.
    /// </summary>
    public int NativeWasapiLastHresult { get; set; }
    /// <summary>
    /// These values count frames, not milliseconds. Dividing by a sample rate gives time: for
    /// example, 480 frames at 48000 Hz is 10 ms.
    /// </summary>
    public int NativeWasapiEndpointBufferFrames { get; set; }
    public int NativeWasapiRingFillFrames { get; set; }
    public int NativeWasapiRingCapacityFrames { get; set; }
    public int NativeWasapiStartThresholdFrames { get; set; }
    /// <summary>
    /// This value is in microseconds, so a 10 ms gap reads as 10000.
    /// </summary>
    public int NativeWasapiMaxWakeGapUs { get; set; }
    /// <summary>
    /// These cumulative counters are long rather than int. A 32-bit count advancing 48000 frames
    /// per second would pass int.MaxValue after about 12.4 hours.
    /// </summary>
    public long NativeWasapiFramesWritten { get; set; }
    public long NativeWasapiRingOverrunFrames { get; set; }
    public long NativeWasapiFramesRendered { get; set; }
    public long NativeWasapiSilenceFrames { get; set; }
    public long NativeWasapiUnderrunEvents { get; set; }
    public long NativeWasapiUnderrunFrames { get; set; }
    public long NativeWasapiRenderWakeCount { get; set; }
    public long NativeWasapiAbsorbedEvents { get; set; }
    public long NativeWasapiAbsorbedFrames { get; set; }
    public int NativeWasapiEndpointFloorFrames { get; set; }
        public bool NativeBroadcastMixerActive { get; set; }
        public int NativeBroadcastSourceFillFrames { get; set; }
        public int NativeBroadcastSourceCapacityFrames { get; set; }
        public int NativeBroadcastEnabledPeers { get; set; }
        /// <summary>
        /// This is in microseconds, like NativeWasapiMaxWakeGapUs.
        /// </summary>
        public int NativeBroadcastMaxMixerGapUs { get; set; }
        public long NativeBroadcastSourceTapFrames { get; set; }
        public long NativeBroadcastSourceOverrunFrames { get; set; }
        public long NativeBroadcastMixedFrames { get; set; }
        public long NativeBroadcastSourceUnderrunEvents { get; set; }
        public long NativeBroadcastServoDropFrames { get; set; }
        public long NativeBroadcastServoInsertFrames { get; set; }
        public long NativeBroadcastMixerWakeCount { get; set; }
        /// <summary>
        /// The nullable reason sits next to a route string that defaults to "". An unset reason is
        /// therefore null, while an unset route is empty.
        /// </summary>
        public string? BroadcastAsioManagedReason { get; set; }
        public string BroadcastAsioRoute { get; set; } = "";
        /// <summary>放送の回線別ドロップ診断。</summary>
        public BroadcastDropoutDiagnostics? BroadcastDropouts { get; set; }
        /// <summary>
        /// Each per-sink object is nullable and left null unless it is assigned. Null means that
        /// sink reported nothing; it does not mean zero activity.
        /// </summary>
        public NativeBroadcastAsioSinkDiagnostics? NativeBroadcastAsioSink { get; set; }
        public NativeBroadcastRtmpSinkDiagnostics? NativeBroadcastRtmpSink { get; set; }
        public NativeBroadcastObsSinkDiagnostics? NativeBroadcastObsSink { get; set; }
        /// <summary>アプリ音声タップの観測済み状態。</summary>
        public AppAudioDiagnostics? AppAudio { get; set; }

    // ---- RTMP 配信 ----
        public bool RtmpPublishRequested { get; set; }

    public int RtmpBroadcastReopenCount { get; set; }
    public int RtmpBroadcastReopenFailureCount { get; set; }
    public string? RtmpBroadcastLastRecovery { get; set; }

    public int NativeAsioBroadcastReopenCount { get; set; }
    public int NativeAsioBroadcastReopenFallbackCount { get; set; }
    public int NativeAsioBroadcastReopenFailureCount { get; set; }
    public string? NativeAsioBroadcastLastRecovery { get; set; }

    public string? MonitorLastError { get; set; }
    public string? MonitorLastWarning { get; set; }
    public string? BroadcastLastWarning { get; set; }
    public string? MonitorOpenedDevice { get; set; }
    public string? MonitorOpenedDeviceHow { get; set; }
    public string? BroadcastOpenedDevice { get; set; }
    public string? BroadcastOpenedDeviceHow { get; set; }
    public bool MonitorEventSync { get; set; }
    public long MonitorXruns { get; set; }
    public int SampleRate { get; set; }
    public bool BroadcastRoleEnabled { get; set; }
    public bool BroadcastMuted { get; set; }
    public int ObservedAsioBufferSamples { get; set; }
    /// <summary>
    /// The millisecond twins of sample counts are nullable, so a producer can leave them null while
    /// the sample count still carries the value. For example, 256 samples at 48000 Hz is about 5.33
    /// ms.
    /// </summary>
    public double? ObservedAsioBufferMs { get; set; }
    public double? ObservedAsioCallbackIntervalMs { get; set; }
    public double? ObservedAsioCallbackMaxIntervalMs { get; set; }
    public double? ObservedAsioCallbackProcessingMs { get; set; }
    public double? ObservedAsioCallbackProcessingMaxMs { get; set; }
    public long ObservedAsioCallbackDeadlineMissCount { get; set; }
    // ASIO 統計の取得元。true は native pump 由来、false は managed コールバック由来。
    public bool AsioStatsFromNativePump { get; set; }
    public long ObservedAsioWarmupSkippedCallbacks { get; set; }
    public double? ObservedAsioServicePeriodMs { get; set; }
    /// <summary>
    /// This defaults to an empty array, not null, so a length of 0 means no bounds were supplied.
    /// Each entry is a nullable double and may itself be null.
    /// </summary>
    public double?[] AsioIntervalRatioBounds { get; set; } = [];
    public double? ObservedAsioBlocksPerService { get; set; }
    public double? ObservedAsioInputProcessingMs { get; set; }
    public double? ObservedAsioInputProcessingMaxMs { get; set; }
    public long ObservedAsioInputDeadlineMissCount { get; set; }
    public double? ObservedAsioPlaybackProcessingMs { get; set; }
    public double? ObservedAsioPlaybackProcessingMaxMs { get; set; }
    public long ObservedAsioPlaybackDeadlineMissCount { get; set; }
    /// <summary>
    /// Each window object starts as a fresh instance, so it is non-null unless a caller assigns
    /// null. The 10 s and 60 s pairs cover the callback, input and playback phases separately.
    /// </summary>
    public AsioCallbackWindowStats ObservedAsioCallbackRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioCallbackRecent60Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioInputRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioInputRecent60Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioPlaybackRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioPlaybackRecent60Sec { get; set; } = new();
    public AsioCallbackPhaseBreakdown ObservedAsioCallbackPhases { get; set; } = new();
    /// <summary>
    /// The event lists start empty instead of null, so readers can iterate them without checking
    /// first. Nothing here limits their length.
    /// </summary>
    public List<AsioDeadlineMissEventDiagnostics> ObservedAsioDeadlineMissEvents { get; set; } = new();
    public List<AsioCallbackIntervalEventDiagnostics> ObservedAsioIntervalOverEvents { get; set; } = new();
    public List<WasapiLowWaterEventDiagnostics> WasapiLowWaterEvents { get; set; } = new();
    public List<DelayStepEventDiagnostics> DelayStepEvents { get; set; } = new();
    public List<WasapiRenderBurstEventDiagnostics> WasapiRenderBurstEvents { get; set; } = new();
    public bool UseAsio { get; set; }
    public string InputMode { get; set; } = "";
    public string AsioDevice { get; set; } = "";
    public int PlayChannels { get; set; }
    public int MicChannels { get; set; }

    public int SendMixerChannels { get; set; }

    public int InputChannelOffset { get; set; }
    public int OutputChannelOffset { get; set; }
    /// <summary>
    /// Each float volume is paired with a nullable dB double, which may be left null while the
    /// float is still set.
    /// </summary>
    public float AsioMasterVolume { get; set; }
    public double? AsioMasterVolumeDb { get; set; }
    public float WasapiMasterVolume { get; set; }
    public double? WasapiMasterVolumeDb { get; set; }
    /// <summary>
    /// Both settings objects start as new instances, so their own defaults (including the warning
    /// thresholds below) apply until they are replaced.
    /// </summary>
    public ConfiguredBufferSettingsDiagnostics ConfiguredBufferSettings { get; set; } = new();
    public ConfiguredWasapiSettingsDiagnostics ConfiguredWasapiSettings { get; set; } = new();
    public string ProcessPriority { get; set; } = "";
    public bool MicMuted { get; set; }
    public float MicInputLevel { get; set; }
    public bool SendVoiceEnabled { get; set; }
    public bool LocalPlaybackEnabled { get; set; }
    public float SelfMonitorVolume { get; set; }
    public float SelfBroadcastVolume { get; set; }
    public bool SelfOutputMuted { get; set; }
    public bool FecEnabled { get; set; }
    /// <summary>
    /// Both buffer lengths default to -1. Until they are assigned, a reading of -1 is
    /// distinguishable from a real 0 ms.
    /// </summary>
    public double MonitorAllocatedRenderBufferMs { get; set; } = -1;
    public double MonitorAllocatedCaptureBufferMs { get; set; } = -1;
    public string BroadcastBackendKind { get; set; } = "";
    public string BroadcastBackendDisplay { get; set; } = "";
        public string MonitorRoleBackend { get; set; } = "";
}

/// <summary>
/// This mirrors the configured buffer options. Sample counts sit beside nullable millisecond forms,
/// the same way as in AudioDiagnostics.
/// </summary>
public sealed class ConfiguredBufferSettingsDiagnostics
{
    public int JitterBufferSamples     { get; set; }
    public double? JitterBufferMs      { get; set; }
    public int MaxBufferSizeSamples    { get; set; }
    public double? MaxBufferSizeMs     { get; set; }
    public bool   AdaptiveJitter       { get; set; }
    public int AdaptiveMinSamples      { get; set; }
    public double? AdaptiveMinMs       { get; set; }
    public double AdaptiveMultiplier   { get; set; }
    public double MaxJitterWeight      { get; set; }
    public bool   AutoTuneJitter       { get; set; }
    public double AutoTuneTargetUnderrunRate  { get; set; }
    /// <summary>
    /// This property has no initializer, unlike most strings in this file, so it is null until
    /// assigned rather than "".
    /// </summary>
    public string BufferPreset         { get; set; }
    public int BufferAutoExtraMs       { get; set; }
    public bool PlcEnabled             { get; set; }
    public bool UnderrunRepair         { get; set; }
    public bool AggressiveDrain        { get; set; }
    public bool MinimumPeerAsioBuffer  { get; set; }
    public bool AsioSyncDelay          { get; set; }

    /// <summary>警告しきい値: ロスと遅延到着の毎秒件数と割合</summary>
    public double WarnLossPerSec   { get; set; } = 1.0;
    public double WarnLossPercent  { get; set; } = 0.5;
    /// <summary>
    /// The late-arrival thresholds default higher than the loss thresholds: 2.0 per second and 2.0
    /// percent, against 1.0 and 0.5.
    /// </summary>
    public double WarnLatePerSec   { get; set; } = 2.0;
    public double WarnLatePercent  { get; set; } = 2.0;
}

/// <summary>
/// The two buffer sizes are whole milliseconds as ints, and the device name defaults to "" rather
/// than null.
/// </summary>
public sealed class ConfiguredWasapiSettingsDiagnostics
{
    public bool Enabled { get; set; }
    public bool Muted { get; set; }
    public int DriverBufferMs { get; set; }
    public int AppBufferMs { get; set; }
    public string Device { get; set; } = "";
}

/// <summary>
/// 録音残り時間の見積り（容量ベースの推定）。
/// </summary>
public sealed class RecordingStorageDiagnostics
{
    /// <summary>
    /// RemainingSeconds and EstimateAgeMs are nullable, so when no estimate was stored they read
    /// null, not 0. EstimateAvailable and RateMeasured travel alongside them as separate flags.
    /// </summary>
    public bool IsRecording { get; set; }
    public bool EstimateAvailable { get; set; }
    public long FreeBytes { get; set; }

    public double WriteBytesPerSec { get; set; }

    public double PostProcessFactor { get; set; }

    public bool RateMeasured { get; set; }
    public double? RemainingSeconds { get; set; }
    public long? EstimateAgeMs { get; set; }
}

/// <summary>
/// プラグイン挿入（VST ホスト）チェーンの状態。
/// </summary>
public sealed class PluginInsertDiagnostics
{
    /// <summary>適用先</summary>
    public string Point { get; set; } = "mic";
    public bool EnabledInSettings { get; set; }

    /// <summary>
    /// This is a bare int; its values are not defined in this class.
    /// </summary>
    public int FailPolicy { get; set; }

    public List<string> Plugins { get; set; } = [];

    /// <summary>native 側が使える状態か</summary>
    public bool NativeAvailable { get; set; }

    public bool HostRunning { get; set; }

    /// <summary>チェーン全体の準備ができたか</summary>
    public bool ChainReady { get; set; }

    public int LatencySamples { get; set; }
    public double LatencyMs { get; set; }
    public bool GaveUp { get; set; }
    public string LastExitCode { get; set; } = "";

    /// <summary>
    /// This is unsigned, so it can never read negative; it wraps to 0 after 4294967295.
    /// </summary>
    public uint Restarts { get; set; }

    public long ProcessedBlocks { get; set; }

    public long Timeouts { get; set; }
    public long Stalls { get; set; }
    public long NotReadyBlocks { get; set; }
    public double HostMaxProcessMs { get; set; }
    public double MaxWaitMs { get; set; }
    public uint MxcsrRestored { get; set; }
    public uint FailedBlocks { get; set; }
    /// <summary>
    /// The list starts empty and can hold any number of entries, with no link enforced here to the
    /// length of Plugins.
    /// </summary>
    public List<string> SlotErrors { get; set; } = [];

    public string LastError { get; set; } = "";
}

/// <summary>ノイズ抑制器の状態。</summary>
public sealed class MicNoiseSuppressorDiagnostics
{
    public bool EnabledInSettings { get; set; }

    /// <summary>抑制の強さ。</summary>
    public int Strength { get; set; }

    /// <summary>抑制量〔dB〕。</summary>
    public float ReductionDb { get; set; }

    /// <summary>native DLL が使える状態か。</summary>
    public bool NativeAvailable { get; set; }

    /// <summary>準備済みか。</summary>
    public bool Prepared { get; set; }

    /// <summary>処理を通っているか。</summary>
    public bool Processing { get; set; }

    /// <summary>ノイズの学習中か。</summary>
    public bool Learning { get; set; }

    /// <summary>学習されたノイズフロア〔dBFS〕。</summary>
    public float NoiseFloorDb { get; set; }

    /// <summary>実際に適用中の抑制量〔dB〕。</summary>
    public float AppliedReductionDb { get; set; }

    /// <summary>処理しているチャンネル数。</summary>
    public int Channels { get; set; }

    /// <summary>
    /// Comparing MaxProcessMs with BudgetMs below shows whether the worst recorded block exceeded
    /// the per-block budget. For example, a budget of 10 and a maximum of 12 is 2 ms over.
    /// </summary>
    public long ProcessedBlocks { get; set; }
    public double MaxProcessMs { get; set; }
    public double LastProcessMs { get; set; }

    /// <summary>1 ブロック分の時間予算。</summary>
    public double BudgetMs { get; set; }

    /// <summary>ノイズの再学習回数。</summary>
    public uint RelearnCount { get; set; }
}

/// <summary>マイク自動調整の算出結果。</summary>
public sealed class MicAutoSetupDiagnostics
{
    public string AppliedAt { get; set; } = "";
    public string Style { get; set; } = "";
    /// <summary>実施しなかった段の名前（カンマ区切り）。</summary>
    public string SkippedStages { get; set; } = "";
    /// <summary>設定値が変わった段の名前（カンマ区切り）</summary>
    public string ChangedSinceStages { get; set; } = "";
    public double? NoiseFloorDryDb { get; set; }
    // 発話のレベル分布
    public double? L10Db { get; set; }
    public double? L50Db { get; set; }
    public double? L95Db { get; set; }
    public double? F0LowHz { get; set; }
    public double? SibilanceDb { get; set; }
    /// <summary>出力側で測った L50。</summary>
    public double? OutputL50Db { get; set; }
}

/// <summary>声変換の状態。</summary>
public sealed class VoiceChangerDiagnostics
{
    /// <summary>設定の有効化スイッチ</summary>
    public bool EnabledInSettings { get; set; }

    /// <summary>処理が働いているか</summary>
    public bool IsActive { get; set; }

    /// <summary>native 変換器が使えるか</summary>
    public bool NativeUsable { get; set; }

    /// <summary>ピッチ（半音）</summary>
    public float PitchSemitones { get; set; }

    /// <summary>フォルマント（半音）</summary>
    public float FormantSemitones { get; set; }

    public float VoiceSensitivity { get; set; }

    public int ResponseMode { get; set; }

    public int AnalysisBlockSize { get; set; }

    public int VoiceRange { get; set; }

    public bool AperiodicGate { get; set; }

    public float EpochVeto { get; set; }

    /// <summary>
    /// This is a ratio held as a double, read against the count of observed blocks that follows.
    /// </summary>
    public double PitchBelowRangeRatio { get; set; }

    public long PitchObservedBlocks { get; set; }

    public int EffectiveVoiceRange { get; set; }

    public bool DrySuppression { get; set; }
    public int LatencySamples { get; set; }
    public double LatencyMs { get; set; }
    public long ProcessedBlocks { get; set; }
    public long SilencedBlocks { get; set; }
    public long FailedBlocks { get; set; }
    public long OverBudgetBlocks { get; set; }
    public double MaxProcessMs { get; set; }

    /// <summary>1 ブロック分の時間予算</summary>
    public double LastBudgetMs { get; set; }

    public long GateVoiceSamples { get; set; }
    public long GateSilencedSamples { get; set; }
    public double GateVoiceSeconds { get; set; }
    /// <summary>
    /// The silenced ratio is stored beside the raw sample counts; this class does not compute it
    /// from them.
    /// </summary>
    public double GateSilencedRatio { get; set; }
    public long GateSilencedEvents { get; set; }

    /// <summary>
    /// This defaults to "managed". LastActivity defaults to -1, which separates "never set" from
    /// any real non-negative value.
    /// </summary>
    public string Source { get; set; } = "managed";
    public int LastActivity { get; set; } = -1;

    public string NativeFailureReason { get; set; } = "";
}

/// <summary>
/// モニターの回線別ドロップ診断。経路が無い ("none") ときは null を返す。
/// </summary>
public sealed class MonitorWasapiDropoutDiagnostics
{
    /// <summary>
    /// A Path of exactly "none" is the case that From turns into a null result.
    /// </summary>
    public string Path { get; set; } = "";

    public long RenderDryEvents { get; set; }

    public long CaptureStarvations { get; set; }

    /// <summary>render コールバック間隔の最大 (ms)</summary>
    public double MaxRenderGapMs { get; set; }

    public int RenderBufferFrames { get; set; }

    /// <summary>
    /// This returns null when the source Path equals "none", and otherwise copies the five fields
    /// one by one. The == test is an exact, case-sensitive string comparison, so a Path such as
    /// "None" is copied rather than dropped.
    /// </summary>
    internal static MonitorWasapiDropoutDiagnostics? From(AudioEngine.MonitorWasapiDropouts d) =>
        d.Path == "none" ? null : new MonitorWasapiDropoutDiagnostics
        {
            Path = d.Path,
            RenderDryEvents = d.RenderDryEvents,
            CaptureStarvations = d.CaptureStarvations,
            MaxRenderGapMs = d.MaxRenderGapMs,
            RenderBufferFrames = d.RenderBufferFrames,
        };
}

/// <summary>
/// 放送の回線別ドロップ診断。経路が無い ("none") ときは null を返す。
/// </summary>
public sealed class BroadcastDropoutDiagnostics
{
    public string Path { get; set; } = "";
    public string Sink { get; set; } = "";
    public long DropoutEvents { get; set; }

    public long DropoutFrames { get; set; }

    public double MaxGapMs { get; set; }
    public int BufferFrames { get; set; }
    public long Blocks { get; set; }

    /// <summary>
    /// This works like MonitorWasapiDropoutDiagnostics.From but copies seven fields, including Sink
    /// and Blocks. It returns null only when Path is exactly "none".
    /// </summary>
    internal static BroadcastDropoutDiagnostics? From(AudioEngine.BroadcastDropouts d) =>
        d.Path == "none" ? null : new BroadcastDropoutDiagnostics
        {
            Path = d.Path,
            Sink = d.Sink,
            DropoutEvents = d.DropoutEvents,
            DropoutFrames = d.DropoutFrames,
            MaxGapMs = d.MaxGapMs,
            BufferFrames = d.BufferFrames,
            Blocks = d.Blocks,
        };
}

/// <summary>
/// StreamCount is a separate property and is not derived from Streams.Count here, so the two can
/// differ if they are set independently.
/// </summary>
public sealed class MixerDiagnostics
{
    public bool Exists { get; set; }
    public string Name { get; set; } = "";
    public int Channels { get; set; }
    public int FrameBoundaryPopCount { get; set; }
    public List<StreamDiagnostics> Streams { get; set; } = [];

    public int StreamCount { get; set; }
    public long ReadCalls { get; set; }
    public long LastReadAgeMs { get; set; }
}

public sealed class StreamDiagnostics
{
        /// <summary>
        /// 受信キューと jitter の値が一貫したスナップショットから取られたか。
        /// </summary>
    public bool ManagedValuesFrozen { get; set; }

    public string Name { get; set; } = "";
    public int Channels { get; set; }
    /// <summary>
    /// Each queue, jitter, delay and target value comes as a sample count plus a nullable
    /// millisecond form.
    /// </summary>
    public int ObservedQueueSamples { get; set; }
    public double? ObservedQueueMs { get; set; }
    public int EffectiveJitterBufferSamples { get; set; }
    public double? EffectiveJitterBufferMs { get; set; }
    public int ConfiguredDelaySamples { get; set; }
    public double? ConfiguredDelayMs { get; set; }
    public int TargetQueueSamples { get; set; }
    public double? TargetQueueMs { get; set; }
    public bool QueueServoEnabled { get; set; }
    /// <summary>
    /// The maximum servo correction is in parts per million. For example, 50 ppm at 48000 Hz is 2.4
    /// samples per second.
    /// </summary>
    public int QueueServoMaxPpm { get; set; }
    public double QueueServoErrorSamples { get; set; }
    public bool DelayAdjustmentPending { get; set; }
    public long DelayStepDropCount { get; set; }
    public long DelayStepDropSamples { get; set; }
    public long DelayStepRebufferCount { get; set; }

    /// <summary>null は「観測できなかった」を意味する。</summary>
    public long? ObservedLastUpdateAgeMs { get; set; }
    public long TotalBytes { get; set; }
    public long ObservedPacketsReceived { get; set; }
    public long Underruns { get; set; }
    public long Overruns { get; set; }
    public bool IsBuffering { get; set; }
    public bool IsMuted { get; set; }
    public float Volume { get; set; }
    /// <summary>
    /// The smoothed and maximum jitter values are plain doubles in milliseconds, with no nullable
    /// form.
    /// </summary>
    public double SmoothedJitterMs { get; set; }
    public double MaxJitterMs { get; set; }
    public bool Adaptive { get; set; }
    public int AdaptiveMinSamples { get; set; }
    public float AdaptiveMultiplier { get; set; }
    public int AdaptiveTargetSamples { get; set; }
    public bool AutoTuneEnabled { get; set; }
    public int AutoTuneExtraSamples { get; set; }
    public bool PlcEnabled { get; set; }
    public long RepairCount { get; set; }
    public long LateDropCount { get; set; }
    public int SkipSamplesDebt { get; set; }
    public bool PlcAutoSuspended { get; set; }
    public long PlcAutoSuspendCount { get; set; }
    /// <summary>
    /// This is an int, unlike the long counters around it.
    /// </summary>
    public int LastSeqCounter { get; set; }
    public long SeqSkipCount { get; set; }
    public long SeqReorderCount { get; set; }
    public long FecRecoveredCount { get; set; }

    public long EnqueueDrainCount { get; set; }

    public long EnqueueDrainSamples { get; set; }
    public long HardQueueDropCount { get; set; }
    public long HardQueueDropSamples { get; set; }
    public long SoftDrainCount { get; set; }
    public long SoftDrainSamples { get; set; }
    public long LowWaterTripCount { get; set; }
    public long LowWaterGuardReadCount { get; set; }
    public long LastLowWaterTripAgeMs { get; set; }
    public long LastPopAgeMs { get; set; }
    public long StreamPopCount { get; set; }
    public int LastTripRequestSamples { get; set; }
    public int LastTripQueueSamples { get; set; }
    public int LastTripLowWaterSamples { get; set; }
    public double LastTripEnqueueGapMs { get; set; }
    public double MaxEnqueueGapMs { get; set; }
    public long TotalEnqueuedSamples { get; set; }
    public long TotalReadRequestedSamples { get; set; }
    /// <summary>
    /// The 60 s drift comes with its own validity flag. For example, a drift of 100 ppm over 60 s
    /// amounts to 6 ms.
    /// </summary>
    public double DriftPpm60s { get; set; }
    public bool DriftValid60s { get; set; }
    public long SoftFillCount { get; set; }
    public long SoftFillSamples { get; set; }
    public long DebtCancelCount { get; set; }

}
