using NAudio.Wave;
using PribeZa;
using PribeZa.VoiceChanger;
using Xunit;

namespace PribeZa.Tests;

[Collection("AppSetting")]
public class AudioMicJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-audiomic-" + Guid.NewGuid().ToString("N"));

    public AudioMicJobTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
    }

    public void Dispose()
    {
        AudioEngine.Instance.EnsureStopped();
        MicLatencyMeasurement.Stop();
        AuxSoundEngine.Metronome.Stop();
        MicVoiceChanger.Configure(VoiceChangerParams.CreateDefault(), 48000, 480);
        TestSignalInjector.Stop();
        RecordingController.Stop();
        SessionManager.Instance.MicMuted = false;
        AppSetting.SetSettingDirOverride("");
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    // The engine on the device-free backend: the injected click train goes as the mic through the
    // monitor mixer to the output, whose recording tap writes it to the mix file.
    [Fact]
    public void Engine_OnTheTestPumpCarriesTheTestSignalThroughTheMixerToTheOutput()
    {
        var s = AppSetting.Instance;
        s.recordingSetting.multiTrack = false;
        s.recordingSetting.fileFormat = "wav";
        s.sessionSetting.selfMonitorVolume = 1f;

        StartTestPump();
        Assert.Equal(AudioBackendState.Running, AudioEngine.Instance.MonitorState);
        Assert.Equal(AudioBackendKind.TestPump, AudioEngine.Instance.MonitorBackendKind);

        string recDir = Path.Combine(dir, "rec");
        Assert.True(RecordingController.Start(recDir, multiTrack: false), RecordingController.LastStartError);
        int period = s.asioSetting.sampleRate / 10;   // a click every 100 ms
        TestSignalInjector.Start(TestSignalInjector.SignalType.ClickTrain, period, 3, 0.5);

        var until = DateTime.UtcNow.AddSeconds(2);
        while (TestSignalInjector.PulsesEmitted < 3 && DateTime.UtcNow < until) Thread.Sleep(10);
        Thread.Sleep(60);   // the last click's tick reaches the output
        string path = PlaybackRecorder.Instance.CurrentFilePath;
        RecordingController.Stop();
        AudioEngine.Instance.StopMonitor();
        Assert.Equal(AudioBackendState.Stopped, AudioEngine.Instance.MonitorState);

        using var r = new WaveFileReader(path);
        var bytes = new byte[r.Length];
        int n = r.Read(bytes, 0, bytes.Length);
        int ch = r.WaveFormat.Channels;
        var clicks = new List<long>();
        for (int i = 0; i + 1 < n; i += 2 * ch)
        {
            short v = (short)(bytes[i] | (bytes[i + 1] << 8));
            if (Math.Abs((int)v) > 8000) clicks.Add(i / (2 * ch));
        }
        Assert.Equal(3, clicks.Count);
        Assert.Equal(period, clicks[1] - clicks[0]);
        Assert.Equal(period, clicks[2] - clicks[1]);
    }

    static void StartTestPump()
    {
        var s = AppSetting.Instance;
        s.monitorAudioSetting.backend = "TestPump";
        s.asioSetting.useNativeAudioCore = false;
        Assert.True(AudioEngine.Instance.StartMonitor());
    }

    // Entering a room: its load handler applies the metronome and sound pad settings, here fresh ones.
    [Fact]
    public void RoomLoad_AppliesTheAuxSoundSettingsOfFreshSettings()
    {
        AuxSoundEngine.ApplySettings();
        Assert.Equal(SfxPlayer.PadCount, AppSetting.Instance.sfxSetting.pads.Count);
    }

    // A sync test asked for while the user records fails without touching that recording: it keeps
    // running, on its role.
    [Fact]
    public void SyncTest_StartedDuringARecordingFailsAndLeavesTheRecordingRunning()
    {
        AppSetting.Instance.recordingSetting.multiTrack = false;
        Assert.True(RecordingController.Start(Path.Combine(dir, "rec"), multiTrack: false), RecordingController.LastStartError);
        AudioRoleId? role = SessionManager.ActiveRecordingRole;

        Assert.False(SyncTestController.Instance.Start(new SyncTestController.TestParams()));
        Assert.Equal(SyncTestController.State.Failed, SyncTestController.Instance.CurrentState);
        Assert.True(PlaybackRecorder.Instance.IsRecording);
        Assert.Equal(role, SessionManager.ActiveRecordingRole);
    }

    // A role that cannot start keeps the reason and is not running: the monitor (no ASIO driver here)
    // throws to the caller that shows the failure dialog; the WASAPI broadcast (WASAPI cannot open
    // here) keeps its failure to itself, and the engine takes it into the role: the start is false.
    [Fact]
    public void RoleStartFailure_KeepsItsReasonAndIsNotReportedRunning()
    {
        var s = AppSetting.Instance;
        s.monitorAudioSetting.backend = "ASIO";
        var ex = Assert.ThrowsAny<Exception>(() => AudioEngine.Instance.StartMonitor());
        Assert.Equal(AudioBackendState.Stopped, AudioEngine.Instance.MonitorState);
        Assert.Equal(ex.Message, AudioEngine.Instance.MonitorLastError);

        s.broadcastAudioSetting.backend = "WASAPI";
        s.wasapiSetting.enabled = true;
        SessionManager.Instance.InitAudioMixers(1, 2);
        Assert.False(AudioEngine.Instance.StartBroadcast());
        Assert.Equal(AudioBackendState.Stopped, AudioEngine.Instance.BroadcastState);
        Assert.False(AudioEngine.Instance.IsBroadcastRunning);
        Assert.False(string.IsNullOrEmpty(AudioEngine.Instance.BroadcastLastError));
    }

    // The WASAPI monitor's routes; WASAPI cannot open here, so each start ends in the C# route's own
    // device failure. With the native audio core off the C# route is taken; returned to native, the
    // native start fails (no core here) and falls back to the C# route, the native reason kept as the
    // warning; with the native WASAPI monitor's own switch off the C# route is taken again, without
    // the last start's warning. Then the route's capture handler, fed without devices: a click train
    // of the mic comes out of its render side where it was sent, and not at all with the mic muted.
    [Fact]
    public void WasapiMonitor_TakesTheCSharpRouteWithoutTheCoreAndAfterAFailedNativeStart()
    {
        var s = AppSetting.Instance;
        var engine = AudioEngine.Instance;
        s.monitorAudioSetting.backend = "WASAPI";
        s.asioSetting.useNativeAudioCore = false;
        var ex = Assert.ThrowsAny<Exception>(() => engine.StartMonitor());
        Assert.Equal((AudioEngine.WasapiMonitorRoute.Managed, AudioRouteReason.SettingOff),
            (engine.MonitorWasapiRoute, engine.MonitorWasapiManagedReason));
        Assert.Equal(AudioBackendState.Stopped, engine.MonitorState);
        Assert.Equal(ex.Message, engine.MonitorLastError);
        string managedFailure = ex.Message;

        s.ReturnAudioToNative();
        Assert.ThrowsAny<Exception>(() => engine.StartMonitor());
        Assert.Equal((AudioEngine.WasapiMonitorRoute.ManagedFallback, AudioRouteReason.CoreLoadFailed),
            (engine.MonitorWasapiRoute, engine.MonitorWasapiManagedReason));
        Assert.Contains("ネイティブコアが使えません", engine.MonitorLastWarning);
        Assert.Equal(managedFailure, engine.MonitorLastError);

        s.asioSetting.useNativeWasapiMonitor = false;
        Assert.ThrowsAny<Exception>(() => engine.StartMonitor());
        Assert.Equal((AudioEngine.WasapiMonitorRoute.Managed, AudioRouteReason.SettingOff),
            (engine.MonitorWasapiRoute, engine.MonitorWasapiManagedReason));
        Assert.Null(engine.MonitorLastWarning);

        s.sessionSetting.isLocalPlayback = true;
        int[] sent = [1000, 2000, 3000];
        Assert.Equal(sent, ManagedWasapiMonitorClicks(sent));
        SessionManager.Instance.MicMuted = true;
        Assert.Empty(ManagedWasapiMonitorClicks(sent));
    }

    // 100 ms of a mono mic with clicks at the given frames, captured by the WASAPI monitor's C# route
    // as its device would hand it over; returns the frames of the clicks its render side reads.
    static List<int> ManagedWasapiMonitorClicks(int[] clicks)
    {
        var backend = new WasapiMonitorBackend();
        backend.StartMix(new AudioBackendStartContext { Role = AudioRoleId.Monitor, CaptureSink = new SessionCaptureSink() });
        var mic = new byte[4800 * sizeof(short)];
        foreach (int at in clicks) BitConverter.TryWriteBytes(mic.AsSpan(at * sizeof(short)), (short)16000);
        backend.OnCaptured(null, new WaveInEventArgs(mic, mic.Length));
        var output = new byte[4800 * 2 * sizeof(short)];   // the stereo monitor mix
        ((IWaveProvider)backend).Read(output, 0, output.Length);
        var found = new List<int>();
        for (int i = 0; i < 4800; i++)
            if (Math.Abs((int)BitConverter.ToInt16(output, 4 * i)) > 8000) found.Add(i);
        return found;
    }

    // The room's status tick feeds the native WASAPI monitor's duplex counters to the capture-short
    // watch (here the counters of a capture that delivers 80% of what the mix consumes, one read a
    // second). Once the window is full the reason waits for the room's dialog; "switch" stops the
    // recording and takes the C# route, and the local diagnosis names the capture-short fallback.
    [Fact]
    public void WasapiMonitor_ShortNativeCaptureAsksAndTheSwitchIsDiagnosedAsCaptureShort()
    {
        var engine = AudioEngine.Instance;
        AppSetting.Instance.monitorAudioSetting.backend = "WASAPI";
        AppSetting.Instance.asioSetting.useNativeAudioCore = false;
        Assert.ThrowsAny<Exception>(() => engine.StartMonitor());
        var d = new PribeZa.NativeBridge.NativeAudioCoreInterop.SsWasapiDuplexDiagnostics { FramesPerBlock = AudioMixer.SampleRate / 100 };
        for (int s = 0; s <= 8; s++)
        {
            Assert.Null(engine.MonitorCaptureShortPendingReason);
            (d.Blocks, d.CaptureFrames) = (s * 100, s * 80L * d.FramesPerBlock);
            engine.FeedCaptureShortWatch(s * 1000L, d);
        }
        Assert.Contains("80%", engine.MonitorCaptureShortPendingReason);

        Assert.True(RecordingController.Start(Path.Combine(dir, "rec"), multiTrack: false), RecordingController.LastStartError);
        try { Assert.ThrowsAny<Exception>(() => engine.SwitchMonitorToManagedForCaptureShort()); }
        finally { engine.AllowNativeAfterCaptureShort(); }
        Assert.False(PlaybackRecorder.Instance.IsRecording);
        Assert.Equal(WasapiCaptureShortPolicy.RecordingStoppedNotice, engine.MonitorLastWarning);
        var diagnosis = PribeZa.Mcp.LocalDiagnosticsAnalyzer.Analyze(PribeZa.Mcp.LocalDiagnosticsCollector.Collect(false), null!, null);
        var finding = Assert.Single(diagnosis.Findings, f => f.Code == "local-native-wasapi-capture-short-fallback");
        Assert.Contains("80%", finding.Detail);
    }

    // The TestPump has no way back from its output to its input: the test stands in for the
    // speaker-to-mic path by answering each measurement pulse, after the delay, with a click put into
    // the pump's mic input through its test signal path.
    [Fact]
    public void MicLatency_OnTheTestPumpFindsTheDelayPutIntoItsInput()
    {
        StartTestPump();
        Assert.True(AudioEngine.Instance.CanMeasureMicLatency);
        const int delayMs = 80;
        int sampleRate = AppSetting.Instance.asioSetting.sampleRate;

        MicLatencyMeasurement.Start();
        int answered = 0;
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!MicLatencyMeasurement.IsFinished && DateTime.UtcNow < until)
        {
            if (MicLatencyMeasurement.PulsesAttempted > answered)
            {
                answered = MicLatencyMeasurement.PulsesAttempted;
                Thread.Sleep(delayMs);
                TestSignalInjector.Start(TestSignalInjector.SignalType.ClickTrain, sampleRate, 1, 0.5);
            }
            Thread.Sleep(1);
        }

        Assert.True(MicLatencyMeasurement.IsFinished);
        Assert.True(MicLatencyMeasurement.Detected, MicLatencyMeasurement.DescribeResult());
        Assert.Equal(MicLatencyPolicy.PulseCount, answered);
        Assert.InRange(MicLatencyMeasurement.MeasuredMs, delayMs - 15, delayMs + 25);
    }

    // The metronome window's start button on default settings, after the room applied them: the
    // clicks are in the monitor output (its recording tap).
    [Fact]
    public void Metronome_OnDefaultSettingsIsHeardOnTheMonitorOutput()
    {
        var s = AppSetting.Instance;
        s.recordingSetting.multiTrack = false;
        s.recordingSetting.fileFormat = "wav";
        StartTestPump();
        AuxSoundEngine.ApplySettings();
        Assert.True(RecordingController.Start(Path.Combine(dir, "rec"), multiTrack: false), RecordingController.LastStartError);

        AuxSoundEngine.Prepare();
        AuxSoundEngine.Metronome.Start();
        Thread.Sleep(300);
        AuxSoundEngine.Metronome.Stop();
        string path = PlaybackRecorder.Instance.CurrentFilePath;
        RecordingController.Stop();

        using var r = new WaveFileReader(path);
        var bytes = new byte[r.Length];
        int n = r.Read(bytes, 0, bytes.Length);
        int peak = 0;
        for (int i = 0; i + 1 < n; i += 2) peak = Math.Max(peak, Math.Abs((int)(short)(bytes[i] | (bytes[i + 1] << 8))));
        Assert.True(peak > 1000, $"monitor output peak {peak}");
    }

    // The mic strip as the channel strip window commits it, into the send mixer: the window's gate
    // and de-esser (their default ranges, 40 and 10 dB) take a quiet tone and a hiss down by those
    // ranges, and the reverb switch with a send leaves a tail after a burst.
    [Fact]
    public void MicStrip_AsTheWindowCommitsIt_GatesDeEssesAndLeavesAReverbTail()
    {
        var s = AppSetting.Instance.sessionSetting;
        SessionManager.Instance.InitAudioMixers(1, 2);
        AudioMixer mixer = SessionManager.Instance.SendAudioMixer!;
        s.micChannelStrip.gateEnabled = true;
        s.micChannelStrip.gateThresholdDb = -20;   // as the gate bar is dragged
        s.micChannelStrip.deEsserEnabled = true;
        s.micChannelStrip.deEsserFreqHz = 3000;     // and the de-esser's knobs are turned
        s.micChannelStrip.deEsserThresholdDb = -50;
        ChannelStripSettings.CommitSelfChange();
        Assert.Equal(-30 - 40, Db(Through(mixer, 1000, -30, 48000).AsSpan(36000)), 1.5);
        Assert.Equal(-10 - 10, Db(Through(mixer, 12000, -10, 24000).AsSpan(12000)), 1.0);

        // A burst, then silence: only with the reverb on is anything left 50 to 300 ms after it.
        s.micReverbSendToMonitor = 0.5f;
        ChannelStripSettings.CommitSelfChange();
        Through(mixer, 300, -6, 4800);
        Assert.True(Db(Through(mixer, 300, -200, 14400).AsSpan(2400)) < -90);
        s.micChannelStrip.reverbEnabled = true;
        ChannelStripSettings.CommitSelfChange();
        Through(mixer, 300, -6, 4800);
        Assert.InRange(Db(Through(mixer, 300, -200, 14400).AsSpan(2400)), -50, -6);
    }

    // A 96 kHz ASIO setting reaches the mixers and streams as 96000, not wrapped to 16 bits: the
    // mixers are built for it and their hard queue limit is five seconds at that rate.
    [Fact]
    public void InitAudioMixers_At96kHzRunsTheMixersAndStreamsAt96k()
    {
        AppSetting.Instance.asioSetting.sampleRate = 96000;
        try
        {
            SessionManager.Instance.InitAudioMixers(1, 2);
            Assert.Equal(96000, AudioMixer.SampleRate);
            Assert.Equal(96000, AudioStream.SampleRate);
            Assert.Equal(96000 * 5, SessionManager.Instance.SendAudioMixer!.HardQueueLimitSamples);
        }
        finally
        {
            AppSetting.Instance.asioSetting.sampleRate = 48000;
            SessionManager.ApplySampleRate();
        }
    }

    // A mono tone through the mixer's mic stream, a 10 ms block at a time; returns channel 0.
    static float[] Through(AudioMixer mixer, double hz, double dbfs, int frames)
    {
        var output = new float[frames];
        double a = 32767 * Math.Pow(10, dbfs / 20);
        for (int start = 0; start < frames; start += 480)
        {
            var pcm = new byte[960];
            for (int i = 0; i < 480; i++)
                BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(a * Math.Sin(2 * Math.PI * hz * (start + i) / 48000)));
            mixer.EnqueuePacket(ChannelStripSettings.MicStreamName, new AudioPacket(pcm, 1));
            short[] mixed = mixer.ReadSamplesAsShort(480);
            for (int i = 0; i < 480 && start + i < frames; i++) output[start + i] = mixed[i * mixer.Channels];
        }
        return output;
    }

    // RMS as dBFS of a sine's peak (a full-scale sine reads 0).
    static double Db(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (float v in x) sum += v * v;
        return 20 * Math.Log10(Math.Sqrt(sum / x.Length) * Math.Sqrt(2) / 32767 + 1e-12);
    }

    // The voice changer on the device-free mic path: the TestPump's input, the sync test's click
    // train at 220 Hz (a period the detector's rate does not divide), comes out an octave down, and
    // the scope's readout shows 220 Hz going to 110.
    [Fact]
    public void VoiceChanger_OnTheTestPumpMicMovesItsPitchByTheIntervalAndShowsTheNewPitch()
    {
        var s = AppSetting.Instance;
        s.recordingSetting.multiTrack = false;
        s.recordingSetting.fileFormat = "wav";
        s.sessionSetting.selfMonitorVolume = 1f;
        s.sessionSetting.micVoiceChanger.enabled = true;
        s.sessionSetting.micVoiceChanger.SetConversion(-12f, 0f);

        StartTestPump();
        Assert.True(RecordingController.Start(Path.Combine(dir, "rec"), multiTrack: false), RecordingController.LastStartError);
        TestSignalInjector.Start(TestSignalInjector.SignalType.ClickTrain, 218, 200, 0.5);   // 48000 / 218 = 220.2 Hz
        var until = DateTime.UtcNow.AddSeconds(2);
        while (TestSignalInjector.PulsesEmitted < 150 && DateTime.UtcNow < until) Thread.Sleep(10);
        Assert.True(VoiceChangerScopeView.TryReadManagedStatus(out var status));
        // What the managed core cannot do is reported, not claimed.
        Assert.False(MicVoiceChanger.DrySuppressionActive);
        Assert.Contains("声質", MicVoiceChanger.NativeFailureReason);
        string path = PlaybackRecorder.Instance.CurrentFilePath;
        RecordingController.Stop();
        AudioEngine.Instance.StopMonitor();

        Assert.Equal(220.2f, status.PitchHz, 1f);
        Assert.Equal(2, status.Activity);
        string shown = VoiceChangerScopeView.FormatPitch(status.PitchHz, VoiceChangerScopeView.OutputPitchHz(status.PitchHz, -12f));
        Assert.Matches(@"→\s+110 Hz A2", shown);

        // The recorded output's pitch, averaged down to the detector's 16 kHz.
        using var r = new WaveFileReader(path);
        var frames = new List<float>();
        var sample = new float[r.WaveFormat.Channels];
        var provider = r.ToSampleProvider();
        while (provider.Read(sample, 0, sample.Length) == sample.Length) frames.Add(sample[0]);
        int end = frames.FindLastIndex(v => Math.Abs(v) > 0.01f) - 4800;
        var window = new float[VoicePitchDetector.WindowSamples];
        for (int i = 0; i < window.Length; i++)
        {
            int at = end - 3 * window.Length + 3 * i;
            window[i] = (frames[at] + frames[at + 1] + frames[at + 2]) / 3;
        }
        Assert.True(new VoicePitchDetector().TryDetect(window, out float hz, out _));
        Assert.Equal(110.1f, hz, 1f);
    }
}
