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
    // The picker on screen, if any, so other windows can tell the pointer is over it.
    private static AvatarEmotePickerWindow? shown;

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
        Closed += (_, _) =>
        {
            closed = true;
            if (ReferenceEquals(shown, this)) shown = null;
        };
    }

    public void ShowAt(int screenX, int screenY)
    {
        AppWindow.Move(new Windows.Graphics.PointInt32(screenX, screenY));
        shown = this;
        Activate();
    }

    /// <summary>Whether the screen point lies on the picker now shown.</summary>
    public static bool ContainsScreenPoint(int screenX, int screenY)
    {
        if (shown is not { } window) return false;
        var position = window.AppWindow.Position;
        var size = window.AppWindow.Size;
        return screenX >= position.X && screenY >= position.Y
            && screenX < position.X + size.Width && screenY < position.Y + size.Height;
    }

    public void ClosePicker()
    {
        if (closed) return;
        closed = true;
        Close();
    }
}
