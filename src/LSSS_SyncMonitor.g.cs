using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for the sync monitor window. The window has no .xaml: its
// view is written below in its plainest working form, with just the elements
// the code looks up (named fields), InitializeComponent loading it, and the event hook-ups.
partial class LSSS_SyncMonitor
{
    internal global::Microsoft.UI.Xaml.Controls.ScrollViewer RootScrollViewer = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel RootPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox ViewModeCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox WaveformCaptureCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox WaveformUpdateRateCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox WaveformWindowCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowTextDetailsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock StatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WaveformSectionHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border WaveformSectionBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WaveformDisplayOptionsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowAsioWaveformCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowWasapiWaveformCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowLocalStreamsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowMicStreamsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowBgmStreamsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowPeerStreamsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox ShowWaveformEventsCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WaveformReferencePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox WaveformReferenceCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WaveformPeakControlsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox PeakModeCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox PeakThresholdBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox PeakMinGapBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WaveformRangeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WaveformLegendPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MeasurementStartButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MeasurementStopButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MeasurementApplyButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MeasurementStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MeasurementResultText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioWaveformHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioWaveformDeviceText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button AsioNoSyncButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox MonitorSyncModeCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorLeadSummaryText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MonitorLeadRefreshButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox EchoReturnCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox EchoReturnChannelCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock EchoReturnStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock EchoReturnSendMutedText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel AsioWaveformPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiWaveformHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiWaveformDeviceText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button WasapiNoSyncButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel WasapiWaveformPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock NetworkViewHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border NetworkViewBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox NetworkShowMicCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock NetworkDescriptionText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Canvas NetworkCanvas = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock NetworkRelayText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PeerCorrectionHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border PeerCorrectionBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid PeerCorrectionTableGrid = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GlobalHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border GlobalBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GlobalText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PeersHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border PeersBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PeersText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioStreamsHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border AsioStreamsBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioStreamsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiStreamsHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border WasapiStreamsBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiStreamsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock TestSignalHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border TestSignalBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox TestSignalCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox TestPeriodBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox TestCountBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox TestAmpBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox TestInjectBgmCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox TestArmForPeerCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button TestStartButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button TestStopButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button TestOpenFolderButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock TestStateText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock TestResultText = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        RootScrollViewer = (global::Microsoft.UI.Xaml.Controls.ScrollViewer)root;
        RootPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "RootPanel");
        ViewModeCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "ViewModeCombo");
        WaveformCaptureCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "WaveformCaptureCheck");
        WaveformUpdateRateCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "WaveformUpdateRateCombo");
        WaveformWindowCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "WaveformWindowCombo");
        ShowTextDetailsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowTextDetailsCheck");
        StatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "StatusText");
        WaveformSectionHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WaveformSectionHeader");
        WaveformSectionBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "WaveformSectionBorder");
        WaveformDisplayOptionsPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WaveformDisplayOptionsPanel");
        ShowAsioWaveformCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowAsioWaveformCheck");
        ShowWasapiWaveformCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowWasapiWaveformCheck");
        ShowLocalStreamsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowLocalStreamsCheck");
        ShowMicStreamsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowMicStreamsCheck");
        ShowBgmStreamsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowBgmStreamsCheck");
        ShowPeerStreamsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowPeerStreamsCheck");
        ShowWaveformEventsCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "ShowWaveformEventsCheck");
        WaveformReferencePanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WaveformReferencePanel");
        WaveformReferenceCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "WaveformReferenceCombo");
        WaveformPeakControlsPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WaveformPeakControlsPanel");
        PeakModeCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "PeakModeCombo");
        PeakThresholdBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "PeakThresholdBox");
        PeakMinGapBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "PeakMinGapBox");
        WaveformRangeText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WaveformRangeText");
        WaveformLegendPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WaveformLegendPanel");
        MeasurementStartButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MeasurementStartButton");
        MeasurementStopButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MeasurementStopButton");
        MeasurementApplyButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MeasurementApplyButton");
        MeasurementStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MeasurementStatusText");
        MeasurementResultText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MeasurementResultText");
        AsioWaveformHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "AsioWaveformHeader");
        AsioWaveformDeviceText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "AsioWaveformDeviceText");
        AsioNoSyncButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "AsioNoSyncButton");
        MonitorSyncModeCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "MonitorSyncModeCombo");
        MonitorLeadSummaryText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MonitorLeadSummaryText");
        MonitorLeadRefreshButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MonitorLeadRefreshButton");
        EchoReturnCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "EchoReturnCheck");
        EchoReturnChannelCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "EchoReturnChannelCombo");
        EchoReturnStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "EchoReturnStatusText");
        EchoReturnSendMutedText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "EchoReturnSendMutedText");
        AsioWaveformPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "AsioWaveformPanel");
        WasapiWaveformHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiWaveformHeader");
        WasapiWaveformDeviceText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiWaveformDeviceText");
        WasapiNoSyncButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "WasapiNoSyncButton");
        WasapiWaveformPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "WasapiWaveformPanel");
        NetworkViewHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "NetworkViewHeader");
        NetworkViewBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "NetworkViewBorder");
        NetworkShowMicCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "NetworkShowMicCheck");
        NetworkDescriptionText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "NetworkDescriptionText");
        NetworkCanvas = (global::Microsoft.UI.Xaml.Controls.Canvas)FindIn(root, "NetworkCanvas");
        NetworkRelayText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "NetworkRelayText");
        PeerCorrectionHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PeerCorrectionHeader");
        PeerCorrectionBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "PeerCorrectionBorder");
        PeerCorrectionTableGrid = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "PeerCorrectionTableGrid");
        GlobalHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "GlobalHeader");
        GlobalBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "GlobalBorder");
        GlobalText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "GlobalText");
        PeersHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PeersHeader");
        PeersBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "PeersBorder");
        PeersText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PeersText");
        AsioStreamsHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "AsioStreamsHeader");
        AsioStreamsBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "AsioStreamsBorder");
        AsioStreamsText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "AsioStreamsText");
        WasapiStreamsHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiStreamsHeader");
        WasapiStreamsBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "WasapiStreamsBorder");
        WasapiStreamsText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "WasapiStreamsText");
        TestSignalHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "TestSignalHeader");
        TestSignalBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "TestSignalBorder");
        TestSignalCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "TestSignalCombo");
        TestPeriodBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "TestPeriodBox");
        TestCountBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "TestCountBox");
        TestAmpBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "TestAmpBox");
        TestInjectBgmCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "TestInjectBgmCheck");
        TestArmForPeerCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "TestArmForPeerCheck");
        TestStartButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "TestStartButton");
        TestStopButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "TestStopButton");
        TestOpenFolderButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "TestOpenFolderButton");
        TestStateText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "TestStateText");
        TestResultText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "TestResultText");
        MeasurementStartButton.Click += MeasurementStart_Click;
        MeasurementStopButton.Click += MeasurementStop_Click;
        MeasurementApplyButton.Click += MeasurementApply_Click;
        TestStartButton.Click += TestStart_Click;
        TestStopButton.Click += TestStop_Click;
        TestOpenFolderButton.Click += TestOpenFolder_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__MeasurementResetButton")).Click += MeasurementReset_Click;
    }

    // The view is loaded by XamlReader and its names looked up above, so no connection ids reach these.
    public void Connect(int connectionId, object target) { }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null!;

    private const string XamlText = """
<ScrollViewer xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" x:Name="RootScrollViewer" HorizontalScrollBarVisibility="Auto" VerticalScrollBarVisibility="Auto">
    <StackPanel x:Name="RootPanel" Spacing="6" Padding="12" MinWidth="940">
        <StackPanel Orientation="Horizontal" Spacing="8">
            <ComboBox x:Name="ViewModeCombo" MinWidth="140">
                <ComboBoxItem Content="波形" Tag="Waveform" />
                <ComboBoxItem Content="ネットワーク" Tag="Network" />
            </ComboBox>
            <CheckBox x:Name="WaveformCaptureCheck" Content="波形表示" />
            <ComboBox x:Name="WaveformUpdateRateCombo" MinWidth="90">
                <ComboBoxItem Content="1 Hz" Tag="1" />
                <ComboBoxItem Content="2 Hz" Tag="2" />
                <ComboBoxItem Content="5 Hz" Tag="5" />
                <ComboBoxItem Content="10 Hz" Tag="10" />
                <ComboBoxItem Content="15 Hz" Tag="15" />
                <ComboBoxItem Content="30 Hz" Tag="30" />
            </ComboBox>
            <ComboBox x:Name="WaveformWindowCombo" MinWidth="100" SelectedIndex="2">
                <ComboBoxItem Content="100 ms" Tag="100" />
                <ComboBoxItem Content="200 ms" Tag="200" />
                <ComboBoxItem Content="500 ms" Tag="500" />
                <ComboBoxItem Content="1000 ms" Tag="1000" />
            </ComboBox>
            <CheckBox x:Name="ShowTextDetailsCheck" Content="詳細" />
            <TextBlock x:Name="StatusText" VerticalAlignment="Center" Opacity="0.7" />
        </StackPanel>

        <TextBlock x:Name="WaveformSectionHeader" Text="波形" FontWeight="SemiBold" />
        <Border x:Name="WaveformSectionBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <StackPanel Spacing="6">
                <StackPanel x:Name="WaveformDisplayOptionsPanel" Orientation="Horizontal" Spacing="8">
                    <CheckBox x:Name="ShowAsioWaveformCheck" Content="モニター" IsChecked="True" />
                    <CheckBox x:Name="ShowWasapiWaveformCheck" Content="配信・録音" IsChecked="True" />
                    <CheckBox x:Name="ShowLocalStreamsCheck" Content="自分" IsChecked="True" />
                    <CheckBox x:Name="ShowMicStreamsCheck" Content="マイク" IsChecked="True" />
                    <CheckBox x:Name="ShowBgmStreamsCheck" Content="BGM" IsChecked="True" />
                    <CheckBox x:Name="ShowPeerStreamsCheck" Content="メンバー" IsChecked="True" />
                    <CheckBox x:Name="ShowWaveformEventsCheck" Content="ピーク" IsChecked="True" />
                </StackPanel>
                <StackPanel x:Name="WaveformReferencePanel" Orientation="Horizontal" Spacing="8">
                    <TextBlock Text="基準" VerticalAlignment="Center" />
                    <ComboBox x:Name="WaveformReferenceCombo" MinWidth="240" />
                </StackPanel>
                <StackPanel x:Name="WaveformPeakControlsPanel" Orientation="Horizontal" Spacing="8">
                    <ComboBox x:Name="PeakModeCombo" MinWidth="120" SelectedIndex="0">
                        <ComboBoxItem Content="クリック列" Tag="ClickTrain" />
                        <ComboBoxItem Content="最大値" Tag="Max" />
                    </ComboBox>
                    <NumberBox x:Name="PeakThresholdBox" Header="閾値 dBFS" Value="-24" Minimum="-80" Maximum="0" SpinButtonPlacementMode="Compact" />
                    <NumberBox x:Name="PeakMinGapBox" Header="最小間隔 ms" Value="80" Minimum="5" Maximum="1000" SpinButtonPlacementMode="Compact" />
                </StackPanel>
                <TextBlock x:Name="WaveformRangeText" Opacity="0.7" />
                <StackPanel x:Name="WaveformLegendPanel" Orientation="Horizontal" Spacing="8">
                    <TextBlock Text="波形は送信者から聞こえる時刻で描画 / 縦線 = ピーク・目標" Opacity="0.6" />
                </StackPanel>
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <Button x:Name="MeasurementStartButton" Content="計測開始" />
                    <Button x:Name="MeasurementStopButton" Content="計測停止" IsEnabled="False" />
                    <Button x:Name="__MeasurementResetButton" Content="リセット" />
                    <Button x:Name="MeasurementApplyButton" Content="補正に反映" IsEnabled="False" />
                    <TextBlock x:Name="MeasurementStatusText" VerticalAlignment="Center" />
                </StackPanel>
                <TextBlock x:Name="MeasurementResultText" FontFamily="Consolas" TextWrapping="Wrap" />
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <TextBlock x:Name="AsioWaveformHeader" FontWeight="SemiBold" VerticalAlignment="Center" />
                    <TextBlock x:Name="AsioWaveformDeviceText" Opacity="0.7" VerticalAlignment="Center" />
                    <Button x:Name="AsioNoSyncButton" Content="SYNCなし" />
                    <ComboBox x:Name="MonitorSyncModeCombo" MinWidth="140">
                        <ComboBoxItem Content="メンバーのみ" Tag="PeersOnly" />
                        <ComboBoxItem Content="全体" Tag="Full" />
                    </ComboBox>
                    <TextBlock x:Name="MonitorLeadSummaryText" VerticalAlignment="Center" />
                    <Button x:Name="MonitorLeadRefreshButton" Content="更新" />
                </StackPanel>
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <CheckBox x:Name="EchoReturnCheck" Content="エコー返送" />
                    <ComboBox x:Name="EchoReturnChannelCombo" MinWidth="80">
                        <ComboBoxItem Content="右" />
                        <ComboBoxItem Content="左" />
                    </ComboBox>
                    <TextBlock x:Name="EchoReturnStatusText" VerticalAlignment="Center" Visibility="Collapsed" />
                    <TextBlock x:Name="EchoReturnSendMutedText" Text="送信はミュート中です" VerticalAlignment="Center" Visibility="Collapsed" />
                </StackPanel>
                <StackPanel x:Name="AsioWaveformPanel" Spacing="4" />
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <TextBlock x:Name="WasapiWaveformHeader" FontWeight="SemiBold" VerticalAlignment="Center" />
                    <TextBlock x:Name="WasapiWaveformDeviceText" Opacity="0.7" VerticalAlignment="Center" />
                    <Button x:Name="WasapiNoSyncButton" Content="SYNCなし" />
                </StackPanel>
                <StackPanel x:Name="WasapiWaveformPanel" Spacing="4" />
            </StackPanel>
        </Border>

        <TextBlock x:Name="NetworkViewHeader" Text="ネットワーク" FontWeight="SemiBold" />
        <Border x:Name="NetworkViewBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <StackPanel Spacing="6">
                <CheckBox x:Name="NetworkShowMicCheck" Content="マイクを表示" />
                <TextBlock x:Name="NetworkDescriptionText" Text="円 = メンバー、線のラベル = 片道の遅延 (ms)。円はドラッグで動かせます。" TextWrapping="Wrap" Opacity="0.7" />
                <Canvas x:Name="NetworkCanvas" Width="908" Height="460" />
                <TextBlock x:Name="NetworkRelayText" FontFamily="Consolas" TextWrapping="Wrap" />
            </StackPanel>
        </Border>

        <TextBlock x:Name="PeerCorrectionHeader" Text="メンバーごとの補正" FontWeight="SemiBold" />
        <Border x:Name="PeerCorrectionBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <Grid x:Name="PeerCorrectionTableGrid" />
        </Border>

        <TextBlock x:Name="GlobalHeader" Text="全体" FontWeight="SemiBold" />
        <Border x:Name="GlobalBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <TextBlock x:Name="GlobalText" FontFamily="Consolas" IsTextSelectionEnabled="True" />
        </Border>

        <TextBlock x:Name="PeersHeader" Text="メンバー" FontWeight="SemiBold" />
        <Border x:Name="PeersBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <TextBlock x:Name="PeersText" FontFamily="Consolas" IsTextSelectionEnabled="True" />
        </Border>

        <TextBlock x:Name="AsioStreamsHeader" Text="モニターのストリーム" FontWeight="SemiBold" />
        <Border x:Name="AsioStreamsBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <TextBlock x:Name="AsioStreamsText" FontFamily="Consolas" IsTextSelectionEnabled="True" />
        </Border>

        <TextBlock x:Name="WasapiStreamsHeader" Text="配信・録音のストリーム" FontWeight="SemiBold" />
        <Border x:Name="WasapiStreamsBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <TextBlock x:Name="WasapiStreamsText" FontFamily="Consolas" IsTextSelectionEnabled="True" />
        </Border>

        <TextBlock x:Name="TestSignalHeader" Text="同期テスト" FontWeight="SemiBold" />
        <Border x:Name="TestSignalBorder" Padding="8" BorderThickness="1" BorderBrush="Gray" CornerRadius="4">
            <StackPanel Spacing="6">
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <ComboBox x:Name="TestSignalCombo" Header="信号" MinWidth="120" SelectedIndex="0">
                        <ComboBoxItem Content="クリック列" Tag="ClickTrain" />
                        <ComboBoxItem Content="無音" Tag="Silence" />
                    </ComboBox>
                    <NumberBox x:Name="TestPeriodBox" Header="間隔 ms" Value="200" Minimum="1" SpinButtonPlacementMode="Compact" />
                    <NumberBox x:Name="TestCountBox" Header="回数" Value="100" Minimum="1" SpinButtonPlacementMode="Compact" />
                    <NumberBox x:Name="TestAmpBox" Header="振幅" Value="0.7" Minimum="0" Maximum="1" SmallChange="0.05" SpinButtonPlacementMode="Compact" />
                </StackPanel>
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <CheckBox x:Name="TestInjectBgmCheck" Content="BGMに混ぜる" />
                    <CheckBox x:Name="TestArmForPeerCheck" Content="メンバーの信号を待つ" />
                    <Button x:Name="TestStartButton" Content="開始" />
                    <Button x:Name="TestStopButton" Content="停止" IsEnabled="False" />
                    <Button x:Name="TestOpenFolderButton" Content="フォルダを開く" IsEnabled="False" />
                </StackPanel>
                <TextBlock x:Name="TestStateText" TextWrapping="Wrap" />
                <TextBlock x:Name="TestResultText" FontFamily="Consolas" IsTextSelectionEnabled="True" />
            </StackPanel>
        </Border>
    </StackPanel>
</ScrollViewer>
""";
}
