using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The emote picker the room opens on a member's avatar: the emote buttons (EmotePickerPanel) with
// the world audio footer under them, shown at a screen point. The avatar switch and VRM motion
// strips belong to the world/VRM parts and are taken as plain objects; they are shown when they
// are elements.
internal sealed class AvatarEmotePickerWindow : Window
{
    private bool closed;

    public AvatarEmotePickerWindow(DispatcherQueue dispatcherQueue, Action<EmoteKind> send, Action<EmoteKind>? pin,
        FrameworkElement? audioFooter, object? avatarStrip, object? vrmStrip)
    {
        var panel = new EmotePickerPanel(dispatcherQueue, send, pin);
        var column = new StackPanel();
        column.Children.Add(panel.Root);
        foreach (object? part in new[] { audioFooter, avatarStrip, vrmStrip })
        {
            if (part is UIElement element) column.Children.Add(element);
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
