/*
 * Proves a LAN route with HMAC-SHA256 challenge and response using a shared 32-byte key. Configure
 * installs the key and the two member numbers. CreateProbe sends a signed "Q" carrying a random
 * nonce. The peer's Receive checks it and answers with an "R" that echoes the nonce. A valid R for
 * the challenge still open grants a 10 s lease. Messages have the form
 * LP1,kind,from,to,nonce,signature, where the signature covers everything before the last comma.
 * verifiedUntil and lastVerified are read without the lock through Volatile; all other fields
 * change only under gate.
 */
using System.Security.Cryptography;
using System.Globalization;

namespace PribeZa;

/// <summary>
/// LAN経路の検証。共有した鍵による HMAC 付きの挑戦と応答を相手と往復させ、
/// 自分の挑戦への正しい応答を受けてから一定時間だけ経路を検証済みとする。
/// </summary>
public sealed class LanPathValidation
{
    public const int ProbeIntervalMs = 1_000, ChallengeTimeoutMs = 5_000, LeaseMs = 10_000;

    public bool IsVerified(long now) => Volatile.Read(ref verifiedUntil) > now;
    public long? VerificationAge(long now) { var v = Volatile.Read(ref lastVerified); return v == 0 ? null : Math.Max(0, now - v); }
    public string Status(long now)
    {
        lock (gate)
        {
            if (key == null) return "unavailable";
            return IsVerified(now) ? "verified" : lastVerified != 0 ? "expired" : "pending";
        }
    }

    readonly object gate = new();
    /// <summary>鍵・自分と相手の番号・範囲・可否が変わったときだけ設定し直し、検証状態を消す。設定し直したら true。</summary>
    public bool Configure(string encodedKey, int self, int peer, string scope, bool allowed)
    {
        // The whole configuration is compared as one string, so any single change clears all
        // verification and the key.
        var signature = $"{allowed}|{self}|{peer}|{scope}|{encodedKey}";
        lock (gate)
        {
            if (configuration == signature) return false;
            configuration = signature;
            Volatile.Write(ref verifiedUntil, 0); Volatile.Write(ref lastVerified, 0);
            if (key != null) CryptographicOperations.ZeroMemory(key);
            key = null; challenge = null; nextProbe = nextReply = 0; selfIndex = self; peerIndex = peer;
            // If this check fails, or the key does not decode to exactly 32 bytes, key stays null:
            // Status reports "unavailable", probes are null and every message is rejected. Longer
            // input also fails, because the buffer holds only 32 bytes.
            if (allowed && self > 0 && peer > 0 && self != peer)
            {
                Span<byte> value = stackalloc byte[32];
                if (Convert.TryFromBase64String(encodedKey, value, out var n) && n == 32) key = value.ToArray();
                CryptographicOperations.ZeroMemory(value);
            }
            return true;
        }
    }

    public bool Expire(long now)
    {
        lock (gate)
        {
            // Returns true only once, when a lease has just lapsed. Later calls see 0 and return
            // false.
            if (verifiedUntil == 0 || verifiedUntil > now) return false;
            Volatile.Write(ref verifiedUntil, 0); return true;
        }
    }

    /// <summary>検証状態と進行中の挑戦を消す。</summary>
    public void Invalidate()
    {
        lock (gate)
        {
            // lastVerified and the key are kept, so Status afterwards reads "expired", not
            // "pending".
            Volatile.Write(ref verifiedUntil, 0); challenge = null; nextProbe = nextReply = 0;
        }
    }

    /// <remarks>
    /// 間隔ごとに署名付きの挑戦を作る。挑戦は期限を過ぎたら作り直す。鍵が無いか間隔内なら null。
    /// </remarks>
    public string CreateProbe(long now)
    {
        lock (gate)
        {
            if (key == null || now < nextProbe) return null;
            nextProbe = now + ProbeIntervalMs;
            // One nonce is reused until it is 5 s old. A probe made at 0 ms is resent at 1000 to
            // 4000 ms, and a new nonce comes at 5000 ms, so a reply to any of the resends matches.
            if (challenge == null || now - challengeTick >= ChallengeTimeoutMs)
            {
                challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); challengeTick = now;
            }
            return Sign("Q", selfIndex, peerIndex, challenge);
        }
    }

    public bool Receive(string message, bool sourceMatches, long now, out string reply, out bool newlyVerified)
    {
        reply = null; newlyVerified = false;
        // The length cap is checked before splitting or hashing any input.
        if (!sourceMatches || message.Length > 180) return false;
        lock (gate)
        {
            if (key == null) return false;
            var parts = message.Split(',');
            // NumberStyles.None rejects signs and spaces. The sender writes its own number first,
            // so from must be our peer and to must be us.
            if (parts.Length != 6 || parts[0] != "LP1" || parts[1] is not ("Q" or "R")
                || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int from) || from != peerIndex
                || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int to) || to != selfIndex
                || parts[4].Length != 32 || parts[5].Length != 64) return false;

            string nonce = parts[4];
            // The nonce must be hex, because it is echoed into our reply and compared with our
            // challenge.
            for (int i = 0; i < nonce.Length; i++) if (!char.IsAsciiHexDigit(nonce[i])) return false;
            byte[] supplied; try { supplied = Convert.FromHexString(parts[5]); } catch (FormatException) { return false; }
            string body = message[..message.LastIndexOf(',')];
            byte[] expected = HMACSHA256.HashData(key, System.Text.Encoding.ASCII.GetBytes(body));
            // Compares in fixed time. FromHexString accepts either letter case, while Sign writes
            // uppercase.
            if (!CryptographicOperations.FixedTimeEquals(supplied, expected)) return false;
            if (parts[1] == "Q")
            {
                // A valid Q is accepted even when the reply is held back by the one-per-second
                // limit; in that case reply is null.
                if (now >= nextReply) { nextReply = now + ProbeIntervalMs; reply = Sign("R", selfIndex, peerIndex, parts[4]); }
                return true;
            }
            if (challenge == null || parts[4] != challenge || now - challengeTick >= ChallengeTimeoutMs) return false;
            // Clearing the challenge means a replayed R cannot extend the lease again.
            challenge = null;
            newlyVerified = !IsVerified(now);
            Volatile.Write(ref lastVerified, now);
            Volatile.Write(ref verifiedUntil, now + LeaseMs);
            return true;
        }
    }

    private string Sign(string kind, int from, int to, string nonce)
    {
        string body = FormattableString.Invariant($"LP1,{kind},{from},{to},{nonce}"), signature = Convert.ToHexString(HMACSHA256.HashData(key, System.Text.Encoding.ASCII.GetBytes(body)));
        return $"{body},{signature}";
    }

    private byte[] key;
    private int selfIndex, peerIndex;
    private string challenge;
    private long challengeTick, nextProbe, nextReply, verifiedUntil, lastVerified;
    private string configuration = "";
}
