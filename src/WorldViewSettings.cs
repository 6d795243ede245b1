using System.Globalization;

namespace PribeZa;

/// <summary>
/// How the world view may zoom and how the background follows it: stored in the world's settings
/// and synced to members. Normalize keeps every value inside what the settings window offers.
/// </summary>
internal readonly record struct WorldViewSettings(
    bool AllowZoom,
    WorldBackgroundViewMode BackgroundMode,
    double BackgroundParallax,
    double BackgroundZoom)
{
    public const double MinParallax = -2;
    public const double MaxParallax = 3;
    public const double MinBackgroundZoom = 1;
    public const double MaxBackgroundZoom = 4;

    public static readonly WorldViewSettings Default = new(false, WorldBackgroundViewMode.Scroll, 1, 1);

    public static WorldViewSettings Of(WorldSettingsState settings) =>
        new(settings.AllowViewZoom, settings.BackgroundViewMode, settings.BackgroundParallax, settings.BackgroundViewZoom);

    /// <summary>A non-finite value falls back to the default; others are clamped to the range.</summary>
    public WorldViewSettings Normalize() => new(
        AllowZoom,
        BackgroundMode == WorldBackgroundViewMode.Fixed ? WorldBackgroundViewMode.Fixed : WorldBackgroundViewMode.Scroll,
        double.IsFinite(BackgroundParallax) ? Math.Clamp(BackgroundParallax, MinParallax, MaxParallax) : Default.BackgroundParallax,
        double.IsFinite(BackgroundZoom) ? Math.Clamp(BackgroundZoom, MinBackgroundZoom, MaxBackgroundZoom) : Default.BackgroundZoom);

    /// <summary>Writes the normalized values into the world's settings (the inverse of Of).</summary>
    public void ApplyTo(WorldSettingsState settings)
    {
        var value = Normalize();
        settings.AllowViewZoom = value.AllowZoom;
        settings.BackgroundViewMode = value.BackgroundMode;
        settings.BackgroundParallax = value.BackgroundParallax;
        settings.BackgroundViewZoom = value.BackgroundZoom;
    }

    public static string ModeStorage(WorldBackgroundViewMode mode) =>
        mode == WorldBackgroundViewMode.Fixed ? "fixed" : "scroll";

    /// <summary>Anything but "fixed" reads as Scroll.</summary>
    public static WorldBackgroundViewMode ParseMode(string? value) =>
        string.Equals(value?.Trim(), "fixed", StringComparison.OrdinalIgnoreCase) ? WorldBackgroundViewMode.Fixed : WorldBackgroundViewMode.Scroll;

    public static WorldViewSettings FromStorage(bool? allowZoom, string? mode, double? parallax, double? backgroundZoom) =>
        new WorldViewSettings(
            allowZoom ?? Default.AllowZoom,
            ParseMode(mode),
            parallax ?? Default.BackgroundParallax,
            backgroundZoom ?? Default.BackgroundZoom).Normalize();

    /// <summary>The zoom slider runs 0..100 and maps exponentially onto 1..4 (50 is 2x).</summary>
    public static double BackgroundZoomToSlider(double zoom) =>
        Math.Clamp(Math.Log(Math.Clamp(zoom, MinBackgroundZoom, MaxBackgroundZoom)) / Math.Log(MaxBackgroundZoom) * 100, 0, 100);

    public static double SliderToBackgroundZoom(double slider) =>
        Math.Pow(MaxBackgroundZoom, Math.Clamp(slider, 0, 100) / 100);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"zoom={AllowZoom} mode={ModeStorage(BackgroundMode)} parallax={BackgroundParallax} bgzoom={BackgroundZoom}");
}
