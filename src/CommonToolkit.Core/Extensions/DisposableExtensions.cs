using System;

namespace CommonToolkit.Core.Extensions
{
    /// <summary>
    /// Extensions for <see cref="IDisposable"/>.
    /// </summary>
    public static class DisposableExtensions
    {
        /// <summary>
        /// Disposes the object when there is one.
        /// </summary>
        public static void DisposeSafe(this IDisposable disposable)
        {
            // Null is accepted and ignored, so an unset field can be passed.
            disposable?.Dispose();
        }
    }
}
