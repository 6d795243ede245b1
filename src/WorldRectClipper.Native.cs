using System;
using System.Runtime.InteropServices;
using global::Windows.Foundation;
using Microsoft.Graphics.Canvas;

namespace PribeZa;

// The Direct2D side of WorldRectClipper: the native device context behind a drawing session and
// the axis-aligned clip pushed and popped on it through its vtable.
internal sealed partial class WorldRectClipper
{
	/// <summary>
	/// The ID2D1DeviceContext behind <paramref name="drawing"/>, with one reference held by the
	/// caller, or zero (after recording why) when it can't be had.
	/// </summary>
	private unsafe nint D2DContextOf(CanvasDrawingSession drawing)
	{
		nint unknown = 0, wrapper = 0;
		try
		{
			unknown = Marshal.GetIUnknownForObject(drawing);
			Guid wrapperIid = IidCanvasResourceWrapperNative;
			if (Marshal.QueryInterface(unknown, in wrapperIid, out wrapper) < 0 || wrapper == 0)
				return GiveUpInterop("ICanvasResourceWrapperNative を取れない");
			var getNativeResource = (delegate* unmanaged[Stdcall]<nint, nint, float, Guid*, nint*, int>)
				(*(void***)wrapper)[CanvasGetNativeResourceSlot];
			Guid contextIid = IidD2D1DeviceContext;
			nint context = 0;
			int hr = getNativeResource(wrapper, 0, 0f, &contextIid, &context);
			return hr < 0 || context == 0 ? GiveUpInterop($"GetNativeResource 0x{hr:X8}") : context;
		}
		catch (Exception ex)
		{
			return GiveUpInterop(ex.Message);
		}
		finally
		{
			if (wrapper != 0) Marshal.Release(wrapper);
			if (unknown != 0) Marshal.Release(unknown);
		}
	}

	private static unsafe void PushAxisAlignedClip(nint context, Rect clip, CanvasAntialiasing antialiasing)
	{
		var rect = new D2DRectF
		{
			Left = (float)clip.X,
			Top = (float)clip.Y,
			Right = (float)(clip.X + clip.Width),
			Bottom = (float)(clip.Y + clip.Height),
		};
		// CanvasAntialiasing and D2D1_ANTIALIAS_MODE share their values (0 per primitive, 1 aliased).
		var push = (delegate* unmanaged[Stdcall]<nint, D2DRectF*, int, void>)(*(void***)context)[D2DPushAxisAlignedClipSlot];
		push(context, &rect, (int)antialiasing);
	}

	internal static unsafe void PopAxisAlignedClip(nint context)
	{
		var pop = (delegate* unmanaged[Stdcall]<nint, void>)(*(void***)context)[D2DPopAxisAlignedClipSlot];
		pop(context);
	}
}
