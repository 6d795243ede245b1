/*
 * Runs three notice bars on the room page and the path that sends captured audio. The broadcast
 * sync notice is shown or hidden by the caller and offers a one-time fix that turns on the sync
 * delay. The buffer notice is driven by BufferAutoTick. Each tick measures peer presence, polls
 * peer buffer estimates, asks BufferAutoNoticePolicy for a verdict, and then shows an offer, keeps
 * the applied message, or hides the bar. Captured packets are leased into captureSendPipeline on
 * the capture side. On the worker side they are split by capturePacketizer, serialized with
 * MessagePack, given an optional FEC copy of the previous chunk, and queued to every connection in
 * pooled buffers. The crash notice only mirrors CrashReportUploadUi.
 */
using System;
using System.Diagnostics;
using System.Threading;
using MessagePack;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    // ------- 配信シンクの通知 -------

    /// <summary>
    /// シンク機能 ON で配信シンクも揃えていない状況を示す。
    /// 保持中のときはそう明示する。
    /// 表示の意味（機能・適用・保持）が変わったときだけ文言を更新する。
    /// </summary>
    private void ShowBroadcastSyncNotice(AppSetting.SessionSetting s)
    {
        // A non-null label means the auto reference is currently held. It changes both the message
        // and the fix button's caption below.
        string? held = BroadcastSyncAutoHeldLabel(s);
        // True on the first show after a hide, or when the feature flag, the applied flag or the
        // held label differs from the cached triple. For example, if the delay becomes applied
        // while the bar is open, the text is rewritten on the next call.
        bool meaningChanged = !broadcastSyncNoticeShowing
                              || s.syncFeatureEnabled != broadcastSyncNoticeFeature
                              || s.wasapiSyncDelay != broadcastSyncNoticeApplied
                              || !string.Equals(held, broadcastSyncNoticeHeld, StringComparison.Ordinal);
        // Telemetry and the log fire once per show cycle, not on every call. The flag is cleared
        // only by HideBroadcastSyncNotice.
        if (!broadcastSyncNoticeShowing)
        {
            broadcastSyncNoticeShowing = true;
            Telemetry.ErrorShown("broadcast_sync_off", null, null);
            AppLog.Info("Room",
                $"broadcast sync notice shown: feature={s.syncFeatureEnabled} applied={s.wasapiSyncDelay} " +
                $"auto={s.syncAutoBgmReference} reference={resolvedSyncKind} autoStatus={autoSyncLatch.Status} " +
                $"heldForRecording={held != null}");
        }
        // The cached triple is written only here, so repeated calls with the same state leave the
        // InfoBar text untouched.
        if (meaningChanged)
        {
            broadcastSyncNoticeFeature = s.syncFeatureEnabled;
            broadcastSyncNoticeApplied = s.wasapiSyncDelay;
            broadcastSyncNoticeHeld = held;
            BroadcastSyncInfoBar.Title = "配信で歌声がオケより遅れています";
            BroadcastSyncInfoBar.Message =
                BroadcastSyncNoticePolicy.Message(s.syncFeatureEnabled, s.wasapiSyncDelay, held);
            BroadcastSyncFixButton.Content = held != null ? "今の再生に合わせる" : "配信を揃える";
        }
        // The bar is made Visible before it is opened, and each property is written only when it
        // differs.
        if (BroadcastSyncInfoBar.Visibility != Visibility.Visible)
            BroadcastSyncInfoBar.Visibility = Visibility.Visible;
        if (!BroadcastSyncInfoBar.IsOpen)
            BroadcastSyncInfoBar.IsOpen = true;
    }

    /// <summary>
    /// The showing flag is cleared before the null check, so the next show counts as new and
    /// rewrites the text even if the cached triple still matches.
    /// </summary>
    private void HideBroadcastSyncNotice()
    {
        if (broadcastSyncNoticeShowing)
            AppLog.Info("Room", "broadcast sync notice hidden");
        broadcastSyncNoticeShowing = false;
        if (BroadcastSyncInfoBar == null) return;
        // Nothing to do when the bar is already closed and collapsed, so no redundant writes
        // happen.
        if (!BroadcastSyncInfoBar.IsOpen && BroadcastSyncInfoBar.Visibility == Visibility.Collapsed) return;
        BroadcastSyncInfoBar.IsOpen = false;
        BroadcastSyncInfoBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 消す (設定と保留は触らない)。閉じた端末では再表示まで抑える (<see cref="broadcastSyncNoticeWatch"/>)。
    /// </summary>
    private void BroadcastSyncInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        broadcastSyncNoticeWatch.Dismiss();
        AppLog.Info("Room", "broadcast sync notice closed by user");
        HideBroadcastSyncNotice();
    }

    /// <summary>
    /// 配信シンクを揃える。条件が合えば自動参照を選び直す。
    /// ユーザーが明確に求めた一回限りの操作。
    /// 次の再表示条件まで出さない (<see cref="broadcastSyncNoticeWatch"/>)。
    /// </summary>
    private void BroadcastSyncFixButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Works on the live session settings object, so the flag set below takes effect before
            // it is saved.
            AppSetting.SessionSetting s = appSetting.sessionSetting;
            // AUTO の値に従うのは 自動機構が決めた参照のときだけ（保留・探索中は選ばない）。
            bool resolved = resolvedSyncKind != SyncReferenceKind.None;
            // The two policy answers are used in an else-if: selecting AutoBgm takes priority, and
            // the latch is reset only when auto is not being selected.
            bool autoSelected = BroadcastSyncNoticePolicy.ActionSelectsAuto(
                s.syncFeatureEnabled, s.syncAutoBgmReference, resolved, syncEffectReferenceWaiting);
            bool autoReselected = BroadcastSyncNoticePolicy.ActionReselectsAuto(
                s.syncFeatureEnabled, s.syncAutoBgmReference, resolved, syncEffectReferenceWaiting);
            if (autoSelected) SetSyncFeatureMode(SyncFeatureMode.AutoBgm);
            else if (autoReselected) autoSyncLatch.Reset(true);
            // Saves only when the delay actually flips from off to on.
            if (!s.wasapiSyncDelay)
            {
                s.wasapiSyncDelay = true;
                appSetting.Save();
            }
            AppLog.Info("Room", $"broadcast sync notice: aligned broadcast (auto selected={autoSelected} reselected={autoReselected})");
            // The UI and the current delay are refreshed after the settings change, so both
            // reflect the new mode and flag.
            RefreshSyncFeatureUi();
            RefreshSyncDelayNow();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "broadcast sync notice: enabling broadcast sync failed", ex);
        }
        // The watch restarts even when the try block failed, so the notice stays suppressed after
        // a failed attempt as well.
        broadcastSyncNoticeWatch.Restart(Environment.TickCount64);
        HideBroadcastSyncNotice();
    }

    /// <summary>テスト支援の UI 状態スナップショット（可視・タイトル・本文・ボタン文言）。</summary>
    internal object CaptureBroadcastSyncNoticeUi() =>
        new
        {
            visible = BroadcastSyncInfoBar.IsOpen,
            title = BroadcastSyncInfoBar.IsOpen ? BroadcastSyncInfoBar.Title ?? "" : "",
            message = BroadcastSyncInfoBar.IsOpen ? BroadcastSyncInfoBar.Message ?? "" : "",
            fixButton = BroadcastSyncInfoBar.IsOpen ? BroadcastSyncFixButton.Content as string ?? "" : "",
            dismissedForSession = broadcastSyncNoticeWatch.Dismissed,
            broadcastRunning = AudioEngine.Instance.IsBroadcastRunning,
            masterMuted = appSetting.outputSetting.wasapiMasterMuted,
            syncEnabled = appSetting.sessionSetting.syncFeatureEnabled,
            applied = appSetting.sessionSetting.wasapiSyncDelay,
            resolvedReference = resolvedSyncKind.ToString(),
            autoStatus = autoSyncLatch.Status.ToString(),
            heldForRecording = BroadcastSyncAutoHeldLabel(appSetting.sessionSetting) != null
        };

    // ------- 余裕気味のバッファに自動を提案する通知 -------

    /// <summary>拍動蓄積ありを見る間隔（秒）。</summary>
    private const double BufferAutoEstimatePollSec = 10.0;

    /// <summary>
    /// BGM 再生中（自分または相手）かどうかでバッファ縮小の保持を切り替え、通知を評価する
    /// （<see cref="ChannelStripSettings.SetBufferAutoHoldShrink"/>）。
    /// </summary>
    private void BufferAutoTick()
    {
        if (roomTeardownStarted) return;
        // Peers are scanned only when local BGM is not playing. The first non-self peer with BGM
        // playing ends the scan.
        bool bgmPlaying = LocalBgmPlaying;
        if (!bgmPlaying)
        {
            foreach (ConnectionInfo peer in client.GetConnectionSnapshot())
            {
                if (peer.IsMe || !IsPeerBgmPlaying(peer)) continue;
                bgmPlaying = true;
                break;
            }
        }
        // Shrinking stays held while any BGM plays, and the same flag is passed to the notice
        // evaluation so both agree on this tick.
        ChannelStripSettings.SetBufferAutoHoldShrink(bgmPlaying);
        BufferAutoNoticeTick(bgmPlaying);
    }

    /// <summary>縮小の保持を解く。</summary>
    private static void ResetBufferAutoHold()
    {
        ChannelStripSettings.SetBufferAutoHoldShrink(false);
    }

    /// <summary>計測窓 / 蓄積 / 判定 / 適用状態をまとめて戻す。</summary>
    private void ResetBufferAutoNotice()
    {
        // Clears the measurements, the per-session dismissed and applied marks, and the test
        // overrides together, then closes the bar.
        bufferAutoNoticeWatch.Reset();
        bufferAutoNoticeSinceEstimate = 0;
        // A zero last tick makes the next BufferAutoNoticeTick count its elapsed time as exactly 1
        // second instead of the time since startup.
        bufferAutoNoticeLastTick = 0;  // 次の計測は 1 刻みから
        bufferAutoNoticeDismissed = false;
        bufferAutoNoticeApplied = false;
        bufferAutoNoticeTestSkipWait = false;
        bufferAutoNoticeTestEstimateMs = double.NaN;
        HideBufferAutoNotice();
    }

    /// <summary>
    /// 計測窓を進めて通知を評価する。
    /// 相手の遅れの見積もり（重い計測）は接続中だけ 10 秒に 1 度。
    /// </summary>
    private void BufferAutoNoticeTick(bool bgmPlaying)
    {
        if (roomTeardownStarted) return;
        long nowTick = Environment.TickCount64;
        // Elapsed seconds since the previous tick. For example, 10000 ms then 12500 ms gives 2.5.
        double sec = bufferAutoNoticeLastTick == 0 ? 1.0 : (nowTick - bufferAutoNoticeLastTick) / 1000.0;
        bufferAutoNoticeLastTick = nowTick;
        // 期限切れの戻し道を掃除する
        if (appSetting.sessionSetting.DropStaleBufferPresetBackup()) appSetting.Save();
        // A peer counts as present when any connection other than self exists.
        bool peerPresent = false;
        foreach (ConnectionInfo peer in client.GetConnectionSnapshot())
        {
            if (peer.IsMe) continue;
            peerPresent = true;
            break;
        }
        bufferAutoNoticeWatch.Tick(sec, peerPresent);

        // The accumulator grows even without peers. So when a peer arrives after 10 or more
        // seconds, the estimate is polled on that same tick.
        bufferAutoNoticeSinceEstimate += sec;
        if (peerPresent && bufferAutoNoticeSinceEstimate >= BufferAutoEstimatePollSec)
        {
            // Reset whether or not AsioManager exists, so a missing manager skips polling for
            // another 10 seconds.
            bufferAutoNoticeSinceEstimate = 0;
            AsioManager? asio = AsioManager.InstanceOrNull;
            if (asio != null)
            {
                // One 4-element span is reused for all 16 indices. Only element 1 of each
                // successful estimate is added, and indices that fail are skipped.
                Span<double> onTrack = stackalloc double[4];
                for (int i = 0; i < 16; i++)
                {
                    if (!asio.TryGetNativePeerBufferEstimate(i, onTrack, out _, out _)) continue;
                    bufferAutoNoticeWatch.Add(onTrack[1]);
                }
            }
        }

        // The verdict is stored even when the applied message is up, so CaptureBufferAutoNoticeUi
        // reports the latest reason.
        bufferAutoNoticeLast = EvaluateBufferAutoNotice(bgmPlaying);
        // While applied, the success message and its undo button stay open whatever the verdict
        // says.
        if (bufferAutoNoticeApplied) return;  // 適用済みの表示は保つ
        if (bufferAutoNoticeLast.Show)
            ShowBufferAutoOffer(in bufferAutoNoticeLast);
        else
            HideBufferAutoNotice();  // 条件が外れたら自分の通知を自分で閉じる
    }

    /// <summary>現在の設定と計測から判定を組んで評価する（テストの上書き込み）。</summary>
    private BufferAutoNoticePolicy.Verdict EvaluateBufferAutoNotice(bool bgmPlaying)
    {
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        // Falls back to 48000 when the setting is not positive. For example, 480 samples at 48000
        // gives settingMs = 10.
        int sampleRate = appSetting.asioSetting.sampleRate > 0 ? appSetting.asioSetting.sampleRate : 48000;
        double settingMs = s.jitterBufferSize * 1000.0 / sampleRate;
        string currentName = AppSetting.ResolveBufferPresetName(s, sampleRate);
        // A finite test estimate replaces the measured worst need. NaN means no override.
        double worstNeedMs = double.IsFinite(bufferAutoNoticeTestEstimateMs)
            ? bufferAutoNoticeTestEstimateMs : bufferAutoNoticeWatch.WorstNeedMs;
        // With skipWait, presence time is raised to at least 600 s, but only once some presence
        // has been counted. For example, 12 s becomes 600 s, while 0 stays 0.
        double peerClearSec = bufferAutoNoticeTestSkipWait && bufferAutoNoticeWatch.PeerPresentSec > 0
            ? Math.Max(bufferAutoNoticeWatch.PeerPresentSec, 600.0)
            : bufferAutoNoticeWatch.PeerPresentSec;
        // Counts as live only while broadcasting and the master output is not muted.
        bool liveExposure = AudioEngine.Instance.IsBroadcastRunning && !appSetting.outputSetting.wasapiMasterMuted;
        bool recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
        var inputs = new BufferAutoNoticePolicy.Inputs(
            BufferAutoNoticePolicy.IsTargetSetting(currentName, s.bufferPreset, settingMs),
            settingMs,
            s.bufferAutoNoticeNever,
            s.bufferAutoNoticeSnoozeUntilUtc,
            DateTime.UtcNow,
            bufferAutoNoticeDismissed,
            bufferAutoNoticeApplied,
            peerClearSec,
            worstNeedMs,
            bgmPlaying,
            liveExposure,
            recording);
        // The Inputs are positional, so this argument order must match the record's constructor.
        return BufferAutoNoticePolicy.Evaluate(in inputs);
    }

    private void ShowBufferAutoOffer(in BufferAutoNoticePolicy.Verdict v)
    {
        BufferAutoNoticePolicy.Notice n = BufferAutoNoticePolicy.DescribeOffer(
            v.SettingMs, v.WorstNeedMs, appSetting.sessionSetting.bufferAutoExtraMs);
        // The log and telemetry fire once per show cycle, but the text below is rebuilt on every
        // tick because the measured values change.
        if (!bufferAutoNoticeShowing)
        {
            bufferAutoNoticeShowing = true;
            Telemetry.ErrorShown("buffer_auto_offer", null, null);
            AppLog.Info("Room",
                $"buffer auto offer shown: setting={v.SettingMs:0.#}ms worstNeed={v.WorstNeedMs:0.#}ms " +
                $"saving={v.SavingMs:0.#}ms");
        }
        SetBufferAutoNoticeText(n.Title, n.Message, InfoBarSeverity.Informational);
        // Offer layout: keep and never are shown, settings is hidden. ShowBufferAutoApplied uses
        // the opposite layout.
        BufferAutoNoticePrimaryButton.Content = "オートにする";
        BufferAutoNoticeKeepButton.Visibility = Visibility.Visible;
        BufferAutoNoticeNeverButton.Visibility = Visibility.Visible;
        BufferAutoNoticeSettingsButton.Visibility = Visibility.Collapsed;
        OpenBufferAutoNotice();
    }

    private void ShowBufferAutoApplied()
    {
        BufferAutoNoticePolicy.Notice n = BufferAutoNoticePolicy.DescribeApplied();
        SetBufferAutoNoticeText(n.Title, n.Message, InfoBarSeverity.Success);
        // Falls back to a generic label when no backup label is available.
        string backupLabel = appSetting.sessionSetting.BufferPresetBackupLabel() ?? "前の設定";
        BufferAutoNoticePrimaryButton.Content = "元に戻す（" + backupLabel + "）";
        BufferAutoNoticeKeepButton.Visibility = Visibility.Collapsed;
        BufferAutoNoticeNeverButton.Visibility = Visibility.Collapsed;
        BufferAutoNoticeSettingsButton.Visibility = Visibility.Visible;
        OpenBufferAutoNotice();
    }

    private void SetBufferAutoNoticeText(string title, string message, InfoBarSeverity severity)
    {
        // 値が同じでも代入すると InfoBar の表示が組み直されるため、変わったものだけ入れる。
        if (!string.Equals(BufferAutoNoticeInfoBar.Title, title, StringComparison.Ordinal))
            BufferAutoNoticeInfoBar.Title = title;
        if (!string.Equals(BufferAutoNoticeInfoBar.Message, message, StringComparison.Ordinal))
            BufferAutoNoticeInfoBar.Message = message;
        if (BufferAutoNoticeInfoBar.Severity != severity)
            BufferAutoNoticeInfoBar.Severity = severity;
    }

    /// <summary>表示する前に Visible にしてから開く。</summary>
    private void OpenBufferAutoNotice()
    {
        // Same order as the broadcast notice: Visible first, then IsOpen, each written only when
        // it differs.
        if (BufferAutoNoticeInfoBar.Visibility != Visibility.Visible)
            BufferAutoNoticeInfoBar.Visibility = Visibility.Visible;
        if (!BufferAutoNoticeInfoBar.IsOpen)
            BufferAutoNoticeInfoBar.IsOpen = true;
    }

    private void HideBufferAutoNotice()
    {
        if (bufferAutoNoticeShowing)
            AppLog.Info("Room", "buffer auto notice hidden");
        bufferAutoNoticeShowing = false;
        if (BufferAutoNoticeInfoBar == null) return;
        // Nothing to do when the bar is already closed and collapsed.
        if (!BufferAutoNoticeInfoBar.IsOpen && BufferAutoNoticeInfoBar.Visibility == Visibility.Collapsed) return;
        BufferAutoNoticeInfoBar.IsOpen = false;
        BufferAutoNoticeInfoBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>適用済みなら元に戻し、そうでなければオートへ切り替える。</summary>
    private void BufferAutoNoticePrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // The primary button has two roles. Its caption is set by ShowBufferAutoOffer or
        // ShowBufferAutoApplied to match.
        if (bufferAutoNoticeApplied)
        {
            UndoBufferAutoFromNotice();
            return;
        }
        ApplyBufferAutoFromNotice();
    }

    /// <summary>「オートにする」本体（テスト支援と共用）。戻し道を先に用意して切り替え、音面へ当て、保存する。</summary>
    internal void ApplyBufferAutoFromNotice()
    {
        try
        {
            AppSetting.SessionSetting s = appSetting.sessionSetting;
            int sampleRate = appSetting.asioSetting.sampleRate;
            // The backup must be taken before the preset is applied. In the other order, it would
            // capture the Auto settings themselves.
            s.CaptureBufferPresetBackup(sampleRate);  // 戻し道を切り替え前の設定で固める
            AppSetting.ApplyAudioPreset(s, AppSetting.AudioPreset.Auto, sampleRate);
            // Pushes the new settings to the session mixer before the sync delay is recomputed.
            session.ApplyAudioMixerSettings(appSetting);  // 音面へ当てる
            RefreshSyncDelayNow();
            Telemetry.SaveSettingsFrom(appSetting, "notice");
            // Set only after the switch and save succeed. On an exception the flag stays false, so
            // the next tick evaluates the offer again.
            bufferAutoNoticeApplied = true;
            AppLog.Info("Room", $"buffer auto offer: switched to auto (+{s.bufferAutoExtraMs} ms), " +
                                $"backup={s.BufferPresetBackupLabel()}");
            ReloadSettingWindowBufferControlsFromRoom();
            ShowBufferAutoApplied();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "buffer auto offer: switching failed", ex);
        }
    }

    /// <summary>戻す。前の設定を当て、30 日の延長を置いて閉じる。</summary>
    internal void UndoBufferAutoFromNotice()
    {
        try
        {
            AppSetting.SessionSetting s = appSetting.sessionSetting;
            // The mixer and delay are re-applied only when a backup was actually restored. The
            // 30-day snooze is set either way.
            if (s.RestoreBufferPresetBackup())
            {
                session.ApplyAudioMixerSettings(appSetting);
                RefreshSyncDelayNow();
            }
            s.bufferAutoNoticeSnoozeUntilUtc = DateTime.UtcNow.AddDays(30);
            Telemetry.SaveSettingsFrom(appSetting, "notice_undo");
            AppLog.Info("Room", $"buffer auto offer: undone (preset={s.bufferPreset}, {s.jitterBufferSize} samples)");
            ReloadSettingWindowBufferControlsFromRoom();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "buffer auto offer: undo failed", ex);
        }
        // The marks are reset even if the undo threw, so the bar closes and is not offered again
        // for the rest of the session.
        bufferAutoNoticeApplied = false;
        bufferAutoNoticeDismissed = true;
        HideBufferAutoNotice();
    }

    /// <summary>「このまま」。今の設定のまま 30 日出さない。</summary>
    private void BufferAutoNoticeKeepButton_Click(object sender, RoutedEventArgs e)
    {
        KeepBufferFromNotice();
    }

    /// <summary>「このまま」本体（テスト支援と共用）。</summary>
    internal void KeepBufferFromNotice()
    {
        // Stored in the settings and saved, so the snooze outlasts this session. The dismissed
        // mark covers the current one.
        appSetting.sessionSetting.bufferAutoNoticeSnoozeUntilUtc = DateTime.UtcNow.AddDays(30);
        appSetting.Save();
        AppLog.Info("Room", "buffer auto offer: kept the current buffer (snoozed 30 days)");
        bufferAutoNoticeDismissed = true;
        HideBufferAutoNotice();
    }

    private void BufferAutoNoticeNeverButton_Click(object sender, RoutedEventArgs e)
    {
        NeverBufferAutoNotice();
    }

    /// <summary>「出さない」本体（テスト支援と共用。
    /// <see cref="AppSetting.SessionSetting.bufferAutoNoticeNever"/>）。</summary>
    internal void NeverBufferAutoNotice()
    {
        // Persisted, unlike a close, which only sets the session mark.
        appSetting.sessionSetting.bufferAutoNoticeNever = true;
        appSetting.Save();
        AppLog.Info("Room", "buffer auto offer: never show again");
        bufferAutoNoticeDismissed = true;
        HideBufferAutoNotice();
    }

    private void BufferAutoNoticeSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingWindow(SettingTab.Buffer);
    }

    /// <summary>消す（保存はしない。見送りとして、この接続の残りは出さない）。</summary>
    private void BufferAutoNoticeInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        // Nothing is saved. Clearing applied stops BufferAutoNoticeTick from returning early, and
        // the dismissed mark is passed to the policy on later ticks.
        bufferAutoNoticeDismissed = true;
        bufferAutoNoticeApplied = false;
        HideBufferAutoNotice();
    }

    /// <summary>
    /// 開いている設定ウインドウへ、保存済み設定から音バッファの選択を引き直させる。
    /// 開いていなければ何もしない。
    /// </summary>
    private static void ReloadSettingWindowBufferControlsFromRoom()
    {
        // Returns without effect when no settings window exists. Otherwise the reload runs on that
        // window's own dispatcher thread.
        LSSS_Setting? w = LSSS_Setting.Instance;
        if (w == null) return;
        if (w.DispatcherQueue.HasThreadAccess)
            w.ReloadBufferControlsFromSettings();
        else
            w.DispatcherQueue.TryEnqueue(w.ReloadBufferControlsFromSettings);
    }

    /// <summary>
    /// テスト支援の上書き（null は変更なし）。<paramref name="skipWait"/> は相手在室の待ちを省き、
    /// <paramref name="estimateMs"/> は見積もり値を差し替える（0 以下で解除）。
    /// </summary>
    internal void SetBufferAutoNoticeTestOverrides(bool? skipWait, double? estimateMs)
    {
        // A null argument leaves that override as it is. An estimate of 0 or below is stored as
        // NaN, which clears it.
        if (skipWait.HasValue)
            bufferAutoNoticeTestSkipWait = skipWait.Value;
        if (estimateMs.HasValue)
            bufferAutoNoticeTestEstimateMs = estimateMs.Value > 0 ? estimateMs.Value : double.NaN;
        AppLog.Info("Room", $"buffer auto offer test overrides: skipWait={bufferAutoNoticeTestSkipWait} " +
                            $"estimate={bufferAutoNoticeTestEstimateMs}");
    }

    /// <summary>テスト支援用: 適用済み/見送りの印だけ落とす。</summary>
    internal void ClearBufferAutoNoticeEntryMarks()
    {
        // Leaves the bar, the measurements and the saved snooze or never settings untouched.
        bufferAutoNoticeDismissed = false;
        bufferAutoNoticeApplied = false;
    }

    /// <summary>
    /// テスト支援用: 通常の評価経路を今この場で回す。
    /// </summary>
    internal void RunBufferAutoNoticeNow()
    {
        // Repeats the evaluation tail of BufferAutoNoticeTick, but does not advance the watch,
        // poll estimates, change the shrink hold or check teardown.
        bool bgmPlaying = LocalBgmPlaying;
        foreach (ConnectionInfo peer in client.GetConnectionSnapshot())
        {
            if (peer.IsMe || !IsPeerBgmPlaying(peer)) continue;
            bgmPlaying = true;
            break;
        }
        bufferAutoNoticeLast = EvaluateBufferAutoNotice(bgmPlaying);
        if (bufferAutoNoticeApplied) return;
        if (bufferAutoNoticeLast.Show)
            ShowBufferAutoOffer(in bufferAutoNoticeLast);
        else
            HideBufferAutoNotice();
    }

    /// <summary>受け皿 (UI ログ) へ出す状態見本: 通知の可視・本文・押し先の文言・再び出す日時と理由。</summary>
    internal object CaptureBufferAutoNoticeUi()
    {
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        // Uses the last stored verdict rather than evaluating again.
        BufferAutoNoticePolicy.Verdict v = bufferAutoNoticeLast;
        return new
        {
            visible = BufferAutoNoticeInfoBar.IsOpen,
            title = BufferAutoNoticeInfoBar.IsOpen ? BufferAutoNoticeInfoBar.Title ?? "" : "",
            message = BufferAutoNoticeInfoBar.IsOpen ? BufferAutoNoticeInfoBar.Message ?? "" : "",
            primaryButton = BufferAutoNoticeInfoBar.IsOpen ? BufferAutoNoticePrimaryButton.Content as string ?? "" : "",
            applied = bufferAutoNoticeApplied,
            dismissedForSession = bufferAutoNoticeDismissed,
            reason = BufferAutoNoticePolicy.ReasonId(v.Reason),
            settingMs = Math.Round(v.SettingMs, 2),
            worstNeedMs = double.IsFinite(v.WorstNeedMs) ? Math.Round(v.WorstNeedMs, 2) : (double?)null,
            savingMs = double.IsFinite(v.SavingMs) ? Math.Round(v.SavingMs, 2) : (double?)null,
            onTrackClearSec = Math.Round(bufferAutoNoticeWatch.PeerPresentSec),
            estimateSamples = bufferAutoNoticeWatch.EstimateSamples,
            snoozeUntilUtc = s.bufferAutoNoticeSnoozeUntilUtc > DateTime.UtcNow
                ? s.bufferAutoNoticeSnoozeUntilUtc.ToString("o") : null,
            neverShow = s.bufferAutoNoticeNever,
            backupLabel = s.BufferPresetBackupLabel(),
            testSkipWait = bufferAutoNoticeTestSkipWait,
            testEstimateMs = double.IsFinite(bufferAutoNoticeTestEstimateMs) ? bufferAutoNoticeTestEstimateMs : (double?)null
        };
    }

    // ------- キャプチャ送信パイプライン -------

    private void OnAudioCaptured(AudioPacket ap)
    {
        // Reads the field once, so the rest of the call works on the same pipeline instance.
        CaptureSendPipeline<CaptureSendLease> pipeline = captureSendPipeline;
        if (!pipeline.IsRunning) return;
        // Only packets of Type 1 that have channels are sent.
        if (ap.Type != 1 || ap.Channels == 0) return;
        int samples = ap.GetSampleCount();
        int sr = AudioMixer.SampleRate;
        if (samples <= 0 || sr <= 0) return;
        bool fecOn = appSetting.sessionSetting.fecEnabled;
        // BGM パケットは分割しない。歌側は送信用の大きさに分割する。
        int chunk = ap.BgmStamp != null
            ? samples
            : AudioSendPacketizer.GetChunkSamples(samples, ap.Channels, fecOn);
        // Ceiling division. For example, 1000 samples in chunks of 480 gives 3.
        int chunks = (samples + chunk - 1) / chunk;
        // カウンターは採番時点で予約する。
        ushort counter = capturePacketizer.ReserveCounters(chunks);
        // When no lease is free, the packet is dropped and counted instead of blocking the capture
        // side.
        if (!pipeline.TryRent(out CaptureSendLease? lease))
        {
            RecordCaptureSendDrop();
            return;
        }
        lease.CopyFrom(ap);
        // The packet carries the first counter of the reserved range.
        lease.Packet.Counter = counter;
        lease.ChunkSamples = chunk;
        lease.SampleRate = sr;
        lease.FecEnabled = fecOn;
        pipeline.Submit(lease);
    }

    private void StartCaptureSendWorker()
    {
        // The buffer pool is filled before the worker starts, so the first sends need not
        // allocate.
        WarmCaptureSendBufferPool();
        captureSendPipeline.Start();
        // The queue depth provider is set after start and cleared before stop in
        // StopCaptureSendWorker.
        session.CaptureSendQueueDepthProvider = captureSendQueueDepthProvider;
    }

    private void StopCaptureSendWorker()
    {
        session.CaptureSendQueueDepthProvider = null;
        captureSendPipeline.Stop();
    }

    private void ProcessCaptureSendLease(CaptureSendLease lease)
    {
        // Runs on the worker side. The packetizer uses the lease's chunk size and FEC flag and
        // hands each piece to sendCapturedAudioPacketAction.
        capturePacketizer.Send(
            lease.Packet,
            lease.ChunkSamples,
            lease.SampleRate,
            lease.FecEnabled,
            sendCapturedAudioPacketAction);
    }

    private void RecordCaptureSendDrop()
    {
        // The drop count is kept atomically with Interlocked, and the session is told separately.
        Interlocked.Increment(ref captureSendDropCount);
        session.RecordCaptureSendDrop();
    }

    private void WarmCaptureSendBufferPool()
    {
        // Fills the pool up to 256 buffers of the fixed size.
        while (captureSendBufferPool.Count < 256)
            captureSendBufferPool.Enqueue(new byte[CaptureSendBufferBytes]);
    }

    private byte[] RentCaptureSendBuffer(int minimumLength)
    {
        // Requests above the fixed size, or an empty pool, get a new array of at least the fixed
        // size.
        if (minimumLength <= CaptureSendBufferBytes
            && captureSendBufferPool.TryDequeue(out byte[]? buffer))
        {
            return buffer;
        }
        return new byte[Math.Max(minimumLength, CaptureSendBufferBytes)];
    }

    private void ReturnCaptureSendBuffer(byte[] buffer)
    {
        // Only fixed-size buffers go back to the pool. Beyond 256, returned buffers are left to
        // the GC.
        if (buffer.Length != CaptureSendBufferBytes) return;
        if (captureSendBufferPool.Count >= 256) return;
        captureSendBufferPool.Enqueue(buffer);
    }

    /// <summary>
    /// キャプチャ音声を MessagePack で直列化し、送信キューへ流す。
    /// 各段の処理時間と割り当て量を記録する。
    /// </summary>
    private void SendCapturedAudioPacket(AudioPacket ap, bool fecEnabled)
    {
        int samples = ap.GetSampleCount();
        bool isAudio = ap.Type == 1;
        int payloadBytes = ap.DataByteLength;

        // FEC: 直前チャンクと連続する PCM で、合計が上限（FecMaxCombinedPayloadBytes）以内のときだけ前チャンクを添える。
        if (fecEnabled && isAudio
            && !ap.TxDiscontinuity
            && fecPrevValid && fecPrevPayload != null
            && fecPrevCounter == (ushort)(ap.Counter - 1)
            && payloadBytes + fecPrevPayload.Length <= FecMaxCombinedPayloadBytes)
        {
            // PrevData is set only for this serialization and is cleared again after it.
            ap.PrevData = fecPrevPayload;
        }

        long serializeStart = Stopwatch.GetTimestamp();
        AsioGcSnapshot serializeGcBefore = asioManager.CaptureGcSnapshot();
        long serializeThreadAllocBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
        // The reusable writer is cleared first. WrittenSpan points into it, so the bytes must be
        // copied out before the next call clears it.
        captureSerializeBuffer.Clear();
        MessagePackSerializer.Serialize(captureSerializeBuffer, ap);
        AllocationDiagnostics.Record(
            AllocationDiagnostics.CaptureSerialize,
            serializeThreadAllocBefore);
        ReadOnlySpan<byte> serialized = captureSerializeBuffer.WrittenSpan;
        long serializeEnd = Stopwatch.GetTimestamp();
        asioManager.RecordCaptureSerializeProcessing(
            serializeStart,
            serializeEnd,
            samples,
            serializeGcBefore);

        ap.PrevData = null;

        // このチャンクを次チャンクのFEC用に覚える
        if (fecEnabled && isAudio && payloadBytes > 0)
        {
            if (fecPrevPayload == null || fecPrevPayload.Length != payloadBytes)
                fecPrevPayload = new byte[payloadBytes];
            Buffer.BlockCopy(ap.Data, 0, fecPrevPayload, 0, payloadBytes);
            fecPrevCounter = ap.Counter;
            fecPrevValid = true;
        }
        else
        {
            // A non-audio packet, an empty payload or FEC off breaks the chain, so the next chunk
            // goes without FEC.
            fecPrevValid = false;
        }

        // 送信: [0x61 ASIO送信用][MessagePack]
        int serializedLen = serialized.Length;
        // One extra byte for the leading marker. For example, 300 serialized bytes make total 301.
        int total = serializedLen + 1;
        long headerStart = Stopwatch.GetTimestamp();
        AsioGcSnapshot headerGcBefore = asioManager.CaptureGcSnapshot();
        long headerThreadAllocBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
        // The rented buffer may be longer than total, so only total is passed on.
        byte[] data = RentCaptureSendBuffer(total);
        data[0] = 0x61;
        serialized.CopyTo(data.AsSpan(1, serializedLen));
        AllocationDiagnostics.Record(
            AllocationDiagnostics.CaptureHeaderCopy,
            headerThreadAllocBefore);
        long headerEnd = Stopwatch.GetTimestamp();
        asioManager.RecordCaptureHeaderCopyProcessing(
            headerStart,
            headerEnd,
            samples,
            headerGcBefore);

        long enqueueStart = Stopwatch.GetTimestamp();
        AsioGcSnapshot enqueueGcBefore = asioManager.CaptureGcSnapshot();
        long enqueueThreadAllocBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
        // The buffer is handed to the client with returnCaptureSendBufferAction, so this method
        // must not use data after this line.
        client.EnqueueSendBinaryReusable(ConnectionInfo.ALL, data, total, returnCaptureSendBufferAction);
        AllocationDiagnostics.Record(
            AllocationDiagnostics.CaptureEnqueueSend,
            enqueueThreadAllocBefore);
        long enqueueEnd = Stopwatch.GetTimestamp();
        asioManager.RecordCaptureEnqueueSendProcessing(
            enqueueStart,
            enqueueEnd,
            samples,
            enqueueGcBefore);
    }

    // ------- 前回異常終了の通知（判断は CrashReportUploadUi、UI だけここ）-------

    /// <summary>状態に応じて InfoBar を出し分ける。
    /// 状態が変わったときだけ更新する。</summary>
    private void UpdateCrashReportNotice()
    {
        if (roomTeardownStarted) return;
        // Acts only when the wanted state differs from what is shown. The texts are set again on
        // every transition to shown.
        bool show = CrashReportUploadUi.ShouldShowNotice;
        if (show == crashNoticeShowing) return;
        crashNoticeShowing = show;
        if (show)
        {
            CrashReportInfoBar.Title = "前回、SyncueSong が予期せず終了しました";
            CrashReportInfoBar.Message = "原因の調査のため、エラー情報を送っていただけると助かります。";
            CrashReportReviewButton.Content = "内容を見て送る";
            CrashReportInfoBar.Visibility = Visibility.Visible;
            CrashReportInfoBar.IsOpen = true;
        }
        else
        {
            CrashReportInfoBar.IsOpen = false;
            CrashReportInfoBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>内容を見て送る。</summary>
    private async void CrashReportReviewButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Whether the review succeeds or throws, the notice state is checked again afterwards.
            await CrashReportUploadUi.ReviewAndUploadAsync(XamlRoot);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "crash report review failed", ex);
        }
        UpdateCrashReportNotice();
    }

    private void CrashReportInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        // The notice is dismissed in CrashReportUploadUi first, so the update that follows sees
        // ShouldShowNotice reflect it.
        CrashReportUploadUi.DismissNotice();
        UpdateCrashReportNotice();
    }

    private void UpdateDebugButtonsVisibility()
    {
    }

    private TestInstanceBlock GetTestInstanceBlock()
    {
        // The checks go in order: not in a room, launcher limit, then room capacity. A MaxMembers
        // of 0 or below skips the capacity check.
        if (!session.CloudRoom.IsActive) return TestInstanceBlock.NotInRoom;
        if (!TestInstanceLauncher.CanLaunch) return TestInstanceBlock.MaxInstances;
        int max = session.CloudRoom.MaxMembers;
        if (max > 0)
        {
            // The count starts at 1 for self and adds members that are neither dummies nor self.
            // For example, with max 4 and 3 such members, the count reaches 4 and the room is
            // full.
            int count = 1;
            for (int i = 0; i < Members.Count; i++)
            {
                if (!Members[i].IsDummy && !Members[i].IsSelf)
                    count++;
            }
            if (count >= max) return TestInstanceBlock.RoomFull;
        }
        return TestInstanceBlock.None;
    }

    /// <summary>受け皿 (UI ログ) へ出す状態見本: 通知の可視・本文・ボタン文言。</summary>
    internal object CaptureCrashReportNoticeUi()
    {
        // Mirrors the other snapshots: texts are blank while the bar is closed.
        return new
        {
            visible = CrashReportInfoBar.IsOpen,
            title = CrashReportInfoBar.IsOpen ? CrashReportInfoBar.Title ?? "" : "",
            contentButton = CrashReportInfoBar.IsOpen ? CrashReportReviewButton.Content as string ?? "" : ""
        };
    }
}
