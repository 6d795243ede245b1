using System;

namespace PribeZa;

/// <summary>
/// The procedural part of one frame's pose, in degrees (Blink 0..1, body moves in body heights).
/// WorldVrmInstance lays it on the bones before clips and hands.
/// </summary>
internal struct WorldVrmMotionFrame
{
    public float ShoulderRaise, ChestPitch, ChestYaw, SpineRoll, HipsRoll, LeftKnee, RightKnee;
    public float NeckYaw, NeckPitch, HeadYaw, HeadPitch, HeadRoll;
    public float EyeYaw, EyePitch, Blink;
    public float BodyYaw, BodyPitch, BodyMoveX, BodyMoveY;
}

/// <summary>
/// The lively idle under everything else: breathing, a slow weight shift from foot to foot,
/// blinking, the head and eyes following the look target, now and then a quirk (a nod, a head
/// tilt, a glance aside), and the body leaning after the look as AvatarBodyFollow allows.
/// Its random choices come from the seed; a member's own choices are published (Shown*) and
/// played back on the others' side through Follow.
/// </summary>
internal sealed class WorldVrmMotion
{
    internal enum IdleQuirk : byte { None, Nod, Tilt, Glance }

    private const double BreathSeconds = 4.2;
    private const double QuirkSeconds = 1.6;
    private const double BlinkSeconds = 0.15;

    private readonly Random random;
    private double lastTime = double.NaN;
    private double nextBlink, nextQuirk, nextShift;
    private float weight, bodyYaw, bodyPitch;

    public WorldVrmMotion(int seed)
    {
        random = new Random(seed);
    }

    /// <summary>How far the style lets the head tilt (1 plain).</summary>
    public float HeadTiltScale { get; set; } = 1f;

    /// <summary>Another member's lively state to play instead of this side's own rolls.</summary>
    public WorldVrmLivelyFollow? Follow { get; set; }

    public IdleQuirk ShownQuirk { get; private set; }
    public double ShownQuirkSince { get; private set; }
    public bool ShownGlanceLeft { get; private set; }
    /// <summary>The weight shift being eased to, -1 (left foot) .. 1 (right foot).</summary>
    public float ShownWeightTarget { get; private set; }
    public double ShownBlinkSince { get; private set; } = double.NegativeInfinity;

    /// <summary>The frame the last Update returned.</summary>
    public WorldVrmMotionFrame Frame { get; private set; }

    /// <summary>A pause in the avatar's speech: a quirk (a nod or a glance) may come right after it.</summary>
    public void NoteSpeechPause(double now)
    {
        if (Follow == null && ShownQuirk == IdleQuirk.None) nextQuirk = Math.Min(nextQuirk, now + 0.3);
    }

