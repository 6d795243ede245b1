using System.Reflection;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

// App.OnLaunched starts with StartupOptions.ApplyFromCommandLine: the switches land in the
// loaded settings or in StartupOptions' own flags that OnLaunched and the pages read.
[Collection("AppSetting")]
public class StartupOptionsJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-startup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The switches are process-wide: put them back so other tests see a plain launch.
        foreach (var name in new[] { "IsTestInstance", "InstallVst3Machine", "InstallObsPlugin", "CleanupXamlFonts", "JoinInviteCode", "DisplayName" })
        {
            var p = typeof(StartupOptions).GetProperty(name, BindingFlags.Public | BindingFlags.Static)!;
            p.SetValue(null, p.PropertyType == typeof(bool) ? false : null);
        }
        AsioManager.TestPumpTickMsOverride = 0;
        AppSetting.SetSettingDirOverride(Path.Combine(Path.GetTempPath(), "pribeza-startup-none-" + Guid.NewGuid().ToString("N")));
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    [Fact]
    public void EachSwitchIsReadIntoTheSettingsLoadedFromTheConfigDir()
    {
        StartupOptions.ApplyFromCommandLine(new[]
        {
            "app.exe",
            "--config-dir", dir,
            "--mcp-port", "6200", "--mcp-enable", "--allow-mutations",
            "--user", "mika", "--room", "night",
            "--server", "10.0.0.5", "--server-port", "7100",
            "--asio-sync-delay", "TRUE", "--mic-offset", "-12", "--use-asio", "1",
            "--testpump-tick-ms", "4", "--native-testpump", "true", "--managed-fallback", "true",
            "--crash-test", "soon", // no number: no crash timer, and the next switch is still read
            "--test-instance",
            StartupOptions.InstallVst3MachineSwitch, StartupOptions.InstallObsPluginSwitch, StartupOptions.CleanupXamlFontsSwitch,
            "--join-invite", "INV123", "--display-name", "Tester",
            "--unknown",
            "--server-port", "high", "--use-asio", "yes", // bad values are skipped and keep the good ones
            "SyncueSong://join/x", "--user", "late", // after the protocol URL nothing is a switch
        });

        Assert.Equal(Path.GetFullPath(dir), AppSetting.CurrentSettingDir);
        Assert.True(AppSetting.UsesSeparateSettingDir);
        var s = AppSetting.Instance;
        Assert.Equal(6200, s.mcpSetting.port);
        Assert.True(s.mcpSetting.enabled);
        Assert.True(s.mcpSetting.allowMutations);
        Assert.Equal("mika", s.userSetting.userName);
        Assert.Equal("night", s.userSetting.roomName);
        Assert.Equal("10.0.0.5", s.networkSettingSetting.lobbyAddress);
        Assert.Equal(7100, s.networkSettingSetting.port);
        Assert.True(s.sessionSetting.asioSyncDelay);
        Assert.Equal(-12, s.sessionSetting.micOffsetMs);
        Assert.True(s.asioSetting.useAsio);
        Assert.True(s.asioSetting.useNativeTestPump);
        Assert.True(s.asioSetting.allowManagedAudioFallback);
        Assert.Equal(4, AsioManager.TestPumpTickMsOverride);
        Assert.True(StartupOptions.IsTestInstance);
        Assert.True(StartupOptions.InstallVst3Machine);
        Assert.True(StartupOptions.InstallObsPlugin);
        Assert.True(StartupOptions.CleanupXamlFonts);
        Assert.Equal("INV123", StartupOptions.JoinInviteCode);
        Assert.Equal("Tester", StartupOptions.DisplayName);
    }
}
