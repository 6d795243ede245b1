using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace PribeZa;

/// <summary>Decode-once 32-bit float cache for followers. The song is decoded on a
/// background task into a temp PCM file; followers read that file through Opener()
/// instead of opening their own decoder. Callers may pass a plain path or a
/// SongSourceRef.</summary>
internal sealed class BgmFollowFloatCache : IDisposable
{
    private readonly object sync = new();
    private readonly CancellationTokenSource cts = new();
    private PcmFileSource? pcm;
    private bool disposed;
    private Task? task;
    public SongSourceRef Source { get; }
    public int SampleRate { get; }
    public string? Error { get; private set; }
    public bool Ready { get { lock (sync) return pcm != null; } }
    public bool Failed { get { lock (sync) return Error != null; } }

    public BgmFollowFloatCache(string path, int sampleRate, Func<string, int, CancellationToken, PcmFileSource?>? load = null)
        : this(SongSourceRef.FromFile(path), sampleRate, load == null ? null : (source, rate, ct) => load(source.Path, rate, ct)) {}

    public BgmFollowFloatCache(
        SongSourceRef source,
        int sampleRate,
        Func<SongSourceRef, int, CancellationToken, PcmFileSource?>? load = null)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        SampleRate = sampleRate;
        Func<SongSourceRef, int, CancellationToken, PcmFileSource?> loader =
            load ?? ((src, rate, c) => Load(src, rate, c, null));
        // Decode once; every follower reads the resulting temp file.
        var ct = cts.Token;
        task = Task.Factory.StartNew(() =>
        {
            // Lowering priority keeps the decode from competing with audio threads; failure to set
            // it is ignored because it only affects scheduling.
            try { System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal; } catch { }
            PcmFileSource? file = null;
            try { file = loader(source, sampleRate, ct); }
            catch (Exception ex) { lock (sync) Error = ex.GetType().Name; }
            // Disposal may already have happened while decoding ran, so the result is checked
            // under the same lock that Dispose takes.
            lock (sync)
            {
                // Dispose has already run and will not see this file, so it is released here to
                // avoid leaking the temp file.
                if (disposed) { file?.Dispose(); return; }
                // An exception name recorded above wins; a loader that returns null without
                // throwing is reported as "decode-failed".
                if (file == null) { Error ??= "decode-failed"; return; }
                pcm = file;
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Plain files are decoded directly. Store sources need a store to open their decoder, so
    /// without one the result is null, which the cache reports as a failed decode.
    /// </summary>
    public static PcmFileSource? Load(SongSourceRef source, int sampleRate, CancellationToken ct, SharedAudioStore? store)
    {
        if (!source.IsStore)
            return PcmFileSource.TryLoad(source.Path, sampleRate, ct);
        if (store == null)
            return null;
        return PcmFileSource.TryLoad(
            () =>
            {
                var decoder = store.OpenDecoder(source);
                return ((ISampleProvider)decoder, decoder.TotalTime.TotalSeconds, (IDisposable)decoder);
            },
            source.DisplayName,
            sampleRate,
            ct,
            new SharedAudioTempCipher());
    }

    /// <summary>Returns a factory for independent readers of the decoded temp file, or
    /// null while decoding has not finished. Each call of the factory creates a new
    /// reader owned by its caller.</summary>
    public Func<IBgmFollowFloatSource>? Opener()
    {
        lock (sync)
        {
            // Returns null until the background decode has published a file, and again after
            // Dispose has cleared it.
            if (pcm is not { } file) return null;
            var tmp = file.TempFilePath;
            var ch = file.WaveFormat.Channels;
            var rate = file.WaveFormat.SampleRate;
            // Byte length divided by block align gives the frame count; Math.Max guards against
            // dividing by zero on a format with no block align.
            var frames = file.Length / Math.Max(1, file.WaveFormat.BlockAlign);
            var cipher = file.TempCipher;
            // The factory captures plain values rather than the PcmFileSource, so readers keep
            // working on the path and cipher even after this cache drops its reference.
            return () => new BgmFollowFloatFile(tmp, rate, ch, frames, cipher);
        }
    }

    public bool WaitReady(int timeoutMs)
    {
        // A timeout or a faulted task is not an error here; readiness is read from the published
        // file.
        try { task?.Wait(timeoutMs); }
        catch (AggregateException) { }
        return Ready;
    }

    public bool WaitDone(int timeoutMs)
    {
        // With no task there is nothing to wait for, so it counts as done; a faulted task also
        // counts as done.
        try { return task?.Wait(timeoutMs) ?? true; }
        catch (AggregateException) { return true; }
    }

    public void Dispose()
    {
        PcmFileSource? release;
        // The file is taken out under the lock so that a concurrent Opener cannot hand it out
        // after this point.
        lock (sync) { disposed = true; release = pcm; pcm = null; }
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        release?.Dispose();
    }
}

/// <summary>Small leased registry for follower float caches, keyed by sample rate and
/// song source. Callers hold one lease from Acquire until Release; a repeated Acquire
/// reuses the same decoded cache.</summary>
internal sealed class BgmFollowFloatCacheStore
{
    private readonly Func<SongSourceRef, int, BgmFollowFloatCache> create;
    private readonly object sync = new();
    private readonly System.Collections.Generic.Dictionary<string, (BgmFollowFloatCache Cache, int Leases)> caches =
        new(StringComparer.OrdinalIgnoreCase);

    public BgmFollowFloatCacheStore(Func<SongSourceRef, int, BgmFollowFloatCache>? create = null)
    {
        this.create = create ?? ((source, rate) => new BgmFollowFloatCache(source, rate));
    }

    /// <summary>
    /// The key combines the sample rate and the source, so one song decoded at two rates gives two
    /// caches. Store sources key by audio id and files by normalized path; the comparison ignores
    /// case.
    /// </summary>
    private static string KeyOf(SongSourceRef source, int sampleRate)
        => sampleRate.ToString(CultureInfo.InvariantCulture) + (source.IsStore
            ? "|s|" + source.AudioIdHex
            : "|f|" + SongIdentity.NormalizePath(source.Path));

    public BgmFollowFloatCache Acquire(string path, int sampleRate)
        => Acquire(SongSourceRef.FromFile(path), sampleRate);

    public BgmFollowFloatCache Acquire(SongSourceRef source, int sampleRate)
    {
        var key = KeyOf(source, sampleRate);
        lock (sync)
        {
            if (caches.TryGetValue(key, out var existing))
            {
                // Repeat acquire: the existing cache is shared and one more lease is counted, with
                // no second decode.
                caches[key] = (existing.Cache, existing.Leases + 1);
                return existing.Cache;
            }
            // Creation runs inside the lock, so two concurrent first acquires cannot start two
            // decodes for one key.
            var cache = create(source, sampleRate);
            caches[key] = (cache, 1);
            return cache;
        }
    }

    /// <summary>Drops one lease of the exact cache instance; the cache is disposed outside
    /// the registry lock once its last lease is released.</summary>
    public void Release(BgmFollowFloatCache? cache)
    {
        if (cache == null) return;
        var key = KeyOf(cache.Source, cache.SampleRate);
        lock (sync)
        {
            // Only the registered instance's lease count changes; a newer cache under the
            // same key stays untouched.
            if (caches.TryGetValue(key, out var existing) && ReferenceEquals(existing.Cache, cache))
            {
                if (existing.Leases > 1) { caches[key] = (existing.Cache, existing.Leases - 1); return; }
                else caches.Remove(key);
            }
        }
        // This is reached when the last lease drops, and also for an instance that is no longer
        // registered; disposal happens outside the lock because Dispose may take time.
        cache.Dispose();
    }

    public int Count { get { lock (sync) return caches.Count; } }
}
