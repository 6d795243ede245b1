using System;
using System.Numerics;

namespace PribeZa;

// The three frame steps Pose() calls: the walk, the overlay and the ground work.
internal sealed partial class WorldVrmInstance
{
    /// <summary>The clip's and talk gesture's free heel this frame (body heights), for the ground work.</summary>
    private float groundFreeHeel;

    /// <summary>The walk for this frame, from where the item's feet stand on screen: the root's
    /// velocity, the run share and the blend in and out, the feet stepped one at a time (lifted,
    /// swung to a landing ahead of the moving root, struck on the heel, rolled off the toe and
    /// pivoted on it as the body turns), the jump's crouch, tuck and arms, and the upper body's
    /// swing, lean, list and pelvis. The feet go to the ground work as offsets in body axes
    /// (side, up, forward) in body heights.</summary>
    private void UpdateWalk(in WorldVrmPoseInput input)
    {
        var loco = input.Locomotion;
        double now = input.TimeSeconds;
        walkDt = double.IsFinite(walkTime) && now > walkTime ? (float)Math.Min(now - walkTime, 0.1) : 0f;
        float Ease(float tau) => walkDt > 0f ? 1f - MathF.Exp(-walkDt / tau) : 0f;
        float height = profile.Height > 0f ? profile.Height : bodyHeight;
        float leg = MathF.Max(LegLength(), 0.05f);
        if (!framed || !loco.Wants || height <= 0f || !HasBone(WorldVrmBone.Hips) || !HasBone(WorldVrmBone.LeftFoot) || !HasBone(WorldVrmBone.RightFoot))
        {
            // Out of the walk: the blend fades, then the feet, arms and shear let go.
            walkBlend = walkFeetBlend = walkBlend < 0.01f ? 0f : walkBlend * (1f - Ease(0.2f));
            walkActive = walkBlend > 0f;
            if (!walkActive)
            {
                walkKnown = false;
                walkSpringOffset = default;
                if (!ArmsMoving()) ResetWalkArms();
            }
            DecayShear(now);
            return;
        }
        float turn = poseTurnDegrees;
        // The root on the floor in metres: across the screen, and the screen's height as depth.
        float perMeter = (float)loco.RectHeight / MathF.Max(frameHeight, 1e-3f);
        var root = new Vector2((float)loco.FootX, (float)(loco.FootY / WorldAvatarLocomotion.DepthScale)) / perMeter;
        bool jumping = loco.HasJump && double.IsFinite(loco.JumpElapsed);
        // A jump lifts the rect; that is no walk in depth.
        if (jumping && walkKnown) root.Y = walkRoot.Y;
        Span<Vector2> desired = stackalloc Vector2[2];
        for (int side = 0; side < 2; side++) desired[side] = BodyToFloor(WalkBase(side, height), turn);
        if (!walkKnown)
        {
            walkKnown = true;
            walkRoot = walkPrevRoot = root;
            walkVelocity = default;
            walkPrevTurn = turn;
            walkNextStepAt = now;
            for (int side = 0; side < 2; side++)
            {
                walkHold[side] = root + desired[side];
                walkHoldYaw[side] = turn;
                walkSwinging[side] = false;
                walkLandedAt[side] = double.NaN;
            }
        }
        if (walkDt > 0f) walkVelocity += ((root - walkRoot) / walkDt - walkVelocity) * Ease(0.08f);
        walkRoot = root;
        float speed = walkVelocity.Length();
        float walkSpeed = MathF.Sqrt(0.25f * 9.81f * leg), runSpeed = MathF.Sqrt(0.9f * 9.81f * leg);
        float ratio = speed / walkSpeed;
        WalkSpeedRatioForTest = ratio;
        bool moving = speed > 0.05f * walkSpeed;
        walkRun += (Math.Clamp((speed - walkSpeed) / (runSpeed - walkSpeed), 0f, 1f) - walkRun) * Ease(0.2f);
        float stride = leg * (StepLengthPerLeg + (RunStepLengthPerLeg - StepLengthPerLeg) * walkRun) * MathF.Min(1f, 0.35f + 0.65f * ratio);
        walkToeOffBack = 0.5f * stride;
        if (walkDt > 0f)
        {
            walkAccel += ((speed - walkLastSpeed) / walkDt - walkAccel) * Ease(0.15f);
            walkTurnRate = (float)WorldAvatarLocomotion.Wrap(turn - walkPrevTurn) / walkDt;
        }
        walkLastSpeed = speed;
        // Planted feet pivot on their toes by half of the body's turn.
        float turned = (float)WorldAvatarLocomotion.Wrap(turn - walkPrevTurn);
        walkPrevTurn = turn;
        for (int side = 0; side < 2; side++)
            if (!walkSwinging[side] && turned != 0f) PivotOnToe(side, turned * 0.5f, height);

        // One foot at a time steps, the one farthest from where it belongs, once the last has loaded.
        float e0 = FootError(0, root, desired, turn, leg), e1 = FootError(1, root, desired, turn, leg);
        if (!jumping && !walkSwinging[0] && !walkSwinging[1] && now >= walkNextStepAt
            && MathF.Max(e0, e1) > (moving ? 0.25f * stride : 0.08f * leg))
        {
            int next = e1 > e0 ? 1 : e0 > e1 ? 0 : walkNextFoot;
            walkSwinging[next] = true;
            walkSwingStart[next] = now;
            walkSwingLength[next] = Math.Clamp(0.8f * stride / MathF.Max(speed, 0.6f * walkSpeed), 0.2f, 0.55f);
            walkSwingFrom[next] = walkHold[next];
            walkSwingFromYaw[next] = walkHoldYaw[next];
            walkSwingVel0[next] = walkFootVel[next];
        }

        float swingHigh = 0f, list = 0f;
        for (int side = 0; side < 2; side++)
        {
            Vector2 at;
            float lift = 0f, yaw, pitch;
            if (walkSwinging[side])
            {
                at = SwingPosition(side, now, root, desired, stride, speed, leg, ratio, out float u, out var landing);
                float arc = MathF.Sin(MathF.PI * u);
                lift = (StepHeight(leg, ratio) + (RunStepHeight * leg - StepHeight(leg, ratio)) * walkRun) * arc;
                yaw = walkSwingFromYaw[side] + (float)WorldAvatarLocomotion.Wrap(turn - walkSwingFromYaw[side]) * SwingProgress(u);
                // Toes down as the foot leaves, up for the heel strike as it lands.
                pitch = -25f * MathF.Min(1f, ratio) * (1f - u) * (1f - u) + StrikeAngle(ratio, walkRun) * Smoother(u * 2f - 1f);
                walkPlantWeight[side] = 1f - arc;
                swingHigh = MathF.Max(swingHigh, arc);
                list += (side == 0 ? 4f : -4f) * arc * WalkListScaleForTest;
                if (u >= 1f)
                {
                    walkSwinging[side] = false;
                    walkHold[side] = landing;
                    walkHoldYaw[side] = turn;
                    walkLandedAt[side] = now;
                    walkStrike[side] = StrikeAngle(ratio, walkRun);
                    walkNextFoot = 1 - side;
                    walkNextStepAt = now + LoadingSeconds(walkRun) * (moving ? 0.5f : 2f);
                }
            }
            else
            {
                at = walkHold[side];
                yaw = walkHoldYaw[side];
                // The heel strike rolls flat over the loading time; a foot left behind lifts its heel on the toe.
                float strike = double.IsFinite(walkLandedAt[side])
                    ? walkStrike[side] * (1f - Smoother((float)((now - walkLandedAt[side]) / LoadingSeconds(walkRun)))) : 0f;
                float heel = HeelLift(side, now, leg, ratio);
                HeelPivot(heel, height, out float rise, out float ahead);
                lift = rise;
                at += BodyToFloor(new Vector2(0f, ahead), yaw);
                pitch = strike - heel;
                walkPlantWeight[side] = 1f;
            }
            if (walkDt > 0f) walkFootVel[side] = (at - walkPrevFootWorld[side]) / walkDt;
            walkPrevFootWorld[side] = at;
            Vector2 body = FloorToBody(at - root, turn) - WalkBase(side, 0f);
            walkFootOffset[side] = new Vector3(body.X, lift, body.Y) / height;
            walkFootYaw[side] = (float)WorldAvatarLocomotion.Wrap(yaw - turn);
            walkFootPitch[side] = pitch;
            walkTrailing[side] = walkSwinging[side] || !moving ? 0f : Ramp(BehindBody(side, root, turn, height) / MathF.Max(0.5f * stride, 1e-3f));
            walkToeFlat[side] = walkSwinging[side] ? 0f : 1f;
            walkArmFree[side] = 1f - IdleArmBusy(side);
        }

        // The jump: a crouch before and after, tucked feet and pointed toes in the air, the arms thrown.
        walkJumpAir = false;
        walkJumpOpen = 0f;
        float jumpSink = 0f, jumpArm = 0f, jumpElbow = 0f, jumpLean = 0f;
        if (jumping)
        {
            double t = loco.JumpElapsed;
            jumpSink = JumpCurve(t, JumpSinkKeys);
            jumpArm = JumpCurve(t, JumpArmKeys);
            jumpElbow = JumpCurve(t, JumpElbowKeys);
            jumpLean = JumpCurve(t, JumpLeanKeys);
            walkJumpOpen = JumpCurve(t, JumpOpenKeys) * RunArmOpen;
            walkJumpAir = WorldJumpTimeline.PhaseAt(t, out _) == WorldJumpPhase.Air;
            float tuck = JumpCurve(t, JumpTuckKeys), toe = JumpCurve(t, JumpToeKeys);
            for (int side = 0; side < 2; side++)
            {
                walkFootOffset[side].Y += tuck * 0.25f * leg / height;
                walkFootPitch[side] -= toe * 40f;
                if (walkJumpAir) walkPlantWeight[side] = 0f;
            }
        }

        // The blend: in while the feet have work, out once they stand home.
        bool feetBusy = moving || jumping || walkSwinging[0] || walkSwinging[1] || MathF.Max(e0, e1) > 0.08f * leg;
        walkBlend += ((feetBusy ? Math.Clamp(loco.Weight, 0f, 1f) : 0f) - walkBlend) * Ease(0.2f);
        walkFeetBlend = walkBlend;
        walkActive = walkBlend > 0f;

        // The upper body: the arms swing against the legs and lag at the elbow, the pelvis turns
        // with the forward leg and lists over the standing one, the trunk leans into speed.
        float phase = Math.Clamp((walkFootOffset[0].Z - walkFootOffset[1].Z) * height / MathF.Max(stride, 1e-3f), -1f, 1f);
        float amplitude = (14f + 24f * walkRun) * MathF.Min(1f, ratio);
        for (int side = 0; side < 2; side++)
        {
            DampedSpring(ref walkArmAngle[side], ref walkArmSpeed[side], (side == 0 ? -phase : phase) * amplitude + jumpArm, 12f, 0.6f, walkDt);
            DampedSpring(ref walkForeAngle[side], ref walkForeSpeed[side], walkArmAngle[side], 9f, 0.5f, walkDt);
        }
        walkArmLeft = walkArmAngle[0];
        walkArmRight = walkArmAngle[1];
        walkArmInLeft = walkArmInRight = 6f * walkRun;
        walkElbow = 12f + 60f * walkRun + jumpElbow;
        walkElbowLeft = walkElbow + 0.5f * MathF.Max(0f, walkForeAngle[0]);
        walkElbowRight = walkElbow + 0.5f * MathF.Max(0f, walkForeAngle[1]);
        walkHipsYaw = 5f * phase * MathF.Min(1f, ratio);
        walkShoulderGain = 0.6f;
        walkLean = 3f * MathF.Min(1f, ratio) + 9f * walkRun + Math.Clamp(walkAccel * 2f, -5f, 5f) + jumpLean;
        DampedSpring(ref walkPelvisList, ref walkListSpeed, list, 14f, 0.7f, walkDt);
        walkPelvisLag += (Math.Clamp(-walkTurnRate * 0.1f, -20f, 20f) - walkPelvisLag) * Ease(0.12f);
        walkBounce = 0.01f * MathF.Min(1f, ratio) * (1f - swingHigh) + 0.02f * walkRun * swingHigh + jumpSink;
        // The view shears depth onto the screen's height, as the floor does; the springs feel the move in depth.
        StepShear(walkActive ? (float)WorldAvatarLocomotion.DepthScale * walkFeetBlend : 0f, walkDt);
        walkSpringOffset = ToModel(Vector3.Transform(new Vector3(0f, 0f, (root - walkPrevRoot).Y),
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, -turn * MathF.PI / 180f)));
        walkPrevRoot = root;
        walkTime = now;
    }

    /// <summary>Lays the overlay over the frame's motion: the idle, talk and clip bodies and
    /// faces, the captured (VMC) body, face and eyes, the ground work, the grabs on the body, then
    /// both arms from their clips, hands and grabs, the trunk twisted, turned and leaned toward
    /// far reaches, and each arm solved.</summary>
    private void ApplyOverlay(WorldVrmMotionOverlay overlay, ref float eyeYaw, ref float eyePitch)
    {
        Array.Clear(chainKnown);
        RememberArmBase();
        var clip = overlay.Clip;
        float clipWeight = clip != null ? Math.Clamp(overlay.ClipWeight, 0f, 1f) : 0f;
        float clipTime = clip is { Loop: true, Duration: > 0f } ? overlay.ClipTime - MathF.Floor(overlay.ClipTime / clip.Duration) * clip.Duration : overlay.ClipTime;
        float talkTime = 0f, talkWeight = TalkActive ? talk.Weight : 0f;
        var talkClip = TalkActive ? talk.Clip(styleNow, out talkTime) : null;

        // Bodies and faces: the idle's poses and fidget (giving way to a clip), the talk gesture, then the clip.
        if (idle != null)
        {
            float share = 1f - clipWeight;
            AddIdleBody(idle.Previous, 0f, (1f - idle.Blend) * share);
            AddIdleBody(idle.Current, 0f, idle.Blend * share);
            AddIdleBody(idle.Fidget, idle.FidgetTime, idle.FidgetWeight * share);
        }
        AddIdleBody(talkClip, talkTime, talkWeight);
        AddIdleBody(clip, clipTime, clipWeight);
        if (overlay.FaceActive)
        {
            for (int i = 0; i < expressions.Length; i++)
            {
                float face = overlay.FaceExpressions[i];
                if (face > 0f) expressions[i] = overlay.FaceOverClip && !NoFaceOverClipForTest ? face : MathF.Max(expressions[i], face);
            }
        }
        // The captured body, fingers, face and eyes, by the capture's weight.
        float capture = Math.Clamp(overlay.CaptureWeight, 0f, 1f);
        if (capture > 0f)
        {
            for (int b = 0; b < overlay.CaptureHasBone.Length && b < bonePose.Length; b++)
                if (overlay.CaptureHasBone[b]) BlendBone((WorldVrmBone)b, overlay.CaptureRotations[b], capture);
            for (int f = 0; f < overlay.CaptureFingerCurl.Length; f++)
                if (float.IsFinite(overlay.CaptureFingerCurl[f])) BendFinger(f >= 5, f % 5, overlay.CaptureFingerCurl[f] * 90f, 0f, capture);
            for (int i = 0; i < expressions.Length && i < overlay.CaptureHasExpression.Length; i++)
                if (overlay.CaptureHasExpression[i]) expressions[i] += (overlay.CaptureExpressions[i] - expressions[i]) * capture;
            if (overlay.CaptureHasEyes)
            {
                eyeYaw += (overlay.CaptureEyeYaw - eyeYaw) * capture;
                eyePitch += (overlay.CaptureEyePitch - eyePitch) * capture;
            }
        }

        // The ground under the clip, then the grabs on head, trunk and legs.
        ClipLift(overlay, clipWeight);
        groundBounce = ClipBounce(overlay, clipWeight);
        var heel = new HeelBlend();
        AddFreeHeel(clip, clipTime, clipWeight, ref heel);
        AddFreeHeel(talkClip, talkTime, talkWeight, ref heel);
        groundFreeHeel = heel.heel;
        GroundStance();
        ApplyBodyGrabs(overlay);

        // Each arm: its clips blended (idle, talk, the overlay's), then the hand and a grab on it.
        double passed = poseTimeSeconds - reachTime;
        reachTime = poseTimeSeconds;
        bool following = Continues(passed, HandShapeRestartSeconds);
        float dt = following ? (float)passed : 0f;
        Span<ArmLayer> arms = stackalloc ArmLayer[2];
        Span<bool> pulled = stackalloc bool[2], aimed = stackalloc bool[2];
        Span<Vector3> points = stackalloc Vector3[2], aimPoints = stackalloc Vector3[2], shoulders = stackalloc Vector3[2];
        Quaternion chest = Quaternion.Identity;
        if (HasBone(ChestBone)) Chain(ChestBone, out chest, out _);
        for (int side = 0; side < 2; side++)
        {
            bool right = side == 1;
            ref var arm = ref arms[side];
            arm.Shape = WorldVrmHandShape.Relaxed;
            var s = new ArmClipBlend { side = side };
            if (idle != null)
            {
                BlendArmClip(idle.Previous, 0f, 1f - idle.Blend, ref arm.Target, ref arm.Shape, ref arm.Palm, ref arm.Stack, ref arm.Aim, ref arm.Other, ref s);
                BlendArmClip(idle.Current, 0f, idle.Blend, ref arm.Target, ref arm.Shape, ref arm.Palm, ref arm.Stack, ref arm.Aim, ref arm.Other, ref s);
                BlendArmClip(idle.Fidget, idle.FidgetTime, idle.FidgetWeight, ref arm.Target, ref arm.Shape, ref arm.Palm, ref arm.Stack, ref arm.Aim, ref arm.Other, ref s);
            }
            BlendArmClip(talkClip, talkTime, talkWeight, ref arm.Target, ref arm.Shape, ref arm.Palm, ref arm.Stack, ref arm.Aim, ref arm.Other, ref s);
            BlendArmClip(clip, clipTime, clipWeight, ref arm.Target, ref arm.Shape, ref arm.Palm, ref arm.Stack, ref arm.Aim, ref arm.Other, ref s);
            if (clipWeight > 0f && clip!.Arms[side] is { } track)
            {
                // A gripping arm aims across the prop; a floor touch and a touching contact come from the track.
                if (track.GripsProp) arm.Aim = HandAim.Mix(arm.Aim, ClipArmAim(clip, track, clipTime, right), clipWeight, false);
                if (track.FloorKeys.Length > 0) arm.Floor = WorldVrmClipSampler.Sample(track.FloorKeys, clipTime, false, clip.Duration) * clipWeight;
                if (track.Contact != WorldVrmHandTouch.None && TryContactFromWrist(right, arm.Aim, track.Contact, out var contact))
                    arm.Target -= contact * clipWeight;
            }
            var hand = overlay.Hands[side];
            var handAt = SmoothHandInput(side, hand.Target, hand.Weight > 0f);
            if (hand.Weight > 0f)
            {
                float w = Math.Clamp(hand.Weight, 0f, 1f);
                arm.Target = s.weight > 0f ? Vector3.Lerp(arm.Target, handAt, w) : handAt;
                arm.Shape = hand.Shape;
                arm.Palm = new PalmBlend(hand.Palm, hand.Palm, 1f);
                arm.WristTwist = hand.WristTwist;
                arm.WristBend = hand.WristBend;
                arm.WristSwing = hand.WristSwing;
                arm.ByHand = true;
                arm.Pull = w;
                s.weight = 1f - (1f - s.weight) * (1f - w);
            }
            float grab = ArmGrabTarget(overlay, right, out var grabbed);
            if (grab > 0f)
            {
                arm.Target = s.weight > 0f ? Vector3.Lerp(arm.Target, grabbed, grab) : grabbed;
                arm.ByHand = true;
                arm.Pull = MathF.Max(arm.Pull, grab);
                s.weight = 1f - (1f - s.weight) * (1f - grab);
            }
            arm.Weight = s.weight;
            // A pulled hand's point in the room, from the body as it stands before the trunk moves.
            pulled[side] = arm.ByHand && lastChainValid;
            if (!pulled[side]) continue;
            Chain(right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm, out _, out shoulders[side]);
            points[side] = shoulders[side] + BodyOffset(right, arm.Target, chest, ArmLength(right));
        }
        // Two hands on one prop follow the first hand's miss.
        var follow = GripFollow(overlay, clipWeight, arms[0].Aim);
        arms[0].Target += follow;
        arms[1].Target += new Vector3(-follow.X, follow.Y, follow.Z);
        stackPairWeight = NoStackPairFadeForTest ? (arms[0].Stack > 0f && arms[1].Stack > 0f ? 1f : 0f)
            : Math.Clamp(MathF.Min(arms[0].Stack * arms[0].Weight, arms[1].Stack * arms[1].Weight), 0f, 1f);

        // The trunk: twisted for a hand across the body, turned and leaned toward a far reach,
        // squatting for a low one; the pulled hands are measured again from the moved chest.
        if (lastChainValid)
        {
            ApplyTwist(TwistAcross(arms, aimPoints, aimed, following, dt));
            float reachMost = 0f, squat = 0f, bow = 0f, rise = 0f;
            Vector3 pull = default;
            Chain(HasBone(WorldVrmBone.Spine) ? WorldVrmBone.Spine : WorldVrmBone.Hips, out _, out var pivot);
            for (int side = 0; side < 2; side++)
            {
                float armLength = ArmLength(side == 1), want = 0f;
                Vector3 turn = default;
                if (pulled[side] && armLength > 1e-4f)
                {
                    Vector3 toward = points[side] - shoulders[side];
                    float length = toward.Length();
                    want = Ramp((length / armLength - ReachBeyondStart) / ReachRiseSpan) * arms[side].Pull;
                    Vector3 from = shoulders[side] - pivot, to = points[side] - pivot, axis = Vector3.Cross(from, to);
                    if (axis.LengthSquared() > 1e-10f)
                    {
                        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(from), Vector3.Normalize(to)), -1f, 1f));
                        turn = Vector3.Normalize(axis) * MathF.Min(angle, ReachTrunkMax * MathF.PI / 180f) * want;
                    }
                    squat = SoftMax(squat, SquatForHeight(points[side]) * arms[side].Pull);
                    if (length > 1e-5f)
                    {
                        bow = MathF.Max(bow, want * ReachBodyMax * MathF.PI / 180f * Ramp(-toward.Y / length));
                        rise = MathF.Max(rise, want * Ramp((toward.Y / armLength - ReachRiseStart) / ReachRiseSpan));
                        pull += toward / length * want;
                    }
                }
                reachNow[side] = following
                    ? SmoothDamp(reachNow[side], want, ref reachVelocity[side], want > reachNow[side] ? ReachRiseTau : ReachFallTau, ReachMaxSpeed, dt) : want;
                if (want <= 0f && reachNow[side] < 1e-4f) reachNow[side] = reachVelocity[side] = 0f;
                reachArm[side] = reachNow[side];
                reachArmPoint[side] = points[side];
                ApplyTrunkTurn(side, turn, following, dt);
                reachMost = MathF.Max(reachMost, reachNow[side]);
            }
            if (stanceKnown && (reachMost > 0f || squat > 0f))
                LeanBody(bow, 0f, SoftPositive(squat), pull, rise, Ramp(reachMost / ReachBalanceFull), true);
            RemeasureArms(arms, pulled, points, aimed, aimPoints);
        }

        for (int side = 0; side < 2; side++)
        {
            ref var arm = ref arms[side];
            if (arm.Weight > 0f)
                SolveArm(side == 1, arm.Target, arm.Shape, arm.Palm, arm.Weight, arm.ByHand,
                    arm.WristTwist, arm.WristBend, arm.Stack, arm.Aim, arm.Floor, arm.WristSwing);
        }
        UpdateAnchorCorrection(arms);
        if (HasBone(ChestBone))
        {
            Chain(ChestBone, out solvedChestRotation, out _);
            solvedChestKnown = true;
        }
    }

    /// <summary>The ground work after the rotations: the walk's feet laid over the clip's, the
    /// stance taken from the posed legs, each foot moved (body axes, body heights), turned and
    /// rolled on the heel as the walk asks, the free heel lifted on its toe, the kneel, the hips
    /// lowered by the bounce and shifted, the weight carried over the standing foot, the trailing
    /// heels raised and the hips lowered until the legs reach, and the legs solved onto the feet.</summary>
    private void GroundStance()
    {
        float freeHeel = groundFreeHeel;
        groundFreeHeel = 0f;
        if (NoGroundForTest || !HasBone(WorldVrmBone.Hips)) return;
        // Feet no clip moved this frame start from their stance.
        if (!groundFootMoved) groundFoot[0] = groundFoot[1] = Vector3.Zero;
        BlendWalkFeet();
        Array.Clear(chainKnown);
        CaptureStance();
        float heelDegrees = MathF.Max(0f, -IdleFreeHeel());
        if (!stanceKnown || !groundFootMoved && groundBounce <= 0f && groundHipShift == default
            && groundKneel <= 0f && heelDegrees <= 0f && freeHeel <= 0f) return;
        float height = profile.Height > 0f ? profile.Height : bodyHeight;
        Vector3 forward = BodyForward, across = BodySide;
        for (int side = 0; side < 2; side++)
        {
            Vector3 move = groundFoot[side] * height;
            plantAnkle[side] = stanceAnkle[side] + across * move.X + Vector3.UnitY * move.Y + forward * move.Z;
            if (walkFeetBlend <= 0f) continue;
            plantFoot[side] = Quaternion.Slerp(stanceFoot[side], WalkFootRotation(side, forward, across) * stanceFoot[side], walkFeetBlend);
            // A heel strike rolls the ankle over the heel.
            HeelRocker(MathF.Max(0f, walkFootPitch[side]) * walkPlantWeight[side], height, out float up, out float back);
            plantAnkle[side] += (Vector3.UnitY * up - forward * back) * walkFeetBlend;
        }
        // The free (left) heel rises about its toe.
        HeelPivot(heelDegrees, height, out float rise, out float ahead);
        plantAnkle[0] += Vector3.UnitY * (rise + freeHeel * height) + forward * ahead;
        float down = 0f;
        if (groundKneel > 0f) KneelFeet(groundKneel, forward, across, height, styleShape, out down, out _);
        if (down > 0f) KneelHips(forward, across, height, down);
        Vector3 shift = groundHipShift * height;
        MoveHips(across * shift.X + Vector3.UnitY * (shift.Y - groundBounce * height) + forward * shift.Z);
        // A lifting foot's weight goes over the other one.
        float lean = groundBalance[0] - groundBalance[1];
        if (lean != 0f && !NoLiftBalanceForTest)
        {
            Vector3 onto = plantAnkle[lean > 0f ? 1 : 0] - CenterOfMass();
            onto.Y = 0f;
            MoveHips(onto * MathF.Min(1f, MathF.Abs(lean)));
        }
        RaiseTrailingHeels();
        float required = 0f;
        for (int side = 0; side < 2; side++)
        {
            Chain(UpperLeg(side), out _, out var hip);
            Vector3 toAnkle = plantAnkle[side] - hip;
            float reach = LegReach(side), flat = new Vector2(toAnkle.X, toAnkle.Z).Length();
            // How far the hips must come down for this leg to reach its ankle.
            required = MathF.Max(required, -toAnkle.Y - MathF.Sqrt(MathF.Max(0f, reach * reach - flat * flat)));
        }
        float lower = SmoothWalkHipLower(MathF.Min(SmoothPositive(required, 0.01f * height), WalkMaxLower));
        if (lower > 0f) MoveHips(-Vector3.UnitY * lower);
        PlantLegs(forward, across, 0f);
    }
}
