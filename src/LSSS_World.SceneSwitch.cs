using Windows.Foundation;
using System.Threading;

namespace PribeZa;

// The world page's scene switches (its own and a member's side of the owner's), with its point
// mapping and handle hits, error and sync-problem reports, screenshots, cloud backgrounds, snapshot
// size warnings, the in-place text editor and the Google link prompt.
public sealed partial class LSSS_World
{
    /// <summary>A client point (SceneCanvas coordinates) in world units; false outside the shown canvas.</summary>
    private bool TryClientToWorld(Point clientPoint, out WorldPoint world) =>
        CurrentViewport().TryClientToWorld(new WorldPoint(clientPoint.X, clientPoint.Y), out world);

    /// <summary>Like TryClientToWorld, but a point outside the shown canvas is pulled to its nearest edge first.</summary>
    private bool TryClientToWorldClamped(Point clientPoint, out WorldPoint world)
    {
        var viewport = CurrentViewport();
        if (!viewport.IsUsable || !double.IsFinite(clientPoint.X) || !double.IsFinite(clientPoint.Y))
        {
            world = default;
            return false;
        }
        var clamped = new WorldPoint(
            Math.Clamp(clientPoint.X, viewport.OffsetX, viewport.OffsetX + viewport.DisplayWidth),
            Math.Clamp(clientPoint.Y, viewport.OffsetY, viewport.OffsetY + viewport.DisplayHeight));
        return viewport.TryClientToWorld(clamped, out world);
    }

    /// <summary>The resize handle of the selection under the point (11 screen pixels each way), or None.</summary>
    private WorldResizeCorner HitResizeCorner(WorldPoint world)
    {
        if (selection.IsNone || !scene.TryGetRect(selection, out var rect)) return WorldResizeCorner.None;
        var viewport = CurrentViewport();
        double tolerance = viewport.IsUsable ? 11 / viewport.Scale : 11;
        double rotation = scene.RotationOf(selection);
        foreach (var corner in ResizeCorners)
        {
            var point = WorldObjectTransform.Corner(rect, rotation, corner);
            if (Near(world, point.X, point.Y, tolerance)) return corner;
        }
        return WorldResizeCorner.None;
    }

    /// <summary>The rotation handle shows for one selected object that may be rotated now.</summary>
    private bool CanShowRotationHandle() => !selection.IsNone && multiSelection.Count <= 1 && CanRotateSelection();
}

public sealed partial class LSSS_World
{
    /// <summary>A scene switch from a menu, the switcher or the room's selection; requestChange publishes it to the room.</summary>
    private Task SwitchToCloudSceneAsync(string id, WorldSceneSwitchOptions options, bool requestChange) =>
        SwitchWorldSceneAsync(id, requestChange, options);

    /// <summary>Stops a switch that a newer one replaced or that was cancelled.</summary>
    private void ThrowIfSceneSwitchIsStale(int generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (generation != Volatile.Read(ref sceneSwitchGeneration)) throw new OperationCanceledException(token);
    }

    /// <summary>Waits until the shared start time (a Unix time in ms); a time already past returns at once.</summary>
    private static Task DelayUntilUnixTimeAsync(long unixMilliseconds, CancellationToken token)
    {
        long wait = unixMilliseconds - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return wait > 0 ? Task.Delay(TimeSpan.FromMilliseconds(Math.Min(wait, 10_000)), token) : Task.CompletedTask;
    }

    /// <summary>A transition can blend two frames only when both scenes render at the same output size.</summary>
    private bool SameCanvasShape(WorldSettingsState next) =>
        next.OutputPixelSize == scene.Settings.OutputPixelSize;

    /// <summary>The world owner turned down one of our proposed edits: the local preview is put back by the next snapshot.</summary>
    internal void OnProposalRejected(WorldSyncOperationKind kind)
    {
        AppLog.Warn("World", $"proposal rejected: {kind}");
        ShowWorldToast("この操作はワールドのオーナーに受け付けられませんでした", ToastLevel.Warning);
    }

    /// <summary>A sync problem the session reports (a lost fragment, a rejected message) goes to the log and a toast.</summary>
    internal void OnSyncProblem(string message)
    {
        AppLog.Warn("World", "sync problem: " + message);
        ShowWorldToast("ワールドの同期で問題が起きました\n" + message, ToastLevel.Warning);
    }
}

