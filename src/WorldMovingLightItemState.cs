/*
 * Holds the editable settings of a moving-light item and converts them to and from a shared
 * WorldItemConfiguration. CreateConfiguration writes each setting into the configuration, using
 * lowercase text keys for mount and band. ApplyConfiguration reads them back, keeping the current
 * value for any missing field, clamping numbers into fixed ranges and snapping the swing rate to
 * one of five beat ratios. The static helpers supply the storage keys, the tolerant parsers and
 * the Japanese display labels.
 */
using System;
using System.Numerics;
using Windows.Foundation;

namespace PribeZa;

internal sealed class WorldMovingLightItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.MovingLight;

    public override bool AllowsFreeResize => true;

    public double SwingRate { get; set; } = 0.5;
    public WorldMovingLightMount Mount { get; set; } = WorldMovingLightMount.Top;
    public int LightCount { get; set; } = 4;
    public float SwingAngle { get; set; } = 34f;
    public float BeamAngle { get; set; } = 9f;
    public bool Mirror { get; set; } = true;
    public float Brightness { get; set; } = 0.85f;
    public WorldColor LightColor { get; set; } = new(255, 90, 200, 255);
    public bool VaryHue { get; set; } = true;
    public bool MoodColor { get; set; } = true;
    public bool VolumeReact { get; set; } = true;
    public WorldMovingLightBand ReactBand { get; set; } = WorldMovingLightBand.Full;
    public float ReactDepth { get; set; } = 0.7f;
    public bool BeatStrobe { get; set; }
    public bool ShowPool { get; set; } = true;

    public override WorldItemConfiguration CreateConfiguration() => WithBorder(new WorldItemConfiguration
    {
        Mount = MountStorage(Mount),
        SwingRate = (float)SwingRate,
        LightCount = LightCount,
        SwingAngle = SwingAngle,
        BeamAngle = BeamAngle,
        Mirror = Mirror,
        LightBrightness = Brightness,
        Foreground = WorldItemSerializer.ColorText(LightColor),
        VaryHue = VaryHue,
        MoodColor = MoodColor,
        VolumeReact = VolumeReact,
        ReactBand = BandStorage(ReactBand),
        ReactDepth = ReactDepth,
        BeatStrobe = BeatStrobe,
        LightPool = ShowPool,
    });

    /// <summary>
    /// Each field keeps its current value when the configuration leaves it null, so a partial
    /// configuration changes only what it carries. Out-of-range numbers are clamped rather than
    /// rejected: a LightCount of 12 becomes 8, and a BeamAngle of 1 becomes 2.
    /// </summary>
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        Mount = ParseMount(c.Mount, Mount);
        SwingRate = NearestSwingRate(c.SwingRate ?? (float)SwingRate);
        LightCount = Math.Clamp(c.LightCount ?? LightCount, 1, 8);
        SwingAngle = Math.Clamp(c.SwingAngle ?? SwingAngle, 5, 80);
        BeamAngle = Math.Clamp(c.BeamAngle ?? BeamAngle, 2, 30);
        Mirror = c.Mirror ?? Mirror;
        Brightness = Math.Clamp(c.LightBrightness ?? Brightness, 0.1f, 1);
        LightColor = WorldItemSerializer.ParseColor(c.Foreground) ?? LightColor;
        VaryHue = c.VaryHue ?? VaryHue;
        MoodColor = c.MoodColor ?? MoodColor;
        VolumeReact = c.VolumeReact ?? VolumeReact;
        ReactBand = ParseBand(c.ReactBand, ReactBand);
        ReactDepth = Math.Clamp(c.ReactDepth ?? ReactDepth, 0, 1);
        BeatStrobe = c.BeatStrobe ?? BeatStrobe;
        ShowPool = c.LightPool ?? ShowPool;
        ApplyBorder(c);
    }

    /// <summary>
    /// These are the only rates the item keeps, because ApplyConfiguration snaps any stored rate
    /// onto this list.
    /// </summary>
    public static readonly double[] SwingRates = [0.25, 0.5, 1, 2, 4];

    /// <summary>
    /// Turns swings per beat into beats per swing, so a rate of 2 gives 0.5 beats. The clamp keeps
    /// a zero rate from dividing by zero.
    /// </summary>
    public float BeatsPerSwing => (float)(1 / Math.Clamp(SwingRate, 0.05, 16));

    /// <summary>
    /// A moving light lives on the beat, so the rate snaps to the nearest of 1/4, 1/2, 1, 2 and 4
    /// (by ratio); a non-finite value becomes 1.
    /// </summary>
    public static double NearestSwingRate(double value)
    {
        if (!double.IsFinite(value)) return 1;
        double best = SwingRates[0];
        double bestDistance = double.MaxValue;
        foreach (var rate in SwingRates)
        {
            // Distance is the absolute log of the ratio. A value of 3 is nearer to 4 (|ln 0.75| ≈
            // 0.29) than to 2 (|ln 1.5| ≈ 0.41), so it snaps to 4. Zero or negative input is
            // raised to 1e-6 and ends at 0.25.
            var distance = Math.Abs(Math.Log(Math.Max(1e-6, value) / rate));
            // Only a strictly smaller distance replaces the best, so on an exact tie the earlier,
            // slower rate wins.
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = rate;
        }
        return best;
    }

    /// <summary>
    /// The thresholds sit between neighbouring rates, so each snapped rate gets its own label.
    /// </summary>
    public static string SwingRateText(double rate) => rate switch
    {
        <= 0.3 => "0.25倍（4拍で1往復）",
        <= 0.6 => "0.5倍（2拍で1往復）",
        <= 1.5 => "1倍（1拍で1往復）",
        <= 3 => "2倍（1拍で2往復）",
        _ => "4倍（1拍で4往復）",
    };

    /// <summary>
    /// Any value other than the three listed, Top included, is stored as "top".
    /// </summary>
    public static string MountStorage(WorldMovingLightMount mount) => mount switch
    {
        WorldMovingLightMount.Bottom => "bottom",
        WorldMovingLightMount.Both => "both",
        WorldMovingLightMount.Front => "front",
        _ => "top",
    };

    /// <summary>
    /// Tolerant reader: missing/unknown values return <paramref name="fallback"/> (items are encoded and shared, so
    /// older or newer editors must not corrupt unrelated fields).</summary>
    public static WorldMovingLightMount ParseMount(string value, WorldMovingLightMount fallback) => value switch
    {
        "top" => WorldMovingLightMount.Top,
        "bottom" => WorldMovingLightMount.Bottom,
        "both" => WorldMovingLightMount.Both,
        "front" => WorldMovingLightMount.Front,
        _ => fallback,
    };

    public static string MountDisplayName(WorldMovingLightMount mount) => mount switch
    {
        WorldMovingLightMount.Bottom => "下から照らす",
        WorldMovingLightMount.Both => "上下から照らす",
        WorldMovingLightMount.Front => "正面から照らす（光芒なし・円だけ）",
        _ => "上から照らす",
    };

    public static string BandStorage(WorldMovingLightBand band) => band switch
    {
        WorldMovingLightBand.Low => "low",
        WorldMovingLightBand.MidLow => "mid_low",
        WorldMovingLightBand.MidHigh => "mid_high",
        WorldMovingLightBand.High => "high",
        _ => "full",
    };

    /// <summary>Tolerant reader: missing/unknown values return <paramref name="fallback"/>.</summary>
    public static WorldMovingLightBand ParseBand(string value, WorldMovingLightBand fallback) => value switch
    {
        "low" => WorldMovingLightBand.Low,
        "mid_low" => WorldMovingLightBand.MidLow,
        "mid_high" => WorldMovingLightBand.MidHigh,
        "high" => WorldMovingLightBand.High,
        "full" => WorldMovingLightBand.Full,
        _ => fallback,
    };

    /// <summary>
    /// Full has no single band index, so it gets its own label. Other bands are cast to a byte
    /// index for SongBands.
    /// </summary>
    public static string BandDisplayName(WorldMovingLightBand band) =>
        band == WorldMovingLightBand.Full ? "全体（4帯域の平均）" : SongBands.DisplayName((byte)band);
}
