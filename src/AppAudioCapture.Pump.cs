using System.Diagnostics;
using PribeZa.NativeBridge;
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa;

internal static partial class AppAudioCapture
{
    /// <summary>
    /// One pass: picks the processes to capture from the settings (the listed apps, or every
    /// process but this one) and hands them and the mix (volume, destinations) to the core.
    /// Nothing is captured while off, while echo return or a measurement runs, or after a loop stop.
    /// </summary>
    private static void PumpOnce()
    {
        var s = Setting;
        var sources = new List<(int kind, uint processId)>();
        var names = new string[8];
        if (s.enabled && !echoOrMeasuring && !loopStopped)
        {
            if (s.mode == ModeAllExceptSelf)
            {
                names[0] = "";
                sources.Add((AppSourceProcessExclude, (uint)Environment.ProcessId));
            }
            else
            {
                foreach (var app in s.apps.Take(AppAudioSettingsPolicy.MaxApps))
                {
                    var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app)).FirstOrDefault();
                    names[sources.Count] = app;
                    sources.Add((AppSourceProcessInclude, process == null ? 0u : (uint)process.Id));
                }
            }
        }
        lock (gate)
        {
            Array.Copy(names, sourceApps, 8);
            sourceCount = sources.Count;
        }
        NativeAppAudio.SetSources(sources.ToArray());

        bool toPeers = s.toPeers && !(s.mode == ModeAllExceptSelf && !s.allModePeersConfirmed);
        uint dest = (toPeers ? AppToSend : 0u) | (s.toBroadcast ? AppToBroadcast : 0u) | (s.toMonitor ? AppToMonitor : 0u);
        var volume = new float[8];
        var destinations = new uint[8];
        for (int i = 0; i < sources.Count; i++)
        {
            volume[i] = ClampVolume(s.volume);
            destinations[i] = dest;
        }
        NativeAppAudio.SetMix(volume, destinations);
        Changed?.Invoke();
    }
}
