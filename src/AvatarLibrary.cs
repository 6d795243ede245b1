/*
 * Keeps the account's avatar list in the app settings and caches each avatar's image as a PNG in a
 * local folder, named by a sanitized id. SyncAsync replaces the local list with the server's, then
 * downloads any missing images in the background. AddAsync, RemoveAsync and SwitchToAsync work
 * with the server while they update local state. Rename and Reorder change the local list first
 * and send the change to the server without waiting for it or reporting failures. Each change is
 * saved through Save and announced through Notify, and both of these swallow exceptions. When the
 * active avatar's cached image changes or becomes available, it is applied to the overlay and
 * world previews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// 登録したアバター画像のライブラリ。一覧・名前・並び順・使用中のアバターはアカウント側と同期し、
/// 画像は端末のフォルダ (AppSetting.CurrentSettingDir/AvatarLibrary/) に PNG でキャッシュする。
/// </summary>
internal static class AvatarLibrary
{
    /// <summary>スロットに表示してよい名前の長さ。</summary>
    public const int MaxNameLength = 24;

    /// <summary>ライブラリが置かれているディレクトリ。</summary>
    public static string Dir
        => Path.Combine(AppSetting.CurrentSettingDir, "AvatarLibrary");

    private static AppSetting.AvatarOverlaySetting Setting
        => AppSetting.Instance.uiSetting.avatarOverlay;

    /// <summary>登録・並び替え・削除など、一覧が変わったとき。UI はこれで表示を組み直す。</summary>
    public static event Action? Changed;

    /// <summary>切り替えが終わったら呼ばれる。引数はエラー文 (成功時は null)。</summary>
    public static event Action<string?>? SwitchCompleted;

    /// <summary>
    /// True only while SwitchToAsync runs. A second switch requested during that time is refused
    /// with a message and is not queued.
    /// </summary>
    public static bool IsSwitching { get; private set; }

    /// <summary>
    /// Stops SyncAsync runs from overlapping. A call made while a sync is in progress returns null
    /// at once, which is the same result as success.
    /// </summary>
    public static bool IsSyncing { get; private set; }

    public static int Count => Setting.avatars.Count;

    /// <summary>
    /// MaxItems starts at 32. A sync replaces it with the server's limit whenever the server
    /// reports a positive value.
    /// </summary>
    public static bool IsFull => Setting.avatars.Count >= MaxItems;

    /// <summary>いま使っているアバターの識別子。無ければ空。</summary>
    public static string ActiveId => Setting.activeAvatarId ?? "";

    public static IReadOnlyList<AvatarLibraryItem> Items
    {
        get
        {
            // Null entries and entries without an id are skipped, so Count can be larger than this
            // list. Each read builds fresh snapshots and checks once per entry whether its image
            // file exists.
            var items = new List<AvatarLibraryItem>(Setting.avatars.Count);
            foreach (var entry in Setting.avatars)
            {
                if (entry is not null && !string.IsNullOrEmpty(entry.id))
                    items.Add(ToItem(entry));
            }
            return items;
        }
    }

    /// <summary>
    /// Returns the first entry whose id matches. A null or empty id returns null without scanning,
    /// which is why Active is null when no avatar is active.
    /// </summary>
    public static AvatarLibraryItem? Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var entry in Setting.avatars)
        {
            if (entry is not null && entry.id == id) return ToItem(entry);
        }
        return null;
    }

    public static AvatarLibraryItem? Active => Find(ActiveId);

    /// <summary>
    /// The id is sanitized first, so ids that differ only in other characters share a file: "a-b"
    /// and "a.b" both map to "a_b.png".
    /// </summary>
    public static string PathFor(string id)
        => Path.Combine(Dir, SafeId(id) + ".png");

    public static async Task<string?> SyncAsync(CancellationToken ct = default)
    {
        if (IsSyncing) return null;
        var auth = SessionManager.Instance.AuthStore;
        // Guests and signed-out users get null, the same result as success, and the server is not
        // contacted.
        if (string.IsNullOrEmpty(auth.UserId) || auth.AuthType == "guest") return null;
        IsSyncing = true;
        try
        {
            var list = await SessionManager.Instance.CloudApi.ListFiguresAsync(ct).ConfigureAwait(true);
            ApplyServerList(list);
            // The image download is not awaited, so this returns before any image arrives. Changed
            // fires again later if at least one image was fetched.
            FetchMissingImagesAsync(ct).Forget("AvatarLibrary.FetchMissingImages");
            return null;
        }
        catch (CloudApiException ex) { return CloudAccountUi.DescribeApiError(ex); }
        catch (Exception) { return "アバターの一覧を取得できませんでした (通信できていないようです)。"; }
        finally { IsSyncing = false; }
    }

    /// <summary>
    /// Replaces the whole local list with the server's, in server order. Figures without an id are
    /// dropped. A blank name gets the smallest number not yet used among the entries built so far,
    /// so two unnamed figures become "1" and "2". A null active id becomes empty. After saving,
    /// cached images of ids no longer listed are deleted.
    /// </summary>
    private static void ApplyServerList(CloudApiClient.FigureListResult result)
    {
        // A limit of zero or less keeps the previous MaxItems.
        if (result.MaxFigures > 0) MaxItems = result.MaxFigures;
        var entries = new List<AppSetting.AvatarLibraryEntry>(result.Figures.Length);
        foreach (var figure in result.Figures)
        {
            if (string.IsNullOrEmpty(figure.Id)) continue;
            entries.Add(new AppSetting.AvatarLibraryEntry
            {
                id = figure.Id,
                name = string.IsNullOrWhiteSpace(figure.Name) ? DefaultNameFor(entries) : figure.Name,
                vrmId = figure.VrmId ?? "",
            });
        }
        Setting.avatars.Clear();
        Setting.avatars.AddRange(entries);
        Setting.activeAvatarId = result.ActiveFigureId ?? "";
        Save();
        EvictOrphanImages();
        Notify();
    }

    /// <summary>一覧に無くなったアバターの画像キャッシュを消す。</summary>
    private static void EvictOrphanImages()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Names are compared without regard to case. Any I/O error ends the sweep silently and
            // leaves the remaining files in place.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Setting.avatars)
            {
                if (entry is not null && !string.IsNullOrEmpty(entry.id))
                    keep.Add(SafeId(entry.id) + ".png");
            }
            foreach (var file in Directory.GetFiles(Dir, "*.png"))
            {
                if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
            }
        }
        catch (Exception) { }
    }

    private static async Task FetchMissingImagesAsync(CancellationToken ct)
    {
        var userId = SessionManager.Instance.AuthStore.UserId;
        if (string.IsNullOrEmpty(userId)) return;
        var any = false;
        // Loops over a copy because another sync or edit can replace the list while a download is
        // awaited. Failed downloads are skipped and tried again on the next sync.
        foreach (var entry in new List<AppSetting.AvatarLibraryEntry>(Setting.avatars))
        {
            if (entry is null || string.IsNullOrEmpty(entry.id) || File.Exists(PathFor(entry.id))) continue;
            try
            {
                var png = await SessionManager.Instance.CloudApi.DownloadFigureAsync(userId, entry.id, ct).ConfigureAwait(true);
                WriteImage(entry.id, png);
                any = true;
            }
            catch (Exception) { }
        }
        // Listeners are told only when at least one image was written. The active preview is then
        // refreshed in case its image was one of them.
        if (!any) return;
        Notify();
        var active = Active;
        if (active is not null && active.HasLocalImage)
            ApplyLocalPreview(active.Path);
    }

    /// <returns>成功時の新しい項目。失敗時は理由つきの通知文。</returns>
    public static async Task<(AvatarLibraryItem? Added, string? Error)> AddAsync(
        byte[] image, string mediaType, string? name = null, CancellationToken ct = default, string? vrmId = null)
    {
        // Two cases are rejected before any network call: an empty image and a full library. After
        // the upload succeeds, the same bytes are cached under the entry's .png path whatever
        // mediaType was given.
        if (image is null || image.Length == 0)
            return (null, "画像がありません。");
        if (IsFull)
            return (null, $"登録できるのは {MaxItems} 枚までです。");
        var wanted = string.IsNullOrWhiteSpace(name) ? NextDefaultName() : name;
        try
        {
            var added = await SessionManager.Instance.CloudApi.AddFigureAsync(image, mediaType, wanted, true, ct, vrmId).ConfigureAwait(true);
            var figure = added.Figure;
            if (figure is null || string.IsNullOrEmpty(figure.Id))
                return (null, "サーバーが登録結果を返しませんでした。");
            WriteImage(figure.Id, image);
            Setting.avatars.Add(new AppSetting.AvatarLibraryEntry
            {
                id = figure.Id,
                name = string.IsNullOrWhiteSpace(figure.Name) ? wanted : figure.Name,
                vrmId = figure.VrmId ?? "",
            });
            // The server decides whether the new figure becomes active. Only when it returns an
            // active id are the local active id and the preview changed.
            if (!string.IsNullOrEmpty(added.ActiveFigureId))
            {
                Setting.activeAvatarId = added.ActiveFigureId;
                ApplyLocalPreview(PathFor(added.ActiveFigureId));
            }
            Save();
            Notify();
            if (!string.IsNullOrEmpty(added.FigureUrl))
                AvatarOverlayController.Instance.NotifySelfFigureChanged(added.FigureUrl);
            // Returns a fresh snapshot, so HasLocalImage shows whether the cache write succeeded.
            return (Find(figure.Id), null);
        }
        catch (CloudApiException ex)
        {
            // For figure_limit, the message uses the local MaxItems, which is updated only by a
            // sync.
            return (null, ex.ErrorCode == "figure_limit"
                ? $"登録できるのは {MaxItems} 枚までです。"
                : CloudAccountUi.DescribeApiError(ex));
        }
        catch (Exception) { return (null, "登録に失敗しました (通信できていないようです)。"); }
    }

    /// <returns>null なら成功。</returns>
    public static async Task<string?> RemoveAsync(string id, CancellationToken ct = default)
    {
        if (Find(id) is null) return "そのアバターは見つかりません。";
        try
        {
            // The server's updated list is applied whole, so changes made elsewhere appear too.
            // Before that, this slot's cached image is deleted.
            var list = await SessionManager.Instance.CloudApi.DeleteFigureSlotAsync(id, ct).ConfigureAwait(true);
            DeleteImage(id);
            ApplyServerList(list);
            if (!string.IsNullOrEmpty(Setting.activeAvatarId))
                ApplyLocalPreview(PathFor(Setting.activeAvatarId));
            AvatarOverlayController.Instance.NotifySelfFigureChanged(list.FigureUrl ?? "");
            return null;
        }
        catch (CloudApiException ex)
        {
            // サーバー側ですでに無くなっている場合だけ、こちらも外す。
            if (ex.StatusCode == 404)
            {
                // Counts as success. The entry, its image, and the active id if it matched are
                // removed locally.
                RemoveLocal(id);
                return null;
            }
            return CloudAccountUi.DescribeApiError(ex);
        }
        catch (Exception) { return "削除に失敗しました (通信できていないようです)。"; }
    }

    /// <summary>
    /// The name is trimmed and cut to MaxNameLength characters. An empty result becomes the next
    /// free number: "   " becomes "1" if "1" is unused. The change is saved locally and then sent
    /// without waiting, so a failed send leaves the local name until the next sync overwrites it
    /// with the server's.
    /// </summary>
    public static void Rename(string id, string name)
    {
        var entry = Setting.avatars.Find(a => a is not null && a.id == id);
        if (entry is null) return;
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length > MaxNameLength)
            trimmed = trimmed.Substring(0, MaxNameLength);
        if (trimmed.Length == 0)
            trimmed = NextDefaultName();
        if (entry.name == trimmed) return;
        entry.name = trimmed;
        Save();
        Notify();
        PushRenameAsync(id, trimmed).Forget("AvatarLibrary.PushRename");
    }

    /// <summary>
    /// Every error is dropped, and the local name stays as it is.
    /// </summary>
    private static async Task PushRenameAsync(string id, string name)
    {
        try
        {
            await SessionManager.Instance.CloudApi.RenameFigureAsync(id, name, default).ConfigureAwait(true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 一覧の並びを指定どおりに入れ替える。指定に無かった分は元の順で末尾に残す。
    /// 実際に順序が変わったときだけ保存してサーバーへ送る。
    /// </summary>
    public static void Reorder(IReadOnlyList<string> ids)
    {
        // Ids that are not in the list are ignored, and so is a repeat of an id, because it finds
        // nothing left in remaining. Example: the list A,B,C with ids [C,X,C] becomes C,A,B.
        if (ids is null) return;
        var remaining = new List<AppSetting.AvatarLibraryEntry>(Setting.avatars);
        var ordered = new List<AppSetting.AvatarLibraryEntry>(remaining.Count);
        foreach (var id in ids)
        {
            var entry = remaining.Find(a => a is not null && a.id == id);
            if (entry is null) continue;
            remaining.Remove(entry);
            ordered.Add(entry);
        }
        ordered.AddRange(remaining); // 渡しそびれた分は末尾に残す
        var unchanged = ordered.Count == Setting.avatars.Count;
        // Entries are compared by reference, so only a real change of order leads to saving,
        // notifying and sending.
        for (var i = 0; unchanged && i < ordered.Count; i++) unchanged = ReferenceEquals(ordered[i], Setting.avatars[i]);
        if (unchanged) return;
        Setting.avatars.Clear();
        Setting.avatars.AddRange(ordered);
        Save();
        Notify();
        var order = new List<string>(ordered.Count);
        foreach (var entry in ordered) order.Add(entry.id);
        // Sends the full order, including the entries the caller left out.
        PushOrderAsync(order.ToArray()).Forget("AvatarLibrary.PushOrder");
    }

    private static async Task PushOrderAsync(string[] ids)
    {
        try
        {
            await SessionManager.Instance.CloudApi.ReorderFiguresAsync(ids, default).ConfigureAwait(true);
        }
        catch (Exception) { }
    }

    /// <returns>成功時は null、失敗時はエラー文。</returns>
    public static async Task<string?> SwitchToAsync(string id, CancellationToken ct = default)
    {
        // The local active id and preview change before the server call and are not rolled back on
        // failure. After an error, the local selection can differ from the server's.
        if (IsSwitching) return "切り替え中です。少し待ってください。";
        if (Find(id) is null) return "そのアバターは見つかりません。";
        IsSwitching = true;
        string? error = null;
        try
        {
            SetActiveLocal(id);
            var result = await SessionManager.Instance.CloudApi.ActivateFigureAsync(id, ct).ConfigureAwait(true);
            AvatarOverlayController.Instance.NotifySelfFigureChanged(result.FigureUrl ?? "");
        }
        catch (CloudApiException ex)
        {
            error = ex.StatusCode == 404
                ? "そのアバターはサーバーにありません。一覧を更新してください。"
                : CloudAccountUi.DescribeApiError(ex);
        }
        catch (Exception)
        {
            error = "アバターの切り替えに失敗しました (通信できていないようです)。";
        }
        finally
        {
            // Runs after success and after failure. It clears the flag, notifies, then reports to
            // SwitchCompleted. A handler's exception is swallowed, so the error is still returned.
            IsSwitching = false;
            Notify();
            try { SwitchCompleted?.Invoke(error); }
            catch (Exception) { }
        }
        return error;
    }

    /// <summary>
    /// Starts a switch without waiting for it. The outcome reaches callers only through
    /// SwitchCompleted.
    /// </summary>
    public static void BeginSwitch(string id)
        => SwitchToAsync(id, default).Forget("AvatarLibrary.SwitchTo");

    /// <summary>
    /// Unknown ids are ignored. The id is saved first, then the preview is applied, then listeners
    /// are notified.
    /// </summary>
    public static void SetActiveLocal(string id)
    {
        if (Find(id) is null) return;
        Setting.activeAvatarId = id;
        Save();
        ApplyLocalPreview(PathFor(id));
        Notify();
    }

    /// <summary>手元の画像を自分のプレビューに反映する。</summary>
    private static void ApplyLocalPreview(string? path)
    {
        // If there is no path or the image is not cached, the previews stay as they are. Each
        // target is updated on its own, so a failure in one does not stop the other.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try { AvatarOverlayController.Instance.ApplySelfLocalFigure(path); }
        catch (Exception) { }
        try { WorldController.Instance.ApplySelfLocalFigure(path); }
        catch (Exception) { }
    }

    /// <summary>
    /// Failures are logged and swallowed, leaving the entry without a local image.
    /// FetchMissingImagesAsync tries again on the next sync.
    /// </summary>
    private static void WriteImage(string id, byte[] png)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            AtomicFile.WriteAllBytes(PathFor(id), png, false);
        }
        catch (Exception ex) { AppLog.Warn("AvatarLibrary", "write image failed", ex); }
    }

    private static void DeleteImage(string id)
    {
        try
        {
            var path = PathFor(id);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception) { }
    }

    private static void RemoveLocal(string id)
    {
        var entry = Setting.avatars.Find(a => a is not null && a.id == id);
        if (entry is null) return;
        Setting.avatars.Remove(entry);
        if (Setting.activeAvatarId == id) Setting.activeAvatarId = "";
        DeleteImage(id);
        Save();
        Notify();
    }

    /// <summary>
    /// A blank name is shown as "?". IsActive and HasLocalImage are read at the moment the snapshot
    /// is built.
    /// </summary>
    private static AvatarLibraryItem ToItem(AppSetting.AvatarLibraryEntry entry)
    {
        var path = PathFor(entry.id);
        return new AvatarLibraryItem
        {
            Id = entry.id,
            Name = string.IsNullOrWhiteSpace(entry.name) ? "?" : entry.name,
            Path = path,
            IsActive = entry.id == ActiveId,
            HasLocalImage = File.Exists(path),
            VrmId = entry.vrmId ?? "",
        };
    }

    private static string NextDefaultName()
        => DefaultNameFor(Setting.avatars);

    /// <summary>まだ使われていない最小の番号を名前として返す。</summary>
    private static string DefaultNameFor(List<AppSetting.AvatarLibraryEntry> among)
    {
        // Tries "1" up to MaxItems+1 and returns the first that no entry uses exactly as its name:
        // names "1" and "3" give "2". If all are taken, count+1 is returned without a check.
        for (var n = 1; n <= MaxItems + 1; n++)
        {
            var candidate = n.ToString();
            var taken = false;
            foreach (var entry in among)
            {
                if (entry is not null && entry.name == candidate)
                {
                    taken = true;
                    break;
                }
            }
            if (!taken) return candidate;
        }
        return (among.Count + 1).ToString();
    }

    /// <summary>識別子をファイル名に使える文字だけにする。</summary>
    private static string SafeId(string? id)
    {
        var chars = (id ?? "").ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Only ASCII letters, ASCII digits and '_' are kept; every other character, including
            // non-ASCII letters, becomes '_'. A null or empty id becomes "_".
            if (!char.IsAsciiLetterOrDigit(chars[i]) && chars[i] != '_') chars[i] = '_';
        }
        return chars.Length != 0 ? new string(chars) : "_";
    }

    private static void Save()
    {
        try { AppSetting.Instance.Save(); } catch (Exception) { }
    }

    private static void Notify()
    {
        try { Changed?.Invoke(); } catch (Exception) { }
    }

    /// <summary>
    /// Starts at 32 and changes only when ApplyServerList receives a positive limit.
    /// </summary>
    public static int MaxItems { get; private set; } = 32;
}
