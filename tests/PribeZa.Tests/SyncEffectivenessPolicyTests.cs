/*
 * Checks the text shown when sync alignment leaves members out, and when that text is shown at
 * all.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SyncEffectivenessPolicyTests
{
    [Fact]
    public void CountsMembersNotAlignedAndTellsWhy()
    {
        // The short text counts 3 members: 2 too far plus 1 unmeasured. The negative mismatch
        // count adds nothing and gets no line, and 1,500 ms shows as 1.5 seconds.
        bool shown = SyncEffectivenessPolicy.TryDescribe(false, SyncAlignmentState.Aligned, tooFarCount: 2, rateMismatchCount: -3, unmeasuredCount: 1, maxAlignmentMs: 1500, out var shortText, out var detail);

        Assert.True(shown);
        Assert.Equal("（3人は揃えていません）", shortText);
        Assert.Equal("2人は遅れが 1.5 秒を超えているため、揃える対象から外しています。\n1人はまだ遅れを測れていないため、揃えていません。", detail);
    }

    [Fact]
    public void PendingReferenceMeasurementWinsOverState()
    {
        Assert.True(SyncEffectivenessPolicy.TryDescribe(true, SyncAlignmentState.Inactive, 0, 0, 0, 0, out var shortText, out _));
        Assert.Equal("（計測中・まだ揃えていません）", shortText);
        // Without a pending measurement, the Inactive state shows nothing, even with 5 members too
        // far.
        Assert.False(SyncEffectivenessPolicy.TryDescribe(false, SyncAlignmentState.Inactive, 5, 0, 0, 0, out _, out _));
    }
}
