/*
 * Sets up the Direct3D 11 pipeline objects on the same device a Win2D CanvasDevice draws with: the
 * shaders, the three-stream input layout, constant buffers, rasterizer, blend, depth and sampler
 * states, and two solid textures. WorldVrmInterop reaches that native device by querying the Win2D
 * object for IDirect3DDxgiInterfaceAccess. The context, shaders and states are created once here.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace PribeZa;

internal sealed partial class WorldVrmGpu
{
    /// <summary>Builds the shaders, buffers and states on the Direct3D device behind the Win2D device.</summary>
    public WorldVrmGpu(CanvasDevice canvasDevice)
    {
        CanvasDevice = canvasDevice;
        // The returned pointer already carries a reference, which the ID3D11Device wrapper takes
        // over, so no extra release happens here.
        Device = new ID3D11Device(WorldVrmInterop.GetDxgiInterface(canvasDevice, typeof(ID3D11Device).GUID));
        Context = Device.ImmediateContext;

        // The vertex shader bytecode is kept in a local because CreateInputLayout below checks the
        // layout against this shader's input signature.
        var vs = Compile("VS", "vs_5_0");
        VertexShader = Device.CreateVertexShader(vs.Span);
        OutlineVertexShader = Device.CreateVertexShader(Compile("VSOutline", "vs_5_0").Span);
        PixelShader = Device.CreatePixelShader(Compile("PS", "ps_5_0").Span);
        OutlinePixelShader = Device.CreatePixelShader(Compile("PSOutline", "ps_5_0").Span);
        // Three vertex streams: 0 position and normal (24 bytes, rewritten when morphs move),
        // 1 the skinning data (SkinVertex, 32 bytes), 2 the push data (PushVertex, 32 bytes).
        InputLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 0, 1),
            new InputElementDescription("BLENDINDICES", 0, Format.R16G16B16A16_UInt, 8, 1),
            new InputElementDescription("BLENDWEIGHT", 0, Format.R32G32B32A32_Float, 16, 1),
            new InputElementDescription("TEXCOORD", 1, Format.R32G32B32A32_Float, 0, 2),
            new InputElementDescription("TEXCOORD", 2, Format.R32G32B32A32_Float, 16, 2),
        }, vs.Span);

        // Each constant buffer is sized from the marshalled struct, so Direct3D 11's rule that a
        // constant buffer's size is a multiple of 16 bytes holds only while these structs keep
        // such sizes.
        FrameConstants = Device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<FrameData>(), BindFlags.ConstantBuffer));
        MaterialConstants = Device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<MaterialData>(), BindFlags.ConstantBuffer));
        DrawConstants = Device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<DrawData>(), BindFlags.ConstantBuffer));
        PushConstants = Device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<PushData>(), BindFlags.ConstantBuffer));

        // Indexed by a material's cull mode: 0 none (double-sided), 1 front, 2 back.
        Cull = [CreateRasterizer(CullMode.None), CreateRasterizer(CullMode.Front), CreateRasterizer(CullMode.Back)];
        // The outline is the inverted hull: its front faces are culled.
        OutlineCull = CreateRasterizer(CullMode.Front);
        Opaque = Device.CreateBlendState(BlendDescription.Opaque);
        AlphaBlend = Device.CreateBlendState(BlendDescription.AlphaBlend);
        // Both depth states compare with LessEqual, so a later pass over the same surface at an
        // equal depth still draws; DepthRead tests depth without writing it.
        DepthWrite = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.All, ComparisonFunction.LessEqual));
        DepthRead = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.Zero, ComparisonFunction.LessEqual));
        // Linear filtering with wrap addressing repeats textures for UVs outside 0 to 1; the open
        // LOD range lets every mip level be sampled.
        Sampler = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Wrap,
            TextureAddressMode.Wrap, TextureAddressMode.Wrap, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue)
        { MaxAnisotropy = 1, MaxLOD = float.MaxValue });

        whiteTexture = Solid(0xFFFFFFFF);
        blackTexture = Solid(0xFF000000);
        White = Device.CreateShaderResourceView(whiteTexture);
        Black = Device.CreateShaderResourceView(blackTexture);
    }
}

internal static partial class WorldVrmInterop
{
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    /// <summary>
    /// The native Direct3D/DXGI object (AddRef'd, for a Vortice wrapper to own) behind a Win2D
    /// device, render target or bitmap, found through IDirect3DDxgiInterfaceAccess.
    /// </summary>
    public static IntPtr GetDxgiInterface(object winrtObject, Guid iid)
    {
        // FromManaged hands back a pointer with its own reference, which the outer finally
        // releases even when the query below throws.
        IntPtr unknown = WinRT.MarshalInspectable<object>.FromManaged(winrtObject);
        try
        {
            Guid accessId = DxgiInterfaceAccess;
            // A failing HRESULT throws before the inner try, so only a successfully acquired
            // access pointer is released.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in accessId, out IntPtr access));
            try
            {
                // The runtime wrapper holds its own reference, so releasing access in the finally
                // still leaves the accessor usable for the GetInterface call.
                var accessor = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(access);
                return accessor.GetInterface(ref iid);
            }
            finally { Marshal.Release(access); }
        }
        finally { Marshal.Release(unknown); }
    }
}
