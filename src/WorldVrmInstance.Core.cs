using System.Numerics;
using System.Linq;
using Vortice.Direct3D11;

namespace PribeZa;

// The nested types of WorldVrmInstance.
internal sealed partial class WorldVrmInstance
{
    /// <summary>One primitive's vertex streams: position/normal/uv (0), skin (1), push data (2).</summary>
    private sealed class VertexSet
    {
        public required VrmPrimitive Source { get; init; }
        public int Mesh { get; init; }
        public required ID3D11Buffer Stream0 { get; init; }
        public required ID3D11Buffer Stream1 { get; init; }
        public required ID3D11Buffer Stream2 { get; init; }
        public bool HasMorphs { get; init; }
        public float[] Scratch { get; init; } = [];
        public float[] LastWeights { get; init; } = [];
        public bool Uploaded { get; set; }
    }

    /// <summary>One draw call: a vertex set drawn with one material, skinned by one skin.</summary>
    private sealed class Draw
    {
        public required VertexSet Set { get; init; }
        public required ID3D11Buffer IndexBuffer { get; init; }
        public uint IndexCount { get; init; }
        public int Material { get; init; }
        public int Node { get; init; }
        public int Skin { get; init; }
        public int Order { get; init; }
    }

    /// <summary>A material's fixed draw state and constant data.</summary>
    private sealed class MaterialState
    {
        public VrmAlphaMode AlphaMode;
        public bool DepthWrite;
        public VrmOutlineMode OutlineMode;
        public float OutlineScaledMaxDistance;
        public bool Unlit;
        public int Cull;
        public bool ForcedOutlineAllowed;
        public readonly int[] Images = new int[9];
        public readonly bool[] DefaultBlack = new bool[9];
        public WorldVrmGpu.MaterialData Data;
    }

    /// <summary>A hand's aim: finger and palm directions (a second pair blended by T2), its
    /// weight, how far it turns toward the camera, its rest share and grip firmness.</summary>
    private readonly record struct HandAim(Vector3 Palm, Vector3 Finger, float Weight, float Camera)
    {
        public Vector3 Palm2 { get; init; }
        public Vector3 Finger2 { get; init; }
        public float T2 { get; init; }
        public float Rest { get; init; }
        public float Firm { get; init; }

        /// <summary>The aim a clip's arm track holds at a time.</summary>
        public static HandAim Of(WorldVrmArmTrack arm, float time, bool loop, float duration)
            => arm.HasAim
                ? new HandAim(arm.PalmAim, arm.FingerAim, arm.AimWeight(time, loop, duration), arm.AimAtCamera ? 1f : 0f) { Firm = arm.GripsProp ? 1f : 0f }
                : default;

        /// <summary>Blends toward <paramref name="b"/> by <paramref name="w"/>; the first clip replaces.</summary>
        public static HandAim Mix(HandAim a, HandAim b, float w, bool first)
        {
            if (first) return b;
            if (a.Weight <= 0) return b with { Weight = b.Weight * w, Firm = b.Firm * w };
            if (b.Weight <= 0) return a with { Weight = a.Weight * (1 - w) };
            return new HandAim(a.Palm, a.Finger, a.Weight + (b.Weight - a.Weight) * w, a.Camera + (b.Camera - a.Camera) * w)
            {
                Palm2 = b.Palm, Finger2 = b.Finger, T2 = w,
                Rest = a.Rest + (b.Rest - a.Rest) * w, Firm = a.Firm + (b.Firm - a.Firm) * w,
            };
        }
    }

    /// <summary>The palm facing blended between two clips: from one facing to another by T.</summary>
    private readonly record struct PalmBlend(WorldVrmPalm From, WorldVrmPalm To, float T)
    {
        public static PalmBlend Mix(PalmBlend a, WorldVrmPalm b, float w, bool first)
            => first ? new PalmBlend(b, b, 1f) : new PalmBlend(a.To, b, w);
    }

    /// <summary>Where a hand anchored on the other arm was put, and how strongly.</summary>
    private readonly record struct OtherAnchor(WorldVrmHandAnchor Anchor, Vector3 At, float Weight)
    {
        public static OtherAnchor Mix(OtherAnchor a, OtherAnchor b, float w, bool first)
            => first ? b with { Weight = b.Weight * w }
                : new OtherAnchor(w >= .5f ? b.Anchor : a.Anchor, Vector3.Lerp(a.At, b.At, w), a.Weight + (b.Weight - a.Weight) * w);
    }

