/*
 * Declares the status enums used by the room page and handles three UI flows: showing an operation
 * guide flyout, pasting an invite code from the clipboard with a keyboard shortcut, and running
 * one status tick. The guide flyout is built on its first show and reused after that. The guide
 * field chooses which panel, title and refresh method are used, and each show resizes the flyout
 * and opens it at ManualButton. The status tick runs its steps before and after the echo inside
 * UiNoPumpWait scopes, and it awaits the echo ping between those scopes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        internal enum PeerBufferSenderStatus
        {
            None = 0,
            Unsupported = 1,
            Sending = 2,
            AwaitingConsent = 3,
            Applied = 4,
            Declined = 5,
            Rejected = 6,
            Unreachable = 7,
            Reverted = 8,
            Withdrawing = 9,
        }

        internal enum SyncFeatureMode
        {
            Off = 0,
            Manual = 1,
            AutoBgm = 2,
        }

        private enum TestInstanceBlock
        {
            None = 0,
            NotInRoom = 1,
            MaxInstances = 2,
            RoomFull = 3,
        }

        private sealed partial class axn
        {
            internal void rog()
            {
                // Nothing is built or shown while the page has no XamlRoot or is not loaded.
                if (roe.XamlRoot == null || !roe.IsLoaded)
                {
                    return;
                }
                if (roe.operationGuide == null)
                {
                    // GuidePopupContent is detached from GuideStorage first because a XAML element
                    // can have only one parent, and the ScrollViewer must become its parent.
                    roe.GuideStorage.Children.Remove(roe.GuidePopupContent);
                    ScrollViewer scroll = new ScrollViewer();
                    scroll.Content = roe.GuidePopupContent;
                    scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    roe.operationGuideScroll = scroll;
                    Flyout flyout = new Flyout { Content = roe.operationGuideScroll, Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
                    Style presenterStyle = new Style(typeof(FlyoutPresenter));
                    presenterStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, (object)620.0));
                    presenterStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, (object)HorizontalAlignment.Stretch));
                    flyout.FlyoutPresenterStyle = presenterStyle;
                    roe.operationGuide = flyout;
                    // This block runs only once, so the unload handler cached in rof is subscribed
                    // once and closes the flyout when the page goes away.
                    roe.Unloaded += rof ?? (rof = new RoutedEventHandler(HideGuide));
                }
                // Only guide values 0 and 1 pick the purpose and routes panels. Any other value
                // gets the troubleshooting title and refresh, but the troubleshooting panel is
                // visible only when guide is exactly 2.
                roe.PurposeGuidePanel.Visibility = guide == 0 ? Visibility.Visible : Visibility.Collapsed;
                roe.RoutesGuidePanel.Visibility = guide == 1 ? Visibility.Visible : Visibility.Collapsed;
                roe.TroubleshootingGuidePanel.Visibility = guide == 2 ? Visibility.Visible : Visibility.Collapsed;
                roe.GuidePopupTitle.Text = guide == 0 ? "やりたいことから探す" : (guide == 1 ? "今の音の行き先を確認する" : "音の困りごとを解決する");
                if (guide == 0) roe.RefreshSyncPurpose();
                else if (guide == 1) roe.RefreshAudioRoutes();
                else roe.RefreshAudioHelp();
                // The width is clamped between 100 and 560. For example, ActualWidth 400 gives
                // 336, 1000 gives 560 and 120 gives 100.
                roe.operationGuideScroll.Width = Math.Max(100.0, Math.Min(560.0, roe.ActualWidth - 64.0));
                roe.operationGuideScroll.MaxHeight = Math.Max(100.0, roe.ActualHeight - 100.0);
                // Each show scrolls back to the top without animation.
                roe.operationGuideScroll.ChangeView(null, 0, null, true);
                roe.operationGuide.ShowAt(roe.ManualButton);
            }

            internal void HideGuide(object sender, RoutedEventArgs e)
            {
                roe.operationGuide.Hide();
            }
        }

        private async void PasteInviteAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            var focused = FocusManager.GetFocusedElement(XamlRoot);
            // Text-entry controls keep the shortcut so their normal paste still works. Handled is
            // left false there.
            if (focused is TextBox || focused is PasswordBox || focused is RichEditBox || focused is AutoSuggestBox)
            {
                return;
            }
            args.Handled = true;
            string text = null;
            try
            {
                // Clipboard failures are swallowed, and text stays null before it is passed on to
                // ExtractCode.
                DataPackageView content = Clipboard.GetContent();
                if (content.Contains(StandardDataFormats.Text))
                {
                    text = await content.GetTextAsync();
                }
            }
            catch (Exception)
            {
            }
            var code = InviteLinkService.ExtractCode(text);
            if (code == null)
            {
                return;
            }
            await HandlePendingInviteAsync(code);
        }

        private async void RunStatusTick()
        {
            try
            {
                bool echo;
                using (UiNoPumpWait.Enter())
                {
                    echo = StatusTickBeforeEcho();
                }
                if (echo)
                {
                    try
                    {
                        // Ping failures are logged on their own, so StatusTickAfterEcho still runs
                        // after a failed ping.
                        await client.SendPlayerEchoPing(ConnectionInfo.ALL);
                    }
                    catch (Exception ex)
                    {
                        LogStatusTickError("echo ping", ex);
                    }
                }
                using (UiNoPumpWait.Enter())
                {
                    StatusTickAfterEcho(echo);
                }
            }
            catch (Exception ex)
            {
                // Everything is caught here because an exception leaving an async void method has
                // no caller to observe it.
                LogStatusTickError("tick", ex);
            }
        }
    }
}
