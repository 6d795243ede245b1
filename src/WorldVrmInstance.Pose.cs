using System;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;
using System.Numerics;
using Windows.Graphics.DirectX;
using WinRT;
using WinVector3 = System.Numerics.Vector3;

namespace PribeZa
{
    sealed partial class WorldVrmInstance
    {

        private Vector3 FaceOffset(WorldVrmHandAnchor anchor, bool right)
        {
            // The learned face surface wins when known; the fallback below derives every point
            // from the mouth, the eye height and the eye half span alone.
            if (profile.SurfaceKnown && !NoFaceSurfaceForTest)
                return anchor switch
                {
                    WorldVrmHandAnchor.Mouth => profile.MouthSurface,
                    WorldVrmHandAnchor.Chin => profile.ChinSurface,
                    WorldVrmHandAnchor.Ear => right ? profile.EarRight : profile.EarLeft,
                    WorldVrmHandAnchor.CheekLow => right ? profile.CheekLowRight : profile.CheekLowLeft,
                    WorldVrmHandAnchor.HeadTop => profile.HeadTopKnown
                        ? profile.HeadTop
                        : (profile.EarLeft + profile.EarRight) * 0.5f
                          + Vector3.UnitY * (Vector3.Distance(profile.EarLeft, profile.EarRight) * 0.55f),
                    _ => right ? profile.CheekRight : profile.CheekLeft,
                };
            // Across is mirrored for the right side, so the same positive offsets put both hands
            // on their own side of the face.
            var across = ToModel(Vector3.UnitX) * (right ? -1f : 1f);
            var forward = ToModel(Vector3.UnitZ);
            var mouthOf = profile.Mouth;
            // Reach is the eye-to-mouth height, the unit the fallback scales its forward and
            // vertical offsets by, so the points follow the head's size.
            var reach = profile.Eyes.Y - mouthOf.Y;
            return anchor switch
            {
                WorldVrmHandAnchor.Mouth => mouthOf + forward *
                    (reach * 0.15f),
                WorldVrmHandAnchor.Chin => mouthOf - Vector3.UnitY * (reach * 0.6f),
                WorldVrmHandAnchor.Ear => new Vector3(mouthOf.X, profile.Eyes.Y, mouthOf.Z)
                    + across * (profile.EyeHalfSpan * 2.6f)
                    - forward * (reach * 0.9f),
                WorldVrmHandAnchor.CheekLow => new Vector3(mouthOf.X, mouthOf.Y + reach * 0.15f, mouthOf.Z)
                    + across * (profile.EyeHalfSpan * 0.9f)
                    - forward * (reach * 0.15f),
                WorldVrmHandAnchor.HeadTop => new Vector3(mouthOf.X, profile.Eyes.Y + profile.EyeHalfSpan * 2.9f, mouthOf.Z)
                    - forward * (reach * 0.9f),
                _ => new Vector3(mouthOf.X, mouthOf.Y + reach * 0.4f, mouthOf.Z)
                    + across * (profile.EyeHalfSpan * 1.15f)
                    - forward * (reach * 0.25f),
            };
        }

        /// <summary>Test-only: skip the learned face surface, forcing the heuristic fallback.</summary>
        internal static bool NoFaceSurfaceForTest { get; set; }

        /// <summary>The hand anchor's target from the shoulder, in the chest frame the
        /// arm system works in, in arm lengths and mirrored for the right side. False
        /// when the arm or the anchor point is missing.</summary>
        private bool TryAnchorFromShoulder(WorldVrmHandAnchor anchor, bool right, out Vector3 local)
        {
            // Cleared first so a false return never leaves a stale value in the out parameter.
            local = default;
            var upperBone = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
            var armLength = ArmLength(right);
            // A near-zero arm length would blow up the division into arm-length units below, so
            // such an arm counts as missing.
            if (!HasBone(upperBone) || armLength <= 0.0001f) return false;
            if (!TryAnchorPoint(anchor, right, out var target)) return false;
            Chain(upperBone, out var _, out var shoulder);
            Chain(ChestBone, out var chestRotation, out var _);
            // Into the chest frame first, then turned by the root yaw, then divided by the arm
            // length, so the result matches the units of the keyed arm targets.
            var expressed = Vector3.Transform(Vector3.Transform(target - shoulder, Quaternion.Inverse(chestRotation)), rootYaw) / armLength;
            // Mirroring X lets one set of keys drive both arms; the left side keeps its sign.
            local = new Vector3(right ? -expressed.X : expressed.X, expressed.Y, expressed.Z);
            return true;
        }

