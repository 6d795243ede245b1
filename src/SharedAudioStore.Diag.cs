namespace PribeZa;

// The diagnostics' view of the store (the MCP song transfer status) and its test hook that
// empties the session songs.
internal sealed partial class SharedAudioStore
{
    public SharedAudioStoreStatus Snapshot()
    {
        long free = FreeSpace();
        lock (gate)
        {
            var list = entries.Select(kv => new SharedAudioEntryInfo(
                SharedAudioIds.Short(kv.Key), kv.Value.Ext, kv.Value.ByteSize, kv.Value.RetentionKind,
                kv.Value.RoomKey ?? "", kv.Value.StateKind, 0, writing.Contains(kv.Key), UsableUnlocked(kv.Value),
                kv.Value.ReceivedAt, kv.Value.LastUsedAt, kv.Value.LeftRoomAt,
                kv.Value.RetentionKind == SharedAudioRetention.Session && kv.Value.LeftRoomAt is { } left
                    ? left + options.LeaveGrace : null,
                false)).ToList();
            int pending = entries.Values.Count(e => e.RetentionKind == SharedAudioRetention.Session && e.LeftRoomAt != null);
            return new SharedAudioStoreStatus(deviceKey != null, KeyState, roomKey ?? "",
                Bytes(SharedAudioRetention.Session), Bytes(SharedAudioRetention.Keep), free, pending, list);
        }
    }

    /// <summary>Deletes every session song that is not being written; returns how many.</summary>
    public int ClearSession()
    {
        lock (gate)
        {
            var gone = entries.Where(kv => kv.Value.RetentionKind == SharedAudioRetention.Session && !writing.Contains(kv.Key))
                .Select(kv => kv.Key).ToList();
            foreach (var id in gone) DeleteUnlocked(id);
            return gone.Count;
        }
    }
}
