/*
 * Remembers the most recent distinct non-blank ids, up to capacity (default 256, never below 1),
 * evicting the oldest first. Add returns false for blank or already-held ids, so it serves as a
 * first-seen check.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

internal sealed class WorldSyncRecentOperations
{
    private readonly int capacity;
    private readonly Queue<string> order = new();
    private readonly HashSet<string> ids = new(StringComparer.Ordinal);

    public WorldSyncRecentOperations(int capacity = 256)
    {
        this.capacity = Math.Max(1, capacity);
    }

    public bool Add(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) return false;
        order.Enqueue(id);
        while (order.Count > capacity) ids.Remove(order.Dequeue());
        return true;
    }

    public bool Contains(string id) => !string.IsNullOrWhiteSpace(id) && ids.Contains(id);

    public void Clear()
    {
        ids.Clear();
        order.Clear();
    }
}
