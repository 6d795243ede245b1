/*
 * Counts how many bytes the current thread allocates inside tagged code sections, per named
 * category, so the totals can be read out later as a snapshot. Callers read the thread's
 * allocation counter with GetThreadAllocatedBytes before a section and pass that value to Record
 * after it, on the same thread, because the GC counter is per thread. Everything turns into a
 * no-op while the static enabled flag is off. All counters are updated and read with Interlocked
 * calls, so several threads can report at once. Snapshot turns the counters into plain DTO objects
 * with a per-call average.
 */
using System;
using System.Threading;

namespace PribeZa;

public static class AllocationDiagnostics
{
    /// <summary>
    /// Each constant is an index into Names, Bytes and Calls, so the values must stay contiguous
    /// from 0 and match the position of the same name in Names.
    /// </summary>
    public const int CaptureSerialize = 0;
    public const int CaptureHeaderCopy = 1;
    public const int CaptureEnqueueSend = 2;
    public const int ClientSendQueueEnqueue = 3;
    public const int ClientSendBinarySync = 4;
    public const int ClientRecvQueueEnqueue = 5;
    public const int ClientRecvCallback = 6;
    public const int ReceiveAudioPacketDecode = 7;
    public const int SessionAudioReceive = 8;
    public const int AudioPacketCloneForFanout = 9;
    public const int MetricsHistorySample = 10;
    public const int AudioMixerReadSamples = 11;
    public const int BgmFeedSamples = 12;
    public const int AudioStreamGetSamples = 13;
    public const int AudioMixerStreamRead = 14;
    public const int AudioMixerMixLoop = 15;
    public const int AudioStreamReadFromQueue = 16;
    public const int AudioStreamCheckAndReturn = 17;
    public const int AudioStreamAppendSyncMonitor = 18;
    public const int AudioStreamLogBufferOperation = 19;
    public const int ClientSocketSendTo = 20;
    public const int AudioStreamFeedHistory = 21;
    public const int AudioStreamTailCopy = 22;
    public const int AudioStreamRecentRing = 23;
    public const int AudioStreamUpdateLevel = 24;
    public const int AudioStreamPreLockSetup = 25;
    public const int AudioStreamLockBody = 26;
    public const int RoomStatusUiTick = 27;
    public const int RoomStatusMemberLoop = 28;
    public const int RoomStatusSyncDelay = 29;
    public const int LyricsTimerTick = 30;
    public const int SyncMonitorTimerTick = 31;
    public const int SyncMonitorWaveformTimeline = 32;
    public const int SyncMonitorWaveformQueue = 33;
    public const int SyncMonitorWaveformBuild = 34;
    public const int SyncMonitorWaveformApply = 35;
    public const int McpDispatchJsonRpc = 36;
    public const int McpToolsCall = 37;
    public const int McpJsonSerialize = 38;
    public const int AsioCallbackTotal = 39;
    public const int WaveProviderReadTotal = 40;
    public const int WaveProviderBgmFeed = 41;
    public const int WaveProviderMixerRead = 42;
    public const int WaveProviderMasterVolume = 43;
    public const int WaveProviderConvert = 44;
    public const int WaveProviderRecorder = 45;
    public const int WaveProviderSyncTest = 46;
    public const int WaveProviderPeak = 47;
    public const int WaveProviderRecordingSource = 48;
    public const int WaveProviderPlaybackStats = 49;
    public const int WaveProviderPhaseStats = 50;
    public const int WaveProviderSetupGap = 51;
    public const int WaveProviderBufferGap = 52;
    public const int WaveProviderStatsGap = 53;
    public const int WaveProviderFinalGap = 54;
    public const int ClientReceiveFrom = 55;
    public const int ClientRecvPeerLookup = 56;
    public const int ClientSendQueueTake = 57;
    public const int ClientRecvQueueTake = 58;
    public const int ClientRecvBufferRent = 59;
    public const int ClientRecvBufferReturn = 60;
    public const int ChannelStripProcess = 61;
    public const int ReverbBusProcess = 62;
    public const int LimiterProcess = 63;
    public const int VoiceChangerProcess = 64;
    public const int ClientRecvSongTransfer = 65;

