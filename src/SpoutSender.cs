/*
 * Wraps an opaque handle from a native bridge library and passes Win2D render targets to it.
 * TryCreate checks the library's ABI version before asking for a handle, and turns library loading
 * failures into error strings instead of exceptions. Send hands over a WinRT interface pointer
 * that lives only for one native call. Dispose zeroes the shared handle, after which Send throws
 * and the name and error getters return empty strings.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using WinRT;

#nullable enable
namespace PribeZa;

internal sealed class SpoutSender : IDisposable
{
    internal const string DllName = "SpoutBridge.dll";
    /// <summary>
    /// The check is an exact match, so any other reported version is rejected, newer ones included.
    /// </summary>
    internal const uint ExpectedAbiVersion = 3;

    /// <summary>
    /// Zero means either never created or already disposed.
    /// </summary>
    private nint handle;

    private SpoutSender(nint handle)
    {
        this.handle = handle;
    }

    public string SenderName => ReadString(Native.spout_bridge_get_sender_name);

    public string AdapterName => ReadString(Native.spout_bridge_get_adapter_name);

    public string LastError => ReadString(Native.spout_bridge_get_last_error);

    public static bool TryCreate(string preferredName, out SpoutSender? sender, out string error)
    {
        sender = null;
        error = "";
        try
        {
            // This is the first native call, so a missing DLL or a mismatched export surfaces here
            // and lands in the catch blocks below.
            uint abi = Native.spout_bridge_abi_version();
            if (abi != ExpectedAbiVersion)
            {
                error = $"SpoutBridge ABI が一致しません（期待 {ExpectedAbiVersion}, 実際 {abi}）";
                return false;
            }

            nint createdHandle = Native.spout_bridge_create(preferredName);
            if (createdHandle == nint.Zero)
            {
                error = "Spout sender を作成できませんでした";
                return false;
            }

            sender = new SpoutSender(createdHandle);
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

    public SpoutSendResult Send(CanvasRenderTarget target)
    {
        ObjectDisposedException.ThrowIf(handle == nint.Zero, this);
        ArgumentNullException.ThrowIfNull(target);

        // The ABI pointer is released in the finally block whatever the native call returns.
        nint resourcePointer = MarshalInspectable<CanvasRenderTarget>.FromManaged(target);
        try
        {
            // Integers that no SpoutSendResult member defines are passed through by the cast
            // unchanged.
            return (SpoutSendResult)Native.spout_bridge_send_canvas_resource(handle, resourcePointer);
        }
        finally
        {
            MarshalInspectable<CanvasRenderTarget>.DisposeAbi(resourcePointer);
        }
    }

    /// <summary>
    /// Leaves the handle set, so Dispose still destroys it and Send still passes the null check.
    /// </summary>
    public void Stop()
    {
        if (handle != nint.Zero)
        {
            Native.spout_bridge_release_sender(handle);
        }
    }

    public void Dispose()
    {
        // The field is cleared before destroy, so a second Dispose call does nothing.
        nint old = handle;
        handle = nint.Zero;
        if (old != nint.Zero)
        {
            Native.spout_bridge_destroy(old);
        }
        GC.SuppressFinalize(this);
    }

    private string ReadString(StringReader reader)
    {
        if (handle == nint.Zero)
        {
            return "";
        }

        var buffer = new byte[512];
        // The clamp limits decoding to 0 to 511 bytes. A return of -1 gives "", and a return of
        // 600 is cut to 511 bytes. A multibyte character split by that cut decodes as a
        // replacement character.
        int length = Math.Clamp(reader(handle, buffer, buffer.Length), 0, buffer.Length - 1);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
    }

    /// <summary>
    /// Matches the three native getter signatures, so ReadString can take any of them as a method
    /// group.
    /// </summary>
    private delegate int StringReader(nint handle, byte[] destination, int capacity);

    private static class Native
    {
        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint spout_bridge_abi_version();

        /// <summary>
        /// The name is marshaled as a null-terminated UTF-8 string.
        /// </summary>
        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint spout_bridge_create([MarshalAs(UnmanagedType.LPUTF8Str)] string preferredName);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_send_canvas_resource(nint handle, nint canvasResource);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_release_sender(nint handle);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void spout_bridge_destroy(nint handle);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_get_sender_name(nint handle, byte[] destination, int capacity);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_get_adapter_name(nint handle, byte[] destination, int capacity);

        [DllImport(SpoutSender.DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int spout_bridge_get_last_error(nint handle, byte[] destination, int capacity);
    }
}
