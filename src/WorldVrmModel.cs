/*
 * Turns the bytes of a VRM avatar file (binary glTF) into one in-memory model. Parse splits the
 * GLB into its JSON and BIN chunks and parses the JSON with System.Text.Json. The nested Reader
 * then fills the model's lists in a fixed order: images, materials, meshes, nodes, skins, scene
 * roots, and finally the VRM extension, before passing the model to WorldVrmFaceParts.Build.
 * Accessors are decoded to float arrays and cached by accessor index. VRM-1.0 (VRMC_vrm,
 * VRMC_springBone, VRMC_materials_mtoon) and VRM-0.0 (the VRM extension's meta, materialProperties
 * and secondaryAnimation) are read into the same fields. VRM-0.0 values are converted on the way
 * in: weights divided by 100, outline centimetres to metres, sRGB colours to linear, and spring Z
 * components negated.
 */
using System.Numerics;
using System.Text.Json;
using System.IO;

namespace PribeZa;

/// <summary>
/// VRM（glTF 2.0 バイナリ。`.vrm` 拡張子も中身は同じ）を頭から解く。
///
/// **VRM-1.0（VRMC_vrm 拡張）と VRM-0.0（-Z 向き + マテリアル側の数字）の両方**
/// を読む。
/// </summary>
internal sealed class WorldVrmModel
{
    /// <summary>
    /// 256 &lt;&lt; 20 is 268,435,456 bytes (256 MiB). Load uses it as the file-size limit, and
    /// ReadFloatsUncached uses it as the limit on one accessor's count times components.
    /// </summary>
    public const long MaxFileBytes = 256L << 20;

    /// <summary>
    /// Set to 1 by ReadVrm1 and 0 by ReadVrm0. Parse either runs one of them or throws, so a model
    /// it returns has this set by the file, not left at the int default.
    /// </summary>
    public int SpecVersion { get; private set; }

    public WorldVrmEyeBand? EyeBand { get; set; }

    /// <summary>VRM-0.0 のモデルは -Z を向いている。</summary>
    public bool FacesMinusZ => SpecVersion == 0;

    // ── メタ情報（VRM0.0 は載せ先が違う。ここで揃えて持つ） ──

    public string Title { get; private set; } = "";
    /// <summary>
    /// VRM-1 joins every string in meta.authors with ", ", and VRM-0 copies the single meta.author
    /// string.
    /// </summary>
    public string Author { get; private set; } = "";

    /// <summary>
    /// Each VRM reader replaces this object as a whole. Fields that one spec version has no source
    /// for stay at VrmMetaLicense defaults: LicenseName is only filled from VRM-0, and Modification
    /// only from VRM-1.
    /// </summary>
    public VrmMetaLicense License { get; private set; } = new();

    // ── 幾何 ──

    public List<VrmNode> Nodes { get; } = new();
    /// <summary>
    /// One entry per glTF mesh, in file order, even when every primitive is skipped, so mesh
    /// indices from nodes and expression binds stay valid.
    /// </summary>
    public List<VrmMesh> Meshes { get; } = new();
    /// <summary>
    /// One entry per glTF skin, in file order, so node Skin indices index straight into this list.
    /// </summary>
    public List<VrmSkin> Skins { get; } = new();
    /// <summary>
    /// Index-aligned with the glTF materials array. VRM-0 materialProperties are applied to these
    /// entries by position.
    /// </summary>
    public List<VrmMaterial> Materials { get; } = new();

    /// <summary>画像の生 PNG / JPEG。</summary>
    public List<byte[]> Images { get; } = new();

    // ── ヒューマノイド：骨の役職 → ノード番号（VRM の humanBones） ──

    public Dictionary<string, int> HumanBones { get; } = new(StringComparer.Ordinal);

    // ── 表情：感情名 → (メッシュ, morph 番号, 重み) ──

    public Dictionary<string, List<VrmMorphBind>> Expressions { get; } = new(StringComparer.Ordinal);

    /// <summary>まばたきの閉じ度。</summary>
    public float[] EyeClosure { get; } = new float[19];

    /// <summary>シーンの根（ノード番号）。</summary>
    public int[] SceneRoots { get; private set; } = [];

    // ── 揺れ物 ──

    public List<VrmSpring> Springs { get; } = new();
    /// <summary>
    /// Springs refer to groups here by index. VRM-1 groups share VrmCollider instances from one
    /// decoded list, while VRM-0 builds each group's colliders directly.
    /// </summary>
    public List<VrmColliderGroup> ColliderGroups { get; } = new();

    /// <summary>
    /// Stays at this default unless the file has a VRM-1 lookAt object or a VRM-0 firstPerson
    /// object.
    /// </summary>
    public VrmLookAt LookAt { get; private set; } = new();

