/*
 * Turns loader and native failures into short text names, into the reason a run reports as unable,
 * and, through FromNative, turns non-zero native return codes into this error enum. The result
 * struct carries one load outcome: the error, the Sound id, the frame count, the PCM channel
 * count, an optional detail text and the elapsed milliseconds.
 */
using NAudio.Wave;
namespace PribeZa;
/// <summary>R/C 正規化ファイルのネイティブエラー（docs §13.5）。</summary>
internal static class BgmFollowPcmErrors
{
    /// <summary>
    /// Each member listed here gets its own lowercase text; NativeError and any member not listed
    /// fall through to "native-error".
    /// </summary>
    public static string Name(BgmFollowPcmError e) => e switch
    {
        BgmFollowPcmError.None => "ok",
        BgmFollowPcmError.Cancelled => "cancelled",
        BgmFollowPcmError.OpenFailed => "open-failed",
        BgmFollowPcmError.Empty => "empty",
        BgmFollowPcmError.TooLong => "too-long",
        BgmFollowPcmError.FormatMismatch => "format-mismatch",
        BgmFollowPcmError.DecodeFailed => "decode-failed",
        BgmFollowPcmError.NoSlot => "no-slot",
        BgmFollowPcmError.OutOfMemory => "out-of-memory",
        BgmFollowPcmError.CoreClosed => "core-closed",
        _ => "native-error",
    };

    /// <summary>PCM 準備失敗時に run の unable 理由へ渡す分類（docs §17.1）。R/S/S-C 中立。</summary>
    public static BgmFollowReason UnableReason(BgmFollowPcmError e) => e switch
    {
        BgmFollowPcmError.None or BgmFollowPcmError.Cancelled => BgmFollowReason.None,
        BgmFollowPcmError.NoSlot or BgmFollowPcmError.OutOfMemory => BgmFollowReason.OutOfMemory,
        BgmFollowPcmError.FormatMismatch => BgmFollowReason.FormatMismatch,
        _ => BgmFollowReason.PrepareFailed,
    };

    /// <summary>
    /// Create / Write / Commit が返した非 0 の native rc を C# 側エラーへ正規化する（docs §25.3）。
    /// </summary>
    public static BgmFollowPcmError FromNative(int rc) => rc switch
    {
        -10 => BgmFollowPcmError.NoSlot,
        -14 => BgmFollowPcmError.OutOfMemory,
        -3 or -1 => BgmFollowPcmError.CoreClosed,
        _ => BgmFollowPcmError.NativeError,
    };
}

/// <summary>
/// 正規化済み R/C の読込み結果。<see cref="Id"/> が 0 のときロードされた Sound は無い。
/// error ごとの回復方針は docs §13.6 / §25。
/// </summary>
internal readonly struct BgmFollowPcmLoadResult
{
    /// <summary>
    /// On failure the loader passes id 0 and the frames written so far, so Frames then means
    /// progress reached, not the length of the song.
    /// </summary>
    public BgmFollowPcmLoadResult(BgmFollowPcmError error, uint id, long frames, int channels, string? detail,
        double elapsedMs)
    {
        Error = error;
        Id = id;
        Frames = frames;
        Channels = channels;
        Detail = detail;
        ElapsedMs = elapsedMs;
    }

    public BgmFollowPcmError Error { get; }
    public uint Id { get; }
    public long Frames { get; }
    public int Channels { get; }
    public string? Detail { get; }
    public double ElapsedMs { get; }

    /// <summary>
    /// Only Error is checked; the loader puts a non-zero Id into a result only on its success path.
    /// </summary>
    public bool Ok => Error == BgmFollowPcmError.None;
}
