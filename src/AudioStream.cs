/*
 * Buffers one incoming stream of 16-bit PCM packets between a receive path that calls Enqueue and
 * an output that calls GetSamplesAsShort. Both sides are serialized by lockObj around a packet
 * FIFO, a partly read head packet and a running frame count. Enqueue checks sequence counters,
 * rebuilds one lost packet from carried previous audio, trims audio owed after concealment, drains
 * excess and retunes the jitter target. Each read walks mute, concealment holdoff, low-water
 * guard, rebuffering, drains, overrun, phase alignment, delay steps and the queue servo before it
 * reads, crossfades and synthesizes gaps. Results pass through CheckAndReturn, which smooths
 * discontinuities and feeds diagnostic waveform and event rings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PribeZa
{
    public class AudioStream
    {
        /// <summary>
        /// Shared by every instance. All tick arithmetic here (enqueue gaps, trip ages, rate
        /// buckets) uses its ElapsedTicks, and whole seconds come from ElapsedTicks /
        /// Stopwatch.Frequency.
        /// </summary>
        static readonly Stopwatch sw = Stopwatch.StartNew();

        /// <summary>
        /// Static, so one rate serves every stream. It converts between frames and milliseconds
        /// throughout, and several paths substitute 48000 or 1 when it is zero or negative.
        /// </summary>
        public static int SampleRate { get; set; } = 48000;
        public static byte BitsPerSample { get; set; } = 16;
        public byte Channels { get; set; } = 1;
        public string Name { get; set; } = "";
        public string BufferLogKey { get; set; } = "";
        /// <summary>
        /// Holds packets that no read has touched yet. The packet being read sits in pendingPacket,
        /// with pendingConsumedSamples frames of it already used, and totalSampleCount holds the
        /// unread frames across both. Enqueue, ReadFromQueue, DropFrontSamples and Dequeue each
        /// adjust all three together to keep that sum true.
        /// </summary>
        Queue<AudioPacket> audioPackets = new Queue<AudioPacket>();
        /// <summary>
        /// Guards the queue and nearly all playback state. Monitor locks are re-entrant, and the
        /// code re-enters: the nested FEC Enqueue and the DropFrontSamples calls made from inside
        /// GetSamplesAsShort both take this lock again.
        /// </summary>
        readonly object lockObj = new object();
        AudioPacket pendingPacket;
        int pendingConsumedSamples;
        /// <summary>
        /// Counted in frames (per-channel samples). Enqueue turns a frame drop into bytes as frames
        /// × bytes per sample × channels.
        /// </summary>
        int totalSampleCount;
        bool hasStartedPlayback;
        /// <summary>
        /// Frames of synthetic audio played during concealment that the next arriving audio still
        /// owes. Enqueue trims that many frames off incoming packets to pay it back. It grows on
        /// each synthesis, is capped by GetPlcSyntheticLimitSamples, and is cancelled when the
        /// queue is already below target.
        /// </summary>
        int skipSamplesDebt;
        /// <summary>
        /// Counts consecutive reads spent above the drain threshold on the slow drain path. Every
        /// 16th such read drops one frame and the count restarts.
        /// </summary>
        int softDrainPaceCounter;
        PeerSeqRestartDetector seqRestart;
        /// <summary>
        /// -1 means no level has been recorded since the last GetAndResetQueueStats. Levels are
        /// only noted while waveform capture is requested.
        /// </summary>
        int queueStatMinSamples = -1;
        int queueStatMaxSamples = -1;
        float volume = 1.0f;
        bool isMuted;
        public bool IsMuted { get => isMuted; set => isMuted = value; }
        public float Volume { get => volume; set => volume = value; }
        readonly ChannelStrip strip = new ChannelStrip();
        public ChannelStrip Strip => strip;
        private ChannelStrip preStrip;
        public ChannelStrip PreStrip => preStrip;
        /// <summary>
        /// Created on the first call and kept afterwards. Until then PreStrip is null, which
        /// IsPanOffCenter tolerates.
        /// </summary>
        public ChannelStrip EnsurePreStrip() => preStrip ?? (preStrip = new ChannelStrip());
        private volatile float reverbSend = 0f;
        public float ReverbSend { get => reverbSend; set => reverbSend = value; }
        public bool PeerSettingsApplied { get; set; }
        public PlateReverb Reverb { get; set; }
        public int ReverbTailRemaining;
        /// <summary>
        /// Zero or less turns off the buffer budget caps in Enqueue and the MaxBufferSamples terms
        /// of the drain and overrun thresholds.
        /// </summary>
        public int MaxBufferSamples { get; set; }
        public int HardQueueLimitSamples { get; set; }
        const int VisTailLength = 128;
        /// <summary>
        /// Holds channel 0 of the most recent 2048 output frames and is written only while
        /// PlcVisCaptureEnabled. CaptureDropContext takes its newest 960 entries as the prefix of a
        /// late-drop capture. RecentPlaybackRingSamples must match this length, because the modulo
        /// arithmetic uses the constant.
        /// </summary>
        readonly short[] recentPlaybackRing = new short[2048];
        const int RecentPlaybackRingSamples = 2048;
        int recentPlaybackRingWrite;
        bool recentPlaybackRingFilled;
        /// <summary>
        /// Interleaved copy of the last 16 to 128 frames of a normal read, refreshed only while
        /// visual capture is on. Underrun captures use it as the audio just before the gap.
        /// </summary>
        short[] lastReadTail;
        public bool PlcEnabled { get => false; set { } }
        /// <summary>
        /// Process-wide switch. Waveform capture also needs the per-instance
        /// SyncMonitorWaveformCaptureRequested, and every append and event path checks both.
        /// </summary>
        static volatile bool syncMonitorWaveformCaptureEnabled = false;
        public static bool SyncMonitorWaveformCaptureEnabled
        {
            get => syncMonitorWaveformCaptureEnabled;
            set => syncMonitorWaveformCaptureEnabled = value;
        }
        private volatile bool syncMonitorWaveformCaptureRequested = false;
        public bool SyncMonitorWaveformCaptureRequested
        {
            get => syncMonitorWaveformCaptureRequested;
            set
            {
                // The rings are allocated before the flag is written. They are never released when
                // the flag goes false, so later requests reuse the same rings and their old
                // contents.
                if (value)
                {
                    if (syncMonitorWaveformRing == null)
                        syncMonitorWaveformRing = new SegmentedShortRing(SyncMonitorWaveformRingSamples);
                    if (syncMonitorInputRing == null)
                        syncMonitorInputRing = new SegmentedShortRing(SyncMonitorWaveformRingSamples);
                }
                syncMonitorWaveformCaptureRequested = value;
            }
        }
        private volatile bool syncMonitorEventCaptureRequested = false;
        public bool SyncMonitorEventCaptureRequested
        {
            get => syncMonitorEventCaptureRequested;
            set => syncMonitorEventCaptureRequested = value;
        }
        /// <summary>
        /// One ring entry is kept per 8 frames. With 96000 entries a ring spans 768000 frames,
        /// which is 16 seconds at 48000 Hz. At most 128 events are kept, and the oldest is removed
        /// first.
        /// </summary>
        const int SyncMonitorWaveformCaptureStride = 8;
        const int SyncMonitorWaveformRingSamples = 96000;
        const int SyncMonitorWaveformEventCapacity = 128;
        SegmentedShortRing syncMonitorWaveformRing;
        int syncMonitorWaveformRingWrite;
        bool syncMonitorWaveformRingFilled;
        int syncMonitorWaveformStrideCursor;
        /// <summary>
        /// Counts every output frame appended, not ring entries, so it is the frame timeline on
        /// which events and snapshot StartFrame/EndFrame are measured.
        /// </summary>
        long syncMonitorWaveformTotalFrames;
        readonly object syncMonitorWaveformLock = new object();
        readonly Queue<SyncMonitorWaveformEvent> syncMonitorWaveformEvents = new Queue<SyncMonitorWaveformEvent>();
        SegmentedShortRing syncMonitorInputRing;
        int syncMonitorInputRingWrite;
        bool syncMonitorInputRingFilled;
        int syncMonitorInputStrideCursor;
        long syncMonitorInputTotalFrames;
        /// <summary>
        /// Kind, context and frame of the last recorded event. They are compared so that an
        /// identical event at the same frame is not stored twice.
        /// </summary>
        long syncMonitorLastEventFrame = long.MinValue;
        string syncMonitorLastEventKind = "";
        string syncMonitorLastEventContext = "";
        /// <summary>
        /// Result of a waveform read. Samples may be a caller-supplied buffer longer than the data,
        /// so SampleCount gives the valid prefix. SourceSampleCount is how many ring entries were
        /// folded into it; for example, 6000 entries reduced to 1000 samples give SampleCount 1000
        /// and SourceSampleCount 6000.
        /// </summary>
        public sealed class SyncMonitorWaveformSnapshot
        {
            public SyncMonitorWaveformSnapshot(short[] samples, long startFrame, long endFrame, IReadOnlyList<SyncMonitorWaveformEvent> events, int sourceSampleCount = 0, int sampleCount = -1)
            {
                Samples = samples;
                StartFrame = startFrame;
                EndFrame = endFrame;
                Events = events;
                // A negative sampleCount means all of Samples; a larger one is cut down to the
                // array length.
                SampleCount = sampleCount >= 0 ? Math.Min(sampleCount, samples.Length) : samples.Length;
                SourceSampleCount = sourceSampleCount > 0 ? sourceSampleCount : SampleCount;
            }
            public short[] Samples { get; }
            public int SampleCount { get; }
            public long StartFrame { get; }
            public long EndFrame { get; }
            public IReadOnlyList<SyncMonitorWaveformEvent> Events { get; }
            public int SourceSampleCount { get; }
        }

        public sealed class SyncMonitorWaveformEvent
        {
            public SyncMonitorWaveformEvent(long frame, string kind, string context)
            {
                Frame = frame;
                Kind = kind;
                Context = context;
            }

            public long Frame { get; }
            public string Kind { get; }
            public string Context { get; }
        }

        /// <summary>
        /// Ring storage split into 16384-entry arrays instead of one long array. For 96000 entries
        /// that is (96000 + 16383) / 16384 = 6 segments, the last holding 96000 − 5 × 16384 =
        /// 14080. The indexer does not wrap, so callers reduce indices modulo Length first.
        /// </summary>
        sealed class SegmentedShortRing
        {
            const int SegmentSamples = 16384;
            readonly short[][] segments;

            public SegmentedShortRing(int length)
            {
                // A length of zero or less still yields one entry, so there is always at least one
                // segment.
                Length = Math.Max(1, length);
                int segmentCount = (Length + SegmentSamples - 1) / SegmentSamples;
                segments = new short[segmentCount][];
                for (int i = 0; i < segmentCount; i++)
                    segments[i] = new short[Math.Min(SegmentSamples, Length - i * SegmentSamples)];
            }

            public int Length { get; }

            public short this[int index]
            {
                get => segments[index / SegmentSamples][index % SegmentSamples];
                set => segments[index / SegmentSamples][index % SegmentSamples] = value;
            }
        }

        /// <summary>
        /// The channel count is stored as a byte, so values above 255 wrap.
        /// </summary>
        public AudioStream(int channels = 1)
        {
            Channels = (byte)channels;
        }

        bool useLpcPitchPlc = true;
        public bool UseLpcPitchPlc
        {
            get => useLpcPitchPlc;
            set 
            { 
                useLpcPitchPlc = value;
                // needsWarmUp is judged before EnsureAudioRepair, because afterwards the instance
                // always matches Channels and the rate; only a newly built or replaced instance is
                // warmed. Turning the flag off keeps the instance, and PlcEffective then stops
                // concealment.
                if (value)
                {
                    lock (lockObj)
                    {
                        bool needsWarmUp = audioRepair == null ||
                                           audioRepairChannels != Channels ||
                                           audioRepair.SampleRate != (SampleRate <= 0 ? 48000 : SampleRate);
                        EnsureAudioRepair(Channels);
                        if (needsWarmUp) WarmUpAudioRepair();
                    }
                }
            }
        }
        AudioRepair audioRepair;
        int audioRepairChannels;
        /// <summary>
        /// Last frame handed out by CheckAndReturn, one value per channel. Boundary blends start
        /// from it and low-water fades decay from it. A length different from the channel count
        /// means there is no usable history.
        /// </summary>
        short[] lastOutputSamples = Array.Empty<short>();

        const int CachedResultBufferSlotCount = 4;
        /// <summary>
        /// Up to four recently used result arrays, matched by exact length in
        /// GetCachedResultBuffer. An array returned from GetSamplesAsShort can be one of these, and
        /// a later read needing the same length writes into it again.
        /// </summary>
        readonly short[][] cachedResultBuffers = new short[][]
        {
            Array.Empty<short>(),
            Array.Empty<short>(),
            Array.Empty<short>(),
            Array.Empty<short>()
        };
        int cachedResultBufferReplaceIndex;

        float[] phaseAlignLeadBuffer;
        public int StreamPopCount { get; private set; }
        public string LastPopEvent { get; private set; } = "";

        /// <summary>
        /// Static callback that receives the stream name, event type and junction index. Exceptions
        /// thrown by it are swallowed.
        /// </summary>
        public static Action<string, string, int> OnPlcEvent { get; set; }
        static volatile bool plcVisCaptureEnabled = false;
        public static bool PlcVisCaptureEnabled
        {
            get => plcVisCaptureEnabled;
            set => plcVisCaptureEnabled = value;
        }
        /// <summary>
        /// Keeps the newest capture per event type. PlcVisLatestType names the type stored last,
        /// which the "all" filter and the PlcVisBefore/After properties read.
        /// </summary>
        readonly Dictionary<string, PlcVisData> plcVisMap = new Dictionary<string, PlcVisData>();
        public string PlcVisLatestType { get; private set; } = "";
        void NotifyPlcEvent(string type, int junctionIndex)
        {
            try { OnPlcEvent?.Invoke(Name, type, junctionIndex); } catch {}
        }
        public PlcVisData GetPlcVis(string filterType)
        {
            if (filterType == "all")
            {
                return plcVisMap.TryGetValue(PlcVisLatestType, out var l) ? l : null;
            }
            return plcVisMap.TryGetValue(filterType, out var v) ? v : null;
        }
        public short[] PlcVisBefore => plcVisMap.TryGetValue(PlcVisLatestType, out var v) ? v.Before : null;
        public short[] PlcVisAfter => plcVisMap.TryGetValue(PlcVisLatestType, out var v) ? v.After : null;
        public string PlcVisType => PlcVisLatestType;
        public class PlcVisData
        {
            public short[] Before, After;
            public string Type = "";
            public int JunctionIndex = -1;
            public int JunctionIndex2 = -1;
        }
        /// <summary>
        /// Stores a capture only while PlcVisCaptureEnabled, but the callback fires either way.
        /// </summary>
        void SetPlcVis(short[] before, short[] after, int channels, string type, int junctionIndex = -1, int junctionIndex2 = -1)
        {
            if (PlcVisCaptureEnabled)
            {
                var d = new PlcVisData
                {
                    Before = ExtractChannel0(before, channels),
                    After = ExtractChannel0(after, channels),
                    Type = type,
                    JunctionIndex = junctionIndex,
                    JunctionIndex2 = junctionIndex2
                };
                plcVisMap[type] = d;
                PlcVisLatestType = type;
            }
            NotifyPlcEvent(type, junctionIndex);
        }
        /// <summary>
        /// Returns channel 0 as a new array; mono input is cloned, so the stored capture never
        /// shares the caller's array. For example, 8 interleaved stereo values give 4 left samples.
        /// </summary>
        static short[] ExtractChannel0(short[] interleaved, int channels)
        {
            if (channels <= 1) return (short[])interleaved.Clone();
            int n = interleaved.Length / channels;
            var mono = new short[n];
            for (int i = 0; i < n; i++) mono[i] = interleaved[i * channels];
            return mono;
        }

        short[] recoveryBefore, recoveryAfter;
        int recoveryJunction1 = -1, recoveryJunction2 = -1;
        int recoveryWritePos;
        int recoveryChannels = 1;

        /// <summary>
        /// Builds the mono before/after pair for an underrun recovery. The layout is the previous
        /// read's tail, then the gap (zeros in Before, synthesized audio in After), then room for
        /// RepairXfadeFrames crossfade frames that AppendRecoveryXfadeSample fills as later reads
        /// blend. For example, a 128-frame tail and 100 missing frames give 468 slots, with
        /// junctions at 128 and 228 and writing resuming at 228.
        /// </summary>
        void BeginRecoveryCapture(short[] synthInterleaved, int synthStartFrame, int missingFrames, int channels)
        {
            if (!PlcVisCaptureEnabled) return;
            int prefixFrames = lastReadTail != null ? lastReadTail.Length / Math.Max(1, channels) : 0;
            int captureFrames = prefixFrames + missingFrames + RepairXfadeFrames;
            recoveryBefore = new short[captureFrames];
            recoveryAfter = new short[captureFrames];
            recoveryChannels = channels;
            if (lastReadTail != null && prefixFrames > 0)
            {
                for (int i = 0; i < prefixFrames; i++)
                {
                    short s = lastReadTail[i * channels];
                    recoveryBefore[i] = s;
                    recoveryAfter[i] = s;
                }
            }
            recoveryJunction1 = prefixFrames;
            recoveryJunction2 = prefixFrames + missingFrames;
            recoveryWritePos = prefixFrames;
            for (int i = 0; i < missingFrames; i++)
            {
                recoveryBefore[recoveryWritePos + i] = 0;
                recoveryAfter[recoveryWritePos + i] = synthInterleaved[(synthStartFrame + i) * channels];
            }
            recoveryWritePos += missingFrames;
        }

        void AppendRecoveryXfadeSample(short rawSample, short mixedSample)
        {
            // Does nothing without an open capture, and stops once the array is full. Slots that
            // are never reached stay zero.
            if (recoveryBefore == null || recoveryAfter == null) return;
            if (recoveryWritePos >= recoveryBefore.Length) return;
            recoveryBefore[recoveryWritePos] = rawSample;
            recoveryAfter[recoveryWritePos] = mixedSample;
            recoveryWritePos++;
        }

        /// <summary>
        /// Runs when the crossfade ends. With capture disabled there are no arrays and only the
        /// event fires. Otherwise copies are published under "underrun-recovery" and the capture
        /// state is cleared for the next episode.
        /// </summary>
        void FinalizeRecoveryCapture()
        {
            if (recoveryBefore == null || recoveryAfter == null)
            {
                NotifyPlcEvent("underrun-recovery", -1);
                return;
            }
            var d = new PlcVisData
            {
                Before = (short[])recoveryBefore.Clone(),
                After = (short[])recoveryAfter.Clone(),
                Type = "underrun-recovery",
                JunctionIndex = recoveryJunction1,
                JunctionIndex2 = recoveryJunction2
            };
            plcVisMap["underrun-recovery"] = d;
            PlcVisLatestType = "underrun-recovery";
            try { OnPlcEvent?.Invoke(Name, "underrun-recovery", recoveryJunction1); } catch {}
            recoveryBefore = null;
            recoveryAfter = null;
            recoveryWritePos = 0;
            recoveryJunction1 = -1;
            recoveryJunction2 = -1;
        }

        const int DropVisPrefixSamples = 960;
        const int DropVisHeadSamples = 960;
        short[] dropVisBefore;
        short[] dropVisAfter;
        int dropVisJunction = -1;
        bool dropVisPending;
        int dropVisBeforeWrite;
        int dropVisAfterWrite;

        /// <summary>
        /// Copies channel 0 of a packet into dst starting at writeFrame, stops when dst is full,
        /// and returns the next write position.
        /// </summary>
        static int AppendCh0(short[] dst, int writeFrame, AudioPacket packet, int channels)
        {
            var mono = packet.GetSamplesAsShort(channels);
            int frames = mono.Length / Math.Max(1, channels);
            int room = dst.Length - writeFrame;
            int copy = Math.Min(frames, room);
            for (int i = 0; i < copy; i++) dst[writeFrame + i] = mono[i * channels];
            return writeFrame + copy;
        }

        /// <summary>
        /// Builds a late-drop picture. The first dropped packet of an episode starts it: 960 frames
        /// of recently played audio as a prefix, then the dropped audio appended to Before. The
        /// next kept packet is appended to After by FinalizeDropCaptureWith, and further drops
        /// while pending keep extending Before. Both arrays hold 1920 frames, and the capture is
        /// published only when both are full.
        /// </summary>
        void CaptureDropContext(AudioPacket droppedPacket, int channels)
        {
            if (!PlcVisCaptureEnabled)
            {
                // With capture off, dropVisPending only limits the notification to one per run of
                // drops. The next kept packet clears it through FinalizeDropCaptureWith.
                if (!dropVisPending)
                {
                    dropVisPending = true;
                    NotifyPlcEvent("late-drop", -1);
                }
                return;
            }
            if (dropVisPending && dropVisBefore != null)
            {
                if (dropVisBeforeWrite < dropVisBefore.Length)
                    dropVisBeforeWrite = AppendCh0(dropVisBefore, dropVisBeforeWrite, droppedPacket, channels);
                TryFinalizeDropCaptureIfFull();
                return;
            }

            var beforeHead = new short[DropVisPrefixSamples];
            // The prefix is right-aligned, so if the ring holds fewer than 960 frames the start of
            // the prefix stays zero.
            int ringCount = recentPlaybackRingFilled ? RecentPlaybackRingSamples : recentPlaybackRingWrite;
            int prefixTake = Math.Min(DropVisPrefixSamples, ringCount);
            if (prefixTake > 0)
            {
                int destStart = DropVisPrefixSamples - prefixTake;
                for (int i = 0; i < prefixTake; i++)
                {
                    // Walks back from the write position with wrap. For example, write position
                    // 100 with 960 frames wanted starts at (100 − 960 + 2048) % 2048 = 1188.
                    int src = (recentPlaybackRingWrite - prefixTake + i + RecentPlaybackRingSamples) % RecentPlaybackRingSamples;
                    beforeHead[destStart + i] = recentPlaybackRing[src];
                }
            }
            int maxAfterFrames = DropVisPrefixSamples + DropVisHeadSamples;
            dropVisBefore = new short[maxAfterFrames];
            dropVisAfter = new short[maxAfterFrames];
            Array.Copy(beforeHead, 0, dropVisBefore, 0, DropVisPrefixSamples);
            Array.Copy(beforeHead, 0, dropVisAfter, 0, DropVisPrefixSamples);
            dropVisJunction = DropVisPrefixSamples;
            dropVisBeforeWrite = DropVisPrefixSamples;
            dropVisAfterWrite = DropVisPrefixSamples;
            dropVisPending = true;
            dropVisBeforeWrite = AppendCh0(dropVisBefore, dropVisBeforeWrite, droppedPacket, channels);
            TryFinalizeDropCaptureIfFull();
        }

        /// <summary>
        /// Called for the first packet kept after drops. Without arrays (capture off) it just ends
        /// the episode; otherwise the kept audio fills After.
        /// </summary>
        void FinalizeDropCaptureWith(AudioPacket nextPacket, int channels)
        {
            if (!dropVisPending || dropVisBefore == null || dropVisAfter == null)
            {
                dropVisPending = false;
                return;
            }
            if (dropVisAfterWrite < dropVisAfter.Length)
                dropVisAfterWrite = AppendCh0(dropVisAfter, dropVisAfterWrite, nextPacket, channels);
            TryFinalizeDropCaptureIfFull();
        }

        /// <summary>
        /// Publishes only when both Before and After are full. Until then the capture stays pending
        /// and later packets keep filling it.
        /// </summary>
        void TryFinalizeDropCaptureIfFull()
        {
            if (dropVisBefore == null || dropVisAfter == null) return;
            if (dropVisBeforeWrite < dropVisBefore.Length) return;
            if (dropVisAfterWrite < dropVisAfter.Length) return;
            var d = new PlcVisData
            {
                Before = (short[])dropVisBefore.Clone(),
                After = (short[])dropVisAfter.Clone(),
                Type = "late-drop",
                JunctionIndex = dropVisJunction,
                JunctionIndex2 = -1
            };
            plcVisMap["late-drop"] = d;
            PlcVisLatestType = "late-drop";
            try { OnPlcEvent?.Invoke(Name, "late-drop", dropVisJunction); } catch { }
            dropVisBefore = null;
            dropVisAfter = null;
            dropVisJunction = -1;
            dropVisBeforeWrite = 0;
            dropVisAfterWrite = 0;
            dropVisPending = false;
        }

        /// <summary>
        /// Channel 0 of the last 128 or fewer synthesized output frames, as floats in [-1, 1). It
        /// is kept until phase alignment runs on the next read that has enough queued audio.
        /// </summary>
        float[] repairTailMono;
        const int RepairTailLength = 128;
        const int RepairAlignSearch = 96;

        /// <summary>
        /// Upper bound on a crossfade. The actual length per episode is xfadeTotalFrames, and
        /// xfadeRemaining counts it down across reads.
        /// </summary>
        const int RepairXfadeFrames = 240;
        int xfadeTotalFrames;
        int xfadeRemaining;

        short[] precomputedXfadeSynth;
        int precomputedXfadeFrames;

        /// <summary>
        /// Scales by 1/32768 so 16-bit values map into [-1, 1), and takes the last RepairTailLength
        /// frames. An empty input clears the tail, so no alignment is attempted.
        /// </summary>
        void CaptureRepairTail(short[] interleaved, int lenInFrames, int channels)
        {
            int take = Math.Min(RepairTailLength, lenInFrames);
            if (take <= 0) { repairTailMono = null; return; }
            if (repairTailMono == null || repairTailMono.Length != take)
                repairTailMono = new float[take];
            int start = lenInFrames - take;
            for (int i = 0; i < take; i++)
                repairTailMono[i] = interleaved[(start + i) * channels] * (1f / 32768f);
        }

        /// <summary>
        /// Fills dst with upcoming audio without consuming it: the unread part of pendingPacket
        /// first, then queued packets in order, until lookaheadFrames are filled. Returns the frame
        /// count. The caller holds lockObj.
        /// </summary>
        int PeekLeadMono(float[] dst, int lookaheadFrames, int channels)
        {
            int filled = 0;
            var cur = pendingPacket;
            if (cur != null)
                filled = AppendLeadMonoFromPacket(dst, filled, lookaheadFrames, cur, pendingConsumedSamples, channels);
            foreach (var ap in audioPackets)
            {
                if (filled >= lookaheadFrames) break;
                filled = AppendLeadMonoFromPacket(dst, filled, lookaheadFrames, ap, 0, channels);
            }
            return filled;
        }

        /// <summary>
        /// Decodes little-endian 16-bit frames, stepping by the packet's own channel count. When
        /// that count equals the requested one, only channel 0 is taken, matching how the repair
        /// tail is captured; otherwise all channels are averaged. startFrame is in source frames,
        /// and the new fill level is returned.
        /// </summary>
        static int AppendLeadMonoFromPacket(float[] dst, int filled, int lookaheadFrames, AudioPacket ap, int startFrame, int requestChannels)
        {
            var data = ap.Data;
            if (data == null) return filled;
            int srcCh = Math.Max(1, (int)ap.Channels);
            int srcFrames = ap.DataByteLength / (srcCh * 2) - startFrame;
            int take = Math.Min(srcFrames, lookaheadFrames - filled);
            if (take <= 0) return filled;
            for (int i = 0; i < take; i++)
            {
                int baseByte = (startFrame + i) * srcCh * 2;
                short avg;
                if (srcCh == requestChannels)
                {
                    avg = (short)(data[baseByte] | (data[baseByte + 1] << 8));
                }
                else
                {
                    int sum = 0;
                    for (int c = 0; c < srcCh; c++)
                    {
                        int o = baseByte + c * 2;
                        sum += (short)(data[o] | (data[o + 1] << 8));
                    }
                    avg = (short)(sum / srcCh);
                }
                dst[filled + i] = avg * (1f / 32768f);
            }
            return filled + take;
        }

        /// <summary>
        /// Finds how far into the queued audio the synthesized tail reappears. For each offset k up
        /// to 96, it computes the normalized cross-correlation of the tail with the lead audio
        /// starting at k and keeps the best. If the best reaches 0.3 it returns that offset, and
        /// the caller drops that many frames. Returns 0 for tails under 16 frames, under 136 lead
        /// frames, or a near-silent tail.
        /// </summary>
        int EstimatePhaseAlignOffset(int channels)
        {
            if (repairTailMono == null || repairTailMono.Length < 16) return 0;
            int tail = repairTailMono.Length;
            const int LookAhead = RepairAlignSearch + RepairTailLength;
            var lead = phaseAlignLeadBuffer ??= new float[LookAhead];
            int leadFilled = PeekLeadMono(lead, LookAhead, channels);
            if (leadFilled < RepairTailLength + 8) return 0;

            float sumAA = 0;
            for (int i = 0; i < tail; i++) sumAA += repairTailMono[i] * repairTailMono[i];
            if (sumAA < 1e-6f) return 0;

            float bestNcc = -2f;
            int bestK = 0;
            // kMax keeps k + tail within the filled lead. For example, 224 lead frames and a
            // 128-frame tail allow offsets 0 to 96.
            int kMax = Math.Min(RepairAlignSearch, leadFilled - tail);
            for (int k = 0; k <= kMax; k++)
            {
                float dot = 0, sumBB = 0;
                for (int i = 0; i < tail; i++)
                {
                    float a = repairTailMono[i];
                    float b = lead[k + i];
                    dot += a * b;
                    sumBB += b * b;
                }
                // The tail's energy sumAA is fixed, so only the lead window's energy is recomputed
                // per offset. A near-zero denominator scores 0.
                float den = MathF.Sqrt(sumAA * sumBB);
                float ncc = den > 1e-9f ? dot / den : 0f;
                if (ncc > bestNcc) { bestNcc = ncc; bestK = k; }
            }

            if (bestNcc < 0.3f) return 0;
            return bestK;
        }

        public int JitterBufferSamples { get; set; }
        public int StaticBaseJitterSamples { get; private set; }
        /// <summary>
        /// Sets the static base and the live target together. Enqueue later rewrites
        /// JitterBufferSamples from the adaptive estimate, auto-tune or the peer floor.
        /// </summary>
        public void SetStaticBase(int value)
        {
            StaticBaseJitterSamples = value;
            JitterBufferSamples = value;
        }
        public bool AdaptiveJitter { get; set; }
        public bool LimitRebufferToAdaptive { get; set; }
        public bool AddPeerPacketFloor { get; set; }
        public float AdaptiveMultiplier { get; set; } = 3.0f;
        public bool AggressiveDrain { get; set; }
        public bool LowWaterBufferGuard { get; set; }
        public int AdaptiveMinSamples { get; set; }
        public int LastPacketSamples => lastPacketSamples;
        int peerBlockSamples;
        public int PeerBlockSamples => peerBlockSamples;
        /// <summary>
        /// The larger of the peer's announced block size and the last packet's frames, or just the
        /// last packet when no block size has arrived. For example, block 960 and packet 480 give
        /// 960.
        /// </summary>
        int PeerGranularitySamples => peerBlockSamples > 0 ? Math.Max(peerBlockSamples, lastPacketSamples) : lastPacketSamples;
        long lastEnqueueTick;
        int lastPacketSamples;
        double smoothedJitterMs;
        public double SmoothedJitterMs => smoothedJitterMs;
        double maxJitterMs;
        public double MaxJitterMs => maxJitterMs;
        /// <summary>
        /// maxJitterMs halves every MaxJitterHalfLifeSec without new peaks. MaxJitterWeight scales
        /// it against the smoothed value when forming the target, and JitterAlpha is the weight of
        /// each new measurement in the smoothed value.
        /// </summary>
        public double MaxJitterHalfLifeSec { get; set; } = 1.0;
        public double MaxJitterWeight { get; set; } = 0.4;
        const double JitterAlpha = 0.05;
        public int AdaptiveTargetSamples { get; private set; }

        /// <summary>
        /// Lowest one-way delay seen (receive minus send timestamp, in microseconds). It is raised
        /// by 10 µs per second of sender time, so an old minimum is gradually replaced by newer
        /// delays. Jitter is the delay above this floor.
        /// </summary>
        long minDelayUs = long.MaxValue;
        const double MinDelayDriftUsPerSec = 10.0;
        long minDelayLastUpdateUs;

        /// <summary>
        /// Time of the last underrun or overrun. After DecayGraceSec without one, the jitter
        /// estimates shrink by DecayPerSec for every further second.
        /// </summary>
        long lastIncidentTick;
        const double DecayGraceSec = 2.0;
        const double DecayPerSec = 0.92;
        public bool AutoTuneEnabled { get; set; }
        /// <summary>
        /// Auto-tune evaluates windows of at least 5 s. It grows the extra buffer in 5 ms steps up
        /// to 20 ms, and shrinks it only after 15 s without growth.
        /// </summary>
        const double AutoTuneIntervalSec = 5.0;
        const double AutoTuneSettleSec = 15.0;
        const int AutoTuneGrowStepMs = 5;
        const int AutoTuneMaxExtraMs = 20;
        const double AutoTuneShrinkProportion = 0.1;
        const double AutoTuneIdleResetSec = 5.0;
        double _autoTuneTargetUnderrunRate = 0.1;
        public double AutoTuneTargetUnderrunRate
        {
            get => _autoTuneTargetUnderrunRate;
            // A change larger than 0.001 restarts auto-tune from zero extra with a fresh window
            // and growth time.
            set
            {
                if (Math.Abs(_autoTuneTargetUnderrunRate - value) > 0.001)
                {
                    AutoTuneExtraSamples = 0;
                    autoTuneLastTick = 0;
                    autoTuneLastGrowTick = 0;
                }
                _autoTuneTargetUnderrunRate = value;
            }
        }
        public int AutoTuneExtraSamples { get; private set; }
        long autoTuneLastTick;
        long autoTuneBaselineUnderruns;
        long autoTuneLastGrowTick;

        int delaySamples;
        public int DelaySamples
        {
            get => delaySamples;
            // Routes through SetDelaySamples without granting an immediate step.
            set => SetDelaySamples(value, false);
        }
        bool delayAdjustmentPending;

        int followLagSamples;
        public int FollowLagSamples
        {
            get => System.Threading.Volatile.Read(ref followLagSamples);
            set => System.Threading.Volatile.Write(ref followLagSamples, Math.Max(0, value));
        }
        /// <summary>
        /// The float is kept as its 32-bit pattern in an int and converted with BitConverter on
        /// each access. Volatile reads and writes let other threads use it without lockObj.
        /// </summary>
        int followBgmVolumeBits = unchecked((int)0xFFC00000);
        public float FollowBgmVolume
        {
            get => BitConverter.Int32BitsToSingle(System.Threading.Volatile.Read(ref followBgmVolumeBits));
            set => System.Threading.Volatile.Write(ref followBgmVolumeBits, BitConverter.SingleToInt32Bits(value));
        }

        /// <summary>
        /// Negative values become 0. A change after playback has started marks
        /// delayAdjustmentPending, which the read path resolves by servo or by a step.
        /// allowImmediateStep grants delayStepEligible whenever an adjustment is pending, even if
        /// this call changed nothing. The step then needs errors above 480 frames rather than 1920.
        /// </summary>
        public void SetDelaySamples(int value, bool allowImmediateStep)
        {
            int clamped = Math.Max(0, value);
            lock (lockObj)
            {
                if (clamped != delaySamples)
                {
                    delaySamples = clamped;
                    if (hasStartedPlayback)
                        delayAdjustmentPending = true;
                }
                if (allowImmediateStep && delayAdjustmentPending)
                    delayStepEligible = true;
            }
        }
        /// <summary>
        /// The queue level the stream aims for: delay plus jitter buffer, with negatives taken as 0
        /// and the sum saturated at int.MaxValue.
        /// </summary>
        private int GetTargetQueueSamples()
        {
            return AddSamplesClamped(DelaySamples, Math.Max(0, JitterBufferSamples));
        }

        public int TargetQueueSamples => GetTargetQueueSamples();

        /// <summary>
        /// Negatives count as zero and the sum is taken in long, so int.MaxValue + 5 returns
        /// int.MaxValue instead of wrapping.
        /// </summary>
        static int AddSamplesClamped(int left, int right)
        {
            long total = (long)Math.Max(0, left) + Math.Max(0, right);
            return total >= int.MaxValue ? int.MaxValue : (int)total;
        }

        /// <summary>
        /// Starts true, so the first reads wait for the buffer to fill before any audio is played.
        /// </summary>
        bool isBuffering = true;
        public bool IsBuffering => isBuffering;

        /// <summary>
        /// Written by the read path and by UpdateLevelFromStrip, and read by meters without
        /// lockObj; volatile gives those readers the latest value.
        /// </summary>
        volatile float _level;
        volatile float _rawLevel;
        volatile float _levelL;
        volatile float _levelR;
        volatile bool _levelIsStereo;
        public float Level => _level;
        public float RawLevel => _rawLevel;
        public float LevelL => _levelL;
        public float LevelR => _levelR;
        public bool LevelIsStereo => _levelIsStereo;
        volatile byte _sourceChannels = 1;
        public int SourceChannels => _sourceChannels;
        public bool IsPanOffCenter
        {
            get
            {
                if (IsPanOffCenterOf(strip.GetParams())) return true;
                if (IsPanOffCenterOf(preStrip?.GetParams())) return true;
                return false;
            }
        }
        static bool IsPanOffCenterOf(ChannelStripParams p)
        {
            return p != null && p.Enabled && Math.Abs(p.Pan) > 0.0001f;
        }

        public long TotalBytesEnqueued { get; private set; }
        public long LastConsumedTimestamp { get; private set; }
        public long LastConsumedReceiveTimestamp { get; private set; }
        public DateTime LastUpdateTime { get; private set; } = DateTime.MinValue;
        public bool IsDwellMeasurementReliable =>
            !isBuffering && !plcHoldoffActive && !plcAutoSuspended && skipSamplesDebt == 0;

        public long UnderrunCount { get; private set; }
        public long OverrunCount { get; private set; }
        public long RepairCount { get; private set; }
        public long PacketsReceived { get; private set; }

        public bool IsPlcAutoSuspended => plcAutoSuspended;
        public long PlcAutoSuspendCount { get; private set; }

        public long LateDropCount { get; private set; }
        public int SkipSamplesDebt => skipSamplesDebt;
        public bool IsPlcHoldoffActive => plcHoldoffActive;

        public int LastRequestSamples { get; private set; }
        /// <summary>
        /// True when the peer's packets span more than four device requests, for example 960-frame
        /// packets against 120-frame reads (960 &gt; 480). The read path applies the same test to
        /// send such underruns straight to holdoff instead of synthesizing.
        /// </summary>
        public bool IsAsymmetricPeer => LastRequestSamples > 0 && PeerGranularitySamples > LastRequestSamples * 4;
        public long EnqueueDrainCount { get; private set; }
        public long EnqueueDrainSamples { get; private set; }
        public long HardQueueDropCount { get; private set; }
        public long HardQueueDropSamples { get; private set; }
        public long SoftDrainCount { get; private set; }
        public long SoftDrainSamples { get; private set; }
        public long SoftFillCount { get; private set; }
        public long SoftFillSamples { get; private set; }
        public bool QueueServoEnabled { get; set; }
        public double QueueServoErrorSamples => queueServoErrorEwma;
        public bool IsDelayAdjustmentPending => delayAdjustmentPending;
        public long DelayStepDropCount { get; private set; }
        public long DelayStepDropSamples { get; private set; }
        public long DelayStepRebufferCount { get; private set; }
        public long TotalEnqueuedSamples { get; private set; }
        public long TotalReadRequestedSamples { get; private set; }
        /// <summary>
        /// Per-second sums in 120 slots indexed by second % 120. A slot counts only while its
        /// stored second matches, so stale slots need no clearing.
        /// </summary>
        readonly long[] enqRateBucketSecond = new long[120];
        readonly int[] enqRateBucketSamples = new int[120];
        readonly long[] readRateBucketSecond = new long[120];
        readonly int[] readRateBucketSamples = new int[120];
        const int RateBucketCount = 120;
        readonly long[] queueTraceBucketSecond = new long[120];
        readonly int[] queueTraceMin = new int[120];
        readonly int[] queueTraceMax = new int[120];

        /// <summary>
        /// The first sample in a new second reclaims the slot by resetting its sum.
        /// </summary>
        static void AddRateSample(long[] seconds, int[] sums, int samples)
        {
            long now = sw.ElapsedTicks / Stopwatch.Frequency;
            int i = (int)(now % RateBucketCount);
            if (seconds[i] != now)
            {
                seconds[i] = now;
                sums[i] = 0;
            }
            sums[i] += samples;
        }

        /// <summary>
        /// Sums the windowSec complete seconds before the current one, skipping the partial current
        /// second. It divides by windowSec even when some seconds have no data; coveredSec reports
        /// how many did. Only 119 seconds can be looked back. For example, 10 full seconds
        /// totalling 480000 frames give 48000 per second.
        /// </summary>
        static double GetRate(long[] seconds, int[] sums, int windowSec, out int coveredSec)
        {
            coveredSec = 0;
            if (windowSec <= 0) return 0.0;
            var now = sw.ElapsedTicks / Stopwatch.Frequency;
            long total = 0;
            for (int i = 1; i <= windowSec && i < RateBucketCount; i++)
            {
                long t = now - i;
                if (t < 0) break;
                int b = (int)(t % RateBucketCount);
                if (seconds[b] == t) { total += sums[b]; coveredSec++; }
            }
            return total / (double)windowSec;
        }

        static double GetRate(long[] seconds, int[] sums, int windowSec)
        {
            int unused;
            return GetRate(seconds, sums, windowSec, out unused);
        }

        public double GetEnqueueRate(int windowSec)
        {
            return GetRate(enqRateBucketSecond, enqRateBucketSamples, windowSec);
        }

        public double GetReadRequestRate(int windowSec)
        {
            return GetRate(readRateBucketSecond, readRateBucketSamples, windowSec);
        }

        /// <summary>
        /// Unlike GetRate, this includes the current partial second plus the four before it.
        /// </summary>
        int GetRecentWindowSamples(long[] seconds, int[] sums)
        {
            var now = sw.ElapsedTicks / Stopwatch.Frequency;
            int total = 0;
            for (long t = Math.Max(0, now - 4); t <= now; t++)
            {
                int b = (int)(t % RateBucketCount);
                if (seconds[b] == t) total += sums[b];
            }
            return total;
        }

        int GetReadLast5SecSamples()
        {
            return GetRecentWindowSamples(readRateBucketSecond, readRateBucketSamples);
        }

        int GetEnqLast5SecSamples()
        {
            return GetRecentWindowSamples(enqRateBucketSecond, enqRateBucketSamples);
        }

        /// <summary>
        /// Tracks the lowest and highest queue level seen during each second, using the same
        /// 120-slot scheme.
        /// </summary>
        void UpdateQueueTrace(int queueSamples)
        {
            var now = sw.ElapsedTicks / Stopwatch.Frequency;
            int i = (int)(now % RateBucketCount);
            if (queueTraceBucketSecond[i] != now)
            {
                queueTraceBucketSecond[i] = now;
                queueTraceMin[i] = queueSamples;
                queueTraceMax[i] = queueSamples;
            }
            else
            {
                if (queueSamples < queueTraceMin[i]) queueTraceMin[i] = queueSamples;
                if (queueSamples > queueTraceMax[i]) queueTraceMax[i] = queueSamples;
            }
        }

        /// <summary>
        /// Fills ten values as min,max pairs for the five seconds ending now, oldest first. Seconds
        /// with no trace get -1.
        /// </summary>
        void FillQueueTrace(int[] dest)
        {
            var now = sw.ElapsedTicks / Stopwatch.Frequency;
            for (int i = 0; i < 5; i++)
            {
                var t = now - 4 + i;
                int b = (int)(((t % RateBucketCount) + RateBucketCount) % RateBucketCount);
                bool valid = t >= 0 && queueTraceBucketSecond[b] == t;
                dest[i * 2] = valid ? queueTraceMin[b] : -1;
                dest[i * 2 + 1] = valid ? queueTraceMax[b] : -1;
            }
        }

        public double GetDriftPpm(int windowSec)
        {
            double ppm;
            if (!TryGetDriftPpm(windowSec, out ppm)) return 0.0;
            return ppm;
        }

        /// <summary>
        /// Compares arrival and read rates over the same window as (enqueue − read) / SampleRate ×
        /// 10^6. It fails unless both rates are positive and both have data for every second of the
        /// window. For example, 48004.8 in and 48000 out per second is 100 ppm; a positive value
        /// means audio arrives faster than it is read.
        /// </summary>
        public bool TryGetDriftPpm(int windowSec, out double ppm)
        {
            ppm = 0.0;
            int enqSec, readSec;
            double enqRate = GetRate(enqRateBucketSecond, enqRateBucketSamples, windowSec, out enqSec);
            double readRate = GetRate(readRateBucketSecond, readRateBucketSamples, windowSec, out readSec);
            if (enqRate <= 0 || readRate <= 0 || SampleRate <= 0) return false;
            int minCoveredSec = Math.Min(windowSec, RateBucketCount - 1);
            if (enqSec < minCoveredSec || readSec < minCoveredSec) return false;
            ppm = (enqRate - readRate) / SampleRate * 1_000_000.0;
            return true;
        }

        public long LowWaterTripCount { get; private set; }
        public long LowWaterGuardReadCount { get; private set; }
        /// <summary>
        /// -1 until a trip happens. ResetStats and ResetLowWaterEpisodeState set the tick back to
        /// 0.
        /// </summary>
        public long LastLowWaterTripAgeMs => lastLowWaterTripTick > 0
            ? (sw.ElapsedTicks - lastLowWaterTripTick) * 1000 / Stopwatch.Frequency
            : -1;
        public long LastPopAgeMs => lastPopTick > 0
            ? (sw.ElapsedTicks - lastPopTick) * 1000 / Stopwatch.Frequency
            : -1;
        long lastLowWaterTripTick;
        long lastPopTick;
        public int LastTripRequestSamples { get; private set; }
        public int LastTripQueueSamples { get; private set; }
        public int LastTripLowWaterSamples { get; private set; }
        public long DebtCancelCount { get; private set; }
        public double LastTripEnqueueGapMs { get; private set; } = -1;
        long enqueueGapLastTick;
        public double MaxEnqueueGapMs { get; private set; }
        public long LowWaterDeferCount { get; private set; }
        public int LowWaterDeferMinQueue { get; private set; } = int.MaxValue;
        bool lowWaterRebufferPending;
        double lowWaterReqEwma;
        int lowWaterConsecutiveTrips;
        /// <summary>
        /// The event rings are static, so all streams share 300 low-water slots and 128 delay-step
        /// slots. StreamName tells them apart.
        /// </summary>
        const int LowWaterEventCapacity = 300;
        enum LowWaterEventKind
        {
            Trip = 0,
            Recover = 1,
            Clear = 2,
        }
        sealed class LowWaterEventSlot
        {
            public long Sequence;
            public long UnixMs;
            public int Kind;
            public int QueueSamples;
            public int ThresholdSamples;
            public int RequestSamples;
            public double GapMs;
            public int ReadLast5SecSamples;
            public int EnqLast5SecSamples;
            public string StreamName = "";
            public readonly int[] QueueTrace = new int[10];
        }
        static readonly LowWaterEventSlot[] lowWaterEventSlots = CreateLowWaterEventSlots();
        static long lowWaterEventTotalCount;
        static LowWaterEventSlot[] CreateLowWaterEventSlots()
        {
            var slots = new LowWaterEventSlot[LowWaterEventCapacity];
            for (int i = 0; i < slots.Length; i++) slots[i] = new LowWaterEventSlot();
            return slots;
        }
        /// <summary>
        /// Writes with a sequence check. Interlocked.Increment gives a unique number and the slot
        /// (seq − 1) % 300. Sequence is zeroed before the fields change and set to seq afterwards,
        /// so a reader that sees the same seq before and after copying holds a complete record.
        /// </summary>
        void RecordLowWaterEvent(LowWaterEventKind kind, int queueSamples, int thresholdSamples, int requestSamples, double gapMs)
        {
            long seq = System.Threading.Interlocked.Increment(ref lowWaterEventTotalCount);
            var slot = lowWaterEventSlots[(int)((seq - 1) % LowWaterEventCapacity)];
            System.Threading.Volatile.Write(ref slot.Sequence, 0);
            slot.UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            slot.Kind = (int)kind;
            slot.StreamName = Name;
            slot.QueueSamples = queueSamples;
            slot.ThresholdSamples = thresholdSamples;
            slot.RequestSamples = requestSamples;
            slot.GapMs = gapMs;
            slot.ReadLast5SecSamples = GetReadLast5SecSamples();
            slot.EnqLast5SecSamples = GetEnqLast5SecSamples();
            FillQueueTrace(slot.QueueTrace);
            System.Threading.Volatile.Write(ref slot.Sequence, seq);
        }
        /// <summary>
        /// Returns at most 300 records, newest first. A slot is skipped when its Sequence differs
        /// from the expected number before or after copying, because it has been overwritten or is
        /// being written.
        /// </summary>
        public static List<WasapiLowWaterEventDiagnostics> GetWasapiLowWaterEvents()
        {
            var result = new List<WasapiLowWaterEventDiagnostics>();
            long count = System.Threading.Interlocked.Read(ref lowWaterEventTotalCount);
            long start = Math.Max(1, count - LowWaterEventCapacity + 1);
            for (long seq = count; seq >= start; seq--)
            {
                var slot = lowWaterEventSlots[(int)((seq - 1) % LowWaterEventCapacity)];
                if (System.Threading.Volatile.Read(ref slot.Sequence) != seq) continue;
                long unixMs = slot.UnixMs;
                int kind = slot.Kind;
                string stream = slot.StreamName;
                int queue = slot.QueueSamples;
                int threshold = slot.ThresholdSamples;
                int request = slot.RequestSamples;
                double gapMs = slot.GapMs;
                int readCount = slot.ReadLast5SecSamples;
                int enqCount = slot.EnqLast5SecSamples;
                var trace = new int[10];
                Array.Copy(slot.QueueTrace, trace, 10);
                if (System.Threading.Volatile.Read(ref slot.Sequence) != seq) continue;
                result.Add(new WasapiLowWaterEventDiagnostics
                {
                    UnixMs = unixMs,
                    Kind = kind == 2 ? "clear" : kind == 1 ? "recover" : "trip",
                    Stream = stream,
                    QueueSamples = queue,
                    ThresholdSamples = threshold,
                    RequestSamples = request,
                    GapMs = gapMs,
                    ReadLast5SecSamples = readCount,
                    EnqLast5SecSamples = enqCount,
                    QueueTraceMinMax = trace
                });
            }
            return result;
        }

        public long PhaseAlignCount { get; private set; }
        public int LastPhaseAlignOffset { get; private set; }
        bool justRepaired;
        bool forceBlendOnceOnNormal;
        int lastSeqCounter = -1;
        public int LastSeqCounter => lastSeqCounter;
        public long SeqSkipCount { get; private set; }
        public long SeqReorderCount { get; private set; }
        public long FecRecoveredCount { get; private set; }
        public long SeqResyncCount { get; private set; }
        public long BgmStampsReceived { get; private set; }
        public long BgmStampsMalformed { get; private set; }
        public long BgmStampsDerived { get; private set; }
        public long BgmStampsUnderivable { get; private set; }
        public long BgmPacketsWithoutStamp { get; private set; }

        bool bgmStampSeen;
        bool bgmStampEnqueueingRecovered;
        BgmStampValue bgmStampLatest;
        byte bgmStampLatestSource;
        bool bgmStampLatestFound;
        int bgmStampCursorSeq;
        BgmStampCursor bgmStampCursor;

        /// <summary>
        /// Lock-free reader for the cursor published by PublishBgmStampCursorLocked. An odd counter
        /// means a write is in progress, so it spins; otherwise it copies the cursor, re-reads the
        /// counter, and accepts the copy if the counter is unchanged. A counter of 0 means nothing
        /// was ever published, and the method returns false; it also returns false after 16 failed
        /// attempts.
        /// </summary>
        internal bool TryReadBgmStampCursor(out BgmStampCursor cursor)
        {
            for (int spin = 0; spin < 16; spin++)
            {
                int seq0 = System.Threading.Volatile.Read(ref bgmStampCursorSeq);
                if ((seq0 & 1) != 0)
                {
                    System.Threading.Thread.SpinWait(8);
                    continue;
                }
                BgmStampCursor local = bgmStampCursor;
                System.Threading.Interlocked.MemoryBarrier();
                int seq1 = System.Threading.Volatile.Read(ref bgmStampCursorSeq);
                if (seq0 != seq1) continue;
                cursor = local;
                return seq0 != 0;
            }
            cursor = default;
            return false;
        }

        /// <summary>
        /// A pending delay change is applied as a step only when both the instantaneous and
        /// smoothed queue errors exceed 480 frames. In addition, either SetDelaySamples granted the
        /// step or both errors exceed 1920 frames.
        /// </summary>
        const int DelayStepEscalationSamples = 480;
        const int DelayStepUnconditionalSamples = 1920;
        bool delayStepEligible;
        bool delayStepRebufferActive;
        long delayStepRebufferStartTick;
        /// <summary>
        /// The servo smooths queue error with a 0.25 s time constant and moves at most 3 frames per
        /// read in normal operation. queueServoCorrectionCarry keeps fractional frames between
        /// reads.
        /// </summary>
        const double QueueServoErrorTimeConstantSec = 0.25;
        const int QueueServoMaxFramesPerRead = 3;
        double queueServoErrorEwma;
        double queueServoCorrectionCarry;
        double queueServoIntegralPpm;
        bool queueServoErrorInitialized;
        bool queueServoSuppressIntegralUntilNearTarget;
        public int QueueServoMaxPpm { get; set; } = 1000;
        int queueServoLastTargetSamples = -1;
        const int DelayStepEventCapacity = 128;
        enum DelayStepEventKind
        {
            Drop = 0,
            Rebuffer = 1,
            Recover = 2,
        }
        sealed class DelayStepEventSlot
        {
            public long Sequence;
            public long UnixMs;
            public int Kind;
            public int DeltaSamples;
            public int QueueSamples;
            public int TargetSamples;
            public int RequestSamples;
            public double DurationMs;
            public string StreamName = "";
        }
        static readonly DelayStepEventSlot[] delayStepEventSlots = CreateDelayStepEventSlots();
        static long delayStepEventTotalCount;
        static DelayStepEventSlot[] CreateDelayStepEventSlots()
        {
            var slots = new DelayStepEventSlot[DelayStepEventCapacity];
            for (int i = 0; i < slots.Length; i++) slots[i] = new DelayStepEventSlot();
            return slots;
        }
        /// <summary>
        /// Uses the same sequence-checked slot writing as RecordLowWaterEvent, over 128 slots,
        /// labelled with BufferLogKey or else Name. Queue and target are taken at the moment of
        /// recording.
        /// </summary>
        void RecordDelayStepEvent(DelayStepEventKind kind, int deltaSamples, int requestSamples, double durationMs = -1)
        {
            long seq = System.Threading.Interlocked.Increment(ref delayStepEventTotalCount);
            var slot = delayStepEventSlots[(int)((seq - 1) % DelayStepEventCapacity)];
            System.Threading.Volatile.Write(ref slot.Sequence, 0);
            slot.UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            slot.Kind = (int)kind;
            slot.StreamName = string.IsNullOrEmpty(BufferLogKey) ? Name : BufferLogKey;
            slot.DeltaSamples = deltaSamples;
            slot.QueueSamples = totalSampleCount;
            slot.TargetSamples = GetTargetQueueSamples();
            slot.RequestSamples = requestSamples;
            slot.DurationMs = durationMs;
            System.Threading.Volatile.Write(ref slot.Sequence, seq);
        }
        public static List<DelayStepEventDiagnostics> GetDelayStepEvents()
        {
            var result = new List<DelayStepEventDiagnostics>();
            long count = System.Threading.Interlocked.Read(ref delayStepEventTotalCount);
            long start = Math.Max(1, count - DelayStepEventCapacity + 1);
            for (long seq = count; seq >= start; seq--)
            {
                var slot = delayStepEventSlots[(int)((seq - 1) % DelayStepEventCapacity)];
                if (System.Threading.Volatile.Read(ref slot.Sequence) != seq) continue;
                long unixMs = slot.UnixMs;
                int kind = slot.Kind;
                string stream = slot.StreamName;
                int delta = slot.DeltaSamples;
                int queue = slot.QueueSamples;
                int target = slot.TargetSamples;
                int request = slot.RequestSamples;
                double duration = slot.DurationMs;
                if (System.Threading.Volatile.Read(ref slot.Sequence) != seq) continue;
                result.Add(new DelayStepEventDiagnostics
                {
                    UnixMs = unixMs,
                    Kind = kind == 2 ? "recover" : kind == 0 ? "drop" : "rebuffer",
                    Stream = stream,
                    DeltaSamples = delta,
                    QueueSamples = queue,
                    TargetSamples = target,
                    RequestSamples = request,
                    DurationMs = duration,
                });
            }
            return result;
        }
        /// <summary>
        /// Ends a delay-step rebuffer and asks for a boundary blend on the next real read. It
        /// records a Recover event with the time spent rebuffering, or -1 if no start tick was
        /// kept.
        /// </summary>
        void FinishDelayStepRebuffer(int requestSamples)
        {
            delayStepRebufferActive = false;
            forceBlendOnceOnNormal = true;
            double durationMs = delayStepRebufferStartTick > 0
                ? (sw.ElapsedTicks - delayStepRebufferStartTick) * 1000.0 / Stopwatch.Frequency
                : -1;
            delayStepRebufferStartTick = 0;
            RecordDelayStepEvent(DelayStepEventKind.Recover, 0, requestSamples, durationMs);
        }

        const int ArrivalBufferSize = 512;
        public readonly struct ArrivalSample
        {
            public ArrivalSample(long sendTs, long recvTs) { SendTs = sendTs; RecvTs = recvTs; }
            public long SendTs { get; }
            public long RecvTs { get; }
        }
        /// <summary>
        /// Ring of the last 512 (send, receive) timestamp pairs. arrivalHead is the next write
        /// slot, and arrivalCount stops growing at 512.
        /// </summary>
        readonly ArrivalSample[] arrivalBuffer = new ArrivalSample[ArrivalBufferSize];
        int arrivalHead;
        int arrivalCount;
        public bool HasArrivalAnchor { get; private set; }
        public long FirstArrivalSendTs { get; private set; }
        public long FirstArrivalRecvTs { get; private set; }
        public long LatestArrivalSendTs { get; private set; }
        public long LatestArrivalRecvTs { get; private set; }

        /// <summary>
        /// The next packet carrying both timestamps becomes the new first-arrival anchor.
        /// </summary>
        public void ResetArrivalAnchor()
        {
            lock (lockObj)
            {
                HasArrivalAnchor = false;
                FirstArrivalSendTs = 0;
                FirstArrivalRecvTs = 0;
            }
        }

        /// <summary>
        /// Copies the ring oldest first. For example, head 5 with a full ring starts at slot 5;
        /// head 5 with 3 entries starts at slot (5 − 3 + 512) % 512 = 2.
        /// </summary>
        public ArrivalSample[] GetArrivalSamples()
        {
            lock (lockObj)
            {
                var result = new ArrivalSample[arrivalCount];
                int start = (arrivalHead - arrivalCount + ArrivalBufferSize) % ArrivalBufferSize;
                for (int i = 0; i < arrivalCount; i++)
                    result[i] = arrivalBuffer[(start + i) % ArrivalBufferSize];
                return result;
            }
        }
        /// <summary>
        /// Besides counters, this clears concealment, crossfade and visual capture state and sets
        /// isBuffering, so the next read waits for a refill. Queued packets stay in place.
        /// </summary>
        public void ResetStats()
        {
            lock (lockObj)
            {
                UnderrunCount = 0;
                OverrunCount = 0;
                RepairCount = 0;
                PacketsReceived = 0;
                LateDropCount = 0;
                EnqueueDrainCount = 0;
                EnqueueDrainSamples = 0;
                HardQueueDropCount = 0;
                HardQueueDropSamples = 0;
                SoftDrainCount = 0;
                SoftDrainSamples = 0;
                LowWaterTripCount = 0;
                LowWaterGuardReadCount = 0;
                lastLowWaterTripTick = 0;
                lastPopTick = 0;
                LastTripRequestSamples = 0;
                LastTripQueueSamples = 0;
                LastTripLowWaterSamples = 0;
                LastTripEnqueueGapMs = -1.0;
                MaxEnqueueGapMs = 0.0;
                SoftFillCount = 0;
                SoftFillSamples = 0;
                LowWaterDeferCount = 0;
                LowWaterDeferMinQueue = int.MaxValue;
                TotalEnqueuedSamples = 0;
                TotalReadRequestedSamples = 0;
                Array.Clear(enqRateBucketSecond, 0, enqRateBucketSecond.Length);
                Array.Clear(enqRateBucketSamples, 0, enqRateBucketSamples.Length);
                Array.Clear(readRateBucketSecond, 0, readRateBucketSecond.Length);
                Array.Clear(readRateBucketSamples, 0, readRateBucketSamples.Length);
                DebtCancelCount = 0;
                DelayStepDropCount = 0;
                DelayStepDropSamples = 0;
                DelayStepRebufferCount = 0;
                skipSamplesDebt = 0;
                plcHoldoffActive = false;
                plcHoldoffResumeSamples = 0;
                plcSyntheticStreakSamples = 0;
                plcShortageEwma = 0;
                plcAutoSuspended = false;
                plcAutoSuspendedSinceTick = 0;
                PlcAutoSuspendCount = 0;
                justRepaired = false;
                forceBlendOnceOnNormal = false;
                repairTailMono = null;
                PhaseAlignCount = 0;
                LastPhaseAlignOffset = 0;
                xfadeRemaining = 0;
                xfadeTotalFrames = 0;
                autoTuneLastTick = 0;
                autoTuneBaselineUnderruns = 0;
                precomputedXfadeSynth = null;
                precomputedXfadeFrames = 0;
                recoveryBefore = null;
                recoveryAfter = null;
                recoveryWritePos = 0;
                recoveryJunction1 = -1;
                recoveryJunction2 = -1;
                dropVisBefore = null;
                dropVisAfter = null;
                dropVisJunction = -1;
                dropVisPending = false;
                dropVisBeforeWrite = 0;
                dropVisAfterWrite = 0;
                Array.Clear(recentPlaybackRing, 0, recentPlaybackRing.Length);
                recentPlaybackRingWrite = 0;
                recentPlaybackRingFilled = false;
                SeqSkipCount = 0;
                SeqReorderCount = 0;
                FecRecoveredCount = 0;
                SeqResyncCount = 0;
                lastSeqCounter = -1;
                seqRestart.Reset();
                isBuffering = true;
                audioRepair?.Reset();
            }
        }

        /// <summary>
        /// Drops everything queued and returns the stream to buffering with fresh servo and
        /// concealment state. It then republishes the BGM cursor, so lock-free readers see the
        /// empty queue. A Clear event is logged only if the guard is on and audio was actually
        /// discarded.
        /// </summary>
        public void ClearQueuedAudio()
        {
            lock (lockObj)
            {
                if (LowWaterBufferGuard && totalSampleCount > 0)
                    RecordLowWaterEvent(LowWaterEventKind.Clear, totalSampleCount, 0, 0, -1.0);
                ResetLowWaterEpisodeState();
                foreach (AudioPacket ap in audioPackets)
                    ap.Release();
                pendingPacket?.Release();
                audioPackets.Clear();
                pendingPacket = null;
                pendingConsumedSamples = 0;
                totalSampleCount = 0;
                isBuffering = true;
                delayAdjustmentPending = false;
                delayStepEligible = false;
                delayStepRebufferActive = false;
                queueServoErrorInitialized = false;
                queueServoLastTargetSamples = -1;
                queueServoCorrectionCarry = 0;
                queueServoIntegralPpm = 0;
                queueServoSuppressIntegralUntilNearTarget = false;
                ResetPlcRepairState();
                PublishBgmStampCursorLocked();
            }
        }

        void ResetLowWaterEpisodeState()
        {
            lowWaterRebufferPending = false;
            lastLowWaterTripTick = 0;
            enqueueGapLastTick = 0;
        }

        /// <summary>
        /// Marks the stream alive when a peer reports in without audio. A positive channel count is
        /// recorded, capped at 255.
        /// </summary>
        public void NoteAliveWithoutAudio(int sourceChannels = 0)
        {
            if (sourceChannels > 0) _sourceChannels = (byte)Math.Min(sourceChannels, 255);
            LastUpdateTime = DateTime.Now;
        }

        /// <summary>
        /// Also forgets the last sequence counter, so the first packet after resuming is not judged
        /// a reorder. Meters are zeroed at once instead of decaying.
        /// </summary>
        public void ResetForManagedResume()
        {
            ClearQueuedAudio();
            lock (lockObj)
            {
                lastSeqCounter = -1;
                seqRestart.Reset();
            }
            _level = 0;
            _rawLevel = 0;
            _levelL = 0;
            _levelR = 0;
        }

        /// <summary>
        /// Rebuilds the packet that came before carrier from its PrevData. ArrayPool may hand back
        /// a longer array, so the true byte length travels with SetPooledData. The counter is one
        /// less and the send time is moved back by the recovered duration. For example, 3840 bytes
        /// of 16-bit stereo are 960 frames, which is 20000 µs at a 48000 Hz packet rate.
        /// </summary>
        static AudioPacket BuildFecRecoveredPacket(AudioPacket carrier)
        {
            int byteLen = carrier.PrevDataByteLength;
            byte[] buf = System.Buffers.ArrayPool<byte>.Shared.Rent(byteLen);
            Buffer.BlockCopy(carrier.PrevData, 0, buf, 0, byteLen);
            int bytesPerSample = AudioPacket.BitsPerSample / 8 * carrier.Channels;
            int frames = bytesPerSample > 0 ? byteLen / bytesPerSample : 0;
            long durationUs = AudioPacket.SampleRate > 0
                ? frames * 1_000_000L / AudioPacket.SampleRate
                : 0;
            var rec = AudioPacket.RentAudio(1, carrier.Channels,
                (ushort)(carrier.Counter - 1), carrier.Timestamp - durationUs,
                0, 0, 0, 0);
            rec.SetPooledData(buf, byteLen);
            rec.ReceiveTimestamp = carrier.ReceiveTimestamp;
            var bgmStampInfo = carrier.BgmStampInfo;
            rec.BgmStampSource = BgmStampFormat.DeriveFecPrev(in bgmStampInfo, carrier.BgmStampSource, frames, out var derived);
            rec.BgmStampInfo = derived;
            return rec;
        }
        /// <summary>
        /// Takes ownership of packet: it is queued, replaced by a trimmed copy, or released. Runs
        /// under lockObj, and recurses once when an FEC-recovered packet is rebuilt.
        /// </summary>
        public void Enqueue(AudioPacket packet)
        {
            _sourceChannels = packet.Channels;
            lock (lockObj)
            {
                long now = sw.ElapsedTicks;
                // Arrival gaps are measured only during steady playback, so the initial fill and
                // rebuffers do not set MaxEnqueueGapMs.
                if (enqueueGapLastTick > 0 && hasStartedPlayback && !isBuffering)
                {
                    double gapMs = (now - enqueueGapLastTick) * 1000.0 / Stopwatch.Frequency;
                    if (gapMs > MaxEnqueueGapMs) MaxEnqueueGapMs = gapMs;
                }
                enqueueGapLastTick = now;
                ushort curSeq = packet.Counter;
                // Sequence checks run only once a counter above zero has been seen on either side;
                // packets that keep counter 0 bypass them.
                if (curSeq > 0 || lastSeqCounter > 0)
                {
                    if (lastSeqCounter >= 0)
                    {
                        // The difference is taken as a signed 16-bit value, so wrap-around reads
                        // as forward movement. For example, last 65535 and current 1 give 2.
                        short diff = (short)(curSeq - (ushort)lastSeqCounter);
                        if (diff <= 0)
                        {
                            // Zero or negative means a duplicate or an out-of-order packet. The
                            // restart detector decides between a sender counter restart, which is
                            // accepted as the next packet, and a stale packet, which is released
                            // and ignored.
                            if (seqRestart.OnBackward(diff))
                            {
                                SeqResyncCount++;
                                diff = 1;
                            }
                            else
                            {
                                SeqReorderCount++;
                                packet.Release();
                                return;
                            }
                        }
                        else seqRestart.Reset();
                        // A gap of exactly one packet, where this packet carries the previous
                        // payload, is repaired by enqueueing the rebuilt packet first. The nested
                        // call still sees the old lastSeqCounter, finds diff 1 and advances it;
                        // this call then continues with diff 1. bgmStampEnqueueingRecovered makes
                        // the nested stamp bookkeeping count it as derived without replacing the
                        // latest stamp.
                        if (diff == 2 && packet.Type == 1
                            && packet.PrevDataByteLength > 0 && packet.PrevData != null)
                        {
                            var rec = BuildFecRecoveredPacket(packet);
                            FecRecoveredCount++;
                            bgmStampEnqueueingRecovered = true;
                            try { Enqueue(rec); }
                            finally { bgmStampEnqueueingRecovered = false; }
                            diff = 1;
                        }
                        // Larger gaps are counted as lost packets; diff 4 adds 3.
                        if (diff > 1) SeqSkipCount += (diff - 1);
                    }
                    lastSeqCounter = curSeq;
                }
                NoteBgmStampLocked(packet);
                int previousPacketSamples = lastPacketSamples;
                int packetSamples = packet.GetSampleCount();
                if (packet.BlockSamples > 0) peerBlockSamples = packet.BlockSamples;
                if (packetSamples > 0)
                {
                    TotalEnqueuedSamples += packetSamples;
                    AddRateSample(enqRateBucketSecond, enqRateBucketSamples, packetSamples);
                }

                // Owed audio is forgiven when the queue is already under target, because trimming
                // more would push it further below. The next real read gets a boundary blend
                // instead.
                if (skipSamplesDebt > 0 && totalSampleCount < GetTargetQueueSamples())
                {
                    skipSamplesDebt = 0;
                    DebtCancelCount++;
                    forceBlendOnceOnNormal = true;
                }

                // Pays down debt by cutting the front of the packet, which still counts as
                // received. For example, debt 300 and a 960-frame packet drop 300 frames: a copy
                // holding the remaining 660 frames starts 300 × 2 × channels bytes in, with its
                // BGM stamp shifted to match. A debt of 960 or more discards the whole packet.
                if (skipSamplesDebt > 0)
                {
                    CaptureDropContext(packet, Channels);
                    int drop = Math.Min(packetSamples, skipSamplesDebt);
                    skipSamplesDebt -= drop;
                    LateDropCount++;
                    LastUpdateTime = DateTime.Now;
                    TotalBytesEnqueued += packet.DataByteLength;
                    PacketsReceived++;
                    if (drop >= packetSamples || packet.Data == null)
                    {
                        packet.Release();
                        return;
                    }
                    // The byte offset uses AudioPacket's own bit depth and the packet's channel
                    // count.
                    int bytesPerSample = AudioPacket.BitsPerSample / 8;
                    int dropBytes = drop * bytesPerSample * packet.Channels;
                    int trimmedLen = packet.DataByteLength - dropBytes;
                    var trimmed = System.Buffers.ArrayPool<byte>.Shared.Rent(trimmedLen);
                    Buffer.BlockCopy(packet.Data, dropBytes, trimmed, 0, trimmedLen);
                    var orig = packet;
                    var p2 = AudioPacket.RentAudio(orig.Type, orig.Channels, orig.Counter, orig.Timestamp,
                        0, 0, 0, 0);
                    p2.SetPooledData(trimmed, trimmedLen);
                    p2.ReceiveTimestamp = orig.ReceiveTimestamp;
                    var bgmStampInfo = orig.BgmStampInfo;
                    p2.BgmStampInfo = BgmStampFormat.DropFront(in bgmStampInfo, drop);
                    p2.BgmStampSource = orig.BgmStampSource;
                    packet = p2;
                    orig.Release();
                    packetSamples -= drop;
                }

                // The first packet that survives a late-drop run completes the After side of its
                // capture.
                if (dropVisPending)
                    FinalizeDropCaptureWith(packet, Channels);

                // Drains on arrival, measured before this packet is added, and only once the
                // output has made requests and sequenced packets are flowing. With the servo on,
                // the limit is target + max(8 requests, 2 peer packets) and trimming goes to
                // target + 2 requests. For example, target 1920, request 480 and peer 960 give a
                // limit of 5760 and a trim to 2880. Otherwise the limit and trim are 3 and 2
                // requests above target, or 1 and 1 with AggressiveDrain.
                if (LastRequestSamples > 0 && lastSeqCounter > 0) {
                    int req = LastRequestSamples;
                    int targetQueue = GetTargetQueueSamples();
                    int packetLimit;
                    int packetTarget;
                    if (QueueServoEnabled) {
                        int samplesOnWire = Math.Max(PeerGranularitySamples, packetSamples);
                        packetLimit = AddSamplesClamped(targetQueue, Math.Max(req * 8, samplesOnWire * 2));
                        packetTarget = AddSamplesClamped(targetQueue, req * 2);
                    } else {
                        packetLimit = AddSamplesClamped(targetQueue, req * (AggressiveDrain ? 1 : 3));
                        packetTarget = AddSamplesClamped(targetQueue, req * (AggressiveDrain ? 1 : 2));
                    }
                    if (totalSampleCount > packetLimit) {
                        int over = totalSampleCount - packetTarget;
                        if (over > 0) {
                            int beforeDrain = totalSampleCount;
                            DropFrontSamples(over);
                            int drained = beforeDrain - totalSampleCount;
                            EnqueueDrainCount++;
                            EnqueueDrainSamples += drained;
                            forceBlendOnceOnNormal = true;
                        }
                    }
                }

                audioPackets.Enqueue(packet);
                totalSampleCount += packetSamples;
                NoteQueueLevelLocked();
                AppendSyncMonitorInputWaveform(packet, packetSamples);
                LastUpdateTime = DateTime.Now;
                TotalBytesEnqueued += packet.DataByteLength;
                PacketsReceived++;
                PublishBgmStampCursorLocked();

                // The shared routing policy decides how much exceeds the hard limit. Dropped
                // frames are counted only if any were actually removed.
                int hardLimit = HardQueueLimitSamples;
                int hardDrop = BroadcastMixerRouting.GetHardQueueDropSamples(totalSampleCount, hardLimit);
                if (hardDrop > 0)
                {
                    int before = totalSampleCount;
                    DropFrontSamples(hardDrop);
                    int dropped = before - totalSampleCount;
                    if (dropped > 0)
                    {
                        HardQueueDropCount++;
                        HardQueueDropSamples += dropped;
                        forceBlendOnceOnNormal = true;
                    }
                }

                lastPacketSamples = packetSamples;
                // Only packets with both timestamps feed the arrival ring; the first one after a
                // reset becomes the anchor.
                if (packet.ReceiveTimestamp > 0 && packet.Timestamp > 0)
                {
                    arrivalBuffer[arrivalHead] = new ArrivalSample(packet.Timestamp, packet.ReceiveTimestamp);
                    arrivalHead = (arrivalHead + 1) % ArrivalBufferSize;
                    if (arrivalCount < ArrivalBufferSize) arrivalCount++;
                    if (!HasArrivalAnchor)
                    {
                        FirstArrivalSendTs = packet.Timestamp;
                        FirstArrivalRecvTs = packet.ReceiveTimestamp;
                        HasArrivalAnchor = true;
                    }
                    LatestArrivalSendTs = packet.Timestamp;
                    LatestArrivalRecvTs = packet.ReceiveTimestamp;
                }
                // Estimates jitter per packet. With timestamps, it is the one-way delay above the
                // sliding minimum, in ms. Without them, it is the mismatch between the arrival gap
                // and the previous packet's duration; for example, 480 previous frames at 48000 Hz
                // expect 10 ms, so a 14 ms gap is 4 ms of jitter.
                if (AdaptiveJitter)
                {
                    long ticks = sw.ElapsedTicks;
                    // The first packet only seeds lastEnqueueTick and lastPacketSamples.
                    if (lastEnqueueTick > 0 && previousPacketSamples > 0)
                    {
                        double jitter;
                        if (packet.Timestamp > 0 && packet.ReceiveTimestamp > 0)
                        {
                            long delayUs = packet.ReceiveTimestamp - packet.Timestamp;
                            if (minDelayUs == long.MaxValue)
                            {
                                minDelayUs = delayUs;
                                minDelayLastUpdateUs = packet.Timestamp;
                                jitter = 0.0;
                            }
                            else
                            {
                                long d = packet.Timestamp - minDelayLastUpdateUs;
                                if (d > 0) minDelayUs += (long)(d * MinDelayDriftUsPerSec / 1_000_000.0);
                                minDelayLastUpdateUs = packet.Timestamp;
                                if (delayUs < minDelayUs)
                                {
                                    minDelayUs = delayUs;
                                    jitter = 0.0;
                                }
                                else jitter = (delayUs - minDelayUs) / 1000.0;
                            }
                        }
                        else
                        {
                            double gap = (ticks - lastEnqueueTick) * 1000.0 / Stopwatch.Frequency;
                            double expected = previousPacketSamples * 1000.0 / SampleRate;
                            jitter = Math.Abs(gap - expected);
                        }
                        smoothedJitterMs = smoothedJitterMs * (1.0 - JitterAlpha) + jitter * JitterAlpha;
                        double dt = (double)(ticks - lastEnqueueTick) / Stopwatch.Frequency;
                        // The running maximum decays by half every MaxJitterHalfLifeSec. A 0.5 s
                        // gap with a 1 s half-life multiplies it by about 0.707.
                        double decay = Math.Pow(0.5, dt / MaxJitterHalfLifeSec);
                        maxJitterMs = Math.Max(jitter, maxJitterMs * decay);

                        // After 2 quiet seconds, both estimates shrink by 0.92 per extra second; 5
                        // quiet seconds give 0.92^3 ≈ 0.78. The incident tick is then moved to 2 s
                        // before now, so the next packet applies only the newly elapsed time.
                        if (lastIncidentTick > 0)
                        {
                            double idleSec = (double)(ticks - lastIncidentTick) / Stopwatch.Frequency;
                            if (idleSec > DecayGraceSec)
                            {
                                double tailDecay = Math.Pow(DecayPerSec, idleSec - DecayGraceSec);
                                smoothedJitterMs *= tailDecay;
                                maxJitterMs *= tailDecay;
                                lastIncidentTick = ticks - (long)(DecayGraceSec * Stopwatch.Frequency);
                            }
                        } else lastIncidentTick = ticks;

                        // Target frames = max(smoothed, weighted max) ms × rate / 1000 ×
                        // multiplier. For example, smoothed 3 ms and max 10 ms × 0.4 = 4 ms give
                        // 192 frames, × 3 = 576.
                        int computed = (int)(Math.Max(smoothedJitterMs, maxJitterMs * MaxJitterWeight) * SampleRate / 1000.0 * AdaptiveMultiplier);
                        int peerFloor = AddPeerPacketFloor ? PeerGranularitySamples : 0;
                        int newTarget = BufferLayoutPolicy.TargetWithPeerMinimum(Math.Max(AdaptiveMinSamples, computed), peerFloor, AddPeerPacketFloor);
                        // The adaptive target may use at most half of a budget that is at least
                        // three times (minimum + two peer packets). For example, MaxBufferSamples
                        // 4800, minimum 480 and peer 960 give a budget of 7200 and a cap of 3600.
                        // There is no cap when MaxBufferSamples is 0.
                        int maxBudget = MaxBufferSamples > 0
                            ? Math.Max(MaxBufferSamples, (AdaptiveMinSamples + PeerGranularitySamples * 2) * 3)
                            : 0;
                        if (maxBudget > 0 && newTarget > maxBudget / 2) newTarget = maxBudget / 2;
                        AdaptiveTargetSamples = newTarget;
                        // With auto-tune on, the next block builds JitterBufferSamples from this
                        // target plus the tuned extra.
                        if (!AutoTuneEnabled) JitterBufferSamples = newTarget;
                    }
                    lastEnqueueTick = ticks;
                    lastPacketSamples = packetSamples;
                }
                // Auto-tune adds its extra on top of the adaptive or static base, capped by the
                // same half-budget. It is skipped under AggressiveDrain.
                if (AutoTuneEnabled && !AggressiveDrain)
                {
                    long tunerNow = sw.ElapsedTicks;
                    UpdateAutoTuneExtra(tunerNow);
                    int baseTarget = AdaptiveJitter ? AdaptiveTargetSamples : StaticBaseJitterSamples;
                    int composed = baseTarget + AutoTuneExtraSamples;
                    int maxBudget = MaxBufferSamples > 0
                        ? Math.Max(MaxBufferSamples, (AdaptiveMinSamples + PeerGranularitySamples * 2) * 3)
                        : 0;
                    if (maxBudget > 0 && composed > maxBudget / 2) composed = maxBudget / 2;
                    JitterBufferSamples = composed;
                }
                else if (AutoTuneExtraSamples != 0)
                {
                    // Auto-tune has just been switched off, so the extra is dropped once and the
                    // static base restored.
                    AutoTuneExtraSamples = 0;
                    autoTuneLastTick = 0;
                    if (!AdaptiveJitter) JitterBufferSamples = StaticBaseJitterSamples;
                }
                // Without adaptive jitter, the target is rebuilt on every packet from the static
                // base, the tuned extra and the peer floor, replacing any value set above.
                if (!AdaptiveJitter)
                {
                    int peerFloor = AddPeerPacketFloor ? PeerGranularitySamples : 0;
                    int extra = AutoTuneEnabled && !AggressiveDrain ? AutoTuneExtraSamples : 0;
                    JitterBufferSamples = BufferLayoutPolicy.TargetWithPeerMinimum(StaticBaseJitterSamples + extra, peerFloor, AddPeerPacketFloor);
                }
            }
        }

        /// <summary>
        /// Judges each window of at least 5 s. More underruns than expected + 2·sqrt(expected),
        /// with expected floored at 0.25 under the root, grow the extra by 5 ms up to 20 ms. At or
        /// below expected, and 15 s after the last growth, it shrinks by max(48, extra/10). For
        /// example, rate 0.1 over 5 s expects 0.5, giving a threshold of 1.91, so 2 underruns add
        /// 240 frames at 48000 Hz.
        /// </summary>
        void UpdateAutoTuneExtra(long nowTick)
        {
            if (autoTuneLastTick == 0)
            {
                autoTuneLastTick = nowTick;
                autoTuneBaselineUnderruns = UnderrunCount;
                if (autoTuneLastGrowTick == 0) autoTuneLastGrowTick = nowTick;
                return;
            }
            double elapsedSec = (double)(nowTick - autoTuneLastTick) / Stopwatch.Frequency;
            // A window longer than 10 s means enqueues stopped for a while, so it is restarted
            // without judging.
            if (elapsedSec > 10.0)
            {
                autoTuneLastTick = nowTick;
                autoTuneBaselineUnderruns = UnderrunCount;
                return;
            }
            if (elapsedSec < AutoTuneIntervalSec) return;

            long deltaUnderruns = UnderrunCount - autoTuneBaselineUnderruns;
            double rate = AutoTuneTargetUnderrunRate;
            int baseStep = AutoTuneGrowStepMs * SampleRate / 1000;
            int shrinkStep = Math.Max(48, AutoTuneExtraSamples / 10);
            int maxExtra = AutoTuneMaxExtraMs * SampleRate / 1000;

            double expectedUnderruns = rate * elapsedSec;
            double sqrtVar = Math.Sqrt(Math.Max(expectedUnderruns, 0.25));
            double threshold = expectedUnderruns + 2.0 * sqrtVar;

            if (deltaUnderruns > threshold)
            {
                AutoTuneExtraSamples = Math.Min(maxExtra, AutoTuneExtraSamples + baseStep);
                autoTuneLastGrowTick = nowTick;
            }
            else if (deltaUnderruns <= expectedUnderruns &&
                     (double)(nowTick - autoTuneLastGrowTick) / Stopwatch.Frequency > AutoTuneSettleSec)
            {
                AutoTuneExtraSamples = Math.Max(0, AutoTuneExtraSamples - shrinkStep);
            }

            autoTuneLastTick = nowTick;
            autoTuneBaselineUnderruns = UnderrunCount;
        }

        /// <summary>
        /// Hands a whole packet to the caller, who then owns it. The pending packet comes first and
        /// is returned whole even if partly read; only its unread frames leave the count.
        /// </summary>
        public AudioPacket Dequeue()
        {
            lock (lockObj)
            {
                if (pendingPacket != null)
                {
                    var p = pendingPacket;
                    totalSampleCount -= p.GetSampleCount() - pendingConsumedSamples;
                    pendingPacket = null;
                    pendingConsumedSamples = 0;
                    return p;
                }
                if (audioPackets.Count == 0) return null;
                var packet = audioPackets.Dequeue();
                totalSampleCount -= packet.GetSampleCount();
                return packet;
            }
        }

        /// <summary>
        /// Counts packets, not frames; the partly read head counts as one.
        /// </summary>
        public int Count()
        {
            lock (lockObj) return audioPackets.Count + (pendingPacket != null ? 1 : 0);
        }

        public int GetAllSampleCount()
        {
            lock (lockObj) return totalSampleCount;
        }

        /// <summary>
        /// Lock-free, and possibly a moment stale.
        /// </summary>
        public int ObservedSampleCount => System.Threading.Volatile.Read(ref totalSampleCount);

        void NoteQueueLevelLocked()
        {
            if (!SyncMonitorWaveformCaptureRequested) return;
            int q = totalSampleCount;
            if (queueStatMinSamples < 0 || q < queueStatMinSamples)
                queueStatMinSamples = q;
            if (queueStatMaxSamples < 0 || q > queueStatMaxSamples)
                queueStatMaxSamples = q;
        }

        /// <summary>
        /// Returns the lowest and highest queue level since the previous call, or the current level
        /// if none was noted. Both then restart at the current level rather than at -1.
        /// </summary>
        public (int min, int max) GetAndResetQueueStats()
        {
            lock (lockObj)
            {
                var min = queueStatMinSamples < 0 ? totalSampleCount : queueStatMinSamples;
                var max = queueStatMaxSamples < 0 ? totalSampleCount : queueStatMaxSamples;
                queueStatMinSamples = totalSampleCount;
                queueStatMaxSamples = totalSampleCount;
                return (min, max);
            }
        }

        public short[] GetSyncMonitorWaveformSnapshot()
        {
            return GetSyncMonitorWaveformSnapshotInfo().Samples;
        }

        public SyncMonitorWaveformSnapshot GetSyncMonitorWaveformSnapshotInfo()
        {
            return GetSyncMonitorWaveformSnapshotInfo(0);
        }

        public SyncMonitorWaveformSnapshot GetSyncMonitorWaveformSnapshotInfo(int maxSamples)
        {
            return GetSyncMonitorWaveformSnapshotInfo(maxSamples, maxSamples);
        }

        public SyncMonitorWaveformSnapshot GetSyncMonitorWaveformSnapshotInfo(int windowSamples, int maxSnapshotSamples)
        {
            return GetSyncMonitorWaveformSnapshotInfo(windowSamples, maxSnapshotSamples, true);
        }

        /// <summary>
        /// Reads the newest output waveform without lockObj. windowSamples is in frames and becomes
        /// ring entries by dividing by the stride, rounded up. For example, a 48000-frame window
        /// needs 6000 entries, and with maxSnapshotSamples 1000 each output sample is the peak of 6
        /// entries. When the ring has wrapped, the oldest entry sits at the write index. Events are
        /// included only if the event lock is free at once; otherwise the list is empty.
        /// </summary>
        public SyncMonitorWaveformSnapshot GetSyncMonitorWaveformSnapshotInfo(int windowSamples, int maxSnapshotSamples, bool includeEvents, short[] snapshotBuffer = null)
        {
            var ring = syncMonitorWaveformRing;
            long endFrameSnapshot = System.Threading.Volatile.Read(ref syncMonitorWaveformTotalFrames);
            if (ring == null)
                return new SyncMonitorWaveformSnapshot(Array.Empty<short>(), endFrameSnapshot, endFrameSnapshot, Array.Empty<SyncMonitorWaveformEvent>());

            int writeSnapshot = System.Threading.Volatile.Read(ref syncMonitorWaveformRingWrite);
            bool filledSnapshot = System.Threading.Volatile.Read(ref syncMonitorWaveformRingFilled);
            long endFrame = System.Threading.Volatile.Read(ref syncMonitorWaveformTotalFrames);
            int available = filledSnapshot ? SyncMonitorWaveformRingSamples : writeSnapshot;
            if (available <= 0)
                return new SyncMonitorWaveformSnapshot(Array.Empty<short>(), endFrame, endFrame, Array.Empty<SyncMonitorWaveformEvent>());

            int requestedFrames = windowSamples > 0 ? Math.Min(windowSamples, available * SyncMonitorWaveformCaptureStride) : available * SyncMonitorWaveformCaptureStride;
            int requestedSourceCount = Math.Min(available, Math.Max(1, (requestedFrames + SyncMonitorWaveformCaptureStride - 1) / SyncMonitorWaveformCaptureStride));
            int snapshotTake = maxSnapshotSamples > 0 ? Math.Min(requestedSourceCount, maxSnapshotSamples) : requestedSourceCount;
            var snapshot = snapshotBuffer != null && snapshotBuffer.Length >= snapshotTake ? snapshotBuffer : new short[snapshotTake];
            int oldestIndex = filledSnapshot ? writeSnapshot : 0;
            int start = (available - requestedSourceCount + oldestIndex) % SyncMonitorWaveformRingSamples;
            CopyRingTail(ring, start, requestedSourceCount, snapshot, snapshotTake);
            long startFrame = endFrame - requestedFrames;

            IReadOnlyList<SyncMonitorWaveformEvent> events = Array.Empty<SyncMonitorWaveformEvent>();
            if (includeEvents && System.Threading.Monitor.TryEnter(syncMonitorWaveformLock))
            {
                try
                {
                    var eventCopy = new List<SyncMonitorWaveformEvent>();
                    foreach (var ev in syncMonitorWaveformEvents)
                        if (ev.Frame >= startFrame && ev.Frame <= endFrame)
                            eventCopy.Add(ev);
                    events = eventCopy;
                }
                finally
                {
                    System.Threading.Monitor.Exit(syncMonitorWaveformLock);
                }
            }

            return new SyncMonitorWaveformSnapshot(snapshot, startFrame, endFrame, events, requestedSourceCount, snapshotTake);
        }

        /// <summary>
        /// Copies ring entries from start with wrap. When the output is smaller, each output sample
        /// takes the entry of largest magnitude in its share of the source, keeping its sign, so
        /// short peaks survive the reduction. Every share has at least one entry.
        /// </summary>
        static void CopyRingTail(SegmentedShortRing ring, int start, int sourceTake, short[] snapshot, int snapshotTake)
        {
            int ringSamples = ring.Length;
            if (snapshotTake >= sourceTake)
            {
                for (int i = 0; i < sourceTake; i++)
                {
                    int ringIndex = (start + i) % ringSamples;
                    snapshot[i] = ring[ringIndex];
                }
                return;
            }

            for (int i = 0; i < snapshotTake; i++)
            {
                int fromIndex = (int)((long)i * sourceTake / snapshotTake);
                int toIndex = (int)((long)(i + 1) * sourceTake / snapshotTake);
                if (toIndex <= fromIndex)
                    toIndex = fromIndex + 1;
                short best = 0;
                int bestAbs = -1;
                for (int j = fromIndex; j < toIndex && j < sourceTake; j++)
                {
                    int ringIndex = (start + j) % ringSamples;
                    short value = ring[ringIndex];
                    int abs = Math.Abs(value);
                    if (abs > bestAbs)
                    {
                        best = value;
                        bestAbs = abs;
                    }
                }
                snapshot[i] = best;
            }
        }

        /// <summary>
        /// The same read for the input ring filled by Enqueue, limited to the newest entries
        /// spanning the current queue length, so it roughly shows the audio still waiting. For
        /// example, 1920 queued frames select 240 entries. No events are attached.
        /// </summary>
        public SyncMonitorWaveformSnapshot GetSyncMonitorQueuedWaveformSnapshotInfo(int maxSnapshotSamples, short[] snapshotBuffer = null)
        {
            var ring = syncMonitorInputRing;
            long end = System.Threading.Volatile.Read(ref syncMonitorInputTotalFrames);
            if (ring == null)
                return new SyncMonitorWaveformSnapshot(Array.Empty<short>(), end, end, Array.Empty<SyncMonitorWaveformEvent>());

            int write = System.Threading.Volatile.Read(ref syncMonitorInputRingWrite);
            bool filled = System.Threading.Volatile.Read(ref syncMonitorInputRingFilled);
            int queueSamples = ObservedSampleCount;
            int available = filled ? SyncMonitorWaveformRingSamples : write;
            if (available <= 0 || queueSamples <= 0)
                return new SyncMonitorWaveformSnapshot(Array.Empty<short>(), end, end, Array.Empty<SyncMonitorWaveformEvent>());

            int requestedFrames = Math.Min(queueSamples, available * SyncMonitorWaveformCaptureStride);
            int requestedSourceCount = Math.Min(available, Math.Max(1, requestedFrames / SyncMonitorWaveformCaptureStride));
            int snapshotTake = maxSnapshotSamples > 0 ? Math.Min(requestedSourceCount, maxSnapshotSamples) : requestedSourceCount;
            var snapshot = snapshotBuffer != null && snapshotBuffer.Length >= snapshotTake ? snapshotBuffer : new short[snapshotTake];
            int oldestIndex = filled ? write : 0;
            int start = (available - requestedSourceCount + oldestIndex) % SyncMonitorWaveformRingSamples;
            CopyRingTail(ring, start, requestedSourceCount, snapshot, snapshotTake);
            long startFrame = end - requestedFrames;

            return new SyncMonitorWaveformSnapshot(snapshot, startFrame, end, Array.Empty<SyncMonitorWaveformEvent>(), requestedSourceCount, snapshotTake);
        }

        /// <summary>
        /// Adds the frames actually removed to the operation log's drop total; this can be fewer
        /// than n if the queue runs out.
        /// </summary>
        void DropFrontTracked(int n, bool bopRec, ref int bopDrop)
        {
            int b = totalSampleCount;
            DropFrontSamples(n);
            if (bopRec) bopDrop += b - totalSampleCount;
        }

        /// <summary>
        /// Called on every exit of a read. Any filled frames mark playback as started, which
        /// underrun counting, shortage tracking and delay changes depend on. It also places read
        /// events on the waveform timeline and, when the stream is being recorded, logs a snapshot
        /// of buffer state.
        /// </summary>
        void LogBufferOperation(string context, int filled, int requestSamples, string bopKey, bool bopRec, int bopBefore, int bopDrop)
        {
            long __a = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                if (filled > 0) hasStartedPlayback = true;
                RecordSyncMonitorReadEvent(context, filled, requestSamples);
                if (!bopRec) return;
                BufferOpLog.Instance.Append(bopKey, new BufferOpLog.BufferOpEntry
                {
                    Context = context,
                    SampleCountBefore = bopBefore,
                    SampleCountAfter = totalSampleCount,
                    RequestSamples = requestSamples,
                    FilledSamples = filled,
                    UnderrunSamples = filled < requestSamples ? requestSamples - filled : 0,
                    DropSamples = bopDrop,
                    JitterBufferSamples = JitterBufferSamples,
                    AdaptiveTargetSamples = AdaptiveTargetSamples,
                    DelaySamples = DelaySamples,
                    MaxBufferSamples = MaxBufferSamples,
                    SmoothedJitterMs = smoothedJitterMs,
                    MaxJitterMs = maxJitterMs,
                    SkipSamplesDebt = skipSamplesDebt,
                    XfadeRemaining = xfadeRemaining,
                    IsBuffering = isBuffering,
                    JustRepaired = justRepaired,
                    PacketsInQueue = audioPackets.Count
                });
            }
            finally { AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamLogBufferOperation, __a); }
        }

        /// <summary>
        /// Produces up to requestSamples frames in requestChannels, where 0 means Channels. Under
        /// lockObj it takes the first exit that applies, in this order: muted flush, concealment
        /// holdoff, low-water trip or fade, rebuffer wait, empty-queue concealment, initial delay
        /// wait, overrun drop. Otherwise it does the normal read with drains, phase alignment,
        /// delay step and servo. The result may be empty, shorter than requested, synthesized,
        /// faded, or a cached buffer reused by later reads.
        /// </summary>
        public short[] GetSamplesAsShort(int requestSamples, int requestChannels = 0)
        {
            long __total = AllocationDiagnostics.GetThreadAllocatedBytes();
            long __lockWaitStart = 0;
            bool __lockWaitSamplesStart = false;
            try
            {
                long __rStart = AllocationDiagnostics.GetThreadAllocatedBytes();
                LastRequestSamples = requestSamples;
                string bopKey = string.IsNullOrEmpty(BufferLogKey) ? Name : BufferLogKey;
                bool bopRec = BufferOpLog.Instance.IsRecording(bopKey);
                int bopBefore = 0;
                int bopDrop = 0;
                string lastContext = "normal";
                AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamPreLockSetup, __rStart);
                lock (lockObj)
            {
                __lockWaitStart = AllocationDiagnostics.GetThreadAllocatedBytes();
                __lockWaitSamplesStart = true;
                if (requestChannels == 0) requestChannels = Channels;
                if (bopRec) bopBefore = totalSampleCount;

                if (LowWaterBufferGuard && requestSamples > 0)
                {
                    // Smoothed request size, seeded by the first request and weighting each later
                    // read by 0.1. The guard uses it to size thresholds when request sizes vary.
                    lowWaterReqEwma = lowWaterReqEwma <= 0 ? (double)requestSamples : lowWaterReqEwma * 0.9 + requestSamples * 0.1;
                }

                if (requestSamples > 0)
                {
                    TotalReadRequestedSamples += requestSamples;
                    AddRateSample(readRateBucketSecond, readRateBucketSamples, requestSamples);
                    if (LowWaterBufferGuard) UpdateQueueTrace(totalSampleCount);
                }
                // While muted, each read discards everything queued but keeps the last timestamps,
                // so consumers still see time advance. All buffering, servo and concealment state
                // restarts, and the meters decay.
                if (isMuted)
                {
                    if (pendingPacket != null && pendingPacket.Timestamp > 0)
                    {
                        LastConsumedTimestamp = pendingPacket.Timestamp;
                        if (pendingPacket.ReceiveTimestamp > 0) LastConsumedReceiveTimestamp = pendingPacket.ReceiveTimestamp;
                    }
                    if (LowWaterBufferGuard && totalSampleCount > 0)
                        RecordLowWaterEvent(LowWaterEventKind.Clear, totalSampleCount, 0, requestSamples, -1.0);
                    ResetLowWaterEpisodeState();
                    foreach (AudioPacket ap in audioPackets)
                    {
                        if (ap.Timestamp > 0) LastConsumedTimestamp = ap.Timestamp;
                        if (ap.ReceiveTimestamp > 0) LastConsumedReceiveTimestamp = ap.ReceiveTimestamp;
                        ap.Release();
                    }
                    pendingPacket?.Release();
                    audioPackets.Clear();
                    pendingPacket = null;
                    pendingConsumedSamples = 0;
                    totalSampleCount = 0;
                    PublishBgmStampCursorLocked();
                    isBuffering = true;
                    delayAdjustmentPending = false;
                    delayStepEligible = false;
                    delayStepRebufferActive = false;
                    queueServoErrorInitialized = false;
                    queueServoLastTargetSamples = -1;
                    queueServoCorrectionCarry = 0;
                    queueServoIntegralPpm = 0;
                    queueServoSuppressIntegralUntilNearTarget = false;
                    plcHoldoffActive = false;
                    plcHoldoffResumeSamples = 0;
                    plcShortageEwma = 0;
                    plcAutoSuspended = false;
                    ResetPlcRepairState();
                    DecayLevel();
                    LogBufferOperation("muted", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                    return Array.Empty<short>();
                }
                // Holdoff waits for target + one request to be queued before playing again. Until
                // then each read returns empty, counts an underrun and feeds the shortage average.
                // If that average auto-suspends concealment, the holdoff is cleared and this read
                // continues.
                if (plcHoldoffActive)
                {
                    plcHoldoffResumeSamples = GetPlcHoldoffResumeSamples(requestSamples);
                    int wantedSamples = Math.Max(1, plcHoldoffResumeSamples);
                    if (totalSampleCount >= wantedSamples)
                    {
                        plcHoldoffActive = false;
                        plcHoldoffResumeSamples = 0;
                        lastContext = "plc-holdoff-release";
                    }
                    else
                    {
                        if (hasStartedPlayback && requestSamples > 0)
                        {
                            UnderrunCount++;
                            lastIncidentTick = sw.ElapsedTicks;
                        }
                        UpdatePlcShortage(requestSamples, requestSamples);
                        if (plcHoldoffActive)
                        {
                            DecayLevel();
                            LogBufferOperation("plc-holdoff", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                            return Array.Empty<short>();
                        }
                        lastContext = "plc-suspend-release";
                    }
                }

                // Low-water guard during steady playback. For example, jitter target 1920 and
                // request 480 give a mark of min(1920, max(960, 480)) = 960. A queue of 700 still
                // covers the request and is only counted as a deferral; a queue of 300 trips back
                // into buffering, handled below.
                if (LowWaterBufferGuard && JitterBufferSamples > 0 && !isBuffering && hasStartedPlayback)
                {
                    int lw = GetLowWaterBufferGuardSamples(requestSamples);
                    if (lw > 0 && totalSampleCount < lw)
                    {
                        if (totalSampleCount >= requestSamples)
                        {
                            LowWaterDeferCount++;
                            if (totalSampleCount < LowWaterDeferMinQueue) LowWaterDeferMinQueue = totalSampleCount;
                        }
                        else
                        {
                            isBuffering = true;
                            forceBlendOnceOnNormal = true;
                            LowWaterTripCount++;
                            double sinceLast = lastLowWaterTripTick > 0
                                ? (double)(sw.ElapsedTicks - lastLowWaterTripTick) / Stopwatch.Frequency
                                : double.MaxValue;
                            // Trips within 300 s of each other count as consecutive, which widens
                            // the later rebuffer cap.
                            lowWaterConsecutiveTrips = sinceLast <= 300.0 ? lowWaterConsecutiveTrips + 1 : 1;
                            lastLowWaterTripTick = sw.ElapsedTicks;
                            LastTripRequestSamples = requestSamples;
                            LastTripQueueSamples = totalSampleCount;
                            LastTripLowWaterSamples = lw;
                            LastTripEnqueueGapMs = enqueueGapLastTick > 0
                                ? (sw.ElapsedTicks - enqueueGapLastTick) * 1000.0 / Stopwatch.Frequency
                                : -1.0;
                            lowWaterRebufferPending = true;
                            RecordLowWaterEvent(LowWaterEventKind.Trip, totalSampleCount, lw, requestSamples, LastTripEnqueueGapMs);
                        }
                    }
                }

                // Nothing is queued while playing. Concealment goes to holdoff for asymmetric
                // peers, or when the synthetic streak or debt would pass the limit. Otherwise a
                // full request is synthesized. With concealment off, an empty array is returned.
                if (totalSampleCount == 0 && !isBuffering)
                {
                    if (requestSamples > 0)
                    {
                        UnderrunCount++;
                        lastIncidentTick = sw.ElapsedTicks;
                    }
                    UpdatePlcShortage(requestSamples, requestSamples);
                    bool asymZeroFill = PeerGranularitySamples > requestSamples * 4;
                    if (PlcEffective && requestSamples > 0 && (asymZeroFill || ShouldEnterPlcHoldoff(requestSamples, requestSamples)))
                    {
                        EnterPlcHoldoff(requestSamples);
                        DecayLevel();
                        LogBufferOperation(asymZeroFill ? "plc-holdoff-asym-zero" : "plc-holdoff-enter-zero", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return Array.Empty<short>();
                    }
                    if (PlcEffective && !asymZeroFill && requestSamples > 0)
                    {
                        EnsureAudioRepair(requestChannels);
                        var synth = GetCachedResultBuffer(requestSamples * requestChannels);
                        audioRepair.Synthesize(synth, requestSamples);
                        RepairCount++;
                        // The streak is capped at the limit. The same frames become debt, which
                        // later arrivals repay by being trimmed.
                        plcSyntheticStreakSamples = Math.Min(
                            plcSyntheticStreakSamples + requestSamples,
                            GetPlcSyntheticLimitSamples(requestSamples));
                        int plcLimit = GetPlcSyntheticLimitSamples(requestSamples);
                        skipSamplesDebt = Math.Min(skipSamplesDebt + requestSamples, plcLimit);
                        justRepaired = true;
                        forceBlendOnceOnNormal = true;
                        CaptureRepairTail(synth, requestSamples, requestChannels);
                        audioRepair.BeginCrossfade();
                        // The crossfade length is twice the request, at least 64 and at most 240
                        // frames: a request of 480 gives 240, and 16 gives 64.
                        xfadeTotalFrames = Math.Min(RepairXfadeFrames, Math.Max(64, requestSamples * 2));
                        xfadeRemaining = xfadeTotalFrames;
                        PrepareXfadeSynth(requestChannels);
                        BeginRecoveryCapture(synth, 0, requestSamples, requestChannels);
                        // Before is the previous tail plus zeros, and After is the tail plus the
                        // synthesized request. The junction is counted in channel-0 frames.
                        if (PlcVisCaptureEnabled && lastReadTail != null && lastReadTail.Length > 0)
                        {
                            int combinedLen = lastReadTail.Length + synth.Length;
                            var visBefore = new short[combinedLen];
                            Array.Copy(lastReadTail, 0, visBefore, 0, lastReadTail.Length);
                            var visAfter = new short[combinedLen];
                            Array.Copy(lastReadTail, 0, visAfter, 0, lastReadTail.Length);
                            Array.Copy(synth, 0, visAfter, lastReadTail.Length, synth.Length);
                            int junctionCh0 = lastReadTail.Length / requestChannels;
                            SetPlcVis(visBefore, visAfter, requestChannels, "underrun-zero", junctionCh0);
                        }
                        else NotifyPlcEvent("underrun-zero", -1);
                        DecayLevel();
                        LogBufferOperation("underrun-zero", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(synth, requestChannels, "underrun-zero");
                    }
                    DecayLevel();
                    LogBufferOperation("underrun-zero", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                    return Array.Empty<short>();
                }

                // Leaving buffering needs delay + threshold + one request queued. With
                // LimitRebufferToAdaptive, the threshold drops to max(adaptive target, 2 requests)
                // when the adaptive target is smaller.
                if (JitterBufferSamples > 0 && isBuffering)
                {
                    int rebufferThreshold = JitterBufferSamples;
                    if (LimitRebufferToAdaptive && AdaptiveJitter && AdaptiveTargetSamples > 0 && AdaptiveTargetSamples < JitterBufferSamples)
                    {
                        rebufferThreshold = Math.Min(JitterBufferSamples, Math.Max(AdaptiveTargetSamples, requestSamples * 2));
                    }

                    // After a guard trip, the threshold is capped at the low-water mark + 3
                    // smoothed requests, doubled for each further consecutive trip, up to ×16. For
                    // example, mark 960 and request 480 give a cap of 2400, or 9600 on the third
                    // trip in a row.
                    if (LowWaterBufferGuard && hasStartedPlayback && requestSamples > 0)
                    {
                        int s3lw = GetLowWaterBufferGuardSamples(requestSamples);
                        if (s3lw > 0)
                        {
                            int reqEst = lowWaterReqEwma > 0 ? (int)Math.Ceiling(lowWaterReqEwma) : requestSamples;
                            int backoffShift = Math.Clamp(lowWaterConsecutiveTrips - 1, 0, 4);
                            long s3Cap = (long)(s3lw + reqEst * 3) << backoffShift;
                            rebufferThreshold = (int)Math.Min((long)rebufferThreshold, s3Cap);
                        }
                    }

                    int minSamplesToResume = AddSamplesClamped(AddSamplesClamped(DelaySamples, rebufferThreshold), requestSamples);
                    if (totalSampleCount < minSamplesToResume)
                    {
                        // With the guard on, waiting returns a fade from the last output frame to
                        // silence instead of nothing, logged as a full fill. A delay-step rebuffer
                        // is not counted as a guard read or a shortage.
                        if (LowWaterBufferGuard && hasStartedPlayback && requestSamples > 0)
                        {
                            bool delayStepHold = delayStepRebufferActive;
                            if (!delayStepHold)
                            {
                                LowWaterGuardReadCount++;
                                UpdatePlcShortage(requestSamples, requestSamples);
                            }
                            string holdContext = delayStepHold ? "delay-step-rebuffer" : "low-water-guard";
                            DecayLevel();
                            LogBufferOperation(holdContext, requestSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                            return CheckAndReturn(BuildLowWaterGuardSamples(requestSamples, requestChannels), requestChannels, holdContext);
                        }
                        // Without the guard, the read returns empty, and an underrun is counted
                        // unless the wait belongs to a delay step.
                        if (hasStartedPlayback && requestSamples > 0 && !delayStepRebufferActive)
                        {
                            UnderrunCount++;
                            lastIncidentTick = sw.ElapsedTicks;
                        }
                        if (!delayStepRebufferActive)
                            UpdatePlcShortage(requestSamples, requestSamples);
                        DecayLevel();
                        string rebufferCtx = delayStepRebufferActive ? "delay-step-rebuffer" : "buffering-rebuffer";
                        LogBufferOperation(rebufferCtx, 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return Array.Empty<short>();
                    }
                    if (lowWaterRebufferPending)
                    {
                        lowWaterRebufferPending = false;
                        double recoverDwellMs = lastLowWaterTripTick > 0
                            ? (sw.ElapsedTicks - lastLowWaterTripTick) * 1000.0 / Stopwatch.Frequency
                            : -1.0;
                        // Records how long the stream stayed below the mark since the trip.
                        RecordLowWaterEvent(LowWaterEventKind.Recover, totalSampleCount, minSamplesToResume, requestSamples, recoverDwellMs);
                    }
                    if (delayStepRebufferActive) FinishDelayStepRebuffer(requestSamples);
                    isBuffering = false;
                }
                else if (JitterBufferSamples == 0 && DelaySamples == 0 && isBuffering && totalSampleCount > 0)
                {
                    // With no jitter target and no delay, playback resumes as soon as anything is
                    // queued.
                    isBuffering = false;
                }

                // Reached with an empty queue while still buffering, for example with a zero
                // jitter target and nothing queued.
                if (totalSampleCount == 0)
                {
                    if (hasStartedPlayback && requestSamples > 0) {
                        UnderrunCount++;
                        lastIncidentTick = sw.ElapsedTicks;
                    }
                    UpdatePlcShortage(requestSamples, requestSamples);
                    DecayLevel();
                    LogBufferOperation("buffering-zero", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                    return Array.Empty<short>();
                }

                // With a delay set, the first fill and every rebuffer wait for target + one
                // request to be queued.
                bool s3Initial = !hasStartedPlayback || isBuffering;
                int targetQueue = GetTargetQueueSamples();
                int initialReady = AddSamplesClamped(targetQueue, requestSamples);
                if (DelaySamples > 0 && s3Initial && totalSampleCount < initialReady)
                {
                    DecayLevel();
                    LogBufferOperation(delayStepRebufferActive ? "delay-step-rebuffer" : "buffering-delay-initial", 0, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                    return Array.Empty<short>();
                }
                if (DelaySamples > 0 && isBuffering && totalSampleCount >= initialReady)
                {
                    if (delayStepRebufferActive) FinishDelayStepRebuffer(requestSamples);
                    isBuffering = false;
                }

                // A positive sequence counter marks a sequenced remote stream. Aggressive drain
                // applies only to such streams, while local catch-up is for unsequenced audio with
                // the guard on.
                bool s3ActiveStream = lastSeqCounter > 0;
                bool runAggressiveDrain = AggressiveDrain && s3ActiveStream;
                bool lwLocalCatchup = LowWaterBufferGuard && !s3ActiveStream && JitterBufferSamples > 0;

                // Drains run only when neither the servo nor a pending delay change is steering
                // the queue level.
                if (!QueueServoEnabled && !delayAdjustmentPending)
                {
                    int drainTargetQueue = targetQueue;
                    int drainThreshold;
                    if (runAggressiveDrain)
                    {
                        drainThreshold = drainTargetQueue + requestSamples * 3;
                    }
                    else if (MaxBufferSamples > 0)
                    {
                        int delayOverlayMax = AddSamplesClamped(DelaySamples, MaxBufferSamples);
                        // For example, target 1920 and request 480 give 3360; with
                        // MaxBufferSamples 4800 and no delay, the threshold becomes 4800.
                        drainThreshold = Math.Max(AddSamplesClamped(drainTargetQueue, requestSamples * 3), delayOverlayMax);
                    }
                    else
                    {
                        drainThreshold = drainTargetQueue + requestSamples * 3;
                    }

                    if (totalSampleCount > drainThreshold)
                    {
                        if (runAggressiveDrain)
                        {
                            // Drops one whole request, but only when the queue is at least two
                            // requests above target + 2 requests.
                            int aboveTarget = totalSampleCount - (drainTargetQueue + requestSamples * 2);
                            int catchupMinFrames = requestSamples * 2;
                            if (aboveTarget >= catchupMinFrames)
                            {
                                DropFrontTracked(requestSamples, bopRec, ref bopDrop);
                                SoftDrainCount++;
                                SoftDrainSamples += requestSamples;
                                lastContext = "soft-drain";
                                forceBlendOnceOnNormal = true;
                            }
                        }
                        else if (lwLocalCatchup)
                        {
                            // Removes 1 to 3 frames per read, depending on how far the cap is
                            // exceeded. For example, with request 480, an excess of 2880 or more
                            // removes 3, and 960 or more removes 2.
                            int aboveCap = totalSampleCount - drainThreshold;
                            int perRead = aboveCap >= requestSamples * 6 ? QueueServoMaxFramesPerRead
                                        : aboveCap >= requestSamples * 2 ? 2 : 1;
                            DropFrontTracked(perRead, bopRec, ref bopDrop);
                            SoftDrainCount++;
                            SoftDrainSamples += perRead;
                            lastContext = "wasapi-local-catchup";
                        }
                        else
                        {
                            // Slowest path: one frame per 16 reads spent above the threshold.
                            softDrainPaceCounter++;
                            if (softDrainPaceCounter >= 16)
                            {
                                softDrainPaceCounter = 0;
                                DropFrontTracked(1, bopRec, ref bopDrop);
                                SoftDrainCount++;
                                SoftDrainSamples += 1;
                                lastContext = "soft-drain";
                            }
                        }
                    }
                    else softDrainPaceCounter = 0;
                }
                else
                {
                    softDrainPaceCounter = 0;
                }

                // Overrun when the queue minus delay exceeds three times (jitter target + 2
                // requests), or MaxBufferSamples if that is larger. One request is read first,
                // then the queue is cut to max(jitter + 2 requests, two thirds of that bound) +
                // delay. For example, target 1920, request 480 and no delay give a bound of 8640;
                // a queue of 10000 reads 480 and drops 3760, leaving 5760.
                int hardOverrunThreshold = JitterBufferSamples + requestSamples * 2;
                int hardOverrunStandard = MaxBufferSamples > 0 ? Math.Max(MaxBufferSamples, hardOverrunThreshold * 3) : Math.Max(requestSamples, hardOverrunThreshold * 3);
                if (totalSampleCount - DelaySamples > hardOverrunStandard)
                {
                    OverrunCount++;
                    lastIncidentTick = sw.ElapsedTicks;
                    int standardOver = Math.Max(hardOverrunThreshold, hardOverrunStandard * 2 / 3) + DelaySamples;
                    int dropForward = totalSampleCount - standardOver - requestSamples;
                    if (dropForward < 0) dropForward = 0;
                    var olBuf = GetCachedResultBuffer(requestSamples * requestChannels);
                    int filled = ReadFromQueue(olBuf, requestSamples, requestChannels);
                    // The blend is claimed before the drop; the drop then requests another blend
                    // for the following read.
                    int olBlend = TakePendingBoundaryBlend(filled);
                    if (dropForward > 0)
                    {
                        DropFrontTracked(dropForward, bopRec, ref bopDrop);
                        forceBlendOnceOnNormal = true;
                    }
                    UpdatePlcShortage(requestSamples - filled, requestSamples);
                    UpdateLevelFromSamples(olBuf, filled * requestChannels, requestChannels);
                    if (filled < requestSamples)
                    {
                        // A short read is copied into an exact-length array, so the result length
                        // matches the frames read.
                        var partial = new short[filled * requestChannels];
                        Array.Copy(olBuf, partial, partial.Length);
                        plcSyntheticStreakSamples = 0;
                        LogBufferOperation("overrun", filled, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(partial, requestChannels, "overrun", olBlend);
                    }
                    else
                    {
                        plcSyntheticStreakSamples = 0;
                        LogBufferOperation("overrun", requestSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(olBuf, requestChannels, "overrun", olBlend);
                    }
                }

                // After concealment, once 136 real frames are queued, drops the offset at which
                // the queued audio best matches the synthesized tail. It runs once: the tail and
                // the flag are cleared even when no offset is found.
                if (justRepaired && repairTailMono != null && totalSampleCount >= RepairTailLength + 8)
                {
                    int drop = EstimatePhaseAlignOffset(requestChannels);
                    if (drop > 0)
                    {
                        DropFrontTracked(drop, bopRec, ref bopDrop);
                        lastContext = "phase-align";
                        PhaseAlignCount++;
                        LastPhaseAlignOffset = drop;
                    }
                    repairTailMono = null;
                    justRepaired = false;
                }

                int resultLen = requestSamples * requestChannels;
                var result = GetCachedResultBuffer(resultLen);

                // Computed before the delay-step check, so the smoothed error used there includes
                // this read.
                int queueServoCorrection = CalculateQueueServoCorrection(targetQueue, requestSamples);
                if (delayAdjustmentPending) {
                    // Error of the queue level left after this read against the target; positive
                    // means too much audio.
                    int srvErr = Math.Max(0, totalSampleCount - requestSamples) - targetQueue;
                    bool passedNear = Math.Abs(srvErr) > DelayStepEscalationSamples
                           && Math.Abs(queueServoErrorEwma) > DelayStepEscalationSamples;
                    bool passedForce = delayStepEligible
                           || (Math.Abs(srvErr) > DelayStepUnconditionalSamples
                               && Math.Abs(queueServoErrorEwma) > DelayStepUnconditionalSamples);
                    bool performStep = passedNear && passedForce;
                    // Too much audio: drop the excess at once and restart the servo, with no
                    // correction this read.
                    if (performStep && srvErr > 0) {
                        DropFrontTracked(srvErr, bopRec, ref bopDrop);
                        DelayStepDropCount++;
                        DelayStepDropSamples += srvErr;
                        RecordDelayStepEvent(DelayStepEventKind.Drop, srvErr, requestSamples);
                        forceBlendOnceOnNormal = true;
                        delayAdjustmentPending = false;
                        delayStepEligible = false;
                        queueServoErrorInitialized = false;
                        queueServoCorrectionCarry = 0;
                        queueServoCorrection = 0;
                    } else if (performStep) {
                        isBuffering = true;
                        delayStepRebufferActive = true;
                        delayStepRebufferStartTick = sw.ElapsedTicks;
                        DelayStepRebufferCount++;
                        RecordDelayStepEvent(DelayStepEventKind.Rebuffer, -srvErr, requestSamples);
                        delayAdjustmentPending = false;
                        delayStepEligible = false;
                        queueServoErrorInitialized = false;
                        queueServoCorrectionCarry = 0;
                        DecayLevel();
                        LogBufferOperation("delay-step-rebuffer", requestSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(BuildLowWaterGuardSamples(requestSamples, requestChannels), requestChannels, "delay-step-rebuffer");
                    }
                }
                // Positive corrections drop frames before reading; negative ones read fewer real
                // frames and repeat the last one. For example, −2 with request 480 reads 478
                // frames and repeats the last of them twice. Filling needs at least one real frame
                // and applies only when the read was complete.
                int servoDrop = Math.Max(0, queueServoCorrection);
                int servoFill = Math.Max(0, -queueServoCorrection);
                if (servoDrop > 0) {
                    DropFrontTracked(servoDrop, bopRec, ref bopDrop);
                    SoftDrainCount++;
                    SoftDrainSamples += servoDrop;
                    lastContext = "queue-servo-drain";
                }
                if (servoFill >= requestSamples) servoFill = requestSamples - 1;
                int requestAudioSamples = requestSamples - servoFill;
                int filledSamples = ReadFromQueue(result, requestAudioSamples, requestChannels);
                int boundaryBlendFrames = TakePendingBoundaryBlend(filledSamples);
                if (servoFill > 0 && filledSamples == requestAudioSamples) {
                    int repeatLast = (filledSamples - 1) * requestChannels;
                    for (int i = 0; i < servoFill; i++) {
                        for (int c = 0; c < requestChannels; c++)
                            result[(filledSamples + i) * requestChannels + c] = result[repeatLast + c];
                    }
                    filledSamples += servoFill;
                    SoftFillCount++;
                    SoftFillSamples += servoFill;
                    lastContext = "queue-servo-fill";
                }

                // Blends the precomputed synthetic continuation into real audio. alpha rises from
                // done/total toward 1 across reads; the real sample is weighted by alpha and the
                // synthetic one by 1 − alpha, clamped to 16 bits. For example, a 240-frame fade
                // finishes inside one 480-frame read, but takes two 120-frame reads.
                if (xfadeRemaining > 0 && filledSamples > 0 && precomputedXfadeSynth != null && xfadeTotalFrames > 0)
                {
                    int blend = Math.Min(xfadeRemaining, filledSamples);
                    int synthBase = xfadeTotalFrames - xfadeRemaining;
                    for (int i = 0; i < blend; i++)
                    {
                        float alpha = (float)(synthBase + i) / xfadeTotalFrames;
                        float inv = 1f - alpha;
                        short realFirst = result[i * requestChannels];
                        for (int c = 0; c < requestChannels; c++)
                        {
                            int idx = i * requestChannels + c;
                            int synthIdx = (synthBase + i) * requestChannels + c;
                            int mixed = (int)(result[idx] * alpha + precomputedXfadeSynth[synthIdx] * inv);
                            if (mixed > 32767) mixed = 32767;
                            else if (mixed < -32768) mixed = -32768;
                            result[idx] = (short)mixed;
                        }
                        AppendRecoveryXfadeSample(realFirst, result[i * requestChannels]);
                    }
                    xfadeRemaining -= blend;
                    // The fade is done. The reference to the synthetic buffer is dropped (the
                    // cache array is kept), the repair engine leaves crossfade mode, and the
                    // recovery capture is published.
                    if (xfadeRemaining <= 0)
                    {
                        precomputedXfadeSynth = null;
                        precomputedXfadeFrames = 0;
                        audioRepair?.EndCrossfade();
                        FinalizeRecoveryCapture();
                    }
                }

                // History is fed with what is actually played, after fills and fades, so later
                // synthesis continues from the output.
                if (UseLpcPitchPlc && filledSamples > 0)
                {
                    long __f = AllocationDiagnostics.GetThreadAllocatedBytes();
                    EnsureAudioRepair(requestChannels);
                    audioRepair.FeedHistory(result.AsSpan(0, filledSamples * requestChannels));
                    AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamFeedHistory, __f);
                }
                // Keeps the tail and the channel-0 playback ring for visual captures. Tails under
                // 16 frames are not kept.
                if (PlcVisCaptureEnabled)
                {
                    long __p1 = AllocationDiagnostics.GetThreadAllocatedBytes();
                    int tailFrames = Math.Min(RepairTailLength, filledSamples);
                    if (tailFrames >= 16)
                    {
                        int tailLen = tailFrames * requestChannels;
                        if (lastReadTail == null || lastReadTail.Length != tailLen)
                            lastReadTail = new short[tailLen];
                        Array.Copy(result, (filledSamples - tailFrames) * requestChannels, lastReadTail, 0, tailLen);
                    }
                    AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamTailCopy, __p1);
                    long __p2 = AllocationDiagnostics.GetThreadAllocatedBytes();
                    for (int i = 0; i < filledSamples; i++)
                    {
                        recentPlaybackRing[recentPlaybackRingWrite] = result[i * requestChannels];
                        recentPlaybackRingWrite++;
                        if (recentPlaybackRingWrite >= RecentPlaybackRingSamples)
                        {
                            recentPlaybackRingWrite = 0;
                            recentPlaybackRingFilled = true;
                        }
                    }
                    AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamRecentRing, __p2);
                }
                int filledResultSamples = filledSamples * requestChannels;
                long __m = AllocationDiagnostics.GetThreadAllocatedBytes();
                UpdateLevelFromSamples(result, filledResultSamples, requestChannels);
                AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamUpdateLevel, __m);

                // Short read: counts an underrun. With adaptive jitter, both estimates are raised
                // to 1.2 × the missing time; for example, 240 missing frames at 48000 Hz raise
                // them to at least 6 ms.
                if (filledSamples < requestSamples)
                {
                    UnderrunCount++;
                    lastIncidentTick = sw.ElapsedTicks;
                    int missingFramesTotal = requestSamples - filledSamples;
                    UpdatePlcShortage(missingFramesTotal, requestSamples);
                    if (AdaptiveJitter)
                    {
                        double underrunMs = (requestSamples - filledSamples) * 1000.0 / SampleRate;
                        smoothedJitterMs = Math.Max(smoothedJitterMs, underrunMs * 1.2);
                        maxJitterMs = Math.Max(maxJitterMs, underrunMs * 1.2);
                    }
                    bool asymUnderrun = PeerGranularitySamples > requestSamples * 4;
                    // Holdoff returns only the real frames in a new array; the cached buffer's
                    // unfilled tail is not handed out.
                    if (PlcEffective && (asymUnderrun || ShouldEnterPlcHoldoff(missingFramesTotal, requestSamples)))
                    {
                        EnterPlcHoldoff(requestSamples);
                        var holdPcm = new short[filledResultSamples];
                        Array.Copy(result, 0, holdPcm, 0, filledResultSamples);
                        LogBufferOperation(asymUnderrun ? "plc-holdoff-asym-out" : "plc-holdoff-enter-out", filledSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(holdPcm, requestChannels, "underrun-out", boundaryBlendFrames);
                    }
                    if (PlcEffective)
                    {
                        EnsureAudioRepair(requestChannels);
                        // Synthesizes the missing frames in place after the real ones. The repair
                        // tail and crossfade then start from this mixed buffer.
                        audioRepair.Synthesize(result.AsSpan(filledResultSamples, missingFramesTotal * requestChannels), missingFramesTotal);
                        RepairCount++;
                        plcSyntheticStreakSamples = Math.Min(
                            plcSyntheticStreakSamples + missingFramesTotal,
                            GetPlcSyntheticLimitSamples(requestSamples));
                        int plcLimit2 = GetPlcSyntheticLimitSamples(requestSamples);
                        skipSamplesDebt = Math.Min(skipSamplesDebt + missingFramesTotal, plcLimit2);
                        justRepaired = true;
                        forceBlendOnceOnNormal = true;
                        CaptureRepairTail(result, requestSamples, requestChannels);
                        audioRepair.BeginCrossfade();
                        xfadeTotalFrames = Math.Min(RepairXfadeFrames, Math.Max(64, missingFramesTotal * 2));
                        xfadeRemaining = xfadeTotalFrames;
                        PrepareXfadeSynth(requestChannels);
                        BeginRecoveryCapture(result, filledSamples, missingFramesTotal, requestChannels);
                        // Before holds the real frames plus zeros for the gap, and After holds the
                        // full buffer. The junction is the first missing frame.
                        if (PlcVisCaptureEnabled)
                        {
                            int missingResultSamples = missingFramesTotal * requestChannels;
                            var visBefore = new short[filledResultSamples + missingResultSamples];
                            Array.Copy(result, 0, visBefore, 0, filledResultSamples);
                            int junctionCh0 = filledSamples;
                            var visAfter = new short[requestSamples * requestChannels];
                            Array.Copy(result, 0, visAfter, 0, visAfter.Length);
                            SetPlcVis(visBefore, visAfter, requestChannels, "underrun-out", junctionCh0);
                        }
                        else NotifyPlcEvent("underrun-out", filledSamples);
                        LogBufferOperation("underrun-out", filledSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(result, requestChannels, "underrun-out", boundaryBlendFrames);
                    }
                    else
                    {
                        // Concealment is off, so just the real frames are returned.
                        var partial = new short[filledResultSamples];
                        Array.Copy(result, partial, partial.Length);
                        LogBufferOperation("underrun-out", filledSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                        return CheckAndReturn(partial, requestChannels, "underrun-out", boundaryBlendFrames);
                    }
                }
                else
                {
                    // A complete read ends the synthetic streak and feeds a zero shortage.
                    plcSyntheticStreakSamples = 0;
                    UpdatePlcShortage(0, requestSamples);
                }
                LogBufferOperation(lastContext, filledSamples, requestSamples, bopKey, bopRec, bopBefore, bopDrop);
                return CheckAndReturn(result, requestChannels, lastContext, boundaryBlendFrames);
            }
            }
            finally { if (__lockWaitSamplesStart) AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamLockBody, __lockWaitStart); AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamGetSamples, __total); }
        }

        /// <summary>
        /// Concealment may synthesize up to 130 ms in a row (6240 frames at 48000 Hz), or two
        /// requests if that is more.
        /// </summary>
        const int PlcMaxSyntheticMs = 130;
        int GetPlcSyntheticLimitSamples(int requestSamples)
        {
            int limit = PlcMaxSyntheticMs * SampleRate / 1000;
            int reqLimit = Math.Max(1, requestSamples) * 2;
            return Math.Max(limit, reqLimit);
        }

        /// <summary>
        /// One-shot: returns up to 32 frames of blend after a discontinuity and clears the request.
        /// With no real frames, it stays armed for the next read.
        /// </summary>
        int TakePendingBoundaryBlend(int realFrames)
        {
            if (realFrames <= 0 || !forceBlendOnceOnNormal) return 0;
            forceBlendOnceOnNormal = false;
            return Math.Min(32, realFrames);
        }

        /// <summary>
        /// Final step for every non-empty result. A boundary blend glides from the last output
        /// frame into the new audio with a raised-cosine weight over (i+1)/(blend+1); for 32 frames
        /// the weight runs from about 0.002 to 0.998. Each blend counts as a pop and is recorded.
        /// Empty data leaves the history untouched; otherwise the last frame becomes the new
        /// history and the data goes to the waveform ring.
        /// </summary>
        short[] CheckAndReturn(short[] data, int channels, string context, int boundaryBlendFrames = 0)
        {
            long __a = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                if (data.Length == 0) return data;
                if (lastOutputSamples.Length != channels)
                    lastOutputSamples = new short[channels];
                if (boundaryBlendFrames > 0)
                {
                    int frames = data.Length / channels;
                    int blend = Math.Min(boundaryBlendFrames, frames);
                    for (int i = 0; i < blend; i++)
                    {
                        float weight = 0.5f * (1f - (float)Math.Cos(Math.PI * (i + 1) / (blend + 1)));
                        for (int c = 0; c < channels; c++)
                        {
                            int idx = i * channels + c;
                            short prev = lastOutputSamples[c];
                            short cur = data[idx];
                            data[idx] = (short)(prev + (cur - prev) * weight);
                        }
                    }
                    StreamPopCount++;
                    LastPopEvent = context;
                    lastPopTick = sw.ElapsedTicks;
                    RecordSyncMonitorWaveformEventAtCurrentFrame("pop", context);
                }
                for (int c = 0; c < channels; c++)
                    lastOutputSamples[c] = data[data.Length - channels + c];
                AppendSyncMonitorWaveform(data, channels);
                return data;
            }
            finally { AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamCheckAndReturn, __a); }
        }

        /// <summary>
        /// Adds one ring entry every 8 output frames. The stride cursor keeps the spacing across
        /// calls: if earlier calls ended 5 frames past a stride boundary, this call samples from
        /// index 3. Each entry is the sample of largest magnitude across channels. Positions and
        /// totals are published with volatile writes for the lock-free snapshot readers.
        /// </summary>
        void AppendSyncMonitorWaveform(short[] data, int channels)
        {
            long __a = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                if (!SyncMonitorWaveformCaptureEnabled) return;
                if (!SyncMonitorWaveformCaptureRequested) return;
                if (channels <= 0 || data.Length == 0) return;
                var ring = syncMonitorWaveformRing;
                if (ring == null) return;
                int frames = data.Length / channels;
                int write = System.Threading.Volatile.Read(ref syncMonitorWaveformRingWrite);
                bool filled = System.Threading.Volatile.Read(ref syncMonitorWaveformRingFilled);
                int cursor = syncMonitorWaveformStrideCursor;
                for (int i = cursor == 0 ? 0 : SyncMonitorWaveformCaptureStride - cursor; i < frames; i += SyncMonitorWaveformCaptureStride)
                {
                    int baseIndex = i * channels;
                    short peak = data[baseIndex];
                    if (channels > 1)
                    {
                        int peakAbs = Math.Abs((int)peak);
                        for (int c = 1; c < channels; c++)
                        {
                            short s = data[baseIndex + c];
                            int abs = Math.Abs((int)s);
                            if (abs > peakAbs)
                            {
                                peak = s;
                                peakAbs = abs;
                            }
                        }
                    }
                    ring[write] = peak;
                    write++;
                    if (write >= SyncMonitorWaveformRingSamples)
                    {
                        write = 0;
                        filled = true;
                    }
                }
                syncMonitorWaveformStrideCursor = (cursor + frames) % SyncMonitorWaveformCaptureStride;
                System.Threading.Volatile.Write(ref syncMonitorWaveformRingWrite, write);
                System.Threading.Volatile.Write(ref syncMonitorWaveformRingFilled, filled);
                System.Threading.Volatile.Write(ref syncMonitorWaveformTotalFrames, System.Threading.Volatile.Read(ref syncMonitorWaveformTotalFrames) + frames);
            }
            finally { AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamAppendSyncMonitor, __a); }
        }

        /// <summary>
        /// The same sampling for incoming packets, decoding little-endian 16-bit bytes. Frames
        /// beyond the packet's bytes are ignored.
        /// </summary>
        void AppendSyncMonitorInputWaveform(AudioPacket packet, int frames)
        {
            if (!SyncMonitorWaveformCaptureEnabled) return;
            if (!SyncMonitorWaveformCaptureRequested) return;
            var data = packet.Data;
            if (data == null || frames <= 0) return;
            int srcCh = Math.Max(1, (int)packet.Channels);
            int bytesPerFrame = AudioPacket.BitsPerSample / 8 * srcCh;
            if (bytesPerFrame <= 0 || packet.DataByteLength < bytesPerFrame) return;
            int available = Math.Min(frames, packet.DataByteLength / bytesPerFrame);
            var ring = syncMonitorInputRing;
            if (ring == null) return;
            int write = syncMonitorInputRingWrite;
            bool filled = syncMonitorInputRingFilled;
            int cursor = syncMonitorInputStrideCursor;
            for (int i = cursor == 0 ? 0 : SyncMonitorWaveformCaptureStride - cursor; i < available; i += SyncMonitorWaveformCaptureStride)
            {
                int baseByte = i * bytesPerFrame;
                short peak = (short)(data[baseByte] | (data[baseByte + 1] << 8));
                if (srcCh > 1)
                {
                    int peakAbs = Math.Abs((int)peak);
                    for (int c = 1; c < srcCh; c++)
                    {
                        int o = baseByte + c * 2;
                        short s = (short)(data[o] | (data[o + 1] << 8));
                        int abs = Math.Abs((int)s);
                        if (abs > peakAbs)
                        {
                            peak = s;
                            peakAbs = abs;
                        }
                    }
                }
                ring[write] = peak;
                write++;
                if (write >= SyncMonitorWaveformRingSamples)
                {
                    write = 0;
                    filled = true;
                }
            }
            syncMonitorInputStrideCursor = (cursor + available) % SyncMonitorWaveformCaptureStride;
            System.Threading.Volatile.Write(ref syncMonitorInputRingWrite, write);
            System.Threading.Volatile.Write(ref syncMonitorInputRingFilled, filled);
            System.Threading.Volatile.Write(ref syncMonitorInputTotalFrames, System.Threading.Volatile.Read(ref syncMonitorInputTotalFrames) + available);
        }

        /// <summary>
        /// Maps read contexts to underrun, overrun, holdoff and buffering events; others are
        /// ignored. The frame is the current total plus the filled frames, because this runs before
        /// CheckAndReturn appends the read, so the event marks where real audio ends. If the event
        /// lock is busy, the event is skipped instead of waiting.
        /// </summary>
        void RecordSyncMonitorReadEvent(string context, int filledSamples, int requestSamples)
        {
            if (!SyncMonitorWaveformCaptureEnabled) return;
            if (!SyncMonitorWaveformCaptureRequested) return;
            if (!SyncMonitorEventCaptureRequested) return;
            if (string.IsNullOrEmpty(context)) return;
            string kind;
            if (context.StartsWith("underrun", StringComparison.Ordinal)) kind = "underrun";
            else if (context.StartsWith("overrun", StringComparison.Ordinal)) kind = "overrun";
            else if (context.StartsWith("plc-holdoff", StringComparison.Ordinal)) kind = "holdoff";
            else if (context == "buffering-rebuffer" || context == "buffering-zero") kind = "buffering";
            else return;
            int filled = Math.Clamp(filledSamples, 0, Math.Max(0, requestSamples));
            if (!System.Threading.Monitor.TryEnter(syncMonitorWaveformLock)) return;
            try
            {
                long frame = System.Threading.Volatile.Read(ref syncMonitorWaveformTotalFrames) + filled;
                RecordSyncMonitorWaveformEventLocked(frame, kind, context);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncMonitorWaveformLock);
            }
        }

        void RecordSyncMonitorWaveformEventAtCurrentFrame(string kind, string context)
        {
            if (!SyncMonitorWaveformCaptureEnabled) return;
            if (!SyncMonitorWaveformCaptureRequested) return;
            if (!SyncMonitorEventCaptureRequested) return;
            if (!System.Threading.Monitor.TryEnter(syncMonitorWaveformLock)) return;
            try
            {
                long frame = System.Threading.Volatile.Read(ref syncMonitorWaveformTotalFrames);
                RecordSyncMonitorWaveformEventLocked(frame, kind, context);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncMonitorWaveformLock);
            }
        }

        /// <summary>
        /// Skips an exact repeat of the previous event and keeps only the newest 128.
        /// </summary>
        void RecordSyncMonitorWaveformEventLocked(long frame, string kind, string context)
        {
            if (frame == syncMonitorLastEventFrame && kind == syncMonitorLastEventKind && context == syncMonitorLastEventContext)
                return;
            syncMonitorWaveformEvents.Enqueue(new SyncMonitorWaveformEvent(frame, kind, context));
            syncMonitorLastEventFrame = frame;
            syncMonitorLastEventKind = kind;
            syncMonitorLastEventContext = context;
            while (syncMonitorWaveformEvents.Count > SyncMonitorWaveformEventCapacity)
                syncMonitorWaveformEvents.Dequeue();
        }

        /// <summary>
        /// Holdoff ends when target + one request (at least 1 frame) is queued.
        /// </summary>
        int GetPlcHoldoffResumeSamples(int requestSamples)
        {
            int req = Math.Max(1, requestSamples);
            return AddSamplesClamped(GetTargetQueueSamples(), req);
        }

        /// <summary>
        /// Enters holdoff when adding the missing frames would push either the synthetic streak or
        /// the owed debt past the limit.
        /// </summary>
        bool ShouldEnterPlcHoldoff(int missingFrames, int requestSamples)
        {
            if (missingFrames <= 0) return false;
            int limit = GetPlcSyntheticLimitSamples(requestSamples);
            return plcSyntheticStreakSamples + missingFrames > limit
                || skipSamplesDebt + missingFrames > limit;
        }

        bool plcHoldoffActive;
        int plcHoldoffResumeSamples;
        int plcSyntheticStreakSamples;
        double plcShortageEwma;
        bool plcAutoSuspended;
        long plcAutoSuspendedSinceTick;
        const double PlcSuspendShortageRatio = 0.08;
        const double PlcResumeShortageRatio = 0.02;
        const double PlcSuspendMinSec = 3.0;
        const double PlcShortageTauSec = 1.0;

        bool PlcEffective => UseLpcPitchPlc && !plcAutoSuspended;

        /// <summary>
        /// Tracks the missing share of reads as an average with a 1 s time constant, weighting each
        /// read by its duration; 480 frames at 48000 Hz move it 1% of the way. Above 8%,
        /// concealment auto-suspends and its state is cleared. It resumes only below 2% and after
        /// at least 3 s. Nothing is tracked before playback starts.
        /// </summary>
        void UpdatePlcShortage(int missingSamples, int requestSamples)
        {
            if (requestSamples <= 0 || !hasStartedPlayback) return;
            double ratio = Math.Clamp((double)missingSamples / requestSamples, 0.0, 1.0);
            double dtSec = Math.Min(1.0, requestSamples / (1.0 * SampleRate));
            double alpha = dtSec / PlcShortageTauSec;
            plcShortageEwma += alpha * (ratio - plcShortageEwma);
            if (!plcAutoSuspended)
            {
                if (UseLpcPitchPlc && plcShortageEwma > PlcSuspendShortageRatio)
                {
                    plcAutoSuspended = true;
                    plcAutoSuspendedSinceTick = sw.ElapsedTicks;
                    PlcAutoSuspendCount++;
                    plcHoldoffActive = false;
                    plcHoldoffResumeSamples = 0;
                    ResetPlcRepairState();
                }
            }
            else
            {
                if (plcShortageEwma < PlcResumeShortageRatio
                    && sw.ElapsedTicks - plcAutoSuspendedSinceTick >= (long)(PlcSuspendMinSec * Stopwatch.Frequency))
                    plcAutoSuspended = false;
            }
        }

        /// <summary>
        /// Mark = max(2 requests, a quarter of the jitter target), never above the target. The
        /// request used is the smaller of the current and smoothed size. For example, target 1920
        /// and request 480 give 960; a target of 0 disables the guard.
        /// </summary>
        int GetLowWaterBufferGuardSamples(int requestSamples)
        {
            if (JitterBufferSamples <= 0)
                return 0;

            int reqS3 = Math.Max(1, requestSamples);
            if (lowWaterReqEwma > 0)
                reqS3 = (int)Math.Min(reqS3, Math.Ceiling(lowWaterReqEwma));
            int cap = JitterBufferSamples / 4;
            int oneRequestThreshold = reqS3 * 2;
            return Math.Min(JitterBufferSamples, Math.Max(oneRequestThreshold, cap));
        }

        /// <summary>
        /// Returns frames to drop (positive) or repeat (negative) for this read. The error is the
        /// queue left after the read minus the target, smoothed with a 0.25 s time constant. A
        /// target change shifts the average by the same amount and pauses the integral until the
        /// error is near zero again. Output is 0 before playback, for requests of 1 frame or less,
        /// and during a crossfade. With neither the servo nor a pending delay change, it also
        /// clears the accumulated state.
        /// </summary>
        int CalculateQueueServoCorrection(int targetSamples, int requestSamples)
        {
            if (!QueueServoEnabled && !delayAdjustmentPending) {
                queueServoCorrectionCarry = 0;
                queueServoIntegralPpm = 0;
                queueServoSuppressIntegralUntilNearTarget = false;
                return 0;
            }
            if (!hasStartedPlayback || requestSamples <= 1 || xfadeRemaining > 0)
                return 0;

            int readStartQueue = Math.Max(0, totalSampleCount - requestSamples);
            int queueError = readStartQueue - targetSamples;
            if (!queueServoErrorInitialized) {
                queueServoErrorEwma = queueError;
                queueServoErrorInitialized = true;
                queueServoLastTargetSamples = targetSamples;
                queueServoCorrectionCarry = 0;
                queueServoSuppressIntegralUntilNearTarget = true;
            } else {
                if (queueServoLastTargetSamples != targetSamples) {
                    int targetDelta = targetSamples - queueServoLastTargetSamples;
                    queueServoErrorEwma -= targetDelta;
                    queueServoLastTargetSamples = targetSamples;
                    queueServoCorrectionCarry = 0;
                    queueServoSuppressIntegralUntilNearTarget = true;
                }
                double sampleRate = Math.Max(1, (int)SampleRate);
                double dt = requestSamples / sampleRate;
                double alpha = 1.0 - Math.Exp(-dt / QueueServoErrorTimeConstantSec);
                queueServoErrorEwma += alpha * (queueError - queueServoErrorEwma);
            }

            // Dead band of request/16, between 1 and 24 frames (24 for a request of 480). When
            // both measures are inside it, a pending delay change counts as done.
            int nearTarget = Math.Max(1, Math.Min(24, requestSamples / 16));
            double absError = Math.Abs(queueServoErrorEwma);
            if (queueServoSuppressIntegralUntilNearTarget && absError <= nearTarget)
                queueServoSuppressIntegralUntilNearTarget = false;
            if (Math.Abs(queueError) <= nearTarget && absError <= nearTarget) {
                delayAdjustmentPending = false;
                delayStepEligible = false;
            }
            double outputError = queueServoErrorEwma > nearTarget
                ? queueServoErrorEwma - nearTarget
                : queueServoErrorEwma < -nearTarget
                    ? queueServoErrorEwma + nearTarget
                    : 0.0;
            // Far over target (both errors above four requests), the per-read limit rises to
            // max(3, request/24), which is 20 frames for 480.
            bool greatlyOver = queueServoErrorEwma > requestSamples * 4L && queueError > requestSamples * 4;
            int maxCorrection = greatlyOver
                ? Math.Max(3, requestSamples / 24)
                : QueueServoMaxFramesPerRead;
            // Normally the rate is capped at the smaller of QueueServoMaxPpm (kept within 50 to
            // 10000) and the ppm that moves 3 frames per read. For example, request 480 allows
            // 6250 ppm, so the default 1000 applies, which is 0.48 frames per read. The gain
            // reaches the full rate when the error outside the dead band equals one request.
            double maxPpm = Math.Clamp(QueueServoMaxPpm, 50, 10_000);
            double ppmForOneFrame = 3_000_000.0 / requestSamples;
            double proportionalMaxPpm = Math.Min(maxPpm, ppmForOneFrame);
            double greatlyOverMaxPpm = greatlyOver
                ? Math.Max(proportionalMaxPpm, maxCorrection * 1_000_000.0 / requestSamples)
                : proportionalMaxPpm;
            double correctionPpmPerSampleError = greatlyOverMaxPpm / Math.Max(1, requestSamples);
            double proportionalPpm = correctionPpmPerSampleError * outputError;
            double rawIntegralPpm = proportionalPpm + queueServoIntegralPpm;
            double readSeconds = requestSamples / Math.Max(1.0, SampleRate);
            // Anti-windup: the integral grows only while the total is unsaturated, or when the
            // error pushes against the saturated side. It is clamped to the normal limit.
            bool canIntegrate = Math.Abs(rawIntegralPpm) < greatlyOverMaxPpm
                || (outputError > 0 && rawIntegralPpm < -greatlyOverMaxPpm)
                || (outputError < 0 && rawIntegralPpm > greatlyOverMaxPpm);
            if (!queueServoSuppressIntegralUntilNearTarget && canIntegrate && outputError != 0)
            {
                queueServoIntegralPpm += correctionPpmPerSampleError * 0.5 * outputError * readSeconds;
                queueServoIntegralPpm = Math.Clamp(queueServoIntegralPpm, -proportionalMaxPpm, proportionalMaxPpm);
            }
            double desiredPpm = Math.Clamp(proportionalPpm + queueServoIntegralPpm, -greatlyOverMaxPpm, greatlyOverMaxPpm);
            // Fractional frames accumulate in the carry and only whole frames are applied.
            // Corrections are limited to the actual error, so one never takes the queue past the
            // target, and the carry is cleared when the error blocks a correction.
            queueServoCorrectionCarry += desiredPpm * requestSamples / 1_000_000.0;
            int correction = Math.Clamp((int)queueServoCorrectionCarry, -QueueServoMaxFramesPerRead, maxCorrection);
            int applied = correction > 0
                ? Math.Min(correction, Math.Max(0, queueError))
                : -Math.Min(-correction, Math.Max(0, -queueError));
            if (applied != 0) queueServoCorrectionCarry -= applied;
            else if (correction != 0) queueServoCorrectionCarry = 0;
            return applied;
        }

        /// <summary>
        /// Fades the last output frame linearly to zero over the request, ending exactly at zero;
        /// for 4 frames the gains are 0.75, 0.5, 0.25 and 0. Without matching history it returns
        /// cleared silence.
        /// </summary>
        short[] BuildLowWaterGuardSamples(int requestSamples, int channels)
        {
            int resultLen = requestSamples * channels;
            var result = GetCachedResultBuffer(resultLen, clear: true);
            if (requestSamples <= 0 || channels <= 0 || lastOutputSamples.Length != channels)
                return result;

            for (int i = 0; i < requestSamples; i++)
            {
                float gain = 1f - ((float)(i + 1) / requestSamples);
                for (int c = 0; c < channels; c++)
                    result[i * channels + c] = (short)(lastOutputSamples[c] * gain);
            }
            return result;
        }

        /// <summary>
        /// Returns a recycled array of exactly resultLen values, cleared only when asked, or
        /// allocates one into the next slot. A length of zero or less gives an empty array.
        /// </summary>
        short[] GetCachedResultBuffer(int resultLen, bool clear = false)
        {
            if (resultLen <= 0) return Array.Empty<short>();

            for (int i = 0; i < cachedResultBuffers.Length; i++)
            {
                var buffer = cachedResultBuffers[i];
                if (buffer.Length != resultLen) continue;
                if (clear) Array.Clear(buffer, 0, resultLen);
                return buffer;
            }

            // 毎回新規確保だと GC が走って determinism 落ちるので、リングで再利用する。
            var newBuffer = new short[resultLen];
            // Slots are chosen round-robin; the mask works only because the slot count is a power
            // of two.
            int slot = (cachedResultBufferReplaceIndex++) & (CachedResultBufferSlotCount - 1);
            cachedResultBuffers[slot] = newBuffer;
            return newBuffer;
        }

        short[] xfadeSynthCache = Array.Empty<short>();

        /// <summary>
        /// Fills the crossfade buffer with synthetic continuation for xfadeTotalFrames. Frames the
        /// engine does not supply are zeroed, so they blend from silence. The cache only grows.
        /// </summary>
        void PrepareXfadeSynth(int requestChannels)
        {
            int n = xfadeTotalFrames * requestChannels;
            if (xfadeSynthCache.Length < n) xfadeSynthCache = new short[n];
            precomputedXfadeSynth = xfadeSynthCache;
            precomputedXfadeFrames = audioRepair.SynthesizeForCrossfade(precomputedXfadeSynth.AsSpan(0, n), xfadeTotalFrames);
            if (precomputedXfadeFrames < xfadeTotalFrames)
                Array.Clear(precomputedXfadeSynth, precomputedXfadeFrames * requestChannels,
                    (xfadeTotalFrames - precomputedXfadeFrames) * requestChannels);
        }

        /// <summary>
        /// Clears debt, streak, alignment, crossfade and recovery capture together, so no later
        /// read finishes a half-done repair.
        /// </summary>
        void ResetPlcRepairState()
        {
            skipSamplesDebt = 0;
            plcSyntheticStreakSamples = 0;
            justRepaired = false;
            forceBlendOnceOnNormal = false;
            repairTailMono = null;
            xfadeRemaining = 0;
            xfadeTotalFrames = 0;
            precomputedXfadeSynth = null;
            precomputedXfadeFrames = 0;
            recoveryBefore = null;
            recoveryAfter = null;
            recoveryWritePos = 0;
            recoveryJunction1 = -1;
            recoveryJunction2 = -1;
            audioRepair?.Reset();
        }

        /// <summary>
        /// Holdoff starts with the repair state cleared, and its resume level is target + one
        /// request.
        /// </summary>
        void EnterPlcHoldoff(int requestSamples)
        {
            plcHoldoffActive = true;
            plcHoldoffResumeSamples = GetPlcHoldoffResumeSamples(requestSamples);
            ResetPlcRepairState();
        }

        /// <summary>
        /// Builds a new repair engine when the channel count or rate changes. A rate of zero or
        /// less is taken as 48000.
        /// </summary>
        void EnsureAudioRepair(int channels)
        {
            int sr = SampleRate <= 0 ? 48000 : SampleRate;
            if (audioRepair != null && audioRepairChannels == channels && audioRepair.SampleRate == sr)
                return;

            audioRepair = new AudioRepair(channels, sr);
            audioRepairChannels = channels;
        }

        /// <summary>
        /// Runs each repair call once on a generated sine (64-frame period, amplitude 1000), then
        /// resets the engine so none of that audio remains in its history.
        /// </summary>
        void WarmUpAudioRepair()
        {
            var repair = audioRepair;
            if (repair == null) return;
            int channels = Math.Max(1, audioRepairChannels);
            var warm = new short[RepairTailLength * channels];
            for (int i = 0; i < RepairTailLength; i++)
            {
                short s = (short)(1000.0 * Math.Sin(2.0 * Math.PI * i / 64.0));
                for (int c = 0; c < channels; c++) warm[i * channels + c] = s;
            }
            for (int n = 0; n < 16; n++)
                repair.FeedHistory(warm);
            repair.Synthesize(warm, RepairTailLength);
            repair.BeginCrossfade();
            repair.SynthesizeForCrossfade(warm, RepairTailLength);
            repair.EndCrossfade();
            repair.Reset();
        }

        /// <summary>
        /// Removes frames from the front, releasing packets that are used up and advancing the
        /// offset in a partly dropped one. It stops early when the queue empties. The lock is
        /// re-entrant, so the read path calls this while already holding lockObj.
        /// </summary>
        public void DropFrontSamples(int dropSamples)
        {
            lock (lockObj)
            {
                while (dropSamples > 0)
                {
                    if (pendingPacket == null)
                    {
                        if (audioPackets.Count == 0) break;
                        pendingPacket = audioPackets.Dequeue();
                        pendingConsumedSamples = 0;
                    }
                    var pp = pendingPacket;
                    if (pp == null) break;
                    int remainSam = pp.GetSampleCount() - pendingConsumedSamples;
                    if (remainSam <= dropSamples)
                    {
                        totalSampleCount -= remainSam;
                        dropSamples -= remainSam;
                        pendingPacket.Release();
                        pendingPacket = null;
                        pendingConsumedSamples = 0;
                    }
                    else
                    {
                        pendingConsumedSamples += dropSamples;
                        totalSampleCount -= dropSamples;
                        dropSamples = 0;
                    }
                }
                PublishBgmStampCursorLocked();
            }
        }

        /// <summary>
        /// Copies frames into buffer, converting channels through the packet, and returns how many
        /// were available. The caller holds lockObj. Each packet touched updates the last consumed
        /// timestamps, and finished packets are released.
        /// </summary>
        int ReadFromQueue(short[] buffer, int requestSamples, int requestChannels)
        {
            long __a = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                int filled = 0;
                while (filled < requestSamples)
                {
                    if (pendingPacket == null)
                    {
                        if (audioPackets.Count == 0) break;
                        pendingPacket = audioPackets.Dequeue();
                        pendingConsumedSamples = 0;
                    }
                    var ap = pendingPacket;
                    if (ap.Timestamp > 0)
                    {
                        LastConsumedTimestamp = ap.Timestamp;
                    }
                    if (ap.ReceiveTimestamp > 0) LastConsumedReceiveTimestamp = ap.ReceiveTimestamp;
                    int apSam = ap.GetSampleCount();
                    int apRemainSamples = apSam - pendingConsumedSamples;
                    int fetchSamples = Math.Min(apRemainSamples, requestSamples - filled);

                    CopySamplesFromPacket(ap, pendingConsumedSamples, fetchSamples,
                                          requestChannels, buffer, filled * requestChannels);
                    filled += fetchSamples;
                    pendingConsumedSamples += fetchSamples;
                    totalSampleCount -= fetchSamples;

                    if (pendingConsumedSamples >= apSam)
                    {
                        ap.Release();
                        pendingPacket = null;
                        pendingConsumedSamples = 0;
                    }
                }
                NoteQueueLevelLocked();
                PublishBgmStampCursorLocked();
                return filled;
            }
            finally { AllocationDiagnostics.Record(AllocationDiagnostics.AudioStreamReadFromQueue, __a); }

        }

        static void CopySamplesFromPacket(AudioPacket ap, int startSample, int count, int requestChannels, short[] dst, int dstOffset)
        {
            ap.CopySamplesToBuffer(startSample, count, requestChannels, dst, dstOffset);
        }

        /// <summary>
        /// Counts packets by stamp source. Packets rebuilt from FEC only increase the derived or
        /// underivable count and leave the latest stamp unchanged; all other packets also become
        /// the latest stamp.
        /// </summary>
        void NoteBgmStampLocked(AudioPacket packet)
        {
            byte source = packet.BgmStampSource;
            if (bgmStampEnqueueingRecovered)
            {
                if (source == BgmStampFormat.SourceFecDerived) BgmStampsDerived++;
                else if (source == BgmStampFormat.SourceFecUnderivable) BgmStampsUnderivable++;
            }
            else
            {
                switch (source)
                {
                    case BgmStampFormat.SourceStamped: BgmStampsReceived++; break;
                    case BgmStampFormat.SourceMalformed: BgmStampsMalformed++; break;
                    case BgmStampFormat.SourceFecDerived: BgmStampsDerived++; break;
                    default: BgmPacketsWithoutStamp++; break;
                }
                bgmStampLatest = packet.BgmStampInfo;
                bgmStampLatestSource = source;
                bgmStampLatestFound = true;
            }
            if (source != BgmStampFormat.SourceNone) bgmStampSeen = true;
        }

        /// <summary>
        /// Publishes where playback stands: the pending packet at its consumed offset, or the queue
        /// head at 0, along with the queued frame count and the latest stamp. The counter goes odd
        /// before the write and even after it, which TryReadBgmStampCursor checks. Nothing is
        /// published until a stamp has been seen.
        /// </summary>
        void PublishBgmStampCursorLocked()
        {
            if (!bgmStampSeen) return;
            var packet = pendingPacket;
            int frame = pendingConsumedSamples;
            if (packet == null && audioPackets.Count > 0)
            {
                packet = audioPackets.Peek();
                frame = 0;
            }
            var value = new BgmStampCursor
            {
                QueuedFrames = totalSampleCount,
                LatestFound = bgmStampLatestFound,
                LatestSource = bgmStampLatestSource,
                Latest = bgmStampLatest,
            };
            if (packet != null)
            {
                value.Found = true;
                value.Source = packet.BgmStampSource;
                value.Stamp = packet.BgmStampInfo;
                value.FrameInPacket = frame;
                value.PacketFrames = packet.GetSampleCount();
                value.Counter = packet.Counter;
            }
            System.Threading.Interlocked.Increment(ref bgmStampCursorSeq);
            bgmStampCursor = value;
            System.Threading.Interlocked.Increment(ref bgmStampCursorSeq);
        }

        /// <summary>
        /// Peak meters: channel 0 feeds left and every other channel feeds right; for mono, left is
        /// copied to right. Skipped while the channel strip is active, since the strip reports
        /// levels through UpdateLevelFromStrip.
        /// </summary>
        void UpdateLevelFromSamples(short[] samples, int count, int channels)
        {
            if (strip.IsActive) return;
            int maxL = 0, maxR = 0;
            for (int i = 0; i < count; i++)
            {
                int s = samples[i];
                int a = s < 0 ? -s : s;
                if (channels < 2 || i % channels == 0) { if (a > maxL) maxL = a; }
                else { if (a > maxR) maxR = a; }
            }
            if (channels < 2) maxR = maxL;
            float l = maxL * (1.0f / 32767.0f);
            float r = maxR * (1.0f / 32767.0f);
            UpdateLevelFromStrip(Math.Max(l, r), l, r, channels >= 2);
        }
        /// <summary>
        /// Volume scales the displayed levels but not RawLevel.
        /// </summary>
        public void UpdateLevelFromStrip(float peak, float peakL, float peakR, bool stereo)
        {
            float v = volume;
            _level = DecayLevelValue(_level, peak * v);
            _rawLevel = DecayLevelValue(_rawLevel, peak);
            _levelL = DecayLevelValue(_levelL, peakL * v);
            _levelR = DecayLevelValue(_levelR, peakR * v);
            _levelIsStereo = stereo;
        }
        /// <summary>
        /// Instant rise, slow fall: a lower value moves the level 15% of the way per update. For
        /// example, 0.8 followed by 0.2 gives 0.71. Inputs are capped at 1.
        /// </summary>
        static float DecayLevelValue(float prev, float v)
        {
            if (v > 1.0f) v = 1.0f;
            return v < prev ? prev * 0.85f + v * 0.15f : v;
        }
        /// <summary>
        /// Used by reads that produce no metered audio, so the meters fall toward zero.
        /// </summary>
        void DecayLevel()
        {
            _level *= 0.85f;
            _rawLevel *= 0.85f;
            _levelL *= 0.85f;
            _levelR *= 0.85f;
        }

        /// <summary>
        /// Wraps raw bytes as a packet and sends it through the full Enqueue path.
        /// </summary>
        public void AddSamples(byte[] data, int channels = 1)
        {
            var ap = new AudioPacket(data, channels, 0, null);
            Enqueue(ap);
        }
    }
}
