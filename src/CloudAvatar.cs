/*
 * Chooses a user's avatar image and background. An absolute http or https avatar URL is loaded
 * remotely with a transparent background. Otherwise one of 32 bundled preset icons and one of 15
 * preset colours are chosen from the user id, using the id's leading hex digits or an FNV-1a hash,
 * so a user gets the same preset on every run. Brushes are cached in static fields.
 * FigureEncodeResult and FigureEncodeException hold an encoded image's data and an encoding
 * failure reason.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PribeZa;

public static class CloudAvatar
{
    public const int PresetCount = 32;
    private const int DisplaySizeDip = 56;

    private static SolidColorBrush? transparentBrush;

    private static bool UsesRemote(string avatarUrl) =>
        !string.IsNullOrEmpty(avatarUrl) &&
        Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme is "https" or "http";

    // cache-busting suffix, so an avatar that was uploaded moments ago actually shows up
    public static string SelfIconUrl(string apiBaseUrl, string userId, string avatarUrl)
    {
        // The first 12 hex digits of the avatar URL's SHA-256 change whenever the URL changes, so
        // a stale cached image is not reused. An empty URL yields v=none.
        var fingerprint = string.IsNullOrEmpty(avatarUrl)
            ? "none"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(avatarUrl))).Substring(0, 12);
        return $"{apiBaseUrl.TrimEnd('/')}/api/avatar/{Uri.EscapeDataString(userId)}?v={fingerprint}";
    }

    public static bool IsUploaded(string avatarUrl) =>
        !string.IsNullOrEmpty(avatarUrl) && avatarUrl.Contains("/api/avatar/", StringComparison.Ordinal);

    public static ImageSource Build(string avatarUrl, string userId, Action onRemoteFailed)
    {
        if (UsesRemote(avatarUrl))
        {
            var bitmap = new BitmapImage(new Uri(avatarUrl));
            // Tells the caller that the remote image failed to load, so it can react, for example
            // by switching to the preset.
            bitmap.ImageFailed += (_, _) => onRemoteFailed();
            return bitmap;
        }
        return Preset(userId);
    }

    // Decode at display size in logical pixels so only small bitmaps stay alive.
    public static BitmapImage Preset(string userId)
    {
        var index = PresetIndex(userId);
        return new BitmapImage
        {
            DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
            DecodePixelWidth = DisplaySizeDip,
            DecodePixelHeight = DisplaySizeDip,
            UriSource = new Uri($"ms-appx:///Resource/PresetAvatars/icon{index:D4}.png"),
        };
    }

    public static int PresetIndex(string userId)
    {
        var hex = userId;
        // Example: "user_0000002a…" parses 0000002a as 42, and 42 % 32 = 10 picks icon0010.png.
        // Ids that don't start with 8 hex digits after the prefix hash the full id, prefix
        // included.
        if (hex.StartsWith("user_", StringComparison.Ordinal)) hex = hex.Substring(5);
        if (hex.Length >= 8 && uint.TryParse(hex.AsSpan(0, 8), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var head))
            return (int)(head % PresetCount);
        return (int)(Fnv1a(userId, "") % PresetCount);
    }

    // Solid #RRGGBB preset background colours.
    private static readonly uint[] BackgroundPalette =
    {
        0xD1BEF4, 0xE9B7E4, 0xF9B2CE, 0xFFB2B7, 0xFBB6A3, 0xEFBD94, 0xDCC48E,
        0xC4CB92, 0xAAD19F, 0x91D5B3, 0x7CD6CA, 0x72D5E0, 0x7AD2F2, 0x92CDFC, 0xB2C5FD,
    };

    public const int BackgroundCount = 15;

    public static Brush BackgroundFor(string avatarUrl, string userId) =>
        UsesRemote(avatarUrl)
            ? transparentBrush ??= new SolidColorBrush(Colors.Transparent)
            : PresetBackground(userId);

    public static uint PresetBackgroundRgb(string userId) =>
        BackgroundPalette[BackgroundIndex(userId)];

    public static SolidColorBrush PresetBackground(string userId)
    {
        var index = BackgroundIndex(userId);
        // Each palette slot's brush is built once and reused. The shifts and byte casts split
        // 0xRRGGBB into channels, e.g. 0x123456 into 0x12, 0x34 and 0x56.
        return backgroundBrushes[index] ??= new SolidColorBrush(Windows.UI.Color.FromArgb(
            255, (byte)(BackgroundPalette[index] >> 16), (byte)(BackgroundPalette[index] >> 8), (byte)BackgroundPalette[index]));
    }

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below BackgroundPalette,
    /// whose Length it reads.
    /// </summary>
    private static readonly SolidColorBrush?[] backgroundBrushes = new SolidColorBrush[BackgroundPalette.Length];

    /// <summary>
    /// The "#bg" salt gives a hash different from the unsalted one PresetIndex falls back to, so
    /// the colour is not tied to the icon choice.
    /// </summary>
    public static int BackgroundIndex(string userId) =>
        (int)(Fnv1a(userId, "#bg") % (uint)BackgroundPalette.Length);

    // fixed FNV-1a, stable across processes, unlike GetHashCode,
    // which is randomized per process on .NET Core.
    private static uint Fnv1a(string s, string salt)
    {
        // unchecked lets the multiplications wrap modulo 2^32, as FNV-1a expects. The salt is
        // mixed in after the string.
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in s) hash = (hash ^ c) * 16777619u;
            foreach (var c in salt) hash = (hash ^ c) * 16777619u;
            return hash;
        }
    }
}

internal sealed class FigureEncodeResult
{
    /// <summary>
    /// The defaults describe a single-frame PNG with no bytes yet.
    /// </summary>
    public byte[] Bytes = Array.Empty<byte>();
    public string MediaType = "image/png";
    public int FrameCount = 1;
    public int Width;
    public int Height;
    public int SourceWidth;
    public int SourceHeight;
}

internal sealed class FigureEncodeException : Exception
{
    public string Reason { get; }
    public FigureEncodeException(string reason, string message) : base(message)
    {
        Reason = reason;
    }
}
