/*
 * Adds Forget, which logs faults from tasks that are not awaited: a task that is already complete
 * is checked at once, and a running one gets a continuation that fires only when the task is
 * faulted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    /// <summary>
    /// fire-and-forget で投げた Task の例外を AppLog へ記録するための拡張。
    /// キャンセルは記録しない。AppLog 自体が失敗したときは諦める。
    /// </summary>
    internal static class TaskExtensions
    {
        /// <summary>
        /// The context is passed as the continuation state, so the static lambda does not capture
        /// it.
        /// </summary>
        public static void Forget(this Task task, string context)
        {
            if (task == null) return;

            // A finished task is observed at once; no continuation is attached.
            if (task.IsCompleted)
            {
                // すでに終わっているならその場で記録する
                Observe(task, context);
                return;
            }

            // 失敗したときだけ、Default のスケジューラーで記録する
            task.ContinueWith(
                static (t, state) => Observe(t, (string)state!),
                context,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private static void Observe(Task t, string context)
        {
            if (!t.IsFaulted) return;
            // Flatten merges nested aggregates, so a single inner fault is logged on its own.
            var agg = t.Exception?.Flatten();
            if (agg == null) return;
            // 中身が一つならそれを、複数なら AggregateException のまま記録する
            Exception ex = agg.InnerExceptions.Count == 1 ? agg.InnerExceptions[0] : agg;

            // A cancellation that ended up inside a fault is not logged either.
            if (ex is OperationCanceledException) return; // キャンセルは記録しない

            try { AppLog.Error("Task", context, ex); }
            catch
            {
                // AppLog 自体が失敗したときは諦める
            }
        }
    }
}
