/*
 * Keeps telemetry records in a fixed-size ring guarded by one lock. Add writes at head, stamps a
 * sequence number and, when the ring is full, overwrites the oldest record and counts it as
 * dropped. TryPatchText0 finds a record still held by that number and changes its S0, DrainTo
 * copies the held records oldest first and empties the ring, and TakeDropped reads and resets the
 * drop count.
 */
using System.Collections.Generic;

namespace PribeZa;

/// <summary>1 件の記録。</summary>
struct TelemetryEntry
{
    public TelemetryEvent Event;
    public long T;          // 開始からの相対ミリ秒
    /// <summary>
    /// TelemetryBuffer.Add overwrites this with its own counter, so any value the caller set is
    /// lost.
    /// </summary>
    public int Seq;
    public string S0, S1, S2, S3, S4, S5, S6;
    public double N0, N1, N2, N3, N4, N5, N6, N7, N8, N9, N10, N11, N12, N13, N14, N15;

    /// <summary>
    /// Index 0 to 6 maps to S0 to S6, and any other index gives null.
    /// </summary>
    public readonly string Text(int i) => i switch
    {
        0 => S0, 1 => S1, 2 => S2, 3 => S3, 4 => S4, 5 => S5, 6 => S6,
        _ => null,
    };

    /// <summary>
    /// Index 0 to 15 maps to N0 to N15, and any other index gives NaN instead of throwing.
    /// </summary>
    public readonly double Number(int i) => i switch
    {
        0 => N0, 1 => N1, 2 => N2, 3 => N3, 4 => N4, 5 => N5, 6 => N6, 7 => N7,
        8 => N8, 9 => N9, 10 => N10, 11 => N11, 12 => N12, 13 => N13, 14 => N14, 15 => N15,
        _ => double.NaN,
    };
}

/// <summary>
/// 記録のリングバッファ。満杯なら最も古い記録を上書きし、捨てた件数を数える。
/// </summary>
sealed class TelemetryBuffer
{
    readonly TelemetryEntry[] ring;
    int head;
    int count;
    int nextSeq;
    long dropped;
    readonly object gate = new();

    public TelemetryBuffer(int capacity) => ring = new TelemetryEntry[capacity];

    public int Capacity => ring.Length;

    public int Count
    {
        get { lock (gate) return count; }
    }

    /// <summary>記録を追加し、振った通し番号を返す。</summary>
    public int Add(in TelemetryEntry entry)
    {
        lock (gate)
        {
            // When the ring is full, the slot at head holds the oldest record. With capacity 4,
            // head 1 and count 4, the oldest index is (1 - 4 + 0 + 4) % 4 = 1, which is head, so
            // that record is overwritten, counted as dropped, and count stays at capacity.
            if (count == ring.Length)
            {
                count--;
                dropped++;
            }
            ref var slot = ref ring[head];
            slot = entry;
            slot.Seq = nextSeq++;
            head = (head + 1) % ring.Length;
            count++;
            return slot.Seq;
        }
    }

    /// <summary>まだバッファにある記録の S0 を書き換える。見つからなければ false。</summary>
    public bool TryPatchText0(int seq, string value)
    {
        lock (gate)
        {
            for (int i = 0; i < count; i++)
            {
                // Walks from oldest to newest. Adding ring.Length keeps the value non-negative
                // before the modulo.
                int idx = (head - count + i + ring.Length) % ring.Length;
                if (ring[idx].Seq == seq)
                {
                    ring[idx].S0 = value;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>古い順にすべて取り出して空にする。</summary>
    public void DrainTo(List<TelemetryEntry> into)
    {
        lock (gate)
        {
            for (int i = 0; i < count; i++)
                into.Add(ring[(head - count + i + ring.Length) % ring.Length]);
            // Only count is reset, so head and nextSeq keep their values.
            count = 0;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            count = 0;
            dropped = 0;
        }
    }

    public long TakeDropped()
    {
        lock (gate)
        {
            long n = dropped;
            dropped = 0;
            return n;
        }
    }

    public void AddDropped(long n)
    {
        if (n <= 0) return;
        lock (gate)
        {
            dropped += n;
        }
    }
}
