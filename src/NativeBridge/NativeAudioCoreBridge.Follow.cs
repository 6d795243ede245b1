/*
 * Wraps the follow and PLC exports of the native core. Each method pins the caller's spans or out
 * structs with fixed, stamps Size and Version on structs, and returns the raw code (int calls) or
 * compares it with 0 (Try calls). The configure, segment, tap, PCM write and follow status calls
 * take recordingGate and check handle inside it. The PLC reads check handle without taking
 * recordingGate. TryReadPlcRepairDetails stops reaching the core after its first missing export.
 */
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

// The native BGM follow calls (configure, segment table, tap, PCM write, status reads) and the PLC
// repair counters, in the form of the other Follow PCM wrappers: under the close lock, -3 or false
// when the core is not open or the export is missing.
internal sealed partial class NativeAudioCoreBridge
{
    /// <summary>
    /// The config struct is built before the lock is taken, so only the handle check and the native
    /// call run under recordingGate.
    /// </summary>
    public unsafe int FollowConfigure(int peerIndex, uint flags, uint pcmId, uint songTag, ReadOnlySpan<float> matrix,
        long pcmBaseFrame, int outputSlot, int lagMonitorFrames, int lagBroadcastFrames, float gain)
    {
        var config = new SsAudioFollowConfig
        {
            Size = (uint)sizeof(SsAudioFollowConfig),
            Version = AbiVersion,
            PeerIndex = peerIndex,
            Flags = flags,
            PcmId = pcmId,
            SongTag = songTag,
            PcmBaseFrame = pcmBaseFrame,
            OutputSlot = outputSlot,
            LagMonitorFrames = lagMonitorFrames,
            LagBroadcastFrames = lagBroadcastFrames,
            Gain = gain,
        };
        // At most four matrix gains are copied. A shorter span leaves the remaining entries at the
        // zero of the new struct: a two-element span fills Matrix[0] and Matrix[1], and Matrix[2]
        // and Matrix[3] stay 0.
        for (int i = 0; i < 4 && i < matrix.Length; i++)
            config.Matrix[i] = matrix[i];
        lock (recordingGate)
        {
            // No core and a missing export both return -3, so a caller cannot tell the two apart.
            if (handle == IntPtr.Zero)
                return -3;
            try { return ss_audio_follow_configure(handle, &config); }
            catch (EntryPointNotFoundException) { return -3; }
        }
    }

