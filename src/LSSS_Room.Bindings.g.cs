namespace PribeZa;

// What the XAML compiler would generate for the member card template (obj31): its element fields,
// constructor, change tracking and the binding setters of the page.
partial class LSSS_Room
{
    private partial class LSSS_Room_obj31_Bindings
    {
        private global::PribeZa.RoomMemberViewModel dataRoot = null!;
        private bool initialized = false;
        private const int NOT_PHASED = (1 << 31);
        private const int DATA_CHANGED = (1 << 30);
        private bool removedDataContextHandler = false;
        private global::System.WeakReference obj31 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj32 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj33 = null!;
        private global::Microsoft.UI.Xaml.Controls.CheckBox obj34 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj34Click = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj35 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj36 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj37 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj38 = null!;
        private global::PribeZa.VolumeFaderMeter obj39 = null!;
        private global::System.EventHandler<double> obj39VolumeChangedByUser = null!;
        private global::PribeZa.VolumeFaderMeter obj40 = null!;
        private global::System.EventHandler<double> obj40VolumeChangedByUser = null!;
        private global::System.EventHandler<double> obj40SecondaryVolumeChangedByUser = null!;
        private global::PribeZa.VolumeFaderMeter obj41 = null!;
        private global::System.EventHandler<double> obj41VolumeChangedByUser = null!;
        private global::PribeZa.VolumeFaderMeter obj42 = null!;
        private global::System.EventHandler<double> obj42VolumeChangedByUser = null!;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj43 = null!;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj44 = null!;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj46 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj47 = null!;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj48 = null!;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj49 = null!;
        private global::Microsoft.UI.Xaml.Controls.Button obj50 = null!;
        private global::Microsoft.UI.Xaml.Controls.Button obj51 = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyout obj52 = null!;
        private global::System.EventHandler<object> obj52Opening = null!;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem obj53 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj53Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj54 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj54Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj55 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj55Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj56 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj56Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj57 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj57Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj58 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj58Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator obj59 = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem obj60 = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj61 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj61Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj62 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj62Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj63 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj63Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj64 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj64Click = null!;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyout obj65 = null!;
        private global::System.EventHandler<object> obj65Opening = null!;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj66 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj66Click = null!;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj67 = null!;
        private global::Microsoft.UI.Xaml.Controls.ToolTip obj68 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj68Opened = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj69 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj70 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj71 = null!;
        private global::Microsoft.UI.Xaml.Controls.ToolTip obj72 = null!;
        private global::Microsoft.UI.Xaml.Controls.Button obj73 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj73Click = null!;
        private global::Microsoft.UI.Xaml.Input.PointerEventHandler obj73PointerEntered = null!;
        private global::Microsoft.UI.Xaml.Input.PointerEventHandler obj73PointerExited = null!;
        private global::Microsoft.UI.Xaml.Controls.Button obj74 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj74Click = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj75 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj76 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj77 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj78 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj79 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj80 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj81 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj82 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj83 = null!;
        private global::PribeZa.NetFlowHost obj84 = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj85 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj86 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj87 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj88 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj89 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj90 = null!;
        private global::Microsoft.UI.Xaml.Controls.FontIcon obj91 = null!;
        private global::Microsoft.UI.Xaml.Controls.FontIcon obj92 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj93 = null!;
        private global::PribeZa.VolumeFaderMeter obj94 = null!;
        private global::System.EventHandler<double> obj94VolumeChangedByUser = null!;
        private global::PribeZa.VolumeFaderMeter obj95 = null!;
        private global::System.EventHandler<double> obj95VolumeChangedByUser = null!;
        private global::System.EventHandler<double> obj95SecondaryVolumeChangedByUser = null!;
        private global::Microsoft.UI.Xaml.Controls.Grid obj96 = null!;
        private global::Microsoft.UI.Xaml.SizeChangedEventHandler obj96SizeChanged = null!;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj97 = null!;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj98 = null!;
        private global::PribeZa.SendBar obj99 = null!;
        private global::System.EventHandler<double> obj99SendChangedByUser = null!;
        private global::System.EventHandler<bool> obj99EnabledChangedByUser = null!;
        private global::PribeZa.PanBar obj100 = null!;
        private global::System.EventHandler<double> obj100PanChangedByUser = null!;
        private global::Microsoft.UI.Xaml.Controls.Button obj101 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj101Click = null!;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj102 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj102Click = null!;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj103 = null!;
        private global::Microsoft.UI.Xaml.RoutedEventHandler obj103Click = null!;
        private global::Microsoft.UI.Xaml.Controls.FontIcon obj104 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj105 = null!;
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon obj106 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj107 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj108 = null!;
        private global::PribeZa.BadgeWrapPanel obj109 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj110 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj111 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj112 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj113 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj114 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj115 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj116 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj117 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj118 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj119 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj120 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj121 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj122 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj123 = null!;
        private global::Microsoft.UI.Xaml.Controls.Border obj124 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj125 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj126 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj127 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj128 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj129 = null!;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj130 = null!;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse obj131 = null!;
        private global::Microsoft.UI.Xaml.Controls.PersonPicture obj132 = null!;
        private LSSS_Room_obj31_BindingsTracking bindingsTracking;

