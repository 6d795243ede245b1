/*
 * A fixed-capacity circular queue guarded by one lock, in which producers never block and
 * consumers wait on the monitor. TryAdd rejects items when the queue is full or after
 * CompleteAdding. Take and TryTake keep draining queued items after completion and throw only once
 * the queue is empty.
 */
using System;
using System.Threading;

namespace PribeZa;

/// <summary>容量固定のブロッキングキュー。満杯のときの追加は捨てる。</summary>
internal sealed class BoundedSignalQueue<T>
{
    readonly T[] items;
    readonly object sync = new object();
    int head;
    int tail;
    int count;
    bool completed;

    public BoundedSignalQueue(int capacity)
    {
        items = new T[capacity];
    }

    public int Count
    {
        get
        {
            lock (sync) return count;
        }
    }

    /// <summary>ロックを取らない概数。</summary>
    public int ApproxCount => Volatile.Read(ref count);

    public bool TryAdd(T item)
    {
        lock (sync)
        {
            if (completed || count >= items.Length) return false;
            items[tail] = item;
            tail++;
            if (tail == items.Length) tail = 0;
            count++;
            // One Pulse per added item wakes at most one waiting taker.
            Monitor.Pulse(sync);
            return true;
        }
    }

    public T Take()
    {
        lock (sync)
        {
            while (count == 0)
            {
                if (completed) throw new InvalidOperationException();
                Monitor.Wait(sync);
            }
            return Dequeue();
        }
    }

    public bool TryTake(int timeoutMs, out T item)
    {
        lock (sync)
        {
            if (count == 0)
            {
                if (completed) throw new InvalidOperationException();
                // This waits only once, so if another taker gets the item first, the method
                // returns false before the full timeout.
                Monitor.Wait(sync, timeoutMs);
            }
            if (count == 0)
            {
                if (completed) throw new InvalidOperationException();
                item = default!;
                return false;
            }
            item = Dequeue();
            return true;
        }
    }

    public void CompleteAdding()
    {
        lock (sync)
        {
            completed = true;
            Monitor.PulseAll(sync);
        }
    }

    T Dequeue()
    {
        T item = items[head];
        // Clearing the slot stops the array from holding a reference to an item already taken.
        items[head] = default!;
        head++;
        if (head == items.Length) head = 0;
        count--;
        return item;
    }
}
