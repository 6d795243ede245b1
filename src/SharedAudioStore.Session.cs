using System;
using System.Linq;

namespace PribeZa;

// The settings page's view of the received (session) songs: how many and how big, and clearing
// them without waiting for the grace after leaving.
internal sealed partial class SharedAudioStore
{
    /// <summary>Session songs held now: count and bytes.</summary>
    public (int Files, long Bytes) GetSessionUsage()
    {
        lock (gate)
        {
            var session = entries.Values.Where(e => e.RetentionKind == SharedAudioRetention.Session).ToList();
            return (session.Count, session.Sum(e => e.ByteSize));
        }
    }

    /// <summary>
    /// Deletes the session songs at once. A song still being written is left to the grace sweep
    /// (deferred); one the caller still uses (keep says yes) stays (kept).
    /// </summary>
    public (int removed, int deferred, int kept) ClearSession(Func<string, bool>? keep)
    {
        lock (gate)
        {
            int deferred = 0, kept = 0;
            var now = Now;
            var gone = new System.Collections.Generic.List<string>();
            foreach (var (id, e) in entries)
            {
                if (e.RetentionKind != SharedAudioRetention.Session) continue;
                if (keep != null && keep(id)) { kept++; continue; }
                if (writing.Contains(id)) { deferred++; if (e.LeftRoomAt == null) { e.LeftRoomAt = now; SaveSidecar(id, e); } continue; }
                gone.Add(id);
            }
            foreach (var id in gone) DeleteUnlocked(id);
            return (gone.Count, deferred, kept);
        }
    }
}
