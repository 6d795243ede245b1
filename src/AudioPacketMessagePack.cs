/*
 * Decodes MessagePack audio datagrams into AudioPacket objects. Deserialize first tries a
 * hand-written span parser, TryDeserializeAudio, which reads a positional array for type 1 audio
 * and copies payloads into rented ArrayPool buffers. If that parser declines, TrySkip confirms the
 * datagram is one value of bounded depth, and the general MessagePackSerializer decodes it with
 * untrusted-data options. Both paths check the channel count of type 1 packets and pass any stamp
 * field through ApplyBgmStamp. The low-level readers decode big-endian headers at an advancing
 * offset and return false on truncated or unsupported input instead of throwing.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using System.Buffers;

namespace PribeZa
{
    internal static class AudioPacketMessagePack
    {
        /// <summary>
        /// Fallback decoder settings: untrusted-data security with a graph depth of 16, the same
        /// limit as TrySkip's default maxDepth used in the pre-check.
        /// </summary>
        private static readonly MessagePackSerializerOptions NetworkOptions =
            MessagePackSerializerOptions.Standard.WithSecurity(
                MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(16));
        /// <summary>
        /// Valid channel range, inclusive, enforced on both decode paths; values outside 1..8 throw
        /// rather than fall back.
        /// </summary>
        internal const int MinAudioChannels = 1;
        internal const int MaxAudioChannels = 8;

        /// <summary>
        /// Kinds reported by TryReadBgmStampKey. None means the field is absent or nil, binary
        /// means string or binary bytes were located, and bad type means some other value was
        /// skipped. ApplyBgmStamp only attempts decoding for the binary kind.
        /// </summary>
        internal const int StampKeyNone = 0;
        internal const int StampKeyBinary = 1;
        internal const int StampKeyBadType = 2;

        /// <summary>
        /// Returns a decoded packet or throws MessagePackSerializationException. It never returns
        /// null, because both a null fallback result and a parser failure are turned into
        /// exceptions.
        /// </summary>
        public static AudioPacket Deserialize(ReadOnlyMemory<byte> bytes)
        {
            // Snapshot of this thread's allocated bytes; the finally block records the difference
            // whether the call returns or throws.
            var before = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                // A defensive bound at the maximum UDP payload size.
                if (bytes.Length > 65507)
                    throw new MessagePackSerializationException("Audio datagram exceeds UDP limit");

                // The fast path returns false for anything it does not handle, such as a type
                // other than 1, an array shorter than 5 elements, or channel or rate values too
                // large for their fields. It throws directly for a channel count outside 1..8, and
                // that exception is not retried below.
                if (TryDeserializeAudio(bytes.Span, out var packet))
                    return packet;

                // The whole buffer must be exactly one complete value no deeper than 16 levels,
                // with no trailing bytes, before it reaches the general serializer.
                int safetyOffset = 0;
                if (!TrySkip(bytes.Span, ref safetyOffset) || safetyOffset != bytes.Length)
                    throw new MessagePackSerializationException(
                        "Invalid or excessively nested audio datagram");

                var fallback = MessagePackSerializer.Deserialize<AudioPacket>(bytes, NetworkOptions);
                if (fallback == null)
                    throw new MessagePackSerializationException("Empty audio datagram");
                // Only type 1 packets are range-checked here. Release is called before throwing so
                // the rejected packet does not keep its resources.
                if (fallback.Type == 1 &&
                    (fallback.Channels < MinAudioChannels || fallback.Channels > MaxAudioChannels))
                {
                    fallback.Release();
                    throw new MessagePackSerializationException(
                        $"Invalid audio channel count: {fallback.Channels}");
                }
                // Frames per packet are data bytes divided by 2 bytes per sample times channels.
                // For example, 960 bytes of stereo gives 960 / 4 = 240 frames. The kind passed is
                // always binary, so BgmStampFormat.TryDecode decides whether the stamp is kept.
                if (fallback.Type == 1 && fallback.BgmStamp != null)
                {
                    ApplyBgmStamp(
                        fallback,
                        fallback.BgmStamp,
                        StampKeyBinary,
                        fallback.DataByteLength / (sizeof(short) * fallback.Channels));
                }
                return fallback;
            }
            finally
            {
                // The fast path is expected to be exactly 0 bytes. Any surviving
                // fallback array allocation is recorded on the hot-path threads.
                AllocationDiagnostics.Record(
                    AllocationDiagnostics.ReceiveAudioPacketDecode,
                    before);
            }
        }

        /// <summary>
        /// Reads a fixed positional layout: 0 type, 1 data, 2 channels, 3 sample rate, 4 sequence,
        /// 5 to 8 timestamps, 9 previous data, 10 skipped, 11 block samples, 12 to 14 skipped, 15
        /// stamp, and anything after that skipped. Fields past the array's length keep their
        /// defaults.
        /// </summary>
        private static bool TryDeserializeAudio(
            ReadOnlySpan<byte> span, out AudioPacket? packet)
        {
            packet = null;
            int offset = 0;
            // The rented arrays live in locals until the packet takes them. A non-null local at
            // exit means this method still owns the array, and the finally block returns it.
            byte[]? pooledData = null;
            int dataLength = 0;
            byte[]? pooledPrevData = null;
            int prevDataLength = 0;
            // The parser validates the complete array before allocating a packet, so
            // malformed post-key data cannot return a leaked pooled payload array.
            try
            {
                // Fewer than 5 elements means there is no sequence number, so the general
                // serializer handles the datagram instead.
                if (!TryReadArrayHeader(span, ref offset, out int arrayLength) || arrayLength < 5)
                    return false;
                long type;
                if (!TryReadInteger(span, ref offset, out type) || type != 1)
                    return false;
                // A nil or zero-length payload leaves pooledData null and dataLength 0, which
                // still parses successfully.
                if (!TryReadBinaryToPooledArray(span, ref offset, out pooledData, out dataLength))
                    return false;
                if (!TryReadInteger(span, ref offset, out long channels) ||
                    !TryReadInteger(span, ref offset, out long sampleRate) ||
                    !TryReadInteger(span, ref offset, out long sequence))
                    return false;
                // Optional timestamps default to 0 when the array ends before their index. For
                // example, a 6-element array sets only trackSampleTimestamp.
                long trackSampleTimestamp = 0;
                long blockIndexTimestamp = 0;
                long generationTimestamp = 0;
                long auxTimestamp = 0;
                if (arrayLength > 5 &&
                    !TryReadInteger(span, ref offset, out trackSampleTimestamp))
                    return false;
                if (arrayLength > 6 &&
                    !TryReadInteger(span, ref offset, out blockIndexTimestamp))
                    return false;
                if (arrayLength > 7 &&
                    !TryReadInteger(span, ref offset, out generationTimestamp))
                    return false;
                if (arrayLength > 8 &&
                    !TryReadInteger(span, ref offset, out auxTimestamp))
                    return false;
                if (arrayLength > 9 && !TryReadBinaryToPooledArray(
                    span, ref offset, out pooledPrevData, out prevDataLength))
                    return false;
                // Element 10 is skipped regardless of its type, but it must still be well-formed
                // to advance past it.
                if (arrayLength > 10 && !TrySkip(span, ref offset))
                    return false;
                long blockSamples = 0;
                if (arrayLength > 11 && !TryReadInteger(span, ref offset, out blockSamples))
                    return false;
                // Skips elements 12 to 14. The upper bound of 15 stops the loop before the stamp
                // element, which is read separately below.
                for (int remaining = 12; remaining < arrayLength && remaining < 15; remaining++)
                {
                    if (!TrySkip(span, ref offset))
                        return false;
                }
                int stampOffset = 0;
                int stampLength = 0;
                int stampKind = StampKeyNone;
                if (arrayLength > 15 &&
                    !TryReadBgmStampKey(span, ref offset, out stampOffset, out stampLength, out stampKind))
                    return false;
                // Any elements past index 15 are skipped so the whole array is validated before a
                // packet is rented.
                for (int remaining = 16; remaining < arrayLength; remaining++)
                {
                    if (!TrySkip(span, ref offset))
                        return false;
                }
                // The uint cast turns negative values into large ones. For example, a channels
                // value of -1 becomes 4294967295, which exceeds 255 and returns false.
                if ((uint)channels > byte.MaxValue || (uint)sampleRate > ushort.MaxValue)
                    return false;
                // Out-of-range block sizes read as unknown.
                if ((ulong)blockSamples > ushort.MaxValue)
                    blockSamples = 0;
                // Reached only with channels from 0 to 255. Zero or 9 and above throws here
                // instead of reaching the fallback decoder.
                if (channels < MinAudioChannels || channels > MaxAudioChannels)
                    throw new MessagePackSerializationException(
                        $"Invalid audio channel count: {channels}");
                // The casts cannot lose data at this point: type is 1, channels is at most 255,
                // and sampleRate is at most 65535 from the checks above.
                var value = AudioPacket.RentAudio(
                    (byte)type,
                    (byte)channels,
                    (ushort)sampleRate,
                    sequence,
                    trackSampleTimestamp,
                    blockIndexTimestamp,
                    generationTimestamp,
                    auxTimestamp);
                value.BlockSamples = (ushort)blockSamples;
                // Clearing the local after the handoff transfers ownership to the packet, so the
                // finally block does not return an array the packet now uses.
                if (pooledData != null)
                {
                    value.SetPooledData(pooledData, dataLength);
                    pooledData = null;
                }
                if (pooledPrevData != null)
                {
                    value.SetPooledPrevData(pooledPrevData, prevDataLength);
                    pooledPrevData = null;
                }

                // The stamp slice points into the caller's input span, so it is decoded here
                // before the method returns. Channels is at least 1, so the division is safe. For
                // example, 1920 bytes with 2 channels gives 480 frames.
                if (stampKind != StampKeyNone)
                {
                    ApplyBgmStamp(
                        value,
                        span.Slice(stampOffset, stampLength),
                        stampKind,
                        dataLength / (sizeof(short) * (int)channels));
                }

                packet = value;
                return true;
            }
            finally
            {
                // Runs on every false return or exception after a rental, so arrays that were
                // never handed to a packet go back to the shared pool.
                if (pooledData != null)
                    ArrayPool<byte>.Shared.Return(pooledData);
                if (pooledPrevData != null)
                    ArrayPool<byte>.Shared.Return(pooledPrevData);
            }
        }

        /// <summary>
        /// Locates the stamp element without copying it. Nil gives kind none. Bin8, bin16, bin32
        /// and any string format give kind binary, with the offset and length of the raw bytes. Any
        /// other value that can be skipped gives bad type. The method returns false only on
        /// truncated or malformed input.
        /// </summary>
        private static bool TryReadBgmStampKey(
            ReadOnlySpan<byte> span,
            ref int offset,
            out int stampOffset,
            out int stampLength,
            out int kind)
        {
            stampOffset = 0;
            stampLength = 0;
            kind = StampKeyNone;

            if ((uint)offset >= (uint)span.Length)
                return false;
            byte marker = span[offset];
            if (marker == 0xC0)
            {
                offset++;
                return true;
            }

            // 0xC4 to 0xC6 are the binary formats and 0xD9 to 0xDB are the string formats. The
            // fixstr range 0xA0 to 0xBF carries its length in the marker byte itself.
            bool binaryKey = marker is 0xC4 or 0xC5 or 0xC6 or 0xD9 or 0xDA or 0xDB;
            bool stringKey = (marker & 0xE0) == 0xA0;
            if (binaryKey || stringKey)
            {
                offset++;
                int length;
                // A fixstr length is the low 5 bits of the marker. For example, 0xA5 means 5 bytes
                // follow.
                if ((marker & 0xE0) == 0xA0)
                    length = marker & 0x1F;
                else if (marker is 0xC4 or 0xD9)
                {
                    if (!TryReadByte(span, ref offset, out byte value))
                        return false;
                    length = value;
                }
                else if (marker is 0xC5 or 0xDA)
                {
                    if (!TryReadUInt16(span, ref offset, out length))
                        return false;
                }
                else if (!TryReadUInt32AsInt(span, ref offset, out length))
                    return false;
                // The declared length must fit in the bytes left in the span, or the stamp slice
                // would run past the end of the input.
                if (length < 0 || span.Length - offset < length)
                    return false;
                stampOffset = offset;
                stampLength = length;
                offset += length;
                kind = StampKeyBinary;
                return true;
            }

            // Other types are skipped at the default depth, so a malformed non-binary stamp still
            // fails the parse.
            if (!TrySkip(span, ref offset))
                return false;
            kind = StampKeyBadType;
            return true;
        }

        /// <summary>
        /// Writes the stamp result onto the packet: source 1 with the decoded value, or source 3
        /// with BgmStampFormat.Unknown. The packet's frame count is passed to TryDecode.
        /// </summary>
        private static void ApplyBgmStamp(
            AudioPacket packet,
            ReadOnlySpan<byte> stamp,
            int kind,
            int packetFrames)
        {
            if (kind == StampKeyBinary &&
                BgmStampFormat.TryDecode(stamp, packetFrames, out var parsed))
            {
                packet.BgmStampInfo = parsed;
                packet.BgmStampSource = 1;
            }
            else
            {
                // A rejected stamp falls back to unknown without rejecting
                // the audio packet.
                packet.BgmStampInfo = BgmStampFormat.Unknown;
                packet.BgmStampSource = 3;
            }
        }

        /// <summary>
        /// A fixarray stores its count in the low nibble, so 0x96 means 6 elements. 0xDC and 0xDD
        /// read 16-bit and 32-bit counts, and any other marker is not an array.
        /// </summary>
        private static bool TryReadArrayHeader(ReadOnlySpan<byte> span, ref int offset, out int length)
        {
            length = 0;
            if (!TryReadByte(span, ref offset, out byte head)) return false;
            if ((head & 0xF0) == 0x90) { length = head & 0x0F; return true; }
            if (head == 0xDC) return TryReadUInt16(span, ref offset, out length);
            return head == 0xDD && TryReadUInt32AsInt(span, ref offset, out length);
        }

        /// <summary>
        /// Accepts both binary and string formats as raw bytes. The rented array can be larger than
        /// the payload, so the true length is returned alongside it and must travel with it.
        /// </summary>
        private static bool TryReadBinaryToPooledArray(
            ReadOnlySpan<byte> span, ref int offset, out byte[]? data, out int length)
        {
            data = null;
            length = 0;
            if (!TryReadByte(span, ref offset, out byte head)) return false;
            if (head == 0xC0) return true; // Nil reads as an empty field.
            if (head == 0xC4)
            {
                if (!TryReadByte(span, ref offset, out byte value)) return false;
                length = value;
            }
            else if (head == 0xC5)
            {
                if (!TryReadUInt16(span, ref offset, out length)) return false;
            }
            else if (head == 0xC6)
            {
                if (!TryReadUInt32AsInt(span, ref offset, out length)) return false;
            }
            else if ((head & 0xE0) == 0xA0)
            {
                length = head & 0x1F;
            }
            else if (head == 0xD9)
            {
                if (!TryReadByte(span, ref offset, out byte value)) return false;
                length = value;
            }
            else if (head == 0xDA)
            {
                if (!TryReadUInt16(span, ref offset, out length)) return false;
            }
            else if (head == 0xDB)
            {
                if (!TryReadUInt32AsInt(span, ref offset, out length)) return false;
            }
            else
            {
                return false;
            }

            if (length < 0 || span.Length - offset < length)
                return false;
            // An empty payload rents nothing, so data stays null and the caller has nothing to
            // return to the pool.
            if (length == 0)
                return true;
            // The bytes are copied because the span belongs to the caller's datagram buffer, while
            // the rented array belongs to the packet.
            data = ArrayPool<byte>.Shared.Rent(length);
            span.Slice(offset, length).CopyTo(data);
            offset += length;
            return true;
        }

        /// <summary>
        /// Decodes every MessagePack integer format into a long. Positive fixint covers 0 to 127,
        /// and negative fixint 0xE0 to 0xFF maps to -32 to -1, so 0xFF is -1. A uint64 above
        /// long.MaxValue, floats and other types return false.
        /// </summary>
        private static bool TryReadInteger(ReadOnlySpan<byte> span, ref int offset, out long value)
        {
            value = 0;
            if (!TryReadByte(span, ref offset, out byte head)) return false;
            if (head <= 0x7F) { value = head; return true; }
            if (head >= 0xE0) { value = unchecked((sbyte)head); return true; }
            switch (head)
            {
                case 0xCC:
                    if (!TryReadByte(span, ref offset, out byte u8)) return false;
                    value = u8; return true;
                case 0xCD:
                    if (!TryReadUInt16(span, ref offset, out int u16)) return false;
                    value = u16; return true;
                case 0xCE:
                    if (!TryReadUInt32(span, ref offset, out uint u32)) return false;
                    value = u32; return true;
                case 0xCF:
                    if (!TryReadUInt64(span, ref offset, out ulong u64) || u64 > long.MaxValue)
                        return false;
                    value = (long)u64; return true;
                case 0xD0:
                    if (!TryReadByte(span, ref offset, out byte s8)) return false;
                    value = unchecked((sbyte)s8); return true;
                case 0xD1:
                    if (!TryReadUInt16(span, ref offset, out int s16)) return false;
                    value = unchecked((short)s16); return true;
                case 0xD2:
                    if (!TryReadUInt32(span, ref offset, out uint s32)) return false;
                    value = unchecked((int)s32); return true;
                case 0xD3:
                    if (span.Length - offset < 8) return false;
                    value = unchecked((long)span[offset] << 56
                          | (long)span[offset + 1] << 48
                          | (long)span[offset + 2] << 40
                          | (long)span[offset + 3] << 32
                          | (long)span[offset + 4] << 24
                          | (long)span[offset + 5] << 16
                          | (long)span[offset + 6] << 8
                          | span[offset + 7]);
                    offset += 8; return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clamps the depth to 1..16 and succeeds only if exactly one value spans the whole buffer
        /// with no trailing bytes.
        /// </summary>
        internal static bool IsBoundedValue(ReadOnlySpan<byte> span, int maxDepth)
        {
            int offset = 0;
            return TrySkip(span, ref offset, 0,
                       Math.Clamp(maxDepth, 1, 16))
                && offset == span.Length;
        }

        /// <summary>
        /// Advances offset past one complete value. Each nesting level adds one to depth, and the
        /// method fails when depth reaches maxDepth, so 16 allows values nested up to 16 levels
        /// including the outer one.
        /// </summary>
        private static bool TrySkip(
            ReadOnlySpan<byte> span,
            ref int offset,
            int depth = 0,
            int maxDepth = 16)
        {
            if (depth >= maxDepth || !TryReadByte(span, ref offset, out byte head)) return false;
            // Fixints, nil, false and true are a single byte with no payload.
            if (head <= 0x7F || head >= 0xE0 || head is 0xC0 or 0xC2 or 0xC3) return true;
            if ((head & 0xE0) == 0xA0) return TrySkipBytes(span, ref offset, head & 0x1F);
            if ((head & 0xF0) == 0x90)
            {
                int count = head & 0x0F;
                for (int i = 0; i < count; i++)
                    if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                return true;
            }
            // A fixmap count is the number of key-value pairs, so it is doubled to skip both keys
            // and values. For example, 0x82 skips 4 values.
            if ((head & 0xF0) == 0x80)
            {
                int count = (head & 0x0F) * 2;
                for (int i = 0; i < count; i++)
                    if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                return true;
            }
            switch (head)
            {
                case 0xC4:
                case 0xD9:
                    return TryReadByte(span, ref offset, out byte c4Length)
                        && TrySkipBytes(span, ref offset, c4Length);
                case 0xC5:
                case 0xDA:
                    return TryReadUInt16(span, ref offset, out int c5Length)
                        && TrySkipBytes(span, ref offset, c5Length);
                case 0xC6:
                case 0xDB:
                    return TryReadUInt32AsInt(span, ref offset, out int c6Length)
                        && TrySkipBytes(span, ref offset, c6Length);
                case 0xCC:
                case 0xD0:
                    return TrySkipBytes(span, ref offset, 1);
                case 0xCD:
                case 0xD1:
                    return TrySkipBytes(span, ref offset, 2);
                // 0xCA and 0xCB are float32 and float64, which share payload sizes with the 32-bit
                // and 64-bit integer formats.
                case 0xCA:
                case 0xCE:
                case 0xD2:
                    return TrySkipBytes(span, ref offset, 4);
                case 0xCB:
                case 0xCF:
                case 0xD3:
                    return TrySkipBytes(span, ref offset, 8);
                // Each element takes at least one byte, so a count larger than the remaining bytes
                // is rejected before looping.
                case 0xDC:
                    if (!TryReadUInt16(span, ref offset, out int arrayLength) ||
                        arrayLength > span.Length - offset) return false;
                    for (int i = 0; i < arrayLength; i++)
                        if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                    return true;
                case 0xDD:
                    if (!TryReadUInt32AsInt(span, ref offset, out arrayLength) ||
                        arrayLength > span.Length - offset) return false;
                    for (int i = 0; i < arrayLength; i++)
                        if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                    return true;
                // Each pair takes at least two bytes, so the map count is bounded by half of the
                // remaining bytes. The loop counter is a long so that doubling the count does not
                // overflow.
                case 0xDE:
                    if (!TryReadUInt16(span, ref offset, out int mapLength) ||
                        mapLength > (span.Length - offset) / 2) return false;
                    for (long i = 0; i < (long)mapLength * 2; i++)
                        if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                    return true;
                case 0xDF:
                    if (!TryReadUInt32AsInt(span, ref offset, out mapLength) ||
                        mapLength > (span.Length - offset) / 2) return false;
                    for (long i = 0; i < (long)mapLength * 2; i++)
                        if (!TrySkip(span, ref offset, depth + 1, maxDepth)) return false;
                    return true;
                // Extension formats and the unused marker 0xC1 are not supported and make the skip
                // fail.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The uint comparison also rejects a negative offset with a single check.
        /// </summary>
        private static bool TryReadByte(ReadOnlySpan<byte> span, ref int offset, out byte value)
        {
            value = 0;
            if ((uint)offset >= (uint)span.Length) return false;
            value = span[offset++];
            return true;
        }

        /// <summary>
        /// Reads big-endian, so bytes 0x01 0x02 give 258. The result always falls in 0..65535.
        /// </summary>
        private static bool TryReadUInt16(ReadOnlySpan<byte> span, ref int offset, out int value)
        {
            value = 0;
            if (span.Length - offset < 2) return false;
            value = span[offset] << 8 | span[offset + 1];
            offset += 2;
            return true;
        }

        private static bool TryReadUInt32(ReadOnlySpan<byte> span, ref int offset, out uint value)
        {
            value = 0;
            if (span.Length - offset < 4) return false;
            value = (uint)span[offset] << 24
                  | (uint)span[offset + 1] << 16
                  | (uint)span[offset + 2] << 8
                  | span[offset + 3];
            offset += 4;
            return true;
        }

        /// <summary>
        /// Values above int.MaxValue are rejected, so every length or count read through this
        /// method is a non-negative int.
        /// </summary>
        private static bool TryReadUInt32AsInt(ReadOnlySpan<byte> span, ref int offset, out int value)
        {
            value = 0;
            if (!TryReadUInt32(span, ref offset, out uint encoded) || encoded > int.MaxValue)
                return false;
            value = (int)encoded;
            return true;
        }

        private static bool TryReadUInt64(ReadOnlySpan<byte> span, ref int offset, out ulong value)
        {
            value = 0;
            if (span.Length - offset < 8) return false;
            value = unchecked((ulong)span[offset] << 56
                  | (ulong)span[offset + 1] << 48
                  | (ulong)span[offset + 2] << 40
                  | (ulong)span[offset + 3] << 32
                  | (ulong)span[offset + 4] << 24
                  | (ulong)span[offset + 5] << 16
                  | (ulong)span[offset + 6] << 8
                  | span[offset + 7]);
            offset += 8;
            return true;
        }

        /// <summary>
        /// On failure the offset is left unchanged, and callers then abandon the parse.
        /// </summary>
        private static bool TrySkipBytes(ReadOnlySpan<byte> span, ref int offset, int length)
        {
            if (length < 0 || span.Length - offset < length) return false;
            offset += length;
            return true;
        }
    }
}
