#pragma warning disable 1591
namespace PribeZa.PribeZa_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// CreateXamlType(Int32)
        /// </summary>
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];
            
            switch (typeIndex)
            {
            case 0:
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                xamlType = xt;
                xt.Activator = Activate_0_XamlControlsResources;
                xt.StaticInitializer = StaticInitializer_0_XamlControlsResources; xt.DictionaryAdd = MapAdd_0_XamlControlsResources;
                
                        ((XamlUserType)xamlType).AddMemberName("UseCompactResources");
                    break;
                }
            case 1: // Object
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 2: // String
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 3: // Type
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 4: // Color
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_4_Color;
                ((XamlUserType)xamlType).AddMemberName("A");
                ((XamlUserType)xamlType).AddMemberName("R");
                ((XamlUserType)xamlType).AddMemberName("G");
                ((XamlUserType)xamlType).AddMemberName("B");
                }
                break;
            case 5: // ValueType
                {
                   var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_5_ValueType;
                }
                break;
            case 6: // Byte
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_6_Byte; xt.SetIsReturnTypeStub();
                }
                break;
            case 7: // Int16
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 8: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 9: // ProgressBar
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                xamlType = xt;
                xt.Activator = Activate_9_ProgressBar;
                xt.StaticInitializer = StaticInitializer_9_ProgressBar;
                ((XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((XamlUserType)xamlType).AddMemberName("ShowError");
                ((XamlUserType)xamlType).AddMemberName("ShowPaused");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                }
                break;
            case 10: // Single
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 11: // ProgressBarTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_11_ProgressBarTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 12: // Boolean
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 13: // LSSS_AsioIntervalWindow
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_13_LSSS_AsioIntervalWindow;
                xt.StaticInitializer = StaticInitializer_13_LSSS_AsioIntervalWindow; xt.SetIsLocalType();
                }
                break;
            case 14: // Char
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 15: // LSSS_Credits
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_15_LSSS_Credits;
                xt.StaticInitializer = StaticInitializer_15_LSSS_Credits; xt.SetIsLocalType();
                }
                break;
            case 16: // LSSS_Debug
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_16_LSSS_Debug;
                xt.StaticInitializer = StaticInitializer_16_LSSS_Debug; xt.SetIsLocalType();
                }
                break;
            case 17: // ProgressRing
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_17_ProgressRing;
                xt.StaticInitializer = StaticInitializer_17_ProgressRing;
                ((XamlUserType)xamlType).AddMemberName("IsActive");
                ((XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((XamlUserType)xamlType).AddMemberName("Maximum");
                ((XamlUserType)xamlType).AddMemberName("Minimum");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                ((XamlUserType)xamlType).AddMemberName("Value");
                }
                break;
            case 18: // Double
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 19: // Microsoft.UI.Xaml.PropertyPath
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 20: // ProgressRingTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_20_ProgressRingTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 21: // InfoBar
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_21_InfoBar;
                xt.StaticInitializer = StaticInitializer_21_InfoBar;
                 xt.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    ((XamlUserType)xamlType).AddMemberName("Content");
                    ((XamlUserType)xamlType).AddMemberName("IsOpen");
                    ((XamlUserType)xamlType).AddMemberName("Severity");
                    ((XamlUserType)xamlType).AddMemberName("IsClosable");
                    ((XamlUserType)xamlType).AddMemberName("ActionButton");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonCommand");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonCommandParameter");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonStyle");
                    ((XamlUserType)xamlType).AddMemberName("ContentTemplate");
                    ((XamlUserType)xamlType).AddMemberName("IconSource");
                    ((XamlUserType)xamlType).AddMemberName("IsIconVisible");
                    ((XamlUserType)xamlType).AddMemberName("Message");
                    ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    ((XamlUserType)xamlType).AddMemberName("Title");
                }
                break;
            case 22: // InfoBarSeverity
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_22_InfoBarSeverity;
                
                        xt.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    
                        xt.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    
                        xt.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    
                        xt.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    
                }
                break;
            case 23: // Enum
                {
                   var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_23_Enum;
                     }
                break;
            case 24: // Object
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 25: // ICommand
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        null);
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_25_ICommand; xt.SetIsReturnTypeStub();
                }
                break;
            case 26: // Any
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 27: // String
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 28: // Any
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 29: // IconSource
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 30: // InfoBarTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_30_InfoBarTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 31: // PersonPicture
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_31_PersonPicture;
                xt.StaticInitializer = StaticInitializer_31_PersonPicture;
                ((XamlUserType)xamlType).AddMemberName("BadgeGlyph");
                ((XamlUserType)xamlType).AddMemberName("BadgeImageSource");
                ((XamlUserType)xamlType).AddMemberName("BadgeNumber");
                ((XamlUserType)xamlType).AddMemberName("BadgeText");
                ((XamlUserType)xamlType).AddMemberName("Contact");
                ((XamlUserType)xamlType).AddMemberName("DisplayName");
                ((XamlUserType)xamlType).AddMemberName("Initials");
                ((XamlUserType)xamlType).AddMemberName("IsGroup");
                ((XamlUserType)xamlType).AddMemberName("PreferSmallImage");
                ((XamlUserType)xamlType).AddMemberName("ProfilePicture");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                }
                break;
            case 32: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 33: // Color
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 34: // Contact
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_34_Contact; xt.SetIsReturnTypeStub();
                }
                break;
            case 35: // PersonPictureTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_35_PersonPictureTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 36: // LSSS_Login
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType = xt;
                xt.Activator = Activate_36_LSSS_Login;
                xt.StaticInitializer = StaticInitializer_36_LSSS_Login; xt.SetIsLocalType();
                }
                break;
            case 37: // Int64
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 38: // Single
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 39: // CanvasControl
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_39_CanvasControl;
                xt.StaticInitializer = StaticInitializer_39_CanvasControl;
                ((XamlUserType)xamlType).AddMemberName("UseSharedDevice");
                ((XamlUserType)xamlType).AddMemberName("ClearColor");
                ((XamlUserType)xamlType).AddMemberName("CustomDevice");
                ((XamlUserType)xamlType).AddMemberName("Device");
                ((XamlUserType)xamlType).AddMemberName("Dpi");
                ((XamlUserType)xamlType).AddMemberName("DpiScale");
                ((XamlUserType)xamlType).AddMemberName("ForceSoftwareRenderer");
                ((XamlUserType)xamlType).AddMemberName("ReadyToDraw");
                ((XamlUserType)xamlType).AddMemberName("Size");
                }
                break;
            case 40: //  CanvasDevice { Microsoft.Graphics.Canvas.CanvasDevice }
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_40_CanvasDevice; xt.SetIsReturnTypeStub();
                }
                break;
            case 41: // Int64
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 42: // Double
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 43: // LyricsOutlineLayer
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                xamlType = xt;
                xt.Activator = Activate_43_LyricsOutlineLayer;
                xt.StaticInitializer = StaticInitializer_43_LyricsOutlineLayer;
                ((XamlUserType)xamlType).AddMemberName("Text");
                ((XamlUserType)xamlType).AddMemberName("OutlineBrush");
                ((XamlUserType)xamlType).AddMemberName("OutlineThickness");
                ((XamlUserType)xamlType).AddMemberName("TextFontSize");
                ((XamlUserType)xamlType).AddMemberName("TextFontFamily");
                 xt.SetIsLocalType();
                }
                break;
            case 44: // Complex
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 45: // Double
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 46: // Microsoft.UI.Xaml.Media.Brush
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 47: // Microsoft.UI.Text.FontFamily
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 48: // LSSS_Lyrics
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_48_LSSS_Lyrics;
                xt.StaticInitializer = StaticInitializer_48_LSSS_Lyrics;
                ((XamlUserType)xamlType).AddMemberName("Lines");
                 xt.SetIsLocalType();
                }
                break;
            case 49: // ObservableCollection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PribeZa.LineItem>"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_49_ObservableCollection;  xt.CollectionAdd = VectorAdd_49_ObservableCollection;  xt.SetIsReturnTypeStub();
                }
                break;
            case 50: // Collection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_50_Collection;
                xt.StaticInitializer = StaticInitializer_50_Collection;  xt.CollectionAdd = VectorAdd_50_Collection; 
                }
                break;
            case 51: // LineItem
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_51_LineItem;
                xt.StaticInitializer = StaticInitializer_51_LineItem;
                ((XamlUserType)xamlType).AddMemberName("Index");
                    ((XamlUserType)xamlType).AddMemberName("Text");
                    ((XamlUserType)xamlType).AddMemberName("TimestampSeconds");
                    ((XamlUserType)xamlType).AddMemberName("IsActive");
                    ((XamlUserType)xamlType).AddMemberName("Countdown");
                    ((XamlUserType)xamlType).AddMemberName("IsSelected");
                    ((XamlUserType)xamlType).AddMemberName("Look");
                 xt.SetIsLocalType();
                }
                break;
            case 52: // Nullable
                {
                   var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                 xt.SetBoxedType(GetXamlTypeByName("Double"));
                    
                xt.BoxInstance = xt.BoxType<double>;
                xt.StaticInitializer = StaticInitializer_52_Nullable;
                xt.SetIsReturnTypeStub();
                }
                break;
            case 53: // LyricsLook
                {
                   var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_53_LyricsLook; xt.SetIsReturnTypeStub(); xt.SetIsLocalType();
                }
                break;
            case 54: // LSSS_Metronome
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_54_LSSS_Metronome;
                xt.StaticInitializer = StaticInitializer_54_LSSS_Metronome; xt.SetIsLocalType();
                }
                break;
            case 55: // LSSS_MicLatencyDialog
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                xamlType = xt;
                xt.Activator = Activate_55_LSSS_MicLatencyDialog;
                xt.StaticInitializer = StaticInitializer_55_LSSS_MicLatencyDialog;
                ((XamlUserType)xamlType).AddMemberName("MeasuredMs");
                 xt.SetIsLocalType();
                }
                break;
            case 56: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 57: // TimeSpan
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 58: // PerMilleToPercentConverter
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_58_PerMilleToPercentConverter;
                xt.StaticInitializer = StaticInitializer_58_PerMilleToPercentConverter; xt.SetIsLocalType();
                }
                break;
            case 59: // ValueThumbSlider
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Slider"));
                xamlType = xt;
                xt.Activator = Activate_59_ValueThumbSlider;
                xt.StaticInitializer = StaticInitializer_59_ValueThumbSlider;
                ((XamlUserType)xamlType).AddMemberName("ThumbKind");
                    ((XamlUserType)xamlType).AddMemberName("ThumbText");
                    ((XamlUserType)xamlType).AddMemberName("ThumbWidth");
                    ((XamlUserType)xamlType).AddMemberName("ThumbBrush");
                 xt.SetIsLocalType();
                }
                break;
            case 60: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 61: // ValueThumbKind
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_61_ValueThumbKind; xt.SetIsLocalType();
                
                        xt.AddEnumValue("Volume", global::PribeZa.ValueThumbKind.Volume);
                    
                        xt.AddEnumValue("Reverb", global::PribeZa.ValueThumbKind.Reverb);
                    
                        xt.AddEnumValue("Pan", global::PribeZa.ValueThumbKind.Pan);
                    
                        xt.AddEnumValue("Position", global::PribeZa.ValueThumbKind.Position);
                    
                        xt.AddEnumValue("Label", global::PribeZa.ValueThumbKind.Label);
                    
                }
                break;
            case 62: // SelectorBar
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_62_SelectorBar;
                xt.StaticInitializer = StaticInitializer_62_SelectorBar;
                 xt.SetContentPropertyName("Microsoft.UI.Xaml.Controls.SelectorBar.Items");
                    ((XamlUserType)xamlType).AddMemberName("Items");
                    ((XamlUserType)xamlType).AddMemberName("SelectedItem");
                }
                break;
            case 63: // IList`1
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        null);
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_63_IList;  xt.CollectionAdd = VectorAdd_63_IList;  xt.SetIsReturnTypeStub();
                }
                break;
            case 64: // SelectorBarItem
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer"));
                xamlType = xt;
                xt.Activator = Activate_64_SelectorBarItem;
                xt.StaticInitializer = StaticInitializer_64_SelectorBarItem;
                 xt.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                    ((XamlUserType)xamlType).AddMemberName("Text");
                    ((XamlUserType)xamlType).AddMemberName("Icon");
                }
                break;
            case 65: // ItemContainer
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_65_ItemContainer;
                xt.StaticInitializer = StaticInitializer_65_ItemContainer;
                 xt.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                    ((XamlUserType)xamlType).AddMemberName("Child");
                    ((XamlUserType)xamlType).AddMemberName("IsSelected");
                }
                break;
            case 66: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 67: // String
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 68: // NumberBox
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_68_NumberBox;
                xt.StaticInitializer = StaticInitializer_68_NumberBox;
                ((XamlUserType)xamlType).AddMemberName("Header");
                    ((XamlUserType)xamlType).AddMemberName("Value");
                    ((XamlUserType)xamlType).AddMemberName("SpinButtonPlacementMode");
                    ((XamlUserType)xamlType).AddMemberName("Minimum");
                    ((XamlUserType)xamlType).AddMemberName("Maximum");
                    ((XamlUserType)xamlType).AddMemberName("SmallChange");
                    ((XamlUserType)xamlType).AddMemberName("LargeChange");
                    ((XamlUserType)xamlType).AddMemberName("AcceptsExpression");
                    ((XamlUserType)xamlType).AddMemberName("Description");
                    ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((XamlUserType)xamlType).AddMemberName("IsWrapEnabled");
                    ((XamlUserType)xamlType).AddMemberName("NumberFormatter");
                    ((XamlUserType)xamlType).AddMemberName("PlaceholderText");
                    ((XamlUserType)xamlType).AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                    ((XamlUserType)xamlType).AddMemberName("SelectionFlyout");
                    ((XamlUserType)xamlType).AddMemberName("SelectionHighlightColor");
                    ((XamlUserType)xamlType).AddMemberName("Text");
                    ((XamlUserType)xamlType).AddMemberName("TextReadingOrder");
                    ((XamlUserType)xamlType).AddMemberName("ValidationMode");
                }
                break;
            case 69: // NumberBoxSpinButtonPlacementMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_69_NumberBoxSpinButtonPlacementMode;
                
                        xt.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                    
                        xt.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                    
                        xt.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    
                }
                break;
            case 70: // INumberFormatter2
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        null);
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_70_INumberFormatter2; xt.SetIsReturnTypeStub();
                }
                break;
            case 71: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 72: // Decimal
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 73: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 74: // NumberBoxValidationMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_74_NumberBoxValidationMode;
                
                        xt.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                    
                        xt.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    
                }
                break;
            case 75: // VolumeFaderMeter
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_75_VolumeFaderMeter;
                xt.StaticInitializer = StaticInitializer_75_VolumeFaderMeter;
                ((XamlUserType)xamlType).AddMemberName("Level");
                    ((XamlUserType)xamlType).AddMemberName("LevelR");
                    ((XamlUserType)xamlType).AddMemberName("IsStereo");
                    ((XamlUserType)xamlType).AddMemberName("Volume");
                    ((XamlUserType)xamlType).AddMemberName("SecondaryLevel");
                    ((XamlUserType)xamlType).AddMemberName("SecondaryVolume");
                    ((XamlUserType)xamlType).AddMemberName("IsDual");
                    ((XamlUserType)xamlType).AddMemberName("IsSecondaryEnabled");
                    ((XamlUserType)xamlType).AddMemberName("SecondaryToolTip");
                    ((XamlUserType)xamlType).AddMemberName("ShowFader");
                    ((XamlUserType)xamlType).AddMemberName("ShowTicks");
                    ((XamlUserType)xamlType).AddMemberName("ShowDbText");
                    ((XamlUserType)xamlType).AddMemberName("MeterHeight");
                    ((XamlUserType)xamlType).AddMemberName("IsVertical");
                 xt.SetIsLocalType();
                }
                break;
            case 76: // LSSS_Player
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_76_LSSS_Player;
                xt.StaticInitializer = StaticInitializer_76_LSSS_Player;
                ((XamlUserType)xamlType).AddMemberName("PlaylistItems");
                 xt.SetIsLocalType();
                }
                break;
            case 77: // ObservableCollection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PribeZa.PlaylistItemViewModel>"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_77_ObservableCollection;  xt.CollectionAdd = VectorAdd_77_ObservableCollection;  xt.SetIsReturnTypeStub();
                }
                break;
            case 78: // Collection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_78_Collection;
                xt.StaticInitializer = StaticInitializer_78_Collection;  xt.CollectionAdd = VectorAdd_78_Collection; 
                }
                break;
            case 79: // PlaylistItemViewModel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_79_PlaylistItemViewModel;
                xt.StaticInitializer = StaticInitializer_79_PlaylistItemViewModel;
                ((XamlUserType)xamlType).AddMemberName("FilePath");
                    ((XamlUserType)xamlType).AddMemberName("DisplayName");
                    ((XamlUserType)xamlType).AddMemberName("SongTitle");
                    ((XamlUserType)xamlType).AddMemberName("NameTooltip");
                    ((XamlUserType)xamlType).AddMemberName("RowColor");
                    ((XamlUserType)xamlType).AddMemberName("PlannedSec");
                    ((XamlUserType)xamlType).AddMemberName("IsLooping");
                    ((XamlUserType)xamlType).AddMemberName("DurationSec");
                    ((XamlUserType)xamlType).AddMemberName("DurationText");
                    ((XamlUserType)xamlType).AddMemberName("LoopIconVisibility");
                    ((XamlUserType)xamlType).AddMemberName("DurationTooltip");
                    ((XamlUserType)xamlType).AddMemberName("IsMissing");
                    ((XamlUserType)xamlType).AddMemberName("Highlight");
                 xt.SetIsLocalType();
                }
                break;
            case 80: // Boolean
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 81: // PlaylistItemViewModel.HighlightState
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_81_HighlightState; xt.SetIsLocalType();
                
                        xt.AddEnumValue("None", global::PribeZa.PlaylistItemViewModel.HighlightState.None);
                    
                        xt.AddEnumValue("Playing", global::PribeZa.PlaylistItemViewModel.HighlightState.Playing);
                    
                        xt.AddEnumValue("CurrentStopped", global::PribeZa.PlaylistItemViewModel.HighlightState.CurrentStopped);
                    
                }
                break;
            case 82: // FaderPositionToDbConverter
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_82_FaderPositionToDbConverter;
                xt.StaticInitializer = StaticInitializer_82_FaderPositionToDbConverter; xt.SetIsLocalType();
                }
                break;
            case 83: // MemberWrapPanel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                xamlType = xt;
                xt.Activator = Activate_83_MemberWrapPanel;
                xt.StaticInitializer = StaticInitializer_83_MemberWrapPanel;
                ((XamlUserType)xamlType).AddMemberName("ItemWidth");
                    ((XamlUserType)xamlType).AddMemberName("Columns");
                 xt.SetIsLocalType();
                }
                break;
            case 84: // PhraseWrapPanel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                xamlType = xt;
                xt.Activator = Activate_84_PhraseWrapPanel;
                xt.StaticInitializer = StaticInitializer_84_PhraseWrapPanel; xt.SetIsLocalType();
                }
                break;
            case 85: // NetFlowHost
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                xamlType = xt;
                xt.Activator = Activate_85_NetFlowHost;
                xt.StaticInitializer = StaticInitializer_85_NetFlowHost;
                ((XamlUserType)xamlType).AddMemberName("Member");
                    ((XamlUserType)xamlType).AddMemberName("Compact");
                 xt.SetIsLocalType();
                }
                break;
            case 86: // RoomMemberViewModel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_86_RoomMemberViewModel;
                xt.StaticInitializer = StaticInitializer_86_RoomMemberViewModel;
                ((XamlUserType)xamlType).AddMemberName("IsDummy");
                    ((XamlUserType)xamlType).AddMemberName("IsSelf");
                    ((XamlUserType)xamlType).AddMemberName("NameLook");
                    ((XamlUserType)xamlType).AddMemberName("SelfOnlyVisibility");
                    ((XamlUserType)xamlType).AddMemberName("PeerOnlyVisibility");
                    ((XamlUserType)xamlType).AddMemberName("IndividualFxVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SingleVolumeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SeparateVolumeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("VolumePanelVerticalAlignment");
                    ((XamlUserType)xamlType).AddMemberName("CardPadding");
                    ((XamlUserType)xamlType).AddMemberName("AvatarSize");
                    ((XamlUserType)xamlType).AddMemberName("AvatarColumnWidth");
                    ((XamlUserType)xamlType).AddMemberName("NameColumnWidth");
                    ((XamlUserType)xamlType).AddMemberName("NameColumnSpan");
                    ((XamlUserType)xamlType).AddMemberName("NameMaxLines");
                    ((XamlUserType)xamlType).AddMemberName("BadgesSingleRow");
                    ((XamlUserType)xamlType).AddMemberName("MuteIconSize");
                    ((XamlUserType)xamlType).AddMemberName("SelfMuteGlyphSize");
                    ((XamlUserType)xamlType).AddMemberName("MuteGridRow");
                    ((XamlUserType)xamlType).AddMemberName("MuteGridColumn");
                    ((XamlUserType)xamlType).AddMemberName("GainGridRow");
                    ((XamlUserType)xamlType).AddMemberName("GainGridColumn");
                    ((XamlUserType)xamlType).AddMemberName("GainGridColumnSpan");
                    ((XamlUserType)xamlType).AddMemberName("CardMeterHeight");
                    ((XamlUserType)xamlType).AddMemberName("ShowFaderTicks");
                    ((XamlUserType)xamlType).AddMemberName("CommBarsVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetFlowCompact");
                    ((XamlUserType)xamlType).AddMemberName("NetFlowMargin");
                    ((XamlUserType)xamlType).AddMemberName("NetFlowHeight");
                    ((XamlUserType)xamlType).AddMemberName("SyncButtonHeight");
                    ((XamlUserType)xamlType).AddMemberName("SyncStackOrientation");
                    ((XamlUserType)xamlType).AddMemberName("SyncStackSpacing");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionOrientation");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionWidth");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionLabelFontSize");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionValueFontSize");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionLabelLineHeight");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionValueLineHeight");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionUnitMargin");
                    ((XamlUserType)xamlType).AddMemberName("SelfMonitorGlyph");
                    ((XamlUserType)xamlType).AddMemberName("Name");
                    ((XamlUserType)xamlType).AddMemberName("UserId");
                    ((XamlUserType)xamlType).AddMemberName("FigureUrl");
                    ((XamlUserType)xamlType).AddMemberName("IconUrl");
                    ((XamlUserType)xamlType).AddMemberName("AvatarSource");
                    ((XamlUserType)xamlType).AddMemberName("AvatarBackground");
                    ((XamlUserType)xamlType).AddMemberName("IsMuted");
                    ((XamlUserType)xamlType).AddMemberName("IsUnmuted");
                    ((XamlUserType)xamlType).AddMemberName("MuteIcon");
                    ((XamlUserType)xamlType).AddMemberName("Volume");
                    ((XamlUserType)xamlType).AddMemberName("BroadcastVolume");
                    ((XamlUserType)xamlType).AddMemberName("Pan");
                    ((XamlUserType)xamlType).AddMemberName("ReverbSend");
                    ((XamlUserType)xamlType).AddMemberName("EqBadgeForeground");
                    ((XamlUserType)xamlType).AddMemberName("IsBgmBroadcastEditable");
                    ((XamlUserType)xamlType).AddMemberName("BgmBroadcastLaneToolTip");
                    ((XamlUserType)xamlType).AddMemberName("BgmVolumeSectionVisibility");
                    ((XamlUserType)xamlType).AddMemberName("BgmVolumeLinked");
                    ((XamlUserType)xamlType).AddMemberName("IsBgmVolumeEditable");
                    ((XamlUserType)xamlType).AddMemberName("BgmVolume");
                    ((XamlUserType)xamlType).AddMemberName("BgmBroadcastVolume");
                    ((XamlUserType)xamlType).AddMemberName("BgmLevel");
                    ((XamlUserType)xamlType).AddMemberName("BgmMeterLevelTop");
                    ((XamlUserType)xamlType).AddMemberName("BgmMeterLevelR");
                    ((XamlUserType)xamlType).AddMemberName("IsBgmStereoLevel");
                    ((XamlUserType)xamlType).AddMemberName("BgmBroadcastLevel");
                    ((XamlUserType)xamlType).AddMemberName("ReverbEnabled");
                    ((XamlUserType)xamlType).AddMemberName("LatencyLineText");
                    ((XamlUserType)xamlType).AddMemberName("FlowTx");
                    ((XamlUserType)xamlType).AddMemberName("FlowRx");
                    ((XamlUserType)xamlType).AddMemberName("FlowOutage");
                    ((XamlUserType)xamlType).AddMemberName("TxBufferMsText");
                    ((XamlUserType)xamlType).AddMemberName("TxNetworkMsText");
                    ((XamlUserType)xamlType).AddMemberName("RxBufferMsText");
                    ((XamlUserType)xamlType).AddMemberName("CommsStateText");
                    ((XamlUserType)xamlType).AddMemberName("CommsStateToolTip");
                    ((XamlUserType)xamlType).AddMemberName("CommsStateForeground");
                    ((XamlUserType)xamlType).AddMemberName("CommsTxIconVisibility");
                    ((XamlUserType)xamlType).AddMemberName("CommsRxIconVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetTipHeadText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipHeadNote");
                    ((XamlUserType)xamlType).AddMemberName("NetTipHeadNoteVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetTipTxText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipRxText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipTxVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetTipRxVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetTipTxLatencyText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipRxLatencyText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipRttText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipAudioRttText");
                    ((XamlUserType)xamlType).AddMemberName("NetTipRequestVisibility");
                    ((XamlUserType)xamlType).AddMemberName("TxValueBackground");
                    ((XamlUserType)xamlType).AddMemberName("TxValueForeground");
                    ((XamlUserType)xamlType).AddMemberName("RxValueBackground");
                    ((XamlUserType)xamlType).AddMemberName("RxValueForeground");
                    ((XamlUserType)xamlType).AddMemberName("RevertRemoteRequestText");
                    ((XamlUserType)xamlType).AddMemberName("RevertRemoteRequestVisibility");
                    ((XamlUserType)xamlType).AddMemberName("RxNetworkMsText");
                    ((XamlUserType)xamlType).AddMemberName("PanVisibility");
                    ((XamlUserType)xamlType).AddMemberName("PanColumnWidth");
                    ((XamlUserType)xamlType).AddMemberName("ReverbColumnWidth");
                    ((XamlUserType)xamlType).AddMemberName("MicOffsetText");
                    ((XamlUserType)xamlType).AddMemberName("RttBottomText");
                    ((XamlUserType)xamlType).AddMemberName("IsSynced");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionText");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SyncCorrectionToolTip");
                    ((XamlUserType)xamlType).AddMemberName("LpcBypassActive");
                    ((XamlUserType)xamlType).AddMemberName("LpcBypassVisibility");
                    ((XamlUserType)xamlType).AddMemberName("IsRoomOwner");
                    ((XamlUserType)xamlType).AddMemberName("OwnerBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("Ipv6RouteActive");
                    ((XamlUserType)xamlType).AddMemberName("Ipv6BadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("RelayBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("RelayBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("LanBadgeText");
                    ((XamlUserType)xamlType).AddMemberName("LanBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("LanBadgeNormalVisibility");
                    ((XamlUserType)xamlType).AddMemberName("LanBadgeWarnVisibility");
                    ((XamlUserType)xamlType).AddMemberName("InterfaceBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("InterfaceBadgeText");
                    ((XamlUserType)xamlType).AddMemberName("InterfaceBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("MicBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("MicBadgeText");
                    ((XamlUserType)xamlType).AddMemberName("MicBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("NetworkBadgeNormalVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetworkBadgeWarnVisibility");
                    ((XamlUserType)xamlType).AddMemberName("NetworkBadgeText");
                    ((XamlUserType)xamlType).AddMemberName("NetworkBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("FamilyMismatchActive");
                    ((XamlUserType)xamlType).AddMemberName("FamilyMismatchVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SampleRateMismatchToolTip");
                    ((XamlUserType)xamlType).AddMemberName("SampleRateMismatchVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SyncButtonVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SyncButtonToolTip");
                    ((XamlUserType)xamlType).AddMemberName("SyncButtonOpacity");
                    ((XamlUserType)xamlType).AddMemberName("IsBgmPlaying");
                    ((XamlUserType)xamlType).AddMemberName("BgmBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("TransferBadgeText");
                    ((XamlUserType)xamlType).AddMemberName("TransferBadgeTooltip");
                    ((XamlUserType)xamlType).AddMemberName("TransferBadgeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("LocalBgmNoticeVisibility");
                    ((XamlUserType)xamlType).AddMemberName("CanManageMembers");
                    ((XamlUserType)xamlType).AddMemberName("ManageMembersVisibility");
                    ((XamlUserType)xamlType).AddMemberName("Level");
                    ((XamlUserType)xamlType).AddMemberName("MeterLevelTop");
                    ((XamlUserType)xamlType).AddMemberName("MeterLevelR");
                    ((XamlUserType)xamlType).AddMemberName("IsStereoLevel");
                    ((XamlUserType)xamlType).AddMemberName("BroadcastLevel");
                    ((XamlUserType)xamlType).AddMemberName("TailVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SelfBgmRowVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SelfAppRowVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SelfBgmVolume");
                    ((XamlUserType)xamlType).AddMemberName("SelfBgmLevelTop");
                    ((XamlUserType)xamlType).AddMemberName("SelfBgmLevelR");
                    ((XamlUserType)xamlType).AddMemberName("IsSelfBgmStereo");
                    ((XamlUserType)xamlType).AddMemberName("SelfAppVolume");
                    ((XamlUserType)xamlType).AddMemberName("SelfAppLevel");
                    ((XamlUserType)xamlType).AddMemberName("SelfAppLevelR");
                 xt.SetIsLocalType();
                }
                break;
            case 87: // SendBar
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_87_SendBar;
                xt.StaticInitializer = StaticInitializer_87_SendBar;
                ((XamlUserType)xamlType).AddMemberName("Send");
                    ((XamlUserType)xamlType).AddMemberName("ReverbEnabled");
                    ((XamlUserType)xamlType).AddMemberName("LabelToolTip");
                 xt.SetIsLocalType();
                }
                break;
            case 88: // PanBar
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_88_PanBar;
                xt.StaticInitializer = StaticInitializer_88_PanBar;
                ((XamlUserType)xamlType).AddMemberName("Pan");
                 xt.SetIsLocalType();
                }
                break;
            case 89: // BadgeWrapPanel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                xamlType = xt;
                xt.Activator = Activate_89_BadgeWrapPanel;
                xt.StaticInitializer = StaticInitializer_89_BadgeWrapPanel;
                ((XamlUserType)xamlType).AddMemberName("LeftAligned");
                    ((XamlUserType)xamlType).AddMemberName("SingleRow");
                 xt.SetIsLocalType();
                }
                break;
            case 90: // Expander
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                xamlType = xt;
                xt.Activator = Activate_90_Expander;
                xt.StaticInitializer = StaticInitializer_90_Expander;
                ((XamlUserType)xamlType).AddMemberName("Header");
                    ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((XamlUserType)xamlType).AddMemberName("ExpandDirection");
                    ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((XamlUserType)xamlType).AddMemberName("HeaderTemplateSelector");
                    ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                }
                break;
            case 91: // ExpandDirection
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_91_ExpandDirection;
                
                        xt.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    
                        xt.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    
                }
                break;
            case 92: // UIElement
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 93: // ExpanderTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_93_ExpanderTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 94: // RoomMessageBanner
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_94_RoomMessageBanner;
                xt.StaticInitializer = StaticInitializer_94_RoomMessageBanner;
                ((XamlUserType)xamlType).AddMemberName("MessageText");
                    ((XamlUserType)xamlType).AddMemberName("MessageColor");
                 xt.SetIsLocalType();
                }
                break;
            case 95: // RoomMicFxStrip
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                xamlType = xt;
                xt.Activator = Activate_95_RoomMicFxStrip;
                xt.StaticInitializer = StaticInitializer_95_RoomMicFxStrip;
                ((XamlUserType)xamlType).AddMemberName("BodyHeight");
                 xt.SetIsLocalType();
                }
                break;
            case 96: // InfoBadge
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_96_InfoBadge;
                xt.StaticInitializer = StaticInitializer_96_InfoBadge;
                ((XamlUserType)xamlType).AddMemberName("IconSource");
                    ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    ((XamlUserType)xamlType).AddMemberName("Value");
                }
                break;
            case 97: // InfoBadgeTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_97_InfoBadgeTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 98: // TeachingTip
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                xamlType = xt;
                xt.Activator = Activate_98_TeachingTip;
                xt.StaticInitializer = StaticInitializer_98_TeachingTip;
                ((XamlUserType)xamlType).AddMemberName("Target");
                    ((XamlUserType)xamlType).AddMemberName("Title");
                    ((XamlUserType)xamlType).AddMemberName("IsLightDismissEnabled");
                    ((XamlUserType)xamlType).AddMemberName("ActionButtonContent");
                    ((XamlUserType)xamlType).AddMemberName("ActionButtonStyle");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonContent");
                    ((XamlUserType)xamlType).AddMemberName("ActionButtonCommand");
                    ((XamlUserType)xamlType).AddMemberName("ActionButtonCommandParameter");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonCommand");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonCommandParameter");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonStyle");
                    ((XamlUserType)xamlType).AddMemberName("HeroContent");
                    ((XamlUserType)xamlType).AddMemberName("HeroContentPlacement");
                    ((XamlUserType)xamlType).AddMemberName("IconSource");
                    ((XamlUserType)xamlType).AddMemberName("IsOpen");
                    ((XamlUserType)xamlType).AddMemberName("PlacementMargin");
                    ((XamlUserType)xamlType).AddMemberName("PreferredPlacement");
                    ((XamlUserType)xamlType).AddMemberName("ShouldConstrainToRootBounds");
                    ((XamlUserType)xamlType).AddMemberName("Subtitle");
                    ((XamlUserType)xamlType).AddMemberName("TailVisibility");
                    ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                }
                break;
            case 99: // Object
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 100: // TeachingTipHeroContentPlacementMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_100_TeachingTipHeroContentPlacementMode;
                
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Auto);
                    
                        xt.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Top);
                    
                        xt.AddEnumValue("Bottom", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Bottom);
                    
                }
                break;
            case 101: // Thickness
                {
                   var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_101_Thickness;
                ((XamlUserType)xamlType).AddMemberName("Left");
                    ((XamlUserType)xamlType).AddMemberName("Top");
                    ((XamlUserType)xamlType).AddMemberName("Right");
                    ((XamlUserType)xamlType).AddMemberName("Bottom");
                }
                break;
            case 102: // TeachingTipPlacementMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_102_TeachingTipPlacementMode;
                
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Auto);
                    
                        xt.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Top);
                    
                        xt.AddEnumValue("Bottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Bottom);
                    
                        xt.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Left);
                    
                        xt.AddEnumValue("Right", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Right);
                    
                        xt.AddEnumValue("TopRight", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.TopRight);
                    
                        xt.AddEnumValue("TopLeft", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.TopLeft);
                    
                        xt.AddEnumValue("BottomRight", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.BottomRight);
                    
                        xt.AddEnumValue("BottomLeft", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.BottomLeft);
                    
                        xt.AddEnumValue("LeftTop", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.LeftTop);
                    
                        xt.AddEnumValue("LeftBottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.LeftBottom);
                    
                        xt.AddEnumValue("RightTop", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.RightTop);
                    
                        xt.AddEnumValue("RightBottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.RightBottom);
                    
                        xt.AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Center);
                    
                }
                break;
            case 103: // TeachingTipTailVisibility
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_103_TeachingTipTailVisibility;
                
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Auto);
                    
                        xt.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Visible);
                    
                        xt.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Collapsed);
                    
                }
                break;
            case 104: // TeachingTipTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_104_TeachingTipTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 105: // LSSS_Room
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType = xt;
                xt.Activator = Activate_105_LSSS_Room;
                xt.StaticInitializer = StaticInitializer_105_LSSS_Room;
                ((XamlUserType)xamlType).AddMemberName("Members");
                    ((XamlUserType)xamlType).AddMemberName("RemoteDiagnosisFindings");
                 xt.SetIsLocalType();
                }
                break;
            case 106: // ObservableCollection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PribeZa.RoomMemberViewModel>"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_106_ObservableCollection;  xt.CollectionAdd = VectorAdd_106_ObservableCollection;  xt.SetIsReturnTypeStub();
                }
                break;
            case 107: // Collection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_107_Collection;
                xt.StaticInitializer = StaticInitializer_107_Collection;  xt.CollectionAdd = VectorAdd_107_Collection; 
                }
                break;
            case 108: // MemberNameLook
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_108_MemberNameLook; xt.SetIsReturnTypeStub(); xt.SetIsLocalType();
                }
                break;
            case 109: // Double
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 110: // GridLength
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_110_GridLength; xt.SetIsReturnTypeStub();
                }
                break;
            case 111: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 112: // String
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 113: // NetFlowSeries
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_113_NetFlowSeries; xt.SetIsReturnTypeStub(); xt.SetIsLocalType();
                }
                break;
            case 114: // ObservableCollection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PribeZa.RemoteDiagnosisFindingViewModel>"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_114_ObservableCollection;  xt.CollectionAdd = VectorAdd_114_ObservableCollection;  xt.SetIsReturnTypeStub();
                }
                break;
            case 115: // Collection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_115_Collection;
                xt.StaticInitializer = StaticInitializer_115_Collection;  xt.CollectionAdd = VectorAdd_115_Collection; 
                }
                break;
            case 116: // RemoteDiagnosisFindingViewModel
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_116_RemoteDiagnosisFindingViewModel;
                xt.StaticInitializer = StaticInitializer_116_RemoteDiagnosisFindingViewModel;
                ((XamlUserType)xamlType).AddMemberName("Severity");
                    ((XamlUserType)xamlType).AddMemberName("Title");
                    ((XamlUserType)xamlType).AddMemberName("Detail");
                    ((XamlUserType)xamlType).AddMemberName("SuggestedAction");
                    ((XamlUserType)xamlType).AddMemberName("Brush");
                 xt.SetIsLocalType();
                }
                break;
            case 117: // LSSS_Ruler
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_117_LSSS_Ruler;
                xt.StaticInitializer = StaticInitializer_117_LSSS_Ruler; xt.SetIsLocalType();
                }
                break;
            case 118: // NavigationView
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                xamlType = xt;
                xt.Activator = Activate_118_NavigationView;
                xt.StaticInitializer = StaticInitializer_118_NavigationView;
                ((XamlUserType)xamlType).AddMemberName("PaneDisplayMode");
                    ((XamlUserType)xamlType).AddMemberName("IsSettingsVisible");
                    ((XamlUserType)xamlType).AddMemberName("IsBackButtonVisible");
                    ((XamlUserType)xamlType).AddMemberName("IsPaneToggleButtonVisible");
                    ((XamlUserType)xamlType).AddMemberName("OpenPaneLength");
                    ((XamlUserType)xamlType).AddMemberName("MenuItems");
                    ((XamlUserType)xamlType).AddMemberName("AlwaysShowHeader");
                    ((XamlUserType)xamlType).AddMemberName("AutoSuggestBox");
                    ((XamlUserType)xamlType).AddMemberName("CompactModeThresholdWidth");
                    ((XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                    ((XamlUserType)xamlType).AddMemberName("ContentOverlay");
                    ((XamlUserType)xamlType).AddMemberName("DisplayMode");
                    ((XamlUserType)xamlType).AddMemberName("ExpandedModeThresholdWidth");
                    ((XamlUserType)xamlType).AddMemberName("FooterMenuItems");
                    ((XamlUserType)xamlType).AddMemberName("FooterMenuItemsSource");
                    ((XamlUserType)xamlType).AddMemberName("Header");
                    ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((XamlUserType)xamlType).AddMemberName("IsBackEnabled");
                    ((XamlUserType)xamlType).AddMemberName("IsPaneOpen");
                    ((XamlUserType)xamlType).AddMemberName("IsPaneVisible");
                    ((XamlUserType)xamlType).AddMemberName("IsTitleBarAutoPaddingEnabled");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemContainerStyle");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemContainerStyleSelector");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemTemplate");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemTemplateSelector");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                    ((XamlUserType)xamlType).AddMemberName("OverflowLabelMode");
                    ((XamlUserType)xamlType).AddMemberName("PaneCustomContent");
                    ((XamlUserType)xamlType).AddMemberName("PaneFooter");
                    ((XamlUserType)xamlType).AddMemberName("PaneHeader");
                    ((XamlUserType)xamlType).AddMemberName("PaneTitle");
                    ((XamlUserType)xamlType).AddMemberName("PaneToggleButtonStyle");
                    ((XamlUserType)xamlType).AddMemberName("SelectedItem");
                    ((XamlUserType)xamlType).AddMemberName("SelectionFollowsFocus");
                    ((XamlUserType)xamlType).AddMemberName("SettingsItem");
                    ((XamlUserType)xamlType).AddMemberName("ShoulderNavigationEnabled");
                    ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                }
                break;
            case 119: // NavigationViewPaneDisplayMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_119_NavigationViewPaneDisplayMode;
                
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    
                        xt.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    
                        xt.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    
                        xt.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    
                        xt.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    
                }
                break;
            case 120: // NavigationViewBackButtonVisible
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_120_NavigationViewBackButtonVisible;
                
                        xt.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    
                        xt.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    
                }
                break;
            case 121: // IList`1
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        null);
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_121_IList;  xt.CollectionAdd = VectorAdd_121_IList;  xt.SetIsReturnTypeStub();
                }
                break;
            case 122: // Object
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 123: // NavigationViewDisplayMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_123_NavigationViewDisplayMode;
                
                        xt.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    
                        xt.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    
                        xt.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    
                }
                break;
            case 124: // String
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 125: // NavigationViewOverflowLabelMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_125_NavigationViewOverflowLabelMode;
                
                        xt.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    
                        xt.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    
                }
                break;
            case 126: // NavigationViewSelectionFollowsFocus
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_126_NavigationViewSelectionFollowsFocus;
                
                        xt.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    
                        xt.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    
                }
                break;
            case 127: // NavigationViewShoulderNavigationEnabled
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_127_NavigationViewShoulderNavigationEnabled;
                
                        xt.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    
                        xt.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    
                        xt.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    
                }
                break;
            case 128: // NavigationViewTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_128_NavigationViewTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 129: // NavigationViewItem
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                xamlType = xt;
                xt.Activator = Activate_129_NavigationViewItem;
                xt.StaticInitializer = StaticInitializer_129_NavigationViewItem;
                ((XamlUserType)xamlType).AddMemberName("InfoBadge");
                    ((XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                    ((XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                    ((XamlUserType)xamlType).AddMemberName("Icon");
                    ((XamlUserType)xamlType).AddMemberName("IsChildSelected");
                    ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((XamlUserType)xamlType).AddMemberName("MenuItems");
                    ((XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                    ((XamlUserType)xamlType).AddMemberName("SelectsOnInvoked");
                }
                break;
            case 130: // NavigationViewItemBase
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_130_NavigationViewItemBase;
                 
                    ((XamlUserType)xamlType).AddMemberName("IsSelected");
                }
                break;
            case 131: // BufferSizeToolTipConverter
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_131_BufferSizeToolTipConverter;
                xt.StaticInitializer = StaticInitializer_131_BufferSizeToolTipConverter;
                ((XamlUserType)xamlType).AddMemberName("RequestPrecision");
                 xt.SetIsLocalType();
                }
                break;
            case 132: // LSSS_Setting
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_132_LSSS_Setting;
                ((XamlUserType)xamlType).AddMemberName("AvatarRows");
                 xt.SetIsLocalType();
                }
                break;
            case 133: // ObservableCollection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PribeZa.AvatarLibraryRowVm>"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_133_ObservableCollection;  xt.CollectionAdd = VectorAdd_133_ObservableCollection;  xt.SetIsReturnTypeStub();
                }
                break;
            case 134: // Collection
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.Activator = Activate_134_Collection;
                xt.StaticInitializer = StaticInitializer_134_Collection;  xt.CollectionAdd = VectorAdd_134_Collection; 
                }
                break;
            case 135: // AvatarLibraryRowVm
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Object"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_135_AvatarLibraryRowVm;
                ((XamlUserType)xamlType).AddMemberName("Id");
                    ((XamlUserType)xamlType).AddMemberName("Name");
                    ((XamlUserType)xamlType).AddMemberName("IsActive");
                    ((XamlUserType)xamlType).AddMemberName("Thumbnail");
                    ((XamlUserType)xamlType).AddMemberName("ActiveVisibility");
                    ((XamlUserType)xamlType).AddMemberName("VrmVisibility");
                    ((XamlUserType)xamlType).AddMemberName("SwitchVisibility");
                 xt.SetIsLocalType();
                }
                break;
            case 136: // LSSS_SfxPad
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_136_LSSS_SfxPad;
                xt.StaticInitializer = StaticInitializer_136_LSSS_SfxPad; xt.SetIsLocalType();
                }
                break;
            case 137: // TabView
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                xamlType = xt;
                xt.Activator = Activate_137_TabView;
                xt.StaticInitializer = StaticInitializer_137_TabView;
                 xt.SetContentPropertyName("Microsoft.UI.Xaml.Controls.TabView.TabItems");
                    ((XamlUserType)xamlType).AddMemberName("TabItems");
                    ((XamlUserType)xamlType).AddMemberName("IsAddTabButtonVisible");
                    ((XamlUserType)xamlType).AddMemberName("CanReorderTabs");
                    ((XamlUserType)xamlType).AddMemberName("CanDragTabs");
                    ((XamlUserType)xamlType).AddMemberName("AddTabButtonCommand");
                    ((XamlUserType)xamlType).AddMemberName("AddTabButtonCommandParameter");
                    ((XamlUserType)xamlType).AddMemberName("AllowDropTabs");
                    ((XamlUserType)xamlType).AddMemberName("CanTearOutTabs");
                    ((XamlUserType)xamlType).AddMemberName("CloseButtonOverlayMode");
                    ((XamlUserType)xamlType).AddMemberName("SelectedIndex");
                    ((XamlUserType)xamlType).AddMemberName("SelectedItem");
                    ((XamlUserType)xamlType).AddMemberName("TabItemTemplate");
                    ((XamlUserType)xamlType).AddMemberName("TabItemTemplateSelector");
                    ((XamlUserType)xamlType).AddMemberName("TabItemsSource");
                    ((XamlUserType)xamlType).AddMemberName("TabStripFooter");
                    ((XamlUserType)xamlType).AddMemberName("TabStripFooterTemplate");
                    ((XamlUserType)xamlType).AddMemberName("TabStripHeader");
                    ((XamlUserType)xamlType).AddMemberName("TabStripHeaderTemplate");
                    ((XamlUserType)xamlType).AddMemberName("TabWidthMode");
                }
                break;
            case 138: // TabViewCloseButtonOverlayMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_138_TabViewCloseButtonOverlayMode;
                
                        xt.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Auto);
                    
                        xt.AddEnumValue("OnPointerOver", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.OnPointerOver);
                    
                        xt.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Always);
                    
                }
                break;
            case 139: // TabViewWidthMode
                {
                    var xt = new XamlUserType(this,typeName,
                        userType,
                        GetXamlTypeByName("System.Enum"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_139_TabViewWidthMode;
                
                        xt.AddEnumValue("Equal", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.Equal);
                    
                        xt.AddEnumValue("SizeToContent", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.SizeToContent);
                    
                        xt.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.Compact);
                    
                }
                break;
            case 140: // TabViewItem
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListViewItem"));
                xamlType = xt;
                xt.Activator = Activate_140_TabViewItem;
                xt.StaticInitializer = StaticInitializer_140_TabViewItem;
                ((XamlUserType)xamlType).AddMemberName("Header");
                    ((XamlUserType)xamlType).AddMemberName("IsClosable");
                    ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((XamlUserType)xamlType).AddMemberName("IconSource");
                    ((XamlUserType)xamlType).AddMemberName("TabViewTemplateSettings");
                }
                break;
            case 141: // Object
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 142: // TabViewItemTemplateSettings
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_142_TabViewItemTemplateSettings; xt.SetIsReturnTypeStub();
                }
                break;
            case 143: // LSSS_Stastics
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_143_LSSS_Stastics; xt.SetIsLocalType();
                }
                break;
            case 144: // LSSS_SyncMonitor
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_144_LSSS_SyncMonitor;
                xt.StaticInitializer = StaticInitializer_144_LSSS_SyncMonitor; xt.SetIsLocalType();
                }
                break;
            case 145: // LSSS_Wizard
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                xamlType = xt;
                xt.Activator = Activate_145_LSSS_Wizard;
                xt.StaticInitializer = StaticInitializer_145_LSSS_Wizard; xt.SetIsLocalType();
                }
                break;
            case 146: // LSSS_World
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_146_LSSS_World; xt.SetIsLocalType();
                }
                break;
            case 147: // MainWindow
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                xamlType = xt;
                xt.Activator = Activate_147_MainWindow;
                xt.StaticInitializer = StaticInitializer_147_MainWindow;
                ((XamlUserType)xamlType).AddMemberName("TitleBarMenuBudget");
                    ((XamlUserType)xamlType).AddMemberName("CurrentPage");
                 xt.SetIsLocalType();
                }
                break;
            case 148: // CornerRadius
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("System.ValueType"));
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_148_CornerRadius;
                ((XamlUserType)xamlType).AddMemberName("TopLeft");
                    ((XamlUserType)xamlType).AddMemberName("TopRight");
                    ((XamlUserType)xamlType).AddMemberName("BottomRight");
                    ((XamlUserType)xamlType).AddMemberName("BottomLeft");
                }
                break;
            case 149: // Int32
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                }
                break;
            case 150: // Microsoft.UI.Xaml.Controls.TreeViewNode
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                xamlType = xt;
                xt.Activator = Activate_150_TreeViewNode;
                xt.StaticInitializer = StaticInitializer_150_TreeViewNode;
                ((XamlUserType)xamlType).AddMemberName("Children");
                    ((XamlUserType)xamlType).AddMemberName("Content");
                    ((XamlUserType)xamlType).AddMemberName("Depth");
                    ((XamlUserType)xamlType).AddMemberName("HasChildren");
                    ((XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                    ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((XamlUserType)xamlType).AddMemberName("Parent");
                    xt.SetIsBindable();
                }
                break;
            case 151: // IList`1
                {
                    var xt = new XamlUserType(this, typeName,
                        userType,
                        null);
                xamlType = xt;
                xt.StaticInitializer = StaticInitializer_151_IList;  xt.CollectionAdd = VectorAdd_151_IList;  xt.SetIsReturnTypeStub();
                }
                break;
            }
            return xamlType;
        }
     }
}

#pragma warning restore 1591
