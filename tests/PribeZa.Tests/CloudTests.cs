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
}
