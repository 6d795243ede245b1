/*
 * Poses a VRM character while it walks, and solves head-drag poses. Walk state fields drive
 * upper-body and foot offsets, and a damped spring smooths how far the hips are lowered. Static
 * tables of bones, finger shapes and jump keyframes serve the rest of the partial class. The
 * head-drag path runs in this order: PoseHeadStages restores the saved pose, then spreads bow,
 * tilt and turn from neck down to hips, leans the body, and reports how far the grabbed head point
 * moved. SolveHeadLever bisects over HeadLeverSink to find the pull angle for a requested sink.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace PribeZa
{
    internal sealed partial class WorldVrmInstance : IDisposable
    {
        /// <summary>
        /// Every arm and trunk offset is scaled by walkBlend, so nothing is applied at zero blend.
        /// Pelvis lag is the exception: it uses walkFeetBlend instead.
        /// </summary>
        private void ApplyWalkUpperBody()
        {
            if (walkBlend <= 0) return;
            float b = walkBlend;
            SetBone(WorldVrmBone.LeftUpperArm, Pitch(-walkArmLeft * b));
            SetBone(WorldVrmBone.RightUpperArm, Pitch(-walkArmRight * b));
            // Inward yaw is applied only for positive values, with opposite signs on the two
            // sides, so equal values move the two arms as mirror images.
            if (walkArmInLeft > 0) SetBone(WorldVrmBone.LeftUpperArm, Yaw(-walkArmInLeft * b));
            if (walkArmInRight > 0) SetBone(WorldVrmBone.RightUpperArm, Yaw(walkArmInRight * b));
            // Arms open for running, or once the elbow bends past 20, plus any jump
            // opening. Whichever drive is larger wins.
            float openL = RunArmOpen * MathF.Max(walkRun, Smoother((walkElbowLeft - 20f) / 40f)) + walkJumpOpen;
            // The elbow term feeds Smoother with (elbow - 20) / 40. An elbow of 20 or less gives
            // an input of 0 or below, 40 gives 0.5, and 60 gives 1.
            float openR = RunArmOpen * MathF.Max(walkRun, Smoother((walkElbowRight - 20f) / 40f)) + walkJumpOpen;
            if (openL > 0) SetBone(WorldVrmBone.LeftUpperArm, Roll(openL * b));
            if (openR > 0) SetBone(WorldVrmBone.RightUpperArm, Roll(-openR * b));
            if (walkElbowLeft > 0 || walkElbowRight > 0)
            {
                for (int side = 0; side < 2; side++)
                {
                    float bend = (side == 0 ? walkElbowLeft : walkElbowRight) * b;
                    if (bend <= 0) continue;
                    var arm = side == 0 ? WorldVrmBone.LeftUpperArm : WorldVrmBone.RightUpperArm;
                    var fore = side == 0 ? WorldVrmBone.LeftLowerArm : WorldVrmBone.RightLowerArm;
                    if (!HasBone(arm) || !HasBone(fore)) continue;
                    // The bend axis is perpendicular to both the rest upper-arm direction and
                    // BodyForward. The forearm therefore folds within the plane of the arm and the
                    // forward direction. Bend values are in degrees and are converted to radians
                    // below.
                    Vector3 axis = Vector3.Cross(RestPosition(fore) - RestPosition(arm), BodyForward);
                    // When the upper arm lies parallel to BodyForward, the cross product vanishes
                    // and no axis can be built, so that side is skipped.
                    if (axis.LengthSquared() < 1e-10f) continue;
                    SetBone(fore, Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis),
                        bend * MathF.PI / 180f));
                }
            }
            for (int side = 0; side < 2; side++)
            {
                // walkArmFree gates finger curling per side: 0 is left and 1 is right, matching
                // the side == 1 flag passed to BendFinger.
                float strength = b * walkArmFree[side];
                if (strength <= 0) continue;
                for (int k = 0; k < 5; k++)
                    BendFinger(side == 1, k, WalkFingerCurl[k] + (RunFingerCurl[k] - WalkFingerCurl[k]) * walkRun, 0, strength);
            }
            // Chest, neck and head counter-rotate by 0.5, 0.3 and 0.2 of the hips angle about the
            // same axis.
            Vector3 pelvisAxis = Vector3.Cross(BodyForward, BodySide);
            if (pelvisAxis.LengthSquared() > 1e-8f && MathF.Abs(walkPelvisLag) > 0.001f)
            {
                pelvisAxis = Vector3.Normalize(pelvisAxis);
                float along = walkPelvisLag * MathF.PI / 180f * walkFeetBlend;
                SetBone(WorldVrmBone.Hips, Quaternion.CreateFromAxisAngle(pelvisAxis, along));
                SetBone(WorldVrmBone.Chest, Quaternion.CreateFromAxisAngle(pelvisAxis, -0.5f * along));
                SetBone(WorldVrmBone.Neck, Quaternion.CreateFromAxisAngle(pelvisAxis, -0.3f * along));
                SetBone(WorldVrmBone.Head, Quaternion.CreateFromAxisAngle(pelvisAxis, -0.2f * along));
            }
            // Cross(BodySide, BodyForward) is the negation of pelvisAxis. A positive walkHipsYaw
            // therefore turns the opposite way to a positive walkPelvisLag about the same line.
            Vector3 yawAxis = Vector3.Cross(BodySide, BodyForward);
            if (yawAxis.LengthSquared() > 1e-8f && MathF.Abs(walkHipsYaw) > 0.001f)
            {
                yawAxis = Vector3.Normalize(yawAxis);
                float yaw = walkHipsYaw * b * MathF.PI / 180f;
                SetBone(WorldVrmBone.Hips, Quaternion.CreateFromAxisAngle(yawAxis, yaw));
                // Example: gain 0.5 and yaw 10° give trunkYaw 15°. Spine gets -6°, chest -9°, and
                // neck and head +2.5° each.
                float trunkYaw = (1f + walkShoulderGain) * yaw;
                SetBone(WorldVrmBone.Spine, Quaternion.CreateFromAxisAngle(yawAxis, -0.4f * trunkYaw));
                SetBone(WorldVrmBone.Chest, Quaternion.CreateFromAxisAngle(yawAxis, -0.6f * trunkYaw));
                SetBone(WorldVrmBone.Neck, Quaternion.CreateFromAxisAngle(yawAxis, 0.5f * walkShoulderGain * yaw));
                SetBone(WorldVrmBone.Head, Quaternion.CreateFromAxisAngle(yawAxis, 0.5f * walkShoulderGain * yaw));
            }
            if (MathF.Abs(walkPelvisList) > 0.001f)
            {
                // Spine and chest each take -0.55 of the hips roll.
                SetBone(WorldVrmBone.Hips, Roll(walkPelvisList * b));
                SetBone(WorldVrmBone.Spine, Roll(-0.55f * walkPelvisList * b));
                SetBone(WorldVrmBone.Chest, Roll(-0.55f * walkPelvisList * b));
            }
            if (MathF.Abs(walkLean) > 0.001f)
            {
                // hipLean is the share of lean given to the hips. Example: walkLean 10, walkRun 1
                // and b 1 give hips 3, spine 4.2, chest 2.8 and neck -5.
                float hipLean = walkRun * 0.3f;
                SetBone(WorldVrmBone.Hips, Pitch(walkLean * hipLean * b));
                SetBone(WorldVrmBone.Spine, Pitch(walkLean * 0.6f * (1 - hipLean) * b));
                SetBone(WorldVrmBone.Chest, Pitch(walkLean * 0.4f * (1 - hipLean) * b));
                SetBone(WorldVrmBone.Neck, Pitch(-walkLean * 0.5f * b));
            }
            if (MathF.Abs(walkSpineRoll) > 0.001f)
                SetBone(WorldVrmBone.Spine, Roll(walkSpineRoll * b));
        }
        /// <summary>
        /// Pulls each grounded foot target toward its walk offset by walkFeetBlend. At a blend of
        /// 1, the feet sit exactly on the walk offsets.
        /// </summary>
        private void BlendWalkFeet()
        {
            if (walkFeetBlend <= 0f) return;
            for (int side = 0; side < 2; side++)
                groundFoot[side] = Vector3.Lerp(groundFoot[side],
                    walkFootOffset[side], walkFeetBlend);
            groundFootMoved = true;
            // Bounce keeps whichever is larger, the existing ground bounce or the blended walk
            // bounce. Both balance values are zeroed while the feet are walk-driven.
            groundBounce = MathF.Max(groundBounce, walkBounce * walkFeetBlend);
            groundBalance[0] = groundBalance[1] = 0f;
        }
        /// <summary>
        /// Smooths the hip-lowering amount toward required and stores the result in walkHipLower
        /// and walkHipLowerVelocity for the next call. With no foot blend, it snaps to required and
        /// the spring rests. With zero walkDt, the value can only stay level or rise to required.
        /// </summary>
        private float SmoothWalkHipLower(float required)
        {
            walkLastRequired = required;
            if (walkFeetBlend <= 0)
            {
                walkHipLower = required;
                walkHipLowerVelocity = 0;
                return required;
            }
            if (walkDt <= 0)
            {
                walkHipLower = MathF.Max(walkHipLower, required);
                return walkHipLower;
            }
            if (required >= walkHipLower)
            {
                // Rising branch: x is at most zero here, and the step is a critically damped
                // spring with rate 20 * 1.75 = 35. Once the target is reached, velocity is zeroed
                // so no overshoot carries into later frames. Example: with clearance 1.6, the hip
                // may lag at most 0.0064 below required.
                float x = walkHipLower - required, v = walkHipLowerVelocity;
                float decay = MathF.Exp(-20f * 1.75f * walkDt);
                float nextX = (x + (v + 35f * x) * walkDt) * decay;
                float nextV = (v - (v + 35f * x) * 35f * walkDt) * decay;
                float clearance = profile.Height > 0 ? profile.Height : bodyHeight;
                // Two clamps keep the hip in a band. It never goes above the required value, and
                // it never lags more than 0.004 times the body height below it. Height
                // falls back to bodyHeight when the profile gives none.
                walkHipLower = MathF.Max(required - 0.004f * clearance,
                    MathF.Min(required, required + nextX));
                walkHipLowerVelocity = walkHipLower < required ? nextV : 0;
                return walkHipLower;
            }
            // Falling branch: a softer critically damped spring with rate 18 eases down from
            // above. The Max(0, down) clamp keeps it from dropping below required.
            float dx = walkHipLower - required, dv = walkHipLowerVelocity;
            float downDecay = MathF.Exp(-18f * walkDt);
            float down = (dx + (dv + 18f * dx) * walkDt) * downDecay;
            float downVelocity = (dv - (dv + 18f * dx)
                * 18f * walkDt) * downDecay;
            walkHipLower = required + MathF.Max(0, down);
            walkHipLowerVelocity = downVelocity;
            return walkHipLower;
        }
        /// <summary>
        /// Turns the foot by walkFootYaw degrees about Cross(forward, across). It then pitches by
        /// walkFootPitch degrees about the already-turned across axis, because the product applies
        /// yaw first. Identity is returned when forward and across are parallel.
        /// </summary>
        private Quaternion WalkFootRotation(int side, Vector3 forward, Vector3 across)
        {
            Vector3 axis = Vector3.Cross(forward, across);
            if (axis.LengthSquared() < 1e-8f) return Quaternion.Identity;
            axis = Vector3.Normalize(axis);
            Quaternion yaw = Quaternion.CreateFromAxisAngle(
                axis, walkFootYaw[side] * MathF.PI / 180f);
            Vector3 turned = Vector3.Transform(across, yaw);
            return Quaternion.CreateFromAxisAngle(turned,
                -walkFootPitch[side] * MathF.PI / 180f) * yaw;
        }
        private float WalkShear => walkActive ? walkShear : 0;
        /// <summary>
        /// Calls ApplyView only when the turn or the effective shear differs exactly from the
        /// values last applied. WalkShear counts as 0 while walking is inactive.
        /// </summary>
        internal void SyncViewForTest(float turn)
        {
            float shear = WalkShear;
            if (turn == appliedTurn && shear == walkShearApplied) return;
            appliedTurn = turn; walkShearApplied = shear; ApplyView();
        }
        /// <summary>
        /// Projects a model-space point with viewProj and divides by W. x is mapped from -1..1 to
        /// 0..1, and y is flipped so the top is 0. Example: NDC (0, 0) gives (0.5, 0.5), and NDC y
        /// = 1 gives 0.
        /// </summary>
        internal Vector2 FrameOfForTest(Vector3 model)
        {
            Vector4 v = Vector4.Transform(new Vector4(model, 1f), viewProj);
            return new Vector2((v.X / v.W + 1f) / 2f, (1f - v.Y / v.W) / 2f);
        }
        private bool WalkNeedsBottomPad => walkActive && (walkShear > .001f || walkBlend > 0);

        /// <summary>
        /// Each entry pairs a bone with the bone it runs toward, plus two numbers. Left and right
        /// entries carry identical numbers.
        /// </summary>
        private static readonly (WorldVrmBone, WorldVrmBone, float, float)[] MassSegments =
        {
            (WorldVrmBone.Hips, WorldVrmBone.Neck, 0.497f, 0.5f),
            (WorldVrmBone.LeftUpperArm, WorldVrmBone.LeftLowerArm, 0.028f, 0.436f),
            (WorldVrmBone.RightUpperArm, WorldVrmBone.RightLowerArm, 0.028f, 0.436f),
            (WorldVrmBone.LeftLowerArm, WorldVrmBone.LeftHand, 0.016f, 0.43f),
            (WorldVrmBone.RightLowerArm, WorldVrmBone.RightHand, 0.016f, 0.43f),
            (WorldVrmBone.LeftHand, WorldVrmBone.LeftMiddleProximal, 0.006f, 1f),
            (WorldVrmBone.RightHand, WorldVrmBone.RightMiddleProximal, 0.006f, 1f),
            (WorldVrmBone.LeftUpperLeg, WorldVrmBone.LeftLowerLeg, 0.1f, 0.433f),
            (WorldVrmBone.RightUpperLeg, WorldVrmBone.RightLowerLeg, 0.1f, 0.433f),
            (WorldVrmBone.LeftLowerLeg, WorldVrmBone.LeftFoot, 0.0465f, 0.433f),
            (WorldVrmBone.RightLowerLeg, WorldVrmBone.RightFoot, 0.0465f, 0.433f),
            (WorldVrmBone.LeftFoot, WorldVrmBone.LeftToes, 0.0145f, 0.5f),
            (WorldVrmBone.RightFoot, WorldVrmBone.RightToes, 0.0145f, 0.5f),
        };
        internal static bool HandFirstForTest { get; set; } = true;
        private static readonly WorldVrmBone[] GrabBones =
        {
            WorldVrmBone.Head, WorldVrmBone.Neck, WorldVrmBone.UpperChest, WorldVrmBone.Chest, WorldVrmBone.Spine,
            WorldVrmBone.LeftLowerArm, WorldVrmBone.LeftHand, WorldVrmBone.RightLowerArm, WorldVrmBone.RightHand,
            WorldVrmBone.LeftUpperLeg, WorldVrmBone.LeftLowerLeg, WorldVrmBone.LeftFoot,
            WorldVrmBone.RightUpperLeg, WorldVrmBone.RightLowerLeg, WorldVrmBone.RightFoot,
        };
        private static readonly WorldVrmBone[] TrunkChain =
        {
            WorldVrmBone.Spine, WorldVrmBone.Chest, WorldVrmBone.UpperChest, WorldVrmBone.Neck, WorldVrmBone.Head,
        };
        /// <summary>
        /// Fields per stage are bone, bow-front limit, bow-back limit, tilt limit and turn limit,
        /// in degrees, as HeadLeverSink destructures them. Stages run from neck down to hips, and
        /// each one takes its share before the remainder passes down.
        /// </summary>
        private static readonly (WorldVrmBone, float, float, float, float)[] HeadDragStages =
        {
            (WorldVrmBone.Neck, 50f, 40f, 30f, 60f),
            (WorldVrmBone.UpperChest, 12f, 8f, 10f, 15f),
            (WorldVrmBone.Chest, 12f, 8f, 10f, 15f),
            (WorldVrmBone.Spine, 15f, 10f, 12f, 20f),
            (WorldVrmBone.Hips, 50f, 15f, 0f, 0f),
        };
        /// <summary>
        /// Index-aligned with headDragSavedPose and headDragSavedPosed, which RestoreHeadDragPose
        /// reads by position.
        /// </summary>
        private static readonly WorldVrmBone[] HeadDragBones =
        {
            WorldVrmBone.Hips, WorldVrmBone.Spine, WorldVrmBone.Chest, WorldVrmBone.UpperChest,
            WorldVrmBone.Neck, WorldVrmBone.Head,
            WorldVrmBone.LeftUpperLeg, WorldVrmBone.LeftLowerLeg, WorldVrmBone.LeftFoot,
            WorldVrmBone.RightUpperLeg, WorldVrmBone.RightLowerLeg, WorldVrmBone.RightFoot,
        };
        /// <summary>
        /// Keyed weakly by clip, so each clip's cached balance data goes away once that clip is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldVrmClip, float[][]> balanceTables = new();
        private static readonly ConditionalWeakTable<WorldVrmClip, float[]> balancePeaks = new();
        /// <summary>
        /// The twist weights sum to 1.0 across the four trunk bones.
        /// </summary>
        private static readonly (WorldVrmBone, float)[] TwistBones =
        {
            (WorldVrmBone.Hips, 0.2f),
            (WorldVrmBone.Spine, 0.3f),
            (WorldVrmBone.Chest, 0.25f),
            (WorldVrmBone.UpperChest, 0.25f),
        };
        private static readonly WorldVrmBone[] BodyFollowBones =
        {
            WorldVrmBone.Hips, WorldVrmBone.Spine, WorldVrmBone.Chest, WorldVrmBone.UpperChest,
            WorldVrmBone.LeftUpperLeg, WorldVrmBone.LeftLowerLeg, WorldVrmBone.LeftFoot,
            WorldVrmBone.RightUpperLeg, WorldVrmBone.RightLowerLeg, WorldVrmBone.RightFoot,
        };
        private static readonly Vector3 ArmHome = new(0.4f, -0.85f, 0f);
        /// <summary>
        /// Eight rows of five per-finger values, row-aligned with shapeSpread. The second row is
        /// all zeros.
        /// </summary>
        private static readonly float[][] shapeCurls =
        {
            new[] { 15f, 20f, 22f, 24f, 26f },
            new float[5],
            new[] { 50f, 88f, 90f, 90f, 90f },
            new[] { 50f, 0f, 0f, 88f, 88f },
            new[] { 45f, 0f, 88f, 90f, 90f },
            new[] { 0f, 88f, 90f, 90f, 90f },
            new[] { 35f, 60f, 10f, 6f, 2f },
            new[] { 10f, 45f, 45f, 45f, 45f },
        };
        private static readonly float[][] shapeSpread =
        {
            new float[5],
            new[] { 0f, 6f, 0f, -5f, -10f },
            new float[5],
            new[] { 0f, 9f, -7f, 0f, 0f },
            new float[5],
            new float[5],
            new[] { 0f, 0f, 0f, -4f, -8f },
            new float[5],
        };
        internal static float WalkListScaleForTest { get; set; } = 1f;
        private static readonly float[] WalkFingerCurl = { 12f, 22f, 26f, 30f, 34f };
        private static readonly float[] RunFingerCurl = { 35f, 62f, 66f, 68f, 70f };
        /// <summary>
        /// Keyframes are (time, value) pairs in ascending time. The open, tuck and toe tables start
        /// after time zero.
        /// </summary>
        private static readonly (float, float)[] JumpSinkKeys =
        {
            (0f, 0f), (0.075f, 0.13f), (0.14f, 0f), (0.64f, 0f), (0.73f, 0.16f), (0.85f, 0f),
        };
        private static readonly (float, float)[] JumpArmKeys =
        {
            (0f, 0f), (0.09f, 35f), (0.27f, -72f), (0.42f, -58f), (0.62f, -30f), (0.72f, -15f), (0.85f, 0f),
        };
        private static readonly (float, float)[] JumpElbowKeys =
        {
            (0f, 0f), (0.09f, 30f), (0.27f, 50f), (0.45f, 35f), (0.66f, 25f), (0.85f, 0f),
        };
        private static readonly (float, float)[] JumpOpenKeys =
        {
            (0.12f, 0f), (0.3f, 1f), (0.6f, 1f), (0.8f, 0f),
        };
        private static readonly (float, float)[] JumpLeanKeys =
        {
            (0f, 0f), (0.085f, 14f), (0.2f, -4f), (0.4f, 0f), (0.66f, 3f), (0.74f, 12f), (0.85f, 0f),
        };
        private static readonly (float, float)[] JumpTuckKeys =
        {
            (0.12f, 0f), (0.24f, 0f), (0.42f, 1f), (0.6f, 0.2f),
        };
        private static readonly (float, float)[] JumpToeKeys =
        {
            (0.1f, 0f), (0.2f, 1f), (0.45f, 0.8f), (0.66f, 0.45f),
        };

        /// <summary>
        /// Orders draws by the material's render queue. Draws in the same queue are ordered by
        /// their Order value.
        /// </summary>
        private int CompareDraws(Draw a, Draw b)
        {
            int qa = Material(a.Material).RenderQueue, qb = Material(b.Material).RenderQueue;
            if (qa != qb) return qa.CompareTo(qb);
            return a.Order.CompareTo(b.Order);
        }
        /// <summary>
        /// PoseHeadStages calls this first, so repeated solver attempts start from the same saved
        /// pose. This also restores the hips node move when one exists, and resets chainKnown to
        /// false for every bone.
        /// </summary>
        private void RestoreHeadDragPose(ref HeadDragState r)
        {
            for (int i = 0; i < HeadDragBones.Length; i++)
            {
                int bone = (int)HeadDragBones[i];
                bonePose[bone] = headDragSavedPose[i]; bonePosed[bone] = headDragSavedPosed[i];
            }
            if (r.HipsNode >= 0 && nodeMove.Length > 0) nodeMove[r.HipsNode] = r.SavedMove;
            bodyMoved = r.SavedMoved; leanHeightDone = r.SavedHeight; Array.Clear(chainKnown);
        }
        private (float, float, float) PoseHeadStages(float bow, float tilt, float turnAngle, float weight, bool final, ref HeadDragState r)
        {
            // Budgets: the full bow, the tilt scaled by TiltShare, and the full turn. Each present
            // stage subtracts what it takes.
            RestoreHeadDragPose(ref r); float bowLeft = bow; float tiltLeft = tilt * r.TiltShare; float turnLeft = turnAngle;
            Span<float> b = stackalloc float[HeadDragStages.Length], bc = stackalloc float[HeadDragStages.Length], d2 = stackalloc float[HeadDragStages.Length];
            for (int i = 0; i < HeadDragStages.Length; i++)
            {
                // Hips counts only once the stance is known and the hips bone exists. The neck
                // stage counts if either the neck or the head exists.
                var (bone, depth, sd, td, yd) = HeadDragStages[i]; if (bone == WorldVrmBone.Hips ? stanceKnown && HasBone(WorldVrmBone.Hips) : bone == WorldVrmBone.Neck ? (HasBone(WorldVrmBone.Neck) || HasBone(WorldVrmBone.Head)) : HasBone(bone))
                {
                    b[i] = HeadStageBow(i, bowLeft);
                    bc[i] = SoftLimit(tiltLeft, td * (MathF.PI / 180f));
                    d2[i] = SoftLimit(turnLeft, yd * (MathF.PI / 180f));
                    bowLeft -= b[i]; tiltLeft -= bc[i]; turnLeft -= d2[i];
                }
            }
            // Stages are applied from the bottom up. Hips is skipped because its bow goes through
            // LeanBody below. The rotation composes tilt about r.Forward first, then bow about
            // r.Side, then turn about world Y, all scaled by weight.
            for (int i = HeadDragStages.Length - 1; i >= 0; i--)
            {
                if (b[i] == 0 && bc[i] == 0 && d2[i] == 0) continue;
                if (HeadDragStages[i].Item1 == WorldVrmBone.Hips) continue;
                var q = Quaternion.CreateFromAxisAngle(Vector3.UnitY, d2[i] * weight) * Quaternion.CreateFromAxisAngle(r.Side, b[i] * weight) * Quaternion.CreateFromAxisAngle(r.Forward, -bc[i] * weight);
                // When both neck and head exist, the neck stage is split into two half rotations,
                // one on each bone.
                var bone = HeadDragStages[i].Item1; if (bone == WorldVrmBone.Neck && HasBone(WorldVrmBone.Neck) && HasBone(WorldVrmBone.Head))
                {
                    var q2 = Quaternion.Slerp(Quaternion.Identity, q, .5f);
                    RotateBoneInWorld(WorldVrmBone.Neck, q2); RotateBoneInWorld(WorldVrmBone.Head, q2);
                }
                else RotateBoneInWorld(bone == WorldVrmBone.Neck ? WorldVrmBone.Head : bone, q);
            }
            // Trunk use sums the weighted absolute hips bow with the bow and tilt of the
            // spine-side stages (j = 1 to 3). The neck is left out. Ramp reaches its input of 1
            // when that sum is 0.35 rad.
            int hip = HeadDragStages.Length - 1; float actualBow = b[hip] * weight; float trunk = MathF.Abs(actualBow); for (int j = 1; j < hip; j++) trunk += (MathF.Abs(b[j]) + MathF.Abs(bc[j])) * weight; float actualTilt = tilt * r.TiltShare * weight; headTrunkUse = Ramp(trunk / 0.35f);
            // 0.2617994 rad is 15° and 1.0471976 rad is 60°, so the squat input is 0 at a 15° bow
            // and 1 at 75°. A test flag chooses whether weight is applied inside or outside
            // HeadSink.
            float ownSquat = HeadSquatLateForTest || bow <= 0 ? 0 : HeadSinkOutsideSolveForTest ? HeadSink((bow * weight - 0.2617994f) / 1.0471976f) : HeadSink((bow - 0.2617994f) / 1.0471976f) * weight;
            headDebug = (bow, weight, ownSquat, r.SquatByHeight, actualBow);
            // The squat is the largest of: a ramp on hips bow above 0.2 rad, the head's own squat,
            // and the weighted squat from height.
            float outwardSquat = MathF.Max(MathF.Max(Ramp((actualBow - 0.2f) / 0.6f), ownSquat), r.SquatByHeight * weight);
            if (final) outwardSquat = SmoothHeadSquat(outwardSquat);
            // The sideways lean points along r.Side with the sign of the tilt, ramping in as the
            // tilt passes 0.2 rad up to 0.8 rad.
            LeanBody(actualBow, 0, outwardSquat, r.Side * MathF.Sign(actualTilt) * Ramp((MathF.Abs(actualTilt) - 0.2f) / 0.6f), 0, headTrunkUse, false);
            // move is the gap between where the grabbed head point now sits and where it was
            // grabbed.
            Chain(WorldVrmBone.Head, out var rot, out var pos); var move = pos + Vector3.Transform(r.HeadLocal, rot) - r.Grabbed;
            // Returns how far the grabbed head point moved: downward drop, sideways along r.Side,
            // and forward along r.Forward.
            return (-move.Y, Vector3.Dot(move, r.Side), Vector3.Dot(move, r.Forward));
        }
        /// <summary>
        /// Estimates the sink for a total angle by walking the stages with the same split that
        /// PoseHeadStages uses. Each stage's lever factor is multiplied by the angle it takes. A
        /// bow uses the front or back limit according to the sign of the remaining angle. A forward
        /// bow also adds the squat term.
        /// </summary>
        private float HeadLeverSink(float total, bool tilt, ref HeadDragState r, ref HeadLeverState lever)
        {
            float left = total; float sinkDrop = 0;
            if (!tilt && total >= 0 && lever.sinkDrop > 0) sinkDrop += lever.sinkDrop * MathF.Max(HeadSquatLateForTest ? 0 : HeadSink((total - 0.2617994f) / 1.0471976f), r.SquatByHeight);
            for (int i = 0; i < HeadDragStages.Length; i++)
            {
                float drop = tilt ? headLeverTilt[i] : headLeverBow[i];
                if (drop <= 0) continue;
                var (_, bowFront, bowBack, td, _) = HeadDragStages[i]; float limit = tilt ? td : (left >= 0 ? bowFront : bowBack);
                if (limit <= 0) continue;
                float share = tilt ? SoftLimit(left, limit * (MathF.PI / 180f)) : HeadStageBow(i, left);
                left -= share; sinkDrop += drop * share;
            }
            return sinkDrop;
        }
        private float SolveHeadLever(float pulled, float share, float high, bool tilt, ref HeadDragState r, ref HeadLeverState lever)
        {
            // Zero is returned for a negligible pull (below 1e-5 of body height), a non-positive
            // share, or a zero reachable sink.
            float sign = MathF.Sign(pulled); float amount = MathF.Abs(pulled); if (amount <= 1e-5f * bodyHeight || share <= 0) return 0;
            float full = HeadLeverSink(sign * high * share, tilt, ref r, ref lever) * sign; if (full <= 0) return 0;
            // The target is softly capped below 0.999 of the sink at the full angle, so the
            // bisection always has a reachable target.
            amount = SoftLimit(amount, full * 0.999f); float low = 0;
            // Sixteen halvings narrow [0, high] by a factor of 65536. This assumes the sink grows
            // steadily with the angle.
            for (int i = 0; i < 16; i++)
            {
                float middle = (low + high) * .5f; if (HeadLeverSink(sign * middle * share, tilt, ref r, ref lever) * sign < amount) low = middle; else high = middle;
            }
            return sign * (low + high) * 0.5f;
        }
        /// <summary>
        /// Adds the clip's free-heel sample, weighted, to the running heel total. Missing clips,
        /// zero weight and empty tracks are ignored.
        /// </summary>
        private static void AddFreeHeel(WorldVrmClip? clip, float time, float weight, ref HeelBlend both)
        {
            if (clip == null || weight <= 0 || clip.FreeHeel.Length == 0) return;
            both.heel = both.heel + WorldVrmClipSampler.Sample(clip.FreeHeel, time, false, clip.Duration) * weight;
        }
        /// <summary>
        /// The first contributing clip (s.weight &lt;= 0) replaces the values, and later clips lerp
        /// toward theirs by w. Combined weight is 1 - (1 - a)(1 - w), so two clips at 0.5 give
        /// 0.75. The hand shape comes from the strongest clip, and on a tie the later clip wins.
        /// </summary>
        private void BlendArmClip(WorldVrmClip? clip, float time, float w, ref Vector3 target, ref WorldVrmHandShape shape, ref PalmBlend palm, ref float stack, ref HandAim aim, ref OtherAnchor other, ref ArmClipBlend s)
        {
            if (clip == null || w <= 0) return; var arm = clip.Arms[s.side]; if (arm == null) return;
            Vector3 value = ArmClipTarget(arm, time, false, clip.Duration, s.side == 1, HandAim.Of(arm, time, false, clip.Duration));
            target = s.weight > 0 ? Vector3.Lerp(target, value, w) : value;
            palm = PalmBlend.Mix(palm, PalmFacing(arm), w, s.weight <= 0);
            aim = HandAim.Mix(aim, HandAim.Of(arm, time, false, clip.Duration), w, s.weight <= 0);
            other = OtherAnchor.Mix(other, lastOtherAnchor[s.side], w, s.weight <= 0);
            stack = s.weight > 0 ? stack + (arm.Stack - stack) * w : arm.Stack;
            s.weight = 1 - (1 - s.weight) * (1 - w);
            if (w >= s.strongest) { s.strongest = w; shape = WorldVrmClipSampler.Shape(arm.Shapes, time); }
        }
        /// <summary>
        /// Rebuilds the elbow for a trial forward push and swivel. A hand tip is extended 0.35 *
        /// handScale * armLength past the wrist along the forearm, bent toward the finger aim when
        /// that has weight. The arm is then measured against the body with ArmBodyDepth.
        /// </summary>
        private float ElbowBodyDepth(float tryPush, float trySwivel, ref ElbowSearch c)
        {
            ElbowFrame(c.shape.Shoulder, c.wrist + c.forward * tryPush, c.minReach,
                c.maxReach, c.pole, c.outward, trySwivel, c.fallbackDown,
                out var side, out var length, out var down, c.soft);
            var elbowPos = ElbowPosition(c.shape.Shoulder, side, down, length, c.a, c.b);
            var wristPos = c.shape.Shoulder + side * length;
            var armDir = Vector3.Normalize(wristPos - elbowPos);
            if (c.fingerAimWeight > 0)
                armDir = Vector3.Normalize(Vector3.Lerp(armDir, c.fingerAim,
                    c.fingerAimWeight));
            return ArmBodyDepth(c.shape.Shoulder, elbowPos, wristPos,
                wristPos + armDir * (0.35f * c.handScale * c.shape.ArmLength), in c.shape);
        }
        /// <summary>
        /// Rest distance between the two bones, or 0 when either one is missing.
        /// </summary>
        private float MaxSpan(WorldVrmBone a, WorldVrmBone b)
            => (HasBone(a) && HasBone(b)) ? Vector3.Distance(RestPosition(a), RestPosition(b)) : 0f;
        /// <summary>
        /// Among head vertices (relative to the head) that lie within radius of (sideAt, y) in the
        /// plane of the side axis and world Y, picks the one farthest along frontAxis. Returns
        /// false and default when none falls inside.
        /// </summary>
        private bool FrontmostHeadPoint(float sideAt, float y, float radius, out Vector3 found, ref HeadShape vertices, ref HeadAxes c)
        {
            found = default;
            float best = float.MinValue;
            foreach (var raw in vertices.headVertices)
            {
                var rel = raw - vertices.head;
                float dx = Vector3.Dot(rel, c.sideAxis) - sideAt;
                float dy = rel.Y - y;
                if (dx * dx + dy * dy > radius * radius) continue;
                float depth = Vector3.Dot(rel, c.frontAxis);
                if (depth > best) { best = depth; found = rel; }
            }
            return best > float.MinValue;
        }
    }
}
