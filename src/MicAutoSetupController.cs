/*
 * Runs the automatic microphone setup. It checks that the native audio path is live, then records
 * four timed steps (silence, settle, speech, loudest singing) through MicAutoSetupCapture on a
 * background task. It hands that recording to MicAutoSetupPlanner and keeps the planned
 * before/after values for preview. All mutable state sits behind one lock: the UI reads it through
 * the Status snapshot, and Changed is raised after each transition. The phase moves Preparing,
 * Measuring, Analyzing, then Ready or Failed, and Apply, Cancel or Dismiss bring it back to Idle.
 * While measuring, static flags tell other code to stop sending and to use a forced
 * noise-suppressor setting; EndMeasuring clears both.
 */
using PribeZa.NativeBridge;
using Microsoft.UI.Dispatching;
using System.Globalization;

namespace PribeZa;

/// <summary>
/// マイクの質を自動であわせる仕事の親玉。
///
/// おまかせさんのキャプチャを借り、録る・読む・決める・書くをやります
/// (仕様書を書いてから定数に触れること)。
/// </summary>
public sealed class MicAutoSetupController
{
    /// <summary>
    /// The one shared instance; the send and noise-suppressor flags below are static as well, and
    /// Start refuses a new run while one is busy.
    /// </summary>
    public static MicAutoSetupController Instance { get; } = new();

    // ===== 録るはんい (秒) =====

    /// <summary>静けさを聞く長さ。長いほど雑音の床の値が安定する</summary>
    public const double SilenceSeconds = 5;
    /// <summary>なにもせず整えを見る長さ。天井は最後の 0.5 秒</summary>
    public const double SettleSeconds = 1;
    /// <summary>話し声の長さ</summary>
    public const double SpeechSeconds = 10;
    /// <summary>いちばん大きく歌う長さ</summary>
    public const double SingSeconds = 15;

    // ===== 段の状態 =====

    private readonly object gate = new();
    /// <summary>
    /// Read and written only under gate, like every instance field below.
    /// </summary>
    private MicAutoSetupPhase phase;
    /// <summary>
    /// Null outside Measuring.
    /// </summary>
    private MicAutoSetupStep? step;
    /// <summary>
    /// Length of the current step in seconds; stepElapsed is clamped to it by RecordStepAsync for
    /// progress display.
    /// </summary>
    private double stepSeconds;
    private double stepElapsed;
    private string prompt = "";
    /// <summary>
    /// Why the previous try of the current step is being redone; empty on a first try.
    /// </summary>
    private string issue = "";
    /// <summary>
    /// One-based try number of the current step, at most MaxAttempts.
    /// </summary>
    private int attempt;
    private MicAutoSetupStyle style;
    private MicAutoSetupResult? result;
    private string error = "";
    /// <summary>
    /// Whether the preview currently writes the merged values (true) or Before (false).
    /// </summary>
    private bool previewAfter = true;
    /// <summary>
    /// Stages whose planned values are merged in; stages found hand-edited start out excluded.
    /// </summary>
    private HashSet<MicAutoSetupStage> adopted = new();
    /// <summary>
    /// Stages DetectHandEdited found changed by hand, kept for display.
    /// </summary>
    private HashSet<MicAutoSetupStage> handEdited = new();
    /// <summary>
    /// Token of the current run; Cancel signals it and Start replaces it.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// When not null, the raw recording is written to this folder after the Sing step.
    /// </summary>
    private string? saveRecordingTo;

    /// <summary>測っている間 true。チャットの送信はここも見る</summary>
    public static bool SuppressSend => suppressSend;
    /// <summary>
    /// Volatile so the sending thread sees the change without taking gate.
    /// </summary>
    private static volatile bool suppressSend;

    /// <summary>測っている間だけ ON/OFF を試させる上書き</summary>
    public static bool TryGetNoiseSuppressorOverride(out bool enabled, out float reductionDb)
    {
        // RunAsync writes the strength and the switch before setting the active flag, so a caller
        // that gets true sees the values meant for this run.
        enabled = nsOverrideEnabled;
        reductionDb = Volatile.Read(ref nsOverrideDb);
        return nsOverrideActive;
    }
    private static volatile bool nsOverrideActive;
    private static volatile bool nsOverrideEnabled;
    /// <summary>
    /// Accessed only through Volatile.Read and Volatile.Write.
    /// </summary>
    private static float nsOverrideDb;

    /// <summary>
    /// Tries per step before it fails; RecordStepAsync accepts some issues earlier or at the last
    /// try.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>おまかせさんで読んでも、話してもらってもらう文</summary>
    public const string ReadingText =
        "さくらの咲く坂道を、ささやくように歩いていく。\n" +
        "ぱたぱたと走る足音と、とおくで鳴る鐘の音。\n" +
        "きょうも元気に、あたらしい歌をうたおう。";

    /// <summary>
    /// Raised on whichever thread changed state, including the background run, so handlers touching
    /// the UI must move to its thread themselves; their exceptions are logged and swallowed.
    /// </summary>
    public event Action? Changed;

