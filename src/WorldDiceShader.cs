/*
 * HLSL for drawing a die or coin with engraved numerals, plus its soft ground shadow. VS passes on
 * world position, shape-space position and normal. PS reads each face's glyph from an atlas cell
 * and shades an engraving from it. It then lights the body as glossy non-metal or, when Material.x
 * exceeds 0.5, as worn metal reflecting a fake sky and floor. PSShadow draws a Gaussian blob with
 * alpha Shadow.w·exp(−d²/2σ²), where σ = Shadow.z; at d = σ that is about 0.61·Shadow.w. Colours
 * are treated as linear, and both PS paths return gamma-encoded results via pow(1/2.2).
 */
namespace PribeZa;

/// <summary>
/// cell.w picks the accent colour above 1.5 and the narrow highlight above 0.5, so a cell with w =
/// 2 gets both.
/// </summary>
internal static class WorldDiceShader
{
    /// <summary>
    /// The engraving test samples the glyph at the pixel and at an offset of 1.4 pixel steps each
    /// way along the light direction. Glyph here but none toward the light marks the shaded groove
    /// wall; no glyph here but glyph away from the light marks a lit lip. Groove darkening and lip
    /// brightening both scale with Ink.w. Wrap lighting maps dot(N,L) from −0.3..1 onto 0..1, so
    /// faces turned slightly away still receive some light. On metal, wear.x blends toward
    /// brown-black and wear.y toward near-black, each after the reflection has been dimmed.
    /// </summary>
    public const string Source = """

cbuffer Frame : register(b0)
{
    row_major float4x4 World;
    row_major float4x4 ViewProj;
    float4 LightDir;   // 世界座標、光の来る向き
    float4 ViewDir;    // 世界座標、カメラへ向かう向き
    float4 Body;       // リニアの色, w = つや
    float4 Ink;        // リニアの色, w = 彫りの深さ
    float4 Shadow;     // xy = 影の中心 (x, z), z = ぼかしの幅, w = 濃さ
    float4 Accent;     // リニアの色。6 面の 1 の目 (cell.w = 2)
    float4 Material;   // x = 金属 (コイン), y = 傷と汚れの濃さ
};
Texture2D Atlas : register(t0);
Texture2D Wear : register(t1);
SamplerState Samp : register(s0);

struct VSIn { float3 pos : POSITION; float3 nrm : NORMAL; float2 luv : TEXCOORD0; float4 cell : TEXCOORD1; };
struct PSIn
{
    float4 pos : SV_Position;
    float3 nrm : NORMAL;
    float2 luv : TEXCOORD0;
    nointerpolation float4 cell : TEXCOORD1;
    float3 wpos : TEXCOORD2;
    float3 opos : TEXCOORD3;   // 形の座標 (傷と汚れの貼り方を形に付ける)
    float3 onrm : TEXCOORD4;
};

PSIn VS(VSIn i)
{
    PSIn o;
    float4 w = mul(float4(i.pos, 1), World);
    o.wpos = w.xyz;
    o.opos = i.pos;
    o.onrm = i.nrm;
    o.pos = mul(w, ViewProj);
    // コインの平らな面は少し膨らんだ形の法線にする (映り込みに濃淡が付いて金属に見える)
    float3 n = i.nrm;
    if (Material.x > 0.5 && abs(n.y) > 0.7) n = normalize(n + float3(i.pos.x, 0, i.pos.z) * 0.45);
    o.nrm = mul(float4(n, 0), World).xyz;
    o.luv = i.luv;
    o.cell = i.cell;
    return o;
}

// 分岐の中で微分を取らない (勾配は呼ぶ側で 1 回だけ)。枡の外は読まない (隣の数字がにじむ)
float InkAt(float2 luv, float4 cell, float2 gx, float2 gy)
{
    float inside = (cell.z > 0 && all(luv >= 0) && all(luv <= 1)) ? 1 : 0;
    return Atlas.SampleGrad(Samp, cell.xy + saturate(luv) * cell.z, gx * cell.z, gy * cell.z).a * inside;
}

float3 ToLinear(float3 c) { return pow(max(c, 0), 2.2); }

// 傷と汚れの画像の読む所: 平らな面は真上から (裏は回して表と同じ模様にしない)、縁は周りに沿って
float2 WearUv(float3 p, float3 n)
{
    if (abs(n.y) > 0.7)
    {
        float2 uv = p.xz * 0.5 + 0.5;
        return n.y > 0 ? uv : float2(1 - uv.y, uv.x);
    }
    return float2(atan2(p.z, p.x) / 6.2831853 + 0.5, 0.5 + p.y * 1.2);
}

float4 PS(PSIn i) : SV_Target
{
    float3 N = normalize(i.nrm);
    float3 L = normalize(LightDir.xyz);
    float3 V = normalize(ViewDir.xyz);
    float3 H = normalize(L + V);

    // 彫り: 画面で左上 (光の側) へ少しずらした所が数字の外なら、そこは内側の壁の影
    float2 gx = ddx(i.luv), gy = ddy(i.luv);
    float2 toLight = -(gx + gy) * 1.4;
    float ink = InkAt(i.luv, i.cell, gx, gy);
    float towardLight = InkAt(i.luv + toLight, i.cell, gx, gy);
    float awayLight = InkAt(i.luv - toLight, i.cell, gx, gy);
    float groove = ink * (1 - towardLight);
    float lip = (1 - ink) * awayLight;

    float3 albedo = lerp(Body.rgb, i.cell.w > 1.5 ? Accent.rgb : Ink.rgb, ink);
    albedo *= 1 - groove * 0.55 * Ink.w;

    float3 sky = float3(0.92, 0.95, 1.0);
    float3 ground = float3(0.34, 0.31, 0.29);
    float3 hemi = lerp(ground, sky, N.y * 0.5 + 0.5) * 0.42;
    float wrap = saturate((dot(N, L) + 0.3) / 1.3);
    float3 color = albedo * (hemi + float3(1.0, 0.97, 0.92) * wrap * 0.95);

    float gloss = Body.w * (1 - ink * 0.75);
    float nh = saturate(dot(N, H));
    // 平らな面が正面を向くと広い山がまるごと乗って、暗い色が灰色に浮く。山は細く、裾は薄く
    // 平らな面は全体が同じ向きなので、山に当たると面ごと白く飛んで数字が読めない (止まる向きを ±30° 振るので起きる)。
    // 強いハイライトは縁だけに置く
    float peak = i.cell.w > 0.5 ? 0.04 : 0.9;
    // 分岐の外で読む (微分を分岐の中で取らない)
    float2 wear = Wear.Sample(Samp, WearUv(i.opos, i.onrm)).rg * Material.y;
    if (Material.x > 0.5)
    {
        // 金属: 色は映り込みで決まる。上の明るい空・下の暗い床と、光の向きの帯を映す。彫った文字は映り込みを弱める
        float3 R = reflect(-V, N);
        float3 env = lerp(float3(0.05, 0.045, 0.04), float3(0.78, 0.75, 0.7), smoothstep(-0.35, 0.75, R.y));
        env += pow(saturate(dot(R, L)), 10) * 0.8;
        float shine = (1 - ink * 0.75) * (1 - wear.x * 0.6) * (1 - wear.y * 0.8);
        color = albedo * (env * 0.85 * shine + wrap * 0.18);
        color += albedo * pow(nh, 220) * peak * shine;
        // 汚れは茶色がかった黒、傷は細い黒い線
        color = lerp(color, float3(0.018, 0.013, 0.008), saturate(wear.x * 0.9));
        color = lerp(color, float3(0.006, 0.005, 0.004), saturate(wear.y * 0.85));
        color += lip * 0.06 * Ink.w;
        color = pow(saturate(color), 1 / 2.2);
        return float4(color, 1);
    }
    color += (pow(nh, 220) * peak + pow(nh, 36) * 0.02) * gloss;
    float fresnel = pow(1 - saturate(dot(N, V)), 4);
    color += sky * fresnel * 0.22 * gloss;
    color += lip * 0.10 * Ink.w;

    color = pow(saturate(color), 1 / 2.2);
    return float4(color, 1);
}

float4 PSShadow(PSIn i) : SV_Target
{
    float2 d = i.wpos.xz - Shadow.xy;
    float a = Shadow.w * exp(-dot(d, d) / (2 * Shadow.z * Shadow.z));
    return float4(0, 0, 0, a);
}

""";
}
