using System;
using System.Collections.Generic;

namespace PribeZa;

/// An immutable snapshot of what the native two-way pump needs to know before it may own the rooms
/// the editor mixes into. Disabled is the session toggle (settings UI / env); every other field
/// describes a still-unmigrated consumer of those same rooms, and any of them vetoes the pump.
internal readonly record struct NativePumpInputs(
    bool Disabled, bool NativeMonitorRoute, bool LightActive,
    bool NativeSendActive, bool NativeUdpSendActive,
    int CaptureConsumerMask, bool MicLatencyDialog,
    bool EchoReturnActive, bool TestSignalInjectorActive, bool TestBgmInjectorActive,
    bool BgmPlaying, bool BgmProgramPrepared,
    bool AuxMonitorLaneNeeded, bool AuxSendLaneNeeded,
    bool ManagedWaveformCapture);

/// The pure decision core of <see cref="NativePumpController"/>, kept dependency-free (no engine
/// singletons) so the fail-closed contract can be source-linked by the mode tests the same way the
/// other cores are: every true field of <see cref="NativePumpInputs"/> maps to exactly one reason,
/// and NativeOwns -- i.e. Decide == None -- is true iff nothing would refuse the pump.
internal static class NativePumpModePolicy
{
    /// Fallback screen cadence while the pump owns a UI-visible (repeat-off) source. Not the
    /// pump's speed: the pump renders and sends program as fast as native queues allow; this only
    /// bounds how often the editor redraws that source (§3.3).
    public const int TickMs = 10;

    /// A pump tick whose wake-to-wake period exceeds this (10 ms nominal) counts as a late tick.
    public const int TickLateMs = 30;

    /// <summary>
    /// Every refusal condition ORs in its own flag, so one call reports all blockers at once. The
    /// pump may own the rooms only when the result is None.
    /// </summary>
    public static NativePumpBlockReason Decide(in NativePumpInputs s)
    {
        var r = NativePumpBlockReason.None;
        if (s.Disabled) r |= NativePumpBlockReason.Disabled;
        if (!s.NativeMonitorRoute) r |= NativePumpBlockReason.NotNativeMonitor;
        if (!s.LightActive) r |= NativePumpBlockReason.NotLight;
        // Either the monitor send or the UDP send still being managed is enough to block, and both
        // map to the single ManagedSend flag.
        if (!s.NativeSendActive || !s.NativeUdpSendActive) r |= NativePumpBlockReason.ManagedSend;
        // Any nonzero bit in the mask blocks, whichever consumer it stands for.
        if (s.CaptureConsumerMask != 0) r |= NativePumpBlockReason.CaptureConsumer;
        if (s.MicLatencyDialog) r |= NativePumpBlockReason.MicLatencyScope;
        if (s.EchoReturnActive || s.TestSignalInjectorActive || s.TestBgmInjectorActive)
            r |= NativePumpBlockReason.Injector;
        // BGM blocks only while it plays without a prepared program. Prepared BGM or stopped BGM
        // does not veto.
        if (s.BgmPlaying && !s.BgmProgramPrepared) r |= NativePumpBlockReason.BgmLegacyLane;
        if (s.AuxMonitorLaneNeeded || s.AuxSendLaneNeeded) r |= NativePumpBlockReason.AuxLane;
        if (s.ManagedWaveformCapture) r |= NativePumpBlockReason.ManagedWaveform;
        return r;
    }

    /// The "mixer=ssAudioCore mode=<...>" diagnostics suffix payload: "none" or the reason flag
    /// names joined by commas. Diagnostics only -- never parsed.
    public static string Describe(NativePumpBlockReason r)
    {
        if (r == NativePumpBlockReason.None) return "none";
        var names = new List<string>(4);
        // Flags come out in enum declaration order, so the same set always gives the same string.
        foreach (NativePumpBlockReason f in Enum.GetValues<NativePumpBlockReason>())
            if (f != NativePumpBlockReason.None && (r & f) != 0) names.Add(f.ToString());
        return string.Join(",", names);
    }

    /// LightMixer's unchanged 10 ms peak-hold level decay (§3.4): a new peak is taken as-is; below
    /// it the level falls by 0.85^blocks per tick (blocks = tick period / 10 ms). Kept here, not in
    /// the switch arm, so the cadence can be source-linked by the mode tests.
    public static float DecayLevel(float prev, float peak, double blocks)
    {
        // A rising peak is taken at once with no smoothing. Only falls are decayed.
        if (peak >= prev) return peak;
        // A zero or negative block count leaves the level unchanged instead of jumping.
        if (blocks <= 0) return prev;
        // For example, a 20 ms tick is 2 blocks, giving f = 0.85^2 = 0.7225. With prev 1.0 and
        // peak 0.2 the level becomes 0.2 + 0.8 * 0.7225 = 0.778.
        float f = (float)Math.Pow(0.85, blocks);
        return peak + (prev - peak) * f;
    }
}

/// Tracks how many frames the native consumer has taken since the last rebase, minus the frames
/// already rendered on the managed side.
internal struct NativeProgramConsumptionClock
{
    public readonly bool IsValid => valid;

    public void Rebase(long consumed)
    {
        baseConsumed = consumed;
        managed = 0;
        valid = true;
    }

    public void Invalidate() => valid = false;

    /// Record frames actually rendered since the last rebase, so Due does not count them as
    /// outstanding work.
    public void NoteManaged(long frames)
    {
        if (valid && frames > 0) managed += frames;
    }

    public long Due(long consumed)
    {
        // The first read after Invalidate, or a counter that went backwards (such as a consumer
        // restart), starts a new baseline. It reports nothing due, so a reset never looks like a
        // burst of work.
        if (!valid || consumed < baseConsumed)
        {
            Rebase(consumed);
            return 0;
        }
        // This is clamped at zero, so managed frames rendered ahead of consumption never turn into
        // negative work. Lag keeps the signed value.
        return Math.Max(0, consumed - baseConsumed - managed);
    }

    /// <summary>
    /// Unlike Due, this neither rebases nor clamps. A negative result means managed rendering is
    /// ahead of the consumer.
    /// </summary>
    public readonly long Lag(long consumed) => valid ? consumed - baseConsumed - managed : 0;

    private long baseConsumed;
    private long managed;
    private bool valid;
}
