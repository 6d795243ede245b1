/*
 * Developer-menu handlers that start and stop fake test clients in the current room, choose the
 * backend they use, and add dummy members to the member list for UI tests. A launch passes through
 * a re-entrancy flag, a block check, a Google sign-in check and an account-change check before it
 * asks for an invite code and hands it to TestInstanceLauncher. Both launch and stop set
 * lastTestInstanceCount to -1 so the next display refresh recounts. Two internal test hooks open a
 * member's network status card by name or add a given number of dummy members.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    // テストインスタンス (ASIO を使わない偽クライアント) は最大 8 台。

    // ---- 開発者向けメニュー: テストインスタンス・ダミーユーザー ----

    private string DescribeTestInstanceBlock(TestInstanceBlock block) => block switch
    {
        TestInstanceBlock.NotInRoom => "ルームに接続していません。",
        TestInstanceBlock.MaxInstances => $"テストインスタンスは {8} 台までです。",
        TestInstanceBlock.RoomFull => $"ルームが満員です (定員 {session.CloudRoom!.MaxMembers} 人)。",
        _ => "ASIO を使わないテスト用インスタンスを起動して、このルームに参加させる (デバッグ用)",
    };

    private void TestInstanceAddMenuItem_Click(object sender, RoutedEventArgs e) =>
        LaunchTestInstanceAsync().Forget("LSSS_Room.LaunchTestInstance");

    private void TestInstanceStopAllMenuItem_Click(object sender, RoutedEventArgs e) =>
        StopTestInstancesAsync().Forget("LSSS_Room.StopTestInstances");

    private void TestInstanceBackendMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Only a menu item whose Tag is a string changes the backend; any other sender leaves it
        // untouched.
        if (sender is FrameworkElement fe && fe.Tag is string backend)
            TestInstanceLauncher.Backend = backend;
    }

    /// <summary>
    /// テストインスタンスを 1 台起動する。招待リンクを作って、このルームに参加させる。
    /// </summary>
    private async Task LaunchTestInstanceAsync()
    {
        // A second click while a launch is running returns without a dialog.
        if (testInstanceLaunchInProgress) return;

        // The block is checked before the in-progress flag is set, so a blocked attempt only shows
        // a dialog and leaves the flag alone.
        var block = GetTestInstanceBlock();
        if (block != TestInstanceBlock.None)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot!, "テストインスタンスを起動できません", DescribeTestInstanceBlock(block));
            return;
        }

        testInstanceLaunchInProgress = true;
        try
        {
            // ダイアログを開いている間にアカウントが変わると、いまのルームは
            // 切り替え前のアカウントのものになるので、その場合は起動しない。
            var oldUserId = session.AuthStore.UserId;
            if (!await CloudAccountUi.EnsureSnsAccountAsync(XamlRoot!, "テストインスタンスを起動する",
                    "テスト用インスタンスはこのルームの招待リンクで参加します。招待リンクの発行には Google 連携が必要です。"))
            {
                return;
            }
            if (session.AuthStore.UserId != oldUserId)
            {
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot!, "アカウントが切り替わりました",
                    "いまのルームは切り替え前のアカウントのものです。\nルームを作り直してからもう一度お試しください。");
                return;
            }

            // The invite is issued for the room that is open now, and its code is all the launcher
            // receives.
            var invite = await session.CloudApi.CreateInviteAsync(session.CloudRoom!.RoomId);
            TestInstanceLauncher.Launch(invite.Code);
        }
        catch (CloudApiException ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot!, "テストインスタンスを起動できません",
                CloudAccountUi.DescribeApiError(ex));
        }
        catch (Exception ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot!, "テストインスタンスを起動できません", ex.Message);
        }
        finally
        {
            // The finally block also runs on the early returns after the sign-in and account
            // checks, so the flag is always released.
            testInstanceLaunchInProgress = false;
            lastTestInstanceCount = -1; // 次の表示更新で数え直させる
        }
    }

    private async Task StopTestInstancesAsync()
    {
        // A failure while stopping is ignored so that the count is still reset.
        try { await TestInstanceLauncher.StopAllAsync(); }
        catch (Exception) { }
        lastTestInstanceCount = -1; // 次の表示更新で数え直させる
    }

    // ---- ダミーユーザー (UIテスト用) ----

    private void AddDummyUserButton_Click(object sender, RoutedEventArgs e)
    {
        // The counter is never reset here, so names keep rising across clicks; with a counter of 3
        // the text reads "45ms (📡 21ms) 🎤 +30ms".
        dummyCounter++;
        var m = new RoomMemberViewModel
        {
            IsDummy = true,
            Name = "Dummy" + dummyCounter,
            LatencyLineText = $"{30 + dummyCounter * 5}ms (📡 {15 + dummyCounter * 2}ms) 🎤 +{10 * dummyCounter}ms",
        };
        m.SetMembersRef(Members);
        Members.Add(m);
        UpdateMemberEmptyState();
    }

    internal bool OpenNetStatusPopupForTest(string userName)
    {
        foreach (var m in Members)
        {
            // Skips self and matches names ordinally, so case must match; the first match decides
            // the result.
            if (m.IsSelf || !string.Equals(m.Name, userName, StringComparison.Ordinal)) continue;
            return NetStatusHoverCard.OpenForTest(this, m);
        }
        return false;
    }

    internal int AddDummyMembersForTest(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Reuses the click handler, so names and latency text follow the same counter; a count
            // of zero or less adds nothing, and the returned total includes real members.
            AddDummyUserButton_Click(this, new RoutedEventArgs());
        }
        return Members.Count;
    }

}
