/*
 * Collects a world name, a screen shape, a starter layout and an initial background, then hands
 * them to the injected create delegate. The window closes only when that delegate's task completes
 * without an exception. Changing the shape or the layout redraws a quarter-scale preview of the
 * template's items. The background picker calls back into SelectBackground, which reuses a
 * matching entry or appends a new one, so the list of choices and the combo box items stay
 * index-aligned.
 */
using static PribeZa.CloudApiClient;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Windows.Globalization.NumberFormatting;
namespace PribeZa;

/// <summary>ワールドの新規作成ウィンドウ。背景と配置を選んで名前を付けて作る。</summary>
sealed class WorldCreateWindow : Window
{
    readonly ComboBox canvasBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly ComboBox templateBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly TextBlock templateDescription = new() { TextWrapping = TextWrapping.Wrap };
    readonly Canvas preview = new() { Width = 480, Height = 270, Background = new SolidColorBrush(Colors.DimGray) };
    readonly TextBox nameBox = new() { Text = "新しいワールド", MaxLength = 64 };
    readonly ComboBox backgroundBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Kept in the same order as backgroundBox.Items, so an index found here is also the combo box
    /// index.
    /// </summary>
    readonly List<WorldBackgroundChoice> choices;
    readonly TextBlock status = UiStyles.Apply(new TextBlock(), TextRole.Caption);
    readonly Button createButton = new() { Content = "作成", HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// The window awaits this delegate and closes on success; any exception it throws is shown in
    /// the status text.
    /// </summary>
    readonly Func<string, WorldBackgroundChoice, WorldStarterTemplateKind, WorldCanvasSize, Task> create;

    public WorldCreateWindow(
        IReadOnlyList<WorldBackgroundInfo> backgrounds,
        Action<Action<WorldBackgroundChoice>> openBackgroundPicker,
        Func<string, WorldBackgroundChoice, WorldStarterTemplateKind, WorldCanvasSize, Task> create)
    {
        this.create = create;
        choices = WorldBackgroundChoices.Create(backgrounds).ToList();
        foreach (var choice in choices)
            backgroundBox.Items.Add(new BackgroundItem(choice));
        backgroundBox.SelectedIndex = 0;
        Title = "ワールドを新規作成";
        var pickBackground = new Button { Content = "サムネイルから背景を選ぶ..." };
        pickBackground.Click += (_, _) => openBackgroundPicker(SelectBackground);
        createButton.Click += CreateButton_Click;
        foreach (var (canvas, label) in WorldCanvasRules.Presets)
            canvasBox.Items.Add(new CanvasItem(canvas, label));
        canvasBox.SelectedIndex = 0;
        // The canvas combo already has a selection at this point, so SelectedCanvas is valid when
        // the preview first renders.
        canvasBox.SelectionChanged += (_, _) => UpdateTemplatePreview();
        foreach (var kind in Enum.GetValues<WorldStarterTemplateKind>())
            templateBox.Items.Add(new TemplateItem(kind));
        templateBox.SelectionChanged += (_, _) => UpdateTemplatePreview();
        // The handler is attached before this selection is set, so choosing the second enum value
        // here also fills the description and the preview.
        templateBox.SelectedIndex = 1;
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Padding = UiStyles.WindowPadding,
                Spacing = 8,
                Children =
                {
            new TextBlock { Text = "ワールド名", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, nameBox,
            new TextBlock { Text = "画面の形", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
            canvasBox,
            UiStyles.Text("縦はショート動画・縦型配信向けです。作成後は形を変えられません (ワールドの一覧の「縦のコピーを作る」で別のワールドにできます)。", TextRole.Caption),
            new TextBlock { Text = "用途に合う配置を選ぶ（作成後も編集できます）", TextWrapping = TextWrapping.Wrap },
            templateBox,
            templateDescription,
            new Viewbox { Child = preview, MaxHeight = 270, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
            UiStyles.Text("配置の見本です。背景・アバターは別に選びます。曲名や歌詞は対応する曲の再生時に表示されます。", TextRole.Caption),
                    new TextBlock { Text = "初期背景", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) }, backgroundBox,
                    pickBackground,
                    status, createButton,
                }
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Converts the window handle to an AppWindow so the initial size can be set in DIPs rather
        // than pixels.
        WindowDpi.ResizeDips(AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))), 580, 760);
        WindowGroup.Register(this);
    }

    void UpdateTemplatePreview()
    {
        // With no template selected, the previous description and preview are left unchanged.
        if (templateBox.SelectedItem is not TemplateItem item) return;
        templateDescription.Text = WorldStarterTemplates.Description(item.Kind);
        preview.Children.Clear();
        var canvas = SelectedCanvas;
        // The preview uses a quarter of the scene size, so a 1920×1080 scene becomes 480×270. The
        // Viewbox then caps the displayed height at 270.
        preview.Width = canvas.SceneWidth / 4d;
        preview.Height = canvas.SceneHeight / 4d;
        foreach (var s in WorldStarterTemplates.Create(item.Kind, canvas))
        {
            var box = new Border
            { Width = s.Width / 4, Height = s.Height / 4, Background = new SolidColorBrush(Colors.Black),
                Child = new TextBlock { Text = WorldItemCatalog.DisplayName(s.Kind), FontSize = 11,
                    IsTextScaleFactorEnabled = false, Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // Positions are divided by the same factor as the sizes, so the layout keeps its
            // proportions.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(box, s.X / 4);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(box, s.Y / 4);
            preview.Children.Add(box);
        }
    }

    /// <summary>
    /// Falls back to Landscape when nothing is selected.
    /// </summary>
    WorldCanvasSize SelectedCanvas => ((CanvasItem?)canvasBox.SelectedItem)?.Canvas ?? WorldCanvasSize.Landscape;
    sealed record BackgroundItem(WorldBackgroundChoice Choice) { public override string ToString() => Choice.Name; }
    sealed record TemplateItem(WorldStarterTemplateKind Kind) { public override string ToString() => WorldStarterTemplates.Name(Kind); }
    sealed record CanvasItem(WorldCanvasSize Canvas, string Label) { public override string ToString() => Label; }
    void SelectBackground(WorldBackgroundChoice choice)
    {
        // Image choices match on background id plus asset reference, and the other modes match on
        // colour. Both kinds must also share the same mode.
        var index = choices.FindIndex(x => x.Mode == choice.Mode && (choice.Mode == WorldBackgroundMode.Image
            ? x.BackgroundId == choice.BackgroundId && x.AssetReference == choice.AssetReference
            : x.Color == choice.Color));
        // An unknown choice is appended to both lists together, which keeps their indexes aligned.
        if (index < 0) { choices.Add(choice); backgroundBox.Items.Add(new BackgroundItem(choice)); index = choices.Count - 1; }
        backgroundBox.SelectedIndex = index;
    }

    async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // Because the name is trimmed, a name made only of spaces counts as empty and is rejected.
        var name = nameBox.Text.Trim();
        if (name.Length == 0 || backgroundBox.SelectedItem is not BackgroundItem item)
        { status.Text = "ワールド名と初期背景を選択してください。"; return; }
        // The button stays disabled while the await is pending, which stops a second click from
        // creating a duplicate world.
        createButton.IsEnabled = false; status.Text = "作成しています...";
        try { await create(name, item.Choice, ((TemplateItem)templateBox.SelectedItem).Kind, SelectedCanvas); Close(); }
        catch (Exception ex) { status.Text = "作成できませんでした: " + ex.Message; createButton.IsEnabled = true; }
    }
}
