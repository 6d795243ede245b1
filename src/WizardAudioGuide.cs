/*
 * Turns the audio wizard's three check results into Japanese guidance text: NextCheck picks a
 * single next-step message, and Summary reports the state of both checks, followed by a closing
 * hint.
 */
namespace PribeZa;

/// <summary>The audio wizard's short status and next action.</summary>
public static class WizardAudioGuide
{
    /// <summary>
    /// Checks run in priority order: a waiting VST connection comes first, then both checks
    /// missing, then input alone, then output alone. For example, inputDetected=true,
    /// outputHeard=false and vstWaiting=false returns the test-tone prompt.
    /// </summary>
    public static string NextCheck(bool inputDetected, bool outputHeard, bool vstWaiting)
    {
        if (vstWaiting)
        {
            return "DAWの接続から確認しましょう。SyncueSong VSTのMIXトラックで音声処理を有効にしてください。接続できたら、入力メーターとテスト音をもう一度確認します。";
        }

        if (!inputDetected && !outputHeard)
        {
            return "まずマイクに向かって話してください。メーターが動かなければ機器本体の接続・入力音量・入力チャンネルを確認します。その後、テスト音を再生して聞こえるか確認しましょう。";
        }

        if (!inputDetected)
        {
            return "出力は確認できました。次は入力です。話してもメーターが動かなければ、選択したマイク・機器本体の入力音量・入力チャンネルを確認してください。";
        }

        if (!outputHeard)
        {
            return "入力信号を検出しました。次はテスト音を再生しましょう。聞こえなければ、ヘッドホンの接続・機器の音量・選択した出力先を確認してください。";
        }

        return "入力信号と出力の確認ができました。「次へ」で進めます。相手に届く音とOBSへの取り込みは、ルームで別に確認します。";
    }

    public static string Summary(bool inputDetected, bool outputHeard) =>
        $"入力信号: {(inputDetected ? "検出済み" : "未確認")} / テスト音: {(outputHeard ? "聞こえることを確認済み" : "未確認")}。" +
        (inputDetected && outputHeard
            ? "ルームで相手への送信を確認しましょう。"
            : "未確認の項目は「音の確認に戻る」で試せます。あとで確認してもかまいません。") +
        " 入力検出だけでは、選んだマイクの声かどうかや相手への到達は判断できません。";
}
