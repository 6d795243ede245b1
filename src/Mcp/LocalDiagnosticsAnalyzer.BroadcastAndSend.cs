/*
 * Turns a local diagnostics snapshot into diagnosis findings: audio lost while receiving broadcast
 * peers, network-broadcast (RTMP) send trouble, heap growth, a process running with raised rights,
 * invite-link registration, recording disk space, the microphone send path, and the voice changer.
 * Each check reads its own slice of the snapshot and appends Finding entries (error, warning or
 * info) to result.Findings or to a list it is given. Most checks return early when their feature
 * is off or no data is present. Counters are passed through Since under fixed string keys. Two
 * helpers build ReceiveLossAdvice.Sender descriptions of a remote sender and of this client, which
 * the advice text uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PribeZa.Mcp;

/// <summary>
/// 自分のローカル診断トレースを解析する。
/// </summary>
public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// Builds at most one finding for one broadcast peer. It adds a warning and warn observations
    /// when loss, late arrival or overflow crosses the tolerance. It adds an info finding when
    /// there is loss or overflow but it stays within tolerance, and nothing when neither occurred.
    /// </summary>
    private static void AddBroadcastReceiveFinding(LocalDiagnosisResult result, List<LinkDiagnosisFinding> findings, DiagnosticsSnapshot snapshot, NativeBroadcastPeerDiagnostics pd, string? lossTitle)
    {
        string missKey = $"broadcast-receive-missing-{pd.Index}";
        string overflowKey = $"broadcast-receive-overflow-{pd.Index}";
        // The counts since joining are used when present; otherwise the lifetime counts are used.
        // Every key embeds pd.Index, so each peer has separate keys.
        long miss = Since(missKey, pd.MissingFramesSinceJoin ?? pd.MissingFrames);
        long overflow = Since(overflowKey, pd.OverflowFramesSinceJoin ?? pd.OverflowFrames);
        // Late frames are capped at the missing count, so missedTotal below is never negative. For
        // example, miss 1000 and late 1200 give late 1000 and missedTotal 0.
        long late = Math.Min(miss, Since($"broadcast-receive-late-{pd.Index}", pd.LateFramesSinceJoin ?? pd.LateFrames));
        long missedTotal = miss - late;
        long rebuffers = Since($"broadcast-receive-rebuffers-{pd.Index}", pd.RebuffersSinceJoin ?? pd.Rebuffers);
        // The matching native audio peer is looked up by index. Without one, pushed stays 0 and no
        // rates are computed below.
        NativePeerDiagnostics? audioPeer = snapshot.NativeAudioCore.Peers.FirstOrDefault(p => p.Index == pd.Index);
        long pushed = audioPeer != null ? Since($"broadcast-receive-pushed-{pd.Index}", audioPeer.FramesPushed) : 0;
        // With no missing and no overflow frames, no finding is produced, not even an info one.
        if (miss <= 0 && overflow <= 0)
        {
            return;
        }

        // Falls back to 48000 when the snapshot has no positive sample rate. For example,
        // TargetQueueFrames 4800 at 48000 gives queueMs = 100.
        double rate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        // Frames played plus frames missing form the denominator for every fraction below.
        long available = pushed + miss;
        double queueMs = pd.TargetQueueFrames * 1000.0 / rate;
        int packetFrames = audioPeer?.PacketFrames ?? 0;
        double availableSeconds = available / rate;
        var tolerance = ToleranceOf(snapshot);

        ReceiveLossAdvice.Amount? loss = null;
        ReceiveLossAdvice.Amount? lateAmt = null;
        // Both amounts exist only when pushed and miss are positive, so available is above zero
        // and the divisions are defined. For example, missedTotal 960, packetFrames 480 and
        // available 480000 at 48000 Hz (10 s) give PerSec 2/10 = 0.2 and Fraction 0.002. PerSec is
        // null when the packet size is unknown.
        if (pushed > 0 && miss > 0)
        {
            loss = new(packetFrames > 0 && availableSeconds > 0
                ? missedTotal / (double)packetFrames / availableSeconds : null, missedTotal / (double)available);
            lateAmt = new(packetFrames > 0 && availableSeconds > 0
                ? late / (double)packetFrames / availableSeconds : null, late / (double)available);
        }
        // With no computed amount, any truly missed frame counts as a loss warning. A null PerSec
        // is checked as 0.
        bool lossWarn = loss is { } lo ? tolerance.LossExceeded(lo.PerSec ?? 0, lo.Fraction)
            : missedTotal > 0;
        bool lateWarn = lateAmt is { } la ? tolerance.LateExceededConfigured(la.PerSec ?? 0, la.Fraction)
            : late > 0;
        // Any overflow makes the finding a warning, whatever the loss rates are.
        bool problem = lossWarn || lateWarn || overflow > 0;

        var bits = new StringBuilder();
        // The rate line and tolerance text are written only when both amounts were computed.
        if (loss is { } l && lateAmt is { } d)
        {
            bits.Append(ReceiveLossAdvice.Rates(l, d))
                .Append($" (配信受信バッファ {queueMs:F0}ms で待った結果)\n")
                .Append(tolerance.Describe()).Append('\n');
        }
        if (miss > 0)
        {
            bits.Append(BroadcastPlcDescription(snapshot)).Append('。');
        }
        // Converts frames to seconds with the same rate. For example, 4800 missing frames at 48000
        // Hz read as about 0.1 s.
        bits.Append($" 欠けた音 {miss:N0} フレーム (約 {miss / rate:F1} 秒分。うち遅れて届いた {late:N0} フレーム)、")
            .Append($"受信溢れ {overflow:N0} フレーム。");
        var causes = new List<string>();
        if (rebuffers > 0)
        {
            causes.Add($"{pd.Name}さんから一時的に何も届かなくなったことが {rebuffers:N0} 回あり、その間の音が欠けています。" +
                       "回線が戻れば直る分で、ASIO やバッファの設定では直りません。");
        }
        // Not-arrived advice is given when frames were truly lost and any one of these holds: no
        // denominator, the lost share reaches the ratio constant, or lost frames are at least as
        // many as late ones. When lossTitle is given, the text points to that other finding
        // instead.
        if (missedTotal > 0
            && (available <= 0 || missedTotal / (double)available >= VoiceChangerOverBudgetWarnRatio || missedTotal >= late))
        {
            causes.Add(lossTitle != null ? SeeLossFinding(lossTitle)
                : ReceiveLossAdvice.NotArrivedAdvice(MemberSender(snapshot, pd.Name)));
        }
        // Late-arrival advice needs late strictly above missedTotal, unless the ratio test passes.
        // On a tie, only the not-arrived advice is added by the dominance test.
        if (late > 0
            && (available <= 0 || late / (double)available >= VoiceChangerOverBudgetWarnRatio || late > missedTotal))
        {
            causes.Add(ReceiveLossAdvice.BroadcastLateAdvice(queueMs));
        }
        if (overflow > 0)
        {
            causes.Add("受信溢れは、配信受信バッファに入りきらずに捨てた音です。続く場合は相手と時計 (サンプルレート) がずれていないか確認してください。");
        }
        // Falls back to the late-arrival advice, so the advice text is never empty.
        if (causes.Count == 0)
        {
            causes.Add(ReceiveLossAdvice.BroadcastLateAdvice(queueMs));
        }

        // The title suffix uses miss, which includes late frames, unlike the loss amount that uses
        // missedTotal.
        string title = "配信に乗るメンバー「" + pd.Name + "」の声が欠けています" +
            (pushed > 0 && miss > 0
                ? ReceiveLossAdvice.TitleSuffix(new(packetFrames > 0 && availableSeconds > 0
                    ? miss / (double)packetFrames / availableSeconds : null, miss / (double)available))
                : "");
        string findingId = $"broadcast-receive-{pd.Index}";
        // Within tolerance the finding is demoted to info and no warn observations are recorded.
        if (!problem)
        {
            findings.Add(Finding(InfoSeverity, findingId, title + " (警告の目安以内)",
                bits.ToString().TrimStart(), string.Join(" ", causes)));
            return;
        }
        // The quiet time is looked up with the same missing and overflow keys used with Since
        // above.
        findings.Add(CumulativeWarning(
            DiagnosticsResetBaseline.QuietForMs(
                $"broadcast-receive-missing-{pd.Index}", $"broadcast-receive-overflow-{pd.Index}"),
            findingId, title, bits.ToString().TrimStart(), string.Join(" ", causes)));
        // An observation is added only when a warning kind also has a computed amount. A loss
        // warning from the pushed == 0 fallback records none.
        if (lossWarn && loss is { } lw)
        {
            result.ReceiveWarnObservations.Add(new ReceiveWarnObservation
            {
                Kind = "loss", Member = pd.Name, PerSec = lw.PerSec ?? 0, Fraction = lw.Fraction,
            });
        }
        if (lateWarn && lateAmt is { } la2)
        {
            result.ReceiveWarnObservations.Add(new ReceiveWarnObservation
            {
                Kind = "late", Member = pd.Name, PerSec = la2.PerSec ?? 0, Fraction = la2.Fraction,
            });
        }
    }

    /// <summary>
    /// Describes a remote sender by exact ordinal name: a non-self member entry and a native peer
    /// entry. Packet frames come from the native peer when positive, otherwise from the member's
    /// capture block, otherwise 0.
    /// </summary>
    private static ReceiveLossAdvice.Sender MemberSender(
        DiagnosticsSnapshot snapshot, string name)
    {
        MemberDiagnostics? m = snapshot.Members.FirstOrDefault(
            x => !x.IsMe && string.Equals(x.Name, name, StringComparison.Ordinal));
        NativePeerDiagnostics? peer = snapshot.NativeAudioCore.Peers.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.Ordinal));
        int packetFrames = (peer != null && peer.PacketFrames > 0
                ? peer.PacketFrames : m?.AudioStatus?.CaptureBlockSamples) ?? 0;
        int channels = 0;
        StreamDiagnostics? ps = m?.PlaybackStream;
        // Channel count is inferred only from live, non-frozen stream totals with packets, bytes
        // and a packet size all positive.
        if (ps is { ManagedValuesFrozen: false } && ps.ObservedPacketsReceived > 0
            && ps.TotalBytes > 0 && packetFrames > 0)
        {
            // 1 パケットの平均バイト数から送り手の ch 数を推定する
            long avg = ps.TotalBytes / ps.ObservedPacketsReceived;
            // The average packet size must equal exactly 2 or 4 bytes per frame. With packetFrames
            // 480, an average of 960 means 1 channel and 1920 means 2; any other value leaves 0.
            if (avg == packetFrames * 2L) { channels = 1; }
            else if (avg == packetFrames * 4L) { channels = 2; }
        }
        // Numeric input-mode codes 1 to 3 map to backend names; any other code or a missing status
        // gives an empty string.
        string backend = m?.AudioStatus?.InputMode switch
        {
            1 => "ASIO", 2 => "WASAPI", 3 => "VST", _ => "",
        };
        // Takes the larger FEC recovery count of the two sources. A remote sender is reported as
        // FEC On or Unknown, never Off.
        long fec = Math.Max(peer?.FecRecovered ?? 0, ps?.FecRecoveredCount ?? 0);
        double rate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        QualityDiagnostics? q = m?.LocalQuality10s;
        // A valid 10-second measured packet rate is preferred; otherwise it is derived from the
        // packet size, for example 48000 / 480 = 100 packets per second.
        double pps = q is { Valid: true, PacketsPerSec: > 0 } ? q.PacketsPerSec!.Value
            : packetFrames > 0 ? rate / packetFrames : 0;
        // The Wi-Fi signal is passed only for a wifi link; otherwise -1.
        string net = m?.AudioStatus?.NetKind switch { 1 => "wired", 2 => "wifi", 3 => "mobile", _ => "" };
        return new ReceiveLossAdvice.Sender(
            name, false, packetFrames, channels, backend,
            fec > 0 ? ReceiveLossAdvice.FecState.On : ReceiveLossAdvice.FecState.Unknown,
            fec, pps, net, net == "wifi" ? (m?.AudioStatus?.WifiSignalPercent ?? -1) : -1);
    }

    /// <summary>
    /// Builds the same sender description for this client, with an empty name and the self flag
    /// set.
    /// </summary>
    private static ReceiveLossAdvice.Sender SelfSender(DiagnosticsSnapshot snapshot)
    {
        AudioDiagnostics audio = snapshot.Audio;
        MemberDiagnostics? me = snapshot.Members.FirstOrDefault(x => x.IsMe);
        PeerAudioStatus? sa = me?.AudioStatus;
        // Uses the own capture block size when positive, otherwise the observed ASIO buffer size.
        int packetFrames = (sa != null && sa.CaptureBlockSamples > 0
            ? sa.CaptureBlockSamples : audio.ObservedAsioBufferSamples);
        // A non-blank monitor role backend takes precedence over the input mode. Matching ignores
        // case, and VstBridge is reported as VST.
        string backend = ((string.IsNullOrWhiteSpace(audio.MonitorRoleBackend)
            ? audio.InputMode : audio.MonitorRoleBackend) ?? "") switch
        {
            var m when string.Equals(m, "ASIO", StringComparison.OrdinalIgnoreCase) => "ASIO",
            var m when string.Equals(m, "VST", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(m, "VstBridge", StringComparison.OrdinalIgnoreCase) => "VST",
            var m when string.Equals(m, "WASAPI", StringComparison.OrdinalIgnoreCase) => "WASAPI",
            _ => "",
        };
        double rate = snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000;
        // Only 1 or 2 send-mixer channels are passed on; any other count becomes 0.
        int loc = audio.SendMixerChannels;
        bool localCh = loc is 1 or 2;
        // Locally the FEC setting is known, so it is On or Off. The recovered count is 0 and the
        // packet rate is derived from the packet size.
        return new ReceiveLossAdvice.Sender(
            "", true, packetFrames, localCh ? audio.SendMixerChannels : 0, backend,
            audio.FecEnabled ? ReceiveLossAdvice.FecState.On : ReceiveLossAdvice.FecState.Off,
            0, packetFrames > 0 ? rate / packetFrames : 0,
            snapshot.Network?.ConnectionKind ?? "", snapshot.Network?.WifiSignalPercent ?? -1);
    }

    /// <summary>
    /// Reports network-broadcast send trouble only when sink diagnostics exist and the broadcast
    /// role is enabled.
    /// </summary>
    private static void AddRtmpFindings(LocalDiagnosisResult result, AudioDiagnostics audio)
    {
        NativeBroadcastRtmpSinkDiagnostics? rtmp = audio.NativeBroadcastRtmpSink;
        if (rtmp == null || !audio.BroadcastRoleEnabled)
        {
            return;
        }

        string service = RtmpDestinationPolicy.ServiceLabel(rtmp.Service);
        string host = rtmp.ServerHost.Length > 0 ? " (" + rtmp.ServerHost + ")" : "";
        // An error is reported only when publishing is still requested and the state string is
        // exactly "failed". LastError is parsed back into a kind to fetch its explanation.
        if (rtmp.PublishRequested && rtmp.State == "failed")
        {
            var kind = ParseErrorKind(rtmp.LastError);
            string kindText = RtmpDestinationPolicy.ErrorText(kind, rtmp.LastServerMessage);
            result.Findings.Add(Finding(
                "error",
                "local-rtmp-failed",
                service + " への送信が止まっています",
                service + host + " に断られ続けたので送信を止めました。分類: " + rtmp.LastError +
                    (kindText.Length > 0 ? " / " + kindText : "") +
                    $" / 試した回数 {rtmp.ConnectAttempts:N0}・続けて断られた回数 {rtmp.ConsecutiveRejections}",
                "設定画面の「配信・録音出力」でサーバーの URL とストリームキーを確かめ、" +
                   "ルーム画面の「ネットへ送信」を押し直してください。"));
        }

        // Reconnects warn only from 3 upward.
        long reconnects = Since("local-rtmp-reconnects", rtmp.Reconnects);
        if (reconnects >= 3)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-rtmp-reconnects",
                service + " への送信が何度も切れて繋ぎ直しています",
                $"繋ぎ直し {reconnects:N0} 回 (診断のリセットから)。直近の分類: {rtmp.LastError}",
                "回線が不安定か、サーバー側で切られています。同じキーで別のソフト (OBS・" +
                   "TopazChat Streamer) から送っていないかも確かめてください。"));
        }

        // Dropped frames are converted to milliseconds with the sink's own rate. For example, 4800
        // frames at 48000 Hz is 100 ms; an unknown rate shows 0.
        long queueDrops = Since("local-rtmp-queue-drops", rtmp.QueueDropEvents);
        if (queueDrops > 0)
        {
            long dropFrames = Since("local-rtmp-queue-drop-frames", rtmp.QueueDropFrames);
            double dropMs = rtmp.SampleRate > 0 ? dropFrames * 1000.0 / rtmp.SampleRate : 0;
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-rtmp-queue-drops",
                "ネット配信の上りの回線が足りず、古い音を捨てました",
                $"送信が 1 秒以上遅れて古い音を捨てた {queueDrops:N0} 回 (合計約 {dropMs:F0}ms)。" +
                   $"最大の溜まり {rtmp.QueueMaxDepthMs}ms / 送れずに待った最長 {rtmp.MaxSendBlockMs}ms",
                "設定画面の「配信・録音出力」で音質を下げる (192 → 128 kbps) か、ほかの上りの" +
                   "通信 (アップロード・別の配信) を止めてください。"));
        }

        // Clock resyncs are reported as info only.
        long resync = Since("local-rtmp-clock-resync", rtmp.ClockResyncs);
        if (resync > 0)
        {
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-rtmp-clock-resync",
                "ネット配信の時計を合わせ直しました",
                $"送信の時計が 200ms を超えて遅れ、合わせ直した回数 {resync:N0} 回 " +
                   "(その間の音は飛ばしています)",
                "PC が一時的に重かった可能性があります。続かなければ対処は要りません。"));
        }
    }

    // 状態文字列から分類を戻す
    private static RtmpErrorKind ParseErrorKind(string? name)
    {
        // Searches linearly over every enum value for one whose ErrorName equals the string. If
        // none matches, None is returned.
        foreach (RtmpErrorKind kind in Enum.GetValues<RtmpErrorKind>())
        {
            if (RtmpDestinationPolicy.ErrorName(kind) == name)
            {
                return kind;
            }
        }
        return RtmpErrorKind.None;
    }

    /// <summary>
    /// Reports heap growth only when a report exists and its Warn flag is set.
    /// </summary>
    private static void AddHeapGrowthFindings(LocalDiagnosisResult result, HeapGrowthReport? heap)
    {
        if (heap == null || !heap.Warn)
        {
            return;
        }
        result.Findings.Add(Finding(
            WarningSeverity,
            "local-heap-growth",
            HeapGrowthPolicy.Title(heap.GrowthMBPerSec),
            HeapGrowthPolicy.Detail(heap),
            "アプリを再起動すると一旦戻ります。この診断を送ってください (原因の特定に使います)"));
    }

    /// <summary>
    /// The process counts as elevated if either the flag is set or the integrity level is exactly
    /// "High" or "System" (case-sensitive).
    /// </summary>
    private static void AddRuntimeFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
    {
        RuntimeDiagnostics runtime = snapshot.Runtime;
        bool elevatedIntegrity =
            string.Equals(runtime.IntegrityLevel, "High", StringComparison.Ordinal) ||
            string.Equals(runtime.IntegrityLevel, "System", StringComparison.Ordinal);
        if (!runtime.IsElevated && !elevatedIntegrity)
        {
            return;
        }
        result.Findings.Add(Finding(
            WarningSeverity,
            "local-process-elevated",
            "管理者権限で起動しています",
            $"IsElevated={runtime.IsElevated}, IntegrityLevel=" +
            $"{(string.IsNullOrEmpty(runtime.IntegrityLevel) ? "-" : runtime.IntegrityLevel)} です。",
            "この状態ではエクスプローラーから曲ファイルをドラッグ&ドロップできません" +
            " (Windows が権限の違うプロセス間のドロップを遮断します)。" +
            "通常の権限で起動し直してください。exe を右クリック → プロパティ → 互換性、" +
            "またはショートカットのプロパティで「管理者として実行」のチェックが入っていないか確認してください。"));
    }

    /// <summary>
    /// Skipped when the check did not run, the scheme is not managed, or this exe path is unknown.
    /// Then one of three outcomes follows: a missing registration, the same exe (nothing reported),
    /// or another exe.
    /// </summary>
    private static void AddUrlSchemeFindings(LocalDiagnosisResult result, RuntimeDiagnostics runtime)
    {
        if (!runtime.UrlSchemeChecked || runtime.UrlSchemeNotManaged ||
            string.IsNullOrWhiteSpace(runtime.ExecutablePath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(runtime.UrlSchemeCommand))
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-url-scheme-missing",
                "招待リンクの行き先が登録されていません",
                "syncuesong:// の登録 (HKCU\\Software\\Classes\\syncuesong) がありません。" +
                "招待リンクを押しても SyncueSong が起動しません。",
                "SyncueSong を一度終了して起動し直すと登録されます。直らない場合は、セキュリティソフトなどで" +
                "レジストリへの書き込みが止められていないか確認してください。"));
            return;
        }

        if (InviteLinkPolicy.IsSameExe(runtime.UrlSchemeExePath, runtime.ExecutablePath))
        {
            return;
        }

        // Prefers the parsed exe path and falls back to the raw command, which is non-blank here
        // because of the check above.
        string other = runtime.UrlSchemeExePath ?? runtime.UrlSchemeCommand!;
        result.Findings.Add(Finding(
            WarningSeverity,
            "local-url-scheme-other-exe",
            runtime.UrlSchemeExeExists
                ? "招待リンクを押すと、別の場所の SyncueSong が起動します"
                : "招待リンクを押しても SyncueSong が起動しません (行き先のファイルがありません)",
            "招待リンクの行き先: " + other + (runtime.UrlSchemeExeExists ? "" : " (このファイルはありません)") + "\n" +
            "このアプリ: " + runtime.ExecutablePath + "\n" +
            "行き先は、最後に起動した SyncueSong が自分の場所へ書き換えます。" +
            "このアプリの後に、別の場所の SyncueSong (開発用・古いコピー・別の設定で起動したもの) が起動したと考えられます。",
            "このアプリを一度終了して起動し直すと、行き先がこのアプリに戻ります。" +
            "別の場所の SyncueSong が要らなければ、終了させるか削除してください。"));
    }

    /// <summary>
    /// 録音の予想ファイルサイズ vs 保存先の空き容量。
    /// </summary>
    private static void AddRecordingStorageFindings(LocalDiagnosisResult result, RecordingStorageDiagnostics? rec)
    {
        // Checked only while recording with an estimate available. A null warning from the policy
        // means enough space is left.
        if (rec == null || !rec.IsRecording || !rec.EstimateAvailable)
        {
            return;
        }
        string? warning = RecordingStoragePolicy.FormatWarning(rec.RemainingSeconds);
        if (warning == null)
        {
            return;
        }
        // Divides by 2^30 for gigabytes and by 1024 for KB/s.
        result.Findings.Add(Finding(
            WarningSeverity,
            "local-recording-storage-low",
            warning,
            $"保存先の空き={rec.FreeBytes / 1073741824.0:F2}GB、" +
            $"書き込み={rec.WriteBytesPerSec / 1024.0:F0}KB/s ({(rec.RateMeasured ? "実測" : "設定からの見込み")})、" +
            $"停止後の変換で mix の {rec.PostProcessFactor:F2} 倍を一時的に使う見込みです。",
            "不要なファイルを削除するか、録音の設定で空きのあるドライブへ保存先を変えてください (次の録音から有効)。" +
            " 容量が尽きるとそれ以降は保存されません。"));
    }

    /// <summary>
    /// Checks mute and send switches first, then whether the mic actually feeds the send path, then
    /// a missing send mixer under VST, then remote peers whose audio never arrives.
    /// </summary>
    private static void AddSendFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, AudioDiagnostics audio, NativeAudioCoreDiagnostics nac, bool inputIsVst)
    {
        if (audio.MicMuted)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-mic-muted",
                "マイクがミュートになっています",
                "ローカル snapshot で MicMuted=true です。",
                "相手に声を届けるなら、ミュート状態を解除してください。"));
        }
        if (!audio.SendVoiceEnabled)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-send-voice-disabled",
                "音声送信がオフになっています",
                "ローカル snapshot で SendVoiceEnabled=false です。",
                "相手に声を届ける場合は「送信」を有効にしてください。"));
        }

        // When the native core is sending, its written block count is checked. Otherwise the
        // managed send/mic stream's packet count is used, and nothing is reported if that stream
        // is absent.
        bool nativeSending = nac.Active && nac.SendPathActive;
        StreamDiagnostics? micStream = FindStream(snapshot, "send", "mic");
        if (audio.SendVoiceEnabled && !audio.MicMuted && nativeSending)
        {
            if (nac.TxBlocksWritten == 0)
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-native-tx-not-updating",
                    "送信へマイクが入っていません",
                    "送信は ON ですが、ネイティブ送信リングへの書き込みが 0 ブロックです。",
                    "入力チャンネル、ASIO 入力、マイク入力レベルを確認してください。"));
            }
        }
        else if (audio.SendVoiceEnabled && !audio.MicMuted && micStream != null && micStream.ObservedPacketsReceived == 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-mic-stream-not-updating",
                "送信マイクストリームがまだ更新されていません",
                "送信は ON ですが、send/mic の packet count が 0 です。",
                "入力チャンネル、VST/ASIO 入力、マイク入力レベルを確認してください。"));
        }

        // A send mixer counts only if it exists and its name equals "send", ignoring case.
        if (inputIsVst && audio.SendVoiceEnabled
            && !snapshot.Mixers.Any(m => m.Exists && string.Equals(m.Name, "send", StringComparison.OrdinalIgnoreCase)))
        {
            result.Findings.Add(Finding(
                "error",
                "local-vst-send-mixer-missing",
                "送信ミキサーが無いため、相手に声が届いていません",
                "VST モードですが、送信ミキサー (send) がありません。DAW からの音は読めていても、相手へ送られず、" +
                "DAW へも相手の声が戻りません。",
                "モニターの方式を一度 WASAPI か ASIO に切り替えて VST に戻すと直ります " +
                "(DAW を開いたままアプリを起動し直したときに起きる不具合)。"));
        }

        // Silent peers are looked for only when the native core is inactive and the sample rate is
        // known.
        if (!nac.Active && audio.SampleRate > 0)
        {
            var silentMembers = new List<string>();
            foreach (MemberDiagnostics member in snapshot.Members)
            {
                if (member.IsMe || member.AudioStatus == null)
                {
                    continue;
                }
                // The peer's status must have a known age of at most 5000 ms.
                if (member.AudioStatusAgeMs is not long ageMs || ageMs > 5_000)
                {
                    continue;
                }
                PeerAudioStatus status = member.AudioStatus;
                if (!status.Running || !status.MicSendEnabled || status.MicMuted)
                {
                    continue;
                }
                StreamDiagnostics? stream = member.PlaybackStream;
                // A peer is silent when reads worth at least 5 seconds were requested with no
                // packet received, for example 240000 samples at 48000 Hz. Peers without a
                // playback stream are skipped.
                if (stream != null && stream.ObservedPacketsReceived <= 0
                    && stream.TotalReadRequestedSamples >= audio.SampleRate * 5L)
                {
                    silentMembers.Add(member.Name);
                }
            }
            if (silentMembers.Count > 0)
            {
                // All silent peers are joined into one finding rather than one finding each.
                string names = string.Join("・", silentMembers.Select(n => "「" + n + "」"));
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-peer-audio-missing",
                    names + "から音声が届いていません (状態の通知は届いています)",
                    names + "の状態の通知は 5 秒以内に届いていて、相手は送信 ON・ミュートなしですが、" +
                    "音声パケットが 1 件も届いていません。",
                    "相手の画面ではアバターが動いていても、声だけが届いていない状態です。" +
                    "相手が VST モードなら、モニターの方式を一度 WASAPI か ASIO に切り替えて VST に戻してもらってください。" +
                    "それでも直らなければ、相手にも自己診断を取ってもらってください (送り先・送信失敗が出ます)。"));
            }
        }
    }

    /// <summary>
    /// Reports only when the voice changer is enabled in settings. If it cannot load, only an error
    /// is given; otherwise an info finding comes first, followed by threshold checks.
    /// </summary>
    private static void AddVoiceChangerFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
    {
        VoiceChangerDiagnostics? vc = snapshot.VoiceChanger;
        if (vc == null || !vc.EnabledInSettings)
        {
            return;
        }
        // Returning here skips every other check, since none of the counters apply when the engine
        // did not load.
        if (!vc.NativeUsable)
        {
            result.Findings.Add(Finding(
                "error",
                "local-voice-changer-unusable",
                "ボイスチェンジャーが有効なのに読み込めていません (マイクが無音になります)",
                vc.NativeFailureReason + "。有効のまま処理できないときは、素通しではなく無音を出す設計です " +
                "(生声を一瞬でも流さないため)。相手には声がまったく届きません。",
                "ボイスチェンジャーをオフにするか、アプリを再インストールして SyncueVcCore.dll を復旧してください。"));
            return;
        }

        result.Findings.Add(Finding(
            InfoSeverity,
            "local-voice-changer-config",
            "ボイスチェンジャーの設定",
            FormatVoiceChangerConfig(vc),
            FormatVoiceChangerCounters(vc)));

        // Needs at least 500 tracked blocks and at least 20% of them below the range floor.
        if (vc.PitchObservedBlocks >= 500 && vc.PitchBelowRangeRatio >= 0.2)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-voice-changer-range-mismatch",
                "『声の高さ範囲』が自分の声より高く設定されています",
                $"追跡できた発声の {vc.PitchBelowRangeRatio * 100.0:F0}% が {VoiceRangeLabel(EffectiveRange(vc))} の下限を下回っています。" +
                "下限より低い声はエンジンが周期を追えないため、音程がずれる・ガビる・途切れるが同時に起きます " +
                "(実測で定常ピッチ誤りが 0.6% → 34% まで悪化)。",
                "『声の高さ範囲』を一段下げてください (High → Mid → Low)。下げるほど遅延は増えますが、" +
                "自分の一番低い声より 低い設定にするのが原則です。"));
        }

        // A high silenced share warns. The else branch gives the info result only when gating
        // happened but stayed below the warn ratio.
        if (vc.GateVoiceSeconds >= VoiceChangerGateMinSeconds && vc.GateSilencedRatio >= VoiceChangerGateWarnRatio)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-voice-changer-gate-silence",
                "ボイスチェンジャーが発声中の音を落としています (声の途切れ)",
                $"発声中の {vc.GateSilencedRatio * 100.0:F2}% が無音になっています " +
                $"(途切れ {vc.GateSilencedEvents} 回 / 発声 {vc.GateVoiceSeconds:F0} 秒)。" +
                $"{VoiceRangeLabel(EffectiveRange(vc))} / 検出感度 {vc.VoiceSensitivity * 100f:F0}%。" +
                "生声抑止が ON のとき、無声と判定された区間はドライ素通しではなく無音になります。",
                "自分の声の一番低い音より低い『声の高さ範囲』を選んでください (" + VoiceRangeLabel(EffectiveRange(vc)) +
                " で途切れるなら一段下げる)。検出感度は 100% が最も通しやすい設定です。" +
                "それでも残るなら音程・声質を 0 にして (生声抑止が自動で外れます) 途切れが消えるか確かめてください。"));
        }
        else if (vc.GateVoiceSeconds >= VoiceChangerGateMinSeconds && vc.GateSilencedEvents > 0)
        {
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-voice-changer-gate-ok",
                "ボイスチェンジャーの無声ゲートは正常範囲です",
                $"発声中の {vc.GateSilencedRatio * 100.0:F2}% が無音 (途切れ {vc.GateSilencedEvents} 回 / 発声 {vc.GateVoiceSeconds:F0} 秒)。" +
                "実測の基準値は検出感度 100% で 0.21%、50% で 0.47% です。",
                "この値が小さいのに声が途切れて聞こえる場合、原因はボイスチェンジャーより下流 " +
                "(ASIO の処理超過・GC ストール・回線) です。"));
        }

        // The processed-block check keeps the division defined. For example, 3 over-budget blocks
        // out of 1000 is 0.3%, compared with the shared ratio constant.
        if (vc.ProcessedBlocks > 0)
        {
            double overRatio = (double)vc.OverBudgetBlocks / vc.ProcessedBlocks;
            if (overRatio >= VoiceChangerOverBudgetWarnRatio)
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    "local-voice-changer-over-budget",
                    "ボイスチェンジャーの処理が予算に間に合っていません",
                    $"予算超過 {vc.OverBudgetBlocks:N0} 回 / {vc.ProcessedBlocks:N0} ブロック ({overRatio * 100.0:F2}%)。" +
                    $"処理 最大 {vc.MaxProcessMs:F2}ms / 予算 {vc.LastBudgetMs:F2}ms。" +
                    "0.1% 未満なら次のコールバックで取り返せますが、これを超えると音が途切れます。",
                    "ASIO バッファを大きくする (予算そのものが増える) か、声の高さ範囲を High 寄りにしてください。" +
                    "検出の細かさを粗くしても最悪ブロックは軽くなりません (1 回の解析コストは一定で、変わるのは頻度だけ)。"));
            }
        }

        // Either a silenced or a failed block triggers the warning.
        if (vc.SilencedBlocks > 0 || vc.FailedBlocks > 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-voice-changer-silenced-blocks",
                "ボイスチェンジャーが処理できずに無音を出したブロックがあります",
                $"無音化 {VcCount(vc.SilencedBlocks)} / 失敗 {VcCount(vc.FailedBlocks)} (処理 {VcCount(vc.ProcessedBlocks)})。" +
                "無音化は再構成中 (設定変更・デバイス切替) に音を待たずに落としたぶん、失敗はエンジンが処理を返さなかったぶんです。",
                "設定変更の直後だけなら正常です。操作していないのに増え続ける場合は、" +
                "設定を再適用するタイマーが回り続けていないかを疑ってください。"));
        }
    }

    /// <summary>
    /// Negative counts are shown as a dash; others are formatted with group separators.
    /// </summary>
    internal static string VcCount(long value) =>
        value >= 0 ? value.ToString("N0") : "—";
}
