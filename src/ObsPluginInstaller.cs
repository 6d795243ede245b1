namespace PribeZa;

/// <summary>
/// The work of <c>--install-obs-plugin</c>: this process was started elevated to copy the bundled
/// OBS audio plug-in into OBS's machine-wide plug-in folder. The exit code tells the caller how it went.
/// </summary>
internal static class ObsPluginInstaller
{
    public const int ExitOk = 0;
    public const int ExitFailed = 1;
    public const int ExitBundleMissing = 2;

    public static int RunElevatedInstall()
    {
        string source = ObsStudioLocator.BundledPluginDir;
        if (!File.Exists(ObsStudioLocator.BundledDll))
        {
            AppLog.Warn("Obs", "plug-in install: the bundled plug-in is missing");
            return ExitBundleMissing;
        }
        try
        {
            string target = ObsStudioLocator.PluginTargetDir;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }
            AppLog.Info("Obs", $"plug-in install: done, state={ObsStudioLocator.PluginState()}");
            return ExitOk;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Obs", "plug-in install failed", ex);
            return ExitFailed;
        }
    }
}
