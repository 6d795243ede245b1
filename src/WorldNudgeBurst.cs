namespace PribeZa;

/// <summary>
/// A run of arrow-key moves on one fixed set of targets. The moves are shown at once and committed
/// as one undo step (and one operation per moved target) when the keys have rested for IdleMs, when
/// the selection changes, or before another edit.
/// </summary>
internal sealed class WorldNudgeBurst
{
    public const long IdleMs = 600;
    private readonly List<WorldObjectRef> targets = new();
    private readonly Dictionary<WorldObjectRef, WorldRect> before = new();
    private long lastTouchMs;

    public bool IsActive => targets.Count > 0;
    public IReadOnlyList<WorldObjectRef> Targets => targets;

    /// <summary>Starts a burst on the targets that have a rect now; with none, it stays inactive.</summary>
    public void Begin(IEnumerable<WorldObjectRef> references, Func<WorldObjectRef, WorldRect?> rectOf)
    {
        Cancel();
        foreach (var reference in references)
        {
            if (before.ContainsKey(reference) || rectOf(reference) is not { } rect) continue;
            before[reference] = rect;
            targets.Add(reference);
        }
        lastTouchMs = Environment.TickCount64;
    }

    public bool Matches(IReadOnlyCollection<WorldObjectRef> references) =>
        references.Count == targets.Count && references.All(before.ContainsKey);

    public bool Contains(WorldObjectRef reference) => before.ContainsKey(reference);

    public void Touch(long nowMs) => lastTouchMs = nowMs;

    public bool IsDue(long nowMs) => IsActive && nowMs - lastTouchMs >= IdleMs;

    public void Cancel()
    {
        targets.Clear();
        before.Clear();
    }

    /// <summary>
    /// Submits one operation per target that ended somewhere else than it started, all inside one
    /// undo transaction, and ends the burst. Returns how many were submitted.
    /// </summary>
    public int Commit(Func<WorldObjectRef, WorldSyncOperation?> build, Action<WorldSyncOperation> submit,
        Func<string, IDisposable> beginUndoTransaction)
    {
        if (!IsActive) return 0;
        var operations = new List<WorldSyncOperation>();
        foreach (var reference in targets)
        {
            if (build(reference) is not { } operation) continue;
            if (before[reference] == new WorldRect(operation.X, operation.Y, operation.Width, operation.Height)) continue;
            operations.Add(operation);
        }
        Cancel();
        if (operations.Count == 0) return 0;
        using (beginUndoTransaction(operations.Count > 1 ? $"{operations.Count} 件の移動" : "移動"))
        {
            foreach (var operation in operations) submit(operation);
        }
        return operations.Count;
    }
}
