using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

// The net status card of a member card: hovering the card's net status button opens the flyout
// attached to it (the net figures and the adjust button) after a short rest; leaving it before
// then cancels the open. One card is open at a time.
internal static class NetStatusHoverCard
{
    private const int OpenDelayMs = 400;
    private static DispatcherQueueTimer? timer;
    private static FrameworkElement? pending;
    private static FrameworkElement? open;

    public static void Enter(FrameworkElement element)
    {
        pending = element;
        timer ??= CreateTimer();
        timer?.Stop();
        timer?.Start();
    }

    public static void Exit(FrameworkElement element)
    {
        if (!ReferenceEquals(pending, element)) return;
        pending = null;
        timer?.Stop();
    }

    public static void HideOpen()
    {
        if (open != null) FlyoutBase.GetAttachedFlyout(open)?.Hide();
        open = null;
    }

    public static void Cancel()
    {
        timer?.Stop();
        pending = null;
        HideOpen();
    }

    /// <summary>Opens the card of the member at once (dev tools); false when its card is not shown.</summary>
    public static bool OpenForTest(LSSS_Room room, RoomMemberViewModel member)
    {
        if (room.MemberListView.ContainerFromItem(member) is not DependencyObject container) return false;
        var element = FindWithFlyout(container);
        if (element == null) return false;
        Show(element);
        return true;
    }

    private static DispatcherQueueTimer? CreateTimer()
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue == null) return null;
        var t = queue.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(OpenDelayMs);
        t.IsRepeating = false;
        t.Tick += (_, _) =>
        {
            if (pending != null) Show(pending);
            pending = null;
        };
        return t;
    }

    private static void Show(FrameworkElement element)
    {
        var flyout = FlyoutBase.GetAttachedFlyout(element);
        if (flyout == null || element.XamlRoot == null) return;
        if (!ReferenceEquals(open, element)) HideOpen();
        open = element;
        try { FlyoutBase.ShowAttachedFlyout(element); }
        catch (Exception ex) { Debug.WriteLine("NetStatusHoverCard: " + ex.Message); }
    }

    private static FrameworkElement? FindWithFlyout(DependencyObject node)
    {
        if (node is FrameworkElement fe && FlyoutBase.GetAttachedFlyout(fe) != null) return fe;
        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
        {
            var found = FindWithFlyout(VisualTreeHelper.GetChild(node, i));
            if (found != null) return found;
        }
        return null;
    }
}
