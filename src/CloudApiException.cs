/*
 * Carries the HTTP status, the server's error code and optional retry and quota details of a
 * failed cloud API call. Status 0 marks a transport failure built by
 * CloudApiRetryPolicy.MapTransportFailure, and ToString shows the status, the code and the
 * message.
 */
using System;
using System.Text.Json;

namespace PribeZa;

public class CloudApiException : Exception
{
    public int StatusCode { get; }
    public string? ErrorCode { get; }
    public bool Restorable { get; init; }

    public int? RetryAfterSeconds { get; init; }

    public long? UsedBytes { get; init; }
    public long? QuotaBytes { get; init; }

    public CloudApiException(int statusCode, string? errorCode, string message, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public override string ToString() =>
        $"CloudApiException({StatusCode}, {ErrorCode}): {Message}";
}
