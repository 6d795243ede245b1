/*
 * Polls the cloud, at most once a second, for the VRM set by each other cloud user in the current
 * room. It downloads any file that is not yet in the local cache, one at a time through a queue,
 * and then points that user's trial avatar at "vrmcache:" plus the file's hash. Tick drives
 * everything: it starts CheckAsync per member, which may enqueue a download, and it starts the
 * next queued download when none is running. The user's own active VRM is checked separately by
 * CheckSelfAsync. Static helpers turn off the own VRM and format a VRM's license terms.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// 同じ部屋にいる人の VRM を問い合わせ、手元に無い本体は落としてキャッシュに覚える。
/// 相手が入れ替えれば描く人の画も追いかける。
/// </summary>
internal sealed class WorldVrmShare
{
    /// <summary>
    /// Only IDs of the form "user_" plus 16 lowercase hex digits count as cloud users, for both the
    /// self check and member checks.
    /// </summary>
    private static readonly Regex CloudUserId = new("^user_[0-9a-f]{16}$");
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
    private const int MaxAttempts = 3;

    private sealed class Member
    {
        public string FigureUrl = "";
        /// <summary>
        /// Starting at half of long.MinValue keeps nowMs minus this from overflowing, and it makes
        /// the first Tick due even when the figure URL is empty and so looks unchanged.
        /// </summary>
        public long CheckedAtMs = long.MinValue / 2;
        public bool Checking;
        /// <summary>
        /// Last reply from the cloud. StartNextDownload and DownloadAsync compare its Sha256 to
        /// tell whether a queued or finished download is still this member's current VRM.
        /// </summary>
        public CloudApiClient.VrmInfo? Vrm;
        /// <summary>
        /// Holds one of "none", "cached", "too-large", "queued", "downloading", "ready (...)",
        /// "rejected: ...", "check-failed: ..." or "download-failed ...".
        /// </summary>
        public string Status = "";
        /// <summary>読み損ねた回数。MaxAttempts に達したら、画が替わるまで取りに行かない。</summary>
        public int Attempts;
        /// <summary>失敗したときはここまで当たらない。毎秒問い合わせない。</summary>
        public long RetryAtMs;
    }

    private readonly Dictionary<string, Member> members = new(StringComparer.Ordinal);

    // 本体の取りに行きは 1 人ずつ。
    private readonly Queue<(string UserId, CloudApiClient.VrmInfo Vrm, string RoomId)> downloads = new();
    /// <summary>
    /// Set from StartNextDownload until DownloadAsync's finally block, so at most one download runs
    /// at a time.
    /// </summary>
    private bool downloading;

    /// <summary>
    /// Tick returns early until this time, which throttles the work to one pass per 1000 ms.
    /// </summary>
    private long nextTickMs;
    private bool selfChecking;
    private volatile string? selfError;
    private long selfCheckedAtMs = long.MinValue / 2;
    private volatile string selfProgress = "";
    private string selfFigureUrl = "";
    /// <summary>
    /// Starts at -1, so the first comparison with WorldVrmRegistration.SelfVersion counts as a
    /// change unless that version is also -1.
    /// </summary>
    private int selfVersion = -1;

    public WorldVrmShare()
    {
        // Each new instance hooks WorldVrmCache.Read into WorldVrmAsset's static ReadCached.
        WorldVrmAsset.ReadCached = WorldVrmCache.Read;
    }

    public CloudApiClient.VrmInfo? InfoFor(string userId) =>
        members.TryGetValue(userId, out var m) ? m.Vrm : null;

    public string StatusOf(string userId) =>
        members.TryGetValue(userId, out var m) ? m.Status : "";

    private static string CurrentRoomId()
    {
        var s = SessionManager.InstanceOrNull;
        // Gives an empty string when there is no session or no active cloud room, and Tick then
        // does nothing.
        return s?.CloudRoom.IsActive == true ? s.CloudRoom.RoomId : "";
    }

    /// <summary>シーンに今いる人の VRM を問い合わせ、持っていない人の本体を取りに行く。</summary>
    public void Tick(WorldSceneModel scene, long nowMs)
    {
        if (nowMs < nextTickMs) return;
        nextTickMs = nowMs + 1000;

        var roomId = CurrentRoomId();
        if (roomId.Length == 0) return;
        var api = SessionManager.InstanceOrNull?.CloudApi;
        if (api is null) return;

        foreach (var a in scene.Avatars)
        {
            // 自分の VRM も見る。
            if (a.IsSelf && CloudUserId.IsMatch(a.UserId) && !selfChecking)
            {
                // 画や登録が変わったときに加え、変わっていなくても 2 分に一度は確かめる。
                var selfChanged = !string.Equals(selfFigureUrl, a.FigureUrl, StringComparison.Ordinal)
                                  || selfVersion != WorldVrmRegistration.SelfVersion;
                // With selfCheckedAtMs at 0, a nowMs of 119999 is not due yet, but 120000 is.
                if (selfChanged ||
                    nowMs - selfCheckedAtMs >= RecheckInterval.TotalMilliseconds)
                {
                    // True only when the registration version moved. It is passed as registered,
                    // so CheckSelfAsync goes ahead even while a non-cache avatar is in use.
                    var firstCheck = selfVersion != WorldVrmRegistration.SelfVersion;
                    selfFigureUrl = a.FigureUrl;
                    selfVersion = WorldVrmRegistration.SelfVersion;
                    selfCheckedAtMs = nowMs;
                    selfChecking = true;
                    // announce is false for the silent 2-minute recheck, so that pass shows no
                    // progress text and reports no error.
                    CheckSelfAsync(api, a.UserId, firstCheck, announce: selfChanged).Forget("WorldVrmShare.CheckSelf");
                }
            }

            // Past this point only other users who are in the world are handled.
            if (a.IsSelf || !CloudUserId.IsMatch(a.UserId) || !a.IsInWorld) continue;

            if (!members.TryGetValue(a.UserId, out var m))
                members[a.UserId] = m = new Member();

            var changed = !string.Equals(m.FigureUrl, a.FigureUrl, StringComparison.Ordinal);
            // Example: a check fails at T, so RetryAtMs becomes T+60000, and the first Tick at or
            // after that time checks again without waiting the full 2 minutes.
            var due = nowMs - m.CheckedAtMs >= RecheckInterval.TotalMilliseconds
                      || (m.RetryAtMs > 0 && nowMs >= m.RetryAtMs);

            // A member whose check is still running is skipped, so each member has at most one
            // check in flight.
            if (m.Checking || !(changed || due)) continue;

            // The URL and time are recorded before the call, so the next Tick does not start the
            // same check again.
            m.FigureUrl = a.FigureUrl;
            m.CheckedAtMs = nowMs;
            m.Checking = true;
            CheckAsync(api, a.UserId, m, roomId).Forget("WorldVrmShare.Check");
        }

        if (!downloading && downloads.Count > 0)
            StartNextDownload(api);
    }

    private async Task CheckAsync(CloudApiClient api, string userId, Member m, string roomId)
    {
        try
        {
            var r = await api.GetMemberVrmAsync(userId, roomId);
            // 通信ができたときだけ「ここまで」として数え直す。
            m.RetryAtMs = 0;

            if (r.Vrm is null)
            {
                m.Vrm = null;
                m.Status = "none";
                // An empty path means this user gets no VRM avatar.
                WorldVrmTrial.Set(userId, "");
                return;
            }

            var v = r.Vrm;
            // This is also true on the first reply, when m.Vrm is still null.
            var changed = m.Vrm?.Sha256 != v.Sha256;
            m.Vrm = v;

            // A cached hash needs no download and leaves Attempts alone.
            if (WorldVrmCache.Contains(v.Sha256))
            {
                m.Status = "cached";
                WorldVrmTrial.Set(userId, "vrmcache:" + v.Sha256);
                return;
            }

            // 画を入れ替えたときは読み損ねた回数も戻す。
            if (changed) m.Attempts = 0;

            // The 100,000,000-byte cap (about 95.4 MiB) is checked before the attempt limit.
            if (v.ByteSize > 100_000_000L)
            {
                m.Status = "too-large";
                WorldVrmTrial.Set(userId, "");
                return;
            }

            // Status keeps its last text here, for example the last "download-failed".
            if (m.Attempts >= MaxAttempts) return; // 入れ替わるか、再起動まで待つ
            // Only one queue entry per user is kept. An older entry that has a stale hash is later
            // dropped by StartNextDownload.
            if (!downloads.Any(d => d.UserId == userId))
                downloads.Enqueue((userId, v, roomId));
            m.Status = "queued";
        }
        catch (Exception ex)
        {
            m.Status = "check-failed: " + Describe(ex);
            m.RetryAtMs = Environment.TickCount64 + (long)RetryInterval.TotalMilliseconds;
        }
        finally
        {
            m.Checking = false;
        }
    }

    private void StartNextDownload(CloudApiClient api)
    {
        var (userId, vrm, roomId) = downloads.Dequeue();
        // A stale entry is thrown away, and that tick starts no other download.
        if (!members.TryGetValue(userId, out var m) || m.Vrm?.Sha256 != vrm.Sha256)
            return; // 待っている間に別のを見た。取りに行かない
        downloading = true;
        // Attempts is counted when a download starts, so rejections and failures both use up
        // tries. After the third failure no RetryAtMs is set, and CheckAsync stops at the attempt
        // check until the hash changes.
        m.Attempts++;
        m.Status = "downloading";
        DownloadAsync(api, userId, vrm, roomId, m).Forget("WorldVrmShare.Download");
    }

    private async Task DownloadAsync(CloudApiClient api, string userId, CloudApiClient.VrmInfo vrm, string roomId, Member m)
    {
        try
        {
            var started = Environment.TickCount64;
            var bytes = await api.DownloadVrmAsync(vrm.Id, roomId, vrm.Sha256).ConfigureAwait(false);
            // The whole asset is parsed on the thread pool so that WorldVrmLimits can judge it
            // before anything is cached.
            var asset = await Task.Run(() => WorldVrmAsset.FromBytesAsync(bytes)).ConfigureAwait(false);
            var reject = WorldVrmLimits.Check(asset);
            if (reject is not null)
            {
                m.Status = "rejected: " + reject;
                AppLog.Info("VRM", $"{userId} の VRM は描かない ({reject})");
                // 今読んでいる画がこれなら、相手のアバターを出さない状態へ戻す
                if (m.Vrm?.Sha256 == vrm.Sha256)
                    WorldVrmTrial.Set(userId, "");
                // Rejected bytes are not cached, so later checks fetch them again until Attempts
                // reaches 3.
                return;
            }
            // Only files that pass the limits reach the cache.
            WorldVrmCache.Write(vrm.Sha256, bytes);
            // Example: 15,728,640 bytes divided by 1048576 shows as "15.0MiB".
            m.Status = $"ready ({bytes.Length / 1048576.0:F1}MiB, {Environment.TickCount64 - started}ms)";
            AppLog.Info("VRM", $"{userId} の VRM を受け取った: {vrm.Title} / {vrm.Author} {m.Status}");
            // The avatar is switched only if the member still wants this hash.
            if (m.Vrm?.Sha256 == vrm.Sha256)
                WorldVrmTrial.Set(userId, "vrmcache:" + vrm.Sha256);
        }
        catch (Exception ex)
        {
            m.Status = $"download-failed ({m.Attempts}/{MaxAttempts}): " + Describe(ex);
            AppLog.Info("VRM", $"{userId} の VRM を落とせなかった: {m.Status}");
            // When tries remain, RetryAtMs makes Tick check again a minute later, and that check
            // queues the download again.
            if (m.Attempts < MaxAttempts)
                m.RetryAtMs = Environment.TickCount64 + (long)RetryInterval.TotalMilliseconds;
        }
        finally
        {
            // Frees the single download slot for the next Tick.
            downloading = false;
        }
    }

    // ──────────────────────────────────────────────
    // 自分の VRM を取り戻す
    //
    // クラウドの一覧から、使うことにしている VRM を自分で引いて入れる。
    // ──────────────────────────────────────────────

    private static string Describe(Exception ex) =>
        ex is CloudApiException a ? $"{a.StatusCode} {a.ErrorCode}" : ex.GetBaseException().Message;

    /// <summary>いま走っている 1 回の進み。</summary>
    public string SelfProgress => selfProgress;

    /// <summary>自分の VRM を確かめたときの失敗を一度だけ受け取る。読むときに消す。</summary>
    public string? TakeSelfError()
    {
        // Reading clears the error, so each error is handed out once.
        var e = selfError;
        selfError = null;
        return e;
    }

    private async Task CheckSelfAsync(CloudApiClient api, string userId, bool registered, bool announce)
    {
        try
        {
            // キャッシュ以外の画を使っているときは、登録が変わったときだけ動く。
            var current = WorldVrmTrial.PathFor(
                new WorldAvatarState { UserId = userId, Name = "", ConnName = "", IsSelf = true });
            // Example: current is "vrmcache:abc", so the check continues. With any other non-empty
            // path and registered false, it returns without calling the network.
            if (current.Length > 0 && !current.StartsWith("vrmcache:", StringComparison.Ordinal) && !registered)
                return;

            if (announce) selfProgress = "アバターの VRM を確かめています...";
            var all = await api.ListVrmsAsync();
            // A null ActiveVrmId matches no entry, so active is null.
            var active = all.Vrms.FirstOrDefault(v => v.Id == all.ActiveVrmId);
            if (active is null)
            {
                // 使う VRM が無いので、読んでいる画があれば外す。
                if (current.Length > 0)
                    WorldVrmTrial.Set(userId, "");
                return;
            }

            if (!WorldVrmCache.Contains(active.Sha256))
            {
                if (announce) selfProgress = $"VRM をダウンロードしています ({active.ByteSize / 1048576.0:F1}MB)...";
                // The own VRM is fetched with an empty room ID and is cached without a
                // WorldVrmLimits check.
                var bytes = await api.DownloadVrmAsync(active.Id, "", active.Sha256).ConfigureAwait(false);
                WorldVrmCache.Write(active.Sha256, bytes);
            }
            WorldVrmTrial.Set(userId, "vrmcache:" + active.Sha256);
        }
        catch (Exception ex)
        {
            AppLog.Info("VRM", "自分の VRM を確かめられなかった: " + Describe(ex));
            // 知らせる確認のときだけ、失敗を見える所へ戻す。
            if (announce)
                selfError = ex is CloudApiException a ? CloudAccountUi.DescribeApiError(a) : ex.GetBaseException().Message;
        }
        finally
        {
            // Clearing selfChecking lets Tick start the next self check.
            selfProgress = "";
            selfChecking = false;
        }
    }

    /// <summary>
    /// 自分の VRM をやめる。VRM でないアバターへ戻し、それが無いときはクラウドで使う VRM を外す。
    /// 失敗したときは理由を返す。
    /// </summary>
    public static async Task<string?> DeactivateSelfAsync()
    {
        var api = SessionManager.InstanceOrNull?.CloudApi;
        // Having no session returns null, the same result as success.
        if (api is null) return null;
        try
        {
            // VRM の前に選んでいたアバターへ戻る。無ければ VRM でない最初のもの。
            var trial = AvatarLibrary.Find(WorldVrmTrial.FigureBeforeVrm);
            // The earlier figure is used only if it is found and is not a VRM. Otherwise the first
            // non-VRM item in the library is used.
            var plain = trial is { IsVrm: false }
                ? trial
                : AvatarLibrary.Items.FirstOrDefault(i => !i.IsVrm);
            if (plain is not null)
            {
                // If that avatar is already active, no switch is made.
                if (!plain.IsActive) await AvatarLibrary.SwitchToAsync(plain.Id);
            }
            else
            {
                // 一覧を読んで、使っている VRM を外す。
                var all = await api.ListVrmsAsync();
                // The cloud is changed only when some VRM is marked active.
                if (all.ActiveVrmId is not null)
                    await api.SetVrmActiveAsync(all.ActiveVrmId, false);
            }
            // Both paths report the change through WorldVrmRegistration before returning null for
            // success.
            WorldVrmRegistration.NotifySelfChanged();
            return null;
        }
        catch (Exception ex) { return Describe(ex); }
    }

    /// <summary>
    /// 中身の条件を、見つけやすい言葉で並べる。許諾したのは画を作った本人なので、
    /// 読むべき文は作者が書いたもの。こちらは項目の名を和らげるだけにする。
    /// </summary>
    public static string DescribeLicense(CloudApiClient.VrmInfo vrm)
    {
        // Maps null to 不明, true to 可 and false to 不可.
        string YesNo(bool? v) => v is null ? "不明" : v.Value ? "可" : "不可";

        var l = vrm.License;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"題名: {(vrm.Title.Length > 0 ? vrm.Title : "(なし)")}");
        sb.AppendLine($"作者: {(vrm.Author.Length > 0 ? vrm.Author : "(なし)")}");
        sb.AppendLine($"VRM {vrm.SpecVersion}.x / {vrm.ByteSize / 1048576.0:F1}MB");
        if (l is not null)
        {
            // Any permission string not listed shows as 不明.
            sb.AppendLine($"アバターとして使える人: {l.AvatarPermission switch { "onlyAuthor" => "作者だけ", "onlySeparatelyLicensedPerson" => "許諾を得た人", "everyone" => "誰でも", _ => "不明" }}");
            sb.AppendLine($"再配布: {YesNo(l.Redistribution)}  改変: {l.Modification ?? "不明"}  商用: {l.Commercial ?? "不明"}");
            sb.AppendLine($"暴力表現: {YesNo(l.Violent)}  性的表現: {YesNo(l.Sexual)}");
            if (l.LicenseName is not null) sb.AppendLine($"ライセンス: {l.LicenseName}");
            if (l.LicenseUrl is not null) sb.AppendLine($"条件の URL: {l.LicenseUrl}");
            if (l.Credit is not null) sb.AppendLine($"クレジット表記: {l.Credit}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
