/*
 * Opens toast windows on the UI thread and returns handles for updating or closing them later.
 * Window creation may be queued, so a handle can receive Update or Dismiss before its window
 * exists. The handle therefore records the latest message and a dismissed flag, and Attach applies
 * both once the window arrives. Handle state is changed only inside OnUiThread callbacks.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace PribeZa;

/// <summary>
/// 表示した通知を後から書き換えたり閉じたりするための持ち手。
/// </summary>
internal sealed class ToastHandle : IDisposable
{
    private ToastWindow? window;
    private string? pendingMessage;
    private bool dismissed;

    /// <summary>
    /// A toast dismissed before its window was attached is closed right away. Otherwise the window
    /// takes the latest pending message.
    /// </summary>
    internal void Attach(ToastWindow created)
    {
        if (dismissed)
        {
            created.CloseToast();
            return;
        }
        window = created;
        if (pendingMessage != null)
        {
            created.SetMessage(pendingMessage);
        }
    }

    /// <summary>通知の文言を書き換えます。</summary>
    public void Update(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        Toast.OnUiThread(() =>
        {
            if (dismissed) return;
            // The text is kept even when no window exists yet, so Attach can show the newest
            // message.
            pendingMessage = message;
            window?.SetMessage(message);
        });
    }

    /// <summary>通知を閉じます。</summary>
    public void Dismiss()
    {
        Toast.OnUiThread(() =>
        {
            if (dismissed) return;
            dismissed = true;
            window?.CloseToast();
            window = null;
        });
    }

    /// <summary>
    /// Disposing dismisses the toast, so a using block closes a progress toast on exit.
    /// </summary>
    public void Dispose() => Dismiss();
}

/// <summary>
/// 通知の小窓を UI スレッドで開くための入口。
/// </summary>
internal static class Toast
{
    public const int DefaultDurationMs = 4200;

    /// <summary>自動では消えない進行中の通知を開きます。</summary>
    public static ToastHandle ShowProgress(string message, Window? owner = null)
    {
        var handle = new ToastHandle();
        OnUiThread(() =>
        {
            // Create may return null. The handle is then never attached, and its Update and
            // Dismiss calls change only its own fields.
            ToastWindow? window = ToastWindow.Create(message, ToastLevel.Info, owner, 0, true, null, null, false);
            if (window != null)
            {
                handle.Attach(window);
            }
        });
        return handle;
    }

    /// <summary>自動では消えない常駐の通知を開きます。</summary>
    public static ToastHandle ShowPersistent(string message, ToastLevel level, Window? owner = null,
        string? actionLabel = null, Action? action = null)
    {
        var handle = new ToastHandle();
        // A blank message returns a handle that never gets a window.
        if (string.IsNullOrWhiteSpace(message)) return handle;
        OnUiThread(() =>
        {
            ToastWindow? window = ToastWindow.Create(message, level, owner, 0, false, actionLabel, action, true);
            if (window != null)
            {
                handle.Attach(window);
            }
        });
        return handle;
    }

    internal static void OnUiThread(Action action)
    {
        // The current thread's dispatcher is preferred, with the app's main queue as the fallback.
        // When neither exists, the action is silently dropped.
        DispatcherQueue? queue = DispatcherQueue.GetForCurrentThread() ?? App.MainDispatcherQueue;
        if (queue == null) return;
        // On the dispatcher's own thread the action runs synchronously. Otherwise it is enqueued,
        // and a failed TryEnqueue is ignored.
        if (queue.HasThreadAccess)
        {
            action();
            return;
        }
        queue.TryEnqueue(() => action());
    }

    /// <summary>自動で消える通知を開きます。</summary>
    public static void Show(string message, ToastLevel level = ToastLevel.Info, Window? owner = null,
        int durationMs = DefaultDurationMs)
    {
        // Blank or whitespace-only messages open nothing.
        if (string.IsNullOrWhiteSpace(message)) return;
        OnUiThread(() =>
        {
            ToastWindow.Create(message, level, owner, durationMs, false, null, null, false);
        });
    }

    /// <summary>操作の飛び先つきで、自動で消える通知を開きます。</summary>
    public static void ShowWithAction(string message, string actionLabel, Action action,
        ToastLevel level = ToastLevel.Info, Window? owner = null, int durationMs = 8000)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        OnUiThread(() =>
        {
            ToastWindow.Create(message, level, owner, durationMs, false, actionLabel, action, false);
        });
    }
}
