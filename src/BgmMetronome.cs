/*
 * Keeps one shared metronome configuration for background music and turns it into a click stage
 * for the native audio core. When a song opens, a per-song record is loaded from the playlist
 * store, then from the per-song app settings, or else built from the last-used values. The record
 * is normalized and projected into Settings through Set, which clamps ranges and raises Changed.
 * Beat-grid analysis runs on a background thread, is cached on disk and is posted back to the UI
 * context captured by OnSongOpened, with a serial number that discards stale results. StageNative
 * rebuilds the stage from Settings and the playing file, calling the core only when the stage or
 * core instance changes.
 */
using System.IO;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// 伴奏メトロノーム(曲ごと・レコードモデル)。
///   - SongMetronome.cs: 1曲分の保存データ(純粋 POD)
///   - BeatGridAnalyzer / Stats: グリッド推定(純 .NET・決定的)
///   - BgmMetronome(本体): 再生中曲の決定・解析要求・コア配送を束ねる小コントローラ
/// </summary>
internal static class BgmMetronome
{
    /// <summary>
    /// BPM bounds used by Set and ScaleBpm; Set turns a non-finite or non-positive BPM into 0
    /// instead, which Build treats as off.
    /// </summary>
    public const double MinBpm = 30.0;
    public const double MaxBpm = 300.0;

    private static readonly object gate = new();
    /// <summary>
    /// Starting state: disabled, unbound, 120 BPM, 4 beats per bar, volume 0.8, click kept local.
    /// </summary>
    private static Settings current = new(false, null, 120.0, 0.0, 4, 0.8f, true);
    private static BeatGridResult? lastAnalysis;
    private static string? lastAnalysisPath;

    public readonly record struct Settings(bool Enabled, string? SongPath, double Bpm, double StartSec,
        int BeatsPerBar, float Volume, bool SelfOnly);

    public enum AnalysisState
    {
        Idle = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
    }

    // ---------------- UI への公開面(既存 API 互換:Set / AnalyzeAsync は触らない) ----------------
    public static bool IsBoundTo(string? playingPath)
    {
        string? bound;
        lock (gate) bound = current.SongPath;
        // Normalizes the argument on every call; an unbound setting never matches, and paths
        // compare case-insensitively.
        return bound != null && string.Equals(bound, NormalizePath(playingPath), StringComparison.OrdinalIgnoreCase);
    }

    private static string? senderRaw;
    private static string? senderNormalized;

    public static bool IsBoundToPlaying(string? playingPath)
    {
        lock (gate)
        {
            // The cache is keyed on string reference identity, so GetFullPath runs again only when
            // a different string instance is passed.
            if (!ReferenceEquals(playingPath, senderRaw))
            {
                senderRaw = playingPath;
                senderNormalized = NormalizePath(playingPath);
            }
            return current.SongPath != null
                   && senderNormalized != null
                   && string.Equals(current.SongPath, senderNormalized,
                       StringComparison.OrdinalIgnoreCase);
        }
    }

    public static Settings Current { get { lock (gate) return current; } }
    public static BeatGridResult? LastAnalysis { get { lock (gate) return lastAnalysis; } }
    public static string? LastAnalysisPath { get { lock (gate) return lastAnalysisPath; } }

    /// <summary>
    /// Counts only calls that reached the core; calls skipped by StageNative's change check are not
    /// counted.
    /// </summary>
    public static long StageCalls => Interlocked.Read(ref stageCalls);
    public static bool LastStageOk => Volatile.Read(ref lastStageOk) != 0;

