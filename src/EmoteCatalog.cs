/*
 * Maps each emote kind to fixed presentation data: a short text glyph, a display label, an asset
 * file name and packaged URI, a 24-bit RGB color, and a storage id derived from the file name.
 * Each mapping is a switch with a fallback arm for values outside the listed members, so an
 * unlisted kind still gets a usable result. TryParseStorageId reverses StorageId by scanning the
 * enum values, so storage ids follow the asset file names without a second table.
 */
namespace PribeZa;

public static class EmoteCatalog
{
    /// <summary>
    /// Drops a trailing ".png" case-insensitively, so RaiseHand yields "raise_hand"; a name without
    /// that extension is returned unchanged, and the fallback file name gives "sparkle".
    /// </summary>
    public static string StorageId(EmoteKind kind)
    {
        var fileName = AssetFileName(kind);
        return fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^4]
            : fileName;
    }

    /// <summary>
    /// Trims surrounding whitespace, then compares case-sensitively against the storage id of each
    /// enum value in declaration order, so " heart " parses to Heart but "Heart" does not; null is
    /// treated as an empty string. When nothing matches, kind is set to default and false is
    /// returned.
    /// </summary>
    public static bool TryParseStorageId(string? value, out EmoteKind kind)
    {
        string text = (value ?? "").Trim();
        foreach (var candidate in Enum.GetValues<EmoteKind>())
        {
            if (string.Equals(StorageId(candidate), text, StringComparison.Ordinal))
            {
                kind = candidate;
                return true;
            }
        }
        kind = default;
        return false;
    }

    /// <summary>
    /// All cyalume colors share one glyph, so in text form only Rgb tells them apart.
    /// </summary>
    public static string Glyph(EmoteKind kind) => kind switch
    {
        EmoteKind.Ok => "OK",
        EmoteKind.Ng => "NG",
        EmoteKind.Applause => "👏",
        EmoteKind.Surprise => "!",
        EmoteKind.Fanfare => "★",
        EmoteKind.Heart => "♥",
        EmoteKind.Laugh => "笑",
        EmoteKind.Cry => "涙",
        EmoteKind.Sparkle => "✦",
        EmoteKind.Question => "?",
        EmoteKind.RaiseHand => "挙",
        EmoteKind.MuteMask => "禁",
        EmoteKind.Bomb => "●",
        EmoteKind.Money => "$",
        EmoteKind.CyalumeRed => "│",
        EmoteKind.CyalumeOrange => "│",
        EmoteKind.CyalumeYellow => "│",
        EmoteKind.CyalumeGreen => "│",
        EmoteKind.CyalumeBlue => "│",
        EmoteKind.CyalumePurple => "│",
        EmoteKind.CyalumePink => "│",
        _ => "?"
    };

    public static string Label(EmoteKind kind) => kind switch
    {
        EmoteKind.Ok => "OK",
        EmoteKind.Ng => "NG",
        EmoteKind.Applause => "拍手",
        EmoteKind.Surprise => "びっくり",
        EmoteKind.Fanfare => "ファンファーレ",
        EmoteKind.Heart => "ハート",
        EmoteKind.Laugh => "笑い",
        EmoteKind.Cry => "泣き",
        EmoteKind.Sparkle => "キラキラ",
        EmoteKind.Question => "クエスチョン",
        EmoteKind.RaiseHand => "挙手",
        EmoteKind.MuteMask => "発言禁止マスク",
        EmoteKind.Bomb => "爆弾",
        EmoteKind.Money => "お金（ドル）",
        EmoteKind.CyalumeRed => "サイリウム（赤）",
        EmoteKind.CyalumeOrange => "サイリウム（橙）",
        EmoteKind.CyalumeYellow => "サイリウム（黄）",
        EmoteKind.CyalumeGreen => "サイリウム（緑）",
        EmoteKind.CyalumeBlue => "サイリウム（青）",
        EmoteKind.CyalumePurple => "サイリウム（紫）",
        EmoteKind.CyalumePink => "サイリウム（桃）",
        _ => "エモート"
    };

    /// <summary>
    /// Unlisted kinds fall back to the sparkle image, so an asset name is returned for any value.
    /// </summary>
    public static string AssetFileName(EmoteKind kind) => kind switch
    {
        EmoteKind.Ok => "ok.png",
        EmoteKind.Ng => "ng.png",
        EmoteKind.Applause => "applause.png",
        EmoteKind.Surprise => "surprise.png",
        EmoteKind.Fanfare => "fanfare.png",
        EmoteKind.Heart => "heart.png",
        EmoteKind.Laugh => "laugh.png",
        EmoteKind.Cry => "cry.png",
        EmoteKind.Sparkle => "sparkle.png",
        EmoteKind.Question => "question.png",
        EmoteKind.RaiseHand => "raise_hand.png",
        EmoteKind.MuteMask => "mute_mask.png",
        EmoteKind.Bomb => "bomb.png",
        EmoteKind.Money => "money.png",
        EmoteKind.CyalumeRed => "cyalume_red.png",
        EmoteKind.CyalumeOrange => "cyalume_orange.png",
        EmoteKind.CyalumeYellow => "cyalume_yellow.png",
        EmoteKind.CyalumeGreen => "cyalume_green.png",
        EmoteKind.CyalumeBlue => "cyalume_blue.png",
        EmoteKind.CyalumePurple => "cyalume_purple.png",
        EmoteKind.CyalumePink => "cyalume_pink.png",
        _ => "sparkle.png"
    };

    /// <summary>
    /// Builds a package-relative ms-appx URI under Resource/Emotes from the asset file name.
    /// </summary>
    public static Uri AssetUri(EmoteKind kind)
        => new("ms-appx:///Resource/Emotes/" + AssetFileName(kind));

    /// <summary>
    /// Colors are packed as 0xRRGGBB with no alpha byte; unlisted kinds get white.
    /// </summary>
    public static uint Rgb(EmoteKind kind) => kind switch
    {
        EmoteKind.Ok => 0x31C46C,
        EmoteKind.Ng => 0xF05252,
        EmoteKind.Applause => 0xF4B942,
        EmoteKind.Surprise => 0xFF8A34,
        EmoteKind.Fanfare => 0x8B6CF6,
        EmoteKind.Heart => 0xF04F78,
        EmoteKind.Laugh => 0xFFD22E,
        EmoteKind.Cry => 0x45B7F2,
        EmoteKind.Sparkle => 0xFFD447,
        EmoteKind.Question => 0x8068E8,
        EmoteKind.RaiseHand => 0xF4B942,
        EmoteKind.MuteMask => 0xF05252,
        EmoteKind.Bomb => 0x404858,
        EmoteKind.Money => 0x4FC06C,
        EmoteKind.CyalumeRed => 0xFF3B4D,
        EmoteKind.CyalumeOrange => 0xFF8A34,
        EmoteKind.CyalumeYellow => 0xFFE13B,
        EmoteKind.CyalumeGreen => 0x42D66B,
        EmoteKind.CyalumeBlue => 0x45A7FF,
        EmoteKind.CyalumePurple => 0x9A68F5,
        EmoteKind.CyalumePink => 0xFF5FA2,
        _ => 0xFFFFFF
    };

    /// <summary>
    /// Range test over enum order, so it holds only while the cyalume members stay declared
    /// contiguously from CyalumeRed to CyalumePink.
    /// </summary>
    public static bool IsCyalume(EmoteKind kind) => kind is >= EmoteKind.CyalumeRed and <= EmoteKind.CyalumePink;
}
