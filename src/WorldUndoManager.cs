/*
 * Keeps a local mirror of the world (background, settings, name, objects, items, avatars, groups
 * and post-process sets) and an undo/redo history of edits built against that mirror. Every sync
 * operation passes through Observe, which reads the inverse from the mirror before applying the
 * change. It then records an entry: it merges quick repeated edits, or buffers entries while a
 * transaction is open. TryUndo and TryRedo replay an entry's reverse or forward steps onto the
 * mirror and return the entry to the caller. Reset seeds the mirror from a snapshot and clears all
 * history; for most kinds, an id the mirror has never seen yields no inverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa
{
    /// <summary>
    /// The mirror dictionaries hold operation objects, and later visibility, lock, group, rect and
    /// configuration changes are written into those stored objects in place rather than replacing
    /// them.
    /// </summary>
    internal sealed class WorldUndoManager
    {
        /// <summary>
        /// Push drops the oldest entry beyond this count. Push also empties redo, and undo/redo
        /// only move entries between the two lists, so their combined count stays at or under this
        /// value.
        /// </summary>
        public const int Capacity = 40;
        /// <summary>
        /// The window is measured from the last merged observation, not the first. Edits at 0, 1500
        /// and 3000 ms all collapse into one entry even though the first and last are 3000 ms
        /// apart.
        /// </summary>
        public const long CoalesceMilliseconds = 2000;
        /// <summary>
        /// Marks entries that must never be merged into. Halving long.MinValue keeps the
        /// subtraction in TryCoalesce from overflowing. A clock value of 5000 minus this marker is
        /// about 4.6e18, far above the window, so the merge check fails.
        /// </summary>
        private const long NoCoalesce = long.MinValue / 2;

        /// <summary>
        /// Millisecond time source stamped into LastObservedMs; only coalescing reads it.
        /// </summary>
        private readonly Func<long> clock;
        /// <summary>
        /// Both stacks keep their newest entry at the end of the list.
        /// </summary>
        private readonly List<WorldUndoEntry> undo = new();
        private readonly List<WorldUndoEntry> redo = new();
        /// <summary>
        /// Non-null exactly while a transaction is open; Observe appends here instead of pushing.
        /// </summary>
        private List<WorldUndoEntry>? transaction;
        /// <summary>
        /// Nesting count; only the call that brings it back to zero flushes the buffered entries.
        /// </summary>
        private int transactionDepth;
        private string transactionDescription = "";

        /// <summary>
        /// Images keyed by ObjectId. Each value is stored in its ObjectAdd form (see AsAdd), so a
        /// clone of it can be replayed directly to recreate the object.
        /// </summary>
        private readonly Dictionary<string, WorldSyncOperation> objects = new(StringComparer.Ordinal);
        /// <summary>
        /// Items keyed by ObjectId, stored in ItemAdd form for the same replay reason as objects.
        /// </summary>
        private readonly Dictionary<string, WorldSyncOperation> items = new(StringComparer.Ordinal);
        /// <summary>
        /// Last AvatarTransform seen per TargetUserId; it holds position and size only.
        /// </summary>
        private readonly Dictionary<string, WorldSyncOperation> avatars = new(StringComparer.Ordinal);
        /// <summary>
        /// A user with no entry here is treated as visible when the inverse of an AvatarVisibility
        /// change is built.
        /// </summary>
        private readonly Dictionary<string, bool> avatarVisibility = new(StringComparer.Ordinal);
        /// <summary>
        /// Groups keyed by GroupId, stored as the GroupConfigure operation that defined them.
        /// </summary>
        private readonly Dictionary<string, WorldSyncOperation> groups = new(StringComparer.Ordinal);
        private WorldScenePostProcessLibrary postProcess = WorldScenePostProcessLibrary.CreateDefault();
        private WorldSyncOperation background = new() { Kind = WorldSyncOperationKind.BackgroundSet };
        private WorldSyncOperation settings = new() { Kind = WorldSyncOperationKind.SettingsSet };
        private string worldName = "新しいワールド";

        /// <summary>
        /// Environment.TickCount64 counts milliseconds since system start and never wraps in
        /// practice, so the coalescing differences stay positive.
        /// </summary>
        public WorldUndoManager()
            : this(() => Environment.TickCount64)
        {
        }

        /// <summary>
        /// Accepts any clock so coalescing can be driven by controlled timestamps.
        /// </summary>
        internal WorldUndoManager(Func<long> clock)
        {
            this.clock = clock;
        }

        public bool CanUndo => undo.Count > 0;
        public bool CanRedo => redo.Count > 0;
        /// <summary>
        /// Peeks without removing; null when the stack is empty.
        /// </summary>
        public WorldUndoEntry? NextUndo => undo.Count == 0 ? null : undo[^1];
        public WorldUndoEntry? NextRedo => redo.Count == 0 ? null : redo[^1];

        /// <summary>
        /// Replaces the whole mirror with the snapshot and discards both stacks. Inverses recorded
        /// earlier would refer to state that no longer exists.
        /// </summary>
        public void Reset(WorldSyncSnapshot snapshot)
        {
            undo.Clear();
            redo.Clear();
            // A transaction opened before the reset stays open, but whatever it buffered against
            // the old state is dropped. Its scope can still end normally.
            transaction = transactionDepth > 0 ? new List<WorldUndoEntry>() : null;
            objects.Clear();
            items.Clear();
            avatars.Clear();
            avatarVisibility.Clear();
            groups.Clear();
            postProcess = (snapshot.PostProcess ?? WorldScenePostProcessLibrary.CreateDefault()).Copy();
            background = Clone(snapshot.Background);
            settings = Clone(snapshot.Settings);
            worldName = snapshot.WorldName;
            // Snapshot entries are replayed through ApplyToState, so each lands where its own Kind
            // sends it. Object and item adds are stored in their AsAdd form.
            foreach (var operation in snapshot.Groups) ApplyToState(operation);
            foreach (var operation in snapshot.Objects) ApplyToState(operation);
            foreach (var operation in snapshot.Items) ApplyToState(operation);
            foreach (var operation in snapshot.Avatars) ApplyToState(operation);
        }

        /// <summary>
        /// Returns true when the operation produced an undo entry, whether it was pushed, merged or
        /// buffered. It returns false when the operation was only applied to the mirror.
        /// </summary>
        public bool Observe(WorldSyncOperation operation)
        {
            // The inverse must be read from the mirror before ApplyToState below changes it.
            // Content-only setlist edits and falling YouTube comments are still applied but never
            // recorded.
            var reverse = IsUndoable(operation.Kind)
                && !IsSetlistContentOnly(operation)
                && !IsFallingYouTubeComment(operation)
                ? BuildReverseSteps(operation)
                : null;
            // The description is also built before applying, so removals and edits still find the
            // old display name.
            var description = Describe(operation);
            ApplyToState(operation);
            // Non-undoable kinds, unknown ids and settings changes that alter nothing comparable
            // all stop here.
            if (reverse is null || reverse.Count == 0) return false;
            // The forward operation is cloned, so later changes the caller makes to the passed
            // instance cannot alter recorded history.
            var entry = new WorldUndoEntry(Clone(operation), reverse[0], operation.AuthorUserId, description)
            {
                ReverseSteps = reverse,
                LastObservedMs = clock()
            };
            // Buffered entries skip coalescing; EndTransaction merges them into one entry.
            if (transaction is not null)
            {
                transaction.Add(entry);
                return true;
            }
            if (TryCoalesce(entry)) return true;
            Push(entry);
            return true;
        }

        /// <summary>
        /// Each call must be matched by disposing the returned scope. Only the outermost call's
        /// description is kept, and nested descriptions are ignored.
        /// </summary>
        public IDisposable BeginTransaction(string description = "")
        {
            if (transactionDepth++ == 0)
            {
                transaction = new List<WorldUndoEntry>();
                transactionDescription = description;
            }
            return new TransactionScope(this);
        }

        private void EndTransaction()
        {
            // A call with no open transaction is ignored, and inner scopes only decrement the
            // count.
            if (transactionDepth == 0 || --transactionDepth > 0) return;
            var entries = transaction;
            transaction = null;
            if (entries is null || entries.Count == 0) return;
            // A lone entry is pushed unchanged, keeping its own description and timestamp.
            if (entries.Count == 1)
            {
                Push(entries[0]);
                return;
            }
            // Forward steps run in observation order and reverse steps run last entry first. For
            // entries A then B the result is forward [A, B] and reverse [B's steps, A's steps],
            // which undoes B before A.
            var forward = entries.SelectMany(x => x.ForwardSteps).ToArray();
            var reverse = entries.AsEnumerable().Reverse().SelectMany(x => x.ReverseSteps).ToArray();
            // Without a transaction description, three entries starting with "背景の変更" become
            // "背景の変更ほか 2 件".
            var description = transactionDescription.Length > 0
                ? transactionDescription
                : $"{entries[0].Description}ほか {entries.Count - 1} 件";
            // The merged entry carries the first entry's author. It also carries NoCoalesce and
            // several forward steps, so a later edit can never be folded into it.
            Push(new WorldUndoEntry(forward[0], reverse[0], entries[0].AuthorUserId, description)
            {
                ForwardSteps = forward,
                ReverseSteps = reverse,
                LastObservedMs = NoCoalesce
            });
        }

        /// <summary>
        /// Folds a SettingsSet or ItemConfigure into the top entry when the same author edits the
        /// same target again within the window. The top entry keeps its original reverse, so one
        /// undo returns to the state before the first merged edit.
        /// </summary>
        private bool TryCoalesce(WorldUndoEntry entry)
        {
            // While redo entries exist nothing merges, so the new edit goes through Push, which
            // clears the redo branch.
            if (undo.Count == 0
                || redo.Count > 0
                || entry.Forward.Kind is not (WorldSyncOperationKind.SettingsSet or WorldSyncOperationKind.ItemConfigure))
                return false;
            var previous = undo[^1];
            // A top entry that came from a transaction has several forward steps and is never
            // extended. A clock that ran backwards also blocks the merge.
            if (previous.ForwardSteps.Count != 1
                || previous.Forward.Kind != entry.Forward.Kind
                || !string.Equals(previous.Forward.ObjectId, entry.Forward.ObjectId, StringComparison.Ordinal)
                || !string.Equals(previous.AuthorUserId, entry.AuthorUserId, StringComparison.Ordinal)
                || entry.LastObservedMs - previous.LastObservedMs > CoalesceMilliseconds
                || entry.LastObservedMs < previous.LastObservedMs)
                return false;
            // Only the forward side and timestamp move forward. With settings edits at t=1000 and
            // t=2500 the gap is 1500 ≤ 2000, so they merge, and the stamp becomes 2500 for the
            // next comparison.
            undo[^1] = previous with
            {
                Forward = entry.Forward,
                ForwardSteps = new[] { entry.Forward },
                LastObservedMs = entry.LastObservedMs
            };
            return true;
        }

        /// <summary>
        /// A new edit makes the redo branch unreachable, so redo is emptied even when nothing was
        /// evicted.
        /// </summary>
        private void Push(WorldUndoEntry entry)
        {
            undo.Add(entry);
            if (undo.Count > Capacity) undo.RemoveAt(0);
            redo.Clear();
        }

        /// <summary>
        /// Applies the inverse to the mirror here; the caller gets the entry to carry the same
        /// change to the rest of the world.
        /// </summary>
        public bool TryUndo(out WorldUndoEntry? entry)
        {
            if (undo.Count == 0) { entry = null; return false; }
            entry = undo[^1];
            undo.RemoveAt(undo.Count - 1);
            // Steps run in stored order; for a transaction entry that means its last edit is
            // undone first.
            foreach (var step in entry.ReverseSteps) ApplyToState(step);
            redo.Add(entry);
            return true;
        }

        /// <summary>
        /// Replays the forward steps on the mirror and moves the entry back onto the undo stack.
        /// Capacity is not checked because the entry came from there.
        /// </summary>
        public bool TryRedo(out WorldUndoEntry? entry)
        {
            if (redo.Count == 0) { entry = null; return false; }
            entry = redo[^1];
            redo.RemoveAt(redo.Count - 1);
            foreach (var step in entry.ForwardSteps) ApplyToState(step);
            // Re-stamped with NoCoalesce so an edit right after a redo starts its own entry
            // instead of merging into the redone one.
            undo.Add(entry with { LastObservedMs = NoCoalesce });
            return true;
        }

        /// <summary>
        /// ItemRuntime and ScenePostProcessActivate are absent from this list. ApplyToState still
        /// tracks them, but they never produce entries.
        /// </summary>
        internal static bool IsUndoable(WorldSyncOperationKind kind) => kind is
            WorldSyncOperationKind.BackgroundSet or WorldSyncOperationKind.ObjectAdd or WorldSyncOperationKind.ObjectTransform or
            WorldSyncOperationKind.ObjectRemove or WorldSyncOperationKind.ObjectZOrder or WorldSyncOperationKind.AvatarTransform or
            WorldSyncOperationKind.WorldRename or WorldSyncOperationKind.ObjectVisibility or WorldSyncOperationKind.SettingsSet or
            WorldSyncOperationKind.ItemAdd or WorldSyncOperationKind.ItemTransform or WorldSyncOperationKind.ItemRemove or
            WorldSyncOperationKind.ItemZOrder or WorldSyncOperationKind.ItemConfigure or WorldSyncOperationKind.ItemVisibility or
            WorldSyncOperationKind.AvatarVisibility or WorldSyncOperationKind.ObjectLock or WorldSyncOperationKind.ItemLock or
            WorldSyncOperationKind.GroupConfigure or WorldSyncOperationKind.GroupRemove or WorldSyncOperationKind.ObjectGroup or
            WorldSyncOperationKind.ItemGroup or WorldSyncOperationKind.GroupVisibility or
            WorldSyncOperationKind.ScenePostProcessUpsert or WorldSyncOperationKind.ScenePostProcessRemove or
            WorldSyncOperationKind.ScenePostProcessReorder;

        /// <summary>
        /// Compares the incoming configuration with the mirrored one for a setlist item. An item
        /// not yet in the mirror is not treated as content-only.
        /// </summary>
        private bool IsSetlistContentOnly(WorldSyncOperation operation)
            => operation.Kind == WorldSyncOperationKind.ItemConfigure
               && operation.ItemKind == WorldItemKind.Setlist
               && items.TryGetValue(operation.ObjectId, out var before)
               && WorldSetlistItemState.IsContentOnlyChange(before.ConfigurationJson, operation.ConfigurationJson);

        /// <summary>
        /// An add is judged by its own runtime state. A remove or runtime update is judged by the
        /// runtime state already mirrored for that item.
        /// </summary>
        private bool IsFallingYouTubeComment(WorldSyncOperation operation)
            => operation.Kind switch
            {
                WorldSyncOperationKind.ItemAdd => operation.ItemKind == WorldItemKind.YouTubeComment
                                                 && WorldYouTubeCommentItemState.IsFallingRuntime(operation.RuntimeStateJson),
                WorldSyncOperationKind.ItemRemove or WorldSyncOperationKind.ItemRuntime => items.TryGetValue(operation.ObjectId, out var before)
                                                     && before.ItemKind == WorldItemKind.YouTubeComment
                                                     && WorldYouTubeCommentItemState.IsFallingRuntime(before.RuntimeStateJson),
                _ => false
            };

        /// <summary>
        /// Inverse of a settings change: the current settings, with the two per-world profile
        /// fields carried over from the incoming operation.
        /// </summary>
        private WorldSyncOperation? ReverseSettings(WorldSyncOperation operation)
        {
            var before = Clone(settings);
            // ブロードキャスト切替・アバター操作拒否はワールド別プロフィール属性。
            // Undo は他者にも送られる settings.set に相乗りしないよう、
            // 戻した値がローカル適用された後にその場で送信くださる最新値へ置き換える。
            before.IsBroadcastMode = operation.IsBroadcastMode;
            before.BlockAvatarMotion = operation.BlockAvatarMotion;
            // Cleared so the restored settings do not claim the previous author.
            before.AuthorUserId = "";
            // If the operation only toggled broadcast mode or avatar-motion blocking, every
            // compared field already matches. The inverse is then null and Observe records
            // nothing.
            return SameSettings(before, operation) ? null : before;
        }

        /// <summary>
        /// Equality over the listed fields only; the YouTube settings JSON is compared as exact
        /// text, so formatting differences count as changes.
        /// </summary>
        internal static bool SameSettings(WorldSyncOperation a, WorldSyncOperation b)
            => a.OutputWidth == b.OutputWidth && a.OutputHeight == b.OutputHeight
               && a.SyncFps == b.SyncFps && a.OwnerCanMoveAllAvatars == b.OwnerCanMoveAllAvatars
               && a.MembersCanMoveAllAvatars == b.MembersCanMoveAllAvatars
               && a.AvatarInitialHeight == b.AvatarInitialHeight && a.ShowStatusOverlays == b.ShowStatusOverlays
               && a.AllowViewZoom == b.AllowViewZoom && a.BackgroundViewMode == b.BackgroundViewMode
               && a.BackgroundParallax == b.BackgroundParallax && a.BackgroundViewZoom == b.BackgroundViewZoom
               && a.CanvasWidth == b.CanvasWidth && a.CanvasHeight == b.CanvasHeight
               && a.OutputShortSide == b.OutputShortSide && a.KeyboardWalk == b.KeyboardWalk
               && string.Equals(a.YouTubeSettingsJson, b.YouTubeSettingsJson, StringComparison.Ordinal);

        /// <summary>
        /// Removing a group clears GroupId on every member, so its inverse needs several steps;
        /// every other kind needs at most one.
        /// </summary>
        private IReadOnlyList<WorldSyncOperation>? BuildReverseSteps(WorldSyncOperation operation)
            => operation.Kind == WorldSyncOperationKind.GroupRemove
                ? RestoreGroup(operation.GroupId)
                : BuildReverse(operation) is { } reverse ? new[] { reverse } : null;

        /// <summary>
        /// Rebuilds the group, then reassigns each current member. Returns null when the group is
        /// unknown, so the removal is not recorded.
        /// </summary>
        private IReadOnlyList<WorldSyncOperation>? RestoreGroup(string groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return null;
            var steps = new List<WorldSyncOperation> { Clone(group) };
            // Members are sorted by ordinal id so the restore steps come out in the same order on
            // every run.
            foreach (var item in objects.Values.Where(x => x.GroupId == groupId).OrderBy(x => x.ObjectId, StringComparer.Ordinal))
                steps.Add(new WorldSyncOperation { Kind = WorldSyncOperationKind.ObjectGroup, ObjectId = item.ObjectId, GroupId = groupId });
            foreach (var item in items.Values.Where(x => x.GroupId == groupId).OrderBy(x => x.ObjectId, StringComparer.Ordinal))
                steps.Add(new WorldSyncOperation { Kind = WorldSyncOperationKind.ItemGroup, ObjectId = item.ObjectId, GroupId = groupId });
            return steps;
        }

        /// <summary>
        /// Each case captures the pre-change value from the mirror, or an operation that cancels a
        /// creation, and null means "not recorded". A rename stores the current name. An unknown
        /// user's visibility reverts to visible. A reorder records every set id in current
        /// SortOrder order.
        /// </summary>
        private WorldSyncOperation? BuildReverse(WorldSyncOperation operation) => operation.Kind switch
        {
            WorldSyncOperationKind.BackgroundSet => Clone(background),
            WorldSyncOperationKind.SettingsSet => ReverseSettings(operation),
            WorldSyncOperationKind.WorldRename => new WorldSyncOperation
                { Kind = WorldSyncOperationKind.WorldRename, DisplayName = worldName },
            WorldSyncOperationKind.ObjectAdd => ReverseObjectAdd(operation.ObjectId),
            WorldSyncOperationKind.ObjectRemove => RestoreObject(operation.ObjectId),
            WorldSyncOperationKind.ObjectTransform => ObjectTransformBefore(operation.ObjectId),
            WorldSyncOperationKind.ObjectZOrder => ObjectZBefore(operation.ObjectId, WorldSyncOperationKind.ObjectZOrder),
            WorldSyncOperationKind.ObjectVisibility => ObjectVisibilityBefore(operation.ObjectId),
            WorldSyncOperationKind.ObjectLock => ObjectLockBefore(operation.ObjectId),
            WorldSyncOperationKind.ItemAdd => ReverseItemAdd(operation.ObjectId),
            WorldSyncOperationKind.ItemRemove => RestoreItem(operation.ObjectId),
            WorldSyncOperationKind.ItemTransform => ItemTransformBefore(operation.ObjectId),
            WorldSyncOperationKind.ItemZOrder => ObjectZBefore(operation.ObjectId, WorldSyncOperationKind.ItemZOrder),
            WorldSyncOperationKind.ItemConfigure => ItemConfigurationBefore(operation.ObjectId),
            WorldSyncOperationKind.ItemVisibility => ItemVisibilityBefore(operation.ObjectId),
            WorldSyncOperationKind.ItemLock => ItemLockBefore(operation.ObjectId),
            WorldSyncOperationKind.GroupConfigure => GroupConfigureBefore(operation.GroupId),
            WorldSyncOperationKind.GroupVisibility => GroupVisibilityBefore(operation.GroupId),
            WorldSyncOperationKind.ObjectGroup => ObjectGroupBefore(operation.ObjectId),
            WorldSyncOperationKind.ItemGroup => ItemGroupBefore(operation.ObjectId),
            WorldSyncOperationKind.AvatarTransform => AvatarTransformBefore(operation.TargetUserId),
            WorldSyncOperationKind.AvatarVisibility => new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.AvatarVisibility,
                TargetUserId = operation.TargetUserId,
                IsVisible = !avatarVisibility.TryGetValue(operation.TargetUserId, out var visible) || visible
            },
            WorldSyncOperationKind.ScenePostProcessUpsert => PostProcessSetBefore(operation),
            WorldSyncOperationKind.ScenePostProcessRemove => RestorePostProcessSet(operation.ObjectId),
            WorldSyncOperationKind.ScenePostProcessReorder => new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessReorder,
                PostProcessOrder = postProcess.Sets.OrderBy(x => x.SortOrder).Select(x => x.Id).ToArray()
            },
            _ => null
        };

        /// <summary>
        /// If the set id is new, undo removes it; otherwise undo upserts a copy of the current set.
        /// </summary>
        private WorldSyncOperation? PostProcessSetBefore(WorldSyncOperation operation)
        {
            if (operation.PostProcessSet is null) return null;
            var existing = postProcess.Sets.FirstOrDefault(x => x.Id == operation.PostProcessSet.Id);
            return existing is null
                ? new WorldSyncOperation { Kind = WorldSyncOperationKind.ScenePostProcessRemove, ObjectId = operation.PostProcessSet.Id }
                : new WorldSyncOperation { Kind = WorldSyncOperationKind.ScenePostProcessUpsert, PostProcessSet = existing.Copy() };
        }

        /// <summary>
        /// Standard sets are excluded, so removing one yields null and records nothing;
        /// ApplyToState's upsert also ignores standard sets.
        /// </summary>
        private WorldSyncOperation? RestorePostProcessSet(string id)
        {
            var existing = postProcess.Sets.FirstOrDefault(x => x.Id == id && !x.IsStandard);
            return existing is null ? null : new WorldSyncOperation { Kind = WorldSyncOperationKind.ScenePostProcessUpsert, PostProcessSet = existing.Copy() };
        }
        /// <summary>
        /// If the id already exists, the stored ObjectAdd form is re-applied to bring back the
        /// earlier version. Otherwise undo removes the new object.
        /// </summary>
        private WorldSyncOperation ReverseObjectAdd(string id)
            => objects.TryGetValue(id, out var added)
                ? Clone(added)
                : new WorldSyncOperation { Kind = WorldSyncOperationKind.ObjectRemove, ObjectId = id };

        /// <summary>
        /// The clone is in ObjectAdd form, so applying it recreates the removed image with every
        /// stored field.
        /// </summary>
        private WorldSyncOperation? RestoreObject(string id)
            => objects.TryGetValue(id, out var removed) ? Clone(removed) : null;

        /// <summary>
        /// Same pattern as ReverseObjectAdd, for items.
        /// </summary>
        private WorldSyncOperation ReverseItemAdd(string id)
            => items.TryGetValue(id, out var added)
                ? Clone(added)
                : new WorldSyncOperation { Kind = WorldSyncOperationKind.ItemRemove, ObjectId = id };

        private WorldSyncOperation? RestoreItem(string id)
            => items.TryGetValue(id, out var removed) ? Clone(removed) : null;

        /// <summary>
        /// Rotation and Flip are forced to explicit values because ApplyRect skips null ones. An
        /// object that never had a rotation still gets 0 written back on undo.
        /// </summary>
        private WorldSyncOperation? ObjectTransformBefore(string id)
            => objects.TryGetValue(id, out var item) ? new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ObjectTransform, ObjectId = id, X = item.X, Y = item.Y,
                Width = item.Width, Height = item.Height, Rotation = item.Rotation ?? 0,
                Flip = item.Flip ?? 0
            } : null;

        /// <summary>
        /// Also carries ItemKind along with the item rectangle, with Rotation and Flip made
        /// explicit as for objects.
        /// </summary>
        private WorldSyncOperation? ItemTransformBefore(string id)
            => items.TryGetValue(id, out var item) ? new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ItemTransform, ObjectId = id, ItemKind = item.ItemKind,
                X = item.X, Y = item.Y, Width = item.Width, Height = item.Height,
                Rotation = item.Rotation ?? 0, Flip = item.Flip ?? 0
            } : null;

        /// <summary>
        /// Avatars keep no rotation or flip, so only the rectangle is restored.
        /// </summary>
        private WorldSyncOperation? AvatarTransformBefore(string id)
            => avatars.TryGetValue(id, out var item) ? new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.AvatarTransform, TargetUserId = id,
                X = item.X, Y = item.Y, Width = item.Width, Height = item.Height
            } : null;

        /// <summary>
        /// The kind selects which dictionary is searched. The saved ZIndex is the position in the
        /// shared object-and-item stack that ApplyZOrder maintains.
        /// </summary>
        private WorldSyncOperation? ObjectZBefore(string id, WorldSyncOperationKind kind)
        {
            var source = kind == WorldSyncOperationKind.ObjectZOrder ? objects : items;
            return source.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = kind, ObjectId = id, ZIndex = item.ZIndex } : null;
        }

        private WorldSyncOperation? ObjectVisibilityBefore(string id)
            => objects.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ObjectVisibility, ObjectId = id, IsVisible = item.IsVisible } : null;

        private WorldSyncOperation? ObjectLockBefore(string id)
            => objects.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ObjectLock, ObjectId = id, IsLocked = item.IsLocked } : null;

        /// <summary>
        /// Restores the whole configuration JSON, not a diff.
        /// </summary>
        private WorldSyncOperation? ItemConfigurationBefore(string id)
            => items.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ItemConfigure, ObjectId = id, ItemKind = item.ItemKind, ConfigurationJson = item.ConfigurationJson } : null;

        private WorldSyncOperation? ItemVisibilityBefore(string id)
            => items.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ItemVisibility, ObjectId = id, ItemKind = item.ItemKind, IsVisible = item.IsVisible } : null;

        private WorldSyncOperation? ItemLockBefore(string id)
            => items.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ItemLock, ObjectId = id, ItemKind = item.ItemKind, IsLocked = item.IsLocked } : null;

        /// <summary>
        /// If the group did not exist yet, the inverse of configuring it is removing it.
        /// </summary>
        private WorldSyncOperation GroupConfigureBefore(string id)
            => groups.TryGetValue(id, out var group) ? Clone(group) : new WorldSyncOperation { Kind = WorldSyncOperationKind.GroupRemove, GroupId = id };

        private WorldSyncOperation? GroupVisibilityBefore(string id)
            => groups.TryGetValue(id, out var group) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.GroupVisibility, GroupId = id, IsVisible = group.IsVisible } : null;

        /// <summary>
        /// An empty GroupId in the result means the object had no group.
        /// </summary>
        private WorldSyncOperation? ObjectGroupBefore(string id)
            => objects.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ObjectGroup, ObjectId = id, GroupId = item.GroupId } : null;

        private WorldSyncOperation? ItemGroupBefore(string id)
            => items.TryGetValue(id, out var item) ? new WorldSyncOperation
                { Kind = WorldSyncOperationKind.ItemGroup, ObjectId = id, GroupId = item.GroupId } : null;

        /// <summary>
        /// Updates the mirror for one operation. Changes aimed at ids the mirror does not hold are
        /// ignored, except adds, avatar updates and group configuration, which create entries.
        /// </summary>
        private void ApplyToState(WorldSyncOperation operation)
        {
            switch (operation.Kind)
            {
                case WorldSyncOperationKind.BackgroundSet: background = Clone(operation); break;
                case WorldSyncOperationKind.WorldRename: worldName = operation.DisplayName; break;
                case WorldSyncOperationKind.SettingsSet: settings = Clone(operation); break;
                // Stored as a clone retagged as an add, so a later Clone(...) of it is directly
                // replayable as the inverse of a removal.
                case WorldSyncOperationKind.ObjectAdd: objects[operation.ObjectId] = AsAdd(operation, WorldSyncOperationKind.ObjectAdd); break;
                case WorldSyncOperationKind.ObjectRemove: objects.Remove(operation.ObjectId); break;
                case WorldSyncOperationKind.ObjectTransform: ApplyRect(objects, operation); break;
                case WorldSyncOperationKind.ObjectZOrder: ApplyZOrder(operation.ObjectId, operation.ZIndex); break;
                case WorldSyncOperationKind.ObjectVisibility:
                    // Writes into the stored instance; no new operation is created.
                    if (objects.TryGetValue(operation.ObjectId, out var visual)) visual.IsVisible = operation.IsVisible;
                    break;
                case WorldSyncOperationKind.ObjectLock:
                    if (objects.TryGetValue(operation.ObjectId, out var lockedVisual)) lockedVisual.IsLocked = operation.IsLocked;
                    break;
                case WorldSyncOperationKind.ItemAdd: items[operation.ObjectId] = AsAdd(operation, WorldSyncOperationKind.ItemAdd); break;
                case WorldSyncOperationKind.ItemRemove: items.Remove(operation.ObjectId); break;
                case WorldSyncOperationKind.ItemTransform: ApplyRect(items, operation); break;
                case WorldSyncOperationKind.ItemZOrder: ApplyZOrder(operation.ObjectId, operation.ZIndex); break;
                case WorldSyncOperationKind.ItemConfigure:
                    if (items.TryGetValue(operation.ObjectId, out var configured)) configured.ConfigurationJson = operation.ConfigurationJson; break;
                case WorldSyncOperationKind.ItemRuntime:
                    if (items.TryGetValue(operation.ObjectId, out var running)) running.RuntimeStateJson = operation.RuntimeStateJson; break;
                case WorldSyncOperationKind.ItemVisibility:
                    if (items.TryGetValue(operation.ObjectId, out var shown)) shown.IsVisible = operation.IsVisible;
                    break;
                case WorldSyncOperationKind.ItemLock:
                    if (items.TryGetValue(operation.ObjectId, out var locked)) locked.IsLocked = operation.IsLocked;
                    break;
                // The avatar entry is replaced wholesale by the latest transform.
                case WorldSyncOperationKind.AvatarTransform: avatars[operation.TargetUserId] = Clone(operation); break;
                case WorldSyncOperationKind.AvatarVisibility: avatarVisibility[operation.TargetUserId] = operation.IsVisible; break;
                case WorldSyncOperationKind.GroupConfigure: groups[operation.GroupId] = Clone(operation); break;
                case WorldSyncOperationKind.GroupVisibility:
                    if (groups.TryGetValue(operation.GroupId, out var shownGroup)) shownGroup.IsVisible = operation.IsVisible;
                    break;
                // Removing a group also clears membership on every object and item that pointed at
                // it; RestoreGroup relies on this when it reassigns them on undo.
                case WorldSyncOperationKind.GroupRemove:
                    groups.Remove(operation.GroupId);
                    foreach (var object_ in objects.Values.Where(x => x.GroupId == operation.GroupId)) object_.GroupId = "";
                    foreach (var item in items.Values.Where(x => x.GroupId == operation.GroupId)) item.GroupId = "";
                    break;
                case WorldSyncOperationKind.ObjectGroup:
                    if (objects.TryGetValue(operation.ObjectId, out var targetObject)) targetObject.GroupId = operation.GroupId;
                    break;
                case WorldSyncOperationKind.ItemGroup:
                    if (items.TryGetValue(operation.ObjectId, out var targetItem)) targetItem.GroupId = operation.GroupId;
                    break;
                case WorldSyncOperationKind.ScenePostProcessUpsert:
                    var set = operation.PostProcessSet;
                    if (set is not null && !set.IsStandard)
                    {
                        // An existing id is replaced in place. A new id is added only while fewer
                        // than 16 sets exist, so a 17th set is silently not added.
                        var index = postProcess.Sets.FindIndex(x => x.Id == set.Id);
                        if (index >= 0) postProcess.Sets[index] = set.Copy();
                        else if (postProcess.Sets.Count < 16) postProcess.Sets.Add(set.Copy());
                        postProcess.Normalize();
                    }
                    break;
                case WorldSyncOperationKind.ScenePostProcessRemove:
                    postProcess.Remove(operation.ObjectId);
                    break;
                case WorldSyncOperationKind.ScenePostProcessReorder:
                    // Listed ids get their list position × 10 and unlisted sets follow in their
                    // current list order. Order [b, a] with sets a, b, c gives b=0, a=10, c=20. A
                    // duplicate id in the order makes ToDictionary throw.
                    var orders = operation.PostProcessOrder.Select((id, index) => (id, index))
                        .ToDictionary(x => x.id, x => x.index, StringComparer.Ordinal);
                    var fallback = orders.Count;
                    foreach (var item in postProcess.Sets)
                        item.SortOrder = orders.TryGetValue(item.Id, out var index) ? index * 10 : fallback++ * 10;
                    postProcess.Normalize();
                    break;
                case WorldSyncOperationKind.ScenePostProcessActivate:
                    // Activation only takes effect for a set id the library already holds.
                    if (operation.PostProcessSet is not null && postProcess.Sets.Any(x => x.Id == operation.PostProcessSet.Id))
                        postProcess.ActiveSetId = operation.PostProcessSet.Id;
                    break;
            }
        }

        /// <summary>
        /// Position and size are always written; rotation and flip only when supplied, which keeps
        /// an existing orientation.
        /// </summary>
        private static void ApplyRect(Dictionary<string, WorldSyncOperation> source, WorldSyncOperation operation)
        {
            if (!source.TryGetValue(operation.ObjectId, out var item)) return;
            item.X = operation.X;
            item.Y = operation.Y;
            item.Width = operation.Width;
            item.Height = operation.Height;
            if (operation.Rotation.HasValue) item.Rotation = operation.Rotation;
            if (operation.Flip.HasValue) item.Flip = operation.Flip;
        }

        /// <summary>
        /// Objects and items share one stack, ordered by ZIndex, then Kind, then id. The target
        /// moves to the requested slot and everything is renumbered 0..n-1, so gaps and ties
        /// disappear after any z-order change.
        /// </summary>
        private void ApplyZOrder(string id, int requestedIndex)
        {
            var ordered = objects.Values.Concat(items.Values)
                .OrderBy(x => x.ZIndex).ThenBy(x => x.Kind).ThenBy(x => x.ObjectId, StringComparer.Ordinal)
                .ToList();
            var index = ordered.FindIndex(x => x.ObjectId == id);
            if (index < 0) return;
            var item = ordered[index];
            ordered.RemoveAt(index);
            // Out-of-range requests are clamped. Moving C to 0 in the stack A0, B1, C2 gives C0,
            // A1, B2, and a request of 99 puts it last.
            ordered.Insert(Math.Clamp(requestedIndex, 0, ordered.Count), item);
            for (var i = 0; i < ordered.Count; i++) ordered[i].ZIndex = i;
        }

        /// <summary>
        /// Builds the Japanese label shown for an entry from the mirror's state before the change.
        /// An image without a name falls back to plain "画像".
        /// </summary>
        private string Describe(WorldSyncOperation operation)
        {
            var objectName = objects.TryGetValue(operation.ObjectId, out var objectItem)
                && !string.IsNullOrWhiteSpace(objectItem.DisplayName)
                ? "画像「" + objectItem.DisplayName + "」" : "画像";
            // A known item whose kind has no catalog name yields an empty name, while an unknown
            // id yields the generic "アイテム".
            var itemName = items.TryGetValue(operation.ObjectId, out var item)
                ? WorldItemCatalog.DisplayName(item.ItemKind) ?? "" : "アイテム";
            return operation.Kind switch
            {
                WorldSyncOperationKind.BackgroundSet => "背景の変更",
                WorldSyncOperationKind.WorldRename => "ワールド名の変更",
                WorldSyncOperationKind.SettingsSet => "ワールド設定の変更",
                WorldSyncOperationKind.ObjectAdd => (string.IsNullOrWhiteSpace(operation.DisplayName) ? "画像" : "画像「" + operation.DisplayName + "」") + "の追加",
                WorldSyncOperationKind.ObjectTransform when OnlyOrientationChanges(objectItem, operation) => objectName + "の回転・反転",
                WorldSyncOperationKind.ObjectTransform => objectName + "の移動・サイズ変更",
                WorldSyncOperationKind.ItemTransform when OnlyOrientationChanges(item, operation) => itemName + "の回転",
                WorldSyncOperationKind.ItemTransform => itemName + "の移動・サイズ変更",
                WorldSyncOperationKind.ObjectRemove => objectName + "の削除",
                WorldSyncOperationKind.ObjectZOrder => objectName + "の重なり順変更",
                WorldSyncOperationKind.ObjectVisibility => objectName + "の表示切替",
                WorldSyncOperationKind.ObjectLock => objectName + "のロック切替",
                WorldSyncOperationKind.ItemAdd => WorldItemCatalog.DisplayName(operation.ItemKind) + "の追加",
                WorldSyncOperationKind.ItemRemove => itemName + "の削除",
                WorldSyncOperationKind.ItemZOrder => itemName + "の重なり順変更",
                WorldSyncOperationKind.ItemConfigure => itemName + "の設定変更",
                WorldSyncOperationKind.ItemVisibility => itemName + "の表示切替",
                WorldSyncOperationKind.ItemLock => itemName + "のロック切替",
                WorldSyncOperationKind.AvatarTransform => "アバターの移動・サイズ変更",
                WorldSyncOperationKind.AvatarVisibility => "アバターの表示切替",
                WorldSyncOperationKind.GroupConfigure => "表示グループ「" + operation.DisplayName + "」の設定変更",
                WorldSyncOperationKind.GroupRemove => groups.TryGetValue(operation.GroupId, out var existingGroup)
                    ? "表示グループ「" + existingGroup.DisplayName + "」の解除" : "表示グループの解除",
                WorldSyncOperationKind.GroupVisibility => "表示グループの表示切替",
                WorldSyncOperationKind.ObjectGroup or WorldSyncOperationKind.ItemGroup => "表示グループの割り当て変更",
                WorldSyncOperationKind.ScenePostProcessUpsert => "シーン効果セットの変更",
                WorldSyncOperationKind.ScenePostProcessRemove => "シーン効果セットの削除",
                WorldSyncOperationKind.ScenePostProcessReorder => "シーン効果セットの並べ替え",
                _ => "編集"
            };
        }

        /// <summary>
        /// True when the rectangle is unchanged but a supplied rotation or flip differs from the
        /// stored one, with null treated as 0. Same rectangle, stored rotation null, new rotation
        /// 90 gives true.
        /// </summary>
        private static bool OnlyOrientationChanges(WorldSyncOperation? before, WorldSyncOperation operation)
            => before is not null
               && before.X == operation.X && before.Y == operation.Y
               && before.Width == operation.Width && before.Height == operation.Height
               && ((operation.Rotation.HasValue && operation.Rotation != (before.Rotation ?? 0))
                   || (operation.Flip.HasValue && operation.Flip != (before.Flip ?? 0)));

        /// <summary>
        /// Returns a clone retagged with the add kind, keeping the original intact.
        /// </summary>
        private static WorldSyncOperation AsAdd(WorldSyncOperation source, WorldSyncOperationKind addKind)
        {
            var result = Clone(source);
            result.Kind = addKind;
            return result;
        }
        /// <summary>
        /// Field-by-field copy. Arrays are copied with ToArray so the clone and the source do not
        /// share array instances, and a null order becomes an empty array.
        /// </summary>
        internal static WorldSyncOperation Clone(WorldSyncOperation source) => new()
        {
            Kind = source.Kind, ObjectId = source.ObjectId, TargetUserId = source.TargetUserId,
            X = source.X, Y = source.Y, Width = source.Width, Height = source.Height,
            ColorA = source.ColorA, ColorR = source.ColorR, ColorG = source.ColorG, ColorB = source.ColorB,
            BackgroundId = source.BackgroundId, AssetId = source.AssetId, AssetSha256 = source.AssetSha256,
            AssetReference = source.AssetReference, DisplayName = source.DisplayName,
            SourceWidth = source.SourceWidth, SourceHeight = source.SourceHeight, ZIndex = source.ZIndex,
            IsVisible = source.IsVisible, OutputWidth = source.OutputWidth, OutputHeight = source.OutputHeight,
            SyncFps = source.SyncFps, AvatarInitialHeight = source.AvatarInitialHeight,
            OwnerCanMoveAllAvatars = source.OwnerCanMoveAllAvatars,
            MembersCanMoveAllAvatars = source.MembersCanMoveAllAvatars,
            OriginalFileName = source.OriginalFileName,
            ShowMicLevelMeters = source.ShowMicLevelMeters,
            MicLevelMeterPosition = source.MicLevelMeterPosition,
            ItemKind = source.ItemKind, ConfigurationJson = source.ConfigurationJson,
            RuntimeStateJson = source.RuntimeStateJson, ShowStatusOverlays = source.ShowStatusOverlays,
            SongMood = source.SongMood, SongBpm = source.SongBpm, SongBeatOffset = source.SongBeatOffset,
            SongBands = source.SongBands?.ToArray(), SongBandsStart = source.SongBandsStart,
            SongPlaybackSeconds = source.SongPlaybackSeconds, SongPlaying = source.SongPlaying,
            IsLocked = source.IsLocked, OwnerItemId = source.OwnerItemId,
            IsBroadcastMode = source.IsBroadcastMode, BlockAvatarMotion = source.BlockAvatarMotion,
            AuthorUserId = source.AuthorUserId, GroupId = source.GroupId, Hotkey = source.Hotkey,
            SortOrder = source.SortOrder, PostProcessSet = source.PostProcessSet?.Copy(),
            PostProcessOrder = source.PostProcessOrder?.ToArray() ?? Array.Empty<string>(),
            ApplyAtUnixMilliseconds = source.ApplyAtUnixMilliseconds,
            PostProcessBypass = source.PostProcessBypass,
            Rotation = source.Rotation, Flip = source.Flip,
            AllowViewZoom = source.AllowViewZoom, BackgroundViewMode = source.BackgroundViewMode,
            BackgroundParallax = source.BackgroundParallax, BackgroundViewZoom = source.BackgroundViewZoom,
            ExtendedX = source.ExtendedX, ExtendedY = source.ExtendedY, WideX = source.WideX, WideY = source.WideY,
            GrooveStyle = source.GrooveStyle, VoiceReaction = source.VoiceReaction,
            GrooveAmount = source.GrooveAmount, VoiceReactionAmount = source.VoiceReactionAmount,
            CanvasWidth = source.CanvasWidth, CanvasHeight = source.CanvasHeight,
            OutputShortSide = source.OutputShortSide, KeyboardWalk = source.KeyboardWalk,
            YouTubeSettingsJson = source.YouTubeSettingsJson
        };
        /// <summary>
        /// Handed out by BeginTransaction; disposing it ends one level of nesting.
        /// </summary>
        private sealed class TransactionScope(WorldUndoManager owner) : IDisposable
        {
            private bool disposed;
            public void Dispose()
            {
                // Guards against a second Dispose ending an outer transaction level by mistake.
                if (disposed) return;
                disposed = true;
                owner.EndTransaction();
            }
        }
    }
}
