/*
 * Builds the leg and foot part of a pose: cached per-clip foot-lift tables and their sampling,
 * heel raising for trailing feet, kneeling placement of feet and hips, two-bone leg IK, rest
 * centre-of-mass measurement, and additive or blended bone and hand-aim rotations. Shared per-side
 * state flows through plantAnkle and plantFoot: RaiseTrailingHeels and KneelFeet rewrite them, and
 * KneelHips and PlantLegs read them, so those rewrites only affect legs that are solved
 * afterwards. Every pose write clears chainKnown so later Chain calls recompute world transforms.
 * Bones are addressed through boneNodes, where -1 marks a bone the model lacks.
 */
using System;
using System.Numerics;
using System.Text;

namespace PribeZa;

sealed partial class WorldVrmInstance : IDisposable
{
    /// <summary>
    /// Builds, once per clip and side (0 left, 1 right), a 100 Hz table of foot lift in 0..1. Each
    /// frame takes the maximum of its own lift and the lift up to 20 frames (0.2 s) ahead and
    /// behind, with linear falloff: a neighbour 5 frames away counts at 1 - 5/20 = 0.75. The result
    /// is then averaged over 7 frames. peak is the highest raw foot Y over the same sample times.
    /// For a 1.5 s clip this gives ceil(150) + 1 = 151 entries.
    /// </summary>
    static float[] BalanceTable(WorldVrmClip clip, int side, out float peak)
    {
        // Table and peak caches are keyed by clip and hold two slots each; both slots for a side
        // are filled together below, so a cached table always has its peak stored.
        var caches = balanceTables.GetValue(clip, _ => new float[2][]);
        var peaks = balancePeaks.GetValue(clip, _ => new float[2]);
        peak = peaks[side];
        if (caches[side] is { } cached) return cached;
        var track = side == 0 ? clip.FootLeft : clip.FootRight;
        // Foot height goes through LiftAmount, so only the first 0.08 units of rise count. Times
        // outside the clip are handed to the sampler unchanged.
        float Lift(float y) => LiftAmount(WorldVrmClipSampler.Sample(track, y, clip.Loop, clip.Duration).Y);
        const int span = 20;
        const int reach = 20;
        const int smooth = 3;
        // At least two entries, so SampleBalance always has a pair to interpolate between.
        var samples = new float[Math.Max(2, (int)MathF.Ceiling(clip.Duration * 100f) + 1)];
        for (var f = 0; f < samples.Length; f++)
        {
            var t = f / 100f;
            var lift = Lift(t);
            for (var d = 1; d <= span; d++)
                lift = MathF.Max(lift, (1f - (float)d / span) * Lift(t + d / 100f));
            for (var d = 1; d <= reach; d++)
                lift = MathF.Max(lift, (1f - (float)d / reach) * Lift(t - d / 100f));
            samples[f] = lift;
        }
        // For looping clips the smoothing window wraps over one period, so the seam is averaged
        // across both ends. With 1.5 s, wrap is 150 and index -1 maps to 149. Clips that do not
        // loop clamp to their first and last entries instead.
        var wrap = clip.Loop ? Math.Max(1, (int)MathF.Round(clip.Duration * 100f)) : 0;
        var table = new float[samples.Length];
        for (var f = 0; f < samples.Length; f++)
        {
            var sum = 0f;
            for (var d = -smooth; d <= smooth; d++)
            {
                var i = f + d;
                // Adding wrap before the second modulo keeps negative indices positive.
                i = wrap > 0 ? (i % wrap + wrap) % wrap : Math.Clamp(i, 0, samples.Length - 1);
                sum += samples[i];
            }
            table[f] = sum / (2 * smooth + 1);
        }
        // Peak uses raw foot height, not the lift curve.
        float level = 0f;
        for (var f = 0; f < samples.Length; f++)
            level = MathF.Max(level, WorldVrmClipSampler.Sample(track, f / 100f, clip.Loop, clip.Duration).Y);
        peaks[side] = peak = level;
        caches[side] = table;
        return table;
    }

    /// <summary>
    /// Reads a BalanceTable at time t by linear interpolation between 100 Hz entries. Loops wrap t
    /// into [0, duration) first. For example, t = 0.237 gives f = 23.7 and returns table[23] + 0.7
    /// × (table[24] - table[23]). Times past the end return the last entry.
    /// </summary>
    static float SampleBalance(float[] table, float t, bool loop, float duration)
    {
        if (loop && duration > 0f)
        {
            t %= duration;
            if (t < 0f) t += duration;
        }
        var f = Math.Clamp(t * 100f, 0f, table.Length - 1);
        var i = (int)f;
        if (i >= table.Length - 1) return table[^1];
        return table[i] + (table[i + 1] - table[i]) * (f - i);
    }

