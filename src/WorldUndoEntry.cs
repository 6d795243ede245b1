/*
 * Pairs an undoable change's forward and reverse sync operations with its author and description;
 * each step list defaults to holding that single operation.
 */
namespace PribeZa;

/// <summary>
/// One entry on the undo stack.
/// </summary>
internal sealed record WorldUndoEntry(
    WorldSyncOperation Forward,
    WorldSyncOperation Reverse,
    string AuthorUserId,
    string Description)
{
    public IReadOnlyList<WorldSyncOperation> ForwardSteps { get; init; } = [Forward];
    public IReadOnlyList<WorldSyncOperation> ReverseSteps { get; init; } = [Reverse];
    internal long LastObservedMs { get; init; }
}
