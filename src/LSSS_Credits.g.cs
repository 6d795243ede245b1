using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Credits.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without x:Class and event attributes) and the event hook-ups.
partial class LSSS_Credits
{
    internal global::Microsoft.UI.Xaml.Controls.StackPanel DownloadedFontsHost = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WorldAssetsHost = null!;
    internal global::Microsoft.UI.Xaml.Controls.HyperlinkButton LineSeedLicenseButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.HyperlinkButton ThirdPartyNoticesButton = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        DownloadedFontsHost = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "DownloadedFontsHost");
        WorldAssetsHost = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WorldAssetsHost");
        LineSeedLicenseButton = (global::Microsoft.UI.Xaml.Controls.HyperlinkButton)FindIn(root, "LineSeedLicenseButton");
        ThirdPartyNoticesButton = (global::Microsoft.UI.Xaml.Controls.HyperlinkButton)FindIn(root, "ThirdPartyNoticesButton");
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button1")).Click += CloseButton_Click;
        LineSeedLicenseButton.Click += OnOpenLineSeedLicense;
        ThirdPartyNoticesButton.Click += OnOpenThirdPartyNotices;
    }

    private const string XamlText = """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Padding="16" RowSpacing="12">
        <Grid.RowDefinitions>
            <RowDefinition Height="*" />
            <RowDefinition Height="Auto" />
        </Grid.RowDefinitions>
        <Button Grid.Row="1" HorizontalAlignment="Right" Content="閉じる" x:Name="__Button1" />
        <ScrollViewer Grid.Row="0">
            <StackPanel Spacing="8">
                <StackPanel x:Name="DownloadedFontsHost" Spacing="8" />
                <StackPanel x:Name="WorldAssetsHost" Spacing="8" />
                <HyperlinkButton x:Name="LineSeedLicenseButton" Content="LINE Seed JP ライセンス (OFL)" />
                <HyperlinkButton x:Name="ThirdPartyNoticesButton" Content="サードパーティ通知" />
            </StackPanel>
        </ScrollViewer>
    </Grid>

""";
}
