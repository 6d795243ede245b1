
/*
 * Compares this machine's diagnostics snapshot with the one fetched from the peer and turns the
 * differences into a list of findings about a suspected link break, without changing anything.
 * Analyze finds the target member in the local snapshot and this machine's own entry in the remote
 * snapshot. It adds audio-status notes, then stops early if no remote snapshot arrived. Otherwise
 * it runs a fixed series of checks: one-way audio, probe latency, the remote audio device, VST
 * bridges on both sides, endpoints, network counters, connection rules, versions and directional
 * quality. Each check appends to the one shared Findings list, and Finish then derives the overall
 * Status and Summary from the severities present.
 */
namespace PribeZa.Mcp;

/// <summary>
/// ローカル snapshot とリモート snapshot を突き合わせ、遠隔での「通信断」らしい所見を出す。
/// 「通信が切れている疑い」を提示するだけで、自動修復はしない。
/// </summary>
public static class LinkDiagnosticsAnalyzer
{
    /// <summary>
    /// A playback stream counts as receiving only if its last packet is at most 3000 ms old. The
    /// stale-packet warning starts only above 5000 ms, so a packet aged 4000 ms fails IsReceiving
    /// but raises no stale-audio-packet finding.
    /// </summary>
    internal const long FreshPacketAgeMs = 3_000;
    private const long StalePacketAgeMs = 5_000;
    private const long StaleEndpointAgeMs = 15_000;
    /// <summary>
    /// Used with IsRecent, so a drop aged exactly 30000 ms still counts as recent.
    /// </summary>
    private const long RecentNetworkDropAgeMs = 30_000;
    /// <summary>
    /// Quality windows whose latest sample is older than this are ignored entirely by
    /// AddOneDirectionalQualityFinding.
    /// </summary>
    private const long FreshQualitySampleAgeMs = 5_000;
    /// <summary>
    /// Rates are fractions, not percentages: 0.02 is 2% underruns, 0.005 is 0.5%, and HighLossRate
    /// 0.01 is 1% sequence skips.
    /// </summary>
    private const double HighUnderrunRate = 0.02;
    private const double NoticeUnderrunRate = 0.005;
    private const double HighLossRate = 0.01;

