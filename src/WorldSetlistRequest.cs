/*
 * Packs setlist commands (clear, skip, unskip) into item game-input sync operations, and reads
 * them back on the receiving side. The action travels in DisplayName and an optional title in the
 * runtime-state Value. TryParse accepts clear without a title but needs a non-empty normalized
 * title for skip and unskip.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>
/// セットリスト操作（全消去・スキップ・スキップ解除）を同期操作へ変換し、受信側で読み戻す。
/// </summary>
internal static class WorldSetlistRequest
{
    public const string Clear = "clear";
    public const string Skip = "skip";
    public const string Unskip = "unskip";

    public static bool IsAction(string action)
        => action == Clear || action == Skip || action == Unskip;

    public static WorldSyncOperation ToOperation(string itemId, string userId, string action,
        string title = "")
=> new()
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = itemId,
            TargetUserId = userId,
            ItemKind = WorldItemKind.Setlist,
            DisplayName = action,
            X = 0.5,
            Y = 0.5,
            IsVisible = true,
            RuntimeStateJson = title.Length > 0
                ? WorldItemSerializer.SerializeRuntimeState(new WorldItemRuntimeState
                {
                    Value = WorldItemRules.DisplayText(title)
                })
                : ""
        };

    public static bool TryParse(WorldSyncOperation operation,
        out string action, out string title)
    {
        // The action is set even when parsing fails, so callers must check the return value.
        action = operation.DisplayName;
        title = "";
        if (!IsAction(action)) return false;
        if (action == Clear) return true;
        return WorldItemSerializer.TryReadRuntimeState(operation.RuntimeStateJson, out var state)
            && state != null
            && (title = WorldItemRules.DisplayText(state.Value)).Length > 0;
    }
}
