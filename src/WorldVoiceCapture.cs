/*
 * Downsamples the first channel of a playback stream to 16 kHz and keeps the latest 32768 samples
 * in a static ring shared between the audio thread, which writes through Feed, and readers, which
 * call TryRead. Each Feed averages input samples over a phase accumulator and passes each output
 * through two cascaded first-order high-pass stages. It then publishes the new write position once
 * per block with Volatile.Write. Positions are running sample counts, so a reader takes
 * WritePosition and asks for ranges behind it. Feed writes nothing until SetEnabled(true), which
 * clears the ring and moves the readable start to the current position.
 */
using System;
using System.Threading;

namespace PribeZa;

/// <summary>
/// 演奏の出力段が 16kHz へ間引いて書き込む固定リング。
/// 有効化した時点より前のサンプルは読ませない。
/// コールバックでのメモリ確保・ロックなし・I/Oなし。
/// </summary>
internal static class WorldVoiceCapture
{
    public const int SampleRate = 16000;

    /// <summary>16kHzで約2.05秒。</summary>
    private const int RingSamples = 32 * 1024;
    /// <summary>
    /// The ring size is a power of two, so &amp; RingMask equals modulo: position 32770 maps to
    /// slot 2.
    /// </summary>
    private const int RingMask = RingSamples - 1;

    // 間引き後に2段掛ける一次ハイパスの係数。
    private const float HighPassCoefficient = 0.9695f;

    private static volatile bool enabled;
    private static readonly float[] ring = new float[RingSamples];
    /// <summary>
    /// Running count of 16 kHz samples; SetEnabled does not reset it, so positions stay comparable
    /// across enable cycles.
    /// </summary>
    private static long writePos;

    // 有効化した時点の書き込み位置。これより前は読ませない。
    private static long validFromPos;

    // 間引きとハイパスの状態。
    private static double resamplePhase;
    private static double sampleAccumulator;
    private static int sampleAccumulatorCount;
    private static int sourceSampleRate;
    private static float highPassX1;
    private static float highPassY1;
    private static float highPassX2;
    private static float highPassY2;

    public static bool IsEnabled => enabled;

    public static long WritePosition => Volatile.Read(ref writePos);

    public static int Capacity => RingSamples;

    /// <summary>
    /// 同じ値が来たら何もしない。有効へ切り替わった時だけリングと状態を初期化し、
    /// 過去のサンプルを読ませない。
    /// </summary>
    public static void SetEnabled(bool value)
    {
        if (value == enabled) return;

        if (value)
        {
            Array.Clear(ring, 0, ring.Length);
            Volatile.Write(ref validFromPos, Volatile.Read(ref writePos));
            resamplePhase = 0d;
            sampleAccumulator = 0d;
            sampleAccumulatorCount = 0;
            highPassX1 = 0f;
            highPassY1 = 0f;
            highPassX2 = 0f;
            highPassY2 = 0f;
            // 供給レートは最初のブロックで組み直す。
            sourceSampleRate = 0;
        }

        enabled = value;
    }

    public static void Feed(short[]? samples, int frameCount, int channels, int sampleRate)
    {
        if (!enabled || samples == null || frameCount <= 0 || channels <= 0) return;
        var step = BeginFeed(sampleRate);
        if (step <= 0) return;

        var position = writePos;
        // Frames are capped by the array length: 2 channels, a 100-element array and frameCount 60
        // give 50 frames.
        var frames = Math.Min(frameCount, samples.Length / channels);
        for (var frame = 0; frame < frames; frame++)
            Accumulate(samples[frame * channels] / 32768f, step, ref position);

        Volatile.Write(ref writePos, position);
    }

    public static void Feed(float[]? samples, int frameCount, int channels, int sampleRate)
    {
        if (!enabled || samples == null || frameCount <= 0 || channels <= 0) return;
        var step = BeginFeed(sampleRate);
        if (step <= 0) return;

        var position = writePos;
        var frames = Math.Min(frameCount, samples.Length / channels);
        for (var frame = 0; frame < frames; frame++)
            Accumulate(samples[frame * channels], step, ref position);

        Volatile.Write(ref writePos, position);
    }

    /// <summary>
    /// 書き込み済みのサンプルだけを読む。<paramref name="fromPos"/> は16kHzの通し位置。
    /// 書き込み側が追い越した範囲は古くなるため false。
    /// </summary>
    public static bool TryRead(long fromPos, Span<float> destination)
    {
        if (destination.Length <= 0 || destination.Length > RingSamples) return false;
        if (fromPos < Volatile.Read(ref validFromPos)) return false;
        var before = Volatile.Read(ref writePos);
        // Every requested sample must already be written: with write position 1000, reading 200
        // samples from 900 fails.
        if (before - fromPos < destination.Length) return false;
        if (before - fromPos > RingSamples) return false;
        for (var i = 0; i < destination.Length; i++)
            destination[i] = ring[(int)((fromPos + i) & RingMask)];
        // Rechecked after copying because the writer may have advanced during the copy; once it
        // has moved more than a ring past fromPos, the first slots have been overwritten.
        return Volatile.Read(ref writePos) - fromPos <= RingSamples;
    }

    /// <summary>
    /// 供給元のレートが変わったら間引きの状態を初期化する。
    /// 戻り値は16kHzへ進める量で、範囲外のレートでは 0。
    /// </summary>
    private static double BeginFeed(int sampleRate)
    {
        // Rates outside 8000–384000 Hz return 0, and Feed then writes nothing.
        if (sampleRate < 8000
            || sampleRate > 384000) return 0;

        // A new rate restarts the averaging, while the high-pass state carries over.
        if (sampleRate != sourceSampleRate)
        {
            sourceSampleRate = sampleRate;
            resamplePhase = 0d;
            sampleAccumulator = 0d;
            sampleAccumulatorCount = 0;
        }

        // At 48000 Hz the step is 1/3, so every third input crosses 1 and emits the average of
        // those three.
        return SampleRate / (double)sampleRate;
    }

    private static void Accumulate(float sample, double step, ref long position)
    {
        if (!float.IsFinite(sample)) sample = 0f;
        sampleAccumulator += sample;
        sampleAccumulatorCount++;
        resamplePhase += step;

        if (resamplePhase < 1d) return;

        var averaged = sampleAccumulatorCount > 0
            ? (float)(sampleAccumulator / sampleAccumulatorCount)
            : 0f;
        sampleAccumulator = 0d;
        sampleAccumulatorCount = 0;

        // Below 16 kHz the step exceeds 1, so the averaged value is held for each output it spans.
        while (resamplePhase >= 1d)
        {
            resamplePhase -= 1d;

            // y[n] = a × (y[n-1] + x[n] - x[n-1]); the second stage filters the first stage's
            // output the same way.
            var filtered = HighPassCoefficient * (highPassY1 + averaged - highPassX1);
            highPassX1 = averaged;
            highPassY1 = filtered;

            var f2 = HighPassCoefficient * (highPassY2 + filtered - highPassX2);
            highPassX2 = filtered;
            highPassY2 = f2;

            ring[position & RingMask] = f2;
            position++;
        }
    }
}
