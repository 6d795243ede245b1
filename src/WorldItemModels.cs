/*
 * Gives every world item kind its Japanese display name, description, glyph and stored key, parses
 * stored keys and drag-and-drop text back into kinds, and groups the kinds into palette
 * categories. WorldItemState holds the placement, stacking, visibility and border data that all
 * items share. Each subclass turns its own settings into a WorldItemConfiguration and reads them
 * back, and the border and font helpers add the shared fields to that same object. The Apply
 * methods keep the current value for any field the configuration leaves null. Clone builds a fresh
 * item through the factory, then replays the configuration and runtime state onto it.
 */
namespace PribeZa;

internal static class WorldItemCatalog
{
    /// <summary>
    /// Drag text is this prefix followed by the enum member name, such as the prefix plus "Clock",
    /// and TryParseDragText reads it back.
    /// </summary>
    public const string DragPrefix = "syncuesong-world-item:";
    /// <summary>
    /// Used as the title of the last category in Categories.
    /// </summary>
    public const string YouTubeCategoryName = "YouTube (試験的実装)";

    /// <summary>
    /// Any kind not listed here, including the enum's default value, falls through to the generic
    /// item name.
    /// </summary>
    public static string DisplayName(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Clock => "時計",
        WorldItemKind.Calendar => "カレンダー",
        WorldItemKind.CountdownTimer => "カウントダウンタイマー",
        WorldItemKind.CountupTimer => "カウントアップタイマー",
        WorldItemKind.BgmTitle => "BGM表示",
        WorldItemKind.Lyrics => "歌詞表示",
        WorldItemKind.MvLyrics => "MV風歌詞",
        WorldItemKind.SongTitle => "現在の曲名表示",
        WorldItemKind.Dice => "サイコロ",
        WorldItemKind.Text => "文字",
        WorldItemKind.Counter => "カウンター",
        WorldItemKind.Breakout => "協力型ブロック崩し",
        WorldItemKind.TicTacToe => "三目並べ",
        WorldItemKind.Othello => "オセロ",
        WorldItemKind.Pong => "ピンポン",
        WorldItemKind.Cheers => "乾杯",
        WorldItemKind.Jukebox => "ジュークボックス",
        WorldItemKind.MovingLight => "ムービングライト",
        WorldItemKind.Bpm => "BPM",
        WorldItemKind.Picture => "ピクチャー",
        WorldItemKind.Shape => "シェイプ",
        WorldItemKind.CurrentTopic => "いまの話題",
        WorldItemKind.VoiceGraph => "ボイスグラフ",
        WorldItemKind.Setlist => "セットリスト",
        WorldItemKind.Effect => "演出",
        WorldItemKind.SpoutInput => "Spout取り込み",
        WorldItemKind.Browser => "ブラウザ",
        WorldItemKind.Roulette => "ルーレット",
        WorldItemKind.Buzzer => "早押しボタン",
        WorldItemKind.YouTubeChat => "YouTubeコメント一覧",
        WorldItemKind.YouTubeLikes => "YouTube高評価数",
        WorldItemKind.YouTubeSubscribers => "YouTubeチャンネル登録者数",
        WorldItemKind.YouTubeViewers => "YouTube視聴者数",
        WorldItemKind.YouTubeCommenters => "YouTubeコメントしてくれた人",
        WorldItemKind.YouTubeCommentRain => "YouTubeコメントを降らせる",
        WorldItemKind.YouTubeComment => "YouTubeコメント",
        _ => "アイテム",
    };

    /// <summary>
    /// A custom text item shows its content after the kind name so that several text items can be
    /// told apart. For content "Hello\nWorld, again" the newline becomes a space, giving 18
    /// characters. The first 12, "Hello World,", are kept and an ellipsis is added inside the
    /// brackets.
    /// </summary>
    public static string DisplayName(WorldItemState item)
    {
        var baseName = DisplayName(item.Kind);
        if (item is not WorldCustomTextItemState custom)
        {
            return baseName;
        }

        // Line breaks become spaces so the name stays on one line. The Trim runs after that, so
        // content made only of whitespace or line breaks leaves an empty preview, and the plain
        // kind name is returned.
        var preview = custom.Content.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return preview.Length == 0
            ? baseName
            : baseName + "「" + (preview.Length <= 12 ? preview : preview[..12] + "…") + "」";
    }

