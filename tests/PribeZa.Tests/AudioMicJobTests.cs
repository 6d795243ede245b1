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
}
