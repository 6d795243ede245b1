using System;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>送り先の約束。画面も送信器も、この中身を参照する。</summary>
internal static class RtmpDestinationPolicy
{
    // 送り先の種類。
    public const string ServiceTopaz = "topaz";
    public const string ServiceVrcdn = "vrcdn";
    /// <summary>
    /// NormalizeService trims and lower-cases its input, so " VRCDN " selects ServiceVrcdn, while
    /// null, blank and unknown names fall back to ServiceTopaz; the service-based helpers below all
    /// pass through it.
    /// </summary>
    public const string ServiceCustom = "custom";

    /// <summary>
    /// DefaultUrl hands these out when a service is chosen; ServiceCustom gets an empty string
    /// instead.
    /// </summary>
    public const string TopazDefaultUrl = "rtmp://topaz.chat/live";
    public const string VrcdnDefaultUrl = "rtmp://ingest.vrcdn.live/live";

    /// <summary>AAC 音声のビットレート (bps)。</summary>
    public static readonly int[] AacBitrates = [128000, 160000, 192000];

    /// <summary>ビットレートの既定値。</summary>
    public const int DefaultAacBitrate = 192000;

    /// <summary>ストリームキーの上限バイト。</summary>
    public const int MaxStreamKeyBytes = 255;

    /// <summary>URL の上限バイト。</summary>
    public const int MaxUrlBytes = 511;

    /// <summary>知らない送り先は通常の配信へ戻す。</summary>
    public static string NormalizeService(string? service) => service?.Trim().ToLowerInvariant() switch
    {
        ServiceVrcdn => ServiceVrcdn,
        ServiceCustom => ServiceCustom,
        _ => ServiceTopaz,
    };

    /// <summary>送り先を選んだ時に URL 欄へ入れる値。</summary>
    public static string DefaultUrl(string service) => NormalizeService(service) switch
    {
        ServiceTopaz => TopazDefaultUrl,
        ServiceVrcdn => VrcdnDefaultUrl,
        _ => "",
    };

    /// <summary>黒映像は VRCDN の時だけ既定で付ける。</summary>
    public static bool DefaultBlackVideo(string service) => NormalizeService(service) == ServiceVrcdn;

    /// <summary>保存値と新設定側の既定値から送信に使う値を決める。</summary>
    public static bool ResolveBlackVideo(string service, bool? blackVideo) => blackVideo ?? DefaultBlackVideo(service);

    /// <summary>送信値は 128 / 160 / 192 だけ。未知値を保存してサーバーへ送らない。</summary>
    public static int NormalizeAacBitrate(int bitrate) =>
        Array.IndexOf(AacBitrates, bitrate) >= 0 ? bitrate : DefaultAacBitrate;

    /// <summary>操作欄に出す送り先の名前。</summary>
    public static string ServiceLabel(string service) => NormalizeService(service) switch
    {
        ServiceTopaz => "TopazChat",
        ServiceVrcdn => "VRCDN",
        _ => "RTMP サーバー",
    };

    /// <summary>送信経路は 44.1kHz / 48kHz 専用。</summary>
    public static bool IsSupportedSampleRate(int sampleRate) => sampleRate is 44100 or 48000;

    /// <summary>送信を始められない時の案内。</summary>
    public static string UnsupportedSampleRateMessage(int sampleRate) =>
        $"ネット配信 (RTMP) は 44.1kHz / 48kHz だけに対応しています (今は {sampleRate / 1000.0:0.#}kHz)。" +
        "設定画面の「オーディオ」でサンプルレートを変えてください。";

