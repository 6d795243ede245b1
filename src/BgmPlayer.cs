/*
 * Plays one backing song (or a block of silence) and hands it to the audio outputs. Opening a file
 * installs a reader under lockObj; a background prefetch thread then renders it through the
 * speed/pitch stage, with an aligned guide lane, into a float ring guarded by prefetchLock. The
 * pump drains that ring through FeedSamples, which converts to PCM16 and fans packets out to the
 * mixers and native lanes, or through TickNativeProgram once a native program ring has taken over.
 * Generation and serial counters let open, seek, stop and close discard work still in flight for
 * an older state.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa
{
    /// <summary>
    /// Singleton: the constructor is private, so every caller shares Instance. Its state is touched
    /// by UI callers, the prefetch worker thread and the audio pump. Within this class prefetchLock
    /// is only ever taken inside lockObj or on its own, never the other way round.
    /// </summary>
    public class BgmPlayer
    {
        private static BgmPlayer instance;
        /// <summary>
        /// The instance is created lazily on first access and then kept for the life of the
        /// process.
        /// </summary>
        public static BgmPlayer Instance => instance ?? (instance = new BgmPlayer());
        /// <summary>
        /// Reads the field directly, so asking whether anything is playing never creates the
        /// player; with no instance yet the answer is false.
        /// </summary>
        public static bool IsAnyPlaying => instance?.IsPlaying == true;
        /// <summary>
        /// Captured once when the singleton is built. FeedSamples and PrepareBgmStreams read the
        /// mixers from this session on every call.
        /// </summary>
        private SessionManager session = SessionManager.Instance;
        public float Volume { get; set; } = 0.8f;

        /// <summary>
        /// Volatile because the pump thread reads these route flags on every feed while the UI
        /// thread may change them.
        /// </summary>
        private volatile bool monitorOutput = true;
        private volatile bool broadcastOutput = true;
        public bool SendToOthers { get; set; } = true;
        public bool MonitorOutput { get { return monitorOutput; } set { monitorOutput = value; } }
        public bool BroadcastOutput { get { return broadcastOutput; } set { broadcastOutput = value; } }
        public AudioOutputRoute OutputRoute
        {
            // Builds a fresh value each time from the three flags. The setter copies the flags
            // back one at a time.
            get { return new AudioOutputRoute(MonitorOutput, BroadcastOutput, SendToOthers); }
            set { MonitorOutput = value.Monitor; BroadcastOutput = value.Broadcast; SendToOthers = value.Others; }
        }
        // Aggregate accessor: get = OR, set = both.
        public bool LocalPlayback
        {
            get { return MonitorOutput || BroadcastOutput; }
            set { MonitorOutput = value; BroadcastOutput = value; }
        }
        public bool Repeat { get; set; }
        public bool GuideMonitorEnabled { get; set; }
        public float GuideVolume { get; set; } = 0.8f;
        public float MonitorMainVolume { get; set; } = 0.8f;
        /// <summary>
        /// FileReader is the authority for position, length and seeking. SampleProvider is what the
        /// worker actually renders: the reader itself, a resampler wrapped around it, or the
        /// decoded PCM source after a swap.
        /// </summary>
        public WaveStream FileReader { get; private set; }
        public ISampleProvider SampleProvider { get; private set; }
        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Play returns at once when this is false, and DropSourceAndStop clears the provider so a
        /// dead reader cannot be rendered.
        /// </summary>
        public bool HasSource => SampleProvider != null;
        public event Action<bool> PlayingStateChanged;
        public event Action PlaybackEnded;
        public event Action<string> PlaybackFailed;
        public string LastSourceError => lastSourceError;
        /// <summary>
        /// Four guide buffers. guideFloatBuffer and guideShortBuffer are pump-side scratch.
        /// prefetchGuideBuffer is a ring kept index-for-index with prefetchBuffer.
        /// workerGuideBuffer holds the guide samples the worker composes for each block.
        /// </summary>
        private float[] guideFloatBuffer = Array.Empty<float>();
        private short[] guideShortBuffer = Array.Empty<short>();
        private float[] prefetchGuideBuffer = Array.Empty<float>();
        private float[] workerGuideBuffer = Array.Empty<float>();

        // Source PCM used for real-time delivery. For every supported (non-wav) file this is a
        // fully decoded, resampled buffer, so the speed/pitch stage reads from random access
        // instead of the file-backed reader.
        private PcmFileSource pcmMain;
        private PcmFileSource pendingPcm; // expanded off-thread, swapped in under lockObj
        private string pendingPcmPath;    // the file pendingPcm was built for
        private int pcmGeneration;        // bumped on open/close so stale tasks don't win
        /// <summary>
        /// Public counter bumped with Interlocked by the worker fault handler, the read-failure
        /// handler and the guide-drop path.
        /// </summary>
        public long SourceReadFailures;   // reader faults survived
        private volatile string lastSourceError; // "<Type>: <Message>" of the most recent fault

        // Speed / pitch. Both fields move under lockObj.
        private double _playbackSpeed = 1d;
        private int _pitchSemitones;
        private readonly BgmSpeedPitchProcessor speedPitch = new BgmSpeedPitchProcessor();
        /// <summary>
        /// Both speed and pitch are written with Volatile.Write under lockObj and read here without
        /// the lock.
        /// </summary>
        public double PlaybackSpeed => Volatile.Read(ref _playbackSpeed);
        public int PitchSemitones => Volatile.Read(ref _pitchSemitones);

        // Follow state: a version counter that changes whenever followers must re-read the player.
        private int _followStateVersion;
        /// <summary>
        /// Static hook run after open, close and seek so a follower can re-read the player promptly
        /// instead of waiting to notice the version change.
        /// </summary>
        internal static Action FollowStateNudge;
        internal int FollowStateVersion => Volatile.Read(ref _followStateVersion);
        private void BumpFollowState() => Interlocked.Increment(ref _followStateVersion);
        private static void NudgeFollowState()
        {
            // A throwing subscriber is only traced, so open, close and seek always complete.
            try { FollowStateNudge?.Invoke(); }
            catch (Exception ex) { Trace.WriteLine("[BGM] FollowStateNudge で例外: " + ex.Message); }
        }
        /// <summary>
        /// The source frame at which the current segment began. SeekSeconds sets it to the seek
        /// point; stop, drain, source drop and a repeat wrap set it back to 0.
        /// </summary>
        private long _segmentStartFrames;
        private volatile bool _isPaused;
        private volatile bool _isFadingOut;
        internal long SegmentStartFrames => Interlocked.Read(ref _segmentStartFrames);
        internal bool IsPaused => _isPaused;
        internal bool IsFadingOut => _isFadingOut;
        internal void SetFadingOut(bool fading)
        {
            // Only a real change bumps the follow version, so repeated calls with the same value
            // do not wake followers.
            if (_isFadingOut == fading) return;
            _isFadingOut = fading;
            BumpFollowState();
        }
        /// <summary>
        /// Both values come from ConfigurePrefetchBuffer, so they describe the rendered output
        /// (after resampling), not the file's own rate.
        /// </summary>
        internal int SongChannels => Volatile.Read(ref prefetchChannels);
        internal int OutputSampleRate => Volatile.Read(ref prefetchSampleRate);
        internal long TotalFrames => Interlocked.Read(ref _totalFrames);

        // Vocal cancel settings and their published build (seqlock: vcSeq is odd while a writer
        // is mid-update).
        private bool _vcEnabled;
        private float _vcAmount = 0.8f;
        private string _vcMode = "Standard";
        private bool _vcReduceReverb;
        private readonly object vcLock = new object();
        private int vcSeq;
        private uint vcRev;
        /// <summary>
        /// The published vocal-cancel build. All five are zero whenever cancelling is off, and
        /// readers copy them only through ReadVcBuild.
        /// </summary>
        private float vcA;
        private float vcF;
        private float vcC;
        private float vcP;
        private float vcS;
        public bool VocalCancelEnabled
        {
            get { return _vcEnabled; }
            // Every setter recomputes the published build at once. UpdateVcBuild returns early
            // when the effective values did not change.
            set { _vcEnabled = value; UpdateVcBuild(); }
        }
        public float VocalCancelAmount
        {
            get { return _vcAmount; }
            set { _vcAmount = value; UpdateVcBuild(); }
        }
        public string VocalCancelMode
        {
            get { return _vcMode; }
            set { _vcMode = value; UpdateVcBuild(); }
        }
        public bool VocalCancelReduceReverb
        {
            get { return _vcReduceReverb; }
            set { _vcReduceReverb = value; UpdateVcBuild(); }
        }
        private void UpdateVcBuild()
        {
            // vcLock serialises writers, so vcSeq has a single writer at a time; readers never
            // take this lock.
            lock (vcLock)
            {
                float amount = 0f;
                float fundamental = 0f;
                float core = 0f;
                float presence = 0f;
                float side = 0f;
                // The amount is clamped before use. For example, 1.5 becomes 1.0; -0.2 becomes 0,
                // which leaves every gain at zero whatever the mode. The side gain is used only
                // when reverb reduction is on.
                float clamped = Math.Clamp(_vcAmount, 0f, 1f);
                if (_vcEnabled && clamped > 0f)
                {
                    VocalCancelModeParams mode = VocalCancelModeParams.Get(_vcMode);
                    amount = clamped;
                    fundamental = mode.FundamentalGain;
                    core = mode.CoreGain;
                    presence = mode.PresenceGain;
                    side = _vcReduceReverb ? mode.SideReverbGain : 0f;
                }
                // When nothing effective changed (for example, changing the mode while cancelling
                // is disabled), vcSeq, vcRev and the follow version all stay untouched.
                if (amount == vcA && fundamental == vcF && core == vcC && presence == vcP && side == vcS) return;
                // Seqlock write: the counter goes odd, the barrier orders the field writes after
                // it, and the second increment makes it even again. A reader that saw an odd value
                // or a changed value retries. Example: 4 becomes 5 during the writes, then 6.
                Volatile.Write(ref vcSeq, vcSeq + 1);
                Interlocked.MemoryBarrier();
                vcA = amount;
                vcF = fundamental;
                vcC = core;
                vcP = presence;
                vcS = side;
                vcRev++;
                Interlocked.MemoryBarrier();
                Volatile.Write(ref vcSeq, vcSeq + 1);
                BumpFollowState();
            }
        }

        /// <summary>
        /// segmentBuild and stampSegment are both restarted by BeginSegmentLocked, so the published
        /// build and the worker's stamp cursor move together.
        /// </summary>
        private readonly GuideAudioLane guideLane = new GuideAudioLane();
        private readonly BgmSegmentBuildState segmentBuild = new BgmSegmentBuildState();
        internal readonly BgmSegmentSpeedLog SegmentSpeeds = new BgmSegmentSpeedLog();
        /// <summary>
        /// Two mark plans per worker write. programMarkWriter.Plan fills them and reports how many
        /// are used, so a block can carry marks on both sides of a repeat wrap.
        /// </summary>
        private readonly BgmProgramMarkPlan[] programMarkPlans = new BgmProgramMarkPlan[2];
        private readonly object lockObj = new object();
        /// <summary>
        /// True only between InstallReaderLocked and the first position write (stop, seek, wrap or
        /// drain). SourceInputLocked reports it into the segment build.
        /// </summary>
        private bool readerFresh;
        /// <summary>
        /// The output-frame count produced since the current segment started.
        /// ProductionHeadSecondsLocked turns it into source seconds for guide sync and drift.
        /// </summary>
        private long productionHeadFrames;

        // Meter levels.
        private volatile float _level;
        private volatile float _levelL;
        private volatile float _levelR;
        private volatile bool _isStereo;
        private volatile float _guideLevel;
        private volatile float _monitorMainLevel;
        public float Level => _level;
        public float LevelL => _levelL;
        public float LevelR => _levelR;
        public bool IsStereo => _isStereo;
        public float GuideLevel => _guideLevel;
        public float MonitorMainLevel => _monitorMainLevel;

        private long _currentTimeTicks;
        private long _totalTimeTicks;
        private int _positionPerMille;
        /// <summary>
        /// Both times are stored as ticks behind Interlocked, so the UI can read them without
        /// taking lockObj.
        /// </summary>
        public TimeSpan CurrentTime => new TimeSpan(Interlocked.Read(ref _currentTimeTicks));
        public TimeSpan TotalTime => new TimeSpan(Interlocked.Read(ref _totalTimeTicks));

        // Lane delay / re-prime state and counters.
        private int bgmDelayTargetFloats;
        private bool bgmLaneReady;
        internal static long PrimeByRoute;
        internal static long PrimeByBgmGrow;
        internal static long PrimeByGuideGrow;
        /// <summary>
        /// Indexed by ResetSource, which has six values (0 to 5).
        /// </summary>
        internal static readonly long[] PrimeBySource = new long[6];

        // Prefetch FIFO state.
        private const int PrefetchBufferFrames = 48000;
        /// <summary>
        /// The worker renders at most 512 frames per pass, so each lockObj hold stays short.
        /// </summary>
        private const int PrefetchReadFrames = 512;
        /// <summary>
        /// At 48000 Hz stereo the warmup threshold is 48000 * 50 / 1000 * 2 = 4800 floats, unless
        /// the pump asks for more in one call.
        /// </summary>
        private const int PrefetchWarmupMs = 50;
        private volatile bool prefetchWarmupPending;
        private Thread prefetchThread;
        private volatile bool prefetchStopRequested;
        /// <summary>
        /// Read index, write index and count are all in floats and are changed only under
        /// prefetchLock. Each clear bumps the generation so appends rendered before the clear are
        /// dropped.
        /// </summary>
        private int prefetchReadIndex;
        private int prefetchWriteIndex;
        private int prefetchCount;
        private int prefetchGeneration;
        private bool prefetchSourceEnded;
        /// <summary>
        /// _playedFrames counts output (tempo-domain) frames, while _totalFrames counts source
        /// frames at the output rate. Converting between them multiplies or divides by the playback
        /// speed.
        /// </summary>
        private long _playedFrames;
        private long _totalFrames;

        /// <summary>
        /// Native program states: Off, WaitingReset after BeginNativeProgram, Filling once the
        /// native side confirms its discard, and Active once both rings are warm. StopNativeProgram
        /// returns the state to Off.
        /// </summary>
        private const int NativeProgramOff = 0;
        private const int NativeProgramWaitingReset = 1;
        private const int NativeProgramFilling = 2;
        private const int NativeProgramActive = 3;
        private const int NativeProgramTargetMs = 1000;

        /// <summary>
        /// Each stream is cached together with the mixer it came from. GetCachedBgmStream looks the
        /// stream up again whenever the session hands out a different mixer.
        /// </summary>
        private AudioMixer cachedPlaybackMixer;
        private AudioStream cachedPlaybackBgmStream;
        private AudioMixer cachedPlaybackGuideMixer;
        private AudioStream cachedPlaybackGuideStream;
        private AudioMixer cachedSendMixer;
        private AudioStream cachedSendBgmStream;
        private AudioMixer cachedWasapiMixer;
        private AudioStream cachedWasapiBgmStream;

        /// <summary>
        /// Diagnostics only: the seconds requested by the last seek and the position the reader
        /// actually landed on.
        /// </summary>
        private double _lastSeekRequestedSec;
        private double _lastSeekActualSec;

        public long TickCalls;
        public long TickConsumedFrames;

        private static long feedFrameCounter = 0L;
        /// <summary>
        /// Ids start at 1. FeedSamples treats 0 as having no id and skips de-duplication for it.
        /// </summary>
        public static long NextFeedFrame() => Interlocked.Increment(ref feedFrameCounter);

        // Read the segment build under lockObj.
        internal void ReadSegmentBuild(
            out uint rev, out double speed, out int key, out long chainStart,
            out int lap, out byte input, out long segStart)
            => segmentBuild.Read(out rev, out speed, out key, out chainStart,
                                 out lap, out input, out segStart);

        // Source snapshot for the segment build; caller holds lockObj.
        private byte SourceInputLocked()
            => BgmBuildInputs.Of(
                decodedPcm: FileReader is PcmFileSource,
                hasReader: FileReader != null,
                readerFresh: readerFresh,
                resampled: SampleProvider != FileReader,
                positionExact: FilePath != null && !NeedsPcmExpansion(FilePath));

        // Caller holds lockObj and has already done readerFresh = false.
        private void BeginSegmentLocked(long segStart, bool forceNewBuild = false)
        {
            // Opens a new build at segStart. The speed/pitch stage counts as active whenever it is
            // not in bypass, and the returned build id restarts the worker's stamp cursor.
            // SegmentSpeeds notes the speed in force from segStart on.
            uint build = segmentBuild.Begin(segStart, !speedPitch.IsBypass, _playbackSpeed,
                _pitchSemitones, forceNewBuild, SourceInputLocked());
            stampSegment.Begin(segStart, build);
            SegmentSpeeds.Record(segStart, _playbackSpeed);
        }

        // Play-wrap; caller holds lockObj and has rewound the reader.
        private uint WrapSegmentLocked()
        {
            // The reader was just rewound, so it is no longer fresh. The speed log restarts at
            // source frame 0 for the lap.
            readerFresh = false;
            SegmentSpeeds.Record(0L, _playbackSpeed);
            return segmentBuild.Wrap(!speedPitch.IsBypass, SourceInputLocked());
        }

        // Seqlock read of the vocal-cancel build; spins while a writer is mid-update.
        internal void ReadVcBuild(out uint rev, out float amount, out float fundamental,
                                   out float core, out float presence, out float side)
        {
            // Seqlock read: it copies only when the counter is even, then checks that the counter
            // has not moved. For example, a counter of 5 spins; a counter that moved from 4 to 6
            // during the copy retries.
            while (true)
            {
                int seqA = Volatile.Read(ref vcSeq);
                if ((seqA & 1) == 0)
                {
                    rev = vcRev;
                    amount = vcA; fundamental = vcF; core = vcC; presence = vcP; side = vcS;
                    Interlocked.MemoryBarrier();
                    if (Volatile.Read(ref vcSeq) == seqA) return;
                }
                Thread.SpinWait(4);
            }
        }
        private BgmSegmentCursor stampSegment;

        private BgmProgramMarkWriter programMarkWriter;

        // High 32 bits: song open-serial; low 32 bits: song tag.
        private long stampSongTagWithSerial;

        // Rev tagged on the events of the current render.
        private int stampRev;

        /// <summary>
        /// The stamp rev is stored as an int so Volatile works on it; the unchecked casts carry all
        /// 32 bits through unchanged in both directions.
        /// </summary>
        internal uint StampRev => unchecked((uint)Volatile.Read(ref stampRev));
        internal int SongOpenSerial => (int)(Interlocked.Read(ref stampSongTagWithSerial) >> 32);
        internal uint StampSongTag => (uint)Interlocked.Read(ref stampSongTagWithSerial);
        internal void SetStampRev(uint rev) => Volatile.Write(ref stampRev, unchecked((int)rev));
        // Installs songTag only while serial matches the current open-serial; CAS against the
        // observed value, so a lapped write is dropped rather than clobbered.
        internal bool OfferStampSongTag(int serial, uint songTag)
        {
            // Example: with serial 7 and tag 0 stored, an offer for serial 6 is refused. An offer
            // of serial 7 with tag 0x10 swaps to 7 << 32 | 0x10. Repeating that same offer returns
            // true without writing.
            long observed = Interlocked.Read(ref stampSongTagWithSerial);
            if ((int)(observed >> 32) != serial) return false;
            long withTag = ((long)(uint)serial << 32) | songTag;
            // If AdvanceSongOpenSerial moves the serial between the read and the swap, the compare
            // fails and the stale tag is not installed.
            return observed == withTag
                || Interlocked.CompareExchange(ref stampSongTagWithSerial, withTag, observed) == observed;
        }
        /// <summary>
        /// Increments the high half and zeroes the tag, so every new song starts with no tag. The
        /// loop retries if another thread changed the value in between, and the uint cast keeps a
        /// wrapped serial's bits intact.
        /// </summary>
        private void AdvanceSongOpenSerial()
        {
            long before, after;
            do
            {
                before = Interlocked.Read(ref stampSongTagWithSerial);
                after = ((long)(uint)((int)(before >> 32) + 1)) << 32;
            } while (Interlocked.CompareExchange(ref stampSongTagWithSerial, after, before) != before);
        }

        /// <summary>
        /// Byte position divided by BlockAlign gives source frames, which are rescaled to the
        /// output rate with rounding to nearest. Example: 352800 bytes at 8 bytes per frame is
        /// 44100 frames at 44100 Hz, which becomes (44100 * 48000 + 22050) / 44100 = 48000 output
        /// frames.
        /// </summary>
        private static long ExactSourceFrames(WaveStream reader, int outputRate)
        {
            WaveFormat format = reader.WaveFormat;
            int blockAlign = Math.Max(1, format.BlockAlign);
            long sourceFrames = reader.Position / blockAlign;
            // No rescale is needed when the rates match or either rate is not positive.
            if (format.SampleRate <= 0 || outputRate <= 0 || format.SampleRate == outputRate) return sourceFrames;
            return (sourceFrames * outputRate + format.SampleRate / 2) / format.SampleRate;
        }
        /// <summary>
        /// The same conversion applied to the stream Length. For example, a 10 s 44100 Hz file of
        /// 441000 frames totals 480000 frames at 48000 Hz.
        /// </summary>
        private static long ExactTotalFrames(WaveStream reader, int outputRate)
        {
            WaveFormat format = reader.WaveFormat;
            int blockAlign = Math.Max(1, format.BlockAlign);
            long sourceFrames = reader.Length / blockAlign;
            if (format.SampleRate <= 0 || outputRate <= 0 || format.SampleRate == outputRate) return sourceFrames;
            return (sourceFrames * outputRate + format.SampleRate / 2) / format.SampleRate;
        }
        public string FileName { get; private set; }
        public string FilePath { get; private set; }
        public string SongTitle
        {
            get
            {
                // A registered title wins. Otherwise the file name without its extension is used,
                // so "song.mp3" shows as "song"; with nothing loaded the result is "".
                string title = registeredSongTitle;
                if (title != null) return title;
                string fileName = FileName;
                return fileName != null ? System.IO.Path.GetFileNameWithoutExtension(fileName) : "";
            }
        }
        public bool HasRegisteredSongTitle => registeredSongTitle != null;
        private volatile string registeredSongTitle;

        // Idempotent: returns false (no mutation, no notification) when the value is unchanged,
        // so a re-detection confirming an already-set title causes no thrash.
        public bool SetSongTitle(string title)
        {
            // Whitespace-only or null input clears the registration, and " Title " is stored as
            // "Title". Nothing is registered while no file is loaded.
            string normalized = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            lock (lockObj)
            {
                if (FileName == null) return false; // nothing loaded
                if (registeredSongTitle == normalized) return false;
                registeredSongTitle = normalized;
                BumpFollowState();
                return true;
            }
        }

        // Extension filter only. FilePath / FileName / SongTitle are untouched.
        public static readonly IReadOnlyList<string> AudioFileExtensions = new[] { ".wav", ".mp3", ".flac", ".m4a", ".wma" };
        /// <summary>
        /// Case-insensitive, so ".MP3" and ".Flac" are accepted just like ".mp3".
        /// </summary>
        private static readonly HashSet<string> SupportedAudioExtensions =
            new HashSet<string>(AudioFileExtensions, StringComparer.OrdinalIgnoreCase);
        public static bool IsSupportedAudioFile(string filePath)
        {
            // Only the extension is checked. A null or blank path is rejected, and a path without
            // an extension yields "" from GetExtension, which is not in the set.
            return !string.IsNullOrWhiteSpace(filePath)
                && SupportedAudioExtensions.Contains(System.IO.Path.GetExtension(filePath));
        }

        // Heavy and unbounded on the caller - offload before calling
        public void OpenFile(string filePath, int targetSampleRate, string songTitle = null)
        {
            // Stop runs first, so the native program is stopped and the FIFO cleared before the
            // old reader goes away under lockObj.
            Stop();
            lock (lockObj)
            {
                ReleaseReaderLocked();
                AudioFileReader inner = null;
                try
                {
                    inner = new AudioFileReader(filePath);
                    ISampleProvider sp;
                    // A file at another rate is wrapped in a resampler (for example, a 44100 Hz
                    // file with a 48000 Hz target). FileReader stays the inner reader, so seeks
                    // and lengths stay in the file's own bytes.
                    if (inner.WaveFormat.SampleRate == targetSampleRate) { sp = inner; }
                    else { sp = new WdlResamplingSampleProvider(inner, targetSampleRate); }
                    InstallReaderLocked(inner, sp, filePath, System.IO.Path.GetFileName(filePath), songTitle);
                }
                catch
                {
                    // On failure the player is left empty and the exception propagates. Expansion
                    // and FinishOpen are then skipped, so the open-serial does not advance.
                    ClearReaderLocked();
                    inner?.Dispose();
                    throw;
                }
            }
            // Started after lockObj is released, since the expansion takes lockObj itself to
            // record its generation.
            StartPcmExpansion(filePath, targetSampleRate);
            FinishOpen();
        }

        /// <summary>
        /// The silence stream serves as both reader and provider: 2 channels at the target rate.
        /// The display name is used as file name and title. No expansion starts, but
        /// ReleaseReaderLocked has already cancelled any pending one.
        /// </summary>
        public void OpenSilence(string entryPath, string displayName, double seconds, int targetSampleRate)
        {
            Stop();
            lock (lockObj)
            {
                ReleaseReaderLocked();
                var silence = new SilenceWaveStream(targetSampleRate, 2, seconds);
                InstallReaderLocked(silence, silence, entryPath, displayName, displayName);
            }
            FinishOpen();
        }

        public bool IsSilentSource => FileReader is SilenceWaveStream;

        // Kick a worker that turns the just-opened file into a resident PCM source, swapped in
        // at the next seek. Everything stays on the file-backed reader until then, so a song
        // opens instantly and the stream path remains the fallback if expansion is slow or fails.
        private void StartPcmExpansion(string filePath, int targetSampleRate)
        {
            // The generation is bumped even for a .wav file, so a task still running for the
            // previous song can never publish.
            int generation;
            lock (lockObj)
            {
                generation = ++pcmGeneration;
                // A .wav source streams straight off disk, so there is nothing to gain by
                // duplicating it in memory: drain stays on FileReader.
                if (!NeedsPcmExpansion(filePath)) return;
            }
            Task.Run(() =>
            {
                // Decoding runs on the thread pool without lockObj, so the pump and worker keep
                // using the stream reader meanwhile.
                PcmFileSource source = PcmFileSource.TryLoad(filePath, targetSampleRate);
                if (source == null) return; // expansion failed or was given up; stream path stays
                PcmFileSource oldPcm = null;
                bool published = false;
                lock (lockObj)
                {
                    // Drop a result for a song that has since been replaced, closed, or
                    // reopened — swapping it in would switch the drain source mid-track.
                    if (generation == pcmGeneration)
                    {
                        oldPcm = pcmMain;
                        pcmMain = source;
                        pendingPcm = source;
                        pendingPcmPath = filePath;
                        published = true;
                    }
                }
                if (!published) { source.Dispose(); return; }
                // Disposal happens outside lockObj. The old pcmMain is skipped when it is the same
                // object just published.
                if (oldPcm != null && oldPcm != source) oldPcm.Dispose();
            });
        }

        // Caller holds lockObj. Bumps the generation so an in-flight load is discarded and
        // disposes anything that never made it in.
        private void CancelPcmExpansionLocked()
        {
            // The bump makes any running task fail its generation check and dispose its own
            // result. Sources already installed as FileReader are left for the reader teardown to
            // dispose.
            pcmGeneration++;
            PcmFileSource stale = pendingPcm;
            pendingPcm = null;
            pendingPcmPath = null;
            if (stale != null && stale != FileReader) stale.Dispose();
            if (pcmMain != null && pcmMain != stale && pcmMain != FileReader) pcmMain.Dispose();
            // After this call pcmMain is null unless it is the live reader.
            if (pcmMain != FileReader) pcmMain = null;
        }

        // Caller holds lockObj. PCM backs the pipeline from here on.
        // The PCM source begins at frame 0, so the seek position carries over unchanged.
        private void SwapToPcmLocked()
        {
            // Consumes the pending source at most once. If it is already the reader, only the
            // pending fields are cleared.
            PcmFileSource pcm = pendingPcm;
            if (pcm == null) return;
            pendingPcm = null;
            pendingPcmPath = null;
            if (FileReader == pcm) return;

            WaveStream previous = FileReader;
            // The decoded source was built at the target rate, so it replaces both the reader and
            // the provider and no resampler is needed.
            FileReader = pcm;
            // TotalTime / totals describe the pipeline head, so they must follow the swap too.
            SampleProvider = pcm;
            Interlocked.Exchange(ref _totalTimeTicks, pcm.TotalTime.Ticks);
            int pcmSampleRate = pcm.WaveFormat.SampleRate;
            long pcmTotalFrames = ExactTotalFrames(pcm, pcmSampleRate);
            Interlocked.Exchange(ref _totalFrames, pcmTotalFrames);
            // Reconfiguring the prefetch buffer also clears the FIFO (reset source Reconfigure),
            // which requests a lane re-prime and bumps the FIFO generation.
            ConfigurePrefetchBuffer(pcmSampleRate, pcm.WaveFormat.Channels);
            speedPitch.Configure(pcm.WaveFormat.SampleRate, pcm.WaveFormat.Channels);
            speedPitch.SetParameters(_playbackSpeed, _pitchSemitones);
            // The caller's own seek write follows this call, so no explicit seek is needed.
            previous?.Dispose();
            Trace.WriteLine("[Pcm] シーク時に PCM へ差し替えた");
        }

        /// <summary>
        /// Only ".wav" in any letter case is excluded. "x.WAV" gives false; "x.mp3" and a path with
        /// no extension give true.
        /// </summary>
        private static bool NeedsPcmExpansion(string filePath)
            => !string.Equals(System.IO.Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase);

        // Caller holds lockObj. Tears the source down to the empty state (no reader/provider).
        private void ReleaseReaderLocked()
        {
            // Any in-flight expansion belongs to the song being replaced: cancel it before the
            // old source goes away so its swap can't land afterwards.
            CancelPcmExpansionLocked();
            // A new song must not inherit the previous song's registration.
            registeredSongTitle = null;
            // Expansion is cancelled first, so pcmMain can only still be set when it is this
            // reader. The check after disposal then drops that reference.
            WaveStream old = FileReader;
            FileReader = null;
            SampleProvider = null;
            old?.Dispose();
            if ((object)old == pcmMain) pcmMain = null;
        }

        // Caller holds lockObj and has just opened a fresh reader + format for filePath.
        private void InstallReaderLocked(WaveStream reader, ISampleProvider sampleProvider, string filePath, string fileName, string songTitle)
        {
            // Installing a reader resets position, level state and the vocal-cancel filters.
            // Totals are computed at the output rate, and the FIFO and speed/pitch stage are
            // configured for the provider's format. The current speed and pitch carry over from
            // any earlier SetSpeedPitch call.
            FileReader = reader;
            SampleProvider = sampleProvider;
            FileName = fileName;
            FilePath = filePath;
            registeredSongTitle = string.IsNullOrWhiteSpace(songTitle) ? null : songTitle.Trim();
            ResetVocalCancelFilter();
            productionHeadFrames = 0;
            Interlocked.Exchange(ref _totalTimeTicks, reader.TotalTime.Ticks);
            Interlocked.Exchange(ref _currentTimeTicks, 0);
            Volatile.Write(ref _positionPerMille, 0);
            Interlocked.Exchange(ref _playedFrames, 0L);
            int outputRate = sampleProvider.WaveFormat.SampleRate;
            long totalFrames = ExactTotalFrames(reader, outputRate);
            Interlocked.Exchange(ref _totalFrames, totalFrames);
            ConfigurePrefetchBuffer(outputRate, sampleProvider.WaveFormat.Channels);
            speedPitch.Configure(outputRate, sampleProvider.WaveFormat.Channels);
            speedPitch.SetParameters(_playbackSpeed, _pitchSemitones);
            readerFresh = true;
            // forceNewBuild makes a new song get a new build even when it starts at frame 0 with
            // the same speed and key.
            BeginSegmentLocked(0, forceNewBuild: true);
        }

        // Caller holds lockObj and has already torn the reader down (ReleaseReaderLocked).
        private void ClearReaderLocked()
        {
            // The registered title is not touched here; the ReleaseReaderLocked that precedes it
            // has already cleared it.
            FileReader = null;
            SampleProvider = null;
            FileName = null;
            FilePath = null;
            Interlocked.Exchange(ref _totalTimeTicks, 0);
            Interlocked.Exchange(ref _currentTimeTicks, 0);
            Interlocked.Exchange(ref _totalFrames, 0);
            Volatile.Write(ref _positionPerMille, 0);
        }

        // Common tail of OpenFile / OpenSilence: close any open guide, reset the segment cursor
        // and pause state, then advance the open-serial and announce followers.
        private void FinishOpen()
        {
            // The guide belongs to the previous song, so it is closed under lockObj before the
            // serial moves.
            lock (lockObj) guideLane.Close();
            Interlocked.Exchange(ref _segmentStartFrames, 0L);
            _isPaused = false;

            // Advance serial to invalidate stale renders
            AdvanceSongOpenSerial();
            BumpFollowState();
            NudgeFollowState();
        }

        // ── Additive guide lane ────────────────────────────────────────
        // Open/close the guide song; swaps under lockObj so it never races the cursor.
        public bool OpenGuide(string filePath)
        {
            // The guide opens at the main output rate so its frames line up with the FIFO. It then
            // takes the current speed and pitch and jumps to the production head.
            int outputRate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
            lock (lockObj)
            {
                bool opened = guideLane.Open(filePath, outputRate);
                if (opened)
                {
                    guideLane.SetSpeedPitch(_playbackSpeed, _pitchSemitones);
                    guideLane.SyncToMainSeconds(ProductionHeadSecondsLocked());
                }
                return opened;
            }
        }

        public void CloseGuide()
        {
            lock (lockObj) guideLane.Close();
        }

        // Pipeline head in source seconds; caller holds lockObj.
        private double ProductionHeadSecondsLocked()
        {
            // Output frames times speed gives source frames. Example: 96000 frames at speed 0.5
            // and 48000 Hz is 96000 * 0.5 / 48000 = 1.0 s of source.
            int rate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
            return productionHeadFrames * Volatile.Read(ref _playbackSpeed) / rate;
        }

        public void SetGuideOffsetSeconds(double seconds)
        {
            lock (lockObj)
            {
                // Changing the offset re-syncs the guide at once, measured from the same
                // production head.
                guideLane.SetOffsetSeconds(seconds);
                guideLane.SyncToMainSeconds(ProductionHeadSecondsLocked());
            }
        }
        public double GuideOffsetSeconds => guideLane.OffsetSeconds;
        public long GuideUnderrunCount => guideLane.UnderrunCount;
        public long GuideSkippedFrames => guideLane.SkippedFramesTotal;
        public int GuideBufferedMs => guideLane.BufferedMs;
        public void ResetGuideStats() => guideLane.ResetStats();
        /// <summary>
        /// All three figures go through DelayFloatsToMs, so they follow the current channel count
        /// and rate.
        /// </summary>
        public int BgmDelayMs => DelayFloatsToMs(bgmDelay.Count);
        public int GuideDelayMs => DelayFloatsToMs(guideDelay.Count);
        public int BgmDelayTargetMs => DelayFloatsToMs(bgmDelayTargetFloats);
        private int DelayFloatsToMs(int floats)
        {
            int channels = Math.Max(1, Volatile.Read(ref prefetchChannels));
            int rate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
            // Converts floats to milliseconds. For example, 9600 floats, 2 channels and 48000 Hz
            // gives 4800 * 1000 / 48000 = 100 ms.
            return floats / channels * 1000 / rate;
        }
        public string GuideFile => guideLane.FilePath;
        public double LastSeekRequestedSec => Volatile.Read(ref _lastSeekRequestedSec);
        public double LastSeekActualSec => Volatile.Read(ref _lastSeekActualSec);

        // Distance between the guide's next output position and the main production head
        // (offset applied); NaN while the guide has no defined next output.
        public double GuideDriftMs
        {
            get
            {
                lock (lockObj)
                {
                    double nextOut = guideLane.NextOutputSeconds;
                    if (double.IsNaN(nextOut)) return double.NaN;
                    // Example: head 10.0 s with offset 0.5 gives an anchor of 9.5 s. A guide whose
                    // next output is at 9.52 s is +20 ms ahead; a negative value means it is
                    // behind.
                    double anchored = ProductionHeadSecondsLocked() - guideLane.OffsetSeconds;
                    return (nextOut - anchored) * 1000d;
                }
            }
        }

        // Hot-settable: re-seeks to the current position so the new speed/pitch starts a new segment.
        public void SetSpeedPitch(double speed, int semitones)
        {
            // Example clamps: speed 3.0 becomes 2.0, 0.1 becomes 0.25, and a pitch of +15 becomes
            // +12. A change below 1e-9 in speed with the same pitch does nothing.
            speed = Math.Clamp(speed, 0.25, 2.00);
            semitones = Math.Clamp(semitones, -12, 12);
            double paused;
            lock (lockObj)
            {
                if (semitones == _pitchSemitones && Math.Abs(speed - _playbackSpeed) < 1e-9) return;

                // The position is taken in the same lockObj hold as the parameter change and is
                // used for the re-seek below.
                paused = CurrentTime.TotalSeconds;

                // Both fields move under lockObj.
                Volatile.Write(ref _playbackSpeed, speed);
                Volatile.Write(ref _pitchSemitones, semitones);
                speedPitch.SetParameters(speed, semitones);
                // With nothing loaded the values are only stored; InstallReaderLocked applies them
                // to the next song.
                if (FileReader == null) return;
            }
            guideLane.SetSpeedPitch(speed, semitones);
            // Re-anchor the read-side cursor to the new build at the current point.
            SeekSeconds(paused);
        }

        public void Play()
        {
            // A program that can no longer carry the current guide/vocal-cancel content is stopped
            // before playback resumes, so the managed lanes take over.
            if (IsNativeProgramPrepared && !NativeProgramContentEligible)
                StopNativeProgram();

            bool wasPlaying;
            int warmupState;
            lock (lockObj)
            {
                // Feed buffers and mixer streams are sized and created here, so the first pump
                // calls do not allocate.
                if (SampleProvider == null) return;
                PrepareFeedResources(SampleProvider.WaveFormat.Channels);
                PrepareBgmStreams();
                warmupState = Volatile.Read(ref nativeProgramState);
                // Warmup is skipped only when resuming into an already active program. From Off,
                // the lanes are re-primed and a new native program is attempted.
                prefetchWarmupPending = warmupState != NativeProgramActive;
                if (warmupState == NativeProgramOff)
                {
                    ResetNativeBgmDelay(ResetSource.SongStart);
                    BeginNativeProgram();
                }
                // wasPlaying holds !IsPlaying, so the follow bump and PlayingStateChanged(true)
                // fire only on a transition into playing.
                wasPlaying = !IsPlaying;
                IsPlaying = true;
                if (wasPlaying) { _isPaused = false; BumpFollowState(); }
            }
            if (warmupState == NativeProgramActive)
                AsioManager.Instance.SetNativeBgmProgramPlaying(
                    NativeProgramGeneration, true, Volume, Volume, OutputRoute);
            EnsurePrefetchThread();
            // Wakes the worker out of its idle wait so rendering starts without the 20 ms poll.
            prefetchSignal.Set();
            if (wasPlaying) PlayingStateChanged?.Invoke(true);
        }
        public void Pause()
        {
            lock (lockObj)
            {
                if (IsPlaying && SampleProvider != null)
                {
                    // Paused is flagged only if something was actually playing. The reader
                    // position and the FIFO contents are kept for resuming.
                    _isPaused = true;
                    BumpFollowState();
                }
                IsPlaying = false;
            }
            if (IsNativeProgramPrepared)
                AsioManager.Instance.SetNativeBgmProgramPlaying(
                    NativeProgramGeneration, false, Volume, Volume, OutputRoute);
        }
        public void Stop()
        {
            // Stopping the native program bumps its generation, so worker snapshots taken before
            // this no longer match.
            StopNativeProgram();
            bool wasPlaying;
            lock (lockObj)
            {
                wasPlaying = IsPlaying;
                IsPlaying = false;
                var reader = FileReader;
                if (reader != null)
                {
                    try
                    {
                        // Rewinds to the start and marks the reader as no longer fresh.
                        reader.Position = 0;
                        readerFresh = false;
                    }
                    catch (Exception ex) when (ex is ObjectDisposedException or NullReferenceException)
                    {
                        // The reader was already released: treat like ReleaseReaderLocked.
                        Trace.WriteLine($"[BGM] disposed reader ignored while stopping: {ex.GetType().Name}");
                        // Fields are cleared only if no one has installed a different reader
                        // meanwhile.
                        if (FileReader == reader)
                        {
                            FileReader = null;
                            SampleProvider = null;
                            FileName = null;
                            FilePath = null;
                            registeredSongTitle = null;
                            Interlocked.Exchange(ref _totalTimeTicks, 0);
                            Interlocked.Exchange(ref _totalFrames, 0);
                        }
                    }
                }
                ResetVocalCancelFilter();
                speedPitch.Reset();
                productionHeadFrames = 0;
                // The segment restarts at frame 0 without forceNewBuild.
                BeginSegmentLocked(0); // seek position back to 0
                guideLane.ResetToStart();
            }
            // The FIFO is cleared after lockObj is released. The generation bump discards any
            // block the worker is still appending.
            lock (prefetchLock) ClearPrefetchBufferLocked(false, ResetSource.SongStart);
            // Queued packets in the mixers are dropped so no stale audio follows the stop.
            FlushBgmStreams();
            _level = _levelL = _levelR = 0f;
            _guideLevel = 0f;
            _monitorMainLevel = 0f;
            Interlocked.Exchange(ref _playedFrames, 0L);
            Interlocked.Exchange(ref _currentTimeTicks, 0);
            Volatile.Write(ref _positionPerMille, 0);
            Interlocked.Exchange(ref _segmentStartFrames, 0L);
            _isPaused = false;
            _isFadingOut = false;
            BumpFollowState();
            prefetchSignal.Set();
            // The event is raised outside both locks, and only when playback was running.
            if (wasPlaying) PlayingStateChanged?.Invoke(false);
        }
        public void Close()
        {
            Stop();
            lock (lockObj)
            {
                // Stop has already run. Expansion is cancelled before the reader is disposed, so a
                // late decode cannot publish for a closed song.
                CancelPcmExpansionLocked();
                FileReader?.Dispose();
                FileReader = null;
                pcmMain = null;
                SampleProvider = null;
                FileName = null;
                FilePath = null;
                registeredSongTitle = null;
                Interlocked.Exchange(ref _totalTimeTicks, 0);
                Interlocked.Exchange(ref _currentTimeTicks, 0);
                Interlocked.Exchange(ref _totalFrames, 0);
                Volatile.Write(ref _positionPerMille, 0);
                guideLane.Close();
            }

            // Advance serial to void stale renders
            AdvanceSongOpenSerial();
            BumpFollowState();
            NudgeFollowState();
        }
        private void FlushBgmStreams()
        {
            // The guide stream is flushed together with the three BGM streams.
            cachedPlaybackBgmStream?.ClearQueuedAudio();
            cachedPlaybackGuideStream?.ClearQueuedAudio();
            cachedSendBgmStream?.ClearQueuedAudio();
            cachedWasapiBgmStream?.ClearQueuedAudio();
        }
        public void Seek(int positionPerMille)
        {
            double totalSec;
            lock (lockObj)
            {
                if (FileReader == null) return;
                // The per-mille value scales the reader's total time. For example, 500 on a 200 s
                // song seeks to 100 s, and 1000 seeks to the end.
                totalSec = FileReader.TotalTime.TotalSeconds;
            }
            SeekSeconds(totalSec * positionPerMille / 1000.0);
        }
        public void SeekSeconds(double seconds)
        {
            // The playing state is sampled before anything changes and decides at the end whether
            // the native program restarts.
            bool wasPlaying = IsPlaying;
            if (IsNativeProgramPrepared) StopNativeProgram();
            lock (lockObj)
            {
                // The pending PCM source is swapped in first so the position below is written to
                // the reader that will actually play.
                SwapToPcmLocked(); // PCM playback swaps in at the seek
                if (FileReader == null || FileReader.Length == 0) return;
                double totalSec = FileReader.TotalTime.TotalSeconds;
                if (totalSec <= 0) return;

                seconds = Math.Clamp(seconds, 0, totalSec);
                // Bytes are taken proportionally and then floored to a frame boundary. Example:
                // Length 3528000 with 10 s total and a 2.5 s request gives 882000, already a
                // multiple of BlockAlign 8.
                long pos = (long)(FileReader.Length * (seconds / totalSec));
                int blockAlign = FileReader.WaveFormat.BlockAlign;
                pos = pos / blockAlign * blockAlign;
                if (pos > FileReader.Length) pos = FileReader.Length;
                FileReader.Position = pos;
                readerFresh = false;
                // The reader's own reported time becomes the position used for the guide sync and
                // the seek diagnostics.
                double actualSec = FileReader.CurrentTime.TotalSeconds;
                Volatile.Write(ref _lastSeekRequestedSec, seconds);
                Volatile.Write(ref _lastSeekActualSec, actualSec);
                seconds = actualSec;

                ResetVocalCancelFilter();
                speedPitch.Reset();

                // `_playedFrames` is in the tempo domain: source frames divided by the speed.
                int outputRate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
                long sourceFrames = ExactSourceFrames(FileReader, outputRate);
                long expectedFrames = Interlocked.Read(ref _totalFrames);
                // The frame count is clamped to the song total so the position cannot pass the
                // end.
                if (expectedFrames > 0 && sourceFrames > expectedFrames)
                    sourceFrames = expectedFrames;
                // Source frames are divided by speed. Example: 120000 source frames at speed 1.5
                // give 80000 played frames.
                long playedFrames = (long)(sourceFrames / Volatile.Read(ref _playbackSpeed));
                Interlocked.Exchange(ref _playedFrames, playedFrames);
                PublishPlaybackPosition(playedFrames);
                Interlocked.Exchange(ref _segmentStartFrames, sourceFrames);
                BeginSegmentLocked(sourceFrames); // restart the build at the seek point
                BumpFollowState();
                // The clear happens inside lockObj, so the worker cannot render from the new
                // position before old samples are dropped.
                lock (prefetchLock) ClearPrefetchBufferLocked(false, ResetSource.Seek);
                // The seek stays warming until the prebuffer refills.
                prefetchWarmupPending = true;
                ResetNativeBgmDelay(ResetSource.Seek);
                // The production head restarts at the seek point in output frames.
                productionHeadFrames = playedFrames;
                guideLane.SyncToMainSeconds(seconds);
                // The native program is rebuilt only for a seek made while playing; a paused seek
                // stays on the managed path until Play.
                if (wasPlaying) BeginNativeProgram();
            }
            prefetchSignal.Set();
            NudgeFollowState();
        }

        public int GetPositionPerMille() => Volatile.Read(ref _positionPerMille);
        public int PrefetchFillFloats => Volatile.Read(ref prefetchCount);
        public int PrefetchChannels => Volatile.Read(ref prefetchChannels);

        /// <summary>
        /// The counters are reset atomically; MaxFeedMs is a plain double write.
        /// </summary>
        public void ResetFeedStats()
        {
            Interlocked.Exchange(ref FeedCalls, 0);
            Interlocked.Exchange(ref FeedZeroFills, 0);
            Interlocked.Exchange(ref FeedWarmupSkips, 0);
            Interlocked.Exchange(ref FeedLaneWaitSkips, 0);
            Interlocked.Exchange(ref TickCalls, 0);
            Interlocked.Exchange(ref TickConsumedFrames, 0);
            Interlocked.Exchange(ref nativeProgramWriteCalls, 0);
            Interlocked.Exchange(ref nativeProgramFramesWritten, 0);
            Interlocked.Exchange(ref nativeProgramFallbacks, 0);
            MaxFeedMs = 0;
        }
        /// <summary>
        /// Public counters read by diagnostics. FeedCalls, FeedZeroFills, FeedWarmupSkips and
        /// FeedLaneWaitSkips are bumped only in FeedSamples, and FeedZeroFills also in
        /// TickNativeProgram.
        /// </summary>
        public long FeedCalls; public long FeedZeroFills; public double MaxFeedMs;
        public long FeedWarmupSkips;
        public long FeedLaneWaitSkips;

        /// <summary>
        /// Read and written only by FeedSamples, which uses it to ignore a second call for the same
        /// pump frame.
        /// </summary>
        private long lastFeedFrame = -1;

        internal void TickNativeProgram(int blockFrames, long nativeConsumed,
            int nativeGeneration)
        {
            Interlocked.Increment(ref TickCalls);
            int channels = Volatile.Read(ref prefetchChannels);
            int rate = Volatile.Read(ref prefetchSampleRate);
            if (IsPlaying)
            {
                // Same fallback as FeedSamples: a program that cannot carry the content is
                // stopped, and the managed path warms up and re-primes.
                if (IsNativeProgramPrepared && !NativeProgramContentEligible)
                {
                    StopNativeProgram();
                    prefetchWarmupPending = true;
                    ResetNativeBgmDelay(ResetSource.Route);
                    nativeProgramClock.Invalidate();
                    return;
                }
                // While the warmup has not finished, the clock is invalidated so no stale consumed
                // count carries over.
                if (!UpdateNativeProgramWarmup(blockFrames, channels, rate))
                {
                    nativeProgramClock.Invalidate();
                    return;
                }
            }
            // Frames are drained only for the active program of the matching generation.
            if (Volatile.Read(ref nativeProgramState) != NativeProgramActive
                || nativeGeneration != NativeProgramGeneration || channels <= 0)
            {
                nativeProgramClock.Invalidate();
                return;
            }

            // Due returns the frames the native side consumed beyond those already noted as
            // managed. The same number of frames is drained from the FIFO here.
            long frames = nativeProgramClock.Due(nativeConsumed);
            if (frames <= 0) return;
            // Draining happens in chunks of 16 native blocks. Example: 256-frame blocks in stereo
            // give 4096 frames, or 8192 floats, per chunk.
            int chunkFrames = Math.Max(1, blockFrames) * 16;
            int chunkFloats = chunkFrames * channels;
            if (bgmFloatBuffer.Length < chunkFloats) bgmFloatBuffer = new float[chunkFloats];
            bool guideActive = GuideActive;
            if (guideActive && guideFloatBuffer.Length < chunkFloats)
                guideFloatBuffer = new float[chunkFloats];
            float peakL = 0f, peakR = 0f, guidePeak = 0f;
            long produced = 0;
            bool drained = false;
            while (produced < frames)
            {
                int requested = (int)Math.Min(frames - produced, chunkFrames) * channels;
                int filled = ConsumePrefetchSamples(bgmFloatBuffer, requested, out drained,
                    guideActive ? guideFloatBuffer : null);
                if (filled <= 0) { Interlocked.Increment(ref FeedZeroFills); break; }
                // The drained samples are used here only for filtering, metering and position;
                // nothing in this method sends them to an output.
                if (VocalCancelEnabled)
                    vocalCancelFilter.Apply(bgmFloatBuffer, filled, channels, rate,
                        VocalCancelAmount, VocalCancelMode, VocalCancelReduceReverb);
                for (int index = 0; index < filled; index++)
                {
                    float peak = MathF.Abs(bgmFloatBuffer[index]);
                    // In interleaved data, index % channels == 0 is the first channel, counted as
                    // left. Every other channel counts as right, and mono counts entirely as left.
                    if (channels < 2 || index % channels == 0) { if (peak > peakL) peakL = peak; }
                    else if (peak > peakR) peakR = peak;
                }
                if (guideActive)
                    for (int index = 0; index < filled; index++)
                    {
                        float guidePeakCandidate = MathF.Abs(guideFloatBuffer[index]);
                        if (guidePeakCandidate > guidePeak) guidePeak = guidePeakCandidate;
                    }
                int filledFrames = filled / channels;
                produced += filledFrames;
                AdvancePlayedFrames(filledFrames);
                if (drained) break;
            }
            // Noting the produced frames keeps the next Due from draining them a second time.
            nativeProgramClock.NoteManaged(produced);
            Interlocked.Add(ref TickConsumedFrames, produced);
            if (produced > 0)
            {
                // Level decay is scaled by how many native blocks were covered. Example: 1024
                // frames with 256-frame blocks decay as 4 blocks.
                double renderedBlocks = (double)produced / Math.Max(1, blockFrames);
                float volume = Volume;
                float peak = Math.Max(peakL, peakR);
                _level = NativePumpModePolicy.DecayLevel(_level, Math.Min(peak * volume, 1f), renderedBlocks);
                _levelL = NativePumpModePolicy.DecayLevel(_levelL, Math.Min(peakL * volume, 1f), renderedBlocks);
                _levelR = NativePumpModePolicy.DecayLevel(_levelR, Math.Min(peakR * volume, 1f), renderedBlocks);
                _isStereo = channels >= 2;
                float mainVolume = guideActive ? volume * MonitorMainVolume : volume;
                _monitorMainLevel = NativePumpModePolicy.DecayLevel(
                    _monitorMainLevel, Math.Min(peak * mainVolume, 1f), renderedBlocks);
                // The guide meter rises only when the guide is active and the monitor route is on;
                // otherwise it decays toward zero.
                _guideLevel = guideActive && MonitorOutput
                    ? NativePumpModePolicy.DecayLevel(_guideLevel,
                        Math.Min(guidePeak * volume * GuideVolume, 1f), renderedBlocks)
                    : NativePumpModePolicy.DecayLevel(_guideLevel, 0f, renderedBlocks);
            }
            // Without Repeat, a drained source stops and rewinds here. With Repeat the call
            // returns at once.
            if (drained) FinishDrainedPlayback();
        }

        /// <summary>
        /// The managed pump path. Each call drains one device block from the FIFO, filters and
        /// meters it, then sends it as PCM16 to the mixers and native lanes. All timing and
        /// allocation figures are recorded in the finally block, even on early returns.
        /// </summary>
        public void FeedSamples(int samplesPerChannel, long frameId = 0L, long timestampUs = 0L)
        {
            long t0 = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref FeedCalls);
            long feedAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
            if (!IsPlaying) return;
            // A repeated pump frame id feeds nothing, so one frame never drains the FIFO twice.
            if (frameId > 0 && frameId == lastFeedFrame) return; // already fed for this pump frame
            if (frameId > 0) lastFeedFrame = frameId;

            AsioManager asioManager = AsioManager.Instance;
            int channels = Volatile.Read(ref prefetchChannels);
            int sampleRate = Volatile.Read(ref prefetchSampleRate);
            int requestedFloats = samplesPerChannel * channels;
            int filled = 0;
            if (IsNativeProgramPrepared && !NativeProgramContentEligible)
            {
                StopNativeProgram();
                prefetchWarmupPending = true;
                ResetNativeBgmDelay(ResetSource.Route);
            }
            // Returns false while a native program is waiting or filling, so the managed feed
            // holds until the native path takes over or falls back.
            bool updatedWarmup = UpdateNativeProgramWarmup(samplesPerChannel, channels, sampleRate);
            if (!updatedWarmup)
            {
                Interlocked.Increment(ref FeedWarmupSkips);
                return;
            }
            // When the native program is active, the managed lanes skip their native writes and
            // delays below; they only note consumed frames on the program clock.
            bool nativeProgram = IsNativeProgramActive;
            if (prefetchWarmupPending)
            {
                // Example: 48000 Hz stereo with a 512-float request needs max(512, 4800) = 4800
                // floats. A source that has already ended counts as warm so a short tail still
                // plays.
                int warmupFloats = Math.Max(requestedFloats, sampleRate * PrefetchWarmupMs / 1000 * channels);
                bool warmedUp;
                lock (prefetchLock) warmedUp = prefetchCount >= warmupFloats || prefetchSourceEnded;
                if (!warmedUp)
                {
                    // Serve nothing until the prebuffer is warm.
                    Interlocked.Increment(ref FeedWarmupSkips);
                    return;
                }
                prefetchWarmupPending = false;
            }
            long consumeStart = Stopwatch.GetTimestamp();
            if (bgmFloatBuffer.Length < requestedFloats)
                bgmFloatBuffer = new float[requestedFloats];
                bool guideActive = GuideActive;
                if (guideActive && guideFloatBuffer.Length < requestedFloats) guideFloatBuffer = new float[requestedFloats];
                // Near drain end the pool can hold fewer floats than a feed asks for: serve the
                // held tail and let the zero fill below pad the block.
                filled = ConsumePrefetchSamples(bgmFloatBuffer, requestedFloats, out bool sourceDrained,
                    guideActive ? guideFloatBuffer : null);
                if (filled == 0) Interlocked.Increment(ref FeedZeroFills);
                if (filled > 0)
                {
                    AdvancePlayedFrames(filled / channels);
                    // Frames taken by this managed path are noted on the program clock, so
                    // TickNativeProgram does not drain them again.
                    if (nativeProgram) nativeProgramClock.NoteManaged(filled / channels);
                }
                if (sourceDrained) FinishDrainedPlayback();
                asioManager.RecordBgmReadLockProcessing(consumeStart, Stopwatch.GetTimestamp(), samplesPerChannel);

                // With nothing drained, the meters drop to zero at once instead of decaying.
                if (filled == 0)
                {
                    _level = _levelL = _levelR = 0f;
                    _guideLevel = 0f;
                    _monitorMainLevel = 0f;
                    return;
                }

                if (filled < requestedFloats)
                {
                    long clearStart = Stopwatch.GetTimestamp();
                    Array.Clear(bgmFloatBuffer, filled, requestedFloats - filled);
                    asioManager.RecordBgmSilenceFillProcessing(clearStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                }

                // The filter runs over the whole padded block, so its state advances at the device
                // rate.
                if (VocalCancelEnabled)
                {
                    long vocalCancelStart = Stopwatch.GetTimestamp();
                    vocalCancelFilter.Apply(
                        bgmFloatBuffer,
                        requestedFloats,
                        channels,
                        sampleRate,
                        VocalCancelAmount,
                        VocalCancelMode,
                        VocalCancelReduceReverb);
                    asioManager.RecordBgmVocalCancelProcessing(vocalCancelStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                }

                // ---- Level measurement (デバイス幅)
                long peakStart = Stopwatch.GetTimestamp();
                float peakL = 0f;
                float peakR = 0f;
                for (int i = 0; i < filled; i++)
                {
                    float absSample = MathF.Abs(bgmFloatBuffer[i]);
                    if (channels < 2 || i % channels == 0)
                    {
                        if (absSample > peakL) peakL = absSample;
                    }
                    else if (absSample > peakR) peakR = absSample;
                }

                float calculatedPeak = Math.Max(peakL, peakR);
                float scaledPeak = Math.Min(calculatedPeak * Volume, 1.0f);
                float oldPeak = _level;
                // Fast attack, slow release. Example: an old level of 0.8 and a new peak of 0.2
                // give 0.8 * 0.85 + 0.2 * 0.15 = 0.71.
                _level = scaledPeak >= oldPeak ? scaledPeak : (oldPeak * 0.85f + scaledPeak * 0.15f);

                float scaledL = Math.Min(peakL * Volume, 1.0f);
                float scaledR = Math.Min(peakR * Volume, 1.0f);
                float oldL = _levelL;
                float oldR = _levelR;
                _levelL = scaledL >= oldL ? scaledL : (oldL * 0.85f + scaledL * 0.15f);
                _levelR = scaledR >= oldR ? scaledR : (oldR * 0.85f + scaledR * 0.15f);
                _isStereo = channels >= 2;
                // With a guide active, the main monitor meter uses the main-lane gain, matching
                // the playback stream volume set below.
                float monitorMainVolume = GuideActive ? Volume * MonitorMainVolume : Volume;
                float scaledMonitorMain = Math.Min(calculatedPeak * monitorMainVolume, 1.0f);
                float oldMonitorMain = _monitorMainLevel;
                _monitorMainLevel = scaledMonitorMain >= oldMonitorMain
                    ? scaledMonitorMain
                    : (oldMonitorMain * 0.85f + scaledMonitorMain * 0.15f);
                asioManager.RecordBgmPeakProcessing(peakStart, Stopwatch.GetTimestamp(), samplesPerChannel);

                var playback = session.PlaybackAudioMixer;
                var send = session.SendAudioMixer;
                var broadcast = session.BroadcastMixer;
                bool guideRequested = GuideActive;
                // Resolve folds the route, the mixers that exist, the native send and broadcast
                // state, the guide and the echo return into one set of destination flags.
                BgmDestinations destinations = BgmDestinations.Resolve(
                    OutputRoute, asioManager.IsNativeSendActive,
                    playback != null, send != null, broadcast != null,
                    AudioEngine.Instance.ShouldFeedManagedBroadcastMixer,
                    guideRequested, EchoReturn.IsActive);
                bool needPlayback = destinations.Playback;
                bool needSend = destinations.Send;
                bool hasNativeSend = destinations.NativeSend;
                bool needBroadcast = destinations.Wasapi;
                bool hasGuide = destinations.Guide;
                // An unrouted guide decays toward silence on its meter even when nothing goes out.
                if (!hasGuide) _guideLevel *= 0.85f;
                if (destinations.None) return;

                if (destinations.NeedsMainPcm)
                {
                    long convertStart = Stopwatch.GetTimestamp();
                    if (bgmShortBuffer.Length < requestedFloats)
                        bgmShortBuffer = new short[requestedFloats];

                    // Samples are clamped to [-1, 1] and scaled by 32767 with truncation. Example:
                    // 1.2 gives 32767, and -0.5 gives -16383.
                    for (int i = 0; i < requestedFloats; i++)
                    {
                        float val = bgmFloatBuffer[i];
                        if (val > 1.0f) val = 1.0f;
                        else if (val < -1.0f) val = -1.0f;
                        bgmShortBuffer[i] = (short)(val * 32767.0f);
                    }
                    asioManager.RecordBgmFloatToPcm16Processing(convertStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                    int byteLen = requestedFloats * 2;

                    // Pending re-prime: reset the delay lines and the native lane, then
                    // hold until the lane is primed again.
                    int primeLookahead = nativeProgram ? 0 : asioManager.NativeBgmLookaheadFrames;
                    // Exchange consumes the pending request once. The delay lines and the native
                    // lane are reset together so neither holds samples from before the reset.
                    if (!nativeProgram && Interlocked.Exchange(ref bgmLanePrimePending, 0) != 0)
                    {
                        bgmDelay.Reset(); guideDelay.Reset(); bgmLaneReady = false;
                        asioManager.RequestNativeBgmLaneReset();
                    }
                    // Re-prime when the lookahead request changes the settled target.
                    if (!nativeProgram && primeLookahead > 0 && bgmLaneReady
                        && bgmDelayTargetFloats != primeLookahead * channels)
                    {
                        asioManager.BgmLaneResetLookahead = primeLookahead;
                        asioManager.BgmLaneResetDelayFloats = bgmDelayTargetFloats;
                        bgmDelay.Reset(); guideDelay.Reset(); bgmLaneReady = false;
                        asioManager.RequestNativeBgmLaneReset();
                    }
                    if (!nativeProgram && !bgmLaneReady)
                    {
                        // A negative result means the native lane is not ready. Otherwise the
                        // result is the lookahead in frames, stored in floats, for example 256
                        // frames stereo as 512 floats.
                        int lanePrime = asioManager.TryPrimeNativeBgmLane();
                        if (lanePrime < 0)
                        {
                            // The lane is not ready yet: hold the whole consume and silence the meters.
                            Interlocked.Increment(ref FeedLaneWaitSkips);
                            _level = _levelL = _levelR = 0f;
                            _guideLevel = 0f;
                            _monitorMainLevel = 0f;
                            return;
                        }
                        bgmLaneReady = true;
                        bgmDelayTargetFloats = lanePrime * channels;
                    }

                    // The dedicated lanes carry the BGM delayed by the lane lookahead; without a
                    // lookahead the BGM goes out exactly as produced.
                    int lookaheadFloats = nativeProgram ? 0 : bgmDelayTargetFloats;
                    bool delayActive = lookaheadFloats > 0;
                    short[] dedicatedShort = bgmShortBuffer;
                    if (delayActive)
                    {
                        // Growing the delay line requests a re-prime, taken on the next feed and
                        // counted in PrimeByBgmGrow.
                        if (bgmDelay.EnsureCapacity(lookaheadFloats + requestedFloats * 2))
                        {
                            Interlocked.Increment(ref PrimeByBgmGrow);
                            Volatile.Write(ref bgmLanePrimePending, 1);
                            bgmLaneReady = false;
                        }
                        bgmDelay.Push(bgmShortBuffer, requestedFloats);
                        if (bgmDelayedBuffer.Length < requestedFloats) bgmDelayedBuffer = new short[requestedFloats];
                        // The block pushed now comes back out lookaheadFloats later. When TryPop
                        // reports the history is not deep enough yet, a silent block goes out
                        // instead.
                        if (!bgmDelay.TryPop(bgmDelayedBuffer, requestedFloats, lookaheadFloats))
                            Array.Clear(bgmDelayedBuffer, 0, requestedFloats);
                        dedicatedShort = bgmDelayedBuffer;
                    }
                    if (!destinations.NeedsPooledPacket)
                    {
                        // No managed peer needs a packet, but the native send lane still gets the BGM.
                        if (hasNativeSend && !nativeProgram)
                        {
                            long sendStart = Stopwatch.GetTimestamp();
                            WriteNativeSendLane(asioManager, dedicatedShort, Volume,
                                requestedFloats, channels);
                            asioManager.RecordBgmSendEnqueueProcessing(
                                sendStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                        }
                    }
                    else
                    {
                    long packetCreateStart = Stopwatch.GetTimestamp();
                    AsioGcSnapshot packetGcBefore = asioManager.CaptureGcSnapshot();
                    AudioPacket packet = CreatePooledBgmPacket(dedicatedShort, byteLen, channels, timestampUs);
                    asioManager.RecordBgmPacketCreateProcessing(packetCreateStart, Stopwatch.GetTimestamp(), samplesPerChannel, packetGcBefore);
                    // The packet starts with one reference. Retains raise it to one per
                    // destination, and the finally releases every reference no stream took.
                    // Example: fanout 3 with playback skipped gives sent 2, so one is released.
                    int fanout = destinations.FanoutCount;

                    if (hasNativeSend && !nativeProgram)
                    {
                        long sendStart = Stopwatch.GetTimestamp();
                        WriteNativeSendLane(asioManager, dedicatedShort, Volume,
                            requestedFloats, channels);
                        asioManager.RecordBgmSendEnqueueProcessing(sendStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                    }

                    // One reference per destination.
                    for (int extra = 1; extra < fanout; extra++)
                        packet.Retain();

                    int sent = 0;
                    try
                    {
                        // While only the light keepalive demand is active, the playback reference
                        // is not enqueued and is released in the finally.
                        if (needPlayback && !ManagedPeerDemand.LightActive)
                        {
                            long playbackStart = Stopwatch.GetTimestamp();
                            AudioStream ps = GetCachedBgmStream(playback, ref cachedPlaybackMixer, ref cachedPlaybackBgmStream);
                            // With a guide active, scale by the MAIN-lane gain.
                            float lane = guideRequested ? Volume * MonitorMainVolume : Volume;
                            ps.Volume = lane;
                            ps.Enqueue(packet);
                            sent++;
                            asioManager.RecordBgmPlaybackEnqueueProcessing(playbackStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                        }

                        if (needSend)
                        {
                            long sendStart = Stopwatch.GetTimestamp();
                            AudioStream ss = GetCachedBgmStream(send, ref cachedSendMixer, ref cachedSendBgmStream);
                            // Send and broadcast carry the plain BGM volume; only the playback
                            // lane uses the main-lane gain.
                            ss.Volume = Volume;
                            ss.Enqueue(packet);
                            sent++;
                            asioManager.RecordBgmSendEnqueueProcessing(sendStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                        }

                        if (needBroadcast)
                        {
                            long wasapiStart = Stopwatch.GetTimestamp();
                            AudioStream ws = GetCachedBgmStream(broadcast, ref cachedWasapiMixer, ref cachedWasapiBgmStream);
                            ws.Volume = Volume;
                            ws.Enqueue(packet);
                            sent++;
                            asioManager.RecordBgmWasapiEnqueueProcessing(wasapiStart, Stopwatch.GetTimestamp(), samplesPerChannel);
                        }
                    }
                    finally
                    {
                        // Drop any references we couldn't hand off.
                        for (int spare = sent; spare < fanout; spare++)
                            packet.Release();
                    }
                    } // end of: needed the shared pooled packet
                }

                // The guide is padded, converted to PCM16 and metered on the full block, using the
                // same rules as the BGM.
                if (hasGuide && guideActive)
                {
                    if (filled < requestedFloats) Array.Clear(guideFloatBuffer, filled, requestedFloats - filled);
                    if (guideShortBuffer.Length < requestedFloats) guideShortBuffer = new short[requestedFloats];
                    float guidePeak = 0f;
                    for (int i = 0; i < requestedFloats; i++)
                    {
                        float guideSample = guideFloatBuffer[i];
                        float absGuide = guideSample < 0f ? -guideSample : guideSample;
                        if (absGuide > guidePeak) guidePeak = absGuide;
                        if (guideSample > 1.0f) guideSample = 1.0f;
                        else if (guideSample < -1.0f) guideSample = -1.0f;
                        guideShortBuffer[i] = (short)(guideSample * 32767.0f);
                    }
                    float guideScaledPeak = Math.Min(guidePeak * Volume * GuideVolume, 1.0f);
                    float oldGuide = _guideLevel;
                    _guideLevel = guideScaledPeak >= oldGuide ? guideScaledPeak : (oldGuide * 0.85f + guideScaledPeak * 0.15f);
                    short[] guideDedicated = guideShortBuffer;
                    // The guide is delayed by the same target as the BGM lane so the two stay
                    // sample-aligned on the dedicated lanes.
                    if (bgmDelayTargetFloats > 0)
                    {
                        if (guideDelay.EnsureCapacity(bgmDelayTargetFloats + requestedFloats * 2))
                        {
                            Interlocked.Increment(ref PrimeByGuideGrow);
                            Volatile.Write(ref bgmLanePrimePending, 1);
                            bgmLaneReady = false;
                        }
                        guideDelay.Push(guideShortBuffer, requestedFloats);
                        if (guideDelayedBuffer.Length < requestedFloats) guideDelayedBuffer = new short[requestedFloats];
                        if (!guideDelay.TryPop(guideDelayedBuffer, requestedFloats, bgmDelayTargetFloats))
                            Array.Clear(guideDelayedBuffer, 0, requestedFloats);
                        guideDedicated = guideDelayedBuffer;
                    }
                    // Managed peers only; no guide packets while only the light keepalive is active.
                    if (!ManagedPeerDemand.LightActive)
                    {
                        // One guide packet with a single reference goes to the playback mixer's
                        // separate "bgm_guide" stream at the guide gain.
                        AudioPacket guidePacket = CreatePooledBgmPacket(guideDedicated, requestedFloats * 2, channels, timestampUs);
                        AudioStream gs = GetCachedBgmStream(
                            playback, ref cachedPlaybackGuideMixer, ref cachedPlaybackGuideStream,
                            "bgm_guide");
                        gs.Volume = Volume * GuideVolume;
                        gs.Enqueue(guidePacket);
                    }
                }
                // Native MAIN lane: the BGM (plus guide) on the pump clock, fanned out
                // separately to the monitor and broadcast lanes.
                if (destinations.NativeLane && destinations.NeedsMainPcm && !nativeProgram)
                    WriteNativeMonitorLane(asioManager, bgmShortBuffer, Volume, MonitorMainVolume,
                        hasGuide && guideActive ? guideShortBuffer : null, GuideVolume,
                        requestedFloats, channels, destinations.MonitorLane, destinations.BroadcastLane);
            }
            finally
            {
                // Runs on every exit, including the early returns. MaxFeedMs is updated with a
                // plain compare and write.
                AllocationDiagnostics.Record(12, feedAllocStart);
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                if (ms > MaxFeedMs) MaxFeedMs = ms;
            }
        }
        private void EnsurePrefetchThread()
        {
            // A live worker is reused. A new one is a background thread, so it never keeps the
            // process alive.
            if (prefetchThread?.IsAlive == true) return;
            prefetchStopRequested = false;
            prefetchThread = new Thread(PrefetchWorker)
            {
                IsBackground = true,
                Name = "BGM Prefetch",
                Priority = ThreadPriority.AboveNormal
            };
            prefetchThread.Start();
        }
        private void StopPrefetchThread()
        {
            prefetchStopRequested = true;
            prefetchSignal.Set();
            // Waits up to one second for the worker, then drops the reference whether or not it
            // finished.
            prefetchThread?.Join(1000);
            prefetchThread = null;
        }
        private void ConfigurePrefetchBuffer(int sampleRate, int channels)
        {
            // Zero or negative values become 1, so the frame and millisecond conversions never
            // divide by zero.
            channels = Math.Max(1, channels);
            sampleRate = Math.Max(1, sampleRate);
            Volatile.Write(ref prefetchChannels, channels);
            Volatile.Write(ref prefetchSampleRate, sampleRate);
            int bufferFloats = Math.Max(PrefetchBufferFrames, sampleRate) * channels;
            lock (prefetchLock)
            {
                // Both rings are reallocated only when their size changes. The read buffer only
                // ever grows.
                if (prefetchBuffer.Length != bufferFloats)
                    prefetchBuffer = new float[bufferFloats];
                if (prefetchGuideBuffer.Length != bufferFloats) prefetchGuideBuffer = new float[bufferFloats];
                if (prefetchReadBuffer.Length < PrefetchReadFrames * channels)
                    prefetchReadBuffer = new float[PrefetchReadFrames * channels];
                ClearPrefetchBufferLocked(false, ResetSource.Reconfigure);
            }
        }
        // Every reset here also requests a lane re-prime.
        private void ClearPrefetchBufferLocked(bool sourceEnded,
            ResetSource source = ResetSource.Other)
        {
            // Each clear also requests a lane re-prime, bumps the generation and resets the ended
            // flag to the given value.
            ResetNativeBgmDelay(source);
            prefetchReadIndex = 0;
            prefetchWriteIndex = 0;
            prefetchCount = 0;
            prefetchSourceEnded = sourceEnded;
            prefetchGeneration++;
        }

        // Copies up to requestedFloats from the FIFO (and the matching guide samples) into the
        // caller's buffers. Returns the number of floats copied, which can be 0 once the
        // source has drained.
        private int ConsumePrefetchSamples(float[] destination, int requestedFloats,
            out bool sourceDrained, float[] guideDestination = null)
        {
            int copied = 0;
            lock (prefetchLock)
            {
                // Short tail during drain: what the pool holds (zero fill pads the block).
                int target = Math.Min(requestedFloats, prefetchCount);
                while (copied < target)
                {
                    // Copies happen in at most two runs around the ring end. Example: a
                    // 96000-float ring, read index 95000 and a 2048 request copy 1000 floats, then
                    // 1048 from index 0.
                    int copyCount = Math.Min(target - copied, prefetchBuffer.Length - prefetchReadIndex);
                    Array.Copy(prefetchBuffer, prefetchReadIndex, destination, copied, copyCount);
                    if (guideDestination != null)
                        Array.Copy(prefetchGuideBuffer, prefetchReadIndex, guideDestination, copied, copyCount);
                    prefetchReadIndex = (prefetchReadIndex + copyCount) % prefetchBuffer.Length;
                    copied += copyCount;
                }
                prefetchCount -= copied;
                // Drained means both that the source reported its end and that the FIFO is now
                // empty.
                sourceDrained = prefetchSourceEnded && prefetchCount == 0;
            }
            return copied;
        }
        // Appends rendered samples (and the aligned guide samples, or silence) to the FIFO.
        private void AppendPrefetchSamples(float[] source, int sourceOffset, int count, int generation, float[] guide = null)
        {
            int appended = 0;
            lock (prefetchLock)
            {
                // A generation mismatch means a seek or stop cleared the FIFO after this block was
                // rendered, so the block is dropped whole.
                if (generation != prefetchGeneration) return; // seek cleared this; stale read
                // Input is truncated to the free space; with a full ring nothing is appended. The
                // worker sizes its reads from the free space, so this normally fits.
                int target = Math.Min(count, prefetchBuffer.Length - prefetchCount);
                while (appended < target)
                {
                    int copyCount = Math.Min(target - appended, prefetchBuffer.Length - prefetchWriteIndex);
                    Array.Copy(source, sourceOffset + appended, prefetchBuffer, prefetchWriteIndex, copyCount);
                    if (guide != null) Array.Copy(guide, sourceOffset + appended, prefetchGuideBuffer, prefetchWriteIndex, copyCount);
                    else Array.Clear(prefetchGuideBuffer, prefetchWriteIndex, copyCount);
                    prefetchWriteIndex = (prefetchWriteIndex + copyCount) % prefetchBuffer.Length;
                    appended += copyCount;
                }
                prefetchCount += appended;
            }
        }
        private void MarkPrefetchSourceEnded()
        {
            lock (prefetchLock) prefetchSourceEnded = true;
        }
        private void PrefetchWorker()
        {
            // The scope registers the thread for pro-audio scheduling and is left when the worker
            // exits.
            using var proAudio = ProAudioThread.Enter("BGM Prefetch");
            try
            {
                PrefetchLoop();
            }
            catch (Exception ex)
            {
                // A fault here must not leave IsPlaying true with nothing coming out.
                Interlocked.Increment(ref SourceReadFailures);
                lastSourceError = $"worker {ex.GetType().Name}: {ex.Message}";
                Trace.WriteLine($"[BGM] プリフェッチスレッドが落ちた: {lastSourceError}");
                // Any exception escaping the loop drops the source and stops playback, so
                // IsPlaying cannot stay true with nothing produced.
                DropSourceAndStop();
                NotifyPlaybackFailed("BGM の先読みが止まりました。曲を開き直してください。");
            }
        }
        private void PrefetchLoop()
        {
            while (!prefetchStopRequested)
            {
                if (!IsPlaying)
                {
                    // Idle polling: waits up to 20 ms or until a Play, Stop or seek signal
                    // arrives.
                    prefetchSignal.WaitOne(20);
                    continue;
                }
                // While the native side is still discarding its old ring, the worker polls every
                // millisecond and renders nothing.
                if (Volatile.Read(ref nativeProgramState) == NativeProgramWaitingReset)
                {
                    int expectedGeneration = NativeProgramGeneration;
                    if (!AsioManager.Instance.IsNativeBgmProgramResetComplete(
                            expectedGeneration, nativeProgramDiscardTarget))
                    {
                        prefetchSignal.WaitOne(1);
                        continue;
                    }
                    // Moves to Filling only if the state is still WaitingReset, so a concurrent
                    // stop to Off is not overwritten.
                    Interlocked.CompareExchange(ref nativeProgramState,
                        NativeProgramFilling, NativeProgramWaitingReset);
                    Volatile.Read(ref nativeProgramState);
                }
                int channels = Volatile.Read(ref prefetchChannels);
                // Guide reading happens here, off the pump thread and outside lockObj.
                if (guideLane.IsLoaded) FillGuideStep(); // reader work stays off the pump thread
                int writable;
                lock (prefetchLock)
                {
                    writable = prefetchBuffer.Length - prefetchCount;
                    // Once the source has ended, nothing more is rendered until a clear resets the
                    // flag.
                    if (prefetchSourceEnded) writable = 0;
                }
                if (writable <= 0)
                {
                    prefetchSignal.WaitOne(2);
                    continue;
                }

                // Reads are capped at 512 frames. Example: 300 free floats give a 300-float read
                // instead of 1024.
                int readCount = Math.Min(writable, PrefetchReadFrames * channels);
                if (prefetchReadBuffer.Length < readCount) prefetchReadBuffer = new float[readCount];
                int deliveredFloats = 0;
                bool sourceEnded = false;
                bool guideComposed = false;
                bool bandsReady = false;
                long markSegStart = 0;
                long markOffset = 0;
                uint markRev = 0;
                uint markNextRev = 0;
                int readFrameInSegment = -1;
                int nativeGeneration = 0;

                int generation;
                // The generation is taken before rendering. If a seek or stop clears the FIFO
                // meanwhile, the block is discarded below.
                lock (prefetchLock) generation = prefetchGeneration;
                try
                {
                    lock (lockObj)
                    {
                        // The provider is read again under lockObj because a seek may have swapped
                        // it. A continue inside this lock leaves the lock.
                        ISampleProvider source = SampleProvider; // the swap may have landed since the read
                        if (!IsPlaying || source == null) continue; // Stop ran; drain is reset
                        if (Volatile.Read(ref nativeProgramState) == NativeProgramWaitingReset) continue;
                        markSegStart = stampSegment.SegStart;
                        markOffset = stampSegment.Offset;
                        markRev = stampSegment.Rev;
                        nativeGeneration = Volatile.Read(ref nativeProgramGeneration);
                        // Instance local, not a field: an overlapped lockObj wait must never read
                        // another iteration's wrap state.
                        var wrap = new WorkerWrap(this, markRev);
                        deliveredFloats = BgmWorkerRead.Read(
                            speedPitch, source, prefetchReadBuffer, readCount,
                            ref wrap, out int wrapFrame, out sourceEnded);
                        uint readRevAfter = wrap.Rev;
                        if (deliveredFloats > 0)
                        {
                            int deliveredFrames = deliveredFloats / channels;
                            // The wrap position comes back in floats and is converted to frames;
                            // -1 means no wrap occurred in this block.
                            int segmentWrapFrame = wrapFrame >= 0 ? wrapFrame / channels : -1;
                            // Compose the guide into the same interleaved order as the FIFO.
                            if (guideLane.IsLoaded)
                                guideComposed = ComposeGuideLocked(deliveredFrames, channels, segmentWrapFrame);
                            if (channels >= 2)
                            {
                                ComputeProgramBandsLocked(deliveredFrames, channels, segmentWrapFrame);
                                bandsReady = Volatile.Read(ref nativeProgramState) != NativeProgramOff;
                            }
                            // After a wrap, the head counts only the frames after the restart.
                            // Example: 512 delivered frames with a wrap at frame 200 give a head
                            // of 312.
                            productionHeadFrames = segmentWrapFrame >= 0
                                ? deliveredFrames - segmentWrapFrame
                                : productionHeadFrames + deliveredFrames;
                            stampSegment.Advance(deliveredFrames, segmentWrapFrame, readRevAfter);
                            readFrameInSegment = segmentWrapFrame;
                            markNextRev = stampSegment.Rev;
                        }
                    }
                }
                catch (Exception readEx)
                {
                    // Any fault while rendering main audio ends playback of this song; the guide
                    // has its own narrower handler.
                    HandleSourceReadFailure(readEx);
                    continue;
                }
                if (deliveredFloats > 0)
                {
                    bool current;
                    lock (prefetchLock) current = generation == prefetchGeneration;
                    if (current)
                    {
                        int nativeState = Volatile.Read(ref nativeProgramState);
                        int nativeGenerationSnapshot = nativeGeneration;
                        // For a filling or active program, the block is converted to the host's
                        // channel count, marked, and written to the native ring. Written frames
                        // are counted only when the whole block went in.
                        if (nativeState is NativeProgramFilling or NativeProgramActive)
                        {
                            int hostChannels = AsioManager.Instance.NativeBgmProgramOutputChannels;
                            int converted = NativeBgmProgramConverter.ConvertProgram(
                                prefetchReadBuffer, guideComposed ? workerGuideBuffer : null,
                                bandsReady ? programBandBuffer : null, deliveredFloats,
                                channels, hostChannels, ref nativeProgramWriteBuffer);
                            int markCount = programMarkWriter.Plan(
                                nativeGenerationSnapshot, converted,
                                markSegStart, markOffset, readFrameInSegment,
                                programMarkPlans, markRev, markNextRev);
                            int nativeWritten = AsioManager.Instance.WriteNativeBgmProgram(
                                nativeProgramWriteBuffer, converted, nativeGenerationSnapshot,
                                new ReadOnlySpan<BgmProgramMarkPlan>(programMarkPlans, 0, markCount));
                            programMarkWriter.Commit(nativeGenerationSnapshot, converted,
                                nativeWritten, readFrameInSegment);
                            if (nativeWritten == converted)
                            {
                                Interlocked.Increment(ref nativeProgramWriteCalls);
                                Interlocked.Add(ref nativeProgramFramesWritten, nativeWritten);
                            }
                            else if (nativeGenerationSnapshot == NativeProgramGeneration)
                                Volatile.Write(ref nativeProgramFaultPending, 1);
                        }
                        // The managed FIFO is filled in every mode; with the program active,
                        // TickNativeProgram drains it frame for frame against the native
                        // consumption.
                        AppendPrefetchSamples(prefetchReadBuffer, 0, deliveredFloats, generation,
                            guideComposed ? workerGuideBuffer : null);
                    }
                }
                if (sourceEnded) MarkPrefetchSourceEnded();
                if (guideLane.IsLoaded) FillGuideStep(); // and once more after the prefetch
                // An empty read waits up to 10 ms before trying again.
                if (deliveredFloats == 0) prefetchSignal.WaitOne(10);
            }
        }
        private void HandleSourceReadFailure(Exception ex)
        {
            Interlocked.Increment(ref SourceReadFailures);
            // Without a file name a generic label is used in the message and the trace.
            string name = FileName ?? "曲";
            lastSourceError = $"{ex.GetType().Name}: {ex.Message}";
            Trace.WriteLine($"[BGM] 音源を読めなくなったので停止する: {name}: {lastSourceError}");
            DropSourceAndStop();
            NotifyPlaybackFailed($"「{name}」を読み込めなくなったので再生を止めました。" +
                                 "ファイルが移動・削除されていないか確認してください。");
        }

        // The source is unreadable. Release it, stop, and leave the player in a state
        // that cannot dereference a dead reader: FileReader and SampleProvider are
        // normally set together under lockObj, so SampleProvider must not be left
        // alive once the reader is disposed.
        private void DropSourceAndStop()
        {
            WaveStream broken;
            bool wasPlaying;
            lock (lockObj)
            {
                // Reader and provider are cleared together under lockObj. Disposal then happens
                // outside the lock, with any exception ignored.
                broken = FileReader;
                FileReader = null;
                SampleProvider = null;
                if ((object)broken == pcmMain) pcmMain = null;
                wasPlaying = IsPlaying;
                IsPlaying = false;
                speedPitch.Reset();
                BeginSegmentLocked(0);
            }
            try { broken?.Dispose(); } catch { }
            // The FIFO is marked ended rather than cleared, and playback is already off.
            MarkPrefetchSourceEnded();
            StopNativeProgram();
            FlushBgmStreams();
            _level = _levelL = _levelR = 0f;
            _guideLevel = 0f;
            _monitorMainLevel = 0f;
            Interlocked.Exchange(ref _playedFrames, 0L);
            Interlocked.Exchange(ref _currentTimeTicks, 0);
            Volatile.Write(ref _positionPerMille, 0);
            Interlocked.Exchange(ref _segmentStartFrames, 0L);
            _isPaused = false;
            BumpFollowState();
            if (wasPlaying)
            {
                // This loop is still running, so an exception must not leak from here.
                try { PlayingStateChanged?.Invoke(false); }
                catch (Exception ex) { Trace.WriteLine($"[BGM] PlayingStateChanged 購読側で例外: {ex.Message}"); }
            }
        }
        // Source-side work for the additive guide lane. Runs on the prefetch thread.
        private void FillGuideStep()
        {
            // Guide faults are handled separately, so a broken guide never stops the main song.
            try { guideLane.FillStep(false); }
            catch (Exception ex) { DropGuideAfterFailure(ex); }
        }
        // A dead guide reader must not take the MAIN source with it: drop just the guide.
        private void DropGuideAfterFailure(Exception ex)
        {
            Interlocked.Increment(ref SourceReadFailures);
            lastSourceError = $"guide {ex.GetType().Name}: {ex.Message}";
            Trace.WriteLine($"[BGM] ガイド音源を読めなくなったので外す: {lastSourceError}");
            // Closing the guide may itself throw on a dead reader; that is ignored so the failure
            // notice still goes out.
            try { guideLane.Close(); } catch { }
            NotifyPlaybackFailed("ガイド曲を読み込めなくなったので、ガイドを外しました。");
        }
        // Caller holds lockObj. Pull the guide samples aligned with the main read (same output
        // frames). Returns false on a guide read fault (the guide is dropped).
        private bool ComposeGuideLocked(int frames, int channels, int wrapFrame)
        {
            // The guide supplies exactly the frames the main read delivered. The wrap frame lets
            // it restart in step with a repeat wrap.
            int n = frames * channels;
            if (workerGuideBuffer.Length < n) workerGuideBuffer = new float[n];
            try
            {
                guideLane.ConsumeForMain(workerGuideBuffer, frames, channels, wrapFrame);
                return true;
            }
            catch (Exception ex) { DropGuideAfterFailure(ex); return false; }
        }
        // Caller holds lockObj. Four-band energies of the rendered block.
        private void ComputeProgramBandsLocked(int frames, int channels, int wrapFrame)
        {
            // Four band values per frame. Example: 512 frames need a 2048-float buffer, which only
            // ever grows.
            if (programBandBuffer.Length < frames * 4)
                programBandBuffer = new float[frames * 4];
            int rate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
            BgmWorkerRead.ComputeBands(programVocalBands, prefetchReadBuffer,
                frames, channels, rate, wrapFrame, programBandBuffer);
        }

        private void NotifyPlaybackFailed(string message)
        {
            // A throwing subscriber is only traced, so this is safe to call from the worker loop.
            try { PlaybackFailed?.Invoke(message); }
            catch (Exception ex) { Trace.WriteLine("[BGM] PlaybackFailed 購読側で例外: " + ex.Message); }
        }

        // Advances the played position; with Repeat on it wraps at the end of the song.
        private void AdvancePlayedFrames(long frames)
        {
            // Example: 480000 total frames at speed 1.25 give 384000 played frames per lap. With
            // Repeat, played frame 384100 wraps to 100.
            long played = Interlocked.Add(ref _playedFrames, frames);
            long songFrames = (long)(Interlocked.Read(ref _totalFrames) / Volatile.Read(ref _playbackSpeed));
            if (Repeat && songFrames > 0 && played >= songFrames)
            {
                played %= songFrames;
                Interlocked.Exchange(ref _playedFrames, played);
            }
            PublishPlaybackPosition(played);
        }

        private void PublishPlaybackPosition(long playedFrames)
        {
            int rate = Math.Max(1, Volatile.Read(ref prefetchSampleRate));
            // Example: 96000 played frames at speed 0.5 are 48000 source frames. At 48000 Hz that
            // is 1 s (10,000,000 ticks), and with 480000 total frames it is 100 per mille.
            long sourceFrames = (long)(playedFrames * Volatile.Read(ref _playbackSpeed));
            Interlocked.Exchange(ref _currentTimeTicks, sourceFrames * TimeSpan.TicksPerSecond / rate);
            long totalFrames = Interlocked.Read(ref _totalFrames);
            int perMille = totalFrames > 0 ? (int)Math.Clamp(sourceFrames * 1000L / totalFrames, 0L, 1000L) : 0;
            Volatile.Write(ref _positionPerMille, perMille);
        }

        // The source drained without Repeat: rewind, stop, and announce the end.
        private void FinishDrainedPlayback()
        {
            // With Repeat the worker wraps the reader itself, so a drained flag leads to no stop.
            if (Repeat) return;
            StopNativeProgram();
            bool wasPlaying;
            lock (lockObj)
            {
                // The reader rewinds under lockObj while the guide is reset to its start, so both
                // begin together on the next Play.
                if (FileReader != null) FileReader.Position = 0;
                readerFresh = false;
                wasPlaying = IsPlaying;
                IsPlaying = false;
                speedPitch.Reset();
                programVocalBands.Reset();
                productionHeadFrames = 0;
                BeginSegmentLocked(0);
                guideLane.ResetToStart();
            }
            lock (prefetchLock) ClearPrefetchBufferLocked(false, ResetSource.Stop);
            _level = _levelL = _levelR = 0f;
            Interlocked.Exchange(ref _playedFrames, 0L);
            Interlocked.Exchange(ref _currentTimeTicks, 0);
            Volatile.Write(ref _positionPerMille, 0);
            Interlocked.Exchange(ref _segmentStartFrames, 0L);
            _isPaused = false;
            BumpFollowState();
            if (wasPlaying)
            {
                // The stop and end events fire only if playback was running, outside both locks.
                PlayingStateChanged?.Invoke(false);
                PlaybackEnded?.Invoke();
            }
        }

        // ── Native master BGM program ────────────────────────────
        // One combined song stream is rendered on the prefetch worker and written directly into
        // the ASIO native-program ring; the managed FIFO follows the pump's consumed-frame counter.
        private int nativeProgramState;
        private int nativeProgramGeneration;
        /// <summary>
        /// nativeProgramDiscardTarget and nativeProgramBeginTicks are set in BeginNativeProgram.
        /// The worker polls against the discard target, and warmup measures its 2 s timeout from
        /// the begin time.
        /// </summary>
        private long nativeProgramDiscardTarget;
        private long nativeProgramBeginTicks;
        private int nativeProgramFaultPending;
        private long nativeProgramWriteCalls;
        private long nativeProgramFramesWritten;
        private long nativeProgramFallbacks;
        /// <summary>
        /// Tracks native consumption against the frames the managed side has already drained. It is
        /// rebased on activation and invalidated whenever the program is not active.
        /// </summary>
        private NativeProgramConsumptionClock nativeProgramClock;
        private float[] nativeProgramWriteBuffer = Array.Empty<float>();
        internal string NativeProgramLastFallback { get; private set; } = "";
        internal bool IsNativeProgramPrepared => Volatile.Read(ref nativeProgramState) != NativeProgramOff;
        internal bool IsNativeProgramActive => Volatile.Read(ref nativeProgramState) == NativeProgramActive;
        internal int NativeProgramGeneration => Volatile.Read(ref nativeProgramGeneration);
        /// <summary>
        /// The Off state is reported as "managed", meaning only the managed feed is in use.
        /// </summary>
        internal string NativeProgramStateName => Volatile.Read(ref nativeProgramState) switch
        {
            NativeProgramWaitingReset => "waiting-reset",
            NativeProgramFilling => "filling",
            NativeProgramActive => "active",
            _ => "managed",
        };
        internal long NativeProgramWriteCalls => Interlocked.Read(ref nativeProgramWriteCalls);
        internal long NativeProgramFramesWritten => Interlocked.Read(ref nativeProgramFramesWritten);
        internal long NativeProgramFallbacks => Interlocked.Read(ref nativeProgramFallbacks);
        // The program can carry both guide and vocal-cancel unless the legacy lane is forced.
        internal static volatile bool ProgramCarriesGuideAndVocalCancel =
            Environment.GetEnvironmentVariable("SYNCUE_BGM_PROGRAM_LEGACY_LANE") != "1";

        public bool IsGuideLoaded => guideLane.IsLoaded;
        public string GuideFilePath => guideLane.FilePath;
        internal bool GuideActive => GuideMonitorEnabled && guideLane.IsLoaded;

        /// <summary>
        /// Example: with the legacy lane forced and a guide loaded with monitoring enabled, the
        /// program is not eligible.
        /// </summary>
        private bool NativeProgramContentEligible => ProgramCarriesGuideAndVocalCancel || (!GuideActive && !VocalCancelEnabled);

        // Guide gain + vocal-cancel build for the program writer.
        internal BgmProgramMix NativeProgramMix
        {
            get
            {
                // The guide gain is the product of the two volumes, for example 0.8 * 0.5 = 0.4,
                // and 0 when no guide is active. The vocal-cancel values come from a consistent
                // seqlock snapshot.
                float guideGain = GuideActive ? Volume * GuideVolume : 0f;
                ReadVcBuild(out uint vcRev, out float vcAmount, out float vcFund,
                    out float vcCore, out float vcPres, out float vcSide);
                return new BgmProgramMix(guideGain, vcAmount, vcFund, vcCore, vcPres, vcSide, vcRev, true);
            }
        }
        private bool NativeProgramEligible()
        {
            if (!NativeProgramContentEligible) return false;
            return AsioManager.Instance.CanUseNativeBgmProgram;
        }

        private bool BeginNativeProgram()
        {
            // An ineligible attempt leaves the state Off without counting a fallback. A refused
            // begin on the native side does count one.
            if (!NativeProgramEligible()) { Volatile.Write(ref nativeProgramState, NativeProgramOff); return false; }
            int generation = Interlocked.Increment(ref nativeProgramGeneration);
            if (!AsioManager.Instance.BeginNativeBgmProgram(generation, out long discardTarget))
            {
                Volatile.Write(ref nativeProgramState, NativeProgramOff);
                Interlocked.Increment(ref nativeProgramFallbacks);
                return false;
            }
            nativeProgramDiscardTarget = discardTarget;
            nativeProgramBeginTicks = Stopwatch.GetTimestamp();
            // A fault left over from an earlier program is cleared before the new one starts
            // waiting.
            Volatile.Write(ref nativeProgramFaultPending, 0);
            Volatile.Write(ref nativeProgramState, NativeProgramWaitingReset);
            return true;
        }

        private void StopNativeProgram(bool countFallback = false)
        {
            // The generation is bumped even when the state was already Off, so every earlier
            // worker snapshot stops matching.
            int generation = Interlocked.Increment(ref nativeProgramGeneration);
            Volatile.Write(ref nativeProgramState, NativeProgramOff);
            Volatile.Write(ref nativeProgramFaultPending, 0);
            if (countFallback) Interlocked.Increment(ref nativeProgramFallbacks);
            AsioManager.Instance.StopNativeBgmProgram(generation);
        }

        /// <summary>
        /// Returns true when the managed feed may run. It also performs each transition: a write
        /// fault, a 2 s timeout or a refused play falls back to managed output, while WaitingReset
        /// and an unready Filling return false.
        /// </summary>
        private bool UpdateNativeProgramWarmup(int blockFrames, int channels, int sampleRate)
        {
            int state = Volatile.Read(ref nativeProgramState);
            if (state == NativeProgramOff || state == NativeProgramActive) return true;
            if (Volatile.Read(ref nativeProgramFaultPending) != 0)
            {
                NativeProgramLastFallback = "write fault (partial / rejected write)";
                StopNativeProgram(countFallback: true);
                prefetchWarmupPending = true;
                return true;
            }
            if ((Stopwatch.GetTimestamp() - nativeProgramBeginTicks) * 1000d / Stopwatch.Frequency > 2000)
            {
                int managed;
                lock (prefetchLock) managed = channels > 0 ? prefetchCount / channels : 0;
                int ring = AsioManager.Instance.TryGetNativeBgmProgramDiagnostics(out var ndiag)
                    ? ndiag.BgmProgramRingFillFrames : -1;
                NativeProgramLastFallback = $"timeout state={(state == NativeProgramWaitingReset ? "waiting-reset" : "filling")} " +
                    $"managed={managed} ring={ring} nativeGen={ndiag.BgmProgramGeneration} gen={NativeProgramGeneration} " +
                    $"discards={ndiag.BgmProgramDiscardsProcessed}/{nativeProgramDiscardTarget}";
                StopNativeProgram(countFallback: true);
                prefetchWarmupPending = true;
                return true;
            }
            if (state == NativeProgramWaitingReset) return false;
            bool sourceEnded;
            int managedFrames;
            lock (prefetchLock)
            {
                managedFrames = channels > 0 ? prefetchCount / channels : 0;
                sourceEnded = prefetchSourceEnded;
            }
            var native = AsioManager.Instance;
            if (!native.TryGetNativeBgmProgramDiagnostics(out var diag)) return false;
            // Example: 48000 Hz with 256-frame blocks targets 48000 frames. A ring capacity of
            // 32768 caps that at max(256, 32768 - 256) = 32512.
            int nativeFrames = Math.Max(blockFrames, sampleRate * NativeProgramTargetMs / 1000);
            if (diag.BgmProgramRingCapacityFrames > 0)
                nativeFrames = Math.Min(nativeFrames,
                    Math.Max(blockFrames, diag.BgmProgramRingCapacityFrames - blockFrames));
            // After the source has ended, readiness only needs the native ring to hold at least
            // what the managed FIFO still holds.
            bool ready = sourceEnded
                ? managedFrames > 0 && diag.BgmProgramRingFillFrames >= managedFrames
                : managedFrames >= nativeFrames && diag.BgmProgramRingFillFrames >= nativeFrames;
            if (!ready) return false;
            // The clock is rebased to the native consumed count, so Due counts only frames
            // consumed after activation.
            nativeProgramClock.Rebase(diag.BgmProgramFramesConsumed);
            Volatile.Write(ref nativeProgramState, NativeProgramActive);
            if (!native.SetNativeBgmProgramPlaying(NativeProgramGeneration, true,
                Volume, Volume, OutputRoute))
            {
                StopNativeProgram(countFallback: true);
                prefetchWarmupPending = true;
                return true;
            }
            // With the program active, the managed lane delays are emptied and the lookahead
            // target is cleared.
            bgmDelay.Reset();
            guideDelay.Reset();
            bgmDelayTargetFloats = 0;
            bgmLaneReady = false;
            return true;
        }

        private float[] bgmFloatBuffer = Array.Empty<float>();
        private short[] bgmShortBuffer = Array.Empty<short>();

        // Reusable buffers for the BGM lane delay FIFO. bgmDelayedBuffer is short[] because
        // PCM16 is the engine's native sample format.
        private byte[] bgmSendByteBuffer = Array.Empty<byte>();
        /// <summary>
        /// Delay lines for the BGM and guide lanes. Their capacity grows on demand, and each growth
        /// requests a re-prime.
        /// </summary>
        private readonly BlockDelayLine bgmDelay = new();
        private readonly BlockDelayLine guideDelay = new();
        private short[] bgmDelayedBuffer = Array.Empty<short>();
        private short[] guideDelayedBuffer = Array.Empty<short>();
        // Mix buffer for the MONITOR native lane (also reused by the send lane mix).
        private short[] laneMixBuffer = Array.Empty<short>();
        // Second mix for the BROADCAST lane.
        private short[] laneBroadcastMixBuffer = Array.Empty<short>();
        private byte[] bgmBroadcastByteBuffer = Array.Empty<byte>();
        // Play() arms the one-shot; every later configure re-arms.
        private int bgmLanePrimePending = 1;
        // Aux-sound rate/channel adapters.
        private short[] auxAdaptBufferA = Array.Empty<short>();
        private short[] auxAdaptBufferB = Array.Empty<short>();
        private short[] auxAdaptBufferC = Array.Empty<short>();
        private short[] sendAdaptBufferA = Array.Empty<short>();
        private short[] sendAdaptBufferB = Array.Empty<short>();
        /// <summary>
        /// Two filters: the first processes the pump's output block, the second feeds the worker's
        /// band computation for the native program.
        /// </summary>
        private readonly VocalCancelFilter vocalCancelFilter = new();
        private readonly VocalCancelFilter programVocalBands = new();
        private float[] programBandBuffer = Array.Empty<float>();

        // Prefetch FIFO shared between the worker and the pump.
        private readonly object prefetchLock = new object();
        /// <summary>
        /// Auto-reset, so each Set wakes the worker for one wait only.
        /// </summary>
        private readonly AutoResetEvent prefetchSignal = new AutoResetEvent(false);
        private float[] prefetchBuffer = Array.Empty<float>();
        private float[] prefetchReadBuffer = Array.Empty<float>();
        /// <summary>
        /// Defaults until the first ConfigurePrefetchBuffer: 2 channels at the packet sample rate.
        /// </summary>
        private int prefetchChannels = 2;
        private int prefetchSampleRate = AudioPacket.SampleRate;

        private BgmPlayer() { }

        // Requests a lane re-prime on the next feed.
        public void ResetNativeBgmDelay() => ResetNativeBgmDelay(ResetSource.Other);

        internal void ResetNativeBgmDelay(ResetSource source)
        {
            // PrimeByRoute counts every call, whatever the source; PrimeBySource splits the same
            // calls by reason.
            Interlocked.Increment(ref PrimeByRoute);
            Interlocked.Increment(ref PrimeBySource[(int)source]);
            Volatile.Write(ref bgmLanePrimePending, 1);
        }

        // ── Native MAIN lane ────────────────────
        // With nothing to mix, the BGM bytes go out on both the monitor and broadcast lanes;
        // otherwise separate monitor and broadcast mixes are built first.
        private void WriteNativeMonitorLane(AsioManager asio, short[] main, float bgmVolume, float monitorMainVolume,
            short[] guide, float guideVolume, int totalFloats, int channels, bool mainToMonitor, bool mainToBroadcast)
        {
            // Aux frames are scaled by the play channel count. Example: 512 floats in stereo with
            // 2 play channels ask for 512.
            int byteLen = totalFloats * 2;
            if (bgmSendByteBuffer.Length < byteLen) bgmSendByteBuffer = new byte[byteLen];
            if (bgmBroadcastByteBuffer.Length < byteLen) bgmBroadcastByteBuffer = new byte[byteLen];
            int playChannels = AppSetting.Instance.asioSetting.playChannels;
            int aux64Frames = channels > 0 ? totalFloats / channels * playChannels : 0;
            short[] sfxAdapted = NativeBridge.MonitorLaneMix.Adapt(AuxSoundEngine.SfxPcmFor(aux64Frames),
                playChannels, channels, totalFloats,
                ref auxAdaptBufferA);
            short[] clickAdapted = NativeBridge.MonitorLaneMix.Adapt(AuxSoundEngine.ClickPcmFor(aux64Frames),
                playChannels, channels, totalFloats,
                ref auxAdaptBufferB);
            short[] chimeAdapted = NativeBridge.MonitorLaneMix.Adapt(AuxSoundEngine.ChimePcmFor(aux64Frames),
                playChannels, channels, totalFloats,
                ref auxAdaptBufferC);
            // The same bytes go to both lanes. Each lane's volume is the BGM volume when its route
            // flag is on and 0 otherwise.
            if (guide == null && sfxAdapted == null && clickAdapted == null && chimeAdapted == null)
            {
                // No mix to build: convert the MAIN to bytes once and reuse them on both lanes.
                Buffer.BlockCopy(main, 0, bgmSendByteBuffer, 0, byteLen);
                asio.FeedNativeMonitorBgm(bgmSendByteBuffer, mainToMonitor ? bgmVolume : 0f,
                    bgmSendByteBuffer, mainToBroadcast ? bgmVolume : 0f, byteLen, channels);
                return;
            }
            if (laneMixBuffer.Length < totalFloats) laneMixBuffer = new short[totalFloats];
            if (laneBroadcastMixBuffer.Length < totalFloats) laneBroadcastMixBuffer = new short[totalFloats];
            // The mixes already include every gain, so both lanes are fed at unity.
            int produced = NativeBridge.MonitorLaneMix.MixMonitorAndBroadcast(
                main, bgmVolume, monitorMainVolume, mainToMonitor, mainToBroadcast,
                guide, guideVolume,
                sfxAdapted, AuxSoundEngine.SfxVolume, AuxSoundEngine.SfxRoute,
                clickAdapted, AuxSoundEngine.ClickVolume, AuxSoundEngine.MetronomeRoute,
                chimeAdapted, AuxSoundEngine.ChimeVolume,
                laneMixBuffer, laneBroadcastMixBuffer, totalFloats);
            if (produced <= 0) return;
            Buffer.BlockCopy(laneMixBuffer, 0, bgmSendByteBuffer, 0, produced * 2);
            Buffer.BlockCopy(laneBroadcastMixBuffer, 0, bgmBroadcastByteBuffer, 0, produced * 2);
            asio.FeedNativeMonitorBgm(bgmSendByteBuffer, 1f, bgmBroadcastByteBuffer, 1f, produced * 2, channels);
        }

        // The native SEND lane: the BGM plus the send-side SFX and click.
        private void WriteNativeSendLane(AsioManager asio, short[] main, float mainVol,
            int totalFloats, int channels)
        {
            int byteLen = totalFloats * 2;
            if (bgmSendByteBuffer.Length < byteLen) bgmSendByteBuffer = new byte[byteLen];
            int playChannels = AppSetting.Instance.asioSetting.playChannels;
            int sendAux64Frames = channels > 0 ? totalFloats / channels * playChannels : 0;
            short[] sfxSendAdapted = NativeBridge.MonitorLaneMix.Adapt(AuxSoundEngine.SfxPcmForSend(sendAux64Frames),
                playChannels, channels, totalFloats,
                ref sendAdaptBufferA);
            short[] clickSendAdapted = NativeBridge.MonitorLaneMix.Adapt(AuxSoundEngine.ClickPcmForSend(sendAux64Frames),
                playChannels, channels, totalFloats,
                ref sendAdaptBufferB);
            // Without send-side SFX or click, the main volume is passed to the native call; a
            // mixed block already has its gains applied and goes at 1.
            if (sfxSendAdapted == null && clickSendAdapted == null)
            {
                Buffer.BlockCopy(main, 0, bgmSendByteBuffer, 0, byteLen);
                asio.FeedNativeSendBgm(bgmSendByteBuffer, byteLen, channels, mainVol);
                return;
            }
            if (laneMixBuffer.Length < totalFloats) laneMixBuffer = new short[totalFloats];
            int produced = NativeBridge.MonitorLaneMix.Mix(main, mainVol,
                null, 0f,
                sfxSendAdapted, AuxSoundEngine.SfxVolume,
                clickSendAdapted, AuxSoundEngine.ClickVolume,
                laneMixBuffer, totalFloats);
            if (produced <= 0) return;
            Buffer.BlockCopy(laneMixBuffer, 0, bgmSendByteBuffer, 0, produced * 2);
            asio.FeedNativeSendBgm(bgmSendByteBuffer, produced * 2, channels, 1f);
        }

        private static AudioPacket CreatePooledBgmPacket(short[] samples, int byteLen, int channels, long timestampUs)
        {
            // The rented array may be longer than byteLen. Only byteLen bytes are copied and
            // declared, and the array is handed to the packet.
            byte[] pooled = System.Buffers.ArrayPool<byte>.Shared.Rent(byteLen);
            Buffer.BlockCopy(samples, 0, pooled, 0, byteLen);
            AudioPacket packet = AudioPacket.RentAudio(
                1,
                (byte)channels,
                0,
                timestampUs > 0 ? timestampUs : AudioPacket.NowUs,
                0, 0, 0, 0
            );
            packet.SetPooledData(pooled, byteLen);
            return packet;
        }

        private void PrepareFeedResources(int channels)
        {
            int feedFrames;
            // Under WASAPI a feed is 10 ms, for example 480 frames at 48000 Hz. Under ASIO it is
            // the observed buffer size, or 64 frames if none has been seen yet.
            if (AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Wasapi)
                feedFrames = Math.Max(1, AudioMixer.SampleRate / 100);
            else
            {
                feedFrames = AsioManager.Instance.ObservedAsioBufferSamples;
                if (feedFrames <= 0) feedFrames = 64;
            }

            int floats = feedFrames * channels;
            if (bgmFloatBuffer.Length < floats)
                bgmFloatBuffer = new float[floats];
            if (bgmShortBuffer.Length < floats)
                bgmShortBuffer = new short[floats];
            if (laneMixBuffer.Length < floats) laneMixBuffer = new short[floats];
            if (laneBroadcastMixBuffer.Length < floats) laneBroadcastMixBuffer = new short[floats];
            if (bgmSendByteBuffer.Length < floats * 2)
                bgmSendByteBuffer = new byte[floats * 2];
            if (bgmBroadcastByteBuffer.Length < floats * 2)
                bgmBroadcastByteBuffer = new byte[floats * 2];
            PrewarmBgmPacketPool(floats * 2, channels);
        }

        private int prewarmedPacketBytes;
        private void PrewarmBgmPacketPool(int byteLen, int channels)
        {
            // Runs once per distinct packet size. Asking for the same size again does nothing.
            if (byteLen <= 0 || channels <= 0 || prewarmedPacketBytes == byteLen) return;
            const int depth = 128;
            var held = new AudioPacket[depth];
            // All 128 packets are rented before any is released, so they are all alive at the same
            // time.
            for (int i = 0; i < depth; i++)
            {
                byte[] pooled = System.Buffers.ArrayPool<byte>.Shared.Rent(byteLen);
                AudioPacket packet = AudioPacket.RentAudio(1, (byte)channels, 0, 0, 0, 0, 0, 0);
                packet.SetPooledData(pooled, byteLen);
                held[i] = packet;
            }
            for (int i = 0; i < depth; i++) held[i].Release();
            prewarmedPacketBytes = byteLen;
        }

        private void PrepareBgmStreams()
        {
            var playback = session.PlaybackAudioMixer;
            var send = session.SendAudioMixer;
            var broadcast = session.BroadcastMixer;
            // Streams are created only for routes that are on and mixers that exist, each at the
            // current volume.
            if (MonitorOutput && playback != null)
                GetCachedBgmStream(playback, ref cachedPlaybackMixer, ref cachedPlaybackBgmStream).Volume = Volume;
            if (SendToOthers && send != null)
                GetCachedBgmStream(send, ref cachedSendMixer, ref cachedSendBgmStream).Volume = Volume;
            if (BroadcastOutput && broadcast != null
                && AudioEngine.Instance.ShouldFeedManagedBroadcastMixer)
                GetCachedBgmStream(broadcast, ref cachedWasapiMixer, ref cachedWasapiBgmStream).Volume = Volume;
        }

        private static AudioStream GetCachedBgmStream(AudioMixer mixer, ref AudioMixer cachedMixer, ref AudioStream cachedStream, string streamName = "bgm")
        {
            // A stream is reused only while the mixer instance is unchanged.
            if (cachedMixer != mixer || cachedStream == null)
            {
                cachedMixer = mixer;
                cachedStream = mixer.EnsureLocalStream(streamName);
            }
            return cachedStream;
        }
        public void Dispose()
        {
            // Order: stop playback, stop the worker, close the guide, then dispose the reader
            // under lockObj so no render is using it.
            Stop();
            StopPrefetchThread();
            lock (lockObj) guideLane.Close();
            lock (lockObj) { FileReader?.Dispose(); FileReader = null; SampleProvider = null; }
        }

        private void ResetVocalCancelFilter()
        {
            // Both filters reset together so the pump path and the band path start from the same
            // state.
            vocalCancelFilter.Reset();
            programVocalBands.Reset();
        }

        // Repeat callback for the worker read: rewinds the reader and opens a new segment.
        private struct WorkerWrap : IBgmWorkerWrap
        {
            /// <summary>
            /// Created for each worker read and passed by reference, so the updated Rev returns to
            /// the caller.
            /// </summary>
            private readonly BgmPlayer player;
            public uint Rev;

            public WorkerWrap(BgmPlayer player, uint revAtRead)
            {
                this.player = player;
                Rev = revAtRead;
            }

            public bool TryWrap()
            {
                // With Repeat off or no reader, no wrap happens and the read reports the source as
                // ended.
                if (!player.Repeat || player.FileReader == null) return false;
                player.FileReader.Position = 0;
                player.vocalCancelFilter.Reset();
                Interlocked.Exchange(ref player._segmentStartFrames, 0L);
                // Runs inside the worker's lockObj hold, as WrapSegmentLocked requires.
                Rev = player.WrapSegmentLocked();
                player.BumpFollowState();
                return true;
            }
        }

        /// <summary>
        /// Each value is also the index of its counter in PrimeBySource.
        /// </summary>
        internal enum ResetSource
        {
            Route = 0,
            SongStart = 1,
            Seek = 2,
            Reconfigure = 3,
            Stop = 4,
            Other = 5,
        }
    }
}
