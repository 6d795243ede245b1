using System;
using System.Numerics;

namespace PribeZa;

internal sealed partial class WorldVrmInstance : IDisposable
{
    /// How far the grip point sits past the hand bone, per grip. Palm is a
    /// share of the hand-to-middle-knuckle gap; fingertip a share of the
    /// index finger's length, to its distal joint or its knuckle depending on
    /// the hand shape's curl.
    private float GripLength(bool right, WorldVrmGrip grip, WorldVrmHandShape shape)
    {
        var hand = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        // Without both bones, a share of the arm length stands in for the rest distance.
        float Rest(WorldVrmBone bone, float fallback) => HasBone(hand) && HasBone(bone)
            ? Vector3.Distance(RestPosition(hand), RestPosition(bone)) : fallback * ArmLength(right);
        var middleProximal = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
        var indexProximal = right ? WorldVrmBone.RightIndexProximal : WorldVrmBone.LeftIndexProximal;
        var indexDistal = right ? WorldVrmBone.RightIndexDistal : WorldVrmBone.LeftIndexDistal;
        return grip switch
        {
            WorldVrmGrip.Palm => 0.6f * Rest(middleProximal, 0.175f),
            WorldVrmGrip.Fingertip => shapeCurls[(int)shape][1] < 60f
                ? 1.1f * Rest(indexDistal, 0.35f) : 1.1f * Rest(indexProximal, 0.175f),
            _ => 0,
        };
    }

    /// The hit-testing forearm at the current pose, wrist first; false when the
    /// arm has no bones or no drawn frame yet.
    private bool TryForearm(bool right, out Vector3 wrist, out Vector3 direction)
    {
        direction = wrist = default;
        int shoulder = boneNodes[right ? (int)WorldVrmBone.RightUpperArm : (int)WorldVrmBone.LeftUpperArm];
        int hand = boneNodes[right ? (int)WorldVrmBone.RightHand : (int)WorldVrmBone.LeftHand];
        if (shoulder < 0 || hand < 0 || !framed) return false;
        wrist = world[hand].Translation;
        var axis = wrist - world[shoulder].Translation;
        // Shoulder and wrist at the same point give no arm direction.
        if (axis.LengthSquared() < 1e-10f) return false;
        direction = Vector3.Normalize(axis);
        return true;
    }

    /// Where this hand's grip point is on screen, as an offset from the wrist.
    /// False when the arm cannot be tracked.
    public bool TryGripOffsetOnScreen(
        bool right, WorldVrmGrip grip, WorldVrmHandShape shape, out Vector2 offset)
    {
        offset = default;
        if (!TryForearm(right, out var wrist, out var direction)) return false;
        float _;
        offset = OnScreen(wrist + direction * GripLength(right, grip, shape), viewProj, out _)
            - OnScreen(wrist, viewProj, out _);
        return true;
    }

    /// This hand's index-fingertip estimate and its direction along the arm,
    /// already on screen.
    public bool TryFingertipOnScreen(bool right, out Vector2 tip, out Vector2 direction)
    {
        direction = tip = default;
        if (!TryForearm(right, out var wrist, out var axis)) return false;
        float _;
        tip = OnScreen(wrist + axis * GripLength(right, WorldVrmGrip.Fingertip, WorldVrmHandShape.Open), viewProj, out _);
        var tail = OnScreen(wrist, viewProj, out _);
        // A degenerate on-screen arm falls back to pointing down the screen.
        direction = (tip - tail).LengthSquared() > 1e-10f ? Vector2.Normalize(tip - tail) : Vector2.UnitY;
        return true;
    }

    /// The node a bone maps to, for tests.
    internal int BoneNodeForTest(WorldVrmBone bone) => boneNodes[(int)bone];

    /// The tail bone's current on-screen position, for the spring drag test.
    internal Vector2 SpringTailOnScreenForTest(int node)
    {
        float _;
        return OnScreen(springs.TailForTest(node), viewProj, out _);
    }

    /// Which hand the press belongs to, by the least screen distance from the
    /// point to that hand's palm: false with no hand in range. A tie goes to
    /// the left hand.
    public bool TryPickHand(Vector2 screen, out bool right) => TryPickHand(screen, out right, out _);

    /// The nearer hand's screen distance to the point too.
    public bool TryPickHand(Vector2 screen, out bool right, out float nearest)
    {
        right = false;
        nearest = float.MaxValue;
        foreach (var side in new[] { false, true })
        {
            if (!TryForearm(side, out var wrist, out var direction)) continue;
            float _;
            var distance = ((OnScreen(
                wrist + direction * GripLength(side, WorldVrmGrip.Palm, WorldVrmHandShape.Open), viewProj, out _) - screen) * FrameSize).Length();
            // A hand counts only within a fifth of its arm length on screen, scaled by FrameSize.
            // On an equal distance the earlier left hand is kept because of the >= test.
            if (distance >= nearest || distance > 0.2f * ArmLength(side)) continue;
            nearest = distance;
            right = side;
        }
        return nearest < float.MaxValue;
    }

