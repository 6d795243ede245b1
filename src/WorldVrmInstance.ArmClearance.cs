/*
 * Builds a simple body model from the skinned mesh (eight torso rings, a head ellipsoid, a neck
 * tube and a lower-body front profile), then uses it to score and steer arm poses so the arm stays
 * out of the body. BuildTorsoProfile fills shared fields: the ring arrays, the head and neck
 * sizes, the band fronts and the known flags that gate the later tests. MeasureArmBody or
 * ArmInBody packs posed positions into an ArmBody, and BodyDepth takes the deepest penetration
 * over the enabled volumes, which the segment and arm helpers sample along the limb.
 * FindArmClearance searches forward push and elbow swivel for the shallowest pose. LimitArmReach
 * and SlideArmReach use that search to pull a sinking target back toward the last stored reach and
 * then slide it along the body.
 */
using System.Numerics;

namespace PribeZa;

internal sealed partial class WorldVrmInstance
{
    private void BuildTorsoProfile()
    {
        // Sorts the list in place and takes the value 95% of the way through it, floored at zero;
        // with 21 entries that is index 19. Every caller passes a list of at least eight values,
        // so the index is in range.
        float Percentile(List<float> list)
        {
            list.Sort();
            // the very largest values would make the torso wider than it is
            return MathF.Max(0f, list[(int)((list.Count - 1) * 0.95f)]);
        }

        // Every measure below is relative to these three bones, so without any of them nothing is
        // built and the known flags keep their values.
        if (!HasBone(WorldVrmBone.Hips) || !HasBone(WorldVrmBone.Neck) || !HasBone(ChestBone))
            return;

        var skipped = new HashSet<int>();
        // Collects the nodes from the neck's parent down the chain to the hips, inclusive; only
        // vertices whose dominant joint is one of these count as torso. If the hips are not an
        // ancestor of the neck, the walk runs on to the root.
        for (int node = Model.Nodes[boneNodes[(int)WorldVrmBone.Neck]].Parent; node >= 0; node = Model.Nodes[node].Parent)
        {
            skipped.Add(node);
            if (node == boneNodes[(int)WorldVrmBone.Hips]) break;
        }
        // torsoLow is the hips' height and torsoHigh the neck's height, both above the chest's
        // rest position; when the neck is not above the hips the torso stays unmeasured.
        var origin = RestPosition(ChestBone);
        torsoLow = RestPosition(WorldVrmBone.Hips).Y - origin.Y;
        torsoHigh = RestPosition(WorldVrmBone.Neck).Y - origin.Y;
        if (torsoHigh <= torsoLow) return;

        // Model-space side and front axes, used to split every offset into side-to-side and
        // front-to-back components.
        var lateral = ToModel(Vector3.UnitX);
        var depthAxis = ToModel(Vector3.UnitZ);
        // Per ring: the lateral extent, and the depth in front and behind, which differ
        var rayWidth = new List<float>[8];
        var rayFront = new List<float>[8];
        var rayBack = new List<float>[8];
        for (int i = 0; i < 8; i++) { rayWidth[i] = new(); rayFront[i] = new(); rayBack[i] = new(); }

        // The head's vertices, measured from its rest node, for an ellipsoid; the neck's vertices, by their
        // distance from the neck-to-head segment, for a tube. Both are measured from the rest pose.
        int headNode = HasBone(WorldVrmBone.Head) ? boneNodes[(int)WorldVrmBone.Head] : -1;
        var headCenter = headNode >= 0 ? RestPosition(WorldVrmBone.Head) : default;
        var crown = new List<float>();
        var chinWidth = new List<float>();
        var chinFront = new List<float>();
        var chinBack = new List<float>();
        var neckSpan = new List<float>();
        var chinBottom = new List<float>();
        // The neck tube is measured only when a head bone exists, because the tube runs from the
        // neck to the head.
        int neckNode = headNode >= 0 ? boneNodes[(int)WorldVrmBone.Neck] : -1;
        var neckCenter = RestPosition(WorldVrmBone.Neck);
        var headCenter0 = RestPosition(WorldVrmBone.Hips);
        // bandHeight is the drop from the hips to the knee at rest; with no left lower leg it is
        // zero and the lower-body sampling is skipped.
        float bandHeight = HasBone(WorldVrmBone.LeftLowerLeg) ? headCenter0.Y - RestPosition(WorldVrmBone.LeftLowerLeg).Y : 0f;
        var footward = new List<Vector2>();
        var pillar = new List<Vector3>();

        // Several draws can share one vertex set and skin; the set lets each pair contribute its
        // vertices once.
        var seen = new HashSet<(VertexSet Set, int Skin)>();
        foreach (var draw in draws)
        {
            // Draws with a negative skin index are unskinned and skipped.
            if (draw.Skin < 0 || !seen.Add((draw.Set, draw.Skin))) continue;
            var source = draw.Set.Source;
            var skin = Model.Skins[draw.Skin];
            for (int v = 0; v < source.VertexCount; v++)
            {
                // Joints and weights hold four influences per vertex; the vertex is given wholly
                // to the influence with the largest weight, and the earliest one wins a tie.
                int vertexBase = v * 4;
                int primaryInfluence = 0;
                for (int k = 1; k < 4; k++)
                    if (source.Weights[vertexBase + k] > source.Weights[vertexBase + primaryInfluence])
                        primaryInfluence = k;
                int joint = source.Joints[vertexBase + primaryInfluence];
                // The unsigned cast rejects negative and too-large joint indices in one
                // comparison.
                if ((uint)joint >= (uint)skin.Joints.Count) continue;
                int node = skin.Joints[joint];
                var restModel = new Vector3(source.Positions[v * 3], source.Positions[v * 3 + 1], source.Positions[v * 3 + 2]);
                // Vertices from the hips down to the knee feed the seat's front and the lower-body bands
                if (bandHeight > 0)
                {
                    // Places the vertex through its dominant joint alone (inverse bind matrix,
                    // then that node's world matrix), offset from the hips.
                    var world = Vector3.Transform(restModel, skin.InverseBindMatrices[joint] * this.world[node]) - headCenter0;
                    // footward takes the slab from the hips down to 70% of the way to the knee as
                    // (side, depth) pairs; pillar takes the slab from 0.3 bandHeight above the
                    // hips down to the knee, keeping the height too.
                    if (world.Y <= 0 && world.Y >= -bandHeight * 0.7f)
                        footward.Add(new Vector2(Vector3.Dot(world, lateral), Vector3.Dot(world, depthAxis)));
                    if (world.Y <= bandHeight * 0.3f && world.Y >= -bandHeight)
                        pillar.Add(new Vector3(Vector3.Dot(world, lateral), world.Y, Vector3.Dot(world, depthAxis)));
                }
                // Head vertices are stored relative to the head position as absolute width, front
                // depth, negated depth for the back, height and downward extent. The continue
                // keeps head and neck vertices out of the torso rings.
                if (node == headNode)
                {
                    var point = Vector3.Transform(restModel, skin.InverseBindMatrices[joint] * this.world[node]) - headCenter;
                    float front = Vector3.Dot(point, depthAxis);
                    chinWidth.Add(MathF.Abs(Vector3.Dot(point, lateral)));
                    chinFront.Add(front);
                    chinBack.Add(-front);
                    crown.Add(point.Y);
                    chinBottom.Add(-point.Y);
                    continue;
                }
                if (node == neckNode)
                {
                    var point = Vector3.Transform(restModel, skin.InverseBindMatrices[joint] * this.world[node]);
                    // Each neck vertex's distance from the neck-to-head segment; the percentile of
                    // these becomes the tube radius.
                    neckSpan.Add(Vector3.Distance(point, ClosestOnSegment(point, neckCenter, headCenter)));
                    continue;
                }
                if (!skipped.Contains(node)) continue;
                var torso = Vector3.Transform(restModel, skin.InverseBindMatrices[joint] * this.world[node]) - origin;
                // Ring index from the height across the torso span: with torsoLow -0.3 and
                // torsoHigh 0.2, a vertex at 0 gives 0.3 / 0.5 × 8 = 4.8, which is ring 4. The
                // cast truncates toward zero, so a vertex up to one ring height below torsoLow
                // also lands in ring 0.
                int ring = (int)((torso.Y - torsoLow) / (torsoHigh - torsoLow) * 8);
                // The unsigned compare drops negative rings and rings from 8 upward.
                if ((uint)ring >= 8u) continue;
                float depth = Vector3.Dot(torso, depthAxis);
                rayWidth[ring].Add(MathF.Abs(Vector3.Dot(torso, lateral)));
                rayFront[ring].Add(depth);
                rayBack[ring].Add(-depth);
            }
        }

        // The head is fitted only from at least eight head vertices; otherwise headKnown keeps its
        // previous value.
        if (crown.Count >= 8 && chinWidth.Count >= 8)
        {
            headWidth = Percentile(chinWidth);
            headFront = Percentile(chinFront);
            headBack = Percentile(chinBack);
            var top = Percentile(crown);
            var bottom = Percentile(chinBottom);
            // top and bottom are the 95th percentiles above and below the head position, so the
            // centre sits halfway between them: top 0.15 and bottom 0.05 give a centre 0.05 up and
            // a half-height of 0.10.
            headMiddle = (top - bottom) * 0.5f;
            headHalfHeight = (top + bottom) * 0.5f;
            // All four extents must be positive; because Percentile floors at zero, a head lying
            // wholly to one side of its node stays unknown.
            headKnown = headHalfHeight > 0 && headWidth > 0 && headFront > 0 && headBack > 0;
        }
        if (neckSpan.Count >= 8)
        {
            neckRadius = Percentile(neckSpan);
            neckKnown = neckRadius > 0;
        }

        // A ring with too few vertices takes the nearest ring that has enough; with none, the torso stays unknown
        for (int i = 0; i < 8; i++)
        {
            int use = -1;
            // Searches outward from ring i, checking the ring below before the ring above at each
            // distance.
            for (int step = 0; use < 0 && step < 8; step++)
            {
                if (i - step >= 0 && rayWidth[i - step].Count >= 8) use = i - step;
                else if (i + step < 8 && rayWidth[i + step].Count >= 8) use = i + step;
            }
            // Reached only when no ring has eight vertices, and then already at ring 0 before
            // anything is written, so torsoKnown keeps its value.
            if (use < 0) return;
            torsoWidth[i] = Percentile(rayWidth[use]);
            torsoFront[i] = Percentile(rayFront[use]);
            torsoBack[i] = Percentile(rayBack[use]);
        }
        torsoKnown = true;

        // The seat's front: the vertices below the hips within the torso's width
        var widths = new List<float>();
        // Only points within 1.2 times the bottom ring's half-width count as the seat; lowerFront
        // keeps its old value when fewer than eight remain.
        foreach (var p in footward)
            if (MathF.Abs(p.X) <= torsoWidth[0] * 1.2f) widths.Add(p.Y);
        if (widths.Count >= 8)
            lowerFront = Percentile(widths);
        // Cleared here so that a rebuild without a knee bone leaves the band profile off.
        lowerFrontKnown = false;
        if (bandHeight > 0)
        {
            var bands = new List<float>[LowerBands];
            for (int i = 0; i < LowerBands; i++) bands[i] = [];
            foreach (var p in pillar)
            {
                // Only a narrow column, 0.6 of the bottom ring's half-width, feeds the bands.
                if (MathF.Abs(p.X) > torsoWidth[0] * 0.6f) continue;
                // The bands span from the knee (p.Y = -bandHeight) to 0.3 bandHeight above the
                // hips, a height of 1.3 bandHeight split evenly; points outside fall out at the
                // unsigned compare.
                int band = (int)((p.Y + bandHeight) / (bandHeight * 1.3f) * LowerBands);
                if ((uint)band < LowerBands) bands[band].Add(p.Z);
            }
            int known = 0;
            for (int i = 0; i < LowerBands; i++)
                if (bands[i].Count < 8) lowerBandFront[i] = float.NaN;
                else
                {
                    bands[i].Sort();
                    // Takes the 98th percentile with no floor at zero, so a band can sit behind
                    // the hips' depth.
                    lowerBandFront[i] = bands[i][(int)((bands[i].Count - 1) * 0.98f)];
                    known++;
                }
            // Each empty band copies the nearest filled band, checking below before above; bands
            // filled earlier in this pass count, so a run of gaps above a known band inherits its
            // value.
            for (int i = 0; i < LowerBands && known > 0; i++)
                if (float.IsNaN(lowerBandFront[i]))
                    for (int d = 1; d < LowerBands; d++)
                        if (i - d >= 0 && !float.IsNaN(lowerBandFront[i - d])) { lowerBandFront[i] = lowerBandFront[i - d]; break; }
                        else if (i + d < LowerBands && !float.IsNaN(lowerBandFront[i + d])) { lowerBandFront[i] = lowerBandFront[i + d]; break; }
            // lowerThigh keeps the band span for LowerFrontAt.
            lowerThigh = bandHeight;
            lowerFrontKnown = known > 0;
        }
    }

