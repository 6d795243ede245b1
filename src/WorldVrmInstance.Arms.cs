/*
 * Arm, trunk and body-follow helpers for the posed humanoid. Chain builds each bone's model
 * rotation and position from its local pose, its rest offsets and any nodeMove offsets set by
 * ApplyBodyFollow, caching results per bone. RememberArmBase and RememberChain capture the chest
 * rotation and shoulder positions that TwistAcross and BodyOffset use later. Hand targets are
 * fractions of arm length in chest space with x mirrored for the right arm; TryContactFromWrist
 * and RemeasureArms convert into that space and BodyOffset converts back. Per-side SmoothDamp
 * springs keep state between frames and reset to the raw value when continuity breaks.
 */
using System.Numerics;

namespace PribeZa;

internal sealed partial class WorldVrmInstance : IDisposable
{
    // The contact point of the aimed hand, relative to the shoulder in chest space, as a fraction of the
    // arm length with x mirrored for the right arm.
    private bool TryContactFromWrist(bool right, HandAim aim, WorldVrmHandTouch touch, out Vector3 local)
    {
        local = default;
        float armLength = ArmLength(right);
        // Arm length divides the result, and the chest rotation is the frame the result is
        // expressed in, so neither may be missing.
        if (armLength <= 0.0001f || !HasBone(ChestBone)) return false;

        Chain(ChestBone, out Quaternion chest, out _);
        if (!TryAimRotation(right, aim, chest, out Quaternion hand)) return false;

        // Every branch below sets contact as an offset from the wrist in rest space, before the
        // hand rotation is applied.
        WorldVrmBone wrist = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        Vector3 contact;
        if (touch == WorldVrmHandTouch.Fingertip)
        {
            WorldVrmBone distal = right ? WorldVrmBone.RightIndexDistal : WorldVrmBone.LeftIndexDistal;
            WorldVrmBone intermediate = right ? WorldVrmBone.RightIndexIntermediate : WorldVrmBone.LeftIndexIntermediate;
            if (!HasBone(distal)) return false;
            Vector3 tip = RestPosition(distal);
            // Extends past the distal joint by one more copy of the intermediate-to-distal
            // segment: intermediate (0,0,0.02) and distal (0,0,0.04) give a tip of (0,0,0.06).
            // Without an intermediate bone the distal joint itself is used.
            if (HasBone(intermediate)) tip += tip - RestPosition(intermediate);
            contact = tip - RestPosition(wrist);
        }
        else if (touch == WorldVrmHandTouch.Grip)
        {
            if (!TryGripRest(right, out contact)) return false;
        }
        else if (touch == WorldVrmHandTouch.Knuckle)
        {
            WorldVrmBone proximal = right ? WorldVrmBone.RightIndexProximal : WorldVrmBone.LeftIndexProximal;
            WorldVrmBone intermediate = right ? WorldVrmBone.RightIndexIntermediate : WorldVrmBone.LeftIndexIntermediate;
            if (!HasBone(proximal) || !HasBone(intermediate)) return false;
            Vector3 knuckle = RestPosition(proximal) - RestPosition(wrist);
            float thickness = (RestPosition(intermediate) - RestPosition(proximal)).Length();
            // A zero-length knuckle offset would make Normalize return NaN, so the outward push is
            // dropped instead.
            Vector3 outward = knuckle.LengthSquared() > 1e-10f ? Vector3.Normalize(knuckle) : Vector3.Zero;
            // The contact sits below the knuckle joint by the proximal segment's length, plus a
            // skin margin outward that scales with the arm.
            contact = knuckle + ToModel(-Vector3.UnitY) * thickness + outward * (KnuckleSkin * armLength);
        }
        else
        {
            WorldVrmBone middle = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
            if (!HasBone(middle)) return false;
            // The palm point is 60% of the way from the wrist to the middle finger's base, pushed
            // down by a skin margin proportional to arm length.
            contact = (RestPosition(middle) - RestPosition(wrist)) * 0.6f
                + ToModel(-Vector3.UnitY) * (PalmSkin * armLength);
        }

        // Rotates the offset by the hand, undoes the chest rotation, applies rootYaw, then divides
        // by arm length so the result is unitless like other arm targets.
        Vector3 model = Vector3.Transform(
            Vector3.Transform(Vector3.Transform(contact, hand), Quaternion.Inverse(chest)), rootYaw)
            / armLength;
        // Flipping x for the right arm lets both sides share one sign convention; BodyOffset flips
        // it back.
        local = new Vector3(right ? -model.X : model.X, model.Y, model.Z);
        return true;
    }