    /// <summary>The running state of clips blended onto one arm.</summary>
    private struct ArmClipBlend
    {
        public int side;
        public float weight;
        public float strongest;
    }

    /// <summary>The free heel height summed over the clips.</summary>
    private struct HeelBlend
    {
        public float heel;
    }

    /// <summary>The lever of a head drag: the extra sink of a squat.</summary>
    private struct HeadLeverState
    {
        public float sinkDrop;
    }

    /// <summary>The fixed inputs of the elbow search.</summary>
    private struct ElbowSearch
    {
        public ArmBody shape;
        public Vector3 wrist, forward, pole, outward, fallbackDown, fingerAim;
        public float minReach, maxReach, a, b, fingerAimWeight, handScale;
        public bool soft;
    }

    /// <summary>The head's vertices and its bone position.</summary>
    private struct HeadShape
    {
        public List<Vector3> headVertices;
        public Vector3 head;
    }

    /// <summary>The head's side and front axes.</summary>
    private struct HeadAxes
    {
        public Vector3 sideAxis, frontAxis;
    }

    /// <summary>The head lever solve with the squat sink handed in as a plain drop.</summary>
    private float SolveHeadAxis(float pulled, float share, float high, bool tilt, ref HeadDragState r, ref float sinkDrop)
    {
        var lever = new HeadLeverState { sinkDrop = sinkDrop };
        return SolveHeadLever(pulled, share, high, tilt, ref r, ref lever);
    }
}

internal sealed partial class WorldVrmInstance
{
    /// <summary>Adds an idle clip's hold on one arm, as independent coverage.</summary>
    private static void AddIdleArmBusy(WorldVrmClip? clip, float w, int side, ref float weight)
    {
        if (clip == null || w <= 0 || clip.Arms[side] == null) return;
        weight = 1 - (1 - weight) * (1 - Math.Clamp(w, 0f, 1f));
    }

    /// <summary>An arm track's target at a time: the keyed point, from the body centre when the
    /// track says so, pulled onto its hand anchor.</summary>
    private Vector3 ArmClipTarget(WorldVrmArmTrack arm, float time, bool loop, float duration, bool right, HandAim aim)
    {
        var keyed = WorldVrmClipSampler.Sample(arm.Keys, time, loop, duration);
        var target = keyed;
        if (arm.FromBodyCenter) target.X -= ClipBodyCenter(right);
        return AnchorArmTarget(arm, target, keyed, time, loop, duration, right);
    }
}

internal sealed partial class WorldVrmInstance
{
    /// <summary>A hand's reach disc on screen, as fractions of the frame: centred on the shoulder,
    /// one arm length across, the same in pixels on both axes.</summary>
    private void ReachCircle(bool right, out Vector2 center, out Vector2 radius)
    {
        var shoulder = lastShoulder[right ? 1 : 0];
        center = OnScreen(shoulder, viewProj, out _);
        float pixels = ((OnScreen(shoulder + Vector3.UnitY * ArmLength(right), viewProj, out _) - center) * FrameSize).Length();
        radius = new Vector2(pixels) / Vector2.Max(FrameSize, Vector2.One);
    }

    /// <summary>Pulls a screen point (frame fractions) into the hand's reach disc. False when the
    /// avatar is not framed yet or has no arm.</summary>
    public bool TryClampToHandReach(bool right, ref Vector2 point)
    {
        if (!framed || ArmLength(right) <= 0) return false;
        ReachCircle(right, out var center, out var radius);
        if (radius.X <= 0 || radius.Y <= 0) return false;
        var unit = (point - center) / radius;
        if (unit.LengthSquared() > 1f) point = center + Vector2.Normalize(unit) * radius;
        return true;
    }
}

internal sealed partial class WorldVrmInstance
{
    /// <summary>Uploads a material's constants (with the outline width of this pass) and binds its
    /// nine images, white or black where it has none.</summary>
    private void BindMaterial(MaterialState state, bool outline, bool forced, float forcedWidth, float widthScale)
    {
        var data = state.Data;
        if (outline)
        {
            // A forced outline is a screen outline of the given width, in a dark shade.
            if (forced) { data.Outline = new Vector4(0.1f, 0.08f, 0.08f, 0f); data.Outline2 = new Vector4(2f, forcedWidth, 0f, 0f); }
            else data.Outline2.Y *= widthScale;
        }
        gpu.Context.UpdateSubresource(in data, gpu.MaterialConstants);
        for (int i = 0; i < state.Images.Length; i++)
        {
            int image = state.Images[i];
            boundViews[i] = image >= 0 && image < textureViews.Length && textureViews[image] != null ? textureViews[image]
                : state.DefaultBlack[i] ? gpu.Black : gpu.White;
        }
        gpu.Context.PSSetShaderResources(0, boundViews);
        gpu.Context.VSSetShaderResources(0, boundViews);
    }

