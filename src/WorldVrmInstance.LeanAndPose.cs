using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>One VRM character's runtime: its pose, expressions and springs, and the surface
/// it is rendered to.</summary>
sealed partial class WorldVrmInstance : IDisposable
{
    /// <summary>A whole-body translation: it moves the hips' node, whose world position every
    /// bone rides on, and records the move so the world pass can include it.</summary>
    private void MoveHips(Vector3 move)
    {
        // The move array is sized on first use, so a model never moved keeps it empty.
        if (nodeMove.Length == 0) nodeMove = new Vector3[Model.Nodes.Count];
        nodeMove[boneNodes[(int)WorldVrmBone.Hips]] += move;
        bodyMoved = true;
        // Chains solved before the move no longer hold.
        Array.Clear(chainKnown);
    }

    /// <summary>Leans the body: the hips bow and tilt about the feet, the centre of mass is
    /// shifted toward the horizontal part of <paramref name="pull"/> within the support, the
    /// hips drop by the squat, and the planted feet are kept within the legs' reach.
    /// <paramref name="rise"/> (0..1) lifts the feet along their rest direction;
    /// <paramref name="balance"/> below 1 keeps part of the current centre of mass.</summary>
    private void LeanBody(float bow, float tilt, float squat, Vector3 pull, float rise = 0f, float balance = 1f, bool smoothShift = false)
    {
        if (!stanceKnown || !HasBone(WorldVrmBone.Hips)) return;
        Vector3 forward = BodyForward, side = BodySide;
        float stand = Math.Clamp(rise, 0f, 1f) * RiseHeight * bodyHeight;
        // Each standing foot swings about its toe by the rise.
        for (int side2 = 0; side2 < 2; side2++)
        {
            Vector3 offset = stanceAnkle[side2] - stanceToe[side2];
            float length = offset.Length();
            // The swing angle is asin(stand / length); the ratio is clamped so a rise taller than
            // the foot still gives a finite angle. With length 0.1 and stand 0.05 the foot turns
            // by 30 degrees.
            float swing = length > 1e-4f ? MathF.Asin(Math.Clamp(stand / length, 0, 0.9f)) : 0f;
            Quaternion turn = Quaternion.CreateFromAxisAngle(side, swing);
            plantAnkle[side2] = stanceToe[side2] + Vector3.Transform(offset, turn);
            plantFoot[side2] = turn * stanceFoot[side2];
        }
        // Applied first, so the centre of mass and the squat budget are what the lean will show.
        if (bow != 0f || tilt != 0f)
            RotateBoneInWorld(WorldVrmBone.Hips,
                Quaternion.CreateFromAxisAngle(side, bow) * Quaternion.CreateFromAxisAngle(forward, -tilt));
        float halfSide = (supportSideMax - supportSideMin) * 0.5f;
        float halfFront = (supportFrontMax - supportFrontMin) * 0.5f;
        // The pull counts horizontally only.
        Vector3 toward = pull - Vector3.UnitY * pull.Y;
        float depth = Math.Clamp(toward.Length(), 0f, 1f);
        float side2D = stanceComSide, front = stanceComFront;
        if (depth > 1e-4f)
        {
            Vector3 unit = Vector3.Normalize(toward);
            // The centre of mass moves opposite the pull, by at most a quarter of the support's
            // half-width at full depth.
            side2D -= Vector3.Dot(unit, side) * halfSide * 0.25f * depth;
            front -= Vector3.Dot(unit, forward) * halfFront * 0.25f * depth;
        }
        // A rise moves the weight toward the front of the support.
        float liftStep = Math.Clamp(rise, 0f, 1f);
        // The front target moves 60% of a full rise toward a point a quarter of the support's
        // depth behind its front edge.
        front += (supportFrontMax - halfFront * 0.5f - front) * liftStep * 0.6f;
        // The target is kept 20% of the half-width inside each edge of the support, easing in over
        // the last 15%.
        side2D = SoftClamp(side2D, supportSideMin + halfSide * 0.2f, supportSideMax - halfSide * 0.2f, halfSide * 0.15f);
        front = SoftClamp(front, supportFrontMin + halfFront * 0.2f, supportFrontMax - halfFront * 0.2f, halfFront * 0.15f);
        float leg = LegLength();
        float wanted = stand - leg * (Math.Clamp(squat, 0f, 1f) * 0.55f + 0.06f * depth);
        // The hips only ever move further in the direction of the wanted height: a lower wanted
        // height can drop them more, and a higher one can raise them more, but a later call never
        // undoes part of an earlier drop or lift.
        float newHeight = wanted < 0f ? MathF.Min(leanHeightDone, wanted) : MathF.Max(leanHeightDone, wanted);
        MoveHips(Vector3.UnitY * (newHeight - leanHeightDone));
        // leanHeightDone holds the vertical move already applied, so the next call moves only by
        // the difference.
        leanHeightDone = newHeight;
        // The centre of mass is carried `balance` of the way to the wanted one.
        if (balance < 1f)
        {
            PlantFeet();
            Vector3 kneeViewer = CenterOfMass();
            float weight = Math.Clamp(balance, 0f, 1f);
            // Each axis is interpolated from the current centre of mass to the target by weight; 0
            // keeps the present one.
            side2D = Vector3.Dot(kneeViewer, side) + (side2D - Vector3.Dot(kneeViewer, side)) * weight;
            front = Vector3.Dot(kneeViewer, forward) + (front - Vector3.Dot(kneeViewer, forward)) * weight;
        }
        leanDebug = (side2D, front, balance, squat, depth);
        int hipsNode = boneNodes[(int)WorldVrmBone.Hips];
        // Remembered so the shift these passes add can be smoothed afterward.
        Vector3 hipsBefore = nodeMove[hipsNode];
        // Each pass moves the hips toward the wanted centre of mass and drops them by as much
        // as the farther planted leg falls short of its ankle, eased in over the yield.
        for (int pass = 0; pass < 4; pass++)
        {
            PlantFeet();
            Vector3 stance = CenterOfMass();
            if (pass == 0) leanDebugCom = new Vector2(Vector3.Dot(stance, side), Vector3.Dot(stance, forward));
            float wantedSide = side2D - Vector3.Dot(stance, side);
            float wantedFront = front - Vector3.Dot(stance, forward);
            // The horizontal correction is divided by 0.8 each pass, so over four
            // passes the hips close only part of the gap rather than jumping to the wanted centre
            // of mass.
            Vector3 corrected = (side * wantedSide + forward * wantedFront) / 0.8f;
            float drop = 0f;
            for (int side3 = 0; side3 < 2; side3++)
            {
                Chain(UpperLeg(side3), out _, out Vector3 hip);
                // The leg is judged from where the hip will be after this pass's correction, not
                // where it is now.
                Vector3 leftover = plantAnkle[side3] - (hip + corrected);
                float yield_ = 0.01f * leg;
                float standingLeg = stanceLeg[side3] + yield_;
                // The reach is the rest leg's two segments at 98.5% of their sum, but never less
                // than the standing leg plus its yield.
                float straight = MathF.Max(
                    (Vector3.Distance(RestPosition(LowerLeg(side3)), RestPosition(UpperLeg(side3)))
                     + Vector3.Distance(RestPosition(FootBone(side3)), RestPosition(LowerLeg(side3)))) * 0.985f,
                    standingLeg);
                float along = new Vector2(leftover.X, leftover.Z).Length();
                // The vertical room a leg of length straight leaves at horizontal distance along:
                // sqrt(straight² − along²); along is capped at 98% of straight so the root never
                // goes negative or to zero.
                float beneath = Math.Abs(leftover.Y) - MathF.Sqrt(straight * straight - Math.Min(along, straight * 0.98f) * Math.Min(along, straight * 0.98f));
                // A smooth yield: no drop at or below −yield_, the full shortfall at or above
                // yield_, and a quadratic blend between that meets both ends. With yield_ = 0.02
                // and beneath = 0, the drop is 0.0004/0.08 = 0.005.
                drop = MathF.Max(drop, beneath <= -yield_ ? 0f : beneath >= yield_ ? beneath : (beneath + yield_) * (beneath + yield_) / (4 * yield_));
            }
            MoveHips(corrected - Vector3.UnitY * drop);
        }
        if (smoothShift && !NoLeanShiftSmoothForTest)
            SmoothLeanShift(hipsNode, hipsBefore, leg);
        else
            leanShiftKnown = false;
        PlantFeet();
    }
    internal bool NoLeanShiftSmoothForTest { get; set; }
    /// <summary>Carries the lean's horizontal shift of the hips smoothly toward where it now
    /// stands. The first interval, or one the pose did not continue, takes the new shift as it
    /// is. Afterwards the hips drop by as much as a planted leg falls short of its ankle.</summary>
    private void SmoothLeanShift(int hipsNode, Vector3 hipsBefore, float leg)
    {
        // Only the horizontal part of this call's hip move is smoothed; the vertical part stays as
        // solved.
        Vector3 shift = nodeMove[hipsNode] - hipsBefore;
        shift.Y = 0;
        double passed = poseTimeSeconds - leanShiftAt;
        leanShiftAt = poseTimeSeconds;
        // A first call, or a gap longer than the restart time, starts fresh at the new shift with
        // no velocity.
        if (!leanShiftKnown || !Continues(passed, HandShapeRestartSeconds))
        {
            leanShiftKnown = true;
            leanShiftNow = shift;
            leanShiftVelocity = Vector3.Zero;
            return;
        }
        leanShiftNow = SmoothDamp(leanShiftNow, shift, ref leanShiftVelocity, 0.07f, 3 * bodyHeight, (float)passed);
        // Replaces the solved shift with the smoothed one, which can leave a leg short of its
        // ankle; the loop below drops the hips to fix that.
        MoveHips(leanShiftNow - shift);
        PlantFeet();
        float drop = 0f;
        for (int side3 = 0; side3 < 2; side3++)
        {
            Chain(UpperLeg(side3), out _, out Vector3 hip);
            Vector3 leftover = plantAnkle[side3] - hip;
            float straight = MathF.Max((Vector3.Distance(RestPosition(LowerLeg(side3)), RestPosition(UpperLeg(side3)))
                    + Vector3.Distance(RestPosition(FootBone(side3)), RestPosition(LowerLeg(side3)))) * 0.985f, stanceLeg[side3] + 0.01f * leg);
            float along = new Vector2(leftover.X, leftover.Z).Length();
            drop = MathF.Max(drop, MathF.Abs(leftover.Y) - MathF.Sqrt(straight * straight - MathF.Min(along, straight * 0.98f) * MathF.Min(along, straight * 0.98f)));
        }
        if (drop > 0f) MoveHips(-Vector3.UnitY * drop);
    }
    /// <summary>Clamps <paramref name="x"/> to [lo, hi], easing exponentially toward each bound
    /// over the last <paramref name="knee"/>; a hard clamp when the range is too narrow.</summary>
    private float SoftClamp(float x, float lo, float hi, float knee)
    {
        // Needs a range wider than both knees together; otherwise the two eased zones would
        // overlap.
        if (NoBalanceRampForTest || knee <= 1e-6f || hi - lo <= 2 * knee) return Math.Clamp(x, lo, hi);
        // Past hi − knee the value approaches hi but never reaches it; at x = hi − knee this gives
        // exactly hi − knee, so the curve is continuous with the straight part.
        if (x > hi - knee) return hi - knee * MathF.Exp(-(x - (hi - knee)) / knee);
        if (x < lo + knee) return lo + knee * MathF.Exp(-(lo + knee - x) / knee);
        return x;
    }
    /// <summary>The squat a point low against the ground asks of the legs, from its height
    /// above the stance's ground against the knee's.</summary>
    private float SquatForHeight(Vector3 point)
    {
        if (!stanceKnown) return 0f;
        // The height above the stance's ground.
        float above = point.Y - stanceGround;
        // Zero at or above stanceKnee·1.6, reaching 1 when the point sits 1.2 knee
        // heights below that.
        return Ramp((stanceKnee * 1.6f - above) / (stanceKnee * 1.2f));
    }
    /// <summary>The head's squat: none at or above the standing leg's height, ramping in
    /// down to the knee.</summary>
    private float HeadSquatForHeight(Vector3 point)
    {
        if (!stanceKnown) return 0f;
        float above = point.Y - stanceGround;
        float knee = (stanceLeg[0] + stanceLeg[1]) * 0.5f;
        // The divisor is floored at 5% of body height so a knee close to the leg height does not
        // make the ramp a step.
        return Ramp((knee - above) / MathF.Max(knee - stanceKnee, 0.05f * bodyHeight));
    }
    internal string LeanDebugForTest() => $"want ({leanDebug.side:F3},{leanDebug.front:F3}) com ({leanDebugCom.X:F3},{leanDebugCom.Y:F3}) bal {leanDebug.balance:F2} squat {leanDebug.squat:F3} brace {leanDebug.depth:F2}";
    internal Vector3 CenterOfMassForTest() => CenterOfMass();
    internal void PoseForTest(in WorldVrmPoseInput input)
    {
        Pose(in input, simulate: true);
        UpdateProp(input.Motion);
    }
    internal (float sideMin, float sideMax, float frontMin, float frontMax, Vector3 side, Vector3 front) SupportForTest()
    {
        if (!stanceKnown) CaptureStance();
        return (supportSideMin, supportSideMax, supportFrontMin, supportFrontMax, BodySide, BodyForward);
    }
    internal Vector2 PointOnScreenForTest(Vector3 model) => OnScreen(model, viewProj, out _);
    internal float ViewYawForTest { get; set; }
    /// <summary>A renderer's surface size for a window: scaled down to fit
    /// <paramref name="maxSide"/>, each side kept between 16 and <paramref name="maxSide"/>.
    /// Computed in doubles; a nonfinite side counts as 16.</summary>
    public static (int Width, int Height) FitSurface(double width, double height, int maxSide)
    {
        // Sides below 1 are raised to 1 before scaling so the division stays finite.
        width = double.IsFinite(width) ? Math.Max(width, 1) : 16;
        height = double.IsFinite(height) ? Math.Max(height, 1) : 16;
        // Only shrinks: a window smaller than maxSide keeps its size. For 3840×2160 and 2048,
        // scale is 0.533, giving 2048×1152.
        double scale = Math.Min(1.0, maxSide / Math.Max(width, height));
        return (
            (int)Math.Clamp(Math.Round(width * scale), 16, maxSide),
            (int)Math.Clamp(Math.Round(height * scale), 16, maxSide));
    }



