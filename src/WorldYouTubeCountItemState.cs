/*
 * Base for items that show one YouTube count, such as likes, subscribers or viewers. Each subclass
 * supplies a default label and number format and picks its number from a YouTubeStatsSnapshot
 * through Pick. SetReading stores the number and a short status. DisplayText joins label and
 * number and caches the result until Label, NumberFormat or the reading changes. The configuration
 * carries source, label and format, and the runtime state carries the number and status.
 */
using System.Globalization;

namespace PribeZa;

/// <summary>
/// YouTube の数を出す札の元 — 高評価・登録者・視聴者。
/// 読み取れない時は「―」を置く。
/// </summary>
internal abstract class WorldYouTubeCountItemState : WorldLayoutTextItemState
{
    public const int MaxStatusLength = 40;
    public const int MaxLabelLength = 30;

    private string label;
    private int numberFormat;
    /// <summary>
    /// A null cache means the text must be rebuilt; each setter that changes its inputs clears it.
    /// </summary>
    private string? displayText;

    protected WorldYouTubeCountItemState(string label, int format)
    {
        this.label = label;
        numberFormat = format;
        FontFamily = "Dela Gothic One";
        AutoFontSize = true;
    }

    public abstract long? Pick(YouTubeStatsSnapshot snapshot);

    public string Source { get; set; } = "";
    public string Label
    {
        get => label;
        set { label = value ?? ""; displayText = null; }
    }
    /// <summary>数の見せ方 — 0=3桁区切り・1=万/億。</summary>
    public int NumberFormat
    {
        get => numberFormat;
        set { numberFormat = value; displayText = null; }
    }
    /// <summary>読み取った数字。null は「―」。</summary>
    public long? Value { get; private set; }
    public string StatusText { get; private set; } = "";

    public override string DisplayText
    {
        get
        {
            if (displayText == null)
            {
                var number = Value is { } value ? FormatNumber(value, NumberFormat) : "―";
                // With an empty label only the number is shown, for example "―" when nothing has
                // been read.
                displayText = Label.Length > 0 ? Label + " " + number : number;
            }
            return displayText;
        }
    }

    /// <summary>数を文字にする。1 なら 1万以上を万・億で短くする。</summary>
    public static string FormatNumber(long value, int format)
    {
        // Format 1 shortens only values of 10,000 or more; smaller values fall through to the
        // grouped format below.
        if (format == 1 && value >= 10_000)
        {
            if (value >= 100_000_000)
            {
                var oku = value / 1e8;
                // Example: 123,456,789 becomes "1.23億". From 10,000,000,000 upward the decimals
                // are dropped, so 12,345,678,901 becomes "123億".
                return oku.ToString(value >= 10_000_000_000 ? "0" : "0.##", CultureInfo.InvariantCulture) + "億";
            }
            var man = value / 10_000d;
            // Below 100 man, up to two decimals are kept with rounding, so 12,345 becomes "1.23万".
            // From 100 man upward the value is floored, so 1,234,567 becomes "123万".
            var text = man >= 100
                ? Math.Floor(man).ToString("0", CultureInfo.InvariantCulture)
                : man.ToString("0.##", CultureInfo.InvariantCulture);
            return text + "万";
        }
        // Format 0 uses invariant grouping, so 1234567 becomes "1,234,567".
        return value.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>数字と状態を置く。変わったら true(描き直す)。</summary>
    public bool SetReading(long? value, string status)
    {
        // The status is cut to 40 characters before the comparison, so a long status that matches
        // once cut does not count as a change.
        status = status.Length > MaxStatusLength ? status[..MaxStatusLength] : status;
        // Returns false without touching the cache when neither the number nor the status changed.
        if (Value == value && string.Equals(StatusText, status, StringComparison.Ordinal)) return false;
        Value = value;
        StatusText = status;
        displayText = null;
        return true;
    }

    public override WorldItemConfiguration CreateConfiguration()
    {
        var configuration = LayoutTextConfiguration();
        configuration.YouTubeSource = Source;
        configuration.YouTubeLabel = Label;
        configuration.YouTubeNumberFormat = NumberFormat;
        return configuration;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyLayoutTextConfiguration(configuration);
        Source = YouTubeChatOptions.YouTubeSourceText(configuration.YouTubeSource, Source);
        if (configuration.YouTubeLabel != null)
            Label = configuration.YouTubeLabel.Length > MaxLabelLength
                ? configuration.YouTubeLabel[..MaxLabelLength] : configuration.YouTubeLabel;
        // Only 0 and 1 are accepted; any other or missing format keeps the current one.
        NumberFormat = configuration.YouTubeNumberFormat is 0 or 1
            ? configuration.YouTubeNumberFormat!.Value : NumberFormat;
    }

    public override WorldItemRuntimeState? CreateRuntimeState()
        => new() { YouTubeNumber = Value, YouTubeStatus = StatusText.Length > 0 ? StatusText : null };

    /// <summary>
    /// A negative or missing number is stored as null and so shows "―".
    /// </summary>
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
        => SetReading(runtime.YouTubeNumber is >= 0 ? runtime.YouTubeNumber : null,
            WorldItemRules.DisplayText(runtime.YouTubeStatus));
}

/// <summary>高評価の札。</summary>
internal sealed class WorldYouTubeLikesItemState : WorldYouTubeCountItemState
{
    public override WorldItemKind Kind => WorldItemKind.YouTubeLikes;
    public WorldYouTubeLikesItemState() : base("高評価", 0) { }
    public override long? Pick(YouTubeStatsSnapshot snapshot) => snapshot.Likes;
}

/// <summary>チャンネル登録者の札。</summary>
internal sealed class WorldYouTubeSubscribersItemState : WorldYouTubeCountItemState
{
    public override WorldItemKind Kind => WorldItemKind.YouTubeSubscribers;
    /// <summary>
    /// Subscribers start in format 1 (man/oku), while likes and viewers start with grouped digits.
    /// </summary>
    public WorldYouTubeSubscribersItemState() : base("チャンネル登録者", 1) { }
    public override long? Pick(YouTubeStatsSnapshot snapshot) => snapshot.Subscribers;
}

/// <summary>視聴者の札。</summary>
internal sealed class WorldYouTubeViewersItemState : WorldYouTubeCountItemState
{
    public override WorldItemKind Kind => WorldItemKind.YouTubeViewers;
    public WorldYouTubeViewersItemState() : base("視聴者", 0) { }
    public override long? Pick(YouTubeStatsSnapshot snapshot) => snapshot.Viewers;
}
