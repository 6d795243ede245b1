/*
 * Holds the Direct3D 11 objects needed to draw VRM models with MToon shading: one embedded HLSL
 * string with vertex and pixel entry points, the input layout, four constant buffers, rasterizer,
 * blend and depth states, a sampler and two 1×1 textures. All of these are get-only properties,
 * and Dispose releases them together with the context and device. The four nested structs are the
 * CPU images of cbuffers b0–b3, so their field order and sizes must match the HLSL declarations
 * byte for byte. System.Numerics matrices are laid out row by row and multiply row vectors, which
 * is why the shader declares its matrices row_major and writes mul(v, M).
 */
using System;
using System.Numerics;
using System.Text;
using Microsoft.Graphics.Canvas;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

using D3DCompiler = Vortice.D3DCompiler.Compiler;
using D3DVec4 = System.Numerics.Vector4;
using D3DTexture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace PribeZa;

/// <summary>
/// ワールドに置く VRM を Direct3D 11 で描くための道具一式 (シェーダー・定数バッファ・描画の状態)。
/// <list type="bullet">
/// <item>骨の行列は構造化バッファで渡し、頂点は GPU で 4 本の重みで混ぜる。
/// スキンの無いメッシュは節の行列をそのまま使う。</item>
/// <item>MToon は 0.x と 1.0 の両方の式を持つ。</item>
/// <item>揺れもの (布・髪) の頂点は体のカプセルの外へ押し出す (<see cref="PushData"/>)。</item>
/// </list>
/// </summary>
internal sealed partial class WorldVrmGpu : IDisposable
{
    /// <summary>
    /// Holds the entry points VS, VSOutline, PS and PSOutline, which Compile builds one at a time.
    /// The push step finds the nearest point on each enabled capsule segment and moves the vertex
    /// outward by inside × weight, where inside = radius + layer thickness − allowed depth −
    /// distance. For example, radius 0.1, thickness 0, allowance 0, distance 0.06 and weight 1 move
    /// the vertex 0.04, onto the surface. In cutout mode Finish turns alpha into a sample mask of
    /// 2^round(alpha × samples) − 1, so alpha 0.5 with 4 samples covers the two low samples.
    /// </summary>
    private const string ShaderSource = """

cbuffer Frame : register(b0)
{
    row_major float4x4 ViewProj;
    row_major float4x4 View;
    float4 LightDir;    // モデル空間、光の来る向き
    float4 LightColor;
    float4 Ambient;
    float4 ViewDir;     // モデル空間、カメラへ向かう向き
    float4 Screen;      // x = 高さ / 幅, y = 時刻 (秒), z = MSAA の標本の数
};
cbuffer Material : register(b1)
{
    float4 BaseColor;
    float4 ShadeColor;  // w = 1 なら MToon 0.x の式
    float4 Shading;     // x shift, y toony, z shift の画像の効き (0.x は _ShadingGradeRate), w 環境光
    float4 Flags;       // x 透明の扱い (0 不透明 / 1 切り抜き / 2 半透明), y 閾値, z 影なし, w 光の色の弱め
    float4 Rim;         // rgb 色, w フレネルの累乗
    float4 Rim2;        // x 持ち上げ, y 光を混ぜる量, z MatCap あり, w 法線マップあり
    float4 Matcap;      // rgb, w 法線マップの強さ
    float4 Emission;
    float4 Outline;     // rgb 色, w 光を混ぜる量
    float4 Outline2;    // x 0 なし / 1 ワールド / 2 画面, y 幅, z 1 なら 1.0 の正面での弱め方 (1 − z²), w 幅の画像あり
    float4 UvAnim;      // x, y スクロール, z 回転 (回/秒), w マスクは b
    float4 UvT0;        // uv' = uv.x * UvT0.xy + uv.y * UvT0.zw + UvT1.xy
    float4 UvT1;
};
Texture2D BaseTex : register(t0);
Texture2D ShadeTex : register(t1);
Texture2D ShiftTex : register(t2);
Texture2D RimTex : register(t3);
Texture2D MatcapTex : register(t4);
Texture2D EmissionTex : register(t5);
Texture2D NormalTex : register(t6);
Texture2D OutlineTex : register(t7);
Texture2D UvMaskTex : register(t8);
SamplerState Samp : register(s0);

// スキンは GPU で: 骨の行列を構造化バッファで渡し、頂点ごとに 4 本の重みで混ぜる。
// スキンの無い (節に付いた) メッシュは NodeMatrix をそのまま使う。
cbuffer DrawData : register(b2) { row_major float4x4 NodeMatrix; float4 DrawFlags; };
struct JointMatrix { row_major float4x4 m; };
StructuredBuffer<JointMatrix> Joints : register(t9);

// 揺れもの (布・髪) の頂点を体のカプセルの外へ出す (Doc/world_vrm_penetration_study_2026-11.md §6。段 2)。
// 頂点ごとに push0 = (押す重み, 分け, 許すカプセル 1, 許す深さ 1)、push1 = (許すカプセル 2, 許す深さ 2, 重ね着の層の厚み)。
// 分け: 0 スカート・腰 / 1 髪・頭 / 2 その他。**CPU の写し WorldVrmInstance.PushVertex と同じ式に保つ** (試験はそちらで測る)
cbuffer Push : register(b3)
{
    float4 PushInfo;        // x = カプセルの数 (0 なら押さない)
    uint4 PushGroups;       // 分けごとに押すカプセルのビット (x スカート・腰, y 髪・頭, z その他)
    float4 CapA[16];        // xyz 始まり (モデル空間), w 半径 (余白込み)
    float4 CapB[16];        // xyz 終わり
};

struct VSIn { float3 pos : POSITION; float3 nrm : NORMAL; float2 uv : TEXCOORD0; uint4 j : BLENDINDICES; float4 w : BLENDWEIGHT;
              float4 push0 : TEXCOORD1; float4 push1 : TEXCOORD2; };
struct PSIn { float4 pos : SV_Position; float3 nrm : NORMAL; float2 uv : TEXCOORD0; float3 mpos : TEXCOORD1; };

float3 ToLinear(float3 c) { return pow(max(c, 0), 2.2); }
float3 ToGamma(float3 c) { return pow(max(c, 0), 1.0 / 2.2); }
float2 MainUv(float2 uv) { return uv.x * UvT0.xy + uv.y * UvT0.zw + UvT1.xy; }

void Skin(VSIn i, out float3 p, out float3 n)
{
    float4x4 m = NodeMatrix;
    if (DrawFlags.x > 0.5)
        m = Joints[i.j.x].m * i.w.x + Joints[i.j.y].m * i.w.y + Joints[i.j.z].m * i.w.z + Joints[i.j.w].m * i.w.w;
    p = mul(float4(i.pos, 1), m).xyz;
    n = mul(float4(i.nrm, 0), m).xyz;
    if (PushInfo.x > 0.5 && i.push0.x > 0)
    {
        uint mask = i.push0.y < 0.5 ? PushGroups.x : (i.push0.y < 1.5 ? PushGroups.y : PushGroups.z);
        int count = (int)PushInfo.x;
        [loop] for (int c = 0; c < count; c++)
        {
            if ((mask & (1u << (uint)c)) == 0) continue;
            float3 ab = CapB[c].xyz - CapA[c].xyz;
            float t = saturate(dot(p - CapA[c].xyz, ab) / max(dot(ab, ab), 1e-10));
            float3 e = p - (CapA[c].xyz + ab * t);
            float d = length(e);
            float allow = abs(i.push0.z - c) < 0.5 ? i.push0.w : (abs(i.push1.x - c) < 0.5 ? i.push1.y : 0);
            float inside = CapA[c].w + i.push1.z - allow - d;
            if (inside > 0 && d > 1e-6) p += e / d * (inside * i.push0.x);
        }
    }
}

PSIn VS(VSIn i)
{
    PSIn o;
    float3 p, n;
    Skin(i, p, n);
    o.pos = mul(float4(p, 1), ViewProj);
    o.nrm = n;
    o.uv = i.uv;
    o.mpos = p;
    return o;
}

PSIn VSOutline(VSIn i)
{
    PSIn o;
    float3 p, sn;
    Skin(i, p, sn);
    float3 n = normalize(sn);
    float width = Outline2.y;
    if (Outline2.w > 0.5) width *= OutlineTex.SampleLevel(Samp, MainUv(i.uv), 0).r;
    if (Outline2.x < 1.5)
    {
        o.pos = mul(float4(p + n * width, 1), ViewProj);
    }
    else
    {
        o.pos = mul(float4(p, 1), ViewProj);
        float3 vn = normalize(mul(float4(n, 0), View).xyz);
        float2 cn = mul(float4(n, 0), ViewProj).xy;
        float len = length(cn);
        if (len > 1e-6)
        {
            cn /= len;
            cn.x *= Screen.x;
            // 正面を向いた所は押し出さない (縁だけに線が出る。MToon と同じ。0.x は 1 − |z|、1.0 は 1 − z²)
            o.pos.xy += cn * (2 * width) * o.pos.w * saturate(1 - (Outline2.z > 0.5 ? vn.z * vn.z : abs(vn.z)));
        }
    }
    o.nrm = sn;
    o.uv = i.uv;
    o.mpos = p;
    return o;
}

float3 Perturb(float3 n, float3 p, float2 uv, float3 m, float scale)
{
    float3 dp1 = ddx(p), dp2 = ddy(p);
    float2 duv1 = ddx(uv), duv2 = ddy(uv);
    float3 dp2perp = cross(dp2, n), dp1perp = cross(n, dp1);
    float3 t = dp2perp * duv1.x + dp1perp * duv2.x;
    float3 b = dp2perp * duv1.y + dp1perp * duv2.y;
    float inv = rsqrt(max(max(dot(t, t), dot(b, b)), 1e-20));
    m.xy *= scale;
    // glTF の法線マップは緑が「上」(v が減る向き)
    return normalize(t * inv * m.x - b * inv * m.y + n * m.z);
}

float4 Shade(PSIn i, float3 n, bool outline)
{
    float2 uv = MainUv(i.uv);
    if (any(UvAnim.xyz != 0))
    {
        float4 mask = UvMaskTex.Sample(Samp, uv);
        float t = (UvAnim.w > 0.5 ? mask.b : mask.r) * Screen.y;
        uv += UvAnim.xy * t;
        float a = UvAnim.z * 6.2831853 * t;
        float c = cos(a), s = sin(a);
        float2 d = uv - 0.5;
        uv = float2(c * d.x - s * d.y, s * d.x + c * d.y) + 0.5;
    }
    float4 tex = BaseTex.Sample(Samp, uv);
    float4 lit = float4(ToLinear(tex.rgb), tex.a) * BaseColor;
    float alpha = lit.a;
    if (Flags.x < 0.5) alpha = 1;
    else if (Flags.x < 1.5)
    {
        // 切り抜き: 閾値をまたぐ 1 画素ぶんを覆う割合にして、MSAA の標本で抜く (Finish が SV_Coverage にする)。
        // 閾値だけで捨てると、縮めて描いた髪の先やまつ毛が階段状にちぎれる (MToon 1.0 の AlphaToMask と同じ考え)
        float edge = (alpha - Flags.y) / max(fwidth(alpha), 1e-4) + 0.5;
        if (edge <= 0) discard;
        alpha = saturate(edge);
    }
    else if (alpha < 0.004) discard;
    if (Flags.z > 0.5) return float4(outline ? Outline.rgb * lerp(1, lit.rgb, Outline.w) : lit.rgb, alpha);

    if (Rim2.w > 0.5) n = Perturb(n, i.mpos, uv, NormalTex.Sample(Samp, uv).xyz * 2 - 1, Matcap.w);
    float3 l = LightDir.xyz;
    float3 v = ViewDir.xyz;
    float nl = dot(n, l);
    float shift = ShiftTex.Sample(Samp, uv).r;
    float intensity;
    if (ShadeColor.w > 0.5)
    {
        // MToon 0.x
        float grade = 1 - Shading.z * (1 - shift);
        intensity = (nl * 0.5 + 0.5) * grade * 2 - 1;
        float maxT = lerp(1, Shading.x, Shading.y);
        float minT = Shading.x;
        intensity = saturate((intensity - minT) / max(1e-5, maxT - minT));
    }
    else
    {
        // MToon 1.0
        float s = nl + Shading.x + shift * Shading.z;
        float lo = -1 + Shading.y, hi = 1 - Shading.y;
        intensity = saturate((s - lo) / max(1e-5, hi - lo));
    }
    float3 shade = ShadeColor.rgb * ToLinear(ShadeTex.Sample(Samp, uv).rgb);
    float3 lighting = LightColor.rgb;
    lighting = lerp(lighting, max(1e-5, max(lighting.r, max(lighting.g, lighting.b))), Flags.w);
    float3 col = lerp(shade, lit.rgb, intensity) * lighting;
    float3 gi = Ambient.rgb;
    col += gi * lit.rgb;
    if (ShadeColor.w > 0.5) col = min(col, lit.rgb);

    float3 rimLighting = lerp(1, lighting + gi, Rim2.y);
    float3 rim = pow(saturate(1 - dot(n, v) + Rim2.x), max(Rim.w, 1e-3)) * Rim.rgb;
    float3 matcap = 0;
    if (Rim2.z > 0.5)
    {
        float3 x = normalize(float3(v.z, 0, -v.x));
        float3 y = cross(v, x);
        float2 muv = float2(dot(x, n), -dot(y, n)) * 0.5 + 0.5;
        matcap = Matcap.rgb * ToLinear(MatcapTex.Sample(Samp, muv).rgb);
    }
    float3 rimTex = ToLinear(RimTex.Sample(Samp, uv).rgb);
    if (!outline)
    {
        if (ShadeColor.w > 0.5) col += rim * rimTex * rimLighting + matcap;
        else col += (rim + matcap) * rimTex * rimLighting;
    }
    col += Emission.rgb * ToLinear(EmissionTex.Sample(Samp, uv).rgb);
    if (outline) col = Outline.rgb * lerp(1, col, Outline.w);
    return float4(col, alpha);
}

// sRGB へ戻して乗算済みアルファで書く。切り抜きは不透明として書き、覆う割合は MSAA の標本の数で表す。
// (ここに局所変数を置くと fxc が 'invalid access of unbound variable' で落ちるので、式だけで書く)
float4 Finish(float4 c, out uint coverage)
{
    coverage = Flags.x > 0.5 && Flags.x < 1.5 ? (uint)(exp2(round(saturate(c.a) * Screen.z)) - 1) : 0xFFFFFFFFu;
    return Flags.x > 0.5 && Flags.x < 1.5 ? float4(ToGamma(c.rgb), 1) : float4(ToGamma(c.rgb) * c.a, c.a);
}

float4 PS(PSIn i, bool front : SV_IsFrontFace, out uint coverage : SV_Coverage) : SV_Target
{
    float3 n = normalize(front ? i.nrm : -i.nrm);
    return Finish(Shade(i, n, false), coverage);
}

float4 PSOutline(PSIn i, out uint coverage : SV_Coverage) : SV_Target
{
    return Finish(Shade(i, normalize(i.nrm), true), coverage);
}

""";

