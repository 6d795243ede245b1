/*
 * Serves one plugin connection over a named pipe and moves audio both ways through two
 * shared-memory rings. DAW input read from the VstToApp ring is metered and fed to the send,
 * self-monitor and broadcast mixers, and playback mixer output is written into the AppToVst ring
 * for the plugin to play. RunAsync reads pipe messages. A Hello creates the AppToVst ring, replies
 * with Welcome and starts a dedicated thread that opens the VstToApp ring and loops over
 * RunNativeVstStep, ReadVstInputPeak and WriteAppOutputToVstRing. When AsioManager reports native
 * VST capture for the primary session, the loop hands both rings to it and only watches its
 * generation, falling back to the managed path after a refusal. ringLock guards the rings and
 * their counter state across the pipe task, the audio thread and outside callers, and DisposeAsync
 * stops the thread before releasing the rings.
 */
using System.Buffers;
using System.IO.Pipes;

namespace PribeZa.VstBridge;

public sealed partial class VstBridgeSession : IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync disconnects and disposes this pipe, which makes the loop condition in RunAsync
    /// fail and ends the session.
    /// </summary>
    private readonly NamedPipeServerStream pipe;
    /// <summary>
    /// Guards both rings and the state tied to their counters: the prefill flag, the last plugin
    /// read frame, the resample positions and the scratch buffers. The pipe task, the audio thread,
    /// the snapshot readers and the stem writer therefore only touch a ring while it is alive.
    /// </summary>
    private readonly object ringLock = new();
    /// <summary>
    /// Serializes writes to the pipe. Pong and Welcome are sent from the message loop while
    /// SendTrackStatusAsync can run from another caller, and two messages must not interleave on
    /// the stream.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    /// <summary>
    /// The plugin side creates the VstToApp ring and the monitor thread only opens it. The AppToVst
    /// ring is created here when Hello arrives.
    /// </summary>
    private SharedMemoryAudioRing? vstToAppRing;
    private SharedMemoryAudioRing? appToVstRing;
    /// <summary>
    /// Read and written with Volatile because DisposeAsync sets it from another thread to release a
    /// monitor loop that is blocked on it.
    /// </summary>
    private System.Threading.EventWaitHandle? vstWroteEvent;
    /// <summary>
    /// Grows on demand and is never shrunk during a session, so its Length can exceed the current
    /// block. Code indexes it by frame counts, not by Length.
    /// </summary>
    private float[] readBuffer = [];
    /// <summary>App 送信ミキサーのヘルツに合わせたブロック。</summary>
    private float[] appRateInputBuffer = [];
    /// <summary>
    /// Float block destined for the AppToVst ring; like readBuffer it only grows.
    /// </summary>
    private float[] writeBuffer = [];
    /// <summary>
    /// Holds one chunk of input converted to 16-bit PCM before it is copied into a pooled or fresh
    /// packet.
    /// </summary>
    private byte[] pcm16Buffer = [];
    /// <summary>
    /// This buffer, drainPcmBuffer and sendMicGainBuffer are reallocated to the exact byte count
    /// whenever that count changes. Their readers take the bound from the array length:
    /// ResetAudioPacket sets DataLength from it, and the PCM converters limit reads by
    /// source.Length.
    /// </summary>
    private byte[] appOutputPcmBuffer = [];
    private byte[] drainPcmBuffer = [];
    private byte[] sendMicGainBuffer = [];
    /// <summary>
    /// Rotating packet pools, one for input chunks and one for mixed send packets; see
    /// LingerPacketRing.
    /// </summary>
    private readonly LingerPacketRing micPacketRing = new();
    private readonly LingerPacketRing mixedPacketRing = new();
    /// <summary>
    /// One packet object reused for every gain-adjusted send packet, so each result of
    /// CreateSendMicPacket stays valid only until the next call.
    /// </summary>
    private AudioPacket? sendMicGainPacket;
    /// <summary>
    /// Fractional read positions carried between blocks by the two resamplers. Each is reset to 0
    /// when the rate it was set up for changes.
    /// </summary>
    private double vstInputResamplePosition;
    private uint vstInputResampleRate;
    private double appOutputResamplePosition;
    private uint appOutputResampleTargetRate;
    /// <summary>
    /// AppToVst read counter last taken as a baseline. The difference to the current read counter
    /// shows whether the plugin consumed anything since then.
    /// </summary>
    private ulong lastPluginReadFrame;
    /// <summary>
    /// False until the first successful write after the ring appeared or after a return from native
    /// capture. While it is false, the next write fills to the whole target level instead of
    /// topping up.
    /// </summary>
    private bool appToVstRingPrefilled;
    /// <summary>
    /// Counts consecutive audio passes that had nothing to write and saw no plugin consumption; it
    /// is compared against DrainAfterZeroReps.
    /// </summary>
    private int consecutiveZeroConsumed;
    /// <summary>再生する音がこの周期数続けて無い時だけ、ミキサーを空に読み捨てる。<see cref="WriteAppOutputToVstRing"/> を参照。</summary>
    private const int DrainAfterZeroReps = 20;
    /// <summary>
    /// Created in StartRingMonitor, then cancelled and disposed in DisposeAsync; its token ends the
    /// monitor loop.
    /// </summary>
    private System.Threading.CancellationTokenSource? monitorCts;
    private System.Threading.Thread? monitorThread;
    /// <summary>
    /// Sequence number for mixed send packets. It is incremented before use and wraps from 65535 to
    /// 0.
    /// </summary>
    private ushort packetCounter;
    /// <summary>attach 済みのネイティブ世代。0 は未取得。</summary>
    private int nativeAttachedGeneration;
    /// <summary>ネイティブへの移行を断念した世代。これに一致する間は接続し直さない。</summary>
    private int nativeRefusedGeneration;
    /// <summary><see cref="System.Environment.TickCount64"/> の基準。これを過ぎるまで attach し直さない。</summary>
    private long nativeNextAttachAtMs;
    /// <summary>直近の連続した attach 失敗回数。成功で 0 に戻す。</summary>
    private int nativeAttachFailures;
    /// <summary>ネイティブへ完全に移行した後は、音声スレッドは変更通知を待つだけにする。</summary>
    private const int NativeIdleWaitMs = 50;
    /// <summary>連続で attach に失敗したらこの回数で C# の経路へ倒す。</summary>
    private const int NativeAttachMaxRetries = 3;
    /// <summary>
    /// Process-wide flag set through Interlocked.Exchange, so the missing send mixer warning is
    /// logged at most once across all sessions.
    /// </summary>
    private static int missingSendMixerLogged;

    /// <summary>
    /// Bounds only the reads made before Hello arrives; later reads depend on the caller's token
    /// alone.
    /// </summary>
    internal static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Caps a single read from the VstToApp ring; anything the plugin wrote beyond 4096 frames is
    /// left for the next pass. It is also the upper bound on LingerPacketRing slot counts.
    /// </summary>
    public const int MaxInputFramesPerRead = 4096;

    public VstBridgeSession(NamedPipeServerStream pipe)
    {
        this.pipe = pipe;
        // 32 hex digits without dashes. The first 8 characters tag log lines and the thread name,
        // and the full id is part of the shared-memory and event names.
        SessionId = Guid.NewGuid().ToString("N");
        ConnectedAt = DateTimeOffset.Now;
        LastSeenAt = ConnectedAt;
    }

    public string SessionId { get; }
    public DateTimeOffset ConnectedAt { get; }
    public DateTimeOffset LastSeenAt { get; private set; }
    public bool IsConnected => pipe.IsConnected;
    /// <summary>
    /// Decided by the service, so it can change while the session runs; the audio paths check it
    /// again on every pass.
    /// </summary>
    public bool IsPrimaryAudioSession => VstBridgeService.Instance.IsPrimaryAudioSession(this);
    public int HelloProtocolVersion { get; private set; } = 1;
    public int Track { get; private set; }
    /// <summary>
    /// Track 0 is also the value an invalid or missing Hello track falls back to.
    /// </summary>
    public bool IsMixTrack => Track == 0;
    public bool HasHello { get; private set; }
    public uint HelloSampleRate { get; private set; }
    /// <summary>
    /// Nonzero while native capture holds the rings. The audio thread writes the generation with
    /// Volatile so that other threads read a current value.
    /// </summary>
    public bool IsNativeOwned => Volatile.Read(ref nativeAttachedGeneration) != 0;
    /// <summary>
    /// The three switches stay null until the first PluginSwitches message arrives.
    /// </summary>
    public bool? PluginSendToApp { get; private set; }
    public bool? PluginReturnFromApp { get; private set; }
    public bool? PluginDryThrough { get; private set; }

    public float InputPeak { get; private set; }
    public int LastReadFrames { get; private set; }
    public ulong TotalReadFrames { get; private set; }
    /// <summary>プラグイン入力を App 送信ミキサーへ渡した総フレーム数。</summary>
    public ulong TotalSentFrames { get; private set; }
    /// <summary>プラグイン入力を送信コールバックへ渡したパケット総数。</summary>
    public ulong TotalSentPackets { get; private set; }
    public ulong TotalReturnFrames { get; private set; }

    /// <summary>
    /// Built under ringLock, so all counters come from one moment and the ring cannot be disposed
    /// halfway through the read. It is null before the ring is opened and after DisposeAsync.
    /// </summary>
    public RingSnapshot? VstToAppRingSnapshot
    {
        get
        {
            lock (ringLock)
            {
                if (vstToAppRing is null) return null;
                return new RingSnapshot(
                    true, vstToAppRing.SampleRate, vstToAppRing.Channels,
                    vstToAppRing.CapacityFrames, vstToAppRing.WriteFrame,
                    vstToAppRing.ReadFrame, vstToAppRing.Xruns);
            }
        }
    }

    /// <summary>
    /// Same view as VstToAppRingSnapshot, for the ring the app writes and the plugin reads.
    /// </summary>
    public RingSnapshot? AppToVstRingSnapshot
    {
        get
        {
            lock (ringLock)
            {
                if (appToVstRing is null) return null;
                return new RingSnapshot(
                    true, appToVstRing.SampleRate, appToVstRing.Channels,
                    appToVstRing.CapacityFrames, appToVstRing.WriteFrame,
                    appToVstRing.ReadFrame, appToVstRing.Xruns);
            }
        }
    }

    // ---- 再送専用モード: Stem トラック、本音記録とセットで使う ----

    /// <summary>
    /// Stem トラックの再送先 (App -> VST) リングの形式を返す。
    /// リングが未接続の間は null (この間の音は捨ててよい)。
    /// </summary>
    internal (uint sampleRate, uint channels, uint capacityFrames)? GetStemRingFormat()
    {
        // Read under the lock so the three values come from the same ring instance.
        lock (ringLock)
        {
            if (appToVstRing is null) return null;
            return (appToVstRing.SampleRate, appToVstRing.Channels, appToVstRing.CapacityFrames);
        }
    }

    /// <summary>
    /// Stem の音を再送リングへ書く (ロック内)。
    /// この 1 ブロックは本音トラックの録音と同じロック内に来るので、区間が揃う。
    /// 戻りは実際に書けた (バスへ渡せた) フレーム数。
    /// </summary>
    internal int TryWriteStemToRing(float[] interleaved, int frames)
    {
        lock (ringLock)
        {
            if (appToVstRing is null) return 0;
            // WriteInterleaved may accept fewer frames than requested, and callers see that in the
            // return value. The count is added to TotalReturnFrames, the same total the managed
            // return path uses.
            var written = appToVstRing.WriteInterleaved(interleaved, 0, frames);
            TotalReturnFrames += (ulong)written;
            return written;
        }
    }

    /// <summary>
    /// Reads and dispatches messages one at a time until ct is cancelled, the pipe disconnects or a
    /// read yields null.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Linked token that cancels with ct or after HelloTimeout, whichever comes first.
        using var helloDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        helloDeadline.CancelAfter(HelloTimeout);

        while (!ct.IsCancellationRequested && pipe.IsConnected)
        {
            // Before Hello, a client that sends nothing is dropped after 10 s. After Hello, reads
            // wait until ct is cancelled or the pipe closes.
            var read = HasHello ? ct : helloDeadline.Token;
            var message = await VstBridgeProtocol.ReadMessageAsync(pipe, read).ConfigureAwait(false);
            if (message is null) break;

            // Updated only for complete messages, so it marks the last time the plugin was heard
            // from.
            LastSeenAt = DateTimeOffset.Now;
            await HandleMessageAsync(message, ct).ConfigureAwait(false);
        }
    }

    private async Task SendMessageAsync(VstBridgeProtocol.MessageType type, byte[] payload, CancellationToken ct)
    {
        // The wait honors ct, and a caller cancelled while waiting never acquires the lock and so
        // never releases it.
        await sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await VstBridgeProtocol.WriteMessageAsync(pipe, type, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            sendLock.Release();
        }
    }

    private Task SendWelcomeAsync(CancellationToken ct)
    {
        var welcome = new VstBridgeProtocol.WelcomePayload(
            SessionId,
            2);
        var payload = VstBridgeProtocol.ToJsonPayload(welcome);
        return SendMessageAsync(VstBridgeProtocol.MessageType.Welcome, payload, ct);
    }

    internal async Task SendTrackStatusAsync(VstBridgeProtocol.TrackStatusPayload payload)
    {
        // Returns early when the pipe is already gone. A pipe that breaks during the write still
        // throws, and the catch below handles it.
        if (!pipe.IsConnected) return;
        try
        {
            var body = VstBridgeProtocol.ToJsonPayload(payload);
            // Uses CancellationToken.None, so a status push waits behind any send in progress
            // instead of being aborted by the session token.
            await SendMessageAsync(
                VstBridgeProtocol.MessageType.TrackStatus,
                body,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // パイプが途中で切れたら次の配信で追いつく。ここでは握りつぶしてよい。
        }
    }

    private async Task HandleMessageAsync(VstBridgeProtocol.Message message, CancellationToken ct)
    {
        switch (message.Type)
        {
            case VstBridgeProtocol.MessageType.Hello:
                // The payload may deserialize to null, and each field below then takes its
                // fallback.
                var hello = VstBridgeProtocol.FromJsonPayload<VstBridgeProtocol.HelloPayload>(message.Payload);
                var helloTrack = hello?.Track ?? 0;
                // Unknown track numbers fall back to 0, the mix track.
                Track = VstTrack.IsValid(helloTrack) ? helloTrack : 0;
                // A missing version, or any value below 1, counts as 1.
                HelloProtocolVersion = Math.Max(
                    1,
                    hello?.ProtocolVersion ?? 1);
                HelloSampleRate = hello?.SampleRate ?? 0;
                HasHello = true;
                // The ring is created, the service notified and Welcome sent in this order, so the
                // AppToVst ring exists before Welcome reaches the plugin. On a repeated Hello,
                // CreateAppToVstRing and StartRingMonitor return early, and only the fields and
                // notifications repeat.
                CreateAppToVstRing(hello);
                VstBridgeService.Instance.OnSessionHello(this);
                await SendWelcomeAsync(ct).ConfigureAwait(false);
                StartRingMonitor();
                break;

            case VstBridgeProtocol.MessageType.TrackSelect:
                // プラグイン側でトラックを切り替えた。リングは作り直さない。
                var select = VstBridgeProtocol.FromJsonPayload<VstBridgeProtocol.TrackSelectPayload>(message.Payload);
                // Null, invalid or unchanged tracks are ignored, so the service is notified only
                // when the track really switches.
                if (select is not null && VstTrack.IsValid(select.Track) && select.Track != Track)
                {
                    Track = select.Track;
                    VstBridgeService.Instance.OnSessionTrackChanged(this);
                }
                break;

            case VstBridgeProtocol.MessageType.PluginSwitches:
                var sw = VstBridgeProtocol.FromJsonPayload<VstBridgeProtocol.PluginSwitchesPayload>(message.Payload);
                // Logs and notifies only when one of the three switches differs from the stored
                // value. The first message always counts as different because the properties start
                // as null.
                if (sw is not null
                    && (PluginSendToApp != sw.SendToApp
                        || PluginReturnFromApp != sw.ReturnFromApp
                        || PluginDryThrough != sw.DryThrough))
                {
                    PluginSendToApp = sw.SendToApp;
                    PluginReturnFromApp = sw.ReturnFromApp;
                    PluginDryThrough = sw.DryThrough;
                    AppLog.Info(
                        "VstBridge",
                        $"プラグインのスイッチ: session={SessionId[..8]}, track={VstTrack.GetName(Track)}, " +
                        $"send={OnOff(sw.SendToApp)}, return={OnOff(sw.ReturnFromApp)}, dry={OnOff(sw.DryThrough)}");
                    VstBridgeService.Instance.OnSessionSwitchesChanged(this);
                }
                break;

            case VstBridgeProtocol.MessageType.Ping:
                // Echoes the ping payload back unchanged.
                await SendMessageAsync(VstBridgeProtocol.MessageType.Pong, message.Payload, ct).ConfigureAwait(false);
                break;

            case VstBridgeProtocol.MessageType.Disconnect:
                // Disposal disconnects the pipe, so RunAsync exits at its next loop check.
                await DisposeAsync().ConfigureAwait(false);
                break;
        }
    }

    private static string OnOff(bool value) => value ? "ON" : "OFF";

    public ValueTask DisposeAsync()
    {
        // Cancels first and then sets the plugin's event. A loop blocked on that event then wakes
        // at once and sees the cancellation instead of waiting out its timeout.
        try { monitorCts?.Cancel(); } catch { /* ignore */ }
        try { Volatile.Read(ref vstWroteEvent)?.Set(); } catch { /* ignore */ }

        var monitor = monitorThread;
        // The join is skipped when disposal runs on the monitor thread itself, which would
        // otherwise wait on itself. The join is bounded to 1 s.
        if (monitor != null && !ReferenceEquals(monitor, Thread.CurrentThread))
        {
            try { monitor.Join(millisecondsTimeout: 1000); } catch { /* ignore */ }
        }

        // Rings are released under ringLock. A monitor iteration still running after the join
        // timed out either finishes its locked section first or finds the rings null.
        lock (ringLock)
        {
            try { vstToAppRing?.Dispose(); } catch { /* ignore */ }
            try { appToVstRing?.Dispose(); } catch { /* ignore */ }
            vstToAppRing = null;
            appToVstRing = null;
            appToVstRingPrefilled = false;
            lastPluginReadFrame = 0;
            consecutiveZeroConsumed = 0;

            // Clearing buffers, pools and resample state makes any later ring start from scratch.
            readBuffer = [];
            appRateInputBuffer = [];
            writeBuffer = [];
            pcm16Buffer = [];
            appOutputPcmBuffer = [];
            drainPcmBuffer = [];
            sendMicGainBuffer = [];
            sendMicGainPacket = null;
            micPacketRing.Clear();
            mixedPacketRing.Clear();
            vstInputResamplePosition = 0;
            vstInputResampleRate = 0;
            appOutputResamplePosition = 0;
            appOutputResampleTargetRate = 0;
        }

        monitorCts?.Dispose();
        monitorCts = null;
        monitorThread = null;

        try { pipe.Disconnect(); } catch { /* ignore */ }
        try { pipe.Dispose(); } catch { /* ignore */ }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns the packet to enqueue on the send mixer with mic volume already applied. The source
    /// stays untouched because other mixers share it.
    /// </summary>
    private AudioPacket CreateSendMicPacket(AudioPacket source, float micVolume)
    {
        // A volume within 0.0001 of 1 returns the source itself, with no copy.
        if (Math.Abs(micVolume - 1f) < 0.0001f) return source;

        var dataLength = source.DataByteLength;
        if (sendMicGainBuffer.Length != dataLength)
            sendMicGainBuffer = new byte[dataLength];

        Buffer.BlockCopy(source.Data, 0, sendMicGainBuffer, 0, dataLength);
        Pcm16Audio.ApplyGain(sendMicGainBuffer, micVolume);

        // The packet object is created once and then repointed on each call. ResetAudioPacket
        // zeroes the statistics, so they are copied from the source afterwards.
        var result = sendMicGainPacket ??= new AudioPacket(sendMicGainBuffer, source.Channels);
        ResetAudioPacket(result, sendMicGainBuffer, source.Channels, source.Counter, source.Timestamp);
        result.DwellUs = source.DwellUs;
        result.RxPacketsTotal = source.RxPacketsTotal;
        result.UnderrunTotal = source.UnderrunTotal;
        result.SeqSkipTotal = source.SeqSkipTotal;
        result.ReceiveTimestamp = source.ReceiveTimestamp;
        return result;
    }

    private void CreateAppToVstRing(VstBridgeProtocol.HelloPayload? hello)
    {
        lock (ringLock)
        {
            // Returns early on a repeated Hello and keeps the ring the plugin may already have
            // opened.
            if (appToVstRing is not null) return;

            var settings = AppSetting.Instance;
            // The map name is derived from the session id and the direction, the same rule used
            // for the VstToApp ring and in the native attach.
            var name = SharedMemoryAudioRing.BuildMapName(SessionId, SharedMemoryAudioRing.Direction.AppToVst);
            var requestedRate = hello?.SampleRate ?? 0;
            var requestedChannels = hello?.Channels ?? 0;
            // Hello values take precedence; zero or missing values fall back to the ASIO settings,
            // at least 1. For example, a Hello rate of 0 with an ASIO rate of 48000 gives 48000.
            var rate = (uint)(requestedRate > 0 ? (int)requestedRate : Math.Max(1, settings.asioSetting.sampleRate));
            var channels = (uint)(requestedChannels > 0 ? (int)requestedChannels : Math.Max(1, settings.asioSetting.playChannels));

            appToVstRing = SharedMemoryAudioRing.Create(
                name, rate, channels, 48000);
        }
    }

    private void StartRingMonitor()
    {
        // A second call does not start a second thread.
        if (monitorThread is not null) return;

        monitorCts = new System.Threading.CancellationTokenSource();
        // A background thread, so it does not keep the process alive on exit.
        var thread = new System.Threading.Thread(() => MonitorVstToAppRing(monitorCts.Token))
        {
            IsBackground = true,
            Name = $"LansaNor VST Bridge {SessionId[..8]}",
        };
        // The OS may refuse the priority change, and the thread then runs at normal priority.
        try { thread.Priority = ThreadPriority.Highest; } catch { /* ignore */ }
        monitorThread = thread;
        thread.Start();
    }

    /// <summary>
    /// Opens the VstToApp ring, then runs the audio loop until cancellation or loss of the ring.
    /// The opened wake-up event is passed back to the caller through wroteEvent.
    /// </summary>
    private void RunMonitorLoop(CancellationToken ct, ref System.Threading.EventWaitHandle? wroteEvent)
    {
        var vstToAppName = SharedMemoryAudioRing.BuildMapName(SessionId, SharedMemoryAudioRing.Direction.VstToApp);
        // Open is retried every 100 ms until it succeeds or ct is cancelled.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                lock (ringLock)
                {
                    if (vstToAppRing is null)
                        vstToAppRing = SharedMemoryAudioRing.Open(vstToAppName);
                }
                break;
            }
            catch
            {
                // WaitOne returns true once ct is cancelled, which leaves the method without a
                // ring.
                if (ct.WaitHandle.WaitOne(100)) return;
            }
        }

        // A null snapshot here means DisposeAsync released the ring in the meantime.
        if (VstToAppRingSnapshot is null) return;
        // VST 入力ブロックが来たら起こす通知。開けなければ今の 10 ms 周期のまま動く。
        var wroteEvtName = $"LansaNorVst.{SessionId}.VstWroteEvent";
        try
        {
            // Succeeds only if the plugin has already created the event; otherwise the loop falls
            // back to polling.
            if (System.Threading.EventWaitHandle.TryOpenExisting(wroteEvtName, out var evt))
            {
                wroteEvent = evt;
                Volatile.Write(ref vstWroteEvent, evt);
            }
        }
        catch (Exception)
        {
            /* ignore */
        }
        var wakeUp = wroteEvent;
        const long ConsumerIdleWriteWithoutReadMs = 1000;
        var lastObservedWriteFrame = 0UL;
        var lastConsumerProgressMs = long.MinValue / 2;
        // Starts far in the past so the first failure is logged at once. Halving long.MinValue
        // keeps now minus this value from overflowing.
        var lastMonitorErrorLogMs = long.MinValue / 2;
        var suppressedMonitorErrors = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // True while native capture owns the rings, or while an attach is pending or
                // backing off. RunNativeVstStep has then already waited where needed, and continue
                // also skips the wait at the end of the loop.
                if (RunNativeVstStep(ct)) continue;
                // False means the VstToApp ring is gone, which ends the thread.
                if (!ReadVstInputPeak(out var readCounters)) break;
                var observedWriteFrame = readCounters.WriteFrame;
                var ringNowMs = Environment.TickCount64;
                if (observedWriteFrame != lastObservedWriteFrame
                    && ringNowMs - lastConsumerProgressMs >= ConsumerIdleWriteWithoutReadMs)
                {
                    lastObservedWriteFrame = observedWriteFrame;
                    lastConsumerProgressMs = ringNowMs;
                }
                // Sizes the return block to the last input block, or to 10 ms at the mixer rate
                // when nothing was read, for example 480 frames at 48 kHz.
                var hintFrames = LastReadFrames > 0 ? LastReadFrames : Math.Max(1, AudioMixer.SampleRate / 100);
                WriteAppOutputToVstRing(hintFrames);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // 音声ループから例外が漏れると VST 中継が止まるが、原因が見えなくなる。
                // 同じ失敗の連続でログが溢れないよう、直近 1 秒の集計に丸める。
                var now = Environment.TickCount64;
                // At most one warning per second. Failures in between are only counted and
                // reported with the next warning.
                if (now - lastMonitorErrorLogMs >= 1000L)
                {
                    AppLog.Warn("VstBridge", $"monitor iteration failed: session={SessionId}, suppressed={suppressedMonitorErrors}", ex);
                    lastMonitorErrorLogMs = now;
                    suppressedMonitorErrors = 0;
                }
                else
                {
                    suppressedMonitorErrors++;
                }
                // A short pause keeps a repeating failure from spinning the thread, and
                // cancellation during the pause ends the loop.
                if (ct.WaitHandle.WaitOne(10)) break;
                continue;
            }

            if (wakeUp is not null)
            {
                // Wakes when the plugin signals new input, or after 50 ms at most. Without the
                // event, the loop polls every 10 ms instead.
                wakeUp.WaitOne(NativeIdleWaitMs);
                if (ct.IsCancellationRequested) return;
            }
            else if (ct.WaitHandle.WaitOne(10)) break;
        }
    }

    /// <summary>
    /// ネイティブ取り込みへの移行と、移行済みの間の監視を 1 回ぶん行う。
    /// 戻り値が true のときは、通常の読み戻し処理を今回は行わない。
    /// </summary>
    private bool RunNativeVstStep(CancellationToken ct)
    {
        var native = AsioManager.InstanceOrNull;
        var nativeActive = native?.IsNativeVstActive == true;
        // Native capture is wanted only while the core reports it active, this session is primary
        // and VST monitoring is on.
        var wantsNative = nativeActive
            && IsPrimaryAudioSession
            && AudioEngine.Instance.IsMonitorVst;

        if (!wantsNative)
        {
            // When leaving native capture, the method detaches with a reason, clears the
            // generation and resets the return counters, so the managed path restarts from the
            // ring's current position.
            if (nativeAttachedGeneration != 0)
            {
                native?.DetachNativeVst(SessionId, nativeActive ? "primary でなくなった" : "コアの停止");
                Volatile.Write(ref nativeAttachedGeneration, 0);
                ResetManagedReturnState();
                AppLog.Info("VstBridge",
                    $"ネイティブから C# の経路へ戻しました: session={SessionId[..8]}");
            }
            return false;   // 通常経路へ
        }

        // ネイティブ取り込みの世代が変わった (再構築 / VST 終了) ら、張り直しを促す。
        var generation = native!.NativeVstGeneration;
        // Already attached to the current generation, so it only waits idly and skips the managed
        // path.
        if (nativeAttachedGeneration == generation)
        {
            ct.WaitHandle.WaitOne(NativeIdleWaitMs);
            return true;
        }

        var nowMs = Environment.TickCount64;
        var ring = VstToAppRingSnapshot;
        // Waits without attaching while this generation is refused, while a backoff is running, or
        // before the VstToApp ring is open, because its format is needed for the attach.
        if (generation == nativeRefusedGeneration
            || nowMs < nativeNextAttachAtMs
            || ring is null)
        {
            ct.WaitHandle.WaitOne(NativeIdleWaitMs);
            return true;
        }
        if (nativeAttachedGeneration != 0)
        {
            // 別世代へ張り付いていたので、いったん外してから張り直す。
            Volatile.Write(ref nativeAttachedGeneration, 0);
        }

        var vstToAppName = SharedMemoryAudioRing.BuildMapName(SessionId, SharedMemoryAudioRing.Direction.VstToApp);
        var appToVstName = SharedMemoryAudioRing.BuildMapName(SessionId, SharedMemoryAudioRing.Direction.AppToVst);
        var wroteEvent = $"LansaNorVst.{SessionId}.VstWroteEvent";
        // The core receives both ring names, the event name and the input format. It returns the
        // generation it actually attached to, which is the value stored.
        if (native.AttachNativeVst(SessionId, vstToAppName, appToVstName, wroteEvent,
            (int)ring.SampleRate, (int)ring.Channels,
            out var attachedGeneration, out var nativeResult, out var nativeDetail))
        {
            Volatile.Write(ref nativeAttachedGeneration, attachedGeneration);
            nativeAttachFailures = 0;
            // ネイティブ側が処理するので、C# 側の計測値は参照されないようにしておく。
            LastReadFrames = 0;
            InputPeak = 0f;
            AppLog.Info("VstBridge",
                $"DAW の音声をネイティブへ渡しました: session={SessionId[..8]}, " +
                $"{ring.SampleRate}Hz/{ring.Channels}ch");
            return true;
        }

        // Result -3 retries after 200 ms and does not count as a failure.
        if (nativeResult == -3)
        {
            nativeNextAttachAtMs = nowMs + 200L;
            return true;
        }

        nativeAttachFailures++;
        // Result -7 refuses at once and is reported as unsupported_format. Any other failure backs
        // off 500 ms, and the NativeAttachMaxRetries-th consecutive failure refuses. A refusal
        // lasts until the core's generation changes.
        if (nativeResult == -7 || nativeAttachFailures >= NativeAttachMaxRetries)
        {
            nativeRefusedGeneration = generation;
            nativeAttachFailures = 0;
            AppLog.Warn("VstBridge",
                $"DAW の音声をネイティブへ渡せないので C# の経路へ切り替えます: session={SessionId[..8]}, {nativeDetail}");
            AudioEngine.Instance.RequestVstManagedFallback(
                nativeResult == -7 ? "unsupported_format" : "attach_retry",
                $"DAW とつなげません: {nativeDetail}");
        }
        else
        {
            nativeNextAttachAtMs = nowMs + 500L;
        }
        return true;
    }

    /// <summary>
    /// ネイティブへ移った場合と、C# の経路へ戻る場合の差分を読み戻しの管理から捨てる。
    /// 戻った直後にこの状態が残っていると、プリフィルの再生や排水が誤った進捗の上で走る。
    /// </summary>
    private void ResetManagedReturnState()
    {
        lock (ringLock)
        {
            appToVstRingPrefilled = false;
            // Taking the current read counter as the baseline keeps frames the plugin read during
            // native operation from counting as managed consumption. Clearing the prefill flag
            // makes the next write a fresh fill.
            lastPluginReadFrame = appToVstRing?.ReadFrame ?? 0;
            consecutiveZeroConsumed = 0;
        }
    }

    /// <summary>
    /// Raises the thread priority and tries the MMCSS task "Pro Audio" first, then "Audio". The
    /// caller owns the returned registration and disposes it to revert.
    /// </summary>
    private MmcssRegistration? ConfigureCurrentMonitorThread()
    {
        try
        {
            // Two real-time voices share one worker: DAW -> App input and App -> DAW output.
            System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }
        catch
        {
            // Thread priority improves scheduling, but processing must continue if not allowed.
        }
        return MmcssRegistration.TryRegister("Pro Audio", "Audio");
    }

    private bool ReadVstInputPeak(out RingCounters counters)
    {
        lock (ringLock)
        {
            counters = default;
            if (vstToAppRing is null) return false;

            // Frames written but not yet read, capped at MaxInputFramesPerRead.
            var frames = (int)Math.Min(vstToAppRing.WriteFrame - vstToAppRing.ReadFrame, MaxInputFramesPerRead);
            if (frames <= 0)
            {
                // With no new input the meters drop to zero and silence is pushed as the UI peak.
                LastReadFrames = 0;
                InputPeak = 0f;
                if (IsPrimaryAudioSession && AudioEngine.Instance.IsMonitorVst)
                    SessionManager.Instance.PushMicInputPeak(0f, 0f, SessionManager.Instance.MicInputIsStereo);
                counters = new RingCounters(vstToAppRing.WriteFrame, vstToAppRing.ReadFrame, vstToAppRing.Xruns);
                return true;
            }

            // checked makes an oversized frame-times-channel product throw instead of wrapping
            // around.
            var sampleCount = checked(frames * (int)vstToAppRing.Channels);
            if (readBuffer.Length < sampleCount)
                readBuffer = new float[sampleCount];

            var readFrames = vstToAppRing.ReadInterleaved(readBuffer, 0, frames);
            LastReadFrames = readFrames;
            TotalReadFrames += (ulong)readFrames;

            var channels = (int)vstToAppRing.Channels;
            var peakL = 0f;
            var peakR = 0f;
            var total = checked(readFrames * channels);
            for (var i = 0; i < total; i++)
            {
                var v = Math.Abs(readBuffer[i]);
                // Channel 0 feeds the left peak and every other channel feeds the right; with 4
                // channels, channels 1 to 3 all count as right. With mono input peakR stays 0, so
                // peak equals peakL.
                if ((i % channels) == 0)
                {
                    if (v > peakL) peakL = v; // ch0: 奇数チャンネル数でも取り逃さない
                }
                else if (v > peakR)
                    peakR = v;
            }
            var peak = Math.Max(peakL, peakR);
            InputPeak = peak;

            // Metering, the latency scope, voice capture and the send feed run only for the
            // primary session on the VST monitor path, and only while native capture is off.
            if (IsPrimaryAudioSession && AudioEngine.Instance.IsMonitorVst
                && AsioManager.InstanceOrNull?.IsNativeVstActive != true)
            {
                if (channels >= 2)
                    SessionManager.Instance.PushMicInputPeak(peakL, peakR, true);
                else
                    SessionManager.Instance.PushMicInputPeak(peak);
                MicLatencyMeasurement.FeedScopeSamples(
                    readBuffer, readFrames, channels, (int)vstToAppRing.SampleRate);
                WorldVoiceCapture.Feed(
                    readBuffer, readFrames, channels, (int)vstToAppRing.SampleRate);
                // During a latency measurement the input goes to the measurement instead of the
                // send mixers.
                if (MicLatencyMeasurement.IsActive)
                {
                    RunMicLatencyMeasurement(peak);
                }
                else
                {
                    FeedSendMixer(readFrames, channels, (int)vstToAppRing.SampleRate);
                }
            }

            // The counters are read after the read, so ReadFrame already includes this block.
            counters = new RingCounters(vstToAppRing.WriteFrame, vstToAppRing.ReadFrame, vstToAppRing.Xruns);
            return true;
        }
    }

    /// <summary>
    /// Emits a pulse into the playback mixer when one exists, then checks the peak scaled to the
    /// 16-bit range; 0.5 becomes 16383.
    /// </summary>
    private static void RunMicLatencyMeasurement(float inputPeak)
    {
        var mixer = SessionManager.Instance.PlaybackAudioMixer;
        if (mixer is not null)
            MicLatencyMeasurement.EmitPulseIfRequested(mixer.Channels, (int)AudioMixer.SampleRate);
        MicLatencyMeasurement.InspectMic((int)(inputPeak * 32767f));
    }

    private void FeedSendMixer(int frames, int sourceChannels, int sourceSampleRate)
    {
        if (frames <= 0 || sourceChannels <= 0) return;
        // プラグイン入力の送信パス。送信ミキサーは AudioMixer.SampleRate 実現済み。
        if (!IsPrimaryAudioSession) return;

        var settings = AppSetting.Instance;
        var localSend = settings.sessionSetting.isSendVoice;

        var gateway = SessionManager.Instance;
        var sendMixer = gateway.SendAudioMixer;
        if (sendMixer is null)
        {
            // Warns once per process, and only when a listener for captured audio exists.
            if (gateway.OnAudioCaptured is { } && Interlocked.Exchange(
                    ref missingSendMixerLogged, 1) == 0)
            {
                AppLog.Warn("VstBridge",
                    "送信ミキサーが無いため、DAW からの音を相手へ送れていません (ミキサー未確保)");
            }
            return;
        }

        if (gateway.OnAudioCaptured is null) return;
        var mixerSampleRate = Math.Max(1, (int)AudioMixer.SampleRate);

        var feedBuffer = readBuffer;
        var feedFrames = frames;
        // Resamples to the mixer rate when the plugin rate differs; 441 frames at 44.1 kHz become
        // about 480 at 48 kHz. The carried position restarts at 0 whenever the plugin rate
        // changes.
        if (sourceSampleRate > 0 && sourceSampleRate != mixerSampleRate)
        {
            if (vstInputResampleRate != (uint)sourceSampleRate)
            {
                vstInputResamplePosition = 0;
                vstInputResampleRate = (uint)sourceSampleRate;
            }

            feedFrames = ResampleFloatBlock(
                readBuffer, frames, sourceChannels, sourceSampleRate, mixerSampleRate,
                ref vstInputResamplePosition, ref appRateInputBuffer);
            feedBuffer = appRateInputBuffer;
        }
        if (feedFrames <= 0) return;

        // Processes in place. Without resampling, feedBuffer is readBuffer itself.
        if (MicVoiceChanger.IsEnabledInSettings)
            MicVoiceChanger.ProcessFloat(feedBuffer, 0, feedFrames, sourceChannels);

        // The stem tap receives the float block with mute and volume as parameters, before the PCM
        // mute below takes effect.
        VstStemTap.Instance.WriteMicInput(feedBuffer, feedFrames, sourceChannels,
                                          mixerSampleRate, gateway.MicMuted, gateway.MicVolume);

        // Splits the block into 10 ms chunks at the mixer rate; 1024 frames at 48 kHz become
        // chunks of 480, 480 and 64.
        var frameChunk = Math.Max(1, AudioMixer.SampleRate / 100);
        var sourceOffsetFrames = 0;
        var remainingFrames = feedFrames;
        while (remainingFrames > 0)
        {
            var chunkFrames = Math.Min(frameChunk, remainingFrames);
            var reusableByteCount = checked(chunkFrames * sourceChannels * 2);
            if (pcm16Buffer.Length < reusableByteCount)
                pcm16Buffer = new byte[reusableByteCount];
            ConvertFloatToPcm16(feedBuffer, sourceOffsetFrames, chunkFrames, sourceChannels, pcm16Buffer);
            // Muting zeroes the PCM after conversion, so every consumer below receives silence.
            if (gateway.MicMuted)
                Array.Clear(pcm16Buffer, 0, reusableByteCount);

            AudioPacket handoffPacket;
            byte[] micSeg;
            AudioPacket micPacket;
            // Uses a pooled packet when the pool matches this chunk size. Otherwise it makes a
            // fresh packet with its own copy, because pcm16Buffer is overwritten by the next
            // chunk.
            if (micPacketRing.TryRent(reusableByteCount, sourceChannels, chunkFrames, mixerSampleRate, out micSeg, out micPacket))
            {
                Buffer.BlockCopy(pcm16Buffer, 0, micSeg, 0, reusableByteCount);
                ResetAudioPacket(micPacket, micSeg, sourceChannels, 0, AudioPacket.NowUs);
                handoffPacket = micPacket;
            }
            else
            {
                handoffPacket = new AudioPacket(
                    pcm16Buffer.AsSpan(0, reusableByteCount).ToArray(), sourceChannels);
            }

            if (localSend)
            {
                // The stream volume stays at 1 because CreateSendMicPacket has already applied the
                // mic volume to the packet.
                sendMixer.EnsureLocalStream("mic").Volume = 1.0f;
                var sendPacket = CreateSendMicPacket(handoffPacket, gateway.MicVolume);
                sendMixer.EnqueuePacket("mic", sendPacket);
            }
            // The playback mixer receives the same packet object, with its stream volume set to
            // mic volume times monitor volume.
            if (SelfMonitorGate.IsOn(settings.sessionSetting))
            {
                var monitorVolume = settings.sessionSetting.selfMonitorVolume;
                var playback = gateway.PlaybackAudioMixer;
                if (playback is not null)
                {
                    playback.EnsureLocalStream("local").Volume =
                        gateway.MicVolume * monitorVolume;
                    playback.EnqueuePacket("local", handoffPacket);
                }
            }

            // 本人バスの制御は給電を止めるのではなくフェーダーだけを殺す。
            if (AudioEngine.Instance.ShouldFeedManagedBroadcastMixer
                && !MicLatencyMeasurement.SuppressSelfMonitor)
            {
                var broadcastSource = gateway.MicVolume;
                var broadcastMixer = gateway.BroadcastMixer;
                if (broadcastMixer is not null)
                {
                    broadcastMixer.EnsureLocalStream("local").Volume =
                        SelfOutputRouting.BroadcastGain(
                            broadcastSource,
                            settings.sessionSetting.selfBroadcastVolume,
                            settings.sessionSetting.selfMonitorMuted);
                    broadcastMixer.EnqueuePacket("local", handoffPacket);
                }
            }

            // Pulls one chunk of mixed send output and hands it to OnAudioCaptured. The mixed
            // packet has the send mixer's channel count, which can differ from the input's.
            if (LocalAudioSources.NeedsPeerSend(localSend))
            {
                var mixedChannels = sendMixer.Channels;
                var mixedByteCount = checked(chunkFrames * mixedChannels * 2);
                AudioPacket packet;
                if (mixedPacketRing.TryRent(mixedByteCount, mixedChannels, chunkFrames, mixerSampleRate, out var mixedSeg, out var mixedPacket))
                {
                    sendMixer.ReadSamplesAsByteInto(chunkFrames, mixedSeg);
                    // The counter advances for each mixed packet, pooled or fresh, so the numbers
                    // stay consecutive.
                    ResetAudioPacket(mixedPacket, mixedSeg, mixedChannels, ++packetCounter, AudioPacket.NowUs);
                    packet = mixedPacket;
                }
                else
                {
                    var mixedPcm = sendMixer.ReadSamplesAsByte(chunkFrames);
                    packet = new AudioPacket(mixedPcm, mixedChannels, ++packetCounter, AudioPacket.NowUs);
                }
                gateway.OnAudioCaptured?.Invoke(packet);

                TotalSentFrames += (ulong)chunkFrames;
                TotalSentPackets++;
            }

            remainingFrames -= chunkFrames;
            sourceOffsetFrames += chunkFrames;
        }
    }

    private static void FeedLocalPlayback(int frames, int channels)
    {
        // Passes the block size with the current time and a zero second value.
        var normalized = AudioPacket.NowUs;
        LocalAudioSources.Feed(frames, channels, normalized, 0L);
    }

    /// <summary>
    /// Tops up the AppToVst ring from the playback mixer by comparing queued frames with a target
    /// level. When the plugin stops consuming for long enough, it discards mixer output instead.
    /// </summary>
    private void WriteAppOutputToVstRing(int hintFrames)
    {
        if (hintFrames <= 0) return;
        if (!IsPrimaryAudioSession) return;
        if (!AudioEngine.Instance.IsMonitorVst) return;
        if (AsioManager.InstanceOrNull?.IsNativeVstActive == true) return;

        SharedMemoryAudioRing? ring;
        ulong snapshotRead;
        ulong snapshotWrite;
        AudioMixer? mixer;

        // Takes a counter snapshot under the lock and renders the mixer outside it, so ringLock is
        // not held while the mixer runs.
        lock (ringLock)
        {
            ring = appToVstRing;
            if (ring is null) return;
            snapshotRead = ring.ReadFrame;
            snapshotWrite = ring.WriteFrame;
        }

        mixer = SessionManager.Instance.PlaybackAudioMixer;
        if (mixer is null) return;

        var initialFill = !appToVstRingPrefilled;
        // The setting is clamped to the range 0 to 60 ms.
        var vstReturnBufferMs = Math.Clamp(AppSetting.Instance.sessionSetting.vstReturnBufferMs, 0, 60);
        var targetFillFrames = CalculateAppToVstTargetFillFrames(
            hintFrames, (int)ring.SampleRate, (int)ring.CapacityFrames, vstReturnBufferMs);
        int framesToWrite;
        // The initial fill writes the whole target, for example 960 frames.
        if (initialFill)
        {
            framesToWrite = targetFillFrames;
            consecutiveZeroConsumed = 0;
        }
        else
        {
            // Frames the plugin read since the baseline, and frames still queued. Both fall to 0
            // if the counters appear reversed.
            var consumedFrames = snapshotRead >= lastPluginReadFrame
                ? snapshotRead - lastPluginReadFrame
                : 0UL;
            var bufferedFrames = snapshotWrite >= snapshotRead
                ? snapshotWrite - snapshotRead
                : 0UL;
            // Refills to the target and writes at most 8192 frames per pass; a target of 960 with
            // 300 frames queued writes 660.
            framesToWrite = (int)Math.Min(
                bufferedFrames < (ulong)targetFillFrames
                    ? targetFillFrames - (int)bufferedFrames
                    : 0,
                8192);
            if (framesToWrite <= 0)
            {
                // Nothing was needed and nothing was consumed. Once this has happened more than 20
                // times in a row, every further such pass reads 10 ms from the playback mixer and
                // discards it. It also feeds local playback and suppresses stem writes while
                // reading.
                if (consumedFrames == 0)
                {
                    consecutiveZeroConsumed++;
                    if (consecutiveZeroConsumed > DrainAfterZeroReps)
                    {
                        var drainLocalFrames = Math.Max(1, AudioMixer.SampleRate / 100);
                        FeedLocalPlayback(drainLocalFrames, mixer.Channels);
                        VstStemTap.Instance.SetSuppressWrites(true);
                        try
                        {
                            var drainByteCount = checked(drainLocalFrames * mixer.Channels * 2);
                            if (drainPcmBuffer.Length != drainByteCount)
                                drainPcmBuffer = new byte[drainByteCount];
                            mixer.ReadSamplesAsByteInto(drainLocalFrames, drainPcmBuffer);
                        }
                        finally
                        {
                            VstStemTap.Instance.SetSuppressWrites(false);
                        }
                    }
                }
                else
                {
                    // The plugin consumed frames, so the idle count restarts and the baseline
                    // moves forward.
                    consecutiveZeroConsumed = 0;
                    lastPluginReadFrame = snapshotRead;
                }
                return;
            }
            // A pass that writes also resets the idle count.
            consecutiveZeroConsumed = 0;
        }

        var outputRate = Math.Max(1, (int)AudioMixer.SampleRate);
        var channels = (int)ring.Channels;
        var mixerChannels = mixer.Channels;
        var sampleCount = checked(framesToWrite * channels);
        if (writeBuffer.Length < sampleCount)
            writeBuffer = new float[sampleCount];

        var ringSampleRate = Math.Max(1, (int)ring.SampleRate);
        int appOutputByteCount;
        // With differing rates, it reads enough mixer frames to produce framesToWrite ring frames,
        // then interpolates between them.
        if (ringSampleRate != outputRate)
        {
            // The position restarts whenever the ring rate changes.
            if (appOutputResampleTargetRate != ring.SampleRate)
            {
                appOutputResamplePosition = 0;
                appOutputResampleTargetRate = ring.SampleRate;
            }

            var sourcePerTarget = (double)outputRate / ringSampleRate;
            // Mixer frames wholly passed for this many ring frames, including the carried fraction.
            // For example, at 48 kHz into 44.1 kHz with position 0.3, 480 frames take floor(0.3 +
            // 480 × 1.0884) = 522, and the remaining fraction carries to the next block.
            var sourceFrames = Math.Max(1, (int)Math.Floor(
                appOutputResamplePosition + (framesToWrite * sourcePerTarget)));
            if (!MicLatencyMeasurement.IsActive)
                FeedLocalPlayback(sourceFrames, mixerChannels);
            var pcm = RentAppOutputPcmBuffer(sourceFrames, mixerChannels, out appOutputByteCount);
            mixer.ReadSamplesAsByteInto(sourceFrames, pcm);
            // 再生マスター音量 (Settings → Audio)。遅延計測へ挿入する前に掛けて、
            // パルスは attenuate を受けない。
            MyWaveProvider.ApplyMasterVolume(pcm, appOutputByteCount,
                MyWaveProvider.GetMasterOutputVolume(AudioRoleId.Monitor));
            MicLatencyMeasurement.MixPulseInto(pcm, appOutputByteCount, mixerChannels);
            ConvertPcm16ToFloatResampled(
                pcm,
                sourceFrames,
                mixerChannels,
                channels,
                outputRate,
                ringSampleRate,
                framesToWrite,
                writeBuffer,
                ref appOutputResamplePosition);
        }
        else
        {
            // ローカル再生用の折り返し(送信音と独立)。遅延計測中は折り返さない。
            if (!MicLatencyMeasurement.IsActive)
                FeedLocalPlayback(framesToWrite, mixerChannels);

            var pcm = RentAppOutputPcmBuffer(framesToWrite, mixerChannels, out appOutputByteCount);
            mixer.ReadSamplesAsByteInto(framesToWrite, pcm);
            MyWaveProvider.ApplyMasterVolume(pcm, appOutputByteCount,
                MyWaveProvider.GetMasterOutputVolume(AudioRoleId.Monitor));
            MicLatencyMeasurement.MixPulseInto(pcm, appOutputByteCount, mixerChannels);
            // With equal rates, the mixer PCM is converted directly, with channel mapping.
            ConvertPcm16ToFloat(pcm, writeBuffer, framesToWrite, mixerChannels, channels);
        }

        // pcm[..appOutputByteCount] は、リサンプル経路でも mixerChannels と同一 ch 数のまま
        // (mixerChannels → channels への変換は ConvertPcm16ToFloat* の中で行われる)。
        if (appOutputByteCount > 0
            && AudioEngine.Instance.IsMonitorVst
            && SessionManager.IsActiveRecordingRole(AudioRoleId.Monitor))
        {
            // Records the mixer-format PCM, taken after master volume and pulse, only while
            // monitor recording is active.
            PlaybackRecorder.Instance.WriteSamples(appOutputPcmBuffer, 0, appOutputByteCount);
        }

        int written;
        lock (ringLock)
        {
            // The ring may have been released since the snapshot. Nothing is written then, and the
            // prefill flag and baseline stay unchanged.
            if (appToVstRing is null) return;
            written = appToVstRing.WriteInterleaved(writeBuffer, 0, framesToWrite);
            TotalReturnFrames += (ulong)written;
        }

        // Only a successful write sets the prefill flag and moves the baseline. When nothing was
        // written, the next pass tries again the same way.
        if (written > 0)
        {
            if (initialFill)
            {
                appToVstRingPrefilled = true;
                lastPluginReadFrame = snapshotRead;
            }
            else
            {
                lastPluginReadFrame = snapshotRead;
            }
        }
    }

    /// <summary>
    /// The target is at least one hint block, otherwise the configured milliseconds, and never more
    /// than half the capacity. For hint 480 at 48000 Hz with 20 ms, round(960) = 960 and max(480,
    /// 960) = 960, well under 24000 for a capacity of 48000.
    /// </summary>
    internal static int CalculateAppToVstTargetFillFrames(
        int hintFrames,
        int sampleRate,
        int capacityFrames,
        int configuredBufferMs)
    {
        var minimumFrames = Math.Max(1, hintFrames);
        var outputRate = Math.Max(1, sampleRate);
        var safeCapacity = Math.Max(1, capacityFrames);
        var clampedBufferMs = Math.Clamp(configuredBufferMs, 0, 60);

        // At 0 ms the target is just the hint block, for example 480, still capped at half the
        // capacity.
        if (clampedBufferMs <= 0)
        {
            // Bridge が0 ms 時の挙動を明示して変更する場合を考え、専用経路を維持する。
            return Math.Clamp(minimumFrames, 1, Math.Max(1, safeCapacity / 2));
        }

        var configuredFrames = Math.Max(1,
            (int)Math.Round(outputRate * clampedBufferMs / 1000.0));
        return Math.Clamp(Math.Max(minimumFrames, configuredFrames), 1,
            Math.Max(1, safeCapacity / 2));
    }

    private byte[] RentAppOutputPcmBuffer(int frames, int mixerChannels, out int byteCount)
    {
        // Two bytes per sample; 522 stereo frames need 2088 bytes.
        byteCount = checked(frames * mixerChannels * 2);
        if (appOutputPcmBuffer.Length != byteCount)
            appOutputPcmBuffer = new byte[byteCount];
        return appOutputPcmBuffer;
    }

    private static void ResetAudioPacket(AudioPacket packet, byte[] data, int channels, ushort counter, long timestamp)
    {
        // Every field is overwritten, so a reused packet carries nothing from earlier use.
        // DataLength is the full array length.
        packet.Type = 1;
        packet.Data = data;
        packet.DataLength = data?.Length ?? 0;
        // The channel count is narrowed to a byte.
        packet.Channels = (byte)channels;
        packet.Counter = counter;
        packet.Timestamp = timestamp;
        packet.DwellUs = 0;
        packet.BlockSamples = 0;
        packet.RxPacketsTotal = 0;
        packet.UnderrunTotal = 0;
        packet.SeqSkipTotal = 0;
        packet.ReceiveTimestamp = 0;
        packet.PrevData = null;
        packet.PrevDataLength = 0;
    }

    /// <summary>Float(-1..1) → int16 PCM little-endian。</summary>
    private static void ConvertFloatToPcm16(float[] source, int sourceOffsetFrames, int frames, int channels, byte[] destination)
    {
        var destinationOffset = 0;
        var sourceOffset = sourceOffsetFrames * channels;
        var totalSampleCount = frames * channels;

        for (var i = 0; i < totalSampleCount; i++)
        {
            // Clamps first, then scales positive values by 32767 and negative ones by 32768 so
            // both ends fit 16 bits: 1.0 becomes 32767 and -1.0 becomes -32768.
            var value = Math.Clamp(source[sourceOffset + i], -1.0f, 1.0f);
            var sample = value >= 0
                ? (short)Math.Round(value * 32767.0f)
                : (short)Math.Round(value * 32768.0f);

            // Low byte first, then high byte; -32768 is written as 0x00, 0x80.
            destination[destinationOffset++] = (byte)(sample & 0xFF);
            destination[destinationOffset++] = (byte)((sample >> 8) & 0xFF);
        }
    }

    private static void ConvertPcm16ToFloat(byte[] source, float[] destination, int sampleCount)
    {
        var availableSamples = source.Length / 2;
        var copySamples = Math.Min(sampleCount, availableSamples);
        var sourceOffset = 0;

        for (var i = 0; i < copySamples; i++)
        {
            var sample = (short)(source[sourceOffset] | (source[sourceOffset + 1] << 8));
            destination[i] = sample / 32768.0f;
            sourceOffset += 2;
        }

        for (var i = copySamples; i < sampleCount; i++)
            destination[i] = 0f;
    }

    private static void ConvertPcm16ToFloat(byte[] source, float[] destination, int frames, int sourceChannels, int targetChannels)
    {
        if (frames <= 0 || sourceChannels <= 0 || targetChannels <= 0) return;

        var sourceSamples = source.Length / 2;
        for (var frame = 0; frame < frames; frame++)
        {
            var destinationBase = frame * targetChannels;
            for (var channel = 0; channel < targetChannels; channel++)
            {
                // Extra target channels repeat the last source channel, so mono to stereo
                // duplicates. Fewer target channels drop the rest, so stereo to mono keeps channel
                // 0.
                var sourceChannel = Math.Min(channel, sourceChannels - 1);
                var sourceIndex = frame * sourceChannels + sourceChannel;
                destination[destinationBase + channel] =
                    sourceIndex < sourceSamples ? ReadPcm16AsFloat(source, sourceIndex) : 0f;
            }
        }
    }

    /// <summary>
    /// 線形補間で送信先フレームブロックを作る。
    /// 安定した再開のため前ブロックのタップ比を初期値として受け取り、移動後の比率を初期値として返す。
    /// </summary>
    private static int ResampleFloatBlock(
        float[] source,
        int sourceFrames,
        int channels,
        int sourceRate,
        int targetRate,
        ref double position,
        ref float[] destination)
    {
        if (sourceFrames <= 0 || channels <= 0 || sourceRate <= 0 || targetRate <= 0) return 0;

        // The ratio is source frames per target frame; 44.1 to 48 kHz gives 0.91875.
        var ratio = (double)sourceRate / targetRate;
        // Capacity for the frames the loop can produce, plus one spare. For 441 source frames at
        // position 0, 441 / 0.91875 = 480, so room for 481.
        var requiredCapacity = Math.Max(1, (int)Math.Ceiling((sourceFrames - position) / ratio) + 1);
        var requiredSamples = checked(requiredCapacity * channels);
        if (destination.Length < requiredSamples)
            destination = new float[requiredSamples];

        var targetFrame = 0;
        // Each target frame blends the two source frames around the position. At the last frame
        // both taps are the same frame.
        while (position < sourceFrames)
        {
            var sourceIndex = (int)position;
            var nextIndex = Math.Min(sourceIndex + 1, sourceFrames - 1);
            var blend = (float)(position - sourceIndex);
            var destinationOffset = targetFrame * channels;
            var sourceOffset = sourceIndex * channels;
            var nextOffset = nextIndex * channels;

            for (var channel = 0; channel < channels; channel++)
            {
                var current = source[sourceOffset + channel];
                var next = source[nextOffset + channel];
                destination[destinationOffset + channel] = current + (next - current) * blend;
            }

            targetFrame++;
            position += ratio;
        }

        // Keeps only the part of the position past this block, relative to the next block's first
        // frame; negative values clamp to 0.
        position -= sourceFrames;
        if (position < 0) position = 0;
        return targetFrame;
    }

    /// <summary>
    /// 線形補間で App→VST ブロックを組み立てる。
    /// 安定した再開のため前ブロックのタップ比を初期値として受け取り、移動後の比率を初期値として返す。
    /// </summary>
    private static void ConvertPcm16ToFloatResampled(
        byte[] source,
        int sourceFrames,
        int sourceChannels,
        int targetChannels,
        int sourceRate,
        int targetRate,
        int targetFrames,
        float[] destination,
        ref double position)
    {
        if (sourceFrames <= 0 || sourceChannels <= 0 || targetChannels <= 0 || sourceRate <= 0 ||
            targetRate <= 0 || targetFrames <= 0)
            return;

        // Same stepping as ResampleFloatBlock, but produces exactly targetFrames frames from
        // 16-bit mixer PCM, with channel mapping.
        var ratio = (double)sourceRate / targetRate;
        var sourceSamples = source.Length / 2;
        for (var targetFrame = 0; targetFrame < targetFrames; targetFrame++)
        {
            // Indices clamp to the last frame, so a position past the end holds the last sample.
            var sourceIndex = Math.Min((int)position, sourceFrames - 1);
            var nextIndex = Math.Min(sourceIndex + 1, sourceFrames - 1);
            var blend = (float)(position - sourceIndex);
            var destinationBase = targetFrame * targetChannels;
            for (var channel = 0; channel < targetChannels; channel++)
            {
                var sourceChannel = Math.Min(channel, sourceChannels - 1);
                var currentIndex = sourceIndex * sourceChannels + sourceChannel;
                var nextFrameIndex = nextIndex * sourceChannels + sourceChannel;
                var current = currentIndex < sourceSamples ? ReadPcm16AsFloat(source, currentIndex) : 0f;
                // A missing next sample repeats the current one.
                var next = nextFrameIndex < sourceSamples ? ReadPcm16AsFloat(source, nextFrameIndex) : current;
                destination[destinationBase + channel] = current + (next - current) * blend;
            }

            position += ratio;
        }

        // The fraction past this block carries over to the next one.
        position -= sourceFrames;
        if (position < 0) position = 0;
    }

    private static float ReadPcm16AsFloat(byte[] source, int sampleIndex)
    {
        // Little-endian signed 16-bit divided by 32768, so -32768 gives -1.0 and 32767 just under
        // 1.0.
        var sourceOffset = sampleIndex * 2;
        var sample = (short)(source[sourceOffset] | (source[sourceOffset + 1] << 8));
        return sample / 32768.0f;
    }

    /// <summary>
    /// Immutable copy of one ring's format and counters, taken under ringLock.
    /// </summary>
    public sealed record RingSnapshot(
        bool IsOpen,
        uint SampleRate,
        uint Channels,
        uint CapacityFrames,
        ulong WriteFrame,
        ulong ReadFrame,
        uint Xruns);

    /// <summary>
    /// Counters that ReadVstInputPeak returns to the monitor loop after each read.
    /// </summary>
    private readonly record struct RingCounters(ulong WriteFrame, ulong ReadFrame, uint Xruns);

    /// <summary>
    /// Holds the handle from a successful AvSetMmThreadCharacteristics; Dispose reverts the calling
    /// thread's registration.
    /// </summary>
    private sealed class MmcssRegistration : IDisposable
    {
        private readonly nint handle;

        private MmcssRegistration(nint handle, string taskName)
        {
            this.handle = handle;
            TaskName = taskName;
        }

        public string TaskName { get; }

        public static MmcssRegistration? TryRegister(params string[] taskNames)
        {
            // Returns null on any platform other than Windows.
            if (!OperatingSystem.IsWindows()) return null;

            // Tries the names in order and keeps the first that succeeds.
            foreach (var taskName in taskNames)
            {
                try
                {
                    var taskIndex = 0u;
                    // The task index starts at 0 and is passed by reference to the Windows call.
                    var handle = AvSetMmThreadCharacteristics(taskName, ref taskIndex);
                    // A zero handle means registration failed, so it moves on to the next name.
                    if (handle == nint.Zero) continue;

                    // The result of the priority call is ignored; the registration counts even if
                    // raising the priority fails.
                    AvSetMmThreadPriority(handle, AvrtPriority.High);
                    return new MmcssRegistration(handle, taskName);
                }
                catch (Exception)
                {
                    // AVRT is an enhancement, not a prerequisite for processing.
                }
            }

            return null;
        }

        public void Dispose()
        {
            if (handle == nint.Zero) return;

            try
            {
                AvRevertMmThreadCharacteristics(handle);
            }
            catch
            {
                /* ignore */
            }
        }

        [System.Runtime.InteropServices.DllImport(
            "avrt.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        private static extern nint AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

        [System.Runtime.InteropServices.DllImport("avrt.dll", SetLastError = true)]
        private static extern bool AvSetMmThreadPriority(nint avrtHandle, AvrtPriority priority);

        [System.Runtime.InteropServices.DllImport("avrt.dll", SetLastError = true)]
        private static extern bool AvRevertMmThreadCharacteristics(nint avrtHandle);

        /// <summary>
        /// Values passed to AvSetMmThreadPriority; only High is used here.
        /// </summary>
        private enum AvrtPriority
        {
            VeryLow = -2,
            Low = -1,
            Normal = 0,
            High = 1,
            Critical = 2,
        }
    }

    /// <summary>
    /// Fixed set of equally sized buffers and packets handed out round-robin. A slot comes back
    /// only after every other slot has been rented, so a packet passed to a mixer stays untouched
    /// that long.
    /// </summary>
    private sealed class LingerPacketRing
    {
        byte[][] buffers = [];
        AudioPacket[] packets = [];
        int index;
        int bufferBytes;
        int bufferChannels;
        /// <summary>
        /// Consecutive requests whose size or channel count differs from the current slots.
        /// </summary>
        int mismatchCount;

        public void Clear()
        {
            buffers = [];
            packets = [];
            index = 0;
            bufferBytes = 0;
            bufferChannels = 0;
            mismatchCount = 0;
        }

        /// <summary>
        /// Number of consecutive mismatches tolerated before the slots are rebuilt at the new size.
        /// </summary>
        const int ResizeAfterMismatches = 32;

        public bool TryRent(int byteCount, int channels, int framesPerChunk, int sampleRate,
            out byte[] buffer, out AudioPacket packet)
        {
            buffer = [];
            packet = null!;
            // Invalid sizes fail, and the caller then allocates its own packet.
            if (byteCount <= 0 || channels <= 0)
            {
                return false;
            }

            if (bufferBytes != byteCount || bufferChannels != channels)
            {
                // With existing slots, a mismatch fails 31 times in a row and the 32nd rebuilds
                // the slots. An empty pool is built on the first request.
                if (buffers.Length != 0 && ++mismatchCount < ResizeAfterMismatches)
                {
                    return false;
                }

                var slotCount = GetSlotCount(framesPerChunk, sampleRate);
                var newBuffers = new byte[slotCount][];
                var newPackets = new AudioPacket[slotCount];
                for (var i = 0; i < slotCount; i++)
                {
                    newBuffers[i] = new byte[byteCount];
                    newPackets[i] = new AudioPacket(newBuffers[i], channels);
                }

                buffers = newBuffers;
                packets = newPackets;
                index = 0;
                bufferBytes = byteCount;
                bufferChannels = channels;
            }

            // A successful rent clears the mismatch count, so only an unbroken run of mismatches
            // triggers a rebuild.
            mismatchCount = 0;
            var k = index;
            // Hands out the current slot and advances, wrapping at the slot count.
            index = (index + 1) % buffers.Length;
            buffer = buffers[k];
            packet = packets[k];
            return true;
        }

        static int GetSlotCount(int framesPerChunk, int sampleRate)
        {
            if (framesPerChunk <= 0 || sampleRate <= 0)
            {
                // Unknown chunk size or rate falls back to 1024 slots.
                return 1024;
            }

            var holdMs = AppSetting.Instance.BroadcastPacketHoldMs();
            const int PacketsPerSecond = 1000;
            // Chunks covering the hold time, plus 4, clamped to the range 256 to 4096. For
            // 480-frame chunks at 48000 Hz and a hold of 100, (4800 + 479) / 480 = 10, plus 4 is
            // 14, which the clamp raises to 256.
            return Math.Clamp((Math.Max(framesPerChunk, sampleRate * holdMs / PacketsPerSecond)
                + framesPerChunk - 1) / framesPerChunk + 4, 256, MaxInputFramesPerRead);
        }
    }
}
