using System.Diagnostics;
using System.Net.Sockets;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// Handing the audio send to the native engine: it sends on this client's UDP socket, to the
/// per-peer routes that ConnectionInfo builds, which are pushed again every tick and whenever
/// the members change.
/// </summary>
public sealed partial class RabbitHoleClient
{
    /// <summary>An audio block later than this is dropped by the native sender instead of sent.</summary>
    public const int NativeTxLateThresholdUs = 20_000;

    private NativeAudioCoreBridge nativeTxCore;
    private ICaptureSink nativeTxSink;
    private long nativeTxSinceTick;
    private ulong nativeRouteGeneration;
    private long nativePeerGeneration;
    private int nativeTxVoiceOnlyRoutes;
    private bool nativeTxVoiceOnlyEnabled;
    private int nativeTxVoiceOnlySetFailures;

    /// <summary>Peers whose route asks for voice only (BGM follow), at the last route push.</summary>
    public int NativeTxVoiceOnlyRoutes => Volatile.Read(ref nativeTxVoiceOnlyRoutes);
    public bool NativeTxVoiceOnlyEnabled => Volatile.Read(ref nativeTxVoiceOnlyEnabled);
    public int NativeTxVoiceOnlySetFailures => Volatile.Read(ref nativeTxVoiceOnlySetFailures);

    /// <summary>Starts the native sender on this socket; the capture counter carries on from the managed sends.</summary>
    internal bool TryStartNativeAudioTx(NativeAudioCoreBridge core, ICaptureSink sink)
    {
        if (core == null || sink == null || stop.IsCancellationRequested) return false;
        lock (gate)
        {
            if (ReferenceEquals(nativeTxCore, core) && core.IsTxUdpRunning) return true;
            bool started = core.StartTxUdp(socket.Handle, IsDualModeSocket, sink.CurrentCaptureCounter,
                Stopwatch.GetTimestamp(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000,
                NativeTxLateThresholdUs, out int error);
            if (!started)
            {
                AppLog.Warn("RabbitHole", $"ネイティブ送信を始められませんでした (error {error})");
                return false;
            }
            nativeTxCore = core;
            nativeTxSink = sink;
            nativeTxSinceTick = Environment.TickCount64;
            nativeTxRunning = true;
            core.SetTxUdpOptions(AppSetting.Instance.sessionSetting.fecEnabled, AllSendPacingUsValue);
        }
        PushNativeRoutes(Environment.TickCount64);
        return true;
    }

    /// <summary>Stops the native sender of that core; the managed capture path takes the counter back.</summary>
    internal void StopNativeAudioTx(NativeAudioCoreBridge core)
    {
        ICaptureSink sink;
        lock (gate)
        {
            if (core == null || !ReferenceEquals(nativeTxCore, core)) return;
            sink = nativeTxSink;
            nativeTxCore = null;
            nativeTxSink = null;
            nativeTxRunning = false;
        }
        ushort counter = core.StopTxUdp();
        sink?.AdoptCaptureCounter(counter);
        AsioManager.InstanceOrNull?.NotifyNativeUdpSenderStopped(core);
    }

    /// <summary>Names the native recorder's peer slots after the members now in them.</summary>
    internal void RegisterRecordingPeerNames(NativeAudioCoreBridge core)
    {
        if (core == null) return;
        long generation = Volatile.Read(ref nativePeerGeneration);
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            if (TryGetNativePeerIndex(c.UserName, out int slot))
                core.RegisterRecordingPeerName(slot, generation, c.UserName);
        }
    }

    partial void OnTick(long now) => PushNativeRoutes(now);

    /// <summary>The native sender must not outlive the socket it sends on.</summary>
    partial void OnShutdown()
    {
        var core = nativeTxCore;
        if (core != null) StopNativeAudioTx(core);
    }

    partial void OnMembersChanged()
    {
        Interlocked.Increment(ref nativePeerGeneration);
        PushNativeRoutes(Environment.TickCount64);
    }

    private void PushNativeRoutes(long now)
    {
        var core = nativeTxCore;
        if (core == null || !nativeTxRunning) return;
        var conns = Volatile.Read(ref snapshot);
        var routes = new NativeAudioCoreInterop.SsAudioTxRoute[conns.Length];
        int n = 0, voiceOnly = 0;
        foreach (var c in conns)
        {
            if (c.IsMe) continue;
            if (!c.TryBuildNativeTxRoute(now, IsDualModeSocket && HasLocalIPv6, nativeTxSinceTick, out var route)) continue;
            if (route.VoiceOnlyTtlMs > 0) voiceOnly++;
            routes[n++] = route;
        }
        core.SetTxUdpRoutes(routes, n, ++nativeRouteGeneration);
        Volatile.Write(ref nativeTxVoiceOnlyRoutes, voiceOnly);
        bool want = voiceOnly > 0;
        if (want != nativeTxVoiceOnlyEnabled)
        {
            if (core.SetTxVoiceOnly(want)) Volatile.Write(ref nativeTxVoiceOnlyEnabled, want);
            else Interlocked.Increment(ref nativeTxVoiceOnlySetFailures);
        }
    }
}