    /// <summary>
    /// Texture behind the White view; it is disposed after the view.
    /// </summary>
    private readonly D3DTexture2D whiteTexture;
    private readonly D3DTexture2D blackTexture;

    public CanvasDevice CanvasDevice { get; }
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public ID3D11VertexShader VertexShader { get; }
    public ID3D11VertexShader OutlineVertexShader { get; }
    public ID3D11PixelShader PixelShader { get; }
    public ID3D11PixelShader OutlinePixelShader { get; }
    public ID3D11InputLayout InputLayout { get; }
    public ID3D11Buffer FrameConstants { get; }
    public ID3D11Buffer MaterialConstants { get; }
    public ID3D11Buffer DrawConstants { get; }
    public ID3D11Buffer PushConstants { get; }
    /// <summary>
    /// Several rasterizer states in one array; Dispose walks the array, so every element must be
    /// non-null.
    /// </summary>
    public ID3D11RasterizerState[] Cull { get; }
    public ID3D11RasterizerState OutlineCull { get; }
    public ID3D11BlendState Opaque { get; }
    public ID3D11BlendState AlphaBlend { get; }
    public ID3D11DepthStencilState DepthWrite { get; }
    public ID3D11DepthStencilState DepthRead { get; }
    public ID3D11SamplerState Sampler { get; }
    /// <summary>
    /// In the shader, ShadeTex, RimTex and EmissionTex samples multiply their colour factors, so a
    /// white view leaves a factor unchanged and a black view zeroes it.
    /// </summary>
    public ID3D11ShaderResourceView White { get; }
    public ID3D11ShaderResourceView Black { get; }

