/*
 * Runs per-block local sound sources, decides whether anything must be sent to peers, and wraps
 * PCM samples into pooled audio packets.
 */
using System;
using System.Runtime.CompilerServices;

namespace PribeZa;

internal static class LocalAudioSources
{
    public static void Feed(int frames, int channels, long timestampUs, long frameId = 0)
    {
        if (frames <= 0 || channels <= 0)
            return;

        // While mic latency is being measured, neither the aux sounds nor the BGM are advanced.
        if (MicLatencyMeasurement.IsActive)
            return;

        AuxSoundEngine.Tick(frames, channels, timestampUs);

        BgmPlayer.Instance.FeedSamples(frames, frameId, timestampUs);
    }

    /// <summary>
    /// Sending is needed if any single source needs it: voice, echo return, BGM shared with others,
    /// or an aux send lane.
    /// </summary>
    public static bool NeedsPeerSend(bool sendVoice) =>
        sendVoice
        || EchoReturn.IsActive
        || (BgmPlayer.Instance.IsPlaying && BgmPlayer.Instance.SendToOthers)
        || AuxSoundEngine.SendLaneNeeded;
}

internal static class LocalPcmPacket
{
    public static AudioPacket Create(short[] samples, int byteLen, int channels, long timestampUs)
    {
        var pooled = System.Buffers.ArrayPool<byte>.Shared.Rent(byteLen);
        Buffer.BlockCopy(samples, 0, pooled, 0, byteLen);
        // A timestamp of zero or below is replaced by the current AudioPacket time.
        var packet = AudioPacket.RentAudio((byte)1, (byte)channels, 0, timestampUs > 0 ? timestampUs : AudioPacket.NowUs, 0, 0, 0, 0);
        packet.SetPooledData(pooled, byteLen);
        return packet;
    }
}