    /// <summary>
    /// Smoothstep of height over 0.08: 0 at or below the ground, 1 from 0.08 up. For example, y =
    /// 0.04 gives t = 0.5 and returns 0.5.
    /// </summary>
    static float LiftAmount(float y)
    {
        var t = Math.Clamp(MathF.Max(y, 0f) / 0.08f, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    internal static Action<float, float, float> BalanceProbeForTest { get; set; }

    internal static bool NoBalanceLeadForTest { get; set; }
    internal static bool NoLiftBalanceForTest { get; set; }

    /// <summary>
    /// Returns the most negative left-foot Z rotation sample, scaled by weight, across the previous
    /// and current idle clips at time 0 and the fidget clip at its own time. The result is never
    /// above 0. Only the LeftFoot track is read.
    /// </summary>
    float IdleFreeHeel()
    {
        if (idle == null) return 0f;
        var heel = 0f;
        void Add(WorldVrmClip clip, float time, float weight)
        {
            if (clip == null || weight <= 0f) return;
            foreach (var track in clip.Body)
            {
                if (track.Bone != WorldVrmBone.LeftFoot) continue;
                heel = MathF.Min(heel, WorldVrmClipSampler.Sample(track.Keys, time, false, clip.Duration).Z * weight);
            }
        }
        Add(idle.Previous, 0f, 1f - idle.Blend);
        Add(idle.Current, 0f, idle.Blend);
        Add(idle.Fidget, idle.FidgetTime, idle.FidgetWeight);
        return heel;
    }

    /// <summary>
    /// Takes the larger of the groove bounce and the overlay clip's bounce curve; the clip's share
    /// is eased in by Smooth01 of its weight.
    /// </summary>
    float ClipBounce(WorldVrmMotionOverlay overlay, float clipWeight)
    {
        var bounce = poseGrooveBounce;
        if (clipWeight > 0f && overlay.Clip is { Bounce.Length: > 0 } gc)
            bounce = MathF.Max(bounce, WorldVrmClipSampler.Sample(gc.Bounce, overlay.ClipTime, gc.Loop, gc.Duration) * Smooth01(clipWeight));
        return bounce;
    }

    /// <summary>
    /// Steps a critically damped spring (natural frequency 30 rad/s) toward target, using the exact
    /// closed-form step, and never lets it go below 0. The poseTimeSeconds stamp makes a second
    /// call in the same pose time return the stored value without stepping again. For example, x =
    /// 0.2 above target, v = 0, dt = 1/60 gives e = 0.6065, a new offset of (0.2 + 0.1) × 0.6065 =
    /// 0.182, and a speed of -1.82.
    /// </summary>
    float RaiseHeelSmooth(int side, float target)
    {
        if (walkHeelExtraTime[side] == poseTimeSeconds) return walkHeelExtra[side];
        walkHeelExtraTime[side] = poseTimeSeconds;
        // With no time step the value can only rise to target, never fall.
        if (walkDt <= 0f) return walkHeelExtra[side] = MathF.Max(walkHeelExtra[side], target);
        const float wn = 30f;
        var x = walkHeelExtra[side] - target;
        var v = walkHeelExtraSpeed[side];
        var e = MathF.Exp(-wn * walkDt);
        walkHeelExtra[side] = MathF.Max(0f, target + (x + (v + wn * x) * walkDt) * e);
        walkHeelExtraSpeed[side] = (v - (v + wn * x) * wn * walkDt) * e;
        return walkHeelExtra[side];
    }

    /// <summary>
    /// Lifts the heel of each trailing foot by pivoting foot and ankle about the toe. The pivot
    /// angle is the smallest one that brings the ankle back within the slightly shortened leg reach
    /// of the hip, scaled by the trailing amount and smoothed per side.
    /// </summary>
    void RaiseTrailingHeels()
    {
        for (var i = 0; i < 2; i++)
        {
            var amount = walkTrailing[i] * walkFeetBlend;
            // A zero amount still steps the spring toward 0, so the heel eases down instead of
            // snapping.
            if (amount <= 0f) { RaiseHeelSmooth(i, 0f); continue; }
            var foot = FootBone(i);
            var toes = i == 0 ? WorldVrmBone.LeftToes : WorldVrmBone.RightToes;
            Vector3 toe, axis;
            Chain(UpperLeg(i), out _, out var hip);
            var ankle = plantAnkle[i];
            // Reach shrinks by up to 5% at full amount, so the lifted foot leaves the knee some
            // bend.
            var reach = LegReach(i) * (1f - 0.05f * amount);
            // Distance from the hip to the ankle after pivoting by th about the toe, minus reach.
            // Positive means still out of reach. It reads toe and axis, which are assigned below
            // before it is called.
            float Gap(float th) => Vector3.Distance(toe + Vector3.Transform(ankle - toe, Quaternion.CreateFromAxisAngle(axis, th)), hip) - reach;
            var height = profile.Height > 0f ? profile.Height : bodyHeight;
            if (!HasBone(foot)) continue;
            // The toe offset comes from the rest skeleton, or 0.1 × height forward if the model
            // has no toe bone.
            var offset = HasBone(toes) ? RestPosition(toes) - RestPosition(foot) : BodyForward * 0.1f * height;
            toe = ankle + Vector3.Transform(offset, plantFoot[i]);
            axis = Vector3.Transform(BodySide, plantFoot[i]);
            // Flattening the axis keeps the pivot horizontal. A foot turned so its side axis
            // points straight up is skipped.
            axis.Y = 0f;
            if (axis.LengthSquared() < 1e-8f) continue;
            axis = Vector3.Normalize(axis);
            var flexion = MathF.Max(0f, -walkFootPitch[i]);
            // Existing plantar flexion uses up part of the 75° budget. For example, walkFootPitch
            // of -20 leaves 55°, about 0.96 rad.
            var limit = MathF.Max(0f, 75f - flexion) * 3.1415927f / 180f;
            if (limit <= 0f) continue;
            float low = 0f, high = limit;
            // If the ankle is already in reach, no lift is needed. If even the full limit leaves
            // it out of reach, high stays at limit. Otherwise bisection narrows high to the
            // in-reach side of the crossing.
            if (Gap(0f) <= 0f)
                high = 0f;
            else if (Gap(limit) <= 0f)
            {
                for (var band = 0; band < LowerBands; band++)
                {
                    var mid = (low + high) * 0.5f;
                    if (Gap(mid) > 0f) low = mid;
                    else high = mid;
                }
            }
            var wanted = RaiseHeelSmooth(i, high * amount);
            if (wanted <= 1e-5f) continue;
            var pitch = Quaternion.CreateFromAxisAngle(axis, wanted);
            // Pitch is applied in world space, so it is prepended to the foot rotation and the
            // ankle swings around the fixed toe.
            plantAnkle[i] = toe + Vector3.Transform(ankle - toe, pitch);
            plantFoot[i] = pitch * plantFoot[i];
        }
    }

    /// <summary>
    /// Poses both feet for a kneel amount in 0..1. down eases in over 0..0.55 and tips each foot
    /// 60° about its toe. flip eases in over 0.55..1 and carries the foot toward a flat, lying pose
    /// with the ankle at 0.035 × height. For example, kneel 0.7 gives down = 1, flip = 0.26, and
    /// weight = 1; weight is full from 0.25 up.
    /// </summary>
    void KneelFeet(float kneel, Vector3 forward, Vector3 across, float height, WorldVrmStyleShape shape, out float down, out float flip)
    {
        down = Smooth01(kneel / 0.55f);
        flip = Smooth01((kneel - 0.55f) / 0.45f);
        var weight = Smooth01(kneel * 4f);
        for (var side = 0; side < 2; side++)
        {
            var foot = FootBone(side);
            var sign = side == 0 ? 1f : -1f;
            var toeOut = Quaternion.CreateFromAxisAngle(Vector3.UnitY, sign * shape.ToeOut * 3.1415927f / 180f);
            // Side 0 goes toward +across by half the stance width times height, and side 1 the
            // opposite way.
            var ankle = RestPosition(foot) + across * (sign * shape.StanceWidth * 0.5f * height);
            var footAcross = Vector3.Transform(across, toeOut);
            var footForward = Vector3.Transform(forward, toeOut);
            var toe = HasBone(ToesBone(side))
                ? ankle + Vector3.Transform(RestPosition(ToesBone(side)) - RestPosition(foot), toeOut)
                : ankle + footForward * (0.09f * height) - Vector3.UnitY * (ankle.Y * 0.7f);
            var toToe = toe - ankle;
            var along = Vector3.Dot(toToe, footForward);
            // restPitch is the angle of the ankle above the toe along the foot; flatPitch is 168°
            // measured from that rest angle.
            var restPitch = MathF.Atan2(-toToe.Y, along);
            var length = MathF.Sqrt(along * along + toToe.Y * toToe.Y);
            var kneelPitch = 1.0471976f;
            var flatPitch = 2.9321532f - restPitch;
            var pitch = kneelPitch * down + (flatPitch - kneelPitch) * flip;
            var knelt = toe + Vector3.Transform(ankle - toe, Quaternion.CreateFromAxisAngle(footAcross, kneelPitch * down));
            var lying = new Vector3(ankle.X, 0.035f * height, ankle.Z);
            var target = Vector3.Lerp(knelt, lying, flip);
            if (flip > 0f)
                target.Y = SmoothMax(target.Y, length * MathF.Sin(restPitch + pitch) + KneelToeClear * height, 0.01f * height);
            plantAnkle[side] = Vector3.Lerp(plantAnkle[side], target, weight);
            plantFoot[side] = Quaternion.Slerp(plantFoot[side], Quaternion.CreateFromAxisAngle(footAcross, pitch) * toeOut, weight);
        }
    }

    /// <summary>
    /// Moves the hips toward a kneeling spot. For each leg, the knee is placed at 0.03 × height and
    /// the hip KneelHipAbove × height above the ankle. The hip is shifted forward by the horizontal
    /// shin span minus the horizontal thigh span, with its current sideways position kept. The hips
    /// move by the mean gap between those spots and the actual hips, scaled by down.
    /// </summary>
    void KneelHips(Vector3 forward, Vector3 across, float height, float down)
    {
        Vector3 anchor = System.Numerics.Vector3.Zero, at = System.Numerics.Vector3.Zero;
        for (var side = 0; side < 2; side++)
        {
            var thigh = Vector3.Distance(RestPosition(LowerLeg(side)), RestPosition(UpperLeg(side)));
            var shin = Vector3.Distance(RestPosition(FootBone(side)), RestPosition(LowerLeg(side)));
            Chain(UpperLeg(side), out _, out var hip);
            var ankle = plantAnkle[side];
            var knee = 0.03f * height;
            var hipY = ankle.Y + KneelHipAbove * height;
            var shinRise = ankle.Y - knee;
            var thighRise = hipY - knee;
            // If a segment is shorter than its rise, that horizontal span clamps to 0 instead of
            // producing NaN.
            var reach = MathF.Sqrt(MathF.Max(0f, shin * shin - shinRise * shinRise)) - MathF.Sqrt(MathF.Max(0f, thigh * thigh - thighRise * thighRise));
            var at0 = ankle + forward * reach;
            at0 = new Vector3(at0.X, hipY, at0.Z);
            var keep = hip - at0;
            // Adding back the sideways part of hip - at0 keeps the current lateral hip position.
            at0 += across * Vector3.Dot(keep, across);
            anchor += at0;
            at += hip;
        }
        MoveHips((anchor - at) * 0.5f * down);
    }

    /// <summary>
    /// Smoothstep on x clamped to 0..1.
    /// </summary>
    static float Smooth01(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Returns max(a, b) when they differ by at least soft, and a quadratic blend inside that band.
    /// For example, a = b returns b + soft/4.
    /// </summary>
    static float SmoothMax(float a, float b, float soft)
    {
        var t = Math.Clamp(0.5f + 0.5f * (a - b) / soft, 0f, 1f);
        return b + (a - b) * t + soft * t * (1f - t);
    }

    /// <summary>
    /// Usable leg length: just under both the summed segments and the rest hip-to-ankle distance,
    /// so targets stay strictly reachable. For example, segments 0.4 and 0.38 with rest 0.775 give
    /// 0.77496.
    /// </summary>
    float LegReach(int side)
    {
        var up = Vector3.Distance(RestPosition(LowerLeg(side)), RestPosition(UpperLeg(side)));
        var lo = Vector3.Distance(RestPosition(FootBone(side)), RestPosition(LowerLeg(side)));
        var fullReach = Vector3.Distance(RestPosition(FootBone(side)), RestPosition(UpperLeg(side)));
        return MathF.Min((up + lo) * 0.9998f, fullReach * 0.99995f);
    }

    /// <summary>
    /// Quadratic soft ramp: 0 below -soft, x above soft, and continuous at both ends. For example,
    /// x = 0 gives soft/4.
    /// </summary>
    static float SmoothPositive(float x, float soft)
    {
        if (x <= -soft) return 0f;
        if (x >= soft) return x;
        return (x + soft) * (x + soft) / (4f * soft);
    }

    /// <summary>
    /// Two-bone IK for each leg toward plantAnkle and plantFoot. It aims the knee, bends the thigh
    /// to the solved knee, twists it with AlignHinge, points the shin at the ankle, sets the foot's
    /// world rotation, and optionally flattens the toes.
    /// </summary>
    void PlantLegs(Vector3 forward, Vector3 across, float kneeIn)
    {
        for (var side = 0; side < 2; side++)
        {
            var upper = UpperLeg(side);
            var lower = LowerLeg(side);
            var foot = FootBone(side);
            var thigh = Vector3.Distance(RestPosition(lower), RestPosition(upper));
            var shin = Vector3.Distance(RestPosition(foot), RestPosition(lower));
            Chain(upper, out _, out var hip);
            Chain(lower, out _, out var knee);
            var ankle = plantAnkle[side];
            var toAnkle = ankle - hip;
            var distance = toAnkle.Length();
            if (distance < 1e-5f || thigh <= 0f || shin <= 0f) continue;
            var direction = toAnkle / distance;
            // Clamps to a valid triangle so ElbowPosition never sees a leg too short or fully
            // straight.
            distance = Math.Clamp(distance, MathF.Abs(thigh - shin) + 0.001f, (thigh + shin) * 0.9995f);
            // While a foot swings free on the ground, distance eases exponentially from 96% to
            // full reach instead of hitting the clamp. For example, full 0.8 and wanted 0.8 ease
            // to 0.788 when fully free.
            if (walkFeetBlend > 0f && walkPlantWeight[side] < 1f && !walkJumpAir)
            {
                var full = (thigh + shin) * 0.9995f;
                var soft = full * 0.96f;
                var wanted = toAnkle.Length();
                if (wanted > soft)
                {
                    var eased = soft + (full - soft) * (1f - MathF.Exp(-(wanted - soft) / (full - soft)));
                    var free = (1f - walkPlantWeight[side]) * walkFeetBlend;
                    distance = MathF.Min(distance, wanted + (eased - wanted) * free);
                }
            }
            // kneeIn turns the knee aim inward in degrees (negated on the left), and 60% of the
            // walk foot yaw follows it.
            var yaw = (side == 0 ? -1 : 1) * kneeIn * 3.1415927f / 180f;
            if (walkFeetBlend > 0f)
                yaw += walkFootYaw[side] * 0.6f * walkFeetBlend * 3.1415927f / 180f;
            var kneeAim = forward * MathF.Cos(yaw) + across * MathF.Sin(yaw);
            var pole = kneeAim - direction * Vector3.Dot(kneeAim, direction);
            if (pole.LengthSquared() < 1e-6f)
                pole = knee - hip - direction * Vector3.Dot(knee - hip, direction);
            if (pole.LengthSquared() < 1e-6f) continue;
            pole = Vector3.Normalize(pole);
            var elbow = ElbowPosition(hip, direction, pole, distance, thigh, shin);
            RotateBoneInWorld(upper, WorldVrmSpringSystem.FromTo(knee - hip, elbow - hip));
            AlignHinge(upper, lower, foot, hip, elbow, ankle, side);
            // Joint positions are read again because rotating the upper leg moved them.
            Chain(lower, out _, out var kneeNow);
            Chain(foot, out _, out var ankleNow);
            RotateBoneInWorld(lower, WorldVrmSpringSystem.FromTo(ankleNow - kneeNow, ankle - kneeNow));
            Chain(foot, out var footRotation, out _);
            RotateBoneInWorld(foot, plantFoot[side] * Quaternion.Inverse(footRotation));
            if (walkFeetBlend > 0f && walkToeFlat[side] > 0f && HasBone(ToesBone(side)))
            {
                // Toes are counter-rotated by the foot's downward pitch, capped at 60° and scaled
                // by walkToeFlat, so they stay flatter as the heel rises.
                var flatten = Math.Clamp(MathF.Asin(Math.Clamp(-Vector3.Transform(forward, plantFoot[side]).Y, -1f, 1f)), 0f, 1.0471976f) * walkToeFlat[side] * walkFeetBlend;
                var toeAxis = Vector3.Transform(across, plantFoot[side]);
                Chain(ToesBone(side), out var toesRotation, out _);
                var toesTarget = Quaternion.CreateFromAxisAngle(toeAxis, -flatten) * plantFoot[side];
                RotateBoneInWorld(ToesBone(side), toesTarget * Quaternion.Inverse(toesRotation));
            }
        }
    }

    /// <summary>
    /// Twists the upper leg about its current thigh line so the rest knee hinge axis, rest thigh ×
    /// -BodyForward carried by the present thigh rotation, lines up with the normal of the
    /// hip-knee-ankle plane. The signed angle comes from atan2 about the thigh axis. Straight or
    /// zero-length legs and tiny angles are skipped.
    /// </summary>
    void AlignHinge(WorldVrmBone upper, WorldVrmBone lower, WorldVrmBone foot, Vector3 hip, Vector3 knee, Vector3 ankle, int side)
    {
        var thighLine = knee - hip;
        var shinLine = ankle - knee;
        var bend = Vector3.Cross(thighLine, shinLine);
        if (bend.LengthSquared() < 1e-10f || thighLine.LengthSquared() < 1e-10f) return;
        var axis = Vector3.Normalize(thighLine);
        var restThigh = RestPosition(lower) - RestPosition(upper);
        if (restThigh.LengthSquared() < 1e-10f) return;
        var restHinge = Vector3.Cross(Vector3.Normalize(restThigh), -BodyForward);
        if (restHinge.LengthSquared() < 1e-8f) return;
        Chain(upper, out var upperRotation, out _);
        var current = Vector3.Transform(Vector3.Normalize(restHinge), upperRotation);
        var wanted = Vector3.Normalize(bend);
        current -= axis * Vector3.Dot(current, axis);
        wanted -= axis * Vector3.Dot(wanted, axis);
        if (current.LengthSquared() < 1e-8f || wanted.LengthSquared() < 1e-8f) return;
        current = Vector3.Normalize(current);
        wanted = Vector3.Normalize(wanted);
        var angle = MathF.Atan2(Vector3.Dot(Vector3.Cross(current, wanted), axis), Vector3.Dot(current, wanted));
        if (MathF.Abs(angle) < 0.0001f) return;
        RotateBoneInWorld(upper, Quaternion.CreateFromAxisAngle(axis, angle));
    }

    /// <summary>
    /// Measures once the rest centre of mass with arms down, keeping its sideways and forward
    /// components. Pose flags are cleared before and after, so any bone pose set before this call
    /// is dropped; bodyMoved is restored.
    /// </summary>
    void MeasureRestCom()
    {
        if (restComKnown) return;
        restComKnown = true;
        Array.Clear(bonePosed);
        Array.Clear(chainKnown);
        var moved = bodyMoved;
        bodyMoved = false;
        SetBone(WorldVrmBone.LeftUpperArm, leftArmDown);
        SetBone(WorldVrmBone.RightUpperArm, rightArmDown);
        var com = CenterOfMass();
        restComSide = Vector3.Dot(com, BodySide);
        restComFront = Vector3.Dot(com, BodyForward);
        Array.Clear(bonePosed);
        Array.Clear(chainKnown);
        bodyMoved = moved;
    }

    /// <summary>
    /// Per-side text of hip-to-ankle distance, segment sum, rest distance and LegReach, to four
    /// decimals.
    /// </summary>
    internal string LegDebugForTest()
    {
        var text = new StringBuilder();
        for (var side = 0; side < 2; side++)
        {
            Array.Clear(chainKnown);
            Chain(UpperLeg(side), out _, out var hip);
            var thigh = Vector3.Distance(RestPosition(LowerLeg(side)), RestPosition(UpperLeg(side)));
            var shin = Vector3.Distance(RestPosition(FootBone(side)), RestPosition(LowerLeg(side)));
            var rest = Vector3.Distance(RestPosition(FootBone(side)), RestPosition(UpperLeg(side)));
            text.Append($"[{side}] dist {Vector3.Distance(hip, plantAnkle[side]):F4} a+b {thigh + shin:F4} rest {rest:F4} reach {LegReach(side):F4} ");
        }
        return text.ToString();
    }

    internal Vector3 PlantAnkleForTest(int side) => plantAnkle[side];

    /// <summary>
    /// Removes the root yaw: vectors are rotated back, and rotations are conjugated into the
    /// unyawed frame.
    /// </summary>
    Vector3 ToModel(Vector3 v) => Vector3.Transform(v, Quaternion.Inverse(rootYaw));
    Quaternion ToModel(Quaternion q) => Quaternion.Inverse(rootYaw) * q * rootYaw;

    /// <summary>
    /// Maps each of 55 bone slots to a node index, using the older name table when SpecVersion is
    /// 0. Missing names and out-of-range indices become -1; the uint cast also rejects negatives.
    /// </summary>
    static int[] ResolveBones(WorldVrmModel model)
    {
        var result = new int[55];
        for (var i = 0; i < result.Length; i++)
        {
            var name = model.SpecVersion == 0 ? WorldVrmBones.Name0((WorldVrmBone)i) : WorldVrmBones.Name((WorldVrmBone)i);
            result[i] = model.HumanBones.TryGetValue(name, out var node) && (uint)node < (uint)model.Nodes.Count ? node : -1;
        }
        return result;
    }

    bool HasBone(WorldVrmBone bone) => boneNodes[(int)bone] >= 0;

    /// <summary>
    /// Only valid for resolved bones; a -1 slot would index out of range.
    /// </summary>
    Vector3 RestPosition(WorldVrmBone bone) => restWorldPositions[boneNodes[(int)bone]];

    /// <summary>
    /// Blends a bone's pose toward target by weight, starting from identity if it is unposed. The
    /// target is flipped into the same hemisphere to take the shorter arc, and weight 1 or more
    /// replaces the pose outright.
    /// </summary>
    void BlendBone(WorldVrmBone bone, Quaternion target, float weight)
    {
        if (weight <= 0f || !HasBone(bone)) return;
        var i = (int)bone;
        var current = bonePosed[i] ? bonePose[i] : Quaternion.Identity;
        if (Quaternion.Dot(current, target) < 0f) target = Quaternion.Negate(target);
        bonePose[i] = weight >= 1f ? target : Quaternion.Normalize(Quaternion.Slerp(current, target, weight));
        bonePosed[i] = true;
        Array.Clear(chainKnown);
    }

    static WorldVrmMotionOverlay CreateEmptyOverlay()
    {
        var overlay = new WorldVrmMotionOverlay();
        overlay.Clear();
        return overlay;
    }

    internal WorldVrmIdlePlayer IdleForTest => idle;

    /// <summary>
    /// True only while a weighted fidget that raises the arms is playing.
    /// </summary>
    public bool IdleRaisesArms => idle != null && idle.FidgetWeight > 0f && WorldVrmIdlePoses.RaisesArms(idle.Fidget);

    /// <summary>
    /// Reports the idle pose and fidget being shown. With no idle player it returns false with
    /// Classic, -1 and zero times.
    /// </summary>
    public bool TryIdleShown(out WorldVrmIdlePose pose, out int fidget, out double poseSince, out double fidgetSince)
    {
        pose = WorldVrmIdlePose.Classic;
        fidget = -1;
        poseSince = fidgetSince = 0d;
        if (idle == null) return false;
        pose = idle.ShownPose;
        fidget = idle.ShownFidget;
        poseSince = idle.ShownPoseSince;
        fidgetSince = idle.ShownFidgetSince;
        return true;
    }

    /// <summary>
    /// Reports the quirk, glance, weight target and blink time being shown, or false with neutral
    /// values if there is no motion.
    /// </summary>
    public bool TryLivelyShown(out WorldVrmMotion.IdleQuirk quirk, out double quirkSince, out bool glanceLeft, out float weightTarget, out double blinkSince)
    {
        quirk = WorldVrmMotion.IdleQuirk.None;
        quirkSince = blinkSince = 0d;
        glanceLeft = false;
        weightTarget = 0f;
        if (motion == null) return false;
        quirk = motion.ShownQuirk;
        quirkSince = motion.ShownQuirkSince;
        glanceLeft = motion.ShownGlanceLeft;
        weightTarget = motion.ShownWeightTarget;
        blinkSince = motion.ShownBlinkSince;
        return true;
    }

    /// <summary>
    /// Adds a yaw-pitch-roll offset on top of the current pose, scaled by slerping from identity;
    /// weight 0.5 of a 40° yaw adds 20°. Repeated calls accumulate.
    /// </summary>
    void AddBone(WorldVrmBone bone, Vector3 euler, float weight)
    {
        if (weight <= 0f || !HasBone(bone)) return;
        var i = (int)bone;
        var delta = Quaternion.Slerp(Quaternion.Identity, Yaw(euler.Y) * Pitch(euler.X) * Roll(euler.Z), weight);
        bonePose[i] = Quaternion.Normalize((bonePosed[i] ? bonePose[i] : Quaternion.Identity) * delta);
        bonePosed[i] = true;
        Array.Clear(chainKnown);
    }
    /// <summary>
    /// Body tracks add onto the pose at the given weight; expression tracks keep the larger value
    /// rather than summing.
    /// </summary>
    void AddIdleBody(WorldVrmClip clip, float time, float weight)
    {
        if (clip == null || weight <= 0f) return;
        foreach (var track in clip.Body) AddBone(track.Bone, WorldVrmClipSampler.Sample(track.Keys, time, false, clip.Duration), weight);
        foreach (var track in clip.Expressions)
        {
            var i = (int)track.Expression;
            expressions[i] = MathF.Max(expressions[i], WorldVrmClipSampler.Sample(track.Keys, time, false, clip.Duration) * weight);
        }
    }

    internal static bool NoAimAtCameraForTest { get; set; }
    internal static bool NoHandAimForTest { get; set; }
    internal static bool NoAimSlerpForTest { get; set; }
    internal static bool NoAimClearanceForTest { get; set; }


    /// <summary>
    /// First blends the chest frame toward facing the camera by aim.Camera, then aims the hand from
    /// the first finger and palm pair. If T2 is set and a second pair solves, the result slerps
    /// toward it; a failed second pair is ignored.
    /// </summary>
    bool TryAimRotation(bool right, HandAim aim, Quaternion chest, out Quaternion rotation)
    {
        if (aim.Camera > 0f && !NoAimAtCameraForTest)
        {
            var toCamera = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -poseTurnDegrees * 3.1415927f / 180f);
            // Turn the shorter way.
            if (Quaternion.Dot(chest, toCamera) < 0f) toCamera = Quaternion.Negate(toCamera);
            chest = Quaternion.Normalize(Quaternion.Slerp(chest, toCamera, Math.Clamp(aim.Camera, 0f, 1f)));
        }
        if (!TryAimRotationOne(right, aim.Finger, aim.Palm, chest, out rotation)) return false;
        if (aim.T2 > 0f && TryAimRotationOne(right, aim.Finger2, aim.Palm2, chest, out var second))
        {
            if (Quaternion.Dot(rotation, second) < 0f) second = Quaternion.Negate(second);
            rotation = Quaternion.Normalize(Quaternion.Slerp(rotation, second, Math.Clamp(aim.T2, 0f, 1f)));
        }
        return true;
    }

    /// <summary>
    /// Gives the aimed direction from hand to middle-finger base. Unlike TryAimRotationOne, it
    /// needs the middle finger bone.
    /// </summary>
    bool TryAimFinger(bool right, HandAim aim, Quaternion chest, out Vector3 finger)
    {
        finger = default;
        var hand = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        var middle = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
        if (!HasBone(hand) || !HasBone(middle) || !TryAimRotation(right, aim, chest, out var rotation)) return false;
        var restFinger = RestPosition(middle) - RestPosition(hand);
        if (restFinger.LengthSquared() < 1e-10f) return false;
        finger = Vector3.Normalize(Vector3.Transform(restFinger, rotation));
        return true;
    }

    /// <summary>
    /// Builds the hand rotation that maps the rest finger direction and model-space down onto the
    /// aimed finger and palm directions. The palm is first made perpendicular to the finger. With
    /// no middle finger the forearm direction stands in, and degenerate or parallel aims return
    /// false.
    /// </summary>
    bool TryAimRotationOne(bool right, Vector3 fingerAim, Vector3 palmAim, Quaternion chest, out Quaternion rotation)
    {
        rotation = Quaternion.Identity;
        var hand = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        var middle = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
        var lower = right ? WorldVrmBone.RightLowerArm : WorldVrmBone.LeftLowerArm;
        if (!HasBone(hand)) return false;
        var restFinger = HasBone(middle) ? RestPosition(middle) - RestPosition(hand)
            : HasBone(lower) ? RestPosition(hand) - RestPosition(lower) : Vector3.Zero;
        if (restFinger.LengthSquared() < 1e-10f) return false;
        var finger = BodyOffset(right, fingerAim, chest, 1f);
        var palm = BodyOffset(right, palmAim, chest, 1f);
        if (finger.LengthSquared() < 1e-8f || palm.LengthSquared() < 1e-8f) return false;
        finger = Vector3.Normalize(finger);
        palm -= finger * Vector3.Dot(palm, finger);
        if (palm.LengthSquared() < 1e-8f) return false;
        rotation = BasisRotation(Vector3.Normalize(restFinger), ToModel(-Vector3.UnitY), finger, Vector3.Normalize(palm));
        return true;
    }
}
