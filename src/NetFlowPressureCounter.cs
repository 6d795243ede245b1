/*
 * Counts the runtime's GC.AddMemoryPressure notifications, event 200 on the GC keyword, through an
 * in-process event listener created by Start. Sync adds and at once removes pressure of a fresh
 * marker size, then polls until the listener has seen that marker. The listener snapshots the
 * running count when the marker arrives, so Sync gets the count of every non-marker notification
 * seen before its marker. The counters are static and are never reset, so Stop followed by Start
 * keeps counting from the old total.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Threading;

namespace PribeZa;

/// <summary>GC.AddMemoryPressure の通知（ランタイムのイベント 200）を数える。Sync は刻印の大きさの
/// 圧力を自分で加え、その通知が届くまで待ってから、それまでに数えた回数を返す。</summary>
internal static class NetFlowPressureCounter
{
    /// <summary>
    /// Running count of non-marker notifications, written only by the listener.
    /// </summary>
    private static long increases;
    private static long lastMarker, increasesAtMarker;
    private static long markerSequence;
    /// <summary>刻印の値帯の始まり。この帯に入る通知は自分が加えたものとみなし、数えない。</summary>
    private const long MarkerBase = 100_000;
    private static Listener? listener;
    public static void Start()
    {
        if (listener == null) listener = new Listener();
    }
    public static void Stop()
    {
        listener?.Dispose();
        listener = null;
    }
    public static long Sync()
    {
        // Each call gets a new marker size, e.g. 100,001 first and 100,002 next, so a late
        // notification from an earlier Sync cannot satisfy this wait.
        var marker = MarkerBase + Interlocked.Increment(ref markerSequence);
        // Removing the same amount right away leaves the net pressure unchanged; only the
        // notification matters.
        GC.AddMemoryPressure(marker);
        GC.RemoveMemoryPressure(marker);
        var timeout = Stopwatch.StartNew();
        // If no listener is running, lastMarker never moves and the call gives up after 10 seconds
        // with -1.
        while (Volatile.Read(ref lastMarker) < marker)
        {
            if (timeout.Elapsed > TimeSpan.FromSeconds(10)) return -1;
            Thread.Sleep(5);
        }
        return Volatile.Read(ref increasesAtMarker);
    }

    private sealed class Listener : EventListener
    {
        protected override void OnEventSourceCreated(EventSource source)
        {
            // GC キーワード（0x1）だけを受ける。
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
                EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);
        }
        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // 本文を見る前にイベント 200 かを確かめる。
            if (e.EventId != 200 || e.Payload is not { Count: > 0 }) return;
            var v = Convert.ToInt64(e.Payload[0]);
            // Values from 100,000 up to 1,100,000 that do not exceed the last issued marker are taken
            // as markers. A genuine increase of such a size is therefore not counted.
            if (v >= MarkerBase && v < MarkerBase + 1_000_000
                && v <= MarkerBase + Interlocked.Read(ref markerSequence))
            {
                // The snapshot is written before lastMarker, so a Sync that sees its marker also
                // sees the count taken for it.
                Volatile.Write(ref increasesAtMarker, Volatile.Read(ref increases));
                Volatile.Write(ref lastMarker, v);
                return;
            }
            Interlocked.Increment(ref increases);
        }
    }
}
