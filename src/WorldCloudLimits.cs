/*
 * Bounds that sent values must keep: avatar foot position, avatar height, and item payload byte
 * sizes.
 */
namespace PribeZa;

internal static class WorldCloudLimits
{
    /// 送って良い足元の中心の左端。
    public const double MinAvatarFootX = -7776.0;

    /// 送って良い足元の中心の右端。
    public const double MaxAvatarFootX = 11616.0;

    /// 送って良い足元の高さの上端。
    public const double MaxAvatarFootY = 860.0 * 12.0;

    public const double MinAvatarHeight = 64.0;

    public const double MaxAvatarHeight = 6480.0;

    /// <summary>
    /// 8 KiB, eight times the runtime and JSON caps below.
    /// </summary>
    public const int MaxItemConfigurationBytes = 8 * 1024;

    public const int MaxItemRuntimeBytes = 1024;

    public const int MaxItemJsonBytes = 1024;
}
