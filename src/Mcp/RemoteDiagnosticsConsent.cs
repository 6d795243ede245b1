namespace PribeZa.Mcp;

/// <summary>
/// Who may read this member's diagnostics remotely: a grant is for one requester in one room, given
/// from the room's request notice, and all grants end when the member leaves the room.
/// </summary>
public static class RemoteDiagnosticsConsent
{
    private static readonly HashSet<(string Room, string Requester)> granted = new();
    private static readonly object gate = new();

    /// <summary>
    /// The requester as the grant remembers it: the account id when the relay carries one (a
    /// display name can be changed or shared), else the display name.
    /// </summary>
    public static string RequesterKey(string? sourceUserId, string? source) =>
        !string.IsNullOrEmpty(sourceUserId) ? "user:" + sourceUserId : "name:" + (source ?? "");

    public static void Grant(string? roomName, string requesterKey)
    {
        lock (gate) granted.Add((roomName ?? "", requesterKey));
    }

    public static bool IsGranted(string? roomName, string requesterKey)
    {
        lock (gate) return granted.Contains((roomName ?? "", requesterKey));
    }

    /// <summary>Leaving the room ends every grant.</summary>
    public static void Clear()
    {
        lock (gate) granted.Clear();
    }
}