    /// <summary>
    /// Compiles one entry point of ShaderSource for the given profile and returns the bytecode.
    /// </summary>
    private static ReadOnlyMemory<byte> Compile(string entry, string profile)
    {
        // The file name passed here only labels compiler messages; the source itself comes from
        // the UTF-8 bytes of the embedded string.
        Result result = D3DCompiler.Compile(Encoding.UTF8.GetBytes(ShaderSource), entry, "vrm_mtoon.hlsl", profile, out Blob code, out Blob errors);
        // The error text is read before the blob is disposed, and it becomes an empty string when
        // the compiler returned no error blob.
        string message = errors?.AsString() ?? "";
        errors?.Dispose();
        // A null code blob is treated as failure even when the result code reports success, so
        // callers never receive empty bytecode.
        if (result.Failure || code == null)
        {
            // The message names the entry point, so a failure in, for example, PSOutline can be
            // told apart from one in VS.
            throw new InvalidOperationException("VRM のシェーダーを組めません (" + entry + "): " + message);
        }
        // The bytes are taken out as an array before the blob is disposed, so the returned memory
        // does not depend on the blob.
        byte[] bytes = code.AsBytes();
        code.Dispose();
        return bytes;
    }

    /// <summary>1×1 の単色テクスチャ (BGRA)。</summary>
    private unsafe D3DTexture2D Solid(uint bgra)
    {
        // Describes one mip level, one array slice and one sample of a 1×1 B8G8R8A8 texture bound
        // only as a shader resource.
        var description = new Texture2DDescription(Format.B8G8R8A8_UNorm, 1u, 1u, 1u, 1u, BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1u, 0u, ResourceOptionFlags.None);
        // The initial data points at the local argument with a row pitch of 4 bytes. D3D11 copies
        // initial data at creation, so the pointer need only live for this call. On a
        // little-endian machine, a value written as 0xAARRGGBB lands in memory as B, G, R, A.
        return Device.CreateTexture2D(description, new SubresourceData((nint)(&bgra), 4u, 0u));
    }

