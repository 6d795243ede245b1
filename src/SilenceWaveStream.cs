/*
 * Supplies a fixed length of zero-valued IEEE float audio through both the byte and the sample
 * read interfaces, which share one byte position.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace PribeZa
{
    /// <summary>指定した長さの無音を返す IEEE float のストリーム。</summary>
    internal sealed class SilenceWaveStream : WaveStream, ISampleProvider
    {
        private readonly WaveFormat format;
        private readonly long length;
        private long position;

        public SilenceWaveStream(int sampleRate, int channels, double seconds)
        {
            format = WaveFormat.CreateIeeeFloatWaveFormat(Math.Max(1, sampleRate), Math.Max(1, channels));
            // Length is in bytes. For example, 1.5 s at 48000 Hz stereo is 72000 frames × 8 bytes
            // = 576000, and negative seconds give 0.
            long frames = (long)Math.Round(Math.Max(0d, seconds) * format.SampleRate);
            length = frames * format.BlockAlign;
        }

        public override WaveFormat WaveFormat => format;

        public override long Length => length;

        public override long Position
        {
            get => Interlocked.Read(ref position);
            set
            {
                long clamped = Math.Clamp(value, 0L, length);
                // Positions are clamped to the stream and rounded down to a whole frame.
                Interlocked.Exchange(ref position, clamped / format.BlockAlign * format.BlockAlign);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytes = Take(count / format.BlockAlign * format.BlockAlign);
            Array.Clear(buffer, offset, bytes);
            return bytes;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in samples. Dividing by channels and multiplying by BlockAlign gives
            // whole-frame bytes, and dividing by sizeof(float) turns the result back into samples.
            int samples = Take(count / format.Channels * format.BlockAlign) / sizeof(float);
            Array.Clear(buffer, offset, samples);
            return samples;
        }

        private int Take(int bytes)
        {
            long current = Interlocked.Read(ref position);
            // Never returns more than what remains, and a negative request counts as 0.
            int taken = (int)Math.Min(Math.Max(0, bytes), Math.Max(0L, length - current));
            Interlocked.Add(ref position, taken);
            return taken;
        }
    }
}
