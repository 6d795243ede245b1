using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Login.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without x:Class and event attributes) and the event hook-ups.
partial class LSSS_Login
{
    internal global::Microsoft.UI.Xaml.Controls.Border UserAvatarBackground = null!;
    internal global::Microsoft.UI.Xaml.Controls.PersonPicture UserAvatarPicture = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock UserNameText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AccountStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RetryAuthButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button GoogleLoginButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GoogleLoginButtonText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button GoogleAccountLoginButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ChangeNameButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock VersionInfoText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BuildInfoText = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar UpdateInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button UpdateDownloadButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar CrashReportInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button CrashReportReviewButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar DiagReplyInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button DiagReplyReadButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RefreshRoomsButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SoloStartButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RoomListStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock ConnectionStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.GridView RoomListView = null!;
    internal global::Microsoft.UI.Xaml.Controls.GridViewItem CreateRoomCardItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button CreateRoomButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.GridViewItem SearchRoomCardItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SearchRoomButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid EnteringOverlay = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel StartupBrandPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock EnteringOverlayTitle = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock EnteringOverlayDetail = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button EnteringCancelButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button StartupChooseRoomButton = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var page = (global::Microsoft.UI.Xaml.Controls.Page)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        var root = (global::Microsoft.UI.Xaml.FrameworkElement)page.Content;
        page.Content = null;
        foreach (var a in page.KeyboardAccelerators.ToList()) { page.KeyboardAccelerators.Remove(a); KeyboardAccelerators.Add(a); }
        Content = root;
        UserAvatarBackground = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "UserAvatarBackground");
        UserAvatarPicture = (global::Microsoft.UI.Xaml.Controls.PersonPicture)FindIn(root, "UserAvatarPicture");
        UserNameText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "UserNameText");
        AccountStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "AccountStatusText");
        RetryAuthButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "RetryAuthButton");
        GoogleLoginButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "GoogleLoginButton");
        GoogleLoginButtonText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "GoogleLoginButtonText");
        GoogleAccountLoginButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "GoogleAccountLoginButton");
        ChangeNameButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "ChangeNameButton");
        VersionInfoText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "VersionInfoText");
        BuildInfoText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "BuildInfoText");
        UpdateInfoBar = (global::Microsoft.UI.Xaml.Controls.InfoBar)FindIn(root, "UpdateInfoBar");
        UpdateDownloadButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "UpdateDownloadButton");
        CrashReportInfoBar = (global::Microsoft.UI.Xaml.Controls.InfoBar)FindIn(root, "CrashReportInfoBar");
        CrashReportReviewButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "CrashReportReviewButton");
        DiagReplyInfoBar = (global::Microsoft.UI.Xaml.Controls.InfoBar)FindIn(root, "DiagReplyInfoBar");
        DiagReplyReadButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "DiagReplyReadButton");
        RefreshRoomsButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "RefreshRoomsButton");
        SoloStartButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "SoloStartButton");
        RoomListStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "RoomListStatusText");
        ConnectionStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "ConnectionStatusText");
        RoomListView = (global::Microsoft.UI.Xaml.Controls.GridView)FindIn(root, "RoomListView");
        CreateRoomCardItem = (global::Microsoft.UI.Xaml.Controls.GridViewItem)FindIn(root, "CreateRoomCardItem");
        CreateRoomButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "CreateRoomButton");
        SearchRoomCardItem = (global::Microsoft.UI.Xaml.Controls.GridViewItem)FindIn(root, "SearchRoomCardItem");
        SearchRoomButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "SearchRoomButton");
        EnteringOverlay = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "EnteringOverlay");
        StartupBrandPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "StartupBrandPanel");
        EnteringOverlayTitle = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "EnteringOverlayTitle");
        EnteringOverlayDetail = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "EnteringOverlayDetail");
        EnteringCancelButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "EnteringCancelButton");
        StartupChooseRoomButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "StartupChooseRoomButton");
        ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)FindIn(root, "__KeyboardAccelerator1")).Invoked += InvitePasteAccelerator_Invoked;
        RetryAuthButton.Click += RetryAuthButton_Click;
        GoogleLoginButton.Click += GoogleLoginButton_Click;
        GoogleAccountLoginButton.Click += GoogleAccountLoginButton_Click;
        ChangeNameButton.Click += ChangeNameButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button2")).Click += WizardButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button3")).Click += SettingsButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button4")).Click += ManualButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button5")).Click += StuckReportButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.HyperlinkButton)FindIn(root, "__HyperlinkButton6")).Click += CreditsButton_Click;
        UpdateInfoBar.Closed += NoticeInfoBar_Closed;
        UpdateDownloadButton.Click += UpdateDownloadButton_Click;
        CrashReportInfoBar.CloseButtonClick += CrashReportInfoBar_CloseButtonClick;
        CrashReportReviewButton.Click += CrashReportReviewButton_Click;
        DiagReplyInfoBar.CloseButtonClick += DiagReplyInfoBar_CloseButtonClick;
        DiagReplyReadButton.Click += DiagReplyReadButton_Click;
        RefreshRoomsButton.Click += RefreshRoomsButton_Click;
        SoloStartButton.Click += SoloStartButton_Click;
        RoomListView.PreviewKeyDown += RoomListView_PreviewKeyDown;
        RoomListView.SelectionChanged += RoomListView_SelectionChanged;
        CreateRoomButton.Click += CreateRoomButton_Click;
        SearchRoomButton.Click += SearchRoomButton_Click;
        EnteringCancelButton.Click += EnteringCancelButton_Click;
        StartupChooseRoomButton.Click += StartupChooseRoomButton_Click;
    }

    private const string XamlText = """
<Page xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">

    <Page.KeyboardAccelerators>
        <KeyboardAccelerator Key="V" Modifiers="Control" x:Name="__KeyboardAccelerator1" />
    </Page.KeyboardAccelerators>

    <Grid>
        <Grid.ColumnDefinitions>
            <ColumnDefinition Width="280" />
            <ColumnDefinition Width="*" />
        </Grid.ColumnDefinitions>

        
        <Grid Grid.Column="0" Padding="16" RowSpacing="12">
            <Grid.RowDefinitions>
                <RowDefinition Height="Auto" />
                <RowDefinition Height="*" />
                <RowDefinition Height="Auto" />
            </Grid.RowDefinitions>

            <StackPanel Grid.Row="0" Spacing="8">
                <Border x:Name="UserAvatarBackground" Width="64" Height="64" CornerRadius="32" HorizontalAlignment="Left">
                    <PersonPicture x:Name="UserAvatarPicture" Width="64" Height="64" />
                </Border>
                <TextBlock x:Name="UserNameText" Style="{StaticResource SubtitleTextBlockStyle}" TextWrapping="Wrap" />
                <TextBlock x:Name="AccountStatusText" Style="{StaticResource CaptionTextBlockStyle}" TextWrapping="Wrap" />
                <Button x:Name="RetryAuthButton" Content="もう一度試す" />
                <Button x:Name="GoogleLoginButton" HorizontalAlignment="Stretch">
                    <TextBlock x:Name="GoogleLoginButtonText" Text="Google でログイン" />
                </Button>
                <Button x:Name="GoogleAccountLoginButton" Content="別のアカウントでログイン" HorizontalAlignment="Stretch" IsEnabled="False" />
                <Button x:Name="ChangeNameButton" Content="名前を変更" HorizontalAlignment="Stretch" IsEnabled="False" />
            </StackPanel>

            <StackPanel Grid.Row="2" Spacing="4">
                <Button Content="初期設定" HorizontalAlignment="Stretch" x:Name="__Button2" />
                <Button Content="設定" HorizontalAlignment="Stretch" x:Name="__Button3" />
                <Button Content="マニュアル" HorizontalAlignment="Stretch" x:Name="__Button4" />
                <Button Content="困ったときは" HorizontalAlignment="Stretch" x:Name="__Button5" />
                <HyperlinkButton Content="クレジット" x:Name="__HyperlinkButton6" />
                <TextBlock x:Name="VersionInfoText" Style="{StaticResource CaptionTextBlockStyle}" />
                <TextBlock x:Name="BuildInfoText" Style="{StaticResource CaptionTextBlockStyle}" />
            </StackPanel>
        </Grid>

        
        <Grid Grid.Column="1" Padding="16" RowSpacing="8">
            <Grid.RowDefinitions>
                <RowDefinition Height="Auto" />
                <RowDefinition Height="Auto" />
                <RowDefinition Height="Auto" />
                <RowDefinition Height="*" />
            </Grid.RowDefinitions>

            <StackPanel Grid.Row="0" Spacing="4">
                <InfoBar x:Name="UpdateInfoBar" IsOpen="False" Visibility="Collapsed">
                    <InfoBar.ActionButton>
                        <Button x:Name="UpdateDownloadButton" />
                    </InfoBar.ActionButton>
                </InfoBar>
                <InfoBar x:Name="CrashReportInfoBar" IsOpen="False" Visibility="Collapsed" Severity="Warning">
                    <InfoBar.ActionButton>
                        <Button x:Name="CrashReportReviewButton" />
                    </InfoBar.ActionButton>
                </InfoBar>
                <InfoBar x:Name="DiagReplyInfoBar" IsOpen="False" Visibility="Collapsed">
                    <InfoBar.ActionButton>
                        <Button x:Name="DiagReplyReadButton" />
                    </InfoBar.ActionButton>
                </InfoBar>
            </StackPanel>

            <StackPanel Grid.Row="1" Orientation="Horizontal" Spacing="8">
                <Button x:Name="RefreshRoomsButton" Content="一覧を更新" IsEnabled="False" />
                <Button x:Name="SoloStartButton" Content="自分の部屋" IsEnabled="False" />
            </StackPanel>

            <StackPanel Grid.Row="2" Spacing="4">
                <TextBlock x:Name="RoomListStatusText" Style="{StaticResource CaptionTextBlockStyle}" />
                <TextBlock x:Name="ConnectionStatusText" Visibility="Collapsed" />
            </StackPanel>

            <GridView x:Name="RoomListView" Grid.Row="3" SelectionMode="Single">
                <GridViewItem x:Name="CreateRoomCardItem" Width="164" Padding="8" HorizontalContentAlignment="Stretch">
                    <Button x:Name="CreateRoomButton" Content="ルームを作成" HorizontalAlignment="Stretch" IsEnabled="False" />
                </GridViewItem>
                <GridViewItem x:Name="SearchRoomCardItem" Width="164" Padding="8" HorizontalContentAlignment="Stretch">
                    <Button x:Name="SearchRoomButton" Content="ルームを検索" HorizontalAlignment="Stretch" IsEnabled="False" />
                </GridViewItem>
            </GridView>
        </Grid>

        
        <Grid x:Name="EnteringOverlay" Grid.ColumnSpan="2" Visibility="Collapsed" Background="{ThemeResource SolidBackgroundFillColorBaseBrush}">
            <StackPanel HorizontalAlignment="Center" VerticalAlignment="Center" Spacing="12">
                <StackPanel x:Name="StartupBrandPanel" Visibility="Collapsed" HorizontalAlignment="Center">
                    <TextBlock Text="LansaNor" Style="{StaticResource TitleTextBlockStyle}" HorizontalAlignment="Center" />
                </StackPanel>
                <ProgressRing IsActive="True" HorizontalAlignment="Center" />
                <TextBlock x:Name="EnteringOverlayTitle" Text="ルーム入室中..." Style="{StaticResource SubtitleTextBlockStyle}" HorizontalAlignment="Center" />
                <TextBlock x:Name="EnteringOverlayDetail" Visibility="Collapsed" TextWrapping="Wrap" TextAlignment="Center" HorizontalAlignment="Center" />
                <Button x:Name="EnteringCancelButton" Content="キャンセル" Visibility="Collapsed" HorizontalAlignment="Center" />
                <Button x:Name="StartupChooseRoomButton" Content="ルーム一覧へ" Visibility="Collapsed" HorizontalAlignment="Center" />
            </StackPanel>
        </Grid>
    </Grid>
</Page>
""";
}
