using PribeZa;
using Xunit;

namespace PribeZa.Tests;

// AppSetting is one store per process: these tests point it at their own temp folder, one at a time.
[CollectionDefinition("AppSetting", DisableParallelization = true)]
public class AppSettingCollection { }

[Collection("AppSetting")]
public class AppSettingTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-settings-" + Guid.NewGuid().ToString("N"));

    public AppSettingTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private string SettingFile => Path.Combine(dir, AppSetting.FileName);

    [Fact]
    public void SettingsSavedInTheSettingsFolderAreLoadedAgain()
    {
        AppSetting.SetSettingDirOverride(dir);
        var s = AppSetting.Instance;
        Assert.True(AppSetting.LoadedWithoutFile);
        Assert.True(AppSetting.UsesSeparateSettingDir);
        s.userSetting.userName = "mika";
        s.asioSetting.sampleRate = 44100;
        s.sessionSetting.SetPeerDelayCorrectionMs("ren", 35);
        s.sessionSetting.SetPeerBufferOverrideSamples("ren", 512);
        s.sessionSetting.GetOrCreatePeerChannelStrip("ren").volume = 0.4f;
        s.sessionSetting.micVoiceChanger.SetConversion(3f, -1f);
        s.playListSetting.SetGuidePair("song.wav", "guide.wav", 1.5);
        s.Save();
        Assert.True(File.Exists(SettingFile));

        AppSetting.SetSettingDirOverride(dir); // drops the instance: the next read loads the file
        var t = AppSetting.Instance;
        Assert.NotSame(s, t);
        Assert.False(AppSetting.LoadedWithoutFile);
        Assert.False(AppSetting.LastLoadFailed);
        Assert.Equal(Path.GetFullPath(dir), AppSetting.CurrentSettingDir);
        Assert.Equal("mika", t.userSetting.userName);
        Assert.Equal(44100, t.asioSetting.sampleRate);
        Assert.Equal(35, t.sessionSetting.GetPeerDelayCorrectionMs("ren"));
        Assert.Equal(512, t.sessionSetting.GetPeerBufferOverrideSamples("ren"));
        Assert.Equal(0.4f, t.sessionSetting.GetPeerChannelStrip("ren")!.volume);
        Assert.Equal(3f, t.sessionSetting.micVoiceChanger.SelectedBank().pitchSemitones);
        Assert.Equal("guide.wav", t.playListSetting.GetGuidePair("song.wav"));
        Assert.Equal(1.5, t.playListSetting.GetGuideOffsetSec("song.wav"));
    }

    [Fact]
    public void RequestedSaveIsWrittenWhenFlushed()
    {
        AppSetting.SetSettingDirOverride(dir);
        AppSetting.Instance.userSetting.roomName = "night";
        AppSetting.RequestSave();
        AppSetting.RequestSave();
        AppSetting.FlushPendingSave();

        AppSetting.SetSettingDirOverride(dir);
        Assert.Equal("night", AppSetting.Instance.userSetting.roomName);
    }

    [Fact]
    public void BrokenFileWithoutBackupStartsWithDefaultsAndIsNotOverwritten()
    {
        File.WriteAllText(SettingFile, "<AppSetting><userSetting>");
        AppSetting.SetSettingDirOverride(dir);
        var s = AppSetting.Instance;

        Assert.True(AppSetting.LastLoadFailed);
        Assert.Equal(AppSetting.LoadRecoveryKind.FellBackToDefaults, AppSetting.LoadRecovery);
        Assert.True(File.Exists(AppSetting.BrokenSettingPath));
        Assert.Equal(48000, s.asioSetting.sampleRate);
        s.userSetting.userName = "lost";
        s.Save();
        Assert.Equal("<AppSetting><userSetting>", File.ReadAllText(SettingFile));
    }

    [Fact]
    public void BrokenFileIsRestoredFromTheBackupOfTheLastSave()
    {
        AppSetting.SetSettingDirOverride(dir);
        AppSetting.Instance.userSetting.userName = "first";
        AppSetting.Instance.Save();
        AppSetting.Instance.userSetting.userName = "second";
        AppSetting.Instance.Save(); // the first version is now the .bak
        File.WriteAllText(SettingFile, "not xml");

        AppSetting.SetSettingDirOverride(dir);
        var s = AppSetting.Instance;
        Assert.False(AppSetting.LastLoadFailed);
        Assert.Equal(AppSetting.LoadRecoveryKind.RestoredFromBackup, AppSetting.LoadRecovery);
        Assert.Equal("first", s.userSetting.userName);
    }

    [Fact]
    public void BufferPresetsAreRecognisedAndAutoCanBeUndone()
    {
        var s = new AppSetting.SessionSetting();
        AppSetting.ApplyAudioPreset(s, AppSetting.AudioPreset.A, 48000);
        Assert.Equal(2400, s.jitterBufferSize);
        Assert.Equal("A", AppSetting.ResolveBufferPresetName(s, 48000));
        s.jitterBufferSize = 1000;
        Assert.Equal("Custom", AppSetting.ResolveBufferPresetName(s, 48000));

        s.CaptureBufferPresetBackup(48000);
        AppSetting.ApplyAudioPreset(s, AppSetting.AudioPreset.Auto, 48000);
        Assert.True(s.IsBufferAuto);
        Assert.Equal("20.8 ms", s.BufferPresetBackupLabel());
        Assert.True(s.RestoreBufferPresetBackup());
        Assert.Equal(1000, s.jitterBufferSize);
        Assert.Equal("Custom", AppSetting.ResolveBufferPresetName(s, 48000));
        Assert.False(s.RestoreBufferPresetBackup());
    }

    [Fact]
    public void OldMemberCardsKeepWhatTheUserHears()
    {
        var s = new AppSetting.SessionSetting { selfMonitorVolume = 0.73f, selfBroadcastVolume = 0.1f };
        var peer = s.GetOrCreatePeerChannelStrip("legacy");
        peer.volume = 0.48f;
        peer.broadcastVolume = 0.12f;

        s.NormalizeMemberCardModes();

        Assert.True(s.memberIndividualFxEnabled);
        Assert.Equal(0.73f, s.selfBroadcastVolume);
        Assert.Equal(0.48f, peer.broadcastVolume);
    }
}

public class SingleInstanceGuardTests
{
    [Fact]
    public void SecondGuardIsRefusedWhileTheFirstHolds()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pribeza-guard-" + Guid.NewGuid().ToString("N"));
        // The mutex belongs to a thread: the first holder runs on its own thread.
        SingleInstanceGuard? first = null;
        bool firstOk = false;
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            firstOk = SingleInstanceGuard.TryAcquire(folder, out first);
            held.Set();
            release.Wait();
            first?.Dispose();
        });
        holder.Start();
        held.Wait();

        Assert.True(firstOk);
        Assert.False(SingleInstanceGuard.TryAcquire(folder, out var refused));
        Assert.Null(refused);
        Assert.True(SingleInstanceGuard.TryAcquire(folder + "-other", out var other)); // another settings folder runs alongside
        other!.Dispose();

        release.Set();
        holder.Join();
        Assert.True(SingleInstanceGuard.TryAcquire(folder, out var second));
        second!.Dispose();
    }
}
