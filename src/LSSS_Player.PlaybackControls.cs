/*
 * Wires the player's practice controls: the volume layout, speed and key, per-song volume and
 * repeat memory, the guide-track monitor, vocal cancel, and a periodic tick that keeps the seek
 * bar, meters and playlist marks in step. Most handlers push a change to bgmPlayer, store it in
 * appSetting, and also store it in PlaylistStore when a song playlist is active. DispatcherTimers
 * debounce slider-driven changes so that a drag applies or saves once it settles. The isLoading
 * flags are raised while the code writes control values itself, so the matching change handlers
 * return early instead of echoing the value back.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using Windows.System;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Windows.UI;

namespace PribeZa;

/// <summary>カラオケ練習用プレイヤー。再生と練習機能のUI。</summary>
public sealed partial class LSSS_Player
{
    /// <summary>
    /// Rebuilds the grid layout from the saved flag. Vertical gives the volume panel an auto-width
    /// column across two rows and moves the tabs border to row 2, column 1, also across two rows.
    /// Horizontal shrinks that column to zero width and puts the tabs in row 3 across both columns.
    /// The button label names the orientation a click will switch to.
    /// </summary>
    void ApplyVolumeOrientation()
    {
        bool vertical = appSetting.uiSetting.playerVolumeVertical;
        VolumeColumn.Width = vertical ? GridLength.Auto : new GridLength(0);
        Grid.SetRowSpan(VolumePanel, vertical ? 2 : 1);
        Grid.SetColumnSpan(VolumePanel, vertical ? 1 : 2);
        VolumePanel.Margin = vertical ? new Thickness(0, 0, 12, 0) : new Thickness(0);
        Grid.SetRow(PlayerTabsBorder, vertical ? 2 : 3);
        Grid.SetRowSpan(PlayerTabsBorder, vertical ? 2 : 1);
        Grid.SetColumn(PlayerTabsBorder, vertical ? 1 : 0);
        Grid.SetColumnSpan(PlayerTabsBorder, vertical ? 1 : 2);
        BgmFaderMeter.IsVertical = vertical;
        BgmFaderMeter.HorizontalAlignment = vertical
            ? Microsoft.UI.Xaml.HorizontalAlignment.Left
            : Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        VolumeOrientationButton.Content = vertical ? "横" : "縦";
        ToolTipService.SetToolTip(VolumeOrientationButton,
            vertical
                ? "音量スライダーを横置きに戻します"
                : "音量スライダーを縦置きにします (左端に立て、便利な機能を右に並べます)");
    }

    /// <summary>テスト用: 音量スライダーの縦置きを切り替える。</summary>
    internal void SetVolumeVerticalForTest(bool vertical)
    {
        // The flag is saved before the layout is applied, so the screen and the stored setting
        // agree.
        appSetting.uiSetting.playerVolumeVertical = vertical;
        appSetting.Save();
        ApplyVolumeOrientation();
    }

    /// <summary>
    /// Shows or hides the tab panel from the saved flag and swaps the chevron glyph, then refreshes
    /// the badges and the metronome beat timer.
    /// </summary>
    void ApplyPlayerTabsExpanded()
    {
        bool expanded = appSetting.uiSetting.playerTabsExpanded;
        PlayerTabsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        PlayerTabsChevron.Glyph = expanded ? "\uE70D" : "\uE76C";
        // This must follow the Visibility change, because UpdateTabBadges passes the collapsed
        // state of PlayerTabsPanel to TabBadges.
        UpdateTabBadges();
        UpdateMetronomeBeatTimer();
    }

    /// <summary>
    /// Collects the live control state into the tab labels. An indeterminate output checkbox counts
    /// as on. Vocal cancel counts only when it is exactly true. Speed is rounded to a whole
    /// percent, and the metronome counts as off when there is no record.
    /// </summary>
    void UpdateTabBadges()
    {
        var record = BgmMetronome.CurrentRecord;
        PlayerTabLabels labels = BgmTransportPolicy.TabBadges(
            new AudioOutputRoute(MonitorOutputCheck.IsChecked ?? true, BroadcastOutputCheck.IsChecked ?? true, SendToOthersCheck.IsChecked ?? true),
            VocalCancelCheck.IsChecked == true,
            (int)Math.Round(SpeedSlider.Value),
            currentKeySemitones,
            record?.enabled ?? false,
            PlayerTabsPanel.Visibility != Visibility.Visible);
        OutputTabItem.Text = labels.Output;
        KaraokeTabItem.Text = labels.Karaoke;
        SpeedKeyTabItem.Text = labels.SpeedKey;
        MetronomeTabItem.Text = labels.Metronome;
        PlayerTabsHeaderText.Text = labels.Header;
    }

    void SpeedSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // SetSpeedKeyUi and SyncSpeedKeyUiFromPlayer raise this flag and apply the value
        // themselves, so the debounce is skipped here.
        if (isLoadingSpeedKeyUi)
        {
            return;
        }

        // The text updates at once on every step, while the player waits for the debounce below.
        UpdateSpeedText((int)Math.Round(e.NewValue));

        // Debounce: each change restarts a 150 ms timer, so ApplySpeedKey runs once, 150 ms after
        // the slider stops moving.
        speedApplyTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The handler is removed before it is added, so repeated changes leave exactly one
        // subscription and each tick applies only once.
        speedApplyTimer.Tick -= SpeedApplyTimer_Tick;
        speedApplyTimer.Tick += SpeedApplyTimer_Tick;
        speedApplyTimer.Stop();
        speedApplyTimer.Start();
    }

    void SpeedApplyTimer_Tick(object? sender, object e)
    {
        // Stopping the timer makes it one-shot; otherwise it would reapply every 150 ms.
        speedApplyTimer?.Stop();
        ApplySpeedKey();
    }

    void SpeedResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Value raises ValueChanged, so the reset goes through the same 150 ms debounce.
        SpeedSlider.Value = 100;
    }

    void KeyDownButton_Click(object sender, RoutedEventArgs e) => ChangeKey(-1);

    void KeyUpButton_Click(object sender, RoutedEventArgs e) => ChangeKey(1);

    /// <summary>
    /// A delta equal to minus the current key returns it to zero, for example -3 when the key is
    /// +3.
    /// </summary>
    void KeyResetButton_Click(object sender, RoutedEventArgs e) => ChangeKey(-currentKeySemitones);

    /// <summary>
    /// Key steps are applied at once with no debounce. StepKey decides the new value from the
    /// current key and the step.
    /// </summary>
    void ChangeKey(int delta)
    {
        currentKeySemitones = BgmPlayerSettingsPolicy.StepKey(currentKeySemitones, delta);
        UpdateKeyText();
        ApplySpeedKey();
    }

    /// <summary>
    /// Turns the rounded percent into a rate (for example 85 becomes 0.85) and sends it with the
    /// key. The player is updated first because RecordSongSettingsIfEnabled reads speed and pitch
    /// back from bgmPlayer.
    /// </summary>
    void ApplySpeedKey()
    {
        int percent = (int)Math.Round(SpeedSlider.Value);
        bgmPlayer.SetSpeedPitch(percent / 100.0, currentKeySemitones);
        RecordSongSettingsIfEnabled();
        UpdateTabBadges();
    }

    void UpdateSpeedText(int percent)
    {
        SpeedText.Text = BgmPlayerSettingsPolicy.SpeedText(percent);
    }

    void UpdateKeyText()
    {
        KeyText.Text = BgmPlayerSettingsPolicy.KeyText(currentKeySemitones);
    }

    /// <summary>
    /// Loads a stored speed and key into the UI under the loading flag so the ValueChanged handler
    /// stays quiet. Any pending debounce tick is stopped so an earlier drag cannot overwrite these
    /// values. The player is then set once, directly. This path does not record per-song settings.
    /// </summary>
    void SetSpeedKeyUi(int speedPercent, int keySemitones)
    {
        isLoadingSpeedKeyUi = true;
        try
        {
            speedApplyTimer?.Stop();
            SpeedSlider.Value = BgmPlayerSettingsPolicy.ClampSpeedPercent(speedPercent);
            currentKeySemitones = BgmPlayerSettingsPolicy.ClampKey(keySemitones);
            UpdateSpeedText((int)SpeedSlider.Value);
            UpdateKeyText();
        }
        finally
        {
            isLoadingSpeedKeyUi = false;
        }

        // This runs after the guard, using the slider value as clamped above.
        bgmPlayer.SetSpeedPitch(SpeedSlider.Value / 100.0, currentKeySemitones);
        UpdateTabBadges();
    }

    /// <summary>
    /// Works the other way: reads the player's current rate and pitch into the controls without
    /// sending anything back to the player or recording it.
    /// </summary>
    void SyncSpeedKeyUiFromPlayer()
    {
        isLoadingSpeedKeyUi = true;
        try
        {
            SpeedSlider.Value = BgmPlayerSettingsPolicy.SpeedPercentFromPlayer(bgmPlayer.PlaybackSpeed);
            currentKeySemitones = bgmPlayer.PitchSemitones;
            UpdateSpeedText((int)SpeedSlider.Value);
            UpdateKeyText();
        }
        finally
        {
            isLoadingSpeedKeyUi = false;
        }

        UpdateTabBadges();
    }

    void RememberVolumeCheck_Click(object sender, RoutedEventArgs e)
    {
        // Turning this on captures the current song's settings right away and flushes the playlist
        // store. Save runs either way so the flag itself is kept.
        bool remember = RememberVolumeCheck.IsChecked == true;
        appSetting.playListSetting.rememberVolumePerSong = remember;
        if (remember)
        {
            RecordSongSettingsIfEnabled();
            PlaylistStore.Instance.FlushPendingSave();
        }

        appSetting.Save();
    }

    /// <summary>ルーム画面のスライダーから音量が変わったときに呼ぶ。</summary>
    internal void ApplyVolumeFromRoomCard(float volume)
    {
        // The fader display and the player are set together. Saving is left to the 600 ms timer in
        // RecordSongSettingsIfEnabled.
        BgmFaderMeter.Volume = volume;
        bgmPlayer.Volume = volume;
        RecordSongSettingsIfEnabled();
    }

    /// <summary>
    /// Writes the current song's settings to as many as two places. The playlist store gets only
    /// volume and repeat, deferred, and only when a playlist is active. The app setting gets
    /// volume, repeat, speed percent and key. A 600 ms debounce then saves both.
    /// </summary>
    void RecordSongSettingsIfEnabled()
    {
        string filePath = appSetting.playListSetting.lastOpenedFilePath;
        if (!BgmPlayerSettingsPolicy.ShouldRecordSongSettings(
                appSetting.playListSetting.rememberVolumePerSong, filePath))
        {
            return;
        }

        if (activeSongPlaylistId is not null)
        {
            PlaylistStore.Instance.SetSongSettingsDeferred(activeSongPlaylistId, filePath,
                bgmPlayer.Volume, bgmPlayer.Repeat);
        }

        appSetting.playListSetting.SetSongSettings(
            filePath,
            bgmPlayer.Volume,
            bgmPlayer.Repeat,
            (int)Math.Round(bgmPlayer.PlaybackSpeed * 100.0),
            bgmPlayer.PitchSemitones);

        // This uses the same restart pattern as the speed timer, so a run of volume changes
        // produces one save, 600 ms after the last one.
        volumeSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        volumeSaveTimer.Tick -= VolumeSaveTimer_Tick;
        volumeSaveTimer.Tick += VolumeSaveTimer_Tick;
        volumeSaveTimer.Stop();
        volumeSaveTimer.Start();
    }

    void VolumeSaveTimer_Tick(object? sender, object e)
    {
        volumeSaveTimer?.Stop();
        // The flag is checked again because it may have been turned off during the wait. The
        // playlist flush runs regardless.
        if (appSetting.playListSetting.rememberVolumePerSong)
        {
            appSetting.Save();
        }

        PlaylistStore.Instance.FlushPendingSave();
    }

    /// <summary>
    /// Gathers the app-setting entry (only when remembering) and the playlist record (only when a
    /// playlist is active), and lets ResolveOnOpen decide. Speed and key are set first through
    /// SetSpeedKeyUi. Volume changes only when a value is resolved; otherwise the current volume
    /// stays. Repeat is applied to the player, the button and the global setting.
    /// </summary>
    void ApplySongSettingsOnOpen(string filePath)
    {
        bool remember = appSetting.playListSetting.rememberVolumePerSong;
        var song = remember ? appSetting.playListSetting.GetSongEntry(filePath) : null;
        var playlistRecord = activeSongPlaylistId is null
            ? null
            : PlaylistStore.Instance.GetSongSettings(activeSongPlaylistId, filePath);
        var songOpen = BgmPlayerSettingsPolicy.ResolveOnOpen(
            remember,
            activeSongPlaylistId is not null,
            playlistRecord is { } pr ? new PlaylistSongSettings(pr.volume, pr.repeat) : null,
            song is null
                ? null
                : new SongSettingsMemory(song.volume, song.repeat, song.speedPercent, song.keySemitones));

        SetSpeedKeyUi(songOpen.SpeedPercent, songOpen.KeySemitones);
        if (songOpen.Volume is { } nextVolume)
        {
            bgmPlayer.Volume = nextVolume;
            BgmFaderMeter.Volume = nextVolume;
        }

        bgmPlayer.Repeat = songOpen.Repeat;
        RepeatButton.IsChecked = songOpen.Repeat;
        appSetting.playListSetting.repeat = songOpen.Repeat;

        if (songOpen.StartPlaylistRecord)
        {
            // This writes the player's volume and repeat after they were applied above, so the
            // record holds the resolved values.
            PlaylistStore.Instance.SetSongSettingsDeferred(activeSongPlaylistId!, filePath,
                bgmPlayer.Volume, bgmPlayer.Repeat);
            PlaylistStore.Instance.FlushPendingSave();
        }

        // RestoreGuideForCurrentSong reads lastOpenedFilePath rather than filePath, so that
        // setting must already name this song.
        RestoreGuideForCurrentSong();
        UpdateGuideUi();
        BgmMetronome.OnSongOpened(filePath, activeSongPlaylistId);
    }

    /// <summary>
    /// Applies repeat to the player and the global setting, records it and saves. When per-song
    /// memory is on and the playing song's playlist is the one on screen, the first row with the
    /// current path gets the loop mark and the totals are refreshed. Later rows with the same path
    /// are left as they are.
    /// </summary>
    void RepeatButton_Click(object sender, RoutedEventArgs e)
    {
        bool on = RepeatButton.IsChecked == true;
        bgmPlayer.Repeat = on;
        appSetting.playListSetting.repeat = on;
        RecordSongSettingsIfEnabled();
        appSetting.Save();

        if (appSetting.playListSetting.rememberVolumePerSong &&
            activeSongPlaylistId == displayedPlaylistId)
        {
            string path = appSetting.playListSetting.lastOpenedFilePath;
            foreach (var entry in PlaylistItems)
            {
                if (entry.FilePath == path)
                {
                    entry.IsLooping = on;
                    RefreshPlaylistTotals();
                    break;
                }
            }
        }
    }

    // -------------------------------------------------------------------
    // ガイド曲モニター
    // -------------------------------------------------------------------

    void InitGuideUi()
    {
        // Both guide volumes are clamped to 0 through 4 before the faders display them.
        bgmPlayer.GuideMonitorEnabled = appSetting.playListSetting.guideMonitorEnabled;
        bgmPlayer.GuideVolume = Math.Clamp(appSetting.playListSetting.guideVolume, 0f, 4f);
        bgmPlayer.MonitorMainVolume = Math.Clamp(appSetting.playListSetting.monitorMainVolume, 0f, 4f);
        GuideMonitorCheck.IsChecked = bgmPlayer.GuideMonitorEnabled;
        MonitorMainVolumeFader.Volume = bgmPlayer.MonitorMainVolume;
        MonitorMainVolumeFader.VolumeChangedByUser += (_, vol) =>
        {
            bgmPlayer.MonitorMainVolume = (float)vol;
            appSetting.playListSetting.monitorMainVolume = (float)vol;
            appSetting.Save();
        };
        GuideVolumeFader.Volume = bgmPlayer.GuideVolume;

        GuideVolumeFader.VolumeChangedByUser += (_, vol) =>
        {
            bgmPlayer.GuideVolume = (float)vol;
            appSetting.playListSetting.guideVolume = (float)vol;
            appSetting.Save();
        };

        // The guide is reopened only when monitoring is on, a song is loaded and no guide is
        // loaded yet.
        if (bgmPlayer.GuideMonitorEnabled && bgmPlayer.FileName != null && !bgmPlayer.IsGuideLoaded)
        {
            RestoreGuideForCurrentSong();
        }

        UpdateGuideUi();
    }

    /// <summary>
    /// Returns 0 when there is no song or the song is a dummy row. With no active playlist, a
    /// default snapshot stands in for the plan. ResolveGuideOffsetSec chooses between the plan's
    /// offset and the app-setting offset.
    /// </summary>
    double CurrentGuideOffsetSec()
    {
        var cur = appSetting.playListSetting.lastOpenedFilePath;
        if (string.IsNullOrEmpty(cur) || PlaylistItemViewModel.IsDummy(cur))
        {
            return 0;
        }

        PlaylistEntrySnapshot plan = activeSongPlaylistId is null
            ? default
            : PlaylistStore.Instance.GetPlan(activeSongPlaylistId, cur);
        return BgmPlayerSettingsPolicy.ResolveGuideOffsetSec(cur, plan.GuidePath, plan.GuideOffsetSec,
            appSetting.playListSetting.GetGuideOffsetSec(cur));
    }

    void GuideOffsetBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // While UpdateGuideUi writes the box, this flag keeps that write from starting a save.
        if (isLoadingGuideUi)
        {
            return;
        }

        // The 400 ms debounce means the offset is normalized, saved and applied once typing or
        // spinning stops.
        guideOffsetTimer ??= CreateGuideOffsetTimer();
        guideOffsetTimer.Stop();
        guideOffsetTimer.Start();
    }

    /// <summary>
    /// The tick lambda is attached once here, at creation, and stops the timer so it fires only
    /// once per restart.
    /// </summary>
    DispatcherTimer CreateGuideOffsetTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) =>
        {
            guideOffsetTimer?.Stop();
            ApplyGuideOffsetFromUi();
        };
        return timer;
    }

    void ApplyGuideOffsetFromUi()
    {
        // The normalized value is saved before it is applied to the player.
        double v = BgmPlayerSettingsPolicy.NormalizeGuideOffset(GuideOffsetBox.Value);
        SaveGuideOffset(v);
        bgmPlayer.SetGuideOffsetSeconds(v);
    }

    /// <summary>
    /// Stores the offset in the playlist store when a playlist is active, and always in the app
    /// setting. It does nothing when there is no real song.
    /// </summary>
    void SaveGuideOffset(double seconds)
    {
        var cur = appSetting.playListSetting.lastOpenedFilePath;
        if (string.IsNullOrEmpty(cur) || PlaylistItemViewModel.IsDummy(cur))
        {
            return;
        }

        if (activeSongPlaylistId is not null)
        {
            PlaylistStore.Instance.SetGuideOffsetSec(activeSongPlaylistId, cur, seconds);
        }

        appSetting.playListSetting.SetGuideOffsetSec(cur, seconds);
        appSetting.Save();
    }

    void RestoreGuideForCurrentSong()
    {
        var cur = appSetting.playListSetting.lastOpenedFilePath;
        // The guide is closed when monitoring is off or there is no real song to pair with.
        if (!bgmPlayer.GuideMonitorEnabled || string.IsNullOrEmpty(cur) || PlaylistItemViewModel.IsDummy(cur))
        {
            bgmPlayer.CloseGuide();
            return;
        }

        string? path = BgmPlayerSettingsPolicy.ChooseGuidePath(
            bgmPlayer.GuideMonitorEnabled,
            cur,
            activeSongPlaylistId is not null ? PlaylistStore.Instance.GetGuidePath(activeSongPlaylistId, cur) : null,
            appSetting.playListSetting.GetGuidePair(cur));
        // A chosen path that no longer exists on disk also closes the guide. The offset is set
        // before OpenGuide so playback starts aligned.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            bgmPlayer.SetGuideOffsetSeconds(CurrentGuideOffsetSec());
            bgmPlayer.OpenGuide(path);
        }
        else
        {
            bgmPlayer.CloseGuide();
        }
    }

    /// <summary>
    /// Persists the flag, then opens or closes the guide to match it and refreshes the panel.
    /// </summary>
    void GuideMonitorCheck_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = GuideMonitorCheck.IsChecked == true;
        bgmPlayer.GuideMonitorEnabled = enabled;
        appSetting.playListSetting.guideMonitorEnabled = enabled;
        appSetting.Save();
        RestoreGuideForCurrentSong();
        UpdateGuideUi();
    }

    /// <summary>
    /// As an async void handler, this catches its own exceptions, which would otherwise be raised
    /// on the dispatcher.
    /// </summary>
    async void GuideSelectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string songPath = appSetting.playListSetting.lastOpenedFilePath;
            if (string.IsNullOrEmpty(songPath) || PlaylistItemViewModel.IsDummy(songPath))
            {
                return;
            }

            string? path = await PickGuideFileAsync();
            if (path is null)
            {
                return;
            }

            bgmPlayer.SetGuideOffsetSeconds(CurrentGuideOffsetSec());
            // The pairing is stored only when OpenGuide reports success, together with the offset
            // currently resolved for the song.
            if (bgmPlayer.OpenGuide(path))
            {
                appSetting.playListSetting.SetGuidePair(songPath, path, CurrentGuideOffsetSec());
                appSetting.Save();
                if (activeSongPlaylistId is not null)
                {
                    PlaylistStore.Instance.SetGuidePath(activeSongPlaylistId, songPath, path);
                }
            }

            UpdateGuideUi();
        }
        catch (OperationCanceledException)
        {
            // A cancellation is only logged; any other failure also shows a 4.2-second error
            // toast.
            AppLog.Info("Player", "guide select failed (canceled)");
        }
        catch (Exception ex)
        {
            AppLog.Error("Player", "guide select failed", ex);
            Toast.Show("ガイド曲を選べませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
        }
    }

    void GuideClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes the guide and clears the stored pair with offset 0. The playlist store is touched
        // only when there is a song path.
        bgmPlayer.CloseGuide();
        string songPath = appSetting.playListSetting.lastOpenedFilePath;
        appSetting.playListSetting.SetGuidePair(songPath, null, 0);
        appSetting.Save();
        if (activeSongPlaylistId is not null && !string.IsNullOrEmpty(songPath))
        {
            PlaylistStore.Instance.SetGuidePath(activeSongPlaylistId, songPath, null);
        }

        UpdateGuideUi();
    }

    /// <summary>
    /// The options show whenever monitoring is on; the volume faders show only once a guide is
    /// loaded.
    /// </summary>
    void UpdateGuideUi()
    {
        bool on = bgmPlayer.GuideMonitorEnabled;
        GuideOptionsPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        GuideVolumesPanel.Visibility = on && bgmPlayer.IsGuideLoaded ? Visibility.Visible : Visibility.Collapsed;
        GuideFileText.Text = BgmPlayerSettingsPolicy.GuideFileText(
            bgmPlayer.IsGuideLoaded, bgmPlayer.GuideFilePath);

        isLoadingGuideUi = true;
        try
        {
            // Any pending offset edit is dropped, and the box is rewritten with the stored offset
            // rounded to milliseconds, under the loading flag.
            guideOffsetTimer?.Stop();
            GuideOffsetBox.Value = Math.Round(CurrentGuideOffsetSec(), 3);
        }
        finally
        {
            isLoadingGuideUi = false;
        }

        // ASIO単独のとき、ガイドがPC出力に出ない場合の注意（簡易モニターの制約）。
        bool asioOnly = SessionManager.ResolveRecordingRoleForDisplay() == AudioRoleId.Monitor;
        // The warning appears only when monitoring is on and the recording role for display
        // resolves to Monitor.
        GuideAsioWarningText.Visibility =
            on && asioOnly ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Loads the saved settings into the player, then mirrors them into the controls under the
    /// loading flag so their handlers do not write back. The amount is stored as 0 to 1 and shown
    /// as 0 to 100, so 0.35 puts the slider at 35.
    /// </summary>
    void LoadVocalCancelSettings()
    {
        isLoadingVocalCancelUi = true;
        try
        {
            bgmPlayer.VocalCancelEnabled = appSetting.bgmSetting.vocalCancelEnabled;
            bgmPlayer.VocalCancelAmount = (float)Math.Clamp(appSetting.bgmSetting.vocalCancelAmount, 0.0, 1.0);
            bgmPlayer.VocalCancelMode = NormalizeVocalCancelMode(appSetting.bgmSetting.vocalCancelMode);
            bgmPlayer.VocalCancelReduceReverb = appSetting.bgmSetting.vocalCancelReduceReverb;

            VocalCancelCheck.IsChecked = bgmPlayer.VocalCancelEnabled;
            VocalCancelAmountSlider.Value = bgmPlayer.VocalCancelAmount * 100.0;
            SelectVocalCancelMode(bgmPlayer.VocalCancelMode);
            VocalCancelReduceReverbCheck.IsChecked = bgmPlayer.VocalCancelReduceReverb;
            UpdateVocalCancelUi();
        }
        finally
        {
            isLoadingVocalCancelUi = false;
        }
    }

    void VocalCancelCheck_Click(object sender, RoutedEventArgs e)
    {
        bool on = VocalCancelCheck.IsChecked == true;
        bgmPlayer.VocalCancelEnabled = on;
        appSetting.bgmSetting.vocalCancelEnabled = on;
        appSetting.Save();
        UpdateVocalCancelUi();
        UpdateTabBadges();
    }

    void VocalCancelAmountSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (isLoadingVocalCancelUi)
        {
            return;
        }

        // The policy maps the slider value back to an amount. This handler uses
        // AppSetting.RequestSave instead of the Save call the other handlers use.
        double amount = BgmPlayerSettingsPolicy.VocalCancelAmountFromSlider(e.NewValue);
        bgmPlayer.VocalCancelAmount = (float)amount;
        appSetting.bgmSetting.vocalCancelAmount = amount;
        AppSetting.RequestSave();
        UpdateVocalCancelAmountText();
    }

    void VocalCancelModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLoadingVocalCancelUi)
        {
            return;
        }

        // A selection that is not a ComboBoxItem is ignored; otherwise its Tag is normalized
        // before it is stored.
        if (VocalCancelModeCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        string mode = NormalizeVocalCancelMode(item.Tag as string);
        bgmPlayer.VocalCancelMode = mode;
        appSetting.bgmSetting.vocalCancelMode = mode;
        appSetting.Save();
    }

    void VocalCancelReduceReverbCheck_Click(object sender, RoutedEventArgs e)
    {
        bool on = VocalCancelReduceReverbCheck.IsChecked == true;
        bgmPlayer.VocalCancelReduceReverb = on;
        appSetting.bgmSetting.vocalCancelReduceReverb = on;
        appSetting.Save();
    }

    void UpdateVocalCancelUi()
    {
        VocalCancelOptionsPanel.Visibility = VocalCancelCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateVocalCancelAmountText();
    }

    void UpdateVocalCancelAmountText()
    {
        VocalCancelAmountText.Text = BgmPlayerSettingsPolicy.VocalCancelAmountText(VocalCancelAmountSlider.Value);
    }

    /// <summary>
    /// Selects the item whose Tag matches the normalized mode exactly (ordinal). If nothing
    /// matches, index 1 is selected.
    /// </summary>
    void SelectVocalCancelMode(string mode)
    {
        string normalized = NormalizeVocalCancelMode(mode);
        foreach (object item in VocalCancelModeCombo.Items)
        {
            if (item is ComboBoxItem comboItem &&
                string.Equals(comboItem.Tag as string, normalized, StringComparison.Ordinal))
            {
                VocalCancelModeCombo.SelectedItem = comboItem;
                return;
            }
        }

        VocalCancelModeCombo.SelectedIndex = 1;
    }

    static string NormalizeVocalCancelMode(string? mode)
    {
        return BgmPlayerSettingsPolicy.NormalizeVocalCancelMode(mode);
    }

    /// <summary>
    /// Runs the periodic refresh: meters, the play icon, playlist marks and the sequence clock
    /// advance by 0.05. In MC mode only the MC position UI follows.
    /// </summary>
    void PositionTimer_Tick(object? sender, object e)
    {
        UpdateMeter();
        UpdatePlayPauseIcon();
        UpdatePlaylistHighlight();
        AdvanceSequenceClock(0.05);

        if (McActive)
        {
            UpdateMcPositionUi();
            return;
        }

        if (!bgmPlayer.IsPlaying)
        {
            // While the user drags or a seek is still pending, the paused slider is left alone.
            if (isDraggingPosition || seekApplyTimer?.IsEnabled == true)
            {
                return;
            }

            int parked = bgmPlayer.GetPositionPerMille();
            // The slider is written only when it differs, wrapped in isSyncingFromPlayback so the
            // change is marked as coming from playback.
            if ((int)PositionSlider.Value != parked)
            {
                isSyncingFromPlayback = true;
                PositionSlider.Value = parked;
                isSyncingFromPlayback = false;
            }

            // Packs whole seconds of position and length into one key, for example 83.7 s of 245 s
            // gives 83000245. The text is rebuilt only when that key changes.
            long posKey = (long)bgmPlayer.CurrentTime.TotalSeconds * 1000000L + (long)bgmPlayer.TotalTime.TotalSeconds;
            if (posKey != idlePositionTextKey)
            {
                idlePositionTextKey = posKey;
                UpdatePositionTextFromPlayback();
            }
            return;
        }

        // Resetting the key makes the first idle tick after a pause refresh the text.
        idlePositionTextKey = -1;
        if (!isDraggingPosition)
        {
            isSyncingFromPlayback = true;
            PositionSlider.Value = bgmPlayer.GetPositionPerMille();
            isSyncingFromPlayback = false;
        }

        UpdatePositionTextFromPlayback();
    }

    void UpdateMeter()
    {
        bool stereo = bgmPlayer.IsStereo;
        BgmFaderMeter.IsStereo = stereo;
        // A stereo source feeds two level bars; mono uses the single level.
        if (stereo)
        {
            BgmFaderMeter.Level = bgmPlayer.LevelL;
            BgmFaderMeter.LevelR = bgmPlayer.LevelR;
        }
        else
        {
            BgmFaderMeter.Level = bgmPlayer.Level;
        }

        MonitorMainVolumeFader.Level = bgmPlayer.MonitorMainLevel;
        GuideVolumeFader.Level = bgmPlayer.GuideLevel;
    }

    /// <summary>プレイリスト行へ再生マーク（▶=再生中・■=一時停止）を付ける。</summary>
    void UpdatePlaylistHighlight()
    {
        bool playing = IsPlayingForUi;
        string? curPath = appSetting.playListSetting.lastOpenedFilePath;
        // Every row whose path equals the current one gets a mark, so duplicate entries are all
        // marked.
        foreach (var it in PlaylistItems)
        {
            it.Highlight = it.FilePath == curPath
                ? (playing ? PlaylistItemViewModel.HighlightState.Playing : PlaylistItemViewModel.HighlightState.CurrentStopped)
                : PlaylistItemViewModel.HighlightState.None;
        }
    }

    static string FormatTime(TimeSpan t)
    {
        return BgmTransportPolicy.FormatClock(t);
    }

    /// <summary>プレーヤーの再生位置から 現在/総長 の表示とつまみの時刻を更新する。</summary>
    void UpdatePositionTextFromPlayback()
    {
        TimeSpan cur = bgmPlayer.CurrentTime;
        TimeSpan total = bgmPlayer.TotalTime;
        PositionText.Text = BgmTransportPolicy.PositionText(cur, total);
        PositionSlider.ThumbText = FormatTime(cur);
    }

    /// <summary>シークバー位置（1/1000）から 現在/総長 の表示を更新する（ドラッグ中も表示は変える）。</summary>
    void UpdatePositionTextFromSlider(int perMille)
    {
        // The idle key is reset so the next paused tick rewrites the text from the player after a
        // drag.
        idlePositionTextKey = -1;
        TimeSpan total = bgmPlayer.TotalTime;
        TimeSpan cur = BgmTransportPolicy.PositionFromPerMille(total, perMille);
        PositionText.Text = BgmTransportPolicy.PositionText(cur, total);
        PositionSlider.ThumbText = FormatTime(cur);
    }

    /// <summary>
    /// Rebuilds the rows from the store's current playlist under a flag that marks the rebuild. The
    /// flag is released before the totals are refreshed. displayedPlaylistId is set here and
    /// compared in RepeatButton_Click. Dummy rows get a duration of 0 instead of a lookup.
    /// </summary>
    void RefreshPlaylist()
    {
        isRefreshingPlaylist = true;
        try
        {
        PlaylistItems.Clear();
        var store = PlaylistStore.Instance;
        displayedPlaylistId = store.CurrentId;
        foreach (var entry in store.GetEntries(displayedPlaylistId))
        {
            PlaylistItems.Add(new PlaylistItemViewModel
            {
                FilePath = entry.Path,                    // フルパス（ロード・削除・並べ替えの識別用）
                SongTitle = entry.SongTitle,
                RowColor = entry.RowColor,
                PlannedSec = entry.PlannedSec,
                IsLooping = entry.Repeat,
                DurationSec = PlaylistItemViewModel.IsDummy(entry.Path) ? 0 : EffectiveDurationSec(entry.Path)
            });
        }
        }
        finally
        {
            isRefreshingPlaylist = false;
        }

        RefreshPlaylistTotals();
    }
}
