/*
 * Reads a peer's arrival history (send and receive timestamp pairs) for a named stream, preferring
 * the native receive core and otherwise using the playback mixer's per-stream history. The native
 * path applies only while the native core and native monitor BGM are active and the client maps
 * the name to a native peer index. PeerAudioStatusCapture separately packs settings and monitor
 * state into a PeerAudioStatus with an increasing sequence number.
 */
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// 相手の到来記録（送信元時刻, 受信時刻）を読む共通取得口。
/// <para>相手が自分のネイティブ受信コアに居れば、そちらから取得する。
/// それ以外は個別ミキサで受けた直近の履歴を返す。</para>
/// </summary>
internal static class PeerArrivalSource
{
    /// <summary>
    /// Native tells which source filled the snapshot; on the mixer path the anchor is the stream's
    /// first arrival.
    /// </summary>
    public readonly record struct Snapshot(
        AudioStream.ArrivalSample[] Samples,
        bool HasAnchor,
        long AnchorSendTs,
        long AnchorRecvTs,
        long LatestSendTs,
        long LatestRecvTs,
        bool Native);

    /// <summary>1 回の取得の既定サンプル数。</summary>
    public const int DefaultSamples = 512;

    public static bool TryRead(string streamName, int maxSamples, out Snapshot snapshot)
    {
        snapshot = default;
        // Raised to one so the native row buffer is never empty.
        if (maxSamples < 1) maxSamples = 1;

        if (TryNativePeer(streamName, out int nativeIndex, out NativeAudioCoreBridge? nativeCore))
        {
            NativeAudioCoreInterop.SsAudioPeerArrival[] rows = new NativeAudioCoreInterop.SsAudioPeerArrival[maxSamples];
            // If the native read fails, control falls through to the mixer history instead of
            // returning false.
            if (nativeCore!.TryReadPeerArrivals(nativeIndex, rows, out NativeAudioCoreInterop.SsAudioPeerArrivalInfo info))
            {
                // Clamping the reported count keeps a negative or oversized value from overrunning
                // rows.
                int count = Math.Clamp(info.Count, 0, rows.Length);
                AudioStream.ArrivalSample[] samples
                    = new AudioStream.ArrivalSample[count];
                for (int i = 0; i < count; i++)
                    samples[i] = new AudioStream.ArrivalSample(rows[i].SendTsUs, rows[i].RecvUs);
                snapshot = new Snapshot(samples, info.AnchorValid != 0,
                    info.AnchorSendTsUs, info.AnchorRecvUs,
                    info.LatestSendTsUs, info.LatestRecvUs, true);
                return true;
            }
        }

        AudioStream? stream = SessionManager.Instance.PlaybackAudioMixer?.GetStream(streamName);
        if (stream == null) return false;
        AudioStream.ArrivalSample[] all = stream.GetArrivalSamples();
        // Keeps the newest maxSamples entries: with 600 recorded and 512 requested, the first 88
        // are dropped.
        AudioStream.ArrivalSample[] latest = all.Length <= maxSamples
            ? all : all.AsSpan(all.Length - maxSamples).ToArray();
        snapshot = new Snapshot(latest, stream.HasArrivalAnchor, stream.FirstArrivalSendTs,
            stream.FirstArrivalRecvTs, stream.LatestArrivalSendTs,
            stream.LatestArrivalRecvTs, false);
        return true;
    }

    /// <summary>
    /// Resets the anchor on both sources when present, not only the one TryRead would read.
    /// </summary>
    public static void ResetAnchor(string streamName)
    {
        if (TryNativePeer(streamName, out int nativeIndex, out NativeAudioCoreBridge? nativeCore))
            nativeCore!.ResetPeerArrivalAnchor(nativeIndex);
        SessionManager.Instance.PlaybackAudioMixer?.GetStream(streamName)?.ResetArrivalAnchor();
    }

    public static bool IsNative(string streamName)
        => TryNativePeer(streamName, out _, out _);

    static bool TryNativePeer(string streamName, out int index,
        out NativeAudioCoreBridge? core)
    {
        index = -1;
        core = null;
        AsioManager? manager = AsioManager.InstanceOrNull;
        NativeAudioCoreBridge? nativeCore = manager?.NativeCore;
        RabbitHoleClient? client = SessionManager.Instance.Client;
        if (nativeCore == null || client == null || !manager!.IsNativeMonitorBgmActive)
            return false;
        if (!client.TryGetNativePeerIndex(streamName, out index))
            return false;
        core = nativeCore;
        return true;
    }
}

internal static class PeerAudioStatusCapture
{
    /// <summary>
    /// Seeded from the current UTC ticks; each Capture increments it atomically, giving distinct
    /// increasing values.
    /// </summary>
    static long sequence = DateTime.UtcNow.Ticks;

    public static PeerAudioStatus Capture()
    {
        AppSetting settings = AppSetting.Instance;
        AppSetting.SessionSetting session = settings.sessionSetting;
        AudioEngine engine = AudioEngine.Instance;
        BackendStatus status = engine.MonitorStatus;
        bool running = engine.MonitorState == AudioBackendState.Running;
        NetworkConnectionInfo network = NetworkConnectionMonitor.Current;
        // NaN or infinite levels become 0; others are clamped to [0, 1].
        float reverbSend = float.IsFinite(session.micReverbSendToMonitor)
            ? Math.Clamp(session.micReverbSendToMonitor, 0f, 1f) : 0f;
        // Rate and block size are 0 unless running. Wi-Fi signal is -1 off Wi-Fi and clamped to
        // -1..100, so the sbyte cast cannot wrap.
        return new PeerAudioStatus
        {
            Sequence = Interlocked.Increment(ref sequence),
            InputMode = PeerAudioStatus.EncodeMode(settings.ResolvedMonitorBackend),
            Running = running,
            MicMuted = SessionManager.Instance.MicMuted,
            MicSendEnabled = session.isSendVoice,
            ReverbEnabled = session.micChannelStrip.reverbEnabled
                && session.sendReverb.enabled
                && session.sendReverb.wetGain > 0f
                && reverbSend > 0f,
            ReverbSend = reverbSend,
            SampleRate = running ? Math.Clamp(status.EffectiveSampleRate, 0, 768_000) : 0,
            CaptureBlockSamples = running ? Math.Clamp(status.CaptureQuantumFrames, 0, ushort.MaxValue) : 0,
            NetKind = (byte)network.Kind,
            WifiSignalPercent = (sbyte)(network.Kind == NetworkKind.Wifi
                ? Math.Clamp(network.WifiSignalPercent, -1, 100) : -1)
        };
    }
}
