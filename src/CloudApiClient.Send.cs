using System.Net.Http.Headers;

namespace PribeZa;

// The send paths the API methods share: with the stored JWT (one refresh and resend on a 401)
// and with the 429 retry that honors Retry-After (RateLimitWait).
public partial class CloudApiClient
{
    /// <summary>
    /// Sends with the stored JWT, signing in first when no JWT is stored. A 401 gets one refresh
    /// (or a sign-in when the refresh can't be made) and one resend. makeRequest is called once per
    /// attempt, since a sent request can't be sent again.
    /// </summary>
    private async Task<T> SendAuthedAsync<T>(Func<HttpRequestMessage> makeRequest, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(store.Jwt))
            await EnsureAuthenticatedAsync(ct).ConfigureAwait(false);
        string jwt = store.Jwt;
        try
        {
            return await SendWithRateLimitRetryAsync<T>(() => WithJwt(makeRequest(), jwt), ct).ConfigureAwait(false);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 401)
        {
            await RenewAfterRejectAsync(jwt, ct).ConfigureAwait(false);
            return await SendWithRateLimitRetryAsync<T>(() => WithJwt(makeRequest(), store.Jwt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Like SendAuthedAsync, for a binary body.</summary>
    private async Task<byte[]> SendAuthedBytesAsync(Func<HttpRequestMessage> makeRequest, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(store.Jwt))
            await EnsureAuthenticatedAsync(ct).ConfigureAwait(false);
        string jwt = store.Jwt;
        try
        {
            using var request = WithJwt(makeRequest(), jwt);
            return await SendBytesAsync(request, ct).ConfigureAwait(false);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 401)
        {
            await RenewAfterRejectAsync(jwt, ct).ConfigureAwait(false);
            using var request = WithJwt(makeRequest(), store.Jwt);
            return await SendBytesAsync(request, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Sends, and on a 429 waits as CloudApiRetryPolicy allows and sends again.</summary>
    private async Task<T> SendWithRateLimitRetryAsync<T>(Func<HttpRequestMessage> makeRequest, CancellationToken ct)
    {
        for (int retries = 0; ; retries++)
        {
            using var request = makeRequest();
            AddTestAccountHeader(request);
            try
            {
                return await SendAsync<T>(request, ct).ConfigureAwait(false);
            }
            catch (CloudApiException ex) when (RateLimitWait(ex, retries) is { } wait)
            {
                await WaitForRateLimitAsync(request, ex, wait, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task RenewAfterRejectAsync(string rejectedJwt, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(store.RefreshToken))
            await EnsureAuthenticatedAsync(ct).ConfigureAwait(false);
        else
            await RefreshRejectedJwtAsync(rejectedJwt, ct).ConfigureAwait(false);
    }

    private static HttpRequestMessage WithJwt(HttpRequestMessage request, string? jwt)
    {
        if (!string.IsNullOrEmpty(jwt))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        return request;
    }
}
