#pragma warning disable 1591

namespace PribeZa
{
    /// <summary>
    /// LSSS_Room
    /// </summary>
    public sealed partial class LSSS_Room : 
        global::Microsoft.UI.Xaml.Controls.Page, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class LSSS_Room_obj31_Bindings : Microsoft.UI.Xaml.IDataTemplateExtension, Microsoft.UI.Xaml.Markup.IDataTemplateComponent, Microsoft.UI.Xaml.Markup.IComponentConnector, LSSS_Room.ILSSS_Room_Bindings
        {
            private void Update_SyncButtonVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj66, obj);
                }
            }
            private void Update_IsSynced(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(this.obj66, obj, null);
                }
            }
            private void Update_SyncButtonOpacity(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj66, obj);
                }
            }
            private void Update_SyncCorrectionWidth(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj67, obj);
                }
            }
            private void Update_SyncCorrectionOrientation(global::Microsoft.UI.Xaml.Controls.Orientation obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_StackPanel_Orientation(this.obj67, obj);
                }
            }
            private void Update_SyncCorrectionVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj67, obj);
                }
            }
            private void Update_SyncCorrectionToolTip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj68, obj, null);
                }
            }
            private void Update_SyncCorrectionLabelFontSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontSize(this.obj69, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontSize(this.obj71, obj);
                }
            }
            private void Update_SyncCorrectionLabelLineHeight(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_LineHeight(this.obj69, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_LineHeight(this.obj71, obj);
                }
            }
            private void Update_SyncCorrectionUnitMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(this.obj69, obj);
                }
            }
            private void Update_SyncCorrectionText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj70, obj, null);
                }
            }
            private void Update_SyncCorrectionValueFontSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontSize(this.obj70, obj);
                }
            }
            private void Update_SyncCorrectionValueLineHeight(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_LineHeight(this.obj70, obj);
                }
            }
            private void Update_SyncButtonToolTip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj72, obj, null);
                }
            }
            private void Update_NetTipRequestVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj75, obj);
                }
            }
            private void Update_NetTipAudioRttText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj76, obj, null);
                }
            }
            private void Update_NetTipRttText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj77, obj, null);
                }
            }
            private void Update_NetTipRxLatencyText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj78, obj, null);
                }
            }
            private void Update_NetTipRxText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj79, obj, null);
                }
            }
            private void Update_NetTipRxVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj79, obj);
                }
            }
            private void Update_NetTipTxLatencyText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj80, obj, null);
                }
            }
            private void Update_NetTipTxText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj81, obj, null);
                }
            }
            private void Update_NetTipTxVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj81, obj);
                }
            }
            private void Update_NetTipHeadText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj82, obj, null);
                }
            }
            private void Update_NetTipHeadNote(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj83, obj, null);
                }
            }
            private void Update_NetTipHeadNoteVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj83, obj);
                }
            }
            private void Update_NetFlowCompact(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_NetFlowHost_Compact(this.obj84, obj);
                }
            }
            private void Update_NetFlowMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(this.obj84, obj);
                }
            }
            private void Update_NetFlowHeight(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(this.obj84, obj);
                }
            }
            private void Update_CommBarsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj85, obj);
                }
            }
            private void Update_TxValueBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj86, obj, null);
                }
            }
            private void Update_RxValueBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj87, obj, null);
                }
            }
            private void Update_RxBufferMsText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj88, obj, null);
                }
            }
            private void Update_RxValueForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj88, obj, null);
                }
            }
            private void Update_TxBufferMsText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj89, obj, null);
                }
            }
            private void Update_TxValueForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj89, obj, null);
                }
            }
            private void Update_RttBottomText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj90, obj, null);
                }
            }
            private void Update_CommsTxIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj91, obj);
                }
            }
            private void Update_CommsRxIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj92, obj);
                }
            }
            private void Update_CommsStateText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj93, obj, null);
                }
            }
            private void Update_CommsStateForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj93, obj, null);
                }
            }
            private void Update_IsStereoLevel(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_IsStereo(this.obj94, obj);
                }
            }
            private void Update_MeterLevelTop(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_Level(this.obj94, obj);
                }
            }
            private void Update_MeterLevelR(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_LevelR(this.obj94, obj);
                }
            }
            private void Update_Volume(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_Volume(this.obj94, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_Volume(this.obj95, obj);
                }
            }
            private void Update_Level(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_Level(this.obj95, obj);
                }
            }
            private void Update_BroadcastLevel(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_SecondaryLevel(this.obj95, obj);
                }
            }
            private void Update_BroadcastVolume(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_VolumeFaderMeter_SecondaryVolume(this.obj95, obj);
                }
            }
            private void Update_ReverbColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(this.obj97, obj);
                }
            }
            private void Update_PanColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(this.obj98, obj);
                }
            }
            private void Update_ReverbSend(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_SendBar_Send(this.obj99, obj);
                }
            }
            private void Update_ReverbEnabled(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_SendBar_ReverbEnabled(this.obj99, obj);
                }
            }
            private void Update_PanVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj100, obj);
                }
            }
            private void Update_Pan(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_PanBar_Pan(this.obj100, obj);
                }
            }
            private void Update_EqBadgeForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_Foreground(this.obj101, obj, null);
                }
            }
            private void Update_SelfMonitorGlyph(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj104, obj, null);
                }
            }
            private void Update_MuteIconSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj104, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(this.obj104, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj106, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(this.obj106, obj);
                }
            }
            private void Update_SelfMuteGlyphSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_FontSize(this.obj104, obj);
                }
            }
            private void Update_MicOffsetText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj105, obj, null);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj107, obj, null);
                }
            }
            private void Update_MuteIcon(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_MuteIcon(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                    {
                        Update_MuteIcon_UriSource(obj.UriSource, phase);
                    }
                }
            }
            private void Update_MuteIcon_UriSource(global::System.Uri obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_BitmapIcon_UriSource(this.obj106, obj, null);
                }
            }
            private void Update_IsUnmuted(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_BitmapIcon_ShowAsMonochrome(this.obj106, obj);
                }
            }
            private void Update_Name(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj108, obj, null);
                }
            }
            private void Update_NameLook(global::PribeZa.MemberNameLook obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_NameLook(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                    {
                        Update_NameLook_FontFamily(obj.FontFamily, phase);
                        Update_NameLook_FontSize(obj.FontSize, phase);
                    }
                }
            }
            private void Update_NameLook_FontFamily(global::Microsoft.UI.Xaml.Media.FontFamily obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontFamily(this.obj108, obj, null);
                }
            }
            private void Update_NameLook_FontSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontSize(this.obj108, obj);
                }
            }
            private void Update_NameMaxLines(global::System.Int32 obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_MaxLines(this.obj108, obj);
                }
            }
            private void Update_BadgesSingleRow(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_PribeZa_BadgeWrapPanel_SingleRow(this.obj109, obj);
                }
            }
            private void Update_TransferBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj110, obj);
                }
            }
            private void Update_TransferBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj110, obj, null);
                }
            }
            private void Update_FamilyMismatchVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj111, obj);
                }
            }
            private void Update_SampleRateMismatchVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj112, obj);
                }
            }
            private void Update_SampleRateMismatchToolTip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj112, obj, null);
                }
            }
            private void Update_LpcBypassVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj113, obj);
                }
            }
            private void Update_TransferBadgeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj114, obj, null);
                }
            }
            private void Update_OwnerBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj115, obj);
                }
            }
            private void Update_InterfaceBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj116, obj);
                }
            }
            private void Update_InterfaceBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj116, obj, null);
                }
            }
            private void Update_Ipv6BadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj117, obj);
                }
            }
            private void Update_RelayBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj118, obj);
                }
            }
            private void Update_RelayBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj118, obj, null);
                }
            }
            private void Update_LanBadgeNormalVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj119, obj);
                }
            }
            private void Update_LanBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj119, obj, null);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj120, obj, null);
                }
            }
            private void Update_LanBadgeWarnVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj120, obj);
                }
            }
            private void Update_BgmBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj121, obj);
                }
            }
            private void Update_MicBadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj122, obj);
                }
            }
            private void Update_MicBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj122, obj, null);
                }
            }
            private void Update_NetworkBadgeNormalVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj123, obj);
                }
            }
            private void Update_NetworkBadgeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj123, obj, null);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj124, obj, null);
                }
            }
            private void Update_NetworkBadgeWarnVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj124, obj);
                }
            }
            private void Update_NetworkBadgeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj125, obj, null);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj126, obj, null);
                }
            }
            private void Update_MicBadgeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj127, obj, null);
                }
            }
            private void Update_LanBadgeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj128, obj, null);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj129, obj, null);
                }
            }
            private void Update_InterfaceBadgeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj130, obj, null);
                }
            }
            private void Update_AvatarBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj131, obj, null);
                }
            }
            private void Update_AvatarSize(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj131, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(this.obj131, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj132, obj);
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Height(this.obj132, obj);
                }
            }
            private void Update_AvatarSource(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    PribeZa.LSSS_Room.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PersonPicture_ProfilePicture(this.obj132, obj, null);
                }
            }
            private void UpdateTwoWay_39_Volume() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.BgmVolume = obj39.Volume;
                }
            }
            private void UpdateTwoWay_40_Volume() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.BgmVolume = obj40.Volume;
                }
            }
            private void UpdateTwoWay_40_SecondaryVolume() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.BgmBroadcastVolume = obj40.SecondaryVolume;
                }
            }
            private void UpdateTwoWay_53_IsChecked() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.IsMuted = obj53.IsChecked;
                }
            }
            private void UpdateTwoWay_94_Volume() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.Volume = obj94.Volume;
                }
            }
            private void UpdateTwoWay_95_Volume() 
            {
                if (this.initialized && this.dataRoot != null)
                {
                    this.dataRoot.Volume = obj95.Volume;
                }
            }
        }
    }
}

#pragma warning restore 1591
