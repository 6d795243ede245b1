/*
 * Tracks which generation of a BGM segment chain is current and the settings it was built with,
 * and reads worker output across a loop wrap. Begin and Wrap update private fields, then Publish
 * copies them to a mirrored set under a sequence counter, so Read on another thread gets a
 * matching set. BgmBuildInputs rates how exactly the input position matches. BgmWorkerRead fills a
 * buffer, wraps once at the end and splits band analysis at the wrap point.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// BGM 再生パイプラインの構築入力の判定（純粋関数）。
/// 位置がサンプル単位で一致する入力だけを「一致」として扱う。
/// </summary>
internal static class BgmBuildInputs
{
    /// <summary>位置が一致しない（または読み手がない）入力。</summary>
    public const byte Inexact = 0;

    /// <summary>位置がサンプル単位で一致する入力。</summary>
    public const byte Exact = 1;

    /// <summary>読み始めたばかりで、リサンプルを通る入力。</summary>
    public const byte FreshResampled = 2;

    /// <summary>
    /// The checks run in order, so decoded PCM wins over everything. For example, decodedPcm=false,
    /// hasReader=true, readerFresh=false, resampled=false and positionExact=true gives Exact, while
    /// the same inputs with resampled=true give Inexact.
    /// </summary>
    public static byte Of(bool decodedPcm, bool hasReader, bool readerFresh, bool resampled, bool positionExact)
    {
        if (decodedPcm) return Exact;
        if (!hasReader) return Inexact;
        if (readerFresh) return resampled ? FreshResampled : Exact;
        return !resampled && positionExact ? Exact : Inexact;
    }

    /// <summary>ループの巻き戻し後も一致が続くのは、構築時も巻き戻し時も一致していた場合だけ。</summary>
    public static byte AfterWrap(byte chainInput, byte inputAtWrap)
        => chainInput == Exact && inputAtWrap == Exact ? Exact : Inexact;
}

/// <summary>
/// セグメント構築の世代（rev）と構築パラメーター。
/// 読み手はシーケンスロックで、一貫した組を読み出す。
/// </summary>
internal sealed class BgmSegmentBuildState
{
    uint rev;
    /// <summary>
    /// NaN never compares equal, so the first Begin always sees changed settings and starts a new
    /// generation even without forceNewBuild.
    /// </summary>
    double revSpeed = double.NaN;
    int revKey;
    long chainStart;
    int lap;
    byte input;
    long segStart;

    int seq;
    uint pRev;
    double pSpeed;
    int pKey;
    long pChainStart;
    int pLap;
    byte pInput;
    long pSegStart;

    public uint Rev => rev;

    /// <summary>
    /// 構築を始める。WSOLA か、速度・キーが変わったか、強制のときは世代を進めてチェーンを作り直す。
    /// </summary>
    public uint Begin(long segStart, bool wsola, double speed, int key, bool forceNewBuild, byte input)
    {
        bool paramsChanged = forceNewBuild || speed != revSpeed || key != revKey;
        if (wsola || paramsChanged)
        {
            rev++;
            revSpeed = speed;
            revKey = key;
            chainStart = Math.Max(0, segStart);
            lap = 0;
            this.input = input;
        }
        this.segStart = Math.Max(0, segStart);
        Publish();
        return rev;
    }

    /// <summary>ループの巻き戻し。WSOLA のときは世代と周回を進める。</summary>
    public uint Wrap(bool wsola, byte inputAtWrap)
    {
        segStart = 0;
        if (wsola)
        {
            rev++;
            lap++;
            // Exactness survives a wrap only if both the chain and the wrap point were Exact. Once
            // the input is Inexact it stays Inexact until a Begin starts a new generation.
            input = BgmBuildInputs.AfterWrap(input, inputAtWrap);
        }
        Publish();
        return rev;
    }

    void Publish()
    {
        // seq goes odd before the copy and even after it. Both increments read seq without an
        // atomic step, so Begin and Wrap must not run at the same time on different threads.
        Volatile.Write(ref seq, seq + 1);
        Interlocked.MemoryBarrier();
        pRev = rev;
        pSpeed = revSpeed;
        pKey = revKey;
        pChainStart = chainStart;
        pLap = lap;
        pInput = input;
        pSegStart = segStart;
        Interlocked.MemoryBarrier();
        Volatile.Write(ref seq, seq + 1);
    }

    public void Read(out uint rev, out double speed, out int key, out long chainStart, out int lap, out byte input, out long segStart)
    {
        while (true)
        {
            int start = Volatile.Read(ref seq);
            if ((start & 1) == 0)
            {
                rev = pRev;
                speed = pSpeed;
                key = pKey;
                chainStart = pChainStart;
                lap = pLap;
                input = pInput;
                segStart = pSegStart;
                Interlocked.MemoryBarrier();
                // If seq changed during the copy, a Publish overlapped it and the values may mix
                // two states, so the read is retried.
                if (Volatile.Read(ref seq) == start) return;
            }
            Thread.SpinWait(4);
        }
    }
}

/// <summary>BGM ワーカーの読み出し。終端に達したらループの巻き戻しを試みて続きを埋める。</summary>
internal static class BgmWorkerRead
{
    public static int Read<TWrap>(
        BgmSpeedPitchProcessor proc, ISampleProvider source, float[] buffer, int requestFloats,
        ref TWrap wrap, out int wrapAtFloat, out bool ended)
        where TWrap : struct, IBgmWorkerWrap
    {
        int read = Fill(proc, source, buffer, 0, requestFloats, out ended);
        wrapAtFloat = -1;
        // At most one wrap happens per call. For example, with requestFloats 1024, the first fill
        // stops at 700, the wrap succeeds, wrapAtFloat becomes 700 and the second Fill writes from
        // index 700. If the source ends again, the short count is returned with ended true.
        if (ended && wrap.TryWrap())
        {
            wrapAtFloat = read;
            read = Fill(proc, source, buffer, read, requestFloats, out ended);
        }
        return read;
    }

    static int Fill(BgmSpeedPitchProcessor proc, ISampleProvider source, float[] buffer, int read, int requestFloats, out bool ended)
    {
        ended = false;
        while (read < requestFloats)
        {
            int got = proc.Read(source, buffer, read, requestFloats - read);
            if (got == 0)
            {
                ended = true;
                break;
            }
            read += got;
        }
        return read;
    }

    /// <summary>帯域解析。巻き戻し位置があればそこでフィルターを初期化して前後を別々に解析する。</summary>
    public static void ComputeBands(VocalCancelFilter filter, float[] buffer, int frames, int channels, int sampleRate, int wrapFrame, float[] bands)
    {
        if (wrapFrame < 0)
        {
            filter.ComputeBands(buffer, 0, frames, channels, sampleRate, bands, 0);
            return;
        }
        filter.ComputeBands(buffer, 0, wrapFrame, channels, sampleRate, bands, 0);
        // Resetting at the wrap keeps filter state from the end of the track out of the restarted
        // audio. The second call passes wrapFrame both as the buffer start and as the last
        // argument.
        filter.Reset();
        filter.ComputeBands(buffer, wrapFrame, frames - wrapFrame, channels, sampleRate, bands, wrapFrame);
    }
}
