/*
 * LSSS_Setting is a settings window with two jobs: running account actions (Google linking,
 * renaming, deletion) and showing live audio buffer state read from AudioEngine, the native core
 * and the session. ExternalSyncTimer_Tick drives the periodic refresh. RefreshBufferStatus first
 * calls RefreshNativeKeepStatus, which fills nativeEffectiveBufferSamples, nativePeerBufferSamples
 * and the measured* fields that the rest of the refresh then reads. Output text is compared
 * against the snapshot of saved values to flag changes not yet applied. The async void account
 * handlers catch every exception, logging it and showing a toast or dialog.
 */
#nullable disable
namespace PribeZa
{
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Media.Animation;
    using Microsoft.UI.Xaml.Navigation;
    using Microsoft.UI.Text;
    using System;
    using System.Numerics;
    using global::Windows.Devices.Enumeration;
    using global::Windows.Graphics;
    using global::WinRT.Interop;
    using NAudio.CoreAudioApi;

    public sealed partial class LSSS_Setting : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>自分の SNS と連携する。</summary>
        async void AccountLinkSnsButton_Click(object sender, RoutedEventArgs e)
        {
            // The outer try catches everything because an async void handler has no caller that
            // could receive an exception.
            try
            {
                // Disabled while the link flow is awaited, so a second click cannot start another
                // flow on top of the first.
                AccountLinkSnsButton.IsEnabled = false;
                try
                {
                    // The account display is refreshed only when RunGoogleLinkAsync returns true;
                    // a false result leaves it as it was.
                    if (await CloudAccountUi.RunGoogleLinkAsync(Content.XamlRoot))
                    {
                        RefreshAccountUi();
                    }
                }
                finally
                {
                    // 済んだら押せなくしておく。まだゲストのままなら押せるように戻す。
                    if (SessionManager.Instance.AuthStore.AuthType == "guest")
                    {
                        // This runs after success and after an exception alike, so a failed or
                        // abandoned link still gives the button back as long as the auth type is
                        // still "guest".
                        AccountLinkSnsButton.IsEnabled = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level only, with no toast.
                AppLog.Info("Setting", "link sns failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Setting", "link sns failed", ex);
                // Any other failure is logged with the exception and shown to the user as an error
                // toast carrying its message.
                Toast.Show($"Google と連携できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }
        /// <summary>
        /// Delegates to SettingsValuePolicy.PlanLabel with no extra handling.
        /// </summary>
        private static string PlanLabel(string plan) => SettingsValuePolicy.PlanLabel(plan);

        /// <summary>お名前を変更する。失敗したら理由を見せる。</summary>
        async void AccountChangeNameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A true result from the dialog means the name changed, so only then is the
                // account display redrawn.
                if (await CloudAccountUi.ShowChangeNameDialogAsync(Content.XamlRoot))
                {
                    RefreshAccountUi();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged; other exceptions fall to the next catch and become
                // an error toast.
                AppLog.Info("Setting", "change name failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Setting", "change name failed", ex);
                Toast.Show($"名前を変更できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        /// <summary>
        /// アカウントを削除する。確認を挟み、成功したらアカウント表示を更新する。
        /// </summary>
        async void AccountDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The XamlRoot is read once so the confirmation, info and error dialogs all attach
                // to the same root.
                var xamlRoot = Content.XamlRoot;
                var confirm = new ContentDialog
                {
                    Title = "アカウントの削除",
                    Content = "アカウントを削除します。よろしいですか？\n\n" +
                              "・ルームの作成・参加ができなくなります\n" +
                              "・30 日以内であれば、次回起動時に復旧できます\n" +
                              "・30 日を過ぎるとデータは完全に削除されます",
                    PrimaryButtonText = "削除する",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot,
                };
                // Any result other than Primary, including closing the dialog, returns without
                // calling the API. DefaultButton is Close, so pressing Enter also cancels.
                if (await DialogHost.ShowAsync(confirm) != ContentDialogResult.Primary)
                {
                    return;
                }

                // This inner try handles only CloudApiException, which becomes an error dialog
                // with DescribeApiError text; any other exception reaches the outer catch and
                // becomes a toast.
                try
                {
                    await SessionManager.Instance.CloudApi.DeleteAccountAsync();
                    await CloudAccountUi.ShowInfoDialogAsync(xamlRoot, "退会しました",
                        "アカウントを削除しました。30 日以内に起動すると復旧できます。");
                    // The display is refreshed only after the info dialog has been closed.
                    RefreshAccountUi();
                }
                catch (CloudApiException ex)
                {
                    await CloudAccountUi.ShowErrorDialogAsync(xamlRoot, "削除に失敗しました",
                        CloudAccountUi.DescribeApiError(ex));
                }
            }
            catch (OperationCanceledException)
            {
                AppLog.Info("Setting", "delete account failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Setting", "delete account failed", ex);
                Toast.Show($"アカウントを削除できませんでした: {ex.Message}", ToastLevel.Error, this);
            }
        }

        /// <summary>
        /// Bounds come from BoxRange, which also receives the saved value. A non-null tip is
        /// appended on a new line after the box's existing tooltip; a null tip leaves the tooltip
        /// as it is.
        /// </summary>
        static void SetBufferRange(NumberBox box, double minimum, double maximum, double saved)
        {
            var (lo, hi, tip) = SettingsValuePolicy.BoxRange(minimum, maximum, saved);
            box.Minimum = lo;
            box.Maximum = hi;
            if (tip != null)
            {
                ToolTipService.SetToolTip(box, $"{ToolTipService.GetToolTip(box)}\n{tip}");
            }
        }

        /// <summary>
        /// 出力(モニター・配信)の「実際の確保量」「動作中の値」欄を更新する。
        /// 機械の取れる値だけを表示し、反映待ちは未反映と明記する。
        /// </summary>
        void RefreshOutputBufferStatus()
        {
            // The monitor text is built in layers: first a base text, then a full replacement by
            // the exclusive or shared branch, then an appended note about unapplied changes.
            var engine = AudioEngine.Instance;
            // mon is true only while the monitor runs on the WASAPI backend; when it is stopped or
            // on another backend, the "not acquired" text is shown.
            bool mon = engine.MonitorState == AudioBackendState.Running
                       && engine.MonitorBackendKind == AudioBackendKind.Wasapi;
            var monStatus = engine.MonitorStatus;
            MonitorBufferActualText.Text = mon
                ? $"実際の確保量：出力 {FormatMs(monStatus.AllocatedRenderBufferMs)} ／ 入力 {FormatMs(monStatus.AllocatedCaptureBufferMs)}"
                : "実際の確保量：未取得（WASAPIモニター停止中）";
            var monDup = default(NativeBridge.NativeAudioCoreInterop.SsWasapiDuplexDiagnostics);
            // Both branches below need a positive EffectiveSampleRate because it is used as a
            // divisor; without it, the base text stays.
            bool monDupKnown = mon && engine.TryGetMonitorWasapiDuplexDiagnostics(out monDup)
                && monStatus.EffectiveSampleRate > 0;
            // 排他・自動調整(FIFO)
            if (monDupKnown && monDup.RenderPolling != 0)
            {
                double rate = monStatus.EffectiveSampleRate;
                var (out_ms, in_ms) = SettingsValuePolicy.ExclusiveHeldMs(
                    monDup.RenderLowWaterFrames, monDup.FramesPerBlock, monDup.FifoTargetFrames, rate);
                MonitorBufferActualText.Text =
                    $"溜めている量 (排他・自動調整)：出力 約 {out_ms:0.#}ms ／ 入力 約 {in_ms:0.#}ms" +
                    $"\n確保量 (器)：出力 {FormatMs(monStatus.AllocatedRenderBufferMs)} ／ 入力 {FormatMs(monStatus.AllocatedCaptureBufferMs)}。" +
                    "排他ではこの欄の値は使いません";
            }
            // 共有
            else if (monDupKnown && !MonitorWasapiBufferUsedByPath(monDup))
            {
                // The shared branch runs only when MonitorWasapiBufferUsedByPath reports that the
                // path does not use the buffer value. The OS period is RenderPeriodFrames * 1000 /
                // rate; for example, 480 frames at 48000 Hz shows 10ms.
                double rate = monStatus.EffectiveSampleRate;
                var (out_ms, in_ms) = SettingsValuePolicy.SharedHeldMs(
                    monDup.RenderBufferFrames, monDup.FramesPerBlock, monDup.FifoTargetFrames, rate);
                MonitorBufferActualText.Text = $"溜めている量 (共有)：出力 約 {out_ms:0.#}ms ／ 入力 約 {in_ms:0.#}ms" +
                    $"（ほかに Windows のミキサーの中の分）\n確保量 (器)：出力 {FormatMs(monStatus.AllocatedRenderBufferMs)} ／ 入力 {FormatMs(monStatus.AllocatedCaptureBufferMs)}。" +
                    $"共有ではこの欄の値は使いません (OS の最小周期 {monDup.RenderPeriodFrames * 1000.0 / rate:0.#}ms で動作)";
            }
            // 「確保量 (ミリ秒)」欄は、その値が使われないと分かっているときだけ触れなくする。
            MonitorWasapiBufferMsBox.IsEnabled = IsMonitorWasapiBufferMsUsed(engine, mon) != false;
            // 動作中の値と保存値が違えば未反映と明記する。
            if (mon && snapshot.MonitorWasapiBufferMs != (int)MonitorWasapiBufferMsBox.Value)
            {
                MonitorBufferActualText.Text += "\n未反映：適用時に再始動します";
            }

            // broadcast mirrors mon: the text is filled in only while broadcast runs on the WASAPI
            // backend.
            bool broadcast = engine.IsBroadcastRunning
                             && engine.BroadcastBackendKind == AudioBackendKind.Wasapi;
            var bcStatus = engine.BroadcastStatus;
            BroadcastBufferActualText.Text = broadcast
                ? $"デバイスの実際の確保量：{FormatMs(bcStatus.AllocatedRenderBufferMs)}" +
                  $"\n予備バッファの動作中の開始目標：{(bcStatus.Native && bcStatus.EffectiveSampleRate > 0 ? FormatMs(bcStatus.QueueTargetFrames * 1000.0 / bcStatus.EffectiveSampleRate) + (engine.UsingNativeBroadcastMixer ? "" : "（C# 経路のため GC に備えて固定）") : "未取得（互換出力では使用しません）")}"
                : "実際の確保量・開始目標：未取得（WASAPI配信停止中）";
            // These ASIO cases run after the WASAPI text and overwrite it: native ASIO shows the
            // quantum in frames, and the managed fallback shows its reason.
            if (engine.IsBroadcastNativeAsio)
            {
                BroadcastBufferActualText.Text = $"ASIO（ネイティブ）：バッファ {bcStatus.RenderQuantumFrames} frames" +
                    $"\n予備バッファの動作中の開始目標：{(bcStatus.EffectiveSampleRate > 0 ? FormatMs(bcStatus.QueueTargetFrames * 1000.0 / bcStatus.EffectiveSampleRate) : "未取得")}";
            }
            else if (engine.BroadcastAsioRoute == AudioEngine.AsioBroadcastRoute.ManagedFallback)
            {
                BroadcastBufferActualText.Text = $"ASIO（C# 経路に切り替え済み）：{engine.BroadcastAsioManagedReason}";
            }
            // A difference in either of the two saved broadcast values triggers the note.
            if (broadcast && (snapshot.WasapiBufferMs != (int)WasapiBufferMsBox.Value
                              || snapshot.WasapiAppBufferMs != (int)WasapiAppBufferMsBox.Value))
            {
                BroadcastBufferActualText.Text += "\n未反映：適用時に配信出力を再始動します";
            }
            // This check does not depend on broadcast running, so the note appears whenever the
            // box holds a value below 20 or above 100.
            if (WasapiAppBufferMsBox.Value < 20 || WasapiAppBufferMsBox.Value > 100)
            {
                BroadcastBufferActualText.Text += "\n範囲外の保存値を保持中。ネイティブ出力の開始目標は20～100msに制限されます。";
            }
            // 配信入力の受信目標。
            BroadcastReceiveActualText.Text = engine.UsingNativeBroadcastMixer
                ? $"動作中の受信目標：{FormatMs(bcStatus.AppliedReceiveBufferMs)}（変更は即時反映）"
                : (engine.IsBroadcastRunning
                    ? $"動作中の受信目標：{FormatConfiguredMinAudioSendBuffer()}（C# 経路、変更は即時反映）"
                    : "配信停止中：次回の配信開始から使用します");
        }

        /// <summary>モニターの「確保量 (ミリ秒)」の値が今の経路で使われるかを返す。</summary>
        bool? IsMonitorWasapiBufferMsUsed(AudioEngine engine, bool monitorRunning)
        {
            // Only the Native route counts as asking for exclusive mode.
            bool monitorAsksExclusive = engine.MonitorWasapiRoute ==
                AudioEngine.WasapiMonitorRoute.Native;
            var monDup = default(NativeBridge.NativeAudioCoreInterop.SsWasapiDuplexDiagnostics);
            // Diagnostics are read only when the monitor is running on the Native route. Otherwise
            // monDup keeps its default field values and monDupKnown is false; both are still
            // passed on below.
            bool monDupKnown = monitorRunning && monitorAsksExclusive
                && engine.TryGetMonitorWasapiDuplexDiagnostics(out monDup);
            // Both the toggle's live state and the saved snapshot flag are handed to the policy,
            // along with three booleans derived from the diagnostics.
            return SettingsValuePolicy.MonitorWasapiBufferUsed(
                monitorRunning, monitorAsksExclusive, monDupKnown,
                MonitorWasapiExclusiveToggle.IsOn, snapshot.MonitorWasapiExclusive,
                monDup.RenderPolling != 0, monDup.RenderPath == WasapiPathLegacy, monDup.CapturePath == WasapiPathLegacy);
        }

        /// <summary>
        /// 経路の診断値から、モニターの確保量の値が使われるかを判定する。
        /// </summary>
        static bool MonitorWasapiBufferUsedByPath(
            NativeBridge.NativeAudioCoreInterop.SsWasapiDuplexDiagnostics d)
        {
            // Reduces the diagnostics to three flags (polling render, legacy render path, legacy
            // capture path) for SettingsValuePolicy.BufferUsedByPath.
            return SettingsValuePolicy.BufferUsedByPath(
                d.RenderPolling != 0, d.RenderPath == WasapiPathLegacy, d.CapturePath == WasapiPathLegacy);
        }

        void ExternalSyncTimer_Tick(object sender, object e)
        {
            // Skipped while isLoading, so a tick does not rewrite controls that are still being
            // filled. RefreshBufferStatus runs before the output refresh.
            if (isLoading) return;
            RefreshBufferStatus();
            RefreshOutputBufferStatus();
            // The panel is shown only while AudioEngine reports MonitorOnManagedForCaptureShort.
            MonitorReturnNativePanel.Visibility = AudioEngine.Instance.MonitorOnManagedForCaptureShort
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateNativeAudioCoreStatus();
            RefreshAudioRepairCounts();
            RefreshPlcWaveform();
            TickBgmReceivedStore();
        }

        /// <summary>
        /// ネイティブ経路が相手ごとに実際に保っているバッファ量を読んで表示する。
        /// 経路が止まっていれば値を捨てて null に戻し、古い値を表示し続けない。
        /// </summary>
        void RefreshNativeKeepStatus()
        {
            // Cleared before any early return, so no path leaves stale values from an earlier
            // tick.
            nativeEffectiveBufferSamples = null;
            nativePeerBufferSamples.Clear();
            if (NativeKeepStatusText == null) return;
            var core = AsioManager.InstanceOrNull?.NativeCore;
            // With no native core, the text and all three measured values are cleared and the
            // auto-tune label is updated to match.
            if (core == null)
            {
                NativeKeepStatusText.Text = "";
                measuredUnderrunRate = null;
                measuredHeadroomMs = null;
                measuredGuardMs = null;
                UpdateAutoTuneRateLabel();
                return;
            }
            // The scratch array holds 16 entries, is allocated on first use and then reused.
            // ReadPeerDiagnostics returns the count n, and only that many entries are read.
            keepDiagScratch ??= new NativeBridge.NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
            int n = core.ReadPeerDiagnostics(keepDiagScratch);
            // Falls back to 48000 when the mixer rate is not positive, because the rate divides
            // every ms value below.
            int rate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
            int peers = 0;
            int keepMax = 0;
            float receiveUnderrunRateMax = 0f;
            int headroomFrames = 0;
            int guardFrames = 0;
            var detail = new System.Text.StringBuilder();
            var rtc = SessionManager.Instance.Client;
            for (int k = 0; k < n; k++)
            {
                var d = keepDiagScratch[k];
                // Entries that are disabled, or that have non-positive keep or packet frames, are
                // skipped and not counted as peers.
                if (d.Enabled == 0 || d.KeepFrames <= 0 || d.PacketFrames <= 0) continue;
                peers++;
                if (d.AutoUnderrunPerSec > receiveUnderrunRateMax) receiveUnderrunRateMax = d.AutoUnderrunPerSec;
                // 律速は保持量が最大の相手。その相手の根拠値を表示に使う。
                if (d.KeepFrames >= keepMax)
                {
                    headroomFrames = d.AutoHeadroomFrames;
                    guardFrames = d.AutoGuardFrames;
                }
                if (d.KeepFrames > keepMax) keepMax = d.KeepFrames;
                // The label starts as "#" plus the index and is replaced by the first peer key
                // whose native index matches. Peers with the same label overwrite each other in
                // nativePeerBufferSamples.
                string label = "#" + d.Index;
                if (rtc != null)
                {
                    foreach (string key in rtc.GetNativePeerKeys())
                    {
                        if (rtc.TryGetNativePeerIndex(key, out int pi) && pi == d.Index)
                        {
                            label = key;
                            break;
                        }
                    }
                }
                nativePeerBufferSamples[label] = d.KeepFrames;
                // Frames become ms as frames * 1000 / rate; for example, 480 frames at 48000 Hz is
                // 10.0ms.
                detail.Append("\n").Append($"  {label}: {d.KeepFrames * 1000.0 / rate:F1}ms");
                // The lowering note appears only when a positive effective target sits below the
                // configured queue target.
                if (d.EffectiveTargetFrames > 0 && d.EffectiveTargetFrames < d.TargetQueueFrames)
                {
                    detail.Append($" (自動で {d.TargetQueueFrames * 1000.0 / rate:F1}ms から下げ中)");
                }
                if (d.AlignDelayFrames > 0)
                {
                    detail.Append($" (SYNC の整列 +{d.AlignDelayFrames * 1000.0 / rate:F1}ms)");
                }
            }
            // With no counted peers, the measured values return to null, so the auto-tune label
            // shows nothing measured.
            if (peers == 0)
            {
                NativeKeepStatusText.Text = SettingsValuePolicy.NativeKeepText(0, 0, rate);
                ToolTipService.SetToolTip(NativeKeepStatusText, "ネイティブ側が実際に保っている量。相手がいるときに出ます。");
                measuredUnderrunRate = null;
                measuredHeadroomMs = null;
                measuredGuardMs = null;
                UpdateAutoTuneRateLabel();
                return;
            }
            // The underrun rate is the highest across all peers, while headroom and guard come
            // from the peer with the largest keep, converted to ms.
            measuredUnderrunRate = receiveUnderrunRateMax;
            measuredHeadroomMs = headroomFrames * 1000.0 / rate;
            measuredGuardMs = guardFrames * 1000.0 / rate;
            UpdateAutoTuneRateLabel();
            nativeEffectiveBufferSamples = keepMax;
            NativeKeepStatusText.Text = SettingsValuePolicy.NativeKeepText(peers, keepMax, rate);
            ToolTipService.SetToolTip(NativeKeepStatusText,
                "ネイティブ側が実際に保っている量。" +
                "\nmax(設定値, 1 回に届く量) + 1 ブロック + SYNC の整列遅延。" +
                "\n一番大きい相手が全体の律速になります。" + detail);
        }

        void RefreshBufferStatus()
        {
            // The catch below swallows every exception from this refresh, so the timer keeps
            // running.
            try
            {
                var session = SessionManager.Instance;
                // Must run first: it sets nativeEffectiveBufferSamples, which is read a few lines
                // down.
                RefreshNativeKeepStatus();
                if (appSetting.sessionSetting.autoTuneJitter)
                {
                    // With a native core, the native keep value is shown; otherwise the value
                    // comes from the managed playback mixer.
                    var effectiveSamples = AsioManager.InstanceOrNull?.NativeCore != null
                        ? nativeEffectiveBufferSamples
                        : GetManagedEffectiveBufferSamples(session.PlaybackAudioMixer);
                    BufferStatusText.Text = FormatEffectiveBufferSize(effectiveSamples, AudioMixer.SampleRate);
                    ToolTipService.SetToolTip(BufferStatusText,
                        "実際に保持するバッファ量（相手が複数いる場合は最大値）。ASIOの下限やSYNCの整列遅延も含みます。" +
                        "\nプリセットとスライダーは設定値です。実効値は音声受信後に更新されます。");
                }
                else
                {
                    BufferStatusText.Text = "バッファサイズ: " + FormatMixerBufferTarget(session.PlaybackAudioMixer);
                    ToolTipService.SetToolTip(BufferStatusText, null);
                }
                RefreshPeerBufferOverridesStatus();
                RefreshBufferAutoPanel();
                RefreshAcceptedPeerBufferRequests();
                // When minimumPeerFeedback is on, the packet-floor warning is always hidden.
                bool minimumPeerFeedback = appSetting.sessionSetting.minimumPeerAsioBuffer;

                // 受信中のパケット長を測って下限を案内する。
                if (!minimumPeerFeedback)
                {
                    var mixer = session.PlaybackAudioMixer;
                    AudioStream sampleStream = null;
                    if (mixer != null)
                    {
                        // The first stream with a positive LastSeqCounter supplies the packet
                        // length. If there is none, packetSamples is 0.
                        foreach (var kvp in mixer.GetAllStreamsWithName())
                        {
                            if (kvp.Value.LastSeqCounter > 0) { sampleStream = kvp.Value; break; }
                        }
                    }
                    int packetSamples = sampleStream?.LastPacketSamples ?? 0;
                    int jitterBuf = appSetting.sessionSetting.jitterBufferSize;
                    bool warn = SettingsValuePolicy.WarnsPeerPacketFloor(
                        minimumPeerFeedback, packetSamples, jitterBuf);
                    if (warn)
                    {
                        PeerPacketFloorWarning.Text = SettingsValuePolicy.PeerPacketFloorWarning(jitterBuf, packetSamples, appSetting.asioSetting.sampleRate);
                        PeerPacketFloorWarning.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        PeerPacketFloorWarning.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    PeerPacketFloorWarning.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // 画面を閉じるタイミング等の取りこぼしは無視する
            }
        }

        void RefreshAcceptedPeerBufferRequests()
        {
            // The list is sorted by ordinal name so the signature does not depend on snapshot
            // order.
            var accepted = SessionManager.Instance.AcceptedPeerBufferRequests.Snapshot();
            accepted.Sort((left, right) => string.CompareOrdinal(left.RequesterName, right.RequesterName));
            int rate = AudioMixer.SampleRate;
            var signature = new System.Text.StringBuilder();
            foreach (var request in accepted)
            {
                signature.Append(request.RequesterName).Append(':')
                    .Append(request.AppliedFrames).Append(':')
                    .Append(request.AutoTune ? 1 : 0).Append('|');
            }
            string nextSignature = signature.ToString();
            // The panel is rebuilt only when name, applied frames or auto-tune flag change; a
            // change in AcceptedAtUtc alone does not trigger a rebuild.
            if (nextSignature == lastAcceptedPeerBufferSignature) return;
            lastAcceptedPeerBufferSignature = nextSignature;

            AcceptedPeerBufferRequestsPanel.Children.Clear();
            if (accepted.Count == 0)
            {
                // On an empty list, the placeholder element is put back after Children.Clear
                // removed it.
                AcceptedPeerBufferRequestsPanel.Children.Add(AcceptedPeerBufferRequestsEmptyText);
                return;
            }
            foreach (var request in accepted)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var name = new TextBlock
                {
                    Text = $"{request.RequesterName}   上限 {request.AppliedMs(rate):F1} ms" +
                           (request.AutoTune ? " (余裕があれば自動で削る)" : ""),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var time = new TextBlock
                {
                    Text = $"受け入れ {request.AcceptedAtUtc.ToLocalTime():HH:mm}",
                    FontSize = 11,
                    Foreground = ThemeBrushes.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var revert = new Button
                {
                    Content = "元に戻す",
                    Padding = new Thickness(8, 2, 8, 2),
                    MinHeight = 0,
                };
                // The name is copied into a local so each row's click handler captures its own
                // requester.
                string requester = request.RequesterName;
                revert.Click += (_, _) =>
                {
                    // The revert runs only when the main window's current page is an LSSS_Room.
                    // The refresh afterwards rebuilds the panel only if the snapshot changed.
                    if (App.MainWindow?.CurrentPage is LSSS_Room room)
                    {
                        room.RevertAcceptedPeerBufferRequest(requester);
                    }
                    RefreshAcceptedPeerBufferRequests();
                };
                Grid.SetColumn(time, 1);
                Grid.SetColumn(revert, 2);
                row.Children.Add(name);
                row.Children.Add(time);
                row.Children.Add(revert);
                AcceptedPeerBufferRequestsPanel.Children.Add(row);
            }
        }
    }
}