    // Signed rotation of q about the axis, wrapped to [-pi, pi].
    private static float TwistAngle(Quaternion q, Vector3 axis)
    {
        // Projects the quaternion's vector part on the axis, which is taken as unit length, so
        // only the twist about that axis is measured.
        float dot = q.X * axis.X + q.Y * axis.Y + q.Z * axis.Z;
        float angle = 2f * MathF.Atan2(dot, q.W);
        // 2·atan2 spans (-2π, 2π]. A 270° twist gives w = -0.707 and dot = 0.707, so atan2 is
        // 135°, doubled to 270°, wrapped to -90°.
        if (angle > MathF.PI) angle -= 2f * MathF.PI;
        else if (angle < -MathF.PI) angle += 2f * MathF.PI;
        return angle;
    }

    internal static bool NoPalmBlendForTest { get; set; }

    /// <summary>
    /// True while either reach, the twist or either trunk turn has not yet settled back to zero.
    /// </summary>
    internal bool ReachReturning => reachNow[0] > 0 || reachNow[1] > 0 || TwistReturning
        || trunkTurnSeen[0] || trunkTurnSeen[1];

    // Smoothstep shape of one ramp, clamped.
    private static float Ramp(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // Smoothstep: 0.5 maps to 0.5 and 0.25 to 0.15625, with zero slope at both ends.
        return x * x * (3f - 2f * x);
    }

    // Critically damped spring, the Game Programming Gems form (Unity's SmoothDamp). dt 0 changes neither
    // position nor velocity, so extra evaluations inside a frame do not restate the filter.
    internal static float SmoothDamp(float current, float target, ref float velocity, float smoothTime,
        float maxSpeed, float dt)
    {
        if (dt <= 0f) return current;
        // The floor keeps omega finite when smoothTime is zero or negative.
        smoothTime = MathF.Max(0.0001f, smoothTime);
        // omega is 2/smoothTime, and exp is a cubic approximation of e^-x. For smoothTime 0.1 and
        // dt 0.016, x = 0.32 and exp ≈ 0.726.
        float omega = 2f / smoothTime;
        float x = omega * dt;
        float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        float max = maxSpeed * smoothTime;
        // Clamping the distance to maxSpeed·smoothTime caps speed. When clamped, origin is no
        // longer the target but a point that distance from current.
        float change = Math.Clamp(current - target, -max, max);
        float origin = current - change;
        float temp = (velocity + omega * change) * dt;
        velocity = (velocity - omega * temp) * exp;
        return origin + (change + temp) * exp;
    }