        /// <summary>Pulls an arm target onto its hand anchor by the clip's anchor weight,
        /// keeping the keyed motion relative to the anchor base, and records the touch
        /// the correction should follow.</summary>
        private Vector3 AnchorArmTarget(WorldVrmArmTrack arm, Vector3 target, Vector3 keyed, float time, bool loop, float duration, bool right)
        {
            // With no anchor the keyed target passes through untouched.
            if (arm.Anchor == WorldVrmHandAnchor.None || NoHandAnchorForTest) return target;
            // Without weight keys the anchor holds fully for the whole clip.
            var weight = arm.AnchorKeys.Length == 0 ? 1f : WorldVrmClipSampler.Sample(arm.AnchorKeys, time, loop, duration);
            if (weight <= 0f || !TryAnchorFromShoulder(arm.Anchor, right, out var anchorAt)) return target;
            // The keyed motion is kept as a delta from the anchor base, so a key equal to the base
            // lands exactly on the anchor plus its offset.
            var goal = anchorAt + arm.AnchorOffset + (keyed - arm.AnchorBase);
            var side = right ? 1 : 0;
            // The weight is clamped to 0..1 before it is stored, as it is for the blend below.
            if (arm.Anchor is WorldVrmHandAnchor.OtherHand or WorldVrmHandAnchor.OtherElbow or WorldVrmHandAnchor.OtherUpperArm)
                lastOtherAnchor[side] = new OtherAnchor(arm.Anchor, anchorAt, Math.Clamp(weight, 0f, 1f));
            if (arm.AnchorTouch != WorldVrmHandTouch.None)
            {
                // Only touching anchors get the eased correction, so the hand meets the anchor
                // with its touch point rather than its wrist.
                goal += anchorCorrection[side];
                // The strongest anchor this frame wins the side's touch record; the record is
                // reset to zero after each correction update.
                if (weight > anchorSeenWeight[side])
                {
                    anchorSeenWeight[side] = weight;
                    anchorSeen[side] = arm.Anchor;
                    anchorTouch[side] = arm.AnchorTouch;
                    // Without a set contact the touch aims a little forward of the anchor point
                    // instead of at its offset.
                    anchorWantOffset[side] = arm.Contact != default ? arm.AnchorOffset : new Vector3(0f, 0f, 0.03f);
                }
            }
            // Weights above 1 would overshoot past the goal, so the blend is clamped.
            return Vector3.Lerp(target, goal, Math.Clamp(weight, 0f, 1f));
        }

        /// <summary>Test-only: skip the touch correction of anchored hands.</summary>
        internal static bool NoAnchorTouchForTest { get; set; }

        /// <summary>Anchor correction per side: the gap between the anchor target and
        /// where the hand's touch point actually is, both from the shoulder, eased into
        /// an offset that the following frames add to the anchored target.</summary>
        private void UpdateAnchorCorrection(ReadOnlySpan<ArmLayer> arms)
        {
            // The time is stored before the step check, so a skipped frame does not leave a large
            // gap for the next call.
            var dt = poseTimeSeconds - anchorCorrectedAt;
            anchorCorrectedAt = poseTimeSeconds;
            // Non-finite, backward or long gaps of a quarter second or more give a zero step,
            // which freezes the correction instead of jumping it.
            var step = double.IsFinite(dt) && dt > 0 && dt < 0.25 ? (float)dt : 0f;
            for (int n = 0; n < 2; n++)
            {
                var right = n == 1;
                // The gate opens only once both the anchor weight and the arm weight pass 0.6 and
                // reaches full strength at 1; a pulling arm shuts it.
                var gate = NoAnchorTouchForTest || arms[n].Pull > 0f ? 0f
                    : Ramp((anchorSeenWeight[n] - 0.6f) / 0.4f) * Ramp((arms[n].Weight - 0.6f) / 0.4f);

                // With a zero step nothing moves, but the seen weight below is still reset.
                if (step > 0)
                {
                    if (gate > 0 && TryAnchorFromShoulder(anchorSeen[n], right, out var place)
                        && TryTouchFromShoulder(right, anchorTouch[n], out var touchAt))
                    {
                        var need = place + anchorWantOffset[n];
                        // The gap is eased in with a 0.12 s time constant: at 60 fps about 13% of
                        // the gap is taken per frame, scaled again by the gate.
                        var contactTarget = anchorCorrectionWant[n]
                            + (need - touchAt)
                            * (1f - MathF.Exp(-step / 0.12f)) * gate;
                        // A contact may only press or hold, never back away far.
                        contactTarget.Z = MathF.Max(contactTarget.Z, -0.06f);
                        // The wanted correction is capped at 0.15 arm lengths, keeping its
                        // direction; for example a length of 0.3 is halved.
                        var m = contactTarget.Length(); anchorCorrectionWant[n] = m > 0.15f ? contactTarget * (0.15f / m) : contactTarget;
                    }
                    // Without a live gate the wanted correction decays back toward zero.
                    anchorCorrectionWant[n] *= 1f - (1f - gate) * (1f - MathF.Exp(-step / 0.2f));
                    // SmoothDamp eases the applied correction toward the wanted one over about
                    // 0.08 s, limited to a speed of 4 per second.
                    anchorCorrection[n] = SmoothDamp(anchorCorrection[n], anchorCorrectionWant[n],
                        ref anchorCorrectionVelocity[n], 0.08f, 4.0f, step);
                }
                // The touch record is rebuilt each frame by AnchorArmTarget, so a side no anchored
                // clip touches drops to zero weight.
                anchorSeenWeight[n] = 0f;
            }
        }