    public MicAutoSetupStatus Status
    {
        get
        {
            // The adopted and hand-edited sets are copied with ToArray, so a snapshot does not
            // follow later changes.
            lock (gate) return new MicAutoSetupStatus(phase, step, stepSeconds, stepElapsed,
                prompt, issue, attempt, style, result, error, previewAfter,
                adopted.ToArray(), handEdited.ToArray());
        }
    }

    public bool IsBusy
    {
        get
        {
            // Ready, Failed and Idle all count as not busy.
            lock (gate)
                return phase is MicAutoSetupPhase.Preparing or MicAutoSetupPhase.Measuring
                    or MicAutoSetupPhase.Analyzing;
        }
    }

    /// <summary>
    /// Requires an active native monitor and a core that offers the noise suppressor, because a run
    /// forces that suppressor on or off.
    /// </summary>
    public static bool IsAvailable(out string reason)
    {
        var asio = AsioManager.InstanceOrNull;
        var core = asio?.NativeCore;
        if (asio == null || core == null || !asio.IsNativeMonitorActive)
        {
            reason = "音声が開始されていないか、ネイティブの音声経路を使っていないため使えません";
            return false;
        }
        if (!core.NoiseSuppressorAvailable)
        {
            reason = "音声コアが古いため使えません";
            return false;
        }
        reason = "";
        return true;
    }

    // ===== 入口と出口 =====

    /// <summary>
    /// 録りを始めます。戻り値が false なら <paramref name="why"/> に言い訳が入ります。
    /// <paramref name="muteSend"/> が true なら描く間は送信を止める (みんなの声を混ぜない)
    /// </summary>
    public bool Start(MicAutoSetupStyle style, bool muteSend, out string why, string? saveTo = null)
    {
        // On false, why already holds the reason from IsAvailable.
        if (!IsAvailable(out why)) return false;
        lock (gate)
        {
            if (phase is MicAutoSetupPhase.Preparing or MicAutoSetupPhase.Measuring
                or MicAutoSetupPhase.Analyzing)
            {
                why = "すでに測っています";
                return false;
            }
        }
        // 出し終えていた結果は捨てる (描き直したのと同じ)
        if (Status.Phase == MicAutoSetupPhase.Ready) Cancel();
        var core = AsioManager.InstanceOrNull!.NativeCore!;
        // Falls back to the configured rate when the core reports zero or less.
        int sampleRate = core.SampleRate > 0 ? core.SampleRate : AppSetting.Instance.asioSetting.sampleRate;
        // Channel count and block size are kept at least 1.
        int channels = Math.Max(1, core.CaptureChannels);
        int block = Math.Max(1, core.FramesPerBuffer);
        // A failure to stop BGM is only logged; measuring goes on.
        try { if (BgmPlayer.Instance.IsPlaying) BgmPlayer.Instance.Stop(); }
        catch (Exception ex) { AppLog.Warn("MicAutoSetup", "BGM を止められませんでした", ex); }
        var token = new CancellationTokenSource();
        // Token swap and full state reset happen in one locked block, so Status never mixes the
        // old run with the new one.
        lock (gate)
        {
            cts = token;
            this.style = style;
            phase = MicAutoSetupPhase.Preparing;
            step = null;
            prompt = "準備しています…";
            issue = error = "";
            attempt = 0;
            result = null;
            adopted = new();
            handEdited = new();
            saveRecordingTo = saveTo;
        }
        // Set after the state reset and before capture begins.
        suppressSend = muteSend;
        // One length per step, in Silence, Settle, Speech, Sing order, each one second longer than
        // the step constant: 6, 2, 11 and 16 seconds.
        MicAutoSetupCapture.Begin(sampleRate, channels, new double[]
        {
            SilenceSeconds + 1, SettleSeconds + 1, SpeechSeconds + 1, SingSeconds + 1,
        });
        AppLog.Info("MicAutoSetup",
            $"開始 ({MicAutoSetupValues.StyleLabel(style)}、{sampleRate} Hz、{channels} ch、送信を止める {muteSend})");
        RaiseChanged();
        // Current values are read on the calling thread before the task starts; the planner and
        // DetectHandEdited compare against this copy.
        var current = ReadCurrent();
        // Not awaited; RunAsync catches its own exceptions and reports through Fail.
        _ = Task.Run(() => RunAsync(sampleRate, channels, block, style, current, token.Token));
        return true;
    }

    /// <summary>
    /// Can be called in any phase and always ends in Idle.
    /// </summary>
    public void Cancel()
    {
        MicAutoSetupResult? r;
        MicAutoSetupPhase p;
        lock (gate)
        {
            p = phase;
            r = result;
            // Signalled under gate; RunAsync checks the token under the same lock before
            // publishing, so a run that has not yet published cannot turn Ready afterwards.
            cts?.Cancel();
        }
        // Releases capture, the send block and the suppressor override even if nothing was
        // measuring.
        EndMeasuring();
        // 出し終えていた結果はもどします
        if (p == MicAutoSetupPhase.Ready && r != null) WriteValues(r.Before, persist: true);
        lock (gate)
        {
            phase = MicAutoSetupPhase.Idle;
            step = null;
            result = null;
            prompt = issue = error = "";
        }
        AppLog.Info("MicAutoSetup", "やめました");
        RaiseChanged();
    }

