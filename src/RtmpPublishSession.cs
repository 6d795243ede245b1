/*
 * Keeps one publishing session's totals (time spent publishing, reconnects and dropped audio) from
 * repeated snapshots of a sender whose own counters go back to zero whenever it is rebuilt. Sample
 * adds only the growth since the previous snapshot. SinkRestarted banks the current run and resets
 * the baselines. After End, every later Sample is ignored, and the totals can be read at any time.
 */
using System;

namespace PribeZa;

/// <summary>一回の「送信を開始してから止めるまで」の記録。接続の上下や作り直しではリセットしない。</summary>
internal sealed class RtmpPublishSession
{
    public string Service { get; }
    public int AacBitrate { get; }
    public bool BlackVideo { get; }
    public bool Ended { get; private set; }

    private long completedPublishingMs;
    private long lastPublishingMs;
    private long reconnects;
    private long lastReconnects;
    private long dropFrames;
    private long lastDropFrames;
    private int sampleRate;

    /// <param name="baseReconnects">
    /// セッション開始時に送信器の累積カウンタから引く基準。2 回目のセッションはここに前回までの値を渡して取り除く。
    /// </param>
    /// <param name="baseDropFrames">ドロップフレームの同型。前セッションのカウンタを次へ持ち越さない。</param>
    public RtmpPublishSession(string service, int aacBitrate, bool blackVideo,
        long baseReconnects = 0, long baseDropFrames = 0)
    {
        Service = RtmpDestinationPolicy.NormalizeService(service);
        AacBitrate = aacBitrate;
        BlackVideo = blackVideo;
        lastReconnects = Math.Max(0, baseReconnects);
        lastDropFrames = Math.Max(0, baseDropFrames);
    }

    /// <summary>送信器の観測値を 1 回ぶん取り込む。止まっている間と止めた後は数えない。</summary>
    public void Sample(bool sinkRunning, long publishingMs, long reconnectCount, long queueDropFrames, int rate)
    {
        if (Ended || !sinkRunning) return;
        if (rate > 0) sampleRate = rate;
        publishingMs = Math.Max(0, publishingMs);
        // A publishing time below the last one means the sender restarted between samples, so the
        // old run is banked: 9000 then 2000 gives a total of 11000.
        if (publishingMs < lastPublishingMs) completedPublishingMs += lastPublishingMs; // 作り直しを挟んだ
        lastPublishingMs = publishingMs;
        reconnects += Delta(reconnectCount, ref lastReconnects);
        dropFrames += Delta(queueDropFrames, ref lastDropFrames);
    }

    /// <summary>送信器を止めて作り直したことを記録する。時間は積み足して単調に保つ。</summary>
    public void SinkRestarted()
    {
        completedPublishingMs += lastPublishingMs;
        lastPublishingMs = 0;
        lastReconnects = 0;
        lastDropFrames = 0;
    }

    private static long Delta(long value, ref long last)
    {
        value = Math.Max(0, value);
        // For example, last 5 then a new value of 2 counts 2 as new growth.
        var d = value >= last ? value - last : value; // 作り直しで 0 に戻ったら、その値を増分とする
        last = value;
        return d;
    }

    public long PublishingMs => completedPublishingMs + lastPublishingMs;
    public long Reconnects => reconnects;
    /// <summary>捨てた音声の長さ (ms)。捨てたフレーム数をサンプルレートで割って出す。</summary>
    public double DropMs => sampleRate > 0 ? dropFrames * 1000.0 / sampleRate : 0;

    public bool End()
    {
        if (Ended) return false;
        Ended = true;
        return true;
    }
}