        /// <summary>The hand's touch point (fingertip, knuckle or palm) from the
        /// shoulder, in the same chest frame and arm-length units as the anchor.</summary>
        private bool TryTouchFromShoulder(bool right, WorldVrmHandTouch touch, out WinVector3 local)
        {
            local = default;
            var upperBone = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
            var wristBone = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
            // The fingertip uses the index distal joint; knuckle and palm start from the middle
            // proximal joint.
            var touchBone = touch == WorldVrmHandTouch.Fingertip
                ? (right ? WorldVrmBone.RightIndexDistal : WorldVrmBone.LeftIndexDistal)
                : (right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal);
            var armLength = ArmLength(right);
            if (!HasBone(upperBone) || !HasBone(wristBone) || !HasBone(touchBone) || armLength <= 0.0001f) return false;
            Chain(upperBone, out var _, out var shoulder);
            Chain(wristBone, out var wristRotation, out var wristPoint);
            Chain(touchBone, out var _, out var tipBone);
            WinVector3 touchPoint;
            if (touch == WorldVrmHandTouch.Fingertip)
            {
                var phalanxBone = right ? WorldVrmBone.RightIndexIntermediate : WorldVrmBone.LeftIndexIntermediate;
                if (HasBone(phalanxBone))
                {
                    Chain(phalanxBone, out var _, out var knuckle);
                    // The tip is extrapolated one phalanx length past the distal joint, since the
                    // distal joint sits at its base.
                    touchPoint = tipBone + (tipBone - knuckle);
                }
                else touchPoint = tipBone;
            }
            else if (touch == WorldVrmHandTouch.Knuckle)
            {
                // The index middle joint, pushed out by KnuckleSkin along the
                // wrist-to-knuckle direction.
                var phalanxBone = right ? WorldVrmBone.RightIndexIntermediate : WorldVrmBone.LeftIndexIntermediate;
                var proximalBone = right ? WorldVrmBone.RightIndexProximal : WorldVrmBone.LeftIndexProximal;
                // A knuckle touch needs both index joints; without them the touch is reported
                // missing rather than guessed.
                if (!HasBone(phalanxBone) || !HasBone(proximalBone)) return false;
                Chain(phalanxBone, out var _, out var phalanx);
                Chain(proximalBone, out var _, out var proximal);
                var across = proximal - wristPoint;
                // A zero wrist-to-knuckle span gives no push rather than a NaN from normalizing a
                // zero vector.
                touchPoint = phalanx + (across.LengthSquared() > 1e-10f
                    ? WinVector3.Normalize(across) : WinVector3.Zero) * (KnuckleSkin * armLength);
            }
            else
                // The palm: between wrist and touch bone, PalmSkin off along the palm normal.
                touchPoint = WinVector3.Lerp(wristPoint, tipBone, 0.6f)
                    + WinVector3.Transform(ToModel(-WinVector3.UnitY), wristRotation)
                    * (PalmSkin * armLength);
            // Chest frame, yaw, arm-length units and mirror are the same as in
            // TryAnchorFromShoulder, so the two results can be subtracted.
            Chain(ChestBone, out var chestRotation, out var root);
            var expressed = WinVector3.Transform(Vector3.Transform(touchPoint - shoulder, Quaternion.Inverse(chestRotation)), rootYaw) / armLength;
            local = new WinVector3(right ? -expressed.X : expressed.X, expressed.Y, expressed.Z);
            return true;
        }

