/*
 * Holds a voice-graph item's state: its saved settings, a committed take numbered by a sequence
 * counter, a live take for the recording in progress, a shared zoom and scroll time window, and a
 * playback start time. Settings and the committed take travel through CreateConfiguration and
 * ApplyConfiguration, where an incoming take with a lower sequence than the local one is ignored.
 * The time window, the playback start and, only while someone is recording, the recorder and live
 * take travel through CreateRuntimeState and ApplyRuntimeState. Recording and playback are judged
 * from stored Unix-millisecond start times against a caller-supplied clock, so the answer depends
 * only on state and the passed-in time.
 */
using System;
using System.Text;
using static PribeZa.WorldItemSerializer;

namespace PribeZa
{
    // 歌声グラフの状態。設定、確定テイク、録音中のテイク、共有する時間窓を持つ。
    internal sealed class WorldVoiceGraphItemState : WorldItemState
    {
        // 録音は5秒未満では始めない。
        // room.json を直接書かれた場合もここで同じ境界に揃える。
        public const int MinRecordSeconds = 5;
        /// <summary>
        /// At 50 ms per frame, 30 seconds gives FrameCapacity 30 * 1000 / 50 = 600, the same upper
        /// bound that FrameCapacity and the recorder clamp to.
        /// </summary>
        public const int MaxRecordSeconds = 30;
        public const int MinBeatsPerBar = 2;
        public const int MaxBeatsPerBar = 12;
        public const int DefaultBeatsPerBar = 4;
        public const double MinTimeZoom = 1.0;                 // 1倍が全体
        public const double MaxTimeZoom = 8.0;
        /// <summary>
        /// Added to both limits in IsRecording; with RecordSeconds 30, a recording still reads as
        /// active until 38 s after its start.
        /// </summary>
        public const long RecordingExpiryMs = 8000;            // UserLeftが失われても
        /// <summary>
        /// While waiting for sound, the limit is 20000 + 8000 = 28000 ms, whatever RecordSeconds
        /// is.
        /// </summary>
        public const long WaitForSoundTimeoutMs = 20000;       // 準備から残る時間の上限

        public override WorldItemKind Kind => WorldItemKind.VoiceGraph;
        public override bool AllowsFreeResize => true;

        // ===== 設定（アイテムに保存される） =====
        public int RecordSeconds { get; set; } = 30;
        /// <summary>
        /// When true, GridBpm uses the shared tempo if one is available and positive; otherwise it
        /// uses ManualBpm.
        /// </summary>
        public bool BpmAuto { get; set; } = true;
        public float ManualBpm { get; set; } = 120f;
        public int BeatsPerBar { get; set; } = 4;
        public bool StartOnSound { get; set; } = true;
        public bool ShowStaff { get; set; } = true;
        public bool ShowGrid { get; set; } = true;
        public bool ShowNoteNames { get; set; } = true;
        public bool ShowLevel { get; set; } = true;
        public bool Metronome { get; set; }
        public string FontFamily { get; set; } = "LINE Seed JP";
        public WorldColor PitchColor { get; set; } = new WorldColor(255, 122, 224, 255);
        public WorldColor GuideColor { get; set; } = new WorldColor(110, 255, 112, 224);
        public WorldColor LevelColor { get; set; } = new WorldColor(255, 255, 200, 90);
        public WorldColor BackgroundColor { get; set; } = new WorldColor(216, 16, 20, 30);
        public WorldVoiceGraphRange Range { get; set; } = WorldVoiceGraphRange.Auto;

        // ===== 確定テイク（舞台に残るもの、追加順に採番する） =====
        public WorldVoiceTake Take { get; } = new WorldVoiceTake();
        /// <summary>
        /// CommitTake and ClearTake both increment it, and ApplyConfiguration drops any incoming
        /// take whose number is lower.
        /// </summary>
        public int TakeSequence { get; private set; }
        /// <summary>
        /// While a non-empty take has a positive value here, GridBpm returns it instead of the
        /// item's own BPM settings.
        /// </summary>
        public float TakeBpm { get; private set; }             // テイクの拍網。無ければ0
        /// <summary>
        /// Clamped to 0–4 wherever it is set.
        /// </summary>
        public float TakeStartBeat { get; private set; }
        public string TakeUserId { get; private set; } = "";
        public string TakeUserName { get; private set; } = "";
        public long TakeUnixMs { get; private set; }

