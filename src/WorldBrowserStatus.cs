namespace PribeZa;

/// <summary>
/// ワールドブラウザの状態を表す値。状態、URL、詳細を持つ。
/// このクラスは WinUI / WebView2 に依存しない純ロジック。
/// </summary>
internal readonly record struct WorldBrowserStatus(
    WorldBrowserState State,
    string Url = "",
    string Detail = "")
{
    /// <summary>表示用ページも実体もない初期状態。</summary>
    public static readonly WorldBrowserStatus Unknown =
        new(WorldBrowserState.Unknown, "", "");

    /// <summary>ステータスバーに出す短い日本語。</summary>
    public string Describe() => State switch
    {
        WorldBrowserState.NoPage =>
            "開くページがありません。帯の URL 欄か設定で URL を入れてください",
        WorldBrowserState.Starting => "ブラウザを起動しています",
        WorldBrowserState.Loading => "読み込み中",
        WorldBrowserState.Blocked => $"開けません: {Detail}",
        WorldBrowserState.Failed =>
            Detail.Length > 0 ? $"ページを表示できません ({Detail})" : "ページを表示できません",
        WorldBrowserState.Unavailable =>
            Detail.Length > 0 ? $"この PC ではブラウザを使えません: {Detail}" : "この PC ではブラウザを使えません",
        WorldBrowserState.ConsentNeeded => "このワールドのブラウザは、メンバーが入れたページをこの PC で開きます",
        WorldBrowserState.Declined => "この PC ではブラウザのページを開かない設定です",
        WorldBrowserState.TooMany => "ブラウザは 1 つのワールドに 4 個までです",
        WorldBrowserState.Crashed => "ブラウザが止まりました。開き直しています",
        _ => "",
    };
}