    // The skirt's front at body-relative height y, interpolated from the bands
    private float LowerFrontAt(float y)
    {
        // NaN when there is no band profile.
        if (!lowerFrontKnown || lowerThigh <= 0) return float.NaN;
        // Maps y onto band centres with the same scale as the build, shifted half a band, then
        // clamps, so heights beyond the outer centres take the end band's value. At y =
        // -lowerThigh the slot is -0.5 and clamps to 0, the knee band.
        float slot = MathF.Max(0f, MathF.Min(LowerBands - 1, (y + lowerThigh) / (lowerThigh * 1.3f) * LowerBands - 0.5f));
        int low = (int)slot;
        int high = Math.Min(low + 1, LowerBands - 1);
        return lowerBandFront[low] + (lowerBandFront[high] - lowerBandFront[low]) * (slot - low);
    }

    // The gap signed positive while the point is in front of the skirt, over the point's height; test hook
    internal float FrontGapForTest(Vector3 model)
    {
        if (!HasBone(WorldVrmBone.Hips)) return float.NaN;
        var hips = RestPosition(WorldVrmBone.Hips);
        // Forward offset of the point from the hips minus the skirt front at the point's height;
        // NaN when the band profile is unknown.
        return Vector3.Dot(model - hips, ToModel(Vector3.UnitZ)) - LowerFrontAt(model.Y - hips.Y);
    }
    internal float LowerFrontForTest => lowerFront;

