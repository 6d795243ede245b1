/*
 * Decides how a playlist moves between entries, and converts time text to numbers and back.
 * PlaylistSequencer finds the current index, steps over missing entries, decides on each tick
 * whether to fade or advance an entry with a planned length, and totals durations. ParseDuration
 * and FormatDuration handle whole-second length fields. PlaylistStartPosition parses and formats
 * signed millisecond start offsets and turns an offset into a skip or a delay. Every method is
 * static and shares no state.
 */
using System.Globalization;

namespace PribeZa;
/// <summary>
/// Result of OnTick; FadeSeconds is set only by Fade and matters only with StartFade.
/// </summary>
public struct SequenceDecision
{
    public SequenceAction Action;
    public double FadeSeconds;

    public static SequenceDecision None => new() { Action = SequenceAction.None };
    public static SequenceDecision Advance => new() { Action = SequenceAction.Advance };
    public static SequenceDecision Stop => new() { Action = SequenceAction.Stop };
    public static SequenceDecision Fade(double sec) => new() { Action = SequenceAction.StartFade, FadeSeconds = sec };
}

public static class PlaylistSequencer
{
    public const double DefaultFadeSeconds = 5.0;

    /// <summary>
    /// An exact, case-sensitive path match wins, so the index follows the entry if the list
    /// changes. Otherwise lastIndex is clamped to the last entry: lastIndex 7 with 5 entries gives
    /// 4. An empty list or a negative lastIndex gives -1.
    /// </summary>
    public static int ResolveIndex(IReadOnlyList<SequenceEntry> entries, string? currentPath, int lastIndex)
    {
        if (entries == null || entries.Count == 0) return -1;
        if (!string.IsNullOrEmpty(currentPath))
        {
            for (var i = 0; i < entries.Count; i++)
                if (entries[i].Path == currentPath) return i;
        }
        if (lastIndex < 0) return -1;
        return Math.Min(lastIndex, entries.Count - 1);
    }

    /// <summary>
    /// Scans from fromIndex in the given direction and skips missing entries but not dummies. A
    /// fromIndex of -1 with direction 1 starts the scan at 0. Returns null when nothing qualifies
    /// or direction is not ±1.
    /// </summary>
    public static int? Step(IReadOnlyList<SequenceEntry> entries, int fromIndex, int direction)
    {
        if (entries == null || entries.Count == 0) return null;
        if (direction != 1 && direction != -1) return null;
        for (var i = fromIndex + direction; i >= 0 && i < entries.Count; i += direction)
        {
            // ダミーは何もしない実体があるので再生先になれる
            if (!entries[i].IsMissing || entries[i].IsDummy)
                return i;
        }
        return null;
    }

    /// <summary>
    /// 連続再生の「次へ進む」先。ファイルなしもダミーも飛ばす。
    /// </summary>
    public static int? NextPlayable(IReadOnlyList<SequenceEntry> entries, int fromIndex)
    {
        var next = Step(entries, fromIndex, 1);
        // Stepping again past each dummy means the result is neither missing nor a dummy.
        while (next.HasValue && entries[next.Value].IsDummy)
            next = Step(entries, next.Value, 1);
        return next;
    }

    /// <summary>
    /// Acts only for a looping entry with a positive planned length while sequential play is on.
    /// Once fadeStarted is true it returns None, so Advance comes only from an entry that reached
    /// its end without a fade.
    /// </summary>
    public static SequenceDecision OnTick(in SequenceEntry entry, bool sequentialPlay, bool isLoopingNow, double elapsedSec, bool fadeStarted)
    {
        if (entry.PlannedSec <= 0) return SequenceDecision.None;
        if (!isLoopingNow || !sequentialPlay) return SequenceDecision.None;
        if (fadeStarted) return SequenceDecision.None;
        if (elapsedSec >= entry.PlannedSec) return SequenceDecision.Advance;
        // With PlannedSec 30 the fade is 5 and starts at 25 s. With PlannedSec 3 the fade is 3 and
        // starts at 0 s.
        var fade = Math.Min(DefaultFadeSeconds, entry.PlannedSec);
        if (elapsedSec >= entry.PlannedSec - fade) return SequenceDecision.Fade(fade);
        return SequenceDecision.None;
    }

