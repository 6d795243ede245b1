/*
 * Wraps a native Spout receiver from SpoutBridge.dll in a managed object that owns one handle.
 * Static helpers list the active senders and turn sender names into NUL-terminated UTF-8 bytes.
 * TryCreate checks the bridge ABI version and creates the handle. Receive is then called each
 * frame with a CanvasDevice and a sender name, and afterwards Info and CreateBitmap expose the
 * received texture. ListSenders decodes each name as strict UTF-8, falls back to ANSI, and keeps
 * the raw bytes plus a terminator in each entry. Dispose clears the handle before destroying it,
 * so later Receive and CreateBitmap calls throw.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace PribeZa;

/// <summary>列挙した送信者の名前と、ネイティブへ渡す NUL 終端のバイト列。</summary>
internal sealed record SpoutSenderEntry(string Name, byte[] NativeName);

/// <summary>
/// Spout の受け手（D3D11）を C# から使うための、薄いネイティブ<br/>
/// ブリッジ SpoutBridge.dll のラッパー。
/// </summary>
internal sealed class SpoutReceiver : IDisposable
{
    /// <summary>
    /// Native receiver handle. IntPtr.Zero marks the instance as disposed.
    /// </summary>
    private IntPtr handle;

    private SpoutReceiver(IntPtr handle)
    {
        this.handle = handle;
    }

    /// <summary>ネイティブ側が記録した最後のエラー。</summary>
    public string LastError
    {
        get
        {
            if (handle == IntPtr.Zero) return "";
            var buffer = new byte[512];
            // The native count is clamped to 0..511, so a negative result gives an empty string
            // and an oversized one is cut at 511 bytes.
            var written = Math.Clamp(
                Native.spout_bridge_receiver_get_last_error(handle, buffer, buffer.Length),
                0,
                buffer.Length - 1);
            return Encoding.UTF8.GetString(buffer, 0, written);
        }
    }

    public static bool TryCreate(out SpoutReceiver receiver, out string error)
    {
        receiver = null;
        error = "";
        try
        {
            var abi = Native.spout_bridge_abi_version();
            // The version is checked before the create entry point is called, so a mismatched
            // bridge never gets a receiver created.
            if (abi != 3u)
            {
                error = $"SpoutBridge ABI が一致しません（期待 {3u}, 実際 {abi}）";
                return false;
            }
            var handle = Native.spout_bridge_receiver_create();
            if (handle == IntPtr.Zero)
            {
                error = "Spout の受け手を作成できませんでした";
                return false;
            }
            receiver = new SpoutReceiver(handle);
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
    /// 稼働中の送信者を列挙する。ブリッジ DLL が使えなければ空を返す。
    /// </summary>
    public static IReadOnlyList<SpoutSenderEntry> ListSenders()
    {
        // The native call returns the length of the list. That length is clamped to 0..65535, so
        // parsing never reads past the buffer, and a longer list is cut off, possibly in the
        // middle of a name.
        const int bufferSize = 65536;
        var buffer = new byte[bufferSize];
        int required;
        try
        {
            // Only the three load failures give an empty list; any other exception propagates.
            required = Native.spout_bridge_list_senders(buffer, buffer.Length);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException
            or EntryPointNotFoundException)
        {
            return Array.Empty<SpoutSenderEntry>();
        }
        required = Math.Clamp(required, 0, buffer.Length - 1);

        // 改行で分割する（各名前は NUL 終端用に 1 バイト余分に確保する）
        var entries = new List<SpoutSenderEntry>();
        var start = 0;
        // The loop runs up to i == required so that a final name with no trailing newline is still
        // emitted. The i > start test skips empty segments, so "A\n\nB" yields A and B.
        for (var i = 0; i <= required; i++)
        {
            if (i < required && buffer[i] != (byte)'\n') continue;
            if (i > start)
            {
                // The extra last byte stays zero as the NUL terminator, and decoding covers only
                // the name bytes before it.
                var bytes = new byte[i - start + 1];
                Array.Copy(buffer, start, bytes, 0, i - start);
                entries.Add(new SpoutSenderEntry(DecodeName(bytes, bytes.Length - 1), bytes));
            }
            start = i + 1;
        }
        return entries;
    }

    /// <summary>
    /// 送信名を NUL 終端の UTF-8 バイト列にする。
    /// </summary>
    public static byte[] EncodeName(string name)
    {
        // One byte more than the UTF-8 length is allocated, and GetBytes leaves that last byte
        // zero.
        var bytes = new byte[Encoding.UTF8.GetByteCount(name) + 1];
        Encoding.UTF8.GetBytes(name, 0, name.Length, bytes, 0);
        return bytes;
    }

    private static string DecodeName(byte[] bytes, int length)
    {
        // 厳格な UTF-8 で復号し、失敗したら ANSI として読む。
        try
        {
            // This encoding throws on invalid bytes, which sends control to the ANSI fallback.
            return StrictUtf8.GetString(bytes, 0, length);
        }
        catch (DecoderFallbackException)
        {
            // The array is pinned so its address stays fixed while Marshal reads length bytes in
            // the system ANSI code page.
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStringAnsi(pinned.AddrOfPinnedObject(), length) ?? "";
            }
            finally
            {
                pinned.Free();
            }
        }
    }

    public SpoutSendResult Receive(CanvasDevice device, byte[] nativeName, out bool textureChanged)
    {
        // The disposal check comes before the null check. nativeName goes to native code as given,
        // so it should carry a NUL terminator like the bytes from EncodeName or ListSenders.
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        ArgumentNullException.ThrowIfNull(device);

        var deviceAbi = MarshalInspectable<CanvasDevice>.FromManaged(device);
        try
        {
            var result = Native.spout_bridge_receiver_receive(
                handle, deviceAbi, nativeName, out var changed);
            // Any non-zero flag counts as changed. The int result is cast directly to
            // SpoutSendResult.
            textureChanged = changed != 0;
            return (SpoutSendResult)result;
        }
        finally
        {
            MarshalInspectable<CanvasDevice>.DisposeAbi(deviceAbi);
        }
    }

    /// <summary>現在の受信情報。寸法と DXGI フォーマットを返す。</summary>
    public (int width, int height, int format) Info
    {
        get
        {
            // After disposal this returns zeros. The format is the native DXGI value narrowed to
            // int.
            if (handle == IntPtr.Zero) return (0, 0, 0);
            Native.spout_bridge_receiver_get_info(handle, out var w, out var h, out var f);
            return ((int)w, (int)h, (int)f);
        }
    }

    public CanvasBitmap CreateBitmap(CanvasDevice device)
    {
        ObjectDisposedException.ThrowIf(handle == IntPtr.Zero, this);
        var surface = Native.spout_bridge_receiver_get_surface(handle);
        // A zero pointer means nothing has been received yet, and it is returned as null.
        if (surface == IntPtr.Zero) return null;
        try
        {
            // The wrapper is disposed at the end of the scope, and the finally calls
            // Marshal.Release once on the raw pointer even if creation throws.
            using var d3d = MarshalInterface<IDirect3DSurface>.FromAbi(surface);
            return CanvasBitmap.CreateFromDirect3D11Surface(device, d3d);
        }
        finally
        {
            Marshal.Release(surface);
        }
    }

    public void Disconnect()
    {
        // Disconnect keeps the handle, so Dispose is still required.
        if (handle != IntPtr.Zero) Native.spout_bridge_receiver_release(handle);
    }

    public void Dispose()
    {
        // The handle is cleared before the destroy call, so repeated Dispose calls do nothing.
        var h = handle;
        handle = IntPtr.Zero;
        if (h != IntPtr.Zero)
            Native.spout_bridge_receiver_destroy(h);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// UTF-8 with no BOM and throwOnInvalidBytes set to true, which is what lets DecodeName detect
    /// text that is not UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Cdecl imports for the receiver. Names and error text pass as byte arrays, and booleans come
    /// back as ints.
    /// </summary>
    private static class Native
    {
        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint spout_bridge_abi_version();

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_list_senders(
            [Out] byte[] destination, int capacity);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr spout_bridge_receiver_create();

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_receiver_receive(
            IntPtr handle, IntPtr canvasDevice, byte[] senderName, out int textureChanged);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr spout_bridge_receiver_get_surface(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_receiver_get_info(
            IntPtr handle, out uint width, out uint height, out uint format);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_receiver_release(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_receiver_destroy(IntPtr handle);

        [DllImport("SpoutBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_receiver_get_last_error(
            IntPtr handle, [Out] byte[] destination, int capacity);
    }
}
