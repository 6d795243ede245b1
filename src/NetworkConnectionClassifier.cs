namespace PribeZa;

/// <summary>Names of the network kinds a member reports (shown in the member's audio status).</summary>
internal static class NetworkConnectionClassifier
{
    public static string Label(NetworkKind kind) => kind switch
    {
        NetworkKind.Wired => "有線",
        NetworkKind.Wifi => "Wi-Fi",
        NetworkKind.Mobile => "モバイル",
        NetworkKind.Other => "その他",
        _ => "不明",
    };
}
