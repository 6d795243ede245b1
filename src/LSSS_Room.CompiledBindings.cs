/*
 * Connects the room page's compiled bindings to its controls and data. Each bindings class
 * receives its controls through Connect by connection id and keeps a data root. Its Update_ chain
 * then pushes values from that root into control properties through XamlBindingSetters. An int
 * bitmask picks which updates run: NOT_PHASED for a full refresh, DATA_CHANGED for change
 * notifications, and 1 << phase for phased list-container loading. Tracking classes hold only a
 * weak reference back to their bindings object. They subscribe to PropertyChanged,
 * CollectionChanged or dependency-property callbacks and turn those events into targeted updates,
 * while two-way listeners send fader volume and toggle state changes back through UpdateTwoWay_
 * methods.
 */
namespace PribeZa
{
    public sealed partial class LSSS_Room : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class LSSS_Room_obj31_Bindings : 
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ILSSS_Room_Bindings
        {
            private partial class LSSS_Room_obj31_BindingsTracking
            {
                /// <summary>
                /// Moves the PropertyChanged subscription from the current data root to the new
                /// member view model, so PropertyChanged_ is attached to at most the one root this
                /// method last set. The old root is detached before dataRoot is overwritten,
                /// because that reference is the only way to remove the handler.
                /// </summary>
                public void UpdateChildListeners_(global::PribeZa.RoomMemberViewModel obj)
                {
                    // When TryGetBindingObject yields null, no subscription is touched and
                    // dataRoot is left as it is.
                    LSSS_Room_obj31_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }

                        // A null member detaches the old root and attaches nothing.
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
                /// <summary>
                /// Runs when UriSource changes on the tracked mute icon bitmap. It reads the new
                /// value from the sender and passes it with DATA_CHANGED, so the update runs as a
                /// change notification rather than a full refresh.
                /// </summary>
                public void DependencyPropertyChanged_MuteIcon_UriSource(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    LSSS_Room_obj31_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        // The cast guards the callback: a sender that is not a BitmapImage
                        // produces no update.
                        global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage obj = sender as global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage;
                        if (obj != null)
                        {
                            bindings.Update_MuteIcon_UriSource(obj.UriSource, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Keeps one UriSource callback registered, on the BitmapImage the binding path
                /// currently reaches. Passing the same bitmap again skips the whole body, so
                /// repeated updates do not stack callbacks on one image.
                /// </summary>
                public void UpdateChildListeners_MuteIcon(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage obj)
                {
                    if(obj != cache_MuteIcon)
                    {
                        if (cache_MuteIcon != null)
                        {
                            ((global::Microsoft.UI.Xaml.DependencyObject)cache_MuteIcon).UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage.UriSourceProperty, tokenDPC_MuteIcon_UriSource);
                            // The cache is cleared here so that a null obj leaves nothing tracked.
                            cache_MuteIcon = null;
                        }

                        if (obj != null)
                        {
                            cache_MuteIcon = obj;
                            // The token is stored for the later unregister call. Example:
                            // switching from bitmap A to B unregisters A's token, then stores B's
                            // new token.
                            tokenDPC_MuteIcon_UriSource = ((global::Microsoft.UI.Xaml.DependencyObject)obj).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage.UriSourceProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_MuteIcon_UriSource));
                        }

                    }
                }
                /// <summary>
                /// Handles PropertyChanged from the member's name look. By the
                /// INotifyPropertyChanged convention, a null or empty property name means every
                /// property changed, so both fonts are refreshed. A specific name refreshes only
                /// that property.
                /// </summary>
                public void PropertyChanged_NameLook(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    LSSS_Room_obj31_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::PribeZa.MemberNameLook obj = sender as global::PribeZa.MemberNameLook;
                        // Example: PropertyName "" refreshes FontFamily and FontSize, "FontSize"
                        // refreshes only the size, and any other name such as "Color" falls
                        // through with no update.
                        if (string.IsNullOrEmpty(propName))  
                        {
                            // A sender of another type is ignored, even in the all-properties
                            // case.
                            if (obj != null)
                            {
                                bindings.Update_NameLook_FontFamily(obj.FontFamily, DATA_CHANGED);
                                bindings.Update_NameLook_FontSize(obj.FontSize, DATA_CHANGED);
                            }
                        }
                        else if (propName == "FontFamily") 
                        {
                            if (obj != null)
                            {
                                bindings.Update_NameLook_FontFamily(obj.FontFamily, DATA_CHANGED);
                            }
                        }
                        else if (propName == "FontSize") 
                        {
                            if (obj != null)
                            {
                                bindings.Update_NameLook_FontSize(obj.FontSize, DATA_CHANGED);
                            }
                        }
                    }
                }
                /// <summary>
                /// Follows the same swap pattern as the mute icon, but with a PropertyChanged
                /// subscription instead of a dependency-property callback. The reference check
                /// keeps the handler from being added twice to the same look object.
                /// </summary>
                public void UpdateChildListeners_NameLook(global::PribeZa.MemberNameLook obj)
                {
                    if (obj != cache_NameLook)
                    {
                        if (cache_NameLook != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_NameLook).PropertyChanged -= PropertyChanged_NameLook;
                            // Clearing the cache before the null check means a null obj ends with
                            // nothing subscribed.
                            cache_NameLook = null;
                        }

                        if (obj != null)
                        {
                            cache_NameLook = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_NameLook;
                        }

                    }
                }
                /// <summary>
                /// Two-way binding: when the fader control's Volume dependency property changes,
                /// the callback asks the bindings object to copy the control's value back to the
                /// source through UpdateTwoWay_39_Volume.
                /// </summary>
                public void RegisterTwoWayListener_39(global::PribeZa.VolumeFaderMeter sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.VolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            // The bindings object is looked up when the callback fires rather than
                            // captured, so the control's callback list holds only the tracker and
                            // not the bindings object.
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            // If the bindings object is gone, the control change is dropped
                            // instead of written back.
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_39_Volume();
                            }
                        });
                }

                /// <summary>
                /// Registers two separate callbacks on one fader, one for Volume and one for
                /// SecondaryVolume. Each goes to its own UpdateTwoWay method, so a change to one
                /// value writes back only that value.
                /// </summary>
                public void RegisterTwoWayListener_40(global::PribeZa.VolumeFaderMeter sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.VolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_40_Volume();
                            }
                        });
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.SecondaryVolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_40_SecondaryVolume();
                            }
                        });
                }

                /// <summary>
                /// Writes a toggle menu item's IsChecked state back to its source whenever the
                /// control's IsChecked changes.
                /// </summary>
                public void RegisterTwoWayListener_53(global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem.IsCheckedProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_53_IsChecked();
                            }
                        });
                }

                /// <summary>
                /// Same single-property write-back as listener 39, for another fader's Volume.
                /// </summary>
                public void RegisterTwoWayListener_94(global::PribeZa.VolumeFaderMeter sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.VolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_94_Volume();
                            }
                        });
                }

                /// <summary>
                /// Same paired Volume and SecondaryVolume write-back as listener 40, for another
                /// fader.
                /// </summary>
                public void RegisterTwoWayListener_95(global::PribeZa.VolumeFaderMeter sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.VolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_95_Volume();
                            }
                        });
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::PribeZa.VolumeFaderMeter.SecondaryVolumeProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_95_SecondaryVolume();
                            }
                        });
                }

                /// <summary>
                /// Writes a toggle button's IsChecked back to the source when the control changes
                /// it.
                /// </summary>
                public void RegisterTwoWayListener_102(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_102_IsChecked();
                            }
                        });
                }

                /// <summary>
                /// Same IsChecked write-back as listener 102, for a second toggle button.
                /// </summary>
                public void RegisterTwoWayListener_103(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, 
                        (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                        {
                            LSSS_Room_obj31_Bindings bindings;
                            bindings = TryGetBindingObject();
                            if (bindings != null)
                            {
                                bindings.UpdateTwoWay_103_IsChecked();
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Bindings for a data template whose root StackPanel holds three TextBlocks showing one
        /// RemoteDiagnosisFindingViewModel. Before a list drives it, a DataContextChanged handler
        /// refreshes it. Once ProcessBindings runs phase 0 from a list container, that handler is
        /// detached and the list's item becomes the root.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private class LSSS_Room_obj148_Bindings : 
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ILSSS_Room_Bindings
        {
            private global::PribeZa.RemoteDiagnosisFindingViewModel dataRoot; // Root data context for the template
            private bool initialized = false;
            /// <summary>
            /// Bit 31 marks a full refresh and bit 30 a data change, above the low bits used for
            /// phases. Phase 0 is 1 &lt;&lt; 0 = 1, and NOT_PHASED as an int is int.MinValue.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// Ensures the DataContextChanged handler is detached only on the first phase-0 pass.
            /// </summary>
            private bool removedDataContextHandler = false;
            /// <summary>
            /// The template root is held weakly so this object does not keep the StackPanel alive.
            /// It must be read through Target, which may be null.
            /// </summary>
            private global::System.WeakReference obj148;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj149;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj150;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj151;
            public LSSS_Room_obj148_Bindings()
            {
            }

            /// <summary>
            /// Stores the elements with connection ids 148 to 151; any other id is ignored.
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 148:
                        // Only the root is wrapped in a WeakReference; the three TextBlocks are
                        // held directly.
                        this.obj148 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target));
                        break;
                    case 149:
                        this.obj149 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 150:
                        this.obj150 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 151:
                        this.obj151 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Refreshes only when the new data context is non-null. SetDataRoot returns false for
            /// null and keeps the previous root, so the controls keep showing the old finding.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /// <summary>
            /// Only the ContainerContentChanging path is supported; this overload always throws.
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            /// <summary>
            /// Adapts the list's container event: it forwards item, index and phase and returns
            /// nextPhase. Here nextPhase is always -1, so no further phase callback is requested.
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// Resets by calling Recycle, which does nothing for this template.
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// Phase 0 adopts the item as data root, detaches the DataContextChanged path once and
            /// marks the bindings initialized. Every phase then runs Update_ with the mask 1
            /// &lt;&lt; phase.
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                // Later phases skip this setup and reuse the root set in phase 0.
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // The root may already have been collected. In that case there is nothing
                        // to detach, but the flag is still set, so the detach is not tried again.
                        global::Microsoft.UI.Xaml.Controls.StackPanel element148 = this.obj148.Target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                        if (element148 != null)
                        {
                            element148.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    // Marking initialized keeps a later Initialize call from repeating the full
                    // update.
                    initialized = true;
                }

                // Example: phase 0 gives mask 1, which passes every check below and sets all four
                // values. Phase 2 gives mask 4, which passes none.
                Update_(global::WinRT.CastExtensions.As<global::PribeZa.RemoteDiagnosisFindingViewModel>(item), 1 << phase);
            }

            public void Recycle()
            {
            }

            // IXXBindings implementation
            public void Initialize()
            {
                // Does a full refresh only if neither Update nor a phase-0 pass has run yet.
                if(!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Pushes every value from the current root with NOT_PHASED, whatever phase the list is
            /// in, then marks the bindings initialized.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// There is no tracker here, so there are no data-source listeners to release.
            /// </summary>
            public void StopTracking()
            {
            }
            /// <summary>
            /// No element of this template is loaded late, so every call is an error.
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// A null root is refused with false and the previous root stays in place. A non-null
            /// value is cast through WinRT's As.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::PribeZa.RemoteDiagnosisFindingViewModel>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update methods for each path node used in binding steps.
            private void Update_(global::PribeZa.RemoteDiagnosisFindingViewModel obj, int phase)
            {
                // A null root leaves all four TextBlocks with whatever they showed before.
                if (obj != null)
                {
                    // Passes for a full refresh or a phase-0 pass. Example: DATA_CHANGED alone is
                    // 1 << 30, and masked with (1 << 31) | 1 that gives 0, so a change-only pass
                    // sets nothing here.
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        // Title and Brush both target obj149: one sets its text and the other its
                        // foreground. Detail goes to obj150 and SuggestedAction to obj151.
                        Update_Title(obj.Title, phase);
                        Update_Brush(obj.Brush, phase);
                        Update_Detail(obj.Detail, phase);
                        Update_SuggestedAction(obj.SuggestedAction, phase);
                    }
                }
            }
            private void Update_Title(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj149, obj, null);
                }
            }
            private void Update_Brush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(obj149, obj, null);
                }
            }
            private void Update_Detail(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj150, obj, null);
                }
            }
            private void Update_SuggestedAction(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj151, obj, null);
                }
            }
        }

        /// <summary>
        /// Page-level bindings whose data root is the page itself. They feed the member and
        /// diagnosis-finding collections into two lists as ItemsSource and point two teaching tips
        /// at the page's copy-name and invite buttons.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        private class LSSS_Room_obj1_Bindings : 
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ILSSS_Room_Bindings
        {
            private LSSS_Room dataRoot; // Root data context for the page
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// obj27 shows Members and obj146 shows RemoteDiagnosisFindings. obj332 and obj333 are
            /// the teaching tips anchored to the buttons.
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.ListView obj27;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj146;
            private global::Microsoft.UI.Xaml.Controls.TeachingTip obj332;
            private global::Microsoft.UI.Xaml.Controls.TeachingTip obj333;
            /// <summary>
            /// The tracker owns the collection subscriptions. It points back at this object only
            /// weakly, so this object can be collected even while a collection still holds the
            /// tracker's handlers.
            /// </summary>
            LSSS_Room_obj1_BindingsTracking bindingsTracking;
            public LSSS_Room_obj1_Bindings()
            {
                // The tracker is created once per bindings object and reused across every data
                // root.
                bindingsTracking = new LSSS_Room_obj1_BindingsTracking(this);
            }

            /// <summary>
            /// Keeps the four controls by their connection ids; unknown ids are ignored.
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 27:
                        this.obj27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        break;
                    case 146:
                        this.obj146 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                        break;
                    case 332:
                        this.obj332 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TeachingTip>(target);
                        break;
                    case 333:
                        this.obj333 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TeachingTip>(target);
                        break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            // IXXBindings implementation
            public void Initialize()
            {
                // Runs the full update once. StopTracking clears the flag, which lets the next
                // Initialize bind again.
                if(!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// A full NOT_PHASED pass sets every binding below, including the teaching tip targets.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// Detaches from both collections and clears initialized, so the next Loading or
            /// Activated call rebinds everything from scratch.
            /// </summary>
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Listeners are released before the new root is taken, even when null is passed. A
            /// null root therefore leaves nothing subscribed while dataRoot keeps its old value.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::PribeZa.LSSS_Room>(newDataRoot);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Window activation and page loading both call Initialize. Whichever comes first does
            /// the full update, and later calls do nothing while initialized stays true.
            /// </summary>
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }

            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }

            // Update methods for each path node used in binding steps.
            private void Update_(global::PribeZa.LSSS_Room obj, int phase)
            {
                // A null page sets nothing.
                if (obj is not null)
                {
                    // The collection block also accepts DATA_CHANGED, but the button block does
                    // not. Example: phase = 1 << 30 rebinds both ItemsSource values and leaves the
                    // teaching tip targets untouched; NOT_PHASED runs both blocks.
                    if ((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_Members(obj.Members, phase);
                        Update_RemoteDiagnosisFindings(obj.RemoteDiagnosisFindings, phase);
                    }
                    if ((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_CopyRoomNameButton(obj.CopyRoomNameButton, phase);
                        Update_InviteMenuButton(obj.InviteMenuButton, phase);
                    }
                }
            }

            /// <summary>
            /// The tracker is moved to the new collection before ItemsSource is set, so the
            /// subscription always follows the collection currently bound.
            /// </summary>
            private void Update_Members(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_Members(obj);
                if ((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    // The list receives the collection object itself, so later adds and removes
                    // reach it through the collection's own notifications rather than through this
                    // method.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj27, obj, null);
                }
            }
            private void Update_RemoteDiagnosisFindings(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel> obj, int phase)
            {
                // Same order as Members: switch the subscription first, then rebind the findings
                // list.
                this.bindingsTracking.UpdateChildListeners_RemoteDiagnosisFindings(obj);
                if ((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj146, obj, null);
                }
            }
            private void Update_CopyRoomNameButton(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    // Anchors the teaching tip to the copy-name button, so the tip points at that
                    // button when it opens.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TeachingTip_Target(obj332, obj, null);
                }
            }
            private void Update_InviteMenuButton(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    // Anchors the second teaching tip to the invite menu button.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TeachingTip_Target(obj333, obj, null);
                }
            }


            /// <summary>
            /// Holds the page bindings' subscriptions to the two observable collections. It reaches
            /// the bindings object only through a weak reference and releases every subscription
            /// once that object has been collected.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class LSSS_Room_obj1_BindingsTracking
            {
                /// <summary>
                /// A weak reference, so a long-lived collection holding this tracker's handlers
                /// does not keep the bindings object alive.
                /// </summary>
                private global::System.WeakReference<global::PribeZa.LSSS_Room.LSSS_Room_obj1_Bindings> weakRefToBindingObj; 

                public LSSS_Room_obj1_BindingsTracking(global::PribeZa.LSSS_Room.LSSS_Room_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::PribeZa.LSSS_Room.LSSS_Room_obj1_Bindings>(obj);
                }

                /// <summary>
                /// Returns the live bindings object or null. On the first failed lookup it drops
                /// the weak reference and releases every listener, so later calls return null at
                /// once without trying again.
                /// </summary>
                public global::PribeZa.LSSS_Room.LSSS_Room_obj1_Bindings TryGetBindingObject()
                {
                    global::PribeZa.LSSS_Room.LSSS_Room_obj1_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            // The reference is cleared before listeners are released, so this
                            // cleanup runs only once.
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                /// <summary>
                /// Passing null through each UpdateChildListeners method detaches the handlers and
                /// clears the caches. A second call is harmless: each cache is already null, equal
                /// to the argument, so nothing runs.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_Members(null);
                    UpdateChildListeners_RemoteDiagnosisFindings(null);
                }

                /// <summary>
                /// The collection currently subscribed, compared by reference to decide whether a
                /// swap is needed.
                /// </summary>
                private global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel> cache_Members = null;
                public void PropertyChanged_Members(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    LSSS_Room_obj1_Bindings bindings = TryGetBindingObject();
                    if(bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel> obj = sender as global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel>;
                        if(string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }
                public void CollectionChanged_Members(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    LSSS_Room_obj1_Bindings bindings = TryGetBindingObject();
                    if(bindings != null)
                    {
                        global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel> obj = sender as global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel>;
                    }
                }
                /// <summary>
                /// Subscribes to PropertyChanged and CollectionChanged on the current member
                /// collection. Example: Update passing the same collection on every refresh finds
                /// it equal to the cache and adds no second handler.
                /// </summary>
                public void UpdateChildListeners_Members(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RoomMemberViewModel> obj)
                {
                    if(obj != cache_Members)
                    {
                        // The old collection is detached first, so no replaced collection can keep
                        // calling into this tracker.
                        if (cache_Members != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Members).PropertyChanged -= PropertyChanged_Members;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_Members).CollectionChanged -= CollectionChanged_Members;
                            cache_Members = null;
                        }

                        if (obj != null)
                        {
                            cache_Members = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Members;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_Members;
                        }

                    }
                }

                /// <summary>
                /// The findings collection currently subscribed, compared by reference like
                /// cache_Members.
                /// </summary>
                private global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel> cache_RemoteDiagnosisFindings = null;
                public void PropertyChanged_RemoteDiagnosisFindings(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    LSSS_Room_obj1_Bindings bindings = TryGetBindingObject();
                    if(bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel> obj = sender as global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel>;
                        if(string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }
                public void CollectionChanged_RemoteDiagnosisFindings(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    LSSS_Room_obj1_Bindings bindings = TryGetBindingObject();
                    if(bindings != null)
                    {
                        global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel> obj = sender as global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel>;
                    }
                }
                /// <summary>
                /// Same swap logic as Members, for the diagnosis findings collection: detach the
                /// old one, attach the new one, and skip both when the reference is unchanged.
                /// </summary>
                public void UpdateChildListeners_RemoteDiagnosisFindings(global::System.Collections.ObjectModel.ObservableCollection<global::PribeZa.RemoteDiagnosisFindingViewModel> obj)
                {
                    if(obj != cache_RemoteDiagnosisFindings)
                    {
                        if (cache_RemoteDiagnosisFindings != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_RemoteDiagnosisFindings).PropertyChanged -= PropertyChanged_RemoteDiagnosisFindings;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_RemoteDiagnosisFindings).CollectionChanged -= CollectionChanged_RemoteDiagnosisFindings;
                            // Clearing the cache here makes a null argument end with no findings
                            // subscription.
                            cache_RemoteDiagnosisFindings = null;
                        }

                        if (obj != null)
                        {
                            cache_RemoteDiagnosisFindings = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_RemoteDiagnosisFindings;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_RemoteDiagnosisFindings;
                        }

                    }
                }
            }
        }
    }
}
