using System.Numerics;

namespace PribeZa;

/// <summary>Eye band, eye closure and mouth-only expressions derived from a model's own morphs.</summary>
internal static class WorldVrmFaceParts
{
    // Extent below and above the eyes, and the soft ramp, as fractions of the eye band's height.
    internal const float BandBelow = 0.6f, BandAbove = 0.25f, BandRamp = 0.3f;

    /// <summary>When set, <see cref="Build"/> measures but adds no mouth-only expressions. | <em>Test seam.</em></summary>
    internal static bool DisabledForTest { get; set; }

    /// <summary>
    /// Measures the eye band from the blink morphs (or both one-sided blinks), records how much of
    /// each other expression moves with the blink, and adds mouth-only twins of the smiles the model
    /// does not already carry.
    /// </summary>
    public static void Build(WorldVrmModel model)
    {
        // A combined blink is preferred. Only when it moves nothing are the two one-sided blinks
        // summed per primitive, so the band covers both eyes.
        var blink = Displacement(model, Binds(model, WorldVrmExpression.Blink));
        if (blink.Count == 0)
        {
            blink = Displacement(model, Binds(model, WorldVrmExpression.BlinkLeft));
            foreach (var (key, d) in Displacement(model, Binds(model, WorldVrmExpression.BlinkRight)))
                blink[key] = blink.TryGetValue(key, out var acc) ? Add(acc, d) : d;
        }
        // A model with no blink motion gets no eye band, no closure values and no mouth-only
        // expressions.
        if (!TryHeightRange(model, blink, out float eyeLow, out float eyeHigh)) return;

        // The mouth top counts only when the open mouth's moving vertices all sit below the eyes.
        // Otherwise it stays NaN and the band's lower edge is not limited by the mouth.
        float mouthTop = TryHeightRange(model, Displacement(model, Binds(model, WorldVrmExpression.Aa)), out _, out float mouthHigh) && mouthHigh < eyeLow
            ? mouthHigh : float.NaN;
        var band = new WorldVrmEyeBand(eyeLow, eyeHigh, mouthTop);
        model.EyeBand = band;

        double total = 0;
        foreach (var d in blink.Values)
            for (int i = 0; i < d.Length; i++) total += d[i].LengthSquared();
        if (total > 0)
        {
            for (int e = 0; e < WorldVrmExpressions.Count; e++)
            {
                var expression = (WorldVrmExpression)e;
                if (expression is WorldVrmExpression.Blink or WorldVrmExpression.BlinkLeft or WorldVrmExpression.BlinkRight) continue;
                double overlap = 0;
                foreach (var (key, d) in Displacement(model, Binds(model, expression)))
                {
                    if (!blink.TryGetValue(key, out var eyes)) continue;
                    for (int i = 0; i < d.Length && i < eyes.Length; i++) overlap += Vector3.Dot(d[i], eyes[i]);
                }
                // Closure is the expression's projection onto the blink, over the blink's own
                // energy. A full copy of the blink gives 1, and opposing or unrelated motion
                // clamps to 0.
                model.EyeClosure[e] = (float)Math.Clamp(overlap / total, 0d, 1d);
            }
        }

        if (DisabledForTest) return;

        foreach (var (source, target) in MouthOnly)
        {
            string name = WorldVrmExpressions.Name(target);
            // A mouth twin the model already carries is left as it is. A missing source expression
            // is skipped.
            if (model.Expressions.ContainsKey(name) || Binds(model, source) is not { } binds) continue;
            var masked = new List<VrmMorphBind>();
            var added = new Dictionary<(int, int), int>();
            double kept = 0;
            foreach (var bind in binds)
            {
                if ((uint)bind.Mesh >= (uint)model.Meshes.Count) continue;
                // Each source morph is masked once per expression, even when several binds share
                // it, so the mesh gets no duplicate targets.
                if (!added.TryGetValue((bind.Mesh, bind.Morph), out int morph))
                    added[(bind.Mesh, bind.Morph)] = morph = AddMaskedTarget(model.Meshes[bind.Mesh], bind.Morph, band, ref kept);
                if (morph >= 0) masked.Add(new VrmMorphBind(bind.Mesh, morph, bind.Weight));
            }
            // When masking removed all motion, the expression is not registered, though its
            // padded, empty targets stay on the mesh.
            if (masked.Count > 0 && kept > 1e-10) model.Expressions[name] = masked;
        }
    }

