/*
 * Holds the whole state of one world scene: background, settings, avatars, mouse cursors, images,
 * items and display groups. Free-standing images and all items share one draw order, kept as a
 * cached list sorted by ZOrder that is rebuilt lazily after InvalidateStacked marks it dirty. Any
 * code that adds, removes or reorders images or items must invalidate that cache, or Stacked,
 * MoveStacked and hit testing will use a stale order. Hit testing checks items drawn in front of
 * avatars first, then shown avatars in feet order, then the remaining stack. Layout writes go
 * through SetRect, which clamps the rectangle before storing it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Diagnostics.Tracing;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Composition;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT;

namespace PribeZa;
/// <summary>
/// Placement and asset data for one image. An image with an OwnerItemId belongs to an item and is
/// left out of the shared stack; FindPictureImage picks which owned image an item shows.
/// </summary>
internal sealed class WorldImageState : IWorldStackedObject
{
    public required string ObjectId { get; init; }
    public int ZOrder { get; set; }
    public required string AssetKey { get; set; }
    public string OriginalFileName { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string AssetSha256 { get; set; } = "";
    public string AssetReference { get; set; } = "";
    public required string DisplayName { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool IsVisible { get; set; } = true;
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public bool IsUploading { get; set; }
    public bool LoadFailed { get; set; }
    public string GroupId { get; set; } = "";
    public bool IsLocked { get; set; }
    public double Rotation { get; set; }
    public WorldFlip Flip { get; set; }
    public string OwnerItemId { get; set; } = "";
    /// <summary>
    /// An empty OwnerItemId marks the image as free-standing, which is the only case where
    /// RebuildStacked includes it in the draw order.
    /// </summary>
    public bool IsFreeStanding => OwnerItemId.Length == 0;
}

/// <summary>
/// Identifies an object by kind plus id. Ids are compared ordinally everywhere in the model, and
/// None carries an empty id.
/// </summary>
internal readonly record struct WorldObjectRef(WorldObjectKind Kind, string Id)
{
    public static WorldObjectRef None => new(WorldObjectKind.None, "");
    public bool IsNone => Kind == WorldObjectKind.None;
}

/// <summary>
/// A group's visibility and lock flags do not overwrite its members' flags. IsEffectivelyVisible
/// and IsEffectivelyLocked combine the two at query time.
/// </summary>
internal sealed class WorldDisplayGroupState
{
    public required string GroupId { get; init; }
    public string Name { get; set; } = "グループ";
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public int Hotkey { get; set; }
    public int SortOrder { get; set; }
}

internal sealed class WorldSceneModel
{
    /// <summary>
    /// Looks the user up in the ordinal dictionary and creates and registers a cursor on the first
    /// request, so repeated calls for one user return the same instance.
    /// </summary>
    public WorldMouseCursorState GetOrCreateMouseCursor(string userId)
    {
        if (MouseCursors.TryGetValue(userId, out WorldMouseCursorState? state)) return state;
        state = new WorldMouseCursorState { UserId = userId };
        MouseCursors.Add(userId, state);
        return state;
    }

    /// <summary>
    /// An empty or null id never matches a group. If several groups share an id, List.Find returns
    /// the first one.
    /// </summary>
    public WorldDisplayGroupState? FindGroup(string groupId)
    {
        return string.IsNullOrEmpty(groupId) ? null
            : Groups.Find(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal));
    }

    /// <summary>
    /// An object is hidden if either it or its group is hidden. A GroupId naming no existing group
    /// counts as visible.
    /// </summary>
    public bool IsEffectivelyVisible(IWorldStackedObject value)
    {
        return value.IsVisible && (FindGroup(value.GroupId)?.IsVisible ?? true);
    }

    /// <summary>
    /// An object is locked if either it or its group is locked. An unknown group counts as
    /// unlocked.
    /// </summary>
    public bool IsEffectivelyLocked(IWorldStackedObject value)
    {
        return value.IsLocked || (FindGroup(value.GroupId)?.IsLocked ?? false);
    }

    // ---- draw + hit-test order (foremost first) -----------------------------

    public bool IsAvatarShown(WorldAvatarState avatar)
    {
        // All three conditions must hold, so the global ShowAvatars setting hides every avatar
        // regardless of its own flags.
        return avatar.IsVisible && avatar.IsInWorld && Settings.ShowAvatars;
    }

    /// <summary>
    /// Back-to-front order: index 0 is drawn first, so it is the backmost object. The list is
    /// rebuilt only when the dirty flag is set.
    /// </summary>
    public IReadOnlyList<IWorldStackedObject> Stacked
    {
        get
        {
            if (stackedDirty) RebuildStacked();
            return stacked;
        }
    }

    public void InvalidateStacked()
    {
        stackedDirty = true;
    }

    private void RebuildStacked()
    {
        // The flag is cleared before rebuilding, so the list is marked clean only while
        // RebuildStacked refills it and not during later reads.
        stackedDirty = false;
        stacked.Clear();
        foreach (WorldImageState image in Images)
        {
            // Images owned by an item are excluded here and drawn through their item instead.
            if (image.IsFreeStanding) stacked.Add(image);
        }
        foreach (WorldItemState item in Items) stacked.Add(item);
        // Sorts ascending by ZOrder, with a tie-break that keeps equal values in a fixed order.
        // Example: an image "b" and an item "a" both at ZOrder 3 give image "b" first, because the
        // kind rank is compared before the id.
        stacked.Sort((a, b) =>
        {
            int byZ = a.ZOrder.CompareTo(b.ZOrder);
            if (byZ != 0) return byZ;
            // Determinism: equal positions always resolve the same way -- IMAGE before
            // ITEM, then ID -- rather than whichever collection builds them first.
            int byKind = StackedKindRank(a).CompareTo(StackedKindRank(b));
            return byKind != 0 ? byKind : string.CompareOrdinal(StackedId(a), StackedId(b));
        });
    }

    private static int StackedKindRank(IWorldStackedObject value)
    {
        // Any object that is not an image ranks 1, the same as an item.
        return value is WorldImageState ? 0 : 1;
    }

    private static string StackedId(IWorldStackedObject value)
    {
        return value switch
        {
            WorldImageState image => image.ObjectId,
            WorldItemState item => item.ItemId,
            _ => "",
        };
    }

    /// <summary>
    /// Turns a stacked object back into a reference. Types other than image or item yield None.
    /// </summary>
    public static WorldObjectRef ReferenceOf(IWorldStackedObject value)
    {
        return value switch
        {
            WorldImageState image => new WorldObjectRef(WorldObjectKind.Image, image.ObjectId),
            WorldItemState item => new WorldObjectRef(WorldObjectKind.Item, item.ItemId),
            _ => WorldObjectRef.None,
        };
    }

    /// <summary>
    /// Searches all images, including owned ones, so an owned image can be found here even though
    /// it never appears in Stacked. Avatar and None references yield null.
    /// </summary>
    public IWorldStackedObject? FindStacked(WorldObjectRef reference)
    {
        return reference.Kind switch
        {
            WorldObjectKind.Image => Images.Find(x => string.Equals(x.ObjectId, reference.Id, StringComparison.Ordinal)),
            WorldObjectKind.Item => Items.Find(x => string.Equals(x.ItemId, reference.Id, StringComparison.Ordinal)),
            _ => null,
        };
    }

    /// <summary>
    /// Makes the persisted ZOrder values distinct, preserving the RELATIVE order within
    /// each object family (images among images, items among items).
    /// </summary>
    public void NormalizeStackedOrder()
    {
        // Only clashes between an image and an item trigger the full reassignment. Duplicate
        // values within a single family are instead separated by the Stacked tie-break during the
        // renumbering below.
        bool collides = false;
        foreach (WorldImageState image in Images)
        {
            foreach (WorldItemState item in Items)
            {
                if (image.ZOrder == item.ZOrder) { collides = true; break; }
            }
            if (collides) break;
        }
        if (collides)
        {
            // On a clash, every image is placed below every item. Example: images at 5 and 2 with
            // an item at 2 become images 0 (was 2) and 1 (was 5), then the item at 2.
            List<WorldImageState> imagesByZ = new(Images);
            imagesByZ.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
            List<WorldItemState> itemsByZ = new(Items);
            itemsByZ.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
            int next = 0;
            foreach (WorldImageState image in imagesByZ) image.ZOrder = next++;
            foreach (WorldItemState item in itemsByZ) item.ZOrder = next++;
        }
        // Invalidation must come first because ZOrder values may have just changed.
        // RenumberStacked then compacts the stack to 0..N-1, and owned images keep the values from
        // the step above.
        InvalidateStacked();
        RenumberStacked();
    }

    /// <summary>
    /// Renumbers the stacked objects to 0..N-1 in their current draw order.
    /// </summary>
    public void RenumberStacked()
    {
        // The new values rise in the same order as the cached list, so sorting again would give
        // the same order and the cache does not need to be invalidated.
        IReadOnlyList<IWorldStackedObject> list = Stacked;
        for (int index = 0; index < list.Count; index++)
        {
            list[index].ZOrder = index;
        }
    }

    /// <summary>
    /// Moves <paramref name="reference"/> to <paramref name="target"/> (0 = back) and
    /// renumbers the WHOLE stack -- a move changes the relative order of both images and
    /// items. Returns false when the move is impossible or changes nothing.
    /// </summary>
    public bool MoveStacked(WorldObjectRef reference, int target)
    {
        // Owned images are found but are absent from the stack, so IndexOf returns -1 and the move
        // is refused.
        IWorldStackedObject? moving = FindStacked(reference);
        if (moving == null) return false;
        // Works on a copy so that the cached list is never modified in place.
        List<IWorldStackedObject> list = new(Stacked);
        int from = list.IndexOf(moving);
        if (from < 0) return false;
        // Out-of-range targets snap to the ends. Example: with 5 objects, a target of 9 becomes 4,
        // the front, and -2 becomes 0, the back.
        target = Math.Clamp(target, 0, list.Count - 1);
        if (target == from) return false;
        // The object is removed before it is reinserted. Example: moving B from 1 to 3 in
        // [A,B,C,D,E] gives [A,C,D,B,E], renumbered 0..4.
        list.RemoveAt(from);
        list.Insert(target, moving);
        for (int index = 0; index < list.Count; index++)
        {
            list[index].ZOrder = index;
        }
        // ZOrder values changed, so the cache is marked dirty. The next rebuild reproduces the
        // order of this list.
        InvalidateStacked();
        return true;
    }

    /// <summary>Current position in the whole stack (0 = back), or -1 when absent.</summary>
    public int IndexOfStacked(WorldObjectRef reference)
    {
        // Returns -1 both for unknown references and for owned images, which FindStacked locates
        // but Stacked leaves out.
        IWorldStackedObject? target = FindStacked(reference);
        if (target == null) return -1;
        IReadOnlyList<IWorldStackedObject> list = Stacked;
        for (int index = 0; index < list.Count; index++)
        {
            if (ReferenceEquals(list[index], target)) return index;
        }
        return -1;
    }

    /// <summary>
    /// Scans all images, owned ones included, plus all items. An empty scene yields 0, and
    /// otherwise the result is one above the current highest value.
    /// </summary>
    public int NextTopZOrder()
    {
        int maximum = -1;
        foreach (WorldImageState image in Images) maximum = Math.Max(maximum, image.ZOrder);
        foreach (WorldItemState item in Items) maximum = Math.Max(maximum, item.ZOrder);
        return maximum + 1;
    }

    /// <summary>
    /// The image a picture item draws: the image owned by the item that matches
    /// CurrentImageId, otherwise the backmost image the item owns, or null when it
    /// owns none.
    /// </summary>
    public WorldImageState? FindPictureImage(WorldPictureItemState item)
    {
        // Strings are compared with ==, which is ordinal. A match on CurrentImageId returns at
        // once; otherwise, among equal ZOrder values, the first owned image in Images wins because
        // the comparison is strict.
        WorldImageState? fallback = null;
        foreach (WorldImageState image in Images)
        {
            if (image.OwnerItemId != item.ItemId) continue;
            if (image.ObjectId == item.CurrentImageId) return image;
            if (fallback == null || image.ZOrder < fallback.ZOrder) fallback = image;
        }
        return fallback;
    }

    /// <summary>
    /// Stable insertion sort into a reused buffer, ordered by bottom edge (Y + Height) ascending.
    /// The strict &gt; keeps equal bottoms in source order. Example: bottoms 10, 5, 10 give 5, then
    /// the first 10, then the second 10.
    /// </summary>
    public static void SortAvatarsByFeet(List<WorldAvatarState> source, List<WorldAvatarState> into)
    {
        into.Clear();
        into.AddRange(source);
        for (int index = 1; index < into.Count; index++)
        {
            WorldAvatarState value = into[index];
            double valueBottom = value.Y + value.Height;
            int cursor = index - 1;
            while (cursor >= 0 && (into[cursor].Y + into[cursor].Height) > valueBottom)
            {
                into[cursor + 1] = into[cursor];
                cursor--;
            }
            into[cursor + 1] = value;
        }
    }

    /// <summary>
    /// Priority runs from items drawn in front of avatars, to avatars, to everything else. Avatars
    /// have no lock check, so includeLocked does not affect them.
    /// </summary>
    public WorldObjectRef HitTest(WorldPoint point, bool includeLocked = false)
    {
        WorldObjectRef frontItem = HitTestFrontItem(point, includeLocked);
        if (frontItem.Kind != WorldObjectKind.None) return frontItem;
        List<WorldAvatarState> avatarsFront = new(Avatars.Count);
        SortAvatarsByFeet(Avatars, avatarsFront);
        // Walks backwards because the sorted list runs back to front, so the avatar with the
        // largest bottom edge is tested first.
        for (int index = avatarsFront.Count - 1; index >= 0; index--)
        {
            WorldAvatarState avatar = avatarsFront[index];
            if (!IsAvatarShown(avatar)) continue;
            if (WorldObjectGeometry.Contains(avatar.X, avatar.Y, avatar.Width, avatar.Height, point))
            {
                return new WorldObjectRef(WorldObjectKind.Avatar, avatar.UserId);
            }
        }
        // Front items were already ruled out above with the same test, so the first entry here
        // comes from the second pass.
        List<WorldObjectRef> behind = HitTestImagesAndItems(point, includeLocked);
        return behind.Count > 0 ? behind[0] : WorldObjectRef.None;
    }

    /// <summary>
    /// Every pickable image or item under <paramref name="point"/>, foremost first:
    /// items drawn in front of avatars come before everything else.
    /// </summary>
    public List<WorldObjectRef> HitTestImagesAndItems(WorldPoint point, bool includeLocked = false)
    {
        // Two passes, each from the top of the stack down. All front items are listed before any
        // other object, whatever their ZOrder.
        List<WorldObjectRef> result = [];
        IReadOnlyList<IWorldStackedObject> drawn = Stacked;
        for (int index = drawn.Count - 1; index >= 0; index--)
        {
            if (drawn[index] is not WorldItemState i || !i.DrawsInFrontOfAvatars) continue;
            if (HitsItem(i, point, includeLocked)) result.Add(new WorldObjectRef(WorldObjectKind.Item, i.ItemId));
        }
        for (int index = drawn.Count - 1; index >= 0; index--)
        {
            switch (drawn[index])
            {
                // Front items were handled in the first pass and are skipped here so they are not
                // listed twice.
                case WorldItemState item when item.DrawsInFrontOfAvatars:
                    continue;
                case WorldItemState item:
                    {
                        // Applies the same visibility, lock and rotated-containment test as
                        // HitsItem.
                        if (!IsEffectivelyVisible(item)
                            || !includeLocked && IsEffectivelyLocked(item)
                            || !WorldObjectTransform.Contains(
                                new WorldRect(item.X, item.Y, item.Width, item.Height), item.Rotation, point))
                        {
                            continue;
                        }

                        result.Add(new WorldObjectRef(WorldObjectKind.Item, item.ItemId));
                        break;
                    }
                // Only free-standing images reach this case, because Stacked holds no owned
                // images.
                case WorldImageState image:
                    {
                        if (!IsEffectivelyVisible(image)
                            || !includeLocked && IsEffectivelyLocked(image)
                            || !WorldObjectTransform.Contains(
                                new WorldRect(image.X, image.Y, image.Width, image.Height), image.Rotation, point))
                        {
                            continue;
                        }

                        result.Add(new WorldObjectRef(WorldObjectKind.Image, image.ObjectId));
                        break;
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the topmost front-drawn item under the point, or None if there is none.
    /// </summary>
    public WorldObjectRef HitTestFrontItem(WorldPoint point, bool includeLocked = false)
    {
        IReadOnlyList<IWorldStackedObject> drawn = Stacked;
        for (int index = drawn.Count - 1; index >= 0; index--)
        {
            if (drawn[index] is not WorldItemState item || !item.DrawsInFrontOfAvatars) continue;
            if (HitsItem(item, point, includeLocked)) return new WorldObjectRef(WorldObjectKind.Item, item.ItemId);
        }
        return WorldObjectRef.None;
    }

    private bool HitsItem(WorldItemState item, WorldPoint point, bool includeLocked)
    {
        // Tests the point against the layout rectangle rotated by the item's Rotation, not against
        // the axis-aligned rectangle.
        return IsEffectivelyVisible(item)
            && (includeLocked || !IsEffectivelyLocked(item))
            && WorldObjectTransform.Contains(new WorldRect(item.X, item.Y, item.Width, item.Height), item.Rotation, point);
    }

    public double RotationOf(WorldObjectRef reference)
    {
        // Avatars and unknown references report 0, because FindStacked covers only images and
        // items.
        return FindStacked(reference)?.Rotation ?? 0;
    }

    public bool TryGetVisualBounds(WorldObjectRef reference, out WorldRect bounds)
    {
        if (!TryGetRect(reference, out WorldRect layout))
        {
            bounds = default;
            return false;
        }
        // Expands the layout rectangle to enclose its rotated shape. For avatars the rotation is
        // 0.
        bounds = WorldObjectTransform.Bounds(layout, RotationOf(reference));
        return true;
    }

    public bool SetOrientation(WorldObjectRef reference, double rotation, WorldFlip flip)
    {
        IWorldStackedObject? value = FindStacked(reference);
        if (value == null) return false;
        // The rotation is normalised, and the mask drops any flip bits other than horizontal and
        // vertical. Avatar references return false.
        value.Rotation = WorldObjectTransform.Normalize(rotation);
        value.Flip = flip & (WorldFlip.Horizontal | WorldFlip.Vertical);
        return true;
    }

    /// <summary>
    /// Returns the unrotated layout rectangle. If no object matches the kind and id, it returns
    /// false with a default rectangle.
    /// </summary>
    public bool TryGetRect(WorldObjectRef reference, out WorldRect rect)
    {
        switch (reference.Kind)
        {
            case WorldObjectKind.Avatar:
                {
                    WorldAvatarState? avatar = Avatars.Find(x => string.Equals(x.UserId, reference.Id, StringComparison.Ordinal));
                    if (avatar != null)
                    {
                        rect = new WorldRect(avatar.X, avatar.Y, avatar.Width, avatar.Height);
                        return true;
                    }
                    break;
                }
            case WorldObjectKind.Image:
                {
                    WorldImageState? image = Images.Find(x => string.Equals(x.ObjectId, reference.Id, StringComparison.Ordinal));
                    if (image != null)
                    {
                        rect = new WorldRect(image.X, image.Y, image.Width, image.Height);
                        return true;
                    }
                    break;
                }
            case WorldObjectKind.Item:
                {
                    WorldItemState? item = Items.Find(x => string.Equals(x.ItemId, reference.Id, StringComparison.Ordinal));
                    if (item != null)
                    {
                        rect = new WorldRect(item.X, item.Y, item.Width, item.Height);
                        return true;
                    }
                    break;
                }
        }
        rect = default;
        return false;
    }

    // Affects the layout only. Avatars are clamped to the canvas, images and items
    // to the extended placement area.
    public void SetRect(WorldObjectRef reference, WorldRect rect)
    {
        switch (reference.Kind)
        {
            case WorldObjectKind.Avatar:
                {
                    // The rectangle is clamped before the lookup. A reference to a missing object,
                    // or of kind None, is silently ignored.
                    rect = WorldObjectGeometry.ClampAvatarToScene(rect, Settings.Canvas);
                    WorldAvatarState? avatar = Avatars.Find(x => string.Equals(x.UserId, reference.Id, StringComparison.Ordinal));
                    if (avatar == null) return;
                    avatar.X = rect.X;
                    avatar.Y = rect.Y;
                    avatar.Width = rect.Width;
                    avatar.Height = rect.Height;
                    break;
                }
            case WorldObjectKind.Image:
                {
                    // Images and items may extend past the canvas into the extended placement
                    // area, while avatars stay inside the canvas.
                    rect = WorldObjectGeometry.ClampToScene(rect, WorldPlacementArea.ExtendedOf(Settings.Canvas));
                    WorldImageState? image = Images.Find(x => string.Equals(x.ObjectId, reference.Id, StringComparison.Ordinal));
                    if (image == null) return;
                    image.X = rect.X;
                    image.Y = rect.Y;
                    image.Width = rect.Width;
                    image.Height = rect.Height;
                    break;
                }
            case WorldObjectKind.Item:
                {
                    rect = WorldObjectGeometry.ClampToScene(rect, WorldPlacementArea.ExtendedOf(Settings.Canvas));
                    WorldItemState? item = Items.Find(x => string.Equals(x.ItemId, reference.Id, StringComparison.Ordinal));
                    if (item == null) return;
                    item.X = rect.X;
                    item.Y = rect.Y;
                    item.Width = rect.Width;
                    item.Height = rect.Height;
                    break;
                }
        }
    }

    public WorldBackgroundState Background { get; } = new();
    public WorldSettingsState Settings { get; } = new();
    public List<WorldAvatarState> Avatars { get; } = [];
    public Dictionary<string, WorldMouseCursorState> MouseCursors { get; } = new(StringComparer.Ordinal);
    public List<WorldImageState> Images { get; } = [];
    public List<WorldItemState> Items { get; } = [];
    public List<WorldDisplayGroupState> Groups { get; } = [];
    /// <summary>
    /// Cache read through Stacked, holding free-standing images and all items back to front.
    /// </summary>
    private readonly List<IWorldStackedObject> stacked = [];
    /// <summary>
    /// Starts dirty so that the first read of Stacked builds the list.
    /// </summary>
    private bool stackedDirty = true;
}