    public unsafe int FollowSetSegments(int peerIndex, ReadOnlySpan<SsAudioFollowSegment> segments)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            // The span is pinned and its length is sent as the segment count. An empty span pins
            // to a null pointer with count 0.
            fixed (SsAudioFollowSegment* s = segments)
            {
                try { return ss_audio_follow_set_segments(handle, peerIndex, s, segments.Length); }
                catch (EntryPointNotFoundException) { return -3; }
            }
        }
    }

    /// <summary>Reads the selected peer's tap; dest holds FollowTapChannels floats per frame.</summary>
    public unsafe int FollowTapRead(Span<float> dest)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            fixed (float* d = dest)
            {
                // The frame count is dest.Length divided by FollowTapChannels, and a partial frame
                // is dropped: 9 floats at 2 channels per frame ask for 4 frames.
                try { return ss_audio_follow_tap_read(handle, d, dest.Length / FollowTapChannels); }
                catch (EntryPointNotFoundException) { return -3; }
            }
        }
    }

    public unsafe int FollowPcmWrite(uint id, long frameOffset, ReadOnlySpan<short> interleaved, int frames)
    {
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero)
                return -3;
            fixed (short* p = interleaved)
            {
                // frames is passed as given. interleaved must already hold that many frames for
                // every channel.
                try { return ss_audio_follow_pcm_write(handle, id, frameOffset, p, frames); }
                catch (EntryPointNotFoundException) { return -3; }
            }
        }
    }

    public unsafe bool TryReadFollowStatus(int peerIndex, out SsAudioFollowStatus status)
    {
        // Size and Version are set before the lock, so a false return still hands back a zeroed
        // status carrying them.
        status = default;
        status.Size = (uint)sizeof(SsAudioFollowStatus);
        status.Version = AbiVersion;
        lock (recordingGate)
        {
            // A negative peer index returns false without calling the core.
            if (handle == IntPtr.Zero || peerIndex < 0) return false;
            fixed (SsAudioFollowStatus* s = &status)
            {
                try { return ss_audio_follow_status(handle, peerIndex, s) == 0; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }
    }

    public unsafe bool TryReadFollowOutputStatus(int peerIndex, out SsAudioFollowOutputStatus status)
    {
        status = default;
        status.Size = (uint)sizeof(SsAudioFollowOutputStatus);
        status.Version = AbiVersion;
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero || peerIndex < 0) return false;
            fixed (SsAudioFollowOutputStatus* s = &status)
            {
                try { return ss_audio_follow_output_status(handle, peerIndex, s) == 0; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }
    }

    public unsafe bool TryReadFollowSegmentStatus(int peerIndex, out SsAudioFollowSegmentStatus status)
    {
        status = default;
        status.Size = (uint)sizeof(SsAudioFollowSegmentStatus);
        status.Version = AbiVersion;
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero || peerIndex < 0) return false;
            fixed (SsAudioFollowSegmentStatus* s = &status)
            {
                try { return ss_audio_follow_segment_status(handle, peerIndex, s) == 0; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }
    }

    /// <summary>
    /// PCM status is keyed by PCM id rather than by peer, so there is no index check.
    /// </summary>
    public unsafe bool TryReadFollowPcmStatus(uint id, out SsAudioFollowPcmStatus status)
    {
        status = default;
        status.Size = (uint)sizeof(SsAudioFollowPcmStatus);
        status.Version = AbiVersion;
        lock (recordingGate)
        {
            if (handle == IntPtr.Zero) return false;
            fixed (SsAudioFollowPcmStatus* s = &status)
            {
                try { return ss_audio_follow_pcm_status(handle, id, s) == 0; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }
    }

    public unsafe bool TryReadPlcRepairCounts(out SsAudioPlcRepairCounts counts)
    {
        counts = default;
        // Size and Version are stamped only after the handle check, so without a core counts stays
        // all zero.
        if (handle == IntPtr.Zero) return false;
        counts.Size = (uint)sizeof(SsAudioPlcRepairCounts);
        counts.Version = AbiVersion;
        fixed (SsAudioPlcRepairCounts* c = &counts)
        {
            try { return ss_audio_get_plc_repair_counts(handle, c) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    public unsafe bool TryReadPlcRepairDetails(out SsAudioPlcRepairDetails details)
    {
        details = default;
        // After a missing export has been seen once, each later call returns false at once.
        if (handle == IntPtr.Zero || plcRepairDetailsUnavailable) return false;
        details.Size = (uint)sizeof(SsAudioPlcRepairDetails);
        details.Version = AbiVersion;
        fixed (SsAudioPlcRepairDetails* d = &details)
        {
            try { return ss_audio_get_plc_repair_details(handle, d) == 0; }
            catch (EntryPointNotFoundException)
            {
                // An older core lacks the export; PlcRepairDetailsUnsupported reports it from then on.
                plcRepairDetailsUnavailable = true;
                return false;
            }
        }
    }

    /// <summary>The last captured PLC gap of a route (0 monitor, 1 broadcast): its bins into dest and its info.</summary>
    public unsafe bool TryReadPlcWaveform(int route, SsAudioPlcWaveformPoint[] dest, out SsAudioPlcWaveformInfo info)
    {
        info = default;
        if (handle == IntPtr.Zero) return false;
        info.Size = (uint)sizeof(SsAudioPlcWaveformInfo);
        info.Version = AbiVersion;
        // dest and info are both pinned for the call, and dest.Length is sent as the capacity for
        // waveform bins.
        fixed (SsAudioPlcWaveformPoint* d = dest)
        fixed (SsAudioPlcWaveformInfo* i = &info)
        {
            try { return ss_audio_read_plc_waveform(handle, route, d, dest.Length, i) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
