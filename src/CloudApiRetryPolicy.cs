/*
 * Decides how cloud API failures are retried or recovered from. SendWithTransientRetryAsync reruns
 * a request that fails with a CloudApiException of status 0, 502, 503 or 504, waiting through one
 * of the delay tables. Status 0 comes from MapTransportFailure, which turns network errors and
 * timeouts the caller did not cause into CloudApiException. The other helpers are pure decisions
 * over status and error codes for rate limiting, 401 token refresh, refresh failures and the guest
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

public static class CloudApiRetryPolicy
{
    public static readonly TimeSpan[] UploadRetryDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    public static readonly TimeSpan[] WorldSaveRetryDelays =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    public const string RateLimitedCode = "rate_limited";
    public const int MaxRateLimitRetries = 2;
    public static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DefaultRateLimitWait = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RateLimitJitter = TimeSpan.FromSeconds(2);

    public static bool IsTransientRequestFailure(int statusCode) => statusCode switch
    {
        0 => true,
        502 => true,
        503 => true,
        504 => true,
        _ => false
    };

    public static bool IsTransientRequestFailure(Exception ex) =>
        ex is CloudApiException cae && IsTransientRequestFailure(cae.StatusCode);

    /// <summary>
    /// Makes at most delays.Count + 1 attempts. With UploadRetryDelays it tries, waits 2 s, tries
    /// again, waits 5 s, tries a third time, and then lets a third transient failure propagate.
    /// Non-transient statuses and other exception types pass straight through.
    /// </summary>
    public static async Task<T> SendWithTransientRetryAsync<T>(
        Func<CancellationToken, Task<T>> send,
        IReadOnlyList<TimeSpan> delays,
        Func<int, CloudApiException, bool>? beforeRetry,
        CancellationToken ct)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                return await send(ct);
            }
            catch (CloudApiException ex) when (attempt < delays.Count && IsTransientRequestFailure(ex.StatusCode))
            {
                var captured = ExceptionDispatchInfo.Capture(ex);
                // beforeRetry gets the 1-based retry number. Returning false rethrows the original
                // exception, with its stack trace kept by ExceptionDispatchInfo.
                if (beforeRetry is not null && !beforeRetry(attempt + 1, (CloudApiException)captured.SourceException))
                    captured.Throw();
                // A cancellation during the wait ends the loop with a cancellation exception
                // instead of another attempt.
                await Task.Delay(delays[attempt], ct);
                attempt++;
            }
        }
    }

    /// <summary>
    /// Retry hook for SendWithTransientRetryAsync: tells the user the retry is under way and lets
    /// it go ahead.
    /// </summary>
    public static bool ShowTransientToast(string what, int attempt, int retries, CloudApiException ex)
    {
        Toast.Show($"{what}に時間がかかっています。再試行しています ({attempt}/{retries})", ToastLevel.Warning);
        return true;
    }

    public static TimeSpan? RateLimitRetryDelay(
        int statusCode, string? errorCode, int? retryAfterSeconds, int retriesSoFar, double jitter01)
    {
        if (statusCode != 429 || errorCode != RateLimitedCode || retriesSoFar >= MaxRateLimitRetries)
            return null;
        // Example: Retry-After 5 with jitter01 0.5 gives 5 s + 1 s = 6 s, and no Retry-After gives
        // 10 s plus up to 2 s. Retry-After 20 exceeds the 15 s cap and returns null, so no retry
        // is made.
        var wait = retryAfterSeconds is > 0
            ? TimeSpan.FromSeconds(retryAfterSeconds.Value)
            : DefaultRateLimitWait;
        if (wait > MaxRateLimitWait)
            return null;
        return wait + RateLimitJitter * Math.Clamp(jitter01, 0d, 1d);
    }

    /// <summary>
    /// Allows a single refresh: only a 401 on the first attempt qualifies, so a 401 after
    /// refreshing is not retried again.
    /// </summary>
    public static bool ShouldRefreshAndRetry(int statusCode, int attempt) =>
        statusCode == 401 && attempt == 0;

    public static bool ShouldDiscardRefreshToken(int statusCode) => statusCode == 401;

    public enum RefreshFailureAction
    {
        Rethrow,
        GuestRegisterAfterExpiry,
        GuestRegisterForDeletedAccount,
        GuestRegisterAfterTransient
    }

    /// <summary>
    /// The checks run in order. Any 401 is an expiry, a 403 counts as a deleted account only with
    /// account_deleted, and 429 or any 5xx is treated as transient. Everything else, such as a 403
    /// with another code, is rethrown.
    /// </summary>
    public static RefreshFailureAction ClassifyRefreshFailure(int statusCode, string? errorCode)
    {
        if (statusCode == 401) return RefreshFailureAction.GuestRegisterAfterExpiry;
        if (statusCode == 403 && errorCode == "account_deleted") return RefreshFailureAction.GuestRegisterForDeletedAccount;
        if (statusCode == 429 || statusCode >= 500) return RefreshFailureAction.GuestRegisterAfterTransient;
        return RefreshFailureAction.Rethrow;
    }

    public static bool IsTransientAuthFailure(int statusCode, string? errorCode) => statusCode switch
    {
        0 or 429 or >= 500 => true,
        409 => errorCode == "refresh_conflict",
        _ => false
    };

    /// <summary>
    /// True only when the current token is non-empty and differs from the rejected one. An equal or
    /// empty token gives false.
    /// </summary>
    public static bool IsJwtRenewedSince(string? rejectedJwt, string? currentJwt) =>
        !string.IsNullOrEmpty(currentJwt) && !string.Equals(currentJwt, rejectedJwt, StringComparison.Ordinal);

    /// <summary>
    /// False only for a cached sns account whose non-empty user id differs from the guest id, e.g.
    /// sns "u1" against guest "u2".
    /// </summary>
    public static bool GuestFallbackKeepsAccount(string? cachedAuthType, string? cachedUserId, string guestUserId) =>
        cachedAuthType != "sns" || string.IsNullOrEmpty(cachedUserId) ||
        string.Equals(cachedUserId, guestUserId, StringComparison.Ordinal);

    /// <summary>
    /// Returns null when the caller cancelled, or for any other exception type, so the caller
    /// handles that exception unchanged.
    /// </summary>
    public static CloudApiException? MapTransportFailure(Exception ex, bool callerCancelled) => ex switch
    {
        HttpRequestException hre =>
            new CloudApiException(0, "network_error", hre.Message, hre),
        TaskCanceledException tce when !callerCancelled =>
            new CloudApiException(0, "timeout", "Request timed out", tce),
        _ => null
    };
}
