/*
 * Loads, caches and saves the application's settings as one XML document, built by XmlSerializer
 * from the public fields of AppSetting and its nested setting classes. Instance loads lazily under
 * a shared lock. SetSettingDirOverride changes the folder and drops the cached object, so it
 * belongs before the first read. Load tries the main file, then the AtomicFile backup, then
 * defaults, and records the outcome in static status properties that later saves check.
 * RequestSave restarts a one-shot timer, so a burst of requests ends in one write through
 * FlushPendingSave, which also serves a final write at exit. The nested classes carry field
 * initializers, and those values remain whenever an element is absent from the file.
 */
using System.Xml;
using System.Xml.Serialization;

namespace PribeZa;

/// <summary>
/// The settings store: one XML file (AppSetting.xml) in the settings folder. The folder is
/// LocalAppData\LansaNor unless --config-dir names another one. Saved through AtomicFile (the
/// previous version stays as .bak); a broken file is restored from the .bak or, failing that,
/// the run starts with defaults and saves nothing (LastLoadFailed).
/// </summary>
public partial class AppSetting
{
    /// <summary>
    /// SettingFilePath joins this name to CurrentSettingDir, and AtomicFile.BackupPathFor derives
    /// the backup name from that full path, so renaming this constant also moves where the backup
    /// is looked for.
    /// </summary>
    public const string FileName = "AppSetting.xml";
    /// <summary>
    /// Each RequestSave restarts the countdown, so with 500 ms, requests at 0, 200 and 400 ms
    /// produce a single write at about 900 ms.
    /// </summary>
    private const int SaveDebounceMs = 500;

    /// <summary>
    /// Outcome of the most recent Load. Ok covers both a clean read and a missing file;
    /// RestoredFromBackup and FellBackToDefaults are set in Load's recovery path.
    /// </summary>
    public enum LoadRecoveryKind { Ok, RestoredFromBackup, FellBackToDefaults, MigratedLiveVst }

    /// <summary>
    /// A single lock guards instance, settingDirOverride and saveTimer, and it serializes
    /// SaveChecked. Instance, SetSettingDirOverride, RequestSave and FlushPendingSave all take it.
    /// </summary>
    private static readonly object sync = new();
    /// <summary>
    /// Null until Instance first loads, and set back to null by SetSettingDirOverride so the next
    /// read loads from the new folder.
    /// </summary>
    private static AppSetting? instance;
    private static string? settingDirOverride;
    /// <summary>
    /// Created by RequestSave. A non-null value means a write is pending; FlushPendingSave disposes
    /// it and clears it again.
    /// </summary>
    private static Timer? saveTimer;

    public static AppSetting Instance
    {
        get
        {
            // Load runs inside the lock, so simultaneous first reads load the file only once.
            // Later reads return the cached object even if the file changes on disk.
            lock (sync) return instance ??= Load();
        }
    }

    /// <summary>
    /// Default location, under the current user's local application data folder.
    /// </summary>
    public static string DefaultSettingDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LansaNor");

    /// <summary>
    /// When an override is set it is already a full path, because SetSettingDirOverride stores the
    /// result of Path.GetFullPath.
    /// </summary>
    public static string CurrentSettingDir => settingDirOverride ?? DefaultSettingDir;

    public static string SettingFilePath => Path.Combine(CurrentSettingDir, FileName);

    /// <summary>True when --config-dir chose a folder other than the default one.</summary>
    public static bool UsesSeparateSettingDir => settingDirOverride != null;

    /// <summary>The last load found a broken file and no usable backup: nothing is saved this run.</summary>
    public static bool LastLoadFailed { get; private set; }

    /// <summary>The last load found no settings file (first run).</summary>
    public static bool LoadedWithoutFile { get; private set; }

    /// <summary>
    /// Load resets this property and the three status properties beside it at its start, so they
    /// always describe the latest load only.
    /// </summary>
    public static LoadRecoveryKind LoadRecovery { get; private set; }

    /// <summary>Where the broken file was kept aside, or null.</summary>
    public static string? BrokenSettingPath { get; private set; }

    /// <summary>Chooses the settings folder (--config-dir). Must run before Instance is first read.</summary>
    public static void SetSettingDirOverride(string dir)
    {
        lock (sync)
        {
            // Blank or whitespace input clears the override and returns to the default folder. Any
            // other input is made absolute against the process's working directory, so a relative
            // "cfg" becomes a folder under that directory.
            settingDirOverride = string.IsNullOrWhiteSpace(dir) ? null : Path.GetFullPath(dir);
            // Dropping the cache makes the next Instance read load from the new folder. An object
            // obtained earlier still saves to SettingFilePath, which now points into the new
            // folder as well.
            instance = null;
        }
    }

