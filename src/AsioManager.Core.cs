/*
 * Holds the state that every part of the ASIO manager shares, plus a few small helpers that feed
 * the diagnostics from the native core. The single instance is created on first access. After
 * that, the ASIO device, the native core, the pump threads and the diagnostics all read and write
 * the fields declared here. Counters that other threads read go through Interlocked or Volatile.
 * The per-second deadline window is a ring of 64 slots, and each slot is stamped with its second
 * only after its data is written. Capture overruns are counted only while some capture tap
 * consumer is active.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using PribeZa.NativeBridge;

namespace PribeZa
{
    // The state of the ASIO manager that its other files (AsioManager.cs, .TimingStats, .Capture, .NativeLanes, .NativeStart, .NativePump) share:
    // the single instance, the device and native core handles, the per-phase meters and the
    // counters the pump, lanes and diagnostics read.
    public partial class AsioManager
    {
        private static AsioManager? instance;
        /// <summary>
        /// Created lazily on the first read through ??=, so the manager and its buffers do not
        /// exist until something asks for it.
        /// </summary>
        public static AsioManager Instance => instance ??= new AsioManager();
        /// <summary>
        /// Stays null until Instance has been read once, so callers can look for a running manager
        /// without creating one.
        /// </summary>
        internal static AsioManager? InstanceOrNull => instance;

        /// <summary>
        /// Both properties return the current singleton on every access; this class keeps no copy
        /// of the settings or session.
        /// </summary>
        private AppSetting appSetting => AppSetting.Instance;
        private SessionManager session => SessionManager.Instance;

        private const int AsioCallbackStatsBucketCount = 120;
        private const int ControlPanelWindowGraceMs = 3000;
        /// <summary>
        /// The deadline window has 64 one-second slots, chosen by second % 64, so it holds at most
        /// the last 64 seconds. The per-peer arrays below use 16 entries per slot.
        /// </summary>
        private const int NativeDeadlineBuckets = 64;
        /// <summary>
        /// Starting value for nativeTxCanonical, the frame count the native send path uses.
        /// </summary>
        private const int NativeTxCanonicalFrames = SendPacketSizing.NativeTxCanonicalMin;
        private const int NativeVstFramesPerBlock = 256;

        // Device and native core
        private AsioOut? asioOut;
        private NativeAudioCoreBridge? nativeCore;
        private MyWaveProvider? myWaveProvider;
        private WaveFormat? waveFormat;
        private ICaptureSink? captureSink;
        private float[]? audioInputSamples;
        private short[]? shortBuffer;
        private byte[]? byteBuffer;
        private bool nativeMode;
        /// <summary>
        /// Volatile, so a stop request written on one thread is seen by loops on other threads
        /// without taking a lock.
        /// </summary>
        private volatile bool nativeStopping;
        private string? nativeStartFailure;
        private string? nativeWasapiStartFailure;
        private string? nativeVstStartFailure;
        private string nativeClockStartFailure = "";
        internal string? AsioMonitorManagedCode;

        // Meters shown by the settings and diagnostics
        public int StatReadCount;
        public int StatReadBytes;
        public int StatBufferedBytes;
        public int StatMaxVol;
        public bool StatIsPeak;
        public DateTime StatPeakTime;
        public int StatPeakThreshold = 1000;
        public int ObservedAsioBufferSamples;
        /// <summary>
        /// Converts the observed buffer size to milliseconds. For example, 256 samples at 48000 Hz
        /// gives 256 * 1000 / 48000 ≈ 5.33 ms. It is null when either value is zero or less, which
        /// also avoids dividing by zero.
        /// </summary>
        public double? ObservedAsioBufferMs => ObservedAsioBufferSamples > 0 && appSetting.asioSetting.sampleRate > 0
            ? ObservedAsioBufferSamples * 1000.0 / appSetting.asioSetting.sampleRate
            : null;
        public double? ObservedAsioCallbackIntervalMs;
        public double? ObservedAsioCallbackMaxIntervalMs;
        public double? ObservedAsioCallbackProcessingMs;
        public double? ObservedAsioCallbackProcessingMaxMs;
        public double? ObservedAsioInputProcessingMs;
        public double? ObservedAsioInputProcessingMaxMs;
        public double? ObservedAsioPlaybackProcessingMs;
        public double? ObservedAsioPlaybackProcessingMaxMs;
        internal long CurrentFeedFrame;
        internal long BgmLaneResets;
        internal int BgmLaneResetLookahead;
        internal int BgmLaneResetDelayFloats;
        /// <summary>
        /// These read the 64-bit miss counters with Interlocked.Read, so a reader on another thread
        /// never sees a half-written value, even on a 32-bit process.
        /// </summary>
        public long ObservedAsioCallbackDeadlineMissCount => Interlocked.Read(ref asioCallbackDeadlineMissCount);
        public long ObservedAsioInputDeadlineMissCount => Interlocked.Read(ref asioInputDeadlineMissCount);
        public long ObservedAsioPlaybackDeadlineMissCount => Interlocked.Read(ref asioPlaybackDeadlineMissCount);
        /// <summary>
        /// True when any of three paths is active: the managed ASIO device, the native core, or the
        /// test pump.
        /// </summary>
        public bool IsRunning => asioOut != null || nativeCore != null || testPumpRunning;
        internal bool IsTestPumpRunning => testPumpRunning;

        // Callback statistics
        private readonly AsioCallbackStatsBucket[] asioCallbackStatsBuckets = CreateAsioCallbackStatsBuckets();
        private readonly AsioCallbackStatsBucket[] asioInputStatsBuckets = CreateAsioCallbackStatsBuckets();
        private readonly AsioCallbackStatsBucket[] asioPlaybackStatsBuckets = CreateAsioCallbackStatsBuckets();
        private readonly object asioCallbackStatsResetLock = new();
        private readonly object asioInputStatsResetLock = new();
        private readonly object asioPlaybackStatsResetLock = new();
        private readonly AsioServicePeriodTracker asioCallbackServicePeriod = new();
        private readonly AsioServicePeriodTracker asioPlaybackServicePeriod = new();
        /// <summary>
        /// Fixed-size slot arrays from CreateAsioEventSlots, with 1000 and 256 entries. The two
        /// total counters below are separate longs.
        /// </summary>
        private readonly AsioDeadlineMissSlot[] asioDeadlineMissSlots = CreateAsioEventSlots(1000);
        private readonly AsioDeadlineMissSlot[] asioIntervalOverSlots = CreateAsioEventSlots(256);
        private long asioDeadlineMissTotalCount;
        private long asioIntervalOverTotalCount;
        private long asioCallbackDeadlineMissCount;
        private long asioInputDeadlineMissCount;
        private long asioPlaybackDeadlineMissCount;
        private long asioCallbackTotalForService;
        private long asioWarmupEndTicks;
        private long asioWarmupSkippedCallbacks;
        private bool asioCallbackMmcssAttempted;
        private long lastAsioCallbackUs;
        private long lastAsioPlaybackReadUs;

        private readonly AsioProcessingPhaseMeter asioMicPacketStats = new();
        private readonly AsioProcessingPhaseMeter asioMicPacketCreateStats = new();
        private readonly AsioProcessingPhaseMeter asioMicSendEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioVoiceChangerStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmFeedStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmReadLockStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmSilenceFillStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmVocalCancelStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmPeakStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmFloatToPcm16Stats = new();
        private readonly AsioProcessingPhaseMeter asioBgmPacketCreateStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmPlaybackEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmSendEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioBgmWasapiEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioWasapiEnqueueStats = new();
        private readonly AsioProcessingPhaseMeter asioSendMixerReadStats = new();
        private readonly AsioProcessingPhaseMeter asioSendMixerMixStats = new();
        private readonly AsioProcessingPhaseMeter asioSendMixerPacketCreateStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackBgmFeedStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackMixerReadStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackMasterVolumeStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackConvertStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackRecorderWriteStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackSyncTestStats = new();
        private readonly AsioProcessingPhaseMeter asioPlaybackPeakStats = new();
        private readonly AsioProcessingPhaseMeter asioCaptureDispatchStats = new();
        private readonly AsioProcessingPhaseMeter asioCaptureSerializeStats = new();
        private readonly AsioProcessingPhaseMeter asioCaptureHeaderCopyStats = new();
        private readonly AsioProcessingPhaseMeter asioCaptureEnqueueSendStats = new();
        private readonly AsioProcessingPhaseMeter asioStatsUpdateStats = new();

        // Reused packets and buffers of the managed path
        private AudioPacket? asioImmediateMicPacket;
        private AudioPacket? sendMicGainPacket;
        private byte[]? sendMicGainBuffer;
        private byte[][] asioLingerCaptureBuffers = Array.Empty<byte[]>();
        private AudioPacket[] asioLingerCapturePackets = Array.Empty<AudioPacket>();
        private int asioLingerCaptureBufferIndex;
        private int asioLingerCaptureBufferBytes;
        private int asioLingerCaptureBufferCount;
        private int asioLastCaptureBufferIndex = -1;
        private byte[][] asioLingerSendMixedBuffers = Array.Empty<byte[]>();
        private AudioPacket[] asioLingerSendMixedPackets = Array.Empty<AudioPacket>();
        private int asioLingerSendMixedBufferIndex;
        private int asioLingerSendMixedBufferBytes;
        private int asioLingerSendMixedBufferCount;

        // Control panel
        private readonly object controlPanelLock = new();
        private Thread? controlPanelThread;
        private ManualResetEventSlim? controlPanelReleaseRequest;

        // Native pump
        private Thread? nativePumpThread;
        /// <summary>
        /// Both pump flags are volatile because the pump loops read them while another thread
        /// clears them to stop.
        /// </summary>
        private volatile bool nativePumpRunning;
        private Thread? testPumpThread;
        private volatile bool testPumpRunning;
        private int pumpMode;
        private int pumpBlockReason;
        private int pumpModeLastSwitchReason;
        private long pumpModeSwitches;
        private long pumpTicks;
        private long pumpTickLate;
        private long pumpTickMaxGapUs;
        private long lastPumpTickUs;
        private long pumpBlocks;
        private long pumpLateBlocks;
        private long pumpLightBlocks;
        private long pumpDeadlineUs;
        private long pumpMaxGapUs;
        private long pumpMaxGapAtBlock = -1;
        private long pumpCapturedMaxUs;
        private long pumpCapturedMaxAtBlock = -1;
        private long pumpRenderMaxUs;
        private long pumpRenderMaxAtBlock = -1;
        private long hostMixBlocks;
        private long hostMixFallbacks;
        private long monitorPathSwitches;
        private long monitorPathLastSwitchBlock = -1;

        // Native buffers
        private int nativeCaptureChannels;
        private float[] nativeCaptureBuf = Array.Empty<float>();
        private float[] nativeDryBuf = Array.Empty<float>();
        private byte[] nativeDryBytes = Array.Empty<byte>();
        private bool nativeDryCaptureOn;
        private float[] nativeHostMixBuf = Array.Empty<float>();
        private byte[] nativeMonitorBytes = Array.Empty<byte>();
        private float[] nativeToneBuf = Array.Empty<float>();
        private float[] nativeMonitorBgmBuf = Array.Empty<float>();
        private float[] nativeBroadcastBgmBuf = Array.Empty<float>();
        private float[] nativeBgmLaneWideBuf = Array.Empty<float>();
        private float[] nativeSendBgmBuf = Array.Empty<float>();
        private int nativeMonitorTapChannels;
        private int nativeEffectiveVoiceRange;

        // Native send
        private bool nativeSendActive;
        private bool nativeUdpSendActive;
        private bool nativeMonitorBgmActive;
        /// <summary>
        /// Starts at the canonical frame count and is changed elsewhere when the native send path
        /// is set up.
        /// </summary>
        private int nativeTxCanonical = NativeTxCanonicalFrames;
        private float[] nativeTxBuf = Array.Empty<float>();
        private NativeAudioCoreInterop.SsAudioTxBlockInfo2[] nativeTxInfos = Array.Empty<NativeAudioCoreInterop.SsAudioTxBlockInfo2>();
        private byte[][] nativeTxPacketBytes = Array.Empty<byte[]>();
        private AudioPacket[] nativeTxPackets = Array.Empty<AudioPacket>();
        private int nativeTxSlot;
        private long nativeTxFramesRead;
        private long nativeTxStampedPackets;

        // Native VST
        private int nativeVstGeneration;
        private readonly object nativeVstOwnerGate = new();
        private string? nativeVstOwnerSessionId;
        private bool nativeVstStemSuppressed;

        // Lanes
        private long bgmLaneDiscardTarget = -1;
        private int bgmLanePrimedFrames;
        private long sendLaneDiscardTarget = -1;
        private int sendLanePrimedFrames;
        private long sendLaneResetCount;
        private int sendLaneResetRequest;
        private long sendLaneAckWaitBlocks;
        private long sendLaneEchoSuppressedBlocks;
        private long sendLaneTrimmedFrames;
        private int sendLaneTrimFrames;
        private bool sendLaneTrimThisBlock;
        private bool sendLaneWaitingThisBlock;
        private bool sendLaneWrittenThisBlock;
        private bool sendLaneEchoOwnsBlock;
        private bool monitorLaneWrittenThisBlock;

        // Runtime state last pushed to the native core
        private bool runtimeStateInitialized;
        private bool sendRuntimeInitialized;
        private bool bgmProgramRuntimeInitialized;
        private bool bgmStampStateInitialized;
        private bool lastBgmLaneOn;
        private bool lastBgmSendOn;
        private float lastBgmVolume;
        private bool lastSendVoice;
        private float lastSendGain;
        private float lastMicStemGain;
        private int lastMicStemGainGeneration;
        private float lastMonitorGain;
        private bool lastMonitorMuted;
        private float lastOutputGain;
        private bool lastOutputMuted;
        private bool lastBgmProgramPlaying;
        private bool lastBgmProgramMonitorOn;
        private bool lastBgmProgramSendOn;
        private bool lastBgmProgramBroadcastOn;
        private float lastBgmProgramMonitorGain;
        private float lastBgmProgramSendGain;
        private int lastBgmProgramGeneration;
        private BgmProgramMix lastBgmProgramMix;
        private uint lastBgmStampFlags;
        private uint lastBgmStampRev;
        private uint lastBgmStampSongTag;
        private byte bgmVoiceOnlyBlocker;

        // Peer diagnostics read from the native core
        private readonly double[] adaptiveReadScratch = new double[10];
        private readonly double[] bufferEstimateScratch = new double[8];
        private readonly double[] peerAutoScratch = new double[26];
        /// <summary>
        /// Each lock below guards the cached peer-diagnostics array that follows it, together with
        /// its timestamp and count, so readers see a matching array, time and count.
        /// </summary>
        private readonly object meterLock = new();
        private NativeAudioCoreInterop.SsAudioPeerDiagnostics[]? meterPeerDiag;
        private long meterPeerDiagAtMs;
        private int meterPeerDiagCount;
        private readonly object broadcastPeerDiagLock = new();
        private NativeAudioCoreInterop.SsAudioPeerDiagnostics[]? broadcastPeerDiag;
        private long broadcastPeerDiagAtMs;
        private int broadcastPeerDiagCount;
        private readonly object dwellLock = new();
        private NativeAudioCoreInterop.SsAudioPeerDiagnostics[]? dwellPeerDiag;
        private long dwellPeerDiagAtMs;
        private int dwellPeerDiagCount;
        private long selfDwellFromCachedFill;
        private long selfDwellFromProbeSource;

        // Per-second deadline window of the native core
        private readonly long[] nativeDeadlineSec = new long[NativeDeadlineBuckets];
        private readonly long[] nativeDeadlineMisses = new long[NativeDeadlineBuckets];
        private readonly long[] nativeDeadlineCallbacks = new long[NativeDeadlineBuckets];
        private readonly long[] nativeDeadlineBgmUnderruns = new long[NativeDeadlineBuckets];
        private readonly long[] nativeDeadlinePeerPlc = new long[NativeDeadlineBuckets * 16];
        private readonly long[] nativeDeadlinePeerConsumed = new long[NativeDeadlineBuckets * 16];
        private NativeAudioCoreInterop.SsAudioPeerDiagnostics[]? nativeDeadlinePeerScratch;
        /// <summary>
        /// Starts at -1, a value the whole-second timestamp never takes, so the first call with a
        /// ready second always samples.
        /// </summary>
        private long nativeDeadlineLastSec = -1;
        /// <summary>
        /// Seconds before this value are skipped and never fill a slot.
        /// </summary>
        private long nativeDeadlineReadySec;

        // Capture overruns counted while a capture tap consumer is reading
        private long lastCaptureOverruns = -1;
        private long captureOverrunsWhileConsuming;
        internal long CaptureOverrunsWhileConsuming => Interlocked.Read(ref captureOverrunsWhileConsuming);

        /// <summary>
        /// Clears the baseline so counting starts over from the next diagnostics read. The total is
        /// zeroed with Interlocked.Exchange to match the Interlocked.Read in
        /// CaptureOverrunsWhileConsuming.
        /// </summary>
        private void ResetCaptureOverrunAccounting()
        {
            lastCaptureOverruns = -1;
            Interlocked.Exchange(ref captureOverrunsWhileConsuming, 0);
        }

        /// <summary>
        /// Adds the growth of the core's capture-overrun counter since the last read, but only
        /// while some capture tap consumer is active. For example, with baseline 10, a counter now
        /// at 13 and ActiveMask nonzero, it adds 3. If the mask is zero, the baseline still moves
        /// to 13, so those overruns are never counted later. If the counter goes down, nothing is
        /// added and the baseline drops to the new value.
        /// </summary>
        private void NoteCaptureTapConsumers(NativeAudioCoreBridge core)
        {
            // When diagnostics can't be read, the baseline is left as it was, so the next
            // successful read counts the whole gap.
            if (!core.TryGetDiagnostics(out var d)) return;
            if (lastCaptureOverruns >= 0 && CaptureTapDemand.ActiveMask != 0 && d.CaptureOverruns > lastCaptureOverruns)
                Interlocked.Add(ref captureOverrunsWhileConsuming, d.CaptureOverruns - lastCaptureOverruns);
            lastCaptureOverruns = d.CaptureOverruns;
        }

        /// <summary>
        /// Returns 0 when diagnostics can't be read, so callers can't tell a failed read from a
        /// lane with no processed discards.
        /// </summary>
        private static unsafe long ReadLaneDiscardsProcessed(NativeAudioCoreBridge core, int lane)
        {
            if (!core.TryGetDiagnostics(out var d)) return 0;
            return d.LaneDiscardsProcessed[lane];
        }

        /// <summary>
        /// Once a second (after the warm-up) stores the core's running totals in that second's
        /// bucket; the window readers take the difference between the oldest and newest bucket.
        /// </summary>
        private unsafe void SampleNativeDeadlineBucket(NativeAudioCoreBridge core)
        {
            // The whole number of seconds on the Stopwatch clock. The slot index and the slot
            // stamp both come from it.
            long sec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            // Returns early, so the method samples at most once per second and never before the
            // ready second.
            if (sec == nativeDeadlineLastSec || sec < nativeDeadlineReadySec) return;
            if (!core.TryGetDiagnostics(out var d)) return;
            // Moves the last-sampled second forward only after diagnostics were read, so a failed
            // read is tried again within the same second.
            nativeDeadlineLastSec = sec;
            // Picks the ring slot. For example, second 1000 gives slot 1000 % 64 = 40, overwriting
            // the value stored 64 seconds earlier.
            int i = (int)(sec % NativeDeadlineBuckets);
            // Writes 0 to the slot's second before its data and the real second last. Because
            // Volatile.Write has release semantics, a reader that finds the expected second in a
            // slot also sees that slot's finished data. A 0 marks a slot that is being rewritten.
            Volatile.Write(ref nativeDeadlineSec[i], 0);
            Volatile.Write(ref nativeDeadlineMisses[i], d.ProcessingOverDeadline);
            Volatile.Write(ref nativeDeadlineCallbacks[i], d.CallbackCount);
            // Stores lane 0's underrun total as the BGM underrun figure for this second.
            Volatile.Write(ref nativeDeadlineBgmUnderruns[i], d.LaneUnderruns[0]);
            // The 16-entry peer buffer is allocated on first use and reused on later samples.
            var peers = nativeDeadlinePeerScratch ??= new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
            int count = core.ReadPeerDiagnostics(peers);
            // Writes all 16 peer entries, with zeros past the returned count, so a peer that has
            // left does not keep values in a reused slot.
            for (int p = 0; p < 16; p++)
            {
                Volatile.Write(ref nativeDeadlinePeerPlc[i * 16 + p], p < count ? peers[p].PlcFrames : 0);
                Volatile.Write(ref nativeDeadlinePeerConsumed[i * 16 + p], p < count ? peers[p].FramesConsumed : 0);
            }
            // Stamping the second last makes the slot readable. Until this write, readers see 0
            // and can skip the slot.
            Volatile.Write(ref nativeDeadlineSec[i], sec);
        }

        // Win32 message pump and timer resolution of the control panel and pump threads
        private const uint QS_ALLINPUT = 0x04FF;
        /// <summary>
        /// PeekMessage, TranslateMessage and DispatchMessage drain a thread's message queue.
        /// MsgWaitForMultipleObjectsEx sleeps until a message arrives or the timeout ends.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG msg);
        [DllImport("user32.dll")] private static extern uint MsgWaitForMultipleObjectsEx(uint count, IntPtr handles, uint milliseconds, uint wakeMask, uint flags);
        /// <summary>
        /// Window enumeration helpers: EnumWindows visits each top-level window, and the next two
        /// tell whether it is visible and which process and thread own it.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        /// <summary>
        /// By the Win32 rule, each timeBeginPeriod call must be matched by a timeEndPeriod call
        /// with the same period.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);
    }
}
