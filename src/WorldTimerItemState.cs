/*
 * Models a timer as a running flag, the Unix-ms moment it last started, and the elapsed time built
 * up before that start. The current elapsed time is the built-up time plus now minus start while
 * running. Start, Pause, Reset and Complete keep StartedAtUnixMs at 0 whenever the timer is
 * stopped. Callers supply the current Unix milliseconds, and the three fields round-trip through
 * runtime state.
 */
using System;

namespace PribeZa;

internal abstract class WorldTimerItemState : WorldFontItemState
{
    public WorldColor BackgroundColor { get; set; } = new(200, 16, 19, 26);
    public bool IsRunning { get; set; }
    public long StartedAtUnixMs { get; set; }
    public long ElapsedBeforeStartMs { get; set; }
    public WorldTimerFormat Format { get; set; }
    public override bool AllowsFreeResize => true;

    /// <summary>
    /// Both timer kinds use the font recommended for CountdownTimer.
    /// </summary>
    protected WorldTimerItemState() => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.CountdownTimer);

    protected WorldItemConfiguration TimerConfiguration() =>
        WithFontAppearance(new WorldItemConfiguration
        {
            Background = WorldItemSerializer.ColorText(BackgroundColor),
            TimeFormat = WorldItemRules.TimerFormatStorage(Format),
        });

    protected void ApplyTimerConfiguration(WorldItemConfiguration c)
    {
        Format = WorldItemRules.TimerFormat(c.TimeFormat, Format);
        BackgroundColor = WorldItemSerializer.ParseColor(c.Background) ?? BackgroundColor;
        ApplyFontAppearance(c);
    }

    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Running = IsRunning,
        Started = StartedAtUnixMs,
        Elapsed = ElapsedBeforeStartMs,
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        IsRunning = runtime.Running ?? IsRunning;
        // Negative start and elapsed values from runtime state are raised to 0.
        StartedAtUnixMs = Math.Max(0, runtime.Started ?? StartedAtUnixMs);
        ElapsedBeforeStartMs = Math.Max(0, runtime.Elapsed ?? ElapsedBeforeStartMs);
    }

    /// <summary>
    /// For example, Elapsed 5000, Started 1000 and now 4000 give 8000. A start of 0 adds nothing
    /// even while running. A clock behind the start gives at least 0.
    /// </summary>
    public long ElapsedMs(long unixNowMs) => Math.Max(
        0,
        ElapsedBeforeStartMs + (IsRunning && StartedAtUnixMs > 0 ? unixNowMs - StartedAtUnixMs : 0));

    public void Start(long unixNowMs)
    {
        // Does nothing if already running. Elapsed time is kept, so this resumes rather than
        // restarts.
        if (IsRunning) return;
        IsRunning = true;
        StartedAtUnixMs = unixNowMs;
    }

    public void Pause(long unixNowMs)
    {
        if (!IsRunning) return;
        // The running span is folded into the built-up time before the start stamp is cleared.
        // Reversing these steps would lose it.
        ElapsedBeforeStartMs = ElapsedMs(unixNowMs);
        IsRunning = false;
        StartedAtUnixMs = 0;
    }

    public void Reset()
    {
        IsRunning = false;
        StartedAtUnixMs = 0;
        ElapsedBeforeStartMs = 0;
    }

    public void SetElapsed(long elapsedMs, long unixNowMs)
    {
        ElapsedBeforeStartMs = Math.Max(0, elapsedMs);
        // While running, the start is reset to now so the new elapsed value counts from this
        // moment.
        if (IsRunning) StartedAtUnixMs = unixNowMs;
    }

    /// <summary>
    /// A double click advances timer state: running -> paused, paused with
    /// elapsed -> reset, otherwise -> running.
    /// </summary>
    public void AdvanceFromDoubleClick(long unixNowMs)
    {
        if (IsRunning) Pause(unixNowMs);
        else if (ElapsedBeforeStartMs > 0) Reset();
        else Start(unixNowMs);
    }
}
