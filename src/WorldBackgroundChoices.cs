/*
 * Builds the background choice list: the fixed colour presets first, in their declared order, then
 * image presets from the cloud list, skipping any entry whose storage path is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

// WorldBackgroundChoice is in WorldBackgroundChoice.cs (the world settings need it without the cloud client).

internal static class WorldBackgroundChoices
{
    public static readonly (string Name, WorldColor Color)[] ColorPresets =
    [
        ("黒", new WorldColor(255, 0, 0, 0)),
        ("白", new WorldColor(255, 255, 255, 255)),
        ("グリーンバック", new WorldColor(255, 0, 255, 0)),
        ("マゼンタ", new WorldColor(255, 255, 0, 255)),
        ("ブルーバック", new WorldColor(255, 0, 0, 255)),
        ("透明（Spout）", WorldColor.Transparent)
    ];

    /// <summary>
    /// A null preset list gives only the colour choices. Image choices carry the preset's Id and
    /// StoragePath with a default colour.
    /// </summary>
    public static WorldBackgroundChoice[] Create(
        IReadOnlyList<CloudApiClient.WorldBackgroundInfo> presets) =>
        ColorPresets
            .Select(x => new WorldBackgroundChoice(x.Name, WorldBackgroundMode.Color, x.Color, "", "", ""))
        .Concat((presets ?? Array.Empty<CloudApiClient.WorldBackgroundInfo>())
            .Where(x => !string.IsNullOrWhiteSpace(x.StoragePath))
            .Select(x => new WorldBackgroundChoice(
                x.Name, WorldBackgroundMode.Image, default, "", x.Id, x.StoragePath)))
        .ToArray();
}
