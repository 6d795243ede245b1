/*
 * Plays the broadcast mix on an ASIO driver. Start wraps the context's render source in a
 * MyWaveProvider, wraps that in an AsioDropoutCounter, and plays it through an AsioOut opened by
 * the configured driver name. Start returns early when no device name is set, when the render
 * source is null, or when output is already open. If opening or playing fails, it disposes
 * AsioOut, clears all three fields and rethrows. Stop ends a broadcast recording first and
 * detaches PlaybackStopped before stopping, so OnPlaybackStopped only sees stops that the driver
 * started on its own.
 */
using System;

namespace PribeZa
{
    /// <summary>配信用 ASIO デバイスへ mixer を出力するバックエンド。</summary>
    public sealed class AsioRenderBackend : IAudioBackend
    {
        /// <summary>
        /// A single status object is reused: each read of Status overwrites its fields and returns
        /// the same instance.
        /// </summary>
        private readonly BackendStatus status = new();
        private NAudio.Wave.AsioOut? asioOut;
        private MyWaveProvider? waveProvider;
        /// <summary>
        /// Incremented on the playback thread and read with Interlocked.Read. Neither Start nor
        /// Stop resets it.
        /// </summary>
        private long playbackFaults;
        private AsioDropoutCounter? dropouts;

        public AudioBackendKind Kind => AudioBackendKind.Asio;
        public bool IsRunning => asioOut != null;
        public MyWaveProvider? WaveProvider => waveProvider;
        /// <summary>配信出力の途切れ計数。出力が動いている間だけ存在する。</summary>
        public AsioDropoutCounter? Dropouts => dropouts;

        public int BufferFrames => asioOut?.FramesPerBuffer ?? 0;

        public void Start(AudioBackendStartContext ctx)
        {
            var app = AppSetting.Instance;
            var asioParams = app.broadcastAudioSetting.asio;
            if (String.IsNullOrEmpty(asioParams.deviceName)) return; // 無効化されている
            var renderSource = ctx.RenderSource;
            if (renderSource == null) return;
            if (asioOut != null) return; // 冪等
            AsioManager.Instance.ReleaseControlPanelDriver(3000); // ドライババインド前にコントロールパネルを解放
            try
            {
                var asio = app.asioSetting;
                // The format uses the shared asioSetting sample rate and play channel count, not
                // the broadcast settings. Status reports the same rate.
                NAudio.Wave.WaveFormat waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(asio.sampleRate, asio.playChannels);
                waveProvider = new MyWaveProvider(renderSource, waveFormat)
                {
                    Role = AudioRoleId.Broadcast,
                    BackendKind = AudioBackendKind.Asio,
                    // ASIO コールバックがクロック。BGM 駆動しない (フリーラン)
                    DrivesBgmClock = false
                };
                asioOut = new NAudio.Wave.AsioOut(asioParams.deviceName); // チャンネル数指定しないと入力,出力ともに最大チャンネルで初期化される
                asioOut.ChannelOffset = asioParams.outputChannelOffset;
                // 配信出力の要求は途切れ計数を噛ませる
                var counter = new AsioDropoutCounter(waveProvider);
                // Init receives the counter rather than waveProvider, so every driver request
                // passes through Observe before it reaches the mixer.
                asioOut.Init(counter);
                // dropouts is set only after Init succeeds. If Play then throws, the catch clears
                // it again.
                dropouts = counter;
                // AsioOut の PlaybackStopped は再生スレッド上で発火する。自身の Stop() は購読解除してから
                // 走るため、ここは ASIO ドライバが黙って停止したケース (例: デバイス切断) のみを指す
                asioOut.PlaybackStopped += OnPlaybackStopped;
                asioOut.Play();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Audio", "Broadcast ASIO Start failed", ex);
                try { asioOut?.Dispose(); }
                catch (Exception discardEx) { AppLog.Warn("Audio", "Broadcast ASIO dispose (rollback) failed", discardEx); }
                asioOut = null;
                waveProvider = null;
                dropouts = null;
                // The bare throw rethrows the original exception with its stack after the
                // rollback.
                throw;
            }
        }

        public void Stop()
        {
            // 配信出力を録音中にバックエンドが停止する場合は、先に録音を止めて
            // 録音が取り残されないようにする
            if (asioOut != null
                && PlaybackRecorder.Instance.IsRecording
                && SessionManager.ActiveRecordingRole == AudioRoleId.Broadcast)
            {
                // A recording failure is logged and does not stop the backend from shutting down.
                try { RecordingController.Stop(); }
                catch (Exception ex) { AppLog.Warn("Audio", "AsioRenderBackend.Stop: recording stop failed", ex); }
            }
            if (asioOut != null)
            {
                try
                {
                    // The handler is detached before Stop, so this deliberate stop is not counted
                    // as a fault or reported.
                    asioOut.PlaybackStopped -= OnPlaybackStopped;
                    asioOut.Stop();
                    asioOut.Dispose();
                }
                catch (Exception ex) { AppLog.Warn("Audio", "Broadcast ASIO Stop error", ex); }
                // The fields are cleared even when Stop or Dispose threw, so IsRunning becomes
                // false and a later Start can open the device again.
                asioOut = null;
                waveProvider = null;
                dropouts = null;
            }
        }

        private void OnPlaybackStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref playbackFaults);
            var reason = e.Exception != null
                ? "配信用 ASIO 出力がエラーで停止しました: " + e.Exception.Message
                : "配信用 ASIO 出力が予期せず停止しました (デバイス切断の可能性)";
            // The fault notice runs on a thread-pool thread rather than on the playback thread
            // that raised the event.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                AudioEngine.Instance.NotifyBroadcastFault(reason));
        }

        public BackendStatus Status
        {
            get
            {
                // 配信 ASIO は出力専用。Xruns は予期しない再生停止の回数。
                int latency = asioOut?.FramesPerBuffer ?? 0;
                status.CaptureQuantumFrames = 0;
                status.EstimatedCaptureLatencyFrames = 0;
                status.RenderQuantumFrames = latency;
                status.EstimatedRenderLatencyFrames = latency;
                status.QueueCurrentFrames = -1;
                status.QueueTargetFrames = 0;
                status.EffectiveSampleRate = AppSetting.Instance.asioSetting.sampleRate;
                status.EventDriven = true;
                status.Xruns = System.Threading.Interlocked.Read(ref playbackFaults);
                // The device name and how it was opened are reported only while AsioOut exists;
                // otherwise they are null.
                status.OpenedDeviceName = asioOut != null ? AppSetting.Instance.broadcastAudioSetting.asio.deviceName : null;
                status.OpenedDeviceHow = asioOut != null ? "name" : null;
                return status;
            }
        }
    }
}
