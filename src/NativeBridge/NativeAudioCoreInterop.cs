/*
 * Declares the managed half of a C-style native audio engine interface: sequential structs that
 * mirror native memory layouts, integer constants for status codes, states, flags, slot counts and
 * buffer lengths, and cdecl P/Invoke entry points that all bind to the library named by Dll. Most
 * imports take a raw nint handle from ss_audio_create, or a separate render handle from
 * ss_wasapi_render_create, plus a pointer to a caller-owned struct or buffer that must stay pinned
 * or on the stack for the whole call. Structs that open with Size and Version carry their own byte
 * size and AbiVersion, as SsAudioLaneConfig.Make and SsAudioStripParams.From show.
 * ss_audio_abi_version and ss_audio_abi_sizes report the native side's version and struct sizes
 * for comparison. Two SafeHandle subclasses own the speed/pitch and vocal-cancel objects and free
 * them through their destroy exports. The engine and render handles stay plain integers whose
 * release is left to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PribeZa.NativeBridge;

/// <summary>
/// A static holder for constants, nested layout types and extern declarations, with no state of its
/// own. Because the class is internal, its public nested types and methods can be reached only from
/// this assembly.
/// </summary>
internal static class NativeAudioCoreInterop
{
    /// <summary>
    /// Every DllImport below names this constant, so changing it retargets all entry points at
    /// once. The runtime resolves the library lazily, on the first call to any import, so a missing
    /// or unloadable library shows up as an exception at that first call rather than at startup.
    /// </summary>
    public const string Dll = "SyncueAudioCore.dll";
    /// <summary>
    /// Make and From stamp this value into the Version header of the structs they build. Any change
    /// to a struct layout here has to be matched on the native side together with this number,
    /// because the managed and native copies of each layout must agree byte for byte.
    /// </summary>
    public const uint AbiVersion = 115;
    /// <summary>
    /// Capacity and length constants. The *Len values size fixed byte buffers further down, so
    /// changing one changes the byte layout of every struct that embeds that buffer, not just its
    /// own field.
    /// </summary>
    public const int MaxPeers = 16;
    /// <summary>
    /// Sizes DriverName in the caps and prepare structs, AsioErrorName, each ChannelNames slot, and
    /// the CaptureName and RenderName buffers of SsWasapiDuplexDiagnostics.
    /// </summary>
    public const int NameLen = 64;
    public const int ClsidLen = 40;
    /// <summary>
    /// Sizes SsAudioErrorInfo.Message and the ServerHost and LastServerMessage buffers of
    /// SsRtmpSinkDiagnostics.
    /// </summary>
    public const int MsgLen = 256;
    /// <summary>
    /// Used only by SsWasapiRenderConfig.DeviceId. SsAudioPrepareConfig sizes its device id buffers
    /// with the smaller WasapiDuplexIdLen, so an id that fits one struct may be cut short in the
    /// other.
    /// </summary>
    public const int DeviceIdLen = 512;
    public const int WasapiDuplexIdLen = 256;
    /// <summary>
    /// Together with NameLen this sizes SsAsioDeviceCaps.ChannelNames at 32 × 64 = 2048 bytes.
    /// </summary>
    public const int MaxChannelNames = 32;
    /// <summary>
    /// Each histogram in SsAudioDiagnostics is a fixed array of this many longs, 13 × 8 = 104 bytes
    /// per histogram.
    /// </summary>
    public const int HistogramBins = 13;
    /// <summary>
    /// Sizes the seven per-lane fixed arrays in SsAudioDiagnostics; it equals the count of the lane
    /// index constants LaneBgm, LaneHostMix and LaneBgmSend (0–2).
    /// </summary>
    public const int LaneCount = 3;

    /// <summary>
    /// Status codes: zero is success and every declared failure is negative. The numbering has
    /// gaps, so test failure with a less-than-zero check or match individual named values; do not
    /// treat the codes as a dense range.
    /// </summary>
    public const int SsOk = 0;
    public const int SsErrNullHandle = -1;
    public const int SsErrAbiMismatch = -2;
    public const int SsErrInvalidState = -3;
    public const int SsErrAsioAlreadyActive = -4;
    public const int SsErrDriverNotFound = -5;
    public const int SsErrUnsupportedFormat = -7;
    public const int SsErrCapacity = -10;
    public const int SsErrInvalidChannel = -12;
    public const int SsErrConsumerBusy = -13;
    public const int SsErrOutOfMemory = -14;

    /// <summary>
    /// Four engine lifecycle codes, 0 through 3. ss_audio_get_state returns a plain int, so compare
    /// its result against these names.
    /// </summary>
    public const int StateCreated = 0;
    public const int StatePrepared = 1;
    public const int StateRunning = 2;
    public const int StateFaulted = 3;

    /// <summary>
    /// Output layout for ss_audio_query_caps. It is sequential, so field order and field types must
    /// match the native definition exactly; moving or retyping any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAsioDeviceCaps
    {
        public uint Size;
        public uint Version;
        /// <summary>
        /// A fixed byte buffer, not a string. Decode it with ReadUtf8 or Utf8Z using NameLen as the
        /// limit. When the struct lives in a heap object rather than a local, the buffer can only
        /// be reached inside a fixed statement.
        /// </summary>
        public fixed byte DriverName[NameLen];
        public int DriverVersion;
        public int NumInputChannels;
        public int NumOutputChannels;
        public int MinBufferSize;
        public int MaxBufferSize;
        public int PreferredBufferSize;
        public int BufferGranularity;
        public int ActualBufferSize;
        /// <summary>
        /// Offset check: 8 header bytes, 64 name bytes and eight ints (32 bytes) put this double at
        /// offset 104. That is already a multiple of 8, so no padding is inserted before it.
        /// </summary>
        public double ActualSampleRate;
        public int SampleRateSupported;
        public int InputSampleType;
        public int OutputSampleType;
        public int InputLatency;
        public int OutputLatency;
        public int ResolvedInputChannel;
        public int ResolvedOutputFirst;
        public int ResolvedOutputCount;
        public int ChannelNameCount;
        /// <summary>
        /// Sized as MaxChannelNames slots of NameLen bytes each; slot i would begin at byte i × 64,
        /// so slot 3 starts at 192. ChannelNameCount sits just before the buffer.
        /// </summary>
        public fixed byte ChannelNames[MaxChannelNames * NameLen];
    }

    /// <summary>
    /// Four device kind codes, named after the DeviceKind field of SsAudioPrepareConfig.
    /// </summary>
    public const int DeviceKindAsio = 0;
    public const int DeviceKindWasapiDuplex = 1;
    public const int DeviceKindVstBridge = 2;
    public const int DeviceKindClock = 3;

    /// <summary>
    /// WasapiConvertName turns exactly these three values into display strings; any other value
    /// becomes "unknown".
    /// </summary>
    public const int WasapiConvertNone = 0;
    public const int WasapiConvertOs = 1;
    public const int WasapiConvertNative = 2;

    /// <summary>
    /// Input layout for ss_audio_prepare. Text fields are fixed byte buffers that should be filled
    /// with WriteUtf8, passing each buffer's own length constant as the capacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioPrepareConfig
    {
        public uint Size;
        public uint Version;
        public fixed byte DriverName[NameLen];
        public double SampleRate;
        public int RequestedBufferSize;
        public int MonitorInputChannel;
        public int OutputChannels;
        public int SupportsTimeInfo;
        /// <summary>
        /// Held as a 64-bit integer so the field keeps the same width and offset in both 32-bit and
        /// 64-bit processes; a native-sized handle type here would change the layout with process
        /// bitness.
        /// </summary>
        public ulong MainWindowHandle;
        public int InputChannelOffset;
        public int OutputChannelOffset;
        public int BgmRingMs;
        public int SendChannels;
        public int TxRingMs;
        public int InputChannels;
        /// <summary>
        /// One of the DeviceKind* constants; it sits between the channel counts and the two
        /// WasapiDuplexIdLen id buffers.
        /// </summary>
        public int DeviceKind;
        /// <summary>
        /// Sized with WasapiDuplexIdLen (256), not DeviceIdLen (512), unlike
        /// SsWasapiRenderConfig.DeviceId.
        /// </summary>
        public fixed byte CaptureDeviceId[WasapiDuplexIdLen];
        public fixed byte RenderDeviceId[WasapiDuplexIdLen];
        public int WasapiExclusive;
        public int WasapiBufferMs;
        public int AllowDeviceRateConversion;
        public int PreferredDeviceSampleRate;
        /// <summary>
        /// A struct created with new() leaves this at zero. It must stay the final field so the
        /// native and managed sizes agree.
        /// </summary>
        public int Reserved1;
    }

    /// <summary>
    /// A compact five-field layout of 20 bytes with no padding, passed by pointer to
    /// ss_audio_stage_runtime_config.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioRuntimeConfig
    {
        public uint Size;
        public uint Version;
        public float Gain;
        /// <summary>
        /// Flags are declared int so each one takes four bytes, as a C int does. A C# bool field
        /// would take one byte in this layout and shift every later field.
        /// </summary>
        public int Muted;
        public int MonitorInputChannel;
    }

    /// <summary>
    /// Input to ss_audio_test_signal_start; the matching progress comes back in
    /// SsAudioTestSignalStatus.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTestSignalConfig
    {
        public uint Size;
        public uint Version;
        public int Mode;
        public int PeriodFrames;
        public int TotalPulses;
        public float Amplitude;
        public int Armed;
        public float ArmThreshold;
        public int LagFrames;
    }

    /// <summary>
    /// Offset check: six four-byte fields fill bytes 0–23, so Blocks starts at 24 without padding
    /// and the struct is 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioInputMeter
    {
        public uint Size;
        public uint Version;
        public float PeakL;
        public float PeakR;
        public int Channels;
        public int Reserved;
        public long Blocks;
    }

    /// <summary>
    /// Shared by ss_audio_get_last_error and ss_wasapi_render_get_last_error, so both the engine
    /// handle and the render handle report errors in this one shape.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioErrorInfo
    {
        public uint Size;
        public uint Version;
        public int AsioError;
        public fixed byte AsioErrorName[NameLen];
        public fixed byte Message[MsgLen];
    }

    /// <summary>
    /// Filled by ss_audio_test_signal_status; TotalPulses mirrors the field of the same name in the
    /// start config.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTestSignalStatus
    {
        public uint Size;
        public uint Version;
        public int State;
        public int PulsesEmitted;
        public int TotalPulses;
        public int LatchPeer;
        public int LatchOffsetFrames;
        public float LatchPeak;
        public long Position;
        public uint AppliedSerial;
        public uint Reserved;
    }

    /// <summary>
    /// A single diagnostics snapshot filled by ss_audio_get_diagnostics. It is long and
    /// order-sensitive: adding a field anywhere but where the native side adds it moves every field
    /// after it, including the histogram arrays at the end.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioDiagnostics
    {
        public uint Size;
        public uint Version;
        /// <summary>
        /// Offset check: Size, Version and BufferSamples take bytes 0–11. Under natural alignment
        /// the double SampleRate moves to offset 16, leaving four padding bytes that the native
        /// layout must also have.
        /// </summary>
        public int BufferSamples;
        public double SampleRate;
        public double DeadlineMs;
        public long CallbackCount;
        public long SamplePosition;
        public long BufferSwitchCalls;
        public long BufferSwitchTimeInfoCalls;
        public long OutputReadyCalls;
        public double IntervalLastMs;
        public double IntervalMaxMs;
        public double ProcessingLastMs;
        public double ProcessingMaxMs;
        public long XrunCount;
        public long ProcessingOverDeadline;
        public long FaultCount;
        public long DroppedEvents;
        public long CallbackAllocations;
        public long DriverPositionDeltaMin;
        public long DriverPositionDeltaMax;
        public long DriverPositionSamples;
        public long DriverPositionFirst;
        public long ResetRequestCount;
        public long ResyncRequestCount;
        public long LatenciesChangedCount;
        public long SampleRateChangedCount;
        public long ResetRequestLastQpc;
        /// <summary>
        /// The fields from here to ResetRequestLastQpc's neighbours mix floats and ints; the
        /// four-byte run that starts here ends before the lane arrays, which begin again on longs.
        /// </summary>
        public float InputPeak;
        public int MmcssStatus;
        public int MmcssError;
        public uint CallbackThreadId;
        /// <summary>
        /// This seven-field meter group (peak, gate level, gate open, compressor reduction and
        /// detector, de-esser and limiter reduction) repeats in the same order for the MasterStrip,
        /// MicPreStrip and SendMasterStrip prefixes, and SsAudioPeerStripMeters uses the same order
        /// from Peak onward.
        /// </summary>
        public float StripPeak;
        public float StripGateLevelDb;
        public int StripGateOpen;
        public float StripCompReductionDb;
        public float StripCompDetectorDb;
        public float StripDeEsserReductionDb;
        public float StripLimiterReductionDb;
        public float MasterStripPeak;
        public float MasterStripGateLevelDb;
        public int MasterStripGateOpen;
        public float MasterStripCompReductionDb;
        public float MasterStripCompDetectorDb;
        public float MasterStripDeEsserReductionDb;
        public float MasterStripLimiterReductionDb;
        /// <summary>
        /// A single int bit mask placed between the master group and the mic-pre group.
        /// </summary>
        public int StripActiveMask;
        public float MicPreStripPeak;
        public float MicPreStripGateLevelDb;
        public int MicPreStripGateOpen;
        public float MicPreStripCompReductionDb;
        public float MicPreStripCompDetectorDb;
        public float MicPreStripDeEsserReductionDb;
        public float MicPreStripLimiterReductionDb;
        public float SendMasterStripPeak;
        public float SendMasterStripGateLevelDb;
        public int SendMasterStripGateOpen;
        public float SendMasterStripCompReductionDb;
        public float SendMasterStripCompDetectorDb;
        public float SendMasterStripDeEsserReductionDb;
        public float SendMasterStripLimiterReductionDb;
        /// <summary>
        /// Each per-lane array holds LaneCount entries, so these seven arrays match the three lane
        /// constants LaneBgm, LaneHostMix and LaneBgmSend. Reaching an element needs unsafe code or
        /// a fixed statement, depending on where the struct is stored.
        /// </summary>
        public fixed long LaneUnderruns[NativeAudioCoreInterop.LaneCount];
        public fixed long LaneFramesConsumed[NativeAudioCoreInterop.LaneCount];
        public fixed long LaneDiscardsProcessed[NativeAudioCoreInterop.LaneCount];
        public fixed int LaneRingFillFrames[NativeAudioCoreInterop.LaneCount];
        public fixed int LaneRingCapacityFrames[NativeAudioCoreInterop.LaneCount];
        public fixed float LanePeak[NativeAudioCoreInterop.LaneCount];
        public fixed long LaneWriteWhileDisabled[NativeAudioCoreInterop.LaneCount];
        /// <summary>
        /// Voice changer counters. The per-block figures in much more detail come from
        /// ss_audio_get_voice_changer_diagnostics.
        /// </summary>
        public int VcAvailable;
        public int VcAbiVersion;
        public int VcLatencySamples;
        public int VcLastActivity;
        public long VcFailures;
        public long CaptureOverruns;
        public long CaptureFramesWritten;
        public int CaptureFillFrames;
        public float PeerMixPeak;
        public int PeerBlockMaxUs;
        public int LocalAlignDelayTarget;
        public int LocalAlignDelayCurrent;
        public int BgmAlignDelayTarget;
        public int BgmAlignDelayCurrent;
        public int PlcAnalyzeMaxPerBlock;
        public long PlcAnalyzeOverBudgetBlocks;
        public float OutputPeak;
        public float MasterLimiterReductionDb;
        public long MasterClampedSamples;
        public long StripSlotBackoffs;
        public long StripTornReads;
        public long StripParamsApplied;
        /// <summary>
        /// Transmit ring counters. TxCanonicalFrames lines up by name with
        /// ss_audio_tx_set_canonical_frames and ss_audio_tx_canonical_frames.
        /// </summary>
        public long TxOverruns;
        public long TxFramesWritten;
        public long TxDroppedFrames;
        public int TxRingFillFrames;
        public int TxRingCapacityFrames;
        public int TxOldestAgeMs;
        public int TxCanonicalFrames;
        public long TxBlocksWritten;
        public float ReverbPeak;
        public int ReverbRunning;
        /// <summary>
        /// This group mirrors the playback flags and gains of SsAudioBgmProgramConfig, next to the
        /// ring counters for the same program stream.
        /// </summary>
        public long BgmProgramUnderruns;
        public long BgmProgramFramesWritten;
        public long BgmProgramFramesConsumed;
        public long BgmProgramWriteRejectedFrames;
        public long BgmProgramDiscardsProcessed;
        public int BgmProgramRingFillFrames;
        public int BgmProgramRingCapacityFrames;
        public int BgmProgramPlaying;
        public int BgmProgramMonitorEnabled;
        public int BgmProgramSendEnabled;
        public int BgmProgramGeneration;
        public float BgmProgramMonitorGain;
        public float BgmProgramSendGain;
        /// <summary>
        /// The two histograms are the last fields, 104 bytes each, so they are the first to shift
        /// if any field above changes size.
        /// </summary>
        public fixed long IntervalBins[HistogramBins];
        public fixed long ProcessingBins[HistogramBins];
    }

    /// <summary>
    /// Filled by ss_audio_get_device_rate. Declaring several fields on one line does not change the
    /// layout; they are still laid out left to right in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioDeviceRateInfo
    {
        public uint Size, Version;
        public int DeviceSampleRate, CoreSampleRate;
        public int DeviceBufferFrames, CoreBlockFrames;
        /// <summary>
        /// Offset check: four lines of paired four-byte fields end at byte 32, so LatencyCoreFrames
        /// lands on an 8-byte boundary. The struct totals 80 bytes with no internal padding.
        /// </summary>
        public int Convert; public int PrimeFrames;
        public double LatencyCoreFrames;
        public long Underruns, UnderrunFrames, DeviceCallbacks, CoreBlocks;
        public int MinOutputFill; public int Reserved0;
    }

    /// <summary>
    /// A four-field, 16-byte layout passed by pointer to ss_audio_stage_lane_config.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioLaneConfig
    {
        public uint Size;
        public uint Version;
        public float Volume;
        public int Enabled;

        /// <summary>
        /// Builds a ready-to-pass header. Unsafe.SizeOf yields 16 here, Version takes AbiVersion,
        /// and the bool becomes 1 or 0. For example, Make(0.5f, true) gives Size 16, Version 115,
        /// Volume 0.5 and Enabled 1.
        /// </summary>
        public static SsAudioLaneConfig Make(float volume, bool enabled) => new()
        {
            Size = (uint)System.Runtime.CompilerServices.Unsafe.SizeOf<SsAudioLaneConfig>(),
            Version = AbiVersion, Volume = volume, Enabled = enabled ? 1 : 0
        };
    }

    /// <summary>
    /// Made only of four-byte int and float fields: 53 of them, 212 bytes with no padding. It is
    /// passed directly to the strip staging calls and embedded by value in the broadcast stream and
    /// master configs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioStripParams
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public float Pan;
        public float HpfHz;
        public float LowGainDb, LowFreqHz;
        public float Mid1GainDb, Mid1FreqHz, Mid1Q;
        public float Mid2GainDb, Mid2FreqHz, Mid2Q;
        public float HighGainDb, HighFreqHz;
        public int GateEnabled;
        public float GateThresholdDb;
        public float GateRangeDb;
        public float GateAttackMs;
        public float GateHoldMs;
        public float GateReleaseMs;
        public float GateHysteresisDb;
        public int CompEnabled;
        public float CompThresholdDb;
        public float CompRatio;
        public float CompAttackMs;
        public float CompReleaseMs;
        public float CompKneeDb;
        public float CompMakeupDb;
        public int DeEsserEnabled;
        public float DeEsserFreqHz;
        public float DeEsserThresholdDb;
        public float DeEsserRatio;
        public float DeEsserAttackMs;
        public float DeEsserReleaseMs;
        public float DeEsserRangeDb;
        public int DeEsserListen;
        public int LimiterEnabled;
        public float LimiterCeilingDb;
        public float LimiterAttackMs;
        public float LimiterReleaseMs;
        public int EnhancerEnabled;
        public float EnhancerFreqHz;
        public float EnhancerAmount;
        public float EnhancerCharacter;
        public int EnhancerListen;
        public int DelayEnabled;
        public float DelayTimeMs;
        public float DelayFeedback;
        public float DelayMix;
        public float DelayLowCutHz;
        public float DelayHighCutHz;
        public int DelayPingPong;

        /// <summary>
        /// Copies a managed ChannelStripParams field by field and turns every bool into 1 or 0. A
        /// field added to this struct and not to this initializer is sent as zero, so both have to
        /// change together.
        /// </summary>
        public static SsAudioStripParams From(ChannelStripParams p) => new()
        {
            Size = (uint)System.Runtime.CompilerServices.Unsafe.SizeOf<SsAudioStripParams>(),
            Version = AbiVersion,
            Enabled = p.Enabled ? 1 : 0, Pan = p.Pan, HpfHz = p.HpfHz,
            LowGainDb = p.LowGainDb, LowFreqHz = p.LowFreqHz,
            Mid1GainDb = p.Mid1GainDb, Mid1FreqHz = p.Mid1FreqHz, Mid1Q = p.Mid1Q,
            Mid2GainDb = p.Mid2GainDb, Mid2FreqHz = p.Mid2FreqHz, Mid2Q = p.Mid2Q,
            HighGainDb = p.HighGainDb, HighFreqHz = p.HighFreqHz,
            GateEnabled = p.GateEnabled ? 1 : 0, GateThresholdDb = p.GateThresholdDb, GateRangeDb = p.GateRangeDb,
            GateAttackMs = p.GateAttackMs, GateHoldMs = p.GateHoldMs, GateReleaseMs = p.GateReleaseMs, GateHysteresisDb = p.GateHysteresisDb,
            CompEnabled = p.CompEnabled ? 1 : 0, CompThresholdDb = p.CompThresholdDb, CompRatio = p.CompRatio,
            CompAttackMs = p.CompAttackMs, CompReleaseMs = p.CompReleaseMs, CompKneeDb = p.CompKneeDb, CompMakeupDb = p.CompMakeupDb,
            DeEsserEnabled = p.DeEsserEnabled ? 1 : 0, DeEsserFreqHz = p.DeEsserFreqHz, DeEsserThresholdDb = p.DeEsserThresholdDb,
            DeEsserRatio = p.DeEsserRatio, DeEsserAttackMs = p.DeEsserAttackMs, DeEsserReleaseMs = p.DeEsserReleaseMs,
            DeEsserRangeDb = p.DeEsserRangeDb, DeEsserListen = p.DeEsserListen ? 1 : 0,
            LimiterEnabled = p.LimiterEnabled ? 1 : 0, LimiterCeilingDb = p.LimiterCeilingDb,
            LimiterAttackMs = p.LimiterAttackMs, LimiterReleaseMs = p.LimiterReleaseMs,
            EnhancerEnabled = p.EnhancerEnabled ? 1 : 0, EnhancerFreqHz = p.EnhancerFreqHz, EnhancerAmount = p.EnhancerAmount,
            EnhancerCharacter = p.EnhancerCharacter, EnhancerListen = p.EnhancerListen ? 1 : 0,
            DelayEnabled = p.DelayEnabled ? 1 : 0, DelayTimeMs = p.DelayTimeMs, DelayFeedback = p.DelayFeedback,
            DelayMix = p.DelayMix, DelayLowCutHz = p.DelayLowCutHz,
            DelayHighCutHz = p.DelayHighCutHz, DelayPingPong = p.DelayPingPong ? 1 : 0
        };
    }

    /// <summary>
    /// Same fields and order as SsAudioPeerReverb, and the Reverb* fields of
    /// SsWasapiBroadcastStreamConfig repeat them inline. The types are still distinct, so a value
    /// cannot be passed where the other struct is expected without copying it field by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioReverbBus
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public float Send;
        public float ReturnGain;
        public float DecaySeconds;
        public float Damping;
        public float Bandwidth;
        public float PreDelayMs;
    }

    /// <summary>
    /// Staged per source by ss_wasapi_render_stage_broadcast_self, _peer and _follow. It embeds two
    /// full SsAudioStripParams by value, each paired with a Has* int that comes before them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsWasapiBroadcastStreamConfig
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public float Gain;
        public int DelayFrames;
        public int HasPreStrip;
        public int HasStrip;
        /// <summary>
        /// An embedded struct, not a pointer; its 212 bytes sit inline, so the Reverb* fields after
        /// Strip start 424 bytes after this field.
        /// </summary>
        public SsAudioStripParams PreStrip;
        public SsAudioStripParams Strip;
        public int ReverbEnabled;
        public float ReverbSend;
        public float ReverbReturnGain;
        public float ReverbDecaySeconds;
        public float ReverbDamping;
        public float ReverbBandwidth;
        public float ReverbPreDelayMs;
        public int HasFollowGain;
        public float FollowGain;
    }

    /// <summary>
    /// Passed to ss_wasapi_render_stage_broadcast_master. It carries one embedded strip together
    /// with output gain, mute and two frame delays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsWasapiBroadcastMasterConfig
    {
        public uint Size;
        public uint Version;
        public int HasStrip;
        public SsAudioStripParams Strip;
        public int BgmDelayFrames;
        public float OutputGain;
        public int OutputMuted;
        public int AppDelayFrames;
    }

    /// <summary>
    /// Used by both ss_audio_bgm_click_stage and, per peer, ss_audio_follow_click_stage. Offset
    /// check: the doubles fall at 16 and 24, SpeedSegStart takes 48–63, so the Speed array starts
    /// aligned at 64 and the struct totals 112 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioBgmClickConfig
    {
        public uint Size, Version;
        public int Enabled, BeatsPerBar;
        public double StartFrame;
        public double FramesPerBeat;
        public float Gain;
        public int ToSend, ToBroadcast;
        public int SpeedCount;
        /// <summary>
        /// Two parallel fixed arrays of four entries each; SpeedCount, just before them, is the
        /// count of entries in use.
        /// </summary>
        public fixed uint SpeedSegStart[4];
        public fixed double Speed[4];
        public double FallbackSpeed;
        public fixed int Reserved[2];
    }

    /// <summary>
    /// Filled by ss_audio_bgm_click_status. Its counters are all longs except the two ints near the
    /// end.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBgmClickStatus
    {
        public uint Size, Version;
        public long Clicks, Blocks, UnknownFrames, SpeedMissFrames, ClipMissBeats;
        public long LastBeatIndex;
        public double LastBeatSongFrame;
        public long LastBeatQpc;
        public int LastBeatInBar, Enabled;
        public long MonitorBlocks, SendBlocks, BroadcastBlocks;
    }

    /// <summary>
    /// The per-peer counterpart filled by ss_audio_follow_click_status.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowClickStatus
    {
        public uint Size, Version;
        public int Enabled, Reserved;
        public long MonitorClicks, BroadcastClicks, LastBeatIndex;
    }

    /// <summary>
    /// Staged with ss_audio_bgm_program_stage and also handed to ss_audio_bgm_compose_probe, which
    /// needs no engine handle. The Vc* fields carry the same five gains that
    /// ss_bgm_vocal_cancel_apply takes as separate arguments.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBgmProgramConfig
    {
        public uint Size;
        public uint Version;
        public float MonitorGain;
        public float SendGain;
        public int Playing;
        public int MonitorEnabled;
        public int SendEnabled;
        public int Generation;
        public float GuideGain;
        public float VcAmount;
        public float VcFundamental;
        public float VcCore;
        public float VcPresence;
        public float VcSide;
        /// <summary>
        /// BgmProgramVcRev is the only revision constant declared for this field.
        /// </summary>
        public uint VcRev;
        public uint VcFlags;
        public int BroadcastEnabled;
    }

    /// <summary>
    /// Band counts that size the fixed float arrays of the two spectrum structs below.
    /// </summary>
    public const int NoiseSpectrumBands = 64;
    public const int MicEqSpectrumBands = 96;

    /// <summary>
    /// Four parallel arrays of 64 floats, 256 bytes each, read by
    /// ss_audio_read_noise_suppressor_spectrum. Bands and Valid come before them in the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioNoiseSuppressorSpectrum
    {
        public uint Size, Version;
        public int Bands, Valid;
        public uint Sequence;
        public int Reserved;
        public fixed float CenterHz[NoiseSpectrumBands];
        public fixed float InputDb[NoiseSpectrumBands];
        public fixed float OutputDb[NoiseSpectrumBands];
        public fixed float NoiseDb[NoiseSpectrumBands];
    }

    /// <summary>
    /// Filled by ss_audio_get_noise_suppressor_status. The *Ns fields are longs and follow the two
    /// ints SampleRate and Channels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioNoiseSuppressorStatus
    {
        public uint Size, Version;
        public int Prepared, Enabled, Processing, Learning, VoiceActive;
        public float ReductionDb, AppliedReductionDb, NoiseFloorDb;
        public int SampleRate, Channels;
        public long ProcessedBlocks, MaxProcessNs, LastProcessNs, LastBudgetNs;
        public uint RelearnCount;
        public int Reserved;
    }

    /// <summary>
    /// Three parallel arrays of 96 floats, 384 bytes each, for ss_audio_read_mic_eq_spectrum.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioMicEqSpectrum
    {
        public uint Size, Version;
        public int Bands, Valid;
        public uint Sequence;
        public int SampleRate;
        public fixed float CenterHz[MicEqSpectrumBands];
        public fixed float PreDb[MicEqSpectrumBands];
        public fixed float PostDb[MicEqSpectrumBands];
    }

    /// <summary>
    /// Offset check: four four-byte fields fill 0–15, so the run of longs starts aligned at 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioVoiceChangerDiagnostics
    {
        public uint Size, Version;
        public int Available, SampleRate;
        public long ProcessedBlocks, SilencedBlocks, FailedBlocks, OverBudgetBlocks;
        public long MaxProcessNs, LastProcessNs, LastBudgetNs;
        public long GateVoiceSamples, GateSilencedSamples, GateSilencedEvents;
        public uint ResetCount;
        public int LatencySamples;
        public int PitchAvailable, ReservedPitch;
        public long PitchObservedBlocks, PitchBelowRangeBlocks;
    }

    public const int VoiceChangerScopeBands = 64;

    /// <summary>
    /// Three parallel 64-band float arrays plus scalar levels, read by
    /// ss_audio_read_voice_changer_scope.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioVoiceChangerScope
    {
        public uint Size, Version;
        public int Bands, Valid;
        public uint Sequence;
        public int Activity; public float PitchHz;
        public int LatencyFrames, SampleRate;
        public float InputRmsDb, OutputRmsDb;
        public int Reserved;
        public fixed float CenterHz[VoiceChangerScopeBands];
        public fixed float InputDb[VoiceChangerScopeBands];
        public fixed float OutputDb[VoiceChangerScopeBands];
    }

    /// <summary>
    /// The pitch track buffer is 512 slots × 16 bytes = 8192 bytes.
    /// </summary>
    public const int VoiceChangerTrackSlots = 512;
    public const int VoiceChangerPitchSlotBytes = 16;

    /// <summary>
    /// The slot data stays raw bytes, VoiceChangerPitchSlotBytes per slot, so slot i begins at byte
    /// i × 16; the struct declares no per-slot layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioVoiceChangerPitchTrack
    {
        public uint Size, Version;
        public int Slots, SlotFrames, SampleRate, StateAvailable;
        public long EndFrame;
        public uint Epoch;
        public int Reserved;
        public fixed byte SlotBytes[VoiceChangerTrackSlots * VoiceChangerPitchSlotBytes];
    }

    /// <summary>
    /// A header only: ss_audio_read_voice_changer_clip fills it and writes the samples into
    /// separate pre and post float buffers bounded by capacityFrames.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioVoiceChangerClip
    {
        public uint Size, Version;
        public int Frames, SampleRate;
        public int LatencyFrames;
        public uint Epoch;
        public long EndFrame;
    }

    /// <summary>
    /// PLC event type codes 1 through 6, for SsAudioPlcEvent.Type; zero is not assigned.
    /// </summary>
    public const int PlcEventUnderrun = 1;
    public const int PlcEventGap = 2;
    public const int PlcEventRecovery = 3;
    public const int PlcEventRebuffer = 4;
    public const int PlcEventDrain = 5;
    public const int PlcEventDeferred = 6;

    /// <summary>
    /// No Size/Version header, because it is an array element read by ss_audio_read_plc_events. Two
    /// 8-byte fields and four ints make a 32-byte stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcEvent
    {
        public ulong Seq;
        public long TimeUs;
        public int Peer, Type, Frames, Junction;
    }

    /// <summary>
    /// Filled by ss_audio_read_plc_snapshot alongside the float samples it writes into the caller's
    /// buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcSnapshotInfo
    {
        public uint Size, Version;
        public int Peer, Type, Found, Frames, Junction, Missing;
        public ulong Seq;
        public long TimeUs;
    }

    /// <summary>
    /// Mic is the only insertion point declared. The two fail-policy codes go to
    /// ss_audio_plugin_set_enabled's failPolicy.
    /// </summary>
    public const int PluginPointMic = 0;
    public const int PluginMaxSlots = 8;
    public const int PluginFailBypass = 0;
    public const int PluginFailSilence = 1;

    /// <summary>
    /// Holds raw pointers, so its size depends on process bitness: each byte* is 8 bytes in a
    /// 64-bit process and 4 in a 32-bit one. Every pointed-to buffer must stay valid and pinned for
    /// the whole ss_audio_plugin_set_chain call that receives an array of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsPluginSlotDesc
    {
        public uint Size, Version;
        public byte* ModulePath;
        public byte* ClassId;
        public int Bypass;
        public int StateBytes;
        public byte* State;
    }

    /// <summary>
    /// Sizes the LastError, Name and Error text buffers of the plugin status structs, 256 bytes
    /// each.
    /// </summary>
    public const int PluginText = 256;

    /// <summary>
    /// Filled by ss_audio_plugin_get_status. LastError is a fixed UTF-8 buffer to decode with Utf8Z
    /// or ReadUtf8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsPluginInsertStatus
    {
        public uint Size, Version;
        public int Enabled, FailPolicy, HostRunning, ChainReady, GaveUp,
            SlotCount, LatencySamples;
        public uint Restarts, LastExitCode, EditorOpenMask, StateDirty,
            MxcsrRestored, FailedBlocks;
        public int Stalled;
        public long ProcessedBlocks, Timeouts, Stalls, NotReadyBlocks, MaxWaitNs, LastWaitNs;
        public long HostLastProcessNs, HostMaxProcessNs;
        public fixed byte LastError[PluginText];
    }

    /// <summary>
    /// Per-slot detail from ss_audio_plugin_get_slot. Name and Error are fixed 256-byte text
    /// buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsPluginSlotInfo
    {
        public uint Size, Version;
        public int Loaded, Bypass, LatencySamples, HasEditor, EditorOpen, Reserved;
        public fixed byte Name[PluginText];
        public fixed byte Error[PluginText];
    }

    /// <summary>
    /// Two source codes for ss_audio_set_recording_self_source; ss_audio_recording_self_source
    /// returns an int in the same space.
    /// </summary>
    public const int RecordingSelfMonitor = 0;
    public const int RecordingSelfPreFader = 1;

    /// <summary>
    /// The header that ss_audio_read_plc_waveform fills next to the array of
    /// SsAudioPlcWaveformPoint it writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcWaveformInfo
    {
        public uint Size;
        public uint Version;
        public ulong Seq;
        public long TimeUs;
        public int Peer, Route, SampleRate;
        public int Count;
        public long StartFrame, EndFrame;
        public long RepairStartFrame, RepairEndFrame;
        public int BinFrames;
        public int Reserved;
    }

    /// <summary>
    /// A headerless 20-byte array element: four floats and a uint, with 4-byte alignment and no
    /// padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcWaveformPoint
    {
        public float MinLeft, MaxLeft, MinRight, MaxRight;
        public uint Flags;
    }

    /// <summary>
    /// Six long counters, a monitor and a broadcast set, filled by ss_audio_get_plc_repair_counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcRepairCounts
    {
        public uint Size, Version;
        public long MonitorLate, MonitorLoss, MonitorDrop;
        public long BroadcastLate, BroadcastLoss, BroadcastDrop;
    }

    /// <summary>
    /// Headerless because it is embedded twice, as Monitor and Broadcast, inside
    /// SsAudioPlcRepairDetails. Every field is a long, so its size is 8 bytes times the field
    /// count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcRepairRouteDetails
    {
        public long Started, Completed, Filled, Insufficient, Excluded, Interrupted;
        public long ActiveEpisodes, ActiveMissingFrames;
        public long LateEpisodes, KnownGapEpisodes;
        public long MissingFrames, PredictedFrames, BridgeFrames, SilentFrames;
        public long UnfilledFrames, NoHistoryFrames, BudgetFrames;
        public long DecayFrames, PredictorFailureFrames, OffFrames, SuppressedFrames;
        public long DeferredEpisodes;
        public long RecoveryEvents, RecoveryFrames, SpliceEvents, DirectJoinEvents;
        public long MaxGapFrames, MaxCompletedGapFrames;
        public long AnalysisPasses, MaxAnalysisUs;
        public long ActiveUnfilledFrames, ActiveExcludedFrames;
        public long AppliedLate, AppliedKnown, AppliedDrop, InterruptedMissingFrames;
        public long RecoveryFailures;
    }

    /// <summary>
    /// Offset check: the two uints are followed by ulongs at 8 and 16, and after two more uints the
    /// embedded route details start at 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPlcRepairDetails
    {
        public uint Size, Version;
        public ulong Generation, ConnectionEpoch;
        public uint SampleRate, ActivePeers;
        public SsAudioPlcRepairRouteDetails Monitor, Broadcast;
    }

    /// <summary>
    /// Has a Size/Version header even though it is an array element. ss_audio_get_peer_diagnostics
    /// and ss_audio_get_broadcast_peer_diagnostics both take an array of these with a uint capacity
    /// and return a uint, not a status int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerDiagnostics
    {
        public uint Size;
        public uint Version;
        public int Index;
        public int Enabled;
        public int Channels;
        public int RingCapacityFrames;
        public int RingFillFrames;
        public int TargetQueueFrames;
        public long DiscardsProcessed;
        public long SeqReorder;
        public long SeqSkip;
        public long FecRecovered;
        public long FramesPushed;
        public long FramesConsumed;
        public long PushDroppedFrames;
        public long UnderrunBlocks;
        public long UnderrunFrames;
        public long MaxStarveFrames;
        public long PlcFrames;
        public long PlcGaps;
        public int PlcAnalyzeMaxUs;
        public long PlcDeferred;
        public long RouteChanges;
        public int KeepFrames;
        public int EffectiveTargetFrames;
        public long AutoGrowCount;
        public long AutoShrinkCount;
        public long AutoAtCeilingBlocks;
        public int AutoHeadroomFrames;
        public float AutoUnderrunPerSec;
        public int AutoGuardFrames;
        public long LastPushTsEndUs;
        public long LastPushRecvAgeUs;
        public int PacketFrames;
        public int AlignDelayFrames;
        public long DriftSlipsDrop;
        public long DriftSlipsInsert;
        public float FillErrAvg;
        public long DrainedFrames;
        public long Rebuffers;
        public int Primed;
        public int MaxFillFrames;
        public float Peak;
        public long PacketsReceived;
        public long UnderrunEvents;
        public float MeterRawL;
        public float MeterRawR;
        public int BroadcastDriftRatePpm;
        public int AlignDelayConfiguredFrames;
        public long AheadHeld;
        public long AheadReplayed;
        public long BurstHoldEnters;
        public long BurstHoldFrames;
        public long BurstHoldHeldFrameSum;
        public long BurstHoldReleasedFrames;
        public long BurstHoldCapDrops;
        public int BurstHoldMaxHeldFrames;
        public int BurstHoldActive;
        public long SenderPauses;
        public long BroadcastSenderPauses;
    }

    /// <summary>
    /// Engine-wide burst-hold totals. The per-peer BurstHold* fields of SsAudioPeerDiagnostics use
    /// the same names without the prefix.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBurstHoldTotals
    {
        public uint Size;
        public uint Version;
        public ulong Generation;
        public uint SampleRate;
        public int ActiveHolds;
        public long PlayedFrames;
        public long Enters;
        public long Frames;
        public long HeldFrameSum;
        public long ReleasedFrames;
        public long CapDrops;
        public int MaxHeldFrames;
        public int Reserved;
    }

    /// <summary>
    /// Filled per peer index by ss_audio_get_peer_probe_source. Found comes right after Index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerProbeSource
    {
        public uint Size;
        public uint Version;
        public int Index;
        public int Found;
        public int Primed;
        public int AlignDelayFrames;
        public long TimestampUs;
        public long DwellUs;
        public long RawTimestampUs;
        public long RawDwellUs;
        public long ReadPosition;
        public long WritePosition;
        public int PlcHoldFrames;
        public int UnrepairedFrames;
    }

    /// <summary>
    /// Filled per peer index by ss_audio_get_peer_bgm_stamp. The Latest* fields repeat the stamp
    /// fields for a second reading.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerBgmStamp
    {
        public uint Size;
        public uint Version;
        public int Index;
        public int Found;
        public int Source;   // 0 none, 1 live, 2 recovered
        public int InRun;
        public uint Pflags;
        public int RunCount;
        public uint Rflags;
        public uint Rev;
        public uint SongTag;
        public uint SegStart;
        public long OffsetFrames;
        public long SongFrame;
        public float Gain;
        public int Reserved0;
        public long ReadPosition, WritePosition;
        public int LatestFound, LatestSource;
        public uint LatestPflags;
        public int LatestRunCount;
        public uint LatestRev, LatestSongTag, LatestSegStart, LatestOffset;
        /// <summary>
        /// Five long counters declared on one line; the line wrap does not affect layout.
        /// </summary>
        public long StampsReceived, StampsMalformed, StampsDerived,
            StampsUnderivable, PacketsWithoutStamp;
    }

    /// <summary>
    /// Ten four-byte fields after the header, all int or float, passed to ss_audio_peer_configure
    /// for one peer index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerConfig
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public int Channels;
        public float Gain;
        public int TargetQueueFrames;
        public int AlignDelayFrames;
        public int AutoTune;
        public float AllowedUnderrunPerSec;
        public int AutoUseGuard;
        public int DrainMode;
        public int PlcEnabled;
    }

    /// <summary>
    /// Applied per peer index through ss_audio_stage_peer_reverb.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerReverb
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public float Send;
        public float ReturnGain;
        public float DecaySeconds;
        public float Damping;
        public float Bandwidth;
        public float PreDelayMs;
    }

    /// <summary>
    /// Filled per peer by ss_audio_get_peer_strip_meters, in the same meter order as the strip
    /// groups in SsAudioDiagnostics.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerStripMeters
    {
        public uint Size;
        public uint Version;
        public int Index;
        public int Active;
        public float Peak;
        public float GateLevelDb;
        public int GateOpen;
        public float CompReductionDb;
        public float CompDetectorDb;
        public float DeEsserReductionDb;
        public float LimiterReductionDb;
        public int Reserved0;
    }

    /// <summary>
    /// A bit for the Flags field of both transmit block info structs.
    /// </summary>
    public const uint TxFlagDiscontinuity = 0x1;

    /// <summary>
    /// Headerless and passed singly, possibly null, to ss_audio_tx_read. Under natural alignment
    /// four padding bytes follow Flags, so CaptureQpcTicks sits at offset 24 and the struct is 32
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxBlockInfo
    {
        public long SamplePosition;
        public int CaptureBlockSamples;
        public int Frames;
        public uint Flags;
        public long CaptureQpcTicks;
    }

    /// <summary>
    /// Named next to the 48-byte Stamp buffer of SsAudioTxBlockInfo2. StampLength, in that struct
    /// and in the stamped encode probe, gives a byte length.
    /// </summary>
    public const int BgmStampMaxBytes = 42;

    /// <summary>
    /// An array of these goes to ss_audio_tx_read_blocks with infoCapacity, and the count written
    /// comes back through outCount. Offset check: SamplePosition at 8, four ints to 32,
    /// CaptureQpcTicks at 32, Stamp at 40, 88 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioTxBlockInfo2
    {
        public uint Size, Version;
        public long SamplePosition;
        public int CaptureBlockSamples;
        public int Frames;
        public uint Flags;
        public int StampLength;
        public long CaptureQpcTicks;
        public fixed byte Stamp[48];
    }

    /// <summary>
    /// Three parallel code sets for transmit: consumer owner (0–2), route family (0–2, matching the
    /// V4/V6 fields of SsAudioTxRoute) and route limits and flags.
    /// </summary>
    public const int TxConsumerNone = 0;
    public const int TxConsumerManaged = 1;
    public const int TxConsumerNativeUdp = 2;
    public const int TxRouteNone = 0;
    public const int TxRouteV4 = 1;
    public const int TxRouteV6 = 2;
    public const int MaxTxRoutes = 32;
    /// <summary>
    /// The two route flags are distinct bits (0x1 and 0x2), so they can be OR-ed into
    /// SsAudioTxRoute.Flags.
    /// </summary>
    public const uint TxRouteFlagVoiceOnly = 0x1;
    /// <summary>
    /// Bounds named for the VoiceOnlyTtlMs field of SsAudioTxRoute; 5000 ms is five seconds.
    /// </summary>
    public const int TxVoiceOnlyTtlMaxMs = 5000;
    public const int TxVoiceOnlyWarmupMs = 50;
    public const uint TxRouteFlagReadyGate = 0x2;
    public const byte TxReadyAnyStart = 0x1;
    public const int MaxTxReadyBuilds = 6;

    /// <summary>
    /// A headerless 12-byte record: two uints, two bytes and a ushort, with no padding. It is
    /// embedded six times in SsAudioTxRoute.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxReadyBuild
    {
        public uint SegStart;
        public uint BaseFrame;
        public byte Rev;
        public byte Flags;
        public ushort Reserved;
    }

    /// <summary>
    /// An array of these goes to ss_audio_tx_udp_set_routes with a count no larger than MaxTxRoutes
    /// and a ulong generation. The address fields hold IPv4 as one uint and IPv6 as two ulong
    /// halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxRoute
    {
        public uint Size;
        public uint Version;
        public ulong RouteKey;
        public int ActiveRoute;
        public int HasV4;
        public uint V4;
        public int V4Port;
        public int HasV6;
        /// <summary>
        /// Offset check: HasV6 ends at byte 36, so four padding bytes come before this ulong at 40.
        /// The full struct is 152 bytes.
        /// </summary>
        public ulong V6Hi;
        public ulong V6Lo;
        public int V6Port;
        public uint Flags;
        public int VoiceOnlyTtlMs;
        public uint VoiceOnlySongTag;
        public int ReadyCount;
        /// <summary>
        /// Fixed-size buffers in C# may only hold primitive element types, so the six ready slots
        /// are spelled out as separate fields. MaxTxReadyBuilds matches their count, and GetReady
        /// and SetReady index them.
        /// </summary>
        public SsAudioTxReadyBuild Ready0;
        public SsAudioTxReadyBuild Ready1;
        public SsAudioTxReadyBuild Ready2;
        public SsAudioTxReadyBuild Ready3;
        public SsAudioTxReadyBuild Ready4;
        public SsAudioTxReadyBuild Ready5;
        public uint Reserved2;

        /// <summary>
        /// A readonly member, so it can be called on readonly values without a defensive copy. Any
        /// index other than 0–4, including a negative one or 6, returns Ready5, so callers must
        /// keep i within 0 to MaxTxReadyBuilds − 1.
        /// </summary>
        public readonly SsAudioTxReadyBuild GetReady(int i) => i switch
        {
            0 => Ready0,
            1 => Ready1,
            2 => Ready2,
            3 => Ready3,
            4 => Ready4,
            _ => Ready5
        };

        /// <summary>
        /// Mutates this struct in place. Calling it on a copy, such as a value returned from a
        /// property or a readonly field, changes only the copy. Like GetReady, any index other than
        /// 0–4 writes Ready5.
        /// </summary>
        public void SetReady(int i, in SsAudioTxReadyBuild value)
        {
            switch (i)
            {
                case 0: Ready0 = value; break;
                case 1: Ready1 = value; break;
                case 2: Ready2 = value; break;
                case 3: Ready3 = value; break;
                case 4: Ready4 = value; break;
                default: Ready5 = value; break;
            }
        }
    }

    /// <summary>
    /// Input to ss_audio_tx_udp_start. The socket is passed as a 64-bit integer whatever the
    /// process bitness. The two anchors and QpcFrequency pair a performance-counter reading with a
    /// Unix-microsecond reading.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxUdpConfig
    {
        public uint Size;
        public uint Version;
        public ulong SocketHandle;
        public int SocketIsIpv6;
        public int LateThresholdUs;
        public long QpcAnchor;
        public long UnixUsAnchor;
        public long QpcFrequency;
        public uint InitialCounter;
        public uint Reserved;
    }

    /// <summary>
    /// Passed to ss_audio_tx_udp_set_options. Two reserved ints keep the size at 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxUdpOptions
    {
        public uint Size;
        public uint Version;
        public int FecEnabled;
        public int Reserved0;
        public int AllSendPacingUs;
        public int Reserved;
    }

    /// <summary>
    /// Filled by ss_audio_tx_udp_get_stats. It mixes ulong counters with int fields, so the int
    /// pairs are placed in twos to keep the later 8-byte fields aligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxUdpStats
    {
        public uint Size, Version;
        public int Running, ConsumerOwner;
        public ulong RouteGeneration;
        public int RouteCount;
        public int EndpointCount;
        public ulong BlocksRead, FramesRead, PacketsEncoded, DatagramsSent;
        public ulong SendFailures, PrimarySendFailures, CandidateSendFailures;
        public ulong AlternateSendFailures, RouteDeliveryFailures, NoDestinationPackets;
        public ulong ThreadLateCount, FecAttached, AlternateSends;
        public ulong StaleDroppedFrames;
        public long LastStaleDropUnixUs;
        public long MaxWakeGapUs;
        public long LastPacketUnixUs;
        public int LastWsaError;
        public int RingHighWaterFrames;
        public uint Counter;
        public uint Reserved;
        public ulong VoiceOnlyPacketsEncoded, VoiceOnlySends, VoiceOnlyFecAttached;
        public ulong KindSwitchFecOmitted, VoiceOnlyFallbackSends, VoiceOnlyExpiredSends;
        public int VoiceOnlyRoutes;
        public int VoiceOnlyLiveRoutes;
        public ulong VoiceOnlyGateMixSends;
        public int ReadyGateRoutes;
        public int Reserved2;
        public ulong BytesSent;
        public ulong DatagramsSentV6;
        public ulong RecentWindowSerial;
        public long RecentWindowEndQpc;
        public long RecentMaxWakeGapUs;
        public long RecentMaxSendUs;
        public long PrevMaxWakeGapUs;
        public long PrevMaxSendUs;
        public int RecentWindowGaps;
        public int RecentWindowSends;
        public ulong WakeGapsExcluded;
    }

    /// <summary>
    /// Filled by ss_audio_tx_udp_stop. Counter has the same uint type as
    /// SsAudioTxUdpConfig.InitialCounter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxUdpStopInfo
    {
        public uint Size;
        public uint Version;
        public uint Counter;
        public uint Reserved;
    }

    /// <summary>
    /// Sink kind codes 0–3 for the SinkKind field of the render config and diagnostics, plus two
    /// RTMP video mode codes.
    /// </summary>
    public const int RenderSinkWasapi = 0;
    public const int RenderSinkAsio = 1;
    public const int RenderSinkRtmp = 2;
    public const int RenderSinkObs = 3;
    public const int RtmpVideoNone = 0;
    public const int RtmpVideoBlack = 1;

    /// <summary>
    /// Input to ss_wasapi_render_prepare. Almost all of its size is fixed text: a 512-byte device
    /// id, a 512-byte driver name, a 512-byte URL, a 256-byte key and the channel buffer. Fill each
    /// with WriteUtf8 at its own capacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsWasapiRenderConfig
    {
        public uint Size;
        public uint Version;
        public fixed byte DeviceId[DeviceIdLen];
        public int SampleRate;
        public int Channels;
        public int LatencyMs;
        public int RingMs;
        public int StartThresholdMs;
        public int SinkKind;
        public fixed byte AsioDriverName[512];
        public int AsioOutputChannelOffset;
        public fixed byte RtmpUrl[512];
        public fixed byte RtmpStreamKey[256];
        public int RtmpAacBitrate;
        public int RtmpVideoMode;
        public int RtmpFlags;
        public int AsioAllowDeviceRateConversion;
        public int AsioPreferredDeviceSampleRate;
        /// <summary>
        /// ObsChannelLen is declared near the end of the class; C# constants can be used before
        /// their textual declaration.
        /// </summary>
        public fixed byte ObsChannel[ObsChannelLen];
    }

    /// <summary>
    /// Filled by ss_wasapi_render_get_diagnostics on the render handle. It ends in a double, so its
    /// total size rounds up to a multiple of 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsWasapiRenderDiagnostics
    {
        public uint Size;
        public uint Version;
        public int State;
        public int EventDriven;
        public int LastHresult;
        public int EndpointBufferFrames;
        public int RingFillFrames;
        public int RingCapacityFrames;
        public int StartThresholdFrames;
        public int MaxWakeGapUs;
        public long FramesWritten;
        public long RingOverrunFrames;
        public long FramesRendered;
        public long SilenceFrames;
        public long UnderrunEvents;
        public long UnderrunFrames;
        public long RenderWakeCount;
        public int NativeMixActive;
        public int SourceRingFillFrames;
        public int SourceRingCapacityFrames;
        public int EnabledPeerCount;
        public int MaxMixerGapUs;
        public long SourceTapFrames;
        public long SourceOverrunFrames;
        public long MixedFrames;
        public long SourceUnderrunEvents;
        public long ServoDropFrames;
        public long ServoInsertFrames;
        public long MixerWakeCount;
        public int SinkKind;
        public int AsioBufferFrames;
        public int AsioOutputSampleType;
        public int ResetRequested;
        public int AsioFirstChannel;
        public int AsioOutputLatencyFrames;
        public int AsioSupportsOutputReady;
        public int AsioLastResetSelector;
        public int AsioMmcssStatus;
        public int AsioMmcssError;
        public long AsioBlocks;
        public long AsioSilentBlocks;
        public long AsioResetRequests;
        public long AsioBufferSizeChanges;
        public long AsioResyncRequests;
        public long AsioSampleRateChanges;
        public long AsioCallbackFaults;
        public long AsioCallbackAllocations;
        public float AsioOutputPeak;
        public float AsioOutputPeakMax;
        public long PrimingDropFrames;
        public long AbsorbedEvents;
        public long AbsorbedFrames;
        public int EndpointFloorFrames;
        public int Reserved60;
        public int AsioDeviceSampleRate;
        public int AsioRateConvert;
        public double AsioRateLatencyFrames;
    }

    /// <summary>
    /// A table of uint sizes filled by ss_audio_abi_sizes. Comparing each entry with Unsafe.SizeOf
    /// of the managed struct of the same name shows whether the two sides agree on a layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAbiSizes
    {
        public uint Size;
        public uint Version;
        public uint Diagnostics;
        public uint PeerDiagnostics;
        public uint StripParams;
        public uint PeerConfig;
        public uint PeerReverb;
        public uint RuntimeConfig;
        public uint LaneConfig;
        public uint ReverbParams;
        public uint VcParams;
        public uint NetStats;
        public uint NetPacketSource;
        public uint NetPeerRoute;
        public uint NetAudioPacketInfo;
        public uint TxUdpConfig;
        public uint TxUdpOptions;
        public uint TxRoute;
        public uint TxUdpStopInfo;
        public uint TxUdpStats;
        public uint WasapiRenderConfig;
        public uint WasapiRenderDiagnostics;
        public uint BgmProgramConfig;
        public uint WasapiBroadcastStreamConfig;
        public uint WasapiBroadcastMasterConfig;
        public uint PrepareConfig;
        public uint WasapiDuplexDiagnostics;
    }

    /// <summary>
    /// Needs no handle, so it can be called before ss_audio_create to compare the native version
    /// with AbiVersion.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint ss_audio_abi_version();

    /// <summary>
    /// Writes into a caller-provided SsAbiSizes; the int result is a status code.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_abi_sizes(SsAbiSizes* dest);

    /// <summary>
    /// The marshaller writes the new handle through the out parameter and returns a status int. The
    /// handle is a plain nint with no SafeHandle, so ss_audio_destroy has to be called explicitly.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_create(out nint handle);

    /// <summary>
    /// Takes a pointer to a caller-built SsAudioPrepareConfig; the struct must stay fixed or on the
    /// stack for the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_prepare(nint handle, SsAudioPrepareConfig* config);

    /// <summary>
    /// Fills an SsAsioDeviceCaps; its text buffers then need ReadUtf8 or Utf8Z to decode.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_query_caps(nint handle, SsAsioDeviceCaps* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_start(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_stop(nint handle);

    /// <summary>
    /// Returns the raw state code, to be compared with the State* constants.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_get_state(nint handle);

    /// <summary>
    /// Returns void, so no status comes back. The handle must not be used after this call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ss_audio_destroy(nint handle);

    /// <summary>
    /// Takes no handle, so it reports a process-wide count.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_quarantined_count();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_runtime_config(nint handle, SsAudioRuntimeConfig* c);

    /// <summary>
    /// SsWasapiDuplexDiagnostics is declared at the very end of the class.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_wasapi_duplex_diagnostics(nint handle, SsWasapiDuplexDiagnostics* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_device_rate(nint handle, SsAudioDeviceRateInfo* dest);
    /// <summary>
    /// Takes a timeout in milliseconds next to the handle.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_wait_running(nint handle, int timeoutMs);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_reset_requested(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_last_error(nint handle, SsAudioErrorInfo* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_open_control_panel(nint handle);

    /// <summary>
    /// Test signal control: start takes the config by pointer, stop takes only the handle, and
    /// status fills SsAudioTestSignalStatus.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_test_signal_start(nint handle, SsAudioTestSignalConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_test_signal_stop(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_test_signal_status(
        nint handle,
        SsAudioTestSignalStatus* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_diagnostics(nint handle, SsAudioDiagnostics* dest);

    /// <summary>
    /// Interval probe group: start and stop take the handle, count returns an int, read copies into
    /// an int buffer bounded by capacity, and capacity needs no handle at all.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_interval_probe_start(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_interval_probe_stop(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_interval_probe_count(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_interval_probe_read(nint handle, int* dest, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_interval_probe_capacity();

    /// <summary>
    /// No handle; it writes two longs through the caller's pointers.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_rt_heap_counters(long* allocations, long* frees);

    /// <summary>
    /// The new PCM id comes back through outId; capacityFrames is a long, which leaves room for
    /// FollowPcmMaxFrames.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_pcm_create(nint handle, int channels, int sampleRate,
        long capacityFrames, uint* outId);

    /// <summary>
    /// The samples are interleaved 16-bit integers, so the buffer must hold frames × channels
    /// shorts starting at the given frame offset.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_pcm_write(nint handle, uint id, long frameOffset,
        short* interleaved, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_follow_pcm_commit(nint handle, uint id, long totalFrames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_follow_pcm_release(nint handle, uint id);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_follow_pcm_collect(nint handle);

    /// <summary>
    /// Filled by ss_audio_follow_pcm_status for one id. FollowPcmStateStreaming is the only State
    /// value named for it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowPcmStatus
    {
        public uint Size, Version;
        public uint Id;
        public int Found, State, Channels, SampleRate, Pins;
        public int SlotsStreaming, Reserved1;
        public long Frames;
        public long CapacityFrames, WrittenFrames;
        public int SlotsWriting, SlotsCommitted, SlotsRetiredPending, TotalPins;
        public long TotalBytes, Created, Released, Freed;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_pcm_status(nint handle, uint id,
        SsAudioFollowPcmStatus* dest);

    public const int FollowPcmSlots = 16;
    /// <summary>
    /// Equals 2^28 frames; at a 48000 Hz rate, for example, that is about 5592 seconds, roughly 93
    /// minutes.
    /// </summary>
    public const long FollowPcmMaxFrames = 268_435_456L;
    public const int FollowTapChannels = 5;
    /// <summary>
    /// Five distinct single bits (1, 2, 4, 8, 16) for the uint Flags of SsAudioFollowConfig, so any
    /// combination can be OR-ed together.
    /// </summary>
    public const uint FollowArm = 1, FollowAddBack = 2, FollowBuildRev = 4, FollowSeparate = 8, FollowApplyNow = 16;
    public const int FollowOutputSlots = 2;
    /// <summary>
    /// At 48000 Hz, for example, 550 ms is 26400 frames.
    /// </summary>
    public const int FollowMaxLagMs = 550;

    /// <summary>
    /// Passed to ss_audio_follow_configure. Matrix is a fixed array of four floats; PcmBaseFrame is
    /// a long placed after it, at an 8-byte boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioFollowConfig
    {
        public uint Size, Version;
        public int PeerIndex;
        public uint Flags;
        public uint PcmId;
        public uint SongTag;
        public fixed float Matrix[4];
        public long PcmBaseFrame;
        public int OutputSlot;
        public int LagMonitorFrames, LagBroadcastFrames;
        public float Gain;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_configure(nint handle, SsAudioFollowConfig* config);

    public const int FollowReceiveArm = 1;
    public const int FollowReceiveHold = 2;

    /// <summary>
    /// Five distinct bits, 0 through 4, declared as uint.
    /// </summary>
    public const uint FollowTapArrived = 1u << 0;
    public const uint FollowTapInRun = 1u << 1;
    public const uint FollowTapVoiceOnly = 1u << 2;
    public const uint FollowTapSounding = 1u << 3;
    public const uint FollowTapAdded = 1u << 4;

    /// <summary>
    /// Headerless because it is embedded twice, as Monitor and Broadcast, in SsAudioFollowStatus.
    /// Four ints take 16 bytes, so the first double starts aligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowReaderStatus
    {
        public int State, Correcting, E2Valid;
        public int LastVoiceOnly;
        public double E2Frames, RatePpm, BlockRatePpm, ExtraPpm, HeadSongFrame;
        public float EnvTrack, EnvAdd;
        public uint SegStart;
        public uint SongTag, Rev;
        public uint BlockEvents;
        public long HoldFrames, Blocks, RingJumps, SkippedJumps;
        public long SegmentChanges, ResidualJumps, Resyncs;
        public long StoppedFrames, MaxStoppedFrames;
        public long AddedFrames, NoBgmFrames, UnknownFrames, ForeignFrames;
        public long FadeOuts, CorrectionFrames;
    }

    /// <summary>
    /// Headerless array element passed to ss_audio_follow_set_segments with a count;
    /// FollowSegmentsMax names the limit of 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowSegment
    {
        public uint PcmId;
        public uint SegStart, Rev, Flags;
        public long BaseFrame;
    }

    /// <summary>
    /// Headerless; SsAudioFollowSegmentStatus embeds eight of these as Slot0 through Slot7.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowSegmentSlotStatus
    {
        public uint PcmId;
        public uint SegStart, Rev, Flags;
        public long BaseFrame, ReadyFrames, Frames;
        public uint Uses;
        public uint Reserved;
    }

    /// <summary>
    /// Filled per index by ss_audio_follow_segment_status. The eight slots are separate fields
    /// because fixed buffers cannot hold struct elements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowSegmentStatus
    {
        public uint Size, Version;
        public int Index, BuildMode, ConfiguredCount, MonitorSlot, BroadcastSlot;
        public int Reserved0;
        public long MonitorNotReadyFrames, MonitorUnknownBuildFrames, MonitorBuildSwitches;
        public long BroadcastNotReadyFrames, BroadcastUnknownBuildFrames, BroadcastBuildSwitches;
        public SsAudioFollowSegmentSlotStatus Slot0, Slot1, Slot2, Slot3, Slot4, Slot5, Slot6, Slot7;
        public long MonitorVoiceNotReadyFrames, BroadcastVoiceNotReadyFrames;

        /// <summary>
        /// A readonly member over the eight slot fields, matching FollowSegmentSlots. Any index
        /// other than 0–6, whether negative or past the end, returns Slot7.
        /// </summary>
        public readonly SsAudioFollowSegmentSlotStatus GetSlot(int i) => i switch
        {
            0 => Slot0,
            1 => Slot1,
            2 => Slot2,
            3 => Slot3,
            4 => Slot4,
            5 => Slot5,
            6 => Slot6,
            _ => Slot7
        };
    }

    public const int FollowSegmentsMax = 4;
    public const int FollowSegmentSlots = 8;
    /// <summary>
    /// AnyStart uses bit 0, while Wanted, Pinned and Complete use bits 8, 9 and 10 (256, 512,
    /// 1024), so all four can share one word. The Use* constants reuse bits 0–3 and belong to a
    /// separate flag set.
    /// </summary>
    public const uint FollowSegmentAnyStart = 1;
    public const uint FollowSegmentWanted = 1 << 8;
    public const uint FollowSegmentPinned = 1 << 9;
    public const uint FollowSegmentComplete = 1 << 10;
    public const uint FollowSegmentUseMonitor = 1;
    public const uint FollowSegmentUseMonitorXf = 1 << 1;
    public const uint FollowSegmentUseBroadcast = 1 << 2;
    public const uint FollowSegmentUseBroadcastXf = 1 << 3;

    /// <summary>
    /// Filled per index by ss_audio_follow_status. It ends with two embedded
    /// SsAudioFollowReaderStatus records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowStatus
    {
        public uint Size, Version;
        public int Index;
        public uint Flags;
        public uint PcmId;
        public int PcmPinned;
        public uint SongTag;
        public int Active, Switching;
        public int ReceiveArmed, PlcCutActive, Reserved0;
        public long PlcHistorySinceCut, PlcCuts, PlcMutedFrames;
        public long PinFailures;
        public long QueuePushed, QueueDropped;
        public long TableWritten, TableSkipped;
        public long TapFrames, TapOverruns;
        public SsAudioFollowReaderStatus Monitor, Broadcast;
    }

    /// <summary>
    /// Takes an array of SsAudioFollowSegment with its count for one peer index.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_set_segments(nint handle, int peerIndex,
        SsAudioFollowSegment* segments, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_segment_status(nint handle, int index,
        SsAudioFollowSegmentStatus* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_status(nint handle, int index, SsAudioFollowStatus* dest);

    /// <summary>
    /// tap_select chooses an index by handle alone. tap_read then fills a float buffer for the
    /// requested frame count.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_follow_tap_select(nint handle, int index);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_tap_read(nint handle, float* dest, int frames);

    /// <summary>
    /// Five reader state codes 0–4. FollowPcmStateStreaming also equals 4 but belongs to the PCM
    /// status State code set, so the two sets must not be mixed.
    /// </summary>
    public const int FollowStateIdle = 0;
    public const int FollowStateTracking = 1;
    public const int FollowStateHolding = 2;
    public const int FollowStateNoBgm = 3;
    public const int FollowStateFading = 4;
    public const int FollowPcmStateStreaming = 4;

    /// <summary>
    /// Eight distinct bits, 0 through 7, declared as uint.
    /// </summary>
    public const uint FollowEventDrained = 1u << 0;
    public const uint FollowEventDebtRepaid = 1u << 1;
    public const uint FollowEventDirectJoin = 1u << 2;
    public const uint FollowEventSynthesized = 1u << 3;
    public const uint FollowEventRebuffering = 1u << 4;
    public const uint FollowEventBroadcastJump = 1u << 5;
    public const uint FollowEventKnownGap = 1u << 6;
    public const uint FollowEventSkipped = 1u << 7;

    /// <summary>
    /// Headerless, embedded twice in SsAudioFollowOutputStatus. ExitValid comes just before the
    /// double ExitSongFrame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowOutputReaderStatus
    {
        public int Supported, Separate, Slot;
        public int LagTakenFrames, LagNextFrames, LagLineFrames;
        public int ShiftPendingFrames, ShortfallFrames, AlignFrames, RingAlignFrames;
        public int TakePending, GateOpen;
        public float Gate, Envelope, Gain, MeterL, MeterR;
        public int ExitValid;
        public double ExitSongFrame;
        public long Takes, SeparateBlocks, GateClosedFrames;
        public long VoiceDroppedFrames, VoiceMutedFrames;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioFollowOutputStatus
    {
        public uint Size, Version;
        public int Index;
        public uint Flags;
        public int ConfiguredSlot;
        public int Reserved0;
        public SsAudioFollowOutputReaderStatus Monitor, Broadcast;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_output_status(nint handle, int index,
        SsAudioFollowOutputStatus* dest);

    /// <summary>
    /// Reads float samples for one output slot; FollowOutputSlots names two such slots.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_output_tap_read(nint handle, int slot,
        float* dest, int frames);

    // Streaming PCM: create an empty ring, publish frames into it incrementally, keep the id
    // until the cut, then commit.
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_pcm_create_streaming(nint handle, int channels,
        int sampleRate, long capacityFrames, uint* outId);

    /// <summary>
    /// Takes the id from ss_audio_follow_pcm_create_streaming and a long frame count.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_follow_pcm_publish(nint handle, uint id, long frames);

    /// <summary>
    /// Target codes 0–4 for the target argument of ss_audio_stage_strip_params.
    /// </summary>
    public const int StripMic = 0;
    public const int StripMaster = 1;
    public const int StripMicPre = 2;
    public const int StripSend = 3;
    public const int StripSendMaster = 4;

    /// <summary>
    /// Lane indices 0–2, sharing LaneCount's size with the per-lane diagnostic arrays.
    /// </summary>
    public const int LaneBgm = 0;
    public const int LaneHostMix = 1;
    public const int LaneBgmSend = 2;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_output_gain(nint handle, float gain, int muted);

    /// <summary>
    /// The strip params come by pointer, usually built with SsAudioStripParams.From.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_strip_params(nint handle, int target, SsAudioStripParams* p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_lane_config(nint handle, int lane, SsAudioLaneConfig* c);

    /// <summary>
    /// Interleaved floats; the buffer must hold frames × lane channels values.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_lane_write(nint handle, int lane, float* interleaved, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_lane_reset(nint handle, int lane);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_monitor_tone_write(nint handle, float* interleaved, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_peer_mix(nint handle, int enabled);

    // Monitor route owns OS output devices; broadcast masters are independent and are not
    // silenced by changing this value.
    public const int MonitorRouteHostMix = 0;
    /// <summary>
    /// The two route codes are 0 and 1 for ss_audio_stage_monitor_route.
    /// </summary>
    public const int MonitorRouteNative = 1;
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_stage_monitor_route(nint handle, int route);

    /// <summary>
    /// Both align delays take an int frame count, and SsAudioDiagnostics reports matching
    /// *AlignDelayTarget and *AlignDelayCurrent fields.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_local_align_delay(nint handle, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_bgm_align_delay(nint handle, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_peer_strip(nint handle, int peerIndex, SsAudioStripParams* p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_peer_reverb(nint handle, int peerIndex, SsAudioPeerReverb* p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_reverb_bus(nint handle, SsAudioReverbBus* bus);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_send_reverb_bus(nint handle, SsAudioReverbBus* bus);

    /// <summary>
    /// SsAudioVcParams is declared near the end of the class.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_stage_vc_params(nint handle, SsAudioVcParams* p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_voice_changer_diagnostics(nint handle, SsAudioVoiceChangerDiagnostics* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_reset_voice_changer_diagnostics(nint handle);

    /// <summary>
    /// The enable flag is an int and the reduction a float in dB; relearn takes only the handle.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_noise_suppressor(nint handle, int enabled, float reductionDb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_relearn_noise_suppressor(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_noise_suppressor_status(nint handle, SsAudioNoiseSuppressorStatus* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_noise_suppressor_spectrum(nint handle, SsAudioNoiseSuppressorSpectrum* dest);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_mic_eq_spectrum(nint handle, SsAudioMicEqSpectrum* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_voice_changer_scope(nint handle, SsAudioVoiceChangerScope* dest);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_voice_changer_pitch_track(nint handle, SsAudioVoiceChangerPitchTrack* dest);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_voice_changer_clip(nint handle, SsAudioVoiceChangerClip* info,
        float* pre, float* post, int capacityFrames);

    /// <summary>
    /// Takes no handle: it processes the caller's io buffer in place at the given sample rate,
    /// channel count and block size.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_debug_process_noise_suppressor(int sampleRate, float reductionDb, float* io,
        int frames, int channels, int blockFrames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_plc_waveform_capture(nint handle, int enabled);

    /// <summary>
    /// Writes up to capacity points and fills the info header in the same call; route selects which
    /// waveform to read.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_plc_waveform(nint handle, int route,
        SsAudioPlcWaveformPoint* dest, int capacity, SsAudioPlcWaveformInfo* info);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_plc_repair_counts(nint handle, SsAudioPlcRepairCounts* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_plc_repair_details(nint handle, SsAudioPlcRepairDetails* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_burst_hold_totals(nint handle, SsAudioBurstHoldTotals* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_peer_capture_minimum(nint handle, int index, int enabled);

    // 0 measure, 1 confirm, 2 hold.
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_peer_adaptive_mode(nint handle, int index, int mode);

    /// <summary>
    /// Several peer calls share one pattern: a peer index plus a double buffer bounded by capacity.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_peer_adaptive_read(nint handle, int index, double* values, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_peer_buffer_estimate(nint handle, int index, double* values, int capacity);

    // Adaptive receive buffer. mode 0 off, 1 bootstrap, 2 steady, 3 underrun event.
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_peer_auto_mode(nint handle, int index, int mode, int extraMs, int holdShrink);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_peer_auto_read(nint handle, int index, double* values, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_peer_configure(nint handle, int index, SsAudioPeerConfig* p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_peer_reset(nint handle, int index);

    /// <summary>
    /// Returns a uint and takes a uint capacity, unlike the int-returning calls around it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint ss_audio_get_peer_diagnostics(
        nint handle,
        SsAudioPeerDiagnostics* dest,
        uint capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_peer_probe_source(
        nint handle, int index, SsAudioPeerProbeSource* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_peer_bgm_stamp(
        nint handle, int index, SsAudioPeerBgmStamp* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_peer_strip_meters(
        nint handle, int index, SsAudioPeerStripMeters* dest);

    /// <summary>
    /// A headerless 16-byte record of two long microsecond timestamps, read as an array by
    /// ss_audio_read_peer_arrivals.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerArrival
    {
        public long SendTsUs;
        public long RecvUs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioPeerArrivalInfo
    {
        public uint Size;
        public uint Version;
        public int Index;
        public int Count;
        public ulong Published;
        public int AnchorValid;
        public int Reserved0;
        public long AnchorSendTsUs;
        public long AnchorRecvUs;
        public long LatestSendTsUs;
        public long LatestRecvUs;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_peer_arrivals(nint handle, int index,
        SsAudioPeerArrival* dest, int capacity, SsAudioPeerArrivalInfo* info);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_reset_peer_arrival_anchor(nint handle, int index);

    /// <summary>
    /// afterSeq and latestSeq are ulong, the same type as SsAudioPlcEvent.Seq. Events go into an
    /// array bounded by capacity.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_plc_events(nint handle, ulong afterSeq,
        SsAudioPlcEvent* dest, int capacity, ulong* latestSeq);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_plc_capture(nint handle, int enabled);

    /// <summary>
    /// Writes float samples bounded by capacity and fills an SsAudioPlcSnapshotInfo for the peer
    /// and type asked for.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_plc_snapshot(nint handle, int peer, int type,
        float* dest, int capacity, SsAudioPlcSnapshotInfo* info);

    /// <summary>
    /// Takes an array of SsPluginSlotDesc with count, at most PluginMaxSlots. Every pointer inside
    /// each descriptor must stay valid for the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_plugin_set_chain(nint handle, int point,
        SsPluginSlotDesc* slots, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_plugin_set_enabled(nint handle, int point, int enabled, int failPolicy);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_plugin_set_bypass(nint handle, int point, int slot, int bypass);

    /// <summary>
    /// Copies plugin state bytes into dest up to capacity and reports the byte count through
    /// written.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_plugin_get_state(nint handle, int point, int slot,
        byte* dest, int capacity, int* written);

    /// <summary>
    /// The owner window is passed as a 64-bit integer, like MainWindowHandle.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_plugin_show_editor(nint handle, int point, int slot,
        ulong ownerHwnd, int show);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_plugin_get_status(nint handle, int point,
        SsPluginInsertStatus* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_plugin_get_slot(nint handle, int point, int slot,
        SsPluginSlotInfo* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_recording_self_source(nint handle, int source);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_recording_self_source(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_send(nint handle, float gain, int enabled);

    /// <summary>
    /// Reads interleaved floats; frames × ss_audio_tx_channels values must fit in dest.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_read(nint handle, float* dest, int frames, /*nullable*/ SsAudioTxBlockInfo* outInfo);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_set_voice_only(nint handle, int enabled);

    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioTxVoiceOnlyStatus
    {
        public uint Size, Version;
        public int Enabled, Available, Producing, WarmupRemainingFrames;
        public long VoiceBlocks, MissingBlocks, SuppressedCallbacks, MasterStarts;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_voice_only_status(
        nint handle,
        SsAudioTxVoiceOnlyStatus* dest);

    /// <summary>
    /// A batch read: the float buffer plus an SsAudioTxBlockInfo2 array bounded by infoCapacity,
    /// with the filled count through outCount.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_read_blocks(nint handle, float* dest, int frames, SsAudioTxBlockInfo2* outInfos, int infoCapacity, int* outCount);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_channels(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_set_max_age_ms(nint handle, int ms);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_set_canonical_frames(nint handle, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_canonical_frames(nint handle);

    /// <summary>
    /// UDP transmit lifecycle: start takes SsAudioTxUdpConfig, stop fills SsAudioTxUdpStopInfo,
    /// running returns an int, and routes, options and stats use their own structs.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_udp_start(nint handle, SsAudioTxUdpConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_udp_stop(nint handle, SsAudioTxUdpStopInfo* info);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_tx_udp_running(nint handle);

    /// <summary>
    /// Takes the route array, its count and a ulong generation; the count should not exceed
    /// MaxTxRoutes.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_udp_set_routes(nint handle, SsAudioTxRoute* routes, int count, ulong generation);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_udp_set_options(nint handle, SsAudioTxUdpOptions* options);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_udp_get_stats(nint handle, SsAudioTxUdpStats* stats);

    /// <summary>
    /// A handle-free encoder: it reads sampleCount shorts of PCM and writes encoded bytes into dest
    /// up to capacity. prevData and prevDataLen pass an earlier buffer in.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_encode_probe(
        short* pcm,
        int sampleCount,
        int channels,
        uint counter,
        long timestamp,
        int blockSamples,
        byte* prevData,
        int prevDataLen,
        int loopback,
        byte* dest,
        int capacity);

    /// <summary>
    /// The same as ss_audio_tx_encode_probe with a stamp buffer and length added before loopback.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_tx_encode_probe_stamped(
        short* pcm,
        int sampleCount,
        int channels,
        uint counter,
        long timestamp,
        int blockSamples,
        byte* prevData,
        int prevDataLen,
        byte* stamp,
        int stampLength,
        int loopback,
        byte* dest,
        int capacity);

    /// <summary>
    /// Name length, two mode codes, the stem lane count and three stem source codes for the bridge
    /// calls below.
    /// </summary>
    public const int VstNameLen = 128;
    public const int VstModeFreeRun = 0;
    public const int VstModeDaw = 1;
    public const int VstStemLanes = 24;
    public const int VstStemMic = 1;
    public const int VstStemPeer = 2;
    public const int VstStemBgm = 3;

    /// <summary>
    /// Three 128-byte name buffers, filled with WriteUtf8 at VstNameLen, followed by four ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsVstBridgeAttach
    {
        public uint Size, Version;
        public fixed byte VstToAppName[VstNameLen];
        public fixed byte AppToVstName[VstNameLen];
        public fixed byte EventName[VstNameLen];
        public int DawSampleRate, DawChannels, ReturnBufferMs, Reserved0;
    }

    /// <summary>
    /// Filled by ss_audio_get_vst_bridge_diagnostics. Its long counters start after an even number
    /// of four-byte fields, so no padding is needed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsVstBridgeDiagnostics
    {
        public uint Size, Version;
        public int Running, Attached, Mode, DawSampleRate, DawChannels, FramesPerBlock;
        public int MmcssStatus, MmcssError;
        public uint ThreadId;
        public int ReturnTargetFrames, ReturnFillFrames, ReturnMinFillFrames, ReturnMaxFillFrames;
        public int LastDawWakeFrames, MaxDawWakeFrames, InputFifoFrames, MaxDawWakeGapUs;
        public int StallTimeoutMs, Reserved0, Reserved1;
        public long DawWakes, DawFrames, DawBlocks, FreeRunBlocks, FreeRunResyncs;
        public long InputSkippedFrames, ReturnFramesWritten, ReturnPrimeFrames,
            ReturnDroppedFrames, ReturnUnderruns;
        public long ToDawSwitches, ToFreeRunSwitches, AttachCount;
        public uint VstToAppReaderXruns, AppToVstWriterXruns;
        public long Reserved2;
    }

    /// <summary>
    /// Input to ss_audio_vst_stem_attach for one lane. Source takes the VstStem* codes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsVstStemAttach
    {
        public uint Size, Version;
        public int Lane, Source, PeerIndex, DawSampleRate, DawChannels, Reserved0;
        public fixed byte AppToVstName[VstNameLen];
    }

    /// <summary>
    /// Filled per lane by ss_audio_get_vst_stem_diagnostics.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsVstStemDiagnostics
    {
        public uint Size, Version;
        public int Attached, Source, PeerIndex, DawSampleRate, DawChannels;
        public int TargetFrames, FillFrames, MinFillFrames, MaxFillFrames;
        public uint WriterXruns;
        public long FramesWritten, PrimeFrames, DroppedFrames, Underruns;
        public long SourceBlocks, SilentBlocks, Realignments;
    }

    /// <summary>
    /// Bridge control: attach by struct pointer, detach by handle, and return buffer size in
    /// milliseconds.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_vst_attach(nint handle, SsVstBridgeAttach* attach);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_vst_detach(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_vst_set_return_buffer_ms(nint handle, int milliseconds);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_vst_bridge_diagnostics(nint handle, SsVstBridgeDiagnostics* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_vst_stem_attach(nint handle, SsVstStemAttach* attach);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_vst_stem_detach(nint handle, int lane);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_vst_stem_set_peer(nint handle, int lane, int peerIndex);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_vst_stem_set_mic_gain(nint handle, float gain);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_vst_stem_set_mic_reverb(nint handle, SsAudioReverbBus* reverb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_get_vst_stem_diagnostics(nint handle, int lane, SsVstStemDiagnostics* dest);

    /// <summary>
    /// Creates a render handle separate from the engine handle. It is a raw nint released only
    /// through ss_wasapi_render_destroy.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_create(out nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_prepare(nint handle, SsWasapiRenderConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_start(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_stop(nint handle);

    /// <summary>
    /// Returns void; the render handle must not be used afterwards.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ss_wasapi_render_destroy(nint handle);

    /// <summary>
    /// Interleaved 16-bit samples; the buffer holds frames × channels shorts.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_write_pcm16(nint handle, short* interleaved, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_get_diagnostics(nint handle, SsWasapiRenderDiagnostics* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_get_last_error(nint handle, SsAudioErrorInfo* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_rtmp_set_publish(nint handle, int enabled);

    /// <summary>
    /// The RTMP and OBS sink diagnostics both come through the render handle.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_get_rtmp_diagnostics(nint handle,
        SsRtmpSinkDiagnostics* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_get_obs_diagnostics(nint handle,
        SsObsSinkDiagnostics* dest);

    /// <summary>
    /// Links a render handle to an engine handle; enabled is an int flag.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_bind_audio(nint handle, nint audioHandle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_receive_buffer(nint handle, int milliseconds);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_set_start_threshold_ms(nint handle, int milliseconds);

    /// <summary>
    /// Same shape as ss_audio_get_peer_diagnostics: an array of SsAudioPeerDiagnostics, a uint
    /// capacity and a uint result.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint ss_audio_get_broadcast_peer_diagnostics(
        nint handle,
        SsAudioPeerDiagnostics* dest,
        uint capacity);

    /// <summary>
    /// The self, peer, master and follow staging calls all go through the render handle; the peer
    /// and follow variants add an index or slot.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_stage_broadcast_self(
        nint handle,
        SsWasapiBroadcastStreamConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_stage_broadcast_peer(
        nint handle,
        int peerIndex,
        SsWasapiBroadcastStreamConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_stage_broadcast_master(
        nint handle,
        SsWasapiBroadcastMasterConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_stage_broadcast_follow(
        nint handle, int slot, SsWasapiBroadcastStreamConfig* config);

    /// <summary>
    /// Capture, meter and dry-capture switches on the engine handle; capture_wait takes a
    /// millisecond timeout.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_capture_tap(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_input_meter(nint handle, SsAudioInputMeter* info);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_capture_wait(nint handle, int timeoutMs);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_dry_capture(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_waveform_capture(nint handle, int enabled);

    /// <summary>
    /// The header that the waveform reads fill next to their short sample buffer and event array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioWaveformInfo
    {
        public uint Size;
        public uint Version;
        public int Track;
        public int Stride;
        public int SourceCount;
        public int Count;
        public long StartFrame;
        public long EndFrame;
        public long LastActiveFrame;
        public int Level;
        public int LevelMin;
        public int LevelMax;
        public int EventCount;
        public int Enabled;
        public int SampleRate;
    }

    /// <summary>
    /// A headerless 16-byte record: a long frame and two ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioWaveformEvent
    {
        public long Frame;
        public int Kind;
        public int Value;
    }

    /// <summary>
    /// Track codes: 1 and 2 are fixed, and WaveTrackPeerBase is the first value above them.
    /// WaveReadResetLevel is a flag for the read's flags argument.
    /// </summary>
    public const int WaveTrackLocal = 1;
    public const int WaveTrackBgm = 2;
    public const int WaveTrackPeerBase = 3;
    public const int WaveReadResetLevel = 1;

    /// <summary>
    /// Fills up to capacity shorts and up to eventCapacity events for a window ending at endFrame,
    /// and fills the info header.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_read_waveform(nint handle, int track,
        int windowFrames, long endFrame, int flags, short* dest, int capacity,
        SsAudioWaveformEvent* events, int eventCapacity, SsAudioWaveformInfo* info);

    /// <summary>
    /// The render handle has the same waveform capture and read pair, with the same parameter list.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_wasapi_render_set_waveform_capture(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_wasapi_render_read_waveform(nint handle, int track,
        int windowFrames, long endFrame, int flags, short* dest, int capacity,
        SsAudioWaveformEvent* events, int eventCapacity, SsAudioWaveformInfo* info);

    /// <summary>
    /// The engine's float tap reads share one shape: a float buffer and a frame count. The
    /// *_channels calls report the channel count that sizes the buffer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_dry_capture_read(nint handle, float* dest, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_set_monitor_tap(nint handle, int enabled);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_monitor_tap_read(nint handle, float* dest, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_monitor_tap_channels(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_capture_read(nint handle, float* dest, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_capture_channels(nint handle);

    /// <summary>
    /// SsAudioAuxCommand, SsAudioAuxConfig and SsAudioAuxStatus are declared further down.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_aux_command(
        nint handle,
        SsAudioAuxCommand* command);

    /// <summary>
    /// Uploads interleaved floats into one aux slot, with its frame count, channel count and sample
    /// rate given explicitly.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_aux_clip_upload(
        nint handle,
        int slot,
        float* interleaved,
        int frames,
        int channels,
        int sampleRate);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_aux_clip_clear(nint handle, int slot);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_aux_stage(
        nint handle,
        SsAudioAuxConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_aux_status(
        nint handle,
        SsAudioAuxStatus* dest);

    /// <summary>
    /// App capture: start takes a source list, stage takes per-source volume and flags, and status
    /// fills SsAudioAppCaptureStatus.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_app_capture_start(
        nint handle, SsAudioAppCaptureConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_app_capture_stop(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_app_capture_stage(
        nint handle, SsAudioAppCaptureMix* mix);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_app_capture_status(
        nint handle, SsAudioAppCaptureStatus* dest);

    /// <summary>
    /// AppSources is 8. The AppTo* values are bits 0–2, so a source can be routed to several
    /// outputs at once.
    /// </summary>
    public const int AppSources = 8;
    public const int AppSourceNone = 0;
    public const int AppSourceProcessInclude = 1;
    public const int AppSourceProcessExclude = 2;
    public const uint AppToSend = 1u << 0;
    public const uint AppToBroadcast = 1u << 1;
    public const uint AppToMonitor = 1u << 2;
    public const int AppStateIdle = 0;
    public const int AppStateStarting = 1;
    public const int AppStateRunning = 2;
    public const int AppStateFailed = 3;
    public const int AppStateNoProcess = 4;

    /// <summary>
    /// Sixteen ints, two per source slot, for AppSources slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioAppCaptureConfig
    {
        public uint Size, Version;
        public fixed int Sources[AppSources * 2];
    }

    /// <summary>
    /// Two parallel arrays of eight: volumes and AppTo* flag words, indexed by source slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsAudioAppCaptureMix
    {
        public uint Size, Version;
        public fixed float Volume[AppSources];
        public fixed uint Flags[AppSources];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioAppCaptureStatus
    {
        public uint Size, Version;
        public int Running, Supported, HostRateOk, Reserved;
        /// <summary>
        /// Eight separate source fields, because fixed buffers cannot hold struct elements.
        /// </summary>
        public SsAudioAppSourceStatus S0, S1, S2, S3, S4, S5, S6, S7;
        public float LoopCorrelation;
        public int LoopLagMs;
        public float LoopPeerRms, LoopAppRms;

        /// <summary>
        /// Unlike GetReady and GetSlot, an index outside 0–7 returns default, an all-zero status,
        /// rather than the last slot.
        /// </summary>
        public readonly SsAudioAppSourceStatus Source(int index) => index switch
        {
            0 => S0, 1 => S1, 2 => S2, 3 => S3, 4 => S4, 5 => S5, 6 => S6, 7 => S7, _ => default
        };
    }

    /// <summary>
    /// Headerless and embedded eight times in SsAudioAppCaptureStatus; ProcessId is a uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioAppSourceStatus
    {
        public int Kind;
        public uint ProcessId;
        public int State, ActivateHr, InitializeHr, Active;
        public float Peak, Volume;
        public uint Flags;
        public int FifoFill, FifoTarget, FifoPrimed;
        public long Packets, FramesCaptured, RingOverflowFrames, FramesMixed, FramesDiscarded;
        public long Discontinuities, SilentPackets;
        public long FifoUnderruns, FifoOverflows, SlipDrops, SlipInserts, Resyncs, MaxGapUs;
        public float PeakL, PeakR;
    }

    /// <summary>
    /// 80 slots in all: the world range starts at 16 and spans 64 slots (16 + 64 = 80), while the
    /// click and chime slots 11–14 sit below it.
    /// </summary>
    public const int AuxSlotCount = 80;
    public const int AuxWorldSlotBase = 16;
    public const int AuxWorldSlotCount = 64;
    public const int AuxSlotClickAccent = 11;
    public const int AuxSlotClickNormal = 12;
    public const int AuxSlotChimeJoin = 13;
    public const int AuxSlotChimeLeave = 14;
    /// <summary>
    /// Aux command type codes 1 through 9 for SsAudioAuxCommand.Type.
    /// </summary>
    public const int AuxCmdPadTrigger = 1;
    public const int AuxCmdPadHold = 2;
    public const int AuxCmdChime = 3;
    public const int AuxCmdMetronome = 4;
    public const int AuxCmdProbeArm = 5;
    public const int AuxCmdReleaseHolds = 6;
    public const int AuxCmdWorldTrigger = 7;
    public const int AuxCmdWorldStopAll = 8;
    public const int AuxCmdPitchStop = 9;

    /// <summary>
    /// Input to ss_audio_aux_command. Offset check: seven four-byte fields end at 28, so SubmitQpc
    /// moves to offset 32 after four padding bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioAuxCommand
    {
        public uint Size;
        public uint Version;
        public int Type;
        public int Index;
        public int Flags;
        public int Bpm;
        public int BeatsPerBar;
        public float Gain;
        public long SubmitQpc;
    }

    /// <summary>
    /// All int and float fields, staged with ss_audio_aux_stage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioAuxConfig
    {
        public uint Size;
        public uint Version;
        public int MonitorOn;
        public int SendOn;
        public int SfxSend;
        public int ClickSend;
        public int SendKeepAlive;
        public int Muted;
        public float SfxMaster;
        public float ClickVolume;
        public float ChimeVolume;
        public int Reserved;
        public int SfxMonitor;
        public int SfxBroadcast;
        public int ClickMonitor;
        public int ClickBroadcast;
    }

    /// <summary>
    /// Filled by ss_audio_aux_status. WorldClipsLoadedMask and WorldClipsLoadedMaskHigh are two
    /// 32-bit words, 64 bits together, the same count as AuxWorldSlotCount.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioAuxStatus
    {
        public uint Size;
        public uint Version;
        public long CommandsApplied;
        public long CommandsDropped;
        public long PadVoicesStarted;
        public long ClickBeats;
        public long ChimePlays;
        public long ChimeExpired;
        public long SampleRateMismatch;
        public long BlocksRendered;
        public long MonitorBlocks;
        public long SendBlocks;
        public long ProbeLatencyUs;
        public long ClipBytes;
        public int VoicesActive;
        public int ClipsLoadedMask;
        public int BeatInBar;
        public int LastApplyUs;
        public int MaxApplyUs;
        public int ProbeState;
        public uint ProbeSerial;
        public int HostSampleRate;
        public int RetainedClips;
        public uint WorldClipsLoadedMask;
        public long WorldVoicesStarted;
        public int WorldVoicesActive;
        public int PitchActive;
        public long PitchPlays;
        public int PitchEntries;
        public uint WorldClipsLoadedMaskHigh;
    }

    /// <summary>
    /// The same SsAudioBgmClickConfig drives the engine-wide click and, with a peer index, the
    /// follow click.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_click_stage(
        nint handle,
        SsAudioBgmClickConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_click_status(
        nint handle,
        SsAudioBgmClickStatus* dest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_click_stage(
        nint handle, int peerIndex, SsAudioBgmClickConfig* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_follow_click_status(
        nint handle, int peerIndex, SsAudioFollowClickStatus* dest);

    /// <summary>
    /// Takes an array of count frequencies, an interval, an amplitude, a long start frame and a
    /// submit timestamp.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_aux_pitch_play(
        nint handle, float* frequencies, int count, int intervalMs, float amplitude,
        long startFrame, long submitQpc);

    /// <summary>
    /// Handle-free: it reads a wide interleaved buffer, applies the given program config and writes
    /// the result to main.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_compose_probe(
        float* wide, int frames, int channels, SsAudioBgmProgramConfig* config, float* main);

    /// <summary>
    /// Owns a native speed/pitch object. The runtime calls ReleaseHandle exactly once when the
    /// handle is disposed or finalized and is not invalid.
    /// </summary>
    public sealed class BgmSpeedPitchHandle : SafeHandle
    {
        /// <summary>
        /// The parameterless constructor lets the marshaller build the wrapper when
        /// ss_bgm_speed_pitch_create returns it; ownsHandle true means disposal frees the native
        /// object.
        /// </summary>
        public BgmSpeedPitchHandle() : base(IntPtr.Zero, true) { }

        /// <summary>
        /// A zero handle counts as invalid, so ReleaseHandle is skipped when create returned null.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// Passes the raw handle to a destroy import that takes nint, not this type, because the
        /// SafeHandle is already being released. Returning true reports success, since the destroy
        /// import returns void.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            ss_bgm_speed_pitch_destroy(handle);
            return true;
        }
    }

    /// <summary>
    /// Same ownership pattern as BgmSpeedPitchHandle, for the vocal-cancel object and its own
    /// destroy export.
    /// </summary>
    public sealed class BgmVocalCancelHandle : SafeHandle
    {
        public BgmVocalCancelHandle() : base(IntPtr.Zero, true) { }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            ss_bgm_vocal_cancel_destroy(handle);
            return true;
        }
    }

    /// <summary>
    /// Returning a SafeHandle subclass makes the marshaller wrap the raw result. Imports that take
    /// the handle as a parameter keep it referenced for the duration of each call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern BgmSpeedPitchHandle ss_bgm_speed_pitch_create();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ss_bgm_speed_pitch_destroy(nint handle);

    /// <summary>
    /// Speed/pitch calls take the SafeHandle, so the object cannot be freed while a call is
    /// running.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_speed_pitch_configure(BgmSpeedPitchHandle handle, int sampleRate, int channels);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_speed_pitch_set_parameters(BgmSpeedPitchHandle handle, double speed, int semitones);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_speed_pitch_reset(BgmSpeedPitchHandle handle);

    /// <summary>
    /// Both arguments are SafeHandles; the marshaller keeps both referenced during the copy.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_speed_pitch_copy_from(BgmSpeedPitchHandle handle, BgmSpeedPitchHandle src);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_speed_pitch_is_bypass(BgmSpeedPitchHandle handle);

    /// <summary>
    /// Returns a double directly, not a status int.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern double ss_bgm_speed_pitch_buffered_source_frames(BgmSpeedPitchHandle handle);

    /// <summary>
    /// Counts are in floats, not frames. producedFloats and needFloats come back as out ints
    /// alongside the int result; the two BgmSpeedPitch* constants below name the results 0 and 1.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_bgm_speed_pitch_read(BgmSpeedPitchHandle handle, float* dest, int destFloats,
        out int producedFloats, out int needFloats);

    /// <summary>
    /// Pushes floats, counted as floats and not frames, into the speed/pitch object.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_bgm_speed_pitch_push_input(BgmSpeedPitchHandle handle, float* input, int floats);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern BgmVocalCancelHandle ss_bgm_vocal_cancel_create();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ss_bgm_vocal_cancel_destroy(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_bgm_vocal_cancel_reset(BgmVocalCancelHandle handle);

    /// <summary>
    /// Processes buffer in place over totalFloats values. The five gains match the Vc* fields of
    /// SsAudioBgmProgramConfig, and reduceReverb is an int flag.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_bgm_vocal_cancel_apply(BgmVocalCancelHandle handle, float* buffer, int totalFloats,
        int channels, int sampleRate, float amount, float fundamentalGain, float coreGain, float presenceGain,
        float sideReverbGain, int reduceReverb);

    /// <summary>
    /// Reads source from sourceOffsetFrames and writes bands from bandOffsetFrames; each buffer is
    /// bounded by its own float count.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_bgm_vocal_cancel_compute_bands(BgmVocalCancelHandle handle, float* source,
        int sourceFloats, int sourceOffsetFrames, int frames, int channels, int sampleRate, float* bands,
        int bandsFloats, int bandOffsetFrames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_program_stage(nint handle, SsAudioBgmProgramConfig* config);

    /// <summary>
    /// Writes and resets carry an int generation, the same type as
    /// SsAudioBgmProgramConfig.Generation.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_program_write(nint handle, float* interleaved, int frames, int generation);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ss_audio_bgm_program_reset(nint handle, int generation);

    /// <summary>
    /// Adds an array of marks with markCount; BgmMarksPerWriteMax names the limit of 8.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_program_write_marked(nint handle, float* interleaved, int frames,
        int generation, SsAudioBgmProgramMark* marks, int markCount);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_program_set_stamp_state(nint handle, SsAudioBgmStampState* state);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ss_audio_bgm_stamp_status(nint handle, SsAudioBgmStampStatus* dest);

    /// <summary>
    /// Scans for the first zero byte but never past maxLength, then decodes that many bytes. With
    /// "abc" followed by a zero in a 64-byte buffer, n is 3 and the result is "abc"; with no zero,
    /// all maxLength bytes are decoded. p must be readable for maxLength bytes.
    /// </summary>
    public static unsafe string ReadUtf8(byte* p, int maxLength)
    {
        var n = 0; while (n < maxLength && p[n] != 0) n++;
        return Encoding.UTF8.GetString(p, n);
    }

    /// <summary>
    /// Copies at most capacity − 1 bytes and zero-fills the rest, so for a positive capacity the
    /// buffer always ends in a terminator. For example, "hello" with capacity 4 gives bytes "hel"
    /// and one zero. A null value is treated as empty, which zero-fills the whole buffer.
    /// </summary>
    public static unsafe void WriteUtf8(byte* dest, int capacity, string value)
    {
        var b = Encoding.UTF8.GetBytes(value ?? "");
        var n = Math.Min(b.Length, capacity - 1);
        for (var i = 0; i < n; i++) dest[i] = b[i];
        for (var i = n; i < capacity; i++) dest[i] = 0;
    }

    /// <summary>
    /// Maps codes 1–4 to fixed labels; 0, negative and any other value fall to "none".
    /// </summary>
    public static string WasapiPathName(int path) => path switch
    {
        1 => "IAudioClient3", 2 => "IAudioClient3(mix)",
        3 => "legacy", 4 => "exclusive", _ => "none"
    };

    /// <summary>
    /// Cases use the WasapiConvert* constants, so renumbering those updates this mapping too; any
    /// other value yields "unknown".
    /// </summary>
    public static string WasapiConvertName(int convert) => convert switch
    {
        WasapiConvertNone => "none", WasapiConvertOs => "windows",
        WasapiConvertNative => "native", _ => "unknown"
    };

    /// <summary>
    /// Scans like ReadUtf8 but returns the empty string literal when the first byte is zero, before
    /// calling the decoder.
    /// </summary>
    public static unsafe string Utf8Z(byte* p, int capacity)
    {
        var n = 0;
        while (n < capacity && p[n] != 0) n++;
        return n > 0 ? Encoding.UTF8.GetString(p, n) : "";
    }

    /// <summary>
    /// BgmProgramGroups is 6 and BgmProgramVcRev is 1. The two speed/pitch result codes are 0 and
    /// 1.
    /// </summary>
    public const int BgmSpeedPitchDone = 0;
    public const int BgmSpeedPitchNeedInput = 1;
    public const int BgmProgramGroups = 6;
    public const uint BgmProgramVcRev = 1;
    /// <summary>
    /// Mark kinds 0–2 for SsAudioBgmProgramMark.Kind. BgmMarkHasState is a flag bit, and
    /// BgmMarksPerWriteMax bounds one write_marked call.
    /// </summary>
    public const int BgmMarkSegmentStart = 0;
    public const int BgmMarkWrap = 1;
    public const int BgmMarkStateUpdate = 2;
    public const uint BgmMarkHasState = 1;
    public const int BgmMarksPerWriteMax = 8;
    /// <summary>
    /// Four distinct bits (1, 2, 4, 8) for stamp Flags words.
    /// </summary>
    public const uint BgmStampEnable = 1;
    public const uint BgmStampPaused = 2;
    public const uint BgmStampNotSending = 4;
    public const uint BgmStampBuildRev = 8;

    /// <summary>
    /// An array element with its own Size/Version header. FrameInWrite is an int frame index within
    /// one write_marked call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBgmProgramMark
    {
        public uint Size, Version;
        public int FrameInWrite, Kind;
        public uint Flags, SegStart, Offset, Rev, SongTag, Reserved;
    }

    /// <summary>
    /// Six uints, 24 bytes, passed to ss_audio_bgm_program_set_stamp_state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBgmStampState
    {
        public uint Size, Version, Flags, Rev, SongTag, Reserved;
    }

    /// <summary>
    /// Filled by ss_audio_bgm_stamp_status. Its long counters start at offset 32, already
    /// 8-aligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioBgmStampStatus
    {
        public uint Size, Version, Flags, Rev, SongTag;
        public int SegmentValid;
        public uint SegStart, Offset;
        public long MarksPushed, MarksDropped, MarksDiscarded, StampedBlocks,
            TruncatedBlocks, UnknownFrames;
        public uint SegRev, VcRev;
    }

    /// <summary>
    /// Filled by ss_wasapi_render_get_obs_diagnostics. Channel is a fixed text buffer of
    /// ObsChannelLen bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsObsSinkDiagnostics
    {
        public uint Size, Version;
        public int Opened, Running, FramesPerTick, SampleRate, MmcssRegistered,
            MaxTickGapUs;
        public uint Session;
        public int ReaderSeen, ReaderAgeMs, ReaderLatencyUs;
        public uint ReaderPid, ReaderVersion;
        public long Ticks, ClockResyncs, FramesWritten, ReaderFrames,
            ReaderDropFrames, ReaderResyncs;
        public fixed byte Channel[ObsChannelLen];
    }

    /// <summary>
    /// Filled by ss_wasapi_render_get_rtmp_diagnostics. It ends in two fixed MsgLen text buffers;
    /// decode them with Utf8Z or ReadUtf8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsRtmpSinkDiagnostics
    {
        public uint Size, Version;
        public int State, PublishRequested, LastErrorKind, LastWsaError;
        public long ConnectAttempts, PublishCount, Reconnects, PublishingMs,
            BytesSent, AudioFramesSent, VideoFramesSent, AudioFramesEncoded,
            QueueDropEvents, QueueDropFrames, QueueOverflowDrops, SendStalls,
            ClockTicks, ClockResyncs, EncodeFailures;
        public int QueueDepthMs, QueueMaxDepthMs, MaxSendBlockMs, EncodeMaxUs,
            AacBitrate, VideoMode, SampleRate, FramesPerTick,
            ServerWindowAckSize, ServerChunkSize, NextRetryMs,
            ConsecutiveRejections, MmcssRegistered, BlackGopBytes;
        public fixed byte ServerHost[MsgLen];
        public fixed byte LastServerMessage[MsgLen];
    }

    /// <summary>
    /// Sizes SsWasapiRenderConfig.ObsChannel and SsObsSinkDiagnostics.Channel at 32 bytes; both
    /// uses come before this line in the file.
    /// </summary>
    public const int ObsChannelLen = 32;

    /// <summary>
    /// All int and float fields, staged through ss_audio_stage_vc_params.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SsAudioVcParams
    {
        public uint Size;
        public uint Version;
        public int Enabled;
        public float PitchSemitones;
        public float FormantSemitones;
        public float PitchSmoothing;
        public float VoiceSensitivity;
        public int ResponseMode;
        public int VoiceRange;
        public int AnalysisBlockSize;
        public int AperiodicGate;
        public int DrySuppression;
        public float EpochVeto;
    }

    /// <summary>
    /// Filled by ss_audio_get_wasapi_duplex_diagnostics. RenderPath and CapturePath are int codes,
    /// and WasapiPathName gives labels for codes 1–4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SsWasapiDuplexDiagnostics
    {
        public uint Size, Version;
        public int FramesPerBlock, RenderPath, CapturePath, RenderPeriodFrames,
            CapturePeriodFrames, RenderBufferFrames, CaptureBufferFrames,
            RenderMixSampleRate, CaptureMixSampleRate, RenderMixChannels,
            CaptureMixChannels, RenderClient3MinPeriodFrames, CaptureClient3MinPeriodFrames,
            RenderClient3ConvertHr, CaptureClient3ConvertHr, Running, Faulted,
            LastHresult, FifoFillFrames, FifoTargetFrames, FifoMinFillFrames,
            FifoMaxFillFrames, FifoCapacityFrames, MaxRenderWakeGapUs;
        public long RenderEvents, CaptureEvents, Blocks, CaptureFrames,
            CaptureUnderruns, CaptureOverflows, CaptureSlipDrops, CaptureSlipInserts,
            CaptureResyncs, CaptureSettleJumps, CaptureDiscontinuities,
            CaptureSilentPackets, RenderDryEvents;
        /// <summary>
        /// Two fixed name buffers of NameLen bytes, followed by more ints and a long.
        /// </summary>
        public fixed byte CaptureName[NameLen];
        public fixed byte RenderName[NameLen];
        public int RenderPolling, RenderLowWaterFrames, RenderStepFrames,
            CaptureBurstFrames, RenderMinPaddingFrames, RenderStallRestarts,
            CaptureStreamSampleRate, CaptureConvert;
        public long CapturePositionSkippedFrames;
        public int CaptureMaxDrainFrames, Reserved81;
    }
}