        // ===== 共有する時間窓 =====
        public double TimeZoom { get; set; } = 1.0;            // 1〜8
        /// <summary>
        /// Left edge of the visible window in seconds; ClampView keeps it within 0 to RecordSeconds
        /// − VisibleSeconds.
        /// </summary>
        public double TimeScrollSeconds { get; set; }

        // ===== 録音中（運ばれる） =====
        public string RecordingUserId { get; private set; } = "";
        public string RecordingUserName { get; private set; } = "";
        public long RecordingStartedUnixMs { get; private set; }
        /// <summary>
        /// While true, IsRecording uses the wait-for-sound limit; BeginCapturingSound clears it and
        /// moves the start time.
        /// </summary>
        public bool IsWaitingForSound { get; private set; }
        /// <summary>
        /// Cleared by BeginRecording and StopRecording, and carried in runtime state only while a
        /// recorder id is set.
        /// </summary>
        public WorldVoiceTake LiveTake { get; } = new WorldVoiceTake();

        // ===== 再生中（時刻で持つ） =====
        public long PlaybackStartedUnixMs { get; private set; }

        /// <summary>
        /// Zoom is clamped here as well, so an unclamped value cannot shrink the window; e.g. 30 s
        /// at zoom 4 shows 7.5 s, with a floor of 0.5 s.
        /// </summary>
        public double VisibleSeconds => Math.Max(0.5, RecordSeconds / Math.Clamp(TimeZoom, MinTimeZoom, MaxTimeZoom));

        // 録音秒数を 50ms ごとのフレーム数にしたもの。
        public int FrameCapacity => Math.Clamp(RecordSeconds * 1000 / 50, 1, 600);

        /// <summary>
        /// An empty recorder id means no recording, and a start more than 5 s in the future also
        /// counts as not recording.
        /// </summary>
        public bool IsRecording(long unixNowMs)
        {
            if (RecordingUserId.Length == 0) return false;
            long elapsed = unixNowMs - RecordingStartedUnixMs;
            if (elapsed < -5000) return false;
            // E.g. RecordSeconds 20 and not waiting: the limit is 20000 + 8000 = 28000 ms, so
            // elapsed 28001 ms returns false.
            long limit = IsWaitingForSound ? WaitForSoundTimeoutMs + RecordingExpiryMs : RecordSeconds * 1000L + RecordingExpiryMs;
            return elapsed <= limit;
        }

        /// <summary>
        /// Plays from 1 s before the start time until the take's duration has passed; a start time
        /// of 0 means stopped.
        /// </summary>
        public bool IsPlaying(long unixNowMs)
        {
            if (PlaybackStartedUnixMs <= 0 || Take.IsEmpty) return false;
            double seconds = (unixNowMs - PlaybackStartedUnixMs) / 1000.0;
            return seconds >= -1.0 && seconds <= Take.DurationSeconds;
        }

        public double PlaybackSeconds(long unixNowMs)
        {
            if (!IsPlaying(unixNowMs)) return double.NaN;
            // NaN when not playing; during the 1 s lead-in the negative offset is raised to 0.
            return Math.Max(0.0, (unixNowMs - PlaybackStartedUnixMs) / 1000.0);
        }

        // --- ClampView -----------------------------------------------------------
        // 拡大率とスクロール位置を有効な範囲に収める。
        public void ClampView()
        {
            // A non-finite zoom resets to 1 rather than being clamped.
            TimeZoom = double.IsFinite(TimeZoom) ? Math.Clamp(TimeZoom, MinTimeZoom, MaxTimeZoom) : MinTimeZoom;
            double visible = VisibleSeconds;                   // TimeZoom から導く (RecordSeconds / TimeZoom)
            // E.g. 30 s at zoom 2 shows 15 s, so scrolling can go up to 15 s.
            double maxScroll = Math.Max(0, RecordSeconds - visible);
            TimeScrollSeconds = double.IsFinite(TimeScrollSeconds) ? Math.Clamp(TimeScrollSeconds, 0.0, maxScroll) : 0.0;
        }