    /// <summary>
    /// Returns, in arm lengths, the forward offset from the shoulder's rest position that puts the
    /// hand gap × armLength in front of the skirt at the arm's height (shoulder rest height plus
    /// local.Y arm lengths). It falls back to the seat-depth version when there is no band profile,
    /// the test flag is set, the arm has no length or there are no hips.
    /// </summary>
    private float ClearLowerFront(bool right, float armLength, Vector3 local, float gap)
    {
        if (!lowerFrontKnown || NoLowerSurfaceForTest || armLength <= 1e-4f || !HasBone(WorldVrmBone.Hips))
            return ClearLowerFront(right, armLength);
        var forward_axis = ToModel(Vector3.UnitZ);
        // Skirt band at the arm's own height
        var hips = RestPosition(WorldVrmBone.Hips);
        var phasor = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        return (Vector3.Dot(hips, forward_axis) + LowerFrontAt(RestPosition(phasor).Y + local.Y * armLength - hips.Y)
            + gap * armLength - Vector3.Dot(RestPosition(phasor), forward_axis)) / armLength;
    }
    internal static bool NoLowerSurfaceForTest { get; set; }

    /// <summary>
    /// The same measure from the single seat depth lowerFront, with a margin of 4% of bodyHeight.
    /// Without a positive seat depth it returns float.MinValue, so every target component is at or
    /// above it.
    /// </summary>
    private float ClearLowerFront(bool right, float armLength)
    {
        if (lowerFront <= 0 || armLength <= 1e-4f || !HasBone(WorldVrmBone.Hips)) return float.MinValue;
        var right_axis = ToModel(Vector3.UnitZ);
        var shoulder = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        return (Vector3.Dot(RestPosition(WorldVrmBone.Hips), right_axis) + lowerFront + bodyHeight * 0.04f
            - Vector3.Dot(RestPosition(shoulder), right_axis)) / armLength;
    }

