/*
 * Parses the summary reply into a list of outing entries, then, if bytes remain, attaches
 * synchronized loggers to the outings they name. Deserialize checks the message ID, reads a count
 * capped at 400 and one 12-byte entry per outing, then reads an optional versioned section.
 * Outings exposes the same list read-only, so it reflects the latest Deserialize.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;

    public sealed class BackgroundOutingSummaryMessage 
    {
        private const uint s_messageId = 0x9_0003; //(589827)
        private const uint s_extendedProtocolVersion = 1;
        private const uint s_maximumTargetFileCount = 400;

        public IEnumerable<BackgroundOutingDetailMessage> Outings
        {
            get
            {
                return m_outings.AsReadOnly();
            }
        }

        internal void Deserialize(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            var messageType = reader.Read<uint>();
            if (messageType != s_messageId)
            {
                throw new InvalidDataException("Unrecognized message ID.");
            }
            var dataChanged = reader.Read<uint>();
            var numberOfEntries = reader.Read<uint>();
            // The cap is checked before Clear, so an oversized count throws with the earlier
            // outings still in place.
            if (numberOfEntries > s_maximumTargetFileCount)
            {
                throw new InvalidDataException("Number of entries exceeds maximum target file count.");
            }
            m_outings.Clear();
            for (var i = 0; i < numberOfEntries; i += 1)
            {
                var startTime = reader.Read<uint>();
                var duration = reader.Read<uint>();
                var content = reader.Read<uint>();
                var config = new BackgroundOutingDetailMessage(startTime, duration, content);
                m_outings.Add(config);
            }
            // Any trailing bytes mark the extended section; a version above 1 is skipped and its
            // bytes are left unread.
            if (reader.Stream.Position != reader.Stream.Length)
            {
                var extendedProtocolVersion = reader.Read<uint>();

                if (extendedProtocolVersion <= s_extendedProtocolVersion)
                {
                    var numberOfSyncLoggers = reader.Read<uint>();
                    for (var i = 0; i < numberOfSyncLoggers; i += 1)
                    {
                        var serialNumber = (int)reader.Read<uint>();

                        // The four address bytes are reversed on a little-endian reader before the
                        // IPv4 address is built.
                        var addressOfLoggerAsDword = new byte[4];
                        reader.ReadRawBytes(addressOfLoggerAsDword);
                        if (reader.IsLittleEndian)
                        {
                            Array.Reverse(addressOfLoggerAsDword);
                        }
                        var address = new IPAddress(addressOfLoggerAsDword);

                        string name = reader.ReadAsciiString(28);

                        var count = reader.Read<uint>();

                        for (var j = 0; j < count; j += 1)
                        {
                            var outingNumber = (int)reader.Read<ushort>();
                            // Only the first outing with that number gets the logger, and a number
                            // matching no outing is ignored; each match receives its own logger
                            // instance.
                            var log = m_outings.FirstOrDefault(o => o.OutingNumber == outingNumber);
                            if (log != null)
                            {
                                var syncLogger = new BackgroundOutingSyncLogger(name, serialNumber, address);
                                log.SyncLoggers.Add(syncLogger);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cleared at the start of each parse that passes the ID and count checks; an exception
        /// after that leaves it partly filled.
        /// </summary>
        readonly List<BackgroundOutingDetailMessage> m_outings = new List<BackgroundOutingDetailMessage>();
    }
}
