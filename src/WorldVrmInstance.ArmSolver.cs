using System;
using System.Linq;
using System.Numerics;

namespace PribeZa;

internal sealed partial class WorldVrmInstance : IDisposable
{
    // One arm: the shoulder turn that aims it, the clearance push-out, the solved
    // bones, and - for a hand - the wrist twist, the hand position and the fingers.
    private void SolveArm(bool right, Vector3 target, WorldVrmHandShape shape, PalmBlend palm, float weight, bool byHand,
                          float wristTwist = 0f, float wristBend = 0f, float stack = 0f, HandAim aim = default, float floor = 0f, float wristSwing = 0f)
    {
        Vector3 shoulder;
        Vector3 reach;
        float dist;
        float upperLength;
        float lowerLength;
        Quaternion chest;
        Vector3 twistAxis;
        Vector3 have;
        var shoulderBone = right ? WorldVrmBone.RightShoulder : WorldVrmBone.LeftShoulder;
        var upperBone = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        var lowerBone = right ? WorldVrmBone.RightLowerArm : WorldVrmBone.LeftLowerArm;
        var handBone = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        float armLength = ArmLength(right);
        if (armLength <= 0.0001f || !HasBone(ChestBone)) return;
        int side = right ? 1 : 0;
        float sideSign = right ? 1 : -1;

        // How long this side has been left alone since its last solve.
        double avoidDt = poseTimeSeconds - armAvoidTime[side];
        armAvoidTime[side] = poseTimeSeconds;
        // After more than HandShapeRestartSeconds away, everything on this side snaps rather than
        // easing across the gap.
        bool following = Continues(avoidDt, HandShapeRestartSeconds);
        // Exponential convergence while this side keeps being solved; straight
        // assignment after a break.
        float Follow(float tau) => following ? 1f - MathF.Exp(-(float)avoidDt / tau) : 1f;

        // The wrist twist a palm mode asks for: the roll round the forearm between
        // the palm the forearm leaves and the palm the mode wants, unwrapped next to
        // the hand's current twist.
        float PalmTwist(WorldVrmPalm palm)
        {
            var palmDir = PalmDirection(right, palm, target, chest);
            var palmA = palmDir - twistAxis * Vector3.Dot(palmDir, twistAxis);
            if (palmA.LengthSquared() <= 1e-4f || have.LengthSquared() <= 1e-4f) return 0;
            palmA = Vector3.Normalize(palmA);
            var haveN = Vector3.Normalize(have);
            float raw = MathF.Atan2(Vector3.Dot(Vector3.Cross(haveN, palmA), twistAxis), Vector3.Dot(haveN, palmA));
            return UnwrapTwist(raw);
        }

        // The raw twist angle, lifted to the revolution nearest the hand's current
        // twist and pushed into the unwound interval. The palm modes and the finger
        // aim both use this.
        float UnwrapTwist(float raw)
        {
            // After a break the current twist is the anchor; while following, the target is, so
            // successive targets stay on one revolution instead of flipping between equivalents.
            float prev = NoSmoothHandFollowForTest || !following ? armTwistNow[side] : armTwistTarget[side];
            while (raw - prev > MathF.PI) raw -= 2f * MathF.PI;
            while (raw - prev < -MathF.PI) raw += 2f * MathF.PI;
            if (!NoTwistUnwindForTest && MathF.Abs(raw) > ArmTwistMax)
            {
                // Trying the equivalent angle one revolution back: for example 200 degrees becomes
                // -160 degrees, which is kept only if that fits within the limit.
                float unwound = raw - MathF.Sign(raw) * 2f * MathF.PI;
                if (MathF.Abs(unwound) <= ArmTwistMax) raw = unwound;
            }
            // Tests get a hard clamp; the normal path uses a soft limit so the twist flattens out
            // near the limit instead of stopping dead.
            return NoSmoothHandFollowForTest ? Math.Clamp(raw, -ArmTwistMax, ArmTwistMax) : SoftLimit(raw, ArmTwistMax);
        }

        // The forearm's direction, elbow to wrist, for a given pole.
        Vector3 Forearm(Vector3 pole) => Vector3.Normalize((shoulder + reach * dist - ElbowPosition(shoulder, reach, pole, dist, upperLength, lowerLength)));

        // sideSign mirrors twist and swing for the left arm so the same angles in degrees mean the
        // same motion on both sides.
        armWristTwistNow[side] += (sideSign * wristTwist * MathF.PI / 180f - armWristTwistNow[side]) * Follow(0.12f);
        armWristBendNow[side] += (wristBend * MathF.PI / 180f - armWristBendNow[side]) * Follow(0.12f);
        armWristSwingNow[side] += (sideSign * wristSwing * MathF.PI / 180f - armWristSwingNow[side]) * Follow(0.12f);
        // What the wrist twist and bend put past their limits, and the share of it
        // the elbow can still take.
        float wristBefore = SpillOver(armTwistNow[side] + armWristTwistNow[side], ArmTwistMax) - SpillOver(armTwistNow[side], ArmTwistMax);
        float wristBendGap = SpillOver(armWristBendNow[side], WristBendMax);
        float twist = SoftLimit(wristBefore, 60f * MathF.PI / 180f);
        float extra = SoftLimit(wristBendGap, 60f * MathF.PI / 180f);
        // What is left beyond that goes to the shoulder.
        float carryAngle = SpillOver(wristBefore, 60f * MathF.PI / 180f);
        float carryBend = SpillOver(wristBendGap, 60f * MathF.PI / 180f);
        var palmNormal = armPalmNormal[side];

        // Turn the shoulder by the leftover: a roll for the twist, a yaw for the
        // bend, and carry the upper arm's shift into the wrist target.
        var shoulderTurn = Vector3.Zero;
        if (HasBone(shoulderBone))
        {
            if (carryAngle != 0f || carryBend != 0f)
            {
                Chain(shoulderBone, out _, out var shoulderPos);
                Chain(upperBone, out _, out var upperPos);
                // The yaw turns toward the side the last palm faced.
                float kSign = -MathF.Sign(Vector3.Dot(Vector3.Cross(Vector3.UnitY, upperPos - shoulderPos), palmNormal));
                // The shoulder's share is softly held to about 15 degrees and turned to degrees
                // for Roll and Yaw; sideSign mirrors it for the left arm.
                float dAlt = SoftLimit(carryAngle, 15f * MathF.PI / 180f) * 180f / MathF.PI * sideSign;
                float dYaw = SoftLimit(carryBend, 15f * MathF.PI / 180f) * 180f / MathF.PI * kSign;
                BlendBone(shoulderBone, Roll(right ? -dAlt : dAlt) * Yaw(dYaw) * (bonePosed[(int)shoulderBone] ? bonePose[(int)shoulderBone] : Quaternion.Identity), weight);
                Chain(upperBone, out _, out var upperAfter);
                // How far the upper arm's root moved when the shoulder turned; added to the wrist
                // target so the hand stays where it was asked to be.
                shoulderTurn = upperPos - upperAfter;
            }
        }

        // The unadjusted target is kept so smoothing can tell the asked-for point from the
        // pushed-out one.
        var requested = target;
        if (byHand) target = OutOfBody(target);
        // The hand target is held to the arm's reach.
        if (byHand && torsoKnown) target = LimitArmReach(right, target, MeasureArmBody(right, armLength, true));
        // Smoothing sees the pushed-out, range-limited target, with the requested one for
        // reference.
        if (!NoHandSmoothForTest) target = SmoothSolvedArm(side, requested, target, byHand, following, (float)avoidDt);

        // Raise the shoulder when the hand reaches up.
        if (HasBone(shoulderBone) && target.Y > 0.3f)
        {
            // Starts 0.3 above the target's origin height and grows 18 degrees per unit of height,
            // never past 12; for example y = 0.5 gives 3.6.
            float lift = Math.Min(12f, (target.Y - 0.3f) * 18f);
            BlendBone(shoulderBone, Roll(right ? -lift : lift) * (bonePosed[(int)shoulderBone] ? bonePose[(int)shoulderBone] : Quaternion.Identity), weight);
        }

        // Where the upper arm now is, and how long each arm segment is.
        var body = MeasureArmBody(right, armLength, byHand);
        shoulder = body.Shoulder;
        chest = body.Chest;
        var parentBone = ExistingParent(upperBone) ?? ChestBone;
        Chain(parentBone, out var parentRotation, out _);
        upperLength = body.UpperLength;
        lowerLength = body.LowerLength;

        // Where the wrist should end up, with the shoulder's shift carried along.
        var want = shoulder + BodyOffset(right, target, chest, armLength) + shoulderTurn;
        // A floor touch lowers the wrist partway toward FloorWristHeight of the
        // body's height.
        if (floor > 0f)
        {
            // A zero profile height falls back to the measured body height.
            float floorY = FloorWristHeight * (profile.Height > 0f ? profile.Height : bodyHeight);
            want.Y += (floorY - want.Y) * floor;
        }
        armWantForTest[side] = want;
        // The solvable wrist distance: no shorter than the segment difference (plus a small
        // margin) and held at 98.5 percent of full length, so the elbow never locks straight.
        float minReach = MathF.Abs(upperLength - lowerLength) + 0.001f;
        float maxReach = (upperLength + lowerLength) * 0.985f;
        var chestDown = Vector3.Transform(ToModel(-Vector3.UnitY), chest);

        // The pole the elbow's bend points toward, and this arm's side and forward
        // directions on the body.
        var pole = ArmPole(right, target, chest);
        var bodySide = BodyOffset(right, Vector3.UnitX, chest, 1f);

        // Push the elbow away from the chest and swivel it clear.
        var bodyForward = BodyOffset(right, Vector3.UnitZ, chest, armLength);
        float push = 0f;
        float swivel = 0f;
        // The finger aim's direction, measured before the elbow is solved, so the
        // clearance test probes the hand where it will actually point.
        Vector3 aimDir = Vector3.Zero;
        if (aim.Weight > 1e-3f && !NoAimClearanceForTest)
        {
            TryAimFinger(right, aim, chest, out aimDir);
        }
        // When no aim direction was found the clearance test gets zero aim weight, so an
        // unresolved aim does not bend the probe.
        float aimClear = aimDir.LengthSquared() > 1e-8f ? aim.Weight : 0f;
        if (torsoKnown)
            FindArmClearance(right, target, body, out push, out swivel, out _,
                byHand, aimDir, aimClear, aim.Rest * aim.Weight,
                shape == WorldVrmHandShape.Fist && !NoFistLengthForTest ? 0.55f : 1f);
        // A continuing touch eases to the solved push and swivel, while any other
        // re-solve sets them directly.
        if (following)
        {
            armPushNow[side] = SmoothDamp(armPushNow[side], push, ref armPushVelocity[side], 0.06f, 8f, (float)avoidDt);
            armSwivelNow[side] = SmoothDamp(armSwivelNow[side], swivel, ref armSwivelVelocity[side], 0.06f, 25f, (float)avoidDt);
        }
        else
        {
            armPushNow[side] = push;
            armSwivelNow[side] = swivel;
            // Velocities are zeroed so a later resumed follow starts from rest, not with a stale
            // speed.
            armPushVelocity[side] = armSwivelVelocity[side] = 0f;
        }
        // While the pair is stacked, each elbow takes up to the larger of the two
        // pushes.
        float elbowPush = armPushNow[side] + (Math.Max(armPushNow[side], armPushNow[1 - side]) - armPushNow[side]) * stackPairWeight;
        ElbowFrame(shoulder, want + bodyForward * elbowPush, minReach, maxReach, pole, bodySide, armSwivelNow[side], chestDown, out reach, out dist, out var aimPoint, byHand);
        // Stacking: slide the wrist forward, square to the reach line, and solve
        // again.
        if (stack != 0f)
        {
            var wristNow = shoulder + reach * dist;
            var stackR = bodyForward * stack;
            // Only the part of the forward slide square to the reach line moves the wrist
            // sideways; the part along it would just change the reach distance.
            var square = stackR - reach * Vector3.Dot(stackR, reach);
            float cross = square.LengthSquared() > 1e-10f
                ? Vector3.Dot(Vector3.Normalize(square), Vector3.Normalize(stackR))
                : 0f;
            // Below 0.05 the slide runs almost along the reach line and is used unchanged.
            if (cross > 0.05f)
                stackR = Vector3.Normalize(square) * stackR.Length() / MathF.Max(cross, 0.5f);
            ElbowFrame(shoulder, wristNow + stackR, minReach, maxReach, pole, bodySide, armSwivelNow[side], chestDown, out reach, out dist, out aimPoint, byHand);
        }
        // Swivel the elbow about the reach line by what the wrist cannot take; the
        // bend's share turns whichever way moves the forearm toward the palm.
        float firstTurn = 0f;
        // The non-short-circuit | means a hand touch takes this branch even with no bend overflow,
        // so firstTurn is still measured for StoreWristAxes.
        if (MathF.Abs(extra) > 1e-4f | byHand && palmNormal.LengthSquared() > 1e-6f)
        {
            // Probes which way a small 0.05 rad swivel about the reach line moves the forearm
            // relative to the last palm normal; the sign picks the swivel direction for the bend's
            // share.
            firstTurn = MathF.Sign(Vector3.Dot(Forearm(Vector3.Transform(aimPoint, Quaternion.CreateFromAxisAngle(reach, 0.05f))) - Forearm(aimPoint), palmNormal));
            twist += extra * firstTurn;
        }
        if (MathF.Abs(twist) > 1e-4f)
            aimPoint = Vector3.Normalize(Vector3.Transform(aimPoint, Quaternion.CreateFromAxisAngle(reach, twist)));
        // Ease the elbow's direction along with the hand.
        if (byHand && !NoHandSmoothForTest)
        {
            // When the hand is not driving, the elbow smoothing is marked off so a later hand
            // solve starts fresh.
            aimPoint = SmoothElbowDirection(side, reach, aimPoint, following, (float)avoidDt);
        }
        else
            armElbowOn[side] = false;
        var elbow = ElbowPosition(shoulder, reach, aimPoint, dist, upperLength, lowerLength);
        var wrist = shoulder + reach * dist;
        armSolvedForTest[side] = wrist;

        // Each segment turns its rest direction onto the solved one, with the palm's
        // side kept on the arm plane's normal.
        var upperDir = Vector3.Normalize(elbow - shoulder);
        // Also read by PalmTwist, which must run after this line.
        twistAxis = Vector3.Normalize(wrist - elbow);
        var normalAxis = Vector3.Normalize(Vector3.Cross(aimPoint, reach));
        var restUpperDir = Vector3.Normalize(RestPosition(lowerBone) - RestPosition(upperBone));
        var restLowerDir = Vector3.Normalize(RestPosition(handBone) - RestPosition(lowerBone));
        var palmRight = ToModel(right ? Vector3.UnitY : -Vector3.UnitY);
        var upperRotation = BasisRotation(restUpperDir, palmRight, upperDir, normalAxis);
        var lowerRotation = BasisRotation(restLowerDir, palmRight, twistAxis, normalAxis);
        var handRotation = lowerRotation;
        var aimRot = Quaternion.Identity;
        bool aimed = aim.Weight > 1e-3f && TryAimRotation(right, aim, chest, out aimRot);

        // The palm as the forearm alone leaves it, flattened across the forearm.
        have = Vector3.Transform(ToModel(-Vector3.UnitY), lowerRotation);
        have = have - twistAxis * Vector3.Dot(have, twistAxis);
        if (have.LengthSquared() > 1e-4f)
        {
            var palmNow = Vector3.Normalize(have);
            var refn = armTwistRef[side] - twistAxis * Vector3.Dot(armTwistRef[side], twistAxis);
            if (following && !NoTwistCarryForTest && refn.LengthSquared() > 1e-4f)
            {
                // When the forearm's own roll has turned the palm by more than
                // 0.35 rad since the last solve, the stored twist moves by the same
                // amount, so the hand keeps its facing.
                refn = Vector3.Normalize(refn);
                float lean = MathF.Atan2(Vector3.Dot(Vector3.Cross(refn, palmNow), twistAxis), Vector3.Dot(refn, palmNow));
                // Small drifts below 0.35 rad are left for the normal twist easing; only a larger
                // forearm roll is carried over.
                if (MathF.Abs(lean) > 0.35f)
                {
                    // Both the eased twist and its target shift, so the smoother sees no jump and
                    // the hand does not spin back through the forearm's roll.
                    armTwistNow[side] -= lean;
                    armTwistTarget[side] -= lean;
                }
            }
            // The reference is refreshed on every solve, so the next lean is measured from this
            // frame's palm.
            armTwistRef[side] = palmNow;
        }
        // The twist the palm mode asks for, blended while one mode gives way to
        // the next.
        float twistAngle = PalmTwist(palm.To);
        if (palm.T < 1f && palm.From != palm.To)
            twistAngle = PalmTwist(palm.From) + (twistAngle - PalmTwist(palm.From)) * palm.T;
        if (aimed)
        {
            // A finger aim pulls the twist toward the one its rotation needs.
            var aimTwist = UnwrapTwist(TwistAngle(aimRot * Quaternion.Inverse(lowerRotation), twistAxis));
            // Aim weight 1 takes the aim's twist outright; 0 leaves the palm mode's twist.
            twistAngle += (aimTwist - twistAngle) * aim.Weight;
        }
        // A continuing touch eases the twist toward the target, faster for a firm
        // grip; otherwise it follows directly.
        armTwistTarget[side] = twistAngle;
        if (NoSmoothHandFollowForTest || !following)
            armTwistNow[side] += (twistAngle - armTwistNow[side]) * Follow(0.12f);
        else
        {
            float firm = NoFirmGripForTest ? 0f : Math.Clamp(aim.Firm * aim.Weight, 0f, 1f);
            // At firm 1 the time constant drops from 0.12 s to about 0.035 s (0.12 - 0.085), and
            // the speed cap rises by 28, so a firm grip's twist catches up several times faster.
            float tau = 0.12f + -0.08499999f * firm;
            float cap = ArmTwistMaxSpeed + 28f * firm;
            armTwistNow[side] = SmoothDamp(armTwistNow[side], twistAngle, ref armTwistVelocity[side], tau, cap, (float)avoidDt);
        }
        // A break drops the damping velocity so the next follow starts from rest.
        if (!following) armTwistVelocity[side] = 0f;
        // The twist goes about the forearm: half of it on the forearm, all of it
        // on the hand.
        float palmEx = armTwistNow[side] + SoftLimit(armTwistNow[side] + armWristTwistNow[side], ArmTwistMax) - SoftLimit(armTwistNow[side], ArmTwistMax);
        if (MathF.Abs(palmEx) > 1e-4f)
        {
            var turn = Quaternion.CreateFromAxisAngle(twistAxis, palmEx * 0.5f);
            lowerRotation = turn * lowerRotation;
            handRotation = turn * lowerRotation;
        }
        if (aimed)
        {
            // Turn the hand part of the way toward the aim's rotation.
            var rf = Quaternion.Normalize(aimRot * Quaternion.Inverse(handRotation));
            // q and -q are the same rotation; keeping W non-negative makes the angle below the
            // short one, not the long one.
            if (rf.W < 0f) rf = Quaternion.Negate(rf);
            // The rotation angle left between the aim and the hand, always in 0..pi after the sign
            // flip above picks the shorter way round.
            float raw = 2f * MathF.Acos(Math.Clamp(rf.W, -1f, 1f));
            float adjustMax = 1.3613569f;
            // The correction is softly capped near 78 degrees before the aim weight scales it, so
            // a far-off aim never spins the hand fully onto it.
            float adjust = SoftLimit(raw, adjustMax) * aim.Weight;
            var rv = new Vector3(rf.X, rf.Y, rf.Z);
            if (raw > 1e-4f && rv.LengthSquared() > 1e-10f)
                handRotation = Quaternion.CreateFromAxisAngle(Vector3.Normalize(rv), adjust) * handRotation;
        }
        var handPalm = Vector3.Transform(ToModel(-Vector3.UnitY), handRotation);
        // Stored before tilt and bend, so the next solve's shoulder yaw and swivel sign read the
        // palm as the twist left it.
        armPalmNormal[side] = handPalm;
        // The hand tilt turns the palm about its own normal.
        float tilt = SoftLimit(armWristSwingNow[side], WristSwingMax);
        if (MathF.Abs(tilt) > 1e-4f)
            handRotation = Quaternion.CreateFromAxisAngle(handPalm, tilt) * handRotation;
        // The wrist bend tips the hand about the axis across the forearm and the
        // palm normal.
        float wristFlip = SoftLimit(armWristBendNow[side], WristBendMax);
        var wristMove = Vector3.Cross(twistAxis, handPalm);
        wristMove = wristMove.LengthSquared() > 1e-6f ? Vector3.Normalize(wristMove) : Vector3.Zero;
        if (MathF.Abs(wristFlip) > 1e-4f && wristMove != Vector3.Zero)
            handRotation = Quaternion.CreateFromAxisAngle(wristMove, wristFlip) * handRotation;
        if (byHand) StoreWristAxes(side, sideSign, twistAxis, reach, handPalm, palmEx, firstTurn, wristTwist, wristBend, wristSwing, handRotation);

        // Each bone gets its rotation relative to its parent.
        BlendBone(upperBone, Quaternion.Inverse(parentRotation) * upperRotation, weight);
        BlendBone(lowerBone, Quaternion.Inverse(upperRotation) * lowerRotation, weight);
        BlendBone(handBone, Quaternion.Inverse(lowerRotation) * handRotation, weight);

        // Fingers are set last, after the hand's own rotation.
        ApplyHandShape(right, shape, weight);
    }