    /// <summary>
    /// Penetration of a point into the torso. The point is rotated into the chest frame and tested
    /// against an elliptical cross-section whose half-width and front or back depth are
    /// interpolated between rings and widened by radius. It returns 1 minus the normalised
    /// elliptical distance: 1 on the axis, 0 at or beyond the surface, and 0 outside the
    /// hips-to-neck span.
    /// </summary>
    private float TorsoDepth(Vector3 point, Vector3 chestPosition, Quaternion chestInverse, float radius)
    {
        if (!torsoKnown) return 0;
        var torso = Vector3.Transform(point - chestPosition, chestInverse);
        if (torso.Y < torsoLow || torso.Y > torsoHigh) return 0;

        // Ring heights interpolate between adjacent rings
        float slot = MathF.Max(0f, MathF.Min(7, (torso.Y - torsoLow) / (torsoHigh - torsoLow) * 8 - 0.5f));
        int low = (int)slot;
        int high = Math.Min(low + 1, 7);
        float between = slot - low;
        float width = torsoWidth[low] + (torsoWidth[high] - torsoWidth[low]) * between + radius;
        float depth = Vector3.Dot(torso, ToModel(Vector3.UnitZ));
        float sideDepth = depth >= 0
            ? torsoFront[low] + (torsoFront[high] - torsoFront[low]) * between + radius
            : torsoBack[low] + (torsoBack[high] - torsoBack[low]) * between + radius;
        // Example: an interpolated width of 0.15 plus a radius of 0.05 gives 0.2, so a point 0.1
        // to the side at zero depth has u = 0.5 and scores 0.5.
        float u = Vector3.Dot(torso, ToModel(Vector3.UnitX)) / width;
        float v = depth / sideDepth;
        float distance = u * u + v * v;
        // The negated test also scores a NaN, from a zero width or depth, as 0.
        if (!(distance < 1)) return 0;
        return 1 - MathF.Sqrt(distance);
    }

    // Depth inside the head's ellipsoid, measured like <c>TorsoDepth</c>
    private float HeadDepth(Vector3 point, Vector3 headPosition, Quaternion headInverse, float radius)
    {
        // Scores like the torso, but in the head's frame, with the centre raised by headMiddle and
        // separate front and back extents. It is reached only through BodyDepth with UseHead,
        // which both builders set only when headKnown.
        var local = Vector3.Transform(point - headPosition, headInverse);
        float depth = Vector3.Dot(local, ToModel(Vector3.UnitZ));
        float side = Vector3.Dot(local, ToModel(Vector3.UnitX)) / (headWidth + radius);
        float height = (local.Y - headMiddle) / (headHalfHeight + radius);
        float forward = depth / ((depth >= 0 ? headFront : headBack) + radius);
        float distance = side * side + height * height + forward * forward;
        if (!(distance < 1)) return 0;
        return 1 - MathF.Sqrt(distance);
    }

    /// <summary>
    /// Projects the point onto the segment and clamps it to the ends; a near-zero segment returns
    /// its start, and the negated test catches NaN too.
    /// </summary>
    private static Vector3 ClosestOnSegment(Vector3 point, Vector3 from, Vector3 to)
    {
        var span = to - from;
        float length = span.LengthSquared();
        if (!(length > 1e-8f)) return from;
        return from + span * Math.Clamp(Vector3.Dot(point - from, span) / length, 0, 1);
    }
    
    /// <summary>
    /// Capsule around the neck-to-head segment with radius neckRadius + radius, scored 1 on the
    /// axis and 0 at the surface, like the other volumes.
    /// </summary>
    private float NeckDepth(Vector3 point, Vector3 neckPosition, Vector3 headPosition, float radius)
    {
        float reach = neckRadius + radius;
        float d = Vector3.DistanceSquared(point, ClosestOnSegment(point, neckPosition, headPosition)) / (reach * reach);
        if (!(d < 1)) return 0;
        return 1 - MathF.Sqrt(d);
    }

