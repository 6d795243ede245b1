using static PribeZa.GeneratedXaml;

namespace PribeZa;

// What the XAML compiler would generate for LSSS_Player.xaml: the named elements, InitializeComponent
// (the XAML below is the shipped file without the Window root, x:Class, event attributes and
// x:Bind attributes, whose targets the code sets itself; the transitions naming a type WinUI lacks,
// Grid.ZIndex as Canvas.ZIndex, the BeatIcon glyphs as a note character) and the event hook-ups.
partial class LSSS_Player
{
    internal global::Microsoft.UI.Xaml.Controls.Border PlaylistPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton PlaylistToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox SequentialPlayCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.ListView PlaylistListView = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PlaylistTotalText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel PlaylistNormalButtons = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button AddToPlaylistButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button AddDummySongButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid MultiSelectBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SelectAllToggleButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox CopyTargetCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MultiSelectCopyButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox PlaylistSelector = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem AddPlaylistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem DuplicatePlaylistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MultiSelectMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem ExportPlaylistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem ImportPlaylistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem CreateSetlistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem DeletePlaylistMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid VolumePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ColumnDefinition VolumeColumn = null!;
    internal global::PribeZa.VolumeFaderMeter BgmFaderMeter = null!;
    internal global::Microsoft.UI.Xaml.Controls.ColumnDefinition PrevButtonColumn = null!;
    internal global::Microsoft.UI.Xaml.Controls.ColumnDefinition NextButtonColumn = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button PrevButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button PlayButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Image PlayButtonImage = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button StopButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button NextButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button FadeOutButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox RememberVolumeCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton RepeatButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox AutoRecordCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem OpenRecordingFolderMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem ListenRecordingMenuItem = null!;
    internal global::PribeZa.VolumeFaderMeter GuideVolumeFader = null!;
    internal global::PribeZa.VolumeFaderMeter MonitorMainVolumeFader = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button VolumeOrientationButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border PlayerTabsBorder = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid PlayerTabsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ScrollViewer TabScrollViewer = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid TabScrollContent = null!;
    internal global::Microsoft.UI.Xaml.Controls.SelectorBar PlayerTabBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.SelectorBarItem SpeedKeyTabItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.SelectorBarItem MetronomeTabItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.SelectorBarItem KaraokeTabItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.SelectorBarItem OutputTabItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button PlayerTabsToggleButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.FontIcon PlayerTabsChevron = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PlayerTabsHeaderText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button TabScrollMoreHint = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel OutputTabPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock OutputRouteHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox MonitorOutputCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox BroadcastOutputCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox SendToOthersCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel KaraokeTabPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox VocalCancelCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel VocalCancelOptionsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox VocalCancelReduceReverbCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox VocalCancelModeCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock VocalCancelAmountText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Slider VocalCancelAmountSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox GuideMonitorCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel GuideOptionsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GuideFileText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button GuideSelectButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button GuideClearButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel GuideVolumesPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GuideAsioWarningText = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox GuideOffsetBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel SpeedKeyTabPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox RestoreOriginalSpeedCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button KeyDownButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock KeyText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button KeyUpButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Slider SpeedSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SpeedText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel MetronomeTabPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MetronomeStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel MetronomeOptionsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MetronomeDownbeatNowButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox MetronomeSelfOnlyCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MetronomeAnalyzeButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MetronomeResetAutoButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MetronomeSelfOnlyHint = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MetronomeVolumeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Slider MetronomeVolumeSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox MetronomeMeterCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox MetronomeStartBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox MetronomeBpmBox = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox MetronomeEnabledCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel MetronomeBeatPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock FileNameText = null!;
    internal global::PribeZa.ValueThumbSlider PositionSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SongOfferStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PositionText = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        var root = (global::Microsoft.UI.Xaml.Controls.Grid)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(XamlText);
        Content = root;
        SystemBackdrop = new global::Microsoft.UI.Xaml.Media.MicaBackdrop();
        PlaylistPanel = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "PlaylistPanel");
        PlaylistToggle = (global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)FindIn(root, "PlaylistToggle");
        SequentialPlayCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "SequentialPlayCheck");
        PlaylistListView = (global::Microsoft.UI.Xaml.Controls.ListView)FindIn(root, "PlaylistListView");
        PlaylistTotalText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PlaylistTotalText");
        PlaylistNormalButtons = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "PlaylistNormalButtons");
        AddToPlaylistButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "AddToPlaylistButton");
        AddDummySongButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "AddDummySongButton");
        MultiSelectBar = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "MultiSelectBar");
        SelectAllToggleButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "SelectAllToggleButton");
        CopyTargetCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "CopyTargetCombo");
        MultiSelectCopyButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MultiSelectCopyButton");
        PlaylistSelector = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "PlaylistSelector");
        AddPlaylistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "AddPlaylistMenuItem");
        DuplicatePlaylistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "DuplicatePlaylistMenuItem");
        MultiSelectMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "MultiSelectMenuItem");
        ExportPlaylistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "ExportPlaylistMenuItem");
        ImportPlaylistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "ImportPlaylistMenuItem");
        CreateSetlistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "CreateSetlistMenuItem");
        DeletePlaylistMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "DeletePlaylistMenuItem");
        VolumePanel = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "VolumePanel");
        VolumeColumn = (global::Microsoft.UI.Xaml.Controls.ColumnDefinition)FindIn(root, "VolumeColumn");
        BgmFaderMeter = (global::PribeZa.VolumeFaderMeter)FindIn(root, "BgmFaderMeter");
        PrevButtonColumn = (global::Microsoft.UI.Xaml.Controls.ColumnDefinition)FindIn(root, "PrevButtonColumn");
        NextButtonColumn = (global::Microsoft.UI.Xaml.Controls.ColumnDefinition)FindIn(root, "NextButtonColumn");
        PrevButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "PrevButton");
        PlayButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "PlayButton");
        PlayButtonImage = (global::Microsoft.UI.Xaml.Controls.Image)FindIn(root, "PlayButtonImage");
        StopButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "StopButton");
        NextButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "NextButton");
        FadeOutButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "FadeOutButton");
        RememberVolumeCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "RememberVolumeCheck");
        RepeatButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)FindIn(root, "RepeatButton");
        AutoRecordCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "AutoRecordCheck");
        OpenRecordingFolderMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "OpenRecordingFolderMenuItem");
        ListenRecordingMenuItem = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "ListenRecordingMenuItem");
        GuideVolumeFader = (global::PribeZa.VolumeFaderMeter)FindIn(root, "GuideVolumeFader");
        MonitorMainVolumeFader = (global::PribeZa.VolumeFaderMeter)FindIn(root, "MonitorMainVolumeFader");
        VolumeOrientationButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "VolumeOrientationButton");
        PlayerTabsBorder = (global::Microsoft.UI.Xaml.Controls.Border)FindIn(root, "PlayerTabsBorder");
        PlayerTabsPanel = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "PlayerTabsPanel");
        TabScrollViewer = (global::Microsoft.UI.Xaml.Controls.ScrollViewer)FindIn(root, "TabScrollViewer");
        TabScrollContent = (global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "TabScrollContent");
        PlayerTabBar = (global::Microsoft.UI.Xaml.Controls.SelectorBar)FindIn(root, "PlayerTabBar");
        SpeedKeyTabItem = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)FindIn(root, "SpeedKeyTabItem");
        MetronomeTabItem = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)FindIn(root, "MetronomeTabItem");
        KaraokeTabItem = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)FindIn(root, "KaraokeTabItem");
        OutputTabItem = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)FindIn(root, "OutputTabItem");
        PlayerTabsToggleButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "PlayerTabsToggleButton");
        PlayerTabsChevron = (global::Microsoft.UI.Xaml.Controls.FontIcon)FindIn(root, "PlayerTabsChevron");
        PlayerTabsHeaderText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PlayerTabsHeaderText");
        TabScrollMoreHint = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "TabScrollMoreHint");
        OutputTabPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "OutputTabPanel");
        OutputRouteHeader = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "OutputRouteHeader");
        MonitorOutputCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "MonitorOutputCheck");
        BroadcastOutputCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "BroadcastOutputCheck");
        SendToOthersCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "SendToOthersCheck");
        KaraokeTabPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "KaraokeTabPanel");
        VocalCancelCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "VocalCancelCheck");
        VocalCancelOptionsPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "VocalCancelOptionsPanel");
        VocalCancelReduceReverbCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "VocalCancelReduceReverbCheck");
        VocalCancelModeCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "VocalCancelModeCombo");
        VocalCancelAmountText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "VocalCancelAmountText");
        VocalCancelAmountSlider = (global::Microsoft.UI.Xaml.Controls.Slider)FindIn(root, "VocalCancelAmountSlider");
        GuideMonitorCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "GuideMonitorCheck");
        GuideOptionsPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "GuideOptionsPanel");
        GuideFileText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "GuideFileText");
        GuideSelectButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "GuideSelectButton");
        GuideClearButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "GuideClearButton");
        GuideVolumesPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "GuideVolumesPanel");
        GuideAsioWarningText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "GuideAsioWarningText");
        GuideOffsetBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "GuideOffsetBox");
        SpeedKeyTabPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "SpeedKeyTabPanel");
        RestoreOriginalSpeedCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "RestoreOriginalSpeedCheck");
        KeyDownButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "KeyDownButton");
        KeyText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "KeyText");
        KeyUpButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "KeyUpButton");
        SpeedSlider = (global::Microsoft.UI.Xaml.Controls.Slider)FindIn(root, "SpeedSlider");
        SpeedText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "SpeedText");
        MetronomeTabPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "MetronomeTabPanel");
        MetronomeStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MetronomeStatusText");
        MetronomeOptionsPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "MetronomeOptionsPanel");
        MetronomeDownbeatNowButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MetronomeDownbeatNowButton");
        MetronomeSelfOnlyCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "MetronomeSelfOnlyCheck");
        MetronomeAnalyzeButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MetronomeAnalyzeButton");
        MetronomeResetAutoButton = (global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "MetronomeResetAutoButton");
        MetronomeSelfOnlyHint = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MetronomeSelfOnlyHint");
        MetronomeVolumeText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "MetronomeVolumeText");
        MetronomeVolumeSlider = (global::Microsoft.UI.Xaml.Controls.Slider)FindIn(root, "MetronomeVolumeSlider");
        MetronomeMeterCombo = (global::Microsoft.UI.Xaml.Controls.ComboBox)FindIn(root, "MetronomeMeterCombo");
        MetronomeStartBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "MetronomeStartBox");
        MetronomeBpmBox = (global::Microsoft.UI.Xaml.Controls.NumberBox)FindIn(root, "MetronomeBpmBox");
        MetronomeEnabledCheck = (global::Microsoft.UI.Xaml.Controls.CheckBox)FindIn(root, "MetronomeEnabledCheck");
        MetronomeBeatPanel = (global::Microsoft.UI.Xaml.Controls.StackPanel)FindIn(root, "MetronomeBeatPanel");
        FileNameText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "FileNameText");
        PositionSlider = (global::PribeZa.ValueThumbSlider)FindIn(root, "PositionSlider");
        SongOfferStatusText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "SongOfferStatusText");
        PositionText = (global::Microsoft.UI.Xaml.Controls.TextBlock)FindIn(root, "PositionText");
        ((global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "__Grid1")).DragOver += BgmDropArea_DragOver;
        ((global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "__Grid1")).Drop += BgmDropArea_Drop;
        ((global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "__Grid1")).KeyDown += PlayerRoot_KeyDown;
        ((global::Microsoft.UI.Xaml.Controls.Grid)FindIn(root, "__Grid1")).KeyUp += PlayerRoot_KeyUp;
        ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)FindIn(root, "__KeyboardAccelerator2")).Invoked += PrevAccelerator_Invoked;
        ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)FindIn(root, "__KeyboardAccelerator3")).Invoked += NextAccelerator_Invoked;
        PlaylistPanel.DragOver += PlaylistPanel_DragOver;
        PlaylistPanel.Drop += PlaylistPanel_Drop;
        PlaylistToggle.Click += PlaylistToggle_Click;
        SequentialPlayCheck.Click += SequentialPlayCheck_Click;
        PlaylistListView.DragOver += PlaylistPanel_DragOver;
        PlaylistListView.Drop += PlaylistPanel_Drop;
        PlaylistListView.DragItemsCompleted += PlaylistListView_DragItemsCompleted;
        PlaylistListView.SelectionChanged += PlaylistListView_SelectionChanged;
        PlaylistListView.ItemClick += PlaylistListView_ItemClick;
        AddToPlaylistButton.Click += AddToPlaylistButton_Click;
        AddDummySongButton.Click += AddDummySongButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button4")).Click += RemoveButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button5")).Click += AddSongFilesButton_Click;
        SelectAllToggleButton.Click += MultiSelectSelectAllToggle_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button6")).Click += MultiSelectDelete_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button7")).Click += MultiSelectCancel_Click;
        MultiSelectCopyButton.Click += MultiSelectCopy_Click;
        PlaylistSelector.SelectionChanged += PlaylistSelector_SelectionChanged;
        ((global::Microsoft.UI.Xaml.Controls.MenuFlyout)FindIn(root, "__MenuFlyout8")).Opening += PlaylistMenuFlyout_Opening;
        AddPlaylistMenuItem.Click += AddPlaylistMenuItem_Click;
        ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)FindIn(root, "__MenuFlyoutItem9")).Click += RenamePlaylistMenuItem_Click;
        DuplicatePlaylistMenuItem.Click += DuplicatePlaylistMenuItem_Click;
        MultiSelectMenuItem.Click += MultiSelectMenuItem_Click;
        ExportPlaylistMenuItem.Click += ExportPlaylistMenuItem_Click;
        ImportPlaylistMenuItem.Click += ImportPlaylistMenuItem_Click;
        CreateSetlistMenuItem.Click += CreateSetlistMenuItem_Click;
        DeletePlaylistMenuItem.Click += DeletePlaylistMenuItem_Click;
        PrevButton.Click += PrevButton_Click;
        PlayButton.Click += PlayButton_Click;
        StopButton.Click += StopButton_Click;
        NextButton.Click += NextButton_Click;
        FadeOutButton.Click += FadeOutButton_Click;
        RememberVolumeCheck.Click += RememberVolumeCheck_Click;
        RepeatButton.Click += RepeatButton_Click;
        AutoRecordCheck.Click += AutoRecordCheck_Click;
        ((global::Microsoft.UI.Xaml.Controls.MenuFlyout)FindIn(root, "__MenuFlyout10")).Opening += RecordingMenuFlyout_Opening;
        OpenRecordingFolderMenuItem.Click += OpenRecordingFolderMenuItem_Click;
        ListenRecordingMenuItem.Click += ListenRecordingMenuItem_Click;
        VolumeOrientationButton.Click += VolumeOrientationButton_Click;
        PlayerTabBar.SelectionChanged += PlayerTabBar_SelectionChanged;
        PlayerTabsToggleButton.Click += PlayerTabsToggleButton_Click;
        TabScrollMoreHint.Click += TabScrollMoreHint_Click;
        MonitorOutputCheck.Click += OutputRouteCheck_Click;
        BroadcastOutputCheck.Click += OutputRouteCheck_Click;
        SendToOthersCheck.Click += OutputRouteCheck_Click;
        VocalCancelCheck.Click += VocalCancelCheck_Click;
        VocalCancelReduceReverbCheck.Click += VocalCancelReduceReverbCheck_Click;
        VocalCancelModeCombo.SelectionChanged += VocalCancelModeCombo_SelectionChanged;
        VocalCancelAmountSlider.ValueChanged += VocalCancelAmountSlider_ValueChanged;
        GuideMonitorCheck.Click += GuideMonitorCheck_Click;
        GuideSelectButton.Click += GuideSelectButton_Click;
        GuideClearButton.Click += GuideClearButton_Click;
        GuideOffsetBox.ValueChanged += GuideOffsetBox_ValueChanged;
        RestoreOriginalSpeedCheck.Click += RestoreOriginalSpeedCheck_Click;
        KeyDownButton.Click += KeyDownButton_Click;
        KeyUpButton.Click += KeyUpButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button11")).Click += KeyResetButton_Click;
        SpeedSlider.ValueChanged += SpeedSlider_ValueChanged;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button12")).Click += SpeedResetButton_Click;
        MetronomeDownbeatNowButton.Click += MetronomeDownbeatNow_Click;
        MetronomeSelfOnlyCheck.Click += MetronomeSelfOnlyCheck_Click;
        MetronomeAnalyzeButton.Click += MetronomeAnalyze_Click;
        MetronomeResetAutoButton.Click += MetronomeResetAuto_Click;
        MetronomeVolumeSlider.ValueChanged += MetronomeVolumeSlider_ValueChanged;
        MetronomeMeterCombo.SelectionChanged += MetronomeMeterCombo_SelectionChanged;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button13")).Click += MetronomeStartMinus10_Click;
        MetronomeStartBox.ValueChanged += MetronomeStartBox_ValueChanged;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button14")).Click += MetronomeStartPlus10_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button15")).Click += MetronomeStartMinusBeat_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button16")).Click += MetronomeStartPlusBeat_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button17")).Click += MetronomeStartHalfBeat_Click;
        MetronomeBpmBox.ValueChanged += MetronomeBpmBox_ValueChanged;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button18")).Click += MetronomeBpmDouble_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button19")).Click += MetronomeBpmHalf_Click;
        MetronomeEnabledCheck.Click += MetronomeEnabledCheck_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button20")).Click += OpenButton_Click;
        ((global::Microsoft.UI.Xaml.Controls.Button)FindIn(root, "__Button21")).Click += OpenLyricsButton_Click;
        PositionSlider.ValueChanged += PositionSlider_ValueChanged;
        // The row template's button and menu are hooked as each row is made.
        PlaylistListView.ContainerContentChanging += (_, a) =>
        {
            if (a.InRecycleQueue || a.ItemContainer.ContentTemplateRoot is not global::Microsoft.UI.Xaml.Controls.Grid row || row.Tag != null) return;
            row.Tag = true;
            if (row.ContextFlyout is global::Microsoft.UI.Xaml.Controls.MenuFlyout menu) menu.Opening += PlaylistItemContextFlyout_Opening;
            foreach (var c in row.Children)
                if (c is global::Microsoft.UI.Xaml.Controls.Button b) b.Click += PlaySongButton_Click;
        };
    }

    private const string XamlText = """
<Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" xmlns:local="using:PribeZa" xmlns:controls="using:Microsoft.UI.Xaml.Controls" xmlns:ms="using:Microsoft.UI.Xaml.Controls" AllowDrop="True"
                          x:Name="__Grid1"> 
        <Grid.RowDefinitions>
            <RowDefinition Height="64"/>
            <RowDefinition Height="48"/>
            <RowDefinition Height="200"/>
            <RowDefinition Height="120"/>
            <RowDefinition Height="40"/>
            <RowDefinition Height="50"/>
            <RowDefinition Height="16"/>
        </Grid.RowDefinitions>
        <Grid.Background>
            <LinearGradientBrush StartPoint="0.5,0" EndPoint="0.5,1">
                <GradientStop Color="#FFE3F2FF" Offset="0"/>
                <GradientStop Color="#0AE3F2FF" Offset="1"/>
            </LinearGradientBrush>
        </Grid.Background>
             <Grid.KeyboardAccelerators>
            <KeyboardAccelerator Key="Left" IsEnabled="True" x:Name="__KeyboardAccelerator2"/>
            <KeyboardAccelerator Key="Right" IsEnabled="True" x:Name="__KeyboardAccelerator3"/>
        </Grid.KeyboardAccelerators>
    <Border x:Name="PlaylistPanel" Grid.Column="0" 
        AllowDrop="True"
        Background="White" Width="280" Margin="0,0,0,0" Grid.RowSpan="7"
        Padding="12" HorizontalAlignment="Left" Visibility="Collapsed"
                BorderBrush="#FFB6B6B6" BorderThickness="0,1,1,1" CornerRadius="0,5,0,5">
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height="Auto"/>
                <RowDefinition Height="*"/>
                <RowDefinition Height="Auto"/>
            </Grid.RowDefinitions>
            <StackPanel Grid.Row="0">
                <Grid Margin="0,5,0,10">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="*"/>
                        <ColumnDefinition Width="Auto"/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column="0" Text="プレイリスト" FontWeight="Bold" VerticalAlignment="Center" Margin="4,0,0,0"/>
                    <ToggleButton Grid.Column="1" x:Name="PlaylistToggle"
                        Width="40" Height="36" Padding="0"
                       >
                        <TextBlock Text="&#xEC58;" FontFamily="Segoe MDL2 Assets" FontSize="16" VerticalAlignment="Center" HorizontalAlignment="Center"/>
                    </ToggleButton>
                </Grid>
                <StackPanel Orientation="Horizontal" Margin="0,4,0,10">
                    <CheckBox x:Name="SequentialPlayCheck" Content="自動再生" IsChecked="True"
                  />             
                </StackPanel>
            </StackPanel>
            <Grid Grid.Row="1">
                <Grid.RowDefinitions>
                    <RowDefinition Height="*"/>
                    <RowDefinition Height="Auto"/>
                </Grid.RowDefinitions>
                <ListView x:Name="PlaylistListView" Grid.Row="0"
                  AllowDrop="True"
                  SelectionMode="Multiple"
                  IsItemClickEnabled="True"
                  IsSwipeEnabled="False"
                  BorderThickness="0"
                  VerticalAlignment="Top"
                  Background="Transparent"
                  Padding="0">
            <ListView.Footer>
                <StackPanel Margin="2,5,5,5">
                    <TextBlock x:Name="PlaylistTotalText" HorizontalAlignment="Left" Margin="0,0,0,5" Padding="0" LineHeight="12"
                     FontSize="12" FontWeight="Bold" Foreground="Teal"
                    />
                    <StackPanel x:Name="PlaylistNormalButtons" Orientation="Vertical" Spacing="6">
                        <Button x:Name="AddToPlaylistButton"
                    Content="ファイルを追加  ＋" HorizontalAlignment="Stretch" Margin="0" Height="28" Padding="12"/>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width="*"/>
                                <ColumnDefinition Width="Auto"/>
                            </Grid.ColumnDefinitions>
                            <Button Grid.Column="0"
                                x:Name="AddDummySongButton"
                                Content="ダミー％曲＋" Height="28" Padding="12,0"
                                HorizontalAlignment="Stretch"
                                Margin="0,0,5,0"
                                HorizontalContentAlignment="Left"/>
                            <Border Grid.Column="1" HorizontalAlignment="Right"
                                    VerticalAlignment="Top" Width="28" Height="28" Margin="0"
                                    BorderBrush="#0C000000" BorderThickness="1">
                            <controls:ProgressRing
                                Maximum="1"
                                IsIndeterminate="False"
                                Width="26" Height="26"
                                BorderThickness="2"
                                HorizontalAlignment="Center"
                                VerticalAlignment="Center"/>
                            </Border>
                        </Grid>
                        <Button
                                Content="選択中の曲を外す" HorizontalAlignment="Stretch" Height="28" Padding="12,0" x:Name="__Button4"/>
                        <Button
                                Content="曲ファイルを追加" HorizontalAlignment="Stretch" Height="28" Padding="12,0" x:Name="__Button5"/>
                    </StackPanel>
                    <Grid x:Name="MultiSelectBar" Visibility="Collapsed">
                        <StackPanel Orientation="Vertical" Spacing="6">
                            <Button x:Name="SelectAllToggleButton" HorizontalAlignment="Stretch"
                                Height="28" Padding="12,0"/>
                            <Button
                                Content="選択中の曲を削除" HorizontalAlignment="Stretch" Height="28" Padding="12,0" x:Name="__Button6"/>
                            <Button
                                Content="選択解除" HorizontalAlignment="Stretch" Height="28" Padding="12,0" x:Name="__Button7"/>
                            <Grid>
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width="110"/>
                                    <ColumnDefinition Width="*"/>
                                    <ColumnDefinition Width="Auto"/>
                                </Grid.ColumnDefinitions>
                                <ComboBox Grid.Column="0" x:Name="CopyTargetCombo"
                                      SelectedIndex="0"
                                      Height="28"
                                          Padding="8,0"
                                        Margin="0,0,8,0"
                                      VerticalContentAlignment="Center">
                                </ComboBox>
                                <Button Grid.Column="1" x:Name="MultiSelectCopyButton"
                                    Content="選択中の曲をコピー" Height="28" Padding="8,0" HorizontalAlignment="Stretch"/>
                                <Border Grid.Column="2" Height="26" Width="26" HorizontalAlignment="Right"
                                        BorderBrush="#06000000" BorderThickness="1">
                                    <FontIcon FontFamily="Segoe MDL2 Assets" Glyph="&#xEDA2;" Margin="5"
                                              FontSize="16" HorizontalAlignment="Center"
                                              VerticalAlignment="Center" />
                                </Border>
                            </Grid>
                        </StackPanel>
                    </Grid>
                </StackPanel>
            </ListView.Footer>
            <ListView.ItemTemplate>
                <DataTemplate>
                    <Grid Padding="0,4" AllowDrop="True">
                        <Grid.ContextFlyout>
                            <MenuFlyout
                                   >
                                <MenuFlyoutItem Text="選択中の曲を削除する"/>
                            <MenuFlyoutItem Text="選択中の曲をコピーする"/>
                            </MenuFlyout>
                        </Grid.ContextFlyout>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width="*"/>
                            <ColumnDefinition Width="Auto"/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column="0" VerticalAlignment="Center">
                            <TextBlock
                                    FontSize="12"
                                    TextWrapping="NoWrap"
                                    TextTrimming="CharacterEllipsis"
                                    Text="{Binding DisplayName}"/>
                            <TextBlock
                                    FontSize="11"
                                    Opacity="0.8"
                                    TextWrapping="NoWrap"
                                    TextTrimming="CharacterEllipsis"
                                    Text="{Binding FilePath}" />
                        </StackPanel>
                        <Button Grid.Column="1" Content="▶" Width="28" Height="28"
                            VerticalAlignment="Center" Margin="4,0,0,0"/>
                    </Grid>
                </DataTemplate>
            </ListView.ItemTemplate>
        </ListView>
    </Grid>
            <StackPanel Grid.Row="2" Margin="0,10,0,0" Spacing="6">
                <ComboBox x:Name="PlaylistSelector"
                  SelectedIndex="0"
                  HorizontalAlignment="Stretch"
                  Margin="0,5,0,0"
                         >
                    <ComboBox.Resources>
                        <ResourceDictionary>
                            <ResourceDictionary.ThemeDictionaries>
                                <ResourceDictionary x:Key="Light">
                                    <SolidColorBrush x:Key="ComboBoxBackgroundPointerOver" Color="#FFE9E9E9"/>
                                    <SolidColorBrush x:Key="ComboBoxBackgroundPressed" Color="#FFECECEC"/>
                                    <SolidColorBrush x:Key="ComboBoxBackground" Color="#FFECECEC"/>
                                    <SolidColorBrush x:Key="ComboBoxBorderBrush" Color="#00000000"/>
                                </ResourceDictionary>
                            </ResourceDictionary.ThemeDictionaries>
                        </ResourceDictionary>
                    </ComboBox.Resources>
                </ComboBox>
                <DropDownButton Width="auto">
                    <DropDownButton.Flyout>
                        <MenuFlyout Placement="Top"
                                    MinWidth="210"
                                    Padding="1" x:Name="__MenuFlyout8">
                            <MenuFlyoutItem x:Name="AddPlaylistMenuItem" Text="新しくプレイリストを追加する"/>
                            <MenuFlyoutItem Text="現在のリストの名称変更する" x:Name="__MenuFlyoutItem9"/>
                            <MenuFlyoutItem x:Name="DuplicatePlaylistMenuItem" Text="現在のリストを複製し選択する"/>
                            <MenuFlyoutItem x:Name="MultiSelectMenuItem" Text="選択からの削除とコピーを行う"/>
                            <MenuFlyoutItem x:Name="ExportPlaylistMenuItem" Text="プレイリストをファイルに出力する"/>
                            <MenuFlyoutItem x:Name="ImportPlaylistMenuItem" Text="プレイリストをファイルから入力する"/>
                            <MenuFlyoutItem x:Name="CreateSetlistMenuItem" Text="今回作使用するプレイリストをセットにする"/>
                            <MenuFlyoutItem x:Name="DeletePlaylistMenuItem" Text="現在のプレイリストを削除する"/>
                        </MenuFlyout>
                    </DropDownButton.Flyout>
                </DropDownButton>
            </StackPanel>
        </Grid>
    </Border>
        <Grid x:Name="VolumePanel" Grid.Row="0" Background="White" Padding="12" 
          HorizontalAlignment="Left" Margin="0,56,0,0" Grid.RowSpan="6" Width="240" Height="190">
            <Grid.ColumnDefinitions>
                <ColumnDefinition x:Name="VolumeColumn" Width="36"/>
                <ColumnDefinition Width="0"/>
                <ColumnDefinition Width="120" MinWidth="120"/>
                <ColumnDefinition Width="Auto"/>
            </Grid.ColumnDefinitions>
            <local:VolumeFaderMeter x:Name="BgmFaderMeter" Grid.Column="0"
                                    Margin="0,36,0,28" HorizontalAlignment="Center"/>
            <Grid Grid.Row="1" Width="126"
                                  HorizontalAlignment="Left"
                                  VerticalAlignment="Stretch">
                <Grid.RowDefinitions>
                    <RowDefinition Height="0.5*"/>
                    <RowDefinition Height="0.5*"/>
                </Grid.RowDefinitions>
                <Grid Grid.Row="0">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="2"/>
                        <ColumnDefinition Width="0.5*"/>
                        <ColumnDefinition Width="40"/>
                        <ColumnDefinition Width="2"/>
                        <ColumnDefinition Width="0.5*"/>
                        <ColumnDefinition Width="0.5"/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column="1" BorderThickness="0,0,0,0.5" BorderBrush="Black" VerticalAlignment="Center"/>
                    <Border Grid.Column="4" BorderThickness="0,0,0,0.5" BorderBrush="Black" VerticalAlignment="Center"/>
                    <TextBlock Grid.Column="2" Text="曲リピート" VerticalAlignment="Center" HorizontalAlignment="Center"/>
                </Grid>
                <Grid Grid.Row="1">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="0.5*"/>
                        <ColumnDefinition x:Name="PrevButtonColumn" Width="36"/>
                        <ColumnDefinition Width="36"/>
                        <ColumnDefinition Width="36"/>
                        <ColumnDefinition x:Name="NextButtonColumn" Width="0.5*"/>
                    </Grid.ColumnDefinitions>
                    <Button x:Name="PrevButton" Grid.Column="1" Width="32" Height="32" HorizontalAlignment="Center"
                            VerticalAlignment="Center">
                        <Viewbox Width="12" Height="12" VerticalAlignment="Center" HorizontalAlignment="Center">
                            <Path Data="M 10,0 L 0,5 10,10" 
                              Fill="Black" Stretch="None"/>
                        </Viewbox>
                    </Button>
                    <Button x:Name="PlayButton" Grid.Column="2" HorizontalAlignment="Center" VerticalAlignment="Center">
                        <Viewbox Width="20" Height="20" VerticalAlignment="Center" HorizontalAlignment="Center">
                            <Image x:Name="PlayButtonImage"
                               Source="ms-appx:///Assets/Pictures/Plbtn_play.png" Stretch="None" VerticalAlignment="Center" HorizontalAlignment="Center"/>
                        </Viewbox>
                    </Button>
                    <Button x:Name="StopButton" Grid.Column="3" HorizontalAlignment="Center" VerticalAlignment="Center">
                        <Viewbox Width="14" Height="14" VerticalAlignment="Center" HorizontalAlignment="Center">
                            <Path Data="M 0,0 L 10,0 10,10 0,10 Z" 
                              Fill="Black" Stretch="None"/>
                        </Viewbox>
                    </Button>
                    <Button x:Name="NextButton" Grid.Column="4" Width="32" Height="32" HorizontalAlignment="Center"
                            VerticalAlignment="Center">
                        <Viewbox Width="12" Height="12" VerticalAlignment="Center" HorizontalAlignment="Center">
                            <Path Data="M 0,0 L 10,5 0,10" 
                              Fill="Black" Stretch="None"/>
                        </Viewbox>
                    </Button>
                </Grid>
                <Grid Grid.Row="2">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="0.5*"/>
                        <ColumnDefinition Width="0.5*"/>
                        <ColumnDefinition Width="18"/>
                        <ColumnDefinition Width="0.5*"/>
                    </Grid.ColumnDefinitions>
                    <Button x:Name="FadeOutButton" Grid.Column="0" Content="FO" Width="24" HorizontalAlignment="Left" 
                            VerticalAlignment="Center"
                            Padding="5,3" BorderBrush="#46000000" BorderThickness="1"/>
                    <CheckBox x:Name="RememberVolumeCheck"
                              Grid.Column="1"
                              IsThreeState="False" MinWidth="0"
                              BorderBrush="Black" BorderThickness="1"
                              HorizontalAlignment="Center"
                              VerticalAlignment="Center"
                             />
                    <ToggleButton x:Name="RepeatButton"
                              Grid.Column="2"
                              Width="18" Height="18" MinWidth="0" Padding="0"
                              HorizontalAlignment="Center"
                              VerticalAlignment="Center"
                             >
                        <FontIcon FontFamily="Segoe MDL2 Assets" Glyph="&#xE8EE;" FontSize="10"/>
                    </ToggleButton>
                    <CheckBox x:Name="AutoRecordCheck"
                              Grid.Column="3"
                              ToolTipService.ToolTip="録音する際には、起動中にパフォーマンスが落ちる可能性があります"
                              IsThreeState="False" MinWidth="0"
                              VerticalAlignment="Center" HorizontalAlignment="Center"
                              BorderBrush="Black" BorderThickness="0.5"
                             >
                        <CheckBox.ContextFlyout>
                            <MenuFlyout x:Name="__MenuFlyout10">
                                <MenuFlyoutItem x:Name="OpenRecordingFolderMenuItem" Text="録音フォルダを開く"
                                               />
                                <MenuFlyoutItem x:Name="ListenRecordingMenuItem" Text="録音を再生する"
                                               />
                            </MenuFlyout>
                        </CheckBox.ContextFlyout>
                    </CheckBox>
                </Grid>        
            </Grid>
            <local:VolumeFaderMeter x:Name="GuideVolumeFader" Grid.Column="2"
                                    Margin="0,36,0,28" HorizontalAlignment="Center"/>
            <local:VolumeFaderMeter x:Name="MonitorMainVolumeFader" Grid.Column="3"
                                    Margin="0,36,0,28" HorizontalAlignment="Center"/>
            <TextBlock Grid.Row="0" Grid.Column="0" Text="BGM" HorizontalAlignment="Center" TextAlignment="Center"/>
            <TextBlock Grid.Row="0" Grid.Column="2" Text="Guide" HorizontalAlignment="Center" TextAlignment="Center"/>
            <TextBlock Grid.Row="0" Grid.Column="3" Text="To局" HorizontalAlignment="Center" TextAlignment="Center"/>
            <ContentControl Grid.Row="0" Grid.Column="0" VerticalAlignment="Bottom">
                <Button
                    x:Name="VolumeOrientationButton"
                    Margin="0" Height="24" Width="36" Padding="2" BorderBrush="#13000000">
                    <FontIcon FontFamily="Segoe MDL2 Assets" Glyph="&#xE8AB;"/>
                </Button>
            </ContentControl>
        </Grid>
        <Border x:Name="PlayerTabsBorder" Grid.Column="0" Grid.Row="0" Grid.RowSpan="6" VerticalAlignment="Bottom"
                Width="184" Height="240" Margin="2,0,2,64" CornerRadius="5" Padding="4,14,4,4"
                Background="White" BorderBrush="#FFB6B6B6" BorderThickness="1">
            <Grid x:Name="PlayerTabsPanel" Padding="2,10,2,2">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="*"/>
                    <ColumnDefinition Width="Auto"/>
                </Grid.ColumnDefinitions>
                <Grid.RowDefinitions>
                    <RowDefinition Height="Auto"/>
                    <RowDefinition Height="Auto"/>
                </Grid.RowDefinitions>
                <ScrollViewer x:Name="TabScrollViewer"
                      Grid.Column="0"
                      ScrollViewer.HorizontalScrollBarVisibility="Hidden"
                      ScrollViewer.HorizontalScrollMode="Auto"
                        ScrollViewer.IsHorizontalScrollChainingEnabled="True"
                              ScrollViewer.VerticalScrollMode="Disabled"
                              ScrollViewer.VerticalScrollBarVisibility="Disabled">
                    <Grid x:Name="TabScrollContent">
                        <SelectorBar x:Name="PlayerTabBar"
                        >
                            <SelectorBarItem x:Name="SpeedKeyTabItem"/>
                            <SelectorBarItem x:Name="MetronomeTabItem"/>
                            <SelectorBarItem x:Name="KaraokeTabItem"/>
                            <SelectorBarItem x:Name="OutputTabItem"/>
                        </SelectorBar>
                    </Grid>
                </ScrollViewer>
                <Button Grid.Column="1" Grid.Row="0" x:Name="PlayerTabsToggleButton" IsEnabled="False"
                    ToolTipService.ToolTip="タブを再表示するか折りたたみます"
                        ToolTipService.Placement="Right"
                   >
                    <Grid Width="18" Height="18">
                        <FontIcon x:Name="PlayerTabsChevron"
                                  FontFamily="{ThemeResource SymbolThemeFontFamily}"
                                  Glyph="&#xE8A0;" FontSize="13"
                                  HorizontalAlignment="Center" VerticalAlignment="Center"/>
                        <TextBlock x:Name="PlayerTabsHeaderText" Text="タブを閉じる" FontSize="10"
                           HorizontalAlignment="Center" VerticalAlignment="Center"
                           HorizontalTextAlignment="Center" VerticalTextAlignment="Center"
                           Visibility="Collapsed"/>
                    </Grid>
                </Button>
                <Button Grid.Column="0" Grid.Row="0" x:Name="TabScrollMoreHint"
                        HorizontalAlignment="Right" VerticalAlignment="Bottom"
                        Width="40" Height="30"
                         Margin="8,4,2,-4"
                         Opacity="0"
                        MinHeight="28" Padding="0"
                        IsHitTestVisible="False"
                        IsTabStop="False"
                        ToolTipService.ToolTip="有無のタブを順番に呼び出します">
                    <FontIcon FontFamily="{ThemeResource SymbolThemeFontFamily}" 
                              Glyph="&#xE72A;"/>
                </Button>
                <StackPanel x:Name="OutputTabPanel" Grid.Column="0" Grid.Row="1" Visibility="Collapsed">
                    <Grid Margin="0,12">
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width="Auto"/>
                            <ColumnDefinition Width="*"/>
                        </Grid.ColumnDefinitions>
                        <TextBlock Grid.Column="0"
                                   Text="Guide音声変更音声の" MinHeight="20" Margin="0" FontSize="12" />
                        <TextBlock Grid.Column="1"
                                   x:Name="OutputRouteHeader"
                                   Text="送信先" MinHeight="20" Margin="0" FontSize="12" />
                    </Grid>
                    <CheckBox x:Name="MonitorOutputCheck"
                              Content="Mon/Merge出力する"
                              IsChecked="True"
                              Background="White"
                              BorderBrush="#131F1F1F"
                              BorderThickness="1"
                              Margin="0,0,0,24"
                             />
                    <CheckBox x:Name="BroadcastOutputCheck"
                              Content="原常Bを出力する"
                              IsChecked="True"
                              Background="White"
                              BorderBrush="#131F1F1F"
                              BorderThickness="1"
                              Margin="0,0,0,24"
                             />
                    <CheckBox x:Name="SendToOthersCheck"
                              Content="他Mon/Mergeに配送する"
                              IsChecked="True"
                              Background="White"
                              BorderBrush="#131F1F1F"
                              BorderThickness="1"
                              Margin="0,0,0,0"
                             />
                </StackPanel>
                <StackPanel x:Name="KaraokeTabPanel" Grid.Column="0" Grid.Row="1" Visibility="Collapsed">
                    <CheckBox x:Name="VocalCancelCheck"
                              Grid.Row="0"
                              Content="b&amp; ボーカル相弱化"
                              IsChecked="False"
                              Background="White" BorderBrush="#131F1F1F" BorderThickness="1"
                             />
                    <StackPanel x:Name="VocalCancelOptionsPanel"
                                Grid.Row="1"
                                Margin="14,0,0,0"
                               >
                        <CheckBox x:Name="VocalCancelReduceReverbCheck"
                                  Content="c&amp; あ行相続 bk"
                                  IsChecked="False"
                                  Background="White" BorderBrush="#131F1F1F" BorderThickness="1"
                                 />
                        <Grid ColumnSpacing="2">
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width="90"/>
                                <ColumnDefinition Width="Auto"/>
                                <ColumnDefinition Width="*"/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column="0" Text="d&amp; 強度taku" 
                                       VerticalAlignment="Center"
                                       FontSize="12"
                                       Margin="24,0,8,0"/>
                            <ComboBox x:Name="VocalCancelModeCombo"
                                      Grid.Column="1"
                                      Padding="2 0"
                                      FontSize="10"
                                      SelectedIndex="0"
                                     >
                                <ComboBoxItem Content="HQ" />
                                <ComboBoxItem Content="HQ 64bit" />
                            </ComboBox>
                        </Grid>
                        <Grid ColumnSpacing="2">
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width="90"/>
                                <ColumnDefinition Width="40"/>
                                <ColumnDefinition Width="Auto"/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column="0" Text="e&amp; KE yasu:"
                                       VerticalAlignment="Center" FontSize="12"
                                       Margin="24,4,8,4"/>
                            <TextBlock Grid.Column="1" x:Name="VocalCancelAmountText"  Text="75%" VerticalAlignment="Center" FontSize="12"/>
                            <Slider Grid.Column="2"
                                    x:Name="VocalCancelAmountSlider"
                                    Minimum="0" Maximum="100" Value="75"
                                    Margin="-4,0,0,0"
                                    HorizontalAlignment="Stretch"
                                   />
                        </Grid>
                    </StackPanel>
                    <StackPanel Grid.Row="2" Spacing="0">
                        <CheckBox x:Name="GuideMonitorCheck"
                                  Content="f&amp; Mon/Merge出力する"
                                  BorderBrush="#13000000"
                                  Background="White"
                                  Margin="0,0,0,0"
                                 />
                        <StackPanel x:Name="GuideOptionsPanel">
                            <Grid ColumnSpacing="8">
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width="40"/>
                                    <ColumnDefinition Width="*"/>
                                    <ColumnDefinition Width="Auto"/>
                                </Grid.ColumnDefinitions>
                                <TextBlock Grid.Column="0"
                                           Text="Note/MP3:"
                                           FontSize="12"
                                           Margin="24,6,0,0"/>
                                <TextBlock Grid.Column="1"
                                           x:Name="GuideFileText"
                                           Text="未選択"
                                           ToolTipService.ToolTip="名称"
                                           TextWrapping="NoWrap" TextTrimming="CharacterEllipsis"
                                           FontSize="12" Margin="2,6,0,0"/>
                                <StackPanel Grid.Column="2" Orientation="Horizontal" Spacing="8">
                                    <Button x:Name="GuideSelectButton"
                                            Content="選択"
                                            FontSize="12"
                                            Margin="0"
                                            MinHeight="20"
                                            Padding="4,-2,4,2"
                                           />
                                    <Button x:Name="GuideClearButton"
                                            Content="解除"
                                            FontSize="12"
                                            Margin="0"
                                            MinHeight="20"
                                           />
                                </StackPanel>      
                            </Grid>
                            <StackPanel x:Name="GuideVolumesPanel" Background="#FF55FF23" Height="6"
                                        Margin="24,0,0,0"/>
                            <TextBlock x:Name="GuideAsioWarningText"
                                       Visibility="Collapsed"
                                       FontSize="12"
                                       Foreground="#B00020"
                                       Margin="24,4,0,0"
                                       Text="ASIO00の場合はguideを入れるとき、ドライバーをWASPに正・再生できません"/>
                            <Grid ColumnSpacing="2" Margin="0,6,0,0">
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width="24"/>
                                    <ColumnDefinition Width="Auto"/>
                                    <ColumnDefinition Width="48"/>
                                    <ColumnDefinition Width="*"/>
                                    <ColumnDefinition Width="24"/>
                                </Grid.ColumnDefinitions>
                                <TextBlock Grid.Column="0" Text="h&amp;" VerticalAlignment="Center" FontSize="12"/>
                                <TextBlock Grid.Column="1" Text="Guide Missing:"
                                           VerticalAlignment="Center" FontSize="12"/>
                                <NumberBox Grid.Column="2"
                                           x:Name="GuideOffsetBox"
                                           Minimum="-9500" Maximum="9500" SmallChange="5" LargeChange="20"
                                           SpinButtonPlacementMode="Hidden"
                                           Margin="0,0,2,0"
                                           HorizontalAlignment="Stretch"
                                          />
                                <TextBlock Grid.Column="3" Text="ms" VerticalAlignment="Center" FontSize="12"/>
                            </Grid>
                        </StackPanel>
                    </StackPanel>
                </StackPanel>
                <StackPanel x:Name="SpeedKeyTabPanel" Grid.Column="0" Grid.Row="1" Visibility="Visible">
                    <TextBlock Grid.Row="0" Text="z キーEvad/速度contri" FontSize="12" Margin="24,8,8,0"/>
                    <CheckBox x:Name="RestoreOriginalSpeedCheck"
                              Grid.Row="1"
                              Content="l&amp; 連t"
                              FontSize="12"
                              MinHeight="24" Padding="32,0,0,0"
                              IsChecked="True"
                              Background="White"
                              Margin="8,0,0,0"
                             />
                    <Grid Grid.Row="2" ColumnSpacing="2">
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width="26"/>
                            <ColumnDefinition Width="38"/>
                            <ColumnDefinition Width="26"/>
                            <ColumnDefinition Width="50"/>
                            <ColumnDefinition Width="64"/>
                        </Grid.ColumnDefinitions>
                        <Button x:Name="KeyDownButton"
                                Grid.Column="0"
                                HorizontalAlignment="Left"
                                Padding="0"
                                Content="−" TabIndex="0" IsTabStop="False" Margin="4,0,0,0"
                               />
                        <TextBlock x:Name="KeyText"
                                   Grid.Column="1" Text="0 key"
                                   FontSize="12"
                                   VerticalAlignment="Center"
                                   TextAlignment="Center"/>
                        <Button x:Name="KeyUpButton"
                                Grid.Column="2"
                                HorizontalAlignment="Left"
                                Padding="0"
                                Content="＋"  TabIndex="1" IsTabStop="False" Margin="-4,0,0,0"
                               />
                        <Button Grid.Column="3"
                                Content="原定" Padding="0"
                                x:Name="__Button11"/>
                        <Grid Grid.Column="0" Grid.ColumnSpan="5" Margin="-4,30,4,6">
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width="20"/>
                                <ColumnDefinition Width="*"/>
                                <ColumnDefinition Width="52"/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column="0" Text="50%" Margin="0,6" FontSize="12"/>
                            <Slider x:Name="SpeedSlider"
                                    Grid.Column="1"
                                    Margin="-2,0,4,0"
                                    MinHeight="24"
                                    AllowFocusOnInteraction="False"
                                    Minimum="50" Maximum="150" Value="100" SmallChange="1" LargeChange="5"
                                   />
                            <Button Grid.Column="2"
                                    Content="原定" FontSize="12"
                                    TabIndex="13" IsTabStop="False"
                                    Margin="0,0,0,0"
                                    HorizontalAlignment="Right"
                                    VerticalAlignment="Center"
                                    x:Name="__Button12"/>
                            <TextBlock Grid.Column="2" x:Name="SpeedText"  Text="100%"
                                       Margin="0,6" FontSize="12" TextAlignment="Right"/>
                        </Grid>
                    </Grid>
                </StackPanel>
                <StackPanel x:Name="MetronomeTabPanel" Grid.Column="0" Grid.Row="1" Visibility="Collapsed">
                    <Grid Grid.Row="0" Margin="24,2,0,0">
                        <StackPanel Spacing="1">
                            <Grid>
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width="12"/>
                                    <ColumnDefinition Width="66"/>
                                    <ColumnDefinition Width="Auto"/>
                                    <ColumnDefinition Width="50"/>
                                    <ColumnDefinition Width="26"/>
                                    <ColumnDefinition Width="52"/>
                                    <ColumnDefinition Width="26"/>
                                    <ColumnDefinition Width="*"/>
                                </Grid.ColumnDefinitions>
                                <TextBlock Grid.Column="0"
                                           Text="i&amp;j&amp;k"
                                           VerticalAlignment="Center" FontSize="12"/>
                                <TextBlock Grid.Column="1"
                                           Text="MicrophoneオB,  速度, Kji.Jh"
                                           VerticalAlignment="Center" FontSize="12"/>
                                <TextBlock Grid.Column="3" x:Name="MetronomeStatusText" VerticalAlignment="Center" FontSize="12"/>
                                <TextBlock Grid.Column="4" Text="m; Tlk:" VerticalAlignment="Center" FontSize="12"
                                           Margin="4,0,0,0"/>
                                <TextBlock Grid.Column="5" Text="--.--" VerticalAlignment="Center" FontSize="12"/>
                            </Grid>
                            <StackPanel x:Name="MetronomeOptionsPanel">
                                <Grid Margin="-8,0,0,0">
                                    <Grid.ColumnDefinitions>
                                        <ColumnDefinition Width="26"/>
                                        <ColumnDefinition Width="0.5*"/>
                                        <ColumnDefinition Width="0.5*"/>
                                        <ColumnDefinition Width="0.35*"/>
                                        <ColumnDefinition Width="0.35*"/>
                                        <ColumnDefinition Width="0.35*"/>
                                        <ColumnDefinition Width="0.42*"/>
                                        <ColumnDefinition Width="0.42*"/>
                                        <ColumnDefinition Width="0.4*"/>
                                        <ColumnDefinition Width="0.8*"/>
                                        <ColumnDefinition Width="26"/>
                                        <ColumnDefinition Width="0.3*"/>
                                    </Grid.ColumnDefinitions>
                                    <Grid.RowDefinitions>
                                        <RowDefinition Height="26"/>
                                    </Grid.RowDefinitions>
                                    <TextBlock Grid.Column="0" Text="n" VerticalAlignment="Center" FontSize="12"/>
                                    <Button Grid.Column="1"
                                            x:Name="MetronomeDownbeatNowButton"
                                            Content="1拍目"
                                            FontSize="12"
                                            MinHeight="24" Height="26"
                                            Margin="0" Padding="0"
                                           />
                                    <CheckBox Grid.Column="2"
                                              x:Name="MetronomeSelfOnlyCheck"
                                              Content="聴のみ"
                                              FontSize="12"
                                              MinHeight="24" Height="26" Padding="2,0,2,0"
                                              Background="White"
                                              Margin="0"
                                             />
                                    <Button Grid.Column="3"
                                            x:Name="MetronomeAnalyzeButton"
                                            Content="解析"
                                            FontSize="12"
                                            MinHeight="24" Height="26" Padding="1"
                                            Margin="0"
                                           >
                                        <ToolTipService.ToolTip>
                                            再選択 (Ctrl + 目盛りStart + 等則同)
                                        </ToolTipService.ToolTip>
                                    </Button>
                                    <Button Grid.Column="4"
                                            x:Name="MetronomeResetAutoButton"
                                            Content="解析初"
                                            FontSize="12"
                                            MinHeight="24" Height="26" Padding="1"
                                            Margin="0"
                                           >
                                        <ToolTipService.ToolTip>
                                            等則同を削除
                                        </ToolTipService.ToolTip>
                                    </Button>
                                    <TextBlock Grid.Column="5" x:Name="MetronomeSelfOnlyHint"
                                               VerticalAlignment="Center" FontSize="12"/>
                                    <TextBlock Grid.Column="6" Text="l音:" VerticalAlignment="Center" FontSize="12"/>
                                    <TextBlock x:Name="MetronomeVolumeText" Grid.Column="7" VerticalAlignment="Center" FontSize="12"
                                               Padding="0"/>
                                    <Slider x:Name="MetronomeVolumeSlider"
                                            Grid.Column="8"
                                            Minimum="0" Maximum="100" Value="0"
                                            MinHeight="24" Height="26"
                                            Margin="0"
                                            Padding="0"
                                            VerticalAlignment="Center"
                                           >
                                        <ToolTipService.ToolTip>
                                            0 =&gt;べオ, !q = 25, Df W = 50 / /順!Nto 96dB
                                        </ToolTipService.ToolTip>
                                    </Slider>
                                </Grid>
                                <Grid Margin="4,0,0,0">
                                    <Grid.ColumnDefinitions>
                                        <ColumnDefinition Width="44"/>
                                        <ColumnDefinition Width="50"/>
                                        <ColumnDefinition Width="2"/>
                                        <ColumnDefinition Width="2"/>
                                        <ColumnDefinition Width="17"/>
                                        <ColumnDefinition Width="50"/>
                                        <ColumnDefinition Width="2"/>
                                        <ColumnDefinition Width="20"/>
                                        <ColumnDefinition Width="0.6*"/>
                                        <ColumnDefinition Width="0.4*"/>
                                        <ColumnDefinition Width="0.55*"/>
                                        <ColumnDefinition Width="28"/>
                                    </Grid.ColumnDefinitions>
                                    <TextBlock Grid.Column="0" Text="p/、Beat Map:"
                                               VerticalAlignment="Center" FontSize="12"/>
                                    <ComboBox Grid.Column="1"
                                              x:Name="MetronomeMeterCombo"
                                              Padding="2,1,4,0"
                                              FontSize="12" MinHeight="24" VerticalAlignment="Center"
                                              SelectedIndex="0"
                                             >
                                        <ComboBoxItem Content="2/4"/>
                                        <ComboBoxItem Content="3/4"/>
                                        <ComboBoxItem Content="4/4"/>
                                        <ComboBoxItem Content="6/8"/>
                                        <ComboBoxItem Content="12/8"/>
                                        <ComboBoxItem Content="3/8"/>
                                        <ToolTipService.ToolTip>
                                            1 の音符基準
                                        </ToolTipService.ToolTip>
                                    </ComboBox>
                                    <Viewbox Grid.Column="3" Width="12" Height="12" VerticalAlignment="Center">
                                        <TextBlock Text="&#x266A;" Foreground="Black"/>
                                    </Viewbox>
                                    <Button Grid.Column="4"
                                            Padding="0"
                                            Content="−"
                                            x:Name="__Button13"/>
                                    <NumberBox Grid.Column="5"
                                               x:Name="MetronomeStartBox"
                                               ApplyValueOnTextChanged="False"
                                               Minimum="0"
                                               Maximum="86400000"
                                               SpinButtonPlacementMode="Hidden"
                                              >
                                        <ToolTipService.ToolTip>
                                            星見常R門呉禍機13timeq Sng
                                        </ToolTipService.ToolTip>
                                    </NumberBox>
                                    <Button Grid.Column="6"
                                            Padding="0"
                                            Content="＋"
                                            x:Name="__Button14"/>
                                    <Button Grid.Column="7"
                                            Padding="0"
                                            Content="−"
                                            x:Name="__Button15">
                                        <ToolTipService.ToolTip>
                                            q 1 每[G
                                        </ToolTipService.ToolTip>
                                    </Button>
                                    <Button Grid.Column="8"
                                            Padding="0"
                                            Content="＋"
                                            x:Name="__Button16">
                                        <ToolTipService.ToolTip>
                                            q 1 速庫G/MyÅeP
                                        </ToolTipService.ToolTip>
                                    </Button>
                                    <Button Grid.Column="9"
                                            Padding="0"
                                            Content="½"
                                            x:Name="__Button17">
                                        <ToolTipService.ToolTip>
                                            q 2 速庫G/MyÅeP
                                        </ToolTipService.ToolTip>
                                    </Button>
                                    <Viewbox Grid.Column="11" Width="12" Height="12" VerticalAlignment="Center">
                                        <TextBlock Text="&#x266A;" Foreground="Black"/>
                                    </Viewbox>
                                </Grid>
                                <Grid Margin="4,0,0,0">
                                    <Grid.ColumnDefinitions>
                                        <ColumnDefinition Width="44"/>
                                        <ColumnDefinition Width="50"/>
                                        <ColumnDefinition Width="20"/>
                                        <ColumnDefinition Width="0.4*"/>
                                        <ColumnDefinition Width="0.6*"/>
                                        <ColumnDefinition Width="0.4*"/>
                                        <ColumnDefinition Width="0.4*"/>
                                        <ColumnDefinition Width="0.4*"/>
                                    </Grid.ColumnDefinitions>
                                    <TextBlock Grid.Column="0" Text="q BPM" VerticalAlignment="Center" FontSize="12"/>
                                    <NumberBox Grid.Column="1"
                                               x:Name="MetronomeBpmBox"
                                               ApplyValueOnTextChanged="False"
                                               Minimum="35"
                                               Maximum="250"
                                               SpinButtonPlacementMode="Hidden"
                                              />
                                    <Viewbox Grid.Column="2" Width="12" Height="12" VerticalAlignment="Center">
                                        <TextBlock Text="&#x266A;" Foreground="Black"/>
                                    </Viewbox>
                                    <Button Grid.Column="4"
                                            Padding="0"
                                            Content="×2"
                                            x:Name="__Button18"/>
                                    <Button Grid.Column="5"
                                            Padding="0"
                                            Content="½"
                                            x:Name="__Button19"/>
                                    <CheckBox Grid.Column="7"
                                              x:Name="MetronomeEnabledCheck"
                                              IsChecked="True"
                                              Padding="8,0,4,0"
                                              Background="#fff"
                                              BorderBrush="#13000000"
                                             />
                                </Grid>
                            </StackPanel>
                        </StackPanel>
                    </Grid>
                    <StackPanel Grid.Row="1" x:Name="MetronomeBeatPanel" Spacing="8" Margin="22,2,0,0"/>
                </StackPanel>
            <Border Grid.Column="1" Grid.Row="0" CornerRadius="2" Background="#FFB5B5B5"
                    Width="6" Height="36" VerticalAlignment="Top" HorizontalAlignment="Right"
                    Margin="0,18,2,0" Padding="2"/>
        </Grid>
        </Border>
        <Grid Grid.Column="0" Grid.Row="0" Grid.RowSpan="7" Background="#0E000000"
         />
    <Grid Grid.Column="0" Grid.Row="0"
         >
        <Grid.RowDefinitions>
            <RowDefinition Height="40"/>
            <RowDefinition Height="12"/>
            <RowDefinition Height="22"/>
            <RowDefinition Height="Auto"/>
        </Grid.RowDefinitions>
            <Grid Grid.Row="0" Grid.Column="0" Padding="5,5">
            <Grid.RowDefinitions>
                <RowDefinition Height="*"/>
                <RowDefinition Height="44"/>
            </Grid.RowDefinitions>
            <Grid Grid.Row="2" Canvas.ZIndex="1">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="400"/>
                    <ColumnDefinition Width="400"/>
                    <ColumnDefinition Width="2*"/>
                    <ColumnDefinition Width="400"/>
                </Grid.ColumnDefinitions>
                <Grid Grid.Column="0" Margin="0" Padding="4,0,0,12" HorizontalAlignment="Stretch">
                    <TextBlock 
                           FontSize="16" FontWeight="Bold" HorizontalAlignment="Left" VerticalAlignment="Bottom"/>
                </Grid>
                <Grid Grid.Column="3"  Margin="0" Padding="0,0,4,12" HorizontalAlignment="Stretch">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="*"/>
                        <ColumnDefinition Width="Auto"/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column="0" x:Name="FileNameText" FontSize="16" FontWeight="Bold" 
                               HorizontalAlignment="Right" VerticalAlignment="Bottom"
                               TextAlignment="Right" ToolTipService.ToolTip="現在⊌j帳㎈"
                               MaxWidth="370"
                               TextTrimming="CharacterEllipsisBefore"/>
                    <DropDownButton Grid.Column="1" Width="auto" Height="24" Margin="5,5" VerticalAlignment="Top">
                        <DropDownButton.Flyout>
                            <Flyout Placement="Top">
                                <StackPanel MinWidth="140" Spacing="2">
                                    <Button Content="ファイルを開く"
                                            HorizontalAlignment="Stretch"
                                            x:Name="__Button20"/>
                                    <Button Content="歌詞を読み込む"
                                            HorizontalAlignment="Stretch"
                                            x:Name="__Button21"/>
                                </StackPanel>
                            </Flyout>
                        </DropDownButton.Flyout>
                    </DropDownButton>
                </Grid>
            </Grid>
        </Grid>
    </Grid>
    <Grid Grid.Column="0" Grid.ColumnSpan="4" Grid.Row="1">
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width="0.75*"/>
                <ColumnDefinition Width="0.5*"/>
                <ColumnDefinition Width="*"/>
                <ColumnDefinition Width="0.5*"/>
                <ColumnDefinition Width="0.75*"/>
            </Grid.ColumnDefinitions>
            <local:ValueThumbSlider
                x:Name="PositionSlider" Grid.Column="0" Grid.ColumnSpan="5" VerticalAlignment="Stretch"
                            Minimum="0" StepFrequency="20"
                            LargeChange="1" SmallChange="0.02"
                            Background="Transparent"
                           />
            <TextBlock
                       HorizontalAlignment="Left" VerticalAlignment="Center" 
                       Margin="18,0"
                       x:Name="SongOfferStatusText" FontSize="10" FontWeight="Bold">
            <ToolTipService.ToolTip>
                黄色i指い・速
            </ToolTipService.ToolTip>
            </TextBlock>
            <TextBlock Grid.Row="2" Grid.Column="2" VerticalAlignment="Center" HorizontalAlignment="Center"
               Padding="18,0" FontSize="12" FontWeight="Bold" Foreground="Gray"
               x:Name="PositionText"/>
    </Grid>
    </Grid>

""";
}