    /// The grab that carries the hand itself: the hand bone's node, at the
    /// palm's screen depth, with the distance measured in body heights. False
    /// when no hand is within reach or its bone has no node.
    public bool TryPickHandGrab(Vector2 screen, out int node, out float depth, out float distance)
    {
        node = -1;
        depth = 0;
        distance = float.MaxValue;
        if (!framed || !TryPickHand(screen, out var right, out var nearest)) return false;
        if (!TryForearm(right, out var wrist, out var direction)) return false;
        node = boneNodes[right ? (int)WorldVrmBone.RightHand : (int)WorldVrmBone.LeftHand];
        if (node < 0) return false;
        OnScreen(wrist + direction * GripLength(right, WorldVrmGrip.Palm, WorldVrmHandShape.Open),
            viewProj, out depth);
        // Without a known body height, the distance is returned unscaled.
        distance = bodyHeight > 0 ? nearest / bodyHeight : nearest;
        return true;
    }

    /// This hand's palm on screen, for the hit order that both tests share.
    internal Vector2 PalmOnScreenForTest(bool right)
    {
        return TryForearm(right, out var wrist, out var direction)
            ? OnScreen(wrist + direction * GripLength(right, WorldVrmGrip.Palm, WorldVrmHandShape.Open), viewProj, out _)
            : new Vector2(float.NaN);
    }

    /// Which node a press should grab: the hand first when that test hook is
    /// on, then the nearest spring tail, then the nearest body bone within the
    /// pick radius. False means nothing to grab. `springsOnly` limits the pick
    /// to spring tails; `headToo` adds the head back to it.
    public bool TryPickGrab(Vector2 screen, bool springsOnly, out int node, out float depth, bool headToo = false)
    {
        node = -1;
        depth = 0;
        if (!framed) return false;
        // The hand pick leaves node and depth written, so both are reset before falling through to
        // the spring tails.
        if (!springsOnly && HandFirstForTest && TryPickHandGrab(screen, out node, out depth, out _))
            return true; // the listener reaches for the hand bone itself
        node = -1;
        depth = 0;
        // Spring tails win over body bones whenever one lies within 6% of body height.
        if (springs.TryNearestTail(viewProj, screen, FrameSize, 0.06f * bodyHeight, out node, out depth))
            return true;
        node = -1;
        if (springsOnly && !headToo) return false; // no tail here
        float best = BonePickRadius * bodyHeight;
        foreach (var bone in GrabBones)
        {
            // In springs-only mode with headToo, the head is the only body bone considered.
            if (springsOnly && bone != WorldVrmBone.Head) continue;
            var candidate = boneNodes[(int)bone];
            if (candidate < 0) continue;
            float candDepth;
            float distance = ((OnScreen(world[candidate].Translation, viewProj, out candDepth) - screen) * FrameSize).Length();
            if (distance >= best) continue;
            best = distance;
            node = candidate;
            depth = candDepth;
        }
        return node >= 0;
    }

    /// This node is the head, by identity rather than by where the press landed.
    public bool IsHeadNode(int node) => node >= 0 && node == boneNodes[(int)WorldVrmBone.Head];

    /// The head by itself, without the body bones: the press has to land near
    /// the point an eye height above the head bone.
    public bool TryPickHead(Vector2 screen, out int node, out float depth)
    {
        node = boneNodes[(int)WorldVrmBone.Head];
        depth = 0;
        if (!framed || node < 0) return false;
        float height;
        // The press is compared against a point an eye height above the head bone. The depth
        // returned is still the head bone's own depth.
        if (((OnScreen(world[node].Translation + Vector3.UnitY * eyeHeight, viewProj, out height) - screen)
            * FrameSize).Length() > 0.10f * bodyHeight) return false;
        OnScreen(world[node].Translation, viewProj, out depth);
        return true;
    }

    /// A node's world position; false while no frame is up yet.
    public bool TryNodePosition(int node, out Vector3 position)
    {
        position = default;
        if (!framed || node < 0 || node >= world.Length) return false;
        position = world[node].Translation;
        return true;
    }

    /// The world position at a screen point and a depth read back from
    /// OnScreen; false when no frame is up to invert the projection against.
    public bool TryScreenToModel(Vector2 screen, float depth, out Vector3 position)
    {
        position = default;
        if (!framed || !Matrix4x4.Invert(viewProj, out var inverse)) return false;
        // The screen point is mapped from 0..1, with y pointing down, to clip space, with y
        // pointing up, before the inverse projection.
        var clip = Vector4.Transform(new Vector4(screen.X * 2 - 1, 1 - screen.Y * 2, depth, 1), inverse);
        // A near-zero W cannot be divided back into a position.
        if (MathF.Abs(clip.W) < 1e-6f) return false;
        position = new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
        return true;
    }

