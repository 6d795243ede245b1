/*
 * Keeps the editor window's scene in step with worlds stored in the cloud. It creates, loads,
 * deletes, renames and duplicates worlds through WorldApi, and makes non-owners follow the room's
 * selected world. Every load goes through ApplyCloudWorldAsync, which rebuilds settings, groups,
 * images, items, background and avatars from a server detail. It also sets the shared fields
 * worldId, cloudRevision, cloudDirty and activationProof, which the load, delete and rename paths
 * read afterwards. Rename and duplicate build their write requests from a freshly fetched detail,
 * and ConvertRequestCanvas rescales geometry when a copy gets a different canvas size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using NAudio.Wave;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO.Compression;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_World : Window
    {
        /// <summary>
        /// Creates a world on the server from a background, a starter template and a canvas size,
        /// then opens it through the normal load path. A failed editing-mode check or a failed
        /// background upload throws instead of returning, so the caller can report the failure. In
        /// both cases nothing is created on the server.
        /// </summary>
        private async Task CreateCloudWorldAsync(
            string name,
            WorldBackgroundChoice background,
            WorldStarterTemplateKind template,
            WorldCanvasSize canvas)
        {
            if (!RequireEditingMode("ワールド作成"))
            {
                throw new InvalidOperationException("編集モードで作成してください。");
            }
            // The background is registered before the world is created. For an image choice, the
            // returned value carries the server-side BackgroundId that the write request needs. A
            // null result aborts the creation.
            var uploadedBackground = await UploadBackgroundChoiceAsync(background);
            if (uploadedBackground == null)
            {
                throw new InvalidOperationException("背景画像を登録できませんでした。別の画像を選んでください。");
            }
            background = uploadedBackground.Value;
            // At most one of backgroundId and backgroundColor is set, depending on the mode. A
            // mode that is neither Image nor Color leaves both null.
            var backgroundId = background.Mode == WorldBackgroundMode.Image
                ? background.BackgroundId
                : null;
            // The color is written as #AARRGGBB with two hex digits per channel. For example,
            // A=255, R=255, G=0, B=0 becomes "#FFFF0000".
            var backgroundColor = background.Mode == WorldBackgroundMode.Color
                ? $"#{background.Color.A:X2}{background.Color.R:X2}{background.Color.G:X2}{background.Color.B:X2}"
                : null;
            // A new world starts with fixed settings: 1920x1080 output, short side 1080, SyncFps
            // 0, avatar height 256, and the default view settings. Only the canvas size comes from
            // the caller. Each template item laid out for that canvas is sent with its serialized
            // configuration and runtime state.
            var detail = await WorldApi.CreateWorldAsync(new CloudApiClient.WorldWriteRequest
            {
                Name = name,
                BackgroundId = string.IsNullOrWhiteSpace(backgroundId) ? null : backgroundId,
                BackgroundColor = backgroundColor,
                OutputWidth = 1920,
                OutputHeight = 1080,
                CanvasWidth = canvas.Width,
                CanvasHeight = canvas.Height,
                OutputShortSide = 1080,
                SyncFps = 0,
                OwnerCanMoveAllAvatars = true,
                MembersCanMoveAllAvatars = false,
                AvatarInitialHeight = 256,
                ShowStatusOverlays = true,
                AllowViewZoom = false,
                BackgroundViewMode = WorldViewSettings.ModeStorage(WorldViewSettings.Default.BackgroundMode),
                BackgroundParallax = WorldViewSettings.Default.BackgroundParallax,
                BackgroundViewZoom = WorldViewSettings.Default.BackgroundZoom,
                Items = WorldStarterTemplates.Create(template, canvas).Select(x => new CloudApiClient.WorldWriteItem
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
                    GroupId = x.GroupId
                }).ToArray()
            }, lifetime.Token);
            // The created world is reopened by id rather than applied from the create response.
            // That way the room publishing and activation in LoadCloudWorldAsync also run for a
            // new world.
            await LoadCloudWorldAsync(detail.Id);
            RefreshBroadcastPanel();
            libraryWindow?.Close();
        }

        /// <summary>
        /// Fetches a world and applies it to the scene. When the local user owns the room, it also
        /// records the world as the last one used, sets it as the room's world on the server and
        /// publishes the room metadata. Loading is refused silently outside editing mode.
        /// </summary>
        private async Task LoadCloudWorldAsync(string id, bool activateForRoom = true)
        {
            if (!RequireEditingMode("ワールド切替")) return;
            cloudStatus = "ワールドを読み込んでいます...";
            UpdateStatus();
            // When the window is not shown, an empty ToastHandle stands in for the progress toast,
            // so the Update calls below still have a target. The using declaration disposes it
            // only after the image wait at the end.
            using var progress = IsShownToUser
                ? Toast.ShowProgress("ワールドを読み込んでいます...", this)
                : new ToastHandle();
            var detail = await WorldApi.GetWorldAsync(id, lifetime.Token);
            progress.Update($"「{WorldItemRules.DisplayText(detail.Name)}」を読み込んでいます...");
            await ApplyCloudWorldAsync(detail);
            // The owner steps use the worldId field, which ApplyCloudWorldAsync has just set from
            // the fetched detail, so they must stay after the apply call.
            if (WorldController.Instance.IsLocalRoomOwner)
            {
                AppSetting.Instance.worldClientSetting.lastWorldId = worldId;
                AppSetting.Instance.Save();
                await WorldApi.SetRoomWorldAsync(
                    SessionManager.Instance.CloudRoom.RoomId,
                    worldId,
                    lifetime.Token);
                await SessionManager.Instance.CloudRoom.PublishRoomMetadataAsync(
                    worldId,
                    true);
            }
            SetWaitingForOwner(false);
            // Activation is optional (activateForRoom) and owner-only. It passes the
            // activationProof that came with the detail.
            if (activateForRoom && WorldController.Instance.IsLocalRoomOwner)
            {
                WorldController.Instance.ActivateLocalWorld(worldId, activationProof);
            }
            // Waits for the image loads that ApplyCloudWorldAsync started without awaiting, so the
            // progress toast can show how many remain.
            await WaitForWorldImagesAsync(progress);
        }

        // 読み込み中の画像が無くなるまで、上限時間を限度に待つ
        private async Task WaitForWorldImagesAsync(ToastHandle progress)
        {
            // The wait is bounded by 30 s. Images that are still uploading
            // when it runs out do not block, and failed images are not counted as pending.
            var deadline = Environment.TickCount64 + 30000L;
            // The loop ends on any of four conditions: the window closes, the deadline passes, the
            // lifetime token is cancelled during the delay, or no image is pending. At 200 ms per
            // poll, the 30 s limit allows about 150 polls.
            while (!closed && Environment.TickCount64 < deadline)
            {
                // Images count as pending while IsUploading is set. ApplyCloudWorldAsync sets that
                // flag on every object it creates.
                var pending = scene.Images.Count(x => x.IsUploading && !x.LoadFailed);
                if (pending == 0) return;
                progress.Update($"画像を読み込んでいます... (残り {pending} 点)");
                try
                {
                    await Task.Delay(200, lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes a world on the server first. If that call throws, no local state changes. After
        /// that it removes the cached thumbnail, detaches the open scene if it was this world,
        /// forgets it as the last world, and republishes the room's selection as the server now
        /// reports it.
        /// </summary>
        private async Task DeleteCloudWorldAsync(CloudApiClient.WorldSummary summary)
        {
            await WorldApi.DeleteWorldAsync(summary.Id, lifetime.Token);
            WorldCloudAssetStore.DeleteWorldThumbnail(summary.Id);
            // Only the identity is reset here. The scene content stays on screen, marked as
            // unsaved, so a later save cannot target the deleted id.
            if (worldId == summary.Id)
            {
                worldId = "";
                cloudRevision = 0;
                cloudDirty = false;
                cloudStatus = "現在の表示は未保存です";
                UpdateStatus();
            }
            if (string.Equals(
                AppSetting.Instance.worldClientSetting.lastWorldId,
                summary.Id,
                StringComparison.Ordinal))
            {
                AppSetting.Instance.worldClientSetting.lastWorldId = "";
                AppSetting.Instance.Save();
            }
            // The room selection is read back from the server rather than assumed. Members are
            // told whatever world id the room holds after the delete.
            var selection = await WorldApi.GetRoomWorldAsync(
                SessionManager.Instance.CloudRoom.RoomId,
                lifetime.Token);
            await SessionManager.Instance.CloudRoom.PublishRoomMetadataAsync(
                selection.WorldId,
                true);
            RefreshBroadcastPanel();
        }

        /// <summary>
        /// Handles a room selection change for non-owners only. Owners return early because they
        /// set the selection themselves. A change whose target equals a pending remote scene switch
        /// is ignored, so the same switch is not started twice. An empty id never matches that
        /// check, so it always goes on to clear the world. The work runs without being awaited.
        /// </summary>
        internal void OnRoomWorldSelectionChanged(string selectedWorldId)
        {
            if (closed || WorldController.Instance.IsLocalRoomOwner) return;
            if (!string.IsNullOrEmpty(selectedWorldId)
                && string.Equals(
                    pendingRemoteSceneSwitch?.TargetWorldId,
                    selectedWorldId,
                    StringComparison.Ordinal))
            {
                return;
            }
            TaskExtensions.Forget(ApplyRoomWorldSelectionAsync(selectedWorldId), "LSSS_World.ApplyRoomWorldSelection");
        }

        /// <summary>
        /// Follows the room's selected world. An empty id clears the live world and waits for the
        /// owner, the same id as the open world does nothing, and any other id triggers a cut
        /// switch to that scene. A 404 from the cloud API is handled like an empty selection.
        /// Cancellation and all other exceptions are swallowed, so the un-awaited task never
        /// faults.
        /// </summary>
        private async Task ApplyRoomWorldSelectionAsync(string selectedWorldId)
        {
            try
            {
                if (string.IsNullOrEmpty(selectedWorldId))
                {
                    ClearLiveWorld();
                    SetWaitingForOwner(true);
                    return;
                }
                if (string.Equals(worldId, selectedWorldId, StringComparison.Ordinal)) return;
                await SwitchToCloudSceneAsync(
                    selectedWorldId,
                    WorldSceneSwitchOptions.Cut,
                    false);
            }
            catch (CloudApiException exception) when (exception.StatusCode == 404)
            {
                ClearLiveWorld();
                SetWaitingForOwner(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For the world that is open and owned locally, the rename is applied in memory, sent to
        /// the room as a committed sync operation, marked dirty and saved through the normal save
        /// path. Any other world is fetched and updated directly. Because includeRevision is true,
        /// the request carries the fetched detail's revision as its base.
        /// </summary>
        private async Task RenameCloudWorldAsync(CloudApiClient.WorldSummary summary, string name)
        {
            if (summary.Id == worldId && WorldController.Instance.IsLocalWorldOwner)
            {
                worldName = name;
                WorldController.Instance.SubmitCommittedOperation(
                    new WorldSyncOperation
                    {
                        Kind = WorldSyncOperationKind.WorldRename,
                        DisplayName = name
                    });
                MarkCloudDirty("RenameCloudWorldAsync");
                await StartCloudSave(lifetime.Token);
                return;
            }
            var detail = await WorldApi.GetWorldAsync(summary.Id, lifetime.Token);
            await WorldApi.UpdateWorldAsync(
                summary.Id,
                BuildWriteRequestFromDetail(detail, name, true),
                lifetime.Token);
        }

        /// <summary>
        /// Copies a world into a new one after passing the same check as world creation. A refused
        /// check throws OperationCanceledException. Ids are regenerated for the copy, and the new
        /// world is created but not opened.
        /// </summary>
        private async Task DuplicateCloudWorldAsync(
            CloudApiClient.WorldSummary summary,
            string name,
            WorldCanvasSize? canvas)
        {
            // ワールド作成と同じ確認を通す
            if (!await EnsureWorldSnsAsync(WorldSnsAction.CreateWorld))
            {
                throw new OperationCanceledException();
            }
            var detail = await WorldApi.GetWorldAsync(summary.Id, lifetime.Token);
            // includeRevision is false, so the copy has no base revision and gets fresh group ids.
            // regenerateEntityIds is true, so object and item ids are remapped as well.
            var request = BuildWriteRequestFromDetail(detail, name, false, true);
            // 寸法を変えて複製する時は、作成前に座標を新しいキャンバスへ変換する
            var source = DetailCanvas(detail);
            // With no target canvas, or one equal to the source canvas, the geometry is copied
            // unchanged.
            if (canvas is WorldCanvasSize target && target != source)
            {
                ConvertRequestCanvas(request, source, target);
            }
            await WorldApi.CreateWorldAsync(request, lifetime.Token);
            RefreshBroadcastPanel();
        }

        /// <summary>
        /// Rewrites a write request in place for a different canvas size. Top-level objects and
        /// every item are moved and resized, and item font sizes are scaled by the horizontal
        /// factor only. Avatar placements are dropped, and the output short side is reset when the
        /// new canvas does not offer it.
        /// </summary>
        private static void ConvertRequestCanvas(
            CloudApiClient.WorldWriteRequest request,
            WorldCanvasSize from,
            WorldCanvasSize to)
        {
            // Only the horizontal scale factor from the transform is used, and only for font
            // scaling.
            var (scaleX, _, _) = WorldCanvasConversion.Transform(from, to);
            foreach (var owned in request.Objects)
            {
                // 親を持つものは変換しない
                if (!string.IsNullOrEmpty(owned.OwnerItemId)) continue;
                var converted = WorldCanvasConversion.ConvertRect(
                    new WorldRect(owned.X, owned.Y, owned.Width, owned.Height), from, to);
                owned.X = converted.X;
                owned.Y = converted.Y;
                owned.Width = converted.Width;
                owned.Height = converted.Height;
            }
            foreach (var item in request.Items)
            {
                var converted = WorldCanvasConversion.ConvertRect(
                    new WorldRect(item.X, item.Y, item.Width, item.Height), from, to);
                item.X = converted.X;
                item.Y = converted.Y;
                item.Width = converted.Width;
                item.Height = converted.Height;
                item.ConfigurationJson = WorldCanvasConversion.ScaleFontSize(
                    item.ConfigurationJson, scaleX);
            }
            // アバターの配置は引き継がない
            request.Avatars = Array.Empty<CloudApiClient.WorldWriteAvatar>();
            request.CanvasWidth = to.Width;
            request.CanvasHeight = to.Height;
            // 新しい寸法で選べない出力短辺は既定に戻す
            if (!WorldCanvasRules.QualityChoices(to).Contains(request.OutputShortSide))
            {
                request.OutputShortSide = 1080;
                // The output width and height are reset together with the short side, so all three
                // describe the same 1080 resolution.
                var resolution = WorldCanvasRules.LegacyResolutionFor(1080);
                request.OutputWidth = resolution.Width;
                request.OutputHeight = resolution.Height;
            }
        }

        /// <summary>
        /// Turns a fetched world detail into a write request. With includeRevision true (update),
        /// BaseRevision is set and group ids are kept. With includeRevision false (new world), each
        /// group gets a new 32-hex-digit GUID in "N" format. When regenerateEntityIds is set,
        /// object and item ids come from WorldDuplicateIdMap, and owner references are remapped
        /// through the same map so children still point to their copied parent.
        /// </summary>
        private static CloudApiClient.WorldWriteRequest BuildWriteRequestFromDetail(
            CloudApiClient.WorldDetail detail,
            string name,
            bool includeRevision,
            bool regenerateEntityIds = false)
        {
            // 複製ではIDを振り直し、親子の対応を保つ
            var duplicateIds = regenerateEntityIds
                ? new WorldDuplicateIdMap(
                    detail.Objects.Select(x => x.Id),
                    detail.Items.Select(x => x.Id))
                : null;
            // 新しいワールドではグループIDも新しくする
            var duplicateGroupIds = includeRevision ? null : detail.Groups.ToDictionary(
                x => x.Id,
                _ => Guid.NewGuid().ToString("N"),
                StringComparer.Ordinal);
            // The background color is sent only when there is no BackgroundId, and it defaults to
            // "#FF000000", which is opaque black in the #AARRGGBB form used at creation. Object
            // AssetId and AssetSha256 are sent as null, while AssetKey and AssetReference are
            // copied. Empty OwnerItemId and GroupId values are sent as null. A group id missing
            // from the remap falls back to the original id.
            return new CloudApiClient.WorldWriteRequest
            {
                Name = name,
                BackgroundId = detail.BackgroundId,
                BackgroundColor = detail.BackgroundId == null
                    ? detail.BackgroundColor ?? "#FF000000"
                    : null,
                OutputWidth = detail.OutputWidth,
                OutputHeight = detail.OutputHeight,
                SyncFps = detail.SyncFps,
                OwnerCanMoveAllAvatars = detail.OwnerCanMoveAllAvatars,
                MembersCanMoveAllAvatars = detail.MembersCanMoveAllAvatars,
                AvatarInitialHeight = detail.AvatarInitialHeight,
                ShowStatusOverlays = detail.ShowStatusOverlays,
                AllowViewZoom = DetailViewSettings(detail).AllowZoom,
                BackgroundViewMode = WorldViewSettings.ModeStorage(
                    DetailViewSettings(detail).BackgroundMode),
                BackgroundParallax = DetailViewSettings(detail).BackgroundParallax,
                BackgroundViewZoom = DetailViewSettings(detail).BackgroundZoom,
                CanvasWidth = DetailCanvas(detail).Width,
                CanvasHeight = DetailCanvas(detail).Height,
                OutputShortSide = DetailShortSide(detail),
                YouTubeJson = detail.YouTubeJson,
                PostProcessJson = detail.PostProcessJson,
                BaseRevision = includeRevision ? detail.Revision : null,
                Objects = detail.Objects.Select(x => new CloudApiClient.WorldWriteObject
                {
                    Id = duplicateIds?.ObjectId(x.Id) ?? x.Id,
                    AssetKey = x.AssetKey,
                    AssetId = null,
                    AssetReference = x.AssetReference,
                    AssetSha256 = null,
                    DisplayName = x.DisplayName,
                    OriginalFileName = x.OriginalFileName,
                    SourceWidth = x.SourceWidth,
                    SourceHeight = x.SourceHeight,
                    X = x.X,
                    Y = x.Y,
                    Width = x.Width,
                    Height = x.Height,
                    Rotation = x.Rotation,
                    Flip = x.Flip,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    OwnerItemId = string.IsNullOrEmpty(x.OwnerItemId)
                        ? null
                        : duplicateIds?.ItemId(x.OwnerItemId) ?? x.OwnerItemId,
                    OwnerData = x.OwnerData,
                    GroupId = string.IsNullOrEmpty(x.GroupId)
                        ? null
                        : duplicateGroupIds?.GetValueOrDefault(x.GroupId) ?? x.GroupId,
                    ZIndex = x.ZIndex
                }).ToArray(),
                Avatars = detail.Avatars.Select(x => new CloudApiClient.WorldWriteAvatar
                {
                    UserId = x.UserId,
                    FootX = x.FootX,
                    FootY = x.FootY,
                    Height = x.Height,
                    ZIndex = x.ZIndex
                }).ToArray(),
                Items = detail.Items.Select(x => new CloudApiClient.WorldWriteItem
                {
                    Id = duplicateIds?.ItemId(x.Id) ?? x.Id,
                    ItemKind = x.ItemKind,
                    X = x.X,
                    Y = x.Y,
                    Width = x.Width,
                    Height = x.Height,
                    Rotation = x.Rotation,
                    Flip = x.Flip,
                    ZIndex = x.ZIndex,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    ConfigurationJson = x.ConfigurationJson,
                    RuntimeStateJson = x.RuntimeStateJson,
                    OwnerItemId = string.IsNullOrEmpty(x.OwnerItemId)
                        ? null
                        : duplicateIds?.ItemId(x.OwnerItemId) ?? x.OwnerItemId,
                    OwnerData = x.OwnerData,
                    GroupId = string.IsNullOrEmpty(x.GroupId)
                        ? null
                        : duplicateGroupIds?.GetValueOrDefault(x.GroupId) ?? x.GroupId
                }).ToArray(),
                Groups = detail.Groups.Select(x => new CloudApiClient.WorldWriteGroup
                {
                    Id = duplicateGroupIds?.GetValueOrDefault(x.Id) ?? x.Id,
                    Name = x.Name,
                    IsVisible = x.IsVisible,
                    IsLocked = x.IsLocked,
                    Hotkey = x.Hotkey,
                    SortOrder = x.SortOrder
                }).ToArray()
            };
        }

        /// <summary>
        /// Replaces the whole scene with a world detail. The steps run in order: broadcast mode is
        /// turned off, then identity and revision, settings, canvas, groups, images, items,
        /// background and avatars are applied, and finally overlays, windows and undo history are
        /// refreshed. Values the rules reject fall back to defaults: 1920x1080 output, SyncFps 0
        /// and avatar height 256.
        /// </summary>
        private async Task ApplyCloudWorldAsync(CloudApiClient.WorldDetail detail)
        {
            ApplyBroadcastModeState(false);
            worldId = detail.Id;
            worldName = detail.Name;
            worldOwnerId = detail.OwnerId;
            worldOwnerName = detail.OwnerName;
            worldOwnerAvatar = detail.OwnerAvatar;
            activationProof = detail.ActivationProof;
            cloudRevision = detail.Revision;
            cloudDirty = false;
            // The output width and height are checked as a pair, so an unsupported pair resets
            // both to 1920x1080 together.
            scene.Settings.OutputWidth = WorldSettingsRules.IsSupportedResolution(
                detail.OutputWidth,
                detail.OutputHeight)
                ? detail.OutputWidth
                : 1920;
            scene.Settings.OutputHeight = WorldSettingsRules.IsSupportedResolution(
                detail.OutputWidth,
                detail.OutputHeight)
                ? detail.OutputHeight
                : 1080;
            // 寸法が変わる時は先に切り替え、下のアバター復元とアイテム作成を正しい寸法で行う
            var canvasChanged = DetailCanvas(detail) != StageCanvas;
            ApplyDetailCanvas(scene.Settings, detail);
            if (canvasChanged) OnCanvasChanged();
            scene.Settings.SyncFps = WorldSettingsRules.IsSupportedSyncFps(detail.SyncFps)
                ? detail.SyncFps
                : 0;
            scene.Settings.OwnerCanMoveAllAvatars = detail.OwnerCanMoveAllAvatars;
            scene.Settings.MembersCanMoveAllAvatars = detail.MembersCanMoveAllAvatars;
            scene.Settings.AvatarInitialHeight = WorldSettingsRules.IsValidAvatarInitialHeight(
                detail.AvatarInitialHeight)
                ? detail.AvatarInitialHeight
                : 256;
            scene.Settings.ShowStatusOverlays = detail.ShowStatusOverlays;
            var viewSettings = DetailViewSettings(detail);
            viewSettings.ApplyTo(scene.Settings);
            MarkViewTransformChanged();
            scene.Settings.PostProcess = WorldPostProcessRules.Parse(detail.PostProcessJson);
            scene.Settings.KeyboardWalk = WorldKeyboardWalkStorage.Read(detail.PostProcessJson);
            scene.Settings.YouTube = WorldYouTubeSettings.FromJson(detail.YouTubeJson);
            postProcessBypass = false;
            ApplyStatusOverlayVisibility();
            WorldController.Instance.UpdateEditPolicy(scene.Settings);
            scene.Groups.Clear();
            // Groups are rebuilt in SortOrder order.
            foreach (var group in detail.Groups.OrderBy(x => x.SortOrder))
            {
                scene.Groups.Add(new WorldDisplayGroupState
                {
                    GroupId = group.Id,
                    Name = group.Name,
                    IsVisible = group.IsVisible,
                    IsLocked = group.IsLocked,
                    Hotkey = group.Hotkey,
                    SortOrder = group.SortOrder
                });
            }
            scene.Images.Clear();
            // Objects are added in ZIndex order, and each rectangle is clamped to the extended
            // placement area of the canvas just applied. AssetKey starts blank and IsUploading
            // starts true until the remote image load finishes. A blank display name falls back to
            // the object id, and a blank file name falls back to the source display name.
            foreach (var source in detail.Objects.OrderBy(x => x.ZIndex))
            {
                var rect = WorldObjectGeometry.ClampToScene(
                    new WorldRect(source.X, source.Y, source.Width, source.Height),
                    WorldPlacementArea.ExtendedOf(scene.Settings.Canvas));
                var image = new WorldImageState
                {
                    ObjectId = source.Id,
                    AssetKey = "",
                    AssetId = source.AssetId,
                    AssetSha256 = source.AssetSha256,
                    AssetReference = source.AssetReference,
                    DisplayName = string.IsNullOrWhiteSpace(source.DisplayName) ? source.Id : source.DisplayName,
                    OriginalFileName = string.IsNullOrWhiteSpace(source.OriginalFileName) ? source.DisplayName : source.OriginalFileName,
                    X = rect.X,
                    Y = rect.Y,
                    Width = rect.Width,
                    Height = rect.Height,
                    SourceWidth = source.SourceWidth,
                    SourceHeight = source.SourceHeight,
                    IsUploading = true,
                    IsVisible = source.IsVisible,
                    IsLocked = source.IsLocked,
                    OwnerItemId = source.OwnerItemId,
                    GroupId = source.GroupId,
                    ZOrder = source.ZIndex
                };
                ApplyStoredOrientation(image, source.Rotation, source.Flip);
                scene.Images.Add(image);
                // Image loads are started without awaiting. LoadCloudWorldAsync waits on them
                // afterwards by polling IsUploading.
                TaskExtensions.Forget(LoadRemoteImageAsync(image), "LSSS_World.LoadRemoteImage");
            }
            scene.Items.Clear();
            foreach (var source in detail.Items.OrderBy(x => x.ZIndex))
            {
                // An item is left out entirely when its kind name is unknown or when its
                // configuration or runtime JSON cannot be applied. Unlike images, item rectangles
                // are not clamped.
                if (!WorldItemCatalog.TryParseStorageName(source.ItemKind, out var itemKind)) continue;
                WorldItemState item = WorldItemFactory.Create(itemKind, source.Id, new WorldRect(
                    source.X,
                    source.Y,
                    source.Width,
                    source.Height));
                item.IsVisible = source.IsVisible;
                item.IsLocked = source.IsLocked;
                item.GroupId = source.GroupId;
                item.ZOrder = source.ZIndex;
                if (!WorldItemSerializer.TryApplyConfiguration(item, source.ConfigurationJson)) continue;
                if (!WorldItemSerializer.TryApplyRuntime(item, source.RuntimeStateJson)) continue;
                (item as WorldRouletteItemState)?.SettleStored();
                (item as WorldDiceItemState)?.SettleStored();
                (item as WorldBuzzerItemState)?.ClearStored();
                (item as WorldYouTubeCommentItemState)?.SettleStored();
                // Orientation is applied after the stored state, then the item is added. Roulette,
                // dice and YouTube comment items are settled and buzzer items cleared before this
                // point.
                ApplyStoredOrientation(item, source.Rotation, source.Flip);
                scene.Items.Add(item);
            }
            // Stacking order is normalized once, after both images and items are in place.
            scene.NormalizeStackedOrder();
            // Item settings windows are closed when their item did not survive the rebuild.
            CloseItemSettingsWindowsForMissingItems();
            // The image background is used only when both the id and the path are non-blank.
            // Otherwise the color mode is used, an unparseable color becomes black, and the label
            // depends on whether BackgroundKind is "transparent".
            if (!string.IsNullOrWhiteSpace(detail.BackgroundId) &&
                !string.IsNullOrWhiteSpace(detail.BackgroundPath))
            {
                scene.Background.Mode = WorldBackgroundMode.Image;
                scene.Background.BackgroundId = detail.BackgroundId;
                scene.Background.AssetReference = detail.BackgroundPath;
                scene.Background.DisplayName = detail.BackgroundName ?? "グラフィック背景";
                scene.Background.AssetKey = "";
                await LoadRemoteBackgroundAsync(
                    detail.BackgroundId,
                    detail.BackgroundPath);
            }
            else
            {
                scene.Background.Mode = WorldBackgroundMode.Color;
                scene.Background.BackgroundId = "";
                scene.Background.AssetReference = "";
                scene.Background.AssetKey = "";
                scene.Background.Color = ParseWorldColor(detail.BackgroundColor) ?? WorldColor.Black;
                scene.Background.DisplayName = detail.BackgroundKind == "transparent"
                    ? "透明"
                    : "単色";
            }
            // placedAvatarIds collects participants whose avatar got a stored placement, so the
            // later steps leave them alone. Stored placements for participants who have no avatar
            // yet are kept in decidedAvatarRects instead.
            var placedAvatarIds = new HashSet<string>(StringComparer.Ordinal);
            decidedAvatarRects.Clear();
            foreach (var placement in detail.Avatars)
            {
                var restored = scene.Avatars.Find(x => x.UserId == placement.UserId);
                if (restored == null)
                {
                    // まだアバターの無い参加者は、足元座標から決めた位置を覚えておく
                    decidedAvatarRects[placement.UserId] = WorldAvatarPlacement.FromFoot(
                        placement.FootX,
                        placement.FootY,
                        placement.Height);
                    continue;
                }
                placedAvatarIds.Add(restored.UserId);
                // The stored height is clamped to 64..6480, and the width follows the avatar
                // image's aspect, with the source height treated as at least 1. The foot point is
                // the bottom centre. For example, foot (960, 900), height 256 and a 200x400 source
                // give width 128 and the rectangle (896, 644, 128, 256).
                var height = Math.Clamp(
                    placement.Height,
                    64.0,
                    6480.0);
                var width = height * restored.SourceWidth / Math.Max(1.0, restored.SourceHeight);
                scene.SetRect(
                    new WorldObjectRef(WorldObjectKind.Avatar, restored.UserId),
                    new WorldRect(placement.FootX - width / 2.0, placement.FootY - height, width, height));
            }
            // 違う寸法へ切り替わった時だけ、配置の無いアバターを空いた場所へ置き直す
            if (canvasChanged)
            {
                // Free spots are searched around the placed avatars. The unplaced ones are ordered
                // by UserId, so the result is the same on every load. Each new rectangle joins the
                // occupied list, so later avatars avoid it.
                var occupied = scene.Avatars
                    .Where(x => placedAvatarIds.Contains(x.UserId))
                    .Select(x => new WorldRect(x.X, x.Y, x.Width, x.Height))
                    .ToList();
                var placementIndex = 0;
                foreach (var restored in scene.Avatars.Where(x => !placedAvatarIds.Contains(x.UserId))
                    .OrderBy(x => x.UserId, StringComparer.Ordinal)
                    .ToList())
                {
                    var height = scene.Settings.AvatarInitialHeight;
                    var unfitted = WorldAvatarPlacement.FindFreeInitialRect(
                        placementIndex++,
                        height,
                        occupied,
                        StageCanvas);
                    var rect = WorldAvatarPlacement.FitToSourceAspect(
                        unfitted,
                        restored.SourceWidth,
                        restored.SourceHeight,
                        StageCanvas);
                    occupied.Add(rect);
                    scene.SetRect(new WorldObjectRef(WorldObjectKind.Avatar, restored.UserId), rect);
                }
            }
            else
            {
                // On the same canvas, an avatar without a stored placement keeps its x and bottom
                // edge and is resized to the initial height. For example, Y=500 with height 300
                // and an initial height of 256 becomes Y=544, with the bottom still at 800.
                foreach (var restored in scene.Avatars.Where(x => !placedAvatarIds.Contains(x.UserId)))
                {
                    var height = (double)scene.Settings.AvatarInitialHeight;
                    var width = height * restored.SourceWidth
                        / Math.Max(1.0, restored.SourceHeight);
                    scene.SetRect(
                        new WorldObjectRef(WorldObjectKind.Avatar, restored.UserId),
                        new WorldRect(restored.X, restored.Y + restored.Height - height, width, height));
                }
            }
            // The selection is cleared and the status shows the loaded revision.
            selection = WorldObjectRef.None;
            cloudStatus = $"rev.{cloudRevision} 読み込み済み";
            SetLoadedWorldThumbnail(detail.ThumbnailSha256);
            MigrateLocalLocks();
            tracedFrames = 3;
            RefreshSelectionOverlay();
            UpdateStatus();
            broadcastPanelWindow?.SetCurrentWorld(worldId);
            RefreshBroadcastPostProcess();
            SceneCanvas.Invalidate();
            RefreshImageListWindow();
            RefreshItemListWindow("ApplyCloudWorldAsync");
            EnsureSceneFontsAvailable();
            TaskExtensions.Forget(EnsureSceneAssetsAsync(), "LSSS_World.EnsureSceneAssets");
            TaskExtensions.Forget(EnsureVisiblePictureAssetsAsync(), "LSSS_World.EnsureVisiblePictureAssets");
            // Undo history is reset so undo steps from the previous world cannot be applied to
            // this one.
            ResetUndoHistory();
            NoticeSaveBackupOnOpen(detail.Id);
        }

        /// <summary>
        /// Applies a stored rotation and flip to any stacked object. Both images and items use it
        /// when they are restored.
        /// </summary>
        internal static void ApplyStoredOrientation(IWorldStackedObject value, double rotation, int flip)
        {
            WorldSyncOrientation.ApplyStored(value, rotation, flip);
        }
    }
}
