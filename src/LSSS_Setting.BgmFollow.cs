/*
 * Binds the BGM follow section of the settings window to AppSetting.BgmFollowSetting: each toggle
 * or slider handler writes one field and saves immediately. The bgmFollowLoading flag is raised
 * whenever code sets a control, so the change events it fires return without saving. Turning on
 * song offering goes through bgmOfferRights, which may show a rights dialog and record the
 * confirmation. The received-song usage line is refreshed on a periodic tick. The search-folder
 * list is either the user's own list from settings or a default list built on a background thread,
 * with a generation counter discarding outdated loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PribeZa;

// 設定「通信」タブの BGM 追いかけ欄 (追いかけ再生・曲の受け渡し・曲を探すフォルダー)。
public sealed partial class LSSS_Setting
{
    /// <summary>
    /// Creates and stores the setting group on first use, so every member below reads and writes a
    /// non-null object.
    /// </summary>
    private AppSetting.BgmFollowSetting BgmFollow => appSetting.bgmFollowSetting ??= new AppSetting.BgmFollowSetting();

    // 設定 UI を保存済みの値から作る。読み書き中は toggled の保存処理を動かさない。
    private void LoadBgmFollowUi()
    {
        // The controls do not exist yet, so there is nothing to fill in.
        if (BgmFollowEnabledToggle == null) return;
        // Setting IsOn and Value below raises Toggled and ValueChanged; this flag makes those
        // handlers return without saving.
        bgmFollowLoading = true;
        try
        {
            BgmFollowEnabledToggle.IsOn = BgmFollow.followEnabled;
            BgmAcceptFollowToggle.IsOn = BgmFollow.acceptFollow;
            BgmSeparateToggle.IsOn = BgmFollow.separateBgm;
            // The stored ratio is a fraction and the slider works in whole percent, for example
            // 0.35 shows as 35.
            BgmRatioSlider.Value = Math.Round(BgmFollowSeparatePolicy.ClampRatio(BgmFollow.bgmRatio) * 100.0);
            UpdateBgmRatioLabel();
            UpdateBgmSeparateEnabled();
            // The receive and offer switches are shown only for startups that FollowTransferPolicy
            // allows.
            var transferShown = FollowTransferPolicy.TransferSwitchesShown(
                StartupOptions.IsTestInstance, AppSetting.UsesSeparateSettingDir);
            BgmReceiveSongPanel.Visibility = transferShown ? Visibility.Visible : Visibility.Collapsed;
            BgmOfferSongPanel.Visibility = transferShown ? Visibility.Visible : Visibility.Collapsed;
            BgmReceiveSongToggle.IsOn = BgmFollow.receiveOfferedSong;
            // Shown on only when the stored flag is set and RightsConfirmed still accepts the
            // recorded confirmation time and version.
            BgmOfferSongToggle.IsOn = BgmFollow.offerCurrentSong
                && FollowTransferPolicy.RightsConfirmed(
                    BgmFollow.offerRightsConfirmedAt, BgmFollow.offerRightsVersion,
                    StartupOptions.IsTestInstance);
            UpdateBgmTransferEnabled();
        }
        finally { bgmFollowLoading = false; }
        // These run after the flag is cleared; they redraw text and rows but set no toggles.
        RefreshBgmSearchFolders();
        // Forced so the text is written even when usage equals the last remembered value.
        RefreshBgmReceivedStore(force: true);
    }

    private void UpdateBgmTransferEnabled()
    {
        if (BgmReceiveSongToggle == null) return;
        // Receiving needs following to be on; offering needs accepting follow and is locked while
        // a rights confirmation is pending.
        BgmReceiveSongToggle.IsEnabled = BgmFollow.followEnabled;
        BgmOfferSongToggle.IsEnabled = BgmFollow.acceptFollow && !bgmOfferRights.Confirming;
    }

    // 通信タブを開いたとき: 探すフォルダ欄の既定の一覧を裏で用意する。
    private void OnNetworkTabShown()
    {
        StartLoadBgmDefaultFolders();
    }

    private void BgmFollowEnabledToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Events raised while either loading flag is set come from code, not the user, and are
        // ignored.
        if (bgmFollowLoading || isLoading) return;
        BgmFollow.followEnabled = BgmFollowEnabledToggle.IsOn;
        appSetting.Save();
        UpdateBgmTransferEnabled();
        UpdateBgmSeparateEnabled();
    }

    // 配信(伴奏)と BGM(曲) を別に鳴らす (BGM分離)。
    private void UpdateBgmSeparateEnabled()
    {
        if (BgmSeparateToggle == null) return;
        BgmSeparateToggle.IsEnabled = BgmFollow.followEnabled;
        // The ratio panel follows separateBgm alone, while the toggle and slider are disabled
        // whenever following is off.
        BgmRatioPanel.Visibility = BgmFollow.separateBgm ? Visibility.Visible : Visibility.Collapsed;
        BgmRatioSlider.IsEnabled = BgmFollow.followEnabled;
    }

    private void BgmSeparateToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (bgmFollowLoading || isLoading) return;
        BgmFollow.separateBgm = BgmSeparateToggle.IsOn;
        appSetting.Save();
        UpdateBgmSeparateEnabled();
    }

    // 配信に対する曲の水準。動かしている間も聞こえる値に出す。
    private void BgmRatioSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (bgmFollowLoading || isLoading || BgmRatioValueText == null) return;
        // Slider percent is rounded and converted to a fraction, for example 42.6 becomes 43 and
        // then 0.43, then clamped.
        var ratio = BgmFollowSeparatePolicy.ClampRatio((float)(Math.Round(BgmRatioSlider.Value) / 100.0));
        // Drag steps that round to the same percent cause no save and no mixer refresh.
        if (BgmFollow.bgmRatio == ratio) return;
        BgmFollow.bgmRatio = ratio;
        appSetting.Save();
        UpdateBgmRatioLabel();
        // Pushes the new ratio to the audio engine so the level is heard while dragging.
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    private void UpdateBgmRatioLabel()
    {
        if (BgmRatioValueText == null) return;
        var percent = (int)Math.Round(BgmFollowSeparatePolicy.ClampRatio(BgmFollow.bgmRatio) * 100.0);
        // Zero gets its own label because the song is then not played.
        BgmRatioValueText.Text = percent == 0 ? "0% (鳴らさない)" : $"{percent}%";
    }

    private void BgmAcceptFollowToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (bgmFollowLoading || isLoading) return;
        BgmFollow.acceptFollow = BgmAcceptFollowToggle.IsOn;
        appSetting.Save();
        UpdateBgmTransferEnabled();
    }

    // 相手から渡された曲を受け取る。保存できない起動では画面だけ戻す。
    private void BgmReceiveSongToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (bgmFollowLoading || isLoading) return;
        // When this startup must not save, the switch is put back to the stored value without
        // firing this handler again.
        if (!BgmTransferSettingsSavable())
        {
            SetBgmToggleSilently(BgmReceiveSongToggle, BgmFollow.receiveOfferedSong);
            return;
        }
        BgmFollow.receiveOfferedSong = BgmReceiveSongToggle.IsOn;
        appSetting.Save();
    }

    // この起動で通信の切り替えを保存してよいとき。
    private static bool BgmTransferSettingsSavable()
        => FollowTransferPolicy.SavesTransferSettings(
            StartupOptions.IsTestInstance, AppSetting.UsesSeparateSettingDir);

    // 曲を渡す。ON の前に権利の確認を挟む (確認済みの記録があれば聞かない)。
    private async void BgmOfferSongToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // As an async void handler, any exception is caught here so it cannot escape; the catch
        // puts the switch back to the stored value.
        try
        {
            if (bgmFollowLoading || isLoading) return;
            if (!BgmTransferSettingsSavable())
            {
                SetBgmToggleSilently(BgmOfferSongToggle, BgmFollow.offerCurrentSong);
                return;
            }
            // Turning offering off needs no confirmation.
            if (!BgmOfferSongToggle.IsOn)
            {
                BgmFollow.offerCurrentSong = false;
                appSetting.Save();
                return;
            }
            // forceAsk asks again even when a confirmation is on record, depending on the test
            // instance and the dialog override.
            var forceAsk = FollowTransferPolicy.AskOfferRights(
                StartupOptions.IsTestInstance, SongTransferSettingOverride.RightsDialog);
            // TurnOnAsync runs the callback when it needs to ask; the callback returns true only
            // for the primary button.
            var outcome = await bgmOfferRights.TurnOnAsync(forceAsk, async () =>
            {
                UpdateBgmTransferEnabled(); // 確認している間は操作を受け付けない
                return await ShowBgmOfferRightsDialogAsync() == ContentDialogResult.Primary;
            });
            // A confirmation is already in progress, so this event changes nothing.
            if (outcome == FollowOfferRightsOutcome.Busy) return;
            if (FollowOfferRightsPrompt.TurnsOn(outcome))
            {
                BgmFollow.offerCurrentSong = true;
                if (FollowOfferRightsPrompt.RecordsConfirmation(outcome))
                { // 次からは聞かない (バージョンが変わったら再度確認する)。
                    // Stored as culture-independent round-trip UTC text, which RightsConfirmed
                    // later checks together with the version.
                    BgmFollow.offerRightsConfirmedAt = DateTime.UtcNow.ToString(
                        "o", System.Globalization.CultureInfo.InvariantCulture);
                    BgmFollow.offerRightsVersion = 1;
                }
                appSetting.Save();
            }
            else
            { // 確認を抜けた — ON にしない。
                // Resets the switch without running this handler again.
                SetBgmToggleSilently(BgmOfferSongToggle, false);
            }
            // Enables the offer switch again now that the confirmation is over.
            UpdateBgmTransferEnabled();
        }
        catch (Exception ex)
        {
            AppLog.Error("Setting", "bgm offer toggle failed", ex);
            SetBgmToggleSilently(BgmOfferSongToggle, BgmFollow.offerCurrentSong);
            UpdateBgmTransferEnabled();
        }
    }

    // トグルの画面上の向きだけを、保存処理を動かさずに決める。
    private void SetBgmToggleSilently(ToggleSwitch toggle, bool on)
    {
        // Assigning IsOn raises Toggled, so the flag is raised around it to make the handler
        // return; an unchanged value needs nothing.
        if (toggle.IsOn == on) return;
        bgmFollowLoading = true;
        try { toggle.IsOn = on; }
        finally { bgmFollowLoading = false; }
    }

    // 曲を渡す前の権利の確認。
    private Task<ContentDialogResult> ShowBgmOfferRightsDialogAsync()
    {
        // Close is the default button, so pressing Enter cancels rather than confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "曲を渡す前の確認",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                Text =
                    "鳴らしている曲のファイルを、\n" +
                    "手元に同じ曲が無い相手へ渡します。\n\n" +
                    "渡すのは、自分で権利を持っている曲か、\n" +
                    "権利者の許諾を得ている曲だけに\n" +
                    "してください (利用規約 第 6 条)。\n\n" +
                    "渡した曲は、相手の PC に暗号化して置かれ、\n" +
                    "相手が部屋を出ると 10 分ほどで消えます。\n" +
                    "公開ルームでは渡しません。",
            },
            PrimaryButtonText = "確かめて ON にする",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Close,
        };
        return DialogHost.ShowAsync(dialog, "bgm_offer_rights");
    }

    // 受け取った曲の量。受け取り欄が出ている間だけ、約 5 秒ごとに数え直す。
    private void TickBgmReceivedStore()
    {
        if (BgmReceiveSongPanel == null || BgmReceiveSongPanel.Visibility != Visibility.Visible) return;
        // The counter resets on every fifth call, so the store is read on one tick in five.
        if (++bgmReceivedStoreTicks < 5) return; // 約 5 秒ごと
        bgmReceivedStoreTicks = 0;
        RefreshBgmReceivedStore(force: false);
    }

    private void RefreshBgmReceivedStore(bool force)
    {
        if (BgmReceivedStoreText == null) return;
        // When no store has been created, usage counts as zero files and zero bytes.
        var store = SongTransferService.StoreIfCreated;
        var usage = store?.GetSessionUsage() ?? (0, 0L);
        // An unforced refresh skips redrawing when both file count and byte total are unchanged.
        if (!force && usage == lastBgmReceivedUsage) return;
        lastBgmReceivedUsage = usage;
        BgmReceivedStoreText.Text = usage.Files == 0
            ? "受け取った曲はありません。"
            : $"受け取った曲: {usage.Files} 曲 ({FormatMegabytes(usage.Bytes)})";
        // The clear button is usable only while files remain.
        BgmReceivedStoreClearButton.IsEnabled = usage.Files > 0;
    }

    private static string FormatMegabytes(long bytes)
    {
        // Uses decimal megabytes: 2,500,000 bytes shows as 2.5MB and 12,340,000 bytes as 12MB.
        var mb = bytes / 1_000_000.0;
        return mb >= 10 ? $"{mb:0}MB" : $"{mb:0.0}MB";
    }

    // 受け取った曲を消す (時限の経過を待たない)。
    private async void BgmReceivedStoreClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var store = SongTransferService.StoreIfCreated;
            if (store == null) return;
            // Disabled while clearing; the refresh afterwards enables it again only if files
            // remain.
            BgmReceivedStoreClearButton.IsEnabled = false;
            // Passed to ClearSession, whose result reports removed, deferred and kept counts as
            // logged below.
            var keep = BgmFollowService.StoreKeepOrNull();
            // The clearing runs on a thread-pool thread so file work stays off the UI thread.
            var result = await Task.Run(() => store.ClearSession(keep));
            AppLog.Info("Setting", $"受け取った曲を消した ({result.removed} 曲、使い終えてから消す {result.deferred} 曲、使っているので残した {result.kept} 曲)");
            RefreshBgmReceivedStore(force: true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Setting", "clear received songs failed", ex);
            Toast.Show("受け取った曲を消せませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
            RefreshBgmReceivedStore(force: true);
        }
    }

    /// <summary>
    /// Blank entries are dropped; an empty result means the default list is in use.
    /// </summary>
    private IReadOnlyList<string> ConfiguredSearchFolders()
        => BgmFollow.searchFolders is { } folders
            ? folders.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray()
            : Array.Empty<string>();

    // 探すフォルダ欄の既定の一覧 (根 + 出自) を別スレッドで用意する。
    // 新しい読み込みが始まっていたら古い結果は捨てる。
    private void StartLoadBgmDefaultFolders()
    {
        // Each start takes a new generation number; a callback whose number is no longer current
        // discards its result.
        var generation = ++bgmDefaultGeneration;
        bgmDefaultFailed = false;
        // Only before the first successful load is the loading text shown.
        if (bgmDefaultRoots == null) RefreshBgmSearchFolders(); // 「読み込んでいます…」を出す
        // Captured on the UI thread so the background work can post its result back to it.
        var dispatcher = DispatcherQueue;
        _ = Task.Run(() =>
        {
            SongSearchRoot[]? roots = null;
            List<SongSearchFolderSource>? sources = null;
            try
            {
                // Reads Instance here so any work done on its first access runs on this background
                // thread.
                _ = SongLibraryIndex.Instance;
                var sourceList = new List<SongSearchFolderSource>();
                // BuildDefaultSearchRoots fills sourceList alongside the roots, so source i
                // describes root i.
                roots = SongLibraryIndex.BuildDefaultSearchRoots(sourceList).ToArray();
                sources = sourceList;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Setting", "曲を探すフォルダの既定の一覧を作れませんでした", ex);
            }
            dispatcher.TryEnqueue(() =>
            {
                if (generation != bgmDefaultGeneration) return; // 新しい読み込みに譲る
                // The result is accepted only when the counts match, since rows pair each root
                // with the source at the same index.
                if (roots != null && sources != null && sources.Count == roots.Length)
                {
                    bgmDefaultRoots = roots;
                    bgmDefaultSources = sources;
                }
                else if (bgmDefaultRoots == null)
                { // 既定の一覧も無い (読み込み失敗) → 案内だけ差し替える
                    // An earlier default list is kept if one exists; the failure text is shown
                    // only when there is none.
                    bgmDefaultFailed = true;
                }
                RefreshBgmSearchFolders();
            });
        });
    }

    // 曲を探すフォルダー欄の描き直し (SongSearchFolderList はパス処理と一覧の決め方の
    // 部品で、欄の描画はこちら)。
    private void RefreshBgmSearchFolders()
    {
        if (BgmSearchFoldersPanel == null) return;
        var configured = ConfiguredSearchFolders();
        // A non-empty configured list means the user's own list is in use.
        var isCustom = configured.Count > 0;
        // The panel is rebuilt from scratch on every refresh.
        BgmSearchFoldersPanel.Children.Clear();
        if (isCustom)
        {
            // The user's folders are removable, and the automatic non-recursive default folders
            // are appended after them.
            foreach (var folder in configured) AddBgmSearchFolderRow(folder, null, removable: true);
            AddBgmAutomaticFolderRows(configured);
            BgmSearchFolderStateText.Text =
                "自分で選んだ一覧です。\n" +
                "選んだフォルダは、下の階層まで探します。\n" +
                "曲を開いたフォルダなどは、自動で入ります。\n" +
                "一覧を空にすると、既定の一覧に戻ります。";
        }
        else if (bgmDefaultRoots != null)
        {
            var sources = bgmDefaultSources;
            for (var i = 0; i < bgmDefaultRoots.Count; i++)
            {
                var root = bgmDefaultRoots[i];
                // A missing source entry falls back to the opened-folder label.
                var source = sources != null && i < sources.Count ? sources[i] : SongSearchFolderSource.OpenedFolder;
                // The removable argument is the root's Recursive flag, so only recursive default
                // folders get a remove button.
                AddBgmSearchFolderRow(root.Path, BgmSearchFolderSourceLabel(source), root.Recursive);
            }
            if (bgmDefaultRoots.Count == 0)
                BgmSearchFoldersPanel.Children.Add(
                    UiStyles.Text("探すフォルダがありません", TextRole.Caption));
            BgmSearchFolderStateText.Text =
                "既定の一覧です。\n" +
                "足したり外したりすると、自分で選んだ一覧になります。\n" +
                "曲を開いたフォルダなどは、そのまま自動で入ります。";
        }
        else
        {
            BgmSearchFolderStateText.Text = bgmDefaultFailed
                ? "既定の一覧を読み込めませんでした。"
                : "既定の一覧を読み込んでいます…";
        }
        // Adding needs a list to change, custom or loaded default; resetting is only possible for
        // a custom list.
        BgmSearchFolderAddButton.IsEnabled = isCustom || bgmDefaultRoots != null;
        BgmSearchFolderResetButton.IsEnabled = isCustom;
    }

    // 自分で選んだ一覧に無い「下の階層を見ない」既定のフォルダを、外せない行として並べる。
    private void AddBgmAutomaticFolderRows(IReadOnlyList<string> configured)
    {
        var defaults = bgmDefaultRoots;
        if (defaults == null) return;
        var sources = bgmDefaultSources;
        for (var i = 0; i < defaults.Count; i++)
        {
            var root = defaults[i];
            // Recursive defaults are skipped, as are folders already in the user's list by
            // SameFolder.
            if (root.Recursive) continue; // 下まで探す行は出さない
            if (configured.Any(f => SongSearchFolderList.SameFolder(f, root.Path))) continue;
            var source = sources != null && i < sources.Count ? sources[i] : SongSearchFolderSource.OpenedFolder;
            AddBgmSearchFolderRow(root.Path, BgmSearchFolderSourceLabel(source), removable: false);
        }
    }

    /// <summary>
    /// Any source other than the two named ones gets the opened-folder label.
    /// </summary>
    private static string BgmSearchFolderSourceLabel(SongSearchFolderSource source) => source switch
    {
        SongSearchFolderSource.Music => "ミュージック (下の階層も探す)",
        SongSearchFolderSource.PlaylistSong => "プレイリストの曲があるフォルダ (自動・このフォルダだけ)",
        _ => "曲を開いたフォルダ (自動・このフォルダだけ)",
    };

    // 曲を探すフォルダー欄の 1 行 = 曲を探すフォルダーのパス + 出自の注記 + (選んだ一覧の行だけ) 外す。
    private void AddBgmSearchFolderRow(string folder, string? label, bool removable)
    {
        // Column 0 takes the remaining width for the path; column 1 sizes to the remove button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The path stays on one line and is trimmed with an ellipsis, and the tooltip holds the
        // full path.
        var path = new TextBlock { Text = folder, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        ToolTipService.SetToolTip(path, folder);
        textStack.Children.Add(path);
        if (label is not null) textStack.Children.Add(UiStyles.Text(label, TextRole.Caption));
        row.Children.Add(textStack);

        if (removable)
        {
            var remove = new Button { Content = "外す", Padding = new Thickness(8, 2, 8, 2), MinHeight = 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(remove, "一覧から外します (フォルダの中身はそのままです)");
            // Each button captures its own row's folder.
            remove.Click += (_, _) => RemoveBgmSearchFolder(folder);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
        }

        BgmSearchFoldersPanel.Children.Add(row);
    }

    private void RemoveBgmSearchFolder(string folder)
    {
        // Clears any earlier message before acting.
        ShowBgmSearchFolderMessage("");
        var configured = ConfiguredSearchFolders();
        var isCustom = configured.Count > 0;
        // With no custom list and the defaults still loading, there is nothing to remove from.
        if (!isCustom && bgmDefaultRoots == null) return;
        // Returns the new list built from the custom or default list, or null when the folder is
        // not in it.
        var result = SongSearchFolderList.Remove(configured, bgmDefaultRoots, folder);
        if (result == null) { RefreshBgmSearchFolders(); return; } // 一覧に無い行は触らない
        // Saving an empty list would mean the default list again, so removing the last default
        // folder is refused with a message.
        if (!isCustom && result.Count == 0)
        { // 既定の一覧は空にしない
            ShowBgmSearchFolderMessage("既定の一覧は空にできません。\n探すフォルダを足してから外してください。");
            return;
        }
        SaveBgmSearchFolders(result);
        // Emptying the user's list returns to the default list, which is loaded again.
        if (result.Count == 0) StartLoadBgmDefaultFolders();
    }

    private async void BgmSearchFolderAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowBgmSearchFolderMessage("");
            var picker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.MusicLibrary,
                FileTypeFilter = { "*" },
            };
            // A desktop WinUI picker must be tied to the window handle before it can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var folder = await PickerHost.TryPickSingleFolderAsync(picker, Content.XamlRoot, nameof(BgmSearchFolderAdd_Click));
            // Null when the picker was closed without choosing a folder.
            if (folder == null) return;
            var configured = ConfiguredSearchFolders();
            if (configured.Count == 0 && bgmDefaultRoots == null) return; // 読み込み中 (ボタンは押せないので通常起こらない)
            // Added with a merged list saves it; Added without one falls through to the
            // not-selectable message, like any other result.
            switch (SongSearchFolderList.Add(configured, bgmDefaultRoots, folder.Path, out var merged))
            {
                case SongSearchFolderList.AddResult.Added:
                    if (merged != null)
                    {
                        SaveBgmSearchFolders(merged);
                        return;
                    }
                    break;
                case SongSearchFolderList.AddResult.AlreadyListed:
                    ShowBgmSearchFolderMessage("「" + folder.Path + "」は、もう一覧にあります。");
                    return;
            }
            ShowBgmSearchFolderMessage("このフォルダは選べません。\nドライブの中のフォルダを選んでください。");
        }
        catch (OperationCanceledException)
        {
            AppLog.Info("Setting", "add song search folder canceled");
        }
        catch (Exception ex)
        {
            AppLog.Error("Setting", "add song search folder failed", ex);
            Toast.Show("フォルダーを追加できませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
        }
    }

    private async void BgmSearchFolderReset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowBgmSearchFolderMessage("");
            // With no custom list there is nothing to reset.
            if (ConfiguredSearchFolders().Count == 0) return; // 既定の一覧
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "既定の一覧に戻す",
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 380,
                    Text = "自分で選んだフォルダの一覧を消して、\n既定の一覧に戻します。",
                },
                PrimaryButtonText = "既定に戻す",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Close,
            };
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;
            // An empty list puts the section back into default mode.
            SaveBgmSearchFolders(new List<string>());
            StartLoadBgmDefaultFolders(); // 既定に戻った状態を用意する
        }
        catch (Exception ex)
        {
            AppLog.Error("Setting", "reset song search folders failed", ex);
            Toast.Show("既定の一覧に戻せませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
        }
    }

    private void SaveBgmSearchFolders(List<string> folders)
    {
        BgmFollow.searchFolders = folders;
        appSetting.Save();
        RefreshBgmSearchFolders();
    }

    private void ShowBgmSearchFolderMessage(string text)
    {
        if (BgmSearchFolderMessageText == null) return;
        BgmSearchFolderMessageText.Text = text;
        // An empty message hides the text block.
        BgmSearchFolderMessageText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
