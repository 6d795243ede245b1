/*
 * Slices a transmit buffer into consecutive blocks described by block-info records and packs each
 * block into a rented packet as rounded, clamped 16-bit samples. Each packet's timestamp is moved
 * back to its block's capture time before the packet goes to the target. ITarget supplies renting,
 * both clocks and dispatch. It is passed by ref under a struct constraint, so its calls are not
 * boxed.
 */
using System.Diagnostics;

namespace PribeZa.NativeBridge;

/// TX ブロックの AudioPacket 化（float 値を丸めて s16le に詰める）。
/// 生成したパケットは target 経由で送出する。
internal static class NativeTxBlockPackets
{
    internal interface ITarget
    {
        AudioPacket Rent(out byte[] bytes);
        void Reset(AudioPacket packet, byte[] bytes, int channels, long timestamp);
        long NowTicks();
        long NowUs();
        void Dispatch(AudioPacket packet);
    }

    public static int Dispatch<TTarget>(
        ReadOnlySpan<float> buf, int got, int txCh,
        ReadOnlySpan<NativeAudioCoreInterop.SsAudioTxBlockInfo2> infos,
        int blockCount, int fallbackFrames, ref TTarget target, out int stamped)
        where TTarget : struct, ITarget
    {
        stamped = 0;
        if (txCh <= 0)
            return 0;
        if (blockCount > infos.Length)
            blockCount = infos.Length;
        int start = 0;
        int emitted = 0;
        for (int b = 0; b < blockCount; b++)
        {
            // A block uses its own Frames, or fallbackFrames when that is not positive. The loop
            // stops at the first block that would run past got: with got 480 and three 240-frame
            // blocks, two packets go out.
            int blockFrames = infos[b].Frames > 0 ? infos[b].Frames : fallbackFrames;
            if (blockFrames <= 0 || start + blockFrames > got)
                break;
            var packet = target.Rent(out var bytes);
            if (Fill(packet, bytes, buf.Slice(start * txCh, blockFrames * txCh),
                    txCh, blockFrames, infos[b], ref target))
                stamped++;
            target.Dispatch(packet);
            start += blockFrames;
            emitted++;
        }
        return emitted;
    }

    static unsafe bool Fill<TTarget>(
        AudioPacket packet, byte[] bytes, ReadOnlySpan<float> pcm, int txCh,
        int blockFrames, NativeAudioCoreInterop.SsAudioTxBlockInfo2 info,
        ref TTarget target)
        where TTarget : struct, ITarget
    {
        int samples = blockFrames * txCh;
        for (int i = 0; i < samples; i++)
        {
            // MathF.Round rounds halves to even, and the result is then clamped to the short
            // range. So 40000.6 becomes 32767 and -2.5 becomes -2. bytes must hold at least
            // samples * 2 entries.
            int value = (int)MathF.Round(pcm[i]);
            if (value > short.MaxValue) value = short.MaxValue;
            else if (value < short.MinValue) value = short.MinValue;
            bytes[i * 2] = (byte)(value & 0xFF);
            bytes[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
        }
        // Capture time is NowUs minus the capture's age in QPC ticks. With Stopwatch.Frequency at
        // 10,000,000 and a delta of 50,000 ticks, the packet is stamped 5,000 µs before now.
        long delta = target.NowTicks() - info.CaptureQpcTicks;
        long hostUs = target.NowUs() - delta * 1_000_000L / Stopwatch.Frequency;
        target.Reset(packet, bytes, txCh, hostUs);
        packet.DataLength = blockFrames * txCh * 2;
        packet.BlockSamples = (ushort)Math.Min(
            info.CaptureBlockSamples > 0 ? info.CaptureBlockSamples : blockFrames, 65535);
        packet.TxDiscontinuity = (info.Flags & 1u) != 0;
        int length = info.StampLength;
        // Stamps of 2 to 42 bytes are copied from the info. Any other length clears the packet's
        // stamp, and the block is not counted in stamped.
        if (length >= 2 && length <= 42)
        {
            packet.SetBgmStamp(new ReadOnlySpan<byte>(info.Stamp, length));
            return true;
        }
        packet.SetBgmStamp(ReadOnlySpan<byte>.Empty);
        return false;
    }
}
