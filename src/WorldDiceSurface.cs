/*
 * Renders a set of dice into a Win2D render target entirely on the GPU, using the device, shaders,
 * states and meshes held by the WorldDiceGpu instance. Render first makes sure size-matched 4x
 * multisampled color and depth targets exist. It then draws one alpha-blended shadow quad per die
 * without depth writes, followed by each die's indexed mesh with depth writes, rewriting a single
 * constant buffer before every draw. The multisampled image is resolved into the texture behind
 * the Win2D surface, and that surface, its wrapper and both targets are recreated together
 * whenever the size changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PackedColor = System.UInt32;

namespace PribeZa;

/// <summary>
/// One GPU-only dice-world submission per frame: shadow blobs and the atlas-textured solid dice are
/// drawn into a single MSAA target, resolved into the surface's own texture and handed to Win2D as
/// the surface's back buffer. No CPU raster bytes exist anywhere on this path.
/// </summary>
internal sealed class WorldDiceSurface : System.IDisposable
{
	// Die-one spot color and the coin's body and ink colors.
	const PackedColor OneSpotRed = 0xE3201B;
	internal const PackedColor CoinGold = 0xD9A441;
	internal const PackedColor CoinInk = 0x2E1F06;

	readonly WorldDiceGpu gpu;
	CanvasRenderTarget surface;
	ID3D11Texture2D surfaceTexture;
	ID3D11Texture2D msaaColor, depth;
	ID3D11RenderTargetView msaaView;
	ID3D11DepthStencilView depthView;

	public WorldDiceSurface(WorldDiceGpu gpu)
	{
		this.gpu = gpu;
	}

	public CanvasRenderTarget Surface => surface;
	public long LastRenderTicks { get; private set; }

	public void PrepareSurface(int width, int height) => EnsureSurface(width, height);

	public void Render(int width, int height,
		IReadOnlyList<(WorldDiceShape Shape, WorldDicePose Pose)> dice,
		WorldDiceColors colors, WorldDiceCamera camera, WorldDiceView view)
	{
		// Elapsed time is measured in Stopwatch ticks, not TimeSpan ticks, and covers only command
		// submission.
		var started = Stopwatch.GetTimestamp();
		EnsureSurface(width, height);
		var context = gpu.Context;

		context.ClearRenderTargetView(msaaView, new Color4(0, 0, 0, 0));
		context.ClearDepthStencilView(depthView, DepthStencilClearFlags.Depth, 1, 0);
		context.OMSetRenderTargets(msaaView, depthView);
		context.RSSetViewport(0, 0, width, height, 0, 1);
		context.RSSetState(gpu.Rasterizer);
		context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
		context.IASetInputLayout(gpu.InputLayout);
		context.VSSetShader(gpu.VertexShader);
		context.VSSetConstantBuffer(0, gpu.FrameConstants);
		context.PSSetConstantBuffer(0, gpu.FrameConstants);
		context.PSSetSampler(0, gpu.Sampler);
		context.PSSetShaderResource(0, gpu.AtlasView);
		context.PSSetShaderResource(1, gpu.WearView);

		// The orthographic height follows the pixel aspect ratio, so a view width of 10 at 800x600
		// gives 7.5. Math.Max keeps a zero width from dividing by zero.
		var scale = view.Width * height / Math.Max(1, width);
		var toCamera = camera.ToCamera;
		// The eye sits 20 units back along the camera direction, well inside the 0.1 to 60 depth
		// range set below.
		var eye = view.Center + toCamera * 20;
		var view3D = Matrix4x4.CreateLookAt(eye, view.Center, Vector3.UnitY);
		var projection = Matrix4x4.CreateOrthographic(view.Width, scale, 0.1f, 60);
		var frame = new WorldDiceGpu.FrameData
		{
			ViewProj = view3D * projection,
			LightDir = new Vector4(Vector3.Normalize(new Vector3(-0.55f, 0.85f, 0.6f)), 0),
			ViewDir = new Vector4(toCamera, 0),
			Body = new Vector4(Linear(colors.Body), colors.Gloss),
			Ink = new Vector4(Linear(colors.Ink), 1),
			Accent = new Vector4(Linear(AccentOf(colors)), 1)
		};

		// Shadow blobs: one ground quad per die, no depth writes.
		context.PSSetShader(gpu.ShadowShader);
		context.OMSetBlendState(gpu.AlphaBlend);
		context.OMSetDepthStencilState(gpu.DepthOff, 0);
		context.IASetVertexBuffer(0, gpu.GroundBuffer, (uint)Marshal.SizeOf<WorldDiceMesh.Vertex>());
		foreach (var (_, pose) in dice)
		{
			var height01 = pose.Height;
			// The ground quad is positioned through the Shadow vector, so the world transform
			// stays identity.
			frame.World = Matrix4x4.Identity;
			// Height widens the blob and lowers its fourth component: at height 0 the radius is
			// 0.5 times scale with 0.55, and at height 1 it is 0.8 times scale with about 0.21.
			frame.Shadow = new Vector4(pose.Position.X, pose.Position.Z,
				0.5f * pose.Scale * (1 + 0.6f * height01), 0.55f / (1 + 1.6f * height01));
			// The constant buffer is rewritten before each draw, so every draw sees its own die's
			// values.
			context.UpdateSubresource(ref frame, gpu.FrameConstants);
			context.Draw(6, 0);
		}

		// Opaque solid dice with the per-die orientation transform.
		context.PSSetShader(gpu.PixelShader);
		context.OMSetBlendState(gpu.Opaque);
		context.OMSetDepthStencilState(gpu.DepthWrite, 0);
		// The base colors are kept because coin draws overwrite frame.Body and frame.Ink, and the
		// next die must get them back.
		var baseBody = frame.Body;
		var baseInk = frame.Ink;
		foreach (var (shape, pose) in dice)
		{
			var mesh = gpu.Mesh(shape);
			var coin = shape == WorldDiceShape.Coin;
			frame.Body = coin ? new Vector4(Linear(CoinGold), 1) : baseBody;
			frame.Ink = coin ? new Vector4(Linear(CoinInk), 1) : baseInk;
			frame.Material = coin ? new Vector4(1, 1, 0, 0) : Vector4.Zero;
			// With System.Numerics row vectors this scales first, then rotates, then translates.
			frame.World = Matrix4x4.CreateScale(pose.Scale) *
				Matrix4x4.CreateFromQuaternion(pose.Orientation) *
				Matrix4x4.CreateTranslation(pose.Position);
			context.UpdateSubresource(ref frame, gpu.FrameConstants);
			context.IASetVertexBuffer(0, mesh.VertexBuffer, (uint)Marshal.SizeOf<WorldDiceMesh.Vertex>());
			context.IASetIndexBuffer(mesh.IndexBuffer, Format.R32_UInt, 0);
			context.DrawIndexed((uint)gpu.Mesh(shape).Mesh.Indices.Length, 0, 0);
		}

		// Collapses the 4x samples into the single-sample surface texture, which uses the same
		// pixel format.
		context.ResolveSubresource(surfaceTexture, 0, msaaColor, 0, Format.B8G8R8A8_UNorm);
		// Unbinds everything so the shared context is not left holding this frame's targets and
		// resources.
		context.ClearState();
		LastRenderTicks = Stopwatch.GetTimestamp() - started;
	}

	/// <summary>Accent spot color shared with the physics-side pip recognition.</summary>
	internal static PackedColor AccentOf(WorldDiceColors colors)
	{
		var r = (colors.Body >> 16) & 0xFF;
		var g = (colors.Body >> 8) & 0xFF;
		var b = colors.Body & 0xFF;
		// A strongly red body such as 0xC01010 (r 192, g 16, b 16) gets the ink as its accent. A
		// white body fails the ratio test and keeps the red spot.
		return r > 90 && r > g * 2 && r > b * 2 ? colors.Ink : OneSpotRed;
	}

	/// <summary>
	/// Approximates sRGB to linear with a 2.2 power, so a channel value of 0x80 becomes about 0.22.
	/// </summary>
	static Vector3 Linear(PackedColor rgb) => new(
		MathF.Pow(((rgb >> 16) & 0xFF) / 255f, 2.2f),
		MathF.Pow(((rgb >> 8) & 0xFF) / 255f, 2.2f),
		MathF.Pow((rgb & 0xFF) / 255f, 2.2f));

	void EnsureSurface(int width, int height)
	{
		// A surface of the same size is reused, so calling this every frame only allocates after a
		// resize.
		if (surface is not null && (int)surface.SizeInPixels.Width == width && (int)surface.SizeInPixels.Height == height) return;
		ReleaseSurface();
		surface = new CanvasRenderTarget(gpu.CanvasDevice, width, height, 96, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
		// Vortice wrapper over the surface's own D3D11 texture, the resolve target of each frame.
		surfaceTexture = new ID3D11Texture2D(WorldDiceInterop.GetDxgiInterface(surface, typeof(ID3D11Texture2D).GUID));
		// The color and depth targets must share a size and a 4x sample count to be bound
		// together.
		msaaColor = gpu.Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
			BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 4, 0, ResourceOptionFlags.None));
		msaaView = gpu.Device.CreateRenderTargetView(msaaColor);
		depth = gpu.Device.CreateTexture2D(new Texture2DDescription(Format.D32_Float, (uint)width, (uint)height, 1, 1,
			BindFlags.DepthStencil, ResourceUsage.Default, CpuAccessFlags.None, 4, 0, ResourceOptionFlags.None));
		depthView = gpu.Device.CreateDepthStencilView(depth);
	}

	void ReleaseSurface()
	{
		// Each field is nulled after disposal, so repeated releases and a second Dispose are
		// harmless.
		depthView?.Dispose(); depthView = null;
		depth?.Dispose(); depth = null;
		msaaView?.Dispose(); msaaView = null;
		msaaColor?.Dispose(); msaaColor = null;
		surfaceTexture?.Dispose(); surfaceTexture = null;
		surface?.Dispose(); surface = null;
	}

	public void Dispose() => ReleaseSurface();
}

internal static partial class WorldDiceInterop
{
	static readonly Guid DxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
}
