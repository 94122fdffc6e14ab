using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonToolkit.Core
{
    /// <summary>
    /// Runs work on the UI thread's <see cref="SynchronizationContext"/>.
    /// </summary>
    public static class SynchronizationContextProvider
    {
        private static SynchronizationContext uiContext;

        /// <summary>
        /// Keeps the synchronization context of the calling thread. The application calls it once from its UI thread.
        /// </summary>
        public static void Initialize()
        {
            // Off the UI thread Current may be null, and then PostAsync runs work inline.
            uiContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Runs the action on the UI thread, or on the calling thread when no UI context is set.
        /// </summary>
        /// <returns>A task that completes when the action has.</returns>
        public static Task PostAsync(Action action)
        {
            return PostAsync(() =>
            {
                action();
                return Task.FromResult(0);
            });
        }

        /// <summary>
        /// Runs the function on the UI thread, or on the calling thread when no UI context is set.
        /// </summary>
        /// <returns>A task that completes when the function's task has.</returns>
        public static Task PostAsync(Func<Task> function)
        {
            // Read once, so a concurrent Initialize cannot change the context between the null
            // check and the Post.
            var context = uiContext;
            if (context == null)
            {
                // With no context, a synchronous throw from the function escapes PostAsync itself
                // instead of faulting the returned task.
                return function();
            }

            var completion = new TaskCompletionSource<bool>();
            context.Post(
                async state =>
                {
                    try
                    {
                        // The catch moves any failure into the task, because this async lambda is
                        // void and its exceptions would otherwise go to the context.
                        await function();
                        completion.SetResult(true);
                    }
                    catch (Exception exception)
                    {
                        completion.SetException(exception);
                    }
                },
                null);
            // Blocking the UI thread on this task deadlocks, because the posted work needs that
            // thread to run.
            return completion.Task;
        }
    }
}
