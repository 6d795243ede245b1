using System;
using System.Runtime.ExceptionServices;
using System.Threading;

/*
 * MCP UI 요청 동기 대기 [역할: UI/MCP 브리지]
 * [입력] tryEnqueue fn timeout isOnUiThread
 * [출력] 함수 결과 또는 TimeoutException
 * [사용] DispatcherQueue.TryEnqueue
 * [부작용] 스레드 대기 원자적 상태 전이
 */
namespace PribeZa.Mcp;

/// <summary>
/// Blocking UI-thread request/response bridge. MCP tool handlers run in the
/// HTTP host's thread pool; UI-thread state must be read on the UI thread and
/// waited for synchronously.
/// A request that times out before the UI thread picks it up is cancelled and never runs.
/// </summary>
public static class UiInvoke
{
    const int Pending = 0;
    const int Running = 1;
    const int Cancelled = 2;

    public static T Run<T>(Func<Action, bool> tryEnqueue, bool isOnUiThread, Func<T> fn, int timeoutMs)
    {
        ArgumentNullException.ThrowIfNull(tryEnqueue);
        ArgumentNullException.ThrowIfNull(fn);

        // Already on the UI thread: run inline, because enqueuing and waiting would deadlock.
        if (isOnUiThread)
            return fn();

        var box = new Box<T>();
        bool enqueued = tryEnqueue(() =>
        {
            // The waiter may already have cancelled the request after a timeout.
            if (Interlocked.CompareExchange(ref box.State, Running, Pending) != Pending)
                return;
            try
            {
                box.Result = fn();
            }
            catch (Exception ex)
            {
                box.Error = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // Set in finally so the waiter wakes even when fn throws.
                box.Done.Set();
            }
        });
        if (!enqueued)
        {
            // The callback will never run, so the event can be disposed here.
            box.Done.Dispose();
            throw new InvalidOperationException("UI dispatcher rejected the request (shutting down?).");
        }

        if (!box.Done.Wait(timeoutMs))
        {
            // Losing this exchange means the UI thread has already started fn, so the event is
            // left undisposed because the callback will still set it.
            if (Interlocked.CompareExchange(ref box.State, Cancelled, Pending) == Pending)
            {
                box.Done.Dispose();
                throw new TimeoutException($"UI thread did not respond within {timeoutMs}ms (request cancelled, not executed).");
            }
            throw new TimeoutException($"UI thread did not finish within {timeoutMs}ms (request is still running on the UI thread).");
        }

        box.Done.Dispose();
        // Rethrows the UI-thread exception with its original stack trace.
        box.Error?.Throw();
        return box.Result;
    }

    private sealed class Box<T>
    {
        public int State;
        public T Result = default!;
        public ExceptionDispatchInfo? Error;
        public readonly ManualResetEventSlim Done = new(false);
    }
}