    /// <summary>
    /// Views are released before the textures they view, and the shaders, states and buffers are
    /// released before the context and device that created them.
    /// </summary>
    public void Dispose()
    {
        White.Dispose();
        Black.Dispose();
        whiteTexture.Dispose();
        blackTexture.Dispose();
        Sampler.Dispose();
        DepthRead.Dispose();
        DepthWrite.Dispose();
        AlphaBlend.Dispose();
        Opaque.Dispose();
        foreach (ID3D11RasterizerState state in Cull)
        {
            state.Dispose();
        }
        OutlineCull.Dispose();
        DrawConstants.Dispose();
        PushConstants.Dispose();
        MaterialConstants.Dispose();
        FrameConstants.Dispose();
        InputLayout.Dispose();
        OutlinePixelShader.Dispose();
        PixelShader.Dispose();
        OutlineVertexShader.Dispose();
        VertexShader.Dispose();
        // Context and device go last, since every other object here was created from the device.
        Context.Dispose();
        Device.Dispose();
    }

    /// <summary>
    /// FrontCounterClockwise matches the counter-clockwise front faces of glTF meshes.
    /// MultisampleEnable keeps edges antialiased under MSAA, which the cutout coverage mask also
    /// relies on.
    /// </summary>
    private ID3D11RasterizerState CreateRasterizer(CullMode mode)
    {
        return Device.CreateRasterizerState(new RasterizerDescription(mode, FillMode.Solid)
        {
            FrontCounterClockwise = true,
            DepthClipEnable = true,
            MultisampleEnable = true,
        });
    }