public sealed partial class LSSS_World
{
    /// <summary>Logs a failure of the world page, shows it, and hands the message back to the caller.</summary>
    private string ReportWorldError(string message)
    {
        RecordWorldError("World", message);
        ShowWorldToast(message, ToastLevel.Error);
        return message;
    }

    /// <summary>How an image is named in failure messages.</summary>
    private static string ImageSubject(string name) =>
        string.IsNullOrWhiteSpace(name) ? "画像" : "画像「" + WorldItemRules.DisplayText(name) + "」";

    /// <summary>An image that could not be loaded goes to the world error log; showToast also tells the user.</summary>
    private void ReportImageLoadFailure(string subject, string path, string reason, bool showToast)
    {
        RecordWorldError(subject, path + ": " + reason);
        if (showToast) ShowWorldToast(subject + "を読み込めませんでした\n" + reason, ToastLevel.Warning);
    }

    private bool HasMvLyricsItem() => scene.Items.Any(item => item is WorldMvLyricsItemState);

    /// <summary>
    /// A member's side of a scene switch the owner is preparing: the target world is fetched, then
    /// the owner is told this member is ready.
    /// </summary>
    internal void OnSceneSwitchPrepare(WorldSceneSwitchPlan plan) =>
        TaskExtensions.Forget(PrepareSceneSwitchAsync(plan), "LSSS_World.OnSceneSwitchPrepare");

    private async Task PrepareSceneSwitchAsync(WorldSceneSwitchPlan plan)
    {
        await WorldApi.GetWorldAsync(plan.TargetWorldId, lifetime.Token);
        WorldController.Instance.MarkSceneSwitchReady(plan.RequestId);
    }

    /// <summary>A member's side of a committed scene switch: the same scene, with the owner's transition.</summary>
    internal void OnSceneSwitchCommit(WorldSceneSwitchPlan plan) =>
        TaskExtensions.Forget(SwitchWorldSceneAsync(plan.TargetWorldId, false,
            new WorldSceneSwitchOptions(plan.Transition, plan.DurationMilliseconds / 1000d)), "LSSS_World.OnSceneSwitchCommit");
}

public sealed partial class LSSS_World
{
    /// <summary>Where this member's mic meters show: a local choice, kept in the app settings like the nameplate mode.</summary>
    private void SetLocalMicLevelMeterPosition(WorldMicLevelMeterPosition position)
    {
        if (!WorldSettingsRules.IsValidMicLevelMeterPosition(position)) return;
        scene.Settings.MicLevelMeterPosition = position;
        AppSetting.Instance.worldClientSetting.micLevelMeterPosition =
            WorldSettingsRules.MicLevelMeterPositionStorage(position);
        AppSetting.Instance.Save();
        SceneCanvas?.Invalidate();
    }
}

public sealed partial class LSSS_World
{
    /// <summary>Screenshots go to Pictures\PribeZa World.</summary>
    private static string ScreenshotFolder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PribeZa World");

