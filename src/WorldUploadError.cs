/*
 * Turns a rejected upload's status code, error code and server message into a Notice for the
 * owner. Describe picks a message for each error code, with DescribeRate reading the server's rate
 * text and DescribeWait rounding the wait time. When a quota error arrives without usage figures,
 * it sets NeedsStorageUsage so the caller can fetch them and format them with DescribeUsage.
 */
namespace PribeZa;

/// <summary>
/// ワールドキャンバスへ置こうとして拒否された画像・動画の問い合わせ結果を、
/// 持ち主にとって意味のある文へ訳す。クラウド側の機械的な返事 (quota_exceeded という文字) をそのまま出すと
/// 「置けなかった」理由が伝わらないので、上限に達したならその中身を言う。
/// </summary>
internal static class WorldUploadError
{
    /// <summary>
    /// NeedsStorageUsage is true only for the quota codes when used and quota bytes were not both
    /// passed.
    /// </summary>
    internal readonly record struct Notice(string Message, bool NeedsStorageUsage);

    /// <summary>
    /// エラーコードごとに持ち主向けの文を返す。
    /// 回数の上限 (upload_rate_limited) は、待つ秒数が分かっていればいつまた置けるかを添える。
    /// 容量の上限で使用量と上限が渡されていなければ、NeedsStorageUsage を立てて呼び出し側に使用量を取らせる。
    /// </summary>
    public static Notice Describe(
        string subject, int statusCode, string errorCode, string serverMessage,
        int? retryAfterSeconds = null, long? usedBytes = null, long? quotaBytes = null)
    {
        switch (errorCode)
        {
            case "upload_rate_limited":
                return new Notice(
                    $"{subject}のアップロード回数が上限に達しました ({DescribeRate(serverMessage)})。\n" +
                    (retryAfterSeconds is > 0
                        ? $"{DescribeWait(retryAfterSeconds.Value)}にまた置けます。"
                        : "少し待ってから置き直してください。"),
                    NeedsStorageUsage: false);
            case "world_asset_quota_exceeded":
            case "world_background_quota_exceeded":
            case "figure_quota_exceeded":
                string text = $"クラウドに保存できる容量の上限に達したため、{subject}を置けませんでした。\n" +
                    "使っていないワールドや画像を消すと空きます (どのワールドからも外した画像は 7 日後に自動で片付きます)。";
                // Both values must be present; passing only one of them still yields the plain
                // text with NeedsStorageUsage set.
                if (usedBytes is { } used && quotaBytes is { } limit) return new Notice($"{text}\n{DescribeUsage(used, limit)}", NeedsStorageUsage: false);
                return new Notice(text, NeedsStorageUsage: true);
            case "too_large":
                return new Notice($"{subject} 1 枚の大きさが上限を超えています (10MB まで)。", NeedsStorageUsage: false);
            case "invalid_format":
                return new Notice($"この形式の{subject}は置けません (PNG・JPEG・GIF・WebP・BMP のいずれか)。", NeedsStorageUsage: false);
            case "invalid_dimensions":
                return new Notice($"{subject}の寸法が大きすぎます (1 辺 8192px・合計 3355 万画素まで)。", NeedsStorageUsage: false);
            case "sns_required":
                return new Notice($"{subject}をクラウドへ置くには Google 連携が必要です。", NeedsStorageUsage: false);
            case "world_asset_storage_unavailable":
                return new Notice($"サーバーの保存先が使えないため、{subject}を置けませんでした。時間をおいて試してください。", NeedsStorageUsage: false);
            case "network_error":
            case "timeout":
                return new Notice(
                    $"通信できなかったため、{subject}を置けませんでした。\n" +
                    "自動で送り直しても届きませんでした。少し待ってからもう一度置いてください。",
                    NeedsStorageUsage: false);
            default:
                // Unknown codes land here: a blank server message is replaced by the error code,
                // and a status of zero or less is left out of the parenthesis; e.g. status 0, code
                // "x" and an empty message give "…: x (x)".
                string detail = string.IsNullOrWhiteSpace(serverMessage) ? errorCode : serverMessage;
                string code = statusCode > 0 ? $" ({statusCode} {errorCode})" : $" ({errorCode})";
                return new Notice($"{subject}を置けませんでした: {detail}{code}", NeedsStorageUsage: false);
        }
    }

    /// <summary>429 の message は「Up to N image uploads per M minute(s)」など。読んで人語にする。読めなければ抽象のまま。</summary>
    private static string DescribeRate(string serverMessage)
    {
        // Group 2 is optional, so "Up to 10 image uploads per minute" yields 10 with an implied
        // period of 1. A null message is matched as empty and simply fails.
        var match = System.Text.RegularExpressions.Regex.Match(
            serverMessage ?? string.Empty,
            @"Up to (\d+) .*? per (?:(\d+) )?(minute|minutes|hour|hours)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return "アップロード回数の上限";
        string count = match.Groups[1].Value;
        string perCount = match.Groups[2].Success ? match.Groups[2].Value : "1";
        // Any unit beginning with "hour" maps to hours, otherwise minutes; e.g. "Up to 30 image
        // uploads per 2 hours" becomes 30 images per 2 hours.
        string unit = match.Groups[3].Value.StartsWith("hour", System.StringComparison.OrdinalIgnoreCase) ? "時間" : "分";
        return $"{perCount}{unit}に{count}枚まで";
    }

    /// <summary>待つ秒数の目安。1 分未満は 5 秒刻みに切り上げ、それ以上は分に切り上げる。</summary>
    private static string DescribeWait(int seconds)
    {
        // Under a minute, round up to a multiple of 5 with a floor of 5: 12 s gives 15 s and 3 s
        // gives 5 s. From 60 s up, round up to whole minutes: 61 s gives 2 minutes.
        if (seconds < 60) return $"約 {System.Math.Max(5, (seconds + 4) / 5 * 5)} 秒後";
        int minutes = (seconds + 59) / 60;
        return $"約 {minutes} 分後";
    }

    /// <summary>いまの使用量と上限を文にする。上限が分からなければ使用量だけ。</summary>
    public static string DescribeUsage(long sizeBytes, long limitBytes)
    {
        if (limitBytes <= 0) return $"いまの使用量 {FormatBytes(sizeBytes)}";
        // The percentage is capped at 999 so a large overrun stays short; e.g. 512 MB used of 1 GB
        // gives 50%.
        double percent = System.Math.Min(999, sizeBytes * 100.0 / limitBytes);
        return $"いまの使用量 {FormatBytes(sizeBytes)} / 上限 {FormatBytes(limitBytes)} ({percent:0.#}%)";
    }

    /// <summary>
    /// Uses 1024-based units with invariant culture so the decimal separator is always a dot; e.g.
    /// 1536 becomes "1.5 KB", 1073741824 becomes "1.00 GB", and anything under 1024 shows whole
    /// bytes.
    /// </summary>
    public static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? (bytes / (1024.0 * 1024 * 1024)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " GB" :
        bytes >= 1024L * 1024 ? (bytes / (1024.0 * 1024)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " MB" :
        bytes >= 1024 ? (bytes / 1024.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " KB" :
        bytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " B";
}
