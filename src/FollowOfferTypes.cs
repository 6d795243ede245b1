/*
 * Declares byte-backed enums for following songs by offer or transfer, and one static class
 * holding the Japanese text of a rights confirmation dialog.
 */
#nullable enable

namespace PribeZa;

internal enum FollowAskBlocker : byte
{
    None = 0,
    SettingOff = 1,
    OfferOff = 2,
    NoCapability = 3,
    ServiceDown = 4,
    StoreClosed = 5,
    HasLocal = 6,
    Unfollowable = 7,
    MissingInfo = 8,
    VerifyFailed = 9,
}

/// <summary>
/// Retry is the zero value, so a default instance reads as Retry.
/// </summary>
internal enum FollowFailureClass : byte
{
    Retry = 0,
    Drop = 1,
    Final = 2,
}

internal enum FollowNextOfferState : byte
{
    None = 0,
    NoWindow = 1,
    SequentialOff = 2,
    SameAsCurrent = 3,
    Computing = 4,
    Ready = 5,
    Error = 6,
}

internal enum FollowNextSongBuild : byte
{
    Current = 0,
    Unguarded = 1,
    Legacy = 2,
}

internal enum FollowNextSongPhase : byte
{
    None = 0,
    Same = 1,
    Searching = 2,
    Local = 3,
    Asked = 4,
    Invalid = 5,
}

/// <summary>
/// Ok is 0, so a zeroed result reads as success.
/// </summary>
internal enum FollowOfferPrepResult : byte
{
    Ok = 0,
    StoreSong = 1,
    Incomplete = 2,
    Unreadable = 3,
    Changed = 4,
    FormatMismatch = 5,
}

internal enum FollowOfferRightsOutcome : byte
{
    Busy = 0,
    NotAsked = 1,
    Confirmed = 2,
    Declined = 3,
}

/// <summary>
/// Version numbers this text, and TelemetryId is a fixed lowercase string code. Body embeds \n line
/// breaks, so it shows as several lines wherever newlines are honored.
/// </summary>
internal static class FollowOfferRightsText
{
    public const int Version = 1;
    public const string Title = "曲を渡す前の確認";
    public const string Body = "鳴らしている曲のファイルを、\n手元に同じ曲が無い相手へ渡します。\n\n渡すのは、自分で権利を持っている曲か、\n権利者の許諾を得ている曲だけに\nしてください (利用規約 第 6 条)。\n\n渡した曲は、相手の PC に暗号化して置かれ、\n相手が部屋を出ると 10 分ほどで消えます。\n公開ルームでは渡しません。";
    public const string PrimaryButton = "確かめて ON にする";
    public const string CloseButton = "キャンセル";
    public const string TelemetryId = "bgm_offer_rights";
}

internal enum FollowRoomOverride : byte
{
    None = 0,
    Private = 1,
    Unlisted = 2,
    Public = 3,
}

internal enum FollowTransferState : byte
{
    None = 0,
    Asked = 1,
    Receiving = 2,
    RetryWait = 3,
    Completed = 4,
    Failed = 5,
}
