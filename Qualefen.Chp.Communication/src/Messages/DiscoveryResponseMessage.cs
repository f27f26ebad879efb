/*
 * Encodes and decodes a discovery response made of a version byte, a one-byte record count, then
 * framed records. Each record starts with a ushort id and a ushort length that covers the id, the
 * length field and the body. Serialize writes the record list in order and fills in each length
 * after the body is written. Deserialize checks the version, dispatches on each id and requires
 * every known record to end exactly at its declared length. It skips unknown ids and keeps only
 * the first record of each kind, except component version records, which are all kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery response message transmitted by a device
    /// to identify itself.
    /// </summary>
    /// <remarks>
    /// A valid CHP discovery response message must always contain exactly one
    /// <see cref="ChpProtocolInfoRecord"/> and one <see cref="ChpProtocolVersionInfoRecord"/>.
    /// The <see cref="ChpProtocolVariantInfoRecord"/> is only supported by Cortex versions after 4.4.
    /// </remarks>
    public class DiscoveryResponseMessage
    {
        /// <summary>
        /// Serialize writes this first; Deserialize rejects any message whose first byte differs,
        /// before reading anything else.
        /// </summary>
        private const byte s_version = 0;
        /// <summary>
        /// Holds records in the order Serialize emits them; both the records constructor and
        /// Deserialize append here, so records already present stay ahead of newly parsed ones.
        /// </summary>
        private readonly List<IChpProtocolRecord> m_records = new List<IChpProtocolRecord>();

        /// <summary>
        /// Initializes a new DiscoveryResponseMessage instance with default property values.
        /// </summary>
        public DiscoveryResponseMessage()
        {
        }

        /// <summary>
        /// Initializes a new DiscoveryResponseMessage instance.
        /// </summary>
        /// <param name="records">Records to be include in the message.</param>
        public DiscoveryResponseMessage(IEnumerable<IChpProtocolRecord> records)
        {
            // A null sequence is rejected, but null entries inside it are accepted here and later
            // skipped by WriteRecord.
            if (records == null)
            {
                throw new ArgumentNullException("records");
            }
            m_records.AddRange(records);
        }

        /// <summary>
        /// Serializes the discovery response message to a byte stream.
        /// </summary>
        /// <param name="writer">A byte stream writer to which this object is serialized.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.Write(s_version);
            // The reader loops exactly this many times, each pass consuming one framed record.
            writer.Write((byte)m_records.Count);
            // Each record carries its own id and length, which lets Deserialize pass over ids it
            // has no case for.
            foreach (var record in m_records)
            {
                WriteRecord(writer, record);
            }
        }

        /// <summary>
        /// Write the next record into the provided stream.
        /// </summary>
        /// <param name="writer">Stream writer.</param>
        /// <param name="record">Record to write.</param>
        private static void WriteRecord(ByteStreamWriter writer, IChpProtocolRecord record)
        {
            // A null entry produces no bytes at all.
            if (record != null)
            {
                // The start offset is taken before the id, so the stored length includes the 4
                // framing bytes as well as the body.
                var recordStartOffset = writer.Stream.Position;
                writer.Write(record.Id);
                var recordLengthOffset = writer.Stream.Position;
                // Placeholder that is overwritten once the body size is known, so a record's own
                // Serialize never needs to know its size.
                writer.Write((ushort)0xffff);
                record.Serialize(writer);
                var recordEndOffset = writer.Stream.Position;
                writer.Stream.Position = recordLengthOffset;
                // Example: a SerialNumberRecord body is a 4-byte int, so the length is 2 + 2 + 4 =
                // 8. The checked cast throws OverflowException for a record over 65535 bytes
                // rather than writing a truncated length.
                writer.Write(checked((ushort)(recordEndOffset - recordStartOffset)));
                // Seeking back to the end is required; without it the next record would overwrite
                // this record's body just after the length field.
                writer.Stream.Position = recordEndOffset;
            }
        }

        /// <summary>
        /// Populates this object with the contents of a byte stream.
        /// </summary>
        /// <param name="reader">A byte stream reader from which this object should be populated.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
        /// <exception cref="InvalidDataException">The version red is not as expected, or the content is malformed.</exception>
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            var version = reader.Read<byte>();
            if (version != s_version)
            {
                throw new InvalidDataException("The version of the message not understood.");
            }

            // One slot per kind that is kept only once; the first occurrence fills it, and later
            // duplicates are still parsed and length-checked but dropped.
            ChpProtocolInfoRecord latestInfoRecord = null;
            ChpProtocolVersionInfoRecord latestVersionRecord = null;
            ChpProtocolVariantInfoRecord latestVariantRecord = null;
            AncillaryDeviceRecord latestAncillaryRecord = null;
            ECUDeviceRecord latestECURecord = null;
            ChpProtocolAlternateConnectionEndpointRecord latestAlternateEndpointRecord = null;
            ChpProtocolAlternateDataSetCommunicationInfoRecord latestAlternateCommRecord = null;
            ExtendedDeviceInfoRecord latestExtendedDeviceInfoRecord = null;
            SerialNumberRecord latestSerialNumberRecord = null;
            ToolsetECUResetRecord latestToolsetECUResetRecord = null;

            // A single byte, so at most 255 records are read; a count of zero adds nothing.
            var recordCount = reader.Read<byte>();
            for (var index = 0; index < recordCount; ++index)
            {
                // Captured before the id because the declared length is measured from the start of
                // the record, not from its body.
                var recordOffset = reader.Stream.Position;
                // The id is matched against each record class's RecordId constant, for example 0
                // for the info record and 9 for the serial number record.
                var id = reader.Read<ushort>();
                // Example: a record starting at offset 2 with length 8 gives endOffset 10, which
                // is 4 framing bytes plus a 4-byte body.
                var endOffset = recordOffset + reader.Read<ushort>();

                switch (id)
                {
                    case ChpProtocolInfoRecord.RecordId:
                        var infoRecord = new ChpProtocolInfoRecord();
                        // Each known kind follows the same pattern. The body is read from the
                        // current position and kept if it is the first of its kind. The position
                        // must then land exactly on endOffset, so a short or overlong body throws
                        // InvalidDataException instead of misaligning the next record.
                        infoRecord.Deserialize(reader);
                        // With two info records, the second is read and checked but not stored.
                        if (latestInfoRecord == null)
                        {
                            latestInfoRecord = infoRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid CHP protocol info record.");
                        }
                        break;
                    case ChpProtocolVersionInfoRecord.RecordId:
                        var versionRecord = new ChpProtocolVersionInfoRecord();
                        versionRecord.Deserialize(reader);
                        if (latestVersionRecord == null)
                        {
                            latestVersionRecord = versionRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid CHP version info record.");
                        }
                        break;
                    case ChpProtocolVariantInfoRecord.RecordId:
                        var variantRecord = new ChpProtocolVariantInfoRecord();
                        variantRecord.Deserialize(reader);
                        if (latestVariantRecord == null)
                        {
                            latestVariantRecord = variantRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid CHP variant info record.");
                        }
                        break;
                    case AncillaryDeviceRecord.RecordId:
                        var ancillaryRecord = new AncillaryDeviceRecord();
                        ancillaryRecord.Deserialize(reader);
                        if (latestAncillaryRecord == null)
                        {
                            latestAncillaryRecord = ancillaryRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid ancillary device record.");
                        }
                        break;
                    case ECUDeviceRecord.RecordId:
                        var ecuRecord = new ECUDeviceRecord();
                        ecuRecord.Deserialize(reader);
                        if (latestECURecord == null)
                        {
                            latestECURecord = ecuRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid ECU device record.");
                        }
                        break;
                    // Unlike the other kinds, component version records are not deduplicated; each
                    // one is checked and then added to the list straight away.
                    case ComponentVersionRecord.RecordId:
                        var componentRecord = new ComponentVersionRecord();
                        componentRecord.Deserialize(reader);
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid component version record.");
                        }
                        // These are added inside the loop while the other kinds are added after
                        // it, so component records always come before the single-instance records
                        // in the list.
                        m_records.Add(componentRecord);
                        break;
                    case ChpProtocolAlternateConnectionEndpointRecord.RecordId:
                        var alternateEndpointRecord = new ChpProtocolAlternateConnectionEndpointRecord();
                        alternateEndpointRecord.Deserialize(reader);
                        if (latestAlternateEndpointRecord == null)
                        {
                            latestAlternateEndpointRecord = alternateEndpointRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid alternate connection endpoint record.");
                        }
                        break;
                    case ChpProtocolAlternateDataSetCommunicationInfoRecord.RecordId:
                        var alternateCommRecord = new ChpProtocolAlternateDataSetCommunicationInfoRecord();
                        alternateCommRecord.Deserialize(reader);
                        if (latestAlternateCommRecord == null)
                        {
                            latestAlternateCommRecord = alternateCommRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid alternate dataset communication record.");
                        }
                        break;
                    case ExtendedDeviceInfoRecord.RecordId:
                        var extendedDeviceInfoRecord = new ExtendedDeviceInfoRecord();
                        extendedDeviceInfoRecord.Deserialize(reader);
                        if (latestExtendedDeviceInfoRecord == null)
                        {
                            latestExtendedDeviceInfoRecord = extendedDeviceInfoRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid editable device properties record.");
                        }
                        break;
                    case SerialNumberRecord.RecordId:
                        var serialNumberRecord = new SerialNumberRecord();
                        serialNumberRecord.Deserialize(reader);
                        if (latestSerialNumberRecord == null)
                        {
                            latestSerialNumberRecord = serialNumberRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid serial number info record.");
                        }
                        break;
                    case ToolsetECUResetRecord.RecordId:
                        var toolsetECUResetRecord = new ToolsetECUResetRecord();
                        toolsetECUResetRecord.Deserialize(reader);
                        if (latestToolsetECUResetRecord == null)
                        {
                            latestToolsetECUResetRecord = toolsetECUResetRecord;
                        }
                        if (reader.Stream.Position != endOffset)
                        {
                            throw new InvalidDataException("Not a valid Toolset ECU reset info record.");
                        }
                        break;
                    // An id with no case here is passed over by jumping to endOffset without
                    // reading its body.
                    default:
                        // An end exactly at the stream length is accepted, since the record then
                        // closes the packet; a stream of length 20 with endOffset 24 throws
                        // instead.
                        if (reader.Stream.Length >= endOffset)
                        {
                            reader.Stream.Position = endOffset;
                        }
                        else
                        {
                            throw new InvalidDataException("There is insufficient data in the packet for it to be a well formed message.");
                        }
                        break;
                }
            }
            // After the loop, the kept records are appended in a fixed order regardless of their
            // order on the wire: info, version, variant, ancillary, ECU, alternate endpoint,
            // alternate dataset port, extended info, serial number, ECU reset. Kinds that did not
            // appear are left out.
            if (latestInfoRecord != null)
            {
                m_records.Add(latestInfoRecord);
            }
            if (latestVersionRecord != null)
            {
                m_records.Add(latestVersionRecord);
            }
            if (latestVariantRecord != null)
            {
                m_records.Add(latestVariantRecord);
            }
            if (latestAncillaryRecord != null)
            {
                m_records.Add(latestAncillaryRecord);
            }
            if (latestECURecord != null)
            {
                m_records.Add(latestECURecord);
            }
            if (latestAlternateEndpointRecord != null)
            {
                m_records.Add(latestAlternateEndpointRecord);
            }
            if (latestAlternateCommRecord != null)
            {
                m_records.Add(latestAlternateCommRecord);
            }
            if (latestExtendedDeviceInfoRecord != null)
            {
                m_records.Add(latestExtendedDeviceInfoRecord);
            }
            if (latestSerialNumberRecord != null)
            {
                m_records.Add(latestSerialNumberRecord);
            }
            if (latestToolsetECUResetRecord != null)
            {
                m_records.Add(latestToolsetECUResetRecord);
            }
        }

        /// <summary>
        /// Gets the set of records in the message.
        /// </summary>
        public IEnumerable<IChpProtocolRecord> Records
        {
            // Returns the internal list itself rather than a copy, so records appended by a later
            // Deserialize call are visible through a reference obtained earlier.
            get { return m_records; }
        }
    }
}