    public static Settings Set(Settings s)
    {
        // Example: Bpm 400 becomes 300, Bpm NaN or -5 becomes 0, StartSec -2 becomes 0,
        // BeatsPerBar 12 becomes 8, and Volume NaN becomes 0.8; Enabled and SelfOnly pass through
        // unchanged.
        var sanitized = s with
        {
            SongPath = NormalizePath(s.SongPath),
            Bpm = double.IsFinite(s.Bpm) && s.Bpm > 0.0 ? Math.Clamp(s.Bpm, MinBpm, MaxBpm) : 0.0,
            StartSec = double.IsFinite(s.StartSec) ? Math.Max(0.0, s.StartSec) : 0.0,
            BeatsPerBar = Math.Clamp(s.BeatsPerBar, 1, 8),
            Volume = float.IsFinite(s.Volume) ? Math.Clamp(s.Volume, 0f, 1f) : 0.8f,
        };
        lock (gate) current = sanitized;
        // Raised after the lock is released, so handlers run without holding gate.
        RaiseChanged();
        return sanitized;
    }

    public static async Task<BeatGridResult> AnalyzeAsync(string path, bool apply, CancellationToken token = default)
    {
        // The token cancels both the queued task and the analysis; if Analyze throws, nothing is
        // stored.
        var result = await Task.Run(() => BeatGridAnalyzerFile.Analyze(path, token), token).ConfigureAwait(false);
        lock (gate)
        {
            lastAnalysis = result;
            lastAnalysisPath = path;
            // Only a result with a grid changes Settings, and only the path, BPM, start and meter;
            // this path does not touch the record model or raise Changed.
            if (apply && result.HasGrid)
            {
                current = current with
                {
                    SongPath = NormalizePath(path),
                    Bpm = result.Bpm,
                    StartSec = result.StartSec,
                    BeatsPerBar = Math.Clamp(result.BeatsPerBar, 1, 8),
                };
            }
        }
        return result;
    }

    // ---------------- コア配送(Send/再生ループスレッド → Audio コア) ----------------
    // ここは現行の BgmPlayer を参照するだけで、世代管理・履歴を持たない。
    private static BgmClickStage lastStaged = BgmClickStage.Off;
    /// <summary>
    /// Staging cache, read and written without gate.
    /// </summary>
    private static NativeAudioCoreBridge? lastCore;
    private static long stageCalls;
    private static int lastStageOk = 1;

    public static void StageNative(NativeAudioCoreBridge core)
    {
        var stage = Build(BgmPlayer.Instance);
        // Skips the core call when the rebuilt stage compares equal to the last one and the core
        // instance is unchanged.
        if (stage == lastStaged && ReferenceEquals(core, lastCore)) return;
        // 配送失敗でも lastStaged は進める。成功/失敗は共有フラグで観測。
        var ok = core.StageBgmClick(stage);
        Volatile.Write(ref lastStageOk, ok ? 1 : 0);
        Interlocked.Increment(ref stageCalls);
        // Because this is updated even after a failed call, a failed stage is not retried until
        // the stage or core changes or ResetNative runs.
        lastStaged = stage;
        lastCore = core;
    }

