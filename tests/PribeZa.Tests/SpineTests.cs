/*
 * Tests decoding of sound-effect files, loading and playing them on a pad, and the reconnect
 * policy's delays, resume detection and session-ending reasons.
 */
using NAudio.Wave;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SpineTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-spine-" + Guid.NewGuid().ToString("N"));

    public SpineTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private string WriteWav(string name, int rate, int channels, double seconds, float value)
    {
        string path = Path.Combine(dir, name);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        // The sample count is frames × channels, so stereo at 8,000 Hz for 0.1 s writes 1,600
        // floats of the same value.
        var block = Enumerable.Repeat(value, (int)(rate * seconds) * channels).ToArray();
        w.WriteSamples(block, 0, block.Length);
        return path;
    }

    // The pad load of the effect sound engine: decode the file, hand it to the pad, and it plays.
    [Fact]
    public void DecodedFileLoadsIntoPadAndPlays()
    {
        string path = WriteWav("hit.wav", 8000, 2, 0.1, 0.5f);
        Assert.True(SfxDecoder.TryDecode(path, 8000, out var samples, out int channels, out bool truncated));
        Assert.Equal(2, channels);
        // The 1,600 samples are interleaved: 800 frames of two channels each.
        Assert.Equal(1600, samples.Length);
        Assert.False(truncated);

        var sfx = new SfxPlayer();
        Assert.True(sfx.LoadPad(0, path, samples, channels, 8000, truncated));
        Assert.True(sfx.Trigger(0));
        var dest = new float[256 * 2];
        // Renders 256 stereo frames into a 512-float buffer; a triggered pad must leave something
        // nonzero in it.
        sfx.Render(dest, 256, 2);
        Assert.Contains(dest, v => v != 0f);
    }

    [Fact]
    public void DecoderCutsAtMaxSecondsAndRefusesMissingFiles()
    {
        string longPath = WriteWav("long.wav", 8000, 1, SfxPlayer.MaxSeconds + 1, 0.25f);
        Assert.True(SfxDecoder.TryDecode(longPath, 8000, out var samples, out _, out bool truncated));
        Assert.True(truncated);
        // The file is mono, so the cut length is MaxSeconds × 8,000 samples.
        Assert.Equal((int)(SfxPlayer.MaxSeconds * 8000), samples.Length);

        Assert.False(SfxDecoder.TryDecode(Path.Combine(dir, "none.wav"), 8000, out var none, out _, out _));
        Assert.Empty(none);
    }

    // The reconnect waits double up to a cap, a long overrun counts as a resume from sleep, and
    // only the forced-out reasons end the session.
    [Fact]
    public void ReconnectPolicyRules()
    {
        // The delays start at 1,000 ms and double each time; 32,000 would exceed the cap, so
        // attempts 6 and 7 get 30,000.
        Assert.Equal(new[] { 1000, 2000, 4000, 8000, 16000, 30000, 30000 },
            Enumerable.Range(1, 7).Select(ReconnectPolicy.DelayMs));
        Assert.False(ReconnectPolicy.LooksLikeResume(4000, 4100));
        Assert.True(ReconnectPolicy.LooksLikeResume(4000, 60000));
        Assert.True(ReconnectPolicy.IsTerminalCloseReason("replaced"));
        Assert.False(ReconnectPolicy.IsTerminalCloseReason("invalid_token"));
    }
}