    /// <summary>
    /// CPU image of cbuffer b2, 80 bytes. When Flags.x is above 0.5 the vertex shader blends four
    /// matrices from the Joints buffer by the vertex weights. Otherwise it transforms every vertex
    /// of the draw by NodeMatrix alone.
    /// </summary>
    internal struct DrawData
    {
        public Matrix4x4 NodeMatrix;

        /// <summary>x = スキンあり (骨の行列で混ぜる)。</summary>
        public D3DVec4 Flags;
    }

    /// <summary>
    /// CPU image of cbuffer b0, 208 bytes. LightDir and ViewDir must be in model space, because the
    /// pixel shader dots them with model-space normals. Screen.x corrects the x direction of
    /// screen-space outlines, Screen.y drives UV animation, and Screen.z sets how many sample bits
    /// a cutout alpha of 1 fills.
    /// </summary>
    internal struct FrameData
    {
        public Matrix4x4 ViewProj;
        public Matrix4x4 View;
        public D3DVec4 LightDir;
        public D3DVec4 LightColor;
        public D3DVec4 Ambient;
        public D3DVec4 ViewDir;

        /// <summary>x = 高さ / 幅、y = 時刻 (秒)、z = MSAA の標本の数。</summary>
        public D3DVec4 Screen;
    }

