using System.Text;
using System.Text.Json;

namespace PribeZa;

/// <summary>
/// The fonts downloaded into the user data folder (Fonts\&lt;id&gt;\, beside the settings), one folder
/// per font with a marker (font.json) written once every file is in place. A copy in the app's own
/// folder (Fonts\Downloaded\&lt;id&gt;\) lets the regular UI load the faces through ms-appx; World
/// draws them from the data folder.
/// </summary>
internal static class FontLibrary
{
    public const string MarkerFileName = "font.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Families whose copy for XAML is in place.</summary>
    private static readonly HashSet<string> ReadyForXaml = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The downloaded fonts' folder, in the user data area beside the settings.</summary>
    public static string Root => Path.Combine(AppSetting.CurrentSettingDir, "Fonts");

    /// <summary>Where faces are copied for XAML (the app folder).</summary>
    private static string XamlRoot => Path.Combine(AppContext.BaseDirectory, "Fonts", "Downloaded");

    /// <summary>One installed font, as its marker records it.</summary>
    internal sealed class Installed
    {
        public string Id { get; set; } = "";
        public string Family { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public int Revision { get; set; }
        public string Copyright { get; set; } = "";
        public string License { get; set; } = "";
        public string LicenseFile { get; set; } = "";
        public long TotalBytes { get; set; }
        public List<FileEntry> Files { get; set; } = new();

        internal sealed class FileEntry
        {
            public string Name { get; set; } = "";
            public int Weight { get; set; } = 400;
            public string Face { get; set; } = "";
            public bool Variable { get; set; }
        }
    }

    public static string FolderOf(string id) => LibraryPathSafety.ChildDirectory(Root, id);

    /// <summary>The installed font with this id (its marker and every face present), else null.</summary>
    public static Installed? Get(string id)
    {
        try
        {
            var folder = FolderOf(id);
            var marker = Path.Combine(folder, MarkerFileName);
            if (!File.Exists(marker)) return null;
            var inst = JsonSerializer.Deserialize<Installed>(File.ReadAllText(marker, Encoding.UTF8), JsonOptions);
            if (inst == null || !string.Equals(inst.Id, id, StringComparison.OrdinalIgnoreCase) || inst.Files.Count == 0) return null;
            return inst.Files.All(f => File.Exists(Path.Combine(folder, f.Name))) ? inst : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    public static bool IsInstalled(string id, int revision) => Get(id) is { } inst && inst.Revision == revision;

    public static List<Installed> All()
    {
        var list = new List<Installed>();
        try
        {
            if (!Directory.Exists(Root)) return list;
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                var name = Path.GetFileName(dir);
                if (LibraryPathSafety.IsSafeName(name) && Get(name) is { } inst) list.Add(inst);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Fonts", "ダウンロードしたフォントの一覧を読めませんでした", e);
        }
        list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCulture));
        return list;
    }