    /// <summary>Per frame: starts building the per-vertex push data once (in the background, from
    /// a snapshot of the pose), uploads it when ready, and sends this frame's body capsules.</summary>
    private unsafe void UpdateVertexPush()
    {
        var shape = springs.BodyShape;
        bool on = shape != null && PenetrationVertexPush && PenetrationGuard;
        if (on && pushData == null && pushTask == null)
        {
            var snapshot = (Matrix4x4[])world.Clone();
            pushTask = Task.Run(() => BuildPushData(shape!, snapshot));
        }
        if (pushTask is { IsCompleted: true } done)
        {
            pushTask = null;
            if (done.IsCompletedSuccessfully) { pushData = done.Result; pushUploaded = false; }
        }
        if (pushData != null && !pushUploaded)
        {
            foreach (var (set, vertices) in pushData) gpu.Context.UpdateSubresource<PushVertex>(vertices, set.Stream2);
            pushUploaded = true;
        }
        ref var push = ref pushConstants[0];
        push = default;
        if (on && pushData != null)
        {
            PushCapsulesAt(shape!, world, ref capsuleA, ref capsuleB, out groupLower, out groupHead, out groupUpper);
            push.Info = new Vector4(capsuleA.Length, 0, 0, 0);
            push.GroupLower = groupLower; push.GroupHead = groupHead; push.GroupUpper = groupUpper;
            for (int c = 0; c < capsuleA.Length; c++)
                for (int k = 0; k < 4; k++) { push.A[c * 4 + k] = capsuleA[c][k]; push.B[c * 4 + k] = capsuleB[c][k]; }
        }
        gpu.Context.UpdateSubresource(in push, gpu.PushConstants);
    }
}

internal sealed partial class WorldVrmInstance
{
    /// <summary>Builds an avatar from a loaded asset: the rest pose from its nodes, one draw per
    /// drawn primitive with its vertex set and material, the joint buffers, the springs, and the
    /// body measures the posing reads. Images upload on the first render.</summary>
    public WorldVrmInstance(WorldVrmGpu gpu, WorldVrmAsset asset)
    {
        this.gpu = gpu;
        this.asset = asset;
        var model = asset.Model;
        int n = model.Nodes.Count;
        // The rest pose: each node's own rotation, and the world pass run once over it (parents first).
        restRotations = model.Nodes.Select(node => node.Rotation).ToArray();
        localRotations = (Quaternion[])restRotations.Clone();
        world = new Matrix4x4[n];
        int[] depth = RotationUtils.DepthOf(model);
        order = Enumerable.Range(0, n).OrderBy(i => depth[i]).ToArray();
        ComputeWorld();
        restWorldPositions = world.Select(m => m.Translation).ToArray();
        restWorldRotations = world.Select(m => Matrix4x4.Decompose(m, out _, out var r, out _) ? r : Quaternion.Identity).ToArray();
        // VRM 0.x models face -Z; the room sees every model facing +Z.
        rootYaw = model.FacesMinusZ ? Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI) : Quaternion.Identity;
        forward = ToModel(Vector3.UnitZ);
        boneNodes = ResolveBones(model);
        bonePose = new Quaternion[55]; bonePosed = new bool[55];
        chainRotation = new Quaternion[55]; chainPosition = new Vector3[55]; chainKnown = new bool[55];
        leftArmDown = ArmDown("leftUpperArm", "leftLowerArm");
        rightArmDown = ArmDown("rightUpperArm", "rightLowerArm");
        expressions = new float[Enum.GetValues<WorldVrmExpression>().Length];
        // Per mesh, one weight per morph target of its widest primitive.
        morphWeights = model.Meshes.Select(m => new float[m.Primitives.Select(p => p.MorphPositions.Count).DefaultIfEmpty(0).Max()]).ToArray();