    /// <summary>
    /// Order must match the category constants exactly: Snapshot labels index i with Names[i], so a
    /// reordered entry would report one section's numbers under another's name.
    /// </summary>
    private static readonly string[] Names =
    {
        "CaptureSerialize", "CaptureHeaderCopy", "CaptureEnqueueSend", "ClientSendQueueEnqueue",
        "ClientSendBinarySync", "ClientRecvQueueEnqueue", "ClientRecvCallback", "ReceiveAudioPacketDecode",
        "SessionAudioReceive", "AudioPacketCloneForFanout", "MetricsHistorySample", "AudioMixerReadSamples",
        "BgmFeedSamples", "AudioStreamGetSamples", "AudioMixerStreamRead", "AudioMixerMixLoop",
        "AudioStreamReadFromQueue", "AudioStreamCheckAndReturn", "AudioStreamAppendSyncMonitor",
        "AudioStreamLogBufferOperation", "ClientSocketSendTo", "AudioStreamFeedHistory", "AudioStreamTailCopy",
        "AudioStreamRecentRing", "AudioStreamUpdateLevel", "AudioStreamPreLockSetup", "AudioStreamLockBody",
        "RoomStatusUiTick", "RoomStatusMemberLoop", "RoomStatusSyncDelay", "LyricsTimerTick",
        "SyncMonitorTimerTick", "SyncMonitorWaveformTimeline", "SyncMonitorWaveformQueue",
        "SyncMonitorWaveformBuild", "SyncMonitorWaveformApply", "McpDispatchJsonRpc", "McpToolsCall",
        "McpJsonSerialize", "AsioCallbackTotal", "WaveProviderReadTotal", "WaveProviderBgmFeed",
        "WaveProviderMixerRead", "WaveProviderMasterVolume", "WaveProviderConvert", "WaveProviderRecorder",
        "WaveProviderSyncTest", "WaveProviderPeak", "WaveProviderRecordingSource", "WaveProviderPlaybackStats",
        "WaveProviderPhaseStats", "WaveProviderSetupGap", "WaveProviderBufferGap", "WaveProviderStatsGap",
        "WaveProviderFinalGap", "ClientReceiveFrom", "ClientRecvPeerLookup", "ClientSendQueueTake",
        "ClientRecvQueueTake", "ClientRecvBufferRent", "ClientRecvBufferReturn", "ChannelStripProcess",
        "ReverbBusProcess", "LimiterProcess", "VoiceChangerProcess", "ClientRecvSongTransfer",
    };

    /// <summary>
    /// Sized from Names, so adding a category means adding both a constant and a name; a constant
    /// beyond the array is dropped by Record's range check.
    /// </summary>
    private static readonly long[] Bytes = new long[Names.Length];
    private static readonly long[] Calls = new long[Names.Length];

    /// <summary>
    /// Volatile so a change from SetEnabled on one thread is seen by audio, network and UI threads
    /// without locking.
    /// </summary>
    private static volatile bool enabled;
    private static double uiThreadAllocBytesPerSec;
    private static double uiThreadPeakAllocBytesPerSec;

    public static bool IsEnabled => enabled;

    /// <summary>
    /// CompareExchange with 0 as both value and comparand never changes the field (it writes 0 only
    /// over 0) and serves as an atomic read of the double.
    /// </summary>
    public static double UiThreadAllocBytesPerSec
        => Interlocked.CompareExchange(ref uiThreadAllocBytesPerSec, 0d, 0d);

    public static double UiThreadPeakAllocBytesPerSec
        => Interlocked.CompareExchange(ref uiThreadPeakAllocBytesPerSec, 0d, 0d);

    public static void SetEnabled(bool value)
    {
        enabled = value;
    }