    /// Where the strongest grab on this arm's shoulder or hand pulls, relative
    /// to the shoulder in the chest's frame, in arm lengths and mirrored for
    /// the right arm. Returns that grab's weight, zero with none.
    private float ArmGrabTarget(WorldVrmMotionOverlay overlay, bool right, out Vector3 target)
    {
        target = default;
        if (overlay.GrabCount == 0) return 0;
        var shoulderBone = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        int shoulderNode = boneNodes[(int)shoulderBone];
        int handNode = boneNodes[right ? (int)WorldVrmBone.RightHand : (int)WorldVrmBone.LeftHand];
        float reach = ArmLength(right);
        if (reach <= 1e-4f || !HasBone(shoulderBone) || !HasBone(ChestBone)) return 0;
        float weight = 0;
        for (int i = 0; i < overlay.GrabCount; i++)
        {
            ref var grab = ref overlay.Grabs[i];
            if (grab.Node != handNode && grab.Node != shoulderNode) continue;
            // Only the heaviest grab on this arm sets the target. A later grab of equal weight
            // does not replace it.
            if (grab.Weight <= weight) continue;
            weight = grab.Weight;
            Chain(ChestBone, out var chest, out _);
            Chain(shoulderBone, out _, out var shoulderPosition);
            // The offset is taken into the chest's frame and measured in arm lengths, then turned
            // by rootYaw.
            var local = Vector3.Transform(
                Vector3.Transform(grab.Position - shoulderPosition, Quaternion.Inverse(chest)) / reach,
                rootYaw);
            // X is mirrored for the right arm, so both arms share one left-handed target space.
            target = new Vector3(right ? -local.X : local.X, local.Y, local.Z);
        }
        return weight;
    }

    /// Hands each grab to the chunk its node belongs to: the head, a torso
    /// link, or a leg. A head released this frame keeps returning on its own.
    private void ApplyBodyGrabs(WorldVrmMotionOverlay overlay)
    {
        bool headGrabbed = false;
        for (int i = 0; i < overlay.GrabCount; i++)
        {
            var grab = overlay.Grabs[i];
            bool applied = false;
            if (grab.Node == boneNodes[(int)WorldVrmBone.Head])
            {
                ApplyHeadGrab(in grab);
                headGrabbed = true;
                continue;
            }
            // Each grab is applied to at most one chunk. The head is checked first, then the
            // torso, then the legs.
            for (int link = 0; link < TrunkChain.Length && !applied; link++)
            {
                if (boneNodes[(int)TrunkChain[link]] != grab.Node) continue;
                ApplyTrunkGrab(TrunkChain[link], link, grab.Position, grab.Weight);
                applied = true;
            }
            for (int side = 0; side < 2 && !applied; side++)
            {
                var upper = side == 0 ? WorldVrmBone.LeftUpperLeg : WorldVrmBone.RightUpperLeg;
                var lower = side == 0 ? WorldVrmBone.LeftLowerLeg : WorldVrmBone.RightLowerLeg;
                var foot = side == 0 ? WorldVrmBone.LeftFoot : WorldVrmBone.RightFoot;
                if (grab.Node == boneNodes[(int)upper] || grab.Node == boneNodes[(int)lower])
                    ApplyLegGrab(upper, lower, grab.Position, grab.Weight);
                else if (grab.Node == boneNodes[(int)foot])
                    ApplyLegGrab(upper, foot, grab.Position, grab.Weight);
                else
                    continue;
                applied = true;
            }
        }
        // A head that was not grabbed this frame but is still returning is driven with a zero pull
        // at its last offset. ApplyHeadGrab then eases it back and clears headTailActive once it
        // is at rest.
        if (!headGrabbed && headTailActive)
        {
            int head = boneNodes[(int)WorldVrmBone.Head];
            if (head >= 0)
            {
                WorldVrmGrab returning = default;
                returning.Node = head;
                returning.Offset = headTailOffset;
                ApplyHeadGrab(in returning, tail: true);
            }
        }
    }

    internal bool NoHeadTailForTest { get; set; }

    /// The head is easing back after a release.
    internal bool HeadReturning => headTailActive && !NoHeadTailForTest;