    /// <summary>
    /// Uses Step, not NextPlayable, so a following dummy still counts as somewhere to advance to.
    /// </summary>
    public static SequenceAction OnPlaybackEnded(IReadOnlyList<SequenceEntry> entries, int index, bool sequentialPlay)
    {
        if (!sequentialPlay) return SequenceAction.Stop;
        if (index < 0) return SequenceAction.Stop;
        if (Step(entries, index, 1) == null) return SequenceAction.Stop;
        return SequenceAction.Advance;
    }

    /// <summary>項目の秒数。ダミーは明示秒数、なしは0、エンドレスは-1。</summary>
    public static int EntrySeconds(in SequenceEntry e)
    {
        // A looping file with no planned length counts as endless; other files use DurationSec,
        // floored at 0.
        if (e.IsDummy) return e.PlannedSec > 0 ? e.PlannedSec : -1;
        if (e.IsMissing) return 0;
        if (e.IsLooping) return e.PlannedSec > 0 ? e.PlannedSec : -1;
        return Math.Max(0, e.DurationSec);
    }

    /// <summary>
    /// Endless entries are counted separately and add nothing to the total.
    /// </summary>
    public static (int totalSec, int endlessCount) SumDurations(IReadOnlyList<SequenceEntry> entries)
    {
        var total = 0;
        var endless = 0;
        if (entries == null) return (0, 0);
        foreach (var e in entries)
        {
            var s = EntrySeconds(e);
            if (s < 0) endless++;
            else total += s;
        }
        return (total, endless);
    }

    /// <summary>
    /// 長さ欄のテキストを秒に変換する。受け付ける形:
    ///   "" / 空白 → 0 (auto)
    ///   "SS"       → そのまま秒
    ///   "MM:SS"    → MM*60 + SS  (SS &lt;= 59)
    ///   "H:MM:SS"  → H*3600 + MM*60 + SS (MM,SS &lt;= 59)
    /// 40 秒なら "40"、1:40 なら "1:40"、1 時間 23 分 45 秒なら "1:23:45"。
    /// 違反した入力は -1 を返す (UI 側が抑止の意思を伝えやすい)。
    /// </summary>
    public static int ParseDuration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Each part holds at most 6 digits, which keeps it within int. Parts after the first must
        // be below 60. A lone number such as "90" is taken as 90 seconds.
        var parts = text.Trim().Split(':');
        if (parts.Length > 3) return -1;
        var nums = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            if (p.Length == 0 || p.Length > 6) return -1;
            foreach (var ch in p) if (!char.IsAsciiDigit(ch)) return -1;
            nums[i] = 0;
            foreach (var ch in p) nums[i] = nums[i] * 10 + (ch - '0');
            if (i > 0 && nums[i] >= 60) return -1;
        }
        // Long arithmetic keeps large hour values from overflowing before the 359999 cap
        // (99:59:59). For example, "1:23:45" gives 3600 + 1380 + 45 = 5025.
        var total = parts.Length switch
        {
            1 => nums[0],
            2 => nums[0] * 60L + nums[1],
            _ => nums[0] * 3600L + nums[1] * 60L + nums[2]
        };
        return total <= 359999 ? (int)total : -1;
    }

    public static string FormatDuration(int sec)
    {
        if (sec < 0) sec = 0;
        var h = sec / 3600;
        var m = (sec / 60) % 60;
        var s = sec % 60;
        // Hours appear only when nonzero: 5025 gives "1:23:45" and 100 gives "01:40".
        return h > 0 ? $"{h}:{m:D2}:{s:D2}" : $"{m:D2}:{s:D2}";
    }
}
public static class PlaylistStartPosition
{
    /// <summary>
    /// Twenty-four hours, 86,400,000 ms, bounds both parsing and Plan.
    /// </summary>
    public const int MaxAbsMs = 24 * 60 * 60 * 1000;
    public const double AtStartToleranceMs = 50.0;

