/*
 * Collects the room screen's decisions as static functions with no fields, so no state is kept
 * between calls. Each one takes plain flags, reason codes and counts and returns a bool, a display
 * string or a small record. Session-end handling maps a reason code to whether to notify, a
 * telemetry code and a message; unknown codes fall into a shared bucket. Forced-out handling maps
 * a disconnect code to a ForcedOutNoticeText and suppresses it while the user is closing the room.
 * Other functions build the kick confirmation, room info and leave prompts, and PlanSettingApply
 * returns a SettingApplyPlan that tells the caller which roles to restart.
 */
namespace PribeZa;

using System;

/// <summary>
/// ルーム画面の判断を集める。毎回同じ条件を書くのではなく、この入口を通すことで、
/// 同じ意味の判断が画面ごとに少しずつ違うやり方で書かれるのを防ぐ。
/// </summary>
public static class RoomScreenPolicy
{
    /// <summary>
    /// 終わりを通知するか。本人が抜けた時は通知しない。
    /// </summary>
    /// <param name="teardownStarted">別の入口が先に後片付けを始めたあと。</param>
    /// <param name="code">終わった理由。<c>leave</c> は本人が抜けたとき。</param>
    public static bool NotifiesSessionEnded(bool teardownStarted, string? code) =>
        !teardownStarted && code != "leave";

    /// <summary>
    /// 終わった理由からテレメトリーのコードを決める。
    /// 分かっている理由だけ個別のコードにして、それ以外は1つにまとめる。
    /// </summary>
    public static string SessionEndedTelemetryCode(string? code) => code switch
    {
        "reconnect_failed" or "room_full" or "wrong_password" or "room_not_found" or "invalid_token"
            => "session_ended_" + code,
        _ => "session_ended_other",
    };

    /// <summary>
    /// 終わりのお知らせ文面。再接続に失敗したなど分かっているものは理由を詳しく、
    /// それ以外は切断メッセージを見せる（切断メッセージが無ければ既定の文面）。
    /// </summary>
    public static string SessionEndedMessage(string? code, string? message) => code switch
    {
        "reconnect_failed" => "サーバーへの再接続に失敗したため、ルームから退室しました。",
        "room_full" => "ルームが満員になったため、戻ることができませんでした。",
        "wrong_password" => "ルームのパスワードが変更されたため、戻ることができませんでした。",
        "room_not_found" => "ルームが閉じられたため、退室しました。",
        "invalid_token" => "入室許可の有効期限が切れたため、退室しました。",
        _ => !string.IsNullOrEmpty(message) ? message! : "サーバーとの接続が切れたため、ルームから退室しました。",
    };

    /// <summary>
    /// サーバーから切断されたお知らせの形。「ルームが閉鎖」と分かるコードも
    /// お知らせで見せ、それ以外は強制退室の文面で見せる。
    /// </summary>
    /// <param name="code">切断の理由（<c>banned</c> / <c>replaced</c> / <c>kicked</c> / <c>room_closed</c>）。</param>
    /// <param name="closingRoomByMe">いま自分が閉鎖の途中。なら通知は出さない。</param>
    public static ForcedOutNoticeText ForcedOutNotice(string? code, bool closingRoomByMe) => code switch
    {
        "room_closed" when closingRoomByMe => new(ForcedOutKind.None, "", "", false),
        "room_closed" => new(ForcedOutKind.RoomClosed, "ルームが閉鎖されました", "notice_room_closed", false),
        "banned" => new(ForcedOutKind.Banned, "入室禁止", "forced_out_banned", true),
        "replaced" => new(ForcedOutKind.Replaced, "", "forced_out_replaced", false),
        _ => new(ForcedOutKind.Kicked, "強制退室", "forced_out_kicked", true),
    };

    /// <summary>
    /// 切断理由のテレメトリーコード。「ルームが閉鎖」と分かるコードで、
    /// 自分から閉じた場合だけ別のコードにして区別できるようにする。
    /// </summary>
    public static string ForcedOutVia(string? code, bool closingRoomByMe) =>
        code == "room_closed" && closingRoomByMe ? "room_closed_self" : "forced_out";

    /// <summary>強制退室の前に確認を出すかどうか。</summary>
    public static bool KickNeedsConfirmation(string ban) => ban != "none";

    /// <summary>BANの長さの文面。</summary>
    public static string BanLabel(string ban, int? banSeconds) =>
        ban switch
        {
            "perm" => "恒久 ban",
            _ when banSeconds >= 3600 => "1時間 ban",
            _ => "5分 ban",
        };