    /// Pulls one torso link toward a grabbed point of its own bone, measured
    /// from the hips. The turn is split evenly over the links from the first
    /// up to the grabbed one; links the model lacks take no share.
    private void ApplyTrunkGrab(WorldVrmBone bone, int chainIndex, Vector3 target, float weight)
    {
        if (!HasBone(WorldVrmBone.Hips) || !HasBone(bone)) return;
        Chain(WorldVrmBone.Hips, out _, out var from3);
        Chain(bone, out _, out var to3);
        if (!TryGrabRotation(to3 - from3, target - from3, TrunkGrabMaxDegrees,
                weight, out var axis, out var angle)) return;
        int moving = 0;
        // moving is at least 1 here because HasBone(bone) passed above and bone is
        // TrunkChain[chainIndex].
        for (int i = 0; i <= chainIndex; i++) if (HasBone(TrunkChain[i])) moving++;
        // The angle is divided by the number of present links, not by chainIndex + 1. The full
        // turn is still reached when the model skips a link. Example: with three links and one
        // missing, a 30° turn gives 15° to each of the two present links.
        var step = Quaternion.CreateFromAxisAngle(axis, angle / moving);
        for (int i = 0; i <= chainIndex; i++)
            if (HasBone(TrunkChain[i])) RotateBoneInWorld(TrunkChain[i], step);
    }

    /// What one head-drag frame hands its stage solves.
    private struct HeadDragState
    {
        public Vector3 Forward;
        public Vector3 Side;
        public Vector3 Grabbed;
        public Vector3 HeadLocal;
        public float TiltShare;
        public int HipsNode;
        public Vector3 SavedMove;
        public bool SavedMoved;
        public float SavedHeight;
        public float SquatByHeight;
    }

