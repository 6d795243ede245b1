/*
 * Builds the player window, restores the last opened song, and routes song opening from the file
 * picker, drag and drop, and the recording menu into one path, `OpenAndTrackFile`.
 * `appSetting.playListSetting.lastOpenedFilePath` serves as the shared "current song" key: the
 * constructor, the lyrics button, setlist staging and title refresh all read it, and it is written
 * only after a song opens. `activeSongPlaylistId` must be set through `SetSourcePlaylist` before a
 * song opens, because the title lookup and setlist staging depend on it. The constructor
 * subscribes to events on the shared player, the font service and the duration cache, and
 * `OnClosed` flushes pending debounced work before unsubscribing them. Auto-record follows the
 * player's playing-state events and owns only the recordings it started.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Path = System.IO.Path;

namespace PribeZa
{
    public sealed partial class LSSS_Player : Window
    {
        // 段取りを保存し、値が変わったときだけ、開いている曲なら保存後の値を歌詞側へ渡す。
        private void SaveSetlistStaging(string playlistId, string path, string chosen)
        {
            // The value is read back after saving and compared with the value from before, not
            // with `chosen`. This way the change check reflects what the store actually kept, and
            // an ordinal match ends the method without touching the lyrics.
            PlaylistStore store = PlaylistStore.Instance;
            string before = store.GetStagingPattern(playlistId, path);
            store.SetStagingPattern(playlistId, path, chosen);
            string saved = store.GetStagingPattern(playlistId, path);
            if (string.Equals(before, saved, System.StringComparison.Ordinal))
            {
                return;
            }
            // The lyrics side is told only when this path is the opened song and it was opened
            // from this same playlist. The same file staged in another playlist leaves the lyrics
            // alone.
            if (path == appSetting.playListSetting.lastOpenedFilePath
                && activeSongPlaylistId == playlistId)
            {
                LyricsManager.Instance.SetSetlistStagingPattern(path, saved);
            }
        }

        /// <summary>
        /// An MC entry counts as running exactly when `mcPath` is non-null.
        /// </summary>
        private bool McActive => mcPath != null;

        /// <summary>
        /// Assigned in the constructor and cleared in `OnClosed` only while it still points at that
        /// window. An older window closing therefore never clears a newer one.
        /// </summary>
        internal static LSSS_Player Current { get; private set; }

        // 歌詞連動: 進行位置の読み取り専用スナップショット。
        public static BgmCursorSnapshot CursorSnapshot => Current?.cursorSnapshot;

        private readonly List<Ellipse> metronomeBeatDots = new();
        /// <summary>
        /// -1 means no beat is currently highlighted.
        /// </summary>
        private int metronomeShownBeat = -1;

        private readonly BgmPlayer bgmPlayer = BgmPlayer.Instance;
        private readonly AppSetting appSetting = AppSetting.Instance;
        private bool isLoadingVocalCancelUi = true;

        /// <summary>プレイリスト行のコレクション。</summary>
        public ObservableCollection<PlaylistItemViewModel> PlaylistItems { get; } = new ObservableCollection<PlaylistItemViewModel>();
        private int lastCursorIndex = -1; // カーソル行の移動検知用（-1 = 無し）
        private string displayedPlaylistId = "";
        private int mcShownSec = -1; // MC の残り秒表示（-1 = 未表示）
        private string lastTotalsText = ""; // 合計時間・残り時間の文字列キャッシュ

        private string cursorTitle = "";
        private string cursorPrevTitle = "";
        private string cursorNextTitle = "";
        // 歌詞連動の進行位置スナップショット
        private readonly BgmCursorSnapshot cursorSnapshot = new BgmCursorSnapshot();
        private long idlePositionTextKey = -1; // 0 秒表示の書き換え抑止
        private DateTime _lastItemClickAt = DateTime.MinValue; // 行クリックの連打抑止

        private long songOfferKey = long.MinValue;
        private long songOfferAckedLast = -1;

        public LSSS_Player()
        {
            // Must come first, because every following line touches controls defined in the XAML.
            InitializeComponent();
            Title = "BGM Player";
            SliderValueEntry.AttachPercent(MetronomeVolumeSlider, "メトロノームの音量", 1d, 1d);
            AttachFadeOutSecondsEntry();
            Current = this;
            appSetting.uiSetting.playerWindow.AttachTo(this, NarrowWidth, 740, false);
            WindowGroup.Register(this);
            ApplySongTitleFont();
            AppFonts.Changed += OnFontsChanged;
            WindowEventHooks.AddActivated(this, PlayerWindow_Activated);
            PlayButton.ContextFlyout = AppAudioPlayLink.CreateMenu(() => Content?.XamlRoot);
            BgmFaderMeter.Volume = bgmPlayer.Volume;
            // A user drag on the fader writes the volume to the player and then records per-song
            // settings when that option is enabled.
            BgmFaderMeter.VolumeChangedByUser += (_, vol) =>
            {
                bgmPlayer.Volume = (float)vol;
                RecordSongSettingsIfEnabled();
            };
            RememberVolumeCheck.IsChecked = appSetting.playListSetting.rememberVolumePerSong;
            AutoRecordCheck.IsChecked = appSetting.playListSetting.autoRecord;
            RestoreOriginalSpeedCheck.IsChecked = appSetting.recordingSetting.restoreOriginalSpeed;
            InitGuideUi();
            bgmPlayer.PlayingStateChanged += OnBgmPlayingStateChanged;
            bgmPlayer.PlaybackEnded += OnBgmPlaybackEnded;
            bgmPlayer.PlaybackFailed += OnBgmPlaybackFailed;
            SongDurationCache.Instance.DurationResolved += OnSongDurationResolved;
            sequentialPlay = appSetting.playListSetting.sequentialPlay;
            SequentialPlayCheck.IsChecked = sequentialPlay;
            InitOutputRouteChecks();
            bgmPlayer.Repeat = appSetting.playListSetting.repeat;
            RepeatButton.IsChecked = bgmPlayer.Repeat;
            LoadVocalCancelSettings();
            InitMetronomeTab();
            InitPlayerTabs();
            ApplyVolumeOrientation();
            SyncSpeedKeyUiFromPlayer();
            // `bgmPlayer` is the shared instance, so a song can already be loaded when the window
            // opens. In that case only the label is refreshed, and the restore block below is
            // skipped by its `FileName == null` test.
            if (bgmPlayer.FileName != null) UpdateCurrentSongLabel();

            // 前回開いていた曲を復元する（読めなければ何もしない）
            string lastPath = appSetting.playListSetting.lastOpenedFilePath;
            // On restore, the playlist remembered as the last source is offered before the current
            // one. This differs from user opens, which prefer the current playlist.
            if (!string.IsNullOrEmpty(lastPath)) SetSourcePlaylist(FindSourcePlaylist(lastPath, true));
            // A dummy path goes to `OpenDummyEntry`. A real path opens only if the file still
            // exists, so a moved file just leaves nothing loaded. Any exception is swallowed so
            // that a broken last song cannot stop the window from being built.
            if (!string.IsNullOrEmpty(lastPath) && bgmPlayer.FileName == null)
            {
                try
                {
                    if (PlaylistItemViewModel.IsDummy(lastPath))
                    {
                        OpenDummyEntry(lastPath, activeSongPlaylistId);
                    }
                    else if (File.Exists(lastPath))
                    {
                        bgmPlayer.OpenFile(lastPath, appSetting.asioSetting.sampleRate,
                            PlaylistStore.Instance.ResolveSongTitle(activeSongPlaylistId, lastPath));
                        UpdateCurrentSongLabel();
                        ApplySetlistStaging(lastPath);
                        LyricsManager.Instance.LoadForOpenedSong(lastPath, null);
                        ApplySongSettingsOnOpen(lastPath);
                    }
                }
                catch (Exception)
                {
                }
            }
            // If the last entry is a dummy but no MC entry is running and no file is loaded, the
            // MC entry is started here. The `McActive` test keeps it from starting twice after
            // `OpenDummyEntry` above.
            if (PlaylistItemViewModel.IsDummy(appSetting.playListSetting.lastOpenedFilePath)
                && !McActive && bgmPlayer.FileName == null)
            {
                BeginMcEntry(appSetting.playListSetting.lastOpenedFilePath, activeSongPlaylistId);
            }

            // The list is bound and its `CollectionChanged` handler attached before
            // `RefreshPlaylist`, so the refresh fills the bound collection with the handler
            // already in place.
            PlaylistListView.ItemsSource = PlaylistItems;
            PlaylistItems.CollectionChanged += PlaylistItems_CollectionChanged;
            RefreshPlaylistSelector();
            RefreshPlaylist();
            bool showPlaylist = appSetting.playListSetting.showPlaylist;
            PlaylistToggle.IsChecked = showPlaylist;
            PlaylistPanel.Visibility = showPlaylist ? Visibility.Visible : Visibility.Collapsed;
            UpdateTransportLayout(showPlaylist);

            // The handlers are registered with `handledEventsToo` set to true because the Slider
            // handles pointer press and release itself; without it these handlers would not run. A
            // lost pointer capture is routed to the release handler, so an interrupted drag ends
            // the same way as a normal release.
            PositionSlider.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(PositionSlider_PointerPressed), true);
            PositionSlider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(PositionSlider_PointerReleased), true);
            PositionSlider.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(PositionSlider_PointerReleased), true);

            // Ticks every 50 ms, which is about 20 updates per second.
            positionTimer = new DispatcherTimer();
            positionTimer.Interval = TimeSpan.FromMilliseconds(50);
            positionTimer.Tick += PositionTimer_Tick;
            positionTimer.Start();
            if (!McActive) UpdatePositionTextFromSlider((int)PositionSlider.Value);
            UpdateTransportUi();

            if (Content is FrameworkElement contentRoot)
            {
                // Drop targets are enabled only once the content tree has loaded.
                contentRoot.Loaded += (_, _) => DropTargets.EnableAll(contentRoot, "player");
            }
            WindowEventHooks.AddClosed(this, OnClosed);
        }

        private void OnClosed(object sender, WindowEventArgs args)
        {
            // Set first, so a font change that was queued earlier returns without touching the
            // closed window.
            isWindowClosed = true;
            // Archive work is cancelled only before its commit has begun; a commit already in
            // progress is left to finish.
            if (!archiveCommitStarted) archiveCancellation?.Cancel();
            if (Current == this) Current = null;
            try
            {
                positionTimer?.Stop();
                positionTimer = null;
                PlaylistItems.CollectionChanged -= PlaylistItems_CollectionChanged;
                // 保留中の保存・適用はここで済ませる
                if (orderSavePending)
                {
                    orderSavePending = false;
                    SavePlaylistOrder(false);
                }
                if (speedApplyTimer?.IsEnabled == true)
                {
                    speedApplyTimer.Stop();
                    ApplySpeedKey();
                }
                speedApplyTimer = null;
                if (guideOffsetTimer?.IsEnabled == true)
                {
                    guideOffsetTimer.Stop();
                    ApplyGuideOffsetFromUi();
                }
                guideOffsetTimer = null;
                if (volumeSaveTimer?.IsEnabled == true)
                {
                    volumeSaveTimer.Stop();
                    // The volume is saved only when volumes are remembered per song; otherwise the
                    // pending save is simply dropped.
                    if (appSetting.playListSetting.rememberVolumePerSong) appSetting.Save();
                }
                volumeSaveTimer = null;
                PlaylistStore.Instance.FlushPendingSave();
                SongDurationCache.Instance.Flush();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block repeats the stops and the unsubscribes so that timers and
                // handlers are released even if flushing threw. The repeats are harmless because
                // every step is null-conditional or a removal.
                positionTimer?.Stop();
                positionTimer = null;
                speedApplyTimer?.Stop();
                speedApplyTimer = null;
                guideOffsetTimer?.Stop();
                guideOffsetTimer = null;
                volumeSaveTimer?.Stop();
                volumeSaveTimer = null;
                PlaylistItems.CollectionChanged -= PlaylistItems_CollectionChanged;
                SongDurationCache.Instance.DurationResolved -= OnSongDurationResolved;
                AppFonts.Changed -= OnFontsChanged;
                try
                {
                    // Wrapped on its own so that a failing stop cannot keep the player event
                    // handlers attached below.
                    bgmPlayer.Stop();
                }
                catch (Exception)
                {
                }
                bgmPlayer.PlayingStateChanged -= OnBgmPlayingStateChanged;
                bgmPlayer.PlaybackEnded -= OnBgmPlaybackEnded;
                bgmPlayer.PlaybackFailed -= OnBgmPlaybackFailed;
            }
        }

        private void ApplySongTitleFont()
        {
            FileNameText.FontFamily = AppFonts.XamlFontFamily(FontRole.SongTitle, true);
            FileNameText.FontSize = AppFonts.SizeOf(FontRole.SongTitle);
        }

        private void OnFontsChanged()
        {
            if (isWindowClosed) return;
            // Font changes may arrive off the UI thread. In that case the method re-queues itself
            // on the window's dispatcher, and the closed check runs again when the queued call
            // arrives.
            if (!DispatcherQueue.HasThreadAccess)
            {
                DispatcherQueue.TryEnqueue(OnFontsChanged);
                return;
            }
            ApplySongTitleFont();
        }

        // 歌詞ウィンドウ（遅延生成・単一インスタンス）
        internal static LSSS_Lyrics EnsureLyricsWindow()
        {
            // The window is held in a static field. Its Closed hook resets the field to null, so
            // the next call creates a fresh window and `IsLyricsWindowOpen` becomes false again.
            if (lyricsWindow == null)
            {
                lyricsWindow = new LSSS_Lyrics();
                WindowEventHooks.AddClosed(lyricsWindow, (_, _) => lyricsWindow = null);
            }
            return lyricsWindow;
        }

        internal static bool IsLyricsWindowOpen => lyricsWindow != null;

        /// <summary>
        /// 歌詞ウィンドウを表示する。
        /// </summary>
        private void OpenLyricsButton_Click(object sender, RoutedEventArgs e)
        {
            // ボタンで開く = 今かかっている曲に合わせて読み込み直す。編集中 / 受信中は変えない。
            string bgmPath = appSetting.playListSetting.lastOpenedFilePath;
            // Lyrics are reloaded only when neither editing nor receiving is active and the song
            // key actually differs. This avoids reloading lyrics for the same song. Dummy entries
            // are keyed by their path with the dummy prefix removed.
            if (!string.IsNullOrEmpty(bgmPath)
                && !LyricsManager.Instance.IsEditing && !LyricsManager.Instance.IsReceiver)
            {
                string songPath = PlaylistItemViewModel.StripDummyPrefix(bgmPath);
                if (LyricsManager.Instance.CurrentSongKey != LyricsManager.MakeSongKey(songPath))
                {
                    LyricsManager.Instance.LoadForSong(songPath);
                }
            }
            EnsureLyricsWindow().Activate();
        }

        private void PlayerRoot_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // A non-negative index marks a hold-pad key. Such keys are ignored while focus is in a
            // text input, so typing does not trigger sounds; other keys go to `TryTrigger`.
            int holdPad = SfxKeyboard.HoldPadIndexFor(e.Key);
            if (holdPad >= 0)
            {
                // フォーカスが入力コントロールにあるキー入力は拾わない
                if (SfxKeyboard.IsTypingTarget(Content?.XamlRoot)) return;
                e.Handled = true;
                SfxKeyboard.BeginHold(holdPad);
                return;
            }
            if (SfxKeyboard.TryTrigger(Content?.XamlRoot, e.Key)) e.Handled = true;
        }

        private void PlayerRoot_KeyUp(object sender, KeyRoutedEventArgs e)
        {
            // Releasing a hold key ends the hold without the typing-focus check, so a hold still
            // stops if focus moved into an input while the key was down.
            int holdPad = SfxKeyboard.HoldPadIndexFor(e.Key);
            if (holdPad < 0) return;
            e.Handled = true;
            SfxKeyboard.EndHold(holdPad);
        }

        /// <summary>フォーカスを失ったら長押し中の音を落とす（押しっぱなしの鳴りっぱなし防止）</summary>
        private void PlayerWindow_Activated(object sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
                AuxSoundEngine.ReleaseAllHolds();
        }

        private void PlaylistToggle_Click(object sender, RoutedEventArgs e)
        {
            bool show = PlaylistToggle.IsChecked == true;
            PlaylistPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            UpdateTransportLayout(show);
            appSetting.playListSetting.showPlaylist = show;
            appSetting.Save();
            // アプリ本来の横幅に戻す／プレイリスト用に広げる（高さは今のまま）
            try
            {
                // The new width comes from the policy, using the DPI scale of this window's
                // handle. The resize happens only when the width changes, and the current height
                // is kept.
                nint hwnd = WindowNative.GetWindowHandle(this);
                var aw = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
                var cur = aw.Size;
                int w = BgmTransportPolicy.PlaylistToggleWidth(
                    cur.Width, show, WideWidth, NarrowWidth, WindowDpi.ScaleFor(hwnd));
                if (w != cur.Width) aw.Resize(new Windows.Graphics.SizeInt32(w, cur.Height));
            }
            catch (Exception)
            {
                // 幅の調整失敗で開閉を止めない
            }
        }

        private void AddToPlaylistButton_Click(object sender, RoutedEventArgs e)
        {
            string filePath = appSetting.playListSetting.lastOpenedFilePath;
            if (string.IsNullOrEmpty(filePath)) return;
            // The playlist is refreshed only when the file was actually added; an entry that is
            // already present changes nothing.
            if (PlaylistStore.Instance.AddToCurrentIfAbsent(filePath)) RefreshPlaylist();
        }

        private void AutoRecordCheck_Click(object sender, RoutedEventArgs e)
        {
            bool on = AutoRecordCheck.IsChecked == true;
            appSetting.playListSetting.autoRecord = on;
            appSetting.Save();
            // Turning auto-record on mid-playback can start recording immediately. Setting
            // `autoRecordStarted` marks the recording as auto-owned, so the end-of-playback
            // transition stops it.
            if (BgmTransportPolicy.StartsAutoRecordOnEnable(
                    on, bgmPlayer.IsPlaying, PlaybackRecorder.Instance.IsRecording))
            {
                autoRecordStarted = RecordingController.Start(); // 今から開始し、終了で止める
                if (!autoRecordStarted) NotifyAutoRecordStartFailed(); // 開始できなかった理由を告げる
            }
        }

        /// <summary>
        /// 自動録音が始められなかったとき、その理由（RecordingController.LastStartError）を告げる。
        /// </summary>
        private async void NotifyAutoRecordStartFailed()
        {
            // With no stored reason no dialog appears. The method is `async void`, so every
            // exception is caught inside it rather than escaping to the caller.
            string message = RecordingController.LastStartError;
            if (message == null) return; // 理由が無いときは告げない
            try
            {
                var dlg = new ContentDialog
                {
                    Title = "自動録音を開始できません",
                    Content = message,
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot,
                };
                await DialogHost.ShowAsync(dlg);
            }
            catch (Exception)
            {
                // 通知失敗で先を止めない
            }
        }

        private void RestoreOriginalSpeedCheck_Click(object sender, RoutedEventArgs e)
        {
            appSetting.recordingSetting.restoreOriginalSpeed = RestoreOriginalSpeedCheck.IsChecked == true;
            appSetting.Save();
        }

        private void OnBgmPlayingStateChanged(bool playing)
        {
            // Playing-state events may come from a non-UI thread, so the handler runs inline only
            // with dispatcher access and is queued otherwise.
            if (DispatcherQueue.HasThreadAccess)
            {
                HandleAutoRecordTransition(playing);
                return;
            }

            DispatcherQueue.TryEnqueue(() => HandleAutoRecordTransition(playing));
        }

        private void HandleAutoRecordTransition(bool playing)
        {
            if (playing)
            {
                if (BgmTransportPolicy.StartsAutoRecordOnPlay(
                        appSetting.playListSetting.autoRecord, bgmPlayer.IsSilentSource,
                        PlaybackRecorder.Instance.IsRecording))
                {
                    autoRecordStarted = RecordingController.Start(); // 再生開始で録音開始
                    if (!autoRecordStarted) NotifyAutoRecordStartFailed();
                }
            }
            else
            {
                if (BgmTransportPolicy.StopsAutoRecordOnEnd(
                        autoRecordStarted, PlaybackRecorder.Instance.IsRecording))
                {
                    RecordingController.Stop();
                }

                // Cleared on every non-playing transition, whether or not a stop happened. The
                // next play decision therefore starts without ownership of any earlier recording.
                autoRecordStarted = false;
            }
        }

        private string FindLatestRecordingFile()
        {
            try
            {
                string folder = RecordingFileNameBuilder.ResolveFolder(appSetting.recordingSetting.folderPath);
                // Searches the recording folder and its direct subfolders only, keeps the four
                // listed extensions compared case-insensitively, and returns the file with the
                // latest UTC write time. For example, with `a.wav` at the root, `s1/b.mp3`, and a
                // live recording into `s2`, the folder `s2` is skipped and the newer of `a.wav`
                // and `b.mp3` wins. It returns null if the folder is missing or an error occurs.
                if (!Directory.Exists(folder)) return null;

                // 録音中の進行中ファイルと録音セッションフォルダは除外する
                PlaybackRecorder rec = PlaybackRecorder.Instance;
                string inProgressFile = rec.IsRecording ? rec.CurrentFilePath : null;
                string liveSessionFolder = rec.IsRecording ? rec.CurrentSessionFolder : null;

                var exts = new[] { ".wav", ".mp3", ".m4a", ".wma" };
                // 録音先の直下と、その一段下のフォルダを見る
                IEnumerable<string> all = Directory.EnumerateFiles(folder);
                foreach (string sub in Directory.EnumerateDirectories(folder))
                {
                    if (liveSessionFolder != null
                        && string.Equals(sub, liveSessionFolder,
                               StringComparison.OrdinalIgnoreCase)) continue;
                    try { all = all.Concat(Directory.EnumerateFiles(sub)); }
                    catch { /* 他プロセスの掃除で消えた等 */ }
                }
                return all
                    .Where(f => exts.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .Where(f => inProgressFile == null ||
                                !string.Equals(f, inProgressFile, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void RecordingMenuFlyout_Opening(object sender, object e)
        {
            // The result is cached when the menu opens. Both menu items act on this cached path
            // rather than searching again.
            latestRecordingFile = FindLatestRecordingFile();
            bool has = latestRecordingFile != null;
            OpenRecordingFolderMenuItem.IsEnabled = has;
            ListenRecordingMenuItem.IsEnabled = has;
        }

        private void OpenRecordingFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (latestRecordingFile == null) return;
            OpenContainingFolder(latestRecordingFile);
        }

        private void ListenRecordingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (latestRecordingFile == null) return;
            // Any running fade-out is cancelled before a new song is opened.
            CancelFadeOutForSongSwitch();
            OpenAndTrackFile(latestRecordingFile);
        }

        private async void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileOpenPicker();
                nint hwnd = WindowNative.GetWindowHandle(this);
                InitializeWithWindow.Initialize(picker, hwnd);
                foreach (string ext in BgmPlayer.AudioFileExtensions) picker.FileTypeFilter.Add(ext);
                picker.SuggestedStartLocation = PickerLocationId.MusicLibrary;
                StorageFile file = await PickerHost.TryPickSingleFileAsync(
                    picker, Content.XamlRoot, "OpenButton_Click");
                // A null result from the picker host opens nothing. A cancellation is only logged,
                // while other failures are logged and shown as a toast.
                if (file != null) OpenAndTrackFile(file.Path);
            }
            catch (OperationCanceledException)
            {
                AppLog.Info("Player", "open song failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Player", "open song failed", ex);
                Toast.Show("曲を開けませんでした: " + ex.Message, ToastLevel.Error, this);
            }
        }

        private void BgmDropArea_DragOver(object sender, DragEventArgs e)
        {
            // Drag-over accepts any storage items. Filtering down to audio happens at drop time,
            // so dropping only non-audio files does nothing.
            bool acceptsBgmFile = e.DataView.Contains(StandardDataFormats.StorageItems);
            LogDragOver(DropAreaName(sender, "player"), e, acceptsBgmFile);
            if (!acceptsBgmFile) return;

            e.AcceptedOperation = DataPackageOperation.Copy;
            SetDragCaption(e, "BGMとして読み込み");
        }

        private async void BgmDropArea_Drop(object sender, DragEventArgs e)
        {
            string area = DropAreaName(sender, "player");
            try
            {
                List<string> audioFiles = await GetDroppedAudioFilePathsAsync(e, area);
                if (audioFiles.Count == 0) return; // 対応する音声ファイルが無ければ何もしない
                // When several audio files are dropped, only the first one is opened.
                OpenAndTrackFile(audioFiles[0]);
            }
            catch (OperationCanceledException)
            {
                AppLog.Info("Player", "bgm drop failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Player", "bgm drop failed", ex);
                Toast.Show("曲を開けませんでした: " + ex.Message, ToastLevel.Error, this);
            }
        }

        internal static void LogDragOver(string area, DragEventArgs e, bool accepted)
        {
            string formats = string.Join(",", e.DataView.AvailableFormats);
            string key = $"{area}|{formats}|{accepted}";
            long now = Environment.TickCount64;
            // ドラッグが動いている間ずっと呼ばれる。同じ接触の記録は間引く
            if (key == lastDragLogKey && unchecked(now - lastDragLogTick) < DragLogThrottleMs) return;
            lastDragLogKey = key;
            lastDragLogTick = now;
            DragDropDiagnostics.Record($"over area={area} accepted={accepted} formats=[{formats}]");
        }

        internal static string DropAreaName(object sender, string fallback)
        {
            string name = (sender as FrameworkElement)?.Name;
            // Falls back to the given area name when the sender is not a `FrameworkElement` or has
            // an empty `Name`.
            return !string.IsNullOrEmpty(name) ? name : fallback;
        }

        internal static void SetDragCaption(DragEventArgs e, string caption)
        {
            DragUIOverride ui = e.DragUIOverride;
            // With no drag UI override available, no caption is set and the drag continues
            // unchanged.
            if (ui == null) return;
            ui.Caption = caption;
            ui.IsCaptionVisible = true;
        }

        /// <summary>
        /// ドロップされた項目のパスを集める。列挙が終わるまでドラッグ操作を保留する。
        /// </summary>
        internal static async Task<List<string>> GetDroppedFilePathsAsync(DragEventArgs e, string area)
        {
            // The deferral keeps the drop operation pending while the paths are read. The finally
            // block completes it even if reading throws.
            DragOperationDeferral deferral = e.GetDeferral();
            try
            {
                return await ReadDroppedFilePathsAsync(e.DataView, area);
            }
            finally
            {
                deferral.Complete();
            }
        }

        internal static async Task<List<string>> GetDroppedAudioFilePathsAsync(DragEventArgs e, string area)
        {
            List<string> paths = await GetDroppedFilePathsAsync(e, area);
            // Unsupported items are dropped silently from the result. For example, if `a.mp3` is
            // supported and `notes.txt` is not, the log shows `accepted=1
            // unsupportedExtensions=[.txt]`.
            var audio = paths.Where(BgmPlayer.IsSupportedAudioFile).ToList();
            if (audio.Count < paths.Count)
            {
                // 捨てた項目は拡張子の内訳だけを残す（ファイル名は持たない）
                DragDropDiagnostics.Record($"drop-audio area={area} accepted={audio.Count} " +
                    $"unsupportedExtensions=[{string.Join(",", paths.Where(p => !BgmPlayer.IsSupportedAudioFile(p)).Select(Path.GetExtension))}]");
            }
            return audio;
        }

        internal static string FirstAudioFile(IEnumerable<string> paths) =>
            paths.FirstOrDefault(BgmPlayer.IsSupportedAudioFile);

        private void SetSourcePlaylist(string playlistId)
        {
            activeSongPlaylistId = playlistId;
            // A null id clears only the active playlist and keeps `lastSourcePlaylistId`, so later
            // lookups can still put it first.
            if (playlistId != null) lastSourcePlaylistId = playlistId;
        }

        private static string FindSourcePlaylist(string path, bool preferLast)
        {
            PlaylistStore store = PlaylistStore.Instance;
            // The two branches pass the same two candidates in opposite order. With `preferLast`,
            // the last source playlist is offered before the current one; otherwise the current
            // one comes first.
            return preferLast
                ? store.FindPlaylistContaining(path, new[] { lastSourcePlaylistId, store.CurrentId })
                : store.FindPlaylistContaining(path, new[] { store.CurrentId, lastSourcePlaylistId });
        }

        internal void OpenAndTrackFile(string filePath, string fromPlaylistId = null)
        {
            // Delayed starts and entry-effect progress are reset, and setlist staging is applied,
            // before opening. These steps happen even when the open then fails.
            CancelDelayedStart(); // 遅延開始の予約を破棄
            SetSourcePlaylist(fromPlaylistId ?? FindSourcePlaylist(filePath, false));
            // 入場効果の経過を新しい曲のためにリセットする
            entryElapsedSec = 0d;
            entryFadeStarted = false;
            ApplySetlistStaging(filePath);

            try
            {
                if (PlaylistItemViewModel.IsDummy(filePath))
                {
                    // A dummy entry stores its path before `OpenDummyEntry` runs. A real file
                    // stores its path only after `OpenFile` succeeds, so a failed open keeps the
                    // previous `lastOpenedFilePath`.
                    appSetting.playListSetting.lastOpenedFilePath = filePath;
                    appSetting.Save();
                    OpenDummyEntry(filePath, activeSongPlaylistId);
                }
                else
                {
                    // 曲を選んだら MC を解除する
                    ClearMcEntry();
                    bgmPlayer.OpenFile(filePath, appSetting.asioSetting.sampleRate,
                        PlaylistStore.Instance.ResolveSongTitle(activeSongPlaylistId, filePath));
                    UpdateCurrentSongLabel();
                    appSetting.playListSetting.lastOpenedFilePath = filePath;
                    appSetting.Save();
                    LyricsManager.Instance.LoadForOpenedSong(filePath);
                    ApplySongSettingsOnOpen(filePath);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Player] 曲を開けなかった: {filePath}: {ex.GetType().Name}: {ex.Message}");
                // ファイルが無いとき（移動・削除）は、場所の訂正を促せればそれを優先する
                string name = Path.GetFileName(filePath);
                // For a missing file or directory, a relink offer is tried first, and the error
                // message appears only if no offer is made. Any other exception shows its type
                // name instead.
                bool missing = ex is FileNotFoundException or DirectoryNotFoundException;
                if (!missing || !TryOfferRelinkForMissing(filePath))
                    HandlePlaybackFailed(missing
                        ? $"「{name}」が見つかりません。移動・削除されていないか確認してください。"
                        : $"「{name}」を開けませんでした。({ex.GetType().Name})");
            }
            // These UI refreshes run on both success and failure.
            RefreshCursorState();
            UpdateTransportUi();
            UpdatePlayPauseIcon();
        }

        private void UpdateCurrentSongLabel()
        {
            // The label text and tooltip both come from the policy, based on the file name and the
            // registered title if one exists.
            var (text, tooltip) = PlaylistRowPolicy.CurrentSongLabel(
                bgmPlayer.FileName, bgmPlayer.HasRegisteredSongTitle, bgmPlayer.SongTitle);
            FileNameText.Text = text;
            ToolTipService.SetToolTip(FileNameText, tooltip);
        }

        private void RefreshCurrentSongTitle()
        {
            string path = appSetting.playListSetting.lastOpenedFilePath;
            // Applies only when the last opened entry is a real file and is the same file the
            // player holds, compared case-insensitively. If `SetSongTitle` reports no change, the
            // label is left untouched.
            if (string.IsNullOrEmpty(path) || PlaylistItemViewModel.IsDummy(path)) return;
            if (!string.Equals(bgmPlayer.FilePath, path, StringComparison.OrdinalIgnoreCase)) return;
            if (!bgmPlayer.SetSongTitle(PlaylistStore.Instance.ResolveSongTitle(activeSongPlaylistId, path))) return;
            UpdateCurrentSongLabel();
        }
    }
}
