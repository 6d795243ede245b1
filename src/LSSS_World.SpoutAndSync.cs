/*
 * Handles the world window's sound volume, the Spout input lifecycle and its on-canvas hints, and
 * the full-state sync snapshot. CaptureSyncSnapshot turns the current scene into one array of sync
 * operations per kind. ApplySyncSnapshot rebuilds the scene by passing each operation through
 * ApplySyncOperation with updateActivity false, in a fixed order: background, canvas, song
 * analysis, groups, images, items, avatars, then settings. The Spout hints share the spoutInputs
 * instance, a per-item text cache and lazily created Win2D resources, which DetachSpoutInputs
 * releases.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Stores WorldGameSounds.VolumePercent rather than the raw argument, so the saved setting
    /// matches the value the sound system reports after SetVolumePercent. Changing the volume also
    /// unmutes, in both the sound system and the saved setting.
    /// </summary>
    private void SetWorldSoundVolume(int percent)
    {
        AppSetting.WorldClientSetting world = AppSetting.Instance.worldClientSetting;
        WorldGameSounds.SetVolumePercent(percent);
        world.soundVolume = WorldGameSounds.VolumePercent;
        if (WorldGameSounds.IsMuted)
        {
            WorldGameSounds.SetMuted(false);
            world.soundMuted = false;
        }
    }

    private void CloseSoundVolumePopup()
    {
        // The field is cleared before Close runs, so a second call while the popup is closing
        // finds null and does nothing.
        WorldSoundVolumePopup? popup = soundVolumePopup;
        soundVolumePopup = null;
        popup?.Close();
    }

    private void AttachSpoutInputs()
    {
        // The renderer and WorldSpoutInputs.Current are given the same spoutInputs instance.
        renderer.SpoutInputs = spoutInputs;
        WorldSpoutInputs.Current = spoutInputs;
    }

    private void DetachSpoutInputs()
    {
        // The renderer's reference is dropped before spoutInputs is disposed. The hint resources
        // are set to null so the ??= assignments in DrawSpoutInputHints create new ones on the
        // next draw.
        renderer.SpoutInputs = null;
        spoutInputs.Dispose();
        spoutInputHintFormat?.Dispose();
        spoutInputHintStroke?.Dispose();
        spoutInputHintFormat = null;
        spoutInputHintStroke = null;
    }

    private void NoteOwnSpoutOutputName(string name) => spoutInputs.OwnOutputName = name;

    /// <summary>
    /// For each visible Spout input item whose status is not Receiving, draws a translucent dashed
    /// box with a two-line status caption. Nothing is drawn in broadcast mode or when the viewport
    /// is unusable.
    /// </summary>
    private void DrawSpoutInputHints(Microsoft.Graphics.Canvas.CanvasDrawingSession drawing, WorldViewport viewport)
    {
        if (isBroadcastMode || !viewport.IsUsable)
        {
            return;
        }
        // Maps scene units to display pixels. For example, a 960-pixel-wide display of a 1920-wide
        // scene gives 0.5, so an item at X=400 is drawn at OffsetX+200.
        double scale = viewport.DisplayWidth / StageCanvas.SceneWidth;
        foreach (WorldItemState entry in scene.Items)
        {
            if (entry is not WorldSpoutInputItemState item || !item.IsVisible)
            {
                continue;
            }
            WorldSpoutInputStatus status = spoutInputs.StatusOf(item.ItemId);
            if (status.State == WorldSpoutInputState.Receiving)
            {
                continue;
            }
            // The caption is cached per ItemId and rebuilt only when the stored status differs
            // from the current one. The Unknown state gets a fixed searching message; every other
            // state uses status.Describe().
            if (!spoutInputHintTexts.TryGetValue(item.ItemId, out var entryText) || entryText.Status != status)
            {
                string main = status.State == WorldSpoutInputState.Unknown
                    ? "Spout を探しています"
                    : status.Describe();
                entryText = (status, $"Spout 取り込み\n{main}");
                spoutInputHintTexts[item.ItemId] = entryText;
            }
            // Math.Max(1, ...) keeps the box at least one pixel wide and high, so very small items
            // still show a hint.
            var rect = new Windows.Foundation.Rect(
                viewport.OffsetX + item.X * scale,
                viewport.OffsetY + item.Y * scale,
                Math.Max(1, item.Width * scale),
                Math.Max(1, item.Height * scale));
            // The stroke style and text format are created once and reused on later frames until
            // DetachSpoutInputs disposes them.
            spoutInputHintStroke ??= new Microsoft.Graphics.Canvas.Geometry.CanvasStrokeStyle
            {
                DashStyle = Microsoft.Graphics.Canvas.Geometry.CanvasDashStyle.Dash
            };
            spoutInputHintFormat ??= new Microsoft.Graphics.Canvas.Text.CanvasTextFormat
            {
                FontFamily = "Yu Gothic UI",
                FontSize = 14,
                HorizontalAlignment = Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Center,
                VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center,
                WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap
            };
            drawing.FillRectangle(rect, Windows.UI.Color.FromArgb(120, 16, 20, 28));
            drawing.DrawRectangle(rect, Windows.UI.Color.FromArgb(192, 159, 180, 208), 1.5f, spoutInputHintStroke);
            drawing.DrawText(
                entryText.Hint,
                rect,
                Windows.UI.Color.FromArgb(224, 232, 236, 244),
                spoutInputHintFormat);
        }
    }

    /// <summary>
    /// Images with a blank AssetId are left out. The avatar array holds a transform for every
    /// avatar first, then groove operations only for avatars with a non-default MotionStyle, then
    /// visibility operations only for hidden avatars. Groups are ordered by SortOrder. The
    /// post-process settings are copied, so later edits to the scene do not change the snapshot.
    /// </summary>
    internal WorldSyncSnapshot CaptureSyncSnapshot()
    {
        WorldSyncOperation[] objects = scene.Images
            .Where(x => !string.IsNullOrWhiteSpace(x.AssetId))
            .Select(BuildImageAddOperation)
            .ToArray();
        WorldSyncOperation[] avatars = scene.Avatars
            .Select(x => new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.AvatarTransform,
                TargetUserId = x.UserId,
                X = x.X,
                Y = x.Y,
                Width = x.Width,
                Height = x.Height
            })
            .Concat(scene.Avatars
                .Where(x => !x.MotionStyle.IsDefault)
                .Select(x => WorldAvatarGrooveWire.Operation(x.UserId, x.MotionStyle)))
            .Concat(scene.Avatars
                .Where(x => !x.IsVisible)
                .Select(x => new WorldSyncOperation
                {
                    Kind = WorldSyncOperationKind.AvatarVisibility,
                    TargetUserId = x.UserId,
                    IsVisible = false
                }))
            .ToArray();
        WorldSyncOperation[] items = scene.Items.Select(BuildItemAddOperation).ToArray();
        WorldSyncOperation[] groups = scene.Groups
            .OrderBy(x => x.SortOrder)
            .Select(BuildGroupOperation)
            .ToArray();
        return new WorldSyncSnapshot
        {
            WorldId = worldId,
            WorldName = worldName,
            Revision = WorldController.Instance.SyncRevision,
            Background = BuildBackgroundOperation(),
            Settings = BuildSettingsOperation(),
            Objects = objects,
            Avatars = avatars,
            Items = items,
            Groups = groups,
            SongAnalysis = WorldSongAnalysisRules.ForSnapshot(
                BuildSongAnalysisOperation(),
                BgmPlayer.Instance.IsPlaying,
                songAnalysisSourceUserId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            PostProcess = scene.Settings.PostProcess.Copy(),
            PostProcessBypass = postProcessBypass
        };
    }

    /// <summary>
    /// Replaces the whole scene from the snapshot. The order matters: groups are rebuilt before
    /// images and items, images and items are applied in ZIndex order, and the stacked order is
    /// normalized only after both are loaded. Settings are applied last. The undo history is reset
    /// so that undo cannot step back into the previous world.
    /// </summary>
    internal void ApplySyncSnapshot(WorldSyncSnapshot snapshot)
    {
        nudgeBurst.Cancel();
        ApplyBroadcastModeState(false);
        worldId = snapshot.WorldId;
        worldName = snapshot.WorldName;
        decidedAvatarRects.Clear();
        // A snapshot without post-process settings falls back to the library default. A copy is
        // stored either way.
        scene.Settings.PostProcess = (snapshot.PostProcess ?? WorldScenePostProcessLibrary.CreateDefault()).Copy();
        postProcessBypass = snapshot.PostProcessBypass;
        ApplySyncOperation(snapshot.Background, updateActivity: false);
        WorldCanvasSize snapshotCanvas = WorldSyncCanvasSettings.ReadCanvas(snapshot.Settings, StageCanvas);
        // OnCanvasChanged runs only when the snapshot's canvas differs from the current
        // StageCanvas.
        if (snapshotCanvas != StageCanvas)
        {
            scene.Settings.Canvas = snapshotCanvas;
            OnCanvasChanged();
        }
        if (snapshot.SongAnalysis is not null)
        {
            ApplySyncOperation(snapshot.SongAnalysis, updateActivity: false);
        }
        scene.Groups.Clear();
        foreach (WorldSyncOperation operation in snapshot.Groups.OrderBy(x => x.SortOrder))
        {
            ApplySyncOperation(operation, updateActivity: false);
        }
        scene.Images.Clear();
        scene.InvalidateStacked();
        foreach (WorldSyncOperation operation in snapshot.Objects.OrderBy(x => x.ZIndex))
        {
            ApplySyncOperation(operation, updateActivity: false);
        }
        scene.Items.Clear();
        scene.MouseCursors.Clear();
        foreach (WorldSyncOperation operation in snapshot.Items.OrderBy(x => x.ZIndex))
        {
            ApplySyncOperation(operation, updateActivity: false);
        }
        scene.NormalizeStackedOrder();
        foreach (WorldSyncOperation operation in snapshot.Avatars)
        {
            // Remembers the snapshot rectangle only for an avatar not yet in the scene, and only
            // if its transform passes protocol validation.
            if (operation.Kind == WorldSyncOperationKind.AvatarTransform &&
                scene.Avatars.All(x => x.UserId != operation.TargetUserId) &&
                WorldSyncProtocol.ValidateOperation(operation))
            {
                RememberDecidedAvatarRect(operation.TargetUserId, new WorldRect(operation.X, operation.Y, operation.Width, operation.Height));
            }
            ApplySyncOperation(operation, updateActivity: false);
        }
        ApplySyncOperation(snapshot.Settings, updateActivity: false);
        selection = WorldObjectRef.None;
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas.Invalidate();
        RefreshImageListWindow();
        RefreshItemListWindow("ApplySyncSnapshot");
        // Item settings windows for items that are no longer in the rebuilt scene are closed.
        CloseItemSettingsWindowsForMissingItems();
        EnsureSceneFontsAvailable();
        // Asset loading starts without being awaited, so the snapshot is applied before the assets
        // finish loading.
        EnsureSceneAssetsAsync().Forget("LSSS_World.EnsureSceneAssets");
        SetWaitingForOwner(false);
        RefreshBroadcastPostProcess();
        ResetUndoHistory();
        AdoptOrPublishOwnMotionAmounts(snapshot);
    }

    /// <summary>
    /// Returns early if the window is already closed. Any exception thrown by Close is swallowed.
    /// </summary>
    internal void CloseFromRoomOwner()
    {
        if (closed)
        {
            return;
        }
        try
        {
            Close();
        }
        catch
        {
        }
    }

    private void SetWaitingForOwner(bool waiting)
    {
        // WaitingForOwnerPanel can be null, so it is checked before use. Hiding the panel leaves
        // cloudStatus unchanged.
        if (WaitingForOwnerPanel is not null)
        {
            WaitingForOwnerPanel.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        }
        if (waiting)
        {
            cloudStatus = "まだワールドがひらかれていません";
            UpdateStatus();
        }
    }

    /// <summary>
    /// Resets to an empty, unselected world: no images, items, groups or cursors, a black color
    /// background, default post-processing and fixed default settings. The broadcast panel is told
    /// about the now-empty world id.
    /// </summary>
    internal void ClearLiveWorld()
    {
        ApplyBroadcastModeState(false);
        worldId = "";
        worldName = "ワールド未選択";
        activationProof = "";
        cloudRevision = 0;
        cloudDirty = false;
        cloudStatus = "ワールド共有は終了しました";
        scene.Images.Clear();
        scene.Items.Clear();
        scene.Groups.Clear();
        scene.MouseCursors.Clear();
        decidedAvatarRects.Clear();
        scene.InvalidateStacked();
        scene.Background.Mode = WorldBackgroundMode.Color;
        scene.Background.Color = WorldColor.Black;
        scene.Background.AssetKey = "";
        scene.Background.BackgroundId = "";
        scene.Background.AssetReference = "";
        scene.Background.DisplayName = "黒";
        scene.Settings.PostProcess = WorldScenePostProcessLibrary.CreateDefault();
        postProcessBypass = false;
        // The canvas is reset to a 1920×1080 landscape size, together with the other literal
        // defaults passed here.
        ApplySettingsState(1920, 1080, 0, true, false, 256, true, false, WorldViewSettings.Default, WorldCanvasSize.Landscape, 1080);
        selection = WorldObjectRef.None;
        RefreshSelectionOverlay();
        UpdateStatus();
        broadcastPanelWindow?.SetCurrentWorld(worldId);
        RefreshBroadcastPostProcess();
        SceneCanvas?.Invalidate();
        RefreshImageListWindow();
        RefreshItemListWindow("ClearLiveWorld");
        CloseItemSettingsWindowsForMissingItems();
        // Clearing the undo history means the removed world cannot be restored through undo.
        ResetUndoHistory();
    }
}