        // The materials, with a default one last for primitives that name none.
        materials = model.Materials.Append(new VrmMaterial()).Select(BuildMaterial).ToArray();
        hasOwnOutline = model.Materials.Any(m => m.OutlineMode != VrmOutlineMode.None);
        textures = new ID3D11Texture2D[asset.Images.Length];
        textureViews = new ID3D11ShaderResourceView[asset.Images.Length];
        boundViews = new ID3D11ShaderResourceView[9];
        propViews = new ID3D11ShaderResourceView[9];
        pushConstants = new WorldVrmGpu.PushData[1];
        // One draw per primitive of every node with a mesh; nodes sharing a mesh share its vertex sets.
        vertexSets = new List<VertexSet>();
        draws = new List<Draw>();
        var sets = new Dictionary<VrmPrimitive, VertexSet>();
        for (int node = 0; node < n; node++)
        {
            int mesh = model.Nodes[node].Mesh, skin = model.Nodes[node].Skin;
            if ((uint)mesh >= (uint)model.Meshes.Count) continue;
            foreach (var primitive in model.Meshes[mesh].Primitives)
            {
                if (primitive.Indices.Length == 0 || primitive.VertexCount == 0) continue;
                if (!sets.TryGetValue(primitive, out var set)) vertexSets.Add(sets[primitive] = set = CreateVertexSet(primitive, mesh));
                draws.Add(new Draw
                {
                    Set = set,
                    IndexBuffer = gpu.Device.CreateBuffer(primitive.Indices, BindFlags.IndexBuffer),
                    IndexCount = (uint)primitive.Indices.Length,
                    Material = (uint)primitive.Material < (uint)model.Materials.Count ? primitive.Material : model.Materials.Count,
                    Node = node,
                    Skin = (uint)skin < (uint)model.Skins.Count && primitive.Joints != null ? skin : -1,
                    Order = draws.Count,
                });
            }
        }
        draws.Sort(CompareDraws);
        // Per skin, its joint matrices and a structured buffer as wide as the widest skin.
        jointMatrices = model.Skins.Select(s => new Matrix4x4[s.Joints.Count]).ToArray();
        uint widest = (uint)Math.Max(1, jointMatrices.Select(j => j.Length).DefaultIfEmpty(0).Max());
        jointBuffers = new ID3D11Buffer[jointMatrices.Length];
        jointViews = new ID3D11ShaderResourceView[jointMatrices.Length];
        for (int s = 0; s < jointBuffers.Length; s++)
        {
            jointBuffers[s] = gpu.Device.CreateBuffer(new BufferDescription(widest * 64, BindFlags.ShaderResource,
                ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, 64));
            jointViews[s] = gpu.Device.CreateShaderResourceView(jointBuffers[s],
                new ShaderResourceViewDescription(jointBuffers[s], Vortice.DXGI.Format.Unknown, 0, widest));
        }
        springs = new WorldVrmSpringSystem(model, localRotations, world, (Matrix4x4[])world.Clone());
        noOverlay = CreateEmptyOverlay();