    /// <summary>
    /// Builds one LinkDiagnosisResult for the named peer. remoteResult may carry no snapshot, and
    /// in that case only the audio-status, missing-target and unavailability findings are produced.
    /// </summary>
    public static LinkDiagnosisResult Analyze(
        string memberName,
        DiagnosticsSnapshot local,
        RemoteDiagnosticsResult remoteResult,
        int historyWindowSec = 120)
    {
        // Keeps the history query within 1 to 120 seconds; for example, 300 becomes 120 and 0
        // becomes 1.
        historyWindowSec = Math.Clamp(historyWindowSec, 1, 120);
        // The history is queried before any early return, so it is attached even when the remote
        // snapshot is missing. CapturedAt is local time, while CapturedAtUnixMs is UTC epoch
        // milliseconds.
        var result = new LinkDiagnosisResult
        {
            CapturedAt = DateTime.Now,
            CapturedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            TargetMember = memberName,
            LocalSnapshot = local,
            RemoteResult = remoteResult,
            LocalHistory = DiagnosticsHistory.Instance.Query(memberName, historyWindowSec),
        };

        // localPeer is the target as this machine sees it; remoteSeesLocal is this machine as the
        // peer sees it, looked up by the local room name.
        var localPeer = FindMember(local, memberName);
        var remote = remoteResult.Snapshot;
        // Stays null when no remote snapshot was received, so every later check must accept a null
        // remote view.
        var remoteSeesLocal = remote is null ? null : FindMember(remote, local.Room.MyName);
        result.LocalPeer = LinkPeerView.From(localPeer);
        result.RemotePeer = LinkPeerView.From(remoteSeesLocal);

        // 参考情報: 双方の音声状態（ミュート・リバーブ）。
        // リバーブはアプリ内の送信マイク経路にのみ掛かる簡易機能なので、相手の受信音にも
        // アプリ側の物理ミュートにも反映されないことを所見で明示する。
        foreach (MemberDiagnostics? m in new[] { FindMember(local, local.Room.MyName), localPeer })
        {
            // The first entry is this machine's own member and the second is the target; each one
            // that exists adds exactly one info finding.
            if (m is null)
            {
                continue;
            }

            result.Findings.Add(Finding(
                "info",
                "peer-audio-status",
                $"音声状態: {m.Name}",
                m.AudioStatus?.Describe(m.AudioStatusAgeMs) ?? "音声状態は未取得です（相手側が未対応、またはProbe未受信）。",
                "リバーブはアプリ内の送信マイク経路です。外部機材・DAWの効果や物理ミュートは含みません。"));
        }

        // A missing target is reported, but analysis continues, because the remote snapshot can
        // still show problems on the peer's side.
        if (localPeer is null)
        {
            result.Findings.Add(Finding(
                "error",
                "target-not-in-local-room",
                "ローカルのメンバー一覧に相手がいません",
                $"現在のローカル snapshot では {memberName} が見つかりません。",
                "ルーム参加状態とサーバーのメンバー一覧を確認してください。"));
        }

        // TimedOut picks error over warning. Returning here skips every remote-dependent check,
        // but Finish still sets Status and Summary.
        if (!remoteResult.Received || remote is null)
        {
            result.Findings.Add(Finding(
                remoteResult.TimedOut ? "error" : "warning",
                "remote-diagnostics-unavailable",
                "相手側 snapshot を取得できません",
                remoteResult.Error ?? "リモート診断が応答しませんでした。",
                "相手側のバージョン、リモート診断許可、RabbitHole 経由の疎通を確認してください。"));

            return Finish(result);
        }

        // The first flag comes from the target's playback stream in the local snapshot, and the
        // second from this machine's stream in the remote snapshot. The three branches below read
        // them in that order, and when both are true none of the branches adds anything.
        bool localToRemoteAudioOk = IsReceiving(localPeer);
        bool remoteToLocalAudioOk = IsReceiving(remoteSeesLocal);
        // True if either side has a ping or probe RTT, meaning the control path answered even when
        // audio did not.
        bool controlPlaneHasPingOrProbe = HasPingOrProbe(localPeer) || HasPingOrProbe(remoteSeesLocal);

        // Only one of these three one-way findings can be added, and it is chosen from the two
        // receiving flags computed above.
        if (localToRemoteAudioOk && !remoteToLocalAudioOk)
        {
            result.Findings.Add(Finding(
                "error",
                "one-way-audio-local-to-remote-missing",
                "こちらの音声が相手側に届いていないようです",
                "相手側 snapshot でこちらの playback stream が無い、または最終音声パケットが古い状態です。",
                "自分側の送信設定、相手側での unknown peer drop、NAT/endpoint 更新漏れを優先して確認してください。"));
        }
        else if (!localToRemoteAudioOk && remoteToLocalAudioOk)
        {
            result.Findings.Add(Finding(
                "error",
                "one-way-audio-remote-to-local-missing",
                "相手の音声がこちら側に届いていないようです",
                "ローカル snapshot で相手の playback stream が無い、または最終音声パケットが古い状態です。",
                "相手側の送信設定、こちら側での unknown peer drop、NAT/endpoint 更新漏れを確認してください。"));
        }
        else if (!localToRemoteAudioOk && !remoteToLocalAudioOk)
        {
            result.Findings.Add(Finding(
                "error",
                "audio-both-directions-missing",
                "双方の音声パケットが届いていないようです",
                "メンバー一覧には存在していても、両側の playback stream が更新されていません。",
                "サーバー再参加、endpoint 更新、UDP ブロック、送信停止を確認してください。"));
        }

        // This can be added alongside a one-way or both-directions error, because it depends only
        // on control-plane replies and the remote receiving flag.
        if (controlPlaneHasPingOrProbe && !remoteToLocalAudioOk)
        {
            result.Findings.Add(Finding(
                "warning",
                "control-plane-ok-audio-missing",
                "Ping/Probe は返っていますが、こちらの音声は相手側で確認できません",
                "制御系または probe は応答していますが、相手側でこちらの音声 packet 更新が確認できません。",
                "音声 UDP の宛先 endpoint、送信キュー、相手側 unknown peer drop を確認してください。"));
        }

        // Probe RTT is present, but the one-way split could not be computed, so forward and
        // backward delays stay unknown.
        if (localPeer is not null && localPeer.ProbeRttMs is not null && !localPeer.HasSplitLatency)
        {
            result.Findings.Add(Finding(
                "warning",
                "local-probe-without-split-latency",
                "Probe は返っていますが、こちら側の片方向遅延が確定していません",
                "Probe RTT はありますが dwell 情報が揃っていないため forward/backward を計算できません。",
                "相手側でこちらの音声を受信しているか、Probe payload の dwell 更新を確認してください。"));
        }

        if (remoteSeesLocal is not null && remoteSeesLocal.ProbeRttMs is not null && !remoteSeesLocal.HasSplitLatency)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-probe-without-split-latency",
                "相手側では Probe は返っていますが、片方向遅延が確定していません",
                "相手側 snapshot で Probe RTT はありますが dwell 情報が揃っていません。",
                "こちら側音声の受信状態と self/peer dwell の更新を確認してください。"));
        }

        // Audio-device checks run against the remote snapshot only, while the VST bridge checks
        // below run once for each side.
        AddAudioDeviceFindings(result, remote);
        AddVstBridgeFindings(result, local, "local", "こちら側");
        AddVstBridgeFindings(result, remote, "remote", "相手側");

        // 受信経路の断を「相手側 endpoint 更新が古い」と経路への到達不能で区別する
        AddEndpointFindings(result, localPeer, "local-view", memberName);
        // Runs the same checks from the peer's viewpoint, naming this machine, so finding codes
        // differ only by the view suffix, e.g. stale-endpoint-remote-view.
        AddEndpointFindings(result, remoteSeesLocal, "remote-view", local.Room.MyName);

        // Network drop checks run on each side's own counters, and each side gets its own code
        // prefix.
        AddNetworkCounterFindings(result, local.Network, "local", "ローカル側");
        AddNetworkCounterFindings(result, remote.Network, "remote", "相手側");

        // ConnectionFindingRules output is copied field by field into findings, keeping its
        // severity strings unchanged.
        foreach (var rule in ConnectionFindingRules.For(local.Network, "local", "この PC"))
        {
            result.Findings.Add(Finding(rule.Severity, rule.Code, rule.Title, rule.Detail, rule.Suggestion));
        }

        foreach (var rule in ConnectionFindingRules.For(remote.Network, "remote", "相手"))
        {
            result.Findings.Add(Finding(rule.Severity, rule.Code, rule.Title, rule.Detail, rule.Suggestion));
        }

        // Only the app versions are compared here.
        AddRuntimeFindings(result, local.Runtime, remote.Runtime);

        AddDirectionalQualityFindings(result, localPeer, remoteSeesLocal);
        // The fallback is added only if the list is still empty at this point, and info findings
        // count toward that.
        if (result.Findings.Count == 0)
        {
            result.Findings.Add(Finding(
                "info",
                "no-obvious-link-fault",
                "明確な通信断は見つかりません",
                "双方の snapshot で音声パケット更新、Ping/Probe、主要カウンタに大きな異常は見つかりませんでした。",
                "一瞬だけの途切れを追う場合は時系列履歴で確認してください。"));
        }

        return Finish(result);
    }

    private static LinkDiagnosisResult Finish(LinkDiagnosisResult result)
    {
        // Any error makes the status error; otherwise any warning makes it warning; a list holding
        // only info findings, or nothing, yields ok.
        result.Status = result.Findings.Any(f => f.Severity == "error") ? "error"
            : result.Findings.Any(f => f.Severity == "warning") ? "warning"
            : "ok";
        // OrderByDescending is stable, so among findings of equal rank the one added first
        // supplies the Summary. For example, with an info finding followed by two warnings, the
        // first warning's title wins; an empty list gives "".
        result.Summary = result.Findings
            .OrderByDescending(f => SeverityRank(f.Severity))
            .FirstOrDefault()?.Title ?? "";

        return result;
    }

    /// <summary>
    /// Any severity string other than the three known ones ranks 0, below info.
    /// </summary>
    private static int SeverityRank(string severity)
    {
        return severity switch
        {
            "error" => 3,
            "warning" => 2,
            "info" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// The name match is ordinal and case-sensitive, and with duplicate names the first member in
    /// list order is returned.
    /// </summary>
    private static MemberDiagnostics? FindMember(DiagnosticsSnapshot snapshot, string name)
    {
        return snapshot.Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal));
    }

    private static bool HasPingOrProbe(MemberDiagnostics? member)
    {
        return member?.PingMs is not null || member?.ProbeRttMs is not null;
    }

    /// <summary>
    /// Receiving requires a playback stream, at least one observed packet, and a last-packet age
    /// that is unknown or at most 3000 ms. For example, ages of 2500 and null both return true,
    /// while 3001 returns false.
    /// </summary>
    private static bool IsReceiving(MemberDiagnostics? member)
    {
        if (member?.PlaybackStream is null)
        {
            return false;
        }

        if (member.PlaybackStream.ObservedPacketsReceived <= 0)
        {
            return false;
        }

        return member.LastPlaybackPacketAgeMs is null || member.LastPlaybackPacketAgeMs <= FreshPacketAgeMs;
    }

    /// <summary>
    /// 相手側のオーディオデバイス（ASIO）と送信状態に関する所見。
    /// </summary>
    private static void AddAudioDeviceFindings(LinkDiagnosisResult result, DiagnosticsSnapshot remote)
    {
        // In VST input mode the ASIO checks below are skipped, and the mode is compared ignoring
        // case.
        bool remoteVstInput = string.Equals(remote.Audio.InputMode, "VST", StringComparison.OrdinalIgnoreCase);
        // This applies only when ASIO is selected, the input is not VST, and ASIO reports that it
        // is not running.
        if (remote.Audio.UseAsio && !remoteVstInput && !remote.Audio.AsioRunning)
        {
            result.Findings.Add(Finding(
                "error",
                "remote-asio-stopped",
                "相手側の ASIO が止まっているようです",
                "相手側は ASIO 入力モードですが、AsioRunning=false です。",
                "相手側の ASIO デバイス選択と開始状態を確認してください。"));
        }

        // These are counters for the last 60 seconds; the cumulative miss count since startup
        // appears only in the detail text.
        var asioWindow = remote.Audio.ObservedAsioCallbackRecent60Sec;
        if (remote.Audio.UseAsio && !remoteVstInput && remote.Audio.AsioRunning
            && asioWindow.ProcessingDeadlineMissCount > 0)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-asio-callback-deadline-miss",
                "相手側の ASIO コールバック処理が周期を超えた記録があります",
                $"相手側の直近{asioWindow.WindowSec}秒 deadline miss={asioWindow.ProcessingDeadlineMissCount}, " +
                $"process max={FormatMs(asioWindow.ProcessingMaxMs)}, period={FormatMs(remote.Audio.ObservedAsioBufferMs)} です。" +
                $"起動後累積 miss={remote.Audio.ObservedAsioCallbackDeadlineMissCount}。",
                "相手側で ASIO バッファサイズを上げる、ローカル録音/波形取得/同期テストを止める、USB 接続やDPC遅延を確認してください。"));
        }

        if (remote.Audio.MicMuted)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-mic-muted",
                "相手側のマイクがミュートになっています",
                "相手側 snapshot で MicMuted=true です。",
                "相手の声が届かない場合はミュート状態を解除してください。"));
        }

        // When the native send path is active, progress is judged by blocks written to its Tx
        // ring. Otherwise the send/mic stream packet count is used, and the else-if keeps these
        // two warnings mutually exclusive.
        bool nativeSendActive = remote.NativeAudioCore.Active && remote.NativeAudioCore.SendPathActive;
        // Looks up the mixer named "send" and its stream named "mic", both ignoring case; the
        // result is null if either is absent.
        var remoteMicStream = FindStream(remote, "send", "mic");
        if (remote.Audio.SendVoiceEnabled &&
            !remote.Audio.MicMuted &&
            remote.Audio.UseAsio &&
            !remoteVstInput &&
            remote.Audio.AsioRunning &&
            nativeSendActive &&
            remote.NativeAudioCore.TxBlocksWritten == 0)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-native-tx-not-updating",
                "相手側のネイティブ送信リングがまだ更新されていません",
                "ASIO とネイティブ送信は有効ですが、Tx リングへの書き込みが 0 ブロックです。",
                "相手側の入力チャンネル、送信ボタン、マイク入力を確認してください。"));
        }
        else if (remote.Audio.SendVoiceEnabled &&
            !remote.Audio.MicMuted &&
            remote.Audio.UseAsio &&
            !remoteVstInput &&
            remote.Audio.AsioRunning &&
            !nativeSendActive &&
            remoteMicStream is not null &&
            remoteMicStream.ObservedPacketsReceived == 0)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-mic-stream-not-updating",
                "相手側の送信マイクストリームがまだ更新されていません",
                "ASIO は動作中ですが、send/mic の packet count が 0 です。",
                "相手側の入力チャンネル、送信ボタン、マイク入力を確認してください。"));
        }

        // Reported independently of the ASIO and stream checks above, so it can appear together
        // with remote-mic-muted.
        if (!remote.Audio.SendVoiceEnabled)
        {
            result.Findings.Add(Finding(
                "warning",
                "remote-send-voice-disabled",
                "相手側の音声送信がオフになっています",
                "相手側 snapshot で SendVoiceEnabled=false です。",
                "相手からの音声が届かない場合は、相手側の「送信」を確認してください。"));
        }

        // Voice-changer findings are part of the remote audio checks and are never run for the
        // local snapshot here.
        AddRemoteVoiceChangerFindings(result, remote);
    }

    /// <summary>
    /// 相手側でボイスチェンジャーが有効な場合の所見（読込失敗、無音ゲート、処理予算超過）。
    /// </summary>
    private static void AddRemoteVoiceChangerFindings(LinkDiagnosisResult result, DiagnosticsSnapshot remote)
    {
        // A snapshot without voice-changer data, or with the feature disabled in settings,
        // produces no findings.
        var vc = remote.VoiceChanger;
        if (vc is null || !vc.EnabledInSettings)
        {
            return;
        }

        if (!vc.NativeUsable)
        {
            // ネイティブ読込失敗のまま有効だと、相手の声は素通しではなく無音になる。
            result.Findings.Add(Finding(
                "error",
                "remote-voice-changer-unusable",
                "相手側のボイスチェンジャーが読み込めていません (相手の声が無音になります)",
                $"相手側 snapshot: {vc.NativeFailureReason}。有効のまま処理できないときは素通しではなく無音を出す設計です。",
                "相手にボイスチェンジャーをオフにしてもらうか、アプリの再インストールを案内してください。"));
            // When native processing is unusable, the config, gate and budget checks are skipped,
            // because their counters would be meaningless.
            return;
        }

        // The config text goes into Detail and the counters into SuggestedAction; both formatters
        // live in LocalDiagnosticsAnalyzer.
        result.Findings.Add(Finding(
            "info",
            "remote-voice-changer-config",
            "相手側のボイスチェンジャー設定",
            LocalDiagnosticsAnalyzer.FormatVoiceChangerConfig(vc),
            LocalDiagnosticsAnalyzer.FormatVoiceChangerCounters(vc)));

        // 声の下限より低い区間でバツンと無音化する。実カウンタは増えないので
        // seq_skip/欠落には現れない。判定対象は「発声中」の時間にしている。
        if (vc.GateVoiceSeconds >= 5 && vc.GateSilencedRatio >= 0.01)
        {
            // Requires at least 5 seconds of voiced time and at least 1% of it silenced. For
            // example, 20 s of voice with a ratio of 0.015 is reported as 1.50%.
            result.Findings.Add(Finding(
                "warning",
                "remote-voice-changer-gate-silence",
                "相手側のボイスチェンジャーが発声中の音を落としています (声の途切れ)",
                $"相手側の発声中 {vc.GateSilencedRatio * 100d:F2}% が無音 " +
                $"(途切れ {vc.GateSilencedEvents} 回 / 発声 {vc.GateVoiceSeconds:F0} 秒)。" +
                $"{LocalDiagnosticsAnalyzer.VoiceRangeLabel(vc.EffectiveVoiceRange)} / 検出感度 {vc.VoiceSensitivity * 100f:F0}%。" +
                "無声と判定された区間が無音になっているので、こちら側の underrun や seqSkip には現れません。",
                "相手に『声の高さ範囲』を一段低いものへ変えてもらってください (自分の声の一番低い音より低いものを選ぶ)。" +
                "検出感度は 100% が最も通しやすい設定です。"));
        }

        // 処理ブロックの0.1%以上が予算超過 = 相手のCPUプロファイルに合っていない。
        if (vc.ProcessedBlocks > 0
            && (double)vc.OverBudgetBlocks / vc.ProcessedBlocks >= 0.001)
        {
            // The ProcessedBlocks > 0 check above prevents division by zero. For example, 12
            // over-budget blocks out of 10,000 gives 0.12%, which meets the 0.1% threshold.
            result.Findings.Add(Finding(
                "warning",
                "remote-voice-changer-over-budget",
                "相手側のボイスチェンジャーが処理に間に合っていません",
                $"予算超過 {vc.OverBudgetBlocks:N0} / {vc.ProcessedBlocks:N0} ブロック " +
                $"({100d * vc.OverBudgetBlocks / vc.ProcessedBlocks:F2}%)、処理 最大 {vc.MaxProcessMs:F2}ms / 予算 {vc.LastBudgetMs:F2}ms。",
                "相手に ASIO バッファを大きくしてもらうか、声の高さ範囲を High 寄りにしてもらってください。"));
        }
    }

    private static string FormatMs(double? value)
    {
        // A null value prints as "-"; otherwise the value is shown with two decimals plus "ms".
        return value is null ? "-" : $"{value.Value:F2}ms";
    }

    private static void AddVstBridgeFindings(LinkDiagnosisResult result, DiagnosticsSnapshot snapshot, string sideCode, string sideLabel)
    {
        // The bridge is examined if VST is the input mode or if any session is reported, whether
        // through the count or the list.
        bool vstInput = string.Equals(snapshot.Audio.InputMode, "VST", StringComparison.OrdinalIgnoreCase);
        bool anyVst = snapshot.VstBridge.SessionCount > 0 || snapshot.VstBridge.Sessions.Count > 0;
        if (!vstInput && !anyVst)
        {
            return;
        }

        if (vstInput && !snapshot.VstBridge.IsRunning)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-vst-bridge-not-running",
                $"{sideLabel}の VST Bridge が起動していないようです",
                "InputMode=VST ですが VstBridge.IsRunning=false です。",
                "VST入力を使う場合は、アプリ側の VST Bridge と DAW 側プラグインの接続状態を確認してください。"));
        }

        // When the session count is zero in VST mode, the method returns before the sessions list
        // is walked, so no ring or per-session findings are added.
        if (vstInput && snapshot.VstBridge.SessionCount == 0)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-vst-session-missing",
                $"{sideLabel}で VST セッションが見つかりません",
                "InputMode=VST ですが、アプリが接続中の VST/DAW セッションを検出していません。",
                "DAW側のプラグインが読み込まれているか、プラグイン側の接続状態を確認してください。"));
            return;
        }

        // The loop also runs when the input is not VST but sessions exist; only the quiet-input
        // check below requires VST input.
        foreach (var session in snapshot.VstBridge.Sessions)
        {
            if (!session.IsConnected)
            {
                result.Findings.Add(Finding(
                    "warning",
                    $"{sideCode}-vst-session-stale",
                    $"{sideLabel}の VST セッションが切断されている可能性があります",
                    $"SessionId={session.SessionId}, IsConnected={session.IsConnected}, LastSeenAgeMs={session.LastSeenAgeMs} です。",
                    "DAWの再生/録音エンジン、プラグインの有効状態、アプリとの接続を確認してください。"));
            }

            // Both directions are checked for every session, and each ring can add its own
            // missing, closed or overfilled finding.
            AddVstRingFinding(result, sideCode, sideLabel, "vst-to-app", "VST→アプリ", session.VstToAppRing);
            AddVstRingFinding(result, sideCode, sideLabel, "app-to-vst", "アプリ→VST", session.AppToVstRing);

            // This is only info, because silence also matches: the session is connected, the ring
            // is open, no frames were read, the peak is at most 0.0001 and the ring holds no
            // frames.
            if (vstInput && session.IsConnected &&
                session.VstToAppRing?.IsOpen == true &&
                session.LastReadFrames <= 0 &&
                session.InputPeak <= 0.0001f &&
                session.VstToAppRing.FillFrames == 0)
            {
                result.Findings.Add(Finding(
                    "info",
                    $"{sideCode}-vst-input-quiet",
                    $"{sideLabel}の VST 入力がまだ更新されていないようです",
                    $"SessionId={session.SessionId}, LastReadFrames={session.LastReadFrames}, InputPeak={session.InputPeak:F4}, {FormatVstRing(session.VstToAppRing)}",
                    "無音中なら問題ありません。声を出しても変わらない場合は、DAW側の入力ルーティングとプラグインの挿入位置を確認してください。"));
            }
        }
    }

    private static void AddVstRingFinding(
        LinkDiagnosisResult result,
        string sideCode,
        string sideLabel,
        string directionCode,
        string directionLabel,
        VstBridgeRingDiagnostics? ring)
    {
        // A null ring returns right away, while an existing ring can be reported as both closed
        // and overfilled.
        if (ring is null)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-{directionCode}-ring-missing",
                $"{sideLabel}の {directionLabel} バッファが開けていません",
                "VST Bridge セッションはありますが、共有メモリ ring の状態が取得できません。",
                "DAW側プラグインとの接続をいったん切り直して再確認してください。"));
            return;
        }

        if (!ring.IsOpen)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-{directionCode}-ring-closed",
                $"{sideLabel}の {directionLabel} バッファが閉じています",
                FormatVstRing(ring),
                "DAW側プラグインとの接続をいったん切り直して再確認してください。"));
        }

        if (ring.IsOverfilled)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-{directionCode}-ring-overfilled",
                $"{sideLabel}の {directionLabel} バッファが大きく溜まっています",
                FormatVstRing(ring),
                "DAW/VST側またはアプリ側のどちらかが読み出せていない可能性があります。再生状態、プラグイン有効状態、CPU負荷を確認してください。"));
        }
    }

    private static string FormatVstRing(VstBridgeRingDiagnostics ring)
    {
        // Missing fill time or fill percent prints as "-", so the detail string keeps the same
        // shape.
        var fillMs = ring.FillMs.HasValue ? $"{ring.FillMs.Value:F2} ms" : "-";
        var fillPercent = ring.FillPercent.HasValue ? $"{ring.FillPercent.Value:F1}%" : "-";
        return $"fill={ring.FillFrames}/{ring.CapacityFrames} frames ({fillMs}, {fillPercent}), xruns={ring.Xruns}";
    }

    private static void AddEndpointFindings(
        LinkDiagnosisResult result,
        MemberDiagnostics? member,
        string view,
        string name)
    {
        if (member is null)
        {
            return;
        }

        // More than 15000 ms since the member-list update raises a warning; exactly 15000 does
        // not.
        if (member.LastMemberListUpdateAgeMs > StaleEndpointAgeMs)
        {
            result.Findings.Add(Finding(
                "warning",
                $"stale-endpoint-{view}",
                $"{view} で {name} の endpoint 更新が古いです",
                $"最終更新から {member.LastMemberListUpdateAgeMs} ms 経過しています。",
                "セッション切れ、サーバー再起動後の再参加漏れ、NAT endpoint 変更を確認してください。"));
        }

        // The pattern match is false when the age is null, so only a known age above 5000 ms with
        // an existing stream is reported.
        if (member.PlaybackStream is not null &&
            member.LastPlaybackPacketAgeMs is > StalePacketAgeMs)
        {
            result.Findings.Add(Finding(
                "warning",
                $"stale-audio-packet-{view}",
                $"{view} で {name} の音声パケット更新が止まっています",
                $"最後の playback packet から {member.LastPlaybackPacketAgeMs} ms 経過しています。",
                "該当方向の UDP 音声パケットが届いていない可能性があります。"));
        }
    }

    private static void AddNetworkCounterFindings(
        LinkDiagnosisResult result,
        NetworkDiagnostics network,
        string sideCode,
        string sideLabel)
    {
        // A null drop age means no recorded drop and never counts as recent.
        if (IsRecent(network.LastRecvUnknownPeerDropAgeMs, RecentNetworkDropAgeMs))
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-unknown-peer-drop",
                $"{sideLabel}で最近 unknown peer drop が発生しています",
                $"RecvUnknownPeerDropCount={network.RecvUnknownPeerDropCount}, LastRecvUnknownPeerDropAgeMs={network.LastRecvUnknownPeerDropAgeMs} です。",
                "相手の endpoint がメンバー一覧とずれている、または古いセッションから音声が届いている可能性があります。"));
        }

        // A recent send drop, a recent receive drop, or both produce a single queue-drop finding
        // with all four counters.
        bool hasRecentQueueDrop =
            IsRecent(network.LastSendDropAgeMs, RecentNetworkDropAgeMs) ||
            IsRecent(network.LastRecvDropAgeMs, RecentNetworkDropAgeMs);
        if (hasRecentQueueDrop)
        {
            result.Findings.Add(Finding(
                "warning",
                $"{sideCode}-queue-drop",
                $"{sideLabel}で最近 送受信キュー drop が発生しています",
                $"SendDropCount={network.SendDropCount}, LastSendDropAgeMs={network.LastSendDropAgeMs}, RecvDropCount={network.RecvDropCount}, LastRecvDropAgeMs={network.LastRecvDropAgeMs} です。",
                "CPU負荷、送信先数、受信処理の詰まりを確認してください。"));
        }
    }

    private static bool IsRecent(long? ageMs, long thresholdMs)
    {
        // The threshold is inclusive: with 30000, an age of 30000 is recent and 30001 is not.
        return ageMs is not null && ageMs.Value <= thresholdMs;
    }

    private static void AddRuntimeFindings(
        LinkDiagnosisResult result,
        RuntimeDiagnostics local,
        RuntimeDiagnostics remote)
    {
        // 相手が古いビルドだと、新しい診断項目（split latency、runtime、probe）が無い。
        if (!string.IsNullOrWhiteSpace(local.AppVersion) &&
            !string.IsNullOrWhiteSpace(remote.AppVersion) &&
            !string.Equals(local.AppVersion, remote.AppVersion, StringComparison.OrdinalIgnoreCase))
        {
            // Blank versions on either side suppress this note; otherwise versions are compared
            // ignoring case.
            result.Findings.Add(Finding(
                "info",
                "app-version-different",
                "こちら側と相手側のアプリバージョンが異なります",
                $"こちら={local.AppVersion}, 相手={remote.AppVersion} です。",
                "片側だけ古い挙動が出る場合は、双方のビルドを揃えてから再確認してください。"));
        }
    }

    private static void AddDirectionalQualityFindings(
        LinkDiagnosisResult result,
        MemberDiagnostics? localPeer,
        MemberDiagnostics? remoteSeesLocal)
    {
        // Each direction pairs two observers: for this direction, the local view of the peer's
        // remote-quality window and the peer's view of this machine's local-quality window.
        AddOneDirectionalQualityFinding(
            result,
            "local-to-remote",
            "こちら→相手",
            ("こちら観測", localPeer?.RemoteQuality10s),
            ("相手観測", remoteSeesLocal?.LocalQuality10s));

        AddOneDirectionalQualityFinding(
            result,
            "remote-to-local",
            "相手→こちら",
            ("こちら観測", localPeer?.LocalQuality10s),
            ("相手観測", remoteSeesLocal?.RemoteQuality10s));

        // Only the local view of the peer's stream is checked for oversized packets.
        AddPeerPacketOversizedFinding(result, localPeer);
    }

    private static void AddPeerPacketOversizedFinding(LinkDiagnosisResult result, MemberDiagnostics? localPeer)
    {
        var stream = localPeer?.PlaybackStream;
        if (stream is null)
        {
            return;
        }

        // 受信パケットの平均ペイロード量。
        if (stream.ObservedPacketsReceived <= 0 || stream.TotalBytes <= 0)
        {
            return;
        }

        // Integer division gives the average bytes per packet; for example, 1,000,000 bytes over
        // 800 packets gives 1250.
        long average = stream.TotalBytes / stream.ObservedPacketsReceived;
        // The average is clamped to int.MaxValue before the cast, so a very large value cannot
        // wrap negative.
        if (!SendPacketSizing.ExceedsBudget((int)Math.Min(average, int.MaxValue)))
        {
            return;
        }

        result.Findings.Add(Finding(
            "warning",
            "peer-packet-oversized",
            "相手の送信パケットが大きく、IP 断片化しています",
            $"受信パケットの平均ペイロードが {average:N0} B で、MTU の目安 " +
            $"({SendPacketSizing.MaxDatagramWithoutFragmentation:N0} B) を超えています。" +
            "断片が 1 つ落ちるとパケット全体が失われるため、ロス率が実質的に増幅されます。",
            "相手側の ASIO バッファを下げる (ステレオなら 256 以下)、または送信をモノラルにしてください。" +
            "相手のアプリが古い場合は更新すると自動で分割送信されます。"));
    }

    private static void AddOneDirectionalQualityFinding(
        LinkDiagnosisResult result,
        string codePrefix,
        string label,
        params (string Label, QualityDiagnostics? Quality)[] observations)
    {
        // Only observations marked Valid whose latest sample is at most 5000 ms old are kept; if
        // none remain, nothing is reported.
        var valid = observations
            .Where(o => o.Quality?.Valid == true && IsRecent(o.Quality.LatestSampleAgeMs, FreshQualitySampleAgeMs))
            .ToArray();
        if (valid.Length == 0)
        {
            return;
        }

        // One observer crossing a threshold is enough. For example, a seq-skip rate of 0.012 on
        // either side raises the loss warning.
        bool loss = valid.Any(o => o.Quality!.SeqSkipRate >= HighLossRate);
        bool highUnderrun = valid.Any(o => o.Quality!.UnderrunRate >= HighUnderrunRate);
        bool noticeUnderrun = valid.Any(o => o.Quality!.UnderrunRate >= NoticeUnderrunRate);

        // Every kept observation goes into one detail string, and all findings from this direction
        // share it.
        string detail = string.Join("; ", valid.Select(o => FormatQualityObservation(o.Label, o.Quality!)));

        if (loss)
        {
            result.Findings.Add(Finding(
                "warning",
                $"quality-loss-{codePrefix}",
                $"{label}の音声で、パケットロスの可能性があります",
                detail,
                "ネットワークロス、Wi-Fi、VPN、NAT経路を確認してください。"));
        }

        // High and notice are exclusive. An underrun rate of 0.03 gives only the high warning,
        // while 0.01 gives only the notice.
        if (highUnderrun)
        {
            result.Findings.Add(Finding(
                "warning",
                $"quality-underrun-high-{codePrefix}",
                $"{label}の音声で、音切れが出やすい状態です",
                detail,
                "ジッタバッファ、AutoTune、CPU負荷、パケット到着間隔を確認してください。"));
        }
        else if (noticeUnderrun)
        {
            result.Findings.Add(Finding(
                "info",
                $"quality-underrun-notice-{codePrefix}",
                $"{label}の音声で、少しだけ音切れの兆候があります",
                detail,
                "音切れが体感される場合はジッタバッファと到着間隔の履歴を確認してください。"));
        }
    }

    private static string FormatQualityObservation(string label, QualityDiagnostics quality)
    {
        // The P2 format scales fractions to percentages, so 0.0123 is shown as about 1.23%.
        return $"{label}: " +
               $"UnderrunRate={quality.UnderrunRate:P2}, " +
               $"SeqSkipRate={quality.SeqSkipRate:P2}, " +
               $"WindowSec={quality.WindowSec:F1}, " +
               $"LatestAgeMs={quality.LatestSampleAgeMs}";
    }

    private static StreamDiagnostics? FindStream(
        DiagnosticsSnapshot snapshot,
        string mixerName,
        string streamName)
    {
        // Mixer and stream names match ignoring case, and the first match wins.
        var mixer = snapshot.Mixers.FirstOrDefault(m => string.Equals(m.Name, mixerName, StringComparison.OrdinalIgnoreCase));
        return mixer?.Streams.FirstOrDefault(s => string.Equals(s.Name, streamName, StringComparison.OrdinalIgnoreCase));
    }

    private static LinkDiagnosisFinding Finding(
        string severity,
        string code,
        string title,
        string detail,
        string suggestion)
    {
        // The severity string must be "error", "warning" or "info" to be ranked above 0 by
        // SeverityRank and to affect Status in Finish.
        return new LinkDiagnosisFinding
        {
            Severity = severity,
            Code = code,
            Title = title,
            Detail = detail,
            SuggestedAction = suggestion,
        };
    }
}

