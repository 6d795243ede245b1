/*
 * Keeps accepted peer buffer requests keyed by requester name using ordinal comparison, and takes
 * one lock for every access so callers on different threads see a consistent map. Empty names are
 * never stored or found, and a newer request from the same requester replaces the older one.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace PribeZa;

public sealed class PeerBufferRequestStore
{
    private readonly object gate = new();
    private readonly Dictionary<string, AcceptedPeerBufferRequest> map = new(StringComparer.Ordinal);

    public int Count
    {
        get
        {
            lock (gate) return map.Count;
        }
    }

    public bool TryGet(string userName, out AcceptedPeerBufferRequest? request)
    {
        lock (gate)
        {
            if (!string.IsNullOrEmpty(userName) && map.TryGetValue(userName, out var found))
            {
                request = found;
                return true;
            }
        }

        request = null;
        return false;
    }

    public void Set(AcceptedPeerBufferRequest request)
    {
        if (string.IsNullOrEmpty(request.RequesterName)) return;

        lock (gate)
        {
            map[request.RequesterName] = request;
        }
    }

    public bool Remove(string userName)
    {
        if (string.IsNullOrEmpty(userName)) return false;

        lock (gate)
        {
            return map.Remove(userName);
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            map.Clear();
        }
    }

    public List<AcceptedPeerBufferRequest> Snapshot()
    {
        lock (gate)
        {
            // Returns a copied list so callers can iterate without holding the lock, though the
            // request objects in it are shared.
            return new List<AcceptedPeerBufferRequest>(map.Values);
        }
    }

    /// <summary>
    /// Writes each stored requester's applied frame count into the caller's dictionary, overwriting
    /// any existing key and raising negative counts to 0.
    /// </summary>
    public void OverlayAppliedFrames(Dictionary<string, int> overrides)
    {
        lock (gate)
        {
            foreach (var pair in map)
                overrides[pair.Key] = Math.Max(0, pair.Value.AppliedFrames);
        }
    }
}
