/*
 * Holds the final outcome of a recovery run, with attempt counts per path, slow-phase retries, the
 * last error and elapsed time.
 */
namespace PribeZa
{
    public readonly record struct MonitorRecoveryResult(
        MonitorRecoveryOutcome Outcome,
        int NativeAttempts,
        int ManagedAttempts,
        int Retries,
        string LastError,
        long ElapsedMs);
}
