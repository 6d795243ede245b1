/*
 * Renders an AudioRepairDetailsSnapshot as Japanese plain text for the user. Format writes a
 * header with the counting baseline, PLC state and a freshness notice, then calls Section for the
 * monitor role and then the broadcast/recording role, then a closing note. Section takes the
 * repair counts from the display snapshot and the detailed statistics from the per-role details.
 * Frames turns frame counts into milliseconds using the snapshot's sample rate.
 */
using System.Text;

namespace PribeZa.Mcp;

/// <summary>
/// Text-safe User-detail presentation. It deliberately avoids control ids and
/// event names; all numeric claims come from the same atomic snapshot.
/// </summary>
internal static class AudioRepairDetailsText
{
    public static string Format(AudioRepairDetailsSnapshot snapshot)
    {
        var sb = new StringBuilder();
        var d = snapshot.Counts.Display;
        // A ResetReason of "initial" prints a since-audio-start header. Any other value prints
        // StartedAt, labelled as a user reset only when the reason is "user_reset" and as a
        // connection or audio state change otherwise.
        sb.AppendLine(d.ResetReason == "initial"
            ? "集計: 音声起動後（表示リセット前）"
            : $"集計基準: {d.StartedAt:MM/dd HH:mm:ss}（{(d.ResetReason == "user_reset" ? "表示をリセット" : "接続・音声状態の変更")}）");
        sb.AppendLine(snapshot.Counts.PlcEnabled ? "PLC: 有効" : "PLC: 無効（破棄した音の継ぎ目補正は有効）");
        sb.AppendLine("「補完処理ができた」は処理上の判定です。基準原音がないため、聴覚上の成功や元の音への一致は判定できません。");
        // The "showing previously fetched details" notice appears only when details exist but are
        // not fresh.
        if (!snapshot.DetailsFresh && snapshot.DetailsAvailable)
            sb.AppendLine("前回取得できた詳細を表示しています。「更新」で再取得できます。");
        Section("モニター", d.Monitor, snapshot.Monitor, sb, snapshot);
        Section("配信・録音", d.Broadcast, snapshot.Broadcast, sb, snapshot);
        sb.AppendLine();
        sb.Append("回数・フレーム数は表示リセット後の増分です。リセット時に続いていた欠落は、開始回数を増やさず後から完了します。継続中は現在値、最大値は音声起動後の値（表示リセット対象外）です。遅着と永久ロスは再生期限では断定できません。");
        return sb.ToString();
    }

    /// <summary>
    /// For example, 480 frames at 48000 Hz gives 480 * 1000.0 / 48000 = 10.0 ms. A zero or negative
    /// rate drops the millisecond part, so nothing is divided by zero.
    /// </summary>
    private static string Frames(long value, AudioRepairDetailsSnapshot snapshot)
        => snapshot.SampleRate > 0
            ? $"{value:N0} フレーム（{value * 1000.0 / snapshot.SampleRate:N1} ms）"
            : $"{value:N0} フレーム";

    private static void Section(string label, AudioRepairRoleCounts counts, AudioRepairRoleDetails role,
        StringBuilder sb, AudioRepairDetailsSnapshot snapshot)
    {
        sb.AppendLine().AppendLine($"【{label}】");
        // An unavailable role gets one explanatory line and no counts.
        if (!counts.Available)
        {
            sb.AppendLine("— ネイティブ処理の対象外、停止中、または未対応です。");
            return;
        }
        // Total treats a null component as zero. A null Late, Loss or Drop itself prints as an
        // empty value in this line.
        sb.AppendLine($"実修復: 遅延・不足 {counts.Late:N0} / 欠落 {counts.Loss:N0} / 破棄 {counts.Drop:N0} / 合計 {counts.Total:N0}");
        var s = role.SinceReset;
        // A role with counts but no SinceReset block shows only the counts line.
        if (s is null)
        {
            // Only the status "snapshot_pending" is reported as awaiting a refresh. Any other
            // status is described as detailed statistics being unsupported.
            sb.AppendLine(role.Status == "snapshot_pending"
                ? "詳細統計の取得待ちです。「更新」で再取得できます。"
                : "この音声コアは詳細統計に対応していません。回数のみ表示します。");
            return;
        }
        sb.AppendLine($"完了した欠落: 補完処理ができた {s.Filled:N0} / 補完が不足 {s.Insufficient:N0}");
        sb.AppendLine($"対象外 {s.Excluded:N0} / 終了・貯め直しなどで中断 {s.Interrupted:N0}");
        sb.AppendLine($"欠落区間: 開始 {s.Started:N0} / 完了 {s.Completed:N0} / 現在継続 {s.ActiveEpisodes:N0}");
        sb.AppendLine($"欠けた入力: {Frames(s.MissingFrames, snapshot)}");
        sb.AppendLine($"中断した区間の欠落入力: {Frames(s.InterruptedMissingFrames, snapshot)}");
        sb.AppendLine($"補完: 予測 {Frames(s.PredictedFrames, snapshot)} / 接続補正（予測の代用）{Frames(s.BridgeFrames, snapshot)}");
        sb.AppendLine($"無音履歴の継続: {Frames(s.SilentFrames, snapshot)}（元の欠落音が無音だったとは判定できません）");
        sb.AppendLine($"補完が不足した範囲: {Frames(s.UnfilledFrames, snapshot)}");
        sb.AppendLine($"理由: 履歴不足 {s.NoHistoryFrames:N0} / 解析予算待ち {s.BudgetFrames:N0} / 長い欠落・減衰 {s.DecayFrames:N0} / 予測失敗 {s.PredictorFailureFrames:N0} フレーム");
        sb.AppendLine($"対象外: PLC無効 {s.OffFrames:N0} / 追従再生の履歴切替 {s.SuppressedFrames:N0} フレーム");
        sb.AppendLine($"予算による解析延期 {s.DeferredEpisodes:N0} 回 / 解析実行 {s.AnalysisPasses:N0} 回");
        sb.AppendLine($"復帰予測異常: {s.RecoveryFailures:N0} 回（実音へ戻る際の予測異常を検出）");
        sb.AppendLine($"復帰接続 {s.RecoveryEvents:N0} 回（{s.RecoveryFrames:N0} フレーム） / 破棄接続 {s.SpliceEvents:N0} 回 / 既知の接続点 {s.DirectJoinEvents:N0} 回");
        sb.AppendLine($"現在継続中: 欠落 {Frames(s.ActiveMissingFrames, snapshot)} / 未補完 {s.ActiveUnfilledFrames:N0} / 対象外 {s.ActiveExcludedFrames:N0} フレーム");
        sb.AppendLine($"音声起動後の最大（リセット対象外）: 欠落 {Frames(s.MaxGapFrames, snapshot)} / 完了した欠落 {Frames(s.MaxCompletedGapFrames, snapshot)} / 解析 {s.MaxAnalysisUs:N0} µs");
    }
}
