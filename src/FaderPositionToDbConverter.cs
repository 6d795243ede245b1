/*
 * Converts a bound fader position into a decibel label through MeterMath's fader curve and dB
 * formatter; conversion runs one way only.
 */
using System;
using Microsoft.UI.Xaml.Data;

namespace PribeZa;

/// <summary>Shows a fader position as a decibel label.</summary>
public sealed class FaderPositionToDbConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        double pos = value is double d ? d : System.Convert.ToDouble(value);
        return MeterMath.FormatDb(MeterMath.FaderPositionToDb(pos));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