    public static bool TryParse(string? text, out int ms)
    {
        // Null or blank text is a valid zero offset.
        ms = 0;
        if (text is null) return true;
        var normalized = Normalize(text);
        if (normalized.Length == 0) return true;

        var negative = false;
        if (normalized[0] is '-' or '+')
        {
            negative = normalized[0] == '-';
            normalized = normalized[1..].TrimStart();
            if (normalized.Length == 0) return false;
        }

        // The last part holds seconds with an optional fraction of up to 3 digits. A bare ".5" is
        // allowed only when there are no colons.
        var parts = normalized.Split(':');
        if (parts.Length > 3) return false;
        var last = parts[^1];
        var sec = last;
        var frac = "";
        var dot = last.IndexOf('.');
        if (dot >= 0)
        {
            sec = last[..dot];
            frac = last[(dot + 1)..];
            if (frac.Length == 0 || frac.Length > 3 || !AllDigits(frac)) return false;
            if (sec.Length == 0 && parts.Length > 1) return false;
        }
        if (sec.Length > 0 && !AllDigits(sec)) return false;
        if (sec.Length == 0 && frac.Length == 0) return false;

        long h = 0;
        // Leading parts are folded base 60; only parts after the first are limited to below 60.
        for (var k = 0; k < parts.Length - 1; k++)
        {
            if (parts[k].Length == 0 || !AllDigits(parts[k]) || parts[k].Length > 6) return false;
            var value = long.Parse(parts[k], CultureInfo.InvariantCulture);
            if (k > 0 && value >= 60) return false;
            h = h * 60 + value;
        }
        var s = sec.Length == 0
            ? 0L
            : sec.Length > 9 ? long.MaxValue : long.Parse(sec, CultureInfo.InvariantCulture);
        if (parts.Length > 1 && s >= 60) return false;
        if (s == long.MaxValue) return false;
        h = h * 60 + s;
        // The fraction is padded to milliseconds: "25" becomes 250, so "1:02.25" gives 62 * 1000 +
        // 250 = 62250.
        var f = frac.Length == 0 ? 0L : long.Parse(frac.PadRight(3, '0'), CultureInfo.InvariantCulture);
        var total = h * 1000 + f;
        if (total > MaxAbsMs) return false;
        ms = (int)(negative ? -total : total);
        return true;
    }

    public static string Format(int ms)
    {
        // Zero formats as empty, which TryParse reads back as zero.
        if (ms == 0) return "";
        // Abs on long avoids overflow for int.MinValue.
        var a = Math.Abs((long)ms);
        var h = a / 3_600_000;
        var m = (a / 60_000) % 60;
        var s = (a / 1_000) % 60;
        var f = a % 1_000;
        var sb = new System.Text.StringBuilder();
        if (ms < 0) sb.Append('-');
        // Minutes are unpadded unless hours show, and trailing fraction zeros are trimmed: 62250
        // gives "1:02.25" and -3723000 gives "-1:02:03".
        if (h > 0) sb.Append(h.ToString(CultureInfo.InvariantCulture)).Append(':').Append(m.ToString("00", CultureInfo.InvariantCulture));
        else sb.Append(m.ToString(CultureInfo.InvariantCulture));
        sb.Append(':').Append(s.ToString("00", CultureInfo.InvariantCulture));
        if (f > 0) sb.Append('.').Append(f.ToString("000", CultureInfo.InvariantCulture).TrimEnd('0'));
        return sb.ToString();
    }

    public static (int startSkipMs, int startDelayMs) Plan(int startMs, double positionMs)
    {
        // The offset applies only when the position is finite and within 50 ms of the start. A
        // positive offset becomes a skip and a negative one a delay, so -2000 gives (0, 2000).
        if (startMs == 0 || !double.IsFinite(positionMs) || positionMs > AtStartToleranceMs)
            return (0, 0);
        if (startMs > 0) return (Math.Min(startMs, MaxAbsMs), 0);
        return (0, (int)Math.Min((long)-startMs, MaxAbsMs));
    }

    private static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        // Full-width digits, colon, stops, dash-like marks and plus become ASCII, and all
        // whitespace is dropped, so "１ : ３０" becomes "1:30".
        foreach (var ch in text.Trim())
        {
            if (ch is >= '０' and <= '９') sb.Append((char)('0' + (ch - '０')));
            else if (ch == '：') sb.Append(':');
            else if (ch is '．' or '。') sb.Append('.');
            else if (ch is 'ー' or '−' or '－') sb.Append('-');
            else if (ch == '＋') sb.Append('+');
            else if (!char.IsWhiteSpace(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    private static bool AllDigits(string s)
    {
        // Only ASCII 0-9 passes, so long.Parse never sees other digit forms.
        foreach (var ch in s) if (ch is < '0' or > '9') return false;
        return true;
    }
}
