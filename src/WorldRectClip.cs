/*
 * Clips drawing to a world rectangle in one of two ways: a Direct2D axis-aligned clip pushed on
 * the session's native device context, or a Win2D layer. Begin chooses the path and returns a
 * WorldRectClip, which undoes it on Dispose. For a direct clip it pops the clip and releases the
 * native pointer; for a layer it disposes the layer. A flag set by GiveUpInterop and cleared by
 * ResetForNewDevice keeps later calls on the layer path.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using global::Windows.Foundation;
using Microsoft.Graphics.Canvas;

namespace PribeZa;

/// <summary>
/// 世界座標(軸に平行)の四角でクリップするための入れ物。
///
/// 軸に平行な四角のクリップだけなら、Direct2D に すでにある
/// D2DDeviceContext.PushAxisAlignedClip で足りて、レイヤの確保は
/// いらない。CanvasDrawingSession は ID2D1DeviceContext を包んでいるだけなので、
/// ネイティブの IUnknown を1段ほどいてそこに PushAxisAlignedClip を
/// 出す。
///
/// 世界が画面に対して回っているときは、世界クリップの辺が
/// 軸に平行ではなくなって正しく切り抜けなくなる。そのときはレイヤを使う。
/// </summary>
internal sealed partial class WorldRectClipper
{
	private readonly string diagnosticKind;
	private readonly string label;
	/// <summary>
	/// Once true, Begin and ContextOf skip the native path until ResetForNewDevice clears it.
	/// </summary>
	private bool interopUnavailable;

	// ID2D1RenderTarget の vtable での PushAxisAlignedClip と PopAxisAlignedClip の位置。
	private const int D2DPushAxisAlignedClipSlot = 7 + 38;
	private const int D2DPopAxisAlignedClipSlot = 7 + 39;

	// ICanvasResourceWrapperNative::GetNativeResource の vtable の位置。
	private const int CanvasGetNativeResourceSlot = 3;

	public WorldRectClipper(string diagnosticKind, string label)
	{
		this.diagnosticKind = diagnosticKind;
		this.label = label;
	}

	/// <summary>
	/// true ならレイヤを使う。
	/// </summary>
	public bool WithLayer { get; set; }

	/// <summary>
	/// Direct2D の直接の切り抜きを出した回数。
	/// </summary>
	public long DirectCount { get; private set; }

	/// <summary>レイヤで切り抜いた回数。</summary>
	public long LayerCount { get; private set; }

	/// <summary>
	/// デバイスを作り直したあと、ネイティブが操作できなかったという記憶を捨てる。
	/// </summary>
	public void ResetForNewDevice() => interopUnavailable = false;

	/// <summary>
	/// 世界で軸に平行な<paramref name="clip"/>で切り抜く指定を始める。帰り値を
	/// Dispose すると指定を抜ける。
	/// </summary>
	public WorldRectClip Begin(CanvasDrawingSession drawing, Rect clip)
	{
		// The direct path needs M12 and M21 both zero, meaning no rotation or skew, so the clip
		// stays axis-aligned on screen. A 90° rotation has M12 = 1 and M21 = -1, so it takes the
		// layer path.
		if (!WithLayer && !interopUnavailable
			&& drawing.Transform is { M12: 0f, M21: 0f })  // 回っているときはレイヤで
		{
			var context = D2DContextOf(drawing);
			// A zero context also falls through to the layer.
			if (context != IntPtr.Zero)
			{
				PushAxisAlignedClip(context, clip, drawing.Antialiasing);
				DirectCount++;
				return new(context);
			}
		}

		LayerCount++;
		return new(drawing.CreateLayer(1f, clip));
	}

	/// <summary>
	/// Direct2D の直接の切り抜きが使えないことを覚えて、診断に残す。
	/// </summary>
	private nint GiveUpInterop(string reason)
	{
		interopUnavailable = true;
		RenderDiagnostics.Record(diagnosticKind,
			label + "を Direct2D へ直接出せないので、レイヤーで切り抜きます: " + reason);
		// Zero is the same value that makes Begin fall back to a layer.
		return IntPtr.Zero;
	}

	private static readonly Guid IidCanvasResourceWrapperNative = new("5F10688D-EA55-4D55-A3B0-4DDB55C0C20A");
	private static readonly Guid IidD2D1DeviceContext = new("E8F7FE7A-191C-466D-AD95-975678BDA998");

	/// <summary>
	/// Once the native path is marked unavailable, this returns zero without trying it again.
	/// </summary>
	internal nint ContextOf(CanvasDrawingSession drawing)
		=> interopUnavailable ? IntPtr.Zero : D2DContextOf(drawing);

	/// <summary>
	/// Four floats in left, top, right, bottom order; the field order must stay as written.
	/// </summary>
	private struct D2DRectF
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;
	}
}

/// <summary>
/// <see cref="WorldRectClipper.Begin"/> の帰り値。
/// </summary>
internal readonly struct WorldRectClip : IDisposable
{
	private readonly IntPtr context;
	private readonly CanvasActiveLayer? layer;

	public WorldRectClip(IntPtr context)
	{
		this.context = context;
		layer = null;
	}

	public WorldRectClip(CanvasActiveLayer layer)
	{
		context = IntPtr.Zero;
		this.layer = layer;
	}

	public void Dispose()
	{
		// A nonzero context means a direct clip was pushed. A default-constructed value has no
		// context and no layer, so disposing it does nothing.
		if (context != IntPtr.Zero)
		{
			WorldRectClipper.PopAxisAlignedClip(context);
			Marshal.Release(context);
		}
		else
		{
			layer?.Dispose();
		}
	}
}
