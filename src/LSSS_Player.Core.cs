/*
 * Runs the BGM player window's core controls: adding audio files and placeholder (MC) entries to
 * the current playlist, the play/pause/stop/fade-out transport, debounced seeking from the
 * position slider, the output-route checkboxes and the tab panel below them. Every start of
 * playback goes through StartPlayback, which may reopen the last file, seek to the song's planned
 * start, and then either play at once or wait through a cancellable delay held in delayedStartCts.
 * A running fade owns fadeOutCts; stop, a song switch or a new start cancels it, and each of these
 * restores the volume from the fader. Slider moves made by playback are wrapped in
 * isSyncingFromPlayback so they are not taken as user seeks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Player : Window
{
    /// <summary>
    /// Being async void, this handler must catch its own exceptions. A cancellation is only logged,
    /// and any other error is logged and shown in a toast.
    /// </summary>
    private async void AddSongFilesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(this);
            // A desktop app must give the picker the window handle before showing it, or the pick
            // call fails.
            InitializeWithWindow.Initialize(picker, hwnd);
            foreach (var ext in BgmPlayer.AudioFileExtensions)
                picker.FileTypeFilter.Add(ext);
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
            var files = await PickerHost.TryPickMultipleFilesAsync(picker, Content.XamlRoot, nameof(AddSongFilesButton_Click));
            // An empty result (the user closed the picker) leaves the playlist untouched.
            if (files.Count == 0) return;
            var store = PlaylistStore.Instance;
            var added = false;
            foreach (var f in files)
                added |= store.AddToCurrentIfAbsent(f.Path);
            if (added) RefreshPlaylist();
        }
        catch (OperationCanceledException)
        {
            AppLog.Info("Player", "add songs failed (canceled)");
        }
        catch (Exception ex)
        {
            AppLog.Error("Player", "add songs failed", ex);
            Toast.Show("曲を追加できませんでした: " + ex.Message, ToastLevel.Error, this);
        }
    }

    // MARK: Dummy songs / MC cues

    /// <summary>
    /// Adds a placeholder track that plays nothing; it marks a gap in the
    /// setlist (e.g. an MC). An optional duration becomes its planned time;
    /// left blank, "play in order" waits for the next-song button.
    /// </summary>
    private async void AddDummySongButton_Click(object sender, RoutedEventArgs e)
    {
        // Any failure while building or applying the dialog is logged and shown in a toast, so the
        // async void handler never throws.
        try
        {
            // The name is prefilled from the current time and fully selected on load, so typing
            // replaces it.
            var nameBox = new TextBox
            {
                Text = PlaylistRowPolicy.DefaultDummyName(DateTime.Now),
                AcceptsReturn = false,
                Header = "名前",
            };
            var timeBox = new TextBox
            {
                AcceptsReturn = false,
                Header = "時間",
                PlaceholderText = "空欄 = 手動",
            };
            var helpText = new TextBlock
            {
                Text = "時間は 3:00 のように分秒でも、180 のように秒だけでも入力できます。"
                     + "空欄にすると「手動」になり、順番に再生では次の曲ボタンを押すまで待ちます。",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            };
            var error = new TextBlock
            {
                Text = "mm:ss の形式で入力してください",
                Visibility = Visibility.Collapsed,
                FontSize = 12,
            };
            // The error text gets the critical brush only when the theme lookup returns a Brush;
            // otherwise it keeps the default colour.
            if (AppTheme.Brush("SystemFillColorCriticalBrush") is Brush critical)
                error.Foreground = critical;
            var content = new StackPanel
            {
                Spacing = 8, MinWidth = 300,
                Children = { nameBox, timeBox, error, helpText },
            };
            var dialog = new ContentDialog
            {
                Title = "ダミー曲・MC枠を追加",
                Content = content,
                PrimaryButtonText = "OK",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            // Validation runs as the user types: a negative ParseDuration result shows the error
            // line and disables OK.
            timeBox.TextChanged += (_, _) =>
            {
                var valid = PlaylistSequencer.ParseDuration(timeBox.Text) >= 0;
                error.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
                dialog.IsPrimaryButtonEnabled = valid;
            };
            nameBox.Loaded += (_, _) => { nameBox.Focus(FocusState.Programmatic); nameBox.SelectAll(); };
            // Any result other than the primary button (cancel or close) adds nothing.
            if (await DialogHost.ShowAsync(dialog, null) != ContentDialogResult.Primary)
                return;
            // A null path means no dummy entry can be made from this name, so nothing is added.
            var path = PlaylistRowPolicy.DummyPathFromName(nameBox.Text);
            if (path == null) return;
            // The final text is parsed again, because TextChanged only runs on edits and the text
            // is checked here on its own.
            var duration = PlaylistSequencer.ParseDuration(timeBox.Text);
            if (duration < 0) return;
            var store = PlaylistStore.Instance;
            // An entry that is already in the list stops here, so its planned time is not
            // overwritten.
            if (!store.AddToCurrentIfAbsent(path)) return;
            // Only a positive duration is stored as planned seconds; zero leaves the entry without
            // one.
            if (duration > 0)
                store.SetPlannedSec(store.CurrentId, path, duration);
            RefreshPlaylist();
        }
        catch (OperationCanceledException)
        {
            AppLog.Info("Player", "add dummy song failed (canceled)");
        }
        catch (Exception ex)
        {
            AppLog.Error("Player", "add dummy song failed", ex);
            Toast.Show("ダミー曲・MC枠を追加できませんでした: " + ex.Message, ToastLevel.Error, this);
        }
    }

    /// <summary>
    /// Per-song ending & entry-countdown editor. Ending mode decides what
    /// happens when the song finishes playing — pause, wait, or jump to the
    /// next one — and the waiting time doubles as the entry countdown.
    /// </summary>
    private async void ShowEntryPlanDialogAsync(PlaylistItemViewModel item)
    {
        try
        {
            // The real dialog work lives in the core method. This wrapper only turns its
            // exceptions into a log entry and a toast, because the method is async void.
            await ShowEntryPlanDialogCoreAsync(item);
        }
        catch (Exception ex)
        {
            AppLog.Error("Player", "entry plan dialog failed", ex);
            Toast.Show("設定を反映できませんでした: " + ex.Message, ToastLevel.Error, this);
        }
    }

    // ShowEntryPlanDialogCoreAsync, the row settings dialog, stands in LSSS_Player.EntryPlanDialog.cs.

    /// <summary>
    /// Re-points the player at a dummy entry after a countdown-length edit so a
    /// MC that is currently loaded picks up its new length without stopping
    /// in between.
    /// </summary>
    private void ReopenDummyEntry(string path)
    {
        // Position and play state are captured only when the loaded source is silent, i.e. a
        // placeholder entry. For a real song, elapsed stays 0 and nothing is restored.
        var wasMc = bgmPlayer.IsSilentSource;
        var wasPlaying = wasMc && bgmPlayer.IsPlaying;
        var elapsed = wasMc ? bgmPlayer.CurrentTime.TotalSeconds : 0;
        OpenDummyEntry(path, activeSongPlaylistId);
        // State is restored only if the reopened entry is still silent. For example, an MC playing
        // at 42 s is reopened, seeked back to 42 s and started again.
        if (bgmPlayer.IsSilentSource)
        {
            if (elapsed > 0) bgmPlayer.SeekSeconds(elapsed);
            if (wasPlaying) StartPlayback();
        }
        RefreshCursorState();
        UpdateTransportUi();
        UpdatePlayPauseIcon();
    }

    private static string GuideLabel(string guidePath)
        => BgmPlayerSettingsPolicy.GuideLabel(guidePath);

    /// <summary>
    /// Uses the same audio-extension filter as the song picker, and returns null when the pick
    /// yields no file.
    /// </summary>
    private async Task<string?> PickGuideFileAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        foreach (var ext in BgmPlayer.AudioFileExtensions)
            picker.FileTypeFilter.Add(ext);
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
        var file = await PickerHost.TryPickSingleFileAsync(picker, Content.XamlRoot, nameof(PickGuideFileAsync));
        return file?.Path;
    }

    // MARK: Transport

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // While a delayed start is pending, the play button cancels it instead of toggling
        // playback, and reports "not playing" to the play link.
        if (delayedStartCts != null)
        {
            AppAudioPlayLink.OnPlayButtonPressed(false);
            CancelDelayedStart();
            UpdatePlayPauseIcon();
            return;
        }
        // The policy picks between toggling the MC countdown, doing nothing, pausing, or (the
        // default branch) starting playback.
        switch (BgmTransportPolicy.PlayButton(McActive, mcPlannedSec, bgmPlayer.IsPlaying))
        {
            case PlayButtonAction.ToggleMcCountdown:
                // The MC countdown is only a flag here; the player itself is not touched.
                mcRunning = !mcRunning;
                UpdatePlayPauseIcon();
                break;
            case PlayButtonAction.None:
                UpdatePlayPauseIcon();
                break;
            case PlayButtonAction.Pause:
                AppAudioPlayLink.OnPlayButtonPressed(false);
                bgmPlayer.Pause();
                // Lyrics are told about the pause so their display follows the transport.
                LyricsManager.Instance.NotifyPlaybackChanged(false);
                UpdatePlayPauseIcon();
                break;
            default:
                AppAudioPlayLink.OnPlayButtonPressed(true);
                StartPlayback();
                break;
        }
    }

    private void StartPlayback()
    {
        // Any fade and any pending delayed start are cancelled first, so two starts never overlap.
        fadeOutCts?.Cancel();
        CancelDelayedStart();
        var path = appSetting.playListSetting.lastOpenedFilePath;
        // The last opened file is reopened when the policy asks for it. If opening leaves no
        // source, the method returns without playing.
        if (BgmTransportPolicy.NeedsReopenBeforePlay(bgmPlayer.HasSource, bgmPlayer.FileName != null, path))
        {
            OpenAndTrackFile(path, activeSongPlaylistId);
            if (!bgmPlayer.HasSource) return;
        }
        // Plan gets the song's planned start and the current position, both in milliseconds, and
        // returns a seek target and a wait. The seek is converted to seconds for SeekSeconds.
        var (seekMs, delayMs) = PlaylistStartPosition.Plan(CurrentSongStartMs(path), bgmPlayer.CurrentTime.TotalMilliseconds);
        if (seekMs > 0)
            bgmPlayer.SeekSeconds(seekMs / 1000.0);
        // A positive wait defers play through BeginDelayedStart; otherwise transport starts at
        // once.
        if (delayMs > 0)
            BeginDelayedStart(delayMs);
        else
            PlayNow();
    }

    /// <summary>Starts transport now, on the already-positioned player.</summary>
    private void PlayNow()
    {
        // A cancelled fade-out can leave a zero volume behind.
        bgmPlayer.Volume = (float)BgmFaderMeter.Volume;
        bgmPlayer.Play();
        Telemetry.TrackOnce(TelemetryEvent.BgmPlay);
        UpdatePlayPauseIcon();
    }

    /// <summary>
    /// True while a start-position delay is counting down.
    /// </summary>
    internal bool IsDelayedStartPending => delayedStartCts != null;

    /// <summary>
    /// Holds transport back by <paramref name="delayMs"/> after the player was
    /// seeked to the start position. Pause/Stop or another song's start
    /// cancels the wait.
    /// </summary>
    private async void BeginDelayedStart(int delayMs)
    {
        // The source is stored in delayedStartCts so the play button, Stop and StartPlayback can
        // cancel the wait through CancelDelayedStart.
        var cts = new CancellationTokenSource();
        delayedStartCts = cts;
        UpdatePlayPauseIcon();
        AppLog.Info("Player", $"再生開始位置: {delayMs}ms 待ってから再生する");
        try
        {
            // On cancellation the method returns without disposing, because CancelDelayedStart has
            // already disposed the source.
            await Task.Delay(delayMs, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // If delayedStartCts no longer holds this source, a newer call has replaced it, so this
        // wait does not start play.
        if (delayedStartCts != cts) return;
        delayedStartCts = null;
        cts.Dispose();
        // A failure in PlayNow is logged and the icon refreshed, so the button does not keep
        // showing the pending state.
        try
        {
            PlayNow();
        }
        catch (Exception ex)
        {
            AppLog.Error("Player", "delayed start failed", ex);
            UpdatePlayPauseIcon();
        }
    }

    private void CancelDelayedStart()
    {
        // The field is cleared before Cancel, so IsDelayedStartPending is already false and
        // BeginDelayedStart's ownership check fails for the cancelled wait.
        var cts = delayedStartCts;
        if (cts == null) return;
        delayedStartCts = null;
        cts.Cancel();
        cts.Dispose();
    }

    private int CurrentSongStartMs(string? path)
    {
        // A planned start applies only to a real song in an active playlist. An MC, an empty path,
        // a dummy entry or a missing playlist id gives 0.
        if (McActive || string.IsNullOrEmpty(path) || PlaylistItemViewModel.IsDummy(path))
            return 0;
        var listId = activeSongPlaylistId;
        if (string.IsNullOrEmpty(listId)) return 0;
        return PlaylistStore.Instance.GetPlan(listId, path).StartMs;
    }

    /// <summary>
    /// Opens a file chosen by the caller (e.g. the speed-key karaoke tab) and
    /// starts playback through StartPlayback, so a chosen song start is
    /// positioned.
    /// </summary>
    internal void OpenAndPlayFile(string filePath)
    {
        // Any fade is silenced first. The file is then opened with a null playlist id before
        // StartPlayback positions and starts it.
        CancelFadeOutForSongSwitch();
        OpenAndTrackFile(filePath, null);
        StartPlayback();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Stop is reported to the play link before the MC branch, so it is sent in both modes.
        AppAudioPlayLink.OnTransportPressed(AppAudioSettingsPolicy.PlayLinkCommand.Stop);
        if (McActive)
        {
            // In MC mode only the countdown stops; the player is left alone.
            StopMcCountdown();
            return;
        }
        CancelDelayedStart();
        fadeOutCts?.Cancel();
        bgmPlayer.Stop();
        // The fader volume is restored because a cancelled fade can leave the player quiet.
        bgmPlayer.Volume = (float)BgmFaderMeter.Volume;
        // The flag brackets the slider reset, so ValueChanged does not schedule a seek for it.
        isSyncingFromPlayback = true;
        PositionSlider.Value = 0;
        isSyncingFromPlayback = false;
        UpdatePositionTextFromPlayback();
        UpdatePlayPauseIcon();
    }

    /// <summary>
    /// Flips the fade-out button between idle and active. Active = the accent
    /// fill with the on-accent text colour.
    /// </summary>
    private void SetFadeOutButtonActive(bool active)
    {
        // The brushes are written under each key in FadeOutButtonBgKeys and FadeOutButtonFgKeys in
        // the button's own resources, and also set directly. The idle branch removes those same
        // keys and clears the local values, so the button falls back to its normal look.
        if (active)
        {
            var accent = ThemeBrushes.Follow("AccentFillColorDefaultBrush");
            foreach (var key in FadeOutButtonBgKeys)
                FadeOutButton.Resources[key] = accent;
            FadeOutButton.Background = accent;

            var onAccent = ThemeBrushes.Follow("TextOnAccentFillColorPrimaryBrush");
            foreach (var key in FadeOutButtonFgKeys)
                FadeOutButton.Resources[key] = onAccent;
            FadeOutButton.Foreground = onAccent;
        }
        else
        {
            foreach (var key in FadeOutButtonBgKeys)
                FadeOutButton.Resources.Remove(key);
            foreach (var key in FadeOutButtonFgKeys)
                FadeOutButton.Resources.Remove(key);
            FadeOutButton.ClearValue(Control.BackgroundProperty);
            FadeOutButton.ClearValue(Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// Silences a running fade-out so the next song can start clean. The fade's
    /// own cleanup runs on a continuation, which is too late if that song starts
    /// in the same frame.
    /// </summary>
    private void CancelFadeOutForSongSwitch()
    {
        // With no fade running this does nothing, so an ordinary song switch does not stop the
        // player.
        if (fadeOutCts == null) return;
        fadeOutCts.Cancel();
        // Stop and volume restore happen here synchronously, so they do not wait for the fade's
        // own cleanup.
        bgmPlayer.Stop();
        bgmPlayer.Volume = (float)BgmFaderMeter.Volume;
    }

    /// <summary>
    /// A manual fade never advances to the next song.
    /// </summary>
    private void FadeOutButton_Click(object sender, RoutedEventArgs e)
        => StartFadeOut(FadeOutSeconds, false);

    /// <summary>Length of the next fade-out, from settings.</summary>
    private double FadeOutSeconds
        => BgmTransportPolicy.ClampFadeOutSeconds(appSetting.playListSetting.fadeOutSeconds);

    /// <summary>Right-click the fade-out button to change its length.</summary>
    private void AttachFadeOutSecondsEntry()
    {
        // The tooltip is set once here and again after every accepted change, so it always shows
        // the current length.
        UpdateFadeOutToolTip();
        FadeOutButton.RightTapped += (_, e) =>
        {
            // Marking the event handled keeps the right-tap from routing further once the flyout
            // opens.
            e.Handled = true;
            // The parser accepts 0.5 to 30 seconds in 0.1 steps, with an optional unit suffix, and
            // returns null to reject other text. The accepted value is clamped again before it is
            // stored.
            ValueInputFlyout.Show(FadeOutButton,
                $"フェードアウトの秒数 ({BgmTransportPolicy.FormatFadeOutSeconds(0.5)} 〜 {BgmTransportPolicy.FormatFadeOutSeconds(30)} 秒、0.1 秒刻み)。"
                    + $"既定 {BgmTransportPolicy.FormatFadeOutSeconds(5)} 秒",
                BgmTransportPolicy.FormatFadeOutSeconds(FadeOutSeconds),
                text => NumericEntryPolicy.ParseNumber(
                    text, 0.5, 30,
                    0.1, "秒", "sec", "s") is { IsAccepted: true } result
                    ? result.Value
                    : null,
                seconds =>
                {
                    appSetting.playListSetting.fadeOutSeconds = BgmTransportPolicy.ClampFadeOutSeconds(seconds);
                    AppSetting.RequestSave();
                    UpdateFadeOutToolTip();
                    AppLog.Info("Player", $"fade-out seconds set to {appSetting.playListSetting.fadeOutSeconds:0.0}");
                });
        };
    }

    private void UpdateFadeOutToolTip()
        => ToolTipService.SetToolTip(FadeOutButton, BgmTransportPolicy.FadeOutButtonToolTip(FadeOutSeconds));

    private async void StartFadeOut(double seconds, bool advanceAfter)
    {
        // Only one fade runs at a time, and only on a playing song.
        if (fadeOutCts != null) return;
        if (!bgmPlayer.IsPlaying) return;

        fadeOutCts = new CancellationTokenSource();
        var token = fadeOutCts.Token;
        SetFadeOutButtonActive(true);
        bgmPlayer.SetFadingOut(true);
        // The starting volume is kept so it can be put back after the final stop.
        var originalVolume = bgmPlayer.Volume;
        // Each step waits 50 ms while playing. If FadeSteps returned 100, the fade would take
        // about 5 s of play, excluding paused time.
        var steps = BgmTransportPolicy.FadeSteps(seconds);

        try
        {
            for (var i = 0; i < steps; i++)
            {
                if (token.IsCancellationRequested) break;
                // A paused song holds the fade where it is, and the fade goes on when it resumes.
                if (bgmPlayer.IsPaused) { i--; await Task.Delay(50, token); continue; }
                // If playback ended outside the fade, the loop breaks. The token is not cancelled,
                // so the stop-and-restore below and the advance still run.
                if (!bgmPlayer.IsPlaying) break;
                // Each step scales the starting volume by FadeRatio for the current step, not the
                // current volume, so steps do not compound.
                bgmPlayer.Volume = originalVolume * BgmTransportPolicy.FadeRatio(i, steps);
                await Task.Delay(50, token);
            }
            // Only an uncancelled fade stops and restores here. The cancelling paths (Stop, song
            // switch, PlayNow) set the volume themselves.
            if (!token.IsCancellationRequested)
            {
                bgmPlayer.Stop();
                bgmPlayer.Volume = originalVolume;
            }
        }
        catch (TaskCanceledException) { }
        catch (Exception ex) { AppLog.Error("Player", "fade out failed", ex); }
        finally
        {
            // Completion is read from the token before the source is disposed.
            var completed = !token.IsCancellationRequested;
            // By this point fadeOutCts can only be this fade's own source, because the start of
            // StartFadeOut refuses to start a second fade while one is running.
            fadeOutCts?.Dispose();
            fadeOutCts = null;
            SetFadeOutButtonActive(false);
            bgmPlayer.SetFadingOut(false);
            UpdatePlayPauseIcon();
            // The cursor advances with autoplay only when the caller asked for it and the fade was
            // not cancelled.
            if (completed && advanceAfter)
                MoveCursor(1, autoPlay: true);
        }
    }

    /// <summary>
    /// Swaps between the play and pause pictures. Setting the Source only
    /// when it actually changes avoids re-decoding the bitmap on every position
    /// tick, which this is called from.
    /// </summary>
    private void UpdatePlayPauseIcon()
    {
        var image = IsPlayingForUi ? PauseIconImage : PlayIconImage;
        if (!ReferenceEquals(PlayButtonImage.Source, image))
            PlayButtonImage.Source = image;
    }

    /// <summary>
    /// Each bitmap is created lazily once and cached in a static field, so the reference comparison
    /// in UpdatePlayPauseIcon works.
    /// </summary>
    private static BitmapImage PlayIconImage
        => playIconImage ??= new BitmapImage(new Uri("ms-appx:///Resource/Icons/player_play.png"));

    private static BitmapImage PauseIconImage
        => pauseIconImage ??= new BitmapImage(new Uri("ms-appx:///Resource/Icons/player_pause.png"));

    // MARK: Slider

    private void PositionSlider_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // While dragging, ValueChanged only updates the time text; the seek waits for release.
        isDraggingPosition = true;
    }

    private void PositionSlider_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Release applies a single seek for the whole drag.
        if (!isDraggingPosition) return;
        isDraggingPosition = false;
        ApplySeekFromSlider();
    }

    private void PositionSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Values pushed by playback are ignored, so they never cause a seek.
        if (isSyncingFromPlayback) return;
        UpdatePositionTextFromSlider((int)PositionSlider.Value);
        if (isDraggingPosition) return;
        // Reset the quiet-period timer on every tick; seek fires once drag pauses.
        if (seekApplyTimer == null)
        {
            // The timer is created once and restarted on each change. Several arrow-key steps in a
            // row therefore seek only once, 120 ms after the last one.
            seekApplyTimer = CreateSeekApplyTimer();
        }
        seekApplyTimer.Stop();
        seekApplyTimer.Start();
    }

    private DispatcherTimer CreateSeekApplyTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        timer.Tick += (_, _) =>
        {
            // The timer stops itself on tick, so it fires once per quiet period.
            seekApplyTimer?.Stop();
            ApplySeekFromSlider();
        };
        return timer;
    }

    private void ApplySeekFromSlider()
    {
        // Stopping the timer here keeps a release and a pending tick from both seeking.
        seekApplyTimer?.Stop();
        if (McActive) return;  // the MC countdown owns seeking
        bgmPlayer.Seek((int)PositionSlider.Value);
    }

    // MARK: Output route

    private void InitOutputRouteChecks()
    {
        OutputRouteHeader.Text = "音声出力先";
        // Each checkbox gets a wrapping label and a tooltip for its target.
        foreach (var (check, target) in new[]
        {
            (MonitorOutputCheck, AudioOutputTarget.Monitor),
            (BroadcastOutputCheck, AudioOutputTarget.Broadcast),
            (SendToOthersCheck, AudioOutputTarget.Others),
        })
        {
            // Wrap instead of truncating long labels.
            check.Content = new TextBlock { Text = AudioOutputRouteMenu.Label(target), TextWrapping = TextWrapping.Wrap };
            ToolTipService.SetToolTip(check, AudioOutputRouteMenu.ToolTip(target));
        }
        // The checks start from the player's current route.
        SyncOutputRouteChecks();
    }

    private void SyncOutputRouteChecks()
    {
        var route = bgmPlayer.OutputRoute;
        MonitorOutputCheck.IsChecked = route.Monitor;
        BroadcastOutputCheck.IsChecked = route.Broadcast;
        SendToOthersCheck.IsChecked = route.Others;
    }

    private void OutputRouteCheck_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate (null) checkbox counts as on.
        bgmPlayer.OutputRoute = new AudioOutputRoute(
            MonitorOutputCheck.IsChecked ?? true,
            BroadcastOutputCheck.IsChecked ?? true,
            SendToOthersCheck.IsChecked ?? true);
        AppLog.Info("Player", $"BGM output route = {bgmPlayer.OutputRoute}");
        // The tab badges are refreshed because they reflect the route.
        UpdateTabBadges();
    }

    // MARK: Tabs

    private void InitPlayerTabs()
    {
        // The more-below hint is recomputed whenever the offset or either size changes.
        TabScrollViewer.ViewChanged += (_, _) => UpdateTabScrollHint();
        TabScrollViewer.SizeChanged += (_, _) => UpdateTabScrollHint();
        TabScrollContent.SizeChanged += (_, _) => UpdateTabScrollHint();
        ApplyPlayerTabsExpanded();
        // An unknown saved tab falls back to the Output tab.
        PlayerTabBar.SelectedItem = BgmTransportPolicy.NormalizePlayerTab(appSetting.uiSetting.lastPlayerTab) switch
        {
            "Karaoke" => KaraokeTabItem,
            "SpeedKey" => SpeedKeyTabItem,
            "Metronome" => MetronomeTabItem,
            _ => OutputTabItem,
        };
    }

    /// <summary>SelectionChanged handler for the tab bar. Only one panel is
    /// expanded at a time.</summary>
    private void PlayerTabBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        var item = sender.SelectedItem;
        // The tag strings match those in InitPlayerTabs, so the stored value maps back to the same
        // tab.
        var tag = item == KaraokeTabItem ? "Karaoke"
                : item == SpeedKeyTabItem ? "SpeedKey"
                : item == MetronomeTabItem ? "Metronome"
                : "Output";
        OutputTabPanel.Visibility = tag == "Output" ? Visibility.Visible : Visibility.Collapsed;
        KaraokeTabPanel.Visibility = tag == "Karaoke" ? Visibility.Visible : Visibility.Collapsed;
        SpeedKeyTabPanel.Visibility = tag == "SpeedKey" ? Visibility.Visible : Visibility.Collapsed;
        MetronomeTabPanel.Visibility = tag == "Metronome" ? Visibility.Visible : Visibility.Collapsed;
        // Each tab change scrolls back to the top.
        TabScrollViewer?.ChangeView(null, 0, null, disableAnimation: true);
        // The tag is kept in settings so InitPlayerTabs can restore it.
        appSetting.uiSetting.lastPlayerTab = tag;
        // The metronome beat timer is updated because its tab may have become visible or hidden.
        UpdateMetronomeBeatTimer();
    }

    private void UpdateTabScrollHint()
    {
        var show = BgmTransportPolicy.ShowsMoreBelow(
            TabScrollViewer.ScrollableHeight, TabScrollViewer.VerticalOffset);
        var visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is written only when it changes, since this runs on every scroll event.
        if (TabScrollMoreHint.Visibility != visibility)
            TabScrollMoreHint.Visibility = visibility;
    }

    /// <summary>Scrolls the panel one viewport, or to the end when what is left
    /// is shorter than a viewport.</summary>
    private void TabScrollMoreHint_Click(object sender, RoutedEventArgs e)
    {
        var target = BgmTransportPolicy.MoreBelowTarget(
            TabScrollViewer.ScrollableHeight, TabScrollViewer.VerticalOffset, TabScrollViewer.ViewportHeight);
        TabScrollViewer.ChangeView(null, target, null, disableAnimation: false);
    }

    private void PlayerTabsToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new state is the opposite of the current visibility, and it is saved at once.
        appSetting.uiSetting.playerTabsExpanded = PlayerTabsPanel.Visibility != Visibility.Visible;
        appSetting.Save();
        ApplyPlayerTabsExpanded();
    }

    private void VolumeOrientationButton_Click(object sender, RoutedEventArgs e)
    {
        // The orientation flips and is saved before it is applied.
        appSetting.uiSetting.playerVolumeVertical = !appSetting.uiSetting.playerVolumeVertical;
        appSetting.Save();
        ApplyVolumeOrientation();
    }
}
