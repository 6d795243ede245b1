using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation.Diagnostics;
#if WINDOWS
using NAudio.CoreAudioApi;
#endif

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor
	{
        private void UpdatePeerCorrectionTable(SessionManager session, RabbitHoleClient? client, int sr)
        {
            var connections = client?.GetConnections();
            var peers = connections?
                .Where(c => !c.IsMe && !string.IsNullOrWhiteSpace(c.UserName))
                .OrderBy(c => c.UserName, StringComparer.Ordinal)
                .ToList() ?? new System.Collections.Generic.List<ConnectionInfo>();

            var signature = String.Join("|", peers.Select(c => c.UserName));
            if (signature != lastPeerCorrectionTableSignature)
            {
                BuildPeerCorrectionTableRows(peers);
                lastPeerCorrectionTableSignature = signature;
            }

            var sessionSetting = AppSetting.Instance.sessionSetting;
            var refName = session.SyncTargetName;
            ConnectionInfo? refPeerRow = !String.IsNullOrWhiteSpace(refName)
                ? peers.FirstOrDefault(c => c.UserName == refName)
                : null;
            // 基準ピア上 2-leg: referencePeerProbeRttMs。基準ピア不在の場合は参照 RTT 成立しないので補正なし
            double refPeerProbeRttMs = refPeerRow is not null && refPeerRow.ProbeRttMs > 0
                ? Math.Max(0, refPeerRow.ProbeRttMs) + Math.Max(0, refPeerRow.MicOffsetMs)
                : 0;

            updatingPeerCorrectionTable = true;
            try
            {
                foreach (var conn in peers)
                {
                    if (!peerCorrectionRows.TryGetValue(conn.UserName, out var row)) continue;
                    bool isReferencePeer = sessionSetting.syncReferenceMode == SyncRefModePeer
                        && String.Equals(sessionSetting.syncReferencePeerName, conn.UserName, StringComparison.Ordinal);
                    double probeRttMs = conn.ProbeRttMs > 0 ? Math.Max(0, conn.ProbeRttMs) : 0;
                    double micOffsetMs = Math.Max(0, conn.MicOffsetMs);
                    double transportMs = probeRttMs + micOffsetMs;
                    double autoMs = refPeerProbeRttMs > 0
                        ? Math.Max(0, refPeerProbeRttMs - transportMs)
                        : 0;
                    // 初期値。
                    double driftMs = 0;
                    SessionManager.SyncPeerDelayInfo? syncPeerRow = null;
                    if (session.CurrentSyncPeerDelayInfo.TryGetValue(conn.UserName, out var peerRow))
                    {
                        autoMs = peerRow.WasapiAutoExtraMs;
                        driftMs = peerRow.AsioResidualMs;
                        syncPeerRow = peerRow;
                    }
                    int manualMs = sessionSetting.GetPeerDelayCorrectionMs(conn.UserName);

                    int qSampleLength;
                    double jitterMs;
                    double totalMs;
                    bool peerApplied;
                    if (NativeWaveformSource.MonitorNative && NativeWaveformSource.TryGetQueue(true, conn.UserName, out var _, out qSampleLength) && qSampleLength > 0)
                    {
                        jitterMs = SamplesToMs(qSampleLength, sr);
                        totalMs = autoMs + manualMs + jitterMs;
                    } else
                    {
                        var nativeStreamJitter = session.PlaybackAudioMixer?.GetStream(conn.UserName)?.JitterBufferSamples ?? null;
                        qSampleLength = nativeStreamJitter ?? sessionSetting.GetPeerBufferOverrideSamples(conn.UserName) ?? sessionSetting.jitterBufferSize;
                        jitterMs = SamplesToMs(qSampleLength, sr);
                        totalMs = autoMs + manualMs + jitterMs;
                    }

                    row.MemberText.Text = isReferencePeer ? $"{conn.UserName}  基準" : conn.UserName;
                    row.RttText.Text = conn.ProbeRttMs > 0 ? $"{probeRttMs:F1}" : "-";
                    row.MicText.Text = $"{conn.MicOffsetMs}";
                    UpdateArrivalCell(row.ArrivalText, syncPeerRow, isReferencePeer);
                    row.AutoText.Text = $"{autoMs:F1}";
                    row.JitterText.Text = $"{jitterMs:F1}";
                    var senderState = (App.MainWindow?.CurrentPage as LSSS_Room)?.GetPeerBufferSenderState(conn.UserName);
                    peerApplied = senderState?.IsApplied ?? false;
                    row.PeerJitterText.Text = conn.HasSplitLatency ? peerApplied ? $"✉ {conn.PeerDwellMs:F1}" : $"{conn.PeerDwellMs:F1}" : "-";

                    if (!double.IsNaN(row.ManualBox.Value) && Math.Abs(row.ManualBox.Value - manualMs) > 0.01)
                    {
                        row.ManualBox.Value = manualMs;
                    } else if (double.IsNaN(row.ManualBox.Value))
                    {
                        row.ManualBox.Value = manualMs;
                    }

                    row.TotalText.Text = $"{totalMs:F1}";
                    row.DriftText.Text = driftMs > 0.05 ? $"{driftMs:F1}" : "-";
                    if (driftMs > 0.05) row.DriftText.Foreground = ThemeBrushes.Danger;
                    else row.DriftText.ClearValue(TextBlock.ForegroundProperty);
                }
            } finally
            {
                updatingPeerCorrectionTable = false;
            }
        }

        // 「到着」セルの表示と、その根拠の説明。
        // 「実測」と「推定」は別物として出す
        // (推定を実測のふりで出さない）
        private static void UpdateArrivalCell(TextBlock cell, SessionManager.SyncPeerDelayInfo? info, bool isReferencePeer)
        {
            if (info is null || info.ArrivalSource == SyncArrivalSource.Unmeasured)
            {
                cell.Text = "-";
                cell.ClearValue(TextBlock.ForegroundProperty);
                ToolTipService.SetToolTip(cell, "到着時刻を測れていません (整列の対象外)");
                return;
            }

            var sourceLabel = info.ArrivalSource switch
            {
                SyncArrivalSource.Reported => "実測",
                SyncArrivalSource.Direct => "実測",
                SyncArrivalSource.Mesh => "推定",
                SyncArrivalSource.MeshRough => "概算",
                SyncArrivalSource.Mismatch => "不一致",
                SyncArrivalSource.Legacy => "旧式",
                _ => "?"
            };
            cell.Text = $"{info.ArrivalMs:F0} {sourceLabel}";
            if (info.ArrivalSource == SyncArrivalSource.Mismatch) cell.Foreground = ThemeBrushes.Warning;
            else cell.ClearValue(TextBlock.ForegroundProperty);

            var legs = isReferencePeer
                ? $"基準ピア → 自分  {Fmt(info.PeerToSelfOneWayMs)} ms"
                : info.RefToPeerOneWayMs >= 0
                    ? $"基準 → {info.UserName}  {Fmt(info.RefToPeerOneWayMs)} ms\n" +
                      $"🎤 {info.UserName}  {Fmt(info.ArrivalMs - info.RefToPeerOneWayMs - Math.Max(0, info.PeerToSelfOneWayMs))} ms\n" +
                      $"{info.UserName} → 自分  {Fmt(info.PeerToSelfOneWayMs)} ms"
                    : $"{info.UserName} → 自分の往復から推定";
            var note = info.ArrivalSource switch
            {
                SyncArrivalSource.Mismatch => "\n\n※ このメンバーは別の基準に合わせています。値は推定です",
                SyncArrivalSource.Legacy => "\n\n※ ピア間の遅延情報がないため「自分が音源」の旧式で代用しています",
                SyncArrivalSource.Mesh => "\n\n※ ピア同士のリンクはメッシュレポート由来 (数秒古いことがあります)",
                SyncArrivalSource.MeshRough => "\n\n※ 概算です。基準とこのメンバーの間は ping (ネットワークだけの往復) しか測れていないため、音声の受け渡しにかかる時間を他のリンクから見積もって足しています。実際より短めに出ることがあります",
                _ => ""
            };
            ToolTipService.SetToolTip(
                cell,
                $"到着 {info.ArrivalMs:F1} ms\n{legs}{note}" + DescribeFollowLag(info));
        }

        // 「BGM を声と分けて揃える」設定のとき、各メンバーの補正量がどう決まるかを説明する行。
        internal static string DescribeFollowLag(SessionManager.SyncPeerDelayInfo info)
        {
            if (!info.FollowSeparate)
            {
                // 声と揃えている相手の声の到着を知らないときは、声が何 ms 遅れるか分からない
                // （揃えている相手と繋がっていない・古い版）。
                // 声は本人の耳・波形で鳴っているのに BGM を早めたふりはしない。
                if (!info.FollowIntent) return "";
                if (info.VoiceLagMs < 0 || info.MonitorFollowLagMs < 0.5) return "";
                return $"\n\n♪ {info.UserName} の BGM を追従したら声と分けるので、耳の揃え先に声の遅れ {info.VoiceLagMs:F0} ms を前もって入れています"
                     + "\n  (追従を始めると BGM と声を分けて揃えます。それまでは BGM の位置で揃え、声はその分遅れて聴こえます)";
            }

            if (info.VoiceLagMs < 0)
            {
                // 声を分けて揃えることにしたが、その相手から声の到着申告が来ていない様子
                // （揃えている相手と繋がっていない・古い版）。
                // BGM もそれ以上遅らせず、声は 0 な扱いでそのまま動く。
                return $"\n\n♪ {info.UserName} の BGM を声と分けて揃えています。声の遅れ (λ) の申告が無い・前提の外なので、BGM に余分な遅れは掛けていません";
            }

            var source = info.VoiceLagSource switch
            {
                BgmFollowVoiceLagSource.Measured => "測定",
                BgmFollowVoiceLagSource.MicOffset => "相手のマイク遅延",
                _ => "申告"
            };
            var shortfall = info.MonitorFollowShortfallMs >= 0.5
                ? $"\n  受信バッファに収まらず掛けられない分 {info.MonitorFollowShortfallMs:F0} ms (BGM がその分早く聴こえます)"
                : "";
            var taken = info.NativeMonitorLagTakenMs >= 0
                ? $"\n  耳で今分けている遅れ {info.NativeMonitorLagTakenMs:F0} ms"
                : "\n  耳はまだ分けていません (次の曲・シーク・ループの頭から分けます)";
            if (!info.BroadcastSeparateSupported)
            {
                taken += "\n  配信・録音出力は分けず、声も BGM と同じ遅れで揃えています" +
                         "\n  (モニター側のマルチトラック録音では BGM を track_bgm_{名前}.wav に分けます)";
            }
            else
            {
                taken += info.NativeBroadcastLagTakenMs >= 0
                    ? $"\n  配信・録音出力で今分けている遅れ {info.NativeBroadcastLagTakenMs:F0} ms"
                    : "\n  配信・録音出力はまだ分けていません (次の曲・シーク・ループの頭から分けます)";
            }
            return $"\n\n♪ {info.UserName} の BGM を声と分けて揃えています"
                 + $"\n  声は BGM より {info.VoiceLagMs:F0} ms 遅れて届きます ({source})"
                 + $"\n  BGM の到着 {info.FollowArrivalMs:F0} ms・声の到着 {info.ArrivalMs:F0} ms"
                 + $"\n  BGM に足す遅れ: 耳 +{info.AppliedMonitorFollowLagMs:F0} ms (目標 {info.MonitorFollowLagMs:F0})"
                 + $" / 配信・録音 +{info.AppliedBroadcastFollowLagMs:F0} ms (目標 {info.BroadcastFollowLagMs:F0})"
                 + taken + shortfall;
        }

        private static string Fmt(double ms) => ms >= 0 ? $"{ms:F0}" : "?";

        private void BuildPeerCorrectionTableRows(IReadOnlyList<ConnectionInfo> peers)
        {
            peerCorrectionRows.Clear();
            PeerCorrectionTableGrid.Children.Clear();
            PeerCorrectionTableGrid.RowDefinitions.Clear();
            PeerCorrectionTableGrid.ColumnDefinitions.Clear();

            double[] columnWidths = [132, 72, 64, 96, 82, 74, 78, 130, 72, 62, 78];
            foreach (var width in columnWidths)
                PeerCorrectionTableGrid.ColumnDefinitions.Add(new() { Width = new(width) });

            AddPeerCorrectionTableRowDefinition();
            string[] headers = ["メンバー", "RTT", "Mic", "到着", "自動補正", "JBuf", "相手JBuf", "手動補正", "合計", "ズレ", ""];
            for (var i = 0; i < headers.Length; i++)
                AddPeerCorrectionText(headers[i], 0, i, isHeader: true);

            if (peers.Count == 0)
            {
                AddPeerCorrectionTableRowDefinition();
                var empty = AddPeerCorrectionText("接続中のメンバーがいません", 1, 0, isHeader: false);
                Grid.SetColumnSpan(empty, columnWidths.Length);
                return;
            }

            for (var i = 0; i < peers.Count; i++)
            {
                var conn = peers[i];
                var row = i + 1;
                AddPeerCorrectionTableRowDefinition();

                var memberText = AddPeerCorrectionText(conn.UserName, row, 0, isHeader: false);
                var rttText = AddPeerCorrectionText("", row, 1, isHeader: false);
                var micText = AddPeerCorrectionText("", row, 2, isHeader: false);
                var arrivalText = AddPeerCorrectionText("", row, 3, isHeader: false);
                var autoText = AddPeerCorrectionText("", row, 4, isHeader: false);
                var jitterText = AddPeerCorrectionText("", row, 5, isHeader: false);
                var peerJitterText = AddPeerCorrectionText("", row, 6, isHeader: false);
                ToolTipService.SetToolTip(peerJitterText, "相手側の受信バッファ (相手の設定)。クリックで頼めます (⋯ → 遅延・音質の調整...)");

                var manualBox = new NumberBox
                {
                    Minimum = -1000,
                    Maximum = 1000,
                    SmallChange = 1,
                    LargeChange = 10,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    Width = 118,
                    Margin = new Thickness(4, 2, 4, 2),
                    Value = AppSetting.Instance.sessionSetting.GetPeerDelayCorrectionMs(conn.UserName)
                };
                manualBox.ValueChanged += (_, args) => PeerCorrectionManualBox_ValueChanged(conn.UserName, manualBox, args);
                ToolTipService.SetToolTip(manualBox, "正の値で遅らせ、負の値で相対的に早めます。");
                Grid.SetRow(manualBox, row);
                Grid.SetColumn(manualBox, 7);
                PeerCorrectionTableGrid.Children.Add(manualBox);

                var totalText = AddPeerCorrectionText("", row, 8, isHeader: false);
                var driftText = AddPeerCorrectionText("-", row, 9, isHeader: false);

                var resetButton = new Button
                {
                    Content = "リセット",
                    MinWidth = 64,
                    Margin = new Thickness(4, 2, 4, 2)
                };
                resetButton.Click += (_, _) => ResetPeerCorrection(conn.UserName);
                Grid.SetRow(resetButton, row);
                Grid.SetColumn(resetButton, 10);
                PeerCorrectionTableGrid.Children.Add(resetButton);

                peerCorrectionRows[conn.UserName] = new PeerCorrectionRow
                {
                    UserName = conn.UserName,
                    MemberText = memberText,
                    RttText = rttText,
                    MicText = micText,
                    ArrivalText = arrivalText,
                    AutoText = autoText,
                    JitterText = jitterText,
                    PeerJitterText = peerJitterText,
                    ManualBox = manualBox,
                    TotalText = totalText,
                    DriftText = driftText
                };
            }
        }

        private void AddPeerCorrectionTableRowDefinition()
        {
            PeerCorrectionTableGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }

        private TextBlock AddPeerCorrectionText(string text, int row, int column, bool isHeader)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                Opacity = isHeader ? 0.82 : 0.78,
                Margin = new(4, 5, 4, 5),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (!isHeader)
                textBlock.FontFamily = new("Consolas");
            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, column);
            PeerCorrectionTableGrid.Children.Add(textBlock);
            return textBlock;
        }

        private void PeerCorrectionManualBox_ValueChanged(string userName, NumberBox box, NumberBoxValueChangedEventArgs args)
        {
            if (updatingPeerCorrectionTable) return;

            if (double.IsNaN(args.NewValue)) return;
            var manualMs = (int)Math.Round(args.NewValue);
            manualMs = Math.Clamp(manualMs, -1000, 1000);
            updatingPeerCorrectionTable = true;
            if (Math.Abs(box.Value - manualMs) > 0.01)
                box.Value = manualMs;
            updatingPeerCorrectionTable = false;
            AppSetting.Instance.sessionSetting.SetPeerDelayCorrectionMs(userName, manualMs);
            ApplySyncMonitorRuntimeSettings();
        }

        private void ResetPeerCorrection(string userName)
        {
            AppSetting.Instance.sessionSetting.SetPeerDelayCorrectionMs(userName, 0);
            if (peerCorrectionRows.TryGetValue(userName, out var row))
            {
                updatingPeerCorrectionTable = true;
                row.ManualBox.Value = 0;
                updatingPeerCorrectionTable = false;
            }
            ApplySyncMonitorRuntimeSettings();
        }

        private void InitializeSyncControlButtons()
        {
            AsioNoSyncButton.Click += (_, _) => SetOutputSyncEnabled(isAsio: true, enabled: false);
            WasapiNoSyncButton.Click += (_, _) => SetOutputSyncEnabled(isAsio: false, enabled: false);
            MonitorSyncModeCombo.SelectionChanged += MonitorSyncModeCombo_SelectionChanged;
            MonitorLeadRefreshButton.Click += (_, _) => { RefreshRoomMonitorAlign(); UpdateMonitorSyncModeUi(); };
            EchoReturnCheck.Checked += (_, _) => ApplyEchoReturn(on: true);
            EchoReturnCheck.Unchecked += (_, _) => ApplyEchoReturn(on: false);
            EchoReturnChannelCombo.SelectedIndex = EchoReturn.ReturnChannel == EchoChannelSwap.Target.Left ? 1 : 0;
            EchoReturnChannelCombo.SelectionChanged += (_, _) => EchoReturn.ReturnChannel = EchoReturnChannelCombo.SelectedIndex == 1 ? EchoChannelSwap.Target.Left : EchoChannelSwap.Target.Right;
            UpdateOutputSyncButtons();
            UpdateMonitorSyncModeUi();
            UpdateEchoReturnUi();
            UpdateRoleWaveformHeaders();
        }

        // 声のエコー返送。
        private void ApplyEchoReturn(bool on)
        {
            if (on) EchoReturn.Start(1f);
            else EchoReturn.Stop();
            // 値を初期化して次の表示更新で確実に出す。
            lastEchoFramesShown = -1;
            UpdateEchoReturnUi();
        }

        private void UpdateEchoReturnUi()
        {
            var active = EchoReturn.IsActive;
            if (EchoReturnCheck.IsChecked != active)
                EchoReturnCheck.IsChecked = active;

            var sendMuted = active && (BgmPlayer.Instance.IsPlaying || AuxSoundEngine.MonitorLaneNeeded);
            var frames = EchoReturn.FramesEchoed;
            if (active == lastEchoActiveShown && frames == lastEchoFramesShown && sendMuted == lastEchoSendMutedShown)
                return;
            lastEchoActiveShown = active;
            lastEchoFramesShown = frames;
            lastEchoSendMutedShown = sendMuted;

            var sendMutedVisibility = sendMuted ? Visibility.Visible : Visibility.Collapsed;
            if (EchoReturnSendMutedText.Visibility != sendMutedVisibility)
                EchoReturnSendMutedText.Visibility = sendMutedVisibility;

            if (!active)
            {
                EchoReturnStatusText.Visibility = Visibility.Collapsed;
                return;
            }
            EchoReturnStatusText.Visibility = Visibility.Visible;
            var sampleRate = AudioMixer.SampleRate;
            var seconds = sampleRate > 0 ? (double)frames / sampleRate : 0.0;
            var source = EchoReturn.Source switch
            {
                EchoReturn.SourceKind.NativeTap => "ネイティブ出力",
                EchoReturn.SourceKind.ManagedMonitor => "モニター",
                _ => "C#シャドー"
            };
            EchoReturnStatusText.Text = $"返送中 {seconds:F1}s / {source} (マイクはミュート中)";
            // シャドーのみ要注意色。ネイティブは仕様どおり、モニターは厳密で問題ない
            EchoReturnStatusText.Foreground = EchoReturn.Source == EchoReturn.SourceKind.ManagedShadow
                ? ThemeBrushes.Warning : null;
            const string captureNote = "\n\n返送中は送信経路をエコーが占有するため、BGM・効果音・メトロノームは相手へ届きません (自分の耳と録音・配信には入ります)。\n波形を読みやすくするための仕様で、チェックを外せば元に戻ります。";
            ToolTipService.SetToolTip(EchoReturnStatusText, EchoReturn.Source switch
            {
                EchoReturn.SourceKind.ManagedShadow =>
                    "ネイティブ音声コアが鳴らしているのに、モニタータップが取れませんでした。\nC# 側のミキサーはシャドーなので、返る時刻が実際より数〜20ms ずれます。" + captureNote,
                EchoReturn.SourceKind.ManagedMonitor =>
                    "ネイティブ音声コアは動いていないので、C# のモニターが実際に鳴っている音です。\nこの経路でも測定は正確です。" + captureNote,
                _ =>
                    "聴こえた音を左右入れ替えて送り返しています。" + captureNote
            });
        }

        private void MonitorSyncModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initializingMonitorSyncMode) return;
            if (MonitorSyncModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string value) return;
            var sessionSetting = AppSetting.Instance.sessionSetting;
            if (String.Equals(sessionSetting.monitorSyncMode, value, StringComparison.Ordinal)) return;
            sessionSetting.monitorSyncMode = value;
            // モードの選択だけで補正が掛かるように合わせる。
            if (!sessionSetting.asioSyncDelay)
                sessionSetting.asioSyncDelay = true;
            AppSetting.Instance.Save();
            RefreshRoomSyncDelay();
            UpdateOutputSyncButtons();
            RefreshRoomMonitorAlign();
        }

        private void UpdateMonitorSyncModeUi()
        {
            var sessionSetting = AppSetting.Instance.sessionSetting;
            var mode = sessionSetting.ResolvedMonitorSyncMode();
            if (mode != lastShownMonitorSyncMode)
            {
                lastShownMonitorSyncMode = mode;
                initializingMonitorSyncMode = true;
                MonitorSyncModeCombo.SelectedIndex = mode == MonitorSyncMode.Full ? 1 : 0;
                initializingMonitorSyncMode = false;
            }
            MonitorSyncModeCombo.IsEnabled = sessionSetting.asioSyncDelay;

            var session = SessionManager.Instance;
            var isMaster = session.MonitorAlignIsMaster;
            int leadMs = (int)Math.Round(Math.Max(0, isMaster ? session.MonitorAlignTargetMs : session.MonitorSelfDelayMs));
            int rawMs = (int)Math.Round(Math.Max(0, isMaster ? session.MonitorAlignTargetRawMs : session.MonitorSelfDelayMs));
            if (Math.Abs(rawMs - leadMs) < 5) rawMs = leadMs;
            var show = sessionSetting.asioSyncDelay && mode == MonitorSyncMode.Full && leadMs > 0;
            if (leadMs == lastShownMonitorLeadMs
                && rawMs == lastShownMonitorLeadRawMs
                && show == lastShownMonitorLeadVisible)
                return;
            lastShownMonitorLeadMs = leadMs;
            lastShownMonitorLeadRawMs = rawMs;
            lastShownMonitorLeadVisible = show;

            var defaultVisibility = show ? Visibility.Visible : Visibility.Collapsed;
            MonitorLeadSummaryText.Visibility = defaultVisibility;
            MonitorLeadRefreshButton.Visibility = defaultVisibility;
            if (!show) return;

            var roleText = isMaster ? "先読み" : "自分の声の遅れ";
            MonitorLeadSummaryText.Text = rawMs != leadMs
                ? $"{roleText} {leadMs} ms  (実測 {rawMs} ms — 更新できます)"
                : $"{roleText} {leadMs} ms";
            var toolTip = isMaster
                ? "曲の再生開始でこの値が確定します。曲中は実測が動いても変えません\n(先読み量が途中で変わると歌うタイミングがずれるため)。"
                : "基準の音も同じだけ遅らせているので、聴こえたとおりに歌えば揃います。\n遅れて聴こえるのが気になるときは「ピアだけ揃える」にすると、\n基準と自分は定刻のまま他のメンバーだけが揃います。";
            ToolTipService.SetToolTip(MonitorLeadSummaryText, toolTip);
        }
    }