    /// <summary>
    /// The squared displacement an expression puts inside the eye band and outside it.
    /// </summary>
    internal static (double AtEyes, double Outside) EnergyForTest(WorldVrmModel model, WorldVrmExpression expression)
    {
        if (model.EyeBand is not { } band) return (0, 0);
        double atEyes = 0, outside = 0;
        foreach (var (key, d) in Displacement(model, Binds(model, expression)))
        {
            var (mesh, prim) = key;
            var positions = model.Meshes[mesh].Primitives[prim].Positions;
            for (int i = 0; i < d.Length; i++)
                if (band.Outside(positions[i * 3 + 1]) <= 0) atEyes += d[i].LengthSquared(); else outside += d[i].LengthSquared();
        }
        return (atEyes, outside);
    }

    private static List<VrmMorphBind>? Binds(WorldVrmModel model, WorldVrmExpression expression) =>
        model.Expressions.TryGetValue(WorldVrmExpressions.Name(expression), out var binds) ? binds : null;

    private static Dictionary<(int Mesh, int Prim), Vector3[]> Displacement(WorldVrmModel model, List<VrmMorphBind>? binds)
    {
        var result = new Dictionary<(int, int), Vector3[]>();
        if (binds is null) return result;
        foreach (var bind in binds)
        {
            if ((uint)bind.Mesh >= (uint)model.Meshes.Count) continue;
            var prims = model.Meshes[bind.Mesh].Primitives;
            for (int p = 0; p < prims.Count; p++)
            {
                var prim = prims[p];
                if ((uint)bind.Morph >= (uint)prim.MorphPositions.Count || prim.MorphPositions[bind.Morph] is not { } d) continue;
                int n = prim.VertexCount;
                if (!result.TryGetValue((bind.Mesh, p), out var acc)) result[(bind.Mesh, p)] = acc = new Vector3[n];
                for (int i = 0; i < n && i * 3 + 2 < d.Length; i++)
                    acc[i] += new Vector3(d[i * 3], d[i * 3 + 1], d[i * 3 + 2]) * bind.Weight;
            }
        }
        return result;
    }

    private static Vector3[] Add(Vector3[] a, Vector3[] b)
    {
        for (int i = 0; i < a.Length && i < b.Length; i++) a[i] += b[i];
        return a;
    }

