using System;
using System.Globalization;
using System.Text;

namespace PribeZa;

/// <summary>One explicit link between a song key and a lyrics key, with its offset.</summary>
internal sealed record LyricsLink(string Song, string Lyrics, double Offset);

/// <summary>
/// Lyrics-timeline conversions: offset bounds/snap, millisecond rounding, and timestamp-only text shifts.
/// </summary>
internal static class LyricsTimeline
{
    public const double MaxOffsetSeconds = 60.0;
    public const double MaxDisplayDelaySeconds = 10.0;

    public static double ToLyricsSeconds(double playbackSeconds, double offsetSeconds) =>
        playbackSeconds - offsetSeconds;

    public static double ToPlaybackSeconds(double lyricsSeconds, double offsetSeconds) =>
        lyricsSeconds + offsetSeconds;

    public static double OffsetFromGuide(double guideOffsetSeconds) => Normalize(guideOffsetSeconds);

    public static double Normalize(double seconds)
    {
        // NaN and infinities become 0 instead of leaking into clamping and rounding.
        if (!double.IsFinite(seconds)) return 0.0;
        var clamped = Math.Clamp(seconds, -MaxOffsetSeconds, MaxOffsetSeconds);
        // Rounds to whole milliseconds: 1.2345 becomes 1.235, and -1.2345 becomes -1.235.
        var rounded = Math.Round(clamped, 3, MidpointRounding.AwayFromZero);
        // Turns -0.0 into 0.0, so a tiny negative offset never formats with a sign.
        return rounded == 0.0 ? 0.0 : rounded;
    }

    public static double NormalizeDisplayDelay(double seconds)
    {
        if (!double.IsFinite(seconds)) return 0.0;
        var clamped = Math.Clamp(seconds, -MaxDisplayDelaySeconds, MaxDisplayDelaySeconds);
        var rounded = Math.Round(clamped, 3, MidpointRounding.AwayFromZero);
        return rounded == 0.0 ? 0.0 : rounded;
    }

    /// <summary>
    /// Converts lyric time to when it should be drawn, subtracting the normalized display delay.
    /// </summary>
    public static double ToDisplaySeconds(double lyricsSeconds, double displayDelaySeconds) =>
        lyricsSeconds - NormalizeDisplayDelay(displayDelaySeconds);

    /// <summary>
    /// Normalizes first, so the result stays within ±60000 and cannot overflow int. For example,
    /// 2.5 seconds gives 2500.
    /// </summary>
    public static int ToWireMs(double seconds) =>
        (int)Math.Round(Normalize(seconds) * 1000.0, MidpointRounding.AwayFromZero);

    public static string Format(double seconds)
    {
        var v = Normalize(seconds);
        var abs = Math.Abs(v).ToString("0.000", CultureInfo.InvariantCulture);
        // Zero has no sign. For example, 1.5 gives "+1.500" and -0.25 gives "-0.250".
        return v > 0 ? "+" + abs : v < 0 ? "-" + abs : abs;
    }

    /// <summary>
    /// Rewrites the leading timestamp of every line; text and line breaks are preserved.
    /// Negative results clamp to 0.
    /// </summary>
    public static string ShiftTimestamps(string? text, double deltaSeconds)
    {
        // Empty text, a zero delta or a non-finite delta returns the input unchanged, with null
        // returned as "".
        if (string.IsNullOrEmpty(text) || deltaSeconds == 0.0 || !double.IsFinite(deltaSeconds)) return text ?? "";
        var sb = new StringBuilder(text.Length + 16);
        var lineStart = 0;
        while (true)
        {
            var i = lineStart;
            while (i < text.Length && !IsLineBreak(text[i])) i++;
            var line = text.Substring(lineStart, i - lineStart);
            if (LyricsTimestamp.TryParse(line, out var seconds, out var tsLength, out var style))
            {
                var end = tsLength;
                while (end > 0 && char.IsWhiteSpace(line[end - 1])) end--;
                // Trailing spaces from the formatter are dropped, because the copied remainder
                // supplies the original spacing.
                sb.Append(LyricsTimestamp.Format(Math.Max(0.0, seconds + deltaSeconds), style).TrimEnd(' '));
                sb.Append(line, end, line.Length - end);
            }
            else sb.Append(line);
            if (i >= text.Length) break;
            // "\r\n" is kept as one break, and any other single break character is copied as it
            // is.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { sb.Append("\r\n"); lineStart = i + 2; }
            else { sb.Append(text[i]); lineStart = i + 1; }
        }
        return sb.ToString();
    }

    private static bool IsLineBreak(char c) => c is '\r' or '\n' or '\u2028' or '\u0085';
}

/// <summary>
/// Result of resolving a song key to its lyrics key and offset. An unlinked song maps to itself with offset 0.
/// </summary>
internal readonly record struct LyricsResolution(
    string SongKey,
    string LyricsKey,
    double OffsetSeconds,
    bool IsLinked,
    bool SecondHopIgnored)
{
    public static LyricsResolution Unlinked(string songKey) =>
        new(songKey, songKey, 0.0, false, false);
}
