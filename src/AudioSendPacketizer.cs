/*
 * Splits an outgoing audio packet into chunks that fit the send budget and passes each chunk to a
 * send callback supplied by the caller. One packet object and one byte array per chunk length are
 * reused for every chunk. ReserveCounters hands out a contiguous block of sequence numbers, and
 * the chunks take consecutive counters from the source packet's counter.
 */
namespace PribeZa;

/// <summary>リモートへ送る音声パケットをチャンクに分割し、連番を確保する。</summary>
internal sealed class AudioSendPacketizer {
    private int counter;
    /// <summary>
    /// Keyed by chunk byte length. Each chunk overwrites the shared array and the shared packet, so
    /// the callback sees a chunk's data only until the next chunk is built.
    /// </summary>
    private readonly Dictionary<int, byte[]> buffers = [];

    private readonly AudioPacket chunk = new([], 1, 0);
    public ushort ReserveCounters(int count)
        => unchecked((ushort)(Interlocked.Add(ref counter, count) - count + 1));

    public static int GetChunkSamples(int frames, int channels, bool fecEnabled) {
        // Converts the byte budget to frames, at 2 bytes per sample per channel.
        var budget = SendPacketSizing.EffectiveBudgetBytes(fecEnabled) / (channels * 2);
        if (frames <= budget) return frames;
        // 予算以下で、frames を割り切る最大の等分を採る(全チャンクの長さが揃う)
        for (var samples = budget; samples >= Math.Max(1, budget / 2); samples--)
            if (frames % samples == 0) return samples;
        // No divisor was found from budget down to half of it, so chunks take the full budget and
        // the last chunk is shorter.
        return budget;
    }

    public void Send(AudioPacket source, int chunkFrames, int sampleRate,
        bool fecEnabled, Action<AudioPacket, bool> send) {
        var total = source.GetSampleCount();
        if (total <= chunkFrames) { send(source, fecEnabled); return; }  // 分割不要
        for (var at = 0; at < total; at += chunkFrames) {
            var samples = Math.Min(chunkFrames, total - at);
            var length = samples * source.Channels * 2;
            if (!buffers.TryGetValue(length, out var payload))
                buffers[length] = payload = new byte[length];
            Buffer.BlockCopy(source.Data,
                at * source.Channels * 2, payload, 0, length);
            chunk.Type = source.Type;
            chunk.Data = payload;
            chunk.DataLength = length;
            chunk.Channels = source.Channels;
            // Each chunk's counter is the source counter plus the chunk index, and it wraps at
            // 65536.
            chunk.Counter = unchecked((ushort)(source.Counter + at / chunkFrames));
            // Timestamp in microseconds from the frame offset: at=480 at 48000 Hz adds 10000.
            chunk.Timestamp = source.Timestamp + (long)at * 1000000 / sampleRate;
            chunk.BlockSamples = source.BlockSamples != 0
                ? source.BlockSamples : (ushort)Math.Min(total, ushort.MaxValue);
            chunk.PrevData = null;
            chunk.PrevDataLength = 0;
            chunk.BgmStamp = null;
            // discontinuity はソース窓ごとの先頭チャンクにのみ立てる。
            chunk.TxDiscontinuity = at == 0 && source.TxDiscontinuity;
            send(chunk, fecEnabled);
        }
    }
}
