using System;
using System.Collections.Generic;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa;

/// Selects the native reader for Monitor and Broadcast waveforms and maps UI roles to native track
/// numbers. Native snapshots are write-stable (no synthetic freeze), so capture stays enabled for
/// the life of an open window and any MCP level lease.
internal static class NativeWaveformSource
{
    public const int Stride = 8;
    private const long McpLeaseMs = 120_000;

    private static readonly object captureGate = new();
    private static readonly NativeAudioCoreInterop.SsAudioWaveformEvent[] noEvents =
        Array.Empty<NativeAudioCoreInterop.SsAudioWaveformEvent>();
    private static readonly short[] noSamples = Array.Empty<short>();

    private static int windows;
    private static long mcpLeaseUntilTick;
    private static object? appliedMonitor;
    private static bool appliedMonitorState;
    private static object? appliedBroadcast;
    private static bool appliedBroadcastState;

    /// A Sync monitor or broadcast window is open.
    public static void SetWindowWanted(bool wanted)
    {
        // This is a counter, not a flag, so every true call must be matched by a false call or
        // capture stays on.
        Interlocked.Add(ref windows, wanted ? 1 : -1);
        ApplyCapture();
    }

    /// Any MCP read renews a 2 min lease -- it is how a monitor/broadcast is brought up, and the
    /// long-poll readers ride it after the probe has set it up. A demand-only MCP reader keeps
    /// capture ON while it polls (no frozen buffered interval contract).
    public static void RenewMcpLease()
    {
        // TickCount64 is monotonic, so the lease expiry cannot be moved by changes to the wall
        // clock.
        Volatile.Write(ref mcpLeaseUntilTick, Environment.TickCount64 + McpLeaseMs);
        ApplyCapture();
    }

    public static void CancelMcpLease()
    {
        Volatile.Write(ref mcpLeaseUntilTick, 0L);
        ApplyCapture();
    }

    /// <summary>
    /// An expired lease is noticed only here. Capture is not switched off until something calls
    /// ApplyCapture again.
    /// </summary>
    public static bool CaptureWanted
        => Volatile.Read(ref windows) > 0 || Environment.TickCount64 < Volatile.Read(ref mcpLeaseUntilTick);

    /// Applies the current demand to both core instances (Monitor: session bridge; Broadcast:
    /// AudioEngine). Only on change, so callers may invoke it after every mixer bring-up. Re-applies
    /// the last setting after a core rebuild (new bridge instance).
    public static void ApplyCapture()
    {
        // Demand is sampled before the lock, so a change that lands during the call is picked up
        // by the next call.
        bool want = CaptureWanted;
        var monitor = AsioManager.InstanceOrNull?.NativeCore;
        var engine = AudioEngine.Instance;
        var broadcast = engine.NativeBroadcastWaveformSource;
        lock (captureGate)
        {
            // Forgetting the bridge when it goes away makes a rebuilt instance get the setting
            // again, even if the desired state is unchanged.
            if (monitor is null) appliedMonitor = null;
            else if (!ReferenceEquals(monitor, appliedMonitor) || want != appliedMonitorState)
            {
                // The applied state is recorded only when the native call succeeds, so a failed
                // call is retried on the next ApplyCapture.
                if (monitor.SetWaveformCapture(want))
                {
                    appliedMonitor = monitor;
                    appliedMonitorState = want;
                }
            }

            if (broadcast is null) appliedBroadcast = null;
            else if (!ReferenceEquals(broadcast, appliedBroadcast) || want != appliedBroadcastState)
            {
                if (engine.SetBroadcastWaveformCapture(want))
                {
                    appliedBroadcast = broadcast;
                    appliedBroadcastState = want;
                }
            }
        }
    }

    /// The live native mixer for Sync Monitor, if that owner is up (native present + native BGM
    /// delivery + not the signal-test pump).
    public static bool MonitorNative
    {
        get
        {
            var asio = AsioManager.InstanceOrNull;
            return asio?.NativeCore != null && asio.IsNativeMonitorBgmActive && !asio.IsTestPumpRunning;
        }
    }

    /// The live native core for Sync Broadcast.
    public static bool BroadcastNative => AudioEngine.Instance.UsingNativeBroadcastMixer;

    public static bool IsNativeMixer(bool monitor) => monitor ? MonitorNative : BroadcastNative;

    [ThreadStatic] private static NativeAudioCoreInterop.SsAudioWaveformEvent[]? eventScratch;

    /// Maps a UI role or stream name to the native track number. launch/synthetic return false
    /// (no static native track exists for them).
    public static bool TryTrackOf(string? streamName, out int track)
    {
        // Tracks 1 and 2 are fixed for local and bgm. Peers start at 3, so peer index 0 is track 3
        // and index 2 is track 5.
        track = -1;
        if (string.Equals(streamName, "local", StringComparison.OrdinalIgnoreCase)) { track = 1; return true; }
        if (string.Equals(streamName, "bgm", StringComparison.OrdinalIgnoreCase)) { track = 2; return true; }
        var client = SessionManager.Instance.Client;
        if (client != null && client.TryGetNativePeerIndex(streamName, out int index))
        {
            track = 3 + index;
            return true;
        }
        return false;
    }