        // --- BeginCapturingSound -------------------------------------------------
        // 音を検知したら待機を解き、録音の起点をその時刻にする。
        public void BeginCapturingSound(long unixNowMs)
        {
            // Ignored when no recording is in progress.
            if (RecordingUserId.Length == 0) return;
            IsWaitingForSound = false;
            // Moving the start to the trigger time makes IsRecording's RecordSeconds limit count
            // from when sound began.
            RecordingStartedUnixMs = unixNowMs;
        }

        /// <summary>
        /// Replaces any current recorder without checking; waitingForSound selects the 20 s wait
        /// limit in IsRecording.
        /// </summary>
        public void BeginRecording(string userId, string userName, long unixNowMs, bool waitingForSound = false)
        {
            RecordingUserId = WorldItemRules.DisplayText(userId);
            RecordingUserName = WorldItemRules.DisplayText(userName);
            RecordingStartedUnixMs = unixNowMs;
            IsWaitingForSound = waitingForSound;
            LiveTake.Clear();
        }

        public void StopRecording()
        {
            RecordingUserId = "";
            RecordingUserName = "";
            RecordingStartedUnixMs = 0;
            IsWaitingForSound = false;
            LiveTake.Clear();
        }

        /// <summary>
        /// A start up to 1 s in the future already counts as playing in IsPlaying.
        /// </summary>
        public void BeginPlayback(long unixNowMs) => PlaybackStartedUnixMs = unixNowMs;
        public void StopPlayback() => PlaybackStartedUnixMs = 0;

        // テイクの音程から再生用の周波数列を組む。
        public WorldPitchTrack BuildPitchTrack(float amplitude = 0.2f)
        {
            // One frequency per take frame, reusing the take's frame interval.
            var voice = new float[Take.Count];
            for (int i = 0; i < Take.Count; i++)
            {
                float midi = Take.MidiAt(i);
                // MIDI to hertz: 440 · 2^((m − 69) / 12), so MIDI 69 gives 440 Hz and 81 gives 880
                // Hz; non-finite pitches give 0.
                voice[i] = float.IsFinite(midi) ? 440f * MathF.Pow(2f, (midi - 69f) / 12f) : 0;
            }
            return new WorldPitchTrack(voice, Take.IntervalMs, amplitude);
        }

        // 録音したテイクを確定として写し、連番を進める。
        public void CommitTake(WorldVoiceTake source, float bpm, float startBeat,
            string userId, string userName, long unixNowMs)
        {
            // Take copies the source's frames, so the recorder can clear its own take afterwards.
            Take.CopyFrom(source);
            Take.IsComplete = true;
            TakeBpm = SanitizeBpm(bpm);
            TakeStartBeat = float.IsFinite(startBeat) ? Math.Clamp(startBeat, 0f, 4f) : 0f;
            TakeUserId = WorldItemRules.DisplayText(userId);
            TakeUserName = WorldItemRules.DisplayText(userName);
            TakeUnixMs = unixNowMs;
            // The increased number is what makes ApplyConfiguration elsewhere accept this take
            // over the previous one.
            TakeSequence++;
        }

        /// <summary>
        /// Also increments the sequence, so an empty take replaces older ones in the same way a new
        /// commit does.
        /// </summary>
        public void ClearTake()
        {
            Take.Clear();
            TakeBpm = 0;
            TakeStartBeat = 0;
            TakeUserId = "";
            TakeUserName = "";
            TakeUnixMs = 0;
            TakeSequence++;
        }

        // テイクを持っている舞台では、自分のBPM切替がテイクの拍網を塗り替えない。
        public float GridBpm(float sharedBpm, bool hasTempo)
        {
            // Priority: the take's own BPM, then the shared tempo when automatic, then the manual
            // BPM.
            if (!Take.IsEmpty && TakeBpm > 0) return TakeBpm;
            if (BpmAuto && hasTempo && sharedBpm > 0) return SanitizeBpm(sharedBpm);
            return SanitizeBpm(ManualBpm);
        }

        /// <summary>
        /// E.g. 500 becomes 300, 10 becomes 30, and NaN or infinity becomes 120.
        /// </summary>
        public static float SanitizeBpm(float bpm) =>
            float.IsFinite(bpm) ? Math.Clamp(bpm, 30f, 300f) : 120f;

