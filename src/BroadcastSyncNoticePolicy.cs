/*
 * Holds the pure decisions and texts for the notice shown when the broadcast's voices lag behind
 * the BGM. IsMisaligned decides whether the notice applies at all. Message picks its wording from
 * the same feature and applied flags. ActionReselectsAuto and ActionSelectsAuto choose what the
 * notice's button does.
 */
namespace PribeZa;

/// <summary>
/// 配信との同期が崩れているときに出す警告。UI 側の判断に使う純粋ロジックだけを置き、
/// デバイスや通知には依存しない。
/// </summary>
public static class BroadcastSyncNoticePolicy
{
    /// <summary>誤検知を抑えるため、この時間だけ連続して崩れているときに出す。</summary>
    public const long SustainMilliseconds = 10_000;

    public const string Title = "配信で歌声がオケより遅れています";
    public const string ActionText = "配信を揃える";
    public const string ReselectActionText = "今の再生に合わせる";

    /// <summary>
    /// The notice only applies while broadcasting, with BGM playing and at least one peer. It then
    /// applies when the feature is off, when it is not applied to the broadcast, or when there is
    /// no reference and none is pending. A pending reference (referenceWaiting) therefore counts as
    /// aligned.
    /// </summary>
    public static bool IsMisaligned(
        bool broadcastRunning, bool bgmPlaying, int peerCount,
        bool featureEnabled, bool broadcastApplied, bool hasReference, bool referenceWaiting)
        => broadcastRunning && bgmPlaying && peerCount > 0 &&
            (!featureEnabled || !broadcastApplied || (!hasReference && !referenceWaiting));

    public static string Message(
        bool featureEnabled, bool broadcastApplied, string? autoHeldLabel = null)
    {
        // The branch order follows IsMisaligned's causes: feature on and applied first, split by
        // autoHeldLabel, then on but not applied, then feature off.
        if (featureEnabled)
        {
            if (broadcastApplied)
            {
                // 録音中に保留した基準の印が無いときは、基準が選ばれていないと書く。
                if (string.IsNullOrEmpty(autoHeldLabel))
                    return "SYNC の基準が選ばれていないので、配信・録音の音を揃えていません。" +
                           "歌っている人の声は、BGM より通信の往復ぶん遅れて配信に乗ります。";
                // 録音中は自動の基準を切り替えないので、移るはずだった再生源を名指しする。
                string source = autoHeldLabel == "自分" ? "自分の BGM" : autoHeldLabel + " さん";
                // The label "自分" means the local BGM. Any other label is taken as a peer name and
                // gets "さん" appended.
                return $"録音中は SYNC の自動の基準を切り替えないため、基準が「{source}」に移っていません。" +
                       "配信・録音の音は揃っていません。" +
                       "「今の再生に合わせる」で、録音を続けたまま基準を選び直せます。";
            }
            return "SYNC の「配信・録音にも適用」が OFF なので、配信・録音の音を揃えていません。" +
                   "歌っている人の声は、BGM より通信の往復ぶん遅れて配信に乗ります。";
        }
        return "SYNC が「使わない」なので、配信・録音の音を揃えていません。" +
               "歌っている人の声は、BGM より通信の往復ぶん遅れて配信に乗ります。";
    }

    /// <summary>
    /// バーの動作が「今の再生に合わせる」(自動の基準の選び直し) になるか。
    /// 機能が ON・自動モードで、基準が無く基準待ちでもないときだけ。
    /// </summary>
    public static bool ActionReselectsAuto(
        bool featureEnabled, bool autoBgm, bool hasReference, bool referenceWaiting)
        => featureEnabled && autoBgm && !hasReference && !referenceWaiting;

    /// <summary>
    /// バーの動作で自動モードへ切り替えるか。機能が OFF のとき、または自動モードでなく
    /// 基準が無く基準待ちでもないとき。
    /// </summary>
    public static bool ActionSelectsAuto(
        bool featureEnabled, bool autoBgm, bool hasReference, bool referenceWaiting)
        => !featureEnabled || (!autoBgm && !hasReference && !referenceWaiting);

    /// <summary>現在値カードの短い添え書き (機能が ON で配信に適用されていないときだけ)。
    /// 機能が OFF / 適用中なら null (値だけで足りる)。</summary>
    public static string? SummarySuffix(bool featureEnabled, bool broadcastApplied)
        => !featureEnabled || broadcastApplied ? null : "（配信には未適用）";
}
