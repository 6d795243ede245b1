namespace PribeZa;

internal readonly record struct WorldBackgroundChoice(
    string Name,
    WorldBackgroundMode Mode,
    WorldColor Color,
    string AssetPath,
    string BackgroundId,
    string AssetReference);
