using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace PribeZa;

/// <summary>
/// The avatar pad: a small always-on-top window at a screen point holding the avatar switch
/// strip (one click switches the avatar). One pad at a time; opening it again moves it.
/// </summary>
internal sealed class AvatarPadWindow : Window
{
    private static AvatarPadWindow? current;

    /// <summary>Opens the pad (or moves the open one) with its top-left corner at screen pixel (x, y).</summary>
    public static void ShowSingleton(int x, int y)
    {
        current ??= new AvatarPadWindow();
        current.AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
        WindowDpi.EnsureVisible(current.AppWindow);
        current.Activate();
    }

    public static void CloseIfOpen() => current?.Close();

    private AvatarPadWindow()
    {
        Title = "アバター切替";
        var strip = new AvatarSwitchStrip();
        Content = strip.Root;
        AppTheme.Attach(this);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        // The strip's size plus room for the window frame and title bar.
        AppWindow.ResizeDips((int)AvatarSwitchStrip.WidthFor() + 16, (int)strip.DesiredHeight + 40);
        Closed += (_, _) => current = null;
    }
}