        public override WorldItemConfiguration CreateConfiguration()
        {
            var configuration = WithBorder(new WorldItemConfiguration
            {
                Font = FontFamily,
                Background = ColorText(BackgroundColor),
                VoiceRecordSeconds = RecordSeconds,
                VoiceBpmAuto = BpmAuto,
                VoiceBpm = ManualBpm,
                VoiceBeatsPerBar = BeatsPerBar,
                VoiceStartOnSound = StartOnSound,
                VoiceMetronome = Metronome,
                VoiceRange = RangeStorage(Range),
                VoiceShowStaff = ShowStaff,
                VoiceShowGrid = ShowGrid,
                VoiceShowNoteNames = ShowNoteNames,
                VoiceShowLevel = ShowLevel,
                VoicePitchColor = ColorText(PitchColor),
                VoiceGuideColor = ColorText(GuideColor),
                VoiceLevelColor = ColorText(LevelColor),
                VoiceTakeSequence = TakeSequence,
                VoiceTakeBpm = TakeBpm,
                VoiceTakeBeat = TakeStartBeat,
                VoiceTakeUserId = TakeUserId,
                VoiceTakeUserName = TakeUserName,
                VoiceTakeUnixMs = TakeUnixMs,
            });
            // The take is encoded separately, with 5600 passed to Encode as its budget.
            configuration.VoiceTake = Take.Encode(5600);
            return configuration;
        }

        public override void ApplyConfiguration(WorldItemConfiguration configuration)
        {
            ApplyBorder(configuration);
            FontFamily = WorldItemRules.Font(configuration.Font, FontFamily);
            BackgroundColor = ParseColor(configuration.Background) ?? BackgroundColor;
            // A missing value keeps the current one, and values out of range are clamped; e.g. 60
            // becomes 30 and 1 becomes 5.
            RecordSeconds = Math.Clamp(configuration.VoiceRecordSeconds ?? RecordSeconds, MinRecordSeconds, MaxRecordSeconds);
            BpmAuto = configuration.VoiceBpmAuto ?? BpmAuto;
            ManualBpm = SanitizeBpm(configuration.VoiceBpm ?? ManualBpm);
            BeatsPerBar = Math.Clamp(configuration.VoiceBeatsPerBar ?? BeatsPerBar, MinBeatsPerBar, MaxBeatsPerBar);
            StartOnSound = configuration.VoiceStartOnSound ?? StartOnSound;
            Metronome = configuration.VoiceMetronome ?? Metronome;
            Range = ParseRange(configuration.VoiceRange, Range);
            ShowStaff = configuration.VoiceShowStaff ?? ShowStaff;
            ShowGrid = configuration.VoiceShowGrid ?? ShowGrid;
            ShowNoteNames = configuration.VoiceShowNoteNames ?? ShowNoteNames;
            ShowLevel = configuration.VoiceShowLevel ?? ShowLevel;
            PitchColor = ParseColor(configuration.VoicePitchColor) ?? PitchColor;
            GuideColor = ParseColor(configuration.VoiceGuideColor) ?? GuideColor;
            LevelColor = ParseColor(configuration.VoiceLevelColor) ?? LevelColor;

            // テイクは連番で比べ、古い番号を無視する。同じ番号のまま
            // 拍網が変わって配られることはない（確定で必ず増える）。
            int sequence = Math.Max(0, configuration.VoiceTakeSequence ?? 0);
            // An equal sequence is still applied, so re-sending the same configuration re-decodes
            // the same take.
            if (sequence < TakeSequence) return;
            // If decoding fails, the take is left empty, but it still adopts the incoming sequence
            // and metadata.
            if (!WorldVoiceTake.TryDecode(configuration.VoiceTake, Take))
                Take.Clear();
            Take.IsComplete = true;
            TakeSequence = sequence;
            float bpm = configuration.VoiceTakeBpm ?? 0;
            // A missing or non-positive BPM stays 0, which GridBpm treats as having no take grid.
            TakeBpm = bpm > 0 ? SanitizeBpm(bpm) : 0;
            float beat = configuration.VoiceTakeBeat ?? 0;
            TakeStartBeat = float.IsFinite(beat) ? Math.Clamp(beat, 0f, 4f) : 0f;
            TakeUserId = WorldItemRules.DisplayText(configuration.VoiceTakeUserId ?? "");
            TakeUserName = WorldItemRules.DisplayText(configuration.VoiceTakeUserName ?? "");
            TakeUnixMs = Math.Max(0, configuration.VoiceTakeUnixMs ?? 0);
        }