    /// <summary>
    /// Kinds without an entry get an empty description.
    /// </summary>
    public static string Description(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Clock => "デジタル／アナログ時計",
        WorldItemKind.Calendar => "今月の月間カレンダー",
        WorldItemKind.CountdownTimer => "指定時間から0までカウント",
        WorldItemKind.CountupTimer => "経過時間を秒単位で表示",
        WorldItemKind.BgmTitle => "自分が再生中のBGMタイトル",
        WorldItemKind.Lyrics => "同期中または再生中の歌詞",
        WorldItemKind.MvLyrics => "歌詞を1行ずつ演出付きで表示",
        WorldItemKind.SongTitle => "同期中または再生中の曲名",
        WorldItemKind.Dice => "ダブルクリックで振るダイス (4〜100面)",
        WorldItemKind.Text => "任意の文字列を表示",
        WorldItemKind.Counter => "クリックするたびに数を増やすカウンター",
        WorldItemKind.Breakout => "全員のパドルで遊ぶ同期ゲーム",
        WorldItemKind.TicTacToe => "全員が交互に●と×を置くボードゲーム",
        WorldItemKind.Othello => "全員で交互に石を置くオセロ",
        WorldItemKind.Pong => "左右のパドルを全員で操作する対戦ゲーム",
        WorldItemKind.Cheers => "カーソルのジョッキでみんなと乾杯",
        WorldItemKind.Jukebox => "再生中のBGMを光と音符で演出",
        WorldItemKind.MovingLight => "曲の拍に合わせて左右に振れる照明",
        WorldItemKind.Bpm => "いま鳴っている曲のテンポ。拍ごとに光らせられる",
        WorldItemKind.Picture => "画像を入れて飾る額。何枚も入れて切り替えられる",
        WorldItemKind.Shape => "文字や画像の背景、まとまりや区切りを表す図形",
        WorldItemKind.CurrentTopic => "クリップボードの配信目次から最後の話題を表示",
        WorldItemKind.VoiceGraph => "ダブルクリックでマイクを録り、音程と音量を五線譜と波形で見せる",
        WorldItemKind.Setlist => "BGM で再生した曲名を順に並べる。再生中の曲は拍に合わせて明滅",
        WorldItemKind.Effect => "キラキラ・パーティクル・VJ・星空・天候など 88 種の演出。BGM の拍に合わせても、常に流しても使える",
        WorldItemKind.SpoutInput => "この PC の Spout の映像 (アバターのアプリなど) を、透明なところを透かして重ねる",
        WorldItemKind.Browser => "ウェブページを貼る。クリックでリンクを開き、ホイールでスクロール",
        WorldItemKind.Roulette => "ダブルクリックで回すルーレット。数字・都道府県・動物・ここにいるメンバー・好きな言葉など",
        WorldItemKind.Buzzer => "クイズの早押しボタン。いくつ置いても最初に押した 1 つだけが光り、押した人の名前が出る",
        WorldItemKind.YouTubeChat => "YouTube のライブ配信のコメントを流れるように並べる。読む配信はワールド設定の「YouTube」で入れる",
        WorldItemKind.YouTubeLikes => "YouTube の配信の高評価 (いいね) の数",
        WorldItemKind.YouTubeSubscribers => "YouTube のチャンネル登録者数",
        WorldItemKind.YouTubeViewers => "YouTube のライブ配信をいま見ている人の数",
        WorldItemKind.YouTubeCommenters => "この配信でコメントしてくれた人の名前。一覧・エンドロール風・枠いっぱいに詰めて明滅、から選ぶ",
        WorldItemKind.YouTubeCommentRain => "YouTube のコメントが 1 件ずつ上から降ってくる。途中でつかむとアイテムとして残る (降らせるのはワールドのオーナーの PC)",
        WorldItemKind.YouTubeComment => "YouTube から降ってきたコメント",
        _ => "",
    };