    // The direction a palm faces for each mode, in model (unturned-face) space.
    private Vector3 PalmDirection(bool right, WorldVrmPalm palm, Vector3 target, Quaternion chest)
        => palm switch
        {
            WorldVrmPalm.Camera => ToModel(Vector3.UnitZ),
            WorldVrmPalm.Body => -ToModel(Vector3.UnitZ),
            WorldVrmPalm.Auto => BodyOffset(right, AutoPalm(target), chest, 1f),
            WorldVrmPalm.AutoFlipped => -BodyOffset(right, AutoPalm(target), chest, 1f),
            _ => Vector3.Zero,
        };

    // The palm direction that fits a touch point, in body space (x right, y up, z
    // toward the viewer), blended from a sideways base by the point's height,
    // depth and side.
    internal static Vector3 AutoPalm(Vector3 target)
    {
        // Smoothstep: 0 below 0, 1 above 1, with zero slope at both ends.
        static float Step(float x) { x = Math.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }
        // The palm turns toward the viewer over heights -0.05 to 0.25.
        float up = Step((target.Y + 0.05f) / 0.3f);
        float down = Step((-0.3f - target.Y) / 0.3f);
        // Forward points near the midline turn the palm downward; the effect fades out from x 0.25
        // to 0.5.
        float midline = Step((target.Z - 0.1f) / 0.25f) * (1f - Step((target.X - 0.25f) / 0.25f));
        float side = Step((-0.2f - target.X) / 0.4f) * (1f - up);
        float beyond = Step((target.X - 0.4f) / 0.4f);
        var raw = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(
            Vector3.Normalize(Vector3.Lerp(new Vector3(-1f, -0.35f, 0f), -Vector3.UnitY, beyond)),
            -Vector3.UnitZ, side), -Vector3.UnitZ, down * midline), Vector3.UnitZ, up);
        // If the blends cancel out, the palm falls back to facing the body.
        return raw.LengthSquared() > 1e-6f ? Vector3.Normalize(raw) : -Vector3.UnitZ;
    }

    // Turns off the reach range and the graded push-out, for tests.
    internal static bool NoReachRangeForTest { get; set; }

    // Keep a point with x below -0.05 out in front, up to RangeFront in z, fading
    // out above 0.9 and below -0.75.
    internal static Vector3 InReachRange(Vector3 target)
    {
        if (NoReachRangeForTest) return target;
        // Starts at x = -0.05 and is fully on by x = -0.4.
        float below = Ramp((-target.X - 0.05f) / 0.35f);
        if (below <= 0f) return target;
        float front = 1f - Ramp((target.Y - 0.9f) / 0.4f);
        float down = 1f - Ramp((-0.75f - target.Y) / 0.3f);
        float zone = RangeFront * below * front * down;
        if (target.Z < zone) target.Z = zone;
        return target;
    }

    // Pull a touch target out in front of the torso, so the hand does not pass
    // through it.
    internal static Vector3 OutOfBody(Vector3 target)
    {
        // Graded in x and y, so the push-out fades in rather than stepping.
        if (NoReachRangeForTest) return OutOfBodyBefore(target);
        float x = target.X, y = target.Y;
        float side = Ramp((y - 0.15f) / 0.1f);
        float belowSternum = Ramp((0.05f - x) / 0.12f);
        float beside = Ramp((-0.1f - x) / 0.12f);
        float zone = belowSternum + (beside - belowSternum) * side;
        // The zone fades out above y = 0.75 and below y = -0.95.
        float below = 1f - Ramp((y - 0.75f) / 0.15f);
        float above = Ramp((y + 0.95f) / 0.12f);

        // The front clearance is 0.3, rising to 0.36 in the upper zone, scaled by how deep the
        // point sits in the zone.
        float z = (0.3f + 0.06f * side) * zone * below * above;
        // The reach range applies first; the larger of the two z floors wins.
        target = InReachRange(target);
        if (target.Z < z) target.Z = z;
        return target;
    }

    private static Vector3 OutOfBodyBefore(Vector3 target)
    {
        if (target.X > 0.05f || target.X < -0.8f || target.Y < -0.95f || target.Y > 0.75f)
            return target;
        bool beside = target.Y > 0.2f;
        if (beside && (target.X > -0.1f || target.X < -0.6f))
            return target;
        float z = beside ? RangeFront : 0.30f;
        if (target.Z < z) target.Z = z;
        return target;
    }

    // The rotation that turns a rest direction and axis onto the requested
    // direction and axis.
    private static Quaternion BasisRotation(Vector3 restDir, Vector3 restAxis, Vector3 dir, Vector3 axis)
    {
        // Each axis is made orthogonal to its direction first, so the frames below are orthonormal
        // and the matrix is a pure rotation.
        restAxis = Vector3.Normalize(restAxis - restDir * Vector3.Dot(restAxis, restDir));
        axis = Vector3.Normalize(axis - dir * Vector3.Dot(axis, dir));
        // Orthonormal frames from each direction, its axis and their cross product;
        // the rotation is the rest frame's transpose times the requested frame.
        var restBinormal = Vector3.Cross(restDir, restAxis);
        var binormal = Vector3.Cross(dir, axis);
        var restFrame = new Matrix4x4(
            restDir.X, restDir.Y, restDir.Z, 0,
            restAxis.X, restAxis.Y, restAxis.Z, 0,
            restBinormal.X, restBinormal.Y, restBinormal.Z, 0, 0, 0, 0, 1);
        var frame = new Matrix4x4(dir.X, dir.Y, dir.Z, 0, axis.X, axis.Y, axis.Z, 0, binormal.X, binormal.Y, binormal.Z, 0, 0, 0, 0, 1);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(Matrix4x4.Transpose(restFrame) * frame));
    }

    // Ease every finger of one hand toward the requested shape's curl and spread.
    private void ApplyHandShape(bool right, WorldVrmHandShape shape, float weight)
    {
        // An out-of-range shape value is clamped to the first or last table entry.
        int id = Math.Clamp((int)shape, 0, shapeCurls.Length - 1);
        int h = right ? 1 : 0;
        // The hand's own shape state, so one side eases to a new shape and the other
        // does not drift at it; a side left alone since its last shape is set snaps
        // instead of chasing a time that ran away while it stood still.
        double dt = poseTimeSeconds - handShapeTime[h];
        handShapeTime[h] = poseTimeSeconds;
        bool shapeFollowing = Continues(dt, HandShapeRestartSeconds);
        // A 0.07 s time constant for the direct path; after a break, blend 1 snaps straight to the
        // shape.
        float blend = shapeFollowing ? 1f - MathF.Exp(-(float)dt / 0.07f) : 1f;
        for (int fi = 0; fi < 5; fi++)
        {
            if (!shapeFollowing || NoSmoothHandFollowForTest)
            {
                fingerCurlNow[h, fi] += (shapeCurls[id][fi] - fingerCurlNow[h, fi]) * blend;
                fingerSpreadNow[h, fi] += (shapeSpread[id][fi] - fingerSpreadNow[h, fi]) * blend;
                fingerCurlVelocity[h, fi] = fingerSpreadVelocity[h, fi] = 0f;
            }
            else if (dt > 0)
            {
                fingerCurlNow[h, fi] = SmoothDamp(fingerCurlNow[h, fi], shapeCurls[id][fi], ref fingerCurlVelocity[h, fi], 0.112f, 2000f, (float)dt);
                fingerSpreadNow[h, fi] = SmoothDamp(fingerSpreadNow[h, fi], shapeSpread[id][fi], ref fingerSpreadVelocity[h, fi], 0.112f, 2000f, (float)dt);
            }
            BendFinger(right, fi, fingerCurlNow[h, fi], fingerSpreadNow[h, fi], weight);
        }
    }

    private void BendFinger(bool right, int finger, float curl, float spread, float weight)
    {
        // Built on first use and then reused; rest positions are the only input.
        fingerAxes ??= BuildFingerAxes();

        for (int joint = 0; joint < 3; joint++)
        {
            var bone = WorldVrmBones.Finger(right, finger, joint);
            if (!HasBone(bone)) continue;
            var axis = fingerAxes[(int)bone];
            // A bone with no resolved axis stays as it was.
            if (axis == Vector3.Zero) continue; // no anatomical axis resolved

            // The thumb's first joint takes half the curl and its others 0.8; a
            // finger's last joint takes 0.7.
            float factor = finger == 0
                ? (joint == 0 ? 0.5f : 0.8f)
                : (joint == 2 ? 0.7f : 1f);
            var rotation = Quaternion.CreateFromAxisAngle(axis, curl * factor * MathF.PI / 180f);
            if (joint == 0 && spread != 0) // spread at the root joint
                rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (right ? spread : -spread) * MathF.PI / 180f) * rotation;
            BlendBone(bone, rotation, weight);
        }
    }

    // Finger-bend axes, indexed by bone, built once and reused every frame: the
    // cross of each bone's direction to its next joint with the palm's up (tilted
    // toward the viewer for the thumb). A last joint reuses its finger's previous
    // direction.
    private Vector3[] BuildFingerAxes()
    {
        // Sized to cover every bone index used below.
        var axes = new Vector3[55];
        var palmUp = ToModel(-Vector3.UnitY);
        var fingerUp = ToModel(-Vector3.UnitZ);
        for (int side = 0; side < 2; side++)
        {
            for (int finger = 0; finger < 5; finger++)
            {
                Vector3 knuckle = Vector3.Zero;
                for (int joint = 0; joint < 3; joint++)
                {
                    var bone = WorldVrmBones.Finger(side == 1, finger, joint);
                    if (!HasBone(bone)) continue;
                    // The last joint has no child; it keeps the direction carried over from the
                    // joint before it.
                    var child = joint < 2 ? WorldVrmBones.Finger(side == 1, finger, joint + 1) : bone;
                    if (joint < 2 && HasBone(child))
                    {
                        var fromBone = RestPosition(child) - RestPosition(bone);
                        if (fromBone.LengthSquared() > 1e-10f) knuckle = Vector3.Normalize(fromBone);
                    }

                    // Joints before any direction was found get no axis.
                    if (knuckle == Vector3.Zero) continue;
                    var rest = finger == 0 ? Vector3.Normalize(palmUp * 0.6f + fingerUp * 0.8f) : palmUp;
                    var cross = Vector3.Cross(knuckle, rest);
                    axes[(int)bone] = cross.LengthSquared() > 1e-8f ? Vector3.Normalize(cross) : Vector3.Zero;
                }
            }
        }
        return axes;
    }

    // The current weight of one facial expression.
    internal float ExpressionWeight(WorldVrmExpression expression) => expressions[(int)expression];

    internal Vector3 PalmFacingForTest(bool right)
    {
        var hand = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        var index = right ? WorldVrmBone.RightIndexProximal : WorldVrmBone.LeftIndexProximal;
        var middle = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
        var little = right ? WorldVrmBone.RightLittleProximal : WorldVrmBone.LeftLittleProximal;
        // NaN in every part marks a hand missing the bones to measure.
        if (!HasBone(hand) || !HasBone(index) || !HasBone(middle) || !HasBone(little)) return new Vector3(float.NaN);
        // The way the three proximal fingers point from the hand, in body axes with
        // x mirrored for the right hand.
        Vector3 Fan(Func<WorldVrmBone, Vector3> of) => of(index) + of(middle) + of(little);
        Vector3 Dir(WorldVrmBone bone)
        {
            Chain(bone, out _, out var p);
            Chain(hand, out _, out var handPos);
            return Vector3.Normalize(p - handPos);
        }
        Vector3 fan = Fan(Dir);
        // Flips the fan so that at rest it never points against the palm-down axis, whichever way
        // the model's rest fingers face.
        if (Vector3.Dot(Fan(RestPosition), ToModel(-Vector3.UnitY)) < 0f) fan = -fan;
        return new Vector3(
            Vector3.Dot(fan, ToModel(right ? -Vector3.UnitX : Vector3.UnitX)),
            Vector3.Dot(fan, ToModel(Vector3.UnitY)),
            Vector3.Dot(fan, ToModel(Vector3.UnitZ)));
    }

    // A bone's world translation, in model space.
    internal Vector3 BoneModelForTest(WorldVrmBone bone)
    {
        int i = boneNodes[(int)bone];
        // NaN when the bone has no node or no frame has been built yet.
        return i >= 0 && framed ? world[i].Translation : new Vector3(float.NaN);
    }

    internal int NodeCountForTest => world.Length;
    internal Vector3 NodeModelForTest(int node) => framed ? world[node].Translation : new Vector3(float.NaN);
    internal int FrameCountForTest { get; private set; }

    // A bone's resting direction after the current pose, in model space.
    internal Vector3 BoneDirectionForTest(WorldVrmBone bone, Vector3 rest)
    {
        int i = boneNodes[(int)bone];
        if (i < 0 || !framed) return new Vector3(float.NaN);
        // Takes the rest direction out of the bone's rest frame into model space before applying
        // the posed world matrix.
        var restModel = Vector3.Transform(rest, Quaternion.Inverse(restWorldRotations[i]));
        var posed = Vector3.TransformNormal(restModel, world[i]);
        // An almost zero result is returned as is rather than normalized.
        return posed.LengthSquared() > 1e-12f ? Vector3.Normalize(posed) : posed;
    }

    // From model space into body space.
    internal Vector3 ToBodyForTest(Vector3 model) => Vector3.Transform(model, rootYaw);
    internal Vector3 FromBodyForTest(Vector3 body) => ToModel(body);

    // A bone's position on screen through the current view-projection: 0..1 x
    // (right), y (down); NaN when the bone is missing or nothing is framed.
    internal Vector2 BoneOnScreen(WorldVrmBone bone)
    {
        int i = boneNodes[(int)bone];
        if (i < 0 || !framed)
            return new Vector2(float.NaN, float.NaN);
        var clip = Vector4.Transform(new Vector4(world[i].Translation, 1), viewProj);
        // Perspective divide, then clip -1..1 to 0..1, with y flipped so 0 is the top; a point
        // behind the camera (W at or below 0) gives no usable spot.
        return new Vector2(clip.X / clip.W * 0.5f + 0.5f, (1f - clip.Y / clip.W) * 0.5f);
    }
}
