/*
 * Converts stored row colors into WinUI brushes. It relies on PlaylistRowColor to validate and
 * normalize a value, and makes one shared SolidColorBrush per distinct color.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// 曲の色を SolidColorBrush に直す側。判定は PlaylistRowColor が受け持つ。
/// </summary>
internal static class PlaylistRowColorBrush
{
    /// <summary>
    /// Keyed by the normalized hex, so #fad4dc and FAD4DC share one brush.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Cache = new();

    /// <summary>
    /// 正規化した色ごとにブラシを使い回す。色でなければ null。
    /// </summary>
    public static SolidColorBrush? For(string rowColor)
    {
        if (!PlaylistRowColor.TryGetRgb(rowColor, out byte r, out byte g, out byte b))
            return null;
        string key = PlaylistRowColor.Normalize(rowColor);
        if (!Cache.TryGetValue(key, out var brush))
        {
            brush = new SolidColorBrush(Color.FromArgb(255, r, g, b));
            Cache[key] = brush;
        }
        return brush;
    }

    /// <summary>
    /// 色つきの行の上に載せる前景色。
    /// </summary>
    private static SolidColorBrush? onSwatch;

    /// <summary>
    /// Created on first use and reused for every colored row after that.
    /// </summary>
    public static SolidColorBrush OnSwatch => onSwatch ??= new(Color.FromArgb(255, 26, 26, 26));
}
