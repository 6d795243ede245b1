/*
 * Turns actions on the selected world item into state changes and sync operations, keeps the list
 * of open item settings windows in step with a window policy, and draws the layout-assist overlay.
 * For games, the local controller changes the item state, plays the sound and publishes the
 * runtime state itself; any other client sends an input through SubmitGameInput instead. The
 * settings-window methods share the itemSettingsWindows list, and the policy's indexes always
 * refer to that list's current order. The layout overlay is rebuilt from the persisted client
 * settings each time an option changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Window = Microsoft.UI.Xaml.Window;

namespace PribeZa;
public sealed partial class LSSS_World
{
    /// <summary>
    /// Only a tic-tac-toe or Othello item gets the "reset" input; the constant 0.5, 0.5 coordinates
    /// are the same values every non-positional input in this file sends.
    /// </summary>
    void ResetSelectedBoard()
    {
        if (selection.Kind != WorldObjectKind.Item)
            return;
        var item = scene.Items.Find(x => x.ItemId == selection.Id);
        // A null result from Find also returns here, because the negated type pattern matches
        // null.
        if (item is not WorldTicTacToeItemState and not WorldOthelloItemState)
            return;
        var localUserId = LocalWorldUserId();
        // An empty local user id means nothing is sent at all.
        if (localUserId.Length == 0)
            return;
        SubmitBoardInput(item, "reset", 0.5, 0.5, localUserId);
    }

    void UndoSelectedOthello()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldOthelloItemState othello)
            return;
        var localUserId = LocalWorldUserId();
        if (localUserId.Length == 0)
            return;
        SubmitBoardInput(othello, "undo", 0.5, 0.5, localUserId);
    }

    /// <summary>
    /// Does nothing when the selected pong game is already running, so a second click cannot
    /// restart a live rally.
    /// </summary>
    void StartSelectedPong()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldPongItemState pong
            || pong.IsRunning)
            return;
        var localUserId = LocalWorldUserId();
        if (localUserId.Length == 0)
            return;
        // On the controller the game starts at once and its runtime is published with persist
        // false, so no cloud save is marked; other clients only ask the controller with a "start"
        // input.
        if (WorldController.Instance.IsLocalController)
        {
            // The start time given to the game is the current Unix time in milliseconds plus 120.
            pong.StartNewGame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120);
            WorldGameSounds.Play(WorldGameSound.Whistle);
            SubmitItemRuntime(pong, persist: false);
        }
        else
        {
            SubmitGameInput(pong, localUserId, "start", 0.5, 0.5, active: true);
        }
    }

    void ResetSelectedPong()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldPongItemState pong)
            return;
        var localUserId = LocalWorldUserId();
        if (localUserId.Length == 0)
            return;
        // Uses the same controller-or-input split as StartSelectedPong, but a reset is allowed
        // whether or not the game is running.
        if (WorldController.Instance.IsLocalController)
        {
            pong.ResetGame();
            SubmitItemRuntime(pong, persist: false);
        }
        else
        {
            SubmitGameInput(pong, localUserId, "reset", 0.5, 0.5, active: true);
        }

        // The interaction overlay is refreshed in both branches, even though a non-controller's
        // reset has not been applied yet.
        RefreshItemInteractionOverlay();
    }

    void CheersWithSelectedItem()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldCheersItemState cheers)
            return;
        var localUserId = LocalWorldUserId();
        if (localUserId.Length == 0)
            return;
        // The controller applies the cheers and plays its sound at once, but the "cheers" input
        // below is sent in both cases.
        if (WorldController.Instance.IsLocalController)
        {
            cheers.TriggerCheers(localUserId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            WorldGameSounds.Play(WorldGameSound.Cheers);
        }

        SubmitGameInput(cheers, localUserId, "cheers", 0.5, 0.5, active: true);
    }

    void DrinkSelectedCheers()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldCheersItemState cheers)
            return;
        DrinkCheers(cheers);
    }

    /// <summary>
    /// Shared by DrinkSelectedCheers and any caller that already holds the cheers item. Like
    /// cheers, the input is always submitted and the local state changes only on the controller.
    /// </summary>
    void DrinkCheers(WorldCheersItemState cheers)
    {
        var localUserId = LocalWorldUserId();
        if (localUserId.Length == 0)
            return;
        if (WorldController.Instance.IsLocalController)
        {
            // The gulp sound plays only when Drink reports that it took effect.
            if (cheers.Drink(localUserId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                WorldGameSounds.Play(WorldGameSound.Gulp);
        }

        SubmitGameInput(cheers, localUserId, "drink", 0.5, 0.5, active: true);
        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Plays the completion sound when asked, then, if a completion emote is configured, spawns a
    /// burst of 20 emote particles from the countdown's center.
    /// </summary>
    void TriggerCountdownCompletion(WorldCountdownItemState countdown, bool playSound)
    {
        if (playSound)
        {
            // Any completion sound without a case here maps to null, so no sound plays.
            var soundId = countdown.CompletionSound switch
            {
                WorldCountdownCompletionSound.Alarm1 => WorldGameSound.Alarm1,
                WorldCountdownCompletionSound.Alarm2 => WorldGameSound.Alarm2,
                WorldCountdownCompletionSound.Alarm3 => WorldGameSound.Alarm3,
                WorldCountdownCompletionSound.Explosion => WorldGameSound.Explosion,
                _ => (WorldGameSound?)null,
            };
            if (soundId is { } sound)
                WorldGameSounds.Play(sound);
        }

        // "none" and any id that fails to parse end the method before any particle is made.
        if (countdown.CompletionEmote == "none" ||
            !EmoteCatalog.TryParseStorageId(countdown.CompletionEmote, out var emoteKind))
            return;

        // Loading the emote asset is started without awaiting it, so the particles below are added
        // whether or not the asset has loaded yet.
        EnsureEmoteAssetAsync(emoteKind).Forget("LSSS_World.EnsureEmoteAsset");
        // Seeding from the item id and completion sequence gives the same scatter each time that
        // pair is used.
        var random = new Random(StableParticleSeed(countdown.ItemId, countdown.CompletionSequence));
        var timestamp = Environment.TickCount64;
        var centerX = (float)(countdown.X + countdown.Width * 0.5);
        var centerY = (float)(countdown.Y + countdown.Height * 0.5);
        for (var i = 0; i < 20; i++)
        {
            // Drops the oldest particles first, so the list never grows past
            // MaxWorldItemBurstParticles.
            while (itemBurstParticles.Count >= MaxWorldItemBurstParticles)
                itemBurstParticles.RemoveAt(0);
            // VelocityY falls in -600 to -300 and DurationMs in 2400 to 2899. StartMs is staggered
            // by 14 ms, so the twentieth particle (i = 19) starts 266 ms after the first.
            itemBurstParticles.Add(new WorldItemBurstParticleState
            {
                Kind = emoteKind,
                StartX = centerX + ((float)random.NextDouble() - 0.5f) * (float)countdown.Width * 0.28f,
                StartY = centerY + ((float)random.NextDouble() - 0.5f) * 30,
                VelocityX = ((float)random.NextDouble() - 0.5f) * 560,
                VelocityY = -300 - (float)random.NextDouble() * 300,
                Gravity = 470 + (float)random.NextDouble() * 180,
                RotationDegrees = (float)random.NextDouble() * 360,
                SpinDegreesPerSecond = ((float)random.NextDouble() - 0.5f) * 540,
                Scale = .58f + (float)random.NextDouble() * .4f,
                StartMs = timestamp + i * 14L,
                DurationMs = 2400 + random.Next(0, 500),
            });
        }

        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Applies FNV-1a over the item id's UTF-16 chars, then XORs in sequence times 486187739.
    /// Multiplication binds tighter than ^, and unchecked lets both products wrap.
    /// </summary>
    static int StableParticleSeed(string itemId, int sequence)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var value in itemId)
            {
                hash ^= value;
                hash *= 16777619;
            }

            return hash ^ sequence * 486187739;
        }
    }

    /// <summary>
    /// Each flag is tested on its own, so one step can play several sounds. A step with both
    /// ServeStarted (after a score) and GameOver plays the whistle twice.
    /// </summary>
    static void PlayPongTransition(WorldPongItemState game, WorldPongStepResult result)
    {
        if (result.HasFlag(WorldPongStepResult.PaddleReflected))
            WorldGameSounds.Play(WorldGameSound.Knock4);
        if (result.HasFlag(WorldPongStepResult.Goal))
            WorldGameSounds.Play(WorldGameSound.PongGoal);
        // The serve whistle is skipped while the score is 0-0, so the opening serve stays silent
        // after the start whistle.
        if (result.HasFlag(WorldPongStepResult.ServeStarted) && game.LeftScore + game.RightScore > 0)
            WorldGameSounds.Play(WorldGameSound.Whistle);
        if (result.HasFlag(WorldPongStepResult.GameOver))
            WorldGameSounds.Play(WorldGameSound.Whistle);
    }

    void SubmitBreakoutPreview(WorldBreakoutItemState breakout) => SubmitItemPreview(breakout);

    /// <summary>
    /// Sends runtime state as a preview rather than a committed operation, and never marks the
    /// cloud dirty.
    /// </summary>
    void SubmitItemPreview(WorldItemState item)
    {
        SceneCanvas.Invalidate();
        WorldController.Instance.SubmitPreview(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemRuntime,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            RuntimeStateJson = WorldItemSerializer.SerializeRuntime(item),
        });
    }

    /// <summary>
    /// Commits the item configuration without an editing-mode check and marks the cloud dirty.
    /// </summary>
    void SubmitItemConfigure(WorldItemState item)
    {
        SceneCanvas?.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemConfigure,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item),
        });
        MarkCloudDirty("SubmitItemConfigure");
    }

    /// <summary>
    /// Unlike SubmitItemConfigure, this requires editing mode and does not invalidate the canvas.
    /// </summary>
    void SubmitItemConfiguration(WorldItemState item)
    {
        if (!RequireEditingMode("アイテム設定の変更"))
            return;
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemConfigure,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item),
        });
        MarkCloudDirty("SubmitItemConfiguration");
    }

    /// <summary>
    /// Callers pass persist false for transient game state, which still syncs but skips the
    /// cloud-dirty mark.
    /// </summary>
    void SubmitItemRuntime(WorldItemState item, bool persist = true)
    {
        SceneCanvas.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemRuntime,
            ObjectId = item.ItemId,
            ItemKind = item.Kind,
            RuntimeStateJson = WorldItemSerializer.SerializeRuntime(item),
        });
        if (persist)
            MarkCloudDirty("SubmitItemRuntime");
    }

    /// <summary>
    /// An empty id returns null without searching the list.
    /// </summary>
    WorldItemSettingsWindow? ItemSettingsWindowFor(string itemId) =>
        itemId.Length == 0 ? null : itemSettingsWindows.Find(x => x.ItemId == itemId);

    /// <summary>
    /// The snapshot keeps list order, so the indexes returned by the policy map straight back into
    /// itemSettingsWindows.
    /// </summary>
    List<WorldItemSettingsWindowPolicy.OpenWindow> ItemSettingsWindowStates() =>
        itemSettingsWindows.Select(x => new WorldItemSettingsWindowPolicy.OpenWindow(
            x.ItemId, WindowPin.IsPinned(x))).ToList();

    /// <summary>
    /// Pushes the serialized configuration to the item's open settings window, if any, passing
    /// false as the second argument.
    /// </summary>
    void NotifyItemSettingsChangedOutside(WorldItemState item)
    {
        var configurationJson = WorldItemSerializer.SerializeConfiguration(item);
        ItemSettingsWindowFor(item.ItemId)?.OnConfigurationChanged(configurationJson, false);
    }

    /// <summary>Prepares the showing of an item's settings window.
    ///
    /// When a window for the same item is already open it is raised. Otherwise the windows the
    /// policy names are closed, and the position of the window the policy names is handed out
    /// for the new one.</summary>
    /// <returns>true when an open window for the item has been raised.</returns>
    bool PrepareItemSettingsWindow(string itemId, out Windows.Graphics.PointInt32? placeAt)
    {
        placeAt = null;
        // The plan's indexes are only valid until the list changes, so all of them are resolved
        // before anything is removed.
        var plan = WorldItemSettingsWindowPolicy.PlanOpen(ItemSettingsWindowStates(), itemId);
        if (plan.Existing >= 0)
        {
            itemSettingsWindows[plan.Existing].Activate();
            return true;
        }

        // Resolving the victims to window objects first keeps their indexes from shifting as
        // windows are removed.
        var victims = plan.Close.Select(index => itemSettingsWindows[index]).ToList();
        // The position is read before closing, because the window it comes from may be one of the
        // victims.
        if (plan.PlaceAt >= 0)
        {
            // If the position cannot be read, placeAt stays null and the new window keeps its
            // default position.
            try { placeAt = itemSettingsWindows[plan.PlaceAt].AppWindow.Position; }
            catch (Exception) { placeAt = null; }
        }

        foreach (var window in victims)
        {
            // Removing the window before Close leaves its Closed handler nothing to remove.
            itemSettingsWindows.Remove(window);
            try { window.Close(); } catch { }
        }

        return false;
    }

    /// <summary>
    /// Registers the window in the list and hooks Closed to remove it again, so the list tracks
    /// windows closed by the user.
    /// </summary>
    void ShowItemSettingsWindow(WorldItemSettingsWindow window, Windows.Graphics.PointInt32? placeAt)
    {
        WindowEventHooks.AddClosed(window, (_, _) => itemSettingsWindows.Remove(window));
        itemSettingsWindows.Add(window);

        if (placeAt is { } position)
        {
            // A failed move is logged and the window is still activated where it opened.
            try { window.AppWindow.Move(position); }
            catch (Exception error) { AppLog.Warn("World", "item settings window move failed", error); }
        }

        window.Activate();
    }

    /// <summary>
    /// Closes settings windows whose item is no longer in the scene.
    /// </summary>
    void CloseItemSettingsWindowsForMissingItems()
    {
        var stale = WorldItemSettingsWindowPolicy.Orphaned(
            ItemSettingsWindowStates(), itemId => scene.Items.Exists(x => x.ItemId == itemId));
        if (stale.Count == 0)
            return;
        // ToList fixes the window objects before removal shifts the indexes.
        foreach (var window in stale.Select(index => itemSettingsWindows[index]).ToList())
        {
            itemSettingsWindows.Remove(window);
            // The close is queued on the UI dispatcher instead of being run inline.
            uiQueue.TryEnqueue(() =>
            {
                try { window.Close(); }
                catch { }
            });
        }
    }

    /// <summary>
    /// Copies and clears the list first, so Closed handlers that remove from it do not touch the
    /// list being iterated.
    /// </summary>
    void CloseAllItemSettingsWindows()
    {
        var windows = itemSettingsWindows.ToList();
        itemSettingsWindows.Clear();
        foreach (var window in windows)
        {
            try { window.Close(); }
            catch { }
        }
    }

    internal IReadOnlyList<(string ItemId, bool Pinned)> ItemSettingsWindowsForTest() =>
        itemSettingsWindows.Select(x => (x.ItemId, WindowPin.IsPinned(x))).ToList();

    internal Window? ItemSettingsWindowObjectForTest(string itemId) => ItemSettingsWindowFor(itemId);

    /// <summary>
    /// Returns whether the pinned state actually reads back as requested; false also means no
    /// window is open for the item.
    /// </summary>
    internal bool SetItemSettingsWindowPinnedForTest(string itemId, bool pinned)
    {
        if (ItemSettingsWindowFor(itemId) is not { } window)
            return false;
        WindowPin.SetPinned(window, pinned);
        return WindowPin.IsPinned(window) == pinned;
    }

    AppSetting.WorldClientSetting LayoutSetting => AppSetting.Instance.worldClientSetting;

    bool IsLayoutGridSnapEnabled => LayoutSetting.layoutGridSnap;

    /// <summary>
    /// The stored size is normalized on every read, so callers never see an unnormalized value.
    /// </summary>
    int LayoutGridSize => WorldLayoutRules.NormalizeGridSize(LayoutSetting.layoutGridSize);

    /// <summary>
    /// Each toggle flips one setting and then saves it, which also redraws the overlay.
    /// </summary>
    IReadOnlyList<MenuAction> BuildLayoutAssistMenu()
    {
        var current = LayoutGridSize;
        return
        [
            new MenuAction("グリッドを表示", true, () => SetLayoutOption(setting => setting.layoutGridVisible = !setting.layoutGridVisible), Check: LayoutSetting.layoutGridVisible ? MenuCheck.On : MenuCheck.Off),
            new MenuAction("グリッドに吸着", true, () => SetLayoutOption(setting => setting.layoutGridSnap = !setting.layoutGridSnap), Check: LayoutSetting.layoutGridSnap ? MenuCheck.On : MenuCheck.Off),
            new MenuAction("グリッド間隔", true, Children: BuildLayoutGridSizeMenu(current)),
            new MenuAction("中央ガイドを表示", true, () => SetLayoutOption(setting => setting.layoutCenterGuidesVisible = !setting.layoutCenterGuidesVisible), IsSeparatorBefore: true, Check: LayoutSetting.layoutCenterGuidesVisible ? MenuCheck.On : MenuCheck.Off),
            new MenuAction("セーフエリアを表示", true, () => SetLayoutOption(setting => setting.layoutSafeAreasVisible = !setting.layoutSafeAreasVisible), Check: LayoutSetting.layoutSafeAreasVisible ? MenuCheck.On : MenuCheck.Off),
        ];
    }

    /// <summary>
    /// Marks the current size as the checked radio item; if the normalized current size is not in
    /// LayoutGridSizes, no entry is checked.
    /// </summary>
    IReadOnlyList<MenuAction> BuildLayoutGridSizeMenu(int current)
    {
        var sizes = new List<MenuAction>(LayoutGridSizes.Length);
        foreach (var size in LayoutGridSizes)
        {
            var selected = size;
            sizes.Add(new MenuAction(
                $"{size} px",
                true,
                () => SetLayoutGridSize(selected),
                Check: current == size ? MenuCheck.RadioOn : MenuCheck.RadioOff));
        }

        return sizes;
    }

    void SetLayoutGridSize(int size)
    {
        // The size is normalized before it is stored, so the setting keeps only values that
        // LayoutGridSize would return.
        LayoutSetting.layoutGridSize = WorldLayoutRules.NormalizeGridSize(size);
        SaveLayoutSettings();
    }

    void SetLayoutOption(Action<AppSetting.WorldClientSetting> update)
    {
        update(LayoutSetting);
        SaveLayoutSettings();
    }

    /// <summary>
    /// Saves first, then redraws, so the overlay always reflects the saved settings.
    /// </summary>
    void SaveLayoutSettings()
    {
        AppSetting.Instance.Save();
        RefreshLayoutOverlay();
    }

    /// <summary>
    /// Clears and rebuilds the overlay. With no overlay or canvas, or an unusable viewport, it is
    /// left empty. Grid, center guides and safe areas are added in that order, so later layers draw
    /// on top.
    /// </summary>
    void RefreshLayoutOverlay()
    {
        if (LayoutGuideOverlay == null || SceneCanvas == null)
            return;
        LayoutGuideOverlay.Children.Clear();
        var viewport = CurrentViewport();
        if (!viewport.IsUsable)
            return;
        if (LayoutSetting.layoutGridVisible)
            DrawLayoutGrid(viewport, LayoutGridSize);
        if (LayoutSetting.layoutCenterGuidesVisible)
            DrawCenterGuides(viewport);
        if (LayoutSetting.layoutSafeAreasVisible)
            DrawSafeAreas(viewport);
    }

    /// <summary>
    /// Walks world coordinates in display steps and draws each line across the displayed scene.
    /// Lines whose client position falls more than 1 px outside the canvas are skipped.
    /// </summary>
    void DrawLayoutGrid(WorldViewport viewport, int gridSize)
    {
        var gridBrush = LayoutBrush(0x40, 0x40, 0xC4, 0xFF);
        var left = 0.0;
        var top = 0.0;
        var right = SceneCanvas.ActualWidth;
        var bottom = SceneCanvas.ActualHeight;
        // The step comes from DisplayGridStep using the grid size, the viewport scale and 8, not
        // from the raw grid size.
        var displayStep = WorldLayoutRules.DisplayGridStep(gridSize, viewport.Scale, 8);
        for (var x = 0; x <= StageCanvas.SceneWidth; x += displayStep)
        {
            var p = viewport.WorldToClient(new WorldPoint(x, 0));
            if (p.X < left - 1 || p.X > right + 1)
                continue;
            AddGuideLine(p.X, viewport.OffsetY, p.X, viewport.OffsetY + viewport.DisplayHeight, gridBrush, 1);
        }

        for (var y = 0; y <= StageCanvas.SceneHeight; y += displayStep)
        {
            var p = viewport.WorldToClient(new WorldPoint(0, y));
            if (p.Y < top - 1 || p.Y > bottom + 1)
                continue;
            AddGuideLine(viewport.OffsetX, p.Y, viewport.OffsetX + viewport.DisplayWidth, p.Y, gridBrush, 1);
        }
    }

    /// <summary>
    /// Draws one vertical and one horizontal line through the scene center, each spanning the
    /// displayed area.
    /// </summary>
    void DrawCenterGuides(WorldViewport viewport)
    {
        var guideBrush = LayoutBrush(0xBE, 0xFF, 0xD5, 0x4F);
        var center = viewport.WorldToClient(new WorldPoint(StageCanvas.CenterX, StageCanvas.CenterY));
        AddGuideLine(center.X, viewport.OffsetY, center.X, viewport.OffsetY + viewport.DisplayHeight, guideBrush, 1.5);
        AddGuideLine(viewport.OffsetX, center.Y, viewport.OffsetX + viewport.DisplayWidth, center.Y, guideBrush, 1.5);
    }

    /// <summary>
    /// Draws two insets, at 5% and 10% of the scene size. For a 1920 x 1080 scene the 5% box starts
    /// at world (96, 54) and is 1728 x 972 before scaling.
    /// </summary>
    void DrawSafeAreas(WorldViewport viewport)
    {
        AddSafeArea(viewport, 0.05, "アクションセーフ", LayoutBrush(0xD2, 0xFF, 0xB7, 0x4D));
        AddSafeArea(viewport, 0.10, "タイトルセーフ", LayoutBrush(0xE1, 0xEF, 0x53, 0x50));
        // The stream overlay areas are drawn only when the scene is taller than it is wide.
        if (StageCanvas.SceneHeight > StageCanvas.SceneWidth)
        {
            var overlayBrush = LayoutBrush(150, 120, 200, 255);
            var (commentBounds, buttonBounds) = WorldLayoutRules.VerticalStreamOverlay(StageCanvas);
            AddOverlayArea(viewport, commentBounds, "縦配信: コメント欄などが重なる所", overlayBrush);
            AddOverlayArea(viewport, buttonBounds, "ボタン", overlayBrush);
        }
    }

    /// <summary>
    /// Draws a dashed, lightly filled box over the given world rectangle, scaled by the viewport,
    /// with its label 5 px right and 3 px down from the corner.
    /// </summary>
    void AddOverlayArea(WorldViewport viewport, WorldRect area, string label, Microsoft.UI.Xaml.Media.SolidColorBrush brush)
    {
        var a = viewport.WorldToClient(new WorldPoint(area.X, area.Y));
        var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = area.Width * viewport.Scale,
            Height = area.Height * viewport.Scale,
            Stroke = brush,
            StrokeThickness = 1.5,
            StrokeDashArray = [3, 3],
            Fill = LayoutBrush(28, 120, 200, 255),
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, a.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, a.Y);
        LayoutGuideOverlay!.Children.Add(rect);
        var text = new Microsoft.UI.Xaml.Controls.TextBlock { Text = label, Foreground = brush, FontSize = 11 };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(text, a.X + 5);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(text, a.Y + 3);
        LayoutGuideOverlay.Children.Add(text);
    }

    /// <summary>
    /// The horizontal inset uses the scene width and the vertical inset uses the scene height, so
    /// the box keeps the scene's aspect ratio.
    /// </summary>
    void AddSafeArea(WorldViewport viewport, double insetRatio, string label, Microsoft.UI.Xaml.Media.SolidColorBrush brush)
    {
        var inset = StageCanvas.SceneWidth * insetRatio;
        var insetY = StageCanvas.SceneHeight * insetRatio;
        var origin = viewport.WorldToClient(new WorldPoint(inset, insetY));
        var width = (StageCanvas.SceneWidth - inset * 2) * viewport.Scale;
        var height = (StageCanvas.SceneHeight - insetY * 2) * viewport.Scale;
        var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = width,
            Height = height,
            Stroke = brush,
            StrokeThickness = 1.5,
            StrokeDashArray = [6, 4],
            Fill = null,
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, origin.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, origin.Y);
        LayoutGuideOverlay!.Children.Add(rect);
        var text = new Microsoft.UI.Xaml.Controls.TextBlock { Text = label, Foreground = brush, FontSize = 11 };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(text, origin.X + 5);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(text, origin.Y + 3);
        LayoutGuideOverlay.Children.Add(text);
    }

    void AddGuideLine(double x1, double y1, double x2, double y2, Microsoft.UI.Xaml.Media.SolidColorBrush brush, double thickness)
    {
        var line = new Microsoft.UI.Xaml.Shapes.Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = brush,
            StrokeThickness = thickness,
        };
        LayoutGuideOverlay!.Children.Add(line);
    }

    /// <summary>
    /// The arguments follow ARGB order, so the first byte is the alpha.
    /// </summary>
    static Microsoft.UI.Xaml.Media.SolidColorBrush LayoutBrush(byte alpha, byte red, byte green, byte blue) =>
        new() { Color = Windows.UI.Color.FromArgb(alpha, red, green, blue) };

    /// <summary>
    /// Returns true only outside broadcast mode, for exactly one selected avatar or item that is
    /// not locked. The &amp;&amp; short-circuit means references[0] is only read once the count is
    /// known to be one.
    /// </summary>
    bool CanOpenSelectedTransformWindow()
    {
        var references = SelectedStackedReferences();
        var selectable = !isBroadcastMode
               && references.Count == 1
               && references[0].Kind is WorldObjectKind.Avatar or WorldObjectKind.Item;
        return selectable && !IsLocked(references[0]);
    }
}
