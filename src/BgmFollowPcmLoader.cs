/*
 * Loads one song into a native PCM buffer and keeps that buffer only if the whole load succeeds.
 * Load checks the PCM kind, the channel count and the rate, opens a decoder, and rejects lengths
 * above maxSeconds or above the native 2^28-frame limit. It then asks the target to Create a
 * buffer, reads float chunks, folds them into shorts with BgmFollowChannelMap, Writes them at a
 * running frame offset and Commits. Every failure comes back as a result rather than an exception,
 * and the finally block releases any half-built id and disposes the decoder. Describe rewrites
 * exception text so that directories are hidden.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// R/C ロード／デコード（docs §13.5–§13.7）。
/// 曲ソースをデコードし、チャンク単位でネイティブの PCM バッファへ書き込む。
/// </summary>
internal static class BgmFollowPcmLoader
{
    /// <summary>読込み／書込み境界の 1 回の転送単位（float サンプル数）（docs §13.7）。</summary>
    public const int ChunkFloats = 16384;

    /// <summary>再生長さ＋この秒数を超えてデコードしたら打ち切る（§13.6 のバッファ長さ上限と整合）。</summary>
    public const double LengthMarginSeconds = 2.0;

    /// <summary>絶対パスから BGM 追従用の PCM を読み込む。</summary>
    public static BgmFollowPcmLoadResult Load(IBgmFollowPcmTarget target, Func<string, int, BgmFollowDecoder> open,
        string path, int sampleRate, int songChannels, BgmFollowPcmKind kind, double maxSeconds,
        CancellationToken ct, Action<long>? progress = null) =>
        Load(target, (src, rate) => open(src.Path, rate), SongSourceRef.FromFile(path, null), sampleRate, songChannels,
            kind, maxSeconds, ct, progress);

    /// <summary>
    /// 曲ソース（実ファイル／音源管理の版）から BGM 追従用の PCM を読み込む。
    /// 再生側と同じソースを渡すので、作成済みの曲は再生される音源と同じ音から作られる（ソース同一性キー規則）。
    /// </summary>
    public static BgmFollowPcmLoadResult Load(IBgmFollowPcmTarget target, Func<SongSourceRef, int, BgmFollowDecoder> open, SongSourceRef source,
        int sampleRate, int songChannels, BgmFollowPcmKind kind, double maxSeconds,
        CancellationToken ct, Action<long>? progress = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        uint id = 0;
        long written = 0;
        // Stereo gives 2 PCM channels; Mono and None give 1, but None is rejected a few lines
        // below.
        var pcmChannels = kind == BgmFollowPcmKind.Stereo ? 2 : 1;

        // Captures written and sw, so each failure reports the frames written up to that point and
        // the time spent until then.
        BgmFollowPcmLoadResult Fail(BgmFollowPcmError e, string? detail) =>
            new(e, 0, written, pcmChannels, detail, sw.Elapsed.TotalMilliseconds);

        BgmFollowDecoder? decoder = null;
        try
        {
            var folded = kind == BgmFollowPcmKind.Mono ? 1 : 2;
            // Mono requires a 1-channel song, Stereo requires a 2-channel song, and None always
            // fails, because folded is 2 for it while the kind check fails first.
            if (kind == BgmFollowPcmKind.None || songChannels != folded)
                return Fail(BgmFollowPcmError.FormatMismatch, $"kind {kind} / song {songChannels}ch");
            if (sampleRate <= 0) return Fail(BgmFollowPcmError.FormatMismatch, $"rate {sampleRate}");
            ct.ThrowIfCancellationRequested();

            ISampleProvider provider;
            double totalSeconds;
            int fileChannels;
            try
            {
                // A cancellation thrown while opening is rethrown here, so the outer catch turns
                // it into Cancelled rather than OpenFailed.
                decoder = open(source, sampleRate);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Fail(BgmFollowPcmError.OpenFailed, Describe(ex, source));
            }
            provider = decoder.Provider;
            totalSeconds = decoder.TotalSeconds;
            // Written as a negation so that a NaN length is also reported as Empty.
            if (!(totalSeconds > 0)) return Fail(BgmFollowPcmError.Empty, $"length {totalSeconds:F1}s");
            if (totalSeconds > maxSeconds)
                return Fail(BgmFollowPcmError.TooLong, $"length {totalSeconds:F1}s > {maxSeconds:F0}s");
            // 読み込み前にネイティブのフレーム上限（2^28）内へ収まるか見る。
            if (totalSeconds * sampleRate > 268435456.0)
                return Fail(BgmFollowPcmError.TooLong,
                    $"length {totalSeconds:F1}s at {sampleRate} Hz > native limit");
            if (provider.WaveFormat.SampleRate != sampleRate)
                return Fail(BgmFollowPcmError.FormatMismatch, $"rate {provider.WaveFormat.SampleRate} != {sampleRate}");
            fileChannels = provider.WaveFormat.Channels;
            if (fileChannels != songChannels)
                return Fail(BgmFollowPcmError.FormatMismatch, $"file {fileChannels}ch / R {songChannels}ch");

            // Example: maxSeconds 600 at 48000 Hz gives ceil(602 × 48000) = 28,896,000 frames,
            // which is below the 268,435,456 cap.
            var frameLimit = (long)Math.Ceiling((maxSeconds + LengthMarginSeconds) * sampleRate);
            frameLimit = Math.Min(frameLimit, 268435456L);
            // Example: a 180.5 s song at 48000 Hz gives 8,664,000 + 48,000 = 8,712,000 frames,
            // that is, one extra second of slack, never more than frameLimit.
            var capacity = Math.Min(frameLimit, (long)Math.Ceiling(totalSeconds * sampleRate) + sampleRate);

            var create = target.Create(pcmChannels, sampleRate, capacity, out id);
            // id is cleared so that finally does not Release a Sound that Create did not make.
            if (create != 0) { id = 0; return Fail(BgmFollowPcmErrors.FromNative(create), $"create rc={create}"); }

            // Rounds the buffer down to whole frames; fileChannels equals songChannels, which is 1
            // or 2 here, so the buffer stays 16384.
            var floats = new float[ChunkFloats / fileChannels * fileChannels];
            // Large enough because frames × pcmChannels never exceeds ChunkFloats for the 1→1 and
            // 2→2 channel cases allowed here.
            var folds = new short[ChunkFloats];
            var carried = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Reads in after any carried samples, so the buffer's first carried entries are
                // left over from the previous pass.
                var read = provider.Read(floats, carried, floats.Length - carried);
                if (read <= 0) break;
                var total = carried + read;
                // Example: stereo with carried 0 and read 16383 gives total 16383, frames 8191,
                // and 1 sample is carried.
                var frames = total / fileChannels;            // チャンネルの途中で切らない（docs §13.7）
                if (frames > 0)
                {
                    // Checked before writing, so a decoder that runs past its stated length stops
                    // at frameLimit instead of overrunning the buffer.
                    if (written + frames > frameLimit)
                        return Fail(BgmFollowPcmError.TooLong, $"decoded more than {maxSeconds + LengthMarginSeconds:F0}s");
                    BgmFollowChannelMap.Fold(floats, 0, frames, fileChannels, kind, folds);
                    // The offset is in frames, and the span holds exactly frames × pcmChannels
                    // folded samples.
                    var w = target.Write(id, written, folds.AsSpan(0, frames * pcmChannels), frames);
                    if (w != 0) return Fail(BgmFollowPcmErrors.FromNative(w), $"write rc={w} at {written}");
                    written += frames;
                    progress?.Invoke(written);
                }
                // 端数のサンプルは次のチャンクへ持ち越す（docs §13.7）
                carried = total - frames * fileChannels;
                // Moves the partial frame to the front so the next Read completes it.
                if (carried > 0) Array.Copy(floats, frames * fileChannels, floats, 0, carried);
            }
            // Empty here also releases the created buffer through finally.
            if (written == 0) return Fail(BgmFollowPcmError.Empty, "no frames decoded");

            var commit = target.Commit(id, written);
            if (commit != 0) return Fail(BgmFollowPcmErrors.FromNative(commit), $"commit rc={commit}");

            var ok = new BgmFollowPcmLoadResult(BgmFollowPcmError.None, id, written, pcmChannels, null,
                sw.Elapsed.TotalMilliseconds);
            // Clears id so that finally does not release it; the caller now owns the Sound.
            id = 0; // 成功時は呼出し側へ渡す
            return ok;
        }
        catch (OperationCanceledException) { return Fail(BgmFollowPcmError.Cancelled, null); }
        catch (Exception ex) { return Fail(BgmFollowPcmError.DecodeFailed, Describe(ex, source)); }
        finally
        {
            // 作りかけの Sound は Release する（docs §13.7）
            if (id != 0) target.Release(id);
            // Runs on every exit, success included.
            decoder?.Dispose();
        }
    }

    /// <summary>
    /// 例外メッセージ中のパスを表示名に、ディレクトリ部分を「…」に置き換えて出力する（docs §6.4 / §19.3）。
    /// </summary>
    internal static string Describe(Exception ex, SongSourceRef source)
    {
        var message = ex.Message;
        try
        {
            var path = source.Path;
            // GetDirectoryName can throw ArgumentException on invalid path text, which the catch
            // below absorbs.
            var dir = System.IO.Path.GetDirectoryName(path);
            // The full path is replaced before the directory, since replacing the directory first
            // would break the full-path match.
            if (!string.IsNullOrEmpty(path))
                message = message.Replace(path, source.DisplayName, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(dir))
                message = message.Replace(dir, "…", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { /* パスを含まない例外 */ }
        // The exception type name is kept as a prefix, so errors stay distinguishable after the
        // path is rewritten.
        return ex.GetType().Name + ": " + message;
    }
}

/// <summary>R/C PCM キャッシュのキー。表示名ではなく SoundIdHex で保持する（docs §13.5）。</summary>
internal readonly record struct BgmFollowPcmKey(string SoundIdHex, int SampleRate, BgmFollowPcmKind Kind);

/// <summary>生存監査用のスナップショット（StatusText / 最終報告 / compact telemetry）。</summary>
internal readonly record struct BgmFollowPcmInfo(
    BgmFollowPcmKey Key,
    string FileName,
    BgmFollowPcmState State,
    BgmFollowPcmError Error,
    string? Detail,
    uint Id,
    int Channels,
    long Frames,
    long ProgressFrames,
    int Holders,
    double ElapsedMs,
    bool Current);

/// <summary>
/// 使用中の契約（docs §13.5）。
/// </summary>
internal sealed class BgmFollowPcmLease
{
    internal readonly BgmFollowPcmStore.Entry Entry;
    internal bool Released;

    internal BgmFollowPcmLease(BgmFollowPcmStore.Entry entry) => Entry = entry;

    /// <summary>
    /// Forwards the key of the store entry this lease wraps.
    /// </summary>
    public BgmFollowPcmKey Key => Entry.Key;
}
