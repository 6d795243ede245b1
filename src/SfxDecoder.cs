/*
 * Decodes a sound file into interleaved floats at the target rate, capped at MaxSeconds. A missing
 * path, a rate of 0 or less, an empty result or a read failure returns false, with empty samples.
 */
using NAudio.Wave;

namespace PribeZa
{
    /// <summary>
    /// 効果音ファイルを目標レートの PCM32F インターリーブ値へ展開する。
    /// SfxPlayer.MaxSeconds を超える分は切り詰め、truncated で知らせる。
    /// </summary>
    internal static class SfxDecoder
    {
        public static bool TryDecode(string path, int targetSampleRate,
            out float[] samples, out int channels, out bool truncated)
        {
            samples = Array.Empty<float>();
            channels = 0;
            truncated = false;
            if (string.IsNullOrEmpty(path) || targetSampleRate <= 0 || !File.Exists(path)) return false;
            try
            {
                using var reader = new AudioFileReader(path);
                ISampleProvider source = PcmFileSource.Resample(reader, targetSampleRate);
                channels = source.WaveFormat.Channels;
                // The capacity counts interleaved values. If MaxSeconds were 5, then 48000 Hz
                // stereo would give 480000. The checked overflow throws into the catch, which
                // returns false.
                int max = checked((int)(SfxPlayer.MaxSeconds * targetSampleRate) * channels);
                var buffer = new float[max];
                int total = 0;
                // Read may return fewer values than asked, so this loops until the buffer is full
                // or the source ends.
                while (total < max)
                {
                    int read = source.Read(buffer, total, max - total);
                    if (read <= 0) break;
                    total += read;
                }
                // A full buffer with more left in the source means the sound was cut at MaxSeconds.
                if (total == max)
                    truncated = source.Read(new float[channels], 0, channels) > 0;
                // A trailing partial frame is dropped, so the array holds whole frames only.
                total -= total % channels;
                if (total == 0) return false;
                Array.Resize(ref buffer, total);
                samples = buffer;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Sfx", $"効果音を読めません: {path}", ex);
                channels = 0;
                return false;
            }
        }
    }
}
