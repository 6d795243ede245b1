/*
 * Defines the runtime snapshot that world items exchange as JSON, the serializer that writes and
 * reads item configuration and runtime state, and the rules that turn stored strings back into
 * settings. WorldItemSerializer calls an item's CreateConfiguration or CreateRuntimeState to
 * produce JSON, and its ApplyConfiguration or ApplyRuntimeState to consume JSON; null properties
 * are left out of the output. The Try methods turn malformed JSON into a false result instead of
 * an exception. WorldItemRules pairs each parser with a storage method, so a setting round-trips
 * through a lowercase keyword and falls back to a caller-given default on anything it does not
 * recognize. Its text helpers cap display and user text by UTF-16 length, and user text also by
 * UTF-8 size.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MessagePack;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using NAudio.Wave;
 
namespace PribeZa
{
    /// <summary>
    /// Flat snapshot of an item's changing state under short JSON names. Every member is nullable,
    /// so with the serializer's WhenWritingNull option only the fields an item sets are written.
    /// The item kinds in this document pack their whole state into Value, and the jukebox also uses
    /// Running, leaving the rest null.
    /// </summary>
    internal sealed class WorldItemRuntimeState
    {
        [JsonPropertyName("running")] public bool? Running { get; set; }
        [JsonPropertyName("started")] public long? Started { get; set; }
        [JsonPropertyName("elapsed")] public long? Elapsed { get; set; }
        [JsonPropertyName("event")] public int? EventSequence { get; set; }
        [JsonPropertyName("face")] public int? Face { get; set; }
        [JsonPropertyName("seed")] public int? Seed { get; set; }
        [JsonPropertyName("from_x")] public double? RollFromX { get; set; }
        [JsonPropertyName("from_y")] public double? RollFromY { get; set; }
        [JsonPropertyName("dc_el")] public long? DiceElapsed { get; set; }
        [JsonPropertyName("value")] public string Value { get; set; }
        [JsonPropertyName("p1")] public string Player1Id { get; set; }
        [JsonPropertyName("p1_name")] public string Player1Name { get; set; }
        [JsonPropertyName("p2")] public string Player2Id { get; set; }
        [JsonPropertyName("p2_name")] public string Player2Name { get; set; }
        [JsonPropertyName("game")] public int? GameSequence { get; set; }
        [JsonPropertyName("cols")] public int? Columns { get; set; }
        [JsonPropertyName("rows")] public int? Rows { get; set; }
        [JsonPropertyName("bx")] public double? BallX { get; set; }
        [JsonPropertyName("by")] public double? BallY { get; set; }
        [JsonPropertyName("vx")] public double? VelocityX { get; set; }
        [JsonPropertyName("vy")] public double? VelocityY { get; set; }
        [JsonPropertyName("balls")] public string BreakoutBalls { get; set; }
        [JsonPropertyName("blocks")] public string BrokenBlocks { get; set; }
        [JsonPropertyName("score")] public int? Score { get; set; }
        [JsonPropertyName("complete")] public bool? Completed { get; set; }
        [JsonPropertyName("game_over")] public bool? GameOver { get; set; }
        [JsonPropertyName("completed_at")] public long? CompletedAt { get; set; }
        [JsonPropertyName("paddle_hits")] public int? PaddleHitSequence { get; set; }
        [JsonPropertyName("line")] public string Line { get; set; }
        [JsonPropertyName("next_line")] public string NextLine { get; set; }
        [JsonPropertyName("fx")] public string LineEffect { get; set; }
        [JsonPropertyName("font")] public string LineFont { get; set; }
        [JsonPropertyName("next_fx")] public string NextLineEffect { get; set; }
        [JsonPropertyName("next_font")] public string NextLineFont { get; set; }
        [JsonPropertyName("pic")] public string PictureId { get; set; }
        [JsonPropertyName("prev_pic")] public string PreviousPictureId { get; set; }
        [JsonPropertyName("transition_fx")] public string PictureTransition { get; set; }
        [JsonPropertyName("transition_at")] public long? TransitionStarted { get; set; }
        [JsonPropertyName("prev_zoom")] public double? PreviousZoom { get; set; }
        [JsonPropertyName("prev_px")] public double? PreviousPanX { get; set; }
        [JsonPropertyName("prev_py")] public double? PreviousPanY { get; set; }
        [JsonPropertyName("zoom")] public double? Zoom { get; set; }
        [JsonPropertyName("px")] public double? PanX { get; set; }
        [JsonPropertyName("py")] public double? PanY { get; set; }
        [JsonPropertyName("scratched")] public string Scratched { get; set; }
        [JsonPropertyName("ord")] public int? LineOrdinal { get; set; }
        [JsonPropertyName("line_sec")] public float? LineSeconds { get; set; }
        [JsonPropertyName("line_t")] public string LineTiming { get; set; }
        [JsonPropertyName("next_ord")] public int? NextLineOrdinal { get; set; }
        [JsonPropertyName("next_sec")] public float? NextLineSeconds { get; set; }
        [JsonPropertyName("cue_ord")] public int? CueLineOrdinal { get; set; }
        [JsonPropertyName("cue_fx")] public string CueEffect { get; set; }
        [JsonPropertyName("cue_font")] public string CueFont { get; set; }
        [JsonPropertyName("cue_by")] public string CueUserId { get; set; }
        [JsonPropertyName("cue_name")] public string CueUserName { get; set; }
        [JsonPropertyName("rec_by")] public string RecordingUserId { get; set; }
        [JsonPropertyName("hold_fx")] public string HoldEffect { get; set; }
        [JsonPropertyName("hold_fx_ord")] public int? HoldEffectOrdinal { get; set; }
        [JsonPropertyName("hold_font")] public string HoldFont { get; set; }
        [JsonPropertyName("hold_font_ord")] public int? HoldFontOrdinal { get; set; }
        [JsonPropertyName("voice_rec_by")] public string VoiceRecorderId { get; set; }
        [JsonPropertyName("voice_rec_name")] public string VoiceRecorderName { get; set; }
        [JsonPropertyName("voice_rec_at")] public long? VoiceRecordingStarted { get; set; }
        [JsonPropertyName("voice_live")] public string VoiceLiveTake { get; set; }
        [JsonPropertyName("voice_rec_wait")] public bool? VoiceWaitingForSound { get; set; }
        [JsonPropertyName("voice_zoom")] public double? VoiceTimeZoom { get; set; }
        [JsonPropertyName("voice_scroll")] public double? VoiceTimeScroll { get; set; }
        [JsonPropertyName("voice_play_at")] public long? VoicePlaybackStarted { get; set; }
        [JsonPropertyName("fx_pause")] public long? EffectPausedAt { get; set; }
        [JsonPropertyName("fx_resume")] public long? EffectResumedAt { get; set; }
        [JsonPropertyName("fx_shot")] public long? EffectShotAt { get; set; }
        [JsonPropertyName("br_url")] public string BrowserUrl { get; set; }
        [JsonPropertyName("br_nav")] public int? BrowserNavigation { get; set; }
        [JsonPropertyName("br_back")] public int? BrowserBackCount { get; set; }
        [JsonPropertyName("br_fwd")] public int? BrowserForwardCount { get; set; }
        [JsonPropertyName("br_by")] public string BrowserDriver { get; set; }
        [JsonPropertyName("br_reload")] public int? BrowserReload { get; set; }
        [JsonPropertyName("br_s")] public WorldBrowserScroll BrowserScroll { get; set; }
        [JsonPropertyName("br_ss")] public int? BrowserScrollSequence { get; set; }
        [JsonPropertyName("rl_seq")] public int? RouletteSequence { get; set; }
        [JsonPropertyName("rl_n")] public int? RouletteCells { get; set; }
        [JsonPropertyName("rl_res")] public int? RouletteResult { get; set; }
        [JsonPropertyName("rl_off")] public double? RouletteOffset { get; set; }
        [JsonPropertyName("rl_from")] public double? RouletteFrom { get; set; }
        [JsonPropertyName("rl_el")] public long? RouletteElapsed { get; set; }
        [JsonPropertyName("rl_turns")] public int? RouletteExtraTurns { get; set; }
        [JsonPropertyName("rl_clr")] public int? RouletteCleared { get; set; }
        [JsonPropertyName("bz_n")] public int? BuzzerSerial { get; set; }
        [JsonPropertyName("bz_by")] public string BuzzerBy { get; set; }
        [JsonPropertyName("bz_name")] public string BuzzerName { get; set; }
        [JsonPropertyName("yt_n")] public long? YouTubeNumber { get; set; }
        [JsonPropertyName("yt_st")] public string YouTubeStatus { get; set; }
        [JsonPropertyName("yt_scroll")] public double? YouTubeScrollRows { get; set; }
        [JsonPropertyName("yt_cr_seq")] public int? CreditsSequence { get; set; }
        [JsonPropertyName("yt_cr_run")] public int? CreditsRunning { get; set; }
        [JsonPropertyName("yt_cr_el")] public long? CreditsElapsed { get; set; }
        [JsonPropertyName("yc_fall")] public int? CommentFalling { get; set; }
        [JsonPropertyName("yc_el")] public long? CommentElapsed { get; set; }
        [JsonPropertyName("yc_dur")] public int? CommentDuration { get; set; }
        [JsonPropertyName("yc_y0")] public double? CommentFromY { get; set; }
        [JsonPropertyName("yc_y1")] public double? CommentToY { get; set; }
    }

    internal static class WorldItemSerializer
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        internal static string SerializeConfiguration(WorldItemState item) =>
            JsonSerializer.Serialize(item.CreateConfiguration(), JsonOptions);

        internal static string SerializeRuntime(WorldItemState item) =>
            JsonSerializer.Serialize(item.CreateRuntimeState(), JsonOptions);

        internal static string SerializeRuntimeState(WorldItemRuntimeState runtime) =>
            JsonSerializer.Serialize(runtime, JsonOptions);

        /// <summary>
        /// Counts the UTF-8 bytes of the JSON produced with the same options as
        /// SerializeRuntimeState, so the figure matches the encoded size of that method's string.
        /// </summary>
        internal static int RuntimeByteCount(WorldItemRuntimeState runtime) =>
            JsonSerializer.SerializeToUtf8Bytes(runtime, JsonOptions).Length;

        /// <summary>
        /// Yields false with a null runtime for blank input, for JSON that fails to parse, and for
        /// the literal null. Only JsonException is caught, so any other exception reaches the
        /// caller.
        /// </summary>
        internal static bool TryReadRuntimeState(
            string json,
            out WorldItemRuntimeState runtime)
        {
            runtime = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                runtime = JsonSerializer.Deserialize<WorldItemRuntimeState>(
                    json,
                    JsonOptions);
                return runtime != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        internal static bool TryApplyConfiguration(WorldItemState item, string json)
        {
            // Blank JSON counts as success and leaves the item untouched. Malformed JSON or the
            // literal null returns false before ApplyConfiguration runs, so a parse failure leaves
            // the item as it was.
            if (string.IsNullOrWhiteSpace(json)) return true;
            try
            {
                WorldItemConfiguration configuration = JsonSerializer.Deserialize<WorldItemConfiguration>(
                    json,
                    JsonOptions);
                if (configuration == null) return false;
                item.ApplyConfiguration(configuration);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        internal static bool TryApplyRuntime(WorldItemState item, string json)
        {
            // Same contract as TryApplyConfiguration, applied to runtime state: blank input is a
            // successful no-op, and unparsable or null JSON returns false.
            if (string.IsNullOrWhiteSpace(json)) return true;
            try
            {
                WorldItemRuntimeState runtime = JsonSerializer.Deserialize<WorldItemRuntimeState>(
                    json,
                    JsonOptions);
                if (runtime == null) return false;
                item.ApplyRuntimeState(runtime);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes #AARRGGBB with two uppercase hex digits per channel, alpha first; ParseColor
        /// reads the same layout back.
        /// </summary>
        internal static string ColorText(WorldColor color) =>
            $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Accepts only the 9-character form of '#' plus eight hex digits, so #RRGGBB and other
        /// shapes give null. For example, #80FF0000 parses to 0x80FF0000: alpha 0x80, red 0xFF,
        /// green and blue 0.
        /// </summary>
        internal static WorldColor? ParseColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)
                || value.Length != 9
                || value[0] != '#')
            {
                return null;
            }
            if (!uint.TryParse(
                value.AsSpan(1),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out uint argb))
            {
                return null;
            }
            // Takes the bytes from most to least significant, the same order in which ColorText
            // writes A, R, G and B.
            return new WorldColor(
                (byte)(argb >> 24),
                (byte)(argb >> 16),
                (byte)(argb >> 8),
                (byte)argb);
        }
    }

    /// <summary>
    /// Limits and conversions for item settings. Each parser taking a string and a fallback maps a
    /// lowercase keyword to its enum member and returns the fallback for null or unknown text. Each
    /// matching storage method maps the member back and sends unlisted members to a default
    /// keyword.
    /// </summary>
    internal static class WorldItemRules
    {
        internal const int MaxItems = 100;
        internal const int MaxConfigurationBytes = 8 * 1024;
        internal const int MaxRuntimeBytes = 1024;
        /// <summary>
        /// Optional hook that widens the accepted font set; while it is null, only the names in
        /// SupportedFonts pass IsFontAllowed.
        /// </summary>
        internal static Func<string, bool> ExtraFontAllowed;
        /// <summary>
        /// Matched case-insensitively, so a name in different casing still passes IsFontAllowed,
        /// and Font then returns the caller's casing unchanged.
        /// </summary>
        private static readonly HashSet<string> SupportedFonts = new(
            StringComparer.OrdinalIgnoreCase)
        {
            "Segoe UI", "Yu Gothic UI", "Meiryo", "Arial", "Consolas",
            "LINE Seed JP"
        };

        /// <summary>
        /// Default font for each item kind, with one shared fallback for kinds not listed. Every
        /// listed name lies outside SupportedFonts, so Font accepts one only when ExtraFontAllowed
        /// returns true for it.
        /// </summary>
        internal static string RecommendedFont(WorldItemKind kind) => kind switch
        {
            WorldItemKind.Clock => "DSEG7 Classic",
            WorldItemKind.CountdownTimer => "DSEG7 Classic",
            WorldItemKind.CountupTimer => "DSEG7 Classic",
            WorldItemKind.Counter => "DSEG7 Classic",
            WorldItemKind.Calendar => "BIZ UDPGothic",
            WorldItemKind.SongTitle => "Dela Gothic One",
            WorldItemKind.BgmTitle => "M PLUS Rounded 1c",
            WorldItemKind.Lyrics => "BIZ UDPGothic",
            WorldItemKind.MvLyrics => "Dela Gothic One",
            WorldItemKind.Text => "Zen Maru Gothic",
            WorldItemKind.CurrentTopic => "Zen Maru Gothic",
            WorldItemKind.Setlist => "Zen Maru Gothic",
            _ => "LINE Seed JP"
        };
        /// <summary>
        /// Enum.IsDefined rejects a number cast to the enum when it matches no named member.
        /// </summary>
        internal static bool IsValidKind(WorldItemKind kind) =>
            Enum.IsDefined(kind);

        /// <summary>
        /// Highest underlying value among the enum's members, computed once when the class
        /// initializes; each member's value is cast to byte before comparing.
        /// </summary>
        internal static readonly byte KnownKindLevel =
            Enum.GetValues<WorldItemKind>().Max(kind => (byte)kind);
        internal const byte LegacyKindLevel = 26;

        /// <summary>
        /// An announced level of 0 is read as LegacyKindLevel and any other value is returned as
        /// is, so 0 and 26 behave the same.
        /// </summary>
        internal static byte EffectiveKindLevel(byte announced) =>
            announced == 0 ? LegacyKindLevel : announced;

        /// <summary>
        /// The built-in names are checked first, so the hook runs only for names outside
        /// SupportedFonts. A null hook yields null, which is not equal to true, so the name is
        /// rejected.
        /// </summary>
        internal static bool IsFontAllowed(string value) =>
            SupportedFonts.Contains(value)
            || ExtraFontAllowed?.Invoke(value) == true;

        /// <summary>
        /// Falls back for null or whitespace, for names longer than 64 UTF-16 units, and for names
        /// IsFontAllowed rejects. The length check runs first, so the hook never receives over-long
        /// input. An accepted value is returned untrimmed.
        /// </summary>
        internal static string Font(string value, string fallback) =>
            !string.IsNullOrWhiteSpace(value)
            && value.Length <= 64
            && IsFontAllowed(value)
            ? value
            : fallback;

        /// <summary>
        /// String switches compare ordinally, so "Bold" or " bold" falls back, and so does null.
        /// </summary>
        internal static WorldItemFontWeight FontWeight(
            string value,
            WorldItemFontWeight fallback) => value switch
            {
                "regular" => WorldItemFontWeight.Regular,
                "semibold" => WorldItemFontWeight.SemiBold,
                "bold" => WorldItemFontWeight.Bold,
                _ => fallback
            };

        internal static WorldItemFontStyle FontStyle(
            string value,
            WorldItemFontStyle fallback) => value switch
            {
                "normal" => WorldItemFontStyle.Normal,
                "italic" => WorldItemFontStyle.Italic,
                _ => fallback
            };

        /// <summary>
        /// Inverse of FontWeight. Regular and any unlisted member are stored as "regular", so each
        /// of the three named weights survives a round trip through FontWeight.
        /// </summary>
        internal static string FontWeightStorage(
            WorldItemFontWeight value) => value switch
            {
                WorldItemFontWeight.SemiBold => "semibold",
                WorldItemFontWeight.Bold => "bold",
                _ => "regular"
            };

        /// <summary>
        /// Any member other than Italic is stored as "normal".
        /// </summary>
        internal static string FontStyleStorage(
            WorldItemFontStyle value) =>
            value == WorldItemFontStyle.Italic ? "italic" : "normal";

        /// <summary>
        /// Parses left, center and right. HorizontalAlignmentStorage writes "center" for Center and
        /// for any unlisted member, so the three named members round-trip.
        /// </summary>
        internal static WorldItemTextHorizontalAlignment HorizontalAlignment(
            string value,
            WorldItemTextHorizontalAlignment fallback) => value switch
            {
                "left" => WorldItemTextHorizontalAlignment.Left,
                "center" => WorldItemTextHorizontalAlignment.Center,
                "right" => WorldItemTextHorizontalAlignment.Right,
                _ => fallback
            };

        internal static string HorizontalAlignmentStorage(
            WorldItemTextHorizontalAlignment value) => value switch
            {
                WorldItemTextHorizontalAlignment.Left => "left",
                WorldItemTextHorizontalAlignment.Right => "right",
                _ => "center"
            };

        internal static WorldItemTextVerticalAlignment VerticalAlignment(
            string value,
            WorldItemTextVerticalAlignment fallback) => value switch
            {
                "top" => WorldItemTextVerticalAlignment.Top,
                "center" => WorldItemTextVerticalAlignment.Center,
                "bottom" => WorldItemTextVerticalAlignment.Bottom,
                _ => fallback
            };

        /// <summary>
        /// Writes "center" for Center and for any unlisted member, mirroring the horizontal pair.
        /// </summary>
        internal static string VerticalAlignmentStorage(
            WorldItemTextVerticalAlignment value) => value switch
            {
                WorldItemTextVerticalAlignment.Top => "top",
                WorldItemTextVerticalAlignment.Bottom => "bottom",
                _ => "center"
            };

        /// <summary>
        /// Clip is the storage default: OverflowStorage writes "clip" for Clip and any unlisted
        /// member, while Overflow parses all three keywords and falls back for anything else.
        /// </summary>
        internal static WorldItemTextOverflow Overflow(
            string value,
            WorldItemTextOverflow fallback) => value switch
            {
                "overflow" => WorldItemTextOverflow.Overflow,
                "clip" => WorldItemTextOverflow.Clip,
                "shrink" => WorldItemTextOverflow.Shrink,
                _ => fallback
            };

        internal static string OverflowStorage(
            WorldItemTextOverflow value) => value switch
            {
                WorldItemTextOverflow.Overflow => "overflow",
                WorldItemTextOverflow.Shrink => "shrink",
                _ => "clip"
            };

        /// <summary>
        /// Only "inside" and "outside" are recognized. PictureFitStorage writes "outside" for
        /// Outside and "inside" for everything else.
        /// </summary>
        internal static WorldPictureFit PictureFit(
            string value,
            WorldPictureFit fallback) => value switch
            {
                "inside" => WorldPictureFit.Inside,
                "outside" => WorldPictureFit.Outside,
                _ => fallback
            };

        internal static string PictureFitStorage(
            WorldPictureFit value) =>
            value == WorldPictureFit.Outside ? "outside" : "inside";

        /// <summary>
        /// The keyword for Rectangle is "rect", not the member name. PictureShapeStorage writes
        /// "rect" for Rectangle and for any unlisted member.
        /// </summary>
        internal static WorldPictureShape PictureShape(
            string value,
            WorldPictureShape fallback) => value switch
            {
                "rect" => WorldPictureShape.Rectangle,
                "circle" => WorldPictureShape.Circle,
                "diamond" => WorldPictureShape.Diamond,
                "heart" => WorldPictureShape.Heart,
                "arch" => WorldPictureShape.Arch,
                _ => fallback
            };

        internal static string PictureShapeStorage(
            WorldPictureShape value) => value switch
            {
                WorldPictureShape.Circle => "circle",
                WorldPictureShape.Diamond => "diamond",
                WorldPictureShape.Heart => "heart",
                WorldPictureShape.Arch => "arch",
                _ => "rect"
            };

        /// <summary>
        /// The short keywords "ms", "hms" and "s" select the format. TimerFormatStorage writes "ms"
        /// for MinuteSecond and for any unlisted member.
        /// </summary>
        internal static WorldTimerFormat TimerFormat(
            string value,
            WorldTimerFormat fallback) => value switch
            {
                "ms" => WorldTimerFormat.MinuteSecond,
                "hms" => WorldTimerFormat.HourMinuteSecond,
                "s" => WorldTimerFormat.Second,
                _ => fallback
            };

        internal static string TimerFormatStorage(
            WorldTimerFormat value) => value switch
            {
                WorldTimerFormat.HourMinuteSecond => "hms",
                WorldTimerFormat.Second => "s",
                _ => "ms"
            };

        /// <summary>
        /// Trims the text and caps it at 64 UTF-16 units; null or whitespace gives an empty string
        /// rather than null.
        /// </summary>
        internal static string DisplayText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string trimmed = value.Trim();
            if (trimmed.Length <= 64) return trimmed;
            // If the cut would split a surrogate pair (a high surrogate at index 63 followed by
            // its low half at 64), only 63 units are kept. A 70-unit title whose 64th unit starts
            // an emoji therefore ends just before that emoji.
            return trimmed[..(char.IsHighSurrogate(trimmed[63])
                && char.IsLowSurrogate(trimmed[64])
                ? 63
                : 64)];
        }

        /// <summary>
        /// UserText caps first at 2000 UTF-16 units, then at 6128 UTF-8 bytes.
        /// </summary>
        internal const int MaxUserTextLength = 2000;
        internal const int MaxUserTextBytes = 6128;

        internal static string UserText(string value, string fallback)
        {
            // Only null takes the fallback. Empty or whitespace-only text is kept as it is, and
            // user text is never trimmed.
            if (value == null) return fallback;
            // Replacing CRLF first turns each pair into a single LF. The second pass then converts
            // any remaining lone CR, so mixed line endings all become LF.
            string text = value.Replace(
                "\r\n",
                "\n",
                StringComparison.Ordinal).Replace('\r', '\n');
            // The length cap counts units after newline normalization, so CRLF input keeps more
            // lines than its raw length would allow.
            if (text.Length > MaxUserTextLength)
            {
                text = text[..MaxUserTextLength];
            }
            if (Encoding.UTF8.GetByteCount(text) <= MaxUserTextBytes)
            {
                return text;
            }
            // Shortens the text one UTF-16 unit at a time until the UTF-8 byte count of the prefix
            // fits the limit; each pass counts the whole prefix again.
            int end = text.Length;
            while (end > 0
                && Encoding.UTF8.GetByteCount(text.AsSpan(0, end))
                    > MaxUserTextBytes)
            {
                end--;
            }
            // Drops a high surrogate left at the end by the byte trim, so the result does not end
            // in half a pair.
            if (end > 0 && char.IsHighSurrogate(text[end - 1])) end--;
            return text[..end];
        }

        /// <summary>
        /// Prints mm:ss below an hour and hh:mm:ss from an hour on, without wrapping the hours;
        /// negative input clamps to 0. For example, 125 gives 02:05, 3725 gives 01:02:05 and 360000
        /// gives 100:00:00.
        /// </summary>
        internal static string FormatDuration(long totalSeconds)
        {
            totalSeconds = Math.Max(0, totalSeconds);
            long hours = totalSeconds / 3_600;
            return hours <= 0
                ? $"{totalSeconds / 60:00}:{totalSeconds % 60:00}"
                : $"{hours:00}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}";
        }

        /// <summary>
        /// The caller chooses the layout instead of the magnitude. HourMinuteSecond always shows
        /// hours, Second prints the bare count, and MinuteSecond (the default arm) lets minutes
        /// pass 59. So 3725 gives 01:02:05, 3725 or 62:05 respectively.
        /// </summary>
        internal static string FormatDuration(
            long totalSeconds,
            WorldTimerFormat format)
        {
            totalSeconds = Math.Max(0, totalSeconds);
            return format switch
            {
                WorldTimerFormat.HourMinuteSecond =>
                    $"{totalSeconds / 3_600:00}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}",
                WorldTimerFormat.Second => totalSeconds.ToString(),
                _ => $"{totalSeconds / 60:00}:{totalSeconds % 60:00}"
            };
        }
    }
}
