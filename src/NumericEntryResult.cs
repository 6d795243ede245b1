/*
 * Holds a numeric field's outcome as a status and a value; any status but Rejected counts as
 * accepted.
 */
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace PribeZa;

/// <summary>
/// 数値欄の入力結果。受け付けなかった時は<see cref="Rejected"/>で値はNaN。
/// </summary>
public readonly record struct NumericEntryResult(NumericEntryStatus Status, double Value)
{
    public bool IsAccepted => Status != NumericEntryStatus.Rejected;

    public static NumericEntryResult Rejected => new(NumericEntryStatus.Rejected, double.NaN);
}
