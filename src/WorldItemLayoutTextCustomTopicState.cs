/*
 * Holds the saved and runtime state for text items that can be laid out (custom text and current
 * topic), plus counter and BPM items, and turns each into a WorldItemConfiguration and back. Each
 * CreateConfiguration starts from the base class's configuration and adds the item's own fields.
 * Each ApplyConfiguration runs the base step first and then reads its own fields, keeping the
 * current value wherever a field is null and clamping numbers to fixed ranges. The current topic
 * does not travel in configuration. It comes through runtime state or SetCurrentTopic, which can
 * be fed by WorldCurrentTopicParser reading a copied transcript.
 */
using System;

namespace PribeZa;

internal abstract class WorldLayoutTextItemState : WorldTextItemState
{
    /// <summary>
    /// Bounds for FontSize are applied only in ApplyLayoutTextConfiguration. The property setter
    /// itself does not clamp.
    /// </summary>
    public const float MinFontSize = 8f;
    public const float MaxFontSize = 512f;

    /// <summary>
    /// The exact string measured, wrapped, clipped, and scrolled by layout and
    /// rendering. It is never trimmed or interpolated at this boundary.
    /// </summary>
    public abstract string DisplayText { get; }

    public bool AutoFontSize { get; set; } = true;
    public float FontSize { get; set; } = 58f;
    public WorldItemTextHorizontalAlignment HorizontalAlignment { get; set; } =
        WorldItemTextHorizontalAlignment.Center;
    public WorldItemTextVerticalAlignment VerticalAlignment { get; set; } =
        WorldItemTextVerticalAlignment.Center;
    public WorldItemTextOverflow Overflow { get; set; } = WorldItemTextOverflow.Clip;
    public bool ScrollEnabled { get; set; }
    public float ScrollSpeed { get; set; } = 80;

    /// <summary>
    /// Starts from TextConfiguration, so background and font appearance are already filled in, then
    /// adds the layout fields. Enum values pass through the WorldItemRules storage converters.
    /// </summary>
    protected WorldItemConfiguration LayoutTextConfiguration()
    {
        var c = TextConfiguration();
        c.AutoFontSize = AutoFontSize;
        c.FontSize = FontSize;
        c.HorizontalAlignment = WorldItemRules.HorizontalAlignmentStorage(HorizontalAlignment);
        c.VerticalAlignment = WorldItemRules.VerticalAlignmentStorage(VerticalAlignment);
        c.Overflow = WorldItemRules.OverflowStorage(Overflow);
        c.Scroll = ScrollEnabled;
        c.ScrollSpeed = ScrollSpeed;
        return c;
    }

    protected void ApplyLayoutTextConfiguration(WorldItemConfiguration configuration)
    {
        ApplyTextConfiguration(configuration);
        // A missing size keeps the current one. The result is clamped, so 600 becomes 512 and 2
        // becomes 8.
        FontSize = Math.Clamp(configuration.FontSize ?? FontSize, MinFontSize, MaxFontSize);
        // An explicit AutoFontSize wins. Otherwise, a configuration that supplies FontSize turns
        // auto sizing off, and one that supplies neither keeps the current flag. For example,
        // FontSize=72 with AutoFontSize null gives size 72 and auto off.
        AutoFontSize = configuration.AutoFontSize ??
                       (configuration.FontSize is null && AutoFontSize);
        HorizontalAlignment = WorldItemRules.HorizontalAlignment(
            configuration.HorizontalAlignment, HorizontalAlignment);
        VerticalAlignment = WorldItemRules.VerticalAlignment(
            configuration.VerticalAlignment, VerticalAlignment);
        Overflow = WorldItemRules.Overflow(configuration.Overflow, Overflow);
        ScrollEnabled = configuration.Scroll ?? ScrollEnabled;
        // A missing speed keeps the current one (80 by default). The result is clamped to
        // 10..1000.
        ScrollSpeed = Math.Clamp(configuration.ScrollSpeed ?? ScrollSpeed, 10, 1000);
    }
}

internal sealed class WorldCustomTextItemState : WorldLayoutTextItemState
{
    public const string DefaultContent = "文字を入力";

    /// <summary>Every character is retained, including line breaks and spaces.</summary>
    public string Content { get; set; } = DefaultContent;
    public override WorldItemKind Kind => WorldItemKind.Text;
    public override string DisplayText => Content;

