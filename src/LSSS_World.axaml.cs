/*
 * Draws and updates the selection overlay for a canvas of images and items: the selection box, its
 * corner and rotation handles, and a kind or count label. All of these are converted from world
 * coordinates to client coordinates through the current viewport. The overlay reads shared state:
 * `selection`, a hover-driven `previewSelection`, and `multiSelection`. Clicking repeatedly on
 * stacked objects cycles through them and briefly shows a timed badge. A menu lists the stacked
 * objects, and hovering an entry previews it. Each frame, setlist items are told which song is
 * playing; a song that stays audible for two seconds is appended once. Setlist changes are applied
 * directly by the controller or sent to it as request operations. The file also builds a sound
 * menu with a mute toggle and a volume popup.
 */
using MessagePack;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using WinRT.Interop;
using VorticeVector2 = System.Numerics.Vector2;

namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Returns false, with all outputs at their defaults, when the handle may not be shown or the
    /// selection has no rect. Otherwise it gives the handle position in world units, placed from
    /// the rect, its rotation and a screen-constant offset.
    /// </summary>
    private bool TryGetRotationHandle(out WorldPoint handle, out WorldRect rect, out double rotation)
    {
        handle = default;
        rotation = 0;
        if (!CanShowRotationHandle() || !scene.TryGetRect(selection, out rect))
        {
            rect = default;
            return false;
        }
        var viewport = CurrentViewport();
        // Keep a constant on-screen length; screen-to-item scale is 1 / viewport.Scale.
        double handleOffset = viewport.IsUsable
            ? RotationHandleOffset / viewport.Scale
            : RotationHandleOffset;
        // The same rotation value is assigned to a RotateTransform angle further down, so it is in
        // degrees.
        rotation = scene.RotationOf(selection);
        handle = WorldObjectTransform.RotationHandle(rect, rotation, handleOffset);
        return true;
    }

    /// <summary>
    /// The hit area is a square of 11 client pixels on each side of the handle, converted to world
    /// units. At a scale of 2, the tolerance is 5.5 world units.
    /// </summary>
    private bool HitRotationHandle(WorldPoint world)
    {
        if (!TryGetRotationHandle(out var handle, out _, out _))
            return false;
        var viewport = CurrentViewport();
        double tolerance = viewport.IsUsable ? 11 / viewport.Scale : 11;
        return Near(world, handle.X, handle.Y, tolerance);
    }

    /// <summary>
    /// A box test, not a distance test: a point within the tolerance on both axes counts, corners
    /// of the square included, and both bounds are inclusive.
    /// </summary>
    private static bool Near(WorldPoint point, double x, double y, double tolerance)
    {
        return Math.Abs(point.X - x) <= tolerance &&
               Math.Abs(point.Y - y) <= tolerance;
    }

    /// <summary>
    /// Wraps the overlay refresh so an exception never escapes a UI handler. On failure, the whole
    /// overlay is hidden instead.
    /// </summary>
    private void RefreshSelectionOverlay()
    {
        try
        {
            RefreshSelectionOverlayCore();
            UpdateItemListSelection();
            RefreshBrowserOverlay();
        }
        catch (Exception exception)
        {
            // The post-increment means only the first failure is written to the crash report and
            // recorded. Later failures only hide the overlay while the counter keeps growing.
            if (reportedSelectionOverlayFailures++ == 0)
            {
                CrashReport.Write(nameof(LSSS_World) + ".RefreshSelectionOverlay", exception, null);
                RecordWorldException("選択表示", exception);
            }
            // Hiding can fail too, for example when the elements are gone. That second failure is
            // swallowed so the outer handler itself never throws.
            try
            {
                SetSelectionVisibility(Visibility.Collapsed);
                SelectionItemLabel.Visibility = Visibility.Collapsed;
                StackSelectionBadge.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Works out which object to frame, whether it is a group, its client-space box and rotation,
    /// and which handles and label to show. It then places them all on the canvas.
    /// </summary>
    private void RefreshSelectionOverlayCore()
    {
        // Nothing can be drawn until the named overlay elements exist.
        if (SelectionBox == null)
            return;
        // The label starts hidden, and each later branch shows it again only when it has text for
        // the current case.
        SelectionItemLabel.Visibility = Visibility.Collapsed;
        // In broadcast mode, no selection chrome is drawn at all.
        if (isBroadcastMode)
        {
            SetSelectionVisibility(Visibility.Collapsed);
            StackSelectionBadge.Visibility = Visibility.Collapsed;
            return;
        }
        // A hovered entry from the overlap menu is framed in place of the real selection while it
        // is active.
        var displayedSelection = previewSelection.IsNone ? selection : previewSelection;
        WorldRect rect = default;
        // Stale members are pruned first, and the group is emptied when neither a real nor a
        // preview selection exists.
        PruneMultiSelection();
        if (selection.IsNone && previewSelection.IsNone)
            multiSelection.Clear();
        // A single image or item that is not already in the group replaces the group. Clicking an
        // object outside the group therefore collapses it to that one object, while a preview
        // never changes the group.
        bool selectableKind = previewSelection.IsNone &&
                              displayedSelection.Kind is WorldObjectKind.Image or WorldObjectKind.Item;
        if (selectableKind && !multiSelection.Contains(displayedSelection))
        {
            multiSelection.Clear();
            multiSelection.Add(displayedSelection);
        }
        // Group framing only applies to the real selection. A preview always shows a single
        // object.
        bool multipleSelected = previewSelection.IsNone && multiSelection.Count > 1;
        // The box is shown only for images and items whose bounds exist and are finite with
        // positive width and height. A group uses the union bounds, and a single object uses its
        // own rect.
        bool visible = (displayedSelection.Kind == WorldObjectKind.Image ||
                        displayedSelection.Kind == WorldObjectKind.Item) &&
                       (multipleSelected
                           ? TryGetMultiSelectionBounds(out rect)
                           : scene.TryGetRect(displayedSelection, out rect)) &&
                       rect.IsFinite && rect.Width > 0 && rect.Height > 0;
        SetSelectionVisibility(visible ? Visibility.Visible : Visibility.Collapsed);
        if (!visible)
        {
            StackSelectionBadge.Visibility = Visibility.Collapsed;
            return;
        }
        // The conversion below needs a usable viewport. Without one, the box and handles are
        // hidden.
        var viewport = CurrentViewport();
        if (!viewport.IsUsable)
        {
            SetSelectionVisibility(Visibility.Collapsed);
            return;
        }
        // The box size is the world size times the scale. For example, a rect 200 wide at scale
        // 0.5 becomes a box 100 client pixels wide.
        WorldPoint topLeft = viewport.WorldToClient(new WorldPoint(rect.X, rect.Y));
        double controlWidth = rect.Width * viewport.Scale;
        double controlHeight = rect.Height * viewport.Scale;
        if (!topLeft.IsFinite ||
            !double.IsFinite(controlWidth) || !double.IsFinite(controlHeight) ||
            controlWidth <= 0 || controlHeight <= 0)
        {
            SetSelectionVisibility(Visibility.Collapsed);
            return;
        }
        // A group box is drawn unrotated. A single object's box carries that object's rotation.
        double rotation = multipleSelected ? 0 : scene.RotationOf(displayedSelection);
        SelectionBox.Width = controlWidth;
        SelectionBox.Height = controlHeight;
        SelectionBoxRotation.Angle = rotation;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SelectionBox, topLeft.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(SelectionBox, topLeft.Y);
        // Each corner handle sits on the rotated world corner converted to client coordinates, so
        // handles follow a rotated box.
        PositionCornerHandle(HandleTopLeft, viewport, rect, rotation,
            WorldResizeCorner.TopLeft);
        PositionCornerHandle(HandleTopRight, viewport, rect, rotation,
            WorldResizeCorner.TopRight);
        PositionCornerHandle(HandleBottomLeft, viewport, rect, rotation,
            WorldResizeCorner.BottomLeft);
        PositionCornerHandle(HandleBottomRight, viewport, rect, rotation,
            WorldResizeCorner.BottomRight);
        // The rotated top-left corner anchors the single-object labels. `topLeft` above is the
        // unrotated corner, which the group label uses.
        var selectionTopLeft = viewport.WorldToClient(
            WorldObjectTransform.Corner(rect, rotation, WorldResizeCorner.TopLeft));
        WorldPoint rotationHandle = default;
        // The rotation handle appears only for a single real selection. It is hidden for previews
        // and groups, and whenever TryGetRotationHandle declines.
        bool showRotation =
            !multipleSelected &&
            previewSelection.IsNone &&
            displayedSelection == selection &&
            TryGetRotationHandle(out rotationHandle, out _, out _);
        HandleRotate.Visibility =
            showRotation ? Visibility.Visible : Visibility.Collapsed;
        RotationHandleStem.Visibility = HandleRotate.Visibility;
        if (showRotation)
        {
            // The stem runs from the midpoint of the top edge, rotated about the rect's centre,
            // out to the handle. This keeps the line attached to the box at any angle.
            var clientRotation = viewport.WorldToClient(rotationHandle);
            var clientTop = viewport.WorldToClient(WorldObjectTransform.RotatePoint(
                new WorldPoint(rect.X + rect.Width / 2, rect.Y),
                WorldObjectTransform.Center(rect), rotation));
            PositionHandle(HandleRotate, clientRotation.X, clientRotation.Y);
            RotationHandleStem.X1 = clientTop.X;
            RotationHandleStem.Y1 = clientTop.Y;
            RotationHandleStem.X2 = clientRotation.X;
            RotationHandleStem.Y2 = clientRotation.Y;
        }
        // A group cannot be resized from its corners, so the handles placed above are hidden
        // again. The label shows the member count instead.
        if (multipleSelected)
        {
            HandleTopLeft.Visibility = Visibility.Collapsed;
            HandleTopRight.Visibility = Visibility.Collapsed;
            HandleBottomLeft.Visibility = Visibility.Collapsed;
            HandleBottomRight.Visibility = Visibility.Collapsed;
            SelectionItemLabel.Text = $"{multiSelection.Count} 個選択";
            SelectionItemLabel.Visibility = Visibility.Visible;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(
                SelectionItemLabel, topLeft.X + 6);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(
                SelectionItemLabel, topLeft.Y + 4);
        }
        else if (rotatingSelection)
        {
            // While rotating, the label shows the angle with at most one decimal: 12.34 shows as
            // "12.3°" and 45 as "45°". The return keeps the kind label from replacing it.
            SelectionItemLabel.Text = $"{rotation:0.#}°";
            SelectionItemLabel.Visibility = Visibility.Visible;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(
                SelectionItemLabel, selectionTopLeft.X + 6);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(
                SelectionItemLabel, selectionTopLeft.Y + 4);
            return;
        }
        // Only single items get a kind label. Images get none, and any item type without a case
        // leaves the label hidden.
        if (!multipleSelected &&
            displayedSelection.Kind == WorldObjectKind.Item)
        {
            // When no item matches, Find yields null. Null fails every type pattern and falls to
            // the discard, so no label is set.
            var item = scene.Items.Find(x => x.ItemId == displayedSelection.Id);
            string? label = item switch
            {
                WorldSongTitleItemState => "曲名表示",
                WorldLyricsItemState => "歌詞表示",
                WorldMvLyricsItemState => "MV風歌詞",
                WorldClockItemState => "時計",
                WorldCalendarItemState => "カレンダー",
                WorldCountdownItemState => "カウントダウンタイマー",
                WorldCountupItemState => "カウントアップタイマー",
                WorldCounterItemState => "カウンター",
                WorldMovingLightItemState => "ムービングライト",
                WorldEffectItemState => "演出",
                WorldSpoutInputItemState => "Spout取り込み",
                WorldBrowserItemState => "ブラウザ",
                WorldBpmItemState => "BPM",
                _ => null
            };
            if (label != null)
            {
                SelectionItemLabel.Text = label;
                SelectionItemLabel.Visibility = Visibility.Visible;
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(
                    SelectionItemLabel, selectionTopLeft.X + 6);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(
                    SelectionItemLabel, selectionTopLeft.Y + 4);
            }
        }
    }

    /// <summary>
    /// Sets the box and the four corner handles together. The rotation handle and its stem are only
    /// ever hidden here; whether to show them is decided in the core refresh.
    /// </summary>
    private void SetSelectionVisibility(Visibility visibility)
    {
        SelectionBox.Visibility = visibility;
        HandleTopLeft.Visibility = visibility;
        HandleTopRight.Visibility = visibility;
        HandleBottomLeft.Visibility = visibility;
        HandleBottomRight.Visibility = visibility;
        if (visibility == Visibility.Collapsed)
        {
            HandleRotate.Visibility = Visibility.Collapsed;
            RotationHandleStem.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Converts one rotated world corner to client space and centres the given handle on it.
    /// </summary>
    private static void PositionCornerHandle(Microsoft.UI.Xaml.Shapes.Ellipse handle,
        WorldViewport viewport, WorldRect rect, double rotation,
        WorldResizeCorner corner)
    {
        var point = viewport.WorldToClient(
            WorldObjectTransform.Corner(rect, rotation, corner));
        PositionHandle(handle, point.X, point.Y);
    }

    /// <summary>
    /// Resets the handle to the fixed size and offsets it by half that size, so the ellipse is
    /// centred on the point. With a size of 10, a point at (100, 50) gives left 95 and top 45.
    /// </summary>
    private static void PositionHandle(Microsoft.UI.Xaml.Shapes.Ellipse handle,
        double x, double y)
    {
        handle.Width = SelectionHandleSize;
        handle.Height = SelectionHandleSize;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(
            handle, x - SelectionHandleSize / 2);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(
            handle, y - SelectionHandleSize / 2);
    }

    /// <summary>
    /// Each key helper tests only the Down flag of the key state for the current thread, so a
    /// toggled Locked state alone reads as not pressed. VirtualKey.Menu is the Alt key.
    /// </summary>
    private static bool IsAltKeyDown()
    {
        return (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu) &
                CoreVirtualKeyStates.Down) != 0;
    }

    private static bool IsControlKeyDown()
    {
        return (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) &
                CoreVirtualKeyStates.Down) != 0;
    }

    private static bool IsShiftKeyDown()
    {
        return (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) &
                CoreVirtualKeyStates.Down) != 0;
    }

    /// <summary>
    /// Each call moves the selection to the next object under the point, wrapping at the end. For
    /// three stacked objects with the current one at index 2, the next is index 0. A selection not
    /// under the point starts at index 0, and nothing under the point clears the selection.
    /// </summary>
    private void CycleOverlappingSelection(WorldPoint world)
    {
        var overlapping = scene.HitTestImagesAndItems(world, true);
        // Any hover preview is dropped so the new real selection is what gets framed.
        previewSelection = WorldObjectRef.None;
        if (overlapping.Count == 0)
        {
            selection = WorldObjectRef.None;
            HideStackSelectionBadge();
            RefreshSelectionOverlay();
            return;
        }
        int index = overlapping.IndexOf(selection);
        int next = index < 0 ? 0 : (index + 1) % overlapping.Count;
        selection = overlapping[next];
        ShowStackSelectionBadge(world);
        RefreshSelectionOverlay();
    }

    // Human-facing name of whatever object `target` refers to: an item's kind name, or an
    // image's canvas display name.
    private string SelectionDisplayName(WorldObjectRef target)
    {
        // Looks the object up by id in its own collection. An object that is missing or of another
        // kind yields an empty string.
        if (target.Kind == WorldObjectKind.Item)
        {
            var item = scene.Items.Find(x => x.ItemId == target.Id);
            if (item != null)
                return WorldItemCatalog.DisplayName(item);
        }

        if (target.Kind == WorldObjectKind.Image)
        {
            var image = scene.Images.Find(x => x.ObjectId == target.Id);
            if (image != null)
                return image.DisplayName;
        }

        return "";
    }

    // Names the object that cycling through overlapping images/items has just selected,
    // near the pointer, for a short while.
    private void ShowStackSelectionBadge(WorldPoint world)
    {
        // The badge text is a fixed prefix followed by the display name of the object just
        // selected, which may be empty.
        StackSelectionText.Text = "重なり選択：" + SelectionDisplayName(selection);
        StackSelectionBadge.Visibility = Visibility.Visible;

        var viewport = CurrentViewport();
        if (viewport.IsUsable)
        {
            var clientPoint = viewport.WorldToClient(world);
            // A layout pass measures the badge with its new text before it is placed 14 and 22
            // client pixels right of and below the pointer.
            StackSelectionBadge.UpdateLayout();
            PlaceInCanvas(StackSelectionBadge,
                clientPoint.X + 14, clientPoint.Y + 22);
        }

        // One timer is created lazily and reused. Stopping before starting restarts the full
        // interval, so repeated cycling keeps the badge up until 1200 ms after the last click.
        stackSelectionBadgeTimer ??= CreateStackSelectionBadgeTimer();
        stackSelectionBadgeTimer.Stop();
        stackSelectionBadgeTimer.Start();
    }

    /// <summary>
    /// A one-shot timer: after a single 1200 ms tick, the badge is hidden.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer CreateStackSelectionBadgeTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1200);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => HideStackSelectionBadge();
        return timer;
    }

    private void HideStackSelectionBadge()
    {
        // Stopping the timer here also cancels a pending tick when the badge is hidden early.
        stackSelectionBadgeTimer?.Stop();
        if (StackSelectionBadge != null)
            StackSelectionBadge.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one menu entry per stacked object. Choosing an entry commits the selection, and
    /// hovering an entry previews that object in the overlay.
    /// </summary>
    private IReadOnlyList<MenuAction> CreateOverlappingSelectionActions(
        IReadOnlyList<WorldObjectRef> overlapping)
    {
        var actions = new List<MenuAction>(overlapping.Count);
        // 1-based position labels in the order HitTestImagesAndItems returned.
        // Never re-ordered here.
        for (int i = 0; i < overlapping.Count; i++)
        {
            var reference = overlapping[i];
            string imagePath = "";
            string icon, label;
            // The object that is currently selected is marked with a check prefix.
            string check = reference == selection ? "✓ " : "";
            if (reference.Kind == WorldObjectKind.Image)
            {
                var image = scene.Images.Find(x => x.ObjectId == reference.Id);
                // Prefers the original file name when it is not blank, then falls back to the
                // display name. A missing image falls back to a generic image word.
                string fileName = image == null ? "画像" : string.IsNullOrWhiteSpace(image.OriginalFileName) ? image.DisplayName : image.OriginalFileName;
                label = $"{check}{i + 1}. 画像{'　'}{fileName}";
                // The asset key is passed as the thumbnail path, so image entries can show a
                // preview. Items have none.
                imagePath = image?.AssetKey ?? "";
                icon = "▧";
            }
            else
            {
                // A missing item gets a generic item word and a plain glyph. Otherwise the catalog
                // supplies both its name and its glyph.
                var item = scene.Items.Find(x => x.ItemId == reference.Id);
                label = $"{check}{i + 1}. アイテム{'　'}{(item == null ? "アイテム" : WorldItemCatalog.DisplayName(item))}";
                icon = item == null ? "◇" : WorldItemCatalog.Glyph(item.Kind);
            }
            // `reference` is declared inside the loop, so each entry's select and hover lambdas
            // capture their own object rather than the last one.
            actions.Add(new MenuAction(label, true,
                () => SelectOverlappingObject(reference),
                ThumbnailPath: imagePath, Glyph: icon,
                HoverChanged: active => PreviewOverlappingObject(reference, active)));
        }
        return actions;
    }

    /// <summary>
    /// Hovering on sets the preview, and hovering off clears it. Either way the overlay refreshes,
    /// which frames the preview without a rotation handle.
    /// </summary>
    private void PreviewOverlappingObject(WorldObjectRef reference, bool active)
    {
        previewSelection = active ? reference : WorldObjectRef.None;
        RefreshSelectionOverlay();
    }

    /// <summary>
    /// Clears any preview before committing, so the overlay frames the chosen object. The canvas is
    /// then redrawn.
    /// </summary>
    private void SelectOverlappingObject(WorldObjectRef reference)
    {
        previewSelection = WorldObjectRef.None;
        selection = reference;
        RefreshSelectionOverlay();
        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Client points are in device-independent units, while ClientToScreen expects physical pixels,
    /// so the point is scaled by the window's DPI over 96. At 144 DPI the scale is 1.5, so client
    /// (24, 24) becomes (36, 36) before the window's screen offset is added.
    /// </summary>
    private NativeMethods.NativePoint ClientPointToScreen(Windows.Foundation.Point client)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        // A DPI of 0 cannot scale anything, so it falls back to the 96 baseline.
        if (dpi == 0) dpi = 96;
        double scale = dpi / 96.0;
        var point = new NativeMethods.NativePoint
        {
            X = (int)Math.Round(client.X * scale),
            Y = (int)Math.Round(client.Y * scale)
        };
        NativeMethods.ClientToScreen(hwnd, ref point);
        return point;
    }

    // Per setlist: the song last observed playing, since when, and the song last handled.
    private sealed class SetlistTracker
    {
        /// <summary>
        /// An empty Observed stands for nothing playing. ObservedSinceMs is the tick count at which
        /// Observed last changed.
        /// </summary>
        public string Observed = "";
        public long ObservedSinceMs;
        public string Handled = "";
    }

    /// <summary>
    /// Trackers are created lazily per item id. A new tracker starts as observing silence from
    /// `nowMs`, so its settle timer begins at creation.
    /// </summary>
    private SetlistTracker SetlistTrackerFor(WorldSetlistItemState item, long nowMs)
    {
        if (!setlistTrackers.TryGetValue(item.ItemId, out var tracker))
            setlistTrackers[item.ItemId] = tracker = new SetlistTracker { ObservedSinceMs = nowMs };
        return tracker;
    }

    // Once per frame: a song that has stayed audible for the settle time is appended once,
    // and every setlist learns what is playing now.
    private void TickSetlists(bool playing, string title)
    {
        // TickCount64 is monotonic milliseconds, so the settle interval is not affected by changes
        // to the wall clock.
        long now = Environment.TickCount64;
        // A paused or stopped player is observed as the empty title, so pausing counts as a change
        // and restarts the settle timer.
        string observed = playing ? title : "";

        foreach (var item in scene.Items)
        {
            if (item is not WorldSetlistItemState setlist) continue;
            var tracker = SetlistTrackerFor(setlist, now);
            // Any change of title, compared ordinally, restarts the settle timer for that setlist.
            if (!string.Equals(tracker.Observed, observed, StringComparison.Ordinal))
            {
                tracker.Observed = observed;
                tracker.ObservedSinceMs = now;
            }
            // The settle time is 2 s. Comparing against Handled, not a
            // flag, means each distinct observed title is handled at most once per run of that
            // title. A song that returns after another title was observed in between can be
            // appended again. TryAppend decides whether that adds an entry.
            if (now - tracker.ObservedSinceMs >= 2000L &&
                !string.Equals(tracker.Handled, observed, StringComparison.Ordinal))
            {
                // Handled is updated even for the empty title or a rejected append, so a settled
                // silence or skipped song is not retried each frame.
                tracker.Handled = observed;
                // Silence is never appended. Only a successful append sends the new content.
                if (observed.Length > 0 && setlist.TryAppend(observed))
                    SubmitSetlistContent(setlist);
            }
            // Now-playing state is pushed every frame, but runtime is only submitted when
            // SetNowPlaying reports a change.
            if (setlist.SetNowPlaying(observed, playing))
                SubmitItemRuntime(setlist);
        }
    }

    /// <summary>
    /// Redraws, sends the item's full serialized configuration as a committed ItemConfigure
    /// operation, and notifies settings windows. The cloud copy is marked dirty only when a world
    /// id is present.
    /// </summary>
    private void SubmitSetlistContent(WorldSetlistItemState item)
    {
        SceneCanvas?.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemConfigure,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item)
        });
        if (!string.IsNullOrEmpty(worldId))
            MarkCloudDirty("SubmitSetlistContent");
        NotifyItemSettingsChangedOutside(item);
    }

    private void RequestSetlistChange(WorldSetlistItemState item, string action, string title = "")
    {
        // The controller, or a window with no active session, applies the change itself. Other
        // viewers send a request operation carrying their user id.
        if (WorldController.Instance.IsLocalController || !WorldController.Instance.HasActiveSession)
        {
            ApplySetlistRequestAsController(item, action, title);
            return;
        }
        string viewerId = LocalWorldUserId();
        // Without a local user id, the request cannot be attributed, so it is dropped.
        if (viewerId.Length == 0) return;
        WorldController.Instance.SubmitCommittedOperation(
            WorldSetlistRequest.ToOperation(item.ItemId, viewerId, action, title));
    }

    private void ApplySetlistRequestAsController(WorldSetlistItemState item, string action, string title)
    {
        // Unknown actions change nothing, so no content is submitted for them.
        bool changed = action switch
        {
            "clear" => item.Clear(),
            "skip" => item.Skip(title),
            "unskip" => item.Unskip(title),
            _ => false
        };
        if (action == "clear")
        {
            // Record the song playing now as already handled, so the cleared list does not
            // get it back until the next song plays.
            var tracker = SetlistTrackerFor(item, Environment.TickCount64);
            // When the tracker has observed nothing yet but the item already reports a title, that
            // title is adopted with a fresh timestamp. Marking it handled then covers the song
            // actually playing.
            if (tracker.Observed.Length == 0 && item.NowPlayingTitle.Length > 0)
            {
                tracker.Observed = item.NowPlayingTitle;
                tracker.ObservedSinceMs = Environment.TickCount64;
            }
            tracker.Handled = tracker.Observed;
        }
        if (changed)
            SubmitSetlistContent(item);
    }

    

    // The song playing now: the setlist's own now-playing title, else the current playback
    // source's title. When nothing is playing there is no title.
    private static string SetlistPlayingTitle(WorldSetlistItemState item)
    {
        // The item's own now-playing title wins. The playback source is consulted only when the
        // item has none.
        if (item.NowPlayingTitle.Length > 0)
            return item.NowPlayingTitle;
        WorldPlaybackSource source = WorldPlaybackSource.Resolve(
            BgmPlayer.Instance, LyricsManager.Instance);
        return source.Playing ? WorldItemRules.DisplayText(source.Title) : "";
    }

    /// <summary>
    /// This is an iterator, so the playing title is read when enumeration starts, not when the
    /// method is called. Clear is enabled only when there are entries, and skip only when a title
    /// is known.
    /// </summary>
    private IEnumerable<MenuAction> BuildSetlistActions(WorldSetlistItemState item)
    {
        string itemId = item.ItemId;
        string playing = SetlistPlayingTitle(item);
        yield return new MenuAction("セットリスト一覧クリア...", item.Entries.Count > 0,
            () => TaskExtensions.Forget(
                ConfirmClearSetlistAsync(itemId), nameof(LSSS_World) + ".ConfirmClearSetlist"));

        // Titles longer than 16 UTF-16 characters are cut to 16 plus an ellipsis. A 20-character
        // title therefore shows as 17 characters.
        const int maxTitle = 16;
        string head = playing.Length > maxTitle
            ? playing[..maxTitle] + "…" : playing;
        yield return new MenuAction(
            playing.Length > 0
                ? "この曲はセットリストに載せない「" + head + "」"
                : "この曲はセットリストに載せない",
            playing.Length > 0,
            () =>
            {
                // The item is looked up again by id at click time, so a removed item makes the
                // click do nothing. The skipped title is the one captured when the menu was built.
                var current = scene.Items.Find(
                    x => x.ItemId == itemId) as WorldSetlistItemState;
                if (current != null)
                    RequestSetlistChange(current, "skip", playing);
            });
    }

    /// <summary>
    /// Asks for confirmation before clearing. The dialog defaults to Close, so pressing Enter
    /// cancels.
    /// </summary>
    private async Task ConfirmClearSetlistAsync(string itemId)
    {
        var xamlRoot = Content?.XamlRoot;
        if (xamlRoot == null || closed) return;
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "セットリストの曲をすべて消しますか？",
            Content = "一覧に並んでいる曲を消します。「セットリストに載せない曲」の設定は残ります。\n" +
                      "いま鳴っている曲は、次の曲を再生するまで載りません。",
            PrimaryButtonText = "クリア",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Close
        };
        // The window may close while the dialog is open, so `closed` is checked again after the
        // await. The item is then re-found by id.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary || closed)
            return;
        var current = scene.Items.Find(
            x => x.ItemId == itemId) as WorldSetlistItemState;
        if (current != null)
            RequestSetlistChange(current, "clear");
    }

    /// <summary>
    /// Builds a snapshot of every setlist item and its tracker as anonymous objects. Tracker is
    /// null for setlists not yet seen by a tick.
    /// </summary>
    private object[] CaptureSetlistStatus()
    {
        var status = new List<object>();
        foreach (var item in scene.Items)
        {
            if (item is not WorldSetlistItemState setlist) continue;
            setlistTrackers.TryGetValue(setlist.ItemId, out var tracker);
            status.Add(new
            {
                setlist.ItemId,
                setlist.Entries,
                setlist.SkippedSongs,
                setlist.ContentSequence,
                setlist.NowPlayingTitle,
                setlist.PlaybackActive,
                setlist.HighlightIndex,
                setlist.Title,
                Tracker = tracker == null ? null : new { tracker.Observed, tracker.Handled }
            });
        }
        return status.ToArray();
    }

    /// <summary>
    /// Accepts only the three known ops and throws for an unknown id or op. A skip with no title
    /// uses the playing title, then goes through the same request path as the menu.
    /// </summary>
    internal object SetlistForTest(string itemId, string op, string title)
    {
        var item = scene.Items.Find(x => x.ItemId == itemId) as WorldSetlistItemState ??
                   throw new InvalidOperationException("setlist item '" + itemId + "' not found.");
        string action = op switch
        {
            "clear" => "clear",
            "skip" => "skip",
            "unskip" => "unskip",
            _ => throw new ArgumentException("unknown setlist op '" + op + "'.")
        };
        if (action == "skip" && title.Length == 0)
            title = SetlistPlayingTitle(item);
        RequestSetlistChange(item, action, title);
        return new { op = action, title };
    }

    /// <summary>
    /// Selects the item, refreshes the overlay and opens its settings. It reports whether a
    /// settings window for that id now exists.
    /// </summary>
    internal bool OpenItemSettingsForTest(string itemId)
    {
        if (scene.Items.Find(x => x.ItemId == itemId) == null)
            return false;
        selection = new WorldObjectRef(WorldObjectKind.Item, itemId);
        RefreshSelectionOverlay();
        OpenSelectedItemSettings();
        return ItemSettingsWindowFor(itemId) != null;
    }
    /// <summary>
    /// Sends one unskip request per title, so each title is applied or forwarded separately. A
    /// missing item ignores the whole list.
    /// </summary>
    private void UnskipSetlistSongs(string itemId, IReadOnlyList<string> titles)
    {
        var item = scene.Items.Find(x => x.ItemId == itemId) as WorldSetlistItemState;
        if (item == null) return;
        foreach (string title in titles)
            RequestSetlistChange(item, "unskip", title);
    }

    // Local sound settings: a mute switch and a volume entry.
    private IReadOnlyList<MenuAction> BuildSoundMenu() => new List<MenuAction>
    {
        new MenuAction("ミュート", true, ToggleWorldSoundMute, false, null, null, null, null, false,
            WorldGameSounds.IsMuted ? MenuCheck.On : MenuCheck.Off),
        new MenuAction($"音量指定（{WorldGameSounds.VolumePercent}%）", true, OpenSoundVolumePopup)
    };

    private void ToggleWorldSoundMute()
    {
        // Flips the mute state, applies it, persists it to the app settings, and confirms with a
        // toast that includes the current volume when unmuting.
        bool muted = !WorldGameSounds.IsMuted;
        WorldGameSounds.SetMuted(muted);
        AppSetting.Instance.worldClientSetting.soundMuted = muted;
        AppSetting.Instance.Save();
        ShowWorldToast(muted
            ? "ワールドの効果音をミュートしました"
            : $"ワールドの効果音のミュートを解除しました（音量 {WorldGameSounds.VolumePercent}%）", ToastLevel.Info);
    }

    // Opened on a later queue hop so the context menu closes first.
    private void OpenSoundVolumePopup()
    {
        // Work runs on a later queue hop, so the window may have closed in between; `closed` is
        // checked first.
        uiQueue.TryEnqueue(() =>
        {
            if (closed) return;
            try
            {
                // Any popup that is already open is closed first, so at most one volume popup is
                // tracked.
                soundVolumePopup?.Close();
                // When the cursor position cannot be read, the popup opens near client point (24,
                // 24) converted to screen coordinates.
                if (!NativeMethods.GetCursorPos(out var cursor))
                    cursor = ClientPointToScreen(new Windows.Foundation.Point(24, 24));

                nint owner = WindowNative.GetWindowHandle(this);
                // The variable is declared before construction so the close callback can compare
                // against it. A replaced popup that closes later then leaves the newer popup's
                // field alone.
                WorldSoundVolumePopup popup = null!;
                popup = new WorldSoundVolumePopup(owner,
                    WorldGameSounds.VolumePercent,
                    WorldGameSounds.IsMuted,
                    SetWorldSoundVolume,
                    () =>
                    {
                        if (ReferenceEquals(soundVolumePopup, popup))
                            soundVolumePopup = null;
                        // Closing the popup saves the app settings, which persists any volume
                        // chosen through SetWorldSoundVolume.
                        AppSetting.Instance.Save();
                    });
                soundVolumePopup = popup;
                popup.ShowAt(cursor.X, cursor.Y);
            }
            catch (Exception exception)
            {
                // On failure, the tracked popup is cleared, the exception is logged, and the
                // message is shown to the user as an error toast.
                soundVolumePopup = null;
                CrashReport.Write(nameof(LSSS_World) + ".OpenSoundVolumePopup", exception, null);
                ShowWorldToast("音量の設定を開けませんでした: " + exception.Message, ToastLevel.Error);
            }
        });
    }
}
