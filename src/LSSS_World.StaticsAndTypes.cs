/*
 * Holds small window helpers, static lookup tables and helper classes for the world window. Most
 * of the nested classes carry captured state, such as an owner window, a target id, an operation
 * or id maps, and expose methods that act as predicates or callbacks over scene lists and cloud
 * records. DuplicateMapping turns cloud object, item and group info into write records with
 * remapped ids. The two async file methods first check editing mode and SNS upload permission,
 * then open a file dialog and pass the chosen StorageFile to the image-adding paths. From the
 * dialog onward, they report any failure as an error toast.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Windows.Storage;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_World : Microsoft.UI.Xaml.Window, Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// The field is cleared before Dismiss is called, so a re-entrant call during dismissal sees
    /// null and does not dismiss the same handle twice.
    /// </summary>
    private void DismissSaveFailureToast()
    {
        var previous = saveFailureToast;
        saveFailureToast = null;
        previous?.Dismiss();
    }

    /// <summary>
    /// Turns the scene's Try pattern into a nullable value: null when the scene has no rectangle
    /// for the reference.
    /// </summary>
    private WorldRect? TryGetObjectRect(WorldObjectRef reference) =>
        scene.TryGetRect(reference, out var rect) ? rect : null;

    /// <summary>
    /// Starts the async paste without awaiting it. The task goes to Forget with the label
    /// "LSSS_World.PasteFromClipboard" built from the two names.
    /// </summary>
    private void PasteFromClipboard() =>
        TaskExtensions.Forget(PasteFromClipboardAsync(), nameof(LSSS_World) + "." + nameof(PasteFromClipboard));

    /// <summary>
    /// Defers opening the palette to a later pass of the UI queue instead of opening it inside the
    /// current handler. The TryEnqueue result is ignored, so if the queue refuses the work the
    /// palette does not open.
    /// </summary>
    private void OpenMvCuePaletteLater() =>
        uiQueue.TryEnqueue(() => OpenMvCuePalette(null));

    /// <summary>
    /// Records the message under the "vrm-figure" key and shows it as a warning toast. It returns
    /// the same string so a caller can report the message and use it in one expression.
    /// </summary>
    private string ReportVrmFigureIssue(string message)
    {
        RenderDiagnostics.Record("vrm-figure", message);
        ShowWorldToast(message, ToastLevel.Warning);
        return message;
    }

    /// <summary>
    /// A family counts as resolved when it is null or empty, available per AppFonts, or already in
    /// declinedFonts. Only a non-empty, unavailable, not-yet-declined name gives false.
    /// </summary>
    private bool IsFontResolved(string family) =>
        string.IsNullOrEmpty(family) || AppFonts.IsAvailable(family) || declinedFonts.Contains(family);

    /// <summary>
    /// Pairs a cloud world detail with the scene model built for it; both must be set at
    /// initialization.
    /// </summary>
    private sealed class PreparedCloudScene
    {
        public required CloudApiClient.WorldDetail Detail { get; init; }

        public required WorldSceneModel Model { get; init; }
    }

    /// <summary>
    /// ProtectedCursor is not public on UIElement, so it is looked up by reflection with instance
    /// and non-public flags. GetProperty yields null when no such property exists.
    /// </summary>
    private static readonly PropertyInfo ProtectedCursorProperty =
        typeof(UIElement).GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic);

    // Win32 system cursors that map onto the WinAppSDK InputSystemCursorShape vocabulary.
    private static readonly (int CursorId, InputSystemCursorShape Shape)[] StandardCursorIds =
    [
        (32649, InputSystemCursorShape.Hand),           // IDC_HAND
        (32513, InputSystemCursorShape.IBeam),          // IDC_IBEAM
        (32515, InputSystemCursorShape.Cross),          // IDC_CROSS
        (32646, InputSystemCursorShape.SizeAll),        // IDC_SIZEALL
        (32644, InputSystemCursorShape.SizeWestEast),   // IDC_SIZEWE
        (32645, InputSystemCursorShape.SizeNorthSouth), // IDC_SIZENS
        (32642, InputSystemCursorShape.SizeNorthwestSoutheast), // IDC_SIZENWSE
        (32643, InputSystemCursorShape.SizeNortheastSouthwest), // IDC_SIZENESW
        (32648, InputSystemCursorShape.UniversalNo),    // IDC_NO
        (32514, InputSystemCursorShape.Wait),           // IDC_WAIT
        (32650, InputSystemCursorShape.AppStarting),    // IDC_APPSTARTING
        (32651, InputSystemCursorShape.Help),           // IDC_HELP
    ];

    /// <summary>
    /// Three-second debounce window for cloud saves.
    /// </summary>
    private static readonly TimeSpan CloudSaveDebounce = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Observed and Handled start empty. ObservedSinceMs is a millisecond timestamp for the current
    /// Observed value.
    /// </summary>
    // SetlistTracker stands in LSSS_World.axaml.cs

    private static readonly int[] LayoutGridSizes = [10, 20, 40, 80, 160];

    /// <summary>
    /// Four corners in top-left, top-right, bottom-left, bottom-right order.
    /// </summary>
    private static readonly WorldResizeCorner[] ResizeCorners =
        [WorldResizeCorner.TopLeft, WorldResizeCorner.TopRight, WorldResizeCorner.BottomLeft, WorldResizeCorner.BottomRight];

    /// <summary>
    /// Computed once during static initialization of the class; a null value means no override
    /// applies.
    /// </summary>
    private static readonly WorldViewSettings? TestViewSettingsOverride = ParseTestViewSettingsOverride();

    /// <summary>
    /// Four delays of 80, 60, 140 and 280 ms, which add up to 560 ms if every one is waited out.
    /// </summary>
    private static readonly int[] ClipboardReadRetryDelaysMs = [80, 60, 140, 280];

    private static readonly FontRole[] WorldFontRoles =
        [FontRole.SongTitle, FontRole.Lyrics, FontRole.MemberName, FontRole.Clock, FontRole.WorldText];

    /// <summary>
    /// Tests group membership by comparing the stacked object's GroupId with the group's,
    /// ordinally. The owner is reached through filters, so filters must be set. A missing object
    /// gives a null GroupId, which matches only a group whose GroupId is also null.
    /// </summary>
    private sealed class GroupMemberMatch
    {
        public WorldDisplayGroupState group;
        public SyncOperationMatch filters;

        public bool IsGroupMember(WorldObjectRef reference) =>
            string.Equals(filters.owner.FindStackedObject(reference)?.GroupId, group.GroupId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Bundles a sync operation with its owner window. Avatars are matched on TargetUserId, images
    /// and items on ObjectId, and the group variants on GroupId, so each method can serve as a
    /// predicate over a scene list.
    /// </summary>
    private sealed class SyncOperationMatch
    {
        public WorldSyncOperation operation;
        public LSSS_World owner;
        public Func<WorldImageState, bool> imageFilter;
        public Func<WorldItemState, bool> itemFilter;

        public bool MatchesAvatar1(WorldAvatarState x) => x.UserId == operation.TargetUserId;

        public bool MatchesAvatar2(WorldAvatarState x) => x.UserId == operation.TargetUserId;

        public bool MatchesAvatar3(WorldAvatarState x) => x.UserId == operation.TargetUserId;

        public bool MatchesImage1(WorldImageState x) => x.ObjectId == operation.ObjectId;

        public bool MatchesImage2(WorldImageState x) => x.ObjectId == operation.ObjectId;

        public bool MatchesImage3(WorldImageState x) => x.ObjectId == operation.ObjectId;

        public bool MatchesImage4(WorldImageState x) => x.ObjectId == operation.ObjectId;

        public bool MatchesItem1(WorldItemState x) => x.ItemId == operation.ObjectId;

        public bool MatchesItem2(WorldItemState x) => x.ItemId == operation.ObjectId;

        public bool MatchesItem3(WorldItemState x) => x.ItemId == operation.ObjectId;

        public bool MatchesItem4(WorldItemState x) => x.ItemId == operation.ObjectId;

        public bool MatchesItem5(WorldItemState x) => x.ItemId == operation.ObjectId;

        public bool MatchesItem6(WorldItemState x) => x.ItemId == operation.ObjectId;

        /// <summary>
        /// Uses ==, so an image with a null GroupId matches when the operation's GroupId is also
        /// null.
        /// </summary>
        public bool MatchesImageGroup(WorldImageState x) => x.GroupId == operation.GroupId;

        public bool MatchesItemGroup(WorldItemState x) => x.GroupId == operation.GroupId;

        public bool MatchesItem7(WorldItemState x) => x.ItemId == operation.ObjectId;
    }

    /// <summary>
    /// Ten names, with "none" first.
    /// </summary>
    private static readonly string[] YouTubeFailureNames =
        ["none", "http", "timeout", "no_initial_data", "no_chat_renderer",
         "no_continuation", "bad_json", "no_video_info", "no_channel_info", "disabled"];

    /// <summary>
    /// Stateless predicates reached through one shared Instance, so using them allocates no helper
    /// per call.
    /// </summary>
    private sealed class LambdaHelpers
    {
        public static readonly LambdaHelpers Instance = new();

        internal bool IsClipboardMonitored(WorldCurrentTopicItemState item)
        {
            return item.ClipboardMonitoringEnabled;
        }

        internal bool IsStorageFile(IStorageItem x)
        {
            return x is StorageFile;
        }

        /// <summary>
        /// Requires both a non-null Children list and an exact text match, so a leaf action with
        /// the same label does not match.
        /// </summary>
        internal bool IsOtherSubmenu(MenuAction action)
        {
            return action.Children != null && action.Text == "その他";
        }

        /// <summary>
        /// The property pattern is true only for comment items whose IsFalling is set; any other
        /// item type gives false.
        /// </summary>
        internal bool IsFallingComment(WorldItemState x)
        {
            return x is WorldYouTubeCommentItemState { IsFalling: true };
        }

        /// <summary>
        /// An empty author or one of only whitespace counts as blank.
        /// </summary>
        internal bool HasBlankAuthor(YouTubeChatMessage m)
        {
            return m.Author.Trim().Length == 0;
        }
    }

    /// <summary>
    /// Creates the progress toast lazily on the first Report and updates it on later calls. Dismiss
    /// clears the handle, so the next Report shows a fresh toast.
    /// </summary>
    private sealed class ProgressToastState
    {
        public PribeZa.ToastHandle progress;
        public LSSS_World owner;

        internal void Report(string text)
        {
            if (progress == null)
            {
                progress = PribeZa.Toast.ShowProgress(text, owner);
            }
            else
            {
                progress.Update(text);
            }
        }

        internal void Dismiss()
        {
            progress?.Dismiss();
            progress = null;
        }
    }

    private sealed class CommentRainToggleState
    {
        public string itemId;
        public LSSS_World owner;

        internal bool Matches(WorldItemState x) => x.ItemId == itemId;

        /// <summary>
        /// Flips Paused, then hands the whole item to SubmitItemConfigure so the new state goes
        /// through the item configure path.
        /// </summary>
        internal void TogglePaused(WorldYouTubeCommentRainItemState r)
        {
            r.Paused = !r.Paused;
            owner.SubmitItemConfigure(r);
        }
    }

    private sealed class SameAssetMatch
    {
        public WorldImageState source;

        /// <summary>
        /// Requires the same AssetId and a non-empty AssetKey. For example, with source AssetId
        /// "a", an image with AssetId "a" and AssetKey "" does not match.
        /// </summary>
        internal bool Matches(WorldImageState x) => x.AssetId == source.AssetId && x.AssetKey.Length > 0;
    }

    /// <summary>
    /// Rewrites cloud records for duplication: object and item ids go through duplicateIds, and
    /// group ids go through duplicateGroupIds. When either map is null, the original value is kept.
    /// </summary>
    private sealed class DuplicateMapping
    {
        public WorldDuplicateIdMap duplicateIds;
        public Dictionary<string, string> duplicateGroupIds;

        /// <summary>
        /// Example: with the map {g1→g9}, "g1" becomes "g9" and "g2" stays "g2".
        /// </summary>
        internal string MapGroupId(string source) =>
            duplicateGroupIds is not null && duplicateGroupIds.TryGetValue(source, out var replacement) ? replacement : source;

        /// <summary>
        /// Only Id and OwnerItemId are remapped through duplicateIds, and GroupId through
        /// MapGroupId; every other field is copied. If the map returns null for an id, ?? keeps the
        /// original.
        /// </summary>
        internal CloudApiClient.WorldWriteObject ToWriteObject(CloudApiClient.WorldObjectInfo x) => new()
        {
            Id = duplicateIds?.ObjectId(x.Id) ?? x.Id,
            AssetId = x.AssetId,
            X = x.X,
            Y = x.Y,
            Width = x.Width,
            Height = x.Height,
            ZIndex = x.ZIndex,
            DisplayName = x.DisplayName,
            OriginalFileName = x.OriginalFileName,
            IsVisible = x.IsVisible,
            IsLocked = x.IsLocked,
            OwnerItemId = duplicateIds?.ItemId(x.OwnerItemId) ?? x.OwnerItemId,
            GroupId = MapGroupId(x.GroupId),
            Rotation = x.Rotation,
            Flip = x.Flip
        };

        /// <summary>
        /// Besides Id, both JSON blobs pass through StoredJson; a null result falls back to the
        /// original text.
        /// </summary>
        internal CloudApiClient.WorldWriteItem ToWriteItem(CloudApiClient.WorldItemInfo x) => new()
        {
            Id = duplicateIds?.ItemId(x.Id) ?? x.Id,
            ItemKind = x.ItemKind,
            X = x.X,
            Y = x.Y,
            Width = x.Width,
            Height = x.Height,
            ZIndex = x.ZIndex,
            IsVisible = x.IsVisible,
            IsLocked = x.IsLocked,
            ConfigurationJson = duplicateIds?.StoredJson(x.ConfigurationJson) ?? x.ConfigurationJson,
            RuntimeStateJson = duplicateIds?.StoredJson(x.RuntimeStateJson) ?? x.RuntimeStateJson,
            GroupId = MapGroupId(x.GroupId),
            Rotation = x.Rotation,
            Flip = x.Flip
        };

        /// <summary>
        /// Uses the same group map as the objects' and items' GroupId, so remapped members still
        /// refer to their remapped group.
        /// </summary>
        internal CloudApiClient.WorldWriteGroup ToWriteGroup(CloudApiClient.WorldGroupInfo x) => new()
        {
            Id = MapGroupId(x.Id),
            Name = x.Name,
            IsVisible = x.IsVisible,
            IsLocked = x.IsLocked,
            Hotkey = x.Hotkey,
            SortOrder = x.SortOrder
        };
    }

    /// <summary>
    /// Images match on ObjectId and items on ItemId, both against the same target.Id.
    /// </summary>
    private sealed class ObjectRefMatch
    {
        public WorldObjectRef target;

        internal bool MatchesImage(WorldImageState x) => x.ObjectId == target.Id;

        internal bool MatchesItem(WorldItemState x) => x.ItemId == target.Id;
    }

    private sealed class MvCueLookup
    {
        public string itemId;
        public LSSS_World owner;

        /// <summary>
        /// With an explicit id, the item must exist and be an MV lyrics item, or an
        /// ArgumentException is thrown. With a null or empty id, it falls back to
        /// DefaultMvCueItemId and returns null when there is no default or the default is not an MV
        /// lyrics item.
        /// </summary>
        internal WorldMvLyricsItemState Resolve()
        {
            if (!string.IsNullOrEmpty(itemId))
            {
                return owner.scene.Items.Find(x => x.ItemId == itemId) as WorldMvLyricsItemState
                    ?? throw new ArgumentException($"no MV lyrics item '{itemId}'.");
            }

            var defaultItemId = owner.DefaultMvCueItemId();
            return defaultItemId == null ? null : owner.scene.Items.Find(x => x.ItemId == defaultItemId) as WorldMvLyricsItemState;
        }

        internal bool Matches(WorldItemState x) => x.ItemId == itemId;
    }

    private sealed class ItemIdMatch
    {
        public string id;

        internal bool Matches(WorldItemState x) => x.ItemId == id;
    }

    private sealed class BackgroundUploadState
    {
        public LSSS_World owner;
        public byte[] png;
        public string backgroundName;
        public int retries;
        public CloudApiClient.WorldBackgroundInfo uploaded;

        internal Task<CloudApiClient.WorldBackgroundInfo> UploadAsync(CancellationToken ct) =>
            owner.WorldApi.UploadWorldBackgroundAsync(png, backgroundName, ct);

        /// <summary>
        /// Returns false without logging once the window is closed. Otherwise it logs
        /// attempt/retries, the byte count and the error code, puts the attempt count (such as 2/3)
        /// into the cloud status, refreshes the status and returns true.
        /// </summary>
        internal bool OnRetry(int attempt, CloudApiException failure)
        {
            if (owner.closed)
            {
                return false;
            }

            AppLog.Warn(
                "World",
                $"background upload failed, retry {attempt}/{retries}: {backgroundName} " +
                $"({png.Length} bytes) {failure.ErrorCode}: {failure.Message}");
            owner.cloudStatus = $"{backgroundName} の登録に時間がかかっています。再試行しています ({attempt}/{retries})";
            owner.UpdateStatus();
            return true;
        }

        /// <summary>
        /// uploaded must be set before this is used; ids are compared ordinally.
        /// </summary>
        internal bool IsOtherBackground(CloudApiClient.WorldBackgroundInfo x) => !string.Equals(x.Id, uploaded.Id,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// The mode and permission checks run outside the try, so only failures from the dialog onward
    /// become an error toast. A cancelled dialog with a null or empty path returns silently.
    /// </summary>
    private async Task AddPictureImageFromFileAsync(WorldPictureItemState picture)
    {
        if (!RequireEditingMode("ピクチャー画像の追加")) return;
        if (!await EnsureWorldSnsAsync(WorldSnsAction.UploadImage)) return;
        try
        {
            var path = FileDialogs.OpenFile(
                WindowNative.GetWindowHandle(this), "額へ入れる画像", "画像 (PNG / JPEG / GIF / WebP / BMP)",
                ".png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp", "");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            await AddPictureImageAsync(picture, file, true);
        }
        catch (Exception ex)
        {
            ShowWorldToast("画像を額へ入れられませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }

    private async Task PlaceImageFromFileAsync()
    {
        if (!RequireEditingMode("画像の配置")) return;
        if (!await EnsureWorldSnsAsync(WorldSnsAction.UploadImage)) return;
        try
        {
            var path = FileDialogs.OpenFile(
                WindowNative.GetWindowHandle(this), "画像を配置", "画像 (PNG / JPEG / GIF / WebP / BMP)",
                ".png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp", "");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            // Places the image at the canvas centre in its own coordinates; a 1280×720 canvas
            // gives (640, 360).
            var center = new Windows.Foundation.Point(
                SceneCanvas.ActualWidth / 2d, SceneCanvas.ActualHeight / 2d);
            await AddPngAsync(file, center, null);
        }
        catch (Exception ex)
        {
            ShowWorldToast("画像を配置できませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }
}
