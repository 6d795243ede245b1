using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

// The diagnostics' reads of the follow (song follow) state and the PLC repair counters. Each
// fills the caller's struct and returns false when the core is closed, the entry point is
// missing (an older DLL) or the core refuses the read.
internal sealed partial class NativeAudioCoreBridge
{
    public unsafe bool TryReadFollowStatus(int peerIndex, out SsAudioFollowStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioFollowStatus);
        status.Version = AbiVersion;
        fixed (SsAudioFollowStatus* p = &status)
        {
            try { return ss_audio_follow_status(handle, peerIndex, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadFollowOutputStatus(int peerIndex, out SsAudioFollowOutputStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioFollowOutputStatus);
        status.Version = AbiVersion;
        fixed (SsAudioFollowOutputStatus* p = &status)
        {
            try { return ss_audio_follow_output_status(handle, peerIndex, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadFollowSegmentStatus(int peerIndex, out SsAudioFollowSegmentStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioFollowSegmentStatus);
        status.Version = AbiVersion;
        fixed (SsAudioFollowSegmentStatus* p = &status)
        {
            try { return ss_audio_follow_segment_status(handle, peerIndex, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadFollowPcmStatus(uint id, out SsAudioFollowPcmStatus status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioFollowPcmStatus);
        status.Version = AbiVersion;
        fixed (SsAudioFollowPcmStatus* p = &status)
        {
            try { return ss_audio_follow_pcm_status(handle, id, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadPlcRepairCounts(out SsAudioPlcRepairCounts status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioPlcRepairCounts);
        status.Version = AbiVersion;
        fixed (SsAudioPlcRepairCounts* p = &status)
        {
            try { return ss_audio_get_plc_repair_counts(handle, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadPlcRepairDetails(out SsAudioPlcRepairDetails status)
    {
        status = default;
        if (handle == IntPtr.Zero) return false;
        status.Size = (uint)sizeof(SsAudioPlcRepairDetails);
        status.Version = AbiVersion;
        fixed (SsAudioPlcRepairDetails* p = &status)
        {
            try { return ss_audio_get_plc_repair_details(handle, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
