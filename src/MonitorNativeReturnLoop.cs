/*
 * Drives repeated native-return attempts through a host interface and reports how they ended. Run
 * waits a delay chosen by MonitorNativeReturnPolicy, keeps waiting while the host reports an
 * unsafe moment, asks whether a native attempt is still allowed, then calls TryReturn. Every exit
 * builds a MonitorNativeReturnResult from the loop's running counters and the host's elapsed time.
 * The host supplies cancellation, sleeping, progress reporting and the attempt itself, so the loop
 * keeps no state between calls to Run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;

namespace PribeZa
{
    /// <summary>
    /// Value summary of one Run call; equality, hashing, ToString and Deconstruct all cover the
    /// same five members in the same order.
    /// </summary>
    public readonly struct MonitorNativeReturnResult : System.IEquatable<MonitorNativeReturnResult>
    {
        public MonitorNativeReturnResult(
            MonitorNativeReturnOutcome Outcome,
            int Attempts,
            int Postponed,
            string LastError,
            long ElapsedMs)
        {
            this.Outcome = Outcome;
            this.Attempts = Attempts;
            this.Postponed = Postponed;
            this.LastError = LastError;
            this.ElapsedMs = ElapsedMs;
        }

        public MonitorNativeReturnOutcome Outcome { get; init; }

        public int Attempts { get; init; }

        public int Postponed { get; init; }

        public string LastError { get; init; }

        public long ElapsedMs { get; init; }

        /// <summary>
        /// Produces text such as "MonitorNativeReturnResult { Outcome = Returned, Attempts = 1,
        /// Postponed = 0, LastError = , ElapsedMs = 1200 }"; a null LastError appends nothing after
        /// its label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("MonitorNativeReturnResult");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Outcome = ");
            builder.Append(Outcome.ToString());
            builder.Append(", Attempts = ");
            builder.Append(Attempts.ToString());
            builder.Append(", Postponed = ");
            builder.Append(Postponed.ToString());
            builder.Append(", LastError = ");
            builder.Append(LastError);
            builder.Append(", ElapsedMs = ");
            builder.Append(ElapsedMs.ToString());
            return true;
        }

        public static bool operator !=(MonitorNativeReturnResult left, MonitorNativeReturnResult right)
        {
            return !(left == right);
        }

        public static bool operator ==(MonitorNativeReturnResult left, MonitorNativeReturnResult right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds each member's hash into the running value by multiplying by a fixed constant
            // and adding, wrapping on overflow in the default unchecked context; because Equals
            // compares the same five members, equal results always hash alike.
            return (((((EqualityComparer<MonitorNativeReturnOutcome>.Default.GetHashCode(Outcome) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Attempts)) * -1521134295)
            + EqualityComparer<int>.Default.GetHashCode(Postponed)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LastError)) * -1521134295
            + EqualityComparer<long>.Default.GetHashCode(ElapsedMs);
        }

        public override bool Equals(object? obj)
        {
            // Null or a boxed value of any other type is never equal.
            return obj is MonitorNativeReturnResult && Equals((MonitorNativeReturnResult)obj);
        }

        public bool Equals(MonitorNativeReturnResult other)
        {
            return (EqualityComparer<MonitorNativeReturnOutcome>.Default.Equals(Outcome, other.Outcome) && EqualityComparer<int>.Default.Equals(Attempts, other.Attempts)
            && EqualityComparer<int>.Default.Equals(Postponed, other.Postponed)) && EqualityComparer<string>.Default.Equals(LastError, other.LastError)
            && EqualityComparer<long>.Default.Equals(ElapsedMs, other.ElapsedMs);
        }

        public void Deconstruct(out MonitorNativeReturnOutcome Outcome, out int Attempts, out int Postponed, out string LastError, out long ElapsedMs)
        {
            Outcome = this.Outcome;
            Attempts = this.Attempts;
            Postponed = this.Postponed;
            LastError = this.LastError;
            ElapsedMs = this.ElapsedMs;
        }
    }

    public static class MonitorNativeReturnLoop
    {
        /// <summary>
        /// maxAttempts counts calls to TryReturn; a value of zero or less skips the loop and
        /// returns GaveUp with no attempts.
        /// </summary>
        public static MonitorNativeReturnResult Run(IMonitorNativeReturnHost host, int maxAttempts = int.MaxValue)
        {
            int attempts = 0;
            int postponed = 0;
            string lastError = "";
            // The local function reads the captured counters when it is called, so each return
            // reports their values at that moment.
            MonitorNativeReturnResult UpdateVar(MonitorNativeReturnOutcome o) => new MonitorNativeReturnResult(o, attempts, postponed, lastError, host.ElapsedMs);
            // A false result from the cancellable sleep is treated as cancellation on every path
            // below.
            bool SleepUntil(int ms) => MonitorRecoveryLoop.SleepCancellable(() => host.IsCancelled, host.Sleep, ms);


            while (attempts < maxAttempts)
            {
                // The delay is keyed by completed attempts, so the first wait uses
                // ReturnDelayMs(0).
                int delay = MonitorNativeReturnPolicy.ReturnDelayMs(attempts);
                host.OnWaiting(new MonitorNativeReturnProgress(attempts, delay, lastError, host.ElapsedMs));
                if (SleepUntil(delay) is false) { return UpdateVar(MonitorNativeReturnOutcome.Cancelled);  }

                // Each unsafe check adds one to Postponed, keeps the host's reason as LastError
                // and waits 5000 ms before asking again; postponements never use up attempts.
                while (host.IsSafeMoment(out var reason) is false)
                {
                    postponed++;
                    lastError = reason;
                    if (SleepUntil(5000) is false) { return UpdateVar(MonitorNativeReturnOutcome.Cancelled); }
                }
                // Checked after the safe-moment wait, so permission withdrawn during postponement
                // ends the loop as NotAllowed before any TryReturn call.
                if (host.CanTryNative(out var stopReason) is false)
                {
                    lastError = stopReason;
                    return UpdateVar(MonitorNativeReturnOutcome.NotAllowed);
                }

                // Counted before the call, so the reported Attempts includes the attempt that
                // decided the outcome: success on the second try reports Attempts = 2.
                attempts++;
                switch (host.TryReturn(out var error))
                {
                    case MonitorNativeReturnAttempt.Returned:
                        lastError = "";
                        return UpdateVar(MonitorNativeReturnOutcome.Returned);
                    case MonitorNativeReturnAttempt.Lost:
                        lastError = error;
                        return UpdateVar(MonitorNativeReturnOutcome.Lost);
                    // A skipped attempt ends the loop and is reported as Cancelled, keeping the
                    // host's error text.
                    case MonitorNativeReturnAttempt.Skipped:
                        lastError = error;
                        return UpdateVar(MonitorNativeReturnOutcome.Cancelled);
                    // Any other attempt value keeps the error and retries; with maxAttempts = 3
                    // and three such results the loop exits as GaveUp with Attempts = 3 and the
                    // third error.
                    default:
                        lastError = error;
                        break;
                }
            }
            return UpdateVar(MonitorNativeReturnOutcome.GaveUp);
        }
    }
}
