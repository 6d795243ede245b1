using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Metronome.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without the Window root, x:Class, event attributes and
// x:Bind attributes, whose targets the code sets itself) and the event hook-ups.
partial class LSSS_Metronome
{
    internal global::Microsoft.UI.Xaml.Controls.Grid Root = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MoreButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyout MoreMenu = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button StartStopButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RouteNoteText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Slider VolumeSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock VolumeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox BeatsCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.Slider BpmSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel BeatPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border BpmValueBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BpmText = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.Controls.Grid)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        Root = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "Root");
        MoreButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MoreButton");
        MoreMenu = (global::Microsoft.UI.Xaml.Controls.MenuFlyout)FindIn(root, "MoreMenu");
        StartStopButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "StartStopButton");
        RouteNoteText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "RouteNoteText");
        VolumeSlider = (global::Microsoft.UI.Xaml.Controls.Slider)FindIn(root, "VolumeSlider");
        VolumeText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "VolumeText");
        BeatsCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "BeatsCombo");
        BpmSlider = (global::Microsoft.UI.Xaml.Controls.Slider)FindIn(root, "BpmSlider");
        BeatPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "BeatPanel");
        BpmValueBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "BpmValueBorder");
        BpmText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "BpmText");
        StartStopButton.Click += StartStopButton_Click;
        VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
        BeatsCombo.SelectionChanged += BeatsCombo_SelectionChanged;
        BpmSlider.ValueChanged += BpmSlider_ValueChanged;
        BpmValueBorder.DoubleTapped += BpmValue_DoubleTapped;
    }

    private const string XamlText = """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" xmlns:local="using:PribeZa" xmlns:controls="using:Microsoft.UI.Xaml.Controls" xmlns:ms="using:Microsoft.UI.Xaml.Controls" x:Name="Root" Padding="16" RowSpacing="12">
        <Grid.RowDefinitions>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
            <RowDefinition Height="Auto"/>
        </Grid.RowDefinitions>
        <Grid Grid.Row="0" ColumnSpacing="8">
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width="*"/>
                <ColumnDefinition Width="Auto"/>
            </Grid.ColumnDefinitions>
            <Button x:Name="MoreButton" Grid.Column="1" Content="…">
                <Button.Flyout>
                    <MenuFlyout x:Name="MoreMenu"/>
                </Button.Flyout>
            </Button>
            <Button x:Name="StartStopButton" Grid.Column="0"
                    HorizontalAlignment="Stretch"
                    Content="開始"
                   />
        </Grid>
        <TextBlock x:Name="RouteNoteText" Grid.Row="1"
                   TextWrapping="Wrap"
                   Opacity="0.7"/>
        <Grid Grid.Row="2" ColumnSpacing="8">
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width="Auto"/>
                <ColumnDefinition Width="*"/>
                <ColumnDefinition Width="Auto"/>
            </Grid.ColumnDefinitions>
            <TextBlock Grid.Column="0" Text="音量" VerticalAlignment="Center"/>
            <Slider x:Name="VolumeSlider" Grid.Column="1"
                    Minimum="0" Maximum="100" StepFrequency="1"
                   />
            <TextBlock x:Name="VolumeText" Grid.Column="2" VerticalAlignment="Center"/>
        </Grid>
        <StackPanel Grid.Row="3" Orientation="Horizontal" Spacing="8">
            <TextBlock Text="拍数" VerticalAlignment="Center"/>
            <ComboBox x:Name="BeatsCombo"
                     >
                <ComboBoxItem Content="1"/>
                <ComboBoxItem Content="2"/>
                <ComboBoxItem Content="3"/>
                <ComboBoxItem Content="4"/>
                <ComboBoxItem Content="5"/>
                <ComboBoxItem Content="6"/>
                <ComboBoxItem Content="7"/>
                <ComboBoxItem Content="8"/>
            </ComboBox>
        </StackPanel>
        <Slider x:Name="BpmSlider" Grid.Row="4"
                Minimum="30" Maximum="300" StepFrequency="1"
               />
        <StackPanel x:Name="BeatPanel" Grid.Row="5"
                    Orientation="Horizontal"
                    HorizontalAlignment="Center"
                    Spacing="10"/>
        <Border x:Name="BpmValueBorder" Grid.Row="6"
                HorizontalAlignment="Center"
                Padding="8,4"
                Background="Transparent"
               >
            <TextBlock x:Name="BpmText" FontSize="24"/>
        </Border>
    </Grid>

""";
}
