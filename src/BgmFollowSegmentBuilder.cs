/*
 * Builds one follow segment into a streaming PCM slot on the target. It opens the float source and
 * checks it against the expected channels and rate, and, for a WSOLA build, runs it through a
 * speed/key processor. It then drops the first skip frames, folds each chunk to the PCM kind and
 * writes, publishes and finally commits it. The slot id belongs to the builder until the commit
 * succeeds, so every failure or exception releases the slot in the finally block, and the source
 * is disposed there on every path. The processor is handed on only after a successful commit, and
 * ErrorName turns the resulting error into its log form.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PribeZa;

/// <summary>The outcome of one segment build: the PCM id and frames written, or why it failed.</summary>
internal readonly record struct BgmFollowSegmentBuildResult(
    BgmFollowSegmentError Error, uint Id, long Frames, string? Detail, double ElapsedMs)
{
    /// <summary>
    /// True only for Error None; a failed result carries id 0 but still reports the frames written
    /// before the failure.
    /// </summary>
    public bool Ok => Error == BgmFollowSegmentError.None;
}

/// <summary>
/// Builds one follow segment as streaming PCM: the song read from the segment's start (the
/// whole song for a plain build), through the speed/key processor when the build shifts them,
/// the first <c>skip</c> frames dropped, folded to the PCM kind and published as it grows.
/// </summary>
internal static class BgmFollowSegmentBuilder
{
    /// <summary>
    /// Frames read per loop pass; the float buffer holds this many frames of interleaved song
    /// channels and the short buffer this many folded frames.
    /// </summary>
    const int ChunkFrames = 4096;
    /// <summary>
    /// A capacity above this is refused as TooLong before any slot is created.
    /// </summary>
    const long NativeFrameLimit = 268435456L;

    /// <summary>
    /// Values not listed print as "error-" followed by their number, so an unexpected code still
    /// shows in logs.
    /// </summary>
    public static string ErrorName(BgmFollowSegmentError error) => error switch
    {
        BgmFollowSegmentError.None => "none",
        BgmFollowSegmentError.Cancelled => "cancelled",
        BgmFollowSegmentError.SourceFailed => "source-failed",
        BgmFollowSegmentError.FormatMismatch => "format-mismatch",
        BgmFollowSegmentError.TooLong => "too-long",
        BgmFollowSegmentError.Empty => "empty",
        BgmFollowSegmentError.NoSlot => "no-slot",
        BgmFollowSegmentError.OutOfMemory => "out-of-memory",
        BgmFollowSegmentError.CoreClosed => "core-closed",
        BgmFollowSegmentError.NativeError => "native-error",
        _ => "error-" + (int)error,
    };

    /// <summary>
    /// resumeRtState continues a processor from an earlier lap without reseeking the source or
    /// reconfiguring it; rtState is a processor to reuse but configured fresh; setPcmId learns the
    /// slot id as soon as it exists, and publish gets the running frame count after each chunk.
    /// </summary>
    public static BgmFollowSegmentBuildResult Build(IBgmFollowSegmentTarget target, Func<IBgmFollowFloatSource> open,
        in BgmFollowBuildSpec spec, BgmFollowPcmKind kind, int songChannels, int sampleRate, long skip, CancellationToken ct,
        Action<uint>? setPcmId = null, Action<long>? publish = null, BgmSpeedPitchProcessor? resumeRtState = null,
        Action<BgmSpeedPitchProcessor>? onHandover = null, BgmSpeedPitchProcessor? rtState = null)
    {
        var sw = Stopwatch.StartNew();
        uint id = 0;
        long written = 0;
        int pcmChannels = kind == BgmFollowPcmKind.Stereo ? 2 : 1;
        // Fail always reports id 0, while the local id stays set so the finally block still
        // releases the slot.
        BgmFollowSegmentBuildResult Fail(BgmFollowSegmentError e, string? detail) => new(e, 0, written, detail, sw.Elapsed.TotalMilliseconds);

        IBgmFollowFloatSource? source = null;
        try
        {
            // Checked before the source is opened, so a bad format opens nothing.
            if (kind == BgmFollowPcmKind.None || sampleRate <= 0 || songChannels <= 0)
                return Fail(BgmFollowSegmentError.FormatMismatch, $"kind {kind} / {songChannels}ch / {sampleRate} Hz");
            ct.ThrowIfCancellationRequested();
            // Cancellation from open passes on to the outer catch and becomes Cancelled; any other
            // exception is SourceFailed with its type name and message.
            try { source = open(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return Fail(BgmFollowSegmentError.SourceFailed, ex.GetType().Name + ": " + ex.Message); }
            if (source.WaveFormat.SampleRate != sampleRate || source.WaveFormat.Channels != songChannels)
                return Fail(BgmFollowSegmentError.FormatMismatch,
                    $"source {source.WaveFormat.Channels}ch {source.WaveFormat.SampleRate} Hz / want {songChannels}ch {sampleRate} Hz");

            // A plain build reads the whole song from frame 0; otherwise it starts at the segment
            // start.
            long start = spec.IsPlain ? 0 : spec.SegStart;
            if (start >= source.LengthFrames) return Fail(BgmFollowSegmentError.Empty, $"start {start} >= {source.LengthFrames}");
            // A continued processor keeps the source where open left it; only a fresh start seeks.
            if (resumeRtState == null) source.PositionFrames = start;

            // The processor: a continued one keeps its running state, otherwise a rented or new one
            // starts clean at the build's speed and key.
            BgmSpeedPitchProcessor? proc = null;
            if (spec.Wsola)
            {
                // Precedence: the continued processor, then the supplied one, then a new one; only
                // the first skips configuration.
                proc = resumeRtState ?? rtState ?? new BgmSpeedPitchProcessor();
                if (resumeRtState == null)
                {
                    proc.Configure(sampleRate, songChannels);
                    proc.SetParameters(spec.Speed, spec.Key);
                }
            }
            // Capacity is scaled by speed only when the processor actually runs at a positive
            // speed; otherwise it is 1.
            double speed = spec.Wsola && spec.Speed > 0 ? spec.Speed : 1.0;
            // Example: 480000 frames from start 0 at speed 2.0, 48000 Hz, skip 1000 gives
            // ceil(240000) + 48000 - 1000 = 287000 frames; the sampleRate term adds one second of
            // frames beyond the expected output.
            long capacity = (long)Math.Ceiling((source.LengthFrames - start) / speed) + sampleRate - Math.Max(0, skip);
            if (capacity > NativeFrameLimit) return Fail(BgmFollowSegmentError.TooLong, $"{capacity} frames");
            if (capacity <= 0) return Fail(BgmFollowSegmentError.Empty, "nothing after skip");

            int rc = target.CreateStreaming(pcmChannels, sampleRate, capacity, out id);
            // Resetting id to 0 keeps the finally block from releasing a slot that was never
            // created.
            if (rc != 0) { id = 0; return Fail(NativeError(rc), $"create rc={rc}"); }
            // Called before any frame is written, so the caller knows the id even if the build
            // later fails.
            setPcmId?.Invoke(id);

            var floats = new float[ChunkFrames * songChannels];
            var shorts = new short[ChunkFrames * pcmChannels];
            long toSkip = Math.Max(0, skip);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Read counts interleaved samples; dividing by the song channels gives whole
                // frames, and a read of less than one frame ends the loop.
                int read = proc != null ? proc.Read(source, floats, 0, floats.Length) : source.Read(floats, 0, floats.Length);
                int frames = read / songChannels;
                if (frames <= 0) break;
                int from = 0;
                if (toSkip > 0)
                {
                    // Example: with 5000 frames to skip and 4096-frame chunks, the first chunk is
                    // dropped whole (n is 0, so the loop continues) and the second drops 904,
                    // writing its remaining 3192.
                    int drop = (int)Math.Min(toSkip, frames);
                    toSkip -= drop;
                    from = drop;
                }
                int n = frames - from;
                if (n <= 0) continue;
                // Trims the last chunk so written never exceeds the slot capacity; once it is
                // full, the loop stops.
                if (written + n > capacity) n = (int)(capacity - written);
                if (n <= 0) break;
                // Folding starts at the sample offset of the first kept frame, which is from times
                // the song channel count.
                BgmFollowChannelMap.Fold(floats, from * songChannels, n, songChannels, kind, shorts);
                rc = target.Write(id, written, shorts.AsSpan(0, n * pcmChannels), n);
                if (rc != 0) return Fail(NativeError(rc), $"write rc={rc} at {written}");
                written += n;
                // Each write is followed by a publish of the new length, so the frames written so
                // far become visible before the commit.
                rc = target.Publish(id, written);
                if (rc != 0) return Fail(NativeError(rc), $"publish rc={rc} at {written}");
                publish?.Invoke(written);
            }
            // A source that ends before any frame survives the skip yields Empty, and the slot is
            // released.
            if (written == 0) return Fail(BgmFollowSegmentError.Empty, "no frames");
            rc = target.Commit(id, written);
            if (rc != 0) return Fail(NativeError(rc), $"commit rc={rc}");
            // The processor's state goes on to the next lap of the same chain.
            if (proc != null) onHandover?.Invoke(proc);
            var ok = new BgmFollowSegmentBuildResult(BgmFollowSegmentError.None, id, written, null, sw.Elapsed.TotalMilliseconds);
            // Clearing id hands ownership of the committed slot to the caller; the finally block
            // then leaves it alone.
            id = 0;
            return ok;
        }
        catch (OperationCanceledException) { return Fail(BgmFollowSegmentError.Cancelled, null); }
        catch (OutOfMemoryException) { return Fail(BgmFollowSegmentError.OutOfMemory, null); }
        catch (Exception ex) { return Fail(BgmFollowSegmentError.SourceFailed, ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            // Reached with a nonzero id only on a failed or cancelled path, which frees the slot.
            if (id != 0) target.Release(id);
            source?.Dispose();
        }
    }

    /// <summary>The native core's return codes as segment errors, the way the PCM store maps them.</summary>
    static BgmFollowSegmentError NativeError(int rc) => BgmFollowPcmErrors.FromNative(rc) switch
    {
        BgmFollowPcmError.NoSlot => BgmFollowSegmentError.NoSlot,
        BgmFollowPcmError.OutOfMemory => BgmFollowSegmentError.OutOfMemory,
        BgmFollowPcmError.CoreClosed => BgmFollowSegmentError.CoreClosed,
        BgmFollowPcmError.FormatMismatch => BgmFollowSegmentError.FormatMismatch,
        BgmFollowPcmError.TooLong => BgmFollowSegmentError.TooLong,
        _ => BgmFollowSegmentError.NativeError,
    };
}
