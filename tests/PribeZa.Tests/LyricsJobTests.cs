using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The fonts job: the catalog is fetched from the cloud base URL, a font is downloaded, checked and
// installed beside the settings, then offered by its family. The cloud is the cloud API stand-in, serving
// the fonts folder it is given.
[Collection("AppSetting")]
public sealed class LyricsFontJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-fonts-" + Guid.NewGuid().ToString("N"));
    private readonly CloudApiStandIn server = new();
    private readonly string id = "test-font-" + Guid.NewGuid().ToString("N")[..8];

    public LyricsFontJobTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
        server.FontsFolder = Path.Combine(dir, "served");
        Directory.CreateDirectory(Path.Combine(server.FontsFolder, "files"));
    }

    public void Dispose()
    {
        server.Dispose();
        FontCatalog.ClearCache();
        AppSetting.SetSettingDirOverride(null!);
        try { Directory.Delete(dir, true); } catch { }
        // The copy made for XAML lands in the app folder: removed with the test's font.
        var xamlFonts = Path.Combine(AppContext.BaseDirectory, "Fonts");
        try { Directory.Delete(Path.Combine(xamlFonts, "Downloaded", id), true); } catch { }
        try { Directory.Delete(Path.Combine(xamlFonts, "Downloaded")); Directory.Delete(xamlFonts); } catch { }
    }

    /// <summary>The smallest file the font check takes: a TrueType directory of the six needed tables.</summary>
    private static byte[] TinyFont()
    {
        var bytes = new byte[12 + 6 * 16];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, 0x00010000u);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), 6);
        var tags = new[] { "cmap", "head", "hhea", "hmtx", "maxp", "name" };
        for (int i = 0; i < tags.Length; i++)
            Encoding.ASCII.GetBytes(tags[i]).CopyTo(bytes, 12 + i * 16);
        return bytes;
    }

    [Fact]
    public async Task FontCatalogFetchedAndFontDownloadedCheckedAndOffered()
    {
        var font = TinyFont();
        File.WriteAllBytes(Path.Combine(server.FontsFolder!, "files", "tiny.ttf"), font);
        File.WriteAllText(Path.Combine(server.FontsFolder!, "files", "OFL.txt"), "licence");
        File.WriteAllText(Path.Combine(server.FontsFolder!, "manifest.json"), $$"""
            {"version":1,"fonts":[
              {"id":"../escape","family":"Bad","faces":[{"file":"files/tiny.ttf"}]},
              {"id":"{{id}}","family":"Tiny Sans","revision":2,"licenseFile":"files/OFL.txt",
               "faces":[{"face":"Regular","weight":400,"file":"files/tiny.ttf","sha256":"{{Convert.ToHexString(SHA256.HashData(font))}}"}]},
              {"id":"broken","family":"Broken","faces":[{"file":"files/tiny.ttf","sha256":"00"}]}]}
            """);
        AppSetting.Instance.cloudSetting.apiBaseUrl = server.BaseUrl;

        // The catalog drops entries whose id would leave the fonts folder.
        var catalog = await FontCatalog.LoadAsync();
        Assert.NotNull(catalog);
        Assert.Same(catalog, FontCatalog.Current);
        Assert.Equal(new[] { id, "broken" }, catalog!.Fonts.Select(f => f.Id));

        var entry = catalog.FindByFamily("tiny sans")!;
        var reports = new List<(long, long)>();
        var result = await FontDownloader.DownloadAsync(catalog, entry, new SyncProgress(reports));
        Assert.True(result.Ok, result.Error);
        Assert.NotEmpty(reports);
        Assert.Equal("Tiny Sans", FontLibrary.GetByFamily("Tiny Sans")?.Family);
        Assert.True(File.Exists(Path.Combine(FontLibrary.FolderOf(id), "OFL.txt")));
        Assert.NotNull(FontLibrary.FacePath(result.Installed!, 700));

        // The same revision is not fetched again; a face whose hash differs is never installed.
        Assert.True((await FontDownloader.DownloadAsync(catalog, entry)).Reused);
        var broken = await FontDownloader.DownloadAsync(catalog, catalog.Find("BROKEN")!);
        Assert.False(broken.Ok);
        Assert.Null(FontLibrary.Get("broken"));
        Assert.False(Directory.Exists(Path.Combine(FontLibrary.Root, "broken.downloading")));

        // With the cloud away, the catalog saved last time is offered.
        server.Dispose();
        var offline = await FontCatalog.LoadAsync();
        Assert.NotSame(catalog, offline);
        Assert.Equal(new[] { id, "broken" }, offline!.Fonts.Select(f => f.Id));
    }

    private sealed class SyncProgress(List<(long, long)> reports) : IProgress<(long Bytes, long Total)>
    {
        public void Report((long Bytes, long Total) value) => reports.Add(value);
    }
}
