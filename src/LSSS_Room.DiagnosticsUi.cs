/*
 * Handles the room page's diagnostics UI: it shows incoming remote-diagnostics requests and grants
 * per-room consent, keeps a warning badge on the Tools button up to date, and runs either a local
 * self-diagnosis or a link diagnosis against a named member into one shared panel. The badge check
 * collects and analyses on a thread-pool task, then returns its counts to the UI thread through
 * dispatcherQueue. A running flag and a generation number decide whether a check may start and
 * whether its result is still current. Self and remote runs share the panel controls and the last*
 * result fields, and each run clears them first so only its own results remain.
 */
using System;
using System.Threading.Tasks;
using PribeZa.Mcp;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// 他メンバーからリモート診断のリクエストが来たことを、UI スレッドで通知欄に出す。
    /// </summary>
    private void OnRemoteDiagnosticsRequestReceived(RemoteDiagnosticsRequestNotice notice)
    {
        // The result of TryEnqueue is not checked, so a notice the queue refuses is never shown.
        dispatcherQueue.TryEnqueue(() => ShowRemoteDiagnosticsRequestNotice(notice));
    }

    private void ShowRemoteDiagnosticsRequestNotice(RemoteDiagnosticsRequestNotice notice)
    {
        // Stored so the Allow button later knows which room and requester to grant.
        lastRemoteDiagnosticsRequestNotice = notice;
        RemoteDiagnosticsRequestPanel.Visibility = Visibility.Visible;
        if (notice.Allowed)
        {
            RemoteDiagnosticsRequestText.Text = notice.Requester + " からリモート診断のリクエストがありました。現在は許可済みなので応答しました。";
            RemoteDiagnosticsAllowButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            // 許可リストに入っていない相手だけ、このルームの間だけ許可できる
            RemoteDiagnosticsRequestText.Text = notice.Requester + " からリモート診断のリクエストがありました。許可しますか？";
            RemoteDiagnosticsAllowButton.Visibility = Visibility.Visible;
        }
    }

    private void RemoteDiagnosticsAllowButton_Click(object sender, RoutedEventArgs e)
    {
        var n = lastRemoteDiagnosticsRequestNotice;
        RemoteDiagnosticsAllowButton.Visibility = Visibility.Collapsed; // 二度押しで多重許可にしない
        // A notice with no RequesterKey cannot be granted; the button is hidden anyway and the
        // text stays as it was.
        if (n is null || string.IsNullOrEmpty(n.RequesterKey)) return;
        // このルームの間だけ許可し、次回のリクエストから応答する。
        RemoteDiagnosticsConsent.Grant(n.RoomName, n.RequesterKey);
        RemoteDiagnosticsRequestText.Text = "このルームにいる間だけ、" + n.Requester + " からのリモート診断を許可しました。次回のリクエストから応答します。";
    }

    private void RemoteDiagnosticsRequestCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing only hides the panel; the stored notice stays until the next request replaces
        // it.
        RemoteDiagnosticsRequestPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 指定したメンバーとの通信状態を診断して、診断パネルに出す。
    /// </summary>
    public async Task DiagnoseRemoteLinkAsync(string memberName)
    {
        // RunRemoteDiagnosticsAsync writes its own failures into the panel, so this catch only
        // sees errors thrown outside that inner try, such as during panel setup.
        try { await RunRemoteDiagnosticsAsync(memberName); }
        catch (Exception ex)
        {
            AppLog.Error("Room", "remote link diagnosis failed", ex);
            Toast.Show("相手の診断を実行できませんでした", ToastLevel.Error, App.MainWindow);
        }
    }

    private void UpdateDiagnosticsUploadButtonEnabled()
    {
        // ログインしていないとアップロードできない
        RemoteDiagnosticsUploadButton.IsEnabled = !string.IsNullOrEmpty(SessionManager.Instance.AuthStore.Jwt);
    }

    /// <summary>
    /// 警告バッジの定期検査。診断の収集は別スレッドで走らせ、検査中はスキップする
    /// (結果だけ dispatcher に戻して印を描く)。
    /// </summary>
    private void DiagBadgeTimer_Tick(object sender, object e) => StartDiagBadgeCheck(false);

    /// <summary>
    /// With force set, the running guard is bypassed and a new check may start while an older one
    /// is still running; the generation number keeps the older result from being applied.
    /// </summary>
    private void StartDiagBadgeCheck(bool force = false)
    {
        if (diagBadgeCheckRunning && !force) return;
        diagBadgeCheckRunning = true;
        int generation = ++diagBadgeGeneration;  // 新しい検査が始まったら、古い結果を捨てるための番号
        System.Threading.Tasks.Task.Run(() =>
        {
            int errors = 0;
            int warnings = 0;
            string? headline = null;
            try
            {
                // The badge check uses Collect(false), while the self-diagnosis run uses
                // Collect(true).
                var local = LocalDiagnosticsCollector.Collect(false);
                var diagnosis = LocalDiagnosticsAnalyzer.Analyze(local, null, null);
                foreach (var finding in diagnosis.Findings)
                {
                    // Findings that the notice policy excludes count neither toward the totals nor
                    // toward the headline.
                    if (!DiagnosisNoticePolicy.CountsForWarningBadge(finding.Severity, finding.Code)) continue;
                    if (string.Equals(finding.Severity, "error", StringComparison.Ordinal))
                    {
                        // The first error replaces any warning headline, because errors is still
                        // zero when it arrives; for warning W1, error E1, then warning W2, the
                        // headline ends as E1 with 1 error and 2 warnings.
                        if (errors == 0) headline = finding.Title;
                        errors++;
                    }
                    else if (string.Equals(finding.Severity, "warning", StringComparison.Ordinal))
                    {
                        // A warning sets the headline only while no error or warning has been
                        // counted, so it holds the first warning's title.
                        if (errors == 0 && warnings == 0) headline = finding.Title;
                        warnings++;
                    }
                }
            }
            catch (Exception) { errors = 0; warnings = 0; headline = null; }
            // The flag is cleared inside the queued callback so it stays set until the result has
            // been applied on the UI thread.
            if (!dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    // A check that a newer one has overtaken still clears the flag but does not
                    // touch the badge.
                    if (generation == diagBadgeGeneration)
                        ApplyDiagnosticsWarningBadge(errors, warnings, headline);
                }
                finally { diagBadgeCheckRunning = false; }
            }))
            {
                // キュー投入に失敗した検査では、完了通知が来ないので、ここで解放する
                diagBadgeCheckRunning = false;
            }
        }).Forget("LSSS_Room.DiagBadgeCheck");
    }

    /// <summary>
    /// 上り帯域の見積りが変わったとき (UI スレッド以外から飛んでくる)。
    /// 待たずにバッジ検査を即スケジュールする (検査側には並行ガードがある)。
    /// </summary>
    private void OnUpstreamEstimateChanged(double kbps, int remotePeers, PeerCapacity.UpstreamLevel level)
    {
        try
        {
            // Marshals to the UI thread before starting the forced check, because
            // StartDiagBadgeCheck reads and writes fields that the UI thread also uses.
            dispatcherQueue.TryEnqueue(() =>
            {
                try { StartDiagBadgeCheck(force: true); }
                catch (Exception ex) { AppLog.Warn("Room", "上り帯域の警告の更新に失敗", ex); }
            });
        }
        catch (Exception ex) { AppLog.Warn("Room", "上り帯域の見積りの通知を受け取れませんでした", ex); }
    }

    private void ApplyDiagnosticsWarningBadge(int errors, int warnings, string? headline)
    {
        // Returns quietly if the badge or button elements are not available.
        if (DiagnosticsWarningBadge is null || ToolsButton is null) return;
        int total = errors + warnings;
        // The signature is empty when there is nothing to show, and otherwise looks like
        // "1/2/title", so a change in any count or in the headline redraws the badge.
        string signature = total == 0 ? "" : $"{errors}/{warnings}/{headline}";
        // An unchanged signature means the badge, tooltip and automation name already match, so
        // nothing is rewritten.
        if (string.Equals(signature, lastDiagBadgeSignature, StringComparison.Ordinal)) return;
        lastDiagBadgeSignature = signature;
        if (total == 0)
        {
            DiagnosticsWarningBadge.Visibility = Visibility.Collapsed;
            ToolTipService.SetToolTip(ToolsButton, "計測・診断・ワールドなどの道具");
            AutomationProperties.SetName(ToolsButton, "ツール");
            return;
        }
        DiagnosticsWarningBadge.Visibility = Visibility.Visible;
        // Any error turns the badge to the danger brush; warnings alone use the warning brush.
        DiagnosticsWarningBadge.Background = errors > 0 ? ThemeBrushes.Follow("DangerFillBrush") : ThemeBrushes.Follow("BadgeWarningBackgroundBrush");
        DiagnosticsWarningBadge.Foreground = ThemeBrushes.Follow("BadgeForegroundBrush");
        string statusText = $"{(errors > 0 ? "問題" : "警告")} {total}件: {headline}\n" +
                            "右上の印を押すか、ツール →「自己診断」で詳しく見られます";
        ToolTipService.SetToolTip(ToolsButton, statusText);
        // The automation name carries the same count as the tooltip, so screen readers hear the
        // status without the tooltip.
        AutomationProperties.SetName(ToolsButton, $"ツール ({(errors > 0 ? "問題" : "警告")} {total}件)");
    }

    private async void DiagnosticsWarningBadge_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        e.Handled = true; // 下にあるボタンの Flyout を開かない
        // This handler is async void, so the catch keeps an exception from escaping the event
        // handler.
        try { await RunSelfDiagnosticsAsync(); }
        catch (Exception ex)
        {
            AppLog.Error("Room", "diagnostics from badge tap failed", ex);
            Toast.Show("自己診断を実行できませんでした", ToastLevel.Error, App.MainWindow);
        }
    }

    private async Task RunSelfDiagnosticsAsync()
    {
        // 相手に問い合わせない、こちら側だけの診断。実行中は重ねて走らせない。
        if (selfDiagnosticsRunning) return;
        selfDiagnosticsRunning = true;
        // Self mode shows Reset and Refresh, but Refresh stays disabled until the finally block
        // re-enables it.
        RemoteDiagnosticsPanel.Visibility = Visibility.Visible;
        RemoteDiagnosticsProgress.IsActive = true;
        RemoteDiagnosticsProgress.Visibility = Visibility.Visible;
        RemoteDiagnosticsResetButton.Visibility = Visibility.Visible;
        RemoteDiagnosticsRefreshButton.Visibility = Visibility.Visible;
        RemoteDiagnosticsRefreshButton.IsEnabled = false;
        UpdateDiagnosticsUploadButtonEnabled();
        // Clearing the findings and every last* result first means a failed run leaves no earlier
        // results to export or display.
        RemoteDiagnosisFindings.Clear();
        RemoteDiagnosticsTitleText.Text = "自己診断";
        RemoteDiagnosticsSummaryText.Text = "取得中...";
        RemoteDiagnosticsSummaryText.ClearValue(TextBlock.ForegroundProperty);
        RemoteDiagnosticsDetailsText.Text = "";
        ClearDiagnosticsNextAction();
        lastRemoteDiagnosticsMode = "自己診断";
        lastRemoteDiagnosticsResult = null;
        lastLinkDiagnosisResult = null;
        lastLocalDiagnosisResult = null;
        try
        {
            var local = LocalDiagnosticsCollector.Collect(true);

            // VST 使用中のときだけ 10 秒間計測して、前後の状態を比べる。
            VstDiagnosticsTestResult? vstRun = null;
            if (LocalDiagnosticsAnalyzer.IsVstActive(local))
            {
                const double durationSeconds = 10.0;
                RemoteDiagnosticsSummaryText.Text = $"VST 診断中... 0/{(int)durationSeconds} 秒";
                RemoteDiagnosticsDetailsText.Text = "VST 入力、VST 戻り出力、送受信品質を 10 秒間計測しています。";
                // Awaiting one-second delays keeps the UI responsive while the countdown text
                // updates; the selfDiagnosticsRunning flag blocks a second run in the meantime.
                for (int i = 1; i <= (int)durationSeconds; i++)
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    RemoteDiagnosticsSummaryText.Text = $"VST 診断中... {i}/{(int)durationSeconds} 秒";
                }
                // The snapshot taken after the wait replaces local, so the final analysis uses the
                // later state, and vstRun holds the before/after comparison.
                var afterFresh = LocalDiagnosticsCollector.Collect(true);
                vstRun = LocalDiagnosticsAnalyzer.BuildVstTestResult(local, afterFresh, durationSeconds);
                local = afterFresh;
            }

            // Only the last 300 seconds of history are passed to the analyzer.
            const int historyWindowSeconds = 300;
            var history = DiagnosticsHistory.Instance.Query(null, historyWindowSeconds);
            // vstRun is still null here when VST was not active.
            var result = LocalDiagnosticsAnalyzer.Analyze(local, history, vstRun);
            lastLocalDiagnosisResult = result;
            ShowSelfDiagnosisResult(result);
        }
        catch (Exception ex)
        {
            // Errors go into the panel instead of propagating, so the caller's catch is not
            // reached from here.
            RemoteDiagnosticsSummaryText.Text = "自己診断を実行できませんでした";
            RemoteDiagnosticsDetailsText.Text = ex.Message;
        }
        finally
        {
            RemoteDiagnosticsProgress.IsActive = false;
            RemoteDiagnosticsProgress.Visibility = Visibility.Collapsed;
            RemoteDiagnosticsRefreshButton.IsEnabled = true;
            selfDiagnosticsRunning = false;
        }
    }

    /// <summary>
    /// Remote mode hides Reset and Refresh, which self mode shows, and unlike self mode it has no
    /// re-entrancy flag.
    /// </summary>
    private async Task RunRemoteDiagnosticsAsync(string memberName)
    {
        RemoteDiagnosticsPanel.Visibility = Visibility.Visible;
        RemoteDiagnosticsProgress.IsActive = true;
        RemoteDiagnosticsProgress.Visibility = Visibility.Visible;
        RemoteDiagnosticsResetButton.Visibility = Visibility.Collapsed;
        RemoteDiagnosticsRefreshButton.Visibility = Visibility.Collapsed;
        UpdateDiagnosticsUploadButtonEnabled();
        RemoteDiagnosisFindings.Clear();
        RemoteDiagnosticsTitleText.Text = "通信状態 - " + memberName;
        RemoteDiagnosticsSummaryText.Text = "取得中...";
        RemoteDiagnosticsSummaryText.ClearValue(TextBlock.ForegroundProperty);
        RemoteDiagnosticsDetailsText.Text = "";
        ClearDiagnosticsNextAction();
        lastRemoteDiagnosticsMode = "通信状態";
        lastRemoteDiagnosticsResult = null;
        lastLinkDiagnosisResult = null;
        lastLocalDiagnosisResult = null;

        try
        {
            var local = LocalDiagnosticsCollector.Collect(true);
            var result = await RemoteDiagnosticsAgent.Instance.InspectMemberAsync(memberName, 5000, 1, true, 120);
            // The same value of 120 is passed both to the inspection and to the analyzer.
            var diagnosis = LinkDiagnosticsAnalyzer.Analyze(memberName, local, result, 120);
            // The results are stored only after the inspection and the analysis both succeed; on
            // failure they stay null from the reset above.
            lastRemoteDiagnosticsResult = result;
            lastLinkDiagnosisResult = diagnosis;
            ShowDiagnosisResult(diagnosis);
        }
        catch (Exception ex)
        {
            RemoteDiagnosticsSummaryText.Text = "診断を実行できませんでした";
            RemoteDiagnosticsDetailsText.Text = ex.Message;
        }
        finally
        {
            RemoteDiagnosticsProgress.IsActive = false;
            RemoteDiagnosticsProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowRemoteSnapshotResult(string memberName, RemoteDiagnosticsResult result)
    {
        RemoteDiagnosisFindings.Clear();
        // A reply that was not received, or that has no snapshot, fills only the summary and the
        // attempt/error line, with "-" when there is no error text.
        if (!result.Received || result.Snapshot is null)
        {
            RemoteDiagnosticsSummaryText.Text = FormatRemoteError(result);
            RemoteDiagnosticsDetailsText.Text = $"attempt={result.AttemptCount}, error={result.Error ?? "-"}";
            return;
        }

        var a = result.Snapshot.Audio;
        var rt = result.Snapshot.Runtime;
        RemoteDiagnosticsSummaryText.Text = $"相手側: {FormatRuntime(rt)}";
        RemoteDiagnosticsDetailsText.Text = $"音声={a.InputMode} / {a.AsioDevice}, " +
                                            $"ASIO={FormatSamplesMs(a.ObservedAsioBufferSamples, a.ObservedAsioBufferMs)}, " +
                                            $"ASIO処理={FormatAsioCallbackRecentShort(a.ObservedAsioCallbackRecent10Sec, false)}, " +
                                            $"設定バッファ={FormatSamplesMs(a.ConfiguredBufferSettings.JitterBufferSamples, a.ConfiguredBufferSettings.JitterBufferMs)}, " +
                                            $"マスター音量=ASIO {FormatVolume(a.AsioMasterVolume, a.AsioMasterVolumeDb)} / WASAPI {FormatVolume(a.WasapiMasterVolume, a.WasapiMasterVolumeDb)}, " +
                                            $"AutoTune={(a.ConfiguredBufferSettings.AutoTuneJitter ? "ON" : "OFF")}, " +
                                            $"WASAPI={(a.ConfiguredWasapiSettings.Enabled ? "ON" : "OFF")} {a.ConfiguredWasapiSettings.DriverBufferMs}ms/{a.ConfiguredWasapiSettings.AppBufferMs}ms, " +
                                            $"VST={FormatVstBridgeShort(result.Snapshot.VstBridge)}";

        RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
        {
            Severity = "info",
            Title = memberName + " の実行環境",
            Detail = FormatRuntimeDetails(rt),
            SuggestedAction = $"リモート診断許可={(result.Snapshot.Network.RemoteDiagnosticsAllowed ? "ON" : "OFF")}",
        });
        RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
        {
            Severity = "info",
            Title = memberName + " の回線",
            Detail = result.Snapshot.Network.ConnectionSummary ?? "不明 (相手のアプリが古い版)",
            SuggestedAction = "相手が通信に使っているネットワークアダプタの種類です。",
        });
        RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
        {
            Severity = "info",
            Title = memberName + " のバージョン",
            Detail = FormatVersionDetails(rt),
            SuggestedAction = "相手側のアプリ表示バージョン、ファイルバージョン、実行ファイル更新時刻です。",
        });
        RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
        {
            Severity = "info",
            Title = memberName + " の音声設定",
            Detail = $"入力={a.InputMode}, ASIO起動={a.AsioRunning}, SampleRate={a.SampleRate}, " +
                     $"PlayCh={a.PlayChannels}, MicCh={a.MicChannels}, SendCh={a.SendMixerChannels}, " +
                     $"{FormatAsioCallbackDetails(a)}, " +
                     $"Master=ASIO {FormatVolume(a.AsioMasterVolume, a.AsioMasterVolumeDb)} / WASAPI {FormatVolume(a.WasapiMasterVolume, a.WasapiMasterVolumeDb)}",
            SuggestedAction = $"送信={(a.SendVoiceEnabled ? "ON" : "OFF")}, ローカル再生={(a.LocalPlaybackEnabled ? "ON" : "OFF")}, FEC={(a.FecEnabled ? "ON" : "OFF")}, ボイチェン={LocalDiagnosticsAnalyzer.FormatVoiceChangerShort(result.Snapshot.VoiceChanger)}",
        });
        // The voice-changer row appears only when it is enabled in the remote settings.
        if (result.Snapshot.VoiceChanger.EnabledInSettings)
        {
            RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
            {
                Severity = "info",
                Title = memberName + " のボイスチェンジャー",
                Detail = LocalDiagnosticsAnalyzer.FormatVoiceChangerConfig(result.Snapshot.VoiceChanger),
                SuggestedAction = LocalDiagnosticsAnalyzer.FormatVoiceChangerCounters(result.Snapshot.VoiceChanger),
            });
        }
        // The VST row appears when the input mode is VST, in any letter case, or when any bridge
        // session exists.
        if (a.InputMode.Equals("VST", StringComparison.OrdinalIgnoreCase) || result.Snapshot.VstBridge.SessionCount > 0)
        {
            RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
            {
                Severity = "info",
                Title = memberName + " の VST Bridge",
                Detail = FormatVstBridgeDetails(result.Snapshot.VstBridge),
                SuggestedAction = "VST→アプリは送信入力、アプリ→VSTは相手音声の戻りです。fill が高い場合は片側が読み出せていない可能性があります。",
            });
        }
    }

    private void ShowDiagnosisResult(LinkDiagnosisResult diagnosis)
    {
        // Rows are added in a fixed order: problems, notices, version, quality, the remaining info
        // findings, then VST.
        RemoteDiagnosisFindings.Clear();
        ApplyFindingsSummary(diagnosis.Findings);
        // Without a remote result rt is null, and the formatters receive null members.
        var rt = diagnosis.RemoteResult?.Snapshot;
        RemoteDiagnosticsDetailsText.Text = $"相手側: {FormatRuntime(rt?.Runtime)}, " +
                                            $"音声={FormatAudioShort(rt?.Audio)}, " +
                                            $"VST={FormatVstBridgeShort(rt?.VstBridge)}, " +
                                            $"受信 こちら={(diagnosis.LocalPeer?.IsReceivingAudio ?? false ? "OK" : "-")} / 相手側={(diagnosis.RemotePeer?.IsReceivingAudio ?? false ? "OK" : "-")}";
        AddDiagnosisFindings(ProblemFindings(diagnosis.Findings));
        AddDiagnosisFindings(NoticeFindings(diagnosis.Findings));
        var versionInfo = FormatDiagnosisVersionSummary(diagnosis);
        // Each summary row is added only when its formatter returns non-blank text.
        if (!string.IsNullOrWhiteSpace(versionInfo))
        {
            RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
            {
                Severity = "info",
                Title = "バージョン",
                Detail = versionInfo,
                SuggestedAction = "こちら側と相手側のアプリバージョンとビルド日付です。",
            });
        }
        var qualitySummary = FormatDiagnosisQualitySummary(diagnosis);
        if (!string.IsNullOrWhiteSpace(qualitySummary))
        {
            RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
            {
                Severity = "info",
                Title = "通信品質",
                Detail = qualitySummary,
                SuggestedAction = "UnderrunRate は音切れ、SeqSkipRate はパケット欠落の目安です。",
            });
        }
        AddDiagnosisFindings(InfoFindings(diagnosis.Findings));
        var vstSummary = FormatDiagnosisVstSummary(diagnosis);
        if (!string.IsNullOrWhiteSpace(vstSummary))
        {
            RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel
            {
                Severity = "info",
                Title = "VST Bridge",
                Detail = vstSummary,
                SuggestedAction = "VST→アプリは送信入力、アプリ→VSTは相手音声の戻りです。fill が高い場合は片側が読み出せていない可能性があります。",
            });
        }
    }
}
