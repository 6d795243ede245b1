/*
 * Provides the shared base for text items, which adds a background color to the font appearance,
 * and three concrete items: BGM title, lyrics and song title. Subclasses build their configuration
 * from TextConfiguration and call ApplyTextConfiguration before reading their own fields. The
 * title items carry their synchronized title in runtime state Value, not in configuration, and
 * normalize it through WorldItemRules.DisplayText.
 */
namespace PribeZa;

internal abstract class WorldTextItemState : WorldFontItemState
{
    public WorldColor BackgroundColor { get; set; } = new(168, 8, 10, 16);
    public override bool AllowsFreeResize => true;
    protected WorldTextItemState() { }

    /// <summary>
    /// Background is set on the new object first. WithFontAppearance then adds the font fields to
    /// that same configuration.
    /// </summary>
    protected WorldItemConfiguration TextConfiguration() => WithFontAppearance(new WorldItemConfiguration
    {
        Background = WorldItemSerializer.ColorText(BackgroundColor),
    });

    protected void ApplyTextConfiguration(WorldItemConfiguration c)
    {
        // When ParseColor yields null, the current background stays. Font appearance is applied
        // afterwards.
        BackgroundColor = WorldItemSerializer.ParseColor(c.Background) ?? BackgroundColor;
        ApplyFontAppearance(c);
    }
}

internal sealed class WorldBgmTitleItemState : WorldTextItemState
{
    /// <summary>
    /// The setter is public and unchecked. Only the runtime-state path normalizes the value.
    /// </summary>
    public string SynchronizedTitle { get; set; } = "";
    public override WorldItemKind Kind => WorldItemKind.BgmTitle;

    public WorldBgmTitleItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.BgmTitle);

    public override WorldItemConfiguration CreateConfiguration() => TextConfiguration();
    public override void ApplyConfiguration(WorldItemConfiguration c) => ApplyTextConfiguration(c);
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = SynchronizedTitle,
    };
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime) =>
        SynchronizedTitle = WorldItemRules.DisplayText(runtime.Value);
}

internal sealed class WorldLyricsItemState : WorldTextItemState
{
    public bool ShowNextLyrics { get; set; } = true;
    public override WorldItemKind Kind => WorldItemKind.Lyrics;

    public WorldLyricsItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Lyrics);

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = TextConfiguration();
        c.Next = ShowNextLyrics;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyTextConfiguration(c);
        // A missing Next keeps the current setting.
        ShowNextLyrics = c.Next ?? ShowNextLyrics;
    }
}

internal sealed class WorldSongTitleItemState : WorldTextItemState
{
    public string SynchronizedTitle { get; set; } = "";
    public override WorldItemKind Kind => WorldItemKind.SongTitle;

    public WorldSongTitleItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.SongTitle);

    public override WorldItemConfiguration CreateConfiguration() => TextConfiguration();
    public override void ApplyConfiguration(WorldItemConfiguration c) => ApplyTextConfiguration(c);
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = SynchronizedTitle,
    };
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime) =>
        SynchronizedTitle = WorldItemRules.DisplayText(runtime.Value);
}
