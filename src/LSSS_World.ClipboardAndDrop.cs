/*
 * Handles several editing actions of the world window, all working on the shared `scene`,
 * `selection` and cloud fields. It can toggle a borderless "client area only" mode through Win32
 * window styles and the DWM corner preference. It watches the system clipboard for current-topic
 * items, and it deletes, copies, duplicates and pastes stacked items and images. It also reorders
 * them and places dropped image files. Edits follow one order: change `scene.Items` or
 * `scene.Images`, call `InvalidateStacked`, refresh the overlay, status and list windows, submit a
 * committed sync operation to `WorldController`, then mark the cloud copy dirty. The cloud startup
 * code picks which world to open, and the library and create windows are kept as single instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    // ウィンドウの枠とメニューバーを外し、クライアント領域だけを表示する（F11 で切り替える）。
    // 戻すときは、外す前の枠の形状と位置へ戻す。
    private void SetClientAreaOnly(bool value)
    {
        // Returning when the mode already matches keeps a repeated request from saving the
        // borderless style bits as the ones to restore later.
        if (clientAreaOnly == value || closed)
        {
            return;
        }
        // Only an `OverlappedPresenter` can report the maximized state used below. With any other
        // presenter the method returns before `clientAreaOnly` changes.
        var presenter = base.AppWindow.Presenter as OverlappedPresenter;
        if (presenter == null)
        {
            return;
        }
        // The Win32 style calls, `SetWindowPos` and the DWM call below all take this raw handle.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        try
        {
            if (value)
            {
                // `state` stays null while maximized, so no `MoveAndResize` runs after the frame
                // is removed.
                RectInt32? state = null;
                if (presenter.State == OverlappedPresenterState.Maximized)
                {
                    // 最大化中は位置を退避しない。最大化の値を戻す先に使うと、
                    // 戻ったときに位置が極端な場所から始まる。
                    frameBeforeClientAreaOnly = null;
                }
                else
                {
                    // The saved rectangle is the outer window position and size, which is what
                    // `MoveAndResize` restores when the mode is left.
                    var pos = base.AppWindow.Position;
                    var size = base.AppWindow.Size;
                    frameBeforeClientAreaOnly = new RectInt32(pos.X, pos.Y, size.Width, size.Height);
                    // 枠を外したあと、ウィンドウを元のクライアント領域の位置と大きさに合わせる。
                    state = ClientRectOnScreen(hwnd);
                }
                clientAreaOnly = true;
                // Only the bits inside `FrameStyles` are saved, and they are read before
                // `SetFrameStyles` clears them. The client rectangle above was also taken while
                // the frame still existed, because afterwards the client area would cover the
                // whole window.
                frameStylesBeforeClientAreaOnly = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64() & FrameStyles;
                menuBar?.SetShown(false);
                // Passing 0 clears every bit in the `FrameStyles` mask and keeps all other style
                // bits.
                SetFrameStyles(hwnd, 0);
                // 角を丸めない（DWMWCP_DONOTROUND）
                SetCornerPreference(hwnd, 1);
                // Example: an 800x600 window at (100,100) whose client area sits at (108,131) with
                // size 784x561 becomes a borderless 784x561 window at (108,131), so the content
                // stays where it was on screen.
                if (state != null)
                {
                    RectInt32 bounds = state.GetValueOrDefault();
                    base.AppWindow.MoveAndResize(bounds);
                }
                // Keyboard focus is handed back to the canvas once the menu bar is hidden.
                SceneCanvas?.Focus(FocusState.Programmatic);
                ShowWorldToast("クライアント領域だけを表示しています。" +
                    "戻すには F11 か、右クリックメニューの「クライアント領域だけを表示」", ToastLevel.Info);
            }
            else
            {
                clientAreaOnly = false;
                // 枠とメニューバーを戻し、退避した位置があればそこへ合わせ直す。
                SetFrameStyles(hwnd, frameStylesBeforeClientAreaOnly);
                menuBar?.SetShown(true);
                // 既定の角（DWMWCP_DEFAULT）
                SetCornerPreference(hwnd, 0);
                RectInt32 bounds;
                // No saved rectangle means the mode was entered while maximized, so the window
                // keeps its current bounds.
                if (frameBeforeClientAreaOnly.HasValue)
                {
                    bounds = frameBeforeClientAreaOnly.GetValueOrDefault();
                    base.AppWindow.MoveAndResize(bounds);
                }
                // Clearing the saved rectangle makes the next entry record a fresh one.
                frameBeforeClientAreaOnly = null;
            }
        }
        catch (Exception err)
        {
            // Any failure while toggling is logged with the requested value instead of propagating
            // to the caller.
            CrashReport.Write("LSSS_World.SetClientAreaOnly", err, $"value={value}");
        }
    }

    // クライアント領域の外周を画面座標（左上原点。SetWindowPos と MoveAndResize のそろう系）で返す。
    private static RectInt32? ClientRectOnScreen(IntPtr hwnd)
    {
        // `GetClientRect` gives the size in client coordinates. Converting the client origin (0,0)
        // with `ClientToScreen` gives the screen position of its top-left corner.
        if (!GetClientRect(hwnd, out NativeMethods.NativeRect client))
        {
            return null;
        }
        var origin = new NativeMethods.NativePoint { X = 0, Y = 0 };
        if (!NativeMethods.ClientToScreen(hwnd, ref origin))
        {
            return null;
        }
        int width = client.Right - client.Left;
        int height = client.Bottom - client.Top;
        // A failed call or a zero or negative size returns null, so the caller skips the move.
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        return new RectInt32(origin.X, origin.Y, width, height);
    }

    // 枠用の形状を外す／戻す。SetWindowLongPtr だけではフレームが作り直されないので、
    // SWP_FRAMECHANGED で作り直させる。値が変わらなければ何もしない。
    private static void SetFrameStyles(IntPtr hwnd, long frameStyles)
    {
        long style = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
        // `next` keeps every bit outside `FrameStyles` and takes only masked bits from the
        // argument. Example: with `frameStyles` 0, caption and sizing bits in the mask are cleared
        // while visibility and other bits stay.
        long next = (style & ~FrameStyles) | (frameStyles & FrameStyles);
        // An unchanged style returns early, so no frame recalculation is forced.
        if (next == style)
        {
            return;
        }
        SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(next));
        // These flags keep size, position, Z order and activation, leaving only `SWP_FRAMECHANGED`
        // to make Windows recompute the non-client area.
        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Sets the DWM corner preference. Any exception is ignored, so corner rounding is best effort
    /// and never stops the mode switch.
    /// </summary>
    private static void SetCornerPreference(IntPtr hwnd, int preference)
    {
        try
        {
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
        }
        catch (Exception)
        {
        }
    }

    // ---- クリップまわり ----

    // クリップボードの変化を受けて、話題アイテムへの読み込みを要求する。
    private void SubscribeCurrentTopicClipboardMonitor()
    {
        try
        {
            // The clipboard event is static. `clipboardMonitorSubscribed` becomes true only when
            // adding the handler succeeded.
            Windows.ApplicationModel.DataTransfer.Clipboard.ContentChanged += Clipboard_ContentChanged;
            clipboardMonitorSubscribed = true;
        }
        catch (Exception err)
        {
            CrashReport.Write("LSSS_World.SubscribeCurrentTopicClipboardMonitor", err, null);
        }
    }

    /// <summary>
    /// Every clipboard change, whatever its content, goes through the same request path.
    /// </summary>
    private void Clipboard_ContentChanged(object sender, object e)
    {
        RequestCurrentTopicClipboardRead();
    }

    // 最新の要求だけが読むよう世代を進め、UI スレッドで読む
    private void RequestCurrentTopicClipboardRead()
    {
        if (closed)
        {
            return;
        }
        // `Interlocked.Increment` gives each request a strictly higher number even if changes
        // arrive on different threads. The captured value travels with the queued read.
        int generation = Interlocked.Increment(ref clipboardReadGeneration);
        // The eligibility check runs when the queued work executes, not when the event fired, so a
        // window closed or ownership lost in between is honored. A failed `TryEnqueue` simply
        // drops this request.
        uiQueue.TryEnqueue(async () =>
        {
            if (!ShouldReadCurrentTopicClipboard())
            {
                return;
            }
            await ReadCurrentTopicFromClipboardAsync(generation);
        });
    }

    // オーナーで、クリップボード監視を有効にした話題アイテムがあるときだけ読む
    private bool ShouldReadCurrentTopicClipboard()
    {
        // Non-owners never read. Otherwise one topic item with monitoring enabled is enough, and
        // an empty item list gives false.
        if (closed || !WorldController.Instance.IsLocalWorldOwner)
        {
            return false;
        }
        foreach (WorldItemState item in scene.Items)
        {
            if (item is WorldCurrentTopicItemState topic && topic.ClipboardMonitoringEnabled)
            {
                return true;
            }
        }
        return false;
    }

    // ---- オーナー専用の削除／複製 ----

    // 額と中身はひとつのアイテムなので、片方だけを外さない。子の画像は他のアイテムに含まれない
    private void DeleteSelectedItem()
    {
        if (!RequireEditingMode("削除"))
        {
            return;
        }
        // Only item selections are deleted here. Image or empty selections return without effect.
        if (selection.Kind != WorldObjectKind.Item)
        {
            return;
        }
        var itemId = selection.Id;
        // `RemoveAll` drops every item with this ID. A count of 0 means the item was already gone,
        // so nothing is sent.
        if (scene.Items.RemoveAll(x => x.ItemId == itemId) == 0)
        {
            return;
        }
        using (BeginUndoTransaction("額と中身の画像の削除"))
        {
            CloseWindowsForRemovedItem(itemId);
            // アイテムが消えると、その額の中身として登録されている画像は孤児になるので一緒に消す。
            var orphans = scene.Images.Where(x => x.OwnerItemId == itemId).ToList();
            foreach (var orphan in orphans)
            {
                scene.Images.Remove(orphan);
                WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
                {
                    Kind = WorldSyncOperationKind.ObjectRemove,
                    ObjectId = orphan.ObjectId
                });
            }
            // The stacked order combines items and images, so it must be rebuilt after both lists
            // changed.
            scene.InvalidateStacked();
            // The selection is cleared because its target no longer exists.
            selection = WorldObjectRef.None;
            RefreshSelectionOverlay();
            UpdateStatus();
            SceneCanvas.Invalidate();
            RefreshItemListWindow(nameof(DeleteSelectedItem));
            RefreshImageListWindow();
            RefreshPictureListWindow();
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ItemRemove,
                ObjectId = itemId
            });
            MarkCloudDirty(nameof(DeleteSelectedItem));
        }
    }

    // 選択中の額（または画像）を作品ファイルの文字列にして、クリップボードへ置く。
    private void CopySelectedToClipboard()
    {
        // Runs the async copy without awaiting it. The label passed to `Forget` identifies it in
        // failure reports.
        TaskExtensions.Forget(CopySelectedToClipboardAsync(), "LSSS_World.CopySelectedToClipboard");
    }

    private async Task CopySelectedToClipboardAsync()
    {
        IWorldStackedObject target = scene.FindStacked(selection);
        string document = WorldClipboard.Write(target);
        // A null document is reported only for image selections, as an upload still in progress.
        // Other kinds, including an empty selection, return silently.
        if (document == null)
        {
            if (selection.Kind == WorldObjectKind.Image)
            {
                ShowWorldToast("アップロードが終わるまでコピーできません", ToastLevel.Warning);
            }
            return;
        }
        // 文字列を読めない貼り付け先のために、代表画像も添える
        RandomAccessStreamReference clipboardImage = await BuildClipboardImageAsync(target);
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage
            {
                RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            };
            package.SetText(document);
            if (clipboardImage != null)
            {
                package.SetBitmap(clipboardImage);
            }
            // Failures from building or setting the package appear as an error toast with the
            // exception message.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
        catch (Exception err)
        {
            ShowWorldToast("コピーできませんでした\n" + err.Message, ToastLevel.Error);
        }
    }

    /// <summary>
    /// Goes through the same text format as copy and paste, so the duplicate gets a fresh ID and
    /// placement without touching the system clipboard.
    /// </summary>
    private void DuplicateSelected()
    {
        if (!RequireEditingMode("複製"))
        {
            return;
        }
        string document = WorldClipboard.Write(scene.FindStacked(selection));
        if (document == null)
        {
            if (selection.Kind == WorldObjectKind.Image)
            {
                ShowWorldToast("アップロードが終わるまで複製できません", ToastLevel.Warning);
            }
            return;
        }
        PasteWorldClip(document);
    }

    // 作品ファイルの文字列を読み、新しい ID で複製を足す。読めない文字列は案内だけにする
    private void PasteWorldClip(string text)
    {
        if (!RequireEditingMode("貼り付け"))
        {
            return;
        }
        IWorldStackedObject copy;
        // A new GUID in "N" form (32 hex digits, no hyphens) becomes the copy's ID. Both a failed
        // parse and a null result show the same warning.
        if (!WorldClipboard.TryRead(text, Guid.NewGuid().ToString("N"), out copy, PlacementArea.StageOnly) ||
            copy == null)
        {
            ShowWorldToast("貼り付けられる内容ではありませんでした", ToastLevel.Warning);
            return;
        }
        AddStackedCopy(copy);
    }

    // アイテムと画像の複製を足す。アイテムと画像は別のリストにあるので、種類ごとに足し分ける
    private void AddStackedCopy(IWorldStackedObject copy)
    {
        if (!RequireEditingMode("貼り付け"))
        {
            return;
        }
        WorldObjectRef reference;
        if (copy is WorldItemState item)
        {
            // The check is `>= 100`: with 99 items the copy becomes the hundredth, with 100 it is
            // refused.
            if (scene.Items.Count >= 100)
            {
                ShowWorldToast("アイテムは1ワールド 100 点までです", ToastLevel.Warning);
                return;
            }
            // When the per-kind limit is reached, the method returns without showing a toast of
            // its own.
            if (BrowserLimitReached(item.Kind))
            {
                return;
            }
            // The copy is moved to a free offset position and placed on top of the stacking order
            // before it is added.
            WorldRect frame = NextCopyRect(new WorldRect(item.X, item.Y, item.Width, item.Height));
            item.X = frame.X;
            item.Y = frame.Y;
            item.Width = frame.Width;
            item.Height = frame.Height;
            item.ZOrder = scene.NextTopZOrder();
            scene.Items.Add(item);
            scene.InvalidateStacked();
            reference = new WorldObjectRef(WorldObjectKind.Item, item.ItemId);
            // The add operation is submitted after the item is in the list. Font and asset loading
            // start in the background under `lifetime.Token`.
            WorldController.Instance.SubmitCommittedOperation(BuildItemAddOperation(item));
            TaskExtensions.Forget(EnsureItemFontAsync(item), "LSSS_World.EnsureItemFont");
            // アイテムが使うアセットを先に取りにいく
            TaskExtensions.Forget(WorldItemAssets.EnsureAsync(WorldAssetIds.RequiredFor(item), lifetime.Token, false),
                "LSSS_World.WorldItemAssets.Ensure");
            // Effect items also need their sprites rebuilt once added.
            if (item is WorldEffectItemState)
            {
                BeginRefreshEffectSprites();
            }
        }
        else if (copy is WorldImageState image)
        {
            if (scene.Images.Count >= 100)
            {
                ShowWorldToast("PNGは1ワールド 100 点までです", ToastLevel.Warning);
                return;
            }
            WorldRect frame = NextCopyRect(new WorldRect(image.X, image.Y, image.Width, image.Height));
            image.X = frame.X;
            image.Y = frame.Y;
            image.Width = frame.Width;
            image.Height = frame.Height;
            image.ZOrder = scene.NextTopZOrder();
            scene.Images.Add(image);
            scene.InvalidateStacked();
            // 読み込み済みの実体があれば、アップロード完了を待たずに表示する
            WorldImageState loaded = scene.Images.Find(x =>
                !ReferenceEquals(x, image) && x.AssetId == image.AssetId && x.AssetKey != null);
            if (loaded != null)
            {
                image.AssetKey = loaded.AssetKey;
                image.IsUploading = false;
            }
            else
            {
                TaskExtensions.Forget(LoadRemoteImageAsync(image), "LSSS_World.LoadRemoteImage");
            }
            reference = new WorldObjectRef(WorldObjectKind.Image, image.ObjectId);
            WorldController.Instance.SubmitCommittedOperation(BuildImageAddOperation(image));
        }
        else
        {
            return;
        }
        // The new copy becomes the selection, and any preview selection is dropped.
        selection = reference;
        previewSelection = WorldObjectRef.None;
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas?.Invalidate();
        RefreshItemListWindow(nameof(AddStackedCopy));
        RefreshImageListWindow();
        MarkCloudDirty(nameof(AddStackedCopy));
    }

    // 重ならない位置が見つかるまで少しずつずらし、ステージ内へ収める
    private WorldRect NextCopyRect(WorldRect source)
    {
        // Each step shifts 24 units right and down, with at most 16 extra steps. Example: source
        // (100,100) tries (124,124), then (148,148), and so on, up to (508,508). The result is
        // then clamped into `PlacementArea`.
        var copy = new WorldRect(source.X + 24.0, source.Y + 24.0,
            source.Width, source.Height);
        for (int i = 0; i < 16 && IsCopyRectTaken(copy); i++)
        {
            copy = new WorldRect(copy.X + 24.0, copy.Y + 24.0,
                copy.Width, copy.Height);
        }
        return WorldObjectGeometry.ClampToScene(copy, PlacementArea);
    }

    /// <summary>
    /// A position counts as taken when any image or item has its top-left within 1 unit on both
    /// axes. Sizes are not compared.
    /// </summary>
    private bool IsCopyRectTaken(WorldRect rect)
    {
        foreach (var image in scene.Images)
        {
            if (Math.Abs(image.X - rect.X) < 1.0 && Math.Abs(image.Y - rect.Y) < 1.0)
            {
                return true;
            }
        }
        foreach (var item in scene.Items)
        {
            if (Math.Abs(item.X - rect.X) < 1.0 && Math.Abs(item.Y - rect.Y) < 1.0)
            {
                return true;
            }
        }
        return false;
    }

    // ---- 画像の重なり順 ----

    private void MoveSelectedZOrder(int delta)
    {
        MoveSelectionZOrder(delta);
    }

    // 対象の重なり順を指定の位置へ移し、サーバーへ送る
    private void MoveStackedTo(WorldObjectRef reference, int target)
    {
        if (!RequireEditingMode("重なり順の変更"))
        {
            return;
        }
        // When `MoveStacked` reports no change, nothing is redrawn or sent.
        if (!scene.MoveStacked(reference, target))
        {
            return;
        }
        SceneCanvas.Invalidate();
        RefreshItemListWindow(nameof(MoveStackedTo));
        RefreshImageListWindow();
        SubmitStackedZOrder(reference);
        MarkCloudDirty(nameof(MoveStackedTo));
    }

    private void SubmitStackedZOrder(WorldObjectRef reference)
    {
        // The sent `ZIndex` is the position in the combined stacked order. A reference missing
        // from that order sends nothing.
        int index = scene.IndexOfStacked(reference);
        if (index < 0)
        {
            return;
        }
        // Image references send `ObjectZOrder`, and any other kind sends `ItemZOrder`.
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = reference.Kind == WorldObjectKind.Image
                ? WorldSyncOperationKind.ObjectZOrder
                : WorldSyncOperationKind.ItemZOrder,
            ObjectId = reference.Id,
            ZIndex = index
        });
    }

    // 画像を足す操作をサーバーへ送る形に組み立てる
    private static WorldSyncOperation BuildImageAddOperation(WorldImageState image)
    {
        // The core operation and the image go through `WorldSyncOrientation.Write`, and its result
        // is what gets submitted.
        return WorldSyncOrientation.Write(BuildImageAddOperationCore(image), image);
    }

    private static WorldSyncOperation BuildImageAddOperationCore(WorldImageState image)
    {
        return new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ObjectAdd,
            ObjectId = image.ObjectId,
            X = image.X,
            Y = image.Y,
            Width = image.Width,
            Height = image.Height,
            AssetId = image.AssetId,
            AssetSha256 = image.AssetSha256,
            AssetReference = image.AssetReference,
            DisplayName = image.DisplayName,
            OriginalFileName = image.OriginalFileName,
            SourceWidth = image.SourceWidth,
            SourceHeight = image.SourceHeight,
            ZIndex = image.ZOrder,
            IsVisible = image.IsVisible,
            IsLocked = image.IsLocked,
            OwnerItemId = image.OwnerItemId,
            GroupId = image.GroupId
        };
    }

    private static WorldSyncOperation BuildItemAddOperation(WorldItemState item)
    {
        // Same pattern as for images. The item's configuration and runtime state travel as JSON
        // produced by `WorldItemSerializer`.
        return WorldSyncOrientation.Write(BuildItemAddOperationCore(item), item);
    }

    private static WorldSyncOperation BuildItemAddOperationCore(WorldItemState item)
    {
        return new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemAdd,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            X = item.X,
            Y = item.Y,
            Width = item.Width,
            Height = item.Height,
            ZIndex = item.ZOrder,
            IsVisible = item.IsVisible,
            IsLocked = item.IsLocked,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item),
            RuntimeStateJson = WorldItemSerializer.SerializeRuntime(item),
            GroupId = item.GroupId
        };
    }

    /// <summary>
    /// Builds a `GroupConfigure` operation carrying the group's name, visibility, lock, hotkey and
    /// sort order.
    /// </summary>
    private static WorldSyncOperation BuildGroupOperation(WorldDisplayGroupState group)
    {
        return new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.GroupConfigure,
            GroupId = group.GroupId,
            DisplayName = group.Name,
            IsVisible = group.IsVisible,
            IsLocked = group.IsLocked,
            Hotkey = group.Hotkey,
            SortOrder = group.SortOrder
        };
    }

    private void SceneCanvas_DragOver(object sender, DragEventArgs e)
    {
        bool files = e.DataView.Contains(StandardDataFormats.StorageItems);
        bool text = e.DataView.Contains(StandardDataFormats.Text);
        LSSS_Player.LogDragOver("world", e, files || text);
        // Broadcast mode refuses the drop explicitly and marks the event handled, so the caption
        // explains why.
        if (isBroadcastMode)
        {
            // 配信モード中は配置を受け付けない
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            LSSS_Player.SetDragCaption(e, "配信モード中は配置できません");
            e.Handled = true;
            return;
        }
        // 画像ファイルと文字列を受け取る
        if (!files && !text)
        {
            return;
        }
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        // When text is present the item caption wins, even if files are also in the data.
        LSSS_Player.SetDragCaption(e, text ? "アイテムをワールドへ配置" : "画像をワールドへ配置");
        e.Handled = true;
    }

    private WorldPictureItemState PictureDropTarget(WorldPoint world)
    {
        // Uses the picture under the point, otherwise the selected picture, which may also be
        // null.
        return FindPictureAt(world) ?? SelectedPicture();
    }

    // 7日より古い貼り付け画像を消す。開いているワールドが使っているものは残す
    private static void PrunePastedImages(string directory)
    {
        try
        {
            // Files written 7 days ago or earlier are deleted unless pinned for the open world.
            // Example: a file from 8 days ago goes, one from 6 days ago stays.
            DateTime threshold = DateTime.UtcNow.AddDays(-7d);
            foreach (string path in Directory.EnumerateFiles(directory, "world-paste-*.png"))
            {
                if (!(File.GetLastWriteTimeUtc(path) > threshold) && !WorldCloudAssetStore.IsPinnedForOpenWorld(path))
                {
                    try
                    {
                        // A failed delete is ignored per file. An enumeration failure, such as a
                        // missing directory, ends pruning silently.
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task AddStorageItemsAsync(IReadOnlyList<IStorageItem> items, Point clientPoint,
        WorldPictureItemState target = null)
    {
        if (!RequireEditingMode("画像の配置"))
        {
            return;
        }
        // 対応する画像ファイルだけを扱う
        StorageFile[] supported = items.OfType<StorageFile>().Where(WorldImageIntake.IsSupported).ToArray();
        if (supported.Length == 0)
        {
            return;
        }
        if (!await EnsureWorldSnsAsync(WorldSnsAction.UploadImage))
        {
            return;
        }
        WorldPoint world;
        // An explicit target wins. Otherwise the picture under the drop point is used, and when
        // the point cannot be converted the files are placed as free images.
        WorldPictureItemState into = target ?? (TryClientToWorld(clientPoint, out world) ? FindPictureAt(world) : null);
        int offset = 0;
        foreach (StorageFile file in supported)
        {
            // Each file is shifted 18 pixels on both axes. Example: three files dropped at
            // (200,150) land at (200,150), (218,168) and (236,186). `AddPngAsync` repeats the mode
            // and permission checks for each file.
            await AddPngAsync(file, new Point(clientPoint.X + offset, clientPoint.Y + offset), into);
            offset += 18;
        }
    }

    private async Task AddPngAsync(StorageFile file, Point clientPoint, WorldPictureItemState into = null)
    {
        if (!RequireEditingMode("画像の配置"))
        {
            return;
        }
        if (!await EnsureWorldSnsAsync(WorldSnsAction.UploadImage))
        {
            return;
        }
        // 額の上に置いた場合は、額の中身にする
        if (into != null)
        {
            await AddPictureImageAsync(into, file, true);
            return;
        }
        WorldPoint world;
        // The clamped conversion keeps the drop inside the placement area. A point that cannot be
        // converted places nothing.
        if (!TryClientToWorldClamped(clientPoint, out world))
        {
            return;
        }
        // 上限を超えるとサーバーが拒否するので、送る前に案内する
        if (scene.Images.Count >= 100)
        {
            cloudStatus = "画像は1ワールド 100 点までです";
            UpdateStatus();
            return;
        }
        // Preparation may hand back a different file. `file` is replaced, so every later step uses
        // the prepared file's path and name.
        WorldImageIntake.Result intake = await WorldImageIntake.PrepareAsync(file, lifetime.Token);
        if (intake.File == null)
        {
            cloudStatus = intake.Error ?? "画像を置けませんでした";
            ShowWorldToast(cloudStatus, ToastLevel.Warning);
            UpdateStatus();
            return;
        }
        file = intake.File;
        // 実寸は読み込んだビットマップから採る
        CanvasBitmap bitmap = await assets.LoadAsync(file.Path, lifetime.Token);
        if (bitmap == null)
        {
            cloudStatus = "画像を置けませんでした";
            UpdateStatus();
            ReportImageLoadFailure(ImageSubject(file.Name), file.Path,
                assets.LastLoadFailure(file.Path) ?? "描画の準備ができていません。少し待ってからもう一度置いてください",
                true);
            return;
        }
        (int sourceWidth, int sourceHeight) = OriginalPixelSize(file.Path, bitmap);
        (double fitWidth, double fitHeight) = WorldObjectGeometry.FitDroppedImage(sourceWidth, sourceHeight);
        // ドロップした座標を中心に置き、ステージ内へ収める
        WorldRect rect = WorldObjectGeometry.ClampToScene(
            new WorldRect(world.X - fitWidth / 2d, world.Y - fitHeight / 2d, fitWidth, fitHeight), PlacementArea);
        // `AssetKey` is the local path, so the image draws immediately while `IsUploading` stays
        // true until the background upload handles it.
        var image = new WorldImageState
        {
            ObjectId = Guid.NewGuid().ToString("N"),
            AssetKey = file.Path,
            DisplayName = file.Name,
            OriginalFileName = file.Name,
            X = rect.X,
            Y = rect.Y,
            Width = rect.Width,
            Height = rect.Height,
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight,
            IsUploading = true,
            ZOrder = scene.NextTopZOrder()
        };
        scene.Images.Add(image);
        scene.InvalidateStacked();
        selection = new WorldObjectRef(WorldObjectKind.Image, image.ObjectId);
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas.Invalidate();
        RefreshImageListWindow();
        TaskExtensions.Forget(UploadPlacedImageAsync(image), "LSSS_World.UploadPlacedImage");
    }

    // 公開背景とワールドの一覧を読み、開くワールドを決める
    private async Task InitializeCloudAsync(bool showLibraryWhenEmpty, bool adopt)
    {
        try
        {
            // The background catalog is loaded first, and the status shows how many entries have
            // visibility "public".
            backgroundCatalog = await WorldApi.ListWorldBackgroundsAsync(lifetime.Token);
            cloudStatus = $"公開背景 {backgroundCatalog.Count(x => x.Visibility == "public")} 点";
            UpdateStatus();
            if (!WorldController.Instance.IsLocalRoomOwner)
            {
                // 部屋のオーナーでなければ、オーナーが選んだワールドだけを読む
                CloudApiClient.RoomWorldSelection selected =
                    await WorldApi.GetRoomWorldAsync(SessionManager.Instance.CloudRoom.RoomId, lifetime.Token);
                SessionManager.Instance.CloudRoom.UpdateSelectedWorld(selected.WorldId);
                // An empty selected world ID means the room owner has not chosen one yet, so the
                // window waits.
                if (string.IsNullOrEmpty(selected.WorldId))
                {
                    SetWaitingForOwner(true);
                    return;
                }
                await LoadCloudWorldAsync(selected.WorldId, false);
                // 読み込んだあと、最新の状態を求め直す
                WorldController.Instance.RequestFreshSnapshot();
                return;
            }
            // 配信中のセッションがあれば、一覧を読まずにそれを引き継ぐ
            bool liveFound = adopt ||
                await WorldController.Instance.DiscoverLiveSessionAsync(
                    TimeSpan.FromMilliseconds(LiveSessionDiscoveryMilliseconds), lifetime.Token);
            if (liveFound)
            {
                await AdoptLiveSessionAsync();
                return;
            }
            CloudApiClient.WorldSummary[] worlds = await WorldApi.ListWorldsAsync(lifetime.Token);
            cloudCatalogReady = true;
            string previous = AppSetting.Instance.worldClientSetting.lastWorldId;
            // The last opened world is matched by exact ordinal ID. When it is not in the list,
            // nothing is loaded automatically.
            CloudApiClient.WorldSummary first = worlds.FirstOrDefault(x => string.Equals(x.Id, previous, StringComparison.Ordinal));
            if (first != null)
            {
                await LoadCloudWorldAsync(first.Id, true);
                return;
            }
            // The library opens only when asked to and no world ID is currently set.
            if (showLibraryWhenEmpty && string.IsNullOrEmpty(worldId))
            {
                OpenLibraryWindow();
            }
        }
        catch (Exception err) when (!(err is OperationCanceledException))
        {
            cloudStatus = "サーバーへ接続できません";
            UpdateStatus();
        }
    }

    // ワールド一覧のウィンドウを開く（開いていれば前に出して読み直す）
    private void OpenLibraryWindow()
    {
        if (!RequireEditingMode("ワールド切替"))
        {
            return;
        }
        if (!WorldController.Instance.IsLocalRoomOwner)
        {
            // 部屋のオーナー以外は開かない
            return;
        }
        // Only one library window exists at a time. An open one is brought forward and its list
        // reloaded.
        if (libraryWindow != null)
        {
            libraryWindow.Activate();
            TaskExtensions.Forget(libraryWindow.RefreshAsync(), "LSSS_World.libraryWindow.Refresh");
            return;
        }
        var library = new WorldLibraryWindow(
            () => WorldApi.ListWorldsAsync(lifetime.Token),
            async () =>
            {
                if (!await OpenCreateWindowAsync())
                {
                    // Throwing a cancellation when no create window opened lets the library treat
                    // the create request as cancelled rather than completed.
                    throw new OperationCanceledException();
                }
            },
            summary => LoadCloudWorldAsync(summary.Id, true),
            DuplicateCloudWorldAsync,
            DeleteCloudWorldAsync,
            () => cloudDirty,
            LoadSceneThumbnailAsync);
        // The field is cleared only if it still points to this instance, so closing an older
        // window cannot clear a newer one.
        WindowEventHooks.AddClosed(library, (_, _) =>
        {
            if (libraryWindow == library)
            {
                libraryWindow = null;
            }
        });
        libraryWindow = library;
        library.Activate();
        TaskExtensions.Forget(library.RefreshAsync(), "LSSS_World.library.Refresh");
    }

    private void OpenCreateWindow()
    {
        TaskExtensions.Forget(OpenCreateWindowAsync(), "LSSS_World.OpenCreateWindow");
    }

    /// <summary>
    /// Returns true when a create window is shown or already open. Returns false when editing mode
    /// is refused or the permission check fails.
    /// </summary>
    private async Task<bool> OpenCreateWindowAsync()
    {
        if (!RequireEditingMode("ワールド作成"))
        {
            return false;
        }
        if (createWindow != null)
        {
            createWindow.Activate();
            return true;
        }
        if (!await EnsureWorldSnsAsync(WorldSnsAction.CreateWorld))
        {
            return false;
        }
        // Public backgrounds are always offered. A local world owner sees every entry in the
        // catalog.
        var window = new WorldCreateWindow(
            backgroundCatalog.Where(x => x.Visibility == "public" || WorldController.Instance.IsLocalWorldOwner).ToArray(),
            // 背景画像はリスト→プレビューの選択画面で選ぶ
            selected => OpenBackgroundPicker(selected),
            CreateCloudWorldAsync);
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (createWindow == window)
            {
                createWindow = null;
            }
        });
        createWindow = window;
        window.Activate();
        return true;
    }
}
