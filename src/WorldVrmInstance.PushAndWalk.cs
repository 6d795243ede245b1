/*
 * Measures how far spring-bone-driven skinned vertices sink into body capsules at a snapshot pose.
 * It stores that per vertex in packed Vector4 pairs, and the test path replays those pairs to push
 * a position back out. It also exposes talk-gesture state and holds the walk-cycle geometry:
 * converting between body and floor space, the swing-foot trajectory, heel rocker and toe pivot
 * offsets, damped springs, shear smoothing and eased keyframe curves. BuildPushData must run after
 * the capsule arrays can be posed by PushCapsulesAt. PushVertexForTest reads the resulting
 * pushData together with the live capsuleA/capsuleB arrays and the group masks. Walk state lives
 * in per-side arrays, where index 0 and 1 are the two feet, and in fields shared by the helpers
 * below.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa {
    internal sealed partial class WorldVrmInstance : IDisposable {
        /// Builds, per skinned vertex set, how far each vertex driven by spring bones is pushed
        /// out of the body volumes it may enter, measured at the given pose.
        private Dictionary<VertexSet, PushVertex[]> BuildPushData(WorldVrmBodyShape shape, Matrix4x4[] snapshot) {
            // A node counts as moving only if springs affect it, it indexes a real model node, and
            // its name does not match SoftBody. The unsigned casts reject negative indices and
            // indices past the end in one comparison.
            WorldVrmModel model = Model;
            Dictionary<VertexSet, PushVertex[]> result = new Dictionary<VertexSet, PushVertex[]>();
            HashSet<int> moving = new HashSet<int>();
            foreach (int node in springs.AffectedNodes) {
                if ((uint)node < (uint)model.Nodes.Count && !WorldVrmBodyShape.SoftBody.IsMatch(model.Nodes[node].Name)) {
                    moving.Add(node);
                }
            }
            // With no moving nodes, no vertex can carry push data, so the caller gets an empty
            // dictionary.
            if (moving.Count == 0) {
                return result;
            }
            // Reverse map from node index to human bone name. If two bones share a node, the later
            // entry wins.
            Dictionary<int, string> humanName = new Dictionary<int, string>();
            foreach ((string name, int boneNode) in model.HumanBones) {
                humanName[boneNode] = name;
            }
            Dictionary<int, int> groupOfNode = new Dictionary<int, int>();
            // Memoized group lookup. GroupOf result 4 maps to 1, result 1 maps to 0, and anything
            // else maps to 2, so the index matches the order of groupMasks below (lower, head,
            // upper) and the decoding in PushVertexForTest.
            int GroupIndex(int node) {
                if (groupOfNode.TryGetValue(node, out int found)) {
                    return found;
                }
                switch (WorldVrmBodyShape.GroupOf(model, node, humanName)) {
                case 4:
                    found = 1;
                    break;
                case 1:
                    found = 0;
                    break;
                default:
                    found = 2;
                    break;
                }
                groupOfNode[node] = found;
                return found;
            }
            // PushCapsulesAt resizes and fills the capsule endpoints at the snapshot pose. The W
            // of capA is the radius subtracted from the segment distance, and bit c of a group
            // mask enables capsule c for that group.
            Vector4[] capA = Array.Empty<Vector4>();
            Vector4[] capB = Array.Empty<Vector4>();
            PushCapsulesAt(shape, snapshot, ref capA, ref capB, out uint lower, out uint head, out uint upper);
            uint[] groupMasks = new uint[] { lower, head, upper };
            // Vertices are gathered first because each vertex's slack depends on the smallest gap
            // in its spatial cell, taken across every set.
            List<(VertexSet Set, PushVertex[] Vertices, int Index, Vector3 Position, float Gap)> pending = new List<(VertexSet Set, PushVertex[] Vertices, int Index, Vector3 Position, float Gap)>();
            foreach (Draw draw in draws) {
                VertexSet set = draw.Set;
                // A set drawn more than once is measured only on its first draw, and unskinned
                // draws are skipped.
                if (result.ContainsKey(set) || draw.Skin < 0) {
                    continue;
                }
                VrmPrimitive primitive = set.Source;
                if (primitive.Joints == null || primitive.Weights == null) {
                    continue;
                }
                VrmSkin skin = model.Skins[draw.Skin];
                Matrix4x4[] jointMatrices = new Matrix4x4[skin.Joints.Count];
                for (int joint = 0; joint < jointMatrices.Length; joint++) {
                    // Joint matrix is the inverse bind matrix times the node's snapshot matrix.
                    // Joints whose node falls outside the snapshot use identity.
                    jointMatrices[joint] = (uint)skin.Joints[joint] < (uint)snapshot.Length ? skin.InverseBindMatrices[joint] * snapshot[skin.Joints[joint]] : Matrix4x4.Identity;
                }
                int count = primitive.VertexCount;
                PushVertex[] vertices = new PushVertex[count];
                bool any = false;
                for (int v = 0; v < count; v++) {
                    // Joints and weights hold four influences per vertex.
                    int first = v * 4;
                    float movingWeight = 0f;
                    float bestWeight = 0f;
                    int bestNode = -1;
                    for (int k = 0; k < 4; k++) {
                        int joint = primitive.Joints[first + k];
                        float weight = primitive.Weights[first + k];
                        // Influences with non-positive weight or a joint index beyond the skin's
                        // joint list are ignored.
                        if (weight <= 0f || joint >= skin.Joints.Count) {
                            continue;
                        }
                        int bone = skin.Joints[joint];
                        if (!moving.Contains(bone)) {
                            continue;
                        }
                        movingWeight += weight;
                        if (weight > bestWeight) {
                            bestWeight = weight;
                            bestNode = bone;
                        }
                    }
                    // Defaults for a vertex with no push: zero strength, group 0, and capsule
                    // index -1 in both A.Z and B.X, so neither stored depth ever matches a real
                    // capsule.
                    vertices[v].A = new Vector4(0f, 0f, -1f, 0f);
                    vertices[v].B = new Vector4(-1f, 0f, 0f, 0f);
                    // A total moving weight of 2% or less leaves the vertex with zero strength,
                    // and PushVertexForTest then returns false for it.
                    if (movingWeight <= 0.02f || bestNode < 0) {
                        continue;
                    }
                    any = true;
                    int group = GroupIndex(bestNode);
                    // Strength is twice the moving weight, capped at 1. A weight of 0.3 gives 0.6,
                    // and any weight of 0.5 or more gives full strength.
                    vertices[v].A = new Vector4(MathF.Min(1f, movingWeight * 2f), group, -1f, 0f);
                    // Full linear blend skinning over the influences inside the skin's joint list,
                    // fixed ones included, so the measured position matches what the GPU draws at
                    // this pose.
                    Matrix4x4 skinning = primitive.SkinningAt(v, jointMatrices);
                    Vector3 position = Vector3.Transform(new Vector3(primitive.Positions[v * 3], primitive.Positions[v * 3 + 1], primitive.Positions[v * 3 + 2]), skinning);
                    // Gap is the signed distance to the nearest enabled capsule surface, negative
                    // when inside. It stays float.MaxValue when the group mask enables no capsule.
                    float gap = float.MaxValue;
                    uint mask = groupMasks[group];
                    for (int c = 0; c < capA.Length; c++) {
                        if ((mask & 1u << c) != 0) {
                            gap = MathF.Min(gap, Vector3.Distance(position, NearestOnSegment(new Vector3(capA[c].X, capA[c].Y, capA[c].Z), new Vector3(capB[c].X, capB[c].Y, capB[c].Z), position)) - capA[c].W);
                        }
                    }
                    // The entry holds the same vertices array that result stores, so the second
                    // pass writes straight into the returned data.
                    pending.Add((set, vertices, v, position, gap));
                }
                if (any) {
                    result[set] = vertices;
                }
            }
            // Cell size (5 cm) and slack margin (3 cm) scale with the body, so a model twice as
            // large uses 10 cm cells.
            float scale = springs.BodyScaleOfModel;
            float cell = 0.05f * scale;
            float margin = 0.03f * scale;
            // Packs the cell coordinates into 21 bits per axis. Masking keeps a negative
            // coordinate's low bits, so x = -0.01 with cell 0.05 floors to -1 and packs as
            // 2097151.
            long Key(Vector3 position) {
                return ((long)Math.Floor((double)(position.X / cell)) & 2097151L) << 42
                    | ((long)Math.Floor((double)(position.Y / cell)) & 2097151L) << 21
                    | (long)Math.Floor((double)(position.Z / cell)) & 2097151L;
            }
            // Smallest gap per cell. Vertices with no enabled capsule take no part.
            Dictionary<long, float> nearestByCell = new Dictionary<long, float>();
            foreach (var entry in pending) {
                if (entry.Gap == float.MaxValue) {
                    continue;
                }
                long key = Key(entry.Position);
                nearestByCell[key] = nearestByCell.TryGetValue(key, out float known) ? MathF.Min(known, entry.Gap) : entry.Gap;
            }
            foreach (var entry in pending) {
                PushVertex[] vertices = entry.Vertices;
                int index = entry.Index;
                // Slack is how much farther out this vertex sits than the closest vertex in its
                // cell, clamped to [0, margin]. A gap of 0.02 in a cell whose minimum is 0.01
                // gives 0.01. The closest vertex itself gets 0.
                float slack = entry.Gap == float.MaxValue ? 0f : Math.Clamp(entry.Gap - nearestByCell[Key(entry.Position)], 0f, margin);
                int group = (int)vertices[index].A.Y;
                uint mask = groupMasks[group];
                float deepest = 0f;
                float second = 0f;
                int deepestCapsule = -1;
                int secondCapsule = -1;
                // Finds the two capsules this vertex penetrates most deeply, with each radius
                // widened by slack. Only positive depths count, and a new deepest value shifts the
                // old one into second place.
                for (int c = 0; c < capA.Length; c++) {
                    if ((mask & 1u << c) == 0) {
                        continue;
                    }
                    float depth = capA[c].W + slack - Vector3.Distance(entry.Position, NearestOnSegment(new Vector3(capA[c].X, capA[c].Y, capA[c].Z), new Vector3(capB[c].X, capB[c].Y, capB[c].Z), entry.Position));
                    if (depth <= 0f) {
                        continue;
                    }
                    if (depth > deepest) {
                        second = deepest;
                        secondCapsule = deepestCapsule;
                        deepest = depth;
                        deepestCapsule = c;
                    } else if (depth > second) {
                        second = depth;
                        secondCapsule = c;
                    }
                }
                // Final layout: A = (strength, group, deepest capsule or -1, its depth) and B =
                // (second capsule or -1, its depth, slack, 0). Capsule indices are stored as
                // floats.
                vertices[index].A = new Vector4(vertices[index].A.X, group, deepestCapsule, deepest);
                vertices[index].B = new Vector4(secondCapsule, second, slack, 0f);
            }
            return result;
        }

        /// <summary>
        /// Clamped projection of p onto segment ab. For a=(0,0,0), b=(0,1,0), p=(1,2,0), t is 2,
        /// clamped to 1, giving b. A segment with squared length at or below 1e-10 returns a.
        /// </summary>
        private static Vector3 NearestOnSegment(Vector3 a, Vector3 b, Vector3 p) {
            Vector3 axis = b - a;
            float lengthSquared = axis.LengthSquared();
            float t = lengthSquared > 1e-10f ? Math.Clamp(Vector3.Dot(p - a, axis) / lengthSquared, 0f, 1f) : 0f;
            return a + axis * t;
        }

        /// <summary>
        /// Finds the set whose Positions array is the same array instance as positionsKey, then
        /// pushes p out of the capsules enabled for the vertex's group. Returns true for any vertex
        /// with strength, even when no capsule moves p.
        /// </summary>
        internal bool PushVertexForTest(float[] positionsKey, int vertex, ref Vector3 p) {
            if (pushData == null || !PenetrationVertexPush || !PenetrationGuard || capsuleA.Length == 0) {
                return false;
            }
            PushVertex push = default(PushVertex);
            bool found = false;
            foreach ((VertexSet set, PushVertex[] vertices) in pushData) {
                if (set.Source.Positions == positionsKey) {
                    push = vertices[vertex];
                    found = true;
                    break;
                }
            }
            if (!found || push.A.X <= 0f) {
                return false;
            }
            // Group was stored as a float, so it is decoded with half-unit thresholds: below 0.5
            // is lower, below 1.5 is head, otherwise upper.
            uint mask = push.A.Y < 0.5f ? groupLower : push.A.Y < 1.5f ? groupHead : groupUpper;
            // At most 16 capsules are tested here.
            int count = Math.Min(capsuleA.Length, 16);
            for (int c = 0; c < count; c++) {
                if ((mask & 1u << c) == 0) {
                    continue;
                }
                Vector3 start = new Vector3(capsuleA[c].X, capsuleA[c].Y, capsuleA[c].Z);
                Vector3 axis = new Vector3(capsuleB[c].X, capsuleB[c].Y, capsuleB[c].Z) - start;
                float t = Math.Clamp(Vector3.Dot(p - start, axis) / MathF.Max(axis.LengthSquared(), 1e-10f), 0f, 1f);
                Vector3 away = p - (start + axis * t);
                float distance = away.Length();
                // Depth already present at the build pose for this capsule, if it was the deepest
                // or second deepest. Subtracting it means the vertex is only pushed when it sinks
                // deeper than it rested. A radius of 0.1, a preset of 0.02 and a distance of 0.07
                // give depth 0.01.
                float preset = MathF.Abs(push.A.Z - c) < 0.5f ? push.A.W : MathF.Abs(push.B.X - c) < 0.5f ? push.B.Y : 0f;
                float depth = capsuleA[c].W + push.B.Z - preset - distance;
                if (depth > 0f && distance > 1e-06f) {
                    // Moves p straight away from the segment by depth times strength, so depth
                    // 0.01 at strength 0.5 moves it 0.005. When p lies on the axis (distance ≤
                    // 1e-6), there is no direction and p is left alone.
                    p = p + away / distance * (depth * push.A.X);
                }
            }
            return true;
        }

        internal WorldVrmTalkGesture TalkForTest => talk;

        internal static bool NoTalkGestureForTest { get; set; }

        /// <summary>
        /// Creates the gesture lazily from the input seed. A body-moving motion, or the test
        /// switch, marks the body busy. An external follow input takes precedence over self-driven
        /// talk, and with neither, a resting follow with posture off, the current hand and a NaN
        /// beat is applied.
        /// </summary>
        private void UpdateTalk(in WorldVrmPoseInput input, float mic) {
            if (talk == null) {
                talk = new WorldVrmTalkGesture(input.Seed);
            }
            bool motionBusy = NoTalkGestureForTest || (input.Motion?.MovesBody ?? false);
            if (input.TalkFollow is WorldVrmTalkFollow follow) {
                if (motionBusy) {
                    // While another motion moves the body, the followed gesture keeps running but
                    // its posture part is turned off.
                    follow = follow with { Posture = false };
                }
                talk.Follow(input.TimeSeconds, in follow);
                return;
            }
            if (input.TalkSelf) {
                // The third argument is true when the body is busy, or when talk gestures are off,
                // unless the instance is both Busy and in SingMic mode.
                talk.Update(input.TimeSeconds, mic, motionBusy || !input.TalkGesture && (!input.Busy || !input.SingMic), input.Busy, input.SingMic);
                return;
            }
            WorldVrmTalkFollow rest = new WorldVrmTalkFollow(false, talk.LeftHand, double.NaN, false);
            talk.Follow(input.TimeSeconds, in rest);
        }

        private bool TalkActive => talk != null && talk.Active;

        internal static bool NoStackPairFadeForTest { get; set; }

        internal string ArmAvoidDebugForTest(int side) {
            return $"push {armPushNow[side]:F3} swivel {armSwivelNow[side]:F3}";
        }

        internal (Vector3, Vector3) ArmSolveForTest(int side) {
            return (armWantForTest[side], armSolvedForTest[side]);
        }

        internal float ArmTwistTargetForTest(int side) {
            return armTwistTarget[side];
        }

        internal float ArmTwistForTest(int side) {
            return armTwistNow[side];
        }

        /// <summary>
        /// Without a gesture object, returns false with all flags false and a beat start of
        /// negative infinity.
        /// </summary>
        public bool TryTalkShown(out bool posture, out bool leftHand, out double beatStart, out bool micMode) {
            posture = leftHand = micMode = false;
            beatStart = double.NegativeInfinity;
            if (talk == null) {
                return false;
            }
            posture = talk.PostureOn;
            leftHand = talk.LeftHand;
            beatStart = talk.BeatStart;
            micMode = talk.MicMode;
            return true;
        }

        internal static bool NoFootholdForTest { get; set; }

        internal static bool NoWalkShearForTest { get; set; }

        internal static bool NoRescaleCarryForTest { get; set; }

        internal float WalkSpeedRatioForTest { get; private set; }

        internal Vector2 WalkRootForTest => walkRoot;

        internal Vector2 WalkHoldForTest(int side) {
            return walkHold[side];
        }

        internal bool WalkSwingingForTest(int side) {
            return walkSwinging[side];
        }

        internal float WalkShearForTest => walkShearApplied;

        /// <summary>
        /// Largest yaw difference between a planted foot and the pelvis lag. It is forced to 0 when
        /// not walking.
        /// </summary>
        internal float WalkFootTwistForTest {
            get {
                float twist = 0f;
                for (int side = 0; side < 2; side++) {
                    if (!walkSwinging[side]) {
                        twist = MathF.Max(twist, MathF.Abs(walkFootYaw[side] - walkPelvisLag));
                    }
                }
                if (!walkActive) {
                    return 0f;
                }
                return twist;
            }
        }

        internal string WalkDebugForTest() {
            // 57.3 approximates 180/π, turning the heel radians into degrees. Requirement and hip
            // lowering are scaled by 1000.
            return $"hx {walkHeelExtra[0] * 57.3f:F1}/{walkHeelExtra[1] * 57.3f:F1} req {walkLastRequired * 1000f:F1} low {walkHipLower * 1000f:F1} trail {walkTrailing[0]:F2}/{walkTrailing[1]:F2} pw {walkPlantWeight[0]:F2}/{walkPlantWeight[1]:F2} run {walkRun:F2} lean {walkLean:F1} arm {walkArmLeft:F1}/{walkArmRight:F1} elbow {walkElbowLeft:F0} blend {walkBlend:F2} turn {poseTurnDegrees:F2} yaw {walkFootYaw[0]:F2}/{walkFootYaw[1]:F2} pitch {walkFootPitch[0]:F1}/{walkFootPitch[1]:F1} off ({walkFootOffset[0].X:F3},{walkFootOffset[0].Y:F3},{walkFootOffset[0].Z:F3})/({walkFootOffset[1].X:F3},{walkFootOffset[1].Y:F3},{walkFootOffset[1].Z:F3}) hold {walkHoldYaw[0]:F2}/{walkHoldYaw[1]:F2}";
        }

        /// <summary>
        /// Height comes from frameHeight when positive, otherwise bodyHeight floored at 0.5. Leg
        /// length is floored at 0.05.
        /// </summary>
        internal WorldLocomotionBody LocomotionBody => new WorldLocomotionBody(frameHeight > 0f ? frameHeight : Math.Max(bodyHeight, 0.5f), Math.Max(LegLength(), 0.05f));

        /// <summary>
        /// Step height is 10% of leg length times a speed factor clamped to [0.45, 1.2]. A ratio of
        /// 0.5 gives 0.075 × leg, and ratios of 1.25 or more saturate.
        /// </summary>
        private float StepHeight(float leg, float speedRatio) {
            return 0.1f * leg * Math.Clamp(0.45f + speedRatio * 0.6f, 0.45f, 1.2f);
        }

        /// Where a foot rests relative to the hips, in body space (X to the side, Y forward).
        private Vector2 WalkBase(int side, float height) {
            // Side 0 moves outward along +BodySide and side 1 along -BodySide, each by half the
            // style stance width scaled by height. Without a hips bone, the offset is measured
            // from the origin.
            Vector3 sideAxis = BodySide;
            Vector3 forward = BodyForward;
            float sign = side == 0 ? 1 : -1;
            Vector3 foot = RestPosition(FootBone(side)) + sideAxis * (sign * styleShape.StanceWidth * 0.5f * height);
            Vector3 hips = HasBone(WorldVrmBone.Hips) ? RestPosition(WorldVrmBone.Hips) : Vector3.Zero;
            Vector3 offset = foot - hips;
            return new Vector2(Vector3.Dot(offset, sideAxis), Vector3.Dot(offset, forward));
        }

        /// <summary>
        /// Rotates a body-space vector by the turn angle. At 90°, body (1,0) becomes floor (0,-1)
        /// and body (0,1) becomes (1,0). FloorToBody undoes it by negating the angle.
        /// </summary>
        private static Vector2 BodyToFloor(Vector2 body, float turnDegrees) {
            float angle = turnDegrees * MathF.PI / 180f;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            return new Vector2(body.X * cos + body.Y * sin, -body.X * sin + body.Y * cos);
        }

        private static Vector2 FloorToBody(Vector2 floor, float turnDegrees) {
            return BodyToFloor(floor, -turnDegrees);
        }

        /// <summary>
        /// Share of the half-stride lead placed ahead of the landing: 1 when walking, 0.55 at full
        /// run.
        /// </summary>
        private static float AheadShare(float run) {
            return 1f + -0.45f * run;
        }

        private Vector2 SwingPosition(int side, double now, Vector2 root, ReadOnlySpan<Vector2> desired, float stride, float speed, float leg, float ratio, out float u, out Vector2 landing) {
            double length = walkSwingLength[side];
            // u is swing progress from 0 to 1, and remaining is the seconds left in the swing.
            u = (float)Math.Clamp((now - walkSwingStart[side]) / length, 0d, 1d);
            float remaining = (float)((1f - u) * length);
            float ahead = AheadShare(walkRun);
            Vector2 lead = speed > 0.001f ? walkVelocity / speed * (stride * 0.5f * ahead) * MathF.Min(1f, ratio * 2f) : Vector2.Zero;
            // The landing target follows the root: the root advanced by current velocity over the
            // remaining time, plus a lead along velocity, plus the foot's desired offset. It is
            // recomputed every frame, so the arc bends as the target moves.
            landing = root + walkVelocity * remaining + lead + desired[side];
            if (NoFootholdForTest) {
                landing = root + desired[side] + lead;
            }
            Vector2 other = walkSwinging[1 - side] ? landing : walkHold[1 - side];
            // Against a planted opposite foot, the landing is pushed outward in body space until
            // the lateral separation reaches half the base stance, which stops the feet from
            // crossing.
            if (!walkSwinging[1 - side]) {
                float height = profile.Height > 0f ? profile.Height : bodyHeight;
                float halfStance = 0.5f * MathF.Abs(WalkBase(0, height).X - WalkBase(1, height).X);
                Vector2 apart = FloorToBody(landing - other, poseTurnDegrees);
                float sign = side == 0 ? 1 : -1;
                float outward = apart.X * sign;
                if (outward < halfStance) {
                    landing = landing + BodyToFloor(new Vector2((halfStance - outward) * sign, 0f), poseTurnDegrees);
                }
            }
            Vector2 start = walkSwingFrom[side];
            Vector2 reach = landing - start;
            // The landing may not lie more than 2.6 strides plus 5% of a leg from where the swing
            // began.
            float maxReach = 2.6f * stride + 0.05f * leg;
            if (reach.Length() > maxReach) {
                landing = start + Vector2.Normalize(reach) * maxReach;
            }
            Vector2 path = landing - start;
            float distance = path.Length();
            // Initial velocity along the path, expressed in path lengths per unit of u. A speed of
            // 1 m/s over a 0.4 s swing and a 0.8 m path gives 0.5, clamped to [0, 1.2].
            float startSlope = distance > 0.0001f ? Math.Clamp(Vector2.Dot(walkSwingVel0[side], path / distance) * (float)length / distance, 0f, 1.2f) : 0f;
            return start + path * SwingProgress(u, startSlope);
        }

        /// <summary>
        /// Goes from 0 at u=0 to 1 at u=1. The quintic ease starts and ends flat. The Hermite term
        /// adds startSlope as the opening slope with no net displacement, and the last term adds no
        /// displacement but leaves a closing slope of 0.1. With a low startSlope, the warp exponent
        /// rises toward 1.15, giving a slower start.
        /// </summary>
        private static float SwingProgress(float u, float startSlope = 0f) {
            u = Math.Clamp(u, 0f, 1f);
            float warped = MathF.Pow(u, 1f + 0.15f * (1f - MathF.Min(1f, startSlope)));
            float cube = warped * warped * warped;
            float fourth = cube * warped;
            float fifth = fourth * warped;
            return 10f * cube - 15f * fourth + 6f * fifth + startSlope * HermiteVelocity(u) + 0.1f * (-4f * cube + 7f * fourth - 3f * fifth);
        }

        /// <summary>
        /// Hermite basis h = u - 6u³ + 8u⁴ - 3u⁵, with h(0)=h(1)=0, slope 1 at u=0 and slope 0 at
        /// u=1.
        /// </summary>
        private static float HermiteVelocity(float u) {
            u = Math.Clamp(u, 0f, 1f);
            float cube = u * u * u;
            return u - 6f * cube + 8f * cube * u - 3f * cube * u * u;
        }

        /// <summary>
        /// Heel-strike angle: 18° scaled by the speed ratio (capped at 1) while walking, blending
        /// linearly to 8° at full run. A ratio of 0.5 at run 0 gives 9°.
        /// </summary>
        private static float StrikeAngle(float ratio, float run) {
            return 18f * MathF.Min(1f, ratio) * (1f - run) + 8f * run;
        }

        /// <summary>
        /// Loading time blends linearly from 0.11 s walking to 0.05 s running.
        /// </summary>
        private static float LoadingSeconds(float run) {
            return 0.11f * (1f - run) + 0.05f * run;
        }

        /// <summary>
        /// Ankle displacement as the foot rolls on a heel arc of radius 0.45 × foot length. Foot
        /// size defaults to 10% and 5% of height, or is measured from the left foot and toes bones
        /// for both sides. At 90°, back = radius + ankleHeight and up = radius - ankleHeight.
        /// </summary>
        private void HeelRocker(float degrees, float height, out float up, out float back) {
            up = back = 0f;
            if (degrees <= 0f) {
                return;
            }
            float footLength = 0.1f * height;
            float ankleHeight = 0.05f * height;
            if (HasBone(WorldVrmBone.LeftToes)) {
                Vector3 toeToAnkle = RestPosition(WorldVrmBone.LeftFoot) - RestPosition(WorldVrmBone.LeftToes);
                footLength = MathF.Max(0.02f * height, -Vector3.Dot(toeToAnkle, BodyForward));
                ankleHeight = MathF.Max(0.005f * height, toeToAnkle.Y);
            }
            float heelRadius = 0.45f * footLength;
            float angle = degrees * MathF.PI / 180f;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            back = heelRadius * (1f - cos) + ankleHeight * sin;
            up = heelRadius * sin + ankleHeight * cos - ankleHeight;
        }

        /// <summary>
        /// Semi-implicit Euler of x'' = ω²(target - x) - 2ζωx', in substeps of at most 5 ms. A dt
        /// of 0.016 runs 4 steps of 0.004, and a non-positive dt changes nothing.
        /// </summary>
        private static void DampedSpring(ref float x, ref float v, float target, float omega, float zeta, float dt) {
            if (dt <= 0f) {
                return;
            }
            int steps = Math.Max(1, (int)MathF.Ceiling(dt / 0.005f));
            float step = dt / steps;
            for (int i = 0; i < steps; i++) {
                v = v + (omega * omega * (target - x) - 2f * zeta * omega * v) * step;
                x = x + v * step;
            }
        }

        /// <summary>
        /// True while any arm, forearm (measured relative to its arm) or pelvis list angle or speed
        /// is above its small threshold, so the arm springs are not cut off mid-motion.
        /// </summary>
        private bool ArmsMoving() {
            for (int side = 0; side < 2; side++) {
                if (MathF.Abs(walkArmAngle[side]) > 0.3f || MathF.Abs(walkArmSpeed[side]) > 3f || MathF.Abs(walkForeAngle[side] - walkArmAngle[side]) > 0.3f || MathF.Abs(walkForeSpeed[side]) > 3f) {
                    return true;
                }
            }
            if (MathF.Abs(walkPelvisList) > 0.2f || MathF.Abs(walkListSpeed) > 2f) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Zeroes every state that ArmsMoving checks, plus the inward arm offsets.
        /// </summary>
        private void ResetWalkArms() {
            Array.Clear(walkArmAngle);
            Array.Clear(walkArmSpeed);
            Array.Clear(walkForeAngle);
            Array.Clear(walkForeSpeed);
            walkArmInLeft = walkArmInRight = 0f;
            walkPelvisList = walkListSpeed = 0f;
        }

        /// <summary>
        /// Adds busy weight from the previous idle clip (1 - Blend), the current clip (Blend) and
        /// the fidget (FidgetWeight). It is 0 without an idle player.
        /// </summary>
        private float IdleArmBusy(int side) {
            if (idle == null) {
                return 0f;
            }
            float weight = 0f;
            AddIdleArmBusy(idle.Previous, 1f - idle.Blend, side, ref weight);
            AddIdleArmBusy(idle.Current, idle.Blend, side, ref weight);
            AddIdleArmBusy(idle.Fidget, idle.FidgetWeight, side, ref weight);
            return weight;
        }

        /// <summary>
        /// Extra frame width, as a fraction of the width, needed when leg reach exceeds half the
        /// frame. Reach 1.0 in a 1.6-wide frame gives (1.0 - 0.8) / 1.6 = 0.125.
        /// </summary>
        private float WalkSidePad() {
            if (!walkActive || frameWidth <= 0f) {
                return 0f;
            }
            float reach = LegLength() * (1f + 0.35f * walkRun) + 0.05f * (profile.Height > 0f ? profile.Height : bodyHeight);
            return MathF.Max(0f, (reach - frameWidth * 0.5f) / frameWidth);
        }

        /// <summary>
        /// Forward distance by which the planted foot lies behind its base position, in body space.
        /// It is positive when behind.
        /// </summary>
        private float BehindBody(int side, Vector2 root, float turn, float height) {
            return WalkBase(side, height).Y - FloorToBody(walkHold[side] - root, turn).Y;
        }

        /// <summary>
        /// Turns the held foot by the given degrees while keeping its toe point, one foot length
        /// ahead along the old yaw, fixed on the floor.
        /// </summary>
        private void PivotOnToe(int side, float degrees, float height) {
            float footLength = 0.1f * height;
            if (HasBone(WorldVrmBone.LeftToes)) {
                footLength = MathF.Max(0.02f * height, -Vector3.Dot(RestPosition(WorldVrmBone.LeftFoot) - RestPosition(WorldVrmBone.LeftToes), BodyForward));
            }
            Vector2 toe = walkHold[side] + BodyToFloor(new Vector2(0f, footLength), walkHoldYaw[side]);
            walkHoldYaw[side] = (float)WorldAvatarLocomotion.Wrap(walkHoldYaw[side] + degrees);
            walkHold[side] = toe - BodyToFloor(new Vector2(0f, footLength), walkHoldYaw[side]);
        }

        /// <summary>
        /// Distance to the target, from the swing start or the planted position, plus the yaw error
        /// converted to a length as radians × 0.3 × leg. A 30° error with a 0.8 leg adds about
        /// 0.126.
        /// </summary>
        private float FootError(int side, Vector2 root, ReadOnlySpan<Vector2> desired, float turn, float leg) {
            float distance = Vector2.Distance(walkSwinging[side] ? walkSwingFrom[side] : walkHold[side], root + desired[side]);
            float yawError = MathF.Abs((float)WorldAvatarLocomotion.Wrap(walkHoldYaw[side] - turn));
            return distance + yawError * MathF.PI / 180f * 0.3f * leg;
        }

        private float HeelLift(int side, double now, float leg, float ratio) {
            if (walkSwinging[side]) {
                return 0f;
            }
            float maxDegrees = 62f * MathF.Min(1f, ratio * 1.5f);
            if (maxDegrees <= 0f) {
                return 0f;
            }
            // Adding the wrapped difference to the hold yaw gives the pose turn expressed as the
            // nearest equivalent angle to the foot's yaw.
            Vector2 local = FloorToBody(walkHold[side] - walkRoot, walkHoldYaw[side] + (float)WorldAvatarLocomotion.Wrap(poseTurnDegrees - walkHoldYaw[side]));
            float height = profile.Height > 0f ? profile.Height : bodyHeight;
            // Normalizes how far the planted foot trails past 10% of a leg, against the toe-off
            // distance, clamped to [0, 1.3].
            float behind = Math.Clamp((WalkBase(side, height).Y - local.Y - 0.1f * leg) / MathF.Max(0.15f * leg, walkToeOffBack - 0.1f * leg), 0f, 1.3f);
            // Smooth rise up to 1 that reaches slope 1.5 there, then continues linearly at 1.5, so
            // 1.3 maps to 1.45.
            float shaped = behind <= 1f ? behind * behind * (1.5f - 0.5f * behind) : 1f + 1.5f * (behind - 1f);
            float easeIn = double.IsFinite(walkLandedAt[side]) ? Smoother((float)((now - walkLandedAt[side]) / 0.2)) : 1f;
            // Capped at 75°: 62° × 1.45 ≈ 90° becomes 75°. The lift eases in over 0.2 s after
            // landing, and a foot with no recorded landing gets no easing.
            return MathF.Min(75f, maxDegrees * shaped) * easeIn;
        }

        /// <summary>
        /// Ankle rise and forward shift as the foot pivots about the toe, which sits at radius
        /// √(footLength² + ankleHeight²) and rest angle atan2(ankleHeight, footLength) from the
        /// ankle. With ankleHeight 0 and foot length 0.2, rise = 0.2 sin a.
        /// </summary>
        private void HeelPivot(float degrees, float height, out float rise, out float ahead) {
            rise = ahead = 0f;
            if (degrees <= 0f) {
                return;
            }
            float footLength = 0.1f * height;
            float ankleHeight = 0.05f * height;
            if (HasBone(WorldVrmBone.LeftToes)) {
                Vector3 toeToAnkle = RestPosition(WorldVrmBone.LeftFoot) - RestPosition(WorldVrmBone.LeftToes);
                footLength = MathF.Max(0.02f * height, -Vector3.Dot(toeToAnkle, BodyForward));
                ankleHeight = MathF.Max(0.005f * height, toeToAnkle.Y);
            }
            float radius = MathF.Sqrt(footLength * footLength + ankleHeight * ankleHeight);
            float restAngle = MathF.Atan2(ankleHeight, footLength);
            float angle = degrees * MathF.PI / 180f;
            rise = radius * (MathF.Sin(restAngle + angle) - MathF.Sin(restAngle));
            ahead = radius * (MathF.Cos(restAngle) - MathF.Cos(restAngle + angle));
        }

        private void StepShear(float target, double dt) {
            if (NoWalkShearForTest) {
                target = 0f;
            }
            // Exponential approach with a 30 ms time constant when the target is above the current
            // value and 150 ms otherwise. A dt of 0.03 while rising covers about 63% of the gap.
            float timeConstant = target > walkShear ? 0.03f : 0.15f;
            float blend = dt > 0d ? 1f - MathF.Exp(-(float)dt / timeConstant) : 0f;
            walkShear += (target - walkShear) * blend;
            // Snaps tiny residuals to exactly zero once the target is zero.
            if (MathF.Abs(walkShear) < 0.0001f && target == 0f) {
                walkShear = 0f;
            }
        }

        private void DecayShear(double now) {
            // The step is the time since the last walk update, capped at 0.1 s. It is zero when no
            // earlier time is recorded or time has not advanced.
            double dt = double.IsFinite(walkTime) && now > walkTime ? Math.Min(now - walkTime, 0.1) : 0d;
            walkTime = now;
            StepShear(0f, dt);
        }

        /// <summary>
        /// Eases between (time, value) keys with Smoother and holds the end values outside them.
        /// Keys (0,0) and (0.2,1) at elapsed 0.1 give 0.5. Zero-length intervals divide by 0.0001
        /// instead.
        /// </summary>
        private static float JumpCurve(double elapsed, (float, float)[] keys) {
            if (!double.IsFinite(elapsed) || keys.Length == 0) {
                return 0f;
            }
            float time = (float)elapsed;
            if (time <= keys[0].Item1) {
                return keys[0].Item2;
            }
            for (int i = 1; i < keys.Length; i++) {
                if (time <= keys[i].Item1) {
                    return keys[i - 1].Item2 + (keys[i].Item2 - keys[i - 1].Item2) * Smoother((time - keys[i - 1].Item1) / MathF.Max(keys[i].Item1 - keys[i - 1].Item1, 0.0001f));
                }
            }
            return keys[keys.Length - 1].Item2;
        }

        /// <summary>
        /// Quintic smootherstep: 0→0, 0.5→0.5, 1→1, with zero first and second derivatives at both
        /// ends.
        /// </summary>
        private static float Smoother(float u) {
            u = Math.Clamp(u, 0f, 1f);
            return u * u * u * (u * (u * 6f - 15f) + 10f);
        }
    }
}
