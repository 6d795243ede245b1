using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The emote picker the room opens on a member's avatar: the emote buttons (EmotePickerPanel) with
// the world audio footer, the avatar switch strip and the VRM motion strip under them, shown at
// a screen point.
internal sealed class AvatarEmotePickerWindow : Window
{
    private bool closed;

    public AvatarEmotePickerWindow(DispatcherQueue dispatcherQueue, Action<EmoteKind> send, Action<EmoteKind>? pin,
        FrameworkElement? audioFooter, AvatarSwitchStrip? avatarStrip, VrmMotionStrip? vrmStrip)
    {
        var panel = new EmotePickerPanel(dispatcherQueue, send, pin);
        var column = new StackPanel();
        column.Children.Add(panel.Root);
        foreach (var part in new[] { audioFooter, avatarStrip?.Root, vrmStrip?.Root })
        {
            if (part != null) column.Children.Add(part);
        }
        Content = column;
        Title = "エモート";
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)Math.Ceiling(panel.DesiredWidth), (int)Math.Ceiling(panel.DesiredHeight) + 120));
        Activated += (_, e) =>
        {
            // The picker closes once it loses focus, like a flyout.
            if (e.WindowActivationState == WindowActivationState.Deactivated) ClosePicker();
        };
        Closed += (_, _) => closed = true;
    }

    public void ShowAt(int screenX, int screenY)
    {
        AppWindow.Move(new Windows.Graphics.PointInt32(screenX, screenY));
        Activate();
    }

    public void ClosePicker()
    {
        if (closed) return;
        closed = true;
        Close();
    }
}
