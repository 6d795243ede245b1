/*
 * Keeps one JSON backup per world in a folder under the settings directory, named by FileNameOf so
 * that Write, TryRead and Delete find the same file. Write checks that the request is JSON, wraps
 * it with id, name, time and reason, replaces the file through a side file and then prunes.
 * TryRead accepts only version 1 files for the same id with an object request. Prune keeps at most
 * 20 files, none older than 30 days by last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// 配置に触れたときの依頼を、そのままの形で残す場所。
/// 置き方や大きさを勝手に直さず、読んだ形を壊さないために、文字のまま持つ。
/// </summary>
internal sealed record WorldSaveBackupEntry(
    string WorldId, string WorldName, DateTimeOffset SavedAt,
    string Reason, string RequestJson);

/// <summary>
/// 配置の変更を取り消すための置き場。
/// </summary>
internal static class WorldSaveBackup
{
    /// <summary>
    /// 置き場の名前。設定のあるフォルダの下に置く。
    /// </summary>
    public const string DirectoryName = "world_backup";

    /// <summary>
    /// しまっておく数。場面ごとに 1 つなので、増えたら古い順に捨てる。
    /// </summary>
    public const int MaxFiles = 20;

    /// <summary>
    /// しまっておく期限。
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// 設定のあるフォルダを渡すと、置き場のフォルダを返す。
    /// </summary>
    public static string DirectoryOf(string settingDirectory) =>
        Path.Combine(settingDirectory, DirectoryName);

    /// <summary>
    /// 場面に付ける名前から、読めて衝突しないファイル名を決める。
    /// 短い名前はそのまま使う。長い名前や奇妙な文字を含むものは、
    /// 名前の SHA-256 の先頭 32 桁に直す。
    /// </summary>
    public static string FileNameOf(string worldId)
    {
        bool plain;
        var len = worldId.Length;
        // Example: "room_1" stays room_1.json, while an empty id, one over 64 characters or one
        // containing a space or dot is hashed to 32 hex digits.
        plain = len is > 0 and <= 64;
        foreach (var c in worldId)
        {
            if (char.IsAsciiLetterOrDigit(c)) continue;
            if (c is '-' or '_') continue;
            plain = false;
            break;
        }
        var safe = plain
            ? worldId
            : Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(worldId)))[..32];
        return $"{safe}.json";
    }

    /// <summary>
    /// 依頼のまま残す。古くなった分はこのとき一緒に捨てる。
    /// 依頼が JSON として読めないときは何も残さず false を返す。
    /// </summary>
    public static bool Write(string directory, WorldSaveBackupEntry entry)
    {
        JsonElement request;
        try
        {
            // Parsing first rejects text that is not JSON, and Clone lets the element outlive the
            // document that is disposed at the end of this block.
            using var document = JsonDocument.Parse(entry.RequestJson);
            request = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return false;
        }
        // Any JSON value is written here, but TryRead later returns only requests whose root is an
        // object.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileNameOf(entry.WorldId));
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new Envelope
            {
                WorldId = entry.WorldId,
                WorldName = entry.WorldName,
                SavedAt = entry.SavedAt,
                Reason = entry.Reason,
                Request = request
            }, JsonOptions);
        // Writing to a side file and then moving it over the target means the backup is replaced
        // only after the new bytes are fully written; I/O errors are not caught and reach the
        // caller.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, json);
        File.Move(temp, path, overwrite: true);
        // Age is measured against the entry's SavedAt, not the current clock.
        Prune(directory, entry.SavedAt);
        return true;
    }

    /// <summary>
    /// 場面の名前で読む。ファイルが壊れているときも、無いときも、取り出さない。
    /// </summary>
    public static bool TryRead(string directory, string worldId,
                               out WorldSaveBackupEntry? entry)
    {
        entry = null;
        var path = Path.Combine(directory, FileNameOf(worldId));
        if (!File.Exists(path)) return false;
        try
        {
            var json = File.ReadAllBytes(path);
            var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOptions);
            // A missing version keeps the default 1, a missing request stays Undefined and is
            // refused, and the ordinal id check rejects a file whose name matches but that belongs
            // to another id.
            if (envelope is not null
                && envelope.Version == 1
                && string.Equals(envelope.WorldId, worldId, StringComparison.Ordinal)
                && envelope.Request.ValueKind == JsonValueKind.Object)
            {
                entry = new WorldSaveBackupEntry(
                    envelope.WorldId, envelope.WorldName, envelope.SavedAt,
                    envelope.Reason, envelope.Request.GetRawText());
                return true;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    public static void Delete(string directory, string worldId)
    {
        var path = Path.Combine(directory, FileNameOf(worldId));
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// 古いものを選んで捨てた本数を返す。
    /// </summary>
    public static int Prune(string directory, DateTimeOffset now)
    {
        if (!Directory.Exists(directory)) return 0;
        var files = new List<FileInfo>(new DirectoryInfo(directory).GetFiles("*.json"));
        // Sorting newest first makes the index i the file's rank by last write time.
        files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
        var removed = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            // A file stays only while it is within 30 days and among the 20 newest; for example,
            // 25 fresh files lose the 5 oldest.
            if (now.UtcDateTime - file.LastWriteTimeUtc <= MaxAge && i < MaxFiles) continue;
            try
            {
                file.Delete();
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 他に使われているときは次の機会に任せる。
            }
        }
        return removed;
    }

    /// <summary>
    /// Shape of the file on disk: snake_case keys around the request JSON, which is kept as it was
    /// given.
    /// </summary>
    private sealed class Envelope
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("world_id")] public string WorldId { get; set; } = "";
        [JsonPropertyName("world_name")] public string WorldName { get; set; } = "";
        [JsonPropertyName("saved_at")] public DateTimeOffset SavedAt { get; set; }
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("request")] public JsonElement Request { get; set; }
    }
}
