/*
 * Declares every telemetry event name and the typed fields each event carries, and cleans the
 * strings that are recorded. Names and Keys are built once, in the same order, so one event number
 * selects both the name and the field list. ToId and CallerId turn free text or caller locations
 * into short ASCII identifiers. Sanitize and SanitizeLong remove control characters and cut the
 * result to a character limit or a UTF-8 byte limit.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;

namespace PribeZa;

// ---- イベントカタログ -------------------------------------------------
// イベント名・フィールドの宣言と事前検査 (TelemetrySchema) をひとまとめにする。

/// <summary>1 フィールドの宣言。</summary>
readonly struct TelemetryKey(string name, TelemetryValueKind kind)
{
    public readonly string Name = name;
    public readonly TelemetryValueKind Kind = kind;
    /// <summary>
    /// Both the short and the long text kinds count as text.
    /// </summary>
    public bool IsText => Kind == TelemetryValueKind.Text || Kind == TelemetryValueKind.LongText;
}

/// <summary>
/// イベント・フィールドのカタログと、記録する文字列の整形。
/// </summary>
static class TelemetrySchema
{
    /// <summary>
    /// These slot counts match TelemetryEntry, which has seven text fields (S0 to S6) and sixteen
    /// number fields (N0 to N15).
    /// </summary>
    public const int TextSlots = 7;          // 文字列フィールドの枠
    public const int LongTextMaxBytes = 6000; // longtext 1列のバイト上限（UTF-8 換算）
    public const int NumberSlots = 16;

    const int IdMaxChars = 48;
    const int TextMaxChars = 64;

    // 名前配列と鍵配列はイベント番号の順に並ぶ
    public static readonly string[] Names = BuildNames();
    public static readonly TelemetryKey[][] Keys = BuildKeys();

    /// <summary>
    /// One-letter factories keep each event's field list on a single line. Each factory fixes the
    /// value kind of one field.
    /// </summary>
    static TelemetryKey T(string n) => new(n, TelemetryValueKind.Text);
    static TelemetryKey N(string n) => new(n, TelemetryValueKind.Number);
    static TelemetryKey B(string n) => new(n, TelemetryValueKind.Bool);
    static TelemetryKey L(string n) => new(n, TelemetryValueKind.LongText);

    static string[] BuildNames() =>
    [
        "session_start",
        "session_end",
        "page_view",
        "wizard_step", "wizard_exit", "setup_started",
        "input_detected", "output_confirmed", "solo_ready",
        "room_enter", "invite_joined", "first_two_way_audio", "bgm_play",
        "broadcast_started", "broadcast_flowing",
        "window_open", "window_close",
        "dialog_open", "dialog_close",
        "menu_invoke", "setting_change", "error_shown", "device_select", "help_open",
        "mic_latency_measure", "stuck_report",
        "survey_answer",
        "network", "mic_state",
        "update_start", "update_result", "audio_quality", "room_leave",
        "song_transfer", "prev_crash", "window_layout",
        "native_core_unavailable", "rtmp_publish", "audio_device",
        "buffer_estimate",
        "audio_stall",
        "buffer_auto",
        "fx_usage",
        "vst_plugin",
    ];

    static TelemetryKey[][] BuildKeys() => new TelemetryKey[][]
    {
        [T("prev_exit"), B("first_run"), T("backend_mon"), T("backend_bc"), T("asio_driver"), T("os_build")], // session_start
        [N("dur_ms")],                     // session_end
        [T("page"), T("from")],       // page_view
        [N("step"), N("from"), T("via")], // wizard_step
        [N("step"), T("reason")],     // wizard_exit
        [],                           // setup_started
        [T("where")],                 // input_detected
        [],                           // output_confirmed
        [T("via")],    // solo_ready
        [B("invite")], // room_enter
        [],            // invite_joined
        [],            // first_two_way_audio
        [],            // bgm_play
        [T("backend"), B("native")], // broadcast_started
        [],            // broadcast_flowing
        [T("win")], // window_open
        [T("win"), N("dur_ms"), B("changed")], // window_close
        [T("dlg")], // dialog_open
        [T("dlg"), T("result"), N("dur_ms")], // dialog_close
        [T("menu"), B("ctx")], // menu_invoke
        [T("key"), T("from"), T("to"), T("where")], // setting_change
        [T("code"), T("where"), T("detail"), T("native")], // error_shown
        [T("role"), T("kind"), T("name")], // device_select
        [T("topic")],  // help_open
        [T("result"), T("method"), T("reason"), N("stage"), N("pulses"), N("ms"), N("spread_us"), N("detected"), N("accepted"), N("noise"), N("band_noise")], // mic_latency_measure
        [T("where")], // stuck_report
        [T("q"), T("a")],  // survey_answer
        [T("net"), T("phy"), N("signal"), B("virtual")], // network
        [B("muted"), B("send"), T("where")], // mic_state
        [T("result"), T("to"), T("where"), T("holder")], // update_start
        [T("status"), T("to"), B("applied"), N("code")], // update_result
        [T("where"), T("mon"), T("preset"), N("dur_s"), N("peers"), N("rx_gap_p10k"), N("rx_gap_worst_p10k"), N("rx_loss_p10k"), N("rx_loss_worst_p10k"), N("tx_gap_p10k"), N("tx_loss_p10k"), N(""), N("rtt_worst_ms"), N("stall10"), N("dev_miss"), N("dev_xrun"), T("monitor_route"), T("broadcast_route"), T("fallback_reason"), N("host_mix_fallbacks"), N("light_pct"), T("plc")], // audio_quality
        [T("via"), T("code"), B("reconnecting"), N("dur_s")], // room_leave
        [T("role"), T("outcome"), T("reason"), T("ext"), T("slot"), N("kb"), N("sec"), N("kbps"), N("qd_p95_us"), N("retrans_pm"), N("guards"), N("guard_tx"), N("pauses"), N("loss_cuts"), N("audio_skip_delta"), N("concurrent")], // song_transfer
        [T("code"), T("module"), T("exc"), T("stage"), T("ver"), L("msg"), L("stack"), N("uptime_s"), N("stage_ago_ms")], // prev_crash
        [T("where"), N("w_dip"), N("h_dip"), N("scale_pct"), N("work_w_px"), N("menu_hidden")], // window_layout
        [T("reason"), N("dll_abi"), N("app_abi")], // native_core_unavailable
        [T("svc"), T("result"), T("reason"), N("dur_s"), N("reconnects"), N("drop_ms"), N("kbps"), B("video")], // rtmp_publish
        [T("kind"), N("block"), N("rate"), N("in_lat"), N("out_lat"), N("pref_buf"), N("min_buf"), N("max_buf"), N("core_block"), B("convert")], // audio_device
        [T("where"), T("mon"), T("preset"), N("dur_s"), N("peers"), N("minutes"), N(""), N("set_us"), N(""), N("worst_01_us"), N("worst_05_us"), N("worst_1_us"), N("worst_2_us"), N("med_01_us"), N("med_05_us"), N("med_1_us"), N("med_2_us")], // buffer_estimate
        [T("where"), T("mon"), N("dur_s"), N("peers"), N("all_ms"), N("all_max_ms"), N("all_n"), N("all_end_ms"), N("peer_ms"), N("peer_max_ms"), N("peer_n"), N("dev_ms"), N("dev_max_ms"), N("dev_n"), N("dev_end_ms")], // audio_stall
        [T("where"), T("mon"), T("preset"), N("dur_s"), N("peers"), N("played_s"), N(""), N(""), N("hold_ppm"), N("hold_ppm_worst"), N("unrep_ms"), N("unrep_peers"), N("und_worst_c"), N("eff_min_us"), N("eff_med_us"), N("eff_max_us"), N(""), N("extra"), N("ceil_peers")], // buffer_auto
        [T("where"), N("ns"), B("vc"), N("mic_fx"), N("selfmon_fx"), N("mon_out_fx"), N("send_out_fx"), N(""), B("send_follow"), B("bc_follow"), N("vst_mic"), N("vst_mon"), N("vst_send"), N(""), N("vst_lat_us"), N("peer_fx")], // fx_usage
        [T("where"), T("point"), T("name"), T("vendor"), T("cat"), N("slot"), B("on"), B("bypass"), B("loaded"), N("lat_smp"), N("proc_max_us"), N("timeouts"), N("restarts"), N("fail")], // vst_plugin
    };

    /// <summary>呼び出し元のファイル名とメンバー名から ID を作る。</summary>
    public static string CallerId(string filePath, string member)
    {
        // A null path is treated as empty. For example, "src/MainWindow.cs" with member "OnClick"
        // gives "MainWindow.OnClick". An empty member gives just "MainWindow".
        string file = Path.GetFileNameWithoutExtension(filePath ?? "");
        return ToId(string.IsNullOrEmpty(member) ? file : file + "." + member);
    }

    /// <summary>英数字と - . : _ だけを残し（他は _）、48 文字までに切る。</summary>
    public static string ToId(string raw)
    {
        // An empty or null input gives a fixed placeholder, so the result is never empty.
        if (string.IsNullOrEmpty(raw)) return "unknown";

        var sb = new StringBuilder(Math.Min(raw.Length, IdMaxChars));
        foreach (char c in raw)
        {
            // Each character that is not allowed becomes one underscore, so the length never
            // shrinks. For example, "Main Window#1" becomes "Main_Window_1". The loop stops as
            // soon as 48 characters have been written.
            bool ok = char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_';
            sb.Append(ok ? c : '_');
            if (sb.Length >= IdMaxChars) break;
        }
        return sb.ToString();
    }

    /// <summary>改行を \n にそろえ、改行・タブ以外の制御文字と孤立サロゲートを除き、UTF-8 で上限バイトまでに切る。</summary>
    public static string SanitizeLong(string s)
    {
        // The capacity is only a hint: the limit is counted in UTF-8 bytes, not characters.
        var sb = new StringBuilder(Math.Min(s.Length, LongTextMaxBytes));
        int bytes = 0;
        // CRLF is collapsed first so that it becomes one newline and not two. Trim then removes
        // leading and trailing whitespace, newlines included.
        string text = s.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsControl(c) && c != '\n' && c != '\t') continue;

            int size;
            // A valid high/low pair counts as 4 UTF-8 bytes and is kept or dropped as a whole. A
            // surrogate that is not part of a pair is skipped. Other characters count as 1, 2 or 3
            // bytes, depending on where their code falls among 0x80 and 0x800.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                size = 4;
            else if (char.IsSurrogate(c))
                continue;
            else
                size = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;

            // The text is cut only at a whole character. With 5998 bytes used and a 3-byte
            // character next, 5998 + 3 = 6001 exceeds 6000, so the loop stops and the result stays
            // at 5998 bytes.
            if (bytes + size > LongTextMaxBytes) break;
            bytes += size;
            sb.Append(c);
            // Appends the low surrogate and advances past it, so the next pass starts after the
            // pair.
            if (size == 4) sb.Append(text[++i]);
        }
        return sb.ToString();
    }

    /// <summary>制御文字を除き、64 文字までに切る。そのままで良ければ元の文字列を返す。</summary>
    public static string Sanitize(string s)
    {
        // The fast path returns the same instance when the string is at most 64 characters and has
        // no control characters, so nothing is allocated.
        bool clean = s.Length <= TextMaxChars;
        if (clean)
        {
            foreach (char c in s)
            {
                if (char.IsControl(c)) { clean = false; break; }
            }
        }
        if (clean) return s;

        var sb = new StringBuilder(Math.Min(s.Length, TextMaxChars));
        foreach (char c in s)
        {
            // Unlike SanitizeLong, tabs and newlines are removed here too. The 64-character limit
            // counts only the characters that are kept.
            if (char.IsControl(c)) continue;
            sb.Append(c);
            if (sb.Length >= TextMaxChars) break;
        }
        return sb.ToString();
    }
}
