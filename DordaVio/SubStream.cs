namespace DordaVio
{
    using System;
    using System.IO;

    /// <summary>
    /// A read-only view of the bytes of another stream from a start position to an end position
    /// (inclusive), so a reader of a part of a stream cannot read past that part. Disposing the
    /// view leaves the other stream open.
    /// </summary>
    public sealed class SubStream : Stream
    {
        private readonly Stream m_stream;
        private readonly long m_start;
        private readonly long m_length;
        private long m_position;

        public SubStream(Stream stream, long start, long end)
        {
            m_stream = stream ?? throw new ArgumentNullException(nameof(stream));
            if (start < 0)
                throw new ArgumentOutOfRangeException(nameof(start));
            if (end < start - 1)
                throw new ArgumentOutOfRangeException(nameof(end));

            m_start = start;
            m_length = end - start + 1;
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override long Length => m_length;

        public override long Position
        {
            get { return m_position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            long remaining = m_length - m_position;
            if (remaining <= 0)
                return 0;

            m_stream.Position = m_start + m_position;
            int read = m_stream.Read(buffer, offset, (int)Math.Min(count, remaining));
            m_position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long position;
            switch (origin)
            {
                case SeekOrigin.Begin: position = offset; break;
                case SeekOrigin.Current: position = m_position + offset; break;
                case SeekOrigin.End: position = m_length + offset; break;
                default: throw new ArgumentOutOfRangeException(nameof(origin));
            }
            if (position < 0)
                throw new IOException("Cannot seek before the start of the stream.");

            m_position = position;
            return position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
