namespace PribeZa.VstBridge;

public sealed partial class VstBridgeSession
{
    /// <summary>
    /// The monitor thread's body: runs the loop, then closes the plugin's write event it opened,
    /// so a later session opens its own.
    /// </summary>
    private void MonitorVstToAppRing(CancellationToken ct)
    {
        System.Threading.EventWaitHandle? wroteEvent = null;
        try
        {
            RunMonitorLoop(ct, ref wroteEvent);
        }
        catch (Exception ex)
        {
            AppLog.Warn("VstBridge", $"monitor ended: session={SessionId}", ex);
        }
        finally
        {
            if (wroteEvent is not null)
            {
                // The shared field is cleared first so DisposeAsync never sets a closed handle.
                Interlocked.CompareExchange(ref vstWroteEvent, null, wroteEvent);
                try { wroteEvent.Dispose(); } catch { /* ignore */ }
            }
        }
    }
}
