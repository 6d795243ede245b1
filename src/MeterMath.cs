/*
 * Converts between linear gain, decibels, a 0–1 meter bar fill and a 0–1 fader position, and
 * formats dB labels. Gain and dB relate by 20·log10, and non-positive gain maps to negative
 * infinity. The fader follows a piecewise-linear curve through FaderAnchors, plus a 20 dB tail
 * down to the mute threshold. FaderPositionToDb and DbToFaderPosition invert each other on that
 * curve, and the linear fader helpers chain through them.
 */
using System;

namespace PribeZa;

/// <summary>Conversions between linear gain, decibels, meter bar fill and fader position.</summary>
public static class MeterMath
{
    public const double MinMeterDb = -60d;
    public const double MaxMeterDb = 0d;
    public const double FaderMinDb = -60d;
    public const double FaderMaxDb = 12d;
    public const double MutePositionThreshold = 0.0005;

    public static readonly double MaxFaderLinear = DbToLinear(FaderMaxDb);

    /// <summary>
    /// Both columns must rise together, because the lookup loops take the first anchor at or above
    /// the input.
    /// </summary>
    private static readonly (double Position, double Db)[] FaderAnchors =
    [
        (0.05, -60d),
        (0.3, -36d),
        (0.55, -12d),
        (0.8, 0d),
        (1d, 12d),
    ];

    public static readonly (double Db, string Label, bool IsMajor)[] FaderTicks =
    [
        (-60d, "−∞", false),
        (-36d, "-36", false),
        (-12d, "-12", false),
        (0d, "0", true),
        (12d, "+12", false),
    ];

    public static double LinearToDb(double linear)
    {
        if (linear <= 0d)
        {
            return double.NegativeInfinity;
        }

        return 20d * Math.Log10(linear);
    }

    public static double LinearToBarNormalized(double linear, double minDb = MinMeterDb, double maxDb = MaxMeterDb)
    {
        return DbToBarNormalized(LinearToDb(linear), minDb, maxDb);
    }

    public static double DbToBarNormalized(double db, double minDb = MinMeterDb, double maxDb = MaxMeterDb)
    {
        if (double.IsNegativeInfinity(db) || db <= minDb)
        {
            return 0d;
        }

        if (db >= maxDb)
        {
            return 1d;
        }

        // Example with the defaults: -30 dB fills 0.5 of the bar.
        return (db - minDb) / (maxDb - minDb);
    }

    /// <summary>Piecewise linear between the anchors; below the first anchor the level falls another 20 dB towards mute.</summary>
    public static double FaderPositionToDb(double pos)
    {
        if (pos <= MutePositionThreshold)
        {
            return double.NegativeInfinity;
        }

        var first = FaderAnchors[0];
        if (pos <= first.Position)
        {
            // Example: position 0.025 gives t≈0.495, which is about -70.1 dB; the tail spans -80
            // to -60 dB.
            double t = (pos - MutePositionThreshold) / (first.Position - MutePositionThreshold);
            return first.Db - 20d * (1d - t);
        }

        for (int i = 1; i < FaderAnchors.Length; i++)
        {
            if (pos <= FaderAnchors[i].Position)
            {
                var lo = FaderAnchors[i - 1];
                var hi = FaderAnchors[i];
                double t = (pos - lo.Position) / (hi.Position - lo.Position);
                // Example: 0.675 lies halfway between 0.55 and 0.8, giving -6 dB.
                return lo.Db + (hi.Db - lo.Db) * t;
            }
        }

        // Positions above 1 clamp to +12 dB.
        return FaderAnchors[^1].Db;
    }

    public static double DbToFaderPosition(double db)
    {
        if (double.IsNegativeInfinity(db))
        {
            return 0d;
        }

        var first = FaderAnchors[0];
        if (db <= first.Db - 20d)
        {
            return 0d;
        }

        if (db <= first.Db)
        {
            double t = (db - (first.Db - 20d)) / 20d;
            // At -80 dB this returns exactly the mute threshold, which FaderPositionToDb reads
            // back as mute.
            return MutePositionThreshold + t * (first.Position - MutePositionThreshold);
        }

        for (int i = 1; i < FaderAnchors.Length; i++)
        {
            if (db <= FaderAnchors[i].Db)
            {
                var lo = FaderAnchors[i - 1];
                var hi = FaderAnchors[i];
                double t = (db - lo.Db) / (hi.Db - lo.Db);
                return lo.Position + (hi.Position - lo.Position) * t;
            }
        }

        // Levels above +12 dB pin the fader at the top.
        return 1d;
    }

    public static double DbToLinear(double db)
    {
        if (double.IsNegativeInfinity(db))
        {
            return 0d;
        }

        // Example: -6 dB gives about 0.501, and +12 dB gives about 3.98.
        return Math.Pow(10d, db / 20d);
    }

    public static double FaderPositionToLinear(double pos)
    {
        if (pos <= MutePositionThreshold)
        {
            return 0d;
        }

        return DbToLinear(FaderPositionToDb(pos));
    }

    public static double LinearToFaderPosition(double linear)
    {
        if (linear <= 0d)
        {
            return 0d;
        }

        return DbToFaderPosition(LinearToDb(linear));
    }

    public static string FormatDb(double db)
    {
        // Levels at or below -60 dB read as minus infinity, so the fader's whole -80 to -60 dB
        // tail shows −∞ dB.
        if (double.IsNegativeInfinity(db) || db <= MinMeterDb)
        {
            return "−∞ dB";
        }

        if (db >= 0d)
        {
            // Zero shows as +0.0 dB; the number follows the current culture's format.
            return $"+{db:0.0} dB";
        }

        return $"{db:0.0} dB";
    }
}