    /// <summary>The parsed model.</summary>
    private WorldVrmModel Model => asset.Model;
    public Microsoft.Graphics.Canvas.CanvasRenderTarget Surface => surface;

    public string Title => Model.Title;
    /// <summary>Ticks the last render took.</summary>
    public long LastRenderTicks { get; private set; }
    /// <summary>The top of the head on screen, in 0..1 of the frame.</summary>
    public System.Numerics.Vector2 HeadTopOnScreen { get; private set; }
    /// <summary>Ticks the last pose-and-spring solve took.</summary>
    public long LastPoseTicks { get; private set; }
    /// <summary>A one-line summary: whether the spring rules were generated or read from the file, and their counts.</summary>
    public string SpringSummary => $"springs={(springs.Generated ? "generated" : "file")}:{springs.JointCount}j/{springs.ColliderCount}c";
    /// <summary>Whether the springs keep bones out of the body's colliders.</summary>
    public bool PenetrationGuard { get => springs.BodyGuard; set => springs.BodyGuard = value; }
    /// <summary>Whether the skirt roots follow the body between frames.</summary>
    public bool PenetrationSkirtFollow { get => springs.SkirtFollow; set => springs.SkirtFollow = value; }
    /// <summary>The skirt roots the between-frame follow covers.</summary>
    public int SkirtFollowRoots => springs.SkirtFollowRoots;

