/*
 * Passes every Read through to the inner provider and counts output dropouts from the spacing of
 * the calls alone. Each Read stamps the current Stopwatch time and hands the requested frame count
 * to Observe. Observe compares the gap since the previous call with twice the block period plus
 * BurstToleranceUs. The first observation only seeds lastTicks. An instance built from a sample
 * rate has no inner provider: its Read returns 0 and its WaveFormat throws.
 */
using System;
using System.Diagnostics;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// 配信用 ASIO 出力の「途切れ計数」。<c>inner</c> へそのまま委譲しつつ、
/// Read の要求間隔から出力途切れを数える。
/// 判定は間隔だけで行い、inner が返した実フレーム数は使わない。
/// 再生スレッドから呼ばれるため、Read 内の処理は整数の比較と代入だけ (ログ・I/O なし)。
/// 表示側スレッドからの読みは単調増加カウンタの整数読み取りなので、ロックは置かない。
/// </summary>
public sealed class AsioDropoutCounter : IWaveProvider
{
    /// <summary>途切れ判定の許容量 (µs)。スレッドスケジューリングや GC による要求の遅れを吸収する分。</summary>
    public const long BurstToleranceUs = 1000;

    private readonly IWaveProvider? inner;
    private readonly int bytesPerFrame;
    private readonly int sampleRate;
    private long lastTicks;

    /// <summary>再生スレッドから更新する累計カウンタ。Blocks は要求の回数。</summary>
    public long Blocks;
    public long DropoutEvents;
    /// <summary>途切れで遅れた分の累計 (フレーム)。</summary>
    public long DropoutFrames;
    public long MaxGapUs;
    /// <summary>直近要求のフレーム数。</summary>
    public int LastBlockFrames;

    public AsioDropoutCounter(IWaveProvider inner)
    {
        this.inner = inner;
        var wf = inner.WaveFormat;
        // Example: 32-bit float stereo gives 32 / 8 * 2 = 8 bytes per frame. The floor of 1 keeps
        // the division in Read from dividing by zero.
        bytesPerFrame = Math.Max(1, wf.BitsPerSample / 8 * wf.Channels);
        sampleRate = Math.Max(1, wf.SampleRate);
    }

    /// <summary>テスト用: サンプルレートだけを与え、<see cref="Observe"/> を直接呼ぶ。</summary>
    public AsioDropoutCounter(int sampleRate)
    {
        bytesPerFrame = 1;
        this.sampleRate = Math.Max(1, sampleRate);
    }

    public WaveFormat WaveFormat => inner?.WaveFormat
        ?? throw new InvalidOperationException("試験用のインスタンスです");

    public int Read(byte[] buffer, int offset, int count)
    {
        // The frame count is derived from the requested byte count, before inner is asked for any
        // data.
        Observe(Stopwatch.GetTimestamp(), count / bytesPerFrame);
        return inner?.Read(buffer, offset, count) ?? 0;
    }

    /// <summary>1 要求を観測する (時刻は引数で与える)。</summary>
    public void Observe(long nowTicks, int frames)
    {
        long prev = lastTicks;
        lastTicks = nowTicks;
        Blocks++;
        if (frames > 0) LastBlockFrames = frames;
        // prev == 0 means there is no earlier request. Requests with no frames still update
        // lastTicks and Blocks but are left out of the gap statistics.
        if (prev == 0 || frames <= 0) return;
        // Stopwatch ticks are converted to microseconds using the timer's own frequency.
        long gapUs = (nowTicks - prev) * 1_000_000L / Stopwatch.Frequency;
        if (gapUs > MaxGapUs) MaxGapUs = gapUs;
        long periodUs = frames * 1_000_000L / sampleRate;
        if (IsDropout(gapUs, periodUs))
        {
            DropoutEvents++;
            // Example at 48000 Hz with 480-frame blocks: the period is 10000 µs. A gap of 25000 µs
            // exceeds 2 × 10000 + 1000 = 21000, so it counts as one event, and (25000 − 10000) ×
            // 48000 / 1000000 = 720 frames are added.
            DropoutFrames += Math.Max(0L, gapUs - periodUs) * sampleRate / 1_000_000L;
        }
    }

    /// <summary>途切れ判定 (純関数)。
    /// 要求間隔が 2 周期と許容量を超えたら途切れ。</summary>
    public static bool IsDropout(long gapUs, long periodUs)
        => gapUs > 2 * periodUs + BurstToleranceUs;
}
