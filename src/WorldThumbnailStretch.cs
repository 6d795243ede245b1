using static PribeZa.CloudApiClient;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// Wall posters often arrive as portraits/squares, while shipped thumbnails are landscape.
/// Non-landscape canvases are shown whole with Uniform; landscape ones fill the card with
/// UniformToFill, cropping only the excess edges.
/// </summary>
internal static class WorldThumbnailStretch
{
    /// <summary>
    /// A non-landscape canvas is shown uncropped; the default landscape case fills the card and
    /// crops its edges.
    /// </summary>
    public static Stretch For(WorldSummary world) => world.IsNonLandscapeCanvas
        ? Stretch.Uniform
        : Stretch.UniformToFill;
}
