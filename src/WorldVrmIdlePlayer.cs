using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Plays one avatar's idle: a stance held for a while and eased into the next one, and now and
/// then a fidget played once over it. Auto draws from every stance, Selected from the member's
/// set, any other pose holds that stance. Another member's idle is played from what they
/// published (Follow) so both sides show the same stance and fidget.
/// </summary>
internal sealed class WorldVrmIdlePlayer
{
    private const double BlendSeconds = 1.2;
    private const double FidgetFadeSeconds = 0.4;

    private readonly Random random;
    private double nextStanceAt = double.NaN, nextFidgetAt;
    private WorldVrmIdlePose requested = WorldVrmIdlePose.Auto;
    private uint requestedSet;

    public WorldVrmIdlePlayer(int seed)
    {
        random = new Random(seed);
    }

    /// <summary>The stance eased away from, and the one eased to (null: the plain stance).</summary>
    public WorldVrmClip? Previous { get; private set; }
    public WorldVrmClip? Current { get; private set; }
    /// <summary>0 at Previous, 1 at Current.</summary>
    public float Blend { get; private set; } = 1f;

    public WorldVrmClip? Fidget { get; private set; }
    public float FidgetTime { get; private set; }
    public float FidgetWeight { get; private set; }

    public WorldVrmIdlePose ShownPose { get; private set; } = WorldVrmIdlePose.Classic;
    public double ShownPoseSince { get; private set; }
    /// <summary>Index into WorldVrmIdlePoses.Fidgets, or -1.</summary>
    public int ShownFidget { get; private set; } = -1;
    public double ShownFidgetSince { get; private set; }

    /// <summary>Anything of the idle is on the body.</summary>
    public bool Active => Current != null || (Previous != null && Blend < 1f) || FidgetWeight > 0f;

    public void Update(double time, WorldVrmIdlePose pose, bool busy, uint idleSet, WorldVrmMotionStyle style)
    {
        uint set = WorldVrmIdlePoses.NormalizeSet(idleSet);
        bool changed = pose != requested || set != requestedSet;
        requested = pose;
        requestedSet = set;
        if (double.IsNaN(nextStanceAt) || changed || time >= nextStanceAt || time < ShownPoseSince)
        {
            var next = WorldVrmIdlePoses.IsShownPose(pose) ? pose : Pick(pose == WorldVrmIdlePose.Auto ? WorldVrmIdlePoses.DefaultSet : set);
            if (next != ShownPose || double.IsNaN(nextStanceAt)) Show(next, time);
            nextStanceAt = time + 20 + random.NextDouble() * 20;
            nextFidgetAt = Math.Max(nextFidgetAt, time + 6 + random.NextDouble() * 8);
        }
        // A fidget starts only while nothing else moves the body, from the fidgets in the set.
        if (ShownFidget < 0 && !busy && time >= nextFidgetAt)
        {
            var allowed = new List<int>();
            for (int i = 0; i < WorldVrmIdlePoses.Fidgets.Length; i++)
                if ((set & WorldVrmIdlePoses.FidgetBit(i)) != 0) allowed.Add(i);
            if (allowed.Count > 0)
            {
                ShownFidget = allowed[random.Next(allowed.Count)];
                ShownFidgetSince = time;
            }
            nextFidgetAt = time + 12 + random.NextDouble() * 18;
        }
        Advance(time, busy);
    }

    /// <summary>Plays another member's published stance and fidget.</summary>
    public void Follow(double time, in WorldVrmIdleFollow follow)
    {
        if (follow.Pose != ShownPose || Math.Abs(follow.PoseStart - ShownPoseSince) > 0.5) Show(follow.Pose, follow.PoseStart);
        bool valid = (uint)follow.Fidget < (uint)WorldVrmIdlePoses.Fidgets.Length;
        ShownFidget = valid ? follow.Fidget : -1;
        ShownFidgetSince = valid ? follow.FidgetStart : 0;
        Advance(time, false);
    }

    private WorldVrmIdlePose Pick(uint set)
    {
        var allowed = new List<WorldVrmIdlePose>();
        foreach (var pose in WorldVrmIdlePoses.SelectablePoses)
            if ((set & WorldVrmIdlePoses.PoseBit(pose)) != 0) allowed.Add(pose);
        return allowed.Count == 0 ? WorldVrmIdlePose.Classic : allowed[random.Next(allowed.Count)];
    }

    private void Show(WorldVrmIdlePose pose, double since)
    {
        // The stance being eased away from is wherever the blend stands now.
        Previous = Blend >= 0.5f ? Current : Previous;
        Current = WorldVrmIdlePoses.Clip(pose);
        ShownPose = pose;
        ShownPoseSince = since;
    }

    private void Advance(double time, bool busy)
    {
        Blend = (float)Math.Clamp((time - ShownPoseSince) / BlendSeconds, 0, 1);
        Blend = Blend * Blend * (3 - 2 * Blend);
        if (ShownFidget < 0)
        {
            Fidget = null;
            FidgetWeight = 0f;
            return;
        }
        Fidget = WorldVrmIdlePoses.Fidgets[ShownFidget];
        double age = time - ShownFidgetSince;
        if (age < 0 || age >= Fidget.Duration)
        {
            // Done (or not begun on this clock): the fidget leaves the body.
            if (age >= Fidget.Duration) ShownFidget = -1;
            Fidget = null;
            FidgetWeight = 0f;
            return;
        }
        FidgetTime = (float)age;
        double fade = Math.Min(age, Fidget.Duration - age) / FidgetFadeSeconds;
        FidgetWeight = (float)Math.Clamp(fade, 0, 1) * (busy ? 0.5f : 1f);
    }
}