    /// <summary>
    /// CPU image of cbuffer b1: thirteen float4 values, 208 bytes. ShadeColor.w above 0.5 selects
    /// the MToon 0.x shading, the additive rim and matcap, and the clamp of colour to the lit base
    /// colour; otherwise the 1.0 formulas apply.
    /// </summary>
    internal struct MaterialData
    {
        public D3DVec4 BaseColor;
        public D3DVec4 ShadeColor;
        public D3DVec4 Shading;

        /// <summary>x = 透明の扱い (0 不透明 / 1 切り抜き / 2 半透明)、y = 閾値、z = 影なし、w = 光の色の弱め。</summary>
        public D3DVec4 Flags;
        public D3DVec4 Rim;
        /// <summary>x = リムの持ち上げ、y = リムが光を混ぜる量、z = MatCap あり、w = 法線マップあり。</summary>
        public D3DVec4 Rim2;
        public D3DVec4 Matcap;
        public D3DVec4 Emission;
        public D3DVec4 Outline;
        /// <summary>x = 0 なし / 1 ワールド / 2 画面、y = 幅、z = 1 なら 1.0 の正面での弱め方、w = 幅の画像あり。</summary>
        public D3DVec4 Outline2;
        /// <summary>x, y = スクロール、z = 回転 (回/秒)、w = 1 ならマスクは b。</summary>
        public D3DVec4 UvAnim;
        /// <summary><c>uv' = uv.x * UvT0.xy + uv.y * UvT0.zw + UvT1.xy</c>。</summary>
        public D3DVec4 UvT0;
        public D3DVec4 UvT1;
    }

    /// <summary>揺れものを押し出す体のカプセル。</summary>
    internal unsafe struct PushData
    {
        /// <summary>
        /// Must equal the length of CapA and CapB in the shader. Info.x must not exceed it, since
        /// the shader loop reads capsules up to Info.x.
        /// </summary>
        public const int MaxCapsules = 16;

        /// <summary>x = カプセルの数 (0 なら押さない)。</summary>
        public D3DVec4 Info;
        /// <summary>
        /// These three masks become PushGroups.x, y and z, chosen per vertex by its class (0 skirt
        /// and waist, 1 hair and head, 2 other). Bit c enables capsule c, so a mask of 0b101 pushes
        /// that class out of capsules 0 and 2 only.
        /// </summary>
        public uint GroupLower;
        public uint GroupHead;
        public uint GroupUpper;
        /// <summary>
        /// Fills the w lane of the uint4, so A begins at byte 32 just like CapA in the cbuffer.
        /// </summary>
        public uint GroupPad;

        /// <summary>カプセルごとに xyz 始まり (モデル空間)、w 半径。</summary>
        public fixed float A[MaxCapsules * 4];

        /// <summary>カプセルごとに xyz 終わり。</summary>
        public fixed float B[MaxCapsules * 4];
    }
}

internal static partial class WorldVrmInterop
{
    /// <summary>
    /// Interface ID for DXGI interface access, kept in a static field so the GUID string is parsed
    /// only once.
    /// </summary>
    private static readonly Guid DxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
}