    /// <summary>
    /// Glyphs are not unique. Buzzer and YouTubeViewers share one, and MvLyrics and
    /// YouTubeCommenters share another, so a glyph cannot be used to identify a kind.
    /// </summary>
    public static string Glyph(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Clock => "◷",
        WorldItemKind.Calendar => "暦",
        WorldItemKind.CountdownTimer => "⧗",
        WorldItemKind.CountupTimer => "⏱",
        WorldItemKind.BgmTitle => "♫",
        WorldItemKind.Lyrics => "¶",
        WorldItemKind.MvLyrics => "✦",
        WorldItemKind.SongTitle => "♪",
        WorldItemKind.Dice => "⚄",
        WorldItemKind.Text => "T",
        WorldItemKind.Counter => "+1",
        WorldItemKind.Breakout => "▦",
        WorldItemKind.TicTacToe => "●×",
        WorldItemKind.Othello => "●○",
        WorldItemKind.Pong => "↔",
        WorldItemKind.Cheers => "杯",
        WorldItemKind.Jukebox => "♬",
        WorldItemKind.MovingLight => "✳",
        WorldItemKind.Bpm => "♩",
        WorldItemKind.Picture => "▣",
        WorldItemKind.Shape => "◆",
        WorldItemKind.CurrentTopic => "話",
        WorldItemKind.VoiceGraph => "∿",
        WorldItemKind.Setlist => "≡",
        WorldItemKind.Effect => "✧",
        WorldItemKind.SpoutInput => "⧉",
        WorldItemKind.Browser => "⊕",
        WorldItemKind.Roulette => "◎",
        WorldItemKind.Buzzer => "◉",
        WorldItemKind.YouTubeChat => "☰",
        WorldItemKind.YouTubeLikes => "♥",
        WorldItemKind.YouTubeSubscribers => "★",
        WorldItemKind.YouTubeViewers => "◉",
        WorldItemKind.YouTubeCommenters => "✦",
        WorldItemKind.YouTubeCommentRain => "☂",
        WorldItemKind.YouTubeComment => "❝",
        _ => "◇",
    };