    // ===== 結果を見せるあいだ =====

    /// <summary>試して比べる (自動でオン)。true でもどに、false で整えたあとに戻します</summary>
    public void SetPreview(bool after)
    {
        MicAutoSetupResult? r;
        lock (gate)
        {
            // Ignored outside Ready.
            if (phase != MicAutoSetupPhase.Ready || result == null) return;
            previewAfter = after;
            r = result;
        }
        // persist false: the engine and in-memory settings change, but nothing is saved.
        WriteValues(after ? Merged(r) : r.Before, persist: false);
        RaiseChanged();
    }

    /// <summary>段ごとに採る / 採らない。表のすうちをいじったときはその段は採りません</summary>
    public void SetAdopted(MicAutoSetupStage stage, bool on)
    {
        MicAutoSetupResult? r;
        bool preview;
        lock (gate)
        {
            if (phase != MicAutoSetupPhase.Ready || result == null) return;
            // In the Before view only the set changes; values are rewritten only while previewing
            // after.
            if (on) adopted.Add(stage); else adopted.Remove(stage);
            r = result;
            preview = previewAfter;
        }
        if (preview) WriteValues(Merged(r), persist: false);
        RaiseChanged();
    }

    /// <summary>
    /// 今の見え方に取りこみます。<paramref name="only"/> を渡した側には渡した段だけを採ります
    /// (HOMEのボタンはマイク丸ごと・外国人タブは声だけ)
    /// </summary>
    public bool Apply(IReadOnlyCollection<MicAutoSetupStage>? only = null)
    {
        MicAutoSetupResult r;
        HashSet<MicAutoSetupStage> take;
        lock (gate)
        {
            if (phase != MicAutoSetupPhase.Ready || result == null) return false;
            r = result;
            // Replaces the adopted set wholesale: Apply with only Eq takes Eq alone, even if other
            // stages were adopted.
            if (only != null) adopted = new(only);
            // Copied under the lock so the merge and the record below use one stable set.
            take = new(adopted);
        }
        var merged = MicAutoSetupValues.Merge(r.Before, r.After, take);
        var m = r.Metrics;
        // Stored in session settings: before lets Revert restore, and after is what
        // DetectHandEdited later treats as not hand-edited.
        AppSetting.Instance.sessionSetting.micAutoSetup = new MicAutoSetupRecord
        {
            appliedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            style = (int)r.Style,
            before = r.Before.Clone(),
            after = merged,
            skippedStages = string.Join(",", MicAutoSetupValues.AllStages.Where(s => !take.Contains(s))),
            noiseFloorDryDb = (float)m.NoiseFloorDryDb,
            l10Db = (float)m.L10,
            l50Db = (float)m.L50,
            l95Db = (float)m.L95,
            f0LowHz = (float)m.F0LowHz,
            sibilanceDb = (float)m.SibilanceDb,
            outputL50Db = (float)r.Verify.OutputL50Db,
        };
        // persist true also saves the record just stored.
        WriteValues(merged, persist: true);
        lock (gate)
        {
            phase = MicAutoSetupPhase.Idle;
            result = null;
            step = null;
        }
        AppLog.Info("MicAutoSetup", "適用 (採った段: " + string.Join(",", take) + ")");
        RaiseChanged();
        return true;
    }

    /// <summary>さっき適用したことを、使われる前なら戻します。戻したら true</summary>
    public static bool Revert()
    {
        var applied = AppSetting.Instance.sessionSetting.micAutoSetup;
        var before = applied?.before;
        // Returns false when nothing was applied or the record has no before values.
        if (before == null) return false;
        // Written without saving, then the record is cleared and settings are saved once, so the
        // file gets both the old values and no record; save errors are ignored.
        WriteValues(before, persist: false);
        AppSetting.Instance.sessionSetting.micAutoSetup = null;
        try { AppSetting.Instance.Save(); } catch { }
        AppLog.Info("MicAutoSetup", "元に戻しました");
        // Static, so it raises Changed through the shared instance.
        Instance.RaiseChanged();
        return true;
    }

    /// <summary>
    /// WAV を録り直さず、読み取った録音を明示的に渡して結果だけ表示します。
    /// 手調整の心配だけを別名の設定で見て、実行中なら何もしません。
    /// </summary>
    internal bool LoadResultForTest(MicAutoSetupResult result)
    {
        // Aborted results and running measurements are refused.
        if (result.Aborted || IsBusy) return false;
        if (Status.Phase == MicAutoSetupPhase.Ready) Cancel();
        // Hand edits are judged against result.Before, not the live values.
        var hand = DetectHandEdited(result.Before);
        lock (gate)
        {
            style = result.Style;
            this.result = result;
            handEdited = hand;
            // Same default as a real run: changed stages minus hand-edited ones.
            adopted = new(result.Changes
                .Where(c => c.Changed && !hand.Contains(c.Stage))
                .Select(c => c.Stage));
            previewAfter = true;
            phase = MicAutoSetupPhase.Ready;
            step = null;
            prompt = issue = error = "";
        }
        // Writes the merged values at once, as a finished run does.
        SetPreview(true);
        RaiseChanged();
        return true;
    }

