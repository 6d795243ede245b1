/*
 * Turns MV lyrics cue and record requests into item game-input sync operations for one item and
 * user, with the request's JSON as runtime state.
 */
namespace PribeZa;

internal static class WorldMvLyricsCueWire
{
    public static WorldSyncOperation ToOperation(this WorldMvLyricsCueRequest request, string itemId, string userId)
        => new()
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = itemId,
            TargetUserId = userId,
            ItemKind = WorldItemKind.MvLyrics,
            DisplayName = "cue",
            RuntimeStateJson = request.ToJson(),
        };

    /// <summary>
    /// Built the same way as the cue operation; only the DisplayName "rec" tells the two payloads
    /// apart.
    /// </summary>
    public static WorldSyncOperation ToOperation(this WorldMvLyricsRecordRequest request, string itemId, string userId)
        => new()
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = itemId,
            TargetUserId = userId,
            ItemKind = WorldItemKind.MvLyrics,
            DisplayName = "rec",
            RuntimeStateJson = request.ToJson(),
        };
}