        /// <summary>Test-only: a bone's rest position, NaN when the bone is missing.</summary>
        internal WinVector3 RestBoneForTest(WorldVrmBone bone) =>
            !HasBone(bone) ? new WinVector3(float.NaN)
                : RestPosition(bone);

        /// <summary>Test-only: a face anchor point in world space, NaN before the head is framed.</summary>
        internal Vector3 FacePointForTest(WorldVrmHandAnchor anchor, bool right)
        {
            // NaN signals to the test that no point exists yet, rather than a point at the origin.
            if (!profile.FaceKnown || !HasBone(WorldVrmBone.Head) || !framed) return new WinVector3(float.NaN);
            var headNode = boneNodes[(int)WorldVrmBone.Head];
            // The head's turn away from its rest pose, so the rest-pose face offset rides along
            // with the head.
            var headRotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(world[headNode])
                * Quaternion.Inverse(restWorldRotations[headNode]));
            return world[headNode].Translation + WinVector3.Transform(FaceOffset(anchor, right), headRotation);
        }

        /// <summary>Test-only: the anchor target from the shoulder, with the bone
        /// chain cache cleared first.</summary>
        internal Vector3 AnchorFromShoulderForTest(WorldVrmHandAnchor anchor, bool right)
        {
            // The chain cache is cleared so the test reads current bone positions, not cached
            // ones.
            Array.Clear(chainKnown);
            return TryAnchorFromShoulder(anchor, right, out var local) ? local : new WinVector3(float.NaN);
        }

        /// <summary>Test-only: ignore the prop axis when aiming gripping hands.</summary>
        internal static bool NoPropGripForTest { get; set; }

        /// <summary>Test-only: skip drawing the prop.</summary>
        internal static bool NoPropDrawForTest { get; set; }

        /// <summary>Draws the held prop through the room's pipeline, as an outline pass
        /// or a lit pass.</summary>
        private void DrawProp(bool outline, float outlineWidth)
        {
            // Resources are built lazily on the first frame the prop is actually visible.
            if (!propShown || NoPropDrawForTest) return;
            EnsurePropResources();
            var context = gpu.Context;
            var material = PropMaterial(outline, outlineWidth);
            context.UpdateSubresource(in material, gpu.MaterialConstants);
            context.PSSetShaderResources(0, propViews);
            if (outline)
            {
                // The outline pass binds a white texture to vertex slot 7.
                context.VSSetShaderResource(7, gpu.White);
                context.VSSetShader(gpu.OutlineVertexShader);
                context.PSSetShader(gpu.OutlinePixelShader);
                context.RSSetState(gpu.OutlineCull);
            }
            else
            {
                context.VSSetShader(gpu.VertexShader);
                context.PSSetShader(gpu.PixelShader);
                context.RSSetState(gpu.Cull[2]);
            }
            context.OMSetBlendState(gpu.Opaque);
            context.OMSetDepthStencilState(gpu.DepthWrite, 0);
            // The prop is a single static mesh, so its whole placement comes from the node matrix
            // with no skinning flags.
            var node = new WorldVrmGpu.DrawData { NodeMatrix = propMatrix, Flags = Vector4.Zero };
            context.UpdateSubresource(in node, gpu.DrawConstants);
            context.VSSetShaderResource(9, gpu.White);
            // Stream 0 is read with a stride of 24 bytes, the interleaved floats of one vertex.
            context.IASetVertexBuffer(0, propStream0, 24);
            context.IASetVertexBuffer(1, propStream1, (uint)System.Runtime.InteropServices.Marshal.SizeOf<SkinVertex>());
            context.IASetVertexBuffer(2, propStream2, (uint)System.Runtime.InteropServices.Marshal.SizeOf<PushVertex>());
            context.IASetIndexBuffer(propIndices, Vortice.DXGI.Format.R32_UInt, 0);
            context.DrawIndexed(propIndexCount, 0, 0);
        }

        private void DisposeProp()
        {
            // Each handle is nulled after disposal, so EnsurePropResources rebuilds the resources
            // on the next use and a second call does nothing.
            propView?.Dispose(); propView = null;
            propTexture?.Dispose(); propTexture = null;
            propIndices?.Dispose(); propIndices = null;
            propStream2?.Dispose(); propStream2 = null;
            propStream1?.Dispose(); propStream1 = null;
            propStream0?.Dispose(); propStream0 = null;
        }

