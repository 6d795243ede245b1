/*
 * Runs a monitor recovery through an IMonitorRecoveryHost in three phases. First come up to four
 * quick native attempts, then one managed attempt. After that, native and managed attempts
 * alternate with growing delays until one succeeds, the host cancels, or maxRetries is reached.
 * The local Done captures the attempt counters, the retry count and the last error into the
 * result. Every wait is split into CancelPollMs slices so that cancellation is noticed within one
 * slice.
 */
using System;

namespace PribeZa
{
    public static class MonitorRecoveryLoop
    {
        public static MonitorRecoveryResult Run(IMonitorRecoveryHost host, string reason, int maxRetries = int.MaxValue)
        {
            var nativeAttempts = 0; var managedAttempts = 0; var retries = 0; var lastError = reason;
            // Done reads the captured locals when it is called, so the result reflects the counts
            // at the moment of return.
            MonitorRecoveryResult Done(MonitorRecoveryOutcome o) => new(o, nativeAttempts, managedAttempts, retries, lastError, host.ElapsedMs);

            // 段付き再試行の冒頭(100/300/700/1500ms)はネイティブ経路だけを試す。
            foreach (var delay in MonitorRecoveryPolicy.FastNativeDelaysMs)
            {
                if (!SleepCancellable(host, delay)) return Done(MonitorRecoveryOutcome.Cancelled);
                // If native cannot be tried, the remaining fast delays are skipped and control
                // moves straight to the managed attempt.
                if (!host.CanTryNative(out var why)) { lastError = why; break; }
                nativeAttempts++;
                if (host.TryNative(out var e)) return Done(MonitorRecoveryOutcome.Native);
                lastError = e;
            }

            // ネイティブが戻らなければC#経路へフォールバックする。
            if (host.IsCancelled) return Done(MonitorRecoveryOutcome.Cancelled);
            managedAttempts++;
            if (host.TryManaged(out var me)) return Done(MonitorRecoveryOutcome.Managed);
            lastError = me;

            // 戻るまで500ms→1s→2s→5s、以降は10秒刻みでネイティブとC#経路を再試行する(maxRetriesで上限を与えられる)。
            while (retries < maxRetries)
            {
                var delay = MonitorRecoveryPolicy.RetryDelayMs(retries);
                // The report is sent before waiting and before retries is incremented, so the
                // first report has Retries 0 and NextDelayMs 500.
                host.OnRetrying(new MonitorRecoveryProgress(retries, delay, lastError, host.ElapsedMs));
                if (!SleepCancellable(host, delay)) return Done(MonitorRecoveryOutcome.Cancelled);
                retries++;
                if (host.CanTryNative(out var why))
                {
                    nativeAttempts++;
                    if (host.TryNative(out var ne)) return Done(MonitorRecoveryOutcome.Native);
                    lastError = ne;
                }
                else
                {
                    lastError = why;
                }
                // Cancellation is checked again between the native and managed attempts of one
                // round.
                if (host.IsCancelled) return Done(MonitorRecoveryOutcome.Cancelled);
                managedAttempts++;
                if (host.TryManaged(out me)) return Done(MonitorRecoveryOutcome.Managed);
                lastError = me;
            }
            // With maxRetries 0, the run returns GaveUp right after the fast phase and the single
            // managed attempt.
            return Done(MonitorRecoveryOutcome.GaveUp);
        }

        private static bool SleepCancellable(IMonitorRecoveryHost host, int ms)
            => SleepCancellable(() => host.IsCancelled, host.Sleep, ms);

        // キャンセル判定と待機を差し替えられる形 (テスト用)。
        internal static bool SleepCancellable(Func<bool> isCancelled, Action<int> sleep, int ms)
        {
            // Example: 250 ms sleeps 100, 100 and then 50, checking cancellation before each
            // slice. A value of 0 or less skips the loop.
            var remaining = ms;
            while (remaining > 0)
            {
                if (isCancelled()) return false;
                var step = Math.Min(remaining, MonitorRecoveryPolicy.CancelPollMs);
                sleep(step);
                remaining -= step;
            }
            // The final check makes a cancel that arrives during the last slice report false.
            return !isCancelled();
        }
    }
}
