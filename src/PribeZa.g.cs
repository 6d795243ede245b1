namespace PribeZa
{
    public sealed partial class LSSS_Room : 
        global::Microsoft.UI.Xaml.Controls.Page,
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// LSSS_Room_obj31_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private partial class LSSS_Room_obj31_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ILSSS_Room_Bindings
        {
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 31:
                        obj31 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        break;
                    case 32:
                        obj32 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 33:
                        obj33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 34:
                        obj34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        obj34Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBgmVolumeLinkedClick(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target)).Click += obj34Click;
                        break;
                    case 35:
                        obj35 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 36:
                        obj36 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 37:
                        obj37 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 38:
                        obj38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 39:
                        obj39 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj39VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBgmVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj39VolumeChangedByUser;

                        bindingsTracking.RegisterTwoWayListener_39(obj39);
                        break;
                    case 40:
                        obj40 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj40VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBgmVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj40VolumeChangedByUser;

                        obj40SecondaryVolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBgmBroadcastVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).SecondaryVolumeChangedByUser += obj40SecondaryVolumeChangedByUser;

                        bindingsTracking.RegisterTwoWayListener_40(obj40);
                        break;
                    case 41:
                        obj41 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj41VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSelfAppVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj41VolumeChangedByUser;

                        break;
                    case 42:
                        obj42 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj42VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSelfBgmVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj42VolumeChangedByUser;

                        break;
                    case 43:
                        obj43 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 44:
                        obj44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 46:
                        obj46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 47:
                        obj47 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 48:
                        obj48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 49:
                        obj49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 50:
                        obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 51:
                        obj51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 52:
                        obj52 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                        obj52Opening = (global::System.EventHandler<object>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnMemberMenuOpening(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target)).Opening += obj52Opening;
                        break;
                    case 53:
                        obj53 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                        obj53Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnMuteToggled(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target)).Click += obj53Click;

                        bindingsTracking.RegisterTwoWayListener_53(obj53);
                        break;
                    case 54:
                        obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj54Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBufferSettingClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj54Click;

                        break;
                    case 55:
                        obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj55Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnStasticsClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj55Click;

                        break;
                    case 56:
                        obj56 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj56Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnRemoteDiagnoseClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj56Click;

                        break;
                    case 57:
                        obj57 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj57Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnRevertRemoteRequestClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj57Click;

                        break;
                    case 58:
                        obj58 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj58Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnChannelStripClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj58Click;

                        break;
                    case 59:
                        obj59 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>(target);
                        break;
                    case 60:
                        obj60 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>(target);
                        break;
                    case 61:
                        obj61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj61Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnKickOnlyClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj61Click;

                        break;
                    case 62:
                        obj62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj62Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBanShortClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj62Click;

                        break;
                    case 63:
                        obj63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj63Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBanLongClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj63Click;

                        break;
                    case 64:
                        obj64 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                        obj64Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBanPermClick(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += obj64Click;

                        break;
                    case 65:
                        obj65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                        obj65Opening = (global::System.EventHandler<object>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSelfMemberMenuOpening(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target)).Opening += obj65Opening;
                        break;
                    case 66:
                        obj66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        obj66Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSyncClick(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target)).Click += obj66Click;

                        break;
                    case 67:
                        obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 68:
                        obj68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToolTip>(target);
                        obj68Opened = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSyncCorrectionToolTipOpened(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToolTip>(target).Opened += obj68Opened;
                        break;
                    case 69:
                        obj69 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 70:
                        obj70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 71:
                        obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 72:
                        obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToolTip>(target);
                        break;
                    case 73:
                        obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        obj73Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnSyncCorrectionClick(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += obj73Click;

                        obj73PointerEntered = (global::Microsoft.UI.Xaml.Input.PointerEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnNetStatusPointerEntered(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.UIElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).PointerEntered += obj73PointerEntered;

                        obj73PointerExited = (global::Microsoft.UI.Xaml.Input.PointerEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnNetStatusPointerExited(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.UIElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).PointerExited += obj73PointerExited;

                        break;
                    case 74:
                        obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        obj74Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnNetTipAdjustClick(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += obj74Click;

                        break;
                    case 75:
                        obj75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 76:
                        obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 77:
                        obj77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 78:
                        obj78 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 79:
                        obj79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 80:
                        obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 81:
                        obj81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 82:
                        obj82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 83:
                        obj83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 84:
                        obj84 = global::WinRT.CastExtensions.As<global::PribeZa.NetFlowHost>(target);
                        break;
                    case 85:
                        obj85 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 86:
                        obj86 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 87:
                        obj87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 88:
                        obj88 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 89:
                        obj89 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 90:
                        obj90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 91:
                        obj91 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 92:
                        obj92 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 93:
                        obj93 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 94:
                        obj94 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj94VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj94VolumeChangedByUser;

                        bindingsTracking.RegisterTwoWayListener_94(obj94);
                        break;
                    case 95:
                        obj95 = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
                        obj95VolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).VolumeChangedByUser += obj95VolumeChangedByUser;

                        obj95SecondaryVolumeChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnBroadcastVolumeChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target).SecondaryVolumeChangedByUser += obj95SecondaryVolumeChangedByUser;

                        bindingsTracking.RegisterTwoWayListener_95(obj95);
                        break;
                    case 96:
                        obj96 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        obj96SizeChanged = (global::Microsoft.UI.Xaml.SizeChangedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnReverbBarSizeChanged(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.FrameworkElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target)).SizeChanged += obj96SizeChanged;

                        break;
                    case 97:
                        obj97 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 98:
                        obj98 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 99:
                        obj99 = global::WinRT.CastExtensions.As<global::PribeZa.SendBar>(target);
                        obj99SendChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnReverbSendChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.SendBar>(target).SendChangedByUser += obj99SendChangedByUser;

                        obj99EnabledChangedByUser = (global::System.EventHandler<bool>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnReverbEnabledChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.SendBar>(target).EnabledChangedByUser += obj99EnabledChangedByUser;

                        break;
                    case 100:
                        obj100 = global::WinRT.CastExtensions.As<global::PribeZa.PanBar>(target);
                        obj100PanChangedByUser = (global::System.EventHandler<double>)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnPanChangedByUser(p0, p1);
                                }
                            }
                        );
                        global::WinRT.CastExtensions.As<global::PribeZa.PanBar>(target).PanChangedByUser += obj100PanChangedByUser;

                        break;
                    case 101:
                        obj101 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        obj101Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnChannelStripClick(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += obj101Click;

                        break;
                    case 102:
                        obj102 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        obj102Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnMuteToggled(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target)).Click += obj102Click;

                        bindingsTracking.RegisterTwoWayListener_102(obj102);
                        break;
                    case 103:
                        obj103 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        obj103Click = (global::Microsoft.UI.Xaml.RoutedEventHandler)(
                            (p0, p1) =>
                            {
                                if (dataRoot != null)
                                {
                                    dataRoot.OnMuteToggled(p0, p1);
                                }
                            }
                        );
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target)).Click += obj103Click;

                        bindingsTracking.RegisterTwoWayListener_103(obj103);
                        break;
                    case 104:
                        obj104 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 105:
                        obj105 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 106:
                        obj106 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                        break;
                    case 107:
                        obj107 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 108:
                        obj108 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 109:
                        obj109 = global::WinRT.CastExtensions.As<global::PribeZa.BadgeWrapPanel>(target);
                        break;
                    case 110:
                        obj110 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 111:
                        obj111 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 112:
                        obj112 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 113:
                        obj113 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 114:
                        obj114 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 115:
                        obj115 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 116:
                        obj116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 117:
                        obj117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 118:
                        obj118 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 119:
                        obj119 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 120:
                        obj120 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 121:
                        obj121 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 122:
                        obj122 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 123:
                        obj123 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 124:
                        obj124 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 125:
                        obj125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 126:
                        obj126 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 127:
                        obj127 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 128:
                        obj128 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 129:
                        obj129 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 130:
                        obj130 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 131:
                        obj131 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                        break;
                    case 132:
                        obj132 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PersonPicture>(target);
                        break;
                    default:
                        break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if(SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
        }
    }
}
