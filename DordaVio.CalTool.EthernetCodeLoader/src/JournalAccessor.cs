/*
 * Forwards every entry added to the shared Log over an outbound named pipe to the ECU journal, one
 * binary record per entry. The single instance is created lazily on first use of Instance, and its
 * constructor subscribes to Log.Added. From then on each log entry reaches WriteJournalEntry, so
 * Initialise must have connected the pipe first, or the write throws. Dispose unsubscribes before
 * closing the pipe.
 */
using System;
using System.IO.Pipes;
using System.Text;
using DordaVio.Diagnostics;

namespace DordaVio.CalTool.EthernetCodeLoader
{
    internal sealed class JournalAccessor : IDisposable
    {
        private NamedPipeClientStream m_pipe;
        /// <summary>
        /// Reused across writes and only ever grown, so it can be longer than the current record;
        /// only msgSize bytes are sent.
        /// </summary>
        private byte[] messageBuffer;
        private static readonly Lazy<JournalAccessor> s_instance = new Lazy<JournalAccessor>(() => new JournalAccessor());
        private enum LogSeverity : int
        {
            Immediate = 0, // should not be used here as never propagates to CalEng
            Error = 1,
            Warning = 2,
            Informational = 3,
            NormalActivity = 4
        };

        private const int s_protocolVersion = 1;
        /// <summary>
        /// Five 4-byte integers: total size, protocol version, severity, caption length and
        /// description length.
        /// </summary>
        private const int s_combinedIntegerLength = 20;    //Bytes
        private const int s_protocolVersionOffset = 4;
        private const int s_severityOffset = 8;
        private const int s_captionLengthOffset = 12;
        /// <summary>
        /// Caption bytes start right after the four leading integers. The description length and
        /// the description follow the caption, so their offsets depend on its length.
        /// </summary>
        private const int s_captionOffset = 16;

        private JournalAccessor() // Private constructor
        {
            Log.Added += this.Log_Added;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Log.Added -= this.Log_Added;

                if (m_pipe != null)
                {
                    m_pipe.Close();
                    m_pipe.Dispose();
                    m_pipe = null;
                }
            }
        }

        public static JournalAccessor Instance => s_instance.Value;

        public void Initialise(string pipeName)
        {
            if (pipeName == null)
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            // Set up pipe to ECU Journal
            m_pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            if (m_pipe == null)
            {
                throw new InvalidOperationException("Journal Accessor not initialized.");
            }

            // Connect without a timeout blocks until the journal's server end of the pipe is
            // available.
            m_pipe.Connect();
        }

        private void Log_Added(object sender, LogEventArgs e)
        {
            this.WriteJournalEntry(GetCalToolLogSeverity(e.Severity), e.Description, e.Source);
        }

        private void WriteJournalEntry(LogSeverity severity, string caption, string description)
        {
            if (m_pipe == null)
            {
                throw new InvalidOperationException("Journal Accessor not initialized.");
            }

            // Construct the Log message to fit the communications API to CalEng
            byte[] captionBytes = Encoding.Unicode.GetBytes(caption);
            // Encoding.Unicode gives UTF-16 little-endian, so each length here is a byte count,
            // not a character count.
            int captionBytesCount = captionBytes.Length;
            byte[] descriptionBytes = Encoding.Unicode.GetBytes(description);
            int descriptionBytesCount = descriptionBytes.Length;
            // Example: a caption "Ab" (4 bytes) and a description "xyz" (6 bytes) give msgSize 20
            // + 4 + 6 = 30. The caption sits at 16–19, the description length at 20–23 and the
            // description at 24–29.
            int msgSize = s_combinedIntegerLength + captionBytesCount + descriptionBytesCount;

            // Create the single message buffer if not yet created
            // or re-create if smaller than needs to be
            if (messageBuffer == null || messageBuffer.Length < msgSize)
            {
                messageBuffer = new byte[msgSize];
            }

            // BitConverter writes each integer in the machine's byte order. The leading size
            // counts the whole record, header included.
            BitConverter.GetBytes(msgSize).CopyTo(messageBuffer, 0);
            BitConverter.GetBytes(s_protocolVersion).CopyTo(messageBuffer, s_protocolVersionOffset);
            BitConverter.GetBytes((int)severity).CopyTo(messageBuffer, s_severityOffset);
            BitConverter.GetBytes(captionBytesCount).CopyTo(messageBuffer, s_captionLengthOffset);
            captionBytes.CopyTo(messageBuffer, s_captionOffset);

            // Size of array containing desc
            BitConverter.GetBytes(descriptionBytesCount).CopyTo(messageBuffer, s_captionOffset + captionBytesCount);

            // Copy desc
            descriptionBytes.CopyTo(messageBuffer, s_captionOffset + captionBytesCount + 4);

            // If the ECU Journal is not there, then this will throw an InvalidOperationException "Pipe is broken"
            m_pipe.Write(messageBuffer, 0, msgSize);
        }

        private LogSeverity GetCalToolLogSeverity(Severity severity)
        {
            // Values not listed below stay NormalActivity, and Immediate is folded into Error.
            LogSeverity journalLogSeverity = LogSeverity.NormalActivity;

            switch (severity)
            {
                case Severity.Immediate:
                case Severity.Error:
                    {
                        journalLogSeverity = LogSeverity.Error;
                    }

                    break;
                case Severity.Warning:
                    {
                        journalLogSeverity = LogSeverity.Warning;
                    }

                    break;
                case Severity.Informational:
                    {
                        journalLogSeverity = LogSeverity.Informational;
                    }

                    break;
                case Severity.NormalActivity:
                    {
                        journalLogSeverity = LogSeverity.NormalActivity;
                    }

                    break;
            }

            return journalLogSeverity;
        }
    }
}