    public WorldCustomTextItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Text);

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = LayoutTextConfiguration();
        c.Content = Content;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyLayoutTextConfiguration(configuration);
        // WorldItemRules.UserText decides how the incoming content combines with the current
        // Content.
        Content = WorldItemRules.UserText(configuration.Content, Content);
    }
}

internal sealed class WorldCurrentTopicItemState : WorldLayoutTextItemState
{
    public bool ClipboardMonitoringEnabled { get; set; } = true;
    public bool TopicChangeSoundEnabled { get; set; } = true;
    /// <summary>
    /// Private setter: it changes only through ApplyRuntimeState or SetCurrentTopic, and both
    /// normalize through WorldItemRules.DisplayText.
    /// </summary>
    public string CurrentTopic { get; private set; } = "いまの話題";
    public override WorldItemKind Kind => WorldItemKind.CurrentTopic;
    public override string DisplayText => CurrentTopic;

    public WorldCurrentTopicItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.CurrentTopic);

    /// <summary>
    /// The topic is left out here because it is carried in runtime state Value instead.
    /// </summary>
    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = LayoutTextConfiguration();
        c.ClipboardMonitoringEnabled = ClipboardMonitoringEnabled;
        c.TopicChangeSoundEnabled = TopicChangeSoundEnabled;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyLayoutTextConfiguration(configuration);
        ClipboardMonitoringEnabled =
            configuration.ClipboardMonitoringEnabled ?? ClipboardMonitoringEnabled;
        TopicChangeSoundEnabled =
            configuration.TopicChangeSoundEnabled ?? TopicChangeSoundEnabled;
    }

    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = CurrentTopic,
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime) =>
        CurrentTopic = WorldItemRules.DisplayText(runtime.Value);

    public void SetCurrentTopic(string? value) =>
        CurrentTopic = WorldItemRules.DisplayText(value);
}

/// <summary>
/// Extracts the topic of the last <c>h:mm:ss ...</c> or <c>mm:ss ...</c> line of a
/// copied transcript. The first non-empty line must be a timestamped
/// <c>配信開始</c> entry; otherwise the current topic is left unchanged.
/// </summary>
internal static class WorldCurrentTopicParser
{
    /// <summary>
    /// Defense in depth against a pathological synchronized clipboard
    /// transcript.
    /// </summary>
    public const int MaxClipboardTextLength = 64 * 1024;

    /// <summary>
    /// CRLF is replaced before lone CR so each line break counts once. Blank lines are skipped. The
    /// first non-blank line decides: it must parse with the start marker as its topic, or the
    /// method returns false. After that, lines without a timestamp are ignored and each timestamped
    /// line overwrites topic, so the last one wins. A transcript holding only the header yields the
    /// marker itself. For example, "0:00 配信開始", "notes", "1:02:03 Q&amp;A" gives "Q&amp;A". On
    /// false, topic is "".
    /// </summary>
    public static bool TryExtractLatest(string? text, out string topic)
    {
        topic = "";
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxClipboardTextLength)
            return false;
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Split('\n');
        var headeredTranscript = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            if (!TryParseLine(line, out var parsed))
            {
                if (!headeredTranscript) return false;
                continue;
            }
            if (!headeredTranscript)
            {
                if (!string.Equals(parsed, "配信開始", StringComparison.Ordinal))
                    return false;
                headeredTranscript = true;
            }
            topic = parsed;
        }
        return headeredTranscript;
    }

    /// <summary>
    /// The first run of non-whitespace must be a timestamp and must be followed by whitespace and
    /// text. A bare "1:02:03" is rejected. The body after the gap is trimmed and must not be empty.
    /// </summary>
    private static bool TryParseLine(string line, out string topic)
    {
        topic = "";
        var separator = 0;
        for (; separator < line.Length && !char.IsWhiteSpace(line[separator]); separator++)
        {
        }
        if (separator == 0 || separator >= line.Length ||
            !IsTimestamp(line.AsSpan(0, separator)))
            return false;
        var bodyStart = separator;
        for (; bodyStart < line.Length && char.IsWhiteSpace(line[bodyStart]); bodyStart++)
        {
        }
        if (bodyStart >= line.Length) return false;
        topic = line[bodyStart..].Trim();
        return topic.Length > 0;
    }

    private static bool IsTimestamp(ReadOnlySpan<char> value)
    {
        // With more than three colon-separated parts, Split leaves the remainder in the last
        // range. That range then fails the two-digit check, so "1:02:03:04" is rejected.
        Span<Range> parts = stackalloc Range[3];
        var count = value.Split(parts, ':');
        // The leading part may have any number of digits with no upper bound, so "75:00" and
        // "100:00:00" pass. The later parts must be exactly two digits below 60, so "1:2:03" and
        // "1:60:00" fail.
        if (count is not 2 and not 3) return false;
        if (!TryNumber(value[parts[0]], false, out var hours))
            return false;
        if (count == 2)
            return TryNumber(value[parts[1]], true, out var onlySeconds) && onlySeconds < 60;
        return TryNumber(value[parts[1]], true, out var minutes) && minutes < 60 &&
               TryNumber(value[parts[2]], true, out var seconds) && seconds < 60;
    }

    private static bool TryNumber(ReadOnlySpan<char> value, bool exactTwoDigits, out int number)
    {
        number = 0;
        if (value.Length == 0 || (exactTwoDigits && value.Length != 2)) return false;
        foreach (var c in value)
        {
            if (c is < '0' or > '9') return false;
            // Rejects before number*10+digit would exceed int.MaxValue. For example, 214748364
            // followed by 8 fails, because (2147483647-8)/10 = 214748363, while the same digits
            // followed by 7 give exactly 2147483647.
            if (number > (int.MaxValue - (c - '0')) / 10) return false;
            number = number * 10 + (c - '0');
        }
        return true;
    }
}

