/*
 * Wraps the cloud service's HTTP API for one install: sessions (guest, refresh, Google sign-in and
 * linking), rooms, Worlds and their assets, profile figures and VRM models, diagnostics, telemetry
 * and update checks, plus the JSON shapes those calls exchange. Session tokens live in the
 * CloudAuthStore given to the constructor, and auth results accepted from the server are saved
 * through SaveAuth. Refreshes are serialized by one semaphore so that concurrent 401s do not
 * rotate the token twice. Most calls pass request factories so a message can be rebuilt for a
 * retry, and bulk VRM transfers use a second client with a five-minute timeout. JSON bodies of
 * 4096 bytes or more are gzip-compressed, and non-success responses become CloudApiException
 * through ParseError.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Security.Cryptography;

namespace PribeZa;

public partial class CloudApiClient
{
    /// <summary>
    /// Error code thrown by EnsureAuthenticatedAsync when a guest register would swap out the
    /// cached Google account and no transient refresh failure is available to report instead.
    /// </summary>
    public const string SnsReauthRequiredCode = "sns_reauth_required";
    /// <summary>
    /// Client for ordinary API calls, with a 15 second overall timeout. Request paths are relative
    /// and resolve against its BaseAddress.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Admits one refresh at a time, so a second caller waits and then sees the tokens the first
    /// caller saved instead of presenting a refresh token that was just rotated.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    private readonly CloudAuthStore store;
    /// <summary>
    /// The Web defaults write camelCase names and match names case-insensitively when reading.
    /// Anonymous body members such as room_id keep their underscores, because camelCase only lowers
    /// the first letter, and the [JsonPropertyName] attributes on the result types override the
    /// policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Set once an auth result from the server has been saved in this process. Until then
    /// the stored session is unverified. Reads are made from other threads.
    /// </summary>
    private volatile bool hasVerifiedSession;

    /// <summary>The store holding this client's session.</summary>
    public CloudAuthStore Store => store;

    /// <summary>Whether this process has verified its session since startup.</summary>
    public bool HasVerifiedSession => hasVerifiedSession;

    /// <summary>
    /// Single point where a fresh AuthResult reaches the store. Guest register, refresh, Google
    /// exchange and linking all end here.
    /// </summary>
    private void SaveAuth(AuthResult result)
    {
        // Tokens and profile fields are written together, so the store never holds a new JWT
        // paired with an older user id or plan.
        store.SaveTokens(result.Jwt, result.RefreshToken, result.UserId,
            result.DisplayName, result.Plan, result.AuthType, result.AvatarUrl, result.PlanLimits);
        // Set only after SaveTokens returns, so a reader on another thread never sees the flag
        // before the tokens it vouches for are stored.
        hasVerifiedSession = true;
    }

    /// <summary>
    /// Waits out a 429 throttle. Replaceable so the wait can be driven without really
    /// sleeping; defaults to Task.Delay.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> RateLimitDelay { get; set; } = Task.Delay;

    /// <summary>
    /// The apiBaseUrl may be given with or without a trailing slash; any trailing slashes are
    /// trimmed and exactly one is added back.
    /// </summary>
    public CloudApiClient(string apiBaseUrl, CloudAuthStore store)
    {
        this.store = store;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            ConnectCallback = HappyEyeballsConnector.ConnectAsync,
        };
        http = new HttpClient(handler)
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };
        // The header is left off entirely when no acceptable version string can be built, rather
        // than sending an empty value.
        string version = GetAppVersionForHeader();
        if (version.Length > 0)
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", version);
    }

    /// <summary>Bulk transfers (VRM up/downloads) don't belong on the 15 s API timeout.</summary>
    private HttpClient BulkHttp => bulkHttp ??= CreateBulkClient();
    /// <summary>
    /// Created on first use through BulkHttp. It reuses the main client's base address and the same
    /// version header, and differs only in its five-minute timeout.
    /// </summary>
    private HttpClient? bulkHttp;

    /// <summary>
    /// Builds its own handler with the same 6 second connect limit and connect callback as the main
    /// client, so bulk transfers fail to connect just as fast but may take up to five minutes to
    /// finish.
    /// </summary>
    private HttpClient CreateBulkClient()
    {
        var c = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            ConnectCallback = HappyEyeballsConnector.ConnectAsync,
        })
        {
            // Copied from the main client so bulk paths resolve exactly like API paths.
            BaseAddress = http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(5),
        };
        string version = GetAppVersionForHeader();
        if (version.Length > 0)
            c.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", version);
        return c;
    }

    /// <summary>
    /// X-App-Version header value. InformationalVersion from the entry assembly can carry a
    /// commit hash ("0.1.357+abc123..."). Strip any +metadata and reject anything that isn't
    /// plausibly a version token.
    /// </summary>
    internal static string GetAppVersionForHeader()
    {
        try
        {
            // A host without a managed entry assembly gets a null from GetEntryAssembly, so the
            // assembly holding this code is used instead.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrEmpty(info)) info = asm.GetName().Version?.ToString();
            if (string.IsNullOrEmpty(info)) return "";
            // Everything from the first '+' on is dropped: "0.1.357+abc123" becomes "0.1.357".
            int plus = info.IndexOf('+');
            if (plus >= 0) info = info[..plus];
            // After stripping, an empty string or one longer than 32 characters is rejected, so
            // the header value stays short.
            if (info.Length is > 32 or 0) return "";
            // Any character outside ASCII letters, digits, '.', '-' and '_' rejects the whole
            // value instead of being removed, so a value like "1.0 beta" yields "".
            foreach (char c in info)
            {
                if (!(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+'))
                    return "";
            }
            return info;
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Ensure we hold a JWT. Tries refresh when a refresh token is stored, then falls back
    /// to guest register after an expired, deleted-account or transient refresh failure.
    /// A guest register that would replace the cached account of an SNS session is not
    /// saved: the transient refresh failure is re-thrown, or sns_reauth_required when
    /// there was none.
    /// </summary>
    public async Task<AuthResult> EnsureAuthenticatedAsync(CancellationToken ct = default)
    {
        // Read before any refresh attempt, because a refresh failure may clear the store's tokens;
        // the identity check after guest register has to compare against the session held on
        // entry.
        string cachedAuthType = store.AuthType;
        string cachedUserId = store.UserId;
        // Stays null for the expiry and deleted-account cases, so only a transient failure is
        // re-thrown when the guest account would differ.
        CloudApiException? transientFailure = null;
        // With no refresh token stored, the method goes straight to guest register. A refresh
        // failure that fits none of the three classifications, or any non-CloudApiException,
        // propagates to the caller unchanged.
        if (!string.IsNullOrEmpty(store.RefreshToken))
        {
            try
            {
                // A successful refresh has already been saved by RefreshCoreAsync, so no identity
                // check is applied on this path.
                return await RefreshAsync(ct).ConfigureAwait(false);
            }
            catch (CloudApiException ex) when (CloudApiRetryPolicy.ClassifyRefreshFailure(ex.StatusCode, ex.ErrorCode)
                == CloudApiRetryPolicy.RefreshFailureAction.GuestRegisterAfterExpiry)
            {
                Trace.WriteLine($"[CloudApi] refresh failed ({ex.ErrorCode}), falling back to guest register");
                // fall through to guest below
            }
            catch (CloudApiException ex) when (CloudApiRetryPolicy.ClassifyRefreshFailure(ex.StatusCode, ex.ErrorCode)
                == CloudApiRetryPolicy.RefreshFailureAction.GuestRegisterForDeletedAccount)
            {
                Trace.WriteLine("[CloudApi] account scheduled for deletion, probing via guest register");
                // fall through to guest below
            }
            catch (CloudApiException ex) when (CloudApiRetryPolicy.ClassifyRefreshFailure(ex.StatusCode, ex.ErrorCode)
                == CloudApiRetryPolicy.RefreshFailureAction.GuestRegisterAfterTransient)
            {
                // A transient refresh failure says nothing about whether the account still
                // exists; probe with guest register and keep the failure to report if the
                // account would change.
                Trace.WriteLine($"[CloudApi] refresh failed (HTTP {ex.StatusCode} {ex.ErrorCode}), trying guest register");
                // Kept so that, if the guest account turns out to differ, the caller sees the
                // original network-level problem rather than a re-sign-in demand.
                transientFailure = ex;
                // fall through to guest below
            }
        }
        // Guest register here never asks for a restore; the install secret alone decides which
        // account the server returns.
        var result = await RequestGuestAsync(restore: false, ct).ConfigureAwait(false);
        // Identity safety: an SNS session's account must not be silently replaced.
        if (!CloudApiRetryPolicy.GuestFallbackKeepsAccount(cachedAuthType, cachedUserId, result.UserId))
        {
            Trace.WriteLine($"[CloudApi] guest register returned another account ({result.UserId}) for sns user {cachedUserId}; not saved");
            // Nothing from the guest result is saved on this path, so the store keeps whatever
            // tokens remained after the refresh attempt.
            throw transientFailure ?? new CloudApiException(
                (int)HttpStatusCode.Unauthorized,
                SnsReauthRequiredCode,
                "The Google account session has expired. Sign in with Google again.");
        }
        // Reached when there was no refresh token, or when refresh failed in one of the three
        // handled ways and the identity check passed.
        SaveAuth(result);
        return result;
    }

    /// <summary>
    /// Start a guest session manually. <c>restore</c> asks the server to look up the
    /// install's previous account by its install secret.
    /// </summary>
    public async Task<AuthResult> GuestRegisterAsync(bool restore = false, CancellationToken ct = default)
    {
        // Unlike EnsureAuthenticatedAsync, this path saves the guest result with no identity
        // check, so it can replace any cached account, including a Google session.
        var result = await RequestGuestAsync(restore, ct).ConfigureAwait(false);
        SaveAuth(result);
        return result;
    }

    /// <summary>
    /// Request a guest account for this install. A 429 is handled by the rate-limit retry.
    /// </summary>
    private async Task<AuthResult> RequestGuestAsync(bool restore, CancellationToken ct)
    {
        // The install secret is created and persisted on first use, so later guest registers from
        // this install send the same install_id.
        string secret = store.GetOrCreateInstallSecret();
        // The restore flag is sent only when requested; otherwise the body carries just
        // install_id.
        object body = restore
            ? new { install_id = secret, restore = true }
            : new { install_id = secret };
        // The body object is built once, outside the factory, and each attempt builds a new
        // request message with fresh serialized content from that same object.
        return await SendWithRateLimitRetryAsync<AuthResult>(() =>
        {
            var request = MakeJsonPost("api/auth/guest", body);
            AddTestAccountHeader(request);
            return request;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True when this process identifies itself as a test instance to the cloud.
    /// </summary>
    internal static bool IsTestAccountClient =>
        TelemetryTestMark.ShouldMark(
            StartupOptions.IsTestInstance,
            AppSetting.UsesSeparateSettingDir,
            AppSetting.Instance.ResolvedMonitorBackend);

    /// <summary>
    /// Marks the request as coming from a test client.
    /// </summary>
    private static void AddTestAccountHeader(HttpRequestMessage request)
    {
        // The header is added only when the check is true; otherwise no X-Test-Account header is
        // sent at all. The check runs anew for each request.
        if (IsTestAccountClient) request.Headers.TryAddWithoutValidation("X-Test-Account", "1");
    }

    public async Task<AuthResult> RefreshAsync(CancellationToken ct = default)
    {
        // With a null rejectedJwt the skip branch in RefreshCoreAsync cannot run, so this always
        // performs a refresh and never returns null.
        return await RefreshCoreAsync(rejectedJwt: null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh triggered by a 401 on <paramref name="rejectedJwt"/>: skipped when another
    /// request already renewed the session in the meantime, so concurrent 401s perform one
    /// refresh instead of racing each other's rotation.
    /// </summary>
    private Task RefreshRejectedJwtAsync(string rejectedJwt, CancellationToken ct)
    {
        return RefreshCoreAsync(rejectedJwt, ct);
    }

    private async Task<AuthResult?> RefreshCoreAsync(string? rejectedJwt, CancellationToken ct)
    {
        // The wait happens before the try block, so a cancelled wait throws without reaching the
        // finally and never releases a slot it did not take.
        await refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked only after the lock is held, so a caller that queued behind another refresh
            // sees the JWT that refresh saved and returns null instead of refreshing again.
            if (rejectedJwt != null && CloudApiRetryPolicy.IsJwtRenewedSince(rejectedJwt, store.Jwt))
            {
                AppLog.Info("CloudApi", "refresh skipped: the JWT was already renewed by another request");
                return null;
            }
            string? refresh = store.RefreshToken;
            // Thrown as a 401 so callers can handle it like any other rejected credential.
            if (string.IsNullOrEmpty(refresh))
                throw new CloudApiException(401, "no_refresh_token", "No refresh token stored");
            var body = new { refresh_token = refresh };
            // Sent without an Authorization header, since the JWT may already be expired; the
            // refresh token in the body is the credential.
            var result = await PostAsync<AuthResult>("api/refresh", body, authed: false, ct).ConfigureAwait(false);
            SaveAuth(result);
            return result;
        }
        catch (CloudApiException ex) when (CloudApiRetryPolicy.ShouldDiscardRefreshToken(ex.StatusCode))
        {
            // The stored refresh token is dead; keeping it would present the same dead
            // credential on every retry. See CloudApiRetryPolicy.ShouldDiscardRefreshToken.
            store.ClearTokens();
            // The catch runs before the finally, so the tokens are cleared while the lock is still
            // held and no waiting caller can pick up the dead refresh token in between.
            throw;
        }
        finally
        {
            // Released on every exit path, including the early null return and a rethrown failure.
            refreshLock.Release();
        }
    }

    // ---- SNS (OAuth PKCE) ----

    /// <summary>
    /// Exchanges a Google authorization code for a session. When <paramref name="restore"/>
    /// is true, also asks the server to restore the account this Google ID already has.
    /// </summary>
    public async Task<AuthResult> ExchangeSnsAsync(string code, string codeVerifier, string state, bool restore = false, CancellationToken ct = default)
    {
        // Google's authorization code, the PKCE verifier and the state are forwarded unchanged;
        // restore is added only when requested.
        object body = restore
            ? new { code, code_verifier = codeVerifier, state, restore = true }
            : new { code, code_verifier = codeVerifier, state };
        // Goes through the unauthenticated rate-limit path, since no session may exist yet, and is
        // marked as a test client like guest register.
        var result = await SendWithRateLimitRetryAsync<AuthResult>(() =>
        {
            var httpRequest = MakeJsonPost("api/auth/exchange", body);
            AddTestAccountHeader(httpRequest);
            return httpRequest;
        }, ct).ConfigureAwait(false);
        // The returned session replaces whatever was stored, without the identity check that
        // EnsureAuthenticatedAsync applies.
        SaveAuth(result);
        return result;
    }

    /// <summary>
    /// Links a Google account into the current (authenticated) user via
    /// <c>/api/auth/link-sns</c> and saves the returned session.
    /// </summary>
    public async Task<AuthResult> LinkSnsAsync(string code, string codeVerifier, string state, CancellationToken ct = default)
    {
        var body = new { code, code_verifier = codeVerifier, state };
        // Uses the authenticated send, unlike ExchangeSnsAsync, because the link attaches the
        // Google account to the user identified by the current JWT.
        var result = await SendAuthedAsync<AuthResult>(() => MakeJsonPost("api/auth/link-sns", body), ct).ConfigureAwait(false);
        SaveAuth(result);
        return result;
    }

    // ---- Rooms ----

    public Task<RoomTokenResult> CreateRoomAsync(string name, string? password, bool isPrivate, CancellationToken ct = default)
    {
        // A null or empty password leaves the field out of the body, so an empty string creates a
        // room without a password.
        object body = string.IsNullOrEmpty(password)
            ? new { name, is_private = isPrivate }
            : new { name, password, is_private = isPrivate };
        return PostAsync<RoomTokenResult>("api/rooms/create", body, authed: true, ct);
    }

    public Task<RoomTokenResult> JoinRoomAsync(string roomId, string? password, CancellationToken ct = default)
    {
        object body = string.IsNullOrEmpty(password)
            ? new { room_id = roomId }
            : new { room_id = roomId, password };
        return PostAsync<RoomTokenResult>("api/rooms/join", body, authed: true, ct);
    }

    /// <summary>Create a solo room and return its join credentials.</summary>
    public Task<RoomTokenResult> CreateSoloRoomAsync(string? name = null, CancellationToken ct = default)
    {
        // With no name the body is an empty JSON object "{}".
        object body = string.IsNullOrEmpty(name)
            ? new { }
            : new { name };
        return PostAsync<RoomTokenResult>("api/rooms/solo", body, authed: true, ct);
    }

    public Task<KickResult> KickMemberAsync(string roomId, string userId, string ban = "none",
                                            int? banSeconds = null, CancellationToken ct = default)
    {
        // "temp" sends a ban length, defaulting to 300 seconds when banSeconds is null; "perm"
        // sends no length. Any other value, including the default "none", sends only user_id, so
        // an unrecognized ban mode becomes a plain kick.
        object body = ban switch
        {
            "temp" => new { user_id = userId, ban = "temp", ban_seconds = banSeconds ?? 300 },
            "perm" => new { user_id = userId, ban = "perm" },
            _ => new { user_id = userId },
        };
        // The room id is percent-encoded so a '/' or '?' inside it cannot change the path or start
        // a query string.
        return PostAsync<KickResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/kick",
                                     body, authed: true, ct);
    }

    /// <summary>Creates an invite for the room.</summary>
    public Task<InviteResult> CreateInviteAsync(string roomId, CancellationToken ct = default)
    {
        return PostAsync<InviteResult>("api/rooms/invite", new { room_id = roomId }, authed: true, ct);
    }

    /// <summary>Server-controlled client feature gates. Unauthenticated.</summary>
    public async Task<AppFeatures> GetAppFeaturesAsync(CancellationToken ct = default)
    {
        // Sent straight through SendAsync with no Authorization header and none of the 401 or 429
        // handling used by other calls.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/app/features");
        return await SendAsync<AppFeatures>(request, ct).ConfigureAwait(false);
    }

    /// <summary>Invite details (no auth).</summary>
    public async Task<InviteInfo> GetInviteAsync(string code, CancellationToken ct = default)
    {
        // Like GetAppFeaturesAsync, this is a single unauthenticated request; an error status is
        // raised through ParseError.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/invite/" + Uri.EscapeDataString(code));
        return await SendAsync<InviteInfo>(request, ct).ConfigureAwait(false);
    }

    /// <summary>Join via invite. The password is sent only when one is given.</summary>
    public Task<RoomTokenResult> JoinByInviteAsync(string code,
                                                   string? password = null, CancellationToken ct = default)
    {
        // As with JoinRoomAsync, a null or empty password is left out of the body.
        object body = string.IsNullOrEmpty(password)
            ? new { code }
            : new { code, password };
        return PostAsync<RoomTokenResult>("api/rooms/join-by-invite", body, authed: true, ct);
    }

    // ---- Room listing and management ----

    public async Task<RoomInfo[]> ListRoomsAsync(CancellationToken ct = default)
    {
        // Only the rooms array is returned; if the response has no "rooms" field the array is
        // empty rather than null.
        var res = await SendAuthedAsync<RoomListResult>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/rooms/list"), ct).ConfigureAwait(false);
        return res.Rooms;
    }

    public async Task<RoomInfo[]> SearchRoomsAsync(string query, CancellationToken ct = default)
    {
        var res = await PostAsync<RoomListResult>("api/rooms/search", new { query }, authed: true, ct).ConfigureAwait(false);
        return res.Rooms;
    }

    /// <summary>Room details for the room management dialog.</summary>
    public Task<RoomDetailsResult> GetRoomDetailsAsync(string roomId, CancellationToken ct = default)
    {
        // A factory rather than a ready message, so the authenticated send can build a new request
        // if it has to send again.
        return SendAuthedAsync<RoomDetailsResult>(() => new HttpRequestMessage(HttpMethod.Get,
            "api/rooms/" + Uri.EscapeDataString(roomId) + "/details"), ct);
    }

    /// <summary>Sets a room's display name.</summary>
    public Task<RoomMutationResult> RenameRoomAsync(string roomId, string name, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/rename", new { name }, authed: true, ct);
    }

    /// <summary>Closes the room's current session.</summary>
    public Task<RoomMutationResult> CloseRoomSessionAsync(string roomId, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/close-session", new { }, authed: true, ct);
    }

    /// <summary>Makes the room persistent or not.</summary>
    public Task<RoomMutationResult> SetRoomPersistentAsync(string roomId, bool persistent, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/set-persistent", new { persistent }, authed: true, ct);
    }

    /// <summary>Updates browse visibility only.</summary>
    public Task<RoomMutationResult> SetRoomVisibilityAsync(string roomId, string visibility, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/set-visibility", new { visibility }, authed: true, ct);
    }

    /// <summary>Changes only the join password.</summary>
    public Task<RoomMutationResult> SetRoomPasswordAsync(string roomId, string password, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/set-password", new { password }, authed: true, ct);
    }

    /// <summary>Sets the room message and its color.</summary>
    public Task<RoomMutationResult> SetRoomMessageAsync(string roomId, string message,
                                                        string color, CancellationToken ct = default)
    {
        return PostAsync<RoomMutationResult>("api/rooms/" + Uri.EscapeDataString(roomId) + "/set-message",
            new { message, color }, authed: true, ct);
    }

    /// <summary>Reads the World selected for a room.</summary>
    public Task<RoomWorldSelection> GetRoomWorldAsync(string roomId, CancellationToken ct = default)
    {
        return SendAuthedAsync<RoomWorldSelection>(() => new HttpRequestMessage(HttpMethod.Get, "api/rooms/" + Uri.EscapeDataString(roomId) + "/world"), ct);
    }

    /// <summary>Selects a World for a room; a null <paramref name="worldId"/> clears it.</summary>
    public Task<RoomWorldSelection> SetRoomWorldAsync(string roomId, string? worldId, CancellationToken ct = default)
    {
        // A null worldId is serialized as "world_id": null, because these options do not skip null
        // values.
        return PostAsync<RoomWorldSelection>("api/rooms/" + Uri.EscapeDataString(roomId) + "/world", new { world_id = worldId }, authed: true, ct);
    }

    public async Task<WorldSummary[]> ListWorldsAsync(CancellationToken ct = default)
    {
        // The wrapper type is private, so callers only ever receive the bare array, which is empty
        // when the field is missing.
        var result = await SendAuthedAsync<WorldListResult>(() => new HttpRequestMessage(HttpMethod.Get, "api/worlds"), ct).ConfigureAwait(false);
        return result.Worlds;
    }

    public Task<WorldDetail> GetWorldAsync(string worldId, CancellationToken ct = default)
    {
        return SendAuthedAsync<WorldDetail>(() => new HttpRequestMessage(HttpMethod.Get, "api/worlds/" + Uri.EscapeDataString(worldId)), ct);
    }

    public Task<WorldMutationResult> CreateWorldAsync(WorldWriteRequest world, CancellationToken ct = default)
        => PostAsync<WorldMutationResult>("api/worlds", world, authed: true, ct);

    /// <summary>
    /// Uses PUT with the full WorldWriteRequest, so the whole World is sent, not a partial update.
    /// </summary>
    public Task<WorldMutationResult> UpdateWorldAsync(string worldId, WorldWriteRequest world, CancellationToken ct = default)
        => SendAuthedAsync<WorldMutationResult>(() => MakeJsonRequest(HttpMethod.Put, "api/worlds/" + Uri.EscapeDataString(worldId), world), ct);

    /// <summary>
    /// The reply is returned as a raw JsonElement, since it has no typed shape here.
    /// </summary>
    public Task<JsonElement> DeleteWorldAsync(string worldId, CancellationToken ct = default)
        => SendAuthedAsync<JsonElement>(() => new HttpRequestMessage(HttpMethod.Delete, "api/worlds/" + Uri.EscapeDataString(worldId)), ct);

    public async Task<WorldBackgroundInfo[]> ListWorldBackgroundsAsync(CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<WorldBackgroundListResult>(() =>
            new HttpRequestMessage(HttpMethod.Get, "api/world-backgrounds"), ct).ConfigureAwait(false);
        return result.Backgrounds;
    }

    public Task<WorldBackgroundInfo> UploadWorldBackgroundAsync(byte[] png, string name, CancellationToken ct = default)
    {
        return SendAuthedAsync<WorldBackgroundInfo>(() =>
        {
            // The PNG bytes are sent as the raw body, not wrapped in JSON, so the gzip rule for
            // JSON bodies does not apply.
            var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The display name travels in the query string, percent-encoded, because the body is
            // taken up by the image.
            string path = "api/world-backgrounds?name=" + Uri.EscapeDataString(name);
            return new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        }, ct);
    }

    public Task<byte[]> DownloadWorldBackgroundAsync(string backgroundId, CancellationToken ct = default)
        => SendAuthedBytesAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/world-backgrounds/" + Uri.EscapeDataString(backgroundId)), ct);

    public Task<WorldAssetResult> UploadWorldAssetAsync(byte[] png, CancellationToken ct = default)
    {
        return SendAuthedAsync<WorldAssetResult>(() =>
        {
            var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            return new HttpRequestMessage(HttpMethod.Post, "api/world-assets") { Content = content };
        }, ct);
    }

    public Task<byte[]> DownloadWorldAssetAsync(string assetId, CancellationToken ct = default)
        => SendAuthedBytesAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/world-assets/" + Uri.EscapeDataString(assetId)), ct);

    /// <summary>Uploads a PNG thumbnail for the World.</summary>
    public Task<WorldThumbnailResult> UploadWorldThumbnailAsync(string worldId, byte[] png, CancellationToken ct = default)
    {
        return SendAuthedAsync<WorldThumbnailResult>(() =>
        {
            var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            return new HttpRequestMessage(HttpMethod.Put, "api/worlds/" + Uri.EscapeDataString(worldId) + "/thumbnail") { Content = content };
        }, ct);
    }

    public Task<byte[]> DownloadWorldThumbnailAsync(string worldId, CancellationToken ct = default)
        => SendAuthedBytesAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/worlds/" + Uri.EscapeDataString(worldId) + "/thumbnail"), ct);

    public Task<byte[]> DownloadPublicWorldBackgroundAsync(string relativePath, CancellationToken ct = default)
    {
        // Checked before any request is built: the path must start with "/world/backgrounds/" and
        // contain no ".." or backslash, otherwise an ArgumentException is thrown and nothing is
        // sent.
        if (!relativePath.StartsWith("/world/backgrounds/", StringComparison.Ordinal)
            || relativePath.Contains("..", StringComparison.Ordinal)
            || relativePath.Contains('\\'))
            throw new ArgumentException("Invalid world background path", nameof(relativePath));
        // The leading slash is removed so the path resolves under the base address:
        // "/world/backgrounds/a.png" becomes "world/backgrounds/a.png", which keeps any base path
        // segment. Sent without authentication.
        return SendBytesAsync(new HttpRequestMessage(HttpMethod.Get, relativePath.TrimStart('/')), ct);
    }

    public async Task<bool> VerifyWorldActivationAsync(string worldId, string ownerId,
                                                       string activationProof,
                                                       CancellationToken ct = default)
    {
        // The proof is sent back to the server for checking rather than being interpreted on the
        // client.
        var result = await PostAsync<WorldActivationVerification>(
            "api/world-activations/verify",
            new { world_id = worldId, owner_id = ownerId, activation_proof = activationProof },
            authed: true,
            ct).ConfigureAwait(false);
        // A "valid" answer alone is not enough: the echoed world and owner ids must match the ones
        // asked about exactly (ordinal, case-sensitive), or the result is false.
        return result.Valid
            && string.Equals(result.WorldId, worldId, StringComparison.Ordinal)
            && string.Equals(result.OwnerId, ownerId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whole-account storage usage and its limit.
    /// </summary>
    public Task<StorageUsageResult> GetStorageUsageAsync(CancellationToken ct = default)
    {
        return SendAuthedAsync<StorageUsageResult>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/profile/storage"), ct);
    }

    public async Task<string> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<ProfileUpdateResult>(
            () => MakeJsonPost("api/profile/update", new { display_name = displayName }), ct).ConfigureAwait(false);
        // Only the JWT and display name are updated, not through SaveAuth, so HasVerifiedSession
        // is left as it was.
        store.UpdateJwt(result.Jwt, result.DisplayName);
        return result.DisplayName;
    }

    /// <summary>Uploads a PNG avatar, then refreshes the session.</summary>
    public async Task UploadAvatarAsync(byte[] png, CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<AvatarResult>(() =>
        {
            var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            return new HttpRequestMessage(HttpMethod.Post, "api/profile/avatar")
            {
                Content = content
            };
        }, ct).ConfigureAwait(false);
        // The avatar URL from the reply is stored before the refresh, so it is set even if the
        // refresh fails.
        store.SetAvatarUrl(result.AvatarUrl);
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAvatarAsync(CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<AvatarResult>(
            () => new HttpRequestMessage(HttpMethod.Delete, "api/profile/avatar"), ct).ConfigureAwait(false);
        store.SetAvatarUrl(result.AvatarUrl);
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Uploads a figure PNG or GIF. On success the session is refreshed.</summary>
    public async Task<string> UploadFigureAsync(byte[] image, string mediaType = "image/png", CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<FigureResult>(() =>
        {
            var content = new ByteArrayContent(image);
            content.Headers.ContentType = new MediaTypeHeaderValue(FigureMediaType(mediaType));
            return new HttpRequestMessage(HttpMethod.Post, "api/profile/figure")
            {
                Content = content
            };
        }, ct).ConfigureAwait(false);
        // The figure URL from the upload is returned even when the refresh after it fails.
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
        return result.FigureUrl;
    }

    public async Task DeleteFigureAsync(CancellationToken ct = default)
    {
        await SendAuthedAsync<JsonElement>(
            () => new HttpRequestMessage(HttpMethod.Delete, "api/profile/figure"), ct).ConfigureAwait(false);
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only CloudApiException is caught, so cancellation and other exceptions still reach the
    /// caller. A failed refresh never turns the completed profile change into a failure; but if its
    /// status led RefreshCoreAsync to discard the refresh token, the store has already been cleared
    /// by the time this returns.
    /// </summary>
    private async Task TryRefreshAfterProfileChangeAsync(CancellationToken ct)
    {
        try { await RefreshAsync(ct).ConfigureAwait(false); }
        catch (CloudApiException ex)
        {
            // The error code is logged with the exception so a lost session after a profile change
            // can be traced.
            AppLog.Warn("CloudApi", "refresh after profile change failed: " + ex.ErrorCode, ex);
        }
    }

    // ---- Figure gallery ----

    public Task<FigureListResult> ListFiguresAsync(CancellationToken ct = default)
    {
        return SendAuthedAsync<FigureListResult>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/profile/figures"), ct);
    }

    /// <summary>Adds a PNG or GIF figure slot. When it is activated, the session is refreshed.</summary>
    public async Task<FigureMutationResult> AddFigureAsync(byte[] image, string mediaType, string name,
                                                           bool activate = true, CancellationToken ct = default, string? vrmId = null)
    {
        // For name "a b", activate true and no vrmId, the query is "?name=a%20b&activate=1"; a
        // null name is sent as an empty value. The vrm_id pair is added only when vrmId is
        // non-empty.
        string q = "?name=" + Uri.EscapeDataString(name ?? "") + "&activate=" + (activate ? "1" : "0")
                   + (string.IsNullOrEmpty(vrmId) ? "" : "&vrm_id=" + Uri.EscapeDataString(vrmId));
        var result = await SendAuthedAsync<FigureMutationResult>(() =>
        {
            var content = new ByteArrayContent(image);
            content.Headers.ContentType = new MediaTypeHeaderValue(FigureMediaType(mediaType));
            return new HttpRequestMessage(HttpMethod.Post, "api/profile/figures" + q) { Content = content };
        }, ct).ConfigureAwait(false);
        // The session is refreshed only when the new slot is activated; adding an inactive slot
        // leaves the session untouched.
        if (activate) await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Anything other than "image/gif", compared ignoring case, is sent as "image/png": "IMAGE/GIF"
    /// gives "image/gif", while "image/jpeg" or null gives "image/png".
    /// </summary>
    private static string FigureMediaType(string? mediaType) =>
        string.Equals(mediaType, "image/gif", StringComparison.OrdinalIgnoreCase) ? "image/gif" : "image/png";

    public Task<FigureMutationResult> RenameFigureAsync(string figureId, string name, CancellationToken ct = default)
    {
        return SendAuthedAsync<FigureMutationResult>(() => MakeJsonRequest(
            HttpMethod.Patch, "api/profile/figures/" + Uri.EscapeDataString(figureId), new { name }), ct);
    }

    public async Task<FigureMutationResult> ActivateFigureAsync(string figureId, CancellationToken ct = default)
    {
        // The @ is only C#'s verbatim-identifier prefix, so the JSON property name is "is_active".
        var result = await SendAuthedAsync<FigureMutationResult>(() => MakeJsonRequest(
            HttpMethod.Patch, "api/profile/figures/" + Uri.EscapeDataString(figureId), new { @is_active = true }), ct).ConfigureAwait(false);
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
        return result;
    }

    public async Task<FigureListResult> DeleteFigureSlotAsync(string figureId, CancellationToken ct = default)
    {
        var result = await SendAuthedAsync<FigureListResult>(
            () => new HttpRequestMessage(HttpMethod.Delete, "api/profile/figures/" + Uri.EscapeDataString(figureId)), ct).ConfigureAwait(false);
        await TryRefreshAfterProfileChangeAsync(ct).ConfigureAwait(false);
        return result;
    }

    public Task<FigureListResult> ReorderFiguresAsync(string[] figureIds, CancellationToken ct = default)
    {
        return SendAuthedAsync<FigureListResult>(() => MakeJsonRequest(
            HttpMethod.Put, "api/profile/figures/order", new { ids = figureIds }), ct);
    }

    public async Task<byte[]> DownloadFigureAsync(string userId, string figureId, CancellationToken ct = default)
    {
        // Fetched with no Authorization header, and both ids are percent-encoded as separate path
        // segments.
        return await SendBytesAsync(new HttpRequestMessage(HttpMethod.Get, "api/figure/" + Uri.EscapeDataString(userId) + "/" + Uri.EscapeDataString(figureId)), ct).ConfigureAwait(false);
    }

    public string FigureUrlFor(string userId)
    {
        // The seconds count changes the URL once per second, so a cache keyed on the URL fetches
        // again instead of reusing an old figure. The result has the form
        // "<base>api/figure/<userId>?t=<seconds>".
        long v = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"{http.BaseAddress}api/figure/{userId}?t={v}";
    }

    public Uri? BaseAddress => http.BaseAddress;

    /// <summary>
    /// Checks the server for an update on the configured channel.
    /// </summary>
    public async Task<AppVersionInfo> CheckAppVersionAsync(CancellationToken ct = default)
    {
        string current = Uri.EscapeDataString(GetAppVersionForHeader());
        // The channel comes from the app settings and defaults to "stable" when none is set. An
        // empty app version is still sent as "current=".
        string channel = Uri.EscapeDataString(AppSetting.Instance.cloudSetting.updateChannel ?? "stable");
        return await SendAuthedAsync<AppVersionInfo>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/app/version?current=" + current + "&channel=" + channel),
            ct).ConfigureAwait(false);
    }

    /// <summary>Uploads a user-chosen diagnostics snapshot.</summary>
    public Task<DiagUploadResult> UploadDiagnosticsAsync(string payload, string? roomId, string? comment, CancellationToken ct = default)
    {
        // An empty room id and a blank or whitespace-only comment are both sent as JSON null
        // instead of as empty strings.
        object body = new
        {
            payload,
            room_id = string.IsNullOrEmpty(roomId) ? null : roomId,
            comment = string.IsNullOrWhiteSpace(comment) ? null : comment
        };
        return PostAsync<DiagUploadResult>("api/diagnostics/upload", body, authed: true, ct);
    }

    public Task<DiagReplyInboxResult> GetDiagRepliesAsync(CancellationToken ct = default)
        => SendAuthedAsync<DiagReplyInboxResult>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/diagnostics/replies"), ct);

    /// <summary>Marks support replies in the caller's own diagnostics as read.</summary>
    public Task<DiagReplyReadResult> MarkDiagRepliesReadAsync(
        IReadOnlyList<string> ids, CancellationToken ct = default)
        => PostAsync<DiagReplyReadResult>("api/diagnostics/replies/read",
            new { ids }, authed: true, ct);

    /// <summary>
    /// Posts the caller's reply to a staff message in their own diagnostic.
    /// </summary>
    public Task<DiagReplyPostResult> PostDiagReplyAsync(
        string diagId, string body, CancellationToken ct = default)
        => PostAsync<DiagReplyPostResult>("api/diagnostics/replies",
            new { diag_id = diagId, body }, authed: true, ct);

    /// <summary>
    /// POSTs one already-serialized telemetry batch. The caller owns the batch; this method
    /// only retries once after refreshing on a 401.
    /// </summary>
    public async Task<TelemetryUploadResult> PostTelemetryAsync(byte[] json, bool anon, CancellationToken ct)
    {
        // The loop runs at most twice: the second pass happens only after a 401 on the first pass
        // with a JWT, followed by a refresh that did not throw.
        for (int attempt = 0; ; attempt++)
        {
            // The store is read on each pass, so the second attempt picks up the JWT that the
            // refresh saved. With anon set, or with no JWT stored, the batch goes to the anonymous
            // endpoint.
            string? jwt = anon ? null : store.Jwt;
            bool useAnon = string.IsNullOrEmpty(jwt);
            using var request = new HttpRequestMessage(HttpMethod.Post, useAnon ? "api/events/anon" : "api/events");
            request.Content = MakeRawJsonContent(json);
            if (!useAnon) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            AddTestAccountHeader(request);
            HttpResponseMessage response;
            // A cancellation the caller asked for propagates; any other send failure, timeouts
            // included, becomes Retry so the batch is kept.
            try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                Trace.WriteLine("[CloudApi] telemetry send failed: " + ex.GetType().Name + " " + ex.Message);
                return TelemetryUploadResult.Retry;
            }
            using (response)
            {
                int status = (int)response.StatusCode;
                // Any 2xx status counts as delivered.
                if (response.IsSuccessStatusCode) return TelemetryUploadResult.Ok;
                // A rejected JWT gets one refresh and one resend.
                if (status == 401 && !useAnon && attempt == 0)
                {
                    // If another request already renewed the JWT, the refresh is skipped and the
                    // loop still resends with the newer token from the store.
                    try { await RefreshRejectedJwtAsync(jwt!, ct).ConfigureAwait(false); continue; }
                    catch (Exception) { return TelemetryUploadResult.Retry; }
                }
                // A 401 on the anonymous endpoint or after the one retry, a timeout (408),
                // throttling (429) and server errors all leave the batch for a later try.
                if (status == 401 || status == 408 || status == 429 || status >= 500) return TelemetryUploadResult.Retry;
                Trace.WriteLine($"[CloudApi] telemetry rejected: HTTP {status}");
                // Any other non-success status, such as 400 or 413, rejects the batch.
                return TelemetryUploadResult.Reject;
            }
        }
    }

    /// <summary>Raw JSON content, gzip-encoded when it is at least the gzip threshold.</summary>
    private static HttpContent MakeRawJsonContent(byte[] utf8)
    {
        HttpContent content;
        // For example, a 4095-byte batch is sent as is and a 4096-byte batch is compressed.
        if (utf8.Length < GzipThresholdBytes) content = new ByteArrayContent(utf8);
        else
        {
            byte[] compressed;
            using (var output = new MemoryStream())
            {
                // The gzip stream has to be disposed before ToArray, because disposing writes the
                // last compressed block and trailer; leaveOpen keeps the MemoryStream readable
                // afterwards.
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true)) gzip.Write(utf8, 0, utf8.Length);
                compressed = output.ToArray();
            }
            content = new ByteArrayContent(compressed);
            content.Headers.ContentEncoding.Add("gzip");
        }
        // The content type is set after the branch, so compressed and plain bodies both declare
        // UTF-8 JSON, and only the compressed one also carries "Content-Encoding: gzip".
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        string? refresh = store.RefreshToken;
        // With no refresh token stored there is nothing to revoke, so no request is made. Clearing
        // the local session is not done here.
        if (string.IsNullOrEmpty(refresh)) return;
        await PostAsync<JsonElement>("api/auth/logout", new { refresh_token = refresh }, authed: false, ct).ConfigureAwait(false);
    }

    /// <summary>Asks the server to delete the account, then clears the stored session.</summary>
    public async Task DeleteAccountAsync(CancellationToken ct = default)
    {
        // The tokens are cleared only after the server accepted the deletion; if the call throws,
        // the stored session stays in place.
        await SendAuthedAsync<JsonElement>(() => MakeJsonPost("api/account/delete", new { }), ct).ConfigureAwait(false);
        store.ClearTokens();
    }

    /// <summary>
    /// Serializes a request body with the app's client options.
    /// </summary>
    public static byte[] SerializeBody(object body) => JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);

    /// <summary>
    /// Shared by both JSON body builders.
    /// </summary>
    private const int GzipThresholdBytes = 4096;

    /// <summary>
    /// JSON request body, gzip-encoded when it is large enough for compression to pay off.
    /// </summary>
    private static HttpContent MakeJsonContent(object body)
    {
        // Serialized with the same options that SerializeBody exposes, so a stored body and a sent
        // body match byte for byte.
        var utf8 = SerializeBody(body);
        if (utf8.Length < GzipThresholdBytes)
            return new ByteArrayContent(utf8) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } } };

        // The inner block closes the gzip stream before ToArray reads the buffer, for the same
        // trailer reason as in MakeRawJsonContent.
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(utf8, 0, utf8.Length);
        // The compressed array is copied out before the MemoryStream is disposed at the end of the
        // method.
        return new ByteArrayContent(output.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" }, ContentEncoding = { "gzip" } } };
    }

    /// <summary>
    /// Each call serializes the body again and wraps it in a new message, which matters because an
    /// HttpRequestMessage can be sent only once and a retry needs a fresh one.
    /// </summary>
    private HttpRequestMessage MakeJsonPost(string path, object body) =>
        new(HttpMethod.Post, path) { Content = MakeJsonContent(body) };

    private HttpRequestMessage MakeJsonRequest(HttpMethod method, string path, object body) =>
        new(method, path) { Content = MakeJsonContent(body) };

    // Unauthenticated posts (refresh, logout) still get the 429 retry.
    private async Task<T> PostAsync<T>(string path, object body, bool authed, CancellationToken ct)
    {
        // Authenticated posts go through SendAuthedAsync; the rest go through the rate-limit retry
        // with no Authorization header.
        if (authed)
            return await SendAuthedAsync<T>(() => MakeJsonPost(path, body), ct).ConfigureAwait(false);
        return await SendWithRateLimitRetryAsync<T>(() => MakeJsonPost(path, body), ct).ConfigureAwait(false);
    }

    /// <returns>the wait to honor, or null when the 429 must be surfaced as-is</returns>
    private static TimeSpan? RateLimitWait(CloudApiException ex, int retriesSoFar) =>
        CloudApiRetryPolicy.RateLimitRetryDelay(ex.StatusCode, ex.ErrorCode, ex.RetryAfterSeconds,
            retriesSoFar, Random.Shared.NextDouble());

    // Logs the 429 and waits out the given delay.
    private Task WaitForRateLimitAsync(HttpRequestMessage request, CloudApiException ex,
        TimeSpan wait, CancellationToken ct)
    {
        // The log line has the form "429 (rate_limited, Retry-After=-) <uri> -> wait 2.5s &
        // retry", with "-" when no retry hint was given.
        AppLog.Info("CloudApi", $"429 ({ex.ErrorCode}, Retry-After={ex.RetryAfterSeconds?.ToString() ?? "-"}) "
            + $"{request.RequestUri} -> wait {wait.TotalSeconds:0.0}s & retry");
        // Routed through the replaceable RateLimitDelay, and the token is passed on so a cancelled
        // caller does not sit out the whole wait.
        return RateLimitDelay(wait, ct);
    }

    // ---- internals ----

    private async Task<byte[]> SendBytesAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // MapTransportFailure either returns an exception to throw or null; with null the filter
        // does not match and the original exception propagates unchanged.
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (CloudApiRetryPolicy.MapTransportFailure(ex, ct.IsCancellationRequested) is { } transport)
            { throw transport; }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read as text even for a binary endpoint, so ParseError can
                // pick up a JSON error code.
                string err = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw ParseError(response, err);
            }
            // A success body is returned as bytes with no size limit here, unlike
            // DownloadVrmAsync.
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // Same transport mapping as SendBytesAsync; the caller owns the request and disposes it.
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (CloudApiRetryPolicy.MapTransportFailure(ex, ct.IsCancellationRequested) is { } transport)
            { throw transport; }
        using (response)
        {
            // The body is read before the status check, so both the error path and the success
            // path work from the same text.
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw ParseError(response, text);
            try
            {
                // A body of JSON "null" deserializes to null and is reported as an empty body,
                // with status "bad_response".
                T? result = JsonSerializer.Deserialize<T>(text, JsonOptions);
                if (result == null) throw new CloudApiException((int)response.StatusCode, "bad_response", "Empty response body");
                return result;
            }
            catch (JsonException jex)
            {
                // Malformed JSON keeps the original JsonException as the inner exception and keeps
                // the HTTP status of the response that carried it.
                throw new CloudApiException((int)response.StatusCode, "bad_response", "Malformed response: " + jex.Message, jex);
            }
        }
    }

    private static CloudApiException ParseError(HttpResponseMessage response, string json)
    {
        // Starting values used when the body is not JSON or lacks fields: for a 503, error
        // "http_error" and message "HTTP 503".
        HttpStatusCode code = response.StatusCode;
        string error = $"http_error";
        string message = $"HTTP {(int)code}";
        bool restorable = false;
        int? retryAfter = null;
        long? usedBytes = null;
        long? quotaBytes = null;
        try
        {
            // An empty or non-JSON body throws JsonException here, which is caught below, so the
            // starting values stand.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                error = e.GetString() ?? error;
            if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                message = m.GetString() ?? message;
            if (root.TryGetProperty("restorable", out var r) && r.ValueKind == JsonValueKind.True)
                restorable = true;
            // Only a positive whole number fits in an int; 0, negative values, fractions or a
            // string leave retryAfter null, so the header may still supply it.
            if (root.TryGetProperty("retry_after_seconds", out var ra) && ra.ValueKind == JsonValueKind.Number && ra.TryGetInt32(out int raSec) && raSec > 0)
                retryAfter = raSec;
            // The storage usage and limit fields are copied only when they are JSON numbers that
            // fit in a long.
            if (root.TryGetProperty("size_bytes", out var ub) && ub.ValueKind == JsonValueKind.Number && ub.TryGetInt64(out long ubv))
                usedBytes = ubv;
            if (root.TryGetProperty("limit_bytes", out var lb) && lb.ValueKind == JsonValueKind.Number && lb.TryGetInt64(out long lbv))
                quotaBytes = lbv;
        }
        catch (JsonException) { /* non-JSON error body */ }
        // A 429 with a non-JSON body has no error code; name it so the
        // throttle log says what happened instead of a bare "http_error".
        if (code == HttpStatusCode.TooManyRequests && error == "http_error")
        {
            // Only a 429 with no usable error code is renamed; a 429 whose body names its own code
            // keeps that code and message.
            error = "rate_limited";
            message = "Too many requests";
        }
        // The JSON body's retry_after_seconds wins; the Retry-After header covers
        // bodies without it.
        retryAfter ??= ReadRetryAfterSeconds(response);
        // The status code is kept as an int, and the extra fields stay null or false when the body
        // did not carry them.
        return new CloudApiException((int)code, error, message)
        {
            Restorable = restorable,
            RetryAfterSeconds = retryAfter,
            UsedBytes = usedBytes,
            QuotaBytes = quotaBytes,
        };
    }

    /// <summary>
    /// Retry-After as whole seconds, from the delta-seconds form or, when the header
    /// carries an absolute date, computed against now; non-positive waits read as
    /// absent.
    /// </summary>
    private static int? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        // A missing Retry-After header leaves ra null, so both forms below evaluate to null.
        var ra = response.Headers.RetryAfter;
        // The delta-seconds form wins; the date form is turned into a delta against the current
        // UTC time.
        TimeSpan? delta = ra?.Delta ?? (ra?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        // A date already in the past, or a zero delay, is treated as no hint at all.
        if (delta is not { } wait || wait <= TimeSpan.Zero) return null;
        // Rounded up, so a wait of 90.4 s becomes 91 and the retry never comes early.
        return (int)Math.Ceiling(wait.TotalSeconds);
    }

    /// <summary>Download-side size ceiling for VRM files.</summary>
    public const int MaxReceivedVrmBytes = 100_000_000;

    /// <summary>
    /// The listing also carries the per-user VRM limits and the active id, not only the entries.
    /// </summary>
    public Task<VrmListResult> ListVrmsAsync(CancellationToken ct = default)
        => SendAuthedAsync<VrmListResult>(
            () => new HttpRequestMessage(HttpMethod.Get, "api/profile/vrms"), ct);

    /// <summary>
    /// The server returns the whole updated list, so callers can replace their copy instead of
    /// patching it.
    /// </summary>
    public Task<VrmListResult> SetVrmActiveAsync(string vrmId, bool active, CancellationToken ct = default)
        => SendAuthedAsync<VrmListResult>(
            () => MakeJsonRequest(HttpMethod.Patch, "api/profile/vrms/" + Uri.EscapeDataString(vrmId), new { active }), ct);

    public Task<VrmListResult> DeleteVrmAsync(string vrmId, CancellationToken ct = default)
        => SendAuthedAsync<VrmListResult>(
            () => new HttpRequestMessage(HttpMethod.Delete, "api/profile/vrms/" + Uri.EscapeDataString(vrmId)), ct);

    /// <summary>Room-scoped query for another member's active VRM.</summary>
    public Task<MemberVrmResult> GetMemberVrmAsync(string userId, string roomId, CancellationToken ct = default)
        => SendAuthedAsync<MemberVrmResult>(() => new HttpRequestMessage(HttpMethod.Get,
            "api/vrm/of/" + Uri.EscapeDataString(userId) + "?room=" + Uri.EscapeDataString(roomId)), ct);

    /// <summary>
    /// The file is hashed first, so a model already on the account is reused instead of being
    /// uploaded again.
    /// </summary>
    public async Task<VrmListResult> UploadVrmAsync(byte[] bytes, bool activate = true,
                                                   CancellationToken ct = default)
    {
        // SHA-256 of the full file as lowercase hex, the same form that is sent in X-Vrm-Sha256.
        string sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var list = await ListVrmsAsync(ct).ConfigureAwait(false);
        foreach (var known in list.Vrms)
        {
            // An exact, case-sensitive string match with the server's stored hash.
            if (known.Sha256 == sha)
            {
                // A known model is only activated when asked for; otherwise the existing list is
                // returned and nothing is uploaded.
                return activate
                    ? await SetVrmActiveAsync(known.Id, true, ct).ConfigureAwait(false)
                    : list;
            }
        }
        // The upload goes through the bulk client with its five-minute timeout, and the response
        // is disposed when this method returns.
        using var response = await SendBulkAuthedAsync(() =>
        {
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
            var r = new HttpRequestMessage(HttpMethod.Post, "api/profile/vrms" + (activate ? "" : "?activate=0"))
            { Content = content };
            // Sends the client-computed hash alongside the body; "?activate=0" is appended only
            // when activation is not wanted.
            r.Headers.TryAddWithoutValidation("X-Vrm-Sha256", sha);
            return r;
        }, ct).ConfigureAwait(false);
        // SendBulkAuthedAsync returns the raw response, so the status check and error parsing are
        // done here.
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw ParseError(response, text);
        // A JSON "null" body is reported as "bad_response"; malformed JSON throws JsonException
        // straight to the caller.
        return JsonSerializer.Deserialize<VrmListResult>(text, JsonOptions)
               ?? throw new CloudApiException((int)response.StatusCode, "bad_response", "Empty response body");
    }

    /// <summary>
    /// Completes after headers only, so a declared size over the limit is refused before any of the
    /// body is read.
    /// </summary>
    public async Task<byte[]> DownloadVrmAsync(string vrmId, string roomId, string expectedSha256, CancellationToken ct = default)
    {
        // Oversized bodies and hash mismatches throw for the caller to handle.
        using var response = await SendBulkAuthedAsync(() => new HttpRequestMessage(HttpMethod.Get,
            "api/vrm/file/" + Uri.EscapeDataString(vrmId) + "?room=" + Uri.EscapeDataString(roomId)), ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // The error body is small enough to read in full even though the response is streamed.
        if (!response.IsSuccessStatusCode)
        {
            string error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw ParseError(response, error);
        }
        // Null when the server sent no Content-Length, which selects the chunked branch below.
        long? length = response.Content.Headers.ContentLength;
        // With a null length the comparison is false, so only a declared size over 100,000,000
        // bytes fails here.
        if (length > MaxReceivedVrmBytes)
            throw new CloudApiException(413, "too_large", "VRM is larger than the limit");
        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        byte[] bytes;
        if (length.HasValue)
        {
            // A declared length is trusted to size the buffer; ReadExactlyAsync throws
            // EndOfStreamException if the body ends early.
            bytes = new byte[length.Value];
            await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
            // One more byte readable after the declared length means the body is longer than
            // claimed, which is reported as "bad_response".
            if (await stream.ReadAsync(new byte[1], ct).ConfigureAwait(false) > 0)
                throw new CloudApiException(200, "bad_response", "VRM is longer than its Content-Length");
        }
        else
        {
            // Without a declared length the body is copied in chunks of up to 81920 bytes while
            // the running total is watched.
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Checked before each write, so the buffer never grows past the limit: at
                // 99,950,000 bytes already read, another 81920-byte chunk would exceed 100,000,000
                // and throws.
                if (output.Length + read > MaxReceivedVrmBytes)
                    throw new CloudApiException(413, "too_large", "VRM is larger than the limit");
                output.Write(buffer, 0, read);
            }
            bytes = output.ToArray();
        }
        // The hash check ignores case, so an uppercase expected hash still matches the lowercase
        // hex computed here.
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new CloudApiException(200, "hash_mismatch", "Downloaded VRM does not match its hash");
        return bytes;
    }

    /// <summary>
    /// Used for VRM upload and download. At most one refresh happens: a 401 after the refresh is
    /// returned to the caller as is, and the caller disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendBulkAuthedAsync(
        Func<HttpRequestMessage> makeRequest, CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // Establish a session first when none is stored, so the request carries an
        // Authorization header.
        int refreshes = 0;
        while (true)
        {
            // Checked on each pass, so a session cleared by a failed refresh leads to
            // EnsureAuthenticatedAsync before the next send.
            if (string.IsNullOrEmpty(store.Jwt))
                await EnsureAuthenticatedAsync(ct).ConfigureAwait(false);
            using var request = makeRequest();
            // The JWT used is kept so the refresh can tell whether another request has already
            // replaced it.
            string? jwtUsed = store.Jwt;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwtUsed);
            HttpResponseMessage response;
            // Sent on the bulk client, so the five-minute timeout applies; the completion option
            // lets a download stream its body.
            try { response = await BulkHttp.SendAsync(request, completion, ct).ConfigureAwait(false); }
            catch (Exception ex) when (CloudApiRetryPolicy.MapTransportFailure(ex, ct.IsCancellationRequested) is { } transport)
                { throw transport; }
            // Any status other than 401 is returned undisposed, for the caller to read.
            if (response.StatusCode != HttpStatusCode.Unauthorized || refreshes > 0) return response;
            response.Dispose();
            // Skipped when another request already renewed the session.
            await RefreshRejectedJwtAsync(jwtUsed!, ct).ConfigureAwait(false);
            // A refresh that throws ends the loop with that exception; after a refresh that
            // succeeded or was skipped, the request is rebuilt and sent once more.
            refreshes++;
        }
    }

    /// <summary>
    /// Reply shape of guest register, refresh, Google exchange and linking; SaveAuth stores all of
    /// its fields except ExpiresIn.
    /// </summary>
    public class AuthResult
    {
        [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("plan")] public string Plan { get; set; } = "";
        [JsonPropertyName("auth_type")] public string AuthType { get; set; } = "";
        [JsonPropertyName("jwt")] public string Jwt { get; set; } = "";
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
        /// <summary>
        /// Null when the server sent no limits; it is passed on to the store as is.
        /// </summary>
        [JsonPropertyName("plan_limits")] public PlanLimits? PlanLimits { get; set; }
    }

    /// <summary>
    /// Per-plan limits delivered with the session; the storage limit is in bytes.
    /// </summary>
    public class PlanLimits
    {
        [JsonPropertyName("max_owned_rooms")] public int MaxOwnedRooms { get; set; }
        [JsonPropertyName("max_room_members")] public int MaxRoomMembers { get; set; }
        [JsonPropertyName("r2_storage_limit_bytes")] public long R2StorageLimitBytes { get; set; }
        [JsonPropertyName("default_quality")] public string DefaultQuality { get; set; } = "";
        [JsonPropertyName("features")] public string[] Features { get; set; } = Array.Empty<string>();
    }

    public class StorageUsageResult
    {
        [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
        [JsonPropertyName("limit_bytes")] public long LimitBytes { get; set; }
        [JsonPropertyName("objects")] public int Objects { get; set; }
        [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    }

    public class RoomTokenResult
    {
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("audio_quality")] public string AudioQuality { get; set; } = "";
        [JsonPropertyName("max_members")] public int MaxMembers { get; set; }
        [JsonPropertyName("is_private")] public bool IsPrivate { get; set; }
        [JsonPropertyName("has_password")] public bool HasPassword { get; set; }
        [JsonPropertyName("member_index")] public int MemberIndex { get; set; }
        [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        [JsonPropertyName("room_message")] public string RoomMessage { get; set; } = "";
        /// <summary>
        /// Fixed default color string kept when the response omits the field; the same default
        /// appears on the other room shapes.
        /// </summary>
        [JsonPropertyName("room_message_color")] public string RoomMessageColor { get; set; } = "#FF2D5F8B";
        [JsonPropertyName("session_remaining_sec")] public int? SessionRemainingSec { get; set; }
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        [JsonPropertyName("room_token")] public string RoomToken { get; set; } = "";
    }

    public class RoomInfo
    {
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("audio_quality")] public string AudioQuality { get; set; } = "";
        [JsonPropertyName("member_count")] public int MemberCount { get; set; }
        [JsonPropertyName("max_members")] public int MaxMembers { get; set; }
        [JsonPropertyName("is_private")] public bool IsPrivate { get; set; }
        [JsonPropertyName("has_password")] public bool HasPassword { get; set; }
        [JsonPropertyName("is_persistent")] public bool IsPersistent { get; set; }
        [JsonPropertyName("is_mine")] public bool IsMine { get; set; }
        [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
        [JsonPropertyName("owner_avatar")] public string? OwnerAvatar { get; set; }
        [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        [JsonPropertyName("room_message")] public string RoomMessage { get; set; } = "";
        [JsonPropertyName("room_message_color")] public string RoomMessageColor { get; set; } = "#FF2D5F8B";
    }

    public class RoomDetailsResult
    {
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("features")] public string[] Features { get; set; } = Array.Empty<string>();
        [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        [JsonPropertyName("room_message")] public string RoomMessage { get; set; } = "";
        [JsonPropertyName("room_message_color")] public string RoomMessageColor { get; set; } = "#FF2D5F8B";
        [JsonPropertyName("is_owner")] public bool IsOwner { get; set; }
        [JsonPropertyName("is_persistent")] public bool IsPersistent { get; set; }
        [JsonPropertyName("can_set_persistent")] public bool CanSetPersistent { get; set; }
        [JsonPropertyName("is_my_room")] public bool IsMyRoom { get; set; }
        [JsonPropertyName("has_password")] public bool HasPassword { get; set; }
        [JsonPropertyName("session_remaining_sec")] public int? SessionRemainingSec { get; set; }
        [JsonPropertyName("max_members")] public int MaxMembers { get; set; }
    }

    public class RoomMutationResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("persistent")] public bool Persistent { get; set; }
        [JsonPropertyName("is_private")] public bool IsPrivate { get; set; }
        [JsonPropertyName("has_password")] public bool HasPassword { get; set; }
        [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        [JsonPropertyName("room_message")] public string RoomMessage { get; set; } = "";
        [JsonPropertyName("room_message_color")] public string RoomMessageColor { get; set; } = "#FF2D5F8B";
    }

    private class RoomListResult
    {
        /// <summary>
        /// Private wrapper used only to unwrap "rooms" for ListRoomsAsync and SearchRoomsAsync.
        /// </summary>
        [JsonPropertyName("rooms")] public RoomInfo[] Rooms { get; set; } = Array.Empty<RoomInfo>();
    }

    public class KickResult
    {
        [JsonPropertyName("kicked")] public bool Kicked { get; set; }
        /// <summary>
        /// Defaults to "none", matching the ban value KickMemberAsync sends for a plain kick.
        /// </summary>
        [JsonPropertyName("banned")] public string Banned { get; set; } = "none";
        [JsonPropertyName("ban_seconds")] public int? BanSeconds { get; set; }
        [JsonPropertyName("detail")] public string? Detail { get; set; }
    }

    public class InviteResult
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
        [JsonPropertyName("max_members")] public int MaxMembers { get; set; }
        [JsonPropertyName("owner_scoped")] public bool OwnerScoped { get; set; }
        [JsonPropertyName("persistent_room")] public bool PersistentRoom { get; set; }
        [JsonPropertyName("reused")] public bool Reused { get; set; }
    }

    public class InviteInfo
    {
        [JsonPropertyName("valid")] public bool Valid { get; set; }
        [JsonPropertyName("room_id")] public string? RoomId { get; set; }
        [JsonPropertyName("room_name")] public string RoomName { get; set; } = "";
        [JsonPropertyName("host_name")] public string? HostName { get; set; }
        [JsonPropertyName("member_count")] public int MemberCount { get; set; }
        [JsonPropertyName("max_members")] public int? MaxMembers { get; set; }
        [JsonPropertyName("has_password")] public bool HasPassword { get; set; }
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
        [JsonPropertyName("room_message")] public string RoomMessage { get; set; } = "";
        [JsonPropertyName("room_message_color")] public string RoomMessageColor { get; set; } = "#FF2D5F8B";
    }

    /// <summary>
    /// The reply carries a new JWT alongside the name, and UpdateDisplayNameAsync stores both.
    /// </summary>
    private class ProfileUpdateResult
    {
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("jwt")] public string Jwt { get; set; } = "";
    }

    private sealed class AvatarResult
    {
        [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    }

    private class FigureResult
    {
        [JsonPropertyName("figure_url")] public string FigureUrl { get; set; } = "";
    }

    public class FigureInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
        [JsonPropertyName("width")] public int Width { get; set; }
        [JsonPropertyName("height")] public int Height { get; set; }
        [JsonPropertyName("byte_size")] public int ByteSize { get; set; }
        [JsonPropertyName("updated_ms")] public long UpdatedMs { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; }
        [JsonPropertyName("vrm_id")] public string? VrmId { get; set; }
        /// <summary>
        /// URL of this figure as given by the server; FigureUrlFor builds its own URL instead.
        /// </summary>
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }

    /// <summary>
    /// Returned by listing, reordering and slot deletion, so each of those calls hands back the
    /// whole gallery.
    /// </summary>
    public class FigureListResult
    {
        [JsonPropertyName("max_figures")] public int MaxFigures { get; set; }
        [JsonPropertyName("figures")] public FigureInfo[] Figures { get; set; } = Array.Empty<FigureInfo>();
        [JsonPropertyName("active_figure_id")] public string? ActiveFigureId { get; set; }
        [JsonPropertyName("figure_url")] public string? FigureUrl { get; set; }
    }

    public class FigureMutationResult
    {
        [JsonPropertyName("figure")] public FigureInfo? Figure { get; set; }
        [JsonPropertyName("active_figure_id")] public string? ActiveFigureId { get; set; }
        [JsonPropertyName("figure_url")] public string? FigureUrl { get; set; }
    }

    public class DiagUploadResult
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    }

    public class DiagReplyInboxResult
    {
        [JsonPropertyName("threads")]
        public DiagReplyThread[] Threads { get; set; } = Array.Empty<DiagReplyThread>();

        /// <summary>
        /// Count of unread replies as given by the server, not computed from the threads.
        /// </summary>
        [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
    }

    public class DiagReplyThread
    {
        [JsonPropertyName("diag_id")] public string DiagId { get; set; } = "";
        [JsonPropertyName("report")] public DiagReplyReport Report { get; set; } = new();

        [JsonPropertyName("messages")]
        public DiagReplyMessage[] Messages { get; set; } = Array.Empty<DiagReplyMessage>();

        /// <summary>Whether the user may still reply in this thread.</summary>
        [JsonPropertyName("can_reply")] public bool CanReply { get; set; }
    }

    public class DiagReplyReport
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "diag";
        [JsonPropertyName("comment")] public string? Comment { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    }

    public class DiagReplyMessage
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("author")] public string Author { get; set; } = "";
        [JsonPropertyName("body")] public string Body { get; set; } = "";
        [JsonPropertyName("sent_at")] public string SentAt { get; set; } = "";
        [JsonPropertyName("read_at")] public string? ReadAt { get; set; }
    }

    public class DiagReplyPostResult
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
    }

    public class DiagReplyReadResult
    {
        [JsonPropertyName("updated")] public int Updated { get; set; }
    }

    /// <summary>
    /// Reply of CheckAppVersionAsync; the version and channel fields are nullable so an older
    /// server reply still deserializes.
    /// </summary>
    public class AppVersionInfo
    {
        [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
        [JsonPropertyName("min_supported_version")] public string? MinSupportedVersion { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
        [JsonPropertyName("update_required")] public bool UpdateRequired { get; set; }
        [JsonPropertyName("api_build_id")] public string? ApiBuildId { get; set; }
        [JsonPropertyName("api_build_timestamp")] public string? ApiBuildTimestamp { get; set; }
        [JsonPropertyName("rabbithole_version")] public string? RabbitHoleVersion { get; set; }
        [JsonPropertyName("channel")] public string? Channel { get; set; }
        [JsonPropertyName("served_channel")] public string? ServedChannel { get; set; }
        [JsonPropertyName("stable_latest_version")] public string? StableLatestVersion { get; set; }
        [JsonPropertyName("installer")] public InstallerInfo? Installer { get; set; }
    }

    /// <summary>
    /// Size and SHA-256 of the installer as stated by the server.
    /// </summary>
    public class InstallerInfo
    {
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Entry in the World list; unlike WorldDetail it carries no objects, only their count.
    /// </summary>
    public class WorldSummary
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("background_id")] public string? BackgroundId { get; set; }
        [JsonPropertyName("background_color")] public string? BackgroundColor { get; set; }
        [JsonPropertyName("background_name")] public string? BackgroundName { get; set; }
        [JsonPropertyName("background_path")] public string? BackgroundPath { get; set; }
        [JsonPropertyName("thumbnail_path")] public string? ThumbnailPath { get; set; }
        [JsonPropertyName("thumbnail_sha256")] public string? ThumbnailSha256 { get; set; }
        [JsonPropertyName("object_count")] public int ObjectCount { get; set; }
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
        [JsonPropertyName("canvas_width")] public int? CanvasWidth { get; set; }
        [JsonPropertyName("canvas_height")] public int? CanvasHeight { get; set; }

        /// <summary>True when the server stated a canvas size that is not landscape; false
        /// when either dimension is missing.</summary>
        [JsonIgnore]
        public bool IsNonLandscapeCanvas =>
            CanvasWidth is { } w && CanvasHeight is { } h && !new WorldCanvasSize(w, h).IsLandscape;
    }

    private sealed class WorldListResult
    {
        [JsonPropertyName("worlds")] public WorldSummary[] Worlds { get; set; } = Array.Empty<WorldSummary>();
    }

    public class WorldBackgroundInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        [JsonPropertyName("storage_kind")] public string StorageKind { get; set; } = "";
        [JsonPropertyName("storage_path")] public string StoragePath { get; set; } = "";
        [JsonPropertyName("thumbnail_path")] public string? ThumbnailPath { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("width")] public int Width { get; set; }
        [JsonPropertyName("height")] public int Height { get; set; }
        [JsonPropertyName("byte_size")] public int ByteSize { get; set; }
        [JsonPropertyName("reused")] public bool Reused { get; set; }
    }

    private sealed class WorldBackgroundListResult
    {
        [JsonPropertyName("backgrounds")] public WorldBackgroundInfo[] Backgrounds { get; set; } = Array.Empty<WorldBackgroundInfo>();
    }

    public class WorldObjectInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("source_width")] public int SourceWidth { get; set; }
        [JsonPropertyName("source_height")] public int SourceHeight { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("flip")] public int Flip { get; set; }
        [JsonPropertyName("asset_id")] public string AssetId { get; set; } = "";
        [JsonPropertyName("asset_sha256")] public string AssetSha256 { get; set; } = "";
        [JsonPropertyName("asset_key")] public string AssetKey { get; set; } = "";
        [JsonPropertyName("asset_reference")] public string AssetReference { get; set; } = "";
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("original_file_name")] public string OriginalFileName { get; set; } = "";
        /// <summary>
        /// Defaults to true, so an object whose JSON omits is_visible is shown.
        /// </summary>
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        [JsonPropertyName("owner_item_id")] public string OwnerItemId { get; set; } = "";
        [JsonPropertyName("owner_data")] public string? OwnerData { get; set; }
        [JsonPropertyName("group_id")] public string GroupId { get; set; } = "";
    }

    public class WorldAvatarPlacementInfo
    {
        [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
        [JsonPropertyName("foot_x")] public double FootX { get; set; }
        [JsonPropertyName("foot_y")] public double FootY { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
    }

    public class WorldItemInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("item_kind")] public string ItemKind { get; set; } = "";
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("flip")] public int Flip { get; set; }
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Configuration and runtime state are kept as raw JSON strings, defaulting to an empty
        /// object "{}".
        /// </summary>
        [JsonPropertyName("configuration_json")] public string ConfigurationJson { get; set; } = "{}";
        [JsonPropertyName("runtime_state_json")] public string RuntimeStateJson { get; set; } = "{}";
        [JsonPropertyName("owner_item_id")] public string OwnerItemId { get; set; } = "";
        [JsonPropertyName("owner_data")] public string? OwnerData { get; set; }
        [JsonPropertyName("group_id")] public string GroupId { get; set; } = "";
    }

    public class WorldGroupInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("hotkey")] public int Hotkey { get; set; }
        [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
    }

    public class WorldDetail
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
        [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
        [JsonPropertyName("owner_avatar")] public string? OwnerAvatar { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("background_id")] public string? BackgroundId { get; set; }
        [JsonPropertyName("background_kind")] public string BackgroundKind { get; set; } = "solid";
        [JsonPropertyName("background_color")] public string? BackgroundColor { get; set; }
        [JsonPropertyName("background_name")] public string? BackgroundName { get; set; }
        [JsonPropertyName("background_path")] public string? BackgroundPath { get; set; }
        [JsonPropertyName("thumbnail_path")] public string? ThumbnailPath { get; set; }
        [JsonPropertyName("thumbnail_sha256")] public string? ThumbnailSha256 { get; set; }
        /// <summary>
        /// Default output size used when the server leaves the fields out, matching
        /// WorldWriteRequest's defaults.
        /// </summary>
        [JsonPropertyName("output_width")] public int OutputWidth { get; set; } = 1920;
        [JsonPropertyName("output_height")] public int OutputHeight { get; set; } = 1080;
        [JsonPropertyName("sync_fps")] public int SyncFps { get; set; }
        [JsonPropertyName("owner_can_move_all_avatars")] public bool OwnerCanMoveAllAvatars { get; set; } = true;
        [JsonPropertyName("members_can_move_all_avatars")] public bool MembersCanMoveAllAvatars { get; set; }
        [JsonPropertyName("avatar_initial_height")] public int AvatarInitialHeight { get; set; } = 256;
        [JsonPropertyName("show_mic_level_meters")] public bool ShowMicLevelMeters { get; set; }
        [JsonPropertyName("mic_level_meter_position")] public string MicLevelMeterPosition { get; set; } = "";
        /// <summary>
        /// Nullable, unlike the boolean on WorldWriteRequest, so a missing field can be told apart
        /// from false.
        /// </summary>
        [JsonPropertyName("allow_view_zoom")] public bool? AllowViewZoom { get; set; }
        [JsonPropertyName("show_status_overlays")] public bool ShowStatusOverlays { get; set; } = true;
        [JsonPropertyName("background_view_mode")] public string? BackgroundViewMode { get; set; }
        [JsonPropertyName("background_parallax")] public double? BackgroundParallax { get; set; }
        [JsonPropertyName("background_view_zoom")] public double? BackgroundViewZoom { get; set; }
        [JsonPropertyName("post_process_json")] public string PostProcessJson { get; set; } = "{}";
        [JsonPropertyName("objects")] public WorldObjectInfo[] Objects { get; set; } = Array.Empty<WorldObjectInfo>();
        [JsonPropertyName("avatars")] public WorldAvatarPlacementInfo[] Avatars { get; set; } = Array.Empty<WorldAvatarPlacementInfo>();
        [JsonPropertyName("items")] public WorldItemInfo[] Items { get; set; } = Array.Empty<WorldItemInfo>();
        [JsonPropertyName("groups")] public WorldGroupInfo[] Groups { get; set; } = Array.Empty<WorldGroupInfo>();
        [JsonPropertyName("canvas_width")] public int? CanvasWidth { get; set; }
        [JsonPropertyName("canvas_height")] public int? CanvasHeight { get; set; }
        [JsonPropertyName("output_short_side")] public int? OutputShortSide { get; set; }
        [JsonPropertyName("youtube_json")] public string? YouTubeJson { get; set; }
        /// <summary>
        /// Proof returned with the World, which VerifyWorldActivationAsync can send back to the
        /// server for checking.
        /// </summary>
        [JsonPropertyName("activation_proof")] public string ActivationProof { get; set; } = "";
    }

    public class WorldWriteObject
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("asset_key")] public string AssetKey { get; set; } = "";
        [JsonPropertyName("asset_id")] public string AssetId { get; set; } = "";
        [JsonPropertyName("asset_reference")] public string AssetReference { get; set; } = "";
        [JsonPropertyName("asset_sha256")] public string AssetSha256 { get; set; } = "";
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("original_file_name")] public string OriginalFileName { get; set; } = "";
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("source_width")] public int SourceWidth { get; set; }
        [JsonPropertyName("source_height")] public int SourceHeight { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("flip")] public int Flip { get; set; }
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        [JsonPropertyName("owner_item_id")] public string OwnerItemId { get; set; } = "";
        [JsonPropertyName("owner_data")] public string? OwnerData { get; set; }
        [JsonPropertyName("group_id")] public string GroupId { get; set; } = "";
    }

    public class WorldWriteAvatar
    {
        [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
        [JsonPropertyName("foot_x")] public double FootX { get; set; }
        [JsonPropertyName("foot_y")] public double FootY { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
    }

    public class WorldWriteItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("item_kind")] public string ItemKind { get; set; } = "";
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("z_index")] public int ZIndex { get; set; }
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("flip")] public int Flip { get; set; }
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        [JsonPropertyName("configuration_json")] public string ConfigurationJson { get; set; } = "{}";
        [JsonPropertyName("runtime_state_json")] public string RuntimeStateJson { get; set; } = "{}";
        [JsonPropertyName("owner_item_id")] public string OwnerItemId { get; set; } = "";
        [JsonPropertyName("owner_data")] public string? OwnerData { get; set; }
        [JsonPropertyName("group_id")] public string GroupId { get; set; } = "";
    }

    public class WorldWriteGroup
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("is_visible")] public bool IsVisible { get; set; } = true;
        [JsonPropertyName("is_locked")] public bool IsLocked { get; set; }
        [JsonPropertyName("hotkey")] public int Hotkey { get; set; }
        [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
    }

    /// <summary>
    /// Body of CreateWorldAsync and UpdateWorldAsync. The property initializers are the values sent
    /// for anything the caller leaves unset.
    /// </summary>
    public class WorldWriteRequest
    {
        /// <summary>
        /// A fixed default display name is sent when the caller sets none.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; set; } = "新しいワールド";
        [JsonPropertyName("background_id")] public string? BackgroundId { get; set; }
        [JsonPropertyName("background_color")] public string? BackgroundColor { get; set; }
        [JsonPropertyName("output_width")] public int OutputWidth { get; set; } = 1920;
        [JsonPropertyName("output_height")] public int OutputHeight { get; set; } = 1080;
        [JsonPropertyName("sync_fps")] public int SyncFps { get; set; }
        [JsonPropertyName("owner_can_move_all_avatars")] public bool OwnerCanMoveAllAvatars { get; set; } = true;
        [JsonPropertyName("members_can_move_all_avatars")] public bool MembersCanMoveAllAvatars { get; set; }
        [JsonPropertyName("avatar_initial_height")] public int AvatarInitialHeight { get; set; } = 256;
        [JsonPropertyName("show_status_overlays")] public bool ShowStatusOverlays { get; set; } = true;
        [JsonPropertyName("allow_view_zoom")] public bool AllowViewZoom { get; set; }
        [JsonPropertyName("background_view_mode")] public string BackgroundViewMode { get; set; } = "scroll";
        [JsonPropertyName("background_parallax")] public double BackgroundParallax { get; set; } = 1.0;
        [JsonPropertyName("background_view_zoom")] public double BackgroundViewZoom { get; set; } = 1.0;
        [JsonPropertyName("canvas_width")] public int CanvasWidth { get; set; } = 1920;
        [JsonPropertyName("canvas_height")] public int CanvasHeight { get; set; } = 1080;
        [JsonPropertyName("output_short_side")] public int OutputShortSide { get; set; } = 1080;
        [JsonPropertyName("post_process_json")] public string PostProcessJson { get; set; } = "{}";
        /// <summary>
        /// Omitted from the JSON when null, so the key is absent rather than null.
        /// </summary>
        [JsonPropertyName("youtube_json")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? YouTubeJson { get; set; }
        /// <summary>
        /// No ignore rule applies here, so a null base revision is sent as JSON null; Canonical
        /// removes it before comparing.
        /// </summary>
        [JsonPropertyName("base_revision")] public long? BaseRevision { get; set; }
        [JsonPropertyName("objects")] public WorldWriteObject[] Objects { get; set; } = Array.Empty<WorldWriteObject>();
        [JsonPropertyName("avatars")] public WorldWriteAvatar[] Avatars { get; set; } = Array.Empty<WorldWriteAvatar>();
        [JsonPropertyName("items")] public WorldWriteItem[] Items { get; set; } = Array.Empty<WorldWriteItem>();
        [JsonPropertyName("groups")] public WorldWriteGroup[] Groups { get; set; } = Array.Empty<WorldWriteGroup>();

        /// <summary>
        /// Compares the serialized wire contract while ignoring base_revision. Top-level
        /// arrays are sorted by their identifier, so equal values in a different order
        /// compare equal.
        /// </summary>
        public static bool SameContent(WorldWriteRequest a, WorldWriteRequest b)
            => JsonNode.DeepEquals(Canonical(a), Canonical(b));

        /// <summary>
        /// Produces the comparison form that SameContent uses, built from the same serialized bytes
        /// that would be sent.
        /// </summary>
        private static JsonObject Canonical(WorldWriteRequest request)
        {
            // Serializing and parsing back gives a tree with exactly the wire names and the
            // WhenWritingNull rule already applied.
            var node = (JsonObject)JsonNode.Parse(CloudApiClient.SerializeBody(request))!;
            // Removed so two requests that differ only in their base revision compare equal.
            node.Remove("base_revision");
            // Each array is paired with the property that identifies its entries; avatars are
            // keyed by user_id, the others by id.
            foreach (var (name, key) in new[]
            {
                ("objects", "id"), ("avatars", "user_id"), ("items", "id"), ("groups", "id")
            })
            {
                // An array absent or serialized as null is left alone.
                if (node[name] is not JsonArray array) continue;
                var members = new List<JsonNode?>();
                // Cloned because a JsonNode can belong to only one parent; adding the original
                // nodes to a new array would throw.
                foreach (var item in array) members.Add(item?.DeepClone());
                // Ordinal comparison of the identifiers; an entry that is null or lacks the key
                // sorts as null, which goes before any string. For ids "b" and "a", the sorted
                // order is "a", "b".
                members.Sort((x, y) => string.CompareOrdinal(
                    x?[key]?.GetValue<string>(), y?[key]?.GetValue<string>()));
                // The sorted copy replaces the original array, so the two trees differ only where
                // the content does.
                node[name] = new JsonArray(members.ToArray());
            }

            return node;
        }
    }

    /// <summary>
    /// Reply of create and update; the new revision and activation proof come back with the id.
    /// </summary>
    public class WorldMutationResult
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("activation_proof")] public string ActivationProof { get; set; } = "";
    }

    public class WorldAssetResult
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("asset_reference")] public string AssetReference { get; set; } = "";
        [JsonPropertyName("width")] public int Width { get; set; }
        [JsonPropertyName("height")] public int Height { get; set; }
        [JsonPropertyName("byte_size")] public int ByteSize { get; set; }
        [JsonPropertyName("reused")] public bool Reused { get; set; }
    }

    /// <summary>
    /// Echo of the ids the server checked, compared against the request in
    /// VerifyWorldActivationAsync.
    /// </summary>
    public class WorldActivationVerification
    {
        [JsonPropertyName("valid")] public bool Valid { get; set; }
        [JsonPropertyName("world_id")] public string WorldId { get; set; } = "";
        [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
    }

    /// <summary>
    /// Feature gates from GetAppFeaturesAsync; a feature the server does not mention stays null.
    /// </summary>
    public sealed class AppFeatures
    {
        [JsonPropertyName("youtube_live")] public YouTubeLiveFeature? YouTubeLive { get; set; }
    }

    public sealed class YouTubeLiveFeature
    {
        /// <summary>
        /// Nullable so a missing flag can be told apart from one the server set to false.
        /// </summary>
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("min_interval_ms")] public int? MinIntervalMs { get; set; }
        [JsonPropertyName("client_version")] public string? ClientVersion { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    public class WorldThumbnailResult
    {
        [JsonPropertyName("world_id")] public string WorldId { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("thumbnail_path")] public string ThumbnailPath { get; set; } = "";
        [JsonPropertyName("width")] public int Width { get; set; }
        [JsonPropertyName("height")] public int Height { get; set; }
        [JsonPropertyName("byte_size")] public int ByteSize { get; set; }
        [JsonPropertyName("reused")] public bool Reused { get; set; }
    }

    public class RoomWorldSelection
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("world_id")] public string? WorldId { get; set; }
    }

    /// <summary>
    /// License metadata read from a VRM; unlike the other shapes here, its JSON names are
    /// camelCase.
    /// </summary>
    public class VrmLicenseInfo
    {
        [JsonPropertyName("avatarPermission")] public string? AvatarPermission { get; set; }
        [JsonPropertyName("redistribution")] public bool? Redistribution { get; set; }
        [JsonPropertyName("modification")] public string? Modification { get; set; }
        [JsonPropertyName("commercial")] public string? Commercial { get; set; }
        [JsonPropertyName("violent")] public bool? Violent { get; set; }
        [JsonPropertyName("sexual")] public bool? Sexual { get; set; }
        [JsonPropertyName("licenseName")] public string? LicenseName { get; set; }
        [JsonPropertyName("licenseUrl")] public string? LicenseUrl { get; set; }
        [JsonPropertyName("credit")] public string? Credit { get; set; }
    }

    /// <summary>
    /// One stored model; Sha256 is the value UploadVrmAsync compares against to avoid uploading
    /// again.
    /// </summary>
    public class VrmInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("author")] public string Author { get; set; } = "";
        [JsonPropertyName("spec_version")] public string SpecVersion { get; set; } = "";
        [JsonPropertyName("byte_size")] public long ByteSize { get; set; }
        [JsonPropertyName("license")] public VrmLicenseInfo? License { get; set; }
        [JsonPropertyName("active")] public bool Active { get; set; }
    }

    /// <summary>
    /// Returned by listing, activation, deletion and upload, so each call hands back the full set
    /// and its limits.
    /// </summary>
    public class VrmListResult
    {
        [JsonPropertyName("max_vrms")] public int MaxVrms { get; set; }
        [JsonPropertyName("max_bytes")] public long MaxBytes { get; set; }
        [JsonPropertyName("max_total_bytes")] public long MaxTotalBytes { get; set; }
        [JsonPropertyName("active_vrm_id")] public string? ActiveVrmId { get; set; }
        [JsonPropertyName("beta_perk")] public bool BetaPerk { get; set; }
        [JsonPropertyName("vrms")] public VrmInfo[] Vrms { get; set; } = Array.Empty<VrmInfo>();
    }

    /// <summary>
    /// Vrm is null when the member has no active model.
    /// </summary>
    public class MemberVrmResult
    {
        [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
        [JsonPropertyName("vrm")] public VrmInfo? Vrm { get; set; }
    }
}
