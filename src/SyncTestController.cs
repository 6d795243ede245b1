/*
 * Runs a sync test: it records playback, emits a pulse train (optionally with BGM) either at once
 * or after incoming audio crosses a peak threshold, records a tail, then analyzes the session
 * WAVs. StartInternal picks the recording role, tries the native recording tap, falls back to
 * PlaybackRecorder, writes params.json, then starts or arms the injector. An armed test latches
 * through the WatchNativeLatch poll loop or through OnAsioMixOutputSamples, both under stateLock.
 * The injector's OnFinished starts a tail task that stops the recorders, analyzes and fills
 * LastResult. Every transition goes through SetState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PribeZa.NativeBridge;
using Microsoft.UI.Dispatching;

namespace PribeZa
{
    /// <summary>
    /// One shared instance holds all test state in fields, so only one test can run at a time;
    /// IsBusy enforces this in StartInternal.
    /// </summary>
    public class SyncTestController
    {
        /// <summary>
        /// Idle is the start state and the state after Stop. Done and Failed are end states that
        /// IsBusy does not count as busy, so a new Start is accepted from them.
        /// </summary>
        public enum State { Idle, ArmedListening, Running, Tailing, Analyzing, Done, Failed }

        public class TestParams
        {
            /// <summary>
            /// Used only when PeriodSamples is zero or negative at start; at 48000 Hz this becomes
            /// 9600 samples.
            /// </summary>
            public const double DefaultPeriodMs = 200.0;
            public TestSignalInjector.SignalType Type = TestSignalInjector.SignalType.ClickTrain;
            /// <summary>
            /// A value of zero or less means derive it from DefaultPeriodMs at start, and
            /// StartInternal writes the derived value back into this same object.
            /// </summary>
            public int PeriodSamples;
            public int TotalPulses = 100;
            public double Amplitude = 0.7;
            /// <summary>
            /// How long recording continues after the last pulse before the injectors and recorders
            /// stop and analysis begins.
            /// </summary>
            public int TailMs = 2000;
            public bool InjectBgm = false;
        }

        public class TestResult
        {
            public bool Success;
            public string Message = "";
            public int RequestedPulses;
            public int EmittedPulses;
            /// <summary>
            /// Stays null for a non-armed run, because latchedFromPeer is cleared at start and set
            /// only when an armed test latches.
            /// </summary>
            public string LatchedFromPeer;
            public string SessionFolder = "";
            public string MixWav = "";
            public SyncTestAnalyzer.Report Analysis;
        }

        /// <summary>
        /// The instance is created on first access.
        /// </summary>
        public static SyncTestController Instance => instance ?? (instance = new SyncTestController());
        private static SyncTestController instance;

        /// <summary>
        /// A new source is created for each start. Stop cancels it, which ends both the native
        /// latch watcher and the tail wait.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Serializes the two latch paths, the native watcher and the ASIO mix check, so only one
        /// of them moves ArmedListening to Running and starts the signal.
        /// </summary>
        private readonly object stateLock = new object();
        private DispatcherQueue dispatcher;
        private string latchedFromPeer;
        /// <summary>
        /// True while the native side is armed and has not latched yet. While it is true,
        /// OnAsioMixOutputSamples ignores samples, so the managed detector cannot start a second
        /// injector.
        /// </summary>
        private volatile bool nativeArmed;
        private bool broadcastMixerHeldManaged;  // Broadcast 役割で録るときネイティブの Broadcast ミキサーを止めた印
        /// <summary>
        /// Set once the native tap accepted the recording. It decides NeedsManagedPipeline, whether
        /// multitrack recording starts, and the recording_path written to params.json.
        /// </summary>
        private volatile bool nativeRecording;
        /// <summary>
        /// Records that SetRecordingSelfPreFader(true) succeeded, so that
        /// RestoreRecordingSelfSource undoes only a change that was actually made.
        /// </summary>
        private bool recordingSelfPreFaderSet;

        // 受信の山がこれを超えたら試験の音を出し始める。
        public const int ArmingPeakThreshold = 16384;

        public State CurrentState { get; private set; } = State.Idle;
        public string CurrentMessage { get; private set; } = "";
        public TestParams CurrentParams { get; private set; }
        public TestResult LastResult { get; private set; }

        /// <summary>状態の変化。第二引数は説明の文。UI 側で表示する。</summary>
        public event Action<State, string> OnStateChanged;

        /// <summary>状態の通知を UI スレッドへ送るためのディスパッチャーを付ける</summary>
        public void AttachDispatcher(DispatcherQueue dq) => dispatcher = dq;

        /// <summary>ネイティブの録音タップで録っているか</summary>
        public bool RecordedNatively => nativeRecording;

        /// <summary>
        /// いま受信の音を managed の行程へ送る必要があるなら true。
        /// </summary>
        public bool NeedsManagedPipeline
        {
            get
            {
                // Reads the state once so that every check below sees the same value. Idle, Done
                // and Failed return false. Managed recording needs the pipeline in every active
                // state. Native recording needs it only while armed with native arming
                // unavailable.
                State s = CurrentState;
                if (s != State.ArmedListening && s != State.Running && s != State.Tailing && s != State.Analyzing)
                    return false;
                if (!nativeRecording)
                    return true;                       // merged path must drain its own queue
                return s == State.ArmedListening && !nativeArmed;  // C#-detect path must watch peer peak
            }
        }

        /// <summary>
        /// Falls back to 48000 when the mixer reports no positive rate, so the period and
        /// millisecond conversions below never divide by zero.
        /// </summary>
        private static int CurrentSampleRate => AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;

        /// <summary>
        /// For example, 200 ms at 48000 Hz gives 200*48000/1000 = 9600 samples, and at 44100 Hz it
        /// gives 8820. Max(1) keeps the period positive even for very small periods.
        /// </summary>
        internal static int PeriodSamplesFor(double periodMs, int sampleRate)
            => Math.Max(1, (int)Math.Round(periodMs * sampleRate / 1000.0));

        public bool Start(TestParams p) => StartInternal(p, armed: false);
        public bool StartArmed(TestParams p) => StartInternal(p, armed: true);

        /// <summary>
        /// The order matters. It rejects a busy controller, resets the per-run fields, rejects a
        /// foreign recording, sets the role, starts recording, writes params.json, subscribes to
        /// OnFinished, and only then emits or arms. It returns false without touching injectors if
        /// recording cannot start.
        /// </summary>
        private bool StartInternal(TestParams p, bool armed)
        {
            // Rejects a start while ArmedListening, Running, Tailing or Analyzing; a start from
            // Idle, Done or Failed goes ahead.
            if (IsBusy()) return false;
            // Mutates the caller's TestParams, so the derived period is visible to the caller and
            // to the later analysis.
            if (p.PeriodSamples <= 0)
                p.PeriodSamples = PeriodSamplesFor(TestParams.DefaultPeriodMs, CurrentSampleRate);
            CurrentParams = p;
            LastResult = null;
            latchedFromPeer = null;
            nativeArmed = false;
            nativeRecording = false;
            cts = new CancellationTokenSource();

            string sessionDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyncueSong", "SyncTests");
            // Creation errors are swallowed here; any consequence shows up through the recorder
            // start result below.
            try { Directory.CreateDirectory(sessionDir); } catch { }

            // 別の録音が進んでいるときは、その録音と役割に触れずに終える。
            if (PlaybackRecorder.Instance.IsRecording)
            {
                // Uses SetState rather than Fail, so StopRecorders does not stop the other
                // recording or clear its active role.
                SetState(State.Failed, "PlaybackRecorder.Start failed (already recording?)");
                return false;
            }

            // まず録る役割を決める(録音先のミキサーは役割ごとなので、これを先にする)。
            AudioRoleId tapRole = SessionManager.ResolveRecordingRoleForDisplay();
            // The role has to be set before the mixers are initialized and recording starts,
            // because each role records from its own mixer.
            SessionManager.SetActiveRecordingRole(tapRole);
            string sessionSuffix = SessionManager.GetRecordingSourceSuffix();
            SessionManager.Instance.EnsureAudioMixersInitialized();

            var recorder = PlaybackRecorder.Instance;
            var multiTrackRecorder = MultiTrackRecorder.Instance;
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string testFileSuffix = "_synctest" + sessionSuffix;

            // まずネイティブの録音タップで録る。使えないときは C# の録音へ落とす。
            bool recStarted = !recorder.IsRecording
                && TryStartNativeRecording(recorder, sessionDir, timestamp, testFileSuffix, tapRole);
            // Runs only when the native tap was not used and nothing else started recording in the
            // meantime.
            if (!recStarted && !recorder.IsRecording)
            {
                // Broadcast 役割で C# の録音をするときは、ネイティブの Broadcast ミキサーを止めておく。
                broadcastMixerHeldManaged = tapRole == AudioRoleId.Broadcast;
                // The flag lets ReleaseBroadcastMixerRecordingHold resume only a mixer that this
                // run suspended.
                if (broadcastMixerHeldManaged)
                    AudioEngine.Instance.SuspendNativeBroadcastMixerForSyncTest();
                recStarted = recorder.Start(sessionDir, AudioMixer.SampleRate,
                    AppSetting.Instance.asioSetting.playChannels, timestamp, createSessionFolder: true,
                    sessionFolderSuffix: testFileSuffix);
            }
            if (!recStarted)
            {
                // Fail calls StopRecorders, which releases the hold again, but the second call
                // does nothing because the flag has already been cleared.
                ReleaseBroadcastMixerRecordingHold();
                Fail("PlaybackRecorder.Start failed (already recording?)");
                return false;
            }

            string sessionFolder = recorder.CurrentSessionFolder;
            if (!string.IsNullOrEmpty(sessionFolder))
            {
                // C# の録音のときだけマルチトラックも録る
                if (!nativeRecording)
                {
                    // A multitrack failure is swallowed, so the test still runs with the mix
                    // recording alone.
                    try
                    {
                        if (multiTrackRecorder.Start(
                            sessionFolder, AudioMixer.SampleRate, AppSetting.Instance.asioSetting.playChannels))
                        {
                            SessionManager.Instance.ConfigureMultiTrackTapForRecording(true, tapRole);
                        }
                    }
                    catch
                    {
                    }
                }

                // 試験の条件・環境の記録
                try { WriteParamsJson(sessionFolder, p, tapRole, armed, nativeRecording); }
                catch (Exception) { }
            }

            // Subscribes before any injector start, so a finish event from a short run cannot be
            // missed. Stop, Fail and the handler itself unsubscribe it.
            TestSignalInjector.OnFinished += OnInjectorFinished;
            if (!armed)
            {
                // Non-armed mode emits right away and goes straight to Running, so LatchedFromPeer
                // stays null.
                TestSignalInjector.Start(p.Type, p.PeriodSamples, p.TotalPulses, p.Amplitude);
                if (p.InjectBgm)
                    TestBgmInjector.Start(p.PeriodSamples, p.TotalPulses, p.Amplitude);
                string bgmMsg = p.InjectBgm ? " + BGM(R-only)" : "";
                SetState(State.Running, $"Emitting {p.TotalPulses} pulses (period={p.PeriodSamples} spl){bgmMsg}...");
            }
            else
            {
                // Tries to arm the native side with the same threshold. If that fails, nativeArmed
                // stays false and OnAsioMixOutputSamples does the detection instead.
                nativeArmed = TestSignalInjector.TryArmNative(
                    p.Type, p.PeriodSamples, p.TotalPulses, p.Amplitude, ArmingPeakThreshold);
                if (nativeArmed)
                {
                    SetState(State.ArmedListening,
                        $"Armed (native). Waiting for peer audio before fader (peak >= {ArmingPeakThreshold}). Recording started.");
                    // The watcher runs only for native arming. It stops when the state leaves
                    // ArmedListening or when cts is cancelled.
                    WatchNativeLatch(cts.Token);
                }
                else
                {
                    SetState(State.ArmedListening,
                        $"Armed. Waiting for peer audio (peak >= {ArmingPeakThreshold}). Recording started.");
                }
            }
            // Returns true while the test may still be waiting in ArmedListening; completion is
            // reported only through state changes.
            return true;
        }

        /// <summary>
        /// ネイティブ側の合図を 5 ms ごとに調べ、相手の音で合わさったら Running へ移す。
        /// </summary>
        private void WatchNativeLatch(CancellationToken token)
        {
            // The loop body is the only code that moves a native-armed test into Running.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested && CurrentState == State.ArmedListening)
                    {
                        // When a latch is reported, the pulse train is already under native
                        // control, so unlike the ASIO path only the BGM injector is started here.
                        if (TestSignalInjector.PollNativeLatch(out float pk, out int idx, out int offset))
                        {
                            lock (stateLock)
                            {
                                // Rechecked under the lock because Stop or the ASIO path may have
                                // changed the state after the loop condition was read.
                                if (CurrentState != State.ArmedListening) return;
                                TestParams p = CurrentParams;
                                if (p == null) return;
                                // Cleared so NeedsManagedPipeline and OnAsioMixOutputSamples stop
                                // treating the test as natively armed.
                                nativeArmed = false;
                                latchedFromPeer = $"(native-peer-prefader #{idx})";
                                if (p.InjectBgm)
                                    TestBgmInjector.Start(p.PeriodSamples, p.TotalPulses, p.Amplitude);
                                string bgmMsg = p.InjectBgm ? " + BGM(R-only)" : "";
                                SetState(State.Running,
                                    $"Latched natively on peer #{idx} before fader (peak={pk:F0}, offset {offset}). " +
                                    $"Emitting {p.TotalPulses} pulses{bgmMsg}...");
                                return;
                            }
                        }
                        // Polls every 5 ms. Cancelling the token makes the delay throw, and the
                        // catch below ends the task quietly.
                        await Task.Delay(5, token);
                    }
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        /// <summary>試験の途中なら true</summary>
        private bool IsBusy()
            => CurrentState == State.ArmedListening
            || CurrentState == State.Running
            || CurrentState == State.Tailing
            || CurrentState == State.Analyzing;

        // ---- audio-loop entry points ----

        /// <summary>
        /// ASIO の混ぜた出力(16bit)の山を見て、閾値を超えたら試験の音を出し始める(C# で見る経路)。
        /// </summary>
        public void OnAsioMixOutputSamples(byte[] mixedBytes, int channels)
        {
            // The cheap checks come first, so the loop below runs only for a managed-armed test.
            if (CurrentState != State.ArmedListening) return;
            if (nativeArmed) return;
            if (mixedBytes == null || mixedBytes.Length < 2) return;

            int peak = 0;
            // Treats the buffer as little-endian 16-bit samples and takes one peak over all of
            // them, whatever the channel count.
            for (int i = 0; i + 1 < mixedBytes.Length; i += 2)
            {
                // For example, the bytes 0x00 and 0x80 give -32768, which maps to 32768 on the
                // next line.
                short sample = (short)(mixedBytes[i] | (mixedBytes[i + 1] << 8));
                int abs = sample == short.MinValue ? 32768 : Math.Abs((int)sample);
                if (abs > peak) peak = abs;
            }
            // A peak of 16384 passes and a peak of 16383 returns, so the test stays armed for the
            // next buffer.
            if (peak < ArmingPeakThreshold) return;

            lock (stateLock)
            {
                // Rechecked under the lock so that a concurrent native latch or Stop cannot be
                // followed by a second start of the injector.
                if (CurrentState != State.ArmedListening) return;
                TestParams p = CurrentParams;
                if (p == null) return;
                latchedFromPeer = "(asio-mix-output)";
                TestSignalInjector.Start(p.Type, p.PeriodSamples, p.TotalPulses, p.Amplitude);
                if (p.InjectBgm)
                    TestBgmInjector.Start(p.PeriodSamples, p.TotalPulses, p.Amplitude);
                string bgmMsg = p.InjectBgm ? " + BGM(R-only)" : "";
                SetState(State.Running, $"Latched on ASIO mix output (peak={peak}). Emitting {p.TotalPulses} pulses{bgmMsg}...");
            }
        }

        public void Stop()
        {
            // From Done or Failed this still runs the full teardown and ends in Idle.
            if (CurrentState == State.Idle) return;
            // Cancelling makes a pending tail task return before it analyzes anything, so
            // LastResult is not replaced after a user stop.
            cts?.Cancel();
            nativeArmed = false;
            TestSignalInjector.OnFinished -= OnInjectorFinished;
            TestSignalInjector.Stop();
            TestBgmInjector.Stop();
            StopRecorders();
            SetState(State.Idle, "Stopped by user");
        }

        /// <summary>
        /// ネイティブの録音タップで録り始める。録れなかったら false(C# の録音へ落とす)。
        /// </summary>
        private bool TryStartNativeRecording(PlaybackRecorder rec, string baseDir, string stamp, string sessionSuffix, AudioRoleId role)
        {
            // Reset first so that every false return leaves both flags in the managed-recording
            // state.
            nativeRecording = false;
            recordingSelfPreFaderSet = false;

            NativeAudioCoreBridge nc = AsioManager.InstanceOrNull?.NativeCore;

            NativeRecordingCapture capture = null;
            try
            {
                try
                {
                    // A failure to register names is only logged; native recording still goes
                    // ahead.
                    SessionManager.Instance.Client?.RegisterRecordingPeerNames(nc);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("SyncTest", "録音の名前の登録に失敗", ex);
                }

                int sampleRate = CurrentSampleRate;
                int playChannels = AppSetting.Instance.asioSetting.playChannels;

                capture = AudioEngine.Instance.StartNativeRecording(role, sampleRate, playChannels, playbackCapture: true);
                // A null capture means the native tap is unavailable, and the caller falls back to
                // managed recording.
                if (capture == null) return false;

                // Broadcast 以外では録音の自分の音をフェーダー前から取る
                if (role != AudioRoleId.Broadcast)
                {
                    // Roles other than Broadcast need the own track taken before the fader; if
                    // that cannot be set, the capture is disposed and the native path is
                    // abandoned.
                    if (nc == null || !nc.SetRecordingSelfPreFader(true))
                    {
                        capture.Dispose();
                        return false;
                    }
                    recordingSelfPreFaderSet = true;
                }

                bool recStarted = rec.StartNative(baseDir, sampleRate, playChannels, stamp, true, capture, sessionSuffix);
                // After StartNative the recorder owns the capture, so the catch below must not
                // dispose it.
                capture = null;                                          // ここからは録音側所有
                if (!recStarted)
                {
                    // Only the pre-fader setting is undone here, because the capture now belongs
                    // to the recorder.
                    RestoreRecordingSelfSource();
                    return false;
                }

                nativeRecording = true;
                AppLog.Info("SyncTest", $"ネイティブの録音タップで録ります (役割 {role})");
                return true;
            }
            catch (Exception ex)
            {
                // Disposes the capture only if ownership had not passed yet, then restores the
                // pre-fader setting.
                AppLog.Warn("SyncTest", "ネイティブの録音タップで録り始められなかったので C# の録音へ落とします", ex);
                capture?.Dispose();
                RestoreRecordingSelfSource();
                nativeRecording = false;
                return false;
            }
        }

        /// <summary>録音の自分の音の取り方を元に戻す(変えていたときだけ)</summary>
        private void RestoreRecordingSelfSource()
        {
            // Guarded by the flag, so repeated calls from StopRecorders and the failure paths do
            // nothing after the first.
            if (!recordingSelfPreFaderSet) return;
            recordingSelfPreFaderSet = false;
            try { AsioManager.InstanceOrNull?.NativeCore?.SetRecordingSelfPreFader(false); }
            catch (Exception ex) { AppLog.Warn("SyncTest", "録音の自分のトラックの取り方を戻せませんでした", ex); }
        }

        private void StopRecorders()
        {
            // Each step is wrapped on its own, so a failure in one stop still lets the rest of the
            // teardown run.
            try { SessionManager.Instance.ConfigureMultiTrackTapForRecording(false, AudioRoleId.Monitor); } catch { }
            try { MultiTrackRecorder.Instance.Stop(); } catch { }
            try { PlaybackRecorder.Instance.Stop(); } catch { }
            RestoreRecordingSelfSource();
            // Clears the role set at start. The Broadcast mixer is resumed last, after the
            // recorders have stopped.
            SessionManager.SetActiveRecordingRole(null);
            ReleaseBroadcastMixerRecordingHold();
        }

        private void OnInjectorFinished()
        {
            // Unsubscribes first, so each run handles only one finish.
            TestSignalInjector.OnFinished -= OnInjectorFinished;
            TestParams p = CurrentParams;
            // Returns when no parameters are present.
            if (p == null) return;

            SetState(State.Tailing, $"All pulses emitted; recording tail {p.TailMs}ms...");

            // Uses the token of the current run; with no source it waits without being
            // cancellable.
            CancellationToken token = cts?.Token ?? CancellationToken.None;
            _ = Task.Run(async () =>
            {
                try
                {
                    // A cancelled wait throws and ends in the OperationCanceledException catch
                    // without analysis.
                    await Task.Delay(p.TailMs, token);
                    if (token.IsCancellationRequested) return;

                    TestSignalInjector.Stop();
                    TestBgmInjector.Stop();

                    // The folder and file path are read before StopRecorders runs, so the values
                    // belong to this run's session.
                    string sessionFolder = PlaybackRecorder.Instance.CurrentSessionFolder ?? "";
                    string mixWav = PlaybackRecorder.Instance.CurrentFilePath ?? "";

                    StopRecorders();

                    SetState(State.Analyzing, nativeRecording
                        ? "Analyzing recorded WAVs (native recording tap)..."
                        : "Analyzing recorded WAVs...");
                    // The period is converted back to milliseconds, for example 9600*1000/48000 =
                    // 200 ms.
                    SyncTestAnalyzer.Report report = SyncTestAnalyzer.Analyze(
                        sessionFolder, p.PeriodSamples * 1000.0 / CurrentSampleRate);

                    // EmittedPulses is read after the injector has stopped, so it can be compared
                    // with RequestedPulses.
                    LastResult = new TestResult
                    {
                        Success = report.Success,
                        Message = report.Message,
                        SessionFolder = sessionFolder,
                        MixWav = mixWav,
                        RequestedPulses = p.TotalPulses,
                        EmittedPulses = TestSignalInjector.PulsesEmitted,
                        LatchedFromPeer = latchedFromPeer,
                        Analysis = report
                    };
                    SetState(State.Done, (report.Success ? "Done. " : "Done (no analysis). ") + report.Message);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Any other error during the tail or the analysis tears everything down
                    // through Fail and ends in Failed.
                    Fail("Tail/analysis failed: " + ex.Message);
                }
            }, token);
        }

        private void Fail(string message)
        {
            // Stops the recorders first, then detaches and stops both injectors, so no pulses keep
            // playing after a failure.
            StopRecorders();
            TestSignalInjector.OnFinished -= OnInjectorFinished;
            TestSignalInjector.Stop();
            TestBgmInjector.Stop();
            SetState(State.Failed, message);
        }

        /// <summary>Broadcast 役割で録るために止めたネイティブの Broadcast ミキサーを戻す</summary>
        private void ReleaseBroadcastMixerRecordingHold()
        {
            // Checks and clears the flag so that the resume happens at most once per suspend.
            if (!broadcastMixerHeldManaged) return;
            broadcastMixerHeldManaged = false;
            AudioEngine.Instance.ResumeNativeBroadcastMixerAfterSyncTest();
        }

        private void SetState(State s, string msg)
        {
            // The state and message are updated on the calling thread at once, so getters read the
            // new value before the UI is notified.
            CurrentState = s;
            CurrentMessage = msg;
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot turn it null.
            var handler = OnStateChanged;
            if (handler == null) return;
            DispatcherQueue dq = dispatcher;
            // With a dispatcher the event is queued to its thread; without one it runs on the
            // calling thread, which can be a pool thread.
            if (dq != null) dq.TryEnqueue(() => handler(s, msg));
            else handler(s, msg);
        }

        // ---- 録る前の環境の記録(params.json) ----

        /// <summary>
        /// 試験を始めた時点の条件と環境(信号、音声設定、遅れの補正、相手、ミキサーの流れ)を params.json へ書く。
        /// </summary>
        private static void WriteParamsJson(string sessionFolder, TestParams p, AudioRoleId activeSource, bool armed, bool nativeRecording)
        {
            // Reads the live settings and mixer state at call time, so the file records conditions
            // as they are when recording starts.
            SessionManager sm = SessionManager.Instance;
            RabbitHoleClient client = sm.Client;
            AppSetting app = AppSetting.Instance;
            int sr = AudioMixer.SampleRate;

            List<object> peers = new List<object>();
            if (client != null)
            {
                foreach (ConnectionInfo c in client.GetConnections())
                {
                    // The local user is left out; only remote connections are listed.
                    if (c.IsMe) continue;
                    peers.Add(new
                    {
                        c.UserName,
                        rtt_ms = c.ProbeRttMs,
                        mic_offset_ms = c.MicOffsetMs,
                        is_sync_target = c.UserName == sm.SyncTargetName
                    });
                }
            }

            // The anonymous objects are serialized under their member names, so a peer's name
            // appears as UserName while the other keys are snake_case.
            string json = JsonSerializer.Serialize(new
            {
                recorded_at = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                test_mode = armed ? "E2E_armed" : "local",
                active_source = activeSource.ToString(),  // どの役割で録ったか
                recording_path = nativeRecording ? "native" : "managed",  // ネイティブの録音タップか C# の録音か
                signal = new
                {
                    type = p.Type.ToString(),
                    period_samples = p.PeriodSamples,
                    period_ms = p.PeriodSamples * 1000.0 / sr,
                    total_pulses = p.TotalPulses,
                    amplitude = p.Amplitude,
                    tail_ms = p.TailMs,
                    inject_bgm = p.InjectBgm
                },
                audio = new
                {
                    sample_rate = sr,
                    play_channels = app.asioSetting.playChannels,
                    mic_channels = app.asioSetting.micChannels,
                    mic_offset_ms = app.sessionSetting.micOffsetMs,
                    sync_delay = app.sessionSetting.asioSyncDelay,
                    wasapi_enabled = app.wasapiSetting.enabled,
                    wasapi_buffer_ms = app.wasapiSetting.bufferMs,
                    is_local_playback = app.sessionSetting.isLocalPlayback,
                    sync_target = sm.SyncTargetName ?? ""
                },
                compensation = new
                {
                    sync_delay_samples = sm.CurrentSyncDelaySamples,
                    sync_delay_ms = sm.CurrentSyncDelaySamples * 1000.0 / sr,
                    asio_relay_samples = sm.CurrentAsioDelaySamples,
                    asio_relay_ms = sm.CurrentAsioDelaySamples * 1000.0 / sr
                },
                peers,
                mixer = new
                {
                    playback_mixer = SnapshotStreams(sm.PlaybackAudioMixer, sr),
                    broadcast_mixer = SnapshotStreams(sm.BroadcastMixer, sr)
                }
            }, new JsonSerializerOptions { WriteIndented = true });

            // Overwrites any existing params.json in the session folder.
            File.WriteAllText(Path.Combine(sessionFolder, "params.json"), json, Encoding.UTF8);
        }

        private static List<object> SnapshotStreams(AudioMixer mixer, int sr)
        {
            var list = new List<object>();
            // A null mixer gives an empty list, so the JSON holds an empty array.
            if (mixer == null) return list;
            foreach (KeyValuePair<string, AudioStream> kv in mixer.GetAllStreamsWithName())
            {
                AudioStream s = kv.Value;
                int staticSamples = s.DelaySamples;
                int jitterSamples = s.JitterBufferSamples;
                // For example, 480 static samples plus 960 jitter samples give 1440 samples, which
                // is 30 ms at 48000 Hz.
                int totalSamples = staticSamples + jitterSamples;
                list.Add(new
                {
                    name = kv.Key,
                    delay_samples = staticSamples,
                    delay_ms = staticSamples * 1000.0 / sr,
                    jitter_buffer_samples = jitterSamples,
                    jitter_buffer_ms = jitterSamples * 1000.0 / sr,
                    total_delay_samples = totalSamples,                                    // 固定の遅れ + ジッターバッファ
                    total_delay_ms = totalSamples * 1000.0 / sr,
                    adaptive_jitter = s.AdaptiveJitter,
                    adaptive_target_samples = s.AdaptiveTargetSamples
                });
            }
            return list;
        }
    }
}