/// <summary>
/// Count is never negative. Increment stops at int.MaxValue, SetCount raises negatives to 0, and
/// the count travels in runtime Score.
/// </summary>
internal sealed class WorldCounterItemState : WorldTextItemState
{
    public int Count { get; private set; }
    public bool SoundEnabled { get; set; } = true;
    public override WorldItemKind Kind => WorldItemKind.Counter;

    public WorldCounterItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Counter);

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = TextConfiguration();
        c.CounterSoundEnabled = SoundEnabled;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        ApplyTextConfiguration(configuration);
        SoundEnabled = configuration.CounterSoundEnabled ?? SoundEnabled;
    }

    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Score = Count,
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime) =>
        Count = Math.Clamp(runtime.Score ?? Count, 0, int.MaxValue);

    public void Increment()
    {
        // Saturates instead of wrapping to a negative value.
        if (Count < int.MaxValue) Count++;
    }

    public void SetCount(int value) => Count = Math.Max(0, value);
    public void Reset() => Count = 0;
}

/// <summary>
/// Maps BeatFlash, FlashColor, ShowLabel and the background flash settings onto the BeatReact,
/// Accent, BpmLabel, BackgroundReact and BackgroundAccent configuration fields. Colors go through
/// WorldItemSerializer text.
/// </summary>
internal sealed class WorldBpmItemState : WorldTextItemState
{
    public bool BeatFlash { get; set; } = true;
    public WorldColor FlashColor { get; set; } = new(255, 255, 216, 74);
    public bool ShowLabel { get; set; } = true;
    public bool BackgroundFlash { get; set; }
    public WorldColor BackgroundFlashColor { get; set; } = new(200, 106, 74, 16);
    public override WorldItemKind Kind => WorldItemKind.Bpm;

    public WorldBpmItemState()
        => FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Bpm);

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = TextConfiguration();
        c.BeatReact = BeatFlash;
        c.Accent = WorldItemSerializer.ColorText(FlashColor);
        c.BpmLabel = ShowLabel;
        c.BackgroundReact = BackgroundFlash;
        c.BackgroundAccent = WorldItemSerializer.ColorText(BackgroundFlashColor);
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyTextConfiguration(c);
        BeatFlash = c.BeatReact ?? BeatFlash;
        // When ParseColor yields null, the current color stays.
        FlashColor = WorldItemSerializer.ParseColor(c.Accent) ?? FlashColor;
        ShowLabel = c.BpmLabel ?? ShowLabel;
        BackgroundFlash = c.BackgroundReact ?? BackgroundFlash;
        BackgroundFlashColor = WorldItemSerializer.ParseColor(c.BackgroundAccent) ??
                               BackgroundFlashColor;
    }

    /// <summary>
    /// Shows "--" unless the item is both playing and has a tempo. Math.Round uses to-even
    /// rounding, so 127.6 gives "128", 126.5 gives "126", and with the label on the text reads "BPM
    /// 128".
    /// </summary>
    public static string DisplayValue(float bpm, bool playing, bool hasTempo, bool showLabel)
    {
        var value = playing && hasTempo ? $"{Math.Round(bpm):0}" : "--";
        return showLabel ? $"BPM {value}" : value;
    }
}
