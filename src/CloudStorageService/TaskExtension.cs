using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Builds tasks on completion sources. The actions run at once on the thread that starts or
    /// completes them; a throw inside an action faults the completion source, a fault hands its
    /// inner exceptions on, and a cancel cancels.
    /// </summary>
    public static class TaskExtension
    {
        /// <summary>
        /// VoidTaskResult fills the type parameter for tasks with no value.
        /// </summary>
        public static Task StartNewTCS(this TaskFactory factory, Action<TaskCompletionSource<VoidTaskResult>> action)
        {
            return factory.StartNewTCS<VoidTaskResult>(action);
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory factory, Action<TaskCompletionSource<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            // The action runs before this returns. A throw from it faults the task instead of
            // reaching the caller.
            Run(tcs, () => action(tcs));
            return tcs.Task;
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory<T> factory, Action<TaskCompletionSource<T>> action)
        {
            // Lets Task<T>.Factory take the same call.
            return Task.Factory.StartNewTCS(action);
        }

        public static Task CompletedTask(this TaskFactory factory)
        {
            return Task.FromResult(new VoidTaskResult());
        }

        public static Task<T> CompletedTask<T>(this TaskFactory<T> factory, T result)
        {
            return Task.FromResult(result);
        }

        public static Task FaultedTask(this TaskFactory factory, Exception exception)
        {
            return Task<VoidTaskResult>.Factory.FaultedTask(exception);
        }

        public static Task<T> FaultedTask<T>(this TaskFactory<T> factory, Exception exception)
        {
            var tcs = new TaskCompletionSource<T>();
            tcs.SetException(exception);
            return tcs.Task;
        }

        public static bool TrySetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            return tcs.TrySetResult(new VoidTaskResult());
        }

        public static void ContinueWithTCS<T>(this Task task, TaskCompletionSource<T> tcs, Action action)
        {
            // Passes the inner exceptions on, so callers see the original error rather than an
            // AggregateException nested in another.
            OnComplete(task, tcs, action, exception => tcs.TrySetException(exception.InnerExceptions));
        }

        public static void ContinueWithTCS<T, TResult>(this Task<TResult> task, TaskCompletionSource<T> tcs, Action<TResult> action)
        {
            // task.Result is read only on success, so it never throws here.
            OnComplete(task, tcs, () => action(task.Result), exception => tcs.TrySetException(exception.InnerExceptions));
        }

        /// <summary>
        /// The action gets the finished task whatever its status.
        /// </summary>
        public static void ContinueWithTCSTask<T, TResult>(this Task<TResult> task, TaskCompletionSource<T> tcs, Action<Task<TResult>> action)
        {
            // There is no status check, so the action must handle fault and cancel itself.
            task.ContinueWith(t => Run(tcs, () => action(t)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static void ContinueWithExceptionHandlerTCS<T>(this Task task, TaskCompletionSource<T> tcs, Action action,
            Action<TaskCompletionSource<T>, AggregateException> exceptionHandler)
        {
            OnComplete(task, tcs, action, exception => exceptionHandler(tcs, exception));
        }

        public static void ContinueWithExceptionHandlerTCS<T, TResult>(this Task<TResult> task, TaskCompletionSource<T> tcs, Action<TResult> action,
            Action<TaskCompletionSource<T>, AggregateException> exceptionHandler)
        {
            OnComplete(task, tcs, () => action(task.Result), exception => exceptionHandler(tcs, exception));
        }

        public static void ContinueWithExceptionHandlerTCS<T, TResult>(this Task<TResult> task, TaskCompletionSource<T> tcs, Action<TResult> action,
            Action<TaskCompletionSource<T>, AggregateException, object> exceptionHandler, object extraExceptionParam)
        {
            OnComplete(task, tcs, () => action(task.Result), exception => exceptionHandler(tcs, exception, extraExceptionParam));
        }

        public static void CompleteWithTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            task.ContinueWithTCS(tcs, () => tcs.TrySetResult());
        }

        public static void CompleteWithExceptionHandlerTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs,
            Action<TaskCompletionSource<VoidTaskResult>, AggregateException> exceptionHandler)
        {
            task.ContinueWithExceptionHandlerTCS(tcs, () => tcs.TrySetResult(), exceptionHandler);
        }

        public static void CompleteWithExceptionHandlerTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs,
            Action<TaskCompletionSource<T>, AggregateException> exceptionHandler)
        {
            task.ContinueWithExceptionHandlerTCS(tcs, result => tcs.TrySetResult(result), exceptionHandler);
        }

        public static void CompleteWithExceptionHandlerTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs, object extraExceptionParam,
            Action<TaskCompletionSource<VoidTaskResult>, AggregateException, object> exceptionHandler)
        {
            OnComplete(task, tcs, () => tcs.TrySetResult(), exception => exceptionHandler(tcs, exception, extraExceptionParam));
        }

        /// <summary>
        /// Observes the task's exception, so that a fault nobody reads is not reported as
        /// unobserved.
        /// </summary>
        public static Task<T> IgnoreExceptions<T>(this Task<T> task)
        {
            // Reading Exception marks the fault observed; the same task is returned for chaining.
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        static void OnComplete<T>(Task task, TaskCompletionSource<T> tcs, Action action, Action<AggregateException> exceptionHandler)
        {
            // ExecuteSynchronously runs this on the completing thread. TaskScheduler.Default keeps
            // it off a UI scheduler that TaskScheduler.Current might be, and
            // CancellationToken.None means it always runs.
            task.ContinueWith(t =>
            {
                // A fault is checked before a cancel; only success runs the action.
                if (t.IsFaulted)
                    Run(tcs, () => exceptionHandler(t.Exception));
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    Run(tcs, action);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        static void Run<T>(TaskCompletionSource<T> tcs, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // TrySetException keeps a source that is already complete as it was, so a throw
                // after the result was set is dropped.
                tcs.TrySetException(exception);
            }
        }
    }
}
