/*
 * Keeps one song's lyrics in step between the local player and the other members of a room. When
 * this machine sends, it loads the text through the link library and splits it into chunks of
 * about 1200 bytes. It sends those chunks three times, 200 ms apart, along with the staging map,
 * karaoke JSON, row and time. A shared timer also resends everything to members who join late.
 * When this machine receives, it rebuilds chunks per sender-and-session stream, then either adopts
 * them, defers them or keeps them as candidates, and it corrects the remote position for network
 * delay. Background send loops compare the volatile outbound fields by reference, so a newer
 * broadcast or CancelOutboundSession stops older loops, and every UI event goes through PostToUi.
 * Other parts handle proposals to merge lyrics that have the same text, and live recording of
 * staging choices into a pattern.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using MessagePack;

namespace PribeZa {
    /// <summary>
    /// 歌詞のロード / セーブ / 同期送信 / 同期受信 を一元管理するシングルトン
    /// </summary>
    public class LyricsManager {
        /// <summary>
        /// The Instance getter fills this on first read. The constructor subscribes to the player
        /// and starts the position timer, so that first read has those side effects.
        /// </summary>
        private static LyricsManager instance;

        public static LyricsManager Instance {
            get {
                if (instance == null) instance = new LyricsManager();
                return instance;
            }
        }

        /// <summary>
        /// Starts empty. The loading paths (ReadLyricsText, SaveForSong, AdoptLyrics, OnRoomLeft)
        /// assign an empty string rather than null when there is no text.
        /// </summary>
        public string CurrentText { get; private set; } = "";
        public string CurrentSongKey { get; private set; }
        /// <summary>
        /// -1 means no row is selected. It is reset to -1 whenever a song is loaded locally or
        /// remote lyrics are adopted.
        /// </summary>
        public int CurrentRow { get; private set; } = -1;
        /// <summary>
        /// Lyrics-time seconds. For a sender this is playback time shifted by the link offset; for
        /// a receiver it is the remote time corrected for delay. Every write also stamps
        /// CurrentBgmSecondsUpdatedAtUtc.
        /// </summary>
        public double CurrentBgmSeconds { get; private set; }
        public DateTime CurrentBgmSecondsUpdatedAtUtc { get; private set; } = DateTime.MinValue;
        public uint? CurrentLyricsSongHash { get; private set; }
        /// <summary>
        /// True for anything loaded locally. For adopted lyrics it is true only when the sender's
        /// song hash equals the hash of the local CurrentSongKey.
        /// </summary>
        public bool IsReceivedLyricsForCurrentSong { get; private set; } = true;
        public string ReceivedTrackTitle { get; private set; }
        public long? ReceivedTrackDurationMs { get; private set; }
        public string SyncSourceName { get; private set; }
        public bool IsSyncActive { get; private set; }
        /// <summary>
        /// True after the sender left (OnSenderLeft clears IsSyncActive but keeps IsReceiver), so
        /// the received text stays on screen while marked as stopped.
        /// </summary>
        public bool IsSyncStopped => IsReceiver && !IsSyncActive;
        /// <summary>
        /// Null when the last packet came without control data, so the remote play state is unknown
        /// rather than false.
        /// </summary>
        public bool? RemoteIsPlaying { get; private set; }
        public bool IsEditing { get; set; }
        public bool IsReceiver { get; private set; }
        public double ListenerDelayMs { get; private set; }

        public event Action LyricsUpdated;
        public event Action PosUpdated;
        public event Action TimeUpdated;
        public event Action TrackInfoUpdated;
        public event Action AutoOpenRequested;

        /// <summary>
        /// Deduplication state for BroadcastLyrics. Repeating the same song hash and text hash
        /// within 3 seconds is skipped unless forced.
        /// </summary>
        private DateTime _lastSentAt = DateTime.MinValue;
        private uint _lastSentHash;
        private int _lastSentBodyHash;

        /// <summary>
        /// A non-null value means this instance is currently the sender. Background loops capture
        /// it and stop once it is replaced or cleared, because they compare by reference.
        /// </summary>
        private volatile LyricsSyncContext _outboundContext;
        /// <summary>
        /// The plain text that was broadcast. Staging and karaoke resends compare against it
        /// instead of CurrentText, which may have been edited since.
        /// </summary>
        private volatile string _outboundText = "";
        private volatile string _outboundWireText = "";
        private CancellationTokenSource _lyricsBroadcastCts;

        /// <summary>
        /// State of the receiving session: the sender key, the session id (null for streams without
        /// control data), the stream id and the lyrics revision. Incoming pos, time, staging and
        /// karaoke packets must match it.
        /// </summary>
        private string _activeSenderKey;
        private Guid? _activeSessionId;
        private string _activeStreamId;
        private ulong _activeLyricsRevision;
        /// <summary>
        /// Stopwatch timestamp of the last adopted or applied remote state. Zero means never, which
        /// IsActiveRemotePlaying treats as infinitely old.
        /// </summary>
        private long _lastActiveStateTicks;
        /// <summary>
        /// At most one deferred lyrics set is held; a newer deferral replaces the older one.
        /// </summary>
        private volatile DeferredLyrics _deferred;

        /// <summary>
        /// Stream ids of finished sessions, so chunks that arrive late for them are dropped. The
        /// set answers lookups and the queue keeps insertion order, so once 64 is exceeded the
        /// oldest id leaves both.
        /// </summary>
        private const int RetiredStreamCapacity = 64;
        private readonly object _retiredStreamLock = new object();
        private readonly HashSet<string> _retiredStreamIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _retiredStreamOrder = new Queue<string>();
        /// <summary>
        /// Separate reassemblers for lyrics, karaoke and staging chunks, each keyed by stream id,
        /// so the three payload kinds never mix.
        /// </summary>
        private readonly LyricsProtocol.Reassembler _reassembler = new LyricsProtocol.Reassembler();

        private DispatcherQueue _uiDispatcher;

        private readonly Timer _positionTimer;
        /// <summary>
        /// 0 or 1, set with Interlocked so that overlapping timer callbacks skip a tick instead of
        /// running at the same time.
        /// </summary>
        private int _positionTickBusy;
        /// <summary>
        /// The player state seen on the previous tick. DecidePositionSend compares it with the
        /// current sample.
        /// </summary>
        private bool _tickLastPlaying;
        private double _tickLastSeconds;
        private long _lastTimeSendTicks;

        private long _lastMemberScanTicks;
        private const int MemberScanIntervalMs = 500;
        /// <summary>
        /// Set by OnRoomLeft on any thread. Only the tick thread clears _knownMembers and
        /// _pendingResends, so only the tick thread touches those collections.
        /// </summary>
        private volatile bool _resetMembers;
        private HashSet<string> _knownMembers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Resends waiting for late joiners, as a name plus a due time in Stopwatch ticks. One
        /// entry is added per delay in LateJoinResendDelaysMs.
        /// </summary>
        private readonly List<(string Name, long DueTicks)> _pendingResends = new List<(string Name, long DueTicks)>();

        private volatile string _loadedTitle;
        private volatile string _loadedPath;

        /// <summary>
        /// Static, so the cap of five oversize-packet warnings applies to the whole process.
        /// </summary>
        private static int _oversizeControlPackets;

        private KaraokeFile _karaokeFile;
        private KaraokeDocument _receivedKaraoke;
        private string _receivedKaraokeSender;
        /// <summary>
        /// Guards _appliedKaraokeTags, _receivedKaraoke and _receivedKaraokeSender, which the UI
        /// and network threads both reach.
        /// </summary>
        private readonly object _karaokeGate = new object();
        /// <summary>
        /// Karaoke tags applied during an edit session. AfterKaraokeLyricsSaved writes them back
        /// into the karaoke file on the next save.
        /// </summary>
        private readonly List<(int JsonIndex, double Tag)> _appliedKaraokeTags = new List<(int JsonIndex, double Tag)>();
        private volatile ReceivedKaraoke _receivedKaraokePayload;
        private volatile OutboundKaraoke _outboundKaraoke;
        /// <summary>
        /// Debounce timer for karaoke resends. _karaokeResendSeq lets only the most recently
        /// scheduled run act.
        /// </summary>
        private Timer _karaokeResendTimer;
        private int _karaokeResendSeq;
        /// <summary>
        /// Karaoke sends pause for 10 ms after every 16 packets so that large JSON does not flood
        /// the send queue.
        /// </summary>
        private const int KaraokeSendBatch = 16;
        private const int KaraokeSendBatchDelayMs = 10;
        private readonly LyricsProtocol.Reassembler _karaokeReassembler = new LyricsProtocol.Reassembler();
        /// <summary>
        /// Karaoke that arrived before the matching lyrics were adopted.
        /// OnReceivedLyricsAdoptedForKaraoke applies it once the session and revision match.
        /// </summary>
        private volatile KaraokeCandidate _karaokeCandidate;
        /// <summary>
        /// The last decoded karaoke body, so the three repeated rounds of the same payload are
        /// decoded and applied only once.
        /// </summary>
        private volatile KaraokeBody _lastKaraokeBody;

        /// <summary>
        /// A local display shift only; nothing in this class sends it or writes it to disk.
        /// </summary>
        private double _displayDelaySeconds;
        private static LyricsLibrary _library;
        private int _proposalGeneration;
        /// <summary>
        /// Song keys whose proposal was dismissed. It is held only in memory and compared without
        /// regard to case.
        /// </summary>
        private readonly HashSet<string> _dismissedProposals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private LyricsStagingFile _stagingFile;
        /// <summary>
        /// Revision counter for outbound staging maps. Each build or resend takes the next value,
        /// so receivers can order the maps.
        /// </summary>
        private long _stagingRev;
        private volatile LyricsStagingMap _outboundStaging;
        private Timer _stagingResendTimer;
        private int _stagingResendSeq;
        private readonly LyricsProtocol.Reassembler _stagingReassembler = new LyricsProtocol.Reassembler();
        /// <summary>
        /// The revision of the staging map last accepted from the active sender. It resets to 0
        /// when new lyrics are adopted or the session resets.
        /// </summary>
        private long _receivedStagingRev;
        private volatile StagingCandidate _stagingCandidate;
        private volatile SetlistStaging _setlistStaging;
        /// <summary>
        /// Remembers the previous missing-pattern state so the warning in ResolveStaging is logged
        /// only when it first becomes true.
        /// </summary>
        private volatile bool _setlistPatternMissing;
        private volatile string _appliedStagingPatternId;
        /// <summary>
        /// Set once by EnsureFontCatalogForStaging so that at most one font-catalog load starts.
        /// </summary>
        private int _stagingCatalogRequested;

        /// <summary>
        /// Non-null while live staging recording runs. _stagingRecordNote keeps the reason it
        /// stopped.
        /// </summary>
        private StagingRecordSession _stagingRecord;
        private Timer _stagingRecordTimer;
        private string _stagingRecordNote;

        private LyricsManager() {
            var player = BgmPlayer.Instance;
            // Playback start and stop drive NotifyPlaybackChanged, which can reload the song and
            // start broadcasting.
            player.PlayingStateChanged += NotifyPlaybackChanged;
            _tickLastPlaying = player.IsPlaying;
            _tickLastSeconds = player.CurrentTime.TotalSeconds;
            // Fires every PositionTickMs, starting after one period, on thread-pool threads. Both
            // position sending and late-join resends run from this one callback.
            _positionTimer = new Timer(OnPositionTick, null, LyricsSyncProtocol.PositionTickMs, LyricsSyncProtocol.PositionTickMs);
        }

        /// <summary>
        /// Null when nothing is deferred.
        /// </summary>
        public string DeferredSenderName => _deferred?.SenderName;

        public bool IsActiveRemotePlaying {
            get {
                long ticks = Volatile.Read(ref _lastActiveStateTicks);
                // Milliseconds since the last remote state. When none has ever been recorded it is
                // double.MaxValue, so the protocol helper sees the remote as stale.
                double sinceMs = ticks == 0 ? double.MaxValue : (Stopwatch.GetTimestamp() - ticks) * 1000d / Stopwatch.Frequency;
                return LyricsSyncProtocol.IsActiveRemotePlaying(IsReceiver, IsSyncActive, RemoteIsPlaying, sinceMs);
            }
        }

        public void AttachDispatcher(DispatcherQueue dispatcher) {
            _uiDispatcher = dispatcher;
        }

        /// <summary>
        /// Without an attached dispatcher the action runs inline on the calling thread, which can
        /// be a timer or thread-pool thread.
        /// </summary>
        private void PostToUi(Action action) {
            var dispatcher = _uiDispatcher;
            if (dispatcher != null) {
                dispatcher.TryEnqueue(() => action());
                return;
            }
            action();
        }

        // ==================== 位置配信と途中入室 ====================

        private void OnPositionTick(object state) {
            // If the previous tick is still running, this one returns at once instead of queuing.
            // The finally block always releases the flag, even after an exception.
            if (Interlocked.Exchange(ref _positionTickBusy, 1) != 0) return;
            try {
                TickPosition();
                TickLateJoin();
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞の位置配信タイマーで例外", ex);
            } finally {
                Volatile.Write(ref _positionTickBusy, 0);
            }
        }

        /// <summary>
        /// Samples the player before any early return, so the previous sample stays fresh even
        /// while receiving. When this instance becomes the sender, the first comparison uses a
        /// recent sample.
        /// </summary>
        private void TickPosition() {
            var player = BgmPlayer.Instance;
            bool playing = player.IsPlaying;
            double seconds = player.CurrentTime.TotalSeconds;
            bool lastPlaying = _tickLastPlaying;
            double lastSeconds = _tickLastSeconds;
            _tickLastPlaying = playing;
            _tickLastSeconds = seconds;
            // Only an active sender with a loaded song sends positions.
            if (IsReceiver || string.IsNullOrEmpty(CurrentSongKey) || _outboundContext == null) return;
            long now = Stopwatch.GetTimestamp();
            double sinceLastSendMs = _lastTimeSendTicks == 0 ? double.MaxValue : (now - _lastTimeSendTicks) * 1000d / Stopwatch.Frequency;
            // The helper gets both samples and the time since the last send. A default result
            // means nothing needs sending this tick.
            var decision = LyricsSyncProtocol.DecidePositionSend(playing, lastPlaying, seconds, lastSeconds, 0.1, sinceLastSendMs);
            if (decision == default) return;
            _lastTimeSendTicks = now;
            // Sends lyrics time, not raw playback time, so receivers need no offset of their own.
            BroadcastTime(ToLyricsSeconds(seconds), playing);
        }

        /// <summary>
        /// Order matters here: clear any requested reset, scan members at most every 500 ms, then
        /// run the resends that are due.
        /// </summary>
        private void TickLateJoin() {
            long now = Stopwatch.GetTimestamp();
            if (_resetMembers) {
                _resetMembers = false;
                _knownMembers = new HashSet<string>(StringComparer.Ordinal);
                _pendingResends.Clear();
            }
            var client = SessionManager.Instance.Client;
            if (client == null) return;
            if ((now - _lastMemberScanTicks) * 1000d / Stopwatch.Frequency >= MemberScanIntervalMs) {
                _lastMemberScanTicks = now;
                ScanMembers(client, now);
            }
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet. A resend whose member has gone, or whose conditions no longer hold, is simply
            // dropped.
            for (int i = _pendingResends.Count - 1; i >= 0; i--) {
                var (name, dueTicks) = _pendingResends[i];
                if (now < dueTicks) continue;
                _pendingResends.RemoveAt(i);
                var member = client.GetConnectionByName(name);
                if (LyricsSyncProtocol.ShouldResendToLateJoiner(IsReceiver, _outboundContext != null,
                        !string.IsNullOrEmpty(CurrentSongKey), member != null, member != null && member.IsMe)) {
                    ResendToMember(member);
                }
            }
        }

        /// <summary>
        /// A cheap first pass counts named remote members and looks for unknown names. Example:
        /// known {A,B} and the snapshot still has A and B, so it returns without allocating. If B
        /// left, the count is 1, not 2, so the set is rebuilt and no resend is scheduled.
        /// </summary>
        private void ScanMembers(RabbitHoleClient client, long now) {
            var snapshot = client.GetConnectionSnapshot();
            int count = 0;
            bool hasNew = false;
            foreach (var c in snapshot) {
                if (c != null && !c.IsMe && !string.IsNullOrEmpty(c.UserName)) {
                    count++;
                    if (!_knownMembers.Contains(c.UserName)) hasNew = true;
                }
            }
            if (!hasNew && count == _knownMembers.Count) return;
            var current = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in snapshot) {
                if (c != null && !c.IsMe && !string.IsNullOrEmpty(c.UserName)) current.Add(c.UserName);
            }
            foreach (var name in LyricsSyncProtocol.FindNewMembers(_knownMembers, current)) {
                foreach (int delayMs in LyricsSyncProtocol.LateJoinResendDelaysMs) {
                    // Converts milliseconds into Stopwatch ticks with delayMs * Frequency / 1000,
                    // matching the timestamps compared in TickLateJoin.
                    _pendingResends.Add((name, now + delayMs * Stopwatch.Frequency / 1000L));
                }
            }
            _knownMembers = current;
        }

        /// <summary>
        /// Sends the current session to one member in three rounds 200 ms apart. It reuses the
        /// existing context, so the late joiner joins the same stream and session as everyone else.
        /// </summary>
        private void ResendToMember(ConnectionInfo target) {
            var context = _outboundContext;
            var wireText = _outboundWireText;
            var songKey = CurrentSongKey;
            if (context == null || string.IsNullOrEmpty(songKey)) return;
            var player = BgmPlayer.Instance;
            bool playing = player.IsPlaying;
            // Control data carries the current play state and offset. Staging and karaoke chunks
            // are sized against this same control data.
            var controlData = LyricsSyncProtocol.Pack(LyricsSyncProtocol.WithPlaybackState(context, playing, CurrentLyricsOffsetMs));
            if (!TryBuildChunks(songKey, wireText, controlData, out var chunks)) return;
            var stagingChunks = PrepareStagingForResend(songKey, controlData);
            var karaokeChunks = PrepareKaraokeForResend(songKey, controlData);
            int row = CurrentRow;
            AppLog.Info("Lyrics", $"途中入室の {target.UserName} へ歌詞を再送します ({chunks.Count} chunk)");
            TaskExtensions.Forget(Task.Run(async () => {
                try {
                    for (int repeat = 0; repeat < 3; repeat++) {
                        // Checked on every round. Once a new broadcast or a cancellation replaces
                        // the outbound context, this resend stops.
                        if (!ReferenceEquals(_outboundContext, context)) return;
                        foreach (var chunk in chunks) SendControlPacket(AudioPacketType.Lyrics, chunk, controlData, target);
                        SendStagingChunks(stagingChunks, controlData, target);
                        // Row and time go only in the first round; later rounds repeat just the
                        // chunked payloads.
                        if (repeat == 0) {
                            bool nowPlaying = player.IsPlaying;
                            double seconds = ToLyricsSeconds(player.CurrentTime.TotalSeconds);
                            SendPosPacket(row, seconds, context, nowPlaying, target);
                            SendTimePacket(seconds, context, nowPlaying, target);
                        }
                        await SendKaraokeChunksAsync(karaokeChunks, controlData, target, () => ReferenceEquals(_outboundContext, context));
                        if (repeat < 2) await Task.Delay(200);
                    }
                } catch (Exception ex) {
                    AppLog.Warn("Lyrics", "途中入室者への歌詞の再送に失敗しました (" + target.UserName + ")", ex);
                }
            }), "LyricsManager.ResendToLateJoiner");
        }

        /// <summary>
        /// The chunk payload size leaves room for the control data, so each framed packet aims at
        /// the 1200-byte budget. An InvalidOperationException from packing is treated as text too
        /// large to send.
        /// </summary>
        private static bool TryBuildChunks(string songKey, string text, byte[] controlData, out List<byte[]> chunks) {
            try {
                int payloadSize = LyricsProtocol.ComputeChunkPayloadSize(controlData, 1200);
                chunks = LyricsProtocol.Pack(LyricsProtocol.ComputeSongHash(songKey), text ?? "", payloadSize);
                return true;
            } catch (InvalidOperationException ex) {
                AppLog.Warn("Lyrics", "歌詞が大きすぎて送信できません", ex);
                chunks = new List<byte[]>();
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the sender is unknown or any step throws. Otherwise the helper gets the
        /// split-latency flag, the backward latency, half the round-trip time and the dwell
        /// difference.
        /// </summary>
        private static double ComputeListenerDelayFor(string senderName) {
            try {
                var client = SessionManager.Instance.Client;
                var sender = string.IsNullOrEmpty(senderName) ? null : client?.GetConnectionByName(senderName);
                if (sender == null) return 0d;
                return LyricsSyncProtocol.ComputeListenerDelayMs(sender.HasSplitLatency, sender.BackwardLatencyMs,
                    sender.NetRttMs / 2d, sender.RawSelfDwellMs - sender.SelfDwellMs, 0d);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞位置の遅延補正を計算できませんでした", ex);
                return 0d;
            }
        }

        // ==================== ロード / セーブ ====================

        public static string GetLyricsDir() {
            // Creates the folder if it is missing, so every path helper below can assume it
            // exists.
            var dir = Path.Combine(AppSetting.CurrentSettingDir, "Lyrics");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetLyricsFilePath(string songKey) {
            return LyricsKeys.FilePath(GetLyricsDir(), songKey ?? "", ".txt");
        }

        public static string MakeSongKey(string fileNameOrPath) {
            // The key is the file name with no folder or extension, so files with the same name in
            // different folders share one key and one lyrics file.
            if (string.IsNullOrEmpty(fileNameOrPath)) return "";
            return Path.GetFileNameWithoutExtension(PlaylistItemViewModel.StripDummyPrefix(fileNameOrPath));
        }

        public bool LoadForOpenedSong(string songFilePath, string songTitle = null) {
            // Refuses while a remote sender's song is playing, so opening a file locally does not
            // take over the shown lyrics.
            if (!LyricsSyncProtocol.ShouldLoadOpenedSong(IsActiveRemotePlaying)) {
                AppLog.Info("Lyrics", SyncSourceName + " さんの曲が鳴っているので、開いた曲 (" + MakeSongKey(songFilePath) + ") の歌詞へは切り替えません");
                return false;
            }
            LoadForSong(songFilePath, songTitle);
            return true;
        }

        public void LoadForSong(string songFilePath, string songTitle = null) {
            var songKey = MakeSongKey(songFilePath);
            // Stops any outbound send and retires the receiving stream first. Running loops see
            // the context change, and late chunks from the old stream are dropped.
            CancelOutboundSession();
            ResetReceivedSession();
            _loadedPath = songFilePath;
            _loadedTitle = string.IsNullOrWhiteSpace(songTitle) ? null : songTitle.Trim();
            CurrentSongKey = songKey;
            CurrentLyricsSongHash = string.IsNullOrEmpty(songKey) ? null : LyricsProtocol.ComputeSongHash(songKey);
            IsReceivedLyricsForCurrentSong = true;
            CurrentRow = -1;
            IsReceiver = false;
            // The link resolution runs before the text is read, because a linked song reads the
            // lyrics stored under another key.
            var resolution = ApplyLyricsResolution(songKey);
            // Uses the freshly resolved offset to set the starting time.
            CurrentBgmSeconds = ToLyricsSeconds(BgmPlayer.Instance.CurrentTime.TotalSeconds);
            CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            CurrentText = ReadLyricsText(resolution.LyricsKey);
            // Staging and karaoke are rebuilt after CurrentText is set, because both bind to that
            // text.
            ResetReceivedStaging();
            ReloadStaging();
            ResetReceivedKaraoke();
            ReloadKaraoke();
            ScheduleProposalCheck();
            PostToUi(() => {
                LyricsUpdated?.Invoke();
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
            });
        }

        public void SaveForSong(string text) {
            // Does nothing without a song key. For a linked song it writes to the shared lyrics
            // file of the link target.
            if (string.IsNullOrEmpty(CurrentSongKey)) return;
            // The previous text is kept so that RetargetStagingOnSave can move staging entries
            // from old lines to new ones.
            var oldText = CurrentText ?? "";
            CurrentText = text ?? "";
            CurrentLyricsSongHash = LyricsProtocol.ComputeSongHash(CurrentSongKey);
            IsReceivedLyricsForCurrentSong = true;
            var path = GetLyricsFilePath(string.IsNullOrEmpty(CurrentLyricsKey) ? CurrentSongKey : CurrentLyricsKey);
            try {
                // UTF-8 without a byte-order mark. If the write throws, the text in memory stays
                // updated and the steps after the catch still run.
                AtomicFile.WriteAllText(path, CurrentText, new UTF8Encoding(false), true);
                // Saving creates the missing link target, so the flag is cleared and staging,
                // which skips missing targets, is loaded again.
                if (IsLinkTargetMissing) {
                    IsLinkTargetMissing = false;
                    PostToUi(() => TrackInfoUpdated?.Invoke());
                    ReloadStaging();
                }
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "Save failed: " + path, ex);
            }
            RetargetStagingOnSave(oldText, CurrentText);
            ApplyLocalStaging();
            PostToUi(() => StagingUpdated?.Invoke());
            AfterKaraokeLyricsSaved();
        }

        // ==================== 送信側 ====================

        public void BroadcastLyrics(bool force = false) {
            // Returns early without a song key. Example of the deduplication: the same song and
            // text sent 2 s after the last send are skipped, while at 4 s, or with force, a new
            // session starts.
            if (string.IsNullOrEmpty(CurrentSongKey)) return;
            uint songHash = LyricsProtocol.ComputeSongHash(CurrentSongKey);
            int bodyHash = CurrentText?.GetHashCode() ?? 0;
            if (!force && songHash == _lastSentHash && bodyHash == _lastSentBodyHash && DateTime.UtcNow - _lastSentAt < TimeSpan.FromSeconds(3)) return;
            _lastSentHash = songHash;
            _lastSentBodyHash = bodyHash;
            _lastSentAt = DateTime.UtcNow;

            var player = BgmPlayer.Instance;
            var text = CurrentText ?? "";
            var wireText = LyricsTimingEdit.ToWireText(text);
            // Every broadcast gets a new session id, so receivers treat it as a new stream and
            // retire the previous one.
            var context = LyricsSyncProtocol.Create(Guid.NewGuid(), CurrentSongTitle, player.TotalTime.TotalMilliseconds, wireText, player.IsPlaying, CurrentLyricsOffsetMs);
            var controlData = LyricsSyncProtocol.Pack(context);
            // The chunks are built before any outbound field changes. Text that is too large
            // leaves the previous outbound session in place.
            if (!TryBuildChunks(CurrentSongKey, wireText, controlData, out var chunks)) return;
            _outboundText = text;
            _outboundWireText = wireText;
            _outboundContext = context;
            var stagingChunks = PrepareStagingForBroadcast(CurrentSongKey, text, controlData);
            var karaokeChunks = PrepareKaraokeForBroadcast(CurrentSongKey, controlData);
            // Row, time and play state are captured now, so the first round reports the moment of
            // the broadcast.
            int rowSnapshot = CurrentRow;
            double secondsSnapshot = ToLyricsSeconds(player.CurrentTime.TotalSeconds);
            bool playingSnapshot = player.IsPlaying;

            // Cancels the previous broadcast loop before starting this one, so only one full
            // broadcast runs at a time.
            _lyricsBroadcastCts?.Cancel();
            _lyricsBroadcastCts = new CancellationTokenSource();
            var token = _lyricsBroadcastCts.Token;
            TaskExtensions.Forget(Task.Run(async () => {
                // Three rounds, each one lyrics chunks, then staging, then (first round only)
                // position and time, then karaoke. The 200 ms waits between rounds stop as soon as
                // the token is cancelled.
                for (int repeat = 0; repeat < 3; repeat++) {
                    foreach (var chunk in chunks) {
                        if (token.IsCancellationRequested) return;
                        SendControlPacket(AudioPacketType.Lyrics, chunk, controlData);
                    }
                    if (token.IsCancellationRequested) return;
                    SendStagingChunks(stagingChunks, controlData);
                    if (repeat == 0) {
                        SendPosPacket(rowSnapshot, secondsSnapshot, context, playingSnapshot);
                        SendTimePacket(secondsSnapshot, context, playingSnapshot);
                    }
                    await SendKaraokeChunksAsync(karaokeChunks, controlData, null, () => !token.IsCancellationRequested);
                    if (repeat < 2) {
                        try {
                            await Task.Delay(200, token);
                        } catch (OperationCanceledException) {
                            return;
                        }
                    }
                }
            }, token), "LyricsManager.BroadcastChunks");
        }

        public string CurrentSongTitle {
            get {
                var songKey = CurrentSongKey ?? "";
                if (songKey.Length == 0) return "";
                var player = BgmPlayer.Instance;
                // Uses the player's registered title only when the player holds the same song.
                // Otherwise it falls back to the title given at load, then to the key.
                if (player.HasRegisteredSongTitle && MakeSongKey(player.FilePath) == songKey) return player.SongTitle;
                return _loadedTitle ?? songKey;
            }
        }

        public void OnSongTitleEdited(string songPath, string title) {
            var songKey = CurrentSongKey;
            if (string.IsNullOrEmpty(songKey) || MakeSongKey(songPath) != songKey) return;
            // The stored title changes only when the edited path is the file that was loaded.
            // Another file with the same key is only compared against.
            if (string.Equals(_loadedPath, songPath, StringComparison.OrdinalIgnoreCase)) {
                _loadedTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            }
            var context = _outboundContext;
            // Rebroadcasts only while sending, and only if the normalized title differs from the
            // title already sent.
            if (!IsReceiver && context != null && context.Title != LyricsSyncProtocol.NormalizeTitle(CurrentSongTitle)) {
                BroadcastLyrics(true);
            }
            PostToUi(() => TrackInfoUpdated?.Invoke());
        }

        public void NotifyPlaybackChanged(bool playing) {
            var player = BgmPlayer.Instance;
            var filePath = player.FilePath;
            bool reloaded = false;
            // Starting playback of a different file, or of any file while receiving, reloads the
            // song. The reload makes this instance a sender again, unless the user is editing.
            if (playing && !IsEditing && !string.IsNullOrEmpty(filePath)) {
                if (IsReceiver || CurrentSongKey != MakeSongKey(filePath)) {
                    LoadForSong(filePath, null);
                    reloaded = true;
                }
            }
            if (IsReceiver || string.IsNullOrEmpty(CurrentSongKey)) return;
            double seconds = ToLyricsSeconds(player.CurrentTime.TotalSeconds);
            // Forces a broadcast after a reload or when nothing has been sent yet. Otherwise the
            // 3-second deduplication applies. Time is sent on both play and stop.
            if (playing) BroadcastLyrics(reloaded || _outboundContext == null);
            BroadcastTime(seconds, playing);
        }

        public void BroadcastPos(int row, double? seconds = null) {
            // Local state and UI update first. A sender then sends the row; a receiver that picked
            // a row without a time sends it back to the active session.
            CurrentRow = row;
            if (seconds.HasValue) {
                CurrentBgmSeconds = seconds.Value;
                CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            }
            PostToUi(() => {
                PosUpdated?.Invoke();
                if (seconds.HasValue) TimeUpdated?.Invoke();
            });
            var context = _outboundContext;
            if (context != null) {
                SendPosPacket(row, seconds, context, BgmPlayer.Instance.IsPlaying);
                return;
            }
            if (IsReceiver && !seconds.HasValue) SendSelectedRowAsReceiver(row);
        }

        private void SendSelectedRowAsReceiver(int row) {
            // Works only inside an active session with an id. The packet reuses the received
            // session and revision so that the sender's IsSameLyricsSession accepts it, and it
            // always reports not playing.
            if (!IsSyncActive || _activeSessionId is not { } sessionId) return;
            var context = new LyricsSyncContext {
                SessionId = sessionId,
                Title = ReceivedTrackTitle ?? "",
                DurationMs = ReceivedTrackDurationMs,
                LyricsRevision = _activeLyricsRevision,
                IsPlaying = false,
            };
            var data = Encoding.UTF8.GetBytes($"0,{row}");
            SendControlPacket(AudioPacketType.LyricsPos, data, LyricsSyncProtocol.Pack(context));
        }

        public void BroadcastTime(double seconds, bool? isPlaying = null) {
            CurrentBgmSeconds = seconds;
            CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            PostToUi(() => TimeUpdated?.Invoke());
            var context = _outboundContext;
            if (context == null) return;
            SendTimePacket(seconds, context, isPlaying ?? BgmPlayer.Instance.IsPlaying);
        }

        private void SendPosPacket(int row, double? seconds, LyricsSyncContext context, bool isPlaying, ConnectionInfo target = null) {
            // The payload is "0,row" or "0,row,seconds" with three decimals in invariant culture.
            // Example: row 5 at 12.3456 s gives "0,5,12.346".
            var text = !seconds.HasValue
                ? $"0,{row}"
                : $"0,{row},{seconds.Value.ToString("0.000", CultureInfo.InvariantCulture)}";
            var data = Encoding.UTF8.GetBytes(text);
            var withState = LyricsSyncProtocol.WithPlaybackState(context, isPlaying, CurrentLyricsOffsetMs);
            SendControlPacket(AudioPacketType.LyricsPos, data, LyricsSyncProtocol.Pack(withState), target);
        }

        private void SendTimePacket(double seconds, LyricsSyncContext context, bool isPlaying, ConnectionInfo target = null) {
            // Invariant culture keeps the decimal point a dot whatever the local culture, matching
            // the parse in OnTimeReceived.
            var data = Encoding.UTF8.GetBytes(seconds.ToString("0.000", CultureInfo.InvariantCulture));
            var withState = LyricsSyncProtocol.WithPlaybackState(context, isPlaying, CurrentLyricsOffsetMs);
            SendControlPacket(AudioPacketType.LyricsTime, data, LyricsSyncProtocol.Pack(withState), target);
        }

        /// <summary>
        /// Serializes with MessagePack and prefixes one fixed byte. A null target means
        /// ConnectionInfo.ALL.
        /// </summary>
        private void SendControlPacket(AudioPacketType type, byte[] data, byte[] controlData = null, ConnectionInfo target = null) {
            var client = SessionManager.Instance.Client;
            if (client == null) return;
            var packet = new AudioPacket((byte)type, data, 1, 0, AudioPacket.NowUs) { ControlData = controlData };
            var serialized = MessagePackSerializer.Serialize(packet);
            var framed = new byte[serialized.Length + 1];
            framed[0] = 97;
            Array.Copy(serialized, 0, framed, 1, serialized.Length);
            // Oversize packets are still sent; the size is only logged. Because of the &&
            // short-circuit, the counter rises only for oversize packets, so at most five warnings
            // appear.
            if (framed.Length > 1200 && Interlocked.Increment(ref _oversizeControlPackets) <= 5) {
                AppLog.Warn("Lyrics", $"制御パケットが {framed.Length}B で予算 1200B を超えています (type={type})");
            }
            client.EnqueueSendBinary(target ?? ConnectionInfo.ALL, framed);
        }

        // ==================== 受信側 ====================

        public void OnLyricsChunkReceived(string senderUserId, string senderName, AudioPacket packet) {
            // Incoming lyrics are ignored while editing so the open text is not replaced.
            if (packet.Data == null || IsEditing) return;
            if (!TryReadContext(packet, out var context, out var hasContext)) return;
            if (!LyricsProtocol.TryParseHeader(packet.Data, out var header)) return;
            var senderKey = MakeSenderKey(senderUserId, senderName);
            // A packet with control data gets a stream per sender and session. A packet without it
            // gets one "legacy:" stream per sender, which RetireActiveStream never retires.
            var streamId = context != null ? MakeStreamId(senderKey, context.SessionId) : "legacy:" + senderKey;
            if (context != null && IsRetiredStream(streamId)) return;
            var combined = _reassembler.Feed(packet.Data, streamId);
            // Null until every chunk of the stream has arrived.
            if (combined == null) return;
            ulong revision = context?.LyricsRevision ?? LyricsSyncProtocol.ComputeLyricsRevision(combined);
            // With control data, the stated revision must equal the revision computed from the
            // rebuilt text, otherwise the payload is dropped. Without control data, the computed
            // revision is used as it is.
            if (context != null && revision != LyricsSyncProtocol.ComputeLyricsRevision(combined)) return;
            // Later rounds of the same broadcast match the active stream, revision and text, and
            // stop here.
            if (IsReceiver && _activeStreamId == streamId && _activeLyricsRevision == revision && CurrentText == combined) return;
            bool? remotePlaying = hasContext ? context.IsPlaying : null;
            // Lyrics from an idle sender are deferred when local music or another sender is
            // playing. The helper makes that choice from these four inputs.
            if (LyricsSyncProtocol.DecideIncomingLyrics(remotePlaying, IsReceiver && _activeSenderKey == senderKey,
                    BgmPlayer.Instance.IsPlaying, IsActiveRemotePlaying) == LyricsSyncProtocol.IncomingLyrics.Defer) {
                DeferLyrics(new DeferredLyrics(senderKey, senderName, streamId, context, revision, combined, header.SongHash));
                return;
            }
            AdoptLyrics(senderKey, senderName, streamId, context, revision, combined, header.SongHash);
        }

        private void DeferLyrics(DeferredLyrics incoming) {
            var previous = _deferred;
            _deferred = incoming;
            // Only the newest deferral is kept. The log line is written only when the stream or
            // revision changes, so repeated rounds stay quiet.
            if (previous != null && previous.StreamId == incoming.StreamId && previous.Revision == incoming.Revision) return;
            var reason = BgmPlayer.Instance.IsPlaying ? "自分の BGM が鳴っている" : SyncSourceName + " さんの曲が鳴っている";
            AppLog.Info("Lyrics", incoming.SenderName + " さんから止まった曲の歌詞が届いたので控えます (" + reason + "。その人が鳴らし始めたら切り替えます)");
        }

        private void TryPromoteDeferred(string senderUserId, string senderName, LyricsSyncContext context) {
            var deferred = _deferred;
            // Called from pos and time packets, so a deferred sender is adopted once its packets
            // indicate that playback started.
            if (deferred == null || IsEditing) return;
            if (!LyricsSyncProtocol.ShouldPromoteDeferred(deferred.SenderKey == MakeSenderKey(senderUserId, senderName),
                    deferred.Context?.SessionId, deferred.Revision, context)) return;
            AppLog.Info("Lyrics", "控えていた " + deferred.SenderName + " さんの歌詞へ切り替えます (鳴らし始めた)");
            AdoptLyrics(deferred.SenderKey, senderName ?? deferred.SenderName, deferred.StreamId, context, deferred.Revision, deferred.Text, deferred.SongHash);
        }

        private void AdoptLyrics(string senderKey, string senderName, string streamId, LyricsSyncContext context, ulong revision, string combined, uint songHash) {
            bool hasContext = context != null;
            // Computed before state changes. It records whether the sender's song hash matches the
            // song loaded here.
            bool forCurrentSong = !string.IsNullOrEmpty(CurrentSongKey) && LyricsProtocol.ComputeSongHash(CurrentSongKey) == songHash;
            // Adopting remote lyrics ends any outbound session, so this instance stops sending.
            CancelOutboundSession();
            // The previous stream is retired only when it differs. Re-adopting a new revision on
            // the same stream keeps it usable.
            if (_activeStreamId != streamId) RetireActiveStream();
            if (_deferred?.SenderKey == senderKey) _deferred = null;
            _activeSenderKey = senderKey;
            _activeSessionId = context?.SessionId;
            _activeStreamId = streamId;
            _activeLyricsRevision = revision;
            Volatile.Write(ref _lastActiveStateTicks, Stopwatch.GetTimestamp());
            CurrentText = combined;
            CurrentLyricsSongHash = songHash;
            IsReceivedLyricsForCurrentSong = forCurrentSong;
            IsReceiver = true;
            IsSyncActive = true;
            ReceivedTrackTitle = string.IsNullOrWhiteSpace(context?.Title) ? null : context.Title;
            ReceivedTrackDurationMs = context?.DurationMs;
            SyncSourceName = string.IsNullOrWhiteSpace(senderName) ? "相手" : senderName;
            RemoteIsPlaying = hasContext ? context.IsPlaying : null;
            // The sender's offset arrives in milliseconds. Example: 1500 gives 1.5 seconds.
            ReceivedLyricsOffsetSeconds = hasContext ? context.LyricsOffsetMs / 1000d : 0d;
            CurrentProposal = null;
            CurrentRow = -1;
            CurrentBgmSeconds = 0d;
            CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            ClearReceivedKaraoke();
            // Staging and karaoke candidates that arrived before the text are applied here, when
            // they match the sender, session and revision.
            OnReceivedLyricsAdopted(senderKey, context?.SessionId, revision);
            OnReceivedLyricsAdoptedForKaraoke(senderKey, context?.SessionId, revision, SyncSourceName);
            PostToUi(() => {
                LyricsUpdated?.Invoke();
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
                // Asks for the lyrics window only when the adopted text is not blank.
                if (!string.IsNullOrWhiteSpace(CurrentText)) AutoOpenRequested?.Invoke();
            });
        }

        public void OnPosReceived(string senderUserId, string senderName, AudioPacket packet) {
            if (!TryReadContext(packet, out var context, out _)) return;
            // Runs before the session check. If it adopts deferred lyrics, the active fields are
            // set from this packet's context before the check below.
            TryPromoteDeferred(senderUserId, senderName, context);
            bool active = IsPacketForActiveSession(senderUserId, senderName, context);
            // Packets outside the active session still update the row when they belong to the same
            // session. For example, a sender receives the row a receiver picked.
            if (!active && !IsSameLyricsSession(context)) return;
            try {
                var parts = Encoding.UTF8.GetString(packet.Data, 0, packet.DataByteLength).Split(',');
                if (parts.Length >= 2 && int.TryParse(parts[1], out var row)) {
                    // Row-only path: no play state, time or delay correction is taken from a
                    // packet outside the active session.
                    if (!active) {
                        CurrentRow = row;
                        PostToUi(() => PosUpdated?.Invoke());
                        return;
                    }
                    double? seconds = null;
                    if (parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) {
                        seconds = parsed;
                    }
                    CurrentRow = row;
                    ApplyRemotePlaybackState(context);
                    if (seconds.HasValue) {
                        // Delay correction is computed again for each packet from the sender's
                        // current latency figures, and the helper adjusts the time with it and
                        // with the remote play state.
                        double delayMs = ComputeListenerDelayFor(senderName);
                        ListenerDelayMs = delayMs;
                        CurrentBgmSeconds = LyricsSyncProtocol.CompensatePosition(seconds.Value, delayMs, RemoteIsPlaying);
                        CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
                    }
                    PostToUi(() => {
                        PosUpdated?.Invoke();
                        if (seconds.HasValue) TimeUpdated?.Invoke();
                    });
                }
            } catch (Exception) {
            }
        }

        public void OnTimeReceived(string senderUserId, string senderName, AudioPacket packet) {
            if (!TryReadContext(packet, out var context, out _)) return;
            TryPromoteDeferred(senderUserId, senderName, context);
            // Time packets count only for the active session, unlike pos packets.
            if (!IsPacketForActiveSession(senderUserId, senderName, context)) return;
            try {
                // A payload that cannot be parsed as an invariant-culture number leaves every
                // field unchanged.
                if (double.TryParse(Encoding.UTF8.GetString(packet.Data, 0, packet.DataByteLength), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) {
                    ApplyRemotePlaybackState(context);
                    double delayMs = ComputeListenerDelayFor(senderName);
                    ListenerDelayMs = delayMs;
                    CurrentBgmSeconds = LyricsSyncProtocol.CompensatePosition(seconds, delayMs, RemoteIsPlaying);
                    CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
                    PostToUi(() => TimeUpdated?.Invoke());
                }
            } catch (Exception) {
            }
        }

        public void OnSenderLeft(string senderUserId, string senderName) {
            var senderKey = MakeSenderKey(senderUserId, senderName);
            // A deferral from the leaving sender is always dropped. The active state changes only
            // when the leaver is the active sender.
            if (_deferred?.SenderKey == senderKey) _deferred = null;
            // The text, IsReceiver and the track info stay, so the UI can show the lyrics as
            // stopped through IsSyncStopped.
            if (!IsReceiver || !IsSyncActive || _activeSenderKey != senderKey) return;
            RetireActiveStream();
            _activeSenderKey = null;
            _activeSessionId = null;
            _activeStreamId = null;
            IsSyncActive = false;
            RemoteIsPlaying = false;
            PostToUi(() => {
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
            });
        }

        public void OnRoomLeft() {
            // Leaving stops outbound sending and asks the tick thread to forget known members. The
            // room's next members then count as late joiners again.
            CancelOutboundSession();
            _deferred = null;
            _resetMembers = true;
            bool wasReceiver = IsReceiver;
            ResetReceivedSession();
            ResetReceivedStaging();
            ResetReceivedKaraoke();
            // Only a receiver clears the song. A sender keeps its locally loaded lyrics after
            // leaving.
            if (wasReceiver) {
                LyricsStagingState.Set(null);
                ClearReceivedKaraoke();
                CurrentSongKey = null;
                CurrentLyricsKey = null;
                CurrentLyricsOffsetSeconds = 0d;
                IsCurrentLyricsLinked = false;
                IsLinkTargetMissing = false;
                CurrentText = "";
                CurrentLyricsSongHash = null;
                CurrentRow = -1;
                CurrentBgmSeconds = 0d;
                CurrentBgmSecondsUpdatedAtUtc = DateTime.MinValue;
            }
            PostToUi(() => {
                LyricsUpdated?.Invoke();
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
            });
        }

        /// <summary>
        /// Returns true with a null context when there is no control data. Returns false only when
        /// control data is present but cannot be unpacked, and callers then drop the packet.
        /// </summary>
        private static bool TryReadContext(AudioPacket packet, out LyricsSyncContext context, out bool hasContext) {
            context = null;
            var control = packet.ControlData;
            hasContext = control != null && control.Length > 0;
            if (!hasContext) return true;
            if (!LyricsSyncProtocol.TryUnpack(packet.ControlData, out var unpacked)) return false;
            context = unpacked;
            return true;
        }

        /// <summary>
        /// The sender key must match. A session with an id also needs an identical session and
        /// revision; a session without one accepts only packets without control data.
        /// </summary>
        private bool IsPacketForActiveSession(string senderUserId, string senderName, LyricsSyncContext context) {
            if (!IsReceiver || !IsSyncActive) return false;
            if (_activeSenderKey != MakeSenderKey(senderUserId, senderName)) return false;
            if (_activeSessionId.HasValue) {
                return context != null && context.SessionId == _activeSessionId.Value && context.LyricsRevision == _activeLyricsRevision;
            }
            return context == null;
        }

        /// <summary>
        /// A sender compares against its own outbound session. A receiver compares against its
        /// active session. Anything else fails.
        /// </summary>
        private bool IsSameLyricsSession(LyricsSyncContext context) {
            if (context == null) return false;
            if (!IsReceiver) {
                var outbound = _outboundContext;
                return outbound != null && outbound.SessionId == context.SessionId && outbound.LyricsRevision == context.LyricsRevision;
            }
            if (IsSyncActive && _activeSessionId == context.SessionId) {
                return _activeLyricsRevision == context.LyricsRevision;
            }
            return false;
        }

        private void ApplyRemotePlaybackState(LyricsSyncContext context) {
            if (context != null) {
                RemoteIsPlaying = context.IsPlaying;
                ReceivedLyricsOffsetSeconds = context.LyricsOffsetMs / 1000d;
            }
            // Marks sync active even when the context is null.
            IsSyncActive = true;
            Volatile.Write(ref _lastActiveStateTicks, Stopwatch.GetTimestamp());
        }

        private static string MakeSenderKey(string userId, string userName) {
            // Ids are preferred. The "id:" and "name:" prefixes keep an id from ever matching a
            // name.
            if (string.IsNullOrWhiteSpace(userId)) return "name:" + userName;
            return "id:" + userId;
        }

        private static string MakeStreamId(string senderKey, Guid sessionId) {
            // The "N" format writes the Guid as 32 hex digits with no hyphens.
            return $"sync:{senderKey}:{sessionId:N}";
        }

        private void RetireActiveStream() {
            // Only streams with a session id are retired; "legacy:" streams never enter the set.
            if (!_activeSessionId.HasValue || string.IsNullOrEmpty(_activeStreamId)) return;
            lock (_retiredStreamLock) {
                // A duplicate Add leaves the queue unchanged. After the 65th distinct id, the
                // oldest leaves both the queue and the set.
                if (_retiredStreamIds.Add(_activeStreamId)) _retiredStreamOrder.Enqueue(_activeStreamId);
                while (_retiredStreamOrder.Count > RetiredStreamCapacity) {
                    _retiredStreamIds.Remove(_retiredStreamOrder.Dequeue());
                }
            }
        }

        private bool IsRetiredStream(string streamId) {
            lock (_retiredStreamLock) {
                return _retiredStreamIds.Contains(streamId);
            }
        }

        /// <summary>
        /// Resets every receiving field and marks this instance as not receiving. The stream is
        /// retired first so its late chunks are dropped.
        /// </summary>
        private void ResetReceivedSession() {
            RetireActiveStream();
            _activeSenderKey = null;
            _activeSessionId = null;
            _activeStreamId = null;
            _activeLyricsRevision = 0;
            ReceivedTrackTitle = null;
            ReceivedTrackDurationMs = null;
            SyncSourceName = null;
            IsSyncActive = false;
            RemoteIsPlaying = null;
            ReceivedLyricsOffsetSeconds = 0d;
            IsReceiver = false;
        }

        /// <summary>
        /// Clearing the context and outbound payloads stops loops that compare them by reference.
        /// The broadcast loop is cancelled through its token.
        /// </summary>
        private void CancelOutboundSession() {
            _outboundContext = null;
            _outboundText = "";
            _outboundWireText = "";
            _outboundStaging = null;
            _outboundKaraoke = null;
            _lyricsBroadcastCts?.Cancel();
            _lyricsBroadcastCts = null;
        }

        // ==================== 文字の時刻のデータ ====================

        public event Action KaraokeUpdated;

        /// <summary>
        /// Receivers never see a local file; their karaoke comes from the network.
        /// </summary>
        internal KaraokeFile CurrentKaraokeFile => IsReceiver ? null : _karaokeFile;

        internal KaraokeBinding CurrentKaraoke {
            get {
                var binding = LyricsKaraokeState.Current;
                // A binding built for other text is hidden, so a stale binding never meets newly
                // loaded text.
                if (binding == null || !binding.IsFor(CurrentText)) return null;
                return binding;
            }
        }

        internal string CurrentKaraokeJson => IsReceiver ? null : _karaokeFile?.Document?.Json;

        private string KaraokeLyricsKey => !string.IsNullOrEmpty(CurrentLyricsKey) ? CurrentLyricsKey : CurrentSongKey;

        /// <summary>
        /// Receivers return at once. Otherwise any received document and pending tags are cleared
        /// under the gate before the file is opened.
        /// </summary>
        private void ReloadKaraoke() {
            if (IsReceiver) return;
            lock (_karaokeGate) {
                _appliedKaraokeTags.Clear();
                _receivedKaraoke = null;
                _receivedKaraokeSender = null;
            }
            var lyricsKey = KaraokeLyricsKey;
            // No key, or a missing link target, clears the binding and publishes empty state.
            if (string.IsNullOrEmpty(lyricsKey) || IsLinkTargetMissing) {
                _karaokeFile = null;
                SetKaraoke(null, "");
                return;
            }
            try {
                // The file sits next to the lyrics set under the resolved key, with the
                // ".karaoke.json" extension.
                var file = new KaraokeFile(GetLyricsSetFilePath(lyricsKey, ".karaoke.json"), lyricsKey);
                file.Load();
                _karaokeFile = file;
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "文字の時刻のデータを開けませんでした (" + lyricsKey + ")", ex);
                _karaokeFile = null;
            }
            BindLocalKaraoke(true);
        }

        internal void RefreshKaraokeIfChanged() {
            var file = CurrentKaraokeFile;
            if (file == null) {
                // With no file loaded, a sender with a usable key tries a full reload instead of a
                // change check.
                if (!IsReceiver && !string.IsNullOrEmpty(CurrentSongKey) && !IsLinkTargetMissing) ReloadKaraoke();
                return;
            }
            try {
                if (file.ReloadIfChanged()) BindLocalKaraoke(true);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "文字の時刻のデータを読み直せませんでした", ex);
            }
        }

        /// <summary>
        /// Binds the file's document to the current text. The log flag lets the load path report
        /// match counts and the save path stay quiet.
        /// </summary>
        private void BindLocalKaraoke(bool log) {
            if (IsReceiver) return;
            var doc = _karaokeFile?.Document;
            var binding = SetKaraoke(doc, CurrentText ?? "");
            if (log && binding != null) {
                AppLog.Info("Lyrics", $"文字の時刻のデータを読みました ({_karaokeFile?.LyricsKey}: 文字の時刻あり {binding.TimedSectionCount}/{binding.SectionCount} 行、"
                    + $"データの行 {binding.MatchedJsonCount}/{doc.Lines.Count} が組になりました)");
            }
        }

        /// <summary>
        /// A null document, or a Bind that throws, publishes a null binding, which clears the
        /// shared state. KaraokeUpdated is raised in every case.
        /// </summary>
        private KaraokeBinding SetKaraoke(KaraokeDocument doc, string text) {
            KaraokeBinding binding = null;
            if (doc != null) {
                try {
                    binding = KaraokeData.Bind(doc, text);
                } catch (Exception ex) {
                    AppLog.Warn("Lyrics", "文字の時刻のデータを歌詞に組めませんでした", ex);
                }
            }
            LyricsKaraokeState.Set(binding);
            PostToUi(() => KaraokeUpdated?.Invoke());
            return binding;
        }

        private void AfterKaraokeLyricsSaved() {
            if (IsReceiver) return;
            // A different lyrics key, for example after linking, needs a full reload instead of
            // writing tags into the old file.
            if (_karaokeFile == null || !LyricsKeys.Same(_karaokeFile.LyricsKey, KaraokeLyricsKey)) {
                ReloadKaraoke();
                return;
            }
            try {
                _karaokeFile.ReloadIfChanged();
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "文字の時刻のデータを読み直せませんでした", ex);
            }
            // The pending tags are copied and cleared under the lock so that new tags noted during
            // the write belong to the next save.
            List<(int JsonIndex, double Tag)> applied;
            lock (_karaokeGate) {
                applied = new List<(int JsonIndex, double Tag)>(_appliedKaraokeTags);
                _appliedKaraokeTags.Clear();
            }
            var doc = _karaokeFile.Document;
            if (doc != null && applied.Count > 0) {
                // Only tags the helper still considers valid for the saved text are written. A
                // successful write schedules a resend so that peers get the updated file.
                var toCommit = KaraokeData.TagsToCommit(doc, CurrentText, applied);
                if (toCommit.Count > 0) {
                    if (_karaokeFile.TryWriteTags(toCommit, out var error)) {
                        AppLog.Info("Lyrics", $"推定タイミングを適用した {toCommit.Count} 行の tag を文字の時刻のデータにも書きました (Δ = 0 を保つ)");
                        ScheduleKaraokeResend();
                    } else {
                        AppLog.Warn("Lyrics", "推定タイミングを文字の時刻のデータに書けませんでした: " + error);
                    }
                }
            }
            BindLocalKaraoke(false);
        }

        internal void BeginKaraokeEditSession() {
            // Starting an edit session discards tags left over from an earlier one.
            lock (_karaokeGate) {
                _appliedKaraokeTags.Clear();
            }
        }

        internal void NoteKaraokeTagApplied(int jsonIndex, double tag) {
            lock (_karaokeGate) {
                _appliedKaraokeTags.Add((jsonIndex, tag));
            }
        }

        internal int PendingKaraokeTagCount {
            get {
                lock (_karaokeGate) {
                    return _appliedKaraokeTags.Count;
                }
            }
        }

        internal List<KaraokeSuggestion> ComputeKaraokeSuggestions(string text) {
            var doc = CurrentKaraokeFile?.Document;
            if (doc == null) return new List<KaraokeSuggestion>();
            try {
                return KaraokeData.Suggest(doc, text);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "推定タイミングの一覧を作れませんでした", ex);
                return new List<KaraokeSuggestion>();
            }
        }

        internal bool ApplyReceivedKaraokeJson(string json, string senderName = null, Guid? sessionId = null, ulong? lyricsRevision = null) {
            // Accepted only by a receiver. When a session or revision is given, it must equal the
            // active one.
            if (!IsReceiver) return false;
            if (sessionId.HasValue && _activeSessionId != sessionId.Value) return false;
            if (lyricsRevision.HasValue && _activeLyricsRevision != lyricsRevision.Value) return false;
            var text = CurrentText ?? "";
            lock (_karaokeGate) {
                var received = _receivedKaraoke;
                var current = LyricsKaraokeState.Current;
                // The same JSON already bound to the current text returns true without parsing
                // again.
                if (received != null && string.Equals(received.Json, json, StringComparison.Ordinal)
                    && current != null && ReferenceEquals(current.Document, received) && current.IsFor(text)) {
                    return true;
                }
            }
            // JSON that fails to parse is logged and rejected without touching the current
            // binding.
            var problem = KaraokeData.Parse(json, out var doc, out _);
            if (problem != null || doc == null) {
                AppLog.Warn("Lyrics", senderName + " さんから届いた文字の時刻のデータを使いません: " + problem);
                return false;
            }
            lock (_karaokeGate) {
                _receivedKaraoke = doc;
                _receivedKaraokeSender = senderName;
            }
            var binding = SetKaraoke(doc, text);
            if (binding != null) {
                AppLog.Info("Lyrics", $"{senderName} さんから文字の時刻のデータが届きました (文字の時刻あり {binding.TimedSectionCount}/{binding.SectionCount} 行)");
            }
            // True only when a binding was produced, that is, the document parsed and bound to the
            // text.
            return binding != null;
        }

        /// <summary>
        /// Clears the received document and pending tags under the gate, then publishes an empty
        /// binding.
        /// </summary>
        internal void ClearReceivedKaraoke() {
            lock (_karaokeGate) {
                _receivedKaraoke = null;
                _receivedKaraokeSender = null;
                _appliedKaraokeTags.Clear();
            }
            SetKaraoke(null, "");
        }

        internal object CaptureKaraokeStatus() {
            var file = CurrentKaraokeFile;
            var binding = CurrentKaraoke;
            KaraokeDocument received;
            string receivedSender;
            lock (_karaokeGate) {
                received = _receivedKaraoke;
                receivedSender = _receivedKaraokeSender;
            }
            var doc = binding?.Document;
            double totalSeconds = BgmPlayer.Instance.TotalTime.TotalSeconds;
            // Returns a status snapshot as an anonymous object. The source is "received" or "none"
            // on a receiver and "file" or "none" on a sender.
            return new {
                source = IsReceiver ? (received != null ? "received" : "none") : (file != null ? "file" : "none"),
                filePath = file?.FilePath,
                fileState = file?.State.ToString(),
                fileProblem = file?.Problem,
                sender = IsReceiver ? receivedSender : null,
                song = doc?.Song,
                version = doc?.Version,
                jsonLines = doc?.Lines.Count ?? 0,
                matchedLines = binding?.MatchedJsonCount ?? 0,
                timedSections = binding?.TimedSectionCount ?? 0,
                sections = binding?.SectionCount ?? 0,
                audioDurationMs = doc?.AudioDurationMs,
                audioDurationMismatch = !IsReceiver && doc != null && KaraokeData.IsAudioDurationMismatch(doc.AudioDurationMs, totalSeconds),
                pendingTags = PendingKaraokeTagCount,
                generation = LyricsKaraokeState.Generation,
            };
        }

        // ==================== カラオケデータの同期 ====================

        public event Action ReceivedKaraokeUpdated;

        /// <summary>
        /// Hidden while sending, so stale received data does not show after this instance becomes a
        /// sender.
        /// </summary>
        internal ReceivedKaraoke ReceivedKaraokeData => IsReceiver ? _receivedKaraokePayload : null;

        internal string ReceivedKaraokeJson => ReceivedKaraokeData?.Json;

        private string KaraokeFilePathForCurrentLyrics() {
            // Null for receivers and for missing link targets. IO and access errors while
            // resolving the path also give null.
            if (IsReceiver || IsLinkTargetMissing) return null;
            var lyricsKey = string.IsNullOrEmpty(CurrentLyricsKey) ? CurrentSongKey : CurrentLyricsKey;
            if (string.IsNullOrEmpty(lyricsKey)) return null;
            try {
                return GetLyricsSetFilePath(lyricsKey, ".karaoke.json");
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                AppLog.Warn("Lyrics", "カラオケデータの置き場所を引けませんでした", ex);
                return null;
            }
        }

        private OutboundKaraoke ReadOutboundKaraoke() {
            var path = KaraokeFilePathForCurrentLyrics();
            if (path == null) return null;
            // Null when the file cannot be read. A warning is logged only when the reader gave a
            // problem, so an absent file stays quiet.
            if (!LyricsKaraokeWire.TryReadFile(path, out var json, out var problem)) {
                if (problem != null) AppLog.Warn("Lyrics", $"カラオケデータを送りません ({Path.GetFileName(path)}: {problem})");
                return null;
            }
            // Holds the path, the raw JSON bytes and the encoded body, so changes are detected on
            // the JSON and the body is what gets chunked.
            return new OutboundKaraoke(path, json, LyricsKaraokeWire.Encode(json));
        }

        private static List<byte[]> BuildKaraokeChunks(string songKey, OutboundKaraoke karaoke, byte[] controlData) {
            if (karaoke == null) return null;
            int payloadSize = LyricsProtocol.ComputeChunkPayloadSize(controlData, 1200);
            // Returns null when the body does not fit in the chunk limit of the wire format; the
            // warning reports the compressed size and chunk count.
            if (LyricsKaraokeWire.TryPack(LyricsProtocol.ComputeSongHash(songKey), karaoke.Body, payloadSize, out var chunks)) return chunks;
            AppLog.Warn("Lyrics", $"カラオケデータが大きすぎて送れません ({Path.GetFileName(karaoke.Path)}: 圧縮して {karaoke.Body.Length / 1024}KB = {LyricsKaraokeWire.ChunkCount(karaoke.Body.Length, payloadSize)} chunk、上限 255 chunk)");
            return null;
        }

        private List<byte[]> PrepareKaraokeForBroadcast(string songKey, byte[] controlData) {
            var karaoke = ReadOutboundKaraoke();
            // Records what was sent even when chunking fails, so later change checks compare
            // against this read.
            _outboundKaraoke = karaoke;
            return BuildKaraokeChunks(songKey, karaoke, controlData);
        }

        /// <summary>
        /// Resends chunk the payload last recorded instead of reading the file again.
        /// </summary>
        private List<byte[]> PrepareKaraokeForResend(string songKey, byte[] controlData) {
            return BuildKaraokeChunks(songKey, _outboundKaraoke, controlData);
        }

        /// <summary>
        /// Nothing goes out with no chunks, no client, or no peer that supports karaoke. A given
        /// target without support is skipped as well.
        /// </summary>
        private async Task SendKaraokeChunksAsync(List<byte[]> chunks, byte[] controlData, ConnectionInfo target, Func<bool> stillCurrent) {
            if (chunks == null || chunks.Count == 0) return;
            var client = SessionManager.Instance.Client;
            if (client == null) return;
            List<ConnectionInfo> recipients;
            if (target != null) {
                if (!target.SupportsKaraokeData) return;
                recipients = new List<ConnectionInfo>(1) { target };
            } else {
                recipients = new List<ConnectionInfo>();
                foreach (var c in client.GetConnectionSnapshot()) {
                    if (c != null && !c.IsMe && c.SupportsKaraokeData) recipients.Add(c);
                }
                if (recipients.Count == 0) return;
            }
            int queued = 0;
            // Each chunk goes to each recipient separately. Example: 40 chunks for 2 recipients
            // makes 80 packets, with 10 ms pauses after packets 16, 32, 48, 64 and 80.
            foreach (var chunk in chunks) {
                foreach (var recipient in recipients) {
                    // Checked before every packet, so a newer broadcast, a newer karaoke payload
                    // or a cancellation stops the send partway.
                    if (!stillCurrent()) return;
                    SendControlPacket(AudioPacketType.LyricsKaraoke, chunk, controlData, recipient);
                    queued++;
                    if (queued % KaraokeSendBatch == 0) {
                        await Task.Delay(KaraokeSendBatchDelayMs).ConfigureAwait(false);
                    }
                }
            }
        }

        internal void ScheduleKaraokeResend() {
            // Only a sender with an active session schedules. Each call replaces and disposes the
            // pending one-second timer, and the sequence check makes only the last call act.
            if (IsReceiver || _outboundContext == null) return;
            var seq = Interlocked.Increment(ref _karaokeResendSeq);
            Interlocked.Exchange(ref _karaokeResendTimer,
                new Timer(_ => ResendKaraokeIfChanged(seq), null, 1000, Timeout.Infinite))?.Dispose();
        }

        private void ResendKaraokeIfChanged(int seq) {
            try {
                if (seq != Volatile.Read(ref _karaokeResendSeq)) return;
                var context = _outboundContext;
                var songKey = CurrentSongKey;
                if (IsReceiver || context == null || string.IsNullOrEmpty(songKey)) return;
                // Nothing is sent when the helper says the text sent no longer matches local
                // state, for example while editing or after a save. The next broadcast carries it
                // instead.
                if (!LyricsKaraokeSync.ShouldResendInSession(IsReceiver, true, IsEditing, _outboundText, CurrentText)) {
                    AppLog.Info("Lyrics", "カラオケデータが変わりましたが、本文が送信中のものと違う (編集中・保存したあと) ので、次の「同期・送信」で送ります");
                    return;
                }
                var previous = _outboundKaraoke;
                var current = ReadOutboundKaraoke();
                if (current == null) return;
                // A byte-for-byte equal JSON means nothing changed, so nothing is sent.
                if (previous != null && previous.Json.AsSpan().SequenceEqual(current.Json)) return;
                var controlData = LyricsSyncProtocol.Pack(LyricsSyncProtocol.WithPlaybackState(context, BgmPlayer.Instance.IsPlaying, CurrentLyricsOffsetMs));
                var chunks = BuildKaraokeChunks(songKey, current, controlData);
                if (chunks == null) return;
                _outboundKaraoke = current;
                AppLog.Info("Lyrics", $"カラオケデータが変わったので送り直します ({Path.GetFileName(current.Path)}、{current.Json.Length / 1024d:0.0}KB → "
                    + $"圧縮して {current.Body.Length / 1024d:0.0}KB、{chunks.Count} chunk)");
                // The loop stops when the outbound context or the karaoke payload is replaced.
                bool StillCurrent() => ReferenceEquals(_outboundContext, context) && ReferenceEquals(_outboundKaraoke, current);
                TaskExtensions.Forget(Task.Run(async () => {
                    for (int repeat = 0; repeat < 3; repeat++) {
                        if (!StillCurrent()) return;
                        await SendKaraokeChunksAsync(chunks, controlData, null, StillCurrent);
                        if (repeat < 2) await Task.Delay(200);
                    }
                }), "LyricsManager.ResendKaraoke");
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "カラオケデータの送り直しで例外", ex);
            }
        }

        public void OnKaraokeChunkReceived(string senderUserId, string senderName, AudioPacket packet) {
            if (packet.Data == null) return;
            // Karaoke needs control data; packets without a session are ignored.
            if (!TryReadContext(packet, out var context, out var hasContext) || !hasContext || context == null) return;
            var senderKey = MakeSenderKey(senderUserId, senderName);
            var streamId = MakeStreamId(senderKey, context.SessionId);
            if (IsRetiredStream(streamId)) return;
            var data = packet.Data;
            // The data is trimmed to DataByteLength when the buffer is longer. A length of 0 keeps
            // the whole array.
            if (packet.DataByteLength > 0 && packet.DataByteLength < data.Length) {
                data = data.AsSpan(0, packet.DataByteLength).ToArray();
            }
            var body = _karaokeReassembler.FeedBytes(data, streamId);
            if (body == null) return;
            var last = _lastKaraokeBody;
            // Repeated rounds of the same stream, revision and body are dropped before decoding.
            if (last != null && last.StreamId == streamId && last.Revision == context.LyricsRevision && last.Body.AsSpan().SequenceEqual(body)) return;
            if (!LyricsKaraokeWire.TryDecode(body, out var json)) {
                AppLog.Warn("Lyrics", senderName + " さんからのカラオケデータを読めませんでした (形式が違う・壊れている・展開すると 1MB を超える)。捨てます");
                return;
            }
            _lastKaraokeBody = new KaraokeBody(streamId, context.LyricsRevision, body);
            bool fromActiveSender = IsReceiver && _activeSenderKey == senderKey;
            // Data from the active sender that the helper accepts is applied at once. Anything
            // else becomes the single candidate and replaces any earlier one.
            if (LyricsKaraokeSync.ShouldAccept(IsReceiver, fromActiveSender, _activeSessionId, _activeLyricsRevision, context.SessionId, context.LyricsRevision)) {
                ApplyReceivedKaraoke(json, context.SessionId, context.LyricsRevision, senderName);
                return;
            }
            _karaokeCandidate = new KaraokeCandidate(senderKey, context.SessionId, context.LyricsRevision, json, senderName);
        }

        private void ApplyReceivedKaraoke(string json, Guid sessionId, ulong revision, string senderName) {
            var current = _receivedKaraokePayload;
            // The same session, revision and JSON are ignored, so repeated rounds do not reapply.
            if (current != null && current.SessionId == sessionId && current.LyricsRevision == revision
                && string.Equals(current.Json, json, StringComparison.Ordinal)) return;
            _receivedKaraokePayload = new ReceivedKaraoke(json, CurrentText, sessionId, revision, senderName);
            AppLog.Info("Lyrics", $"{senderName} さんからカラオケデータが届きました ({json.Length} 字)");
            // The binding is built on the UI thread, and the JSON is checked again there against
            // the session that is active at that time.
            PostToUi(() => {
                ApplyReceivedKaraokeJson(json, senderName, sessionId, revision);
                ReceivedKaraokeUpdated?.Invoke();
            });
        }

        private void OnReceivedLyricsAdoptedForKaraoke(string senderKey, Guid? sessionId, ulong revision, string senderName) {
            var candidate = _karaokeCandidate;
            // A candidate is used only when the sender key, session and revision all match the
            // newly adopted lyrics. Otherwise any previously received payload is cleared.
            if (candidate != null && sessionId.HasValue && candidate.SenderKey == senderKey
                && candidate.SessionId == sessionId.Value && candidate.Revision == revision) {
                _karaokeCandidate = null;
                ApplyReceivedKaraoke(candidate.Json, candidate.SessionId, candidate.Revision, senderName ?? candidate.SenderName);
                return;
            }
            if (_receivedKaraokePayload == null) return;
            _receivedKaraokePayload = null;
            PostToUi(() => ReceivedKaraokeUpdated?.Invoke());
        }

        private void ResetReceivedKaraoke() {
            _karaokeCandidate = null;
            _lastKaraokeBody = null;
            // ReceivedKaraokeUpdated is raised only when a payload was actually removed.
            if (_receivedKaraokePayload == null) return;
            _receivedKaraokePayload = null;
            PostToUi(() => ReceivedKaraokeUpdated?.Invoke());
        }

        internal object CaptureKaraokeSyncStatus() {
            var outbound = _outboundKaraoke;
            var received = ReceivedKaraokeData;
            int karaokePeers = 0;
            int peers = 0;
            var client = SessionManager.Instance.Client;
            if (client != null) {
                // Counts remote peers, and how many of them support karaoke, for the snapshot.
                foreach (var c in client.GetConnectionSnapshot()) {
                    if (c != null && !c.IsMe) {
                        peers++;
                        if (c.SupportsKaraokeData) karaokePeers++;
                    }
                }
            }
            return new {
                source = IsReceiver ? "received" : "file",
                filePath = IsReceiver ? null : KaraokeFilePathForCurrentLyrics(),
                sentPath = outbound?.Path,
                sentJsonBytes = outbound?.Json.Length,
                sentBodyBytes = outbound?.Body.Length,
                receivedJsonLength = received?.Json.Length,
                receivedSender = received?.SenderName,
                receivedRevision = received?.LyricsRevision,
                hasCandidate = _karaokeCandidate != null,
                peers,
                karaokePeers,
            };
        }

        // ==================== 歌詞のリンク ====================

        public string CurrentLyricsKey { get; private set; }
        /// <summary>
        /// Offset between playback time and lyrics time, set from the link. It is zero for unlinked
        /// songs.
        /// </summary>
        public double CurrentLyricsOffsetSeconds { get; private set; }
        public bool IsCurrentLyricsLinked { get; private set; }
        /// <summary>
        /// True when the song is linked but the target text file does not exist. Staging and
        /// karaoke loading are skipped while it is set.
        /// </summary>
        public bool IsLinkTargetMissing { get; private set; }
        /// <summary>
        /// Offset reported by the remote sender. Local conversions ignore it because received times
        /// are already in lyrics time.
        /// </summary>
        public double ReceivedLyricsOffsetSeconds { get; private set; }

        public double DisplayDelaySeconds => Volatile.Read(ref _displayDelaySeconds);

        public event Action DisplayDelayChanged;

        public void SetDisplayDelaySeconds(double seconds) {
            // Normalized before comparing, so values that normalize to the current setting change
            // nothing and raise no event.
            double normalized = LyricsTimeline.NormalizeDisplayDelay(seconds);
            if (normalized == DisplayDelaySeconds) return;
            Volatile.Write(ref _displayDelaySeconds, normalized);
            AppLog.Info("Lyrics", "表示の遅れ補正を " + LyricsTimeline.Format(normalized) + " 秒にしました (この PC の表示だけ・保存しない)");
            PostToUi(() => DisplayDelayChanged?.Invoke());
        }

        public double ToDisplayLyricsSeconds(double lyricsSeconds) {
            return LyricsTimeline.ToDisplaySeconds(lyricsSeconds, DisplayDelaySeconds);
        }

        internal LyricsProposal CurrentProposal { get; private set; }

        /// <summary>
        /// Created once, safely across threads, on first use, using the lyrics folder.
        /// </summary>
        internal static LyricsLibrary Library =>
            LazyInitializer.EnsureInitialized(ref _library, () => new LyricsLibrary(GetLyricsDir()));

        public static string GetLyricsSetFilePath(string lyricsKey, string extension) {
            return LyricsKeys.FilePath(GetLyricsDir(), lyricsKey ?? "", extension);
        }

        public static string ResolveLyricsKey(string songKey) {
            // Null becomes an empty string. If the link lookup throws, the song's own key is used,
            // as if unlinked.
            if (string.IsNullOrEmpty(songKey)) return songKey ?? "";
            try {
                return Library.Links.Resolve(songKey).LyricsKey;
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞のリンクを引けませんでした (" + songKey + ")", ex);
                return songKey;
            }
        }

        public static bool HasLyricsForSong(string songKey) {
            if (string.IsNullOrEmpty(songKey)) return false;
            try {
                // Checks the resolved key, so a linked song counts as having lyrics when its
                // target has text.
                return Library.HasText(ResolveLyricsKey(songKey));
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞の有無を確かめられませんでした (" + songKey + ")", ex);
                return false;
            }
        }

        /// <summary>
        /// Stores the key, offset and link flags from one resolution. A failed lookup falls back to
        /// an unlinked one-to-one resolution.
        /// </summary>
        private LyricsResolution ApplyLyricsResolution(string songKey) {
            LyricsResolution resolution;
            try {
                resolution = string.IsNullOrEmpty(songKey) ? LyricsResolution.Unlinked(songKey) : Library.Links.Resolve(songKey);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞のリンクを引けませんでした (" + songKey + ")。1 対 1 で引きます", ex);
                resolution = LyricsResolution.Unlinked(songKey);
            }
            CurrentLyricsKey = resolution.LyricsKey;
            CurrentLyricsOffsetSeconds = resolution.OffsetSeconds;
            IsCurrentLyricsLinked = resolution.IsLinked;
            // Only linked songs can be missing. An unlinked song without a file just has empty
            // text.
            IsLinkTargetMissing = resolution.IsLinked && !File.Exists(GetLyricsFilePath(resolution.LyricsKey));
            if (IsLinkTargetMissing) {
                AppLog.Warn("Lyrics", $"「{songKey}」のリンク先の歌詞「{resolution.LyricsKey}」が見つかりません。歌詞なしとして開きます");
            }
            return resolution;
        }

        private static string ReadLyricsText(string lyricsKey) {
            if (string.IsNullOrEmpty(lyricsKey)) return "";
            var path = GetLyricsFilePath(lyricsKey);
            // A missing file or a read error both give an empty string, never null.
            if (!File.Exists(path)) return "";
            try {
                return File.ReadAllText(path, Encoding.UTF8);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞を読めませんでした: " + path, ex);
                return "";
            }
        }

        /// <summary>
        /// Receivers use zero because senders already send lyrics time.
        /// </summary>
        private double LocalLyricsOffsetSeconds => IsReceiver ? 0d : CurrentLyricsOffsetSeconds;

        /// <summary>
        /// The local offset converted to whole wire milliseconds by LyricsTimeline.ToWireMs, sent
        /// in every control context.
        /// </summary>
        private int CurrentLyricsOffsetMs => LyricsTimeline.ToWireMs(LocalLyricsOffsetSeconds);

        public double ToLyricsSeconds(double playbackSeconds) {
            return LyricsTimeline.ToLyricsSeconds(playbackSeconds, LocalLyricsOffsetSeconds);
        }

        public double ToPlaybackSeconds(double lyricsSeconds) {
            return LyricsTimeline.ToPlaybackSeconds(lyricsSeconds, LocalLyricsOffsetSeconds);
        }

        /// <summary>
        /// Zero for receivers or without a key. When counting fails it returns 1, so the song
        /// counts only itself.
        /// </summary>
        public int CurrentLyricsShareCount {
            get {
                var lyricsKey = CurrentLyricsKey;
                if (IsReceiver || string.IsNullOrEmpty(lyricsKey)) return 0;
                try {
                    return Library.Links.ShareCount(lyricsKey);
                } catch (Exception ex) {
                    AppLog.Warn("Lyrics", "歌詞を共有している曲の数を数えられませんでした", ex);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Returns the exception message instead of throwing, so status views can always show
        /// something.
        /// </summary>
        public static string LinksFileProblem {
            get {
                try {
                    return Library.Links.Problem;
                } catch (Exception ex) {
                    return ex.Message;
                }
            }
        }

        public static string LinksFileStateName {
            get {
                try {
                    return Library.Links.State.ToString();
                } catch (Exception ex) {
                    return "error: " + ex.Message;
                }
            }
        }

        public bool CanEditLinks {
            get {
                // Links cannot be edited while receiving, while editing, or without a song.
                if (IsReceiver || IsEditing || string.IsNullOrEmpty(CurrentSongKey)) return false;
                try {
                    return Library.Links.CanWrite;
                } catch (Exception ex) {
                    AppLog.Warn("Lyrics", "歌詞のリンクの状態を読めませんでした", ex);
                    return false;
                }
            }
        }

        internal bool LinkCurrentSongTo(string lyricsKey, double offsetSeconds, out string error) {
            var songKey = CurrentSongKey;
            if (IsReceiver || string.IsNullOrEmpty(songKey)) {
                error = "自分で開いた曲だけリンクできます";
                return false;
            }
            // A failed link leaves all state unchanged; success reloads text, staging and karaoke
            // under the new key.
            if (!Library.TryLinkSong(songKey, lyricsKey, offsetSeconds, out error)) return false;
            AppLog.Info("Lyrics", $"「{songKey}」を「{lyricsKey}」の歌詞へリンクしました (補正 {LyricsTimeline.Format(offsetSeconds)} 秒)");
            ReloadLyricsSet();
            return true;
        }

        internal bool UnlinkCurrentSong(bool duplicate, out string error) {
            var songKey = CurrentSongKey;
            if (IsReceiver || string.IsNullOrEmpty(songKey)) {
                error = "自分で開いた曲だけリンクを外せます";
                return false;
            }
            // The duplicate flag picks between copying the text to this song and leaving it
            // without lyrics, as the log message shows.
            if (!Library.TryUnlinkSong(songKey, duplicate, out error)) return false;
            AppLog.Info("Lyrics", duplicate
                ? "「" + songKey + "」のリンクを外し、歌詞を複製して別々にしました"
                : "「" + songKey + "」のリンクを外し、歌詞なしにしました");
            ReloadLyricsSet();
            return true;
        }

        internal bool SetCurrentLinkOffset(double offsetSeconds, out string error) {
            var songKey = CurrentSongKey;
            // An offset needs an existing link.
            if (IsReceiver || string.IsNullOrEmpty(songKey) || !IsCurrentLyricsLinked) {
                error = "補正秒はリンクしている曲だけに付けられます";
                return false;
            }
            double normalized = LyricsTimeline.Normalize(offsetSeconds);
            if (!Library.Links.TrySetOffset(songKey, normalized, out error)) return false;
            CurrentLyricsOffsetSeconds = normalized;
            // Recomputes the shown time with the new offset at once. Later time packets use the
            // new CurrentLyricsOffsetMs, with no rebroadcast needed.
            CurrentBgmSeconds = ToLyricsSeconds(BgmPlayer.Instance.CurrentTime.TotalSeconds);
            CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            PostToUi(() => {
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
            });
            return true;
        }

        internal bool MergeLyrics(string parentKey, IReadOnlyCollection<string> childKeys, out string error, out List<string> notes) {
            // After a merge the current song may now point at a shared key, so the set is
            // reloaded.
            if (!Library.TryMerge(parentKey, childKeys, out error, out notes)) return false;
            ReloadLyricsSet();
            return true;
        }

        internal void RefreshLinkState() {
            var songKey = CurrentSongKey;
            if (IsReceiver || IsEditing || string.IsNullOrEmpty(songKey)) return;
            LyricsResolution resolution;
            try {
                resolution = Library.Links.Resolve(songKey);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "歌詞のリンクを引き直せませんでした (" + songKey + ")", ex);
                return;
            }
            bool missing = resolution.IsLinked && !File.Exists(GetLyricsFilePath(resolution.LyricsKey));
            // Reloads only when the key, offset, link flag or missing state changed. Otherwise it
            // just refreshes the track info.
            if (!string.Equals(resolution.LyricsKey, CurrentLyricsKey, StringComparison.Ordinal)
                || resolution.OffsetSeconds != CurrentLyricsOffsetSeconds
                || resolution.IsLinked != IsCurrentLyricsLinked
                || missing != IsLinkTargetMissing) {
                ReloadLyricsSet();
                return;
            }
            PostToUi(() => TrackInfoUpdated?.Invoke());
        }

        /// <summary>
        /// Reloads text, staging and karaoke for the song's current resolution.
        /// </summary>
        private void ReloadLyricsSet() {
            var songKey = CurrentSongKey;
            if (IsReceiver || string.IsNullOrEmpty(songKey)) return;
            var resolution = ApplyLyricsResolution(songKey);
            var text = ReadLyricsText(resolution.LyricsKey);
            bool textChanged = !string.Equals(text, CurrentText, StringComparison.Ordinal);
            CurrentText = text;
            CurrentBgmSeconds = ToLyricsSeconds(BgmPlayer.Instance.CurrentTime.TotalSeconds);
            CurrentBgmSecondsUpdatedAtUtc = DateTime.UtcNow;
            ReloadStaging();
            ReloadKaraoke();
            // Changed text during a send starts a new broadcast session. With the text unchanged,
            // only staging and karaoke are scheduled for resend after a debounce.
            if (textChanged && _outboundContext != null && !IsEditing) {
                BroadcastLyrics(true);
            } else if (_outboundContext != null) {
                ScheduleStagingResend();
                ScheduleKaraokeResend();
            }
            ScheduleProposalCheck();
            PostToUi(() => {
                LyricsUpdated?.Invoke();
                TimeUpdated?.Invoke();
                TrackInfoUpdated?.Invoke();
            });
        }

        // ==================== 歌詞まとめの提案 ====================

        private void ScheduleProposalCheck() {
            // The generation rises first, so any check still running from earlier finishes unseen.
            // The proposal is cleared even when no new check starts.
            int generation = Interlocked.Increment(ref _proposalGeneration);
            CurrentProposal = null;
            var songKey = CurrentSongKey;
            if (IsReceiver || string.IsNullOrEmpty(songKey) || IsCurrentLyricsLinked) return;
            lock (_dismissedProposals) {
                if (_dismissedProposals.Contains(songKey)) return;
            }
            var text = CurrentText ?? "";
            // The guide is looked up here on the calling thread and only for blank text, because
            // guide proposals apply only to songs without lyrics.
            LyricsGuidePair? guide = string.IsNullOrWhiteSpace(text) ? ResolveGuidePair(_loadedPath) : null;
            TaskExtensions.Forget(Task.Run(() => {
                LyricsProposal proposal = null;
                try {
                    proposal = ComputeProposal(songKey, text, guide);
                } catch (Exception ex) {
                    AppLog.Warn("Lyrics", "歌詞をまとめる提案を作れませんでした", ex);
                }
                // A result from an older generation is thrown away, so a quick song change cannot
                // show the previous song's proposal.
                if (proposal == null || Volatile.Read(ref _proposalGeneration) != generation) return;
                CurrentProposal = proposal;
                PostToUi(() => TrackInfoUpdated?.Invoke());
            }), "LyricsManager.ProposalCheck");
        }

        private static LyricsProposal ComputeProposal(string songKey, string text, LyricsGuidePair? guide) {
            var library = Library;
            // No proposal is made when the links file cannot be written, since accepting it would
            // fail.
            if (!library.Links.CanWrite) return null;
            if (!string.IsNullOrWhiteSpace(text)) {
                // Keys with identical text, excluding pairs the user chose to ignore. Example: two
                // matches A and B give a message naming A plus 1 other song.
                var same = library.FindSameText(songKey, text).Where(k => !library.Links.IsIgnored(songKey, k)).ToList();
                if (same.Count == 0) return null;
                var group = new List<string> { songKey };
                group.AddRange(same);
                // The parent that the group is merged into is chosen from library info for every
                // key, the current song included.
                var parent = LyricsDuplicates.ChooseParent(group.Select(k => library.Info(k)).ToList());
                var first = same[0];
                var message = same.Count == 1
                    ? "「" + first + "」と同じ歌詞です。1 つにまとめて共有しますか？"
                    : $"「{first}」ほか {same.Count - 1} 曲と同じ歌詞です。1 つにまとめて共有しますか？";
                return new LyricsProposal(LyricsProposalKind.SameText, songKey, first, group, parent, 0d, message, "まとめる");
            }
            if (guide is not { } pair) return null;
            var guideKey = MakeSongKey(pair.GuidePath);
            // The guide proposal needs a distinct guide key that is not ignored, whose resolved
            // lyrics are not this song's own and have text.
            if (string.IsNullOrEmpty(guideKey) || LyricsKeys.Same(guideKey, songKey)) return null;
            if (library.Links.IsIgnored(songKey, guideKey)) return null;
            var resolution = library.Links.Resolve(guideKey);
            if (LyricsKeys.Same(resolution.LyricsKey, songKey) || !library.HasText(resolution.LyricsKey)) return null;
            // The guide pair's offset is added to the guide's own link offset, so timing carries
            // over. Example: a guide offset mapping to 0.5 and a link offset of 1.0 give 1.5
            // before normalizing.
            double offset = LyricsTimeline.Normalize(LyricsTimeline.OffsetFromGuide(pair.OffsetSeconds) + resolution.OffsetSeconds);
            var offsetNote = offset != 0d ? " (補正 " + LyricsTimeline.Format(offset) + " 秒もそのまま)" : "";
            return new LyricsProposal(LyricsProposalKind.Guide, songKey, guideKey, new[] { songKey, guideKey }, resolution.LyricsKey, offset,
                "ガイドの「" + guideKey + "」の歌詞を使いますか？" + offsetNote, "使う");
        }

        internal bool AcceptProposal(out string error, out List<string> notes) {
            notes = new List<string>();
            var proposal = CurrentProposal;
            // The proposal must still be for the loaded song; otherwise the user is told to
            // reopen.
            if (proposal == null || !LyricsKeys.Same(proposal.SongKey, CurrentSongKey)) {
                error = "提案が古くなりました。歌詞ウィンドウを開き直してください";
                return false;
            }
            bool ok;
            if (proposal.Kind == LyricsProposalKind.SameText) {
                // Merges every group member except the chosen parent into it. A guide proposal
                // links the song instead.
                var children = proposal.Group.Where(k => !LyricsKeys.Same(k, proposal.TargetKey)).ToList();
                ok = Library.TryMerge(proposal.TargetKey, children, out error, out notes);
            } else {
                ok = Library.TryLinkSong(proposal.SongKey, proposal.TargetKey, proposal.OffsetSeconds, out error);
            }
            if (!ok) return false;
            AppLog.Info("Lyrics", "提案を受けました: " + proposal.Message);
            CurrentProposal = null;
            ReloadLyricsSet();
            return true;
        }

        internal void DismissProposal() {
            var proposal = CurrentProposal;
            if (proposal == null) return;
            // Only the song key is remembered, and only in memory, so the song gets no proposal
            // again until restart.
            lock (_dismissedProposals) {
                _dismissedProposals.Add(proposal.SongKey);
            }
            CurrentProposal = null;
            PostToUi(() => TrackInfoUpdated?.Invoke());
        }

        internal bool IgnoreProposal(out string error) {
            var proposal = CurrentProposal;
            if (proposal == null) {
                error = null;
                return true;
            }
            // Records the pairs (song, other) through the links store, so the same pairing is not
            // proposed again.
            var pairs = proposal.Group
                .Where(k => !LyricsKeys.Same(k, proposal.SongKey))
                .Select(k => (proposal.SongKey, k));
            if (!Library.Links.TryAddIgnored(pairs, out error)) return false;
            CurrentProposal = null;
            PostToUi(() => TrackInfoUpdated?.Invoke());
            return true;
        }

        internal LyricsGuidePair? ResolveGuideForCurrentSong() {
            return ResolveGuidePair(_loadedPath);
        }

        /// <summary>
        /// Looks in three places in order: the guide loaded in the player for this file, the plan
        /// in the playlist holding the song (current playlist passed as the hint), then the app
        /// settings. Dummy paths and exceptions give null.
        /// </summary>
        private static LyricsGuidePair? ResolveGuidePair(string songPath) {
            if (string.IsNullOrEmpty(songPath) || PlaylistItemViewModel.IsDummy(songPath)) return null;
            try {
                var player = BgmPlayer.Instance;
                if (player.IsGuideLoaded && !string.IsNullOrEmpty(player.GuideFilePath)
                    && string.Equals(player.FilePath, songPath, StringComparison.OrdinalIgnoreCase)) {
                    return new LyricsGuidePair(player.GuideFilePath, player.GuideOffsetSeconds);
                }
                var store = PlaylistStore.Instance;
                var playlistId = store.FindPlaylistContaining(songPath, new[] { store.CurrentId });
                if (playlistId != null) {
                    var plan = store.GetPlan(playlistId, songPath);
                    if (!string.IsNullOrEmpty(plan.GuidePath)) return new LyricsGuidePair(plan.GuidePath, plan.GuideOffsetSec);
                }
                var setting = AppSetting.Instance.playListSetting;
                var guidePath = setting.GetGuidePair(songPath);
                if (!string.IsNullOrEmpty(guidePath)) return new LyricsGuidePair(guidePath, setting.GetGuideOffsetSec(songPath));
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "ガイドのペアを引けませんでした (" + songPath + ")", ex);
            }
            return null;
        }

        internal List<LyricsLinkCandidate> ListLinkCandidates(LyricsGuidePair? guide) {
            var songKey = CurrentSongKey ?? "";
            // Falls back to the song key when no lyrics key is set.
            var lyricsKey = CurrentLyricsKey ?? songKey;
            var library = Library;
            var result = new List<LyricsLinkCandidate>();
            string guideLyricsKey = null;
            double guideOffset = 0d;
            if (guide.HasValue) {
                var resolution = library.Links.Resolve(MakeSongKey(guide.Value.GuidePath));
                guideLyricsKey = resolution.LyricsKey;
                guideOffset = LyricsTimeline.Normalize(LyricsTimeline.OffsetFromGuide(guide.Value.OffsetSeconds) + resolution.OffsetSeconds);
            }
            var similar = new List<LyricsLinkCandidate>();
            var others = new List<LyricsLinkCandidate>();
            foreach (var key in library.ListLyricsKeys()) {
                // Skips the current song, its lyrics key, keys that are themselves linked songs,
                // and keys with no text.
                if (LyricsKeys.Same(key, songKey) || LyricsKeys.Same(key, lyricsKey) || library.Links.IsLinkedSong(key) || !library.HasText(key)) continue;
                var preview = BuildPreview(library, key);
                // Order in the result: the guide's lyrics first, with its combined offset, then
                // similarly named keys, then the rest, each in library order.
                if (guideLyricsKey != null && LyricsKeys.Same(key, guideLyricsKey)) {
                    result.Add(new LyricsLinkCandidate(key, preview, "ガイドの曲", guideOffset));
                } else if (LyricsDuplicates.IsSimilarName(key, songKey)) {
                    similar.Add(new LyricsLinkCandidate(key, preview, "名前が似ている", 0d));
                } else {
                    others.Add(new LyricsLinkCandidate(key, preview, null, 0d));
                }
            }
            result.AddRange(similar);
            result.AddRange(others);
            return result;
        }

        /// <summary>
        /// Takes at most three non-empty line bodies, with timestamps removed, from the first 200
        /// lines, joined with " / ". Example: a 45-character body shows its first 40 characters
        /// plus "…".
        /// </summary>
        private static string BuildPreview(LyricsLibrary library, string key) {
            try {
                var lines = new List<string>(3);
                using var reader = new StreamReader(library.PathFor(key, ".txt"), Encoding.UTF8);
                for (int i = 0; i < 200 && lines.Count < 3; i++) {
                    var line = reader.ReadLine();
                    if (line == null) break;
                    var body = LyricsTimestamp.Split(line).Item2.Trim();
                    if (body.Length != 0) lines.Add(body.Length > 40 ? body.Substring(0, 40) + "…" : body);
                }
                return string.Join(" / ", lines);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                return "";
            }
        }

        internal static List<LyricsDuplicateGroup> FindDuplicateGroups() {
            var library = Library;
            var result = new List<LyricsDuplicateGroup>();
            foreach (var keys in library.FindDuplicateGroups()) {
                var infos = keys.Select(k => library.Info(k)).ToList();
                bool ignored = false;
                // A group is marked ignored when any pair within it was ignored. Both loops stop
                // once one is found.
                for (int i = 0; i < keys.Count && !ignored; i++) {
                    for (int j = i + 1; j < keys.Count && !ignored; j++) {
                        ignored = library.Links.IsIgnored(keys[i], keys[j]);
                    }
                }
                result.Add(new LyricsDuplicateGroup(infos, ignored));
            }
            return result;
        }

        // ==================== 演出パターン ====================

        public event Action StagingUpdated;

        internal LyricsStagingFile CurrentStagingFile => IsReceiver ? null : _stagingFile;
        internal string StagingProblem => CurrentStagingFile?.Problem;

        /// <summary>いまの曲の演出で決まっている書体 (パターン優先、無ければ null)。</summary>
        internal string SongFontOverride => LyricsStagingState.Current?.Font;

        /// <summary>歌詞セットの演出を変えてよいか (読み込み済み・受信中でない・本文の編集中でない)。</summary>
        internal bool CanEditStaging {
            // Staging can change only with a local file, outside text editing and with a song
            // loaded. The file's write check is wrapped because it may throw.
            get {
                var f = CurrentStagingFile;
                if (f == null || IsEditing || string.IsNullOrEmpty(CurrentSongKey)) return false;
                try { return f.CanWrite; } catch (Exception ex) { AppLog.Warn("Lyrics", "演出パターンの状態を読めませんでした", ex); return false; }
            }
        }

        /// <summary>
        /// A font family is allowed when WorldItemRules.Font returns a non-empty result for it.
        /// </summary>
        private static bool StagingFontAllowed(string family) => WorldItemRules.Font(family, "").Length > 0;

        /// <summary>セットリストの行を演出パターンで開くときの指定 (null は歌詞セットの設定のまま)。</summary>
        public void SetSetlistStagingPattern(string songPath, string patternId) {
            // Null or an unset pattern id clears the override. Records compare by value, so the
            // same path and id change nothing.
            var next = string.IsNullOrEmpty(songPath) || LyricsStagingSetlist.IsUnset(patternId)
                ? null : new SetlistStaging(songPath, patternId.Trim());
            if (_setlistStaging == next) return;
            _setlistStaging = next;
            // Reapplies only when the override concerns the song that is loaded on this sender.
            if (!string.IsNullOrEmpty(songPath)
                && string.Equals(songPath, _loadedPath, StringComparison.OrdinalIgnoreCase)
                && !IsReceiver && _stagingFile != null) {
                AppLog.Info("Lyrics", next == null
                    ? "セットリストの行の演出パターンの指定が外れたので、歌詞セットの設定に戻します"
                    : "セットリストの行の演出パターンの指定 (" + next.PatternId + ") を当てます");
                AfterStagingWritten();
            }
        }

        internal string SetlistStagingPatternForCurrentSong {
            get {
                var s = _setlistStaging;
                var loadedPath = _loadedPath;
                // The override counts only for the exact path loaded, compared without regard to
                // case.
                if (s == null || loadedPath == null
                    || !string.Equals(s.SongPath, loadedPath, StringComparison.OrdinalIgnoreCase)) return null;
                return s.PatternId;
            }
        }

        internal string CurrentStagingPatternId => IsReceiver ? null : _appliedStagingPatternId;

        internal bool IsSetlistStagingPatternMissing => !IsReceiver && _setlistPatternMissing;

        private LyricsStagingMap ResolveStaging(LyricsStagingDocument doc, string text) {
            // Runs first so that a later catalog load can reapply fonts.
            EnsureFontCatalogForStaging(doc);
            var setlistPatternId = SetlistStagingPatternForCurrentSong;
            var resolved = LyricsStagingSetlist.Resolve(doc, text, setlistPatternId, StagingFontAllowed, out var choice, 0);
            // Logs only when the pattern first goes missing; the flag then keeps repeats quiet. It
            // also records the applied pattern id, including on outbound builds.
            if (choice.Missing && !_setlistPatternMissing)
                AppLog.Warn("Lyrics", "セットリストの行が指定した演出パターン (" + setlistPatternId + ") が歌詞セットに見つからないので、歌詞セットの設定で流します");
            _setlistPatternMissing = choice.Missing;
            _appliedStagingPatternId = resolved.PatternId;
            return resolved;
        }

        // 演出パターンが書体を添えているとき、配布一覧が手もとに無ければ、一度だけ取りに行く
        private void EnsureFontCatalogForStaging(LyricsStagingDocument doc) {
            // The flag is not cleared, so once a load has started this method does not start
            // another, even if Current stays null.
            if (doc == null || IsReceiver || FontCatalog.Current != null || !HasStagingFont(doc)) return;
            if (Interlocked.Exchange(ref _stagingCatalogRequested, 1) != 0) return;
            TaskExtensions.Forget(Task.Run(async () => {
                try { await FontCatalog.LoadAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { AppLog.Warn("Lyrics", "演出パターンの書体のために配布一覧を読めませんでした", ex); }
                // Reapplies only when the catalog arrived and this instance is still a local
                // sender with a file.
                if (FontCatalog.Current == null || IsReceiver || _stagingFile == null) return;
                AppLog.Info("Lyrics", "配布一覧を読んだので、演出パターンの書体の指定を当て直します");
                AfterStagingWritten();
            }), "LyricsManager.LoadFontCatalogForStaging");
        }

        /// <summary>
        /// True for a base font, a pattern base font, or any line font that is not a reset name.
        /// </summary>
        private static bool HasStagingFont(LyricsStagingDocument doc) {
            if (!string.IsNullOrWhiteSpace(doc.Base?.Font)) return true;
            if (doc.Patterns == null) return false;
            foreach (var p in doc.Patterns)
                if (p != null) {
                    if (!string.IsNullOrWhiteSpace(p.Base?.Font)) return true;
                    if (p.Lines != null)
                        foreach (var pl in p.Lines)
                            if (!string.IsNullOrWhiteSpace(pl?.Font) && !LyricsStagingNames.IsReset(pl.Font.Trim())) return true;
                }
            return false;
        }

        internal static LyricsStagingPatternList ReadStagingPatternsForSong(string songPath) {
            // Reads patterns for any song path without touching the current state. The second
            // constructor argument is true when the key resolves to another song's lyrics.
            var originalKey = MakeSongKey(songPath);
            if (string.IsNullOrEmpty(originalKey)) return LyricsStagingPatternList.None;
            var lyricsKey = ResolveLyricsKey(originalKey);
            try {
                var file = new LyricsStagingFile(GetLyricsSetFilePath(lyricsKey, ".staging.json"), lyricsKey);
                var doc = file.Snapshot();
                var patterns = new List<(string Id, string Name)>();
                if (doc.Patterns != null)
                    foreach (var p in doc.Patterns)
                        if (p != null && !string.IsNullOrEmpty(p.Id))
                            patterns.Add((p.Id, string.IsNullOrWhiteSpace(p.Name) ? "(名前なし)" : p.Name.Trim()));
                var active = doc.ActivePattern;
                return new LyricsStagingPatternList(lyricsKey, !LyricsKeys.Same(originalKey, lyricsKey), patterns,
                    active?.Id, active == null ? null : string.IsNullOrWhiteSpace(active.Name) ? "(名前なし)" : active.Name.Trim(),
                    file.Problem);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "演出パターンの一覧を読めませんでした (" + lyricsKey + ")", ex);
                // On failure an empty list is returned with the exception message as the problem.
                return new LyricsStagingPatternList(lyricsKey, !LyricsKeys.Same(originalKey, lyricsKey),
                    Array.Empty<(string, string)>(), null, null, ex.Message);
            }
        }

        private void ReloadStaging() {
            if (IsReceiver) return;
            var lyricsKey = string.IsNullOrEmpty(CurrentLyricsKey) ? CurrentSongKey : CurrentLyricsKey;
            // No key, or a missing link target, clears local staging and notifies.
            if (string.IsNullOrEmpty(lyricsKey) || IsLinkTargetMissing) {
                _stagingFile = null;
                _appliedStagingPatternId = null;
                LyricsStagingState.Set(null);
                PostToUi(() => StagingUpdated?.Invoke());
                return;
            }
            try {
                var path = GetLyricsSetFilePath(lyricsKey, ".staging.json");
                // 同じファイルなら作り直さない
                if (_stagingFile == null || !string.Equals(_stagingFile.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    _stagingFile = new LyricsStagingFile(path, lyricsKey);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "演出パターンを開けませんでした (" + lyricsKey + ")", ex);
                _stagingFile = null;
            }
            ApplyLocalStaging();
            PostToUi(() => StagingUpdated?.Invoke());
        }

        /// <summary>手もとのファイルから演出を組み直す。</summary>
        private void ApplyLocalStaging() {
            // Receivers keep their received map. A sender without a file clears it, and an empty
            // resolved map is stored as null.
            var file = _stagingFile;
            if (IsReceiver || file == null) {
                if (!IsReceiver) { LyricsStagingState.Set(null); _appliedStagingPatternId = null; }
                return;
            }
            try {
                var map = ResolveStaging(file.Snapshot(), CurrentText);
                LyricsStagingState.Set(map.IsEmpty ? null : map);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "演出パターンを歌詞に当てられませんでした", ex);
                LyricsStagingState.Set(null);
            }
        }

        internal bool UpdateStaging(Func<LyricsStagingDocument, (bool Changed, string Problem)> mutate, out string error) {
            var file = CurrentStagingFile;
            // Refused without a local file or while editing; writes go through the file's
            // TryUpdate.
            if (file == null || IsEditing) {
                error = "自分で開いた曲の歌詞だけ、演出を付けられます (本文の編集中は付けられません)";
                return false;
            }
            if (!file.TryUpdate(mutate, out error)) return false;
            AfterStagingWritten();
            return true;
        }

        internal bool RestoreStaging(string json, out string error) {
            var file = CurrentStagingFile;
            if (file == null) { error = "演出パターンを開いていません"; return false; }
            if (!file.TryRestore(json, out error)) return false;
            AfterStagingWritten();
            return true;
        }

        /// <summary>
        /// Rebuilds local staging, debounces a resend to peers, then notifies.
        /// </summary>
        private void AfterStagingWritten() {
            ApplyLocalStaging();
            ScheduleStagingResend();
            PostToUi(() => StagingUpdated?.Invoke());
        }

        // 本文を直したら、演出の指定を新しい行へ付け替える
        private void RetargetStagingOnSave(string oldText, string newText) {
            // Skipped when the text is unchanged or the file did not load. A failed update with no
            // error message is treated as nothing to change.
            var file = _stagingFile;
            if (IsReceiver || file == null || string.Equals(oldText, newText, StringComparison.Ordinal)) return;
            try {
                if (file.State != LyricsStagingFileState.Loaded) return;
                if (file.TryUpdate(doc => (LyricsStaging.Retarget(doc, oldText, newText), null), out var error))
                    AppLog.Info("Lyrics", "本文を直したので、演出パターンの指定を新しい行へ付け替えました");
                else if (error != null)
                    AppLog.Warn("Lyrics", "演出パターンの指定を付け替えられませんでした: " + error);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "演出パターンの付け替えで例外", ex);
            }
        }

        /// <summary>
        /// Resolves against the outbound text, so the map matches the lines peers received. Every
        /// call takes a new revision, even on failure, when the map is empty.
        /// </summary>
        private LyricsStagingMap BuildOutboundStaging(string outboundText) {
            var file = _stagingFile;
            LyricsStagingMap map;
            try {
                map = file == null ? LyricsStagingMap.Empty : ResolveStaging(file.Snapshot(), outboundText);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "送る演出パターンを作れませんでした", ex);
                map = LyricsStagingMap.Empty;
            }
            return map.WithRev(Interlocked.Increment(ref _stagingRev));
        }

        /// <summary>
        /// Null when encoding or packing fails, for example when the map is too large; callers then
        /// skip staging.
        /// </summary>
        private static List<byte[]> BuildStagingChunks(string songKey, LyricsStagingMap map, byte[] controlData) {
            try {
                var body = LyricsStagingWire.Encode(map);
                int payloadSize = LyricsProtocol.ComputeChunkPayloadSize(controlData, 1200);
                return LyricsProtocol.PackBytes(LyricsProtocol.ComputeSongHash(songKey), body, payloadSize);
            } catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is IOException) {
                AppLog.Warn("Lyrics", "演出パターンが大きすぎて送れません", ex);
                return null;
            }
        }

        /// <summary>
        /// Sends only to peers that support staging, one peer at a time, never to
        /// ConnectionInfo.ALL.
        /// </summary>
        private void SendStagingChunks(List<byte[]> chunks, byte[] controlData, ConnectionInfo target = null) {
            if (chunks == null || chunks.Count == 0) return;
            var client = SessionManager.Instance.Client;
            if (client == null) return;
            if (target != null) {
                if (!target.SupportsLyricsStaging) return;
                foreach (var chunk in chunks) SendControlPacket(AudioPacketType.LyricsStaging, chunk, controlData, target);
                return;
            }
            foreach (var c in client.GetConnectionSnapshot()) {
                if (c != null && !c.IsMe && c.SupportsLyricsStaging) {
                    foreach (var chunk in chunks) SendControlPacket(AudioPacketType.LyricsStaging, chunk, controlData, c);
                }
            }
        }

        /// <summary>
        /// Records the map as sent before chunking, so later change checks compare against it.
        /// </summary>
        private List<byte[]> PrepareStagingForBroadcast(string songKey, string text, byte[] controlData) {
            var built = BuildOutboundStaging(text);
            _outboundStaging = built;
            return BuildStagingChunks(songKey, built, controlData);
        }

        /// <summary>
        /// Null before any broadcast in the current session.
        /// </summary>
        private List<byte[]> PrepareStagingForResend(string songKey, byte[] controlData) {
            var staging = _outboundStaging;
            if (staging == null) return null;
            return BuildStagingChunks(songKey, staging, controlData);
        }

        /// <summary>
        /// Replaces and disposes any pending timer. The sequence number lets only the latest call
        /// send.
        /// </summary>
        private void ScheduleStagingResend() {
            if (IsReceiver || _outboundContext == null) return;
            var seq = Interlocked.Increment(ref _stagingResendSeq);
            Interlocked.Exchange(ref _stagingResendTimer,
                new Timer(_ => ResendStagingIfChanged(seq), null, 1000, Timeout.Infinite))?.Dispose();
        }

        private void ResendStagingIfChanged(int seq) {
            try {
                if (seq != Volatile.Read(ref _stagingResendSeq)) return;
                var context = _outboundContext;
                var songKey = CurrentSongKey;
                if (IsReceiver || context == null || string.IsNullOrEmpty(songKey)) return;
                // Resolves against the text that was sent, not CurrentText, so edits not yet
                // broadcast do not change what peers see.
                var outboundText = _outboundText;
                var sent = _outboundStaging;
                var built = ResolveStaging(_stagingFile?.Snapshot(), outboundText);
                // Equal content means no resend and no new revision.
                if (sent != null && sent.ContentEquals(built)) return;
                // The new revision lets receivers prefer this map over earlier ones.
                var map = built.WithRev(Interlocked.Increment(ref _stagingRev));
                _outboundStaging = map;
                var controlData = LyricsSyncProtocol.Pack(LyricsSyncProtocol.WithPlaybackState(context, BgmPlayer.Instance.IsPlaying, CurrentLyricsOffsetMs));
                var chunks = BuildStagingChunks(songKey, map, controlData);
                if (chunks == null) return;
                AppLog.Info("Lyrics", $"演出パターンが変わったので送り直します (rev {map.Rev}、パターン「{map.PatternName}」、{map.LineCount} 行)");
                TaskExtensions.Forget(Task.Run(async () => {
                    for (int repeat = 0; repeat < 3; repeat++) {
                        // Stops when the session or the staging map is replaced.
                        if (!ReferenceEquals(_outboundContext, context) || !ReferenceEquals(_outboundStaging, map)) return;
                        SendStagingChunks(chunks, controlData);
                        if (repeat < 2) await Task.Delay(200);
                    }
                }), "LyricsManager.ResendStaging");
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "演出パターンの送り直しで例外", ex);
            }
        }

        public void OnStagingChunkReceived(string senderUserId, string senderName, AudioPacket packet) {
            if (packet.Data == null) return;
            // Staging needs control data; packets without a session are ignored.
            if (!TryReadContext(packet, out var context, out var hasContext) || !hasContext || context == null) return;
            var senderKey = MakeSenderKey(senderUserId, senderName);
            var streamId = MakeStreamId(senderKey, context.SessionId);
            if (IsRetiredStream(streamId)) return;
            var data = packet.Data;
            // The buffer is trimmed to the declared length; a length of 0 keeps the whole array.
            if (packet.DataByteLength > 0 && packet.DataByteLength < data.Length) {
                data = data.AsSpan(0, packet.DataByteLength).ToArray();
            }
            var payload = _stagingReassembler.FeedBytes(data, streamId);
            if (payload == null) return;
            if (!LyricsStagingWire.TryDecode(payload, out var map)) return;
            // Only the active sender's map, accepted by the revision rules, applies at once.
            if (IsReceiver && _activeSenderKey == senderKey
                && LyricsStagingSync.ShouldAccept(IsReceiver, _activeSessionId, _activeLyricsRevision,
                    context.SessionId, context.LyricsRevision, Interlocked.Read(ref _receivedStagingRev), map.Rev)) {
                ApplyReceivedStaging(map, senderName);
                return;
            }
            // 歌詞本文より先に演出だけが届いた。受け取った歌詞が決まったら当てる
            var candidate = _stagingCandidate;
            // The candidate is kept unless there is none, it has another session, or the new map
            // has a higher revision. Example: holding revision 3, an incoming 2 is ignored and an
            // incoming 5 replaces it.
            if (candidate == null || candidate.SessionId != context.SessionId || candidate.Map.Rev < map.Rev)
                _stagingCandidate = new StagingCandidate(senderKey, context.SessionId, context.LyricsRevision, map);
        }

        private void ApplyReceivedStaging(LyricsStagingMap map, string senderName) {
            // Accepted revisions are stored so that older maps arriving later can be rejected.
            Interlocked.Exchange(ref _receivedStagingRev, map.Rev);
            LyricsStagingState.Set(map.IsEmpty ? null : map.Bind(CurrentText));
            AppLog.Info("Lyrics", $"{senderName} さんから演出パターンが届きました (rev {map.Rev}、パターン「{map.PatternName}」、{map.LineCount} 行"
                + (map.Font != null ? "、書体 " + map.Font : "") + ")");
            PostToUi(() => StagingUpdated?.Invoke());
        }

        private void OnReceivedLyricsAdopted(string senderKey, Guid? sessionId, ulong revision) {
            // New lyrics restart the revision count, then apply a candidate only if the sender,
            // session and revision all match. Otherwise staging is cleared.
            Interlocked.Exchange(ref _receivedStagingRev, 0);
            var candidate = _stagingCandidate;
            if (candidate != null && sessionId.HasValue && candidate.SenderKey == senderKey
                && candidate.SessionId == sessionId.Value && candidate.Revision == revision) {
                _stagingCandidate = null;
                ApplyReceivedStaging(candidate.Map, SyncSourceName);
                return;
            }
            LyricsStagingState.Set(null);
            PostToUi(() => StagingUpdated?.Invoke());
        }

        private void ResetReceivedStaging() {
            // Clears the received revision and any waiting candidate.
            Interlocked.Exchange(ref _receivedStagingRev, 0);
            _stagingCandidate = null;
        }

        internal object CaptureStagingStatus() {
            var current = LyricsStagingState.Current;
            // Status snapshot. The received revision is null on a sender and the setlist fields
            // are null on a receiver.
            var file = CurrentStagingFile;
            return new {
                source = IsReceiver ? "received" : file != null ? "file" : "none",
                filePath = file?.FilePath,
                fileState = file?.State.ToString(),
                fileProblem = file?.Problem,
                patternName = current?.PatternName ?? "",
                patternId = CurrentStagingPatternId,
                setlistPatternId = IsReceiver ? null : SetlistStagingPatternForCurrentSong,
                setlistPatternMissing = IsSetlistStagingPatternMissing,
                appliedRev = current?.Rev ?? 0L,
                appliedLines = current?.LineCount ?? 0,
                appliedFont = current?.Font,
                poolSize = current?.Pool.Count ?? 0,
                sentRev = _outboundStaging?.Rev,
                receivedRev = IsReceiver ? Interlocked.Read(ref _receivedStagingRev) : (long?)null,
            };
        }

        // ==================== ライブ指定の記録 ====================

        public event Action StagingRecordChanged;

        /// <summary>True while the lyrics window's colour flyout is open (set by that window).</summary>
        internal bool IsLightRevealActive { get; private set; }
        internal void SetLightRevealActive(bool active) => IsLightRevealActive = active;

        internal bool IsStagingRecording => _stagingRecord != null;
        internal string StagingRecordPatternName => _stagingRecord?.PatternName;
        internal string StagingRecordPatternId => _stagingRecord?.PatternId;
        /// <summary>記録で書いた行の数。</summary>
        internal int StagingRecordWrittenLines => _stagingRecord?.WrittenKeys.Count ?? 0;
        internal bool StagingRecordWorldSeen => _stagingRecord?.WorldSeen ?? false;
        /// <summary>止まった理由。記録中は null。</summary>
        internal string StagingRecordNote => _stagingRecordNote;

        /// <summary>
        /// Null when recording is possible. Otherwise it says why: staging cannot be edited, or the
        /// player does not have this lyrics' song open.
        /// </summary>
        internal string StagingRecordUnavailableReason => !CanEditStaging
            ? "自分で開いた曲の歌詞だけ記録できます (受け取った歌詞・本文の編集中・読めない演出ファイルでは記録できません)"
            : IsLyricsSongOnPlayer()
                ? null
                : "この歌詞の曲を再生機で開くと記録できます";

        internal bool IsStagingRecordSongPlaying =>
            !IsReceiver && BgmPlayer.Instance.IsPlaying && IsLyricsSongOnPlayer();

        /// <summary>
        /// The player must have a file open whose key matches this song's key.
        /// </summary>
        private bool IsLyricsSongOnPlayer() {
            var player = BgmPlayer.Instance;
            var songKey = CurrentSongKey;
            return player.FileReader != null && !string.IsNullOrEmpty(songKey)
                && LyricsKeys.Same(MakeSongKey(player.FilePath), songKey);
        }

        /// <summary>ライブ指定の記録を始める。</summary>
        internal bool StartStagingRecord(bool newPattern, DateTimeOffset? at, out string error) {
            // A call while already recording succeeds without doing anything.
            if (_stagingRecord != null) { error = null; return true; }
            error = StagingRecordUnavailableReason;
            var file = CurrentStagingFile;
            if (error != null || file == null) {
                error ??= "演出パターンを開いていません";
                return false;
            }
            // When no dispatcher is attached, it captures one from the current thread, if there is
            // one, so flush timers can post back to it.
            if (_uiDispatcher == null) {
                var current = DispatcherQueue.GetForCurrentThread();
                if (current != null) _uiDispatcher = current;
            }
            var when = at ?? DateTimeOffset.Now;

            string patternId = null, patternName = null;
            var inUse = CurrentStagingPatternId;
            bool changed;
            try {
                // Begin runs inside TryUpdate, and the lambda copies out the chosen pattern id and
                // name. An error or a missing id aborts before the session starts.
                changed = file.TryUpdate(doc => {
                    var (ok, problem, beganId, beganName) = LyricsStagingRecord.Begin(doc, newPattern, when, inUse);
                    patternId = beganId;
                    patternName = beganName;
                    return (ok, problem);
                }, out error);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "記録を始められませんでした", ex);
                error = "記録を始められませんでした (" + ex.Message + ")";
                return false;
            }
            if (error != null) return false;
            if (patternId == null) { error = "記録先のパターンがありません"; return false; }
            _stagingRecord = new StagingRecordSession {
                File = file, PatternId = patternId, PatternName = patternName ?? "", NewPattern = newPattern,
            };
            _stagingRecordNote = null;
            // Watches staging and playback for the length of the session; StopStagingRecordCore
            // removes both handlers.
            StagingUpdated += OnStagingUpdatedForRecord;
            BgmPlayer.Instance.PlayingStateChanged += OnPlayingChangedForRecord;
            if (changed) AfterStagingWritten();
            AppLog.Info("Lyrics", $"ライブ指定の記録を始めました (書き先: {(newPattern ? "新しい" : "使っている")}パターン「{patternName}」)");
            PostToUi(() => StagingRecordChanged?.Invoke());
            return true;
        }

        /// <summary>
        /// Stops the current session and writes out all pending entries first.
        /// </summary>
        internal void StopStagingRecord(string note = null) {
            var s = _stagingRecord;
            if (s == null) return;
            StopStagingRecordCore(s, note, flush: true);
        }

        private void StopStagingRecordCore(StagingRecordSession session, string note, bool flush) {
            // A session that is no longer current is ignored.
            if (!ReferenceEquals(_stagingRecord, session)) return;
            if (flush) FlushStagingRecord(session, all: true);
            // 書き出しの中から止められていたら、二度は止めない
            if (!ReferenceEquals(_stagingRecord, session)) return;
            _stagingRecord = null;
            StagingUpdated -= OnStagingUpdatedForRecord;
            BgmPlayer.Instance.PlayingStateChanged -= OnPlayingChangedForRecord;
            Interlocked.Exchange(ref _stagingRecordTimer, null)?.Dispose();
            // Counts distinct record keys written during the session.
            var writtenCount = session.WrittenKeys.Count;
            var writeSummary = writtenCount > 0
                ? $"パターン「{session.PatternName}」に {writtenCount} 行を書きました"
                : "ライブ指定で描かれた行が無かったので、何も書いていません";
            _stagingRecordNote = (note ?? "記録を止めました") + "。" + writeSummary;
            AppLog.Info("Lyrics", "ライブ指定の記録を止めました (" + _stagingRecordNote + ")");
            PostToUi(() => StagingRecordChanged?.Invoke());
        }

        internal void ObserveStagingRecord(string lyricsText, int ordinal, string fx, string font) {
            var s = _stagingRecord;
            if (s == null) return;
            // Observations that cannot be written here are passed with ordinal -1: while
            // receiving, for another file, or when the song is not playing.
            if (IsReceiver || !ReferenceEquals(_stagingFile, s.File) || !IsStagingRecordSongPlaying)
                ordinal = -1;
            s.Recorder.Observe(lyricsText, ordinal, fx, font, Environment.TickCount64);
            if (!s.WorldSeen) {
                s.WorldSeen = true;
                PostToUi(() => StagingRecordChanged?.Invoke());
            }
            // Schedules a flush whenever the recorder holds pending entries.
            if (s.Recorder.PendingCount > 0) ScheduleStagingRecordFlush(s);
        }

        private void ScheduleStagingRecordFlush(StagingRecordSession session) {
            // At most one flush timer per session.
            if (session.FlushScheduled) return;
            session.FlushScheduled = true;
            // Waits until the first pending entry is 2000 ms old, never less than 0. Example: an
            // entry 500 ms old waits 1500 ms; one 2500 ms old waits 0.
            var waitMs = Math.Max(0L, 2000L - (Environment.TickCount64 - session.Recorder.FirstPendingAtMs));
            Interlocked.Exchange(ref _stagingRecordTimer, new Timer(_ =>
                PostToUi(() => {
                    session.FlushScheduled = false;
                    if (!ReferenceEquals(_stagingRecord, session)) return;
                    FlushStagingRecord(session, all: false);
                    if (session.Recorder.PendingCount > 0) ScheduleStagingRecordFlush(session);
                }), null, waitMs, Timeout.Infinite))?.Dispose();
        }

        /// <summary>
        /// Takes every pending entry when stopping or pausing, otherwise only the due ones, and
        /// writes them all in one file update.
        /// </summary>
        private void FlushStagingRecord(StagingRecordSession session, bool all) {
            var now = Environment.TickCount64;
            var entries = all ? session.Recorder.TakeAll(now) : session.Recorder.TakeDue(now);
            if (entries.Count == 0) return;
            // A file that is no longer displayed gets null text and no local reapply.
            var onDisplay = !IsReceiver && ReferenceEquals(_stagingFile, session.File);
            var currentText = onDisplay ? CurrentText : null;
            int written = 0;
            bool ok;
            string error;
            try {
                ok = session.File.TryUpdate(doc => {
                    var (changed, problem, count) = LyricsStagingRecord.Apply(doc, session.PatternId, currentText, entries, DateTimeOffset.Now, StagingFontAllowed);
                    written = count;
                    return (changed, problem);
                }, out error);
            } catch (Exception ex) {
                AppLog.Warn("Lyrics", "ライブ指定の記録を書けませんでした", ex);
                ok = false;
                error = ex.Message;
            }
            if (ok) {
                foreach (var entry in entries) session.WrittenKeys.Add(RecordKey(in entry));
                AppLog.Info("Lyrics", $"ライブ指定を演出パターン「{session.PatternName}」に記録しました ({written} 行)");
                if (onDisplay) AfterStagingWritten();
                PostToUi(() => StagingRecordChanged?.Invoke());
                return;
            }
            // A failure without an error message means nothing changed and the session continues.
            // A real error stops the session without flushing, which avoids reentering this
            // method.
            if (error == null) return;
            AppLog.Warn("Lyrics", "ライブ指定の記録を書けませんでした: " + error);
            StopStagingRecordCore(session, "記録を止めました (" + error + ")", flush: false);
        }

        /// <summary>
        /// Keys by matched line number and text, for example N 2 with text "abc" gives "2\nabc". An
        /// ordinal out of range gives the ordinal and a newline, for example "-1\n".
        /// </summary>
        private static string RecordKey(in LyricsStagingRecordEntry entry) {
            var keys = LyricsLineMatcher.Keys(entry.LyricsText);
            if (entry.Ordinal >= 0 && entry.Ordinal < keys.Length && keys[entry.Ordinal] is { } key)
                return key.N.ToString() + "\n" + key.Text;
            return entry.Ordinal.ToString() + "\n";
        }

        // 記録中に歌詞セットが取り替わったら止める (別の曲・別のパターンに書かない)
        private void OnStagingUpdatedForRecord() {
            // Switching to receiving, or to another staging file, stops and flushes. A deleted
            // target pattern stops without flushing, since there is nowhere to write.
            var s = _stagingRecord;
            if (s == null) return;
            if (IsReceiver) { StopStagingRecordCore(s, "相手の歌詞を受け取ったので記録を止めました", flush: true); return; }
            if (!ReferenceEquals(_stagingFile, s.File)) { StopStagingRecordCore(s, "曲が変わったので記録を止めました", flush: true); return; }
            bool exists;
            try { exists = s.File.State == LyricsStagingFileState.Loaded && s.File.Snapshot().FindPattern(s.PatternId) != null; }
            catch (Exception ex) { AppLog.Warn("Lyrics", "記録先のパターンを確かめられませんでした", ex); exists = false; }
            if (!exists) StopStagingRecordCore(s, "記録先のパターンが無くなったので記録を止めました", flush: false);
        }

        // 止めた直後に留めた分を書く
        private void OnPlayingChangedForRecord(bool playing) {
            // Only a stop flushes, and it flushes all pending entries on the UI thread.
            if (playing) return;
            PostToUi(() => {
                var s = _stagingRecord;
                if (s != null) FlushStagingRecord(s, all: true);
            });
        }

        /// <summary>
        /// Status snapshot of the recording session. The unavailable reason is given only when no
        /// session is running.
        /// </summary>
        internal object CaptureStagingRecordStatus() {
            var s = _stagingRecord;
            return new {
                recording = s != null,
                patternName = s?.PatternName,
                patternId = s?.PatternId,
                newPattern = s?.NewPattern,
                file = s?.File.FilePath,
                writtenLines = s?.WrittenKeys.Count ?? 0,
                pendingLines = s?.Recorder.PendingCount ?? 0,
                currentOrdinal = s?.Recorder.CurrentOrdinal ?? -1,
                worldSeen = s?.WorldSeen ?? false,
                songPlaying = IsStagingRecordSongPlaying,
                unavailable = s == null ? StagingRecordUnavailableReason : null,
                note = _stagingRecordNote,
            };
        }

        // ==================== 内部の型 ====================

        private sealed record DeferredLyrics(string SenderKey, string SenderName, string StreamId, LyricsSyncContext Context, ulong Revision, string Text, uint SongHash);

        /// <summary>
        /// Karaoke JSON from a sender, together with the lyrics text that was current when it
        /// arrived.
        /// </summary>
        internal sealed record ReceivedKaraoke(string Json, string LyricsText, Guid SessionId, ulong LyricsRevision, string SenderName);

        /// <summary>
        /// The raw JSON bytes are used for change detection and the encoded body is what gets
        /// chunked.
        /// </summary>
        private sealed record OutboundKaraoke(string Path, byte[] Json, byte[] Body);

        private sealed record KaraokeCandidate(string SenderKey, Guid SessionId, ulong Revision, string Json, string SenderName);

        /// <summary>
        /// The last decoded karaoke body, kept to drop repeated rounds.
        /// </summary>
        private sealed record KaraokeBody(string StreamId, ulong Revision, byte[] Body);

        private sealed record StagingCandidate(string SenderKey, Guid SessionId, ulong Revision, LyricsStagingMap Map);

        /// <summary>
        /// A per-song pattern override from a setlist row, compared by value in
        /// SetSetlistStagingPattern.
        /// </summary>
        private sealed record SetlistStaging(string SongPath, string PatternId);

        /// <summary>
        /// State of one recording run. WrittenKeys holds distinct record keys, and FlushScheduled
        /// stops a second flush timer from being started.
        /// </summary>
        private sealed class StagingRecordSession {
            public required LyricsStagingFile File { get; init; }
            public required string PatternId { get; init; }
            public required string PatternName { get; init; }
            public required bool NewPattern { get; init; }
            public bool WorldSeen { get; set; }
            public bool FlushScheduled { get; set; }
            public LyricsStagingRecorder Recorder { get; } = new LyricsStagingRecorder();
            public HashSet<string> WrittenKeys { get; } = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