    private static string? NormalizePath(string? path)
    {
        // Blank input yields null, meaning unbound; if GetFullPath throws, the raw string is kept
        // so it can still be compared.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    public static void ResetNative()
    {
        // Clearing both fields makes the next StageNative call send again, even when the stage is
        // unchanged.
        lastCore = null;
        lastStaged = BgmClickStage.Off;
    }

    /// <summary>
    /// Same reference-keyed normalization cache as the sender pair, but used by Build outside gate.
    /// </summary>
    private static string? playingRaw;
    private static string? playingNormalized;

    private static BgmClickStage Build(BgmPlayer bgm)
    {
        Settings s;
        lock (gate) s = current;
        int outputSampleRate = bgm.OutputSampleRate;
        string? playing = bgm.FilePath;
        // 正規化は再生中ファイル切り替え時だけ(毎呼び出し Path.GetFullPath を避ける)。
        if (!ReferenceEquals(playing, playingRaw))
        {
            playingRaw = playing;
            playingNormalized = NormalizePath(playing);
        }
        bool bound = s.SongPath != null && playingNormalized != null
                     && string.Equals(s.SongPath, playingNormalized, StringComparison.OrdinalIgnoreCase);
        // Any one of these conditions produces Off: disabled, zero BPM, a different song playing,
        // or an unknown output rate.
        if (!s.Enabled || s.Bpm <= 0.0 || !bound || outputSampleRate <= 0)
            return BgmClickStage.Off;
        // Example: at 48000 Hz and 120 BPM, FramesPerBeat = 48000 * 60 / 120 = 24000; StartSec 1.5
        // gives StartFrame 72000; Volume 0.8 gives Gain 0.64; SelfOnly true sets both send flags
        // false; a playback speed of 3.0 gives FallbackSpeed 2.0.
        var stage = BgmClickStage.Off with
        {
            Enabled = true,
            BeatsPerBar = s.BeatsPerBar,
            StartFrame = s.StartSec * outputSampleRate,
            FramesPerBeat = outputSampleRate * 60.0 / s.Bpm,
            Gain = s.Volume * s.Volume,
            ToSend = !s.SelfOnly,
            ToBroadcast = !s.SelfOnly,
            // 区間の解像に失敗した先(平均倍率で鳴る)をファイル全体再生時の再生速度へ合わせる
            FallbackSpeed = Math.Clamp(bgm.PlaybackSpeed, 0.25, 2.0),
        };
        return bgm.SegmentSpeeds.ApplyTo(stage);
    }

    // ---------------- ここから下はレコードモデル層(旧 API に依存しない追加面) ----------------

    /// <summary>現在のレコード(設定UIの表示・操作対象)。無ければ null。</summary>
    public static SongMetronome? CurrentRecord
    {
        // Returns a clone so callers cannot change the stored record; edits go through Update.
        get { lock (gate) return record?.Clone(); }
    }

    public static string? CurrentRecordPath { get { lock (gate) return recordPath; } }
    public static AnalysisState CurrentAnalysisState { get { lock (gate) return analysisState; } }
    public static BeatGridResult? CurrentSongAnalysis { get { lock (gate) return songAnalysis; } }

    /// <summary>設定UIの再構成を促す。</summary>
    public static event Action? Changed;
    private static void RaiseChanged()
    {
        // Handler exceptions are logged and swallowed so that Set and Update still complete.
        try { Changed?.Invoke(); }
        catch (Exception ex) { AppLog.Warn("BgmMetronome", "Changed handler failed", ex); }
    }

    private static SongMetronome? record;
    private static string? recordPath;
    private static string? recordPlaylistId;
    // 自動解析結果を未保存の既定値で勝手にファイルへ作らない(保存は明示操作かユーザー編集)。
    private static bool recordSaved;

    private static AnalysisState analysisState = AnalysisState.Idle;
    private static string? analyzingPath;
    private static BeatGridResult? songAnalysis;            // 現在曲の解析結果(キャッシュ由来も含む)
    private static SynchronizationContext? uiContext;       // キャプチャは初回 OnSongOpened(UI スレッド)
    /// <summary>
    /// Incremented by each accepted RequestAnalysis; a completion carrying an older serial is
    /// ignored.
    /// </summary>
    private static int analysisSerial;

    /// <summary>
    /// Recomputed on each access from the current settings directory.
    /// </summary>
    private static string CacheDir => Path.Combine(AppSetting.CurrentSettingDir, "BeatGridCache");

    public static void OnSongOpened(string? path, string? playlistId)
    {
        // Stays null until a call runs on a thread with a context; once set, it is never replaced.
        uiContext ??= SynchronizationContext.Current;
        var settings = AppSetting.Instance;
        SongMetronome? saved = null;
        if (!string.IsNullOrEmpty(path))
        {
            // A playlist-specific record takes priority over the per-song record in app settings.
            if (playlistId != null) saved = PlaylistStore.Instance.GetMetronome(playlistId, path);
            saved ??= settings.playListSetting.GetMetronomeSong(path);
        }
        // A new record inherits the last-used enabled, volume and self-only values that SaveRecord
        // writes; its other fields keep their defaults.
        var newRecord = saved ?? new SongMetronome
        {
            enabled = settings.playListSetting.metronomeLastEnabled,
            volume = settings.playListSetting.metronomeLastVolume,
            selfOnly = settings.playListSetting.metronomeLastSelfOnly,
        };

        lock (gate)
        {
            record = string.IsNullOrEmpty(path) ? null : newRecord.Normalized();
            recordPath = string.IsNullOrEmpty(path) ? null : path;
            recordPlaylistId = playlistId;
            // Only a record found in storage counts as saved, so a default record is not written
            // by analysis while it is disabled.
            recordSaved = saved != null;
            songAnalysis = null;
            // A running analysis for the same path keeps its Running state, so the RequestAnalysis
            // below returns instead of starting a duplicate.
            if (analyzingPath == null || !string.Equals(analyzingPath, path, StringComparison.OrdinalIgnoreCase))
                analysisState = AnalysisState.Idle;
        }
        // 旧フィールド経路へ反映して再構成経由でコア配送に乗せる
        ApplyRecordToSettings();
        // キャッシュ済み解析があれば自動既定(edited のフィールドは侵さない)
        if (!string.IsNullOrEmpty(path) && new BeatGridCache(CacheDir).TryGet(path, out var cached))
        {
            // A cache hit only stores the analysis; the grid reaches the record through
            // OnAnalysisCompleted (the thread below reads the same cache) or ResetToAuto.
            lock (gate) { songAnalysis = cached; analysisState = AnalysisState.Done; }
        }
        if (record is { enabled: true } r && NeedsAnalysis(r))
            RequestAnalysis(force: false);
        RaiseChanged();
    }

    /// <summary>
    /// True when the record has no grid; ApplyGrid sets analyzerRev to 1, so records it has filled
    /// never meet the second clause.
    /// </summary>
    private static bool NeedsAnalysis(SongMetronome r) =>
        !r.HasGrid || (r.analyzerRev > 0 && r.analyzerRev < 1
                       && (!r.IsEdited("bpm") || !r.IsEdited("start")
                           || !r.IsEdited("meter")));

    /// <summary>現在のレコードを Settings へ反映する(レコードが無ければ off)。</summary>
    private static void ApplyRecordToSettings()
    {
        SongMetronome? r;
        string? path;
        lock (gate) { r = record; path = recordPath; }
        // With no record, the metronome is disabled and unbound, while BPM and the other values
        // are kept.
        if (r == null)
        {
            // 曲が無いときは off を明示(前の曲のメトロが残らないように)
            var off = Current with { Enabled = false, SongPath = null };
            Set(off);
            return;
        }
        // Values from the record pass through Set's sanitizing, so Settings can differ from the
        // record for out-of-range values.
        Set(new Settings(r.enabled, path, r.bpm, r.startSec, r.beatsPerBar, r.volume, r.selfOnly));
    }

    /// <summary>既存レコードを編集する(UI操作・実験送信から)。UI スレッドからの呼び出し前提。</summary>
    public static void Update(Action<SongMetronome> change, string? editedField = null, params string[] moreEdited)
    {
        SongMetronome? snapshot;
        lock (gate)
        {
            // With no record loaded, the change callback is not invoked at all.
            if (record == null) return;
            snapshot = record.Clone();
        }
        // The callback edits a private clone outside the lock, and the result replaces the record
        // afterwards.
        change(snapshot);
        // Edited marks stop later ApplyGrid calls from overwriting these fields, even when the
        // callback changed nothing.
        if (editedField != null) snapshot.MarkEdited(editedField);
        foreach (var f in moreEdited) snapshot.MarkEdited(f);
        snapshot = snapshot.Normalized();
        lock (gate)
        {
            record = snapshot;
            // Any edit marks the record as saved, so later analysis results are written back even
            // while it is disabled.
            recordSaved = true;
        }
        SaveRecord(snapshot);
        ApplyRecordToSettings();
        // Enabling a record that has no grid starts an analysis that uses the cache.
        if (snapshot.enabled && NeedsAnalysis(snapshot))
            RequestAnalysis(false);
        RaiseChanged();
    }

    /// <summary>edited を全解除して解析値を既定に戻す(未解析なら解析から)。</summary>
    public static void ResetToAuto()
    {
        BeatGridResult? cached;
        lock (gate) cached = songAnalysis;
        Update(r =>
        {
            // Clearing the marks lets ApplyGrid overwrite BPM, start and meter.
            r.edited = "";
            if (cached is { } c && c.HasGrid) ApplyGrid(r, c);
        });
        // Without a cached grid, the request uses force, so the thread skips the disk-cache
        // lookup.
        if (cached is not { HasGrid: true }) RequestAnalysis(force: true);
    }

    private static void ApplyGrid(SongMetronome r, BeatGridResult g)
    {
        // Example: the user edited bpm to 128 and the grid says 127.9; bpm stays 128 while start
        // and meter take the grid values.
        if (!r.IsEdited("bpm")) r.bpm = g.Bpm;
        if (!r.IsEdited("start")) r.startSec = g.StartSec;
        if (!r.IsEdited("meter")) r.beatsPerBar = Math.Clamp(g.BeatsPerBar, 1, 8);
        r.analyzerRev = 1;
    }

    private static void SaveRecord(SongMetronome r)
    {
        string? path, playlistId;
        lock (gate) { path = recordPath; playlistId = recordPlaylistId; }
        // Saving applies only to the current song's path.
        if (string.IsNullOrEmpty(path)) return;
        if (playlistId != null) PlaylistStore.Instance.SetMetronome(playlistId, path, r);
        // 曲単位の設定にも常時ミラーし、直近値も更新する
        var ps = AppSetting.Instance.playListSetting;
        // Always written to the per-song app settings as well, and the last-used values feed new
        // records in OnSongOpened.
        ps.SetMetronomeSong(path, r);
        ps.metronomeLastEnabled = r.enabled;
        ps.metronomeLastVolume = r.volume;
        ps.metronomeLastSelfOnly = r.selfOnly;
        AppSetting.RequestSave();
    }

    public static void RequestAnalysis(bool force)
    {
        string? path;
        int serial;
        lock (gate)
        {
            path = recordPath;
            // No-op for no song or a missing file, and for the same path while it is already
            // running, whatever force is.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            if (analysisState == AnalysisState.Running
                && string.Equals(analyzingPath, path, StringComparison.OrdinalIgnoreCase)) return;
            analysisState = AnalysisState.Running;
            analyzingPath = path;
            serial = ++analysisSerial;
        }
        RaiseChanged();
        var context = uiContext;
        var cacheDir = CacheDir;
        // A dedicated background thread with below-normal priority; it does not block process
        // exit.
        var thread = new System.Threading.Thread(() =>
        {
            BeatGridResult result;
            try
            {
                var cache = new BeatGridCache(cacheDir);
                if (force || !cache.TryGet(path, out result))
                {
                    result = BeatGridAnalyzerFile.Analyze(path, default);
                    // Only results with a grid are cached, so a failed song is analyzed again on
                    // the next request.
                    if (result.HasGrid) cache.Put(path, result);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("BgmMetronome", "beat grid analysis failed: " + path, ex);
                // An exception becomes a result without a grid, which leaves the state Failed.
                result = BeatGridResult.None(0, "exception: " + ex.Message);
            }
            // Without a captured UI context, completion runs on this worker thread.
            if (context != null) context.Post(_ => OnAnalysisCompleted(path, serial, result), null);
            else OnAnalysisCompleted(path, serial, result);
        })
        { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "BgmMetronome.Analyze" };
        thread.Start();
    }

    private static void OnAnalysisCompleted(string path, int serial, BeatGridResult result)
    {
        bool applyNow;
        SongMetronome? toApply;
        lock (gate)
        {
            if (serial != analysisSerial) return;       // 曲が切り替わって古い解析: 捨てる(キャッシュには既に保存済み)
            analyzingPath = null;
            lastAnalysis = result;
            lastAnalysisPath = path;
            // A matching serial can still belong to another song, because OnSongOpened does not
            // bump it; then only lastAnalysis changes and the record is left alone.
            applyNow = string.Equals(recordPath, path, StringComparison.OrdinalIgnoreCase);
            if (applyNow)
            {
                songAnalysis = result;
                analysisState = result.HasGrid ? AnalysisState.Done : AnalysisState.Failed;
            }
            // The clone lets ApplyGrid run outside the lock.
            toApply = record?.Clone();
        }
        if (applyNow && toApply != null && result.HasGrid)
        {
            ApplyGrid(toApply, result);
            lock (gate) record = toApply.Normalized();
            // 無効かつ未保存のレコードは自動保存しない(有効か保存済みのレコードだけ書き戻す)。
            bool shouldSave;
            lock (gate) shouldSave = toApply.enabled || recordSaved;
            if (shouldSave)
            {
                lock (gate) recordSaved = true;
                SaveRecord(toApply);
            }
            ApplyRecordToSettings();
        }
        RaiseChanged();
    }

    // ---------------- グリッド微調整操作 ----------------
    // 導出値は常に Normalized() 済みのレコードへ保存する。グリッドが無ければ何もしない。

    /// <summary>今のグリッド表示 BPM を factor 倍(0.98 等)。</summary>
    public static void ScaleBpm(double factor)
    {
        Update(r =>
        {
            // Example: 120 * 0.98 = 117.6; the "bpm" mark is set even when there is no grid.
            if (r.HasGrid) r.bpm = Math.Clamp(r.bpm * factor, MinBpm, MaxBpm);
        }, "bpm");
    }

    /// <summary>グリッドを拍単位でシフト。負になったら小節単位で戻して負開始を防ぐ。</summary>
    public static void ShiftStartBeats(double beats)
    {
        Update(r =>
        {
            if (!r.HasGrid) return;
            double beat = 60.0 / r.bpm;
            // Example: at 120 BPM the beat is 0.5 s; start 0.2 shifted by -1 beat gives -0.3, and
            // one 4-beat bar (2.0 s) is added, giving 1.7.
            double s = r.startSec + beats * beat;
            while (s < 0) s += beat * r.beatsPerBar;
            r.startSec = s;
        }, "start");
    }

    public static void NudgeStartSeconds(double seconds)
    {
        // Clamped at 0, unlike ShiftStartBeats, which moves back by whole bars.
        Update(r => { if (r.HasGrid) r.startSec = Math.Max(0, r.startSec + seconds); }, "start");
    }

    /// <summary>今の伴奏位置を小節頭にする(audibleSongSec = 現在の可聴位置)。</summary>
    public static void MakeDownbeatAt(double audibleSongSec)
    {
        Update(r =>
        {
            if (!r.HasGrid) return;
            double beat = 60.0 / r.bpm;
            // Example: 120 BPM, start 0.2, 4 beats, audible 3.1 gives 2.9 / 0.5 = 5.8, which
            // rounds to 6, so phase 2 and start becomes 1.2; adding beatsPerBar before the second
            // modulo keeps phase non-negative when the position is before the start.
            int phase = (int)(((long)Math.Round((audibleSongSec - r.startSec) / beat) % r.beatsPerBar + r.beatsPerBar) % r.beatsPerBar);
            r.startSec += phase * beat;
            // 拍0を、0 以上かつ実曲頭の 1/4 拍手前以降で最も早い小節頭まで戻す。
            double bar = beat * r.beatsPerBar;
            // Example: start 5.2 with a 2.0 s bar and music start 0 steps to 3.2, then 1.2, then
            // stops; the music start is read under the lock on each pass.
            while (r.startSec - bar >= 0 && r.startSec - bar >= lastAnalysisMusicStart() - beat / 4.0)
                r.startSec -= bar;
        }, "start");
    }

    /// <summary>解析済みなら実曲頭。無解析なら 0(グリッド無しでは行き先が決まらない)。</summary>
    private static double lastAnalysisMusicStart()
    {
        // With no analyzed grid this returns 0, so the loop above is bounded only by 0.
        lock (gate) return songAnalysis is { } a && a.HasGrid ? a.MusicStartSec : 0;
    }
}
