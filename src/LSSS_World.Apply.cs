/*
 * Turns one world sync operation into a change on the scene. ApplySyncOperation picks a handler by
 * the operation's kind, and each handler reports whether it found its target and changed it. Only
 * on success does the method mark the stacked list stale where needed, refresh the selection
 * overlay and redraw the canvas. Handlers share the page's scene, selection, background and
 * post-process state. Image, background and post-process activation work is started without
 * awaiting, so it can finish after the method has returned true.
 */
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
        // Each arm yields the result of applying its kind. In the `is { } x && Set(...)` arms, &&
        // short-circuits, so the change never runs when FindItem, Find, FindStacked or FindGroup
        // returns null, and the arm is false. ItemConfigure and ItemRuntime are false when the
        // serializer rejects the JSON. Kinds with no arm fall to the discard and return false.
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
            WorldSyncOperationKind.BackgroundSet => ApplyBackground(operation),
            WorldSyncOperationKind.SettingsSet => ApplySettings(operation),
            WorldSyncOperationKind.ObjectAdd => ApplyObjectAdd(operation),
            WorldSyncOperationKind.AvatarVisibility => scene.Avatars.Find(x => x.UserId == operation.TargetUserId) is { } avatar && Set(() =>
            {
                // Hiding the selected avatar also clears the selection, so the overlay refreshed
                // after the switch does not stay on an avatar that is no longer shown.
                avatar.IsVisible = operation.IsVisible;
                if (!avatar.IsVisible && selection.Kind == WorldObjectKind.Avatar && selection.Id == avatar.UserId) selection = WorldObjectRef.None;
            }),
            WorldSyncOperationKind.AvatarGroove => ApplyAvatarGroove(operation),
            WorldSyncOperationKind.GroupConfigure => Set(() =>
            {
                // GroupConfigure works as an upsert: an unknown GroupId creates the group, so this
                // kind always counts as applied. All five fields are then overwritten.
                var group = scene.FindGroup(operation.GroupId);
                if (group is null) scene.Groups.Add(group = new WorldDisplayGroupState { GroupId = operation.GroupId });
                (group.Name, group.IsVisible, group.IsLocked, group.Hotkey, group.SortOrder) =
                    (operation.DisplayName, operation.IsVisible, operation.IsLocked, operation.Hotkey, operation.SortOrder);
            }),
            WorldSyncOperationKind.GroupRemove => scene.FindGroup(operation.GroupId) is { } removed && Set(() =>
            {
                // The sender ungroups the members only on its side, so the receiver does it here.
                foreach (IWorldStackedObject member in scene.Stacked.Where(x => x.GroupId == removed.GroupId)) member.GroupId = "";
                // The group is removed only after every stacked object pointing at it has had its
                // GroupId cleared to "".
                scene.Groups.Remove(removed);
            }),
            WorldSyncOperationKind.GroupVisibility => scene.FindGroup(operation.GroupId) is { } toggled && Set(() => toggled.IsVisible = operation.IsVisible),
            WorldSyncOperationKind.ObjectGroup => scene.FindStacked(new(WorldObjectKind.Image, operation.ObjectId)) is { } imageGrouped && Set(() => imageGrouped.GroupId = operation.GroupId),
            WorldSyncOperationKind.ItemGroup => scene.FindStacked(new(WorldObjectKind.Item, operation.ObjectId)) is { } itemGrouped && Set(() => itemGrouped.GroupId = operation.GroupId),
            WorldSyncOperationKind.ScenePostProcessRemove => scene.Settings.PostProcess.Sets.RemoveAll(x => x.Id == operation.ObjectId && !x.IsStandard) > 0
                && Set(() =>
                {
                    // Normalize runs only when a set was actually removed. RemoveAll skips
                    // standard sets, so removing a standard set or an unknown id gives 0 and the
                    // arm is false.
                    scene.Settings.PostProcess.Normalize();
                    RefreshBroadcastPostProcess();
                }),
            WorldSyncOperationKind.MouseCursor => Set(() =>
            {
                // GetOrCreateMouseCursor makes any cursor update apply, even for a user seen for
                // the first time. HasPosition is always set true. FacingRight is true only for the
                // exact string "right", so an empty or other DisplayName faces left.
                var cursor = scene.GetOrCreateMouseCursor(operation.TargetUserId);
                (cursor.X, cursor.Y, cursor.IsVisible, cursor.HasPosition, cursor.FacingRight) =
                    (operation.X, operation.Y, operation.IsVisible, true, operation.DisplayName == "right");
                // The move time is stamped with this machine's clock when the operation is
                // received, not with any time carried by the operation.
                cursor.LastMovedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }),
            _ => false,
        };
        // A rejected operation leaves the selection overlay and canvas untouched.
        if (!applied) return false;
        // Only these ten kinds call InvalidateStacked. Transforms, lock changes and group
        // assignments apply without it.
        if (operation.Kind is WorldSyncOperationKind.ItemZOrder or WorldSyncOperationKind.ObjectZOrder
            or WorldSyncOperationKind.ItemAdd or WorldSyncOperationKind.ItemRemove or WorldSyncOperationKind.ObjectRemove
            or WorldSyncOperationKind.ItemVisibility or WorldSyncOperationKind.ObjectVisibility or WorldSyncOperationKind.ObjectAdd
            or WorldSyncOperationKind.GroupRemove or WorldSyncOperationKind.GroupVisibility)
            scene.InvalidateStacked();
        RefreshSelectionOverlay();
        SceneCanvas?.Invalidate();
        return true;
    }

    private WorldItemState? FindItem(string itemId) => scene.Items.Find(x => x.ItemId == itemId);

    /// <summary>
    /// Wraps a statement so it can be the right-hand operand of &amp;&amp; inside the switch. It
    /// always returns true, so an arm's result rests only on its lookup.
    /// </summary>
    private static bool Set(Action change)
    {
        change();
        return true;
    }

    /// <summary>
    /// Runs only after TryApplyConfiguration succeeded, so outside-settings notifications follow
    /// accepted configurations alone.
    /// </summary>
    private bool NotifyConfigured(WorldItemState item)
    {
        NotifyItemSettingsChangedOutside(item);
        return true;
    }

    /// <summary>
    /// Moves and resizes an image, item or avatar to the operation's rectangle.
    /// </summary>
    private bool ApplyTransform(WorldObjectRef reference, WorldSyncOperation operation)
    {
        var value = scene.FindStacked(reference);
        // && binds tighter than ||, so this rejects a non-avatar reference with no stacked object,
        // or any reference the scene has no rect for. An avatar with a rect but no stacked entry
        // still gets its rect set. Only the orientation step is skipped for it.
        if (value is null && reference.Kind != WorldObjectKind.Avatar || !scene.TryGetRect(reference, out _)) return false;
        scene.SetRect(reference, new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
        if (value is not null) WorldSyncOrientation.Apply(operation, value, false);
        return true;
    }

    private bool ApplyItemAdd(WorldSyncOperation operation)
    {
        // A duplicate ObjectId or an invalid item kind is rejected, so a repeated add cannot
        // create a second item.
        if (FindItem(operation.ObjectId) is not null || !WorldItemRules.IsValidKind(operation.ItemKind)) return false;
        var item = WorldItemFactory.Create(operation.ItemKind, operation.ObjectId,
            new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
        // Configuration and runtime JSON are applied only when non-empty. Their failures are
        // ignored, and the item is still added with its factory defaults.
        if (operation.ConfigurationJson.Length > 0) WorldItemSerializer.TryApplyConfiguration(item, operation.ConfigurationJson);
        if (operation.RuntimeStateJson.Length > 0) WorldItemSerializer.TryApplyRuntime(item, operation.RuntimeStateJson);
        // These assignments come after the factory and the JSON, so the operation's order,
        // visibility, lock and group values win.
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
        // Returns false when no item had this id. Otherwise it closes the item's windows and
        // clears a selection that pointed at it.
        if (scene.Items.RemoveAll(x => x.ItemId == itemId) == 0) return false;
        CloseWindowsForRemovedItem(itemId);
        if (selection.Kind == WorldObjectKind.Item && selection.Id == itemId) selection = WorldObjectRef.None;
        return true;
    }

    private bool ApplyBackground(WorldSyncOperation operation)
    {
        var background = scene.Background;
        // A non-empty BackgroundId means image mode, and an empty one means color mode. The color
        // is stored either way.
        bool image = operation.BackgroundId.Length > 0;
        bool sameImage = image && background.Mode == WorldBackgroundMode.Image
            && background.BackgroundId == operation.BackgroundId && background.AssetReference == operation.AssetReference;
        background.Mode = image ? WorldBackgroundMode.Image : WorldBackgroundMode.Color;
        background.Color = new WorldColor(operation.ColorA, operation.ColorR, operation.ColorG, operation.ColorB);
        background.BackgroundId = operation.BackgroundId;
        background.AssetReference = operation.AssetReference;
        background.DisplayName = operation.DisplayName;
        // The loaded AssetKey is kept only when the background was already an image with the same
        // id and reference. For example, a new reference clears the key, and the check below then
        // starts a remote load. The same image with a key already set loads nothing.
        if (!sameImage) background.AssetKey = "";
        if (image && background.AssetKey.Length == 0)
            TaskExtensions.Forget(LoadRemoteBackgroundAsync(operation.BackgroundId, operation.AssetReference), "LSSS_World.LoadRemoteBackground");
        UpdateStatus();
        return true;
    }

    private bool ApplySettings(WorldSyncOperation operation)
    {
        // The canvas is read first because ReadShortSide takes it as input. This handler always
        // returns true.
        WorldCanvasSize canvas = WorldSyncCanvasSettings.ReadCanvas(operation, StageCanvas);
        // A null BlockAvatarMotion leaves the global motion block as it was.
        if (operation.BlockAvatarMotion is { } blocked) WorldVrmMotionHub.Blocked = blocked;
        ApplySettingsState(operation.OutputWidth, operation.OutputHeight, operation.SyncFps, operation.OwnerCanMoveAllAvatars,
            operation.MembersCanMoveAllAvatars, operation.AvatarInitialHeight, operation.ShowStatusOverlays, operation.IsBroadcastMode,
            WorldSyncViewSettings.Read(operation, WorldViewSettings.Of(scene.Settings)), canvas, WorldSyncCanvasSettings.ReadShortSide(operation, canvas),
            keyboardWalk: operation.KeyboardWalk,
            youTube: string.IsNullOrEmpty(operation.YouTubeSettingsJson) ? null : WorldYouTubeSettings.FromJson(operation.YouTubeSettingsJson));
        return true;
    }

    private bool ApplyObjectAdd(WorldSyncOperation operation)
    {
        // An existing ObjectId rejects the add, so duplicates are not created.
        if (scene.Images.Exists(x => x.ObjectId == operation.ObjectId)) return false;
        // The image starts with an empty AssetKey and IsUploading set, using the operation's asset
        // id, hash and reference for the later load.
        var image = new WorldImageState
        {
            ObjectId = operation.ObjectId,
            AssetKey = "",
            AssetId = operation.AssetId,
            AssetSha256 = operation.AssetSha256,
            AssetReference = operation.AssetReference,
            DisplayName = operation.DisplayName,
            OriginalFileName = operation.OriginalFileName,
            X = operation.X,
            Y = operation.Y,
            Width = operation.Width,
            Height = operation.Height,
            SourceWidth = operation.SourceWidth,
            SourceHeight = operation.SourceHeight,
            IsUploading = true,
            IsVisible = operation.IsVisible,
            IsLocked = operation.IsLocked,
            OwnerItemId = operation.OwnerItemId,
            GroupId = operation.GroupId,
            ZOrder = operation.ZIndex
        };
        WorldSyncOrientation.Apply(operation, image, true);
        scene.Images.Add(image);
        // The image is already in the scene when LoadRemoteImageAsync is started without awaiting,
        // so it is drawn before its asset arrives.
        TaskExtensions.Forget(LoadRemoteImageAsync(image), "LSSS_World.LoadRemoteImage");
        return true;
    }

    private bool ApplyAvatarGroove(WorldSyncOperation operation)
    {
        var avatar = scene.Avatars.Find(x => x.UserId == operation.TargetUserId);
        // A groove value is required. Without it, or without the avatar, nothing changes and the
        // operation is rejected.
        if (avatar is null || !WorldAvatarGrooveWire.TryRead(operation, out var groove)) return false;
        avatar.Groove = groove;
        // The voice reaction is optional and is left unchanged when the operation does not carry
        // one.
        if (WorldAvatarGrooveWire.TryReadVoiceReaction(operation, out var reaction)) avatar.VoiceReaction = reaction;
        // Amounts an older peer leaves out keep the avatar's current values.
        if (WorldAvatarGrooveWire.TryReadGrooveAmount(operation, out int grooveAmount)) avatar.GrooveAmount = grooveAmount;
        if (WorldAvatarGrooveWire.TryReadVoiceReactionAmount(operation, out int voiceAmount)) avatar.VoiceReactionAmount = voiceAmount;
        return true;
    }
}
