/*
 * Checks BgmFollowMatcher on synthetic five-float tap frames in which the follow channels replay
 * the arrived channels a set number of frames later. One test expects a pass near the true offset
 * with near-perfect correlation. The other expects a Lagged failure for a larger offset, and a
 * waiting verdict with silence counted when the signal is faint.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class BgmFollowMatcherTests
{
    private const int Rate = 8000;

    /// <summary>Tap frames [arrivedL, arrivedR, followL, followR, flags]: the follow side plays the
    /// same recording as the arrived side, <paramref name="followDelay"/> frames later.</summary>
    private static float[] Tap(int frames, int followDelay, float amplitude, int seed = 11)
    {
        var rng = new Random(seed);
        // The noise runs 1000 frames past the tap because src starts at 500. The follow side can
        // then read up to 500 frames back without leaving the array, so followDelay must stay
        // within that margin.
        var left = new float[frames + 1000];
        var right = new float[frames + 1000];
        for (int i = 0; i < left.Length; i++)
        {
            left[i] = (float)(rng.NextDouble() * 2 - 1) * amplitude;
            right[i] = (float)(rng.NextDouble() * 2 - 1) * amplitude;
        }
        var tap = new float[frames * 5];
        for (int t = 0; t < frames; t++)
        {
            int src = t + 500;
            tap[t * 5] = left[src];
            tap[t * 5 + 1] = right[src];
            // With followDelay 5, frame 0 takes the arrived side from noise index 500 and the
            // follow side from index 495.
            tap[t * 5 + 2] = left[src - followDelay];
            tap[t * 5 + 3] = right[src - followDelay];
            tap[t * 5 + 4] = 11;
        }
        return tap;
    }

    [Fact]
    public void FindsTheOffsetOfOneRecordingInsideTheOtherAndPasses()
    {
        var m = new BgmFollowMatcher(Rate);
        // Rate * 3 is 24000 frames, three seconds at 8000 Hz, pushed as one 120000-float buffer.
        m.Push(Tap(Rate * 3, followDelay: 5, amplitude: 3000));

        Assert.Equal(BgmFollowMatchVerdict.Passed, m.Verdict);
        Assert.Equal(-5, m.Stats.PassE3, 1);
        Assert.True(m.Stats.PassCorrelation > 0.99);
    }

    [Fact]
    public void OffsetBeyondTheAllowedLagFailsAndSilenceKeepsWaiting()
    {
        var late = new BgmFollowMatcher(Rate);
        late.Push(Tap(Rate * 3, followDelay: 40, amplitude: 3000));
        Assert.Equal(BgmFollowMatchVerdict.Failed, late.Verdict);
        Assert.Equal(BgmFollowMatchWindow.Lagged, late.Stats.FailWindow);
        Assert.Equal(-40, late.Stats.LastE3, 1);

        var quiet = new BgmFollowMatcher(Rate);
        quiet.Push(Tap(Rate * 3, followDelay: 5, amplitude: 10));
        Assert.Equal(BgmFollowMatchVerdict.Waiting, quiet.Verdict);
        Assert.True(quiet.Stats.Silent > 0);
    }
}
