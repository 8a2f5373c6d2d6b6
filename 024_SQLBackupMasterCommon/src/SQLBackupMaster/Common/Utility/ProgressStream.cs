/*
 * Wraps a readable stream so that reading it also reports progress. Read hands each call to the
 * inner stream, then checks the inner Position and Length to decide whether to raise
 * ProgressChanged, so the inner stream must expose both. Writing is refused, and disposing the
 * wrapper disposes the inner stream.
 */
using System;
using System.IO;

namespace SQLBackupMaster.Common.Utility
{
    public class ProgressStreamEventArgs : EventArgs
    {
        public ProgressStreamEventArgs(long bytesRead, long totalLength)
        {
            BytesRead = bytesRead;
            TotalLength = totalLength;
        }

        public long BytesRead { get; }
        public long TotalLength { get; }
    }

    /// <summary>
    /// Reads through the inner stream and raises ProgressChanged each time another reportInterval
    /// bytes have been read, and at the end of the stream. A handler that throws aborts the read.
    /// </summary>
    public class ProgressStream : Stream
    {
        private readonly Stream inner;
        private readonly long reportInterval;
        /// <summary>
        /// Inner position at the last event, starting at 0, so the first event comes after
        /// reportInterval bytes or at the end.
        /// </summary>
        private long lastReported;

        public ProgressStream(Stream inner, long reportInterval)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // Zero or a negative interval becomes 1, so every read that moves the position raises
            // an event.
            this.reportInterval = Math.Max(1, reportInterval);
        }

        public event EventHandler<ProgressStreamEventArgs> ProgressChanged;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = inner.Read(buffer, offset, count);
            long position = inner.Position;
            // With interval 1000 and 400-byte reads on a 2500-byte stream, 400 and 800 pass, 1200
            // and 2400 report, 2500 reports as the end, and a later 0-byte read leaves position
            // equal to lastReported, so no second end event.
            if (position != lastReported && (position - lastReported >= reportInterval || position == inner.Length))
            {
                lastReported = position;
                ProgressChanged?.Invoke(this, new ProgressStreamEventArgs(position, inner.Length));
            }

            return read;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