    // Everything about the posed body a clearance scorer needs that doesn't depend on the target: the
    // shoulder, the chest, neck and head placements with the inverse rotations, which volumes to test,
    // and the arm's bone lengths.
    private readonly record struct ArmBody(
        Vector3 Shoulder, Quaternion Chest, Vector3 ChestPosition, Quaternion ChestInverse, bool UseHead, bool UseNeck,
        Vector3 NeckPosition, Vector3 HeadPosition, Quaternion HeadInverse,
        float UpperLength, float LowerLength, float ArmLength);

    /// <summary>
    /// Gathers the posed placements that Chain reports for the chest, shoulder, head and neck, plus
    /// the rest-pose upper and lower arm lengths. useNeck is worked out before useHead is narrowed
    /// by headKnown, so the neck tube can be tested while the head ellipsoid is off; head and neck
    /// are queried only when either one is in use.
    /// </summary>
    private ArmBody MeasureArmBody(bool right, float armLength, bool useHead)
    {
        var upperBone = right ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
        var lowerBone = right ? WorldVrmBone.RightLowerArm : WorldVrmBone.LeftLowerArm;
        var handBone = right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
        Chain(ChestBone, out var chestRotation, out var chestPosition);
        Chain(upperBone, out _, out var shoulderPosition);
        Vector3 neckPosition = default, headPosition = default;
        Quaternion headRotation = Quaternion.Identity;
        bool useNeck = useHead && neckKnown && !IgnoreNeckForTest;
        useHead &= headKnown;
        if (useHead || useNeck)
        {
            Chain(WorldVrmBone.Head, out var head, out headPosition);
            headRotation = Quaternion.Inverse(head);
            Chain(WorldVrmBone.Neck, out _, out neckPosition);
        }
        return new ArmBody(shoulderPosition, chestRotation, chestPosition, Quaternion.Inverse(chestRotation), useHead, useNeck,
            neckPosition, headPosition, headRotation, Vector3.Distance(RestPosition(upperBone), RestPosition(lowerBone)),
            Vector3.Distance(RestPosition(lowerBone), RestPosition(handBone)), armLength);
    }

    private float BodyDepth(Vector3 point, in ArmBody body)
    {
        // Every volume is widened by 9% of the arm length, so a point nearer than that to a
        // surface already counts as inside.
        float radius = 0.09f * body.ArmLength;
        float torso = TorsoDepth(point, body.ChestPosition, body.ChestInverse, radius);
        if (body.UseHead) torso = MathF.Max(torso, HeadDepth(point, body.HeadPosition, body.HeadInverse, radius));
        if (body.UseNeck) torso = MathF.Max(torso, NeckDepth(point, body.NeckPosition, body.HeadPosition, radius));
        return torso;
    }
    
    /// <summary>
    /// The deepest of five evenly spaced samples from fraction startAt to the end; startAt 0.5
    /// samples 0.5, 0.625, 0.75, 0.875 and 1.
    /// </summary>
    private float SegmentBodyDepth(Vector3 from, Vector3 to, float startAt, in ArmBody body)
    {
        float deepest = 0;
        for (int step = 0; step <= 4; step++)
            deepest = MathF.Max(deepest, BodyDepth(Vector3.Lerp(from, to, startAt + (1 - startAt) * step / 4f), in body));
        return deepest;
    }
    
    private float ArmBodyDepth(Vector3 shoulder, Vector3 elbow, Vector3 wrist, Vector3 tip, in ArmBody body)
    {
        // The upper arm is scored only from its midpoint outward, so points near the shoulder
        // joint never count; the forearm and hand are sampled whole.
        return MathF.Max(SegmentBodyDepth(shoulder, elbow, 0.5f, in body),
            MathF.Max(SegmentBodyDepth(elbow, wrist, 0f, in body), SegmentBodyDepth(wrist, tip, 0f, in body)));
    }

