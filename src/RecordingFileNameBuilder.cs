/*
 * Builds a recording's base file name (no extension) from the recording settings by joining up to
 * five tokens with underscores: prefix, timestamp, recording source, room name and song title.
 * BuildBaseName reads the live settings when a recording starts. BuildPreview takes the settings
 * being edited and puts a bracketed placeholder where the room or song is unavailable. The folder,
 * uniqueness and sanitizing helpers are public; RecordingLocator also uses ResolveFolder to find
 * the same output folder.
 */
using System.Text;

namespace PribeZa;

/// <summary>
/// 録音ファイル名を AppSetting.recordingSetting から組み立てる。
///
/// 構造: {接頭語}_{日時}_{録音元}_{ルーム名}_{曲名}
/// </summary>
public static class RecordingFileNameBuilder
{
    /// <summary>
    /// Room and song tokens are cut to this length before sanitizing, so one long title cannot
    /// swamp the name.
    /// </summary>
    private const int MaxTokenLength = 40;

    /// <summary>日時トークンの既定書式（T6、常時適用）。</summary>
    public const string DefaultDateFormat = "yyyyMMdd_HHmmss";

    /// <summary>録音開始時点でのファイル名ベース（拡張子なし）。</summary>
    public static string BuildBaseName(DateTime now)
        => Build(AppSetting.Instance.recordingSetting, now, forPreview: false);

    /// <summary>設定画面のプレビュー用。未取得トークンは括弧付きで明示する。</summary>
    public static string BuildPreview(AppSetting.RecordingSetting s, DateTime now)
        => Build(s, now, forPreview: true);

    private static string Build(AppSetting.RecordingSetting s, DateTime now, bool forPreview)
    {
        // Capacity five matches the most tokens the steps below can add.
        var parts = new List<string>(5);

        // T1 接頭語
        string prefix = Sanitize(s.fileNamePrefix);
        // An empty or whitespace-only prefix is dropped rather than leaving a leading underscore.
        if (prefix.Length > 0) parts.Add(prefix);

        // T6 日時（常時）
        string datePart;
        try
        {
            // A blank format falls back to the default, which always gives a 15-character token of
            // 8 date digits, an underscore and 6 time digits.
            string fmt = string.IsNullOrWhiteSpace(s.fileNameDateFormat) ? DefaultDateFormat : s.fileNameDateFormat;
            datePart = now.ToString(fmt);
        }
        catch (FormatException)
        {
            // A malformed custom format throws FormatException, and the default is used instead,
            // so a bad setting still yields a timestamp.
            datePart = now.ToString(DefaultDateFormat);
        }
        // Formatted output can hold characters that are invalid in file names, such as a time
        // separator ':'; Sanitize turns them into '-'.
        datePart = Sanitize(datePart);
        if (datePart.Length > 0) parts.Add(datePart);

        // T2 録音元（送出先×ファイル形式）
        if (s.fileNameIncludeSource)
            parts.Add(SessionManager.GetRecordingSourceSuffix().TrimStart('_'));

        // T3 ルーム名
        if (s.fileNameIncludeRoom)
        {
            // Outside preview, an empty room name adds nothing, so no double underscore appears.
            string room = Sanitize(Truncate(GetCurrentRoomName(), MaxTokenLength));
            if (room.Length > 0) parts.Add(room);
            else if (forPreview) parts.Add("(ルーム名)");
        }

        // T4 曲名（ローカル再生中の曲のみ）
        if (s.fileNameIncludeSong)
        {
            string song = Sanitize(Truncate(GetCurrentSongName(), MaxTokenLength));
            if (song.Length > 0) parts.Add(song);
            else if (forPreview) parts.Add("(曲名)");
        }

        // Example: prefix "REC", the default date format and room "abc" give "REC_<8 digits>_<6
        // digits>_abc", because the date token has its own underscore.
        string name = string.Join("_", parts);
        // If every token sanitized to nothing (for example a custom format that outputs only
        // dots), the default timestamp keeps the name non-empty.
        return name.Length > 0 ? name : now.ToString(DefaultDateFormat);
    }

    /// <summary>現在入室中のルーム名を取得する（ルーム未入室なら空）。</summary>
    private static string GetCurrentRoomName()
    {
        try
        {
            var session = SessionManager.Instance;
            if (session.CloudRoom.IsActive)
                return session.CloudRoom.RoomName;
            // 旧Duettoはサーバーからルーム名を受け取らないので、入室時の入力値を使う。
            if (session.Client?.GetMyConnection() != null)
            {
                string name = AppSetting.Instance.userSetting.roomName ?? "";
                // The entered room name is cut at the first ASCII or full-width question mark, so
                // "room?x" yields "room".
                int q = name.IndexOfAny(new[] { '?', '？' });
                return q >= 0 ? name[..q] : name;
            }
        }
        catch { }
        // Reached when no room is active or when reading the session threw, since the catch
        // swallows every exception.
        return "";
    }

    /// <summary>現在ローカル再生中の曲名を取得する（再生していなければ空）。</summary>
    private static string GetCurrentSongName()
    {
        var bgm = BgmPlayer.Instance;
        // A title is used only when a track is playing, is routed to local output and has a file
        // name.
        return bgm.IsPlaying && bgm.OutputRoute.Local && !string.IsNullOrEmpty(bgm.FileName)
            ? bgm.SongTitle
            : "";
    }

    // ----------------------------------------------------------------
    //  共通ヘルパー
    // ----------------------------------------------------------------

    /// <summary>保存フォルダの解決（空設定 → %USERPROFILE%\Music\SYNCUESONG_REC）。</summary>
    public static string ResolveFolder(string? configured)
    {
        // A whitespace-only setting is treated as empty and falls back to the default folder.
        string? f = configured?.Trim();
        return !string.IsNullOrEmpty(f)
            ? f
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                "SYNCUESONG_REC");
    }

    /// <summary>
    /// 衝突回避：既存なら "_2", "_3" …（T5）。
    /// </summary>
    public static string MakeUniquePath(string path)
    {
        // A name taken by either a file or a folder counts as taken.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;

        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);

        // Numbering starts at 2: if "take.wav" exists the result is "take_2.wav", then
        // "take_3.wav"; the loop has no upper bound and ends only on a free name.
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>パス区切り・Windows不正文字を '-' に置換し、末尾のドットと空白を除去する。</summary>
    public static string Sanitize(string? token)
    {
        // Null or whitespace gives "", so callers can test Length alone.
        if (string.IsNullOrWhiteSpace(token)) return "";

        char[] invalidChars = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(token.Length);
        foreach (char c in token)
            sb.Append(Array.IndexOf(invalidChars, c) >= 0 ? '-' : c);

        // Example: "abc. " trims to "abc.", then the trailing dot goes, giving "abc".
        return sb.ToString().Trim().TrimEnd('.');
    }

    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] : s;
}
