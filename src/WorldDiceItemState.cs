/*
 * A die item that keeps its face, its side count (limited to a fixed set), colors and the data
 * needed to replay a roll animation, and exchanges them as configuration (settings) and runtime
 * state. Roll draws a new seed and face and records a start time, and IsRolling treats the die as
 * moving for RollMs after that start. Runtime state carries the roll's elapsed time alongside its
 * start, so ApplyRuntimeState can rebuild the start on the local Clock. WorldDiceRolls picks the
 * dice that a roll echoes to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

internal sealed class WorldDiceItemState : WorldItemState
{
    public const int DefaultSides = 6;
    /// <summary>
    /// Bound applied to each incoming roll-origin coordinate in ApplyRuntimeState.
    /// </summary>
    private const double MaxRollFrom = 4;
    public const int RollMs = 1000;
    private const int MaxLeadMs = 1000;
    private int sides = DefaultSides;
    
    /// <summary>
    /// Kept in ascending order, since MaxSides reads the last entry (100) as the largest.
    /// </summary>
    public static readonly int[] SidesChoices = { 2, 4, 6, 8, 10, 12, 20, 100 };
    public bool IsCoin => Sides == 2;
    /// <summary>
    /// Face 2 gets the first label and every other face the second.
    /// </summary>
    public static string CoinFaceName(int face) => face == 2 ? "裏" : "表";
    public static int MaxSides => SidesChoices[^1];

    public override WorldItemKind Kind => WorldItemKind.Dice;
    public int Face { get; set; } = 1;
    public int RollSeed { get; set; }
    public long RollStartedUnixMs { get; set; }
    public float RollFromX { get; set; }
    public float RollFromY { get; set; }
    public int Sides
    {
        get => sides;
        // Any value outside SidesChoices falls back to six, so 7 is stored as 6.
        set => sides = NormalizeSides(value);
    }
    public bool RollTogether { get; set; }
    public bool Sphere100 { get; set; }
    public WorldColor BodyColor { get; set; } = Opaque(WorldDicePalette.Default.Body);
    public WorldColor InkColor { get; set; } = Opaque(WorldDicePalette.Default.Ink);

    /// <summary>
    /// Splits a 0xRRGGBB value into channels with alpha 255; the byte casts keep only the low eight
    /// bits of each shift. Rgb packs the channels back and drops alpha.
    /// </summary>
    public static WorldColor Opaque(uint rgb) => new(255, (byte)(rgb >> 16), (byte)(rgb >> 8),
        (byte)rgb);

    public static uint Rgb(WorldColor color) => (uint)color.R << 16 | (uint)color.G << 8
        | color.B;

    /// <summary>
    /// Static and assignable: SettleStored, CreateRuntimeState and ApplyRuntimeState all read time
    /// through it, so replacing it affects every die.
    /// </summary>
    internal static Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Keeps a face from an earlier, larger die in range, e.g. Face 20 after Sides drops to 6 shows
    /// 6.
    /// </summary>
    public int DisplayFace => Math.Clamp(Face, 1, Sides);

    public static int NormalizeSides(int value)
        => Array.IndexOf(SidesChoices, value) >= 0 ? value : DefaultSides;

    /// <summary>
    /// A start of zero or less means never rolled; with start 5000, time 5999 is rolling and 6000
    /// is not.
    /// </summary>
    public bool IsRolling(long unixNowMs) => RollStartedUnixMs > 0
        && unixNowMs - RollStartedUnixMs < RollMs;

    /// <summary>
    /// Moves a stored roll start back far enough that the roll counts as finished.
    /// </summary>
    public void SettleStored()
    {
        if (RollStartedUnixMs <= 0) return;
        // Min keeps a start that is already old enough and only moves later ones back.
        RollStartedUnixMs = Math.Min(RollStartedUnixMs, Clock() - RollMs);
    }

    public void Roll(Random random, long startedUnixMs, float fromX = 0, float fromY = 0)
    {
        RollSeed = random.Next();
        // The upper bound of Next is exclusive, so faces run from 1 to Sides.
        Face = random.Next(1, Sides + 1);
        RollStartedUnixMs = startedUnixMs;
        RollFromX = fromX;
        RollFromY = fromY;
    }

    /// <summary>
    /// Turns a world point into an offset from the item center in the item's unrotated frame,
    /// clamped to its half-extents and measured in units of its shorter side. Example: width 2,
    /// height 1, no rotation, point 3 right of center gives localX 3, clamped to 1, divided by 1,
    /// so (1, 0).
    /// </summary>
    public (float X, float Y) RollOriginAt(double worldX, double worldY)
    {
        var dx = worldX - (X + Width / 2);
        var dy = worldY - (Y + Height / 2);
        // Inverse of the view transform's rotation: world -> item-local quad space.
        var angle = -Rotation * Math.PI / 180d;
        var localX = dx * Math.Cos(angle) - dy * Math.Sin(angle);
        var localY = dx * Math.Sin(angle) + dy * Math.Cos(angle);
        // The 0.001 floor prevents division by zero for a zero-sized item.
        var scale = Math.Max(0.001, Math.Min(Width, Height));
        return ((float)(Math.Clamp(localX, -Width / 2, Width / 2) / scale),
            (float)(Math.Clamp(localY, -Height / 2, Height / 2) / scale));
    }

    public override WorldItemConfiguration CreateConfiguration() => new()
    {
        DiceSides = Sides,
        DiceRollTogether = RollTogether,
        DiceShape100 = Sphere100 ? "sphere" : "pair",
        DiceBody = WorldItemSerializer.ColorText(BodyColor),
        DiceInk = WorldItemSerializer.ColorText(InkColor)
    };

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        Sides = configuration.DiceSides ?? Sides;
        RollTogether = configuration.DiceRollTogether ?? RollTogether;
        Sphere100 = configuration.DiceShape100 switch
        {
            "sphere" => true,
            "pair" => false,
            _ => Sphere100
        };
        BodyColor = WorldItemSerializer.ParseColor(configuration.DiceBody) ?? BodyColor;
        InkColor = WorldItemSerializer.ParseColor(configuration.DiceInk) ?? InkColor;
    }

    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Face = Face,
        Seed = RollSeed,
        Started = RollStartedUnixMs,
        // Elapsed time of this roll on the local clock, clamped to one roll length, so a
        // receiver can place the roll on its own clock.
        DiceElapsed = RollStartedUnixMs > 0
            ? Math.Clamp(Clock() - RollStartedUnixMs, -RollMs, RollMs)
            : null,
        RollFromX = RollFromX is 0 ? null : Math.Round(RollFromX, 3),
        RollFromY = RollFromY is 0 ? null : Math.Round(RollFromY, 3)
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        // Clamped to the largest die (100), not the current Sides; DisplayFace narrows it for
        // showing.
        var face = Math.Clamp(runtime.Face ?? Face, 1, MaxSides);
        var seed = runtime.Seed ?? RollSeed;
        var fromX = (float)Math.Clamp(runtime.RollFromX ?? 0, -MaxRollFrom, MaxRollFrom);
        var fromY = (float)Math.Clamp(runtime.RollFromY ?? 0, -MaxRollFrom, MaxRollFrom);
        // A negative start is stored as zero, meaning not rolling.
        var started = Math.Max(0, runtime.Started ?? RollStartedUnixMs);
        if (started > 0 && runtime.DiceElapsed is { } elapsed)
        {
            // E.g. elapsed 300 with local Clock 10000 gives an inferred start of 9700.
            var inferred = Clock() - Math.Clamp(elapsed, -RollMs, RollMs);
            // For the same roll, keep the earliest estimated start.
            var sameRoll = RollStartedUnixMs > 0 && seed == RollSeed && face == Face;
            // A different seed or face counts as a new roll and takes the inferred start outright.
            RollStartedUnixMs = sameRoll ? Math.Min(RollStartedUnixMs, inferred) : inferred;
        }
        else
        {
            // Without an elapsed time the sender's absolute start is taken as is.
            RollStartedUnixMs = started;
        }
        Face = face;
        RollSeed = seed;
        RollFromX = fromX;
        RollFromY = fromY;
    }
}

/// <summary>
/// Targets the other dice a roll should echo: same 「一緒に」 flag, visible, any
/// kind of die shape. The rolled item is always first.
/// </summary>
internal static class WorldDiceRolls
{
    /// <summary>
    /// Lazily evaluated, so each enumeration rescans items; the rolled die is yielded even if
    /// hidden, and a die without RollTogether yields only itself.
    /// </summary>
    public static IEnumerable<WorldDiceItemState> Targets(
        IEnumerable<WorldItemState> items, WorldDiceItemState rolled)
    {
        yield return rolled;
        if (!rolled.RollTogether) yield break;
        foreach (var item in items)
            if (item is WorldDiceItemState other && !ReferenceEquals(other, rolled)
                && other.RollTogether && other.IsVisible)
                yield return other;
    }
}
