/*
 * Offers to point a playlist row whose file is missing at a new file. The row-open path
 * (TryOfferRelinkForMissing, then OfferRelinkAsync) and the row context menu (AddRelinkMenuItem)
 * both lead to RelinkMissingSongAsync. That method checks the picked file, rejects one already in
 * the playlist, and may extend the change to other rows after asking. It then rewrites the stored
 * paths and moves each replaced song's settings and lyrics through CarryOverSongData before saving
 * once. A read-only store blocks the whole flow, and _relinkRunning allows only one relink at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
namespace PribeZa
{
    public sealed partial class LSSS_Player
    {
        // ─── プレイリストの行を開けないときの聞き直し ───────────────────
        // 「このファイルだったもの」を選ばせる出口をここに置く。

        /// <summary>再生できないファイルの行を開こうとしたとき、選び直しの提案を出す。
        /// 提案が出たら true (このとき、欠けているファイルを開こうとする既存の処理には進まない)。</summary>
        private bool TryOfferRelinkForMissing(string filePath)
        {
            // This path uses the playlist the active song came from, while the menu path uses the
            // playlist currently displayed.
            string? pid = activeSongPlaylistId;
            if (pid == null || PlaylistItemViewModel.IsDummy(filePath)) return false;
            PlaylistStore store = PlaylistStore.Instance;
            if (store.IsReadOnly) return false;
            // The offer is made only when the path is actually a row of that playlist, and not for
            // dummy rows or a read-only store.
            if (!store.GetSongs(pid).Contains(filePath)) return false;
            // The dialog runs without being awaited, and true returns at once so the caller skips
            // its normal open of the missing file.
            _ = OfferRelinkAsync(pid, filePath);
            return true;
        }

        private async Task OfferRelinkAsync(string playlistId, string filePath)
        {
            UpdateCurrentSongLabel();
            UpdateTransportUi();
            UpdatePlayPauseIcon();
            try
            {
                StackPanel panel = new StackPanel { Spacing = 8, MaxWidth = 460 };
                panel.Children.Add(new TextBlock
                {
                    Text = $"「{Path.GetFileName(filePath)}」が見つかりません。\n移動したり名前を変えたりしたときは、新しいファイルを選ぶとこの行を差し替えます。",
                    TextWrapping = TextWrapping.Wrap,
                });
                panel.Children.Add(new TextBlock
                {
                    Text = $"元の場所: {filePath}",
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextStyle"],
                    IsTextSelectionEnabled = true,
                });
                ContentDialog dialog = new ContentDialog
                {
                    Title = "曲が見つかりません",
                    Content = panel,
                    PrimaryButtonText = "ファイルを選び直す…",
                    CloseButtonText = "閉じる",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot,
                };
                // Any result other than the primary button, or a window closed while the dialog
                // was open, ends here with nothing changed.
                if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary
                    || isWindowClosed) return;
                // openAfter is true because the user was trying to play this row.
                await RelinkMissingSongAsync(playlistId, filePath, openAfter: true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Player", "見つからない曲の選び直しを出せませんでした", ex);
            }
        }

        /// <summary>行のメニュー「ファイルを選び直す…」。基準は右クリックした行のファイル。</summary>
        private void AddRelinkMenuItem(MenuFlyout flyout, PlaylistItemViewModel item)
        {
            // The item is added only for a missing, non-dummy row outside multi-select mode. In a
            // read-only store it is shown but disabled.
            if (multiSelectMode || PlaylistItemViewModel.IsDummy(item.FilePath) || !item.IsMissing)
                return;
            var item2 = new MenuFlyoutItem
            {
                Text = "ファイルを選び直す…",
                // 読み取り専用では、差し替えてもファイルへ書けない
                IsEnabled = !PlaylistStore.Instance.IsReadOnly,
            };
            ToolTipService.SetToolTip(item2, "移動・名前を変えたファイルを選んで、この行を差し替えます (曲ごとの設定と歌詞も付いてきます)");
            // The playlist id and path are captured when the menu is built, so the click acts on
            // the row that was right-clicked.
            string pid = displayedPlaylistId;
            string oldPath = item.FilePath;
            item2.Click += async (_, _) =>
            {
                try { await RelinkMissingSongAsync(pid, oldPath, openAfter: false); }
                catch (Exception ex) { AppLog.Error("Player", "曲の選び直しに失敗しました", ex); }
            };
            flyout.Items.Add(item2);
        }

        /// <summary>壊れた行を新しいファイルへ差し替える。ピッカーの初期フォルダは今のファイルの場所。
        /// <paramref name="openAfter"/> が true (行を開こうとしていた) なら選んだファイルをそのまま開く。</summary>
        private async Task RelinkMissingSongAsync(string playlistId, string oldPath, bool openAfter)
        {
            // A second request while one is running returns silently. The finally block clears the
            // flag on every return path.
            if (_relinkRunning) return;
            _relinkRunning = true;
            try
            {
                PlaylistStore store = PlaylistStore.Instance;
                if (store.IsReadOnly)
                {
                    Toast.Show("設定を読み込めなかったため、プレイリストを書き換えられません",
                        ToastLevel.Warning, this, 4200);
                    return;
                }
                // The picker starts in the folder chosen by InitialFolderFor and pre-fills the old
                // file name.
                string? picked = FileDialogs.OpenFile(
                    WindowNative.GetWindowHandle(this),
                    $"「{Path.GetFileName(oldPath)}」の新しいファイルを選ぶ",
                    "音声ファイル",
                    BgmPlayer.AudioFileExtensions,
                    PlaylistRelink.InitialFolderFor(oldPath, Directory.Exists),
                    Path.GetFileName(oldPath));
                if (picked == null || isWindowClosed) return;
                if (!BgmPlayer.IsSupportedAudioFile(picked))
                {
                    Toast.Show($"「{Path.GetFileName(picked)}」は BGM として開けない種類のファイルです",
                        ToastLevel.Warning, this, 4200);
                    return;
                }
                // Picking the exact old path (compared ordinally) needs no rewrite, so the table
                // is only refreshed and the file opened if requested.
                if (string.Equals(picked, oldPath, StringComparison.Ordinal))
                {
                    RefreshPlaylist();
                    if (openAfter) OpenAndTrackFile(picked, playlistId);
                    return;
                }

                var currentSongs = store.GetSongs(playlistId);
                // The pick is refused if any other row already refers to the same file by
                // SamePath. The row being replaced is excluded, so it does not block itself.
                if (currentSongs.Any(s => !string.Equals(s, oldPath, StringComparison.Ordinal)
                                          && PlaylistRelink.SamePath(s, picked)))
                {
                    Toast.Show($"「{Path.GetFileName(picked)}」はこのプレイリストに既にあります。別のファイルを選ぶか、見つからない行を外してください",
                        ToastLevel.Warning, this, 4200);
                    return;
                }
                // The change list always starts with the pair the user picked, and batch
                // candidates are appended only after confirmation.
                var changes = new List<PlaylistRelinkCandidate> { new PlaylistRelinkCandidate(oldPath, picked) };
                var batch = PlaylistRelink.FindBatchCandidates(
                    currentSongs, oldPath, picked, File.Exists);
                if (batch.Count > 0)
                {
                    bool merge = await ConfirmBatchRelinkAsync(
                        batch, Path.GetDirectoryName(picked) ?? "");
                    // The window can close while the batch dialog is open, so it is checked again
                    // before writing.
                    if (isWindowClosed) return;
                    if (merge) changes.AddRange(batch);
                }

                // Only the changes the store reports as applied are carried over. An empty result
                // means no row matched, and nothing else is done.
                var replaced = store.ReplaceSongPaths(playlistId, changes);
                if (replaced.Count == 0)
                {
                    Toast.Show("プレイリストを書き換えられませんでした (行が見つかりません)",
                        ToastLevel.Warning, this, 4200);
                    return;
                }
                var notes = new List<string>();
                foreach (var change in replaced)
                    CarryOverSongData(playlistId, change, notes);
                // Settings are saved once, after every replaced song has had its data moved.
                appSetting.Save();
                AppLog.Info("Player",
                    $"見つからない曲を選び直しました: {replaced.Count} 曲 (プレイリスト {playlistId})");
                RefreshPlaylist();
                string msg = replaced.Count == 1
                    ? $"「{Path.GetFileName(oldPath)}」を「{Path.GetFileName(picked)}」に差し替えました"
                    : $"{replaced.Count} 曲のファイルを差し替えました";
                // Notes are de-duplicated, so a batch where several songs produce the same lyrics
                // note shows it only once.
                if (notes.Count > 0) msg += "\n" + string.Join("\n", notes.Distinct());
                Toast.Show(msg, ToastLevel.Success, this, 4200);
                if (openAfter)
                {
                    // Any fade-out in progress is cancelled before the new file is opened.
                    CancelFadeOutForSongSwitch();
                    OpenAndTrackFile(picked, playlistId);
                }
            }
            finally
            {
                _relinkRunning = false;
            }
        }

        /// <summary>同じフォルダから消えたほかの行も見つかったとき、まとめて選び直すかを聞く。</summary>
        private async Task<bool> ConfirmBatchRelinkAsync(
            IReadOnlyList<PlaylistRelinkCandidate> batch, string folder)
        {
            StackPanel panel = new StackPanel { Spacing = 8, MaxWidth = 460 };
            panel.Children.Add(new TextBlock
            {
                Text = PlaylistRelink.BatchQuestion(batch.Count),
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new TextBlock
            {
                Text = string.Join("\n", PlaylistRelink.CandidateNames(batch, 8)),
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new TextBlock
            {
                Text = $"新しいフォルダ: {folder}",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Application.Current.Resources["CaptionTextStyle"],
            });
            ContentDialog dialog = new ContentDialog
            {
                Title = "ほかの曲もまとめて書き換えますか？",
                Content = panel,
                PrimaryButtonText = "まとめて書き換える",
                CloseButtonText = "この曲だけ",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            // Only the primary button returns true. Closing the dialog keeps the relink to the
            // single picked song.
            return await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary;
        }

        /// <summary>曲に付随する設定を新しいファイルへ移す。</summary>
        private void CarryOverSongData(
            string playlistId, PlaylistRelinkCandidate change, List<string> notes)
        {
            // alsoInOther is true when another playlist still uses the old path. It is passed to
            // every re-key below and to the lyrics carry-over.
            AppSetting.PlayListSetting s = appSetting.playListSetting;
            string oldPath = change.OldPath;
            string newPath = change.NewPath;
            bool alsoInOther = PlaylistStore.Instance.IsUsedByOtherPlaylist(oldPath, playlistId);

            // Each entry is rebuilt under the new path with its fields copied. Metronome data is
            // normalized, and a null record becomes a new default SongMetronome.
            PlaylistRelink.Rekey(s.songVolumes, e => e.path,
                (e, p) => new AppSetting.PlayListSetting.SongVolumeEntry
                {
                    path = p, volume = e.volume, repeat = e.repeat,
                    speedPercent = e.speedPercent, keySemitones = e.keySemitones,
                }, oldPath, newPath, alsoInOther);
            PlaylistRelink.Rekey(s.guidePairs, e => e.songPath,
                (e, p) => new AppSetting.PlayListSetting.GuidePairEntry
                {
                    songPath = p, guidePath = e.guidePath, offsetSec = e.offsetSec,
                }, oldPath, newPath, alsoInOther);
            PlaylistRelink.Rekey(s.metronomeSongs, e => e.songPath,
                (e, p) => new AppSetting.PlayListSetting.MetronomeSongEntry
                {
                    songPath = p, metronome = e.metronome?.Normalized() ?? new SongMetronome(),
                }, oldPath, newPath, alsoInOther);
            // The last-opened path follows the rename only when it was exactly the old path.
            if (s.lastOpenedFilePath == oldPath) s.lastOpenedFilePath = newPath;

            // 歌詞は曲のキーで引くので、キーが変わるときだけ移す。
            if (!PlaylistRelink.SongKeyChanges(oldPath, newPath)) return;
            string oldKey = LyricsManager.MakeSongKey(oldPath);
            string newKey = LyricsManager.MakeSongKey(newPath);
            LyricsManager lyricsManager = LyricsManager.Instance;
            // If the old key's lyrics are open in the editor, they are left in place and the user
            // is told to save and relink again.
            if (lyricsManager.IsEditing && LyricsKeys.Same(lyricsManager.CurrentSongKey, oldKey))
            {
                notes.Add($"「{oldKey}」の歌詞を編集中なので、歌詞は移しませんでした (保存してから選び直すと移ります)");
                return;
            }
            try
            {
                LyricsCarryOver result = LyricsManager.Library.CarryOverRenamedSong(
                    oldKey, newKey, alsoInOther, out string? warning);
                AppLog.Info("Player",
                    $"選び直した曲の歌詞: {oldKey} → {newKey}: {result}{(warning != null ? " (" + warning + ")" : "")}");
                // Three results share the same success note, and an existing lyric under the new
                // key wins. A failure adds its warning only when there is one, and any other
                // result adds nothing.
                switch (result)
                {
                    case LyricsCarryOver.LinkCopied:
                    case LyricsCarryOver.LinkedToOld:
                    case LyricsCarryOver.Moved:
                        notes.Add("歌詞も新しいファイル名で引けるようにしました");
                        break;
                    case LyricsCarryOver.NewKeyHasLyrics:
                        notes.Add($"「{newKey}」の歌詞が既にあるので、そちらを使います");
                        break;
                    case LyricsCarryOver.Failed:
                        if (!string.IsNullOrEmpty(warning)) notes.Add(warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Player", $"選び直した曲の歌詞を移せませんでした: {oldKey} → {newKey}", ex);
                notes.Add("歌詞を移せませんでした");
            }
        }
    }
}
