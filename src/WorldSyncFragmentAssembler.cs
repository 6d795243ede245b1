/*
 * Reassembles fragmented world-sync messages per sender and operation, holding at most eight
 * partial transfers and discarding any older than five seconds on each call. TryAssemble validates
 * a fragment, finds or creates its pending entry, and stores first-seen chunks. Once every index
 * is present it removes the entry, joins the chunks in index order, checks the SHA-256 against the
 * hash taken from the first fragment, and decodes the body. DropExpired and DropOldest work on the
 * same pending dictionary and are called only from TryAssemble.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

/// <summary>付き合うピアから届いた分割フレームを、SenderId+OperationId 単位で厳格に組み立てる受信側 reassembler。
/// LAN 信頼境界内だが chunk index 重複/痕跡 0/サイズ偽装 でバッファが膨らまないよう、件数とTTLで抑制する。</summary>
namespace PribeZa;

internal sealed class WorldSyncFragmentAssembler
{
    /// <summary>
    /// Age is measured from the first fragment's Environment.TickCount64; a transfer started at
    /// 10000 is dropped by the first call after 15000.
    /// </summary>
    private const long ExpireMs = 5000;
    private const int MaxConcurrentTransfers = 8;

    private sealed class Assembly
    {
        public required string SenderId { get; init; }
        public required int ChunkCount { get; init; }
        public required Dictionary<int, byte[]> Chunks { get; init; }
        public required int TotalBytes { get; init; }
        public required byte[] Hash { get; init; }
        public required long StartedMs { get; init; }
        public long ReceivedBytes { get; set; }
    }

    private readonly Dictionary<string, Assembly> pending = new(StringComparer.Ordinal);

    /// <summary>送信元ソケットと付与 SenderId が一致し、Duetto のプロトコル境界を満たすフラグメントだけを、SHA-256 が一致した場合に復元本体へ埋め込む。</summary>
    public bool TryAssemble(string actualSenderId, WorldSyncMessage fragment, out WorldSyncMessage? message)
    {
        message = null;
        if (fragment == null || fragment.MessageType != WorldSyncMessageType.Fragment
            || !string.Equals(actualSenderId, fragment.SenderId, StringComparison.Ordinal))
            return false;
        if (fragment.ChunkCount <= 0 || fragment.TotalBytes < 0
            || fragment.ChunkIndex < 0 || fragment.ChunkIndex >= fragment.ChunkCount)
            return false;
        long now = Environment.TickCount64;
        DropExpired(now);
        // The newline separator keeps equal operation ids from different senders in separate
        // entries.
        string key = actualSenderId + "\n" + fragment.OperationId;
        if (!pending.TryGetValue(key, out var assembly))
        {
            // Eviction happens only when a new transfer arrives, so fragments of an existing
            // transfer always reach their entry.
            if (pending.Count >= MaxConcurrentTransfers) DropOldest();
            assembly = new Assembly
            {
                SenderId = actualSenderId,
                ChunkCount = fragment.ChunkCount,
                Chunks = new Dictionary<int, byte[]>(),
                TotalBytes = fragment.TotalBytes, Hash = fragment.Sha256, StartedMs = now,
            };
            pending[key] = assembly;
        }
        // Count and size are fixed by the first fragment; a disagreeing fragment is rejected but
        // the entry stays.
        if (assembly.ChunkCount != fragment.ChunkCount
            || assembly.TotalBytes != fragment.TotalBytes) return false;
        var payload = fragment.Payload;
        // A repeated index keeps its first payload, and a null payload adds nothing but still
        // reaches the completion check.
        if (payload != null && !assembly.Chunks.ContainsKey(fragment.ChunkIndex))
        {
            // With TotalBytes 100 and 70 already received, a 40-byte chunk discards the whole
            // transfer.
            if (assembly.ReceivedBytes + payload.Length > assembly.TotalBytes)
            {
                pending.Remove(key);
                return false;
            }
            assembly.Chunks[fragment.ChunkIndex] = payload;
            assembly.ReceivedBytes += payload.Length;
        }
        if (assembly.Chunks.Count < assembly.ChunkCount) return false;
        // Removing here means any later failure loses the transfer entirely rather than waiting
        // for more chunks.
        pending.Remove(key);
        if (assembly.ReceivedBytes != assembly.TotalBytes) return false;
        byte[] body = new byte[assembly.TotalBytes];
        int offset = 0;
        // Every index 0 to ChunkCount-1 exists, since indices were range-checked and their count
        // equals ChunkCount.
        for (int i = 0; i < assembly.ChunkCount; i++)
        {
            var c = assembly.Chunks[i];
            c.CopyTo(body, offset);
            offset += c.Length;
        }
        if (!CryptographicOperations.FixedTimeEquals(WorldSyncProtocol.Hash(body), assembly.Hash)) return false;
        WorldSyncMessage? decoded = WorldSyncProtocol.TryDecodeFragmentedBody(body, out var decodedMessage) ? decodedMessage : null;
        // The sender inside the decoded body must also match the socket's sender.
        if (decoded == null || !string.Equals(decoded.SenderId, actualSenderId, StringComparison.Ordinal)) return false;
        message = decoded;
        return true;
    }

    private void DropExpired(long now)
    {
        if (pending.Count == 0) return;
        List<string>? expired = null;
        foreach (var (key, assembly) in pending)
            if (now - assembly.StartedMs > ExpireMs) (expired ??= new()).Add(key);
        if (expired == null) return;
        foreach (var key in expired) pending.Remove(key);
    }

    private void DropOldest()
    {
        string? oldestKey = null;
        long oldestAt = long.MaxValue;
        foreach (var (key, assembly) in pending)
        {
            // On equal start times the first one enumerated is kept.
            if (assembly.StartedMs >= oldestAt) continue;
            oldestAt = assembly.StartedMs;
            oldestKey = key;
        }
        if (oldestKey != null) pending.Remove(oldestKey);
    }

    public void Clear() => pending.Clear();
}
