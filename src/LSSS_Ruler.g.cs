using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Ruler.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without x:Class and event attributes) and the event hook-ups.
partial class LSSS_Ruler
{
    internal global::Microsoft.UI.Xaml.Controls.Grid Root = null!;
    internal global::Microsoft.UI.Xaml.Controls.Canvas TickCanvas = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border CenterPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SizeText = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        Root = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "Root");
        TickCanvas = (global::Microsoft.UI.Xaml.Controls.Canvas)FindIn(root, "TickCanvas");
        CenterPanel = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "CenterPanel");
        SizeText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "SizeText");
        Root.SizeChanged += Root_SizeChanged;
        Root.PointerPressed += Root_PointerPressed;
        Root.PointerMoved += Root_PointerMoved;
        Root.PointerReleased += Root_PointerReleased;
        Root.KeyDown += Root_KeyDown;
        ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "__MenuFlyoutItem1")).Click += CloseMenuItem_Click;
        ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)FindIn(root, "__KeyboardAccelerator2")).Invoked += EscAccelerator_Invoked;
    }

    private const string XamlText = """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" x:Name="Root" IsTabStop="True" Background="{ThemeResource SolidBackgroundFillColorBaseBrush}">
        <Grid.ContextFlyout>
            <MenuFlyout>
                <MenuFlyoutItem Text="閉じる" x:Name="__MenuFlyoutItem1" />
            </MenuFlyout>
        </Grid.ContextFlyout>
        <Grid.KeyboardAccelerators>
            <KeyboardAccelerator Key="Escape" x:Name="__KeyboardAccelerator2" />
        </Grid.KeyboardAccelerators>

        <Canvas x:Name="TickCanvas" IsHitTestVisible="False" />

        <Border x:Name="CenterPanel" HorizontalAlignment="Center" VerticalAlignment="Center" Padding="10,4" CornerRadius="4" IsHitTestVisible="False">
            <TextBlock x:Name="SizeText" />
        </Border>
    </Grid>

""";
}
