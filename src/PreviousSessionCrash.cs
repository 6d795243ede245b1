using System.Text;

namespace PribeZa;

/// <summary>
/// How the previous session ended, judged once at start from the flight record and crash.log:
/// "clean", "crash" (a managed crash was written to crash.log), "abnormal" (it stopped without a
/// clean exit and without a crash record: a native crash, a kill, a power loss), or "none" (no
/// flight record, e.g. the first start). An abnormal end is written to crash.log as a recovered
/// report, so the crash upload notice offers it on this start.
/// </summary>
internal static class PreviousSessionCrash
{
    private static readonly TaskCompletionSource<string> outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static readonly TaskCompletionSource<PrevCrashRow?> details = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static Task<string> Outcome => outcome.Task;
    public static Task<PrevCrashRow?> Details => details.Task;

    public static void Start(CrashFlightRecorder.PreviousSession? previous, bool flightRecordExisted)
    {
        Task.Run(() =>
        {
            string result = "none";
            PrevCrashRow? row = null;
            try { result = Judge(previous, flightRecordExisted, out row); }
            catch (Exception ex) { AppLog.Warn("Crash", "previous session check failed", ex); }
            details.TrySetResult(row);
            outcome.TrySetResult(result);
        });
    }

    /// <summary>Waits for the judgement, at most <paramref name="timeout"/>.</summary>
    public static async Task WaitAsync(TimeSpan timeout)
    {
        try { await Outcome.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    internal static string Judge(CrashFlightRecorder.PreviousSession? previous, bool flightRecordExisted, out PrevCrashRow? row)
    {
        row = null;
        if (!flightRecordExisted) return "none";
        if (previous == null) return "clean";

        var last = previous.LastActivityUtc;
        double uptimeSec = (last - previous.StartedUtc).TotalSeconds;
        double stageAgoMs = previous.StageUtc > DateTime.MinValue ? (last - previous.StageUtc).TotalMilliseconds : -1;
        bool crashLogged = File.Exists(CrashReport.LogPath)
            && File.GetLastWriteTimeUtc(CrashReport.LogPath) >= previous.StartedUtc;
        if (crashLogged)
        {
            var entry = CrashReport.TryGetLatestEntry();
            row = PrevCrashRow.Build(null, null, entry?.Type, previous.Stage.ToString(), previous.AppVersion,
                uptimeSec, stageAgoMs, entry?.Message, entry?.Stack);
            return "crash";
        }

        var body = new StringBuilder();
        body.AppendLine($"Previous session (pid {previous.ProcessId}, ver {previous.AppVersion}) ended without a clean exit.");
        body.AppendLine($"Started {previous.StartedUtc:O}, last activity {last:O}, stage {previous.Stage} ({previous.StageIndex}/{previous.StageKind}), no-pump waits {previous.NoPumpWaits}.");
        foreach (var (utc, threadId, text) in previous.Events)
            body.AppendLine($"{utc:HH:mm:ss.fff} [{threadId}] {text}");
        CrashReport.WriteRecovered(last.ToLocalTime(), "FlightRecorder", "AbnormalExit", body.ToString());
        row = PrevCrashRow.Build(null, null, "AbnormalExit", previous.Stage.ToString(), previous.AppVersion, uptimeSec, stageAgoMs);
        return "abnormal";
    }
}
