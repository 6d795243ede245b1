/*
 * Declares the cdecl entry points of a native voice-changing library so managed code can drive it.
 * A handle from vc_create is passed to every other function except vc_abi_version and is released
 * with vc_destroy. vc_prepare takes a sample rate and maximum block size, vc_process runs audio in
 * blocks, and the remaining calls tune behaviour or read back latency, activity and pitch.
 */
namespace PribeZa.VoiceChanger;

using System.Runtime.InteropServices;

/// <summary>
/// C ABI of <c>SyncueVcCore.dll</c>. Keep
/// <c>ExpectedAbiVersion</c> equal to the native <c>VC_ABI_VERSION</c>.
/// </summary>
internal static class VcNative
{
    /// <summary>
    /// Shared by every import below, so the library name is set in one place.
    /// </summary>
    internal const string Dll = "SyncueVcCore.dll";
    internal const int ExpectedAbiVersion = 2;

    /// <summary>
    /// Status results: zero means success and the negative values name distinct failures.
    /// </summary>
    internal const int Ok = 0;
    internal const int ErrNullHandle = -1;
    internal const int ErrNotPrepared = -2;
    internal const int ErrBlockTooLong = -3;
    internal const int ErrException = -4;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vc_abi_version();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint vc_create();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_destroy(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vc_prepare(nint handle, double sampleRate, int maxBlockSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_reset(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_set_params(nint handle, ref VcParams parameters);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_apply_params(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vc_latency_samples(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_set_analysis_block_size(nint handle, int samples);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_set_dry_suppression(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_set_aperiodic_gate(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vc_set_epoch_veto(nint handle, float strength);

    /// <summary>
    /// A float array is blittable, so the marshaller pins it instead of copying, letting native
    /// code write back into the same buffer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vc_process(nint handle, float[] io, int numSamples);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vc_last_activity(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float vc_last_pitch_hz(nint handle);
}
