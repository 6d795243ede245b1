/*
 * Holds UI rules: a detail level clamped to 0..2 decides which cards show, a nine-step wizard maps
 * onto three named stages, and milliseconds convert to audio frames. UiNoPumpWait installs a
 * per-thread no-pump synchronization context for the span of a Scope and keeps process-wide wait
 * statistics, which TryTakeReport turns into an at-most-every-10-seconds report.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

internal static class UiExperiencePolicy
{
    public static readonly string[] WizardStageNames = ["はじめる", "機器と音の確認", "細かい調整"];
    /// <summary>
    /// Out-of-range values clamp, so -1 acts as 0 and 5 as 2.
    /// </summary>
    public static int NormalizeDetail(int value) => Math.Clamp(value, 0, 2);

    public static string DetailName(int value) => NormalizeDetail(value) switch
    {
        0 => "かんたん",
        1 => "標準",
        _ => "詳細"
    };

    public static bool ShowEffects(int detail) => NormalizeDetail(detail) >= 1;
    /// <summary>
    /// Returns true at every detail level.
    /// </summary>
    public static bool ShowMicFx(int detail) => true;
    public static bool ShowTechnical(int detail) => NormalizeDetail(detail) == 2;
    /// <summary>
    /// The broadcast card also shows at level 0 whenever broadcasting is enabled.
    /// </summary>
    public static bool ShowBroadcastCard(int detail, bool broadcastEnabled) => ShowEffects(detail) || broadcastEnabled;
    public static bool ShowSendCard(int detail) => ShowEffects(detail);
    /// <summary>
    /// Steps run from 1 to 9 and stop at the ends: Next(9) is 9, and Previous(1) and Previous(0)
    /// are both 1.
    /// </summary>
    public static int NextWizardStep(int step) => Math.Clamp(step + 1, 1, 9);
    public static int PreviousWizardStep(int step) => Math.Clamp(step - 1, 1, 9);
    public static string WizardProgress(int step) => $"ステップ {Math.Clamp(step, 1, 9)} / 9";

    /// <summary>
    /// Steps 1–2 give stage 0, 3–5 stage 1 and 6–9 stage 2, matching the three WizardStageNames
    /// entries; step 12 clamps to 9 and gives 2.
    /// </summary>
    public static int WizardStageOf(int step) => Math.Clamp(step, 1, 9) switch
    {
        <= 2 => 0,
        <= 5 => 1,
        _ => 2
    };

    public static int FramesFromMs(double ms, int sampleRate)
    {
        if (!double.IsFinite(ms)) return 0;
        // 10 ms at 48000 Hz gives 480 frames; sample rates below 1 act as 1. Math.Round rounds
        // halves to even, so 2.5 frames becomes 2.
        var frames = Math.Round(ms * Math.Max(1, sampleRate) / 1000);
        // NaN or infinite input has already returned 0; negative results clamp to 0 and anything
        // above 192000 frames clamps there.
        return (int)Math.Clamp(frames, 0, 192000);
    }
}

/// Installs a synchronization context whose Wait does not pump, and records
/// how many waits happened and the longest one.
internal static class UiNoPumpWait
{
    /// <summary>
    /// Changed only through Interlocked in RecordWait; MaxWaitTicks is in Stopwatch ticks and is
    /// never reset.
    /// </summary>
    public static long WaitCount;
    public static long MaxWaitTicks;
    private static long reportedWaitCount;
    private static long lastReportAt;
    [ThreadStatic] private static NoPumpSynchronizationContext? cached;
    /// <summary>
    /// Cached per thread, since a thread's apartment is looked up once.
    /// </summary>
    [ThreadStatic] private static byte apartment; // 0 unknown, 1 STA, 2 other

    public static Scope Enter()
    {
        var previous = SynchronizationContext.Current;
        // A nested Enter on a thread already under the no-pump context returns a default Scope
        // whose Dispose does nothing, so only the outermost Scope restores the context.
        if (previous is NoPumpSynchronizationContext) return default;
        // One cached context per thread, rebuilt only when the outer context changes.
        var context = cached;
        if (context is null || !ReferenceEquals(context.Inner, previous))
            cached = context = new NoPumpSynchronizationContext(previous);
        SynchronizationContext.SetSynchronizationContext(context);
        return new Scope(previous);
    }

    public static Scope EnterIfSta()
    {
        if (!IsStaThread()) return default;
        return Enter();
    }

    private static bool IsStaThread()
    {
        var state = apartment;
        if (state == 0)
        {
            state = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? (byte)1 : (byte)2;
            apartment = state;
        }
        return state == 1;
    }

    public static bool TryTakeReport(out string report)
    {
        report = "";
        var current = Interlocked.Read(ref WaitCount);
        var reported = Interlocked.Read(ref reportedWaitCount);
        // No new waits since the last report means nothing to report.
        if (current == reported) return false;
        // Report at most once every 10 seconds.
        var now = Environment.TickCount64;
        // A zero lastReportAt means no report yet, so the first one is not delayed.
        if (lastReportAt != 0 && now - lastReportAt < 10000) return false;
        lastReportAt = now;
        Interlocked.Exchange(ref reportedWaitCount, current);
        // Example: 30000 ticks at a Stopwatch frequency of 10000000 gives 3.0 ms.
        var maxMs = Interlocked.Read(ref MaxWaitTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        report = $"count={current} (+{current - reported}) maxMs={maxMs:0.0}";
        return true;
    }

    internal static void RecordWait(long elapsedTicks)
    {
        Interlocked.Increment(ref WaitCount);
        // Raises the maximum only when this wait is longer, retrying if another thread changed it
        // between the read and the exchange.
        for (;;)
        {
            var observed = Interlocked.Read(ref MaxWaitTicks);
            if (elapsedTicks <= observed) break;
            if (Interlocked.CompareExchange(ref MaxWaitTicks, elapsedTicks, observed) == observed) break;
        }
    }

    public readonly struct Scope : IDisposable
    {
        private readonly SynchronizationContext? previous;
        private readonly bool active;

        internal Scope(SynchronizationContext? previous)
        {
            this.previous = previous;
            active = true;
        }

        public void Dispose()
        {
            // Restores the context saved by Enter; a default Scope has active false and leaves the
            // current context alone.
            if (active) SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
