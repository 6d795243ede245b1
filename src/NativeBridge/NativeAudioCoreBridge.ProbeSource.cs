/*
 * Reads one peer's probe-source record from the core into a struct stamped with Size and Version.
 * Returns false for a negative index, no core, a missing export or a non-zero result.
 */
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

internal sealed partial class NativeAudioCoreBridge
{
    /// <summary>Reads where a peer's probe source sits in the core (found, primed, dwell).</summary>
    public unsafe bool TryReadPeerProbeSource(int peerIndex, out SsAudioPeerProbeSource probe)
    {
        probe = default;
        if (handle == IntPtr.Zero || peerIndex < 0) return false;
        probe.Size = (uint)sizeof(SsAudioPeerProbeSource);
        probe.Version = AbiVersion;
        fixed (SsAudioPeerProbeSource* p = &probe)
        {
            try { return ss_audio_get_peer_probe_source(handle, peerIndex, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
