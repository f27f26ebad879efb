/*
 * Parses the summary datagram a logger sends back. The basic part is the message identifier, a
 * monitoring value, an entry count and that many three-uint outing entries. If bytes remain after
 * the entries, an extended section lists other loggers and the outing numbers they share. Each
 * listed number is matched against the entries already parsed, and every match gets a
 * BackgroundOutingSyncLogger attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This is a message that's sent by a background outing enabled logger.
    /// </summary>
    class BackgroundOutingSummaryMessage
    {
        const uint s_messageId = 0x90003;
        const uint s_extendedProtocolVersion = 1;
        const uint s_maximumTargetFileCount = 400;

        public IEnumerable<BackgroundOutingDetailMessage> Outings
        {
            get
            {
                // Returns a read-only view of the list, which reflects the most recent Deserialize
                // call.
                return m_outings.AsReadOnly();
            }
        }

        readonly List<BackgroundOutingDetailMessage> m_outings = new List<BackgroundOutingDetailMessage>();

        public void Deserialize( ByteReader reader )
        {
            uint messageId = reader.Read<uint>();
            if( messageId != s_messageId )
            {
                throw new InvalidDataException( "Unrecognized message ID." );
            }
            uint monitoringId = reader.Read<uint>();
            uint numberOfEntries = reader.Read<uint>();
            // The count is checked before any entry is read, so a corrupt count throws
            // InvalidDataException early; the socket handler logs such a packet and discards it.
            if( numberOfEntries > s_maximumTargetFileCount )
            {
                throw new InvalidDataException( "Number of entries exceeds maximum target file count." );
            }
            // Clearing here means a reused instance holds only the outings from the latest
            // message.
            m_outings.Clear();
            for( uint i = 0; i < numberOfEntries; ++i )
            {
                uint startTime = reader.Read<uint>();
                uint duration = reader.Read<uint>();
                uint content = reader.Read<uint>();
                var background = new BackgroundOutingDetailMessage( startTime, duration, content );
                m_outings.Add( background );
            }
            //
            // This stuff might not be in the message if the device sending this is
            // an older one that doesn't support multi-logger sync.
            //
            if( reader.Stream.Position != reader.Stream.Length )
            {
                uint extendedProtocolVersion = reader.Read<uint>();
                // A sender reporting a newer extended version skips the whole section, leaving
                // every outing without sync loggers.
                if( extendedProtocolVersion <= s_extendedProtocolVersion )
                {
                    uint numberOfExtendedEntries = reader.Read<uint>();
                    for( int extIndx = 0; extIndx < numberOfExtendedEntries; ++extIndx )
                    {
                        uint slaveSerial = reader.Read<uint>();
                        byte[] ipBytes = new byte[ 4 ];
                        reader.ReadRawBytes( ipBytes );
                        // The four address bytes are reversed for little-endian senders, so
                        // IPAddress receives them in the network order it expects.
                        if( reader.IsLittleEndian )
                        {
                            Array.Reverse( ipBytes );
                        }
                        IPAddress ipAddr = new IPAddress( ipBytes );
                        string slaveName = reader.ReadAsciiString( 28 );
                        uint numberOfOutingsInFile = reader.Read<uint>();
                        for( int extOut = 0; extOut < numberOfOutingsInFile; ++extOut )
                        {
                            ushort outingNumber = reader.Read<ushort>();
                            // Outing numbers arrive as 16-bit values and are compared with the
                            // decoded OutingNumber. A number with no matching entry is read and
                            // ignored.
                            var outing = m_outings.Where( o => o.OutingNumber == outingNumber ).FirstOrDefault();
                            if( outing != null )
                            {
                                var synced = new BackgroundOutingSyncLogger( slaveName, ( int )slaveSerial, ipAddr );
                                outing.SyncLoggers.Add( synced );
                            }
                        }
                    }
                }
            }
        }
    }
}
