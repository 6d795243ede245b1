/*
 * Holds the settings of a live chat item and carries them to and from a WorldItemConfiguration.
 * CreateConfiguration starts from the base text configuration and then lets the shared
 * YouTubeChatOptions and YouTubeNameStyle write their own fields. ApplyConfiguration reads them
 * back in the same order. A null field keeps the current value, and sizes and seconds are clamped
 * to the constants here. ShowNames is stored in Options rather than on this class, so it follows
 * the chat options' revision counter.
 */
namespace PribeZa;

/// <summary>今流れているチャットの札。</summary>
internal sealed class WorldYouTubeChatItemState : WorldTextItemState, IYouTubeNameStyle
{
    public const float MinFontSize = 10;
    public const float MaxFontSize = 96;

    /// <summary>見出しの既定。</summary>
    public const string DefaultHeaderText = "YouTube チャット";

    /// <summary>名前の大きさの範囲。本文の比(%)。</summary>
    public const int MinNameScale = 40;
    public const int MaxNameScale = 150;

    /// <summary>消えるまでの秒 — 3秒〜1時間。</summary>
    public const int MinExpireSeconds = 3;
    public const int MaxExpireSeconds = 3600;

    public override WorldItemKind Kind => WorldItemKind.YouTubeChat;

    public bool Hidden { get; set; }

    private string headerText = "";
    /// <summary>見出しの文字 — 改行は空白に置き換え、前後を詰めて40文字に収める。</summary>
    public string HeaderText
    {
        get => headerText;
        set => headerText = YouTubeHeaderLabel.Normalize(value);
    }
    /// <summary>名前を出すか — チャットの設定と共有する。</summary>
    public bool ShowNames
    {
        get => Options.ShowNames;
        // Touch raises Options.Revision, so anything that rebuilds only when the revision changes
        // also sees a change to ShowNames.
        set { Options.ShowNames = value; Options.Touch(); }
    }

    /// <summary>古いメッセージを消すか。</summary>
    public bool ExpireEnabled { get; set; }

    public YouTubeChatOptions Options { get; } = new();
    public float FontSize { get; set; } = 24;
    public bool ShowHeader { get; set; } = true;
    public bool HeaderStatus { get; set; } = true;

    public YouTubeChatLayout Layout { get; set; } = YouTubeChatLayout.NameAbove;
    public bool ShowIcons { get; set; } = true;
    public int NameScale { get; set; } = 80;
    public WorldColor NameColor { get; set; } = YouTubeNameStyle.DefaultColor;

    /// <summary>消えるまでの秒。</summary>
    public int ExpireSeconds { get; set; } = 60;

    public WorldYouTubeChatItemState()
    {
        FontFamily = "BIZ UDPGothic";
        BackgroundColor = new WorldColor(0xB0, 0x10, 0x12, 0x18);
    }

    public override WorldItemConfiguration CreateConfiguration()
    {
        var configuration = TextConfiguration();
        Options.WriteTo(configuration);
        configuration.FontSize = FontSize;
        configuration.YouTubeHidden = Hidden;
        configuration.YouTubeHeader = ShowHeader;
        // An empty header is written as null, and ApplyConfiguration turns null back into "", so
        // the empty value survives a round trip.
        configuration.YouTubeHeaderText = HeaderText.Length > 0 ? HeaderText : null;
        configuration.YouTubeHeaderExtra = HeaderStatus;
        YouTubeNameStyle.Write(this, configuration);
        configuration.YouTubeExpire = ExpireEnabled;
        configuration.YouTubeExpireSeconds = ExpireSeconds;
        return configuration;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyTextConfiguration(configuration);
        Options.ReadFrom(configuration);
        // For example, a stored 200 becomes 96 and a stored 4 becomes 10, while a missing size
        // keeps the current value, which starts at 24.
        FontSize = Math.Clamp(configuration.FontSize ?? FontSize, MinFontSize, MaxFontSize);
        Hidden = configuration.YouTubeHidden ?? Hidden;
        ShowHeader = configuration.YouTubeHeader ?? ShowHeader;
        // Unlike the fields around it, a missing header text resets to "" instead of keeping the
        // current text. The HeaderText setter then normalizes whatever arrives.
        HeaderText = configuration.YouTubeHeaderText ?? "";
        HeaderStatus = configuration.YouTubeHeaderExtra ?? HeaderStatus;
        YouTubeNameStyle.Read(this, configuration);
        ExpireEnabled = configuration.YouTubeExpire ?? ExpireEnabled;
        // For example, 1 becomes 3, 7200 becomes 3600, and a missing value keeps the current one,
        // which starts at 60.
        ExpireSeconds = Math.Clamp(configuration.YouTubeExpireSeconds ?? ExpireSeconds, MinExpireSeconds, MaxExpireSeconds);
    }
}
