using System.Globalization;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace PribeZa;

/// <summary>What the value-entry flyout of a slider shows and how it reads the typed text (as a slider value).</summary>
internal sealed record SliderEntrySpec(string Hint, string Initial, Func<string, double?> Parse);

/// <summary>
/// Typed value entry for sliders: a right-click opens <see cref="ValueInputFlyout"/> with the
/// slider's spec, and the parsed value is set on the slider.
/// </summary>
internal static class SliderValueEntry
{
    private const double FineStepDb = 0.5;

    /// <summary>A null spec leaves the right-click to the slider.</summary>
    public static void Attach(Slider slider, Func<SliderEntrySpec?> spec)
    {
        slider.RightTapped += (_, e) =>
        {
            if (spec() is not { } s) return;
            e.Handled = true;
            ValueInputFlyout.Show(slider, s.Hint, s.Initial, s.Parse, v => slider.Value = Math.Clamp(v, slider.Minimum, slider.Maximum));
        };
    }

    /// <summary>
    /// Entry in percent: <paramref name="sliderStep"/> is the slider value of 1 %, typed percent
    /// is rounded to <paramref name="entryStep"/>.
    /// </summary>
    public static void AttachPercent(Slider slider, string label, double sliderStep = 0.01, double entryStep = 1)
    {
        Attach(slider, () =>
        {
            double min = slider.Minimum / sliderStep, max = slider.Maximum / sliderStep;
            return new SliderEntrySpec(
                $"{label}: {min:0} 〜 {max:0} %",
                (slider.Value / sliderStep).ToString("0", CultureInfo.InvariantCulture),
                text => NumericEntryPolicy.ParseNumber(text, min, max, entryStep, "%") is { IsAccepted: true } r
                    ? r.Value * sliderStep
                    : null);
        });
    }

    /// <summary>Entry in dB for a volume fader (position 0..1 on the fader curve); "-inf" mutes.</summary>
    public static SliderEntrySpec FaderDbSpec(Slider slider)
        => new(
            $"音量: −∞ 〜 +{MeterMath.FaderMaxDb:0} dB",
            MeterMath.FormatDb(MeterMath.FaderPositionToDb(slider.Value)),
            text =>
            {
                var s = NumericEntryPolicy.Normalize(text);
                if (s.EndsWith("dB", StringComparison.OrdinalIgnoreCase)) s = s[..^2];
                if (s is "-∞" or "-inf" or "∞") return 0;
                return NumericEntryPolicy.ParseNumber(s, double.NegativeInfinity, MeterMath.FaderMaxDb, 0.1) is { IsAccepted: true } r
                    ? MeterMath.DbToFaderPosition(r.Value)
                    : null;
            });

    /// <summary>Arrow keys move a fader by <see cref="FineStepDb"/> dB; false when the key is not one of them or the fader is muted.</summary>
    public static bool TryFineStepFaderDb(Slider slider, VirtualKey key)
    {
        double sign = key switch
        {
            VirtualKey.Up or VirtualKey.Right => 1,
            VirtualKey.Down or VirtualKey.Left => -1,
            _ => 0,
        };
        double db = MeterMath.FaderPositionToDb(slider.Value);
        if (sign == 0 || double.IsNegativeInfinity(db)) return false;
        db = Math.Min(MeterMath.FaderMaxDb, NumericEntryPolicy.RoundToStep(db, FineStepDb) + sign * FineStepDb);
        slider.Value = MeterMath.DbToFaderPosition(db);
        return true;
    }
}
