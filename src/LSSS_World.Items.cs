/*
 * Routes the world scene's interactive items: a click is turned into item-relative coordinates and
 * dispatched by item type, and game inputs from other clients arrive through ApplyItemGameInput.
 * Both paths apply the change directly when WorldController.Instance.IsLocalController is true and
 * otherwise forward it with SubmitGameInput, so game sounds and runtime submission happen mainly
 * on the controller. Items are found in scene.Items by ItemId, and actions on the selected item
 * use the shared selection field. The rest covers adding items from a single catalog window, a
 * post-add font prompt with fallback, item settings windows and their callbacks, and selected-item
 * actions for timers, counters, dice and games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Maps a click to a fraction of the item's box before dispatch; for example, an item at X=100
    /// with Width=200 clicked at X=150 gives relativeX=(150-100)/200=0.25. Clicks past an edge
    /// clamp to 0 or 1, and a width or height below 1 is divided as 1 so the ratio stays finite.
    /// </summary>
    private void HandleItemClick(string itemId, WorldPoint world)
    {
        var item = scene.Items.Find(x => x.ItemId == itemId);
        // A non-null result from ActiveCheersAt replaces the id match, even when the id lookup
        // found nothing or found a different item.
        if (ActiveCheersAt(world) is { } cheersAtPoint)
        { item = cheersAtPoint; }
        if (item is null)
        { return; }
        var relativeX = Math.Clamp((world.X - item.X) / Math.Max(1d, item.Width), 0d, 1d);
        var relativeY = Math.Clamp((world.Y - item.Y) / Math.Max(1d, item.Height), 0d, 1d);
        // Every branch below needs the local user id, so a click without one does nothing.
        var userId = LocalWorldUserId();
        if (userId.Length == 0)
        { return; }
        switch (item)
        {
            case WorldTicTacToeItemState ticTacToe:
                // The notice is only informational; the move is still submitted, and Place on the
                // controller decides whether it counts.
                if (ticTacToe.IsOtherPlayersTurn(userId))
                { ShowNotYourTurnNotice(); }
                SubmitBoardInput(ticTacToe, "place", relativeX, relativeY, userId);
                return;
            case WorldOthelloItemState othello:
                if (othello.IsOtherPlayersTurn(userId))
                { ShowNotYourTurnNotice(); }
                SubmitBoardInput(othello, "place", relativeX, relativeY, userId);
                return;
            case WorldCounterItemState counter:
                SubmitCounterInput(counter, "increment", userId);
                return;
            case WorldBuzzerItemState buzzer:
                PressBuzzer(buzzer, userId);
                return;
            case WorldBrowserItemState browser:
                ClickBrowser(browser, world);
                return;
            case WorldCheersItemState cheers:
                // A pinned user's click unpins right away on this client and also sends "unpin",
                // which other clients handle in the "unpin" branch of ApplyItemGameInput.
                if (cheers.IsPinned(userId))
                {
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    cheers.SetPinned(userId, false, relativeX, relativeY, now);
                    SubmitGameInput(cheers, userId, "unpin", relativeX, relativeY, true, false);
                    SceneCanvas.Invalidate();
                    return;
                }
                // A second click inside the double-click window cancels the pending single click
                // and drinks instead.
                if (IsCheersDoubleClick(world))
                {
                    CancelCheersClick();
                    DrinkCheers(cheers);
                    return;
                }
                // A lone click is deferred rather than applied, so a following click can still
                // turn it into a drink.
                ScheduleCheersClick(cheers, relativeX, relativeY);
                return;
        }
    }

    /// <summary>
    /// The action name is forwarded unchanged, so a remote "place", "start" or "reset" reaches
    /// ApplyBoardAction on the controller through ApplyItemGameInput.
    /// </summary>
    private void SubmitBoardInput(WorldItemState board, string action, double x, double y, string userId)
    {
        if (WorldController.Instance.IsLocalController)
        {
            ApplyBoardAction(board, action, x, y, userId);
            return;
        }
        SubmitGameInput(board, userId, action, x, y, true, false);
    }

    /// <summary>
    /// Only "increment" and "reset" change the count; any other action on the controller still
    /// submits the runtime unchanged.
    /// </summary>
    private void SubmitCounterInput(WorldCounterItemState counter, string action, string userId)
    {
        if (WorldController.Instance.IsLocalController)
        {
            if (action == "increment")
            {
                var previousCount = counter.Count;
                counter.Increment();
                // The click sounds only when the count actually rose, which covers an Increment
                // that leaves it unchanged.
                if (counter.SoundEnabled && counter.Count > previousCount)
                { WorldGameSounds.Play(WorldGameSound.Click); }
            }
            else if (action == "reset")
            { counter.Reset(); }
            SubmitItemRuntime(counter, true);
            return;
        }
        // The counter branch of ApplyItemGameInput never reads X or Y, so the centre point is only
        // filler.
        SubmitGameInput(counter, userId, action, 0.5, 0.5, true, false);
    }

    /// <summary>
    /// Applies a remote game input whose action name travels in DisplayName. It returns false when
    /// the item is gone, its kind differs from the operation's ItemKind, the kind has no case, or
    /// the controller gets an unknown counter action. Otherwise it returns true, including when a
    /// non-controller ignores the input.
    /// </summary>
    private bool ApplyItemGameInput(WorldSyncOperation operation)
    {
        var item = scene.Items.Find(x => x.ItemId == operation.ObjectId);
        if (item is null || item.Kind != operation.ItemKind)
        { return false; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        switch (item)
        {
            case WorldBreakoutItemState breakout:
                if (operation.DisplayName == "start")
                {
                    if (WorldController.Instance.IsLocalController && !breakout.IsRunning)
                    {
                        // The game is scheduled 120 ms after now, the same lead used by
                        // StartSelectedBreakout and RollSelectedDice.
                        breakout.StartNewGame(now + 120L);
                        WorldGameSounds.Play(WorldGameSound.Whistle);
                        SubmitItemRuntime(breakout, false);
                    }
                }
                else if (operation.DisplayName == "reset")
                {
                    if (WorldController.Instance.IsLocalController)
                    {
                        breakout.ResetGame();
                        SubmitItemRuntime(breakout, false);
                    }
                }
                else
                { breakout.SetPaddle(operation.TargetUserId, operation.X, operation.Y, operation.IsVisible, now); }
                return true;
            case WorldPongItemState pong:
                if (operation.DisplayName == "start")
                {
                    if (WorldController.Instance.IsLocalController && !pong.IsRunning)
                    {
                        pong.StartNewGame(now + 120L);
                        WorldGameSounds.Play(WorldGameSound.Whistle);
                        SubmitItemRuntime(pong, false);
                    }
                }
                else if (operation.DisplayName == "reset")
                {
                    if (WorldController.Instance.IsLocalController)
                    {
                        pong.ResetGame();
                        SubmitItemRuntime(pong, false);
                    }
                }
                else
                {
                    // The side comes from the horizontal position: X=0.3 gives -1, while X=0.5 or
                    // more gives 1.
                    var side = operation.X < 0.5 ? -1 : 1;
                    // A "leave" action passes false for visibility whatever IsVisible says, which
                    // removes the paddle from view.
                    pong.SetPaddle(operation.TargetUserId, side, operation.Y,
                        operation.DisplayName != "leave" && operation.IsVisible, now);
                }
                return true;
            case WorldCheersItemState cheers:
                if (operation.DisplayName == "move")
                {
                    // Pointer movement is applied everywhere, but ConsumePour is called and sounds
                    // are played only on the controller.
                    var clinked = cheers.UpdatePointer(operation.TargetUserId, operation.X, operation.Y, now);
                    if (WorldController.Instance.IsLocalController)
                    {
                        if (cheers.ConsumePour(operation.TargetUserId))
                        { WorldGameSounds.Play(WorldGameSound.Pour); }
                        if (clinked)
                        { WorldGameSounds.Play(WorldGameSound.Cheers); }
                    }
                }
                else if (operation.DisplayName == "leave")
                { cheers.Leave(operation.TargetUserId, now); }
                else if (operation.DisplayName == "drink")
                {
                    if (cheers.Drink(operation.TargetUserId, now) && WorldController.Instance.IsLocalController)
                    { WorldGameSounds.Play(WorldGameSound.Gulp); }
                }
                else if (operation.DisplayName == "cheers")
                {
                    cheers.TriggerCheers(operation.TargetUserId, now);
                    if (WorldController.Instance.IsLocalController)
                    { WorldGameSounds.Play(WorldGameSound.Cheers); }
                }
                else if (operation.DisplayName == "pin")
                { cheers.SetPinned(operation.TargetUserId, true, operation.X, operation.Y, now); }
                else if (operation.DisplayName == "unpin")
                { cheers.SetPinned(operation.TargetUserId, false, operation.X, operation.Y, now); }
                else if (operation.DisplayName == "size")
                { cheers.SetSize(operation.TargetUserId, WorldCheersItemState.DecodeSizeScale(operation.X), now); }
                return true;
            case WorldCounterItemState counter:
                if (WorldController.Instance.IsLocalController)
                {
                    if (operation.DisplayName == "increment")
                    {
                        var previousCount = counter.Count;
                        counter.Increment();
                        if (counter.SoundEnabled && counter.Count > previousCount)
                        { WorldGameSounds.Play(WorldGameSound.Click); }
                    }
                    else if (operation.DisplayName == "reset")
                    { counter.Reset(); }
                    else
                    { return false; }
                    SubmitItemRuntime(counter, true);
                }
                return true;
            case WorldSetlistItemState setlist:
                // Setlist requests are applied only by the controller; input that fails to parse
                // is dropped but still reported as handled.
                if (WorldController.Instance.IsLocalController
                    && WorldSetlistRequest.TryParse(operation, out var requestFirst, out var requestSecond))
                { ApplySetlistRequestAsController(setlist, requestFirst, requestSecond); }
                return true;
            case WorldRouletteItemState roulette:
                ApplyRouletteGameInput(roulette, operation);
                return true;
            case WorldBuzzerItemState buzzer:
                ApplyBuzzerGameInput(buzzer, operation);
                return true;
            case WorldBrowserItemState browser:
                ApplyBrowserGameInput(browser, operation);
                return true;
            // Board moves from other clients are applied only on the controller, using the
            // operation's author as the acting user.
            case WorldTicTacToeItemState or WorldOthelloItemState:
                if (WorldController.Instance.IsLocalController)
                { ApplyBoardAction(item, operation.DisplayName, operation.X, operation.Y, operation.TargetUserId); }
                return true;
            case WorldMvLyricsItemState lyrics:
                // Lyrics requests carry their payload in RuntimeStateJson: "rec" is parsed as a
                // record request and any other action as a cue request.
                if (!WorldController.Instance.IsLocalController)
                { return true; }
                if (operation.DisplayName == "rec")
                {
                    if (WorldMvLyricsRecordRequest.TryParse(operation.RuntimeStateJson, out var record))
                    { ApplyMvRecordAsController(lyrics, in record, operation.TargetUserId); }
                }
                else
                {
                    if (WorldMvLyricsCueRequest.TryParse(operation.RuntimeStateJson, out var cue))
                    { ApplyMvCueAsController(lyrics, in cue, operation.TargetUserId); }
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The player name falls back to the raw user id when no avatar matches. Actions with no
    /// matching case, such as "undo" on tic-tac-toe, leave changed false and return without sound
    /// or submission. An undo or reset changes state but keeps result Ignored, so it submits
    /// silently; a Completed place plays the click and then the fanfare.
    /// </summary>
    private void ApplyBoardAction(WorldItemState item, string action, double x, double y, string userId)
    {
        var playerName = scene.Avatars.Find(avatar => avatar.UserId == userId)?.Name ?? userId;
        var result = WorldBoardMoveResult.Ignored;
        bool changed;
        switch (item)
        {
            case WorldTicTacToeItemState ticTacToe when action == "start":
                changed = StartBoard(ticTacToe);
                break;
            case WorldTicTacToeItemState ticTacToe when action == "place":
                result = ticTacToe.Place(userId, playerName, x, y);
                changed = result != WorldBoardMoveResult.Ignored;
                break;
            case WorldTicTacToeItemState ticTacToe when action == "reset":
                changed = ResetBoard(ticTacToe);
                break;
            case WorldOthelloItemState othello when action == "start":
                changed = StartBoard(othello);
                break;
            case WorldOthelloItemState othello when action == "place":
                result = othello.Place(userId, playerName, x, y);
                changed = result != WorldBoardMoveResult.Ignored;
                break;
            case WorldOthelloItemState othello when action == "undo":
                changed = othello.Undo();
                break;
            case WorldOthelloItemState othello when action == "reset":
                changed = ResetBoard(othello);
                break;
            default:
                changed = false;
                break;
        }
        if (!changed)
        { return; }
        if (action == "start")
        { WorldGameSounds.Play(WorldGameSound.Start); }
        else if (result != WorldBoardMoveResult.Ignored)
        {
            WorldGameSounds.Play(WorldGameSound.Click);
            if (result == WorldBoardMoveResult.Completed)
            { WorldGameSounds.Play(WorldGameSound.FanfareAlt); }
        }
        SubmitItemRuntime(item, true);
    }

    /// <summary>
    /// The start and reset helpers all return true, so in ApplyBoardAction a start or reset always
    /// counts as a change.
    /// </summary>
    private static bool StartBoard(WorldTicTacToeItemState item)
    {
        item.Start();
        return true;
    }

    private static bool StartBoard(WorldOthelloItemState item)
    {
        item.Start();
        return true;
    }

    private static bool ResetBoard(WorldTicTacToeItemState item)
    {
        item.Reset();
        return true;
    }

    private static bool ResetBoard(WorldOthelloItemState item)
    {
        item.Reset();
        return true;
    }

    /// <summary>
    /// Keeps a single catalog window: a second request reactivates the existing one. Each item
    /// picked from it is added at the canvas centre in client coordinates.
    /// </summary>
    private void OpenItemCatalogWindow()
    {
        if (!RequireEditingMode("アイテム追加"))
        { return; }
        if (itemCatalogWindow is not null)
        {
            itemCatalogWindow.Activate();
            return;
        }
        var window = new WorldItemCatalogWindow(kind =>
            AddWorldItem(kind, new Point(SceneCanvas.ActualWidth / 2d, SceneCanvas.ActualHeight / 2d)));
        // The field is cleared only if it still holds this window, so closing an older instance
        // cannot forget a newer one.
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(itemCatalogWindow, window))
            { itemCatalogWindow = null; }
        });
        itemCatalogWindow = window;
        window.Activate();
    }

    /// <summary>
    /// Adds an item centred on the point, clamped into PlacementArea, and selects it. For example,
    /// a world point of (500,300) with a default size of 200x100 gives the rect (400,250,200,100)
    /// before clamping.
    /// </summary>
    private void AddWorldItem(WorldItemKind kind, Point clientPoint)
    {
        const int MaxItemsPerWorld = 100;
        if (!RequireEditingMode("アイテム追加"))
        { return; }
        if (BrowserLimitReached(kind))
        { return; }
        // A failed conversion from client to world coordinates also ends here and shows the same
        // status text.
        if (scene.Items.Count >= MaxItemsPerWorld || !TryClientToWorldClamped(clientPoint, out var world))
        {
            cloudStatus = $"アイテムは1ワールド {MaxItemsPerWorld} 点までです";
            UpdateStatus();
            return;
        }
        var size = WorldItemFactory.DefaultSizeFor(kind, StageCanvas);
        var bounds = WorldObjectGeometry.ClampToScene(
            new WorldRect(world.X - size.Width / 2d, world.Y - size.Height / 2d, size.Width, size.Height),
            PlacementArea);
        // The id is a GUID in "N" form, 32 hex digits without hyphens.
        var item = WorldItemFactory.Create(kind, Guid.NewGuid().ToString("N"), bounds, default(WorldCanvasSize));
        // The new item goes above every existing item.
        item.ZOrder = scene.NextTopZOrder();
        scene.Items.Add(item);
        scene.InvalidateStacked();
        selection = new WorldObjectRef(WorldObjectKind.Item, item.ItemId);
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas.Invalidate();
        RefreshItemListWindow("AddWorldItem");
        WorldController.Instance.SubmitCommittedOperation(BuildItemAddOperation(item));
        MarkCloudDirty("AddWorldItem");
        FirstChanceTrace.Note($"add item: {item.Kind} submitted");
        // Font and asset fetching are started without awaiting, so the item appears before either
        // finishes.
        TaskExtensions.Forget(EnsureItemFontAsync(item), "LSSS_World.EnsureItemFont");
        TaskExtensions.Forget(
            WorldItemAssets.EnsureAsync(WorldAssetIds.RequiredFor(item), lifetime.Token, false),
            "LSSS_World.WorldItemAssets.Ensure");
        if (item is WorldEffectItemState)
        { BeginRefreshEffectSprites(); }
    }

    /// <summary>
    /// Offers to download a missing font for the item. If the font is not installed, it switches
    /// the item to a fixed fallback family and commits that change, but only if the item is still
    /// in the scene, still names the same family and broadcast mode is off. A missing XamlRoot
    /// returns without any fallback, and a thrown error is logged and treated as not installed.
    /// </summary>
    private async Task EnsureItemFontAsync(WorldItemState item)
    {
        var configuration = item.CreateConfiguration();
        var family = configuration.Font ?? "";
        if (family.Length == 0 || AppFonts.IsAvailable(family))
        { return; }
        FirstChanceTrace.Note("font prompt: " + family);
        bool installed;
        try
        {
            var root = Content?.XamlRoot;
            if (root is null)
            { return; }
            installed = await FontDownloadDialog.EnsureFamilyAsync(
                root, family, WorldItemCatalog.DisplayName(item.Kind) + "に");
        }
        catch (Exception error)
        {
            CrashReport.Write("LSSS_World.EnsureItemFontAsync", error, "family=" + family);
            RecordWorldException("フォント取得", error);
            installed = false;
        }
        if (installed)
        {
            SceneCanvas?.Invalidate();
            return;
        }
        if (!scene.Items.Contains(item))
        { return; }
        // The configuration is read again because it may have changed while the dialog was open;
        // the family comparison ignores case.
        configuration = item.CreateConfiguration();
        if (!string.Equals(configuration.Font, family, StringComparison.OrdinalIgnoreCase))
        { return; }
        if (isBroadcastMode)
        { return; }
        configuration.Font = "LINE Seed JP";
        item.ApplyConfiguration(configuration);
        SceneCanvas?.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemConfigure,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item)
        });
        MarkCloudDirty("EnsureItemFontAsync");
    }

    /// <summary>
    /// Each window field is cleared at once, while the close itself is queued on the UI queue and
    /// any exception from Close is discarded. An empty id is ignored.
    /// </summary>
    private void CloseWindowsForRemovedItem(string itemId)
    {
        if (itemId.Length == 0)
        { return; }
        var settings = ItemSettingsWindowFor(itemId);
        if (settings is not null)
        {
            itemSettingsWindows.Remove(settings);
            uiQueue.TryEnqueue(() =>
            {
                try { settings.Close(); }
                catch { }
            });
        }
        var pictures = pictureListWindow;
        if (pictures is not null && pictureListItemId == itemId)
        {
            pictureListWindow = null;
            pictureListItemId = "";
            uiQueue.TryEnqueue(() =>
            {
                try { pictures.Close(); }
                catch { }
            });
        }
    }

    private void OpenSelectedItemSettings()
    {
        if (!RequireEditingMode("アイテム設定の変更"))
        { return; }
        if (selection.Kind != WorldObjectKind.Item)
        { return; }
        var item = scene.Items.Find(x => x.ItemId == selection.Id);
        if (item is null)
        { return; }
        // When PrepareItemSettingsWindow returns true, no new window is created.
        if (PrepareItemSettingsWindow(item.ItemId, out var position))
        { return; }
        var settingsItemId = item.ItemId;
        // The callbacks capture the id, not the item, and look it up again on each call, so they
        // act on the current instance or do nothing after removal.
        var window = new WorldItemSettingsWindow(
            item,
            ApplyItemSettingsAsync,
            () => scene.Items.Find(x => x.ItemId == settingsItemId),
            edit => EditItemRuntimeFromSettings(settingsItemId, edit));
        if (item is WorldPictureItemState)
        {
            window.OpenPictureList = () =>
            {
                if (scene.Items.Find(x => x.ItemId == settingsItemId) is WorldPictureItemState picture)
                { OpenPictureListWindow(picture); }
            };
            window.PreviewPictureTransition = () =>
            {
                // A transition preview needs at least two images and steps forward by one.
                if (scene.Items.Find(x => x.ItemId == settingsItemId) is not WorldPictureItemState picture
                    || PictureImages(picture).Count < 2)
                { return false; }
                StepPictureImage(picture, 1, true);
                return true;
            };
        }
        if (item is WorldMvLyricsItemState)
        { window.OpenCuePalette = () => OpenMvCuePalette(settingsItemId); }
        if (item is WorldBrowserItemState browser)
        {
            window.BrowserMembers = () =>
            {
                // Member choices leave out the room owner and avatars with an empty user id.
                var owner = BrowserRoomOwner;
                var members = new List<(string, string)>();
                foreach (var avatar in scene.Avatars)
                {
                    if (avatar.UserId != owner && avatar.UserId.Length > 0)
                    { members.Add((avatar.UserId, avatar.Name)); }
                }
                return members;
            };
            var roomOwner = BrowserRoomOwner;
            // Operators can be edited when the room has no owner or the local browser user is the
            // owner.
            window.BrowserCanEditOperators = roomOwner.Length == 0 || LocalBrowserUserId() == roomOwner;
            window.BrowserCanOperate = CanOperateBrowser(browser);
            window.ApplyBrowserPermissions();
        }
        if (item is WorldSetlistItemState)
        { window.UnskipSetlistSongs = titles => UnskipSetlistSongs(settingsItemId, titles); }
        if (item is WorldRouletteItemState)
        {
            window.RouletteMemberNames = RouletteMemberNames;
            window.RouletteViewerNames = RouletteViewerNames;
        }
        window.SavesAreAuthoritative = () => WorldController.Instance.IsLocalController;
        ShowItemSettingsWindow(window, position);
    }

    /// <summary>
    /// Pushes the item's current configuration to its open settings window. ownCommit is true only
    /// for a committed operation on a client that is not the controller, authored by the local
    /// user, compared ordinally and requiring a non-empty author.
    /// </summary>
    private void NotifyItemSettingsWindow(WorldSyncOperation operation, bool committed)
    {
        var window = ItemSettingsWindowFor(operation.ObjectId);
        if (window is null)
        { return; }
        var item = scene.Items.Find(x => x.ItemId == operation.ObjectId);
        if (item is null)
        { return; }
        var ownCommit = committed
            && !WorldController.Instance.IsLocalController
            && operation.AuthorUserId.Length > 0
            && string.Equals(operation.AuthorUserId, WorldController.Instance.LocalUserId, StringComparison.Ordinal);
        window.OnConfigurationChanged(WorldItemSerializer.SerializeConfiguration(item), ownCommit);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. It throws when the item has been removed or
    /// its kind no longer matches the draft.
    /// </summary>
    private Task ApplyItemSettingsAsync(WorldItemState draft)
    {
        if (!RequireEditingMode("アイテム設定の変更"))
        { return Task.CompletedTask; }
        var item = scene.Items.Find(x => x.ItemId == draft.ItemId);
        if (item is null || item.Kind != draft.Kind)
        { throw new InvalidOperationException("対象アイテムはすでに削除されています。"); }
        var browser = item as WorldBrowserItemState;
        // The browser's state is cloned before the draft is applied so GuardBrowserConfiguration
        // can compare the old and new settings.
        var previousBrowser = browser is null ? null : (WorldBrowserItemState)browser.Clone();
        item.ApplyConfiguration(draft.CreateConfiguration());
        if (browser is not null && previousBrowser is not null)
        { GuardBrowserConfiguration(browser, previousBrowser, LocalBrowserUserId()); }
        SceneCanvas.Invalidate();
        if (item is WorldEffectItemState)
        { BeginRefreshEffectSprites(); }
        if (item is WorldDiceItemState)
        {
            TaskExtensions.Forget(
                WorldItemAssets.EnsureAsync(WorldAssetIds.RequiredFor(item), lifetime.Token, false),
                "LSSS_World.WorldItemAssets.Ensure");
        }
        RefreshItemListWindow("ApplyItemSettingsAsync");
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemConfigure,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item)
        });
        MarkCloudDirty("ApplyItemSettingsAsync");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The edit runs on the live item, then its runtime state is submitted; it throws if the item
    /// has been removed.
    /// </summary>
    private void EditItemRuntimeFromSettings(string itemId, Action<WorldItemState> edit)
    {
        if (!RequireEditingMode("アイテム設定の変更"))
        { return; }
        var item = scene.Items.Find(x => x.ItemId == itemId);
        if (item is null)
        { throw new InvalidOperationException("対象アイテムはすでに削除されています。"); }
        edit(item);
        SubmitItemRuntime(item, true);
    }

    /// <summary>
    /// Pauses a running timer or starts a stopped one, both at the current Unix time in
    /// milliseconds.
    /// </summary>
    private void ToggleSelectedTimer()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldTimerItemState timer)
        { return; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (timer.IsRunning)
        { timer.Pause(now); }
        else
        { timer.Start(now); }
        SubmitItemRuntime(timer, true);
    }

    private void ResetSelectedTimer()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldTimerItemState timer)
        { return; }
        timer.Reset();
        SubmitItemRuntime(timer, true);
    }

    private void ResetSelectedCounter()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldCounterItemState counter)
        { return; }
        var userId = LocalWorldUserId();
        if (userId.Length == 0)
        { return; }
        SubmitCounterInput(counter, "reset", userId);
    }

    private void AdvanceSelectedTimerFromDoubleClick()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldTimerItemState timer)
        { return; }
        timer.AdvanceFromDoubleClick(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SubmitItemRuntime(timer, true);
    }

    /// <summary>
    /// Rolls with an origin of (0,0).
    /// </summary>
    private void RollSelectedDice() =>
        RollSelectedDice((0f, 0f));

    /// <summary>
    /// Every dice returned by WorldDiceRolls.Targets rolls with the same start time, 120 ms ahead.
    /// The target list is copied before any roll or submission, and the landing sound is scheduled
    /// without awaiting.
    /// </summary>
    private void RollSelectedDice((float X, float Y) from)
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldDiceItemState selectedDice)
        { return; }
        var startUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120L;
        foreach (var dice in WorldDiceRolls.Targets(scene.Items, selectedDice).ToList())
        {
            dice.Roll(Random.Shared, startUnixMs, from.X, from.Y);
            SubmitItemRuntime(dice, true);
        }
        PlayDiceLandingSoundAsync(startUnixMs + WorldDiceRoll3D.FirstLandingMs);
    }

    /// <summary>
    /// Waits until the landing time and then plays the sound: a landing at now+900 waits 900 ms,
    /// and a time already past plays at once.
    /// </summary>
    private static async Task PlayDiceLandingSoundAsync(long landingUnixMs)
    {
        var delayMs = landingUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (delayMs > 0L)
        { await Task.Delay((int)delayMs); }
        WorldGameSounds.Play(WorldGameSound.DiceRoll);
    }

    /// <summary>
    /// Toggling RollTogether is a configuration change, so it needs editing mode and goes through
    /// SubmitItemConfiguration.
    /// </summary>
    private void ToggleSelectedDiceRollTogether()
    {
        if (!RequireEditingMode("サイコロ設定の変更"))
        { return; }
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldDiceItemState dice)
        { return; }
        dice.RollTogether = !dice.RollTogether;
        SceneCanvas?.Invalidate();
        SubmitItemConfiguration(dice);
    }

    /// <summary>
    /// Selects the game item and starts it only when needed. A board starts when it has not started
    /// yet or has a non-zero Winner, and Pong or Breakout starts when it is not running. Selection
    /// changes even if there is no local user id.
    /// </summary>
    private void StartGame(string itemId)
    {
        var item = scene.Items.Find(candidate => candidate.ItemId == itemId);
        if (item is not (WorldTicTacToeItemState or WorldOthelloItemState
            or WorldPongItemState or WorldBreakoutItemState))
        { return; }
        selection = new WorldObjectRef(WorldObjectKind.Item, itemId);
        RefreshSelectionOverlay();
        var userId = LocalWorldUserId();
        if (userId.Length == 0)
        { return; }
        if (item is WorldTicTacToeItemState ticTacToe && (!ticTacToe.IsStarted || ticTacToe.Winner != 0))
        { SubmitBoardInput(ticTacToe, "start", 0.5, 0.5, userId); }
        else if (item is WorldOthelloItemState othello && (!othello.IsStarted || othello.Winner != 0))
        { SubmitBoardInput(othello, "start", 0.5, 0.5, userId); }
        else if (item is WorldBreakoutItemState breakout && !breakout.IsRunning)
        { StartSelectedBreakout(); }
        else if (item is WorldPongItemState pong && !pong.IsRunning)
        { StartSelectedPong(); }
        RefreshItemInteractionOverlay();
    }

    /// <summary>
    /// Starts directly on the controller, with the same 120 ms lead as the remote "start" path;
    /// other clients send "start" instead.
    /// </summary>
    private void StartSelectedBreakout()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldBreakoutItemState breakout)
        { return; }
        if (breakout.IsRunning)
        { return; }
        var userId = LocalWorldUserId();
        if (userId.Length == 0)
        { return; }
        if (WorldController.Instance.IsLocalController)
        {
            breakout.StartNewGame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120L);
            WorldGameSounds.Play(WorldGameSound.Whistle);
            SubmitItemRuntime(breakout, false);
            return;
        }
        SubmitGameInput(breakout, userId, "start", 0.5, 0.5, true, false);
    }

    /// <summary>
    /// Resets directly on the controller, and otherwise sends "reset", which ApplyItemGameInput
    /// handles on the controller.
    /// </summary>
    private void ResetSelectedBreakout()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldBreakoutItemState breakout)
        { return; }
        var userId = LocalWorldUserId();
        if (userId.Length == 0)
        { return; }
        if (WorldController.Instance.IsLocalController)
        {
            breakout.ResetGame();
            SubmitItemRuntime(breakout, false);
        }
        else
        { SubmitGameInput(breakout, userId, "reset", 0.5, 0.5, true, false); }
        RefreshItemInteractionOverlay();
    }
}
