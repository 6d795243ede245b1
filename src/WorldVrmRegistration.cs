using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>
/// Registers this member's own VRM: the file is read and checked, its full-body figure is drawn
/// and normalized like any avatar picture, the model goes to the account (an identical one is
/// only activated), and the figure is added to the avatar library tied to that VRM. The other
/// members learn of it through <see cref="SelfVersion"/>.
/// </summary>
internal static class WorldVrmRegistration
{
    public static readonly string[] Extensions = [".vrm"];

    private static int selfVersion;
    private static int limitsVersion;

    /// <summary>The account's VRM limits as last read (null until read).</summary>
    public static CloudApiClient.VrmListResult? Limits { get; private set; }

    /// <summary>Goes up each time <see cref="Limits"/> is replaced.</summary>
    public static int LimitsVersion => Volatile.Read(ref limitsVersion);

    /// <summary>Goes up each time this member's own VRM or figure may have changed.</summary>
    public static int SelfVersion => Volatile.Read(ref selfVersion);

    public static void NotifySelfChanged() => Interlocked.Increment(ref selfVersion);

    public static bool IsVrmFile(string? fileType) =>
        Extensions.Contains(fileType ?? "", StringComparer.OrdinalIgnoreCase);

    public static async Task RefreshLimitsAsync(CancellationToken ct = default) =>
        SetLimits(await SessionManager.Instance.CloudApi.ListVrmsAsync(ct));

    /// <summary>The notice for an account that holds the beta perk, or null.</summary>
    public static string? BetaPerkMessage(CloudApiClient.VrmListResult? limits) =>
        limits is { BetaPerk: true }
            ? $"ベータ特典: VRM を {limits.MaxVrms} 体まで (1 体 {limits.MaxBytes / 1048576} MiB まで) 登録できます。"
            : null;

    private static void SetLimits(CloudApiClient.VrmListResult limits)
    {
        Limits = limits;
        Interlocked.Increment(ref limitsVersion);
    }

    /// <returns>The library item on success; else the reason, or (null, null) when the user cancelled.</returns>
    public static async Task<(AvatarLibraryItem? item, string? error)> RegisterAsync(
        XamlRoot root, string path, Action<string> progress, CancellationToken ct, Action endProgress)
    {
        progress("VRM を読み込んでいます...");
        var bytes = await File.ReadAllBytesAsync(path, ct);
        var api = SessionManager.Instance.CloudApi;
        var limits = Limits ?? await api.ListVrmsAsync(ct);
        if (Limits is null) SetLimits(limits);
        if (limits.MaxBytes > 0 && bytes.Length > limits.MaxBytes)
            return (null, $"VRM が大きすぎます ({bytes.Length / 1048576.0:F1} MiB、上限 {limits.MaxBytes / 1048576} MiB)。");
        var asset = await Task.Run(() => WorldVrmAsset.FromBytesAsync(bytes), ct);
        if (WorldVrmLimits.Check(asset) is { } reject)
            return (null, "この VRM は登録できません: " + reject);

        // The model travels to every member of the room: the user confirms before it leaves.
        endProgress();
        var title = asset.Model.Title.Length > 0 ? asset.Model.Title : Path.GetFileNameWithoutExtension(path);
        var confirm = new ContentDialog
        {
            XamlRoot = root,
            Title = "VRM を登録して共有",
            Content = $"「{title}」({asset.Model.Author}) をアカウントに登録し、ルームのメンバーと共有します。",
            PrimaryButtonText = "登録する",
            CloseButtonText = "やめる",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await DialogHost.ShowAsync(confirm, "vrm-register") != ContentDialogResult.Primary)
            return (null, null);

        progress("立ち絵を描いています...");
        var png = await WorldVrmFigure.RenderPngAsync(CanvasDevice.GetSharedDevice(), asset, WorldVrmFraming.FullBody, WorldVrmTrial.ForceOutline);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);
        var image = await CloudFigureEncoder.NormalizeAsync(stream, ct);

        progress("VRM を送っています...");
        var list = await api.UploadVrmAsync(bytes, true, ct);
        SetLimits(list);
        var (item, error) = await AvatarLibrary.AddAsync(image.Bytes, image.MediaType, "VRM: " + title, ct, list.ActiveVrmId);
        NotifySelfChanged();
        return (item, error);
    }
}

/// <summary>What a received (or registered) VRM may hold for this program to draw it.</summary>
internal static class WorldVrmLimits
{
    public const int MaxVertices = 1_000_000;
    public const int MaxImages = 64;

    /// <returns>Null when the model can be drawn; else why not.</returns>
    public static string? Check(WorldVrmAsset asset)
    {
        long vertices = asset.Model.Meshes.Sum(m => m.Primitives.Sum(p => (long)p.VertexCount));
        if (vertices > MaxVertices) return $"頂点が多すぎます ({vertices:N0}、上限 {MaxVertices:N0})";
        if (asset.Images.Length > MaxImages) return $"画像が多すぎます ({asset.Images.Length}、上限 {MaxImages})";
        if (!asset.Model.HumanBones.ContainsKey("hips")) return "ヒューマノイドの骨 (hips) がありません";
        return null;
    }
}
