/*
 * Playlist and sequencing logic for the player window. Row clicks, play buttons, keyboard
 * accelerators, remote panel calls and external step requests all lead to OpenEntry or
 * OpenAndTrackFile, and from there the code decides whether to start the player or an MC
 * countdown. Each step or decision rebuilds the entry list with BuildEntries, from the on-screen
 * rows or from the store. PlaylistSequencer then finds the cursor from the last opened path, with
 * lastCursorIndex as the fallback. AdvanceSequenceClock is fed a time delta, counts elapsed time
 * for the current entry, and acts on the sequencer's fade, advance or stop decisions.
 * RefreshCursorState recomputes the shared cursor fields that PublishCursorSnapshot copies out for
 * remote readers. Playback-end, failure and duration callbacks can arrive off the UI thread, so
 * they are marshalled through DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using WinRT.Interop;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa
{
    public sealed partial class LSSS_Player : Window
    {
        // プレイリストの行の再生ボタン
        private void PlaySongButton_Click(object sender, RoutedEventArgs e)
        {
            // While multi-select mode is on, row play buttons do nothing, so a click meant for
            // selection never starts a song.
            if (multiSelectMode) return;
            if (sender is Button playSongButton &&
                playSongButton.DataContext is PlaylistItemViewModel item)
            {
                // Goes through OpenEntry with autoPlay true, the same path used by stepping, so
                // the fade cancel, MC start, icon update and scrolling all behave the same; the
                // playlist id is the store's current one.
                OpenEntry(item.FilePath, PlaylistStore.Instance.CurrentId, autoPlay: true);
            }
        }

        // 曲行クリック: 選択して開く。同じ行のダブルクリックは開き直さず再生する。
        private void PlaylistListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (!(e.ClickedItem is PlaylistItemViewModel item)) return;
            PlaylistListView.SelectedItem = item;

            DateTime now = DateTime.UtcNow;
            // A double-click needs the same view-model instance (reference equality, not just an
            // equal path) and an interval short enough for BgmTransportPolicy.
            bool rapidRepeat = BgmTransportPolicy.IsDoubleClick(
                object.ReferenceEquals(item, _lastClickedItem), now - _lastItemClickAt);
            _lastClickedItem = item;
            _lastItemClickAt = now;

            if (rapidRepeat)
            {
                _lastClickedItem = null; // 3回目は新規扱い
                // A double-click on the open MC row starts its countdown only when a planned time
                // exists; with zero planned seconds it just refreshes the icon. If MC is active
                // but the path differs, neither branch runs.
                if (McActive && item.FilePath == mcPath)
                {
                    if (mcPlannedSec > 0) mcRunning = true;
                    UpdatePlayPauseIcon();
                }
                else if (!McActive)
                {
                    // A double-click on a normal row plays the file the first click already
                    // opened, without reopening it.
                    StartPlayback();
                }
                return;
            }

            // A single click only opens the song without playing it; any fade-out of the previous
            // song is cancelled first, in the same order OpenEntry uses.
            CancelFadeOutForSongSwitch();
            OpenAndTrackFile(item.FilePath, PlaylistStore.Instance.CurrentId);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (PlaylistListView.SelectedItem is PlaylistItemViewModel item)
            {
                // Removal goes through the undo path as a one-element batch; with nothing selected
                // the click is ignored.
                RemoveEntriesWithUndo(new[] { item });
            }
        }

        private void PlaylistListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
        {
            // A drag reorder is saved at once, and because refreshRows defaults to true the row
            // metadata is refreshed as well.
            SavePlaylistOrder();
        }

        internal bool IsWindowClosed => isWindowClosed;

        private void PlaylistItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Repopulate 中の内部的な Clear/Add は保存しない
            if (isRefreshingPlaylist) return;
            // orderSavePending merges a burst of change notifications into one save queued at Low
            // priority. The flag is cleared inside the callback before saving, so later changes
            // queue a new save. isWindowClosed is checked again because the window can close
            // before the callback runs.
            if (orderSavePending || isWindowClosed) return;

            orderSavePending = true;
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                orderSavePending = false;
                if (isWindowClosed) return;
                SavePlaylistOrder();
            });
        }

        private void PlaylistPanel_DragOver(object sender, DragEventArgs e)
        {
            // Only file drags are accepted. Other content is still logged, but AcceptedOperation
            // stays unset, so the drop is refused.
            bool hasFiles = e.DataView.Contains(StandardDataFormats.StorageItems);
            LogDragOver(DropAreaName(sender, "playlist"), e, hasFiles);
            if (!hasFiles) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            SetDragCaption(e, "プレイリストに追加");
            e.Handled = true;
        }

        private async void PlaylistPanel_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                // The event is marked handled before any await, while the drag event is still
                // being processed synchronously.
                e.Handled = true;

                // dropY は await 前に取る
                double dropY = e.GetPosition(PlaylistListView).Y;
                List<string> filePaths = await GetDroppedFilePathsAsync(e, DropAreaName(sender, "playlist"));

                // zip はプレイリストのアーカイブとして1件ずつ取り込む
                List<string> zipPaths = filePaths
                    .Where(p => Path.GetExtension(p).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // If the drop holds any zip, only the zips are imported, one after another, and
                // the audio files in the same drop are ignored. The loop stops early if the window
                // closes between imports.
                if (zipPaths.Count > 0)
                {
                    foreach (string zipPath in zipPaths)
                    {
                        if (isWindowClosed) break;
                        await ImportPlaylistArchiveAsync(zipPath);
                    }
                    return;
                }

                // The extension match ignores case, so "A.MP3" passes; files with other extensions
                // are dropped without notice.
                List<string> paths = filePaths
                    .Where(p => BgmPlayer.AudioFileExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (paths.Count == 0) return;

                int index = GetPlaylistInsertIndex(dropY);
                foreach (var path in paths)
                {
                    // Paths already in the list are skipped by exact comparison, and index moves
                    // forward only on insert, so the new files keep their order at the drop point.
                    // Example: dropping [a, b, c] at index 2 when b exists puts a at 2 and c at 3.
                    if (PlaylistItems.Any(x => x.FilePath == path)) continue;
                    PlaylistItems.Insert(index++, new PlaylistItemViewModel { FilePath = path });
                }
                // One explicit save after all inserts. Each Insert also passes through
                // PlaylistItems_CollectionChanged, which may queue a deferred save.
                SavePlaylistOrder();
            }
            catch (OperationCanceledException)
            {
                // A cancelled drop is only logged; any other failure is logged and also shown to
                // the user as an error toast with the exception message.
                AppLog.Info("Player", "playlist drop failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Player", "playlist drop failed", ex);
                Toast.Show($"曲を追加できませんでした: {ex.Message}", ToastLevel.Error, this, 4200);
            }
        }

        // ドロップ位置 Y から挿入位置を求める。実体化済みの行だけ位置と高さを渡す。
        private int GetPlaylistInsertIndex(double dropY)
        {
            // Holds one slot per playlist item, with null for rows that have no container, so slot
            // positions line up with the item indexes PlaylistRowPolicy works on.
            List<(double Y, double Height)?> rows =
                new List<(double Y, double Height)?>(PlaylistItems.Count);
            for (int i = 0; i < PlaylistItems.Count; i++)
            {
                (double Y, double Height)? row = null;
                try
                {
                    // ContainerFromIndex gives no ListViewItem for rows that are not realized, and
                    // the layout queries may throw before the view is ready; both cases leave the
                    // slot null.
                    if (PlaylistListView.ContainerFromIndex(i) is ListViewItem container)
                    {
                        // The row top is taken relative to PlaylistListView, the same coordinate
                        // space as dropY.
                        double y = container
                            .TransformToVisual(PlaylistListView)
                            .TransformPoint(new Windows.Foundation.Point(0, 0))
                            .Y;
                        row = (y, container.ActualHeight);
                    }
                }
                catch
                {
                    // not ready
                }

                rows.Add(row);
            }

            return PlaylistRowPolicy.InsertIndex(dropY, rows);
        }

        private void SavePlaylistOrder(bool refreshRows = true)
        {
            // Writes the file paths to the store in on-screen order as the current playlist's
            // songs; refreshRows lets callers skip the row metadata refresh.
            PlaylistStore.Instance.SetCurrentSongs(PlaylistItems.Select(x => x.FilePath));
            if (refreshRows) RefreshRowMetadata();
        }
        private void SequentialPlayCheck_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable and only true counts as on. The setting is saved at once, and
            // the totals text and remote snapshot are refreshed because both depend on
            // sequentialPlay.
            sequentialPlay = SequentialPlayCheck.IsChecked == true;
            appSetting.playListSetting.sequentialPlay = sequentialPlay;
            appSetting.Save();
            UpdateTotalsText();
            PublishCursorSnapshot();
        }

        // プレイリスト基準で前後へ移動する
        private void PrevButton_Click(object sender, RoutedEventArgs e) => StepCursorByUser(-1);
        private void NextButton_Click(object sender, RoutedEventArgs e) => StepCursorByUser(1);

        // リモート等から再生/一時停止・停止・フェード・前後送り（プレイ欄の操作と同経路へ）
        internal void TogglePlayPauseFromPanel()
            => PlayButton_Click(PlayButton, new RoutedEventArgs());
        internal void StopFromPanel()
            => StopButton_Click(StopButton, new RoutedEventArgs());

        internal void FadeOutFromPanel()
            => FadeOutButton_Click(FadeOutButton, new RoutedEventArgs());

        internal void StepFromPanel(int direction) => StepCursorByUser(direction);

        /// <summary>
        /// A pending delayed start (delayedStartCts set) also counts as playing, so remote UIs show
        /// the playing state before the audio begins.
        /// </summary>
        internal bool IsPlayingForUi =>
            BgmTransportPolicy.IsPlayingForUi(McActive, mcRunning, bgmPlayer.IsPlaying) ||
            delayedStartCts != null;
        /// <summary>
        /// A fade is reported as running while its cancellation source exists.
        /// </summary>
        internal bool IsFadingOutForUi => fadeOutCts != null;
        internal bool CanFadeOutForUi => BgmTransportPolicy.PlaybackControlsEnabled(McActive);

        internal string CurrentSongTitleForUi => cursorTitle;
        internal string PrevSongTitleForUi => cursorPrevTitle;
        internal string NextSongTitleForUi => cursorNextTitle;

        // ウィンドウ無しで、ファイルを含むプレイリストを逆引きして現在/前/次のタイトルを返す。
        internal static (string song, string prev, string next) DescribeCursorWithoutWindow(string path)
        {
            // Static, so it uses only the store and the file system. An empty or null path gives
            // three empty strings.
            if (string.IsNullOrEmpty(path)) return ("", "", "");
            string id = FindSourcePlaylist(path, preferLast: true);

            // Current-song title: the entry title for dummy rows and existing files.
            string currentTitle = PlaylistItemViewModel.IsDummy(path) || File.Exists(path)
                ? EntryTitleForUi(id, path)
                : "";

            // If no source playlist is found, only the current title is returned.
            if (id == null) return (currentTitle, "", "");

            List<SequenceEntry> entries = new List<SequenceEntry>();
            foreach (PlaylistEntrySnapshot snap in PlaylistStore.Instance.GetEntries(id))
            {
                bool dummy = PlaylistItemViewModel.IsDummy(snap.Path);
                // Missing state comes from File.Exists at call time; dummy rows never count as
                // missing.
                entries.Add(new SequenceEntry { Path = snap.Path, IsDummy = dummy, IsMissing = !dummy && !File.Exists(snap.Path) });
            }
            // The fallback index is -1, so when the path is not in the list there is no positional
            // guess and prev/next stay empty.
            int c = PlaylistSequencer.ResolveIndex(entries, path, -1);
            if (c < 0) return (currentTitle, "", "");

            int? prev = PlaylistSequencer.Step(entries, c, -1);
            int? next = PlaylistSequencer.Step(entries, c, 1);
            return (currentTitle,
                prev.HasValue ? EntryTitleForUi(id, entries[prev.Value].Path) : "",
                next.HasValue ? EntryTitleForUi(id, entries[next.Value].Path) : "");
        }

        // UI 表示用のエントリタイトル（ダミー行はストアのタイトルを引かない）
        internal static string EntryTitleForUi(string? playlistId, string path) =>
            PlaylistRowPolicy.EntryTitle(
                path,
                PlaylistItemViewModel.IsDummy(path)
                    ? null
                    : PlaylistStore.Instance.ResolveSongTitle(playlistId, path));

        private void PrevAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Marked handled first, so the key press is not also processed by other handlers.
            args.Handled = true;
            StepCursorByUser(-1);
        }

        private void NextAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            StepCursorByUser(1);
        }

        // ユーザー操作の前へ/次へ。連携先へも通知する。
        private void StepCursorByUser(int direction)
        {
            // In multi-select mode stepping is blocked and the play-link is not notified either.
            if (multiSelectMode) return;
            // The play-link is told about the press before moving, even if MoveCursor then finds
            // no target.
            AppAudioPlayLink.OnTransportPressed(direction < 0
                ? AppAudioSettingsPolicy.PlayLinkCommand.Previous
                : AppAudioSettingsPolicy.PlayLinkCommand.Next);
            MoveCursor(direction, AutoPlayOnStep);
        }

        /// <summary>
        /// Whether a step autoplays depends on MC state, a silent source and whether the player is
        /// playing at that moment.
        /// </summary>
        private bool AutoPlayOnStep =>
            BgmTransportPolicy.AutoPlayOnStep(McActive, bgmPlayer.IsSilentSource, bgmPlayer.IsPlaying);

        // プレイリスト基準で前後の対象へ移動する。移動先が無ければ停止する。
        private void MoveCursor(int direction, bool autoPlay)
        {
            string? id = activeSongPlaylistId;
            // Only a song opened from a playlist has activeSongPlaylistId; otherwise stepping does
            // nothing.
            if (id == null) return;
            var entries = BuildEntries(id);
            // The cursor is found by the last opened path, with lastCursorIndex as the fallback
            // position.
            int cur = PlaylistSequencer.ResolveIndex(entries, appSetting.playListSetting.lastOpenedFilePath, lastCursorIndex);
            if (cur < 0) return;
            int? next = PlaylistSequencer.Step(entries, cur, direction);
            // Stepping past either end stops things: the MC countdown is finished, and if the
            // player is playing, the fade is cancelled, playback stops and the volume is restored
            // from the fader so a cancelled fade does not leave it lowered.
            if (!next.HasValue)
            {
                FinishMcCountdown();
                if (bgmPlayer.IsPlaying)
                {
                    fadeOutCts?.Cancel();
                    bgmPlayer.Stop();
                    bgmPlayer.Volume = (float)BgmFaderMeter.Volume;
                    UpdatePlayPauseIcon();
                }
                return;
            }
            // Stored before OpenEntry so later ResolveIndex calls have the new position as their
            // fallback.
            lastCursorIndex = next.Value;
            OpenEntry(entries[next.Value].Path, id, autoPlay);
        }

        // 前後送りも単曲選択も同じ経路で開く
        private void OpenEntry(string path, string? playlistId, bool autoPlay)
        {
            // The fade is cancelled first, then the file is opened and tracked, and only after
            // that is playback decided.
            CancelFadeOutForSongSwitch();
            OpenAndTrackFile(path, playlistId);

            (bool startMc, bool startPlayback) = BgmTransportPolicy.AfterOpenEntry(
                McActive, mcPlannedSec, autoPlay);
            if (startMc)
            {
                mcRunning = true;
            }
            if (startPlayback)
            {
                StartPlayback();
            }
            UpdatePlayPauseIcon();
            ScrollCursorIntoView(path);
        }

        // 前後送り時に対象行へスクロール（表示中の一覧が再生中のプレイリストの場合のみ）。
        private void ScrollCursorIntoView(string path)
        {
            // Scrolling happens only when the displayed list is the active playlist, because
            // otherwise the path is not among PlaylistItems.
            if (activeSongPlaylistId != displayedPlaylistId) return;
            // This takes the first row with the path, so with duplicate rows the view scrolls to
            // the first one, which may not be the cursor index.
            PlaylistItemViewModel? target = PlaylistItems.FirstOrDefault(x => x.FilePath == path);
            if (target != null)
            {
                PlaylistListView.ScrollIntoView(target);
            }
        }

        #region Playback

        // 曲の終端到達
        private void OnBgmPlaybackEnded()
        {
            // UI スレッド以外から呼ばれることがあるので UI スレッドで処理する
            if (DispatcherQueue.HasThreadAccess)
            {
                HandlePlaybackEnded();
                return;
            }

            DispatcherQueue.TryEnqueue(HandlePlaybackEnded);
        }

        // 曲を開けない・再生できない
        private void OnBgmPlaybackFailed(string message)
        {
            if (DispatcherQueue.HasThreadAccess)
            {
                HandlePlaybackFailed(message);
                return;
            }

            DispatcherQueue.TryEnqueue(() => HandlePlaybackFailed(message));
        }

        /// <summary>
        /// async void, so the dialog call is wrapped in try/catch. The labels, transport state and
        /// icon are refreshed before the dialog opens, so they already show the failure.
        /// </summary>
        private async void HandlePlaybackFailed(string message)
        {
            UpdateCurrentSongLabel();
            UpdateTransportUi();
            UpdatePlayPauseIcon();
            try
            {
                ContentDialog dialog = new()
                {
                    Title = "曲を再生できません",
                    Content = message,
                    CloseButtonText = "OK"
                };
                // A ContentDialog needs the window's XamlRoot to show; if showing it fails, the
                // error is only traced.
                dialog.XamlRoot = Content.XamlRoot;
                await DialogHost.ShowAsync(dialog);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[Player] 再生失敗ダイアログを出せなかった: {ex.Message}");
            }
        }

        // 曲が末尾まで流れ切ったときの自動送り
        private void HandlePlaybackEnded()
        {
            // Auto-advance at the end of a song happens only in sequential mode; otherwise the
            // song just ends.
            if (!sequentialPlay) return;
            string? id = activeSongPlaylistId;
            if (id == null) return;
            var entries = BuildEntries(id);
            int stepped = PlaylistSequencer.ResolveIndex(entries, appSetting.playListSetting.lastOpenedFilePath, lastCursorIndex);
            // Even in sequential mode, the sequencer decides from the entries and the cursor
            // whether to advance.
            if (PlaylistSequencer.OnPlaybackEnded(entries, stepped, sequentialPlay) != SequenceAction.Advance) return;
            MoveCursor(1, autoPlay: true);
        }

        #region Sequential play / MC

        // 経過時間を進め、順送りの判定（フェード開始・送り・停止）を行う。
        private void AdvanceSequenceClock(double dt)
        {
            // Elapsed time grows only while the MC countdown runs or the player is playing, so
            // paused time is not counted.
            bool advancing = McActive ? mcRunning : bgmPlayer.IsPlaying;
            if (advancing)
            {
                entryElapsedSec += dt;
            }

            // 合計時間などの表示は 1 秒ごとに更新する
            totalsTextTimer += dt;
            // The timer is reset to 0 rather than reduced by 1.0, so the leftover is dropped; with
            // dt values that reach 1.03, the next refresh again needs a full second.
            if (totalsTextTimer >= 1.0)
            {
                totalsTextTimer = 0;
                UpdateTotalsText();
                UpdateTransportUi();
                PublishCursorSnapshot();
                UpdateSongOfferText();
            }

            // Sequencing decisions need a resolved cursor entry and a running clock.
            if (!advancing || !hasCursorEntry) return;
            SequenceDecision decision = PlaylistSequencer.OnTick(
                in cursorEntry, sequentialPlay, bgmPlayer.Repeat, entryElapsedSec, entryFadeStarted);
            switch (decision.Action)
            {
                case SequenceAction.StartFade:
                    entryFadeStarted = true;
                    StartFadeOut(decision.FadeSeconds, advanceAfter: true);
                    break;
                case SequenceAction.Advance:
                    MoveCursor(1, autoPlay: true);
                    break;
                case SequenceAction.Stop:
                    FinishMcCountdown();
                    break;
            }
        }

        // 曲の送信状況の表示。送信サービスが無ければ隠す。
        private void UpdateSongOfferText()
        {
            var svc = SongTransferService.Running;
            if (svc == null || svc.IsShutDown)
            {
                HideSongOfferText();
                return;
            }
            if (!svc.Endpoint.Sender.TryGetSendSummary(out var summary)) return;

            // 確認済みバイト数の増分から送信速度を平滑化して求める
            long now = Environment.TickCount64;
            // A rate needs a previous sample (songOfferAckedLast >= 0) and some elapsed
            // milliseconds. Example: 1,000,000 bytes acknowledged in 500 ms gives 2,000,000 B/s;
            // with a previous rate of 1,000,000 the smoothed rate is 600,000 + 800,000 =
            // 1,400,000. Math.Max stops a smaller total from giving a negative rate.
            if (songOfferAckedLast >= 0 && now > songOfferAckedTick)
            {
                double raw = Math.Max(0, summary.AckedBytesTotal - songOfferAckedLast) * 1000.0
                             / (now - songOfferAckedTick);
                songOfferRate = songOfferRate <= 0 ? raw : songOfferRate * 0.6 + raw * 0.4;
            }
            songOfferAckedLast = summary.AckedBytesTotal;
            songOfferAckedTick = now;

            if (summary.Peers == 0)
            {
                songOfferRate = 0;   // 次の送信を始めた直後に旧速度が残らないように
                HideSongOfferText();
                return;
            }

            bool sending = summary.Sending > 0;
            // The key is built from the same values the text shows; if it is unchanged, the text
            // is not rebuilt.
            long key = SongTransferSendText.Key(
                summary.Peers, sending, summary.RemainingBytes, songOfferRate, summary.HasWav);
            if (key == songOfferKey) return;

            songOfferKey = key;
            SongOfferStatusText.Text = SongTransferSendText.Format(
                summary.Peers, sending, summary.RemainingBytes, songOfferRate, summary.HasWav);
            SongOfferStatusText.Visibility = Visibility.Visible;
        }

        private void HideSongOfferText()
        {
            // long.MinValue marks the text as hidden, so repeated hides skip UI writes and
            // resetting the key forces the next visible update to write.
            if (songOfferKey == long.MinValue) return;

            songOfferKey = long.MinValue;
            SongOfferStatusText.Visibility = Visibility.Collapsed;
            SongOfferStatusText.Text = "";
        }

        // ダミー行を開く: 予定時間があれば無音ソースとして開き、無ければMCとして開く。
        private void OpenDummyEntry(string path, string? playlistId)
        {
            string text = PlaylistItemViewModel.StripDummyPrefix(path);
            // Without a playlist id there is no planned time, so the dummy row always opens as an
            // MC entry.
            int planned = playlistId != null
                ? PlaylistStore.Instance.GetPlannedSec(playlistId, path) : 0;
            if (planned > 0)
            {
                // Any previous MC state is cleared before the player opens silence lasting the
                // planned seconds.
                ClearMcEntry();
                bgmPlayer.OpenSilence(path, text, planned, appSetting.asioSetting.sampleRate);
                UpdateCurrentSongLabel();
            }
            else
            {
                // In the MC case the player is closed and the label is set directly from the dummy
                // text, since there is no song title.
                bgmPlayer.Close();
                FileNameText.Text = text;
                BeginMcEntry(path, playlistId);
            }
            // Lyrics and metronome are reset for the dummy path with null data.
            LyricsManager.Instance.LoadForOpenedSong(path, null);
            BgmMetronome.OnSongOpened(null, null);
        }

        // MC エントリ開始: 経過時間を 0 に戻し、プレイ欄を初期化する
        private void BeginMcEntry(string path, string? playlistId)
        {
            mcPath = path;
            // The planned time is read from the store again; zero means a double-click cannot
            // start the countdown.
            mcPlannedSec = playlistId != null
                ? PlaylistStore.Instance.GetPlannedSec(playlistId, path) : 0;
            mcRunning = false;
            mcShownSec = -1;
            entryElapsedSec = 0;
            // isSyncingFromPlayback is set around the slider write, the same pattern used wherever
            // this code sets the slider.
            isSyncingFromPlayback = true;
            PositionSlider.Value = 0;
            isSyncingFromPlayback = false;
            UpdateMcPositionUi();
        }

        private void ClearMcEntry()
        {
            if (!McActive) return;
            mcPath = null;
            mcPlannedSec = 0;
            mcRunning = false;
            mcShownSec = -1;
        }

        // 停止: プレイ欄を最初に戻し、カウントダウンも止める。
        private void StopMcCountdown()
        {
            // Unlike FinishMcCountdown, this rewinds elapsed time and the slider to 0.
            if (!McActive) return;
            mcRunning = false;
            entryElapsedSec = 0;
            mcShownSec = -1;
            isSyncingFromPlayback = true;
            PositionSlider.Value = 0;
            isSyncingFromPlayback = false;
            UpdateMcPositionUi();
            UpdatePlayPauseIcon();
        }

        // 予定時間に到達: 停止して経過時間を予定時間に固定する。
        private void FinishMcCountdown()
        {
            if (!McActive) return;
            mcRunning = false;
            // Elapsed time is pinned to the planned time only when one exists, so the remaining
            // time reads zero; otherwise it keeps its value.
            if (mcPlannedSec > 0) entryElapsedSec = mcPlannedSec;
            UpdateMcPositionUi();
            UpdatePlayPauseIcon();
        }

        // MC の経過時間をプレイ欄（スライダー・位置表示）へ反映する。
        private void UpdateMcPositionUi()
        {
            if (!McActive) return;
            // If the policy returns no per-mille value, the slider is left as it is.
            if (BgmTransportPolicy.McSliderPerMille(entryElapsedSec, mcPlannedSec) is double perMille)
            {
                isSyncingFromPlayback = true;
                PositionSlider.Value = perMille;
                isSyncingFromPlayback = false;
            }

            // Truncates toward zero: 59.9 s shows as 59. A reset of mcShownSec to -1 forces the
            // next update.
            int sec = (int)entryElapsedSec;
            // テキストは秒が変わったときだけ更新する
            if (sec == mcShownSec) return;
            mcShownSec = sec;
            PositionSlider.ThumbText = BgmTransportPolicy.McThumbText(sec, mcPlannedSec);
            PositionText.Text = BgmTransportPolicy.McPositionText(sec, mcPlannedSec);
        }
        #endregion
        #endregion

        #region Playlist sequencing (common across runners)

        // 順送り用のエントリ一覧を構築する。表示中のプレイリストなら画面上の状態から、それ以外はストアから。
        private List<SequenceEntry> BuildEntries(string? playlistId)
        {
            var entries = new List<SequenceEntry>();
            // The displayed playlist uses the view-model rows, including cached IsMissing and
            // DurationSec. Other playlists use store snapshots and check the disk and the duration
            // cache on every call.
            if (!string.IsNullOrEmpty(playlistId) && playlistId == displayedPlaylistId)
            {
                foreach (PlaylistItemViewModel item in PlaylistItems)
                {
                    entries.Add(new SequenceEntry
                    {
                        Path = item.FilePath,
                        IsDummy = PlaylistItemViewModel.IsDummy(item.FilePath),
                        IsMissing = item.IsMissing,
                        PlannedSec = item.PlannedSec,
                        IsLooping = item.IsLooping,
                        DurationSec = item.DurationSec
                    });
                }
                return entries;
            }
            foreach (PlaylistEntrySnapshot p in PlaylistStore.Instance.GetEntries(playlistId))
            {
                bool dummy = PlaylistItemViewModel.IsDummy(p.Path);
                entries.Add(new SequenceEntry
                {
                    Path = p.Path,
                    IsDummy = dummy,
                    IsMissing = !dummy && !File.Exists(p.Path),
                    PlannedSec = p.PlannedSec,
                    IsLooping = p.Repeat,
                    DurationSec = dummy ? 0 : EffectiveDurationSec(p.Path)
                });
            }
            return entries;
        }

        // 再生速度を考慮した実尺（未解決は 0）
        private int EffectiveDurationSec(string path)
        {
            int sec = SongDurationCache.Instance.GetOrRequest(path);
            // Zero or less from the cache means unresolved and gives 0.
            if (sec <= 0) return 0;
            bool rememberPerSong = appSetting.playListSetting.rememberVolumePerSong;
            // The per-song speed is used only when per-song memory is enabled; otherwise no speed
            // is passed.
            int? speedPercent = rememberPerSong
                ? appSetting.playListSetting.GetSongEntry(path)?.speedPercent
                : (int?)null;
            return BgmPlayerSettingsPolicy.EffectiveDurationSec(sec, rememberPerSong, speedPercent);
        }
        // 合計時間を表示中の一覧から再計算する。
        private void RefreshPlaylistTotals()
        {
            (displayedTotalSec, displayedManualCount) = PlaylistSequencer.SumDurations(BuildEntries(displayedPlaylistId));
            RefreshCursorState();
            UpdateTransportUi();
        }

        // 現在曲（カーソル）の前後・次に再生できる曲・以降の合計時間を更新する。
        private void RefreshCursorState()
        {
            // Every cursor field is reset first, so a failed resolve leaves a consistent empty
            // state. The title falls back to the MC text or the player's song title.
            hasCursorEntry = false;
            cursorHasPrev = cursorHasNext = false;
            cursorTailSec = cursorTailManual = 0;
            cursorTitle = McActive ? PlaylistItemViewModel.StripDummyPrefix(mcPath) : bgmPlayer.SongTitle;
            cursorPrevTitle = cursorNextTitle = "";
            cursorNextPlayablePath = null;

            string? id = activeSongPlaylistId;
            if (id != null)
            {
                var entries = BuildEntries(id);
                int c = PlaylistSequencer.ResolveIndex(entries, appSetting.playListSetting.lastOpenedFilePath, lastCursorIndex);
                if (c >= 0)
                {
                    // The resolved index is written back so later lookups use it as their
                    // fallback.
                    lastCursorIndex = c;
                    cursorEntry = entries[c];
                    cursorTotalCount = entries.Count;
                    hasCursorEntry = true;

                    int? prev = PlaylistSequencer.Step(entries, c, -1);
                    int? next = PlaylistSequencer.Step(entries, c, 1);
                    cursorHasPrev = prev.HasValue;
                    cursorHasNext = next.HasValue;
                    // The next playable entry is found separately from Step's neighbour and is
                    // published as NextPlayablePath.
                    int? nextPlayable = PlaylistSequencer.NextPlayable(entries, c);
                    cursorNextPlayablePath = nextPlayable.HasValue ? entries[nextPlayable.Value].Path : null;
                    cursorTitle = EntryTitleForUi(id, entries[c].Path);
                    if (prev.HasValue) cursorPrevTitle = EntryTitleForUi(id, entries[prev.Value].Path);
                    if (next.HasValue) cursorNextTitle = EntryTitleForUi(id, entries[next.Value].Path);

                    (cursorTailSec, cursorTailManual) = BgmTransportPolicy.SumAfter(entries, c);
                }
            }
            PublishCursorSnapshot();
            UpdateTotalsText();
        }

        // リモートへ公開する現在曲のスナップショットを更新する。
        private void PublishCursorSnapshot()
        {
            // The snapshot fields are written one at a time; NextPlayablePath uses Volatile.Write.
            BgmCursorSnapshot s = cursorSnapshot;
            s.SequentialPlay = sequentialPlay;
            s.McActive = McActive;
            s.McRunning = mcRunning;
            s.McRemainingMs = BgmTransportPolicy.McRemainingMs(McActive, mcPlannedSec, entryElapsedSec);
            s.EntryRemainingMs = CurrentEntryRemainingSec() * 1000;
            // Total remaining is the current entry's remaining time plus the tail; for example, 30
            // s left plus a 240 s tail gives 270.
            s.RemainingSec = hasCursorEntry ? CurrentEntryRemainingSec() + cursorTailSec : 0;
            s.TotalSec = displayedTotalSec;
            s.ManualCount = displayedManualCount;
            Volatile.Write(ref s.NextPlayablePath, hasCursorEntry ? cursorNextPlayablePath : null);

            // With no cursor, only the identity and neighbour fields are cleared; Total, IsDummy,
            // PlannedSec and IsLooping keep their previous values.
            if (!hasCursorEntry)
            {
                s.Index = -1;
                s.PlaylistId = "";
                s.PlaylistName = "";
                s.Path = "";
                s.HasPrev = s.HasNext = false;
                return;
            }
            s.PlaylistId = activeSongPlaylistId ?? "";
            s.PlaylistName = PlaylistStore.Instance.GetName(s.PlaylistId);
            s.Index = lastCursorIndex;
            s.Total = cursorTotalCount;
            s.Path = cursorEntry.Path;
            s.IsDummy = cursorEntry.IsDummy;
            s.PlannedSec = cursorEntry.PlannedSec;
            s.IsLooping = cursorEntry.IsLooping;
            s.HasPrev = cursorHasPrev;
            s.HasNext = cursorHasNext;
        }

        // 外部からの前後送り。play 未指定なら通常の前へ/次へと同じ自動再生判定。
        // Returns (changed, beforePath, nowPath).
        internal (bool changed, string? beforePath, string? nowPath) StepPlaylistCursorForMcp(
            int direction, bool? play)
        {
            string? before = appSetting.playListSetting.lastOpenedFilePath;
            // Throws instead of silently doing nothing when the song was not opened from a
            // playlist.
            if (activeSongPlaylistId == null)
                throw new InvalidOperationException(
                    "Current song was not opened from a playlist (open a row in the playlist first).");
            // A null play uses the same autoplay rule as the buttons.
            MoveCursor(direction, play ?? AutoPlayOnStep);
            string? now = appSetting.playListSetting.lastOpenedFilePath;
            // changed compares paths, so reaching the end, or stepping to a row with the same
            // path, reports false.
            return (now != before, before, now);
        }

        private int CurrentEntryRemainingSec()
        {
            if (!hasCursorEntry) return 0;
            return BgmTransportPolicy.EntryRemainingSec(
                in cursorEntry, entryElapsedSec,
                bgmPlayer.CurrentTime.TotalSeconds, bgmPlayer.TotalTime.TotalSeconds);
        }

        // 合計時間欄の表示を更新する（変化したときだけ書き込む）。
        private void UpdateTotalsText()
        {
            // The current entry's remaining time is passed only in sequential mode with a cursor.
            // The final argument flags a current entry whose length is unknown (EntrySeconds < 0).
            bool applyFade = sequentialPlay && hasCursorEntry;
            string? text = BgmTransportPolicy.TotalsText(
                displayedTotalSec, displayedManualCount, sequentialPlay, hasCursorEntry,
                applyFade ? CurrentEntryRemainingSec() : 0,
                cursorTailSec, cursorTailManual,
                hasCursorEntry && PlaylistSequencer.EntrySeconds(in cursorEntry) < 0);
            // The text is written only when it changes.
            if (lastTotalsText == text) return;
            lastTotalsText = text;
            PlaylistTotalText.Text = text;
        }

        // プレイリスト非表示のときは前後ボタンと列を畳む
        private void UpdateTransportLayout(bool showPlaylist)
        {
            Visibility vis = showPlaylist ? Visibility.Visible : Visibility.Collapsed;
            PrevButton.Visibility = vis;
            NextButton.Visibility = vis;
            // Star width shares the space when the playlist is shown; zero width collapses the
            // columns.
            GridLength w = showPlaylist ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            PrevButtonColumn.Width = w;
            NextButtonColumn.Width = w;
        }

        // 前後ボタンと再生操作の有効状態を更新する
        private void UpdateTransportUi()
        {
            PrevButton.IsEnabled = cursorHasPrev;
            NextButton.IsEnabled = cursorHasNext;
            // Fade, repeat and the position slider follow one policy, while prev/next follow
            // cursor availability.
            bool playable = BgmTransportPolicy.PlaybackControlsEnabled(McActive);
            FadeOutButton.IsEnabled = playable;
            RepeatButton.IsEnabled = playable;
            PositionSlider.IsEnabled = playable;
        }

        // 曲の長さの解決は背景で進むので、届いたら UI スレッドで反映する。
        private void OnSongDurationResolved(string path, int sec)
        {
            // The resolved seconds are not used here; ApplyResolvedDuration reads the duration
            // again through EffectiveDurationSec, which applies the speed.
            DispatcherQueue.TryEnqueue(() => ApplyResolvedDuration(path));
        }

        private void ApplyResolvedDuration(string path)
        {
            bool any = false;
            foreach (PlaylistItemViewModel item in PlaylistItems)
            {
                // Matching here ignores case, unlike the exact path comparisons used when dropping
                // and scrolling.
                if (!string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase)) continue;
                item.DurationSec = EffectiveDurationSec(item.FilePath);
                any = true;
            }
            // Totals are recomputed only when at least one row matched.
            if (any) RefreshPlaylistTotals();
        }

        #endregion
    }
}
