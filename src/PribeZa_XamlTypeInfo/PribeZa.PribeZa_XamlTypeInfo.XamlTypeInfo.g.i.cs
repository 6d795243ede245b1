namespace PribeZa.PribeZa_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider otherProvider = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider() ;
                    _otherProviders.Add(otherProvider);
                }
                return _otherProviders;
            }
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType releaseTypeWithNullFullName = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(typeName);
                if(xamlType != null)
                {
                    if(xamlType.IsConstructible == true)
                    {
                        break;
                    }
                    releaseTypeWithNullFullName = xamlType;
                    xamlType = null;
                }
            }

            if(xamlType == null)
            {
                xamlType = releaseTypeWithNullFullName;
            }
            return xamlType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType releaseTypeWithNullFullName = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(type);
                if (xamlType != null)
                {
                    if(xamlType.IsConstructible == true)
                    {
                        break;
                    }
                    releaseTypeWithNullFullName = xamlType;
                    xamlType = null;
                }
            }

            if(xamlType == null)
            {
                xamlType = releaseTypeWithNullFullName;
            }
            return xamlType;
        }

        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources=(bool)Value;
        }


        private object get_1_Color_A(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.A;
        }
        private void set_1_Color_A(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.A=(byte)Value;
        }


        private object get_2_Color_R(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.R;
        }
        private void set_2_Color_R(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.R=(byte)Value;
        }


        private object get_3_Color_G(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.G;
        }
        private void set_3_Color_G(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.G=(byte)Value;
        }


        private object get_4_Color_B(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.B;
        }
        private void set_4_Color_B(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.B=(byte)Value;
        }


        private object get_5_ProgressBar_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.IsIndeterminate;
        }
        private void set_5_ProgressBar_IsIndeterminate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            that.IsIndeterminate=(bool)Value;
        }


        private object get_6_ProgressBar_ShowError(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.ShowError;
        }
        private void set_6_ProgressBar_ShowError(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            that.ShowError=(bool)Value;
        }


        private object get_7_ProgressBar_ShowPaused(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.ShowPaused;
        }
        private void set_7_ProgressBar_ShowPaused(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            that.ShowPaused=(bool)Value;
        }


        private object get_8_ProgressBar_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressBar)instance;
            return that.TemplateSettings;
        }

        private object get_9_ProgressRing_IsActive(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsActive;
        }
        private void set_9_ProgressRing_IsActive(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsActive=(bool)Value;
        }


        private object get_10_ProgressRing_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsIndeterminate;
        }
        private void set_10_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsIndeterminate=(bool)Value;
        }


        private object get_11_ProgressRing_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Maximum;
        }
        private void set_11_ProgressRing_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Maximum=(double)Value;
        }


        private object get_12_ProgressRing_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Minimum;
        }
        private void set_12_ProgressRing_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Minimum=(double)Value;
        }


        private object get_13_ProgressRing_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.TemplateSettings;
        }

        private object get_14_ProgressRing_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Value;
        }
        private void set_14_ProgressRing_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Value=(double)Value;
        }


        private object get_15_InfoBar_Content(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Content;
        }
        private void set_15_InfoBar_Content(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Content=(object)Value;
        }


        private object get_16_InfoBar_IsOpen(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsOpen;
        }
        private void set_16_InfoBar_IsOpen(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsOpen=(bool)Value;
        }


        private object get_17_InfoBar_Severity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Severity;
        }
        private void set_17_InfoBar_Severity(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Severity=(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }


        private object get_18_InfoBar_IsClosable(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsClosable;
        }
        private void set_18_InfoBar_IsClosable(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsClosable=(bool)Value;
        }


        private object get_19_InfoBar_ActionButton(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ActionButton;
        }
        private void set_19_InfoBar_ActionButton(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ActionButton=(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }


        private object get_20_InfoBar_CloseButtonCommand(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommand;
        }
        private void set_20_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommand=(global::System.Windows.Input.ICommand)Value;
        }


        private object get_21_InfoBar_CloseButtonCommandParameter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommandParameter;
        }
        private void set_21_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommandParameter=(object)Value;
        }


        private object get_22_InfoBar_CloseButtonStyle(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonStyle;
        }
        private void set_22_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonStyle=(global::Microsoft.UI.Xaml.Style)Value;
        }


        private object get_23_InfoBar_ContentTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ContentTemplate;
        }
        private void set_23_InfoBar_ContentTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ContentTemplate=(global::Microsoft.UI.Xaml.DataTemplate)Value;
        }


        private object get_24_InfoBar_IconSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IconSource;
        }
        private void set_24_InfoBar_IconSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IconSource=(global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }


        private object get_25_InfoBar_IsIconVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsIconVisible;
        }
        private void set_25_InfoBar_IsIconVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsIconVisible=(bool)Value;
        }


        private object get_26_InfoBar_Message(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Message;
        }
        private void set_26_InfoBar_Message(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Message=(string)Value;
        }


        private object get_27_InfoBar_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.TemplateSettings;
        }

        private object get_28_InfoBar_Title(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Title;
        }
        private void set_28_InfoBar_Title(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Title=(string)Value;
        }


        private object get_29_PersonPicture_BadgeGlyph(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.BadgeGlyph;
        }
        private void set_29_PersonPicture_BadgeGlyph(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.BadgeGlyph=(string)Value;
        }


        private object get_30_PersonPicture_BadgeImageSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.BadgeImageSource;
        }
        private void set_30_PersonPicture_BadgeImageSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.BadgeImageSource=(global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }


        private object get_31_PersonPicture_BadgeNumber(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.BadgeNumber;
        }
        private void set_31_PersonPicture_BadgeNumber(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.BadgeNumber=(int)Value;
        }


        private object get_32_PersonPicture_BadgeText(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.BadgeText;
        }
        private void set_32_PersonPicture_BadgeText(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.BadgeText=(string)Value;
        }


        private object get_33_PersonPicture_Contact(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.Contact;
        }
        private void set_33_PersonPicture_Contact(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.Contact=(global::Windows.ApplicationModel.Contacts.Contact)Value;
        }


        private object get_34_PersonPicture_DisplayName(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.DisplayName;
        }
        private void set_34_PersonPicture_DisplayName(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.DisplayName=(string)Value;
        }


        private object get_35_PersonPicture_Initials(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.Initials;
        }
        private void set_35_PersonPicture_Initials(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.Initials=(string)Value;
        }


        private object get_36_PersonPicture_IsGroup(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.IsGroup;
        }
        private void set_36_PersonPicture_IsGroup(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.IsGroup=(bool)Value;
        }


        private object get_37_PersonPicture_PreferSmallImage(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.PreferSmallImage;
        }
        private void set_37_PersonPicture_PreferSmallImage(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.PreferSmallImage=(bool)Value;
        }


        private object get_38_PersonPicture_ProfilePicture(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.ProfilePicture;
        }
        private void set_38_PersonPicture_ProfilePicture(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            that.ProfilePicture=(global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }


        private object get_39_PersonPicture_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.PersonPicture)instance;
            return that.TemplateSettings;
        }

        private object get_40_CanvasControl_UseSharedDevice(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.UseSharedDevice;
        }
        private void set_40_CanvasControl_UseSharedDevice(object instance, object Value)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            that.UseSharedDevice=(bool)Value;
        }


        private object get_41_CanvasControl_ClearColor(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.ClearColor;
        }
        private void set_41_CanvasControl_ClearColor(object instance, object Value)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            that.ClearColor=(global::Windows.UI.Color)Value;
        }


        private object get_42_CanvasControl_CustomDevice(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.CustomDevice;
        }
        private void set_42_CanvasControl_CustomDevice(object instance, object Value)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            that.CustomDevice=(global::Microsoft.Graphics.Canvas.CanvasDevice)Value;
        }


        private object get_43_CanvasControl_Device(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.Device;
        }

        private object get_44_CanvasControl_Dpi(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.Dpi;
        }

        private object get_45_CanvasControl_DpiScale(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.DpiScale;
        }
        private void set_45_CanvasControl_DpiScale(object instance, object Value)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            that.DpiScale=(float)Value;
        }


        private object get_46_CanvasControl_ForceSoftwareRenderer(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.ForceSoftwareRenderer;
        }
        private void set_46_CanvasControl_ForceSoftwareRenderer(object instance, object Value)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            that.ForceSoftwareRenderer=(bool)Value;
        }


        private object get_47_CanvasControl_ReadyToDraw(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.ReadyToDraw;
        }

        private object get_48_CanvasControl_Size(object instance)
        {
            var that = (global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)instance;
            return that.Size;
        }

        private object get_49_LyricsOutlineLayer_Text(object instance)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            return that.Text;
        }
        private void set_49_LyricsOutlineLayer_Text(object instance, object Value)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            that.Text=(string)Value;
        }


        private object get_50_LyricsOutlineLayer_OutlineBrush(object instance)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            return that.OutlineBrush;
        }
        private void set_50_LyricsOutlineLayer_OutlineBrush(object instance, object Value)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            that.OutlineBrush=(global::Microsoft.UI.Xaml.Media.Brush)Value;
        }


        private object get_51_LyricsOutlineLayer_OutlineThickness(object instance)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            return that.OutlineThickness;
        }
        private void set_51_LyricsOutlineLayer_OutlineThickness(object instance, object Value)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            that.OutlineThickness=(double)Value;
        }


        private object get_52_LyricsOutlineLayer_TextFontSize(object instance)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            return that.TextFontSize;
        }
        private void set_52_LyricsOutlineLayer_TextFontSize(object instance, object Value)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            that.TextFontSize=(double)Value;
        }


        private object get_53_LyricsOutlineLayer_TextFontFamily(object instance)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            return that.TextFontFamily;
        }
        private void set_53_LyricsOutlineLayer_TextFontFamily(object instance, object Value)
        {
            var that = (global::PribeZa.LyricsOutlineLayer)instance;
            that.TextFontFamily=(global::Microsoft.UI.Xaml.Media.FontFamily)Value;
        }


        private object get_54_LSSS_Lyrics_Lines(object instance)
        {
            var that = (global::PribeZa.LSSS_Lyrics)instance;
            return that.Lines;
        }

        private object get_55_LineItem_Index(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.Index;
        }
        private void set_55_LineItem_Index(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.Index=(int)Value;
        }


        private object get_56_LineItem_Text(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.Text;
        }
        private void set_56_LineItem_Text(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.Text=(string)Value;
        }


        private object get_57_LineItem_TimestampSeconds(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.TimestampSeconds;
        }
        private void set_57_LineItem_TimestampSeconds(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.TimestampSeconds=(global::System.Nullable<double>)Value;
        }


        private object get_58_LineItem_IsActive(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.IsActive;
        }
        private void set_58_LineItem_IsActive(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.IsActive=(bool)Value;
        }


        private object get_59_LineItem_Countdown(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.Countdown;
        }
        private void set_59_LineItem_Countdown(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.Countdown=(string)Value;
        }


        private object get_60_LineItem_IsSelected(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.IsSelected;
        }
        private void set_60_LineItem_IsSelected(object instance, object Value)
        {
            var that = (global::PribeZa.LineItem)instance;
            that.IsSelected=(bool)Value;
        }


        private object get_61_LineItem_Look(object instance)
        {
            var that = (global::PribeZa.LineItem)instance;
            return that.Look;
        }

        private object get_62_LSSS_MicLatencyDialog_MeasuredMs(object instance)
        {
            var that = (global::PribeZa.LSSS_MicLatencyDialog)instance;
            return that.MeasuredMs;
        }

        private object get_63_ValueThumbSlider_ThumbKind(object instance)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            return that.ThumbKind;
        }
        private void set_63_ValueThumbSlider_ThumbKind(object instance, object Value)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            that.ThumbKind=(global::PribeZa.ValueThumbKind)Value;
        }


        private object get_64_ValueThumbSlider_ThumbText(object instance)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            return that.ThumbText;
        }
        private void set_64_ValueThumbSlider_ThumbText(object instance, object Value)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            that.ThumbText=(string)Value;
        }


        private object get_65_ValueThumbSlider_ThumbWidth(object instance)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            return that.ThumbWidth;
        }
        private void set_65_ValueThumbSlider_ThumbWidth(object instance, object Value)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            that.ThumbWidth=(double)Value;
        }


        private object get_66_ValueThumbSlider_ThumbBrush(object instance)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            return that.ThumbBrush;
        }
        private void set_66_ValueThumbSlider_ThumbBrush(object instance, object Value)
        {
            var that = (global::PribeZa.ValueThumbSlider)instance;
            that.ThumbBrush=(global::Microsoft.UI.Xaml.Media.Brush)Value;
        }


        private object get_67_SelectorBar_Items(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBar)instance;
            return that.Items;
        }

        private object get_68_ItemContainer_Child(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemContainer)instance;
            return that.Child;
        }
        private void set_68_ItemContainer_Child(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemContainer)instance;
            that.Child=(global::Microsoft.UI.Xaml.UIElement)Value;
        }


        private object get_69_SelectorBarItem_Text(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)instance;
            return that.Text;
        }
        private void set_69_SelectorBarItem_Text(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)instance;
            that.Text=(string)Value;
        }


        private object get_70_SelectorBarItem_Icon(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)instance;
            return that.Icon;
        }
        private void set_70_SelectorBarItem_Icon(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBarItem)instance;
            that.Icon=(global::Microsoft.UI.Xaml.Controls.IconElement)Value;
        }


        private object get_71_ItemContainer_IsSelected(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemContainer)instance;
            return that.IsSelected;
        }
        private void set_71_ItemContainer_IsSelected(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ItemContainer)instance;
            that.IsSelected=(bool)Value;
        }


        private object get_72_SelectorBar_SelectedItem(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBar)instance;
            return that.SelectedItem;
        }
        private void set_72_SelectorBar_SelectedItem(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SelectorBar)instance;
            that.SelectedItem=(global::Microsoft.UI.Xaml.Controls.SelectorBarItem)Value;
        }


        private object get_73_NumberBox_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Header;
        }
        private void set_73_NumberBox_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Header=(object)Value;
        }


        private object get_74_NumberBox_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Value;
        }
        private void set_74_NumberBox_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Value=(double)Value;
        }


        private object get_75_NumberBox_SpinButtonPlacementMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SpinButtonPlacementMode;
        }
        private void set_75_NumberBox_SpinButtonPlacementMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SpinButtonPlacementMode=(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode)Value;
        }


        private object get_76_NumberBox_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Minimum;
        }
        private void set_76_NumberBox_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Minimum=(double)Value;
        }


        private object get_77_NumberBox_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Maximum;
        }
        private void set_77_NumberBox_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Maximum=(double)Value;
        }


        private object get_78_NumberBox_SmallChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SmallChange;
        }
        private void set_78_NumberBox_SmallChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SmallChange=(double)Value;
        }


        private object get_79_NumberBox_LargeChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.LargeChange;
        }
        private void set_79_NumberBox_LargeChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.LargeChange=(double)Value;
        }


        private object get_80_NumberBox_AcceptsExpression(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.AcceptsExpression;
        }
        private void set_80_NumberBox_AcceptsExpression(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.AcceptsExpression=(bool)Value;
        }


        private object get_81_NumberBox_Description(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Description;
        }
        private void set_81_NumberBox_Description(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Description=(object)Value;
        }


        private object get_82_NumberBox_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.HeaderTemplate;
        }
        private void set_82_NumberBox_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.HeaderTemplate=(global::Microsoft.UI.Xaml.DataTemplate)Value;
        }


        private object get_83_NumberBox_IsWrapEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.IsWrapEnabled;
        }
        private void set_83_NumberBox_IsWrapEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.IsWrapEnabled=(bool)Value;
        }


        private object get_84_NumberBox_NumberFormatter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.NumberFormatter;
        }
        private void set_84_NumberBox_NumberFormatter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.NumberFormatter=(global::Windows.Globalization.NumberFormatting.INumberFormatter2)Value;
        }


        private object get_85_NumberBox_PlaceholderText(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PlaceholderText;
        }
        private void set_85_NumberBox_PlaceholderText(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PlaceholderText=(string)Value;
        }


        private object get_86_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PreventKeyboardDisplayOnProgrammaticFocus;
        }
        private void set_86_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PreventKeyboardDisplayOnProgrammaticFocus=(bool)Value;
        }


        private object get_87_NumberBox_SelectionFlyout(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionFlyout;
        }
        private void set_87_NumberBox_SelectionFlyout(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionFlyout=(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)Value;
        }


        private object get_88_NumberBox_SelectionHighlightColor(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionHighlightColor;
        }
        private void set_88_NumberBox_SelectionHighlightColor(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionHighlightColor=(global::Microsoft.UI.Xaml.Media.SolidColorBrush)Value;
        }


        private object get_89_NumberBox_Text(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Text;
        }
        private void set_89_NumberBox_Text(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Text=(string)Value;
        }


        private object get_90_NumberBox_TextReadingOrder(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.TextReadingOrder;
        }
        private void set_90_NumberBox_TextReadingOrder(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.TextReadingOrder=(global::Microsoft.UI.Xaml.TextReadingOrder)Value;
        }
    }
}
