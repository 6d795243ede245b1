namespace PribeZa;

/// <summary>Room rules the lobby and the room menu share: passwords and visibility.</summary>
internal static class RoomBehaviorPolicy
{
    /// <summary>The owner enters a password-protected room without its password.</summary>
    public static bool RequiresPassword(bool hasPassword, bool isOwner) => hasPassword && !isOwner;

    /// <summary>
    /// The visibilities a room can be set to. An unlisted room (a My Room) may stay as it is;
    /// once public or private it cannot go back to unlisted.
    /// </summary>
    public static IReadOnlyList<string> VisibilityChoices(string currentVisibility) =>
        currentVisibility == "unlisted" ? ["unlisted", "public", "private"] : ["public", "private"];

    public static int InitialVisibilityChoice(string currentVisibility) =>
        Math.Max(0, VisibilityChoices(currentVisibility).ToList().IndexOf(currentVisibility));

    public static string VisibilityLabel(string? visibility) => visibility switch
    {
        "public" => "公開",
        "private" => "非公開",
        "unlisted" => "マイルーム (一覧に出ない)",
        _ => visibility ?? "",
    };

    public static string VisibilityChoiceLabel(string visibility) => visibility switch
    {
        "public" => "公開 (ルーム一覧に出る)",
        "private" => "非公開 (招待リンクで入る)",
        "unlisted" => "マイルームのまま",
        _ => VisibilityLabel(visibility),
    };
}
