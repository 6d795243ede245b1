using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// The app's update notice: asks the server once per run (and again on request) whether a newer
/// version is out on the update channel, keeps the answer for the login and room pages, and runs
/// the update (download, then the updater helper) when the user asks for it.
/// </summary>
internal static class AppUpdateNotice
{
    public enum RevertOutcome { Reverted, Blocked, Failed }

    private static Task? checkTask;

    /// <summary>The update to offer, or null when there is none (or no answer yet).</summary>
    public static CloudApiClient.AppVersionInfo? Result { get; private set; }

    /// <summary>The server's last answer, update or not (its build ids are shown in diagnostics).</summary>
    public static CloudApiClient.AppVersionInfo? ServiceInfo { get; private set; }

    /// <summary>Raised (on any thread) when <see cref="Result"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>This build is a prerelease (a version with a "-" suffix).</summary>
    public static bool IsPrerelease => CloudApiClient.GetAppVersionForHeader().Contains('-');

    public static bool IsBetaChannel =>
        string.Equals(AppSetting.Instance.cloudSetting.updateChannel, "beta", StringComparison.OrdinalIgnoreCase);

    public static string? StableLatestVersion => ServiceInfo?.StableLatestVersion;

    public static void EnsureCheckStarted(CloudApiClient api) => checkTask ??= RecheckAsync(api);

    public static void Recheck(CloudApiClient api) => RecheckAsync(api).Forget("AppUpdateNotice.Recheck");

    /// <summary>Asks the server again; null when it can't be reached.</summary>
    public static async Task<CloudApiClient.AppVersionInfo?> RecheckAsync(CloudApiClient api)
    {
        CloudApiClient.AppVersionInfo info;
        try { info = await api.CheckAppVersionAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            AppLog.Warn("AppUpdate", "version check failed", ex);
            return null;
        }
        ServiceInfo = info;
        Result = info.UpdateAvailable && !string.IsNullOrEmpty(info.LatestVersion) ? info : null;
        Changed?.Invoke();
        return info;
    }

    public static string BuildTitle(CloudApiClient.AppVersionInfo info) => info.UpdateRequired
        ? $"v{info.LatestVersion} への更新が必要です"
        : $"新しいバージョン v{info.LatestVersion} があります";

    public static string BuildMessage(CloudApiClient.AppVersionInfo info) =>
        !string.IsNullOrWhiteSpace(info.ReleaseNotes) ? info.ReleaseNotes!
        : info.UpdateRequired ? "このバージョンはもう使えません。更新してください。"
        : "更新すると新しい機能と修正が使えます。";

    public static string BuildActionLabel(CloudApiClient.AppVersionInfo info) => CanAutoUpdate(info) ? "更新する" : "ダウンロード";

    /// <summary>The server named an installer this app can download and run itself.</summary>
    public static bool CanAutoUpdate(CloudApiClient.AppVersionInfo info) => AppUpdater.TryPlan(info, out _, out _);

    public static void OpenDownloadPage(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AppLog.Warn("AppUpdate", "could not open the download page", ex); }
    }

    public static void ApplyNoticeStyle(InfoBar infoBar) => infoBar.IsIconVisible = true;

    /// <summary>
    /// The installer would fail while another copy of the app, or a program holding the VST3
    /// plug-in, is running: says so through <paramref name="report"/> and returns true.
    /// </summary>
    public static Task<bool> IsBlockedAsync(Action<string> report, string? targetVersion) => Task.Run(() =>
    {
        string what = targetVersion is null ? "更新" : $"v{targetVersion} への入れ直し";
        if (AppUpdater.OtherInstancesRunning())
        {
            report($"このアプリがほかにも動いているため{what}できません。閉じてからもう一度お試しください。");
            return true;
        }
        var holders = AppUpdater.FindVst3Holders();
        if (holders.Count > 0)
        {
            report($"VST プラグインを使っているアプリ ({string.Join(", ", holders.Select(h => h.ProcessName))}) を閉じてから{what}してください。");
            return true;
        }
        return false;
    });

    /// <summary>Downloads the offered version and starts the updater. True when it runs (the app must then exit).</summary>
    public static Task<bool> TryRunUpdateAsync(Action<string> progress) =>
        Result is { } info ? RunInstallerAsync(info, info.LatestVersion ?? "", allowDowngrade: false, progress) : Task.FromResult(false);

    /// <summary>Prerelease build: switch to the stable channel and reinstall its latest version.</summary>
    public static async Task<RevertOutcome> TryRevertToStableAsync(CloudApiClient api, Action<string> report)
    {
        await SwitchToStableAsync(api).ConfigureAwait(false);
        var info = ServiceInfo;
        if (info is null || string.IsNullOrEmpty(info.StableLatestVersion) || !AppUpdater.TryPlan(info, out _, out _))
        {
            report("安定版の入手先が分かりませんでした。");
            return RevertOutcome.Failed;
        }
        if (await IsBlockedAsync(report, info.StableLatestVersion).ConfigureAwait(false)) return RevertOutcome.Blocked;
        return await RunInstallerAsync(info, info.StableLatestVersion!, allowDowngrade: true, report).ConfigureAwait(false)
            ? RevertOutcome.Reverted : RevertOutcome.Failed;
    }

    public static async Task SwitchToStableAsync(CloudApiClient api)
    {
        AppSetting.Instance.cloudSetting.updateChannel = "stable";
        AppSetting.RequestSave();
        await RecheckAsync(api).ConfigureAwait(false);
    }

    private static async Task<bool> RunInstallerAsync(CloudApiClient.AppVersionInfo info, string version, bool allowDowngrade, Action<string> report)
    {
        if (!AppUpdater.TryPlan(info, out var plan, out string problem))
        {
            report($"更新を始められません ({problem})");
            return false;
        }
        try
        {
            report($"v{version} をダウンロードしています…");
            var progress = new Progress<double>(p => report($"v{version} をダウンロードしています… {p:P0}"));
            string msi = await AppUpdater.DownloadAsync(plan, progress).ConfigureAwait(false);
            report("更新を始めます…");
            AppUpdater.LaunchInstaller(msi, version, allowDowngrade && AppUpdater.SupportsDowngradeSwitch(msi));
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("AppUpdate", "update failed", ex);
            report("更新できませんでした: " + ex.Message);
            return false;
        }
    }

    /// <summary>The updater helper runs: the app exits so the installer can replace it.</summary>
    public static void ShutdownForUpdate() => AppExit.Finish("update");

    /// <summary>
    /// At start: an updater helper handed over by the last run is still working (no result yet),
    /// so this copy must not start.
    /// </summary>
    public static bool CheckHelperStillRunning()
    {
        var (result, pending) = AppUpdater.PeekLastState();
        if (pending is null || result is not null) return false;
        DateTime? at = DateTime.TryParse(pending.At, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : null;
        return AppUpdater.IsHelperAlive(pending.HelperPid, at);
    }
}
