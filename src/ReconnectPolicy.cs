/*
 * Sets the cloud-room reconnect rules: a doubling wait capped at thirty seconds, a resume check on
 * overrun waits, and four close codes that end reconnecting.
 */
namespace PribeZa
{
    /// <summary>
    /// cloud ルームの再接続の決まり: 待ち時間、スリープ復帰の見分け、再接続しない切断理由。
    /// </summary>
    public static class ReconnectPolicy
    {
        /// <summary>待ちがこれ以上延びたらスリープからの復帰とみなす。</summary>
        public const double ResumeSlackMs = 15000;

        private const int BaseDelayMs = 1000;
        private const int MaxDelayMs = 30000;

        /// <summary>n 回目 (1 から) の試行前の待ち: 1, 2, 4, 8 ... 秒、30 秒で頭打ち。</summary>
        public static int DelayMs(int attempt)
        {
            // Clamping keeps attempt 0 at one second and bounds the shift; attempt 4 gives 1000<<3
            // = 8000 ms.
            int shift = Math.Clamp(attempt - 1, 0, 16);
            // From attempt 6 (32000 ms) on, the cap returns 30000.
            return (int)Math.Min(MaxDelayMs, (long)BaseDelayMs << shift);
        }

        /// <summary>待つつもりの時間より大きく延びていれば、マシンが眠っていたとみなす。</summary>
        public static bool LooksLikeResume(int plannedMs, double actualMs)
            => actualMs - plannedMs >= ResumeSlackMs;

        /// <summary>再接続しても戻れない切断理由 (強制退室)。</summary>
        public static bool IsTerminalCloseReason(string code) => code switch
        {
            "kicked" or "banned" or "room_closed" or "replaced" => true,
            _ => false,
        };
    }
}
