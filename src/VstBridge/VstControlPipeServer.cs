/*
 * Accepts connections on a current-user named pipe and wraps each in a VstBridgeSession. Start
 * launches a background loop that waits for a client, raises SessionAccepted, and runs the session
 * on its own task, which raises SessionEnded and disposes it. The loop and every session share one
 * cancellation token, which StopAsync cancels before awaiting the loop.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace PribeZa.VstBridge;

public sealed class VstControlPipeServer : IAsyncDisposable
{
    private CancellationTokenSource? cts;
    private Task? acceptTask;

    public event Action<VstBridgeSession>? SessionAccepted;
    public event Action<VstBridgeSession>? SessionEnded;

    /// <summary>
    /// A loop that has exited leaves this false, so Start can relaunch it.
    /// </summary>
    public bool IsRunning => acceptTask is not null && !acceptTask.IsCompleted;

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        cts = new CancellationTokenSource();
        acceptTask = Task.Run(() => AcceptLoopAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        try
        {
            cts?.Cancel();
        }
        catch
        {
        }

        if (acceptTask is not null)
        {
            try
            {
                await acceptTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        cts?.Dispose();
        cts = null;
        acceptTask = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? serverStream = null;
            try
            {
                serverStream = new NamedPipeServerStream(
                    "LansaNorVst.Control",
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await serverStream.WaitForConnectionAsync(ct).ConfigureAwait(false);

                var session = new VstBridgeSession(serverStream);
                // Nulling the local hands ownership to the session, so the catch blocks below skip
                // disposing it.
                serverStream = null;
                SessionAccepted?.Invoke(session);

                // Not awaited, so the loop returns to accepting at once; CancellationToken.None
                // keeps the task from being skipped once stopping begins, so SessionEnded still
                // fires.
                Task.Run(() => RunSessionAsync(session, ct), CancellationToken.None).Forget("VstControlPipeServer.RunSession");
            }
            catch (OperationCanceledException)
            {
                serverStream?.Dispose();
                break;
            }
            catch (Exception)
            {
                serverStream?.Dispose();
                // Other failures retry after 500 ms; cancellation during this delay throws out of
                // the loop and ends it.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task RunSessionAsync(VstBridgeSession session, CancellationToken ct)
    {
        try
        {
            await session.RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Fires before disposal, and runs even when RunAsync threw, since those exceptions are
            // swallowed above.
            SessionEnded?.Invoke(session);
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }
    
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
