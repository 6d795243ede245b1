using System;
using Microsoft.UI.Xaml;

namespace PribeZa;

/// <summary>
/// Application.Exit is asynchronous: the actual shutdown is posted onto the DispatcherQueue,
/// so whatever runs after the call still executes. Environment.Exit terminates the process
/// outright and runs nothing after the call, which removes that window.
///
/// A peer on the LAN sees exactly what it sees after a crash or a kill, which is what the
/// unclean-close recovery is for.
/// </summary>
internal static class AppExit
{
    public static void Finish(string via)
    {
        // The trace is written first because nothing after Environment.Exit runs.
        StartupTrace.Write("AppExit: " + via);
        try
        {
            // On success this call never returns.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            AppLog.Warn("App", "Environment.Exit failed; falling back to Application.Exit", ex);
            // This is reached only if Environment.Exit throws. Application.Exit only posts the
            // shutdown, so this method returns and the caller's code keeps running.
            Application.Current.Exit();
        }
    }
}
