/*
 * Reaches the Direct2D objects beneath Win2D by calling their COM vtables directly, and keeps the
 * renderer's per-frame state. NativeOf asks a resource's native wrapper for the Direct2D object of
 * a given interface. RefreshBloomOutput uses it to fetch the blur effect's output image and holds
 * that image in bloomOutput until the next refresh. DrawBloom then draws the held image additively
 * onto the drawing session's device context. Each method that fetches a native pointer also
 * releases it, except the held output image.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas;

namespace PribeZa;

// The renderer's state (clipper, sprites, per-item fades, retired bloom targets) and the Direct2D
// calls of the bloom pass, made through the vtables of the native objects behind Win2D.
internal sealed partial class WorldEffectRenderer
{
    private static readonly Color PureWhite = Color.FromArgb(255, 255, 255, 255);
    private static readonly Color Ink = Color.FromArgb(255, 24, 22, 30);
    private static readonly Guid IidCanvasResourceWrapperNative = new("5F10688D-EA55-4D55-A3B0-4DDB55C0C20A");
    private static readonly Guid IidD2D1Bitmap1 = new("A898A84C-3873-4588-B08B-EBBF978DF041");
    private static readonly Guid IidD2D1Device = new("47DD575D-AC05-4CDD-8049-9B02CD16F44C");
    private static readonly Guid IidD2D1Effect = new("28211A43-7D89-476F-8181-2D6159B220AD");

    /// <summary>
    /// ContextOf hands back a device context that carries a reference, which DrawBloom releases in
    /// its finally block.
    /// </summary>
    private readonly WorldRectClipper clipper = new("effect_item_clip", "演出の切り抜き");
    private readonly WorldEffectSpriteSource sprites = new();
    private readonly Dictionary<string, FadeState> fades = [];
    private readonly List<CanvasRenderTarget> bloomRetired = [];
    private long bloomFrame = long.MinValue;

    private struct FadeState
    {
        public bool Seen, Shown;
        public float Level;
        public long LastMs, ShownMs;
    }

    private struct D2DRectF { public float Left, Top, Right, Bottom; }

    /// <summary>
    /// COM layout: the first pointer-sized field of the object points to its vtable, and the
    /// function pointer is read at index slot.
    /// </summary>
    private static unsafe void* Slot(nint native, int slot) => (*(void***)native)[slot];

    /// <summary>
    /// A COM out-parameter, so the image comes back with a reference the caller must release.
    /// </summary>
    private static unsafe nint GetD2DTarget(nint context)
    {
        nint image = 0;
        ((delegate* unmanaged[Stdcall]<nint, nint*, void>)Slot(context, D2DGetTargetSlot))(context, &image);
        return image;
    }

    private static unsafe void SetD2DTarget(nint context, nint image)
        => ((delegate* unmanaged[Stdcall]<nint, nint, void>)Slot(context, D2DSetTargetSlot))(context, image);

    private static unsafe float D2DDpiOf(nint context)
    {
        // Starts at 96, the Direct2D default, and returns 96 again when the reported horizontal
        // DPI is not positive; only the horizontal value is used.
        float x = 96, y = 96;
        ((delegate* unmanaged[Stdcall]<nint, float*, float*, void>)Slot(context, D2DGetDpiSlot))(context, &x, &y);
        return x > 0 ? x : 96;
    }

    /// <summary>The native Direct2D object of a Win2D resource, with one reference, or zero.</summary>
    private static unsafe nint NativeOf(object resource, CanvasDevice? device, Guid iid)
    {
        nint unknown = 0, wrapper = 0;
        try
        {
            unknown = Marshal.GetIUnknownForObject(resource);
            Guid wrapperIid = IidCanvasResourceWrapperNative;
            // A resource without the native wrapper interface yields zero rather than an
            // exception.
            if (Marshal.QueryInterface(unknown, in wrapperIid, out wrapper) < 0 || wrapper == 0) return 0;
            // The device is resolved with a null device, so the recursion goes only one level
            // deep.
            nint deviceNative = device == null ? 0 : NativeOf(device, null, IidD2D1Device);
            nint native = 0;
            // On success, native holds a reference that passes to the caller; the arguments are
            // the device, a DPI of 0, the IID and the out pointer.
            int hr = ((delegate* unmanaged[Stdcall]<nint, nint, float, Guid*, nint*, int>)Slot(wrapper, CanvasGetNativeResourceSlot))
                (wrapper, deviceNative, 0f, &iid, &native);
            // The device reference is needed only for the call above, so it is released whichever
            // way hr turns out.
            if (deviceNative != 0) Marshal.Release(deviceNative);
            return hr < 0 ? 0 : native;
        }
        catch (Exception)
        {
            // Any marshalling failure maps to zero, the same result as a failed HRESULT.
            return 0;
        }
        finally
        {
            // Runs on every path, including the early return when the wrapper query fails.
            if (wrapper != 0) Marshal.Release(wrapper);
            if (unknown != 0) Marshal.Release(unknown);
        }
    }

    private static nint NativeBitmapOf(CanvasRenderTarget target) => NativeOf(target, null, IidD2D1Bitmap1);

    /// <summary>Takes the blur's output image again (after its source or sigma changed).</summary>
    private unsafe bool RefreshBloomOutput(CanvasDevice device)
    {
        // The old output is released before it is replaced, so a refresh never holds two
        // references.
        if (bloomOutput != nint.Zero)
        {
            Marshal.Release(bloomOutput);
            bloomOutput = nint.Zero;
        }
        // A missing blur takes the same path as a failed lookup.
        nint effect = bloomBlur == null ? 0 : NativeOf(bloomBlur, device, IidD2D1Effect);
        if (effect == 0)
        {
            bloomUnavailable = true;
            RenderDiagnostics.Record("effect_item_bloom", "演出の発光のぼかしを取れないので、発光なしで描きます");
            return false;
        }
        nint output = 0;
        ((delegate* unmanaged[Stdcall]<nint, nint*, void>)Slot(effect, D2DEffectGetOutputSlot))(effect, &output);
        // The effect is no longer needed, but its output keeps its own reference, now owned by
        // bloomOutput.
        Marshal.Release(effect);
        bloomOutput = output;
        return output != 0;
    }

    /// <summary>Adds the blurred bloom source back over the scene, scaled up from the bloom target.</summary>
    private unsafe void DrawBloom(CanvasDrawingSession drawing, in WorldEffectScene scene, float scale, Rect source)
    {
        var context = clipper.ContextOf(drawing);
        // With no context there is nothing to draw into, and the bloom is skipped for this frame.
        if (context == nint.Zero) return;
        var transform = drawing.Transform;
        try
        {
            // Row-vector order: scale first, then move to the scene origin, then apply the session
            // transform. For example, a bloom target at scale 0.25 is stretched 4×, so 100 target
            // pixels cover 400 scene units.
            drawing.Transform = Matrix3x2.CreateScale(1 / scale) * Matrix3x2.CreateTranslation(scene.X, scene.Y) * transform;
            // Given in the bloom target's own pixels, the space the scale-up above maps from.
            var rect = new D2DRectF { Left = (float)source.X, Top = (float)source.Y, Right = (float)source.Right, Bottom = (float)source.Bottom };
            ((delegate* unmanaged[Stdcall]<nint, nint, void*, D2DRectF*, int, int, void>)Slot(context, D2DDrawImageSlot))
                (context, bloomOutput, null, &rect, D2DInterpolationLinear, D2DCompositePlus);
        }
        finally
        {
            // Restored even if the native call throws, so later drawing keeps the caller's
            // transform.
            drawing.Transform = transform;
            Marshal.Release(context);
        }
    }
}
