namespace PribeZa;

internal static partial class WorldMvLyricsCatalog
{
    /// <summary>How the track hands one line over to the next, per the previous line's family.</summary>
    public static WorldMvLyricsTransition TransitionOf(WorldMvLyricsFamily family) => family switch
    {
        WorldMvLyricsFamily.Dynamic or WorldMvLyricsFamily.BigType => new(0.25f, Dx: -0.4f, Scale: 1.2f),
        WorldMvLyricsFamily.Digital => new(0.3f, Stepped: true, Sliced: true),
        WorldMvLyricsFamily.Cinema => new(0.6f, Dx: -0.2f),
        WorldMvLyricsFamily.Editorial => new(0.45f, Dy: -0.2f),
        WorldMvLyricsFamily.Sync or WorldMvLyricsFamily.Pop => new(0.35f, Dy: 0.2f, Scale: 0.9f),
        _ => new(0.6f),
    };
}
