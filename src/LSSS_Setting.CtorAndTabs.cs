/*
 * Builds and runs the settings window. The constructor loads the XAML, restores the saved window
 * placement, loads settings and picks the first tab. It then subscribes to auth, role-state and
 * navigation events and starts a 200 ms sync timer, recording each phase for diagnostics. Tab
 * changes come either from SelectTabByTag or from the navigation control's SelectionChanged, and
 * both end in ShowPageForTag, which shows one page and runs that page's on-shown hook. Engine and
 * auth notifications are queued onto the window's DispatcherQueue before they touch controls.
 * ReleaseWindowSubscriptions runs on close or after a failed construction, removes the outward
 * subscriptions and clears the static Instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window, IComponentConnector
    {
        /// <summary>
        /// Can switch to the given tab first, then restores a minimized window, calls
        /// WindowDpi.EnsureVisible, raises the window to the top of the Z order and activates it.
        /// Any failure is recorded for diagnostics and then rethrown, so the caller still sees it.
        /// </summary>
        public void BringToFront(SettingTab? tab = null)
        {
            try
            {
                // A null tab leaves the current page as it is; the enum name doubles as the
                // navigation item's tag.
                if (tab.HasValue) { SelectTabByTag(tab.Value.ToString()); }
                var appWindow = AppWindow;
                if (appWindow is not null)
                {
                    // Restore is only called for an overlapped presenter in the minimized state;
                    // other presenters and states are left alone.
                    if (appWindow.Presenter is OverlappedPresenter op
                        && op.State == OverlappedPresenterState.Minimized)
                    {
                        op.Restore();
                    }
                    WindowDpi.EnsureVisible(appWindow);
                    appWindow.MoveInZOrderAtTop();
                }
                Activate();
            }
            catch (Exception exception)
            {
                SettingsWindowDiagnostics.Record("bring-to-front-failed", "", exception);
                throw;
            }
        }
        /// <summary>
        /// Set only at the end of a successful construction. It is cleared only while it still
        /// points at this window, so a newer window is never unset when an older one closes.
        /// </summary>
        public static LSSS_Setting? Instance { get; private set; }
        /// <summary>
        /// The missing warning opens in VST mode whenever Vst3Installer.VisibleToDaw is false. The
        /// shared-install hint opens only when the plugin is installed per user, not machine wide,
        /// and the payload is available. Any other mode closes both bars. A bar that is null is
        /// skipped.
        /// </summary>
        private void UpdateVstInstallHints(string mode)
        {
            bool isVst = mode == "VST";
            if (VstMissingWarningBar is not null)
            {
                VstMissingWarningBar.IsOpen = isVst && !Vst3Installer.VisibleToDaw;
            }
            if (VstSharedInstallHintBar is not null)
            {
                VstSharedInstallHintBar.IsOpen = isVst
                    && Vst3Installer.UserInstalled
                    && !Vst3Installer.MachineInstalled
                    && Vst3Installer.PayloadAvailable;
            }
        }
        private void OpenVst3SharedInstall_Click(object sender, RoutedEventArgs e)
        {
            // 「システム」タブへ進み、そのタブの描画完了を待って、ボタンへフォーカスし、
            // 共有インストールのカード（Vst3SectionHeader）までずらす。
            // タブ切り替えの処理が終わるのを待つため、低めの優先度で予約する。
            SelectTabByTag("System");
            // Inside the queued work, focus is skipped while the machine-install button is
            // disabled. The section header is still scrolled so it lands at the top of the view
            // (ratio 0.0), with animation.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (Vst3InstallMachineButton.IsEnabled)
                {
                    Vst3InstallMachineButton.Focus(FocusState.Keyboard);
                }
                Vst3SectionHeader.StartBringIntoView(new BringIntoViewOptions
                {
                    VerticalAlignmentRatio = 0.0,
                    AnimationDesired = true,
                });
            });
        }
        /// <summary>
        /// vst3OperationRunning blocks a second click while the elevated install is awaited. The
        /// finally block always clears it and calls RefreshVst3Ui. Exceptions become message text
        /// instead of leaving this async void handler, where they would go unobserved by any
        /// caller.
        /// </summary>
        private async void Vst3InstallMachineButton_Click(object sender, RoutedEventArgs e)
        {
            if (vst3OperationRunning) { return; }
            vst3OperationRunning = true;
            Vst3InstallMachineButton.IsEnabled = false;
            ShowVst3Message("管理者の許可を求めています…");
            try
            {
                (_, string message) = await Vst3Installer.InstallMachineWideAsync();
                ShowVst3Message(message);
            }
            catch (Exception exception)
            {
                ShowVst3Message($"失敗しました: {exception.Message}");
            }
            finally
            {
                vst3OperationRunning = false;
                RefreshVst3Ui();
            }
        }
        /// <summary>
        /// Null or empty text collapses the block so no blank line remains. A missing block makes
        /// the call do nothing.
        /// </summary>
        private void ShowVst3Message(string text)
        {
            if (Vst3MessageText is null) { return; }
            Vst3MessageText.Text = text;
            Vst3MessageText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// updateChannelLoading is raised around the programmatic IsOn assignment so the Toggled
        /// handler ignores it and neither saves nor rechecks updates. Any stored channel other than
        /// "beta" shows as off.
        /// </summary>
        private void LoadUpdateChannelUi()
        {
            if (UpdateBetaChannelToggle is null) { return; }
            updateChannelLoading = true;
            UpdateBetaChannelToggle.IsOn = appSetting.cloudSetting.updateChannel == "beta";
            updateChannelLoading = false;
        }
        /// <summary>
        /// On means "beta" and off means "stable". The choice is saved at once, then
        /// AppUpdateNotice is asked to recheck only when a cloud API exists; without one the
        /// recheck is skipped.
        /// </summary>
        private void UpdateBetaChannelToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (updateChannelLoading) { return; }
            appSetting.cloudSetting.updateChannel = UpdateBetaChannelToggle.IsOn ? "beta" : "stable";
            appSetting.Save();
            // 切り替えた直後に更新の有無を引き直す。
            var api = SessionManager.Instance.CloudApi;
            if (api is not null) { AppUpdateNotice.Recheck(api); }
        }
        /// <summary>
        /// Same guard as the update channel: usageStatsLoading keeps the Toggled handler from
        /// saving while the stored value is pushed into the toggle.
        /// </summary>
        private void LoadUsageStatsUi()
        {
            if (UsageStatsToggle is null) { return; }
            usageStatsLoading = true;
            UsageStatsToggle.IsOn = appSetting.cloudSetting.sendUsageStats;
            usageStatsLoading = false;
        }
        /// <summary>
        /// Saves the choice and passes it to Telemetry right away, so the setting applies without
        /// reopening anything.
        /// </summary>
        private void UsageStatsToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (usageStatsLoading) { return; }
            appSetting.cloudSetting.sendUsageStats = UsageStatsToggle.IsOn;
            appSetting.Save();
            Telemetry.SetEnabled(UsageStatsToggle.IsOn);
        }
        /// <summary>
        /// Both conversions use the current ASIO sample rate from settings, so one sample count
        /// maps to a different duration after the rate changes. The formula itself lives in
        /// SettingsValuePolicy.
        /// </summary>
        private double SamplesToMs(int samples)
        {
            return SettingsValuePolicy.SamplesToMs(samples, appSetting.asioSetting.sampleRate);
        }
        private int MsToSamples(double ms)
        {
            return SettingsValuePolicy.MsToSamples(ms, appSetting.asioSetting.sampleRate);
        }
        /// <summary>
        /// Shared singleton: every Save in this window writes the same object that other code
        /// reads.
        /// </summary>
        private readonly AppSetting appSetting = AppSetting.Instance;
        private AudioRestartSettings snapshot = new("ASIO", false, "", 0, 0, 0, 0, 0, 0, "", "", 10, false, false, false, "", 0, 0, "WASAPI", "");
        /// <summary>
        /// The device lists start as empty arrays rather than null, so they can be enumerated
        /// before any devices are loaded.
        /// </summary>
        private AudioDeviceEnumerator.WasapiDeviceInfo[] monitorWasapiCaptureDevices = Array.Empty<AudioDeviceEnumerator.WasapiDeviceInfo>();
        private AudioDeviceEnumerator.WasapiDeviceInfo[] monitorWasapiRenderDevices = Array.Empty<AudioDeviceEnumerator.WasapiDeviceInfo>();
        private AudioDeviceEnumerator.WasapiDeviceInfo[] broadcastWasapiRenderDevices = Array.Empty<AudioDeviceEnumerator.WasapiDeviceInfo>();
        /// <summary>
        /// Starts true. The avatar toggle handlers below return early while it is set, so control
        /// updates made during loading are not saved back.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Ordinal comparison keeps the keys exact and independent of culture.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> nativePeerBufferSamples = new(StringComparer.Ordinal);
        private string lastAcceptedPeerBufferSignature = "";
        private string peerBufferRowsSignature = "";
        private readonly System.Collections.Generic.List<TextBlock> peerBufferRowTexts = new();
        public System.Collections.ObjectModel.ObservableCollection<AvatarLibraryRowVm> AvatarRows { get; } = new();
        /// <summary>
        /// Starting at -1 means even a first revision or version of 0 compares as different.
        /// </summary>
        private long plcRepairDetailRevision = -1;
        private int vrmPerkLimitsVersion = -1;
        private readonly FollowOfferRightsPrompt bgmOfferRights = new();
        /// <summary>
        /// Generation and received count, both -1 until a first reading is stored.
        /// </summary>
        private (int generation, long received) lastBgmReceivedUsage = (-1, -1);
        private readonly System.Collections.Generic.List<BufferAutoPolicy.PeerView> bufferAutoViews = new();
        private readonly System.Collections.Generic.Dictionary<FontRole, ComboBox> fontRoleCombos = new();
        private readonly System.Collections.Generic.Dictionary<FontRole, TextBlock> fontRolePreviews = new();
        private readonly System.Collections.Generic.Dictionary<FontRole, TextBlock> fontRoleNotes = new();
        private readonly System.Collections.Generic.Dictionary<FontRole, (Slider slider, TextBlock label)> fontRoleSizes = new();
        private readonly System.Collections.Generic.Dictionary<Control, string> pendingBadgeOriginalHeaders = new();
        private string shownIconUrl = "";
        private string snapObsChannel = "SyncueSong";
        private readonly PlcLatencyWindow plcMonitorLatency = new(3_000);
        private readonly PlcLatencyHistory plcLatencyHistory = new(5_000);
        private string plcLatencyGraphLegendKey = "";
        private readonly PlcWaveformUpdateGate plcWaveformUpdateGate = new();
        /// <summary>
        /// A 2048-point buffer allocated once with the window instead of on each use.
        /// </summary>
        private readonly PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioPlcWaveformPoint[] plcWaveformScratch
            = new PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioPlcWaveformPoint[2048];
        /// <summary>
        /// Two waveform displays, each with a sequence number kept at the same index in the
        /// parallel array.
        /// </summary>
        private readonly PlcWaveformDisplay[] plcWaveforms = new PlcWaveformDisplay[2];
        private readonly ulong[] plcWaveformSequences = new ulong[2];
        private string snapRtmpSignature = "";
        /// <summary>
        /// Each startup step sets phase and records it before running. If a step throws, the catch
        /// logs construction-failed with the last phase reached, releases whatever was subscribed,
        /// closes the window and rethrows. The Closed hook is attached first, so the same cleanup
        /// also runs on a normal close. Instance is assigned only after every step succeeded.
        /// </summary>
        public LSSS_Setting(SettingTab? initialTab = null)
        {
            requestedInitialTab = initialTab;
            // 起動処理 (InitializeComponent・外観復元・設定の読込・イベント登録)
            // の途中で止まることがあるため、どの段階まで進んだかを記録する。
            WindowEventHooks.AddClosed(this, (_, _) => ReleaseWindowSubscriptions());
            var phase = "initialize-xaml";
            try
            {
                SettingsWindowDiagnostics.Record(phase);
                InitializeComponent();
                Title = "設定";
                PlcWaveformCheck.IsChecked = true;
                SliderValueEntry.AttachPercent(BgmRatioSlider, "分けた BGM の大きさ", 1.0, 5.0);

                // Subtitle を持つ見出しが置かれたパネルに「背景・縁取り付きカードと余白」を与える。
                foreach (var page in new[] { MonitorPage, BroadcastPage, BufferPage, NetworkPage, RecordingPage, DesignPage, AvatarPage, SystemPage, AccountPage })
                {
                    // Pages whose Content is not a Panel are skipped and get no card layout.
                    if (page.Content is Microsoft.UI.Xaml.Controls.Panel panel)
                    {
                        SectionCardLayout.Apply(panel, SectionCardLayout.IsSubtitleHeader, 12);
                    }
                }

                phase = "restore-placement";
                var placement = appSetting.uiSetting.settingWindow;
                SettingsWindowDiagnostics.Record(phase,
                    $"saved={placement.x},{placement.y},{placement.width},{placement.height}, dpi={placement.dpi}");
                // 900 and 760 are passed as the default width and height, and restoreSize asks for
                // the saved size as well as the position.
                appSetting.uiSetting.settingWindow.AttachTo(this, defaultWidth: 900, defaultHeight: 760, restoreSize: true);
                WindowGroup.Register(this);
                phase = "load-settings";
                SettingsWindowDiagnostics.Record(phase);
                // Settings are loaded before the first tab is chosen, so ShowPageForTag and the
                // page hooks it runs see loaded values.
                LoadSettings();
                phase = "refresh-account";
                SettingsWindowDiagnostics.Record(phase);
                RefreshAccountUi();
                phase = "initial-tab";
                // Logs the requested tab, or the saved last tab when none was requested, in the
                // same order that ApplyInitialTab uses.
                SettingsWindowDiagnostics.Record(phase, "tab=" + (initialTab?.ToString() ?? appSetting.uiSetting.lastSettingTab));
                ApplyInitialTab();

                phase = "subscribe-events";
                SettingsWindowDiagnostics.Record(phase);
                // Subscribed only after the initial tab is applied, so the startup selection
                // neither overwrites lastSettingTab nor triggers the handler's extra refreshes.
                SettingNav.SelectionChanged += SettingNav_SelectionChanged;
                SessionManager.Instance.AuthStore.Changed += OnAuthStoreChanged;
                // ロール状態が変わるたびに UI を更新する
                AudioEngine.Instance.RoleStateChanged += OnRoleStateChanged;
                UpdateRoleStateUi();
                // 修復通知の件数を取る。
                RefreshAudioRepairCounts();
                // Ticks every 200 ms until ReleaseWindowSubscriptions stops it and clears the
                // field.
                externalSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                externalSyncTimer.Tick += ExternalSyncTimer_Tick;
                externalSyncTimer.Start();
                AttachPendingCloseGuard();

                Instance = this;
            }
            catch (Exception exception)
            {
                SettingsWindowDiagnostics.Record("construction-failed", phase, exception);
                ReleaseWindowSubscriptions();
                // まだ表示していない窓なら明示的に閉じて挙動を確定させる。
                try { Close(); }
                catch (Exception closeException)
                {
                    SettingsWindowDiagnostics.Record("construction-cleanup-failed", "", closeException);
                }
                throw;
            }
        }
        /// <summary>閉じた時に、外へ向けて残した接続を一つ残らず外し、窓の参照を置く。</summary>
        private void ReleaseWindowSubscriptions()
        {
            // Can run from both the failure path and the Closed hook. Removing a handler that was
            // never added has no effect on a standard event, and the timer is null-checked, so
            // repeated runs are harmless.
            SessionManager.Instance.AuthStore.Changed -= OnAuthStoreChanged;
            AudioEngine.Instance.RoleStateChanged -= OnRoleStateChanged;
            // 開け直すたびに登録されるので、閉じ際に外す。
            AppFonts.Changed -= OnFontSizesChanged;
            AppTheme.Changed -= UpdateThemeRadios;
            // Any pending font-size save is written out before the window goes away.
            AppFonts.FlushPendingSizeSave();
            externalSyncTimer?.Stop();
            externalSyncTimer = null;
            ReleasePlcWaveform();
            // x:Bind の生成コードが登録した Window.Activated を外し、閉じた窓が残らないようにする。
            DetachGeneratedBindingsActivated();
            Bindings?.StopTracking();
            if (ReferenceEquals(Instance, this)) { Instance = null; }
        }
        /// <summary>XAML 生成コードの x:Bind が登録した Activated ハンドラを外す。</summary>
        private void DetachGeneratedBindingsActivated()
        {
            // Uses reflection to find a public instance method named Activated taking (object,
            // WindowActivatedEventArgs) on the generated bindings object. It builds a delegate
            // bound to that object and removes it from Activated. This works because delegates
            // compare equal by target and method, so a new delegate matches the one x:Bind added.
            // A missing method ends the call quietly, and any reflection failure is only logged.
            var raw = Bindings;
            if (raw is null) { return; }
            try
            {
                var mi = raw.GetType().GetMethod(
                    "Activated",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                    new[] { typeof(object), typeof(WindowActivatedEventArgs) });
                if (mi is null) { return; }
                var handler = (Windows.Foundation.TypedEventHandler<object, WindowActivatedEventArgs>)
                    Delegate.CreateDelegate(typeof(Windows.Foundation.TypedEventHandler<object, WindowActivatedEventArgs>), raw, mi);
                Activated -= handler;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Setting", "x:Bind の Activated を外せませんでした (閉じた設定画面が回収されない)", ex);
            }
        }
        /// <summary>
        /// ロール状態が変わったら、サイドバーと各ページ内の小さなバッジと
        /// 障害カードの表示を更新する。
        /// </summary>
        private void OnRoleStateChanged()
        {
            // The update is queued on this window's DispatcherQueue instead of running inline, so
            // controls are touched on the UI thread.
            DispatcherQueue.TryEnqueue(UpdateRoleStateUi);
        }
        /// <summary>
        /// <see cref="AudioEngine.MonitorState"/> と <see cref="AudioEngine.BroadcastState"/> から
        /// サイドバー、ページ内バッジ、障害カードの表示を更新する。
        /// </summary>
        private void UpdateRoleStateUi()
        {
            try
            {
                var engine = AudioEngine.Instance;
                // The backend kind is read per role, so each badge names the path and device that
                // its own role uses.
                var monitorKind = engine.MonitorBackendKind;
                var broadcastKind = engine.BroadcastBackendKind;
                // バッジには状態と、各ロールが使っている音声経路を出す。
                ApplyRoleBadge(MonitorStateBadge, MonitorStateBadgeText, engine.MonitorState, AudioRoleUiText.FormatBackendLabel(monitorKind, AudioRoleUiText.MonitorDeviceName(appSetting, monitorKind)));
                ApplyRoleBadge(BroadcastStateBadge, BroadcastStateBadgeText, engine.BroadcastState, AudioRoleUiText.FormatBackendLabel(broadcastKind, AudioRoleUiText.BroadcastDeviceName(appSetting, broadcastKind)));

                // A fault drives three things together: the sidebar badge, the fault card and its
                // text. The text is rewritten only while faulted, so once the role recovers the
                // old message stays inside the hidden card.
                bool monitorFaulted = engine.MonitorState == AudioBackendState.Faulted;
                MonitorNavBadge.Visibility = monitorFaulted ? Visibility.Visible : Visibility.Collapsed;
                MonitorFaultCard.Visibility = monitorFaulted ? Visibility.Visible : Visibility.Collapsed;
                if (monitorFaulted)
                {
                    // A null last error falls back to a generic unknown-error text.
                    MonitorFaultText.Text = "モニター音声が停止しました: " + (engine.MonitorLastError ?? "不明なエラー");
                }

                bool broadcastFaulted = engine.BroadcastState == AudioBackendState.Faulted;
                BroadcastNavBadge.Visibility = broadcastFaulted ? Visibility.Visible : Visibility.Collapsed;
                BroadcastFaultCard.Visibility = broadcastFaulted ? Visibility.Visible : Visibility.Collapsed;
                if (broadcastFaulted)
                {
                    BroadcastFaultText.Text = "配信・録音出力が停止しました: " + (engine.BroadcastLastError ?? "不明なエラー");
                }
            }
            catch (Exception)
            {
                // 表示の更新に失敗しても UI は動かし続ける。
            }
        }
        /// <summary>
        /// Maps the state to a label and two theme brush keys: Running gets success colors, Faulted
        /// gets critical colors, and every other state gets neutral ones. For example, Running with
        /// backend label L shows "稼働中 · L", while Stopped shows only "停止中". A key that
        /// AppTheme.Brush cannot resolve leaves the previous brush in place.
        /// </summary>
        private static void ApplyRoleBadge(Border badge, TextBlock text, AudioBackendState state, string backendLabel)
        {
            var (label, bgKey, fgKey) = state switch
            {
                AudioBackendState.Running => ("稼働中", "SystemFillColorSuccessBackgroundBrush", "SystemFillColorSuccessBrush"),
                AudioBackendState.Faulted => ("障害停止", "SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush"),
                AudioBackendState.Starting => ("起動中", "SubtleFillColorSecondaryBrush", "TextFillColorSecondaryBrush"),
                AudioBackendState.Stopping => ("停止処理中", "SubtleFillColorSecondaryBrush", "TextFillColorSecondaryBrush"),
                _ => ("停止中", "SubtleFillColorSecondaryBrush", "TextFillColorSecondaryBrush"),
            };
            // 停止中以外は、使っている音声経路を併記する。
            text.Text = state == AudioBackendState.Stopped ? label : $"{label} · {backendLabel}";
            if (AppTheme.Brush(bgKey) is { } bg) { badge.Background = bg; }
            if (AppTheme.Brush(fgKey) is { } fg) { text.Foreground = fg; }
        }
        /// <summary>
        /// Both restart buttons only forward to TryRestartRoleAsync with the role flag; that method
        /// shows its own failure dialogs.
        /// </summary>
        private async void MonitorFaultRestartButton_Click(object sender, RoutedEventArgs e)
        {
            await TryRestartRoleAsync(isMonitor: true);
        }
        private async void BroadcastFaultRestartButton_Click(object sender, RoutedEventArgs e)
        {
            await TryRestartRoleAsync(isMonitor: false);
        }
        /// <summary>
        /// 障害で止まったロールを再起動する。再起動できない状態なら、その理由を出す。
        /// </summary>
        private async Task TryRestartRoleAsync(bool isMonitor)
        {
            var message = "";
            // When CanRestartRoles refuses, its reason is shown in a dialog and nothing is
            // restarted. A failure to show the dialog is swallowed, and the badges are not
            // refreshed on this path.
            if (!AudioEngine.Instance.CanRestartRoles(out message))
            {
                try
                {
                    await DialogHost.ShowAsync(new ContentDialog
                    {
                        Title = "再起動できません",
                        Content = message ?? "",
                        CloseButtonText = "OK",
                        XamlRoot = Content.XamlRoot,
                    }, callerFile: "/_/LSSS_Setting.xaml.cs", callerMember: "TryRestartRoleAsync");
                }
                catch (Exception) { }
                return;
            }
            try
            {
                // When OnApplied has a subscriber, the restart is handed off as a ChangeSummary
                // that flags only the chosen role. Otherwise the role is stopped and started
                // directly here.
                if (OnApplied is not null)
                {
                    OnApplied(new ChangeSummary { MonitorRestartRequired = isMonitor, BroadcastRestartRequired = !isMonitor });
                }
                else if (isMonitor)
                {
                    AudioEngine.Instance.StopMonitor();
                    AudioEngine.Instance.StartMonitor();
                }
                else
                {
                    AudioEngine.Instance.StopBroadcast();
                    AudioEngine.Instance.StartBroadcast();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await DialogHost.ShowAsync(new ContentDialog
                    {
                        Title = "再起動に失敗しました",
                        Content = ex.Message,
                        CloseButtonText = "OK",
                        XamlRoot = Content.XamlRoot,
                    }, callerFile: "/_/LSSS_Setting.xaml.cs", callerMember: "TryRestartRoleAsync");
                }
                catch (Exception) { }
            }
            // Runs after both success and a caught restart error, so the badges show the real
            // state even when the restart threw.
            UpdateRoleStateUi();
        }
        private void OnAuthStoreChanged()
        {
            // Auth changes are also queued onto this window's DispatcherQueue before the account
            // controls are updated.
            DispatcherQueue.TryEnqueue(RefreshAccountUi);
        }
        private void ApplyInitialTab()
        {
            // Order of choice: the explicitly requested tab, then the saved last tab, then
            // Monitor. A tag that matches no menu item leaves the selection unchanged.
            string tag = (requestedInitialTab?.ToString())
                         ?? appSetting.uiSetting.lastSettingTab
                         ?? SettingTab.Monitor.ToString();

            // 旧バージョンの保存値 (Audio) を Monitor へ寄せる
            if (tag == "Audio") { tag = SettingTab.Monitor.ToString(); }

            SelectTabByTag(tag);
        }
        private void SelectTabByTag(string tag)
        {
            // Only top-level MenuItems are searched, and the first item whose string Tag matches
            // exactly wins. ShowPageForTag is called directly, so the page appears even before the
            // SelectionChanged handler is subscribed.
            foreach (var item in SettingNav.MenuItems)
            {
                if (item is NavigationViewItem navItem
                    && navItem.Tag is string navTag
                    && navTag == tag)
                {
                    SettingNav.SelectedItem = navItem;
                    ShowPageForTag(tag);
                    return;
                }
            }
        }
        private void ShowPageForTag(string tag)
        {
            // Every page's Visibility is set on each call, so only the matching page stays visible
            // and an unknown tag collapses all of them. Only the shown tab's hook runs. Monitor
            // refreshes the VST hints with the current input mode, and the PLC graph is switched
            // on or off every time.
            MonitorPage.Visibility = tag == SettingTab.Monitor.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            if (tag == SettingTab.Monitor.ToString())
            {
                UpdateVstInstallHints(GetSelectedAudioInputMode());
            }
            BroadcastPage.Visibility = tag == SettingTab.Broadcast.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            BufferPage.Visibility = tag == SettingTab.Buffer.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            // グラフはバッファのタブを表示している間だけ動かす。
            SetPlcLatencyGraphActive(tag == SettingTab.Buffer.ToString());
            NetworkPage.Visibility = tag == SettingTab.Network.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            if (tag == SettingTab.Network.ToString()) { OnNetworkTabShown(); }
            RecordingPage.Visibility = tag == SettingTab.Recording.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            DesignPage.Visibility = tag == SettingTab.Design.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            if (tag == SettingTab.Design.ToString()) { OnDesignTabShown(); }
            AvatarPage.Visibility = tag == SettingTab.Avatar.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            if (tag == SettingTab.Avatar.ToString()) { OnAvatarTabShown(); }
            SystemPage.Visibility = tag == SettingTab.System.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
            if (tag == SettingTab.System.ToString()) { OnSystemTabShown(); }
            AccountPage.Visibility = tag == SettingTab.Account.ToString()
                ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Fires for both user and programmatic selection once subscribed. It also refreshes the
        /// PLC waveform and records the tab in lastSettingTab, which is not saved here. The account
        /// page is refreshed each time it is opened.
        /// </summary>
        private void SettingNav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs e)
        {
            if (e.SelectedItem is NavigationViewItem item && item.Tag is string tag)
            {
                ShowPageForTag(tag);
                RefreshPlcWaveform();
                appSetting.uiSetting.lastSettingTab = tag;
                if (tag == SettingTab.Account.ToString())
                {
                    RefreshAccountUi();
                }
            }
        }
        /// <summary>
        /// Logged in means a non-empty UserId, and guest means AuthType equals "guest". Account
        /// actions are disabled when logged out. Linking is enabled only for a logged-in guest,
        /// while a linked account shows a fixed label instead. The avatar UI is refreshed only
        /// after its tab has been initialized.
        /// </summary>
        private void RefreshAccountUi()
        {
            var store = SessionManager.Instance.AuthStore;
            bool loggedIn = !string.IsNullOrEmpty(store.UserId);
            bool isGuest = store.AuthType == "guest";
            AccountDisplayNameText.Text = loggedIn ? store.DisplayName : "(未ログイン)";
            AccountUserIdText.Text = loggedIn ? store.UserId : "-";
            AccountPlanText.Text = loggedIn
                ? $"{PlanLabel(store.Plan)} ({(isGuest ? "ゲスト" : "Google 連携")})"
                : "-";
            AccountChangeNameButton.IsEnabled = loggedIn;
            AccountDeleteButton.IsEnabled = loggedIn;
            AccountLinkSnsButton.IsEnabled = loggedIn && isGuest;
            AccountLinkSnsButton.Content = loggedIn && !isGuest ? "Google アカウント連携済み" : "Google アカウントを連携";
            AccountLogoutButton.IsEnabled = loggedIn;
            RefreshIconUi();
            if (avatarTabInitialized) { RefreshAvatarUi(); }
        }
        private void OnAvatarDimToggled(object sender, RoutedEventArgs args)
        {
            // Skips the change while loading, saves it, then asks the overlay controller to apply
            // display options. Exceptions are swallowed, so a failed update cannot break the
            // window.
            if (isLoading) { return; }
            try
            {
                appSetting.uiSetting.avatarOverlay.dimWhenSilent = AvatarDimToggle.IsOn;
                appSetting.Save();
                global::PribeZa.AvatarOverlayController.Instance.ApplyDisplayOptions();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Same pattern as the dim toggle, for the name label option.
        /// </summary>
        private void OnAvatarNameLabelToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) { return; }
            try
            {
                appSetting.uiSetting.avatarOverlay.showNameLabel = AvatarNameLabelToggle.IsOn;
                appSetting.Save();
                global::PribeZa.AvatarOverlayController.Instance.ApplyDisplayOptions();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Logout is refused while a cloud room is active. Otherwise a confirmation dialog appears,
        /// with Cancel as the default and a warning that depends on the auth type. After
        /// confirmation it logs out on the server, clears local auth and registers a new guest.
        /// </summary>
        private async void AccountLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var xamlRoot = Content.XamlRoot;
                var session = SessionManager.Instance;
                var store = session.AuthStore;
                if (session.CloudRoom.IsActive)
                {
                    await CloudAccountUi.ShowErrorDialogAsync(xamlRoot, "ログアウトできません",
                        "ルームに入室中です。退出してからログアウトしてください。");
                    return;
                }
                bool isSns = store.AuthType == "sns";
                var confirm = new ContentDialog
                {
                    Title = "ログアウト",
                    Content = isSns
                        ? "ログアウトしますか？\n再度 Google でログインすればこのアカウントに戻れます。"
                        : "ログアウトするとこの端末のゲストデータは失われ、元に戻せません。\nよろしいですか？",
                    PrimaryButtonText = "ログアウト",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot,
                };
                if (await DialogHost.ShowAsync(confirm, callerFile: "/_/LSSS_Setting.xaml.cs", callerMember: "AccountLogoutButton_Click") != ContentDialogResult.Primary) { return; }
                // The button stays disabled until the finally block's RefreshAccountUi recomputes
                // its state from the store.
                AccountLogoutButton.IsEnabled = false;
                try
                {
                    try { await session.CloudApi.LogoutAsync(); }
                    catch (Exception) { } // サーバー側の失敗でローカルのログアウトは止めない
                    // Local auth is cleared before the new guest is registered, so a failed
                    // registration still leaves the user logged out. Only CloudApiException is
                    // reported as a pending re-registration; other exceptions go to the outer
                    // handlers.
                    store.ResetAll();
                    try
                    {
                        var guest = await session.CloudApi.GuestRegisterAsync(false);
                        await CloudAccountUi.ShowInfoDialogAsync(xamlRoot, "ログアウトしました",
                            $"新しいゲスト「{guest.DisplayName}」として再開しました。\nGoogle でログインし直すこともできます (ログイン画面から)。");
                    }
                    catch (CloudApiException ex)
                    {
                        await CloudAccountUi.ShowErrorDialogAsync(xamlRoot, "ログアウトしました",
                            $"ゲストの再登録はサーバーに接続できず保留されています。\n次回起動時に自動で再登録されます。({CloudAccountUi.DescribeApiError(ex)})");
                    }
                }
                finally { RefreshAccountUi(); }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged. Other errors are logged and also shown as an error
                // toast on this window.
                AppLog.Info("Setting", "logout failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Setting", "logout failed", ex);
                Toast.Show("ログアウトの途中でエラーが起きました: " + ex.Message, ToastLevel.Error, this);
            }
        }
    }
}
