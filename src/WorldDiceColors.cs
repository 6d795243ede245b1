namespace PribeZa;

/// <summary>A die's look: body and pip (ink) colours as 0xRRGGBB, with its preset name.</summary>
internal sealed record WorldDiceColors(string Label, uint Body, uint Ink, float Gloss = 0.5f)
{
    /// <summary>The body as an opaque world colour.</summary>
    public WorldColor Background => WorldDiceItemState.Opaque(Body);
}

/// <summary>The colour presets offered for dice; the first is the default.</summary>
internal static class WorldDicePalette
{
    public static readonly WorldDiceColors[] Presets =
    [
        new("白", 0xF5F5F0, 0x202020),
        new("黒", 0x202124, 0xF5F5F0),
        new("赤", 0xC62828, 0xFFFFFF),
        new("青", 0x1E5BB8, 0xFFFFFF),
        new("緑", 0x2E7D32, 0xFFFFFF),
        new("黄", 0xF9C80E, 0x202020),
        new("紫", 0x6A3FA0, 0xFFFFFF),
        new("桃", 0xF48FB1, 0x202020),
    ];

    public static WorldDiceColors Default => Presets[0];
}
