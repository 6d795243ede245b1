using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// Song lengths in whole seconds for the playlist rows, read off the UI thread once per file
/// version and kept in SongDurations.json in the settings folder.
/// </summary>
internal sealed class SongDurationCache
{
    private static readonly Lazy<SongDurationCache> instance = new(() => new SongDurationCache());
    public static SongDurationCache Instance => instance.Value;

    private sealed class Item
    {
        public long Length { get; set; }
        public long WriteTicks { get; set; }
        public int Seconds { get; set; }
    }

    private readonly object sync = new();
    private readonly Dictionary<string, Item> items;
    private readonly HashSet<string> pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim readers = new(2);
    private bool dirty;

    /// <summary>Raised on a worker thread when a requested length is known: (path, seconds).</summary>
    public event Action<string, int>? DurationResolved;

    private static string FilePath => Path.Combine(AppSetting.CurrentSettingDir, "SongDurations.json");

    private SongDurationCache()
    {
        items = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, Item>>(File.ReadAllText(FilePath)) ?? new())
                    items[kv.Key] = kv.Value;
        }
        catch (Exception ex)
        {
            AppLog.Warn("SongDuration", "曲の長さの記録を読めない", ex);
        }
    }

    /// <summary>
    /// The known length in seconds, or 0 while it is unknown; then the file is read in the
    /// background and DurationResolved follows.
    /// </summary>
    public int GetOrRequest(string path)
    {
        if (string.IsNullOrEmpty(path) || PlaylistItemViewModel.IsDummy(path)) return 0;
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists) return 0;
        }
        catch (Exception) { return 0; }
        lock (sync)
        {
            if (items.TryGetValue(path, out var it) && it.Length == info.Length && it.WriteTicks == info.LastWriteTimeUtc.Ticks)
                return it.Seconds;
            if (!pending.Add(path)) return 0;
        }
        _ = Task.Run(async () =>
        {
            await readers.WaitAsync().ConfigureAwait(false);
            int sec = 0;
            try
            {
                using var reader = new AudioFileReader(path);
                sec = (int)Math.Round(reader.TotalTime.TotalSeconds);
            }
            catch (Exception ex)
            {
                AppLog.Info("SongDuration", "曲の長さを読めない: " + Path.GetFileName(path) + " (" + ex.GetType().Name + ")");
            }
            finally { readers.Release(); }
            lock (sync)
            {
                pending.Remove(path);
                if (sec > 0)
                {
                    items[path] = new Item { Length = info.Length, WriteTicks = info.LastWriteTimeUtc.Ticks, Seconds = sec };
                    dirty = true;
                }
            }
            if (sec > 0) DurationResolved?.Invoke(path, sec);
        });
        return 0;
    }

    /// <summary>Writes the record when it changed.</summary>
    public void Flush()
    {
        string json;
        lock (sync)
        {
            if (!dirty) return;
            json = JsonSerializer.Serialize(items);
            dirty = false;
        }
        Directory.CreateDirectory(AppSetting.CurrentSettingDir);
        AtomicFile.Write(FilePath, s => { using var w = new StreamWriter(s); w.Write(json); }, false);
    }
}