    /// <summary>失敗の画面を閉じる</summary>
    public void Dismiss()
    {
        lock (gate)
        {
            // Only leaves Failed; other phases are untouched.
            if (phase != MicAutoSetupPhase.Failed) return;
            phase = MicAutoSetupPhase.Idle;
            error = issue = prompt = "";
        }
        RaiseChanged();
    }

    // ===== 録り =====

    private async Task RunAsync(int sampleRate, int channels, int block, MicAutoSetupStyle style,
        MicAutoSetupValues current, CancellationToken ct)
    {
        try
        {
            // 入力が届くのを待つ (動作確認はリース下でしか録れない)
            var waitUntil = DateTime.UtcNow.AddSeconds(3);
            // Polls every 50 ms for the first captured block and fails after 3 seconds;
            // cancellation throws from Task.Delay and ends quietly below.
            while (MicAutoSetupCapture.FedBlocks == 0)
            {
                if (DateTime.UtcNow > waitUntil)
                {
                    Fail("マイクの音が届いていません。音声が開始されているか確かめてください");
                    return;
                }
                await Task.Delay(50, ct);
            }

            // Collects every step through rec.Set, for the planner and for SaveRecording.
            var rec = new MicAutoSetupRecording
            {
                SampleRate = sampleRate,
                Channels = channels,
                BlockFrames = block,
            };

            // 1. 静けさ
            var silence = await RecordStepAsync(MicAutoSetupStep.Silence, SilenceSeconds,
                "静かにしてください", rec, double.NaN, double.NaN, ct);
            // Null means Fail has already run.
            if (silence == null) return;
            // Floor is the median per-frame RMS level of the unprocessed mono mix, so a few loud
            // frames barely move it.
            double floorDb = MicAutoSetupDsp.Median(
                MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Mono(rec.Dry[0], rec.DryFrames[0], channels), sampleRate));

            // ノイズ除去の入りは、静けさの雑音の床から決める。
            // 置かれている設定がどれでも、開くか迷いません。
            // 上書きは「その段を聞く前」から効かせます (キャプチャは録り始めからタップを埋めている)。
            // 出音の整えは送信に使わないのでここでは触れません。
            var (nsOn, nsStrength) = MicAutoSetupPlanner.DecideNoiseSuppressor(floorDb,
                current.nsEnabled, current.nsStrength);
            // Strength and switch are written before the active flag; see
            // TryGetNoiseSuppressorOverride.
            Volatile.Write(ref nsOverrideDb, MicAutoSetupValues.NsReductionDb(nsStrength));
            nsOverrideEnabled = nsOn;
            nsOverrideActive = true;
            // Records what the tap heard, for the planner and the saved tap_ns.txt.
            rec.TapNsKnown = true;
            rec.TapNsEnabled = nsOn;
            rec.TapNsStrength = nsStrength;
            // 読み込みは送信スレッドの次の入口で終わっているはずなので、すぐに片付く
            AsioManager.TryPushNativeSettings();
            // The suppressor relearns only when it is switched on.
            if (nsOn) AsioManager.InstanceOrNull?.NativeCore?.RelearnNoiseSuppressor();
            AppLog.Info("MicAutoSetup",
                $"雑音の床 {floorDb:0.0} dBFS → ノイズ除去 {(nsOn ? $"ON ({nsStrength})" : "OFF")}");

            // 2. なにもしない1秒 (送る側が CPU にゆとりがあっても画面は出さない)
            var settle = await RecordStepAsync(MicAutoSetupStep.Settle, SettleSeconds,
                "そのまま静かに… 雑音を聞いています", rec, double.NaN, double.NaN, ct);
            if (settle == null) return;
            // The settle step's floor, heard through the tap with the override in place, is the
            // reference for the next two checks.
            double tapFloor = settle.FloorDb;

            // 3. 話し声
            var speech = await RecordStepAsync(MicAutoSetupStep.Speech, SpeechSeconds,
                "この文を読んでください", rec, tapFloor, double.NaN, ct);
            if (speech == null) return;

            // 4. 歌う
            var sing = await RecordStepAsync(MicAutoSetupStep.Sing, SingSeconds,
                "いちばん大きく歌ってください (サビのつもりで)", rec, tapFloor, speech.P95Db, ct);
            if (sing == null) return;

            // Capture, send block and override are released before analysis, and the recording is
            // saved only after all four steps.
            EndMeasuring();
            if (saveRecordingTo != null) SaveRecording(rec, saveRecordingTo);

            // 5. 決める
            SetState(MicAutoSetupPhase.Analyzing, null, 0, 0, "決めています…", "");
            // Planning runs on another task; the token only stops it from starting, so
            // cancellation is checked again right after.
            var r = await Task.Run(() => MicAutoSetupPlanner.Plan(rec, current, style, NativeNoiseSuppressor), ct);
            ct.ThrowIfCancellationRequested();
            if (r.Aborted)
            {
                Fail(r.AbortReason); return;
            }
            // Compared against the values read when the run started.
            var hand = DetectHandEdited(current);
            var a = new HashSet<MicAutoSetupStage>(r.Changes
                .Where(c => c.Changed && !hand.Contains(c.Stage)).Select(c => c.Stage));
            // 手を入れた段があるなら、丸めよりその段を優先します (仕様の15.16)
            lock (gate)
            {
                if (ct.IsCancellationRequested) return;
                result = r;
                handEdited = hand;
                adopted = a;
                previewAfter = true;
                phase = MicAutoSetupPhase.Ready;
                step = null;
                prompt = "";
            }
            AppLog.Info("MicAutoSetup",
                $"決めました: 変える段 {string.Join(",", r.Changes.Where(c => c.Changed).Select(c => c.Stage))}、" +
                $"大きさ {r.Verify.OutputL50Db:0.0} dB、外れ {r.Verify.Failed.Count}");
            // The preview is written from the UI thread, and only if the result is still Ready
            // when the queued call runs.
            App.MainDispatcherQueue?.TryEnqueue(() =>
            {
                // 画面を出したあともおまかせさんを描きかえし続けます (BGM・ノイズ除去を想定)
                if (Status.Phase == MicAutoSetupPhase.Ready) SetPreview(true);
            });
            RaiseChanged();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn("MicAutoSetup", "おまかせ調整で例外", ex);
            // Any other exception becomes a Failed phase showing its message.
            Fail("うまく決められませんでした (" + ex.Message + ")");
        }
    }

    private async Task<MicAutoSetupPlanner.StepCheck?> RecordStepAsync(MicAutoSetupStep st,
        double seconds, string text, MicAutoSetupRecording rec, double tapFloor, double speechP95,
        CancellationToken ct)
    {
        // The step's enum value is also its capture slot index.
        int idx = (int)st;
        // Each pass is one try; the loop ends only through return.
        for (int tryNo = 1; ; tryNo++)
        {
            lock (gate) attempt = tryNo;
            // A retry shows the issue stored by the previous try.
            SetState(MicAutoSetupPhase.Measuring, st, seconds, 0, text, tryNo > 1 ? issue : "");
            MicAutoSetupCapture.SetStep(idx);
            var started = DateTime.UtcNow;
            // Stall check: if the tap frame count stops growing for more than 1.5 seconds, the
            // step fails.
            int lastFrames = 0;
            var lastGrow = DateTime.UtcNow;
            while (true)
            {
                // Ticks every 100 ms; progress is clamped to the step length, and the step ends
                // once elapsed time reaches it.
                await Task.Delay(100, ct);
                double el = (DateTime.UtcNow - started).TotalSeconds;
                int frames = MicAutoSetupCapture.CurrentTapFrames(idx);
                if (frames != lastFrames)
                {
                    lastFrames = frames;
                    lastGrow = DateTime.UtcNow;
                }
                else if ((DateTime.UtcNow - lastGrow).TotalSeconds > 1.5)
                {
                    // 入力が止まった (WASAPI の占有が外れた・デバイスが切れた) のに描いている
                    Fail("マイクの音が途中で止まりました。もう一度測ってください");
                    return null;
                }
                lock (gate) stepElapsed = Math.Min(seconds, el);
                RaiseChanged();
                if (el >= seconds) break;
            }
            // Capture stops feeding this step before the snapshot is taken.
            MicAutoSetupCapture.SetStep(-1);
            await Task.Delay(60, ct);
            var (dry, dryFrames, tap, tapFrames) = MicAutoSetupCapture.Snapshot(idx);
            rec.Set(st, dry, dryFrames, tap, tapFrames);
            // Checks both the unprocessed and the tapped signal against the floor and speech level
            // given.
            var check = MicAutoSetupPlanner.CheckStep(st, dry, dryFrames, tap, tapFrames,
                rec.Channels, rec.SampleRate, tapFloor, speechP95);
            if (check.Issue == MicAutoSetupStepIssue.Clipped)
            {
                // 作り直しでは直らない。正直に言って打ち切る (仕様の15.18)
                Fail(MicAutoSetupPlanner.DescribeIssue(check.Issue));
                return null;
            }
            // Example: NotLouder on try 1 retries, and on try 2 it is accepted.
            if (check.Issue == MicAutoSetupStepIssue.None
                || (check.Issue == MicAutoSetupStepIssue.NotLouder && tryNo >= 2))
            {
                // 少し小さいだけなら2回目からはそのまま進む
                return check;
            }
            // Last try: VoiceInSilence is still returned, TooShort gets its own message, and any
            // other issue fails with its description.
            if (tryNo >= MaxAttempts)
            {
                // 騒がしい映像を、無音だったふりには変えない
                if (check.Issue == MicAutoSetupStepIssue.VoiceInSilence) return check;
                Fail(check.Issue == MicAutoSetupStepIssue.TooShort
                    ? "声が十分に録れませんでした。マイクが選ばれているか・入力の音量を確かめて、もう一度測ってください"
                    : MicAutoSetupPlanner.DescribeIssue(check.Issue));
                return null;
            }
            // Shown by SetState on the next try.
            lock (gate) issue = MicAutoSetupPlanner.DescribeIssue(check.Issue);
            AppLog.Info("MicAutoSetup",
                $"{st} を録り直します ({check.Issue}、声 {check.VoicedSec:0.0} 秒)");
        }
    }

    /// <summary>
    /// Sets all display fields together and raises Changed; attempt is left alone.
    /// </summary>
    private void SetState(MicAutoSetupPhase p, MicAutoSetupStep? s, double sec, double el,
        string text, string iss)
    {
        lock (gate)
        {
            phase = p;
            step = s;
            stepSeconds = sec;
            stepElapsed = el;
            prompt = text;
            issue = iss;
        }
        RaiseChanged();
    }

    private void Fail(string message)
    {
        // Releases capture and overrides before the failure is shown; result is left as it was.
        EndMeasuring();
        lock (gate)
        {
            phase = MicAutoSetupPhase.Failed;
            step = null;
            error = message;
            prompt = "";
        }
        AppLog.Info("MicAutoSetup", "失敗: " + message);
        RaiseChanged();
    }

    /// <summary>
    /// Static because it only touches static state and the capture.
    /// </summary>
    private static void EndMeasuring()
    {
        MicAutoSetupCapture.End();
        bool wasActive = nsOverrideActive;
        nsOverrideActive = false;
        suppressSend = false;
        // 送信の状態を返します (送信スレッドの次の入口で読まれる)
        if (wasActive) AsioManager.TryPushNativeSettings();
    }

    private void RaiseChanged()
    {
        // A throwing subscriber cannot abort a run or a state change.
        try { Changed?.Invoke(); }
        catch (Exception ex) { AppLog.Warn("MicAutoSetup", "表示の更新で例外", ex); }
    }

    private MicAutoSetupValues Merged(MicAutoSetupResult r)
    {
        // Locked because Apply and SetAdopted may replace adopted at the same time.
        lock (gate) return MicAutoSetupValues.Merge(r.Before, r.After, adopted);
    }

    // ===== 読む・書く =====

    public static MicAutoSetupValues ReadCurrent()
    {
        // Strip values plus mic volume and noise-suppressor settings from the session.
        var ss = AppSetting.Instance.sessionSetting;
        var v = FromStrip(ss.micChannelStrip);
        v.micVolume = ss.micVolume;
        v.nsEnabled = ss.micNoiseSuppressor.enabled;
        v.nsStrength = ss.micNoiseSuppressor.strength;
        return v;
    }

    /// <summary>
    /// A field-by-field copy; a strip field missing here and in WriteValues is neither read nor
    /// written by setup.
    /// </summary>
    private static MicAutoSetupValues FromStrip(AppSetting.SessionSetting.PeerChannelStrip st) => new()
    {
        eqEnabled = st.eqEnabled, hpfHz = st.hpfHz,
        lowGainDb = st.lowGainDb, lowFreqHz = st.lowFreqHz,
        mid1GainDb = st.mid1GainDb, mid1FreqHz = st.mid1FreqHz, mid1Q = st.mid1Q,
        mid2GainDb = st.mid2GainDb, mid2FreqHz = st.mid2FreqHz, mid2Q = st.mid2Q,
        highGainDb = st.highGainDb, highFreqHz = st.highFreqHz,
        gateEnabled = st.gateEnabled, gateThresholdDb = st.gateThresholdDb,
        gateRangeDb = st.gateRangeDb, gateAttackMs = st.gateAttackMs,
        gateHoldMs = st.gateHoldMs, gateReleaseMs = st.gateReleaseMs,
        gateHysteresisDb = st.gateHysteresisDb,
        enhancerEnabled = st.enhancerEnabled, enhancerFreqHz = st.enhancerFreqHz,
        enhancerAmount = st.enhancerAmount, enhancerCharacter = st.enhancerCharacter,
        deEsserEnabled = st.deEsserEnabled, deEsserFreqHz = st.deEsserFreqHz,
        deEsserThresholdDb = st.deEsserThresholdDb, deEsserRatio = st.deEsserRatio,
        deEsserAttackMs = st.deEsserAttackMs, deEsserReleaseMs = st.deEsserReleaseMs,
        deEsserRangeDb = st.deEsserRangeDb,
        compEnabled = st.compEnabled, compThresholdDb = st.compThresholdDb,
        compRatio = st.compRatio, compAttackMs = st.compAttackMs,
        compReleaseMs = st.compReleaseMs, compKneeDb = st.compKneeDb,
        compMakeupDb = st.compMakeupDb,
        limiterEnabled = st.limiterEnabled, limiterCeilingDb = st.limiterCeilingDb,
        limiterAttackMs = st.limiterAttackMs, limiterReleaseMs = st.limiterReleaseMs,
    };

    /// <summary>値を書きます (送る火と、音色/状態の記録)。録音の目的では共通部品を使わない直書きです</summary>
    public static void WriteValues(MicAutoSetupValues v, bool persist)
    {
        // Writes strip, suppressor and volume into AppSetting, then pushes them to the engine and
        // the UI.
        var app = AppSetting.Instance;
        var s = app.sessionSetting;
        var st = s.micChannelStrip;
        st.eqEnabled = v.eqEnabled; st.hpfHz = v.hpfHz;
        st.lowGainDb = v.lowGainDb; st.lowFreqHz = v.lowFreqHz;
        st.mid1GainDb = v.mid1GainDb; st.mid1FreqHz = v.mid1FreqHz; st.mid1Q = v.mid1Q;
        st.mid2GainDb = v.mid2GainDb; st.mid2FreqHz = v.mid2FreqHz; st.mid2Q = v.mid2Q;
        st.highGainDb = v.highGainDb; st.highFreqHz = v.highFreqHz;
        st.gateEnabled = v.gateEnabled; st.gateThresholdDb = v.gateThresholdDb;
        st.gateRangeDb = v.gateRangeDb; st.gateAttackMs = v.gateAttackMs;
        st.gateHoldMs = v.gateHoldMs; st.gateReleaseMs = v.gateReleaseMs;
        st.gateHysteresisDb = v.gateHysteresisDb;
        st.enhancerEnabled = v.enhancerEnabled; st.enhancerFreqHz = v.enhancerFreqHz;
        st.enhancerAmount = v.enhancerAmount; st.enhancerCharacter = v.enhancerCharacter;
        st.deEsserEnabled = v.deEsserEnabled; st.deEsserFreqHz = v.deEsserFreqHz;
        st.deEsserThresholdDb = v.deEsserThresholdDb; st.deEsserRatio = v.deEsserRatio;
        st.deEsserAttackMs = v.deEsserAttackMs; st.deEsserReleaseMs = v.deEsserReleaseMs;
        st.deEsserRangeDb = v.deEsserRangeDb;
        st.compEnabled = v.compEnabled; st.compThresholdDb = v.compThresholdDb;
        st.compRatio = v.compRatio; st.compAttackMs = v.compAttackMs;
        st.compReleaseMs = v.compReleaseMs; st.compKneeDb = v.compKneeDb;
        st.compMakeupDb = v.compMakeupDb;
        st.limiterEnabled = v.limiterEnabled; st.limiterCeilingDb = v.limiterCeilingDb;
        st.limiterAttackMs = v.limiterAttackMs; st.limiterReleaseMs = v.limiterReleaseMs;
        s.micNoiseSuppressor.enabled = v.nsEnabled;
        // Strength is clamped to 0..2, so 3 becomes 2.
        s.micNoiseSuppressor.strength = Math.Clamp(v.nsStrength, 0, 2);

        // Clamped to 0..MaxFaderLinear, then written to settings, the session, the "mic" stream
        // when it exists, and the native broadcast mixer.
        float volume = Math.Clamp(v.micVolume, 0f, (float)MeterMath.MaxFaderLinear);
        s.micVolume = volume;
        var session = SessionManager.Instance;
        session.MicVolume = volume;
        var micStream = session.SendAudioMixer?.GetStream("mic");
        if (micStream != null) micStream.Volume = volume;
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();

        // Pushes the strip and reverb buses from the settings just written.
        ChannelStripSettings.ApplySelf(app);
        ChannelStripSettings.ApplyReverbBuses(app);
        // Only writes the engine and memory unless persist is set; save errors are ignored.
        if (persist)
        {
            try { app.Save(); } catch { }
        }
        // 画面を出していれば、音の手触りが変わったことを見せます (HOMEのボタンはこの部屋でだけ)
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
        {
            room.RefreshSelfStripUi();
            room.RefreshMicVolumeUi();
        }
        ChannelStripWindow.RefreshOpenWindows(ChannelStripWindow.StripTarget.Self);
    }

    /// <summary>
    /// Example: compressor values differ from defaults and from the last applied after, and the
    /// compressor is on, so it counts as hand-edited; the same values with it switched off do not.
    /// </summary>
    private static HashSet<MicAutoSetupStage> DetectHandEdited(MicAutoSetupValues current)
    {
        // Defaults come from a fresh strip object.
        var defaults = FromStrip(new AppSetting.SessionSetting.PeerChannelStrip());
        var lastApplied = AppSetting.Instance.sessionSetting.micAutoSetup?.after;
        var set = new HashSet<MicAutoSetupStage>();
        foreach (var st in new[]
        {
            MicAutoSetupStage.Eq, MicAutoSetupStage.Gate, MicAutoSetupStage.Enhancer,
            MicAutoSetupStage.DeEsser, MicAutoSetupStage.Comp, MicAutoSetupStage.Limiter,
        })
        {
            if (MicAutoSetupValues.StageEquals(current, defaults, st)) continue;
            if (lastApplied != null && MicAutoSetupValues.StageEquals(current, lastApplied, st)) continue;
            // 0 (OFF) にしてあっても、値は残っているのでここへ来ます。触れていない段です
            if (!IsStageOn(current, st)) continue;
            set.Add(st);
        }
        return set;
    }

    /// <summary>
    /// Stages without their own switch count as on.
    /// </summary>
    private static bool IsStageOn(MicAutoSetupValues v, MicAutoSetupStage s) => s switch
    {
        MicAutoSetupStage.Eq => v.eqEnabled,
        MicAutoSetupStage.Gate => v.gateEnabled,
        MicAutoSetupStage.Enhancer => v.enhancerEnabled,
        MicAutoSetupStage.DeEsser => v.deEsserEnabled,
        MicAutoSetupStage.Comp => v.compEnabled,
        MicAutoSetupStage.Limiter => v.limiterEnabled,
        _ => true,
    };

    // ===== 録音の書き出し (受け入れ確認の材料) =====

    internal static unsafe bool NativeNoiseSuppressor(float[] io, int frames, int sampleRate,
        float reductionDb, int blockFrames)
    {
        // Runs the native suppressor in place on mono data and reports true when the native call
        // returns 0; a missing DLL or entry point gives false. Plan receives it as a delegate.
        try
        {
            fixed (float* p = io)
            {
                return NativeAudioCoreInterop.ss_audio_debug_process_noise_suppressor(
                    sampleRate, reductionDb, p, frames, 1, blockFrames) == 0;
            }
        }
        // 一部の取り付け方では、audio.dll は結びのときだけ取りに行きます
        catch (EntryPointNotFoundException) { return false; }
        catch (DllNotFoundException) { return false; }
    }

    /// <summary>
    /// 実験室の「その WAV で試す」用。手で保存した録りの WAV を
    /// 描いた材料 (pcm16・フレー数・回数・標本化) に直します (16 bit)
    /// </summary>
    internal static (float[] pcm16, int frames, int channels, int sampleRate) ReadWav(string path)
    {
        // Skips the 12-byte RIFF/WAVE header and walks the chunks.
        using var r = new BinaryReader(File.OpenRead(path));
        r.ReadBytes(12);
        // Used when no fmt chunk comes before data.
        int channels = 1, sampleRate = 48000, bits = 16;
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var id = new string(r.ReadChars(4));
            int size = r.ReadInt32();
            if (id == "fmt ")
            {
                r.ReadInt16();
                channels = r.ReadInt16();
                sampleRate = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt16();
                bits = r.ReadInt16();
                // Skips any fmt bytes beyond the first 16.
                r.ReadBytes(size - 16);
            }
            else if (id == "data")
            {
                if (bits != 16) throw new InvalidDataException("PCM16 の WAV だけ読めます");
                // Samples keep their raw int16 values as floats, not scaled; frames is samples
                // divided by channels.
                int n = size / 2;
                var f = new float[n];
                for (int i = 0; i < n; i++) f[i] = r.ReadInt16();
                return (f, n / channels, channels, sampleRate);
            }
            else r.ReadBytes(size + (size & 1));
        }
        // Reached when the file ends without a data chunk.
        throw new InvalidDataException("data がありません");
    }

    private static void SaveRecording(MicAutoSetupRecording rec, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // For each recorded step, writes two files named by the lowercased step, such as
            // silence_dry.wav and silence_tap.wav.
            foreach (MicAutoSetupStep st in Enum.GetValues<MicAutoSetupStep>())
            {
                if (!rec.Has(st)) continue;
                string name = st.ToString().ToLowerInvariant();
                WriteWav(Path.Combine(folder, name + "_dry.wav"), rec.Dry[(int)st], rec.DryFrames[(int)st],
                    rec.Channels, rec.SampleRate);
                WriteWav(Path.Combine(folder, name + "_tap.wav"), rec.Tap[(int)st], rec.TapFrames[(int)st],
                    rec.Channels, rec.SampleRate);
            }
            // Records the tap's suppressor state as "ON" with its strength, or "OFF".
            if (rec.TapNsKnown)
                File.WriteAllText(Path.Combine(folder, "tap_ns.txt"),
                    rec.TapNsEnabled ? $"ON {rec.TapNsStrength}" : "OFF");
        }
        catch (Exception ex)
        {
            // Errors are logged only; the run goes on.
            AppLog.Warn("MicAutoSetup", "録った音を書き出せませんでした", ex);
        }
    }

    internal static void WriteWav(string path, float[] pcm16, int frames, int channels, int sampleRate)
    {
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        // Example: 48000 frames of mono give 96000 data bytes and a RIFF size of 96036.
        int dataBytes = frames * channels * 2;
        w.Write("RIFF"u8.ToArray());
        w.Write(36 + dataBytes);
        w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(sampleRate);
        w.Write(sampleRate * channels * 2);
        w.Write((short)(channels * 2));
        w.Write((short)16);
        w.Write("data"u8.ToArray());
        w.Write(dataBytes);
        // Each sample is rounded and clamped to int16, so 40000.4 is written as 32767.
        for (int i = 0; i < frames * channels; i++)
            w.Write((short)Math.Clamp((int)MathF.Round(pcm16[i]), short.MinValue, short.MaxValue));
    }

}
