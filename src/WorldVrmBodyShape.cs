/*
 * Builds collision capsules for a VRM model's human bones from its rest pose. The constructor
 * first gathers rest-pose vertex positions for each human bone node. It then adds one capsule per
 * torso, head and limb segment. Each capsule's inner and outer radii come from percentiles of the
 * vertices' distances to the bone axis, or from FallbackRadius when fewer than 30 distances are
 * measured. For caches the result per model instance, so every caller shares one built shape, and
 * TorsoLength supplies the scale that the fallback radii and the head's length depend on. GroupOf
 * and the Lower, Upper and Head bits sort capsules and drawn nodes into body bands.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>
/// VRM モデルの身体カプセル。レスト姿勢のメッシュ頂点から骨ごとの半径を見積もり、
/// 頂点が足りない骨には既定の太さを使う。
/// </summary>
internal sealed class WorldVrmBodyShape
{
    /// <summary>
    /// One capsule between two points in the space of Node; Radius comes from the inner percentile
    /// and OuterRadius from the outer one, never below Radius.
    /// </summary>
    internal sealed class Capsule
    {
        public required string Name;
        public required int Node;
        /// <summary>ノードのローカル空間での両端。</summary>
        public required Vector3 LocalA, LocalB;
        public required float Radius, OuterRadius;
        /// <summary>
        /// Groups and VertexGroups are bit sets of Lower, Upper and Head, chosen per capsule kind
        /// in Add.
        /// </summary>
        public required int Groups, VertexGroups;
        /// <summary>
        /// Fitted is set when at least 30 radii were measured; Samples holds how many radii were
        /// measured, even when the fallback radius was used instead.
        /// </summary>
        public required bool Fitted;
        public required int Samples;
    }

    /// <summary>
    /// Keyed weakly by the model instance, so an entry lives only as long as its model; rest and
    /// springNodes from the first call for a model decide the cached shape, and later calls with
    /// other arguments get that same shape.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldVrmModel, WorldVrmBodyShape> cache = new();

    /// <summary>モデル毎に一度だけ作る（モデルは再ロードで作り直される）。</summary>
    public static WorldVrmBodyShape For(WorldVrmModel model, Matrix4x4[] rest, ICollection<int> springNodes)
    {
        // The lock makes the lookup and the build one step, so two threads asking for the same
        // model build it only once.
        lock (cacheLock)
        {
            if (cache.TryGetValue(model, out var hit)) return hit;
            var built = new WorldVrmBodyShape(model, rest, springNodes);
            cache.AddOrUpdate(model, built);
            return built;
        }
    }
    private static readonly object cacheLock = new();

    private readonly List<Capsule> capsules;
    public IReadOnlyList<Capsule> Capsules => capsules;

    /// <summary>
    /// Spring nodes whose names match this stay in the body samples instead of being treated as
    /// swinging parts.
    /// </summary>
    internal static readonly Regex SoftBody = new("breast|butt|bust|oppai|mune|chichi|hip",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Bit flags combined in Capsule.Groups and VertexGroups and returned by GroupOf.
    /// </summary>
    public const int Lower = 1, Upper = 2, Head = 4;
    /// <summary>内側・外側の半径に使う分位点。</summary>
    public const float InnerPercentile = 0.35f, OuterPercentile = 0.75f;

    private WorldVrmBodyShape(WorldVrmModel model, Matrix4x4[] rest, ICollection<int> springNodes)
    {
        var bones = model.HumanBones;
        capsules = [];
        float torso = TorsoLength(model, rest);

        // 揺れ物（髪・スカートなど）に乗る頂点は外す。胸・尻の揺れ骨は体の一部として残す。
        var springOrVirtual = new HashSet<int>();
        foreach (var n in springNodes)
            if (n >= 0 && n < model.Nodes.Count && !SoftBody.IsMatch(model.Nodes[n].Name)) springOrVirtual.Add(n);
        var humanSet = new HashSet<int>(bones.Values);
        // Only human bone nodes get a sample list; vertices whose chosen bone is not among them
        // are thrown away.
        var samples = humanSet.ToDictionary(id => id, _ => new List<Vector3>());

        // 同じ頂点配列を二度数えない。
        var seen = new HashSet<(float[], int)>(new PairComparer());
        for (int n = 0; n < model.Nodes.Count; n++)
        {
            var node = model.Nodes[n];
            if (node.Mesh < 0 || node.Mesh >= model.Meshes.Count) continue;
            int skinIndex = node.Skin >= 0 && node.Skin < model.Skins.Count ? node.Skin : -1;
            Matrix4x4[]? palette = null;
            if (skinIndex >= 0)
            {
                var skin = model.Skins[skinIndex];
                // Palette entry j carries a vertex from bind space into the rest pose: the inverse
                // bind matrix first, then the joint's rest world matrix, since System.Numerics
                // applies row vectors left to right; joints outside rest fall back to identity.
                palette = new Matrix4x4[skin.Joints.Count];
                for (int j = 0; j < palette.Length; j++)
                    palette[j] = skin.Joints[j] >= 0 && skin.Joints[j] < rest.Length
                        ? skin.InverseBindMatrices[j] * rest[skin.Joints[j]] : Matrix4x4.Identity;
            }
            foreach (var prim in model.Meshes[node.Mesh].Primitives)
            {
                if (prim.VertexCount == 0) continue;
                // Skinned primitives are keyed by skin index and unskinned ones by -1 - n, which
                // is always negative and differs per node (node 0 gives -1, node 5 gives -6), so
                // the two kinds never collide.
                if (!seen.Add((prim.Positions, skinIndex >= 0 ? skinIndex : -1 - n))) continue;
                if (skinIndex < 0 || prim.Joints == null || prim.Weights == null)
                {   // 単一ノード（スキンなし／ウエイト欠落）の頂点はワールド変換してノードへ。
                    if (!humanSet.Contains(n)) continue;
                    for (int v = 0; v < prim.VertexCount; v++)
                        samples[n].Add(Vector3.Transform(new Vector3(prim.Positions[v*3],prim.Positions[v*3+1],prim.Positions[v*3+2]), rest[n]));
                    continue;
                }
                var joints = model.Skins[skinIndex].Joints;
                for (int v = 0; v < prim.VertexCount; v++)
                {
                    int b = v * 4;
                    // 最大ウエイトの骨へ取る。揺れ物のウエイトが少しでもあれば外す。
                    int bestJoint = -1; float best = 0f, softWeight = 0f;
                    // Each vertex has four joint slots; a slot counts only with positive weight
                    // and a joint index inside the skin's joint list.
                    for (int k = 0; k < 4; k++)
                    {
                        int joint = prim.Joints[b + k]; float w = prim.Weights[b + k];
                        if (w <= 0f || joint >= joints.Count) continue;
                        int boneNode = joints[joint];
                        if (springOrVirtual.Contains(boneNode)) softWeight += w;
                        if (w > best) { best = w; bestJoint = boneNode; }
                    }
                    // Weights of 0.97 on an upper arm and 0.03 on a hair spring bone give
                    // softWeight 0.03 > 0.02, so the vertex is skipped even though the arm wins; a
                    // vertex with no usable slot leaves bestJoint at -1 and is skipped too.
                    if (softWeight > 0.02f || bestJoint < 0 || !humanSet.Contains(bestJoint)) continue;
                    // Blends the joint matrices inside the skin's joint list by weight, so the
                    // vertex lands where the rest pose skins it.
                    var m = prim.SkinningAt(v, palette!);
                    var world = new Vector3(prim.Positions[v*3], prim.Positions[v*3+1], prim.Positions[v*3+2]);
                    samples[bestJoint].Add(Vector3.Transform(world, m));
                }
            }
        }

        // Returns the first of the names the model has as a human bone, or null, which makes Add
        // extend from the start bone by extendBy.
        string? Choose(string[] names) => names.FirstOrDefault(bones.ContainsKey);
        // The hips capsule ends at spine, else chest, else neck; with none of them it has zero
        // length and keeps only its torso-based fallback radius.
        Add("腰", "hips", "hips", Choose(["spine", "chest", "neck"]), Lower | Upper);
        if (bones.ContainsKey("spine")) Add("背骨", "spine", "spine", Choose(["chest", "upperChest", "neck"]), Lower | Upper | Head);
        if (bones.ContainsKey("chest")) Add("胸", "chest", "chest", Choose(["upperChest", "neck"]), Upper | Head);
        // upperChest reuses the chest kind, so it gets the chest fallback radius and vertex
        // groups.
        if (bones.ContainsKey("upperChest")) Add("上胸", "chest", "upperChest", Choose(["neck"]), Upper | Head);
        if (bones.ContainsKey("neck")) Add("首", "neck", "neck", "head", Upper | Head);
        // The head has no end bone; its far end is the head joint raised along world Y by 27% of
        // the torso length, e.g. about 0.12 for a torso of 0.45.
        Add("頭", "head", "head", null, Head, extendBy: new(0f, TorsoLength(model, rest) * 0.27f, 0f));
        foreach (var side in new[] { ("left", "左"), ("right", "右") })
        {
            // A missing end bone gives a limb capsule zero length, and since these fallbacks scale
            // with bone length, Add then drops it; shoulders scale with the torso length and are
            // kept.
            Add(side.Item2+"腿", "thigh", side.Item1+"UpperLeg", side.Item1+"LowerLeg", Lower);
            Add(side.Item2+"すね", "shin", side.Item1+"LowerLeg", side.Item1+"Foot", Lower);
            Add(side.Item2+"肩", "shoulder", side.Item1+"Shoulder", side.Item1+"UpperArm", Upper | Head);
            Add(side.Item2+"上腕", "upperArm", side.Item1+"UpperArm", side.Item1+"LowerArm", Upper | Head);
            Add(side.Item2+"前腕", "forearm", side.Item1+"LowerArm", side.Item1+"Hand", Upper | Head);
        }

        void Add(string name, string kind, string from, string? to, int groups, Vector3 extendBy = default)
        {
            // Capsules whose start bone is missing are skipped entirely.
            if (!bones.TryGetValue(from, out int node)) return;
            var a = rest[node].Translation;
            var b = to != null && bones.TryGetValue(to, out int end) ? rest[end].Translation
                  : a + extendBy;
            float length = Vector3.Distance(a, b);
            // Limb fallbacks scale with the bone's own length, while trunk, shoulder, neck and
            // head fallbacks scale with the torso length; an unknown kind gets 10% of the torso.
            float fallback = FallbackRadius(kind, length, torso);
            if (fallback <= 1e-5f) return;

            // t is each sample's projection onto the segment, 0 at a and 1 at b; for a zero-length
            // segment t stays 0 and every sample counts, measured from a.
            var axis = b - a; float ls = axis.LengthSquared();
            var radii = new List<float>();
            foreach (var v in samples[node])
            {
                float t = ls > 1e-10f ? Vector3.Dot(v - a, axis) / ls : 0f;
                if (ls > 1e-10f && (t < 0.1f || t > 0.9f)) continue;     // 端は関節をまたぐため別の骨のもの
                radii.Add(Vector3.Distance(v, a + axis * Math.Clamp(t, 0f, 1f)));
            }
            float inner = fallback, outer = fallback;
            bool fitted = radii.Count >= 30;
            if (fitted)
            {
                // With 100 sorted radii the inner radius is element 35 and the outer element 75; a
                // thigh of length 0.4 has fallback 0.07, so inner is clamped to 0.021..0.14 and
                // outer to 0.021..0.175.
                radii.Sort();
                inner = Math.Clamp(radii[(int)(radii.Count * InnerPercentile)], fallback * 0.3f, fallback * 2f);
                outer = Math.Clamp(radii[(int)(radii.Count * OuterPercentile)], fallback * 0.3f, fallback * 2.5f);
            }
            // Both endpoints go through the inverse of the node's rest matrix, so transforming
            // LocalA and LocalB by that rest matrix gives back a and b.
            Matrix4x4.Invert(rest[node], out var inv);
            // VertexGroups by kind: legs take all three bits, spine and chest take Upper and Head,
            // hips, shoulder and arms take Head only, and neck and head take none.
            capsules.Add(new Capsule {
                Name = name, Node = node, LocalA = Vector3.Transform(a, inv), LocalB = Vector3.Transform(b, inv),
                Radius = inner, OuterRadius = Math.Max(inner, outer), Groups = groups,
                VertexGroups = kind is "thigh" or "shin" ? Lower | Upper | Head
                    : kind is "spine" or "chest" ? Upper | Head
                    : kind is "hips" or "shoulder" or "upperArm" or "forearm" ? Head : 0,
                Fitted = fitted, Samples = radii.Count,
            });
        }
    }

    /// <summary>腰から首（無ければ頭）までの長さ。取れなければ身長から見積もる。</summary>
    public static float TorsoLength(WorldVrmModel model, Matrix4x4[] rest)
    {
        var bones = model.HumanBones;
        // Measures hips to neck, or to head when there is no neck; a distance of 0.05 or less is
        // treated as unusable.
        if (bones.TryGetValue("hips", out int hips) && (bones.TryGetValue("neck", out int n) || bones.TryGetValue("head", out n)))
        {
            float d = Vector3.Distance(rest[hips].Translation, rest[n].Translation);
            if (d > 0.05f) return d;
        }
        if (bones.TryGetValue("head", out int head) && bones.TryGetValue("leftFoot", out int foot))
        {
            // Height from the left foot to the head along world Y: 1.5 − 0.1 = 1.4 gives a torso
            // of 1.4 × 0.31 = 0.434. With neither measurement usable, the length is 0.45.
            float len = rest[head].Translation.Y - rest[foot].Translation.Y;
            if (len > 0.1f) return len * 0.31f;
        }
        return 0.45f;
    }

    /// <summary>メッシュから測れないときの既定の半径。</summary>
    public static float FallbackRadius(string capsule, float boneLength, float torsoLength) => capsule switch
    {
        "thigh" => boneLength * 0.175f, "shin" => boneLength * 0.145f,
        "upperArm" => boneLength * 0.16f, "forearm" => boneLength * 0.15f,
        "shoulder" => torsoLength * 0.11f, "hips" => torsoLength * 0.24f,
        "spine" => torsoLength * 0.22f, "chest" => torsoLength * 0.24f,
        "neck" => torsoLength * 0.10f, "head" => torsoLength * 0.22f,
        _ => torsoLength * 0.10f,
    };

    /// <summary>描画ノードの最も近い祖先のヒューマンボーンで決める帯。
    /// 見つからなければ上半身。</summary>
    public static int GroupOf(WorldVrmModel model, int node, IReadOnlyDictionary<int, string> humanName)
    {
        // The walk starts at the node's parent, not the node itself, and the first ancestor found
        // in humanName decides the band; the loop ends at a node whose Parent is negative.
        for (int n = model.Nodes[node].Parent; n >= 0; n = model.Nodes[n].Parent)
            if (humanName.TryGetValue(n, out string? name))
                return name is "head" or "neck" or "jaw" or "leftEye" or "rightEye" ? Head
                    : name is "hips" or "spine" or "leftUpperLeg" or "leftLowerLeg"
                        or "rightUpperLeg" or "rightLowerLeg" or "leftFoot" or "rightFoot" ? Lower : Upper;
        return Upper;
    }

    /// <summary>
    /// Radii are divided by bodyScale and multiplied by 100 for the cm label with one decimal; each
    /// entry also shows whether mesh samples or the fallback were used, and the sample count.
    /// </summary>
    public string Describe(float bodyScale) => string.Join(" / ", capsules.Select(c =>
        $"{c.Name} {(c.Fitted ? "メッシュ" : "既定")} r={c.Radius / bodyScale * 100f:F1}/{c.OuterRadius / bodyScale * 100f:F1}cm n={c.Samples}"));

    /// <summary>
    /// Equality is array reference plus the int, and RuntimeHelpers.GetHashCode gives the identity
    /// hash, so array elements are never compared.
    /// </summary>
    private sealed class PairComparer : IEqualityComparer<(float[], int)>
    {
        public bool Equals((float[], int) a, (float[], int) b) => ReferenceEquals(a.Item1, b.Item1) && a.Item2 == b.Item2;
        public int GetHashCode((float[], int) v) => HashCode.Combine(RuntimeHelpers.GetHashCode(v.Item1), v.Item2);
    }
}
