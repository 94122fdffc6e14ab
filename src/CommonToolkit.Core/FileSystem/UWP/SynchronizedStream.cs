/*
 * Wraps a stream so that a lock object stays held for as long as the stream is open. The overrides
 * forward reads, writes, seeks, length and position unchanged to the inner stream. Disposing the
 * wrapper disposes the inner stream and then the lock, so the caller releases both with one using
 * block.
 */
using System;
using System.IO;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// A stream that holds the lock of its file until it is disposed.
    /// </summary>
    public class SynchronizedStream : Stream
    {
        /// <summary>
        /// Both fields are owned by the wrapper, and disposing the wrapper disposes both of them.
        /// </summary>
        private readonly Stream stream;
        private readonly IDisposable accessLocker;

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizedStream"/> class.
        /// </summary>
        public SynchronizedStream(Stream stream, IDisposable accessLocker)
        {
            this.stream = stream;
            this.accessLocker = accessLocker;
        }

        /// <inheritdoc />
        public override bool CanRead => this.stream.CanRead;

        /// <inheritdoc />
        public override bool CanSeek => this.stream.CanSeek;

        /// <inheritdoc />
        public override bool CanWrite => this.stream.CanWrite;

        /// <inheritdoc />
        public override long Length => this.stream.Length;

        /// <inheritdoc />
        public override long Position
        {
            get { return this.stream.Position; }
            set { this.stream.Position = value; }
        }

        /// <inheritdoc />
        public override void Flush()
        {
            this.stream.Flush();
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.stream.Read(buffer, offset, count);
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.stream.Seek(offset, origin);
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            this.stream.SetLength(value);
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.stream.Write(buffer, offset, count);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // On the finalizer path, where disposing is false, the managed stream and the lock are
            // left alone.
            if (disposing)
            {
                // The inner stream closes before the lock is released, so nothing else can take
                // the file while it is still open.
                this.stream.Dispose();
                this.accessLocker.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
