/*
 * Builds and owns the Direct3D 11 objects that draw dice, coins and the table. It opens a D3D11
 * device from the DXGI interface of a Win2D CanvasDevice, so Win2D drawings and these resources
 * share one device. It compiles three entry points from one embedded HLSL string and creates fixed
 * pipeline states. Win2D draws the label atlas and the wear image, and ToMippedTexture copies each
 * into a mipmapped D3D texture under the CanvasDevice lock. Meshes are built on first request per
 * shape, use atlas cells looked up by label, and stay cached until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PribeZa;

/// <summary>サイコロ・コイン・台を描く D3D11 エンジン。描く機械だけを持つ。</summary>
internal sealed class WorldDiceGpu : IDisposable
{
    /// <summary>
    /// Side in pixels of one square atlas cell; label sizes, pip spacing and underline sizes are
    /// all fractions of it.
    /// </summary>
    public const int AtlasCell = 128;
    public const uint SampleCount = 4;
    /// <summary>
    /// Side in pixels of the square wear image; the flat-face mapping in WearUv spans it for shape
    /// coordinates x and z from -1 to 1.
    /// </summary>
    public const int WearSize = 512;

    public CanvasDevice CanvasDevice { get; }
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public ID3D11VertexShader VertexShader { get; }
    public ID3D11PixelShader PixelShader { get; }
    public ID3D11PixelShader ShadowShader { get; }
    public ID3D11InputLayout InputLayout { get; }
    public ID3D11Buffer FrameConstants { get; }
    public ID3D11RasterizerState Rasterizer { get; }
    public ID3D11BlendState Opaque { get; }
    public ID3D11BlendState AlphaBlend { get; }
    public ID3D11DepthStencilState DepthWrite { get; }
    public ID3D11DepthStencilState DepthOff { get; }
    public ID3D11SamplerState Sampler { get; }
    public ID3D11ShaderResourceView AtlasView { get; }
    public ID3D11ShaderResourceView WearView { get; }
    public ID3D11Buffer GroundBuffer { get; }
    private readonly ID3D11Texture2D atlasTexture, wearTexture;
    /// <summary>
    /// Maps each atlas label to (u, v, size) in 0..1 texture units: the cell's top-left corner and
    /// its side, which is the same for every cell.
    /// </summary>
    private readonly Dictionary<string, Vector3> cells;
    /// <summary>
    /// One entry per shape, holding the mesh data with its vertex and index buffers; Dispose
    /// releases the buffers.
    /// </summary>
    private readonly Dictionary<WorldDiceShape, (WorldDiceMesh Data, ID3D11Buffer VB, ID3D11Buffer IB)> meshes = new();

    public WorldDiceGpu(CanvasDevice canvasDevice)
    {
        CanvasDevice = canvasDevice;
        // Wrapping the Win2D device's interface makes Win2D render targets usable as D3D textures
        // on this device, which ToMippedTexture depends on.
        Device = new ID3D11Device(WorldDiceInterop.GetDxgiInterface(canvasDevice, typeof(ID3D11Device).GUID));
        Context = Device.ImmediateContext;

        // The vertex shader bytecode is kept in a local because CreateInputLayout below checks the
        // layout against its input signature.
        var vs = Compile("VS", "vs_5_0");
        VertexShader = Device.CreateVertexShader(vs.Span);
        PixelShader = Device.CreatePixelShader(Compile("PS", "ps_5_0").Span);
        ShadowShader = Device.CreatePixelShader(Compile("PSShadow", "ps_5_0").Span);
        // Offsets 0, 12, 24 and 32 give a 48-byte vertex: position and normal of 12 bytes each, an
        // 8-byte label UV and a 16-byte cell. The order must match WorldDiceMesh.Vertex's
        // Position, Normal, LabelUv, Cell and the VSIn struct in the HLSL.
        InputLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 24, 0),
            new InputElementDescription("TEXCOORD", 1, Format.R32G32B32A32_Float, 32, 0),
        }, vs.Span);
        // FrameData is 2 × 64 + 7 × 16 = 240 bytes, a multiple of 16 as constant buffers require.
        // Its field order must match cbuffer Frame.
        FrameConstants = Device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<FrameData>(), BindFlags.ConstantBuffer));
        // No culling, so both sides of every triangle are drawn whatever their winding.
        Rasterizer = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
        { DepthClipEnable = true, MultisampleEnable = true });
        Opaque = Device.CreateBlendState(BlendDescription.Opaque);
        AlphaBlend = Device.CreateBlendState(BlendDescription.AlphaBlend);
        DepthWrite = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.All, ComparisonFunction.LessEqual));
        DepthOff = Device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.Zero, ComparisonFunction.Always));
        // Linear filtering across mips, clamped at the edges, with MaxLOD unbounded so every
        // generated mip level can be sampled.
        Sampler = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue)
        { MaxAnisotropy = 1, MaxLOD = float.MaxValue });

        (atlasTexture, AtlasView, cells) = BuildAtlas();
        (wearTexture, WearView) = BuildWear();

        // Two triangles forming a 12 × 12 square on the plane y = 0, centred on the origin.
        WorldDiceMesh.Vertex[] ground = { Ground(-6, -6), Ground(6, -6), Ground(6, 6), Ground(-6, -6), Ground(6, 6), Ground(-6, 6) };
        GroundBuffer = Device.CreateBuffer(ground.AsSpan(), BindFlags.VertexBuffer);
    }

    /// <summary>
    /// LabelUv (-1, -1) and a zero Cell both fail InkAt's inside test, so the ground never shows
    /// ink.
    /// </summary>
    private static WorldDiceMesh.Vertex Ground(float x, float z) => new()
    { Position = new Vector3(x, 0, z), Normal = Vector3.UnitY, LabelUv = new Vector2(-1, -1), Cell = Vector4.Zero };

    /// <summary>形のメッシュ (一度だけ作って、以後使い回す)。</summary>
    public (WorldDiceMesh Mesh, ID3D11Buffer VertexBuffer, ID3D11Buffer IndexBuffer) Mesh(WorldDiceShape shape)
    {
        // A shape is built and uploaded only once; later calls return the same buffers.
        if (meshes.TryGetValue(shape, out var cached)) return cached;
        // A label with no atlas cell gets Vector3.Zero; its size 0 fails the shader's cell.z > 0
        // test, so that face shows no ink.
        var data = WorldDiceMeshes.Build(shape,
            label => cells.TryGetValue(label, out var c) ? c : Vector3.Zero, 0.07f);
        var entry = (data,
            Device.CreateBuffer(data.Vertices.AsSpan(), BindFlags.VertexBuffer),
            Device.CreateBuffer(data.Indices.AsSpan(), BindFlags.IndexBuffer));
        meshes[shape] = entry;
        return entry;
    }

    /// <summary>目の字・6 面の 1 の目 (●丸)・表の字・裏の字の図鑑。</summary>
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View, Dictionary<string, Vector3> Cells) BuildAtlas()
    {
        // Yields 1..100, "0", "00".."90", pip1..pip6 and the two coin faces. Distinct drops
        // "10".."90", which repeat 1..100, but keeps "00", leaving 110 labels.
        var labels = Enumerable.Range(1, 100).Select(n => n.ToString()).Concat(new[] { "0" })
            .Concat(Enumerable.Range(0, 10).Select(n => (n * 10).ToString("00")))
            .Concat(Enumerable.Range(1, 6).Select(n => $"pip{n}"))
            .Concat(new[] { "coin:表", "coin:裏" }).Distinct().ToArray();
        // For 110 labels: grid = ceil(√110) = 11 columns, rows = (110 + 10) / 11 = 10, and size =
        // 128 × 11 = 1408 pixels, a square that holds every cell.
        int grid = (int)Math.Ceiling(Math.Sqrt(labels.Length));
        int rows = (labels.Length + grid - 1) / grid;
        int size = AtlasCell * Math.Max(grid, rows);
        using var canvas = new CanvasRenderTarget(CanvasDevice, size, size, 96, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        var cells = new Dictionary<string, Vector3>();
        using (var ds = canvas.CreateDrawingSession())
        {
            // Cleared to transparent because the shader reads only the alpha channel as ink
            // coverage.
            ds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            var ink = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            for (int i = 0; i < labels.Length; i++)
            {
                // Cells fill row by row. Index 12 with grid 11 is column 1, row 1, at pixel (128,
                // 128), and is stored as (128/1408, 128/1408, 128/1408).
                float x = i % grid * AtlasCell, y = i / grid * AtlasCell;
                cells[labels[i]] = new Vector3(x / size, y / size, AtlasCell / (float)size);
                // The character after "pip" is the pip count digit, 1 to 6.
                if (labels[i].StartsWith("pip", StringComparison.Ordinal)) DrawPips(ds, x, y, labels[i][3] - '0', ink);
                else if (labels[i].StartsWith("coin:", StringComparison.Ordinal))
                    DrawCoinFace(ds, x, y, labels[i]["coin:".Length..], ink);
                else DrawLabel(ds, x, y, labels[i], ink);
            }
        }

        // The Win2D canvas is disposed on return; ToMippedTexture has already copied its pixels
        // into a texture that this class owns.
        var mipped = ToMippedTexture(canvas, size);
        return (mipped.Texture, mipped.View, cells);
    }

    /// <summary>絵をミップ付きにして出す (文字は小さく見るとにじむので、1 枚ずつ縮める)。</summary>
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View) ToMippedTexture(CanvasRenderTarget canvas, int size)
    {
        // Gets the D3D texture behind the Win2D render target so the GPU can copy it without
        // reading it back to the CPU.
        var staging = new ID3D11Texture2D(WorldDiceInterop.GetDxgiInterface(canvas, typeof(ID3D11Texture2D).GUID));
        // Mip level count 0 asks for the full chain, for example 1408 down to 1. GenerateMips
        // requires the texture to bind as both shader resource and render target.
        var tex = Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)size, (uint)size, 1, 0,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.GenerateMips));
        // Only mip 0 is copied from the single-level canvas; the smaller levels are filled by
        // GenerateMips below. The lock guards the immediate context shared with Win2D.
        using (CanvasDevice.Lock()) Context.CopySubresourceRegion(tex, 0, 0, 0, 0, staging, 0);
        staging.Dispose();
        var view = Device.CreateShaderResourceView(tex);
        using (CanvasDevice.Lock())
        {
            Context.GenerateMips(view);
            // Unbinds what these calls left on the shared context before Win2D uses it again.
            Context.ClearState();
        }

        return (tex, view);
    }

    /// <summary>傷と汚れの画像。r = 染み (縁に多い)、g = 細い傷の線。</summary>
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View) BuildWear()
    {
        // The three loops read separate salt ranges: stains 0–879, edge wear 2000–2879, scratches
        // 5000–6919.
        float U(int salt) => WorldDiceRoll3D.Unit(22506, salt);
        // Colour and alpha both equal the amount, which keeps the colours valid premultiplied
        // values for the premultiplied targets.
        Windows.UI.Color Red(float amount) => Windows.UI.Color.FromArgb((byte)(amount * 255), (byte)(amount * 255), 0, 0);
        Windows.UI.Color Green(float amount) => Windows.UI.Color.FromArgb((byte)(amount * 255), 0, (byte)(amount * 255), 0);
        using var pits = new CanvasRenderTarget(CanvasDevice, WearSize, WearSize, 96,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        using (var ds = pits.CreateDrawingSession())
        {
            ds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            // Additive blending makes overlapping circles and lines build up into darker wear
            // instead of replacing each other.
            ds.Blend = CanvasBlend.Add;
            // 染み (面の上を散らばる)
            for (int i = 0; i < 220; i++)
            {
                float cx = U(i * 4) * WearSize, cy = U(i * 4 + 1) * WearSize;
                // The radius runs from 6 to 52 pixels.
                float r = 6f + 46f * U(i * 4 + 2);
                // Squaring the value biases strength toward the 0.06 end, so most stains are
                // faint.
                ds.FillCircle(cx, cy, r, Red(0.06f + 0.26f * U(i * 4 + 3) * U(i * 4 + 3)));
            }
            // 縁の摩り (中心から離れた輪に集まる)
            for (int i = 0; i < 220; i++)
            {
                float ang = U(2000 + i * 4) * MathF.Tau;
                // One in three circles sits at 0.40 × 512 ≈ 205 pixels from the centre; the rest
                // lie between 0.46 and 0.51 of 512, about 236–261 pixels. That is |p| ≈ 0.8 to
                // 1.02 in WearUv's flat-face mapping, so they gather near the rim.
                float rr = (i % 3 == 0 ? 0.40f : 0.46f + 0.05f * U(2000 + i * 4 + 1)) * WearSize;
                float r = 6f + 16f * U(2000 + i * 4 + 2);
                ds.FillCircle(WearSize * 0.5f + MathF.Cos(ang) * rr, WearSize * 0.5f + MathF.Sin(ang) * rr,
                    r, Red(0.16f + 0.34f * U(2000 + i * 4 + 3)));
            }
        }

        // 染みを少しかすれさせる。ぼかした画像を当てて描く、画素ごとに混ぜない
        using var boosted = new CanvasRenderTarget(CanvasDevice, WearSize, WearSize, 96,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        using (var ds = boosted.CreateDrawingSession())
        {
            // Opaque black base: the blurred red stains and green scratches are added on top of
            // it, so the two channels never mix.
            ds.Clear(Windows.UI.Color.FromArgb(255, 0, 0, 0));
            ds.Blend = CanvasBlend.Add;
            // Hard border mode keeps the blur from pulling transparent pixels in from outside the
            // image at its edges.
            using var blur = new GaussianBlurEffect { Source = pits, BlurAmount = 9, BorderMode = EffectBorderMode.Hard };
            ds.DrawImage(blur);
            // 細い傷の線
            for (int i = 0; i < 320; i++)
            {
                float x = U(5000 + i * 6) * WearSize, y = U(5000 + i * 6 + 1) * WearSize;
                float ang = U(5000 + i * 6 + 2) * MathF.Tau;
                float t = U(5000 + i * 6 + 3);
                // i = 0, 20, …, 300 gives 16 long scratches of 90–230 pixels. The others run 6–66
                // pixels, and t² makes most of them short.
                float len = i % 20 == 0 ? 90f + 140f * t : 6f + 60f * t * t; // たまに通しの長傷
                ds.DrawLine(x, y, x + MathF.Cos(ang) * len, y + MathF.Sin(ang) * len,
                    Green(0.35f + 0.55f * U(5000 + i * 6 + 4)), 0.7f + 0.9f * U(5000 + i * 6 + 5));
            }
        }
        // The result has r for blurred stains and g for scratches; the pixel shader reads both and
        // scales them by Material.y.
        return ToMippedTexture(boosted, WearSize);
    }

    private void DrawLabel(CanvasDrawingSession ds, float x, float y, string text, Windows.UI.Color color)
    {
        // 逆さに読むと別の数になる字は下線を足して判別できる字にする
        using var probe = new CanvasTextFormat { FontFamily = "Segoe UI", FontWeight = FontWeights.Bold, FontSize = 100, WordWrapping = CanvasWordWrapping.NoWrap };
        // A first layout at size 100 only measures the ink bounds; the real font size is derived
        // from them.
        using var layout = new CanvasTextLayout(ds, text, probe, 1000, 1000);
        var b = layout.DrawBounds;
        // The text is fitted to 84% of the cell width and 72% of its height. For example, bounds
        // 150 × 70 give min(107.5/150, 92.2/70) ≈ 0.717, so the font size is about 71.7.
        float scale = (float)Math.Min(0.84 * AtlasCell / b.Width, 0.72 * AtlasCell / b.Height);
        using var format = new CanvasTextFormat { FontFamily = "Segoe UI", FontWeight = FontWeights.Bold, FontSize = 100 * scale, WordWrapping = CanvasWordWrapping.NoWrap };
        using var fitted = new CanvasTextLayout(ds, text, format, 1000, 1000);
        var fb = fitted.DrawBounds;
        bool mark = NeedsUnderline(text);
        float shift = mark ? -0.05f * AtlasCell : 0; // 下線の分だけ字面を上げる
        // Centres the ink bounds (not the layout box) in the cell, then lifts the text by 6.4
        // pixels when an underline is drawn.
        float drawX = x + AtlasCell * 0.5f - (float)(fb.X + fb.Width / 2), drawY = y + AtlasCell * 0.5f - (float)(fb.Y + fb.Height / 2) + shift;
        ds.DrawTextLayout(fitted, drawX, drawY, color);
        if (mark)
        {
            float width = (float)fb.Width * 0.9f, thickness = 0.055f * AtlasCell;
            // Top edge of the bar, 5.76 pixels below the bottom of the drawn ink; the bar is 7.04
            // pixels thick and 90% of the text width.
            float right = (float)(drawY + fb.Y + fb.Height) + 0.045f * AtlasCell;
            ds.FillRectangle(new Windows.Foundation.Rect(x + AtlasCell * 0.5f - width / 2, right, width, thickness), color);
        }
    }

    /// <summary>コインの面 (表・裏)。縁の円と字を描く。</summary>
    private static void DrawCoinFace(CanvasDrawingSession ds, float x, float y, string text, Windows.UI.Color color)
    {
        float half = AtlasCell * 0.5f;
        // A ring of radius about 55 pixels with a stroke of about 4.5 pixels, centred in the cell.
        ds.DrawCircle(x + half, y + half, 0.43f * AtlasCell, color, 0.035f * AtlasCell);
        using var format = new CanvasTextFormat { FontFamily = "Yu Gothic UI", FontWeight = FontWeights.Bold, FontSize = 0.46f * AtlasCell, WordWrapping = CanvasWordWrapping.NoWrap };
        using var layout = new CanvasTextLayout(ds, text, format, 1000, 1000);
        var b = layout.DrawBounds;
        ds.DrawTextLayout(layout, x + half - (float)(b.X + b.Width / 2), y + half - (float)(b.Y + b.Height / 2), color);
    }

    /// <summary>下線 (逆さに読む数との区別の印) が要る数か: 逆さに読んだ数が元と違い、1 〜 100 で、0 で始まらない。</summary>
    public static bool NeedsUnderline(string text)
    {
        var flipped = new char[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            // Reads the text from its end and turns each digit upside down, where 6 and 9 swap;
            // any other character means it cannot be read upside down, so no underline. For
            // example, "16" reads as "91", so it gets one, while "69" reads as "69", so it does
            // not.
            var digit = text[^(i + 1)] switch { '0' => '0', '1' => '1', '6' => '9', '8' => '8', '9' => '6', _ => '\0' };
            if (digit == '\0') return false;
            flipped[i] = digit;
        }

        string other = new string(flipped);
        // "10" reads as "01", which starts with 0, so it gets no underline. "100" becomes "001",
        // also without. "66" becomes "99", so it gets one.
        return other != text && int.TryParse(other, out int number) && number is >= 1 and <= 100 && !other.StartsWith('0');
    }

    /// <summary>目の図鑑のセル内に小さな丸で出す。</summary>
    private static void DrawPips(CanvasDrawingSession ds, float x, float y, int count, Windows.UI.Color color)
    {
        // d is about 34.6 pixels from the cell centre. The base radius of 17.3 pixels is scaled to
        // about 22.5 pixels for one pip, 13.8 for six and 15.6 for the rest.
        float half = AtlasCell * 0.5f, d = 0.27f * AtlasCell, r = 0.135f * AtlasCell * (count == 1 ? 1.3f : count == 6 ? 0.8f : 0.9f);
        (float X, float Y)[] spots = count switch
        {
            1 => new[] { (0f, 0f) },
            2 => new[] { (d, -d), (-d, d) },
            3 => new[] { (d, -d), (0f, 0f), (-d, d) },
            4 => new[] { (-d, -d), (d, -d), (-d, d), (d, d) },
            5 => new[] { (-d, -d), (d, -d), (0f, 0f), (-d, d), (d, d) },
            _ => new[] { (-d, -d), (d, -d), (-d, 0f), (d, 0f), (-d, d), (d, d) },
        };
        foreach (var (ox, oy) in spots) ds.FillCircle(x + half + ox, y + half + oy, r, color);
    }

    /// <summary>サイコロ・コインの HLSL を組む (彫った字・金属・傷と汚れ・台の影)。</summary>
    private static ReadOnlyMemory<byte> Compile(string entry, string profile)
    {
        // Shared HLSL source for all three entry points. PS raises engraved ink by sampling the
        // atlas offset toward and away from the light, and computes UV gradients once outside
        // branches so InkAt's SampleGrad gets them. It takes a metal branch when Material.x > 0.5
        // and returns gamma-encoded colour. PSShadow outputs only alpha, a Gaussian around
        // Shadow.xy on world x and z.
        const string source = @"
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
";
        // Each call compiles the whole source for one entry point and profile. Errors are gathered
        // into the exception message before the error blob is released.
        var result = Vortice.D3DCompiler.Compiler.Compile(Encoding.UTF8.GetBytes(source), entry, "dice.hlsl", profile, out var blob, out var errors);
        string messages = errors?.AsString() ?? "";
        errors?.Dispose();
        if (result.Failure || blob == null) throw new InvalidOperationException($"サイコロのシェーダーを組めません ({entry}): {messages}");
        // Bytes are copied out of the blob first so the blob can be released before returning.
        var bytes = blob.AsBytes();
        blob.Dispose();
        return bytes;
    }

    public void Dispose()
    {
        // Views are released before their textures, and the context and device go last, after
        // every object created from them.
        foreach (var m in meshes.Values) { m.VB.Dispose(); m.IB.Dispose(); }
        meshes.Clear();
        GroundBuffer.Dispose();
        AtlasView.Dispose(); atlasTexture.Dispose();
        WearView.Dispose(); wearTexture.Dispose();
        Sampler.Dispose(); DepthOff.Dispose(); DepthWrite.Dispose();
        AlphaBlend.Dispose(); Opaque.Dispose(); Rasterizer.Dispose();
        FrameConstants.Dispose(); InputLayout.Dispose();
        ShadowShader.Dispose(); PixelShader.Dispose(); VertexShader.Dispose();
        Context.Dispose(); Device.Dispose();
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order so the struct can be copied as-is
    /// into the Frame constant buffer, whose register order it mirrors.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FrameData
    {
        public Matrix4x4 World, ViewProj;
        public Vector4 LightDir, ViewDir, Body, Ink, Shadow, Accent, Material;
    }
}
