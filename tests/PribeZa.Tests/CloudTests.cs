using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The cloud account job through CloudApiClient against the loopback stand-in. The sign-in file is
// DPAPI-protected (Windows only): off Windows the store keeps the session in memory.
[Collection("AppSetting")]
public class CloudClientTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-cloud-" + Guid.NewGuid().ToString("N"));
    private readonly CloudApiStandIn server = new();

    public CloudClientTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private CloudApiClient NewClient(CloudAuthStore store) =>
        new(server.BaseUrl, store) { RateLimitDelay = (_, _) => Task.CompletedTask };

    [Fact]
    public async Task SignsInAsGuestKeepsTheTokenAndSignsOut()
    {
        var store = new CloudAuthStore();
        var client = NewClient(store);

        var auth = await client.EnsureAuthenticatedAsync();
        Assert.True(client.HasVerifiedSession);
        Assert.Equal(auth.Jwt, store.Jwt);
        Assert.Equal(auth.RefreshToken, store.RefreshToken);

        // The kept token signs the next call: no second sign-in.
        var version = await client.CheckAppVersionAsync();
        Assert.Equal("1.0.0", version.LatestVersion);
        Assert.Single(server.Requests, r => r == "POST api/auth/guest");

        await client.LogoutAsync();
        Assert.DoesNotContain(auth.RefreshToken, server.ValidRefreshTokens);
    }

    [Fact]
    public async Task RejectedTokenIsRenewedOnceAndThrottledCallsWaitAndRetry()
    {
        var store = new CloudAuthStore();
        var client = NewClient(store);
        var first = await client.EnsureAuthenticatedAsync();

        server.ValidJwts.Remove(first.Jwt); // the server no longer takes it
        await client.CheckAppVersionAsync();
        Assert.NotEqual(first.Jwt, store.Jwt);
        Assert.Contains("POST api/refresh", server.Requests);

        server.RateLimitNext = 1;
        await client.CheckAppVersionAsync();
        server.RateLimitNext = 3; // more than the retries allowed: the 429 comes through
        var ex = await Assert.ThrowsAsync<CloudApiException>(() => client.CheckAppVersionAsync());
        Assert.Equal(429, ex.StatusCode);
    }

    [Fact]
    public async Task TelemetryBatchGoesToTheSignedInEndpointOrAnonymously()
    {
        var client = NewClient(new CloudAuthStore());
        var batch = "{\"events\":[]}"u8.ToArray();
        Assert.Equal(TelemetryUploadResult.Ok, await client.PostTelemetryAsync(batch, anon: true, CancellationToken.None));
        Assert.Equal("POST api/events/anon", server.Requests[^1]);

        await client.EnsureAuthenticatedAsync();
        Assert.Equal(TelemetryUploadResult.Ok, await client.PostTelemetryAsync(batch, anon: false, CancellationToken.None));
        Assert.Equal("POST api/events", server.Requests[^1]);
        Assert.Equal(2, server.TelemetryBatches.Count);
    }

    // CloudOAuthBroker opens the sign-in page in the browser (here a browser stand-in on PATH that keeps the
    // address it is given); the page redirects to the program's callback, which completes the flow.
    private async Task<CloudOAuthBroker.OAuthCallback> SignInInBrowser()
    {
        string browser = Path.Combine(dir, "browser"), opened = Path.Combine(dir, "opened");
        Directory.CreateDirectory(browser);
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + path);
        try
        {
            File.Delete(opened);
            var flow = CloudOAuthBroker.Instance.BeginGoogleLoginAsync(server.BaseUrl);
            for (var until = DateTime.UtcNow.AddSeconds(5); !File.Exists(opened) && DateTime.UtcNow < until;) await Task.Delay(10);
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var page = await http.GetAsync(File.ReadAllText(opened));
            CloudOAuthBroker.Instance.HandleCallbackUrl(page.Headers.Location!.OriginalString);
            return await flow;
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    // CloudAccountUi's Google link and login: the code goes to the server with the flow's verifier.
    [Fact]
    public async Task LinkedGoogleAccountIsTheGuestsAndAnotherPcSignsInToItButNotWithAWrongVerifier()
    {
        var store = new CloudAuthStore();
        var client = NewClient(store);
        var guest = await client.EnsureAuthenticatedAsync();
        Assert.False(WorldSnsAccess.IsAllowed(store.AuthType, WorldSnsAction.CreateWorld));
        var link = await SignInInBrowser();
        await client.LinkSnsAsync(link.Code, link.CodeVerifier, link.State);
        Assert.Equal((guest.UserId, "sns"), (store.UserId, store.AuthType));
        Assert.True(WorldSnsAccess.IsAllowed(store.AuthType, WorldSnsAction.CreateWorld));

        var other = NewClient(new CloudAuthStore());
        var login = await SignInInBrowser();
        var wrong = await Assert.ThrowsAsync<CloudApiException>(() => other.ExchangeSnsAsync(login.Code, "not-the-verifier", login.State));
        Assert.Equal("invalid_grant", wrong.ErrorCode);
        Assert.False(other.HasVerifiedSession);
        var session = await other.ExchangeSnsAsync(login.Code, login.CodeVerifier, login.State);
        Assert.Equal((guest.UserId, "sns"), (session.UserId, other.Store.AuthType));
    }

    // An error body whose numbers are null (a refusal with no wait or usage to give) still becomes the
    // CloudApiException the callers catch, with its code and flags.
    [Fact]
    public async Task ErrorBodyWithNullNumbersBecomesTheCloudError()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var answer = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.StatusCode = 403;
            byte[] body = """{"error":"account_deleted","restorable":true,"retry_after_seconds":null,"size_bytes":null,"limit_bytes":null}"""u8.ToArray();
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var client = new CloudApiClient(url, new CloudAuthStore());
        var ex = await Assert.ThrowsAsync<CloudApiException>(() => client.GuestRegisterAsync());
        Assert.Equal(("account_deleted", true, null), (ex.ErrorCode, ex.Restorable, ex.RetryAfterSeconds));
        await answer;
    }

    // The account settings (LSSS_Setting*, CloudAccountUi): the name (a guest changes it once), the icon kept
    // at the address the session names, the storage it takes, and deleting the account ends its session until
    // the install's guest sign-in restores it.
    [Fact]
    public async Task NameIconAndStorageAreKeptAndADeletedAccountsSessionStopsWorking()
    {
        var store = new CloudAuthStore();
        var client = NewClient(store);
        await client.EnsureAuthenticatedAsync();
        Assert.Equal("Mika", await client.UpdateDisplayNameAsync("Mika"));
        var limit = await Assert.ThrowsAsync<CloudApiException>(() => client.UpdateDisplayNameAsync("Mika 2"));
        Assert.Equal("name_change_limit", limit.ErrorCode);

        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        await client.UploadAvatarAsync(png);
        Assert.True(CloudAvatar.IsUploaded(store.AvatarUrl));
        Assert.Equal("Mika", store.DisplayName); // the session renewed after the upload keeps the name
        using (var http = new HttpClient())
            Assert.Equal(png, await http.GetByteArrayAsync(store.AvatarUrl));
        await client.AddFigureAsync(png, "image/png", "me");
        var usage = await client.GetStorageUsageAsync();
        Assert.Equal((png.Length * 2, 2), ((int)usage.SizeBytes, usage.Objects)); // the icon and the figure
        await client.DeleteAvatarAsync();
        Assert.False(CloudAvatar.IsUploaded(store.AvatarUrl));
        Assert.Equal(png.Length, (await client.GetStorageUsageAsync()).SizeBytes);

        string jwt = store.Jwt, refresh = store.RefreshToken;
        await client.DeleteAccountAsync();
        Assert.True(string.IsNullOrEmpty(store.Jwt));
        Assert.DoesNotContain(jwt, server.ValidJwts);
        Assert.DoesNotContain(refresh, server.ValidRefreshTokens);
        // Signed in again on this install, it is refused as restorable (the login page's restore dialog), then restored.
        var deleted = await Assert.ThrowsAsync<CloudApiException>(() => client.EnsureAuthenticatedAsync());
        Assert.Equal(("account_deleted", true), (deleted.ErrorCode, deleted.Restorable));
        Assert.Equal("Mika", (await client.GuestRegisterAsync(true)).DisplayName);
    }
    // A PNG's signature and IHDR chunk (its size), then bytes of its own: as much as the cloud reads of a picture.
    internal static byte[] Png(int width, int height, byte fill)
    {
        var png = new byte[64];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        png.AsSpan(24).Fill(fill);
        return png;
    }

    internal static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var deadline = Environment.TickCount64 + 5000;
        T value;
        while (!done(value = await read()) && Environment.TickCount64 < deadline) await Task.Delay(20);
        return value;
    }

    // The avatar library (the room page's avatar menu) keeps its figures on the account: added, renamed,
    // reordered and switched there, and read back as uploaded. A slot deleted elsewhere is refused when
    // switched to and is then removed here as well.
    [Fact]
    public async Task AvatarLibraryKeepsItsFiguresOnTheAccountAndDropsOneDeletedElsewhere()
    {
        AppSetting.Instance.cloudSetting.apiBaseUrl = server.BaseUrl;
        DiagJobTests.FreshStart();
        try
        {
            var api = SessionManager.Instance.CloudApi;
            byte[] everyday = Png(120, 240, 1), stage = Png(90, 180, 2);
            var (first, error) = await AvatarLibrary.AddAsync(everyday, "image/png", "いつもの");
            Assert.Null(error);
            var (second, _) = await AvatarLibrary.AddAsync(stage, "image/png");
            Assert.Equal((second!.Id, "いつもの", "1"), (AvatarLibrary.ActiveId, first!.Name, second.Name));

            AvatarLibrary.Rename(first.Id, "よそいき");
            AvatarLibrary.Reorder([second.Id, first.Id]);
            Assert.Null(await AvatarLibrary.SwitchToAsync(first.Id));
            var list = await Until(() => api.ListFiguresAsync(), l => l.Figures.Select(f => f.Name).SequenceEqual(["1", "よそいき"]));
            Assert.Equal((first.Id, 120, 240), (list.ActiveFigureId, list.Figures[1].Width, list.Figures[1].Height));

            // Linked to an account, the library syncs: a PC without the pictures reads them back as uploaded.
            var link = await SignInInBrowser();
            await api.LinkSnsAsync(link.Code, link.CodeVerifier, link.State);
            Directory.Delete(AvatarLibrary.Dir, recursive: true);
            Assert.Null(await AvatarLibrary.SyncAsync());
            Assert.Equal([second.Id, first.Id], AvatarLibrary.Items.Select(i => i.Id));
            await Until(() => Task.FromResult(File.Exists(AvatarLibrary.PathFor(first.Id))), found => found);
            Assert.Equal(everyday, File.ReadAllBytes(AvatarLibrary.PathFor(first.Id)));

            await api.DeleteFigureSlotAsync(second.Id); // from another PC of the account
            Assert.Equal("そのアバターはサーバーにありません。一覧を更新してください。", await AvatarLibrary.SwitchToAsync(second.Id));
            Assert.Null(await AvatarLibrary.RemoveAsync(second.Id));
            Assert.Equal([first.Id], AvatarLibrary.Items.Select(i => i.Id));
            Assert.Equal([first.Id], (await api.ListFiguresAsync()).Figures.Select(f => f.Id));
        }
        finally
        {
            DiagJobTests.FreshStart();
        }
    }
}
