/*
 * Carries one block of 16-bit audio together with sender counters, capability flags and side data,
 * serialized by MessagePack under numbered keys; the byte-count properties stay out of the wire
 * format. Packets can be rented from a bounded static pool with RentAudio and given pooled arrays
 * through SetPooledData and SetPooledPrevData. Retain and Release reference-count the pooled Data,
 * and the last Release returns the arrays to ArrayPool<byte>.Shared and the packet to the pool.
 * CloneForFanout makes an unpooled copy with its own Data. The sample helpers read Data as
 * little-endian 16-bit values up to DataByteLength.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// Audio packet for transmission with metadata
    /// </summary>
    [MessagePack.MessagePackObject]
    public class AudioPacket
    {
        /// <summary>
        /// Upper bound on idle packets held in PacketPool; pooledPacketCount tracks how many are
        /// queued so ReturnPacketIfPooled can enforce the limit.
        /// </summary>
        private const int MaxPooledPackets = 4096;
        private static readonly Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Monotonic microseconds measured from when this type's stopwatch started; the in-memory
        /// constructor uses it as the default Timestamp.
        /// </summary>
        public static long NowUs => TicksToUs(sw.ElapsedTicks);

        /// <summary>
        /// Whole seconds and leftover ticks are converted separately, so ticks * 1,000,000 is never
        /// formed as one product that could overflow long; with Frequency 10,000,000 and 25,000,003
        /// ticks this gives 2,000,000 + 500,000 = 2,500,000 µs.
        /// </summary>
        private static long TicksToUs(long ticks) =>
            ticks / Stopwatch.Frequency * 1_000_000 + ticks % Stopwatch.Frequency * 1_000_000 / Stopwatch.Frequency;
        private static readonly ConcurrentQueue<AudioPacket> PacketPool = new();
        private static int pooledPacketCount;

        // Defaults
        public static int SampleRate { get; set; } = 48000;
        /// <summary>
        /// Shared by every packet; GetSampleCount divides by BitsPerSample / 8, while the other
        /// sample helpers work in two-byte samples.
        /// </summary>
        public static byte BitsPerSample { get; set; } = 16;

        [MessagePack.Key(1)]
        public byte[] Data { get; set; } = null!;

        /// <summary>
        /// Not serialized; the constructors set it from the array length, and SetPooledData sets it
        /// to the valid byte count because a rented array can be longer than the data.
        /// </summary>
        [MessagePack.IgnoreMember]
        public int DataLength { get; set; }

        private bool isPooledData;
        private bool isPooledPacket;
        private bool isPooledPrevData;
        /// <summary>
        /// Reference count for pooled Data, starting at 1 for the first owner; Retain and Release
        /// change it only while isPooledData is set.
        /// </summary>
        private int pooledRefCount = 1;

        [MessagePack.Key(0)]
        public byte Type { get; set; } = 1;

        [MessagePack.Key(2)]
        public byte Channels { get; set; } = 1;

        [MessagePack.Key(3)]
        public ushort Counter { get; set; }

        [MessagePack.Key(4)]
        public long Timestamp { get; set; }

        [MessagePack.Key(5)]
        public long DwellUs { get; set; }

        [MessagePack.Key(6)]
        public long RxPacketsTotal { get; set; }

        [MessagePack.Key(7)]
        public long UnderrunTotal { get; set; }

        [MessagePack.Key(8)]
        public long SeqSkipTotal { get; set; }

        [MessagePack.Key(9)]
        public byte[] PrevData { get; set; }

        [MessagePack.IgnoreMember]
        public int PrevDataLength { get; set; }

        /// <summary>
        /// Same fallback as DataByteLength: a zero length means the whole PrevData array is in use.
        /// </summary>
        [MessagePack.IgnoreMember]
        public int PrevDataByteLength => PrevDataLength > 0
            ? PrevDataLength
            : PrevData?.Length ?? 0;

        [MessagePack.Key(10)]
        public byte[] MeshData { get; set; }

        [MessagePack.Key(12)]
        public byte[] ControlData { get; set; }

        /// <summary>送出機が持つ能力の印 (Capability* の組み合わせ)。</summary>
        [MessagePack.Key(13)]
        public byte Capabilities { get; set; }

        [MessagePack.Key(14)]
        public PeerAudioStatus AudioStatus { get; set; }

        // 能力の印
        public const byte CapabilityPeerBufferRequest = 0x01;
        public const byte CapabilityAudioStatus = 0x02;
        public const byte CapabilityBgmFollow = 0x04;
        public const byte CapabilitySongTransfer = 0x08;
        public const byte CapabilityKaraokeData = 0x10;
        public const byte CapabilityLyricsStaging = 0x20;
        public const byte CapabilityAvatarMotion = 0x40;

        /// <summary>この版が送る能力。</summary>
        public const byte LocalCapabilities = CapabilityPeerBufferRequest | CapabilityAudioStatus | CapabilityBgmFollow | CapabilityKaraokeData | CapabilityLyricsStaging;

        [MessagePack.Key(15)]
        public byte[] BgmStamp { get; set; }

        internal void SetBgmStamp(ReadOnlySpan<byte> stamp)
        {
            // An empty span clears the stamp instead of storing a zero-length array.
            if (stamp.IsEmpty) {
                BgmStamp = null;
                return;
            }

            // Stamps of length 2, 22 or 42 reuse a buffer kept on this packet, so repeated stamps
            // of those sizes allocate only once; an array handed out earlier through BgmStamp is
            // overwritten by the next stamp of the same length, and CloneForFanout copies BgmStamp
            // so a clone is not affected.
            byte[] buf = stamp.Length switch {
                2 => bgmStampBuf2 ??= new byte[2],
                22 => bgmStampBuf22 ??= new byte[22],
                42 => bgmStampBuf42 ??= new byte[42],
                _ => new byte[stamp.Length]
            };
            stamp.CopyTo(buf);
            BgmStamp = buf;
        }

        private byte[] bgmStampBuf2, bgmStampBuf22, bgmStampBuf42;

        /// <summary>
        /// Resets the raw stamp along with its decoded info and source; both RentAudio and
        /// ReturnPacketIfPooled call this.
        /// </summary>
        internal void ClearBgmStamp()
        {
            BgmStamp = null;
            BgmStampInfo = default;
            BgmStampSource = 0;
        }

        internal BgmStampValue BgmStampInfo { get; set; }

        internal byte BgmStampSource { get; set; }

        internal bool TxDiscontinuity { get; set; }

        public const byte TxFlagIdleTail = 0x01;

        [MessagePack.Key(17)]
        public byte TxFlags { get; set; }

        [MessagePack.Key(18)]
        public long[] ProbeClock { get; set; }

        [MessagePack.IgnoreMember]
        public long ReceiveTimestamp { get; set; }

        /// <summary>
        /// MessagePack uses this constructor, with parameters that match keys 0 to 8 in order;
        /// DataLength is taken from the received array's length, or 0 for null.
        /// </summary>
        [MessagePack.SerializationConstructor]
        public AudioPacket(byte type, byte[] data, byte channels, ushort counter, long timestamp, long dwellUs, long rxPacketsTotal, long underrunTotal, long seqSkipTotal)
        {
            Type = type;
            Data = data;
            DataLength = data?.Length ?? 0;
            Channels = channels;
            Counter = counter;
            Timestamp = timestamp;
            DwellUs = dwellUs;
            RxPacketsTotal = rxPacketsTotal;
            UnderrunTotal = underrunTotal;
            SeqSkipTotal = seqSkipTotal;
        }

        public AudioPacket(byte type, byte[] data, byte channels, ushort counter, long timestamp, long dwellUs)
            : this(type, data, channels, counter, timestamp, dwellUs, 0, 0, 0) { }

        public AudioPacket(byte type, byte[] data, byte channels, ushort counter, long timestamp)
            : this(type, data, channels, counter, timestamp, 0, 0, 0, 0) { }

        /// <summary>
        /// In-memory convenience constructor. Keeps legacy call sites
        /// (AudioPacket(data, channels, counter, timestamp)) working without
        /// disturbing the [Key]-ordered serialization constructor used by MessagePack.
        /// </summary>
        public AudioPacket(byte[] data, int channels = 1, ushort counter = 0, long? timestamp = null)
        {
            Type = 1;
            Data = data;
            DataLength = data?.Length ?? 0;
            Channels = (byte)channels;
            Counter = counter;
            // A null timestamp means now on the NowUs clock, and the int channel count is
            // truncated to a byte.
            Timestamp = timestamp ?? NowUs;
        }

        internal static AudioPacket RentAudio(byte type, byte channels, ushort counter, long timestamp, long dwellUs, long rxPacketsTotal, long underrunTotal, long seqSkipTotal)
        {
            // Reuses a queued packet when one is available and otherwise allocates a new one; only
            // a successful dequeue decrements the queued count.
            if (!PacketPool.TryDequeue(out AudioPacket packet)) {
                packet = new AudioPacket(type, Array.Empty<byte>(), channels, counter, timestamp, dwellUs, rxPacketsTotal, underrunTotal, seqSkipTotal);
            } else {
                Interlocked.Decrement(ref pooledPacketCount);
            }

            // Every field is set here, so a rented packet does not depend on which fields were
            // cleared when it was returned. isPooledPacket is set so the final Release sends the
            // packet back to the pool, and Data stays empty until samples are supplied.
            packet.Type = type;
            packet.Data = Array.Empty<byte>();
            packet.DataLength = 0;
            packet.PrevData = null;
            packet.PrevDataLength = 0;
            packet.MeshData = null;
            packet.BlockSamples = 0;
            packet.ControlData = null;
            packet.Capabilities = 0;
            packet.AudioStatus = null;
            packet.QualityTotals = null;
            packet.ClearBgmStamp();
            packet.TxDiscontinuity = false;
            packet.TxFlags = 0;
            packet.ProbeClock = null;
            packet.isPooledData = false;
            packet.isPooledPrevData = false;
            packet.isPooledPacket = true;
            Volatile.Write(ref packet.pooledRefCount, 1);
            packet.Channels = channels;
            packet.Counter = counter;
            packet.Timestamp = timestamp;
            packet.DwellUs = dwellUs;
            packet.RxPacketsTotal = rxPacketsTotal;
            packet.UnderrunTotal = underrunTotal;
            packet.SeqSkipTotal = seqSkipTotal;
            packet.ReceiveTimestamp = 0;
            return packet;
        }

        /// <summary>
        /// Get timestamp in microseconds
        /// </summary>
        public long GetMicrosecond()
        {
            return Timestamp;
        }

        /// <summary>
        /// Get microsecond difference from another packet
        /// </summary>
        public long GetMicrosecondFrom(AudioPacket other)
        {
            // Positive when this packet's timestamp is later than other's.
            return Timestamp - other.Timestamp;
        }

        /// <summary>
        /// Get sample count
        /// </summary>
        public int GetSampleCount()
        {
            // Counts frames rather than individual samples: at 16 bits, 1920 bytes of stereo give
            // 1920 / (2 * 2) = 480.
            int bytesPerSample = BitsPerSample / 8;
            return DataByteLength / (bytesPerSample * Channels);
        }

        /// <summary>
        /// Dataの実使用バイト数 (共有プールから借りた配列になると実体より長い)。
        /// </summary>
        [MessagePack.IgnoreMember]
        public int DataByteLength => DataLength > 0 ? DataLength : Data?.Length ?? 0;

        /// <summary>
        /// The array must be one that can go back to ArrayPool&lt;byte&gt;.Shared, because the last
        /// Release returns it there; the packet takes it with one reference, and length is the
        /// valid byte count.
        /// </summary>
        public void SetPooledData(byte[] data, int length)
        {
            Data = data;
            DataLength = length;
            isPooledData = true;
            Volatile.Write(ref pooledRefCount, 1);
        }

        /// <summary>
        /// PrevData has no count of its own: it is returned by the first Release that is not
        /// stopped by a remaining Data reference.
        /// </summary>
        public void SetPooledPrevData(byte[] data, int length)
        {
            PrevData = data;
            PrevDataLength = length;
            isPooledPrevData = true;
        }

        /// <summary>
        /// Only pooled Data is counted; on any other packet this does nothing, so a single Release
        /// still recycles it.
        /// </summary>
        public AudioPacket Retain()
        {
            if (isPooledData) {
                Interlocked.Increment(ref pooledRefCount);
            }

            return this;
        }

        public void Release()
        {
            if (isPooledData) {
                // Example: after SetPooledData and one Retain the count is 2; the first Release
                // leaves 1 and returns early, and the second reaches 0 and recycles the array.
                int newCount = Interlocked.Decrement(ref pooledRefCount);
                if (newCount > 0) {
                    return;
                }

                // A Release past zero resets the count to 0 and returns without giving the array
                // back a second time or pooling the packet.
                if (newCount < 0) {
                    Volatile.Write(ref pooledRefCount, 0);
                    return;
                }

                byte[] pooledData = Data;
                Data = Array.Empty<byte>();
                DataLength = 0;
                isPooledData = false;
                ArrayPool<byte>.Shared.Return(pooledData);
            }

            if (isPooledPrevData) {
                byte[] pooledData = PrevData;
                PrevData = null;
                PrevDataLength = 0;
                isPooledPrevData = false;
                if (pooledData != null) {
                    ArrayPool<byte>.Shared.Return(pooledData);
                }
            }

            // Reached only when no Data references remain, so PrevData and the packet are recycled
            // together with Data.
            ReturnPacketIfPooled();
        }

        private void ReturnPacketIfPooled()
        {
            if (!isPooledPacket) {
                return;
            }

            // The packet is cleared before it is queued, and isPooledPacket is cleared too, so a
            // further Release on a queued packet does not enqueue it again until RentAudio sets
            // the flag back.
            Type = 1;
            Data = Array.Empty<byte>();
            DataLength = 0;
            Channels = 1;
            Counter = 0;
            Timestamp = 0;
            DwellUs = 0;
            RxPacketsTotal = 0;
            UnderrunTotal = 0;
            SeqSkipTotal = 0;
            PrevData = null;
            PrevDataLength = 0;
            MeshData = null;
            ControlData = null;
            Capabilities = 0;
            AudioStatus = null;
            QualityTotals = null;
            ClearBgmStamp();
            TxDiscontinuity = false;
            ReceiveTimestamp = 0;
            isPooledData = false;
            isPooledPrevData = false;
            isPooledPacket = false;
            Volatile.Write(ref pooledRefCount, 1);

            // Incrementing first and undoing on overflow keeps concurrent returns from pushing the
            // queue past MaxPooledPackets; a packet over the limit is simply left for the garbage
            // collector.
            if (Interlocked.Increment(ref pooledPacketCount) <= MaxPooledPackets) {
                PacketPool.Enqueue(this);
            } else {
                Interlocked.Decrement(ref pooledPacketCount);
            }
        }

        /// <summary>
        /// Create a deep copy of this packet for per-peer fanout. The Data array is cloned so
        /// that any future in-place writer (e.g. VolumeController side chain, mixer, VST) can
        /// safely mutate it without crossing other peers. Counter and Timestamp are preserved
        /// so that per-peer reordering / playout scheduling stays intact.
        /// </summary>
        public AudioPacket CloneForFanout()
        {
            // The thread's allocated-byte reading taken before the copy is passed to
            // AllocationDiagnostics.Record afterwards, bracketing the allocations made here.
            long threadBegin = AllocationDiagnostics.GetThreadAllocatedBytes();
            int byteLen = DataByteLength;
            // Only the used bytes are copied, so the clone's Data is exactly DataByteLength long
            // even when the source holds a longer pooled array.
            var clonedData = new byte[byteLen];
            Buffer.BlockCopy(Data, 0, clonedData, 0, byteLen);
            // The clone is not pooled, so Release on it recycles nothing. MeshData, ControlData,
            // AudioStatus and QualityTotals stay shared by reference, while PrevData, TxFlags and
            // ProbeClock are not carried over.
            var cloned = new AudioPacket(Type, clonedData, Channels, Counter, Timestamp, DwellUs, RxPacketsTotal, UnderrunTotal, SeqSkipTotal) {
                ReceiveTimestamp = ReceiveTimestamp,
                MeshData = MeshData,
                BlockSamples = BlockSamples,
                ControlData = ControlData,
                Capabilities = Capabilities,
                AudioStatus = AudioStatus,
                QualityTotals = QualityTotals,
                BgmStamp = BgmStamp == null ? null : (byte[])BgmStamp.Clone(),
                BgmStampInfo = BgmStampInfo,
                BgmStampSource = BgmStampSource,
                TxDiscontinuity = TxDiscontinuity,
            };
            AllocationDiagnostics.Record(AllocationDiagnostics.AudioPacketCloneForFanout, threadBegin);
            return cloned;
        }

        public int GetPeakVolume()
        {
            int peak = 0;
            int byteLen = DataByteLength;
            // Reads little-endian 16-bit pairs; i stops before the last byte, so an odd trailing
            // byte is ignored.
            for (int i = 0; i < byteLen - 1; i += 2)
            {
                short sample = (short)(Data[i] | (Data[i + 1] << 8));
                // Math.Abs throws for short.MinValue, so -32768 is counted as 32767, which keeps
                // the peak within 0 to 32767.
                int absSample = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
                if (absSample > peak)
                {
                    peak = absSample;
                }
            }
            return peak;
        }

        /// <summary>
        /// Copy [startSample, startSample+count) samples from this packet directly into
        /// dst[dstOffset..], replicating to requestChannels. Avoids allocating a trimmed packet.
        /// </summary>
        public void CopySamplesToBuffer(int startSample, int count, int requestChannels, short[] dst, int dstOffset)
        {
            int srcCh = Channels;
            if (requestChannels == srcCh)
            {
                // startSample and count are in frames and dstOffset is in shorts, so all three are
                // scaled to bytes for Buffer.BlockCopy.
                int srcByteStart = startSample * srcCh * 2;
                int byteCount = count * srcCh * 2;
                Buffer.BlockCopy(Data, srcByteStart, dst, dstOffset * 2, byteCount);
                return;
            }

            for (int s = 0; s < count; s++)
            {
                int srcByte = (startSample + s) * srcCh * 2;
                // With different channel counts, the source channels are summed in an int,
                // averaged with truncation toward zero, and written to every requested channel;
                // stereo 1000 and -201 become 399 in each destination channel.
                int mono = 0;
                for (int c = 0; c < srcCh; c++)
                {
                    int idx = srcByte + c * 2;
                    mono += (short)(Data[idx] | (Data[idx + 1] << 8));
                }
                short monoSample = (short)(mono / srcCh);
                int dstIdx = dstOffset + s * requestChannels;
                for (int c = 0; c < requestChannels; c++)
                {
                    dst[dstIdx + c] = monoSample;
                }
            }
        }

        /// <summary>
        /// Get samples as short array
        /// </summary>
        public short[] GetSamplesAsShort(int requestChannels = 0)
        {
            // Zero means keep the packet's own channel count.
            if (requestChannels == 0) requestChannels = Channels;

            int byteLen = DataByteLength;
            int shortCount = byteLen / 2;
            var result = new short[shortCount];
            // Copies the whole used byte range at once, so result holds interleaved samples in the
            // source layout and is returned as-is when no conversion is needed.
            Buffer.BlockCopy(Data, 0, result, 0, byteLen);

            if (requestChannels == Channels) return result;

            // mono→stereo replication or stereo→mono mix
            var converted = new short[shortCount / Channels * requestChannels];
            int srcFrameCount = shortCount / Channels;
            int srcCh = Channels;
            // Example: 960 stereo shorts requested as mono give 480 frames and 480 shorts, each
            // the truncated average of a pair; mono to stereo writes each sample twice.
            for (int f = 0; f < srcFrameCount; f++)
            {
                int mono = 0;
                int srcOff = f * srcCh;
                for (int c = 0; c < srcCh; c++) mono += result[srcOff + c];
                short monoSample = (short)(mono / srcCh);
                int dstOff = f * requestChannels;
                for (int c = 0; c < requestChannels; c++) converted[dstOff + c] = monoSample;
            }
            return converted;
        }
        /// <summary>
        /// Keys 16 and 11 are declared here at the end; MessagePack places members by key number,
        /// not by declaration order.
        /// </summary>
        [MessagePack.Key(16)]
        public long[] QualityTotals { get; set; }

        [MessagePack.Key(11)]
        public ushort BlockSamples { get; set; }

    }
}
