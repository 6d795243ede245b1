/*
 * Broadcast is allowed for any auth type; every other action needs the exact, case-sensitive auth
 * type "sns".
 */
using System;

namespace PribeZa;

/// <summary>SNS上のワールド操作権限を判定する。</summary>
internal static class WorldSnsAccess
{
    public static bool IsAllowed(string? authType, WorldSnsAction action)
    {
        return action == WorldSnsAction.Broadcast || string.Equals(authType, "sns", StringComparison.Ordinal);
    }
}
