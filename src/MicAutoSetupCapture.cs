/*
 * Captures two audio streams per auto-setup step into preallocated buffers. Begin sizes four step
 * buffers from the sample rate and per-step maximum seconds. SetStep picks and clears the step
 * that FeedDry and FeedTap append to, and Snapshot copies out what was written. All state is
 * static and shared, so Begin must run before feeds store anything, and End stops storing.
 */
using System;
using System.Threading;

namespace PribeZa;

/// <summary>自動設定の各工程で、FX直前の信号とタップ信号を工程ごとに保持する。
/// Holds the dry signal and the tapped signal separately for each auto-setup step.</summary>
internal static class MicAutoSetupCapture
{
    private const int StepCount = 4;

    private static volatile bool active;
    private static long fedBlocks;
    private static volatile int currentStep = -1;
    private static int channels = 1;

    private static readonly float[][] dry = new float[StepCount][];
    private static readonly float[][] tap = new float[StepCount][];
    private static readonly int[] dryFrames = new int[StepCount];
    private static readonly int[] tapFrames = new int[StepCount];

    public static bool IsActive => active;
    public static long FedBlocks => Interlocked.Read(ref fedBlocks);

    public static void Begin(int sampleRate, int micChannels, ReadOnlySpan<double> maxSecondsPerStep)
    {
        End();
        channels = Math.Max(1, micChannels);
        for (int k = 0; k < StepCount; k++)
        {
            // Steps past the span's length get zero seconds; for example 48000 Hz × 2.5 s gives
            // 120000 frames.
            int cap = (int)Math.Ceiling(sampleRate * (k < maxSecondsPerStep.Length ? maxSecondsPerStep[k] : 0));
            dry[k] = new float[Math.Max(1, cap) * channels];
            tap[k] = new float[Math.Max(1, cap) * channels];
            Volatile.Write(ref dryFrames[k], 0);
            Volatile.Write(ref tapFrames[k], 0);
        }
        Interlocked.Exchange(ref fedBlocks, 0);
        // Minus one makes both feeds discard input until SetStep is called.
        currentStep = -1;
        active = true;
    }

    public static void SetStep(int step)
    {
        // An out-of-range step such as -1 pauses capture without clearing any step.
        if (step >= 0 && step < StepCount)
        {
            // 工程を開け直すたびに前の取り込みを捨てる。
            Volatile.Write(ref dryFrames[step], 0);
            Volatile.Write(ref tapFrames[step], 0);
        }
        currentStep = step;
    }

    public static void End()
    {
        active = false;
        currentStep = -1;
        for (int k = 0; k < StepCount; k++) { dry[k] = null; tap[k] = null; }
    }

    public static (float[] Dry, int DryFrames, float[] Tap, int TapFrames) Snapshot(int step)
    {
        var d = dry[step] ?? Array.Empty<float>();
        var t = tap[step] ?? Array.Empty<float>();
        int dn = Volatile.Read(ref dryFrames[step]);
        int tn = Volatile.Read(ref tapFrames[step]);
        // Output is sized from the published frame count; if End has nulled the buffers, the copy
        // is limited to the empty array and the rest stays zero.
        var dOut = new float[dn * channels];
        var tOut = new float[tn * channels];
        Array.Copy(d, dOut, Math.Min(dOut.Length, d.Length));
        Array.Copy(t, tOut, Math.Min(tOut.Length, t.Length));
        return (dOut, dn, tOut, tn);
    }

    public static int CurrentTapFrames(int step) =>
        step is >= 0 and < StepCount ? Volatile.Read(ref tapFrames[step]) : 0;

    public static void FeedTap(float[] samples, int frames, int ch)
    {
        // Counts every tap call, even while no step is capturing.
        Interlocked.Increment(ref fedBlocks);
        int step = currentStep;
        if (step < 0 || step >= StepCount || tap[step] is not { } buf) return;
        Write(buf, ref tapFrames[step], samples, frames, ch);
    }

    public static void FeedDry(float[] samples, int frames, int ch)
    {
        int step = currentStep;
        if (step < 0 || step >= StepCount || dry[step] is not { } buf) return;
        Write(buf, ref dryFrames[step], samples, frames, ch);
    }

    private static void Write(float[] buf, ref int written, float[] src, int frames, int ch)
    {
        int oc = channels;
        int pos = written;
        int cap = buf.Length / oc;
        // Frames beyond capacity are dropped; with cap 100, pos 90 and 32 frames, only 10 are
        // kept.
        int n = Math.Min(frames, cap - pos);
        if (n <= 0) return;
        if (ch == oc) Array.Copy(src, 0, buf, pos * oc, n * oc);
        else for (int i = 0; i < n; i++)
                for (int c = 0; c < oc; c++)
                    buf[(pos + i) * oc + c] = src[i * ch + Math.Min(c, ch - 1)];
        // The count is published only after the samples are copied, so readers never see uncopied
        // frames.
        Volatile.Write(ref written, pos + n);
    }
}
