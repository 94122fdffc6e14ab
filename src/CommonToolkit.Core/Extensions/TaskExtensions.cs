using System;
using System.Threading.Tasks;

namespace CommonToolkit.Core.Extensions
{
    /// <summary>
    /// Extensions for <see cref="Task"/>.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run without waiting for it; its exception is observed and dropped.
        /// </summary>
        public static async void FireAndForget(this Task task)
        {
            // Callers do not await this; any exception, including cancellation or a null task, is
            // caught and dropped.
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }
}
