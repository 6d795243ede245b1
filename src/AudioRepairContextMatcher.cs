/*
 * Tests how well a stretch of a circular multi-channel history matches a target signal. It reads
 * two K-frame windows that sit on either side of a gap and fits one gain and a DC offset per
 * channel. Evaluate does the fit, and Fit carries the result.
 */
namespace PribeZa;

// 欠損区間をまたぐ前後 K 個ずつ(計 2K 個)の履歴ポイントについて、ターゲットとの一致度・ゲイン・DC を評価する。
internal static class AudioRepairContextMatcher {
    /// <summary>
    /// Brings an index into [0, capacity) by adding or subtracting capacity again and again, so an
    /// index several capacities out of range still lands inside.
    /// </summary>
    private static int Wrap(int value, int capacity) {
        while (value < 0) value += capacity;
        while (value >= capacity) value -= capacity;
        return value;
    }

    private static Fit Evaluate(float[][] history, int capacity, int begin, int at, int k, int gap,
        int channels, ReadOnlySpan<float> target, ReadOnlySpan<double> sumY, double yy) {
        Span<double> sumX = stackalloc double[2];
        sumX.Clear();
        double xx = 0, xy = 0;
        for (var end = 0; end < 2; end++) {
            // The second window starts k+gap frames after the first. For example, begin+at=100,
            // k=4 and gap=10 read frames 100–103 and then 114–117.
            var index = Wrap(begin + at + end * (k + gap), capacity);
            for (var n = 0; n < k; n++) {
                for (var channel = 0; channel < channels; channel++) {
                    double x = history[channel][index];
                    sumX[channel] += x;
                    xx += x * x;
                    // target is interleaved with a stride of 2 whatever the channel count is, and
                    // its first k frames pair with the window before the gap.
                    xy += x * target[(end * k + n) * 2 + channel];
                }
                if (++index == capacity) index = 0;
            }
        }
        for (var channel = 0; channel < channels; channel++) {
            // These subtractions remove each channel's mean from the energy and cross terms, so
            // the gain fits the signal's shape and not its offset.
            xx -= sumX[channel] * sumX[channel] / (2 * k);
            xy -= sumX[channel] * sumY[channel] / (2 * k);
        }
        var gain = Math.Clamp(xy / Math.Max(xx, 1e-14), .5, 2);
        // The fitted residual energy is divided by yy, so 0 means a perfect match. Taking the max
        // with 0 stops rounding from giving a negative score.
        var score = Math.Max(0, gain * gain * xx - 2 * gain * xy + yy) / yy;
        var fit = new Fit { At = at, Score = score, Gain = gain, Dc0 = (sumY[0] - gain * sumX[0]) / (2 * k) };
        if (channels > 1) fit.Dc1 = (sumY[1] - gain * sumX[1]) / (2 * k);
        return fit;
    }

    private struct Fit {
        public int At;
        public double Score;
        public double Gain;
        public double Dc0;
        public double Dc1;

        public readonly double Dc(int channel) => channel == 0 ? Dc0 : Dc1;
    }
}
