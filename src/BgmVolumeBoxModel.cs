#nullable enable
using System;

namespace PribeZa;

/// <summary>
/// BGM section: shows for real playback and hides after it is false for a
/// short hold.
/// </summary>
internal struct BgmFollowVolumeSection
{
    public const int HideHoldMs = 1500;

    public bool Shown { get; private set; }

    long falseSince;

    /// <summary>
    /// Separate playback is live only while local playback, a valid BGM output
    /// and an armed monitor route all agree.
    /// </summary>
    public static bool IsSeparatePlaying(bool playingLocal, bool outputValid,
        int monitorSeparate, int monitorSlot) =>
        playingLocal && outputValid && monitorSeparate != 0 && monitorSlot >= 0;

    /// <summary>
    /// A separately captured BGM + other-streams group exists only after the
    /// whole ordered pipeline has been selected.
    /// </summary>
    public static bool IsBroadcastSplit(bool outputValid, int broadcastSupported,
        int broadcastSeparate, int broadcastSlot) =>
        outputValid && broadcastSupported != 0 && broadcastSeparate != 0 && broadcastSlot >= 0;

    public bool Update(bool playing, long now)
    {
        if (playing)
        {
            Shown = true;
            falseSince = 0;
            return true;
        }

        // Hidden sections stay hidden; the hold only delays hiding, never showing.
        if (!Shown) return false;
        // Zero marks "not yet false", so a real time of 0 is stored as 1 to keep the hold timer
        // running.
        if (falseSince == 0) falseSince = now == 0 ? 1 : now;

        // For example, false from 1000 ms hides at 2500 ms; any true call in between restarts the
        // hold.
        if (now - falseSince >= HideHoldMs)
        {
            Shown = false;
            falseSince = 0;
        }
        return Shown;
    }

    public void Reset()
    {
        Shown = false;
        falseSince = 0;
    }

    public readonly long FalseForMs(long now) =>
        Shown && falseSince != 0 ? now - falseSince : 0;
}

/// <summary>
/// Default and one-way migration for the hideable BGM lead. Legacy 50 is the
/// exact old built-in value; users who changed it keep their value.
/// </summary>
internal static class BgmLookaheadDefaults
{
    public const double Current = 20;
    public const double Legacy = 50;

    /// <summary>
    /// Only the exact old default is replaced; 50 becomes 20, while a saved 49 or 60 is kept as it
    /// is.
    /// </summary>
    public static double MigrateSaved(double saved) => saved == Legacy ? Current : saved;
}

/// <summary>
/// BGM section: keep the latest bounded segment history separate from the
/// playback math. The audio engine records on its own thread; the mixer drains
/// into one stage snapshot.
/// </summary>
internal sealed class BgmSegmentSpeedLog
{
    public const int Capacity = 4;
    readonly object gate = new();
    readonly uint[] segStart = new uint[Capacity];
    readonly double[] speed = new double[Capacity];
    int count;

    public void Record(long segStartFrames, double playbackSpeed)
    {
        // Segment starts are truncated to 32 bits to fit the stage fields; starts that differ by a
        // multiple of 2^32 frames share a key.
        uint key = (uint)segStartFrames;
        lock (gate)
        {
            int existing = -1;
            for (int i = 0; i < count; i++)
                if (segStart[i] == key) { existing = i; break; }

            // The newest entry always goes to slot 0. A repeated start moves to the front and
            // keeps its count; otherwise the oldest entry falls off once all four slots are full.
            for (int i = existing >= 0 ? existing : Math.Min(count, Capacity - 1); i > 0; i--)
            {
                segStart[i] = segStart[i - 1];
                speed[i] = speed[i - 1];
            }
            segStart[0] = key;
            speed[0] = playbackSpeed;
            // For example, recording A, B, A leaves A, B with count 2, and A gets the newer speed.
            if (existing < 0 && count < Capacity) count++;
        }
    }

    public void Clear()
    {
        // Old array contents stay in place but are never read once the count is zero.
        lock (gate) count = 0;
    }

    public BgmClickStage ApplyTo(BgmClickStage s)
    {
        lock (gate)
        {
            // Unused slots read as start 0 and speed 1, the same as in Off, so the consumer should
            // rely on SpeedCount.
            return s with
            {
                SpeedCount = count,
                Seg0 = (uint)(count > 0 ? segStart[0] : 0),
                Speed0 = count > 0 ? speed[0] : 1,
                Seg1 = (uint)(count > 1 ? segStart[1] : 0),
                Speed1 = count > 1 ? speed[1] : 1,
                Seg2 = (uint)(count > 2 ? segStart[2] : 0),
                Speed2 = count > 2 ? speed[2] : 1,
                Seg3 = (uint)(count > 3 ? segStart[3] : 0),
                Speed3 = count > 3 ? speed[3] : 1,
            };
        }
    }
}

/// <summary>
/// BGM section: classic click parameters for each transport, with the latest
/// playback-speed segments.
/// </summary>
internal readonly record struct BgmClickStage(
    bool Enabled, int BeatsPerBar, double StartFrame, double FramesPerBeat, float Gain,
    bool ToSend, bool ToBroadcast,
    int SpeedCount, uint Seg0, uint Seg1, uint Seg2, uint Seg3,
    double Speed0, double Speed1, double Speed2, double Speed3, double FallbackSpeed)
{
    public static readonly BgmClickStage Off = new(
        Enabled: false, BeatsPerBar: 4, StartFrame: 0, FramesPerBeat: 0, Gain: 0f,
        ToSend: false, ToBroadcast: false, SpeedCount: 0,
        Seg0: 0, Seg1: 0, Seg2: 0, Seg3: 0,
        Speed0: 1, Speed1: 1, Speed2: 1, Speed3: 1, FallbackSpeed: 1);

    /// <summary>
    /// Any index above 2, including an out-of-range one, maps to the fourth slot.
    /// </summary>
    public uint SpeedSegStart(int i) => i switch { 0 => Seg0, 1 => Seg1, 2 => Seg2, _ => Seg3 };
    public double Speed(int i) => i switch { 0 => Speed0, 1 => Speed1, 2 => Speed2, _ => Speed3 };
}
