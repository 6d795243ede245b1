/*
 * Holds a commenters item that shows names either as tiles or as scrolling credits, plus the
 * control state for the credits. A credits command is recorded as a sequence number, a running
 * flag and a command time, and StartCredits and ResetCredits each advance the number.
 * CreateRuntimeState sends the time elapsed since the command rather than the timestamp itself.
 * ApplyRuntimeState accepts only numbers at least as new as its own and rebuilds the command time
 * against its own Clock. CreditsElapsedMs then decides whether auto-start or the last command sets
 * the credits' position.
 */
namespace PribeZa;

/// <summary>
/// コメントしてくれた人たちの札 — 並べて出すか、クレジットのように流す。
/// </summary>
internal sealed class WorldYouTubeCommentersItemState : WorldTextItemState
{
    public const float MinFontSize = 10;
    public const float MaxFontSize = 96;
    public const int MinSpeed = 5;
    public const int MaxSpeed = 400;
    public const int MinLineSpacing = 100;
    public const int MaxLineSpacing = 500;
    public const int DefaultLineSpacing = 160;
    /// <summary>見出しの既定。</summary>
    public const string DefaultHeaderText = "コメントしてくれた人";
    /// <summary>クレジットの経過の上限(7日)。</summary>
    public const long MaxCreditsElapsedMs = 7L * 24 * 60 * 60 * 1000;

    /// <summary>今の時刻(ミリ秒)。</summary>
    internal static Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public override WorldItemKind Kind => WorldItemKind.YouTubeCommenters;
    public YouTubeCommentersMode Mode { get; set; }

    private string headerText = "";
    /// <summary>見出しの文字 — 改行は空白に置き換え、前後を詰めて40文字に収める。</summary>
    public string HeaderText
    {
        get => headerText;
        set => headerText = YouTubeHeaderLabel.Normalize(value);
    }
    /// <summary>スクロールの行位置。</summary>
    public double ScrollRows { get; set; }

    /// <summary>クレジットの指示の番号。指示のたびに次へ送る。</summary>
    public int CreditsSequence { get; private set; }
    public bool CreditsRunning { get; private set; }
    /// <summary>クレジットを指示した時刻(この端の時計)。</summary>
    public long CreditsCommandMs { get; private set; }

    /// <summary>クレジットを流す — 番号を次へ送る。</summary>
    public void StartCredits(long nowMs)
    {
        // Advancing the number makes this command newer than any runtime state still carrying the
        // old one, so ApplyRuntimeState will not let such a state overwrite it.
        CreditsSequence += 1;
        CreditsRunning = true;
        CreditsCommandMs = nowMs;
    }

    /// <summary>クレジットを止める — 番号を次へ送る。</summary>
    public void ResetCredits(long nowMs)
    {
        CreditsSequence += 1;
        CreditsRunning = false;
        CreditsCommandMs = nowMs;
    }

    /// <summary>クレジットの経過 — 自動開始なら見せた時刻から、指示があればその時刻から。止めていれば null。</summary>
    public long? CreditsElapsedMs(long nowMs, long shownAtMs)
    {
        // A command counts only when both the number and the command time are positive; a command
        // time of 0 means there is none.
        var hasOwn = CreditsSequence > 0 && CreditsCommandMs > 0;
        // Auto-start takes over when the item was shown after the last command, or when there is
        // no command. Example: command at 1000, shown at 5000, now 8000 gives 3000.
        if (AutoStart && shownAtMs > 0 && (!hasOwn || shownAtMs > CreditsCommandMs))
            return Math.Max(0, nowMs - shownAtMs);
        // Otherwise a running command measures from its own time and a stopped one gives null.
        // With no command and auto-start on but nothing shown yet, the result is 0.
        if (hasOwn) return CreditsRunning ? Math.Max(0, nowMs - CreditsCommandMs) : null;
        return AutoStart ? 0 : null;
    }

    public float FontSize { get; set; } = 30;
    public int CreditsSpeed { get; set; } = 45;
    public bool Twinkle { get; set; } = true;
    public WorldColor HighlightColor { get; set; } = DefaultHighlight;
    public bool ShowHeader { get; set; } = true;
    public bool HeaderCount { get; set; } = true;
    public int LineSpacing { get; set; } = DefaultLineSpacing;
    public bool AutoStart { get; set; } = true;

    public WorldYouTubeCommentersItemState()
    {
        FontFamily = "Zen Maru Gothic";
        FontWeight = WorldItemFontWeight.Bold;
        BackgroundColor = new WorldColor(0xB0, 0x10, 0x12, 0x18);
    }

