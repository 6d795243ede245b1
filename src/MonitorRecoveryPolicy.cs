/*
 * Holds the delay schedules, Japanese notice texts and formatting helpers used by the recovery
 * loop and its notices. RetryDelayMs and RetryingDetail depend only on their arguments.
 */
using System;

namespace PribeZa
{
    // モニター出力の復旧に共通する規則: ネイティブ経路を短い間隔で再試行し、だめならC#経路へフォールバックし、
    // 戻るまで間隔を広げながら再試行を続ける。
    public static class MonitorRecoveryPolicy
    {
        public const int SteadyRetryDelayMs = 10000;
        /// <summary>
        /// The slice length that SleepCancellable uses between cancellation checks.
        /// </summary>
        public const int CancelPollMs = 100;

        public const string RetryingTitle = "モニター機器を開き直しています";
        public const string RetryingAction = "音声デバイスの抜けやケーブル、他のアプリがデバイスを排他で使っていないかを確認してください。戻れば自動で鳴り始めます。設定画面でモニターを開き直すこともできます。";
        public const string RetryingNotice = "モニターの音声デバイスが使えなくなりました。戻るまで自動で開き直しを続けます。";
        public const string RecoveredNoticePrefix = "モニターの音声デバイスを開き直しました";

        // モニター失敗により録音を停止したときの通知文。
        public const string RecordingStoppedNotice = "録音元がモニター側のため録音を停止しました (録音ファイルは保存済み)。";

        public const string RecoveredAction = "続けて起きる場合は、デバイスの接続 (USB ハブ・スリープ設定) や既定デバイスの切り替えを確認してください。";

        // 再試行の間隔: 0.5/1/2/5秒のあとは定常の10秒刻み。
        public static readonly int[] RetryDelaysMs = { 500, 1000, 2000, 5000 };
        // 最初にネイティブ経路だけを試す間隔。
        public static readonly int[] FastNativeDelaysMs = { 100, 300, 700, 1500 };
        public static int RetryDelayMs(int retryIndex)
            => retryIndex < 0 ? RetryDelaysMs[0]
            : retryIndex >= RetryDelaysMs.Length ? SteadyRetryDelayMs : RetryDelaysMs[retryIndex];

        public static string RetryingDetail(string reason, int retries, long nextRetryInMs, string lastError)
        {
            // Rounds up to whole seconds with a minimum of 1. For example, 1500 ms shows 2 seconds
            // and 1 ms shows 1 second. A value of 0 or less uses the "soon" text.
            var next = nextRetryInMs > 0 ? $"次は約 {Math.Max(1L, (nextRetryInMs + 999) / 1000)} 秒後" : "まもなく試します";
            // A trailing 。 is stripped because the format below appends one.
            var head = string.IsNullOrWhiteSpace(reason) ? "モニターの音声デバイスが使えなくなりました" : reason.TrimEnd('。');
            var tail = string.IsNullOrWhiteSpace(lastError) ? "" : "、最後のエラー: " + lastError;
            return $"{head}。自動で開き直しを続けています ({retries} 回試して未復帰、{next}{tail})。";
        }

        public static string RecoveredTitle(int count) => $"モニター機器を {count} 回開き直しました";

        public static string RecoveredNotice(string how) => "モニターの音声デバイスを開き直しました (" + how + ")。";

        // 復旧関連の通知文 (開き直し中・復旧・録音停止・ネイティブ復帰) かどうか。
        public static bool IsRecoveryNotice(string warning)
            => !string.IsNullOrEmpty(warning) && (warning.StartsWith(RetryingNotice, StringComparison.Ordinal)
                || warning.StartsWith(RecoveredNoticePrefix, StringComparison.Ordinal)
                || warning.StartsWith(RecordingStoppedNotice, StringComparison.Ordinal)
                || warning.StartsWith("モニターをネイティブ経路へ戻しました", StringComparison.Ordinal));
    }
}
