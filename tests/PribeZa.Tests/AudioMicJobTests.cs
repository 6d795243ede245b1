using NAudio.Wave;
using PribeZa;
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
        TestSignalInjector.Stop();
        RecordingController.Stop();
        AppSetting.SetSettingDirOverride("");
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    // The engine on the device-free backend: the injected click train goes as the mic through the
    // monitor mixer to the output, whose recording tap writes it to the mix file.
    [Fact]
    public void Engine_OnTheTestPumpCarriesTheTestSignalThroughTheMixerToTheOutput()
    {
        var s = AppSetting.Instance;
        s.monitorAudioSetting.backend = "TestPump";
        s.asioSetting.useNativeAudioCore = false;
        s.recordingSetting.multiTrack = false;
        s.recordingSetting.fileFormat = "wav";
        s.sessionSetting.selfMonitorVolume = 1f;

        Assert.True(AudioEngine.Instance.StartMonitor());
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

    // A monitor that cannot start (no ASIO driver here) throws to the caller that shows the failure
    // dialog; the role keeps the reason and is not running.
    [Fact]
    public void MonitorStartFailure_ReachesTheCallerWithItsReasonKept()
    {
        AppSetting.Instance.monitorAudioSetting.backend = "ASIO";
        var ex = Assert.ThrowsAny<Exception>(() => AudioEngine.Instance.StartMonitor());
        Assert.Equal(AudioBackendState.Stopped, AudioEngine.Instance.MonitorState);
        Assert.Equal(ex.Message, AudioEngine.Instance.MonitorLastError);
    }

    // The room's "switch to the C# route" for a short capture: no managed WASAPI monitor exists, so
    // the start fails with the route's reason instead of reporting Running with nothing open.
    [Fact]
    public void ManagedWasapiMonitor_FailsToStartWithItsReason()
    {
        AppSetting.Instance.monitorAudioSetting.backend = "WASAPI";
        try
        {
            Assert.Throws<InvalidOperationException>(() => AudioEngine.Instance.SwitchMonitorToManagedForCaptureShort());
            Assert.Equal(AudioEngine.WasapiMonitorRoute.Managed, AudioEngine.Instance.MonitorWasapiRoute);
            Assert.Equal(AudioBackendState.Stopped, AudioEngine.Instance.MonitorState);
            Assert.Contains(AudioRouteReason.CaptureShort, AudioEngine.Instance.MonitorLastError);
        }
        finally { AudioEngine.Instance.AllowNativeAfterCaptureShort(); }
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
}
