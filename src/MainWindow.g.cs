using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

// What the XAML compiler would generate for MainWindow.xaml: the named elements, built in code.
public sealed partial class MainWindow
{
    internal Grid WindowRoot = null!;
    internal Grid AppTitleBar = null!;
    internal ContentPresenter TitleBarMenuHost = null!;
    internal TextBlock TitleBarTestText = null!;
    internal Border TitleBarDragArea = null!;
    internal ContentPresenter TitleBarPinHost = null!;
    internal TextBlock TitleBarTitleText = null!;
    internal Frame RootFrame = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;

        WindowRoot = new Grid();
        WindowRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        WindowRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        AppTitleBar = new Grid { Height = 32 };
        foreach (var w in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            AppTitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

        TitleBarMenuHost = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(TitleBarMenuHost, 3);
        TitleBarTestText = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        Grid.SetColumn(TitleBarTestText, 1);
        TitleBarDragArea = new Border { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        Grid.SetColumn(TitleBarDragArea, 0);
        Grid.SetColumnSpan(TitleBarDragArea, 5);
        TitleBarPinHost = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(TitleBarPinHost, 4);
        TitleBarTitleText = new TextBlock { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(TitleBarTitleText, 0);
        AppTitleBar.Children.Add(TitleBarMenuHost);
        AppTitleBar.Children.Add(TitleBarTestText);
        AppTitleBar.Children.Add(TitleBarDragArea);
        AppTitleBar.Children.Add(TitleBarPinHost);
        AppTitleBar.Children.Add(TitleBarTitleText);
        Grid.SetRow(AppTitleBar, 0);

        RootFrame = new Frame();
        Grid.SetRow(RootFrame, 1);

        WindowRoot.Children.Add(AppTitleBar);
        WindowRoot.Children.Add(RootFrame);
        Content = WindowRoot;
    }
}
