/*
 * Builds new world item states with a starting position and size. Create gets the size from
 * DefaultSizeFor, which takes the fixed per-kind size from DefaultSize and caps it at 90% of the
 * scene. Unless the caller supplies a rectangle, Create centers that size on the canvas, then
 * constructs the state subclass matching the kind and copies the rectangle's X, Y, Width and
 * Height onto it. A new kind needs a case in both switches: Create throws for a kind it lacks,
 * while DefaultSize falls back to 320 by 180 without complaint.
 */
namespace PribeZa;

internal static class WorldItemFactory
{
    /// <summary>
    /// The id is stored as ItemId unchanged, with no uniqueness check here. A requested rectangle
    /// is used exactly as given, without the 90% cap or the centering.
    /// </summary>
    public static WorldItemState Create(WorldItemKind kind, string id, WorldRect? requestedRect = null,
        WorldCanvasSize canvas = default)
    {
        // Computed before the null check because the centering below needs the capped width and
        // height; when a rectangle is requested, this result goes unused.
        var defaultRect = DefaultSizeFor(kind, canvas);
        // Centering subtracts half the size from the canvas center: for a Clock (420 by 180) on a
        // canvas whose CenterX is 640 and CenterY is 360, X = 640 - 210 = 430 and Y = 360 - 90 =
        // 270.
        var rect = requestedRect ?? new WorldRect(canvas.CenterX - defaultRect.Width / 2d,
            canvas.CenterY - defaultRect.Height / 2d, defaultRect.Width, defaultRect.Height);
        // Each kind maps to its own state subclass carrying only the id; every other setting keeps
        // that subclass's own defaults.
        WorldItemState state = kind switch
        {
            WorldItemKind.Clock => new WorldClockItemState { ItemId = id },
            WorldItemKind.Calendar => new WorldCalendarItemState { ItemId = id },
            WorldItemKind.CountdownTimer => new WorldCountdownItemState { ItemId = id },
            WorldItemKind.CountupTimer => new WorldCountupItemState { ItemId = id },
            WorldItemKind.BgmTitle => new WorldBgmTitleItemState { ItemId = id },
            WorldItemKind.Lyrics => new WorldLyricsItemState { ItemId = id },
            WorldItemKind.MvLyrics => new WorldMvLyricsItemState { ItemId = id },
            WorldItemKind.SongTitle => new WorldSongTitleItemState { ItemId = id },
            WorldItemKind.Dice => new WorldDiceItemState { ItemId = id },
            WorldItemKind.Text => new WorldCustomTextItemState { ItemId = id },
            WorldItemKind.Counter => new WorldCounterItemState { ItemId = id },
            WorldItemKind.Breakout => new WorldBreakoutItemState { ItemId = id },
            WorldItemKind.TicTacToe => new WorldTicTacToeItemState { ItemId = id },
            WorldItemKind.Othello => new WorldOthelloItemState { ItemId = id },
            WorldItemKind.Pong => new WorldPongItemState { ItemId = id },
            WorldItemKind.Cheers => new WorldCheersItemState { ItemId = id },
            WorldItemKind.Jukebox => new WorldJukeboxItemState { ItemId = id },
            WorldItemKind.MovingLight => new WorldMovingLightItemState { ItemId = id },
            WorldItemKind.Bpm => new WorldBpmItemState { ItemId = id },
            WorldItemKind.Picture => new WorldPictureItemState { ItemId = id },
            WorldItemKind.Shape => new WorldShapeItemState { ItemId = id },
            WorldItemKind.CurrentTopic => new WorldCurrentTopicItemState { ItemId = id },
            WorldItemKind.VoiceGraph => new WorldVoiceGraphItemState { ItemId = id },
            WorldItemKind.Setlist => new WorldSetlistItemState { ItemId = id },
            WorldItemKind.Effect => new WorldEffectItemState { ItemId = id },
            WorldItemKind.SpoutInput => new WorldSpoutInputItemState { ItemId = id },
            WorldItemKind.Browser => new WorldBrowserItemState { ItemId = id },
            WorldItemKind.Roulette => new WorldRouletteItemState { ItemId = id },
            WorldItemKind.Buzzer => new WorldBuzzerItemState { ItemId = id },
            WorldItemKind.YouTubeChat => new WorldYouTubeChatItemState { ItemId = id },
            WorldItemKind.YouTubeLikes => new WorldYouTubeLikesItemState { ItemId = id },
            WorldItemKind.YouTubeSubscribers => new WorldYouTubeSubscribersItemState { ItemId = id },
            WorldItemKind.YouTubeCommentRain => new WorldYouTubeCommentRainItemState { ItemId = id },
            WorldItemKind.YouTubeComment => new WorldYouTubeCommentItemState { ItemId = id },
            WorldItemKind.YouTubeViewers => new WorldYouTubeViewersItemState { ItemId = id },
            WorldItemKind.YouTubeCommenters => new WorldYouTubeCommentersItemState { ItemId = id },
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // Geometry is assigned after construction, so the subclass initializers run before these
        // values are set.
        state.X = rect.X;
        state.Y = rect.Y;
        state.Width = rect.Width;
        state.Height = rect.Height;
        return state;
    }

    /// <summary>
    /// Caps each dimension at the floor of 90% of the scene and keeps the default X and Y of 0.
    /// With a 1920 by 1080 scene the caps are 1728 and 972, so no default shrinks; with 1280 by 720
    /// they are 1152 and 648, so MvLyrics narrows from 1440 to 1152 and Effect shrinks to 1152 by
    /// 648. A scene width of 0 gives a width of 0.
    /// </summary>
    public static WorldRect DefaultSizeFor(WorldItemKind kind, WorldCanvasSize canvas)
    {
        var defaultRect = DefaultSize(kind);
        var maximumWidth = Math.Floor(canvas.SceneWidth * 0.9);
        var maximumHeight = Math.Floor(canvas.SceneHeight * 0.9);
        return defaultRect with
        {
            Width = Math.Min(defaultRect.Width, maximumWidth),
            Height = Math.Min(defaultRect.Height, maximumHeight)
        };
    }

    /// <summary>
    /// Returns the uncapped size with X and Y of 0, since Create chooses the position later. Kinds
    /// with no case here get 320 by 180 rather than an exception.
    /// </summary>
    public static WorldRect DefaultSize(WorldItemKind kind)
    {
        return kind switch
        {
            WorldItemKind.Clock => new WorldRect(0, 0, 420, 180),
            WorldItemKind.Calendar => new WorldRect(0, 0, 520, 440),
            WorldItemKind.CountdownTimer or WorldItemKind.CountupTimer => new WorldRect(0, 0, 420, 170),
            WorldItemKind.BgmTitle or WorldItemKind.SongTitle => new WorldRect(0, 0, 700, 120),
            WorldItemKind.Lyrics => new WorldRect(0, 0, 920, 280),
            WorldItemKind.MvLyrics => new WorldRect(0, 0, 1440, 340),
            WorldItemKind.Dice => new WorldRect(0, 0, 240, 240),
            WorldItemKind.Text => new WorldRect(0, 0, 640, 180),
            WorldItemKind.Counter => new WorldRect(0, 0, 420, 170),
            WorldItemKind.Breakout => new WorldRect(0, 0, 960, 640),
            WorldItemKind.TicTacToe => new WorldRect(0, 0, 520, 520),
            WorldItemKind.Othello => new WorldRect(0, 0, 600, 600),
            WorldItemKind.Pong => new WorldRect(0, 0, 960, 540),
            WorldItemKind.Cheers => new WorldRect(0, 0, 780, 480),
            WorldItemKind.Jukebox => new WorldRect(0, 0, 420, 620),
            WorldItemKind.MovingLight => new WorldRect(0, 0, 1280, 560),
            WorldItemKind.Bpm => new WorldRect(0, 0, 260, 110),
            WorldItemKind.Picture => new WorldRect(0, 0, 520, 390),
            WorldItemKind.Shape => new WorldRect(0, 0, 520, 300),
            WorldItemKind.CurrentTopic => new WorldRect(0, 0, 700, 140),
            WorldItemKind.VoiceGraph => new WorldRect(0, 0, 1240, 420),
            WorldItemKind.Setlist => new WorldRect(0, 0, 520, 640),
            WorldItemKind.Effect => new WorldRect(0, 0, 1280, 720),
            WorldItemKind.SpoutInput => new WorldRect(0, 0, 960, 540),
            WorldItemKind.Browser => new WorldRect(0, 0, 1280, 720),
            WorldItemKind.Roulette => new WorldRect(0, 0, 440, 440),
            WorldItemKind.Buzzer => new WorldRect(0, 0, 240, 264),
            WorldItemKind.YouTubeChat => new WorldRect(0, 0, 440, 860),
            WorldItemKind.YouTubeLikes => new WorldRect(0, 0, 420, 110),
            WorldItemKind.YouTubeSubscribers => new WorldRect(0, 0, 520, 110),
            WorldItemKind.YouTubeCommentRain => new WorldRect(0, 0, 420, 90),
            WorldItemKind.YouTubeComment => new WorldRect(0, 0, 480, 72),
            WorldItemKind.YouTubeViewers => new WorldRect(0, 0, 420, 110),
            WorldItemKind.YouTubeCommenters => new WorldRect(0, 0, 640, 480),
            _ => new WorldRect(0, 0, 320, 180)
        };
    }
}
