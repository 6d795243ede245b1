using System.IO;

namespace PribeZa;

/// <summary>
/// Estimates how long recording can go on before the recording folder's drive is full: the free
/// space, the write rate (measured since the recording started, else the WAV rate expected), and
/// the post-processing space the mix still needs. The last estimate stays for the diagnostics.
/// </summary>
public sealed class RecordingStorageMonitor
{
    public static RecordingStorageMonitor Instance { get; } = new();

    /// <summary>What the estimate needs from the UI thread's settings and the recorder.</summary>
    public sealed record Inputs(bool Recording, string Folder, string? CurrentFile, string? SessionFolder,
        double ElapsedSeconds, int SampleRate, int Channels, bool MultiTrack, int ExpectedTrackCount,
        string Format, int BitrateKbps, double RestoreSpeed);

    private readonly object gate = new();
    private volatile RecordingStorageEstimate? latest;
    private string? measuredTarget;
    private long bytesAtStart;
    private double secondsAtStart;

    public RecordingStorageEstimate? Latest => latest;

    public static Inputs CaptureInputs(int expectedTrackCount)
    {
        var setting = AppSetting.Instance.recordingSetting;
        var recorder = PlaybackRecorder.Instance;
        int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        return new Inputs(recorder.IsRecording, RecordingFileNameBuilder.ResolveFolder(setting.folderPath),
            recorder.CurrentFilePath, recorder.CurrentSessionFolder, recorder.Elapsed.TotalSeconds,
            sampleRate, Math.Max(1, AppSetting.Instance.asioSetting.playChannels), setting.multiTrack, expectedTrackCount, setting.fileFormat ?? "wav",
            setting.encodeBitrateKbps, setting.restoreOriginalSpeed ? BgmPlayer.Instance.PlaybackSpeed : 1.0);
    }

    public Task<RecordingStorageEstimate> RefreshAsync(Inputs inputs) => Task.Run(() => Refresh(inputs));

    private RecordingStorageEstimate Refresh(Inputs i)
    {
        long free = FreeBytes(i.Folder);
        double mixRate = RecordingStoragePolicy.WavBytesPerSecond(i.SampleRate, i.Channels);
        double factor = RecordingStoragePolicy.PostProcessFactor(i.Format, i.BitrateKbps, i.RestoreSpeed, i.SampleRate, i.Channels);
        double floor = RecordingStoragePolicy.EstimatedBytesPerSecondBeforeStart(i.SampleRate, i.Channels, i.MultiTrack, i.ExpectedTrackCount);
        double? measured = null;
        long mixSoFar = 0;
        if (i.Recording)
        {
            string? target = i.SessionFolder ?? i.CurrentFile;
            long now = WrittenBytes(target);
            mixSoFar = i.CurrentFile is { } f && File.Exists(f) ? new FileInfo(f).Length : 0;
            lock (gate)
            {
                // The first look at a recording is its baseline; later looks measure from it.
                if (!string.Equals(measuredTarget, target, StringComparison.OrdinalIgnoreCase))
                {
                    measuredTarget = target;
                    bytesAtStart = now;
                    secondsAtStart = i.ElapsedSeconds;
                }
                else measured = RecordingStoragePolicy.MeasuredBytesPerSecond(bytesAtStart, now, i.ElapsedSeconds - secondsAtStart);
            }
        }
        else lock (gate) measuredTarget = null;
        double write = RecordingStoragePolicy.WriteBytesPerSecond(measured, floor);
        double? remaining = free < 0 ? null
            : RecordingStoragePolicy.RemainingSeconds(free, write, mixRate, factor, mixSoFar);
        var estimate = new RecordingStorageEstimate(i.Recording, i.Folder, Math.Max(0, free), write, factor,
            measured is not null, remaining, DateTime.UtcNow);
        latest = estimate;
        return estimate;
    }

    private static long FreeBytes(string folder)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return -1; }
    }

    /// <summary>Bytes of the recording so far: the session folder's files, or the one file.</summary>
    private static long WrittenBytes(string? target)
    {
        try
        {
            if (string.IsNullOrEmpty(target)) return 0;
            if (Directory.Exists(target))
                return new DirectoryInfo(target).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return File.Exists(target) ? new FileInfo(target).Length : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }
}
