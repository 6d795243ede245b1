/*
 * Handles the room page's buttons, menus, drag-and-drop and keys: it opens helper windows, copies
 * text to the clipboard, shows update and version dialogs, and applies send-channel and settings
 * changes. Helper windows are created on first use and cached in fields, and a Closed hook clears
 * each field, so the next click builds a fresh window. Changes that need audio restarts go through
 * AudioEngine. It first asks CanRestartRoles, then stops the monitor and broadcast, saves the
 * setting and starts them again. The isInitializingUi flag makes handlers ignore programmatic
 * control updates, and isApplyingSettings stops the settings callback from re-entering itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace PribeZa
{
    /// <summary>
    /// ルーム画面。黒パネル + カードのレイアウト。
    /// <para>デバイスの取得・設定・コールバック登録・再生シグナリング等は <see cref="AudioEngine"/> に集約しています。</para>
    /// </summary>
    public sealed partial class LSSS_Room : Page
    {
        /// <summary>
        /// Applies a new send mixer channel count by saving it and restarting the ASIO monitor,
        /// plus the broadcast when WASAPI output is enabled. Every exit path refreshes the
        /// Mono/Stereo radios from the stored setting, so a refused or failed change visibly snaps
        /// the radios back to the value actually in effect.
        /// </summary>
        private void SetSendChannels(int newCh)
        {
            // Programmatic radio changes during UI setup must not trigger an audio restart.
            if (isInitializingUi)
            {
                return;
            }
            // The value is unchanged, so nothing restarts; only the radios are resynced.
            if (appSetting.asioSetting.sendMixerChannels == newCh)
            {
                UpdateSendChannelsLabel();
                return;
            }
            // When the engine refuses a restart, the reason is shown in a dialog and the setting
            // is left untouched; a null reason becomes an empty string.
            if (!AudioEngine.Instance.CanRestartRoles(out string blockReason))
            {
                ShowRestartBlockedDialogAsync(blockReason ?? "").Forget("LSSS_Room.ShowRestartBlockedDialog");
                UpdateSendChannelsLabel();
                return;
            }
            try
            {
                // Both roles stop before the new count is stored and saved, so StartAsio and
                // StartBroadcast run only after the new value is in place.
                AudioEngine.Instance.StopMonitor();
                AudioEngine.Instance.StopBroadcast();
                appSetting.asioSetting.sendMixerChannels = newCh;
                appSetting.Save();
                UpdateSendChannelsLabel();
                StartAsio();
                // The broadcast is restarted only when WASAPI output is enabled; otherwise it
                // stays stopped after StopBroadcast.
                if (appSetting.wasapiSetting.enabled)
                {
                    AudioEngine.Instance.StartBroadcast(true);
                }
            }
            catch (Exception)
            {
            }
            // Runs after the try as well, so if a restart step threw, the radios still show
            // whatever channel count ended up stored.
            UpdateSendChannelsLabel();
        }

        private void UpdateSendChannelsLabel()
        {
            // SendIsStereo turns the stored channel count into a stereo flag, and the two radios
            // are set as opposites of it; each is null-checked so a missing control is skipped.
            bool isStereo = RoomScreenPolicy.SendIsStereo(appSetting.asioSetting.sendMixerChannels);
            if (SendChannelsMonoRadio != null)
            {
                SendChannelsMonoRadio.IsChecked = !isStereo;
            }
            if (SendChannelsStereoRadio != null)
            {
                SendChannelsStereoRadio.IsChecked = isStereo;
            }
        }

        /// <summary>
        /// Returns the BGM player window and makes a new one when none is cached or the cached one
        /// reports IsWindowClosed. The Closed hook clears the field only if it still points at the
        /// window it was registered for, so a late Closed from an older window cannot null out a
        /// newer replacement.
        /// </summary>
        private LSSS_Player EnsurePlayerWindow()
        {
            if (playerWindow == null || playerWindow.IsWindowClosed)
            {
                var created = new LSSS_Player();
                playerWindow = created;
                WindowEventHooks.AddClosed(created, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                {
                    if (ReferenceEquals(playerWindow, created))
                    {
                        playerWindow = null;
                    }
                }));
            }
            return playerWindow;
        }

        private void BgmButton_Click(object sender, RoutedEventArgs e)
        {
            EnsurePlayerWindow().Activate();
        }

        /// <summary>
        /// Offers a Copy drop only when the drag carries storage items; every drag-over is logged,
        /// rejected ones included, and non-file drags are left unhandled.
        /// </summary>
        private void BgmButton_DragOver(object sender, DragEventArgs e)
        {
            bool hasFiles = e.DataView.Contains(StandardDataFormats.StorageItems);
            LSSS_Player.LogDragOver(LSSS_Player.DropAreaName(sender, "room"), e, hasFiles);
            if (!hasFiles)
            {
                return;
            }
            e.AcceptedOperation = DataPackageOperation.Copy;
            LSSS_Player.SetDragCaption(e, "BGMとして読み込み");
            e.Handled = true;
        }

        /// <summary>
        /// This is async void, so every failure is caught here, logged, and shown as an error
        /// toast. Handled is set before the first await so it takes effect while the event is still
        /// being dispatched.
        /// </summary>
        private async void BgmButton_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            try
            {
                List<string> paths = await LSSS_Player.GetDroppedFilePathsAsync(e, LSSS_Player.DropAreaName(sender, "room"));
                // A pad-set file takes priority: when one is found, the sound pad loads it and any
                // audio files in the same drop are ignored.
                string padSetFile = LSSS_SfxPad.FirstPadSetFile(paths);
                if (padSetFile != null)
                {
                    LSSS_SfxPad pad = EnsureSfxPadWindow();
                    pad.Activate();
                    await pad.LoadPadSetAsync(padSetFile);
                    return;
                }
                // Only one audio file is opened; when there is none, the drop does nothing.
                string audioFile = LSSS_Player.FirstAudioFile(paths);
                if (audioFile == null)
                {
                    return;
                }
                LSSS_Player player = EnsurePlayerWindow();
                player.OpenAndTrackFile(audioFile, null);
                player.Activate();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "room drop failed", ex);
                Toast.Show("ドロップしたファイルを開けませんでした", ToastLevel.Error, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// When broadcast output is disabled the click is not applied, and UpdateOutputToggleState
        /// puts the toggle back to match the settings.
        /// </summary>
        private void WasapiButton_Click(object sender, RoutedEventArgs e)
        {
            if (isInitializingUi)
            {
                return;
            }
            if (!appSetting.wasapiSetting.enabled)
            {
                UpdateOutputToggleState();
                return;
            }
            // A null IsChecked counts as false; BroadcastOutputPolicy maps the toggle state to the
            // muted flag.
            SetBroadcastMuted(BroadcastOutputPolicy.MutedFromToggle(WasapiButton.IsChecked.GetValueOrDefault()));
        }

        /// <summary>
        /// Saves the mute flag first and then pushes it to the native mixer. If the push throws,
        /// only a warning is logged and the saved flag stays as set, so the stored and live states
        /// can differ until the next refresh.
        /// </summary>
        internal void SetBroadcastMuted(bool muted)
        {
            appSetting.outputSetting.wasapiMasterMuted = muted;
            appSetting.Save();
            try
            {
                AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "broadcast mute refresh failed", ex);
            }
            UpdateOutputToggleState();
        }

        /// <summary>
        /// Refreshes the cards and toggle first so the snapshot reflects current settings, then
        /// returns an anonymous object of settings, engine state and control state. Its members can
        /// be read only by code that inspects it dynamically, such as a serializer.
        /// </summary>
        internal object CaptureBroadcastCardState()
        {
            UpdateExperienceOutputCards();
            UpdateOutputToggleState();
            AudioEngine engine = AudioEngine.Instance;
            return new
            {
                BroadcastEnabled = appSetting.wasapiSetting.enabled,
                BroadcastMuted = appSetting.outputSetting.wasapiMasterMuted,
                IsBroadcastRunning = engine.IsBroadcastRunning,
                BroadcastState = engine.BroadcastState.ToString(),
                DetailLevel = UiExperiencePolicy.DetailName(appSetting.uiSetting.interfaceDetailLevel),
                CardMode = BroadcastOutputPolicy.CardMode(appSetting.uiSetting.interfaceDetailLevel, appSetting.wasapiSetting.enabled).ToString(),
                CardVisible = BroadcastCard.Visibility == Visibility.Visible,
                ToggleVisible = WasapiButton.Visibility == Visibility.Visible,
                ToggleChecked = WasapiButton.IsChecked.GetValueOrDefault(),
                ToggleLabel = WasapiButtonLabel.Text,
                ContentVisible = BroadcastOutputContent.Visibility == Visibility.Visible,
                ContentOpacity = BroadcastOutputContent.Opacity,
                ContentEnabled = BroadcastOutputContent.IsEnabled,
                NotUsedVisible = BroadcastNotUsedPanel.Visibility == Visibility.Visible,
                ShortcutEnabled = WasapiButton.KeyboardAccelerators.Count > 0 && WasapiButton.KeyboardAccelerators[0].IsEnabled,
            };
        }

        private void BroadcastEnableInSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingWindow(SettingTab.Broadcast);
        }

        /// <summary>
        /// Copies the mic mute toggle's state into the menu check mark each time the overflow menu
        /// opens, so the menu never shows a stale state.
        /// </summary>
        private void SelfOverflowFlyout_Opening(object sender, object e)
        {
            SelfMuteMenuItem.IsChecked = MicMuteToggle.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Setting IsChecked in code does not raise Click, so the toggle's click handler is called
        /// directly to apply the mute.
        /// </summary>
        private void SelfMuteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MicMuteToggle.IsChecked = SelfMuteMenuItem.IsChecked;
            MicMuteToggle_Click(MicMuteToggle, e);
        }

        private void SelfMicOffsetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MicOffsetEditFlyout.ShowAt(SelfMicOffsetButton);
        }

        /// <summary>
        /// Reuses the open ASIO interval window or creates one whose Closed hook clears the field;
        /// any exception is swallowed.
        /// </summary>
        private void SelfAsioIntervalMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (asioIntervalWindow == null)
                {
                    asioIntervalWindow = new LSSS_AsioIntervalWindow();
                    WindowEventHooks.AddClosed(asioIntervalWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                    {
                        asioIntervalWindow = null;
                    }));
                }
                asioIntervalWindow.Activate();
            }
            catch (Exception)
            {
            }
        }

        private async void SelfDiagnosticsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await RunSelfDiagnosticsAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "self diagnostics (self menu) failed", ex);
                Toast.Show("自己診断を実行できませんでした", ToastLevel.Error, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// Copies the app version text to the clipboard and confirms with a toast; clipboard
        /// failures are swallowed.
        /// </summary>
        private void VersionStampButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = new DataPackage();
                package.SetText("SyncueSong ver." + LSSS_Login.GetAppVersion());
                Clipboard.SetContent(package);
                Toast.Show("バージョンをコピーしました", ToastLevel.Info, App.MainWindow, 4200);
            }
            catch (Exception)
            {
            }
        }

        private void CopyRoomNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the cloud room's name while a cloud room is active, otherwise the locally
            // configured name, with null becoming an empty string.
            string roomName = session.CloudRoom.IsActive
                ? session.CloudRoom.RoomName
                : appSetting.userSetting.roomName ?? "";
            try
            {
                var package = new DataPackage();
                package.SetText(roomName);
                Clipboard.SetContent(package);
                ShowCopyToast(CopyRoomNameToast, CopyRoomNameToastMs);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each TeachingTip gets one non-repeating timer, created on first use and cached in
        /// copyToastTimers. Every call stops and restarts that timer, so the tip closes durationMs
        /// after the last call; with 2000 ms and clicks at 0 and 1500 ms, it closes at 3500 ms.
        /// </summary>
        private void ShowCopyToast(TeachingTip tip, int durationMs)
        {
            if (!copyToastTimers.TryGetValue(tip, out DispatcherQueueTimer timer))
            {
                timer = DispatcherQueue.CreateTimer();
                timer.IsRepeating = false;
                timer.Tick += (t, _) =>
                {
                    t.Stop();
                    tip.IsOpen = false;
                };
                copyToastTimers[tip] = timer;
            }
            timer.Stop();
            timer.Interval = TimeSpan.FromMilliseconds(durationMs);
            tip.IsOpen = true;
            timer.Start();
        }

        /// <summary>
        /// Stops every cached timer and closes its tip, swallowing per-tip failures so one bad tip
        /// does not stop the rest; the timers stay cached for reuse.
        /// </summary>
        private void CloseCopyToasts()
        {
            foreach (var (tip, timer) in copyToastTimers)
            {
                timer.Stop();
                try
                {
                    tip.IsOpen = false;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Queues the work on dispatcherQueue so UI elements are touched only on that queue's
        /// thread, whatever thread raised the notice.
        /// </summary>
        private void OnAppUpdateNoticeChanged()
        {
            dispatcherQueue.TryEnqueue(ApplyAppUpdateNotice);
        }

        private void OnAuthStoreChangedForSelfIcon()
        {
            dispatcherQueue.TryEnqueue(() =>
            {
                // The member list is rebuilt only when the self card exists and its icon URL
                // differs from the auth store's avatar URL.
                if (selfCard == null || selfCard.IconUrl == session.AuthStore.AvatarUrl)
                {
                    return;
                }
                RefreshMemberList();
            });
        }

        /// <summary>
        /// The prerelease badge is refreshed before any early return, so it updates even when the
        /// InfoBar is missing or held.
        /// </summary>
        private void ApplyAppUpdateNotice()
        {
            ApplyPrereleaseBadge();
            CloudApiClient.AppVersionInfo info = AppUpdateNotice.Result;
            if (UpdateInfoBar == null)
            {
                return;
            }
            // While revertStatusOnUpdateBar is set, the bar is left as it is; UpdateInfoBar_Closed
            // clears the flag.
            if (revertStatusOnUpdateBar)
            {
                return;
            }
            if (info == null)
            {
                UpdateInfoBar.IsOpen = false;
                UpdateInfoBar.Visibility = Visibility.Collapsed;
                return;
            }
            UpdateInfoBar.Title = AppUpdateNotice.BuildTitle(info);
            UpdateInfoBar.Message = AppUpdateNotice.BuildMessage(info);
            // A required update shows as a warning and an optional one as informational.
            UpdateInfoBar.Severity = info.UpdateRequired ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
            UpdateDownloadButton.Content = AppUpdateNotice.BuildActionLabel(info);
            // The action button appears when an automatic update is possible or a download URL
            // exists; otherwise there is nothing for it to do.
            UpdateDownloadButton.Visibility = AppUpdateNotice.CanAutoUpdate(info) || !string.IsNullOrEmpty(info.DownloadUrl)
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateInfoBar.Visibility = Visibility.Visible;
            UpdateInfoBar.IsOpen = true;
        }

        private void UpdateInfoBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            sender.Visibility = Visibility.Collapsed;
            revertStatusOnUpdateBar = false;
        }

        /// <summary>
        /// Without auto-update support, the button just opens the download page. Otherwise it
        /// checks for a block, asks for confirmation, and runs the update, shutting the app down if
        /// the update started. Progress text from both async steps is written into the InfoBar
        /// message.
        /// </summary>
        private async void UpdateDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            CloudApiClient.AppVersionInfo info = AppUpdateNotice.Result;
            if (info == null)
            {
                return;
            }
            if (!AppUpdateNotice.CanAutoUpdate(info))
            {
                AppUpdateNotice.OpenDownloadPage(info.DownloadUrl);
                return;
            }
            try
            {
                // The button is disabled only while the block check runs; the finally re-enables
                // it even if the check throws.
                UpdateDownloadButton.IsEnabled = false;
                bool blocked;
                try
                {
                    blocked = await AppUpdateNotice.IsBlockedAsync(text =>
                    {
                        if (UpdateInfoBar != null)
                        {
                            UpdateInfoBar.Message = text;
                        }
                    }, null);
                }
                finally
                {
                    UpdateDownloadButton.IsEnabled = true;
                }
                if (blocked)
                {
                    return;
                }
                var dialog = new ContentDialog
                {
                    Title = "v" + info.LatestVersion + " に更新します",
                    Content = "ダウンロードのあとアプリをいったん終了し、更新が終わると自動で起動し直します。\nいまのルームからは退出します。",
                    PrimaryButtonText = "更新する",
                    CloseButtonText = "あとで",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot,
                };
                // Any answer other than the primary button cancels; an exception during the check
                // or the dialog also ends the flow quietly.
                if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            // The button stays disabled during the update attempt and is re-enabled only if the
            // update did not start.
            UpdateDownloadButton.IsEnabled = false;
            bool started = await AppUpdateNotice.TryRunUpdateAsync(text =>
            {
                if (UpdateInfoBar != null)
                {
                    UpdateInfoBar.Message = text;
                }
            });
            if (started)
            {
                AppUpdateNotice.ShutdownForUpdate();
            }
            else
            {
                UpdateDownloadButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reuses the open debug window or creates one whose Closed hook clears the field.
        /// </summary>
        private void DebugButton_Click(object sender, RoutedEventArgs e)
        {
            if (debugWindow == null)
            {
                debugWindow = new LSSS_Debug();
                WindowEventHooks.AddClosed(debugWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                {
                    debugWindow = null;
                }));
            }
            debugWindow.Activate();
        }

        private async void ShortcutHelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ShowShortcutHelpAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "shortcut help failed", ex);
            }
        }

        /// <summary>
        /// Builds a two-column grid with one row per shortcut: the key column is sized Auto and the
        /// description column takes the remaining width and wraps.
        /// </summary>
        private async Task ShowShortcutHelpAsync()
        {
            var panel = new StackPanel { Spacing = 6, MinWidth = 320 };
            panel.Children.Add(new TextBlock
            {
                Text = "ルーム画面では次のキーが使えます (修飾キーは不要)。",
                TextWrapping = TextWrapping.Wrap,
            });
            (string Key, string Description)[] shortcuts =
            {
                ("M", "自分のマイクをミュート / 解除"),
                ("E", "自分のマイクのリバーブ (ECHO) の ON / OFF"),
                ("V", "送信 (相手に届く音) の ON / OFF"),
                ("B", "BGM プレイヤーを開く"),
                ("O", "配信のミュート / 解除 (出力は止めずに無音を流す)"),
                ("R", "録音の開始 / 停止"),
            };
            var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int row = 0; row < shortcuts.Length; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var keyText = new TextBlock { Text = shortcuts[row].Key, FontWeight = FontWeights.SemiBold };
                Grid.SetRow(keyText, row);
                var descriptionText = new TextBlock { Text = shortcuts[row].Description, TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(descriptionText, row);
                Grid.SetColumn(descriptionText, 1);
                grid.Children.Add(keyText);
                grid.Children.Add(descriptionText);
            }
            panel.Children.Add(grid);
            panel.Children.Add(new TextBlock
            {
                Text = "文字入力中とダイアログ表示中は、これらのキーは通常の入力として扱われます。",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            var dialog = new ContentDialog
            {
                Title = "キー操作",
                Content = panel,
                CloseButtonText = "閉じる",
                XamlRoot = XamlRoot,
            };
            await DialogHost.ShowAsync(dialog);
        }

        /// <summary>
        /// Builds a selectable text summary of version, build time, update channel and OS, plus the
        /// service build summary. A build time of DateTime.MinValue is shown as unknown, and the
        /// latest stable version line is added only for prerelease builds.
        /// </summary>
        private async Task ShowVersionInfoAsync()
        {
            string version = LSSS_Login.GetAppVersion();
            DateTime buildTime = LSSS_Login.GetBuildDateTime();
            string buildText = buildTime == DateTime.MinValue ? "不明" : buildTime.ToString("yyyy-MM-dd HH:mm");
            bool isPrerelease = AppUpdateNotice.IsPrerelease;
            string channel = AppUpdateNotice.IsBetaChannel ? "先行版 (beta)" : "安定版 (stable)";
            string stableLine = isPrerelease ? "\n安定版の最新: v" + AppUpdateNotice.StableLatestVersion : "";
            string body = $"SyncueSong ver.{version}{(isPrerelease ? " (先行版)" : "")}\nBuild: {buildText}\n受け取る版: {channel}{stableLine}\nOS: {Environment.OSVersion.VersionString}"
                + FormatServiceBuildSummary("\n");
            var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
            panel.Children.Add(new TextBlock
            {
                Text = body,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
            });
            var copyButton = new Button { Content = "コピー" };
            // The copy button copies the same body text shown in the dialog and changes its own
            // label on success; failures are swallowed.
            copyButton.Click += (_, _) =>
            {
                try
                {
                    var package = new DataPackage();
                    package.SetText(body);
                    Clipboard.SetContent(package);
                    copyButton.Content = "コピーしました";
                }
                catch (Exception)
                {
                }
            };
            panel.Children.Add(copyButton);
            var dialog = new ContentDialog
            {
                Title = "バージョン情報",
                Content = panel,
                CloseButtonText = "閉じる",
                XamlRoot = XamlRoot,
            };
            await DialogHost.ShowAsync(dialog);
        }

        /// <summary>
        /// Unlike EnsurePlayerWindow, this checks only for null and relies entirely on the Closed
        /// hook to clear the cached sound pad window.
        /// </summary>
        private LSSS_SfxPad EnsureSfxPadWindow()
        {
            if (sfxPadWindow == null)
            {
                sfxPadWindow = new LSSS_SfxPad();
                WindowEventHooks.AddClosed(sfxPadWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                {
                    sfxPadWindow = null;
                }));
            }
            return sfxPadWindow;
        }

        private void SoundPadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSfxPadWindow().Activate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reuses the open metronome window or creates one whose Closed hook clears the field; any
        /// exception is swallowed.
        /// </summary>
        private void MetronomeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (metronomeWindow == null)
                {
                    metronomeWindow = new LSSS_Metronome();
                    WindowEventHooks.AddClosed(metronomeWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                    {
                        metronomeWindow = null;
                    }));
                }
                metronomeWindow.Activate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keys mapped to a hold pad start holding that pad, unless focus is in a typing target, in
        /// which case the key is left as normal input. Other keys go to TryTrigger and are marked
        /// handled only when it reports a trigger.
        /// </summary>
        private void RoomRoot_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            int padIndex = SfxKeyboard.HoldPadIndexFor(e.Key);
            if (padIndex >= 0)
            {
                if (SfxKeyboard.IsTypingTarget(XamlRoot))
                {
                    return;
                }
                e.Handled = true;
                SfxKeyboard.BeginHold(padIndex);
                return;
            }
            if (SfxKeyboard.TryTrigger(XamlRoot, e.Key))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releasing a hold-pad key always ends that pad's hold and is marked handled, without the
        /// typing-target check that KeyDown performs.
        /// </summary>
        private void RoomRoot_KeyUp(object sender, KeyRoutedEventArgs e)
        {
            int padIndex = SfxKeyboard.HoldPadIndexFor(e.Key);
            if (padIndex < 0)
            {
                return;
            }
            e.Handled = true;
            SfxKeyboard.EndHold(padIndex);
        }

        /// <summary>
        /// Reuses the open ruler window or creates one whose Closed hook clears the field; any
        /// exception is swallowed.
        /// </summary>
        private void RulerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (rulerWindow == null)
                {
                    rulerWindow = new LSSS_Ruler();
                    WindowEventHooks.AddClosed(rulerWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                    {
                        rulerWindow = null;
                    }));
                }
                rulerWindow.Activate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reuses the open sync monitor window or creates one whose Closed hook clears the field.
        /// </summary>
        private void SyncMonButton_Click(object sender, RoutedEventArgs e)
        {
            if (syncMonitorWindow == null)
            {
                syncMonitorWindow = new LSSS_SyncMonitor();
                WindowEventHooks.AddClosed(syncMonitorWindow, new TypedEventHandler<object, WindowEventArgs>((s, a) =>
                {
                    syncMonitorWindow = null;
                }));
            }
            syncMonitorWindow.Activate();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingWindow();
        }

        /// <summary>
        /// A null tab lets the launcher pick its default tab; the apply handler is rebuilt on every
        /// call.
        /// </summary>
        internal void OpenSettingWindow(SettingTab? tab = null)
        {
            SettingsWindowLauncher.Open(this, tab, BuildSettingApplyHandler());
        }

        /// <summary>
        /// Returns the callback the settings window calls with a change summary. isApplyingSettings
        /// makes any call that arrives while one is still applying return at once.
        /// </summary>
        private Action<LSSS_Setting.ChangeSummary> BuildSettingApplyHandler()
        {
            return summary =>
            {
                if (isApplyingSettings)
                {
                    return;
                }
                isApplyingSettings = true;
                try
                {
                    string blockReason = null;
                    bool restartRequested = summary.MonitorRestartRequired || summary.BroadcastRestartRequired;
                    // Because of the short-circuit, CanRestartRoles is asked only when a restart
                    // was requested, and blockReason stays null otherwise. The policy turns
                    // restart needs, restart permission, WASAPI state and RTMP mode into a plan.
                    SettingApplyPlan plan = RoomScreenPolicy.PlanSettingApply(
                        summary.MonitorRestartRequired,
                        summary.BroadcastRestartRequired,
                        !restartRequested || AudioEngine.Instance.CanRestartRoles(out blockReason),
                        appSetting.wasapiSetting.enabled,
                        IsBroadcastRtmp);
                    // A blocked plan shows the reason and restarts nothing, but the mic offset and
                    // channel radios below are still refreshed.
                    if (plan.Blocked)
                    {
                        ShowRestartBlockedDialogAsync(blockReason ?? "").Forget("LSSS_Room.ShowRestartBlockedDialog");
                    }
                    else
                    {
                        if (plan.RestartMonitor)
                        {
                            AudioEngine.Instance.StopMonitor();
                            StartAsio();
                        }
                        if (plan.RestartBroadcast)
                        {
                            AudioEngine.Instance.StopBroadcast();
                            // After a broadcast restart the output is started again only when the
                            // plan says so, and an RTMP reminder may follow.
                            if (plan.StartBroadcast)
                            {
                                AudioEngine.Instance.StartBroadcast(true);
                            }
                            if (plan.RtmpEnterReminder)
                            {
                                ShowRtmpEnterReminderSoon();
                            }
                        }
                    }
                    // The mic offset box is written under isInitializingUi, so handlers that check
                    // the flag ignore this programmatic change.
                    isInitializingUi = true;
                    try
                    {
                        MicOffsetMsBoxMain.Value = appSetting.sessionSetting.micOffsetMs;
                    }
                    finally
                    {
                        isInitializingUi = false;
                    }
                    UpdateMicOffsetDisplay();
                    UpdateSendChannelsLabel();
                }
                finally
                {
                    isApplyingSettings = false;
                }
            };
        }

        private void LeaveButton_Click(object sender, RoutedEventArgs e)
        {
            LeaveFromUiAsync("button").Forget("LSSS_Room.LeaveButton");
        }

        /// <summary>
        /// Asks for confirmation first and re-checks roomTeardownStarted after the dialog, since
        /// teardown may have begun while it was open. Any failure is logged and shown as a toast.
        /// </summary>
        private async Task LeaveFromUiAsync(string via)
        {
            try
            {
                if (!await ConfirmLeaveRoomAsync())
                {
                    return;
                }
                if (roomTeardownStarted)
                {
                    return;
                }
                LeaveAndNavigateToLogin(false, via, null);
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "leave button failed", ex);
                Toast.Show("退室の処理でエラーが発生しました", ToastLevel.Error, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// Opens or activates the lyrics window when auto-open is requested; exceptions are
        /// swallowed.
        /// </summary>
        private void OnLyricsAutoOpenRequested()
        {
            try
            {
                LSSS_Player.EnsureLyricsWindow().Activate();
            }
            catch (Exception)
            {
            }
        }
    }
}
