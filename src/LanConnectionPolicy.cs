/*
 * Decides a peer's LAN badge from its public IPv4 match and how long ago each route last received
 * from it. The result is Connected, Unconfirmed or None. Only Evaluate looks at timing; the badge
 * helpers only map the state to text.
 */
namespace PribeZa;

/// <summary>
/// LAN表示の判定ルール。同じ公開IPv4の相手について、LAN経路での最近の受信を確認できれば「LAN」、
/// 参加直後の猶予を過ぎてもどの経路でも最近の受信を確認できなければ「LAN?」とする。
/// </summary>
public static class LanConnectionPolicy
{
    public const long JoinGraceMs = 15_000;
    public const long ReceiveFreshMs = 10_000;
    public const long LocalReceiveFreshMs = 3_000;

    public static bool SamePublicAddress(string self, string peer) =>
        !string.IsNullOrEmpty(self) && self != "0.0.0.0" && string.Equals(self, peer, StringComparison.Ordinal);

    public static LanConnectionState Evaluate(bool isSelf, bool samePublicV4, bool localRouteSelected, bool ipv6Selected,
        long connectionAgeMs, long? localReceiveAgeMs, long? v4ReceiveAgeMs, long? v6ReceiveAgeMs)
    {
        if (isSelf || !samePublicV4) return LanConnectionState.None;
        // LAN経路を選んでいて、その経路で最近受信できていれば接続済み。
        var localRouteModel = localRouteSelected && !ipv6Selected && Fresh(localReceiveAgeMs, LocalReceiveFreshMs);
        // 参加直後か、いずれかの経路で最近受信があるなら未確認にはしない。
        if (localRouteModel) return LanConnectionState.Connected;
        // For example, with the local route selected, a connection 20 s old, and a local receive 5
        // s ago: 5 s misses the 3 s Connected limit but is within 10 s, so the result is None, not
        // Unconfirmed.
        if (connectionAgeMs < JoinGraceMs || Fresh(v4ReceiveAgeMs, ReceiveFreshMs) || Fresh(v6ReceiveAgeMs, ReceiveFreshMs)
            || Fresh(localReceiveAgeMs, ReceiveFreshMs)) return LanConnectionState.None;
        return LanConnectionState.Unconfirmed;
    }

    /// <summary>
    /// A null or negative age is never fresh. An age equal to the limit still counts as fresh.
    /// </summary>
    static bool Fresh(long? age, long limit) => age is >= 0 and var a && a <= limit;

    public static string BadgeText(LanConnectionState state) => state switch
    {
        LanConnectionState.Connected => "LAN",
        LanConnectionState.Unconfirmed => "LAN?",
        _ => "",
    };

    public static string BadgeTooltip(LanConnectionState state) => state switch
    {
        LanConnectionState.Connected => "このメンバーとの通信にLAN内のアドレスを使っています。LAN経路での受信を確認できています。",
        LanConnectionState.Unconfirmed => "同じ回線を共有している可能性がありますが、このメンバーからの通信を確認できません。同じLANとは限りません。詳しくは自己診断を確認してください。",
        _ => "",
    };
}
