/*
 * Wraps another synchronization context so that posts, sends and operation counts go to it, while
 * blocking waits are served by a plain Win32 wait that does not pump messages. The elapsed time of
 * each wait is passed to UiNoPumpWait.RecordWait.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

internal sealed class NoPumpSynchronizationContext : SynchronizationContext
{
    public SynchronizationContext? Inner { get; }

    public NoPumpSynchronizationContext(SynchronizationContext? inner)
    {
        Inner = inner;
        // Without this call the runtime would not route blocking waits through the Wait override
        // below.
        SetWaitNotificationRequired();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        if (Inner != null) Inner.Post(d, state);
        else base.Post(d, state);
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Inner != null) Inner.Send(d, state);
        else base.Send(d, state);
    }

    public override void OperationStarted() => Inner?.OperationStarted();
    public override void OperationCompleted() => Inner?.OperationCompleted();
    /// <summary>
    /// With no inner context the copy is a plain SynchronizationContext, not another wrapper.
    /// </summary>
    public override SynchronizationContext CreateCopy() => Inner?.CreateCopy() ?? new SynchronizationContext();

    public override int Wait(nint[] waitHandles, bool waitAll, int millisecondsTimeout)
    {
        ArgumentNullException.ThrowIfNull(waitHandles);
        var started = Stopwatch.GetTimestamp();
        // A timeout of -1 becomes 0xFFFFFFFF, the Win32 INFINITE value, and the last argument 0
        // makes the wait non-alertable; the raw Win32 result code is returned unchanged.
        var result = WaitForMultipleObjectsEx((uint)waitHandles.Length, waitHandles, waitAll ? 1 : 0, (uint)millisecondsTimeout, 0);
        UiNoPumpWait.RecordWait(Stopwatch.GetTimestamp() - started);
        return (int)result;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint WaitForMultipleObjectsEx(uint nCount, nint[] lpHandles, int bWaitAll, uint dwMilliseconds, int bAlertable);
}
