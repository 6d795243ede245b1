using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_World.xaml: InitializeComponent and the event hook-ups.
// The named fields stand in LSSS_World.cs. The tree is built in code, element for element as in the
// shipped .xaml, since XamlReader cannot create the CanvasControl.
partial class LSSS_World
{
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Title = "Syncue Song";
        RootGrid = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        RootGrid.KeyDown += RootGrid_KeyDown;
        RootGrid.KeyUp += RootGrid_KeyUp;
        RootGrid.SizeChanged += RootGrid_SizeChanged;

        SceneCanvas = new CanvasControl();
        SceneCanvas.CreateResources += SceneCanvas_CreateResources;
        SceneCanvas.Draw += SceneCanvas_Draw;
        SceneCanvas.PointerPressed += SceneCanvas_PointerPressed;
        SceneCanvas.PointerMoved += SceneCanvas_PointerMoved;
        SceneCanvas.PointerExited += SceneCanvas_PointerExited;
        SceneCanvas.PointerReleased += SceneCanvas_PointerReleased;
        SceneCanvas.PointerCanceled += SceneCanvas_PointerCanceled;
        SceneCanvas.PointerCaptureLost += SceneCanvas_PointerCaptureLost;
        SceneCanvas.PointerWheelChanged += SceneCanvas_PointerWheelChanged;
        SceneCanvas.DoubleTapped += SceneCanvas_DoubleTapped;
        SceneCanvas.RightTapped += SceneCanvas_RightTapped;
        SceneCanvas.DragOver += SceneCanvas_DragOver;
        SceneCanvas.Drop += SceneCanvas_Drop;
        RootGrid.Children.Add(SceneCanvas);

        LayoutGuideOverlay = new Canvas { IsHitTestVisible = false };
        EditorOverlay = new Canvas();
        ItemInteractionOverlay = new Canvas();
        RootGrid.Children.Add(LayoutGuideOverlay);
        RootGrid.Children.Add(EditorOverlay);
        RootGrid.Children.Add(ItemInteractionOverlay);

        StatusText = new TextBlock { Foreground = Brush(0xFFFFFFFF), TextWrapping = TextWrapping.WrapWholeWords };
        StatusOverlayPanel = Panel(StatusText, 0x700A1020, Visibility.Visible);
        WaitingForOwnerPanel = Panel(new TextBlock
        {
            Foreground = Brush(0xFFFFFFFF),
            Text = "Waiting for the World Owner to join before loading this world.",
            TextWrapping = TextWrapping.WrapWholeWords,
        }, 0xBF0A1020, Visibility.Collapsed);
        OwnerAbsentPanel = Panel(new TextBlock
        {
            Foreground = Brush(0xFFFFFFFF),
            Text = "The World Owner is not here, so interaction and editing tools are disabled.",
            TextWrapping = TextWrapping.WrapWholeWords,
        }, 0xBF0A1020, Visibility.Collapsed);
        ItemHoverStatusText = new TextBlock { Foreground = Brush(0xFFFFFFFF), TextWrapping = TextWrapping.Wrap };
        ItemHoverStatusPanel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Background = Brush(0xD90A1020),
            Child = ItemHoverStatusText,
        };
        RootGrid.Children.Add(StatusOverlayPanel);
        RootGrid.Children.Add(WaitingForOwnerPanel);
        RootGrid.Children.Add(OwnerAbsentPanel);
        RootGrid.Children.Add(ItemHoverStatusPanel);

        VrmCursorGuideText = GuideText();
        VrmHandGuideLeftText = GuideText();
        VrmHandGuideRightText = GuideText();
        VrmCursorGuide = Guide(VrmCursorGuideText, new Thickness(10, 5, 10, 5));
        VrmHandGuideLeft = Guide(VrmHandGuideLeftText, new Thickness(9, 4, 9, 4));
        VrmHandGuideRight = Guide(VrmHandGuideRightText, new Thickness(9, 4, 9, 4));
        RootGrid.Children.Add(VrmCursorGuide);
        RootGrid.Children.Add(VrmHandGuideLeft);
        RootGrid.Children.Add(VrmHandGuideRight);

        SelectionBoxRotation = new RotateTransform { CenterX = 0, CenterY = 0, Angle = 0 };
        SelectionBox = new Rectangle
        {
            Width = 180,
            Height = 95,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Stroke = Brush(0xFFFFD35F),
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            RenderTransform = SelectionBoxRotation,
        };
        RootGrid.Children.Add(SelectionBox);

        var handles = new Canvas { IsHitTestVisible = false };
        RotationHandleStem = new Line { Stroke = Brush(0xFFFFD35F), StrokeThickness = 2, Visibility = Visibility.Collapsed };
        HandleRotate = Handle(16, 0xFF2080C8, 0xFFFFD35F, 2);
        HandleTopLeft = Handle(18, 0xFFFFFFFF, 0xFFFF9B72, 3);
        HandleTopRight = Handle(18, 0xFFFFFFFF, 0xFFFF9B72, 3);
        HandleBottomLeft = Handle(18, 0xFFFFFFFF, 0xFFFF9B72, 3);
        HandleBottomRight = Handle(18, 0xFFFFFFFF, 0xFFFF9B72, 3);
        handles.Children.Add(RotationHandleStem);
        handles.Children.Add(HandleRotate);
        handles.Children.Add(HandleTopLeft);
        handles.Children.Add(HandleTopRight);
        handles.Children.Add(HandleBottomLeft);
        handles.Children.Add(HandleBottomRight);
        RootGrid.Children.Add(handles);

        SelectionItemLabel = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Foreground = Brush(0xFFFFFFFF),
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Visibility = Visibility.Collapsed,
        };
        RootGrid.Children.Add(SelectionItemLabel);
        StackSelectionText = new TextBlock { Foreground = Brush(0xFFFFFFFF), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Bold };
        StackSelectionBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Background = Brush(0xD90A1020),
            BorderBrush = Brush(0xFFFFD35F),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 5, 10, 5),
            Visibility = Visibility.Collapsed,
            Child = StackSelectionText,
        };
        RootGrid.Children.Add(StackSelectionBadge);
        Content = RootGrid;
    }

    // The view is built and hooked up in InitializeComponent; there are no connection ids to connect.
    public void Connect(int connectionId, object target) { }

    public Microsoft.UI.Xaml.Markup.IComponentConnector? GetBindingConnector(int connectionId, object target) => null;

    private static SolidColorBrush Brush(uint argb) =>
        new(Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    private static Border Panel(UIElement child, uint background, Visibility visibility) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(24),
        Padding = new Thickness(16, 12, 16, 12),
        CornerRadius = new CornerRadius(14),
        Background = Brush(background),
        Visibility = visibility,
        Child = child,
    };

    private static TextBlock GuideText() => new()
    {
        Foreground = Brush(0xFF1F1A18),
        FontSize = 12,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
    };

    private static Border Guide(TextBlock text, Thickness padding) => new()
    {
        IsHitTestVisible = false,
        Background = Brush(0xD9FFF4D2),
        BorderBrush = Brush(0xFF7A5B3F),
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(12),
        Padding = padding,
        Visibility = Visibility.Collapsed,
        Child = text,
    };

    private static Ellipse Handle(double size, uint fill, uint stroke, double thickness) => new()
    {
        Width = size,
        Height = size,
        Fill = Brush(fill),
        Stroke = Brush(stroke),
        StrokeThickness = thickness,
        Visibility = Visibility.Collapsed,
    };
}
