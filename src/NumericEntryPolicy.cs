using System.Globalization;

namespace PribeZa;

/// <summary>
/// Reading numbers typed into the value-entry flyouts: full-width characters from the IME are
/// folded to ASCII, a unit may follow the number, and the value is kept to its range and step.
/// </summary>
internal static class NumericEntryPolicy
{
    public readonly record struct Result(bool IsAccepted, double Value);

    /// <summary>Full-width digits and signs to ASCII, the minus sign and comma decimal to '-' and '.', spaces removed.</summary>
    public static string Normalize(string? text)
    {
        var folded = (text ?? "").Normalize(System.Text.NormalizationForm.FormKC);
        var sb = new System.Text.StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            if (char.IsWhiteSpace(c)) continue;
            sb.Append(c switch
            {
                '\u2212' or '\u2010' or '\u2013' or '\u30FC' => '-',
                ',' => '.',
                _ => c,
            });
        }
        return sb.ToString();
    }

    /// <summary>Nearest multiple of <paramref name="step"/>; a step of 0 or less leaves the value as is.</summary>
    public static double RoundToStep(double value, double step)
        => step > 0 ? Math.Round(Math.Round(value / step) * step, 10) : value;

    /// <summary>
    /// A number, optionally followed by one of <paramref name="units"/>, clamped to min..max and
    /// rounded to the step. Text that is no number is not accepted.
    /// </summary>
    public static Result ParseNumber(string? text, double min, double max, double step, params string[] units)
    {
        var s = Normalize(text);
        foreach (var unit in units)
        {
            if (unit.Length > 0 && s.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
            {
                s = s[..^unit.Length];
                break;
            }
        }
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            return new Result(false, 0);
        return new Result(true, Math.Clamp(RoundToStep(value, step), min, max));
    }
}
