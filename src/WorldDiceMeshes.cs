/*
 * Builds render meshes for dice shapes. For each polyhedral shape it takes a set of unit face
 * normals, numbers the faces, and places one plane at distance 1 along each normal. Intersecting
 * those planes gives the face polygons. It then adds bevel planes at every edge and vertex, clips
 * each plane against all the others to get the beveled solid, and fan-triangulates every piece.
 * Main faces get label UVs and the cell returned by cellOf; the mesh is then scaled so its
 * farthest vertex lies at radius 1. The coin skips all of this and is swept from rings of a
 * rounded cylinder.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>3Dワールドのダイス（D4〜D20・D100 球・コイン）の形状。
///   面ごとの平面を一式積み、その平面どうしの交差で多面体の面を切り出す。
///   辺と頂点には面取りの平面を足して、角を落とす。</summary>
internal static class WorldDiceMeshes
{
    /// <summary>
    /// Label strings for the two coin faces; they are passed to cellOf and returned in FaceLabels.
    /// </summary>
    public const string CoinHeads = "coin:表";
    public const string CoinTails = "coin:裏";

    /// <summary>
    /// Golden ratio, used as a coordinate in the D12 and D20 normal sets.
    /// </summary>
    private static readonly float Phi = (1 + MathF.Sqrt(5)) / 2;

    /// <summary>
    /// Treats two vectors as equal when their directions match within 1e-4 after normalizing, so
    /// Distinct in Normals drops repeated directions whatever their length.
    /// </summary>
    private sealed class NearVector : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(Vector3.Normalize(a), Vector3.Normalize(b)) < 1e-4f;
        public int GetHashCode(Vector3 v) => 0; // 候補は高々数十で、線形に詰める
    }
    /// <summary>
    /// Treats points as equal when they lie within 1e-5 of each other (squared distance 1e-10);
    /// Build uses it to remove duplicate hull points.
    /// </summary>
    private sealed class NearPoint : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.DistanceSquared(a, b) < 1e-10f;
        public int GetHashCode(Vector3 v) => 0;
    }

    /// <summary>
    /// The index of each normal in the returned array is the face index that Numbering and Build
    /// rely on. Counts: D8 yields the 8 sign combinations of (±1,±1,±1). D12 yields 3×4 = 12
    /// through Signs. D20 yields 8+4+4+4 = 20. All three D10 variants share the same 10 normals. An
    /// unknown shape throws.
    /// </summary>
    public static Vector3[] Normals(WorldDiceShape shape) => (shape switch
    {
        WorldDiceShape.D4 => new[] { new Vector3(1, 1, 1), new Vector3(1, -1, -1), new Vector3(-1, 1, -1), new Vector3(-1, -1, 1) },
        WorldDiceShape.D6 => new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ },
        WorldDiceShape.D8 => new[] { 1f, -1f }.SelectMany(x => new[] { 1f, -1f }.SelectMany(y => new[] { 1f, -1f }.Select(z => new Vector3(x, y, z)))),
        WorldDiceShape.D10 => Enumerable.Range(0, 10).Select(TrapezohedronNormal),
        WorldDiceShape.D10Tens => Enumerable.Range(0, 10).Select(TrapezohedronNormal),
        WorldDiceShape.D10Ones => Enumerable.Range(0, 10).Select(TrapezohedronNormal),
        WorldDiceShape.D12 => Signs(0, 1, Phi).Concat(Signs(1, Phi, 0)).Concat(Signs(Phi, 0, 1)),
        WorldDiceShape.D20 => Signs(1, 1, 1).Concat(Signs(0, 1 / Phi, Phi)).Concat(Signs(1 / Phi, Phi, 0)).Concat(Signs(Phi, 0, 1 / Phi)),
        WorldDiceShape.D100Sphere => Fibonacci(100),
        WorldDiceShape.Coin => new[] { Vector3.UnitY, -Vector3.UnitY },
        _ => throw new ArgumentOutOfRangeException(nameof(shape)),
    }).Distinct(new NearVector()).Select(Vector3.Normalize).ToArray();

    // 10面ダイスの法線。k の偶奇で緯度を上下に振り分ける。
    private static Vector3 TrapezohedronNormal(int k)
    {
        // The azimuth steps by π/5, so k = 0..9 covers the full circle. Because the latitude sign
        // follows the parity of k, neighbouring faces alternate between the upper and lower bands;
        // for example, k = 1 sits at 36° in the lower band.
        float az = k * MathF.PI / 5;
        float lat = (k % 2 == 0 ? 0.55850536f : -0.55850536f);
        float a = MathF.Cos(lat);
        return new Vector3(a * MathF.Cos(az), MathF.Sin(lat), a * MathF.Sin(az));
    }

    /// <summary>
    /// Each nonzero component takes both signs and a zero component keeps only +. So (0,1,Phi)
    /// gives 4 vectors and (1,1,1) gives 8.
    /// </summary>
    private static IEnumerable<Vector3> Signs(float x, float y, float z)
        => (x == 0 ? new[] { 1f } : new[] { 1f, -1f }).SelectMany(sx => (y == 0 ? new[] { 1f } : new[] { 1f, -1f }).SelectMany(sy => (z == 0 ? new[] { 1f } : new[] { 1f, -1f }).Select(sz => new Vector3(x * sx, y * sy, z * sz))));

    private static IEnumerable<Vector3> Fibonacci(int count)
    {
        // Golden-angle spiral. The y values fall in equal steps from 1−1/count to −1+1/count, and
        // r = √(1−y²) keeps every point on the unit sphere. For count 100, the first point has y =
        // 0.99.
        float golden = MathF.PI * (3 - MathF.Sqrt(5));
        for (int i = 0; i < count; i++)
        {
            float yy = 1 - (i + 0.5f) / count * 2;
            float r = MathF.Sqrt(1 - yy * yy);
            yield return new Vector3(MathF.Cos(golden * i) * r, yy, MathF.Sin(golden * i) * r);
        }
    }

    /// <summary>背中合わせの面（法線が向かい合う面）を組にして番号を振る。向かい合う面の番号は k と n-1-k。
    /// 目は D10Tens が 0〜9（表示は 00〜90）、D10Ones が 0〜9、D6 は pip1〜pip6、ほかは 1 から面数まで。</summary>
    public static (int[] Value, string[] Label) Numbering(WorldDiceShape shape, Vector3[] normals)
    {
        // face[i] holds the rank of normal i; −1 marks a face that has not been ranked yet.
        int n = normals.Length;
        var face = new int[n];
        Array.Fill(face, -1);
        int index = 0;
        // D4 は向かい合う面がなく、D100Sphere は決まった順列で番号を散らす。
        if (shape == WorldDiceShape.D4 || shape == WorldDiceShape.D100Sphere) SphereNumbering();
        else for (int i = 0; i < n; i++)
            {
                // Skips a face that was already ranked as the mate of an earlier face.
                if (face[i] >= 0) continue;
                // Finds the first nearly opposite normal (dot below −0.999). On D6, +X gets rank 0
                // and −X gets rank 5. When no mate exists, only face i is ranked.
                int mate = Array.FindIndex(normals, m => Vector3.Dot(m, normals[i]) < -0.999f);
                face[i] = index;
                if (mate >= 0) face[mate] = n - 1 - index;
                index++;
            }
        void SphereNumbering()
        {
            // OrderBy is stable, so order is always a permutation of 0..n−1 even if keys tie, and
            // every face gets exactly one rank.
            int[] order = Enumerable.Range(0, n).OrderBy(i => (i * 37 + 11) % n).ToArray();
            for (int k = 0; k < n; k++) face[order[k]] = k;
        }

        var values = new int[n];
        var labels = new string[n];
        for (int i = 0; i < n; i++)
        {
            // Rank to value and label. D10Tens rank 3 gives value 3 with label "30". D6 rank 0
            // gives value 1 with label "pip1". Other shapes use rank+1 for both.
            int rank = face[i];
            (values[i], labels[i]) = shape switch
            {
                WorldDiceShape.D10Tens => (rank, (rank * 10).ToString("00")),
                WorldDiceShape.D10Ones => (rank, $"{rank}"),
                WorldDiceShape.D6 => (rank + 1, $"pip{rank + 1}"),
                _ => (rank + 1, (rank + 1).ToString()),
            };
        }
        return (values, labels);
    }

    /// <summary>面の内接円に対する、目の数字のだいたいの大きさ。</summary>
    private static float LabelScale(WorldDiceShape shape) => shape switch
    {
        WorldDiceShape.D10Tens or WorldDiceShape.D10Ones or WorldDiceShape.D10 => 0.95f,
        WorldDiceShape.D20 => 0.98f,
        WorldDiceShape.D4 => 0.80f,
        WorldDiceShape.D6 => 1.38f,
        WorldDiceShape.D8 => 0.82f,
        WorldDiceShape.D12 => 0.80f,
        _ => 1f,
    };

    /// <summary>立体ごとの表示倍率。</summary>
    public static float DisplayScale(WorldDiceShape shape) => shape switch
    {
        WorldDiceShape.D4 => 1.12f,
        WorldDiceShape.D6 => 0.92f,
        WorldDiceShape.D8 => 1.00f,
        WorldDiceShape.D10Tens or WorldDiceShape.D10Ones or WorldDiceShape.D10 => 1.10f,
        WorldDiceShape.D12 => 0.94f,
        WorldDiceShape.D20 => 0.96f,
        WorldDiceShape.Coin => 0.62f,
        _ => 0.9f,
    };

    /// <summary>
    /// bevel is a fraction of the mean edge length. Build throws if any main face clips away to
    /// nothing.
    /// </summary>
    public static WorldDiceMesh Build(WorldDiceShape shape, Func<string, Vector3> cellOf, float bevel = 0.07f)
    {
        if (shape == WorldDiceShape.Coin) return BuildCoin(cellOf);
        Vector3[] normals = Normals(shape);
        (int[] value, string[] label) = Numbering(shape, normals);

        // 原点から距離1の平面を面の法線で置いて切る
        var mainPlanes = normals.Select(n => (N: n, D: 1f)).ToList();
        // Clipping each main plane against all the others yields that face's polygon on the
        // unbeveled solid.
        var faces = normals.Select((_, i) => ClipFace(mainPlanes[i], mainPlanes, i) ?? throw new InvalidOperationException($"{shape}: 面 {i} が消えた")).ToArray();

        // 辺と、集まる面・頂点
        var points = new List<Vector3>();
        // Keys are sorted point-index pairs; each value lists the faces sharing that edge.
        // atVertex lists the faces meeting at each point index.
        var edges = new Dictionary<(int, int), List<int>>();
        var atVertex = new Dictionary<int, HashSet<int>>();
        for (int f = 0; f < faces.Length; f++)
        {
            var idx = faces[f].Select(v =>
            {
                // Welds corners by a linear search with a squared-distance tolerance of 1e-8, so
                // corners shared by adjacent faces get one index.
                for (int k = 0; k < points.Count; k++) if (Vector3.DistanceSquared(points[k], v) < 1e-8f) return k;
                points.Add(v); return points.Count - 1;
            }).ToArray();
            for (int k = 0; k < idx.Length; k++)
            {
                int p = idx[k], q = idx[(k + 1) % idx.Length];
                // Sorting the pair lets both faces that share an edge reach the same key.
                var e = p < q ? (p, q) : (q, p);
                if (!edges.TryGetValue(e, out var list)) edges[e] = list = new();
                list.Add(f);
                if (!atVertex.TryGetValue(p, out var set)) atVertex[p] = set = new();
                set.Add(f);
            }
        }

        // 辺と頂点ごとの面取り平面。幅は辺の平均の長さに比例させる。
        float side = edges.Keys.Average(e => Vector3.Distance(points[e.Item1], points[e.Item2]));
        // Bevel width; for example, bevel 0.07 with a mean edge length of 1.0 gives w = 0.07.
        float w = bevel * side;
        var marks = new List<(Vector3 N, float D)>();
        foreach (var ((p, q), fs) in edges)
        {
            // Only edges with exactly two faces get a bevel plane.
            if (fs.Count != 2) continue;
            // The bevel normal bisects the two face normals. The plane is pulled inward from the
            // edge midpoint by w·sin(half the angle between the normals). On D6 the normals are at
            // 90°, so the offset is 0.707w.
            var n = Vector3.Normalize(normals[fs[0]] + normals[fs[1]]);
            var half = MathF.Acos(Math.Clamp(Vector3.Dot(normals[fs[0]], normals[fs[1]]), -1, 1)) / 2;
            var mid = (points[p] + points[q]) / 2;
            marks.Add((n, Vector3.Dot(n, mid) - w * MathF.Sin(half)));
        }
        foreach (var (vertex, fs) in atVertex)
        {
            // A vertex plane uses the normalized sum of its faces' normals and is pulled inward by
            // 1.25w times the sine of their mean angle to that sum.
            var n = Vector3.Normalize(fs.Aggregate(Vector3.Zero, (s, f) => s + normals[f]));
            var half = fs.Average(f => MathF.Acos(Math.Clamp(Vector3.Dot(n, normals[f]), -1, 1)));
            marks.Add((n, Vector3.Dot(n, points[vertex]) - w * 1.25f * MathF.Sin(half)));
        }

        // Main planes come first, so an index i below mainPlanes.Count is a main face and lines up
        // with normals, label and ups.
        var allPlanes = mainPlanes.Concat(marks).ToList();
        var vertices = new List<WorldDiceMesh.Vertex>();
        var triangles = new List<uint>();
        var radial = new List<Vector3>();
        var ups = new Vector3[normals.Length];
        // The blending width passed to SoftNormal for bevel vertices.
        float soft = w * 0.3f;

        for (int i = 0; i < allPlanes.Count; i++)
        {
            var poly = ClipFace(allPlanes[i], allPlanes, i);
            // Bevel planes cut away completely, or left with almost no area, produce no geometry.
            if (poly is null || Area(poly) < 1e-7f) continue;
            bool main = i < mainPlanes.Count;
            var plainCenter = Centroid(poly);
            Vector3 up = Vector3.Zero, right = Vector3.Zero, cell = Vector3.Zero;
            float range = 1;
            if (main)
            {
                // The centre and up direction come from the unbeveled face, while the label range
                // uses the inradius of the beveled polygon scaled by LabelScale and 0.72.
                up = FaceUp(faces[i], Centroid(faces[i]), normals[i]);
                ups[i] = up;
                right = Vector3.Cross(up, normals[i]);
                plainCenter = Centroid(faces[i]);
                range = Inradius(poly, plainCenter) * LabelScale(shape) * 0.72f;
                cell = cellOf(label[i]);
            }
            uint start = (uint)vertices.Count;
            foreach (var v in poly)
            {
                // Main faces get a flat normal. Bevel vertices get a blended normal and UV
                // (−1,−1).
                Vector3 normal = main ? normals[i] : SoftNormal(v, normals, soft);
                // The face centre maps to (0.5,0.5) and a point one range along right maps to u =
                // 1. v decreases toward up.
                Vector2 uv = main
                    ? new(0.5f + Vector3.Dot(v - plainCenter, right) / (2 * range), 0.5f - Vector3.Dot(v - plainCenter, up) / (2 * range))
                    : new(-1, -1);
                // Cell.W is 2 for the "pip1" face, 1 for other main faces and 0 for bevels; bevels
                // also get Cell.Z set to 0.
                vertices.Add(new WorldDiceMesh.Vertex { Position = v, Normal = normal, LabelUv = uv, Cell = new Vector4(cell.X, cell.Y, main ? cell.Z : 0, main ? label[i] == "pip1" ? 2 : 1 : 0) });
                radial.Add(v);
            }
            // Fan triangulation from the first vertex. This works because clipping a convex
            // polygon by half-spaces keeps it convex.
            for (int k = 1; k + 1 < poly.Count; k++)
            { triangles.Add(start); triangles.Add(start + (uint)k); triangles.Add(start + (uint)k + 1); }
        }

        // 最も遠い頂点までの距離で半径1に揃える
        float scale = radial.Max(v => v.Length());
        // Only positions are divided by scale. The hull uses the same scale, so both place the
        // farthest vertex at radius 1.
        var uvNormalized = vertices.Select(v => v with { Position = v.Position / scale }).ToArray();
        return new WorldDiceMesh
        {
            Shape = shape, Vertices = uvNormalized, Indices = triangles.ToArray(),
            FaceNormals = normals, FaceUps = ups, FaceValues = value, FaceLabels = label,
            Hull = radial.Select(v => v / scale).Distinct(new NearPoint()).ToArray(),
        };
    }

    /// <summary>コインは縁を丸めた円柱。側面を上下4本ずつの輪で張り、
    /// 上下の面は半径0.96 の円盤で塞ぐ。</summary>
    private static WorldDiceMesh BuildCoin(Func<string, Vector3> cellOf)
    {
        // r is the flat radius, t the half-thickness and s the radius of the rounded edge. The
        // four upper rings run from the top (R = 0.96, y = 0.10) to the outer rim (R = 1.0, y =
        // 0.06); the four lower rings mirror them downward.
        const float r = 0.96f, t = 0.06f, s = 0.04f;
        var rings = new List<(float R, float Y, float Nr, float Ny)>();
        for (int i = 0; i <= 3; i++)
        {
            float lat = MathF.PI / 2 * (1 - i / 3f);
            rings.Add((r + s * MathF.Cos(lat), t + s * MathF.Sin(lat), MathF.Cos(lat), MathF.Sin(lat)));
        }
        for (int i = 0; i <= 3; i++)
        {
            float lat = -MathF.PI / 2 * i / 3;
            rings.Add((r + s * MathF.Cos(lat), -t + s * MathF.Sin(lat), MathF.Cos(lat), MathF.Sin(lat)));
        }

        var vertices = new List<WorldDiceMesh.Vertex>();
        var indices = new List<uint>();
        var invalid = new Vector2(-1, -1);
        for (int i = 0; i < rings.Count; i++)
        {
            var (R, y, nr, ny) = rings[i];
            // 64 segments per ring, so ring i, segment j is vertex i·64+j.
            for (int j = 0; j < 64; j++)
            {
                float u = MathF.PI * 2 * j / 64;
                var c = new Vector3(MathF.Cos(u), 0, MathF.Sin(u));
                vertices.Add(new WorldDiceMesh.Vertex { Position = c * R + Vector3.UnitY * y, Normal = Vector3.Normalize(c * nr + Vector3.UnitY * ny), LabelUv = invalid });
            }
        }
        for (int i = 0; i + 1 < rings.Count; i++)
            for (int j = 0; j < 64; j++)
            {
                // Each quad joins ring i to ring i+1, with j wrapping through %64, and is split
                // into two triangles.
                uint a = (uint)(i * 64 + j), b = (uint)(i * 64 + (j + 1) % 64), c = a + 64, d = b + 64;
                indices.AddRange(new[] { a, b, d, a, d, c });
            }

        // Taken before the caps are added, so the scale comes from the rim rings only.
        var radialPoints = vertices.Select(v => v.Position).ToArray();
        Vector3[] normals = { Vector3.UnitY, -Vector3.UnitY };
        Vector3[] ups = { -Vector3.UnitZ, -Vector3.UnitZ };
        string[] labels = { WorldDiceMeshes.CoinHeads, WorldDiceMeshes.CoinTails };
        const float flat = 0.96f; // 上下の円盤の半径
        for (int f = 0; f < 2; f++)
        {
            var n = normals[f]; var right = Vector3.Cross(ups[f], n);
            var cell = cellOf(labels[f]);
            uint start = (uint)vertices.Count;
            // The cap centre sits at height 0.1 (t+s), level with the outermost top or bottom
            // ring. The cap is a fan of 64 triangles around it.
            vertices.Add(new WorldDiceMesh.Vertex { Position = n * 0.1f, Normal = n, LabelUv = Uv(n * 0.1f), Cell = new Vector4(cell.X, cell.Y, cell.Z, 1) });
            // A point that lies flat along right maps to u = 1; the centre maps to (0.5,0.5).
            Vector2 Uv(Vector3 p) => new(0.5f + Vector3.Dot(p, right) / (2 * flat), 0.5f - Vector3.Dot(p, ups[f]) / (2 * flat));
            for (int j = 0; j < 64; j++)
            {
                float u = MathF.PI * 2 * j / 64;
                var p = new Vector3(MathF.Cos(u) * flat, n.Y * 0.1f, MathF.Sin(u) * flat);
                vertices.Add(new WorldDiceMesh.Vertex { Position = p, Normal = n, LabelUv = Uv(p), Cell = new Vector4(cell.X, cell.Y, cell.Z, 1) });
            }
            for (int j = 0; j < 64; j++) indices.AddRange(new[] { start, start + 1 + (uint)j, start + 1 + (uint)((j + 1) % 64) });
        }

        // The widest rim ring (R = 1.0, y = ±0.06) sets the radius at about 1.0018.
        var radius = radialPoints.Max(v => v.Length());
        return new WorldDiceMesh
        {
            Shape = WorldDiceShape.Coin,
            Vertices = vertices.Select(v => v with { Position = v.Position / radius }).ToArray(),
            Indices = indices.ToArray(), FaceNormals = normals, FaceUps = ups, FaceValues = [1, 2], FaceLabels = labels,
            Hull = radialPoints.Select(v => v / radius).ToArray(),
        };
    }

    /// <summary>面取り部分の法線：頂点に近い面の法線ほど重く混ぜる。</summary>
    private static Vector3 SoftNormal(Vector3 p, Vector3[] normals, float soft)
    {
        var s = Vector3.Zero;
        // A point lying on a face plane gives that face weight 1. Weight falls exponentially with
        // depth behind the plane; for example, dot = 1 − soft gives e⁻¹ ≈ 0.37.
        foreach (var n in normals) s += n * MathF.Exp((Vector3.Dot(p, n) - 1) / soft);
        return Vector3.Normalize(s);
    }

    /// <summary>面の上向き。4頂点が中心から等距離なら最初の辺の中点へ、
    /// それ以外は中心から最も遠い頂点へ向け、面の平面に載せる。</summary>
    private static Vector3 FaceUp(List<Vector3> poly, Vector3 center, Vector3 normal)
    {
        Vector3 outer;
        // A four-vertex face whose corners are all equidistant from the centre (as on D6) points
        // up toward the midpoint of its first edge. Any other face points toward its farthest
        // vertex.
        if (poly.Count == 4 && MathF.Abs(Vector3.Distance(poly[0], center) - Vector3.Distance(poly[1], center)) < 1e-3f
                            && MathF.Abs(Vector3.Distance(poly[0], center) - Vector3.Distance(poly[2], center)) < 1e-3f)
            outer = (poly[0] + poly[1]) / 2;
        else outer = poly.OrderByDescending(v => Vector3.DistanceSquared(v, center)).First();
        var up = outer - center;
        // Removes the normal component so that up lies in the face plane.
        up -= normal * Vector3.Dot(up, normal);
        return Vector3.Normalize(up);
    }

    /// <summary>面の中心から最も近い辺までの距離 — 内接円の半径。</summary>
    private static float Inradius(List<Vector3> poly, Vector3 center)
    {
        float min = float.MaxValue;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var ab = poly[(i + 1) % poly.Count] - a;
            // Projects the centre onto each edge segment, clamping to its ends; the smallest
            // distance found is the inradius.
            float t = Math.Clamp(Vector3.Dot(center - a, ab) / ab.LengthSquared(), 0, 1);
            min = MathF.Min(min, Vector3.Distance(center, a + ab * t));
        }
        return min;
    }

    private static Vector3 Centroid(List<Vector3> poly)
    {
        var o = poly[0];
        var sum = Vector3.Zero;
        float area = 0;
        for (int i = 1; i + 1 < poly.Count; i++)
        {
            // The cross length is twice each triangle's area, but the factor cancels in sum/area.
            // A polygon with zero area falls back to its first vertex.
            float a = Vector3.Cross(poly[i] - o, poly[i + 1] - o).Length();
            sum += (o + poly[i] + poly[i + 1]) / 3 * a;
            area += a;
        }
        return area > 0 ? sum / area : o;
    }

    private static float Area(List<Vector3> poly)
    {
        float sum = 0;
        // Adds the fan triangle areas, which is valid for the convex polygons produced by
        // clipping.
        for (int i = 1; i + 1 < poly.Count; i++) sum += Vector3.Cross(poly[i] - poly[0], poly[i + 1] - poly[0]).Length() / 2;
        return sum;
    }

    /// <summary>自分の平面上に大きな四角形を置き、ほかの平面で切って内側の領域だけを残す。</summary>
    private static List<Vector3>? ClipFace((Vector3 N, float D) own, List<(Vector3 N, float D)> planes, int self)
    {
        var (n, d) = own;
        var w = n;
        // Switches the helper axis to X when the normal is close to Y, so the cross product never
        // degenerates.
        var u = Vector3.Normalize(Vector3.Cross(w, MathF.Abs(w.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
        var v = Vector3.Cross(w, u);
        var c = w * d;
        // A square 16 units on a side centred on the plane. The solid must fit inside it for
        // clipping to produce the full face.
        var poly = new List<Vector3> { c + (u + v) * 8, c + (-u + v) * 8, c + (-u - v) * 8, c + (u - v) * 8 };
        // Stops early once fewer than 3 vertices remain.
        for (int j = 0; j < planes.Count && poly.Count >= 3; j++)
            if (j != self) poly = Clip(poly, planes[j].N, planes[j].D);
        if (poly.Count < 3) return null;
        var cleaned = new List<Vector3>();
        // Removes consecutive duplicates and a duplicate closing vertex, both left behind when a
        // cut passes through a vertex.
        foreach (var p in poly)
            if (cleaned.Count == 0 || Vector3.DistanceSquared(cleaned[^1], p) > 1e-10f) cleaned.Add(p);
        if (cleaned.Count > 1 && Vector3.DistanceSquared(cleaned[0], cleaned[^1]) < 1e-10f) cleaned.RemoveAt(cleaned.Count - 1);
        return cleaned.Count >= 3 ? cleaned : null;
    }

    private static List<Vector3> Clip(List<Vector3> poly, Vector3 n, float d)
    {
        var output = new List<Vector3>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            // Keeps the half-space n·x ≤ d. Vertices within 1e-6 of the plane count as inside.
            float da = Vector3.Dot(n, a) - d, db = Vector3.Dot(n, b) - d;
            if (da <= 1e-6f) output.Add(a);
            // An edge that crosses strictly from one side to the other gets its intersection
            // point. With da = 0.5 and db = −0.5, that point is the edge midpoint.
            if ((da < -1e-6f && db > 1e-6f) || (da > 1e-6f && db < -1e-6f)) output.Add(a + (b - a) * (da / (da - db)));
        }
        return output;
    }
}
