/*
 * Builds the room window's Tools, View, Help and manual menus as lists of MenuAction entries, and
 * keeps the ASIO buffer, DAW link, dry-voice and sync-delay warnings on the local member card up
 * to date. The flyouts rebuild their lists from the current settings each time they open, so
 * enabled states and check marks follow appSetting. The toggle handlers flip a setting, save it,
 * then push it into the UI. The warning updaters read audio and bridge state, set visibility, and
 * rewrite text only when the shown value differs from the last one, which they keep in fields of
 * the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PribeZa.NativeBridge;
using PribeZa.VstBridge;

namespace PribeZa
{
    public sealed partial class LSSS_Room
    {
        /// <summary>
        /// Assembles the Tools menu in display order from current state. The world items depending
        /// on IsLocalRoomOwner or CanEndWorldForAll are enabled or disabled at build time. Optional
        /// blocks are then added for the advanced detail level and for debug mode. forHeaderButton
        /// decides whether the View submenu is included and whether Settings gets a separator.
        /// Async actions are started and handed to Forget with a label instead of being awaited, so
        /// the menu callback returns at once.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildToolsMenu(bool forHeaderButton)
        {
            // The auto-open item's check mark is read from autoOpenWorldForNewMembers when the
            // list is built, so it is accurate only for a list built just before the menu opens.
            var items = new List<MenuAction>
            {
                new MenuAction("ワールドを開く...", true, () =>
                    WorldMenuItem_Click(this, MenuArgs)),
                new MenuAction("全メンバーのワールドを開く", WorldController.Instance.IsLocalRoomOwner,
                    OpenWorldForAllMembers),
                new MenuAction("新規メンバーのワールドを自動で開く",
                    WorldController.Instance.IsLocalRoomOwner, ToggleAutoOpenWorldForNewMembers,
                    Check: appSetting.worldClientSetting.autoOpenWorldForNewMembers
                        ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("ワールドを終了 (全員)...", WorldController.Instance.CanEndWorldForAll,
                    () => EndWorldForAllFromRoomAsync().Forget("LSSS_Room.EndWorldForAll")),
                new MenuAction("SYNC", true, null, true, BuildSyncToolMenuItems()),
                new MenuAction("SyncMonでタイミングを揃える...", true, () =>
                    SyncMonButton_Click(this, MenuArgs)),
                new MenuAction("マイク遅延設定...", true,
                    () => SelfMicOffsetMenuItem_Click(this, MenuArgs),
                    true, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                new MenuAction("マイク遅延自動計測...", true,
                    () => MeasureMicOffsetAsync().Forget("LSSS_Room.MeasureMicOffset")),
                new MenuAction("自己診断", true,
                    () => RunSelfDiagnosticsAsync().Forget("LSSS_Room.RunSelfDiagnostics"),
                    true, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                new MenuAction("自己診断をアップロード...", true,
                    () => ReportStatusMenuItem_Click(this, MenuArgs)),
                new MenuAction("定規", true, () =>
                    RulerMenuItem_Click(this, MenuArgs),
                    IsSeparatorBefore: true),
            };
            // At the advanced detail level, the ASIO interval item is placed directly after the
            // diagnostics upload entry.
            if (ShowAdvancedMenuItems)
            {
                // Looks the entry up by its exact label text, so changing that label without
                // changing this string moves the ASIO item to the end instead.
                int reportIndex = items.FindIndex(item => item.Text == "自己診断をアップロード...");
                // If the label is not found, reportIndex is -1 and the item is appended. Example:
                // with the upload item at index 9, the ASIO item is inserted at 10, ahead of the
                // ruler.
                int debugIndex = reportIndex >= 0 ? reportIndex + 1 : items.Count;
                items.Insert(debugIndex, AsioIntervalMenuAction());
            }
            // Debug-only entries always go after the regular items, and the first one opens its
            // own separated group.
            if (appSetting.debugSetting.enabled)
            {
                items.Add(new MenuAction("通信の統計 (Debug)...", true, () =>
                    DebugButton_Click(this, MenuArgs),
                    IsSeparatorBefore: true));

                // The test instance submenu is built only in a normal instance, so a launched test
                // instance cannot offer to launch more.
                if (!StartupOptions.IsTestInstance)
                {
                    // block and running are sampled once here. The "add one" enablement and the
                    // "stop all (N)" label stay fixed until the menu is rebuilt.
                    var block = GetTestInstanceBlock();
                    int running = TestInstanceLauncher.RunningCount;
                    // The two backend items act as a radio pair keyed on Backend == "TestPump".
                    // Any other Backend value, not only "WASAPI", shows the WASAPI item as
                    // selected.
                    items.Add(new MenuAction("テストインスタンス", true, null, false, new[]
                    {
                        new MenuAction("1 台追加", block == TestInstanceBlock.None, () =>
                            LaunchTestInstanceAsync().Forget("LSSS_Room.LaunchTestInstance")),
                        new MenuAction(running > 0 ? $"全部終了 ({running} 台)" : "全部終了", running > 0, () =>
                            StopTestInstancesAsync().Forget("LSSS_Room.StopTestInstances")),
                        new MenuAction("音声: TestPump (デバイスを使わない)", true, () =>
                            TestInstanceLauncher.Backend = "TestPump",
                            IsSeparatorBefore: true,
                            Check: TestInstanceLauncher.Backend == "TestPump" ? MenuCheck.RadioOn : MenuCheck.RadioOff),
                        new MenuAction("音声: WASAPI (既定デバイス)", true, () =>
                            TestInstanceLauncher.Backend = "WASAPI",
                            Check: TestInstanceLauncher.Backend == "TestPump" ? MenuCheck.RadioOff : MenuCheck.RadioOn),
                    }));
                }
                items.Add(new MenuAction("ダミーメンバーを追加", true, () =>
                    AddDummyUserButton_Click(this, MenuArgs)));
            }
            // The header button variant also carries the View submenu and places Settings right
            // after it without a separator. The other variant ends with a separated Settings item.
            if (forHeaderButton)
            {
                items.Add(new MenuAction("表示", true, null, true, BuildViewMenu()));
                items.Add(new MenuAction("設定...", true, () =>
                    OpenSettingWindow()));
            }
            else
            {
                items.Add(new MenuAction("設定...", true, () =>
                    OpenSettingWindow(),
                    IsSeparatorBefore: true));
            }
            return items;
        }

        // 「表示」サブメニュー
        private IReadOnlyList<MenuAction> BuildViewMenu()
        {
            // The theme, display mode and member column parents have empty actions and exist to
            // host their child lists. Their labels embed the currently active choice, computed
            // when the list is built.
            return new List<MenuAction>
            {
                new MenuAction("アバター表示", true, () =>
                    AvatarOverlayMenuItem_Click(this, MenuArgs),
                    Check: AvatarOverlayController.Instance.Enabled ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("クイック操作パネル...", true, QuickControlPanelWindow.ShowOrActivate),
                new MenuAction("ライト/ダーク（" + AppThemePolicy.Label(AppTheme.Mode) + "）", true, () => { },
                    IsSeparatorBefore: true,
                    Children: new[]
                    {
                        ThemeAction(AppThemeMode.Light),
                        ThemeAction(AppThemeMode.Dark),
                        ThemeAction(AppThemeMode.Auto),
                    }),
                new MenuAction("表示モード（" + UiExperiencePolicy.DetailName(appSetting.uiSetting.interfaceDetailLevel) + "）", true, () => { },
                    Children: new[]
                    {
                        ExperienceModeAction("かんたん", 0),
                        ExperienceModeAction("標準", 1),
                        ExperienceModeAction("詳細", 2),
                    }),
                new MenuAction("メンバーの並び", true, () => { },
                    Children: new[]
                    {
                        MemberColumnAction("自動 (窓の幅で決める)", MemberColumnMode.Auto),
                        MemberColumnAction("1 列", MemberColumnMode.One),
                        MemberColumnAction("2 列", MemberColumnMode.Two),
                    }),
                new MenuAction("マイクFxストリップ", true, ToggleMicFxStripVisible,
                    Check: appSetting.uiSetting.showMicFxStrip ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("ウィンドウをまとめて前面に出す", true, ToggleGroupWindowActivation,
                    IsSeparatorBefore: true,
                    Check: appSetting.uiSetting.groupWindowActivation ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("メニューを常に表示", true, ToggleRoomMenuAlwaysVisible,
                    Check: RoomMenuMode == "Always" ? MenuCheck.On : MenuCheck.Off),
            };
        }

        /// <summary>
        /// Marks the item whose mode equals AppTheme.Mode as RadioOn, so exactly one of the three
        /// theme children is selected.
        /// </summary>
        private static MenuAction ThemeAction(AppThemeMode mode) => new MenuAction(
            AppThemePolicy.Label(mode), true, () => AppTheme.Set(mode),
            Check: AppTheme.Mode == mode ? MenuCheck.RadioOn : MenuCheck.RadioOff);

        /// <summary>
        /// Compares against the normalized column mode, so a stored value that NormalizeColumnMode
        /// maps to a known mode still shows a check mark on that mode.
        /// </summary>
        private MenuAction MemberColumnAction(string label, MemberColumnMode mode) => new(
            label,
            true,
            () => SetMemberColumnMode(mode),
            Check: RoomLayoutPolicy.NormalizeColumnMode(appSetting.uiSetting.memberColumnMode) == mode
                ? MenuCheck.On : MenuCheck.Off);

        /// <summary>
        /// Stores the enum as an int in the settings, saves, then recomputes member item widths so
        /// the new layout takes effect immediately.
        /// </summary>
        private void SetMemberColumnMode(MemberColumnMode mode)
        {
            appSetting.uiSetting.memberColumnMode = (int)mode;
            appSetting.Save();
            RefreshMemberItemWidth();
        }

        /// <summary>
        /// Flips the stored flag and saves it before applying, so the visible strip and the
        /// persisted setting agree.
        /// </summary>
        private void ToggleMicFxStripVisible()
        {
            appSetting.uiSetting.showMicFxStrip = !appSetting.uiSetting.showMicFxStrip;
            appSetting.Save();
            ApplyMicFxStripVisibility();
        }

        /// <summary>
        /// The new value is computed once and both saved and passed to WindowGroup.ApplyToAll, so
        /// every grouped window gets the same state.
        /// </summary>
        private void ToggleGroupWindowActivation()
        {
            bool enabled = !appSetting.uiSetting.groupWindowActivation;
            appSetting.uiSetting.groupWindowActivation = enabled;
            appSetting.Save();
            WindowGroup.ApplyToAll(enabled);
        }

        /// <summary>
        /// Anything other than "Always", including "Auto" or another stored value, switches to
        /// "Always". Only "Always" switches back to "Auto".
        /// </summary>
        private void ToggleRoomMenuAlwaysVisible()
        {
            bool always = RoomMenuMode != "Always";
            appSetting.uiSetting.roomMenuBar = always ? "Always" : "Auto";
            appSetting.Save();
            ApplyRoomMenuBarSetting();
            // The toast appears only when switching to auto mode, because the menu bar then hides
            // and the user needs to know how to bring it back.
            if (!always)
            {
                Toast.Show("メニューを自動表示にしました。タイトルバーにポインタを置く (または Alt) と出ます。",
                    ToastLevel.Info, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: once a MenuFlyout is attached it returns early, so only one
        /// Opening handler is ever registered.
        /// </summary>
        private void BuildToolsFlyout()
        {
            if (ToolsButton.Flyout is MenuFlyout) return;
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
            // Refills the items on every Opening with forHeaderButton true, so check marks and
            // enabled states reflect the settings at the moment of opening.
            flyout.Opening += (_, _) => WinUiMenuRenderer.Fill(flyout.Items, BuildToolsMenu(true));
            ToolsButton.Flyout = flyout;
        }

        /// <summary>
        /// The manual and operation guide parents have empty actions and only host children. The
        /// diagnostic replies label is built from the unread count when the list is created.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildHelpMenu()
        {
            return new List<MenuAction>
            {
                new MenuAction("マニュアル", true, () => { }, Children: BuildManualMenu()),
                new MenuAction("操作ガイド", true, () => { },
                    Children: new[]
                    {
                        new MenuAction("やりたいことから探す", true, () => OpenOperationGuide(0),
                            false, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                        new MenuAction("今の音の行き先を確認する", true, () => OpenOperationGuide(1),
                            false, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                        new MenuAction("音の困りごとを解決する", true, () => OpenOperationGuide(2),
                            false, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                    }),
                new MenuAction("キー操作一覧", true,
                    () => ShowShortcutHelpAsync().Forget("LSSS_Room.ShowShortcutHelp"),
                    IsSeparatorBefore: true),
                new MenuAction("困ったことを知らせる...", true,
                    () => StuckReportUi.ShowAsync(XamlRoot, "room").Forget("LSSS_Room.StuckReport")),
                new MenuAction(DiagReplyNoticeState.MenuLabel(DiagReplyInbox.UnreadCount), true,
                    () => DiagReplyUi.ShowAsync(XamlRoot).Forget("LSSS_Room.DiagReplies")),
                new MenuAction("障害報告とお問い合わせ...", true,
                    () => ReportStatusAsync("障害報告とお問い合わせ").Forget("LSSS_Room.ReportStatus")),
                new MenuAction("バージョン情報", true,
                    () => ShowVersionInfoAsync().Forget("LSSS_Room.ShowVersionInfo"),
                    IsSeparatorBefore: true),
                new MenuAction("アップデート確認", true,
                    () => CheckForUpdateAsync().Forget("LSSS_Room.CheckForUpdate"),
                    false, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true),
                new MenuAction("クレジット (ライセンス)", true, OpenCreditsWindow),
            };
        }

        /// <summary>
        /// Re-queries the update server and reports the result in a dialog. A null result means the
        /// query failed. An available update with a non-empty version returns without any dialog
        /// here. A prerelease build gets its own dialog. Otherwise the user is told they are on the
        /// latest version.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            CloudApiClient.AppVersionInfo info = await AppUpdateNotice.RecheckAsync(SessionManager.Instance.CloudApi);
            string title;
            string message;
            // Only the failure case and the up-to-date case reach the shared dialog below. The
            // other two cases return early.
            if (info == null)
            {
                title = "確認できませんでした";
                message = "サーバーに問い合わせできませんでした。通信状態を確かめて、もう一度お試しください。";
            }
            else
            {
                // Both conditions must hold. An available update with an empty LatestVersion falls
                // through to the prerelease or up-to-date branches.
                if (info.UpdateAvailable && !string.IsNullOrEmpty(info.LatestVersion))
                {
                    return;
                }
                if (AppUpdateNotice.IsPrerelease)
                {
                    await ShowPrereleaseUpdateCheckAsync();
                    return;
                }
                title = "最新版です";
                message = "お使いの v" + CloudApiClient.GetAppVersionForHeader() + " が最新です。";
            }

            // Exceptions from building or showing the dialog are caught, so a failed dialog ends
            // the check silently.
            try
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot
                };
                await DialogHost.ShowAsync(dialog);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tells the user they run a prerelease build, gives the stable latest version, and
        /// describes which channel future notices come from based on IsBetaChannel. The dialog
        /// offers a return to stable.
        /// </summary>
        private async Task ShowPrereleaseUpdateCheckAsync()
        {
            string message = $"お使いの v{CloudApiClient.GetAppVersionForHeader()} は先行版です。" +
                             $"安定版の最新は v{AppUpdateNotice.StableLatestVersion} です。\n" +
                             (AppUpdateNotice.IsBetaChannel
                                 ? "先行版の受け取りが有効です。新しい先行版か、これより新しい安定版が出たらお知らせします。"
                                 : "受け取りは安定版です。次の安定版が出たらお知らせします。");
            // result is assigned only inside the try. The catch returns, so the comparison below
            // never reads an unassigned value.
            ContentDialogResult result;
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "先行版を使用中です",
                    Content = message,
                    PrimaryButtonText = "安定版に戻す…",
                    CloseButtonText = "閉じる",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };
                result = await DialogHost.ShowAsync(dialog);
            }
            catch (Exception)
            {
                // If showing the dialog throws, nothing is reverted.
                return;
            }

            // Close is the default button, so only an explicit press of the primary button starts
            // RevertToStableAsync.
            if (result == ContentDialogResult.Primary)
            {
                await RevertToStableAsync();
            }
        }

        /// <summary>
        /// Each entry opens a page under SiteBaseUrl through OpenSite. The Help menu's manual
        /// submenu and the standalone manual button share this list.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildManualMenu()
        {
            return new List<MenuAction>
            {
                new MenuAction("総合マニュアル", true, () => OpenSite("/manual/")),
                new MenuAction("目的別ガイド（目次）", true, () => OpenSite("/manual/guides"),
                    IsSeparatorBefore: true),
                new MenuAction("最初のインストールとセットアップ", true, () => OpenSite("/manual/setup")),
                new MenuAction("とりあえず一人で使う", true, () => OpenSite("/manual/solo")),
                new MenuAction("OBSなどで配信・録音する", true, () => OpenSite("/manual/streaming")),
                new MenuAction("友達を招待してセッションする", true, () => OpenSite("/manual/invite-session")),
                new MenuAction("公開ルームを作る", true, () => OpenSite("/manual/public-room")),
                new MenuAction("SYNCでタイミングを揃える", true, () => OpenSite("/manual/sync")),
                new MenuAction("Webサイトトップ", true, () => OpenSite("/"),
                    IsSeparatorBefore: true),
            };
        }

        /// <summary>
        /// Works like BuildToolsFlyout: attached once, and the list is rebuilt on every Opening.
        /// </summary>
        private void BuildManualFlyout()
        {
            if (ManualButton.Flyout is MenuFlyout) return;
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
            flyout.Opening += (_, _) => WinUiMenuRenderer.Fill(flyout.Items, BuildManualMenu());
            ManualButton.Flyout = flyout;
        }

        /// <summary>
        /// Records a help telemetry event, then opens the site page with the shell's default
        /// handler.
        /// </summary>
        private static void OpenSite(string path)
        {
            // The topic is derived from the path. "/manual/setup" becomes "site.manual.setup",
            // "/manual/" becomes "site.manual", and "/" becomes "site", because trailing dots are
            // trimmed.
            Telemetry.HelpOpened("site" + path.Replace('/', '.').TrimEnd('.'));
            try
            {
                // UseShellExecute is needed for a URL to be opened by the default browser rather
                // than run as a file. Launch failures are swallowed.
                Process.Start(new ProcessStartInfo(SiteBaseUrl + path) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a new credits window on each call. Construction or activation errors are
        /// swallowed.
        /// </summary>
        private void OpenCreditsWindow()
        {
            try
            {
                new LSSS_Credits().Activate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The same ShowEffects check decides both whether the ASIO interval item is added and
        /// whether "advanced"-tagged member flyout items are shown.
        /// </summary>
        private bool ShowAdvancedMenuItems =>
            UiExperiencePolicy.ShowEffects(appSetting.uiSetting.interfaceDetailLevel);

        /// <summary>
        /// The ASIO interval item is enabled only when monitoring uses an ASIO backend or native
        /// WASAPI. Any exception while reading the engine is logged and treated as unavailable.
        /// </summary>
        private static bool CanMeasureAsioInterval()
        {
            try
            {
                AudioEngine engine = AudioEngine.Instance;
                return engine.MonitorBackendKind == AudioBackendKind.Asio
                    || engine.IsMonitorNativeWasapi;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "asio interval availability unknown", ex);
                return false;
            }
        }

        /// <summary>
        /// Its enabled state is fixed when the menu is built, from CanMeasureAsioInterval.
        /// </summary>
        private MenuAction AsioIntervalMenuAction() => new(
            "ASIO診断 (通信間隔計測)...",
            CanMeasureAsioInterval(),
            () => SelfAsioIntervalMenuItem_Click(this, MenuArgs));

        // 「詳細」向けの項目 (Tag="advanced") を表示レベルに合わせて出し入れする。
        internal static void ApplyExperienceToMemberFlyout(object sender)
        {
            // Does nothing unless the sender is a MenuFlyout. Because the method is static, it
            // reads the detail level from AppSetting.Instance.
            if (sender is not Microsoft.UI.Xaml.Controls.MenuFlyout fly) return;
            try
            {
                bool show = UiExperiencePolicy.ShowEffects(
                    AppSetting.Instance.uiSetting.interfaceDetailLevel);
                foreach (var item in fly.Items)
                {
                    // Only direct items whose Tag is exactly the string "advanced" are touched.
                    // Other items keep their visibility.
                    if (item is Microsoft.UI.Xaml.FrameworkElement fe && (fe.Tag as string) == "advanced")
                    {
                        fe.Visibility = show ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex) { AppLog.Warn("Room", "member flyout experience failed", ex); }
        }

        /// <summary>
        /// Checks the item whose level matches the normalized stored detail level. The levels
        /// passed in are 0, 1 and 2.
        /// </summary>
        private MenuAction ExperienceModeAction(string label, int level) => new(
            label,
            true,
            () => SetExperienceMode(level),
            Check: UiExperiencePolicy.NormalizeDetail(appSetting.uiSetting.interfaceDetailLevel) == level
                ? MenuCheck.On : MenuCheck.Off);

        /// <summary>
        /// Maps the guide number to a telemetry topic, then on the UI dispatcher hides the
        /// operation guide and the room tools menu before opening the settings window.
        /// </summary>
        private void OpenOperationGuide(int guide)
        {
            string topic;
            // Any number other than 0, 1 or 2 is recorded as "guide.other".
            switch (guide)
            {
                case 0:
                    topic = "guide.goal";
                    break;
                case 1:
                    topic = "guide.route";
                    break;
                case 2:
                    topic = "guide.trouble";
                    break;
                default:
                    topic = "guide.other";
                    break;
            }
            Telemetry.HelpOpened(topic);
            // The hide-and-open steps are queued rather than run inline, so they happen after the
            // current menu click handler has finished.
            DispatcherQueue.TryEnqueue(() =>
            {
                operationGuide?.Hide();
                roomToolsMenu?.Hide();
                // Guide 1 opens the Broadcast tab. Guides 0 and 2, and any other value, open the
                // Monitor tab.
                switch (guide)
                {
                    case 0:
                        OpenSettingWindow(SettingTab.Monitor);
                        break;
                    case 1:
                        OpenSettingWindow(SettingTab.Broadcast);
                        break;
                    case 2:
                        OpenSettingWindow(SettingTab.Monitor);
                        break;
                    default:
                        OpenSettingWindow(SettingTab.Monitor);
                        break;
                }
            });
        }

        private void CloseOperationGuide_Click(object sender, RoutedEventArgs e)
            => operationGuide?.Hide();

        /// <summary>
        /// Returns (frames per buffer, sample rate) for a running ASIO monitor, or (0, 0) when the
        /// monitor is not ASIO or not running. Callers treat a zero as "no ASIO buffer to report".
        /// </summary>
        private ValueTuple<int, int> GetMonitorAsioBuffer()
        {
            AudioEngine audio = AudioEngine.Instance;
            if (audio.MonitorBackendKind != AudioBackendKind.Asio
                || audio.MonitorState != AudioBackendState.Running)
            {
                return (0, 0);
            }

            AsioManager asio = AsioManager.Instance;
            NativeAudioCoreBridge core = asio.NativeCore;
            // Values from the native core are used when it exists. Otherwise the observed ASIO
            // buffer size and the configured sample rate are used.
            return (core?.FramesPerBuffer ?? asio.ObservedAsioBufferSamples,
                    core?.SampleRate ?? appSetting.asioSetting.sampleRate);
        }

        /// <summary>
        /// The warning button is shown for buffers of 256 samples or more, and hidden otherwise,
        /// including the (0, 0) not-running case.
        /// </summary>
        private void UpdateAsioBufferWarning()
        {
            int bufferSamples = GetMonitorAsioBuffer().Item1;
            AsioBufferWarningButton.Visibility = bufferSamples >= 256
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The text is rewritten only when the size changes. Example: two refreshes at 512 set
            // the text once. Dropping below 256 hides the button but keeps the cached size.
            if (bufferSamples < 256 ||
                bufferSamples == lastAsioBufferWarningSamples)
            {
                return;
            }

            lastAsioBufferWarningSamples = bufferSamples;
            AsioBufferWarningText.Text = $"ASIOバッファサイズが大きすぎます（{bufferSamples}サンプル）";
        }

        /// <summary>
        /// async void because it is a click handler. All work sits inside a try, so an exception is
        /// logged instead of escaping the handler.
        /// </summary>
        private async void AsioBufferWarning_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (int bufferSamples, int sampleRate) = GetMonitorAsioBuffer();
                // Returns without a dialog when the monitor is not a running ASIO backend, because
                // the millisecond values below would divide by zero.
                if (bufferSamples <= 0 || sampleRate <= 0)
                {
                    return;
                }

                // The round trip counts the buffer twice. Example: 256 samples at 48000 Hz gives
                // 256 × 2 × 1000 / 48000 ≈ 10.7 ms. The target is computed from 128 samples,
                // giving ≈ 5.3 ms at that rate.
                double currentMs = bufferSamples * 2.0 * 1000.0 / sampleRate;
                double targetMs = 128 * 2.0 * 1000.0 / sampleRate;
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "ASIOバッファを小さくしますか？",
                    Content = $"いまの ASIO バッファは {bufferSamples} サンプルで、" +
                              $"往復 {currentMs:0.#}ms の遅れになっています。\n\n" +
                              $"おすすめは {RecommendedAsioBufferSamples} サンプル (往復 約 {targetMs:0.#}ms) です。\n" +
                              "音がプツプツ途切れるときは、1 段ずつ大きくしてください。\n\n" +
                              "ASIO バッファはオーディオインターフェースの設定画面で変えます。",
                    PrimaryButtonText = "オーディオインターフェースの設定を開く",
                    CloseButtonText = "このままにする",
                    DefaultButton = ContentDialogButton.Primary
                };
                // Only the primary button opens the interface's control panel. Closing the dialog
                // leaves the buffer unchanged.
                if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
                {
                    OpenAsioControlPanelFromWarning();
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "ASIO buffer warning dialog failed", ex);
            }
        }

        // 警告ボタンから ASIO のコントロールパネル (各メーカーの設定画面) を開く。
        // ネイティブ ASIO ならそこから、無ければ設定中の ASIO デバイス名から。
        // どちらも無ければ設定の該当タブへ。
        private void OpenAsioControlPanelFromWarning()
        {
            try
            {
                NativeAudioCoreBridge core = AsioManager.Instance.NativeCore;
                if (core != null && core.OpenControlPanel())
                {
                    return;
                }
                // A null device name is treated as empty, so the device-name route is tried only
                // with a non-empty name and an existing main window. The window's native handle is
                // passed to the panel.
                string name = appSetting.asioSetting.asioDeviceName ?? "";
                if (name.Length > 0 && App.MainWindow != null)
                {
                    IntPtr window = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
                    AsioManager.Instance.ShowControlPanel(name, window);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "open ASIO control panel from warning failed", ex);
            }
            // Reached when the core panel returned false and there was no device name, or when any
            // step threw.
            OpenSettingWindow(SettingTab.Monitor);
        }

        // DAW からの戻りにマイクの素の声が乗っているときに警告を出す。
        private void UpdateMonitorDryThroughWarning()
        {
            // The warning element may be absent, in which case there is nothing to update.
            if (MonitorDryThroughWarning == null) return;

            // Visibility is assigned only when it differs from the current value, so repeated
            // refreshes do not rewrite the property.
            var visibility = VstBridgeService.DawReturnCarriesDryVoiceNow ? Visibility.Visible : Visibility.Collapsed;
            if (MonitorDryThroughWarning.Visibility != visibility)
            {
                MonitorDryThroughWarning.Visibility = visibility;
            }
        }

        // DAW との接続に問題があるとき、自分のカードに状態を一行で出し、原因をツールチップに出す。
        private void UpdateMonitorDawLinkWarning()
        {
            // With no link info, the state is NotVst and the reason None. CardLine returning null
            // means there is nothing to show, and the warning is hidden.
            if (MonitorDawLinkWarning == null) return;
            var link = VstBridgeService.DawLinkNow;
            var state = link?.State ?? DawLinkState.NotVst;
            var reason = link?.Reason ?? DawLinkLossReason.None;
            string text = DawLinkText.CardLine(state, reason);
            var visibility = text != null ? Visibility.Visible : Visibility.Collapsed;
            if (MonitorDawLinkWarning.Visibility != visibility)
            {
                MonitorDawLinkWarning.Visibility = visibility;
            }
            // Reads as text == null || (same state && same reason), since && binds tighter. Text
            // and tooltip are rewritten only when a visible warning's state or reason changes.
            if (text == null || state == lastDawLinkWarningState && reason == lastDawLinkWarningReason)
            {
                return;
            }
            lastDawLinkWarningState = state;
            lastDawLinkWarningReason = reason;
            MonitorDawLinkWarningText.Text = text;
            // The tooltip is the reason-specific cause followed by a fixed note about the effect
            // on audio in both directions.
            ToolTipService.SetToolTip(MonitorDawLinkWarning,
                DawLinkText.Cause(reason) + "この間、マイクの声は相手に届かず、相手の声や BGM も DAW に返りません。");
        }

        /// <summary>
        /// The sync delay warning is visible only when the sync feature and ASIO sync delay are
        /// both enabled and a sync reference kind has been resolved.
        /// </summary>
        private void UpdateMonitorSyncWarning()
        {
            if (MonitorSyncWarningButton == null)
            {
                return;
            }

            AppSetting.SessionSetting session = appSetting.sessionSetting;
            bool visible = session.syncFeatureEnabled && session.asioSyncDelay && resolvedSyncKind != SyncReferenceKind.None;
            MonitorSyncWarningButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                return;
            }

            // Negative delays are clamped to 0 before rounding. Example: 12.6 ms shows as 13 ms,
            // and -3 ms shows as 0 ms.
            int delayMs = (int)Math.Round(Math.Max(0, syncAlignment.MonitorSyncDelayMs));
            // The text is skipped when the rounded value matches the last shown one, so small
            // fluctuations within the same millisecond cause no update.
            if (delayMs == lastMonitorSyncWarningMs)
            {
                return;
            }

            lastMonitorSyncWarningMs = delayMs;
            MonitorSyncWarningText.Text = $"ほかメンバーの音にあわせるため遅延して聴こえるようにしています（{delayMs}ms）";
        }

    }
}
