namespace PribeZa;

/// <summary>録音一覧の1エントリ。マルチトラック録音はセッションフォルダを持つ。</summary>
public sealed record RecordingEntry(string FilePath, string? SessionFolder)
{
    /// <summary>セッションフォルダを持つマルチトラック録音か。</summary>
    public bool IsMultiTrack => SessionFolder != null;

    /// <summary>名称変更の対象（セッションフォルダ、なければファイル）。</summary>
    public string RenameTarget => SessionFolder ?? FilePath;

    /// <summary>名称変更欄に出す名前（セッションはフォルダ名、単体は拡張子なしのファイル名）。</summary>
    public string EditableName => IsMultiTrack
        ? Path.GetFileName(SessionFolder!)
        : Path.GetFileNameWithoutExtension(FilePath);
}
