/*
 * Maps lyrics keys to file names by replacing every character that is invalid in a file name with
 * '_', and compares keys case-insensitively after that replacement.
 */
using System;
using System.IO;

namespace PribeZa;

/// <summary>File-name keys and extensions for lyrics sets.</summary>
internal static class LyricsKeys
{
    public const string TextExtension = ".txt";
    public const string KaraokeExtension = ".karaoke.json";
    public const string StagingExtension = ".staging.json";
    public static readonly string[] SetExtensions = { TextExtension, KaraokeExtension, StagingExtension };

    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();

    public static string Sanitize(string key)
    {
        // Null and empty both give "", so FilePath would then name a file made of the extension
        // alone.
        if (string.IsNullOrEmpty(key)) return "";
        // A key with no invalid characters is returned unchanged without copying.
        if (key.IndexOfAny(InvalidChars) < 0) return key;
        var chars = key.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (Array.IndexOf(InvalidChars, chars[i]) >= 0) chars[i] = '_';
        return new string(chars);
    }

    /// <summary>
    /// Null counts as empty; "a/b" and "A_B" compare equal because '/' becomes '_'.
    /// </summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(Sanitize(a ?? ""), Sanitize(b ?? ""), StringComparison.OrdinalIgnoreCase);

    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    public static string FilePath(string dir, string key, string extension) =>
        Path.Combine(dir, Sanitize(key) + extension);
}