    /// <summary>
    /// The height range of the vertices the blink moves noticeably: those whose displacement
    /// reaches 4% of the largest squared displacement.
    /// </summary>
    private static bool TryHeightRange(WorldVrmModel model, Dictionary<(int, int), Vector3[]> blink, out float low, out float high)
    {
        low = float.MaxValue; high = float.MinValue;
        float peak = 0;
        foreach (var d in blink.Values) foreach (var v in d) peak = MathF.Max(peak, v.LengthSquared());
        if (peak <= 0) return false;
        // This threshold is 4% of the peak squared length, which is 20% of the peak displacement
        // length.
        float quiet = peak * 0.04f;
        foreach (var ((m, p), d) in blink)
        {
            var positions = model.Meshes[m].Primitives[p].Positions;
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i].LengthSquared() < quiet) continue;
                float y = positions[i * 3 + 1];
                low = MathF.Min(low, y); high = MathF.Max(high, y);
            }
        }
        return high >= low;
    }

    /// <summary>Appends a copy of a morph target with the eye band masked out; returns its index, or -1 when no primitive has it.</summary>
    private static int AddMaskedTarget(VrmMesh mesh, int morph, WorldVrmEyeBand band, ref double kept)
    {
        // Every table of this primitive must reach the new target, which sits past the
        // tail: pad before adding, so the table length stays the target count.
        int target = 0;
        // The new target's index is the longest table over all primitives, so every primitive gets
        // the same index for it.
        foreach (var p in mesh.Primitives) target = Math.Max(target, p.MorphPositions.Count);
        bool any = false;
        foreach (var prim in mesh.Primitives)
        {
            while (prim.MorphPositions.Count < target) prim.MorphPositions.Add(null);
            while (prim.MorphNormals.Count < target) prim.MorphNormals.Add(null);
            // Primitives without the source morph still get a null entry, which keeps their tables
            // aligned with the index.
            var d = (uint)morph < (uint)prim.MorphPositions.Count ? prim.MorphPositions[morph] : null;
            var n = (uint)morph < (uint)prim.MorphNormals.Count ? prim.MorphNormals[morph] : null;
            float[]? maskedD = null, maskedN = null;
            if (d is not null)
            {
                maskedD = new float[d.Length];
                maskedN = n != null ? new float[n.Length] : null;
                int count = Math.Min(prim.VertexCount, d.Length / 3);
                for (int i = 0; i < count; i++)
                {
                    // The weight is 0 inside the band and rises smoothly to 1 outside it. Vertices
                    // in the band keep zero displacement.
                    float w = band.Outside(prim.Positions[i * 3 + 1]);
                    if (w <= 0) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        var v = d[i * 3 + k] * w;
                        maskedD[i * 3 + k] = v;
                        kept += v * v;
                        if (maskedN is not null && i * 3 + k < n!.Length) maskedN[i * 3 + k] = n[i * 3 + k] * w;
                    }
                }
                // This marks the morph as found even when every value masked to zero; the caller
                // tests the kept energy for that.
                any = true;
            }
            prim.MorphPositions.Add(maskedD);
            prim.MorphNormals.Add(maskedN);
        }
        return any ? target : -1;
    }

    /// <summary>The mouth targets' expressions, one-to-one by index: happy's mouth is happy's.</summary>
    private static readonly (WorldVrmExpression, WorldVrmExpression)[] MouthOnly =
    [
        (WorldVrmExpression.Happy,   WorldVrmExpression.HappyMouth),
        (WorldVrmExpression.Relaxed, WorldVrmExpression.RelaxedMouth),
    ];
}

/// <summary>
/// The vertical band a model's eyes span, measured from its blink morphs, with the top of the
/// mouth's motion when it lies below the eyes.
/// </summary>
internal readonly record struct WorldVrmEyeBand(float EyeLow, float EyeHigh, float MouthTop)
{
    /// <summary>
    /// The 0.004 floor keeps the band and its ramps from collapsing when every moving vertex shares
    /// one height.
    /// </summary>
    public float Height => MathF.Max(EyeHigh - EyeLow, 0.004f);

    /// <summary>
    /// The lower edge of the band and its ramp. With a known mouth top the edge stays no lower
    /// than halfway between the eyes and the mouth, and the ramp does not reach the mouth.
    /// </summary>
    public (float Top, float Ramp) Below
    {
        get
        {
            float top = EyeLow - Height * WorldVrmFaceParts.BandBelow;
            float ramp = Height * WorldVrmFaceParts.BandRamp;
            if (float.IsNaN(MouthTop)) return (top, ramp);
            // Example: with eyes from 1.50 to 1.52 and the mouth top at 1.40, height is 0.02 and
            // the raw edge is 1.488. That is already above the midpoint 1.45, so the edge stays
            // 1.488 and the ramp is min(0.006, 0.088) = 0.006.
            top = MathF.Max(top, (EyeLow + MouthTop) / 2);
            // The ramp never reaches past the mouth top, and it keeps a small positive size so the
            // division below cannot be by zero.
            return (top, MathF.Max(MathF.Min(ramp, top - MouthTop), 0.0001f));
        }
    }

    public float Outside(float y)
    {
        var (below, ramp) = Below;
        float above = EyeHigh + Height * WorldVrmFaceParts.BandAbove;
        float aboveRamp = Height * WorldVrmFaceParts.BandRamp;
        if (y >= below && y <= above) return 0;
        float t = y < below ? (below - y) / ramp : (y - above) / aboveRamp;
        t = Math.Clamp(t, 0, 1);
        // This is a smoothstep of the distance past the band edge, in ramp units.
        return t * t * (3 - 2 * t);
    }
}
