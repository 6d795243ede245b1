/*
 * Fills the room page's diagnostics panel from a local diagnosis result and handles its reset,
 * refresh, copy, upload and status-report actions. ShowSelfDiagnosisResult clears the shared
 * RemoteDiagnosisFindings list and refreshes the summary line. It then appends rows in a fixed
 * order: problem findings, notice findings, environment rows from the snapshot, info findings,
 * then ASIO, watchdog and VST rows. Three filters split findings by the severity strings "error",
 * "warning" and "info". Copying builds the text lazily and writes it to the clipboard. Uploading
 * re-runs the diagnosis, checks for a login token, asks for confirmation with an optional comment,
 * and shows a progress dialog while it sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PribeZa.Mcp;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa {
    public sealed partial class LSSS_Room : Page {
        /// <summary>
        /// Rebuilds the whole findings list on every call, and the order of the Add calls below is
        /// the order the rows appear on screen.
        /// </summary>
        void ShowSelfDiagnosisResult(LocalDiagnosisResult diagnosis) {
            // Clearing first stops a refresh from stacking a second copy of every row under the
            // old ones.
            RemoteDiagnosisFindings.Clear();
            ApplyFindingsSummary(diagnosis.Findings);

            // The relax button is shown only when at least one receive-warn observation exists,
            // and is collapsed otherwise.
            ReceiveWarnRelaxButton.Visibility = diagnosis.ReceiveWarnObservations.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            var snap = diagnosis.Snapshot;
            // カウンターは「リセットした時刻以降」の積み上がりだけを数える。
            var resetAt = DiagnosticsResetBaseline.ResetAt;
            // With no reset recorded the details text is emptied, so a note from an earlier reset
            // does not linger.
            RemoteDiagnosticsDetailsText.Text = resetAt.HasValue
                ? $"{resetAt.Value:HH:mm:ss} にリセットしました。回数はそれ以降に増えたぶんです"
                  + " (直近の窓で見る項目とデバイスの状態はリセットの影響を受けません)。"
                : "";
            // Problems come first, ordered from error down by severity rank, and notices follow
            // them.
            AddDiagnosisFindings(ProblemFindings(diagnosis.Findings));
            AddDiagnosisFindings(NoticeFindings(diagnosis.Findings));
            // Without a snapshot, only the findings themselves are listed and every environment,
            // device, ASIO, watchdog and VST row is skipped.
            if (snap != null) {
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "実行環境",
                    Detail = FormatRuntimeDetails(snap.Runtime),
                    SuggestedAction = $"リモート診断許可={(snap.Network.RemoteDiagnosticsAllowed ? "ON" : "OFF")}",
                });
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "バージョン",
                    Detail = FormatVersionShort(snap.Runtime),
                    SuggestedAction = "アプリバージョンとビルド日付です。",
                });
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "回線",
                    Detail = snap.Network.ConnectionSummary ?? "不明",
                    SuggestedAction = "通信に使っているネットワークアダプタの種類です。音が途切れやすいときは有線 LAN がおすすめです。",
                });
                // The configured buffer settings supply the receive buffer, PLC and AutoTune parts
                // of the audio row.
                var buffer = snap.Audio.ConfiguredBufferSettings;
                // The detail is one comma-separated line, and each boolean setting is rendered as
                // ON or OFF.
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "音声設定",
                    Detail =
                        $"入力={snap.Audio.InputMode} ({snap.Audio.AsioDevice}), "
                        + $"ASIO起動={snap.Audio.AsioRunning}, SampleRate={snap.Audio.SampleRate}, "
                        + $"ASIOバッファ={FormatSamplesMs(snap.Audio.ObservedAsioBufferSamples, snap.Audio.ObservedAsioBufferMs)}, "
                        + $"受信バッファ={FormatSamplesMs(buffer.JitterBufferSamples, buffer.JitterBufferMs)}, "
                        + $"PLC={(buffer.UnderrunRepair ? "ON" : "OFF")}, AutoTune={(buffer.AutoTuneJitter ? "ON" : "OFF")}, "
                        + $"WASAPI={(snap.Audio.ConfiguredWasapiSettings.Enabled ? "ON" : "OFF")} "
                        + $"{snap.Audio.ConfiguredWasapiSettings.DriverBufferMs}ms/{snap.Audio.ConfiguredWasapiSettings.AppBufferMs}ms, "
                        + $"Master=ASIO {FormatVolume(snap.Audio.AsioMasterVolume, snap.Audio.AsioMasterVolumeDb)} / WASAPI {FormatVolume(snap.Audio.WasapiMasterVolume, snap.Audio.WasapiMasterVolumeDb)}",
                    SuggestedAction =
                        $"送信={(snap.Audio.SendVoiceEnabled ? "ON" : "OFF")}, "
                        + $"ミュート={(snap.Audio.MicMuted ? "ON" : "OFF")}, "
                        + $"ローカル再生={(snap.Audio.LocalPlaybackEnabled ? "ON" : "OFF")}, "
                        + $"FEC={(snap.Audio.FecEnabled ? "ON" : "OFF")}, "
                        + $"ボイチェン={LocalDiagnosticsAnalyzer.FormatVoiceChangerShort(snap.VoiceChanger)}, "
                        + $"VST={FormatVstBridgeShort(snap.VstBridge)}",
                });
                // 実際に開いたデバイス (不在時の既定デバイスへのフォールバック含む) と、解決方法。
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "実際に開いたデバイス",
                    Detail =
                        $"モニター ({(string.IsNullOrEmpty(snap.Audio.MonitorBackendDisplay) ? snap.Audio.MonitorBackendKind : snap.Audio.MonitorBackendDisplay)}) 出力/入力={snap.Audio.MonitorOpenedDevice ?? "-"} "
                        + $"[{snap.Audio.MonitorOpenedDeviceHow ?? "-"}], "
                        + $"配信 ({(string.IsNullOrEmpty(snap.Audio.BroadcastBackendDisplay) ? snap.Audio.BroadcastBackendKind : snap.Audio.BroadcastBackendDisplay)})={snap.Audio.BroadcastOpenedDevice ?? "-"} "
                        + $"[{snap.Audio.BroadcastOpenedDeviceHow ?? "-"}]",
                    SuggestedAction = "[] は解決方法です。id/name=設定どおり、default=設定デバイスが見つからず OS 既定で起動しています。",
                });
            }
            // Info findings go after the environment rows, so device facts sit between the
            // problems and the lower-priority findings.
            AddDiagnosisFindings(InfoFindings(diagnosis.Findings));
            if (snap != null) {
                // Both the title and the help text switch on AsioStatsFromNativePump, because the
                // avg/max figures then describe the C# pump rather than the callback itself.
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = snap.Audio.AsioStatsFromNativePump ? "ASIO 処理状況 (計測は C# ポンプ)" : "ASIO 処理状況",
                    Detail = FormatAsioCallbackDisplaySummary(snap.Audio, snap.NativeAudioCore),
                    SuggestedAction = snap.Audio.AsioStatsFromNativePump
                        ? "avg/max は C# ポンプの処理時間 (直近60秒)。ASIO callback 自身が締切を破ったときは「ネイティブ callback が締切を超えた…」の項が別に出ます (出ていなければ超過なし)。" +
                          "フル統計は「詳細をコピー」のレポートに含まれます。"
                        : "avg/max は callback 処理時間、miss は周期超過回数 (直近60秒)。" +
                          "フル統計は「詳細をコピー」のレポートに含まれます。",
                });
                // A watchdog that is not running turns this row into a warning, while the
                // allocation hint depends only on whether detailed allocation diagnostics are
                // enabled.
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = snap.StallWatchdog.Running ? "info" : "warning",
                    Title = "GC・ストール監視",
                    Detail = LocalDiagnosticsAnalyzer.FormatWatchdogSummary(snap.StallWatchdog, snap.CapturedAtUnixMs),
                    SuggestedAction = snap.StallWatchdog.DetailedAllocationDiagnosticsEnabled
                        ? "詳細allocation計測中です。通常運用へ戻す場合はアプリを再起動してください。"
                        : "GC停止と重大ストールは常時計測、詳細allocation／フェーズ計測は明示測定時だけ有効になります。",
                });
                // The VST rows appear when the input mode is VST, compared without regard to case,
                // or when any bridge session exists. For example, input "vst" with zero sessions
                // still shows them.
                if (snap.Audio.InputMode.Equals("VST", StringComparison.OrdinalIgnoreCase)
                    || snap.VstBridge.SessionCount > 0) {
                    RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                        Severity = "info",
                        Title = "VST Bridge",
                        Detail = FormatVstBridgeDetails(snap.VstBridge),
                        SuggestedAction =
                            "VST→アプリは送信入力、アプリ→VSTは相手音声の戻りです。fill が高い場合は片側が読み出せていない可能性があります。",
                    });
                    // The Dry Through row is added only inside the VST block, so it never appears
                    // on its own.
                    if (snap.VstBridge.SelfMonitorSuppressedByDryThrough) {
                        RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                            Severity = "info",
                            Title = "VST の Dry Through が ON です",
                            Detail =
                                "DAW が自分の声をそのまま鳴らしているので、DAW へ返す音から自分の声を外しています。"
                                + "外さないと、生の声と少し遅れた声が重なって二重に聞こえます。",
                            SuggestedAction =
                                "自分の声にアプリのエフェクト (リバーブなど) を掛けて聞きたいときは、プラグインの Dry Through を OFF にしてください。",
                        });
                    }
                }
            }
            // The 10-second test summary does not depend on the snapshot and is added only when
            // the formatter returns non-blank text.
            var vstTestSummary = FormatVstTestSummary(diagnosis.VstTest);
            if (!string.IsNullOrWhiteSpace(vstTestSummary)) {
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = "info",
                    Title = "VST 10秒テスト",
                    Detail = vstTestSummary,
                    SuggestedAction =
                        "VST→アプリは入力、アプリ→VSTは戻り出力です。" +
                        "通信品質は UnderrunRate と SeqSkipRate を 10 秒 window で見ています。",
                });
            }
        }

        /// <summary>
        /// Keeps findings the policy counts as problems and sorts them by rank, highest first.
        /// OrderByDescending is stable, so warning A, error B, warning C comes out as B, A, C. The
        /// query is lazy and runs again each time it is enumerated.
        /// </summary>
        static IEnumerable<LinkDiagnosisFinding> ProblemFindings(IEnumerable<LinkDiagnosisFinding> findings) =>
            findings.Where(f => DiagnosisNoticePolicy.IsProblem(f.Severity, f.Code))
                .OrderByDescending(f => DiagnosisSeverityRank(f.Severity));

        /// <summary>
        /// Only error or warning findings can be notices, and the policy then decides by code
        /// alone.
        /// </summary>
        static IEnumerable<LinkDiagnosisFinding> NoticeFindings(IEnumerable<LinkDiagnosisFinding> findings) =>
            findings.Where(f => f.Severity is "error" or "warning" && DiagnosisNoticePolicy.IsNotice(f.Code));

        /// <summary>
        /// Anything that is not error or warning counts as info, including unknown or null
        /// severities. An error or warning that the policy treats as neither a problem nor a notice
        /// appears in none of the three lists.
        /// </summary>
        static IEnumerable<LinkDiagnosisFinding> InfoFindings(IEnumerable<LinkDiagnosisFinding> findings) =>
            findings.Where(f => f.Severity is not ("error" or "warning"));

        /// <summary>
        /// Unknown severities rank 0, below info, so they sort last among problems.
        /// </summary>
        static int DiagnosisSeverityRank(string severity) => severity switch {
            "error" => 3,
            "warning" => 2,
            "info" => 1,
            _ => 0,
        };

        /// <summary>
        /// Copies severity, title, detail and suggested action unchanged into a row view model,
        /// keeping the order of the input.
        /// </summary>
        void AddDiagnosisFindings(IEnumerable<LinkDiagnosisFinding> findings) {
            foreach (var finding in findings) {
                RemoteDiagnosisFindings.Add(new RemoteDiagnosisFindingViewModel {
                    Severity = finding.Severity,
                    Title = finding.Title,
                    Detail = finding.Detail,
                    SuggestedAction = finding.SuggestedAction,
                });
            }
        }

        /// <summary>
        /// Problems are materialized once so that the count and the title list come from the same
        /// enumeration.
        /// </summary>
        void ApplyFindingsSummary(List<LinkDiagnosisFinding> findings) {
            var problems = ProblemFindings(findings).ToList();
            ShowDiagnosticsNotices(NoticeFindings(findings).ToList());
            ShowDiagnosticsNextAction(problems);
            // ClearValue drops the local brush so the summary goes back to the default foreground
            // after an earlier red or orange result.
            if (problems.Count == 0) {
                RemoteDiagnosticsSummaryText.Text = "問題は見つかりませんでした";
                RemoteDiagnosticsSummaryText.ClearValue(TextBlock.ForegroundProperty);
            } else {
                // One error is enough for the stronger wording and the Danger brush. For example,
                // one error plus one warning gives "問題が 2 件" followed by both titles joined with "
                // / ".
                var hasError = problems.Any(f => f.Severity == "error");
                RemoteDiagnosticsSummaryText.Text = hasError
                    ? $"問題が {problems.Count} 件見つかりました: {string.Join(" / ", problems.Select(f => f.Title))}"
                    : $"気になる点が {problems.Count} 件あります: {string.Join(" / ", problems.Select(f => f.Title))}";
                RemoteDiagnosticsSummaryText.Foreground = hasError
                    ? ThemeBrushes.Danger
                    : ThemeBrushes.Warning;
            }
        }

        void RemoteDiagnosticsCloseButton_Click(object sender, RoutedEventArgs e) {
            // Stops the progress ring and hides the panel.
            RemoteDiagnosticsProgress.IsActive = false;
            RemoteDiagnosticsPanel.Visibility = Visibility.Collapsed;
        }

        // 警告カウンターをリセットし、直後に診断し直す。
        async void RemoteDiagnosticsResetButton_Click(object sender, RoutedEventArgs e) {
            try {
                // The baseline is reset before the re-run so that the new counters count only from
                // this moment. Clearing the badge signature makes the next badge check treat its
                // result as new.
                DiagnosticsResetBaseline.Reset();
                lastDiagBadgeSignature = null;
                await RunSelfDiagnosticsAsync();
                // The badge check restarts only after the re-run has finished, so it sees the
                // post-reset counters.
                StartDiagBadgeCheck(true);
            } catch (Exception ex) {
                AppLog.Error("Room", "diagnostics warning reset failed", ex);
                Toast.Show("警告のリセットに失敗しました", ToastLevel.Error, App.MainWindow);
            }
        }

        async void RemoteDiagnosticsRefreshButton_Click(object sender, RoutedEventArgs e) {
            // Re-runs the diagnosis, which shows its result through the panel again.
            await RunSelfDiagnosticsAsync();
        }

        async void RemoteDiagnosticsCopySummaryButton_Click(object sender, RoutedEventArgs e) {
            // The builder is passed as a delegate so that a failure while building the text is
            // caught inside CopyDiagnosticsTextAsync.
            await CopyDiagnosticsTextAsync(() => BuildRemoteDiagnosticsSummaryCopyText());
        }

        async void RemoteDiagnosticsCopyDetailButton_Click(object sender, RoutedEventArgs e) {
            await CopyDiagnosticsTextAsync(() => BuildRemoteDiagnosticsMarkdownReport());
        }

        /// <summary>
        /// Building the text and writing the clipboard are caught separately, so the error dialog
        /// can say which of the two steps failed.
        /// </summary>
        async Task CopyDiagnosticsTextAsync(Func<string> build) {
            string text;
            try {
                text = build();
            } catch (Exception ex) {
                // 失敗は画面と Trace の両方に出す。
                System.Diagnostics.Trace.WriteLine($"[DiagCopy] report build failed: {ex}");
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "コピーできませんでした", "診断レポートの生成に失敗しました: " + ex.Message);
                return;
            }

            try {
                // The text is wrapped in a DataPackage because the clipboard takes its content as
                // a package.
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
                // 成功時は通知を出さない。
            } catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine($"[DiagCopy] clipboard failed: {ex}");
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "コピーできませんでした", "クリップボードに書き込めませんでした: " + ex.Message);
            }
        }

        async void RemoteDiagnosticsUploadButton_Click(object sender, RoutedEventArgs e) {
            // 未処理例外を async void から逃がすとアプリが落ちるため包む。
            try {
                // The upload button skips the re-run and the login check that ReportStatusAsync
                // adds.
                await UploadDiagnosticsReportAsync("診断結果のアップロード");
            } catch (Exception ex) {
                AppLog.Error("Room", "diagnostics upload failed", ex);
                Toast.Show("診断結果をアップロードできませんでした", ToastLevel.Error, App.MainWindow);
            }
        }

        // 動作状況を報告する (設定メニュー → 動作状況を報告する)。
        async void ReportStatusMenuItem_Click(object sender, RoutedEventArgs e) {
            try {
                // Uses the same dialog title as the upload button, but goes through the re-run and
                // the login check first.
                await ReportStatusAsync("診断結果のアップロード");
            } catch (Exception ex) {
                AppLog.Error("Room", "report status failed", ex);
                Toast.Show("動作状況を報告できませんでした", ToastLevel.Error, App.MainWindow);
            }
        }

        // 診断ダイアログの API/RabbitHole ビルド識別子。取れていなければ未取得と明記する。
        static string FormatServiceBuildSummary(string prefix = "") {
            // The prefix is put only before the first line. For example, prefix "- " gives "- API
            // Build: x\nRabbitHole: y", and a missing service info object reports both values as
            // 未取得.
            var info = AppUpdateNotice.ServiceInfo;
            if (info == null) {
                return $"{prefix}API: 未取得\nRabbitHole: 未取得";
            }
            // Blank or whitespace build IDs are shown as 未取得, just like a missing service info
            // object.
            var api = string.IsNullOrWhiteSpace(info.ApiBuildId) ? "未取得" : info.ApiBuildId;
            var rh = string.IsNullOrWhiteSpace(info.RabbitHoleVersion) ? "未取得" : info.RabbitHoleVersion;
            return $"{prefix}API Build: {api}\nRabbitHole: {rh}";
        }

        // ルームのメタデータ変更 — WS スレッドから来たイベントなので Dispatcher に渡して UI スレッドで触る。
        void OnRoomMetadataChanged(RabbitHoleV2Client.RoomMetadataInfo metadata) {
            // The UI refresh is queued on the page's dispatcher queue, and the return value of
            // TryEnqueue is not checked.
            dispatcherQueue.TryEnqueue(() => {
                RefreshCloudRoomHeader();
                // The world controller is told about a change only when the metadata marks the
                // world as changed.
                if (metadata.WorldChanged) {
                    WorldController.Instance.OnRoomWorldSelectionChanged(metadata.WorldId);
                }
            });
        }

        async Task ReportStatusAsync(string dialogTitle) {
            // 診断し直してから報告する。
            await RunSelfDiagnosticsAsync();
            // The token is checked after the re-run, so the screen shows fresh results even when
            // the report cannot be sent.
            if (string.IsNullOrEmpty(SessionManager.Instance.AuthStore.Jwt)) {
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot,
                    "報告できません",
                    "動作状況の報告にはログインが必要です。設定のアカウントからログインしてから、もう一度お試しください。\n診断の結果は画面に表示されているので、「詳細をコピー」で内容を取り出すことはできます。");
                return;
            }
            // The same dialog title is passed on to the confirmation dialog.
            await UploadDiagnosticsReportAsync(dialogTitle);
        }

        async Task UploadDiagnosticsReportAsync(string dialogTitle) {
            System.Diagnostics.Trace.WriteLine("[DiagUpload] clicked");
            string payload;
            try {
                // Building the report is the first step that can fail. On failure nothing is
                // trimmed, confirmed or sent.
                payload = BuildRemoteDiagnosticsMarkdownReport(true);
            } catch (Exception ex) {
                // 診断の採取や Markdown 整形の失敗は握りつぶさず、アップロードせず失敗を出す。
                System.Diagnostics.Trace.WriteLine($"[DiagUpload] report build failed: {ex}");
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "アップロードできませんでした", "診断レポートの生成に失敗しました: " + ex.Message);
                return;
            }
            System.Diagnostics.Trace.WriteLine($"[DiagUpload] report built: {payload.Length} chars");
            // The raw length is kept so that trimming by FitUploadPayload can be detected and
            // logged.
            var rawLength = payload.Length;
            payload = FitUploadPayload(payload);
            if (payload.Length != rawLength) {
                // 刈り込んだことを Trace に残す。
                System.Diagnostics.Trace.WriteLine($"[DiagUpload] trimmed: {rawLength} -> {payload.Length} chars");
            }

            // 送信時に一言コメントを添えられる。
            var commentBox = new TextBox {
                Header = "何が起きたか (任意、500 文字まで)",
                PlaceholderText = "例: BGM 再生中に相手の声が途切れた",
                MaxLength = 500,
                AcceptsReturn = true,
                Height = 88,
                TextWrapping = TextWrapping.Wrap,
            };
            // The size shown is the length after trimming, which is the amount actually sent.
            var confirmPanel = new StackPanel {
                Spacing = 10,
                MinWidth = 380,
                Children = {
                    new TextBlock {
                        Text = "表示中の診断レポートが SyncueSong のサーバーに送信されます。\n"
                            + "直近24時間のクラッシュログがある場合は、その内容も含まれます。\n"
                            + "招待URL、認証情報、パスワード、メールアドレス、PC名などは送信前に自動で伏せます。\n"
                            + "送信内容 (実行環境・通信状態など) はサポート目的にのみ使用されます。",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    commentBox,
                    new TextBlock {
                        Text = $"送信サイズ: {payload.Length:N0} 文字",
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    },
                },
            };
            // Primary is the default button, so pressing Enter confirms the send.
            var confirm = new ContentDialog {
                Title = dialogTitle,
                Content = confirmPanel,
                PrimaryButtonText = "送信",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            // Any result other than Primary, such as Cancel or a light dismiss, ends the method
            // without sending.
            var confirmResult = await DialogHost.ShowAsync(confirm);
            System.Diagnostics.Trace.WriteLine($"[DiagUpload] confirm result: {confirmResult}");
            if (confirmResult != ContentDialogResult.Primary) {
                return;
            }

            // 送信中は進捗ダイアログを出す (確定押下で送信中の表示がないと無反応に見えるため)。
            var progressPanel = new StackPanel {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = {
                    new ProgressRing { IsActive = true, Width = 36, Height = 36 },
                    new TextBlock { Text = "診断結果を送信しています..." },
                },
            };
            var progress = new ContentDialog {
                Title = "アップロード中",
                Content = progressPanel,
                XamlRoot = XamlRoot,
            };
            // The progress dialog is shown without awaiting it. Every branch below closes it
            // before showing its own dialog, so the progress dialog is gone before the result or
            // error appears.
            var pending = DialogHost.Show(progress);
            System.Diagnostics.Trace.WriteLine($"[DiagUpload] start: {payload.Length} chars, room={(session.CloudRoom.IsActive ? session.CloudRoom.RoomId : "-")}");
            try {
                // Room context is sent only while a cloud room is active, and is null otherwise.
                var roomCtx = session.CloudRoom.IsActive ? session.CloudRoom.RoomId : null;
                // Only the user's comment is sanitized here, just before sending.
                var comment = DiagnosticsPrivacy.Sanitize(commentBox.Text);
                var result = await session.CloudApi.UploadDiagnosticsAsync(payload, roomCtx, comment);
                pending.Close();
                System.Diagnostics.Trace.WriteLine($"[DiagUpload] ok: {result.Id}");
                // The done dialog receives the ID returned by the server.
                await ShowDiagnosticsUploadDoneDialogAsync(result.Id);
            } catch (CloudApiException ex) {
                pending.Close();
                System.Diagnostics.Trace.WriteLine($"[DiagUpload] api error: status={ex.StatusCode} code={ex.ErrorCode} {ex}");
                // too_large は上限超過の専用文面にする。
                var message = ex.ErrorCode == "too_large"
                    ? "診断結果が大きすぎるため送信できませんでした。"
                    : CloudAccountUi.DescribeApiError(ex);
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "アップロードできませんでした", message);
            } catch (Exception ex) {
                pending.Close();
                System.Diagnostics.Trace.WriteLine($"[DiagUpload] failed: {ex}");
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "アップロードできませんでした", ex.Message);
            }
        }
    }
}
