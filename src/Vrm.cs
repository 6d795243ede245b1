/*
 * Holds an avatar model in memory as plain classes and records: a node hierarchy, meshes split
 * into primitives with flat vertex arrays and morph targets, skins, materials, license metadata,
 * look-at ranges, spring chains and colliders. Types refer to one another through integer list
 * indices rather than object references, and many of those index fields default to -1. Three
 * members compute anything. SkinningAt blends a vertex's joint matrices from a palette the caller
 * supplies. RenderQueue derives a draw order from the alpha mode. VrmLookAtRange.Map scales a gaze
 * angle into an output amount.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;

namespace PribeZa;

internal sealed class VrmNode
{
    public string Name { get; init; } = "";
    public Vector3 Translation { get; set; } = Vector3.Zero;
    public Quaternion Rotation { get; set; } = Quaternion.Identity;
    public Vector3 Scale { get; set; } = Vector3.One;
    /// <summary>
    /// Parent is the index of the parent node and stays -1 until it is assigned. Nothing here keeps
    /// Parent and Children consistent, so whoever builds the tree must set both.
    /// </summary>
    public int Parent { get; set; } = -1;
    public List<int> Children { get; } = [];
    public int Mesh { get; init; } = -1;
    public int Skin { get; init; } = -1;
}

internal sealed class VrmMesh
{
    public string Name { get; init; } = "";
    public List<VrmPrimitive> Primitives { get; } = [];
}

internal sealed class VrmPrimitive
{
    /// <summary>
    /// Positions is a flat float array with three floats per vertex, so vertex i starts at index i
    /// * 3.
    /// </summary>
    public float[] Positions = Array.Empty<float>();
    public float[] Normals = Array.Empty<float>();
    public float[] Uvs = Array.Empty<float>();
    public List<float[]> MorphPositions { get; } = [];
    public List<float[]> MorphNormals { get; } = [];
    public uint[] Indices = Array.Empty<uint>();
    public int Material = -1;
    /// <summary>
    /// This uses integer division: 9 floats give 3 vertices, and a trailing partial triple is
    /// ignored.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    /// <summary>
    /// Joints and Weights hold four slots per vertex, read from vertex * 4 through vertex * 4 + 3.
    /// They may be null, but both must be set before SkinningAt is called.
    /// </summary>
    public ushort[]? Joints;
    public float[]? Weights;

    /// <summary>
    /// The vertex's skinning matrix: its four joint matrices blended by weight, leaving out joint
    /// slots past the palette (the skin's joint list).
    /// </summary>
    public Matrix4x4 SkinningAt(int vertex, Matrix4x4[] palette)
    {
        // The sum starts from the all-zero matrix and adds each weighted joint matrix, so the
        // weights are not renormalised. If every slot is skipped the result is zero, and weights
        // summing to 0.8 scale the vertex by 0.8. For vertex 2 the loop reads slots 8 to 11.
        var m = default(Matrix4x4);
        for (int k = vertex * 4; k < vertex * 4 + 4; k++)
            if (Joints![k] < palette.Length)
                m += palette[Joints[k]] * Weights![k];
        return m;
    }
}

internal sealed class VrmSkin
{
    public List<int> Joints { get; } = [];
    public Matrix4x4[] InverseBindMatrices = Array.Empty<Matrix4x4>();
}

internal sealed class VrmMaterial
{
    public string Name { get; init; } = "";
    public Vector4 BaseColor { get; set; } = Vector4.One;
    public int BaseColorImage { get; set; } = -1;
    public Matrix3x2 UvTransform { get; set; } = Matrix3x2.Identity;
    public float AlphaCutoff { get; set; } = 0.5f;
    public VrmAlphaMode AlphaMode { get; set; }
    public bool DoubleSided { get; set; }
    public int CullMode { get; set; } = -1;
    public bool Unlit { get; set; }

    public bool TransparentWithZWrite { get; set; }
    public int RenderQueueOffset { get; set; }
    public int RenderQueue
    {
        get
        {
            // For example, Blend with TransparentWithZWrite and RenderQueueOffset 5 gives 2501 + 5
            // = 2506. Any mode other than Mask or Blend starts at 2000.
            int baseQueue = AlphaMode switch
            {
                VrmAlphaMode.Mask => 2450,
                VrmAlphaMode.Blend => TransparentWithZWrite ? 2501 : 3000,
                _ => 2000
            };
            return baseQueue + RenderQueueOffset;
        }
    }

    public bool MToon { get; set; }
    public bool MToon0 { get; set; }
    public Vector3 ShadeColor { get; set; } = Vector3.One;
    public int ShadeImage { get; set; } = -1;
    public float ShadingToony { get; set; } = 0.9f;
    public float ShadingShift { get; set; } = 0f;
    public int ShadingShiftImage { get; set; } = -1;
    public float ShadingShiftScale { get; set; } = 1f;
    public float ShadingGradeRate { get; set; } = 1f;
    public float LightColorAttenuation { get; set; } = 0f;
    public float GiEqualization { get; set; } = 0.9f;
    public float RimFresnelPower { get; set; } = 5f;
    public Vector3 RimColor { get; set; } = Vector3.Zero;
    public float RimLift { get; set; }
    public float RimLightingMix { get; set; } = 1f;
    public int RimImage { get; set; } = -1;
    public Vector3 MatcapColor { get; set; } = Vector3.One;
    public int MatcapImage { get; set; } = -1;
    public Vector3 EmissionColor { get; set; } = Vector3.Zero;
    public int EmissionImage { get; set; } = -1;
    public int NormalImage { get; set; } = -1;
    public float NormalScale { get; set; } = 1f;
    public VrmOutlineMode OutlineMode { get; set; }
    public float OutlineWidth { get; set; }
    public int OutlineWidthImage { get; set; } = -1;
    public float OutlineScaledMaxDistance { get; set; } = 1f;
    public Vector3 OutlineColor { get; set; } = Vector3.Zero;
    public float OutlineLightingMix { get; set; } = 1f;
    public int UvAnimMaskImage { get; set; } = -1;
    public bool UvAnimMaskChannelBlue { get; set; }
    public float UvScrollX { get; set; }
    public float UvScrollY { get; set; }
    public float UvRotation { get; set; }
}

internal readonly record struct VrmMorphBind(int Mesh, int Morph, float Weight);

internal sealed class VrmMetaLicense
{
    public string AvatarPermission { get; init; } = "";
    public bool? Redistribution { get; init; }
    public bool? Violent { get; init; }
    public bool? Sexual { get; init; }
    public string Modification { get; init; } = "";
    public string Commercial { get; init; } = "";
    public string LicenseName { get; init; } = "";
    public string LicenseUrl { get; init; } = "";
    public string Credit { get; init; } = "";
}

internal readonly record struct VrmLookAtRange(float InputMax, float Output)
{
    /// <summary>
    /// Only the magnitude of the angle counts. With InputMax 90 and Output 10, -45 degrees gives
    /// 0.5 * 10 = 5, and anything past 90 caps at 10. A non-positive InputMax returns 0 instead of
    /// being divided by.
    /// </summary>
    public float Map(float degrees) =>
        InputMax <= 0f ? 0f : Math.Clamp(Math.Abs(degrees) / InputMax, 0f, 1f) * Output;
}

internal sealed class VrmLookAt
{
    public bool UsesBones { get; init; } = true;
    public VrmLookAtRange HorizontalOuter { get; init; } = new(90f, 10f);
    public VrmLookAtRange HorizontalInner { get; init; } = new(90f, 10f);
    public VrmLookAtRange VerticalDown { get; init; } = new(90f, 10f);
    public VrmLookAtRange VerticalUp { get; init; } = new(90f, 10f);
}

internal readonly record struct VrmSpringSettings(
    float Stiffness,
    float GravityPower,
    Vector3 GravityDir,
    float DragForce,
    float HitRadius);

/// <summary>
/// This pairs a node index with settings of its own, separate from the Settings held on VrmSpring.
/// </summary>
internal readonly record struct VrmSpringJoint(int Node, VrmSpringSettings Settings);

internal sealed class VrmSpring
{
    public VrmSpringSettings Settings { get; init; }
    public bool TreeRoots { get; init; }
    public List<VrmSpringJoint> Joints { get; } = [];
    public List<int> ColliderGroups { get; } = [];
}

internal sealed class VrmCollider
{
    public int Node { get; init; }
    public Vector3 Offset { get; init; }
    public float Radius { get; init; }
    public bool IsCapsule { get; init; }
    public Vector3 Tail { get; init; }
}

internal sealed class VrmColliderGroup
{
    public List<VrmCollider> Colliders { get; } = [];
}