    /// <summary>
    /// An out-of-range index, including a negative one through the unsigned cast, falls back to a
    /// default material.
    /// </summary>
    private VrmMaterial Material(int i) => (uint)i < (uint)Model.Materials.Count ? Model.Materials[i] : new VrmMaterial();

    /// <summary>Every per-material fact a draw decides, baked once at load: the alpha mode and
    /// depth write, the outline mode and its scaled ceiling, culling, unlit, whether a forced
    /// outline is allowed (not for blended materials or names like eyes, lashes or teeth), the
    /// texture slots, and the flattened shader inputs. Texture slots a material does not use are -1.</summary>
    private static MaterialState BuildMaterial(VrmMaterial m)
    {
        var ms = new MaterialState
        {
            AlphaMode = m.AlphaMode,
            DepthWrite = m.AlphaMode != VrmAlphaMode.Blend || m.TransparentWithZWrite,
            OutlineMode = m.OutlineMode,
            OutlineScaledMaxDistance = m.MToon0 && m.OutlineMode == VrmOutlineMode.Screen ? m.OutlineScaledMaxDistance : 0f,
            Unlit = m.Unlit && !m.MToon,
            Cull = m.CullMode >= 0 ? Math.Clamp(m.CullMode, 0, 2) : m.DoubleSided ? 0 : 2,
            ForcedOutlineAllowed = m.AlphaMode != VrmAlphaMode.Blend
                && !System.Text.RegularExpressions.Regex.IsMatch(m.Name, "eye|iris|highlight|lash|tooth|teeth|mouth", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
        };
        bool mt = m.MToon;
        ms.Images[0] = m.BaseColorImage;
        ms.Images[1] = mt ? m.ShadeImage : -1;
        ms.Images[2] = mt ? m.ShadingShiftImage : -1;
        // Only non-MToon0 materials treat a missing shading-shift image as black.
        ms.DefaultBlack[2] = !m.MToon0;
        ms.Images[3] = mt ? m.RimImage : -1;
        ms.Images[4] = mt ? m.MatcapImage : -1;
        ms.Images[5] = m.EmissionImage;
        ms.Images[6] = m.NormalImage;
        ms.Images[7] = mt ? m.OutlineWidthImage : -1;
        ms.Images[8] = mt ? m.UvAnimMaskImage : -1;
        var t = m.UvTransform;
        ms.Data = new WorldVrmGpu.MaterialData
        {
            BaseColor = m.BaseColor,
            ShadeColor = mt ? new Vector4(m.ShadeColor, m.MToon0 ? 1 : 0) : new Vector4(m.BaseColor.X * .7f, m.BaseColor.Y * .7f, m.BaseColor.Z * .75f, 0),
            Shading = mt ? new Vector4(m.ShadingShift, m.ShadingToony, m.MToon0 ? m.ShadingGradeRate : m.ShadingShiftScale, m.GiEqualization)
                : new Vector4(0, .5f, 0, 0.9f),
            Flags = new Vector4((int)m.AlphaMode, m.AlphaCutoff, ms.Unlit ? 1 : 0, mt ? m.LightColorAttenuation : 0),
            Rim = new Vector4(mt ? m.RimColor : Vector3.Zero, m.RimFresnelPower),
            Rim2 = new Vector4(m.RimLift, m.RimLightingMix, mt && m.MatcapImage >= 0 ? 1 : 0, m.NormalImage >= 0 ? 1 : 0),
            Matcap = new Vector4(m.MatcapColor, m.NormalScale),
            Emission = new Vector4(m.EmissionColor, 0),
            Outline = new Vector4(m.OutlineColor, m.OutlineLightingMix),
            Outline2 = new Vector4((int)m.OutlineMode, m.OutlineWidth, m.MToon && !m.MToon0 ? 1 : 0, m.OutlineWidthImage >= 0 ? 1 : 0),
            UvAnim = new Vector4(m.UvScrollX, m.UvScrollY, m.UvRotation, m.UvAnimMaskChannelBlue ? 1 : 0),
            UvT0 = new Vector4(t.M11, t.M12, t.M21, t.M22),
            UvT1 = new Vector4(t.M31, t.M32, 0, 0),
        };
        return ms;
    }

    // ---- the pose ------------------------------------------------------------

    /// <summary>The rotation that takes an arm's rest segment, from <paramref name="upper"/> to
    /// <paramref name="lower"/>, onto a relaxed downward direction, a little forward. Identity
    /// with a bone missing or the two at the same point.</summary>
    private Quaternion ArmDown(string upper, string lower)
    {
        if (!Model.HumanBones.TryGetValue(upper, out int shoulder) || !Model.HumanBones.TryGetValue(lower, out int heel))
            return Quaternion.Identity;
        Vector3 rest = restWorldPositions[heel] - restWorldPositions[shoulder];
        if (rest.LengthSquared() < 1e-8f) return Quaternion.Identity;
        rest = Vector3.Normalize(rest);
        Vector3 down = Vector3.Normalize(new Vector3(MathF.Sign(rest.X) * 0.3f, -0.95f, 0f) + forward * .08f);
        return WorldVrmSpringSystem.FromTo(rest, down);
    }

    /// <summary>World matrices from the locals.</summary>
    private void ComputeWorld()
    {
        var nodes = Model.Nodes;
        foreach (int i in order)
        {
            var n = nodes[i];
            var local = Matrix4x4.CreateScale(n.Scale)
                * Matrix4x4.CreateFromQuaternion(localRotations[i])
                * Matrix4x4.CreateTranslation(n.Translation);
            // The order must list each parent before its children, because a child reads its
            // parent's world matrix here.
            world[i] = n.Parent >= 0 ? local * world[n.Parent] : local;
            // The body's whole-body moves; everything below the hips rides along.
            if (bodyMoved)
                world[i].Translation += nodeMove[i];
        }

    }

    /// <summary>Composes a humanoid bone's rotation with what it already holds this frame.</summary>
    private void SetBone(WorldVrmBone bone, Quaternion delta)
    {
        int index = (int)bone;
        // A later call is applied on top of the earlier one; the first call in a frame replaces
        // last frame's value.
        bonePose[index] = bonePosed[index] ? delta * bonePose[index] : delta;
        bonePosed[index] = true;
    }

    private void ApplyBones()
    {
        // Covers 55 humanoid bones; bones without a node are skipped.
        for (int bi = 0; bi < 55; bi++)
        {
            if (!bonePosed[bi]) continue;
            int node = boneNodes[bi];
            if (node < 0) continue;
            int parent = Model.Nodes[node].Parent;
            var parentRest = parent >= 0 ? restWorldRotations[parent] : Quaternion.Identity;
            // The world-space delta is carried into the node's local frame through the parent's
            // rest rotation, then normalised to keep drift out.
            localRotations[node] = Quaternion.Normalize(Quaternion.Inverse(parentRest) * bonePose[bi] * parentRest * localRotations[node]);
        }
    }

    /// <summary>The frame's expression weights onto their morph binds, summed into each mesh's
    /// per-index array (then clamped).</summary>
    private void ApplyExpressions()
    {
        // Weights are rebuilt from zero each frame, since expressions add into them.
        foreach (var arr in morphWeights) Array.Clear(arr);
        for (int i = 0; i < expressions.Length; i++)
            ApplyExpression(WorldVrmExpressions.Name((WorldVrmExpression)i), expressions[i]);
    }

    /// <summary>Scales the blink down by how far the other expressions already close the eyes.</summary>
    private void SuppressBlinkUnderClosedEyes()
    {
        if (NoBlinkSuppressForTest) return;
        // Expressions 6 and 7 count fully, whatever the model's eye-closure table says.
        float actionCloseness = MathF.Max(expressions[6], expressions[7]);
        float[] expressionCloseness = Model.EyeClosure;
        for (int i = 0; i < expressions.Length && i < expressionCloseness.Length; i++)
        {
            var kind = (WorldVrmExpression)i;
            if (kind == WorldVrmExpression.Blink || kind == WorldVrmExpression.BlinkLeft || kind == WorldVrmExpression.BlinkRight) continue;
            actionCloseness = MathF.Max(actionCloseness, expressions[i] * expressionCloseness[i]);
        }
        // At full closure the blink is removed entirely.
        if (actionCloseness > 0f) expressions[(int)WorldVrmExpression.Blink] *= 1f - MathF.Min(1f, actionCloseness);
    }
    internal static bool NoBlinkSuppressForTest { get; set; }

    /// <summary>Turn about the horizontal axis across the body's forward axis.</summary>
    private Quaternion Pitch(float degrees) => Quaternion.CreateFromAxisAngle(
        Vector3.Cross(Vector3.UnitY, forward), degrees * MathF.PI / 180f);

    /// <summary>Turn about vertical.</summary>
    private static Quaternion Yaw(float degrees) => Quaternion.CreateFromAxisAngle(Vector3.UnitY, degrees * MathF.PI / 180f);

    /// <summary>Tilt toward a shoulder, about the body's forward axis.</summary>
    private Quaternion Roll(float degrees) => Quaternion.CreateFromAxisAngle(
        forward, degrees * MathF.PI / 180f);

    /// <summary>Poses the model for one frame: the rest pose, then the arms, legs, groove,
    /// spine, neck and head from the motion, the idle and overlay layers, the eyes and
    /// expressions, the world matrices, the head's place on screen and, when asked, the springs.</summary>
    private void Pose(in WorldVrmPoseInput input, bool simulate)
    {
        // Every frame starts from the rest pose with no posed bones, expressions or solved chains.
        Array.Copy(restRotations, localRotations, localRotations.Length);
        Array.Clear(bonePosed);
        Array.Clear(expressions);
        Array.Clear(chainKnown);
        float time = (float)input.TimeSeconds;
        poseTimeSeconds = input.TimeSeconds;
        poseTurnDegrees = (input.Motion?.TurnDegrees ?? 0f) + ClipTurn(input.Motion);
        // A nonfinite turn would spread NaN through every rotation, so it falls back to zero.
        if (!float.IsFinite(poseTurnDegrees)) poseTurnDegrees = 0f;
        float mic = Math.Clamp(input.MicLevel, 0f, 1f);
        var frame = default(WorldVrmMotionFrame);
        if (simulate)
        {
            MeasureRestCom();
            UpdateStyle(input.Style, input.TimeSeconds);
            UpdateWalk(in input);
            var clip = input.Motion?.Clip;
            // Replaces the motion's clip with the style variant.
            if (clip != null) input.Motion.Clip = WorldVrmStyleClips.Variant(clip, styleNow);
            motion ??= new WorldVrmMotion(input.Seed);
            motion.HeadTiltScale = styleShape.HeadTilt;
            var (lookYaw, lookPitch) = LookAngles(in input);
            motion.Follow = input.LivelyFollow;
            frame = motion.Update(input.TimeSeconds, lookYaw, lookPitch, mic > 0.12f, input.Busy, input.Amount, input.LookYawScale, input.LookPitchScale, input.BodyFollow);
        }
        float tuck = simulate ? styleShape.ArmTuck : 0f;
        float elbow = simulate ? styleShape.ElbowBend : 12f;
        SetBone(WorldVrmBone.LeftUpperArm, tuck != 0f ? Roll(-tuck) * leftArmDown : leftArmDown);
        SetBone(WorldVrmBone.RightUpperArm, tuck != 0f ? Roll(tuck) * rightArmDown : rightArmDown);
        SetBone(WorldVrmBone.LeftLowerArm, Pitch(-elbow));
        SetBone(WorldVrmBone.RightLowerArm, Pitch(-elbow));
        SetBone(WorldVrmBone.LeftShoulder, Roll(frame.ShoulderRaise));
        SetBone(WorldVrmBone.RightShoulder, Roll(-frame.ShoulderRaise));
        if (simulate) ApplyWalkUpperBody();
        float hipsRoll = simulate ? frame.HipsRoll * styleShape.HipSway * (1f - walkBlend) : frame.HipsRoll;
        SetBone(WorldVrmBone.Hips, Roll(hipsRoll));
        SetBone(WorldVrmBone.LeftUpperLeg, Roll(-hipsRoll) * Pitch(-frame.LeftKnee));
        SetBone(WorldVrmBone.RightUpperLeg, Roll(-hipsRoll) * Pitch(-frame.RightKnee));
        SetBone(WorldVrmBone.LeftLowerLeg, Pitch(frame.LeftKnee * 2f));
        SetBone(WorldVrmBone.RightLowerLeg, Pitch(frame.RightKnee * 2f));
        SetBone(WorldVrmBone.LeftFoot, Pitch(-frame.LeftKnee));
        SetBone(WorldVrmBone.RightFoot, Pitch(-frame.RightKnee));
        // The groove: a sway over the bar and a bounce on each beat, or a plain one-second swing
        // without a usable bar phase.
        float spineSway, headSway, bounce;
        if (input.Grooving && float.IsFinite(input.BarPhase) && !NoBeatGrooveForTest)
        {
            float bar = input.BarPhase - MathF.Floor(input.BarPhase);
            // Four beats per bar; bounce peaks at each beat's start.
            float beat = bar * 4f - MathF.Floor(bar * 4f);
            spineSway = MathF.Sin(bar * MathF.Tau);
            bounce = 0.5f + 0.5f * MathF.Cos(beat * MathF.Tau);
            headSway = spineSway;
        }
        else
        {
            headSway = input.Grooving ? MathF.Sin(time * MathF.Tau) : 0f;
            spineSway = headSway;
            // Without a bar phase the bounce follows the swing's magnitude, twice a second.
            bounce = MathF.Abs(headSway);
        }
        poseGrooveBounce = simulate && input.Grooving ? styleShape.Bounce * bounce * bounce : 0f;
        SetBone(WorldVrmBone.Spine, Roll(frame.SpineRoll + spineSway * 4.5f));
        SetBone(WorldVrmBone.Chest, Yaw(frame.ChestYaw) * Pitch(-frame.ChestPitch * 0.5f));
        SetBone(WorldVrmBone.UpperChest, Pitch(-frame.ChestPitch * 0.5f));
        SetBone(WorldVrmBone.Neck, Yaw(frame.NeckYaw) * Pitch(-frame.NeckPitch));
        SetBone(WorldVrmBone.Head, Yaw(frame.HeadYaw) * Pitch(-frame.HeadPitch + (input.Grooving ? bounce * 6f : 0f)) * Roll(frame.HeadRoll + headSway * 3f));
        ApplyBodyFollow(in frame, input.Motion?.CaptureWeight ?? 0f);
        expressions[(int)WorldVrmExpression.Blink] = simulate ? frame.Blink : 0f;
        expressions[5] = MathF.Min(1f, mic * 1.6f);
        float eyeYaw = frame.EyeYaw, eyePitch = frame.EyePitch;
        if (simulate)
        {
            idle ??= new WorldVrmIdlePlayer(input.Seed);
            bool running = walkBlend > 0.3f && walkRun > 0.3f;
            bool busy = (input.Motion?.MovesBody ?? false) || mic > 0.12f || input.Busy || walkBlend > 0f;
            if (input.IdleFollow is { } follow)
                idle.Follow(input.TimeSeconds, in follow);
            else
                idle.Update(input.TimeSeconds, running ? WorldVrmIdlePose.Classic : input.IdlePose, busy, input.IdleSet, styleNow);
            UpdateTalk(in input, mic);
            if (input.Motion is { Any: true } || idle.Active || ReachReturning || HeadReturning || TalkActive)
            {
                ApplyOverlay(input.Motion ?? noOverlay, ref eyeYaw, ref eyePitch);
            }
            else
            {
                groundBounce = poseGrooveBounce;
                groundFootMoved = false;
                groundHipShift = default;
                groundKneel = 0f;
                GroundStance();
            }
        }
        // Taken after the overlay and before the eyes and bone application, so it sees the frame's
        // chains.
        if (simulate) RememberChain();
        // Runs after the overlay may set closing expressions.
        if (simulate) SuppressBlinkUnderClosedEyes();
        ApplyEyes(eyeYaw, eyePitch);
        ApplyBones();
        ApplyExpressions();
        ComputeWorld();
        if (simulate && Model.HumanBones.TryGetValue("head", out int head))
        {
            Vector4 eye = Vector4.Transform(new Vector4(world[head].Translation + Vector3.UnitY * eyeHeight, 1f), viewProj);
            // Clip to 0..1 screen space, with y flipped so 0 is the top.
            headOnScreen = new Vector2((eye.X / eye.W + 1f) / 2f, (1f - eye.Y / eye.W) / 2f);
            Vector3 up = Vector3.TransformNormal(Vector3.UnitY, restHeadInverse * world[head]);
            up = up.LengthSquared() > 1e-8f ? Vector3.Normalize(up) : Vector3.UnitY;
            Vector4 top = Vector4.Transform(new Vector4(world[head].Translation + up * headTopHeight, 1f), viewProj);
            HeadTopOnScreen = new Vector2((top.X / top.W + 1f) / 2f, (1f - top.Y / top.W) / 2f);
        }
        if (!simulate || !input.Springs) return;
        // The first spring step after a reset has zero time.
        float dt = double.IsNaN(lastTime) ? 0f : (float)(input.TimeSeconds - lastTime);
        lastTime = input.TimeSeconds;
        var rootMove = new Vector3(input.RootOffset.X * frameWidth, input.RootOffset.Y * frameHeight, 0f);
        springs.ClearGrabs();
        var overlay = input.Motion;
        if (overlay != null)
        {
            for (int g = 0; g < overlay.GrabCount; g++)
                springs.AddGrab(overlay.Grabs[g].Node, overlay.Grabs[g].Position, overlay.Grabs[g].Weight);
        }
        // The root move is turned into the model's unyawed frame before the springs see it.
        springs.Update(dt, Vector3.Transform(rootMove, Quaternion.Inverse(rootYaw)) + walkSpringOffset);
    }

    /// <summary>The yaw and pitch, in degrees, from the head on screen to the look target.</summary>
    private (float Yaw, float Pitch) LookAngles(in WorldVrmPoseInput input)
    {
        if (!input.HasLookTarget || float.IsNaN(headOnScreen.X)) return (0f, 0f);
        float aspect = frameWidth / Math.Max(frameHeight, 1e-5f);
        // The horizontal offset is scaled by aspect so both axes use frame-height units before
        // converting to model units.
        float across = (input.LookTarget.X - headOnScreen.X) * aspect * frameHeight * BodyToFrame;
        float up = -(input.LookTarget.Y - headOnScreen.Y) * frameHeight * BodyToFrame;
        // The look target is assumed this far ahead of the head.
        float distance = 1.5f * bodyHeight / 1.6f;
        float yaw = MathF.Atan2(across, distance) * 180f / MathF.PI;
        float pitch = MathF.Atan2(up, MathF.Sqrt(across * across + distance * distance)) * 180f / MathF.PI;
        return (yaw, pitch);
    }

    /// <summary>Model units per frame unit; 1 without a body or frame height.</summary>
    private float BodyToFrame => bodyHeight > 0f && frameHeight > 0f ? bodyHeight * 1.05f / frameHeight : 1f;

    /// <summary>The gaze through the model's look-at ranges: onto the eye bones, or onto the
    /// look expressions for a model without them.</summary>
    private void ApplyEyes(float yaw, float pitch)
    {
        VrmLookAt lookAt = Model.LookAt;
        // Map takes the angle's magnitude through the curve; the sign is restored after.
        float horizontal = lookAt.HorizontalOuter.Map(yaw) * MathF.Sign(yaw);
        float vertical = (pitch >= 0f ? lookAt.VerticalUp.Map(pitch) : lookAt.VerticalDown.Map(pitch)) * MathF.Sign(pitch);
        if (lookAt.UsesBones)
        {
            Quaternion turn = Yaw(horizontal) * Pitch(-vertical);
            SetBone(WorldVrmBone.LeftEye, turn);
            SetBone(WorldVrmBone.RightEye, turn);
            return;
        }
        // Models without eye bones use expressions 1/2 for right/left and 3/4 for up/down.
        expressions[horizontal > 0f ? 1 : 2] = MathF.Abs(horizontal);
        expressions[vertical > 0f ? 3 : 4] = MathF.Abs(vertical);
    }

    public WorldVrmMotion Motion => motion;

    /// <summary>A short hash of the pose's local rotations and morph weights.</summary>
    internal string PoseFingerprint()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(MemoryMarshal.AsBytes(localRotations.AsSpan()));
        foreach (float[] weights in morphWeights)
            hash.AppendData(MemoryMarshal.AsBytes(weights.AsSpan()));
        // The first 16 hex digits, 64 bits, of the hash.
        return Convert.ToHexString(hash.GetHashAndReset()).Substring(0, 16);
    }

    internal bool PoseHasNaN()
    {
        foreach (Quaternion q in localRotations)
        {
            if (!float.IsFinite(q.X) || !float.IsFinite(q.Y) || !float.IsFinite(q.Z) || !float.IsFinite(q.W))
                return true;
        }
        return false;
    }

    /// <summary>Adds one expression's weight onto its morph binds, clamped to 0..1.</summary>
    private void ApplyExpression(string name, float weight)
    {
        if (weight <= 0f || !Model.Expressions.TryGetValue(name, out var binds)) return;
        foreach (VrmMorphBind bind in binds)
        {
            // Binds pointing at a mesh or morph outside the arrays are skipped.
            if ((uint)bind.Mesh >= (uint)morphWeights.Length) continue;
            float[] weights = morphWeights[bind.Mesh];
            if ((uint)bind.Morph < (uint)weights.Length)
                weights[bind.Morph] = Math.Clamp(weights[bind.Morph] + bind.Weight * weight, 0f, 1f);
        }
    }
}