    // How deep the arm's posed segments sit in the body, at the pose the solver last applied
    internal float ArmInBody(bool right, bool withHead)
    {
        // Uses the posed world matrices directly; returns 0 when there is no torso profile, the
        // last solve left no valid chain, or an arm bone is missing.
        if (!torsoKnown || !lastChainValid) return 0;
        var shoulderNode = boneNodes[right ? (int)WorldVrmBone.RightUpperArm : (int)WorldVrmBone.LeftUpperArm];
        var elbowNode = boneNodes[right ? (int)WorldVrmBone.RightLowerArm : (int)WorldVrmBone.LeftLowerArm];
        var handNode = boneNodes[right ? (int)WorldVrmBone.RightHand : (int)WorldVrmBone.LeftHand];
        if (shoulderNode < 0 || elbowNode < 0 || handNode < 0) return 0;
        var shoulder = world[shoulderNode].Translation;
        var elbow = world[elbowNode].Translation;
        var wrist = world[handNode].Translation;
        float armLength = ArmLength(right);
        // The hand is a segment 35% of the arm length past the wrist, along the forearm.
        var tip = wrist + Vector3.Normalize(wrist - elbow) * (0.35f * armLength);
        // useHead here turns on the neck tube (given neckKnown), and withHead, once narrowed by
        // headKnown, turns on the head ellipsoid, in the same slots MeasureArmBody fills. Both
        // bone lengths are passed as 0 because the depth tests read only ArmLength.
        bool useHead = withHead && neckKnown;
        withHead &= headKnown;
        // Prefers the solver's chest rotation when one is known, else the last one recorded.
        var chestRotation = solvedChestKnown ? solvedChestRotation : lastChestRotation;
        var neckPosition = useHead ? world[boneNodes[(int)WorldVrmBone.Neck]].Translation : default;
        var headPosition = withHead || useHead ? world[boneNodes[(int)WorldVrmBone.Head]].Translation : default;
        var body = new ArmBody(shoulder, chestRotation, world[boneNodes[(int)ChestBone]].Translation,
            Quaternion.Inverse(chestRotation), withHead, useHead,
            neckPosition, headPosition,
            Quaternion.Inverse(lastHeadRotation), 0, 0, armLength);
        return ArmBodyDepth(shoulder, elbow, wrist, tip, in body);
    }

    internal static bool NoFirmGripForTest { get; set; }

    internal static float SoftLimit(float x, float max) => SoftLimit(x, max, max * 0.75f);
    /// <summary>
    /// Passes x through unchanged up to the knee (75% of max in the short overload), then bends it
    /// with tanh toward ±max without reaching it: with max 1, x = 1 gives 0.75 + 0.25 × tanh(1) ≈
    /// 0.94. When max is not above the knee, the magnitude is hard-clamped instead.
    /// </summary>
    internal static float SoftLimit(float x, float max, float knee)
    {
        float magnitude = MathF.Abs(x);
        if (magnitude <= knee || max <= knee) return magnitude <= knee ? x : MathF.Sign(x) * MathF.Min(magnitude, max);
        return MathF.Sign(x) * (knee + (max - knee) * MathF.Tanh((magnitude - knee) / (max - knee)));
    }

    /// <summary>
    /// The part of x that SoftLimit removes, signed like x.
    /// </summary>
    internal static float SpillOver(float x, float max) => x - SoftLimit(x, max);
    internal static bool NoTwistCarryForTest { get; set; }
    internal static bool NoTwistUnwindForTest { get; set; }
    internal static bool NoSmoothHandFollowForTest { get; set; }

    /// <summary>
    /// Elbow pole chosen by target height clamped to 0..1. Before normalising it is (0.35, -1,
    /// -0.45) at height 0 and (0.85, -0.3, -0.65) at height 1, so x grows and the downward pull
    /// shrinks as the target rises; it is then passed through BodyOffset with the chest rotation.
    /// </summary>
    private Vector3 ArmPole(bool right, Vector3 target, Quaternion chest)
    {
        float height = Math.Clamp(target.Y, 0f, 1f);
        return BodyOffset(right, Vector3.Normalize(new Vector3(0.35f + 0.5f * height, -(1.0f - 0.7f * height), -0.45f - 0.2f * height)), chest, 1.0f);
    }

    // The elbow's frame about the shoulder-to-wrist axis: the unit axis u, the clamped reach along it and the
    // unit perpendicular v the elbow bends toward, swivelled about the axis
    private static void ElbowFrame(Vector3 shoulder, Vector3 wrist, float minReach, float maxReach, Vector3 pole, Vector3 outward, float swivel, Vector3 fallbackDown,
        out Vector3 u, out float dist, out Vector3 v, bool soft = true)
    {
        var axis = wrist - shoulder;
        dist = axis.Length();
        // A zero-length axis takes fallbackDown, so u is still a unit vector.
        u = dist > 1e-5f ? axis / dist : fallbackDown;
        // The reach is eased when soft and then clamped, so a triangle with sides a, b and dist
        // always closes.
        dist = Math.Clamp(soft ? SoftArmReach(dist, maxReach) : dist, minReach, maxReach);
        // The pole minus its part along u; when the pole is nearly parallel to u, the outward
        // vector is projected instead.
        v = pole - u * Vector3.Dot(pole, u);
        if (v.LengthSquared() < 1e-6f) v = outward - u * Vector3.Dot(u, outward);
        v = Vector3.Normalize(v);
        if (swivel == 0) return;
        var across = Vector3.Cross(u, v);
        // across is flipped toward outward, so a positive swivel always turns the bend direction
        // toward the outward side as v rotates about u.
        if (Vector3.Dot(across, outward) < 0) across = -across;
        v = v * MathF.Cos(swivel) + across * MathF.Sin(swivel);
    }

    // The reach eased toward maxReach over its last 6%, so it approaches the clamp smoothly
    private static float SoftArmReach(float dist, float maxReach)
    {
        if (NoSoftArmReachForTest) return dist;
        // The identity up to 94% of maxReach, then an exponential approach to maxReach that
        // matches value and slope at the knee: with maxReach 1, a distance of 1 eases to 1 - 0.06
        // × e^-1 ≈ 0.978.
        float band = maxReach * 0.06f;
        float knee = maxReach - band;
        if (dist <= knee) return dist;
        return maxReach - band * MathF.Exp(-(dist - knee) / band);
    }
    
