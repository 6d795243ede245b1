#pragma warning disable 1591

namespace PribeZa.PribeZa_XamlTypeInfo
{
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
    internal partial class XamlTypeInfoProvider
    {
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType( global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            lock(_xamlTypeCacheByType)
            {
                if(_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByType(type);
                if(typeIndex!=-1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }

                // We may create the placeholder for the return type and basetype while resolving
                // a property type, so continue and create a real type for the target type.
                if (xamlType == null || ((xamlType as XamlUserType) != null && (xamlType as XamlUserType).IsReturnTypeStub && !(xamlType as XamlUserType).IsLocalType) )
                {
                    // Check other namespaces.
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherType = CheckOtherMetadataProvidersForType(type);
                    // Keep the 1P placeholder, even though we can't build out the full type
                    // because we need the information about it being a return type etc.
                    if(otherType != null)
                    {
                        if(otherType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherType;
                        }
                    }
                }

                if(xamlType!=null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);  // By design: Same type can be found under multiple names, last one wins
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName( string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            lock(_xamlTypeCacheByType)
            {
                if(_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByName(typeName);
                if(typeIndex!=-1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }

                // We may create the placeholder for the return type and basetype while resolving
                // a property type, so continue and create a real type for the target type.
                if (xamlType == null || ((xamlType as XamlUserType) != null && (xamlType as XamlUserType).IsReturnTypeStub && !(xamlType as XamlUserType).IsLocalType) )
                {
                    // Check other namespaces.
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherType = CheckOtherMetadataProvidersForName(typeName);
                    // Keep the 1P placeholder, even though we can't build out the full type
                    // because we need the information about it being a return type etc.
                    if(otherType != null)
                    {
                        if(otherType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherType;
                        }
                    }
                }

                if(xamlType!=null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType); // By design: Same type can be found under multiple names, so the last one wins.
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName( string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember = null;
            lock(_xamlMembers)
            {
                if(_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }

                xamlMember = CreateXamlMember(longMemberName);
                if(xamlMember!=null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }

            return xamlMember;
        }

        private string[] _typeNameTable = null;
        private global::System.Type[] _typeTable = null;
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        private void InitTypeTables()
        {
            _typeNameTable = new global::System.String[152];

            _typeNameTable[0] = @"Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = @"Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = @"Object";
            _typeNameTable[3] = @"Boolean";
            _typeNameTable[4] = @"Windows.UI.Color";
            _typeNameTable[5] = @"System.ValueType";
            _typeNameTable[6] = @"Byte";
            _typeNameTable[7] = @"Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[8] = @"Microsoft.UI.Xaml.Controls.Primitives.ToggleButton";
            _typeNameTable[9] = @"Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[10] = @"Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[11] = @"Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[12] = @"Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[13] = @"PribeZa.LSSS_AsioIntervalWindow";
            _typeNameTable[14] = @"Microsoft.UI.Xaml.Window";
            _typeNameTable[15] = @"PribeZa.LSSS_Credits";
            _typeNameTable[16] = @"PribeZa.LSSS_Debug";
            _typeNameTable[17] = @"Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[18] = @"Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[19] = @"Double";
            _typeNameTable[20] = @"Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[21] = @"Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[22] = @"Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[23] = @"System.Enum";
            _typeNameTable[24] = @"Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[25] = @"System.Windows.Input.ICommand";
            _typeNameTable[26] = @"Microsoft.UI.Xaml.Style";
            _typeNameTable[27] = @"Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[28] = @"Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[29] = @"String";
            _typeNameTable[30] = @"Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[31] = @"Microsoft.UI.Xaml.Controls.PersonPicture";
            _typeNameTable[32] = @"Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[33] = @"Int32";
            _typeNameTable[34] = @"Windows.ApplicationModel.Contacts.Contact";
            _typeNameTable[35] = @"Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings";
            _typeNameTable[36] = @"PribeZa.LSSS_Login";
            _typeNameTable[37] = @"Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[38] = @"Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[39] = @"Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl";
            _typeNameTable[40] = @"Microsoft.Graphics.Canvas.CanvasDevice";
            _typeNameTable[41] = @"Single";
            _typeNameTable[42] = @"Windows.Foundation.Size";
            _typeNameTable[43] = @"PribeZa.LyricsOutlineLayer";
            _typeNameTable[44] = @"Microsoft.UI.Xaml.Controls.Grid";
            _typeNameTable[45] = @"Microsoft.UI.Xaml.Controls.Panel";
            _typeNameTable[46] = @"Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[47] = @"Microsoft.UI.Xaml.Media.FontFamily";
            _typeNameTable[48] = @"PribeZa.LSSS_Lyrics";
            _typeNameTable[49] = @"System.Collections.ObjectModel.ObservableCollection`1<PribeZa.LineItem>";
            _typeNameTable[50] = @"System.Collections.ObjectModel.Collection`1<PribeZa.LineItem>";
            _typeNameTable[51] = @"PribeZa.LineItem";
            _typeNameTable[52] = @"System.Nullable`1<Double>";
            _typeNameTable[53] = @"PribeZa.LyricsLook";
            _typeNameTable[54] = @"PribeZa.LSSS_Metronome";
            _typeNameTable[55] = @"PribeZa.LSSS_MicLatencyDialog";
            _typeNameTable[56] = @"Microsoft.UI.Xaml.Controls.ContentDialog";
            _typeNameTable[57] = @"Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[58] = @"PribeZa.PerMilleToPercentConverter";
            _typeNameTable[59] = @"PribeZa.ValueThumbSlider";
            _typeNameTable[60] = @"Microsoft.UI.Xaml.Controls.Slider";
            _typeNameTable[61] = @"PribeZa.ValueThumbKind";
            _typeNameTable[62] = @"Microsoft.UI.Xaml.Controls.SelectorBar";
            _typeNameTable[63] = @"System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>";
            _typeNameTable[64] = @"Microsoft.UI.Xaml.Controls.SelectorBarItem";
            _typeNameTable[65] = @"Microsoft.UI.Xaml.Controls.ItemContainer";
            _typeNameTable[66] = @"Microsoft.UI.Xaml.UIElement";
            _typeNameTable[67] = @"Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[68] = @"Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[69] = @"Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[70] = @"Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[71] = @"Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[72] = @"Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[73] = @"Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[74] = @"Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[75] = @"PribeZa.VolumeFaderMeter";
            _typeNameTable[76] = @"PribeZa.LSSS_Player";
            _typeNameTable[77] = @"System.Collections.ObjectModel.ObservableCollection`1<PribeZa.PlaylistItemViewModel>";
            _typeNameTable[78] = @"System.Collections.ObjectModel.Collection`1<PribeZa.PlaylistItemViewModel>";
            _typeNameTable[79] = @"PribeZa.PlaylistItemViewModel";
            _typeNameTable[80] = @"Microsoft.UI.Xaml.Visibility";
            _typeNameTable[81] = @"PribeZa.PlaylistItemViewModel.HighlightState";
            _typeNameTable[82] = @"PribeZa.FaderPositionToDbConverter";
            _typeNameTable[83] = @"PribeZa.MemberWrapPanel";
            _typeNameTable[84] = @"PribeZa.PhraseWrapPanel";
            _typeNameTable[85] = @"PribeZa.NetFlowHost";
            _typeNameTable[86] = @"PribeZa.RoomMemberViewModel";
            _typeNameTable[87] = @"PribeZa.SendBar";
            _typeNameTable[88] = @"PribeZa.PanBar";
            _typeNameTable[89] = @"PribeZa.BadgeWrapPanel";
            _typeNameTable[90] = @"Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[91] = @"Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[92] = @"Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[93] = @"Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[94] = @"PribeZa.RoomMessageBanner";
            _typeNameTable[95] = @"PribeZa.RoomMicFxStrip";
            _typeNameTable[96] = @"Microsoft.UI.Xaml.Controls.InfoBadge";
            _typeNameTable[97] = @"Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings";
            _typeNameTable[98] = @"Microsoft.UI.Xaml.Controls.TeachingTip";
            _typeNameTable[99] = @"Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[100] = @"Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode";
            _typeNameTable[101] = @"Microsoft.UI.Xaml.Thickness";
            _typeNameTable[102] = @"Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode";
            _typeNameTable[103] = @"Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility";
            _typeNameTable[104] = @"Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings";
            _typeNameTable[105] = @"PribeZa.LSSS_Room";
            _typeNameTable[106] = @"System.Collections.ObjectModel.ObservableCollection`1<PribeZa.RoomMemberViewModel>";
            _typeNameTable[107] = @"System.Collections.ObjectModel.Collection`1<PribeZa.RoomMemberViewModel>";
            _typeNameTable[108] = @"PribeZa.MemberNameLook";
            _typeNameTable[109] = @"Microsoft.UI.Xaml.VerticalAlignment";
            _typeNameTable[110] = @"Microsoft.UI.Xaml.GridLength";
            _typeNameTable[111] = @"Microsoft.UI.Xaml.Controls.Orientation";
            _typeNameTable[112] = @"Microsoft.UI.Xaml.Media.Imaging.BitmapImage";
            _typeNameTable[113] = @"PribeZa.NetFlowSeries";
            _typeNameTable[114] = @"System.Collections.ObjectModel.ObservableCollection`1<PribeZa.RemoteDiagnosisFindingViewModel>";
            _typeNameTable[115] = @"System.Collections.ObjectModel.Collection`1<PribeZa.RemoteDiagnosisFindingViewModel>";
            _typeNameTable[116] = @"PribeZa.RemoteDiagnosisFindingViewModel";
            _typeNameTable[117] = @"PribeZa.LSSS_Ruler";
            _typeNameTable[118] = @"Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[119] = @"Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[120] = @"Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[121] = @"System.Collections.Generic.IList`1<Object>";
            _typeNameTable[122] = @"Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[123] = @"Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[124] = @"Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[125] = @"Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[126] = @"Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[127] = @"Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[128] = @"Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[129] = @"Microsoft.UI.Xaml.Controls.NavigationViewItem";
            _typeNameTable[130] = @"Microsoft.UI.Xaml.Controls.NavigationViewItemBase";
            _typeNameTable[131] = @"PribeZa.BufferSizeToolTipConverter";
            _typeNameTable[132] = @"PribeZa.LSSS_Setting";
            _typeNameTable[133] = @"System.Collections.ObjectModel.ObservableCollection`1<PribeZa.AvatarLibraryRowVm>";
            _typeNameTable[134] = @"System.Collections.ObjectModel.Collection`1<PribeZa.AvatarLibraryRowVm>";
            _typeNameTable[135] = @"PribeZa.AvatarLibraryRowVm";
            _typeNameTable[136] = @"PribeZa.LSSS_SfxPad";
            _typeNameTable[137] = @"Microsoft.UI.Xaml.Controls.TabView";
            _typeNameTable[138] = @"Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode";
            _typeNameTable[139] = @"Microsoft.UI.Xaml.Controls.TabViewWidthMode";
            _typeNameTable[140] = @"Microsoft.UI.Xaml.Controls.TabViewItem";
            _typeNameTable[141] = @"Microsoft.UI.Xaml.Controls.ListViewItem";
            _typeNameTable[142] = @"Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings";
            _typeNameTable[143] = @"PribeZa.LSSS_Stastics";
            _typeNameTable[144] = @"PribeZa.LSSS_SyncMonitor";
            _typeNameTable[145] = @"PribeZa.LSSS_Wizard";
            _typeNameTable[146] = @"PribeZa.LSSS_World";
            _typeNameTable[147] = @"PribeZa.MainWindow";
            _typeNameTable[148] = @"Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[149] = @"Microsoft.UI.Xaml.Controls.Primitives.Thumb";
            _typeNameTable[150] = @"Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[151] = @"System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new global::System.Type[152];

            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::Windows.UI.Color);
            _typeTable[5] = typeof(global::System.ValueType);
            _typeTable[6] = typeof(global::System.Byte);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton);
            _typeTable[9] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[13] = typeof(global::PribeZa.LSSS_AsioIntervalWindow);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[15] = typeof(global::PribeZa.LSSS_Credits);
            _typeTable[16] = typeof(global::PribeZa.LSSS_Debug);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[19] = typeof(global::System.Double);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[23] = typeof(global::System.Enum);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[25] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[29] = typeof(global::System.String);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Controls.PersonPicture);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[33] = typeof(global::System.Int32);
            _typeTable[34] = typeof(global::Windows.ApplicationModel.Contacts.Contact);
            _typeTable[35] = typeof(global::Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings);
            _typeTable[36] = typeof(global::PribeZa.LSSS_Login);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[39] = typeof(global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl);
            _typeTable[40] = typeof(global::Microsoft.Graphics.Canvas.CanvasDevice);
            _typeTable[41] = typeof(global::System.Single);
            _typeTable[42] = typeof(global::Windows.Foundation.Size);
            _typeTable[43] = typeof(global::PribeZa.LyricsOutlineLayer);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.Grid);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Controls.Panel);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Media.FontFamily);
            _typeTable[48] = typeof(global::PribeZa.LSSS_Lyrics);
            _typeTable[49] = typeof(global::System.Collections.ObjectModel.ObservableCollection<PribeZa.LineItem>);
            _typeTable[50] = typeof(global::System.Collections.ObjectModel.Collection<PribeZa.LineItem>);
            _typeTable[51] = typeof(global::PribeZa.LineItem);
            _typeTable[52] = typeof(global::System.Nullable<global::System.Double>);
            _typeTable[53] = typeof(global::PribeZa.LyricsLook);
            _typeTable[54] = typeof(global::PribeZa.LSSS_Metronome);
            _typeTable[55] = typeof(global::PribeZa.LSSS_MicLatencyDialog);
            _typeTable[56] = typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[58] = typeof(global::PribeZa.PerMilleToPercentConverter);
            _typeTable[59] = typeof(global::PribeZa.ValueThumbSlider);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.Slider);
            _typeTable[61] = typeof(global::PribeZa.ValueThumbKind);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBar);
            _typeTable[63] = typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.SelectorBarItem>);
            _typeTable[64] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBarItem);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[68] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[70] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[72] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[73] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[74] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[75] = typeof(global::PribeZa.VolumeFaderMeter);
            _typeTable[76] = typeof(global::PribeZa.LSSS_Player);
            _typeTable[77] = typeof(global::System.Collections.ObjectModel.ObservableCollection<PribeZa.PlaylistItemViewModel>);
            _typeTable[78] = typeof(global::System.Collections.ObjectModel.Collection<PribeZa.PlaylistItemViewModel>);
            _typeTable[79] = typeof(global::PribeZa.PlaylistItemViewModel);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.Visibility);
            _typeTable[81] = typeof(global::PribeZa.PlaylistItemViewModel.HighlightState);
            _typeTable[82] = typeof(global::PribeZa.FaderPositionToDbConverter);
            _typeTable[83] = typeof(global::PribeZa.MemberWrapPanel);
            _typeTable[84] = typeof(global::PribeZa.PhraseWrapPanel);
            _typeTable[85] = typeof(global::PribeZa.NetFlowHost);
            _typeTable[86] = typeof(global::PribeZa.RoomMemberViewModel);
            _typeTable[87] = typeof(global::PribeZa.SendBar);
            _typeTable[88] = typeof(global::PribeZa.PanBar);
            _typeTable[89] = typeof(global::PribeZa.BadgeWrapPanel);
            _typeTable[90] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[92] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[93] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[94] = typeof(global::PribeZa.RoomMessageBanner);
            _typeTable[95] = typeof(global::PribeZa.RoomMicFxStrip);
            _typeTable[96] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[97] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings);
            _typeTable[98] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip);
            _typeTable[99] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[100] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode);
            _typeTable[101] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[102] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode);
            _typeTable[103] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility);
            _typeTable[104] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings);
            _typeTable[105] = typeof(global::PribeZa.LSSS_Room);
            _typeTable[106] = typeof(global::System.Collections.ObjectModel.ObservableCollection<PribeZa.RoomMemberViewModel>);
            _typeTable[107] = typeof(global::System.Collections.ObjectModel.Collection<PribeZa.RoomMemberViewModel>);
            _typeTable[108] = typeof(global::PribeZa.MemberNameLook);
            _typeTable[109] = typeof(global::Microsoft.UI.Xaml.VerticalAlignment);
            _typeTable[110] = typeof(global::Microsoft.UI.Xaml.GridLength);
            _typeTable[111] = typeof(global::Microsoft.UI.Xaml.Controls.Orientation);
            _typeTable[112] = typeof(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage);
            _typeTable[113] = typeof(global::PribeZa.NetFlowSeries);
            _typeTable[114] = typeof(global::System.Collections.ObjectModel.ObservableCollection<PribeZa.RemoteDiagnosisFindingViewModel>);
            _typeTable[115] = typeof(global::System.Collections.ObjectModel.Collection<PribeZa.RemoteDiagnosisFindingViewModel>);
            _typeTable[116] = typeof(global::PribeZa.RemoteDiagnosisFindingViewModel);
            _typeTable[117] = typeof(global::PribeZa.LSSS_Ruler);
            _typeTable[118] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[119] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[120] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[121] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[122] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[123] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[124] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[125] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[126] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[127] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[128] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[129] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[130] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[131] = typeof(global::PribeZa.BufferSizeToolTipConverter);
            _typeTable[132] = typeof(global::PribeZa.LSSS_Setting);
            _typeTable[133] = typeof(global::System.Collections.ObjectModel.ObservableCollection<PribeZa.AvatarLibraryRowVm>);
            _typeTable[134] = typeof(global::System.Collections.ObjectModel.Collection<PribeZa.AvatarLibraryRowVm>);
            _typeTable[135] = typeof(global::PribeZa.AvatarLibraryRowVm);
            _typeTable[136] = typeof(global::PribeZa.LSSS_SfxPad);
            _typeTable[137] = typeof(global::Microsoft.UI.Xaml.Controls.TabView);
            _typeTable[138] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode);
            _typeTable[139] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode);
            _typeTable[140] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem);
            _typeTable[141] = typeof(global::Microsoft.UI.Xaml.Controls.ListViewItem);
            _typeTable[142] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings);
            _typeTable[143] = typeof(global::PribeZa.LSSS_Stastics);
            _typeTable[144] = typeof(global::PribeZa.LSSS_SyncMonitor);
            _typeTable[145] = typeof(global::PribeZa.LSSS_Wizard);
            _typeTable[146] = typeof(global::PribeZa.LSSS_World);
            _typeTable[147] = typeof(global::PribeZa.MainWindow);
            _typeTable[148] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[149] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.Thumb);
            _typeTable[150] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[151] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);

        }

        private int LookupTypeIndexByName(string typeName)
        {
            if(_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
            // We do not have control over what we are given by XamlReader, it can be any case.
            // User declarations and compiler generated references should be exact. (Ordinal)
            if(0==global::System.String.CompareOrdinal(_typeNameTable[i], typeName))
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if(_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_9_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        private object Activate_13_LSSS_AsioIntervalWindow() { return new global::PribeZa.LSSS_AsioIntervalWindow(); }
        private object Activate_15_LSSS_Credits() { return new global::PribeZa.LSSS_Credits(); }
        private object Activate_16_LSSS_Debug() { return new global::PribeZa.LSSS_Debug(); }
        private object Activate_17_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_21_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        private object Activate_30_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        private object Activate_31_PersonPicture() { return new global::Microsoft.UI.Xaml.Controls.PersonPicture(); }
        private object Activate_34_Contact() { return new global::Windows.ApplicationModel.Contacts.Contact(); }
        private object Activate_36_LSSS_Login() { return new global::PribeZa.LSSS_Login(); }
    }
}
#pragma warning restore 1591
