using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Debug.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without x:Class and event attributes) and the event hook-ups.
partial class LSSS_Debug
{
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendHeaderText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendStreamsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PlaybackHeaderText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PlaybackStreamsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiHeaderText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiStreamsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PlcGraphTitle = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox PlcFilterCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.Canvas PlcCanvas = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        SendHeaderText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "SendHeaderText");
        SendStreamsText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "SendStreamsText");
        PlaybackHeaderText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PlaybackHeaderText");
        PlaybackStreamsText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PlaybackStreamsText");
        WasapiHeaderText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiHeaderText");
        WasapiStreamsText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiStreamsText");
        PlcGraphTitle = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PlcGraphTitle");
        PlcFilterCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "PlcFilterCombo");
        PlcCanvas = (global::Microsoft.UI.Xaml.Controls.Canvas)FindIn(root, "PlcCanvas");
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button1")).Click += ResetStatsButton_Click;
        PlcFilterCombo.SelectionChanged += PlcFilterCombo_SelectionChanged;
    }

    private const string XamlText = """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Padding="12" RowSpacing="8">
        <Grid.RowDefinitions>
            <RowDefinition Height="Auto" />
            <RowDefinition Height="*" />
            <RowDefinition Height="Auto" />
            <RowDefinition Height="180" />
        </Grid.RowDefinitions>

        <StackPanel Grid.Row="0" Orientation="Horizontal" Spacing="8">
            <Button Content="Reset Stats" x:Name="__Button1" />
        </StackPanel>

        <ScrollViewer Grid.Row="1" HorizontalScrollBarVisibility="Auto" VerticalScrollBarVisibility="Auto" HorizontalScrollMode="Auto">
            <StackPanel Spacing="6">
                <TextBlock x:Name="SendHeaderText" FontWeight="SemiBold" />
                <TextBlock x:Name="SendStreamsText" FontSize="12" IsTextSelectionEnabled="True" />

                <TextBlock x:Name="PlaybackHeaderText" FontWeight="SemiBold" Margin="0,8,0,0" />
                <TextBlock x:Name="PlaybackStreamsText" FontSize="12" IsTextSelectionEnabled="True" />

                <TextBlock x:Name="WasapiHeaderText" FontWeight="SemiBold" Margin="0,8,0,0" />
                <TextBlock x:Name="WasapiStreamsText" FontSize="12" IsTextSelectionEnabled="True" />
            </StackPanel>
        </ScrollViewer>

        <StackPanel Grid.Row="2" Orientation="Horizontal" Spacing="8">
            <TextBlock x:Name="PlcGraphTitle" Text="PLC Waveform" FontWeight="SemiBold" VerticalAlignment="Center" />
            <ComboBox x:Name="PlcFilterCombo" SelectedIndex="0" MinWidth="140">
                <ComboBoxItem Content="all" Tag="all" />
                <ComboBoxItem Content="jb-repair" Tag="jb-repair" />
                <ComboBoxItem Content="plc-filter" Tag="plc-filter" />
                <ComboBoxItem Content="late-drop" Tag="late-drop" />
            </ComboBox>
        </StackPanel>

        <Border Grid.Row="3" BorderThickness="1" BorderBrush="{ThemeResource CardStrokeColorDefaultBrush}">
            <Canvas x:Name="PlcCanvas" />
        </Border>
    </Grid>

""";
}
