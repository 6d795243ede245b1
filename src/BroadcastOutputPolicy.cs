namespace PribeZa;

/// <summary>
/// 配信出力 UI の判定値。ラベル文字列の正本もここに置く。
///
/// この判定値が担うのは「UI が要求する状態」だけ。各経路の開始完了時刻・品質カウンターの基準は
/// 経路が持つ。
/// </summary>
internal static class BroadcastOutputPolicy
{
    /// <summary>
    /// 配信出力ミュート中の表示文言（問題点 B-MAJ-1 対策の正本）。ミュートは UI の意図なので
    /// 警告色にしない。
    /// </summary>
    public const string MuteLabel = "配信ミュート中";

    /// <summary>ミュート解除後のトグル表示（OBS 等への音声入力が実効化した状態）。</summary>
    public const string ActiveLabel = "配信・録音";

    /// <summary>カードで話を聞く 1 打目（i-X07）。「配信は行えますか？」への答え。</summary>
    public const string NotUsedMessage = "配信出力は使っていません";

    /// <summary>
    /// 配信が無効の時に配信トグルがある位置へ出す誘導リンク行。
    /// カードを開いて待ち受ける常駐は案内として不誠実なので置かない。
    /// </summary>
    public const string EnableInSettingsButton = "設定で有効にする";

    /// <summary>
    /// ミュート中の診断メッセージの先頭行（問題点 B-MAJ-1 対策）。
    /// ミュート中もミキシング送出経路は無音のまま動く。
    /// </summary>
    public const string MutedDiagnosisTitle = "配信はミュート中です (OBS などへは無音が流れています)";

    /// <summary>カード本体の姿。表示しないときは Hidden、有効なら操作、無効なら案内。</summary>
    public static BroadcastCardMode CardMode(int detail, bool enabled)
    {
        // Visibility is decided by UiExperiencePolicy first. Only a visible card chooses between
        // controls (enabled) and the guide (disabled).
        if (!UiExperiencePolicy.ShowBroadcastCard(detail, enabled)) return BroadcastCardMode.Hidden;
        return enabled ? BroadcastCardMode.Controls : BroadcastCardMode.Guide;
    }

    /// <summary>トグルの IsChecked 値（i-23。チェック ＝ 出す → 送り先へ音が流れる）。</summary>
    public static bool ToggleChecked(bool muted) => !muted;

    /// <summary>トグルの Checked/Unchecked 状態から次のミュート値（<see cref="ToggleChecked"/> の逆）。</summary>
    public static bool MutedFromToggle(bool isChecked) => !isChecked;

    /// <summary>
    /// トグルの表示文言（i-23 手順 21 末尾 「文言は短く保つ」）。
    /// </summary>
    public static string ToggleLabel(bool muted) => muted ? MuteLabel : ActiveLabel;

    /// <summary>
    /// カードの本体を有効な表示へ切り替えているか（ネジ 6 対策）。
    /// </summary>
    public static bool BodyActive(bool enabled, bool running, bool muted)
        => enabled && running && !muted;

    /// <summary>配信を無効から有効へ切り替えたときはミュートを解除する。それ以外はミュート値を保つ。</summary>
    public static bool MutedAfterEnableChange(bool wasEnabled, bool nowEnabled, bool muted)
        => !wasEnabled && nowEnabled ? false : muted;

    /// <summary>
    /// 配信デバイスを再生し続けるか = 有効のみ（ミュートは送り先へ流す音のレベルの規約 — <see cref="DeviceGain"/>）。
    /// デバイスを止め続けて録音と同期していた時期の結線を置き換えた（問題点 QA-01）。
    /// </summary>
    public static bool DeviceShouldRun(bool enabled, bool muted) => enabled;

    /// <summary>
    /// 録音へ流す配信音の倍率。<paramref name="muted"/> は無視する（ミュートは送り先へ流す音
    /// のレベルの規約。問題点 QA-02）。
    /// </summary>
    public static float RecordingGain(float volume, bool muted) => volume;

    /// <summary>実配信デバイスの入力倍率（旧要求 B7）。UI・録音の倍率とは独立。</summary>
    public static float DeviceGain(float volume, bool muted) => muted ? 0f : volume;
}