    internal static bool NoSoftArmReachForTest { get; set; }

    // The elbow from shoulder, unit axis u, unit perpendicular v and the distance along u
    private static Vector3 ElbowPosition(Vector3 shoulder, Vector3 u, Vector3 v, float dist, float a, float b)
    {
        // Law of cosines for the angle at the shoulder between u and the upper arm; the clamp
        // keeps rounding from making the Sqrt negative. With a = 0.3, b = 0.25 and dist 0.4 the
        // cosine is 0.1875 / 0.24 ≈ 0.78.
        float cos = Math.Clamp((a * a + dist * dist - b * b) / (2 * a * dist), -1f, 1f);
        return shoulder + a * (cos * u + MathF.Sqrt(1 - cos * cos) * v);
    }

    /// <summary>
    /// Grid search for the clearest arm: the wrist target is pushed forward in steps of 0.1 up to
    /// 0.5 (no push when restWeight is at least 0.5), trying every swivel step at each push. A pose
    /// becomes the best only when at least 1e-3 shallower, and the search stops at the first pose
    /// with depth at most 0.02; if none clears, the outputs describe the shallowest pose.
    /// </summary>
    private void FindArmClearance(bool right, Vector3 target, in ArmBody body, out float push, out float swivel, out float depth,
        bool soft = true, Vector3 fingerAim = default, float fingerAimWeight = 0f, float restWeight = 0f, float handScale = 1f)
    {
        push = swivel = 0;
        depth = float.MaxValue;
        var shape = body;
        float a = shape.UpperLength;
        float b = shape.LowerLength;
        // Reach bounds keep the elbow triangle solvable: never shorter than the difference of the
        // bones, and 1.5% short of full extension.
        float minReach = MathF.Abs(a - b) + 0.001f;
        float maxReach = (a + b) * 0.985f;
        var wrist = shape.Shoulder + BodyOffset(right, target, shape.Chest, shape.ArmLength);
        var forward = BodyOffset(right, Vector3.UnitZ, shape.Chest, shape.ArmLength);
        var pole = ArmPole(right, target, shape.Chest);
        var outward = BodyOffset(right, Vector3.UnitX, shape.Chest, 1.0f);
        var fallbackDown = Vector3.Transform(ToModel(-Vector3.UnitY), shape.Chest);
        const float step = 0.10f;
        var search = new ElbowSearch { shape = shape, wrist = wrist, forward = forward, minReach = minReach, maxReach = maxReach, pole = pole,
            outward = outward, fallbackDown = fallbackDown, soft = soft, a = a, b = b, fingerAim = fingerAim, fingerAimWeight = fingerAimWeight, handScale = handScale };
        // Re-scores a single push and swivel through ElbowBodyDepth with the same search setup,
        // for the refinement below.
        float DepthAtPush(float tryPush, float trySwivel) => ElbowBodyDepth(tryPush, trySwivel, ref search);
        int pushSteps = restWeight >= 0.5f && !NoAimClearanceForTest ? 0 : 5;
        for (int i = 0; i <= pushSteps; i++)
        {
            float local = i * step;
            var current = wrist + forward * local;
            for (int k = 0; k <= ArmSwivelSteps; k++)
            {
                float angle = k * ArmSwivelStep;
                ElbowFrame(shape.Shoulder, current, minReach, maxReach, pole, outward, angle, fallbackDown, out Vector3 u, out float dist, out Vector3 v, soft);
                Vector3 elbow = ElbowPosition(shape.Shoulder, u, v, dist, a, b);
                // The scored wrist comes from the clamped reach rather than from current, so it
                // can fall short of the pushed target.
                Vector3 reachingWrist = shape.Shoulder + u * dist;
                var lowerAxis = Vector3.Normalize(reachingWrist - elbow);
                if (fingerAimWeight > 0) lowerAxis = Vector3.Normalize(Vector3.Lerp(lowerAxis, fingerAim, fingerAimWeight));
                // The hand segment follows the forearm, blended toward fingerAim when that has
                // weight, and scales with handScale.
                Vector3 tip = reachingWrist + lowerAxis * (0.35f * handScale * shape.ArmLength);
                float bodyDepth = ArmBodyDepth(shape.Shoulder, elbow, reachingWrist, tip, in shape);
                if (bodyDepth < depth - 1e-3f)
                {
                    depth = bodyDepth;
                    push = local;
                    swivel = angle;
                }
                if (bodyDepth <= 0.02f)
                {
                    // The previous push was not clear at this angle, so four halvings narrow the
                    // smallest clear push to within 0.1 / 16. Then 0.03 is added as margin, capped
                    // at the push just found clear, and the depth is re-scored there.
                    if (i > 0 && !NoPushRefineForTest)
                    {
                        float lo = local - step, hi = local;
                        for (int it = 0; it < 4; it++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (DepthAtPush(mid, angle) <= 0.02f) hi = mid; else lo = mid;
                        }
                        push = MathF.Min(local, hi + 0.03f);
                        depth = DepthAtPush(push, angle);
                    }
                    return;
                }
            }
        }
    }