/// <summary>
/// Holds the outcome of one Analyze call: identifying fields, the derived status and summary, the
/// ordered findings, and the raw inputs for later inspection.
/// </summary>
public sealed class LinkDiagnosisResult
{
    /// <summary>
    /// This identifier marks the result's shape; by default every instance reports the same value.
    /// </summary>
    public string SchemaVersion { get; set; } = "remote-link-diagnosis-v1";
    public DateTime CapturedAt { get; set; }

    /// <summary>
    /// 調査実施時刻（UTC Unix epoch ミリ秒）。JSON消費側は値を直接使えばよく、タイムゾーン換算しない。
    /// </summary>
    public long CapturedAtUnixMs { get; set; }
    public string TargetMember { get; set; } = "";
    /// <summary>
    /// Stays empty until Finish runs, then holds "error", "warning" or "ok".
    /// </summary>
    public string Status { get; set; } = "";
    public string Summary { get; set; } = "";
    public LinkPeerView? LocalPeer { get; set; }
    public LinkPeerView? RemotePeer { get; set; }
    /// <summary>
    /// Findings stay in the order the checks added them, and Summary takes the first title among
    /// those with the highest severity.
    /// </summary>
    public List<LinkDiagnosisFinding> Findings { get; set; } = new();

    /// <summary>
    /// Both raw inputs are kept, so a reader can check a finding against the exact values it came
    /// from.
    /// </summary>
    public DiagnosticsSnapshot? LocalSnapshot { get; set; }
    public RemoteDiagnosticsResult? RemoteResult { get; set; }

    // 調査実施時点のローカル時系列履歴（窓は既定120秒）。
    public DiagnosticsHistoryResult? LocalHistory { get; set; }
}