    /// <summary>Saves the latest program frame (what the stage shows) as a PNG in the screenshot folder.</summary>
    private void SaveWorldScreenshot()
    {
        if (latestProgramSceneTarget is null || canvasDevice is null)
        {
            ShowWorldToast("まだ画面が描かれていません", ToastLevel.Warning);
            return;
        }
        try
        {
            System.IO.Directory.CreateDirectory(ScreenshotFolder);
            var path = System.IO.Path.Combine(ScreenshotFolder, $"world_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            CaptureProgramForTest(path);
            ShowWorldToast("スクリーンショットを保存しました\n" + path, ToastLevel.Success);
        }
        catch (Exception ex)
        {
            RecordWorldException("スクリーンショット", ex);
            ShowWorldToast("スクリーンショットを保存できませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }

    private void OpenScreenshotFolder()
    {
        try
        {
            System.IO.Directory.CreateDirectory(ScreenshotFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ScreenshotFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowWorldToast("フォルダを開けませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }
}

public sealed partial class LSSS_World
{
    /// <summary>
    /// Fetches a cloud background into the cache and shows it, unless the world moved on to another
    /// background meanwhile; a failed fetch or decode is reported once per background.
    /// </summary>
    private async Task LoadRemoteBackgroundAsync(string backgroundId, string reference)
    {
        var path = await WorldCloudAssetStore.GetBackgroundFileAsync(WorldApi, backgroundId, reference, lifetime.Token);
        if (!IsCurrentRemoteBackground(backgroundId, reference)) return;
        if (path is null)
        {
            ReportBackgroundFailure(backgroundId);
            return;
        }
        WorldCloudAssetStore.PinForOpenWorld(path);
        scene.Background.AssetKey = path;
        if (await assets.LoadAsync(path, lifetime.Token) is null && IsCurrentRemoteBackground(backgroundId, reference))
        {
            ReportImageLoadFailure("背景画像", path, assets.LastLoadFailure(path) ?? "画像として読めませんでした", false);
            ReportBackgroundFailure(backgroundId);
        }
        SceneCanvas?.Invalidate();
    }

    /// <summary>The image's original file for the clipboard, or null while it has no local file.</summary>
    private static async Task<Windows.Storage.Streams.RandomAccessStreamReference?> OriginalImageReferenceAsync(WorldImageState? image)
    {
        if (image is null || string.IsNullOrEmpty(image.AssetKey) || !System.IO.File.Exists(image.AssetKey)) return null;
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(image.AssetKey);
        return Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(file);
    }
}

public sealed partial class LSSS_World
{
    /// <summary>Before the owner leaves a scene, pending edits go to the cloud (the running save is awaited first).</summary>
    private async Task SaveCurrentSceneBeforeSwitchAsync(CancellationToken token)
    {
        await cloudSaveTask;
        if (cloudDirty && !string.IsNullOrEmpty(worldId)) await StartCloudSave(token);
    }

    /// <summary>
    /// Reads what the next scene needs before it is shown: its canvas settings (for the transition's
    /// shape check) and its assets fetched into the cache.
    /// </summary>
    private async Task<PreparedCloudScene> PrepareCloudSceneAsync(CloudApiClient.WorldDetail detail, CancellationToken token)
    {
        var model = new WorldSceneModel();
        ApplyDetailCanvas(model.Settings, detail);
        foreach (var image in detail.Objects)
        {
            token.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(image.AssetId))
                await WorldCloudAssetStore.GetAssetFileAsync(WorldApi, image.AssetId, image.AssetSha256, token);
        }
        return new PreparedCloudScene { Detail = detail, Model = model };
    }

    /// <summary>Shows the prepared scene in place of the current one.</summary>
    private void CommitPreparedScene(PreparedCloudScene prepared) =>
        TaskExtensions.Forget(ApplyCloudWorldAsync(prepared.Detail), "LSSS_World.CommitPreparedScene");

    /// <summary>Runs the transition from the shared start time over its length, redrawing each frame.</summary>
    private async Task AnimateSceneTransitionAsync(double seconds, long startUnixMilliseconds, CancellationToken token)
    {
        double total = Math.Max(0.001, seconds) * 1000;
        while (true)
        {
            double progress = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startUnixMilliseconds) / total;
            sceneTransitionCompositor.SetProgress(progress);
            SceneCanvas?.Invalidate();
            if (progress >= 1) return;
            await Task.Delay(16, token);
        }
    }
}

public sealed partial class LSSS_World
{
    /// <summary>Images dropped from memory for lack of room are loaded again, one key after another.</summary>
    private async Task ReloadDroppedAssetsAsync(string[] keys)
    {
        foreach (var key in keys)
        {
            if (closed) return;
            await assets.LoadAsync(key, lifetime.Token);
        }
        SceneCanvas?.Invalidate();
    }
}

public sealed partial class LSSS_World
{
    /// <summary>
    /// After an edit, checks (at most every SnapshotSizeCheckIntervalMs) how full the sync snapshot
    /// members join with is, and warns once when it passes 80% or no longer fits.
    /// </summary>
    private void CheckSnapshotSizeSoon()
    {
        if (snapshotSizeCheckScheduled || closed) return;
        snapshotSizeCheckScheduled = true;
        long wait = Math.Max(0, SnapshotSizeCheckIntervalMs - (Environment.TickCount64 - lastSnapshotSizeCheckMs));
        TaskExtensions.Forget(Task.Delay(TimeSpan.FromMilliseconds(wait), lifetime.Token)
            .ContinueWith(_ => uiQueue.TryEnqueue(CheckSnapshotSize), TaskScheduler.Default), "LSSS_World.CheckSnapshotSizeSoon");
    }

    private void CheckSnapshotSize()
    {
        snapshotSizeCheckScheduled = false;
        if (closed || snapshotSizeCheckRunning) return;
        snapshotSizeCheckRunning = true;
        lastSnapshotSizeCheckMs = Environment.TickCount64;
        try
        {
            int bytes = WorldSyncProtocol.MeasureSnapshotBytes(CaptureSyncSnapshot());
            int level = bytes > WorldSyncProtocol.MaxSnapshotBytes ? 2
                : bytes >= WorldSyncProtocol.MaxSnapshotBytes * SnapshotSizeWarnRatio ? 1 : 0;
            if (level > snapshotSizeLevel)
                ShowWorldToast(level == 2
                    ? "ワールドが大きすぎて、メンバーへ送れません。アイテムや画像を減らしてください"
                    : "ワールドの大きさが送れる上限の 8 割を超えました", level == 2 ? ToastLevel.Error : ToastLevel.Warning);
            snapshotSizeLevel = level;
        }
        finally { snapshotSizeCheckRunning = false; }
    }
}

public sealed partial class LSSS_World
{
    /// <summary>
    /// Edits a text item in place: an editor over the item's box (kept there while it moves);
    /// committing writes the text and sends it as the item's configuration.
    /// </summary>
    private void OpenTextEditor(WorldCustomTextItemState text)
    {
        if (!RequireEditingMode("文字の編集") || !CanEdit(new WorldObjectRef(WorldObjectKind.Item, text.ItemId))) return;
        CloseTextEditor();
        var session = new WorldTextEditSession(WinRT.Interop.WindowNative.GetWindowHandle(this), text.ItemId, text.Content,
            value =>
            {
                if (scene.Items.Find(x => x.ItemId == text.ItemId) is not WorldCustomTextItemState target) return false;
                target.Content = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
                SubmitItemConfiguration(target);
                SceneCanvas?.Invalidate();
                return true;
            },
            closedSession =>
            {
                if (!ReferenceEquals(textEditSession, closedSession)) return;
                textEditSession = null;
                textEditTimer?.Stop();
            });
        textEditSession = session;
        if (TryGetTextEditFrame(text, out var frame, out var workArea)) session.Place(frame, workArea);
        session.Focus();
        StartTextEditTracking();
    }

    private void OpenSelectedTextEditor()
    {
        if (scene.FindStacked(selection) is WorldCustomTextItemState text) OpenTextEditor(text);
    }

    /// <summary>A pasted bitmap as a PNG file in the temp folder, for the same path as a dropped image; null when it cannot be read.</summary>
    private static async Task<Windows.Storage.StorageFile?> SaveClipboardBitmapAsPngAsync(Windows.Storage.Streams.RandomAccessStreamReference bitmap)
    {
        try
        {
            using var source = await bitmap.OpenReadAsync();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
            using var pixels = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetTempPath());
            var file = await folder.CreateFileAsync($"clipboard_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png", Windows.Storage.CreationCollisionOption.GenerateUniqueName);
            using var target = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, target);
            encoder.SetSoftwareBitmap(pixels);
            await encoder.FlushAsync();
            return file;
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", "clipboard bitmap could not be saved", ex);
            return null;
        }
    }
}

public sealed partial class LSSS_World
{
    /// <summary>
    /// Asks the user to link a Google account for an action that needs it, and runs the link when
    /// they agree; true only when the action is allowed afterwards.
    /// </summary>
    private async Task<bool> PromptForWorldSnsAsync(WorldSnsAction action)
    {
        if (closed || Content?.XamlRoot is not { } root) return false;
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = root,
            Title = "Google アカウントの連携が必要です",
            Content = action switch
            {
                WorldSnsAction.UploadImage => "画像をワールドに置くには、Google アカウントの連携が必要です。",
                WorldSnsAction.CreateWorld => "ワールドを作るには、Google アカウントの連携が必要です。",
                _ => "この操作には、Google アカウントの連携が必要です。",
            },
            PrimaryButtonText = "連携する",
            CloseButtonText = "キャンセル",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        if (await DialogHost.ShowAsync(dialog, null) != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return false;
        if (!await CloudAccountUi.RunGoogleLinkAsync(root)) return false;
        return WorldSnsAccess.IsAllowed(SessionManager.Instance.CloudApi.Store.AuthType, action);
    }
}
