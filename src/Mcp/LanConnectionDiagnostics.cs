/*
 * Builds the LAN-connection findings of a local diagnosis from a diagnostics snapshot. State turns
 * each member's route data into a LanConnectionState through LanConnectionPolicy.Evaluate.
 * AddFindings walks the members and skips those whose state is None. For each remaining member it
 * composes Japanese detail text from the Endpoint, Age, RouteDetails and ValidationText helpers,
 * then adds an info finding when the state is Connected and a warning otherwise. Throughout, a
 * null field is shown as "not recorded (older diagnostics)", which keeps it apart from an empty or
 * zero value that was recorded but not obtained.
 */
using System.Linq;

namespace PribeZa.Mcp;

public static class LanConnectionDiagnostics
{
    /// <summary>
    /// A member without a Route is always None. The LAN flag needs V4Target to be exactly "Local"
    /// and not alternating, and the IPv6 flag needs Active to be "v6". When self is null, a null
    /// address goes to SamePublicAddress.
    /// </summary>
    public static LanConnectionState State(MemberDiagnostics? self, MemberDiagnostics member)
    {
        var route = member.Route;
        return route is null
            ? LanConnectionState.None
            : LanConnectionPolicy.Evaluate(
                member.IsMe,
                LanConnectionPolicy.SamePublicAddress(self?.Address, member.Address),
                route.V4Target == "Local" && !route.V4TargetsAlternating,
                route.Active == "v6",
                route.ConnectionAgeMs,
                route.LastRecvLocalV4AgeMs,
                route.LastRecvV4AgeMs,
                route.LastRecvV6AgeMs);
    }

    public static string Endpoint(string? address, int? port)
    {
        if (address is null)
        {
            return "未記録（旧版の診断）";
        }
        if (string.IsNullOrEmpty(address) || address == "0.0.0.0")
        {
            return "未取得";
        }
        return port.HasValue
            ? $"{address}:{port}" + (port == 0 ? "（ポート未取得）" : "")
            : $"{address}:未記録";
    }

    /// <summary>
    /// A null age means nothing has been received on this connection yet.
    /// </summary>
    public static string Age(long? age) => age is { } value
        ? $"{value} ms前"
        : "この接続では未受信";

    public static string RouteDetails(PeerRouteDiagnostics? route)
    {
        if (route is null) return "経路の受信記録なし（旧版の診断）";
        // A null V4Target marks older diagnostics, so the LAN and public IPv4 ages show "not
        // recorded" even when their age fields hold values.
        var local = route.V4Target is null ? "未記録（旧版の診断）" : Age(route.LastRecvLocalV4AgeMs);
        var direct = route.V4Target is null ? "未記録（旧版の診断）" : Age(route.LastRecvPublicV4AgeMs);
        // The connection age is divided as an integer, so 2999 ms prints as 2 seconds.
        var detail =
            $"接続開始から {route.ConnectionAgeMs / 1000} 秒、IPv4送信先={route.V4Target ?? "未記録"}" +
            (route.V4TargetsAlternating ? "（公開経路と交互に試行中）" : "") + "、" +
            $"LAN受信={local}、公開IPv4受信={direct}、" +
            $"全IPv4受信={Age(route.LastRecvV4AgeMs)}、IPv6受信={Age(route.LastRecvV6AgeMs)}、" +
            $"LAN相手確認={ValidationText(route.LanPathValidation)}" +
            (route.LanPathVerifiedAgeMs is { } verifiedAge ? $"（最後の成功 {verifiedAge} ms前）" : "");
        return detail;
    }

    /// <summary>
    /// Any status not listed here is returned unchanged.
    /// </summary>
    public static string ValidationText(string? status) => status switch
    {
        null => "未記録（旧版の診断）",
        "self" => "自分自身",
        "not-shared-public-ipv4" => "対象外（同じ公開IPv4を確認できないためLAN用IPv4を交換しません。IPv6直接通信は別経路です）",
        "no-candidate" => "相手のLAN用IPv4候補なし",
        "unavailable" => "確認用の鍵なし（サーバー／相手の対応版と、両端のLAN用IPv4候補を確認してください）",
        "pending" => "確認応答待ち（未確認の候補には音声を送りません）",
        "expired" => "確認の有効期限切れ（公開IPv4／IPv6へ戻して再確認中）",
        "verified" => "この相手との確認応答に成功",
        _ => status
    };

    public static void AddFindings(LocalDiagnosisResult result, DiagnosticsSnapshot snapshot)
    {
        // Self is the first member flagged IsMe and may be null.
        var self = snapshot.Members.FirstOrDefault(m => m.IsMe);
        // The index goes into the finding Code, so codes stay distinct per position, for example
        // "local-lan-unconfirmed-3".
        for (var i = 0; i < snapshot.Members.Count; i++)
        {
            var member = snapshot.Members[i];
            var state = State(self, member);
            if (state == LanConnectionState.None) continue;
            var confirmed = state == LanConnectionState.Connected;
            var detail =
                $"バッジ={LanConnectionPolicy.BadgeText(state)}。" +
                $"公開IPv4が一致（{member.Address}）。" +
                $"このPCの検出アドレス={Endpoint(snapshot.Network.DetectedLocalIPv4Address, snapshot.Network.BoundLocalPort)}、" +
                $"サーバーのメンバー一覧: 自分={Endpoint(self?.LocalAddress, self?.LocalPort)}、" +
                $"相手={Endpoint(member.LocalAddress, member.LocalPort)}。" +
                RouteDetails(member.Route) + "。";
            // Hints are appended only when the state is not Connected.
            if (!confirmed)
            {
                if (string.IsNullOrEmpty(member.LocalAddress) || member.LocalPort == 0)
                    detail += "相手のLAN用アドレスまたはポートが一覧になく、LAN経路の送信先を作れません。";
                if (snapshot.Network.DetectedLocalIPv4Address is "" or "0.0.0.0")
                    detail += "このPCでLAN用IPv4アドレスを検出できていません。";
                else if (snapshot.Network.DetectedLocalIPv4Address is not null && self is not null &&
                    (string.IsNullOrEmpty(self.LocalAddress) || self.LocalPort == 0))
                    detail += "このPCではIPv4アドレスを検出していますが、サーバーの一覧に自分のLAN用アドレスまたはポートがありません。";
                // Every unconfirmed finding ends with this caveat that a matching public IPv4 does
                // not prove a shared LAN.
                detail += "公開IPv4の一致だけでは同じLANとは断定できません。共有回線（CGNATなど）でも一致します。";
            }
            result.Findings.Add(new LinkDiagnosisFinding
            {
                Code = $"local-lan-{(confirmed ? "connected" : "unconfirmed")}-{i}",
                Severity = confirmed ? "info" : "warning",
                Title = confirmed
                    ? $"「{member.Name}」とのLAN通信を確認しています"
                    : $"「{member.Name}」との通信が未確認です（LAN?）",
                Detail = detail,
                SuggestedAction = confirmed
                    ? "LAN内のアドレスで受信し、LAN経路を選択しています。音が聞こえることや双方向の音声到達までは、この判定だけでは保証しません。"
                    : "まず2台が同じLANに接続されているか確認し、それぞれのIPv4アドレス・サブネットマスク・既定のゲートウェイを自己診断のコメントに記載してください。有線／Wi-Fiの違いだけでは同じLANかどうかは決まりません。同じLANならゲストWi-Fi・端末間通信の遮断・VLANと、セキュリティソフト／ファイアウォールのSyncueSongへの通信許可を確認してください。別のLANなら、公開IPを共有する環境での直接通信の問題として調べます。",
            });
        }
    }
}
