using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// Shows ContentDialogs one at a time: WinUI allows only one open ContentDialog per window, so a
/// dialog asked for while another is open waits its turn instead of throwing. The caller sets the
/// dialog's XamlRoot; a dialog without one is skipped.
/// </summary>
public static class DialogHost
{
    public enum ShowOutcome
    {
        /// <summary>Still waiting for its turn.</summary>
        Pending,
        Shown,
        /// <summary>No XamlRoot to show it on.</summary>
        SkippedNoRoot,
        /// <summary>Closed before its turn came.</summary>
        CancelledBeforeShow,
        Failed,
    }

    /// <summary>One dialog asked for: its outcome, how long it was open, and its result.</summary>
    public sealed class PendingDialog
    {
        internal readonly ContentDialog Dialog;
        internal readonly TaskCompletionSource<ContentDialogResult> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal bool CloseRequested;
        internal bool Open;

        internal PendingDialog(ContentDialog dialog) => Dialog = dialog;

        public ShowOutcome Outcome { get; internal set; } = ShowOutcome.Pending;
        public TimeSpan ShownFor { get; internal set; }
        public string? Failure { get; internal set; }

        /// <summary>The button pressed (None when it was not shown or was closed by code).</summary>
        public Task<ContentDialogResult> Result => Done.Task;

        /// <summary>Closes the dialog if it is open, or withdraws it if it is still waiting.</summary>
        public void Close()
        {
            CloseRequested = true;
            if (Open) Dialog.Hide();
        }
    }

    /// <summary>Raised on the UI thread right before a dialog opens.</summary>
    public static event Action<ContentDialog>? Showing;

    /// <summary>(telemetry id, caller file, caller member) when a dialog opens.</summary>
    public static Action<string?, string, string>? Opened;

    /// <summary>(telemetry id, caller file, caller member, result, time open) when it closes.</summary>
    public static Action<string?, string, string, ContentDialogResult, TimeSpan>? Closed;

    private static Task queueTail = Task.CompletedTask;

    public static Task<ContentDialogResult> ShowAsync(ContentDialog dialog, string? telemetryId = null,
        [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
        => Show(dialog, telemetryId, callerFile, callerMember).Result;

    /// <summary>Queues the dialog behind any open one (call on the UI thread).</summary>
    public static PendingDialog Show(ContentDialog dialog, string? telemetryId = null,
        [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
    {
        var pending = new PendingDialog(dialog);
        var previous = queueTail;
        queueTail = RunAsync(previous, pending, telemetryId, callerFile, callerMember);
        return pending;
    }

    private static async Task RunAsync(Task previous, PendingDialog pending, string? telemetryId,
        string callerFile, string callerMember)
    {
        // The turn of the previous dialog ends when it closes, however it ended.
        try { await previous; } catch { }
        if (pending.CloseRequested)
        {
            Finish(pending, ShowOutcome.CancelledBeforeShow, ContentDialogResult.None);
            return;
        }
        if (pending.Dialog.XamlRoot is null)
        {
            Finish(pending, ShowOutcome.SkippedNoRoot, ContentDialogResult.None);
            return;
        }
        var opened = DateTime.UtcNow;
        ContentDialogResult result;
        try
        {
            Showing?.Invoke(pending.Dialog);
            Opened?.Invoke(telemetryId, callerFile, callerMember);
            pending.Open = true;
            result = await pending.Dialog.ShowAsync();
        }
        catch (Exception e)
        {
            pending.Open = false;
            pending.Failure = e.GetType().Name + ": " + e.Message;
            Finish(pending, ShowOutcome.Failed, ContentDialogResult.None);
            return;
        }
        pending.Open = false;
        pending.ShownFor = DateTime.UtcNow - opened;
        Closed?.Invoke(telemetryId, callerFile, callerMember, result, pending.ShownFor);
        Finish(pending, ShowOutcome.Shown, result);
    }

    private static void Finish(PendingDialog pending, ShowOutcome outcome, ContentDialogResult result)
    {
        pending.Outcome = outcome;
        pending.Done.TrySetResult(result);
    }
}
