using System.Diagnostics;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// The bundled VST3 plug-in (the DAW end of the VST bridge): whether it is installed for this user
/// and for all users, and the machine-wide copy that <c>--install-vst3-machine</c> makes in an
/// elevated copy of this program. Mirrors <see cref="ObsPluginInstaller"/>.
/// </summary>
internal static class Vst3Installer
{
    public const int ExitOk = 0;
    public const int ExitFailed = 1;
    public const int ExitBundleMissing = 2;

    private const string BundleName = "PribeZa.vst3";

    /// <summary>The bundle shipped next to the program.</summary>
    public static string PayloadDir => Path.Combine(AppContext.BaseDirectory, "Vst3", BundleName);

    /// <summary>The per-user VST3 folder (%LOCALAPPDATA%\Programs\Common\VST3).</summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3", BundleName);

    /// <summary>The machine-wide VST3 folder (%CommonProgramFiles%\VST3) that every DAW scans.</summary>
    public static string MachineDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3", BundleName);

    public static bool PayloadAvailable => Directory.Exists(PayloadDir);
    public static bool UserInstalled => Directory.Exists(UserDir);
    public static bool MachineInstalled => Directory.Exists(MachineDir);
    public static bool VisibleToDaw => UserInstalled || MachineInstalled;

    /// <summary>The plug-in binaries an installer replaces: those of both installed copies.</summary>
    public static IEnumerable<string> DllsReplacedByMsi =>
        new[] { UserDir, MachineDir }.Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.vst3", SearchOption.AllDirectories))
            .ToList();

    /// <summary>True when every file of the payload stands unchanged in the machine-wide copy.</summary>
    public static bool MachineCopyIsCurrent()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(PayloadDir, "*", SearchOption.AllDirectories))
            {
                var installed = Path.Combine(MachineDir, Path.GetRelativePath(PayloadDir, file));
                if (!File.Exists(installed) || new FileInfo(installed).Length != new FileInfo(file).Length
                    || Sha256(installed) != Sha256(file))
                    return false;
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Run in the elevated process: copies the payload into the machine-wide folder.</summary>
    public static int RunMachineWideInstall()
    {
        if (!PayloadAvailable)
        {
            AppLog.Warn("Vst3", "machine install: the bundled plug-in is missing");
            return ExitBundleMissing;
        }
        try
        {
            foreach (var file in Directory.EnumerateFiles(PayloadDir, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(MachineDir, Path.GetRelativePath(PayloadDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }
            AppLog.Info("Vst3", "machine install: done");
            return ExitOk;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Vst3", "machine install failed", ex);
            return ExitFailed;
        }
    }

    /// <summary>Starts this program elevated with <c>--install-vst3-machine</c> and waits for it.</summary>
    public static async Task<(bool Ok, string Message)> InstallMachineWideAsync()
    {
        if (!PayloadAvailable) return (false, "このインストールには VST3 が同梱されていません。");
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return (false, "実行ファイルの場所が分かりません。");
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(exe, StartupOptions.InstallVst3MachineSwitch)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The user declined the elevation prompt.
            return (false, "管理者の許可が得られなかったため、入れませんでした。");
        }
        if (process is null) return (false, "インストールを始められませんでした。");
        using (process)
        {
            await process.WaitForExitAsync();
            return process.ExitCode switch
            {
                ExitOk => (true, "すべてのユーザー用に入れました。DAW でプラグインを再スキャンしてください。"),
                ExitBundleMissing => (false, "このインストールには VST3 が同梱されていません。"),
                _ => (false, $"入れられませんでした (終了コード {process.ExitCode})。"),
            };
        }
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }
}