    /// Reads one native window. On success fills a standard overview snapshot and events; returns
    /// false if the native plane is down (caller keeps its staged/blank behavior).
    public static bool TryRead(bool monitor, int track, int windowFrames, long endFrame,
        short[] dest, int capacity, bool includeEvents, out AudioStream.SyncMonitorWaveformSnapshot? snapshot)
    {
        snapshot = null;
        // Each thread keeps one 64-entry buffer, so any events past 64 are dropped by the loop
        // bound below.
        var events = includeEvents ? eventScratch ??= new NativeAudioCoreInterop.SsAudioWaveformEvent[64]
            : noEvents;
        NativeAudioCoreInterop.SsAudioWaveformInfo windowInfo = default;
        bool ok;
        if (monitor)
        {
            var bridge = AsioManager.InstanceOrNull?.NativeCore;
            ok = bridge != null && bridge.TryReadWaveform(track, windowFrames, endFrame, false, dest, capacity, events, out windowInfo);
        }
        else
        {
            ok = AudioEngine.Instance.TryReadBroadcastWaveform(track, windowFrames, endFrame, false,
                dest, capacity, events, out windowInfo);
        }
        // A successful read while capture is off still counts as unavailable, so callers fall back
        // to their own display.
        if (!ok || windowInfo.Enabled == 0) return false;

        IReadOnlyList<AudioStream.SyncMonitorWaveformEvent> uiEvents = Array.Empty<AudioStream.SyncMonitorWaveformEvent>();
        if (windowInfo.EventCount > 0)
        {
            var list = new List<AudioStream.SyncMonitorWaveformEvent>(windowInfo.EventCount);
            // EventCount can exceed the scratch length, so both limits bound the loop.
            for (int i = 0; i < windowInfo.EventCount && i < events.Length; i++)
            {
                string? klass = EventKind(events[i].Kind);
                // Event kinds with no UI name are skipped rather than shown as unknown.
                if (klass == null) continue;
                list.Add(new AudioStream.SyncMonitorWaveformEvent(
                    events[i].Frame, klass, $"native {NativePlcSource.TypeName(events[i].Kind)} {events[i].Value}f"));
            }
            uiEvents = list;
        }
        // The snapshot keeps a reference to dest rather than a copy, so the caller must not reuse
        // that buffer while the snapshot is in use.
        snapshot = new AudioStream.SyncMonitorWaveformSnapshot(dest,
            windowInfo.StartFrame, windowInfo.EndFrame, uiEvents, windowInfo.SourceCount, windowInfo.Count);
        return true;
    }

    public static string? EventKind(int kind) => kind switch
    {
        1 => "underrun",
        2 => "gap",
        4 => "buffering",
        5 => "overrun",
        6 => "holdoff",
        _ => null,
    };

    /// Queue depth of a track in frames + its target line. An unknown stream reports false; the
    /// local and BGM tracks have no peer queue and report true with zeros.
    public static bool TryGetQueue(bool monitor, string? streamName, out int queueFrames, out int targetFrames)
    {
        queueFrames = 0;
        targetFrames = 0;
        if (!TryTrackOf(streamName, out int track)) return false;
        // Local and BGM have no peer queue, so they report success with zero depth.
        if (track < 3) return true;
        int peer = track - 3;
        var asio = AsioManager.InstanceOrNull;
        if (asio == null) return false;
        if (monitor)
        {
            // Monitor reports the effective target, while broadcast reports its configured target
            // queue.
            if (!asio.TryGetNativePeerDiagnostics(peer, out var d)) return false;
            queueFrames = d.RingFillFrames;
            targetFrames = d.EffectiveTargetFrames;
        }
        else
        {
            if (!asio.TryGetNativeBroadcastPeerDiagnostics(peer, out var d)) return false;
            queueFrames = d.RingFillFrames;
            targetFrames = d.TargetQueueFrames;
        }
        return true;
    }

    /// Sync atomic sample: native min/max over its evaluation period since the last reset (Monitor
    /// track overview at width 8); otherwise falls back to the instantaneous queue depth the writer
    /// exports. Reports false if no queue can be read (caller keeps its managed scan).
    public static bool TryGetAndResetQueueStats(bool monitor, string? streamName, out int minFrames, out int maxFrames)
    {
        minFrames = 0;
        maxFrames = 0;
        if (!TryTrackOf(streamName, out int track)) return false;
        if (track < 3) return true;
        if (monitor)
        {
            var bridge = AsioManager.InstanceOrNull?.NativeCore;
            // Passing true with a zero-capacity sample buffer reads only the level stats and
            // resets them. A negative LevelMin means no stats were gathered, so the code falls
            // back to queue depth.
            if (bridge != null && bridge.TryReadWaveform(track, 8, 0, true, noSamples, 0, noEvents, out var info)
                && info.Enabled != 0 && info.LevelMin >= 0)
            {
                minFrames = info.LevelMin;
                maxFrames = info.LevelMax;
                return true;
            }
        }
        if (!TryGetQueue(monitor, streamName, out int q, out int t)) return false;
        // The fallback has a single instantaneous reading, so min and max are equal.
        minFrames = maxFrames = q;
        return true;
    }
}