    /// <summary>RTMP の送り先 URL としての検査。</summary>
    public static bool TryParseUrl(string? url, out string host, out string error)
    {
        // host starts empty so it is set on every false return; the checks run in order, and the
        // first one that fails sets error and returns.
        host = "";
        string trimmed = (url ?? "").Trim();
        if (trimmed.Length == 0) { error = "サーバーの URL が空です"; return false; }
        // The limit counts UTF-8 bytes, not characters: 200 characters of three bytes each make
        // 600 bytes and fail against MaxUrlBytes of 511.
        if (System.Text.Encoding.UTF8.GetByteCount(trimmed) > MaxUrlBytes)
        {
            error = "サーバーの URL が長すぎます";
            return false;
        }
        if (!System.Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri))
        {
            error = "サーバーの URL の形が違います (例: rtmp://topaz.chat/live)";
            return false;
        }
        if (uri.Scheme == "rtmps") { error = "rtmps:// (暗号化) にはまだ対応していません。rtmp:// を使ってください"; return false; }
        if (uri.Scheme != "rtmp") { error = "サーバーの URL は rtmp:// で始めてください (例: rtmp://topaz.chat/live)"; return false; }
        if (uri.Host.Length == 0) { error = "サーバーの URL にホスト名がありません"; return false; }
        if (uri.UserInfo.Length > 0) { error = "サーバーの URL に利用者名・パスワードは入れられません"; return false; }
        if (uri.AbsolutePath.Trim('/').Length == 0)
            { error = "サーバーの URL にアプリ名がありません (例: rtmp://topaz.chat/live の live)"; return false; }
        host = uri.Host;
        error = "";
        return true;
    }

    /// <summary>ストリームキーの検査。問題がなければ null。</summary>
    public static string? ValidateKey(string? key)
    {
        string value = key ?? "";
        if (value.Length == 0) return "ストリームキーが空です";
        if (System.Text.Encoding.UTF8.GetByteCount(value) > MaxStreamKeyBytes)
            return "ストリームキーが長すぎます (255 バイトまで)";
        // The key is not trimmed, so a trailing newline or space from a paste fails here; any
        // whitespace or control character anywhere rejects it.
        foreach (char ch in value)
        {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                return "ストリームキーに空白や改行が入っています";
        }
        return null;
    }

    /// <summary>
    /// キー欄に配信 URL を貼られた時だけ、キーと送り先へ取り出す。
    /// キーは URL の最後の段。送り先が今の URL と違う時だけ <paramref name="fixedUrl"/> に入れる。
    /// </summary>
    public static bool TryFixPastedKey(string? input, string? currentUrl, out string key, out string? fixedUrl)
    {
        fixedUrl = null;
        key = (input ?? "").Trim();
        int scheme = key.IndexOf("://", StringComparison.Ordinal);
        // Rejects text with no :// and text that starts with it.
        if (scheme <= 0) return false;
        string scheme2 = key[..scheme].ToLowerInvariant();
        // 「://」を含む URL 以外のキーは手入力が普通にあり得るので、知っている配信方式にだけ反応する。
        if (scheme2 is not ("rtsp" or "rtspt" or "rtmp")) return false;
        string rest = key[(scheme + 3)..];
        int hostEnd = rest.IndexOf('/');
        int keyStart = rest.LastIndexOf('/');
        // Needs a host before the first slash, a later last slash and a non-empty final segment:
        // rest host/key has one slash and fails, and host/live/ has an empty key and fails.
        if (hostEnd <= 0 || keyStart <= hostEnd || keyStart == rest.Length - 1) return false;
        string streamKey = rest[(keyStart + 1)..];
        string path = rest[..keyStart];
        string hostPort = path[..hostEnd];
        // 視聴用 URL はポート付きのことがあるが、送信先は既定ポートの rtmp:// で作る。
        string host = scheme2 == "rtmp" ? hostPort : StripPort(hostPort);
        string newUrl = "rtmp://" + host + "/" + path[(hostEnd + 1)..];
        key = streamKey;
        // 受け口が「/」で終わる貼り方もあるので、末尾の「/」を除いて比べる。
        if (!SameUrl(newUrl, currentUrl)) fixedUrl = newUrl;
        // True means key now holds only the last segment, even when fixedUrl stays null because
        // the current URL already matches.
        return true;
    }

    /// <summary>ポート付きの受け口から、番号を落とした姿を出す。</summary>
    private static string StripPort(string hostPort)
    {
        // For a bracketed IPv6 address, everything through the closing bracket is kept, so
        // [::1]:1935 gives [::1]; with no closing bracket the text is returned unchanged.
        if (hostPort.StartsWith('['))
        {
            int close = hostPort.IndexOf(']');
            return close > 0 ? hostPort[..(close + 1)] : hostPort;
        }
        int colon = hostPort.LastIndexOf(':');
        return colon > 0 ? hostPort[..colon] : hostPort;
    }

    /// <summary>接続先として同じ書き方か。大文字・小文字は区別しない。</summary>
    private static bool SameUrl(string a, string? b) =>
        string.Equals(a.TrimEnd('/'), (b ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>控えたキーを伏せる。長いキーだけ末尾 4 字を出す。</summary>
    public static string KeyHint(string? key)
    {
        string value = key ?? "";
        // Keys under 8 characters show none of their text; longer ones show the last four, so a
        // 10-character key ending in gh12 shows gh12.
        return value.Length == 0 ? "未設定" : value.Length < 8 ? "設定済み" : $"設定済み (末尾 {value[^4..]})";
    }

    /// <summary>
    /// Topaz 形式の視聴用 URL (rtspt://ホスト/アプリ/キー) を作る。
    /// 送信先を読めない・Topaz でない・キーが無い時は null。
    /// </summary>
    public static string? ViewUrl(string? service, string? url, string? key)
    {
        if (NormalizeService(service) != ServiceTopaz || string.IsNullOrEmpty(key)) return null;
        if (!System.Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0) return null;
        string app = uri.AbsolutePath.Trim('/');
        if (app.Length == 0) return null;
        return "rtspt://" + uri.Host + "/" + app + "/" + key;
    }

    /// <summary>ログと確認欄に出す送り先。キーは出さない。</summary>
    public static string Describe(string? service, string? url)
    {
        string name = ServiceLabel(service ?? "");
        return TryParseUrl(url, out string host, out _) ? $"{name} ({host})" : name;
    }

    private static readonly Regex StreamUrlKeyRegex = new(
        @"\b((?:rtmps?|rtspt?)://[^\s/""'<>]+/[^\s""'<>]+/)([^\s/""'<>]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Replaces the quoted value of a stream_key, stream-key or streamkey JSON property, in any
    /// case, with "***"; escaped characters inside the value do not end the match.
    /// </summary>
    private static readonly Regex StreamKeyJsonRegex = new(
        @"(""stream[_-]?key""\s*:\s*)""(?:\\.|[^""])*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Handles streamkey=value or stream_key: value outside quotes; the value ends at whitespace, a
    /// comma, a semicolon or a double quote.
    /// </summary>
    private static readonly Regex StreamKeyAssignmentRegex = new(
        @"(\bstream[_-]?key\s*[=:]\s*)[^\s,;""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>エラー文・ログに落ちる文字列からストリームキーの部分を伏せる。</summary>
    public static string MaskSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        string masked = StreamUrlKeyRegex.Replace(text, "$1***");
        masked = StreamKeyJsonRegex.Replace(masked, "$1\"***\"");
        masked = StreamKeyAssignmentRegex.Replace(masked, "$1***");
        return masked;
    }

    /// <summary>送信状態を固定の英語文字列に写す。ログの値を内部 enum の名前から独立させる。</summary>
    public static string StateName(RtmpPublishState state) => state switch
    {
        RtmpPublishState.Off => "off",
        RtmpPublishState.Resolving => "resolving",
        RtmpPublishState.Connecting => "connecting",
        RtmpPublishState.Handshaking => "handshaking",
        RtmpPublishState.Publishing => "publishing",
        RtmpPublishState.Waiting => "waiting",
        RtmpPublishState.Failed => "failed",
        _ => "unknown",
    };

    /// <summary>失敗の種類の表示名。</summary>
    public static string ErrorName(RtmpErrorKind kind) => kind switch
    {
        RtmpErrorKind.None => "none",
        RtmpErrorKind.Dns => "dns",
        RtmpErrorKind.Connect => "connect",
        RtmpErrorKind.Handshake => "handshake",
        RtmpErrorKind.Rejected => "rejected",
        RtmpErrorKind.BadName => "bad_name",
        RtmpErrorKind.Denied => "denied",
        RtmpErrorKind.Closed => "closed",
        RtmpErrorKind.Stall => "stall",
        RtmpErrorKind.Socket => "socket",
        _ => "other",
    };

    /// <summary>失敗の種類を画面に見せる一文にする。サーバーが理由を返した時はそれも添える。</summary>
    public static string ErrorText(RtmpErrorKind kind, string? serverMessage)
    {
        string meaning = kind switch
        {
            RtmpErrorKind.Dns => "サーバーの名前を引けません (URL の打ち間違いか、ネットにつながっていません)",
            RtmpErrorKind.Connect => "サーバーにつながりません (URL・ポート・ファイアウォールを確かめてください)",
            RtmpErrorKind.Handshake => "サーバーとの最初のやり取りに失敗しました (RTMP のサーバーでない可能性があります)",
            RtmpErrorKind.Rejected => "サーバーに接続を断られました (URL のアプリ名を確かめてください)",
            RtmpErrorKind.BadName => "ストリームキーを断られました (キーを確かめてください)",
            RtmpErrorKind.Denied => "送信を断られました (キーが違う・ほかの人が同じキーで送っている・権限がない)",
            RtmpErrorKind.Closed => "サーバーが接続を切りました",
            RtmpErrorKind.Stall => "送れない状態が 10 秒続いたので切りました (上りの回線が足りない可能性があります)",
            RtmpErrorKind.Socket => "通信のエラーで切れました",
            _ => "",
        };
        string server = (serverMessage ?? "").Trim();
        // Server text is added only when the server itself refused or closed (Rejected, BadName,
        // Denied, Closed); for Dns, Connect, Handshake, Stall and Socket it is dropped even when
        // given.
        bool serverNamesIt = server.Length > 0 && kind is RtmpErrorKind.Rejected or RtmpErrorKind.BadName
            or RtmpErrorKind.Denied or RtmpErrorKind.Closed;
        return serverNamesIt ? (meaning.Length > 0 ? meaning + "。サーバー: " + server : "サーバー: " + server) : meaning;
    }

    /// <summary>経過時間の短い表示。配信は 1 時間を超えうるので時間の位を足す。</summary>
    public static string FormatElapsed(long ms)
    {
        TimeSpan t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Under an hour the minutes are not padded: 65000 ms gives 1:05, and 3725000 ms gives
        // 1:02:05.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>送信状態を 1 行にする。
    /// <paramref name="tone"/> は画面の色分け (0〜4)。</summary>
    public static string StatusLine(bool publishRequested, RtmpPublishState state, long publishingMs,
        int nextRetryMs, RtmpErrorKind lastError, string? serverMessage, string destination, out int tone,
        bool bgmPlaying = false)
    {
        // A publish that was not requested wins over any state passed in and gets tone 0.
        if (!publishRequested)
        {
            tone = 0;
            return bgmPlaying
                ? "BGM は " + destination + " にまだ流れていません。上のボタンで送信を始めます"
                : destination + " へはまだ送っていません。上のボタンで送信を始めます";
        }
        // Tone runs from 0 for idle, through 1 for connecting, 2 for publishing and 3 for waiting
        // to retry, to 4 for stopped after a failure.
        switch (state)
        {
            case RtmpPublishState.Publishing:
                tone = 2;
                return "● 送信中 " + FormatElapsed(publishingMs) + " " + destination;
            case RtmpPublishState.Waiting:
            {
                tone = 3;
                string cause = ErrorText(lastError, null);
                // Milliseconds round up to whole seconds, so 1500 gives 2 and 1 gives 1; zero or
                // less uses the "soon" wording. Waiting passes no server text, unlike Failed
                // below.
                string wait = nextRetryMs > 0 ? $"{Math.Max(1, (nextRetryMs + 999) / 1000)} 秒後" : "まもなく";
                return cause.Length > 0 ? $"繋ぎ直し中 ({wait}): {cause}" : $"繋ぎ直し中 ({wait})";
            }
            case RtmpPublishState.Failed:
            {
                tone = 4;
                string cause = ErrorText(lastError, serverMessage);
                return cause.Length > 0 ? $"送信を止めました: {cause}" : "送信を止めました";
            }
            default:
                // Off, Resolving, Connecting, Handshaking and any unknown state all land here
                // while publishing is requested.
                tone = 1;
                return "接続中…";
        }
    }
}