        /// <summary>Whether cloth vertices are pushed out of the body capsules.</summary>
        public bool PenetrationVertexPush { get; set; }

        /// <summary>Test-only: run the push on the render thread.</summary>
        internal static bool SynchronousVertexPushForTest { get; set; }
        internal bool VertexPushReady => pushData != null;

        /// <summary>The arms' <see cref="HandAim"/> for this clip sample: a gripping arm
        /// of a clip with a prop axis track turns its palm across the keyed prop axis
        /// (mirrored for the left side); other arms keep their own aim track.</summary>
        private HandAim ClipArmAim(WorldVrmClip clip, WorldVrmArmTrack arm, float time, bool right)
        {
            if (!arm.GripsProp || clip.PropAxis.Length == 0 || NoPropGripForTest)
                return HandAim.Of(arm, time, clip.Loop, clip.Duration);
            var axis = WorldVrmClipSampler.Sample(clip.PropAxis, time, clip.Loop, clip.Duration);
            // The axis keys are authored for the right side, so the left arm flips X.
            if (!right) axis.X = -axis.X; // the clip's set-wide mirror, as everywhere else
            // A zero sampled axis gives a default aim, not a NaN from normalizing.
            if (axis.LengthSquared() < 1e-8f) return default;
            axis = WinVector3.Normalize(axis);
            var hand = WorldVrmClipSampler.Sample(arm.Keys, time, clip.Loop, clip.Duration);
            if (arm.FromBodyCenter) hand.X -= ClipBodyCenter(right);
            // The hand's direction from the shoulder, straight down when the key is at zero.
            var down = hand.LengthSquared() > 1e-6f ? WinVector3.Normalize(hand) : -WinVector3.UnitY;
            // Orthonormal basis: the palm takes the hand's direction with the axis part
            // removed, falling back to +Z and then +Y when that leaves nothing.
            var palm = down - axis * WinVector3.Dot(down, axis);
            // When the hand points along the prop axis, +Z minus its axis part stands in, then +Y
            // if the axis also lies along Z.
            if (palm.LengthSquared() < 1e-4f) palm = WinVector3.UnitZ - axis * axis.Z;
            if (palm.LengthSquared() < 1e-4f) palm = WinVector3.UnitY - axis * axis.Y;
            palm = WinVector3.Normalize(palm);
            // Palm, axis and up form a right-handed frame; swapping the cross order would flip the
            // hand over.
            var up = WinVector3.Cross(palm, axis);
            // Without aim keys the aim attaches fully; sampled values are clamped to 0..1.
            var attach = arm.AimKeys.Length == 0 ? 1f : Math.Clamp(WorldVrmClipSampler.Sample(arm.AimKeys, time, clip.Loop, clip.Duration), 0f, 1f);
            return new HandAim(palm, up, attach, 0f);
        }

        /// <summary>Test-only: turn off the body follow of a two-hand grip.</summary>
        internal static bool NoGripFollowForTest { get; set; }

        /// <summary>The whole-body follow, as a root offset in model space: when both
        /// hands grip the prop, the gap between the first arm's solved and wanted hand,
        /// in the chest frame and arm lengths, with the left side's sign, scaled by the clip weight and
        /// the aim's firmness.</summary>
        private WinVector3 GripFollow(WorldVrmMotionOverlay overlay, float clipWeight, HandAim aim)
        {
            // Follow applies only while both arms of the clip grip the prop.
            if (NoGripFollowForTest || clipWeight <= 0f || overlay.Clip is not { } clip ||
                clip.Arms[0] is not { GripsProp: true } || clip.Arms[1] is not { GripsProp: true })
                return WinVector3.Zero;
            var armLength = ArmLength(right: true);
            if (armLength <= 0.0001f || !HasBone(ChestBone)) return WinVector3.Zero;
            var gate = clipWeight * Math.Clamp(aim.Firm * aim.Weight, 0f, 1f);
            if (gate <= 0f) return WinVector3.Zero;
            // Only the first arm's miss is used; the body is shifted by how far that hand fell
            // short of its target.
            var pull = armSolvedForTest[0] - armWantForTest[0];
            Chain(ChestBone, out var chestRotation, out var _);
            var expressed = WinVector3.Transform(Vector3.Transform(pull, Quaternion.Inverse(chestRotation)), rootYaw) / armLength;
            // Not mirrored, as the first arm is the left one and the left side keeps its sign.
            return new WinVector3(expressed.X, expressed.Y, expressed.Z) * gate;
        }

