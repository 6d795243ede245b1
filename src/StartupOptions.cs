/*
 * Parses the process's command-line switches once at startup and turns them into static flags,
 * session-only overrides and changes to the loaded AppSetting, and defines StartupTrace, a tiny
 * append-only startup log. ApplyFromCommandLine first collects every recognised switch into locals
 * during a single pass, then applies them in a fixed order: the config-dir override first, then
 * AppSetting.Instance fields, then the test-pump and crash-test hooks that are never saved.
 * StartupTrace runs from a module initializer before Main, truncates its log file and then appends
 * timestamped stage lines under a lock, swallowing every I/O error.
 */
using System.Reflection;

namespace PribeZa;

internal static class StartupOptions
{
    public const string InstallVst3MachineSwitch = "--install-vst3-machine";
    public const string InstallObsPluginSwitch = "--install-obs-plugin";
    public const string CleanupXamlFontsSwitch = "--cleanup-xaml-fonts";
    private static Timer? crashTestTimer;

    /// <summary>
    /// 起動パラメータ --test-instance が指定されたとき true (テスト用ランチャーからの起動)。
    /// </summary>
    public static bool IsTestInstance { get; private set; }
    /// <summary>任意の起動パラメータ --join-invite: 起動時にこの招待リンクでルーム参加へ進む (テスト・自動化用)。</summary>
    public static string? JoinInviteCode { get; private set; }
    /// <summary>任意の起動パラメータ --display-name: 自動ログイン時の表示名を上書きする (検証用)。</summary>
    public static string? DisplayName { get; private set; }
    public static bool InstallVst3Machine { get; private set; }
    public static bool InstallObsPlugin { get; private set; }
    public static bool CleanupXamlFonts { get; private set; }
    /// <summary>The world window slot that hosts test windows (clock, avatar pin); null outside a world.</summary>
    public static int? RoomWindowSlot { get; set; }

    /// <summary>
    /// Uses the real process arguments; the string[] overload exists so callers can pass an
    /// explicit array with the same layout.
    /// </summary>
    public static void ApplyFromCommandLine() => ApplyFromCommandLine(Environment.GetCommandLineArgs());