        public LSSS_Room_obj31_Bindings()
        {
            bindingsTracking = new LSSS_Room_obj31_BindingsTracking(this);
        }

        private void UpdateTwoWay_95_SecondaryVolume()
        {
            if (this.initialized && this.dataRoot != null)
            {
                this.dataRoot.BroadcastVolume = obj95.SecondaryVolume;
            }
        }
        private void UpdateTwoWay_102_IsChecked()
        {
            if (this.initialized && this.dataRoot != null)
            {
                this.dataRoot.IsMuted = (bool)obj102.IsChecked;
            }
        }
        private void UpdateTwoWay_103_IsChecked()
        {
            if (this.initialized && this.dataRoot != null)
            {
                this.dataRoot.IsMuted = (bool)obj103.IsChecked;
            }
        }

        private partial class LSSS_Room_obj31_BindingsTracking
        {
            private global::System.WeakReference<LSSS_Room_obj31_Bindings>? weakRefToBindingObj;
            private global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage? cache_MuteIcon = null;
            private long tokenDPC_MuteIcon_UriSource = 0;
            private global::PribeZa.MemberNameLook? cache_NameLook = null;

            public LSSS_Room_obj31_BindingsTracking(LSSS_Room_obj31_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<LSSS_Room_obj31_Bindings>(obj);
            }

            public LSSS_Room_obj31_Bindings TryGetBindingObject()
            {
                LSSS_Room_obj31_Bindings bindingObj = null!;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObj!);
                    if (bindingObj == null)
                    {
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObj!;
            }

