#pragma warning disable 1591

namespace PribeZa.PribeZa_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private object get_91_NumberBox_ValidationMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).ValidationMode;
        }
        private void set_91_NumberBox_ValidationMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).ValidationMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode)Value;
        }
        private object get_92_VolumeFaderMeter_Level(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).Level;
        }
        private void set_92_VolumeFaderMeter_Level(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).Level = (global::System.Double)Value;
        }
        private object get_93_VolumeFaderMeter_LevelR(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).LevelR;
        }
        private void set_93_VolumeFaderMeter_LevelR(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).LevelR = (global::System.Double)Value;
        }
        private object get_94_VolumeFaderMeter_IsStereo(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).IsStereo;
        }
        private void set_94_VolumeFaderMeter_IsStereo(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).IsStereo = (global::System.Boolean)Value;
        }
        private object get_95_VolumeFaderMeter_Volume(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).Volume;
        }
        private void set_95_VolumeFaderMeter_Volume(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).Volume = (global::System.Double)Value;
        }
        private object get_96_VolumeFaderMeter_SecondaryLevel(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).SecondaryLevel;
        }
        private void set_96_VolumeFaderMeter_SecondaryLevel(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).SecondaryLevel = (global::System.Double)Value;
        }
        private object get_97_VolumeFaderMeter_SecondaryVolume(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).SecondaryVolume;
        }
        private void set_97_VolumeFaderMeter_SecondaryVolume(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).SecondaryVolume = (global::System.Double)Value;
        }
        private object get_98_VolumeFaderMeter_IsDual(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).IsDual;
        }
        private void set_98_VolumeFaderMeter_IsDual(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).IsDual = (global::System.Boolean)Value;
        }
        private object get_99_VolumeFaderMeter_IsSecondaryEnabled(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).IsSecondaryEnabled;
        }
        private void set_99_VolumeFaderMeter_IsSecondaryEnabled(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).IsSecondaryEnabled = (global::System.Boolean)Value;
        }
        private object get_100_VolumeFaderMeter_SecondaryToolTip(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).SecondaryToolTip;
        }
        private void set_100_VolumeFaderMeter_SecondaryToolTip(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).SecondaryToolTip = Value;
        }
        private object get_101_VolumeFaderMeter_ShowFader(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).ShowFader;
        }
        private void set_101_VolumeFaderMeter_ShowFader(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).ShowFader = (global::System.Boolean)Value;
        }
        private object get_102_VolumeFaderMeter_ShowTicks(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).ShowTicks;
        }
        private void set_102_VolumeFaderMeter_ShowTicks(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).ShowTicks = (global::System.Boolean)Value;
        }
        private object get_103_VolumeFaderMeter_ShowDbText(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).ShowDbText;
        }
        private void set_103_VolumeFaderMeter_ShowDbText(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).ShowDbText = (global::System.Boolean)Value;
        }
        private object get_104_VolumeFaderMeter_MeterHeight(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).MeterHeight;
        }
        private void set_104_VolumeFaderMeter_MeterHeight(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).MeterHeight = (global::System.Double)Value;
        }
        private object get_105_VolumeFaderMeter_IsVertical(object instance)
        {
            return ((global::PribeZa.VolumeFaderMeter)instance).IsVertical;
        }
        private void set_105_VolumeFaderMeter_IsVertical(object instance, object Value)
        {
            ((global::PribeZa.VolumeFaderMeter)instance).IsVertical = (global::System.Boolean)Value;
        }
        private object get_106_LSSS_Player_PlaylistItems(object instance)
        {
            return ((global::PribeZa.LSSS_Player)instance).PlaylistItems;
        }
        private object get_107_PlaylistItemViewModel_FilePath(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).FilePath;
        }
        private void set_107_PlaylistItemViewModel_FilePath(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).FilePath = (global::System.String)Value;
        }
        private object get_108_PlaylistItemViewModel_DisplayName(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).DisplayName;
        }
        private object get_109_PlaylistItemViewModel_SongTitle(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).SongTitle;
        }
        private void set_109_PlaylistItemViewModel_SongTitle(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).SongTitle = (global::System.String)Value;
        }
        private object get_110_PlaylistItemViewModel_NameTooltip(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).NameTooltip;
        }
        private object get_111_PlaylistItemViewModel_RowColor(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).RowColor;
        }
        private void set_111_PlaylistItemViewModel_RowColor(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).RowColor = (global::System.String)Value;
        }
        private object get_112_PlaylistItemViewModel_PlannedSec(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).PlannedSec;
        }
        private void set_112_PlaylistItemViewModel_PlannedSec(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).PlannedSec = (global::System.Int32)Value;
        }
        private object get_113_PlaylistItemViewModel_IsLooping(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).IsLooping;
        }
        private void set_113_PlaylistItemViewModel_IsLooping(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).IsLooping = (global::System.Boolean)Value;
        }
        private object get_114_PlaylistItemViewModel_DurationSec(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).DurationSec;
        }
        private void set_114_PlaylistItemViewModel_DurationSec(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).DurationSec = (global::System.Int32)Value;
        }
        private object get_115_PlaylistItemViewModel_DurationText(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).DurationText;
        }
        private object get_116_PlaylistItemViewModel_LoopIconVisibility(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).LoopIconVisibility;
        }
        private object get_117_PlaylistItemViewModel_DurationTooltip(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).DurationTooltip;
        }
        private object get_118_PlaylistItemViewModel_IsMissing(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).IsMissing;
        }
        private object get_119_PlaylistItemViewModel_Highlight(object instance)
        {
            return ((global::PribeZa.PlaylistItemViewModel)instance).Highlight;
        }
        private void set_119_PlaylistItemViewModel_Highlight(object instance, object Value)
        {
            ((global::PribeZa.PlaylistItemViewModel)instance).Highlight = (global::PribeZa.PlaylistItemViewModel.HighlightState)Value;
        }
        private object get_120_MemberWrapPanel_ItemWidth(object instance)
        {
            return ((global::PribeZa.MemberWrapPanel)instance).ItemWidth;
        }
        private void set_120_MemberWrapPanel_ItemWidth(object instance, object Value)
        {
            ((global::PribeZa.MemberWrapPanel)instance).ItemWidth = (global::System.Double)Value;
        }
        private object get_121_MemberWrapPanel_Columns(object instance)
        {
            return ((global::PribeZa.MemberWrapPanel)instance).Columns;
        }
        private object get_122_NetFlowHost_Member(object instance)
        {
            return ((global::PribeZa.NetFlowHost)instance).Member;
        }
        private void set_122_NetFlowHost_Member(object instance, object Value)
        {
            ((global::PribeZa.NetFlowHost)instance).Member = (global::PribeZa.RoomMemberViewModel)Value;
        }
        private object get_123_NetFlowHost_Compact(object instance)
        {
            return ((global::PribeZa.NetFlowHost)instance).Compact;
        }
        private void set_123_NetFlowHost_Compact(object instance, object Value)
        {
            ((global::PribeZa.NetFlowHost)instance).Compact = (global::System.Boolean)Value;
        }
        private object get_124_SendBar_Send(object instance)
        {
            return ((global::PribeZa.SendBar)instance).Send;
        }
        private void set_124_SendBar_Send(object instance, object Value)
        {
            ((global::PribeZa.SendBar)instance).Send = (global::System.Double)Value;
        }
        private object get_125_SendBar_ReverbEnabled(object instance)
        {
            return ((global::PribeZa.SendBar)instance).ReverbEnabled;
        }
        private void set_125_SendBar_ReverbEnabled(object instance, object Value)
        {
            ((global::PribeZa.SendBar)instance).ReverbEnabled = (global::System.Boolean)Value;
        }
        private void set_126_SendBar_LabelToolTip(object instance, object Value)
        {
            ((global::PribeZa.SendBar)instance).LabelToolTip = (global::System.String)Value;
        }
        private object get_127_PanBar_Pan(object instance)
        {
            return ((global::PribeZa.PanBar)instance).Pan;
        }
        private void set_127_PanBar_Pan(object instance, object Value)
        {
            ((global::PribeZa.PanBar)instance).Pan = (global::System.Double)Value;
        }
        private object get_128_BadgeWrapPanel_LeftAligned(object instance)
        {
            return ((global::PribeZa.BadgeWrapPanel)instance).LeftAligned;
        }
        private void set_128_BadgeWrapPanel_LeftAligned(object instance, object Value)
        {
            ((global::PribeZa.BadgeWrapPanel)instance).LeftAligned = (global::System.Boolean)Value;
        }
        private object get_129_BadgeWrapPanel_SingleRow(object instance)
        {
            return ((global::PribeZa.BadgeWrapPanel)instance).SingleRow;
        }
        private void set_129_BadgeWrapPanel_SingleRow(object instance, object Value)
        {
            ((global::PribeZa.BadgeWrapPanel)instance).SingleRow = (global::System.Boolean)Value;
        }
        private object get_130_Expander_Header(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).Header;
        }
        private void set_130_Expander_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).Header = (global::System.Object)Value;
        }
        private object get_131_Expander_IsExpanded(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).IsExpanded;
        }
        private void set_131_Expander_IsExpanded(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).IsExpanded = (global::System.Boolean)Value;
        }
        private object get_132_Expander_ExpandDirection(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).ExpandDirection;
        }
        private void set_132_Expander_ExpandDirection(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).ExpandDirection = (global::Microsoft.UI.Xaml.Controls.ExpandDirection)Value;
        }
        private object get_133_Expander_HeaderTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplate;
        }
        private void set_133_Expander_HeaderTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_134_Expander_HeaderTemplateSelector(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplateSelector;
        }
        private void set_134_Expander_HeaderTemplateSelector(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }
        private object get_135_Expander_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).TemplateSettings;
        }
        private object get_136_RoomMessageBanner_MessageText(object instance)
        {
            return ((global::PribeZa.RoomMessageBanner)instance).MessageText;
        }
        private void set_136_RoomMessageBanner_MessageText(object instance, object Value)
        {
            ((global::PribeZa.RoomMessageBanner)instance).MessageText = (global::System.String)Value;
        }
        private object get_137_RoomMessageBanner_MessageColor(object instance)
        {
            return ((global::PribeZa.RoomMessageBanner)instance).MessageColor;
        }
        private void set_137_RoomMessageBanner_MessageColor(object instance, object Value)
        {
            ((global::PribeZa.RoomMessageBanner)instance).MessageColor = (global::System.String)Value;
        }
        private object get_138_RoomMicFxStrip_BodyHeight(object instance)
        {
            return ((global::PribeZa.RoomMicFxStrip)instance).BodyHeight;
        }
        private object get_139_InfoBadge_IconSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).IconSource;
        }
        private void set_139_InfoBadge_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_140_InfoBadge_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).TemplateSettings;
        }
        private object get_141_InfoBadge_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).Value;
        }
        private void set_141_InfoBadge_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).Value = (global::System.Int32)Value;
        }
        private object get_142_TeachingTip_Target(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Target;
        }
        private void set_142_TeachingTip_Target(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Target = (global::Microsoft.UI.Xaml.FrameworkElement)Value;
        }
        private object get_143_TeachingTip_Title(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Title;
        }
        private void set_143_TeachingTip_Title(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Title = (global::System.String)Value;
        }
        private object get_144_TeachingTip_IsLightDismissEnabled(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsLightDismissEnabled;
        }
        private void set_144_TeachingTip_IsLightDismissEnabled(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsLightDismissEnabled = (global::System.Boolean)Value;
        }
        private object get_145_TeachingTip_ActionButtonContent(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonContent;
        }
        private void set_145_TeachingTip_ActionButtonContent(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonContent = (global::System.Object)Value;
        }
        private object get_146_TeachingTip_ActionButtonStyle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonStyle;
        }
        private void set_146_TeachingTip_ActionButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_147_TeachingTip_CloseButtonContent(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonContent;
        }
        private void set_147_TeachingTip_CloseButtonContent(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonContent = (global::System.Object)Value;
        }
        private object get_148_TeachingTip_ActionButtonCommand(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommand;
        }
        private void set_148_TeachingTip_ActionButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_149_TeachingTip_ActionButtonCommandParameter(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommandParameter;
        }
        private void set_149_TeachingTip_ActionButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommandParameter = (global::System.Object)Value;
        }
        private object get_150_TeachingTip_CloseButtonCommand(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommand;
        }
        private void set_150_TeachingTip_CloseButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_151_TeachingTip_CloseButtonCommandParameter(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommandParameter;
        }
        private void set_151_TeachingTip_CloseButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommandParameter = (global::System.Object)Value;
        }
        private object get_152_TeachingTip_CloseButtonStyle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonStyle;
        }
        private void set_152_TeachingTip_CloseButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_153_TeachingTip_HeroContent(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContent;
        }
        private void set_153_TeachingTip_HeroContent(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContent = (global::Microsoft.UI.Xaml.UIElement)Value;
        }
        private object get_154_TeachingTip_HeroContentPlacement(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContentPlacement;
        }
        private void set_154_TeachingTip_HeroContentPlacement(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContentPlacement = (global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode)Value;
        }
        private object get_155_TeachingTip_IconSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IconSource;
        }
        private void set_155_TeachingTip_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_156_TeachingTip_IsOpen(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsOpen;
        }
        private void set_156_TeachingTip_IsOpen(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsOpen = (global::System.Boolean)Value;
        }
        private object get_157_TeachingTip_PlacementMargin(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PlacementMargin;
        }
        private void set_157_TeachingTip_PlacementMargin(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PlacementMargin = (global::Microsoft.UI.Xaml.Thickness)Value;
        }
        private object get_158_TeachingTip_PreferredPlacement(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PreferredPlacement;
        }
        private void set_158_TeachingTip_PreferredPlacement(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PreferredPlacement = (global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode)Value;
        }
        private object get_159_TeachingTip_ShouldConstrainToRootBounds(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ShouldConstrainToRootBounds;
        }
        private void set_159_TeachingTip_ShouldConstrainToRootBounds(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ShouldConstrainToRootBounds = (global::System.Boolean)Value;
        }
        private object get_160_TeachingTip_Subtitle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Subtitle;
        }
        private void set_160_TeachingTip_Subtitle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Subtitle = (global::System.String)Value;
        }
        private object get_161_TeachingTip_TailVisibility(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TailVisibility;
        }
        private void set_161_TeachingTip_TailVisibility(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TailVisibility = (global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility)Value;
        }
        private object get_162_TeachingTip_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TemplateSettings;
        }
        private object get_163_LSSS_Room_Members(object instance)
        {
            return ((global::PribeZa.LSSS_Room)instance).Members;
        }
        private object get_164_RoomMemberViewModel_IsDummy(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IsDummy;
        }
        private void set_164_RoomMemberViewModel_IsDummy(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).IsDummy = (global::System.Boolean)Value;
        }
        private object get_165_RoomMemberViewModel_IsSelf(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IsSelf;
        }
        private void set_165_RoomMemberViewModel_IsSelf(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).IsSelf = (global::System.Boolean)Value;
        }
        private object get_166_RoomMemberViewModel_NameLook(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NameLook;
        }
        private object get_167_RoomMemberViewModel_SelfOnlyVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SelfOnlyVisibility;
        }
        private object get_168_RoomMemberViewModel_PeerOnlyVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).PeerOnlyVisibility;
        }
        private object get_169_RoomMemberViewModel_IndividualFxVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IndividualFxVisibility;
        }
        private object get_170_RoomMemberViewModel_SingleVolumeVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SingleVolumeVisibility;
        }
        private object get_171_RoomMemberViewModel_SeparateVolumeVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SeparateVolumeVisibility;
        }
        private object get_172_RoomMemberViewModel_VolumePanelVerticalAlignment(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).VolumePanelVerticalAlignment;
        }
        private object get_173_RoomMemberViewModel_CardPadding(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).CardPadding;
        }
        private object get_174_RoomMemberViewModel_AvatarSize(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).AvatarSize;
        }
        private object get_175_RoomMemberViewModel_AvatarColumnWidth(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).AvatarColumnWidth;
        }
        private object get_176_RoomMemberViewModel_NameColumnWidth(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NameColumnWidth;
        }
        private object get_177_RoomMemberViewModel_NameColumnSpan(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NameColumnSpan;
        }
        private object get_178_RoomMemberViewModel_NameMaxLines(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NameMaxLines;
        }
        private object get_179_RoomMemberViewModel_BadgesSingleRow(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).BadgesSingleRow;
        }
        private object get_180_RoomMemberViewModel_MuteIconSize(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).MuteIconSize;
        }
        private object get_181_RoomMemberViewModel_SelfMuteGlyphSize(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SelfMuteGlyphSize;
        }
        private object get_182_RoomMemberViewModel_MuteGridRow(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).MuteGridRow;
        }
        private object get_183_RoomMemberViewModel_MuteGridColumn(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).MuteGridColumn;
        }
        private object get_184_RoomMemberViewModel_GainGridRow(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).GainGridRow;
        }
        private object get_185_RoomMemberViewModel_GainGridColumn(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).GainGridColumn;
        }
        private object get_186_RoomMemberViewModel_GainGridColumnSpan(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).GainGridColumnSpan;
        }
        private object get_187_RoomMemberViewModel_CardMeterHeight(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).CardMeterHeight;
        }
        private object get_188_RoomMemberViewModel_ShowFaderTicks(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).ShowFaderTicks;
        }
        private object get_189_RoomMemberViewModel_CommBarsVisibility(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).CommBarsVisibility;
        }
        private object get_190_RoomMemberViewModel_NetFlowCompact(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NetFlowCompact;
        }
        private object get_191_RoomMemberViewModel_NetFlowMargin(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NetFlowMargin;
        }
        private object get_192_RoomMemberViewModel_NetFlowHeight(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).NetFlowHeight;
        }
        private object get_193_RoomMemberViewModel_SyncButtonHeight(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncButtonHeight;
        }
        private object get_194_RoomMemberViewModel_SyncStackOrientation(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncStackOrientation;
        }
        private object get_195_RoomMemberViewModel_SyncStackSpacing(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncStackSpacing;
        }
        private object get_196_RoomMemberViewModel_SyncCorrectionOrientation(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionOrientation;
        }
        private object get_197_RoomMemberViewModel_SyncCorrectionWidth(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionWidth;
        }
        private object get_198_RoomMemberViewModel_SyncCorrectionLabelFontSize(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionLabelFontSize;
        }
        private object get_199_RoomMemberViewModel_SyncCorrectionValueFontSize(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionValueFontSize;
        }
        private object get_200_RoomMemberViewModel_SyncCorrectionLabelLineHeight(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionLabelLineHeight;
        }
        private object get_201_RoomMemberViewModel_SyncCorrectionValueLineHeight(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionValueLineHeight;
        }
        private object get_202_RoomMemberViewModel_SyncCorrectionUnitMargin(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SyncCorrectionUnitMargin;
        }
        private object get_203_RoomMemberViewModel_SelfMonitorGlyph(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).SelfMonitorGlyph;
        }
        private void set_203_RoomMemberViewModel_SelfMonitorGlyph(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).SelfMonitorGlyph = (global::System.String)Value;
        }
        private object get_204_RoomMemberViewModel_Name(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).Name;
        }
        private void set_204_RoomMemberViewModel_Name(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).Name = (global::System.String)Value;
        }
        private object get_205_RoomMemberViewModel_UserId(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).UserId;
        }
        private void set_205_RoomMemberViewModel_UserId(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).UserId = (global::System.String)Value;
        }
        private object get_206_RoomMemberViewModel_FigureUrl(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).FigureUrl;
        }
        private void set_206_RoomMemberViewModel_FigureUrl(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).FigureUrl = (global::System.String)Value;
        }
        private object get_207_RoomMemberViewModel_IconUrl(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IconUrl;
        }
        private object get_208_RoomMemberViewModel_AvatarSource(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).AvatarSource;
        }
        private object get_209_RoomMemberViewModel_AvatarBackground(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).AvatarBackground;
        }
        private object get_210_RoomMemberViewModel_IsMuted(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IsMuted;
        }
        private void set_210_RoomMemberViewModel_IsMuted(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).IsMuted = (global::System.Boolean)Value;
        }
        private object get_211_RoomMemberViewModel_IsUnmuted(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).IsUnmuted;
        }
        private object get_212_RoomMemberViewModel_MuteIcon(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).MuteIcon;
        }
        private object get_213_RoomMemberViewModel_Volume(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).Volume;
        }
        private void set_213_RoomMemberViewModel_Volume(object instance, object Value)
        {
            ((global::PribeZa.RoomMemberViewModel)instance).Volume = (global::System.Double)Value;
        }
        private object get_214_RoomMemberViewModel_BroadcastVolume(object instance)
        {
            return ((global::PribeZa.RoomMemberViewModel)instance).BroadcastVolume;
        }
    }
}

#pragma warning restore 1591
