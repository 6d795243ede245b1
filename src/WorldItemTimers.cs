/*
 * Builds countdown and count-up timers on the shared timer state. The countdown adds a duration, a
 * completion sound and emote, and a completion sequence. Complete stops the timer at full duration
 * and bumps the sequence, which travels in runtime EventSequence alongside the base running, start
 * and elapsed fields.
 */
using System;

namespace PribeZa;

internal sealed class WorldCountdownItemState : WorldTimerItemState
{
    public int StartSeconds { get; set; } = 300;
    public WorldCountdownCompletionSound CompletionSound { get; set; } =
        WorldCountdownCompletionSound.Explosion;
    public string CompletionEmote { get; set; } = "bomb";
    public int CompletionSequence { get; private set; }
    public override WorldItemKind Kind => WorldItemKind.CountdownTimer;

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = TimerConfiguration();
        c.Duration = StartSeconds;
        c.CountdownSound = WorldCountdownCompletionEffects.SoundStorage(CompletionSound);
        c.CountdownEmote = CompletionEmote;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyTimerConfiguration(c);
        // A missing Duration keeps the current value, and the result is clamped to 1..359999
        // seconds.
        StartSeconds = Math.Clamp(c.Duration ?? StartSeconds, 1, 359999);
        CompletionSound = WorldCountdownCompletionEffects.ParseSound(c.CountdownSound, CompletionSound);
        CompletionEmote = WorldCountdownCompletionEffects.ParseEmote(c.CountdownEmote, CompletionEmote);
    }

    public override WorldItemRuntimeState CreateRuntimeState()
    {
        var runtime = base.CreateRuntimeState();
        runtime.EventSequence = CompletionSequence;
        return runtime;
    }

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        base.ApplyRuntimeState(runtime);
        // A negative incoming sequence becomes 0.
        CompletionSequence = Math.Max(0, runtime.EventSequence ?? CompletionSequence);
    }

    public void Complete()
    {
        IsRunning = false;
        StartedAtUnixMs = 0;
        // Elapsed is set to the full duration in milliseconds, so 300 s gives 300000.
        ElapsedBeforeStartMs = (long)StartSeconds * 1000;
        // Wraps from int.MaxValue to 1, skipping 0, so the sequence never returns to its starting
        // value.
        CompletionSequence = CompletionSequence == int.MaxValue ? 1 : CompletionSequence + 1;
    }
}

internal sealed class WorldCountupItemState : WorldTimerItemState
{
    public override WorldItemKind Kind => WorldItemKind.CountupTimer;
    public override WorldItemConfiguration CreateConfiguration() => TimerConfiguration();
    public override void ApplyConfiguration(WorldItemConfiguration c) => ApplyTimerConfiguration(c);
}
