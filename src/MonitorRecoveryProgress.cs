/*
 * Carries the retry index, upcoming delay, last error and elapsed time reported before each
 * slow-phase wait.
 */
namespace PribeZa
{
    public readonly record struct MonitorRecoveryProgress(int Retries, int NextDelayMs, string LastError, long ElapsedMs);
}