    /// The head chunk: the pull on the grabbed point becomes a bow, a tilt and
    /// a turn, smoothed while the grab continues and posed over the head-drag
    /// stages. A grab that locks the head holds its orientation from the
    /// grab's start. With `tail` set the head eases back after a release until
    /// everything has settled.
    private void ApplyHeadGrab(in WorldVrmGrab grab, bool tail = false)
    {
        var state = new HeadDragState();
        if (!HasBone(WorldVrmBone.Head)) return;
        if (tail && NoHeadTailForTest) { headTailActive = false; return; }
        if (!tail)
        {
            headTailActive = true;
            headTailOffset = grab.Offset;
        }
        state.Forward = ToModel(Vector3.UnitZ);
        state.Side = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, state.Forward));
        Chain(WorldVrmBone.Head, out var headRotation, out var headPosition);
        Chain(HasBone(WorldVrmBone.Neck) ? WorldVrmBone.Neck : WorldVrmBone.Head,
            out _, out var pivot);
        state.Grabbed = headPosition + grab.Offset;
        state.HeadLocal = Vector3.Transform(state.Grabbed - headPosition, Quaternion.Inverse(headRotation));
        // The reach is floored at 5% of body height, so a grab on the pivot cannot divide the pull
        // by near zero.
        var dragReach = MathF.Max((state.Grabbed - pivot).Length(), 0.05f * bodyHeight);
        // During the tail the pull is zero, so the solves target rest and the smoothing carries
        // the return.
        var dragPull = tail ? Vector3.Zero : grab.Position - state.Grabbed;
        float pullBow = -dragPull.Y;
        float pullTilt = Vector3.Dot(dragPull, state.Side);
        // A grab off to one side of the head turns it rather than tilting it.
        float ambiguity = Ramp(MathF.Abs(Vector3.Dot(grab.Offset, state.Side)) / (0.06f * bodyHeight));
        float turn = ambiguity * pullTilt / (0.06f * bodyHeight);
        state.TiltShare = 1 - ambiguity;
        // The head-drag bones' poses are saved before any stage solve. PoseHeadStages can then
        // restore them between trial poses.
        for (int i = 0; i < HeadDragBones.Length; i++)
        {
            int node = (byte)HeadDragBones[i];
            headDragSavedPose[i] = bonePose[node];
            headDragSavedPosed[i] = bonePosed[node];
        }
        state.HipsNode = boneNodes[(int)WorldVrmBone.Hips];
        state.SavedMove = state.HipsNode >= 0 && nodeMove.Length > 0
            ? nodeMove[state.HipsNode] : Vector3.Zero;
        state.SavedMoved = bodyMoved;
        state.SavedHeight = leanHeightDone;
        state.SquatByHeight = HeadDragArcForTest || tail
            ? 0 : HeadSquatForHeight(grab.Position);
        float bow = 0;
        float tilt = 0;
        if (!HeadDragArcForTest)
        {
            // Each stage's lever: how far the grabbed point sits from its
            // joint, off the side axis for the bow and ahead of it for the tilt.
            for (int stage = 0; stage < HeadDragStages.Length; stage++)
            {
                var bone = HeadDragStages[stage].Item1;
                bool present = bone switch
                {
                    WorldVrmBone.Neck => HasBone(WorldVrmBone.Neck) || HasBone(WorldVrmBone.Head),
                    WorldVrmBone.Hips => stanceKnown && HasBone(WorldVrmBone.Hips),
                    _ => HasBone(bone),
                };
                headLeverBow[stage] = headLeverTilt[stage] = 0;
                if (!present) continue;
                bool split = bone == WorldVrmBone.Neck && HasBone(WorldVrmBone.Neck) && HasBone(WorldVrmBone.Head);
                for (int part = 0; part < (split ? 2 : 1); part++)
                {
                    // A split neck stage averages the levers from the neck and the head joints,
                    // half each. A model with no neck measures from the head.
                    Chain(part == 1 || bone == WorldVrmBone.Neck && !HasBone(WorldVrmBone.Neck)
                        ? WorldVrmBone.Head : bone, out _, out var joint);
                    var lever = state.Grabbed - joint;
                    float share = split ? 0.5f : 1f;
                    headLeverBow[stage] += share * (lever - state.Side * Vector3.Dot(lever, state.Side)).Length();
                    headLeverTilt[stage] += share * MathF.Max(0,
                        -Vector3.Dot(Vector3.Cross(state.Forward, lever), state.Side));
                }
            }
            float sinkDrop = HeadSinkOutsideSolveForTest || !stanceKnown ? 0 : LegLength() * 0.55f * 0.5f;
            // 0.017453292 converts degrees to radians. The knee sits at three quarters of the
            // first stage's range, and the pull grows more slowly past it.
            float bowKnee = (pullBow >= 0 ? HeadDragStages[0].Item2 : HeadDragStages[0].Item3)
                * 0.017453292f * 0.75f;
            bow = SolveHeadAxis(MathF.Sign(pullBow) * Heavier(MathF.Abs(pullBow), headLeverBow[0] * bowKnee),
                1f, HeadBowSearch, false, ref state, ref sinkDrop);
            float tiltKnee = HeadDragStages[0].Item4 * 0.017453292f * 0.75f;
            tilt = SolveHeadAxis(MathF.Sign(pullTilt) * Heavier(MathF.Abs(pullTilt), headLeverTilt[0] * tiltKnee),
                state.TiltShare, HeadTiltSearch, true, ref state, ref sinkDrop);
            turn = MathF.Sign(turn) * Heavier(MathF.Abs(turn), HeadDragStages[0].Item5 * 0.017453292f * 0.75f);
        }
        else
        {
            bow = pullBow / dragReach;
        }
        if (HeadDragArcForTest && state.TiltShare > 0 && MathF.Abs(pullTilt) > 1e-5f * bodyHeight)
        {
            // Bisects the tilt whose posed sideways reach meets the pull.
            float sign = MathF.Sign(pullTilt);
            float low = 0;
            float high = HeadTiltSearch;
            // When even the largest tilt in the search does not reach the pull, the result is
            // pinned at the maximum. The bisection is skipped.
            if (PoseHeadStages(bow, sign * high, turn, 1f, false, ref state).Item2 * sign - MathF.Abs(pullTilt) < 0)
            {
                low = high;
            }
            else
            {
                // Twelve halvings narrow the bracket to HeadTiltSearch / 4096.
                for (int step = 0; step < 12; step++)
                {
                    float middle = (low + high) * 0.5f;
                    if (PoseHeadStages(bow, sign * middle, turn, 1f, false, ref state).Item2 * sign - MathF.Abs(pullTilt) < 0)
                        low = middle;
                    else
                        high = middle;
                }
            }
            tilt = sign * (low + high) * 0.5f;
        }
        double elapsed = poseTimeSeconds - headDragTime;
        headDragTime = poseTimeSeconds;
        // A falling grab weight is treated as a release in progress. Only then is the input ramped
        // down, so a grab that is strengthening does not lag.
        bool shorterReach = grab.Weight < headGrabWeightBefore - 1e-5f;
        headGrabWeightBefore = grab.Weight;
        float inputWeight = HeadWeightOnOutputForTest ? 1 : shorterReach ? Ramp(grab.Weight) : 1;
        float outputWeight = HeadWeightOnOutputForTest ? Ramp(grab.Weight) : 1;
        // After a gap of more than 0.25 s this is a new drag. Values jump straight to the target
        // and velocities reset, so stale motion from an earlier drag is not carried over.
        bool continues = Continues(elapsed, 0.25);
        if (continues)
        {
            headBowNow = SmoothDamp(headBowNow, bow * inputWeight, ref headBowVelocity, 0.15f, 4f, (float)elapsed);
            headTiltNow = SmoothDamp(headTiltNow, tilt * inputWeight, ref headTiltVelocity, 0.15f, 4f, (float)elapsed);
            headTurnNow = SmoothDamp(headTurnNow, turn * inputWeight, ref headTurnVelocity, 0.15f, 4f, (float)elapsed);
        }
        else
        {
            headBowNow = bow * inputWeight;
            headTiltNow = tilt * inputWeight;
            headTurnNow = turn * inputWeight;
            headBowVelocity = headTiltVelocity = headTurnVelocity = 0;
        }
        state.SquatByHeight *= inputWeight;
        PoseHeadStages(headBowNow, headTiltNow, headTurnNow, outputWeight, true, ref state);
        Chain(WorldVrmBone.Head, out var headNow, out _);
        bool restarted = !continues;
        // A restarted drag drops any held lock. A new lock then records the head's orientation
        // from before this frame's pose instead of one from an old drag.
        if (restarted) headLockHeld = false;
        if (grab.LockHead && !headLockHeld)
        {
            // Mid-drag, the lock captures the head as posed this frame, so switching the lock on
            // does not snap the head back to where it was before the bend.
            headLockRotation = HeadLockAtStartForTest || restarted ? headRotation : headNow;
            headLockHeld = true;
        }
        else if (!grab.LockHead && headLockNow <= 0.001f)
        {
            headLockHeld = false;
        }
        float lockTarget = grab.LockHead ? 1 : 0;
        if (continues)
        {
            headLockNow = SmoothDamp(headLockNow, lockTarget, ref headLockVelocity, 0.12f, 20f, (float)elapsed);
        }
        else
        {
            headLockNow = lockTarget;
            headLockVelocity = 0;
        }
        headLockNow = Math.Clamp(headLockNow, 0f, 1f);
        if (headLockNow > 0.001f && headLockHeld)
        {
            // The correction is the turn from the current head back to the locked orientation. It
            // is eased in by the lock's blend and by the grab weight.
            var correction = (HeadLockAtStartForTest ? headRotation : headLockRotation) * Quaternion.Inverse(headNow);
            RotateBoneInWorld(WorldVrmBone.Head,
                Quaternion.Slerp(Quaternion.Identity, correction, headLockNow * Ramp(grab.Weight)));
        }
        // The tail ends only when every axis and the squat have settled in both value and
        // velocity. Stopping on the values alone would cut off a head still moving through zero.
        if (tail && MathF.Abs(headBowNow) < 0.0001f && MathF.Abs(headTiltNow) < 0.0001f
                && MathF.Abs(headTurnNow) < 0.0001f
                && MathF.Abs(headBowVelocity) < 0.001f && MathF.Abs(headTiltVelocity) < 0.001f
                && MathF.Abs(headTurnVelocity) < 0.001f
                && headSquatNow < 0.001f && MathF.Abs(headSquatVelocity) < 0.01f)
        {
            // Back at rest: the return is over.
            headBowNow = headTiltNow = headTurnNow = 0;
            headBowVelocity = headTiltVelocity = headTurnVelocity = 0;
            headSquatNow = headSquatVelocity = 0;
            headTailActive = false;
        }
    }

    internal bool NoHeadSquatSmoothForTest { get; set; }

    /// The head squat eased toward what this frame wants, kept in 0..1; a
    /// frame after a gap jumps straight there.
    private float SmoothHeadSquat(float want)
    {
        double elapsed = poseTimeSeconds - headSquatTime;
        headSquatTime = poseTimeSeconds;
        if (NoHeadSquatSmoothForTest || !Continues(elapsed, 0.25))
        {
            headSquatNow = want;
            headSquatVelocity = 0;
            return want;
        }
        headSquatNow = Math.Clamp(
            SmoothDamp(headSquatNow, want, ref headSquatVelocity, 0.09f, 6f, (float)elapsed), 0f, 1f);
        return headSquatNow;
    }

    internal bool HeadWeightOnOutputForTest { get; set; }

    internal bool HeadLockAtStartForTest { get; set; }

    /// A one-line readout of the last head drag, for tests.
    internal string HeadDragDebugForTest()
    {
        float hipsDrop = float.NaN;
        int hips = boneNodes[(int)WorldVrmBone.Hips];
        if (framed && hips >= 0 && bodyHeight > 0)
            hipsDrop = (restWorldPositions[hips].Y - world[hips].Translation.Y) / bodyHeight;
        return $"bow={headDebug.Item1 * 57.295776f:F1}° w={headDebug.Item2:F2} sinkByBow={headDebug.Item3:F3} sinkByHeight={headDebug.Item4:F3} "
            + $"hipsBow={headDebug.Item5 * 57.295776f:F1}° hipsDrop={hipsDrop * 100f:F2}% leanDone={leanHeightDone / Math.Max(bodyHeight, 1e-5f) * 100f:F2}% stance={stanceKnown}";
    }

    internal bool HeadSquatLateForTest { get; set; }

    internal bool HeadSinkOutsideSolveForTest { get; set; }

    /// How far the body sinks for a head pull: eased in over a small knee,
    /// saturating at one, scaled by the sink gain.
    private float HeadSink(float x)
    {
        if (x <= 0) return 0;
        const float knee = 0.08f;
        // Quadratic below the knee, then linear with matching slope. Dividing by 1 - knee/2 brings
        // x = 1 to exactly 1 before the clamp. Example: x = 0.04 gives 0.01 / 0.96, about 0.0104.
        float eased = x < knee ? x * x / (2 * knee) : x - knee / 2;
        eased = Math.Clamp(eased / (1 - knee / 2), 0f, 1f);
        // The 1 - (1 - e)² curve saturates smoothly at the gain when e reaches 1.
        return (HeadSinkOutsideSolveForTest ? HeadHeavyGain : 0.75f) * (1 - (1 - eased) * (1 - eased));
    }

    internal bool HeadBowLateBodyForTest { get; set; }

    /// The bow one head-drag stage takes of what is left, soft-limited to the
    /// stage's forward or backward range. The first stage gives part of a
    /// forward bow past 7.5° back.
    private float HeadStageBow(int stage, float left)
    {
        var limits = HeadDragStages[stage];
        float limit = (left >= 0 ? limits.Item2 : limits.Item3) * 0.017453292f;
        if (stage == 0 && left > 0 && !HeadBowLateBodyForTest)
        {
            // 0.1308997 rad is 7.5°. Past it, up to 35% of the excess is taken off this stage,
            // eased in over ArmSwivelStep.
            float over = left - 0.1308997f;
            float step = ArmSwivelStep;
            float eased = over <= 0 ? 0 : 0.35f * (over < step ? over * over / (2 * step) : over - step / 2);
            return SoftLimit(left - eased, limit);
        }
        return SoftLimit(left, limit);
    }

    /// Linear up to the knee and past it the heavy gain plus an eased extra,
    /// so a pull beyond the knee still grows but more slowly.
    internal static float Heavier(float pulled, float knee)
    {
        // A non-positive knee leaves the pull linear.
        if (pulled <= knee || knee <= 0) return pulled;
        float over = pulled - knee;
        float scale = knee * 1.5f;
        // Past the knee the slope is HeadHeavyGain plus an exponential extra that starts at 0.55
        // and decays. The added amount is capped at 0.55 × 1.5 × knee.
        return knee + HeadHeavyGain * over + 0.55f * scale * (1 - MathF.Exp(-over / scale));
    }

    internal bool HeadDragArcForTest { get; set; }

    /// One leg chunk: turns the upper bone so the reference bone's end heads
    /// for the grabbed point.
    private void ApplyLegGrab(WorldVrmBone upper, WorldVrmBone reference, Vector3 target, float weight)
    {
        if (!HasBone(upper) || !HasBone(reference)) return;
        Chain(upper, out _, out var from);
        Chain(reference, out _, out var to);
        if (!TryGrabRotation(to - from, target - from, LegGrabMaxDegrees, weight,
                out var axis, out var angle)) return;
        RotateBoneInWorld(upper, Quaternion.CreateFromAxisAngle(axis, angle));
    }

    /// The turn from one direction toward another about their cross product,
    /// soft-limited to the maximum angle and weighted. False where either
    /// direction is near zero or the two are parallel. Past a right angle the
    /// turn fades with the sine.
    private static bool TryGrabRotation(Vector3 fromDir, Vector3 toDir,
        float maxDegrees, float weight, out Vector3 axis, out float angle)
    {
        axis = default;
        angle = 0;
        if (fromDir.LengthSquared() < 1e-4f || toDir.LengthSquared() < 1e-4f) return false;
        fromDir = Vector3.Normalize(fromDir);
        toDir = Vector3.Normalize(toDir);
        var cross = Vector3.Cross(fromDir, toDir);
        float sine = cross.Length();
        if (sine < 1e-5f) return false;
        axis = cross / sine;
        float limit = maxDegrees * MathF.PI / 180f;
        var dot = Vector3.Dot(fromDir, toDir);
        // Past a right angle the turn is scaled by the sine, so a pull pointing nearly straight
        // back turns almost nothing. Near 180° the cross-product axis is unstable, and this keeps
        // that from flipping the limb.
        angle = limit <= 1e-6f ? 0 : SoftLimit(MathF.Atan2(sine, dot), limit) * weight;
        if (dot < 0 && !NoOppositeFadeForTest) angle *= sine;
        return true;
    }

    internal static bool NoOppositeFadeForTest { get; set; }

    /// Applies a world-frame rotation to a bone's pose by rebasing it into the
    /// parent's frame, then drops the cached chains.
    private void RotateBoneInWorld(WorldVrmBone bone, Quaternion rotation)
    {
        int index = (int)bone;
        var parentRotation = Quaternion.Identity;
        if (ExistingParent(bone) is { } parent) Chain(parent, out parentRotation, out _);
        var current = bonePosed[index] ? bonePose[index] : Quaternion.Identity;
        // The world rotation is conjugated by the parent's rotation into the parent's frame, then
        // applied ahead of the current local pose. Without the inverse parent the turn would be
        // about the wrong axes once any ancestor is rotated.
        bonePose[index] = Quaternion.Normalize(Quaternion.Inverse(parentRotation) * rotation * parentRotation * current);
        bonePosed[index] = true;
        // Every cached chain can depend on this bone, so all of them are dropped. A later Chain
        // call on any bone recomputes from the new pose.
        Array.Clear(chainKnown);
    }

    internal static bool NoGroundForTest { get; set; }

    internal static bool NoBeatGrooveForTest { get; set; }

    public void NoteSpeechPause(double now) => motion?.NoteSpeechPause(now);

    internal WorldVrmStyleShape StyleShape => styleShape;

    /// Blends the style shape toward the current style over 0.8 s with a
    /// smoothstep; the first call starts fully on it.
    private void UpdateStyle(WorldVrmMotionStyle style, double now)
    {
        if (double.IsNaN(styleChangedAt))
        {
            styleNow = style;
            styleShape = styleFrom = WorldVrmStyleShape.For(style);
            // The start time is backdated by the full blend, so t is already 1 and no blend plays
            // on the first call.
            styleChangedAt = now - 0.8f;
            return;
        }
        if (style != styleNow)
        {
            // A change mid-blend starts from the current mixed shape, so there is no jump.
            styleFrom = styleShape;
            styleNow = style;
            styleChangedAt = now;
        }
        float t = (float)Math.Clamp((now - styleChangedAt) / 0.8f, 0d, 1d);
        var target = WorldVrmStyleShape.For(styleNow);
        // The smoothstep t²(3 - 2t) eases the blend in and out. At t = 0.5 it gives 0.5.
        styleShape = WorldVrmStyleShape.Lerp(in styleFrom, in target, t * t * (3 - 2 * t));
    }

    internal static bool NoKneelForTest { get; set; }
    internal static bool NoHipShiftForTest { get; set; }
    internal static bool NoFootLiftForTest { get; set; }

    /// Samples the clip's kneel, hip shift, foot lifts and balance for this
    /// frame, scaled by the clip's weight; everything is zero without a clip.
    private void ClipLift(WorldVrmMotionOverlay overlay, float clipWeight)
    {
        // Everything is cleared first, so a frame with no clip or zero weight leaves no lift from
        // earlier frames.
        groundFootMoved = false;
        groundFoot[0] = groundFoot[1] = Vector3.Zero;
        groundHipShift = Vector3.Zero;
        groundBalance[0] = groundBalance[1] = 0;
        groundKneel = 0;
        if (clipWeight > 0 && overlay.Clip is { Kneel.Length: > 0 } kneelClip && !NoKneelForTest)
        {
            // Kneel is clamped to 0..1 and scaled by the eased clip weight. The hip shift and feet
            // are scaled linearly.
            groundKneel = Math.Clamp(WorldVrmClipSampler.Sample(kneelClip.Kneel,
            overlay.ClipTime, kneelClip.Loop, kneelClip.Duration), 0, 1) * Smooth01(clipWeight);
        }
        if (clipWeight > 0 && overlay.Clip is { HipShift.Length: > 0 } hipClip && !NoHipShiftForTest)
        {
            groundHipShift = WorldVrmClipSampler.Sample(hipClip.HipShift,
                overlay.ClipTime, hipClip.Loop, hipClip.Duration) * clipWeight;
        }
        if (NoFootLiftForTest || clipWeight <= 0 || overlay.Clip is not { } clip) return;
        if (clip.FootLeft.Length > 0)
        {
            groundFoot[0] = WorldVrmClipSampler.Sample(clip.FootLeft,
                overlay.ClipTime, clip.Loop, clip.Duration) * clipWeight;
        }
        if (clip.FootRight.Length > 0)
        {
            groundFoot[1] = WorldVrmClipSampler.Sample(clip.FootRight,
                overlay.ClipTime, clip.Loop, clip.Duration) * clipWeight;
        }
        groundFootMoved = groundFoot[0] != Vector3.Zero || groundFoot[1] != Vector3.Zero;
        for (int foot = 0; foot < 2; foot++)
        {
            if ((foot == 0 ? clip.FootLeft : clip.FootRight).Length <= 0) continue;
            if (NoBalanceLeadForTest)
            {
                groundBalance[foot] = LiftAmount(groundFoot[foot].Y);
                continue;
            }
            // The balance is the clip's balance table scaled by that foot's lift, weighted by the
            // clip.
            groundBalance[foot] = SampleBalance(BalanceTable(clip, foot, out float lift), overlay.ClipTime, clip.Loop, clip.Duration)
                * LiftAmount(lift * clipWeight);
        }
        BalanceProbeForTest?.Invoke(overlay.ClipTime, groundBalance[0], groundBalance[1]);
        // Balance alone marks the feet as moved, even when no foot offset was sampled.
        groundFootMoved |= groundBalance[0] > 0 || groundBalance[1] > 0;
    }
}