        // The per-side and per-stage state, at rest; times start unknown so the first frame snaps.
        reachArm = new float[2]; reachArmPoint = new Vector3[2];
        stanceAnkle = new Vector3[2]; stanceFoot = new Quaternion[2]; stanceToe = new Vector3[2]; stanceLeg = new float[2];
        plantAnkle = new Vector3[2]; plantFoot = new Quaternion[2];
        headDragSavedPose = new Quaternion[HeadDragBones.Length]; headDragSavedPosed = new bool[HeadDragBones.Length];
        headLeverBow = new float[HeadDragStages.Length]; headLeverTilt = new float[HeadDragStages.Length];
        groundFoot = new Vector3[2]; groundBalance = new float[2];
        walkHeelExtra = new float[2]; walkHeelExtraSpeed = new float[2]; walkHeelExtraTime = [double.NaN, double.NaN];
        lastShoulder = new Vector3[2]; lastOtherAnchor = new OtherAnchor[2];
        reachNow = new float[2]; reachVelocity = new float[2]; reachTimeNow = new float[2]; reachPullBefore = new float[2]; reachPoint = new Vector3[2];
        armElbowRaw = new Vector3[2]; armElbowLag = new float[2]; armElbowVelocity = new float[2]; armElbowOn = new bool[2];
        trunkTurnNow = new Vector3[2]; trunkTurnVelocity = new Vector3[2]; trunkTurnKnown = new bool[2]; trunkTurnSeen = new bool[2];
        handInput = new Vector3[2]; handInputVelocity = new Vector3[2]; handInputOn = new bool[2]; handInputTime = [double.NaN, double.NaN];
        solvedArm = new Vector3[2]; solvedArmVelocity = new Vector3[2]; solvedArmRawBefore = new Vector3[2];
        solvedArmTargetBefore = new Vector3[2]; solvedArmJump = new float[2]; solvedArmOn = new bool[2];
        torsoWidth = new float[TorsoBands]; torsoFront = new float[TorsoBands]; torsoBack = new float[TorsoBands];
        lowerBandFront = new float[LowerBands];
        armPushVelocity = new float[2]; armSwivelVelocity = new float[2]; armPushNow = new float[2]; armSwivelNow = new float[2];
        armTwistNow = new float[2]; armTwistVelocity = new float[2]; armTwistTarget = new float[2]; armTwistRef = new Vector3[2];
        armWristTwistNow = new float[2]; armWristBendNow = new float[2]; armWristSwingNow = new float[2];
        armWristAxisTwist = new Vector3[2]; armWristAxisBend = new Vector3[2]; armWristAxisSwing = new Vector3[2];
        armWristAxesKnown = new bool[2]; armWristAnglesTarget = new Vector3[2]; armWristHandTarget = new Quaternion[2];
        armPalmNormal = new Vector3[2]; armAvoidTime = [double.NaN, double.NaN]; armReach = new Vector3[2]; armReachValid = new bool[2];
        fingerCurlNow = new float[2, 5]; fingerSpreadNow = new float[2, 5]; fingerCurlVelocity = new float[2, 5]; fingerSpreadVelocity = new float[2, 5];
        handShapeTime = [double.NaN, double.NaN];
        anchorCorrection = new Vector3[2]; anchorCorrectionWant = new Vector3[2]; anchorCorrectionVelocity = new Vector3[2];
        anchorSeenWeight = new float[2]; anchorSeen = new WorldVrmHandAnchor[2]; anchorWantOffset = new Vector3[2]; anchorTouch = new WorldVrmHandTouch[2];
        armWantForTest = new Vector3[2]; armSolvedForTest = new Vector3[2];
        walkFootVel = new Vector2[2]; walkPrevFootWorld = new Vector2[2]; walkSwingVel0 = new Vector2[2];
        walkLiftVel = new float[2]; walkPrevFootLift = new float[2]; walkSwingLiftVel0 = new float[2];
        walkPitchVel = new float[2]; walkPrevFootPitch = new float[2]; walkSwingPitchVel0 = new float[2];
        walkToeFlat = new float[2]; walkHold = new Vector2[2]; walkHoldYaw = new float[2]; walkSwinging = new bool[2];
        walkSwingStart = new double[2]; walkSwingLength = new double[2]; walkSwingFrom = new Vector2[2];
        walkSwingFromYaw = new float[2]; walkSwingFromHeel = new float[2];
        walkLandedAt = [double.NaN, double.NaN]; walkAirLandedAt = [double.NaN, double.NaN]; walkAirRel = new Vector2[2];
        walkAirLift0 = new float[2]; walkAirPitch0 = new float[2]; walkLandHeel = new float[2];
        walkFootOffset = new Vector3[2]; walkFootYaw = new float[2]; walkFootPitch = new float[2]; walkPlantWeight = new float[2]; walkPivot = new float[2];
        walkArmAngle = new float[2]; walkArmSpeed = new float[2]; walkForeAngle = new float[2]; walkForeSpeed = new float[2];
        walkArmFree = new float[2]; walkSlip = new Vector2[2];
        walkStrike = new float[2]; walkTrailing = new float[2]; walkLiftTrailing = new float[2]; walkReachLift = new float[2];
        nodeMove = [];
        lastTime = styleChangedAt = walkTime = double.NaN;

        // The measures read off the rest pose.
        BuildBodyProfile();
        BuildTorsoProfile();
    }
}

internal sealed partial class WorldVrmInstance
{
    /// <summary>A hand target from a point on screen (fractions of the frame) at a depth read
    /// back from a pick: from the shoulder, in the chest frame and arm lengths, mirrored for the
    /// right arm, as the overlay's hands carry it. False before a frame is posed or without the arm.</summary>
    public bool TryHandTargetFromScreen(bool right, Vector2 screen, float depth, out Vector3 target)
    {
        target = default;
        float armLength = ArmLength(right);
        if (!lastChainValid || armLength <= 1e-4f || !TryScreenToModel(screen, depth, out var point)) return false;
        var local = Vector3.Transform(Vector3.Transform(point - lastShoulder[right ? 1 : 0], Quaternion.Inverse(lastChestRotation)), rootYaw) / armLength;
        target = new Vector3(right ? -local.X : local.X, local.Y, local.Z);
        return true;
    }
}
