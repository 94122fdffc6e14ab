using System;

namespace CommonToolkit.Core.Extensions
{
    /// <summary>
    /// Raises events that may have no subscribers.
    /// </summary>
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event when it has subscribers.
        /// </summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args)
        {
            // The handler arrives as a copy, so it cannot turn null between the test and the call;
            // no subscribers means nothing runs.
            handler?.Invoke(sender, args);
        }

        /// <summary>
        /// Raises the event with empty arguments when it has subscribers.
        /// </summary>
        public static void SafeInvoke(this EventHandler handler, object sender)
        {
            // Subscribers get EventArgs.Empty, never null.
            handler?.Invoke(sender, EventArgs.Empty);
        }
    }
}
