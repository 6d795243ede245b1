/*
 * Turns a posed model's arm and body data into what the hand-reach code needs: wrist motion axes
 * and a target hand rotation, screen padding for hands that may reach past the frame, a
 * pointer-following step around a reach disc, rest-pose body measurements, and hand anchor points
 * on the body. StoreWristAxes fills the per-side armWrist* arrays, which TryWristAxesOnScreen and
 * TryWristFrameOnScreen read once armWristAxesKnown is set for that side. ComputeReachPadding
 * fills the reach* and propReach* fields that ApplyPadding later picks from. BuildBodyProfile must
 * run before TryAnchorPoint, because the waist and face anchors are offsets it stores in profile.
 */
using System.Collections.Frozen;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Vortice.Direct3D11;

namespace PribeZa;

using static WorldVrmBone;

internal sealed partial class WorldVrmInstance : IDisposable
{
    /// <summary>
    /// Extra room on each side as a fraction of the caller's rect, set by ApplyPadding; all four
    /// are zero when reach padding is off and no walk is active.
    /// </summary>
    public float PadLeft { get; private set; }
    public float PadTop { get; private set; }
    public float PadRight { get; private set; }
    public float PadBottom { get; private set; }
    /// <summary>
    /// Scales each wrist axis direction by the local slope of its soft limit, so an axis shrinks
    /// toward zero as its angle is pushed into the limit. The hand target is then handWorld turned
    /// by a rotation vector that joins the three axes, each weighted by the gap between the target
    /// angle and the matching armWrist*Now value.
    /// </summary>
    void StoreWristAxes(int side, float sideSign, Vector3 dl, Vector3 u, Vector3 palmNormal,
        float axial, float bendSpillSign, float twistDeg, float bendDeg, float swingDeg, Quaternion handWorld)
    {
        // Central difference with a step of 0.001; for an identity function it returns 1, and for
        // a curve that has flattened at its limit it returns about 0.
        float Slope(Func<float, float> f, float x) => (f(x + 0.001f) - f(x - 0.001f)) / (2f * 0.001f);
        float auto = armTwistNow[side];
        float twistTurn = sideSign * twistDeg * MathF.PI / 180f;
        float bend = bendDeg * MathF.PI / 180f;
        float swing = sideSign * swingDeg * MathF.PI / 180f;
        // The part of the axial turn not already covered by the automatic arm twist.
        float autoTurn = axial - auto;
        // How much the soft-limited twist changes when twistTurn is added on top of auto; near
        // ArmTwistMax this is smaller than twistTurn itself.
        float hinge = SoftLimit(auto + twistTurn, ArmTwistMax) - SoftLimit(auto, ArmTwistMax);
        // Turning the palm normal about the forearm direction dl keeps it perpendicular to dl, so
        // the cross product below gives a bend hinge across the forearm.
        Vector3 palm = Vector3.Transform(palmNormal, Quaternion.CreateFromAxisAngle(dl, hinge - autoTurn));
        Vector3 bendAxis = Vector3.Cross(dl, palm);
        // When the palm lies along dl the cross product vanishes; a zero axis avoids normalizing a
        // zero vector, leaves only the u term in the bend axis and makes swing fall back to the
        // unbent palm.
        bendAxis = bendAxis.LengthSquared() > 1e-6f ? Vector3.Normalize(bendAxis) : Vector3.Zero;
        float softBend = SoftLimit(bend, WristBendMax);
        // Twist acts about dl at the slope of the soft limit, plus a u term at the slope of the
        // SpillOver excess (taken relative to auto and soft-limited at 60 degrees), so twisting
        // past ArmTwistMax still moves the hand.
        Vector3 twistAxis = dl * Slope(x => SoftLimit(auto + x, ArmTwistMax), twistTurn)
                          + u * Slope(x => SoftLimit(SpillOver(auto + x, ArmTwistMax) - SpillOver(auto, ArmTwistMax), 60f * MathF.PI / 180f), twistTurn);
        armWristAxisTwist[side] = twistAxis * sideSign;
        // Same pattern for bend: the soft-limited hinge, plus a u term from the bend's SpillOver
        // excess whose sign bendSpillSign picks.
        Vector3 bendHinge = bendAxis * Slope(x => SoftLimit(x, WristBendMax), bend)
                          + u * (Slope(x => SoftLimit(SpillOver(x, WristBendMax), 60f * MathF.PI / 180f), bend) * bendSpillSign);
        armWristAxisBend[side] = bendHinge;
        float swingSlope = Slope(x => SoftLimit(x, WristSwingMax), swing);
        // Swing turns about the palm normal after it has been carried through the soft-limited
        // bend, so swing stays tied to the bent hand.
        Vector3 swingDir = bendAxis != Vector3.Zero
            ? Vector3.Transform(palm, Quaternion.CreateFromAxisAngle(bendAxis, softBend))
            : palm;
        armWristAxisSwing[side] = swingDir * swingSlope * sideSign;
        armWristAxesKnown[side] = true;
        // First-order step: each axis times its remaining angle gap. For example, with only bend
        // differing by 0.1 and a bend slope of 1, rv is bendAxis * 0.1.
        Vector3 rv = armWristAxisTwist[side] * (twistTurn * sideSign - armWristTwistNow[side] * sideSign)
            + armWristAxisBend[side] * (bend - armWristBendNow[side])
            + armWristAxisSwing[side] * (swing * sideSign - armWristSwingNow[side] * sideSign);
        // The gap rotation goes on the left of handWorld, so in System.Numerics order it is
        // applied after handWorld.
        armWristHandTarget[side] = Quaternion.Normalize(WorldVrmWristDrag.FromRotationVector(rv) * handWorld);
        // Raw degree angles, kept for TryWristFrameOnScreen to report.
        armWristAnglesTarget[side] = new Vector3(twistDeg, bendDeg, swingDeg);
    }
    /// <summary>
    /// TransformNormal drops translation, so this maps directions, not positions.
    /// </summary>
    internal Vector3 ToScreenForTest(Vector3 model) => Vector3.TransformNormal(model, view);
    /// <summary>
    /// Returns the three screen-space wrist axes together with the target hand rotation seen
    /// through the view's rotation. It fails when the axes are unavailable or the hand quaternion
    /// is not finite.
    /// </summary>
    internal bool TryWristFrameOnScreen(bool right, out WorldVrmWristFrame frame)
    {
        frame = default;
        if (!TryWristAxesOnScreen(right, out var twist, out var bend, out var swing)) return false;
        int side = right ? 1 : 0;
        // The view's images of the X and Y axes are orthonormalized (Y minus its X component, then
        // Z as their cross product), so scale or shear in view does not reach the quaternion.
        Vector3 x = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, view));
        Vector3 y = Vector3.TransformNormal(Vector3.UnitY, view);
        y = Vector3.Normalize(y - x * Vector3.Dot(y, x));
        Vector3 z = Vector3.Cross(x, y);
        // The three rows of this matrix are the camera axes, which CreateFromRotationMatrix turns
        // into a pure rotation.
        var viewRot = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
        var a = armWristAnglesTarget[side];
        frame = new WorldVrmWristFrame(twist, bend, swing,
            Quaternion.Normalize(viewRot * armWristHandTarget[side]),
            a.X, a.Y, a.Z);
        // The sum becomes NaN or infinite if any component is, so one test covers all four.
        return float.IsFinite(frame.Hand.X + frame.Hand.Y + frame.Hand.Z + frame.Hand.W);
    }
    /// <summary>
    /// The stored axes are directions, so only view's linear part is applied. The result is false
    /// until the view is framed and StoreWristAxes has run for that side, and also when all three
    /// axes are negligible (total squared length at most 1e-8).
    /// </summary>
    internal bool TryWristAxesOnScreen(bool right, out Vector3 twist, out Vector3 bend, out Vector3 swing)
    {
        Vector3 OnScreen(Vector3 v) => Vector3.TransformNormal(v, view);
        int side = right ? 1 : 0;
        swing = bend = twist = default;
        if (!framed || !armWristAxesKnown[side]) return false;
        twist = OnScreen(armWristAxisTwist[side]);
        bend = OnScreen(armWristAxisBend[side]);
        swing = OnScreen(armWristAxisSwing[side]);
        return twist.LengthSquared() + bend.LengthSquared() + swing.LengthSquared() > 1e-8f;
    }
    /// <summary>
    /// Two sets of padding: one for plain reach at ReachMargin, and one at a fixed margin of 2.8
    /// arm lengths for when a prop is carried; ApplyPadding chooses between them.
    /// </summary>
    void ComputeReachPadding()
    {
        ComputeReachPadding(ReachMargin, out reachLeft, out reachTop, out reachRight);
        ComputeReachPadding(2.8000002f, out propReachLeft, out propReachTop, out propReachRight);
    }
    /// <summary>
    /// These out parameters hide the fields of the same names, so results land wherever the caller
    /// points them. The bottom edge is not computed here; ApplyPadding sets it from the walk state.
    /// </summary>
    void ComputeReachPadding(float margin, out float reachLeft, out float reachTop, out float reachRight)
    {
        reachLeft = reachTop = reachRight = 0f;
        for (int side = 0; side < 2; side++)
        {
            bool right = side == 1;
            // reach / frameWidth below treats the reach as a fraction of the frame, so frameWidth
            // and ArmLength must share units.
            float reach = ArmLength(right) * margin;
            int handNode = boneNodes[(int)(right ? RightHand : LeftHand)];
            // A side with no arm length or no hand bone is skipped; if both are skipped, every pad
            // ends at the 0.1 base.
            if (reach <= 0f || handNode < 0) continue;
            // The hand's world position in clip space, divided by W to get NDC.
            var c = Vector4.Transform(new Vector4(world[handNode].Translation, 1f), viewProj);
            // ndc x grows rightward, y grows upward; texels measure downward from top
            float sx = (c.X / c.W + 1f) / 2f, sy = (1f - c.Y / c.W) / 2f;
            // Room needed on the left is the reach fraction minus the hand's distance from that
            // edge. With sx = 0.2 and reach / frameWidth = 0.5, left gets 0.3, while the right
            // gives 0.2 + 0.5 - 1 = -0.3 and stays at 0.
            reachLeft = Math.Max(reachLeft, reach / frameWidth - sx);
            reachRight = Math.Max(reachRight, sx + reach / frameWidth - 1f);
            reachTop = Math.Max(reachTop, reach / frameHeight - sy);
        }
        // A 0.1 base is added even when no hand needs room, and each pad is capped at three frame
        // widths.
        reachLeft = Math.Min(reachLeft + 0.1f, 3f);
        reachRight = Math.Min(reachRight + 0.1f, 3f);
        reachTop = Math.Min(reachTop + 0.1f, 3f);
    }
    /// <summary>
    /// Widens the projection rect by the floating reach, keeping constant
    /// device-pixel density, and returns the matrix that still maps the
    /// caller's rect onto the whole surface.
    /// </summary>
    Matrix4x4 ApplyPadding(bool reach, bool prop,
                           ref int width, ref int height, int maxSide)
    {
        // The padding fits the hands' reach; a carried prop widens it more.
        PadLeft = !reach ? 0 : prop ? propReachLeft : reachLeft;
        PadTop = !reach ? 0 : prop ? propReachTop : reachTop;
        PadRight = !reach ? 0 : prop ? propReachRight : reachRight;
        // The bottom pad depends only on the walk, never on reach.
        PadBottom = walkActive
            // Shearing feet need an extra bottom margin; otherwise a walk keeps 0.04.
            ? (walkShear > 0.001f ? 0.25f : 0.04f)
            : 0f;
        // The sides widen to at least the walk's side pad.
        float side = WalkSidePad();
        // The walk side pad can only raise the left and right pads.
        if (side > 0f) { PadLeft = MathF.Max(PadLeft, side); PadRight = MathF.Max(PadRight, side); }
        // Total spans as multiples of the caller's rect; for example, a 0.5 left pad with no right
        // pad gives sideSpan 1.5.
        float sideSpan = 1f + PadLeft + PadRight, stackSpan = 1f + PadTop + PadBottom;
        // With no padding the matrix and the surface size are returned untouched.
        if (sideSpan == 1f && stackSpan == 1f) return viewProj;
        (width, height) = FitSurface(width * sideSpan, height * stackSpan,
            Math.Max(maxSide, MaxReachSurfaceSide));
        // Row-vector convention: M41 and M42 are the translation, and since they are scaled by
        // clip W they become the stated NDC offsets after the divide. With PadLeft 0.5 and
        // PadRight 0, caller x from -1 to 1 maps to -1/3 to 1, freeing the left third.
        var pad = Matrix4x4.Identity;
        // caller x -> (x + PadLeft - PadRight) / sideSpan, y -> (y + PadBottom - PadTop) / stackSpan
        pad.M11 = 1f / sideSpan; pad.M22 = 1f / stackSpan;
        pad.M41 = (PadLeft - PadRight) / sideSpan;
        pad.M42 = (PadBottom - PadTop) / stackSpan;
        // viewProj is applied first and the pad squeeze second.
        return viewProj * pad;
    }

    /// <summary>
    /// One motion-loop step of a hand following a pointer that may leave its
    /// reach disc. Outside the disc the hand rounds the disc toward the clamped
    /// pointer with a lead that shrinks as <paramref name="pull"/> grows; back
    /// inside it catches up with the raw pointer.
    /// </summary>
    public bool TryStepHandReach(bool right, Vector2 edge, Vector2 raw, Vector2 lastRaw,
                                 bool wasOutside, float pull, out Vector2 point, out bool outside)
    {
        // If clamping fails, the method returns false with point left at raw and outside false.
        point = raw;
        outside = false;
        var clamped = raw;
        if (!TryClampToHandReach(right, ref clamped)) return false;

        // The pointer is outside when clamping moved it.
        outside = Vector2.DistanceSquared(clamped, raw) > 1e-10f;

        if (!outside)
        {
            // The pointer is inside and was inside on the last step, so the hand simply follows
            // the raw pointer.
            if (!wasOutside || NoReachCatchUpForTest) return true;

            // Back inside: carry the hand along the pointer's last step and
            // ease away the gap that remains to the pointer.
            var predict = edge + (raw - lastRaw);
            var publish = raw - predict;
            ReachCircle(right, out _, out Vector2 discRadius);
            // Catch-up ends once the gap is within ReachCatchUpDone of the disc radius vector's
            // length (the radius is per-axis, so this is the diagonal of the semi-axes).
            if (publish.Length() <= discRadius.Length() * ReachCatchUpDone) return true;
            // ease = 1 - (1 - pull)^4: pull 0 keeps the hand at predict, pull 0.5 closes 0.9375 of
            // the gap, pull 1 snaps to raw.
            float ease = 1f - MathF.Pow(1f - Math.Clamp(pull, 0f, 1f), 4f);
            point = predict + publish * ease;
            // Outside stays true while the gap lasts, so feeding it back as wasOutside keeps the
            // catch-up going.
            outside = true;
            return true;
        }
        if (!wasOutside)
        {
            // On the first step outside, the hand jumps straight to the clamped pointer.
            point = clamped;
            return true;
        }

        // Where the hand would go along the pointer's last step, kept in reach.
        var edgeClamped = edge + (raw - lastRaw);
        TryClampToHandReach(right, ref edgeClamped);

        if (NoReachArcForTest)
        {
            // Test path: a straight blend toward the clamped pointer, clamped again in case the
            // chord cuts inside the disc boundary.
            point = Vector2.Lerp(edgeClamped, clamped, Math.Clamp(pull, 0f, 1f));
            TryClampToHandReach(right, ref point);
            return true;
        }

        ReachCircle(right, out var center, out Vector2 radius);
        // Dividing by the per-axis radius turns the reach ellipse into a unit circle, so angles
        // and radii below are in circle terms.
        var we = (edgeClamped - center) / radius;
        var wr = (clamped - center) / radius;
        float a0 = MathF.Atan2(wr.Y, wr.X), da = MathF.Atan2(we.Y, we.X) - a0;
        // Wraps the angle difference into [-pi, pi]: a raw 350 degrees becomes -10 degrees, so the
        // lead goes the short way around.
        da -= 2f * MathF.PI * MathF.Round(da / (2f * MathF.PI));
        // The lead from the pointer's angle toward where the hand was heading is soft-limited by
        // ReachLeadMax with a 20-degree knee, then scaled by 1 - pull; at pull 1 the hand sits at
        // the pointer's angle.
        da = SoftLimit(da, ReachLeadMax, 20f * MathF.PI / 180f) * (1f - Math.Clamp(pull, 0f, 1f));

        // Radius moves from the hand's own radius toward the rim as pull grows: a radius of 0.8
        // with pull 0.5 gives 0.9.
        float rr = we.Length() + (1f - we.Length()) * Math.Clamp(pull, 0f, 1f);
        float an = a0 + da;
        // Maps the unit-circle point back through the ellipse radius and center.
        point = center + new Vector2(MathF.Cos(an), MathF.Sin(an)) * rr * radius;
        return true;
    }
    internal bool NoReachArcForTest { get; set; }
    internal bool NoReachCatchUpForTest { get; set; }

    /// <summary>Body measurements read off the model's rest pose.</summary>
    public WorldVrmBodyProfile Profile => profile;

    /// <summary>
    /// Measures the body in one pass over the rest-pose vertices, then derives the face, crown and
    /// waist points and the limb lengths from that data. Height runs from the lowest vertex to a
    /// high percentile, so a few stray high vertices do not set it.
    /// </summary>
    void BuildBodyProfile()
    {
        float feetY = float.MaxValue, topY = float.MinValue, headMinY = float.MaxValue;
        // Vertices bound to the head node feed the head sample; those bound to hips, spine or
        // chest nodes feed the torso sample used for the waist.
        int headNode = HasBone(Head) ? boneNodes[(int)Head] : -1;
        List<Vector3> headVertices = new();
        List<Vector3> articulation = new();
        var tops = new[] { Hips, Spine, Chest }.Where(HasBone).Select(b => boneNodes[(int)b]).ToHashSet();
        // A vertex set drawn several times with the same skin is measured once.
        var seenMesh = new HashSet<(VertexSet set, int skin)>();
        var mouth = new MorphCentroid();
        var gaze = new MorphCentroid();
        var blinkLeft = new MorphCentroid();
        var blinkRight = new MorphCentroid();
        // Each expression's morph shapes are looked up, if present, so the centroids can locate
        // the mouth and eyes.
        Model.Expressions.TryGetValue(WorldVrmExpressions.Name(WorldVrmExpression.Aa), out var mouthShapes);
        Model.Expressions.TryGetValue(WorldVrmExpressions.Name(WorldVrmExpression.Blink), out var blinkShapes);
        Model.Expressions.TryGetValue(WorldVrmExpressions.Name(WorldVrmExpression.BlinkLeft), out var blinkLeftShapes);
        Model.Expressions.TryGetValue(WorldVrmExpressions.Name(WorldVrmExpression.BlinkRight), out var blinkRightShapes);
        // World height of every vertex, for the top cut below.
        var worldHeights = new List<float>();
        foreach (var draw in draws)
        {
            // Skips a (set, skin) pair already measured.
            if (!seenMesh.Add((draw.Set, draw.Skin))) continue;
            var source = draw.Set.Source;
            var skin = draw.Skin >= 0 ? Model.Skins[draw.Skin] : null;
            for (int i = 0; i < source.VertexCount; i++)
            {
                var p = new Vector3(source.Positions[i * 3], source.Positions[i * 3 + 1], source.Positions[i * 3 + 2]);
                int node = draw.Node;
                // Skinned vertices follow their most heavily weighted joint.
                Vector3 w;
                if (skin != null && source.Joints != null && source.Weights != null)
                {
                    int o = i * 4, best = 0;
                    // Picks the largest of the four weights; on a tie the earlier slot wins.
                    for (int k = 1; k < 4; k++) if (source.Weights[o + k] > source.Weights[o + best]) best = k;
                    int joint = source.Joints[o + best];
                    // A vertex whose joint index is out of range is dropped from every
                    // measurement, including height.
                    if ((uint)joint >= (uint)skin.Joints.Count) continue;
                    node = skin.Joints[joint];
                    // The inverse bind matrix then the joint's world transform place the
                    // bind-space vertex at its rest world position, following only that one joint.
                    w = Vector3.Transform(p, skin.InverseBindMatrices[joint] * world[node]);
                }
                else
                {
                    w = Vector3.Transform(p, world[draw.Node]);
                }
                feetY = MathF.Min(feetY, w.Y);
                worldHeights.Add(w.Y);
                if (node == headNode) { headMinY = MathF.Min(headMinY, w.Y); headVertices.Add(w); }
                else if (tops.Contains(node)) articulation.Add(w);
                mouth.Add(source, draw.Set.Mesh, i, w, mouthShapes);
                gaze.Add(source, draw.Set.Mesh, i, w, blinkShapes);
                blinkLeft.Add(source, draw.Set.Mesh, i, w, blinkLeftShapes);
                blinkRight.Add(source, draw.Set.Mesh, i, w, blinkRightShapes);
            }
        }
        if (worldHeights.Count > 0)
        {
            worldHeights.Sort();
            // 99.8th percentile: with 1001 heights the index is (int)(1000 * 0.998) = 998.
            topY = worldHeights[Math.Max(0, (int)((worldHeights.Count - 1) * 0.998f))];
        }
        // Without any vertices feetY is still float.MaxValue and topY float.MinValue, which this
        // comparison catches.
        if (feetY > topY)
        {
            // No vertex was seen: fall back to a default standing height.
            feetY = 0f;
            topY = 1.6f;
        }
        // Without a head bone the head is placed at 88% of the top height.
        var head = headNode >= 0 ? RestPosition(Head) : new Vector3(0f, topY * 0.88f, 0f);
        // A face needs the mouth and either the gaze centroid or both blink centroids; eyes prefer
        // gaze and otherwise use the midpoint of the blinks.
        bool faceKnown = mouth.Known && (gaze.Known || (blinkLeft.Known && blinkRight.Known));
        Vector3 mouthAt = mouth.Known ? mouth.Center - head : default;
        Vector3 eyesAt = gaze.Known ? gaze.Center - head
            : blinkLeft.Known && blinkRight.Known ? (blinkLeft.Center + blinkRight.Center) * .5f - head : default;
        // Half the distance between the blink centroids along the model's side axis.
        float eyeHalfSpan = blinkLeft.Known && blinkRight.Known
            ? MathF.Abs(Vector3.Dot(blinkLeft.Center - blinkRight.Center, ToModel(Vector3.UnitX))) * .5f
            : gaze.Known ? gaze.HalfSpan(ToModel(Vector3.UnitX)) : 0f;
        if (faceKnown && eyesAt.Y <= mouthAt.Y)
        {
            // Eyes not above the mouth: the face labels cannot be trusted.
            faceKnown = false;
        }
        // Chin estimate is the mouth minus 0.6 of the eye-to-mouth span. With head.Y 1.5, mouth
        // -0.05 and eyes +0.05, endY is 1.5 - 0.05 - 0.06 = 1.39.
        float endY = faceKnown ? head.Y + mouthAt.Y - (eyesAt.Y - mouthAt.Y) * .6f
            : headMinY < float.MaxValue ? headMinY : head.Y;
        // Face surface points, sampled from the head's vertices around the
        // mouth, the chin below it and the cheeks beside it.
        bool faceSurface = false;
        Vector3 mouthSurface = default, chinSurface = default, cheekLeft = default, cheekRight = default;
        Vector3 cheekLowLeft = default, cheekLowRight = default, earLeft = default, earRight = default;
        bool crownKnown = false;
        Vector3 crownTop = default;
        if (faceKnown && headVertices.Count > 0)
        {
            var sideAxis = ToModel(Vector3.UnitX);
            var frontAxis = ToModel(Vector3.UnitZ);
            // The eye-to-mouth span is the scale for every window in this block.
            float span = eyesAt.Y - mouthAt.Y;
            float mouthSide = Vector3.Dot(mouthAt, sideAxis), mouthFront = Vector3.Dot(mouthAt, frontAxis);
            float nape = float.MaxValue;
            var headShape = new HeadShape { headVertices = headVertices, head = head };
            var headAxes = new HeadAxes { sideAxis = sideAxis, frontAxis = frontAxis };
            // Wraps FrontmostHeadPoint so each face search only varies the side offset, the height
            // and the search radius.
            bool MouthMoment(float sideAt, float y, float radius, out Vector3 found) => FrontmostHeadPoint(sideAt, y, radius, out found, ref headShape, ref headAxes);
            // The ear: the head vertex farthest out to one side near eye height; NaN when none is.
            Vector3 EarPoint(float sign)
            {
                // far starts at 0, so only vertices on the sign's side count; if none lies within
                // half a span of eye height, the result stays NaN.
                Vector3 best = new(float.NaN); float far = 0;
                foreach (var v in headVertices)
                {
                    var q = v - head; float d = Vector3.Dot(q, sideAxis) * sign;
                    if (MathF.Abs(q.Y - eyesAt.Y) <= span * .5f && d > far) { far = d; best = q; }
                }
                return best;
            }
            foreach (var v in headVertices)
            {
                var q = v - head;
                // Scans a narrow column under the mouth (12% of span wide), no more than half a
                // span behind it and down to 1.4 spans below, keeping its lowest height for the
                // chin search.
                if (MathF.Abs(Vector3.Dot(q, sideAxis) - mouthSide) > span * .12f) continue;
                if (Vector3.Dot(q, frontAxis) < mouthFront - span * .5f || q.Y >= mouthAt.Y
                    || q.Y < mouthAt.Y - span * 1.4f) continue;
                nape = MathF.Min(nape, q.Y);
            }
            // The && chain stops at the first failed search, leaving later points at default and
            // faceSurface false. Cheeks sit at plus and minus eyeHalfSpan, 0.45 span above the
            // mouth; the low cheeks sit at 0.8 of that, 0.15 span above.
            faceSurface = nape < float.MaxValue
                && MouthMoment(mouthSide, mouthAt.Y, span * .12f, out mouthSurface)
                && MouthMoment(mouthSide, nape + span * .12f, span * .1f, out chinSurface)
                && MouthMoment(mouthSide + eyeHalfSpan, mouthAt.Y + span * 0.45f, span * .12f, out cheekLeft)
                && MouthMoment(mouthSide - eyeHalfSpan, mouthAt.Y + span * 0.45f, span * .12f, out cheekRight)
                && MouthMoment(mouthSide + eyeHalfSpan * 0.8f, mouthAt.Y + span * .15f, span * .12f, out cheekLowLeft)
                && MouthMoment(mouthSide - eyeHalfSpan * 0.8f, mouthAt.Y + span * .15f, span * .12f, out cheekLowRight);
            earLeft = EarPoint(1f);
            earRight = EarPoint(-1f);
            if (!float.IsFinite(earLeft.X) || !float.IsFinite(earRight.X)) faceSurface = false;

            // Top of the head: a high percentile of the head vertices above
            // the eye line within a disc set back from the eyes.
            var crown = new List<float>();
            // The crown disc is centered 0.9 span behind the eyes on the front axis, with a radius
            // of 0.8 times the larger of eyeHalfSpan and 0.3 span.
            float floor = Vector3.Dot(eyesAt, frontAxis) - span * 0.9f;
            float headRadius = MathF.Max(eyeHalfSpan, span * .3f) * 0.8f;
            foreach (var v in headVertices)
            {
                var q = v - head;
                if (q.Y < eyesAt.Y) continue;
                float lateral = Vector3.Dot(q, sideAxis) - mouthSide, front = Vector3.Dot(q, frontAxis) - floor;
                if (lateral * lateral + front * front > headRadius * headRadius) continue;
                crown.Add(q.Y);
            }
            // At least 8 samples are needed; the 98th percentile height is used, at the mouth's
            // side offset.
            if (crown.Count >= 8)
            {
                crown.Sort();
                crownTop = sideAxis * mouthSide + Vector3.UnitY * crown[(int)((crown.Count - 1) * .98f)] + frontAxis * floor;
                crownKnown = true;
            }
        }

        // Waist sides: torso vertices in a thin band 30% of the way from the
        // rest hips up to the neck.
        bool waistKnown = false;
        Vector3 waistLeft = default, waistRight = default;
        if (HasBone(Hips) && HasBone(Neck) && articulation.Count > 0)
        {
            var hip = RestPosition(Hips);
            // The waist band is centered 30% of the way from hips to neck, with a half-width of
            // 2.5% of body height (at least 0.0025).
            float waistY = hip.Y + (RestPosition(Neck).Y - hip.Y) * .3f;
            float band = MathF.Max(topY - feetY, .1f) * .025f;
            var sideAxis = ToModel(Vector3.UnitX);
            var frontAxis = ToModel(Vector3.UnitZ);
            var banner = new List<(float lateral, float front)>();

            // The side edge is the 98th percentile of lateral extent on the sign's side, with a
            // front offset averaged over samples within one band of that edge. The percentile
            // index needs the sample non-empty, which the 16-sample guard ensures.
            Vector3 Edge(float sign)
            {
                var all = new List<float>();
                foreach (var pick in banner) all.Add(pick.lateral * sign);
                all.Sort();
                float high = all[(int)((all.Count - 1) * .98f)];
                float front = 0;
                int n = 0;
                foreach (var pick in banner)
                    if (pick.lateral * sign >= high - band) { front += pick.front; n++; }
                front = n > 0 ? front / n : 0;
                return sideAxis * (high * sign) + Vector3.UnitY * (waistY - hip.Y) + frontAxis * front;
            }

            foreach (var v in articulation)
            {
                if (MathF.Abs(v.Y - waistY) > band) continue;
                var q = v - hip;
                // Stored relative to the rest hips, so TryAnchorPoint can carry the points along
                // with the hips' current rotation.
                banner.Add((Vector3.Dot(q, sideAxis), Vector3.Dot(q, frontAxis)));
            }
            if (banner.Count >= 16)
            {
                waistLeft = Edge(1f);
                waistRight = Edge(-1f);
                // The waist counts as found only when the left edge lies farther along the side
                // axis than the right.
                waistKnown = Vector3.Dot(waistLeft - waistRight, sideAxis) > 0f;
            }
        }
        float hipWidthY = MaxSpan(LeftUpperLeg, RightUpperLeg);
        // Foot separation along the side axis, falling back to the hip width without both feet.
        float stanceWidth = HasBone(LeftFoot) && HasBone(RightFoot)
            ? MathF.Abs(Vector3.Dot(RestPosition(LeftFoot) - RestPosition(RightFoot), ToModel(Vector3.UnitX))) : hipWidthY;
        // How far the upper arm hangs below horizontal at rest, in degrees:
        // positive down, zero level.
        float restDown = 0;
        // Only the left arm is measured. A reach of (0.3, -0.3, 0) gives atan2(0.3, 0.3) = 45
        // degrees down.
        if (HasBone(LeftUpperArm) && HasBone(LeftLowerArm))
        {
            var reach = RestPosition(LeftLowerArm) - RestPosition(LeftUpperArm);
            float dropY = -reach.Y;
            var dropZ = new Vector2(reach.X, reach.Z);
            restDown = MathF.Atan2(dropY, dropZ.Length()) * 180f / MathF.PI;
        }
        profile = new WorldVrmBodyProfile
        {
            Height = topY - feetY,
            HeadHeight = MathF.Max(topY - endY, .001f),
            UpperArm = (MaxSpan(LeftUpperArm, LeftLowerArm) + MaxSpan(RightUpperArm, RightLowerArm)) * .5f,
            Forearm = (MaxSpan(LeftLowerArm, LeftHand) + MaxSpan(RightLowerArm, RightHand)) * .5f,
            Thigh = (MaxSpan(LeftUpperLeg, LeftLowerLeg) + MaxSpan(RightUpperLeg, RightLowerLeg)) * .5f,
            Shank = (MaxSpan(LeftLowerLeg, LeftFoot) + MaxSpan(RightLowerLeg, RightFoot)) * .5f,
            ShoulderWidth = MaxSpan(LeftUpperArm, RightUpperArm),
            HipWidth = hipWidthY,
            StanceWidth = stanceWidth,
            ArmRestDown = restDown,
            FaceKnown = faceKnown,
            Mouth = mouthAt,
            Eyes = eyesAt,
            EyeHalfSpan = eyeHalfSpan,
            SurfaceKnown = faceSurface,
            MouthSurface = mouthSurface,
            ChinSurface = chinSurface,
            CheekLeft = cheekLeft,
            CheekRight = cheekRight,
            CheekLowLeft = cheekLowLeft,
            CheekLowRight = cheekLowRight,
            EarLeft = earLeft,
            EarRight = earRight,
            HeadTop = crownKnown ? crownTop : default,
            HeadTopKnown = crownKnown,
            WaistKnown = waistKnown,
            WaistLeft = waistLeft,
            WaistRight = waistRight,
        };
    }

    internal static bool NoHandAnchorForTest { get; set; }

    /// <summary>Model-space point a hand reaches for when it rests on the
    /// body: the waist, the other arm or hand, or a spot on the face.</summary>
    bool TryAnchorPoint(WorldVrmHandAnchor anchor, bool right, out Vector3 point)
    {
        point = default;
        switch (anchor)
        {
            case WorldVrmHandAnchor.None:
                return false;
            case WorldVrmHandAnchor.Waist:
            {
                if (!profile.WaistKnown || !HasBone(Hips)) return false;
                Chain(Hips, out var hipsRotation, out var hipsPosition);
                // The waist offsets were measured from the rest hips, so they are turned by the
                // hips' current rotation.
                point = hipsPosition + Vector3.Transform(right ? profile.WaistRight : profile.WaistLeft, hipsRotation);
                return true;
            }
            case WorldVrmHandAnchor.OtherUpperArm:
            case WorldVrmHandAnchor.OtherElbow:
            {
                var upper = right ? LeftUpperArm : RightUpperArm;
                var lower = right ? LeftLowerArm : RightLowerArm;
                if (!HasBone(upper) || !HasBone(lower) || !HasBone(ChestBone)) return false;
                Chain(upper, out _, out var shoulder);
                Chain(lower, out _, out var elbow);
                Chain(ChestBone, out var chestRotation, out _);
                // The anchor sits 55% of the way down the upper arm or 85% of the way to the elbow
                // of the opposite arm.
                var at = Vector3.Lerp(shoulder, elbow, anchor == WorldVrmHandAnchor.OtherUpperArm ? 0.55f : 0.85f);
                var along = elbow - shoulder;
                if (along.LengthSquared() < 1e-10f) return false;
                along = Vector3.Normalize(along);
                var outward = Vector3.Transform(ToModel(Vector3.UnitX), chestRotation) * (right ? 1f : -1f);
                // Chest-forward plus 0.4 outward, with the component along the arm removed, gives
                // a direction off the arm's surface; the point is pushed out by 7% of that arm's
                // length.
                var offset = Vector3.Transform(ToModel(Vector3.UnitZ), chestRotation) + outward * 0.4f;
                offset -= along * Vector3.Dot(offset, along);
                if (offset.LengthSquared() < 1e-10f) return false;
                point = at + Vector3.Normalize(offset) * (0.07f * ArmLength(!right));
                return true;
            }
            case WorldVrmHandAnchor.OtherHand:
            {
                var hand = right ? LeftHand : RightHand;
                var knuckle = right ? LeftMiddleProximal : RightMiddleProximal;
                if (!HasBone(hand) || !HasBone(knuckle) || !HasBone(ChestBone)) return false;
                Chain(hand, out _, out var wrist);
                Chain(knuckle, out _, out var middle);
                Chain(ChestBone, out var chestRotation, out _);
                // 60% of the way from the wrist to the middle knuckle, then forward along the
                // chest by 5% of the other arm's length.
                point = Vector3.Lerp(wrist, middle, 0.6f)
                    + Vector3.Transform(ToModel(Vector3.UnitZ), chestRotation) * (0.05f * ArmLength(!right));
                return true;
            }
            default:
            {
                // Every other anchor is a face spot: FaceOffset in head space, turned by the
                // head's current rotation.
                if (!profile.FaceKnown || !HasBone(Head)) return false;
                Chain(Head, out var headRotation, out var headPosition);
                point = headPosition + Vector3.Transform(FaceOffset(anchor, right), headRotation);
                return true;
            }
        }
    }

    internal Vector3 AnchorPointForTest(WorldVrmHandAnchor anchor, bool right)
    {
        // Clears chainKnown before the lookup; an unavailable anchor comes back as an all-NaN
        // vector instead of false.
        Array.Clear(chainKnown);
        return TryAnchorPoint(anchor, right, out var point) ? point : new Vector3(float.NaN);
    }
}
