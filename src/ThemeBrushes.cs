/*
 * Hands out cached SolidColorBrush instances keyed by resource name, from one table that follows
 * the current theme and one that is always painted with dark colors. When AppTheme.Changed fires,
 * the same instances are repainted in place rather than replaced. Get creates and paints a brush
 * on its first request and subscribes RepaintAll only once. Paint resolves a key from a theme
 * brush first, then a theme color, then falls back to magenta.
 */
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// コードで使うブラシをテーマの色に合わせます。テーマが変わるとブラシの色を塗り替えるため、
/// 一度受け取ったブラシはそのまま使い続けられる。
/// </summary>
internal static class ThemeBrushes
{
    private static readonly Dictionary<string, SolidColorBrush> brushes = new();

    private static readonly Dictionary<string, SolidColorBrush> instrumentBrushes = new();
    /// <summary>
    /// This flag keeps RepaintAll from being attached to AppTheme.Changed more than once.
    /// </summary>
    private static bool subscribed;

    /// <summary>
    /// 現在のテーマに合わせて塗られるブラシ。テーマが変わると同じブラシの色を塗り替える。
    /// </summary>
    public static SolidColorBrush Follow(string key) => Get(brushes, key);

    /// <summary>
    /// 器具の描画に使うブラシ (常に暗テーマの色で塗る)。
    /// </summary>
    public static SolidColorBrush FollowInstrument(string key) => Get(instrumentBrushes, key);

    private static SolidColorBrush Get(Dictionary<string, SolidColorBrush> table, string key)
    {
        // Returning the cached instance is what lets a repaint reach every holder of the same key.
        if (table.TryGetValue(key, out var brush)) return brush;
        brush = new SolidColorBrush();
        Paint(brush, key, Instrument(table));
        table[key] = brush;
        if (!subscribed)
        {
            subscribed = true;
            AppTheme.Changed += RepaintAll;
        }
        return brush;
    }

    /// <summary>
    /// The instrument table yields true, which forces dark colors. Null makes Paint follow
    /// AppTheme.IsDark.
    /// </summary>
    private static bool? Instrument(Dictionary<string, SolidColorBrush> table) =>
        ReferenceEquals(table, instrumentBrushes) ? true : null;

    /// <summary>よく使う用途別のブラシ。</summary>
    public static SolidColorBrush Danger => Follow("DangerBrush");
    public static SolidColorBrush Warning => Follow("WarningBrush");
    public static SolidColorBrush Caution => Follow("CautionBrush");
    public static SolidColorBrush Success => Follow("SuccessBrush");
    public static SolidColorBrush TextSecondary => Follow("TextSecondaryBrush");
    public static SolidColorBrush Recording => Follow("RecordingBrush");
    public static SolidColorBrush RecordingFill => Follow("RecordingFillBrush");
    public static SolidColorBrush OnRecordingForeground => Follow("OnRecordingForegroundBrush");

    private static void RepaintAll()
    {
        // Each table is repainted with the same dark argument that Get used for it, so instrument
        // brushes stay dark after a theme change.
        foreach (var pair in brushes) Paint(pair.Value, pair.Key, null);
        foreach (var pair in instrumentBrushes) Paint(pair.Value, pair.Key, true);
    }

    private static void Paint(SolidColorBrush target, string key, bool? dark)
    {
        bool useDark = dark ?? AppTheme.IsDark;
        // A brush source copies both color and opacity. A plain color resets opacity to 1. The
        // magenta branch leaves the previous opacity unchanged.
        if (AppTheme.Brush(key, useDark) is SolidColorBrush source)
        {
            target.Color = source.Color;
            target.Opacity = source.Opacity;
        }
        else if (AppTheme.Color(key, useDark) is { } color)
        {
            target.Color = color;
            target.Opacity = 1;
        }
        else
        {
            target.Color = Colors.Magenta;   // テーマに定義がない — 目立つ色で足りない定義を露出させる
        }
    }

    /// <summary>アプリのリソースからスタイルを引く。見つからなければ null。</summary>
    public static Style? Style(string key)
    {
        // Returns null when there is no current Application, the key is absent, or the resource is
        // not a Style.
        return Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;
    }
}