    /// <summary>
    /// Vector form of the spring above. The speed cap limits the length of the offset rather than
    /// each component, so the direction toward the target is kept.
    /// </summary>
    internal static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity,
        float smoothTime, float maxSpeed, float dt)
    {
        if (dt <= 0f) return current;
        smoothTime = MathF.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime;
        float x = omega * dt;
        float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        Vector3 change = current - target;
        float max = maxSpeed * smoothTime;
        float length = change.Length();
        // Scales the whole offset down so its length equals max.
        if (length > max) change *= max / length;
        Vector3 origin = current - change;
        Vector3 temp = (velocity + omega * change) * dt;
        velocity = (velocity - omega * temp) * exp;
        return origin + (change + temp) * exp;
    }

    internal bool NoHandStackForTest { get; set; }

    internal bool NoHandSmoothForTest { get; set; }

    internal bool NoElbowSpeedLimitForTest { get; set; }

    private Vector3 SmoothElbowDirection(int side, Vector3 u, Vector3 v, bool following, float dt)
    {
        // Compares against the previous raw elbow direction, not the previous output, so only new
        // raw motion feeds the lag.
        Vector3 direction = armElbowRaw[side];
        armElbowRaw[side] = v;
        Vector3 reference = direction - u * Vector3.Dot(direction, u);
        // Resets when the side starts, when following stops, or when the previous direction is
        // nearly parallel to the arm axis u, where no angle about u can be measured.
        if (!armElbowOn[side] || !following || reference.LengthSquared() < 1e-6f)
        {
            armElbowOn[side] = true;
            armElbowLag[side] = 0f;
            armElbowVelocity[side] = 0f;
            return v;
        }
        reference = Vector3.Normalize(reference);
        // Signed angle about u that rotates the new direction v back onto the previous one.
        float angle = MathF.Atan2(Vector3.Dot(Vector3.Cross(v, reference), u), Vector3.Dot(v, reference));

        if (NoElbowSpeedLimitForTest)
        {
            if (MathF.Abs(angle) > ElbowJumpAngle) armElbowLag[side] += angle;
        }
        else
        {
            // Motion up to 4 rad/s passes straight through; only the excess is stored as lag. With
            // dt 0.016 the limit is 0.064 rad, so a 0.5 rad flip adds 0.436 rad of lag.
            if (MathF.Abs(angle) > 4f * dt) armElbowLag[side] += angle - MathF.Sign(angle) * 4f * dt;
        }
        // Keeps the accumulated lag within one turn so repeated flips cannot wind it up.
        if (armElbowLag[side] > MathF.PI) armElbowLag[side] -= 2f * MathF.PI;
        else if (armElbowLag[side] < -MathF.PI) armElbowLag[side] += 2f * MathF.PI;
        // The lag springs back to zero, and the output is v rotated by what remains, so a sudden
        // flip is spread over several frames.
        armElbowLag[side] = SmoothDamp(armElbowLag[side], 0f, ref armElbowVelocity[side],
            ElbowTurnTime, ElbowTurnMaxSpeed, dt);
        if (MathF.Abs(armElbowLag[side]) < 1e-4f)
        {
            // Returned to rest: the raw elbow comes through as it was posed.
            return v;
        }

        return Vector3.Normalize(Vector3.Transform(v, Quaternion.CreateFromAxisAngle(u, armElbowLag[side])));
    }

    private float SoftPositive(float x)
    {
        // Smooth ramp through the origin: 0.0225 is 0.15², so x = 0 gives 0, large x approaches x
        // - 0.075, and large negative x approaches -0.075.
        if (!NoBalanceRampForTest) return 0.5f * (x + MathF.Sqrt(x * x + 0.0225f)) - 0.075f;
        return MathF.Max(0f, x);
    }

    private float SoftMax(float a, float b)
    {
        // Same softening around max(a, b): equal inputs return a exactly, and widely separated
        // inputs approach the larger one minus 0.075.
        if (!NoBalanceRampForTest)
            return 0.5f * (a + b + MathF.Sqrt((a - b) * (a - b) + 0.0225f)) - 0.075f;
        return MathF.Max(a, b);
    }

    internal string ReachDebugForTest()
    {
        int hips = boneNodes[(int)WorldVrmBone.Hips];
        // The hips index is negative when the bone is absent, and nodeMove is empty until body
        // movement first allocates it.
        Vector3 move = bodyMoved && hips >= 0 && nodeMove.Length > 0 ? nodeMove[hips] : Vector3.Zero;
        return $"reach {reachNow[0]:F3}/{reachNow[1]:F3} twist {twistNow * 180 / MathF.PI:F1}° hipsMove ({move.X:F3},{move.Y:F3},{move.Z:F3}) moved={bodyMoved}";
    }

    internal bool NoTrunkSmoothForTest { get; set; }

    // Turns the trunk below the neck by the wanted rotation vector, shared evenly over the bones present.
    private void ApplyTrunkTurn(int side, Vector3 want, bool following, float dt)
    {
        // want is a rotation vector whose direction is the axis and whose length is the angle in
        // radians.
        Vector3 turn = want;
        if (NoTrunkSmoothForTest)
        {
            trunkTurnSeen[side] = false;
        }
        else
        {
            if (following && trunkTurnKnown[side])
            {
                trunkTurnNow[side] = SmoothDamp(trunkTurnNow[side], want, ref trunkTurnVelocity[side], 0.08f, 6f, dt);
            }
            else
            {
                trunkTurnNow[side] = want;
                trunkTurnVelocity[side] = Vector3.Zero;
            }
            turn = trunkTurnNow[side];
            // Seen stays true while the target, the smoothed turn or its velocity is nonzero,
            // which keeps ReachReturning true until the turn settles.
            trunkTurnSeen[side] = want != Vector3.Zero || turn.LengthSquared() > 1e-8f
                || trunkTurnVelocity[side].LengthSquared() > 1e-8f;
        }

        float angle = turn.Length();
        if (angle <= 1e-5f) return;
        Vector3 axis = turn / angle;

        // Only bones before Neck in TrunkChain take part. 0.3 rad over three present bones turns
        // each by 0.1 rad; the floor of 1 avoids dividing by zero.
        int count = 0;
        foreach (WorldVrmBone bone in TrunkChain)
        {
            if (bone == WorldVrmBone.Neck) break;
            if (HasBone(bone)) count++;
        }
        Quaternion step = Quaternion.CreateFromAxisAngle(axis, angle / Math.Max(1, count));
        foreach (WorldVrmBone bone in TrunkChain)
        {
            if (bone == WorldVrmBone.Neck) break;
            if (HasBone(bone)) RotateBoneInWorld(bone, step);
        }
    }

    internal bool NoBalanceRampForTest { get; set; }

    internal bool NoHandInputSmoothForTest { get; set; }

    internal bool ResetOnStillFrameForTest { get; set; }

    // The caller may set this to make a still frame a reset rather than an exemption from the spring.
    private bool Continues(double dt, double max)
        => (ResetOnStillFrameForTest ? dt > 0 : dt >= 0) && dt <= max;

    private Vector3 SmoothHandInput(int side, Vector3 target, bool byHand)
    {
        // The gap comes from pose time, so a repeated pose time gives dt 0, which SmoothDamp
        // leaves unchanged.
        double dt = poseTimeSeconds - handInputTime[side];
        handInputTime[side] = poseTimeSeconds;
        if (NoHandInputSmoothForTest || !byHand || !handInputOn[side] || !Continues(dt, 0.25))
        {
            // Stores byHand so smoothing only resumes when the previous frame was also driven by
            // hand; a 0.3 s gap, over 0.25, snaps straight to the target.
            handInputOn[side] = byHand;
            handInput[side] = target;
            handInputVelocity[side] = Vector3.Zero;
            return target;
        }

        handInput[side] = SmoothDamp(handInput[side], target, ref handInputVelocity[side], 0.035f, 6f, (float)dt);
        return handInput[side];
    }

    private Vector3 SmoothSolvedArm(int side, Vector3 raw, Vector3 target, bool byHand, bool following, float dt)
    {
        if (!byHand || !solvedArmOn[side] || !following)
        {
            solvedArmOn[side] = byHand;
            solvedArm[side] = target;
            solvedArmVelocity[side] = Vector3.Zero;
            solvedArmRawBefore[side] = raw;
            solvedArmTargetBefore[side] = target;
            solvedArmJump[side] = 0f;
            return target;
        }

        // How much further the solved target moved than the raw input, beyond a tolerance; this is
        // the part the solver added itself.
        float jump = MathF.Max(0f,
            Vector3.Distance(target, solvedArmTargetBefore[side])
            - Vector3.Distance(raw, solvedArmRawBefore[side])
            - SolvedArmJumpIgnore);
        solvedArmRawBefore[side] = raw;
        solvedArmTargetBefore[side] = target;
        // Excess of 0.02 or more saturates the jump at 1.
        float target_ = Math.Clamp(jump / 0.02f, 0f, 1f);
        float decayed = solvedArmJump[side] * MathF.Exp(-dt / 0.3f);
        // Jump level rises with a 0.05 s time constant and decays with 0.3 s. From 0 with full
        // target and dt 0.016 it reaches 0.274.
        solvedArmJump[side] = target_ > decayed
            ? decayed + (target_ - decayed) * (1f - MathF.Exp(-dt / 0.05f))
            : decayed;
        // Smooth time runs from 0.05 to 0.16 s. Level 0.274 ramps to 0.184, giving about 0.070 s.
        float time = 0.05f + 0.11f * Ramp(solvedArmJump[side]);
        solvedArm[side] = SmoothDamp(solvedArm[side], target, ref solvedArmVelocity[side], time, 5f, dt);
        return solvedArm[side];
    }

    private void RemeasureArms(Span<ArmLayer> arms, ReadOnlySpan<bool> pulled, ReadOnlySpan<Vector3> points,
        ReadOnlySpan<bool> aimed, ReadOnlySpan<Vector3> aimPoints)
    {
        Chain(ChestBone, out Quaternion chest, out _);
        for (int side = 0; side < 2; side++)
        {
            // A pulled point takes precedence over an aim point for the same side.
            if (!pulled[side] && !aimed[side]) continue;

            Vector3 point = pulled[side] ? points[side] : aimPoints[side];
            bool right = side == 1;
            Chain(right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm,
                out _, out Vector3 shoulder);
            // Converts a room point into shoulder-relative chest space in arm-length units, the
            // same frame as TryContactFromWrist, so it can replace the layer's target.
            Vector3 model = Vector3.Transform(
                Vector3.Transform(point - shoulder, Quaternion.Inverse(chest))
                / ArmLength(right), rootYaw);
            arms[side].Target = new Vector3(right ? -model.X : model.X, model.Y, model.Z);
        }
    }

    internal bool NoTwistForTest { get; set; }

    internal bool TwistSignByAngleForTest { get; set; }

    private bool TwistReturning => twistNow != 0f;

    // How far the trunk turns about the spine so a hand reaching across the body can get there.
    private float TwistAcross(Span<ArmLayer> arms, Span<Vector3> aimPoints, Span<bool> aimed, bool following, float dt)
    {
        float want = 0f;
        // aimed is cleared first so sides skipped below report no aim point.
        aimed.Clear();
        if (!NoTwistForTest && (HasBone(WorldVrmBone.Spine) || HasBone(WorldVrmBone.Hips)))
        {
            Chain(HasBone(WorldVrmBone.Spine) ? WorldVrmBone.Spine : WorldVrmBone.Hips, out _, out Vector3 pivot);
            for (int side = 0; side < 2; side++)
            {
                ref ArmLayer arm = ref arms[side];
                bool right = side == 1;
                float armLength = ArmLength(right);
                if (!arm.ByHand || arm.Pull <= 0f || armLength <= 0.0001f) continue;

                // Crossing starts at target x = -0.1 and is full at -0.7. At x = -0.4 the ramp
                // input is 0.5, so across = 0.5 × pull.
                float across = Ramp((-arm.Target.X - 0.1f) / 0.6f) * arm.Pull;
                if (across <= 0f) continue;

                Vector3 point = lastShoulder[side] + BodyOffset(right, arm.Target, lastChestRotation, armLength);
                // The aim point is recorded before the degenerate check below, so a side can be
                // aimed without contributing twist.
                aimPoints[side] = point;
                aimed[side] = true;

                Vector3 from = lastShoulder[side] - pivot;
                Vector3 to = point - pivot;
                // Only the horizontal angle about the pivot counts, since the twist is about the
                // vertical axis.
                from.Y = to.Y = 0f;
                if (from.LengthSquared() < 1e-8f || to.LengthSquared() < 1e-8f) continue;

                float sign = TwistSignByAngleForTest
                    ? MathF.Sign(Vector3.Dot(Vector3.Cross(from, to), Vector3.UnitY))
                    : MathF.Sign(Vector3.Dot(Vector3.Cross(Vector3.UnitY, from), BodyForward));
                float angle = MathF.Acos(Math.Clamp(
                    Vector3.Dot(Vector3.Normalize(from), Vector3.Normalize(to)), -1f, 1f));
                want += sign * MathF.Min(angle, TwistMax * across);
            }
        }

        // Both sides add, and the sum is clamped to one TwistMax.
        want = Math.Clamp(want, -TwistMax, TwistMax);
        if (following)
        {
            twistNow = SmoothDamp(twistNow, want, ref twistVelocity, 0.25f, 1.5f, dt);
        }
        else
        {
            twistNow = want;
            twistVelocity = 0f;
        }
        // Snapping tiny residues to zero lets TwistReturning become false.
        if (want == 0f && MathF.Abs(twistNow) < 1e-4f)
        {
            twistNow = 0f;
            twistVelocity = 0f;
        }
        return twistNow;
    }

    private void ApplyTwist(float angle)
    {
        float total = 0f;
        foreach ((WorldVrmBone bone, float share) in TwistBones)
        {
            if (HasBone(bone)) total += share;
        }
        // Shares are renormalized over the bones present. Shares 0.5, 0.3 and 0.2 with the last
        // bone missing give 0.625 and 0.375.
        if (total <= 0f) return;

        foreach ((WorldVrmBone bone, float share) in TwistBones)
        {
            if (HasBone(bone))
                RotateBoneInWorld(bone, Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle * share / total));
        }
    }

    // The chest and shoulders before any overlay moves them, kept for the next RememberChain.
    private void RememberArmBase()
    {
        // Cleared first so a missing bone leaves the base unknown and RememberChain then captures
        // the full chain itself.
        armBaseKnown = false;
        if (!HasBone(WorldVrmBone.LeftUpperArm) || !HasBone(WorldVrmBone.RightUpperArm) || !HasBone(ChestBone)) return;

        Chain(ChestBone, out lastChestRotation, out _);
        Chain(WorldVrmBone.LeftUpperArm, out _, out lastShoulder[0]);
        Chain(WorldVrmBone.RightUpperArm, out _, out lastShoulder[1]);
        lastChainValid = true;
        armBaseKnown = true;
    }

    private static WorldVrmPalm PalmFacing(WorldVrmArmTrack arm)
        => arm.PalmToCamera ? WorldVrmPalm.Camera
        : arm.PalmToBody ? WorldVrmPalm.Body
        : WorldVrmPalm.Free;

    internal static bool NoFaceOverClipForTest { get; set; }

    private (WorldVrmBone Bone, float Share)[] BodyFollowShares()
    {
        // Computed once and cached, so later changes to which bones exist are not reflected.
        if (bodyFollowShares != null)
        {
            return bodyFollowShares;
        }

        float top = RestPosition(ChestBone).Y;
        // Cumulative weight grows as the fourth power of rest height over chest height, clamped to
        // [0,1]. If the chest is not above zero every bone gets 1, so only bones without an
        // existing ancestor receive a nonzero share.
        float Total(WorldVrmBone bone) => top <= 0f
            ? 1f
            : MathF.Pow(Math.Clamp(RestPosition(bone).Y / top, 0f, 1f), 4f);

        var weights = new List<(WorldVrmBone Bone, float Share)>();
        foreach (WorldVrmBone bone in BodyFollowBones)
        {
            if (!HasBone(bone)) continue;
            WorldVrmBone? parent = ExistingParent(bone);
            // Share is the bone's cumulative weight minus its ancestor's, so shares summed down a
            // chain equal that bone's cumulative weight. Hips at half chest height give 0.0625;
            // spine at 0.75 gives 0.316, so spine's share is 0.254.
            weights.Add((bone, Total(bone) - (parent is { } p ? Total(p) : 0f)));
        }
        return bodyFollowShares = weights.ToArray();
    }

    private void ApplyBodyFollow(in WorldVrmMotionFrame m, float capture)
    {
        // Only a moved frame left offsets to clear; bones not listed below keep zero offsets.
        if (bodyMoved) Array.Clear(nodeMove);
        bodyMoved = false;

        if (m.BodyYaw != 0f || m.BodyPitch != 0f)
        {
            foreach ((WorldVrmBone bone, float share) in BodyFollowShares())
                SetBone(bone, Yaw(m.BodyYaw * share) * Pitch(-m.BodyPitch * share));
        }

        // capture 1 removes all translation; 0 applies it fully.
        float follow = 1f - Math.Clamp(capture, 0f, 1f);
        if (follow <= 0f || (m.BodyMoveX == 0f && m.BodyMoveY == 0f)) return;

        if (nodeMove.Length == 0) nodeMove = new Vector3[Model.Nodes.Count];

        Vector3 move = (ToModel(Vector3.UnitX) * m.BodyMoveX + Vector3.UnitY * m.BodyMoveY)
            * bodyHeight * follow;
        foreach ((WorldVrmBone bone, float share) in BodyFollowShares())
            nodeMove[boneNodes[(int)bone]] = move * share;
        bodyMoved = true;
    }

    // The nearest existing ancestor, skipping bones the model does not have.
    private WorldVrmBone? ExistingParent(WorldVrmBone bone)
    {
        WorldVrmBone? parent = WorldVrmBones.Parent(bone);
        while (parent is { } p && !HasBone(p)) parent = WorldVrmBones.Parent(p);
        return parent;
    }

    private void Chain(WorldVrmBone bone, out Quaternion rotation, out Vector3 position)
    {
        int i = (int)bone;
        // Cached results are returned as they are until chainKnown is reset, so pose changes made
        // after a call are not seen until then.
        if (chainKnown[i])
        {
            rotation = chainRotation[i];
            position = chainPosition[i];
            return;
        }

        Quaternion local = bonePosed[i] ? bonePose[i] : Quaternion.Identity;
        if (ExistingParent(bone) is { } parent)
        {
            Chain(parent, out Quaternion parentRotation, out Vector3 parentPosition);
            rotation = parentRotation * local;
            // A child sits at its parent's position plus the rest offset between them, turned by
            // the parent's model rotation.
            position = parentPosition
                + Vector3.Transform(RestPosition(bone) - RestPosition(parent), parentRotation);
            if (bodyMoved) position += nodeMove[boneNodes[i]];
        }
        else
        {
            rotation = local;
            position = RestPosition(bone);
            if (bodyMoved) position += nodeMove[boneNodes[i]];
        }

        chainRotation[i] = rotation;
        chainPosition[i] = position;
        chainKnown[i] = true;
    }

    // The torso bone the arms hang from: the upper chest or chest when the model has one, otherwise the
    // spine.
    private WorldVrmBone ChestBone
        => HasBone(WorldVrmBone.UpperChest) ? WorldVrmBone.UpperChest
        : HasBone(WorldVrmBone.Chest) ? WorldVrmBone.Chest
        : WorldVrmBone.Spine;

    // The chest, head and shoulders as currently posed.
    private void RememberChain()
    {
        bool baseKnown = armBaseKnown;
        // The base flag is consumed here, so a capture from RememberArmBase serves only the next
        // call.
        armBaseKnown = false;
        if (baseKnown)
        {
            // RememberArmBase has already captured the chest and shoulders; only the head is refreshed.
            if (headKnown || neckKnown) Chain(WorldVrmBone.Head, out lastHeadRotation, out _);
            return;
        }

        lastChainValid = false;
        // Both are cleared before recapture, so a missing arm or chest leaves the chain invalid.
        solvedChestKnown = false;
        if (!HasBone(WorldVrmBone.LeftUpperArm) || !HasBone(WorldVrmBone.RightUpperArm) || !HasBone(ChestBone)) return;

        Chain(ChestBone, out lastChestRotation, out _);
        if (headKnown || neckKnown) Chain(WorldVrmBone.Head, out lastHeadRotation, out _);
        Chain(WorldVrmBone.LeftUpperArm, out _, out lastShoulder[0]);
        Chain(WorldVrmBone.RightUpperArm, out _, out lastShoulder[1]);
        lastChainValid = true;
    }

    private float ArmLength(bool right)
    {
        WorldVrmBone upper = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        WorldVrmBone lower = right ? WorldVrmBone.RightLowerArm : WorldVrmBone.LeftLowerArm;
        WorldVrmBone hand = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        if (!HasBone(upper) || !HasBone(lower) || !HasBone(hand)) return 0;
        // Sum of the rest segment lengths: 0.28 and 0.25 give 0.53. Zero when any bone is missing,
        // which callers test against 0.0001.
        return Vector3.Distance(RestPosition(upper), RestPosition(lower))
             + Vector3.Distance(RestPosition(lower), RestPosition(hand));
    }

    private float ClipBodyCenter(bool right)
    {
        float length = ArmLength(right);
        if (length <= 0.0001f || !HasBone(WorldVrmBone.LeftUpperArm) || !HasBone(WorldVrmBone.RightUpperArm)) return 0.2f;
        // Half the shoulder width in arm lengths: shoulders 0.3 apart with a 0.5 arm give 0.3.
        // Falls back to 0.2 without the needed bones.
        return Vector3.Distance(RestPosition(WorldVrmBone.LeftUpperArm),
                                RestPosition(WorldVrmBone.RightUpperArm)) * 0.5f / length;
    }

    // A body point is a fraction of the arm length, so flip x for the right arm and scale by the arm,
    // then carry through the current chest orientation into the room.
    private Vector3 BodyOffset(bool right, Vector3 local, Quaternion chest, float armLength)
        => Vector3.Transform(
               ToModel(new Vector3(right ? -local.X : local.X, local.Y, local.Z)), chest)
           * armLength;

    internal static bool NoFistLengthForTest { get; set; }
}
