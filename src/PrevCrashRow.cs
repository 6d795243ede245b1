/*
 * Turns raw crash fields into one normalized row. Build routes each input through its own
 * normalizer. An exception code is kept as eight lowercase hex digits when it is one, the module
 * is cut to its file name, and the managed type is cut to its bare name. Messages have file paths
 * masked, and stack frames keep only line numbers. Missing text becomes "unknown" or null, and
 * out-of-range times become NaN.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PribeZa;

internal readonly record struct PrevCrashRow(
    string Code,
    string Module,
    string? Exc,
    string Stage,
    string Ver,
    string? Msg,
    string? Stack,
    double UptimeSec,
    double StageAgoMs)
{
    /// <summary>
    /// The backreference makes a match end on the same quote kind it opened with, so the
    /// replacement can put both quotes back.
    /// </summary>
    private static readonly Regex QuotedPath = new(@"(['""])(?:[A-Za-z]:[\\/]|\\\\|file:/+)[^'""\r\n]*\1",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex FileUri = new(@"file:/+[^\s'""<>|]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BarePath = new(@"(?:\b[A-Za-z]:[\\/]|\\\\[^\\\s]+\\)[^'""<>|*?\r\n]*",
        RegexOptions.CultureInvariant);
    private static readonly Regex FrameSource = new(@"^(.*?) in (?:[A-Za-z]:[\\/]|\\\\|/).*?:line (\d+)\s*$",
        RegexOptions.CultureInvariant);

    public static PrevCrashRow Build(string? exceptionCode, string? faultingModule, string? managedType,
        string? stage, string? appVersion, double uptimeSec, double stageAgoMs,
        string? message = null, string? stack = null)
        => new(
            NormalizeCode(exceptionCode),
            NormalizeModule(faultingModule),
            NormalizeType(managedType),
            string.IsNullOrWhiteSpace(stage) ? "unknown" : TelemetrySchema.ToId(stage.Trim()),
            string.IsNullOrWhiteSpace(appVersion) ? "unknown" : TelemetrySchema.ToId(appVersion.Trim()),
            string.IsNullOrWhiteSpace(message) ? null : RedactPaths(message.Trim()),
            CompactStack(stack),
            uptimeSec >= 0 && double.IsFinite(uptimeSec) ? Math.Round(uptimeSec) : double.NaN,
            stageAgoMs >= 0 && stageAgoMs < 86_400_000 ? Math.Round(stageAgoMs) : double.NaN);

    /// <summary>メッセージ中のファイルパスを &lt;path&gt; に置き換える（引用符は残す）</summary>
    public static string RedactPaths(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Quoted paths go first so their quotes stay; the later passes catch file URIs and bare
        // drive or UNC paths.
        s = QuotedPath.Replace(s, m => m.Groups[1].Value + "<path>" + m.Groups[1].Value);
        s = FileUri.Replace(s, "<path>");
        return BarePath.Replace(s, "<path>");
    }

    /// <summary>スタックの各行からソースパスを落とし、行番号だけ残す</summary>
    public static string? CompactStack(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var sb = new StringBuilder(raw.Length);
        foreach (var line in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var frame = line.Trim();
            if (frame.Length == 0) continue;

            var m = FrameSource.Match(frame);
            // Frames with no source location, or with one the pattern misses, still get their
            // paths masked.
            frame = m.Success ? m.Groups[1].Value + " line " + m.Groups[2].Value : RedactPaths(frame);
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(frame);
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    public static string NormalizeCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "unknown";

        var s = raw.Trim().ToLowerInvariant();
        // Example: "0x1234ABCD" becomes "1234abcd", which is eight hex digits and is kept as is;
        // anything else goes through ToId.
        if (s.StartsWith("0x", StringComparison.Ordinal)) s = s[2..];

        var hex = s.Length == 8;
        foreach (var ch in s) hex &= char.IsAsciiHexDigit(ch);
        return hex ? s : TelemetrySchema.ToId(s);
    }

    public static string NormalizeModule(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "unknown";

        var s = raw.Trim();
        // Cuts at whichever separator comes last, so mixed slashes still leave only the file name.
        var cut = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
        if (cut >= 0) s = s[(cut + 1)..];
        return string.IsNullOrEmpty(s) ? "unknown" : TelemetrySchema.ToId(s.ToLowerInvariant());
    }

    public static string? NormalizeType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var s = raw.Trim();
        // Example: "System.Collections.Generic.List`1[Int32] extra" trims to
        // "System.Collections.Generic.List" and then to "List".
        var space = s.IndexOf(' ');
        if (space > 0) s = s[..space];
        var generic = s.IndexOfAny(new[] { '`', '[', '<' });
        if (generic > 0) s = s[..generic];
        var dot = s.LastIndexOf('.');
        // A trailing dot is left in place rather than producing an empty name.
        if (dot >= 0 && dot < s.Length - 1) s = s[(dot + 1)..];
        return string.IsNullOrEmpty(s) ? null : TelemetrySchema.ToId(s);
    }
}
