using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The OBS guide's WebSocket step (ObsSourceSetup through ObsWebSocketClient) against the obs-websocket
// stand-in, with OBS's own config file read from a temp folder.
public class ObsSourceSetupTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-obsjob-" + Guid.NewGuid().ToString("N"));

    public ObsSourceSetupTests() => Environment.SetEnvironmentVariable("SYNCUE_OBS_CONFIG_DIR", dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SYNCUE_OBS_CONFIG_DIR", null);
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private void WriteObsConfig(bool enabled, int port, string? password)
    {
        string folder = Path.Combine(dir, "plugin_config", "obs-websocket");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.json"),
            $"{{\"server_enabled\":{(enabled ? "true" : "false")},\"server_port\":{port},\"auth_required\":{(password != null ? "true" : "false")},\"server_password\":\"{password}\"}}");
    }

    // The guide's button: the plug-in's source for the channel lands in the current scene, once.
    [Fact]
    public async Task GuideAddsThePluginSourceForTheChannelToTheCurrentSceneOnce()
    {
        using var obs = new ObsWebSocketStandIn("secret");
        obs.InputKinds.Add(ObsDirectPolicy.SourceKind);
        WriteObsConfig(true, obs.Port, "secret");

        string first = await ObsSourceSetup.AddToCurrentSceneAsync(" Studio-2 ");
        Assert.Contains("加えました", first);
        Assert.Equal(ObsDirectPolicy.SourceKind, obs.Inputs[ObsDirectPolicy.DefaultChannel]);
        Assert.Equal(new[] { ObsDirectPolicy.DefaultChannel }, obs.SceneItems);

        string second = await ObsSourceSetup.AddToCurrentSceneAsync("Studio-2");
        Assert.Contains("もうあります", second);
        Assert.Single(obs.SceneItems);
    }

    // Nothing is created while OBS has not loaded the plug-in; a disabled server is not even dialled.
    [Fact]
    public async Task GuideCreatesNothingWithoutThePluginLoadedOrTheServerEnabled()
    {
        using var obs = new ObsWebSocketStandIn();
        WriteObsConfig(true, obs.Port, null);
        Assert.Contains("起動し直して", await ObsSourceSetup.AddToCurrentSceneAsync(null));
        Assert.DoesNotContain("CreateInput", obs.Requests);

        WriteObsConfig(false, obs.Port, null);
        obs.Requests.Clear();
        Assert.Contains("無効", await ObsSourceSetup.AddToCurrentSceneAsync(null));
        Assert.Empty(obs.Requests);
    }
}

// The RTMP publish session as AudioEngine keeps it: opened by the publish request, ended and recorded as
// an rtmp_publish telemetry row when the request is withdrawn.
[Collection("AppSetting")]
public class RtmpPublishTelemetryTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-rtmpjob-" + Guid.NewGuid().ToString("N"));

    public RtmpPublishTelemetryTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
    }

    public void Dispose()
    {
        Telemetry.SetEnabled(false);
        AppSetting.SetSettingDirOverride("");
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    [Fact]
    public void PublishStartedAndStoppedIsRecordedOnceAsAnRtmpPublishRow()
    {
        var setting = AppSetting.Instance;
        setting.cloudSetting.sendUsageStats = true;
        var rtmp = setting.broadcastAudioSetting.Rtmp;
        rtmp.service = "VRCDN";
        rtmp.aacBitrate = 160000;
        rtmp.blackVideo = null;
        Telemetry.Start("1.0.0", Task.FromResult("clean"));
        Assert.True(Telemetry.IsEnabled);

        AudioEngine.Instance.SetRtmpPublish(true);
        AudioEngine.Instance.SetRtmpPublish(false);
        AudioEngine.Instance.SetRtmpPublish(false);

        var rows = Telemetry.RecentOperations().Split('\n').Where(l => l.Contains(" rtmp_publish ")).ToList();
        var row = Assert.Single(rows);
        Assert.Contains("\"svc\":\"vrcdn\"", row);
        Assert.Contains("\"result\":\"stopped\"", row);
        Assert.Contains("\"kbps\":160", row);
        Assert.Contains("\"video\":true", row);
    }

    // The session's counting across a recreated sender: time banks, counters count only their increase.
    [Fact]
    public void SessionBanksTimeAcrossSinkRestartsAndCountsOnlyNewReconnectsAndDrops()
    {
        var s = new RtmpPublishSession("topaz", 192000, false, baseReconnects: 4, baseDropFrames: 480);
        s.Sample(true, 5000, 5, 960, 48000);
        s.Sample(false, 9999, 99, 99999, 48000);   // stopped sender: not counted
        s.SinkRestarted();
        s.Sample(true, 300, 1, 48, 48000);
        s.Sample(true, 200, 1, 48, 48000);         // recreated without SinkRestarted: banks 300

        Assert.Equal(5500, s.PublishingMs);
        Assert.Equal(2, s.Reconnects);
        Assert.Equal(11.0, s.DropMs);
        Assert.True(s.End());
        Assert.False(s.End());
    }
}
