/*
 * Handles the avatar tab buttons: deleting a registered avatar after confirmation, opening the
 * avatar pad near the cursor, and moving from the account tab to the avatar tab. Deletion uses the
 * shared avatarBusy flag to refuse overlapping runs, reports progress and the outcome in
 * AvatarStatusText, and notifies WorldVrmRegistration that the own registration changed.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    // 自分の立ち絵の削除。

    private async void AvatarDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // A deletion or other avatar operation is already running, so this click does nothing.
        if (avatarBusy) return;
        // The clicked button's DataContext must be a library row; any other sender is ignored.
        if (sender is not Button { DataContext: AvatarLibraryRowVm row }) return;
        // Read before removal so the dialog text and the final message describe the avatar as it
        // was.
        var wasActive = row.IsActive;
        var isVrm = AvatarLibrary.Find(row.Id)?.IsVrm == true;
        var dialog = new ContentDialog
        {
            Title = "「" + row.Name + "」を削除しますか？",
            Content = (wasActive
                ? "使用中のアバターです。削除すると、残っているアバターの先頭に切り替わります (1 枚も無くなればプリセットの絵に戻ります)。"
                : "登録した画像をアカウントから削除します。ほかのパソコンからも見えなくなります。")
                + (isVrm ? "\nこの立ち絵に結んだ VRM もアカウントから削除します (メンバーの画面にも出なくなります)。" : ""),
            PrimaryButtonText = "削除",
            CloseButtonText = "キャンセル",
            XamlRoot = Content.XamlRoot,
        };
        // Any result other than the primary delete button cancels with nothing changed.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        // Set before the first await so further clicks return at the top until the finally block
        // clears it.
        avatarBusy = true;
        RefreshAvatarUi();
        AvatarStatusText.Text = "削除しています...";
        try
        {
            // A non-null result is an error message to show; null means the removal succeeded.
            var failure = await AvatarLibrary.RemoveAsync(row.Id);
            // 自分の VRM 登録も消えるので、配布源に伝える。
            WorldVrmRegistration.NotifySelfChanged();
            if (failure != null)
            {
                AvatarStatusText.Text = failure;
                return;
            }
            if (wasActive)
            {
                // 先頭へフォールバックして選んだ絵を使わせる。
                var next = AvatarLibrary.Active;
                // After removal, Active is the fallback avatar, or null when none remain and the
                // preset picture is used.
                AvatarStatusText.Text = next != null
                    ? "削除して「" + next.Name + "」に切り替えました。"
                    : "削除しました。プリセットの絵に戻ります。";
            }
            else
            {
                AvatarStatusText.Text = "削除しました。";
            }
        }
        catch (Exception)
        {
            AvatarStatusText.Text = "削除に失敗しました。";
        }
        finally
        {
            avatarBusy = false;
            // RefreshAvatarUi can rewrite the status text, so the outcome message is kept and put
            // back after it.
            var saved = AvatarStatusText.Text;
            RefreshAvatarUi();
            AvatarStatusText.Text = saved;
        }
    }

    // アバターパッドをパッド窓で開く。
    private void AvatarOpenPadButton_Click(object sender, RoutedEventArgs e)
    {
        var mouse = RoomMemberViewModel.GetCursorScreenPositionForHost();
        // Falls back to screen position (200, 200) when no cursor position is available.
        AvatarPadWindow.ShowSingleton(mouse?.X ?? 200, mouse?.Y ?? 200);
    }

    // アカウントタブからアバターのタブへ移動する。
    private void AccountOpenAvatarTabButton_Click(object sender, RoutedEventArgs e)
    {
        SelectTabByTag("Avatar");
    }
}
