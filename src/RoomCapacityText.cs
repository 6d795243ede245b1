/*
 * Returns a note of how many members audio actually reaches, or an empty string when the plan
 * limit needs none.
 */
using MessagePack;

namespace PribeZa;

/// 部屋の定員表示
public static class RoomCapacityText
{
    /// プランの上限が実効上限より広いときは、音が届く人数を補足する
    public static string EffectiveLimitNote(int planMax)
    {
        if (planMax <= 0) return "";
        var effective = PeerCapacity.EffectiveMaxMembers(planMax);
        return effective >= planMax ? "" : $"・音が繋がるのは {effective} 人まで";
    }
}
