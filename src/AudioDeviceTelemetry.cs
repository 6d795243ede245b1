/*
 * Holds one snapshot of audio device settings and a gate that accepts a snapshot only when it is
 * worth sending and differs from the last accepted one. Number maps numbered slots to values, and
 * zero or negative ints become NaN.
 */
namespace PribeZa;

internal readonly record struct AudioDeviceTelemetry(
    string Kind,
    int Block,
    int Rate,
    int InLat,
    int OutLat,
    int PrefBuf,
    int MinBuf,
    int MaxBuf,
    int CoreBlock,
    bool Convert)
{
    /// <summary>測れなかった値（0 = 範囲外/未取得）は欠測扱い</summary>
    public static double OrMissing(int v) => v > 0 ? v : double.NaN;

    /// <summary>スロットの値。ラベルをずらさないよう、空いているスロットで送る</summary>
    public double Number(int slot) => slot switch
    {
        0 => OrMissing(Block),
        1 => OrMissing(Rate),
        2 => OrMissing(InLat),
        3 => OrMissing(OutLat),
        4 => OrMissing(PrefBuf),
        5 => OrMissing(MinBuf),
        6 => OrMissing(MaxBuf),
        7 => OrMissing(CoreBlock),
        8 => Convert ? 1 : 0,
        _ => double.NaN,
    };

    /// <summary>
    /// Only ASIO or WASAPI snapshots with a positive block size are sent.
    /// </summary>
    public bool ShouldSend =>
        (Kind == "ASIO" || Kind == "WASAPI") &&
        Block > 0;
}

internal sealed class AudioDeviceTelemetryGate
{
    private readonly object gate = new();
    private AudioDeviceTelemetry? last;

    public bool TryAccept(in AudioDeviceTelemetry d)
    {
        if (!d.ShouldSend) return false;
        lock (gate)
        {
            // Record equality compares all ten fields, so a change in any one field lets the
            // snapshot through again.
            if (last is { } p && p == d) return false;
            last = d;
            return true;
        }
    }
}
