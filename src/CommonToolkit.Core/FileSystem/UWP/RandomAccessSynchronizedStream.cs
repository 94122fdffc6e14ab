using System;
using Windows.Storage.Streams;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// A random access stream that holds the lock of its file until it is disposed.
    /// </summary>
    public class RandomAccessSynchronizedStream : IRandomAccessStream
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RandomAccessSynchronizedStream"/> class.
        /// </summary>
        public RandomAccessSynchronizedStream(IRandomAccessStream internalStream, IDisposable accessLocker)
        {
            // Takes ownership of both arguments; Dispose disposes the stream and then the lock.
            this.InternalStream = internalStream;
            this.AccessLocker = accessLocker;
        }

        /// <summary>
        /// Gets the wrapped stream.
        /// </summary>
        public IRandomAccessStream InternalStream { get; }

        /// <summary>
        /// Gets the held lock of the file.
        /// </summary>
        public IDisposable AccessLocker { get; }

        /// <inheritdoc />
        public ulong Size
        {
            get { return this.InternalStream.Size; }
            set { this.InternalStream.Size = value; }
        }

        /// <inheritdoc />
        public void Seek(ulong position)
        {
            this.InternalStream.Seek(position);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The stream is closed before the lock is released, so no other holder of the lock can
            // open the file while this stream still has it open.
            this.InternalStream.Dispose();
            this.AccessLocker.Dispose();
        }
    }
}
