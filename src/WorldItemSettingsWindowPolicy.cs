/*
 * Decides what one request to open an item settings window should do, and finds windows whose item
 * has gone. PlanOpen scans the open windows in order; if one already targets the item, it returns
 * only that window's index. Otherwise it lists every unpinned window to close and places the new
 * window at the last of them. Orphaned asks the caller's predicate about each window's item. Both
 * return positions in the list they were given, so callers must apply them to that same ordering.
 */
namespace PribeZa;

/// <summary>アイテム設定窓をどう開くか・どれを畳むかの方針。
/// 状態も列もない純粋関数にしてテストで固定する。</summary>
internal static class WorldItemSettingsWindowPolicy
{
    /// <summary>開いている窓1枚の事実。<param name="ItemId">固定対象アイテムの Id</param>
    /// <param name="Pinned">固定された窓か。true で畳める対象から外れる</param></summary>
    public readonly record struct OpenWindow(string ItemId, bool Pinned);

    /// <summary>要求 1 回への行動。<param name="Existing">畳まず窓を前へ出す窓の位置。あれば他を開かない</param>
    /// <param name="Close">畳む窓の位置</param>
    /// <param name="PlaceAt">新たに開く窓を置く位置。畳む窓のうち最後のもの。無ければ -1</param></summary>
    public readonly record struct OpenPlan(int Existing, IReadOnlyList<int> Close, int PlaceAt);

    /// <summary>アイテム設定窓の開く行動</summary>
    /// <param name="open">開いている窓を並び順で</param>
    /// <param name="itemId">これから開く窓の固定先</param>
    public static OpenPlan PlanOpen(IReadOnlyList<OpenWindow> open, string itemId)
    {
        // 同じアイテムの窓は畳んで再生成せず、あるものを前へ出す。入力中の編集が消えない。
        for (int i = 0; i < open.Count; i++)
        {
            // String equality here is ordinal and case-sensitive, and the first match wins, so
            // among duplicates the lowest index is brought forward.
            if (open[i].ItemId == itemId)
            {
                return new OpenPlan(i, Array.Empty<int>(), -1);
            }
        }
        List<int> close = new();
        for (int i = 0; i < open.Count; i++)
        {
            if (!open[i].Pinned)
            {
                close.Add(i);
            }
        }
        // Example: open = [A pinned, B, C pinned, D] and itemId E gives Close [1, 3] and PlaceAt
        // 3; if every window is pinned, Close is empty and PlaceAt is -1.
        return new OpenPlan(-1, close, close.Count > 0 ? close[^1] : -1);
    }

    /// <summary>固定先のアイテムが消えた窓の位置 (並び順)</summary>
    public static List<int> Orphaned(IReadOnlyList<OpenWindow> open, Func<string, bool> itemExists)
    {
        List<int> result = new();
        for (int i = 0; i < open.Count; i++)
        {
            // The predicate is called once per window, in list order, and a missing item adds that
            // window's index.
            if (!itemExists(open[i].ItemId))
            {
                result.Add(i);
            }
        }
        return result;
    }
}
