/*
 * Renders each world frame and presents it in the preview canvas, and also drives roulette items,
 * the room menu mirror and the broadcast panel and scene switcher windows. A frame moves in a
 * fixed order: base render, post-process, transition compose, Spout send, then one of three
 * preview paths chosen by output view, zoom and content outside the stage. Before each phase a
 * crash-recorder stage is set. Roulette spins and resets are applied here only when this instance
 * is the local controller; other instances send them as game input, which the controller applies
 * through ApplyRouletteGameInput and then publishes as item runtime state. Each panel window is
 * kept in a field as a single instance, and that field is cleared when the window closes.
 */
namespace PribeZa;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

/// <summary>World synchronization window controller.</summary>
public sealed partial class LSSS_World : Window
{
    /// <summary>
    /// Per-frame draw handler for the preview canvas. It leaves latestBaseSceneTarget,
    /// latestProgramSceneTarget and latestProgramSceneViewTransformed holding this frame's results.
    /// </summary>
    private void DrawScene(CanvasControl sender, CanvasDrawEventArgs args)
    {
        // One timestamp is read per frame, so every renderer call and the Spout send animate to
        // the same instant.
        long now = Environment.TickCount64;
        WorldViewState view = EffectiveViewState;
        // The output view is enabled only when view reflection is on and the current view is not
        // the identity for the stage. Otherwise None is used, and the full stage is rendered to
        // the output.
        WorldOutputView outputView = IsViewReflectedToOutput && !view.IsIdentityFor(StageCanvas)
            ? WorldOutputView.From(view, CurrentViewSettings(), ViewBounds)
            : WorldOutputView.None;
        CanvasRenderTarget baseScene = renderer.Render(
            sender.Device,
            scene,
            assets,
            emotes,
            itemBurstParticles,
            voiceEffects,
            pinnedEmotes,
            now,
            outputView);
        // Stage markers record which phase was running if a crash follows, so each phase sets its
        // marker before it starts.
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldPostProcess);
        CanvasRenderTarget processedScene = postProcessRenderer.Render(
            sender.Device,
            baseScene,
            scene.Settings.PostProcess.ActiveSet.Settings,
            postProcessBypass);
        // A post-process failure is taken and logged after the fact, and the frame still goes on
        // using whatever target Render returned.
        if (postProcessRenderer.TryTakeFailure(out Exception? postProcessFailure))
            RecordWorldException("シーン効果", postProcessFailure!);
        // This field is given the post-processed target, not baseScene.
        latestBaseSceneTarget = processedScene;
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldCompose);
        CanvasRenderTarget programScene = sceneTransitionCompositor.Compose(sender.Device, processedScene);
        latestProgramSceneTarget = programScene;
        // Records whether the program target already has the view transform baked in, so other
        // consumers can tell a cropped output from a full stage.
        latestProgramSceneViewTransformed = outputView.Enabled;
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldSpout);
        // The frame is sent before any preview branch, so an unusable canvas size that returns
        // early never stops the output.
        SendSpoutFrame(programScene, now);
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldPresent);

        // `outputView.Enabled` — 現在ビューではなく確定済みの出力ビュー有無で決める。
        if (outputView.Enabled)
        {
            // In this branch the program target already holds the zoomed view. The preview
            // therefore fits it to the canvas using only the stage aspect, with no view crop.
            WorldViewport viewport = WorldViewport.Calculate(sender.ActualWidth, sender.ActualHeight, StageCanvas);
            // A zero-size canvas draws nothing and also skips NoteFirstDeviceFrame, so the
            // first-frame diagnostic waits for a drawable frame.
            if (!viewport.IsUsable) return;
            // The checkerboard is drawn only for a color background with alpha 0. It is drawn
            // before the image so the transparent pixels show it through.
            if (scene.Background.Mode == WorldBackgroundMode.Color && scene.Background.Color.A == 0)
                DrawTransparencyCheckerboard(args.DrawingSession, viewport);
            args.DrawingSession.DrawImage(
                programScene,
                new Rect(viewport.OffsetX, viewport.OffsetY, viewport.DisplayWidth, viewport.DisplayHeight),
                new Rect(0, 0, programScene.SizeInPixels.Width, programScene.SizeInPixels.Height));
            // 出力ビューで窓が総床より大きくなればその外は描かれない。プレビュー上にも
            // どこまでが送出画面かを示す。
            WorldViewport fittedWindow = WorldViewport.Calculate(
                StageCanvas.SceneWidth, StageCanvas.SceneHeight, view, ViewBounds);
            // fittedWindow is computed in stage units, not canvas pixels. When it extends past the
            // stage, the boundary is drawn around the preview's current viewport.
            if (WorldViewZoom.ShowsOutsideStage(fittedWindow, StageCanvas.SceneWidth, StageCanvas.SceneHeight))
                DrawStageBoundary(args.DrawingSession, CurrentViewport());
            NoteFirstDeviceFrame(programScene);
            return;
        }

        // 拡大中は出力写像を現在ビューから決める。
        WorldViewport displayViewport = WorldViewport.Calculate(
            sender.ActualWidth, sender.ActualHeight, view, ViewBounds);
        // As in the output-view branch, an unusable viewport ends the frame with nothing drawn.
        if (!displayViewport.IsUsable) return;

        // Here the output is the full stage while the preview is zoomed or panned, so the preview
        // crops the program target itself.
        if (!view.IsIdentityFor(StageCanvas))
        {
            // The zoomed stage area is tested against the canvas size, so true means part of the
            // canvas lies outside the stage.
            bool showsOutsideStage = WorldViewZoom.ShowsOutsideStage(
                displayViewport,
                sender.ActualWidth,
                sender.ActualHeight);
            // 総床の外に物があるときだけ、ウィンドウ全体を描き直す。
            if (showsOutsideStage && WorldEditCommands.HasContentOutsideStage(scene))
                PresentWindowView(sender, args.DrawingSession, displayViewport, view, baseScene, processedScene, programScene, now);
            else
                PresentZoomed(sender, args.DrawingSession, displayViewport, view, baseScene, processedScene, programScene, now);
            // The boundary is drawn after either presenter so it overlays the scene.
            if (showsOutsideStage)
                DrawStageBoundary(args.DrawingSession, displayViewport);
            // Input hints are drawn only in this path and the identity path below; the output-view
            // path leaves them out.
            DrawSpoutInputHints(args.DrawingSession, displayViewport);
            DrawBrowserHints(args.DrawingSession, displayViewport);
            NoteFirstDeviceFrame(programScene);
            return;
        }

        // Identity view: the whole program target is scaled into the letterboxed stage viewport.
        Rect destination = new(
            displayViewport.OffsetX,
            displayViewport.OffsetY,
            displayViewport.DisplayWidth,
            displayViewport.DisplayHeight);
        if (scene.Background.Mode == WorldBackgroundMode.Color && scene.Background.Color.A == 0)
            DrawTransparencyCheckerboard(args.DrawingSession, displayViewport);
        Rect source = new(
            0,
            0,
            programScene.SizeInPixels.Width,
            programScene.SizeInPixels.Height);
        args.DrawingSession.DrawImage(programScene, destination, source);
        DrawSpoutInputHints(args.DrawingSession, displayViewport);
        DrawBrowserHints(args.DrawingSession, displayViewport);
        NoteFirstDeviceFrame(programScene);
    }

    /// <summary>Draws the whole zoomed scene again into the current window.</summary>
    /// <remarks>
    /// Drawing into a window-sized output texture keeps window-space content crisp,
    /// while post-processed or composed output is still blitted over it.
    /// </remarks>
    private void PresentWindowView(
        CanvasControl sender,
        CanvasDrawingSession drawing,
        WorldViewport viewport,
        WorldViewState view,
        CanvasRenderTarget baseTarget,
        CanvasRenderTarget processedTarget,
        CanvasRenderTarget target,
        long now)
    {
        double width = sender.ActualWidth;
        double height = sender.ActualHeight;
        // Maps the view onto the window's pixel size. If this yields a disabled view, the method
        // returns before drawing anything, leaving that part of the canvas as it was cleared.
        WorldOutputView outputView = WorldOutputView.ForWindow(
            view,
            width,
            height,
            CurrentViewSettings(),
            ViewBounds);
        if (!outputView.Enabled) return;

        if (scene.Background.Mode == WorldBackgroundMode.Color && scene.Background.Color.A == 0)
            DrawTransparencyCheckerboard(drawing, viewport);
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDraw);
        // The scene is rendered again at window size and DPI, so content outside the stage and
        // window-space detail come out at native resolution instead of being upscaled.
        CanvasRenderTarget outputScene = renderer.RenderWindowView(
            sender.Device,
            scene,
            assets,
            emotes,
            itemBurstParticles,
            voiceEffects,
            pinnedEmotes,
            now,
            (float)width,
            (float)height,
            sender.Dpi,
            outputView);
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldPresent);
        drawing.DrawImage(outputScene, 0, 0);
        // Reference inequality means post-process or the compositor produced a new target, and the
        // window render lacks those effects. The program target's visible stage area is then
        // stretched over the whole window, on top of the window render.
        if (!ReferenceEquals(processedTarget, baseTarget) || !ReferenceEquals(target, processedTarget))
        {
            WorldClientRect source = WorldViewZoom.StageRect(viewport);
            WorldClientRect destination = new(0, 0, width, height);
            WorldViewPresenter.Blit(drawing, target, source, destination);
        }
    }

    /// <summary>Draws the scene margin when the zoom crop reaches beyond it.</summary>
    private static void DrawStageBoundary(CanvasDrawingSession drawing, WorldViewport viewport)
    {
        if (!viewport.IsUsable) return;
        // The rectangle is inflated by half a pixel on each side, so the 1-pixel stroke lies just
        // outside the displayed stage edge and does not cover scene pixels.
        drawing.DrawRectangle(
            new Rect(
                viewport.OffsetX - 0.5,
                viewport.OffsetY - 0.5,
                viewport.DisplayWidth + 1,
                viewport.DisplayHeight + 1),
            Color.FromArgb(112, 159, 180, 208),
            1.0f);
    }

    /// <summary>
    /// Records one diagnostic for the first presented frame after awaitingFirstDeviceFrame is set.
    /// Clearing the flag first keeps it to a single record.
    /// </summary>
    private void NoteFirstDeviceFrame(CanvasRenderTarget target)
    {
        if (!awaitingFirstDeviceFrame) return;
        awaitingFirstDeviceFrame = false;
        RenderDiagnostics.Record(
            "frame-ready",
            $"size={target.SizeInPixels.Width}x{target.SizeInPixels.Height} spout={spoutSender is not null}");
    }

    /// <summary>Draws the visible area of a cached full-scene raster.</summary>
    private void PresentZoomed(
        CanvasControl sender,
        CanvasDrawingSession drawing,
        WorldViewport viewport,
        WorldViewState view,
        CanvasRenderTarget baseTarget,
        CanvasRenderTarget processedTarget,
        CanvasRenderTarget target,
        long now)
    {
        double width = sender.ActualWidth;
        double height = sender.ActualHeight;
        WorldClientRect clientRect = new(0, 0, width, height);
        WorldClientRect sourceRect = WorldViewZoom.StageRect(viewport);

        // A separately zoomed background is used only for an image background whose frame passed
        // through post-process and compose unchanged (same references). Otherwise the effects
        // baked into the target would be lost.
        Microsoft.Graphics.Canvas.CanvasBitmap? bgImg = null;
        WorldClientRect bgRect = default;
        bool showBg = false;
        if (scene.Background.Mode == WorldBackgroundMode.Image && ReferenceEquals(processedTarget, baseTarget)
            && ReferenceEquals(target, processedTarget) && assets.TryGetFirst(scene.Background.AssetKey, out var firstBg))
        {
            bgRect = WorldViewZoom.BackgroundRect(width, height, view, CurrentViewSettings(), ViewBounds);
            // An empty background rect, or a background that the stage crop already covers
            // correctly, falls through to the plain blit below.
            showBg = !bgRect.IsEmpty
                && WorldViewZoom.NeedsSeparateBackground(viewport, bgRect, WorldViewZoom.OutputBackgroundZoom(scene.Settings));
            bgImg = firstBg;
        }
        if (showBg && bgImg is not null)
        {
            CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDraw);
            // The foreground is rendered without the background, so DrawLayered can place the
            // background image at its own zoom beneath it.
            CanvasRenderTarget foreground = renderer.RenderForeground(
                sender.Device,
                scene,
                assets,
                emotes,
                itemBurstParticles,
                voiceEffects,
                pinnedEmotes,
                now);
            CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldPresent);
            WorldColor backgroundColor = scene.Background.Color;
            WorldViewPresenter.DrawLayered(
                drawing,
                viewport,
                width,
                height,
                bgRect,
                Color.FromArgb(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B),
                bgImg,
                foreground,
                view.Zoom < 1);
            return;
        }

        if (scene.Background.Mode == WorldBackgroundMode.Color && scene.Background.Color.A == 0)
            DrawTransparencyCheckerboard(drawing, viewport);
        // Crops the viewport's stage area from the full-stage target and stretches it over the
        // whole canvas.
        WorldViewPresenter.Blit(drawing, target, sourceRect, clientRect);
    }

    /// <summary>
    /// Covers transparent background pixels with a checkerboard.
    /// </summary>
    private void DrawTransparencyCheckerboard(CanvasDrawingSession drawing, WorldViewport viewport)
    {
        CanvasImageBrush brush = EnsureTransparencyCheckerboard(drawing.Device);
        // The tile is 2x2 pixels, so scaling the brush by the cell size makes each tile pixel one
        // checker cell. For example, a world cell of 8 at viewport scale 0.5 gives 4-pixel cells.
        float cellSize = (float)(CheckerCellWorld * viewport.Scale);
        // Translating to the viewport origin anchors the pattern to the stage corner, so cells
        // stay aligned as the viewport moves.
        brush.Transform = Matrix3x2.CreateScale(cellSize)
            * Matrix3x2.CreateTranslation((float)viewport.OffsetX, (float)viewport.OffsetY);
        drawing.FillRectangle(
            new Rect(
                viewport.OffsetX,
                viewport.OffsetY,
                viewport.DisplayWidth,
                viewport.DisplayHeight),
            brush);
    }

    /// <summary>
    /// The brush is cached per device and rebuilt whenever a different device is passed, such as
    /// after device loss, because resources of one device can't be used on another.
    /// </summary>
    private CanvasImageBrush EnsureTransparencyCheckerboard(CanvasDevice device)
    {
        if (checkerBrush is not null && ReferenceEquals(checkerDevice, device))
            return checkerBrush;

        ReleaseTransparencyCheckerboard();
        Color darkCell = Color.FromArgb(255, 0x44, 0x44, 0x44);
        Color lightCell = Color.FromArgb(255, 0x66, 0x66, 0x66);
        // Dark and light cells sit on the diagonals. Wrap repeats the tile across any rectangle,
        // and nearest-neighbour sampling keeps cell edges hard when the tile is scaled up.
        checkerTile = CanvasBitmap.CreateFromColors(
            device,
            [darkCell, lightCell, lightCell, darkCell],
            2,
            2);
        checkerBrush = new CanvasImageBrush(device, checkerTile)
        {
            ExtendX = CanvasEdgeBehavior.Wrap,
            ExtendY = CanvasEdgeBehavior.Wrap,
            Interpolation = CanvasImageInterpolation.NearestNeighbor
        };
        checkerDevice = device;
        return checkerBrush;
    }

    /// <summary>
    /// Nulling the fields after disposal makes the next EnsureTransparencyCheckerboard call build a
    /// fresh brush.
    /// </summary>
    private void ReleaseTransparencyCheckerboard()
    {
        checkerBrush?.Dispose();
        checkerTile?.Dispose();
        checkerBrush = null;
        checkerTile = null;
        checkerDevice = null;
    }

    /// <summary>Menu mirror using the live room action list as the single source.</summary>
    private IReadOnlyList<MenuAction> BuildRoomMenuMirror()
    {
        // Without an open room page, the menu shows a single disabled entry instead of actions.
        if (App.MainWindow?.CurrentPage is not LSSS_Room room)
        {
            return new List<MenuAction>
            {
                new("ルーム画面が開いていません", false)
            };
        }
        // Every mirrored action is routed through PostRoomMenuAction, so it runs later on the UI
        // queue rather than inside the menu handler. Build failures go to the crash report.
        var items = RoomMenuMirror.Build(
            room.BuildMenuSections(),
            action => PostRoomMenuAction(action),
            (title, ex) => CrashReport.Write("LSSS_World.RoomMenuMirror", ex, title),
            BringRoomWindowFront);
        // The settings entry is appended after the mirrored sections and goes through the same
        // queued path.
        items.Add(new MenuAction("設定...", true, () => PostRoomMenuAction(OpenAppSettingsFromMenu), true));
        return items;
    }

    private static void OpenAppSettingsFromMenu()
    {
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
            room.OpenSettingWindow();
    }

    private static void BringRoomWindowFront()
    {
        string result = MainWindowForeground.BringToFront();
        AppLog.Info("World", $"room menu: bring room window to front ({result})");
    }

    private void PostRoomMenuAction(Action action)
    {
        // Enqueuing runs the action after the current menu handling returns. Arm is called before
        // each action, and any exception is written to the crash report instead of escaping the
        // queue callback.
        uiQueue.TryEnqueue(() =>
        {
            RoomMenuDialogFront.Arm();
            try { action(); }
            catch (Exception ex) { CrashReport.Write("LSSS_World.RoomMenuAction", ex, null); }
        });
    }

    /// <summary>Starts the selected roulette through the SyncueSong-owned world scene.</summary>
    private void SpinSelectedRoulette()
    {
        // Does nothing unless the selection is an item that resolves to a roulette in the scene.
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldRouletteItemState roulette)
        {
            return;
        }
        SpinRoulette(roulette);
    }

    /// <summary>Starts a roulette spin when the item is idle.</summary>
    private void SpinRoulette(WorldRouletteItemState roulette)
    {
        // The roulette clock is used so spin state is checked against the same timeline the item
        // stores.
        long now = WorldRouletteItemState.Clock();
        // A spin request during a spin is ignored here, before any input is sent.
        if (roulette.IsSpinning(now)) return;
        // The controller applies the spin itself; other surfaces send it as a game input.
        if (WorldController.Instance.IsLocalController)
        {
            SpinRouletteAsController(roulette, now);
            return;
        }
        string userId = LocalWorldUserId();
        // Without a local user id nothing is submitted, so the request is silently dropped.
        if (userId.Length == 0) return;
        // The fixed centre coordinates carry no position meaning for a spin; the operation name
        // "spin" is what the controller reads.
        SubmitGameInput(roulette, userId, "spin", 0.5, 0.5, true);
    }

    /// <summary>Applies an authorized spin and publishes it without waiting for the server relay.</summary>
    private void SpinRouletteAsController(WorldRouletteItemState roulette, long now)
    {
        // Checked again because received game inputs reach this method directly through
        // ApplyRouletteGameInput, without passing SpinRoulette's check.
        if (roulette.IsSpinning(now)) return;
        // For member or viewer label modes, the labels are refreshed right before the spin so the
        // wheel shows current names. Other modes keep their existing labels.
        List<string>? memberNames = roulette.LabelMode switch
        {
            WorldRouletteLabelMode.Members => RouletteMemberNames(),
            WorldRouletteLabelMode.Viewers => RouletteViewerNames(),
            _ => null
        };
        // Configuration is published and mirrored only when SetMemberLabels returns true;
        // otherwise the spin goes ahead with the existing labels.
        if (memberNames is not null && roulette.SetMemberLabels(memberNames))
        {
            SubmitItemConfigure(roulette);
            NotifyOwnRouletteChange(roulette);
        }
        // If Spin returns false, no runtime state is published.
        if (!roulette.Spin(Random.Shared, now))
        {
            return;
        }
        // The detailed message is intentionally sent even when the item is hidden.
        SubmitItemRuntime(roulette);
    }

    /// <summary>Clears the previous roulette result and returns the item to idle.</summary>
    private void ResetSelectedRoulette()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldRouletteItemState roulette)
        {
            return;
        }
        // Same selection rule as SpinSelectedRoulette: anything but a roulette item is a no-op.
        ResetRoulette(roulette);
    }

    private void ResetRoulette(WorldRouletteItemState roulette)
    {
        long now = WorldRouletteItemState.Clock();
        // A roulette that has never spun has nothing to reset, and a reset during a spin is
        // refused.
        if (!roulette.HasSpun || roulette.IsSpinning(now)) return;
        if (WorldController.Instance.IsLocalController)
        {
            ResetRouletteAsController(roulette, now);
            return;
        }
        string userId = LocalWorldUserId();
        if (userId.Length == 0) return;
        // Sent as a "reset" game input that the controller handles in ApplyRouletteGameInput.
        SubmitGameInput(roulette, userId, "reset", 0.5, 0.5, true);
    }

    /// <summary>Applies a controller-authorized reset, then publishes the resulting state.</summary>
    private void ResetRouletteAsController(WorldRouletteItemState roulette, long now)
    {
        // If ClearResult reports no change, no sound plays and nothing is published.
        if (!roulette.ClearResult(now)) return;
        if (scene.IsEffectivelyVisible(roulette)) WorldGameSounds.Play(WorldGameSound.Click);
        SubmitItemRuntime(roulette);
    }

    /// <summary>Online members in deterministic roulette label order.</summary>
    private List<string> RouletteMemberNames() =>
        WorldRouletteItemState.OrderMemberNames(scene.Avatars.Select(avatar => (avatar.UserId, avatar.Name)));

    /// <summary>YouTube commenters for the selected roulette label mode.</summary>
    private List<string> RouletteViewerNames() =>
        WorldYouTubeCommentersLayout.RouletteNames(
            YouTubeCommentersSnapshot().Commenters,
            WorldRouletteItemState.MaxCells,
            Random.Shared);

    /// <summary>Mirrors a roulette setting change on the original surface.</summary>
    private void NotifyOwnRouletteChange(WorldRouletteItemState roulette)
    {
        NotifyItemSettingsChangedOutside(roulette);
    }

    /// <summary>Controller-side application of a received roulette game input.</summary>
    private void ApplyRouletteGameInput(WorldRouletteItemState roulette, WorldSyncOperation operation)
    {
        // Non-controllers ignore received inputs. The operation kind travels in DisplayName, and
        // values other than "spin" and "reset" are ignored.
        if (!WorldController.Instance.IsLocalController) return;
        if (operation.DisplayName == "spin")
            SpinRouletteAsController(roulette, WorldRouletteItemState.Clock());
        else if (operation.DisplayName == "reset")
            ResetRouletteAsController(roulette, WorldRouletteItemState.Clock());
    }

    /// <summary>Advances every running roulette and emits tick/fanfare cues once.</summary>
    private void TickRoulettes()
    {
        // The clock is read lazily, once per pass and only if some roulette has spun, and then
        // shared by every item in the pass.
        long now = 0L;
        // Decision and cues are the controller's alone: the rotation reaches other surfaces as the
        // item's runtime state.
        bool controllerView = WorldController.Instance.IsLocalController;
        foreach (WorldItemState item in scene.Items)
        {
            // Roulettes that have never spun have no motion or cues to advance.
            if (item is not WorldRouletteItemState roulette || !roulette.HasSpun) continue;
            if (now == 0L) now = WorldRouletteItemState.Clock();
            // A result no longer matches the board once its cells changed, so the controller clears it.
            if (controllerView && roulette.CellsChangedSinceResult())
            {
                // Runtime state is published only when the clear actually happened. The item then
                // skips cue handling for this pass.
                if (roulette.ClearResult(now, true)) SubmitItemRuntime(roulette);
                continue;
            }
            // AdvanceSound runs on every instance, so each one consumes its cues. Only the
            // controller goes on to play them.
            WorldRouletteCue cue = roulette.AdvanceSound(now);
            if (cue == WorldRouletteCue.None) continue;
            if (!controllerView || !scene.IsEffectivelyVisible(roulette)) continue;
            // The cue is a flag set, so a start, a tick and a fanfare can all play in the same
            // pass.
            if ((cue & WorldRouletteCue.Start) != 0) WorldGameSounds.Play(WorldGameSound.Start);
            if ((cue & WorldRouletteCue.Tick) != 0) WorldGameSounds.Play(WorldGameSound.RouletteTick);
            if ((cue & WorldRouletteCue.Fanfare) != 0) WorldGameSounds.Play(WorldGameSound.Fanfare);
        }
    }

    /// <summary>Runs one roulette operation against the live scene and reports the counters.</summary>
    internal object RouletteForTest(string itemId, string op)
    {
        // Throws for an unknown item id and, below, for an unknown op. "status" reports the
        // counters without acting.
        if (scene.Items.Find(x => x.ItemId == itemId) is not WorldRouletteItemState roulette)
            throw new InvalidOperationException($"roulette item '{itemId}' not found.");
        switch (op)
        {
            case "spin": SpinRoulette(roulette); break;
            case "reset": ResetRoulette(roulette); break;
            case "status": break;
            default: throw new ArgumentException($"unknown roulette op '{op}'.");
        }
        // The time is read after the operation, so the report shows the state the operation
        // produced. Fields that need a spin fall back to -1 or 0 when the roulette has never spun.
        long unixNowMs = WorldRouletteItemState.Clock();
        return new
        {
            op,
            authoritative = WorldController.Instance.IsLocalController,
            sequence = roulette.Sequence,
            cleared = roulette.IsCleared,
            spinning = roulette.IsSpinning(unixNowMs),
            elapsedMs = roulette.HasSpun ? roulette.ElapsedMs(unixNowMs) : -1L,
            spinStartLocalMs = roulette.SpinStartLocalMs,
            localNowMs = unixNowMs,
            cells = roulette.Cells,
            result = roulette.Result,
            resultLabel = roulette.ResultLabel(unixNowMs),
            angleDegrees = Math.Round(WorldRouletteMotion.Normalize(roulette.AngleAt(unixNowMs)), 3),
            indexUnderNeedle = roulette.IndexUnderNeedle(unixNowMs),
            ticksScheduled = roulette.HasSpun ? roulette.TickTimesMs().Count : 0
        };
    }

    /// <summary>Status line shown while pointing at a roulette.</summary>
    private static string RouletteHoverStatus(WorldRouletteItemState roulette, long unixNowMs)
    {
        const string prefix = "ルーレット（";
        const string unit = "マス）";
        string head = prefix + roulette.Cells + unit;
        // While spinning, the spinning text takes precedence. After that, a result label shows the
        // winning cell; with no label, a prompt to double-click is shown.
        if (roulette.IsSpinning(unixNowMs)) return head + "：回っています…";
        string? resultLabel = roulette.ResultLabel(unixNowMs);
        return resultLabel is not null
            ? head + "：当たり「" + resultLabel + "」"
            : head + "：ダブルクリックで回す";
    }

    private void OpenBroadcastPanelWindow()
    {
        // Only the local world owner may open the panel.
        if (!WorldController.Instance.IsLocalWorldOwner)
        {
            return;
        }
        // An existing panel is brought forward and refreshed instead of opening a second one.
        if (broadcastPanelWindow is not null)
        {
            broadcastPanelWindow.Activate();
            TaskExtensions.Forget(broadcastPanelWindow.RefreshAsync(), "LSSS_World.broadcastPanelWindow.Refresh");
            return;
        }
        var window = new WorldBroadcastPanelWindow(
            () => WorldApi.ListWorldsAsync(lifetime.Token),
            (summary, options) => SwitchToCloudSceneAsync(summary.Id, options, requestChange: true),
            LoadSceneThumbnailAsync,
            () => worldId,
            () => AppSetting.Instance.worldClientSetting.sceneOrder,
            ToggleBroadcastMode,
            isBroadcastMode,
            LoadSceneSwitchOptions(),
            SaveSceneSwitchOptions,
            () => scene.Settings.PostProcess.Copy(),
            () => postProcessBypass,
            SubmitPostProcessUpsert,
            SubmitPostProcessRemove,
            SubmitPostProcessReorder,
            SubmitPostProcessActivate,
            SubmitPostProcessBypass);
        // The field is cleared only if it still refers to this window, so an older window closing
        // late can't drop a newer one.
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(broadcastPanelWindow, window))
                broadcastPanelWindow = null;
        });
        broadcastPanelWindow = window;
        window.Activate();
        // The initial refresh is fire-and-forget, so opening the window does not wait for the
        // world list.
        TaskExtensions.Forget(window.RefreshAsync(), "LSSS_World.window.Refresh");
    }

    private void OpenSceneSwitcherWindow()
    {
        // Same owner-only rule and single-instance handling as the broadcast panel.
        if (!WorldController.Instance.IsLocalWorldOwner)
        {
            return;
        }

        if (sceneSwitcherWindow is not null)
        {
            sceneSwitcherWindow.Activate();
            TaskExtensions.Forget(sceneSwitcherWindow.RefreshAsync(), "LSSS_World.sceneSwitcherWindow.Refresh");
            return;
        }

        var window = new WorldSceneSwitcherWindow(
            () => WorldApi.ListWorldsAsync(lifetime.Token),
            (summary, options) => SwitchToCloudSceneAsync(summary.Id, options, requestChange: true),
            LoadSceneThumbnailAsync,
            () => worldId,
            () => AppSetting.Instance.worldClientSetting.sceneOrder,
            SaveSceneOrder);
        // Cleared only when the field still holds this window, for the same reason as the
        // broadcast panel.
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(sceneSwitcherWindow, window))
                sceneSwitcherWindow = null;
        });
        sceneSwitcherWindow = window;
        window.Activate();
        TaskExtensions.Forget(window.RefreshAsync(), "LSSS_World.window.Refresh");
    }

    /// <summary>Reuses the shipped latest-scene thumbnail; old scenes have no persisted thumbnail field.</summary>
    private Task<string?> LoadSceneThumbnailAsync(CloudApiClient.WorldSummary summary)
    {
        // Lookup order is: server thumbnail by hash, then an existing local thumbnail file, then
        // the scene's background file. If the background id or path is missing, the result is
        // null.
        if (!string.IsNullOrWhiteSpace(summary.ThumbnailSha256))
            return WorldCloudAssetStore.GetWorldThumbnailFileAsync(
                WorldApi, summary.Id, summary.ThumbnailSha256, lifetime.Token);
        string? local = WorldCloudAssetStore.ExistingWorldThumbnailPath(summary.Id);
        return local is null
            ? string.IsNullOrWhiteSpace(summary.BackgroundId) || string.IsNullOrWhiteSpace(summary.BackgroundPath)
                ? Task.FromResult<string?>(null)
                : WorldCloudAssetStore.GetBackgroundFileAsync(
                    WorldApi, summary.BackgroundId, summary.BackgroundPath, lifetime.Token)
            : Task.FromResult<string?>(local);
    }

    /// <summary>Persists scene switcher order and refreshes any loaded panel.</summary>
    private void SaveSceneOrder(IReadOnlyList<string> order)
    {
        AppSetting.WorldClientSetting value = AppSetting.Instance.worldClientSetting;
        // Duplicate ids are removed with ordinal comparison, keeping each id's first position in
        // the given order.
        value.sceneOrder = [.. order.Distinct(StringComparer.Ordinal)];
        AppSetting.Instance.Save();
        // Only the broadcast panel is told the new order. The scene switcher, which supplied it,
        // already has it.
        broadcastPanelWindow?.SetSceneOrder(value.sceneOrder);
    }

    /// <summary>Loads scene switch options from persisted settings.</summary>
    private WorldSceneSwitchOptions LoadSceneSwitchOptions()
    {
        AppSetting.WorldClientSetting value = AppSetting.Instance.worldClientSetting;
        // An unrecognised stored transition name falls back to cross-fade.
        WorldVisualTransition transition = WorldVisualTransitions.Parse(value.sceneTransition, WorldVisualTransition.CrossFade);
        // A non-finite stored duration becomes 0.6 seconds. Finite values are clamped to 0.1–5, so
        // for example 12 loads as 5 and 0.02 as 0.1.
        double duration = double.IsFinite(value.sceneTransitionSeconds) ? Math.Clamp(value.sceneTransitionSeconds, 0.1d, 5d) : 0.6d;
        return new WorldSceneSwitchOptions(transition, duration);
    }

    /// <summary>Saves scene switch options to persisted settings.</summary>
    private void SaveSceneSwitchOptions(WorldSceneSwitchOptions options)
    {
        AppSetting.WorldClientSetting value = AppSetting.Instance.worldClientSetting;
        value.sceneTransition = WorldVisualTransitions.StorageName(options.Transition);
        // When the effective duration is zero or less, the requested duration is stored, clamped
        // to the same 0.1–5 range, so the user's choice survives for later loads.
        value.sceneTransitionSeconds = options.EffectiveDurationSeconds <= 0d
            ? Math.Clamp(options.DurationSeconds, 0.1d, 5d)
            : options.EffectiveDurationSeconds;
        AppSetting.Instance.Save();
    }

    private void RefreshBroadcastPanel()
    {
        if (broadcastPanelWindow is not null)
            TaskExtensions.Forget(broadcastPanelWindow.RefreshAsync(), "LSSS_World.broadcastPanelWindow.Refresh");
    }

    private void CloseBroadcastPanelWindow()
    {
        // Exceptions from Close are swallowed, and the field is cleared either way so a later open
        // creates a new window.
        try { broadcastPanelWindow?.Close(); }
        catch { }
        broadcastPanelWindow = null;
    }

    private void CloseSceneSwitcherWindow()
    {
        // Cancelling the compatibility load is preferable to publishing a late switch
        // after the world surface has already disposed its resources.
        CancellationTokenSource? pendingLoad = Interlocked.Exchange(ref sceneSwitchCancellation, null);
        if (pendingLoad is not null)
        {
            // The token may already be disposed by whoever owns the load, so that exception is
            // tolerated.
            try { pendingLoad.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        // Closing the preparation token drops late results.
        CancellationTokenSource? pendingRemotePrepare = Interlocked.Exchange(ref remoteScenePrepareCancellation, null);
        if (pendingRemotePrepare is not null)
        {
            try { pendingRemotePrepare.Cancel(); }
            catch (ObjectDisposedException) { }
            // This token was taken out of the field here, so it is disposed here after cancelling.
            pendingRemotePrepare.Dispose();
        }
        // As with the broadcast panel, Close errors are ignored and the field is always cleared.
        try { sceneSwitcherWindow?.Close(); }
        catch { }
        sceneSwitcherWindow = null;
    }
}
