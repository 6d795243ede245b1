/*
 * Writes a file by filling path + ".tmp", flushing it to disk, and then committing it over the
 * target. WriteAllText and WriteAllBytes only supply a writer delegate to Write. Commit uses a
 * plain Move for a new file, Replace with a ".bak" copy when keepBackup is set, and an overwriting
 * Move otherwise. Any failure deletes the temp file and rethrows.
 */
using System.Text;

namespace PribeZa;

/// <summary>
/// ファイルを安全に書くための補助。一時ファイルに完全に書き、flush してから差し替える
/// — 書き途中で電源が落ちても、半分書かれたファイルは残らない。
/// keepBackup のとき、直前の版は .bak に残る。
/// </summary>
public static class AtomicFile
{
    public const string TempSuffix = ".tmp";
    public const string BackupSuffix = ".bak";

    public static string BackupPathFor(string path) => path + BackupSuffix;

    public static void WriteAllText(string path, string contents, Encoding? encoding = null, bool keepBackup = true)
    {
        // The default is UTF-8 without a BOM, so its preamble is empty. Passing Encoding.UTF8
        // instead writes the 3-byte BOM first.
        var enc = encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var body = enc.GetBytes(contents);
        var preamble = enc.GetPreamble(); // UTF-8 BOM など。GetBytes には含まれないので自前で先頭に置く
        Write(path, s =>
        {
            if (preamble.Length > 0) s.Write(preamble, 0, preamble.Length);
            s.Write(body, 0, body.Length);
        }, keepBackup);
    }

    public static void WriteAllBytes(string path, byte[] bytes, bool keepBackup = true)
        => Write(path, s => s.Write(bytes, 0, bytes.Length), keepBackup);

    /// <summary>書き出しの本体: 同じ場所の一時ファイルへ writer が書き、flush まで終えてから確定する。</summary>
    public static void Write(string path, Action<Stream> writer, bool keepBackup = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(writer);
        // GetFullPath lets a bare file name still resolve to the directory that will contain it.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The temp file sits next to the target, for example settings.json.tmp for settings.json,
        // so the commit renames within one directory.
        var tmp = path + TempSuffix;
        try
        {
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                writer(stream);
                // flushToDisk asks the OS to write its buffers through to the device before the
                // commit.
                stream.Flush(flushToDisk: true);
            }
            // Commit runs only after the stream is closed by the using block, so the temp file is
            // no longer held open.
            Commit(tmp, path, keepBackup);
        }
        catch
        {
            // 一時ファイルだけの失敗は本体を傷つけていないので、残り滓を消して投げ直す
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception cleanupEx) { AppLog.Warn("AtomicFile", "tmp cleanup failed: " + tmp, cleanupEx); }
            throw;
        }
    }

    private static void Commit(string tmp, string path, bool keepBackup)
    {
        const int attempts = 3;
        // An IOException on attempts 1 and 2 is logged and retried after 50 ms and then 100 ms. A
        // third one falls through to Write's catch.
        for (int i = 1; ; i++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // 新規作成は置き換えではないので、残せる古い版がない
                    File.Move(tmp, path);
                }
                else if (keepBackup)
                {
                    // 直前の版を .bak に残して置き換える
                    File.Replace(tmp, path, BackupPathFor(path), ignoreMetadataErrors: true);
                }
                else
                {
                    // バックアップ不要のデータは上書き Move で置き換える
                    File.Move(tmp, path, overwrite: true);
                }
                return;
            }
            catch (PlatformNotSupportedException)
            {
                // 実行環境によっては Replace を使えない。.bak を複製してから置き換える
                File.Copy(path, BackupPathFor(path), overwrite: true);
                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (IOException ex) when (i < attempts)
            {
                AppLog.Warn("AtomicFile", $"commit retry {i}: {path}", ex);
                Thread.Sleep(50 * i); // 別プロセスが一瞬掴んだだけの失敗を、致命と誤解しない程度に待つ
            }
        }
    }
}
