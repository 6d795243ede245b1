/*
 * Binds the settings window's markup elements to this class as the XAML loader creates them. For
 * each element that carries a name or an event hookup, the loader calls Connect with that
 * element's connection id and the live object. The matching case then stores the element in a
 * field, attaches one or more handlers, or does both. Several controls share one handler and tell
 * each other apart only by sender. The loaded flag is set at the end of every call, whatever id
 * arrives.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// The XAML loader calls this through IComponentConnector once for each connected element
        /// while the window's markup loads, passing the element itself as target. The method
        /// returns nothing. Its only effects are the fields it assigns, the handlers it subscribes
        /// and the loaded flag at its end. DebuggerNonUserCode marks it as non-user code, so with
        /// Just My Code enabled the debugger steps over it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            // Dispatch uses the connection id alone, and target is never inspected before each
            // case casts it. Each case's cast type must therefore agree with the element that the
            // markup gives that id. If a control's type changes in markup, for example from Button
            // to HyperlinkButton, the cast and any base-type cast used for subscribing in that
            // case have to change with it.
            switch(connectionId)
            {
                // The NavigationView is stored only, and nothing in this method subscribes to its
                // selection events. Any reaction to the user choosing a different settings item is
                // therefore not wired here, even though the nine page ScrollViewers it sits beside
                // are stored in cases 7 to 15.
                case 2:
                    {
                        this.SettingNav = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NavigationView>(target);
                    }
                    break;
                // ApplyButton gets both a field and a Click handler. The field lets code change
                // its IsEnabled, Content or Visibility at any time. A button that is held only in
                // a local, as in case 18, cannot be reached that way once this case returns.
                case 3:
                    {
                        // Click is declared on ButtonBase, which is why the subscription goes
                        // through that base type. The handler must match RoutedEventHandler,
                        // taking an object sender and RoutedEventArgs.
                        this.ApplyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ApplyButton).Click += this.ApplyButton_Click;
                    }
                    break;
                // The TextBlock is stored without any event, because a TextBlock raises nothing
                // this window listens to. Its Text and Visibility can be set later through the
                // field.
                case 4:
                    {
                        this.RestartNotice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Cases 5 and 6 store two InfoBadge elements with no handlers. An InfoBadge
                // displays whatever its Value or IconSource is set to, so any count or mark on
                // them comes from code that writes those properties through these fields.
                case 5:
                    {
                        this.BroadcastNavBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBadge>(target);
                    }
                    break;
                case 6:
                    {
                        this.MonitorNavBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBadge>(target);
                    }
                    break;
                // Cases 7 through 15 store nine ScrollViewer pages, one field per case, and none
                // of them gets a handler. Each page is a separate element in the tree, so which
                // one shows depends on code that sets their Visibility or moves them.
                case 7:
                    {
                        this.MonitorPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 8:
                    {
                        this.BroadcastPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 9:
                    {
                        this.BufferPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 10:
                    {
                        this.NetworkPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 11:
                    {
                        this.RecordingPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 12:
                    {
                        this.DesignPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 13:
                    {
                        this.AvatarPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 14:
                    {
                        this.SystemPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 15:
                    {
                        this.AccountPage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                // Cases 16, 17 and 19 keep their account button in a field and subscribe Click.
                // Each button has a handler of its own, so none of these handlers needs to inspect
                // sender to learn which button fired.
                case 16:
                    {
                        this.AccountLinkSnsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountLinkSnsButton).Click += this.AccountLinkSnsButton_Click;
                    }
                    break;
                case 17:
                    {
                        this.AccountLogoutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountLogoutButton).Click += this.AccountLogoutButton_Click;
                    }
                    break;
                // This button is kept only in the local element18. The class therefore holds no
                // reference to it after this case, and its handler is the only tie between it and
                // the window. The visual tree, not this class, keeps the button alive.
                case 18:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element18).Click += this.AccountOpenAvatarTabButton_Click;
                    }
                    break;
                case 19:
                    {
                        this.AccountDeleteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountDeleteButton).Click += this.AccountDeleteButton_Click;
                    }
                    break;
                // Cases 20, 21, 22 and 28 store TextBlock readouts for the account page without
                // handlers. Their Text is whatever code last assigned through these fields, or the
                // markup value if nothing has.
                case 20:
                    {
                        this.AccountPlanText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 21:
                    {
                        this.AccountUserIdText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 22:
                    {
                        this.AccountIconStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 23:
                    {
                        // The icon pick and reset buttons each get their own Click handler and a
                        // field. The field allows code to enable or disable one while work started
                        // by the other is still running.
                        this.AccountIconPickButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountIconPickButton).Click += this.AccountIconPickButton_Click;
                    }
                    break;
                case 24:
                    {
                        this.AccountIconResetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountIconResetButton).Click += this.AccountIconResetButton_Click;
                    }
                    break;
                // This is an Ellipse from the Shapes namespace. As a Shape it draws only through
                // its Fill and Stroke brushes, which code can replace through the field to
                // recolour it.
                case 25:
                    {
                        this.AccountIconBackground = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                    }
                    break;
                // PersonPicture chooses what to draw from its own properties: an image when
                // ProfilePicture is set, otherwise initials or a default glyph. Nothing in this
                // method sets any of them.
                case 26:
                    {
                        this.AccountIconPicture = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PersonPicture>(target);
                    }
                    break;
                // The change-name button is stored and wired to its own handler. The display-name
                // TextBlock stored in case 28 is a separate element, so updating the shown name
                // after a change means writing its Text.
                case 27:
                    {
                        this.AccountChangeNameButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AccountChangeNameButton).Click += this.AccountChangeNameButton_Click;
                    }
                    break;
                case 28:
                    {
                        this.AccountDisplayNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // AppExePathBox is a TextBox with no TextChanged handler. User edits to it are
                // therefore not observed through this method, and its Text is only read or written
                // by code that holds the field.
                case 29:
                    {
                        this.AppExePathBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                case 30:
                    {
                        this.AppInstallKindText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // ToggleSwitch declares Toggled itself, so no base-type cast is needed, unlike
                // Click on buttons. Toggled is raised whenever IsOn changes, including when code
                // sets IsOn. A handler can therefore run while settings are being loaded into the
                // control, not only when the user flips it.
                case 31:
                    {
                        this.DisplayModeIconToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.DisplayModeIconToggle.Toggled += this.DisplayModeIconToggle_Toggled;
                    }
                    break;
                // ProcessPriorityCombo is stored with no SelectionChanged handler. Its
                // SelectedItem or SelectedIndex has to be read directly through the field whenever
                // the choice matters.
                case 32:
                    {
                        this.ProcessPriorityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                // Cases 33 to 35 store three TextBlocks for the VST3 section, none with events.
                // Header, status and message are independent elements, so each one's Text or
                // Visibility is set on its own.
                case 33:
                    {
                        this.Vst3SectionHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 34:
                    {
                        this.Vst3StatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 35:
                    {
                        this.Vst3MessageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // UpdateBetaChannelToggle and the usage statistics toggle in case 37 each
                // subscribe Toggled to a separate handler. Each handler fires once per IsOn
                // change, whether the user or code caused it.
                case 36:
                    {
                        this.UpdateBetaChannelToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.UpdateBetaChannelToggle.Toggled += this.UpdateBetaChannelToggle_Toggled;
                    }
                    break;
                case 37:
                    {
                        this.UsageStatsToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.UsageStatsToggle.Toggled += this.UsageStatsToggle_Toggled;
                    }
                    break;
                // The MCP toggles in cases 38, 40 and 41 and the port NumberBox in case 39 all
                // come without handlers. NumberBox.Value is a double and reads as NaN when the box
                // is empty. A port taken from McpPortBox therefore needs a NaN check and
                // conversion to an integer before use: an entry of 8080 reads as 8080.0.
                case 38:
                    {
                        this.McpEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 39:
                    {
                        this.McpPortBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 40:
                    {
                        this.McpAllowMutationsToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 41:
                    {
                        this.McpAllowRemoteDiagnosticsToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // Cases 43 and 44 store two ToggleSwitch fields with no Toggled handler. Their
                // IsOn is only read or written through the fields, so flipping them raises nothing
                // in this class through this method.
                case 42:
                    {
                        this.McpStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 43:
                    {
                        this.GroupWindowActivationToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 44:
                    {
                        this.VrCursorBridgeToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // SelectionChanged is declared on Selector, hence the cast. It fires whenever the
                // selection changes, including when SelectedIndex or SelectedItem is set from
                // code. OnRoomMenuBarChanged receives SelectionChangedEventArgs, whose AddedItems
                // and RemovedItems hold the new and old choice.
                case 45:
                    {
                        this.RoomMenuBarCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.RoomMenuBarCombo).SelectionChanged += this.OnRoomMenuBarChanged;
                    }
                    break;
                // The reset-layout button gets a field and its own Click handler. The TextBlock
                // stored in case 47 beside it is a separate element, so any result shown after a
                // reset means writing that block's Text.
                case 46:
                    {
                        this.ResetWindowLayoutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetWindowLayoutButton).Click += this.ResetWindowLayoutButton_Click;
                    }
                    break;
                case 47:
                    {
                        this.ResetWindowLayoutStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // DebugModeToggle has no Toggled handler, so its state is only read through the
                // field. NativeAudioCorePanel is a StackPanel whose Visibility or Children can be
                // changed as a unit, which hides or shows everything inside it at once.
                case 48:
                    {
                        this.DebugModeToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 49:
                    {
                        this.NativeAudioCorePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // ForceRelayToggle is stored with no handler, like most network toggles here. Its
                // IsOn is read when needed, not pushed by an event.
                case 50:
                    {
                        this.ForceRelayToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // Cases 51 to 54 store four resource buttons, each with its own Click handler.
                // Keeping all four in fields lets code disable the rest while one long download or
                // clear is under way. The shared ResourceStatusText in case 55 can then report a
                // single result.
                case 51:
                    {
                        this.ClearWorldAssetCacheButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearWorldAssetCacheButton).Click += this.ClearWorldAssetCacheButton_Click;
                    }
                    break;
                case 52:
                    {
                        this.ClearFontCacheButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearFontCacheButton).Click += this.ClearFontCacheButton_Click;
                    }
                    break;
                case 53:
                    {
                        this.DownloadAllWorldAssetsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DownloadAllWorldAssetsButton).Click += this.DownloadAllWorldAssetsButton_Click;
                    }
                    break;
                case 54:
                    {
                        this.DownloadAllFontsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DownloadAllFontsButton).Click += this.DownloadAllFontsButton_Click;
                    }
                    break;
                case 55:
                    {
                        this.ResourceStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The settings-folder button is held only in a local, so the window can wire its
                // Click but cannot later reach it to change its state.
                case 56:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element56 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element56).Click += this.OpenSettingFolderButton_Click;
                    }
                    break;
                // Cases 57 to 59 store three TextBlocks for cloud storage figures with no events.
                // Usage, object count and limit are separate blocks, so each figure's text is
                // written to its own field.
                case 57:
                    {
                        this.CloudStorageUsageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 58:
                    {
                        this.CloudStorageObjectsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 59:
                    {
                        this.CloudStorageLimitText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // NativeAudioCoreToggle is stored here with no handler, and its status text
                // follows in case 61. The toggle and the panel in case 49 are distinct elements
                // with separate fields.
                case 60:
                    {
                        this.NativeAudioCoreToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 61:
                    {
                        this.NativeAudioCoreStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Both startup radios subscribe only Checked, and they share
                // OnStartupActionChanged. When the user picks one radio of a group, the other is
                // unchecked, which raises Unchecked, and that event is not wired. So the handler
                // runs once per change, for the radio that became checked, and learns the choice
                // from sender or from each radio's IsChecked.
                case 62:
                    {
                        this.StartupMyRoomRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.StartupMyRoomRadio).Checked += this.OnStartupActionChanged;
                    }
                    break;
                case 63:
                    {
                        this.StartupRoomListRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.StartupRoomListRadio).Checked += this.OnStartupActionChanged;
                    }
                    break;
                // The two chime toggles in cases 64 and 66 have no handlers. Their preview buttons
                // in cases 65 and 67 are held only in locals and each gets its own Click handler.
                // A preview therefore works whatever the toggle's IsOn is, unless its handler
                // checks the toggle.
                case 64:
                    {
                        this.LeaveChimeToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 65:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element65).Click += this.LeaveChimePreviewButton_Click;
                    }
                    break;
                case 66:
                    {
                        this.JoinChimeToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 67:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element67).Click += this.JoinChimePreviewButton_Click;
                    }
                    break;
                // The machine-wide VST3 install button gets a field and a Click handler. The field
                // lets code disable or hide it, for example while its handler's work runs.
                case 68:
                    {
                        this.Vst3InstallMachineButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.Vst3InstallMachineButton).Click += this.Vst3InstallMachineButton_Click;
                    }
                    break;
                // The avatar intro text and the InfoBar in case 70 have no events. An InfoBar
                // shows only while its IsOpen is true, so whether it appears depends on code that
                // sets IsOpen through this field.
                case 69:
                    {
                        this.AvatarIntroText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 70:
                    {
                        this.AvatarVrmPerkBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                    }
                    break;
                case 71:
                    {
                        // DragOver and Drop are both declared on UIElement. Drop is raised only
                        // when the element's AllowDrop is true and the DragOver handler has set
                        // AcceptedOperation to something other than None. AvatarDrop_DragOver is
                        // therefore what decides whether AvatarDrop_Drop ever runs, and it is
                        // called first, repeatedly, while the pointer moves over the border.
                        this.AvatarDropBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        ((global::Microsoft.UI.Xaml.UIElement)this.AvatarDropBorder).DragOver += this.AvatarDrop_DragOver;
                        ((global::Microsoft.UI.Xaml.UIElement)this.AvatarDropBorder).Drop += this.AvatarDrop_Drop;
                    }
                    break;
                // AvatarEmptyText and the ListView in case 73 are stored without handlers. The
                // list raises no selection or item-click events into this class through this
                // method, so list changes come only from code that sets its items through the
                // field.
                case 72:
                    {
                        this.AvatarEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 73:
                    {
                        this.AvatarLibraryList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    }
                    break;
                case 74:
                    {
                        this.AvatarDimToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // The dim and name-label toggles in cases 74 and 75 have no Toggled handlers, so
                // their IsOn values are only read through the fields.
                case 75:
                    {
                        this.AvatarNameLabelToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // A ProgressRing animates only while its IsActive is true. Code that starts avatar
                // work must set IsActive through this field and clear it afterwards, or the ring
                // keeps spinning.
                case 76:
                    {
                        this.AvatarProgressRing = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                    }
                    break;
                case 77:
                    {
                        this.AvatarStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // AvatarOpenPadButton gets both a field and its own Click handler, so code can
                // enable or hide it according to avatar state.
                case 78:
                    {
                        this.AvatarOpenPadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AvatarOpenPadButton).Click += this.AvatarOpenPadButton_Click;
                    }
                    break;
                // Ids 79, 80 and 81 have no case here, so an element carrying one of them reaches
                // default and is left unwired. The switch and delete buttons in cases 82 and 83
                // live only in locals. A handler must therefore identify the clicked element from
                // sender and whatever that element carries.
                case 82:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element82).Click += this.AvatarSwitchButton_Click;
                    }
                    break;
                case 83:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element83).Click += this.AvatarDeleteButton_Click;
                    }
                    break;
                // The avatar name TextBox is held only in a local and gets two handlers. An edit
                // can end by losing focus or by a key press. A key that moves focus away can be
                // followed by LostFocus, so both handlers may run for a single edit, each seeing
                // this same TextBox as sender.
                case 84:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBox element84 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                        ((global::Microsoft.UI.Xaml.UIElement)element84).LostFocus += this.AvatarNameBox_LostFocus;
                        ((global::Microsoft.UI.Xaml.UIElement)element84).KeyDown += this.AvatarNameBox_KeyDown;
                    }
                    break;
                // Ids 85, 86 and 87 have no case and fall through to default. AvatarAddButton is
                // stored and wired, while the drop-hint text in case 89 carries no event.
                case 88:
                    {
                        this.AvatarAddButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AvatarAddButton).Click += this.AvatarAddButton_Click;
                    }
                    break;
                case 89:
                    {
                        this.AvatarDropHintText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // FontRoleHost and FontLibraryHost in case 92 are StackPanels stored so that code
                // can fill their Children. The panels stack whatever is added in insertion order,
                // vertically by default. The summary and status TextBlocks in cases 91 and 93 sit
                // alongside them with no events.
                case 90:
                    {
                        this.FontRoleHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 91:
                    {
                        this.FontLibrarySummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 92:
                    {
                        this.FontLibraryHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 93:
                    {
                        this.FontStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // FontCatalogRefreshButton is the only font control here with a handler. All other
                // font elements are only stored.
                case 94:
                    {
                        this.FontCatalogRefreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.FontCatalogRefreshButton).Click += this.FontCatalogRefreshButton_Click;
                    }
                    break;
                // The three theme radios in cases 95 to 97 all send Checked to ThemeRadio_Checked.
                // The handler runs once for whichever radio became checked, and sender is the only
                // argument that says which theme was picked. Unchecked on the others is not wired.
                case 95:
                    {
                        this.ThemeLightRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ThemeLightRadio).Checked += this.ThemeRadio_Checked;
                    }
                    break;
                case 96:
                    {
                        this.ThemeDarkRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ThemeDarkRadio).Checked += this.ThemeRadio_Checked;
                    }
                    break;
                case 97:
                    {
                        this.ThemeAutoRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ThemeAutoRadio).Checked += this.ThemeRadio_Checked;
                    }
                    break;
                // Recording options in cases 98 to 109 are stored with no handlers at all:
                // ComboBoxes, CheckBoxes and two TextBoxes. Their values are read from the fields,
                // and a CheckBox's IsChecked is a nullable bool, so it is compared with true.
                case 98:
                    {
                        this.RecordingSourceCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 99:
                    {
                        this.MultiTrackRecordingCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 100:
                    {
                        this.RecFileNamePreviewText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 101:
                    {
                        this.RecDiagnosticsCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 102:
                    {
                        this.RecFileFormatCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 103:
                    {
                        this.RecBitrateCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 104:
                    {
                        this.RecIncludeSourceCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 105:
                    {
                        this.RecIncludeRoomCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 106:
                    {
                        this.RecIncludeSongCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 107:
                    {
                        this.RecFileNamePrefixBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                case 108:
                    {
                        this.RecDateFormatCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 109:
                    {
                        this.RecordingFolderBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                // The browse and open buttons for the recording folder are held only in locals, so
                // nothing can reach them after wiring. Any path they use comes from
                // RecordingFolderBox in case 109, which has its own field.
                case 110:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element110 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element110).Click += this.BrowseRecordingFolder_Click;
                    }
                    break;
                case 111:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element111 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element111).Click += this.OpenRecordingFolder_Click;
                    }
                    break;
                // BgmReceiveSongPanel and BgmOfferSongPanel in case 113 are StackPanels with no
                // events. Their Visibility or IsHitTestVisible can gate a whole group of controls
                // at once.
                case 112:
                    {
                        this.BgmReceiveSongPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 113:
                    {
                        this.BgmOfferSongPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 114:
                    {
                        this.BgmSearchFolderStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 115:
                    {
                        this.BgmSearchFolderMessageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The add and reset buttons for search folders each have their own Click handler
                // and a field. The list they act on, BgmSearchFoldersPanel in case 118, is a
                // separate StackPanel whose Children code rebuilds.
                case 116:
                    {
                        this.BgmSearchFolderAddButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BgmSearchFolderAddButton).Click += this.BgmSearchFolderAdd_Click;
                    }
                    break;
                case 117:
                    {
                        this.BgmSearchFolderResetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BgmSearchFolderResetButton).Click += this.BgmSearchFolderReset_Click;
                    }
                    break;
                case 118:
                    {
                        this.BgmSearchFoldersPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // Cases 119 to 121 subscribe three Bgm toggles to three separate Toggled handlers.
                // Each handler runs on any IsOn change of its own toggle, whether from the user or
                // from code.
                case 119:
                    {
                        this.BgmOfferSongToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BgmOfferSongToggle.Toggled += this.BgmOfferSongToggle_Toggled;
                    }
                    break;
                case 120:
                    {
                        this.BgmAcceptFollowToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BgmAcceptFollowToggle.Toggled += this.BgmAcceptFollowToggle_Toggled;
                    }
                    break;
                case 121:
                    {
                        this.BgmReceiveSongToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BgmReceiveSongToggle.Toggled += this.BgmReceiveSongToggle_Toggled;
                    }
                    break;
                // The received-store TextBlock has no event, and its clear button in case 123 is
                // stored and wired to its own Click handler.
                case 122:
                    {
                        this.BgmReceivedStoreText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 123:
                    {
                        this.BgmReceivedStoreClearButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BgmReceivedStoreClearButton).Click += this.BgmReceivedStoreClear_Click;
                    }
                    break;
                // BgmSeparateToggle has a Toggled handler. The ratio panel stored next, in case
                // 125, is a separate element that code can show or hide in response.
                case 124:
                    {
                        this.BgmSeparateToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BgmSeparateToggle.Toggled += this.BgmSeparateToggle_Toggled;
                    }
                    break;
                case 125:
                    {
                        this.BgmRatioPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // ValueChanged is declared on RangeBase, so the Slider is cast to it. It fires for
                // every change of Value, repeatedly while the thumb is dragged, and also when
                // Value is set from code. The arguments carry OldValue and NewValue: a move from
                // 40 to 45 arrives as OldValue 40 and NewValue 45.
                case 126:
                    {
                        this.BgmRatioSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.BgmRatioSlider).ValueChanged += this.BgmRatioSlider_ValueChanged;
                    }
                    break;
                case 127:
                    {
                        this.BgmRatioValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // BgmFollowEnabledToggle subscribes Toggled to its own handler, separate from the
                // three Bgm toggles in cases 119 to 121.
                case 128:
                    {
                        this.BgmFollowEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BgmFollowEnabledToggle.Toggled += this.BgmFollowEnabledToggle_Toggled;
                    }
                    break;
                // FEC and IPv4 toggles in cases 129 and 130 are stored without handlers. Their
                // IsOn values are read through the fields and raise nothing here.
                case 129:
                    {
                        this.FecEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 130:
                    {
                        this.ForceIPv4Toggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // The peer override Border and the warning TextBlock in case 132 carry no events.
                // A Border shows its single child, so hiding the Border hides everything inside
                // it.
                case 131:
                    {
                        this.PeerBufferOverridesBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 132:
                    {
                        this.PeerPacketFloorWarning = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // BufferCustomSettings is a StackPanel with no events. The warning-threshold reset
                // button in case 134 is kept in a field and wired to its own handler.
                case 133:
                    {
                        this.BufferCustomSettings = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 134:
                    {
                        this.WarnThresholdsResetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WarnThresholdsResetButton).Click += this.WarnThresholdsResetButton_Click;
                    }
                    break;
                // The accepted peer requests panel and its empty-state TextBlock in case 136 are
                // separate elements. Showing one while hiding the other is done by code holding
                // both fields.
                case 135:
                    {
                        this.AcceptedPeerBufferRequestsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 136:
                    {
                        this.AcceptedPeerBufferRequestsEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The two auto-accept CheckBoxes and the ask and deny radios in cases 139 and 140
                // get no handlers. Unlike the startup and theme radios, a change to these raises
                // nothing here, and their state is only read through the fields.
                case 137:
                    {
                        this.PeerBufferAutoAcceptSyncRefCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 138:
                    {
                        this.PeerBufferAutoAcceptOwnerCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 139:
                    {
                        this.PeerBufferRequestAskRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    }
                    break;
                case 140:
                    {
                        this.PeerBufferRequestDenyRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    }
                    break;
                case 141:
                    {
                        this.WarnThresholdsResetText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Cases 142, 143, 145 and 146 store four NumberBoxes without ValueChanged
                // handlers. Each reads as NaN when cleared, so a threshold taken from them needs a
                // NaN check before any comparison: NaN compares false against every number.
                case 142:
                    {
                        this.WarnLossPerSecBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 143:
                    {
                        this.WarnLossPercentBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 144:
                    {
                        this.WarnLateAutoTuneNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 145:
                    {
                        this.WarnLatePerSecBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 146:
                    {
                        this.WarnLatePercentBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                // AutoTuneSliderGrid is a Grid, and the guard panel and rate label in cases 148
                // and 149 have no events. A Grid positions children by their row and column
                // attached properties.
                case 147:
                    {
                        this.AutoTuneSliderGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 148:
                    {
                        this.AutoTuneGuardPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 149:
                    {
                        this.AutoTuneRateLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // SizeChanged is declared on FrameworkElement and is raised after layout whenever
                // the actual size changes, including the first time the Grid is measured. The
                // arguments carry PreviousSize and NewSize. The first call reports PreviousSize 0
                // by 0 and, for example, NewSize 600 by 240.
                case 150:
                    {
                        this.PlcRepairLayout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.PlcRepairLayout).SizeChanged += this.PlcRepairLayout_SizeChanged;
                    }
                    break;
                case 151:
                    {
                        this.PlcLatencyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Checked and Unchecked both go to PlcWaveformCheck_Changed, so the handler sees
                // both directions and must read IsChecked to know which one occurred. Both events
                // also fire when IsChecked is set from code. Indeterminate is not subscribed, so a
                // three-state transition to null would not call the handler.
                case 152:
                    {
                        this.PlcWaveformCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.PlcWaveformCheck).Checked += this.PlcWaveformCheck_Changed;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.PlcWaveformCheck).Unchecked += this.PlcWaveformCheck_Changed;
                    }
                    break;
                // PlcWaveformPanel is a Border with no events. The monitor waveform status text
                // and the ContentControl host in cases 154 and 155 follow it. A ContentControl
                // displays whatever object is assigned to its Content, so a waveform view appears
                // there only when code assigns one.
                case 153:
                    {
                        this.PlcWaveformPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 154:
                    {
                        this.PlcMonitorWaveformStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 155:
                    {
                        this.PlcMonitorWaveformHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                    }
                    break;
                // PlcBroadcastWaveformToggle is a plain Button, not a ToggleButton, so it keeps no
                // checked state of its own. Any open or closed state, along with the mark text
                // stored in case 160, has to be tracked and updated by its Click handler.
                case 156:
                    {
                        this.PlcBroadcastWaveformToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlcBroadcastWaveformToggle).Click += this.PlcBroadcastWaveformToggle_Click;
                    }
                    break;
                case 157:
                    {
                        this.PlcBroadcastWaveformBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 158:
                    {
                        this.PlcBroadcastWaveformStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 159:
                    {
                        this.PlcBroadcastWaveformHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                    }
                    break;
                case 160:
                    {
                        this.PlcBroadcastWaveformToggleMark = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Cases 161 to 164 store Run elements, which are inline text pieces inside a
                // TextBlock rather than UIElements. They have Text and Foreground but no
                // Visibility. Hiding one means clearing its text or changing the surrounding
                // block.
                case 161:
                    {
                        this.PlcWaveformReceivedLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    }
                    break;
                case 162:
                    {
                        this.PlcWaveformRepairLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    }
                    break;
                case 163:
                    {
                        this.PlcWaveformRecoveryLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    }
                    break;
                case 164:
                    {
                        this.PlcWaveformMissingLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    }
                    break;
                // UnderrunRepairToggle has no Toggled handler. The counts Grid and actions
                // StackPanel in cases 166 and 167 are stored with no events.
                case 165:
                    {
                        this.UnderrunRepairToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 166:
                    {
                        this.PlcRepairCountsGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 167:
                    {
                        this.PlcRepairActionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // The reset and details buttons in cases 168 and 169 are held only in locals and
                // wired to separate handlers. They cannot be disabled later through a field.
                case 168:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element168 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element168).Click += this.PlcRepairReset_Click;
                    }
                    break;
                case 169:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element169 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element169).Click += this.PlcRepairDetails_Click;
                    }
                    break;
                // Cases 170 to 177 store eight TextBlocks in two sets of four, late, loss, drop
                // and total, one set for monitor and one for broadcast. The paired names make it
                // easy to write to the wrong one, and each needs its own Text assignment.
                case 170:
                    {
                        this.PlcMonitorLateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 171:
                    {
                        this.PlcMonitorLossText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 172:
                    {
                        this.PlcMonitorDropText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 173:
                    {
                        this.PlcMonitorTotalText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 174:
                    {
                        this.PlcBroadcastLateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 175:
                    {
                        this.PlcBroadcastLossText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 176:
                    {
                        this.PlcBroadcastDropText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 177:
                    {
                        this.PlcBroadcastTotalText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // MinimumPeerAsioBufferCheck and MaxBufferSizeBox in case 179 have no handlers.
                // The NumberBox value is a double and may be NaN when empty.
                case 178:
                    {
                        this.MinimumPeerAsioBufferCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 179:
                    {
                        this.MaxBufferSizeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                // Despite its field name, AutoTuneUseGuardToggle is cast to CheckBox, so it has
                // IsChecked, a nullable bool, and no IsOn. A read must treat null as not checked,
                // for example by testing IsChecked == true.
                case 180:
                    {
                        this.AutoTuneUseGuardToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                // The target underrun-rate Slider has no ValueChanged handler, unlike
                // BgmRatioSlider. Its left hint text in case 182 is therefore not updated by any
                // event wired here.
                case 181:
                    {
                        this.AutoTuneTargetUnderrunRateSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                    }
                    break;
                case 182:
                    {
                        this.AutoTuneRateLeftHintText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // AutoTuneJitterToggle is also a CheckBox despite its name. NativeKeepStatusText
                // in case 184 is a plain TextBlock.
                case 183:
                    {
                        this.AutoTuneJitterToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 184:
                    {
                        this.NativeKeepStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The three drain-method radios in cases 185 to 187 get no Checked handlers. The
                // chosen method is found by checking which of the three fields has IsChecked equal
                // to true.
                case 185:
                    {
                        this.DrainMethodSmoothRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    }
                    break;
                case 186:
                    {
                        this.DrainMethodFastRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    }
                    break;
                case 187:
                    {
                        this.DrainMethodDestructiveRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    }
                    break;
                // BufferSizeMsLabel is a TextBlock. The next case is the only one in this switch
                // that casts to a type from the PribeZa namespace rather than a platform control.
                case 188:
                    {
                        this.BufferSizeMsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 189:
                    {
                        this.BufferSizeSlider = global::WinRT.CastExtensions.As<global::PribeZa.ValueThumbSlider>(target);
                    }
                    break;
                // PeerBufferOverridesPanel, BufferStatusText and BufferSectionTitle in cases 190
                // to 192 are stored without events.
                case 190:
                    {
                        this.PeerBufferOverridesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 191:
                    {
                        this.BufferStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 192:
                    {
                        this.BufferSectionTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // PlcLatencyGraphFrame is a Grid stored without events. The graph's host, status
                // and legend elements follow in cases 201 to 203.
                case 193:
                    {
                        this.PlcLatencyGraphFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                // BufferAutoPanel has no events. The restore button and the down and up buttons in
                // cases 195, 196 and 198 each get a separate Click handler. The extra-amount
                // TextBlock in case 197 between them is only stored, so a step down or up has to
                // rewrite its text explicitly.
                case 194:
                    {
                        this.BufferAutoPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 195:
                    {
                        this.BufferAutoRestoreButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoRestoreButton).Click += this.BufferAutoRestore_Click;
                    }
                    break;
                case 196:
                    {
                        this.BufferAutoExtraDownButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoExtraDownButton).Click += this.BufferAutoExtraDown_Click;
                    }
                    break;
                case 197:
                    {
                        this.BufferAutoExtraText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 198:
                    {
                        this.BufferAutoExtraUpButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoExtraUpButton).Click += this.BufferAutoExtraUp_Click;
                    }
                    break;
                // The note and status TextBlocks in cases 199 and 200 close the auto-buffer group,
                // with no events.
                case 199:
                    {
                        this.BufferAutoExtraNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 200:
                    {
                        this.BufferAutoStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // PlcLatencyGraphHost is a ContentControl that shows whatever is put into its
                // Content. The status and legend TextBlocks in cases 202 and 203 are independent
                // of it.
                case 201:
                    {
                        this.PlcLatencyGraphHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                    }
                    break;
                case 202:
                    {
                        this.PlcLatencyGraphStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 203:
                    {
                        this.PlcLatencyGraphLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The repair notice is a Grid with no events. The ToggleSwitch stored in case 205
                // subscribes Toggled, which also fires when its IsOn is set from code.
                case 204:
                    {
                        this.PlcLatencyGraphRepairNotice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 205:
                    {
                        this.PlcLatencyGraphRepairSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.PlcLatencyGraphRepairSwitch.Toggled += this.PlcLatencyGraphRepairSwitch_Toggled;
                    }
                    break;
                case 206:
                    {
                        this.PlcLatencyGraphRepairText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Cases 207 to 212 store six ToggleButtons, each wired through Click to a separate
                // handler. A ToggleButton flips IsChecked before raising Click, so each handler
                // sees the new state. Nothing here makes them exclusive like radios, so clearing
                // the other five when one is picked falls to code.
                case 207:
                    {
                        this.BufferPresetAButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetAButton).Click += this.BufferPresetA_Click;
                    }
                    break;
                case 208:
                    {
                        this.BufferPresetBButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetBButton).Click += this.BufferPresetB_Click;
                    }
                    break;
                case 209:
                    {
                        this.BufferPresetCButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetCButton).Click += this.BufferPresetC_Click;
                    }
                    break;
                case 210:
                    {
                        this.BufferPresetDButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetDButton).Click += this.BufferPresetD_Click;
                    }
                    break;
                case 211:
                    {
                        this.BufferPresetAutoButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetAutoButton).Click += this.BufferPresetAuto_Click;
                    }
                    break;
                case 212:
                    {
                        this.BufferPresetCustomButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferPresetCustomButton).Click += this.BufferPresetCustom_Click;
                    }
                    break;
                // Cases 213 to 218 store the six millisecond labels in reverse order, Custom first
                // and A last. Each pairs with the preset button of the same letter.
                case 213:
                    {
                        this.BufferPresetCustomMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 214:
                    {
                        this.BufferPresetAutoMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 215:
                    {
                        this.BufferPresetDMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 216:
                    {
                        this.BufferPresetCMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 217:
                    {
                        this.BufferPresetBMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 218:
                    {
                        this.BufferPresetAMsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // BroadcastFaultCard is a Border with no events. WasapiEnabledToggle in case 220
                // has no Toggled handler, so its state is only read through the field.
                case 219:
                    {
                        this.BroadcastFaultCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 220:
                    {
                        this.WasapiEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                // BroadcastBackendComboBox has its own SelectionChanged handler. The three backend
                // panels stored in cases 222 to 224 are separate StackPanels with no events, and
                // showing the one that matches the selected backend is left to code that holds all
                // four fields.
                case 221:
                    {
                        this.BroadcastBackendComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BroadcastBackendComboBox).SelectionChanged += this.BroadcastBackendComboBox_SelectionChanged;
                    }
                    break;
                case 222:
                    {
                        this.BroadcastObsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 223:
                    {
                        this.BroadcastRtmpPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 224:
                    {
                        this.BroadcastWasapiPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // BroadcastSettingChanged is shared by the four ComboBoxes in cases 225, 236, 273
                // and 274. It receives SelectionChangedEventArgs, and sender is the only argument
                // that tells it which combo changed, including the two whose names start with
                // Monitor.
                case 225:
                    {
                        this.BroadcastAsioDeviceComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BroadcastAsioDeviceComboBox).SelectionChanged += this.BroadcastSettingChanged;
                    }
                    break;
                // The receive-buffer NumberBox and the actual-value TextBlock in case 227 have no
                // events. The NumberBox is read as a double that may be NaN when empty.
                case 226:
                    {
                        this.BroadcastReceiveBufferMsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 227:
                    {
                        this.BroadcastReceiveActualText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // WasapiDeviceComboBox has no SelectionChanged handler, unlike
                // BroadcastAsioDeviceComboBox. Changing its selection does not trigger
                // BroadcastSettingChanged.
                case 228:
                    {
                        this.WasapiDeviceComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 229:
                    {
                        this.BroadcastSameHardwareText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The auto-buffer CheckBox and the two buffer NumberBoxes in cases 231 and 232
                // have no handlers. Their values are read through the fields, and the CheckBox's
                // IsChecked is a nullable bool.
                case 230:
                    {
                        this.WasapiAutoBufferCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 231:
                    {
                        this.WasapiBufferMsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 232:
                    {
                        this.WasapiAppBufferMsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 233:
                    {
                        this.BroadcastBufferActualText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // RtmpServiceComboBox has its own SelectionChanged handler, separate from
                // BroadcastSettingChanged, which serves the RTMP bitrate combo in case 236.
                case 234:
                    {
                        this.RtmpServiceComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.RtmpServiceComboBox).SelectionChanged += this.RtmpServiceComboBox_SelectionChanged;
                    }
                    break;
                case 235:
                    {
                        // TextChanged is declared on TextBox itself, so no cast is needed. It
                        // fires for each edit and also when Text is set from code, so
                        // RtmpSettingTextChanged can run while the URL is being filled in
                        // programmatically.
                        this.RtmpUrlBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                        this.RtmpUrlBox.TextChanged += this.RtmpSettingTextChanged;
                    }
                    break;
                case 236:
                    {
                        this.RtmpBitrateComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.RtmpBitrateComboBox).SelectionChanged += this.BroadcastSettingChanged;
                    }
                    break;
                // The two RTMP CheckBoxes in cases 237 and 238 subscribe Click rather than Checked
                // and Unchecked. Click is raised by user interaction, not when IsChecked is set
                // from code. By the time the handler runs, IsChecked has already flipped.
                case 237:
                    {
                        this.RtmpBlackVideoCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RtmpBlackVideoCheck).Click += this.RtmpBlackVideoCheck_Click;
                    }
                    break;
                case 238:
                    {
                        this.RtmpAutoPublishCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RtmpAutoPublishCheck).Click += this.RtmpAutoPublishCheck_Click;
                    }
                    break;
                // The copy-view-URL button is stored and wired. The validation and key-hint
                // TextBlocks in cases 240 and 241 are only stored.
                case 239:
                    {
                        this.RtmpCopyViewUrlButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RtmpCopyViewUrlButton).Click += this.RtmpCopyViewUrlButton_Click;
                    }
                    break;
                case 240:
                    {
                        this.RtmpValidationText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 241:
                    {
                        this.RtmpKeyHintText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 242:
                    {
                        // PasswordChanged is declared on PasswordBox and is a RoutedEventHandler.
                        // The key text is read from the Password property as a string.
                        this.RtmpKeyBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PasswordBox>(target);
                        this.RtmpKeyBox.PasswordChanged += this.RtmpKeyBox_PasswordChanged;
                    }
                    break;
                // ObsStatusText and ObsSetupStatusText in case 244 are separate TextBlocks. The
                // guide button in case 245 has a field and its own handler.
                case 243:
                    {
                        this.ObsStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 244:
                    {
                        this.ObsSetupStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 245:
                    {
                        this.ObsGuideButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ObsGuideButton).Click += this.ObsGuideButton_Click;
                    }
                    break;
                case 246:
                    {
                        // ObsChannelBox wires TextChanged directly to its own handler, which fires
                        // for every change, user or programmatic.
                        this.ObsChannelBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                        this.ObsChannelBox.TextChanged += this.ObsChannelBox_TextChanged;
                    }
                    break;
                // BroadcastFaultText is stored, and the restart button in case 248 is held only in
                // a local. That button cannot be disabled later through a field.
                case 247:
                    {
                        this.BroadcastFaultText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 248:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element248 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element248).Click += this.BroadcastFaultRestartButton_Click;
                    }
                    break;
                // BroadcastStateBadge is a Border, and its text in case 250 is a separate
                // TextBlock. Changing the badge's look and wording means writing to both fields.
                case 249:
                    {
                        this.BroadcastStateBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 250:
                    {
                        this.BroadcastStateBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // AppAudioSettingReasonText is a TextBlock stored without events.
                case 251:
                    {
                        this.AppAudioSettingReasonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // AppAudioSetting_Changed receives events from seven controls: this toggle, four
                // CheckBoxes and two radios. Toggled, Checked and Unchecked all use
                // RoutedEventHandler, so one signature fits every source. Its arguments do not say
                // which control changed beyond sender.
                case 252:
                    {
                        this.AppAudioEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.AppAudioEnabledToggle.Toggled += this.AppAudioSetting_Changed;
                    }
                    break;
                case 253:
                    {
                        this.AppAudioPlayLinkSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The play-link summary text and the button in case 254 follow. The button has its
                // own Click handler rather than the shared one.
                case 254:
                    {
                        this.AppAudioPlayLinkButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppAudioPlayLinkButton).Click += this.AppAudioPlayLinkButton_Click;
                    }
                    break;
                // Cases 255 to 257 wire both Checked and Unchecked to the shared handler, so each
                // CheckBox triggers it in either direction. These events also fire when IsChecked
                // is set from code.
                case 255:
                    {
                        this.AppAudioToPeersCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToPeersCheck).Checked += this.AppAudioSetting_Changed;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToPeersCheck).Unchecked += this.AppAudioSetting_Changed;
                    }
                    break;
                case 256:
                    {
                        this.AppAudioToBroadcastCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToBroadcastCheck).Checked += this.AppAudioSetting_Changed;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToBroadcastCheck).Unchecked += this.AppAudioSetting_Changed;
                    }
                    break;
                case 257:
                    {
                        this.AppAudioToMonitorCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToMonitorCheck).Checked += this.AppAudioSetting_Changed;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioToMonitorCheck).Unchecked += this.AppAudioSetting_Changed;
                    }
                    break;
                // The two mode radios in cases 258 and 259 send only Checked to the shared
                // handler. A switch from one mode to the other therefore produces one call, from
                // the radio that became checked.
                case 258:
                    {
                        this.AppAudioModeAppsRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioModeAppsRadio).Checked += this.AppAudioSetting_Changed;
                    }
                    break;
                case 259:
                    {
                        this.AppAudioModeAllRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioModeAllRadio).Checked += this.AppAudioSetting_Changed;
                    }
                    break;
                // The confirm CheckBox wires both Checked and Unchecked to the shared handler, so
                // clearing the confirmation also triggers it.
                case 260:
                    {
                        this.AppAudioAllConfirmCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioAllConfirmCheck).Checked += this.AppAudioSetting_Changed;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.AppAudioAllConfirmCheck).Unchecked += this.AppAudioSetting_Changed;
                    }
                    break;
                // Cases 261 to 263 store three channel ComboBoxes without handlers, so their
                // selections are read directly.
                case 261:
                    {
                        this.PlayChannelsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 262:
                    {
                        this.MicChannelsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 263:
                    {
                        this.SendMixerChannelsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                // UseAsioToggle has no Toggled handler. MonitorFaultCard in case 265 is a Border
                // with no events.
                case 264:
                    {
                        this.UseAsioToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 265:
                    {
                        this.MonitorFaultCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                // AudioInputModeComboBox has no SelectionChanged handler. The ASIO, VST-return and
                // WASAPI panels in cases 267 to 269 are separate StackPanels, so switching input
                // mode does not by itself show or hide any of them.
                case 266:
                    {
                        this.AudioInputModeComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 267:
                    {
                        this.MonitorAsioPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 268:
                    {
                        this.VstReturnBufferPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 269:
                    {
                        this.MonitorWasapiPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // SpeakerListeningToggle and MicOffsetMsBox in case 271 have no handlers. The
                // measure button in case 272 is held only in a local and wired to its own Click
                // handler.
                case 270:
                    {
                        this.SpeakerListeningToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 271:
                    {
                        this.MicOffsetMsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 272:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element272 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element272).Click += this.MicOffsetMeasureButton_Click;
                    }
                    break;
                case 273:
                    {
                        // This capture combo and the render combo in case 274 send
                        // SelectionChanged to BroadcastSettingChanged, the same handler used by
                        // the broadcast combos. Going by the code rather than the Monitor names,
                        // they feed that shared handler.
                        this.MonitorWasapiCaptureCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.MonitorWasapiCaptureCombo).SelectionChanged += this.BroadcastSettingChanged;
                    }
                    break;
                case 274:
                    {
                        this.MonitorWasapiRenderCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.MonitorWasapiRenderCombo).SelectionChanged += this.BroadcastSettingChanged;
                    }
                    break;
                // MonitorWasapiBufferMsBox, the actual-value text and the native-return panel in
                // cases 275 to 277 are stored without events.
                case 275:
                    {
                        this.MonitorWasapiBufferMsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 276:
                    {
                        this.MonitorBufferActualText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 277:
                    {
                        this.MonitorReturnNativePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                // The exclusive-mode toggle has no handler. MonitorReturnNativeButton in case 279
                // is stored and wired to its own Click handler.
                case 278:
                    {
                        this.MonitorWasapiExclusiveToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    }
                    break;
                case 279:
                    {
                        this.MonitorReturnNativeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MonitorReturnNativeButton).Click += this.MonitorReturnNativeButton_Click;
                    }
                    break;
                // Cases 280 and 281 store two InfoBars. An InfoBar is visible only while IsOpen is
                // true, and a user can close it, which sets IsOpen to false. Showing one again
                // means setting IsOpen through its field.
                case 280:
                    {
                        this.VstMissingWarningBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                    }
                    break;
                case 281:
                    {
                        this.VstSharedInstallHintBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                    }
                    break;
                case 282:
                    {
                        // VstReturnBufferSlider has no ValueChanged handler. Its value text in
                        // case 283 is not updated by any event wired here, so it must be set by
                        // code that reads the slider's Value.
                        this.VstReturnBufferSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                    }
                    break;
                case 283:
                    {
                        this.VstReturnBufferValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The two HyperlinkButtons in cases 284 and 285 are held only in locals and both
                // send Click to OpenVst3SharedInstall_Click. The handler receives the same
                // arguments from either, with sender the only difference.
                case 284:
                    {
                        global::Microsoft.UI.Xaml.Controls.HyperlinkButton element284 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element284).Click += this.OpenVst3SharedInstall_Click;
                    }
                    break;
                case 285:
                    {
                        global::Microsoft.UI.Xaml.Controls.HyperlinkButton element285 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element285).Click += this.OpenVst3SharedInstall_Click;
                    }
                    break;
                // AsioDeviceComboBox has its own SelectionChanged handler, separate from
                // BroadcastAsioDeviceComboBox. The control-panel button in case 287 is stored with
                // its own Click handler.
                case 286:
                    {
                        this.AsioDeviceComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AsioDeviceComboBox).SelectionChanged += this.AsioDeviceComboBox_SelectionChanged;
                    }
                    break;
                case 287:
                    {
                        this.AsioControlPanelButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AsioControlPanelButton).Click += this.AsioControlPanelButton_Click;
                    }
                    break;
                // DeviceSampleRateBox is a ComboBox with no handler, and its status text in case
                // 289 is stored alongside it.
                case 288:
                    {
                        this.DeviceSampleRateBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    }
                    break;
                case 289:
                    {
                        this.DeviceSampleRateStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // The input and output channel offset NumberBoxes in cases 290 and 291 have no
                // handlers. Each yields a double that may be NaN when empty, so it needs a NaN
                // check and rounding before use as an integer offset.
                case 290:
                    {
                        this.InputChannelOffsetBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                case 291:
                    {
                        this.OutputChannelOffsetBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    }
                    break;
                // MonitorFaultText is stored, and the restart button in case 293 lives only in a
                // local with its own Click handler.
                case 292:
                    {
                        this.MonitorFaultText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 293:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element293 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element293).Click += this.MonitorFaultRestartButton_Click;
                    }
                    break;
                // MonitorStateBadge is a Border, and its text in case 295 is a separate TextBlock,
                // mirroring the broadcast badge in cases 249 and 250.
                case 294:
                    {
                        this.MonitorStateBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 295:
                    {
                        this.MonitorStateBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                // Any id with no case lands here and is ignored without error, for example 1, 79
                // to 81, 85 to 87, or anything above 295. An element given such an id is created
                // but neither stored nor wired.
                default:
                    break;
            }
            // This line runs after every call, including ignored ids. After Connect has been
            // called even once, _contentLoaded reads true, whatever elements have actually been
            // connected.
            this._contentLoaded = true;
        }
    }
}
