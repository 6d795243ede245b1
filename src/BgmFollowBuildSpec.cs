using System;

namespace PribeZa;

/// <summary>
/// The per-build recipe the broadcast names — what one message's speed/key + VC are, keyed by that message's own
/// <c>BuildRev</c> on the receiver like the SEG byte, so concurrent streams each name their own (a slowed build's VC holds
/// while an ordinary build's changes). <see cref="BgmFollowBuildHistory"/> names the current build and applies it to the
/// (possibly later) segment's sound.
/// </summary>
/// <remarks>
/// Receiver-local and exact. <see cref="Wsola"/> is true when the key is shifted or the speed is not
/// within 1e-9 of 1.0. <see cref="SegStart"/> identifies the originating segment.
/// </remarks>
internal readonly record struct BgmFollowBuildSpec(BgmFollowBuildKind Kind, uint SegStart, byte Rev,
    double Speed, int Key, BgmFollowVcRecipe Vc,
    long ChainStart, int Lap, byte Input = 1)
{
    /// <summary>The engine predicate — the single partitioning key.</summary>
    public bool Wsola => Key != 0 || !(Math.Abs(Speed - 1.0) < 1e-9);

    /// <summary>
    /// Plain specs drop provenance from equality and labels, because any non-WSOLA, non-VC build
    /// yields the same sound.
    /// </summary>
    public bool IsPlain => Kind == BgmFollowBuildKind.Plain;

    /// <summary>
    /// Content equality excluding <see cref="Rev"/> — the completion/idempotence match
    /// compares <i>content</i>, never provenance. Exact field equality, no tolerance.
    /// </summary>
    public bool SameContent(in BgmFollowBuildSpec o)
        => Kind == o.Kind && Speed == o.Speed && Key == o.Key && Vc == o.Vc &&
           (IsPlain || (ChainStart == o.ChainStart && Lap == o.Lap && SegStart == o.SegStart && Input == o.Input));

    /// <summary>Label for a completed sound — content fields only, no <c>BuildRev</c>.</summary>
    public string MatchLabel() => IsPlain ? "plain" : DescribeBuild(Speed, Key, Vc);

    /// <summary>Diagnostic label naming the seam the replayed frames assume.</summary>
    public string Describe()
        => Kind switch
        {
            BgmFollowBuildKind.Plain => "plain",
            BgmFollowBuildKind.Segment => DescribeBuild(Speed, Key, Vc) + " from "
                + ChainStart.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (Lap > 0 ? " lap " + Lap.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
                + (Input == 2 ? " (fresh-stream)" : ""),
            _ => "none",
        };

    /// <summary>The build label alone — every speed/key/VC diagnostic names the build this way.</summary>
    public static string DescribeBuild(double speed, int key, in BgmFollowVcRecipe vc)
        => "s" + speed.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            + " k" + key.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (vc.Active
                ? " vc" + vc.Amount.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                    + vc.Fundamental.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                    + vc.Core.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                    + vc.Presence.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/"
                    + vc.Side.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : "");
}
