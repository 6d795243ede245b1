/*
 * Drives the player window's playlist library UI: a selector combo, the ⋯ menu (add, rename,
 * duplicate, delete, setlist text, multi-select), each row's context menu, and multi-select copy
 * and remove. Handlers read and change data through PlaylistStore.Instance, then rebuild the
 * selector with RefreshPlaylistSelector and the rows with RefreshPlaylist.
 * isSyncingPlaylistSelector stops a programmatic selector rebuild from being taken as an operator
 * switch. multiSelectMode is shared state set by MultiSelectMenuItem_Click and cleared by
 * ExitMultiSelectMode, and every handler here that switches or deletes the current playlist leaves
 * multi-select first. Setlist creation captures the displayed playlist id at entry and fetches
 * page titles concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PribeZa
{
    public sealed partial class LSSS_Player : Window
    {
        /// <summary>
        /// Re-applies the store's per-row metadata onto the existing row view models in place,
        /// without rebuilding the collection, then refreshes the totals. When no stored entry
        /// matches a row, meta is the default value; its null Path selects the fallbacks of zero
        /// seconds, no repeat, and empty title and colour.
        /// </summary>
        private void RefreshRowMetadata()
        {
            // Reads the playlist shown on screen (displayedPlaylistId), not the store's current
            // id, so the rows and their metadata come from the same playlist.
            var copy = PlaylistStore.Instance.GetEntries(displayedPlaylistId);
            foreach (var vm in PlaylistItems)
            {
                // This is a linear search for each row. If the same path appears twice, both rows
                // take the first matching entry's metadata.
                var meta = copy.FirstOrDefault(x => x.Path == vm.FilePath);
                vm.PlannedSec = meta.Path != null ? meta.PlannedSec : 0;
                vm.IsLooping = meta.Path != null && meta.Repeat;
                vm.SongTitle = meta.Path != null ? meta.SongTitle : "";
                vm.RowColor = meta.Path != null ? meta.RowColor : "";
                // Hydrate a real file's duration.
                // Broken rows skip the probe — their Duration is Unknown by design
                // and re-shelling-out every write-triggered refresh would just spin.
                if (!PlaylistItemViewModel.IsDummy(vm.FilePath) && !vm.IsMissing)
                    vm.DurationSec = EffectiveDurationSec(vm.FilePath);
            }

            // Must run after the loop, because the totals are summed from the DurationSec and
            // PlannedSec values that the loop has just set.
            RefreshPlaylistTotals();
        }

        // -----------------------------------------------------------------
        // Playlist library UI: selector + ⋯ menu + multi-select mode. The
        // persisted snapshots live in PlaylistStore; these handlers only
        // drive presentation and delegate every mutation to the store.
        // -----------------------------------------------------------------

        private void RefreshPlaylistSelector()
        {
            // Set before Items.Clear, because clearing the list and assigning SelectedItem both
            // raise SelectionChanged. That handler returns early while the flag is true. The
            // finally block resets the flag even if the rebuild throws.
            isSyncingPlaylistSelector = true;
            try
            {
                var store = PlaylistStore.Instance;
                PlaylistSelector.Items.Clear();
                foreach (var p in store.Playlists)
                    PlaylistSelector.Items.Add(new ComboBoxItem { Content = p.name, Tag = p.Id });
                // Selects the item whose Tag equals the store's current id. If no item matches,
                // the combo is left with no selection.
                foreach (var item in PlaylistSelector.Items)
                {
                    if (item is ComboBoxItem cbi && (cbi.Tag as string) == store.CurrentId)
                    {
                        PlaylistSelector.SelectedItem = cbi;
                        break;
                    }
                }
            }
            finally
            {
                isSyncingPlaylistSelector = false;
            }
        }

        private void PlaylistSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isSyncingPlaylistSelector)
                return;
            // Ignores a null selection, such as the one raised while the items are cleared, and
            // ignores items whose Tag is not a string id.
            if (PlaylistSelector.SelectedItem is not ComboBoxItem cbi || cbi.Tag as string is not string id)
                return;
            // Multi-select is left before switching, because its copy-target combo was filled with
            // every playlist except the one that was current.
            ExitMultiSelectMode();
            PlaylistStore.Instance.SetCurrent(id);
            RefreshPlaylist();
        }

        // Re-evaluated each time the ⋯ menu opens: the store state and the
        // playlist's rows can change outside the menu.
        private void PlaylistMenuFlyout_Opening(object sender, object e)
        {
            var store = PlaylistStore.Instance;
            // Recomputed on every open from store capacity, export and read-only state, archive
            // activity, row count, and whether the default playlist is shown. Rename is not
            // toggled here.
            var menu = PlaylistRowPolicy.MenuState(
                store.CanCreateMore,
                store.CanExport,
                store.IsReadOnly,
                PlaylistArchiveService.IsBusy,
                PlaylistItems.Count,
                store.CurrentId == store.DefaultId);
            ExportPlaylistMenuItem.IsEnabled     = menu.CanExport;
            ImportPlaylistMenuItem.IsEnabled     = menu.CanImport;
            AddPlaylistMenuItem.IsEnabled        = menu.CanAdd;
            DuplicatePlaylistMenuItem.IsEnabled  = menu.CanDuplicate;
            MultiSelectMenuItem.IsEnabled        = menu.CanMultiSelect;
            CreateSetlistMenuItem.IsEnabled      = menu.CanCreateSetlist;
            DeletePlaylistMenuItem.IsEnabled     = menu.CanDelete;
        }

        // Asks for a playlist name. Returns the accepted name — or null when the
        // operator dismissed the dialog, or confirmed with nothing but whitespace.
        private async Task<string?> ShowPlaylistNameDialogAsync(string title, string initial)
        {
            // The box is single-line. Its text is seeded with the suggested name.
            var tb = new TextBox { Text = initial, AcceptsReturn = false };
            var dlg = new ContentDialog
            {
                Title = title,
                Content = tb,
                PrimaryButtonText = "OK",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary
            };
            dlg.XamlRoot = Content.XamlRoot;
            // Focuses the box and selects all of its text once it is loaded, so the first
            // keystroke replaces the suggested name.
            tb.Loaded += (_, __) =>
            {
                tb.Focus(FocusState.Programmatic);
                tb.SelectAll();
            };
            bool confirmed = await DialogHost.ShowAsync(dlg) == ContentDialogResult.Primary;
            return PlaylistRowPolicy.AcceptPlaylistName(confirmed, tb.Text);
        }

        /// <summary>
        /// async void: an exception here would otherwise reach the dispatcher, so the whole body
        /// sits in try/catch, with a log entry and an error toast.
        /// </summary>
        private async void AddPlaylistMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var store = PlaylistStore.Instance;
                // Repeats the menu's CanCreateMore check at click time.
                if (!store.CanCreateMore)
                    return;
                // The suggestion is derived from the current playlist count, then passed through
                // UniquifyName so it does not collide with an existing name.
                string? name = await ShowPlaylistNameDialogAsync("プレイリスト名を入力してください",
                                                                 store.UniquifyName(PlaylistRowPolicy.NewPlaylistName(store.Playlists.Count)));
                if (name == null)
                    return;  // dismissed → create nothing
                var created = store.Create(name);
                ExitMultiSelectMode();
                // SetCurrent comes before RefreshPlaylistSelector so the rebuilt combo selects the
                // new playlist. The guarded rebuild does not call SetCurrent again.
                // RefreshPlaylist then loads the new playlist's rows.
                store.SetCurrent(created.Id);
                RefreshPlaylistSelector();
                RefreshPlaylist();
            }
            catch (OperationCanceledException) { AppLog.Info("Player", "add playlist failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Player", "add playlist failed", ex);
                Toast.Show($"プレイリストを作成できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        private async void RenamePlaylistMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var store = PlaylistStore.Instance;
                string? name = await ShowPlaylistNameDialogAsync("プレイリスト名を変更", store.Current.name);
                // A cancelled dialog, or a name that is unchanged under an exact, case-sensitive
                // comparison, makes no store write.
                if (name == null || name == store.Current.name)
                    return;
                store.Rename(store.CurrentId, name);
                RefreshPlaylistSelector();   // only the label changed; rows and position stay
            }
            catch (OperationCanceledException) { AppLog.Info("Player", "rename playlist failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Player", "rename playlist failed", ex);
                Toast.Show($"プレイリスト名を変更できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        private void DuplicatePlaylistMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var store = PlaylistStore.Instance;
            if (!store.CanCreateMore)
                return;
            // The copy is named from the current name, then made unique. A null result means
            // nothing was created, and the UI is left untouched.
            var created = store.Duplicate(store.CurrentId,
                                          store.UniquifyName(PlaylistRowPolicy.DuplicatePlaylistName(store.Current.name)));
            if (created == null)
                return;
            ExitMultiSelectMode();
            store.SetCurrent(created.Id);
            RefreshPlaylistSelector();
            RefreshPlaylist();
        }

        private async void DeletePlaylistMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var store = PlaylistStore.Instance;
                if (store.CurrentId == store.DefaultId)
                    return;   // the default playlist is never deletable; menu guard too
                // Close is the default button, so pressing Enter keeps the playlist. Only an
                // explicit 削除 deletes it.
                var dlg = new ContentDialog
                {
                    Title = "プレイリストを削除",
                    Content = $"「{store.Current.name}」を削除しますか？この操作は元に戻せません。",
                    PrimaryButtonText = "削除",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Close
                };
                dlg.XamlRoot = Content.XamlRoot;
                if (await DialogHost.ShowAsync(dlg) != ContentDialogResult.Primary)
                    return;
                // Multi-select is left before the rows it was showing are deleted.
                ExitMultiSelectMode();
                store.Delete(store.CurrentId);
                RefreshPlaylistSelector();   // the store jumped to a remaining playlist
                RefreshPlaylist();
            }
            catch (OperationCanceledException) { AppLog.Info("Player", "delete playlist failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Player", "delete playlist failed", ex);
                Toast.Show($"プレイリストを削除できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        // Built lazily at open time: the copy submenu lists the OTHER playlists,
        // which change whenever the library changes.
        private void PlaylistItemContextFlyout_Opening(object sender, object e)
        {
            if (sender is not MenuFlyout menu)
                return;
            // The row is found through the flyout's target element's DataContext. Targets without
            // a row view model get no menu.
            var item = (menu.Target as FrameworkElement)?.DataContext as PlaylistItemViewModel;
            if (item is null)
                return;
            // The menu is rebuilt from scratch on each open, so stale entries and handlers from an
            // earlier open never stay behind.
            menu.Items.Clear();
            var store = PlaylistStore.Instance;
            string path = item.FilePath;
            bool isDummy = PlaylistItemViewModel.IsDummy(path);

            var copyMenu = new MenuFlyoutSubItem { Text = "他のプレイリストにコピー" };
            foreach (var p in store.Playlists)
            {
                if (p.Id == store.CurrentId)
                    continue;
                var target = new MenuFlyoutItem { Text = p.name };
                // The id is captured as a local, so each click handler copies to the playlist it
                // was listed for.
                var targetId = p.Id;
                target.Click += (_, __) => PlaylistStore.Instance.CopySongsTo(targetId, new[] { path });
                copyMenu.Items.Add(target);
            }
            // With only one playlist there are no targets, and the submenu is disabled rather than
            // hidden.
            copyMenu.IsEnabled = copyMenu.Items.Count > 0;
            menu.Items.Add(copyMenu);
            menu.Items.Add(new MenuFlyoutSeparator());

            // The per-row settings entry is shown only outside multi-select mode.
            if (!multiSelectMode)
            {
                var edit = new MenuFlyoutItem { Text = "この行の設定…" };
                edit.Click += (_, __) => ShowEntryPlanDialogAsync(item);
                menu.Items.Add(edit);
            }

            var lyrics = new MenuFlyoutItem { Text = "歌詞表示" };
            lyrics.Click += (_, __) =>
            {
                // Dummies search by their underlying song name, under the row's
                // remembered title.
                LyricsManager.Instance.LoadForSong(PlaylistItemViewModel.StripDummyPrefix(path), item.SongTitle);
                EnsureLyricsWindow().Activate();
            };
            menu.Items.Add(lyrics);

            // Dummy rows have no real file behind them, so copying the path and opening the folder
            // are both disabled for them.
            var copy = new MenuFlyoutItem { Text = "ファイルのパスをコピー", IsEnabled = !isDummy };
            copy.Click += (_, __) =>
            {
                var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(path);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            };
            menu.Items.Add(copy);

            var open = new MenuFlyoutItem { Text = "フォルダーを開く", IsEnabled = !isDummy };
            open.Click += (_, __) => OpenContainingFolder(path);
            menu.Items.Add(open);

            // 再リンク… for rows that need it (dummy or broken real-file rows).
            AddRelinkMenuItem(menu, item);

            menu.Items.Add(new MenuFlyoutSeparator());
            var remove = new MenuFlyoutItem { Text = "一覧から外す" };
            // The single row is wrapped in an array so it shares the multi-row removal path and
            // its undo.
            remove.Click += (_, __) => RemoveEntriesWithUndo(new[] { item });
            menu.Items.Add(remove);
        }

        // Opens the path's containing folder in Explorer; selects the file when it
        // still exists (a 存在しない曲 row keeps its last known path).
        private static void OpenContainingFolder(string path)
        {
            try
            {
                // The path is quoted so spaces survive. /select makes Explorer open the folder
                // with the file highlighted.
                if (File.Exists(path))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
                else
                {
                    // When the file is gone, falls back to its folder. If the folder is missing
                    // too, nothing opens.
                    string? dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = false });
                }
            }
            catch (Exception) { }  // Explorer is best-effort; never crash a context menu
        }

        // Builds the セットリスト text from the displayed playlist's rows, fetching
        // page titles for rows that need one (one fetch per distinct URL), stores
        // each fetched title on its row, copies the text to the clipboard and
        // reports the outcome in a progress dialog that closes after a moment.
        //
        // The playlist id is captured ONCE at entry, so every SetSourceTitle
        // targets the playlist the rows came from even if the operator switches
        // playlists while the fetches run.
        private async void CreateSetlistMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string playlistId = displayedPlaylistId;
            var rows = PlaylistStore.Instance.GetEntries(playlistId);
            // An empty playlist produces no dialog and no clipboard text.
            if (rows.Count == 0)
                return;
            var progressText = new TextBlock
            {
                Text = "セットリストを作成しています…",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                MinWidth = 280
            };
            content.Children.Add(ring);
            content.Children.Add(progressText);
            var dlg = new ContentDialog
            {
                Title = "セットリストテキスト作成",
                Content = content
            };
            dlg.XamlRoot = Content.XamlRoot;
            // Shown without awaiting, so the work below runs while the dialog is visible. The
            // returned handle closes it at the end.
            var pending = DialogHost.Show(dlg);
            int fetched = 0;
            int failed = 0;
            try
            {
                // One fetch per distinct bare URL in the snapshot.
                var titleTasks = new Dictionary<string, Task<string?>>();
                // Only rows that NeedsSourceTitle approves start a fetch. Rows that share a URL
                // share one task, so three rows with the same link cause one request.
                foreach (var row in rows)
                    if (PlaylistRowPolicy.NeedsSourceTitle(row.SongTitle, row.SourceUrl) &&
                        !titleTasks.ContainsKey(row.SourceUrl))
                        titleTasks[row.SourceUrl] = PageTitleFetcher.FetchTitleAsync(row.SourceUrl);
                // The fetches run concurrently. If any task faults, the awaited WhenAll throws and
                // the catch block shows the failure message.
                if (titleTasks.Count > 0)
                    await Task.WhenAll(titleTasks.Values);
                var entries = new List<SetlistEntry>(rows.Count);
                foreach (var row in rows)
                {
                    string source = row.SourceUrl?.Trim() ?? "";
                    // Every task has completed after WhenAll, so Result does not block here.
                    string? fetchedTitle = source.Length > 0 && titleTasks.TryGetValue(source, out var task)
                        ? task.Result : null;
                    // The policy picks the row's name from the path, the stored title, the fetched
                    // title and the earlier source title. It also reports where the name came
                    // from, and whether the row is counted as a failure.
                    var (name, nameSource, stick) = PlaylistRowPolicy.ResolveSetlistName(
                        row.Path, row.SongTitle, source, fetchedTitle, row.SourceTitle);
                    if (nameSource == SetlistNameSource.Fetched)
                    {
                        fetched++;
                        // Only freshly fetched names are written back, to the playlist captured at
                        // entry.
                        PlaylistStore.Instance.SetSourceTitle(playlistId, row.Path, name);
                    }
                    // Each flagged row adds one to the failure count shown in the final message.
                    if (stick) failed++;
                    entries.Add(new SetlistEntry(name, source));
                }
                string text = SetlistBuilder.BuildText(entries);
                var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                // The ring is hidden and the outcome replaces the progress text, with the message
                // chosen from the failure count.
                ring.IsActive = false;
                ring.Visibility = Visibility.Collapsed;
                progressText.Text = PlaylistRowPolicy.SetlistDoneMessage(failed);
            }
            catch (Exception)
            {
                ring.IsActive = false;
                ring.Visibility = Visibility.Collapsed;
                progressText.Text = "セットリストの作成に失敗しました";
            }
            // On success or failure, the result stays visible for one second before the dialog
            // closes.
            await Task.Delay(1000);
            pending.Close();
        }

        private void MultiSelectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (multiSelectMode)
                return;
            multiSelectMode = true;
            // Turning off item click and reordering makes taps only toggle selection, so rows are
            // neither played nor dragged while multi-selecting.
            PlaylistListView.IsItemClickEnabled = false;
            PlaylistListView.SelectionMode = ListViewSelectionMode.Multiple;
            PlaylistListView.CanReorderItems = false;
            PlaylistNormalButtons.Visibility = Visibility.Collapsed;
            MultiSelectBar.Visibility = Visibility.Visible;
            SelectAllToggleButton.Content = "全選択";
            var store = PlaylistStore.Instance;
            // Copy targets are every playlist except the current one. Without any, both the combo
            // and the copy button are disabled.
            var others = store.Playlists.Where(p => p.Id != store.CurrentId).ToList();
            CopyTargetCombo.Items.Clear();
            foreach (var p in others)
                CopyTargetCombo.Items.Add(new ComboBoxItem { Content = p.name, Tag = p.Id });
            bool hasTargets = others.Count > 0;
            CopyTargetCombo.IsEnabled = hasTargets;
            MultiSelectCopyButton.IsEnabled = hasTargets;
            // The first target is preselected so the copy button works without an extra choice.
            if (hasTargets)
                CopyTargetCombo.SelectedIndex = 0;
        }

        private void ExitMultiSelectMode()
        {
            if (!multiSelectMode)
                return;
            multiSelectMode = false;
            // Restores single selection, item click and reordering, the reverse of
            // MultiSelectMenuItem_Click.
            PlaylistListView.SelectionMode = ListViewSelectionMode.Single;
            PlaylistListView.IsItemClickEnabled = true;
            PlaylistListView.CanReorderItems = true;
            PlaylistNormalButtons.Visibility = Visibility.Visible;
            MultiSelectBar.Visibility = Visibility.Collapsed;
        }

        // Re-labels 全選択/全選択解除 from the current selection state, for every
        // way the selection changes (casual click on a row, Ctrl+A, 全選択 both).
        private void PlaylistListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Outside multi-select, ordinary row selection does not relabel the toggle.
            if (!multiSelectMode)
                return;
            SelectAllToggleButton.Content = AreAllItemsSelected() ? "全選択解除" : "全選択";
        }

        private bool AreAllItemsSelected()
        {
            // An empty list never counts as fully selected. With 5 rows and 5 selected the result
            // is true; with 4 selected it is false.
            return PlaylistItems.Count > 0 && PlaylistListView.SelectedItems.Count == PlaylistItems.Count;
        }

        // Toggles: deselects everything when all rows are already selected,
        // otherwise selects all — turning ON when some or none are selected.
        private void MultiSelectSelectAllToggle_Click(object sender, RoutedEventArgs e)
        {
            if (AreAllItemsSelected())
                PlaylistListView.SelectedItems.Clear();
            else
                PlaylistListView.SelectAll();
        }

        private void MultiSelectCopy_Click(object sender, RoutedEventArgs e)
        {
            if (CopyTargetCombo.SelectedItem is not ComboBoxItem cbi || cbi.Tag as string is not string targetId)
                return;
            // Paths are taken from the selected rows. An empty selection copies nothing but still
            // leaves multi-select.
            var paths = PlaylistListView.SelectedItems.OfType<PlaylistItemViewModel>().Select(x => x.FilePath).ToList();
            if (paths.Count > 0)
                PlaylistStore.Instance.CopySongsTo(targetId, paths);
            ExitMultiSelectMode();
        }

        private async void MultiSelectDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = PlaylistListView.SelectedItems.OfType<PlaylistItemViewModel>().ToList();
                if (selected.Count > 0)
                {
                    // Cancelling the confirmation returns before ExitMultiSelectMode, so the mode
                    // and the selection are kept.
                    if (!await ConfirmRemoveManyAsync(selected.Count))
                        return;
                    RemoveEntriesWithUndo(selected);
                }
                // Reached after removal, or straight away when nothing was selected.
                ExitMultiSelectMode();
            }
            catch (OperationCanceledException) { AppLog.Info("Player", "multi-select remove failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Player", "multi-select remove failed", ex);
                Toast.Show($"曲を外せませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        private void MultiSelectCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the mode without copying or removing anything.
            ExitMultiSelectMode();
        }

    }
}
