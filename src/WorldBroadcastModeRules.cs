/*
 * Classifies sync operation kinds as edits to world content: background, objects, items, groups,
 * locks, avatar transforms and renaming.
 */
namespace PribeZa;

internal static class WorldBroadcastModeRules
{
    /// <summary>
    /// Any kind not listed, including ones added later, returns false.
    /// </summary>
    public static bool IsEditOperation(WorldSyncOperationKind kind)
        => kind is WorldSyncOperationKind.BackgroundSet
            or WorldSyncOperationKind.ObjectAdd
            or WorldSyncOperationKind.ObjectTransform
            or WorldSyncOperationKind.ObjectRemove
            or WorldSyncOperationKind.ObjectZOrder
            or WorldSyncOperationKind.AvatarTransform
            or WorldSyncOperationKind.WorldRename
            or WorldSyncOperationKind.ItemAdd
            or WorldSyncOperationKind.ItemTransform
            or WorldSyncOperationKind.ItemRemove
            or WorldSyncOperationKind.ItemZOrder
            or WorldSyncOperationKind.ItemConfigure
            or WorldSyncOperationKind.ObjectLock
            or WorldSyncOperationKind.ItemLock
            or WorldSyncOperationKind.GroupConfigure
            or WorldSyncOperationKind.GroupRemove
            or WorldSyncOperationKind.ObjectGroup
            or WorldSyncOperationKind.ItemGroup;
}
