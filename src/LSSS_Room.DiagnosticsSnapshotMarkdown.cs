/*
 * Renders diagnostics data as Markdown into a caller-supplied StringBuilder, so the order of calls
 * sets the order of sections in the text. AppendSnapshotMarkdown writes one snapshot as a titled
 * section. It holds key/value lines, event-list subsections, a LAN connection block and a
 * per-member network summary. AppendHistoryMarkdown writes a time-window summary with drop counter
 * deltas, recent events and a TSV block. Every method is static and reads only its arguments and
 * other helpers, so nothing is kept between calls.
 */
using System;
using System.Linq;
using PribeZa.Mcp;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    /// <summary>
    /// Writes nothing, not even the blank separator line, when the list is null or empty. Otherwise
    /// it writes a heading with the event count, a line giving a reference date and the line
    /// format, then one bullet per event formatted by LocalDiagnosticsAnalyzer.
    /// </summary>
    private static void AppendWasapiLowWaterEventsMarkdown(System.Text.StringBuilder sb, System.Collections.Generic.List<WasapiLowWaterEventDiagnostics> events)
    {
        if (events == null || events.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine($"### WASAPI low-water events (直近{events.Count}件, 新しい順)");
        // The reference date comes from the first list entry, converted from Unix milliseconds to
        // local time. Only the date part is printed, so events on both sides of local midnight
        // still share this one date.
        DateTimeOffset localAnchor = DateTimeOffset.FromUnixTimeMilliseconds(events[0].UnixMs).ToLocalTime();
        sb.AppendLine($"基準日: {localAnchor:yyyy-MM-dd}, 形式: 時刻 ストリーム 種別 queue/しきい値 (音切れ=enqueue停止 / 回復=音切れ長)");
        foreach (var e in events)
        {
            sb.AppendLine($"- {LocalDiagnosticsAnalyzer.FormatLowWaterEvent(e)}");
        }
    }

    /// <summary>
    /// Follows the same null/empty guard, heading, reference-date and bullet pattern as the
    /// low-water list. Only the explanatory legend text and the per-event formatter differ.
    /// </summary>
    private static void AppendDelayStepEventsMarkdown(System.Text.StringBuilder sb, System.Collections.Generic.List<DelayStepEventDiagnostics> events)
    {
        if (events == null || events.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine($"### SYNC delay-step events (直近{events.Count}件, 新しい順)");
        DateTimeOffset localAnchor = DateTimeOffset.FromUnixTimeMilliseconds(events[0].UnixMs).ToLocalTime();
        sb.AppendLine($"基準日: {localAnchor:yyyy-MM-dd}, SYNC 大変更の即時適用 (P6): " +
                      "即時drop=遅延減少の一括front-drop / 貯め直し=遅延増加の無音充填 (完了の所要≒無音長)。" +
                      "SYNC 切替・補正操作の直後なら正常、操作なしで頻発するなら ProbeRtt の跳ねを疑う");
        foreach (var e in events)
        {
            sb.AppendLine($"- {LocalDiagnosticsAnalyzer.FormatDelayStepEvent(e)}");
        }
    }

    /// <summary>
    /// Uses the same structure as the other event lists. The 1.5x and ~6240 figures appear only in
    /// the legend text; this method does no threshold check itself.
    /// </summary>
    private static void AppendWasapiRenderBurstEventsMarkdown(System.Text.StringBuilder sb, System.Collections.Generic.List<WasapiRenderBurstEventDiagnostics> events)
    {
        if (events == null || events.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine($"### WASAPI render burst events (直近{events.Count}件, 新しい順)");
        DateTimeOffset localAnchor = DateTimeOffset.FromUnixTimeMilliseconds(events[0].UnixMs).ToLocalTime();
        sb.AppendLine($"基準日: {localAnchor:yyyy-MM-dd}, 100ms 消費が実時間の 1.5 倍超のエピソード (正常上限 ~6240 @48kHz)");
        foreach (var e in events)
        {
            sb.AppendLine($"- {LocalDiagnosticsAnalyzer.FormatRenderBurstEvent(e)}");
        }
    }

    /// <summary>
    /// Appends sections in a fixed order: identity and runtime lines, audio and voice changer
    /// settings, watchdog summary, then the event subsections. After those come send/mute state,
    /// network drops, the LAN block, the VST bridge section and the member list. Event subsections
    /// whose lists are empty add no lines.
    /// </summary>
    private static void AppendSnapshotMarkdown(System.Text.StringBuilder sb, string title, DiagnosticsSnapshot snapshot)
    {
        sb.AppendLine();
        sb.AppendLine($"## {title}");
        AppendMarkdownLine(sb, "User", snapshot.Room.MyName);
        AppendMarkdownLine(sb, "Room", snapshot.Room.RoomName);
        AppendMarkdownLine(sb, "Runtime", FormatRuntime(snapshot.Runtime));
        AppendMarkdownLine(sb, "Version", FormatVersionDetails(snapshot.Runtime));
        AppendMarkdownLine(sb, "Services", FormatServiceBuildSummary());
        AppendMarkdownLine(sb, "Audio", FormatAudioShort(snapshot.Audio));
        AppendMarkdownLine(sb, "Master volume", "ASIO " + FormatVolume(snapshot.Audio.AsioMasterVolume, snapshot.Audio.AsioMasterVolumeDb) +
                                                 " / WASAPI " + FormatVolume(snapshot.Audio.WasapiMasterVolume, snapshot.Audio.WasapiMasterVolumeDb));
        AppendMarkdownLine(sb, "Voice changer", LocalDiagnosticsAnalyzer.FormatVoiceChangerConfig(snapshot.VoiceChanger));
        AppendMarkdownLine(sb, "Voice changer stats", LocalDiagnosticsAnalyzer.FormatVoiceChangerCounters(snapshot.VoiceChanger));
        AppendMarkdownLine(sb, "VST Bridge", FormatVstBridgeShort(snapshot.VstBridge));
        AppendMarkdownLine(sb, "ASIO callback", FormatAsioCallbackDetails(snapshot.Audio));
        AppendMarkdownLine(sb, "GC/Stall watchdog", LocalDiagnosticsAnalyzer.FormatWatchdogSummary(snapshot.StallWatchdog, snapshot.CapturedAtUnixMs));
        AppendAsioDeadlineMissEventsMarkdown(sb, snapshot.Audio.ObservedAsioDeadlineMissEvents, snapshot.StallWatchdog);
        AppendAsioIntervalOverEventsMarkdown(sb, snapshot.Audio.ObservedAsioIntervalOverEvents, snapshot.StallWatchdog);
        AppendStallWatchdogEventsMarkdown(sb, snapshot.StallWatchdog);
        AppendWasapiLowWaterEventsMarkdown(sb, snapshot.Audio.WasapiLowWaterEvents);
        AppendDelayStepEventsMarkdown(sb, snapshot.Audio.DelayStepEvents);
        AppendWasapiRenderBurstEventsMarkdown(sb, snapshot.Audio.WasapiRenderBurstEvents);
        AppendMarkdownLine(sb, "SendVoice", snapshot.Audio.SendVoiceEnabled ? "ON" : "OFF");
        AppendMarkdownLine(sb, "MicMuted", snapshot.Audio.MicMuted ? "true" : "false");
        AppendMarkdownLine(sb, "Network drop", FormatNetworkDrop(snapshot.Network));
        sb.AppendLine();
        sb.AppendLine("### LAN 接続");
        AppendMarkdownLine(sb, "このPCの検出IPv4 / UDPポート", LanConnectionDiagnostics.Endpoint(
            snapshot.Network.DetectedLocalIPv4Address, snapshot.Network.BoundLocalPort));
        // mePeer is null if no member is flagged IsMe. It is still passed to State for every
        // member.
        var mePeer = snapshot.Members.FirstOrDefault(m => m.IsMe);
        foreach (var m in snapshot.Members)
        {
            // The badge is computed for every member, including self, but is printed only for
            // other members.
            string badge = LanConnectionPolicy.BadgeText(LanConnectionDiagnostics.State(mePeer, m));
            sb.AppendLine($"- {m.Name}{(m.IsMe ? "（自分）" : "")}: " +
                $"公開IPv4={LanConnectionDiagnostics.Endpoint(m.Address, m.Port)}, " +
                $"サーバー一覧のLAN={LanConnectionDiagnostics.Endpoint(m.LocalAddress, m.LocalPort)}" +
                (m.IsMe ? "" : $", バッジ={(badge.Length == 0 ? "なし" : badge)}, {LanConnectionDiagnostics.RouteDetails(m.Route)}"));
        }
        sb.AppendLine("LAN=相手確認済みのLAN用IPv4経路を選択し直近の受信あり。" +
                      "LAN?=公開IPv4が同じで、接続開始から15秒以上経ち、直近10秒間は相手から受信なし。" +
                      "同じLANとは限らず、音声の双方向到達を保証する表示ではありません。" +
                      "IPv6直接通信はLAN用IPv4交換とは別経路で、IPv6でLAN内を通っていてもこのLANバッジでは判定しません。" +
                      "旧版の診断ではLANの相手確認は未記録です。");
        AppendVstBridgeMarkdown(sb, snapshot.VstBridge);
        sb.AppendLine();
        sb.AppendLine("### Members");
        // The null-conditional chain gives null when there is no self member, the self member has
        // no Route, or NatV4 is null. In each of those cases the self line is skipped.
        string myNat = snapshot.Members.FirstOrDefault(m => m.IsMe)?.Route?.NatV4;
        if (myNat != null) sb.AppendLine($"- (自分): nat={myNat}");
        foreach (var m in snapshot.Members.Where(m => !m.IsMe))
        {
            var r = m.Route;
            // Route details are omitted entirely when Route is null. "switch" prints two counters
            // joined by "+". The sweep part appears only when SweepCount > 0 and shows the found
            // port when it is above zero, otherwise the active or not-found text. For example,
            // SweepCount 3 with SweepFoundPort 0 and SweepActive true prints the active text in
            // parentheses after "sweep=3".
            string routeStr = r != null
                ? $", route={r.Active}{(r.HasV6Candidate ? "" : "(v6なし)")}, rxV4={FormatMs0(r.LastRecvV4AgeMs)}, rxV6={FormatMs0(r.LastRecvV6AgeMs)}, " +
                  $"ack={FormatMs0(r.LastForwardProgressAgeMs)}, switch={r.ForwardUnconfirmedCount}+{r.ForwardStallCount}" +
                  (r.NatV4 != null ? ", nat=" + r.NatV4 : "") +
                  (r.SweepCount > 0 ? $", sweep={r.SweepCount}({(r.SweepFoundPort > 0 ? $"port {r.SweepFoundPort}" : (r.SweepActive ? "掃引中" : "未発見"))})" : "") +
                  (r.Relay != null ? ", relay=" + r.Relay : "")
                : "";
            sb.AppendLine($"- {m.Name}: ping={FormatMs(m.PingMs)}, probe={FormatMs(m.ProbeRttMs)}, " +
                $"packetAge={FormatMs0(m.LastPlaybackPacketAgeMs)}, " +
                $"forward={FormatMs(m.ForwardMs)}, backward={FormatMs(m.BackwardMs)}{routeStr}");
        }
    }

    /// <summary>
    /// Writes the window length, the sample count and the four drop counter deltas from the
    /// summary. It then writes the event lines and finally the TSV block from
    /// AppendHistoryTsvMarkdown.
    /// </summary>
    private static void AppendHistoryMarkdown(System.Text.StringBuilder sb, string title, DiagnosticsHistoryResult history)
    {
        sb.AppendLine();
        sb.AppendLine($"## {title}");
        var d = history.Summary.DropDelta;
        AppendMarkdownLine(sb, "window", $"{history.WindowSec}s");
        AppendMarkdownLine(sb, "samples", history.Summary.SampleCount.ToString());
        AppendMarkdownLine(sb, "drop delta", $"send={d.SendDrop}, recv={d.RecvDrop}, unknown={d.RecvUnknownPeerDrop}, server={d.RecvServerBinaryDrop}");
        // An empty event list produces a single placeholder bullet, so the section never appears
        // without content.
        if (history.Summary.Events.Count == 0)
        {
            sb.AppendLine("- 直近の大きな変化なし");
        }
        else
        {
            // TakeLast(20) keeps the final 20 entries in list order. For example, 35 events yield
            // entries 16 through 35.
            foreach (var e in history.Summary.Events.TakeLast(20))
            {
                sb.AppendLine($"- {e.AgeMs / 1000}s前 [{e.Severity}] {e.Title}: {e.Detail}");
            }
        }

        // The TSV block is appended whether or not there were events.
        AppendHistoryTsvMarkdown(sb, history);
    }
}
