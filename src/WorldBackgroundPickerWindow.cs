/*
 * Builds a small picker window for a world background, offering solid-color presets,
 * server-provided image presets and a local image file. Each choice is passed to the `selected`
 * callback as a `WorldBackgroundChoice` and then the window closes through `ClosePicker`. The
 * window also closes itself when it loses focus, except before its first activation and while the
 * file dialog is open. The `activatedOnce`, `picking` and `closing` flags coordinate those paths.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;

namespace PribeZa;

internal sealed class WorldBackgroundPickerWindow : Window
{
    /// <summary>
    /// Receives exactly one choice per successful pick; it is invoked before the window closes.
    /// </summary>
    private readonly Action<WorldBackgroundChoice> selected;
    private bool activatedOnce;
    private bool closing;
    /// <summary>
    /// Set for the duration of the file dialog so `OnActivated` ignores the deactivation the dialog
    /// causes.
    /// </summary>
    private bool picking;

    public WorldBackgroundPickerWindow(
        Action<WorldBackgroundChoice> selected,
        IReadOnlyList<CloudApiClient.WorldBackgroundInfo>? presets = null,
        Uri? apiBaseAddress = null)
    {
        this.selected = selected;  Title = "ワールドの背景";
        WindowEventHooks.AddActivated(this, OnActivated);

        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(UiStyles.Text("単色背景", TextRole.SectionHeader));
        var colors = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var i = 0; i < 3; i++) colors.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 2; i++) colors.RowDefinitions.Add(new RowDefinition());
        // The grid position is taken from the child count before each add, so the fourth swatch
        // (count 3) lands in column 0, row 1.
        foreach (var (name, color) in WorldBackgroundChoices.ColorPresets)
        {
            var btn = ColorButton(name, color);
            Grid.SetColumn(btn, colors.Children.Count % 3);
            Grid.SetRow(btn, colors.Children.Count / 3);
            colors.Children.Add(btn);
        }
        root.Children.Add(colors);

        root.Children.Add(UiStyles.WithRole(new TextBlock { Text = "グラフィック背景", Margin = new Thickness(0, 12, 0, 0) }, TextRole.SectionHeader));
        // A null preset list is treated as empty, and entries with a blank storage path are
        // dropped because the choice they would produce has nothing to load.
        var imageOptions = (presets ?? Array.Empty<CloudApiClient.WorldBackgroundInfo>())
            .Where(x => !string.IsNullOrWhiteSpace(x.StoragePath))
            .ToArray();
        if (imageOptions.Length > 0)
        {
            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Rounds up so an odd count gets a final half-filled row, e.g. 5 presets give 3 rows.
            var rows = (imageOptions.Length + 1) / 2;
            for (var i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition());
            for (var i = 0; i < imageOptions.Length; i++)
            {
                var preset = imageOptions[i];
                var image = new Image { Width = 210, Height = 118, Stretch = Stretch.UniformToFill };
                // Uses the thumbnail when present, otherwise the stored image. A preview loads
                // only for paths under the fixed prefix and when a base address is given; a
                // leading slash makes the Uri resolve from the host root, replacing any base path.
                if (apiBaseAddress is not null
                    && (preset.ThumbnailPath ?? preset.StoragePath).StartsWith("/world/backgrounds/", StringComparison.Ordinal))
                    image.Source = new BitmapImage(new Uri(apiBaseAddress, preset.ThumbnailPath ?? preset.StoragePath));
                var tile = new Button
                {
                    Padding = new Thickness(4),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = new StackPanel
                    {
                        Spacing = 4,
                        Children = { image, new TextBlock { Text = preset.Name, TextTrimming = TextTrimming.CharacterEllipsis } }
                    }
                };
                tile.Click += (_, _) =>
                {
                    // Preset choices carry the preset id and storage path with no local file path;
                    // the color is unused in image mode.
                    selected(new WorldBackgroundChoice(preset.Name, WorldBackgroundMode.Image, default, "", preset.Id, preset.StoragePath));
                    ClosePicker();
                };
                Grid.SetColumn(tile, i % 2);
                Grid.SetRow(tile, i / 2);
                grid.Children.Add(tile);
            }
            root.Children.Add(grid);
        }

        var image2 = new Button { Content = "画像を登録... (PNG / JPEG / WebP など)", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 8, 16, 8) };
        // The file dialog takes focus away from this window, so the Deactivated event fires while
        // the dialog is open. The picking flag keeps the picker open until the dialog returns.
        image2.Click += async (_, _) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                foreach (var extension in WorldImageIntake.Extensions) picker.FileTypeFilter.Add(extension);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                picking = true;
                var file = await picker.PickSingleFileAsync();
                // A cancelled dialog leaves the window open; `finally` still clears the flag.
                if (file is null) return;
                // Local picks carry the file path but empty preset id and storage path, which
                // marks them as not yet stored remotely.
                selected(new WorldBackgroundChoice(file.Name, WorldBackgroundMode.Image, default, file.Path, "", ""));
                ClosePicker();
            }
            catch (Exception ex)
            {
                AppLog.Error("World", "background image pick failed", ex);
                // Failures are logged and shown on this window rather than closing it, so the user
                // can retry.
                Toast.Show("画像を選べませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
            }
            finally
            {
                picking = false;
            }
        };
        root.Children.Add(image2);
        root.Children.Add(UiStyles.WithRole(new TextBlock { Text = "登録した背景はクラウドへ保存され、同じルームのメンバーにも表示されます" }, TextRole.Caption));
        // This caption appears only when no usable presets remain after filtering.
        if (imageOptions.Length == 0) root.Children.Add(UiStyles.WithRole(new TextBlock { Text = "公開プリセットを取得できませんでした。手元の画像は登録できます。" }, TextRole.Caption));
        Content = new ScrollViewer { Padding = UiStyles.WindowPadding, Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)));
        WindowDpi.ResizeDips(appWindow, 520, 720);
        // Keeps this transient window out of the taskbar and window switchers.
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    private Button ColorButton(string name, WorldColor color)
    {
        var swatch = new Border
        {
            Width = 34,
            Height = 24,
            CornerRadius = UiStyles.ControlCorner,
            BorderThickness = new Thickness(1),
            BorderBrush = ThemeBrushes.Follow("ControlStrongStrokeColorDefaultBrush"),
            Background = new SolidColorBrush(ColorHelper.FromArgb(color.A, color.R, color.G, color.B))
        };
        var button = new Button { Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Children = { swatch, new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center } } };
        button.Click += (_, _) =>
        {
            // Color choices carry only the name and color; every path and id field is empty.
            selected(new WorldBackgroundChoice(name, WorldBackgroundMode.Color, color, "", "", ""));
            ClosePicker();
        };
        return button;
    }

    /// <summary>
    /// Several paths can request closing, such as a click followed by the deactivation that `Close`
    /// itself triggers, so the flag makes repeated calls do nothing.
    /// </summary>
    private void ClosePicker()
    {
        if (closing) return;
        closing = true;
        Close();
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Losing focus dismisses the picker, but a deactivation that arrives before the first
        // activation is ignored so the window is not closed while it is still opening.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            if (activatedOnce && !picking) ClosePicker();
            return;
        }
        activatedOnce = true;
    }
}