    /// <summary>args[0] is the executable path, as in Environment.GetCommandLineArgs.</summary>
    internal static void ApplyFromCommandLine(string[] args)
    {
        // With only the executable path present nothing is parsed, and AppSetting.Instance is not
        // touched at all.
        if (args.Length <= 1) return;

        // Nullable locals record "not given" separately from an explicit value, so only switches
        // that actually appeared overwrite settings after the loop.
        string? configDir = null;
        int? mcpPort = null;
        bool? mcpEnable = null;
        bool? allowMutations = null;
        string? userName = null;
        string? roomName = null;
        string? server = null;
        int? serverPort = null;
        bool? asioSyncDelay = null;
        int? micOffset = null;
        bool? useAsio = null;
        int? testPumpTickMs = null;
        bool? nativeTestPump = null;
        bool? managedFallback = null;
        int? crashTest = null;

        // 末尾の --setup-stderr 引数は除く (setupWorker クライアントからの付与。起動パラメータではない)
        var appArgsEnd = ConfigDirArgument.SwitchEnd(args);
        // Starts at 1 to skip the executable path; unknown arguments fall through the switch and
        // are ignored, and a repeated switch simply lets its last occurrence win.
        for (int i = 1; i < appArgsEnd; i++)
        {
            var arg = args[i];
            // next is null for the final argument, so a value-taking switch with nothing after it
            // is ignored rather than reading past the app's argument range.
            var next = i + 1 < appArgsEnd ? args[i + 1] : null;
            switch (arg)
            {
                case "--config-dir":
                    if (next != null) { configDir = next; i++; }
                    break;
                case "--mcp-port":
                    // The value is consumed (i++) only when it parses; for "--mcp-port abc" the
                    // port stays unset and "abc" is examined as its own argument on the next pass,
                    // matching no case.
                    if (next != null && int.TryParse(next, out var p)) { mcpPort = p; i++; }
                    break;
                case "--mcp-enable":
                    // Flag switches can only turn these features on; there is no form that forces
                    // them off over a saved true.
                    mcpEnable = true;
                    break;
                case "--allow-mutations":
                    allowMutations = true;
                    break;
                case "--user":
                    if (next != null) { userName = next; i++; }
                    break;
                case "--room":
                    if (next != null) { roomName = next; i++; }
                    break;
                case "--server":
                    if (next != null) { server = next; i++; }
                    break;
                case "--server-port":
                    if (next != null && int.TryParse(next, out var sp)) { serverPort = sp; i++; }
                    break;
                case "--asio-sync-delay":
                    if (next != null && TryParseBool(next, out var ad)) { asioSyncDelay = ad; i++; }
                    break;
                case "--mic-offset":
                    if (next != null && int.TryParse(next, out var mo)) { micOffset = mo; i++; }
                    break;
                case "--use-asio":
                    if (next != null && TryParseBool(next, out var ua)) { useAsio = ua; i++; }
                    break;
                case "--testpump-tick-ms":
                    if (next != null && int.TryParse(next, out var tp)) { testPumpTickMs = tp; i++; }
                    break;
                case "--native-testpump":
                    if (next != null && TryParseBool(next, out var ntp)) { nativeTestPump = ntp; i++; }
                    break;
                case "--managed-fallback":
                    if (next != null && TryParseBool(next, out var mf)) { managedFallback = mf; i++; }
                    break;
                case "--crash-test":
                    if (next != null && int.TryParse(next, out var ct)) { crashTest = ct; i++; }
                    break;
                case "--test-instance":
                    IsTestInstance = true;
                    break;
                case InstallVst3MachineSwitch:
                    InstallVst3Machine = true;
                    break;
                case InstallObsPluginSwitch:
                    InstallObsPlugin = true;
                    break;
                case CleanupXamlFontsSwitch:
                    CleanupXamlFonts = true;
                    break;
                case "--join-invite":
                    if (next != null) { JoinInviteCode = next; i++; }
                    break;
                case "--display-name":
                    if (next != null) { DisplayName = next; i++; }
                    break;
            }
        }

        // Apply to settings (after AppSetting is loaded)
        if (configDir != null)
        {
            // Done before AppSetting.Instance is read on the next line, so the directory override
            // is already in place at that first access.
            AppSetting.SetSettingDirOverride(configDir);
        }

        var s = AppSetting.Instance;
        if (mcpPort.HasValue) s.mcpSetting.port = mcpPort.Value;
        if (mcpEnable == true) s.mcpSetting.enabled = true;
        if (allowMutations == true) s.mcpSetting.allowMutations = true;
        if (userName != null) s.userSetting.userName = userName;
        if (roomName != null) s.userSetting.roomName = roomName;
        if (server != null) s.networkSettingSetting.lobbyAddress = server;
        if (serverPort.HasValue) s.networkSettingSetting.port = serverPort.Value;
        if (asioSyncDelay.HasValue) s.sessionSetting.asioSyncDelay = asioSyncDelay.Value;
        if (micOffset.HasValue) s.sessionSetting.micOffsetMs = micOffset.Value;
        if (useAsio.HasValue) s.asioSetting.useAsio = useAsio.Value;
        // Native testpump QPC: --native-testpump sets the persisted setting.
        if (nativeTestPump.HasValue) s.asioSetting.useNativeTestPump = nativeTestPump.Value;
        if (managedFallback.HasValue) s.asioSetting.allowManagedAudioFallback = managedFallback.Value;
        // --testpump-tick-ms: internal-only TestPump cadence for burst/starvation testing.
        // Never persisted.
        if (testPumpTickMs.HasValue && testPumpTickMs.Value > 0)
        {
            AsioManager.TestPumpTickMsOverride = testPumpTickMs.Value;
        }

        // --crash-test <sec>: deliberately throw an unhandled exception <sec> seconds after
        // launch on a background thread, to exercise the crash-capture pipeline on demand.
        // Never written to settings.
        if (crashTest.HasValue)
        {
            ScheduleCrashTest(crashTest.Value);
        }
    }

