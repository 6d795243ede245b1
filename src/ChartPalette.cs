/*
 * ChartColors keeps one color per ChartRole in an array indexed by the role's integer value, and
 * Load fills it from AppTheme using keys of the form "Chart" + role name + "Color". ChartPalette
 * creates two instances lazily: Current follows the app's theme, and Instrument always loads the
 * dark variant. The first access to either one hooks AppTheme.Changed a single time. On a theme
 * change, whichever instances exist reload and then ChartPalette.Changed fires. Brush and
 * InstrumentBrush hand the same keys to ThemeBrushes.
 */
using System;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>測光図の色の一式。役割（ChartRole）ごとにテーマから色を読む。</summary>
internal sealed class ChartColors
{
    /// <summary>
    /// The role's integer value is the array index, so ChartRole values must run from 0 to
    /// RoleCount - 1; any other value throws IndexOutOfRangeException.
    /// </summary>
    public Windows.UI.Color Get(ChartRole role) => colors[(int)role];

    public Windows.UI.Color Background => colors[(int)ChartRole.Background];
    public Windows.UI.Color Grid => colors[(int)ChartRole.Grid];
    public Windows.UI.Color Axis => colors[(int)ChartRole.Axis];
    public Windows.UI.Color Text => colors[(int)ChartRole.Text];
    public Windows.UI.Color TextMuted => colors[(int)ChartRole.TextMuted];
    public Windows.UI.Color Series1 => colors[(int)ChartRole.Series1];
    public Windows.UI.Color Series2 => colors[(int)ChartRole.Series2];
    public Windows.UI.Color Series3 => colors[(int)ChartRole.Series3];
    public Windows.UI.Color Series4 => colors[(int)ChartRole.Series4];
    public Windows.UI.Color Series5 => colors[(int)ChartRole.Series5];
    public Windows.UI.Color Series6 => colors[(int)ChartRole.Series6];
    public Windows.UI.Color Good => colors[(int)ChartRole.Good];
    public Windows.UI.Color Warn => colors[(int)ChartRole.Warn];
    public Windows.UI.Color Bad => colors[(int)ChartRole.Bad];
    public Windows.UI.Color Marker => colors[(int)ChartRole.Marker];
    public Windows.UI.Color Caution => colors[(int)ChartRole.Caution];

    internal void Load(bool? dark)
    {
        for (int i = 0; i < colors.Length; i++)
        {
            string key = ChartPalette.KeyOf((ChartRole)i);
            // A null argument asks AppTheme for the color of the current theme, while a bool asks
            // for that theme's variant explicitly. A missing key falls back to magenta.
            colors[i] = dark is { } d ? AppTheme.Color(key, d) ?? Microsoft.UI.Colors.Magenta
                : AppTheme.Color(key) ?? Microsoft.UI.Colors.Magenta;
        }
    }

    /// <summary>
    /// Entries stay all-zero (transparent) until Load runs.
    /// </summary>
    private readonly Windows.UI.Color[] colors = new Windows.UI.Color[ChartPalette.RoleCount];
}

/// <summary>
/// 測光図の色。ここは色のキー（"Chart{役割}Color"）だけを持ち、色の値はテーマ（AppTheme）から読む。
/// Currentはアプリの配色に従い、Instrumentは常にダークテーマの色を使う。
/// テーマが変わると両方を読み直してChangedを通知する。
/// </summary>
internal static class ChartPalette
{
    /// <summary>
    /// Must equal the number of ChartRole members, because both the key table and each color array
    /// are sized from it.
    /// </summary>
    internal const int RoleCount = 16;

    public static event Action? Changed;

    private static ChartColors? current;
    private static ChartColors? instrument;
    /// <summary>
    /// Both getters call Subscribe, so this flag keeps the AppTheme.Changed handler from being
    /// added twice.
    /// </summary>
    private static bool subscribed;

    // 表示
    public static ChartColors Current
    {
        get
        {
            if (current == null)
            {
                current = new ChartColors();
                current.Load(null);
                // The colors are loaded before the handler is attached, so the first Load does not
                // depend on a theme event.
                Subscribe();
            }
            return current;
        }
    }

    // スペアナ
    public static ChartColors Instrument
    {
        get
        {
            if (instrument == null)
            {
                instrument = new ChartColors();
                instrument.Load(true);
                Subscribe();
            }
            return instrument;
        }
    }

    /// <summary>テーマの変更に追従するブラシ。</summary>
    public static SolidColorBrush Brush(ChartRole role) => ThemeBrushes.Follow(KeyOf(role));

    /// <summary>スペアナ用（常にダーク）の色に追従するブラシ。</summary>
    public static SolidColorBrush InstrumentBrush(ChartRole role) => ThemeBrushes.FollowInstrument(KeyOf(role));

    internal static string KeyOf(ChartRole role) => keys[(int)role];

    /// <summary>
    /// For example, ChartRole.Grid becomes "ChartGridColor", since the enum's ToString returns the
    /// member name.
    /// </summary>
    private static string[] BuildKeys()
    {
        string[] result = new string[RoleCount];
        for (int i = 0; i < result.Length; i++)
            result[i] = "Chart" + ((ChartRole)i).ToString() + "Color";
        return result;
    }

    private static void Subscribe()
    {
        if (subscribed) return;
        subscribed = true;
        // The handler is never removed, and it reloads only the instances already created; a null
        // one is skipped.
        AppTheme.Changed += () =>
        {
            current?.Load(null);
            instrument?.Load(true);
            // An exception from a Changed subscriber is swallowed here, and any subscribers after
            // it in the invocation list do not run for that change.
            try
            {
                Changed?.Invoke();
            }
            catch (Exception)
            {
            }
        };
    }

    /// <summary>
    /// Built once during type initialization, before any KeyOf call can read it.
    /// </summary>
    private static readonly string[] keys = BuildKeys();
}