        /// <summary>The grip pad's rest offset from the hand bone: part of the way toward
        /// the middle knuckle, lifted off the palm by PalmSkin plus the pad depth, in
        /// arm lengths.</summary>
        private bool TryGripRest(bool right, out WinVector3 rest)
        {
            rest = default;
            var handBone = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
            var proximalBone = right ? WorldVrmBone.RightMiddleProximal : WorldVrmBone.LeftMiddleProximal;
            var armLength = ArmLength(right);
            if (!HasBone(handBone) || !HasBone(proximalBone) || armLength <= 0.0001f) return false;
            // In rest pose, so the offset is carried by the hand's motion afterwards.
            var padDepth = 0.021025f;
            // Measured in rest pose; TryGripNow carries it by the hand's turn since rest.
            rest = (RestPosition(proximalBone) - RestPosition(handBone)) * GripAlong
                   + (ToModel(-Vector3.UnitY) * ((PalmSkin + padDepth) * armLength));
            return true;
        }



        /// <summary>Where that pad is NOW: its rest point carried by the hand's solved
        /// world transform, rotation path delta applied on top of the measured bind.</summary>
        private bool TryGripNow(bool right, out WinVector3 grip)
        {
            grip = default;
            var handNode = boneNodes[(int)(right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand)];
            // A negative node means the hand bone is absent from the model.
            if (handNode < 0 || !TryGripRest(right, out var rest)) return false;
            var hand = world[handNode];
            var handRotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(hand));
            // The hand's rotation is taken relative to its rest rotation, since the rest offset is
            // already in rest-pose world space.
            grip = hand.Translation + WinVector3.Transform(rest, handRotation * Quaternion.Inverse(restWorldRotations[handNode]));
            return true;
        }

        /// <summary>The prop's strength this frame, 0..1: the clip's prop scale track
        /// (1 without one) times the smoothed clip weight; 0 for a clip without a prop.</summary>
        private static float PropScaleOf(WorldVrmMotionOverlay overlay)
        {
            var clip = overlay?.Clip;
            if (clip == null || clip.Prop == WorldVrmProp.None) return 0f;
            // The clip weight is clamped before easing, so a weight outside 0..1 does not
            // overshoot the smoothstep.
            var gate = Math.Clamp(overlay!.ClipWeight, 0f, 1f);
            if (gate <= 0f) return 0f;
            var scale = clip.PropScale.Length == 0
                ? 1f
                : Math.Clamp(WorldVrmClipSampler.Sample(clip.PropScale, overlay.ClipTime, clip.Loop, clip.Duration), 0f, 1f);
            // A smoothstep on the weight, 3g²−2g³: at a weight of 0.5 the prop is at half
            // strength, but it eases in and out at the ends.
            return scale * gate * gate * (3f - 2f * gate);
        }

        private static bool PropReach(WorldVrmMotionOverlay overlay) => PropScaleOf(overlay) > 0f;



        /// <summary>The stage prop, placed from the gripping hands and the clip's sampled
        /// prop axis: between both grips, or below a single one, with its length scaled
        /// by the arm length and the prop strength.</summary>
        private void UpdateProp(WorldVrmMotionOverlay overlay)
        {
            // Hidden by default, so every early return below leaves the prop undrawn this frame.
            propShown = false;
            var scale = PropScaleOf(overlay);
            if (scale < 0.01f) return;
            if (overlay?.Clip is not { } clip || clip.PropAxis.Length == 0) return;
            Vector3 right = default, left = default;
            var rightGripped = clip.Arms[1] is { GripsProp: true } && TryGripNow(right: true, out right);
            var leftGripped = clip.Arms[0] is { GripsProp: true } && TryGripNow(right: false, out left);
            if (!rightGripped && !leftGripped) return;
            // Scale by the right arm, the left when the right is missing.
            var unit = ArmLength(right: true) > 0.0001f ? ArmLength(right: true) : ArmLength(right: false);
            if (unit <= 0.0001f) return;
            // Without a solved chest this frame the axis is turned as if the chest were unrotated.
            var chest = solvedChestKnown ? solvedChestRotation : Quaternion.Identity;
            var axis = WorldVrmClipSampler.Sample(clip.PropAxis, overlay!.ClipTime, clip.Loop, clip.Duration);
            axis = BodyOffset(right: true, axis, chest, 1f);
            if (axis.LengthSquared() < 1e-8f) return;
            axis = WinVector3.Normalize(axis);
            // The prop's length and grip span scale with the arm.
            var length = 1.45f * unit * scale;
            var grip = 0.15f * unit;

            WinVector3 anchor;
            if (rightGripped && leftGripped) {
                var center = (right + left) * 0.5f;
                // For two hands the butt sits below the grips' midpoint by half their spread along
                // the axis, clamped to 0..2 grips, so the hands never slide off the handle.
                var butt = 0.085f * length
                    + 0.5f * Math.Clamp(WinVector3.Dot(right - left, axis), 0f, 2f * grip);
                anchor = center - axis * butt;
            }
            else
            {
                var reach = (rightGripped ? right : left);
                // A single right grip adds one grip span scaled by strength below the hand; a
                // single left grip does not.
                var below = 0.085f * length
                    + (rightGripped ? grip * scale : 0f);
                anchor = reach - axis * below;
            }
            var rotation = FromToRotation(WinVector3.UnitY, axis);
            // The mesh runs along +Y, so scale, then turn +Y onto the axis, then move to the butt.
            propMatrix = Matrix4x4.CreateScale(length) * Matrix4x4.CreateFromQuaternion(rotation)
                * Matrix4x4.CreateTranslation(anchor);
            propLength = length;
            propShown = true;
        }

        /// <summary>Shortest-arc rotation between two unit vectors; antiparallel input
        /// turns half way about X, or about Z when the start lies along X.</summary>
        private static Quaternion FromToRotation(WinVector3 from, WinVector3 to)
        {
            var dot = WinVector3.Dot(from, to);
            // Near-parallel vectors make the cross product too short to normalize, so the nearly
            // exact cases are handled first.
            if (dot > 0.99999f) return Quaternion.Identity;
            // For opposite vectors any axis perpendicular to the start works; X is used unless the
            // start lies near X.
            if (dot < -0.99999f) return Quaternion.CreateFromAxisAngle(
                MathF.Abs(from.X) < 0.9f ? WinVector3.UnitX : WinVector3.UnitZ, MathF.PI);
            return Quaternion.CreateFromAxisAngle(WinVector3.Normalize(WinVector3.Cross(from, to)),
                MathF.Acos(Math.Clamp(dot, -1f, 1f)));
        }

        internal bool TryPropEndsForTest(out WinVector3 butt, out WinVector3 tip)
        {
            // The mesh's origin is the butt and +Y its tip, after the length scale.
            butt = WinVector3.Transform(WinVector3.Zero, propMatrix);
            tip = WinVector3.Transform(WinVector3.UnitY, propMatrix);
            return propShown;
        }

        /// <summary>Test-only: where the grip pad is now, the same point the prop is
        /// placed from.</summary>
        internal bool TryGripForTest(bool right, out WinVector3 grip) => TryGripNow(right, out grip);

        /// <summary>Test-only: a point's off-axis distance from the prop's long axis and
        /// its axis coordinate, in arm lengths and prop lengths — the hand-on-the-bat evidence.</summary>
        internal (float radial, float along) PropDistanceForTest(WinVector3 point)
        {
            // NaN pairs tell the test that no prop is shown.
            if (!propShown || propLength <= 0f) return (float.NaN, float.NaN);
            var butt = WinVector3.Transform(WinVector3.Zero, propMatrix);
            var axis = WinVector3.Normalize(WinVector3.Transform(WinVector3.UnitY, propMatrix) - butt);
            var along = WinVector3.Dot(point - butt, axis);
            var ruler = ArmLength(right: true) > 0.0001f ? ArmLength(right: true) : ArmLength(right: false);
            return (WinVector3.Distance(point, butt + axis * along) / Math.Max(ruler, 0.0001f),
                along / propLength);
        }

        /// <summary>Prop mesh and texture, built once on the first visible prop.</summary>
        private unsafe void EnsurePropResources()
        {
            // The first stream is the only flag for whether the resources were built.
            if (propStream0 != null) return;
            var (interleaved, uvs, indices) = WorldVrmProps.BatMesh();
            // Stream 0 holds the mesh, stream 1 its uvs and stream 2 an empty push
            // offset, as the lit pipeline's vertex input reads three streams.
            var skinVertices = new SkinVertex[uvs.Length];
            for (var i = 0; i < uvs.Length; i++) skinVertices[i].Uv = uvs[i];
            propStream0 = gpu.Device.CreateBuffer<float>(interleaved.AsSpan(), Vortice.Direct3D11.BindFlags.VertexBuffer);
            propStream1 = gpu.Device.CreateBuffer<SkinVertex>(skinVertices.AsSpan(), Vortice.Direct3D11.BindFlags.VertexBuffer);
            var pushVertices = new PushVertex[uvs.Length];
            // Push offsets stay zero so the prop is never pushed by the body capsules.
            propStream2 = gpu.Device.CreateBuffer<PushVertex>(pushVertices.AsSpan(), Vortice.Direct3D11.BindFlags.VertexBuffer);
            propIndices = gpu.Device.CreateBuffer<uint>(indices.AsSpan(), Vortice.Direct3D11.BindFlags.IndexBuffer);
            propIndexCount = (uint)indices.Length;
            var (flake, flakeW, flakeH) = WorldVrmProps.BatTexture();
            // The texture bytes are pinned while the texture is created, with a row pitch of 4
            // bytes per pixel.
            fixed (byte* bytes = flake)
                propTexture = gpu.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(
                    Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)flakeW, (uint)flakeH, 1, 1,
                    Vortice.Direct3D11.BindFlags.ShaderResource), new Vortice.Direct3D11.SubresourceData((nint)bytes, (uint)(flakeW * 4)));
            propView = gpu.Device.CreateShaderResourceView(propTexture);
            // Every slot starts white; the first two take the prop texture and slot 2 black.
            for (var i = 0; i < propViews.Length; i++) propViews[i] = gpu.White;
            propViews[0] = propViews[1] = propView;
            propViews[2] = gpu.Black;
        }

        private static WorldVrmGpu.MaterialData PropMaterial(bool outline, float outlineWidth) => new()
        {
            BaseColor = Vector4.One,
            ShadeColor = new Vector4(0.62f, 0.52f, 0.5f, 0f),
            Shading = new Vector4(-0.05f, 0.85f, 0f, 0f),
            Flags = Vector4.Zero,
            Rim = new Vector4(0.22f, 0.2f, 0.18f, 4f),
            Rim2 = new Vector4(0f, 1f, 0f, 0f),
            Matcap = Vector4.Zero,
            Emission = Vector4.Zero,
            Outline = new Vector4(0.24f, 0.17f, 0.12f, 0f),
            Outline2 = outline ? new Vector4(2f, outlineWidth, 1f, 0f) : Vector4.Zero,
            UvAnim = Vector4.Zero,
            UvT0 = new Vector4(1f, 0f, 0f, 1f),
            UvT1 = Vector4.Zero,
        };

        /// <summary>The body capsules in world space: end points and padded radius,
        /// at most 16, with one bit per capsule in each vertex group mask it pushes.</summary>
        private void PushCapsulesAt(WorldVrmBodyShape shape, Matrix4x4[] matrices,
            ref Vector4[] capA, ref Vector4[] capB,
            out uint lower, out uint head, out uint upper)
        {
            // At most 16 capsules fit, one bit each in the 32-bit group masks; extra capsules are
            // ignored.
            var count = Math.Min(shape.Capsules.Count, 16);
            // Arrays are reallocated only when the count changes, and are shared through the refs.
            if (capA.Length != count) { capA = new Vector4[count]; capB = new Vector4[count]; }
            // The margin grows each capsule's radius with the body's scale.
            var margin = PushMargin * springs.BodyScaleOfModel;
            lower = head = upper = 0;
            for (var i = 0; i < count; i++)
            {
                var capsule = shape.Capsules[i];
                var frame = matrices[capsule.Node];
                capA[i] = new Vector4(WinVector3.Transform(capsule.LocalA, frame), capsule.OuterRadius + margin);
                // The second end point's W stays 0; the radius is carried only by the first.
                capB[i] = new Vector4(WinVector3.Transform(capsule.LocalB, frame), 0f);
                // Group bits: 1 is lower, 2 upper, 4 head; one capsule may belong to several
                // masks.
                if ((capsule.VertexGroups & 1) != 0) lower |= 1u << i;
                if ((capsule.VertexGroups & 4) != 0) head |= 1u << i;
                if ((capsule.VertexGroups & 2) != 0) upper |= 1u << i;
            }
        }

    }
}
