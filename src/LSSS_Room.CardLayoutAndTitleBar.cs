/*
 * Lays out the room page's member cards, routes arrow keys between them, shows or hides the self
 * pan bar, and manages the title-bar menu. A width change on the member list flows through
 * ApplyMemberItemWidth into ApplyMemberCardLayout, which caches width, columns and extra width so
 * RefreshMemberCardLayouts can rerun from those cached values. The self pan bar and the title-bar
 * menu both defer work through the DispatcherQueue. Shared flags keep one queued pan update at a
 * time and carry a running width correction for the menu. Several internal methods exist for
 * automated layout tests: they force badge, BGM and mode states, then capture element positions.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        /// <summary>
        /// Spreads pan only across real peers: dummy, self and unnamed entries are left out. Each
        /// new pan is written to the peer's strip before any pruning, reverb-bus or per-peer apply
        /// step runs, and settings are saved once at the end.
        /// </summary>
        void ApplyPanLayout(bool spread)
        {
            var peers = new List<RoomMemberViewModel>();
            foreach (var member in Members)
            {
                if (member.IsDummy || member.IsSelf || string.IsNullOrEmpty(member.Name))
                    continue;
                peers.Add(member);
            }

            // With no peers, nothing is applied or saved.
            if (peers.Count == 0)
                return;

            for (int n = 0; n < peers.Count; n++)
            {
                double p = 0d;
                if (spread && peers.Count > 1)
                    p = -0.6 + 1.2 * n / (peers.Count - 1);
                appSetting.sessionSetting.GetOrCreatePeerChannelStrip(peers[n].Name).pan = (float)p;
            }

            foreach (var member in peers)
                appSetting.sessionSetting.PrunePeerChannelStrip(member.Name);

            // Reverb buses are applied once, before the per-peer apply and refresh loop.
            ChannelStripSettings.ApplyReverbBuses(appSetting);
            foreach (var member in peers)
            {
                ChannelStripSettings.ApplyToPeer(member.Name);
                member.RefreshStripState();
            }
            appSetting.Save();
        }

        /// <summary>
        /// Refreshes only the first non-self member whose name matches, then stops. An empty or
        /// null name does nothing.
        /// </summary>
        public void RefreshMemberStripUi(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return;

            foreach (var member in Members)
            {
                if (!member.IsSelf && member.Name == userName)
                {
                    member.RefreshStripState();
                    return;
                }
            }
        }

        /// <summary>
        /// The self strip is refreshed by its own call, then every entry in Members, including any
        /// self entry.
        /// </summary>
        public void RefreshAllStripUi()
        {
            RefreshSelfStripUi();

            foreach (var member in Members)
                member.RefreshStripState();
        }

        private void MemberListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyMemberItemWidth(e.NewSize.Width);
            UpdateMicFxStripMaxHeight();
        }

        /// <summary>
        /// Non-arrow keys return early without setting Handled, so the list's default key handling
        /// still runs.
        /// </summary>
        private void MemberListView_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            var key = e.Key switch
            {
                Windows.System.VirtualKey.Left => RoomLayoutPolicy.WrapKey.Left,
                Windows.System.VirtualKey.Right => RoomLayoutPolicy.WrapKey.Right,
                Windows.System.VirtualKey.Up => RoomLayoutPolicy.WrapKey.Up,
                Windows.System.VirtualKey.Down => RoomLayoutPolicy.WrapKey.Down,
                _ => (RoomLayoutPolicy.WrapKey?)null
            };
            if (key == null)
                return;

            // When focus sits on a control inside a card instead of the card itself, only Up and
            // Down are redirected to card movement. Left and Right stay with the inner control.
            var source = e.OriginalSource as ListViewItem;
            if (source == null)
            {
                bool vertical = key is RoomLayoutPolicy.WrapKey.Up or RoomLayoutPolicy.WrapKey.Down;
                if (!vertical)
                    return;
                source = FindMemberCardForArrowKeys(e.OriginalSource as DependencyObject);
                if (source == null)
                    return;
            }

            int current = MemberListView.IndexFromContainer(source);
            if (current < 0)
                return;

            // Falls back to a single column when the items panel is not a MemberWrapPanel.
            int columns = (MemberListView.ItemsPanelRoot as MemberWrapPanel)?.Columns ?? 1;
            int count = MemberListView.Items.Count;
            int target = RoomLayoutPolicy.ResolveWrapKeyTarget(current, count, columns, key.Value);
            // The key is marked handled even when the policy yields no move, such as at an edge.
            // This stops the ListView from applying its own arrow navigation.
            e.Handled = true;
            if (target < 0 || target == current)
                return;
            // ContainerFromIndex can return null for an item without a realized container; focus
            // then stays where it was.
            if (MemberListView.ContainerFromIndex(target) is ListViewItem container)
                container.Focus(FocusState.Keyboard);
        }

        /// <summary>
        /// キーボードフォーカスが内側の Button などにあるとき、OriginalSource から
        /// ビジュアルツリーを上へたどって ListViewItem（メンバーカード）を探す。
        /// 値入力欄では矢印キーで入力編集を優先し、カード移動を奪わない。
        /// 何も見つからなければ null。
        /// </summary>
        private static ListViewItem? FindMemberCardForArrowKeys(DependencyObject? source)
        {
            for (DependencyObject? d = source; d != null; d = VisualTreeHelper.GetParent(d))
            {
                var card = d as ListViewItem;
                if (card != null)
                    return card;
                // The card test runs before this stop list. Reaching the enclosing ListView,
                // itself an ItemsControl, therefore ends the walk with null instead of climbing
                // further.
                if (d is Microsoft.UI.Xaml.Controls.Primitives.RangeBase or TextBox or PasswordBox or RichEditBox or AutoSuggestBox
                    or ComboBox or ItemsControl)
                    return null;
            }
            return null;
        }

        internal void RefreshMemberItemWidth()
        {
            // Skips until the list has been laid out with a positive width.
            if (MemberListView != null && MemberListView.ActualWidth > 0)
                ApplyMemberItemWidth(MemberListView.ActualWidth);
        }

        private void ApplyMemberItemWidth(double w)
        {
            if (MemberListView.ItemsPanelRoot is not MemberWrapPanel panel)
                return;
            var app = appSetting;
            // Cards reserve 31 extra width only when the sync feature is on and the detail level
            // shows technical items.
            double extra = app.sessionSetting.syncFeatureEnabled && UiExperiencePolicy.ShowTechnical(app.uiSetting.interfaceDetailLevel) ? 31 : 0;
            var mode = RoomLayoutPolicy.NormalizeColumnMode(app.uiSetting.memberColumnMode);
            double idealWidth = RoomLayoutPolicy.ResolveMemberItemWidth(w, extra, mode);
            // ItemWidth is written only when it differs from the computed value.
            if (panel.ItemWidth != idealWidth)
                panel.ItemWidth = idealWidth;
            ApplyMemberCardLayout(idealWidth, RoomLayoutPolicy.ResolveMemberColumnCount(w, extra, mode), extra);
        }

        private void ApplyMemberCardLayout(double itemWidth, int columns, double extra)
        {
            // These cached values let RefreshMemberCardLayouts be called without a width. Density
            // also depends on Members.Count, so the result can change when members change even if
            // the width does not.
            lastMemberItemWidth = itemWidth;
            lastMemberColumns = columns;
            lastMemberExtraWidth = extra;
            RefreshMemberCardLayouts();
        }

        private void RefreshMemberCardLayouts()
        {
            bool twoRow = RoomLayoutPolicy.ResolveMemberCardTwoRow(lastMemberItemWidth, lastMemberExtraWidth);
            bool dense = RoomLayoutPolicy.ResolveMemberCardDense(Members.Count, lastMemberColumns, twoRow);
            foreach (var member in Members)
                member.SetCardLayout(dense, twoRow);
        }

        private void SelfFxGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double rowWidth = SelfFxGrid.ActualWidth;
            if (rowWidth <= 0)
                return;
            // While an update is queued, the pending value stands in for the current Visibility.
            // Repeated SizeChanged events with the same outcome therefore do not queue again.
            bool pendingHidden = SelfPanBar.Visibility == Visibility.Collapsed;
            if (selfPanLayoutUpdateQueued)
                pendingHidden = pendingSelfPanHidden;
            // The pan hides when the detail level hides effects or when the width policy says the
            // row is too narrow for it.
            bool shouldHide = !UiExperiencePolicy.ShowEffects(appSetting.uiSetting.interfaceDetailLevel) || ResolvePanHidden(rowWidth, SelfReverbBar.ReverbEnabled);
            if (shouldHide != pendingHidden)
                QueueSelfPanVisibility(shouldHide);
        }

        internal static bool ResolvePanHidden(double rowWidth, bool reverbEnabled)
        {
            return RoomLayoutPolicy.ResolvePanHidden(rowWidth, reverbEnabled);
        }

        /// <summary>
        /// Coalesces visibility changes into one low-priority dispatcher callback. Later calls only
        /// overwrite pendingSelfPanHidden, and the callback applies the latest value.
        /// </summary>
        private void QueueSelfPanVisibility(bool hidden)
        {
            pendingSelfPanHidden = hidden;
            if (selfPanLayoutUpdateQueued)
                return;

            selfPanLayoutUpdateQueued = true;
            if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                selfPanLayoutUpdateQueued = false;
                // Effects visibility is checked again at run time, since the detail level may have
                // changed after queuing.
                bool currentHidden = pendingSelfPanHidden
                    || !UiExperiencePolicy.ShowEffects(appSetting.uiSetting.interfaceDetailLevel);
                SelfPanBar.Visibility = currentHidden ? Visibility.Collapsed : Visibility.Visible;
                SelfPanColumn.Width = currentHidden ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                // The reverb column takes the star share when reverb is on or the pan is hidden;
                // otherwise it sizes to content.
                SelfReverbColumn.Width = SelfReverbBar.ReverbEnabled || currentHidden
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto;
            }))
            {
                // If the enqueue fails, the flag is cleared so a later call can try again. The
                // visibility is not applied in this case.
                selfPanLayoutUpdateQueued = false;
            }
        }

        /// <summary>
        /// Uses two thresholds. A visible pan hides below PanHideReverbWidth, and a hidden pan
        /// shows again only at 280 or more; any other width leaves the state as it is. Null
        /// arguments or a non-positive width do nothing.
        /// </summary>
        internal static void ApplyPanVisibility(double reverbWidth, PanBar? pan, ColumnDefinition? column)
        {
            if (pan == null || column == null || reverbWidth <= 0)
                return;

            bool hidden = pan.Visibility == Visibility.Collapsed;
            if (!hidden && reverbWidth < PanHideReverbWidth)
            {
                pan.Visibility = Visibility.Collapsed;
                column.Width = new GridLength(0);
            }
            else if (hidden && reverbWidth >= 280d)
            {
                pan.Visibility = Visibility.Visible;
                column.Width = new GridLength(1, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Sets both session options and their toggles, refreshes each card's modes, then forces a
        /// layout pass so a snapshot taken next reads settled sizes.
        /// </summary>
        internal void ApplyAutomatedLayoutTestMode(bool individualFx, bool separateVolume)
        {
            var value = appSetting.sessionSetting;
            value.memberIndividualFxEnabled = individualFx;
            value.separateMonitorBroadcastMemberVolume = separateVolume;
            MemberIndividualFxToggle.IsChecked = individualFx;
            SeparateMemberVolumeToggle.IsChecked = separateVolume;
            foreach (var member in Members)
                member.RefreshMemberCardModes();
            RoomRoot.UpdateLayout();
        }

        internal void SetBadgeLayoutTest(string mode)
        {
            // Any mode other than "all" or "interface" becomes "off".
            badgeLayoutTest = mode == "all" || mode == "interface" ? mode : "off";
            int index = 0;
            foreach (var member in Members)
                ApplyBadgeLayoutTest(member, index++);
            // Turning the test off rebuilds the member list so cards lose the forced badge states.
            if (badgeLayoutTest == "off")
                RefreshMemberList();
            RoomRoot.UpdateLayout();
        }

        internal static bool BgmVolumeLayoutTestActive => bgmVolumeLayoutTestActive;

        /// <summary>
        /// Sets both the instance flag and the static flag read through BgmVolumeLayoutTestActive.
        /// </summary>
        internal void SetBgmVolumeLayoutTest(bool on)
        {
            bgmVolumeLayoutTest = on;
            bgmVolumeLayoutTestActive = on;
            foreach (var member in Members)
            {
                if (member.IsSelf)
                    continue;
                // The connection is null when there is no client or no connection under that name.
                // The section-shown flag is then passed as false.
                var info = session.Client?.GetConnectionByName(member.Name);
                member.SetBgmVolumeSection(
                    info,
                    info != null && info.FollowBgmSectionShown,
                    on);
            }
            RoomRoot.UpdateLayout();
        }

        internal bool BgmVolumeLayoutTest => bgmVolumeLayoutTest;

        /// <summary>
        /// Interface mode cycles 1, 2, 3 by index. In "interface" mode only that is forced, while
        /// "all" also forces every badge. For example, index 4 gets mode 2, LAN Connected and no
        /// relay, and index 5 gets mode 3, LAN Unconfirmed and relay on.
        /// </summary>
        void ApplyBadgeLayoutTest(RoomMemberViewModel member, int index)
        {
            if (badgeLayoutTest == "off")
                return;

            member.SetInterfaceMode((byte)(1 + index % 3));
            if (badgeLayoutTest != "all")
                return;

            member.IsRoomOwner = true;
            member.Ipv6RouteActive = true;
            member.SetLanConnection((index % 3) switch
            {
                1 => LanConnectionState.Connected,
                2 => LanConnectionState.Unconfirmed,
                _ => LanConnectionState.None,
            });
            member.IsBgmPlaying = true;
            member.SetRelay(index % 3 == 2, RelayPolicy.BadgeTooltip("no_receive"));
            member.SetTransferBadge(true, new FollowTransferView(
                FollowTransferState.Receiving,
                SongTransferSlot.Next,
                SongTransferReceiveState.Receiving,
                37,
                100,
                0,
                null,
                0,
                0,
                false));
            member.SetLocalBgmNotice(true);
            member.SetMicState(true, false);
            member.SetNetwork(NetworkKind.Wifi, 72, false);
        }

        /// <summary>
        /// Returns anonymous objects holding each element's position relative to RoomRoot and its
        /// size, rounded to 2 decimals.
        /// </summary>
        internal object CaptureAutomatedLayoutSnapshot()
        {
            object Element(string name, FrameworkElement element)
            {
                var p = element.TransformToVisual(RoomRoot).TransformPoint(default);
                // An element counts as visible only if it lies wholly inside RoomRoot's bounds,
                // allowing 0.5 of rounding slack on each edge.
                bool visible = p.X >= -0.5 && p.Y >= -0.5
                    && p.X + element.ActualWidth <= RoomRoot.ActualWidth + 0.5
                    && p.Y + element.ActualHeight <= RoomRoot.ActualHeight + 0.5;
                return new
                {
                    name,
                    x = Math.Round(p.X, 2),
                    y = Math.Round(p.Y, 2),
                    width = Math.Round(element.ActualWidth, 2),
                    height = Math.Round(element.ActualHeight, 2),
                    visible
                };
            }
            var members = new List<object>();
            // Items without a container are skipped, so the list can be shorter than Items.Count.
            // Names keep the item's index, such as member[3].
            for (int i = 0; i < MemberListView.Items.Count; i++)
            {
                if (MemberListView.ContainerFromIndex(i) is FrameworkElement item)
                    members.Add(Element($"member[{i}]", item));
            }
            return new
            {
                root = Element("root", RoomRoot),
                microphoneCard = Element("microphoneCard", MicrophoneCardBorder),
                outputCards = Element("outputCards", OutputCardsGrid),
                memberList = Element("memberList", MemberListView),
                members,
                individualFx = appSetting.sessionSetting.memberIndividualFxEnabled,
                separateVolume = appSetting.sessionSetting.separateMonitorBroadcastMemberVolume
            };
        }

        /// <summary>
        /// Builds fresh event args on each access so menu actions can call the existing click
        /// handlers.
        /// </summary>
        private static RoutedEventArgs MenuArgs => new();

        private static string RoomMenuMode
        {
            get
            {
                string mode = AppSetting.Instance.uiSetting.roomMenuBar;
                // Any value other than "Auto" or "Hidden", including null, is treated as "Always".
                return mode is "Auto" or "Hidden" ? mode : "Always";
            }
        }

        /// <summary>
        /// The menu is built once and reused on later calls, for example from
        /// ApplyRoomMenuBarSetting. Each handler is removed before it is added, so repeated
        /// attaches never subscribe twice.
        /// </summary>
        private void AttachTitleBarMenu()
        {
            try
            {
                if (App.MainWindow == null)
                    return;
                if (RoomMenuMode == "Hidden")
                {
                    DetachTitleBarMenu();
                    return;
                }
                if (titleBarMenu == null)
                    titleBarMenu = new TitleBarMenu(BuildMenuSections());
                App.MainWindow.SetTitleBarMenu(titleBarMenu.Root);
                titleBarMenu.SetAutoHide(RoomMenuMode == "Auto");
                // タイトルバーの幅が変わったらメニューを収め直す。
                SizeChanged -= TitleBarMenu_SizeChanged;
                SizeChanged += TitleBarMenu_SizeChanged;
                App.MainWindow.TitleBarPointerEntered -= TitleBar_PointerEntered;
                App.MainWindow.TitleBarPointerEntered += TitleBar_PointerEntered;
                App.MainWindow.TitleBarPointerExited -= TitleBar_PointerExited;
                App.MainWindow.TitleBarPointerExited += TitleBar_PointerExited;
                App.MainWindow.TitleBarAltPressed -= TitleBar_AltPressed;
                App.MainWindow.TitleBarAltPressed += TitleBar_AltPressed;
                UpdateTitleBarMenuBudget();
            }
            catch (Exception ex)
            {
                // Dropping the reference on failure makes the next attach build a new menu.
                titleBarMenu = null;
                CrashReport.Write("LSSS_Room.AttachTitleBarMenu", ex, null);
            }
        }

        /// <summary>
        /// Leaves titleBarMenu in place, so a later attach reuses the same menu. Exceptions while
        /// unhooking the window are ignored.
        /// </summary>
        private void DetachTitleBarMenu()
        {
            SizeChanged -= TitleBarMenu_SizeChanged;
            try
            {
                if (App.MainWindow != null)
                {
                    App.MainWindow.TitleBarPointerEntered -= TitleBar_PointerEntered;
                    App.MainWindow.TitleBarPointerExited -= TitleBar_PointerExited;
                    App.MainWindow.TitleBarAltPressed -= TitleBar_AltPressed;
                    App.MainWindow.SetTitleBarMenu(null);
                }
            }
            catch (Exception)
            {
            }
        }

        internal void ApplyRoomMenuBarSetting()
        {
            AttachTitleBarMenu();
        }

        private void TitleBar_PointerEntered(object? sender, EventArgs e) => titleBarMenu?.Reveal();

        private void TitleBar_PointerExited(object? sender, EventArgs e) => titleBarMenu?.ScheduleHide();

        private void TitleBar_AltPressed(object? sender, EventArgs e) => titleBarMenu?.RevealForKeyboard();

        private void TitleBarMenu_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // 実測した予算に古い補正を足して余白を重ねない。
            // OS がレイアウトし直した後に出る見出しは、次の遅延計測で拾い直す。
            titleBarBudgetCorrection = 0d;
            UpdateTitleBarMenuBudget();
        }

        /// <summary>
        /// Applies the window's budget less the accumulated correction, then starts up to three
        /// deferred overflow checks.
        /// </summary>
        private void UpdateTitleBarMenuBudget()
        {
            if (titleBarMenu == null || App.MainWindow == null)
                return;
            try
            {
                titleBarMenu.ApplyBudget(App.MainWindow.TitleBarMenuBudget - titleBarBudgetCorrection);
            }
            catch (Exception)
            {
            }
            ScheduleTitleBarOverflowCheck(3);
        }

        /// <summary>
        /// Each pass refreshes the title-bar layout and recomputes the budget. If the budget
        /// differs from what the menu already has, that new budget is simply applied. If it matches
        /// within 0.5, overflow is measured and added to the correction. For example, with a budget
        /// of 400, a menu at 400 and an overflow of 12, the correction grows by 12, 388 is applied,
        /// and another pass follows while remaining exceeds 1.
        /// </summary>
        private void ScheduleTitleBarOverflowCheck(int remaining)
        {
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (titleBarMenu == null || App.MainWindow == null)
                    return;
                try
                {
                    App.MainWindow.RefreshTitleBarLayout();
                    double budget = App.MainWindow.TitleBarMenuBudget - titleBarBudgetCorrection;
                    if (Math.Abs(budget - titleBarMenu.AvailableWidth) < 0.5)
                    {
                        double overflow = App.MainWindow.MeasureTitleBarOverflow();
                        // Overflow of 0.5 or less ends the chain early.
                        if (overflow <= 0.5)
                            return;
                        titleBarBudgetCorrection += overflow;
                        budget -= overflow;
                    }
                    titleBarMenu.ApplyBudget(budget);
                    if (remaining > 1)
                        ScheduleTitleBarOverflowCheck(remaining - 1);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Passes builder delegates rather than item lists. Values such as
        /// InviteMenuButton.IsEnabled are read whenever a builder runs, not when the sections are
        /// created.
        /// </summary>
        internal IReadOnlyList<MenuSection> BuildMenuSections()
        {
            return new[]
            {
                new MenuSection("ルーム", "R", BuildRoomMenu),
                new MenuSection("音声", "A", BuildAudioMenu),
                new MenuSection("演奏", "P", BuildPlayMenu),
                new MenuSection("録音", "C", BuildRecordMenu),
                new MenuSection("メンバー", "M", BuildMemberMenu),
                new MenuSection("表示", "V", BuildViewMenu),
                new MenuSection("ツール", "T", () => BuildToolsMenu(false)),
                new MenuSection("ヘルプ", "H", BuildHelpMenu)
            };
        }

        private IReadOnlyList<MenuAction> BuildRoomMenu()
        {
            return new List<MenuAction>
            {
                new("ルーム詳細...", true, () => ShowRoomDetailsAsync().Forget("LSSS_Room.ShowRoomDetails")),
                new("メンバーを招待...", true, () => InviteMembersButton_Click(this, MenuArgs)),
                new("招待リンクをコピー", InviteMenuButton.IsEnabled, () => CopyInviteLinkMenuItem_Click(this, MenuArgs)),
                new("ルーム名をコピー", true, () => CopyRoomNameButton_Click(this, MenuArgs)),
                new("他のルームを選ぶ", true, () => LeaveFromUiAsync("menu").Forget("LSSS_Room.MenuLeave")),
                new("アプリを終了", true, () =>
                {
                    // Closing is deferred to the dispatcher rather than done inside the menu
                    // callback. It does nothing if there is no main window.
                    DispatcherQueue.TryEnqueue(() => App.MainWindow?.Close());
                })
            };
        }
    }
}