    /// <summary>
    /// These keys are what gets stored, so each one must match its entry in TryParseStorageName
    /// exactly. An unlisted kind yields an empty string, which TryParseStorageName rejects.
    /// </summary>
    public static string StorageName(WorldItemKind kind) => kind switch
    {
        WorldItemKind.Clock => "clock",
        WorldItemKind.Calendar => "calendar",
        WorldItemKind.CountdownTimer => "countdown_timer",
        WorldItemKind.CountupTimer => "countup_timer",
        WorldItemKind.BgmTitle => "bgm_title",
        WorldItemKind.Lyrics => "lyrics",
        WorldItemKind.MvLyrics => "mv_lyrics",
        WorldItemKind.SongTitle => "song_title",
        WorldItemKind.Dice => "dice",
        WorldItemKind.Text => "text",
        WorldItemKind.Counter => "counter",
        WorldItemKind.Breakout => "breakout",
        WorldItemKind.TicTacToe => "tic_tac_toe",
        WorldItemKind.Othello => "othello",
        WorldItemKind.Pong => "pong",
        WorldItemKind.Cheers => "cheers",
        WorldItemKind.Jukebox => "jukebox",
        WorldItemKind.MovingLight => "moving_light",
        WorldItemKind.Bpm => "bpm",
        WorldItemKind.Picture => "picture",
        WorldItemKind.Shape => "shape",
        WorldItemKind.CurrentTopic => "current_topic",
        WorldItemKind.VoiceGraph => "voice_graph",
        WorldItemKind.Setlist => "setlist",
        WorldItemKind.Effect => "effect",
        WorldItemKind.SpoutInput => "spout_input",
        WorldItemKind.Browser => "browser",
        WorldItemKind.Roulette => "roulette",
        WorldItemKind.Buzzer => "buzzer",
        WorldItemKind.YouTubeChat => "youtube_chat",
        WorldItemKind.YouTubeLikes => "youtube_likes",
        WorldItemKind.YouTubeSubscribers => "youtube_subscribers",
        WorldItemKind.YouTubeViewers => "youtube_viewers",
        WorldItemKind.YouTubeCommenters => "youtube_commenters",
        WorldItemKind.YouTubeCommentRain => "youtube_comment_rain",
        WorldItemKind.YouTubeComment => "youtube_comment",
        _ => "",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Clock" or "clock " fail. A null or unknown value
    /// maps to the enum default.
    /// </summary>
    public static bool TryParseStorageName(string value, out WorldItemKind kind)
    {
        kind = value switch
        {
            "clock" => WorldItemKind.Clock,
            "calendar" => WorldItemKind.Calendar,
            "countdown_timer" => WorldItemKind.CountdownTimer,
            "countup_timer" => WorldItemKind.CountupTimer,
            "bgm_title" => WorldItemKind.BgmTitle,
            "lyrics" => WorldItemKind.Lyrics,
            "mv_lyrics" => WorldItemKind.MvLyrics,
            "song_title" => WorldItemKind.SongTitle,
            "dice" => WorldItemKind.Dice,
            "text" => WorldItemKind.Text,
            "counter" => WorldItemKind.Counter,
            "breakout" => WorldItemKind.Breakout,
            "tic_tac_toe" => WorldItemKind.TicTacToe,
            "othello" => WorldItemKind.Othello,
            "pong" => WorldItemKind.Pong,
            "cheers" => WorldItemKind.Cheers,
            "jukebox" => WorldItemKind.Jukebox,
            "moving_light" => WorldItemKind.MovingLight,
            "bpm" => WorldItemKind.Bpm,
            "picture" => WorldItemKind.Picture,
            "shape" => WorldItemKind.Shape,
            "current_topic" => WorldItemKind.CurrentTopic,
            "voice_graph" => WorldItemKind.VoiceGraph,
            "setlist" => WorldItemKind.Setlist,
            "effect" => WorldItemKind.Effect,
            "spout_input" => WorldItemKind.SpoutInput,
            "browser" => WorldItemKind.Browser,
            "roulette" => WorldItemKind.Roulette,
            "buzzer" => WorldItemKind.Buzzer,
            "youtube_chat" => WorldItemKind.YouTubeChat,
            "youtube_likes" => WorldItemKind.YouTubeLikes,
            "youtube_subscribers" => WorldItemKind.YouTubeSubscribers,
            "youtube_viewers" => WorldItemKind.YouTubeViewers,
            "youtube_commenters" => WorldItemKind.YouTubeCommenters,
            "youtube_comment_rain" => WorldItemKind.YouTubeCommentRain,
            "youtube_comment" => WorldItemKind.YouTubeComment,
            _ => default,
        };
        // Failure is signalled by the default value. This works only while no listed kind has the
        // enum's default value, because such a kind would parse and then be reported as a failure.
        return kind != default;
    }

    /// <summary>
    /// Unlike the stored keys, drag text carries the C# member name, matched case-sensitively after
    /// an ordinal prefix check. So "…:Clock" parses but "…:clock" does not.
    /// </summary>
    public static bool TryParseDragText(string text, out WorldItemKind kind)
    {
        // Every false return leaves kind at its default.
        kind = default;
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(DragPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Enum.TryParse also accepts numeric text such as "999", so Enum.IsDefined is needed to
        // reject numbers that are not declared members.
        return Enum.TryParse(text[DragPrefix.Length..], ignoreCase: false, out kind) && Enum.IsDefined(kind);
    }

    /// <summary>
    /// The order here sets the palette order and the order of All. YouTubeComment appears in no
    /// category, so it is absent from All and from the palette.
    /// </summary>
    public static IReadOnlyList<WorldItemCategory> Categories { get; } =
    [
        new("基本", [WorldItemKind.Text, WorldItemKind.Picture, WorldItemKind.SpoutInput, WorldItemKind.Browser, WorldItemKind.Shape]),
        new("配信ツール", [
            WorldItemKind.Clock,
            WorldItemKind.Calendar,
            WorldItemKind.CountupTimer,
            WorldItemKind.CountdownTimer,
            WorldItemKind.Counter,
            WorldItemKind.CurrentTopic,
        ]),
        new("歌関連", [
            WorldItemKind.SongTitle,
            WorldItemKind.Setlist,
            WorldItemKind.Lyrics,
            WorldItemKind.MvLyrics,
            WorldItemKind.Jukebox,
            WorldItemKind.MovingLight,
            WorldItemKind.Effect,
            WorldItemKind.Bpm,
            WorldItemKind.VoiceGraph,
        ]),
        new("ゲーム", [
            WorldItemKind.Dice,
            WorldItemKind.Roulette,
            WorldItemKind.Buzzer,
            WorldItemKind.TicTacToe,
            WorldItemKind.Othello,
            WorldItemKind.Pong,
            WorldItemKind.Breakout,
            WorldItemKind.Cheers,
        ]),
        new(YouTubeCategoryName, [
            WorldItemKind.YouTubeChat,
            WorldItemKind.YouTubeLikes,
            WorldItemKind.YouTubeSubscribers,
            WorldItemKind.YouTubeViewers,
            WorldItemKind.YouTubeCommentRain,
            WorldItemKind.YouTubeCommenters,
        ]),
    ];

    /// <summary>
    /// Static initializers run in the order they are written, so this must stay below Categories.
    /// If it were moved above, Categories would still be null when SelectMany runs and type
    /// initialization would fail.
    /// </summary>
    public static IReadOnlyList<WorldItemKind> All { get; } = Categories
        .SelectMany(static category => category.Items)
        .ToArray();
}

/// <summary>
/// Base for every placed item. The abstract Create/Apply pair is the only path by which
/// kind-specific settings are copied or persisted.
/// </summary>
internal abstract class WorldItemState : IWorldStackedObject
{
    public required string ItemId { get; init; }
    public abstract WorldItemKind Kind { get; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Subclasses override this flag to allow resizing without keeping the aspect ratio; the clock
    /// does so.
    /// </summary>
    public virtual bool AllowsFreeResize => false;
    public virtual bool DrawsInFrontOfAvatars => false;
    public int ZOrder { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public WorldFlip Flip { get; set; }
    public bool BorderEnabled { get; set; }
    public WorldColor BorderColor { get; set; } = new(255, 72, 215, 255);
    public float BorderThickness { get; set; } = 3;

    /// <summary>
    /// Each subclass must write into the configuration every field that its ApplyConfiguration
    /// reads, or those fields are lost on a clone or a save.
    /// </summary>
    public abstract WorldItemConfiguration CreateConfiguration();
    public abstract void ApplyConfiguration(WorldItemConfiguration configuration);
    /// <summary>
    /// Items without runtime state return an empty object and ignore one when it is applied.
    /// </summary>
    public virtual WorldItemRuntimeState CreateRuntimeState() => new();
    public virtual void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
    }

    /// <summary>
    /// Writes the border fields into the given configuration and returns that same instance, so a
    /// subclass can wrap its own object initializer in this call.
    /// </summary>
    protected WorldItemConfiguration WithBorder(WorldItemConfiguration configuration)
    {
        configuration.Border = BorderEnabled;
        configuration.BorderColor = WorldItemSerializer.ColorText(BorderColor);
        configuration.BorderThickness = BorderThickness;
        return configuration;
    }

    /// <summary>
    /// Null fields keep the current values. The thickness is clamped even when it comes from the
    /// current value, so 50 becomes 32 and 0 becomes 0.5.
    /// </summary>
    protected void ApplyBorder(WorldItemConfiguration configuration)
    {
        BorderEnabled = configuration.Border ?? BorderEnabled;
        BorderColor = WorldItemSerializer.ParseColor(configuration.BorderColor) ?? BorderColor;
        BorderThickness = Math.Clamp(configuration.BorderThickness ?? BorderThickness, 0.5f, 32f);
    }

    /// <summary>
    /// The factory gets the same rectangle and a default canvas size. Visibility, rotation and flip
    /// are copied directly, and everything kind-specific, including the border, is copied by
    /// replaying the configuration and then the runtime state.
    /// </summary>
    public WorldItemState Clone()
    {
        var item = WorldItemFactory.Create(Kind, ItemId, new WorldRect(X, Y, Width, Height), default(WorldCanvasSize));
        item.IsVisible = IsVisible;
        item.Rotation = Rotation;
        item.Flip = Flip;
        item.ApplyConfiguration(CreateConfiguration());
        item.ApplyRuntimeState(CreateRuntimeState());
        return item;
    }

    public string GroupId { get; set; } = "";
    public bool IsVisible { get; set; } = true;
}

/// <summary>
/// Adds font, text color and outline settings, and uses the same null-means-keep rule as the border
/// helpers.
/// </summary>
internal abstract class WorldFontItemState : WorldItemState
{
    /// <summary>
    /// This is only the fallback; subclasses such as the clock and calendar replace it in their
    /// constructors.
    /// </summary>
    public string FontFamily { get; set; } = "LINE Seed JP";
    public WorldItemFontWeight FontWeight { get; set; }
    public WorldItemFontStyle FontStyle { get; set; }
    public WorldColor TextColor { get; set; } = new(255, 255, 255, 255);
    public bool OutlineEnabled { get; set; }
    public float OutlineThickness { get; set; } = 4;
    public WorldColor OutlineColor { get; set; } = new(255, 10, 12, 20);
    /// <summary>
    /// textColorInText chooses which configuration field holds the text color. Items that already
    /// use Foreground for another color pass true to store it in Text instead, and the matching
    /// ApplyFontAppearance call must pass the same flag. The border is added last through
    /// WithBorder.
    /// </summary>
    protected WorldItemConfiguration WithFontAppearance(WorldItemConfiguration configuration, bool textColorInText = false)
    {
        configuration.Font = FontFamily;
        configuration.Weight = WorldItemRules.FontWeightStorage(FontWeight);
        configuration.Style = WorldItemRules.FontStyleStorage(FontStyle);
        if (textColorInText) configuration.Text = WorldItemSerializer.ColorText(TextColor);
        else configuration.Foreground = WorldItemSerializer.ColorText(TextColor);
        configuration.OutlineEnabled = OutlineEnabled;
        configuration.Outline = OutlineThickness;
        configuration.OutlineColor = WorldItemSerializer.ColorText(OutlineColor);
        return WithBorder(configuration);
    }

    protected void ApplyFontAppearance(WorldItemConfiguration configuration, bool textColorInText = false)
    {
        // Font, weight and style go through WorldItemRules, with the current value passed as the
        // fallback.
        FontFamily = WorldItemRules.Font(configuration.Font, FontFamily);
        FontWeight = WorldItemRules.FontWeight(configuration.Weight, FontWeight);
        FontStyle = WorldItemRules.FontStyle(configuration.Style, FontStyle);
        TextColor = WorldItemSerializer.ParseColor(textColorInText ? configuration.Text : configuration.Foreground)
            ?? TextColor;
        // An explicit flag wins. Otherwise a width in Outline decides, so Outline 6 turns the
        // outline on and Outline 0 turns it off. If both are null, the setting is unchanged.
        OutlineEnabled = configuration.OutlineEnabled
            ?? (configuration.Outline is { } outlineWidth ? outlineWidth > 0 : OutlineEnabled);
        // Only a positive width updates the thickness, clamped to 0.5–16: 20 becomes 16 and 0.2
        // becomes 0.5. A zero or negative width may switch the outline off above but leaves the
        // stored thickness alone.
        if (configuration.Outline is { } outline and > 0)
        {
            OutlineThickness = Math.Clamp(outline, 0.5f, 16);
        }
        OutlineColor = WorldItemSerializer.ParseColor(configuration.OutlineColor) ?? OutlineColor;
        // The border is read last, from the same configuration object.
        ApplyBorder(configuration);
    }
}

internal sealed class WorldClockItemState : WorldFontItemState
{
    public override WorldItemKind Kind => WorldItemKind.Clock;
    /// <summary>
    /// The clock is the only item in this file that allows free resizing.
    /// </summary>
    public override bool AllowsFreeResize => true;
    public bool IsAnalog { get; set; }
    public bool Is24Hour { get; set; } = true;
    public bool ShowSeconds { get; set; } = true;
    public float HandThickness { get; set; } = 5;
    public WorldColor HandColor { get; set; } = new(255, 32, 35, 42);
    public WorldColor FaceColor { get; set; } = new(232, 255, 255, 255);

    /// <summary>
    /// These values apply until a configuration is applied, because ApplyFontAppearance keeps them
    /// when the font and text fields are null.
    /// </summary>
    public WorldClockItemState()
    {
        FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Clock);
        TextColor = WorldColor.Black;
    }

    /// <summary>
    /// Foreground carries the hand color and Background the face color, so the text color has to
    /// travel in Text, hence textColorInText: true.
    /// </summary>
    public override WorldItemConfiguration CreateConfiguration() => WithFontAppearance(new()
    {
        Analog = IsAnalog,
        H24 = Is24Hour,
        Seconds = ShowSeconds,
        Thickness = HandThickness,
        Foreground = WorldItemSerializer.ColorText(HandColor),
        Background = WorldItemSerializer.ColorText(FaceColor),
    }, textColorInText: true);

    /// <summary>
    /// The hand thickness is clamped to 1–20 even when the field is absent, so 0 is read as 1 and
    /// 30 as 20.
    /// </summary>
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        IsAnalog = c.Analog ?? IsAnalog;
        Is24Hour = c.H24 ?? Is24Hour;
        ShowSeconds = c.Seconds ?? ShowSeconds;
        HandThickness = Math.Clamp(c.Thickness ?? HandThickness, 1, 20);
        HandColor = WorldItemSerializer.ParseColor(c.Foreground) ?? HandColor;
        FaceColor = WorldItemSerializer.ParseColor(c.Background) ?? FaceColor;
        // This must pass the same flag as CreateConfiguration. With false, the hand color stored
        // in Foreground would be read back as the text color.
        ApplyFontAppearance(c, textColorInText: true);
    }
}

/// <summary>
/// The calendar keeps the default flag, so its text color travels in Foreground while Background
/// holds the panel color.
/// </summary>
internal sealed class WorldCalendarItemState : WorldFontItemState
{
    public override WorldItemKind Kind => WorldItemKind.Calendar;
    public WorldColor BackgroundColor { get; set; } = new(232, 255, 255, 255);
    public bool SundayStart { get; set; } = true;
    public WorldCalendarItemState()
    {
        FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Calendar);
        TextColor = new(255, 32, 35, 42);
    }
    public override WorldItemConfiguration CreateConfiguration() => WithFontAppearance(new()
    {
        Background = WorldItemSerializer.ColorText(BackgroundColor),
        Sunday = SundayStart,
    });
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        BackgroundColor = WorldItemSerializer.ParseColor(c.Background) ?? BackgroundColor;
        // True starts the week on Sunday, and null keeps the current setting.
        SundayStart = c.Sunday ?? SundayStart;
        ApplyFontAppearance(c);
    }
}
