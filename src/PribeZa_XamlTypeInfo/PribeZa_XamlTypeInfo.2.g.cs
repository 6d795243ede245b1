#pragma warning disable 1591

namespace PribeZa.PribeZa_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private object Activate_39_CanvasControl()
        {
            return new global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl();
        }

        private object Activate_40_CanvasDevice()
        {
            return new global::Microsoft.Graphics.Canvas.CanvasDevice();
        }

        private object Activate_43_LyricsOutlineLayer()
        {
            return new global::PribeZa.LyricsOutlineLayer();
        }

        private object Activate_48_LSSS_Lyrics()
        {
            return new global::PribeZa.LSSS_Lyrics();
        }

        private object Activate_49_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.LineItem>();
        }

        private object Activate_50_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::PribeZa.LineItem>();
        }

        private object Activate_51_LineItem()
        {
            return new global::PribeZa.LineItem();
        }

        private object Activate_54_LSSS_Metronome()
        {
            return new global::PribeZa.LSSS_Metronome();
        }

        private object Activate_55_LSSS_MicLatencyDialog()
        {
            return new global::PribeZa.LSSS_MicLatencyDialog();
        }

        private object Activate_58_PerMilleToPercentConverter()
        {
            return new global::PribeZa.PerMilleToPercentConverter();
        }

        private object Activate_59_ValueThumbSlider()
        {
            return new global::PribeZa.ValueThumbSlider();
        }

        private object Activate_62_SelectorBar()
        {
            return new global::Microsoft.UI.Xaml.Controls.SelectorBar();
        }

        private object Activate_64_SelectorBarItem()
        {
            return new global::Microsoft.UI.Xaml.Controls.SelectorBarItem();
        }

        private object Activate_65_ItemContainer()
        {
            return new global::Microsoft.UI.Xaml.Controls.ItemContainer();
        }

        private object Activate_68_NumberBox()
        {
            return new global::Microsoft.UI.Xaml.Controls.NumberBox();
        }

        private object Activate_75_VolumeFaderMeter()
        {
            return new global::PribeZa.VolumeFaderMeter();
        }

        private object Activate_76_LSSS_Player()
        {
            return new global::PribeZa.LSSS_Player();
        }

        private object Activate_77_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.PlaylistItemViewModel>();
        }

        private object Activate_78_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::PribeZa.PlaylistItemViewModel>();
        }

        private object Activate_79_PlaylistItemViewModel()
        {
            return new global::PribeZa.PlaylistItemViewModel();
        }

        private object Activate_82_FaderPositionToDbConverter()
        {
            return new global::PribeZa.FaderPositionToDbConverter();
        }

        private object Activate_83_MemberWrapPanel()
        {
            return new global::PribeZa.MemberWrapPanel();
        }

        private object Activate_84_PhraseWrapPanel()
        {
            return new global::PribeZa.PhraseWrapPanel();
        }

        private object Activate_85_NetFlowHost()
        {
            return new global::PribeZa.NetFlowHost();
        }

        private object Activate_86_RoomMemberViewModel()
        {
            return new global::PribeZa.RoomMemberViewModel();
        }

        private object Activate_87_SendBar()
        {
            return new global::PribeZa.SendBar();
        }

        private object Activate_88_PanBar()
        {
            return new global::PribeZa.PanBar();
        }

        private object Activate_89_BadgeWrapPanel()
        {
            return new global::PribeZa.BadgeWrapPanel();
        }

        private object Activate_90_Expander()
        {
            return new global::Microsoft.UI.Xaml.Controls.Expander();
        }

        private object Activate_94_RoomMessageBanner()
        {
            return new global::PribeZa.RoomMessageBanner();
        }

        private object Activate_95_RoomMicFxStrip()
        {
            return new global::PribeZa.RoomMicFxStrip();
        }

        private object Activate_96_InfoBadge()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBadge();
        }

        private object Activate_97_InfoBadgeTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings();
        }

        private object Activate_98_TeachingTip()
        {
            return new global::Microsoft.UI.Xaml.Controls.TeachingTip();
        }

        private object Activate_104_TeachingTipTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings();
        }

        private object Activate_105_LSSS_Room()
        {
            return new global::PribeZa.LSSS_Room();
        }

        private object Activate_106_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel>();
        }

        private object Activate_107_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::PribeZa.RoomMemberViewModel>();
        }

        private object Activate_113_NetFlowSeries()
        {
            return new global::PribeZa.NetFlowSeries();
        }

        private object Activate_114_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel>();
        }

        private object Activate_115_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::PribeZa.RemoteDiagnosisFindingViewModel>();
        }

        private object Activate_116_RemoteDiagnosisFindingViewModel()
        {
            return new global::PribeZa.RemoteDiagnosisFindingViewModel();
        }

        private object Activate_117_LSSS_Ruler()
        {
            return new global::PribeZa.LSSS_Ruler();
        }

        private object Activate_118_NavigationView()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationView();
        }

        private object Activate_128_NavigationViewTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        }

        private object Activate_129_NavigationViewItem()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem();
        }

        private object Activate_131_BufferSizeToolTipConverter()
        {
            return new global::PribeZa.BufferSizeToolTipConverter();
        }

        private object Activate_133_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.AvatarLibraryRowVm>();
        }

        private object Activate_134_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::PribeZa.AvatarLibraryRowVm>();
        }

        private object Activate_136_LSSS_SfxPad()
        {
            return new global::PribeZa.LSSS_SfxPad();
        }

        private object Activate_137_TabView()
        {
            return new global::Microsoft.UI.Xaml.Controls.TabView();
        }

        private object Activate_140_TabViewItem()
        {
            return new global::Microsoft.UI.Xaml.Controls.TabViewItem();
        }

        private object Activate_142_TabViewItemTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings();
        }

        private object Activate_144_LSSS_SyncMonitor()
        {
            return new global::PribeZa.LSSS_SyncMonitor();
        }

        private object Activate_145_LSSS_Wizard()
        {
            return new global::PribeZa.LSSS_Wizard();
        }

        private object Activate_147_MainWindow()
        {
            return new global::PribeZa.MainWindow();
        }

        private object Activate_150_TreeViewNode()
        {
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }

        private void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }

        private void StaticInitializer_4_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }

        private void StaticInitializer_5_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }

        private void StaticInitializer_6_Byte()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(byte).TypeHandle);
        }

        private void StaticInitializer_9_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }

        private void StaticInitializer_11_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_13_LSSS_AsioIntervalWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_AsioIntervalWindow).TypeHandle);
        }

        private void StaticInitializer_15_LSSS_Credits()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Credits).TypeHandle);
        }

        private void StaticInitializer_16_LSSS_Debug()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Debug).TypeHandle);
        }

        private void StaticInitializer_17_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }

        private void StaticInitializer_20_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_21_InfoBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }

        private void StaticInitializer_22_InfoBarSeverity()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }

        private void StaticInitializer_23_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }

        private void StaticInitializer_25_ICommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }

        private void StaticInitializer_30_InfoBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_31_PersonPicture()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.PersonPicture).TypeHandle);
        }

        private void StaticInitializer_34_Contact()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.ApplicationModel.Contacts.Contact).TypeHandle);
        }

        private void StaticInitializer_35_PersonPictureTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_36_LSSS_Login()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Login).TypeHandle);
        }

        private void StaticInitializer_39_CanvasControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl).TypeHandle);
        }

        private void StaticInitializer_40_CanvasDevice()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Graphics.Canvas.CanvasDevice).TypeHandle);
        }

        private void StaticInitializer_43_LyricsOutlineLayer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LyricsOutlineLayer).TypeHandle);
        }

        private void StaticInitializer_48_LSSS_Lyrics()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Lyrics).TypeHandle);
        }

        private void StaticInitializer_49_ObservableCollection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.LineItem>).TypeHandle);
        }

        private void StaticInitializer_50_Collection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::PribeZa.LineItem>).TypeHandle);
        }

        private void StaticInitializer_51_LineItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LineItem).TypeHandle);
        }

        private void StaticInitializer_52_Nullable()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Nullable<double>).TypeHandle);
        }

        private void StaticInitializer_53_LyricsLook()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LyricsLook).TypeHandle);
        }

        private void StaticInitializer_54_LSSS_Metronome()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Metronome).TypeHandle);
        }

        private void StaticInitializer_55_LSSS_MicLatencyDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_MicLatencyDialog).TypeHandle);
        }

        private void StaticInitializer_58_PerMilleToPercentConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.PerMilleToPercentConverter).TypeHandle);
        }

        private void StaticInitializer_59_ValueThumbSlider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.ValueThumbSlider).TypeHandle);
        }

        private void StaticInitializer_61_ValueThumbKind()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.ValueThumbKind).TypeHandle);
        }

        private void StaticInitializer_62_SelectorBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.SelectorBar).TypeHandle);
        }

        private void StaticInitializer_63_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>).TypeHandle);
        }

        private void StaticInitializer_64_SelectorBarItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.SelectorBarItem).TypeHandle);
        }

        private void StaticInitializer_65_ItemContainer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer).TypeHandle);
        }

        private void StaticInitializer_68_NumberBox()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBox).TypeHandle);
        }

        private void StaticInitializer_69_NumberBoxSpinButtonPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode).TypeHandle);
        }

        private void StaticInitializer_70_INumberFormatter2()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2).TypeHandle);
        }

        private void StaticInitializer_74_NumberBoxValidationMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode).TypeHandle);
        }

        private void StaticInitializer_75_VolumeFaderMeter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.VolumeFaderMeter).TypeHandle);
        }

        private void StaticInitializer_76_LSSS_Player()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Player).TypeHandle);
        }

        private void StaticInitializer_77_ObservableCollection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.PlaylistItemViewModel>).TypeHandle);
        }

        private void StaticInitializer_78_Collection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::PribeZa.PlaylistItemViewModel>).TypeHandle);
        }

        private void StaticInitializer_79_PlaylistItemViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.PlaylistItemViewModel).TypeHandle);
        }

        private void StaticInitializer_81_HighlightState()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.PlaylistItemViewModel.HighlightState).TypeHandle);
        }

        private void StaticInitializer_82_FaderPositionToDbConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.FaderPositionToDbConverter).TypeHandle);
        }

        private void StaticInitializer_83_MemberWrapPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.MemberWrapPanel).TypeHandle);
        }

        private void StaticInitializer_84_PhraseWrapPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.PhraseWrapPanel).TypeHandle);
        }

        private void StaticInitializer_85_NetFlowHost()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.NetFlowHost).TypeHandle);
        }

        private void StaticInitializer_86_RoomMemberViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.RoomMemberViewModel).TypeHandle);
        }

        private void StaticInitializer_87_SendBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.SendBar).TypeHandle);
        }

        private void StaticInitializer_88_PanBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.PanBar).TypeHandle);
        }

        private void StaticInitializer_89_BadgeWrapPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.BadgeWrapPanel).TypeHandle);
        }

        private void StaticInitializer_90_Expander()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Expander).TypeHandle);
        }

        private void StaticInitializer_91_ExpandDirection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection).TypeHandle);
        }

        private void StaticInitializer_93_ExpanderTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_94_RoomMessageBanner()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.RoomMessageBanner).TypeHandle);
        }

        private void StaticInitializer_95_RoomMicFxStrip()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.RoomMicFxStrip).TypeHandle);
        }

        private void StaticInitializer_96_InfoBadge()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge).TypeHandle);
        }

        private void StaticInitializer_97_InfoBadgeTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_98_TeachingTip()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip).TypeHandle);
        }

        private void StaticInitializer_100_TeachingTipHeroContentPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode).TypeHandle);
        }

        private void StaticInitializer_101_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }

        private void StaticInitializer_102_TeachingTipPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode).TypeHandle);
        }

        private void StaticInitializer_103_TeachingTipTailVisibility()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility).TypeHandle);
        }

        private void StaticInitializer_104_TeachingTipTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_105_LSSS_Room()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Room).TypeHandle);
        }

        private void StaticInitializer_106_ObservableCollection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel>).TypeHandle);
        }

        private void StaticInitializer_107_Collection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::PribeZa.RoomMemberViewModel>).TypeHandle);
        }

        private void StaticInitializer_108_MemberNameLook()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.MemberNameLook).TypeHandle);
        }

        private void StaticInitializer_110_GridLength()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.GridLength).TypeHandle);
        }

        private void StaticInitializer_113_NetFlowSeries()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.NetFlowSeries).TypeHandle);
        }

        private void StaticInitializer_114_ObservableCollection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel>).TypeHandle);
        }

        private void StaticInitializer_115_Collection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::PribeZa.RemoteDiagnosisFindingViewModel>).TypeHandle);
        }

        private void StaticInitializer_116_RemoteDiagnosisFindingViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.RemoteDiagnosisFindingViewModel).TypeHandle);
        }

        private void StaticInitializer_117_LSSS_Ruler()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Ruler).TypeHandle);
        }

        private void StaticInitializer_118_NavigationView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationView).TypeHandle);
        }

        private void StaticInitializer_119_NavigationViewPaneDisplayMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode).TypeHandle);
        }

        private void StaticInitializer_120_NavigationViewBackButtonVisible()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible).TypeHandle);
        }

        private void StaticInitializer_121_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<object>).TypeHandle);
        }

        private void StaticInitializer_123_NavigationViewDisplayMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode).TypeHandle);
        }

        private void StaticInitializer_125_NavigationViewOverflowLabelMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode).TypeHandle);
        }

        private void StaticInitializer_126_NavigationViewSelectionFollowsFocus()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus).TypeHandle);
        }

        private void StaticInitializer_127_NavigationViewShoulderNavigationEnabled()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled).TypeHandle);
        }

        private void StaticInitializer_128_NavigationViewTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_129_NavigationViewItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem).TypeHandle);
        }

        private void StaticInitializer_130_NavigationViewItemBase()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase).TypeHandle);
        }

        private void StaticInitializer_131_BufferSizeToolTipConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.BufferSizeToolTipConverter).TypeHandle);
        }

        private void StaticInitializer_132_LSSS_Setting()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Setting).TypeHandle);
        }

        private void StaticInitializer_133_ObservableCollection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.AvatarLibraryRowVm>).TypeHandle);
        }

        private void StaticInitializer_134_Collection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::PribeZa.AvatarLibraryRowVm>).TypeHandle);
        }

        private void StaticInitializer_135_AvatarLibraryRowVm()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.AvatarLibraryRowVm).TypeHandle);
        }

        private void StaticInitializer_136_LSSS_SfxPad()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_SfxPad).TypeHandle);
        }

        private void StaticInitializer_137_TabView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabView).TypeHandle);
        }

        private void StaticInitializer_138_TabViewCloseButtonOverlayMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode).TypeHandle);
        }

        private void StaticInitializer_139_TabViewWidthMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode).TypeHandle);
        }

        private void StaticInitializer_140_TabViewItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem).TypeHandle);
        }

        private void StaticInitializer_142_TabViewItemTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_143_LSSS_Stastics()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Stastics).TypeHandle);
        }

        private void StaticInitializer_144_LSSS_SyncMonitor()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_SyncMonitor).TypeHandle);
        }

        private void StaticInitializer_145_LSSS_Wizard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_Wizard).TypeHandle);
        }

        private void StaticInitializer_146_LSSS_World()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.LSSS_World).TypeHandle);
        }

        private void StaticInitializer_147_MainWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::PribeZa.MainWindow).TypeHandle);
        }

        private void StaticInitializer_148_CornerRadius()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }

        private void StaticInitializer_150_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }

        private void StaticInitializer_151_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }

        private void MapAdd_0_XamlControlsResources(global::System.Object instance, global::System.Object key, global::System.Object item)
        {
            ((global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object>)instance).Add(key, item);
        }

        private void VectorAdd_49_ObservableCollection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.LineItem>)instance).Add((global::PribeZa.LineItem)item);
        }
    }
}

#pragma warning restore 1591