    private static XmlSerializer? serializer;
    /// <summary>
    /// Built on first use, then reused by every ReadFile and SaveChecked call.
    /// </summary>
    private static XmlSerializer Serializer => serializer ??= new XmlSerializer(typeof(AppSetting));

    /// <summary>Reads the settings file of the current folder (defaults when there is none).</summary>
    public static AppSetting Load()
    {
        // The path is read once, so the read, the broken-file copy and the backup lookup all refer
        // to the same folder.
        string path = SettingFilePath;
        LastLoadFailed = false;
        LoadedWithoutFile = false;
        LoadRecovery = LoadRecoveryKind.Ok;
        BrokenSettingPath = null;
        // A missing file means a first run. The result is defaults with LoadedWithoutFile set,
        // LastLoadFailed left false and LoadRecovery left Ok, so the first save creates the file.
        if (!File.Exists(path))
        {
            LoadedWithoutFile = true;
            return new AppSetting();
        }
        try
        {
            // Any exception here, from opening the file, malformed XML or an unexpected root
            // element, drops to the catch and continues into the recovery steps below.
            var loaded = ReadFile(path);
            // NormalizeMemberCardModes runs inside the try, so an exception it throws also sends
            // the load into recovery.
            loaded.sessionSetting.NormalizeMemberCardModes();
            return loaded;
        }
        catch (Exception ex)
        {
            AppLog.Warn("AppSetting", "load failed: " + path, ex);
        }
        // Keep the broken file aside so the user (or support) can look at it.
        try
        {
            // The suffix is local time to the second. Failures in different seconds each keep
            // their own copy; a second failure within the same second overwrites the earlier copy,
            // because overwrite is true.
            BrokenSettingPath = path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(path, BrokenSettingPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Cleared when the copy fails, so callers never get a path to a file that was not
            // written.
            BrokenSettingPath = null;
            AppLog.Warn("AppSetting", "could not keep the broken file", ex);
        }
        // The backup is the previously saved version kept by AtomicFile. It is only consulted
        // after the main file has failed.
        string backup = AtomicFile.BackupPathFor(path);
        if (File.Exists(backup))
        {
            try
            {
                // With a readable backup, LastLoadFailed stays false, so the next save replaces
                // the broken main file with these restored values. The broken content was already
                // copied aside above.
                var restored = ReadFile(backup);
                LoadRecovery = LoadRecoveryKind.RestoredFromBackup;
                return restored;
            }
            catch (Exception ex)
            {
                AppLog.Warn("AppSetting", "backup load failed: " + backup, ex);
            }
        }
        // Both the file and its backup failed. The result is defaults, and LastLoadFailed makes
        // SaveChecked return at once for the rest of the run, so neither file on disk is touched.
        LastLoadFailed = true;
        LoadRecovery = LoadRecoveryKind.FellBackToDefaults;
        return new AppSetting();
    }

    /// <summary>
    /// Opens the file read-only and deserializes it with the shared serializer. The using
    /// declarations dispose the reader and the stream on return or on exception, and XmlSerializer
    /// reports content errors as InvalidOperationException, which Load catches.
    /// </summary>
    private static AppSetting ReadFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = XmlReader.Create(stream);
        return (AppSetting)Serializer.Deserialize(reader)!;
    }

    /// <summary>Writes the settings now; a failure is logged, not thrown.</summary>
    public void Save()
    {
        // Wraps SaveChecked for callers that must not fail, such as the timer callback. Any
        // exception is logged and discarded.
        try { SaveChecked(); }
        catch (Exception ex) { AppLog.Warn("AppSetting", "save failed", ex); }
    }

