/*
 * Pure rules for playlist rows, kept apart from the UI. They turn a row's path, song title, loop
 * flag and time values into display strings, tooltips and saved values, and decide which menu
 * items are enabled. A path that starts with DummyPrefix marks an MC/dummy slot. Almost every
 * method checks this first and takes a separate branch for it, because such a slot has no file
 * behind it. Duration text comes from PlaylistSequencer, so the time format follows that class.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 右クリックメニューとポップアップメニュー「リストの操作」の項目の有効・無効を
/// まとめたもの（FM-2。WinUI を直接いじらないから、ここの計算はテストできる）。
/// </summary>
public readonly record struct PlaylistMenuState(
    bool CanExport, bool CanImport, bool CanAdd, bool CanDuplicate,
    bool CanMultiSelect, bool CanCreateSetlist, bool CanDelete);

/// <summary>
/// Stateless helpers that the list and menus call directly. Nothing here reads or changes shared
/// state, so the methods can be called in any order.
/// </summary>
public static class PlaylistRowPolicy
{
    /// <summary>
    /// Path marker for an MC/dummy slot. The text after the prefix is the slot's name, and IsDummy,
    /// StripDummyPrefix and DummyPathFromName all depend on this exact prefix.
    /// </summary>
    public const string DummyPrefix = "dummy:";

    /// <summary>
    /// 曲名の文字数の上限（CG-2）。
    /// </summary>
    public const int MaxSongTitleLength = 100;

    /// <summary>見つからない行の長さ欄に出すツールチップ。</summary>
    public const string MissingTooltip = "ファイルが見つかりません。右クリックの「ファイルを選び直す…」で差し替えられます";

    /// <summary>
    /// A null path counts as not dummy, so callers can pass an unset path without checking it
    /// first.
    /// </summary>
    public static bool IsDummy(string path)
        => path != null && path.StartsWith(DummyPrefix);

    public static string StripDummyPrefix(string path)
        => IsDummy(path) ? path.Substring(DummyPrefix.Length) : path;

    /// <summary>「＋ ダミー追加」の既定名（日付入り）。</summary>
    public static string DefaultDummyName(DateTime now)
        => "Dummy" + now.ToString("yyyyMMdd_HHmmss");

    /// <summary>枠名からダミーのパスを作る。前後の空白を除いて空なら null。</summary>
    public static string DummyPathFromName(string name)
    {
        // Null is treated like empty input. For example, "  " becomes "", which returns null
        // instead of a bare "dummy:" path with no name.
        string trimmed = name?.Trim() ?? "";
        return trimmed.Length == 0 ? null : DummyPrefix + trimmed;
    }

    /// <summary>
    /// 曲名の正規化（CG-2）。空白・制御文字の並びを空白一つにまとめ、前後をトリムし、
    /// 上限の文字数で切る。
    /// </summary>
    public static string NormalizeSongTitle(string title)
    {
        // A null, empty or whitespace-only title returns "" before any other work is done.
        if (String.IsNullOrWhiteSpace(title)) return "";
        var sb = new System.Text.StringBuilder(title.Length);
        bool prevWasSpace = false;
        foreach (var ch in title)
        {
            // Control characters count as spaces, so a tab or newline inside a title collapses
            // like a blank. For example, "a\t\n b" becomes "a b".
            bool isSpace = Char.IsWhiteSpace(ch) || Char.IsControl(ch);
            if (isSpace)
            {
                // Only the first character of each run of spaces is written, so any run shrinks to
                // one space. The ends are trimmed afterwards.
                if (!prevWasSpace) sb.Append(' ');
            }
            else
            {
                sb.Append(ch);
            }
            prevWasSpace = isSpace;
        }
        string normalized = sb.ToString().Trim();
        if (normalized.Length > MaxSongTitleLength)
            normalized = normalized.Substring(0, MaxSongTitleLength).TrimEnd();
        return normalized;
    }

    /// <summary>
    /// 保存する曲名（CG-2a）。正規化して既定の曲名と同じなら空にする。
    /// </summary>
    public static string SongTitleToSave(string entered, string defaultTitle)
        => NormalizeSongTitle(entered) == NormalizeSongTitle(defaultTitle) ? "" : entered ?? "";

    /// <summary>
    /// manifest に記録する曲名（KZ-2b／OS-4）。MC/ダミー枠は枠名、登録名があればそれ、
    /// なければファイル名（拡張子なし）。
    /// </summary>
    public static string EntryTitle(string path, string registeredTitle)
    {
        // Dummy slots ignore registeredTitle entirely. For files, a null or empty registered title
        // falls back to the file name without its extension.
        if (IsDummy(path))
            return StripDummyPrefix(path);
        if (String.IsNullOrEmpty(registeredTitle))
            return System.IO.Path.GetFileNameWithoutExtension(path);
        return registeredTitle;
    }

    /// <summary>
    /// 一覧行の表示名（KZ-2b）。MC/ダミー枠は "[MC/ダミー] 枠名"、曲名があれば曲名、
    /// なければファイル名。歌詞があれば 📖 を付ける。
    /// </summary>
    public static string DisplayName(string path, string songTitle, bool hasLyrics)
    {
        // Unlike EntryTitle, the fallback here keeps the extension, because GetFileName is used.
        string baseName = IsDummy(path)
            ? "[MC/ダミー] " + StripDummyPrefix(path)
            : (songTitle.Length > 0 ? songTitle : System.IO.Path.GetFileName(path));
        return hasLyrics ? baseName + " 📖" : baseName;
    }

    /// <summary>
    /// 曲名を表示しているときのツールチップ（ファイル名）。それ以外は null。
    /// </summary>
    public static string NameTooltip(string path, string songTitle)
        => songTitle.Length > 0 && !IsDummy(path) ? System.IO.Path.GetFileName(path) : null;

    /// <summary>
    /// 再生中の曲の表示（大きい文字・小さい文字）。曲名が登録されていれば曲名とファイル名、
    /// なければファイル名だけ。
    /// </summary>
    public static (string Big, string Small) CurrentSongLabel(
        string fileName, bool hasRegisteredTitle, string songTitle)
    {
        // A null file name means nothing is playing. A placeholder goes in the big slot and the
        // small slot is null.
        if (fileName == null) return ("(なし)", null);
        return hasRegisteredTitle ? (songTitle, fileName) : (fileName, null);
    }

    /// <summary>一覧行の長さの表示（CG-4）。</summary>
    public static string DurationText(string path, bool isMissing, int plannedSec,
        bool isLooping, int durationSec)
    {
        // Order matters: a missing file shows "--:--" even when it is a dummy slot or set to loop.
        // Dummy and looping rows show the planned time, and other rows show the file duration or
        // "…" while it is unknown.
        if (isMissing) return "--:--";
        if (IsDummy(path) || isLooping)
        {
            // MC/ダミー枠とループ再生は予定時間を出す（なければ手動）。
            return plannedSec > 0
                ? PlaylistSequencer.FormatDuration(plannedSec)
                : "手動";
        }
        return durationSec > 0
            ? PlaylistSequencer.FormatDuration(durationSec)
            : "…";
    }

    /// <summary>
    /// ループのアイコンを出すか。
    /// </summary>
    public static bool ShowsLoopIcon(string path, bool isMissing, bool isLooping)
        => isLooping && !IsDummy(path) && !isMissing;

    /// <summary>
    /// 一覧行の長さ欄のツールチップ。
    /// </summary>
    public static string DurationTooltip(string path, bool isMissing, int plannedSec,
        bool isLooping, int durationSec)
    {
        // This checks the same cases in the same order as DurationText, so the tooltip always
        // explains the text shown beside it.
        if (isMissing) return MissingTooltip;
        if (IsDummy(path))
        {
            return plannedSec > 0
                ? "MC/ダミー枠。順番に再生ではこの時間で次へ進みます"
                : "MC/ダミー枠。順番に再生では ⏭ で次へ進めます";
        }
        // A looping row with no planned time is advanced manually. With a planned time, the
        // tooltip falls through and still adds the file length.
        if (isLooping && plannedSec <= 0)
            return "ループ再生。順番に再生では ⏭ で次へ進めます";
        string fileLen = durationSec > 0
            ? "ファイルの長さ " + PlaylistSequencer.FormatDuration(durationSec)
            : "長さを取得中";
        return isLooping
            ? "ループ再生。順番に再生ではこの時間で次へ進みます (" + fileLen + ")"
            : fileLen;
    }

    /// <summary>
    /// 「ファイルの長さ」行の表記。
    /// </summary>
    public static string FileLengthText(int durationSec) => durationSec > 0
        ? "ファイルの長さ  " + PlaylistSequencer.FormatDuration(durationSec)
        : "ファイルの長さ  (取得中)";

    /// <summary>予定時間の入力欄の表記。未設定なら空。</summary>
    public static string PlannedTimeText(int plannedSec)
        => plannedSec > 0 ? PlaylistSequencer.FormatDuration(plannedSec) : "";

    /// <summary>
    /// 保存する予定時間（CG-4a）。読めなければ -1、manualChosen なら 0。
    /// </summary>
    public static int PlannedSecToSave(string timeText, bool manualChosen)
    {
        // A negative parse result becomes -1 so callers can reject the input. A readable time is
        // replaced by 0 when manual was chosen, so 0 means manual and not an unparsed value.
        int v = PlaylistSequencer.ParseDuration(timeText);
        if (v < 0) return -1;
        return manualChosen ? 0 : v;
    }

    /// <summary>
    /// 曲名がなく取得元 URL があるとき、タイトルの取得が要るか（CI-3）。
    /// </summary>
    public static bool NeedsSourceTitle(string songTitle, string sourceUrl)
        => !String.IsNullOrWhiteSpace(sourceUrl) && String.IsNullOrEmpty(songTitle);

    /// <summary>
    /// セットリストの曲名を選ぶ（CG-2）。
    /// 登録した曲名、今回取った動画名、保存値、ファイル名の順に使う。
    /// </summary>
    public static (string Title, SetlistNameSource Source, bool TitleIsUrl) ResolveSetlistName(
        string path, string songTitle, string url, string fetchedTitle, string savedTitle)
    {
        // Sources are tried in priority order: registered title, freshly fetched title, then saved
        // title. The fetched and saved titles are used only when the URL is non-empty.
        if (!String.IsNullOrEmpty(songTitle))
            return (songTitle, SetlistNameSource.Registered, false);
        if (url.Length > 0 && !String.IsNullOrEmpty(fetchedTitle))
            return (fetchedTitle, SetlistNameSource.Fetched, false);
        if (url.Length > 0 && !String.IsNullOrEmpty(savedTitle))
            return (savedTitle, SetlistNameSource.Saved, true);
        // The last flag is true whenever a URL exists, which marks the name as a fallback even
        // though the row had a source URL.
        return (SetlistFallbackName(path), SetlistNameSource.Fallback, url.Length > 0);
    }

    /// <summary>
    /// セットリストの名前の最終手段。
    /// </summary>
    public static string SetlistFallbackName(string path) => IsDummy(path)
        ? "[MC/ダミー] " + StripDummyPrefix(path)
        : System.IO.Path.GetFileNameWithoutExtension(path);

    /// <summary>セットリスト作成後のお知らせ。</summary>
    public static string SetlistDoneMessage(int failed) => failed != 0
        ? $"セットリストを作成しクリップボードにコピーしました（{failed} 件はタイトルを取得できませんでした）"
        : "セットリストを作成しクリップボードにコピーしました";

    /// <summary>
    /// 一覧から外す前に確認するか（2 曲以上）。
    /// </summary>
    public static bool NeedsRemoveConfirmation(int count) => count >= 2;

    /// <summary>一覧から外したあとのお知らせ。</summary>
    public static string RemovedMessage(int count, string firstDisplayName) => count == 1
        ? "「" + firstDisplayName + "」を一覧から外しました"
        : $"{count} 曲を一覧から外しました";

    /// <summary>
    /// 右クリックメニュー・ポップアップメニュー「リストの操作」の項目の有効・無効を組み立てる。
    /// </summary>
    public static PlaylistMenuState MenuState(
        bool canCreateMore, bool canExport, bool isReadOnly,
        bool archiveBusy, int itemCount, bool isDefaultPlaylist)
        => new(
            canExport && !archiveBusy,
            !isReadOnly && !archiveBusy,
            canCreateMore,
            canCreateMore,
            itemCount > 0,
            itemCount > 0,
            !isDefaultPlaylist);

    /// <summary>
    /// 新しいプレイリストの既定名。
    /// </summary>
    public static string NewPlaylistName(int existingCount) => $"プレイリスト{existingCount + 1}"; // DEFAULT PLAYLIST

    public static string DuplicatePlaylistName(string sourceName) => sourceName + "のコピー"; // DUPLICATE PLAYLIST

    /// <summary>
    /// 名前入力ダイアログの結果（CGW-1）。キャンセルや空なら null、それ以外は前後の空白を除いた名前。</summary>
    public static string? AcceptPlaylistName(bool confirmed, string? text)
    {
        if (!confirmed) return null;
        // A confirmed dialog with only whitespace still returns null, so the caller never gets an
        // empty name.
        string trimmed = text?.Trim() ?? "";
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// ドロップ位置から挿入先の番号を決める。行の中央より上ならその行の前、
    /// どの行にも当たらなければ末尾。位置の分からない行（null）は飛ばす。
    /// </summary>
    public static int InsertIndex(double dropY, IReadOnlyList<(double top, double height)?> rows)
    {
        // Rows are scanned top to bottom, and the first row whose midpoint lies below dropY wins.
        // For example, with rows at top 0, 40 and 80, each 40 high, dropY 50 fails row 0 (midpoint
        // 20) and passes row 1 (midpoint 60), so it returns 1.
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // A null row is skipped, so an unmeasured row never catches the drop. If no row
            // matches, the result is Count, which means append at the end.
            if (r.HasValue && dropY < r.Value.top + r.Value.height / 2)
                return i;
        }
        return rows.Count;
    }
}
