/*
 * Decides whether a recording takes the broadcast output or the monitor output, and builds a
 * three-line explanation for the user. Describe uses the source of a running recording when one is
 * given and otherwise asks UsesBroadcast.
 */
namespace PribeZa;

/// <summary>録音元の決定と、その説明文を決めるための共通窓口。</summary>
public static class RecordingSourcePolicy
{
    /// <summary>録音元設定と配信状態から、実際に保存に使う録音元を決める。</summary>
    public static bool UsesBroadcast(string preference, bool broadcastRunning)
        => string.Equals(preference, "Broadcast", StringComparison.OrdinalIgnoreCase)
           || (!string.Equals(preference, "Monitor", StringComparison.OrdinalIgnoreCase)
               && broadcastRunning);

    /// <summary>録音元ごとのSYNC適用状況を利用者向けの文に変換する。</summary>
    public static string Describe(string preference, bool broadcastRunning,
        bool? activeBroadcast, bool syncEnabled, bool monitorSync, bool broadcastSync)
    {
        // A non-null activeBroadcast means a recording is running with its source fixed; that
        // source overrides the preference.
        bool broadcast = activeBroadcast ?? UsesBroadcast(preference, broadcastRunning);
        string source = broadcast ? "OBSなどへ渡す音（配信側）" : "自分に聞こえる音（モニター側）";
        string timing = activeBroadcast.HasValue
            ? "録音中の音源: "
            : "次に録音する音源: ";
        // Any preference other than Monitor or Broadcast, null included, counts as automatic
        // selection.
        string detail = activeBroadcast.HasValue
            ? "録音元は開始時に固定されています。"
            : string.Equals(preference, "Broadcast", StringComparison.OrdinalIgnoreCase) && !broadcastRunning
                ? "開始時に配信出力を起動します。起動できなければ録音は始まりません。"
                : !string.Equals(preference, "Monitor", StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(preference, "Broadcast", StringComparison.OrdinalIgnoreCase)
                    ? "自動選択です。録音開始時に配信出力が動作中なら配信側、それ以外はモニター側になります。"
                    : "選択した録音元を使います。";
        // SYNC counts as on only when it is enabled overall and for the chosen source; for
        // example, broadcast with only monitorSync set reads OFF.
        bool sync = syncEnabled && (broadcast ? broadcastSync : monitorSync);
        string syncText = sync
            ? "この録音元へのSYNC設定はONです。基準と計測状態はSYNC画面で確認してください。"
            : "この録音元へのSYNC設定はOFFです。";
        return timing + source + "\n" + detail + "\n" + syncText +
               " 別の録音元に適用したSYNCは入りません。";
    }
}
