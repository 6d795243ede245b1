/*
 * Simulates VRM-style spring chains on top of an animated skeleton by writing into two
 * caller-owned arrays: the per-node local rotations and world matrices, which the instance keeps
 * and updates in place. Construction picks the simulated joints, orders them with their
 * non-humanoid descendants by depth, then prepares body guard capsules and skirt-follow roots from
 * the rest pose. Each Update reads the animated rotations, optionally tilts skirt roots with the
 * thighs, and runs fixed steps that move every tail and push it out of colliders. It then rewrites
 * rotations and world matrices, parent before child. Grabs set per-joint weights that later steps
 * blend toward.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace PribeZa;
/// <summary>
/// VRM springbone (hair/skirt/… sway) on the unified-mesh path, as a pluggable piece.
///
/// The app calls <see cref="Update"/> once per frame after the animation has
/// written its local rotations; each simulated joint's rotation is replaced by
/// the one that points its bone at the simulated tail, and the world matrices
/// below it are refreshed.
///
/// Per joint: next = p + (p - p_prev)(1-drag) + stiffness·dt·restWorldAxis + gravity·dt,
/// then length is satisfied, then colliders push the tail out and length is
/// satisfied again.
///
/// Chains come from the file's springs when it has any (<see cref="BuildFromFile"/>),
/// otherwise they are generated from the skeleton with fallback body colliders
/// (<see cref="BuildGenerated"/>).
///
/// Update runs fixed 60 Hz steps no matter what the frame rate is, carrying
/// the remainder to the next frame.
/// </summary>
internal sealed class WorldVrmSpringSystem
{
    /// <summary>
    /// Joint drag grab: the tail is pulled toward the target by weight, and the
    /// weight falls off geometrically up the chain (0.7ⁿ) for at most
    /// <see cref="GrabChain"/> joints. Zero weights are skipped per joint.
    /// </summary>
    private const int GrabChain = 5;
    private const float GrabFalloff = 0.7f;
    /// <summary>
    /// Every Step call, in the warm-up and in Update, uses this value and never the frame delta.
    /// </summary>
    private const float FixedStep = 1f / 60f;
    /// <summary>
    /// With FixedStep this caps the accumulator at 4/60 ≈ 0.067 s, so a long frame drops time
    /// instead of running a burst of steps.
    /// </summary>
    private const int MaxStepsPerFrame = 4;
    public const int MaxJoints = 1000;
    private const float MinMargin = 0.005f;
    /// <summary>
    /// Runs on the first Update before anything is shown: 45 steps of 1/60 s settle the chains over
    /// 0.75 s of simulated time.
    /// </summary>
    private const int WarmSteps = 45;
    /// <summary>
    /// The guard builders sample s = 1..4 along the segment, skipping the head; CollideBody samples
    /// s = 1..3 between head and tail.
    /// </summary>
    private const int SegmentSamples = 4;
    /// <summary>
    /// A guard pair is dropped when the segment already sits deeper than this fraction of the full
    /// radius: with a full radius of 0.1, penetration above 0.05 removes the pair.
    /// </summary>
    private const float CapsuleInsetFraction = 0.5f;
    /// <summary>
    /// Skirt-follow attachment ratio (thigh swing → skirt swing).
    /// </summary>
    internal static float FollowRatio { get; set; } = 0.6f;
    /// <summary>
    /// Largest rotation, in degrees, the skirt follow adds to a root joint.
    /// </summary>
    internal static float MaxFollowDegrees { get; set; } = 20f;

    /// <summary>Keep chain joints outside the body capsules.</summary>
    public bool BodyGuard { get; set; } = true;
    public bool Generated { get; }
    public int JointCount => joints.Count;
    public int ColliderCount => colliders.Count;
    internal IReadOnlyCollection<int> AffectedNodes => affectedNodes;
    internal WorldVrmBodyShape? BodyShape => bodyShape;
    internal bool Settled => initialized;
    /// <summary>
    /// Set during construction from the rest pose even when no joints exist.
    /// </summary>
    internal float BodyScaleOfModel { get; private set; } = 1f;
    /// <summary>One-line per-capsule radii for the diag log.</summary>
    public string BodyShapeSummary(float bodyScale) => bodyShape?.Describe(bodyScale) ?? "";
    /// <summary>Joint-capsule pairs that survived as guard constraints.</summary>
    internal int GuardPairCount { get; private set; }

    /// <summary>Node names that never become generated spring roots.</summary>
    private static readonly Regex Ignored =
        new("collider|contact|twist|toe|nadenade|(^|_)pos|constraint|target|ik",
            RegexOptions.IgnoreCase);
    // Names that get the stiff generated settings.
    private static readonly Regex Stiff =
        new("hat|ring|halo|bag|breast|butt|collar|earring|wing|corset|crown|glasses|hip",
            RegexOptions.IgnoreCase);
    // ── data ──
    /// <summary>The VRM springbone algorithm on one joint.</summary>
    private sealed class Joint
    {
        public required int Node;
        public required int Parent;
        /// <summary>
        /// Unit direction from the node toward its rest tail, in the node's own rest frame; each
        /// step rotates it by the bone's world rotation to get the current axis.
        /// </summary>
        public required Vector3 BoneAxis;
        /// <summary>
        /// World-space head-to-tail distance at rest; every step puts the tail back on a sphere of
        /// this radius around the head.
        /// </summary>
        public required float Length;
        public required VrmSpringSettings Settings;
        public required int[] Colliders;
        /// <summary>
        /// Copied from localRotations at the start of each Update and possibly tilted by the skirt
        /// follow; the simulated rotation is always derived from this, never from the previous
        /// simulated rotation.
        /// </summary>
        public Quaternion AnimatedLocal;
        /// <summary>
        /// Tail positions this step and last step, in world space plus rootOffset; their difference
        /// is the Verlet velocity.
        /// </summary>
        public Vector3 Current, Previous;
        public required int Depth;
        /// <summary>The joint on the parent node, if that node is simulated too.</summary>
        public Joint? ParentJoint;
        /// <summary>Weight of the grab at this joint and the target tail in world space.
        /// Zero for every joint on an ungrabbed model.</summary>
        public float GrabWeight;
        public Vector3 GrabTarget;
        /// <summary>Colliders tested while the body guard is on: (collider, kept
        /// radius, full radius).</summary>
        public (int Collider, float Full, float Kept)[] KeptColliders = [];
        /// <summary>Body capsules tested while the body guard is on: (capsule,
        /// kept radius, full radius).</summary>
        public (int Capsule, float Full, float Kept)[] Body = [];
    }
    /// <summary>
    /// A sphere or capsule whose Offset and Tail are in the owning node's frame; UpdateCollider
    /// recomputes the world end points A and B.
    /// </summary>
    sealed class RuntimeCollider
    {
        public required int Node;
        public required Vector3 Offset;
        public required float Radius;
        public bool IsCapsule;
        public Vector3 Tail;
        // Updated once per step.
        public Vector3 A, B;
    }
    readonly WorldVrmModel model;
    /// <summary>
    /// Caller's world matrix array, indexed by node and written in place by Step and ApplyCurrent.
    /// </summary>
    readonly Matrix4x4[] world;
    /// <summary>
    /// Caller's local rotation array; read at the start of Update and overwritten for every
    /// simulated node by Apply.
    /// </summary>
    readonly Quaternion[] localRotations;
    readonly List<Joint> joints = [];
    readonly List<RuntimeCollider> colliders = [];
    bool initialized;
    /// <summary>
    /// Unstepped time in seconds carried between frames, never above MaxStepsPerFrame fixed steps.
    /// </summary>
    double accumulator;
    /// <summary>
    /// Every affected node paired with its joint, or null when the node only follows its parent,
    /// sorted by depth so each world matrix is built after its parent's.
    /// </summary>
    readonly List<(int Node, Joint? Joint)> order = [];
    readonly Dictionary<int, Joint> jointByNode = [];
    bool anyGrabbed;
    WorldVrmBodyShape? bodyShape;
    WorldVrmBodyShape.Capsule[] bodyCapsules = [];
    Vector3[] bodyA = [], bodyB = [];
    HashSet<int> affectedNodes = [];

    /// <summary>Root joints hanging below the hips or spine: (joint, left-leg
    /// weight, right-leg weight, horizontal direction from the hips centre).</summary>
    readonly List<(Joint Joint, float HipsWeight, float SideWeight, Vector3 Outward)> skirtRoots = [];
    /// <summary>
    /// Left unset when BuildSkirtFollow returns early; skirtRoots then stays empty and these are
    /// never read.
    /// </summary>
    int followHips, followLeft, followRight;
    /// <summary>
    /// Rest-pose world rotations; the follow measures current rotations relative to these.
    /// </summary>
    Quaternion followHipsRest, followLeftRest, followRightRest;
    Vector3 followLeftDir, followRightDir;

    /// <summary>Rotates skirt root joints along with the swing of the thighs.</summary>
    public bool SkirtFollow { get; set; }
    public int SkirtFollowRoots => skirtRoots.Count;

    /// <summary>
    /// After this, steps ignore grabs until AddGrab is called again.
    /// </summary>
    public void ClearGrabs()
    {
        if (!anyGrabbed) return;
        anyGrabbed = false;
        foreach (Joint joint in joints) joint.GrabWeight = 0f;
    }

    /// <summary>
    /// Spreads a grab from the joint on node up through its parent joints; a node with no joint is
    /// ignored. When several grabs are added before a step, each joint keeps the strongest weight
    /// and that grab's target.
    /// </summary>
    public void AddGrab(int node, Vector3 target, float weight)
    {
        if (!jointByNode.TryGetValue(node, out Joint? joint)) return;
        anyGrabbed = true;
        // A grab of weight 1 gives 1, 0.7, 0.49, 0.343 and 0.2401 over the five joints, stopping
        // early at the chain root.
        for (int i = 0; i < GrabChain && joint != null; i++, joint = joint.ParentJoint)
        {
            // A weaker grab reaching the same joint leaves the stronger weight and its target in
            // place.
            if (weight > joint.GrabWeight)
            {
                joint.GrabWeight = weight;
                joint.GrabTarget = target;
            }
            weight *= GrabFalloff;
        }
    }

    public Vector3 TailForTest(int node) => jointByNode[node].Current;

    /// <summary>
    /// Projects each tail with viewProj into 0–1 coordinates with Y pointing down and scales the
    /// offset by frame, so maxDistance is in frame units. Returns false with node −1 when no tail
    /// is strictly nearer than maxDistance; depth is the NDC Z of the nearest tail.
    /// </summary>
    public bool TryNearestTail(Matrix4x4 viewProj, Vector2 screen, Vector2 frame, float maxDistance, out int node, out float depth)
    {
        node = -1;
        depth = 0f;
        float best = maxDistance;
        foreach (Joint joint in joints)
        {
            Vector4 clip = Vector4.Transform(new Vector4(joint.Current, 1f), viewProj);
            // Tails at or behind the camera plane have no usable projection and are skipped.
            if (clip.W <= 1e-6f) continue;
            // NDC (0,0) becomes (0.5,0.5) and NDC (1,1) becomes (1,0).
            Vector2 uv = new((clip.X / clip.W + 1f) / 2f, (1f - clip.Y / clip.W) / 2f);
            float distance = ((uv - screen) * frame).Length();
            if (distance >= best) continue;
            best = distance;
            node = joint.Node;
            depth = clip.Z / clip.W;
        }
        return node >= 0;
    }

    /// <summary>
    /// Poses the model from its node rotations alone, constructs a system from that pose and
    /// discards the instance, so only the work done during construction has effect. The posed array
    /// is passed as the live world and a copy as rest.
    /// </summary>
    public static void PrepareBodyShape(WorldVrmModel model)
    {
        int n = model.Nodes.Count;
        Quaternion[] local = new Quaternion[n]; Matrix4x4[] world = new Matrix4x4[n]; bool[] done = new bool[n];
        for (int i = 0; i < n; i++) local[i] = model.Nodes[i].Rotation;
        for (int i = 0; i < n; i++) Pose(i);
        _ = new WorldVrmSpringSystem(model, local, world, (Matrix4x4[])world.Clone());
        // Memoised recursion: each world matrix is the local matrix times the parent's, computed
        // once; a node listed as its own parent is treated as a root.
        Matrix4x4 Pose(int root)
        {
            if (done[root]) return world[root];
            VrmNode nd = model.Nodes[root];
            Matrix4x4 m = Local(nd, local[root]);
            world[root] = nd.Parent >= 0 && nd.Parent != root
                ? m * Pose(nd.Parent) : m;
            done[root] = true;
            return world[root];
        }
    }
    /// <summary>
    /// restWorld defaults to world, so without it the matrices present at construction are taken as
    /// the rest pose that chains, guard and skirt roots are measured on.
    /// </summary>
    public WorldVrmSpringSystem(WorldVrmModel model, Quaternion[] localRotations, Matrix4x4[] world, Matrix4x4[]? restWorld = null)
    {
        Matrix4x4[] rest = restWorld ?? world;
        this.model = model;
        this.world = world;
        this.localRotations = localRotations;
        int[] depth = RotationUtils.DepthOf(model);
        // The model's springs are used whenever there is at least one; only a model without
        // springs gets generated chains.
        Generated = !model.Springs.Any();
        if (Generated) BuildGenerated(rest, depth);
        else BuildFromFile(rest, depth);
        // Sorting by depth puts parents first for the ParentJoint links and all later per-joint
        // loops.
        joints.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        foreach (Joint joint in joints) jointByNode[joint.Node] = joint;
        foreach (Joint joint in joints)
            if (jointByNode.TryGetValue(joint.Parent, out Joint? parent)) joint.ParentJoint = parent;
        // Every simulated node and its non-humanoid descendants get their world
        // matrices refreshed in depth order.
        var human = new HashSet<int>(model.HumanBones.Values);
        var affected = new HashSet<int>();
        // Recursion stops at humanoid children, so the simulation never rewrites an animated
        // humanoid bone's world matrix; the Add check prevents revisits where chains overlap.
        void Collect(int n)
        {
            if (!affected.Add(n)) return;
            foreach (int child in model.Nodes[n].Children) if (!human.Contains(child)) Collect(child);
        }
        foreach (Joint joint in joints) Collect(joint.Node);
        foreach (int n in affected) order.Add((n, jointByNode.GetValueOrDefault(n)));
        // Depth order guarantees that world[parent] is final before any child reads it in Step and
        // ApplyCurrent.
        order.Sort((a, b) => depth[a.Item1].CompareTo(depth[b.Item1]));
        BuildGuard(rest, affected);
        BuildSkirtFollow(rest);
    }

    /// <summary>
    /// Pairs each joint with the body capsules in its groups that its rest segment does not already
    /// enter deeply. Any exception while building the body shape leaves no capsules, which turns
    /// the guard off in Step.
    /// </summary>
    void BuildGuard(Matrix4x4[] rest, HashSet<int> affected)
    {
        affectedNodes = affected;
        BodyScaleOfModel = BodyScale(rest);
        if (joints.Count == 0) return;
        try { bodyShape = WorldVrmBodyShape.For(model, rest, affected); }
        catch (Exception) { return; }
        bodyCapsules = new WorldVrmBodyShape.Capsule[bodyShape.Capsules.Count];
        for (int i = 0; i < bodyCapsules.Length; i++) bodyCapsules[i] = bodyShape.Capsules[i];
        bodyA = new Vector3[bodyCapsules.Length];
        bodyB = new Vector3[bodyCapsules.Length];
        UpdateBodyCapsules(rest, Vector3.Zero);
        var haby = new Dictionary<int, string>();
        foreach (var (n, i) in model.HumanBones) haby[i] = n;
        var keep = new List<(int, float, float)>(bodyCapsules.Length);
        float scale = BodyScale(rest);
        int pairs = 0;
        foreach (Joint j in joints)
        {
            int group = WorldVrmBodyShape.GroupOf(model, j.Node, haby);
            Vector3 a = rest[j.Node].Translation;
            // Rest tail: the node-local bone axis rotated into world space and scaled to the joint
            // length.
            Vector3 b = a + Vector3.Transform(j.BoneAxis, RotationOf(rest[j.Node])) * j.Length;
            // Example: HitRadius 0.02 on a model with scale 1.1 gives a margin of max(0.02,
            // 0.0055) = 0.02.
            float margin = MathF.Max(j.Settings.HitRadius, MinMargin * scale);
            keep.Clear();
            for (int k = 0; k < bodyCapsules.Length; k++)
            {
                // Capsules whose group mask does not overlap the joint's group are never tested
                // for it.
                if ((bodyCapsules[k].Groups & group) == 0) continue;
                float full = bodyCapsules[k].Radius + margin, worst = 0f;
                for (int s = 1; s <= SegmentSamples; s++)
                {
                    Vector3 q = Vector3.Lerp(a, b, s / (float)SegmentSamples);
                    worst = MathF.Max(worst, full - Vector3.Distance(q, NearestOnBody(k, q)));
                }
                // Example: capsule radius 0.08 plus margin 0.02 gives full 0.1. A sample 0.07 from
                // the axis makes worst 0.03, which is under 0.05, so the pair is kept with radius
                // 0.07. A sample at 0.04 would make worst 0.06 and drop the pair.
                if (worst > full * CapsuleInsetFraction) continue;
                keep.Add((k, full - worst, full));
            }
            j.Body = [.. keep];
            pairs += j.Body.Length;
        }
        GuardPairCount = pairs;
    }

    /// <summary>After the warm-up, drops guard pairs the settled segment sits
    /// deep inside and shrinks the kept radius of the rest to the settled
    /// clearance.</summary>
    void AllowStandingOverlap(Vector3 rootOffset)
    {
        // Re-tests every guard pair against the settled tails and current pose, sampling as
        // BuildGuard does. Kept radii only shrink, to the minimum of the old value and the settled
        // clearance, so a tail resting in contact is not shoved out at the first guarded step.
        if (bodyCapsules.Length == 0) return;
        // Colliders are refreshed here because the warm-up runs with the guard off and this check
        // precedes any guarded Step.
        UpdateBodyCapsules(rootOffset);
        int pairs = 0;
        foreach (RuntimeCollider collider in colliders)
            UpdateCollider(collider, world, rootOffset);
        var keepLocal = new List<(int, float, float)>();
        var keepGlobal = new List<(int, float, float)>();

        foreach (Joint j in joints)
        {
            Vector3 pos = world[j.Node].Translation + rootOffset, tail = j.Current;
            float Inside(Func<Vector3, Vector3> nearest, float full)
            {
                float worst = 0;
                for (int s = 1; s <= SegmentSamples; s++)
                {
                    Vector3 q = Vector3.Lerp(pos, tail, s / (float)SegmentSamples);
                    worst = MathF.Max(worst, full - Vector3.Distance(q, nearest(q)));
                }
                return worst;
            }
            keepLocal.Clear();
            foreach ((int capsule, float kept, float full) in j.Body)
            {
                float worst = Inside(p => NearestOnBody(capsule, p), full);
                if (worst > full * CapsuleInsetFraction) continue;
                keepLocal.Add((capsule, MathF.Min(kept, full - MathF.Max(0, worst)), full));
            }
            j.Body = [.. keepLocal];
            pairs += j.Body.Length;
            keepGlobal.Clear();
            foreach ((int collider, float kept, float full) in j.KeptColliders)
            {
                float worst = Inside(p => Nearest(colliders[collider], p), full);
                if (worst > full * CapsuleInsetFraction) continue;
                keepGlobal.Add((collider, MathF.Min(kept, full - MathF.Max(0, worst)), full));
            }
            j.KeptColliders = [.. keepGlobal];
        }
        GuardPairCount = pairs;
    }

    void UpdateBodyCapsules(Vector3 rootOffset) => UpdateBodyCapsules(world, rootOffset);
    void UpdateBodyCapsules(Matrix4x4[] matrices, Vector3 rootOffset)
    {
        for (int i = 0; i < bodyCapsules.Length; i++)
        {
            Matrix4x4 m = matrices[bodyCapsules[i].Node];
            bodyA[i] = Vector3.Transform(bodyCapsules[i].LocalA, m) + rootOffset;
            bodyB[i] = Vector3.Transform(bodyCapsules[i].LocalB, m) + rootOffset;
        }
    }
    /// <summary>
    /// Closest point to p on capsule c's axis segment; a capsule whose two ends coincide returns
    /// that single point.
    /// </summary>
    Vector3 NearestOnBody(int c, Vector3 p)
    {
        Vector3 a = bodyA[c], ab = bodyB[c] - a;
        float len = ab.LengthSquared();
        return len < 1e-10f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len, 0, 1);
    }

    /// <summary>
    /// Pushes the tail out of the joint's kept body capsules, making up to two passes while pushes
    /// keep happening. Each capsule first corrects the tail, then corrects interior points of the
    /// head-to-tail segment, restoring bone length after every push.
    /// </summary>
    void CollideBody(Joint j, Vector3 pos, Vector3 axis, ref Vector3 next)
    {
        var shapes = j.Body;
        if (shapes.Length == 0) return;
        for (int iter = 0; iter < 2; iter++)
        {
            bool any = false;
            foreach ((int c, float kept, _) in shapes)
            {
                // A capsule farther from the head than bone length plus kept radius cannot be
                // reached by the tail, so it is skipped.
                if ((pos - NearestOnBody(c, pos)).LengthSquared() > (j.Length + kept) * (j.Length + kept)) continue;
                Vector3 target = NearestOnBody(c, next), d = next - target;
                if (d.LengthSquared() < kept * kept)
                {
                    next = target + SafeNormalize(d, axis) * kept;
                    next = pos + SafeNormalize(next - pos, axis) * j.Length;
                    any = true;
                }
                // Samples at 1/4, 1/2 and 3/4 catch the bone crossing a capsule while both of its
                // ends are outside.
                for (int s = 1; s < SegmentSamples; s++)
                {
                    float fraction = s / (float)SegmentSamples;
                    Vector3 p = Vector3.Lerp(pos, next, fraction), n = p - NearestOnBody(c, p);
                    float d2 = n.LengthSquared(); if (d2 >= kept * kept) continue;
                    float d1 = MathF.Sqrt(d2);
                    Vector3 stepBack = SafeNormalize(n, axis) * (kept - d1);
                    // Moving the tail by d moves a point at fraction f by f·d, so the push is
                    // divided by f: a 0.01 overlap at f = 0.25 moves the tail 0.04 before length
                    // is restored.
                    next = pos + SafeNormalize(next + stepBack / fraction - pos, axis) * j.Length;
                    any = true;
                }
            }
            if (!any) break;
        }
    }

    /// <summary>
    /// Colliders with an out-of-range node are dropped, so each group keeps indices only into
    /// colliders actually added.
    /// </summary>
    void BuildFromFile(Matrix4x4[] rest, int[] depth)
    {
        var colliderGroups = new List<int[]>();
        foreach (VrmColliderGroup group in model.ColliderGroups)
        {
            var refs = new List<int>();
            foreach (VrmCollider c in group.Colliders)
            {
                if ((uint)c.Node >= (uint)model.Nodes.Count) continue;
                refs.Add(colliders.Count);
                colliders.Add(new RuntimeCollider { Node = c.Node, Offset = c.Offset, Radius = c.Radius, IsCapsule = c.IsCapsule, Tail = c.Tail });
            }
            colliderGroups.Add([.. refs]);
        }
        var springed = new HashSet<int>();
        foreach (VrmSpring spring in model.Springs)
        {
            var couldHit = new List<int>();
            foreach (int group in spring.ColliderGroups)
            {
                // Out-of-range group indices are ignored; a collider listed in several of the
                // spring's groups appears more than once in candidates.
                if (group >= 0 && group < colliderGroups.Count) couldHit.AddRange(colliderGroups[group]);
            }
            int[] candidates = couldHit.ToArray();
            // Tree-rooted springs simulate whole subtrees; with hubsStay false a branching node is
            // simulated too, pointing at its first child.
            if (spring.TreeRoots)
            {
                foreach (VrmSpringJoint j in spring.Joints)
                    AddTree(j.Node, spring.Settings, candidates, rest, depth, springed, hubsStay: false);
            }
            else
            {
                // Each listed joint points at the next one, so the last listed node serves only as
                // a tail.
                for (int i = 0; i + 1 < spring.Joints.Count; i++)
                {
                    int node = spring.Joints[i].Node, next = spring.Joints[i + 1].Node;
                    if ((uint)node >= (uint)model.Nodes.Count || (uint)next >= (uint)model.Nodes.Count) continue;
                    // A node already simulated by an earlier spring keeps that spring's settings
                    // and colliders.
                    if (springed.Add(node)) AddJoint(node, rest[next].Translation, spring.Joints[i].Settings, candidates, rest, depth);
                }
            }
        }
    }

    /// <summary>
    /// Candidate roots are non-humanoid children of humanoid bones that pass the name filter, have
    /// a skin joint below them and have at least one non-humanoid descendant. Each root becomes a
    /// tree with every fallback body collider as a candidate.
    /// </summary>
    void BuildGenerated(Matrix4x4[] rest, int[] depth)
    {
        // This set holds the humanoid bone nodes; boneUsed holds every node listed as a skin
        // joint.
        var skinned = new HashSet<int>(model.HumanBones.Values);
        var boneUsed = new HashSet<int>();
        foreach (VrmSkin skin in model.Skins) boneUsed.UnionWith(skin.Joints);
        float scale = BodyScale(rest);
        AddBodyColliders(rest, scale);
        int[] all = new int[colliders.Count];
        for (int i = 0; i < all.Length; i++) all[i] = i;
        // Generation starts at the non-humanoid children of humanoid bones.
        var springed = new HashSet<int>();
        foreach (int h in model.HumanBones.Values) foreach (int child in model.Nodes[h].Children)
        {
            if (skinned.Contains(child) || (uint)child >= (uint)model.Nodes.Count) continue;
            string name = model.Nodes[child].Name;
            if (Ignored.IsMatch(name) || !HasSkinnedDescendant(child, boneUsed, skinned)) continue;
            // A single bare node would only become a leaf joint with a synthesized tail, so it is
            // skipped.
            if (SubtreeSize(child, skinned) < 2) continue;
            VrmSpringSettings settings = Stiff.IsMatch(name)
                // Jewellery and similar accessories stay stiff.
                ? new(3f, 0f, -Vector3.UnitY, .6f, .015f * scale)
                : new(1f, .06f, -Vector3.UnitY, .4f, .02f * scale);
            // hubsStay true leaves branching nodes unsimulated while their children still form
            // chains; stopAt keeps the walk out of humanoid bones, and leaf tails are 7 % of body
            // scale.
            AddTree(child, settings, all, rest, depth, springed, hubsStay: true, leafLength: .07f * scale, stopAt: skinned);
        }
    }

    /// <summary>
    /// Depth-first walk that adds a joint for each unseen node with a parent. A node with one
    /// eligible child points at it, a leaf gets a synthesized tail, and a hub gets a joint only
    /// when hubsStay is false. Children are visited even when the node was already seen.
    /// </summary>
    void AddTree(int node, VrmSpringSettings settings, int[] candidates, Matrix4x4[] rest,
        int[] depth, HashSet<int> seen, bool hubsStay, float leafLength = 0.07f,
        HashSet<int>? stopAt = null)
    {
        if ((uint)node >= (uint)model.Nodes.Count) return;
        List<int> children = model.Nodes[node].Children;
        int childCount = 0, onlyChild = -1;
        foreach (int ch in children) if (stopAt == null || !stopAt.Contains(ch)) { if (onlyChild < 0) onlyChild = ch; childCount++; }
        if (seen.Add(node) && model.Nodes[node].Parent >= 0)
        {
            if (childCount == 0)
            {
                Vector3 head = rest[node].Translation;
                Vector3 outward = head - rest[model.Nodes[node].Parent].Translation;
                // A leaf gets a tail continuing its parent-to-node direction.
                if (outward.LengthSquared() > 1e-10f) AddJoint(node,
                    head + Vector3.Normalize(outward) * leafLength, settings, candidates, rest, depth);
            }
            else if (childCount == 1 || !hubsStay) AddJoint(node, rest[onlyChild].Translation, settings, candidates, rest, depth);
        }
        foreach (int ch in children) if (stopAt == null || !stopAt.Contains(ch)) AddTree(ch, settings, candidates, rest, depth, seen, hubsStay, leafLength, stopAt);
    }

    /// <summary>
    /// Adds nothing when the node has no parent, the joint cap is reached or the tail coincides
    /// with the head. Otherwise it also sorts the candidates into colliders used unguarded and
    /// colliders kept, with a radius, for the guard.
    /// </summary>
    void AddJoint(int node, Vector3 restTailWorld, VrmSpringSettings settings, int[] candidates, Matrix4x4[] rest, int[] depth)
    {
        int parent = model.Nodes[node].Parent;
        // Beyond MaxJoints further joints are dropped silently, so later springs or subtrees may
        // go unsimulated.
        if (parent < 0 || joints.Count >= MaxJoints) return;
        Vector3 head = rest[node].Translation;
        float lenFromFile = Vector3.Distance(restTailWorld, head);
        if (lenFromFile < 1e-5f) return;
        Matrix4x4.Invert(rest[node], out Matrix4x4 inv);
        // The tail in the node's own rest frame; only its direction survives the normalization
        // below.
        Vector3 axis = Vector3.Transform(restTailWorld, inv);
        if (axis.LengthSquared() < 1e-12f) return;
        var collides = new List<int>(candidates.Length);
        var keep = new List<(int, float, float)>(candidates.Length);
        foreach (int k in candidates)
        {
            // End points are set from the rest pose here; Step overwrites them before they are
            // used again.
            UpdateCollider(colliders[k], rest, Vector3.Zero);
            float full = colliders[k].Radius + settings.HitRadius;
            // Collide only when both ends of the rest segment start outside the collider.
            if (DistanceSquared(colliders[k], head) > full * full && DistanceSquared(colliders[k], restTailWorld) > full * full)
                collides.Add(k);
            // Penetration uses whichever end is closer; a negative value means both ends are
            // clear.
            float penetration = full - MathF.Sqrt(MathF.Min(
                DistanceSquared(colliders[k], head),
                DistanceSquared(colliders[k], restTailWorld)));
            // The guard keeps colliders the rest segment enters by less than half the radius.
            if (penetration < full * CapsuleInsetFraction) keep.Add((k, full - MathF.Max(0f, penetration), full));
        }
        // Example: collider radius 0.03 plus HitRadius 0.02 gives full 0.05. A head 0.04 from the
        // collider is 0.01 deep, so the collider is kept with radius 0.04 but left out of
        // Colliders.
        joints.Add(new Joint
        {
            Node = node, Parent = parent, BoneAxis = Vector3.Normalize(axis), Length = lenFromFile,
            Settings = settings,
            Colliders = collides.ToArray(),
            Depth = depth[node],
            KeptColliders = [.. keep],
        });
    }

    /// <summary>
    /// As called from BuildGenerated, skinned is the skin-joint set and human the humanoid bones.
    /// </summary>
    bool HasSkinnedDescendant(int node, HashSet<int> skinned, HashSet<int> human)
    {
        if (skinned.Contains(node)) return true;
        foreach (int child in model.Nodes[node].Children) if (!human.Contains(child) && HasSkinnedDescendant(child, skinned, human)) return true;
        return false;
    }
    /// <summary>Head-to-left-foot height divided by 1.45, or 1 when the
    /// bones are missing.</summary>
    float BodyScale(Matrix4x4[] rest)
    {
        // Example: head at Y 1.55 and left foot at Y 0.10 measure 1.45, giving scale 1; heights of
        // 0.1 or less fall back to 1.
        if (model.HumanBones.TryGetValue("head", out int head) && model.HumanBones.TryGetValue("leftFoot", out int foot))
        {
            float measured = rest[head].Translation.Y - rest[foot].Translation.Y;
            if (measured > .1f) return measured / 1.45f;
        }
        return 1f;
    }

    /// <summary>
    /// Counts the node plus every descendant reached without passing through a humanoid bone.
    /// </summary>
    int SubtreeSize(int node, HashSet<int> human)
    {
        int size = 1;
        foreach (int child in model.Nodes[node].Children) if (!human.Contains(child)) size += SubtreeSize(child, human);
        return size;
    }
    /// <summary>Fallback body colliders for generated chains. Offsets are
    /// rest-local and radii scaled once at load.</summary>
    void AddBodyColliders(Matrix4x4[] rest, float scale)
    {
        // Skips any sphere or capsule whose bones are missing. Sphere offsets and radii are
        // divided by scale here and multiplied back inside AddSphere, so they end up as fractions
        // of the torso length; capsule radii are used as returned.
        float torso = WorldVrmBodyShape.TorsoLength(model, rest);
        AddSphere("head", new Vector3(0f, torso * .2f, 0f) / scale, RadiusOf("head") / scale);
        AddCapsule("neck", "head", RadiusOf("neck"));
        AddSphere(model.HumanBones.ContainsKey("upperChest") ? "upperChest" : "chest",
            new Vector3(0f, torso * .11f, 0f) / scale, RadiusOf("chest") / scale);
        AddSphere("spine", Vector3.Zero, RadiusOf("spine") / scale);
        AddSphere("hips", Vector3.Zero, RadiusOf("hips") / scale);
        foreach (string prefix in new[] { "left", "right" })
        {
            AddCapsule(prefix + "UpperLeg", prefix + "LowerLeg", RadiusOf("thigh", prefix + "UpperLeg", prefix + "LowerLeg"));
            AddCapsule(prefix + "LowerLeg", prefix + "Foot", RadiusOf("shin", prefix + "LowerLeg", prefix + "Foot"));
            AddCapsule(prefix + "UpperArm", prefix + "LowerArm", RadiusOf("upperArm", prefix + "UpperArm", prefix + "LowerArm"));
            AddCapsule(prefix + "LowerArm", prefix + "Hand", RadiusOf("forearm", prefix + "LowerArm", prefix + "Hand"));
        }

        float HorizontalDistance(string from, string to)
        {
            if (!model.HumanBones.TryGetValue(from, out int a) || !model.HumanBones.TryGetValue(to, out int b)) return 0f;
            return Vector3.Distance(rest[a].Translation, rest[b].Translation);
        }
        void AddSphere(string bone, Vector3 offset, float radius)
        {
            if (!model.HumanBones.TryGetValue(bone, out int node)) return;
            // Stored in the bone's own rest-local frame.
            Matrix4x4.Decompose(rest[node], out _, out Quaternion r, out _);
            // The inverse rest rotation undoes the node's rotation, so UpdateCollider's transform
            // restores the offset's world direction.
            colliders.Add(new RuntimeCollider { Node = node, Offset = Vector3.Transform(offset * scale, Quaternion.Inverse(r)), Radius = radius * scale });
        }
        void AddCapsule(string from, string to, float radius)
        {
            if (!model.HumanBones.TryGetValue(from, out int node) || !model.HumanBones.TryGetValue(to, out int tailNode)) return;
            Matrix4x4.Invert(rest[node], out Matrix4x4 inv);
            // The tail node's rest position in the head node's rest frame, so the capsule moves
            // with the head bone.
            colliders.Add(new RuntimeCollider { Node = node, Offset = Vector3.Zero, Radius = radius, IsCapsule = true, Tail = Vector3.Transform(rest[tailNode].Translation, inv) });
        }
        float RadiusOf(string kind, string from = "", string to = "") =>
            WorldVrmBodyShape.FallbackRadius(kind, from.Length > 0 ? HorizontalDistance(from, to) : 0f, torso);
    }

    /// <summary>
    /// rootOffset is added to every simulated position, so tails and colliders live in world space
    /// shifted by it. The first call only seeds and warms up; later calls advance whole fixed steps
    /// and then reapply the tails.
    /// </summary>
    public void Update(float deltaSeconds, Vector3 rootOffset)
    {
        if (joints.Count == 0) return;
        // Apply overwrites localRotations for simulated nodes, so this read yields the animation's
        // output only if the animation rewrote them this frame.
        foreach (Joint joint in joints) joint.AnimatedLocal = localRotations[joint.Node];
        if (!initialized)
        {
            // Seed every tail along its posed bone axis, then settle with a
            // fixed warm-up before the first visible frame.
            initialized = true;
            foreach (Joint joint in joints)
            {
                Vector3 p = world[joint.Node].Translation + rootOffset;
                // Each tail starts along the posed bone axis with zero velocity, since Previous
                // equals Current.
                joint.Current = joint.Previous = p + Vector3.Transform(joint.BoneAxis, RotationOf(world[joint.Node])) * joint.Length;
            }
            // The guard is off during the warm-up.
            bool guardsWereOn = BodyGuard; BodyGuard = false;
            for (int warm = 0; warm < WarmSteps; warm++) Step(FixedStep, rootOffset);
            BodyGuard = guardsWereOn;
            // Settled overlaps are shrunk into or dropped from the guard, so enabling it does not
            // shove chains out of resting contact.
            AllowStandingOverlap(rootOffset);
            // The first frame shows the pose written by the last warm-up step, and no time is
            // accumulated.
            return;
        }
        // Example: at 30 fps a 0.0333 s delta runs two steps; at 144 fps a step runs about every
        // second or third frame, with the remainder carried. Negative deltas add nothing, and one
        // frame adds at most 0.5 s before the four-step cap.
        accumulator = Math.Min(accumulator + Math.Clamp(deltaSeconds, 0f, .5f), MaxStepsPerFrame * FixedStep);
        // The follow edits AnimatedLocal before stepping, so both Step and ApplyCurrent see the
        // tilted rotations.
        if (SkirtFollow) ApplySkirtFollow();
        while (accumulator >= FixedStep)
        {
            accumulator -= FixedStep;
            Step(FixedStep, rootOffset);
        }
        // Runs even when no step ran, so the fresh animation is always overwritten with the
        // current tails.
        ApplyCurrent(rootOffset);
    }

    /// <summary>
    /// Moves colliders and body capsules to the current pose first. It then walks nodes in depth
    /// order, integrating each tail, constraining it to bone length, pulling it toward grabs and
    /// pushing it out of colliders. Each joint's rotation and world matrix are written before its
    /// children read them.
    /// </summary>
    private void Step(float dt, Vector3 rootOffset)
    {
        foreach (RuntimeCollider col in colliders) UpdateCollider(col, world, rootOffset);
        bool guard = BodyGuard && bodyCapsules.Length > 0;
        if (guard) UpdateBodyCapsules(rootOffset);

        foreach ((int node, Joint? joint) in order)
        {
            // Nodes without a joint only follow their parent's world matrix.
            if (joint is not { } j) { VrmNode n = model.Nodes[node]; world[node] = Local(n, localRotations[node]) * world[n.Parent]; continue; }
            VrmNode node2 = model.Nodes[j.Node];
            Matrix4x4 parentWorld = world[j.Parent];
            // Rotations with scale stripped; boneRot is the bone's animated world orientation
            // under the already-updated parent.
            Quaternion parentRot = RotationOf(parentWorld), boneRot = parentRot * j.AnimatedLocal;
            Matrix4x4 animLocal = Local(node2, j.AnimatedLocal), animWorld = animLocal * parentWorld;
            // The head follows the animated pose; ax serves both as the stiffness pull and as the
            // fallback direction when a vector collapses.
            Vector3 pos = animWorld.Translation + rootOffset, ax = Vector3.Transform(j.BoneAxis, boneRot);
            VrmSpringSettings fr = j.Settings;
            // Verlet step: inertia damped by drag, plus the stiffness pull along ax and gravity,
            // each of those two scaled by dt.
            Vector3 next = j.Current
                + (j.Current - j.Previous) * (1 - fr.DragForce)
                + ax * (fr.Stiffness * dt)
                + fr.GravityDir * (fr.GravityPower * dt);
            // Restores bone length; a tail that collapsed onto the head is placed along ax.
            next = pos + SafeNormalize(next - pos, ax) * j.Length;
            // Lerps between the simulated tail and the tail pointing at the grab target, then
            // restores length; a weight of 1 points the bone straight at the target.
            if (j.GrabWeight > 0)
                next = pos + SafeNormalize(
                    Vector3.Lerp(next, pos + SafeNormalize(j.GrabTarget + rootOffset - pos, ax) * j.Length, j.GrabWeight) - pos, ax) * j.Length;
            if (!guard)
            {
                // Unguarded: only colliders that both rest ends started outside of, at full
                // radius.
                foreach (int k in j.Colliders)
                {
                    RuntimeCollider col = colliders[k];
                    Vector3 q = Nearest(col, next);
                    float gap = col.Radius + fr.HitRadius;
                    Vector3 away = next - q;
                    if (away.LengthSquared() >= gap * gap) continue;
                    // Project back to the radius along the near-surface direction,
                    // then satisfy length again.
                    next = q + SafeNormalize(away, ax) * gap;
                    next = pos + SafeNormalize(next - pos, ax) * j.Length;
                }
            }
            else
            {
                // Guarded: kept colliders at their possibly reduced radius, then the body
                // capsules.
                foreach ((int capsule, float keep, _) in j.KeptColliders)
                {
                    Vector3 q = Nearest(colliders[capsule], next);
                    Vector3 away = next - q;
                    if (away.LengthSquared() < keep * keep)
                    {
                        next = q + SafeNormalize(away, ax) * keep;
                        next = pos + SafeNormalize(next - pos, ax) * j.Length;
                    }
                }
                CollideBody(j, pos, ax, ref next);
            }

            j.Previous = j.Current; j.Current = next;
            Apply(j, node2, parentWorld, parentRot, boneRot, pos);
        }
    }

    /// <summary>Re-applies the current tails to the freshly animated pose
    /// without advancing the simulation.</summary>
    private void ApplyCurrent(Vector3 rootOffset)
    {
        // Tails keep their last simulated positions; only rotations and world matrices are rebuilt
        // under the new animated pose.
        foreach ((int node, Joint? joint) in order)
        {
            if (joint is not { } j) { VrmNode n = model.Nodes[node]; world[node] = Local(n, localRotations[node]) * world[n.Parent]; continue; }
            VrmNode node2 = model.Nodes[j.Node];
            Matrix4x4 parentWorld = world[j.Parent];
            Quaternion parentRot = RotationOf(parentWorld), boneRot = parentRot * j.AnimatedLocal;
            Vector3 pos = (Local(node2, j.AnimatedLocal) * parentWorld).Translation + rootOffset;
            Apply(j, node2, parentWorld, parentRot, boneRot, pos);
        }
    }

    /// <summary>Rotates the joint so its bone points at its current tail and
    /// writes the local rotation and world matrix back.</summary>
    private void Apply(Joint j, VrmNode node, Matrix4x4 parentWorld, Quaternion parentRot, Quaternion restRot, Vector3 pos)
    {
        // Finds the world rotation that turns the animated bone axis onto the head-to-tail
        // direction and prepends it to the animated rotation, then removes the parent rotation to
        // get the local one. Translation and scale come from the node, so only rotation changes.
        // Both callers pass the animated bone rotation as restRot.
        Vector3 restAxis = Vector3.Transform(j.BoneAxis, restRot);
        Vector3 tailDir = SafeNormalize(j.Current - pos, restAxis);
        Quaternion w = FromTo(restAxis, tailDir) * restRot;
        Quaternion next = Quaternion.Normalize(Quaternion.Inverse(parentRot) * w);
        localRotations[j.Node] = next;
        world[j.Node] = Local(node, next) * parentWorld;
    }

    /// <summary>
    /// Example: A (0,0,0), B (0,2,0) and p (1,3,0) give t = 6/4, clamped to 1, so the point is
    /// (0,2,0).
    /// </summary>
    static Vector3 Nearest(RuntimeCollider c, Vector3 p)
    {
        if (!c.IsCapsule) return c.A;
        Vector3 d = c.B - c.A;
        float len = d.LengthSquared();
        if (len < 1e-10f) return c.A;
        float t = Math.Clamp(Vector3.Dot(p - c.A, d) / len, 0f, 1f);
        return c.A + d * t;
    }
    static float DistanceSquared(RuntimeCollider c, Vector3 p) => Vector3.DistanceSquared(Nearest(c, p), p);

    /// <summary>
    /// A sphere's B is set equal to A, so capsule-distance code also works on it.
    /// </summary>
    void UpdateCollider(RuntimeCollider c, Matrix4x4[] matrices, Vector3 rootOffset)
    {
        Matrix4x4 m = matrices[c.Node];
        c.A = Vector3.Transform(c.Offset, m) + rootOffset;
        c.B = c.IsCapsule ? Vector3.Transform(c.Tail, m) + rootOffset : c.A;
    }

    static Matrix4x4 Local(VrmNode node, Quaternion rotation) => Matrix4x4.CreateScale(node.Scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(node.Translation);
    /// <summary>
    /// Normalizing the three basis rows first keeps node scale from distorting the quaternion.
    /// </summary>
    internal static Quaternion RotationOf(Matrix4x4 m)
    {
        Vector3 x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13)), y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23)), z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
    }
    static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    {
        // The negated test sends NaN lengths to the fallback as well as near-zero ones.
        float len2 = v.LengthSquared(); if (!(len2 > 1e-12f)) return fallback;
        return v / MathF.Sqrt(len2);
    }

    /// <summary>
    /// Shortest rotation from unit vector from onto unit vector to; atan2(sin, cos) keeps the angle
    /// precise near 0 and π.
    /// </summary>
    internal static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        float cos = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
        Vector3 cross = Vector3.Cross(from, to);
        float sin = cross.Length();
        if (sin < 1e-7f)
        {
            if (cos > 0f) return Quaternion.Identity;
            // Opposite directions: half turn about any perpendicular axis.
            Vector3 helper = MathF.Abs(from.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            // Example: from (1,0,0) has |X| ≥ 0.9, so UnitY is the helper and the half turn is
            // about (0,0,1).
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, helper)), MathF.PI);
        }
        return Quaternion.CreateFromAxisAngle(cross / sin, MathF.Atan2(sin, cos));
    }

    /// <summary>
    /// Records each root joint hanging from the hips or spine, with how much it follows each thigh
    /// and its horizontal outward direction. Without hips and both upper and lower legs, no roots
    /// are recorded and the follow does nothing.
    /// </summary>
    private void BuildSkirtFollow(Matrix4x4[] rest)
    {
        Dictionary<string, int> bones = model.HumanBones;
        if (!bones.TryGetValue("hips", out followHips) || !bones.TryGetValue("leftUpperLeg", out followLeft)
            || !bones.TryGetValue("rightUpperLeg", out followRight) || !bones.TryGetValue("leftLowerLeg", out int leftKnee)
            || !bones.TryGetValue("rightLowerLeg", out int rightKnee)) return;
        followHipsRest = RotationOf(rest[followHips]);
        followLeftRest = RotationOf(rest[followLeft]);
        followRightRest = RotationOf(rest[followRight]);
        followLeftDir = SafeNormalize(rest[leftKnee].Translation - rest[followLeft].Translation, -Vector3.UnitY);
        followRightDir = SafeNormalize(rest[rightKnee].Translation - rest[followRight].Translation, -Vector3.UnitY);
        // A missing spine leaves 0, which the check below excludes, as it would a real spine at
        // node 0.
        bones.TryGetValue("spine", out int spine);
        var human = new HashSet<int>(bones.Values);
        Vector3 center = (rest[followLeft].Translation + rest[followRight].Translation) / 2f;
        Vector3 side = rest[followLeft].Translation - rest[followRight].Translation;
        side.Y = 0f;
        side = SafeNormalize(side, Vector3.UnitX);
        foreach (Joint joint in joints)
        {
            if (joint.ParentJoint != null) continue;
            // Only chains whose nearest humanoid ancestor is the hips or spine.
            int anchor = -1;
            for (int n = model.Nodes[joint.Node].Parent; n >= 0; n = model.Nodes[n].Parent)
            {
                if (human.Contains(n)) { anchor = n; break; }
            }
            if (anchor != followHips && !(spine > 0 && anchor == spine)) continue;
            Vector3 tail = rest[joint.Node].Translation + Vector3.Transform(joint.BoneAxis * joint.Length, RotationOf(rest[joint.Node]));
            // Only joints whose rest tail is at or below the head count, so upward accessories are
            // left out.
            if (tail.Y > rest[joint.Node].Translation.Y) continue;
            Vector3 outward = tail - center;
            outward.Y = 0f;
            if (outward.LengthSquared() < 1e-8f) continue;
            outward = Vector3.Normalize(outward);
            // side points from the right thigh to the left. A root straight to the left has dot 1
            // and weight 1, clamped from 1.25; one at the front or back gets 0.5 per side. One
            // with dot −0.5 gets 0.125 left and 0.875 right.
            float leftWeight = Math.Clamp(0.5f + Vector3.Dot(outward, side) * 0.75f, 0f, 1f);
            skirtRoots.Add((joint, leftWeight, 1f - leftWeight, outward));
        }
    }

    /// <summary>
    /// Measures each thigh's rotation relative to the hips, finds the horizontal way it swung, and
    /// tilts skirt roots facing that way by a share of that rotation. The tilt is limited to
    /// MaxFollowDegrees, expressed in world space through the hips, and folded into AnimatedLocal.
    /// </summary>
    private void ApplySkirtFollow()
    {
        if (skirtRoots.Count == 0) return;
        // Hips rotation relative to rest; toHips removes it so that thigh motion is measured in
        // the hips' frame.
        Quaternion hips = RotationOf(world[followHips]) * Quaternion.Inverse(followHipsRest);
        Quaternion toHips = Quaternion.Inverse(hips);
        Quaternion left = toHips * RotationOf(world[followLeft]) * Quaternion.Inverse(followLeftRest);
        Quaternion right = toHips * RotationOf(world[followRight]) * Quaternion.Inverse(followRightRest);
        Vector3 leftSwing = Swing(left, followLeftDir);
        Vector3 rightSwing = Swing(right, followRightDir);
        float maxAngle = MaxFollowDegrees * MathF.PI / 180f;
        foreach ((Joint joint, float leftWeight, float rightWeight, Vector3 outward) in skirtRoots)
        {
            // Roots facing away from the swing get 0 from Smooth. Example: left weight 1 and dot
            // 0.5 give 1 × 0.5 × 0.6 = 0.3 of the left thigh's rotation.
            float l = leftWeight * Smooth(Vector3.Dot(outward, leftSwing)) * FollowRatio;
            float r = rightWeight * Smooth(Vector3.Dot(outward, rightSwing)) * FollowRatio;
            if (l <= 0f && r <= 0f) continue;
            Quaternion follow = Quaternion.Normalize(Quaternion.Slerp(Quaternion.Identity, left, l) * Quaternion.Slerp(Quaternion.Identity, right, r));
            follow = LimitAngle(follow, maxAngle);
            Quaternion worldFollow = hips * follow * toHips;
            Quaternion parentRot = RotationOf(world[joint.Parent]);
            // Conjugating by the parent rotation makes the bone's new world rotation equal
            // worldFollow times its animated world rotation.
            joint.AnimatedLocal = Quaternion.Normalize(Quaternion.Inverse(parentRot) * worldFollow * parentRot * joint.AnimatedLocal);
        }
    }

    /// <summary>Horizontal direction the thigh has swung toward, or zero.</summary>
    private static Vector3 Swing(Quaternion rotation, Vector3 thigh)
    {
        // A pure twist about the thigh moves its direction nowhere, so it yields zero.
        Vector3 moved = Vector3.Transform(thigh, rotation) - thigh;
        moved.Y = 0f;
        if (!(moved.LengthSquared() > 1e-8f)) return Vector3.Zero;
        return Vector3.Normalize(moved);
    }

    private static float Smooth(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // Smoothstep: 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with zero slope at both ends.
        return x * x * (3f - 2f * x);
    }

    private static Quaternion LimitAngle(Quaternion q, float max)
    {
        // Flipping the sign picks the shorter of the two equivalent rotations before its angle is
        // measured.
        if (q.W < 0f) q = Quaternion.Negate(q);
        float angle = 2f * MathF.Acos(Math.Clamp(q.W, -1f, 1f));
        if (angle <= max || angle < 1e-6f) return q;
        // Example: a 30° rotation with a 20° limit is slerped 2/3 of the way, leaving 20° about
        // the same axis.
        return Quaternion.Slerp(Quaternion.Identity, q, max / angle);
    }
}