    /// <summary>
    /// A negative delay is clamped to 0 so the timer fires immediately, and the infinite period
    /// makes it fire exactly once; the throw happens on a thread-pool thread, where an unhandled
    /// exception ends the process.
    /// </summary>
    private static void ScheduleCrashTest(int delaySec)
    {
        // Captured intentionally (not discarded): the Timer must stay rooted until it
        // fires, i.e. for the remainder of this process's life — which is exactly what
        // reachability from this static field provides.
        crashTestTimer = new Timer(_ =>
        {
            throw new InvalidOperationException(
                $"crash-test: intentional unhandled exception ({delaySec}s after launch)");
        }, null, TimeSpan.FromSeconds(Math.Max(0, delaySec)), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Accepts "true"/"false" in any letter case plus "1"/"0"; anything else, such as "yes",
    /// returns false so the caller leaves both the setting and the argument unconsumed.
    /// </summary>
    private static bool TryParseBool(string s, out bool value)
    {
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            value = true;
            return true;
        }
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0")
        {
            value = false;
            return true;
        }
        value = false;
        return false;
    }
}

/// <summary>
/// Writes happen only when this assembly is the entry assembly; in any other host every call
/// returns on the cached flag.
/// </summary>
internal static class StartupTrace
{
    /// <summary>
    /// Serialises appends from concurrent callers so lines from different threads are not
    /// interleaved within the file.
    /// </summary>
    private static readonly object writeLock = new();

    // Diagnostic startup trace: writes only when running as the app (IsRunningAsApp)
    // and costs ~nothing otherwise.
    private static readonly bool enabled = IsRunningAsApp();

    /// <summary>
    /// True when this assembly is the running entry assembly. Safe to call from ModuleInitializer.
    /// </summary>
    private static bool IsRunningAsApp()
    {
        // Any exception while querying the entry assembly counts as "not the app", which disables
        // tracing instead of failing type initialisation.
        try
        {
            return Assembly.GetEntryAssembly() == typeof(StartupTrace).Assembly;
        }
        catch
        {
            return false;
        }
    }

    private static string? logPath;
    private static string LogPath
    {
        get
        {
            // Resolved once and cached; the directory is created on first use so the following
            // writes need no existence check.
            if (logPath != null) return logPath;
            var dir = ResolveLogDir(Environment.GetCommandLineArgs(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LansaNor"));
            Directory.CreateDirectory(dir);
            return logPath = Path.Combine(dir, "startup.log");
        }
    }

    /// <summary>
    /// How early trace/diag modules locate persistent state: the --config-dir
    /// argument found by ConfigDirArgument.Find, else the LocalAppData default.
    /// </summary>
    internal static string ResolveLogDir(string[]? args, string defaultDir) =>
        ConfigDirArgument.Find(args) ?? defaultDir;

    /// <summary>
    /// Module initializer — runs once when the module is loaded, before Main.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OnModuleInit()
    {
        // Each launch truncates the file with a fresh header (UTF-8 without BOM) before the first
        // stage line, so the log only ever holds the current startup.
        if (!enabled) return;
        try
        {
            File.WriteAllText(LogPath,
                $"=== Startup {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ===\n",
                new System.Text.UTF8Encoding(false));
        }
        catch { }
        Write("ModuleInit");
    }

    internal static void Write(string stage)
    {
        if (!enabled) return;
        try
        {
            // The append runs inside the scope returned by UiNoPumpWait.EnterIfSta and under
            // writeLock; failures are swallowed so tracing can never break startup.
            using (UiNoPumpWait.EnterIfSta())
            {
                lock (writeLock)
                {
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] {stage}\n",
                        new System.Text.UTF8Encoding(false));
                }
            }
        }
        catch { }
    }
}
