/*
 * Starts the WinUI application and sets up the process before the main window appears. The
 * constructor wires crash reporting for XAML, AppDomain and unobserved-task exceptions. OnLaunched
 * first handles command-line utility modes that exit at once, then enforces a single instance and
 * forwards any protocol URL to the running one. After that it starts crash recording, telemetry,
 * networking, fonts, diagnostics and background services, builds and activates MainWindow, and
 * only then hands a launch URL to the invite handler. The window and its DispatcherQueue are
 * exposed as static properties once they are created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace PribeZa;

public partial class App : Application
{
    /// <summary>
    /// Holds the guard acquired in OnLaunched in a static field for the rest of the app's life.
    /// </summary>
    private static SingleInstanceGuard? singleInstanceGuard;

    /// <summary>
    /// Set in OnLaunched only after the earlier startup steps complete; before that it is null
    /// despite the non-null annotation.
    /// </summary>
    public static MainWindow MainWindow { get; private set; } = null!;

    public static DispatcherQueue MainDispatcherQueue { get; private set; } = null!;

    public App()
    {
        StartupTrace.Write("App.ctor enter");
        InitializeComponent();
        StartupTrace.Write("App.ctor InitializeComponent done");
        // Every XAML-level exception is written to a crash report, but only unparented-popup
        // errors are marked handled, so any other exception still goes through the framework's
        // unhandled-exception path.
        UnhandledException += (sender, e) =>
        {
            CrashReport.Write("Application.UnhandledException", e.Exception, e.Message);
            if (IsUnparentedPopupError(e.Exception, e.Message))
            {
                e.Handled = true;
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            CrashReport.Write("AppDomain.UnhandledException", e.ExceptionObject as Exception, null);
        };
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            CrashReport.Write("TaskScheduler.UnobservedTaskException", e.Exception, null);
        };
        FirstChanceTrace.Start();
        MenuIcons.BeginLoad();
        StartupTrace.Write("App.ctor exit");
    }

    /// <summary>
    /// Matches the phrase case-insensitively, either in the event's message or in the message of a
    /// COMException; other exception types match only through the event message.
    /// </summary>
    private static bool IsUnparentedPopupError(Exception exception, string? message)
    {
        if (message != null && message.Contains("unparented popup", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return exception is COMException && exception.Message.Contains("unparented popup", StringComparison.OrdinalIgnoreCase);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupTrace.Write("OnLaunched enter");
        StartupOptions.ApplyFromCommandLine();
        StartupTrace.Write("OnLaunched StartupOptions done");
        // Installer and cleanup modes run before the single-instance check and before any window
        // is created, then end the process with their result as the exit code.
        if (StartupOptions.InstallVst3Machine)
        {
            int vstExitCode = Vst3Installer.RunMachineWideInstall();
            StartupTrace.Write($"OnLaunched install-vst3-machine done code={vstExitCode}");
            Environment.Exit(vstExitCode);
            return;
        }
        if (StartupOptions.InstallObsPlugin)
        {
            int obsExitCode = ObsPluginInstaller.RunElevatedInstall();
            StartupTrace.Write($"OnLaunched install-obs-plugin done code={obsExitCode}");
            Environment.Exit(obsExitCode);
            return;
        }
        if (StartupOptions.CleanupXamlFonts)
        {
            // Exits with 0 whatever the count, including -1 for a failed cleanup; the count only
            // reaches the startup trace.
            int removed = CleanupXamlFontCopies();
            StartupTrace.Write($"OnLaunched cleanup-xaml-fonts done removed={removed}");
            Environment.Exit(0);
            return;
        }

        // The URL is read before the single-instance check because a second launch must still hand
        // it to the instance that is already running.
        string? protocolUrl = CloudOAuthBroker.FindProtocolUrlInArgs();
        if (!SingleInstanceGuard.TryAcquireOrActivateExisting(out singleInstanceGuard, out var activation))
        {
            if (protocolUrl != null)
            {
                CloudOAuthBroker.SendUrlToExistingInstance(protocolUrl, out var pipeResult);
                InviteLinkDiagnostics.Record("forward", $"{InviteLinkDiagnostics.DescribeUrl(protocolUrl)} activate({activation}) pipe={pipeResult}");
            }
            StartupTrace.Write("OnLaunched existing instance activated; exit");
            Exit();
            return;
        }

        // A failed version lookup leaves the version empty rather than stopping startup.
        string appVersion = "";
        try
        {
            appVersion = LSSS_Login.GetAppVersion();
        }
        catch
        {
        }
        bool flightRecordExisted = false;
        try
        {
            // Checked before CrashFlightRecorder.Start is called, and then passed together with
            // Start's result to PreviousSessionCrash.
            flightRecordExisted = File.Exists(CrashFlightRecorder.FilePath);
        }
        catch
        {
        }
        PreviousSessionCrash.Start(CrashFlightRecorder.Start(appVersion), flightRecordExisted);
        CrashFlightRecorder.Note($"session start ver={appVersion} pid={Environment.ProcessId}".AsSpan());
        StartupTrace.Write("OnLaunched flight recorder started");
        // Must follow PreviousSessionCrash.Start because it reads that step's Outcome and Details.
        Telemetry.Start(CloudApiClient.GetAppVersionForHeader(), PreviousSessionCrash.Outcome, PreviousSessionCrash.Details);
        // When the update helper is still running, the app ends through AppExit.Finish before
        // networking, the window or any services start.
        if (AppUpdateNotice.CheckHelperStillRunning())
        {
            StartupTrace.Write("OnLaunched update helper still running; exit");
            AppExit.Finish("update_wait");
            return;
        }

        NetworkConnectionMonitor.Start();
        Telemetry.TrackNativeCoreAvailability();
        SongTransferService.CleanStoreAtLaunch();
        if (InviteLinkPolicy.ShouldRegisterUrlScheme(StartupOptions.IsTestInstance))
        {
            CloudOAuthBroker.RegisterUrlScheme();
        }
        else
        {
            InviteLinkDiagnostics.Record("scheme-skipped", "test-instance: syncuesong:// の行き先を書き換えない");
        }
        CloudOAuthBroker.Instance.StartPipeServer();
        StartupTrace.Write("OnLaunched OAuth broker ready");
        // SustainedLowLatency asks the GC to avoid blocking full collections for as long as the
        // app runs.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        StartupTrace.Write("OnLaunched GCLatencyMode set");
        ApplyProcessPriority();
        StartupTrace.Write("OnLaunched ApplyProcessPriority done");
        StartupTrace.Write("OnLaunched BGM DSP: " + NativeBridge.NativeAudioCoreBridge.InstallBgmDsp());
        Trace.Listeners.Add(new Mcp.DebugTraceListener(Mcp.LogRingBuffer.Instance));
        DragDropDiagnostics.Record(
            $"startup elevated={ElevationInfo.IsElevated} "
            + $"integrity={ElevationInfo.IntegrityLevel} "
            + $"blocksExplorer={ElevationInfo.BlocksDragDropFromExplorer}"
            + (ElevationInfo.BlocksDragDropFromExplorer ? " 管理者権限のためエクスプローラーからのドロップはWindowsに遮断されます" : ""));
        DragDropDiagnostics.Record("startup dpiAwareness=" + WindowDpi.ProcessAwareness
            + (WindowDpi.ProcessAwareness == "unaware" ? " DPI非認識のため拡大率100%以外ではドロップが効きません (app.manifest の宣言を確認)" : ""));
        FontLibrary.InitializeAtStartup();
        WorldCloudAssetStore.InitializeAtStartup();
        WorldItemAssets.InitializeAtStartup();
        AppFonts.ApplyAtStartup();
        // A font family counts as allowed if it is usable at weight 400 or if the current catalog,
        // when present, lists it.
        WorldItemRules.ExtraFontAllowed = family =>
            FontLibrary.IsFamilyUsable(family, 400) || FontCatalog.Current?.FindByFamily(family) != null;
        StartupTrace.Write("OnLaunched fonts initialized");
        Mcp.MetricsHistory.Instance.Start();
        StallWatchdog.Instance.Start();
        Mcp.PlcEventBuffer.Instance.Start();
        // The voice changer is bypassed while a mic latency measurement or test signal injection
        // is active.
        MicVoiceChanger.BypassPredicate = () => MicLatencyMeasurement.IsActive || TestSignalInjector.IsActive;
        VstBridge.VstBridgeService.Instance.Start();
        StartupTrace.Write("OnLaunched VstBridgeService.Start done");
        StartupTrace.Write("OnLaunched MainWindow ctor begin");
        MainWindow = new MainWindow();
        StartupTrace.Write("OnLaunched MainWindow ctor done");
        // Depends on MainWindow existing; PerformanceHistory below needs this queue, so the order
        // of these lines matters.
        MainDispatcherQueue = MainWindow.DispatcherQueue;
        PerformanceHistory.Start(MainDispatcherQueue);
        StartupTrace.Write("OnLaunched DispatcherQueue assigned");
        WindowGroup.RegisterMain(MainWindow);
        MainWindowForeground.Register(WindowNative.GetWindowHandle(MainWindow));
        StartupTrace.Write("OnLaunched WindowGroup.RegisterMain done");
        MainWindow.Activate();
        StartupTrace.Write("OnLaunched MainWindow.Activate done");
        Mcp.McpServer.Instance.StartIfEnabled();
        Mcp.RemoteDiagnosticsAgent.Instance.Start();
        StartupTrace.Write("OnLaunched McpServer done");
        // The launch URL is handled last, after the window is activated and the services are
        // running.
        if (protocolUrl != null)
        {
            InviteLinkDiagnostics.Record("launch-url", InviteLinkDiagnostics.DescribeUrl(protocolUrl));
            InviteLinkService.HandleProtocolUrl(protocolUrl);
        }
    }

    /// <summary>
    /// Returns how many files were under Resource/Fonts/Xaml, counted recursively before the folder
    /// is deleted; returns 0 when the folder is absent and -1 if anything throws.
    /// </summary>
    private static int CleanupXamlFontCopies()
    {
        try
        {
            string directory = Path.Combine(AppContext.BaseDirectory, "Resource", "Fonts", "Xaml");
            if (!Directory.Exists(directory))
            {
                return 0;
            }
            int count = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length;
            Directory.Delete(directory, true);
            return count;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Maps the saved priority name to a process priority class. Only exact, case-sensitive names
    /// match, so null, unknown or differently cased values fall back to High. Any exception while
    /// setting it is ignored and the priority stays as it was.
    /// </summary>
    public static void ApplyProcessPriority()
    {
        string priority = AppSetting.Instance.sessionSetting.processPriority ?? "High";
        try
        {
            ProcessPriorityClass priorityClass = priority switch
            {
                "Idle" => ProcessPriorityClass.Idle,
                "BelowNormal" => ProcessPriorityClass.BelowNormal,
                "Normal" => ProcessPriorityClass.Normal,
                "AboveNormal" => ProcessPriorityClass.AboveNormal,
                "High" => ProcessPriorityClass.High,
                "RealTime" => ProcessPriorityClass.RealTime,
                _ => ProcessPriorityClass.High,
            };
            Process.GetCurrentProcess().PriorityClass = priorityClass;
        }
        catch (Exception)
        {
        }
    }
}