    public static Installed? GetByFamily(string family) =>
        string.IsNullOrWhiteSpace(family) ? null
            : All().FirstOrDefault(f => string.Equals(f.Family, family.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Records the font as installed (after its files are in their folder).</summary>
    public static void WriteMarker(Installed inst) =>
        AtomicFile.WriteAllText(Path.Combine(FolderOf(inst.Id), MarkerFileName),
            JsonSerializer.Serialize(inst, JsonOptions), new UTF8Encoding(false), false);

    /// <summary>The face nearest weight (non-variable first when equally near), or null.</summary>
    private static Installed.FileEntry? FaceFor(Installed inst, int weight) =>
        inst.Files.OrderBy(f => f.Variable ? 0 : Math.Abs(f.Weight - weight)).ThenBy(f => f.Variable).FirstOrDefault();

    /// <summary>Full path of the face nearest weight, or null when the font has none.</summary>
    public static string? FacePath(Installed inst, int weight)
    {
        var face = FaceFor(inst, weight);
        return face == null ? null : Path.Combine(FolderOf(inst.Id), face.Name);
    }

    /// <summary>Full path of the licence text, "" when the font came without one.</summary>
    public static string LicensePath(Installed inst)
    {
        if (inst.LicenseFile.Length == 0) return "";
        var path = Path.Combine(FolderOf(inst.Id), inst.LicenseFile);
        return File.Exists(path) ? path : "";
    }

    public static bool IsFamilyUsable(string family, int weight) =>
        GetByFamily(family) is { } inst && FacePath(inst, weight) is { } path && File.Exists(path);

    /// <summary>How many fonts are downloaded and how many bytes their folders hold.</summary>
    public static (int Count, long Bytes) MeasureDownloaded()
    {
        var fonts = All();
        long bytes = 0;
        foreach (var f in fonts)
        {
            try { bytes += new DirectoryInfo(FolderOf(f.Id)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (fonts.Count, bytes);
    }

    /// <summary>Deletes a font's folder and its copy for XAML. True when it is gone.</summary>
    public static bool Remove(string id)
    {
        try
        {
            var inst = Get(id);
            var folder = FolderOf(id);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            var copy = Path.Combine(XamlRoot, id);
            try { if (Directory.Exists(copy)) Directory.Delete(copy, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            if (inst != null) lock (ReadyForXaml) ReadyForXaml.Remove(inst.Family);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Fonts", "フォントを削除できませんでした: " + id, e);
            return false;
        }
    }

    /// <summary>At start: drops interrupted downloads and offers every installed font to XAML.</summary>
    public static void InitializeAtStartup()
    {
        try
        {
            if (Directory.Exists(Root))
                foreach (var dir in Directory.EnumerateDirectories(Root, "*.downloading"))
                    Directory.Delete(dir, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Fonts", "途中で止まったフォントの取得を片付けられませんでした", e);
        }
        foreach (var inst in All()) PublishForXaml(inst);
    }

    /// <summary>Whether the app folder takes copies (else downloaded fonts show in World only).</summary>
    public static bool CanUseForXaml
    {
        get
        {
            try
            {
                Directory.CreateDirectory(XamlRoot);
                var probe = Path.Combine(XamlRoot, ".probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Copies the faces where XAML loads them.</summary>
    public static void PublishForXaml(Installed inst)
    {
        try
        {
            var target = LibraryPathSafety.ChildDirectory(XamlRoot, inst.Id);
            Directory.CreateDirectory(target);
            foreach (var f in inst.Files)
            {
                var dest = Path.Combine(target, f.Name);
                var src = Path.Combine(FolderOf(inst.Id), f.Name);
                if (!File.Exists(dest) || new FileInfo(dest).Length != new FileInfo(src).Length) File.Copy(src, dest, true);
            }
            lock (ReadyForXaml) ReadyForXaml.Add(inst.Family);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Info("Fonts", $"「{inst.Family}」をアプリのフォルダへ複製できないので、World の表示にだけ使います ({e.Message})");
        }
    }

    public static bool IsReadyForXaml(string family)
    {
        lock (ReadyForXaml) return ReadyForXaml.Contains(family);
    }

    /// <summary>The XAML font source of the face nearest weight ("" when not copied for XAML).</summary>
    public static string XamlSource(Installed inst, int weight)
    {
        if (!IsReadyForXaml(inst.Family) || FaceFor(inst, weight) is not { } face) return "";
        return $"ms-appx:///Fonts/Downloaded/{Uri.EscapeDataString(inst.Id)}/{Uri.EscapeDataString(face.Name)}#{inst.Family}";
    }
    /// <summary>
    /// Writes the song's font (fonts[song]) into the playing song's lyrics data, as its staging
    /// base font. The song's lyrics data is the one LyricsManager holds open.
    /// </summary>
    public static bool SaveSongFonts(string song, IReadOnlyDictionary<string, string> fonts) =>
        fonts.TryGetValue(song, out var family) && UpdateSongBase(b =>
        {
            if (string.Equals(b.Font, family, StringComparison.Ordinal)) return false;
            b.Font = family;
            return true;
        });

    /// <summary>Removes the font from the playing song's lyrics data (its staging base font).</summary>
    public static bool DeleteSongFont(string song) => UpdateSongBase(b =>
    {
        if (string.IsNullOrWhiteSpace(b.Font)) return false;
        b.Font = null;
        return true;
    });

    private static bool UpdateSongBase(Func<LyricsStagingBase, bool> edit)
    {
        var ok = LyricsManager.Instance.UpdateStaging(doc =>
        {
            var changed = edit(doc.Base ??= new LyricsStagingBase());
            // A base with nothing left in it is dropped entirely.
            if (doc.Base.IsEmpty) doc.Base = null;
            return (changed, (string?)null);
        }, out var error);
        if (error != null) AppLog.Warn("Fonts", "曲の歌詞データの書体を書けませんでした: " + error);
        return ok;
    }
}
