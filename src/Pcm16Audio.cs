namespace PribeZa;

/// <summary>In-place operations on little-endian 16-bit PCM byte buffers.</summary>
internal static class Pcm16Audio
{
    /// <summary>Multiplies every sample by <paramref name="gain"/>, clipping to the 16-bit range.</summary>
    public static void ApplyGain(byte[] pcm, float gain)
    {
        if (gain == 1f) return;
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            int v = (int)MathF.Round((short)(pcm[i] | (pcm[i + 1] << 8)) * gain);
            v = Math.Clamp(v, short.MinValue, short.MaxValue);
            pcm[i] = (byte)v;
            pcm[i + 1] = (byte)(v >> 8);
        }
    }
}
