using System.Diagnostics;

namespace PribeZa;

// Starts extra copies of the program on this machine as test members of the room (dev tools):
// each gets its own settings folder, joins through an invite code and uses the chosen audio
// backend. Only the processes started here are counted and stopped.
internal static class TestInstanceLauncher
{
    private const int MaxInstances = 4;
    private static readonly List<Process> running = new();
    private static int launched;

    /// <summary>"TestPump" (no audio device) or "WASAPI" (default device).</summary>
    public static string Backend { get; set; } = "TestPump";

    public static int RunningCount
    {
        get
        {
            lock (running)
            {
                running.RemoveAll(p => { try { return p.HasExited; } catch (Exception) { return true; } });
                return running.Count;
            }
        }
    }

    public static bool CanLaunch => RunningCount < MaxInstances;

    public static void Launch(string inviteCode)
    {
        string? exe = Environment.ProcessPath;
        if (exe == null || !CanLaunch) return;
        int n = Interlocked.Increment(ref launched);
        string configDir = Path.Combine(Path.GetTempPath(), "PribeZa-test-instances", n.ToString());
        Directory.CreateDirectory(configDir);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (string arg in new[] { "--test-instance", "--config-dir", configDir, "--join-invite", inviteCode, "--display-name", "Test" + n })
            info.ArgumentList.Add(arg);
        info.ArgumentList.Add("--native-testpump");
        info.ArgumentList.Add(Backend == "TestPump" ? "true" : "false");
        var process = Process.Start(info);
        if (process == null) return;
        lock (running) running.Add(process);
    }

    public static void StopAll()
    {
        Process[] all;
        lock (running) { all = running.ToArray(); running.Clear(); }
        foreach (var p in all)
        {
            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
            p.Dispose();
        }
    }

    public static Task StopAllAsync() => Task.Run(StopAll);
}
