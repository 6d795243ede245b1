/*
 * Drives three settings areas. The buffer area marks the active preset button, runs the Auto panel
 * with its extra-latency buttons, a per-peer status line and a restore button, and mirrors Auto
 * readings onto the buffer slider. The resource area clears or bulk-downloads world assets and
 * fonts through one guarded runner that disables the buttons, reports failures and measures usage
 * again afterwards. The system tab loads cloud storage usage, and the design tab sets up its
 * handlers and font rows once. RefreshBufferAutoPanel fills bufferAutoViews before
 * ShowAutoOnBufferSlider reads it, and bufferSliderShowsAuto tells RefreshBufferPresetButtons
 * whether the slider still holds an Auto reading.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    /// <summary>
    /// Marks the button for the preset that the session settings and the current ASIO sample rate
    /// resolve to, then shows or hides the custom and Auto panels to match.
    /// </summary>
    void RefreshBufferPresetButtons()
    {
        // Only the A button is checked here; returning early lets this run before the controls
        // exist without touching null fields.
        if (BufferPresetAButton == null) return;
        var ss = appSetting.sessionSetting;
        string current = AppSetting.ResolveBufferPresetName(ss, appSetting.asioSetting.sampleRate);

        // The two arrays are parallel, so buttons[i] is checked only when current equals names[i];
        // a resolved name outside the list leaves every button unchecked.
        var buttons = new[] { BufferPresetAButton, BufferPresetBButton, BufferPresetCButton, BufferPresetDButton, BufferPresetAutoButton, BufferPresetCustomButton };
        var names = new[] { "A", "B", "C", "D", "Auto", "Custom" };
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].IsChecked = current == names[i];

        BufferPresetAMsText.Text = "50 ms";
        BufferPresetBMsText.Text = "20 ms";
        BufferPresetCMsText.Text = "10ms以下";
        BufferPresetDMsText.Text = "3ms以下";
        BufferPresetAutoMsText.Text = "1〜20 ms";
        // The custom label converts the stored jitter buffer size from samples to milliseconds
        // with up to two decimals, for example 2.5 ms.
        BufferPresetCustomMsText.Text = $"{SamplesToMs(ss.jitterBufferSize):0.##} ms";

        BufferSectionTitle.Text = current == "Custom" ? "カスタム設定" : "プリセット";

        BufferCustomSettings.Visibility = current == "Custom" ? Visibility.Visible : Visibility.Collapsed;
        bool isAuto = current == "Auto";
        BufferAutoPanel.Visibility = isAuto ? Visibility.Visible : Visibility.Collapsed;
        // Entering Auto rebuilds the panel, and that rebuild writes the Auto reading onto the
        // slider. Leaving Auto while the slider still shows it puts displayedBufferSamples back
        // through SyncBufferSizeUi.
        if (isAuto) RefreshBufferAutoPanel();
        else if (bufferSliderShowsAuto)
        {
            // Auto を離れていたら、スライダーに残した「Auto」表示を実値へ戻す
            bufferSliderShowsAuto = false;
            SyncBufferSizeUi(displayedBufferSamples, false);
        }
    }

    /// <summary>
    /// Auto の読み値をバッファサイズのスライダーへ出す。
    /// </summary>
    void ShowAutoOnBufferSlider()
    {
        // Falls back to the displayed buffer size in milliseconds whenever SliderMs yields null
        // for the current views.
        double ms = BufferAutoPolicy.SliderMs(bufferAutoViews) ?? SamplesToMs(displayedBufferSamples);
        // The flag is true only while the slider and label are written from code, and the finally
        // block clears it even if a write throws.
        isSyncingBufferSize = true;
        try
        {
            // Minimum is set before Value so the slider cannot clamp the new value against an
            // older, higher minimum. Using Math.Min lets readings under 1 ms appear: 0.5 ms lowers
            // the minimum to that point, while 3 ms keeps it at 1 ms.
            BufferSizeSlider.Minimum = BufferLayoutPolicy.PositionFromMilliseconds(Math.Min(1d, ms));
            BufferSizeSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(ms);
            string label = BufferAutoPolicy.SliderLabel(bufferAutoViews, 20d);
            // The label is replaced only when the text actually differs, compared ordinally.
            if (!string.Equals(BufferSizeMsLabel.Text, label, StringComparison.Ordinal)) BufferSizeMsLabel.Text = label;
            SetBufferSliderLook(ms, auto: true);
        }
        finally { isSyncingBufferSize = false; }
        // Set after the finally block, so the flag is raised only when every slider write
        // succeeded.
        bufferSliderShowsAuto = true;
    }

    private void BufferPresetAuto_Click(object sender, RoutedEventArgs e) => ApplyBufferPreset(AppSetting.AudioPreset.Auto);

    private void BufferAutoExtraDown_Click(object sender, RoutedEventArgs e) => ChangeBufferAutoExtra(-1);
    private void BufferAutoExtraUp_Click(object sender, RoutedEventArgs e) => ChangeBufferAutoExtra(+1);

    /// <summary>
    /// Moves the Auto extra value by one step within the range that ClampExtraMs enforces, then
    /// pushes it to the native peers, saves and redraws the panel in that order.
    /// </summary>
    private void ChangeBufferAutoExtra(int delta)
    {
        try
        {
            var ss = appSetting.sessionSetting;
            int before = BufferAutoPolicy.ClampExtraMs(ss.bufferAutoExtraMs);
            int changed = BufferAutoPolicy.ClampExtraMs(before + delta);
            // Returns only when the step changes nothing and the stored value is already in range.
            // An out-of-range stored value is still written back clamped, even at an edge.
            if (changed == before && ss.bufferAutoExtraMs == before) return; // 端で動かない
            ss.bufferAutoExtraMs = changed;
            ChannelStripSettings.PushNativePeerAutoMode();
            appSetting.Save();
            RefreshBufferAutoPanel();
        }
        catch (Exception ex)
        {
            // On failure the error is only logged and the panel is not redrawn.
            AppLog.Warn("Setting", "buffer auto extra change failed", ex);
        }
    }

    /// <summary>
    /// 自動モードの上乗せ欄・状態行・スライダーの読み値・復元ボタンを、
    /// 現在のオーディオ経路と接続中の相手ごとの自動バッファ状態から組み直す。
    /// </summary>
    void RefreshBufferAutoPanel()
    {
        // Callers can invoke this at any time; it does nothing unless the Auto panel exists and is
        // visible, which RefreshBufferPresetButtons arranges before calling it.
        if (BufferAutoPanel == null || BufferAutoPanel.Visibility != Visibility.Visible) return;

        var ss = appSetting.sessionSetting;
        int extra = BufferAutoPolicy.ClampExtraMs(ss.bufferAutoExtraMs);
        BufferAutoExtraText.Text = BufferAutoPolicy.ExtraLabel(extra);
        BufferAutoExtraNote.Text = BufferAutoPolicy.DescribeExtra(extra);
        // The down button is enabled only above 0 and the up button only below 10.
        BufferAutoExtraDownButton.IsEnabled = extra > 0;
        BufferAutoExtraUpButton.IsEnabled = extra < 10;

        // --- 今どのオーディオ経路か ---
        var mgr = AsioManager.InstanceOrNull;
        // Only the public route is used; the other three telemetry routes are discarded.
        AudioEngine.Instance.GetTelemetryRoutes(out AudioRoute publicRoute, out _, out _, out _);
        bool nativeLoaded = mgr?.NativeCore != null;
        bool nativeRoute = nativeLoaded && publicRoute == AudioRoute.Native;
        bool monitorIsVst = string.Equals(appSetting.monitorAudioSetting.backend, "VST", StringComparison.OrdinalIgnoreCase);
        // && binds tighter than ||, so the route is supported either on the native route or when
        // no native core is loaded and the monitor backend is not VST (compared
        // case-insensitively).
        bool routeSupported = nativeRoute || !nativeLoaded && !monitorIsVst;

        // --- 相手ごとの状態 ---
        bufferAutoViews.Clear();
        var client = SessionManager.Instance.Client;
        if (nativeRoute && mgr != null && client != null)
        {
            // Leaves out the local connection and blank names, removes duplicate names and sorts
            // ordinally so rows keep a stable order between refreshes.
            var peers = client.GetConnections()
                .Where(conn => !conn.IsMe && !string.IsNullOrWhiteSpace(conn.UserName))
                .Select(conn => conn.UserName!)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.Ordinal);
            foreach (string name in peers)
            {
                // A peer is skipped silently when it has no native index, no Auto snapshot, or an
                // inactive snapshot.
                if (!client.TryGetNativePeerIndex(name, out int peerIndex)) continue;
                if (!mgr.TryGetNativePeerAuto(peerIndex, out BufferAutoPeerState snap)) continue;
                if (!snap.Active) continue;
                bufferAutoViews.Add(BufferAutoPolicy.ToView(name, in snap));
            }
        }

        // The status line combines the collected views, whether the route is supported, and the
        // underrun repair setting.
        BufferAutoStatusText.Text = BufferAutoPolicy.DescribeStatus(bufferAutoViews, routeSupported, ss.underrunRepair);

        ShowAutoOnBufferSlider();

        // --- 前の設定に戻す ---
        string? backup = ss.BufferPresetBackupLabel();
        bool shouldShowRestore = backup != null;
        BufferAutoRestoreButton.Visibility = shouldShowRestore ? Visibility.Visible : Visibility.Collapsed;
        if (shouldShowRestore)
        {
            string label = "前の設定に戻す（" + backup + "）";
            // 変わったときだけ入れ替える
            if (!string.Equals(BufferAutoRestoreButton.Content as string, label, StringComparison.Ordinal))
                BufferAutoRestoreButton.Content = label;
        }
    }

    private void BufferAutoRestore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is touched when no backup is restored.
            if (!appSetting.sessionSetting.RestoreBufferPresetBackup()) return;
            // 戻した設定を画面に読み直し、その場でミキサーへ当てる。
            SyncBufferControlsFromSettings();
            ApplyBuffersToMixers();
            appSetting.Save();
            AppLog.Info("Setting", "buffer preset restored from the auto backup");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Setting", "buffer preset restore failed", ex);
        }
    }

    /// <summary>
    /// Each resource button delegates to RunResourceOperationAsync with its operation and the
    /// failure text it shows.
    /// </summary>
    private async void ClearWorldAssetCacheButton_Click(object sender, RoutedEventArgs e)
    {
        await RunResourceOperationAsync(ClearWorldAssetCacheAsync, "ワールドの素材を削除できませんでした");
    }

    private async void ClearFontCacheButton_Click(object sender, RoutedEventArgs e)
    {
        await RunResourceOperationAsync(ClearFontCacheAsync, "フォントを削除できませんでした");
    }

    private async void DownloadAllFontsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunResourceOperationAsync(DownloadAllFontsAsync, "フォントをダウンロードできませんでした");
    }

    private async void DownloadAllWorldAssetsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunResourceOperationAsync(DownloadAllWorldAssetsAsync, "ワールド素材をダウンロードできませんでした");
    }

    /// <summary>
    /// Lets one operation run at a time: a click while another runs returns at once. Failures are
    /// logged and shown in the status text instead of escaping the async void handlers. Buttons are
    /// always re-enabled and usage re-measured, and a failed re-measure is logged separately.
    /// </summary>
    private async Task RunResourceOperationAsync(Func<Task> operation, string failureMessage)
    {
        if (resourceOperationRunning) return;
        resourceOperationRunning = true;
        SetResourceButtonsEnabled(false);
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            AppLog.Warn("resource", failureMessage, ex);
            ResourceStatusText.Text = failureMessage;
        }
        finally
        {
            resourceOperationRunning = false;
            SetResourceButtonsEnabled(true);
            try { await RefreshResourceUsageAsync(); } catch (Exception ex) { AppLog.Warn("resource", "使用量の再計測に失敗", ex); }
        }
    }

    private void SetResourceButtonsEnabled(bool enabled)
    {
        ClearWorldAssetCacheButton.IsEnabled = enabled;
        ClearFontCacheButton.IsEnabled = enabled;
        DownloadAllFontsButton.IsEnabled = enabled;
        DownloadAllWorldAssetsButton.IsEnabled = enabled;
    }

    // ------------------------------------------------------------------ システム

    /// <summary>
    /// 「システム」タブを開いたときに使用量・クラウド容量・保存先・VST3 の表示を取り直す。
    /// </summary>
    private void OnSystemTabShown()
    {
        // Both refreshes are started without waiting, so the location and VST3 updates run
        // straight away.
        RefreshResourceUsageAsync().Forget("LSSS_Setting.RefreshResourceUsage");
        RefreshCloudStorageUsageAsync().Forget("LSSS_Setting.RefreshCloudStorageUsage");
        RefreshAppLocationUi();
        RefreshVst3Ui();
    }

    // クラウドの使用量・件数・プランと上限を表示する。
    private async Task RefreshCloudStorageUsageAsync()
    {
        // Placeholders appear before the request; on failure only the usage text changes, and the
        // count and limit keep their dashes.
        CloudStorageUsageText.Text = "取得中…";
        CloudStorageObjectsText.Text = "—";
        CloudStorageLimitText.Text = "—";
        try
        {
            CloudApiClient.StorageUsageResult s = await SessionManager.Instance.CloudApi.GetStorageUsageAsync();
            CloudStorageUsageText.Text = FormatMb(s.SizeBytes);
            CloudStorageObjectsText.Text = $"{s.Objects:N0} 件";
            // Plan label and byte limit share one line, the limit formatted by FormatMb.
            CloudStorageLimitText.Text = $"{PlanLabel(s.Plan)} / {FormatMb(s.LimitBytes)}";
        }
        catch (Exception)
        {
            CloudStorageUsageText.Text = "取得できませんでした";
        }
    }

    /// <summary>
    /// Each measurement runs on the thread pool, and they are awaited one after the other.
    /// </summary>
    private async Task RefreshResourceUsageAsync()
    {
        try
        {
            (int worldCount, long worldBytes) = await Task.Run(WorldCloudAssetStore.MeasureDownloaded);
            (int fontCount, long fontBytes) = await Task.Run(FontLibrary.MeasureDownloaded);

            ClearWorldAssetCacheButton.Content = $"ワールドアイテムキャッシュをクリア　({FormatResourceSize((worldCount, worldBytes))})";
            ClearFontCacheButton.Content = $"フォントキャッシュをクリア　({FormatResourceSize((fontCount, fontBytes))})";

            // 一覧を取る前は件数を出さない。
            var worldCatalog = WorldAssetCatalog.Current;
            // Without a loaded catalog the button shows no counts.
            if (worldCatalog == null)
            {
                DownloadAllWorldAssetsButton.Content = "ワールド素材をまとめて取得";
            }
            else
            {
                // Any asset not in the Ready state counts as remaining. Bytes divide by 1,048,576
                // for MB, so 3,145,728 bytes shows as 3.0 MB.
                var worldRemaining = worldCatalog.Assets.Where(a => WorldItemAssets.StateOf(a.Id) != WorldAssetState.Ready).ToArray();
                DownloadAllWorldAssetsButton.Content = worldRemaining.Length == 0
                    ? $"ワールド素材をまとめて取得　(取得済み {worldCatalog.Assets.Count} 件)"
                    : $"ワールド素材をまとめて取得　(未取得 {worldRemaining.Length} 件 / {worldRemaining.Sum(a => a.SizeBytes) / 1_048_576.0:F1} MB)";
            }

            var fontCatalog = FontCatalog.Current;
            if (fontCatalog == null)
            {
                DownloadAllFontsButton.Content = "フォントをすべてダウンロード";
                return;
            }
            // A font counts as missing unless it is installed at the catalog's revision, so an
            // older installed revision still counts; font sizes round to whole MB.
            var remaining = fontCatalog.Fonts.Where(f => !FontLibrary.IsInstalled(f.Id, f.Revision)).ToArray();
            DownloadAllFontsButton.Content = remaining.Length == 0
                ? $"フォントをすべてダウンロード　(取得済み {fontCatalog.Fonts.Count} 種類)"
                : $"フォントをすべてダウンロード　(未取得 {remaining.Length} 種類 / {remaining.Sum(f => f.TotalBytes) / 1_048_576.0:F0} MB)";
        }
        catch (Exception)
        {
            // 使用量に使う表示だけなので失敗してもボタンは使える
        }
    }

    private async Task ClearWorldAssetCacheAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "ワールドアイテムキャッシュをクリア",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Text = "ダウンロードしたワールドの素材 (背景・PNG・アイテムの画像・効果音) をすべて削除します。\n\n" +
                       "次にワールドを開いたときに取り直します。作ったワールドの中身は消えません。",
            },
            PrimaryButtonText = "削除",
            CloseButtonText = "キャンセル",
        };
        // Any result other than the primary button cancels.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        // Files are cleared on the thread pool and the call returns the removed count and bytes;
        // WorldItemAssets.Forget is called only after that finishes.
        var (files, bytes) = await Task.Run(WorldCloudAssetStore.ClearDownloaded);
        WorldItemAssets.Forget();
        ResourceStatusText.Text = files == 0
            ? "削除するものはありませんでした"
            : $"ワールドの素材を削除しました ({files} 件 / {bytes / 1_048_576.0:F1} MB)";
    }

    // ダウンロードしたフォントを確認のうえ削除し、カタログと一覧を取り直す。
    private async Task ClearFontCacheAsync()
    {
        // With nothing installed the catalog cache is still cleared, and no dialog is shown.
        var installed = FontLibrary.All();
        if (installed.Count == 0)
        {
            FontCatalog.ClearCache();
            ResourceStatusText.Text = "ダウンロードしたフォントはありませんでした";
            return;
        }
        // The total is taken before removal, so the message reports the size that was installed.
        long total = installed.Sum(f => f.TotalBytes);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "フォントキャッシュをクリア",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Text = $"ダウンロードした {installed.Count} 種類のフォント " +
                       $"({total / 1_048_576.0:F1} MB) をすべて削除します。\n\n" +
                       "Windows へのユーザー単位登録も解除します。" +
                       "これらを使っていた表示は、取り直すまで既定のフォントになります。\n" +
                       "どのフォントを選んでいたかは残るので、ワールドを開き直すか" +
                       "「フォントをすべてダウンロード」で元に戻せます。",
            },
            PrimaryButtonText = "削除",
            CloseButtonText = "キャンセル",
        };
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        int removed = 0;
        foreach (FontLibrary.Installed installedFont in installed)
        {
            // A false from Remove leaves the font counted as kept, and the message calls kept
            // fonts in use.
            if (FontLibrary.Remove(installedFont.Id)) removed++;
        }
        // The catalog is cleared and reloaded before the role choices and library list are
        // rebuilt, so both read fresh data.
        FontCatalog.ClearCache();
        await FontCatalog.LoadAsync();
        RefreshFontRoleChoices();
        RefreshFontLibraryList();

        // For example, with 5 installed and 3 removed, 2 are kept and the second message is shown.
        int kept = installed.Count - removed;
        ResourceStatusText.Text = kept == 0
            ? $"フォントを削除しました ({removed} 種類 / {total / 1_048_576.0:F1} MB)"
            : $"フォントを削除しました ({removed} 種類)。{kept} 種類は使用中で削除できませんでした";
    }

    // 未取得のワールド素材を確認のうえまとめて取得する。
    private async Task DownloadAllWorldAssetsAsync()
    {
        ResourceStatusText.Text = "ワールド素材の一覧を取得しています…";
        // A null or empty catalog is reported as a failed fetch.
        var catalog = await WorldAssetCatalog.LoadAsync();
        if (catalog == null || catalog.Assets.Count == 0)
        {
            ResourceStatusText.Text = "ワールド素材の一覧を取得できませんでした (通信を確認してください)";
            return;
        }

        var missing = catalog.Assets.Where(a => WorldItemAssets.StateOf(a.Id) != WorldAssetState.Ready).ToArray();
        if (missing.Length == 0)
        {
            ResourceStatusText.Text = $"ワールド素材 {catalog.Assets.Count} 件はすべて取得済みです";
            return;
        }
        long missingBytes = missing.Sum(a => a.SizeBytes);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "ワールド素材をまとめて取得",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Text = $"{missing.Length} 件 / 約 {missingBytes / 1_048_576.0:F1} MB をダウンロードします。\n\n" +
                       "アイテムの画像・演出アイテムの画像と効果音です。" +
                       "ふだんはワールドを開いたときや演出を選んだときに、必要なぶんだけ落ちてきます。",
            },
            PrimaryButtonText = "ダウンロード",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        ResourceStatusText.Text = $"ダウンロード中… (0 / {missing.Length} 件)";
        // Failures are reset before EnsureAsync. Success is then counted from each asset's state
        // afterwards rather than from the call itself.
        WorldItemAssets.ResetFailures();
        await WorldItemAssets.EnsureAsync(missing.Select(a => a.Id));
        int done = missing.Count(a => WorldItemAssets.StateOf(a.Id) == WorldAssetState.Ready);
        int failed = missing.Length - done;
        ResourceStatusText.Text = failed == 0
            ? $"ワールド素材 {done} 件をダウンロードしました"
            : $"{done} 件をダウンロードしました。{failed} 件は取得できませんでした";
    }

    private async Task DownloadAllFontsAsync()
    {
        ResourceStatusText.Text = "配布フォントの一覧を取得しています…";
        var catalog = await FontCatalog.LoadAsync();
        if (catalog == null || catalog.Fonts.Count == 0)
        {
            ResourceStatusText.Text = "配布フォントの一覧を取得できませんでした (通信を確認してください)";
            return;
        }

        var targets = catalog.Fonts.Where(f => !FontLibrary.IsInstalled(f.Id, f.Revision)).ToArray();
        if (targets.Length == 0)
        {
            ResourceStatusText.Text = $"配布フォント {catalog.Fonts.Count} 種類はすべて取得済みです";
            return;
        }
        long totalBytes = targets.Sum(f => f.TotalBytes);

        var confirm = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "フォントをすべてダウンロード",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Text = $"{targets.Length} 種類 / 約 {totalBytes / 1_048_576.0:F0} MB をダウンロードします。\n\n" +
                       "・AppSetting.xml と同じユーザーデータ領域へ保存します\n" +
                       "・Windows にはインストールしません (他のソフトには影響しません)\n" +
                       "・World にも通常の UI にもすぐ反映されます\n" +
                       "・途中で中止できます",
            },
            PrimaryButtonText = "ダウンロード",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await DialogHost.ShowAsync(confirm) != ContentDialogResult.Primary) return;

        // Disposed when the method ends; the progress dialog's close button cancels it.
        using var cancellation = new CancellationTokenSource();
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 320 };
        var progress = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "フォントをダウンロード中",
            Content = new StackPanel { Spacing = 4, Children = { bar, status } },
            CloseButtonText = "中止",
        };
        progress.CloseButtonClick += (_, _) => cancellation.Cancel();
        // 進捗ダイアログは待たずに出し、閉じるのはダウンロードが終わったあと自分で行う。
        DialogHost.PendingDialog pending = DialogHost.Show(progress);

        int done = 0;
        int failed = 0;
        long downloaded = 0;
        try
        {
            foreach (var entry in targets)
            {
                // Cancellation is checked only between fonts; a font in progress sees it through
                // its token.
                if (cancellation.IsCancellationRequested) break;
                long before = downloaded;
                status.Text = $"{done + 1} / {targets.Length}　{entry.DisplayName}";
                // before holds the bytes of earlier fonts, so the bar shows progress over all
                // fonts. With totalBytes 200 and 50 finished, a report of 25 gives (50+25)*100/200
                // = 37.5%. A zero total keeps the bar at 0.
                var report = new Progress<(long Bytes, long Total)>(p =>
                {
                    double percent = totalBytes > 0 ? (before + p.Bytes) * 100.0 / totalBytes : 0;
                    bar.Value = Math.Clamp(percent, 0, 100);
                });
                FontDownloader.Result result;
                // An exception becomes a failed result carrying its message, so one font cannot
                // end the loop.
                try { result = await FontDownloader.DownloadAsync(catalog, entry, report, cancellation.Token); }
                catch (Exception ex) { result = new FontDownloader.Result { Error = ex.Message }; }
                // A font that fails after cancellation is not counted as failed.
                if (result.Ok) done++;
                else if (!cancellation.IsCancellationRequested) failed++;
                // Progress moves by the catalog size, not the bytes reported, so each font's share
                // is fixed whether it succeeded or not; negative sizes count as 0.
                downloaded = before + Math.Max(0, entry.TotalBytes);
            }
        }
        finally
        {
            // 進捗ダイアログを出したままにしない
            pending.Close();
        }

        RefreshFontRoleChoices();
        RefreshFontLibraryList();

        // Cancellation takes priority over the failure count when choosing the message.
        string message = cancellation.IsCancellationRequested
            ? $"中止しました ({done} 種類を取得済み)"
            : failed == 0
                ? $"{done} 種類のフォントをダウンロードしました (Windows には登録していません)"
                : $"{done} 種類をダウンロードしました。{failed} 種類は取得できませんでした";
        ResourceStatusText.Text = message;
    }

    // ------------------------------------------------------------------ 画面

    /// <summary>
    /// 「画面」タブを開いたときに外観の現在値を揃える。
    /// </summary>
    private void OnDesignTabShown()
    {
        // Theme radios refresh on every visit. The handlers, font rows and library list are set up
        // once behind designTabBuilt, so events are not subscribed twice.
        UpdateThemeRadios();
        if (!designTabBuilt)
        {
            designTabBuilt = true;
            AppTheme.Changed += UpdateThemeRadios;
            BuildFontRoleRows();
            AppFonts.Changed += OnFontSizesChanged;
            RefreshFontLibraryList();
        }
        // カタログがまだ無ければ取りに行く
        if (FontCatalog.Current == null && !fontCatalogLoading) LoadFontCatalogAsync().Forget("LSSS_Setting.LoadFontCatalog");
    }
}