    /// <summary>Writes the settings now and throws when the file cannot be written.</summary>
    public void SaveChecked()
    {
        // A run that fell back to defaults must not overwrite the user's (broken) file.
        if (LastLoadFailed) return;
        // Serializing and writing under the shared lock keeps two saves from interleaving writes
        // to one file. It also keeps SetSettingDirOverride from changing the path partway through
        // a save.
        lock (sync)
        {
            // Serializing into memory first means a serializer exception leaves the file on disk
            // untouched, and AtomicFile receives only complete bytes.
            var ms = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark. The writer must be disposed at the
            // end of this using statement before ToArray, so its buffered output reaches the
            // stream.
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) }))
                Serializer.Serialize(writer, this);
            // The path is evaluated at write time, so it follows the folder that is current now,
            // not the one the object was loaded from.
            AtomicFile.WriteAllBytes(SettingFilePath, ms.ToArray());
        }
    }

    /// <summary>Asks for a save soon; several requests in a short time give one write.</summary>
    public static void RequestSave()
    {
        lock (sync)
        {
            // The timer is created once in an idle state (due time Infinite) and then reused. Its
            // callback runs on a thread-pool thread and calls FlushPendingSave.
            saveTimer ??= new Timer(_ => FlushPendingSave(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the due time back by the full delay. An Infinite period makes the
            // timer fire only once.
            saveTimer.Change(SaveDebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>Writes a requested save now (on exit).</summary>
    public static void FlushPendingSave()
    {
        AppSetting? current;
        lock (sync)
        {
            // With no timer, nothing has been requested since the last flush, so a call at exit
            // writes nothing.
            if (saveTimer == null) return;
            // The timer is disposed and cleared before the write. A RequestSave arriving during
            // the write therefore creates a new timer and gets its own later write.
            saveTimer.Dispose();
            saveTimer = null;
            // The instance is captured under the lock, but Save runs outside it because
            // SaveChecked takes the lock itself. If the cache was dropped by
            // SetSettingDirOverride, current is null and nothing is written.
            current = instance;
        }
        current?.Save();
    }

    /// <summary>
    /// XmlSerializer writes each public field as a child element named after the field. Renaming a
    /// field makes existing files lose that value, which then reads back as its initializer.
    /// </summary>
    public SessionSetting sessionSetting = new();
    public AsioSetting asioSetting = new();
    public AppAudioSetting appAudioSetting = new();
    public WorldClientSetting worldClientSetting = new();
    public LyricsStagingPickerSetting lyricsStagingPicker = new();
    public PlayListSetting playListSetting = new();
    public BgmFollowSetting bgmFollowSetting = new();
    public UiSetting uiSetting = new();
    public RecordingSetting recordingSetting = new();
    public SfxSetting sfxSetting = new();
    public MetronomeSetting metronomeSetting = new();
    public NetworkSetting networkSettingSetting = new();
    public OutputSetting outputSetting = new();
    public BgmSetting bgmSetting = new();
    /// <summary>
    /// Both fields share the RoleAudioSetting type but are stored as separate elements with
    /// independent values.
    /// </summary>
    public RoleAudioSetting broadcastAudioSetting = new();
    public ChimeSetting chimeSetting = new();
    public CloudSetting cloudSetting = new();
    public DebugSetting debugSetting = new();
    public EffectItemSetting effectItemSetting = new();
    public EffectPresetSetting effectPresetSetting = new();
    public McpSetting mcpSetting = new();
    /// <summary>
    /// Second instance of RoleAudioSetting; its element name monitorAudioSetting keeps it apart
    /// from broadcastAudioSetting in the file.
    /// </summary>
    public RoleAudioSetting monitorAudioSetting = new();
    public MvLyricsPaletteSetting mvLyricsPaletteSetting = new();
    public int nativeReturnPromptAsked;
    public UserSetting userSetting = new();
    public WasapiSetting wasapiSetting = new();

    public partial class AppAudioSetting
    {
        public bool allModePeersConfirmed;
        public List<string> apps = new();
        public bool enabled;
        public string mode = "Selected";
        public int playLinkClickX;
        public int playLinkClickY;
        /// <summary>
        /// XmlSerializer omits string fields that are null when writing, so strings without an
        /// initializer come back as null after a reload rather than empty.
        /// </summary>
        public string playLinkKey;
        public string playLinkWindowTitle;
        public bool toBroadcast;
        public bool toMonitor;
        public bool toPeers;
        public float volume = 1f;
    }

    public partial class AsioSetting
    {
        public bool allowDeviceRateConversion;
        public bool allowManagedAudioFallback;
        public string asioDeviceName;
        public string audioInputMode;
        public int deviceSampleRate;
        public int inputChannelOffset;
        public int micChannels = 1;
        public double nativeBgmLookaheadMs = 20;
        public double nativeHostMixCushionMs;
        public int outputChannelOffset;
        public int playChannels = 2;
        /// <summary>
        /// Used whenever the file has no sampleRate element, including a file written before the
        /// field existed.
        /// </summary>
        public int sampleRate = 48000;
        public int sendMixerChannels = 1;
        public bool skipManagedPeerDuplicate;
        public bool useAsio;
        public bool useNativeAudioCore;
        public bool useNativeMonitorPath;
        public bool useNativePeerMix;
        public bool useNativePeerPath;
        public bool useNativeSendPath;
        public bool useNativeTestPump;
        public bool useNativeVstStems;
        public bool useNativeWasapiMonitor;
    }

    /// <summary>
    /// Enum fields are stored by member name, for example Auto as "Auto". Renaming a member makes
    /// older files fail to deserialize, which sends Load into recovery.
    /// </summary>
    public enum AudioPreset { A, Auto, B, C, D }

    public partial class AvatarLibraryEntry
    {
        public string id;
        public string name;
        public string vrmId;
    }

    public partial class AvatarOverlaySetting
    {
        public string activeAvatarId;
        /// <summary>
        /// Entries are written in list order and read back in the same order.
        /// </summary>
        public List<AvatarLibraryEntry> avatars = new();
        public bool dimWhenSilent;
        public bool enabled;
        public bool showNameLabel;
        public bool tipShown;
    }

    public partial class BgmFollowSetting
    {
        public bool acceptFollow;
        public float bgmRatio = 1f;
        public bool followEnabled;
        public bool offerCurrentSong;
        public string offerRightsConfirmedAt;
        public int offerRightsVersion;
        public bool receiveOfferedSong;
        public List<string> searchFolders = new();
        public bool separateBgm;
    }

    public partial class EffectItemSetting
    {
        /// <summary>
        /// Plain list of strings. Duplicates are stored as they are, since nothing here filters
        /// them.
        /// </summary>
        public List<string> pinnedEffects = new();
    }

    public partial class LyricsStagingPickerSetting
    {
        public PickerWindow effectWindow = new();
        public PickerWindow fontWindow = new();
        public List<string> recentEffects = new();
        public List<string> recentFonts = new();

        public partial class PickerWindow
        {
            /// <summary>
            /// All placement values default to 0 and false when absent from the file.
            /// </summary>
            public int dpi;
            public int dy;
            public int gap;
            public int height;
            public bool keepOpen;
            public bool placed;
            public bool rightSide;
            public int width;
        }
    }

    public partial class MetronomeSetting
    {
        /// <summary>
        /// Defaults that apply when the file has no metronome values: 4 beats per bar at 120 beats
        /// per minute.
        /// </summary>
        public int beatsPerBar = 4;
        public int bpm = 120;
        public bool outputBroadcast;
        public bool outputMonitor = true;
        public bool outputOthers;
        public float volume = 0.5f;
    }

    public partial class MvLyricsPaletteSetting
    {
        public string layout;
        public List<string> pinnedEffects = new();
        public List<string> pinnedFonts = new();
    }

    public partial class NetworkSetting
    {
        public bool forceIPv4;
        public string lobbyAddress = "127.0.0.1";
        public string lobbyAddressV6;
        public int port = 7000;
    }

    public partial class OutputSetting
    {
        public bool asioMasterMuted;
        public float asioMasterVolume = 1f;
        public bool wasapiMasterMuted;
        public float wasapiMasterVolume = 1f;
    }

    public partial class PlayListSetting
    {
        public bool autoRecord;
        public string currentPlaylistId;
        public string defaultPlaylistId;
        public double fadeOutSeconds = 3;
        public bool guideMonitorEnabled;
        /// <summary>
        /// Each entry pairs a songPath with a guidePath and an offset in seconds. The list keeps
        /// whatever order it was saved in.
        /// </summary>
        public List<GuidePairEntry> guidePairs = new();
        public float guideVolume = 1f;
        public string importAudioRoot;
        public string lastExportFolder;
        public string lastOpenedFilePath;
        public bool metronomeLastEnabled;
        public bool metronomeLastSelfOnly;
        public float metronomeLastVolume = 0.5f;
        public List<MetronomeSongEntry> metronomeSongs = new();
        public float monitorMainVolume = 1f;
        public List<string> playlistOrder = new();
        public bool rememberVolumePerSong;
        public bool repeat;
        public bool sequentialPlay;
        public bool showPlaylist;
        public List<string> songs = new();
        public List<SongVolumeEntry> songVolumes = new();

        public partial class GuidePairEntry
        {
            public string guidePath;
            public double offsetSec;
            public string songPath;
        }

        public partial class MetronomeSongEntry
        {
            /// <summary>
            /// Initialized so a song entry from the file without a metronome element still has a
            /// usable object rather than null.
            /// </summary>
            public SongMetronome metronome = new();
            public string songPath;
        }

        public partial class SongVolumeEntry
        {
            public int keySemitones;
            public string path;
            public bool repeat;
            /// <summary>
            /// Defaults of 100 percent speed, volume 1 and no key shift apply when an entry lacks
            /// these elements.
            /// </summary>
            public int speedPercent = 100;
            public float volume = 1f;
        }
    }

    public partial class QuickControlPanelSetting
    {
        public bool bgmPlayPause;
        public bool bgmStop;
        public bool defaultPinApplied;
        public bool fadeOut;
        public bool memberList;
        public bool micMute;
        public bool nextSong;
        public bool playIn5;
        public bool previousSong;
        public bool record;
        public bool reverb;
    }

    public partial class RecordingSetting
    {
        public int encodeBitrateKbps = 192;
        public string fileFormat = "wav";
        public string fileNameDateFormat;
        public bool fileNameIncludeRoom;
        public bool fileNameIncludeSong;
        public bool fileNameIncludeSource;
        public string fileNamePrefix;
        public string folderPath;
        public bool multiTrack;
        public bool restoreOriginalSpeed;
        public string source = "Auto";
        public bool writeDiagnosticsSidecar;
    }

    public partial class RoleAudioSetting
    {
        /// <summary>
        /// Nested objects are initialized, so a role read from a file lacking asio, wasapi, Obs or
        /// Rtmp elements still has non-null parameter objects.
        /// </summary>
        public RoleAsioParams asio = new();
        public string backend;
        public bool enabled;
        public bool syncDelay;
        public RoleWasapiParams wasapi = new();
        public ObsSetting Obs = new();
        public RtmpSetting Rtmp = new();

        public partial class ObsSetting
        {
            public string channel;
            public bool guideCompleted;
        }

        public partial class RtmpSetting
        {
            public int aacBitrate;
            /// <summary>
            /// Nullable bool gives three stored states. An absent element reads as null, which
            /// differs from an explicit false.
            /// </summary>
            public bool? blackVideo;
            public bool publishConfirmed;
            public bool autoPublish;
            public string service;
            public string url;
        }
    }

    public partial class RoleWasapiParams
    {
        /// <summary>
        /// Defaults of 10 for both buffer fields apply when the file lacks them.
        /// </summary>
        public int bufferMs = 10;
        public string captureDeviceName;
        public bool exclusiveMode;
        public string renderDeviceName;
        public int appBufferMs = 10;
        public string captureDeviceId;
        public string renderDeviceId;
    }

    public partial class SessionSetting
    {
        public bool adaptiveJitter;
        public int adaptiveMinSamples;
        public double adaptiveMultiplier = 1.0;
        public bool aggressiveDrain;
        public bool asioSyncDelay;
        public bool autoTuneJitter;
        public double autoTuneTargetUnderrunRate = 0.01;
        public bool autoTuneUseGuard;
        public PeerChannelStrip broadcastMasterStrip = new();
        public PluginInsertSetting broadcastOutPluginInsert = new();
        public int broadcastReceiveBufferMs = 100;
        public bool broadcastUsesMonitorMasterStrip;
        public int bufferAutoExtraMs;
        public bool bufferAutoNoticeNever;
        /// <summary>
        /// An absent element leaves DateTime's default minimum value, which lies before any current
        /// time.
        /// </summary>
        public DateTime bufferAutoNoticeSnoozeUntilUtc;
        public string bufferPreset = "B";
        public int drainMode;
        public bool fecEnabled;
        public bool isLocalPlayback;
        public bool isSendVoice;
        public int jitterBufferSize = 960;
        public int maxBufferSize = 4800;
        public double maxJitterWeight = 1.0;
        public bool memberIndividualFxEnabled;
        public bool memberIndividualFxModeInitialized;
        public PeerChannelStrip micChannelStrip = new();
        public bool micMuted;
        public NoiseSuppressorSetting micNoiseSuppressor = new();
        public int micOffsetMs;
        public PluginInsertSetting micPluginInsert = new();
        public float micReverbSendToMonitor;
        public VoiceChangerSetting micVoiceChanger = new();
        public float micVolume = 1f;
        public bool minimumPeerAsioBuffer;
        public PeerChannelStrip monitorMasterStrip = new();
        public PluginInsertSetting monitorOutPluginInsert = new();
        public ReverbSetting monitorReverb = new();
        public string monitorSyncMode = "Full";
        public List<PeerBufferOverrideEntry> peerBufferOverrides = new();
        public bool peerBufferRequestAutoAcceptFromOwner;
        public bool peerBufferRequestAutoAcceptFromSyncReference;
        public int peerBufferRequestPolicy;
        public List<PeerChannelStrip> peerChannelStrips = new();
        public List<PeerDelayCorrectionEntry> peerDelayCorrections = new();
        public bool plcEnabled;
        public int predictiveBufferMode;
        public string processPriority;
        public float selfBroadcastVolume = 1f;
        public bool selfBroadcastVolumeInitialized;
        public PeerChannelStrip selfMonitorChannelStrip = new();
        public bool selfMonitorMuted;
        public float selfMonitorVolume = 1f;
        public PeerChannelStrip sendMasterStrip = new();
        public PluginInsertSetting sendOutPluginInsert = new();
        public ReverbSetting sendReverb = new();
        public bool sendUsesMonitorMasterStrip;
        public bool separateMonitorBroadcastMemberVolume;
        public bool speakerListening;
        public bool syncAutoBgmReference;
        public string syncClockModel;
        public bool syncFeatureEnabled;
        public string syncReferenceMode;
        public string syncReferencePeerName;
        public bool underrunRepair;
        public int vstReturnBufferMs = 20;
        public double warnLatePercent = 5;
        public double warnLatePerSec = 5;
        public double warnLossPercent = 5;
        public double warnLossPerSec = 5;
        public bool wasapiSyncDelay;

        public partial class NoiseSuppressorSetting
        {
            public bool enabled;
            public int strength = 1;
        }

        public partial class PeerChannelStrip
        {
            /// <summary>
            /// Every parameter is read from its own element. A strip from an older file keeps the
            /// initializer value for any parameter it does not contain.
            /// </summary>
            public float broadcastVolume = 1f;
            public float compAttackMs = 10f;
            public bool compEnabled;
            public float compKneeDb = 6f;
            public float compMakeupDb;
            public float compRatio = 3f;
            public float compReleaseMs = 100f;
            public float compThresholdDb = -18f;
            public float deEsserAttackMs = 1f;
            public bool deEsserEnabled;
            public float deEsserFreqHz = 6000f;
            public bool deEsserListen;
            public float deEsserRangeDb = 10f;
            public float deEsserRatio = 4f;
            public float deEsserReleaseMs = 50f;
            public float deEsserThresholdDb = -30f;
            public bool delayEnabled;
            public float delayFeedback = 0.3f;
            public float delayHighCutHz = 8000f;
            public float delayHpfHz = 100f;
            public float delayLowCutHz = 100f;
            public float delayLpfHz = 8000f;
            public float delayMix = 0.25f;
            public bool delayPingPong;
            public float delayTimeMs = 300f;
            public float enhancerAmount = 0.3f;
            public float enhancerCharacter = 0.5f;
            public bool enhancerEnabled;
            public float enhancerFreqHz = 3000f;
            public bool enhancerListen;
            public bool eqEnabled;
            public float gateAttackMs = 1f;
            public bool gateEnabled;
            public float gateHoldMs = 50f;
            public float gateHysteresisDb = 3f;
            public float gateRangeDb = 40f;
            public float gateReleaseMs = 100f;
            public float gateThresholdDb = -50f;
            public float highFreq = 8000f;
            public float highFreqHz = 8000f;
            public float highGain;
            public float highGainDb;
            public float hpfHz;
            public float limitAttackMs = 1f;
            public float limitCeilingDb = -1f;
            public float limiterAttackMs = 1f;
            public float limiterCeilingDb = -1f;
            public bool limiterEnabled;
            public float limiterReleaseMs = 50f;
            public float limitReleaseMs = 50f;
            public float lowFreq = 100f;
            public float lowFreqHz = 100f;
            public float lowGain;
            public float lowGainDb;
            public float mid1Freq = 500f;
            public float mid1FreqHz = 500f;
            public float mid1Gain;
            public float mid1GainDb;
            public float mid1Q = 0.7f;
            public float mid2Freq = 2000f;
            public float mid2FreqHz = 2000f;
            public float mid2Gain;
            public float mid2GainDb;
            public float mid2Q = 0.7f;
            public bool muted;
            public float pan;
            public float reverbBandwidth = 0.8f;
            public float reverbDamping = 0.5f;
            public float reverbDecaySec = 1.5f;
            public bool reverbEnabled;
            public float reverbPreDelayMs = 20f;
            public float reverbSend = 0.2f;
            public bool reverbUseRoom;
            public string userName;
            public float volume = 1f;
            public float bgmBroadcastVolume = 1f;
            public float bgmVolume = 1f;
            public bool bgmVolumeLinked;
            public bool broadcastVolumeInitialized;
        }

        public partial class PluginInsertSetting
        {
            public bool enabled;
            public int failPolicy;
            /// <summary>
            /// Slots are serialized in list order and restored in that order.
            /// </summary>
            public List<PluginSlotSetting> slots = new();
        }

        public partial class PluginSlotSetting
        {
            public bool bypass;
            public string category;
            public string classId;
            public string modulePath;
            public string name;
            public string stateFile;
            public string vendor;
        }

        public partial class ReverbSetting
        {
            public float bandwidth = 0.8f;
            public float damping = 0.5f;
            public float decaySec = 1.5f;
            // No control switches a bus itself: each strip's reverb switch and send decide what reaches it.
            public bool enabled = true;
            public float preDelayMs = 20f;
            public float wetGain = 0.3f;
        }

        public partial class VoiceChangerSetting
        {
            public int analysisBlockSize = 128;
            public bool aperiodicGate;
            /// <summary>
            /// Banks are written and restored in list order.
            /// </summary>
            public List<VoiceChangerBank> banks = new();
            public bool enabled;
            public float epochVeto = 0.5f;
            public float formantSemitones;
            public float pitchSemitones;
            public double pitchSmoothing = 0.5;
            public int responseMode = 1;
            public int selectedBank;
            public int voiceRange = 1;
            public float voiceSensitivity = 0.5f;
        }

        public partial class PeerDelayCorrectionEntry
        {
            public string userName;
            public int delayCorrectionMs;
        }

        public partial class PeerBufferOverrideEntry
        {
            public string userName;
            public int jitterBufferSize;
        }
    }

    public partial class SfxSetting
    {
        public string currentPresetPath;
        public float masterVolume = 1f;
        public bool outputBroadcast;
        public bool outputMonitor;
        public bool outputOthers;
        /// <summary>
        /// Pads are restored in the order they were saved.
        /// </summary>
        public List<SfxPadSetting> pads = new();
        public List<string> recentPresets = new();
    }

    public partial class UiSetting
    {
        public string appTheme;
        /// <summary>
        /// Nested UI objects are initialized, so lookups on them never see null even on a first
        /// run.
        /// </summary>
        public AvatarOverlaySetting avatarOverlay = new();
        public WindowPlacement creditsWindow = new();
        public WindowPlacement debugWindow = new();
        public FontRoleMap fonts = new();
        public FontSizeMap fontSizes = new();
        public bool groupWindowActivation;
        /// <summary>
        /// Defaults to 1 when the element is absent.
        /// </summary>
        public int interfaceDetailLevel = 1;
        public string lastPlayerTab;
        public string lastSettingTab;
        public int lyricsBackgroundTransparency;
        public string lyricsTextColor;
        public bool lyricsTextOutline;
        public string lyricsTextOutlineColor;
        public double lyricsTextOutlineThickness;
        public WindowPlacement lyricsWindow = new();
        public WindowPlacement mainWindow = new();
        public int memberColumnMode;
        public WindowPlacement metronomeWindow = new();
        public int micFxStripMode;
        public List<string> pinnedWindows = new();
        public bool playerTabsExpanded;
        public bool playerVolumeVertical;
        public WindowPlacement playerWindow = new();
        public QuickControlPanelSetting quickControlPanel = new();
        public WindowPlacement quickControlPanelWindow = new();
        public string roomMenuBar = "Auto";
        public WindowPlacement settingWindow = new();
        public bool showDisplayModeIcon;
        public bool showMicFxStrip;
        public string startupAction;
        public bool syncMonitorNetworkShowMic;
        public int syncMonitorUpdateHz = 10;
        public string syncMonitorViewMode;
        public bool syncMonitorWaveformCaptureEnabled;
        public WindowPlacement syncMonitorWindow = new();
        public bool vrCursorBridge;
    }

    public partial class WorldClientSetting
    {
        public bool autoOpenWorldForNewMembers;
        public int avatarGrooveAmount;
        public bool avatarsVisible;
        public string avatarVoiceReaction;
        public int avatarVoiceReactionAmount;
        public bool browserAudible;
        public string browserConsent;
        public string lastWorldId;
        public bool layoutCenterGuidesVisible;
        /// <summary>
        /// Defaults to 32 when the file has no value.
        /// </summary>
        public int layoutGridSize = 32;
        public bool layoutGridSnap;
        public bool layoutGridVisible;
        public bool layoutSafeAreasVisible;
        public List<string> lockedObjects = new();
        public string micLevelMeterPosition;
        public bool mouseCursorVisible;
        public string nameplateAnchor;
        public string nameplateMode;
        public List<string> sceneOrder = new();
        public string sceneTransition;
        /// <summary>
        /// Defaults to half a second when the element is absent.
        /// </summary>
        public double sceneTransitionSeconds = 0.5;
        public bool soundMuted;
        public int soundVolume = 100;
        public bool spoutOutputEnabled;
        public bool spoutReflectViewZoom;
        public bool statusOverlaysVisible;
        public bool vrmAddOutline;
        public bool vrmAllowGrab;
        public int vrmBodyAngleMax;
        public int vrmBodyAngleResponse;
        public int vrmBodyMoveMax;
        public int vrmBodyMoveResponse;
        public string vrmFraming;
        public string vrmHandGrip;
        public string vrmHandGripBoth;
        public bool vrmHandKeysMatchScreen;
        public bool vrmHandMouseRelative;
        public int vrmHandMouseSpeedPercent = 100;
        public bool vrmHideCursorWhileHand;
        public string vrmIdlePose;
        public string vrmIdleSelected;
        public string vrmLookMode;
        public bool vrmLookOutsideWindow;
        public int vrmLookPitchDegrees;
        public int vrmLookYawDegrees;
        public string vrmMotionStyle;
        public bool vrmPenetration;
        public List<VrmPenetrationEntry> vrmPenetrationByModel = new();
        public int vrmRemoteSmoothMs;
        public int vrmSelfSmoothMs;
        public bool vrmSingMicHand;
        public bool vrmSprings;
        public bool vrmTalkGesture;
        /// <summary>Where YouTube's pages and live chat are read (the world's chat, commenters and count items).</summary>
        public string youTubeBaseUrl = "https://www.youtube.com";
    }

    public partial class BgmSetting
    {
        public double vocalCancelAmount;
        public bool vocalCancelEnabled;
        public string vocalCancelMode;
        public bool vocalCancelReduceReverb;
    }

    public partial class ChimeSetting
    {
        public bool joinEnabled;
        public bool leaveEnabled;
        public float volume = 0.5f;
    }

    public partial class CloudSetting
    {
        public string apiBaseUrl = "http://127.0.0.1:8080";
        public string lastSessionSurveyUtc;
        public bool sendUsageStats;
        public string udpReflectorHost = "127.0.0.1";
        public int udpReflectorPort;
        /// <summary>
        /// Defaults to "stable" when no value is stored.
        /// </summary>
        public string updateChannel = "stable";
        public bool wizardSurveyAsked;
        public string wssUrl = "ws://127.0.0.1:8080/ws";
    }

    public partial class DebugSetting
    {
        public bool enabled;
        public bool forceRelay;
        public int forceSendChunkSamples;
    }

    public partial class EffectPresetSetting
    {
        public string lastFolder;
        public List<EffectPresets.UserEffectPreset> presets = new();
    }

    public partial class McpSetting
    {
        public bool allowMutations;
        public bool allowRemoteDiagnostics;
        public bool enabled;
        public int port = 5123;
    }

    public partial class RoleAsioParams
    {
        public string deviceName;
        public int outputChannelOffset;
    }

    public partial class UserSetting
    {
        public string roomName;
        public string userName;
    }

    public partial class VrmPenetrationEntry
    {
        public string key;
        public string level;
        public bool skirtFollow;
        public string title;
    }

    public partial class WasapiSetting
    {
        public int appBufferMs = 10;
        public bool autoBuffer;
        /// <summary>
        /// Defaults of 10 for both buffer fields when the file lacks them.
        /// </summary>
        public int bufferMs = 10;
        public string captureDeviceName;
        public string deviceName;
        public bool enabled;
        public string renderDeviceName;
    }

    public partial class WindowPlacement
    {
        /// <summary>
        /// Each window's placement is stored independently under its own field name in UiSetting.
        /// </summary>
        public int dpi;
        public int height;
        public int width;
        public int x = -1;
        public int y = -1;
    }

    public partial class FontRoleMap
    {
    }

    public partial class FontSizeMap
    {
    }

    public partial class FxSettingsHolder
    {
    }
}
