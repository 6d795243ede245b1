/*
 * Sets the widening schedule for retrying the native monitor path after startup fell back to the
 * managed path. It also provides a one-shot arming object that remembers which generation fell
 * back and why. NoteStartupFallback arms it. TryTake disarms on every call and succeeds only when
 * the armed generation matches the current one and the managed fallback is still running.
 */
namespace PribeZa
{
    public readonly record struct MonitorNativeReturnProgress(int Attempts, int NextDelayMs, string LastError, long ElapsedMs);

    // 起動時にネイティブでモニターを開けずC#経路で始めた場合に、ネイティブ経路への復帰を
    // 段階的に広げた間隔で再確認するための規則。
    public static class MonitorNativeReturnPolicy
    {
        public const int SteadyReturnDelayMs = 300_000;
        public const int SafePollMs = 5_000;
        public const int MaxAttempts = 8;

        public const string ReturnedNotice = "モニターをネイティブ経路へ戻しました";

        public static readonly int[] ReturnDelaysMs = { 30_000, 60_000, 120_000, 300_000 };

        public static int ReturnDelayMs(int attemptIndex)
            => attemptIndex < 0 ? ReturnDelaysMs[0]
            : attemptIndex >= ReturnDelaysMs.Length ? SteadyReturnDelayMs : ReturnDelaysMs[attemptIndex];

        public const string StartupFallbackReasonPrefix = "起動時にネイティブで開けず C# 経路で開始";
    }

    // 起動時のフォールバックを世代付きで記録し、ネイティブ復帰の試行を一度だけ引き渡す。
    public sealed class MonitorNativeReturnArming
    {
        /// <summary>
        /// -1 means not armed. IsArmed treats any negative generation as not armed.
        /// </summary>
        private int armedGeneration = -1;
        private string armedReason = "";

        public void NoteStartupFallback(int generation, string error)
        {
            armedGeneration = generation;
            armedReason = MonitorNativeReturnPolicy.StartupFallbackReasonPrefix
                + (string.IsNullOrWhiteSpace(error) ? "" : " (" + error + ")");
        }

        public void Clear()
        {
            armedGeneration = -1;
            armedReason = "";
        }

        public bool IsArmed => armedGeneration >= 0;

        // 現世代でC#経路稼働中にだけ成立する。呼ぶと常に解除する。
        public bool TryTake(int currentGeneration, bool runningOnManagedFallback, out int generation, out string reason)
        {
            generation = armedGeneration;
            reason = armedReason;
            var take = armedGeneration >= 0 && armedGeneration == currentGeneration && runningOnManagedFallback;
            // The arm is cleared even when the take fails, so an arm from an older generation
            // cannot fire later.
            Clear();
            return take;
        }
    }
}
