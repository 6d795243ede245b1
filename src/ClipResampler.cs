using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa;

/// <summary>
/// Converts interleaved float32 PCM between sample rates through NAudio's
/// WDL windowed-sinc resampler. Each call builds its own resampler instance,
/// so its internal read-ahead state is never shared.
/// </summary>
internal static class ClipResampler
{
    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] data;
        private readonly int length;
        private int position;

        public ArraySampleProvider(float[] data, int length, int sampleRate, int channels)
        {
            this.data = data;
            this.length = length;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, length - position);
            if (n > 0)
            {
                Array.Copy(data, position, buffer, offset, n);
                position += n;
            }
            else
                n = 0;
            // Past the end of the data the rest of the request is filled with silence.
            if (n < count)
                Array.Clear(buffer, offset + n, count - n);
            // Keep the resampler's upstream read-ahead filled even after the
            // source is exhausted; the trailing zeros let the resampler flush
            // its tail instead of stopping with the source.
            return count;
        }
    }

    /// <summary>Converts `frames` frames of interleaved float32 PCM from
    /// `fromRate` to `toRate`. Returns null when no conversion is needed
    /// (same rate or invalid input). Output length tracks the rate ratio:
    /// out = round(frames * toRate / fromRate).</summary>
    public static float[]? Resample(
        float[] samples,
        int frames,
        int channels,
        int fromRate,
        int toRate)
    {
        if (samples == null || frames <= 0 || channels <= 0
            || fromRate <= 0 || toRate <= 0)
            return null;
        if (fromRate == toRate)
            return null;
        if ((long)frames * channels > samples.Length)
            return null;

        // Target length from the rate ratio; 44100 frames from 44100 Hz to 48000 Hz gives 48000
        // frames.
        long outFrames = (long)Math.Round(frames * (double)toRate / fromRate);
        // The output array length must fit in an int.
        if (outFrames <= 0 || outFrames * channels > int.MaxValue)
            return null;

        var provider = new WdlResamplingSampleProvider(
            new ArraySampleProvider(samples, frames * channels, fromRate, channels), toRate);
        var output = new float[outFrames * channels];
        int written = 0;
        int noProgressReads = 0;
        // Reads repeat until the whole output is filled, since one Read call may return less than
        // requested.
        while (written < output.Length)
        {
            int n = provider.Read(output, written, output.Length - written);
            if (n <= 0)
            {
                // Short-read detection: the resampler may emit fewer frames
                // than requested when its internal read-ahead is exhausted.
                // Give it a few reads to flush tail latency before giving up.
                if (++noProgressReads > 4)
                    break;
                continue;
            }
            written += n;
        }
        // If reads stop making progress, the part not written stays as zeros.
        return output;
    }
}
