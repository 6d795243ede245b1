/*
 * Turns one diagnostics snapshot into local findings, each added to result.Findings with a
 * severity, an id, a title, a detail text and a suggested action. Network drop counters and room
 * upstream state give room-level warnings. Route checks compare per-peer IPv4 and IPv6
 * last-receive ages to tell apart "nothing arrives", "only control traffic arrives" and "the peer
 * does not confirm our audio". Native receive counters and per-peer native stats give receive-path
 * and playback findings. The helpers NothingReceivedFrom, ControlOnlyFrom, Ipv6ReceiveMissing and
 * DescribeNothingReceived are shared by AddRouteFindings and AddPeerFindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa.Mcp;

public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// Adds up to two warnings: one when an unknown-peer drop happened recently, and one for recent
    /// send or receive queue drops. Recency is decided by IsRecent against RecentNetworkDropAgeMs.
    /// The cumulative counts are printed only as context.
    /// </summary>
    private static void AddNetworkCounterFindings(LocalDiagnosisResult result, NetworkDiagnostics network)
    {
        if (IsRecent(network.LastRecvUnknownPeerDropAgeMs, RecentNetworkDropAgeMs))
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-unknown-peer-drop",
                "最近 unknown peer drop が発生しています",
                $"RecvUnknownPeerDropCount={network.RecvUnknownPeerDropCount}, LastRecvUnknownPeerDropAgeMs={network.LastRecvUnknownPeerDropAgeMs} です。",
                "相手の endpoint がメンバー一覧とずれている、または古いセッションから音声が届いている可能性があります。"));
        }

        // Both directions are checked first and then share one "local-queue-drop" finding. A
        // recent drop on either side reports the counts and ages of both sides together.
        var sendDrop = IsRecent(network.LastSendDropAgeMs, RecentNetworkDropAgeMs);
        var recvDrop = IsRecent(network.LastRecvDropAgeMs, RecentNetworkDropAgeMs);
        if (sendDrop || recvDrop)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-queue-drop",
                "最近 送受信キュー drop が発生しています",
                $"SendDropCount={network.SendDropCount}, LastSendDropAgeMs={network.LastSendDropAgeMs}, RecvDropCount={network.RecvDropCount}, LastRecvDropAgeMs={network.LastRecvDropAgeMs} です。",
                "CPU負荷、送信先数、受信処理の詰まりを確認してください。"));
        }
    }

    /// <summary>
    /// Returns early when there is no room or no remote peer. The capacity check and the upstream
    /// check are independent, so one room can get both findings. All upstream wording comes from
    /// UpstreamWarningPolicy.
    /// </summary>
    private static void AddUpstreamFindings(LocalDiagnosisResult result, RoomDiagnostics? room)
    {
        if (room is null || room.RemotePeerCount <= 0)
        {
            return;
        }

        // The limit is 16 remote peers, 17 with self. For example, 17 remote peers gives the
        // warning and 16 does not.
        if (room.RemotePeerCount > 16)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-room-over-capacity",
                UpstreamWarningPolicy.OverCapacityTitle(room.RemotePeerCount),
                $"このアプリが同時に音を繋げられる相手は {16} 人 (自分を含めて {17} 人) までです。"
                    + "それを超えた相手の声は聞こえません。",
                "人数を減らしてください。"));
        }

        // The upstream finding follows the room's own UpstreamWarning flag; no bandwidth threshold
        // is checked here.
        if (room.UpstreamWarning)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-upstream-high",
                UpstreamWarningPolicy.Title(room.UpstreamEstimateKbps),
                UpstreamWarningPolicy.Detail(
                    room.UpstreamEstimateKbps,
                    room.RemotePeerCount,
                    room.UpstreamSendChannels,
                    room.UpstreamFecEnabled),
                UpstreamWarningPolicy.SuggestedAction(room.UpstreamFecEnabled, room.UpstreamSendChannels)));
        }
    }

    /// <summary>
    /// True when the route exists, the connection is at least RouteJudgeAfterMs old, and neither
    /// family has received within 10000 ms. A null age counts as stale because nothing has arrived
    /// on that family. Example: v4 null and v6 12000 gives true; v4 null and v6 9000 gives false.
    /// </summary>
    private static bool NothingReceivedFrom(PeerRouteDiagnostics? r)
    {
        bool Stale(long? age) => age == null || age > 10000;
        return r != null && r.ConnectionAgeMs >= RouteJudgeAfterMs && Stale(r.LastRecvV4AgeMs) && Stale(r.LastRecvV6AgeMs);
    }

    /// <summary>
    /// Returns the freshest receive age of the two families in ageMs, and true when it is within
    /// 10000 ms. ageMs starts at long.MaxValue, so with both ages null it stays there and the
    /// result is false. Example: v4 3000 and v6 8000 gives ageMs 3000 and true. Callers use it only
    /// after the native ring got zero frames, so "something arrives" here means non-audio traffic.
    /// </summary>
    private static bool ControlOnlyFrom(PeerRouteDiagnostics? r, out long ageMs)
    {
        ageMs = long.MaxValue;
        if (r is null || r.ConnectionAgeMs < RouteJudgeAfterMs)
        {
            return false;
        }

        if (r.LastRecvV4AgeMs is { } v4)
        {
            ageMs = Math.Min(ageMs, v4);
        }

        if (r.LastRecvV6AgeMs is { } v6)
        {
            ageMs = Math.Min(ageMs, v6);
        }

        return ageMs <= 10000;
    }

    /// <summary>
    /// Returns an Info explanation when the peer's own audio status is fresh (under 10 s) and shows
    /// it is not sending. Otherwise it returns a Warning that points at the network path between
    /// the two sides. The reasons are checked in order: send switch off, then device stopped, then
    /// mic muted.
    /// </summary>
    private static (string detail, string action, string severity) DescribeControlOnly(
        MemberDiagnostics m,
        long controlAgeMs)
    {
        // A null route counts as 0. Integer division truncates, so 59,999 ms shows as 59 seconds.
        var connectionAgeSec = (m.Route?.ConnectionAgeMs ?? 0) / 1000;
        if (m.AudioStatusAgeMs is { } statusAge
            && statusAge < 10000
            && m.AudioStatus is { } status
            && (!status.MicSendEnabled || !status.Running || status.MicMuted))
        {
            var why = !status.MicSendEnabled
                ? "「声を送る」が OFF"
                : !status.Running ? "相手の音声機器が止まっています" : "マイクをミュートしています";

            return (
                $"相手は今、声を送っていません ({why})。"
                    + $" 制御の通信は {controlAgeMs:N0}ms 前にも届いています。",
                "相手が声を送り始めれば届きます。",
                InfoSeverity);
        }

        return (
            $"この相手からの制御の通信 (ping の応答・受信の報告) は {controlAgeMs:N0}ms 前にも届いていますが、"
                + $"音声は接続から {connectionAgeSec:N0} 秒のあいだ 1 通も届いていません (対応表に無い送信元からの音声も 0 件)。"
                + " 同じ相手・同じ経路の小さいパケットだけが通り、音声はこの PC に届く前で止まっています。",
            "相手とこちらの回線の組み合わせで起きることがあります (IPv4 だけの相手から、IPv4 を何世帯かで分け合う回線"
                + " (MAP-E) のこちらへ、入り直すたびに通ったり通らなかったりした例があります)。どちらかがアプリを再起動して入り直すと通ることがあります。"
                + " 相手が IPv6 を使えるようにすると、この組は IPv4 を通らなくなります。"
                + "こちらのルーターのファイアウォール・攻撃防御の設定やセキュリティソフトで止められていないかも確認してください。"
                + "相手の自己診断に「こちらの音が届いていないようです」が出ていれば確定です。",
            WarningSeverity);
    }

    /// <summary>
    /// Needs self to have an IPv6 candidate. v6Peers counts other members whose route has an IPv6
    /// candidate and a connection at least 10 s old. The result is true only when at least one such
    /// peer exists, none of them ever recorded an IPv6 receive, and some member was heard on IPv4
    /// within 10 s.
    /// </summary>
    private static bool Ipv6ReceiveMissing(DiagnosticsSnapshot snapshot, out int v6Peers)
    {
        v6Peers = 0;

        var selfRoute = snapshot.Members.Find(m => m.IsMe)?.Route;
        if (selfRoute is null || !selfRoute.HasV6Candidate)
        {
            return false;
        }

        var v6Recv = false;
        var v4AnyRecv = false;
        foreach (var member in snapshot.Members)
        {
            if (member.IsMe)
            {
                continue;
            }

            var route = member.Route;
            if (route is null)
            {
                continue;
            }

            // The IPv4 check comes before the IPv6 filter, so peers without IPv6 candidates or
            // with young connections still prove that IPv4 works.
            if (route.LastRecvV4AgeMs is { } v4Age && v4Age < 10000)
            {
                v4AnyRecv = true;
            }

            if (!route.HasV6Candidate || route.ConnectionAgeMs < 10000)
            {
                continue;
            }

            v6Peers++;
            // Any recorded IPv6 age counts, however old, because one receipt is enough to show
            // that IPv6 can reach this PC.
            if (route.LastRecvV6AgeMs is not null)
            {
                v6Recv = true;
            }
        }

        // Example: three IPv6-capable peers with no IPv6 age, and one peer heard on IPv4 5 s ago.
        // The result is true with v6Peers = 3.
        return v6Peers > 0 && !v6Recv && v4AnyRecv;
    }

    /// <summary>
    /// The detail text is the same for every peer. The action switches to the IPv6-inbound advice
    /// when Ipv6ReceiveMissing holds; that check is run again on each call.
    /// </summary>
    private static (string detail, string action) DescribeNothingReceived(DiagnosticsSnapshot snapshot, long unroutedRecent)
    {
        var detail = "この相手からは IPv4 でも IPv6 でも、この接続の間に 1 通も届いていません"
            + $" (対応表に無い送信元からの音声も直近 60 秒で {unroutedRecent:N0} 件)。音はこの PC に届く前で止まっています。";
        if (Ipv6ReceiveMissing(snapshot, out var v6Peers))
        {
            return (
                detail,
                $"この PC は IPv6 を送れても受け取れていないようです (IPv6 の送り先がある相手 {v6Peers} 人のうち、IPv6 で届いた相手 0 人)。"
                    + " 相手が IPv6 でしか直接つながれない回線 (IPv4 側のルーターが送り先ごとにポートを変える型) だと、"
                    + "この組み合わせでは直接つながりません。ルーターの IPv6 ファイアウォール (パケットフィルタ) や"
                    + "セキュリティソフトで IPv6 の受信が止められていないか確認してください。");
        }

        return (
            detail,
            "相手側の回線か、こちらのルーター・ファイアウォールで止まっています。"
                + " 相手にも自己診断を取ってもらってください。相手側に「こちらの音が届いていないようです」が出ていれば、相手からこちらへの向きだけが通っていません。");
    }

    /// <summary>
    /// Runs three passes: a snapshot-wide IPv6 inbound check, per-member "nothing received"
    /// warnings when the native core is inactive, and per-member "peer not receiving us" warnings.
    /// </summary>
    private static void AddRouteFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
    {
        var nac = snapshot.NativeAudioCore;

        if (Ipv6ReceiveMissing(snapshot, out var ipv6NoInbound))
        {
            // The IPv6 finding is raised to Warning when some other member is also completely
            // silent by NothingReceivedFrom. Otherwise it stays Info, because IPv4 still carries
            // audio.
            var multiplePeersSilentOnV4 = snapshot.Members.Any(m => !m.IsMe && NothingReceivedFrom(m.Route));
            result.Findings.Add(Finding(
                multiplePeersSilentOnV4 ? WarningSeverity : InfoSeverity,
                "local-ipv6-receive-missing",
                "IPv6 では相手から 1 通も届いていません",
                $"IPv6 の送り先がある相手 {ipv6NoInbound} 人から、IPv6 では 1 通も届いていません (IPv4 では届いています)。"
                    + " 相手はこちらの IPv6 宛てにも送っていますが、この PC まで届いていません。",
                "多くの相手とは IPv4 で話せるので今は聞こえていても、IPv6 でしか直接つながれない相手"
                    + " (IPv4 側のルーターが送り先ごとにポートを変える回線) とは話せません。"
                    + "ルーターの IPv6 ファイアウォール (パケットフィルタ) やセキュリティソフトで、"
                    + "IPv6 の受信が止められていないか確認してください。"));
        }

        // This pass runs only when nac.Active is false. AddPeerFindings has its own silent-peer
        // check based on FramesPushed.
        if (!nac.Active)
        {
            var unroutedRecent = nac.Recv.AudioUnroutedSrcRecent60Sec;
            foreach (var m in snapshot.Members)
            {
                if (m.IsMe || !NothingReceivedFrom(m.Route))
                {
                    continue;
                }

                // A member is skipped when its playback stream has counted packets and the last
                // one is under 10 s old. Audio is then clearly arriving even though the route ages
                // say otherwise.
                var playback = m.PlaybackStream;
                if (playback is not null
                    && playback.ObservedPacketsReceived > 0
                    && m.LastPlaybackPacketAgeMs is { } playbackAge
                    && playbackAge < 10000)
                {
                    continue;
                }

                var (detail, action) = DescribeNothingReceived(snapshot, unroutedRecent);
                result.Findings.Add(Finding(
                    WarningSeverity,
                    $"local-peer-nothing-received-{m.Name}",
                    $"メンバー「{m.Name}」から何も届いていません",
                    detail,
                    action));
            }
        }

        // The self name is quoted in the suggested action so the user can match it against the
        // peer's own diagnosis. When no self member exists, a placeholder is used.
        var selfName = snapshot.Members.Find(m => m.IsMe)?.Name;
        foreach (var m in snapshot.Members)
        {
            if (m.IsMe)
            {
                continue;
            }

            var r = m.Route;
            // Only peers that report receive state and that we are sending audio to are judged.
            if (r is null || !r.PeerReportsRx || !r.AudioTxActive)
            {
                continue;
            }

            // The reverse direction must be alive within RouteAliveMs on either family. Only then
            // can a missing acknowledgement point to a one-way block rather than a dead link.
            var recentlyReceived = (r.LastRecvV4AgeMs is { } v4Age && v4Age < RouteAliveMs)
                || (r.LastRecvV6AgeMs is { } v6Age && v6Age < RouteAliveMs);
            if (!recentlyReceived)
            {
                continue;
            }

            // 記録が無いときは接続してからの時間で判断する。
            if (r.LastForwardProgressAgeMs is { } fwdProgress
                    ? fwdProgress < RouteJudgeAfterMs
                    : r.ConnectionAgeMs < RouteJudgeAfterMs)
            {
                continue;
            }

            // tried adds unconfirmed and stalled forward attempts. Any Active value other than
            // "v4" or "v6" is shown as undetermined.
            var tried = r.ForwardUnconfirmedCount + r.ForwardStallCount;
            var route = r.Active switch
            {
                "v4" => "IPv4",
                "v6" => "IPv6",
                _ => "未確定 (全候補へ送信)",
            };

            // The detail has two forms. One gives the age of the last forward progress in whole
            // seconds (45,300 ms shows as 45). The other says no report arrived during this
            // connection.
            result.Findings.Add(Finding(
                WarningSeverity,
                $"local-peer-not-receiving-us-{m.Name}",
                $"メンバー「{m.Name}」にこちらの音が届いていないようです",
                "相手からは届いていますが、相手からの「受け取った」の報告 (Probe) が"
                    + (r.LastForwardProgressAgeMs is { } forwardAge
                        ? $" {forwardAge / 1000:N0} 秒来ていません。"
                        : "この接続の間に一度も来ていません。")
                    + $" こちらから相手への向きだけが通っていない可能性があります (今の経路 {route}、経路を変えて試した回数 {tried} 回)。",
                "相手の自己診断に「メンバー「" + (selfName ?? "(自分)") + "」から音が届いていません」が出ていれば確定です。"
                    + " 例えば相手の PC が IPv6 を受け取れず、こちらの IPv4 側のルーターが送り先ごとにポートを変える型だと、"
                    + "この組み合わせでは直接つながりません (相手が IPv6 の受信を通せば直ります)。"));
        }
    }

    /// <summary>
    /// Returns early when the native receiver is inactive. windowKnown is true when the rolling
    /// window has a positive span; otherwise the texts fall back to cumulative counts.
    /// </summary>
    private static void AddNativeRecvFindings(LocalDiagnosisResult result, NativeAudioCoreDiagnostics nac)
    {
        if (!nac.Recv.Active)
        {
            return;
        }

        var windowKnown = nac.Recv.RecvWindowSpanSec > 0;

        // Each counter goes through Since under its finding id, and a finding is added only when
        // that value is positive.
        var unrouted = Since("local-native-recv-unrouted", nac.Recv.AudioUnroutedSrc);
        if (unrouted > 0)
        {
            // Severity, title and action all follow whether the recent 60 s unrouted count reaches
            // UnroutedWarnPackets. A high count reads as ongoing; a low one reads as leftover from
            // rejoining.
            var high = nac.Recv.AudioUnroutedSrcRecent60Sec >= UnroutedWarnPackets;
            var inWindow = windowKnown
                ? $"直近{nac.Recv.RecvWindowSpanSec}秒: {nac.Recv.AudioUnroutedSrcRecent60Sec:N0} 件"
                : "直近の窓はまだ取れていません";
            result.Findings.Add(Finding(
                high ? WarningSeverity : InfoSeverity,
                "local-native-recv-unrouted",
                high ? "対応表に無い送信元から音声が届き続けています" : "対応表に無い送信元から音声が届いた記録があります (直近は落ち着いています)",
                $"{inWindow}。累積 {unrouted:N0} 件。届いてはいるが、どの相手のものか"
                    + " 判断できないので捨てています。",
                high
                    ? "相手の経路が切り替わった (IPv4/IPv6 の切り替わりや NAT 再割り当て) か、退室済みの相手が送り続けている可能性があります。"
                    : "入室し直した直後に必ず数件出ます (対応表ができるまでの数ミリ秒ぶん)。"
                        + " 増え続けていないので配線は正常です。"));
        }

        var declined = Since("local-native-recv-declined", nac.Recv.AudioDeclined);
        // transfer is read here only to add a note to the declined detail, saying that song
        // transfers are counted separately.
        var transfer = Since("local-native-recv-transfer", nac.Recv.TransferPackets);
        if (declined > 0)
        {
            var windowSec = nac.Recv.RecvWindowSpanSec;
            // Example: 120 declined packets in a 60 s window prints "120 件 (2.0 件/秒)". Without a
            // window, the cumulative value from Since is shown instead.
            var inWindow = windowKnown && windowSec > 0
                ? $"直近{windowSec}秒で {nac.Recv.AudioDeclinedRecent60Sec:N0} 件"
                    + $" ({nac.Recv.AudioDeclinedRecent60Sec / (double)windowSec:F1} 件/秒)"
                : $"累積 {declined:N0} 件";
            // The transfer count uses the same window as the declined text when one is known, and
            // the cumulative value otherwise, so the label "同じ窓で" or "累積" matches the number.
            var transferInWindow = windowKnown ? nac.Recv.TransferPacketsRecent60Sec : transfer;
            result.Findings.Add(Finding(
                InfoSeverity,
                "local-native-recv-declined",
                "ネイティブ側で解釈しなかった音声パケットがあります",
                $"{inWindow}。C# の完全なデシリアライザへ回して"
                    + " います (互換のための設計どおりの動作)。"
                    + (transferInWindow > 0
                        ? $" 曲の転送は別に数えていて、ここには入っていません ({(windowKnown ? "同じ窓で" : "累積")} {transferInWindow:N0} 件)。"
                        : ""),
                "少しずつ増えるのは正常です。急に増えた場合は、相手が新しい形式で送っている可能性があります。"));
        }

        // Transfer drops are shown as part of the binary ring drops and are capped by Math.Min at
        // the binary count. Transfer drops alone never trigger this finding; only binary or
        // control drops do.
        var ringDropBinary = Since("local-native-recv-ring-drop-binary", nac.Recv.BinaryDropped);
        var ringDropControl = Since("local-native-recv-ring-drop-control", nac.Recv.ControlDropped);
        var ringDropTransfer = Since("local-native-recv-ring-drop-transfer", nac.Recv.TransferRingDropped);
        if (ringDropBinary > 0 || ringDropControl > 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-native-recv-ring-drop",
                "ネイティブ受信リングが溢れています",
                $"受信のリング (音声・曲の転送) {ringDropBinary:N0} 件"
                    + (ringDropTransfer > 0 ? $" (うち曲の転送 {Math.Min(ringDropTransfer, ringDropBinary):N0} 件)" : "")
                    + $" / 制御 {ringDropControl:N0} 件を"
                    + $" 捨てました (使用 {nac.Recv.BinaryUsedBytes:N0}/{nac.Recv.BinaryCapacityBytes:N0} bytes)。",
                "C# 側の読み出しが止まっています。GC 停止や他アプリの負荷を確認してください。"));
        }

        // More than 256 buffers still on loan is treated as buffers not being returned.
        if (nac.Recv.BuffersOutstanding > 256)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-native-recv-buffer-leak",
                "受信バッファが返っていません",
                $"借りたまま {nac.Recv.BuffersOutstanding:N0} 個。"
                    + " 振り分けのどこかで返し忘れています。",
                "アプリの不具合です。開発者へ startup.log と併せて連絡してください。"));
        }

        var recvErr = Since("local-native-recv-error", nac.Recv.RecvErrors);
        if (recvErr > 0)
        {
            result.Findings.Add(Finding(
                WarningSeverity,
                "local-native-recv-error",
                "ネイティブ受信でエラーが出ています",
                $"{recvErr:N0} 件。",
                "続く場合はネットワーク設定 (ファイアウォール・VPN) を確認してください。"));
        }
    }

    /// <summary>
    /// First measures receive loss for every enabled peer that has pushed frames. Broadcast peers
    /// are then handled into a separate list. Each monitor peer then gets a silent check, or else a
    /// set of playback checks, and totals come last.
    /// </summary>
    private static void AddPeerFindings(
        LocalDiagnosisResult result,
        DiagnosticsSnapshot snapshot,
        AudioDiagnostics audio,
        NativeAudioCoreDiagnostics nac)
    {
        // メンバーごとの受信の欠けを先に集める。
        var lossByPeer = new Dictionary<int, PeerReceiveRates>();
        var tolerance = ToleranceOf(snapshot);
        foreach (var p in nac.Peers)
        {
            if (!p.Enabled || p.FramesPushed == 0)
            {
                continue;
            }

            // MonitorReceiveRates may return null; such peers get no entry and so no loss finding.
            var rates = MonitorReceiveRates(snapshot, p, tolerance);
            if (rates != null)
            {
                lossByPeer[p.Index] = rates;
            }
        }

        var allLossy = lossByPeer.Values.Count(r => r.LossFlagged);
        // Loss counts as correlated only when at least two peers are measured and every measured
        // peer is flagged. With 3 of 3 flagged, AddPeerLossFinding receives 3; with 2 of 3 it
        // receives 0.
        var correlated = allLossy >= 2 && allLossy == lossByPeer.Count;

        var broadcastFindings = new List<LinkDiagnosisFinding>();
        foreach (var pd in nac.BroadcastPeers)
        {
            // When the native broadcast mixer is inactive, every broadcast peer is skipped, so
            // this loop adds nothing.
            if (!audio.NativeBroadcastMixerActive)
            {
                continue;
            }

            // The loss title prefers the monitor peer's name for the same index and falls back to
            // the broadcast entry's name. It is null when the peer is not flagged.
            var lossTitle = lossByPeer.TryGetValue(pd.Index, out var r) && r.LossFlagged
                ? PeerLossTitle(nac.Peers.FirstOrDefault(p => p.Index == pd.Index)?.Name ?? pd.Name, pd.Index)
                : null;
            AddBroadcastReceiveFinding(result, broadcastFindings, snapshot, pd, lossTitle);

            if (BroadcastPeerDriftPolicy.ShouldWarn(pd.DriftAtLimitSeconds))
            {
                result.Findings.Add(Finding(
                    WarningSeverity,
                    $"broadcast-peer-drift-limit-{pd.Index}",
                    $"配信でメンバー「{pd.Name}」の音声の速さのずれを吸収しきれていません",
                    $"補正速度 {pd.DriftRatePpm:+0;-0;0}ppm (上限 ±{1000}ppm) のまま {pd.DriftAtLimitSeconds:N0} 秒続いています。"
                        + " 相手の音声機器の時計がこちらと大きくずれていて、配信に乗る相手の声はいずれ欠けるか貯め直しになります。",
                    "相手のオーディオインターフェースのサンプルレート設定 (44.1kHz / 48kHz の取り違え) とドライバを確認してもらってください。"
                        + " モニター (耳) 側は別の仕組みで追従しています。"));
            }
        }

        foreach (var pd in nac.Peers)
        {
            if (!pd.Enabled)
            {
                continue;
            }

            // An empty or blank name is shown as "#" plus the index.
            var name = string.IsNullOrWhiteSpace(pd.Name) ? $"#{pd.Index}" : pd.Name;

            if (pd.FramesPushed == 0)
            {
                // The member is matched by exact ordinal name comparison, so a name mismatch
                // leaves trackedMember null and both route helpers return false.
                var trackedMember = snapshot.Members.Find(m => string.Equals(m.Name, pd.Name, StringComparison.Ordinal));
                var unroutedRecent60 = nac.Recv.AudioUnroutedSrcRecent60Sec;
                // Both specific explanations need zero recent unrouted audio. Otherwise the peer's
                // audio may be arriving from an unexpected source, and the generic text pointing
                // at the unrouted finding is used.
                if (unroutedRecent60 == 0 && NothingReceivedFrom(trackedMember?.Route))
                {
                    var (detail, action) = DescribeNothingReceived(snapshot, unroutedRecent60);

                    result.Findings.Add(Finding(
                        WarningSeverity,
                        $"local-native-peer-silent-{pd.Index}",
                        $"メンバー「{name}」から音が届いていません",
                        detail,
                        action));
                    continue;
                }

                if (unroutedRecent60 == 0 && ControlOnlyFrom(trackedMember?.Route, out var controlAgeMs))
                {
                    // The ! is safe to rely on here because ControlOnlyFrom returns false for a
                    // null route, and a non-null route needs a non-null member.
                    var (detail, action, severity) = DescribeControlOnly(trackedMember!, controlAgeMs);
                    result.Findings.Add(Finding(
                        severity,
                        $"local-native-peer-silent-{pd.Index}",
                        $"メンバー「{name}」から音声だけが届いていません",
                        detail,
                        action));
                    continue;
                }

                result.Findings.Add(Finding(
                    WarningSeverity,
                    $"local-native-peer-silent-{pd.Index}",
                    $"メンバー「{name}」から音が届いていません",
                    "番号は配られていますが、受信リングへ 1 フレームも入っていません。",
                    "相手が送っていないか、対応表の送信元が実際の経路と違います。"
                        + " 相手側のミュート・送信設定と、上の「対応表に無い送信元」を確認してください。"));
                // Every silent branch ends with continue, so a peer with no frames gets none of
                // the playback checks below.
                continue;
            }

            // Example: 480 frames per packet with a 240-frame target buffer triggers the finding.
            if (pd.PacketFrames > 0
                && pd.TargetQueueFrames > 0
                && pd.TargetQueueFrames < pd.PacketFrames)
            {
                AddBufferSmallerThanPacketFinding(result, snapshot, pd, name);
            }

            if (lossByPeer.TryGetValue(pd.Index, out var peerRates) && peerRates.LossFlagged)
            {
                AddPeerLossFinding(result, snapshot, pd, name, peerRates, correlated ? allLossy : 0);
            }

            // Uses the rolling window values when known and cumulative values otherwise.
            var plcWindowKnown = pd.PlcWindowSpanSec > 0;
            var recentPlc = plcWindowKnown ? pd.PlcFramesRecent60Sec : pd.PlcFrames;
            var recentConsumed = plcWindowKnown ? pd.ConsumedRecent60Sec : pd.FramesConsumed;
            var plcFiredThisWindow = false;
            if (recentPlc > 0 && recentConsumed > 0)
            {
                // The ratio is concealed frames over all played frames. Example: 30 PLC and 2970
                // consumed gives 30 * 100 / 3000 = 1.0%, which reaches the 1% threshold.
                var ratio = recentPlc * 100.0 / (recentConsumed + recentPlc);
                if (ratio >= 1.0)
                {
                    plcFiredThisWindow = true;
                    result.Findings.Add(Finding(
                        InfoSeverity,
                        $"local-native-peer-plc-{pd.Index}",
                        $"{MonitorRole(audio)}: メンバー「{name}」からの音声にとぎれがあります",
                        $"相手からの音声がとぎれがちです ({ratio:F1}%)。"
                            + "回線や負荷が原因の可能性があります。バッファをふやしてみてください。"
                            + $" これはモニター側だけの話で、{BroadcastRole(audio)}は別に厚いバッファを持っているため、配信・録音の音は無事なことがあります。",
                        $"直近{(plcWindowKnown ? $"{pd.PlcWindowSpanSec}秒" : "の累積")}で"
                            + $" 補間 {recentPlc:N0} frames / とぎれ {pd.PlcGaps:N0} 回 /"
                            + $" 順番待ち {pd.PlcDeferred:N0} 回 / 残量 {pd.RingFillFrames} (目標 {pd.TargetQueueFrames})。"
                            + "改善しない場合は相手側の負荷・回線を確認してください。"));
                }
            }

            // The underrun check is told whether PLC already fired and gets the peer's loss rates
            // or null, so it can adjust its own finding.
            AddPeerUnderrunFinding(result, snapshot, pd, name, plcFiredThisWindow, lossByPeer.TryGetValue(pd.Index, out var underrunRates) ? underrunRates : null);

            // Any rebuffer at all is reported, as an Info finding.
            if (pd.Rebuffers > 0)
            {
                result.Findings.Add(Finding(
                    InfoSeverity,
                    $"local-native-peer-outage-{pd.Index}",
                    $"メンバー「{name}」の音が途絶えたことがあります",
                    $"100ms を超えて届かず貯め直した回数 {pd.Rebuffers:N0} 回。",
                    "受信バッファでは埋められない長さの途絶です (自動最適化はこの途絶に合わせて遅延を増やしません)。"
                        + " 繰り返す場合は相手の回線 (Wi-Fi・回線の混雑) や相手の PC の負荷を確認してください。"));
            }

            if (pd.BurstHoldEnters > 0)
            {
                AddPeerBurstHoldFinding(result, snapshot, pd, name);
            }

            var auto = pd.Auto;
            if (auto is not null && auto.Active)
            {
                AddPeerBufferAutoFinding(result, pd, auto, name);
            }

            // Draining alone triggers this finding; the rebuffer count and the maximum fill are
            // printed only for context.
            if (pd.DrainedFrames > 0)
            {
                result.Findings.Add(Finding(
                    InfoSeverity,
                    $"local-native-peer-drift-{pd.Index}",
                    $"メンバー「{name}」のキュー長を調整しています",
                    $"削り {pd.DrainedFrames:N0} frames / 貯め直し {pd.Rebuffers:N0} 回 /"
                        + $" 観測した最大残量 {pd.MaxFillFrames}。",
                    "送り手と受け手のクロック差で溜まり方が動いています。"
                        + " 継続的に増える場合は相手のデバイスとの差が大きい可能性があります。"));
            }
        }

        // The all-peer totals are reported once, after the per-peer findings and before the
        // broadcast findings.
        if (nac.BurstHoldTotals is { } totals && totals.Enters > 0)
        {
            AddBurstHoldTotalsFinding(result, snapshot, totals);
        }

        // 配信側への指摘は、メンバーの所見の後ろに並べる。
        result.Findings.AddRange(broadcastFindings);
    }

    private static void AddBurstHoldTotalsFinding(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot, NativeBurstHoldTotals t)
    {
        // The sample rate comes from the totals first, then the snapshot audio, then 48000. At
        // 48000 Hz, perMs is 48 frames per millisecond.
        double rate = t.SampleRate > 0 ? t.SampleRate : (snapshot.Audio.SampleRate > 0 ? snapshot.Audio.SampleRate : 48000);
        var perMs = rate / 1000.0;
        var heldSec = t.Frames / rate;
        var sharePct = t.PlayedFrames > 0 ? t.Frames * 100.0 / t.PlayedFrames : 0;
        // Example at 48 kHz: HeldFrameSum 460,800,000 over Frames 480,000 gives 960 frames, or 20
        // ms held on average, and heldSec is 480,000 / 48000 = 10 s. avgPlaytime divides the same
        // sum by all played frames instead, spreading it over the whole playing time. The zero
        // guards avoid dividing by zero before anything has played.
        var avgOccurrence = t.Frames > 0 ? (double)t.HeldFrameSum / t.Frames / perMs : 0;
        var avgPlaytime = t.PlayedFrames > 0 ? (double)t.HeldFrameSum / t.PlayedFrames / perMs : 0;
        var maxMs = t.MaxHeldFrames / perMs;
        var releasedMs = t.ReleasedFrames / perMs;
        result.Findings.Add(Finding(
            InfoSeverity,
            "local-native-burst-hold-total",
            "止まりの後に相手の音を少し遅らせて持った累計 (全員ぶん)",
            $"今回の起動で、届かない時間が続いた後に遅れを持った回数 {t.Enters:N0} 回、持っていた時間 {heldSec:F1} 秒"
                + $" (相手の音を鳴らした時間の {sharePct:F1}%)。持った量 平均 {avgOccurrence:F1}ms / 最大 {maxMs:F1}ms、"
                + $"鳴らした時間全体で均すと {avgPlaytime:F3}ms。返した量 {releasedMs:F0}ms、上限で削った回数 {t.CapDrops:N0} 回"
                + (t.ActiveHolds > 0 ? $" (今も {t.ActiveHolds} 人ぶん持っています)" : "")
                + "。",
            "音の途切れ補完 (PLC) が ON のとき、途切れを減らすために持っている間だけ相手の声が遅れて聞こえます。"
                + " 抜けたメンバーの分も含みます (メンバーごとの値は、そのメンバーがいる間だけ出ます)。"));
    }
}