    /// <summary>
    /// Keeps the latest UI-thread allocation rate and raises the stored peak when a higher rate
    /// arrives; reports made while disabled are ignored and leave both values unchanged.
    /// </summary>
    public static void ReportUiThreadRate(double bytesPerSec)
    {
        if (!enabled)
        {
            return;
        }
        Interlocked.Exchange(ref uiThreadAllocBytesPerSec, bytesPerSec);
        double peak = Interlocked.CompareExchange(ref uiThreadPeakAllocBytesPerSec, 0d, 0d);
        if (bytesPerSec > peak)
        {
            Interlocked.Exchange(ref uiThreadPeakAllocBytesPerSec, bytesPerSec);
        }
    }

    /// <summary>
    /// Returns 0 while disabled, so measuring costs nothing when the diagnostics are off; the
    /// result is only meaningful as the beforeBytes argument of Record on the same thread.
    /// </summary>
    public static long GetThreadAllocatedBytes()
    {
        if (!enabled)
        {
            return 0L;
        }
        return GC.GetAllocatedBytesForCurrentThread();
    }

    /// <summary>
    /// Adds the bytes allocated since beforeBytes to the category total and counts one call, for
    /// example before 10,000 and now 10,512 adds 512.
    /// </summary>
    public static void Record(int category, long beforeBytes)
    {
        if (!enabled)
        {
            return;
        }
        // The unsigned cast rejects negative and too-large indexes in one compare: -1 becomes
        // 4294967295, which is far above the 66 entries.
        if ((uint)category >= (uint)Bytes.Length)
        {
            return;
        }
        long allocated = GC.GetAllocatedBytesForCurrentThread() - beforeBytes;
        // A zero or negative difference adds no bytes, but the call below is still counted, so
        // allocation-free calls lower the average.
        if (allocated > 0L)
        {
            Interlocked.Add(ref Bytes[category], allocated);
        }
        Interlocked.Increment(ref Calls[category]);
    }

    /// <summary>
    /// Clears the counters and both UI-thread rates even while disabled; each slot is zeroed on its
    /// own, so a Snapshot taken at the same moment can mix old and cleared values.
    /// </summary>
    public static void Reset()
    {
        for (int index = 0; index < Bytes.Length; index++)
        {
            Interlocked.Exchange(ref Bytes[index], 0L);
            Interlocked.Exchange(ref Calls[index], 0L);
        }
        Interlocked.Exchange(ref uiThreadAllocBytesPerSec, 0d);
        Interlocked.Exchange(ref uiThreadPeakAllocBytesPerSec, 0d);
    }

    /// <summary>
    /// Builds one item per category, in category order, from the counters as they stand now,
    /// whether or not recording is enabled.
    /// </summary>
    public static AllocationDiagnosticsSnapshot Snapshot()
    {
        AllocationDiagnosticsItem[] items = new AllocationDiagnosticsItem[Names.Length];
        for (int index = 0; index < Names.Length; index++)
        {
            long bytes = Interlocked.Read(ref Bytes[index]);
            long calls = Interlocked.Read(ref Calls[index]);
            items[index] = new AllocationDiagnosticsItem
            {
                Name = Names[index],
                Bytes = bytes,
                Calls = calls,
                AvgBytesPerCall = calls > 0L ? (double)bytes / calls : 0d,
            };
        }
        return new AllocationDiagnosticsSnapshot
        {
            CapturedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Items = items,
        };
    }
}

/// <summary>
/// Plain settable container for one Snapshot result, with the capture time in Unix milliseconds.
/// </summary>
public sealed class AllocationDiagnosticsSnapshot
{
    public long CapturedAtUnixMs { get; set; }

    public AllocationDiagnosticsItem[] Items { get; set; } = Array.Empty<AllocationDiagnosticsItem>();
}

/// <summary>
/// Totals for one category as copied by Snapshot, with Name taken from the matching Names entry.
/// </summary>
public sealed class AllocationDiagnosticsItem
{
    public long Bytes { get; set; }

    public long Calls { get; set; }

    public double AvgBytesPerCall { get; set; }

    public string Name { get; set; } = "";
}
