/*
 * Backs three areas of the settings page: per-app audio capture options, audio repair statistics
 * with monitor latency, and the avatar library. For app audio, LoadAppAudioUi copies the stored
 * setting into the controls while appAudioLoading is set, so the change handler ignores those
 * writes. AppAudioSetting_Changed reads the controls back, normalizes the setting, asks capture to
 * reapply and saves it. Repair counts come from a diagnostics snapshot, and an open details dialog
 * is redrawn only when the snapshot revision changes. Avatar actions are gated by avatarBusy and
 * AvatarLibrary.IsSwitching, and because RefreshAvatarUi can rewrite the status line, callers that
 * need their own message save it and restore it around that call.
 */
using PribeZa.Mcp;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    /// <summary>
    /// Creates the audio sub-setting on first use and stores it on appSetting, so callers never get
    /// null and the new object is written out by the next Save.
    /// </summary>
    private AppSetting.AppAudioSetting AppAudio
    {
        get
        {
            AppSetting settings = this.appSetting;
            settings.appAudioSetting ??= new AppSetting.AppAudioSetting();
            return settings.appAudioSetting;
        }
    }

    /// <summary>
    /// Does nothing while the toggle control does not exist yet, because every later line touches
    /// the page's controls.
    /// </summary>
    private void LoadAppAudioUi()
    {
        if (this.AppAudioEnabledToggle is null)
        {
            return;
        }

        // Setting IsOn and IsChecked raises the controls' change events. The flag makes
        // AppAudioSetting_Changed return early instead of saving a half-copied setting.
        this.appAudioLoading = true;
        try
        {
            AppSetting.AppAudioSetting setting = this.AppAudio;
            // Normalizes before display so the controls show corrected values rather than the raw
            // stored ones.
            AppAudioCapture.Normalize(setting);
            this.AppAudioEnabledToggle.IsOn = setting.enabled;
            // Any mode other than "allExceptSelf", including null or unknown text, is shown as the
            // per-app radio.
            bool allMode = setting.mode == "allExceptSelf";
            this.AppAudioModeAppsRadio.IsChecked = !allMode;
            this.AppAudioModeAllRadio.IsChecked = allMode;
            this.AppAudioAllConfirmCheck.IsChecked = setting.allModePeersConfirmed;
            this.AppAudioToPeersCheck.IsChecked = setting.toPeers;
            this.AppAudioToBroadcastCheck.IsChecked = setting.toBroadcast;
            this.AppAudioToMonitorCheck.IsChecked = setting.toMonitor;
            this.UpdateAppAudioSettingUi();
        }
        finally
        {
            this.appAudioLoading = false;
        }
    }

    /// <summary>「自分以外すべて」を選んだときだけ確認欄を有効にし、使えない理由と連動の要約を表示する。</summary>
    private void UpdateAppAudioSettingUi()
    {
        // IsChecked is a nullable bool, so comparing with true treats an indeterminate null as not
        // checked.
        bool allMode = this.AppAudioModeAllRadio.IsChecked == true;
        this.AppAudioAllConfirmCheck.IsEnabled = allMode;

        // An empty Unavailable string collapses the reason line, and any other text shows it.
        string unavailable = AppAudioCapture.Read().Unavailable;
        this.AppAudioSettingReasonText.Text = unavailable;
        this.AppAudioSettingReasonText.Visibility = unavailable.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        this.AppAudioPlayLinkSummaryText.Text = AppAudioPlayLink.SummaryText();
    }

    /// <summary>
    /// This is an async void handler, so the catch here is the only handling for errors from the
    /// dialog; they are logged as a warning and the page keeps running.
    /// </summary>
    private async void AppAudioPlayLinkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no XamlRoot the dialog has nowhere to show, so the click is ignored.
            XamlRoot? xamlRoot = this.Content?.XamlRoot;
            if (xamlRoot is null)
            {
                return;
            }
            await AppAudioPlayLink.ShowDialogAsync(xamlRoot);
            // The summary is re-read after the dialog closes because the dialog may have changed
            // the link settings.
            this.AppAudioPlayLinkSummaryText.Text = AppAudioPlayLink.SummaryText();
        }
        catch (Exception ex)
        {
            AppLog.Warn("AppAudio", "アプリ連動の設定を開けませんでした", ex);
        }
    }

    private void AppAudioSetting_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early for writes made by LoadAppAudioUi or by the class-wide isLoading guard, so
        // loading never saves.
        if (this.appAudioLoading || this.isLoading)
        {
            return;
        }

        AppSetting.AppAudioSetting setting = this.AppAudio;
        // The old mode is read before it is overwritten, which is what lets the code detect a
        // switch into all mode.
        bool wasAllMode = setting.mode == "allExceptSelf";
        setting.enabled = this.AppAudioEnabledToggle.IsOn;
        bool wantAllMode = this.AppAudioModeAllRadio.IsChecked == true;
        setting.mode = wantAllMode ? "allExceptSelf" : "apps";
        // Example: mode was "apps" and the user picks the all radio, so confirmation resets to
        // false and the checkbox is unchecked. The guard stops that uncheck from re-entering this
        // handler. If all mode was already on, the checkbox value is copied as is.
        if (wantAllMode && !wasAllMode)
        {
            // すべてモードへ切り替えたときは確認をやり直してもらう。
            setting.allModePeersConfirmed = false;
            this.appAudioLoading = true;
            try
            {
                this.AppAudioAllConfirmCheck.IsChecked = false;
            }
            finally
            {
                this.appAudioLoading = false;
            }
        }
        else
        {
            setting.allModePeersConfirmed = this.AppAudioAllConfirmCheck.IsChecked == true;
        }
        setting.toPeers = this.AppAudioToPeersCheck.IsChecked == true;
        setting.toBroadcast = this.AppAudioToBroadcastCheck.IsChecked == true;
        setting.toMonitor = this.AppAudioToMonitorCheck.IsChecked == true;
        // Normalize runs after every field is copied, so it sees the complete new combination. It
        // then clears the loop-stop record, requests a reapply, saves the setting and refreshes
        // the UI, in that order.
        AppAudioCapture.Normalize(setting);
        // 拾いの設定が変わった区切りで止めていた記録は掃く。
        AppAudioCapture.ClearLoopStop();
        // もう着いているかも知れないので今の自分の取得状態を作り直させる。
        AppAudioCapture.RequestApply();
        // Persists the normalized values, not the raw control state.
        this.appSetting.Save();
        this.UpdateAppAudioSettingUi();
    }

    // ---- PLC 回復状況: 狭い幅では下の行へ折り返す ----
    private void PlcRepairLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The layout cannot change until both movable parts exist.
        if (this.PlcRepairCountsGrid is null || this.PlcRepairActionsPanel is null)
        {
            return;
        }

        const double wideThresholdDip = 550;
        // Example: at 600 DIP the columns are 200, star and 64, the counts sit in column 1 and the
        // buttons run across column 2. At 400 DIP only column 0 keeps width, the counts move to
        // row 1 and the buttons stack vertically in row 2, right-aligned, each spanning all three
        // columns.
        bool wide = e.NewSize.Width >= wideThresholdDip;

        // 広いときは 1 段に並べ、狭いときは件数とボタンを下の行へ折り返す。
        this.PlcRepairLayout.ColumnDefinitions[0].Width =
            wide ? new GridLength(200) : new GridLength(1, GridUnitType.Star);
        this.PlcRepairLayout.ColumnDefinitions[1].Width =
            wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        this.PlcRepairLayout.ColumnDefinitions[2].Width = new GridLength(wide ? 64 : 0);
        Grid.SetColumn(this.PlcRepairCountsGrid, wide ? 1 : 0);
        Grid.SetRow(this.PlcRepairCountsGrid, wide ? 0 : 1);
        Grid.SetColumnSpan(this.PlcRepairCountsGrid, wide ? 1 : 3);
        this.PlcRepairCountsGrid.Margin = new Thickness(0, wide ? 0 : 10, 0, 0);

        Grid.SetColumn(this.PlcRepairActionsPanel, wide ? 2 : 0);
        Grid.SetRow(this.PlcRepairActionsPanel, wide ? 0 : 2);
        Grid.SetColumnSpan(this.PlcRepairActionsPanel, wide ? 1 : 3);
        this.PlcRepairActionsPanel.Orientation = wide ? Orientation.Horizontal : Orientation.Vertical;
        this.PlcRepairActionsPanel.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        this.PlcRepairActionsPanel.Margin = new Thickness(0, wide ? 0 : 8, 0, 0);
    }

    /// <summary>
    /// Refreshes the repair counters and then the latency line, so one call updates both parts of
    /// the panel.
    /// </summary>
    private void RefreshAudioRepairCounts()
    {
        this.ShowAudioRepairStatistics(LocalDiagnosticsCollector.CollectAudioRepairDetails());
        this.RefreshPlcLatency();
    }

    /// <summary>モニター経路の現在の遅延を表示し、メンバー別の値をツールチップに置く。</summary>
    private void RefreshPlcLatency()
    {
        if (this.PlcLatencyText is null)
        {
            return;
        }

        // One timestamp is used for both adding and pruning, so samples from this pass are never
        // treated as older than the prune cutoff.
        long now = Environment.TickCount64;
        PribeZa.AsioManager? asio = AsioManager.InstanceOrNull;
        PribeZa.AudioEngine.Instance.GetTelemetryRoutes(
            out AudioRoute monitorRoute, out _, out _, out _);
        // Latency is sampled only when an ASIO manager exists and the monitor route is Native. The
        // flag is updated before the graph text is refreshed.
        this.plcMonitorRouteNative = asio is not null && monitorRoute == AudioRoute.Native;
        this.RefreshPlcLatencyGraphText();
        if (asio is not null && monitorRoute == AudioRoute.Native)
        {
            // Peer slots 0 to 15 are polled, and only probes reported valid are added. Latency
            // arrives in microseconds and is divided by 1000, so 12500 becomes 12.5 ms.
            for (int peer = 0; peer < 16; peer++)
            {
                if (asio.TryGetNativeProbeSource(peer, out _, out long latencyUs, out bool valid) && valid)
                {
                    this.plcMonitorLatency.Add(peer, now, latencyUs / 1000d);
                }
            }
        }

        // Pruning runs even when no samples were added, so after a route change the old samples
        // age out and Format receives null once none remain.
        this.plcMonitorLatency.Prune(now);
        bool hasMonitorSample = this.plcMonitorLatency.TrySummarize(out PlcLatencyWindow.Summary summary);
        string text = "現在の遅延（モニター）: " + PlcLatencyWindow.Format(hasMonitorSample ? summary : null);
        // The text is assigned only when it differs, which avoids needless UI updates on repeated
        // refreshes.
        if (this.PlcLatencyText.Text != text)
        {
            this.PlcLatencyText.Text = text;
        }

        string? tooltipText = null;
        if (hasMonitorSample)
        {
            RabbitHoleClient? client = SessionManager.Instance.Client;
            var scratch = new System.Text.StringBuilder();
            foreach (PlcLatencyWindow.PeerSummary entry in this.plcMonitorLatency.PerPeer())
            {
                // Peer indexes start at zero while the labels start at one, so peer 0 is shown as
                // メンバー 1 unless the client supplies a native peer key for it.
                string name = $"メンバー {entry.Peer + 1}";
                if (client is not null && client.TryGetNativePeerKey(entry.Peer, out string peerKey))
                {
                    name = peerKey;
                }
                // Puts a line break between entries but not after the last one.
                if (scratch.Length > 0)
                {
                    scratch.AppendLine();
                }
                // Values are rounded to one decimal place, so an average of 12.34 ms is shown as
                // 12.3.
                scratch.Append($"{name}: 平均 {entry.AverageMs:0.0} ms / 最大 {entry.MaxMs:0.0} ms");
            }
            tooltipText = scratch.ToString();
        }

        // The tooltip is replaced only when it changes, and it is cleared to null when there is no
        // monitor sample.
        if (!Equals(ToolTipService.GetToolTip(this.PlcLatencyText), tooltipText))
        {
            ToolTipService.SetToolTip(this.PlcLatencyText, tooltipText);
        }
    }

    /// <summary>
    /// Fills the eight monitor and broadcast counters every time. The details dialog is rewritten
    /// only while it is open and its last shown revision differs from the snapshot.
    /// </summary>
    private void ShowAudioRepairStatistics(AudioRepairDetailsSnapshot snapshot)
    {
        AudioRepairDisplaySnapshot display = snapshot.Counts.Display;
        ShowKhz(this.PlcMonitorLateText, display.Monitor.Late);
        ShowKhz(this.PlcMonitorLossText, display.Monitor.Loss);
        ShowKhz(this.PlcMonitorDropText, display.Monitor.Drop);
        ShowKhz(this.PlcMonitorTotalText, display.Monitor.Total);
        ShowKhz(this.PlcBroadcastLateText, display.Broadcast.Late);
        ShowKhz(this.PlcBroadcastLossText, display.Broadcast.Loss);
        ShowKhz(this.PlcBroadcastDropText, display.Broadcast.Drop);
        ShowKhz(this.PlcBroadcastTotalText, display.Broadcast.Total);

        if (this.plcRepairDetailText is not null &&
            this.plcRepairDetailRevision != display.Revision)
        {
            this.ShowAudioRepairDetails(snapshot);
        }
    }

    private void PlcRepairReset_Click(object sender, RoutedEventArgs e)
    {
        // The reset call returns the snapshot taken after the reset, and it is shown directly
        // without a second collect.
        this.ShowAudioRepairStatistics(LocalDiagnosticsCollector.ResetAudioRepairDisplay());
    }

    private async void PlcRepairDetails_Click(object sender, RoutedEventArgs e)
    {
        // A non-null detail text block means a dialog is already open, so a second click is
        // ignored.
        if (this.plcRepairDetailText is not null)
        {
            return;
        }

        var detailText = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 13 };
        this.plcRepairDetailText = detailText;
        ContentDialog dialog = new()
        {
            Title = "PLC の詳細",
            XamlRoot = this.Content.XamlRoot,
            Content = new ScrollViewer { Content = detailText, MaxHeight = 500, MaxWidth = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "更新",
            CloseButtonText = "閉じる",
            DefaultButton = ContentDialogButton.Close,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open when 更新 is pressed, which turns that button into a
            // refresh instead of a close.
            args.Cancel = true;
            this.ShowAudioRepairDetails(LocalDiagnosticsCollector.CollectAudioRepairDetails());
        };
        // Fills the text before the dialog appears, which also records the revision being shown.
        this.ShowAudioRepairDetails(LocalDiagnosticsCollector.CollectAudioRepairDetails());
        try
        {
            await DialogHost.ShowAsync(dialog);
        }
        finally
        {
            // Once the dialog closes, the null field makes both ShowAudioRepairStatistics and
            // ShowAudioRepairDetails skip the dialog, and the revision is reset to -1.
            this.plcRepairDetailText = null;
            this.plcRepairDetailRevision = -1;
        }
    }

    private void ShowAudioRepairDetails(AudioRepairDetailsSnapshot snapshot)
    {
        if (this.plcRepairDetailText is null)
        {
            return;
        }

        // Stores the revision that is being shown so ShowAudioRepairStatistics can skip unchanged
        // snapshots.
        this.plcRepairDetailRevision = snapshot.Counts.Display.Revision;
        this.plcRepairDetailText.Text = AudioRepairDetailsText.Format(snapshot);
    }

    // ---- アバター ----
    private void OnAvatarTabShown()
    {
        // Guidance and the UI are refreshed on every visit. Event hooks are attached only on the
        // first visit, and the cloud sync runs on every visit.
        this.ApplyVrmGuidance();
        this.RefreshAvatarUi();
        // 開くたびに一覧を取り直す（別の機器での登録・削除を拾う）。
        if (!this.avatarTabInitialized)
        {
            // The flag keeps the handlers from being attached twice. The two static AvatarLibrary
            // subscriptions are removed when the window closes.
            this.avatarTabInitialized = true;
            this.AvatarRows.CollectionChanged += this.AvatarRows_CollectionChanged;
            AvatarLibrary.Changed += this.OnAvatarLibraryChanged;
            AvatarLibrary.SwitchCompleted += this.OnAvatarSwitchCompleted;
            // 閉じたら購読を外す。
            WindowEventHooks.AddClosed(this, (_, _) =>
            {
                AvatarLibrary.Changed -= this.OnAvatarLibraryChanged;
                AvatarLibrary.SwitchCompleted -= this.OnAvatarSwitchCompleted;
            });
        }
        // Starts the sync without awaiting it, so failures are reported through Forget under the
        // given label.
        TaskExtensions.Forget(this.SyncAvatarLibraryAsync(), "LSSS_Setting.SyncAvatarLibrary");
    }

    /// <summary>ライブラリが変わったら UI スレッドで表示を更新する。</summary>
    private void OnAvatarLibraryChanged()
    {
        // Moves the refresh onto the page's dispatcher queue before any controls are touched.
        this.DispatcherQueue.TryEnqueue(this.RefreshAvatarUi);
    }

    /// <summary>VRM の登録制限の案内を出し、制限が未取得なら取りに行く。</summary>
    private void ApplyVrmGuidance()
    {
        // Shows the banner from the cached limits right away and fetches them in the background
        // only when none are cached.
        this.ApplyVrmPerk();
        if (WorldVrmRegistration.Limits is null)
        {
            TaskExtensions.Forget(this.RefreshVrmLimitsAsync(), "LSSS_Setting.RefreshVrmLimits");
        }
    }

    private void ApplyVrmPerk()
    {
        // Records the limits version it used, so RefreshAvatarUi can tell when newer limits have
        // arrived. A null message closes the bar and leaves its text empty.
        this.vrmPerkLimitsVersion = WorldVrmRegistration.LimitsVersion;
        string? message = WorldVrmRegistration.BetaPerkMessage(WorldVrmRegistration.Limits);
        this.AvatarVrmPerkBar.Message = message ?? "";
        this.AvatarVrmPerkBar.IsOpen = message is not null;
    }

    private async Task RefreshVrmLimitsAsync()
    {
        CloudAuthStore authStore = SessionManager.Instance.AuthStore;
        // Skips the fetch when one is already running or no user is signed in; in that case the
        // banner is not reapplied.
        if (this.vrmLimitsRefreshing || string.IsNullOrEmpty(authStore.UserId))
        {
            return;
        }
        this.vrmLimitsRefreshing = true;
        try
        {
            // Errors from the fetch are swallowed, and the banner is reapplied afterward whether
            // or not the fetch succeeded.
            await WorldVrmRegistration.RefreshLimitsAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            this.vrmLimitsRefreshing = false;
        }
        this.ApplyVrmPerk();
    }

    /// <summary>切り替えが終わったとき。失敗の文面があれば表示する。</summary>
    private void OnAvatarSwitchCompleted(string? error)
    {
        // Only a non-empty error replaces the status text; a successful switch leaves the current
        // message in place.
        this.DispatcherQueue.TryEnqueue(() =>
        {
            if (!string.IsNullOrEmpty(error))
            {
                this.AvatarStatusText.Text = error;
            }
        });
    }

    /// <summary>クラウドのアバター一覧を取り込む。</summary>
    private async Task SyncAvatarLibraryAsync()
    {
        try
        {
            CloudAuthStore authStore = SessionManager.Instance.AuthStore;
            // Signed-out and guest accounts skip the cloud fetch entirely.
            if (string.IsNullOrEmpty(authStore.UserId) || authStore.AuthType == "guest")
            {
                return;
            }

            this.AvatarStatusText.Text = "アバターの一覧を取得しています...";
            string? cloudFailure = await AvatarLibrary.SyncAsync();
            // A null failure clears the progress message. RefreshAvatarUi may then overwrite the
            // text, so any failure is written back afterward.
            this.AvatarStatusText.Text = cloudFailure ?? "";
            this.RefreshAvatarUi();
            if (cloudFailure is not null)
            {
                // RefreshAvatarUi が書き換えた文面を失敗の文面に戻す。
                this.AvatarStatusText.Text = cloudFailure;
            }
        }
        catch (Exception)
        {
            // Any exception just clears the progress message, with nothing logged.
            this.AvatarStatusText.Text = "";
        }
    }

    /// <summary>ボタンの有効状態・一覧・案内の文面を今の状態に合わせる。</summary>
    private void RefreshAvatarUi()
    {
        CloudAuthStore authStore = SessionManager.Instance.AuthStore;
        bool signedIn = !string.IsNullOrEmpty(authStore.UserId);
        bool guest = string.Equals(authStore.AuthType, "guest", StringComparison.Ordinal);
        // Changes are allowed only for a signed-in, non-guest user while no registration or switch
        // is running. Adding also needs the library to have room, but opening the pad depends only
        // on there being items.
        bool allowed = signedIn && !guest && !this.avatarBusy && !AvatarLibrary.IsSwitching;

        this.AvatarAddButton.IsEnabled = allowed && !AvatarLibrary.IsFull;
        this.AvatarOpenPadButton.IsEnabled = AvatarLibrary.Count > 0;

        // Rows are synced first because the empty and list visibility below both read
        // AvatarRows.Count.
        this.RefreshAvatarRows();

        this.AvatarEmptyText.Visibility = this.AvatarRows.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        this.AvatarLibraryList.Visibility = this.AvatarRows.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Reapplies the banner when the limits were updated since it was last shown.
        if (this.vrmPerkLimitsVersion != WorldVrmRegistration.LimitsVersion)
        {
            this.ApplyVrmPerk();
        }

        // Leaves the status alone while busy or switching so progress text stays visible.
        // Otherwise a signed-out user gets empty text, a guest gets the linking prompt, and a full
        // library gets the limit message; in every other case the current text is kept.
        if (!this.avatarBusy && !AvatarLibrary.IsSwitching)
        {
            this.AvatarStatusText.Text = !signedIn
                ? ""
                : guest
                    ? "Google アカウントを連携すると登録できます。"
                    : AvatarLibrary.IsFull
                        ? $"登録できるのは {AvatarLibrary.MaxItems} 枚までです。"
                        : this.AvatarStatusText.Text;
        }
    }

    /// <summary>並びが同じなら各行を更新し、違えば行を作り直す。</summary>
    private void RefreshAvatarRows()
    {
        // Ids are compared by position. Example: items a,b with rows a,b are updated in place,
        // while rows b,a or any length difference cause a full rebuild.
        IReadOnlyList<AvatarLibraryItem> items = AvatarLibrary.Items;
        bool sameOrder = items.Count == this.AvatarRows.Count;
        for (int i = 0; sameOrder && i < items.Count; i++)
        {
            sameOrder = this.AvatarRows[i].Id == items[i].Id;
        }
        if (sameOrder)
        {
            for (int i = 0; i < items.Count; i++)
            {
                this.AvatarRows[i].Apply(items[i]);
            }
            return;
        }
        // The flag makes the Clear and Add calls below skip the reorder save in
        // AvatarRows_CollectionChanged.
        this.avatarRowsRebuilding = true;
        try
        {
            this.AvatarRows.Clear();
            foreach (AvatarLibraryItem item in items)
            {
                this.AvatarRows.Add(new AvatarLibraryRowVm(item));
            }
        }
        finally
        {
            this.avatarRowsRebuilding = false;
        }
    }

    /// <summary>行が並べ替えられたとき、並びをまとめて保存する。</summary>
    private void AvatarRows_CollectionChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The pending flag merges the several change events of one move into a single save.
        if (this.avatarRowsRebuilding || this.avatarOrderSavePending)
        {
            return;
        }
        this.avatarOrderSavePending = true;
        // 並べ替えの操作が終わってから保存する。
        this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            this.avatarOrderSavePending = false;
            var ids = new List<string>(this.AvatarRows.Count);
            foreach (AvatarLibraryRowVm row in this.AvatarRows)
            {
                ids.Add(row.Id);
            }
            AvatarLibrary.Reorder(ids);
        });
    }

    private async void AvatarAddButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A desktop WinUI picker must be bound to the window handle before it is shown.
            Windows.Storage.Pickers.FileOpenPicker picker = new();
            nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            foreach (string ext in CloudFigureEncoder.PickerExtensions)
            {
                picker.FileTypeFilter.Add(ext);
            }
            // VRM も選べるようにする。
            foreach (string extension in WorldVrmRegistration.Extensions)
            {
                picker.FileTypeFilter.Add(extension);
            }
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
            var file = await PickerHost.TryPickSingleFileAsync(
                picker, this.Content.XamlRoot, nameof(AvatarAddButton_Click));
            if (file is null)
            {
                return;
            }

            // Files with a VRM extension go through the VRM registration path, and every other
            // picked file is added as an image.
            if (WorldVrmRegistration.IsVrmFile(file.FileType))
            {
                await this.AddVrmAvatarAsync(file.Path);
                return;
            }

            await this.AddAvatarFromFileAsync(file);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at info level only. Other errors are logged and shown in a
            // toast for 4200 ms.
            AppLog.Info("Avatar", "add avatar failed (canceled)");
        }
        catch (Exception ex)
        {
            AppLog.Error("Avatar", "add avatar failed", ex);
            Toast.Show("アバターを追加できませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
        }
    }

    /// <summary>一覧の欄へファイルをドラッグしているとき。</summary>
    private void AvatarDrop_DragOver(object sender, DragEventArgs e)
    {
        // Drops are accepted only for storage items while the add button is enabled, which already
        // covers sign-in, guest, full and switching states, and while no registration is running.
        bool allowed = !this.avatarBusy
            && this.AvatarAddButton.IsEnabled
            && e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems);
        e.AcceptedOperation = allowed
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        e.Handled = true;
    }

    // avatarProgress (VRM の登録中に出す進捗トースト) stands in LSSS_Setting.xaml.cs.

    private async Task AddVrmAvatarAsync(string? path)
    {
        // Ignores a second registration while one is running.
        if (this.avatarBusy)
        {
            return;
        }
        // An empty path is reported both in the status line and in an error dialog.
        if (string.IsNullOrEmpty(path))
        {
            // ファイルとして保存されていないもの(パスがない)は登録できない。
            this.AvatarStatusText.Text =
                "VRM のファイルを開けませんでした (ファイルとして保存されたものを選んでください)。";
            await this.ShowAvatarErrorAsync(
                "VRM を登録できませんでした",
                "VRM のファイルを開けませんでした (ファイルとして保存されたものを選んでください)。");
            return;
        }

        // Setting busy and then refreshing disables the add button and drag-and-drop for the whole
        // registration.
        this.avatarBusy = true;
        this.RefreshAvatarUi();
        string? failure = null;

        try
        {
            (AvatarLibraryItem? item, string? notice) registration = await WorldVrmRegistration.RegisterAsync(
                this.Content.XamlRoot,
                path,
                text => this.ShowAvatarProgress(text),
                default,
                this.EndAvatarProgress);

            // There are three outcomes: an item means success, a notice alone is treated as a
            // failure, and neither one clears the status.
            if (registration.item is AvatarLibraryItem item)
            {
                this.AvatarStatusText.Text = $"「{item.Name}」を登録しました (VRM)。";
            }
            else if (registration.notice is string notice)
            {
                failure = notice;
            }
            else
            {
                this.AvatarStatusText.Text = "";
            }
        }
        catch (CloudApiException apiEx)
        {
            // API errors get a described message, while other exceptions are logged and shown with
            // their own text.
            failure = CloudAccountUi.DescribeApiError(apiEx);
        }
        catch (Exception ex)
        {
            AppLog.Error("Avatar", "register VRM failed", ex);
            failure = "VRM を登録できませんでした: " + ex.Message;
        }
        finally
        {
            // どの経路でも進捗は消す。
            this.EndAvatarProgress();
            // Progress is ended and busy is cleared on every path. The status is saved and
            // restored around RefreshAvatarUi so the result message survives it.
            this.avatarBusy = false;
            if (failure is not null)
            {
                this.AvatarStatusText.Text = failure;
            }

            // RefreshAvatarUi に文面を上書きさせない。
            string kept = this.AvatarStatusText.Text;
            this.RefreshAvatarUi();
            this.AvatarStatusText.Text = kept;
        }

        // The error dialog is awaited only after the finally block, once the UI is already
        // unlocked.
        if (failure is not null)
        {
            await this.ShowAvatarErrorAsync("VRM を登録できませんでした", failure);
        }
    }

    /// <summary>
    /// The first call creates the progress toast and later calls update that same toast.
    /// </summary>
    private void ShowAvatarProgress(string text)
    {
        this.AvatarStatusText.Text = text;
        this.AvatarProgressRing.IsActive = true;
        this.AvatarProgressRing.Visibility = Visibility.Visible;
        if (this.avatarProgress is null)
        {
            this.avatarProgress = Toast.ShowProgress(text, this);
        }
        else
        {
            this.avatarProgress.Update(text);
        }
    }

    private void EndAvatarProgress()
    {
        this.AvatarProgressRing.IsActive = false;
        this.AvatarProgressRing.Visibility = Visibility.Collapsed;
        // Clearing the field lets the next registration create a new toast, and calling this a
        // second time does nothing more.
        this.avatarProgress?.Dismiss();
        this.avatarProgress = null;
    }

    private async Task ShowAvatarErrorAsync(string title, string message)
    {
        ContentDialog dialog = new()
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.Content.XamlRoot,
        };
        await DialogHost.ShowAsync(dialog);
    }

    /// <summary>
    /// Both losing focus and pressing Enter commit, so the same name may be sent to Rename twice.
    /// </summary>
    private void AvatarNameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        this.CommitAvatarName(sender);
    }

    private void AvatarNameBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }
        // Marks Enter as handled so it is not processed any further once the name is committed.
        e.Handled = true;
        this.CommitAvatarName(sender);
    }

    private void CommitAvatarName(object sender)
    {
        // Commits only from a TextBox bound to a row; any other sender is ignored.
        if (sender is not TextBox box || box.DataContext is not AvatarLibraryRowVm row)
        {
            return;
        }
        AvatarLibrary.Rename(row.Id, box.Text);
        // 整えた名前を欄にも写しておく
        AvatarLibraryItem? item = AvatarLibrary.Find(row.Id);
        if (item is not null && box.Text != item.Name)
        {
            box.Text = item.Name;
        }
    }

    private async void AvatarSwitchButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only a button whose DataContext is a row can start a switch.
            if (sender is not Button button
                || button.DataContext is not AvatarLibraryRowVm row)
            {
                return;
            }

            this.AvatarStatusText.Text = $"「{row.Name}」に切り替えています...";
            string? failure = await AvatarLibrary.SwitchToAsync(row.Id);
            // Self-change is signalled after the await whether or not the switch failed.
            WorldVrmRegistration.NotifySelfChanged();
            this.AvatarStatusText.Text = failure ?? $"「{row.Name}」に切り替えました。";
            // The result message stays unless the account is signed out, a guest, or the library
            // is full; in those cases RefreshAvatarUi replaces it.
            this.RefreshAvatarUi();
        }
        catch (OperationCanceledException)
        {
            AppLog.Info("Avatar", "switch avatar failed (canceled)");
        }
        catch (Exception ex)
        {
            AppLog.Error("Avatar", "switch avatar failed", ex);
            Toast.Show("アバターを切り替えられませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
        }
    }
}
