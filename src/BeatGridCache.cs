/*
 * Decodes an audio file through NAudio, averages each frame's channels into mono blocks of up to
 * 8192 samples, and feeds them to a BeatGridAnalyzer whose Finish produces the beat grid. Analyze
 * turns load and decode failures into BeatGridResult.None with a message, but still propagates
 * cancellation. BeatGridCache stores each result as a JSON file named from a hash of the full
 * path, size, last write time and Rev. TryGet re-checks those fields before trusting an entry,
 * while Put writes atomically and ignores every error.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeZa;

internal static class BeatGridAnalyzerFile
{
    public static BeatGridResult Analyze(string path, CancellationToken token = default)
    {
        try
        {
            var a = Load(path, token, out var err);
            // Load returns null only after setting err, so the "load failed" fallback covers a
            // null error text.
            return a != null ? a.Finish() : BeatGridResult.None(0, err ?? "load failed");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return BeatGridResult.None(0, "decode failed: " + ex.Message);
        }
    }

    public static BeatGridAnalyzer? Load(string path, CancellationToken token, out string? error)
    {
        error = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            error = "file not found";
            return null;
        }

        using var r = new NAudio.Wave.AudioFileReader(path);
        var sr = r.WaveFormat.SampleRate;
        // Clamping to at least 1 keeps the per-frame division and the buffer sizes from using zero
        // channels.
        var ch = Math.Max(1, r.WaveFormat.Channels);
        if (sr <= 0)
        {
            error = "sampleRate<=0";
            return null;
        }

        // The length hint is in mono samples: a 180 s track at 44100 Hz gives 7,938,000.
        long hint = (long)(r.TotalTime.TotalSeconds * sr);
        var a = new BeatGridAnalyzer(sr, hint);
        var buf = new float[8192 * ch];
        var mono = new float[8192];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int read = r.Read(buf, 0, buf.Length);
            if (read <= 0)
                break;
            int mn = 0;
            // Only whole frames are mixed, and a trailing partial frame is dropped: with ch=2 and
            // read=5, i takes 0 and 2, giving two mono samples and skipping the fifth value.
            for (int i = 0; i + ch <= read; i += ch)
            {
                float s = 0f;
                for (int c = 0; c < ch; c++)
                    s += buf[i + c];
                mono[mn++] = s / ch;
            }
            a.Append(mono.AsSpan(0, mn));
        }

        return a;
    }
}

/// <summary>Per-song beat grid cache. Keyed by path+size+writeTicks, stored as JSON.</summary>
internal sealed class BeatGridCache
{
    private const int Rev = 1;
    private readonly string directory;

    public BeatGridCache(string directory) => this.directory = directory;

    public bool TryGet(string path, out BeatGridResult result)
    {
        result = default;
        try
        {
            if (!TryKey(path, out var key, out var size, out var ticks))
                return false;
            var file = Path.Combine(directory, key + ".json");
            if (!File.Exists(file))
                return false;
            var e = System.Text.Json.JsonSerializer.Deserialize<Entry>(File.ReadAllText(file, System.Text.Encoding.UTF8));
            // Rejects stale or mismatched entries, since a different size, write time or Rev means
            // the file or the format changed; the path check is case-insensitive to match the
            // upper-cased key basis.
            if (e == null || e.Rev != Rev || e.Size != size || e.WriteTicks != ticks
                || !string.Equals(e.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                return false;
            result = e.Result;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Put(string path, BeatGridResult result)
    {
        try
        {
            if (!TryKey(path, out var key, out var size, out var ticks))
                return;
            Directory.CreateDirectory(directory);
            var e = new Entry { Path = Path.GetFullPath(path), Size = size, WriteTicks = ticks, Rev = Rev, Result = result };
            AtomicFile.WriteAllText(Path.Combine(directory, key + ".json"),
                System.Text.Json.JsonSerializer.Serialize(e), System.Text.Encoding.UTF8, keepBackup: false);
        }
        catch (Exception)
        {
            /* swallow */
        }
    }

    private static bool TryKey(string path, out string key, out long size, out long ticks)
    {
        key = "";
        size = 0;
        ticks = 0;
        if (string.IsNullOrEmpty(path))
            return false;
        var fi = new FileInfo(path);
        if (!fi.Exists)
            return false;
        size = fi.Length;
        ticks = fi.LastWriteTimeUtc.Ticks;
        // Putting Rev in the hashed basis means a new Rev yields new file names, so old entries
        // are never found.
        var basis = $"{fi.FullName.ToUpperInvariant()}|{size}|{ticks}|{Rev}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // Keeps the first 16 of the 32 hash bytes, which gives a 32-character lowercase hex file
        // name.
        key = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        return true;
    }

    private sealed class Entry
    {
        public string Path { get; set; } = "";

        public long Size { get; set; }

        public long WriteTicks { get; set; }

        public int Rev { get; set; }

        public BeatGridResult Result { get; set; }
    }
}
