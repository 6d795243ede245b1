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
}
