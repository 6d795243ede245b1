/*
 * Removes playlist rows with an undo offered in a toast, and asks first when many rows are being
 * removed. A removal snapshot is taken from the store before any row changes, so a failed capture
 * leaves everything untouched. The rows then leave the bound list and the new order is saved. The
 * toast's undo action restores that snapshot and refreshes the table only if the same playlist is
 * still shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Player
    {
        // ─── 一覧から外す操作と、その取り消し ───────

        /// <summary>行から曲を外す。通知に「元に戻す」を付ける。</summary>
        private void RemoveEntriesWithUndo(IReadOnlyList<PlaylistItemViewModel> items)
        {
            if (items.Count == 0) return;
            PlaylistStore store = PlaylistStore.Instance;
            PlaylistStore.RemovalSnapshot snapshot;
            try
            {
                // The snapshot is captured before anything is removed. If the capture throws, the
                // method returns with the rows and the store unchanged.
                snapshot = store.CaptureBeforeRemoval(items.Select(x => x.FilePath));
            }
            catch (Exception ex)
            {
                // 外さずに終わる (状態を変えない)。
                AppLog.Warn("Player", "capture before removal failed", ex);
                return;
            }
            foreach (var item in items) PlaylistItems.Remove(item);
            SavePlaylistOrder(true);
            // A display name is passed only for a single item, and an empty string is passed
            // otherwise.
            string message = PlaylistRowPolicy.RemovedMessage(
                items.Count, items.Count == 1 ? items[0].DisplayName : "");
            Toast.ShowWithAction(message, "元に戻す",
                () => UndoRemoval(snapshot), ToastLevel.Info, this, 8000);
        }

        /// <summary>外した取り消し。そのプレイリストを表示中なら表も戻す。</summary>
        private void UndoRemoval(PlaylistStore.RemovalSnapshot snapshot)
        {
            try
            {
                PlaylistStore store = PlaylistStore.Instance;
                if (!store.RestoreRemoval(snapshot))
                {
                    Toast.Show("プレイリストが見つからないため、元に戻せませんでした",
                        ToastLevel.Warning, this, 4200);
                    return;
                }
                // The store is restored either way. The table is refreshed only when the window is
                // open and that playlist is still the current one.
                if (isWindowClosed || store.CurrentId != snapshot.PlaylistId) return;
                RefreshPlaylist();
                RefreshRowMetadata();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Player", "undo removal failed", ex);
            }
        }

        /// <summary>たくさんの行を外すときの確認。件数で一度だけ聞く。</summary>
        private async System.Threading.Tasks.Task<bool> ConfirmRemoveManyAsync(int count)
        {
            // Counts below the policy's threshold proceed without asking.
            if (!PlaylistRowPolicy.NeedsRemoveConfirmation(count)) return true;
            try
            {
                ContentDialog dialog = new ContentDialog
                {
                    Title = $"{count} 曲を一覧から外しますか？",
                    Content = "曲のファイルは消えません。\n曲ごとの音量や予定時間の設定も一緒に外れますが、\n直後なら通知の「元に戻す」で戻せます。",
                    PrimaryButtonText = "一覧から外す",
                    CloseButtonText = "やめる",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot,
                };
                return await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Player", "remove confirmation failed", ex);
                return false; // 外さない方に倒す
            }
        }
    }
}
