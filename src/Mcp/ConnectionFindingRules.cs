/*
 * Maps one party's network diagnostics to findings, each with a severity, a code built from the
 * caller's prefix, and Japanese title, detail and suggestion text. At most one link finding is
 * yielded, for weak Wi-Fi, Wi-Fi or mobile, and a virtual-adapter finding may follow on its own,
 * so a Wi-Fi link through a VPN yields two.
 */
namespace PribeZa.Mcp;

/// <summary>Pure mapping from the connection snapshot to self-diagnosis findings.</summary>
internal static class ConnectionFindingRules
{
    public readonly record struct Rule(string Severity, string Code, string Title, string Detail, string Suggestion);

    /// <summary>Rules for one party's connection. <paramref name="codePrefix"/> namespaces the
    /// stable code; <paramref name="who"/> is the Japanese title prefix.</summary>
    public static IEnumerable<Rule> For(NetworkDiagnostics? network, string codePrefix, string who)
    {
        // With no connection kind nothing is yielded, even when a virtual adapter is flagged; the
        // summary falls back to the kind.
        if (network?.ConnectionKind is not { } kind) yield break;
        string summary = network.ConnectionSummary ?? kind;

        // A signal below 40 gives a warning, e.g. 35; at 40 or with no reading it falls through to
        // the plain Wi-Fi info.
        if (kind == "wifi" && network.WifiSignalPercent is { } signal && signal < 40)
        {
            yield return new Rule("warning", codePrefix + "-wifi-weak",
                $"{who}の Wi-Fi の電波が弱い ({signal}%)",
                $"{who}は Wi-Fi でつないでいて、電波が {signal}% です ({summary})。" +
                "電波が弱いとパケットの取りこぼしや遅れの揺れが増え、音が途切れやすくなります。",
                "ルーターに近づく・間の壁や家電を避ける・5GHz 帯に切り替える、または有線 LAN でつないでください。");
        }
        else if (kind == "wifi")
        {
            yield return new Rule("info", codePrefix + "-wifi",
                who + "は Wi-Fi でつないでいます",
                who + "の回線: " + summary + "。Wi-Fi は電子レンジや近くの無線の影響で瞬間的に途切れることがあります。",
                "音が途切れるときは、まず有線 LAN を試してください。");
        }
        else if (kind == "mobile")
        {
            yield return new Rule("warning", codePrefix + "-mobile-network",
                who + "はモバイル回線でつないでいます",
                who + "の回線: " + summary + "。モバイル回線 (スマホのテザリングなど) は遅れが大きく、揺れも大きい回線です。",
                "できれば固定回線 (有線 LAN または家の Wi-Fi) でつないでください。");
        }

        if (network.ConnectionViaVirtualAdapter)
        {
            yield return new Rule("info", codePrefix + "-virtual-adapter",
                who + "は VPN・仮想アダプタを経由しています",
                who + "の回線: " + summary + "。VPN や仮想スイッチを通ると、遅れが増えたり相手と直接つながりにくくなることがあります。",
                "セッション中は VPN を切ると改善することがあります。");
        }
    }
}
