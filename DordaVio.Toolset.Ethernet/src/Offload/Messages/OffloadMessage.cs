using System;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// Base for every offload message: the wire form is a fixed header holding the command token
    /// and total length, followed by a body that each derived type writes and reads.
    /// </summary>
    public abstract class OffloadMessage
    {
        protected OffloadMessage()
        {
        }

        /// <summary>
        /// A utility method defined in derived classes to serialize their body data. This method 
        /// is called as part of the main serialization as decribed above in <see cref="Serialize"/>
        /// </summary>
        /// <param name="writer">
        /// A reference to a <see cref="ByteWriter"/> that can be used to serialize information.  A null
        /// reference will cause an <see cref="ArgumentNullException"/> to be thrown.
        /// </param>
        protected abstract void SerializeBody(ByteWriter writer);

        /// <summary>
        /// A utility method defined in derived classes to deserialize their body data. This method 
        /// is called as part of the main deserialization as decribed above in <see cref="Deserialize"/>
        /// </summary>
        /// <param name="reader">
        /// A reference to a <see cref="ByteReader"/> that can be used to deserialize information.  A null
        /// reference will cause an <see cref="ArgumentNullException"/> to be thrown.
        /// </param>
        protected abstract void DeserializeBody(ByteReader reader);

        /// <summary>
        /// Causes the message to be serialized into a format suitable for transmission.  Serialization begins
        /// with the header, then moves into the specific object to serialize itself.  The length fields within
        /// the header are accurate after this function has been called.
        /// </summary>
        /// <param name="writer">
        /// A reference to a <see cref="ByteWriter"/> that can be used to serialize information.  A null
        /// reference will cause an <see cref="ArgumentNullException"/> to be thrown.
        /// </param>
        public void Serialize(ByteWriter writer)
        {
            if(writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Set the message command. By the time serialization of the message header is called, 
            // it will contain the correct command
            m_messageHeader.Command = Command;

            // Record the start position in the byte stream of this data block 
            long beginningStreamPos = writer.Stream.Position;

            // Serialize the message header and then the data block into the byte stream
            m_messageHeader.Serialize(writer);
            // The header writes a placeholder length first, so only after the body is written is
            // the real length known.
            SerializeBody(writer);

            // Record the number of bytes written. This is the messageLength and its used to overwrite the 
            // placeholder field in the header. The rest of the serialized data must be untouched, therefore
            // we must return the stream to the end of the data block when we're done
            long endStreamPos = writer.Stream.Position;
            // Rewind to the start of this message to patch the length field in the header, leaving
            // the bytes already written untouched.
            writer.Stream.Position = beginningStreamPos;
            // The length counts header and body together, e.g. a 36 byte header followed by a 32
            // byte status gives 68.
            MessageHeader.WriteMessageBytesIntoStream(writer, (uint)(endStreamPos - beginningStreamPos));
            // Restore the position to the end of the body so any later writes follow this message
            // instead of overwriting it.
            writer.Stream.Position = endStreamPos;
        }

        /// <summary>
        /// Causes deserialization of the message body to take place. This function is called after the message header
        /// has been deserialized and the command string has been known, meaning that this object knows precisely what type
        /// it is going to deserialize. 
        /// </summary>
        /// <param name="reader">
        /// A populated <see cref="ByteReader"/> which the object can use to deserialize its data body from.  A null reference
        /// will cause an <see cref="ArgumentNullException"/> to be thrown.
        /// </param>
        /// <returns>
        /// True if the deserialization was performed without error - i.e. all bytes in the data stream were accounted for and deserialized
        /// into objects
        /// </returns>
        public bool Deserialize(MessageHeader header, ByteReader reader)
        {
            if(reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            bool fieldLengthMatchesStreamLength = true;
            // The header has already been read by the caller, which used its command to pick this
            // derived type; it is kept here so Header reflects what was received.
            m_messageHeader = header;

            DeserializeBody(reader);
            // The check compares the stream position with the overall length minus the header
            // length, so it assumes the reader's stream starts at the body and holds this one
            // message only.
            if (reader.Stream.Position != m_messageHeader.OverallMessageLength - MessageHeader.HeaderLength)
            {
                // Leftover or overrun bytes are logged and skipped rather than thrown, so one
                // malformed body does not stop the caller.
                Log.Add(Severity.Warning, "Offload Service", "The length was not as expected, the stream still has unserialized data");
                
                // Put the stream in the position expected
                reader.Stream.Position = m_messageHeader.OverallMessageLength - MessageHeader.HeaderLength;
                fieldLengthMatchesStreamLength = false;
            }

            return fieldLengthMatchesStreamLength;
        }

        /// <summary>
        /// An accessor that allows clients of this class to access the header information.
        /// </summary>
        public MessageHeader Header
        {
            get { return m_messageHeader; }
        }

        /// <summary>
        /// This property must be overridden in derived classes to define the correct command 
        /// string for the derived type.
        /// </summary>
        protected abstract string Command { get; }

        #region Member Data
        /// <summary>
        /// Replaced wholesale by Deserialize; Serialize only overwrites its command.
        /// </summary>
        private MessageHeader m_messageHeader = new MessageHeader();
        #endregion
    }
}
