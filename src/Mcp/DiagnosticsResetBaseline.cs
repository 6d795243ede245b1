/*
 * Keeps process-wide, lock-guarded state that turns ever-growing counters, keyed by code, into
 * values relative to the last Reset. It also records when each counter last rose. Reset only
 * increments a generation number. Each Delta call also records increases, which QuietForMs reads,
 * so a code that is never passed to Delta stays null. Elapsed times use ClockOverride when it is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa.Mcp;

public static class DiagnosticsResetBaseline
{
    static readonly object gate = new();
    static readonly Dictionary<string, long> baseline = new(StringComparer.Ordinal);
    static readonly Dictionary<string, int> stampedGeneration = new(StringComparer.Ordinal);
    static readonly Dictionary<string, long> lastSeen = new(StringComparer.Ordinal);
    static readonly Dictionary<string, long> lastIncreaseAtUnixMs = new(StringComparer.Ordinal);
    static int generation;
    static DateTime? resetAt;
    static long resetAtUnixMs;

    /// <summary>
    /// 経過時間の計算に使う時計の差し替え口 (テストからの差し替え用)。
    /// </summary>
    public static Func<long>? ClockOverride;

    static long NowUnixMs() => ClockOverride?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static bool HasBaseline { get { lock (gate) return generation > 0; } }

    public static DateTime? ResetAt { get { lock (gate) return resetAt; } }
    public static long ResetAtUnixMs { get { lock (gate) return resetAtUnixMs; } }

    public static void Reset()
    {
        lock (gate)
        {
            // Baselines are not cleared here. Each code re-stamps its own baseline lazily on its
            // first Delta call after a reset, and that call returns 0.
            generation++;
            resetAt = DateTime.Now;
            resetAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    public static long Delta(string code, long value)
    {
        lock (gate)
        {
            ObserveLocked(code, value);
            // Before any Reset, Delta returns the raw value.
            if (generation == 0) return value;
            if (!stampedGeneration.TryGetValue(code, out var g) || g != generation)
            {
                baseline[code] = value;
                stampedGeneration[code] = generation;
                return 0;
            }
            var b = baseline[code];
            // A value below the baseline is treated as a counter restart, so the whole value
            // counts. For example, with a baseline of 50, a value of 7 returns 7, and a later 9
            // returns 9.
            if (value < b)
            {
                baseline[code] = 0;
                return value;
            }
            return value - b;
        }
    }

    /// <summary>
    /// 無音区間 ("quiet for"): 値が最後に増加した時点からの経過ミリ秒。
    /// 増加を一度も観測していなければ null。
    /// </summary>
    public static long? QuietForMs(string code)
    {
        lock (gate) return QuietForMsLocked(code, NowUnixMs());
    }

    /// <summary>2 系列のうち、どちらかの事象が最後に起きてからの経過</summary>
    public static long? QuietForMs(string code1, string code2)
    {
        lock (gate)
        {
            var now = NowUnixMs();
            var a = QuietForMsLocked(code1, now);
            var b = QuietForMsLocked(code2, now);
            // Returns the smaller of the two elapsed times, or null only when neither code has
            // ever increased.
            return a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
        }
    }

    static long? QuietForMsLocked(string code, long now)
    {
        if (!lastIncreaseAtUnixMs.TryGetValue(code, out var at)) return null;
        return Math.Max(0, now - at);
    }

    static void ObserveLocked(string code, long value)
    {
        // 通常は単調増加だが、カウンタが 0 より大きい値へ戻った場合も事象が起きたものとして数える。
        if (lastSeen.TryGetValue(code, out var prev) ? value > prev || (value < prev && value > 0) : value > 0)
            lastIncreaseAtUnixMs[code] = NowUnixMs();
        lastSeen[code] = value;
    }
}