        // 時間窓と再生開始時刻は常に運ぶ。録音者と途中のテイクは録音中だけ運ぶ。
        public override WorldItemRuntimeState CreateRuntimeState()
        {
            // Zoom at or below 1.001 and scroll at or below 0.001 are sent as null, which
            // ApplyRuntimeState reads back as 1 and 0.
            var state = new WorldItemRuntimeState
            {
                VoiceTimeZoom = TimeZoom > 1.001 ? TimeZoom : null,
                VoiceTimeScroll = TimeScrollSeconds > 0.001 ? TimeScrollSeconds : null,
                VoicePlaybackStarted = PlaybackStartedUnixMs > 0 ? PlaybackStartedUnixMs : null,
            };
            // Without a recorder, none of the recording fields are written.
            if (RecordingUserId.Length == 0) return state;
            state.VoiceRecorderId = RecordingUserId;
            state.VoiceRecorderName = RecordingUserName;
            state.VoiceRecordingStarted = RecordingStartedUnixMs;
            state.VoiceWaitingForSound = IsWaitingForSound ? true : null;
            // The live take is limited to what LiveBudget leaves after the recorder's id and name.
            state.VoiceLiveTake = LiveTake.Encode(LiveBudget());
            return state;
        }

        public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
        {
            // Missing values reset to the defaults, then ClampView fits them to this item's
            // RecordSeconds.
            TimeZoom = runtime.VoiceTimeZoom ?? MinTimeZoom;
            TimeScrollSeconds = runtime.VoiceTimeScroll ?? 0.0;
            ClampView();
            PlaybackStartedUnixMs = Math.Max(0, runtime.VoicePlaybackStarted ?? 0);
            RecordingUserId = WorldItemRules.DisplayText(runtime.VoiceRecorderId ?? "");
            RecordingUserName = WorldItemRules.DisplayText(runtime.VoiceRecorderName ?? "");
            RecordingStartedUnixMs = Math.Max(0, runtime.VoiceRecordingStarted ?? 0);
            IsWaitingForSound = runtime.VoiceWaitingForSound ?? false;
            // Without a recorder, the waiting flag and the live take are dropped, even if the
            // runtime state carried them.
            if (RecordingUserId.Length == 0) { IsWaitingForSound = false; LiveTake.Clear(); return; }
            if (!WorldVoiceTake.TryDecode(runtime.VoiceLiveTake, LiveTake)) LiveTake.Clear();
        }

        /// <summary>
        /// Subtracts 220 and the UTF-8 byte lengths of the recorder's id and name from 1024; e.g. a
        /// 10-byte id and a 20-byte name leave 774, never below 120.
        /// </summary>
        private int LiveBudget()
        {
            int overhead = 220 + Encoding.UTF8.GetByteCount(RecordingUserId) + Encoding.UTF8.GetByteCount(RecordingUserName);
            int budget = 1024 - overhead;
            return Math.Max(120, budget);
        }

        // ===== 範囲の保存 =====
        public static string RangeStorage(WorldVoiceGraphRange range) => range switch
        {
            WorldVoiceGraphRange.Low => "low",
            WorldVoiceGraphRange.Mid => "mid",
            WorldVoiceGraphRange.High => "high",
            WorldVoiceGraphRange.Wide => "wide",
            _ => "auto",
        };

        /// <summary>
        /// Matching is exact and case-sensitive; null or any other string keeps the fallback.
        /// </summary>
        public static WorldVoiceGraphRange ParseRange(string value, WorldVoiceGraphRange fallback) => value switch
        {
            "low" => WorldVoiceGraphRange.Low,
            "mid" => WorldVoiceGraphRange.Mid,
            "high" => WorldVoiceGraphRange.High,
            "wide" => WorldVoiceGraphRange.Wide,
            "auto" => WorldVoiceGraphRange.Auto,
            _ => fallback,
        };
    }
}
