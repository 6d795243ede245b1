/*
 * Checks the audio engine's pure decision rules without opening any device: which roles restart
 * after a settings change, when an ASIO callback gap counts as a dropout, how the buffer slider
 * maps to milliseconds, and how self monitoring and the broadcast gain are routed.
 */
using System.Diagnostics;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class AudioEngineRuleTests
{
    /// <summary>
    /// A fixed baseline; each case changes a few fields with a with expression.
    /// </summary>
    static AudioRestartSettings Base() => new(
        "asio", true, "Dev A", 48000, 2, 1, 2, 0, 0, "", "", 20, false, true, false, "", 20, 10, "wasapi", "");

    [Fact]
    public void Restart_MonitorChangeBringsBroadcastAlongAndAutoBufferAloneDoesNot()
    {
        var before = Base();
        // A sample-rate change restarts the monitor, and the broadcast restarts along with it.
        var (monitor, broadcast) = AudioRestartPolicy.RestartAfterApply(before, before with { SampleRate = 44100 }, rtmpChanged: false);
        Assert.True(monitor);
        Assert.True(broadcast);

        (monitor, broadcast) = AudioRestartPolicy.RestartAfterApply(before, before with { BroadcastAsioDevice = "Dev B" }, false);
        // A broadcast device change leaves the monitor running.
        Assert.False(monitor);
        Assert.True(broadcast);

        var autoOnly = before with { WasapiAutoBuffer = false };
        Assert.Equal((false, false), AudioRestartPolicy.RestartAfterApply(before, autoOnly, false));
        // On its own, the auto-buffer switch restarts nothing on apply but still shows the
        // broadcast as pending.
        Assert.Equal((false, true), AudioRestartPolicy.Pending(before, autoOnly, false));
        Assert.Equal((false, true), AudioRestartPolicy.RestartAfterApply(before, before, rtmpChanged: true));
        Assert.Equal(new[] { RestartSettingField.AsioDevice, RestartSettingField.WasapiBufferMs },
            AudioRestartPolicy.ChangedFields(before, before with { AsioDevice = "X", WasapiBufferMs = 30 }));
        Assert.Equal("", AudioRestartPolicy.RestartNotice(false, false));
    }

    [Fact]
    public void Dropout_CountsOnlyGapsBeyondTwoPeriodsAndTolerance()
    {
        var counter = new AsioDropoutCounter(48000);
        long us = Stopwatch.Frequency / 1_000_000;
        // At 48 kHz, 256 frames take 5333 µs, so a gap is allowed up to 2 × 5333 + 1000 = 11667
        // µs.
        counter.Observe(1_000_000 * us, 256);          // baseline only
        counter.Observe(1_005_333 * us, 256);          // one period later
        counter.Observe(1_016_000 * us, 256);          // 10667 us: within 2 periods + 1 ms
        Assert.Equal(0, counter.DropoutEvents);
        counter.Observe(1_028_000 * us, 256);          // 12000 us gap
        Assert.Equal(1, counter.DropoutEvents);
        // A 12000 µs gap is 576 frames; less the one expected 256-frame period, that is 320
        // frames.
        Assert.Equal(320, counter.DropoutFrames);
        Assert.Equal(12000, counter.MaxGapUs);
        counter.Observe(1_100_000 * us, 0);            // zero-frame request: counted, never judged
        // Five observations are counted, but the 72000 µs gap before the zero-frame request adds
        // no event.
        Assert.Equal((5L, 1L), (counter.Blocks, counter.DropoutEvents));
    }

    [Fact]
    public void Buffer_SliderMapsBothSegmentsAndPeerMinimumHolds()
    {
        Assert.Equal(10.25, BufferLayoutPolicy.MillisecondsFromPosition(250), 6);
        Assert.Equal(60, BufferLayoutPolicy.MillisecondsFromPosition(750), 6);
        Assert.Equal(100, BufferLayoutPolicy.MillisecondsFromPosition(5000), 6);
        Assert.Equal(750, BufferLayoutPolicy.PositionFromMilliseconds(60), 6);
        Assert.Equal(0, BufferLayoutPolicy.PositionFromMilliseconds(0.1), 6);
        // The 480-sample peer minimum replaces 256 only when the flag is set.
        Assert.Equal(480, BufferLayoutPolicy.TargetWithPeerMinimum(256, 480, true));
        Assert.Equal(256, BufferLayoutPolicy.TargetWithPeerMinimum(256, 480, false));
    }

    [Fact]
    public void Routing_MonitorAndBroadcastFollowTheirRules()
    {
        Assert.True(SelfOutputRouting.MonitorOn(true, false, false));
        Assert.False(SelfOutputRouting.MonitorOn(true, true, false));
        Assert.False(SelfOutputRouting.MonitorOn(true, false, true));
        // A muted member or a negative level gives 0; otherwise the two gains multiply, 0.5 × 0.5
        // = 0.25.
        Assert.Equal(0f, SelfOutputRouting.BroadcastGain(1f, 1f, memberMuted: true));
        Assert.Equal(0f, SelfOutputRouting.BroadcastGain(-1f, 1f, false));
        Assert.Equal(0.25f, SelfOutputRouting.BroadcastGain(0.5f, 0.5f, false));
        Assert.True(BroadcastMixerRouting.HasManagedConsumer(true, false));
        Assert.False(BroadcastMixerRouting.HasManagedConsumer(true, true));
        // 1100 queued against a limit of 1000 drops 100; a limit of 0 drops nothing.
        Assert.Equal(100, BroadcastMixerRouting.GetHardQueueDropSamples(1100, 1000));
        Assert.Equal(0, BroadcastMixerRouting.GetHardQueueDropSamples(1100, 0));
    }
}
