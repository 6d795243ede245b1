/*
 * Holds the diagnostics of one VST bridge session as plain settable properties with no behaviour.
 * It covers session identity and timing, track and plugin routing flags, frame and packet
 * counters, a snapshot of each ring buffer in the two directions, and an optional native stem
 * snapshot.
 */
using System;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace PribeZa.Mcp
{
    public sealed class VstBridgeSessionDiagnostics
    {
        public string SessionId { get; set; } = "";
        public DateTimeOffset ConnectedAt { get; set; }
        public DateTimeOffset LastSeenAt { get; set; }
        public long LastSeenAgeMs { get; set; }
        public bool IsConnected { get; set; }
        public int Track { get; set; }
        public string TrackName { get; set; } = "";
        public bool IsMixTrack { get; set; }
        public bool IsPrimaryAudioSession { get; set; }
        /// <summary>
        /// These plugin flags are nullable, so an unreported value stays distinct from false.
        /// </summary>
        public bool? PluginSendToApp { get; set; }
        public bool? PluginReturnFromApp { get; set; }
        public bool? PluginDryThrough { get; set; }
        public bool NativeOwned { get; set; }
        public VstNativeStemDiagnostics? NativeStem { get; set; }
        public float InputPeak { get; set; }
        public int LastReadFrames { get; set; }
        public ulong TotalReadFrames { get; set; }
        public ulong TotalSentFrames { get; set; }
        public ulong TotalSentPackets { get; set; }
        public ulong TotalReturnFrames { get; set; }
        /// <summary>
        /// The ring properties have no initializer, so they hold null until they are assigned.
        /// </summary>
        public VstBridgeRingDiagnostics VstToAppRing { get; set; }
        public VstBridgeRingDiagnostics AppToVstRing { get; set; }
    }

    /// <summary>
    /// Read and write positions are 64-bit frame counters. The fill values are stored as given
    /// rather than computed here, and FillMs and FillPercent may be null.
    /// </summary>
    public sealed class VstBridgeRingDiagnostics
    {
        public bool IsOpen { get; set; }
        public uint SampleRate { get; set; }
        public uint Channels { get; set; }
        public uint CapacityFrames { get; set; }
        public ulong WriteFrame { get; set; }
        public ulong ReadFrame { get; set; }
        public uint Xruns { get; set; }
        public ulong FillFrames { get; set; }
        public double? FillMs { get; set; }
        public double? FillPercent { get; set; }
        public bool IsOverfilled { get; set; }
    }

    /// <summary>
    /// Describes one native stem lane and its peer index. Fill levels are counted in frames as int,
    /// while the lifetime counters of frames, blocks, underruns and realignments are long.
    /// </summary>
    public sealed class VstNativeStemDiagnostics
    {
        public int Lane { get; set; }
        public int PeerIndex { get; set; }
        public string Source { get; set; } = "";
        public int TargetFrames { get; set; }
        public int FillFrames { get; set; }
        public int MinFillFrames { get; set; }
        public int MaxFillFrames { get; set; }
        public long FramesWritten { get; set; }
        public long PrimeFrames { get; set; }
        public long DroppedFrames { get; set; }
        public long Underruns { get; set; }
        public long SourceBlocks { get; set; }
        public long SilentBlocks { get; set; }
        public long Realignments { get; set; }
    }
}