    internal static bool NoPushRefineForTest { get; set; }

    // The reach to aim for this frame: a target whose arm would sink into the body is pulled back toward the
    // last clear reach (or home), then slid along the body toward the target
    private Vector3 LimitArmReach(bool right, Vector3 target, in ArmBody body)
    {
        // Per-arm slot into the stored reach arrays: 0 for left, 1 for right.
        int which = right ? 1 : 0;
        FindArmClearance(right, target, in body, out _, out _, out float want);
        double since = poseTimeSeconds - armAvoidTime[which];
        // Starts from the last stored reach when it is valid and armAvoidTime lies within
        // HandShapeRestartSeconds before poseTimeSeconds; otherwise, including when the interval
        // is negative, it starts from ArmHome.
        var from = armReachValid[which] && since >= 0 && since <= HandShapeRestartSeconds ? armReach[which] : ArmHome;
        var reach = target;
        // A target with depth at most 0.04 is taken as is; a deeper one changes only when the
        // start point is shallower than it.
        if (want > 0.04f)
        {
            FindArmClearance(right, from, in body, out _, out _, out float have);
            if (want > have)
            {
                float lo = 0f, hi = 1f;
                // From a clear start, five halvings find the furthest fraction toward the target
                // that stays within 0.04, to 1/32. From a blocked start lo stays 0, and the reach
                // is the start moved out of the body.
                if (have <= 0.04f)
                    for (int i = 0; i < 5; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        FindArmClearance(right, OutOfBody(Vector3.Lerp(from, target, mid)), in body, out _, out _, out float depth);
                        if (depth <= 0.04f) lo = mid; else hi = mid;
                    }
                reach = OutOfBody(Vector3.Lerp(from, target, lo));
                // Slides only from a clear start that stopped short of the target.
                if (have <= 0.04f && lo < 1f && !NoArmSlideForTest)
                    reach = SlideArmReach(right, reach, target, in body);
            }
        }
        // Stored even when the target was accepted unchanged, so the next call starts from it.
        armReach[which] = reach;
        armReachValid[which] = true;
        return reach;
    }

    internal bool NoArmSlideForTest { get; set; }

    private float ArmClearanceDepth(bool right, Vector3 target, in ArmBody body)
    {
        FindArmClearance(right, target, in body, out _, out _, out float depth);
        return depth;
    }

    // Slides a reach stopped at the body along it toward the target, across the clearance gradient
    private Vector3 SlideArmReach(bool right, Vector3 at, Vector3 target, in ArmBody body)
    {
        const float step = 0.03f;
        const float clear = 0.04f;
        // Up to two steps of constrained descent. The depth gradient is estimated by forward
        // differences of 0.03 along X, Y and Z, and the move toward the target loses its uphill
        // part so it runs along the body.
        for (int iteration = 0; iteration < 2; iteration++)
        {
            var toward = target - at;
            if (toward.LengthSquared() < 1e-6f) break;
            float here = ArmClearanceDepth(right, at, in body);
            var ascent = new Vector3(ArmClearanceDepth(right, at + Vector3.UnitX * step, in body) - here,
                ArmClearanceDepth(right, at + Vector3.UnitY * step, in body) - here,
                ArmClearanceDepth(right, at + Vector3.UnitZ * step, in body) - here);
            if (ascent.LengthSquared() < 1e-10f) break;
            var uphill = Vector3.Normalize(ascent);
            float component = Vector3.Dot(toward, uphill);
            // Only a move that points uphill is projected; one already heading downhill is kept
            // whole.
            var tangent = component > 0 ? toward - uphill * component : toward;
            if (tangent.LengthSquared() < 1e-6f) break;
            bool moved = false;
            var final = at;
            // Tries the full tangent step, then half and a quarter. A probe still inside is backed
            // off downhill by up to its own length, bisected five times for the smallest back-off
            // that clears; a probe still blocked after the full back-off moves on to the next
            // smaller scale.
            for (float scale = 1f; scale >= 0.25f && !moved; scale *= 0.5f)
            {
                var probe = at + tangent * scale;
                if (ArmClearanceDepth(right, OutOfBody(probe), in body) <= clear)
                {
                    final = OutOfBody(probe);
                    moved = true;
                    break;
                }
                float length = tangent.Length() * scale;
                if (ArmClearanceDepth(right, OutOfBody(probe - uphill * length), in body) > clear) continue;
                float lo = 0, hi = length;
                for (int i = 0; i < 5; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (ArmClearanceDepth(right, OutOfBody(probe - uphill * mid), in body) <= clear) hi = mid; else lo = mid;
                }
                final = OutOfBody(probe - uphill * hi);
                moved = true;
            }
            // A step is kept only if it ends strictly closer to the target; otherwise the slide
            // stops where it is.
            if (!moved || Vector3.DistanceSquared(final, target) >= Vector3.DistanceSquared(at, target) - 1e-8f) break;
            at = final;
        }
        return at;
    }
}
