/*
 * Decides whether an avatar counts as present: self and the controller always do. Otherwise a
 * mic-level report decides, and with no report the avatar counts once it has been placed for
 * PendingGraceMs.
 */
namespace PribeZa;

/// <summary>アバターを世界にいるとみなす条件。</summary>
internal static class WorldAvatarPresence
{
    public const int RefreshIntervalMs = 250;
    /// <summary>報告がまだ来ていないアバターを、置かれてから世界にいるとみなすまでの時間。</summary>
    public const int PendingGraceMs = 5_000;

    public static bool IsInWorld(bool isSelf, bool isController, bool hasReport, byte micLevelFlags, long placedForMs) =>
        (isSelf || isController) || (hasReport
            ? !MicLevelProtocol.IsKnownOutsideWorld(micLevelFlags)
            : placedForMs >= PendingGraceMs);
}