    /// <summary>強制退室の確認文。</summary>
    public static string KickConfirmText(string memberName, string ban, int? banSeconds) =>
        memberName + " を強制退室させます (" + BanLabel(ban, banSeconds) + ")。よろしいですか?";

    /// <summary>強制退室に失敗したときのメッセージ。権限の拒否は「オーナーだけの操作」と出す。</summary>
    public static string KickErrorText(string? errorCode, string describedError) =>
        errorCode == "forbidden" ? "この操作はルームのオーナーだけが行えます。" : describedError;

    /// <summary>制限時間は <c>hh:mm:ss</c>、無制限は「無制限」に置き換える。</summary>
    public static string RemainingText(long remainSec) =>
        remainSec < 0 ? "無制限" : $"{remainSec / 3600:00}:{remainSec / 60 % 60:00}:{remainSec % 60:00}";

    /// <summary>
    /// ルーム情報の文面（「人数 (2/6*) 残り時間：…」）。
    /// </summary>
    /// <remarks>
    /// 上限があるときは末尾に <see cref="RoomCapacityText.EffectiveLimitNote"/> の印を付ける。
    /// </remarks>
    public static string RoomInfoText(int members, int maxMembers, long remainSec) =>
        maxMembers <= 0
            ? $"人数 ({members})\u3000残り時間：{RemainingText(remainSec)}"
            : $"人数 ({members}/{maxMembers}{RoomCapacityText.EffectiveLimitNote(maxMembers)})\u3000残り時間：{RemainingText(remainSec)}";

    /// <summary>
    /// 相手がいまいないかどうかの決まり。クラウドのルームで相手がいない時だけ告知を出し、
    /// 待機部屋ならその告知、そうでなければ <c>alone</c> の告知を出す。
    /// </summary>
    /// <returns>待機部屋の告知を出すか、<c>alone</c> の告知を出すか。</returns>
    public static (bool ShowWaitingRoom, bool ShowAlone) AloneState(int peerCount, bool cloudRoom, bool waitingRoom)
    {
        // Only a cloud room with zero peers counts as alone; a non-cloud room with no peers shows
        // neither notice.
        var alone = peerCount == 0 && cloudRoom;
        var wait = alone && waitingRoom;
        // The two flags never both hold: in a cloud room with no peers, waitingRoom true gives
        // (true, false), and waitingRoom false gives (false, true).
        return (wait, alone && !wait);
    }

    /// <summary>
    /// 待機部屋の文（「(ルーム名) さんはいま席を外しています」）。
    /// ルーム名は末尾の「のルーム」を外して出す。
    /// 取れなければ「ホストはいま席を外しています」。
    /// </summary>
    public static string WaitingRoomTitle(string? roomName)
    {
        // A null name becomes empty, so the suffix check below needs no null branch and falls
        // through to the host sentence.
        var rn = roomName ?? "";
        // Uses an ordinal match on the exact suffix: a name like "Aのルーム" yields "A", while a name
        // that is only the suffix leaves the owner empty.
        var owner = rn.EndsWith("のルーム", StringComparison.Ordinal)
            ? rn[..^"のルーム".Length]
            : "";
        // An empty owner, whether from a missing suffix or from nothing before it, selects the
        // generic host sentence.
        return owner.Length > 0 ? owner + " さんはいま席を外しています" : "ホストはいま席を外しています";
    }

    /// <summary>
    /// 途中で抜けるとき確認を出すかどうかの決まり。
    /// 相手がいる・録音中・再接続中のいずれかなら確認する。
    /// </summary>
    public static bool LeaveNeedsConfirmation(int peers, bool recording, bool reconnecting) =>
        peers > 0 || recording || reconnecting;

    /// <summary>
    /// 途中で抜ける確認の文面。状態が無ければ空。
    /// 再接続中を最優先で見せ、人数／録音中と続ける。
    /// </summary>
    public static string LeaveConfirmBody(int peers, bool recording, bool reconnecting)
    {
        // Picks one of four bodies by whether others are present and whether recording is running;
        // when neither holds, the body starts empty.
        var s = peers > 0
            ? recording
                ? $"ほかに {peers} 人が参加していて、録音中です。\n抜けると録音も止まります。"
                : $"ほかに {peers} 人が参加しています。"
            : recording
                ? "録音中です。\n抜けると録音も止まります。"
                : "";
        // The reconnect text always goes first, and it is followed by a blank line only when
        // another body is already present.
        if (reconnecting)
        {
            s = s.Length == 0
                ? "いまサーバーとの接続を自動でつなぎ直しています。\n抜けると、つながっても戻れません。"
                : "いまサーバーとの接続を自動でつなぎ直しています。\n抜けると、つながっても戻れません。\n\n" + s;
        }
        // The result is empty exactly when LeaveNeedsConfirmation returns false for the same
        // arguments, since both test the same three conditions.
        return s;
    }

