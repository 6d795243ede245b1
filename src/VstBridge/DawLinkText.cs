/*
 * Maps DAW link state and loss reason to user-facing Japanese text: a card headline, a cause
 * explanation and a short reason label.
 */
namespace PribeZa.VstBridge;

/// <summary>
/// DAW リンク喪失の文言。
/// </summary>
public static class DawLinkText
{
    public const string Effect = "この間、マイクの声は相手に届かず、相手の声や BGM も DAW に返りません。";

    /// <summary>
    /// Returns null for Live, NotVst, and Waiting with no reason yet, so no card line appears until
    /// a stall has been noticed.
    /// </summary>
    public static string? CardLine(DawLinkState state, DawLinkLossReason reason) => state switch
    {
        DawLinkState.Waiting when reason != DawLinkLossReason.None => $"DAWとつながっていません（VST）",
        DawLinkState.Lost => $"DAWとの接続が切れています（VST）",
        _ => null,
    };

    /// <summary>
    /// None gives an empty string here, while ReasonName returns "-" for it.
    /// </summary>
    public static string Cause(DawLinkLossReason reason) => reason switch
    {
        DawLinkLossReason.PluginGone => "DAW の MIX トラックの SyncueSong VST が見つかりません。DAW を終了したか、プラグインを外した・無効にした可能性があります。",
        DawLinkLossReason.DawStopped => "SyncueSong VST はつながっていますが、DAW がプラグインの処理を止めています。DAW のオーディオエンジンやオーディオデバイスの設定を確認してください。",
        _ => "",
    };

    public static string ReasonName(DawLinkLossReason reason) => reason switch
    {
        DawLinkLossReason.PluginGone => "プラグインが居ない",
        DawLinkLossReason.DawStopped => "DAW の処理が止まった",
        _ => "-",
    };
}
