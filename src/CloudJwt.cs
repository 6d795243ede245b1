/*
 * Reads claims from a JWT's payload. TryGetPayload base64url-decodes the middle segment and parses
 * it as JSON, and GetName and GetExpUnix read from it, treating a malformed token as missing data.
 */
using System;
using System.Text.Json;

namespace PribeZa;

public static class CloudJwt
{
    public static bool TryGetPayload(string jwt, out JsonElement payload)
    {
        payload = default;
        if (string.IsNullOrEmpty(jwt))
            return false;

        var parts = jwt.Split('.');
        if (parts.Length != 3)
            return false;

        try
        {
            var payloadBytes = DecodeBase64Url(parts[1]);
            using var doc = JsonDocument.Parse(payloadBytes);
            // Cloned because the JsonDocument is disposed on leaving this scope.
            payload = doc.RootElement.Clone();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string? GetName(string jwt)
    {
        if (!TryGetPayload(jwt, out var payload))
            return null;

        if (!payload.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            return null;

        return nameElement.GetString();
    }

    public static long GetExpUnix(string jwt)
    {
        if (!TryGetPayload(jwt, out var payload))
            return 0;

        if (!payload.TryGetProperty("exp", out var expElement) || expElement.ValueKind != JsonValueKind.Number)
            return 0;

        return expElement.GetInt64();
    }

    public static bool IsExpired(string jwt, int marginSeconds = 60)
    {
        long exp = GetExpUnix(jwt);
        // A token without a readable exp counts as expired. With the default margin, exp 1000 is
        // already expired at now 940.
        if (exp == 0)
            return true;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return now >= exp - marginSeconds;
    }

    private static byte[] DecodeBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops: length 22 gets "==" and 23 gets "=". A remainder
        // of 1 is invalid and throws, which TryGetPayload turns into false.
        switch (b64.Length % 4)
        {
            case 2:
                b64 += "==";
                break;
            case 3:
                b64 += "=";
                break;
        }
        return Convert.FromBase64String(b64);
    }
}