    /// <summary>
    /// セルフモニタが音を出すかどうかの決まり。
    /// 音量0やミュート中は出さない。
    /// </summary>
    public static bool SelfMonitorAudible(float linearVolume, bool selfMonitorMuted) =>
        linearVolume > 0f && !selfMonitorMuted;

    /// <summary>
    /// カードの枠がONを表すかどうか。
    /// ミュートが立っておらず、実際にモニター経路が動作中のときだけONとする。
    /// </summary>
    public static bool MonitorCardActive(bool monitorMuted, bool monitorRunning) =>
        !monitorMuted && monitorRunning;

    /// <summary>
    /// 送信トグルの文（下部バー）。
    /// </summary>
    public static string SendToggleLabel(bool sending) => sending ? "送信" : "送信OFF";

    /// <summary>
    /// マイクの遅れの数字の表し方。遅らせる向きは「＋」で示す。
    /// </summary>
    public static string MicOffsetText(int ms) => "+" + ms + "ms";

    /// <summary>
    /// 送信ミキサーが2チャンネル以上かどうか。持っていない仕組みでは <c>0</c> を渡す。
    /// </summary>
    public static bool SendIsStereo(int sendMixerChannels) => sendMixerChannels >= 2;

    /// <summary>
    /// 設定の変更を反映するときにどう進むかを決める。
    /// </summary>
    /// <param name="monitorRestartRequired">モニターを張り直す必要がある。</param>
    /// <param name="broadcastRestartRequired">送信を張り直す必要がある。</param>
    /// <param name="canRestartRoles">張り直しができる立場か。</param>
    /// <param name="broadcastEnabled">送信が実際に始まっていたか。</param>
    /// <param name="broadcastIsRtmp">RTMPかどうか。</param>
    public static SettingApplyPlan PlanSettingApply(
        bool monitorRestartRequired,
        bool broadcastRestartRequired,
        bool canRestartRoles,
        bool broadcastEnabled,
        bool broadcastIsRtmp)
    {
        // 張り直す必要があるのに張り直せない立場なら、反映を止める。
        if ((monitorRestartRequired || broadcastRestartRequired) && !canRestartRoles)
            return new SettingApplyPlan(Blocked: true, RestartMonitor: false, RestartBroadcast: false,
                StartBroadcast: false, RtmpEnterReminder: false);
        // This point is reached either when nothing needs restarting or when the caller may
        // restart, so canRestartRoles has no effect on a change that needs no restart.
        // StartBroadcast and RtmpEnterReminder are set only together with a broadcast restart: a
        // monitor-only change gives RestartMonitor true and every other flag false.
        return new SettingApplyPlan(
            Blocked: false,
            RestartMonitor: monitorRestartRequired,
            RestartBroadcast: broadcastRestartRequired,
            StartBroadcast: broadcastRestartRequired && broadcastEnabled,
            RtmpEnterReminder: broadcastRestartRequired && broadcastIsRtmp);
    }
}

/// <summary>
/// 強制退室の通知（<see cref="RoomScreenPolicy.ForcedOutNotice"/>）が返すもの。
/// </summary>
/// <param name="Kind">決められた形。</param>
/// <param name="Title">通知の見出し。</param>
/// <param name="TelemetryCode">記録に使うコード。</param>
/// <param name="IsError">エラーとして出すか。</param>
public readonly record struct ForcedOutNoticeText(
    ForcedOutKind Kind,
    string Title,
    string TelemetryCode,
    bool IsError);

/// <summary>
/// 設定を変えるとき（<see cref="RoomScreenPolicy.PlanSettingApply"/>）の進み方。
/// </summary>
/// <param name="Blocked">反映を通さない。</param>
/// <param name="RestartMonitor">モニターを張り直す。</param>
/// <param name="RestartBroadcast">送信を張り直す。</param>
/// <param name="StartBroadcast">張り直したあと送信を始める。</param>
/// <param name="RtmpEnterReminder">RTMPの送信を張り直すときキーを入れるよう促す。</param>
public readonly record struct SettingApplyPlan(
    bool Blocked,
    bool RestartMonitor,
    bool RestartBroadcast,
    bool StartBroadcast,
    bool RtmpEnterReminder);