            public void ReleaseAllListeners()
            {
                UpdateChildListeners_(null!);
                UpdateChildListeners_MuteIcon(null!);
                UpdateChildListeners_NameLook(null!);
            }

            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                LSSS_Room_obj31_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string? propName = e.PropertyName;
                    global::PribeZa.RoomMemberViewModel? obj = sender as global::PribeZa.RoomMemberViewModel;
                    if (obj == null) return;
                    if (string.IsNullOrEmpty(propName))
                    {
                        bindings.Update_(obj, DATA_CHANGED);
                        return;
                    }
                    switch (propName)
                    {
                        case "CardPadding": bindings.Update_CardPadding((global::Microsoft.UI.Xaml.Thickness) obj.CardPadding, DATA_CHANGED); break;
                        case "TailVisibility": bindings.Update_TailVisibility((global::Microsoft.UI.Xaml.Visibility) obj.TailVisibility, DATA_CHANGED); break;
                        case "BgmVolumeSectionVisibility": bindings.Update_BgmVolumeSectionVisibility((global::Microsoft.UI.Xaml.Visibility) obj.BgmVolumeSectionVisibility, DATA_CHANGED); break;
                        case "BgmVolumeLinked": bindings.Update_BgmVolumeLinked((bool) obj.BgmVolumeLinked, DATA_CHANGED); break;
                        case "LocalBgmNoticeVisibility": bindings.Update_LocalBgmNoticeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.LocalBgmNoticeVisibility, DATA_CHANGED); break;
                        case "SelfBgmRowVisibility": bindings.Update_SelfBgmRowVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SelfBgmRowVisibility, DATA_CHANGED); break;
                        case "SelfAppRowVisibility": bindings.Update_SelfAppRowVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SelfAppRowVisibility, DATA_CHANGED); break;
                        case "SingleVolumeVisibility": bindings.Update_SingleVolumeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SingleVolumeVisibility, DATA_CHANGED); break;
                        case "IsBgmVolumeEditable": bindings.Update_IsBgmVolumeEditable((bool) obj.IsBgmVolumeEditable, DATA_CHANGED); break;
                        case "CardMeterHeight": bindings.Update_CardMeterHeight((double) obj.CardMeterHeight, DATA_CHANGED); break;
                        case "ShowFaderTicks": bindings.Update_ShowFaderTicks((bool) obj.ShowFaderTicks, DATA_CHANGED); break;
                        case "IsBgmStereoLevel": bindings.Update_IsBgmStereoLevel((bool) obj.IsBgmStereoLevel, DATA_CHANGED); break;
                        case "BgmMeterLevelTop": bindings.Update_BgmMeterLevelTop((double) obj.BgmMeterLevelTop, DATA_CHANGED); break;
                        case "BgmMeterLevelR": bindings.Update_BgmMeterLevelR((double) obj.BgmMeterLevelR, DATA_CHANGED); break;
                        case "BgmVolume": bindings.Update_BgmVolume((double) obj.BgmVolume, DATA_CHANGED); break;
                        case "SeparateVolumeVisibility": bindings.Update_SeparateVolumeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SeparateVolumeVisibility, DATA_CHANGED); break;
                        case "BgmLevel": bindings.Update_BgmLevel((double) obj.BgmLevel, DATA_CHANGED); break;
                        case "BgmBroadcastLevel": bindings.Update_BgmBroadcastLevel((double) obj.BgmBroadcastLevel, DATA_CHANGED); break;
                        case "BgmBroadcastVolume": bindings.Update_BgmBroadcastVolume((double) obj.BgmBroadcastVolume, DATA_CHANGED); break;
                        case "IsBgmBroadcastEditable": bindings.Update_IsBgmBroadcastEditable((bool) obj.IsBgmBroadcastEditable, DATA_CHANGED); break;
                        case "BgmBroadcastLaneToolTip": bindings.Update_BgmBroadcastLaneToolTip((string) obj.BgmBroadcastLaneToolTip, DATA_CHANGED); break;
                        case "SelfAppLevel": bindings.Update_SelfAppLevel((double) obj.SelfAppLevel, DATA_CHANGED); break;
                        case "SelfAppLevelR": bindings.Update_SelfAppLevelR((double) obj.SelfAppLevelR, DATA_CHANGED); break;
                        case "SelfAppVolume": bindings.Update_SelfAppVolume((double) obj.SelfAppVolume, DATA_CHANGED); break;
                        case "IsSelfBgmStereo": bindings.Update_IsSelfBgmStereo((bool) obj.IsSelfBgmStereo, DATA_CHANGED); break;
                        case "SelfBgmLevelTop": bindings.Update_SelfBgmLevelTop((double) obj.SelfBgmLevelTop, DATA_CHANGED); break;
                        case "SelfBgmLevelR": bindings.Update_SelfBgmLevelR((double) obj.SelfBgmLevelR, DATA_CHANGED); break;
                        case "SelfBgmVolume": bindings.Update_SelfBgmVolume((double) obj.SelfBgmVolume, DATA_CHANGED); break;
                        case "AvatarColumnWidth": bindings.Update_AvatarColumnWidth((global::Microsoft.UI.Xaml.GridLength) obj.AvatarColumnWidth, DATA_CHANGED); break;
                        case "NameColumnWidth": bindings.Update_NameColumnWidth((global::Microsoft.UI.Xaml.GridLength) obj.NameColumnWidth, DATA_CHANGED); break;
                        case "NameColumnSpan": bindings.Update_NameColumnSpan((int) obj.NameColumnSpan, DATA_CHANGED); break;
                        case "MuteGridRow": bindings.Update_MuteGridRow((int) obj.MuteGridRow, DATA_CHANGED); break;
                        case "MuteGridColumn": bindings.Update_MuteGridColumn((int) obj.MuteGridColumn, DATA_CHANGED); break;
                        case "GainGridRow": bindings.Update_GainGridRow((int) obj.GainGridRow, DATA_CHANGED); break;
                        case "GainGridColumn": bindings.Update_GainGridColumn((int) obj.GainGridColumn, DATA_CHANGED); break;
                        case "GainGridColumnSpan": bindings.Update_GainGridColumnSpan((int) obj.GainGridColumnSpan, DATA_CHANGED); break;
                        case "VolumePanelVerticalAlignment": bindings.Update_VolumePanelVerticalAlignment((global::Microsoft.UI.Xaml.VerticalAlignment) obj.VolumePanelVerticalAlignment, DATA_CHANGED); break;
                        case "SyncStackOrientation": bindings.Update_SyncStackOrientation((global::Microsoft.UI.Xaml.Controls.Orientation) obj.SyncStackOrientation, DATA_CHANGED); break;
                        case "SyncStackSpacing": bindings.Update_SyncStackSpacing((double) obj.SyncStackSpacing, DATA_CHANGED); break;
                        case "IsMuted": bindings.Update_IsMuted((bool) obj.IsMuted, DATA_CHANGED); break;
                        case "RevertRemoteRequestText": bindings.Update_RevertRemoteRequestText((string) obj.RevertRemoteRequestText, DATA_CHANGED); break;
                        case "RevertRemoteRequestVisibility": bindings.Update_RevertRemoteRequestVisibility((global::Microsoft.UI.Xaml.Visibility) obj.RevertRemoteRequestVisibility, DATA_CHANGED); break;
                        case "IndividualFxVisibility": bindings.Update_IndividualFxVisibility((global::Microsoft.UI.Xaml.Visibility) obj.IndividualFxVisibility, DATA_CHANGED); break;
                        case "ManageMembersVisibility": bindings.Update_ManageMembersVisibility((global::Microsoft.UI.Xaml.Visibility) obj.ManageMembersVisibility, DATA_CHANGED); break;
                        case "SyncButtonHeight": bindings.Update_SyncButtonHeight((double) obj.SyncButtonHeight, DATA_CHANGED); break;
                        case "SyncButtonVisibility": bindings.Update_SyncButtonVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SyncButtonVisibility, DATA_CHANGED); break;
                        case "IsSynced": bindings.Update_IsSynced((bool) obj.IsSynced, DATA_CHANGED); break;
                        case "SyncButtonOpacity": bindings.Update_SyncButtonOpacity((double) obj.SyncButtonOpacity, DATA_CHANGED); break;
                        case "SyncCorrectionWidth": bindings.Update_SyncCorrectionWidth((double) obj.SyncCorrectionWidth, DATA_CHANGED); break;
                        case "SyncCorrectionOrientation": bindings.Update_SyncCorrectionOrientation((global::Microsoft.UI.Xaml.Controls.Orientation) obj.SyncCorrectionOrientation, DATA_CHANGED); break;
                        case "SyncCorrectionVisibility": bindings.Update_SyncCorrectionVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SyncCorrectionVisibility, DATA_CHANGED); break;
                        case "SyncCorrectionLabelFontSize": bindings.Update_SyncCorrectionLabelFontSize((double) obj.SyncCorrectionLabelFontSize, DATA_CHANGED); break;
                        case "SyncCorrectionLabelLineHeight": bindings.Update_SyncCorrectionLabelLineHeight((double) obj.SyncCorrectionLabelLineHeight, DATA_CHANGED); break;
                        case "SyncCorrectionUnitMargin": bindings.Update_SyncCorrectionUnitMargin((global::Microsoft.UI.Xaml.Thickness) obj.SyncCorrectionUnitMargin, DATA_CHANGED); break;
                        case "SyncCorrectionText": bindings.Update_SyncCorrectionText((string) obj.SyncCorrectionText, DATA_CHANGED); break;
                        case "SyncCorrectionValueFontSize": bindings.Update_SyncCorrectionValueFontSize((double) obj.SyncCorrectionValueFontSize, DATA_CHANGED); break;
                        case "SyncCorrectionValueLineHeight": bindings.Update_SyncCorrectionValueLineHeight((double) obj.SyncCorrectionValueLineHeight, DATA_CHANGED); break;
                        case "SyncButtonToolTip": bindings.Update_SyncButtonToolTip((string) obj.SyncButtonToolTip, DATA_CHANGED); break;
                        case "NetTipRequestVisibility": bindings.Update_NetTipRequestVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetTipRequestVisibility, DATA_CHANGED); break;
                        case "NetTipAudioRttText": bindings.Update_NetTipAudioRttText((string) obj.NetTipAudioRttText, DATA_CHANGED); break;
                        case "NetTipRttText": bindings.Update_NetTipRttText((string) obj.NetTipRttText, DATA_CHANGED); break;
                        case "NetTipRxLatencyText": bindings.Update_NetTipRxLatencyText((string) obj.NetTipRxLatencyText, DATA_CHANGED); break;
                        case "NetTipRxText": bindings.Update_NetTipRxText((string) obj.NetTipRxText, DATA_CHANGED); break;
                        case "NetTipRxVisibility": bindings.Update_NetTipRxVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetTipRxVisibility, DATA_CHANGED); break;
                        case "NetTipTxLatencyText": bindings.Update_NetTipTxLatencyText((string) obj.NetTipTxLatencyText, DATA_CHANGED); break;
                        case "NetTipTxText": bindings.Update_NetTipTxText((string) obj.NetTipTxText, DATA_CHANGED); break;
                        case "NetTipTxVisibility": bindings.Update_NetTipTxVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetTipTxVisibility, DATA_CHANGED); break;
                        case "NetTipHeadText": bindings.Update_NetTipHeadText((string) obj.NetTipHeadText, DATA_CHANGED); break;
                        case "NetTipHeadNote": bindings.Update_NetTipHeadNote((string) obj.NetTipHeadNote, DATA_CHANGED); break;
                        case "NetTipHeadNoteVisibility": bindings.Update_NetTipHeadNoteVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetTipHeadNoteVisibility, DATA_CHANGED); break;
                        case "NetFlowCompact": bindings.Update_NetFlowCompact((bool) obj.NetFlowCompact, DATA_CHANGED); break;
                        case "NetFlowMargin": bindings.Update_NetFlowMargin((global::Microsoft.UI.Xaml.Thickness) obj.NetFlowMargin, DATA_CHANGED); break;
                        case "NetFlowHeight": bindings.Update_NetFlowHeight((double) obj.NetFlowHeight, DATA_CHANGED); break;
                        case "CommBarsVisibility": bindings.Update_CommBarsVisibility((global::Microsoft.UI.Xaml.Visibility) obj.CommBarsVisibility, DATA_CHANGED); break;
                        case "TxValueBackground": bindings.Update_TxValueBackground((global::Microsoft.UI.Xaml.Media.Brush) obj.TxValueBackground, DATA_CHANGED); break;
                        case "RxValueBackground": bindings.Update_RxValueBackground((global::Microsoft.UI.Xaml.Media.Brush) obj.RxValueBackground, DATA_CHANGED); break;
                        case "RxBufferMsText": bindings.Update_RxBufferMsText((string) obj.RxBufferMsText, DATA_CHANGED); break;
                        case "RxValueForeground": bindings.Update_RxValueForeground((global::Microsoft.UI.Xaml.Media.Brush) obj.RxValueForeground, DATA_CHANGED); break;
                        case "TxBufferMsText": bindings.Update_TxBufferMsText((string) obj.TxBufferMsText, DATA_CHANGED); break;
                        case "TxValueForeground": bindings.Update_TxValueForeground((global::Microsoft.UI.Xaml.Media.Brush) obj.TxValueForeground, DATA_CHANGED); break;
                        case "RttBottomText": bindings.Update_RttBottomText((string) obj.RttBottomText, DATA_CHANGED); break;
                        case "CommsTxIconVisibility": bindings.Update_CommsTxIconVisibility((global::Microsoft.UI.Xaml.Visibility) obj.CommsTxIconVisibility, DATA_CHANGED); break;
                        case "CommsRxIconVisibility": bindings.Update_CommsRxIconVisibility((global::Microsoft.UI.Xaml.Visibility) obj.CommsRxIconVisibility, DATA_CHANGED); break;
                        case "CommsStateText": bindings.Update_CommsStateText((string) obj.CommsStateText, DATA_CHANGED); break;
                        case "CommsStateForeground": bindings.Update_CommsStateForeground((global::Microsoft.UI.Xaml.Media.Brush) obj.CommsStateForeground, DATA_CHANGED); break;
                        case "IsStereoLevel": bindings.Update_IsStereoLevel((bool) obj.IsStereoLevel, DATA_CHANGED); break;
                        case "MeterLevelTop": bindings.Update_MeterLevelTop((double) obj.MeterLevelTop, DATA_CHANGED); break;
                        case "MeterLevelR": bindings.Update_MeterLevelR((double) obj.MeterLevelR, DATA_CHANGED); break;
                        case "Volume": bindings.Update_Volume((double) obj.Volume, DATA_CHANGED); break;
                        case "Level": bindings.Update_Level((double) obj.Level, DATA_CHANGED); break;
                        case "BroadcastLevel": bindings.Update_BroadcastLevel((double) obj.BroadcastLevel, DATA_CHANGED); break;
                        case "BroadcastVolume": bindings.Update_BroadcastVolume((double) obj.BroadcastVolume, DATA_CHANGED); break;
                        case "ReverbColumnWidth": bindings.Update_ReverbColumnWidth((global::Microsoft.UI.Xaml.GridLength) obj.ReverbColumnWidth, DATA_CHANGED); break;
                        case "PanColumnWidth": bindings.Update_PanColumnWidth((global::Microsoft.UI.Xaml.GridLength) obj.PanColumnWidth, DATA_CHANGED); break;
                        case "ReverbSend": bindings.Update_ReverbSend((double) obj.ReverbSend, DATA_CHANGED); break;
                        case "ReverbEnabled": bindings.Update_ReverbEnabled((bool) obj.ReverbEnabled, DATA_CHANGED); break;
                        case "PanVisibility": bindings.Update_PanVisibility((global::Microsoft.UI.Xaml.Visibility) obj.PanVisibility, DATA_CHANGED); break;
                        case "Pan": bindings.Update_Pan((double) obj.Pan, DATA_CHANGED); break;
                        case "EqBadgeForeground": bindings.Update_EqBadgeForeground((global::Microsoft.UI.Xaml.Media.Brush) obj.EqBadgeForeground, DATA_CHANGED); break;
                        case "SelfMonitorGlyph": bindings.Update_SelfMonitorGlyph((string) obj.SelfMonitorGlyph, DATA_CHANGED); break;
                        case "MuteIconSize": bindings.Update_MuteIconSize((double) obj.MuteIconSize, DATA_CHANGED); break;
                        case "SelfMuteGlyphSize": bindings.Update_SelfMuteGlyphSize((double) obj.SelfMuteGlyphSize, DATA_CHANGED); break;
                        case "MicOffsetText": bindings.Update_MicOffsetText((string) obj.MicOffsetText, DATA_CHANGED); break;
                        case "MuteIcon": bindings.Update_MuteIcon((global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage) obj.MuteIcon, DATA_CHANGED); break;
                        case "IsUnmuted": bindings.Update_IsUnmuted((bool) obj.IsUnmuted, DATA_CHANGED); break;
                        case "NameLook": bindings.Update_NameLook((global::PribeZa.MemberNameLook) obj.NameLook, DATA_CHANGED); break;
                        case "NameMaxLines": bindings.Update_NameMaxLines((int) obj.NameMaxLines, DATA_CHANGED); break;
                        case "BadgesSingleRow": bindings.Update_BadgesSingleRow((bool) obj.BadgesSingleRow, DATA_CHANGED); break;
                        case "TransferBadgeVisibility": bindings.Update_TransferBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.TransferBadgeVisibility, DATA_CHANGED); break;
                        case "TransferBadgeTooltip": bindings.Update_TransferBadgeTooltip((string) obj.TransferBadgeTooltip, DATA_CHANGED); break;
                        case "FamilyMismatchVisibility": bindings.Update_FamilyMismatchVisibility((global::Microsoft.UI.Xaml.Visibility) obj.FamilyMismatchVisibility, DATA_CHANGED); break;
                        case "SampleRateMismatchVisibility": bindings.Update_SampleRateMismatchVisibility((global::Microsoft.UI.Xaml.Visibility) obj.SampleRateMismatchVisibility, DATA_CHANGED); break;
                        case "SampleRateMismatchToolTip": bindings.Update_SampleRateMismatchToolTip((string) obj.SampleRateMismatchToolTip, DATA_CHANGED); break;
                        case "LpcBypassVisibility": bindings.Update_LpcBypassVisibility((global::Microsoft.UI.Xaml.Visibility) obj.LpcBypassVisibility, DATA_CHANGED); break;
                        case "TransferBadgeText": bindings.Update_TransferBadgeText((string) obj.TransferBadgeText, DATA_CHANGED); break;
                        case "OwnerBadgeVisibility": bindings.Update_OwnerBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.OwnerBadgeVisibility, DATA_CHANGED); break;
                        case "InterfaceBadgeVisibility": bindings.Update_InterfaceBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.InterfaceBadgeVisibility, DATA_CHANGED); break;
                        case "InterfaceBadgeTooltip": bindings.Update_InterfaceBadgeTooltip((string) obj.InterfaceBadgeTooltip, DATA_CHANGED); break;
                        case "Ipv6BadgeVisibility": bindings.Update_Ipv6BadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.Ipv6BadgeVisibility, DATA_CHANGED); break;
                        case "RelayBadgeVisibility": bindings.Update_RelayBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.RelayBadgeVisibility, DATA_CHANGED); break;
                        case "RelayBadgeTooltip": bindings.Update_RelayBadgeTooltip((string) obj.RelayBadgeTooltip, DATA_CHANGED); break;
                        case "LanBadgeNormalVisibility": bindings.Update_LanBadgeNormalVisibility((global::Microsoft.UI.Xaml.Visibility) obj.LanBadgeNormalVisibility, DATA_CHANGED); break;
                        case "LanBadgeTooltip": bindings.Update_LanBadgeTooltip((string) obj.LanBadgeTooltip, DATA_CHANGED); break;
                        case "LanBadgeWarnVisibility": bindings.Update_LanBadgeWarnVisibility((global::Microsoft.UI.Xaml.Visibility) obj.LanBadgeWarnVisibility, DATA_CHANGED); break;
                        case "BgmBadgeVisibility": bindings.Update_BgmBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.BgmBadgeVisibility, DATA_CHANGED); break;
                        case "MicBadgeVisibility": bindings.Update_MicBadgeVisibility((global::Microsoft.UI.Xaml.Visibility) obj.MicBadgeVisibility, DATA_CHANGED); break;
                        case "MicBadgeTooltip": bindings.Update_MicBadgeTooltip((string) obj.MicBadgeTooltip, DATA_CHANGED); break;
                        case "NetworkBadgeNormalVisibility": bindings.Update_NetworkBadgeNormalVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetworkBadgeNormalVisibility, DATA_CHANGED); break;
                        case "NetworkBadgeTooltip": bindings.Update_NetworkBadgeTooltip((string) obj.NetworkBadgeTooltip, DATA_CHANGED); break;
                        case "NetworkBadgeWarnVisibility": bindings.Update_NetworkBadgeWarnVisibility((global::Microsoft.UI.Xaml.Visibility) obj.NetworkBadgeWarnVisibility, DATA_CHANGED); break;
                        case "NetworkBadgeText": bindings.Update_NetworkBadgeText((string) obj.NetworkBadgeText, DATA_CHANGED); break;
                        case "MicBadgeText": bindings.Update_MicBadgeText((string) obj.MicBadgeText, DATA_CHANGED); break;
                        case "LanBadgeText": bindings.Update_LanBadgeText((string) obj.LanBadgeText, DATA_CHANGED); break;
                        case "InterfaceBadgeText": bindings.Update_InterfaceBadgeText((string) obj.InterfaceBadgeText, DATA_CHANGED); break;
                        case "AvatarBackground": bindings.Update_AvatarBackground((global::Microsoft.UI.Xaml.Media.Brush) obj.AvatarBackground, DATA_CHANGED); break;
                        case "AvatarSize": bindings.Update_AvatarSize((double) obj.AvatarSize, DATA_CHANGED); break;
                        case "AvatarSource": bindings.Update_AvatarSource((global::Microsoft.UI.Xaml.Media.ImageSource) obj.AvatarSource, DATA_CHANGED); break;
                    }
                }
            }
        }
    }

    internal static class XamlBindingSetters
    {
        public static void Set_Microsoft_UI_Xaml_Controls_BitmapIcon_ShowAsMonochrome(global::Microsoft.UI.Xaml.Controls.BitmapIcon obj, bool value)
        {
            obj.ShowAsMonochrome = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_BitmapIcon_UriSource(global::Microsoft.UI.Xaml.Controls.BitmapIcon obj, global::System.Uri? value, string? targetNullValue)
        {
            obj.UriSource = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(global::Microsoft.UI.Xaml.Controls.Border obj, global::Microsoft.UI.Xaml.Media.Brush? value, string? targetNullValue)
        {
            obj.Background = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Border_Padding(global::Microsoft.UI.Xaml.Controls.Border obj, global::Microsoft.UI.Xaml.Thickness value)
        {
            obj.Padding = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj, global::Microsoft.UI.Xaml.GridLength value)
        {
            obj.Width = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, object? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.Content = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Control_Foreground(global::Microsoft.UI.Xaml.Controls.Control obj, global::Microsoft.UI.Xaml.Media.Brush? value, string? targetNullValue)
        {
            obj.Foreground = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value)
        {
            obj.IsEnabled = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_FontSize(global::Microsoft.UI.Xaml.Controls.FontIcon obj, double value)
        {
            obj.FontSize = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(global::Microsoft.UI.Xaml.Controls.FontIcon obj, string? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.Glyph = value ?? string.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Grid_Column(global::Microsoft.UI.Xaml.FrameworkElement obj, int value)
        {
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Grid_ColumnSpan(global::Microsoft.UI.Xaml.FrameworkElement obj, int value)
        {
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Grid_Row(global::Microsoft.UI.Xaml.FrameworkElement obj, int value)
        {
            global::Microsoft.UI.Xaml.Controls.Grid.SetRow(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(global::Microsoft.UI.Xaml.Controls.ItemsControl obj, object? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.ItemsSource = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj, string? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.Text = value ?? string.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_PersonPicture_ProfilePicture(global::Microsoft.UI.Xaml.Controls.PersonPicture obj, global::Microsoft.UI.Xaml.Media.ImageSource? value, string? targetNullValue)
        {
            obj.ProfilePicture = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj, bool? value, string? targetNullValue)
        {
            obj.IsChecked = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_StackPanel_Orientation(global::Microsoft.UI.Xaml.Controls.StackPanel obj, global::Microsoft.UI.Xaml.Controls.Orientation value)
        {
            obj.Orientation = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_StackPanel_Spacing(global::Microsoft.UI.Xaml.Controls.StackPanel obj, double value)
        {
            obj.Spacing = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TeachingTip_Target(global::Microsoft.UI.Xaml.Controls.TeachingTip obj, global::Microsoft.UI.Xaml.FrameworkElement? value, string? targetNullValue)
        {
            obj.Target = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_FontFamily(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Microsoft.UI.Xaml.Media.FontFamily? value, string? targetNullValue)
        {
            obj.FontFamily = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_FontSize(global::Microsoft.UI.Xaml.Controls.TextBlock obj, double value)
        {
            obj.FontSize = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Microsoft.UI.Xaml.Media.Brush? value, string? targetNullValue)
        {
            obj.Foreground = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_LineHeight(global::Microsoft.UI.Xaml.Controls.TextBlock obj, double value)
        {
            obj.LineHeight = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_MaxLines(global::Microsoft.UI.Xaml.Controls.TextBlock obj, int value)
        {
            obj.MaxLines = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, string? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.Text = value ?? string.Empty;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_ToggleMenuFlyoutItem_IsChecked(global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem obj, bool value)
        {
            obj.IsChecked = value;
        }
        public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(global::Microsoft.UI.Xaml.DependencyObject obj, object? value, string? targetNullValue)
        {
            value ??= targetNullValue; global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
        }
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Height(global::Microsoft.UI.Xaml.FrameworkElement obj, double value)
        {
            obj.Height = value;
        }
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Margin(global::Microsoft.UI.Xaml.FrameworkElement obj, global::Microsoft.UI.Xaml.Thickness value)
        {
            obj.Margin = value;
        }
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_VerticalAlignment(global::Microsoft.UI.Xaml.FrameworkElement obj, global::Microsoft.UI.Xaml.VerticalAlignment value)
        {
            obj.VerticalAlignment = value;
        }
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Width(global::Microsoft.UI.Xaml.FrameworkElement obj, double value)
        {
            obj.Width = value;
        }
        public static void Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(global::Microsoft.UI.Xaml.Shapes.Shape obj, global::Microsoft.UI.Xaml.Media.Brush? value, string? targetNullValue)
        {
            obj.Fill = value;
        }
        public static void Set_Microsoft_UI_Xaml_UIElement_Opacity(global::Microsoft.UI.Xaml.UIElement obj, double value)
        {
            obj.Opacity = value;
        }
        public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
        {
            obj.Visibility = value;
        }
        public static void Set_PribeZa_BadgeWrapPanel_SingleRow(global::PribeZa.BadgeWrapPanel obj, bool value)
        {
            obj.SingleRow = value;
        }
        public static void Set_PribeZa_NetFlowHost_Compact(global::PribeZa.NetFlowHost obj, bool value)
        {
            obj.Compact = value;
        }
        public static void Set_PribeZa_NetFlowHost_Member(global::PribeZa.NetFlowHost obj, global::PribeZa.RoomMemberViewModel? value, string? targetNullValue)
        {
            obj.Member = value;
        }
        public static void Set_PribeZa_PanBar_Pan(global::PribeZa.PanBar obj, double value)
        {
            obj.Pan = value;
        }
        public static void Set_PribeZa_SendBar_ReverbEnabled(global::PribeZa.SendBar obj, bool value)
        {
            obj.ReverbEnabled = value;
        }
        public static void Set_PribeZa_SendBar_Send(global::PribeZa.SendBar obj, double value)
        {
            obj.Send = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_IsSecondaryEnabled(global::PribeZa.VolumeFaderMeter obj, bool value)
        {
            obj.IsSecondaryEnabled = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_IsStereo(global::PribeZa.VolumeFaderMeter obj, bool value)
        {
            obj.IsStereo = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_Level(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.Level = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_LevelR(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.LevelR = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_MeterHeight(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.MeterHeight = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_SecondaryLevel(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.SecondaryLevel = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_SecondaryToolTip(global::PribeZa.VolumeFaderMeter obj, string? value, string? targetNullValue)
        {
            value ??= targetNullValue; obj.SecondaryToolTip = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_SecondaryVolume(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.SecondaryVolume = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_ShowDbText(global::PribeZa.VolumeFaderMeter obj, bool value)
        {
            obj.ShowDbText = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_ShowTicks(global::PribeZa.VolumeFaderMeter obj, bool value)
        {
            obj.ShowTicks = value;
        }
        public static void Set_PribeZa_VolumeFaderMeter_Volume(global::PribeZa.VolumeFaderMeter obj, double value)
        {
            obj.Volume = value;
        }
    }
}
