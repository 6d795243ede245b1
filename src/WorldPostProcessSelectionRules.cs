/*
 * Merges the active set id from incoming data with a locally chosen set id that has not yet been
 * adopted. The pending choice survives only while it names an available set and still differs from
 * the incoming id.
 */
namespace PribeZa;

/// <summary>Wire内のアクティブセットと未採用セットを整合させる純粋規則。</summary>
internal readonly record struct WorldPostProcessSelectionState(
    string ActiveSetId,
    string? PendingSetId);

internal static class WorldPostProcessSelectionRules
{
    /// <summary>受領済みアクティブIDとメモリ上の未採用選択を合流する。</summary>
    /// <remarks>未採用選択が利用可能なセットに存在すれば受領値より優先して保持し、受領値と一致したとき、または存在しないときは受領値へ戻す。</remarks>
    public static WorldPostProcessSelectionState Reconcile(
        string incomingActiveSetId,
        string? pendingSetId,
        IReadOnlyCollection<string> availableSetIds)
    {
        if (string.IsNullOrWhiteSpace(pendingSetId))
            return new WorldPostProcessSelectionState(incomingActiveSetId, null);

        var exists = false;
        foreach (var setId in availableSetIds)
            if (string.Equals(setId, pendingSetId, StringComparison.Ordinal))
            {
                exists = true;
                break;
            }

        if (!exists)
            return new WorldPostProcessSelectionState(incomingActiveSetId, null);

        // Ordinal comparison. With incoming "fx_standard" and an available pending "fx_a", the
        // active id becomes "fx_a" and stays pending. Once incoming reports "fx_a", pending
        // clears.
        return string.Equals(incomingActiveSetId, pendingSetId, StringComparison.Ordinal)
            ? new WorldPostProcessSelectionState(incomingActiveSetId, null)
            : new WorldPostProcessSelectionState(pendingSetId, pendingSetId);
    }
}
