using System;
using System.IO;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// The channel bytes of a table's packets joined end to end, so a sample split across two
    /// packets is read whole. Bytes already read are dropped when more are added.
    /// </summary>
    internal sealed class ChannelStream : Stream
    {
        private byte[] m_buffer = new byte[1024];
        private int m_length;
        private int m_position;

        /// <summary>
        /// Appends the bytes of a packet from an offset.
        /// </summary>
        public void AddBuffer(byte[] packet, int offset)
        {
            if (packet == null)
                throw new ArgumentNullException(nameof(packet));

            int count = Math.Max(0, packet.Length - offset);
            int unread = m_length - m_position;

            if (unread + count > m_buffer.Length)
            {
                byte[] buffer = new byte[Math.Max(m_buffer.Length * 2, unread + count)];
                Buffer.BlockCopy(m_buffer, m_position, buffer, 0, unread);
                m_buffer = buffer;
            }
            else
            {
                Buffer.BlockCopy(m_buffer, m_position, m_buffer, 0, unread);
            }

            Buffer.BlockCopy(packet, offset, m_buffer, unread, count);
            m_position = 0;
            m_length = unread + count;
        }

        /// <summary>
        /// Drops all bytes.
        /// </summary>
        public void Reset()
        {
            m_position = 0;
            m_length = 0;
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override long Length => m_length;

        public override long Position
        {
            get { return m_position; }
            set
            {
                if (value < 0 || value > m_length)
                    throw new ArgumentOutOfRangeException(nameof(value));

                m_position = (int)value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = Math.Min(count, m_length - m_position);
            Buffer.BlockCopy(m_buffer, m_position, buffer, offset, read);
            m_position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: Position = offset; break;
                case SeekOrigin.Current: Position = m_position + offset; break;
                default: Position = m_length + offset; break;
            }

            return m_position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
