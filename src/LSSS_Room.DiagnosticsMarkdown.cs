/*
 * Turns captured diagnostics into Markdown report text and updates the room's diagnostics status
 * text. The history method writes fenced TSV tables from a history result, one row per sample, or
 * one row per member per sample for the member table. The voice changer and member tables appear
 * only when some sample calls for them. Shared formatters print missing values as "-" so every row
 * keeps its column count. The append helpers skip blank values, and the UI methods null-check
 * their controls and log exceptions as warnings rather than throwing.
 */
using System.Text;
using PribeZa.Mcp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// Appends up to four TSV tables to sb and writes nothing at all when the history has no
    /// samples, so a report never gets empty headings. Every row starts with the capture time from
    /// FormatTsvTime.
    /// </summary>
    private static void AppendHistoryTsvMarkdown(StringBuilder sb, DiagnosticsHistoryResult history)
    {
        if (history.Samples.Count == 0)
        {
            return;
        }

        // 音声処理 (ASIO コールバック統計)
        sb.AppendLine();
        // The row count in this heading equals Samples.Count because this table writes exactly one
        // row per sample.
        sb.AppendLine($"### ASIO 処理時系列 TSV (1秒間隔, {history.Samples.Count}行)");
        sb.AppendLine("cb/in/pb=ASIO callback 全体/入力/再生。avg/max/miss は各時点の直近10秒窓、missCum は起動後累積 (全体+入力+再生)。intMax/intOver は callback 間隔の最大と周期超過回数。alloc/gc は詳細allocation診断ON時だけ有効で、OFF時の0は未計測。");
        sb.AppendLine();
        sb.AppendLine("```tsv");
        sb.AppendLine("time\tasioRun\twasapiRun\tbufSmp\tcbAvgMs\tcbMaxMs\tcbMiss\tcbIntMaxMs\tcbIntOver\tinAvgMs\tinMaxMs\tinMiss\tpbAvgMs\tpbMaxMs\tpbMiss\tmissCum\tallocAvgB\tallocMaxB\tgc0\tgc1\tgc2");
        foreach (var sample in history.Samples)
        {
            var a = sample.Audio;
            var callback = a.ObservedAsioCallbackRecent10Sec;
            var input = a.ObservedAsioInputRecent10Sec;
            var playback = a.ObservedAsioPlaybackRecent10Sec;
            // missCum adds three lifetime counters, unlike cbMiss/inMiss/pbMiss, which come from
            // the recent 10-second windows; e.g. callback 2 + input 1 + playback 0 gives 3.
            var missCum = a.ObservedAsioCallbackDeadlineMissCount + a.ObservedAsioInputDeadlineMissCount + a.ObservedAsioPlaybackDeadlineMissCount;
            // The values must stay in the same order as the 21 header columns above. When a window
            // is null, its timing columns print "-" but its count columns print 0. allocAvgB goes
            // through FormatTsvMs, so it gets two decimals.
            sb.AppendLine(string.Join('\t',
                FormatTsvTime(sample.CapturedAtUnixMs),
                a.AsioRunning ? "1" : "0",
                a.WasapiRunning ? "1" : "0",
                a.ObservedAsioBufferSamples.ToString(),
                FormatTsvMs(callback?.ProcessingAvgMs),
                FormatTsvMs(callback?.ProcessingMaxMs),
                (callback?.ProcessingDeadlineMissCount ?? 0).ToString(),
                FormatTsvMs(callback?.IntervalMaxMs),
                (callback?.IntervalOverBufferPeriodCount ?? 0).ToString(),
                FormatTsvMs(input?.ProcessingAvgMs),
                FormatTsvMs(input?.ProcessingMaxMs),
                (input?.ProcessingDeadlineMissCount ?? 0).ToString(),
                FormatTsvMs(playback?.ProcessingAvgMs),
                FormatTsvMs(playback?.ProcessingMaxMs),
                (playback?.ProcessingDeadlineMissCount ?? 0).ToString(),
                missCum.ToString(),
                FormatTsvMs(callback?.AllocationAvgBytes),
                callback?.AllocationMaxBytes?.ToString() ?? "-",
                (callback?.GcGen0Count ?? 0).ToString(),
                (callback?.GcGen1Count ?? 0).ToString(),
                (callback?.GcGen2Count ?? 0).ToString()));
        }
        sb.AppendLine("```");

        // ネットワーク/VST 運搬
        sb.AppendLine();
        sb.AppendLine($"### ネットワーク/VST 時系列 TSV (1秒間隔, {history.Samples.Count}行)");
        sb.AppendLine("drop 系は累積カウント。vst 列は先頭セッション (V2A=VST→アプリ, A2V=アプリ→VST)。");
        sb.AppendLine();
        sb.AppendLine("```tsv");
        // The 16 header names must line up with the 16 values joined per row below.
        sb.AppendLine("time\tsendQ\tsendDrop\trecvQ\trecvDrop\tunknownDrop\tserverDrop\tsend\tmute\tvstConn\tvstPeak\tvstSentPkts\tv2aFillMs\tv2aXruns\ta2vFillMs\ta2vXruns");
        foreach (var sample in history.Samples)
        {
            var n = sample.Network;
            // Only the first bridge session is tabulated. With no session, all six vst columns
            // print "-" instead of zeros.
            var session = sample.VstBridge.Sessions.FirstOrDefault();
            sb.AppendLine(string.Join('\t',
                FormatTsvTime(sample.CapturedAtUnixMs),
                n.SendQueueDepth.ToString(),
                n.SendDropCount.ToString(),
                n.RecvQueueDepth.ToString(),
                n.RecvDropCount.ToString(),
                n.RecvUnknownPeerDropCount.ToString(),
                n.RecvServerBinaryDropCount.ToString(),
                sample.Audio.SendVoiceEnabled ? "1" : "0",
                sample.Audio.MicMuted ? "1" : "0",
                session is null ? "-" : session.IsConnected ? "1" : "0",
                session is null ? "-" : session.InputPeak.ToString("F4"),
                session is null ? "-" : session.TotalSentPackets.ToString(),
                FormatTsvMs(session?.VstToAppRing?.FillMs),
                session?.VstToAppRing?.Xruns.ToString() ?? "-",
                FormatTsvMs(session?.AppToVstRing?.FillMs),
                session?.AppToVstRing?.Xruns.ToString() ?? "-"));
        }
        sb.AppendLine("```");

        // ボイスチェンジャー (履歴に設定ONのサンプルがあるとき)
        if (history.Samples.Any(s => s.VoiceChanger.Enabled))
        {
            sb.AppendLine();
            sb.AppendLine($"### ボイスチェンジャー時系列 TSV (1秒間隔, {history.Samples.Count}行)");
            sb.AppendLine("すべて累積カウント (差分を取ると各秒の発生量)。on=設定ON, act=エンジン稼働, proc/over=処理ブロック数と予算超過, sil/fail=処理できず無音を出したブロック, voiceMs=入力に声があった時間, gateMs=そのうち無声判定で無音になった時間, gateEv=途切れ回数。sil/fail が 0 のまま gateMs だけ伸びるなら、原因は加工の無声ゲート (声の高さ範囲・検出感度)。「-」は取得できない値 (ネイティブ経路では計測していません)。");
            sb.AppendLine();
            sb.AppendLine("```tsv");
            sb.AppendLine("time\ton\tact\tlatMs\tproc\tover\tsil\tfail\tvoiceMs\tgateMs\tgateEv");
            foreach (var sample in history.Samples)
            {
                var v = sample.VoiceChanger;
                // A non-positive sample rate falls back to 48000, which keeps SamplesMs from
                // dividing by zero. A negative sample count prints "-". Otherwise the count is
                // converted with integer math, e.g. 24000 samples at 48000 Hz gives
                // 1000*24000/48000 = 500 ms, with fractions truncated.
                var sampleRate = sample.Audio.SampleRate > 0 ? sample.Audio.SampleRate : 48000;
                string SamplesMs(long samples) =>
                    samples < 0 ? "-" : (1000L * samples / sampleRate).ToString();
                sb.AppendLine(string.Join('\t',
                    FormatTsvTime(sample.CapturedAtUnixMs),
                    v.Enabled ? "1" : "0",
                    v.IsActive ? "1" : "0",
                    v.LatencyMs.ToString("F1"),
                    Count(v.ProcessedBlocks),
                    Count(v.OverBudgetBlocks),
                    Count(v.SilencedBlocks),
                    Count(v.FailedBlocks),
                    SamplesMs(v.GateVoiceSamples),
                    SamplesMs(v.GateSilencedSamples),
                    Count(v.GateSilencedEvents)));
            }
            sb.AppendLine("```");
        }

        // メンバー別の品質/RTT
        if (history.Samples.Any(s => s.Members.Count > 0))
        {
            sb.AppendLine();
            sb.AppendLine("### メンバー時系列 TSV (1秒間隔)");
            sb.AppendLine("lUR/lSkip=こちら側で観測した underrun/seqSkip 率 (10秒窓, %)、rUR/rSkip=相手側報告。lAge/rAge は各品質サンプルの鮮度。pkts は累積受信パケット数、listAge はメンバーリスト最終更新からの経過。");
            sb.AppendLine();
            sb.AppendLine("```tsv");
            sb.AppendLine("time\tname\tlan\tlistAgeMs\tpktAgeMs\tpingMs\tprobeMs\tfwdMs\tbwdMs\tpkts\tlUR%\tlSkip%\tlAgeMs\trUR%\trSkip%\trAgeMs");
            foreach (var sample in history.Samples)
            {
                foreach (var m in sample.Members)
                {
                    // Writes one row per member per sample, so a member shows up once per second
                    // it was listed. The 16 values follow the header order.
                    sb.AppendLine(string.Join('\t',
                        FormatTsvTime(sample.CapturedAtUnixMs),
                        m.Name,
                        m.IsLan ? "1" : "0",
                        m.LastMemberListUpdateAgeMs.ToString(),
                        m.LastPlaybackPacketAgeMs?.ToString() ?? "-",
                        FormatTsvMs(m.PingMs),
                        FormatTsvMs(m.ProbeRttMs),
                        FormatTsvMs(m.ForwardMs),
                        FormatTsvMs(m.BackwardMs),
                        m.PlaybackPacketsReceived.ToString(),
                        FormatTsvPercent(m.LocalUnderrunRate),
                        FormatTsvPercent(m.LocalSeqSkipRate),
                        m.LocalLatestSampleAgeMs?.ToString() ?? "-",
                        FormatTsvPercent(m.RemoteUnderrunRate),
                        FormatTsvPercent(m.RemoteSeqSkipRate),
                        m.RemoteLatestSampleAgeMs?.ToString() ?? "-"));
                }
            }
            sb.AppendLine("```");
        }

        // Negative counters mean the value could not be obtained and print "-", matching the
        // column note about the native path.
        static string Count(long value) => value < 0 ? "-" : value.ToString();
    }

    /// <summary>
    /// Only the local time of day is kept, so samples spanning midnight are not told apart by date.
    /// </summary>
    private static string FormatTsvTime(long unixMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("HH:mm:ss");

    /// <summary>
    /// Null prints "-" and any value prints with two decimals; byte averages also go through this
    /// formatter.
    /// </summary>
    private static string FormatTsvMs(double? value) =>
        value is { } v ? v.ToString("F2") : "-";

    /// <summary>
    /// Takes a fraction and prints it as a percentage, e.g. 0.0123 becomes "1.23"; null prints "-".
    /// </summary>
    private static string FormatTsvPercent(double? rate) =>
        rate is { } r ? (r * 100).ToString("F2") : "-";

    /// <summary>
    /// Skips the section only when the bridge is not running and both the reported session count
    /// and the session list are zero or empty. Each session gets one bullet, plus nested bullets
    /// for the two ring directions.
    /// </summary>
    private static void AppendVstBridgeMarkdown(StringBuilder sb, VstBridgeDiagnostics vst)
    {
        if (!vst.IsRunning && vst.SessionCount == 0 && vst.Sessions.Count == 0)
        {
            return;
        }

        sb.AppendLine();
        sb.AppendLine("### VST Bridge");
        // AppendMarkdownLine drops a line whose value is blank, so a blank DAW link text leaves no
        // bullet.
        AppendMarkdownLine(sb, "Running", vst.IsRunning.ToString());
        AppendMarkdownLine(sb, "SessionCount", vst.SessionCount.ToString());
        AppendMarkdownLine(sb, "Dry Through で自分の声を外している", vst.SelfMonitorSuppressedByDryThrough ? "true" : "false");
        AppendMarkdownLine(sb, "DAW とのつながり", FormatDawLink(vst));
        foreach (var session in vst.Sessions)
        {
            sb.AppendLine($"- Session {session.SessionId}: connected={session.IsConnected}, lastSeen={FormatMs0(session.LastSeenAgeMs)}, inputPeak={session.InputPeak:F4}, lastReadFrames={session.LastReadFrames}, plugin={FormatVstPluginSwitches(session)}");
            sb.AppendLine($"  - VST→アプリ: {FormatVstRingDetails(session.VstToAppRing)}");
            sb.AppendLine($"  - アプリ→VST: {FormatVstRingDetails(session.AppToVstRing)}");
        }
    }

    /// <summary>
    /// Each of the four drop counters is paired with the age of its last drop, passed through
    /// FormatMs0, with 前 ("ago") appended.
    /// </summary>
    private static string FormatNetworkDrop(NetworkDiagnostics network)
    {
        return $"send={network.SendDropCount} ({FormatMs0(network.LastSendDropAgeMs)}前), " +
               $"recv={network.RecvDropCount} ({FormatMs0(network.LastRecvDropAgeMs)}前), " +
               $"unknown={network.RecvUnknownPeerDropCount} ({FormatMs0(network.LastRecvUnknownPeerDropAgeMs)}前), " +
               $"server={network.RecvServerBinaryDropCount} ({FormatMs0(network.LastRecvServerBinaryDropAgeMs)}前)";
    }

    /// <summary>
    /// A blank or whitespace value writes nothing, so optional fields never leave "label:" bullets
    /// with nothing after them.
    /// </summary>
    private static void AppendMarkdownLine(StringBuilder sb, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            sb.AppendLine($"- {label}: {value}");
        }
    }

    /// <summary>
    /// The blank line written first sets the text apart as its own Markdown paragraph; blank text
    /// writes nothing.
    /// </summary>
    private static void AppendMarkdownParagraph(StringBuilder sb, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        sb.AppendLine();
        sb.AppendLine(text);
    }

    /// <summary>
    /// Unlike AppendMarkdownParagraph, this adds no leading blank line, so the text continues the
    /// current block.
    /// </summary>
    private static void AppendLineIfNotEmpty(StringBuilder sb, string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            sb.AppendLine(text);
        }
    }

    /// <summary>
    /// Keyboard path for the warning badge: only Enter or Space starts self-diagnostics, and any
    /// other key is left unhandled. Because the handler is async void, exceptions are caught and
    /// logged here instead of escaping to the UI dispatcher.
    /// </summary>
    private async void DiagnosticsWarningBadge_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Enter or VirtualKey.Space))
        {
            return;
        }

        // Marked handled before the await, so the key press is consumed right away and not
        // processed further.
        e.Handled = true;
        try
        {
            await RunSelfDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "diagnostics from badge key failed", ex);
        }
    }

    /// <summary>
    /// Resets the diagnostics status area by hiding the relax button, then clearing and collapsing
    /// the notice and next-action texts. Each control is null-checked on its own, so a missing
    /// control doesn't stop the others from being reset.
    /// </summary>
    private void ClearDiagnosticsNextAction()
    {
        if (ReceiveWarnRelaxButton is not null)
        {
            ReceiveWarnRelaxButton.Visibility = Visibility.Collapsed;
        }
        if (RemoteDiagnosticsNoticeText is not null)
        {
            RemoteDiagnosticsNoticeText.Text = string.Empty;
            RemoteDiagnosticsNoticeText.Visibility = Visibility.Collapsed;
        }
        if (RemoteDiagnosticsNextActionText is null)
        {
            return;
        }
        RemoteDiagnosticsNextActionText.Text = string.Empty;
        RemoteDiagnosticsNextActionText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// An empty list clears and collapses the notice text. Otherwise each finding becomes one line,
    /// "お知らせ: " plus its title, and the lines are joined with newlines. Any failure is logged, not
    /// rethrown.
    /// </summary>
    private void ShowDiagnosticsNotices(
        IReadOnlyList<LinkDiagnosisFinding> notices)
    {
        if (RemoteDiagnosticsNoticeText is null)
        {
            return;
        }
        try
        {
            if (notices.Count == 0)
            {
                RemoteDiagnosticsNoticeText.Text = string.Empty;
                RemoteDiagnosticsNoticeText.Visibility = Visibility.Collapsed;
                return;
            }

            var lines = new List<string>(notices.Count);
            foreach (var notice in notices)
            {
                // A blank suggested action leaves just the title; otherwise the trimmed action
                // follows an em dash.
                var next = string.IsNullOrWhiteSpace(notice.SuggestedAction)
                    ? string.Empty
                    : " — " + notice.SuggestedAction.Trim();
                lines.Add("お知らせ: " + notice.Title + next);
            }

            RemoteDiagnosticsNoticeText.Text = string.Join("\n", lines);
            RemoteDiagnosticsNoticeText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "diagnostics notices failed", ex);
        }
    }

    /// <summary>
    /// Unlike the notices, this text stays visible even with no problems and then shows a
    /// no-action-needed message. Otherwise only the first problem's action is shown, falling back
    /// to a hint to open 「詳細」. If there are more problems, a count of the rest follows, e.g. 3
    /// problems give "ほかに 2 件".
    /// </summary>
    private void ShowDiagnosticsNextAction(
        IReadOnlyList<LinkDiagnosisFinding> problems)
    {
        if (RemoteDiagnosticsNextActionText is null)
        {
            return;
        }
        try
        {
            string text;
            if (problems.Count == 0)
            {
                text = "次にすること: いまのところ対処は要りません。音が途切れるなどの症状が続くときは、「詳細をアップロード」でサポートに送ってください。";
            }
            else
            {
                var first = problems[0];
                var action = string.IsNullOrWhiteSpace(first.SuggestedAction)
                    ? "「詳細」を開いて内容を確かめてください。"
                    : first.SuggestedAction.Trim();
                text = $"次にすること: {action}";
                if (problems.Count > 1)
                {
                    text += $"\n(ほかに {problems.Count - 1} 件あります。「詳細」で確かめられます)";
                }
            }

            RemoteDiagnosticsNextActionText.Text = text;
            RemoteDiagnosticsNextActionText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "diagnostics next action failed", ex);
        }
    }
}