    /// <summary>
    /// Checks existence and size before reading the whole file into memory. The size in the message
    /// is whole MiB, e.g. a 300.7 MiB file reports 300 because of the &gt;&gt; 20.
    /// </summary>
    public static WorldVrmModel Load(string path)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("VRM ファイルが見つかりません", path);
        if (fi.Length > MaxFileBytes)
            throw new InvalidDataException($"VRM が大きすぎます ({fi.Length >> 20} MiB)");
        return Parse(File.ReadAllBytes(path));
    }

    /// <summary>
    /// A GLB starts with a 12-byte header (magic, version, total length) followed by chunks. Only
    /// the magic is checked, and 20 bytes is the header plus one chunk header.
    /// </summary>
    public static WorldVrmModel Parse(byte[] glb)
    {
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) // "glTF"
            throw new InvalidDataException("glTF バイナリ (GLB) ではありません");

        // Each chunk is a 4-byte length, a 4-byte type and then its data. For example, a JSON
        // chunk of length 1000 at offset 12 has data at 20..1019, and the next chunk starts at
        // 1020. Trailing bytes shorter than a chunk header are ignored.
        int at = 12;
        ReadOnlyMemory<byte> json = default;
        ReadOnlyMemory<byte> bin = default;
        while (at + 8 <= glb.Length)
        {
            int len = BitConverter.ToInt32(glb, at);
            uint kind = BitConverter.ToUInt32(glb, at + 4);
            // A length read as negative (above int.MaxValue as unsigned) or one running past the
            // array ends the parse with an error instead of slicing out of bounds.
            if (len < 0 || at + 8 + len > glb.Length)
                throw new InvalidDataException("GLB の区切りが壊れています");
            // The chunks are views into glb, not copies. A later chunk of the same type replaces
            // an earlier one, and unknown chunk types are skipped.
            var span = new ReadOnlyMemory<byte>(glb, at + 8, len);
            if (kind == 0x4E4F534A) json = span;       // JSON
            else if (kind == 0x004E4942) bin = span;   // BIN
            at += 8 + len;
        }
        // Also rejects a JSON chunk of length zero. A missing BIN chunk is allowed here, but then
        // any bufferView with a non-zero length fails its bounds check.
        if (json.IsEmpty) throw new InvalidDataException("GLB に JSON がありません");

        // The document is disposed when Parse returns. Everything the model keeps is copied out
        // first: new float arrays, ToArray for images, and strings.
        using var doc = JsonDocument.Parse(json);
        var model = new WorldVrmModel();
        new Reader(doc.RootElement, bin, model).Read();
        return model;
    }

    /// <summary>glTF 本体を読む。</summary>
    private sealed class Reader(JsonElement root, ReadOnlyMemory<byte> bin, WorldVrmModel model)
    {
        /// <summary>
        /// A cache hit returns the same array instance. Primitives that share an accessor therefore
        /// share one array, and writing into it changes every user.
        /// </summary>
        private readonly Dictionary<int, (float[] Data, int Components)> floatCache = new();
        /// <summary>
        /// Kept apart from floatCache because joint indices are stored as ushort rather than float.
        /// </summary>
        private readonly Dictionary<int, ushort[]> jointCache = new();

        /// <summary>
        /// The order is required. ReadNodes must set Parent links before ReadScene looks for
        /// parentless nodes. The VRM pass needs Materials filled for materialProperties and Nodes
        /// filled to turn VRM-1 bind nodes into mesh indices.
        /// </summary>
        public void Read()
        {
            ReadImages();
            ReadMaterials();
            ReadMeshes();
            ReadNodes();
            ReadSkins();
            ReadScene();
            ReadVrmExtension();

            WorldVrmFaceParts.Build(model);
        }

        // ── JSON の手触り ──

        private JsonElement Array(string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v : default;

        /// <summary>
        /// A missing or non-array element yields an empty sequence, so loops over absent keys
        /// simply run zero times.
        /// </summary>
        private static IEnumerable<JsonElement> Items(JsonElement array)
            => array.ValueKind == JsonValueKind.Array ? array.EnumerateArray() : [];

        /// <summary>
        /// Returns the fallback when the element is not an object, the key is missing, or the value
        /// is not a number. A number that is not an Int32, such as 1.5, makes GetInt32 throw.
        /// </summary>
        private static int Int(JsonElement e, string name, int fallback = -1)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

        /// <summary>
        /// Same fallback rules as Int, reading the number as a single-precision float.
        /// </summary>
        private static float Float(JsonElement e, string name, float fallback)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;

        /// <summary>
        /// Missing keys, non-string values and JSON null all come back as "", so callers compare
        /// against "" rather than null.
        /// </summary>
        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        /// <summary>
        /// Returns default(JsonElement), whose ValueKind is Undefined, when absent. Because of
        /// this, chains like Obj(Obj(x, "a"), "b") stay Undefined instead of throwing.
        /// </summary>
        private static JsonElement Obj(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

        /// <summary>
        /// The fallback is returned only when the property is absent or not an array. An array is
        /// returned at its own length, and a non-number element makes GetSingle throw.
        /// </summary>
        private static float[] Floats(JsonElement e, string name, params float[] fallback)
        {
            var a = Obj(e, name);
            if (a.ValueKind != JsonValueKind.Array) return fallback;
            var array = new float[a.GetArrayLength()];
            int n = 0;
            foreach (var v in a.EnumerateArray()) array[n++] = v.GetSingle();
            return array;
        }

        // ── accessor / bufferView ──

        private ReadOnlyMemory<byte> BufferView(int index, out int stride)
        {
            // Only buffer 0, the GLB's BIN chunk, can be read. A byteStride of 0 means "not
            // given", and the caller turns it into the tightly packed element size.
            var views = Array("bufferViews");
            if (views.ValueKind != JsonValueKind.Array || (uint)index >= (uint)views.GetArrayLength())
                throw new InvalidDataException("bufferView が範囲外です");
            var view = views[index];
            if (Int(view, "buffer", 0) != 0)
                throw new InvalidDataException("外部バッファは読めません");
            int offset = Int(view, "byteOffset", 0);
            int length = Int(view, "byteLength", 0);
            stride = Int(view, "byteStride", 0);
            if (offset < 0 || length < 0 || (long)offset + length > bin.Length)
                throw new InvalidDataException("bufferView が範囲外です");
            return bin.Slice(offset, length);
        }

        /// <summary>
        /// Number of components per element for a glTF accessor type. An unknown type throws rather
        /// than guessing a layout.
        /// </summary>
        private static int ComponentCount(string type) => type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT4" => 16,
            "MAT3" => 9,
            "MAT2" => 4,
            _ => throw new InvalidDataException($"accessor の型 {type} は読めません"),
        };

        /// <summary>
        /// Byte size of one component. UNSIGNED_INT and FLOAT share 4 bytes, so only ReadComponent
        /// tells them apart.
        /// </summary>
        private static int ComponentBytes(int componentType) => componentType switch
        {
            5120 or 5121 => 1,          // BYTE / UNSIGNED_BYTE
            5122 or 5123 => 2,          // SHORT / UNSIGNED_SHORT
            5125 or 5126 => 4,          // UNSIGNED_INT / FLOAT
            _ => throw new InvalidDataException($"componentType {componentType} は読めません"),
        };

        /// <summary>
        /// Normalized integers map onto 0..1 or -1..1. Signed values are clamped because the most
        /// negative one overshoots: BYTE -128 / 127 ≈ -1.008, which becomes -1. Unnormalized
        /// integers are returned as their plain value, and float holds integers exactly only up to
        /// 16,777,216.
        /// </summary>
        private static float ReadComponent(ReadOnlySpan<byte> p, int componentType, bool normalized)
        {
            switch (componentType)
            {
                case 5126: return BitConverter.ToSingle(p);                                                    // FLOAT
                case 5121: return normalized ? p[0] / 255f : p[0];                                            // UNSIGNED_BYTE
                case 5120: return normalized ? Math.Max((sbyte)p[0] / 127f, -1f) : (sbyte)p[0];               // BYTE
                case 5123:                                                                                      // UNSIGNED_SHORT
                {
                    var v = BitConverter.ToUInt16(p);
                    return normalized ? v / 65535f : v;
                }
                case 5122:                                                                                      // SHORT
                {
                    var v = BitConverter.ToInt16(p);
                    return normalized ? Math.Max(v / 32767f, -1f) : v;
                }
                case 5125: return BitConverter.ToUInt32(p);                                                     // UNSIGNED_INT
                default: throw new InvalidDataException($"componentType {componentType} は読めません");
            }
        }

        /// <summary>accessor を `float[] count*n` に。SCALAR 以外も管に通す（訳は型で割る）。</summary>
        public float[] ReadFloats(int accessorIndex, out int components)
        {
            // The components count is cached with the data, so a hit reports the same layout as
            // the first decode.
            if (floatCache.TryGetValue(accessorIndex, out var hit))
            {
                components = hit.Components;
                return hit.Data;
            }
            var data = ReadFloatsUncached(accessorIndex, out components);
            floatCache[accessorIndex] = (data, components);
            return data;
        }

        private ushort[] ReadJoints(int accessorIndex)
        {
            // The joint floats come from ReadFloats and are cast to ushort, which is exact for the
            // UNSIGNED_BYTE and UNSIGNED_SHORT values glTF joints use.
            if (jointCache.TryGetValue(accessorIndex, out var hit)) return hit;
            var source = ReadFloats(accessorIndex, out _);
            var joints = new ushort[source.Length];
            for (int i = 0; i < source.Length; i++) joints[i] = (ushort)source[i];
            jointCache[accessorIndex] = joints;
            return joints;
        }

        /// <summary>
        /// Produces count * components floats, element by element: a VEC3 accessor with count 2
        /// gives [x0, y0, z0, x1, y1, z1]. With no bufferView the array stays zero-filled, and only
        /// sparse values fill it.
        /// </summary>
        private float[] ReadFloatsUncached(int accessorIndex, out int components)
        {
            var accessors = Array("accessors");
            if (accessors.ValueKind != JsonValueKind.Array || (uint)accessorIndex >= (uint)accessors.GetArrayLength())
                throw new InvalidDataException("accessor が範囲外です");
            var acc = accessors[accessorIndex];
            int count = Int(acc, "count", 0);
            components = ComponentCount(Str(acc, "type"));
            int componentType = Int(acc, "componentType", 5126);
            // The product is taken as long, so a huge count cannot wrap around before the check.
            // Passing the check also keeps count * components within int for the allocation below.
            if (count < 0 || (long)count * components > MaxFileBytes)
                throw new InvalidDataException("accessor の count が不正です");
            bool normalized = Obj(acc, "normalized").ValueKind == JsonValueKind.True;
            var data = new float[count * components];

            int viewIndex = Int(acc, "bufferView", -1);
            if (viewIndex >= 0)
            {
                var view = BufferView(viewIndex, out int stride);
                var span = view.Span;
                int elementSize = ComponentBytes(componentType) * components;
                // Example: VEC3 FLOAT gives elementSize 12, and stride 0 becomes 12 (tightly
                // packed). An interleaved view with stride 32 puts element i at offset + 32 * i.
                if (stride == 0) stride = elementSize;
                int offset = Int(acc, "byteOffset", 0);
                int componentSize = ComponentBytes(componentType);
                // Only the last element's end is checked: offset + (count - 1) * stride +
                // elementSize. With offset 0, count 3, stride 32 and elementSize 12, that is 76,
                // so the view needs at least 76 bytes. All earlier elements lie below that.
                if (stride < 0 || offset < 0
                    || (count > 0 && offset + (long)(count - 1) * stride + elementSize > span.Length))
                    throw new InvalidDataException("accessor が bufferView の範囲外です");
                for (int i = 0; i < count; i++)
                {
                    // Cannot leave the span, because the bounds check above covered the last
                    // element.
                    int at = offset + i * stride;
                    for (int c = 0; c < components; c++)
                        data[i * components + c] = ReadComponent(span.Slice(at + c * componentSize), componentType, normalized);
                }
            }

            // Sparse data overwrites the base values at the listed element indices. The values are
            // packed components of the accessor's own componentType, read with the same normalized
            // flag.
            var sparse = Obj(acc, "sparse");
            if (sparse.ValueKind == JsonValueKind.Object)
            {
                int sparseCount = Int(sparse, "count", 0);
                var indices = Obj(sparse, "indices");
                var values = Obj(sparse, "values");
                var indexBuffer = BufferView(Int(indices, "bufferView", -1), out _).Span;
                int indexOffset = Int(indices, "byteOffset", 0);
                // Defaults the index type to UNSIGNED_INT when indices.componentType is missing.
                int indexType = Int(indices, "componentType", 5125);
                int indexSize = ComponentBytes(indexType);
                var valueBuffer = BufferView(Int(values, "bufferView", -1), out _).Span;
                int valueOffset = Int(values, "byteOffset", 0);
                int valueSize = ComponentBytes(componentType);
                // Checks that both the index list and the value list fit inside their views before
                // any read. Value size is sparseCount * components * componentSize bytes.
                if (sparseCount < 0 || indexOffset < 0 || valueOffset < 0
                    || indexOffset + (long)sparseCount * indexSize > indexBuffer.Length
                    || valueOffset + (long)sparseCount * components * valueSize > valueBuffer.Length)
                    throw new InvalidDataException("sparse accessor が範囲外です");
                var indexView = indexBuffer[indexOffset..];
                var valueView = valueBuffer[valueOffset..];
                for (int i = 0; i < sparseCount; i++)
                {
                    // Sparse indices are never normalized. A target outside 0..count-1 is skipped
                    // rather than written.
                    int target = (int)ReadComponent(indexView[(i * indexSize)..], indexType, false);
                    if ((uint)target >= (uint)count) continue;
                    for (int c = 0; c < components; c++)
                        data[target * components + c] = ReadComponent(valueView[((i * components + c) * valueSize)..], componentType, normalized);
                }
            }

            return data;
        }

        /// <summary>
        /// Indices go through the float path and are cast back to uint. This is exact for any index
        /// up to 16,777,216.
        /// </summary>
        private uint[] ReadIndices(int accessorIndex)
        {
            var raw = ReadFloats(accessorIndex, out _);
            var indices = new uint[raw.Length];
            for (int i = 0; i < raw.Length; i++) indices[i] = (uint)raw[i];
            return indices;
        }

        // ── textures / materials ──

        private void ReadImages()
        {
            // Adds one entry per glTF image, in order, so the indices TextureImage returns point
            // straight into Images. Images referenced by URI rather than a bufferView get an empty
            // array to hold their place.
            foreach (var image in Items(Array("images")))
            {
                int view = Int(image, "bufferView", -1);
                if (view >= 0)
                {
                    var bytes = BufferView(view, out _);
                    model.Images.Add(bytes.ToArray());
                }
                else model.Images.Add([]);
            }
        }

        /// <summary>
        /// Two-step lookup from a textureInfo to an image: the info's "index" picks a texture, and
        /// that texture's "source" picks the image. It returns -1 when the info is absent or the
        /// texture index is out of range.
        /// </summary>
        private int TextureImage(JsonElement textureInfo)
        {
            int texture = Int(textureInfo, "index", -1);
            if (texture < 0) return -1;
            var textures = Array("textures");
            if (textures.ValueKind != JsonValueKind.Array || texture >= textures.GetArrayLength()) return -1;
            return Int(textures[texture], "source", -1);
        }

        private void ReadMaterials()
        {
            foreach (var m in Items(Array("materials")))
            {
                // A missing pbrMetallicRoughness object leaves pbr Undefined, so base colour falls
                // back to opaque white (1, 1, 1, 1) and the base texture to -1.
                var pbr = Obj(m, "pbrMetallicRoughness");
                var bc = Floats(pbr, "baseColorFactor", 1, 1, 1, 1);
                var baseTexture = Obj(pbr, "baseColorTexture");
                var material = new VrmMaterial
                {
                    Name = Str(m, "name"),
                    BaseColor = new Vector4(bc[0], bc[1], bc[2], bc[3]),
                    BaseColorImage = TextureImage(baseTexture),
                    UvTransform = TextureTransform(baseTexture),
                    AlphaMode = Str(m, "alphaMode") switch
                    {
                        "MASK" => VrmAlphaMode.Mask,
                        "BLEND" => VrmAlphaMode.Blend,
                        _ => VrmAlphaMode.Opaque,
                    },
                    AlphaCutoff = Float(m, "alphaCutoff", 0.5f),
                    DoubleSided = Obj(m, "doubleSided").ValueKind == JsonValueKind.True,
                };

                // Without normalTexture, NormalImage becomes -1 and NormalScale becomes 1.
                var normal = Obj(m, "normalTexture");
                material.NormalImage = TextureImage(normal);
                material.NormalScale = Float(normal, "scale", 1f);

                var em = Floats(m, "emissiveFactor", 0, 0, 0);
                var ext = Obj(m, "extensions");
                // The emissive strength multiplies the emissive factor. For example, a factor of
                // (1, 0.5, 0) with strength 2 gives EmissionColor (2, 1, 0).
                float strength = Float(Obj(ext, "KHR_materials_emissive_strength"), "emissiveStrength", 1f);
                material.EmissionColor = new Vector3(em[0], em[1], em[2]) * strength;
                material.EmissionImage = TextureImage(Obj(m, "emissiveTexture"));

                // Any object under KHR_materials_unlit marks the material unlit. The MToon branch
                // below clears this again.
                material.Unlit = Obj(ext, "KHR_materials_unlit").ValueKind == JsonValueKind.Object;

                // For VRM-1, MToon parameters sit under the material's own extensions, while VRM-0
                // supplies them later through ReadMToon0. Any key missing here takes the fallback
                // given in its call.
                var toon = Obj(ext, "VRMC_materials_mtoon");
                if (toon.ValueKind == JsonValueKind.Object)
                {
                    material.MToon = true;
                    material.Unlit = false;
                    material.RenderQueueOffset = Int(toon, "renderQueueOffsetNumber", 0);
                    // Z-write for transparent surfaces is only kept when alphaMode is BLEND. Under
                    // OPAQUE or MASK it stays false whatever the extension says.
                    material.TransparentWithZWrite = material.AlphaMode == VrmAlphaMode.Blend
                        && Obj(toon, "transparentWithZWrite").ValueKind == JsonValueKind.True;

                    material.ShadeColor = Vec3(toon, "shadeColorFactor", Vector3.One);
                    material.ShadeImage = TextureImage(Obj(toon, "shadeMultiplyTexture"));
                    material.ShadingShift = Float(toon, "shadingShiftFactor", 0f);
                    var shift = Obj(toon, "shadingShiftTexture");
                    material.ShadingShiftImage = TextureImage(shift);
                    material.ShadingShiftScale = Float(shift, "scale", 1f);
                    material.ShadingToony = Float(toon, "shadingToonyFactor", 0.9f);
                    material.GiEqualization = Float(toon, "giEqualizationFactor", 0.9f);

                    material.MatcapColor = Vec3(toon, "matcapFactor", Vector3.One);
                    material.MatcapImage = TextureImage(Obj(toon, "matcapTexture"));

                    material.RimColor = Vec3(toon, "parametricRimColorFactor", Vector3.Zero);
                    material.RimFresnelPower = Float(toon, "parametricRimFresnelPowerFactor", 5f);
                    material.RimLift = Float(toon, "parametricRimLiftFactor", 0f);
                    material.RimImage = TextureImage(Obj(toon, "rimMultiplyTexture"));
                    material.RimLightingMix = Float(toon, "rimLightingMixFactor", 1f);

                    material.OutlineMode = Str(toon, "outlineWidthMode") switch
                    {
                        "worldCoordinates" => VrmOutlineMode.World,
                        "screenCoordinates" => VrmOutlineMode.Screen,
                        _ => VrmOutlineMode.None,
                    };
                    material.OutlineWidth = Float(toon, "outlineWidthFactor", 0f);
                    material.OutlineWidthImage = TextureImage(Obj(toon, "outlineWidthMultiplyTexture"));
                    material.OutlineColor = Vec3(toon, "outlineColorFactor", Vector3.Zero);
                    material.OutlineLightingMix = Float(toon, "outlineLightingMixFactor", 1f);

                    material.UvAnimMaskImage = TextureImage(Obj(toon, "uvAnimationMaskTexture"));
                    // VRM-1 reads the UV animation mask from the blue channel, and ReadMToon0 sets
                    // this false for VRM-0.
                    material.UvAnimMaskChannelBlue = true;
                    material.UvScrollX = Float(toon, "uvAnimationScrollXSpeedFactor", 0f);
                    material.UvScrollY = Float(toon, "uvAnimationScrollYSpeedFactor", 0f);
                    material.UvRotation = Float(toon, "uvAnimationRotationSpeedFactor", 0f);
                }

                model.Materials.Add(material);
            }
        }

        /// <summary>
        /// An array shorter than three numbers, or a missing key, gives the fallback.
        /// </summary>
        private static Vector3 Vec3(JsonElement e, string name, Vector3 fallback)
        {
            var a = Floats(e, name, []);
            return a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : fallback;
        }

        // baseColor テクスチャにかかるオフセット・拡大・回転。glTF の変換式そのまま。
        private static Matrix3x2 TextureTransform(JsonElement textureInfo)
        {
            // Without KHR_texture_transform on the base colour texture the result is Identity.
            // ReadMToon0 checks for Identity before using the VRM-0 _MainTex scale and offset.
            var transform = Obj(Obj(textureInfo, "extensions"), "KHR_texture_transform");
            if (transform.ValueKind != JsonValueKind.Object) return Matrix3x2.Identity;
            var offset = Floats(transform, "offset", 0, 0);
            var scale = Floats(transform, "scale", 1, 1);
            float rotation = Float(transform, "rotation", 0);
            float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
            // Laid out for Vector2.Transform (row vector): u' = u*sx*cos + v*sy*sin + ox and v' =
            // -u*sx*sin + v*sy*cos + oy. For example, rotation 0, scale (2, 2) and offset (0.5, 0)
            // give (2u + 0.5, 2v).
            return new Matrix3x2(
                scale[0] * cos, -scale[0] * sin,
                scale[1] * sin, scale[1] * cos,
                offset[0], offset[1]);
        }

        /// <summary>sRGB の色をリニアに直す。</summary>
        internal static Vector3 SrgbToLinear(Vector3 c) => new(SrgbToLinear(c.X), SrgbToLinear(c.Y), SrgbToLinear(c.Z));
        /// <summary>
        /// The standard sRGB-to-linear curve. For example, 0.02 is at or below 0.04045 and becomes
        /// 0.02 / 12.92 ≈ 0.00155, while 0.5 becomes ((0.5 + 0.055) / 1.055)^2.4 ≈ 0.214.
        /// </summary>
        private static float SrgbToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((Math.Max(c, 0f) + 0.055f) / 1.055f, 2.4f);

        // ── メッシュ ──

        private void ReadMeshes()
        {
            // Each glTF mesh becomes one VrmMesh. Because primitives are skipped for a mode other
            // than triangles or for a missing POSITION, a VrmMesh's primitive positions need not
            // match the glTF primitive indices.
            foreach (var mesh in Items(Array("meshes")))
            {
                var m = new VrmMesh { Name = Str(mesh, "name") };
                foreach (var prim in Items(Obj(mesh, "primitives")))
                {
                    // glTF's default mode is 4, so primitives without "mode" are kept.
                    if (Int(prim, "mode", 4) != 4) continue; // 三角形リスト以外は描かない
                    var attributes = Obj(prim, "attributes");
                    int positionAccessor = Int(attributes, "POSITION", -1);
                    if (positionAccessor < 0) continue;
                    var p = new VrmPrimitive
                    {
                        Positions = ReadFloats(positionAccessor, out _),
                        Material = Int(prim, "material", -1),
                    };
                    // POSITION is VEC3, so the vertex count is the float length divided by 3. The
                    // filler arrays below are sized from it.
                    int vertexCount = p.Positions.Length / 3;

                    int normal = Int(attributes, "NORMAL", -1);
                    // A missing attribute gets a zero-filled array of the right length, so later
                    // stages can index Normals and Uvs without null checks.
                    p.Normals = normal >= 0 ? ReadFloats(normal, out _) : new float[vertexCount * 3];

                    int texcoord = Int(attributes, "TEXCOORD_0", -1);
                    p.Uvs = texcoord >= 0 ? ReadFloats(texcoord, out _) : new float[vertexCount * 2];

                    int joints = Int(attributes, "JOINTS_0", -1), weights = Int(attributes, "WEIGHTS_0", -1);
                    // Skinning data is set only when both JOINTS_0 and WEIGHTS_0 exist; otherwise
                    // Joints and Weights keep their VrmPrimitive defaults.
                    if (joints >= 0 && weights >= 0)
                    {
                        p.Joints = ReadJoints(joints);
                        p.Weights = ReadFloats(weights, out _);
                    }

                    int indices = Int(prim, "indices", -1);
                    if (indices >= 0) p.Indices = ReadIndices(indices);
                    else
                    {
                        // A non-indexed primitive gets the sequence 0, 1, ..., n-1, so every
                        // primitive can be drawn through Indices.
                        p.Indices = new uint[vertexCount];
                        for (int i = 0; i < vertexCount; i++) p.Indices[i] = (uint)i;
                    }

                    // Each morph target adds one entry to both lists, using null when that target
                    // lacks POSITION or NORMAL. This keeps list positions equal to the morph index
                    // that expression binds refer to.
                    foreach (var target in Items(Obj(prim, "targets")))
                    {
                        int mp = Int(target, "POSITION", -1), mn = Int(target, "NORMAL", -1);
                        p.MorphPositions.Add(mp >= 0 ? ReadFloats(mp, out _) : null);
                        p.MorphNormals.Add(mn >= 0 ? ReadFloats(mn, out _) : null);
                    }
                    m.Primitives.Add(p);
                }
                model.Meshes.Add(m);
            }
        }

        /// <summary>
        /// Builds one VrmNode per glTF node in order, then sets Parent from the Children lists.
        /// Child indices outside the node list stay in Children but set no Parent.
        /// </summary>
        private void ReadNodes()
        {
            foreach (var n in Items(Array("nodes")))
            {
                var node = new VrmNode { Name = Str(n, "name"), Mesh = Int(n, "mesh", -1), Skin = Int(n, "skin", -1) };
                var matrix = Floats(n, "matrix", []);
                if (matrix.Length == 16)
                {
                    // glTF stores matrices column-major. Passing the 16 numbers in file order to
                    // the row-major Matrix4x4 constructor gives the transpose, which matches
                    // System.Numerics' row-vector convention and puts translation in M41 to M43.
                    // Whether Decompose succeeds is not checked.
                    Matrix4x4.Decompose(new Matrix4x4(
                        matrix[0], matrix[1], matrix[2], matrix[3],
                        matrix[4], matrix[5], matrix[6], matrix[7],
                        matrix[8], matrix[9], matrix[10], matrix[11],
                        matrix[12], matrix[13], matrix[14], matrix[15]), out var s, out var r, out var t);
                    node.Translation = t; node.Rotation = r; node.Scale = s;
                }
                else
                {
                    var t = Floats(n, "translation", 0, 0, 0);
                    var r = Floats(n, "rotation", 0, 0, 0, 1);
                    var s = Floats(n, "scale", 1, 1, 1);
                    node.Translation = new Vector3(t[0], t[1], t[2]);
                    // The TRS rotation is normalized. The matrix path gets its rotation from
                    // Decompose instead.
                    node.Rotation = Quaternion.Normalize(new Quaternion(r[0], r[1], r[2], r[3]));
                    node.Scale = new Vector3(s[0], s[1], s[2]);
                }
                foreach (var child in Items(Obj(n, "children"))) node.Children.Add(child.GetInt32());
                model.Nodes.Add(node);
            }
            // Parents are visited in ascending order, so a node listed as a child by several
            // parents ends up with the highest-numbered one as Parent.
            for (int parent = 0; parent < model.Nodes.Count; parent++)
                foreach (int child in model.Nodes[parent].Children)
                    if ((uint)child < (uint)model.Nodes.Count) model.Nodes[child].Parent = parent;
        }

        /// <summary>
        /// Each skin gets one inverse bind matrix per joint, read in the same transposed layout as
        /// node matrices.
        /// </summary>
        private void ReadSkins()
        {
            foreach (var s in Items(Array("skins")))
            {
                var skin = new VrmSkin();
                foreach (var j in Items(Obj(s, "joints"))) skin.Joints.Add(j.GetInt32());
                int ibm = Int(s, "inverseBindMatrices", -1);
                skin.InverseBindMatrices = new Matrix4x4[skin.Joints.Count];
                if (ibm >= 0)
                {
                    var raw = ReadFloats(ibm, out _);
                    // The loop stops at whichever runs out first, joints or 16-float blocks.
                    // Joints past the accessor's end keep default(Matrix4x4), which is all zeros.
                    for (int i = 0; i < skin.Joints.Count && (i + 1) * 16 <= raw.Length; i++)
                    {
                        int o = i * 16;
                        skin.InverseBindMatrices[i] = new Matrix4x4(
                            raw[o], raw[o + 1], raw[o + 2], raw[o + 3], raw[o + 4], raw[o + 5], raw[o + 6], raw[o + 7],
                            raw[o + 8], raw[o + 9], raw[o + 10], raw[o + 11], raw[o + 12], raw[o + 13], raw[o + 14], raw[o + 15]);
                    }
                }
                else for (int i = 0; i < skin.Joints.Count; i++) skin.InverseBindMatrices[i] = Matrix4x4.Identity;
                model.Skins.Add(skin);
            }
        }

        /// <summary>シーンの根。"scene" の番号（既定 0）のシーンから取り、無ければ親のないノードを根にする。</summary>
        private void ReadScene()
        {
            // Uses the root "scene" index, defaulting to 0. When that scene is missing or lists no
            // nodes, every node with a negative Parent becomes a root.
            int scene = Int(root, "scene", 0);
            var scenes = Array("scenes");
            List<int> roots = new();
            if (scenes.ValueKind == JsonValueKind.Array && scene < scenes.GetArrayLength())
                foreach (var n in Items(Obj(scenes[scene], "nodes"))) roots.Add(n.GetInt32());
            if (roots.Count == 0)
                for (int i = 0; i < model.Nodes.Count; i++)
                    if (model.Nodes[i].Parent < 0) roots.Add(i);
            model.SceneRoots = roots.ToArray();
        }

        // ── VRM の頭 ──

        private void ReadVrmExtension()
        {
            // VRMC_vrm takes precedence when a file carries both extensions. A file with neither
            // is rejected only after all geometry has been read.
            var extensions = Obj(root, "extensions");
            var vrm1 = Obj(extensions, "VRMC_vrm");
            var vrm0 = Obj(extensions, "VRM");
            if (vrm1.ValueKind == JsonValueKind.Object) { ReadVrm1(vrm1); return; }
            if (vrm0.ValueKind == JsonValueKind.Object) { ReadVrm0(vrm0); return; }
            throw new InvalidDataException("VRM の拡張がありません (ただの glTF です)");
        }

        /// <summary>
        /// Reads VRM-1 meta, humanoid bones, expressions, spring bones and look-at settings. Human
        /// bone names are kept exactly as the file's keys.
        /// </summary>
        private void ReadVrm1(JsonElement vrm)
        {
            model.SpecVersion = 1;

            var meta = Obj(vrm, "meta");
            model.Title = Str(meta, "name");
            var authors = new List<string>();
            foreach (var author in Items(Obj(meta, "authors")))
                if (author.ValueKind == JsonValueKind.String) authors.Add(author.GetString() ?? "");
            model.Author = string.Join(", ", authors);
            model.License = new VrmMetaLicense
            {
                AvatarPermission = Str(meta, "avatarPermission"),
                Redistribution = OptBool("allowRedistribution"),
                Modification = Str(meta, "modification"),
                Commercial = Str(meta, "commercialUsage"),
                Violent = OptBool("allowExcessivelyViolentUsage"),
                Sexual = OptBool("allowExcessivelySexualUsage"),
                LicenseUrl = Str(meta, "licenseUrl"),
                Credit = Str(meta, "creditNotation"),
            };

            var humanoid = Obj(Obj(vrm, "humanoid"), "humanBones");
            if (humanoid.ValueKind == JsonValueKind.Object)
                foreach (var bone in humanoid.EnumerateObject())
                {
                    int node = Int(bone.Value, "node", -1);
                    if (node >= 0) model.HumanBones[bone.Name] = node;
                }

            // VRM-1 は "weight" を 0〜1 で書く（0.0 だけ 0〜100 だった）
            var expressions = Obj(vrm, "expressions");
            // Preset expressions are read before custom ones, and TryAdd keeps the first entry, so
            // a custom expression whose name matches a preset's is dropped.
            foreach (var kind in new[] { "preset", "custom" })
            {
                var group = Obj(expressions, kind);
                if (group.ValueKind != JsonValueKind.Object) continue;
                foreach (var expression in group.EnumerateObject())
                {
                    var binds = new List<VrmMorphBind>();
                    foreach (var bind in Items(Obj(expression.Value, "morphTargetBinds")))
                    {
                        // A VRM-1 bind names a node, not a mesh, so it is resolved through that
                        // node's Mesh. Binds on nodes without a mesh are dropped, and an
                        // expression left with no binds is not stored.
                        int node = Int(bind, "node", -1);
                        if (node < 0 || node >= model.Nodes.Count) continue;
                        int mesh = model.Nodes[node].Mesh;
                        if (mesh < 0) continue;
                        binds.Add(new VrmMorphBind(mesh, Int(bind, "index", 0), Float(bind, "weight", 1f)));
                    }
                    if (binds.Count > 0) model.Expressions.TryAdd(expression.Name, binds);
                }
            }

            // The spring data sits in the root-level VRMC_springBone extension, not inside
            // VRMC_vrm.
            ReadSpringBone1();

            var lookAt = Obj(vrm, "lookAt");
            // A missing or non-string type becomes null, which is not "expression", so look-at
            // then counts as bone-driven.
            var lookAtType = Obj(lookAt, "type") is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;
            bool usesBones = lookAtType != "expression";
            // RangeMap fills missing values with inputMaxValue 90 and an outputScale of 10 for
            // bone look-at or 1 for expression look-at.
            if (lookAt.ValueKind == JsonValueKind.Object)
                model.LookAt = new VrmLookAt
                {
                    UsesBones = usesBones,
                    HorizontalOuter = RangeMap(lookAt, "rangeMapHorizontalOuter", usesBones ? 10 : 1),
                    HorizontalInner = RangeMap(lookAt, "rangeMapHorizontalInner", usesBones ? 10 : 1),
                    VerticalDown = RangeMap(lookAt, "rangeMapVerticalDown", usesBones ? 10 : 1),
                    VerticalUp = RangeMap(lookAt, "rangeMapVerticalUp", usesBones ? 10 : 1),
                };

            // Local function reading from this method's meta. A key that is missing or not a JSON
            // boolean gives null.
            bool? OptBool(string name) => Obj(meta, name).ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null, // 書いてない = 未設定（VRM-1 の既定も未設定）
            };
        }

        /// <summary>
        /// Reads VRM-0 data into the same fields that ReadVrm1 fills, renaming and rescaling values
        /// on the way.
        /// </summary>
        private void ReadVrm0(JsonElement vrm)
        {
            model.SpecVersion = 0;
            var meta = Obj(vrm, "meta");
            model.Title = Str(meta, "title");
            model.Author = Str(meta, "author");
            string license = Str(meta, "licenseName");
            // allowedUserName is mapped to the VRM-1 words, with unknown values giving "".
            // Redistribution is null for licenseName "" or "Other", false for
            // "Redistribution_Prohibited", and true for anything else, e.g. "CC_BY". Violent and
            // Sexual map "Allow"/"Disallow" to true/false.
            model.License = new VrmMetaLicense
            {
                // VRM-0 は allowedUserName のほうが「誰が着てよいか」に当たる
                AvatarPermission = Str(meta, "allowedUserName") switch
                {
                    "OnlyAuthor" => "onlyAuthor",
                    "ExplicitlyLicensedPerson" => "onlySeparatelyLicensedPerson",
                    "Everyone" => "everyone",
                    _ => "",
                },
                // 1.0 では再配布そのもの。「Redistribution_Prohibited 以外」なら可と読む
                Redistribution = license is "" or "Other" ? null : license != "Redistribution_Prohibited",
                Commercial = Str(meta, "commercialUssageName"),
                Violent = OptPair("violentUssageName"),
                Sexual = OptPair("sexualUssageName"),
                LicenseName = license,
                LicenseUrl = Str(meta, "otherLicenseUrl"),
            };
            bool? OptPair(string name) => Str(meta, name) switch
            {
                "Allow" => true,
                "Disallow" => false,
                _ => null,
            };

            // VRM-0 lists bones as an array of {bone, node}. Entries missing either are skipped,
            // and a repeated bone name takes the later node.
            foreach (var bone in Items(Obj(Obj(vrm, "humanoid"), "humanBones")))
            {
                string name = Str(bone, "bone");
                int node = Int(bone, "node", -1);
                if (name.Length > 0 && node >= 0) model.HumanBones[name] = node;
            }

            // VRM-0 の重みは 0〜100。0〜1 に直して入れる
            foreach (var group in Items(Obj(Obj(vrm, "blendShapeMaster"), "blendShapeGroups")))
            {
                // presetName is lowercased before matching: "Joy" gives "happy", and "Blink_L"
                // gives "blinkLeft". Names without a mapping pass through lowercased, e.g.
                // "Neutral" becomes "neutral". Custom groups ("unknown" or no preset) keep their
                // own name with its case.
                string name = (Str(group, "presetName").ToLowerInvariant()) switch
                {
                    // 旧名は VRM-1 の名へ寄せる
                    "a" => "aa", "i" => "ih", "u" => "ou", "e" => "ee", "o" => "oh",
                    "joy" => "happy", "sorrow" => "sad", "fun" => "relaxed",
                    "blink_l" => "blinkLeft", "blink_r" => "blinkRight",
                    "unknown" or "" => Str(group, "name"),
                    var other => other,
                };
                var binds = new List<VrmMorphBind>();
                foreach (var bind in Items(Obj(group, "binds")))
                    binds.Add(new VrmMorphBind(Int(bind, "mesh", 0), Int(bind, "index", 0), Float(bind, "weight", 100f) / 100f));
                // TryAdd keeps the first group for a name, so a later group mapped to the same
                // name is ignored.
                if (binds.Count > 0 && name.Length > 0) model.Expressions.TryAdd(name, binds);
            }

            // マテリアルの数字は VRM-1 では glTF 側にある。ここで同じ欄へ流し込む
            int materialIndex = 0;
            foreach (var prop in Items(Obj(vrm, "materialProperties")))
            {
                if (materialIndex >= model.Materials.Count) break;
                var material = model.Materials[materialIndex++];
                string shader = Str(prop, "shader");
                // The VRM/Unlit variants only switch the alpha mode and mark the material unlit.
                // An unlisted variant keeps the glTF alpha mode.
                if (shader.StartsWith("VRM/Unlit", StringComparison.Ordinal))
                {
                    material.Unlit = true;
                    var floats0 = Obj(prop, "floatProperties");
                    switch (shader)
                    {
                        case "VRM/UnlitCutout": material.AlphaMode = VrmAlphaMode.Mask; material.AlphaCutoff = Float(floats0, "_Cutoff", material.AlphaCutoff); break;
                        case "VRM/UnlitTransparent": material.AlphaMode = VrmAlphaMode.Blend; break;
                        case "VRM/UnlitTransparentZWrite": material.AlphaMode = VrmAlphaMode.Blend; material.TransparentWithZWrite = true; break;
                        case "VRM/UnlitTexture": material.AlphaMode = VrmAlphaMode.Opaque; break;
                    }
                }

                if (shader == "VRM/MToon") ReadMToon0(material, prop);
                // Runs after ReadMToon0, so any alpha-mode change is already in. A positive
                // renderQueue moves RenderQueueOffset by its difference from material.RenderQueue;
                // e.g. a file value of 3001 against 3000 adds 1. Zero or a missing value leaves it
                // unchanged.
                int queue = Int(prop, "renderQueue", 0);
                if (queue > 0) material.RenderQueueOffset += queue - material.RenderQueue;
            }

            ReadSpringBone0(Obj(vrm, "secondaryAnimation"));

            // The comparison with "BlendShape" ignores case, and any other value means bone
            // look-at. Each of the four ranges defaults to xRange 90, with yRange 10 for bones or
            // 1 for blend shapes, matching VRM-1's defaults.
            var firstPerson = Obj(vrm, "firstPerson");
            if (firstPerson.ValueKind == JsonValueKind.Object)
            {
                bool bone = !string.Equals(Str(firstPerson, "lookAtTypeName"), "BlendShape", StringComparison.OrdinalIgnoreCase);
                // 角度に対する出力比（VRM-1 では同じ量に rangeMap の outputScale が入る）
                model.LookAt = new VrmLookAt
                {
                    UsesBones = bone,
                    HorizontalOuter = new(Float(Obj(firstPerson, "lookAtHorizontalOuter"), "xRange", 90), Float(Obj(firstPerson, "lookAtHorizontalOuter"), "yRange", bone ? 10 : 1)),
                    HorizontalInner = new(Float(Obj(firstPerson, "lookAtHorizontalInner"), "xRange", 90), Float(Obj(firstPerson, "lookAtHorizontalInner"), "yRange", bone ? 10 : 1)),
                    VerticalDown = new(Float(Obj(firstPerson, "lookAtVerticalDown"), "xRange", 90), Float(Obj(firstPerson, "lookAtVerticalDown"), "yRange", bone ? 10 : 1)),
                    VerticalUp = new(Float(Obj(firstPerson, "lookAtVerticalUp"), "xRange", 90), Float(Obj(firstPerson, "lookAtVerticalUp"), "yRange", bone ? 10 : 1)),
                };
            }
        }

        /// <summary>
        /// Copies VRM-0 MToon material properties onto the VrmMaterial. Colours come from
        /// vectorProperties and go through SrgbToLinear, while texture properties hold glTF texture
        /// indices that Tex turns into image indices.
        /// </summary>
        private void ReadMToon0(VrmMaterial material, JsonElement props)
        {
            var f = Obj(props, "floatProperties");
            var v = Obj(props, "vectorProperties");
            var t = Obj(props, "textureProperties");
            float F(string name, float fallback) => Float(f, name, fallback);
            Vector3 Color(string name, Vector3 fallback)
            {
                var a = Floats(v, name, []);
                return a.Length >= 3 ? SrgbToLinear(new Vector3(a[0], a[1], a[2])) : fallback;
            }
            int Tex(string name)
            {
                int index = Int(t, name, -1);
                var textures = Array("textures");
                return index >= 0 && textures.ValueKind == JsonValueKind.Array && index < textures.GetArrayLength()
                    ? Int(textures[index], "source", -1) : -1;
            }

            material.MToon = true;
            material.MToon0 = true;
            material.Unlit = false;
            // Without _BlendMode the value -1 matches no case, so the alpha mode from glTF or the
            // Unlit step stays.
            switch ((int)F("_BlendMode", -1))
            {
                case 0: material.AlphaMode = VrmAlphaMode.Opaque; break;
                case 1: material.AlphaMode = VrmAlphaMode.Mask; break;
                case 2: material.AlphaMode = VrmAlphaMode.Blend; break;
                case 3: material.AlphaMode = VrmAlphaMode.Blend; material.TransparentWithZWrite = true; break; // Transparent + ZWrite
            }
            material.AlphaCutoff = F("_Cutoff", material.AlphaCutoff);

            var color = Floats(v, "_Color", []);
            // Only the RGB of _Color is converted to linear; alpha is copied as is.
            if (color.Length >= 4) material.BaseColor = new Vector4(SrgbToLinear(new Vector3(color[0], color[1], color[2])), color[3]);
            // Replaces the glTF base texture only when _MainTex points at a valid texture.
            if (Tex("_MainTex") is var baseIndex && baseIndex >= 0) material.BaseColorImage = baseIndex;

            material.ShadeColor = Color("_ShadeColor", new Vector3(0.97f, 0.81f, 0.86f));
            material.ShadeImage = Tex("_ShadeTexture");
            material.ShadingShift = F("_ShadeShift", 0f);
            material.ShadingToony = F("_ShadeToony", 0.9f);
            material.ShadingShiftImage = Tex("_ShadingGradeTexture");       // VRM-0 ではシフト側のテクスチャ
            material.ShadingGradeRate = F("_ShadingGradeRate", 1f);
            // VRM-0's indirect light intensity fills the same field as VRM-1's
            // giEqualizationFactor, with 0.1 as the fallback instead of 0.9.
            material.GiEqualization = F("_IndirectLightIntensity", 0.1f);
            material.LightColorAttenuation = F("_LightColorAttenuation", 0f);

            material.RimColor = Color("_RimColor", Vector3.Zero);           // VRM-0 は既定が黒
            material.RimFresnelPower = F("_RimFresnelPower", 1f);           // VRM-1 の既定 5 とは違う
            material.RimLift = F("_RimLift", 0f);
            material.RimLightingMix = F("_RimLightingMix", 0f);
            material.RimImage = Tex("_RimTexture");
            material.MatcapColor = Vector3.One;                              // VRM-0 は無条件に足す
            material.MatcapImage = Tex("_SphereAdd");

            material.EmissionColor = Color("_EmissionColor", Vector3.Zero);
            material.EmissionImage = Tex("_EmissionMap");
            int bump = Tex("_BumpMap");
            if (bump >= 0) { material.NormalImage = bump; material.NormalScale = F("_BumpScale", 1f); }

            // For example, _OutlineWidth 0.5 (cm) gives 0.005. World mode uses that value, while
            // Screen mode halves it to 0.0025 and keeps _OutlineScaledMaxDistance at 0.01 or more.
            float width = F("_OutlineWidth", 0f) * 0.01f; // VRM-0 は cm 単位
            material.OutlineMode = (int)F("_OutlineWidthMode", 0) switch
            {
                1 => VrmOutlineMode.World,
                2 => VrmOutlineMode.Screen,
                _ => VrmOutlineMode.None,
            };
            if (material.OutlineMode == VrmOutlineMode.World) material.OutlineWidth = width;
            if (material.OutlineMode == VrmOutlineMode.Screen)
            {
                material.OutlineWidth = width * 0.5f;
                material.OutlineScaledMaxDistance = Math.Max(F("_OutlineScaledMaxDistance", 1f), 0.01f);
            }
            material.OutlineWidthImage = Tex("_OutlineWidthTexture");
            material.OutlineColor = Color("_OutlineColor", Vector3.Zero);
            // The outline lighting mix is only taken when _OutlineColorMode is 1; any other mode
            // gives 0.
            material.OutlineLightingMix = (int)F("_OutlineColorMode", 0) == 1 ? F("_OutlineLightingMix", 1f) : 0f;

            material.UvAnimMaskImage = Tex("_UvAnimMaskTexture");
            material.UvAnimMaskChannelBlue = false;                          // VRM-0 は赤を見る
            material.UvScrollX = F("_UvAnimScrollX", 0f);
            material.UvScrollY = F("_UvAnimScrollY", 0f);
            material.UvRotation = F("_UvAnimRotation", 0f);

            // Without _CullMode the fallback follows glTF doubleSided: 0 when double-sided, 2
            // otherwise.
            material.CullMode = (int)F("_CullMode", material.DoubleSided ? 0 : 2);

            // Used only when no KHR_texture_transform was given. Example: (0, 0, 2, 2) gives u' =
            // 2u and v' = 2v + (1 - 2 - 0) = 2v - 1, since the V axis is flipped. (0, 0, 1, 1)
            // leaves Identity in place.
            var main = Floats(v, "_MainTex", []);
            if (main.Length >= 4 && material.UvTransform.IsIdentity)
            {
                // _MainTex は (平行移動x, 平行移動y, 倍率x, 倍率y)。glTF は上下が逆
                if (main[0] != 0 || main[1] != 0 || main[2] != 1 || main[3] != 1)
                    material.UvTransform = new Matrix3x2(
                        main[2], 0,
                        0, main[3],
                        main[0], 1 - main[3] - main[1]);
            }
        }

        /// <summary>
        /// Reads VRM-0 secondaryAnimation. Collider offsets and gravity directions have Z negated
        /// to move from VRM-0's -Z-facing space, and every collider in a group uses the group's
        /// node.
        /// </summary>
        private void ReadSpringBone0(JsonElement secondary)
        {
            foreach (var group in Items(Obj(secondary, "colliderGroups")))
            {
                var collider = new VrmColliderGroup();
                int node = Int(group, "node", -1);
                foreach (var c in Items(Obj(group, "colliders")))
                {
                    var o = Obj(c, "offset");
                    collider.Colliders.Add(new VrmCollider
                    {
                        Node = node,
                        Offset = new Vector3(Float(o, "x", 0), Float(o, "y", 0), -Float(o, "z", 0)),
                        Radius = Float(c, "radius", 0.05f),
                    });
                }
                model.ColliderGroups.Add(collider);
            }

            // Spring groups refer to collider groups by position in model.ColliderGroups. Only one
            // VRM reader runs per model, so those positions match the file.
            foreach (var group in Items(Obj(secondary, "boneGroups")))
            {
                var gravityDir = Obj(group, "gravityDir");
                // Keys are read as spelled in the file. The fallbacks are stiffness 1,
                // gravityPower 0, gravityDir (0, -1, 0), dragForce 0.4 and hitRadius 0.02.
                var settings = new VrmSpringSettings(
                    Float(group, "stiffiness", 1f),
                    Float(group, "gravityPower", 0f),
                    new Vector3(Float(gravityDir, "x", 0), Float(gravityDir, "y", -1), -Float(gravityDir, "z", 0)),
                    Float(group, "dragForce", 0.4f),
                    Float(group, "hitRadius", 0.02f));
                // Sets TreeRoots, which VRM-1 springs leave at its default. Every listed bone
                // shares this group's settings.
                var spring = new VrmSpring { TreeRoots = true, Settings = settings };
                foreach (var b in Items(Obj(group, "bones")))
                    spring.Joints.Add(new VrmSpringJoint(b.GetInt32(), settings));
                foreach (var g in Items(Obj(group, "colliderGroups"))) spring.ColliderGroups.Add(g.GetInt32());
                // A group with no bones is not stored, whereas VRM-1 springs need at least two
                // joints.
                if (spring.Joints.Count > 0) model.Springs.Add(spring);
            }
        }

        /// <summary>
        /// The fallbacks are inputMaxValue 90 and the caller's outputScale.
        /// </summary>
        private VrmLookAtRange RangeMap(JsonElement lookAt, string name, float output)
        {
            var range = Obj(lookAt, name);
            return new VrmLookAtRange(Float(range, "inputMaxValue", 90), Float(range, "outputScale", output));
        }

        /// <summary>
        /// Decodes all colliders into a local list first, so groups can point at them by index. A
        /// collider with both shapes is read as a sphere; one with neither gets zero offset, zero
        /// radius and IsCapsule false.
        /// </summary>
        private void ReadSpringBone1()
        {
            var springBone = Obj(Obj(root, "extensions"), "VRMC_springBone");
            if (springBone.ValueKind != JsonValueKind.Object) return;

            var colliders = new List<VrmCollider>();
            foreach (var c in Items(Obj(springBone, "colliders")))
            {
                var shape = Obj(c, "shape");
                var sphere = Obj(shape, "sphere");
                var capsule = Obj(shape, "capsule");
                var s = sphere.ValueKind == JsonValueKind.Object ? sphere : capsule;
                var o = Floats(s, "offset", 0, 0, 0);
                var tail = Floats(s, "tail", 0, 0, 0);
                colliders.Add(new VrmCollider
                {
                    Node = Int(c, "node", -1),
                    Offset = new Vector3(o[0], o[1], o[2]),
                    Radius = Float(s, "radius", 0),
                    IsCapsule = capsule.ValueKind == JsonValueKind.Object,
                    Tail = new Vector3(tail[0], tail[1], tail[2]),
                });
            }
            foreach (var g in Items(Obj(springBone, "colliderGroups")))
            {
                var group = new VrmColliderGroup();
                foreach (var c in Items(Obj(g, "colliders")))
                    if (c.GetInt32() is int i && (uint)i < (uint)colliders.Count) group.Colliders.Add(colliders[i]);
                model.ColliderGroups.Add(group);
            }

            foreach (var s in Items(Obj(springBone, "springs")))
            {
                var spring = new VrmSpring();
                foreach (var j in Items(Obj(s, "joints")))
                {
                    // Per-joint settings without a Z flip, since VRM-1 already uses glTF axes. The
                    // fallbacks are gravityDir (0, -1, 0), dragForce 0.5 and hitRadius 0.
                    var g = Floats(j, "gravityDir", 0, -1, 0);
                    spring.Joints.Add(new VrmSpringJoint(Int(j, "node", -1), new VrmSpringSettings(
                        Float(j, "stiffness", 1), Float(j, "gravityPower", 0),
                        new Vector3(g[0], g[1], g[2]), Float(j, "dragForce", 0.5f), Float(j, "hitRadius", 0))));
                }
                foreach (var g in Items(Obj(s, "colliderGroups"))) spring.ColliderGroups.Add(g.GetInt32());
                // A spring with zero or one joint is not stored.
                if (spring.Joints.Count > 1) model.Springs.Add(spring);
            }
        }
    }
}
