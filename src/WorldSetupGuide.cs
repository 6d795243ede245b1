/*
 * Turns world save and broadcast flags into Japanese status sentences for beginners; SaveState
 * checks its inputs in a fixed priority order, and BroadcastState picks one of two fixed texts.
 */
namespace PribeZa;

/// <summary>初心者向けの画面文言を作る。</summary>
public static class WorldSetupGuide
{
    public static string SaveState(bool controller, bool saving, bool dirty, string? blocked)
    {
        if (!controller)
        {
            return "保存はワールドの持ち主が行います。自分の保存完了としては表示しません。";
        }
        if (saving)
        {
            return "保存処理中です。完了したか、下の保存結果を再確認してください。";
        }
        // A non-blank blocked reason wins over the dirty flag, but it is never shown to a
        // non-controller or while saving.
        if (!string.IsNullOrWhiteSpace(blocked))
        {
            return blocked;
        }
        return dirty
            ? "未保存の変更があります。自動保存の結果を再確認してください。失敗した場合は、画面を閉じる前に接続と保存先を確認してください。"
            : "未送信の変更は検出されていません。読み込み・保存の結果は下の表示で確認してください。";
    }

    public static string BroadcastState(bool broadcast)
    {
        return broadcast
            ? "ワールドは配信モードです。配置の編集を制限しています。OBSの配信開始を意味するものではありません。"
            : "ワールドは編集モードです。配置を確認したら、配信パネルから配信モードへ切り替えると誤操作を防げます。";
    }
}