    public override WorldItemConfiguration CreateConfiguration()
    {
        var configuration = TextConfiguration();
        configuration.FontSize = FontSize;
        configuration.YouTubeHeader = ShowHeader;
        configuration.YouTubeCommentersMode = (int)Mode;
        configuration.YouTubeCommentersSpeed = CreditsSpeed;
        configuration.YouTubeCommentersTwinkle = Twinkle;
        configuration.YouTubeCommentersHighlight = WorldItemSerializer.ColorText(HighlightColor);
        configuration.YouTubeCommentersLine = LineSpacing;
        configuration.YouTubeCommentersAutoStart = AutoStart;
        configuration.YouTubeHeaderText = HeaderText.Length > 0 ? HeaderText : null;
        configuration.YouTubeHeaderExtra = HeaderCount;
        return configuration;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyTextConfiguration(configuration);
        FontSize = Math.Clamp(configuration.FontSize ?? FontSize, MinFontSize, MaxFontSize);
        ShowHeader = configuration.YouTubeHeader ?? ShowHeader;
        // Only values from Tile to Credits are accepted; a missing or out-of-range number keeps
        // the current mode.
        Mode = configuration.YouTubeCommentersMode is >= (int)YouTubeCommentersMode.Tile and <= (int)YouTubeCommentersMode.Credits
            ? (YouTubeCommentersMode)configuration.YouTubeCommentersMode.Value : Mode;
        CreditsSpeed = Math.Clamp(configuration.YouTubeCommentersSpeed ?? CreditsSpeed, MinSpeed, MaxSpeed);
        Twinkle = configuration.YouTubeCommentersTwinkle ?? Twinkle;
        // A missing or unparsable colour text leaves the highlight unchanged.
        HighlightColor = WorldItemSerializer.ParseColor(configuration.YouTubeCommentersHighlight) ?? HighlightColor;
        LineSpacing = Math.Clamp(configuration.YouTubeCommentersLine ?? LineSpacing, MinLineSpacing, MaxLineSpacing);
        AutoStart = configuration.YouTubeCommentersAutoStart ?? AutoStart;
        // As with the chat item, a missing header text resets to "" and is then normalized.
        HeaderText = configuration.YouTubeHeaderText ?? "";
        HeaderCount = configuration.YouTubeHeaderExtra ?? HeaderCount;
    }

    public override WorldItemRuntimeState? CreateRuntimeState()
    {
        // The scroll position is rounded to two decimals, so 12.3456 is sent as 12.35.
        var state = new WorldItemRuntimeState { YouTubeScrollRows = Math.Round(ScrollRows, 2) };
        if (CreditsSequence > 0)
        {
            state.CreditsSequence = CreditsSequence;
            state.CreditsRunning = CreditsRunning ? 1 : 0;
            // Elapsed time is clamped to 0 through seven days (604,800,000 ms). For example, a
            // command 2000 ms ago is sent as 2000.
            state.CreditsElapsed = Math.Clamp(Clock() - CreditsCommandMs, 0, MaxCreditsElapsedMs);
        }
        return state;
    }

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        // NaN and infinity are ignored, and finite values are held to 0 through 5000 rows.
        if (runtime.YouTubeScrollRows is { } rows && double.IsFinite(rows))
            ScrollRows = Math.Clamp(rows, 0, 5000);

        // クレジットの指示 — 今の番号以上のものだけ受ける
        if (runtime.CreditsSequence is { } sequence && sequence > 0 && sequence >= CreditsSequence)
        {
            // Turns the received elapsed time into a local command time: with Clock at 10000 and
            // 3000 elapsed, the command time becomes 7000.
            var elapsed = Clock() - Math.Clamp(runtime.CreditsElapsed ?? 0L, 0L, MaxCreditsElapsedMs);
            var running = runtime.CreditsRunning == 1;
            // Detects a repeat of the command already held: same number, same running flag and an
            // existing command time.
            var same = sequence == CreditsSequence && running == CreditsRunning && CreditsCommandMs > 0;
            CreditsSequence = sequence;
            CreditsRunning = running;
            // For a repeat, the earlier of the two times is kept, so copies arriving later never
            // move the credits' start forward.
            CreditsCommandMs = same ? Math.Min(CreditsCommandMs, elapsed) : elapsed;
        }
    }

    public static readonly WorldColor DefaultHighlight = new WorldColor(255, 255, 242, 158);
}
