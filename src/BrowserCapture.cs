/*
 * Wraps a native screen-capture object from SpoutBridge.dll in a managed class that owns one
 * native handle. IsSupported checks the bridge ABI version and the platform, and TryCreate runs
 * that check before creating a handle from a GraphicsCaptureItem. After that, callers call Update
 * with a CanvasDevice for each frame and read Info or CreateBitmap for the latest captured
 * surface. For each native call, WinRT objects are turned into ABI pointers, and the finally
 * blocks dispose those pointers. Dispose zeroes the handle first; after that, Update and
 * CreateBitmap throw ObjectDisposedException, while LastError and Info return empty values.
 */
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace PribeZa;

/// <summary>
/// Windows.Graphics.Capture で画面を GPU テクスチャとして受けるネイティブ<br/>
/// 実体（SpoutBridge.dll のキャプチャ部）への薄いラッパー。
/// </summary>
internal sealed class BrowserCapture : IDisposable
{
    /// <summary>
    /// Native capture handle. IntPtr.Zero marks the instance as disposed, and every member checks
    /// it before it calls native code.
    /// </summary>
    private IntPtr handle;

    private BrowserCapture(IntPtr handle)
    {
        this.handle = handle;
    }

    public string LastError
    {
        get
        {
            // Without a handle there is no native error store to read, so an empty string is
            // returned.
            if (handle == IntPtr.Zero) return "";
            var buffer = new byte[512];
            // The count from native code is clamped to 0..511. A negative result gives an empty
            // string, and a result of 600 decodes only the first 511 bytes.
            var written = Math.Clamp(
                Native.spout_bridge_capture_get_last_error(handle, buffer, buffer.Length),
                0,
                buffer.Length - 1);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, written);
        }
    }

    /// <summary>ネイティブ経路が生成できる組み合わせか。失敗理由は error に格納する。</summary>
    public static bool IsSupported(out string error)
    {
        error = "";
        try
        {
            // The ABI version is compared before any capture entry point is called, so a bridge
            // built for a different interface is turned away early with both numbers in the
            // message.
            var abi = Native.spout_bridge_abi_version();
            if (abi != 3u)
            {
                error = $"SpoutBridge ABI が一致しません（期待 {3u}, 実際 {abi}）";
                return false;
            }
            if (Native.spout_bridge_capture_is_supported() == 0)
            {
                error = "この PC では画面の取り込み (Windows.Graphics.Capture) を使えません";
                return false;
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            error = "SpoutBridge.dll が見つかりません";
            return false;
        }
        catch (BadImageFormatException)
        {
            error = "SpoutBridge.dll は x64 版ではありません";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            error = "SpoutBridge.dll のバージョンが一致しません";
            return false;
        }
    }

    /// <summary>
    /// 取り込み対象（GraphicsCaptureItem）から生成する。
    /// </summary>
    public static bool TryCreate(GraphicsCaptureItem item, out BrowserCapture capture, out string error)
    {
        capture = null;
        if (!IsSupported(out error)) return false;

        // The finally below disposes this ABI reference in every case: when creation succeeds,
        // when it returns zero, and when it throws.
        var itemAbi = MarshalInspectable<GraphicsCaptureItem>.FromManaged(item);
        try
        {
            var h = Native.spout_bridge_capture_create(itemAbi);
            // A zero handle means native creation failed. No instance exists whose LastError could
            // be read, so a fixed message is returned and capture stays null.
            if (h == IntPtr.Zero)
            {
                error = "画面の取り込みを作れませんでした";
                return false;
            }
            capture = new BrowserCapture(h);
            return true;
        }
        finally
        {
            MarshalInspectable<GraphicsCaptureItem>.DisposeAbi(itemAbi);
        }
    }

    /// <summary>
    /// 1 フレーム処理する。<br/>
    /// 戻り値は Spout の送信状態。画面の変化がない間は textureChanged が false。
    /// </summary>
    public SpoutSendResult Update(CanvasDevice device, out bool textureChanged, out bool frameCopied)
    {
        // The disposal check comes before the null check, so a disposed instance reports
        // ObjectDisposedException even when device is null.
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        ArgumentNullException.ThrowIfNull(device);

        var deviceAbi = MarshalInspectable<CanvasDevice>.FromManaged(device);
        try
        {
            // The flags come back as ints, and any non-zero value counts as true. The int result
            // is cast straight to SpoutSendResult, so the native codes must line up with that
            // enum's values.
            var result = Native.spout_bridge_capture_update(
                handle, deviceAbi, out var changed, out var copied);
            textureChanged = changed != 0;
            frameCopied = copied != 0;
            return (SpoutSendResult)result;
        }
        finally
        {
            MarshalInspectable<CanvasDevice>.DisposeAbi(deviceAbi);
        }
    }

    /// <summary>現在のフレームの寸法と受け取ったフレーム総数（画面の変化を見る指標）。</summary>
    public (int width, int height, ulong framesArrived) Info
    {
        get
        {
            // After disposal this returns (0, 0, 0) instead of throwing.
            if (handle == IntPtr.Zero) return (0, 0, 0);
            Native.spout_bridge_capture_get_info(handle, out var w, out var h, out var arrived);
            // The native side reports unsigned sizes, and they are narrowed to int for callers.
            return ((int)w, (int)h, arrived);
        }
    }

    /// <summary>最後のフレームを CanvasBitmap として GPU 上に作る（コピーなし）。無ければ null。</summary>
    public CanvasBitmap CreateBitmap(CanvasDevice device)
    {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        var surface = Native.spout_bridge_capture_get_surface(handle);
        // A zero pointer means no frame is available yet, and it is reported as null.
        if (surface == IntPtr.Zero) return null;
        try
        {
            // The using disposes the projected IDirect3DSurface wrapper. Separately, the finally
            // calls Marshal.Release once on the raw pointer, whether bitmap creation succeeds or
            // throws.
            using var d3d = MarshalInterface<IDirect3DSurface>.FromAbi(surface);
            return CanvasBitmap.CreateFromDirect3D11Surface(device, d3d);
        }
        finally
        {
            Marshal.Release(surface);
        }
    }

    /// <summary>取り込みを止める。</summary>
    public void Stop()
    {
        // Stop leaves the handle in place, so Dispose is still needed to destroy the native
        // object.
        if (handle != IntPtr.Zero) Native.spout_bridge_capture_release(handle);
    }

    public void Dispose()
    {
        // The field is copied and cleared before the destroy call, so a second Dispose sees
        // IntPtr.Zero and does nothing.
        var h = handle;
        handle = IntPtr.Zero;
        if (h != IntPtr.Zero)
            Native.spout_bridge_capture_destroy(h);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cdecl imports from SpoutBridge.dll. Booleans come back as ints, and text comes back as UTF-8
    /// written into a caller-supplied buffer along with its capacity.
    /// </summary>
    private static class Native
    {
        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint spout_bridge_abi_version();

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_capture_is_supported();

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr spout_bridge_capture_create(IntPtr captureItem);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_capture_update(
            IntPtr handle, IntPtr canvasDevice, out int textureChanged, out int frameCopied);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr spout_bridge_capture_get_surface(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_capture_get_info(
            IntPtr handle, out uint width, out uint height, out ulong framesArrived);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_capture_release(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_capture_destroy(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_capture_get_last_error(
            IntPtr handle, [Out] byte[] destination, int capacity);
    }
}