    public WorldVrmMotionFrame Update(double time, float lookYaw, float lookPitch, bool talking, bool busy, float amount,
        float yawScale, float pitchScale, AvatarBodyFollow bodyFollow)
    {
        float dt = double.IsNaN(lastTime) ? 0f : (float)Math.Clamp(time - lastTime, 0, 0.25);
        if (double.IsNaN(lastTime) || time < lastTime)
        {
            nextBlink = time + 1 + random.NextDouble() * 3;
            nextQuirk = time + 4 + random.NextDouble() * 6;
            nextShift = time + 3 + random.NextDouble() * 4;
        }
        lastTime = time;
        amount = Math.Clamp(amount, 0f, 1f);

        if (Follow is { } follow)
        {
            ShownQuirk = follow.Quirk;
            ShownQuirkSince = follow.QuirkStart;
            ShownGlanceLeft = follow.GlanceLeft;
            ShownWeightTarget = follow.WeightTarget;
            if (!follow.LocalBlink && double.IsFinite(follow.BlinkStart)) ShownBlinkSince = follow.BlinkStart;
            else RollBlink(time);
        }
        else
        {
            RollBlink(time);
            if (time >= nextShift)
            {
                ShownWeightTarget = (float)(random.NextDouble() * 2 - 1);
                nextShift = time + 3 + random.NextDouble() * 5;
            }
            // A quirk waits while the avatar talks or is busy, and never starts on top of another.
            if (ShownQuirk != IdleQuirk.None && time - ShownQuirkSince >= QuirkSeconds) ShownQuirk = IdleQuirk.None;
            if (ShownQuirk == IdleQuirk.None && time >= nextQuirk)
            {
                if (!talking && !busy)
                {
                    ShownQuirk = (IdleQuirk)random.Next(1, 4);
                    ShownQuirkSince = time;
                    ShownGlanceLeft = random.Next(2) == 0;
                }
                nextQuirk = time + 5 + random.NextDouble() * 8;
            }
        }

        var f = new WorldVrmMotionFrame();
        float breath = (float)Math.Sin(time * Math.Tau / BreathSeconds);
        f.ShoulderRaise = 1.2f * breath * amount;
        f.ChestPitch = 1.5f * breath * amount;
        weight += (ShownWeightTarget - weight) * (1f - MathF.Exp(-dt / 0.8f));
        f.HipsRoll = 3f * weight * amount;
        f.SpineRoll = -1.5f * weight * amount;
        f.LeftKnee = MathF.Max(0f, weight) * 6f * amount;
        f.RightKnee = MathF.Max(0f, -weight) * 6f * amount;

        // Head, neck and eyes share the look: the eyes take the first part, the head most of it.
        float yaw = lookYaw * yawScale, pitch = lookPitch * pitchScale;
        f.EyeYaw = yaw * 0.2f;
        f.EyePitch = pitch * 0.2f;
        f.NeckYaw = yaw * 0.3f;
        f.HeadYaw = yaw * 0.5f;
        f.NeckPitch = pitch * 0.3f;
        f.HeadPitch = pitch * 0.5f;
        f.ChestYaw = yaw * 0.1f;
        f.HeadRoll = 1.5f * (float)Math.Sin(time * Math.Tau / 7.3) * amount * HeadTiltScale;

        double since = time - ShownQuirkSince;
        if (ShownQuirk != IdleQuirk.None && since >= 0 && since < QuirkSeconds)
        {
            float k = MathF.Sin((float)(since / QuirkSeconds) * MathF.PI) * amount;
            switch (ShownQuirk)
            {
                case IdleQuirk.Nod: f.HeadPitch += 10f * MathF.Sin((float)(since / QuirkSeconds) * MathF.Tau) * k; break;
                case IdleQuirk.Tilt: f.HeadRoll += (ShownGlanceLeft ? 9f : -9f) * k * HeadTiltScale; break;
                case IdleQuirk.Glance:
                    f.HeadYaw += (ShownGlanceLeft ? 14f : -14f) * k;
                    f.EyeYaw += (ShownGlanceLeft ? 8f : -8f) * k;
                    break;
            }
        }

        double blinkAge = time - ShownBlinkSince;
        f.Blink = blinkAge >= 0 && blinkAge < BlinkSeconds * 2
            ? 1f - (float)Math.Abs(blinkAge / BlinkSeconds - 1) : 0f;

        // The body follows the look as far as AvatarBodyFollow lets it, at its response rate.
        float maxAngle = bodyFollow.AngleMax;
        float rate = bodyFollow.AngleResponse / (float)AvatarBodyFollow.MaxResponse;
        float follow1 = rate >= 1f ? 1f : 1f - MathF.Exp(-dt * rate * 10f);
        bodyYaw += (Math.Clamp(yaw * 0.3f, -maxAngle, maxAngle) - bodyYaw) * follow1;
        bodyPitch += (Math.Clamp(pitch * 0.2f, -maxAngle, maxAngle) - bodyPitch) * follow1;
        f.BodyYaw = bodyYaw;
        f.BodyPitch = bodyPitch;
        Frame = f;
        return f;
    }

    private void RollBlink(double time)
    {
        if (time < nextBlink) return;
        ShownBlinkSince = time;
        nextBlink = time + 2 + random.NextDouble() * 4;
    }
}
