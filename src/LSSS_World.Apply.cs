namespace PribeZa;

// Applying one world change (from this window, the undo history, a snapshot or another member).
public sealed partial class LSSS_World
{
    /// <summary>
    /// Applies one operation to the scene and redraws. False when it names something that is not
    /// there or a kind this page does not apply, so callers do not pass it on.
    /// </summary>
    internal bool ApplySyncOperation(WorldSyncOperation operation, bool updateActivity)
    {
        bool applied = operation.Kind switch
        {
            WorldSyncOperationKind.ObjectTransform => ApplyTransform(new(WorldObjectKind.Image, operation.ObjectId), operation),
            WorldSyncOperationKind.ItemTransform => ApplyTransform(new(WorldObjectKind.Item, operation.ObjectId), operation),
            WorldSyncOperationKind.AvatarTransform => ApplyTransform(new(WorldObjectKind.Avatar, operation.TargetUserId), operation),
            WorldSyncOperationKind.ItemAdd => ApplyItemAdd(operation),
            WorldSyncOperationKind.ItemRemove => ApplyItemRemove(operation.ObjectId),
            WorldSyncOperationKind.ObjectRemove => scene.Images.RemoveAll(x => x.ObjectId == operation.ObjectId) > 0,
            WorldSyncOperationKind.ItemConfigure => FindItem(operation.ObjectId) is { } configured
                && WorldItemSerializer.TryApplyConfiguration(configured, operation.ConfigurationJson)
                && NotifyConfigured(configured),
            WorldSyncOperationKind.ItemRuntime => FindItem(operation.ObjectId) is { } running
                && WorldItemSerializer.TryApplyRuntime(running, operation.RuntimeStateJson),
            WorldSyncOperationKind.ItemVisibility => FindItem(operation.ObjectId) is { } shown && Set(() => shown.IsVisible = operation.IsVisible),
            WorldSyncOperationKind.ItemLock => FindItem(operation.ObjectId) is { } itemLocked && Set(() => itemLocked.IsLocked = operation.IsLocked),
            WorldSyncOperationKind.ObjectVisibility => scene.Images.Find(x => x.ObjectId == operation.ObjectId) is { } image && Set(() => image.IsVisible = operation.IsVisible),
            WorldSyncOperationKind.ObjectLock => scene.FindStacked(new(WorldObjectKind.Image, operation.ObjectId)) is { } imageLocked && Set(() => imageLocked.IsLocked = operation.IsLocked),
            WorldSyncOperationKind.ItemZOrder => scene.FindStacked(new(WorldObjectKind.Item, operation.ObjectId)) is { } itemStacked && Set(() => itemStacked.ZOrder = operation.ZIndex),
            WorldSyncOperationKind.ObjectZOrder => scene.FindStacked(new(WorldObjectKind.Image, operation.ObjectId)) is { } imageStacked && Set(() => imageStacked.ZOrder = operation.ZIndex),
            WorldSyncOperationKind.ItemGameInput => ApplyItemGameInput(operation),
            WorldSyncOperationKind.ScenePostProcessUpsert => operation.PostProcessSet is { } set && ApplyPostProcessSet(set),
            WorldSyncOperationKind.ScenePostProcessReorder => ApplyPostProcessOrder(operation.PostProcessOrder),
            WorldSyncOperationKind.ScenePostProcessActivate => operation.PostProcessSet is { } active && Set(() =>
                TaskExtensions.Forget(ActivatePostProcessSetAtAsync(active, operation.ApplyAtUnixMilliseconds, lifetime.Token), "LSSS_World.ActivatePostProcessSet")),
            WorldSyncOperationKind.ScenePostProcessBypass => Set(() => postProcessBypass = operation.PostProcessBypass),
            WorldSyncOperationKind.WorldRename => Set(() => worldName = operation.DisplayName),
            WorldSyncOperationKind.SongAnalysis => Set(() => WorldBeatClock.Apply(operation.DisplayName, (WorldSongMood)operation.SongMood, operation.SongBpm, operation.SongBeatOffset,
                operation.SongPlaybackSeconds, operation.SongPlaying, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), new SongBandWindow(operation.SongBands, operation.SongBandsStart))),
            _ => false,
        };
        if (!applied) return false;
        if (operation.Kind is WorldSyncOperationKind.ItemZOrder or WorldSyncOperationKind.ObjectZOrder
            or WorldSyncOperationKind.ItemAdd or WorldSyncOperationKind.ItemRemove or WorldSyncOperationKind.ObjectRemove
            or WorldSyncOperationKind.ItemVisibility or WorldSyncOperationKind.ObjectVisibility)
            scene.InvalidateStacked();
        RefreshSelectionOverlay();
        SceneCanvas?.Invalidate();
        return true;
    }

    private WorldItemState? FindItem(string itemId) => scene.Items.Find(x => x.ItemId == itemId);

    private static bool Set(Action change)
    {
        change();
        return true;
    }

    private bool NotifyConfigured(WorldItemState item)
    {
        NotifyItemSettingsChangedOutside(item);
        return true;
    }

    private bool ApplyTransform(WorldObjectRef reference, WorldSyncOperation operation)
    {
        var value = scene.FindStacked(reference);
        if (value is null && reference.Kind != WorldObjectKind.Avatar || !scene.TryGetRect(reference, out _)) return false;
        scene.SetRect(reference, new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
        if (value is not null) WorldSyncOrientation.Apply(operation, value, false);
        return true;
    }

    private bool ApplyItemAdd(WorldSyncOperation operation)
    {
        if (FindItem(operation.ObjectId) is not null || !WorldItemRules.IsValidKind(operation.ItemKind)) return false;
        var item = WorldItemFactory.Create(operation.ItemKind, operation.ObjectId,
            new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
        if (operation.ConfigurationJson.Length > 0) WorldItemSerializer.TryApplyConfiguration(item, operation.ConfigurationJson);
        if (operation.RuntimeStateJson.Length > 0) WorldItemSerializer.TryApplyRuntime(item, operation.RuntimeStateJson);
        item.ZOrder = operation.ZIndex;
        item.IsVisible = operation.IsVisible;
        item.IsLocked = operation.IsLocked;
        item.GroupId = operation.GroupId;
        WorldSyncOrientation.Apply(operation, item, true);
        scene.Items.Add(item);
        return true;
    }

    private bool ApplyItemRemove(string itemId)
    {
        if (scene.Items.RemoveAll(x => x.ItemId == itemId) == 0) return false;
        CloseWindowsForRemovedItem(itemId);
        if (selection.Kind == WorldObjectKind.Item && selection.Id == itemId) selection = WorldObjectRef.None;
        return true;
    }
}
