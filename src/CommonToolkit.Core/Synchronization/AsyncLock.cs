using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonToolkit.Core.Synchronization
{
    /// <summary>
    /// A lock that can be awaited.
    /// </summary>
    public class AsyncLock
    {
        /// <summary>
        /// Initial and maximum count 1 make this a mutex. It is not reentrant: locking again before
        /// disposing the first releaser waits forever.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits for the lock.
        /// </summary>
        /// <returns>An object that releases the lock when disposed.</returns>
        public async Task<IDisposable> LockAsync()
        {
            await this.semaphore.WaitAsync().ConfigureAwait(false);

            return new Releaser(this.semaphore);
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                // The exchange makes a second Dispose a no-op. Without it, a second Release would
                // exceed the maximum count.
                Interlocked.Exchange(ref this.semaphore, null)?.Release();
            }
        }
    }
}
