/*
 * Handles the cloud side of the world editor. It uploads placed images with retry and downloads
 * shared images with backoff, and it reports failures through throttled toasts. It creates the
 * cloud world on the first edit and saves the scene by revision. BuildWorldWriteRequest turns the
 * scene into the body that both creation and saving send. BeginAutoCreateCloudWorld leads to
 * AutoCreateCloudWorldAsync, and once a world id exists StartCloudSave runs SaveCloudWorldAsync. A
 * save that overlaps a running one sets cloudSaveAgain. The save's finally block either restarts
 * the save or schedules a timed retry, and it coordinates through cloudDirty,
 * cloudDirtyGeneration, cloudRevision, cloudSaving and lastSavedBodyHash.
 */
using MessagePack;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace PribeZa
{
    public sealed partial class LSSS_World : Window
    {
    /// <summary>
    /// Reads the image's local file, here named by AssetKey, and uploads it through the
    /// transient-retry policy. On success it copies the server's asset fields onto the image and
    /// submits the add operation. On any failure other than cancellation it removes the image from
    /// the scene. Cancellation through lifetime.Token propagates to the caller untouched.
    /// </summary>
    private async Task UploadPlacedImageAsync(WorldImageState image)
    {
        try
        {
            cloudStatus = image.DisplayName + " を共有用にアップロード中...";
            UpdateStatus();
            var png = await File.ReadAllBytesAsync(image.AssetKey, lifetime.Token);
            // Used only in the log and status text, so the user sees progress like "2/3".
            var attempts = CloudApiRetryPolicy.UploadRetryDelays.Length;
            var remote = await CloudApiRetryPolicy.SendWithTransientRetryAsync(
                ct => WorldApi.UploadWorldAssetAsync(png, ct),
                CloudApiRetryPolicy.UploadRetryDelays,
                (attempt, failure) =>
                {
                    // The retry callback returns false to decline another attempt once the window
                    // is closed or the image has been removed from the scene meanwhile.
                    if (closed || !scene.Images.Contains(image)) return false;
                    AppLog.Warn("World", $"image upload failed, retry {attempt}/{attempts}: " +
                        $"{image.DisplayName} ({png.Length} bytes) {failure.ErrorCode}: {failure.Message}");
                    cloudStatus = image.DisplayName + $" のアップロードに時間がかかっています。再試行しています ({attempt}/{attempts})";
                    UpdateStatus();
                    return true;
                },
                lifetime.Token);
            // The image may have been deleted while the upload ran; the server result is then
            // dropped without touching the scene.
            if (!scene.Images.Contains(image)) return;
            image.AssetId = remote.Id;
            image.AssetSha256 = remote.Sha256;
            image.AssetReference = remote.AssetReference;
            image.SourceWidth = remote.Width;
            image.SourceHeight = remote.Height;
            image.IsUploading = false;
            image.LoadFailed = false;
            RefreshImageListWindow();
            // Submitted only after AssetId and the other fields are filled, so the operation is
            // built from the uploaded asset's values.
            WorldController.Instance.SubmitCommittedOperation(BuildImageAddOperation(image));
            cloudStatus = remote.Reused ? "既存の共有画像を再利用しました" : "共有画像をアップロードしました";
            // Needed because BuildWorldWriteRequest keeps only images that have an AssetId, so
            // this image first becomes saveable here.
            MarkCloudDirty("UploadPlacedImageAsync");  // 配置した画像を保存へ送る
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warn("World", "image upload failed: " + image.DisplayName, ex);
            // A failed image is removed rather than kept as a local-only object, since the save
            // body would drop it anyway.
            scene.Images.Remove(image);
            scene.InvalidateStacked();
            // The selection is cleared only when it points at this exact image.
            if (selection.Kind == WorldObjectKind.Image && selection.Id == image.ObjectId)
                selection = WorldObjectRef.None;
            cloudStatus = image.DisplayName + " を配置できませんでした";
            RefreshSelectionOverlay();
            RefreshImageListWindow();
            UpdateStatus();
            SceneCanvas?.Invalidate();
            // Awaited last, after the scene, selection and lists are already consistent.
            await ReportUploadFailureAsync("画像", image.DisplayName + " を配置できませんでした", ex);
        }
    }

    /// <summary>失敗理由に合わせた通知を出す。
    /// 同じ理由の失敗は 5 秒以内ならまとめ、次の通知に件数をつける。
    /// 容量を超えたときはいまの使用量を添える</summary>
    private async Task ReportUploadFailureAsync(string subject,
        string headline, Exception exception)
    {
        var api = exception as CloudApiException;
        // Non-API exceptions still get a notice, with status code 0 and the exception type name
        // standing in for the error code.
        var notice = WorldUploadError.Describe(subject, api?.StatusCode ?? 0,
            api?.ErrorCode ?? exception.GetType().Name, exception.Message,
            api?.RetryAfterSeconds, api?.UsedBytes, api?.QuotaBytes);
        // This code is the key for merging repeated failures.
        var code = api?.ErrorCode ?? exception.GetType().Name;
        var now = Environment.TickCount64;
        // The window is measured from the last shown toast, not the last failure. For example,
        // with a toast at 0 s, a failure with the same code at 3 s is only counted. Another at 7 s
        // is shown and carries "他に 1 件".
        if (string.Equals(code, lastUploadErrorCode, StringComparison.Ordinal)
            && now - lastUploadErrorToastMs < 5_000)
        {
            suppressedUploadErrors++;
            // Suppressed failures still go into the world error record, with line breaks
            // flattened.
            RecordWorldError(subject + "の配置", headline + ": "
                + notice.Message.ReplaceLineEndings(" "));
            return;
        }
        lastUploadErrorCode = code;
        lastUploadErrorToastMs = now;
        var message = notice.Message;
        // Storage usage is fetched only when the notice asks for it, such as a quota failure.
        if (notice.NeedsStorageUsage)
        {
            var usage = await DescribeCloudStorageUsageAsync();
            if (usage.Length > 0) message += "\n" + usage;
        }
        if (suppressedUploadErrors > 0)
        {
            message += $"\n(同じ理由で他に {suppressedUploadErrors} 件置けませんでした)";
            suppressedUploadErrors = 0;
        }
        // Checked after the await because the window can close while usage is being fetched.
        if (closed) return;
        ShowWorldToast(headline + "\n" + message, ToastLevel.Error);
    }

    /// <summary>いまの容量使用量を文にする。取れなかったら空</summary>
    private async Task<string> DescribeCloudStorageUsageAsync()
    {
        try
        {
            // Linked to the window lifetime, so the call ends on close or after 5 s, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var usage = await SessionManager.Instance.CloudApi.GetStorageUsageAsync(timeout.Token);
            return WorldUploadError.DescribeUsage(usage.SizeBytes, usage.LimitBytes);
        }
        catch (Exception)
        {
            // Any failure, including that timeout, yields an empty string, and the caller then
            // omits the usage line.
            return "";
        }
    }

    /// <summary>いまのシーンから保存の本文を作る。背景画像がないときは色を #AARRGGBB で送る</summary>
    private CloudApiClient.WorldWriteRequest BuildWorldWriteRequest(bool includeRevision)
    {
        var background = scene.Background;
        var settings = scene.Settings;
        // A blank id counts as no background image. Exactly one of id and color is sent.
        var backgroundId = !string.IsNullOrWhiteSpace(background.BackgroundId) ? background.BackgroundId : null;
        // The color is written as two hex digits per channel in A, R, G, B order. For example,
        // A=255, R=16, G=32, B=64 gives "#FF102040", which ParseWorldColor reads back.
        var backgroundColor = backgroundId != null
            ? null
            : $"#{background.Color.A:X2}{background.Color.R:X2}{background.Color.G:X2}{background.Color.B:X2}";
        // Parallax and zoom come from the normalized view, while the mode is stored from the raw
        // setting.
        var view = WorldViewSettings.Of(settings).Normalize();
        // Avatars are stored by foot point: FootX = X + Width/2 and FootY = Y + Height, each
        // clamped. For example, X=100, Width=200, Y=50, Height=300 gives (200, 350). An avatar's
        // ZIndex is its position among the kept avatars in list order. BaseRevision is null when
        // includeRevision is false, as on the create path.
        return new CloudApiClient.WorldWriteRequest
        {
            Name = worldName,
            BackgroundId = backgroundId,
            BackgroundColor = backgroundColor,
            OutputWidth = settings.OutputWidth,
            OutputHeight = settings.OutputHeight,
            SyncFps = settings.SyncFps,
            OwnerCanMoveAllAvatars = settings.OwnerCanMoveAllAvatars,
            MembersCanMoveAllAvatars = settings.MembersCanMoveAllAvatars,
            AvatarInitialHeight = settings.AvatarInitialHeight,
            ShowStatusOverlays = settings.ShowStatusOverlays,
            AllowViewZoom = settings.AllowViewZoom,
            BackgroundViewMode = WorldViewSettings.ModeStorage(settings.BackgroundViewMode),
            BackgroundParallax = view.BackgroundParallax,
            BackgroundViewZoom = view.BackgroundZoom,
            CanvasWidth = StageCanvas.Width,
            CanvasHeight = StageCanvas.Height,
            OutputShortSide = settings.OutputShortSide,
            YouTubeJson = settings.YouTube.ToJson(),
            PostProcessJson = WorldKeyboardWalkStorage.Write(
                WorldPostProcessRules.Serialize(settings.PostProcess), settings.KeyboardWalk),
            BaseRevision = includeRevision ? cloudRevision : (long?)null,
            // 共有済み (素材 ID のある) 画像だけを保存する
            Objects = scene.Images
                .Where(x => !string.IsNullOrWhiteSpace(x.AssetId))
                .Select(x => new CloudApiClient.WorldWriteObject
                {
                    Id = x.ObjectId,
                    AssetId = x.AssetId,
                    X = x.X,
                    Y = x.Y,
                    Width = x.Width,
                    Height = x.Height,
                    ZIndex = x.ZOrder,
                    DisplayName = x.DisplayName,
                    OriginalFileName = x.OriginalFileName,
                    OwnerItemId = x.OwnerItemId,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    GroupId = x.GroupId,
                    Rotation = WorldObjectTransform.Normalize(x.Rotation),
                    Flip = (byte)x.Flip,
                })
                .ToArray(),
            // 名前だけの仮の参加者は保存しない。位置は足元の座標で送る
            Avatars = scene.Avatars
                .Where(x => !x.UserId.StartsWith("name:", StringComparison.Ordinal))
                .Select((x, index) => new CloudApiClient.WorldWriteAvatar
                {
                    UserId = x.UserId,
                    FootX = Math.Clamp(x.X + x.Width / 2d, -7776d, 11616d),
                    FootY = Math.Clamp(x.Y + x.Height, 0d, 10320d),
                    Height = Math.Clamp(x.Height, 64d, 6480d),
                    ZIndex = index,
                })
                .ToArray(),
            // 落下中のコメントは一時的なものなので保存しない
            Items = scene.Items
                .Where(x => !(x is WorldYouTubeCommentItemState comment && comment.IsFalling))
                .Select(x => new CloudApiClient.WorldWriteItem
                {
                    Id = x.ItemId,
                    ItemKind = WorldItemCatalog.StorageName(x.Kind),
                    X = x.X,
                    Y = x.Y,
                    Width = x.Width,
                    Height = x.Height,
                    ZIndex = x.ZOrder,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    ConfigurationJson = WorldItemSerializer.SerializeConfiguration(x),
                    RuntimeStateJson = WorldItemSerializer.SerializeRuntime(x),
                    GroupId = x.GroupId,
                    Rotation = WorldObjectTransform.Normalize(x.Rotation),
                    Flip = (byte)x.Flip,
                })
                .ToArray(),
            Groups = scene.Groups
                .OrderBy(x => x.SortOrder)
                .Select(x => new CloudApiClient.WorldWriteGroup
                {
                    Id = x.GroupId,
                    Name = x.Name,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    Hotkey = x.Hotkey,
                    SortOrder = x.SortOrder,
                })
                .ToArray(),
        };
    }

    /// <summary>共有画像をクラウドから取る。取れないときは間を広げながら最大 4 回まで試す</summary>
    private async Task LoadRemoteImageAsync(WorldImageState image)
    {
        // Stays null when every attempt fails.
        string? path = null;
        // The loop also ends early once the image leaves the scene. Waits are attempt² seconds
        // before the second, third and fourth tries: 1, 4 and 9 s, so at most 14 s in total.
        for (var attempt = 0; attempt < 4 && scene.Images.Contains(image); attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromSeconds(attempt * attempt), lifetime.Token);
            // Returns null on failure. The expected SHA-256 is passed along with the asset id.
            path = await WorldCloudAssetStore.GetAssetFileAsync(
                WorldApi, image.AssetId, image.AssetSha256, lifetime.Token);
            if (path != null) break;
        }
        // The image was removed during the waits, so there is nothing to update.
        if (!scene.Images.Contains(image)) return;
        if (path == null)
        {
            image.IsUploading = false;
            image.LoadFailed = true;
            SceneCanvas?.Invalidate();
            ReportImageLoadFailure(ImageSubject(image.DisplayName), image.AssetId,
                "クラウドから取得できませんでした。通信を確認してください (「素材を取り直す」でもう一度試せます)", false);
            return;
        }
        // AssetKey now holds the local file path, the same field the upload path reads its bytes
        // from.
        image.AssetKey = path;
        // The decode runs only for images that ShouldKeepImageResident selects; a null result
        // marks the image as failed.
        if (ShouldKeepImageResident(image) && await assets.LoadAsync(path, lifetime.Token) == null)
        {
            image.IsUploading = false;
            image.LoadFailed = true;
            SceneCanvas?.Invalidate();
            var failure = assets.LastLoadFailure(path);
            // A reason is shown only when the loader recorded one for this path.
            if (failure != null)
                ReportImageLoadFailure(ImageSubject(image.DisplayName), path, failure, false);
            return;
        }
        image.IsUploading = false;
        image.LoadFailed = false;
        RefreshImageListWindow();
        SceneCanvas?.Invalidate();
    }

    /// <summary>背景を取れなかったことを、同じ背景につき一度だけ知らせる</summary>
    private void ReportBackgroundFailure(string backgroundId)
    {
        // Add returns false when the id is already in reportedBackgroundFailures, so later
        // failures of the same background stay silent.
        if (!reportedBackgroundFailures.Add(backgroundId)) return;
        ShowWorldToast("ワールドの背景を取得できませんでした。通信を確認してください\n「素材を取り直す」でもう一度試せます",
            ToastLevel.Error);
    }

    /// <summary>取っている背景がまだいまの背景か</summary>
    private bool IsCurrentRemoteBackground(string backgroundId, string reference)
        => scene.Background.Mode == WorldBackgroundMode.Image
            && string.Equals(scene.Background.BackgroundId, backgroundId, StringComparison.Ordinal)
            && string.Equals(scene.Background.AssetReference, reference, StringComparison.Ordinal);

    /// <summary>#AARRGGBB の色を読む。読めなければ null</summary>
    private static WorldColor? ParseWorldColor(string? value)
    {
        // Only the exact form '#' plus eight characters passes this check.
        if (string.IsNullOrEmpty(value) || value.Length != 9 || value[0] != '#') return null;
        try
        {
            // A non-hex string throws, and the catch turns it into null. The byte casts keep the
            // low 8 bits of each shift, so 0xFF102040 gives A=FF, R=10, G=20, B=40.
            var argb = Convert.ToUInt32(value.Substring(1), 16);
            return new WorldColor((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>保存先のワールドを、最初の編集をしたときに作る</summary>
    private void BeginAutoCreateCloudWorld()
    {
        // Creation is skipped while one is already running, before the catalog is ready, or for
        // anyone but the local room owner.
        if (autoCreatingWorld || !cloudCatalogReady
            || !WorldController.Instance.IsLocalRoomOwner) return;
        // Without the required account link, the prompt is started once and this call returns. A
        // successful prompt calls back into this method.
        if (!WorldSnsAccess.IsAllowed(SessionManager.Instance.CloudApi.Store.AuthType,
                WorldSnsAction.CreateWorld))
        {
            if (!autoCreateSnsPrompting)
                TaskExtensions.Forget(PromptForAutoCreateSnsAsync(), "LSSS_World.PromptForAutoCreateSns");
            return;
        }
        var now = Environment.TickCount64;
        // 直前の作成が失敗したときは少し待つ（編集のたびに失敗を繰り返さない）
        if (lastAutoCreateFailedMs != 0 && now - lastAutoCreateFailedMs < 10_000) return;
        // Set before the task starts, so further edits return early until the task's finally
        // clears it.
        autoCreatingWorld = true;
        cloudStatus = "保存先のワールドを作成しています...";
        UpdateStatus();
        TaskExtensions.Forget(AutoCreateCloudWorldAsync(), "LSSS_World.AutoCreateCloudWorld");
    }

    /// <summary>ワールドの作成に Google 連携が要る場合に案内し、連携できたら作成を続ける</summary>
    private async Task PromptForAutoCreateSnsAsync()
    {
        // Keeps BeginAutoCreateCloudWorld from starting a second prompt while this one is open.
        autoCreateSnsPrompting = true;
        try
        {
            if (await EnsureWorldSnsAsync(WorldSnsAction.CreateWorld))
            {
                // Re-entering runs every guard again, including the 10 s failure pause.
                BeginAutoCreateCloudWorld();
                return;
            }
            cloudStatus = "保存先のワールドを作成するには Google 連携が必要です";
            UpdateStatus();
        }
        finally
        {
            autoCreateSnsPrompting = false;
        }
    }

    /// <summary>操作に Google 連携が要るときは案内を出す。案内中なら同じ案内の結果を待つ</summary>
    private Task<bool> EnsureWorldSnsAsync(WorldSnsAction action)
    {
        if (WorldSnsAccess.IsAllowed(SessionManager.Instance.CloudApi.Store.AuthType, action))
            return Task.FromResult(true);
        // Concurrent callers share the prompt that is still running. A finished prompt is replaced
        // by a new one.
        var pending = worldSnsPromptTask;
        if (pending != null && !pending.IsCompleted) return worldSnsPromptTask!;
        worldSnsPromptTask = PromptForWorldSnsAsync(action);
        return worldSnsPromptTask;
    }

    /// <summary>
    /// Creates the world from a request without a base revision and stores its id and revision. It
    /// remembers the id in app settings, then loads the world to get the activation proof and
    /// activates it. If edits arrived during creation, a save follows. Any non-cancel failure
    /// records the time so BeginAutoCreateCloudWorld waits 10 s.
    /// </summary>
    private async Task AutoCreateCloudWorldAsync()
    {
        try
        {
            // Captured before the body is built, so any later edit changes the generation.
            var creatingGeneration = cloudDirtyGeneration;
            var created = await WorldApi.CreateWorldAsync(BuildWorldWriteRequest(false), lifetime.Token);
            worldId = created.Id;
            cloudRevision = created.Revision;
            // The create request holds the scene as it was when sent, so the scene is marked clean
            // only if no edit arrived during the request.
            cloudDirty = cloudDirtyGeneration != creatingGeneration;
            lastAutoCreateFailedMs = 0;
            cloudStatus = $"rev.{cloudRevision} 保存済み";
            // Persisted so the app settings keep the id of the world just created.
            AppSetting.Instance.worldClientSetting.lastWorldId = worldId;
            AppSetting.Instance.Save();
            var loaded = await WorldApi.GetWorldAsync(worldId, lifetime.Token);
            activationProof = loaded.ActivationProof;
            WorldController.Instance.ActivateLocalWorld(worldId, activationProof);
            RefreshBroadcastPanel();
            if (cloudDirty) StartCloudSave(lifetime.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lastAutoCreateFailedMs = Environment.TickCount64;
            cloudStatus = "ワールドを作成できませんでした: " + ex.Message;
            NotifySaveFailure("保存先のワールドを作成できませんでした\n" + ex.Message, ToastLevel.Error);
        }
        finally
        {
            // Runs on success, failure and cancellation, so a later edit can retry creation.
            autoCreatingWorld = false;
            if (!closed) UpdateStatus();
        }
    }

    /// <summary>保存を始められない理由。保存できるときは空</summary>
    private string CloudSaveBlockReason()
    {
        // Only an explicit false blocks here.
        if (WorldController.Instance.IsLocalWorldOwner == false)
            return "保存はワールドの持ち主が行います";
        // 自動作成の経路 (AutoCreateCloudWorldAsync) はルームのオーナーにしか
        // 作らせないので、「作る」案内もその人にだけ出す
        if (autoCreatingWorld || !string.IsNullOrEmpty(worldId)) return "";
        if (!cloudCatalogReady || !WorldController.Instance.IsLocalRoomOwner)
            return "保存先のワールドがありません";
        return "保存先のワールド未選択（編集すると作成します）";
    }

    /// <summary>通知を出す。エラーはワールドのエラー記録にも残す</summary>
    private void ShowWorldToast(string message, ToastLevel level = ToastLevel.Info)
    {
        // Every toast is traced with its line breaks flattened.
        FirstChanceTrace.Note("toast: " + message.ReplaceLineEndings(" "));
        if (level == ToastLevel.Error) RecordWorldError("ワールド通知", message);
        // While the window is hidden for the owner, Info toasts are dropped and others are shown
        // without this window as owner.
        if (!closed && hiddenForOwner)
        {
            if (level != ToastLevel.Info) Toast.Show(message, level, null, 4200);
            return;
        }
        // A closed window is not passed as the owner.
        Toast.Show(message, level, closed ? null : this, 4200);
    }

    /// <summary>反映の送信に失敗したことを知らせる。続けて失敗しても間を置いて出す</summary>
    internal void OnSyncSendFailed(WorldSyncMessageType type, string reason)
    {
        var now = Environment.TickCount64;
        // Send-failure toasts are throttled to one per 30 s regardless of message
        // type.
        if (now - lastSyncSendFailureToastMs < 30000L) return;
        lastSyncSendFailureToastMs = now;
        // A failed snapshot for a joining member gets advice to reduce images or items; other
        // types name the message type.
        ShowWorldToast(type == WorldSyncMessageType.SnapshotBegin
            ? "入室したメンバーへワールドを送れませんでした\n" + reason + "\n画像やアイテムを減らしてください"
            : $"変更を相手へ送れませんでした ({type})\n{reason}", ToastLevel.Error);

    }

    /// <summary>保存の失敗を同じ原因で繰り返し催促しない。文言が変わったとき
    /// (別の原因) は間を置かずに出す</summary>
    private void NotifySaveFailure(string message, ToastLevel level)
    {
        var now = Environment.TickCount64;
        // The key is the exact text. The same message at 0 s and 20 s shows once, while a
        // different message at 20 s shows at once and becomes the new key.
        if (string.Equals(lastSaveFailureMessage, message, StringComparison.Ordinal)
            && now - lastSaveFailureToastMs < 30000L) return;
        lastSaveFailureMessage = message;
        lastSaveFailureToastMs = now;
        ShowWorldToast(message, level);
    }

    /// <summary>送る本文のハッシュ。base_revision は外して比べる</summary>
    private static string WorldRequestBodyHash(CloudApiClient.WorldWriteRequest request)
    {
        // BaseRevision is cleared so the same scene hashes the same across revisions. It is
        // restored in finally, even when serialization throws, because the caller still sends this
        // request.
        var revision = request.BaseRevision;
        request.BaseRevision = null;
        try
        {
            // Upper-case hex of a SHA-256 over the serialized body bytes.
            return Convert.ToHexString(SHA256.HashData(
                CloudApiClient.SerializeBody(request)));
        }
        finally
        {
            request.BaseRevision = revision;
        }
    }

    /// <summary>クラウド保存を始め、その Task を覚えておく</summary>
    private Task StartCloudSave(CancellationToken cancellationToken)
        => cloudSaveTask = SaveCloudWorldAsync(cancellationToken);

    /// <summary>
    /// Saves the scene as a new revision of the current world. It skips the request when the body
    /// hash matches the last saved one. A 409 is checked against what landed, and transient
    /// failures are retried on a timer. Final state changes run on the UI queue, where a queued
    /// rerun or a scheduled retry is started.
    /// </summary>
    private async Task SaveCloudWorldAsync(CancellationToken cancellationToken = default)
    {
        // An overlapping call only records that another pass is needed.
        if (cloudSaving)
        {
            // 変更が残っているときだけ後で通す
            if (cloudDirty) cloudSaveAgain = true;
            return;
        }
        if (!cloudDirty || string.IsNullOrEmpty(worldId)
            || !WorldController.Instance.IsLocalWorldOwner) return;
        // Cooldown set after a failed revision sync or a 4xx response.
        if (Environment.TickCount64 < cloudSaveCooldownUntilMs) return;

        // A revision below 1 means the base revision is unknown. It is fetched with cloudSaving
        // set, so overlapping calls queue through cloudSaveAgain.
        if (cloudRevision < 1)
        {
            cloudSaving = true;
            bool synced;
            try { synced = await EnsureCloudRevisionAsync(cancellationToken); }
            finally { cloudSaving = false; }
            if (!synced)
            {
                // A failed sync drops the queued pass along with starting the 15 s pause.
                cloudSaveAgain = false;
                // 続けて同じ失敗をしないよう短い休みを置く
                cloudSaveCooldownUntilMs = Environment.TickCount64 + 15_000;
                UpdateStatus();
                return;
            }
            // State is checked again because the window, world or ownership may have changed
            // during the await.
            if (closed || !cloudDirty || string.IsNullOrEmpty(worldId)
                || !WorldController.Instance.IsLocalWorldOwner) return;
        }

        CloudApiClient.WorldWriteRequest request;
        long savingGeneration;
        string bodyHash;
        FirstChanceTrace.Note("cloud save: build request");
        request = BuildWorldWriteRequest(true);
        // Taken together with the body, so edits after this point keep cloudDirty set once the
        // save ends.
        savingGeneration = cloudDirtyGeneration;
        bodyHash = WorldRequestBodyHash(request);
        // An edit that was undone yields the same hash and is marked clean without a request.
        if (bodyHash == lastSavedBodyHash)
        {
            // 直前に保存した本文と同じなら送らない
            cloudDirty = false;
            cloudStatus = $"rev.{cloudRevision} 保存済み";
            UpdateStatus();
            return;
        }
        // This save supersedes any pending timed retry.
        CancelCloudSaveRetryWait();
        cloudSaving = true;
        // Copied so the logs and reports for this save keep their values if the world changes
        // meanwhile.
        var savingWorldId = worldId!;
        var savingWorldName = worldName!;
        var saved = false;
        TimeSpan? retryDelay = null;
        try
        {
            var conflict = false;
            try
            {
                // The await resumes on the calling UI thread, so the state changed after it stays
                // on that thread.
                var saveTask = WorldApi.UpdateWorldAsync(
                    savingWorldId, request, cancellationToken);
                var result = await saveTask;
                AcceptCloudSave(savingWorldId, result.Revision, bodyHash);
                saved = true;
            }
            catch (CloudApiException apiEx) when (apiEx.StatusCode == 409)
            {
                // 版が合わない。送った本文が届いていたかを後で確かめる
                conflict = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var message = ex.GetType().Name + ": " + ex.Message;
                var transient = CloudApiRetryPolicy.IsTransientRequestFailure(ex);
                // A transient failure may still have reached the server, so the body is kept for
                // the conflict check.
                if (transient) RememberUnconfirmedSave(savingWorldId, request);
                var delays = CloudApiRetryPolicy.WorldSaveRetryDelays;
                // The counter indexes the delay table. Each transient failure schedules the next
                // delay, and once all are used the failure is reported with the "retried" text.
                // Only AcceptCloudSave resets the counter.
                if (transient && cloudSaveTransientFailures < delays.Length)
                {
                    retryDelay = delays[cloudSaveTransientFailures];
                    cloudSaveTransientFailures++;
                    cloudStatus = $"保存に時間がかかっています。{retryDelay.Value.TotalSeconds:0} 秒後に自動で再試行します " +
                        $"({cloudSaveTransientFailures}/{delays.Length})";
                    AppLog.Warn("World", $"save failed, auto-retry {cloudSaveTransientFailures}/{delays.Length} " +
                        $"in {retryDelay.Value.TotalSeconds:0}s: world={savingWorldId} {message}");
                    // A local backup is written on each auto-retry.
                    TryWriteSaveBackup(savingWorldId, savingWorldName, request, message);
                }
                else
                {
                    // A 409 was caught earlier, so this covers other client errors, which get a 15
                    // s pause.
                    if (ex is CloudApiException failure
                        && failure.StatusCode is >= 400 and < 500)
                    {
                        cloudSaveCooldownUntilMs = Environment.TickCount64 + 15_000;
                    }
                    cloudStatus = "保存できませんでした: " + ex.Message;
                    ReportSaveFailure(savingWorldId, savingWorldName, request, message,
                        transient ? "ワールドを保存できませんでした\n" + ex.Message
                            + "\n自動で再試行しても届きませんでした"
                            : "ワールドを保存できませんでした\n" + ex.Message,
                        ToastLevel.Error, transient);
                }
            }

            if (conflict)
            {
                // Saved counts as success, and NotOurs reports a conflict warning without retry.
                // Any other result leaves the state for the next save.
                var r = await CheckLandedSaveAsync(savingWorldId, request, bodyHash, cancellationToken);
                if (r == LandedSave.Saved) saved = true;
                else if (r == LandedSave.NotOurs)
                {
                    cloudStatus = "保存競合: ワールドを再読み込みしてください";
                    ReportSaveFailure(savingWorldId, savingWorldName, request, "conflict",
                        "ワールドの保存が競合しました\n別の端末で更新されています。開き直してください",
                        ToastLevel.Warning, retry: false);
                }
            }
        }
        finally
        {
            // Cleared before the queued work, so a rerun started from the queue is not treated as
            // overlapping.
            cloudSaving = false;
            var again = cloudSaveAgain;
            cloudSaveAgain = false;
            // The final status and restart decisions are queued to the UI dispatcher.
            uiQueue.TryEnqueue(() =>
            {
                if (closed) return;
                if (saved)
                {
                    // 保存中に変更があれば変更ありのまま残し、次の保存で送る
                    if (cloudDirtyGeneration == savingGeneration) cloudDirty = false;
                    cloudStatus = cloudDirty ? "変更あり" : $"rev.{cloudRevision} 保存済み";
                }
                try
                {
                    UpdateStatus();
                    if (saved) RefreshBroadcastPanel();
                }
                catch (Exception ex) { CrashReport.Write("LSSS_World.SaveCloudWorld.UpdateStatus", ex, null); }
                // A queued rerun takes priority over a scheduled retry, and both need unsaved
                // changes.
                if (again && cloudDirty) StartCloudSave(lifetime.Token);
                else if (retryDelay is { } delay && cloudDirty) ScheduleCloudSaveRetry(delay);
            });
        }
    }

    /// <summary>保存できた版を受け入れ、失敗と未確認の記録を消す</summary>
    private void AcceptCloudSave(string savedWorldId, long revision, string bodyHash)
    {
        cloudRevision = revision;
        lastSaveFailureMessage = "";
        lastSavedBodyHash = bodyHash;
        cloudSaveTransientFailures = 0;
        // Once a newer body is confirmed, the older unconfirmed bodies are discarded.
        unconfirmedSaves.Clear();
        ClearSaveFailureAfterSuccess(savedWorldId);
    }

    /// <summary>届いたか分からない本文を未確認に加える。古いものから捨てて 6 件まで持つ</summary>
    private void RememberUnconfirmedSave(
        string savingWorldId, CloudApiClient.WorldWriteRequest request)
    {
        // Index 0 is the oldest; with the list full, adding one more drops it first.
        if (unconfirmedSaves.Count >= MaxUnconfirmedSaves) unconfirmedSaves.RemoveAt(0);
        unconfirmedSaves.Add((savingWorldId, request));
    }

    /// <summary>指定の時間のあとに保存を再試行する</summary>
    private void ScheduleCloudSaveRetry(TimeSpan delay)
    {
        CancelCloudSaveRetryWait();
        // Linked to the window lifetime, so closing also ends the wait.
        var wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // This field marks the current wait. RunCloudSaveRetryAsync compares against it to detect
        // a replacement.
        cloudSaveRetryWait = wait;
        TaskExtensions.Forget(RunCloudSaveRetryAsync(wait, delay), "LSSS_World.RunCloudSaveRetry");
    }

    /// <summary>待ってから保存を再試行する。待ちが差し替えられていたら何もしない</summary>
    private async Task RunCloudSaveRetryAsync(CancellationTokenSource wait, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, wait.Token);
            // A wait that was replaced or cancelled does nothing, even if its delay finished.
            if (closed || cloudSaveRetryWait != wait) return;
            // Cleared before starting, so the new save's CancelCloudSaveRetryWait finds no pending
            // wait.
            cloudSaveRetryWait = null;
            AppLog.Info("World", $"save auto-retry ({cloudSaveTransientFailures}/" +
                $"{CloudApiRetryPolicy.WorldSaveRetryDelays.Length})");
            StartCloudSave(lifetime.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Each run disposes its own source but clears the field only while it still holds that
            // source.
            if (cloudSaveRetryWait == wait) cloudSaveRetryWait = null;
            wait.Dispose();
        }
    }

    /// <summary>保存の再試行待ちを止める</summary>
    private void CancelCloudSaveRetryWait()
    {
        var pending = cloudSaveRetryWait;
        // The field is cleared first. Cancelling an already disposed source throws, and that
        // exception is ignored because its wait has ended.
        cloudSaveRetryWait = null;
        if (pending == null) return;
        try { pending.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    }
}
